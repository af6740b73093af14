/*
 * Records screen frames while the application's windows open, then checks that each window stops
 * changing once it has appeared. Run takes the text after the first colon of the stage string and
 * either starts one dedicated scenario (update card, announce card, main menu, scripted or live
 * Word side panel) or records the generic targets. For each generic target Record opens the window
 * twice: a first pass with reveal turned off only learns where it lands, and a second pass runs
 * while a background thread grabs screen frames around that place. Analyze and Difference compare
 * frames with the final one, log PASS/FAIL lines, set the exit code to 1 on failure and save
 * sheets and single frames to Diagnostics.OutDir. Static fields carry the hint's saved state, the
 * editor backdrop and the panel failure count between paired calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.Native;
using WindowCapture.UI;
using UpdateInfo = WindowCapture.App.Updater.Info;

namespace WindowCapture.App
{
    /// <summary>
    /// Записывает кадрами появление окон, открытых так же, как в работе, и
    /// проверяет, что после появления окно больше не меняется. Отдельные
    /// сценарии снимают карточку обновления, главное меню и боковую панель Word.
    /// </summary>
    internal static class OpenRecorder
    {
        /// <summary>
        /// Caps the frame list of the Record, update-card and menu shooters; the Word panel
        /// scenario uses its own cap of 700 because it stores half-size frames.
        /// </summary>
        const int MaxFrames = 170;

        public static void Run(string stage)
        {
            // The scenario name is everything after the first colon, so "x:editor" gives "editor".
            // With no colon, only is null and every generic target below is recorded; a name that
            // matches nothing records nothing.
            string only = stage.Contains(":") ? stage.Substring(stage.IndexOf(':') + 1) : null;
            if (only == "update")
            {
                RecordUpdateCard(0);
                return;
            }
            if (only == "update-note")
            {
                RecordUpdateCard(1);
                return;
            }
            if (only == "update-fail")
            {
                RecordUpdateCard(2);
                return;
            }
            if (only == "update-announce")
            {
                RecordAnnounce();
                return;
            }
            if (only == "wordpanel")
            {
                RecordWordPanel();
                return;
            }
            if (only == "wordpanel-e2e")
            {
                PanelActions();
                return;
            }
            if (only == "wordpanel-attach")
            {
                PanelAttach();
                return;
            }
            if (only == "menu")
            {
                RecordMenu();
                return;
            }
            // Each target says how to build its window, whether it is shown modally, how long it
            // stays open after Shown (HoldMs, default 1400) and which hooks run around the
            // recording. The hint gets prepared state from ProbeHint and gets the old state back
            // in RestoreHint; the editor flies in through CaptureArrival over a desktop snapshot
            // that ReleaseDesk frees afterwards.
            List<Target> targets = new List<Target>
            {
                new Target   { Name = "settings", Make = () => new SettingsDialog(), Modal = true },
                new Target   { Name = "subscription", Make = () => new SubscriptionForm(), Modal = true, HoldMs = 3000 },
                new Target   { Name = "assignment", Make = () => new AssignmentForm(null), Modal = true },
                new Target   { Name = "hint", Make = () => { AssignmentHintForm f = new AssignmentHintForm(); f.Render(); return f; },
                               Modal = false, Before = ProbeHint, After = RestoreHint },
                new Target   { Name = "editor", Make = MakeEditor,
                               Present = f => CaptureArrival.Open((EditorForm)f, editorRegion),
                               Modal = false, HoldMs = 1700, After = ReleaseDesk },
            };
            foreach (Target t in targets)
            {
                // With a named scenario, every target except the matching one is skipped.
                if (only != null && only != t.Name) continue;
                try
                {
                    // Before runs inside the try, so a throwing hook is logged and the target is
                    // not recorded, while After still runs in finally.
                    if (t.Before != null) t.Before();
                    Record(t);
                }
                catch (Exception e)
                {
                    PerformanceLogger.Error("запись окон", t.Name, e);
                }
                finally
                {
                    if (t.After != null)
                    {
                        // After has its own try so a failing restore is logged and the loop goes
                        // on with the next target. Pump(600) then lets the closed window's
                        // messages drain before the next window opens.
                        try { t.After(); } catch (Exception e) { PerformanceLogger.Error("запись окон", t.Name, e); }
                    }
                    Pump(600);
                }
            }
        }

        /// <summary>Подсказке дают готовый план без обращения к Word и сети:
        /// записывают её появление, а не выполнение.</summary>
        static void ProbeHint()
        {
            // A fixed five-step plan with no network or document behind it, so the hint can show
            // content at once and the recording measures its appearance only.
            AssignmentPlan plan = new AssignmentPlan { Title = "Настройка сети в лаборатории", Steps = new List<AssignmentStep>(), Warnings = new List<string>() };
            for (int i = 1; i <= 5; i++) plan.Steps.Add(new AssignmentStep
            {
                Title = "Этап " + i,
                Instruction = "Откройте свойства адаптера и задайте адрес 192.168.1." + (10 + i) + " с маской 255.255.255.0, затем проверьте связь командой ping.",
                Evidence = "Окно свойств адаптера с заданным адресом", ScreenshotRequired = true
            });
            // Marks gets one "pending" entry per step, so it matches the five steps one to one.
            AssignmentProgress progress = new AssignmentProgress { Plan = plan, Current = 1, Marks = plan.Steps.ConvertAll(s => "pending"), AutoCheck = true };
            // The out values go into the static fields and are passed back to ProbeState in
            // RestoreHint, whose own out values are thrown away. The pair therefore puts the
            // prepared state in before recording and puts the earlier state back afterwards.
            AssignmentManager.ProbeState(progress, "Сделайте снимок результата.", null, out oldProgress, out oldStatus, out oldCheck);
        }

        static void RestoreHint()
        {
            AssignmentProgress progress;
            string status;
            AssignmentCheck check;
            AssignmentManager.ProbeState(oldProgress, oldStatus, oldCheck, out progress, out status, out check);
        }

        /// <summary>
        /// Filled only by ProbeHint and read only by RestoreHint; they mean nothing before
        /// ProbeHint has run.
        /// </summary>
        static AssignmentProgress oldProgress;
        static string oldStatus;
        static AssignmentCheck oldCheck;

        /// <summary>
        /// Полотно под редактор снимается с экрана один раз и служит обоим
        /// прогонам; ReleaseDesk освобождает его после записи.
        /// </summary>
        static Bitmap editorDesk;
        /// <summary>
        /// The part of editorDesk given to the editor as its shot outline and to
        /// CaptureArrival.Open as the target region; it is set together with editorDesk and stays
        /// valid while editorDesk is not null.
        /// </summary>
        static Rectangle editorRegion;

        static Form MakeEditor()
        {
            // Record calls Make in both passes, so the screen is captured only on the first call
            // and both passes see the same backdrop. ReleaseDesk clears the field so a later run
            // captures afresh.
            if (editorDesk == null)
            {
                Rectangle desk = ScreenGeometry.BeginCapture();
                editorDesk = new Bitmap(desk.Width, desk.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(editorDesk)) g.CopyFromScreen(desk.Location, Point.Empty, desk.Size);
                // The region starts a twelfth into the desk and takes two thirds of each side,
                // capped at 1200×800. Example on a 1920×1080 desk: x = 160, y = 90, width =
                // min(1200, 1280) = 1200, height = min(800, 720) = 720.
                editorRegion = new Rectangle(desk.Width / 12, desk.Height / 12, Math.Min(1200, desk.Width * 2 / 3), Math.Min(800, desk.Height * 2 / 3));
            }
            using (GraphicsPath shot = new GraphicsPath())
            {
                shot.AddRectangle(editorRegion);
                // Each editor gets its own clone, so the cached editorDesk stays whole for the
                // second pass and for ReleaseDesk to dispose.
                return new EditorForm((Bitmap)editorDesk.Clone(), shot);
            }
        }

        static void ReleaseDesk()
        {
            if (editorDesk != null) { editorDesk.Dispose(); editorDesk = null; }
        }

        static void Record(Target t)
        {
            // Первый прогон идёт без раскрытия: он только узнаёт, где встанет окно.
            bool revealWas = WindowReveal.Enabled;
            // The first pass only measures placement, so the reveal effect is off. The finally
            // puts the earlier setting back even if opening throws.
            WindowReveal.Enabled = false;
            Rectangle place;
            // The first pass holds the window open 1400 ms after Shown for Present targets, giving
            // the flight time to end, and 300 ms for the others.
            try { place = Open(t, null, null, t.Present != null ? 1400 : 300); } finally { WindowReveal.Enabled = revealWas; }
            // Open sets bounds only in the close timer, so a window that never reached Shown
            // returns Rectangle.Empty and is skipped. Windows smaller than 8 pixels on a side are
            // skipped too.
            if (place.Width < 8 || place.Height < 8)
            {
                PerformanceLogger.Event("запись окон", "{0}: окно не показалось, записывать нечего", t.Name);
                return;
            }
            Pump(500);
            // The watched area is the window plus 20 logical pixels on each side, clipped to the
            // virtual screen so CopyFromScreen stays on screen. Example at 100% scale: place
            // 100,100 400×300 gives 80,80 440×340.
            Rectangle watch = Rectangle.Inflate(place, Dpi.Px(20), Dpi.Px(20));
            watch.Intersect(SystemInformation.VirtualScreen);

            List<Bitmap> frames = new List<Bitmap>();
            List<double> times = new List<double>();
            bool stop = false;
            Stopwatch clock = Stopwatch.StartNew();
            // Grabs frames as fast as CopyFromScreen allows, with no pause, stamping each with the
            // recording clock. It ends on the stop flag or after MaxFrames frames. The lock adds a
            // frame and its time together, so the two lists keep the same indices.
            Thread shooter = new Thread(delegate ()
            {
                try
                {
                    while (!stop && frames.Count < MaxFrames)
                    {
                        Bitmap frame = new Bitmap(watch.Width, watch.Height, PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(frame)) g.CopyFromScreen(watch.Location, Point.Empty, watch.Size);
                        double at = clock.Elapsed.TotalMilliseconds;
                        lock (frames) { frames.Add(frame); times.Add(at); }
                    }
                }
                catch (Exception e) { PerformanceLogger.Error("запись окон", "кадр", e); }
            });
            // A background thread cannot keep the process alive if the Join below times out.
            shooter.IsBackground = true;
            Marks marks = new Marks();
            Bitmap shot = null;
            // Only the first wave snapshot is kept, with its time; any later one is disposed here,
            // so Record owns exactly one shot bitmap. Revealed keeps only the first moment the
            // window became opaque.
            WindowReveal.ShotTaken = delegate (Form f, Bitmap b) { if (shot == null) { shot = b; marks.Shot = clock.Elapsed.TotalMilliseconds; } else b.Dispose(); };
            WindowReveal.Revealed = delegate (Form f) { if (marks.Opaque < 0) marks.Opaque = clock.Elapsed.TotalMilliseconds; };
            if (t.Present != null)
            {
                // Окно прилетает через CaptureArrival: снимком волны служит последний
                // кадр полёта, вырезанный по месту окна.
                CaptureArrival.LastFrameTaken = delegate (Bitmap frame, Rectangle stage)
                {
                    try
                    {
                        if (shot != null) return;
                        // The flight frame covers the whole stage, so the window's screen place is
                        // turned into stage-local coordinates. SourceCopy copies the frame's alpha
                        // as is instead of blending it onto the new transparent bitmap. The frame
                        // is disposed in finally whether or not it was used.
                        Rectangle area = new Rectangle(place.X - stage.X, place.Y - stage.Y, place.Width, place.Height);
                        Bitmap copy = new Bitmap(place.Width, place.Height, PixelFormat.Format32bppPArgb);
                        using (Graphics g = Graphics.FromImage(copy))
                        {
                            g.CompositingMode = CompositingMode.SourceCopy;
                            g.DrawImage(frame, new Rectangle(0, 0, place.Width, place.Height), area, GraphicsUnit.Pixel);
                        }
                        shot = copy; marks.Shot = clock.Elapsed.TotalMilliseconds;
                    }
                    catch (Exception e) { PerformanceLogger.Error("запись окон", "последний кадр полёта", e); }
                    finally { frame.Dispose(); }
                };
                // For flown-in windows, opacity is reported by CaptureArrival, not WindowReveal;
                // the first report wins, as above.
                CaptureArrival.Revealed = delegate { if (marks.Opaque < 0) marks.Opaque = clock.Elapsed.TotalMilliseconds; };
            }
            Rectangle placeNow;
            try
            {
                // The shooter starts 200 ms before the window, so the first frames show the screen
                // without it; Analyze uses frame 0 as the background under the wave snapshot.
                // Another 200 ms after closing keeps the close on record.
                shooter.Start();
                Pump(200);
                placeNow = Open(t, marks, clock, t.HoldMs);
                Pump(200);
            }
            finally
            {
                // The thread is stopped and joined, up to 4 s, before frames are read. The hooks
                // are cleared so windows shown later cannot write into this run's locals.
                stop = true;
                shooter.Join(4000);
                WindowReveal.ShotTaken = null;
                WindowReveal.Revealed = null;
                CaptureArrival.LastFrameTaken = null;
                CaptureArrival.Revealed = null;
            }
            try
            {
                // If the second pass lands elsewhere, watch and place from the first pass no
                // longer frame the window. This is logged, but the analysis still runs.
                if (placeNow != place) PerformanceLogger.Event("запись окон", "{0}: окно встало иначе, чем в первом прогоне: {1} против {2}", t.Name, placeNow, place);
                Analyze(t.Name, watch, place, frames, times, marks, shot);
            }
            finally
            {
                // Frames and the shot are disposed here even if Analyze throws.
                foreach (Bitmap frame in frames) frame.Dispose();
                if (shot != null) shot.Dispose();
            }
        }

        /// <summary>Открывает одно окно так, как его открывают рабочие пути, и закрывает
        /// через holdMs после Shown.</summary>
        static Rectangle Open(Target t, Marks marks, Stopwatch clock, int holdMs)
        {
            // Stays Empty unless the close timer fires, which needs Shown first.
            Rectangle bounds = Rectangle.Empty;
            bool closed = false;
            Form form = t.Make();
            // The timer waits at least 50 ms whatever holdMs is. In the measuring pass marks and
            // clock are null and no times are noted.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = Math.Max(50, holdMs) };
            closer.Tick += delegate
            {
                // Stopping first makes the tick act once. Bounds are read right before Close,
                // while the window is still in place.
                closer.Stop();
                bounds = form.Bounds;
                if (marks != null) marks.CloseAt = clock.Elapsed.TotalMilliseconds;
                try { form.Close(); }
                catch (Exception e) { PerformanceLogger.Error("запись окон", "закрытие", e); }
            };
            form.Shown += delegate
            {
                // Only the first Shown is timed. The hold is counted from Shown, not from the show
                // call, so slow construction does not cut the visible time.
                if (marks != null && marks.Shown < 0) marks.Shown = clock.Elapsed.TotalMilliseconds;
                closer.Start();
            };
            form.FormClosed += delegate { closed = true; };
            try
            {
                if (marks != null) marks.ShowCall = clock.Elapsed.TotalMilliseconds;
                // For modal targets Open relies on Dialogs.Show returning after the timer has
                // closed the form; non-modal ones are waited on in the loop below.
                if (t.Modal) Dialogs.Show(form, null);
                else
                {
                    if (t.Present != null) t.Present(form);
                    else form.Show();
                    // Немодальное окно ждут здесь, пока его не закроет таймер.
                    Stopwatch watch = Stopwatch.StartNew();
                    // The wait is capped at holdMs plus 3 s: for the default 1400 ms that is 4400
                    // ms. If Shown never fires, the timer never starts and the loop gives up at
                    // the cap, returning Empty bounds.
                    while (!closed && watch.ElapsedMilliseconds < holdMs + 3000)
                    {
                        Application.DoEvents();
                        Thread.Sleep(5);
                    }
                }
            }
            finally
            {
                closer.Dispose();
                // Disposing here covers forms that closed without being disposed and forms still
                // open after the cap; errors are ignored so the timer is always freed first.
                try { if (!form.IsDisposed) form.Dispose(); } catch { }
            }
            return bounds;
        }

        // --------------------------------------------------- сценарии окон

        /// <summary>
        /// Показывает демонстрационную карточку с объявлением о новой версии у
        /// правого нижнего угла рабочей области и снимает её в заданные моменты.
        /// </summary>
        static void RecordAnnounce()
        {
            // The watch box is 400×470 logical pixels in the bottom-right corner of the working
            // area, scaled by the DPI at the area's centre.
            Rectangle area = ScreenGeometry.ActiveWorkingArea;
            float scale = Dpi.ScaleAt(new Point((area.X + area.Width / 2), area.Y + area.Height / 2));
            int w = Dpi.Px(400, scale);
            int h = Dpi.Px(470, scale);
            Rectangle watch = new Rectangle(area.Right - w, area.Bottom - h, w, h);
            watch.Intersect(SystemInformation.VirtualScreen);
            UpdateInfo info = new UpdateInfo
            {
                Version = "3.76",
                Notes = "Код из задания в этапах сохраняет строки и отступы. Подпись на снимке переносится по словам в пределах картинки."
            };
            UpdateCard card = null;
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                card = UpdateCard.DemoAnnounce(info);
                // Снимки берутся в заранее известные моменты: 0 — окно только
                // что создано, 150 — едет, 400 — встало, 1500 — давно стоит.
                int[] at = { 0, 150, 400, 1500 };
                // Between moments the loop pumps messages, so the card's timers and animation keep
                // running on this thread. Each moment is saved as openrec-announce-{ms}ms.png.
                foreach (int ms in at)
                {
                    while (clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(5); }
                    using (Bitmap shot = new Bitmap(watch.Width, watch.Height, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(watch.Location, Point.Empty, watch.Size);
                        shot.Save(Path.Combine(Diagnostics.OutDir, string.Format("openrec-announce-{0}ms.png", ms)), ImageFormat.Png);
                    }
                }
                PerformanceLogger.Event("запись окон", "announce: карточка у часов снята, окно {0}", card.Bounds);
            }
            finally
            {
                // The card is disposed even if a capture or save fails; errors from disposal are
                // ignored.
                try { if (card != null) card.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Карточка обновления у пункта «Проверить обновления»: mode 0 — обычный
        /// показ, 1 и 2 — итог попытки обновления, удачной или неудачной.
        /// </summary>
        static void RecordUpdateCard(int mode)
        {
            // DPI is taken near the bottom-right corner, where the card appears, so px turns
            // logical pixels into that monitor's pixels.
            Rectangle work = ScreenGeometry.ActiveWorkingArea;
            float scale = Dpi.ScaleAt(new Point(work.Right - 140, work.Bottom - 56));
            Func<int, int> px = v => Dpi.Px(v, scale);
            // Подложка — пункт меню «Проверить обновления», от которого всходит карточка.
            Rectangle region = new Rectangle(work.Right - px(250), work.Bottom - px(70), px(220), px(28));
            Bitmap desk = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(desk))
            using (Font f = AppFonts.AccentDevicePx(11 * scale))
            using (SolidBrush t = new SolidBrush(Theme.Text))
            using (StringFormat c = new StringFormat { LineAlignment = StringAlignment.Center })
            {
                g.Clear(Theme.Hover);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The label starts 34 logical pixels in and is centred vertically in the row.
                g.DrawString("Проверить обновления", f, t, new RectangleF(px(34), 0, region.Width - px(34), region.Height), c);
            }
            // The box reaches 160 px left of the item and 200 px above its bottom edge, 440×226 in
            // all, so it also takes 26 px under the item. From the example region: 1510,798 to
            // 1950,1024, then clipped to the screen.
            Rectangle watch = new Rectangle(region.X - px(160), region.Bottom - px(200), px(440), px(226));
            watch.Intersect(SystemInformation.VirtualScreen);
            List<Bitmap> frames = new List<Bitmap>();
            List<double> times = new List<double>();
            bool stop = false;
            Stopwatch clock = Stopwatch.StartNew();
            // The same shooter as in Record, but it waits 20 ms between frames so that about five
            // seconds fit under MaxFrames.
            Thread shooter = new Thread(delegate ()
            {
                try
                {
                    while (!stop && frames.Count < MaxFrames)
                    {
                        Bitmap frame = new Bitmap(watch.Width, watch.Height, PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(frame)) g.CopyFromScreen(watch.Location, Point.Empty, watch.Size);
                        double at = clock.Elapsed.TotalMilliseconds;
                        lock (frames) { frames.Add(frame); times.Add(at); }
                        Thread.Sleep(20);
                    }
                }
                catch (Exception e) { PerformanceLogger.Error("запись окон", "кадр карточки", e); }
            });
            shooter.IsBackground = true;
            UpdateCard card = null;
            double showAt = 0;
            try
            {
                shooter.Start();
                Pump(150);
                showAt = clock.Elapsed.TotalMilliseconds;
                // Mode 0 shows the plain card; 1 and 2 show the outcome card, with mode 2 passing
                // true for the failed attempt.
                card = mode == 0 ? UpdateCard.Demo(region, desk) : UpdateCard.DemoOutcome(region, desk, mode == 2);
                // Outcome cards get 5200 ms instead of 4200 ms to play out.
                Pump(mode == 0 ? 4200 : 5200);
            }
            finally
            {
                stop = true;
                shooter.Join(3000);
                // The card is closed and disposed after the shooter stops; errors here are ignored
                // so the frames still get analysed.
                if (card != null && !card.IsDisposed) { try { card.Close(); card.Dispose(); } catch { } }
            }
            try
            {
                Marks marks = new Marks { ShowCall = showAt };
                // With no frames nothing is analysed; the finally then has nothing to dispose.
                int last = frames.Count - 1;
                if (last < 0) return;
                double[] diffs = new double[last + 1];
                Rectangle alone = new Rectangle(0, 0, watch.Width, watch.Height);
                // Each frame is compared with the last one over the whole box, so values near zero
                // mean the card has settled.
                for (int i = 0; i <= last; i++) diffs[i] = Difference(frames[i], frames[last], alone);
                PerformanceLogger.Event("запись окон", "update: кадров {0} за {1:0} мс, показ на {2:0} мс",
                    frames.Count, times[last], showAt);
                // No frames are marked as blinks, and since only ShowCall is set, SaveSheet labels
                // times from the show and marks no frame as wave.
                SaveSheet("update", frames, times, diffs, last, new List<int>(), marks);
                // Отдельные кадры в заданные моменты после показа.
                foreach (double want in new double[] { 60, 180, 400, 1300, 2450, 3000, 3400 })
                {
                    int pick = 0;
                    // Picks the frame whose time after the show is closest to each wanted offset.
                    // Example: show at 150 ms, frames at 205 and 225 ms, want 60: the target is
                    // 210, so 205 wins. The file name uses the actual offset, here 55 ms.
                    for (int i = 0; i <= last; i++) if (Math.Abs(times[i] - showAt - want) < Math.Abs(times[pick] - showAt - want)) pick = i;
                    frames[pick].Save(Path.Combine(Diagnostics.OutDir, string.Format("openrec-update-{0:0}ms.png", times[pick] - showAt)), ImageFormat.Png);
                }
            }
            finally
            {
                foreach (Bitmap frame in frames) frame.Dispose();
            }
        }

        /// <summary>Открывает главное меню у правого нижнего угла рабочей области
        /// и снимает его открытие и закрытие.</summary>
        static void RecordMenu()
        {
            Rectangle area = ScreenGeometry.ActiveWorkingArea;
            // A plain "-" becomes a separator, and separators count as items, so the item at index
            // 5 is "Настройки".
            ContextMenuStrip menu = new ContextMenuStrip();
            string[] items = { "Сделать снимок", "Работа с документом…", "Работа по заданию…",
                               "-", "Подписка", "Настройки", "Как пользоваться",
                               "-", "Проверить обновления", "Выход" };
            foreach (string s in items)
            {
                if (s == "-") menu.Items.Add(new ToolStripSeparator());
                else menu.Items.Add(s);
            }
            DarkMenu.Apply(menu);
            MenuReveal.Attach(menu);
            // The menu anchors 60 px left of the working area's right edge and 8 px above its
            // bottom. It opens AboveLeft, so the watch box stretches 300 scaled px to the left and
            // 380 up from there.
            Point at = new Point(area.Right - 60, area.Bottom - 8);
            float scale = Dpi.ScaleAt(at);
            Rectangle watch = new Rectangle(at.X - (int)(300 * scale), at.Y - (int)(380 * scale), (int)(360 * scale), (int)(390 * scale));
            watch.Intersect(SystemInformation.VirtualScreen);
            List<Bitmap> frames = new List<Bitmap>();
            List<double> times = new List<double>();
            bool stop = false;
            Stopwatch clock = Stopwatch.StartNew();
            Thread shooter = new Thread(delegate ()
            {
                try
                {
                    while (!stop && frames.Count < MaxFrames)
                    {
                        Bitmap frame = new Bitmap(watch.Width, watch.Height, PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(frame)) g.CopyFromScreen(watch.Location, Point.Empty, watch.Size);
                        double t = clock.Elapsed.TotalMilliseconds;
                        lock (frames) { frames.Add(frame); times.Add(t); }
                        // An 8 ms pause keeps the frame rate high enough to catch the short open
                        // and close animation.
                        Thread.Sleep(8);
                    }
                }
                catch (Exception e) { PerformanceLogger.Error("запись окон", "кадр меню", e); }
            });
            shooter.IsBackground = true;
            double showAt = 0;
            double closeAt = 0;
            try
            {
                shooter.Start();
                Pump(120);
                showAt = clock.Elapsed.TotalMilliseconds;
                menu.Show(at, ToolStripDropDownDirection.AboveLeft);
                Pump(700);
                closeAt = clock.Elapsed.TotalMilliseconds;
                // With WC_MENU_ITEMCLICK=1 the menu closes through a click on item 5 instead of an
                // app-side close, so both closing paths can be recorded.
                if (Environment.GetEnvironmentVariable("WC_MENU_ITEMCLICK") == "1") menu.Items[5].PerformClick();
                else menu.Close(ToolStripDropDownCloseReason.AppClicked);
                Pump(500);
            }
            finally
            {
                stop = true;
                shooter.Join(3000);
                try { menu.Dispose(); } catch { }
            }
            try
            {
                int last = frames.Count - 1;
                if (last < 0) return;
                // Последний кадр до закрытия — с ним сравниваются остальные.
                int openEnd = 0;
                // The reference is the last frame taken at least 20 ms before the close call, so
                // it shows the fully open menu.
                for (int i = 0; i <= last; i++) if (times[i] < closeAt - 20) openEnd = i;
                frames[openEnd].Save(Path.Combine(Diagnostics.OutDir, "openrec-menu-open.png"), ImageFormat.Png);
                double[] diffs = new double[last + 1];
                Rectangle alone = new Rectangle(0, 0, watch.Width, watch.Height);
                for (int i = 0; i <= last; i++) diffs[i] = Difference(frames[i], frames[openEnd], alone);
                PerformanceLogger.Event("запись окон", "menu: кадров {0} за {1:0} мс, показ на {2:0} мс, закрытие на {3:0} мс", frames.Count, times[last], showAt, closeAt);
                // Промежуточные кадры — те, что меняются от соседнего и ещё не совпали
                // с открытым меню; до закрытия они относятся к открытию, после — к закрытию.
                int opening = 0, closing = 0;
                for (int i = 1; i <= last; i++)
                {
                    // A frame counts as in between when it is neither the pre-show screen nor the
                    // open menu (0.5%–99.5% difference) and it moved more than 0.1% since the
                    // previous frame. Example: 0.40 after 0.38 counts; 0.40 after 0.40 does not.
                    bool mid = diffs[i] > 0.005 && diffs[i] < 0.995 && Math.Abs(diffs[i] - diffs[i - 1]) > 0.001;
                    if (!mid) continue;
                    if (times[i] < closeAt) opening++; else closing++;
                }
                PerformanceLogger.Event("запись окон", "menu: {0} промежуточных кадров открытия, {1} — закрытия", opening, closing);
                // ShowCall and CloseAt let the sheet label times from the show.
                SaveSheet("menu", frames, times, diffs, last, new List<int>(),
                    new Marks { ShowCall = showAt, CloseAt = closeAt });
            }
            finally
            {
                foreach (Bitmap frame in frames) frame.Dispose();
            }
        }

        /// <summary>
        /// Боковая панель Word целиком — от открытия до ответа на диалог — без
        /// самого Word, с пометками событий в журнале и снимками на каждом шаге.
        /// </summary>
        static void RecordWordPanel()
        {
            // The panel scenario runs without a real Word; the finally always turns this flag off
            // again.
            WordPanel.DiagNoWord = true;
            Rectangle work = ScreenGeometry.ActiveWorkingArea;
            int px = InsertPanel.PanelWidth;
            int margin = Dpi.Px(16);
            // The region mirrors where the panel sits: panel width, 16 px from the top-right of
            // the working area, and at most 820 logical px high.
            Rectangle region = new Rectangle(work.Right - px - margin, work.Top + margin, px, Math.Min(work.Height - 2 * margin, Dpi.Px(820)));
            Rectangle watch = Rectangle.Inflate(region, margin, margin);
            watch.Intersect(SystemInformation.VirtualScreen);
            List<Bitmap> frames = new List<Bitmap>();
            List<double> times = new List<double>();
            List<KeyValuePair<double, string>> marks = new List<KeyValuePair<double, string>>();
            bool stop = false;
            Stopwatch clock = Stopwatch.StartNew();
            Thread shooter = new Thread(delegate ()
            {
                try
                {
                    // One full-size bitmap is reused for every grab and scaled to a half-size
                    // frame, which lets 700 frames cover the long scenario.
                    using (Bitmap full = new Bitmap(watch.Width, watch.Height, PixelFormat.Format32bppArgb))
                    using (Graphics g = Graphics.FromImage(full))
                    while (!stop && frames.Count < 700)
                    {
                        g.CopyFromScreen(watch.Location, Point.Empty, watch.Size);
                        Bitmap frame = new Bitmap(watch.Width / 2, watch.Height / 2, PixelFormat.Format32bppArgb);
                        using (Graphics small = Graphics.FromImage(frame))
                        {
                            small.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            small.DrawImage(full, new Rectangle(0, 0, frame.Width, frame.Height));
                        }
                        double at = clock.Elapsed.TotalMilliseconds;
                        lock (frames) { frames.Add(frame); times.Add(at); }
                        // A 22 ms pause spreads the 700 frames over roughly the whole run.
                        Thread.Sleep(22);
                    }
                }
                catch (Exception e) { PerformanceLogger.Error("запись окон", "кадр панели", e); }
            });
            shooter.IsBackground = true;
            // Marks are kept with their clock times so the sheet can take only frames near events;
            // each is also written to the log.
            Action<string> mark = delegate (string what)
            {
                marks.Add(new KeyValuePair<double, string>(clock.Elapsed.TotalMilliseconds, what));
                PerformanceLogger.Event("запись окон", "wordpanel: {0:0} мс — {1}", clock.Elapsed.TotalMilliseconds, what);
            };
            // Saves a full-size still of the watch box; a failure is logged and the scenario goes
            // on.
            Action<string> still = delegate (string name)
            {
                try
                {
                    using (Bitmap shot = new Bitmap(watch.Width, watch.Height, PixelFormat.Format32bppArgb))
                    using (Graphics g = Graphics.FromImage(shot))
                    {
                        g.CopyFromScreen(watch.Location, Point.Empty, watch.Size);
                        shot.Save(Path.Combine(Diagnostics.OutDir, "openrec-wordpanel-" + name + ".png"), ImageFormat.Png);
                    }
                }
                catch (Exception e) { PerformanceLogger.Error("запись окон", "снимок панели", e); }
            };
            WordPanel panel = null;
            try
            {
                shooter.Start();
                Pump(250);
                mark("открытие");
                // The panel is opened with no starting action, and Current returns the shown
                // instance, which the steps below drive.
                WordPanel.Open(null);
                panel = WordPanel.Current;
                Pump(900);
                still("1-home");
                mark("введение: начало");
                panel.Begin("Введение", "intro");
                Pump(60);
                panel.Status("Анализирую весь документ (12 480 знаков) и собираю введение…", Theme.Muted);
                Pump(1600);
                still("2-work");
                mark("введение: текст");
                string intro = "Цель работы — освоить настройку сетевого адаптера и проверку связи между узлами локальной сети. В ходе работы заданы статические адреса, проверено прохождение пакетов командой ping и сопоставлены результаты с требованиями задания.\r\n\r\n" +
                    "Актуальность работы определяется тем, что ручная настройка адресации остаётся базовым навыком администрирования: без неё нельзя найти причину потери связи в небольшой сети.\r\n\r\n" +
                    "УЧТЕНЫ РАЗДЕЛЫ ВСЕГО ДОКУМЕНТА:\r\n  • Ход работы\r\n  • Результаты измерений";
                // The intro is doubled to give the panel a long text. The callback marks the
                // answer, shows a status, waits 500 ms and finishes with a green result, as an
                // insertion would.
                panel.ShowText("Введение", intro + "\r\n\r\n" + intro, "Вставить в документ",
                    delegate (bool insert) { mark("введение: ответ " + insert); panel.Status("Вставляю введение в документ…", Theme.Muted); Pump(500); panel.Finish("Введение размещено после содержания", Theme.Good); });
                Pump(1000);
                still("3-text");
                // Answers as if "Вставить в документ" were pressed, which runs the callback above.
                panel.DiagAnswer(true);
                Pump(1400);
                still("4-done");
                mark("к действиям");
                panel.DiagHome();
                Pump(800);
                still("5-home");
                mark("оформление: вопрос");
                panel.Begin("Оформление", "format");
                panel.Ask("Оформить документ",
                    "Документ «Отчёт по практике.docx» будет оформлен по ГОСТу:\n\n•  Times New Roman 14, полуторный интервал, отступ 1,25 см\n•  Поля: слева 30 мм, справа 15 мм, сверху и снизу по 20 мм\n•  Рисунки по центру, подписи 12 пт под ними\n\nПервая страница не трогается — там титульный лист.",
                    "Оформить", "Отмена", delegate (bool yes)
                    { mark("оформление: ответ " + yes); panel.Finish(null, Theme.Muted); });
                Pump(1000);
                still("6-ask");
                // Answers no, taking the cancel path of the format question.
                panel.DiagAnswer(false);
                Pump(1000);
                still("7-home");
                mark("проверка: ошибка");
                panel.Begin("Проверка работы", "review");
                Pump(60);
                panel.Status("Сверяю работу с требованиями…", Theme.Muted);
                Pump(1000);
                // Ends the review step with a red error message, so the error look is recorded.
                panel.Finish("Не удалось проверить: сервис описаний временно недоступен. Попробуйте через минуту.", Theme.Danger);
                Pump(1300);
                still("8-error");
                panel.DiagHome();
                Pump(700);
                mark("титульный лист");
                panel.Begin("Титульный лист", "title");
                panel.TitlePage(delegate (bool inserted) { mark("титульный лист: ответ " + inserted); panel.Finish(null, Theme.Muted); });
                Pump(1500);
                still("9-title");
                panel.DiagAnswer(false);
                Pump(1100);
                still("10-home");
                mark("закрытие");
                panel.DiagClose();
                Pump(700);
            }
            catch (Exception e)
            {
                // Any failure in the script sets exit code 1; the frames taken so far are still
                // analysed below.
                PerformanceLogger.Error("запись окон", "сценарий панели", e);
                Environment.ExitCode = 1;
            }
            finally
            {
                stop = true;
                shooter.Join(3000);
                if (panel != null && !panel.IsDisposed) { try { panel.Close(); } catch { } }
                WordPanel.DiagNoWord = false;
            }
            try
            {
                int last = frames.Count - 1;
                if (last < 0) return;
                double[] diffs = new double[last + 1];
                Rectangle alone = new Rectangle(0, 0, frames[0].Width, frames[0].Height);
                // Here each frame is compared with the previous one, not the last, so the values
                // show motion between frames; diffs[0] stays 0.
                for (int i = 1; i <= last; i++) diffs[i] = Difference(frames[i], frames[i - 1], alone);
                PerformanceLogger.Event("запись окон", "wordpanel: кадров {0} за {1:0} мс", frames.Count, times[last]);
                // Лист: только кадры вокруг пометок.
                List<Bitmap> picks = new List<Bitmap>();
                List<double> pickTimes = new List<double>();
                List<double> pickDiffs = new List<double>();
                // Keeps frames from 60 ms before to 450 ms after any mark, up to 200 frames.
                // Example: a mark at 1000 ms keeps frames taken from 940 to 1450 ms.
                for (int i = 0; i <= last && picks.Count < 200; i++)
                {
                    bool near = false;
                    foreach (KeyValuePair<double, string> m in marks)
                        if (times[i] >= m.Key - 60 && times[i] <= m.Key + 450) { near = true; break; }
                    if (!near) continue;
                    picks.Add(frames[i]); pickTimes.Add(times[i]); pickDiffs.Add(diffs[i]);
                }
                // ShowCall 0 makes the sheet labels plain clock times.
                if (picks.Count > 0) SaveSheet("wordpanel", picks, pickTimes, pickDiffs.ToArray(), picks.Count - 1, new List<int>(), new Marks { ShowCall = 0 });
            }
            finally
            {
                foreach (Bitmap frame in frames) frame.Dispose();
            }
        }

        /// <summary>
        /// Counts failed checks; PanelActions resets it at its start, PanelAttach does not.
        /// </summary>
        static int panelFails;

        static void PanelCheck(string what, bool ok, string details)
        {
            // One failure is enough to set the process exit code to 1.
            if (!ok) { panelFails++; Environment.ExitCode = 1; }
            PerformanceLogger.Event("панель", "{0} {1}{2}", ok ? "PASS:" : "FAIL:", what, string.IsNullOrEmpty(details) ? "" : " — " + details);
        }

        /// <summary>
        /// Боковая панель на живом Word: в отдельном процессе Word с пробным
        /// документом проводятся содержание, оформление по ГОСТу и введение;
        /// итоги в панели и правки в документе проверяются, пока панель видна.
        /// </summary>
        static void PanelActions()
        {
            panelFails = 0;
            // The ProgID is resolved first; without Word the check is skipped without a failure.
            Type type = ComActivation.TypeFromProgID("Word.Application");
            if (type == null) { PerformanceLogger.Event("панель", "Word не установлен — проверять нечем"); return; }
            string marker = Guid.NewGuid().ToString("N");
            // Word processes already running are noted by id, so the cleanup only kills a Word
            // started by this run.
            HashSet<int> before = new HashSet<int>();
            foreach (Process p in Process.GetProcessesByName("WINWORD"))
            {
                before.Add(p.Id);
                p.Dispose();
            }
            object word = null, doc = null;
            WordPanel panel = null;
            try
            {
                word = Activator.CreateInstance(type);
                // The probe instance stays hidden and, with DisplayAlerts 0, raises no alert
                // dialogs that would block the script.
                Com.TrySet(word, "Visible", false);
                Com.TrySet(word, "DisplayAlerts", 0);
                doc = Com.Call(Com.Get(word, "Documents"), "Add");
                // Пробным считается только документ с этой меткой, чтобы не тронуть
                // документы самого пользователя.
                Com.Call(Com.Get(doc, "Variables"), "Add", "AFPanelProbe", marker);
                FillProbeReport(doc);
                // Points the integration at the probe instance and document; the finally undoes
                // this with nulls.
                WordIntegration.UseForProbe(word, doc, "Пробный отчёт");
                WordPanel.DiagNoWord = true;
                // Nothing runs unless the new document carries this run's marker.
                if (!IsProbe(doc, marker)) throw new InvalidOperationException("Не пробный документ");
                // The panel opens with the contents action already started.
                WordPanel.Open("contents");
                panel = WordPanel.Current;
                Pump(1500);
                // Returns null when the panel's list has exactly one document and it is the probe;
                // otherwise it returns the reason, which is logged as the failure detail.
                Func<string> mine = () =>
                {
                    List<WordDocumentInfo> docs = WordIntegration.GetOpenDocuments();
                    if (docs == null || docs.Count != 1) return "документов в списке " + (docs == null ? 0 : docs.Count);
                    return IsProbe(docs[0].DocumentObject, marker) ? null : "в списке не пробный документ";
                };
                string scope = mine();
                PanelCheck("панель видит только пробный документ", scope == null, scope);
                // On a scope failure the run stops; the finally still closes everything.
                if (scope != null) return;
                // Waits up to 20 s for the contents result before reading the document.
                WaitPanel(panel, 20000, false);
                int toc = Com.GetInt(Com.Get(doc, "TablesOfContents"), "Count");
                PanelCheck("«Содержание»: итог в панели", panel.DiagFinished, panel.DiagResult);
                PanelCheck("«Содержание»: в документе есть содержание", toc >= 1, "содержаний " + toc);
                Shot(panel, "e2e-1-contents");
                panel.DiagHome();
                Pump(600);
                scope = mine();
                if (scope != null) { PanelCheck("перед оформлением — только пробный документ", false, scope); return; }
                panel.DiagRun("formatonly");
                // The format action must stop at an in-panel question; if no question appears
                // within 10 s, it is not answered.
                bool asked = WaitPanel(panel, 10000, true);
                PanelCheck("«Оформить»: вопрос показан в панели, а не окном", asked, null);
                Shot(panel, "e2e-2-ask");
                if (asked) panel.DiagAnswer(true);
                WaitPanel(panel, 60000, false);
                PanelCheck("«Оформить»: итог в панели", panel.DiagFinished, panel.DiagResult);
                object para = null;
                object paras = Com.Get(doc, "Paragraphs");
                int count = Com.GetInt(paras, "Count");
                // Paragraphs are 1-based; the loop stops at the first paragraph whose text starts
                // with the known body sentence.
                for (int i = 1; i <= count && para == null; i++)
                {
                    object range = Com.Get(Com.Call(paras, "Item", i), "Range");
                    if ((Com.GetString(range, "Text") ?? "").StartsWith("Для настройки сетевого адаптера")) para = range;
                }
                string font = para == null ? "абзац не найден" : Com.GetString(Com.Get(para, "Font"), "Name");
                float size = para == null ? 0 : Com.GetFloat(Com.Get(para, "Font"), "Size");
                // Passes only for Times New Roman at 14 pt, allowing 0.1 pt rounding.
                PanelCheck("«Оформить»: текст по ГОСТу", font == "Times New Roman" && Math.Abs(size - 14) < 0.1, font + " " + size);
                Shot(panel, "e2e-3-formatted");
                panel.DiagHome();
                Pump(600);
                // WC_E2E_NO_AI=1 skips the intro, the last step in the run.
                if (Environment.GetEnvironmentVariable("WC_E2E_NO_AI") == "1")
                {
                    PerformanceLogger.Event("панель", "введение пропущено (WC_E2E_NO_AI)");
                    return;
                }
                scope = mine();
                if (scope != null) { PanelCheck("перед введением — только пробный документ", false, scope); return; }
                panel.DiagRun("intro");
                bool shown = WaitPanel(panel, 90000, true);
                PanelCheck("«Введение»: текст показан в панели", shown, shown ? null : panel.DiagResult);
                Shot(panel, "e2e-4-intro");
                if (shown)
                {
                    panel.DiagAnswer(true);
                    WaitPanel(panel, 30000, false);
                    // The text is read only after the result, so the inserted section can be
                    // found.
                    string text = WordIntegration.GetDocumentText(doc) ?? "";
                    PanelCheck("«Введение»: итог в панели", panel.DiagFinished, panel.DiagResult);
                    PanelCheck("«Введение»: раздел вставлен в документ", text.IndexOf("ВВЕДЕНИЕ", StringComparison.OrdinalIgnoreCase) >= 0, null);
                    Shot(panel, "e2e-5-intro-done");
                }
            }
            catch (Exception e) { PanelCheck("прогон без исключений", false, e.GetType().Name + ": " + e.Message); }
            finally
            {
                // Cleanup order: close the panel, clear the flags, unhook the probe, close the
                // document without saving, quit Word, then give it 2.5 s to exit.
                try { if (panel != null && !panel.IsDisposed) { panel.DiagClose(); Pump(500); } } catch { }
                WordPanel.DiagNoWord = false;
                try { WordIntegration.UseForProbe(null, null, null); } catch { }
                try { if (doc != null) Com.Call(doc, "Close", 0); } catch { }
                try { if (word != null) Com.Call(word, "Quit", 0); } catch { }
                Pump(2500);
                foreach (Process p in Process.GetProcessesByName("WINWORD"))
                {
                    try
                    {
                        // Any WINWORD process missing from the earlier set is treated as the
                        // probe's and killed.
                        if (!before.Contains(p.Id)) { p.Kill(); PerformanceLogger.Event("панель", "пробный Word закрыт принудительно"); }
                    }
                    catch { }
                    p.Dispose();
                }
                PerformanceLogger.Event("панель", "итог: {0}", panelFails == 0 ? "все проверки пройдены" : "провалов " + panelFails);
            }
        }

        /// <summary>
        /// Прилипание панели к живому окну Word: панель видна, стоит у правого
        /// края окна Word и целиком на экране. Без окна Word — выход, ничего не делая.
        /// </summary>
        static void PanelAttach()
        {
            // Takes the first top-level window of Word's class; a hidden or missing one ends the
            // check at once.
            IntPtr word = WinApi.FindWindow(WordBadge.WordClass, null);
            if (word == IntPtr.Zero || !WinApi.IsWindowVisible(word))
            {
                PerformanceLogger.Event("панель", "окна Word нет — приставать не к чему");
                return;
            }
            WordPanel panel = null;
            try
            {
                WinApi.ForceForeground(word);
                Pump(600);
                WordPanel.Open(null);
                panel = WordPanel.Current;
                Pump(1500);
                Rectangle wordBounds = WinApi.GetWindowRectangle(word);
                Rectangle bounds = panel.Bounds;
                Rectangle screen = Screen.FromRectangle(wordBounds).WorkingArea;
                // Opacity above 0.99 means the reveal has finished, not just that the window
                // exists.
                bool visible = panel.Visible && panel.Opacity > 0.99;
                // Окно Word может встать у самого края монитора: тогда панели негде
                // сесть справа, и она садится внутрь окна. Оба варианта правильные.
                bool rightOrInside = bounds.Left >= wordBounds.Right - 1 || wordBounds.Contains(bounds);
                PanelCheck("панель видна, пока впереди Word", visible, "видна " + panel.Visible);
                PanelCheck("панель у правого края Word (снаружи или внутри)", rightOrInside,
                    string.Format("Word {0}, панель {1}, экран {2}", wordBounds, bounds, screen));
                PanelCheck("панель на экране целиком", screen.Contains(bounds), bounds.ToString());
                int mg = Dpi.Px(20);
                // The crop runs from up to 360 px left of the panel, but not past the screen edge,
                // to the panel's right edge, then grows 20 px up and down and is clipped to the
                // screen. Example: panel 1500,100 380×800 on a 1920-wide screen gives 1140,60
                // 740×840.
                Rectangle crop = Rectangle.Union(new Rectangle(Math.Max(screen.Left, bounds.Left - Dpi.Px(360)), bounds.Top - mg, 0, 0), bounds);
                crop.Inflate(0, mg);
                crop.Intersect(screen);
                using (Bitmap shot = new Bitmap(crop.Width, crop.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(crop.Location, Point.Empty, crop.Size);
                    shot.Save(Path.Combine(Diagnostics.OutDir, "openrec-wordpanel-attach.png"), ImageFormat.Png);
                }
            }
            catch (Exception e) { PanelCheck("показ у Word без исключений", false, e.Message); }
            finally
            {
                try { if (panel != null && !panel.IsDisposed) { panel.DiagClose(); Pump(500); } } catch { }
            }
        }

        /// <summary>Ждет строку-вопрос или итог: возврат по факту появления, а не по задержке.</summary>
        static bool WaitPanel(WordPanel panel, int limitMs, bool untilAsking)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < limitMs)
            {
                // A panel closed while waiting ends the wait with false.
                if (panel == null || panel.IsDisposed) return false;
                if (untilAsking ? panel.DiagAsking : panel.DiagFinished)
                {
                    // After the wanted state appears, 500 ms more lets it paint before the caller
                    // takes a screenshot.
                    Pump(500);
                    return true;
                }
                // When waiting for a question and the panel finishes first, no question will come,
                // so the wait returns false at once.
                if (untilAsking && panel.DiagFinished) return false;
                Pump(100);
            }
            return false;
        }

        static bool IsProbe(object document, string marker)
        {
            // Any COM error, including a missing variable, counts as not the probe document.
            try
            {
                object var = Com.Call(Com.Get(document, "Variables"), "Item", "AFPanelProbe");
                return Com.GetString(var, "Value") == marker;
            }
            catch { return false; }
        }

        static void FillProbeReport(object doc)
        {
            string[] paras = {
                "ОТЧЁТ ПО ПРАКТИЧЕСКОЙ РАБОТЕ № 3",
                "Ход работы",
                "Для настройки сетевого адаптера в окне свойств протокола IPv4 заданы статический адрес 192.168.1.12, маска подсети 255.255.255.0 и основной шлюз 192.168.1.1. После применения параметров связь с соседним узлом проверена командой ping: получено четыре ответа без потерь со средним временем 2 мс. Затем адрес второго компьютера изменён на 192.168.1.13, и проверка повторена в обратном направлении, чтобы убедиться, что маршрут работает в обе стороны и настройки сохранились после перезагрузки.",
                "Результаты",
                "Оба узла отвечают друг другу, потерь пакетов нет, время отклика не превышает 3 мс. Сравнение с требованиями задания показало, что адресация выполнена в пределах выделенной подсети, а шлюз указан верно. Ошибка на первом шаге — неверная маска 255.255.0.0 — была найдена по отсутствию ответа от шлюза и исправлена до основной проверки.",
                "Список использованных источников",
                "1. ГОСТ 7.32-2017. Отчёт о научно-исследовательской работе. Структура и правила оформления."
            };
            object content = Com.Get(doc, "Content");
            // Word uses \r as the paragraph mark, so the text becomes seven paragraphs, one per
            // array entry.
            Com.Set(content, "Text", string.Join("\r", paras));
            object paraset = Com.Get(doc, "Paragraphs");
            int[] headings = { 2, 4, 6 };
            // Style -2 is Word's built-in Heading 1; paragraphs 2, 4 and 6 are the three section
            // titles.
            foreach (int index in headings) Com.TrySet(Com.Call(paraset, "Item", index), "Style", -2);
            object first = Com.Get(Com.Call(paraset, "Item", 1), "Range");
            object pageEnd = Com.Call(doc, "Range", Com.GetInt(first, "End"), Com.GetInt(first, "End"));
            // A collapsed range at the end of the first paragraph gets a page break (7), so the
            // report title stands alone on the first page.
            Com.Call(pageEnd, "InsertBreak", 7);
        }

        static void Shot(Form panel, string name)
        {
            try
            {
                // 300 ms of pumping lets the panel paint its latest state before capture.
                Pump(300);
                Rectangle b = panel.Bounds;
                using (Bitmap shot = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                    shot.Save(Path.Combine(Diagnostics.OutDir, "openrec-wordpanel-" + name + ".png"), ImageFormat.Png);
                }
            }
            catch (Exception e) { PerformanceLogger.Error("панель", "снимок", e); }
        }

        static void Analyze(string name, Rectangle watch, Rectangle where, List<Bitmap> frames, List<double> times, Marks marks, Bitmap shot)
        {
            int total = frames.Count;
            if (total == 0) { PerformanceLogger.Event("запись окон", "{0}: ни одного кадра", name); return; }
            int last = total - 1;
            // Frames taken within 15 ms of the close call, or after it, are dropped, so the
            // closing window does not count as a change. If marks.CloseAt was never set, all
            // frames stay.
            if (marks.CloseAt > 0) while (last > 0 && times[last] > marks.CloseAt - 15) last--;
            // The window's place in watch-box coordinates, so only the window itself is compared.
            Rectangle local = new Rectangle(where.X - watch.X, where.Y - watch.Y, where.Width, where.Height);
            Bitmap finalFrame = frames[last];
            double[] diffs = new double[last + 1];
            for (int i = 0; i <= last; i++) diffs[i] = Difference(frames[i], finalFrame, local);
            int opaque = -1;
            // The window counts as arrived at the first frame after the show call that differs
            // from the final frame by less than 0.4%.
            for (int i = 0; i <= last; i++) if (times[i] > marks.ShowCall && diffs[i] < 0.004) { opaque = i; break; }
            List<int> blinks = new List<int>();
            // After arrival, any frame differing from the final one by more than 1% is a blink.
            // The gap between 0.4% and 1% keeps small noise from counting.
            if (opaque >= 0) for (int i = opaque + 1; i <= last; i++) if (diffs[i] > 0.01) blinks.Add(i);
            // Frames per second over the kept span. Example: last = 100 with frames 1000 ms apart
            // end to end gives 100.
            double rate = last > 0 ? last * 1000.0 / Math.Max(1, times[last] - times[0]) : 0;
            PerformanceLogger.Event("запись окон", "{0}: кадров {1} (≈{2:0} в с), вызов показа {3:0} мс, снимок волны {4:0}, окно непрозрачно {5:0}, Shown-обработчики дошли {6:0}, закрытие {7:0}",
                name, last + 1, rate, marks.ShowCall, marks.Shot, marks.Opaque, marks.Shown, marks.CloseAt);
            PerformanceLogger.Event("запись окон", "{0}: совпало с итогом на {1:0} мс ({2:0} мс после показа)",
                name, opaque >= 0 ? times[opaque] : -1, opaque >= 0 ? times[opaque] - marks.ShowCall : -1);
            if (blinks.Count == 0)
                PerformanceLogger.Event("запись окон", "{0}: PASS: после совпадения с итогом окно не менялось", name);
            else
            {
                Environment.ExitCode = 1;
                PerformanceLogger.Event("запись окон", "{0}: FAIL: окно менялось уже после появления, кадров {1}:", name, blinks.Count);
                foreach (int i in blinks) PerformanceLogger.Event("запись окон", "    {0,6:0} мс: отличие от итога {1:P1}", times[i], diffs[i]);
            }
            for (int i = 0; i <= last; i++)
                PerformanceLogger.Event("запись окон", "  кадр {0,3} {1,6:0} мс  от итога {2,6:P1}{3}", i, times[i], diffs[i], blinks.Contains(i) ? "  <-- мигание" : "");
            // Frame 0 comes from before the window appeared, so drawing the wave snapshot over it
            // gives what the screen should show. This is compared with the final on-screen frame;
            // a size mismatch counts as a full difference.
            if (shot != null)
            {
                using (Bitmap onScreen = finalFrame.Clone(local, PixelFormat.Format32bppArgb))
                using (Bitmap composed = frames[0].Clone(local, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(composed)) g.DrawImage(shot, new Rectangle(0, 0, shot.Width, shot.Height));
                    double match = shot.Size == onScreen.Size ? Difference(composed, onScreen, new Rectangle(Point.Empty, onScreen.Size)) : 1.0;
                    // Passes only when under 0.3% of sampled pixels differ.
                    bool ok = match < 0.003;
                    if (!ok) Environment.ExitCode = 1;
                    PerformanceLogger.Event("запись окон", "{0}: {1} снимок волны отличается от окна на экране на {2:P2}{3}",
                        name, ok ? "PASS:" : "FAIL:", match, shot.Size == onScreen.Size ? "" : string.Format(" (размер снимка {0}, окна {1})", shot.Size, onScreen.Size));
                    SaveComparison(name, composed, onScreen);
                    try { shot.Save(Path.Combine(Diagnostics.OutDir, "openrec-" + name + "-rawshot.png"), ImageFormat.Png); }
                    catch (Exception e) { PerformanceLogger.Error("запись окон", "сырой снимок", e); }
                }
            }
            else PerformanceLogger.Event("запись окон", "{0}: волна снимка не делала", name);
            SaveSheet(name, frames, times, diffs, last, blinks, marks);
            // Отдельно в файлы — последний кадр, кадры около непрозрачности и первые мигания.
            int opaqueAt = -1;
            // opaqueAt is the last frame taken at or before the opaque moment; it, the next frame
            // and the third after it are saved.
            for (int i = 0; i <= last; i++) if (marks.Opaque > 0 && times[i] <= marks.Opaque) opaqueAt = i;
            SortedSet<int> keep = new SortedSet<int> { last };
            if (opaqueAt >= 0) { keep.Add(opaqueAt); if (opaqueAt + 1 <= last) keep.Add(opaqueAt + 1); if (opaqueAt + 3 <= last) keep.Add(opaqueAt + 3); }
            foreach (int i in blinks)
            {
                keep.Add(i);
                // The loop stops once more than eight frames are kept, so only the first blinks
                // are saved.
                if (keep.Count > 8) break;
            }
            foreach (int i in keep)
            {
                try { frames[i].Save(Path.Combine(Diagnostics.OutDir, string.Format("openrec-{0}-{1:000}-{2:0}ms.png", name, i, times[i])), ImageFormat.Png); }
                catch (Exception e) { PerformanceLogger.Error("запись окон", "кадр в файл", e); }
            }
        }

        static unsafe double Difference(Bitmap a, Bitmap b, Rectangle area)
        {
            // The same bitmap is never locked twice, and a frame compared with itself is
            // identical.
            if (ReferenceEquals(a, b)) return 0;
            area.Intersect(new Rectangle(Point.Empty, a.Size));
            area.Intersect(new Rectangle(Point.Empty, b.Size));
            // An area that does not overlap both images counts as fully different.
            if (area.Width <= 0 || area.Height <= 0) return 1;
            BitmapData da = a.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData db = b.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            long differing = 0;
            long counted = 0;
            try
            {
                // Only every other row and column is sampled, a quarter of the pixels.
                for (int y = 0; y < area.Height; y += 2)
                {
                    int* rowa = (int*)((byte*)da.Scan0 + (long)y * da.Stride);
                    int* rowb = (int*)((byte*)db.Scan0 + (long)y * db.Stride);
                    for (int x = 0; x < area.Width; x += 2)
                    {
                        int ca = rowa[x], cb = rowb[x];
                        // Alpha is ignored; the blue, green and red differences are added. A pixel
                        // differs when the sum is over 36, for example 13 per channel (39); 10 per
                        // channel (30) still matches.
                        int sum = Math.Abs((ca & 255) - (cb & 255)) + Math.Abs(((ca >> 8) & 255) - ((cb >> 8) & 255)) + Math.Abs(((ca >> 16) & 255) - ((cb >> 16) & 255));
                        counted++;
                        if (sum > 36) differing++;
                    }
                }
            }
            finally
            {
                a.UnlockBits(da);
                b.UnlockBits(db);
            }
            // The result is the fraction of sampled pixels that differ, from 0 to 1.
            return counted == 0 ? 1 : (double)differing / counted;
        }

        /// <summary>Снимок волны рядом с окном на экране и их разница: тот же порог,
        /// что у Difference, но по каждому пикселю.</summary>
        static unsafe void SaveComparison(string name, Bitmap shot, Bitmap onScreen)
        {
            try
            {
                int width = Math.Max(shot.Width, onScreen.Width);
                int height = Math.Max(shot.Height, onScreen.Height);
                // Three panels side by side, each as wide as the larger image, with 4–8 px gaps
                // and a 24 px caption strip above.
                using (Bitmap sheet = new Bitmap(width * 3 + 16, height + 26, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(sheet))
                    using (Font font = new Font("Segoe UI", 9))
                    using (SolidBrush brush = new SolidBrush(Color.White))
                    {
                        g.Clear(Color.FromArgb(20, 22, 28));
                        g.DrawString("снимок волны", font, brush, 4, 4);
                        g.DrawString("окно на экране", font, brush, width + 12, 4);
                        g.DrawString("разница (красным)", font, brush, 2 * width + 20, 4);
                        g.DrawImageUnscaled(shot, 4, 24);
                        g.DrawImageUnscaled(onScreen, width + 12, 24);
                        int common = Math.Min(shot.Width, onScreen.Width);
                        int rows = Math.Min(shot.Height, onScreen.Height);
                        using (Bitmap diff = new Bitmap(common, rows, PixelFormat.Format32bppArgb))
                        {
                            Rectangle area = new Rectangle(0, 0, common, rows);
                            BitmapData da = shot.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                            BitmapData db = onScreen.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                            BitmapData dd = diff.LockBits(area, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                            try
                            {
                                for (int y = 0; y < rows; y++)
                                {
                                    int* a = (int*)((byte*)da.Scan0 + (long)y * da.Stride);
                                    int* b = (int*)((byte*)db.Scan0 + (long)y * db.Stride);
                                    int* d = (int*)((byte*)dd.Scan0 + (long)y * dd.Stride);
                                    for (int x = 0; x < common; x++)
                                    {
                                        int ca = a[x], cb = b[x];
                                        int delta = Math.Abs((ca & 255) - (cb & 255)) + Math.Abs(((ca >> 8) & 255) - ((cb >> 8) & 255)) + Math.Abs(((ca >> 16) & 255) - ((cb >> 16) & 255));
                                        // Matching pixels show the on-screen image in gray at a
                                        // third of its mean brightness, so the red differences
                                        // stand out.
                                        int gray = ((cb & 255) + ((cb >> 8) & 255) + ((cb >> 16) & 255)) / 9;
                                        // Unlike Difference, every pixel is checked here, so the
                                        // red map may show differences that sampling missed.
                                        d[x] = delta > 36 ? unchecked((int)0xFFFF3030) : (int)(0xFF000000u | (uint)(gray << 16) | (uint)(gray << 8) | (uint)gray);
                                    }
                                }
                            }
                            finally
                            {
                                shot.UnlockBits(da);
                                onScreen.UnlockBits(db);
                                diff.UnlockBits(dd);
                            }
                            g.DrawImageUnscaled(diff, 2 * width + 20, 24);
                        }
                        string path = Path.Combine(Diagnostics.OutDir, "openrec-" + name + "-shot.png");
                        sheet.Save(path, ImageFormat.Png);
                        PerformanceLogger.Event("запись окон", "{0}: снимок волны против окна: {1}", name, path);
                    }
                }
            }
            catch (Exception e) { PerformanceLogger.Error("запись окон", "сравнение снимков", e); }
        }

        static void SaveSheet(string name, List<Bitmap> frames, List<double> times, double[] diffs, int last, List<int> blinks, Marks marks)
        {
            try
            {
                const int cell = 200;
                // Cells are 200 px wide, and their height follows the first frame's aspect ratio,
                // at least 40. Example: a 440×340 frame gives 154.
                int row = Math.Max(40, frames[0].Height * cell / Math.Max(1, frames[0].Width));
                int perRow = 8;
                // Rows are rounded up: 17 frames at 8 per row need 3 rows.
                int rows = (last + 1 + perRow - 1) / perRow;
                using (Bitmap sheet = new Bitmap(perRow * (cell + 4) + 4, rows * (row + 18) + 4, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(sheet))
                    using (Font font = new Font("Consolas", 7.5f))
                    using (SolidBrush normal = new SolidBrush(Color.White))
                    using (SolidBrush bad = new SolidBrush(Color.FromArgb(255, 110, 90)))
                    using (SolidBrush wave = new SolidBrush(Color.FromArgb(120, 200, 255)))
                    {
                        g.Clear(Color.FromArgb(20, 22, 28));
                        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        for (int i = 0; i <= last; i++)
                        {
                            int x = 4 + (i % perRow) * (cell + 4);
                            int y = 4 + (i / perRow) * (row + 18);
                            g.DrawImage(frames[i], new Rectangle(x, y, cell, row));
                            // Frames up to the opaque moment are labelled "волна" in blue; blinks
                            // are red, which takes precedence.
                            bool sent = marks.Opaque > 0 && times[i] <= marks.Opaque;
                            g.DrawString(string.Format("{0:0} мс · {1:P1}{2}", times[i] - marks.ShowCall, diffs[i], sent ? " волна" : ""), font, blinks.Contains(i) ? bad : sent ? wave : normal, x + 2, y + row + 2);
                        }
                        string path = Path.Combine(Diagnostics.OutDir, "openrec-" + name + "-frames.png");
                        sheet.Save(path, ImageFormat.Png);
                        PerformanceLogger.Event("запись окон", "{0}: кадры: {1}", name, path);
                    }
                }
            }
            catch (Exception e) { PerformanceLogger.Error("запись окон", "лист кадров", e); }
        }

        static void Pump(int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Timers, animations and the windows being recorded all run on this thread, so every
            // wait in the scenarios pumps messages instead of sleeping outright.
            while (watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Describes one generic window to record; Make is called once for each of Record's two
        /// passes.
        /// </summary>
        sealed class Target
        {
            public string Name;
            public Func<Form> Make;
            public bool Modal;
            public Action Before;
            public Action After;
            /// <summary>Чем показать немодальное окно вместо Show: редактор,
            /// например, прилетает через CaptureArrival.Open.</summary>
            public Action<Form> Present;
            /// <summary>
            /// Time in milliseconds the window stays open after Shown in the recorded pass.
            /// </summary>
            public int HoldMs = 1400;
        }

        /// <summary>
        /// Milliseconds on the recording clock for each event; -1 means the event did not happen,
        /// which Analyze and SaveSheet check before using a value.
        /// </summary>
        sealed class Marks
        {
            public double ShowCall = -1;
            public double Shot = -1;
            public double Opaque = -1;
            public double Shown = -1;
            public double CloseAt = -1;
        }
    }
}
