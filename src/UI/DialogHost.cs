/*
 * Implements IDocumentHost entirely through modal WinForms dialogs, for formatting in the editor
 * window without Word. Each request shows a dialog with ShowDialog, owned by the form that holds
 * the owner control, and calls the callback only after the dialog closes, so every callback runs
 * before the method returns. Declining or closing a dialog gives a negative result: false, null or
 * -1. Begin, Status and Finish do nothing. The larger windows are fitted to the working area of
 * the owner's screen, or to the active working area when the owner form has no handle yet.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    // Базовый путь оформления: без Word, окном редактора.
    internal sealed class DialogHost : IDocumentHost
    {
        /// <summary>
        /// May be null, in which case Owner is null as well.
        /// </summary>
        private readonly Control owner;

        public DialogHost(Control owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Looked up on every call, so a control placed on a form after construction is still
        /// found. It is null when the control is not on any form.
        /// </summary>
        private IWin32Window Owner
        {
            get { return owner == null ? null : owner.FindForm(); }
        }

        /// <summary>
        /// Progress and final status are not shown on this path, so all three calls are empty.
        /// </summary>
        public void Begin(string title, string kind) { }
        public void Status(string text, Color tone) { }
        public void Finish(string text, Color tone) { }

        public void Ask(string title, string text, string yes, string no, Action<bool> then)
        {
            bool ok = DarkDialog.Ask(Owner, title, text, yes, no);
            if (then != null) then(ok);
        }

        /// <summary>
        /// Lists plan.Lines as bullets under "Сделаю:", adds Cost after a blank line when it is
        /// set, and adds a note about the missing assignment when OfferAssignment is set. The
        /// callback receives the same plan object on "Сделать" and null on "Назад"; the plan's
        /// fields and flags are not changed here.
        /// </summary>
        public void Plan(AssemblyPlan plan, Action<AssemblyPlan> then)
        {
            var message = new System.Text.StringBuilder("Сделаю:\n");
            foreach (string line in plan.Lines) message.Append("•  ").Append(line).Append('\n');
            if (!string.IsNullOrEmpty(plan.Cost)) message.Append('\n').Append(plan.Cost);
            if (plan.OfferAssignment)
                message.Append("\n\nЗадание к этой работе не добавлено — «Цель работы» и «Задание» не появятся. " +
                    "Добавить его можно в меню Autoformat → «Работа по заданию».");
            bool ok = DarkDialog.Ask(Owner, plan.Title, message.ToString(), "Сделать", "Назад");
            if (then != null) then(ok ? plan : null);
        }

        public void ChooseKind(Action<WorkKind> then)
        {
            // The kind is not asked here: the choice is logged and Unknown is passed on at once.
            PerformanceLogger.Event("тип работы", "окно редактора: тип не спрашивается — как у работы без типа");
            if (then != null) then(WorkKind.Unknown);
        }

        /// <summary>
        /// Builds the final report in a fixed order: items not done, items done, files for
        /// submission with their notes, a file problem, and then the tasks left to the user. It is
        /// shown in the review window with no action button.
        /// </summary>
        public void Summary(SubmitView.Summary summary, WorkKind kind)
        {
            var outline = summary.Resolve();
            var message = new System.Text.StringBuilder();
            if (outline.NotDone.Count > 0)
            {
                message.Append("Не сделано:\n");
                foreach (string missed in outline.NotDone) message.Append("•  ").Append(missed).Append('\n');
                message.Append('\n');
            }
            // The "Сделано:" header is written only when there are done items; with an empty list
            // the loop below adds nothing.
            if (outline.Done.Count > 0) message.Append("Сделано:\n");
            foreach (string line in outline.Done) message.Append("•  ").Append(line).Append('\n');
            // Files and their notes are listed only when the file step reports Ok.
            if (summary.Files != null && summary.Files.Ok)
            {
                foreach (var file in summary.Files.Files)
                    message.Append("\nФайл для сдачи: ").Append(file.Path);
                foreach (string note in summary.Files.Notes) message.Append("\n").Append(note);
            }
            // FilesProblem takes precedence when it is set. Otherwise Files.Error is used only
            // when Files exists and is not Ok; a null or Ok Files gives no problem line.
            string problem = summary.FilesProblem
                ?? (summary.Files == null || summary.Files.Ok ? null : summary.Files.Error);
            if (!string.IsNullOrEmpty(problem)) message.Append("\n").Append(problem);
            foreach (var missed in outline.Human)
                message.Append("\n\nОсталось вам: ").Append(missed.Title).Append(" — ").Append(missed.Message);

            // Falls back to a fixed title when the outline has none.
            ReviewDialog.Show(Owner, outline.Title ?? "Работа оформлена", message.ToString(), null);
        }

        public void ShowText(string title, string text, string action, Action<bool> then)
        {
            bool ok = ReviewDialog.Show(Owner, title, text, action);
            if (then != null) then(ok);
        }

        // К первому действию ведёт окно Review; каждое следующее — свой вопрос.
        public void ShowChoice(string title, string text, string[] actions, Action<int> then)
        {
            int chosen = -1;
            if (actions != null && actions.Length > 0)
            {
                if (ReviewDialog.Show(Owner, title, text, actions[0])) chosen = 0;
                else for (int i = 1; i < actions.Length && chosen < 0; i++)
                        if (DarkDialog.Ask(Owner, title, "Сделать ещё и это: «" + actions[i] + "»?", actions[i], "Закрыть"))
                        chosen = i;
            }
            else ReviewDialog.Show(Owner, title, text, null);
            if (then != null) then(chosen);
        }

        /// <summary>
        /// Builds a small dialog with a fixed layout: the prompt label, a single-line box prefilled
        /// with initial, and a full-width confirm button at the bottom. OK gives the trimmed text,
        /// which may be empty; Escape or closing the window gives null. AutoScaleMode is off, so
        /// every size goes through Dpi.Px.
        /// </summary>
        public void AskText(string title, string text, string initial, string yes, Action<string> then)
        {
            string answer = null;
            using (var dialog = new Form
            {
                Text = title,
                AutoScaleMode = AutoScaleMode.None,
                ClientSize = Dpi.Px(new Size(420, 210)),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Theme.Panel, ForeColor = Theme.Text,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, KeyPreview = true
            })
            {
                AppIcon.Apply(dialog);
                DarkTitleBar.Apply(dialog, title, false);
                // margin and width frame all three controls. The box sits 78 units below the top
                // margin, just under the 70-unit-high label.
                int margin = Dpi.Px(18), width = dialog.ClientSize.Width - margin * 2;
                var label = new SmoothLabel
                {
                    Text = text ?? "", ForeColor = Theme.Muted, Font = AppFonts.Ui(9.5f),
                    Bounds = new Rectangle(margin, margin, width, Dpi.Px(70))
                };
                var box = new TextBox
                {
                    Text = initial ?? "", BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Theme.Field, ForeColor = Theme.Text, Font = AppFonts.Ui(10),
                    Bounds = new Rectangle(margin, margin + Dpi.Px(78), width, Dpi.Px(28))
                };
                var ok = new RoundedActionButton(true)
                {
                    Text = yes ?? "Готово",
                    Bounds = new Rectangle(margin, dialog.ClientSize.Height - margin - Dpi.Px(36), width, Dpi.Px(36))
                };
                // Enter also confirms through AcceptButton. KeyPreview lets the form's KeyDown
                // handler see Escape even while the text box has focus.
                ok.Click += delegate { dialog.DialogResult = DialogResult.OK; };
                dialog.AcceptButton = ok;
                dialog.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Escape) { e.Handled = true; dialog.DialogResult = DialogResult.Cancel; }
                };
                dialog.Controls.AddRange(new Control[] { label, box, ok });
                // The text is read while the dialog still exists, before using disposes it.
                if (dialog.ShowDialog(Owner) == DialogResult.OK) answer = box.Text.Trim();
            }
            if (then != null) then(answer);
        }

        /// <summary>
        /// The result is whether the title page dialog closed with OK; the dialog's own controls
        /// decide that.
        /// </summary>
        public void TitlePage(Action<bool> then)
        {
            bool ok;
            using (var dialog = new TitlePageDialog())
                ok = dialog.ShowDialog(Owner) == DialogResult.OK;
            if (then != null) then(ok);
        }

        /// <summary>
        /// Unlike the other dialogs here, this one calls then inside the using block, after
        /// ShowDialog returns but before the dialog is disposed.
        /// </summary>
        public void PickTemplate(Action<bool> then)
        {
            using (var dialog = new Form
            {
                Text = "Мои методички",
                ClientSize = Dpi.Px(new Size(460, 510)),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Theme.Panel,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
            })
            {
                AppIcon.Apply(dialog);
                var parent = owner == null ? null : owner.FindForm();
                // The owner's screen is used only once the owner's handle exists; otherwise the
                // dialog falls back to the active working area.
                ScreenGeometry.FitToWorkArea(dialog,
                    parent == null || !parent.IsHandleCreated
                        ? ScreenGeometry.ActiveWorkingArea
                        : Screen.FromControl(parent).WorkingArea);
                var library = new TemplateLibrary { Dock = DockStyle.Fill };
                // The library decides the outcome: used = true closes the dialog with OK, and
                // anything else closes it with Cancel.
                library.Answered += delegate(bool used) { dialog.DialogResult = used ? DialogResult.OK : DialogResult.Cancel; };
                dialog.Controls.Add(library);
                bool ok = dialog.ShowDialog(Owner) == DialogResult.OK;
                if (then != null) then(ok);
            }
        }

        /// <summary>
        /// Passes the view's Options on OK and null otherwise. The options are read before the form
        /// is disposed.
        /// </summary>
        public void BibliographyOptions(Action<BibliographyOptions> then)
        {
            BibliographyOptions chosen = null;
            using (var dialog = new Form
            {
                Text = "Список литературы",
                AutoScaleMode = AutoScaleMode.None,
                ClientSize = Dpi.Px(new Size(400, 560)),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Theme.Panel, ForeColor = Theme.Text,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, KeyPreview = true
            })
            {
                AppIcon.Apply(dialog);
                DarkTitleBar.Apply(dialog, "Список литературы", false);
                var parent = owner == null ? null : owner.FindForm();
                ScreenGeometry.FitToWorkArea(dialog,
                    parent == null || !parent.IsHandleCreated
                        ? ScreenGeometry.ActiveWorkingArea
                        : Screen.FromControl(parent).WorkingArea);
                var view = new BibliographyOptionsView { Dock = DockStyle.Fill };
                view.Answered += delegate(bool yes) { dialog.DialogResult = yes ? DialogResult.OK : DialogResult.Cancel; };
                dialog.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Escape) { e.Handled = true; dialog.DialogResult = DialogResult.Cancel; }
                };
                dialog.Controls.Add(view);
                if (dialog.ShowDialog(Owner) == DialogResult.OK) chosen = view.Options;
            }
            if (then != null) then(chosen);
        }

        /// <summary>
        /// On OK, passes the view's DroppedEntries list; on Escape, Cancel or closing the window,
        /// passes null.
        /// </summary>
        public void BibliographyPick(BibliographyPlan plan, Action<System.Collections.Generic.List<BibliographyEntry>> then)
        {
            System.Collections.Generic.List<BibliographyEntry> chosen = null;
            using (var dialog = new Form
            {
                Text = "Список литературы",
                AutoScaleMode = AutoScaleMode.None,
                ClientSize = Dpi.Px(new Size(520, 640)),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Theme.Panel, ForeColor = Theme.Text,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, KeyPreview = true
            })
            {
                AppIcon.Apply(dialog);
                DarkTitleBar.Apply(dialog, "Список литературы", false);
                var parent = owner == null ? null : owner.FindForm();
                ScreenGeometry.FitToWorkArea(dialog,
                    parent == null || !parent.IsHandleCreated
                        ? ScreenGeometry.ActiveWorkingArea
                        : Screen.FromControl(parent).WorkingArea);
                var view = new BibliographyPickView(plan) { Dock = DockStyle.Fill };
                view.Answered += delegate(bool yes) { dialog.DialogResult = yes ? DialogResult.OK : DialogResult.Cancel; };
                dialog.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Escape) { e.Handled = true; dialog.DialogResult = DialogResult.Cancel; }
                };
                dialog.Controls.Add(view);
                if (dialog.ShowDialog(Owner) == DialogResult.OK) chosen = view.DroppedEntries;
            }
            if (then != null) then(chosen);
        }

        /// <summary>
        /// Shows the window built by Window and disposes it afterwards. The callback gets whether
        /// the view answered yes.
        /// </summary>
        public void NormReport(NormControl.Result report, Action<bool> then)
        {
            bool ok;
            using (var window = Window(report)) ok = window.ShowDialog(Owner) == DialogResult.OK;
            if (then != null) then(ok);
        }

        /// <summary>
        /// Builds the norm-control window but does not show it; the caller owns the form and must
        /// dispose it. The Answered and Escape handlers only set DialogResult, which closes the
        /// form when it is shown modally, as NormReport does. TopMost keeps it above windows that
        /// are not topmost.
        /// </summary>
        internal Form Window(NormControl.Result report)
        {
            var dialog = new Form
            {
                Text = "Autoformat — нормоконтроль",
                AutoScaleMode = AutoScaleMode.None,
                ClientSize = Dpi.Px(new Size(420, 620)),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Theme.Panel, ForeColor = Theme.Text,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, KeyPreview = true
            };
            AppIcon.Apply(dialog);
            dialog.TopMost = true;
            DarkTitleBar.Apply(dialog, "Нормоконтроль", false);
            var parent = owner == null ? null : owner.FindForm();
            ScreenGeometry.FitToWorkArea(dialog,
                parent == null || !parent.IsHandleCreated
                    ? ScreenGeometry.ActiveWorkingArea
                    : Screen.FromControl(parent).WorkingArea);
            var view = new NormControlView(report) { Dock = DockStyle.Fill };
            view.Answered += delegate(bool yes) { dialog.DialogResult = yes ? DialogResult.OK : DialogResult.Cancel; };
            dialog.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { e.Handled = true; dialog.DialogResult = DialogResult.Cancel; }
            };
            dialog.Controls.Add(view);
            return dialog;
        }
    }
}
