// Current-step list control: plain painted text, never HTML or rich text.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    // Each row shows a step's check mark or number and its title; the current row gets an accent bar on the left edge.
    // Logical sizes come from Dpi.Px, the painted rows and the click target share the same geometry, and the
    // list reports its own natural height.
    sealed class PlanList : Control
    {
        /// <summary>
        /// Row and Head are read through Dpi.Px on each access. Painting and hit testing therefore
        /// always use the same scaled sizes.
        /// </summary>
        static int Row { get { return Dpi.Px(24); } }
        static int Head { get { return Dpi.Px(26); } }
        /// <summary>
        /// The titles and marks lists are parallel by index. The marks list may be shorter, in
        /// which case missing entries paint as pending.
        /// </summary>
        List<string> titles = new List<string>(); List<string> marks = new List<string>();
        /// <summary>
        /// A value of -1 in current or hover means no row.
        /// </summary>
        int current = -1; int hover = -1;
        /// <summary>
        /// selectionRow is a fractional row index so the highlight can glide between rows, and
        /// selectionOpacity runs from 0 to 1. Picked receives the row index of a click on a row
        /// other than the current one.
        /// </summary>
        float selectionRow = -1, selectionOpacity; readonly UiAnimation selectionMotion; public System.Action<int> Picked;
        public PlanList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Panel; Font = AppFonts.Ui(9); selectionMotion = new UiAnimation(this);
        }
        // The list's own natural height: one title row per step plus the heading band.
        public int Wanted { get { return titles.Count == 0 ? 0 : Head + titles.Count * Row + Dpi.Px(6); } }
        /// <summary>
        /// Set copies both lists, so later changes by the caller do not reach the painted rows.
        /// When only the marks change, it repaints without moving the highlight.
        /// </summary>
        public void Set(List<string> stepTitles, List<string> stepMarks, int currentStep, bool animate = true)
        {
            bool sameTitles = stepTitles != null && titles.Count == stepTitles.Count;
            if (sameTitles)
                for (int i = 0; i < titles.Count; i++) if (titles[i] != stepTitles[i]) { sameTitles = false; break; }
            bool changed = current != currentStep || !sameTitles;
            titles = stepTitles == null ? new List<string>() : new List<string>(stepTitles);
            marks = stepMarks == null ? new List<string>() : new List<string>(stepMarks);
            current = currentStep;
            if (!changed) { Invalidate(); return; }
            // With no valid current step, the highlight stays on its last row, clamped into range,
            // while it fades out. A selectionRow of 5 with 3 titles gives 2, and an empty list
            // gives 0.
            float target = current >= 0 && current < titles.Count ? current : System.Math.Max(0f, System.Math.Min(selectionRow, titles.Count - 1));
            float targetOpacity = current >= 0 && current < titles.Count ? 1f : 0f;
            // Motion is used only when the titles are unchanged and a highlight is already placed.
            // Otherwise the highlight jumps straight to its target.
            if (animate && WindowReveal.Enabled && Visible && IsHandleCreated && sameTitles && selectionRow >= 0)
            {
                float start = selectionRow, alpha = selectionOpacity;
                // Both values interpolate linearly from their starting points. Moving from row 1
                // to row 3 puts the highlight at row 2 when p is 0.5.
                selectionMotion.Start(260, p => { selectionRow = start + (target - start) * (float)p;
                    selectionOpacity = alpha + (targetOpacity - alpha) * (float)p; Invalidate(); });
            }
            else { selectionMotion.Cancel(); selectionRow = target; selectionOpacity = targetOpacity; }
            Invalidate();
        }
        protected override void OnVisibleChanged(System.EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible) FinishTransition();
        }
        /// <summary>
        /// FinishTransition snaps the highlight to its end state. OnVisibleChanged calls it on
        /// hiding so the control never reappears mid-animation.
        /// </summary>
        internal void FinishTransition()
        {
            if (selectionMotion == null) return;
            selectionMotion.Cancel(); selectionRow = current; selectionOpacity = current >= 0 && current < titles.Count ? 1f : 0f; Invalidate();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && selectionMotion != null) selectionMotion.Dispose();
            base.Dispose(disposing);
        }
        int RowAt(Point p)
        {
            // Points inside the heading band return -1, and integer division picks the row. With
            // Head 26 and Row 24, a y of 75 maps to (75 - 26) / 24 = 2.
            if (p.Y < Head) return -1; int i = (p.Y - Head) / Row;
            return i >= 0 && i < titles.Count ? i : -1;
        }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int h = RowAt(e.Location);
            if (h != hover) { hover = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); } }
        protected override void OnMouseLeave(System.EventArgs e) { base.OnMouseLeave(e); if (hover != -1) { hover = -1; Invalidate(); } }
        protected override void OnMouseClick(MouseEventArgs e) { base.OnMouseClick(e); int r = RowAt(e.Location);
            // Clicking the current row does not raise Picked.
            if (r >= 0 && r != current && Picked != null) Picked(r); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.AntiAlias;
            // The w value leaves an 8 margin on the right, and pill is 2 shorter than a row so
            // neighbouring highlights do not touch.
            int head = Head, row = Row, w = Width - Dpi.Px(8), pill = row - Dpi.Px(2), rr = Dpi.Px(6);
            using (Font small = AppFonts.Ui(7.5f, FontStyle.Bold))
            using (SolidBrush mute = new SolidBrush(Theme.Muted)) { g.DrawString("ПЛАН ЗАДАНИЯ", small, mute, 0, Dpi.Px(8)); }
            using (StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                // The hover fill uses a half-strength mix and is skipped on the current row, which
                // already carries the selection fill.
                if (hover >= 0 && hover < titles.Count && hover != current)
                    using (GraphicsPath hoverPath = Draw.RoundedRect(new Rectangle(0, head + hover * row, w, pill), rr))
                    using (SolidBrush hoverFill = new SolidBrush(Theme.Mix(Theme.Panel, Theme.Hover, .5f))) g.FillPath(hoverFill, hoverPath);
                if (selectionOpacity > 0)
                {
                    // The fractional selectionRow is rounded to whole pixels for the highlight
                    // position.
                    Rectangle bounds = new Rectangle(0, head + (int)System.Math.Round(selectionRow * row), w, pill);
                    using (GraphicsPath path = Draw.RoundedRect(bounds, rr))
                    using (SolidBrush fill = new SolidBrush(Theme.Mix(Theme.Panel, Theme.Hover, selectionOpacity))) g.FillPath(fill, path);
                    // The accent bar's alpha follows selectionOpacity, so the bar fades together
                    // with the fill.
                    using (SolidBrush bar = new SolidBrush(Color.FromArgb((int)(255 * selectionOpacity), Theme.Accent))) g.FillRectangle(bar, bounds.X, bounds.Y + Dpi.Px(5), Dpi.Px(3), bounds.Height - Dpi.Px(10));
                }
                for (int i = 0; i < titles.Count; i++)
                {
                    Rectangle r = new Rectangle(0, head + i * row, w, pill);
                    string mark = i < marks.Count ? marks[i] : "pending";
                    // A done mark shows a check, a skipped mark shows a dash, and any other mark
                    // shows the 1-based step number.
                    string glyph = mark == "done" ? "✓" : mark == "skipped" ? "–" : (i + 1).ToString();
                    // Nearness is 1 at the highlight and falls linearly to 0 one row away. With
                    // selectionRow at 1.25, row 1 gets 0.75 and row 2 gets 0.25, scaled by
                    // opacity.
                    float nearness = selectionOpacity * System.Math.Max(0f, 1f - System.Math.Abs(i - selectionRow));
                    // Ink moves toward the main text colour as nearness rises. Done rows start
                    // from the accent colour, and all other rows start from the muted colour.
                    Color inkColor = Theme.Mix(mark == "done" ? Theme.Accent : Theme.Muted, Theme.Text, nearness);
                    using (SolidBrush ink = new SolidBrush(inkColor))
                    {
                        g.DrawString(glyph, Font, ink, new RectangleF(r.X + Dpi.Px(8), r.Y, Dpi.Px(22), r.Height), sf);
                        g.DrawString(titles[i] ?? "", Font, ink, new RectangleF(r.X + Dpi.Px(32), r.Y, r.Width - Dpi.Px(36), r.Height), sf);
                    }
                }
            }
            base.OnPaint(e);
        }
    }
}
