/*
 * Drives the assignment workflow through AssignmentManager's static state: the constructor gives
 * each test a fresh folder and storage path, and Dispose shuts the manager down, restores the real
 * check request and closes any assignment or hint window. Window tests start a WinForms timer
 * before calling OpenPlan, so the timer's ticks run while OpenPlan waits on its window; the ticks
 * drop a file on the window by reflection and then hand the finished window to a callback. Other
 * tests call Start, Move, CheckLast and ObserveCapture directly, then read Progress, Status,
 * LastCheck and the hint window's texts. Tests that reach the server call Link first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ServerStandIn;
using WindowCapture.App;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// Work by assignment as the tray's «Работа по заданию…» starts it (AssignmentManager.OpenPlan): the file
    /// dropped on the window, the plan from the server stand-in, the history on disk, the hint window and the
    /// step check by snapshot; and one self-check run. In the settings collection, since the licence is shared
    /// and the answers come back through UiThread.Post, which must find no window of another test open.
    /// </summary>
    [Collection("settings")]
    public class AssignmentTests : IDisposable
    {
        /// <summary>
        /// Private instance members; used to read the windows' private controls and flags and to
        /// call the protected OnDragDrop.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// The first test expects the first line as plan.Title and the three numbered lines as step
        /// titles, without their number and final full stop.
        /// </summary>
        static readonly string[] Task =
        {
            "Лабораторная работа № 3. Работа с таблицами",
            "1. Откройте окно редактора таблиц и создайте таблицу клиентов.",
            "2. Заполните таблицу данными о пяти клиентах.",
            "3. Сделайте снимок экрана с результатом запроса.",
        };
        /// <summary>
        /// The folder is unique per test instance. "N" formats the GUID as 32 hex digits without
        /// hyphens, so the name is safe for a path.
        /// </summary>
        readonly string dir = Path.Combine(TestEnvironment.Root, "assignment-" + Guid.NewGuid().ToString("N"));

        public AssignmentTests()
        {
            StandIn.Reset();
            Settings.Locked = false;
            Directory.CreateDirectory(dir);
            // Each test keeps its assignment and history in its own folder and starts with none in memory.
            AssignmentManager.StoragePath = Path.Combine(dir, "assignment.json");
            AssignmentManager.ProbeState(null, null, null, out _, out _, out _);
        }

        public void Dispose()
        {
            // Shutdown runs before the windows are closed; the check request is restored because
            // one test replaces it with a fake that only queues callbacks.
            AssignmentManager.Shutdown();
            AssignmentManager.CheckRequest = AiService.CheckAssignmentAsync;
            // ToArray copies the matches first, since closing a form removes it from
            // Application.OpenForms while it is being enumerated.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f is AssignmentForm || f is AssignmentHintForm).ToArray()) { f.Close(); f.Dispose(); }
        }

        static void Link()
        {
            ServerBackend.Result start = ServerBackend.LinkStart();
            Assert.True(start.Ok, start.Message);
            StandInServer.SetPaid(true);
            Assert.Equal("approved", ServerBackend.LinkPoll(start.LinkDeviceCode).LinkState);
        }

        /// <summary>
        /// GetField returns null for a wrong name, so a renamed field surfaces here as a
        /// NullReferenceException.
        /// </summary>
        static object Field(object target, string name) => target.GetType().GetField(name, Hidden).GetValue(target);

        /// <summary>
        /// Server answers arrive as posted UI messages, so the test thread must pump its own queue.
        /// It polls every 10 ms for at most 20 s and then fails with "timed out".
        /// </summary>
        static void PumpUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done(), "timed out");
        }

        /// <summary>
        /// A 320×200 white image, with a navy rectangle unless blank is set. The blank one is the
        /// single-colour snapshot that the auto-check test expects to be rejected.
        /// </summary>
        static Bitmap Shot(bool blank = false)
        {
            var b = new Bitmap(320, 200);
            using (Graphics g = Graphics.FromImage(b)) { g.Clear(Color.White); if (!blank) g.FillRectangle(Brushes.Navy, 20, 20, 120, 60); }
            return b;
        }

        /// <summary>
        /// Returns null when no hint window is visible; SingleOrDefault throws if two are visible.
        /// </summary>
        static AssignmentHintForm Hint() => Application.OpenForms.OfType<AssignmentHintForm>().SingleOrDefault(f => f.Visible);

        static string[] Texts(Control c) => c.Controls.Cast<Control>().Select(x => x.Text).ToArray();

        /// <summary>
        /// Single throws when no button or several buttons carry the caption, so a failure here
        /// points to a changed caption.
        /// </summary>
        static Button Find(Form form, string text) => form.Controls.OfType<Button>().Single(b => b.Text == text);

        /// <summary>
        /// Opens the assignment window as the tray does, drops <paramref name="file"/> on it and, once the analysis is
        /// over, hands the window to <paramref name="then"/>; the window is closed after 20 s at most.
        /// </summary>
        static AssignmentPlan OpenAndDrop(string file, Action<AssignmentForm> then)
        {
            // The flags make each phase run once: the first tick that sees a visible window drops
            // the file, and a later tick hands the window over once "analyzing" is false.
            bool dropped = false, handed = false;
            Exception error = null;
            var clock = Stopwatch.StartNew();
            AssignmentPlan plan;
            using (var script = new System.Windows.Forms.Timer { Interval = 50 })
            {
                script.Tick += delegate
                {
                    // Until OpenPlan has shown its window, ticks do nothing.
                    AssignmentForm form = Application.OpenForms.OfType<AssignmentForm>().FirstOrDefault(f => f.Visible);
                    if (form == null) return;
                    try
                    {
                        // The 20 s cap closes the window, so OpenPlan returns and a stuck analysis
                        // cannot hang the test run.
                        if (clock.ElapsedMilliseconds > 20000) form.Close();
                        else if (!dropped)
                        {
                            dropped = true;
                            var data = new DataObject(DataFormats.FileDrop, new[] { file });
                            // Calls the protected Control.OnDragDrop on the window's private
                            // "drop" control, with the path in FileDrop format, as a real drop
                            // from Explorer would.
                            typeof(Control).GetMethod("OnDragDrop", Hidden).Invoke(Field(form, "drop"),
                                new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                        }
                        else if (!handed && !(bool)Field(form, "analyzing")) { handed = true; then(form); }
                    }
                    catch (Exception ex) { error = ex; form.Close(); }
                };
                script.Start();
                // OpenPlan returns only after its window closes, which is why the timer is already
                // running.
                plan = AssignmentManager.OpenPlan();
            }
            // An exception raised inside a tick is carried out here and rethrown on the test
            // thread once OpenPlan has returned.
            if (error != null) throw error;
            return plan;
        }

        [Fact]
        public void DocxIsPlannedByTheServerKeptInHistoryShownInTheHintAndACheckedStepMovesOn()
        {
            Link();
            string docx = TestDocs.MakeDocx(Path.Combine(dir, "Задание.docx"), Task);
            // Once the analysis ends, the callback presses the window's simpleStart button;
            // OpenPlan's result is then checked.
            AssignmentPlan plan = OpenAndDrop(docx, form => ((Button)Field(form, "simpleStart")).PerformClick());

            Assert.NotNull(plan);
            Assert.Equal(Task[0], plan.Title);
            // Each step title is its task line without the number and the final full stop.
            Assert.Equal(new[] { "Откройте окно редактора таблиц и создайте таблицу клиентов", "Заполните таблицу данными о пяти клиентах",
                "Сделайте снимок экрана с результатом запроса" }, plan.Steps.Select(s => s.Title));
            Assert.True(AssignmentManager.Active);
            Assert.Equal(0, AssignmentManager.Progress.Current);
            // Kept: the current assignment and its copy in the history folder.
            Assert.Equal(plan.Title, AssignmentStore.Read(AssignmentManager.StoragePath).Plan.Title);
            // Besides the current file, a copy goes to the "assignments" folder next to it;
            // exactly one exists after a single start.
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "assignments"), "*.json"));
            Assert.Single(AssignmentManager.History());

            AssignmentHintForm hint = Hint();
            Assert.NotNull(hint);
            Assert.Contains(Texts(hint), t => t == "Этап 1 из 3: " + plan.Steps[0].Title);
            Button check = Find(hint, "Проверить");
            Assert.False(check.Enabled);   // nothing to check before a snapshot

            // The editor hands its snapshot over; the check is asked for and answered, the step waits for «Готово».
            using (Bitmap shot = Shot()) AssignmentManager.CommitCapture(shot, AssignmentManager.CaptureContext);
            Assert.True(check.Enabled);
            check.PerformClick();
            // The check is answered asynchronously; the loop waits until the manager is idle and
            // holds a result.
            PumpUntil(() => !AssignmentManager.Busy && AssignmentManager.LastCheck != null);
            Assert.Equal("complete", AssignmentManager.LastCheck.Status);
            Assert.Contains("засчитан", AssignmentManager.Status);
            // Even a "complete" answer does not advance; the step index stays 0.
            Assert.Equal(0, AssignmentManager.Progress.Current);

            Find(hint, "Готово").PerformClick();
            // «Готово» advances to index 1, clears the last check and saves the marks shown below.
            Assert.Equal(1, AssignmentManager.Progress.Current);
            Assert.Contains(Texts(hint), t => t == "Этап 2 из 3: " + plan.Steps[1].Title);
            Assert.Null(AssignmentManager.LastCheck);
            AssignmentProgress saved = AssignmentStore.Read(AssignmentManager.StoragePath);
            Assert.Equal(1, saved.Current);
            Assert.Equal(new[] { "done", "pending", "pending" }, saved.Marks);
        }

        [Fact]
        public void HintAsksForASnapshotOnlyForAStepThatNeedsOne()
        {
            Link();
            var step = new AssignmentStep { Title = "Сохраните отчёт", Instruction = "Сохраните отчёт в файл report.txt.", Evidence = "Файл report.txt в папке работы", Source = "Пункт 1 задания" };
            // The step lacks ScreenshotRequired, so its Evidence is shown as it is.
            AssignmentManager.Start(new AssignmentPlan { Title = "Лабораторная работа № 4", Warnings = new List<string>(), Steps = new List<AssignmentStep> { step } });
            Assert.Contains("Файл report.txt в папке работы", Texts(Hint()));
            step.ScreenshotRequired = true;
            AssignmentManager.Start(new AssignmentPlan { Title = "Лабораторная работа № 5", Warnings = new List<string>(), Steps = new List<AssignmentStep> { step } });
            // The same step object with ScreenshotRequired set gets the "Нужен снимок: " prefix.
            Assert.Contains("Нужен снимок: Файл report.txt в папке работы", Texts(Hint()));
        }

        [Fact]
        public void WithoutASubscriptionTheWindowSaysWhyAndNothingStarts()
        {
            LicenseInfo.Instance.Clear();
            string docx = TestDocs.MakeDocx(Path.Combine(dir, "Задание.docx"), Task);
            string said = null;
            // The callback reads the window's status label and closes the window, so OpenPlan
            // returns null.
            AssignmentPlan plan = OpenAndDrop(docx, form => { said = ((Label)Field(form, "status")).Text; form.Close(); });
            Assert.Null(plan);
            Assert.Equal("Для разбора задания войдите в подписку.", said);
            Assert.Null(AssignmentManager.Progress);
            Assert.Null(Hint());
        }

        /// <summary>
        /// The first and third steps need a snapshot and the second is a self-check. A fresh copy
        /// per call lets Start be given "the same" plan again.
        /// </summary>
        static AssignmentPlan Plan() => new AssignmentPlan
        {
            Title = "Лабораторная работа № 3. Работа с таблицами",
            Steps = new List<AssignmentStep>
            {
                new AssignmentStep { Title = "Таблица", Instruction = "Создайте таблицу.", Evidence = "На снимке видна таблица клиентов", Source = "Пункт 1", ScreenshotRequired = true },
                new AssignmentStep { Title = "Данные", Instruction = "Заполните таблицу.", Evidence = "Самопроверка: таблица заполнена", Source = "Пункт 2" },
                new AssignmentStep { Title = "Запрос", Instruction = "Выполните запрос.", Evidence = "На снимке виден результат запроса", Source = "Пункт 3", ScreenshotRequired = true },
            },
        };

        [Fact]
        public void SavedProgressContinuesTheSamePlanAndClosingTheHintPauses()
        {
            AssignmentManager.Start(Plan());
            // Moving to index 2 with "skipped" marks step 0, as the marks below show.
            AssignmentManager.Move(2, "skipped");
            AssignmentManager.Move(0, "bad");   // only «done» or «skipped» may mark a step
            // The "bad" move was ignored.
            Assert.Equal(2, AssignmentManager.Progress.Current);

            Hint().Close();
            // Closing the hint pauses the run; it does not end it.
            Assert.True(AssignmentManager.Paused);
            Assert.False(AssignmentManager.Active);

            // Started again after a restart of the program: the saved run goes on where it stopped.
            AssignmentManager.ProbeState(null, null, null, out _, out _, out _);
            AssignmentManager.Start(Plan());
            Assert.Equal(2, AssignmentManager.Progress.Current);
            Assert.Equal(new[] { "skipped", "pending", "pending" }, AssignmentManager.Progress.Marks);
            // Resuming adds no second copy to the history.
            Assert.Single(AssignmentManager.History());
            Assert.NotNull(Hint());

            // The document of work № 3 on tables takes this plan; another number does not.
            string why;
            Assert.NotNull(AssignmentManager.PlanFor("3", "работа с таблицами", out why));
            // Work number "4" does not match this plan; the reason comes back in why.
            Assert.Null(AssignmentManager.PlanFor("4", "", out why));
            Assert.Contains("от другой работы", why);

            // An index past the last step ends the run, and the hint shows that all steps are
            // passed.
            AssignmentManager.Move(99, "done");
            Assert.False(AssignmentManager.Active);
            Assert.Contains("Все этапы пройдены", Texts(Hint()));
            // Restart, unlike Start, begins again at step 0 with every mark "pending".
            AssignmentManager.Restart(Plan());
            Assert.Equal(0, AssignmentManager.Progress.Current);
            Assert.All(AssignmentManager.Progress.Marks, m => Assert.Equal("pending", m));
        }

        [Fact]
        public void CheckAnswersCountOnlyForTheirStepAndManualStepsAreNotSent()
        {
            AssignmentManager.Start(Plan());
            AssignmentManager.CheckLast();
            Assert.Equal("Сначала сделайте снимок для текущего этапа.", AssignmentManager.Status);

            // An answer that comes after the step changed is dropped.
            var pending = new List<Action<AiService.AiResult>>();
            // The fake queues the completion callback, so the test can answer later, after the
            // step has changed.
            AssignmentManager.CheckRequest = (image, step, done, takeover) => pending.Add(done);
            using (Bitmap shot = Shot()) AssignmentManager.ObserveCapture(shot);
            AssignmentManager.CheckLast();
            Assert.True(AssignmentManager.Busy);
            // Moving to the second step with no mark, while a check is still pending.
            AssignmentManager.Move(1);
            AssignmentManager.CheckLast();   // the second step is checked by the student, not sent
            Assert.Contains("вручную", AssignmentManager.Status);
            // The late answer for step 0 ends the busy state but is not kept as LastCheck.
            pending.Single()(new AiService.AiResult { Ok = true, StepCheck = new AssignmentCheck { Status = "complete", Message = "Засчитано.", Suggestion = "" } });
            Assert.False(AssignmentManager.Busy);
            Assert.Null(AssignmentManager.LastCheck);
            // Only the first check reached the request; the manual step sent none.
            Assert.Single(pending);

            // With «Проверять снимок сразу» a blank snapshot goes to the server at once and is not counted.
            Link();
            AssignmentManager.CheckRequest = AiService.CheckAssignmentAsync;
            // The third step needs a snapshot, so auto-check applies to it.
            AssignmentManager.Move(2, "done");
            AssignmentManager.SetAutoCheck(true);
            using (Bitmap blank = Shot(blank: true)) AssignmentManager.ObserveCapture(blank);
            PumpUntil(() => !AssignmentManager.Busy && AssignmentManager.LastCheck != null);
            Assert.Equal("incomplete", AssignmentManager.LastCheck.Status);
            Assert.Contains("однотонный", AssignmentManager.Status);
            // An "incomplete" answer leaves the step where it was.
            Assert.Equal(2, AssignmentManager.Progress.Current);
        }

        [Fact]
        public void JourneySelfCheckReportsEveryStepPassed()
        {
            // The self-check writes its report into WINDOWCAPTURE_DIAG_DIR. The globals it changes
            // are saved here and restored in finally.
            string outDir = Path.Combine(dir, "diag");
            int exitCode = Environment.ExitCode;
            string wordLog = WordIntegration.LogPath, serverLog = ServerBackend.LogPath;
            bool verbose = PerformanceLogger.Verbose;
            Environment.SetEnvironmentVariable("WINDOWCAPTURE_DIAG_DIR", outDir);
            try
            {
                Diagnostics.Run("journey");
                Assert.Equal(0, Environment.ExitCode);
                string[] report = File.ReadAllLines(Path.Combine(outDir, "journey-result.txt"));
                Assert.DoesNotContain(report, l => l.StartsWith("FAIL"));
                // At least 30 PASS lines are required, and the whole report is attached as the
                // failure message.
                Assert.True(report.Count(l => l.StartsWith("PASS: ")) >= 30, string.Join("\n", report));
                Assert.Contains(report, l => l == "PASS: Undo восстановил crop");
                // The last RESULT line must show FAIL=0 in exactly this format.
                Assert.Matches(@"^RESULT: PASS; PASS=\d+; FAIL=0$", report.Last(l => l.StartsWith("RESULT")));
                Assert.True(File.Exists(Path.Combine(outDir, "journey-03-cropped.png")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINDOWCAPTURE_DIAG_DIR", null);
                Environment.ExitCode = exitCode;
                WordIntegration.LogPath = wordLog;
                ServerBackend.LogPath = serverLog;
                PerformanceLogger.Verbose = verbose;
                Settings.Locked = false;
                Settings.ResetDefaults();
            }
        }
    }
}
