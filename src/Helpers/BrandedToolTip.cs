/*
 * Shows a control's caption in an owner-drawn tooltip after a hover or focus delay. Captions sit
 * in this class's own table rather than in the base ToolTip, so showing goes through the timer
 * tick's explicit Show. Enter and leave events restart or cancel the timer for the control held in
 * pending. On each tick the tip is placed below that control, or above it if there is no room, and
 * kept inside the working area. The Popup handler sizes the tip with the same Measure the tick
 * uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Owner-drawn tooltip that shows a control's caption after a 420 ms hover or focus
    /// delay, placed below the control and kept inside the screen's working area.
    /// </summary>
    internal sealed class BrandedToolTip : ToolTip
    {
        private readonly Font face = AppFonts.Ui(10f);
        private readonly Dictionary<Control, string> captions = new Dictionary<Control, string>();
        private readonly Timer delay = new Timer { Interval = 420 };
        private Control pending;
        private bool disposed;

        /// <summary>
        /// Controls never registered get an empty caption rather than an exception.
        /// </summary>
        internal string GetToolTip(Control control) { string text; return captions.TryGetValue(control, out text) ? text : ""; }
        internal void SetToolTip(Control control, string text)
        {
            // Handlers are attached only on first registration, so calling again just replaces the
            // text without stacking subscriptions.
            if (!captions.ContainsKey(control))
            {
                control.MouseEnter += Start; control.Enter += Start;
                control.MouseLeave += Stop; control.Leave += Stop;
                control.VisibleChanged += delegate { if (!control.Visible) Stop(control, EventArgs.Empty); };
                // Disposal drops the entry, so the table never keeps a dead control.
                control.Disposed += delegate { Stop(control, EventArgs.Empty); captions.Remove(control); };
            }
            captions[control] = text;
        }
        private void Start(object sender, EventArgs e)
        {
            if (disposed) return;
            // Hides any tip still showing for the previous control before retargeting.
            if (pending != null) Hide(pending);
            pending = (Control)sender;
            // Stopping first restarts the countdown, so the 420 ms always runs from the latest
            // enter.
            delay.Stop(); delay.Start();
        }
        private void Stop(object sender, EventArgs e)
        {
            // Only a leave from the pending control cancels; leaves from other controls are
            // ignored.
            if (disposed || pending != sender) return;
            delay.Stop(); Hide(pending); pending = null;
        }
        private Size Measure(string text)
        {
            using (Bitmap probe = new Bitmap(1, 1)) using (Graphics g = Graphics.FromImage(probe))
            {
                // Width is fixed. Height is the text wrapped at the inner width plus 12 of padding
                // each side, at least 56 (before Dpi.Px). For example, text measuring 40 high
                // gives 64.
                return new Size(Dpi.Px(320), Math.Max(Dpi.Px(56), (int)Math.Ceiling(g.MeasureString(text, face, Dpi.Px(296)).Height) + Dpi.Px(24)));
            }
        }
        internal BrandedToolTip()
        {
            OwnerDraw = true; ShowAlways = true;
            InitialDelay = 420; ReshowDelay = 120; AutoPopDelay = 20000; UseFading = true;
            delay.Tick += delegate
            {
                delay.Stop();
                Control c = pending;
                // The control may have been hidden or disposed while the timer ran.
                if (c == null || c.IsDisposed || !c.Visible) return;
                string text = GetToolTip(c);
                Size size = Measure(text);
                Rectangle screen = Screen.FromControl(c).WorkingArea;
                int offset = Dpi.Px(8);
                Point origin = c.PointToScreen(new Point(0, c.Height + offset));
                // Clamps horizontally. With the working area's right edge at 1920, a width of 320
                // and an offset of 8, X is at most 1592.
                origin.X = Math.Max(screen.Left + offset, Math.Min(origin.X, screen.Right - size.Width - offset));
                // Flips above the control when the tip would run past the bottom.
                if (origin.Y + size.Height > screen.Bottom - offset) origin.Y = c.PointToScreen(Point.Empty).Y - size.Height - offset;
                origin.Y = Math.Max(screen.Top + offset, origin.Y);
                // Show expects client coordinates, hence the conversion back from screen points.
                Show(text, c, c.PointToClient(origin), AutoPopDelay);
            };
            Popup += delegate (object sender, PopupEventArgs e) { e.ToolTipSize = Measure(GetToolTip(e.AssociatedControl)); };
            Draw += delegate (object sender, DrawToolTipEventArgs e)
            {
                e.Graphics.Clear(Theme.Panel);
                // Width and height are less 1, because DrawRectangle covers one pixel more than
                // its size.
                using (Pen pen = new Pen(Theme.Border, Dpi.Line)) e.Graphics.DrawRectangle(pen, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
                e.Graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush brush = new SolidBrush(Theme.Text))
                    e.Graphics.DrawString(e.ToolTipText, face, brush, new RectangleF(Dpi.Px(12), Dpi.Px(12), e.Bounds.Width - Dpi.Px(24), e.Bounds.Height - Dpi.Px(24)));
            };
        }
        protected override void Dispose(bool disposing)
        {
            // The flag makes a second Dispose a no-op and stops Start and Stop from acting
            // afterwards.
            if (disposing && !disposed)
            {
                disposed = true;
                if (pending != null && !pending.IsDisposed) Hide(pending);
                pending = null;
                delay.Dispose(); captions.Clear(); face.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
