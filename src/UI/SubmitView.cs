/*
 * Runs the steps before a Word document is handed in, all inside one panel: a fast readiness
 * check, an optional slower formatting pass, a form that builds the file name, and screens that
 * show the results. SubmitView owns one stage panel that holds Page screens and swaps them with a
 * crossfade through Switch. Each screen calls back into the owner for every action, so the
 * document work and the busy, normRunning and afterNorm flags all live in the owner. The usual
 * path is Start → RunCheck → RunNorm or GoSubmit → OpenForm → DoSubmit → OpenResult, with Squeeze
 * and Merge for files over the size limit. All work runs on the UI thread; RunNorm pumps messages
 * between steps, and a click made during it is parked in afterNorm and replayed once the pass is
 * cancelled. ShowSummary shows a pipeline summary supplied by the caller, which is a separate
 * entry path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    // Экран «Сдать»: проверка готовности по ГОСТу и сдача в один клик.
    // Видно на проверке, перед сдачей и на «Готово к сдаче?».
    // Каждый пункт списка показывает своё место в Word по очереди и несёт
    // кнопку исправления, если под это есть инструмент.
    internal sealed class SubmitView : Panel
    {
        // Окно узнаёт о закрытии экрана и о запросах действий ИИ через события.
        internal event Action Closed;
        /// <summary>
        /// Receives an AI action key such as "defense". When no handler is attached, RequestAi
        /// shows a warning on the current screen and runs nothing.
        /// </summary>
        internal event Action<string> ActionRequested;

        private readonly Func<object> document; // Функция из окна: даст сам документ для проверки и сдачи.
        /// <summary>
        /// Starts as the constructor argument. RunCheck replaces it with the kind from each report,
        /// and ShowReport does so only when the report's kind is known.
        /// </summary>
        private WorkKind kind;                 // Уточняется по отчёту проверки.
        private readonly bool submitMode;       // Сразу переходит к сдаче вместо экрана «Готово к сдаче?».
        /// <summary>
        /// Hosts every screen. Switch re-parents any target screen into this panel, and
        /// ContentTransition animates over it, so screens live here rather than directly in the
        /// view.
        /// </summary>
        private readonly Panel stage;
        private readonly ContentTransition transition;
        /// <summary>
        /// Created once and never replaced. The form, result, norm and summary screens are rebuilt
        /// each time they open, and the old instance is disposed.
        /// </summary>
        private readonly CheckScreen check;
        private SubmitForm form;
        private ResultScreen result;
        private NormScreen norm;
        private SummaryScreen summary;
        /// <summary>
        /// The screen currently in front. Back, ScreenName, the status routing and the log all
        /// compare against it by reference to tell where the user is.
        /// </summary>
        private Control screen;

        /// <summary>
        /// The last completed check. Later actions use its Document so they act on the same
        /// document the list describes; Doc() is asked only while no report exists.
        /// </summary>
        private ReadyCheck.Report report;
        /// <summary>
        /// Set by Start and by ShowSummary, so a second Start does not run another check.
        /// </summary>
        private bool started;
        /// <summary>
        /// True while a check, a list action or a submission runs synchronously. Most entry points
        /// return at once while it is set, and Back reports the step as handled.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True only inside RunNorm. Entry points call Defer so they queue themselves instead of
        /// running alongside the formatting pass.
        /// </summary>
        private bool normRunning;
        /// <summary>
        /// Polled by RunNorm's progress callback. Once it is set, the next poll throws
        /// OperationCanceledException, which ends the pass.
        /// </summary>
        private bool normCancel;
        /// <summary>
        /// Cleared after the first completed check, so the submit-mode shortcut straight to the
        /// form happens at most once per view.
        /// </summary>
        private bool firstCheck = true;
        /// <summary>
        /// Keeps Close from raising Closed twice. Switch and Recheck reset it because showing a
        /// screen reopens the view.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Holds at most one action that waits for the formatting pass to stop. A later Defer
        /// overwrites an earlier one, and hiding the view or Back drops it.
        /// </summary>
        private Action afterNorm;

        /// <summary>
        /// Horizontal inset that every screen uses for its content, scaled with Dpi.Px.
        /// </summary>
        private static int M { get { return Dpi.Px(20); } }
        /// <summary>
        /// Height of the bottom action buttons, shared by PlaceButtons and NormScreen.
        /// </summary>
        private static int ButtonH { get { return Dpi.Px(34); } }

        internal SubmitView(Func<object> document, WorkKind kind, bool submit)
        {
            this.document = document;
            this.kind = kind;
            submitMode = submit;

            // Turns on custom painting with double buffering. OnPaint here only clears to the
            // theme colour; each screen paints its own content.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = AppFonts.Ui(9f);

            // Второй слой для кроссфейда между экранами.
            stage = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel };
            Controls.Add(stage);
            check = new CheckScreen(this) { Dock = DockStyle.Fill };
            stage.Controls.Add(check);
            screen = check;
            // Slides horizontally. Switch passes direction 1 for screens further along the flow
            // and -1 for going back.
            transition = new ContentTransition(stage) { Horizontal = true };

            VisibleChanged += (sender, e) =>
            {
                // Ушли из вкладки: проверку больше некому показывать,
                // пересчёт фонового ГОСТа обрывается.
                if (!Visible && normRunning)
                {
                    normCancel = true;
                    // Dropping the parked action keeps a click made during the pass from running
                    // after cancellation, when nobody can see its result.
                    afterNorm = null;
                }
            };
        }

        internal void Start()
        {
            // Only the first call does anything. ShowSummary also sets started, so a view opened
            // on a summary skips the check.
            if (started) return;
            started = true;
            PerformanceLogger.Event("сдача", "открыт экран «{0}», тип {1}",
                submitMode ? "Сдать" : "Готово к сдаче?", WorkKinds.Code(kind));
            // Проверка идёт после создания окна, чтобы экран успел показаться.
            if (IsHandleCreated) BeginInvoke((Action)RunCheck);
            else
            {
                // BeginInvoke needs a window handle, so without one the check is posted from the
                // first HandleCreated event. The handler removes itself, so a recreated handle
                // does not start another check.
                EventHandler once = null;
                once = (sender, e) =>
                {
                    HandleCreated -= once;
                    BeginInvoke((Action)RunCheck);
                };
                HandleCreated += once;
            }
        }

        // Esc и кнопка «Назад» в окне. true — переход обработан внутри
        // экрана, false — экран закрыт.
        internal bool Back()
        {
            // Уход посреди проверки оформления прерывает её.
            if (normRunning)
            {
                // Cancellation is requested before the busy test. Even when Back is swallowed, the
                // formatting pass stops and any parked action is dropped.
                normCancel = true;
                afterNorm = null;
            }
            if (busy) return true;          // Проверка или сдача уже идёт.
            if (screen == result) { Switch(form, -1); return true; }  // К форме — исправить имя.
            if (screen == norm) { Switch(check, -1); return true; }
            if (screen == form && form != null) { Switch(check, -1); return true; }
            // Only the check screen and the summary fall through to here. Closing raises Closed,
            // and the caller gets false.
            Close();
            return false;
        }

        private void Close()
        {
            if (closed) return;
            closed = true;
            PerformanceLogger.Event("сдача", "экран закрыт");
            var handler = Closed;
            if (handler != null) handler();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Panel);
        }

        // Смена шрифта перестраивает все открытые экраны.
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            RelayoutAll();
        }

        private void RelayoutAll()
        {
            // Screens not yet created are null and fail the Page cast; disposed screens are
            // skipped too.
            foreach (Control c in new Control[] { check, form, result, norm, summary })
            {
                var page = c as Page;
                if (page != null && !page.IsDisposed) page.Relayout();
            }
        }

        // Шрифт панели — ступень «Акцент», отличная от обычного семейства.
        private bool Accent
        {
            get
            {
                // Builds a temporary accent font only to read its family name, then disposes it at
                // once. The result is true only when the panel already uses the accent family and
                // that family differs from the normal UI family (an empty name when
                // AppFonts.Family is null). A setup where both families are the same counts as not
                // accented.
                using (Font accent = AppFonts.Accent(9f))
                    return string.Equals(Font.FontFamily.Name, accent.FontFamily.Name, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(accent.FontFamily.Name, AppFonts.Family == null ? "" : AppFonts.Family.Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Созданный позже экран получает акцентный шрифт панели.
        internal void Adopt(Control c)
        {
            // The Page constructor gives every new screen the plain UI font. This copies the
            // accent styling onto a screen built after the panel switched to the accent font.
            if (Accent) AppFonts.ApplyAccent(c);
        }

        // Смена экрана с кроссфейдом; экран нормоконтроля после ухода с
        // него уничтожается.
        private void Switch(Control next, int direction)
        {
            // Ignores a null target and the current screen, so calling it twice for the same
            // screen does nothing.
            if (next == null || next == screen) return;
            // Showing any screen undoes an earlier Close, so IsClosed reflects only the latest
            // state.
            closed = false;
            Control from = screen;
            // The swap itself runs in the callback handed to ContentTransition. It adds the target
            // to stage if needed, hides every other Page so only one screen takes input, and lays
            // the target out at the stage's current size.
            transition.Change(() =>
            {
                next.Dock = DockStyle.Fill;
                if (next.Parent != stage) stage.Controls.Add(next);
                next.Visible = true;
                next.BringToFront();
                foreach (Control c in stage.Controls)
                    if (!ReferenceEquals(c, next) && c is Page) c.Visible = false;
                screen = next;
                var page = next as Page;
                if (page != null) page.Relayout();
            }, direction);
            // Known screens are logged under a readable name; any other control is logged under
            // its type name.
            PerformanceLogger.Event("сдача", "экран: {0}",
                next == check ? "проверка" : next == form ? "сдача"
                : next == result ? "итог" : next == norm ? "нормоконтроль"
                : next == summary ? "итог конвейера" : next.GetType().Name);

            // Leaving the norm screen discards it. The field is cleared first, so OpenNorm never
            // touches the old instance. Disposal is posted with BeginInvoke: when the trigger was
            // the screen's own back button, its click handler can finish before the control is
            // destroyed. Without a handle, the screen is removed at once.
            if (from == norm && norm != null && next != norm)
            {
                NormScreen n = norm;
                norm = null;
                Action retire = () =>
                {
                    if (n.Parent != null) n.Parent.Controls.Remove(n);
                    n.Dispose();
                };
                if (IsHandleCreated) BeginInvoke(retire); else retire();
            }
        }

        // Получить документ. Ошибка внутри чужого файла не должна
        // обваливать сдачу: вернётся null и проверка сообщит об отказе.
        private object Doc()
        {
            try { return document != null ? document() : null; }
            catch (Exception ex) { PerformanceLogger.Error("сдача", "документ панели", ex); return null; }
        }

        // Методичка дисциплины, заданная окном.
        internal FormatTemplate Template { get; set; }

        // Правила ГОСТ без методички дисциплины.
        internal bool Gost { get; set; }

        private FormatTemplate ResolveTemplate(object doc)
        {
            // Rules in priority order: the template set by the window, then plain GOST when Gost
            // is set, then the course named in the document's "AutoformatCourseName" property,
            // otherwise null.
            if (Template != null) return Template;
            if (Gost)
            {
                PerformanceLogger.Event("сдача", "правила панели — ГОСТ: методичка дисциплины не подставляется");
                return null;
            }
            // A missing property, an unknown course and a course without TemplateId all end in
            // null. Any exception on the way is logged and also yields null, so the check runs
            // with the plain rules instead of failing.
            try
            {
                string courseName = WordSubmit.ReadProperty(doc, "AutoformatCourseName");
                Course course = CourseStore.Load().Find(courseName);
                if (course != null && !string.IsNullOrEmpty(course.TemplateId))
                    return TemplateStore.All().Find(t => t != null && t.Id == course.TemplateId);
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "методичка дисциплины", ex);
            }
            return null;
        }

        internal void RunCheck()
        {
            // Во время нормоконтроля повтор откладывается до конца прогона.
            if (IsDisposed || busy) return;
            // A check requested during the formatting pass parks itself in afterNorm and cancels
            // the pass. RunNorm posts it once the pass has stopped.
            if (normRunning) { afterNorm = RunCheck; normCancel = true; return; }
            // Brings the list to the front so the busy message set below appears on the visible
            // screen.
            if (screen != check) Switch(check, -1);
            object doc = Doc();
            // When there is no document, the problem is shown and busy, report and firstCheck stay
            // untouched. The next check that succeeds therefore still counts as the first one.
            if (doc == null)
            {
                PerformanceLogger.Event("сдача", "отказ: документ Word не найден");
                check.ShowProblem("Документ Word не найден", "Откройте работу в Word и выберите её в панели.");
                return;
            }
            // ReadyCheck.Run executes synchronously on the UI thread. busy blocks the other entry
            // points while it runs, and the finally clears busy even when the check throws.
            busy = true;
            check.ShowBusy("Проверяю документ…");
            ReadyCheck.Report built = null;
            // The progress callback checks IsDisposed before touching the check screen.
            try { built = ReadyCheck.Run(doc, kind, text => { if (!IsDisposed) check.Progress(text); }); }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "проверка документа", ex);
                if (!IsDisposed) check.ShowProblem("Не удалось проверить документ", ex.Message);
                return;
            }
            finally { busy = false; }
            // The view can be disposed while the check was running; in that case nothing is shown.
            if (IsDisposed) return;
            report = built;
            // The detected kind replaces the one given to the constructor, so the submit form and
            // the defense offer use it.
            kind = report.Kind;
            check.Show(report);

            // Example: in submit mode, a first report with zero Bad items marks the norm item as
            // not checked and opens the form directly. One Bad item, a later check, or the
            // readiness mode all post RunNorm instead, so it starts after the list has painted.
            bool first = firstCheck;
            firstCheck = false;
            // При сдаче без ошибок первая проверка сразу ведёт к форме,
            // а нормоконтроль не запускается.
            if (submitMode && first && report.Count(ReadyCheck.Level.Bad) == 0)
            {
                ReadyCheck.NormStopped(report, "Оформление не проверялось — проверка займёт от нескольких секунд до минуты");
                check.UpdateItem(report.Find("norm"));
                GoSubmit();
            }
            else BeginInvoke((Action)RunNorm);
        }

        // Проверка оформления может идти больше минуты; между шагами окно
        // обрабатывает сообщения, и нажатие в списке прерывает прогон и
        // выполняется после него.
        internal void RunNorm()
        {
            // Runs only with a report and with nothing else in flight. A second call while a pass
            // is running is refused, and Defer relies on that.
            if (IsDisposed || report == null || normRunning || busy) return;
            ReadyCheck.Item item = report.Find("norm");
            // A report without a "norm" item skips the formatting pass entirely.
            if (item == null) return;
            object doc = report.Document;
            normRunning = true;
            normCancel = false;
            // Resets the item to Pending with no action, so its row shows a hollow ring and no
            // action button until the pass ends.
            item.Level = ReadyCheck.Level.Pending;
            item.Action = null;
            item.Message = "Проверяю оформление…";
            check.UpdateItem(item);

            // Throttles progress. The callback repaints and pumps messages only after more than
            // 100 ms have passed since the last repaint, so a pass with many small steps does not
            // spend its time redrawing.
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                ReadyCheck.RunNorm(report, ResolveTemplate(doc), text =>
                {
                    // Cancellation is checked both before and after DoEvents. Handlers run inside
                    // DoEvents may set normCancel or dispose the view, and throwing right after
                    // them stops the pass.
                    if (normCancel || IsDisposed) throw new OperationCanceledException();
                    if (clock.ElapsedMilliseconds > 100)
                    {
                        clock.Restart();
                        item.Message = "Проверяю оформление: " + LowerFirst(text);
                        check.UpdateItem(item);
                        // DoEvents is what lets clicks, Back and hiding reach the view while the
                        // pass runs. Each of them sets normCancel, through Defer, Back or
                        // VisibleChanged.
                        System.Windows.Forms.Application.DoEvents();
                    }
                    if (normCancel || IsDisposed) throw new OperationCanceledException();
                });
            }
            catch (OperationCanceledException)
            {
                // A cancelled pass and a failed pass both leave the item stopped through
                // NormStopped; only the message differs, and the report stays usable either way.
                PerformanceLogger.Event("сдача", "нормоконтроль прерван");
                ReadyCheck.NormStopped(report, "Проверка оформления прервана");
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "нормоконтроль", ex);
                ReadyCheck.NormStopped(report, "Не удалось проверить оформление: " + ex.Message);
            }
            finally { normRunning = false; }
            if (IsDisposed) return;
            check.UpdateItem(item);
            check.RefreshSummary(report);
            // The parked action is taken and cleared, then posted rather than called, so it runs
            // after this method has returned and normRunning is false. For example, pressing
            // «Сдать» mid-pass parks GoSubmit; the pass throws right after the DoEvents that
            // handled the click, and GoSubmit then runs with the stopped report.
            Action deferred = afterNorm;
            afterNorm = null;
            if (deferred != null) BeginInvoke(deferred);
        }

        private static string LowerFirst(string s)
        {
            // Turns null into an empty string and trims surrounding spaces, then lowers only the
            // first character. For example, "  Поля страницы " becomes "поля страницы", which fits
            // after the "Проверяю оформление: " prefix.
            s = (s ?? "").Trim();
            return s.Length == 0 ? s : char.ToLower(s[0]) + s.Substring(1);
        }

        // true — действие отложено до конца прогона нормоконтроля,
        // который сейчас прерывается.
        private bool Defer(Action action)
        {
            // With no pass running, the caller goes on by itself. Otherwise the action replaces
            // any earlier parked one, the pass is asked to stop, and the caller must return at
            // once.
            if (!normRunning) return false;
            afterNorm = action;
            normCancel = true;
            return true;
        }

        // Показать место пункта в Word; документ не меняется.
        internal void ShowPlace(ReadyCheck.Item item, ReadyCheck.Place place)
        {
            // Uses the report's document so the place matches the listed item. Doc() is asked only
            // when no report exists.
            object doc = report != null ? report.Document : Doc();
            string moved = ReadyCheck.Show(doc, place);
            // The status goes to the summary when it is in front; in every other case it goes to
            // the check screen.
            Action<string, Color> write = screen == summary && summary != null ? summary.SetStatus : (Action<string, Color>)check.SetStatus;
            // A non-null answer from ReadyCheck.Show is shown as a warning. Null means the place
            // was selected, and a neutral note names it, using the item title when the place has
            // no label.
            if (moved != null)
                write(moved, Theme.Warn);
            else
                write("Выделено в Word: " + (place.Label ?? item.Title) + ". Документ не изменён.", Theme.Muted);
        }

        // Итог конвейера оформления.
        internal void ShowSummary(Summary s)
        {
            if (s == null) return;
            // Marking the view as started stops a later Start from replacing this screen with a
            // fresh check.
            started = true;
            // When no check has run, a minimal report is made from the summary's document, the
            // current kind and the character count. ShowPlace, RunAction and the AI labels then
            // have a document and a size to work with.
            if (s.Document != null && report == null)
                report = new ReadyCheck.Report { Document = s.Document, Kind = kind, Characters = s.Characters };
            // Only one summary screen exists at a time; the previous one is removed and disposed
            // before the new one is built.
            if (summary != null)
            {
                if (summary.Parent != null) summary.Parent.Controls.Remove(summary);
                summary.Dispose();
            }
            summary = new SummaryScreen(this, s);
            Adopt(summary);
            PerformanceLogger.Event("сдача", "итог конвейера: сделано {0}, файлов {1}, человеку {2}",
                s.Done.Count, s.Files != null ? s.Files.Files.Count : 0, s.Human.Count);
            Switch(summary, 1);
        }

        // Повторная проверка после действия панели.
        internal void Recheck()
        {
            if (IsDisposed) return;
            // Reopening first lets a panel action bring the view back after Close. The switch here
            // repeats the one in RunCheck, but it still happens when RunCheck returns early
            // because busy is set or a pass is running.
            closed = false;
            PerformanceLogger.Event("сдача", "повторная проверка после действия панели");
            if (screen != check) Switch(check, -1);
            RunCheck();
        }

        // Подпись кнопки ИИ с оценкой единиц; enough — хватает ли остатка.
        internal string AiLabel(string key, string text, out bool enough)
        {
            // Sources count only for the bibliography action, and then as at least one, so a
            // report that needs zero still prices one source. Every other key passes zero.
            int sources = key == "bibliography" && report != null ? Math.Max(report.SourcesNeeded, 1) : 0;
            int units = ReadyCheck.EstimateUnits(key, report != null ? report.Characters : 0, sources);
            bool defense = key == "defense";
            if (defense) units *= 2;    // Доклад и презентация — вдвое больше.
            // QuotaLeft stays -1 when it cannot be read, and -1 counts as unknown, so the button
            // stays enabled. Example: an estimate of 30 units for defense doubles to 60; with 45
            // left, enough is false and the label ends in " — не хватает".
            int left = -1;
            try { left = LicenseInfo.Instance.QuotaLeft; } catch { }
            enough = left < 0 || left >= units;
            // В подписи — диапазон от нижней оценки.
            int low = defense ? units : ReadyCheck.EstimateUnitsLow(key, report != null ? report.Characters : 0, sources);
            return text + " · " + ReadyCheck.UnitsText(low, units) + (enough ? "" : " — не хватает");
        }

        // Действие с ИИ выполняет не этот экран, а подписчик ActionRequested.
        internal void RequestAi(string key)
        {
            // Ignored while busy. During a formatting pass it is parked and re-enters with the
            // same key once the pass stops.
            if (busy) return;
            if (Defer(() => RequestAi(key))) return;
            Action<string> handler = ActionRequested;
            PerformanceLogger.Event("сдача", "действие с ИИ: {0}{1}",
                key, handler == null ? " — ОТКАЗ: панель не подписана" : "");
            if (handler == null)
            {
                Action<string, Color> write = screen == summary && summary != null ? summary.SetStatus : screen == result && result != null ? result.SetStatus : (Action<string, Color>)check.SetStatus;
                write("Это действие запускается из панели у Word", Theme.Warn);
            }
            else handler(key);
        }

        // Исправить всё: перенумеровать рисунки и таблицы, обновить
        // содержание, затем проверить снова.
        internal void FixAll()
        {
            // Needs a report, because only the actions present among its items are attempted. When
            // none of the three are present, nothing runs and the status says there was nothing to
            // correct.
            if (busy || report == null) return;
            if (Defer(FixAll)) return;
            object doc = report.Document ?? Doc();
            if (doc == null) { check.SetStatus("Документ Word не найден", Theme.Warn); return; }
            // Runs in a fixed order: figures, tables, then contents. Each action has its own try,
            // so a failure in one is recorded and the rest still run.
            string[] fixable = { "figures.renumber", "tables.renumber", "toc.update" };
            var done = new System.Collections.Generic.List<string>();
            var failed = new System.Collections.Generic.List<string>();
            busy = true;
            try
            {
                check.SetStatus("Исправляю…", Theme.Muted);
                // Update paints the status now, because the loop below blocks the message loop
                // until it ends.
                check.Update();
                foreach (string action in fixable)
                {
                    ReadyCheck.Item item = report.Items.Find(i => i.Action == action);
                    if (item == null) continue;
                    string problem;
                    try
                    {
                        if (action == "toc.update") problem = ReadyCheck.UpdateContents(doc);
                        else
                        {
                            ReadyCheck.RenumberResult renumber = ReadyCheck.Renumber(doc, action == "tables.renumber");
                            problem = renumber.Problem;
                        }
                    }
                    catch (Exception ex)
                    {
                        PerformanceLogger.Error("сдача", "исправить всё: " + action, ex);
                        problem = ex.Message;
                    }
                    // Each result is reduced to one word for the status; a failure keeps its
                    // message in parentheses after the word.
                    string title = action == "toc.update" ? "содержание" : action == "tables.renumber" ? "таблицы" : "рисунки";
                    if (problem == null) done.Add(title); else failed.Add(title + " (" + problem + ")");
                }
            }
            finally { busy = false; }
            PerformanceLogger.Event("сдача", "исправить всё: сделано {0}, не вышло {1}",
                string.Join(", ", done.ToArray()), string.Join(", ", failed.ToArray()));
            if (IsDisposed) return;
            // busy is already cleared, because RunCheck refuses to run while it is set. The status
            // is written after RunCheck because check.Show inside it replaces the status with its
            // default hint.
            RunCheck();
            // Example: renumbered figures and a failing contents update give "Исправлено: рисунки.
            // Не вышло: содержание (…)" in the warning colour; when everything succeeds, the good
            // colour is used.
            string summing = (done.Count > 0 ? "Исправлено: " + string.Join(", ", done.ToArray()) : "Исправлять было нечего")
                + (failed.Count > 0 ? ". Не вышло: " + string.Join("; ", failed.ToArray()) : "");
            check.SetStatus(summing, failed.Count > 0 ? Theme.Warn : Theme.Good);
        }

        // Кнопка пункта запускает его действие.
        internal void RunAction(ReadyCheck.Item item)
        {
            // Without an action key there is nothing to run; ItemRow also hides the button for
            // such items.
            if (item == null || string.IsNullOrEmpty(item.Action) || busy) return;
            if (Defer(() => RunAction(item))) return;
            object doc = report != null ? report.Document : Doc();
            if (doc == null) { check.SetStatus("Документ Word не найден", Theme.Warn); return; }
            string s = item.Action;
            PerformanceLogger.Event("сдача", "действие: {0}", s);

            // Opening the norm report and rerunning the pass need neither busy nor a recheck, so
            // they return before the synchronous block. norm.open does nothing when the item
            // carries no result.
            if (s == "norm.open") { if (item.Norm != null) OpenNorm(item.Norm); return; }
            if (s == "norm.run") { RunNorm(); return; }

            busy = true;
            string done = null;
            Color tone = Theme.Good;
            try
            {
                // Update paints the status immediately, because the switch below blocks the
                // message loop.
                check.SetStatus(s == "toc.update" ? "Обновляю содержание…"
                    : s == "toc.insert" ? "Собираю содержание…" : "Перенумеровываю…", Theme.Muted);
                check.Update();
                string problem;
                switch (s)
                {
                    case "toc.update":
                        problem = ReadyCheck.UpdateContents(doc);
                        done = problem ?? "Содержание обновлено";
                        break;
                    case "toc.insert":
                        problem = ReadyCheck.InsertContents(doc, ResolveTemplate(doc));
                        done = problem ?? "Содержание собрано после титула";
                        break;
                    case "figures.renumber":
                    case "tables.renumber":
                        bool tables = s == "tables.renumber";
                        ReadyCheck.RenumberResult renumbered = ReadyCheck.Renumber(doc, tables);
                        problem = renumbered.Problem;
                        // Renumbering always reports its summary text, even when it also returns a
                        // problem; the problem only turns the tone to a warning.
                        done = renumbered.Summary(tables);
                        break;
                    default:
                        // An action key this method does not know is reported as a warning rather
                        // than ignored.
                        problem = "Неизвестное действие";
                        done = problem;
                        break;
                }
                if (problem != null) tone = Theme.Warn;
            }
            catch (Exception ex)
            {
                // An exception from the document calls becomes a danger-coloured status. busy is
                // reset in finally, so the view does not stay locked.
                PerformanceLogger.Error("сдача", "действие " + s, ex);
                done = "Не удалось: " + ex.Message;
                tone = Theme.Danger;
            }
            finally { busy = false; }

            if (IsDisposed) return;
            RunCheck();                 // Проверить снова, чтобы показать новое состояние.
            // Written after RunCheck, because the refreshed list puts its own hint into the same
            // status line.
            check.SetStatus(done, tone);
        }

        internal void GoSubmit()
        {
            // Refused while busy and parked during a formatting pass. The facts are read from the
            // same document the report describes.
            if (busy) return;
            if (Defer(GoSubmit)) return;
            object doc = report != null ? report.Document : Doc();
            if (doc == null)
            {
                check.SetStatus("Документ Word не найден", Theme.Warn);
                return;
            }
            WordSubmit.Facts facts;
            // A read failure stays on the check screen as a danger status; the form opens only
            // when the facts were read.
            try { facts = WordSubmit.Read(doc); }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "сведения о документе", ex);
                check.SetStatus("Не удалось прочитать документ: " + ex.Message, Theme.Danger);
                return;
            }
            // The course book is loaded fresh each time, so settings that an earlier submission
            // remembered are picked up.
            OpenForm(facts, CourseStore.Load());
        }

        internal void OpenForm(WordSubmit.Facts facts, CourseBook book)
        {
            // The report's title text feeds the suggestion; without a report, an empty title is
            // passed. Any earlier form is removed and disposed, so field edits made in it do not
            // carry over.
            WordSubmit.Suggestion suggestion = WordSubmit.Suggest(facts, report != null ? report.TitleText : "", kind, book);
            if (form != null)
            {
                if (form.Parent != null) form.Parent.Controls.Remove(form);
                form.Dispose();
            }
            form = new SubmitForm(this, facts, book, suggestion, kind, report);
            Adopt(form);
            Switch(form, 1);
        }

        // Показать готовый отчёт без новой проверки.
        internal void ShowReport(ReadyCheck.Report fresh)
        {
            // Takes the report as it is, with no new check and no formatting pass. An Unknown kind
            // in it does not overwrite the kind already known.
            report = fresh;
            if (fresh.Kind != WorkKind.Unknown) kind = fresh.Kind;
            if (screen != check) Switch(check, -1);
            check.Show(fresh);
        }

        internal void OpenResult(WordSubmit.Outcome outcome, WordSubmit.Plan plan)
        {
            // Новый итог заменяет старый.
            if (result != null)
            {
                if (result.Parent != null) result.Parent.Controls.Remove(result);
                result.Dispose();
            }
            result = new ResultScreen(this, outcome, plan);
            Adopt(result);
            Switch(result, 1);
        }

        internal void OpenNorm(NormControl.Result r)
        {
            // Any previous norm screen is disposed before a new one shows the result. Switch later
            // retires the new one when the user leaves it.
            if (norm != null)
            {
                if (norm.Parent != null) norm.Parent.Controls.Remove(norm);
                norm.Dispose();
                norm = null;
            }
            norm = new NormScreen(this, r);
            Adopt(norm);
            Switch(norm, 1);
        }

        internal void DoSubmit(WordSubmit.Plan plan)
        {
            // Requires an open form. busy is set for the duration and reset in finally, whatever
            // Submit does.
            if (busy || form == null) return;
            object doc = report != null ? report.Document : Doc();
            busy = true;
            form.SetBusy(true, "Готовлю файлы…");
            WordSubmit.Outcome outcome;
            // Progress text reaches the form only while the view is not disposed.
            try { outcome = WordSubmit.Submit(doc, plan, text => { if (!IsDisposed) form.Progress(text); }); }
            finally { busy = false; }
            if (IsDisposed) return;
            // The form is unblocked before the outcome is checked. A failure keeps the user on the
            // form with the error in its status line; success opens the result screen.
            form.SetBusy(false, null);
            if (!outcome.Ok) { form.ShowError(outcome.Error ?? "Не удалось сдать"); return; }
            OpenResult(outcome, plan);
        }

        // Повторная сдача одного формата с сильным сжатием.
        internal void Squeeze(WordSubmit.Plan plan, string only)
        {
            // Callable only while a result screen exists, because the new outcome is merged into
            // it.
            if (busy || result == null) return;
            // The retry keeps the name, the formats and the size limit of the original plan, and
            // asks for strong compression of one format. Only is "docx" or "pdf", as passed by
            // FileRow.
            var again = new WordSubmit.Plan
            {
                BaseName = plan.BaseName,
                Docx = plan.Docx,
                Pdf = plan.Pdf,
                Compress = true,
                Strong = true,
                Only = only,
                LimitBytes = plan.LimitBytes,
            };
            object doc = report != null ? report.Document : Doc();
            busy = true;
            // Update shows the message before the blocking call below.
            result.SetStatus(only == "pdf" ? "Сохраняю PDF поменьше…" : "Сжимаю рисунки сильнее…", Theme.Muted);
            result.Update();
            WordSubmit.Outcome outcome;
            try { outcome = WordSubmit.Submit(doc, again, text => { if (!IsDisposed) result.SetStatus(text, Theme.Muted); }); }
            finally { busy = false; }
            if (IsDisposed) return;
            // On failure the listed files stay as they were; on success Merge replaces only the
            // formats present in the new outcome.
            if (!outcome.Ok) result.SetStatus(outcome.Error ?? "Не удалось", Theme.Danger);
            else result.Merge(outcome);
        }

        // Для автотестов.
        internal ReadyCheck.Report Report { get { return report; } }
        internal Control CurrentScreen { get { return screen; } }
        /// <summary>
        /// "?" appears only when the front control is none of the five screens this view builds.
        /// </summary>
        internal string ScreenName
        {
            get
            {
                return screen == check ? "check" : screen == form ? "submit"
                     : screen == result ? "result" : screen == norm ? "norm"
                     : screen == summary ? "summary" : "?";
            }
        }
        internal bool NormRunning { get { return normRunning; } }
        internal bool Busy { get { return busy; } }
        internal CheckScreen CheckPage { get { return check; } }
        internal SubmitForm FormPage { get { return form; } }
        internal ResultScreen ResultPage { get { return result; } }
        internal bool IsClosed { get { return closed; } }
        internal void RequestClose() { Close(); }

        /// <summary>
        /// Pending, Info and any other level fall to the secondary muted colour. HumanRow always
        /// uses this colour for its marker dot; ItemRow uses it for every level except Pending.
        /// </summary>
        private static Color Tone(ReadyCheck.Level level)
        {
            switch (level)
            {
                case ReadyCheck.Level.Good: return Theme.Good;
                case ReadyCheck.Level.Warn: return Theme.Warn;
                case ReadyCheck.Level.Bad: return Theme.Danger;
                default: return Theme.Muted2;
            }
        }

        // ————— страницы ————————————————————————————————————————————————

        // Итог конвейера: что сделано, что нет и что осталось человеку.
        internal sealed class Summary
        {
            /// <summary>
            /// Lines reported as done. Some of them may describe failures, and Resolve moves those
            /// to the not-done list.
            /// </summary>
            public readonly System.Collections.Generic.List<string> Done = new System.Collections.Generic.List<string>();
            /// <summary>
            /// Items left for the user to handle. Resolve adds the report's Human-remedy items to
            /// them.
            /// </summary>
            public readonly System.Collections.Generic.List<ReadyCheck.Item> Human = new System.Collections.Generic.List<ReadyCheck.Item>();
            public readonly System.Collections.Generic.List<string> NotDone = new System.Collections.Generic.List<string>();
            /// <summary>
            /// Reason, by AI need key, why the AI step was skipped. It becomes the "Почему" part of
            /// that need's not-done line.
            /// </summary>
            public readonly System.Collections.Generic.Dictionary<string, string> AiSkipped = new System.Collections.Generic.Dictionary<string, string>();
            public WordSubmit.Outcome Files;
            public string FilesProblem;
            /// <summary>
            /// Size limit used for the file rows; zero or less falls back to
            /// WordSubmit.LimitBytes(null).
            /// </summary>
            public long LimitBytes;
            public object Document;
            public int Characters;
            /// <summary>
            /// Null lets the screen decide from the work kind; true or false forces the defense
            /// offer on or off.
            /// </summary>
            public bool? OfferDefense;
            /// <summary>
            /// Zero or less makes the screen estimate twice the defense units for Characters.
            /// </summary>
            public int DefenseUnits;
            /// <summary>
            /// When null, Resolve looks up the latest report for Document.
            /// </summary>
            public ReadyCheck.Report Report;

            // Свести строки итога: неудачи из «Сделано» уходят в «Не сделано»,
            // недостающие разделы, которые пишет ИИ, дописываются туда же.
            internal Outline Resolve()
            {
                var outline = new Outline();
                // Not-done lines are trimmed and deduplicated, and blank ones are dropped.
                foreach (string line in NotDone)
                {
                    if (!string.IsNullOrWhiteSpace(line) && !outline.NotDone.Contains(line.Trim())) outline.NotDone.Add(line.Trim());
                }
                // Done lines that IsFailure treats as failures join the not-done list,
                // deduplicated. The rest keep their original text, untrimmed.
                foreach (string line in Done)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (SummaryScreen.IsFailure(line)) { if (!outline.NotDone.Contains(line.Trim())) outline.NotDone.Add(line.Trim()); }
                    else outline.Done.Add(line);
                }
                outline.Human.AddRange(Human);

                ReadyCheck.Report report = Report ?? ReadyCheck.LatestFor(Document);
                if (report != null)
                {
                    // Each AI-written section still needed gets a not-done line, unless an
                    // existing line already mentions it. The line includes the skip reason when
                    // one was recorded.
                    foreach (ReadyCheck.AiNeed need in report.AiNeeds)
                    {
                        if (SummaryScreen.Mentioned(outline.NotDone, need)) continue;
                        string why;
                        AiSkipped.TryGetValue(need.Key, out why);
                        outline.NotDone.Add(SummaryScreen.NotDoneLine(report, need, why));
                    }
                    // Items whose remedy is Human are added once each, compared by reference.
                    foreach (ReadyCheck.Item item in report.Items)
                        if (item.Remedy == ReadyCheck.Remedy.Human && !outline.Human.Contains(item)) outline.Human.Add(item);
                }
                // The work is complete only with nothing undone and nothing left to the user. The
                // title takes the first case that applies: something not done, then something left
                // to the user, then fully done.
                outline.Complete = outline.NotDone.Count == 0 && outline.Human.Count == 0;
                outline.Title = outline.NotDone.Count > 0 ? "Работа оформлена не полностью"
                    : outline.Human.Count > 0 ? "Работа оформлена — осталось за вами" : "Работа оформлена";
                PerformanceLogger.Event("сдача", "итог: не сделано {0}{1}; человеку {2}",
                    outline.NotDone.Count, outline.NotDone.Count > 0 ? " (" + string.Join("; ", outline.NotDone.ToArray()) + ")" : "", outline.Human.Count);
                return outline;
            }

            internal sealed class Outline
            {
                public string Title;
                public bool Complete;
                public readonly System.Collections.Generic.List<string> Done = new System.Collections.Generic.List<string>();
                public readonly System.Collections.Generic.List<string> NotDone = new System.Collections.Generic.List<string>();
                public readonly System.Collections.Generic.List<ReadyCheck.Item> Human = new System.Collections.Generic.List<ReadyCheck.Item>();
            }
        }

        // Общая основа экранов.
        internal abstract class Page : Control
        {
            /// <summary>
            /// Each screen places its own children. Switch and the view's font change call this,
            /// and OnResize calls it on every size change.
            /// </summary>
            internal abstract void Relayout();

            protected Page()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Panel;
                ForeColor = Theme.Text;
                Font = AppFonts.Ui(9f);
            }

            protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

            protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(Theme.Panel); }

            /// <summary>
            /// Labels have a fixed size; Place sets their height from the measured text.
            /// </summary>
            protected static SmoothLabel MakeLabel(string text, Font font, Color ink)
            {
                return new SmoothLabel { Text = text, Font = font, ForeColor = ink, BackColor = Theme.Panel, AutoSize = false };
            }

            /// <summary>
            /// Section headings are small, bold, muted labels in upper case.
            /// </summary>
            protected static SmoothLabel Head(string text)
            {
                return new SmoothLabel
                {
                    Text = text.ToUpperInvariant(),
                    Font = AppFonts.Ui(7.5f, FontStyle.Bold),
                    ForeColor = Theme.Muted,
                    BackColor = Theme.Panel,
                    AutoSize = false,
                };
            }

            // Метка по ширине; скрытая или пустая получает нулевую высоту.
            protected static int Place(Control label, int x, int y, int width, int gap)
            {
                // Example: an empty notice label gets height 0 and adds no gap, so the next
                // element takes the same y. A two-line label adds its measured height plus the
                // gap.
                int h = string.IsNullOrEmpty(label.Text) || !Shown(label)
                    ? 0 : NormControlView.TextHeight(label.Text, label.Font, width);
                label.SetBounds(x, y, width, h);
                return y + h + (h > 0 ? gap : 0);
            }

            /// <summary>
            /// Visibility intent is kept in Tag because Control.Visible reads false whenever a
            /// parent is hidden. Without the tag, layout done while a screen is off stage would
            /// collapse every label.
            /// </summary>
            protected static bool Shown(Control c) { string tag = c.Tag as string; return tag == null || tag != "hidden"; }
            protected static void Show(Control c, bool show) { c.Tag = show ? null : "hidden"; c.Visible = show; }

            internal static int TextWidth(string text, Font font)
            {
                // Measures on a screen graphics object, so it works for controls that have no
                // handle yet; the width is rounded up.
                using (Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    return (int)Math.Ceiling(g.MeasureString(text ?? "", font).Width);
                }
            }
            /// <summary>
            /// Places one or two buttons against bottom and returns the top of the highest one, so
            /// callers can put the status above it. Example with Dpi.Px returning its argument: a
            /// width of 300 gives halves of 145. If the wider caption measures 120, the 140 needed
            /// fits and the buttons sit side by side. At 130, the 150 needed does not fit, so main
            /// takes the bottom row and second goes 8 px above it.
            /// </summary>
            protected static int PlaceButtons(int left, int bottom, int width, RoundedActionButton second, RoundedActionButton main)
            {
                int gap = Dpi.Px(10);
                if (second == null || !Shown(second))
                {
                    main.SetBounds(left, bottom - ButtonH, width, ButtonH);
                    return main.Top;
                }
                int each = (width - gap) / 2;
                int wanted = Math.Max(TextWidth(second.Text, second.Font), TextWidth(main.Text, main.Font)) + Dpi.Px(20);
                if (wanted <= each)
                {
                    second.SetBounds(left, bottom - ButtonH, each, ButtonH);
                    main.SetBounds(left + width - each, bottom - ButtonH, each, ButtonH);
                    return bottom - ButtonH;
                }
                main.SetBounds(left, bottom - ButtonH, width, ButtonH);
                second.SetBounds(left, main.Top - Dpi.Px(8) - ButtonH, width, ButtonH);
                return second.Top;
            }
        }

        // Экран проверки: список пунктов, «Проверить снова» и «Сдать».
        internal sealed class CheckScreen : Page
        {
            private readonly SubmitView owner;
            private readonly SmoothLabel summary;
            private readonly SmoothLabel details;
            private readonly SmoothLabel status;
            private readonly GlassScrollPanel list;
            private readonly RoundedActionButton again;
            private readonly RoundedActionButton next;
            private readonly System.Collections.Generic.List<ItemRow> rows;
            private SmoothLabel placeholder;

            internal CheckScreen(SubmitView owner)
            {
                this.owner = owner;
                rows = new System.Collections.Generic.List<ItemRow>();

                summary = MakeLabel("Проверяю документ…", AppFonts.Accent(12f), Theme.Text);
                // The subtitle depends on the mode, and the report details replace it after the
                // first check.
                details = MakeLabel(owner.submitMode
                    ? "Перед сдачей — быстрая проверка без ИИ, единицы не тратятся."
                    : "Проверка без ИИ, единицы не тратятся.", AppFonts.Ui(8.5f), Theme.Muted);
                status = MakeLabel("", AppFonts.Ui(8.5f), Theme.Muted);
                list = new GlassScrollPanel { Ground = Theme.Panel };
                again = new RoundedActionButton(false) { Text = "Проверить снова", AccessibleName = "Проверить документ снова" };
                next = new RoundedActionButton(true) { Text = "Сдать →", AccessibleName = "Перейти к сдаче: имя файла, DOCX и PDF" };
                // Both buttons call into the owner, which handles busy and parking during a
                // formatting pass.
                again.Click += (sender, e) => owner.RunCheck();
                next.Click += (sender, e) => owner.GoSubmit();

                Controls.Add(summary);
                Controls.Add(details);
                Controls.Add(list);
                Controls.Add(status);
                Controls.Add(again);
                Controls.Add(next);
                // Disabled until a report or a problem is shown.
                again.Enabled = next.Enabled = false;
            }

            /// <summary>
            /// Clears the rows and paints at once with Update, because the check that follows
            /// blocks the message loop.
            /// </summary>
            internal void ShowBusy(string text)
            {
                summary.Text = text;
                summary.ForeColor = Theme.Text;
                SetStatus("", Theme.Muted);
                again.Enabled = next.Enabled = false;
                ClearRows();
                Relayout();
                Update();
            }

            // Идущая проверка — кнопки и список заморожены, только строка.
            internal void Progress(string text)
            {
                // Only the status line changes. Update forces its paint, because the check calling
                // this runs synchronously and no paint message would be handled until it ends.
                status.Text = text;
                status.ForeColor = Theme.Muted;
                Relayout();
                status.Update();
            }

            /// <summary>
            /// Leaves «Проверить снова» enabled so the user can retry once Word has the document.
            /// «Сдать» is disabled because there is no report to submit.
            /// </summary>
            internal void ShowProblem(string title, string text)
            {
                summary.Text = title;
                summary.ForeColor = Theme.Danger;
                details.Text = text;
                SetStatus("", Theme.Muted);
                ClearRows();
                again.Enabled = true;
                next.Enabled = false;
                Relayout();
            }

            /// <summary>
            /// Rows are rebuilt from scratch for every report, and each one gets the panel's accent
            /// font through Adopt.
            /// </summary>
            internal void Show(ReadyCheck.Report report)
            {
                ClearRows();
                foreach (ReadyCheck.Item item in report.Items)
                {
                    var row = new ItemRow(owner, item);
                    rows.Add(row);
                    list.Content.Controls.Add(row);
                    owner.Adopt(row);
                }
                // Колесо над рядами прокручивает список.
                list.HookChildWheelEvents(list.Content);

                // The details line reads like "«name» · kind · N pages · 3,4 с". The seconds use a
                // Russian decimal comma, and a note about unsaved edits is added when the document
                // is not saved.
                string kind = report.Kind != WorkKind.Unknown ? WorkKinds.Short(report.Kind).ToLowerInvariant() : "тип не выбран";
                details.Text = "«" + report.DocumentName + "» · " + kind + " · "
                    + NormControl.Plural(report.Pages, "страница", "страницы", "страниц") + " · "
                    + (report.ElapsedMs / 1000.0).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " с"
                    + (report.Saved ? "" : " · есть несохранённые правки");
                again.Enabled = next.Enabled = true;
                RefreshSummary(report);
                SetStatus("«Показать» выделит место в Word. Документ проверка не меняет.", Theme.Muted);
            }

            /// <summary>
            /// The colour follows the worst level. Any Bad item gives the danger colour and
            /// relabels «Сдать» as «Сдать как есть»; otherwise any Warn gives the warning colour;
            /// otherwise the good colour.
            /// </summary>
            internal void RefreshSummary(ReadyCheck.Report report)
            {
                summary.Text = report.Summary();
                int bad = report.Count(ReadyCheck.Level.Bad), warn = report.Count(ReadyCheck.Level.Warn);
                summary.ForeColor = bad > 0 ? Theme.Danger : warn > 0 ? Theme.Warn : Theme.Good;
                next.Text = bad > 0 ? "Сдать как есть →" : "Сдать →";
                Relayout();
            }

            /// <summary>
            /// Finds the row by reference, not by title. The list is laid out again because the
            /// row's height can change with its message.
            /// </summary>
            internal void UpdateItem(ReadyCheck.Item item)
            {
                ItemRow row = rows.Find(r => ReferenceEquals(r.Item, item));
                if (row == null) return;
                row.Sync();
                LayoutList();
                row.Update();
            }

            internal void SetStatus(string text, Color tone)
            {
                status.Text = text ?? "";
                status.ForeColor = tone;
                Relayout();
            }

            /// <summary>
            /// Removes the rows and any placeholder label and disposes each, so their fonts are
            /// released.
            /// </summary>
            private void ClearRows()
            {
                foreach (ItemRow r in rows) { list.Content.Controls.Remove(r); r.Dispose(); }
                rows.Clear();
                if (placeholder != null) { list.Content.Controls.Remove(placeholder); placeholder.Dispose(); placeholder = null; }
            }

            internal override void Relayout()
            {
                // Skipped while the screen has no size yet, for example before it is docked into
                // the stage.
                if (Width <= 0 || Height <= 0) return;

                // The summary and details go top-down, the buttons and status bottom-up, and the
                // list takes whatever is left, but never less than 40 px.
                int W = Math.Max(Dpi.Px(120), Width - M * 2);
                int y = Dpi.Px(16);
                y = Place(summary, M, y, W, Dpi.Px(4));
                y = Place(details, M, y, W, Dpi.Px(10));
                int buttonTop = PlaceButtons(M, Height - Dpi.Px(18), W, again, next);
                int statusH = string.IsNullOrEmpty(status.Text) ? 0 : NormControlView.TextHeight(status.Text, status.Font, W);
                status.SetBounds(M, buttonTop - Dpi.Px(8) - statusH, W, statusH);
                int listBottom = (statusH > 0 ? status.Top : buttonTop) - Dpi.Px(8);
                list.SetBounds(0, y, Width, Math.Max(Dpi.Px(40), listBottom - y));
                LayoutList();
            }

            private void LayoutList()
            {
                // Rows are sized to the list width minus margins and stacked with 6 px gaps.
                // SetupScroll then updates the scroll range to the new content height.
                int W = Math.Max(Dpi.Px(100), list.Width - M * 2);
                int y = 0;
                foreach (ItemRow r in rows)
                {
                    r.Fit(W);
                    r.Location = new Point(M, y);
                    y = r.Bottom + Dpi.Px(6);
                }
                list.SetupScroll();
            }

            internal IList<ItemRow> Rows { get { return rows; } }
            internal string SummaryText { get { return summary.Text; } }
            internal string StatusText { get { return status.Text; } }
            internal GlassScrollPanel ListPanel { get { return list; } }
            internal RoundedActionButton NextButton { get { return next; } }
        }

        internal sealed class ItemRow : Control
        {
            private readonly SubmitView owner;
            internal readonly ReadyCheck.Item Item;
            internal readonly RoundedActionButton ShowButton;
            internal readonly RoundedActionButton ActButton;
            /// <summary>
            /// Extra AI buttons, paired by index with Item.Ai in Sync.
            /// </summary>
            internal readonly System.Collections.Generic.List<RoundedActionButton> AiButtons;

            private Font titleFont, textFont;
            private RectangleF titleBox, textBox;
            /// <summary>
            /// Index of the place shown last; -1 until the first press, so the first press shows
            /// place 0.
            /// </summary>
            private int shown = -1;

            internal ItemRow(SubmitView owner, ReadyCheck.Item item)
            {
                this.owner = owner;
                Item = item;

                AiButtons = new System.Collections.Generic.List<RoundedActionButton>();
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Panel;
                Font = AppFonts.Ui(9.5f);

                ShowButton = new RoundedActionButton(false)
                {
                    Font = AppFonts.Ui(8.5f),
                    BackColor = Theme.Field,
                };
                ActButton = new RoundedActionButton(false)
                {
                    Font = AppFonts.Ui(8.5f),
                    BackColor = Theme.Field,
                };
                ShowButton.Click += (sender, e) => ShowNext();
                ActButton.Click += (sender, e) => owner.RunAction(Item);
                Controls.Add(ShowButton);
                Controls.Add(ActButton);

                AccessibleRole = AccessibleRole.ListItem;
                MakeFonts();
                Sync();
            }

            /// <summary>
            /// Example with three places: the label reads "Показать" before the first press, then
            /// "Дальше · 1/3", "Дальше · 2/3", "Дальше · 3/3", and back to "1/3". With one place it
            /// always reads "Показать".
            /// </summary>
            internal void Sync()
            {
                ShowButton.Text = shown < 0 || Item.Places.Count <= 1
                    ? "Показать" : "Дальше · " + (shown % Item.Places.Count + 1) + "/" + Item.Places.Count;
                ShowButton.AccessibleName = "Показать в Word: " + Item.Title;
                // Tag records the hidden state for layout; Page.Shown explains why Visible alone
                // is not enough.
                ShowButton.Tag = Item.Places.Count > 0 ? null : "hidden";
                ShowButton.Visible = Item.Places.Count > 0;

                ActButton.Text = Item.ActionText ?? "";
                ActButton.AccessibleName = Item.ActionText ?? "";
                // Подписи кнопок ИИ несут цену и гаснут, если единиц не хватает.
                for (int i = 0; i < AiButtons.Count && i < Item.Ai.Count; i++)
                {
                    bool enough;
                    AiButtons[i].Text = owner.AiLabel(Item.Ai[i].Key, Item.Ai[i].Value, out enough);
                    AiButtons[i].Enabled = enough;
                    AiButtons[i].AccessibleName = Item.Ai[i].Value
                        + " (ИИ, тратит AI-единицы)";
                }

                // The action button shows only when the item has both an action key and a caption.
                bool runs = !string.IsNullOrEmpty(Item.Action) && !string.IsNullOrEmpty(Item.ActionText);
                ActButton.Tag = runs ? null : "hidden";
                ActButton.Visible = runs;

                // The hand cursor signals that clicking the row itself steps through the places.
                Cursor = Item.Places.Count > 0 ? Cursors.Hand : Cursors.Default;
                AccessibleName = Item.Title + ": " + Item.Message;
                Invalidate();
            }

            /// <summary>
            /// Layout order of the buttons: show first, then the action, then the AI buttons.
            /// </summary>
            private IEnumerable<RoundedActionButton> Buttons
            {
                get
                {
                    yield return ShowButton;
                    yield return ActButton;
                    foreach (RoundedActionButton b in AiButtons) yield return b;
                }
            }

            private static bool Hidden(Control c) { return c.Tag is string && (string)c.Tag == "hidden"; }

            private void ShowNext()
            {
                // The index wraps around the place list; a row with no places ignores the press.
                if (Item.Places.Count == 0) return;
                shown = (shown + 1) % Item.Places.Count;
                owner.ShowPlace(Item, Item.Places[shown]);
                Sync();
                // Refits the row, because the new label can be wider and push the buttons onto
                // another line.
                if (Width > 0) Fit(Width);
            }

            internal void ClickShow() { ShowNext(); }

            /// <summary>
            /// A left click anywhere on the row does the same as the show button.
            /// </summary>
            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                if (e.Button == MouseButtons.Left) ShowNext();
            }

            /// <summary>
            /// The title font is bold only if the family has a bold face, and the message font is
            /// 90 % of the row's size. The new fonts are created before the old ones are disposed.
            /// </summary>
            private void MakeFonts()
            {
                Font oldTitle = titleFont, oldText = textFont;
                FontFamily f = Font.FontFamily;
                titleFont = new Font(f, Font.Size, f.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular, Font.Unit);
                textFont = new Font(f, Font.Size * 0.9f, FontStyle.Regular, Font.Unit);
                if (oldTitle != null) oldTitle.Dispose();
                if (oldText != null) oldText.Dispose();
            }

            protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); MakeFonts(); }

            internal Font TitleFont { get { return titleFont; } }
            internal Font MessageFont { get { return textFont; } }
            internal RectangleF TitleBox { get { return titleBox; } }
            internal RectangleF MessageBox { get { return textBox; } }

            private static int TextLeft { get { return Dpi.Px(26); } }
            private static int Pad { get { return Dpi.Px(9); } }
            private static int SmallH { get { return Dpi.Px(28); } }

            // Заголовок и текст пункта, под ними кнопки с переносом по строкам.
            internal void Fit(int width)
            {
                // Text starts at 26 px, leaving room for the level dot, and wraps 12 px short of
                // the right edge, but the column is never narrower than 40 px.
                float textLeft = TextLeft, textWidth = Math.Max(Dpi.Px(40), width - textLeft - Dpi.Px(12));
                using (Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    SizeF titleSize = g.MeasureString(Item.Title, titleFont, (int)textWidth);
                    SizeF textSize = g.MeasureString(string.IsNullOrEmpty(Item.Message) ? " " : Item.Message, textFont, (int)textWidth);
                    titleBox = new RectangleF(textLeft, Pad, textWidth, (float)Math.Ceiling(titleSize.Height) + Dpi.Px(2));
                    textBox = new RectangleF(textLeft, titleBox.Bottom + Dpi.Px(2), textWidth, (float)Math.Ceiling(textSize.Height) + Dpi.Px(2));
                }
                int buttonTop = (int)Math.Ceiling(textBox.Bottom) + Dpi.Px(6);

                // Кнопка во всю ширину растёт в высоту под многострочную подпись.
                int buttonX = TextLeft;
                int right = width - Dpi.Px(10);
                int lineH = 0;
                int measuredBottom = (int)Math.Ceiling(textBox.Bottom);
                foreach (RoundedActionButton b in Buttons)
                {
                    if (Hidden(b)) continue;
                    int widthAvail = right - TextLeft;
                    int w = Math.Min(widthAvail, Page.TextWidth(b.Text, b.Font) + Dpi.Px(22));
                    int h = SmallH;
                    // A caption too long for the line is clamped to the full width, and the button
                    // grows taller to fit the wrapped text, but never below the small button
                    // height.
                    if (w >= widthAvail)
                    {
                        using (Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                        {
                            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                            h = Math.Max(SmallH, (int)Math.Ceiling(g.MeasureString(b.Text, b.Font, widthAvail - Dpi.Px(12)).Height) + Dpi.Px(10));
                        }
                    }
                    if (buttonX > TextLeft && buttonX + w > right)
                    {
                        buttonX = TextLeft;
                        buttonTop += lineH + Dpi.Px(6);
                        lineH = 0;
                    }
                    b.SetBounds(buttonX, buttonTop, w, h);
                    lineH = Math.Max(lineH, h);
                    measuredBottom = buttonTop + lineH;
                    buttonX += w + Dpi.Px(8);
                }
                // The row ends 9 px below the last button line, or below the message when no
                // button is visible.
                Size = new Size(width, measuredBottom + Pad);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Theme.Panel);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Draw.FillRounded(g, Theme.Field, ClientRectangle, Theme.RadiusPx);

                float mark = Dpi.PxF(9f);
                float markTop = titleBox.Top + (titleFont.GetHeight(g) - mark) / 2f;
                RectangleF dot = new RectangleF(Dpi.PxF(10f), markTop, mark, mark);
                // Pending items get a hollow ring; finished items get a dot in their level colour.
                if (Item.Level == ReadyCheck.Level.Pending)
                    using (Pen pen = new Pen(Theme.Muted2, Dpi.PxF(1.5f))) g.DrawEllipse(pen, dot);
                else
                    using (SolidBrush brush = new SolidBrush(Tone(Item.Level))) g.FillEllipse(brush, dot);

                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush ink = new SolidBrush(Theme.Text))
                    g.DrawString(Item.Title, titleFont, ink, titleBox);
                // Good and Info messages are muted; warnings and errors use the full text colour.
                using (SolidBrush ink = new SolidBrush(Item.Level == ReadyCheck.Level.Good || Item.Level == ReadyCheck.Level.Info ? Theme.Muted : Theme.Text))
                    g.DrawString(Item.Message ?? "", textFont, ink, textBox);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (titleFont != null) { titleFont.Dispose(); titleFont = null; }
                    if (textFont != null) { textFont.Dispose(); textFont = null; }
                }
                base.Dispose(disposing);
            }
        }

        // Экран нормоконтроля: полный отчёт об оформлении и «К проверке».
        private sealed class NormScreen : Page
        {
            private readonly NormControlView view;
            private readonly RoundedActionButton back;

            internal NormScreen(SubmitView owner, NormControl.Result result)
            {
                // The report view fills everything above the back button.
                view = new NormControlView(result, false);
                back = new RoundedActionButton(false)
                {
                    Text = "← К проверке",
                    AccessibleName = "Назад к проверке перед сдачей",
                };
                // Back on the owner switches to the check screen and retires this screen.
                back.Click += (sender, e) => owner.Back();
                Controls.Add(view);
                Controls.Add(back);
            }

            internal override void Relayout()
            {
                if (Width <= 0 || Height <= 0) return;
                int W = Math.Max(Dpi.Px(120), Width - M * 2);
                back.SetBounds(M, Height - Dpi.Px(18) - ButtonH, W, ButtonH);
                view.SetBounds(0, 0, Width, Math.Max(Dpi.Px(60), back.Top - Dpi.Px(4)));
                view.Relayout();
            }
        }

        // Форма сдачи: имя файла по правилу, поля для меток, форматы файлов.
        internal sealed class SubmitForm : Page
        {
            /// <summary>
            /// Tags the form asks about, in layout order. Each one gets a caption and a field,
            /// which ShownTags shows or hides.
            /// </summary>
            private static readonly string[] Asked = { "Фамилия", "Имя", "Отчество", "Группа", "Дисциплина", "Номер", "Тема" };

            private readonly SubmitView owner;
            private readonly WordSubmit.Facts facts;
            private readonly CourseBook book;
            private readonly WordSubmit.Suggestion suggestion;
            private readonly WorkKind kind;
            private readonly GlassScrollPanel scroll;
            private readonly SmoothLabel nameHead;
            private readonly SmoothLabel preview;
            private readonly SmoothLabel previewExt;
            private readonly SmoothLabel checkLine;
            private readonly SmoothLabel fieldsHead;
            private readonly SmoothLabel ruleHead;
            private readonly SmoothLabel ruleHint;
            private readonly SmoothLabel filesHead;
            private readonly SmoothLabel folder;
            private readonly SmoothLabel notice;
            private readonly SmoothLabel status;
            private readonly System.Collections.Generic.List<ChoiceRow> choices;
            private readonly ChoiceRow custom;
            private readonly FieldBox ruleBox;
            private readonly System.Collections.Generic.Dictionary<string, FieldBox> fields;
            private readonly System.Collections.Generic.Dictionary<string, SmoothLabel> captions;
            private readonly DarkCheckBox docx;
            private readonly DarkCheckBox pdf;
            private readonly DarkCheckBox compress;
            private readonly DarkCheckBox latin;
            private readonly DarkCheckBox spaces;
            private readonly RoundedActionButton back;
            private readonly RoundedActionButton go;
            /// <summary>
            /// Tags that are shown whatever the rule says on a first run, when the saved profile is
            /// empty. Remember then saves their values as the profile.
            /// </summary>
            private readonly System.Collections.Generic.List<string> profileTags;
            /// <summary>
            /// Current naming rule text. It comes from the suggestion, a picked preset, or the
            /// custom rule box.
            /// </summary>
            private string rule;
            /// <summary>
            /// Set when the document has neither a file path nor a cloud address; the submit button
            /// then stays disabled.
            /// </summary>
            private bool blocked;
            /// <summary>
            /// True while code writes into the rule box, so TextChanged handlers leave rule and the
            /// preview alone.
            /// </summary>
            private bool filling;

            internal SubmitForm(SubmitView owner, WordSubmit.Facts facts, CourseBook book, WordSubmit.Suggestion suggestion, WorkKind kind, ReadyCheck.Report report)
            {
                choices = new System.Collections.Generic.List<ChoiceRow>();
                fields = new System.Collections.Generic.Dictionary<string, FieldBox>();
                captions = new System.Collections.Generic.Dictionary<string, SmoothLabel>();
                profileTags = new System.Collections.Generic.List<string>();
                this.owner = owner;
                this.facts = facts;
                this.book = book;
                this.suggestion = suggestion;
                this.kind = kind;
                rule = suggestion.Rule;

                scroll = new GlassScrollPanel { Ground = Theme.Panel };
                Panel content = scroll.Content;

                nameHead = Head("Имя файла");
                preview = MakeLabel("", AppFonts.Accent(11f), Theme.Text);
                previewExt = MakeLabel("", AppFonts.Ui(8.5f), Theme.Muted);
                checkLine = MakeLabel("", AppFonts.Ui(8.5f), Theme.Muted);
                if (report != null)
                {
                    int bad = report.Count(ReadyCheck.Level.Bad), warn = report.Count(ReadyCheck.Level.Warn);
                    // Repeats the check verdict. With Bad items it points back to the list, with
                    // only warnings it gives the summary, and otherwise it says everything is
                    // ready.
                    checkLine.Text = bad > 0 ? "Проверка: " + report.Summary().ToLowerInvariant() + ". «Назад» — к пунктам"
                        : warn > 0 ? "Проверка: " + report.Summary().ToLowerInvariant() : "Проверка: всё готово к сдаче";
                    checkLine.ForeColor = bad > 0 ? Theme.Danger : warn > 0 ? Theme.Warn : Theme.Good;
                }

                fieldsHead = Head(book.Profile.IsEmpty ? "О себе — один раз, для всех работ" : "Что войдёт в имя");
                foreach (string tag in Asked)
                {
                    SmoothLabel caption = MakeLabel(Caption(tag), AppFonts.Ui(9f), Theme.Text);
                    var field = new FieldBox { AccessibleName = Caption(tag) };
                    field.Box.Text = Initial(tag);
                    // Each keystroke rebuilds the preview unless filling is set.
                    field.Box.TextChanged += (sender, e) => { if (!filling) Refresh(false); };
                    captions[tag] = caption;
                    fields[tag] = field;
                    content.Controls.Add(caption);
                    content.Controls.Add(field);
                }
                if (book.Profile.IsEmpty) profileTags.AddRange(new[] { "Фамилия", "Имя", "Отчество", "Группа" });

                ruleHead = Head("Правило имени");
                // One choice row per preset for the work kind, titled with the readable form of
                // its rule.
                foreach (NamingRule.Preset p in NamingRule.Presets(kind))
                {
                    var row = new ChoiceRow { Title = NamingRule.Readable(p.Rule), Rule = p.Rule, AccessibleName = p.Title };
                    row.Picked += Pick;
                    choices.Add(row);
                    content.Controls.Add(row);
                }
                custom = new ChoiceRow { Title = "Своё правило", Rule = null, AccessibleName = "Своё правило имени" };
                custom.Picked += Pick;
                content.Controls.Add(custom);
                ruleBox = new FieldBox { AccessibleName = "Своё правило: метки в фигурных скобках" };
                ruleBox.Box.Text = rule;
                // Typing in the custom box updates rule and the preview.
                ruleBox.Box.TextChanged += (sender, e) =>
                {
                    if (filling) return;
                    rule = ruleBox.Box.Text;
                    Refresh(false);
                };
                ruleHint = MakeLabel("", AppFonts.Ui(8.5f), Theme.Muted);

                filesHead = Head("Файлы");
                // DOCX starts ticked when the book asks for it or when PDF is not asked for, so at
                // least one format is ticked.
                docx = Check("DOCX", book.SubmitDocx || !book.SubmitPdf, "Сдать копию документа Word");
                pdf = Check("PDF", book.SubmitPdf, "Сдать PDF");
                compress = Check("Сжать рисунки", true, "Сжать рисунки в копии DOCX до ширины печати");
                latin = Check("Латиницей", book.NamingLatin, "Имя файла латиницей по ГОСТ 7.79-2000");
                spaces = Check("Пробелы не заменять", book.NamingKeepSpaces, "Оставить пробелы внутри значений");
                folder = MakeLabel("", AppFonts.Ui(8.5f), Theme.Muted);
                notice = MakeLabel("", AppFonts.Ui(8.5f), Theme.Warn);
                status = MakeLabel("", AppFonts.Ui(8.5f), Theme.Muted);
                back = new RoundedActionButton(false) { Text = "← Назад", AccessibleName = "Назад к проверке" };
                go = new RoundedActionButton(true) { Text = "Сдать", AccessibleName = "Сдать: сохранить файлы в папку «Сдача»" };
                back.Click += (sender, e) => owner.Back();
                go.Click += (sender, e) => Submit();

                foreach (Control control in new Control[] { nameHead, preview, previewExt, checkLine, fieldsHead,
                    ruleHead, ruleBox, ruleHint, filesHead, docx, pdf, compress, latin, spaces, folder, notice })
                    content.Controls.Add(control);
                Controls.Add(scroll);
                Controls.Add(status);
                Controls.Add(back);
                Controls.Add(go);

                // A rule that matches no preset selects the custom row and shows its box.
                bool known = choices.Exists(c => c.Rule == rule);
                foreach (ChoiceRow row in choices) row.Selected = row.Rule == rule;
                custom.Selected = !known;
                Show(ruleBox, !known);

                // Three document states. A cloud address without a local file allows only PDF,
                // saved to the folder WordSubmit.FolderFor gives. No path at all blocks submission
                // until the user saves. A local path shows the target folder and notes unsaved
                // edits or a synced cloud copy.
                if (!facts.HasPath && facts.CloudUrl != null)
                {
                    notice.Text = "Документ открыт из облака (SharePoint, Teams или OneDrive), файла на этом компьютере нет. PDF сохранится из открытого документа в папку «Сдача» в Документах. Для DOCX сохраните копию на компьютер: Файл → Сохранить как → Этот компьютер.";
                    folder.Text = "Папка: " + WordSubmit.FolderFor(facts);
                    docx.Checked = false;
                    docx.Enabled = false;
                    pdf.Checked = true;
                    PerformanceLogger.Event("сдача", "документ из облака без файла на диске — только PDF в Документы\\Сдача");
                }
                else if (!facts.HasPath)
                {
                    blocked = true;
                    notice.Text = "Документ ещё не сохранён в файл. Сохраните его в Word (Ctrl+S), затем вернитесь и нажмите «Сдать».";
                    notice.ForeColor = Theme.Danger;
                    PerformanceLogger.Event("сдача", "отказ: документ без пути — прошу сохранить");
                }
                else
                {
                    folder.Text = "Папка: " + WordSubmit.SubmitFolder(facts.FullName);
                    if (!facts.Saved) notice.Text = "В документе есть несохранённые правки — перед сдачей он будет сохранён.";
                    if (facts.Cloud) notice.Text = (notice.Text.Length > 0 ? notice.Text + " " : "") + "Документ из OneDrive: копия берётся из папки OneDrive на диске.";
                }
                // Set before Refresh, which recomputes it from blocked, rule problems, the name
                // and the ticked formats.
                go.Enabled = !blocked;

                docx.CheckedChanged += (sender, e) => Refresh(false);
                pdf.CheckedChanged += (sender, e) => Refresh(false);
                latin.CheckedChanged += (sender, e) => Refresh(false);
                spaces.CheckedChanged += (sender, e) => Refresh(false);
                scroll.HookChildWheelEvents(scroll.Content);
                // Builds the first preview and layout now that all controls exist.
                Refresh(false);
            }

            private DarkCheckBox Check(string text, bool on, string accessible)
            {
                return new DarkCheckBox { Text = text, Checked = on, ForeColor = Theme.Text, Font = AppFonts.Ui(10f), AccessibleName = accessible };
            }

            private static string Caption(string tag)
            {
                switch (tag)
                {
                    case "Фамилия": return "Фамилия";
                    case "Имя": return "Имя";
                    case "Отчество": return "Отчество";
                    case "Группа": return "Группа";
                    case "Дисциплина": return "Дисциплина — сокращение (ОАиП)";
                    case "Номер": return "Номер работы";
                    case "Тема": return "Тема";
                    default: return tag;
                }
            }

            private string Initial(string tag)
            {
                NamingRule.Values values = suggestion.Values;
                switch (tag)
                {
                    case "Фамилия": return values.LastName ?? "";
                    case "Имя": return values.FirstName ?? "";
                    case "Отчество": return values.MiddleName ?? "";
                    case "Группа": return values.Group ?? "";
                    case "Дисциплина": return values.Course ?? "";
                    case "Номер": return values.Number ?? "";
                    case "Тема": return values.Topic ?? "";
                    default: return "";
                }
            }

            /// <summary>
            /// Reads the fields as they are now. The kind, practical flag and year cannot be
            /// edited; they come from the form's kind and the suggestion.
            /// </summary>
            internal NamingRule.Values Values()
            {
                return new NamingRule.Values
                {
                    LastName = fields["Фамилия"].Box.Text,
                    FirstName = fields["Имя"].Box.Text,
                    MiddleName = fields["Отчество"].Box.Text,
                    Group = fields["Группа"].Box.Text,
                    Course = fields["Дисциплина"].Box.Text,
                    Number = fields["Номер"].Box.Text,
                    Topic = fields["Тема"].Box.Text,
                    Kind = kind,
                    Practical = suggestion.Values.Practical,
                    Year = suggestion.Values.Year,
                };
            }

            // Поля профиля при первом запуске, недостающие метки правила и
            // метки, которые правило использует.
            private HashSet<string> ShownTags()
            {
                // Example: a rule using {Тема}, with the surname already known, shows only Тема.
                // To that are added any tags NamingRule.Missing reports and, on a first run, the
                // four profile tags. Номер also shows when the rule uses Работа for a lab.
                var tags = new HashSet<string>(profileTags);
                foreach (string tag in NamingRule.Missing(rule, suggestion.Values)) tags.Add(tag);
                List<string> used = NamingRule.UsedTags(rule);
                if (used.Contains("Дисциплина")) tags.Add("Дисциплина");
                if (used.Contains("Тема")) tags.Add("Тема");
                if (used.Contains("Номер") || used.Contains("Работа") && kind == WorkKind.Lab) tags.Add("Номер");
                return tags;
            }

            /// <summary>
            /// Works like a radio group, so exactly one row ends up selected. Picking a preset
            /// copies its rule. Picking custom keeps the current rule and writes it into the box
            /// while filling is set, so the box starts from the last preset.
            /// </summary>
            private void Pick(ChoiceRow row)
            {
                foreach (ChoiceRow c in choices) c.Selected = c == row;
                custom.Selected = row == custom;
                if (row != custom) rule = row.Rule;
                else
                {
                    filling = true;
                    ruleBox.Box.Text = rule;
                    filling = false;
                }
                Show(ruleBox, row == custom);
                PerformanceLogger.Event("сдача", "правило имени: {0}", row == custom ? "своё" : row.Rule);
                // Refreshes and relayouts, because the box and the hint change height; focus moves
                // to the box for a custom rule.
                Refresh(true);
                if (row == custom) ruleBox.Box.Focus();
            }

            /// <summary>
            /// A rule with a problem produces no name and an error preview. Otherwise the name is
            /// built with the latin and keep-spaces options.
            /// </summary>
            private void Refresh(bool layout)
            {
                NamingRule.Values values = Values();
                bool translit = latin.Checked;
                bool keepSpaces = spaces.Checked;
                string problem = NamingRule.Problem(rule);
                string name = problem == null ? NamingRule.Build(rule, values, translit, keepSpaces) : "";
                preview.Text = problem == null ? (name.Length > 0 ? name : "(имя пустое — заполните поля)") : "Правило с ошибкой";
                preview.ForeColor = problem == null && name.Length > 0 ? Theme.Text : Theme.Danger;

                var extensions = new System.Collections.Generic.List<string>();
                // A .dotx or missing extension is submitted as .docx; any other extension is kept,
                // so .docm stays .docm.
                if (docx.Checked) extensions.Add(facts.Extension == ".dotx" || string.IsNullOrEmpty(facts.Extension) ? ".docx" : facts.Extension);
                if (pdf.Checked) extensions.Add(".pdf");
                // Example: both formats and a 24-character name show ".docx и .pdf · 24 знаков".
                previewExt.Text = extensions.Count > 0
                    ? string.Join(" и ", extensions.ToArray()) + (name.Length > 0 ? " · " + name.Length + " знаков" : "")
                    : "Выберите DOCX или PDF";
                previewExt.ForeColor = extensions.Count > 0 ? Theme.Muted : Theme.Warn;

                // Each preset row shows its own example name, built from the same values.
                foreach (ChoiceRow c in choices) c.Example = NamingRule.Build(c.Rule, values, translit, keepSpaces);
                custom.Example = custom.Selected ? problem ?? name : "Метки в фигурных скобках";
                ruleHint.Text = custom.Selected
                    ? (problem != null ? problem + ". " : "") + "Метки: "
                        + string.Join(" ", Array.ConvertAll(NamingRule.Tags, t => "{" + t + "}"))
                        + ". Пустая метка уходит вместе с разделителем."
                    : "";
                ruleHint.ForeColor = problem != null ? Theme.Danger : Theme.Muted;
                // Submitting is allowed only for an unblocked document with a valid rule, a
                // non-empty name and at least one format.
                go.Enabled = !blocked && problem == null && name.Length > 0 && extensions.Count > 0;
                Relayout();
            }

            /// <summary>
            /// Freezes back, go and the scroll area during submission. When unfrozen, go follows
            /// only the blocked flag until the next Refresh.
            /// </summary>
            internal void SetBusy(bool on, string text)
            {
                foreach (Control c in new Control[] { back, go, scroll }) c.Enabled = !on;
                if (!on) go.Enabled = !blocked;
                if (text != null) Progress(text);
                Update();
            }

            internal void Progress(string text)
            {
                status.Text = text ?? "";
                status.ForeColor = Theme.Muted;
                Relayout();
                status.Update();
            }

            internal void ShowError(string text)
            {
                status.Text = text;
                status.ForeColor = Theme.Danger;
                Relayout();
            }

            /// <summary>
            /// Checks the name again at press time, even though the button is normally disabled for
            /// a broken rule or an empty name.
            /// </summary>
            private void Submit()
            {
                NamingRule.Values values = Values();
                string problem = NamingRule.Problem(rule);
                string name = problem == null ? NamingRule.Build(rule, values, latin.Checked, spaces.Checked) : "";
                if (problem != null || name.Length == 0)
                {
                    PerformanceLogger.Event("сдача", "отказ: имя не собралось ({0})", problem ?? "пусто");
                    ShowError(problem ?? "Имя пустое — заполните поля");
                    return;
                }
                // Settings are remembered before submitting, so they persist even if the
                // submission fails.
                Remember(values);
                var plan = new WordSubmit.Plan
                {
                    BaseName = name,
                    Docx = docx.Checked,
                    Pdf = pdf.Checked,
                    Compress = compress.Checked,
                    LimitBytes = WordSubmit.LimitBytes(book),
                };
                owner.DoSubmit(plan);
            }

            // Запомнить профиль, флажки и правило имени для следующих работ.
            private void Remember(NamingRule.Values v)
            {
                try
                {
                    CourseBook saved = CourseStore.Load();
                    StudentProfile profile = saved.Profile;
                    // The name parts replace the profile on a first run or when the profile is
                    // empty. Otherwise only a missing group is filled in, so an existing profile
                    // is not overwritten by one-off edits.
                    if (profileTags.Count > 0 || profile.IsEmpty)
                    {
                        profile.LastName = Clean(v.LastName);
                        profile.FirstName = Clean(v.FirstName);
                        profile.MiddleName = Clean(v.MiddleName);
                        profile.Group = Clean(v.Group);
                    }
                    else if (string.IsNullOrWhiteSpace(profile.Group) && !string.IsNullOrWhiteSpace(v.Group))
                        profile.Group = Clean(v.Group);
                    saved.SubmitDocx = docx.Checked;
                    saved.SubmitPdf = pdf.Checked;
                    saved.NamingLatin = latin.Checked;
                    saved.NamingKeepSpaces = spaces.Checked;
                    Course course = suggestion.Course != null ? saved.Find(suggestion.Course.Id) : null;
                    // The rule is stored only when it differs from the one already in effect. It
                    // goes on the course when one was suggested, otherwise into the global
                    // setting, where the kind's default is stored as null. Example: a custom rule
                    // with no course becomes the global rule, and choosing the default again
                    // clears it.
                    if (rule != saved.EffectiveNamingRule(course, kind))
                    {
                        if (course != null) course.NamingRule = rule;
                        else saved.NamingRule = rule == CourseStore.DefaultNamingRuleFor(kind) ? null : rule;
                    }
                    // Save failures and exceptions are only logged; submission goes on.
                    if (CourseStore.Save(saved)) PerformanceLogger.Event("сдача", "запомнено: профиль, флажки, правило");
                }
                catch (Exception ex)
                {
                    PerformanceLogger.Error("сдача", "запись профиля и правила", ex);
                }
            }

            private static string Clean(string s)
            {
                return (s ?? "").Trim();
            }

            internal override void Relayout()
            {
                // A Relayout call that arrives before the constructor has created go does nothing.
                if (Width <= 0 || Height <= 0 || go == null) return;
                int W = Math.Max(Dpi.Px(120), Width - M * 2);
                int buttonTop = PlaceButtons(M, Height - Dpi.Px(18), W, back, go);
                int statusH = string.IsNullOrEmpty(status.Text) ? 0 : NormControlView.TextHeight(status.Text, status.Font, W);
                status.SetBounds(M, buttonTop - Dpi.Px(8) - statusH, W, statusH);
                int bottom = (statusH > 0 ? status.Top : buttonTop) - Dpi.Px(8);
                // The scroll area fills everything above the status and buttons, and is at least
                // 60 px high.
                scroll.SetBounds(0, 0, Width, Math.Max(Dpi.Px(60), bottom));
                LayoutContent();
            }

            private void LayoutContent()
            {
                int W = Math.Max(Dpi.Px(100), scroll.Width - M * 2);
                int x = M;
                int y = Dpi.Px(16);
                y = Place(nameHead, x, y, W, Dpi.Px(4));
                y = Place(preview, x, y, W, Dpi.Px(2));
                y = Place(previewExt, x, y, W, Dpi.Px(6));
                y = Place(checkLine, x, y, W, Dpi.Px(6));
                y += Dpi.Px(6);

                // Hidden fields get zero height at the current y, so they take no space.
                HashSet<string> shownTags = ShownTags();
                Show(fieldsHead, shownTags.Count > 0);
                y = Place(fieldsHead, x, y, W, Dpi.Px(6));
                foreach (string tag in Asked)
                {
                    bool visible = shownTags.Contains(tag);
                    Show(captions[tag], visible);
                    Show(fields[tag], visible);
                    if (!visible)
                    {
                        fields[tag].SetBounds(x, y, W, 0);
                        continue;
                    }
                    y = Place(captions[tag], x, y, W, Dpi.Px(3));
                    fields[tag].Fit(W);
                    fields[tag].Location = new Point(x, y);
                    y = fields[tag].Bottom + Dpi.Px(10);
                }
                if (shownTags.Count > 0) y += Dpi.Px(4);

                y = Place(ruleHead, x, y, W, Dpi.Px(6));
                foreach (ChoiceRow row in choices)
                {
                    row.Fit(W);
                    row.Location = new Point(x, y);
                    y = row.Bottom + Dpi.Px(6);
                }
                custom.Fit(W);
                custom.Location = new Point(x, y);
                y = custom.Bottom + Dpi.Px(6);
                // The custom rule box takes space only while the custom row is selected.
                if (Shown(ruleBox))
                {
                    ruleBox.Fit(W);
                    ruleBox.Location = new Point(x, y);
                    y = ruleBox.Bottom + Dpi.Px(4);
                }
                else ruleBox.SetBounds(x, y, W, 0);
                y = Place(ruleHint, x, y, W, Dpi.Px(6));
                y += Dpi.Px(8);

                y = Place(filesHead, x, y, W, Dpi.Px(4));
                int checkH = Dpi.Px(28);
                // DOCX and PDF share one line, each half the width minus a 10 px gap; the other
                // three boxes each take a full line.
                int half = (W - Dpi.Px(10)) / 2;
                docx.SetBounds(x, y, half, checkH);
                pdf.SetBounds(x + half + Dpi.Px(10), y, half, checkH);
                y += checkH + Dpi.Px(2);
                foreach (DarkCheckBox box in new[] { compress, latin, spaces })
                {
                    box.SetBounds(x, y, W, checkH);
                    y += checkH + Dpi.Px(2);
                }
                y += Dpi.Px(6);
                y = Place(folder, x, y, W, Dpi.Px(6));
                y = Place(notice, x, y, W, Dpi.Px(6));
                scroll.SetupScroll();
            }

            internal string PreviewName { get { return preview.Text; } }
            internal string Rule { get { return rule; } }
            internal FieldBox Field(string tag) { return fields[tag]; }
            internal bool FieldShown(string tag) { return Shown(fields[tag]); }
            internal IList<ChoiceRow> Choices { get { return choices; } }
            internal ChoiceRow CustomChoice { get { return custom; } }
            internal FieldBox RuleBox { get { return ruleBox; } }
            internal DarkCheckBox Docx { get { return docx; } }
            internal DarkCheckBox Pdf { get { return pdf; } }
            internal DarkCheckBox Latin { get { return latin; } }
            internal DarkCheckBox Compress { get { return compress; } }
            internal RoundedActionButton Go { get { return go; } }
            internal string Notice { get { return notice.Text; } }
            internal string StatusText { get { return status.Text; } }
            internal GlassScrollPanel Scroll { get { return scroll; } }
            internal void PickRow(ChoiceRow row) { Pick(row); }
            internal void Press() { Submit(); }
        }

        // Поле ввода со скруглённой рамкой.
        internal sealed class FieldBox : Control
        {
            internal readonly TextBox Box;
            private static int Pad { get { return Dpi.Px(7); } }

            internal FieldBox()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Panel;
                Box = new TextBox
                {
                    BorderStyle = BorderStyle.None,
                    BackColor = Theme.Field,
                    ForeColor = Theme.Text,
                    Font = AppFonts.Ui(10f),
                    MaxLength = 300,
                };
                // Рамка подсвечивается, пока поле в фокусе.
                Box.GotFocus += (sender, e) => Invalidate();
                Box.LostFocus += (sender, e) => Invalidate();
                Controls.Add(Box);
                Cursor = Cursors.IBeam;
            }

            /// <summary>
            /// Clicking the padding around the borderless text box focuses it.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                Box.Focus();
            }

            /// <summary>
            /// Height follows the text box's preferred height plus padding; the caller gives the
            /// width.
            /// </summary>
            internal void Fit(int width)
            {
                int h = Box.PreferredHeight;
                Box.SetBounds(Pad + Dpi.Px(2), Pad, Math.Max(Dpi.Px(20), width - Pad * 2 - Dpi.Px(4)), h);
                Size = new Size(width, h + Pad * 2);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                // Clears with the parent's colour when that colour is opaque, otherwise with the
                // panel colour, behind the rounded field.
                g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Panel);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Draw.Field(g, ClientRectangle, Theme.Field, Box.Focused ? Theme.Accent : Theme.Border);
            }
        }

        // Строка выбора правила имени с примером — как переключатель.
        internal sealed class ChoiceRow : Control
        {
            internal string Title;
            /// <summary>
            /// Null for the custom row, whose rule comes from the box instead.
            /// </summary>
            internal string Rule;
            private string example = "";
            private bool selected;
            private bool hover;

            private Font exampleFont;
            private RectangleF titleBox, exampleBox;

            internal event Action<ChoiceRow> Picked;

            internal ChoiceRow()
            {
                // Selectable and TabStop make the row reachable by keyboard, and OnKeyDown picks
                // it on Space or Enter.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Panel;
                Font = AppFonts.Ui(9.5f);
                Cursor = Cursors.Hand;
                TabStop = true;
                AccessibleRole = AccessibleRole.RadioButton;
                MakeFont();
            }

            internal string Example
            {
                get { return example; }
                set { example = value ?? ""; Invalidate(); }
            }

            /// <summary>
            /// Also updates the accessible description, so assistive tools report the selection.
            /// </summary>
            internal bool Selected
            {
                get { return selected; }
                set
                {
                    selected = value;
                    AccessibleDescription = value ? "выбрано" : "";
                    Invalidate();
                }
            }

            private void MakeFont()
            {
                Font old = exampleFont;
                exampleFont = new Font(Font.FontFamily, Font.Size * 0.88f, FontStyle.Regular, Font.Unit);
                if (old != null) old.Dispose();
            }

            protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); MakeFont(); }

            internal RectangleF TitleBox { get { return titleBox; } }
            internal RectangleF ExampleBox { get { return exampleBox; } }
            internal Font ExampleFont { get { return exampleFont; } }

            /// <summary>
            /// Title and example are measured wrapped to the text width, starting 30 px in to leave
            /// room for the ring, and the row's height follows them.
            /// </summary>
            internal void Fit(int width)
            {
                int textLeft = Dpi.Px(30), textWidth = Math.Max(Dpi.Px(40), width - textLeft - Dpi.Px(10));
                using (Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    SizeF titleSize = g.MeasureString(Title ?? " ", Font, textWidth);
                    SizeF exampleSize = g.MeasureString(string.IsNullOrEmpty(example) ? " " : example, exampleFont, textWidth);
                    titleBox = new RectangleF(textLeft, Dpi.Px(8), textWidth, (float)Math.Ceiling(titleSize.Height) + Dpi.Px(2));
                    exampleBox = new RectangleF(textLeft, titleBox.Bottom + Dpi.Px(1), textWidth, (float)Math.Ceiling(exampleSize.Height) + Dpi.Px(2));
                }
                Size = new Size(width, (int)Math.Ceiling(exampleBox.Bottom) + Dpi.Px(8));
                Invalidate();
            }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }

            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                if (e.Button == MouseButtons.Left && Picked != null) Picked(this);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                if ((e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) && Picked != null) { Picked(this); e.Handled = true; }
            }

            protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
            protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Theme.Panel);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = ClientRectangle;
                // Selected and hovered rows share the hover fill. A selected row also gets an
                // accent border; a focused one that is not selected gets a neutral border.
                Draw.FillRounded(g, selected || hover ? Theme.Hover : Theme.Field, r, Theme.RadiusPx);
                if (selected || Focused)
                {
                    Rectangle border = r;
                    // Shrinks the border by one line width so its right and bottom edges fall
                    // inside the control.
                    border.Width -= Dpi.Line;
                    border.Height -= Dpi.Line;
                    Draw.DrawRounded(g, selected ? Theme.Accent : Theme.Border, Dpi.Line, border, Theme.RadiusPx);
                }

                float mark = Dpi.PxF(12f);
                float markTop = titleBox.Top + (Font.GetHeight(g) - mark) / 2f;
                RectangleF ring = new RectangleF(Dpi.PxF(10f), markTop, mark, mark);
                using (Pen pen = new Pen(selected ? Theme.Accent : Theme.Border, Dpi.PxF(1.5f)))
                    g.DrawEllipse(pen, ring);
                if (selected)
                {
                    // The selected dot is the ring shrunk by 3 px on each side.
                    RectangleF inner = RectangleF.Inflate(ring, -Dpi.PxF(3f), -Dpi.PxF(3f));
                    using (SolidBrush fill = new SolidBrush(Theme.Accent)) g.FillEllipse(fill, inner);
                }

                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush ink = new SolidBrush(Theme.Text))
                    g.DrawString(Title ?? "", Font, ink, titleBox);
                using (SolidBrush ink = new SolidBrush(Theme.Muted))
                    g.DrawString(example, exampleFont, ink, exampleBox);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && exampleFont != null) { exampleFont.Dispose(); exampleFont = null; }
                base.Dispose(disposing);
            }
        }

        // Ссылка-метка: подчёркнутый текст, Enter и пробел нажимают её.
        internal sealed class LinkText : SmoothLabel
        {
            private bool hover;

            internal LinkText(string text)
            {
                SetStyle(ControlStyles.Selectable, true);
                Text = text;
                Font = AppFonts.Ui(9f, FontStyle.Underline);
                ForeColor = Theme.Accent;
                BackColor = Theme.Panel;
                AutoSize = false;
                TabStop = true;
                Cursor = Cursors.Hand;
                AccessibleRole = AccessibleRole.Link;
                AccessibleName = text;
            }

            internal bool Hover
            {
                get { return hover; }
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                base.OnMouseEnter(e);
                hover = true;
                // While hovered, the link's colour mixes the accent and text colours with factor
                // 0.4.
                ForeColor = Theme.Mix(Theme.Accent, Theme.Text, 0.4f);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                hover = false;
                ForeColor = Theme.Accent;
            }

            /// <summary>
            /// Enter and Space raise Click, as a mouse press does.
            /// </summary>
            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
                {
                    OnClick(EventArgs.Empty);
                    e.Handled = true;
                }
            }

            protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
            protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Draws the focus rectangle only when focus cues are on, as after keyboard
                // navigation.
                if (Focused && ShowFocusCues)
                    ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle, Theme.Text, BackColor);
            }
        }

        // Итог конвейера: не сделано, сделано, файлы и что осталось человеку.
        internal sealed class SummaryScreen : Page
        {
            /// <summary>
            /// Matches lines that start with "не " or contain "не" followed by one of the listed
            /// stems. Example: "Содержание не обновлено" matches through "обновлен", "Не удалось
            /// сохранить" matches by its start, and "Рисунки перенумерованы" does not match.
            /// </summary>
            private static readonly Regex FailureRe = new Regex(
                "^\\s*не\\s|\\sне\\s+(собран|вставлен|подобран|выполнен|завершен|оформлен|исправлен|сделан|обновлен|сохранен|удал)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            private readonly SubmitView owner;
            private readonly Summary data;
            private readonly SmoothLabel title;
            private readonly SmoothLabel notDoneHead;
            private readonly SmoothLabel notDone;
            private readonly SmoothLabel doneHead;
            private readonly SmoothLabel done;
            private readonly SmoothLabel filesHead;
            private readonly SmoothLabel filesProblem;
            private readonly SmoothLabel filesNotes;
            private readonly SmoothLabel humanHead;
            private readonly SmoothLabel status;
            private readonly GlassScrollPanel list;
            private readonly System.Collections.Generic.List<FileRow> files;
            private readonly System.Collections.Generic.List<HumanRow> human;
            private readonly LinkText openFolder;
            private readonly LinkText defense;

            internal SummaryScreen(SubmitView owner, Summary data)
            {
                this.owner = owner;
                this.data = data;
                files = new System.Collections.Generic.List<FileRow>();
                human = new System.Collections.Generic.List<HumanRow>();

                // Files count as usable only when an outcome exists and reports Ok.
                bool filesOk = data.Files != null && data.Files.Ok;
                // Resolve decides every section, so the screen shows what the outline says, not
                // the raw lists.
                Summary.Outline outline = data.Resolve();
                System.Collections.Generic.List<string> doneList = outline.Done, notDoneList = outline.NotDone;
                System.Collections.Generic.List<ReadyCheck.Item> humanList = outline.Human;
                bool any = notDoneList.Count > 0, leftHuman = humanList.Count > 0;

                title = MakeLabel(outline.Title, AppFonts.Accent(12f),
                    outline.Complete ? Theme.Good : Theme.Warn);

                list = new GlassScrollPanel { Ground = Theme.Panel };
                Panel content = list.Content;

                notDoneHead = Head("Не сделано");
                notDoneHead.ForeColor = Theme.Warn;
                // Lists are shown as bullet lines joined by newlines.
                notDone = MakeLabel(any ? "• " + string.Join("\n• ", notDoneList.ToArray()) : "",
                    AppFonts.Ui(9f), Theme.Text);
                Show(notDoneHead, any);

                doneHead = Head("Сделано");
                // An empty done list says nothing was changed, worded differently depending on
                // whether anything was left undone.
                done = MakeLabel(doneList.Count > 0 ? "• " + string.Join("\n• ", doneList.ToArray())
                        : (any ? "Ничего не изменено" : "Всё уже было в порядке — ничего не менялось"),
                    AppFonts.Ui(9f), Theme.Text);

                filesHead = Head("Файлы для сдачи");
                // An explicit FilesProblem text wins; otherwise the error of a failed outcome is
                // used.
                string files_problem = data.FilesProblem ?? (data.Files != null && !data.Files.Ok ? data.Files.Error : null);
                filesProblem = MakeLabel(files_problem ?? "", AppFonts.Ui(9f), Theme.Warn);
                if (filesOk)
                    foreach (WordSubmit.Output o in data.Files.Files)
                    {
                        // File rows here never offer squeezing, and the limit falls back to the
                        // default when the summary has none.
                        var row = new FileRow(o, new WordSubmit.Plan { LimitBytes = data.LimitBytes > 0 ? data.LimitBytes : WordSubmit.LimitBytes(null) }, false);
                        files.Add(row);
                        content.Controls.Add(row);
                    }
                System.Collections.Generic.List<string> filesList = filesOk ? data.Files.Notes : new System.Collections.Generic.List<string>();
                filesNotes = MakeLabel(filesList.Count > 0 ? "• " + string.Join("\n• ", filesList.ToArray()) : "",
                    AppFonts.Ui(8.5f), filesOk && data.Files.Warnings.Count > 0 ? Theme.Warn : Theme.Muted);
                openFolder = new LinkText("Открыть папку");
                openFolder.AccessibleName = "Открыть папку «Сдача» в Проводнике";
                // Opens the folder of the first file; with no files it does nothing.
                openFolder.Click += (sender, e) =>
                {
                    if (filesOk && data.Files.Files.Count > 0) WordSubmit.OpenFolder(data.Files.Files[0].Path);
                };
                Show(openFolder, filesOk);

                humanHead = Head("Осталось сделать вам");
                foreach (ReadyCheck.Item i in humanList)
                {
                    var row = new HumanRow(owner, i);
                    human.Add(row);
                    content.Controls.Add(row);
                }
                Show(humanHead, leftHuman);

                // Предложение подготовить доклад и презентацию — для работ с защитой.
                bool? offer = data.OfferDefense;
                // Example: with OfferDefense null, a kind that has a defense shows the link and an
                // Unknown kind hides it. The unit count shown is the summary's own or twice the
                // defense estimate.
                bool defense = offer.HasValue ? offer.Value
                    : owner.kind != WorkKind.Unknown && WorkKinds.HasDefense(owner.kind);
                int defenseUnits = data.DefenseUnits > 0 ? data.DefenseUnits
                    : 2 * ReadyCheck.EstimateUnits("defense", data.Characters);
                this.defense = new LinkText("Подготовить доклад и презентацию к защите"
                    + " (≈" + NormControl.Plural(defenseUnits, "ед.", "ед.", "ед.") + ")");
                this.defense.AccessibleName = "Подготовить доклад и презентацию к защите, нейросеть, около "
                    + defenseUnits + " AI-единиц";
                this.defense.Click += (sender, e) => owner.RequestAi("defense");
                Show(this.defense, defense);

                status = MakeLabel("", AppFonts.Ui(8.5f), Theme.Muted);

                // Adds the controls to the scrolled content; their positions come from Relayout.
                var ordered = new Control[] { notDoneHead, notDone, doneHead, done,
                    filesHead, filesProblem, filesNotes, openFolder,
                    humanHead, this.defense };
                foreach (Control c in ordered) content.Controls.Add(c);

                Controls.Add(title);
                Controls.Add(list);
                Controls.Add(status);

                // Колесо над пояснениями прокручивает список.
                list.HookChildWheelEvents(list.Content);
            }

            internal static bool IsFailure(string line) { return !string.IsNullOrEmpty(line) && FailureRe.IsMatch(line); }

            // Упомянут ли раздел уже в строках «Не сделано».
            internal static bool Mentioned(System.Collections.Generic.List<string> lines, ReadyCheck.AiNeed need)
            {
                // Example: an AI need titled "заключение" looks for "заклю", "заключени" or
                // "вывод" in any line, ignoring case. The intro looks only for "введени", and the
                // bibliography for "источник" or "литератур".
                string[] key;
                if (need.Key == "intro") key = new[] { "введени" };
                else if (need.Key == "bibliography") key = new[] { "источник", "литератур" };
                else key = new[] { (need.Title ?? "заключение").Substring(0, Math.Min(5, (need.Title ?? "заключение").Length)), "заключени", "вывод" };
                return lines.Exists(l => Array.Exists(key, k => l.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            internal static string NotDoneLine(ReadyCheck.Report report, ReadyCheck.AiNeed need, string why)
            {
                // The lower-cased item message later decides whether the section is missing or
                // only empty.
                string prose = need.Item != null && need.Item.Message != null ? need.Item.Message.ToLowerInvariant() : "";
                if (need.Key == "bibliography")
                {
                    int needed = need.Count > 0 ? need.Count : report.SourcesNeeded;
                    string message = need.Item != null && !string.IsNullOrEmpty(need.Item.Message) ? need.Item.Message : "";
                    // The message is cut at its first ". ", stripped of trailing dots and
                    // lower-cased at the start, so "Мало источников. Нужно ещё" becomes "мало
                    // источников". The count comes from the need, or from the report when the
                    // need's count is zero.
                    int stop = message.IndexOf(". ", StringComparison.Ordinal);
                    if (stop > 0) message = message.Substring(0, stop);
                    message = message.TrimEnd('.');
                    if (message.Length > 0) message = char.ToLower(message[0]) + message.Substring(1);
                    return "Источники: не подобраны" + (needed > 0 ? " (не хватает " + NormControl.Plural(needed, "источника", "источников", "источников") + ")" : "")
                        + (message.Length > 0 ? " — " + message : "")
                        + ". Почему: " + (why ?? "подбор делает нейросеть, а в этот раз она его не делала");
                }
                string name = need.Title ?? "раздел";
                // The section counts as absent when the message mentions "нет введения", or "нет
                // раздела «" followed by the title; otherwise it is called empty. The title is
                // capitalised for the line.
                bool absent = need.Key == "intro" ? prose.Contains("нет введения") : prose.Contains("нет раздела «" + name);
                string summing = char.ToUpper(name[0]) + name.Substring(1) + ": не сделано — " + (absent ? "раздела нет" : "раздел пустой");
                return summing + ". Почему: " + (why ?? "его пишет нейросеть, а в этот раз она его не писала");
            }

            /// <summary>
            /// Update paints the line at once, as the other screens' status lines do.
            /// </summary>
            internal void SetStatus(string text, Color tone)
            {
                status.Text = text ?? "";
                status.ForeColor = tone;
                Relayout();
                status.Update();
            }

            internal override void Relayout()
            {
                // Returns until status exists, because it is created late in the constructor.
                if (Width <= 0 || Height <= 0 || status == null) return;

                int W = Math.Max(Dpi.Px(120), Width - M * 2);
                // The title sits at the top and the status at the bottom; the list gets the space
                // between, at least 60 px.
                int y = Place(title, M, Dpi.Px(16), W, Dpi.Px(10));
                int statusH = string.IsNullOrEmpty(status.Text) ? 0 : NormControlView.TextHeight(status.Text, status.Font, W);
                status.SetBounds(M, Height - Dpi.Px(16) - statusH, W, statusH);
                int top = statusH > 0 ? status.Top - Dpi.Px(8) : Height - Dpi.Px(12);
                list.SetBounds(0, y, Width, Math.Max(Dpi.Px(60), top - y));

                int listWidth = Math.Max(Dpi.Px(100), list.Width - M * 2);
                int ly = 0;
                ly = Place(notDoneHead, M, ly, listWidth, Dpi.Px(4));
                ly = Place(notDone, M, ly, listWidth, Dpi.Px(14));
                ly = Place(doneHead, M, ly, listWidth, Dpi.Px(4));
                ly = Place(done, M, ly, listWidth, Dpi.Px(14));
                ly = Place(filesHead, M, ly, listWidth, Dpi.Px(6));
                ly = Place(filesProblem, M, ly, listWidth, Dpi.Px(6));
                foreach (FileRow f in files)
                {
                    f.Fit(listWidth);
                    f.Location = new Point(M, ly);
                    ly = f.Bottom + Dpi.Px(6);
                }
                ly = Place(filesNotes, M, ly, listWidth, Dpi.Px(6));
                // The folder link is only as wide as its text, so the clickable area ends where
                // the text ends.
                if (Shown(openFolder)) ly = Place(openFolder, M, ly, Math.Min(listWidth, TextWidth(openFolder.Text, openFolder.Font) + Dpi.Px(6)), Dpi.Px(14));
                else openFolder.SetBounds(M, ly, listWidth, 0);

                if (Shown(humanHead))
                {
                    ly = Place(humanHead, M, ly, listWidth, Dpi.Px(6));
                    foreach (HumanRow h in human)
                    {
                        h.Fit(listWidth);
                        h.Location = new Point(M, ly);
                        ly = h.Bottom + Dpi.Px(6);
                    }
                    ly += Dpi.Px(8);
                }
                else humanHead.SetBounds(M, ly, listWidth, 0);
                // The defense link closes the list, so its gap is zero.
                if (Shown(defense)) Place(defense, M, ly, listWidth, 0);
                else defense.SetBounds(M, ly, listWidth, 0);

                list.SetupScroll();
            }

            internal IList<FileRow> Files { get { return files; } }
            internal IList<HumanRow> HumanRows { get { return human; } }
            internal LinkText OpenFolderLink { get { return openFolder; } }
            internal LinkText DefenseLink { get { return defense; } }
            internal string TitleText { get { return title.Text; } }
            internal Color TitleColor { get { return title.ForeColor; } }
            internal string DoneText { get { return done.Text; } }
            internal string NotDoneText { get { return notDone.Text; } }
            internal string FilesNotesText { get { return filesNotes.Text; } }
            internal string StatusText { get { return status.Text; } }
        }

        // Пункт, который может сделать только человек, со ссылкой «Показать».
        internal sealed class HumanRow : Control
        {
            private readonly SubmitView owner;
            internal readonly ReadyCheck.Item Item;
            internal readonly LinkText ShowLink;

            private Font titleFont, textFont;
            private RectangleF titleBox, textBox;
            /// <summary>
            /// Index of the place shown last; -1 before the first press.
            /// </summary>
            private int shown = -1;

            internal HumanRow(SubmitView owner, ReadyCheck.Item item)
            {
                this.owner = owner;
                Item = item;

                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Panel;
                Font = AppFonts.Ui(9.5f);

                ShowLink = new LinkText("Показать") { BackColor = Theme.Field };
                ShowLink.AccessibleName = "Показать в Word: " + item.Title;
                ShowLink.Click += (sender, e) => ShowNext();
                // A row without places has no link, and Fit then leaves space only for the text.
                ShowLink.Tag = item.Places.Count > 0 ? null : "hidden";
                ShowLink.Visible = item.Places.Count > 0;
                Controls.Add(ShowLink);

                AccessibleRole = AccessibleRole.ListItem;
                AccessibleName = item.Title + ": " + item.Message;
                MakeFonts();
            }

            private void ShowNext()
            {
                if (Item.Places.Count == 0) return;
                shown = (shown + 1) % Item.Places.Count;
                owner.ShowPlace(Item, Item.Places[shown]);
                // Counts places from 1, so the label reads "Показать · 2/3" after the second
                // press; an item with one place keeps "Показать".
                ShowLink.Text = Item.Places.Count > 1 ? "Показать · " + (shown + 1) + "/" + Item.Places.Count : "Показать";
                if (Width > 0) Fit(Width);
            }
            internal void ClickShow() { ShowNext(); }

            private void MakeFonts()
            {
                Font oldTitle = titleFont, oldText = textFont;
                FontFamily f = Font.FontFamily;
                titleFont = new Font(f, Font.Size, f.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular, Font.Unit);
                textFont = new Font(f, Font.Size * 0.9f, FontStyle.Regular, Font.Unit);
                if (oldTitle != null) oldTitle.Dispose();
                if (oldText != null) oldText.Dispose();
            }

            protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); MakeFonts(); }

            internal RectangleF TitleBox { get { return titleBox; } }
            internal RectangleF MessageBox { get { return textBox; } }

            internal void Fit(int width)
            {
                int textLeft = Dpi.Px(26);
                float textWidth = Math.Max((float)Dpi.Px(40), width - textLeft - Dpi.Px(12));
                using (Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    SizeF titleSize = g.MeasureString(Item.Title, titleFont, (int)textWidth);
                    SizeF textSize = g.MeasureString(string.IsNullOrEmpty(Item.Message) ? " " : Item.Message, textFont, (int)textWidth);
                    titleBox = new RectangleF(textLeft, Dpi.Px(9), textWidth, (float)Math.Ceiling(titleSize.Height) + Dpi.Px(2));
                    textBox = new RectangleF(textLeft, titleBox.Bottom + Dpi.Px(2), textWidth, (float)Math.Ceiling(textSize.Height) + Dpi.Px(2));
                }
                int linkTop = (int)Math.Ceiling(textBox.Bottom);
                // Any string tag counts as hidden here, matching the "hidden" marker set in the
                // constructor.
                if (!(ShowLink.Tag is string))
                {
                    int linkW = Math.Min((int)textWidth, Page.TextWidth(ShowLink.Text, ShowLink.Font) + Dpi.Px(6));
                    int linkH = NormControlView.TextHeight(ShowLink.Text, ShowLink.Font, linkW);
                    ShowLink.SetBounds(textLeft, linkTop + Dpi.Px(4), linkW, linkH);
                    linkTop = ShowLink.Bottom;
                }
                Size = new Size(width, linkTop + Dpi.Px(9));
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Theme.Panel);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Draw.FillRounded(g, Theme.Field, ClientRectangle, Theme.RadiusPx);

                float mark = Dpi.PxF(9f);
                RectangleF dot = new RectangleF(Dpi.PxF(10f), titleBox.Top + (titleFont.GetHeight(g) - mark) / 2f, mark, mark);
                // The dot is always filled in the level colour, unlike ItemRow, which draws a ring
                // for pending items.
                using (SolidBrush brush = new SolidBrush(Tone(Item.Level))) g.FillEllipse(brush, dot);

                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush ink = new SolidBrush(Theme.Text)) g.DrawString(Item.Title, titleFont, ink, titleBox);
                using (SolidBrush ink = new SolidBrush(Theme.Text)) g.DrawString(Item.Message ?? "", textFont, ink, textBox);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (titleFont != null) { titleFont.Dispose(); titleFont = null; }
                    if (textFont != null) { textFont.Dispose(); textFont = null; }
                }
                base.Dispose(disposing);
            }
        }

        // Строка готового файла: имя, размер и, при превышении предела,
        // кнопка сжатия.
        internal sealed class FileRow : Control
        {
            internal readonly WordSubmit.Output Output;
            private readonly WordSubmit.Plan plan;
            internal readonly RoundedActionButton SqueezeButton;
            private Font nameFont, metaFont;
            private RectangleF nameBox, metaBox;
            private readonly string meta;

            /// <summary>
            /// Raised with "docx" or "pdf" by the squeeze button; ResultScreen forwards it to the
            /// owner's Squeeze.
            /// </summary>
            internal event Action<string> Squeeze;

            internal FileRow(WordSubmit.Output output, WordSubmit.Plan plan) : this(output, plan, true) { }

            internal FileRow(WordSubmit.Output output, WordSubmit.Plan plan, bool squeeze)
            {
                Output = output;
                this.plan = plan;

                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Panel;
                Font = AppFonts.Ui(9.5f);

                // Example: a compressed DOCX reads "DOCX · size · было X → стало Y, сжато
                // рисунков: 4". A file over the limit adds a second line that names the limit.
                meta = output.Format + " · " + WordSubmit.Size(output.Bytes);
                if (output.Before > 0)
                    meta += " · было " + WordSubmit.Size(output.Before) + " → стало " + WordSubmit.Size(output.Bytes)
                        + (output.ImagesChanged > 0 ? ", сжато рисунков: " + output.ImagesChanged : "");
                if (output.OverLimit)
                    meta += "\nБольше " + WordSubmit.Size(plan.LimitBytes) + " — столько обычно не принимает система загрузки вуза.";

                // Any format other than PDF is treated as the document format for the button
                // caption and the event argument.
                bool docx = output.Format != "PDF";
                SqueezeButton = new RoundedActionButton(false)
                {
                    Text = docx ? "Сжать сильнее" : "PDF поменьше",
                    Font = AppFonts.Ui(8.5f),
                    BackColor = Theme.Field,
                    AccessibleName = docx ? "Сжать рисунки в копии сильнее" : "Сохранить PDF с рисунками для экрана",
                };
                // Shown only when squeezing is allowed and the file is over the limit. Among
                // non-PDF formats only DOCX and DOCM qualify.
                SqueezeButton.Visible = squeeze && output.OverLimit
                    && (docx ? output.Format == "DOCX" || output.Format == "DOCM" : true);
                SqueezeButton.Tag = SqueezeButton.Visible ? null : "hidden";
                SqueezeButton.Click += (sender, e) => { if (Squeeze != null) Squeeze(docx ? "docx" : "pdf"); };
                Controls.Add(SqueezeButton);

                AccessibleRole = AccessibleRole.ListItem;
                AccessibleName = System.IO.Path.GetFileName(output.Path) + ": " + meta;
                MakeFonts();
            }

            private void MakeFonts()
            {
                Font oldName = nameFont, oldMeta = metaFont;
                nameFont = new Font(Font.FontFamily, Font.Size, Font.FontFamily.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular, Font.Unit);
                metaFont = new Font(Font.FontFamily, Font.Size * 0.88f, FontStyle.Regular, Font.Unit);
                if (oldName != null) oldName.Dispose();
                if (oldMeta != null) oldMeta.Dispose();
            }

            protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); MakeFonts(); }
            internal string Meta { get { return meta; } }
            internal RectangleF NameBox { get { return nameBox; } }
            internal RectangleF MetaBox { get { return metaBox; } }
            internal Font NameFont { get { return nameFont; } }
            internal Font MetaFont { get { return metaFont; } }

            /// <summary>
            /// Name and meta are measured wrapped within 12 px of side padding, and the button,
            /// when present, goes 6 px below them.
            /// </summary>
            internal void Fit(int width)
            {
                float pad = Dpi.Px(12);
                float avail = Math.Max((float)Dpi.Px(40), width - pad * 2);
                using (Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    SizeF nameSize = g.MeasureString(System.IO.Path.GetFileName(Output.Path), nameFont, (int)avail);
                    SizeF metaSize = g.MeasureString(meta, metaFont, (int)avail);
                    nameBox = new RectangleF(pad, Dpi.Px(9), avail, (float)Math.Ceiling(nameSize.Height) + Dpi.Px(2));
                    metaBox = new RectangleF(pad, nameBox.Bottom + Dpi.Px(2), avail, (float)Math.Ceiling(metaSize.Height) + Dpi.Px(2));
                }
                int buttonTop = (int)Math.Ceiling(metaBox.Bottom);
                if (!(SqueezeButton.Tag is string))
                {
                    int buttonWidth = Math.Min((int)avail, Page.TextWidth(SqueezeButton.Text, SqueezeButton.Font) + Dpi.Px(22));
                    SqueezeButton.SetBounds((int)pad, buttonTop + Dpi.Px(6), buttonWidth, Dpi.Px(28));
                    buttonTop = SqueezeButton.Bottom;
                }
                Size = new Size(width, buttonTop + Dpi.Px(9));
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Theme.Panel);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Draw.FillRounded(g, Theme.Field, ClientRectangle, Theme.RadiusPx);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush ink = new SolidBrush(Theme.Text)) g.DrawString(System.IO.Path.GetFileName(Output.Path), nameFont, ink, nameBox);
                // Meta text turns to the warning colour for files over the limit.
                using (SolidBrush ink = new SolidBrush(Output.OverLimit ? Theme.Warn : Theme.Muted)) g.DrawString(meta, metaFont, ink, metaBox);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (nameFont != null) { nameFont.Dispose(); nameFont = null; }
                    if (metaFont != null) { metaFont.Dispose(); metaFont = null; }
                }
                base.Dispose(disposing);
            }
        }

        // Итог сдачи: готовые файлы, заметки, «Назад» и «Открыть папку».
        internal sealed class ResultScreen : Page
        {
            private readonly SubmitView owner;
            private readonly WordSubmit.Plan plan;
            private readonly SmoothLabel summary;
            private readonly SmoothLabel details;
            private readonly SmoothLabel notes;
            private readonly SmoothLabel status;
            private readonly GlassScrollPanel list;
            private readonly System.Collections.Generic.List<FileRow> rows;
            private readonly RoundedActionButton back;
            private readonly RoundedActionButton open;
            /// <summary>
            /// Mutable: Merge replaces entries in its file list, and Fill rebuilds the rows from
            /// it.
            /// </summary>
            private WordSubmit.Outcome outcome;

            internal ResultScreen(SubmitView owner, WordSubmit.Outcome outcome, WordSubmit.Plan plan)
            {
                this.owner = owner;
                this.plan = plan;
                this.outcome = outcome;
                rows = new System.Collections.Generic.List<FileRow>();

                summary = MakeLabel("", AppFonts.Accent(12f), Theme.Good);
                details = MakeLabel("", AppFonts.Ui(8.5f), Theme.Muted);
                notes = MakeLabel("", AppFonts.Ui(8.5f), Theme.Muted);
                status = MakeLabel("", AppFonts.Ui(8.5f), Theme.Muted);
                list = new GlassScrollPanel { Ground = Theme.Panel };
                back = new RoundedActionButton(false) { Text = "← Назад", AccessibleName = "Назад к имени и файлам" };
                open = new RoundedActionButton(true) { Text = "Открыть папку", AccessibleName = "Открыть папку «Сдача» в Проводнике" };
                back.Click += (sender, e) => owner.Back();
                // Opens the folder of the first file; an outcome with no files does nothing.
                open.Click += (sender, e) =>
                {
                    if (this.outcome.Files.Count > 0) WordSubmit.OpenFolder(this.outcome.Files[0].Path);
                };

                Controls.Add(summary);
                Controls.Add(details);
                Controls.Add(list);
                Controls.Add(status);
                Controls.Add(back);
                Controls.Add(open);
                list.Content.Controls.Add(notes);

                Fill();
            }

            /// <summary>
            /// Rebuilds every file row from outcome, connecting each row's squeeze request to the
            /// owner with this screen's plan, then recomputes the headline and the notes.
            /// </summary>
            private void Fill()
            {
                foreach (FileRow r in rows) { list.Content.Controls.Remove(r); r.Dispose(); }
                rows.Clear();
                foreach (WordSubmit.Output o in outcome.Files)
                {
                    FileRow row = new FileRow(o, plan);
                    row.Squeeze += (only) => owner.Squeeze(plan, only);
                    rows.Add(row);
                    list.Content.Controls.Add(row);
                    owner.Adopt(row);
                }
                list.HookChildWheelEvents(list.Content);

                // The headline turns to the warning colour when any file is over the limit or the
                // outcome carries warnings.
                bool oversize = outcome.Files.Exists(f => f.OverLimit);
                summary.Text = "Готово: " + NormControl.Plural(outcome.Files.Count, "файл", "файла", "файлов");
                summary.ForeColor = oversize ? Theme.Warn : Theme.Good;
                details.Text = "Папка «Сдача» рядом с документом: " + outcome.Folder;
                notes.Text = outcome.Notes.Count > 0 ? "• " + string.Join("\n• ", outcome.Notes.ToArray()) : "";
                notes.ForeColor = outcome.Warnings.Count > 0 ? Theme.Warn : Theme.Muted;
                if (outcome.Warnings.Count > 0) summary.ForeColor = Theme.Warn;

                Relayout();
            }

            // «Сжать сильнее» и «PDF поменьше» заменяют один файл, остальные остаются.
            internal void Merge(WordSubmit.Outcome fresh)
            {
                // Example: the first DOCX had Before 40 MB and Bytes 30 MB, and a strong retry
                // returns Before 30 MB and Bytes 18 MB. Since 40 > 30, the new entry's Before
                // becomes 40, so the row reads 40 → 18, the size before any compression. A format
                // not yet listed is appended.
                foreach (WordSubmit.Output f in fresh.Files)
                {
                    int i = outcome.Files.FindIndex(x => x.Format == f.Format);
                    if (i < 0)
                    {
                        outcome.Files.Add(f);
                        continue;
                    }
                    if (f.Before == 0 || outcome.Files[i].Before > f.Before)
                        f.Before = Math.Max(outcome.Files[i].Before, outcome.Files[i].Bytes);
                    outcome.Files[i] = f;
                }
                Fill();
                // The status names the first format still over the limit, or confirms that all
                // files fit.
                WordSubmit.Output still = outcome.Files.Find(f => f.OverLimit);
                SetStatus(still == null
                    ? "Теперь все файлы в пределе " + WordSubmit.Size(plan.LimitBytes)
                    : still.Format + " всё ещё больше " + WordSubmit.Size(plan.LimitBytes)
                        + ": рисунков слишком много. Можно сдать частями или спросить преподавателя.",
                    still == null ? Theme.Good : Theme.Warn);
            }

            internal void SetStatus(string text, Color tone)
            {
                status.Text = text ?? "";
                status.ForeColor = tone;
                Relayout();
                status.Update();
            }

            internal override void Relayout()
            {
                if (Width <= 0 || Height <= 0 || open == null) return;
                int W = Math.Max(Dpi.Px(120), Width - M * 2);

                int y = Dpi.Px(16);
                y = Place(summary, M, y, W, Dpi.Px(4));
                y = Place(details, M, y, W, Dpi.Px(10));
                int buttonTop = PlaceButtons(M, Height - Dpi.Px(18), W, back, open);
                int statusH = string.IsNullOrEmpty(status.Text) ? 0 : NormControlView.TextHeight(status.Text, status.Font, W);
                status.SetBounds(M, buttonTop - Dpi.Px(8) - statusH, W, statusH);
                int listBottom = (statusH > 0 ? status.Top : buttonTop) - Dpi.Px(8);
                list.SetBounds(0, y, Width, Math.Max(Dpi.Px(40), listBottom - y));

                int w = Math.Max(Dpi.Px(100), list.Width - M * 2);
                int ly = 0;
                foreach (FileRow row in rows)
                {
                    row.Fit(w);
                    row.Location = new Point(M, ly);
                    ly = row.Bottom + Dpi.Px(6);
                }
                // The notes follow the last file row inside the scrolling list.
                Place(notes, M, ly + Dpi.Px(4), w, 0);

                list.SetupScroll();
            }

            internal IList<FileRow> Rows { get { return rows; } }
            internal WordSubmit.Outcome Outcome { get { return outcome; } }
            internal string SummaryText { get { return summary.Text; } }
            internal string NotesText { get { return notes.Text; } }
            internal RoundedActionButton OpenButton { get { return open; } }
        }
    }
}
