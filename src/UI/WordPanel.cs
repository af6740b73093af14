/*
 * Runs a side panel next to the Word main window that performs the insert panel's document actions
 * and answers that engine through IDocumentHost inside its own body instead of separate dialogs.
 * Open makes the single instance or brings it forward. Place and the follow timer keep the panel
 * beside Word, and set TopMost only while Word or one of the program's own forms is in front. The
 * body shows one screen at a time: the kept home and work screens, or one-off question and view
 * screens that are disposed when replaced. An action reports through Begin, Status and Finish. A
 * question stores its answer in pending, which Escape, Home, closing and DiagAnswer resolve, each
 * answer being taken at most once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    /// <summary>
    /// Боковая панель у окна Word: действия с документом без редактора снимка. Панель встаёт у
    /// правого края Word (снаружи, если рядом есть место, иначе внутри окна), запускает действия
    /// панели вставки и сама отвечает на их вопросы — текстом, кнопками и видами в своём теле,
    /// а не отдельными окнами (IDocumentHost). Одна на программу: <see cref="Current"/>.
    /// </summary>
    internal sealed class WordPanel : Form, IDocumentHost
    {
        /// <summary>Режим без Word: панель не ищет окно Word, а встаёт в правый верхний угол рабочей области.</summary>
        public static bool DiagNoWord;

        /// <summary>
        /// Set by Open; OnFormClosed clears it only when it still points to the closing panel.
        /// </summary>
        public static WordPanel Current { get; private set; }

        /// <summary>
        /// Hidden insert panel whose actions run against this host; Run gives it the current
        /// document before every action.
        /// </summary>
        private readonly InsertPanel actions;
        private readonly Panel body;
        private readonly Timer follow;
        private readonly Timer pulse;
        /// <summary>
        /// home and work are built once and reused; screen is whichever control ShowScreen last put
        /// in the body.
        /// </summary>
        private Control home;
        private Panel work;
        private Control screen;
        private SmoothLabel homeDocument;
        private SmoothLabel workTitle, workStatus, workResult;
        private RoundedActionButton workBack;
        private Panel workBar;
        /// <summary>
        /// Advanced by the pulse timer from 0 to 99 every 40 ms, so the running segment crosses the
        /// bar once every 4 seconds.
        /// </summary>
        private int pulsePhase;
        /// <summary>
        /// True while an action runs: PaintPulse draws the segment only then, and Escape does not
        /// leave the work screen.
        /// </summary>
        private bool working;
        private bool finished;
        private string result;
        /// <summary>
        /// Answer to the open question; null when none is open. Every answer path clears it before
        /// acting, so a new question asked from inside an answer keeps its own.
        /// </summary>
        private Action<bool> pending;
        /// <summary>
        /// Set in OnFormClosing so Follow, Home, Run, Begin, Status and Finish leave the form alone
        /// while it closes.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Handle of the Word window found by Place; Follow searches again when it is zero or
        /// hidden.
        /// </summary>
        private IntPtr word;
        /// <summary>
        /// Non-null while the appear animation runs; Place does not move the panel until it is
        /// cleared.
        /// </summary>
        private Timer reveal;

        private static int M { get { return Dpi.Px(18); } }
        private static int ButtonH { get { return Dpi.Px(36); } }

        /// <summary>Открыт вопрос, на который ещё не ответили.</summary>
        public bool DiagAsking { get { return pending != null; } }
        /// <summary>Действие дошло до итога (после Begin итог сбрасывается).</summary>
        public bool DiagFinished { get { return finished; } }
        /// <summary>Текст итога; null — действие закончилось без сообщения.</summary>
        public string DiagResult { get { return result; } }

        /// <summary>
        /// KeyPreview lets the form's KeyDown see Escape from any child control. The size is
        /// provisional, because Place sets the real bounds before the panel is shown.
        /// </summary>
        internal WordPanel()
        {
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            MinimizeBox = false; MaximizeBox = false;
            KeyPreview = true;
            BackColor = Theme.Panel; ForeColor = Theme.Text;
            Font = AppFonts.Ui(9f);
            Text = "Autoformat — документ";
            Icon = AppIcon.Instance;
            DarkTitleBar.Apply(this, "Работа с документом", false);
            Size = new Size(InsertPanel.PanelWidth, Dpi.Px(640));

            body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel };
            Controls.Add(body);
            // The insert panel's actions run here without its own screen: it stays hidden and
            // asks this panel for every answer.
            actions = new InsertPanel(this) { Visible = false };
            Controls.Add(actions);

            // Both reusable screens are built up front; home is shown first.
            home = BuildHome();
            work = BuildWork();
            ShowScreen(home);

            // Follow runs every 300 ms, but only when the panel works with Word (see Appear).
            follow = new Timer { Interval = 300 };
            follow.Tick += delegate { Follow(); };
            pulse = new Timer { Interval = 40 };
            pulse.Tick += delegate { pulsePhase = (pulsePhase + 1) % 100; if (workBar != null) workBar.Invalidate(); };
            KeyDown += delegate (object s, KeyEventArgs e)
            {
                // Escape goes back to the actions from a finished action; a question is answered "no".
                if (e.KeyCode != Keys.Escape) return;
                // With a question open, Escape answers "no". Otherwise it returns home, unless an
                // action is still running.
                e.Handled = true;
                if (pending != null) pending(false);
                else if (!working) Home();
            };
        }

        /// <summary>Открывает панель (или выводит вперёд уже открытую); action — сразу запустить это действие.</summary>
        public static void Open(string action)
        {
            // A new panel is placed, then revealed. An existing one is re-placed, revealed again
            // if hidden, and activated, with any exception from Activate ignored.
            if (Current == null || Current.IsDisposed)
            {
                Current = new WordPanel();
                Current.Place();
                Current.Appear();
            }
            else
            {
                Current.Place();
                if (!Current.Visible) Current.Appear();
                try { Current.Activate(); } catch { }
            }
            PerformanceLogger.Event("панель Word", "открыта{0}{1}", DiagNoWord ? " без Word" : "", action == null ? "" : ", действие " + action);
            // With no action, Home refreshes the document line and answers any open question "no".
            if (action != null) Current.Run(action);
            else Current.Home();
        }

        /// <summary>Появление: из прозрачности с небольшим заездом справа.</summary>
        private void Appear()
        {
            // Keeps the bounds set by Place as the target, then starts 24 px to the right and
            // fully transparent.
            Rectangle target = Bounds;
            Opacity = 0;
            Left = target.Left + Dpi.Px(24);
            Show();
            if (!DiagNoWord) follow.Start();
            DateTime began = DateTime.UtcNow;
            reveal = new Timer { Interval = 15 };
            reveal.Tick += delegate
            {
                // A 220 ms ease-out cubic. At 110 ms, ease = 0.875, so opacity is 0.875 and the
                // offset is round(24 · 0.125) = 3 px.
                double t = Math.Min(1, (DateTime.UtcNow - began).TotalMilliseconds / 220.0);
                double ease = 1 - Math.Pow(1 - t, 3);
                Opacity = t >= 1 ? 1 : ease;
                Left = target.Left + (int)Math.Round(Dpi.Px(24) * (1 - ease));
                // The timer disposes itself and clears reveal, which lets Place move the panel
                // again.
                if (t >= 1) { reveal.Stop(); reveal.Dispose(); reveal = null; }
            };
            reveal.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Raised before OnFormClosed, so the timers and the answer handling there already see
            // the closing state.
            closing = true;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Answers an open question before closing the actions panel, so an action waiting on it
        /// finishes first; errors in either step are logged and do not stop the close.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            follow.Stop();
            pulse.Stop();
            if (reveal != null) reveal.Stop();
            // A question left open is answered "no", so the action behind it ends instead of
            // waiting for ever.
            Action<bool> open = pending;
            pending = null;
            if (open != null) { try { open(false); } catch (Exception ex) { PerformanceLogger.Error("панель Word", "ответ при закрытии", ex); } }
            try { actions.Close(); } catch (Exception ex) { PerformanceLogger.Error("панель Word", "закрытие действий", ex); }
            if (Current == this) Current = null;
            PerformanceLogger.Event("панель Word", "закрыта");
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the follow and pulse timers.
            if (disposing) { follow.Dispose(); pulse.Dispose(); }
            base.Dispose(disposing);
        }

        // ------------------------------------------------ место у Word

        /// <summary>Окно Word: переднее, если впереди Word, иначе первое найденное.</summary>
        private static IntPtr FindWord()
        {
            // The foreground window is preferred only when it is the same window FindWindow
            // returns for the Word class; otherwise the first window of that class is used.
            IntPtr front = WinApi.GetForegroundWindow();
            if (front != IntPtr.Zero && IsWordWindow(front)) return front;
            return WinApi.FindWindow(WordBadge.WordClass, null);
        }

        private static bool IsWordWindow(IntPtr hwnd)
        {
            // Compares against the single window FindWindow returns, so another window of the same
            // class in front does not count.
            return hwnd != IntPtr.Zero && hwnd == WinApi.FindWindow(WordBadge.WordClass, null);
        }

        /// <summary>
        /// Ставит панель: справа от окна Word, если там хватает места на его экране, иначе внутри
        /// окна у правого края; без Word — в правый верхний угол рабочей области. Панель всегда
        /// целиком на экране.
        /// </summary>
        private void Place()
        {
            // Example with a 320 px panel and a screen right edge of 1920. A Word window ending at
            // 1500 gets the panel outside, at x 1500. One ending at 1700 fails the 1700 + 320 ≤
            // 1920 test, so the panel goes inside at 1700 − 320 − 16 = 1364, with 16 px margins
            // top and bottom.
            int width = InsertPanel.PanelWidth;
            int margin = Dpi.Px(16);
            word = DiagNoWord ? IntPtr.Zero : FindWord();
            Rectangle bounds;
            if (word != IntPtr.Zero && WinApi.IsWindowVisible(word))
            {
                Rectangle w = WinApi.GetWindowRectangle(word);
                Rectangle screen = Screen.FromRectangle(w).WorkingArea;
                // The panel's height follows Word's, clipped to the working area of Word's screen.
                int top = Math.Max(w.Top, screen.Top), bottom = Math.Min(w.Bottom, screen.Bottom);
                if (w.Right + width <= screen.Right) bounds = new Rectangle(w.Right, top, width, bottom - top);
                else bounds = new Rectangle(Math.Min(w.Right, screen.Right) - width - margin, top + margin, width, bottom - top - 2 * margin);
                bounds.Intersect(screen);
            }
            else
            {
                Rectangle work = ScreenGeometry.ActiveWorkingArea;
                // Without Word the panel sits in the top-right corner of the active working area,
                // at most 820 px tall.
                bounds = new Rectangle(work.Right - width - margin, work.Top + margin, width, Math.Min(work.Height - 2 * margin, Dpi.Px(820)));
            }
            // Bounds that are empty or no more than 200 px tall are ignored, and so is any change
            // while the reveal animation runs.
            if (bounds.Width > 0 && bounds.Height > Dpi.Px(200) && reveal == null) Bounds = bounds;
        }

        /// <summary>Панель ходит за окном Word и держится над ним, пока впереди Word или сама программа.</summary>
        private void Follow()
        {
            // Follow does nothing once the panel is disposed or closing.
            if (IsDisposed || closing) return;
            try
            {
                // When the remembered window is gone or hidden, Word is searched for again;
                // without it the panel stays where it is.
                if (word == IntPtr.Zero || !WinApi.IsWindowVisible(word)) word = FindWord();
                if (word == IntPtr.Zero) return;
                Place();
                IntPtr front = WinApi.GetForegroundWindow();
                bool ours = false;
                // Any open, created form of this program in the foreground counts as ours.
                foreach (Form f in Application.OpenForms) if (!f.IsDisposed && f.IsHandleCreated && f.Handle == front) { ours = true; break; }
                bool above = front == word || ours;
                // TopMost is only written when it changes. Any exception is logged and stops the
                // timer, which ends following.
                if (TopMost != above) TopMost = above;
            }
            catch (Exception ex) { PerformanceLogger.Error("панель Word", "место у Word", ex); follow.Stop(); }
        }

        // ------------------------------------------------ экраны

        private void ShowScreen(Control next)
        {
            // Ignores a null screen and the screen already shown, so calling it again for work or
            // home is harmless.
            if (next == null || next == screen) return;
            Control old = screen;
            next.Dock = DockStyle.Fill;
            // Layout is suspended while the new screen is docked and brought to the front, then
            // applied once.
            body.SuspendLayout();
            if (next.Parent != body) body.Controls.Add(next);
            next.Visible = true;
            next.BringToFront();
            screen = next;
            body.ResumeLayout(true);
            if (old != null)
            {
                // The keyboard focus moves to the panel's body first: under Mono it would go away
                // with the disposed control, and Esc would reach nothing.
                if (old.ContainsFocus) body.Focus();
                // The home and work screens are kept for the next return; every other screen was
                // built for one question and goes away.
                if (old == home || old == work) old.Visible = false;
                else { body.Controls.Remove(old); old.Dispose(); }
            }
        }

        /// <summary>Главный экран: документ и все действия с ним.</summary>
        private void Home()
        {
            // Home does nothing once the panel is disposed or closing. Otherwise it resolves any
            // question, stops the running state, refreshes the document line and shows the home
            // screen.
            if (IsDisposed || closing) return;
            // A question left open is answered "no" first, so the action behind it ends.
            Action<bool> open = pending;
            pending = null;
            if (open != null) open(false);
            working = false;
            pulse.Stop();
            RefreshDocument();
            ShowScreen(home);
        }

        /// <summary>Документ, с которым работают действия: выбранный, иначе активный в Word.</summary>
        private WordDocumentInfo Document()
        {
            // The selected document wins. In the no-Word mode without a probe app, the selection
            // is returned as it is, possibly null, without asking Word.
            WordDocumentInfo chosen = WordIntegration.SelectedDocument;
            if (chosen != null || (DiagNoWord && !WordIntegration.HasProbeApp)) return chosen;
            try
            {
                List<WordDocumentInfo> docs = WordIntegration.GetOpenDocuments();
                if (docs == null || docs.Count == 0) return null;
                // The first open document is the fallback; the one whose name matches Word's
                // ActiveDocument replaces it.
                WordDocumentInfo pick = docs[0];
                object app = WordIntegration.GetRunningWordApp();
                object active = app == null ? null : Com.Get(app, "ActiveDocument");
                if (active != null)
                {
                    string name = Com.GetString(active, "Name");
                    WordDocumentInfo same = docs.Find(d => d.Name == name);
                    if (same != null) pick = same;
                }
                // The pick becomes the selected document, so later calls return it without looking
                // it up again. Errors are logged and give null.
                WordIntegration.SelectedDocument = pick;
                return pick;
            }
            catch (Exception ex) { PerformanceLogger.Error("панель Word", "документ Word", ex); return null; }
        }

        private void RefreshDocument()
        {
            if (homeDocument == null) return;
            WordDocumentInfo doc = Document();
            // Without a document the line shows the no-Word message, the last connect error, or a
            // hint to open a document in Word.
            homeDocument.Text = doc != null ? "Документ: «" + doc.Name + "»"
                : DiagNoWord ? "Документ Word не выбран" : (WordIntegration.LastConnectError ?? "Откройте документ в Word — действия работают с ним");
            homeDocument.ForeColor = doc != null ? Theme.Text : Theme.Muted;
        }

        /// <summary>
        /// Builds the scrolling list of actions. Each group's first entry is a caption; the rest
        /// are "key:caption" pairs whose key goes to Run.
        /// </summary>
        private Control BuildHome()
        {
            var scroll = new GlassScrollPanel { Ground = Theme.Panel };
            Panel content = scroll.Content;
            homeDocument = new SmoothLabel { ForeColor = Theme.Muted, Font = AppFonts.Ui(9.5f), AutoSize = false };
            content.Controls.Add(homeDocument);
            var items = new List<Control>();
            string[][] groups =
            {
                new[] { "Работа целиком", "assemble:Оформить работу", "ready:Готово к сдаче?", "submit:Сдать" },
                new[] { "Оформление", "format:Оформить по ГОСТу", "templates:Мои методички", "guidelines:Разобрать методичку", "normcontrol:Нормоконтроль" },
                new[] { "Разделы", "title:Титульный лист", "contents:Содержание", "intro:Введение", "conclusion:Заключение", "bibliography:Список литературы", "listing:Листинг кода" },
                new[] { "Проверка и защита", "review:Проверить работу", "defense:К защите" },
            };
            foreach (string[] group in groups)
            {
                items.Add(new SmoothLabel { Text = group[0], ForeColor = Theme.Muted, Font = AppFonts.AccentPx(10.5f, FontStyle.Bold), AutoSize = false });
                for (int i = 1; i < group.Length; i++)
                {
                    // The key ends at the first colon: "format:Оформить по ГОСТу" gives the key
                    // "format" and the button text after the colon.
                    string key = group[i].Substring(0, group[i].IndexOf(':'));
                    // Only the assemble button is drawn as primary.
                    var button = new RoundedActionButton(key == "assemble") { Text = group[i].Substring(key.Length + 1), Tag = DarkTitleBar.NoDrag };
                    button.Click += delegate { Run(key); };
                    items.Add(button);
                }
            }
            foreach (Control c in items) content.Controls.Add(c);
            // A caption gets 8 px of space above it and a height of 24 px. A button gets ButtonH.
            // Gaps after them are 4 and 6 px, and the document line takes the first 44 px.
            Action layout = delegate
            {
                int w = scroll.ClientSize.Width - 2 * M, y = M;
                homeDocument.SetBounds(M, y, w, Dpi.Px(40)); y += Dpi.Px(44);
                foreach (Control c in items)
                {
                    bool caption = c is SmoothLabel;
                    if (caption) y += Dpi.Px(8);
                    c.SetBounds(M, y, w, caption ? Dpi.Px(24) : ButtonH);
                    y += c.Height + Dpi.Px(caption ? 4 : 6);
                }
                scroll.SetupScroll();
            };
            // Layout is rerun on every resize so widths follow the panel; SetupScroll then
            // recomputes the scroll range.
            scroll.Resize += delegate { layout(); };
            scroll.HookChildWheelEvents(content);
            layout();
            return scroll;
        }

        /// <summary>Запускает действие панели вставки по его ключу; «Готово к сдаче?» и «Сдать» — экран сдачи здесь же.</summary>
        private void Run(string key)
        {
            // ready and submit open the submit view directly in the body instead of going through
            // the insert panel.
            if (IsDisposed || closing) return;
            if (key == "ready" || key == "submit")
            {
                WordDocumentInfo doc = Document();
                // Without a document, a work screen with the error is shown through Begin and
                // Finish, in the same way an action reports.
                if (doc == null) { Begin(key == "submit" ? "Сдать" : "Готово к сдаче?", key); Finish(WordIntegration.LastConnectError ?? "Откройте документ в Word", Theme.Danger); return; }
                WorkKind kind = WordIntegration.ReadWorkKind(doc.DocumentObject);
                object target = doc.DocumentObject;
                var view = new SubmitView(() => target, kind, key == "submit");
                // Home is posted with BeginInvoke, so it runs after the view's Closed event has
                // returned; Home's ShowScreen then removes and disposes the view.
                view.Closed += delegate { BeginInvoke((Action)Home); };
                // The view can start another action by key, which comes back through Run.
                view.ActionRequested += k => Run(k);
                // The submit view is not an action run, so the finished, result and working state
                // is reset by hand.
                finished = false; result = null; working = false;
                ShowScreen(view);
                view.Start();
                return;
            }
            // The engine opens the work screen itself (Begin) and ends every path in Finish.
            try
            {
                // The document is resolved again before each action, so a document chosen since
                // the last action is used.
                actions.Document = Document();
                actions.RunAction(key);
            }
            catch (Exception ex)
            {
                // An exception thrown by the action is logged and shown as a failed result on the
                // work screen, under the action's own title.
                PerformanceLogger.Error("панель Word", "действие " + key, ex);
                Begin(InsertPanel.ActionTitle(key), key);
                Finish("Не удалось выполнить: " + ex.Message, Theme.Danger);
            }
        }

        /// <summary>
        /// These methods expose Run, Home and Close, the same paths the buttons and Escape use.
        /// </summary>
        public void DiagRun(string action) { Run(action); }
        public void DiagHome() { Home(); }
        public void DiagClose() { Close(); }

        /// <summary>Ответ на открытый вопрос, как кнопкой: true — главная кнопка, false — отказ.</summary>
        public void DiagAnswer(bool yes)
        {
            // When no question is open, nothing happens.
            Action<bool> open = pending;
            if (open != null) open(yes);
        }

        // ------------------------------------------------ ход действия

        private Panel BuildWork()
        {
            // Builds the reusable work screen; its layout is redone on resize and after each text
            // change.
            var panel = new Panel { BackColor = Theme.Panel };
            workTitle = new SmoothLabel { ForeColor = Theme.Text, Font = AppFonts.AccentPx(13f, FontStyle.Bold), AutoSize = false };
            workStatus = new SmoothLabel { ForeColor = Theme.Muted, Font = AppFonts.Ui(9.5f), AutoSize = false };
            workResult = new SmoothLabel { ForeColor = Theme.Text, Font = AppFonts.Ui(10f), AutoSize = false, Visible = false };
            workBar = new Panel { BackColor = Theme.Panel };
            workBar.Paint += PaintPulse;
            workBack = new RoundedActionButton(false) { Text = "К действиям", Visible = false, Tag = DarkTitleBar.NoDrag };
            workBack.Click += delegate { Home(); };
            panel.Controls.AddRange(new Control[] { workTitle, workStatus, workBar, workResult, workBack });
            panel.Resize += delegate { LayoutWork(panel); };
            return panel;
        }

        /// <summary>Экран хода действия: заголовок, строка состояния, бегущая полоса.</summary>
        public void Begin(string title, string kind)
        {
            // Resets the result state and drops any open question without answering it, then shows
            // the work screen with the running bar.
            if (IsDisposed || closing) return;
            finished = false; result = null; working = true; pending = null;
            workTitle.Text = title ?? "";
            workStatus.Text = "";
            workStatus.ForeColor = Theme.Muted;
            workResult.Text = "";
            workResult.Visible = false;
            workBack.Visible = false;
            ShowScreen(work);
            LayoutWork(work);
            pulse.Start();
            PerformanceLogger.Event("панель Word", "начато: {0} ({1})", title, kind);
        }

        /// <summary>
        /// Returns early once the work controls are gone. The status and result heights come from
        /// measuring the text at the current width, with a 22 px minimum.
        /// </summary>
        private void LayoutWork(Panel panel)
        {
            if (workTitle == null || workTitle.IsDisposed) return;
            int w = panel.ClientSize.Width - 2 * M, y = M;
            workTitle.SetBounds(M, y, w, Dpi.Px(30)); y += Dpi.Px(38);
            int statusH = Math.Max(Dpi.Px(22), TextRenderer.MeasureText(workStatus.Text, workStatus.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak).Height + Dpi.Px(4));
            workStatus.SetBounds(M, y, w, statusH); y += statusH + Dpi.Px(8);
            workBar.SetBounds(M, y, w, Dpi.Px(3)); y += Dpi.Px(16);
            int resultH = Math.Max(Dpi.Px(22), TextRenderer.MeasureText(workResult.Text, workResult.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak).Height + Dpi.Px(4));
            // The result is capped so it stops above the back button, but it is never shorter than
            // 22 px.
            workResult.SetBounds(M, y, w, Math.Min(resultH, Math.Max(Dpi.Px(22), panel.ClientSize.Height - y - ButtonH - 2 * M)));
            workBack.SetBounds(M, panel.ClientSize.Height - M - ButtonH, w, ButtonH);
        }

        /// <summary>Бегущий отрезок, пока действие идёт; по итогу — ровная линия цвета итога.</summary>
        private void PaintPulse(object sender, PaintEventArgs e)
        {
            // For a 300 px bar, span is 100; at phase 50 the segment starts at 400 · 0.5 − 100 =
            // 100.
            Panel bar = (Panel)sender;
            e.Graphics.Clear(Theme.Panel);
            using (SolidBrush track = new SolidBrush(Theme.Line)) e.Graphics.FillRectangle(track, bar.ClientRectangle);
            // Once the action is not running, only the track is drawn.
            if (!working) return;
            int span = bar.Width / 3;
            int x = (int)((bar.Width + span) * pulsePhase / 100.0) - span;
            using (SolidBrush run = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(run, x, 0, span, bar.Height);
        }

        /// <summary>
        /// Empty tone means muted text.
        /// </summary>
        public void Status(string text, Color tone)
        {
            if (IsDisposed || closing) return;
            // Coming from another screen, the work screen returns, and the pulse restarts only if
            // the action has not finished yet.
            if (screen != work) { ShowScreen(work); if (!finished) { working = true; pulse.Start(); } }
            workStatus.Text = text ?? "";
            workStatus.ForeColor = tone.IsEmpty ? Theme.Muted : tone;
            LayoutWork(work);
        }

        /// <summary>Итог действия; без текста панель просто возвращается к действиям.</summary>
        public void Finish(string text, Color tone)
        {
            if (IsDisposed || closing) return;
            working = false; pending = null;
            pulse.Stop();
            PerformanceLogger.Event("панель Word", "итог: {0}", text ?? "(без сообщения)");
            if (text == null) Home();
            else
            {
                ShowScreen(work);
                workStatus.Text = "";
                workResult.Text = text;
                workResult.ForeColor = tone.IsEmpty ? Theme.Text : tone;
                workResult.Visible = true;
                workBack.Visible = true;
                // Repaints the bar so the running segment disappears now that working is false.
                workBar.Invalidate();
                LayoutWork(work);
            }
            finished = true; result = text;
        }

        // ------------------------------------------------ вопросы

        /// <summary>
        /// Экран вопроса: заголовок, прокручиваемый текст (и необязательное поле), кнопки внизу.
        /// Ответ приходит ровно один раз — кнопкой, Esc или DiagAnswer.
        /// </summary>
        private Control Question(string title, string text, Control extra, string[] buttons, Action<int> answer, Action<bool> diag)
        {
            // Button clicks and pending share the answered flag, so only the first answer counts.
            // Both clear pending and return to the work screen before calling back, so the
            // callback can report progress or ask again.
            bool answered = false;
            Action<int> once = delegate (int i)
            {
                if (answered) return;
                answered = true;
                pending = null;
                ShowScreen(work);
                answer(i);
            };
            pending = yes =>
            {
                if (answered) return;
                answered = true;
                pending = null;
                ShowScreen(work);
                diag(yes);
            };
            var panel = new Panel { BackColor = Theme.Panel };
            var head = new SmoothLabel { Text = title ?? "", ForeColor = Theme.Text, Font = AppFonts.AccentPx(13f, FontStyle.Bold), AutoSize = false };
            var scroll = new GlassScrollPanel { Ground = Theme.Panel };
            var label = new SmoothLabel { Text = text ?? "", ForeColor = Theme.Text, Font = AppFonts.Ui(9.5f), AutoSize = false };
            scroll.Content.Controls.Add(label);
            var row = new List<RoundedActionButton>();
            for (int i = 0; i < buttons.Length; i++)
            {
                int index = i;
                // && binds tighter than ||: with several buttons the first is primary; a single
                // button is primary unless it reads "Понятно".
                var b = new RoundedActionButton(i == 0 && buttons.Length > 1 || buttons.Length == 1 && index == 0 && PrimaryCaption(buttons[0])) { Text = buttons[i], Tag = DarkTitleBar.NoDrag };
                b.Click += delegate { once(index); };
                row.Add(b);
            }
            panel.Controls.Add(head);
            panel.Controls.Add(scroll);
            if (extra != null) panel.Controls.Add(extra);
            foreach (var b in row) panel.Controls.Add(b);
            Action layout = delegate
            {
                int w = panel.ClientSize.Width - 2 * M, y = M;
                head.SetBounds(M, y, w, Dpi.Px(30)); y += Dpi.Px(38);
                // Buttons are stacked upward from the bottom. For a 600 px panel with two buttons,
                // M 18 and ButtonH 36: 600 − 18 − 2·44 + 8 = 502, so the buttons sit at 502 and
                // 546, and the last ends at 582.
                int buttonsTop = panel.ClientSize.Height - M - row.Count * (ButtonH + Dpi.Px(8)) + Dpi.Px(8);
                int extraH = extra == null ? 0 : extra.Height + Dpi.Px(10);
                // The text area fills the space between the title and the optional field or
                // buttons, never shorter than 40 px.
                scroll.SetBounds(M, y, w, Math.Max(Dpi.Px(40), buttonsTop - y - extraH - Dpi.Px(10)));
                // The label is measured 12 px narrower than the scroll area, and the scroll range
                // is set from its height.
                int textH = TextRenderer.MeasureText(label.Text, label.Font, new Size(w - Dpi.Px(12), int.MaxValue), TextFormatFlags.WordBreak).Height + Dpi.Px(8);
                label.SetBounds(0, 0, w - Dpi.Px(12), textH);
                scroll.SetupScroll();
                if (extra != null) extra.SetBounds(M, scroll.Bottom + Dpi.Px(10), w, extra.Height);
                for (int i = 0; i < row.Count; i++) row[i].SetBounds(M, buttonsTop + i * (ButtonH + Dpi.Px(8)), w, ButtonH);
            };
            panel.Resize += delegate { layout(); };
            scroll.HookChildWheelEvents(scroll.Content);
            // The screen is shown before layout, so the layout uses the panel's real docked size;
            // the pulse stops while the question waits.
            ShowScreen(panel);
            layout();
            pulse.Stop();
            return panel;
        }

        /// <summary>Одна кнопка-действие — главная; одна «Понятно» — обычная.</summary>
        private static bool PrimaryCaption(string caption) { return caption != "Понятно"; }

        /// <summary>
        /// The first button is yes: index 0 and DiagAnswer(true) both give true. A null caption
        /// falls back to "Да" or "Нет".
        /// </summary>
        public void Ask(string title, string text, string yes, string no, Action<bool> then)
        {
            Question(title, text, null, new[] { yes ?? "Да", no ?? "Нет" },
                i => { if (then != null) then(i == 0); },
                answer => { if (then != null) then(answer); });
        }

        /// <summary>
        /// With an action the buttons are the action and "Назад", and only the action gives true;
        /// without one there is a single "Понятно", and every answer gives false.
        /// </summary>
        public void ShowText(string title, string text, string action, Action<bool> then)
        {
            string[] buttons = action != null ? new[] { action, "Назад" } : new[] { "Понятно" };
            Question(title, text, null, buttons,
                i => { if (then != null) then(action != null && i == 0); },
                answer => { if (then != null) then(action != null && answer); });
        }

        /// <summary>
        /// "Закрыть" is appended and gives −1. With choices A and B, indexes 0 and 1 pass through
        /// and 2 gives −1; DiagAnswer(true) picks the first choice, and false, or an empty list,
        /// gives −1.
        /// </summary>
        public void ShowChoice(string title, string text, string[] choices, Action<int> then)
        {
            var buttons = new List<string>(choices ?? new string[0]);
            buttons.Add("Закрыть");
            Question(title, text, null, buttons.ToArray(),
                i => { if (then != null) then(i < buttons.Count - 1 ? i : -1); },
                answer => { if (then != null) then(answer && buttons.Count > 1 ? 0 : -1); });
        }

        /// <summary>
        /// Answers with the trimmed text, or null on "Отмена" or a "no" answer.
        /// </summary>
        public void AskText(string title, string text, string initial, string yes, Action<string> then)
        {
            var box = new TextBox
            {
                Text = initial ?? "", BorderStyle = BorderStyle.FixedSingle, Height = Dpi.Px(28),
                BackColor = Theme.Field, ForeColor = Theme.Text, Font = AppFonts.Ui(10), Tag = DarkTitleBar.NoDrag
            };
            Question(title, text, box, new[] { yes ?? "Готово", "Отмена" },
                i => { if (then != null) then(i == 0 ? box.Text.Trim() : null); },
                answer => { if (then != null) then(answer ? box.Text.Trim() : null); });
            // Enter answers as the first button, through the pending answer, with the box's
            // trimmed text.
            box.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Enter) return;
                e.Handled = e.SuppressKeyPress = true;
                DiagAnswer(true);
            };
            // Focus is tried after the question screen is shown; a failure is ignored.
            try { box.Focus(); } catch { }
        }

        /// <summary>
        /// Вид-ответ в теле панели (план, тип работы, нормоконтроль, литература, методички):
        /// ответ приходит из самого вида или из DiagAnswer, один раз.
        /// </summary>
        private Action<T> Hosted<T>(Control view, Action<T> then, Func<bool, T> diag)
        {
            // Shows a view that answers by itself. The returned delegate is hooked to the view's
            // event, and pending maps a yes or no answer to a value through diag. Whichever
            // arrives first wins; later calls are ignored.
            bool answered = false;
            Action<T> once = delegate (T value)
            {
                if (answered) return;
                answered = true;
                pending = null;
                ShowScreen(work);
                if (then != null) then(value);
            };
            pending = yes => once(diag(yes));
            pulse.Stop();
            ShowScreen(view);
            return once;
        }

        /// <summary>
        /// A "yes" answer first passes the plan's AI choice to the view, then answers with the
        /// plan; "no" answers null.
        /// </summary>
        public void Plan(AssemblyPlan plan, Action<AssemblyPlan> then)
        {
            var view = new PlanView(plan);
            Action<AssemblyPlan> done = Hosted<AssemblyPlan>(view, then, yes => { if (yes) view.Answer(true, plan.UseAi); return yes ? plan : null; });
            view.Answered += done;
            view.FocusFirst();
        }

        /// <summary>
        /// Without a document, both the stored kind and the kind detected from the text are
        /// Unknown; a "yes" answer takes the view's suggestion.
        /// </summary>
        public void ChooseKind(Action<WorkKind> then)
        {
            WordDocumentInfo doc = Document();
            WorkKind current = doc == null ? WorkKind.Unknown : WordIntegration.ReadWorkKind(doc.DocumentObject);
            WorkKind guess = doc == null ? WorkKind.Unknown : WorkKinds.Detect(WordIntegration.GetDocumentText(doc.DocumentObject));
            var view = new WorkKindView(current, guess);
            view.Answered += Hosted<WorkKind>(view, then, yes => yes ? view.Suggestion : WorkKind.Unknown);
        }

        public void NormReport(NormControl.Result report, Action<bool> then)
        {
            var view = new NormControlView(report);
            view.Answered += Hosted<bool>(view, then, yes => yes);
        }

        public void BibliographyOptions(Action<BibliographyOptions> then)
        {
            WordDocumentInfo doc = Document();
            WorkKind kind = doc == null ? WorkKind.Unknown : WordIntegration.ReadWorkKind(doc.DocumentObject);
            var view = new BibliographyOptionsView(kind);
            // A "yes" answer uses the view's options, or the defaults from settings for the
            // document's kind when the view has none.
            Action<BibliographyOptions> done = Hosted<BibliographyOptions>(view, then, yes => yes ? view.Options ?? Models.BibliographyOptions.FromSettings(kind) : null);
            view.Answered += yes => done(yes ? view.Options : null);
        }

        public void BibliographyPick(BibliographyPlan plan, Action<List<BibliographyEntry>> then)
        {
            // A "yes" answer returns the view's DroppedEntries list; "no" returns null.
            var view = new BibliographyPickView(plan);
            Action<List<BibliographyEntry>> done = Hosted<List<BibliographyEntry>>(view, then, yes => yes ? view.DroppedEntries : null);
            view.Answered += yes => done(yes ? view.DroppedEntries : null);
        }

        public void PickTemplate(Action<bool> then)
        {
            var view = new TemplateLibrary();
            view.Answered += Hosted<bool>(view, then, yes => yes);
        }

        /// <summary>Титульный лист — своим окном рядом с панелью; ответ — когда окно закрыто.</summary>
        public void TitlePage(Action<bool> then)
        {
            // The dialog is modeless and owned by the panel; its answer is whether it closed with
            // OK.
            var dialog = new TitlePageDialog();
            bool answered = false;
            Action<bool> once = delegate (bool inserted)
            {
                if (answered) return;
                answered = true;
                pending = null;
                if (then != null) then(inserted);
            };
            // Shown without a modal loop, so its own buttons only set DialogResult; a short poll
            // closes it once they have.
            var watch = new Timer { Interval = 100 };
            // Checks every 100 ms; once a button has set DialogResult, the visible dialog is
            // closed.
            watch.Tick += delegate { if (dialog.DialogResult != DialogResult.None && dialog.Visible) dialog.Close(); };
            // Closing disposes the poll timer, answers once, then disposes the dialog.
            dialog.FormClosed += delegate { watch.Dispose(); once(dialog.DialogResult == DialogResult.OK); dialog.Dispose(); };
            // A pending answer sets the dialog's result and closes it, which reaches once through
            // FormClosed.
            pending = yes =>
            {
                dialog.DialogResult = yes ? DialogResult.OK : DialogResult.Cancel;
                if (dialog.Visible) dialog.Close();
            };
            pulse.Stop();
            // Status brings the work screen back with its hint while the dialog is open.
            Status("Заполните титульный лист в окне рядом", Theme.Muted);
            dialog.StartPosition = FormStartPosition.Manual;
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // The dialog goes 12 px left of the panel, aligned with its top, but never past the
            // left or top edge of the working area.
            dialog.Location = new Point(Math.Max(area.Left, Left - dialog.Width - Dpi.Px(12)), Math.Max(area.Top, Top));
            dialog.Show(this);
            watch.Start();
        }

        /// <summary>Итог «Оформить работу» и проверки сдачи — экран итога сдачи здесь же.</summary>
        public void Summary(SubmitView.Summary summary, WorkKind kind)
        {
            // Ends the running state and drops any open question without answering it, then shows
            // the submit view filled with the summary.
            if (IsDisposed || closing) return;
            working = false; pending = null; pulse.Stop();
            object target = summary.Document;
            var view = new SubmitView(() => target, kind, false);
            view.Closed += delegate { BeginInvoke((Action)Home); };
            view.ActionRequested += k => Run(k);
            ShowScreen(view);
            view.ShowSummary(summary);
            // Counts as a finished action; result takes the title that Resolve gives for the
            // summary.
            finished = true;
            result = summary.Resolve().Title;
        }
    }
}
