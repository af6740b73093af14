/*
 * Replaces Label's text painting with GDI+ DrawString using AntiAliasGridFit, turning TextAlign
 * into a StringFormat on each paint. GetPreferredSize measures with the same hint and font, so
 * auto-sizing matches the painted text.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// A Label that renders text with the app's smoothing (AntiAliasGridFit) instead of
    /// GDI TextRenderer. TextRenderer ignores the graphics TextRenderingHint, so a plain
    /// Label — which paints through TextRenderer — stays soft no matter what is set.
    /// UserPaint draws through Graphics.
    /// </summary>
    public class SmoothLabel : Label
    {
        public SmoothLabel()
        {
            // SupportsTransparentBackColor lets callers set Color.Transparent, as the title-bar
            // glyphs do.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UseCompatibleTextRendering = true; // API parity with Label
        }

        /// <summary>
        /// Each call returns a new StringFormat, and the caller disposes it. NoClip lets glyphs
        /// that slightly overhang the rectangle still draw.
        /// </summary>
        private StringFormat Format()
        {
            var format = new StringFormat(StringFormatFlags.NoClip);
            // Columns are mapped first and rows second, so MiddleRight becomes Far horizontally
            // and Center vertically. All Left alignments fall to Near.
            switch (TextAlign)
            {
                case ContentAlignment.TopCenter:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.BottomCenter:
                    format.Alignment = StringAlignment.Center; break;
                case ContentAlignment.TopRight:
                case ContentAlignment.MiddleRight:
                case ContentAlignment.BottomRight:
                    format.Alignment = StringAlignment.Far; break;
                default:
                    format.Alignment = StringAlignment.Near; break;
            }
            switch (TextAlign)
            {
                case ContentAlignment.BottomLeft:
                case ContentAlignment.BottomCenter:
                case ContentAlignment.BottomRight:
                    format.LineAlignment = StringAlignment.Far; break;
                case ContentAlignment.MiddleLeft:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.MiddleRight:
                    format.LineAlignment = StringAlignment.Center; break;
                default:
                    format.LineAlignment = StringAlignment.Near; break;
            }
            if (AutoEllipsis) format.Trimming = StringTrimming.EllipsisCharacter;
            return format;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // A fully transparent BackColor skips the fill so the parent's painting shows through.
            if (BackColor.A > 0)
                using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);

            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // The text area is the client size minus Padding, clamped to at least 1 pixel: a width
            // of 10 with 8 pixels of padding per side gives 1.
            var rect = new RectangleF(Padding.Left, Padding.Top,
                Math.Max(1, Width - Padding.Horizontal),
                Math.Max(1, Height - Padding.Vertical));
            using (var brush = new SolidBrush(Enabled ? ForeColor : Theme.Muted2))
            using (var format = Format())
                g.DrawString(Text, Font, brush, rect, format);
        }

        public override Size GetPreferredSize(Size proposed)
        {
            // Empty text falls back to Label's own sizing.
            if (String.IsNullOrEmpty(Text)) return base.GetPreferredSize(proposed);
            using (var g = CreateGraphics())
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // A proposed width above 1 sets the wrap width. A width of 0 or 1 means no limit.
                var size = g.MeasureString(Text, Font, proposed.Width > 1 ? proposed.Width : Int32.MaxValue);
                // The measured size is rounded up, then padding and a small DPI-scaled margin are
                // added. A width of 40.3 with 8 pixels of horizontal padding gives 41 + 8 +
                // Dpi.Px(2).
                return new Size((int)Math.Ceiling(size.Width) + Padding.Horizontal + Dpi.Px(2),
                                (int)Math.Ceiling(size.Height) + Padding.Vertical + Dpi.Px(1));
            }
        }
    }
}
