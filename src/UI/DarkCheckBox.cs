using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
    /// <summary>
    /// CheckBox painted in the dark style: a rounded box on the field colour that fills with the
    /// accent and a tick when checked, the text beside it. Behaviour (click, Space, CheckedChanged)
    /// is the system CheckBox's.
    /// </summary>
    public class DarkCheckBox : CheckBox
    {
        public DarkCheckBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor, true);
            ForeColor = Theme.Text;
            Cursor = Cursors.Hand;
        }

        protected override Size DefaultSize { get { return Dpi.Px(new Size(104, 24)); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The parent's colour stands in for transparency, so the square corners around the
            // rounded box blend into the page.
            Color back = BackColor.A == 255 ? BackColor : Parent != null ? Parent.BackColor : Theme.Panel;
            if (back.A < 255) back = Theme.Panel;
            g.Clear(back);

            int size = Math.Min(Dpi.Px(16), Math.Max(1, Height - 2));
            var box = new Rectangle(Dpi.Px(1), (Height - size) / 2, size, size);
            bool on = CheckState != CheckState.Unchecked;
            Color fill = !Enabled ? Theme.Field : on ? Theme.AccentButton : Theme.Field;
            Color edge = !Enabled ? Theme.Line : on ? Theme.AccentEdge : Focused && ShowFocusCues ? Theme.Accent : Theme.Border;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Draw.RoundedRect(box, Dpi.Px(4)))
            {
                using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
                using (var pen = new Pen(edge, Dpi.Line)) g.DrawPath(pen, path);
            }
            if (CheckState == CheckState.Checked)
            {
                // The tick runs through three points of the box: left middle, bottom third, top right.
                using (var pen = new Pen(Enabled ? Theme.OnAccent : Theme.Muted2, Math.Max(1.5f, Dpi.PxF(2f))))
                {
                    pen.StartCap = pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    g.DrawLines(pen, new[]
                    {
                        new PointF(box.X + size * 0.25f, box.Y + size * 0.52f),
                        new PointF(box.X + size * 0.43f, box.Y + size * 0.70f),
                        new PointF(box.X + size * 0.76f, box.Y + size * 0.32f),
                    });
                }
            }
            else if (CheckState == CheckState.Indeterminate)
                using (var brush = new SolidBrush(Enabled ? Theme.OnAccent : Theme.Muted2))
                    g.FillRectangle(brush, box.X + size / 4, box.Y + size / 2 - Dpi.Px(1), size / 2, Math.Max(2, Dpi.Px(2)));

            if (string.IsNullOrEmpty(Text)) return;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            int x = box.Right + Dpi.Px(8);
            var rect = new RectangleF(x, 0, Math.Max(1, Width - x), Height);
            using (var brush = new SolidBrush(Enabled ? ForeColor : Theme.Muted2))
            using (var format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                g.DrawString(Text, Font, brush, rect, format);
        }
    }
}
