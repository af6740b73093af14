// Always-on-top instruction panel for the current assignment step.
using System;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    /// <summary>
    /// Non-activating, always-on-top panel that shows a step heading above a read-only, scrollable
    /// text block. Because ShowWithoutActivation returns true, showing it does not take focus from
    /// the window the user is working in.
    /// </summary>
    sealed class AssignmentInstructionForm : Form
    {
        readonly Panel surface; readonly SmoothLabel title; readonly GlassScrollPanel scroll;
        readonly ContentTransition transition; readonly UiAnimation appearance;
        internal readonly TextBox Details;
        /// <summary>
        /// While dragging is set, drag holds the last cursor position in screen coordinates, so
        /// each move applies only the change since the previous event.
        /// </summary>
        bool dragging; Point drag;
        protected override bool ShowWithoutActivation { get { return true; } }

        internal AssignmentInstructionForm(Rectangle area)
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual; Text = "Autoformat — инструкция этапа";
            BackColor = Theme.Panel; ForeColor = Theme.Text; DoubleBuffered = true;
            Font = AppFonts.AccentPx(13);
            if (AppIcon.Instance != null) Icon = AppIcon.Instance;
            // The width is the area width minus a 32 margin, clamped to 280..1000. At a scale
            // where Dpi.Px returns its argument, a 1920-wide area gives 1000 and an 800-wide area
            // gives 768.
            Width = Math.Min(Dpi.Px(1000), Math.Max(Dpi.Px(280), area.Width - Dpi.Px(32)));
            // The height is a third of the area, clamped to 150..250. For example, a 600-high area
            // gives 200.
            Height = Math.Min(Dpi.Px(250), Math.Max(Dpi.Px(150), area.Height / 3));
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + Dpi.Px(12));
            // Start fully transparent when reveal effects are on; OnShown then fades the form to its resting level.
            Opacity = WindowReveal.Enabled ? 0 : 0.95;
            appearance = new UiAnimation(this);
            surface = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel, Padding = Dpi.Px(new Padding(18, 8, 12, 10)) };
            title = new SmoothLabel { Dock = DockStyle.Top, Height = Dpi.Px(32), ForeColor = Theme.Accent, Font = AppFonts.AccentPx(13, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, AccessibleName = "Текущий этап задания" };
            // Capturing the mouse keeps move and up events coming to the title even after the
            // cursor leaves it during a fast drag.
            title.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { dragging = true; drag = Cursor.Position; title.Capture = true; } };
            // Cursor.Position is in screen coordinates. e.Location would shift as the form moves
            // under the mouse.
            title.MouseMove += (s, e) => { if (!dragging) return; Point p = Cursor.Position; Location = new Point(Left + p.X - drag.X, Top + p.Y - drag.Y); drag = p; };
            title.MouseUp += (s, e) => {
                dragging = false; title.Capture = false;
                Rectangle b = Screen.FromRectangle(Bounds).WorkingArea;
                // The form is clamped into the working area of the screen holding most of its
                // bounds. Max is applied last, so a form larger than that area keeps its left and
                // top edges visible.
                Location = new Point(Math.Max(b.Left, Math.Min(Left, b.Right - Width)), Math.Max(b.Top, Math.Min(Top, b.Bottom - Height)));
            };
            scroll = new GlassScrollPanel { Dock = DockStyle.Fill, Ground = Theme.Panel };
            Details = AssignmentUi.Text(true, 12000);
            // Reusable accessible text block: selectable like the existing assignment text controls.
            Details.ReadOnly = true; Details.TabStop = true; Details.BorderStyle = BorderStyle.None;
            Details.Dock = DockStyle.Top; Details.ScrollBars = ScrollBars.None;
            Details.BackColor = Theme.Panel; Details.Font = AppFonts.AccentPx(13); Details.AccessibleName = "Инструкция и ожидаемый результат этапа";
            scroll.Content.Controls.Add(Details);
            surface.Controls.Add(scroll); surface.Controls.Add(title); Controls.Add(surface);
            transition = new ContentTransition(surface) { Vertical = true };
            // Fitting waits for the scroll panel's handle so its client width is known before the
            // text height is computed.
            scroll.HandleCreated += (s, e) => { FitText(); scroll.HookChildWheelEvents(scroll.Content); };
        }

        internal void SetStep(string heading, string text, int direction = -1, bool animate = true)
        {
            // An identical heading and text return early, so repeated calls neither replay the
            // transition nor reset the scroll position.
            if (title.Text == heading && Details.Text == text) return;
            Action apply = () => { title.Text = heading; Details.Text = text; FitText(); scroll.ScrollToTop(); };
            if (animate) transition.Change(apply, direction); else { transition.Dispose(); apply(); }
        }
        void FitText()
        {
            // The text box is 16 narrower than the scroll area, with a floor of 120.
            Details.Width = Math.Max(Dpi.Px(120), scroll.ClientSize.Width - Dpi.Px(16));
            // The sample pairs an accented capital with a descender letter, so one line's height
            // covers both.
            int line = TextRenderer.MeasureText("Ёу", Details.Font).Height;
            // Once the handle exists, the control's own flowed line count is used; otherwise the text is measured.
            int lines = Details.IsHandleCreated && Details.TextLength > 0
                ? Details.GetLineFromCharIndex(Details.TextLength - 1) + 1
                : (int)Math.Ceiling(TextRenderer.MeasureText(Details.Text ?? "", Details.Font,
                    new Size(Details.Width - Dpi.Px(8), int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height / (double)line);
            // One spare line and 8 are added, with a floor of 48. For example, 3 lines of 17 give
            // 51 + 17 + 8 = 76.
            Details.Height = Math.Max(Dpi.Px(48), lines * line + line + Dpi.Px(8));
            // SetupScroll runs after Details has its final height, so the scroll range matches the
            // content.
            scroll.SetupScroll();
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            // Rounded corners and the border colour are applied here because both calls need the
            // native window handle.
            base.OnHandleCreated(e); WinApi.TryEnableRoundedCorners(Handle); WinApi.SetBorderColor(Handle, WindowReveal.Edge);
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Fade the overlay in to its resting translucent level.
            if (!WindowReveal.Enabled) { Opacity = 0.95; }
            else appearance.Start(240, p => { Opacity = 0.95 * p; });
        }
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // OnShown runs only on the first show, so hiding cancels the fade and restores the
            // resting opacity. A later show then never stays partly transparent.
            if (!Visible && appearance != null) { appearance.Cancel(); if (transition != null) transition.Dispose(); Opacity = 0.95; }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) { if (transition != null) transition.Dispose(); if (appearance != null) appearance.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
