/*
 * Shows a borderless, always-on-top side panel for the running assignment, built once in the
 * constructor and refreshed as a whole on each call to Render. Render reads progress, the last
 * check and the status from AssignmentManager. It fills the labels and button states, decides
 * which parts are visible and passes that to LayoutHint, which stacks the controls top to bottom
 * and sizes the window to fit. Buttons and links do not change the panel directly: they call
 * AssignmentManager, and the panel changes only on the next Render. An optional
 * AssignmentInstructionForm is created on demand by ToggleInstruction, kept on the current step by
 * Render, and closed together with this form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Models;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    /// <summary>
    /// Окно подсказки задания: план с отметками этапов, текущий этап с инструкцией и ожидаемым
    /// результатом, оценка последнего снимка и кнопки перехода. Стоит поверх окон у правого края
    /// и не забирает фокус; закрыть его — поставить задание на паузу. Состояние берётся из
    /// <see cref="AssignmentManager"/> при каждом <see cref="Render"/>.
    /// </summary>
    public sealed class AssignmentHintForm : Form
    {
        /// <summary>
        /// Serves as the left and right margin of every row and as the bottom margin; it is
        /// recomputed through Dpi.Px on each read.
        /// </summary>
        private static int Pad { get { return Dpi.Px(16); } }

        private readonly SmoothLabel planTitle;
        private readonly PlanList plan;
        private readonly SmoothLabel stepTitle;
        private readonly SmoothLabel instruction;
        private readonly SmoothLabel evidence;
        private readonly SmoothLabel status;
        private readonly RoundedActionButton check, done, skip, back, pause;
        private readonly DarkCheckBox autoCheck;
        private readonly LinkButton compact, showInstruction;
        private AssignmentInstructionForm instructionPanel;
        /// <summary>
        /// Index of the step the last Render displayed, or -1 before the first Render; Render
        /// compares the new index with it to choose the panel's slide direction.
        /// </summary>
        private int shownStep = -1;

        /// <summary>
        /// Returning true lets Show display the form without taking focus from the window the user
        /// is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000080; // WS_EX_TOOLWINDOW: not in the taskbar or Alt+Tab
                return cp;
            }
        }

        public AssignmentHintForm()
        {
            AppIcon.Apply(this);
            Text = "Autoformat — задание";
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = AppFonts.UiPx(12);
            DoubleBuffered = true;
            Width = Dpi.Px(360);
            DarkTitleBar.Apply(this, "Задание", false);

            planTitle = Label(AppFonts.AccentPx(13, FontStyle.Bold), Theme.Text);
            plan = new PlanList();
            // Picking a plan entry jumps straight to that index, with no mark, unlike Done and
            // Skip.
            plan.Picked = index => AssignmentManager.Move(index);
            stepTitle = Label(AppFonts.UiPx(13, FontStyle.Bold), Theme.Accent);
            instruction = Label(AppFonts.UiPx(12), Theme.Text);
            evidence = Label(AppFonts.UiPx(11.5f), Theme.Muted);
            status = Label(AppFonts.UiPx(12), Theme.Muted);
            check = Button("Проверить", true, delegate { AssignmentManager.CheckLast(); });
            done = Button("Готово", false, delegate { Step(+1, "done"); });
            skip = Button("Пропустить", false, delegate { Step(+1, "skipped"); });
            back = Button("Назад", false, delegate { Step(-1, null); });
            // Pause or resume is chosen from the manager's state at click time; the button caption
            // is updated only by Render.
            pause = Button("Пауза", false, delegate { if (AssignmentManager.Paused) AssignmentManager.Resume(); else AssignmentManager.Pause(); });
            autoCheck = new DarkCheckBox { Text = "Проверять снимок сразу", BackColor = Theme.Panel, Font = AppFonts.UiPx(11.5f), AccessibleName = "Проверять снимок сразу" };
            // Handled on Click; Render reassigns Checked from progress.AutoCheck on every pass, so
            // the box shows the stored setting.
            autoCheck.Click += delegate { AssignmentManager.SetAutoCheck(autoCheck.Checked); };
            compact = new LinkButton("Свернуть", true);
            compact.Click += delegate
            {
                AssignmentProgress progress = AssignmentManager.Progress;
                // With no progress loaded the link does nothing.
                if (progress != null) AssignmentManager.SetCompact(!progress.Compact);
            };
            showInstruction = new LinkButton("Инструкция на экране", true);
            showInstruction.Click += delegate { ToggleInstruction(); };
            Controls.AddRange(new Control[] { planTitle, plan, stepTitle, instruction, evidence, status, check, done, skip, back, pause, autoCheck, compact, showInstruction });

            Rectangle area = ScreenGeometry.ActiveWorkingArea;
            // Placed after Width is set, so the right edge lands 16 scaled pixels inside the
            // active working area.
            Location = new Point(area.Right - Width - Dpi.Px(16), area.Top + Dpi.Px(16));
            // Closing this form also closes the instruction panel, so the panel does not outlive
            // it.
            FormClosed += delegate { if (instructionPanel != null) { instructionPanel.Close(); instructionPanel = null; } };
        }

        private SmoothLabel Label(Font font, Color color)
        {
            // AutoSize is off because Place sets each label's height from its measured text.
            return new SmoothLabel { Font = font, ForeColor = color, BackColor = Theme.Panel, AutoSize = false };
        }

        private RoundedActionButton Button(string text, bool primary, Action click)
        {
            // The height here is only a starting value; LayoutHint sets the final bounds.
            var b = new RoundedActionButton(primary) { Text = text, Height = Dpi.Px(32) };
            b.Click += delegate { click(); };
            return b;
        }

        /// <summary>
        /// Moves relative to Current. For example, with Current 2, Done calls Move(3, "done") and
        /// Back calls Move(1, null). On the last step, Done asks for index count, which Render
        /// treats as finished.
        /// </summary>
        private static void Step(int delta, string mark)
        {
            AssignmentProgress progress = AssignmentManager.Progress;
            if (progress == null) return;
            AssignmentManager.Move(progress.Current + delta, mark);
        }

        /// <summary>Держит окно над окнами редактора, не активируя его.</summary>
        public void KeepAboveEditor()
        {
            // Reading Handle before it exists would create it, so the call waits until the handle
            // has been created.
            if (IsDisposed || !IsHandleCreated) return;
            WinApi.KeepOnTop(Handle);
            // Only a visible instruction panel is raised along with this form.
            if (instructionPanel != null && !instructionPanel.IsDisposed && instructionPanel.Visible) WinApi.KeepOnTop(instructionPanel.Handle);
        }

        /// <summary>Перерисовывает подсказку по текущему состоянию задания.</summary>
        public void Render()
        {
            if (IsDisposed) return;
            AssignmentProgress progress = AssignmentManager.Progress;
            AssignmentPlan current = progress == null ? null : progress.Plan;
            // Count is 0 when there is no plan or no step list; then finished stays false and step
            // is null, so the last branch below clears the texts.
            int count = current == null || current.Steps == null ? 0 : current.Steps.Count;
            int index = progress == null ? -1 : progress.Current;
            // Finished means the index is past the last step. For example, with count 4 and index
            // 4, finished is true and step is null.
            bool finished = count > 0 && index >= count;
            bool folded = progress != null && progress.Compact;
            AssignmentStep step = index >= 0 && index < count ? current.Steps[index] : null;

            planTitle.Text = current == null ? "Задание не выбрано" : string.IsNullOrWhiteSpace(current.Title) ? "Задание" : current.Title;
            var titles = new List<string>();
            if (count > 0) foreach (AssignmentStep s in current.Steps) titles.Add(s.Title);
            // While finished, -1 is passed as the current entry, so no row is highlighted.
            plan.Set(titles, progress == null ? null : progress.Marks, finished ? -1 : index);

            if (finished)
            {
                stepTitle.Text = "Все этапы пройдены";
                instruction.Text = "Отметки этапов сохранены в истории заданий. Новое задание — в меню «Работа по заданию…».";
                evidence.Text = "";
            }
            else if (step != null)
            {
                stepTitle.Text = "Этап " + (index + 1) + " из " + count + ": " + step.Title;
                instruction.Text = AssignmentPlan.ForTextBox(step.Instruction).Trim();
                // The "snapshot needed" prefix is added only when a screenshot is required and the
                // step is not checked by manual evidence.
                evidence.Text = step.ScreenshotRequired && !step.ManualEvidence ? "Нужен снимок: " + step.EvidenceForDisplay : step.EvidenceForDisplay;
            }
            else
            {
                stepTitle.Text = "";
                instruction.Text = "";
                evidence.Text = "";
            }

            AssignmentCheck last = AssignmentManager.LastCheck;
            status.Text = AssignmentManager.Status ?? "";
            // Colour follows the last check: "complete" uses Good, "incomplete" uses Warn, and any
            // other status or no check uses Muted.
            status.ForeColor = last == null ? Theme.Muted
                : last.Status == "complete" ? Theme.Good : last.Status == "incomplete" ? Theme.Warn : Theme.Muted;

            bool active = AssignmentManager.Active;
            // Checking needs an active, idle assignment plus either a capture not yet checked or a
            // manual-evidence step, which has nothing to capture.
            check.Enabled = active && !AssignmentManager.Busy && (AssignmentManager.HasUncheckedCapture || (step != null && step.ManualEvidence));
            check.Text = step != null && step.ManualEvidence ? "Сверить" : "Проверить";
            done.Enabled = active;
            // Marks the last step. For example, with count 3 and index 2, 2 + 1 >= 3 gives the
            // "last" caption.
            done.Text = index + 1 >= count ? "Готово, последний" : "Готово";
            skip.Enabled = active;
            // Back is disabled on the first step, so Step never asks for index -1 from this
            // button.
            back.Enabled = progress != null && index > 0;
            pause.Text = AssignmentManager.Paused ? "Продолжить" : "Пауза";
            pause.Enabled = progress != null && !finished;
            autoCheck.Checked = progress != null && progress.AutoCheck;
            compact.Text = folded ? "Развернуть" : "Свернуть";

            // Visibility is decided here and handed to the layout: a child of a hidden window
            // reads back as invisible.
            bool showPlan = !folded && count > 0, showText = !folded || finished;
            plan.Visible = showPlan;
            showInstruction.Visible = step != null;
            LayoutHint(showPlan, showText);

            // The on-screen instruction follows the step, sliding the way the step moved.
            if (instructionPanel != null && !instructionPanel.IsDisposed)
            {
                // With no current step the panel is only hidden, not disposed, so
                // ToggleInstruction can reuse it.
                if (step == null) instructionPanel.Hide();
                else instructionPanel.SetStep(stepTitle.Text, InstructionText(step), index >= shownStep ? -1 : 1, shownStep >= 0);
            }
            // Recorded after the panel update, so the next Render compares against this step.
            // Moving forward or staying passes -1, moving back passes 1, and the first Render
            // passes false.
            shownStep = index;
        }

        private static string InstructionText(AssignmentStep step)
        {
            // The same instruction text as the hint, followed by a blank line and the expected
            // result.
            return AssignmentPlan.ForTextBox(step.Instruction).Trim() + "\r\n\r\nОжидаемый результат: " + step.EvidenceForDisplay;
        }

        private void ToggleInstruction()
        {
            AssignmentProgress progress = AssignmentManager.Progress;
            // Nothing is toggled with no plan or after the last step, because there is no step to
            // show.
            if (progress == null || progress.Plan == null || progress.Current >= progress.Plan.Steps.Count) return;
            // A visible panel is hidden and the link caption restored. The early return keeps it
            // from being shown again below.
            if (instructionPanel != null && !instructionPanel.IsDisposed && instructionPanel.Visible)
            {
                instructionPanel.Hide();
                showInstruction.Text = "Инструкция на экране";
                return;
            }
            // The panel is created only if it was never made or is already disposed; otherwise the
            // hidden one is reused.
            if (instructionPanel == null || instructionPanel.IsDisposed)
                instructionPanel = new AssignmentInstructionForm(ScreenGeometry.ActiveWorkingArea);
            AssignmentStep step = progress.Plan.Steps[progress.Current];
            instructionPanel.SetStep("Этап " + (progress.Current + 1) + ": " + step.Title, InstructionText(step), -1, false);
            instructionPanel.Show();
            showInstruction.Text = "Убрать инструкцию с экрана";
        }

        /// <summary>Всё столбиком; высота окна — по содержимому, в пределах рабочей области.</summary>
        private void LayoutHint(bool showPlan, bool showText)
        {
            // Content width between the two side margins.
            int inner = Width - Pad * 2;
            // Layout starts below the title bar drawn by DarkTitleBar.
            int y = DarkTitleBar.Height + Dpi.Px(10);
            y = Place(planTitle, true, y, inner, Dpi.Px(6));
            // The plan takes its own Wanted height rather than a measured text height.
            if (showPlan) { plan.SetBounds(Pad, y, inner, plan.Wanted); y += plan.Wanted + Dpi.Px(8); }
            y = Place(stepTitle, true, y, inner, Dpi.Px(4));
            // The limits cap long texts so one label cannot push the buttons far down.
            y = Place(instruction, showText, y, inner, Dpi.Px(4), Dpi.Px(220));
            y = Place(evidence, showText, y, inner, Dpi.Px(8), Dpi.Px(120));
            y = Place(status, true, y, inner, Dpi.Px(10), Dpi.Px(160));

            // The right button gets the remainder of the row, so odd widths leave no gap. For
            // example, with inner 329 and gap 8, half is 160 and done gets 161.
            int gap = Dpi.Px(8), half = (inner - gap) / 2;
            check.SetBounds(Pad, y, half, Dpi.Px(32));
            done.SetBounds(Pad + half + gap, y, inner - half - gap, Dpi.Px(32));
            y += Dpi.Px(32) + gap;
            int third = (inner - gap * 2) / 3;
            back.SetBounds(Pad, y, third, Dpi.Px(32));
            skip.SetBounds(Pad + third + gap, y, third, Dpi.Px(32));
            // Pause likewise takes what is left after two thirds and two gaps, absorbing the
            // rounding of third.
            pause.SetBounds(Pad + (third + gap) * 2, y, inner - (third + gap) * 2, Dpi.Px(32));
            y += Dpi.Px(32) + Dpi.Px(10);
            autoCheck.SetBounds(Pad, y, inner, Dpi.Px(24));
            y += Dpi.Px(28);
            compact.SetBounds(Pad, y, compact.TextWidth, Dpi.Px(22));
            // The right-aligned link is capped so it stops 8 scaled pixels short of the Collapse
            // link.
            int linkWidth = Math.Min(showInstruction.TextWidth, inner - compact.Width - Dpi.Px(8));
            showInstruction.SetBounds(Width - Pad - linkWidth, y, linkWidth, Dpi.Px(22));
            y += Dpi.Px(22) + Pad;

            // Uses the screen the form is on now, which may differ from the one chosen in the
            // constructor.
            Rectangle area = Screen.FromRectangle(Bounds).WorkingArea;
            // Height is capped 32 scaled pixels short of the working area; content below that is
            // cut off. If the bottom overflows, the window moves up but never above the area's
            // top.
            Height = Math.Min(y, area.Height - Dpi.Px(32));
            if (Bottom > area.Bottom) Top = Math.Max(area.Top, area.Bottom - Height);
            Invalidate();
        }

        private int Place(SmoothLabel label, bool wanted, int y, int width, int after, int limit = int.MaxValue)
        {
            // A label with empty text is hidden and takes no space, including its trailing gap.
            bool shown = wanted && !string.IsNullOrEmpty(label.Text);
            label.Visible = shown;
            if (!shown) return y;
            // Height is measured at the given width by NewWorkForm.TextHeight and then capped at
            // limit.
            int height = Math.Min(limit, NewWorkForm.TextHeight(label.Text, label.Font, width));
            label.SetBounds(Pad, y, width, height);
            return y + height + after;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rectangle is shrunk by one line width, so the right and bottom strokes of the
            // border stay inside the client area.
            using (var path = Draw.RoundedRect(new Rectangle(0, 0, Width - Dpi.Line, Height - Dpi.Line), Theme.RadiusPx))
            using (var pen = new Pen(Theme.Border, Dpi.Line)) e.Graphics.DrawPath(pen, path);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Rounded corners are requested once a window handle exists, since the call needs
            // Handle.
            WinApi.TryEnableRoundedCorners(Handle);
        }
    }
}
