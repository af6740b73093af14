using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WindowCapture.Native;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Unified dark window chrome for every Form in the app. The native caption bar is
    /// replaced by a painted <c>Panel</c> (title + close button), so title, surface and
    /// the close button read as one piece — no OS white strip above the dark content.
    /// Resizable forms keep their OS sizing: <see cref="ResizeHitTest"/> maps the
    /// stripped border to resize codes.
    /// </summary>
    public static class DarkTitleBar
    {
        private const int WmNcHitTest = 0x84;
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 2;
        private const int HtLeft = 10;
        private const int HtRight = 11;
        private const int HtTop = 12;
        private const int HtTopLeft = 13;
        private const int HtTopRight = 14;
        private const int HtBottom = 15;
        private const int HtBottomLeft = 16;
        private const int HtBottomRight = 17;

        /// <summary>Caption bar height in device pixels for the current monitor.</summary>
        public static int Height { get { return Dpi.Px(38); } }

        /// <summary>Resize grip inside the edge, in device pixels.</summary>
        static int Grip { get { return Dpi.Px(6); } }

        /// <summary>Attach a dark caption bar: setting <c>Dock = Top</c> on a Form inserts
        /// the panel as the TOP of the client area, where chrome belongs — including over
        /// Dock.Fill content. Returns the bar so the window can add its own controls.
        /// <paramref name="resizable"/> drops the region so the resize hit-test works.</summary>
        public static Panel Apply(Form form, string caption, bool resizable)
        {
            if (form == null) return null;
            // Removing the border removes the native caption, so drag and resize have to come from
            // the painted bar and ResizeHitTest.
            form.FormBorderStyle = FormBorderStyle.None;

            var bar = new BarPanel();
            bar.Dock = DockStyle.Top;
            bar.Height = Height;
            bar.BackColor = Theme.Panel;
            bar.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                using (var pen = new Pen(Theme.Line, Dpi.Line))
                    g.DrawLine(pen, 0, bar.Height - Dpi.Line, bar.Width, bar.Height - Dpi.Line);
                using (var brush = new SolidBrush(Theme.Text))
                using (var font = AppFonts.AccentPx(11f))
                using (var format = new StringFormat { LineAlignment = StringAlignment.Center })
                {
                    g.DrawString(caption, font, brush,
                        new RectangleF(Dpi.Px(16), 0, bar.Width - Dpi.Px(90), bar.Height), format);
                }
            };

            var close = Glyph("✕", () => form.Close());
            close.Location = GlyphAt(bar.Width);
            bar.Controls.Add(close);
            // The close glyph is positioned by hand and follows the bar's width on every resize.
            bar.Resize += (_, __) => close.Location = GlyphAt(bar.Width);

            MakeDraggable(bar, form);
            form.Controls.Add(bar);
            // Docking puts the last control in z-order at the top first. Sending the bar to the
            // back puts it at the top edge, above Dock.Fill content.
            bar.SendToBack();   // Top-docked bar sits above Dock.Fill content
            // Controls added to the form later come to the front, so the bar is pushed back again
            // each time to keep it on top.
            form.ControlAdded += (_, e) => { if (!ReferenceEquals(e.Control, bar)) bar.SendToBack(); };

            // Clearing the region keeps the whole client edge hit-testable for the resize codes.
            if (resizable) form.Region = null;   // preview/editor size via OS hit codes instead

            return bar;
        }

        /// <summary>Small painted title-bar glyph button. Not part of any tab order.</summary>
        public static SmoothLabel Glyph(string glyph, Action click)
        {
            var label = new SmoothLabel
            {
                Text = glyph,
                Size = new Size(GlyphSize.Width, GlyphSize.Height),
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand,
                UseCompatibleTextRendering = true,
                Font = AppFonts.AccentPx(11f),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Tag = NoDrag,
            };
            label.MouseEnter += (_, __) => label.ForeColor = Theme.Text;
            label.MouseLeave += (_, __) => label.ForeColor = Theme.Muted;
            if (click != null) label.Click += (_, __) => click();
            return label;
        }

        public static Size GlyphSize { get { return Dpi.Px(new Size(46, 30)); } }

        /// <summary>Close-button location for a given bar width, in device pixels.</summary>
        public static Point GlyphAt(int barWidth)
        {
            return new Point(barWidth - Dpi.Px(50), Dpi.Px(4));
        }

        /// <summary>Tag that keeps a control off the caption drag (buttons and inputs).</summary>
        public const string NoDrag = "no-drag";

        /// <summary>Drag <paramref name="form"/> from <paramref name="surface"/> and every
        /// label on it. Controls added later get the same handler.</summary>
        public static void MakeDraggable(Control surface, Form form)
        {
            MouseEventHandler down = (sender, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                var control = sender as Control;
                if (control != null && NoDrag.Equals(control.Tag)) return;   // buttons keep their clicks
                // The mouse capture is released first, otherwise the caption message would not
                // start the system move loop.
                WinApi.ReleaseCapture();
                // The system is told the press was on the caption, so it runs its native window
                // move.
                WinApi.SendMessage(form.Handle, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
            };
            surface.MouseDown += down;
            foreach (Control c in surface.Controls)
                if (c is Label && !NoDrag.Equals(c.Tag)) c.MouseDown += down;
            // Labels added later get the same drag handler. Anything tagged NoDrag never does.
            surface.ControlAdded += (_, e) =>
            {
                if (e.Control is Label && !NoDrag.Equals(e.Control.Tag)) e.Control.MouseDown += down;
            };
        }

        /// <summary>Resize hit-test for borderless forms. Returns true when the message
        /// was handled (caption drag is handled by the panel instead).</summary>
        public static bool ResizeHitTest(Form form, ref Message m)
        {
            if (m.Msg != WmNcHitTest) return false;
            long lp = m.LParam.ToInt64();
            // Screen coordinates are packed as signed 16-bit halves. Casting to short keeps
            // negative values on monitors left of or above the primary one.
            var p = form.PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));

            // Inside the bar only the topmost two pixels keep the top-resize grip;
            // the rest of the bar is the caption drag surface.
            if (p.Y < Height && p.Y > Dpi.Px(2)) return false;

            bool left = p.X <= Grip, right = p.X >= form.ClientSize.Width - Grip;
            bool top = p.Y <= Grip, bottom = p.Y >= form.ClientSize.Height - Grip;
            int code = top
                ? (left ? HtTopLeft : right ? HtTopRight : HtTop)
                : bottom
                    ? (left ? HtBottomLeft : right ? HtBottomRight : HtBottom)
                    : (left ? HtLeft : right ? HtRight : 0);
            // A code of 0 means the point is inside the grip margins, so default handling applies.
            if (code == 0) return false;

            m.Result = (IntPtr)code;
            return true;
        }

        /// <summary>Double-buffered caption surface.</summary>
        private sealed class BarPanel : Panel
        {
            public BarPanel()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                       | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }
    }
}
