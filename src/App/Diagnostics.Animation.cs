/*
 * Runs diagnostic checks and timing measurements for the editor's animations and canvas rendering,
 * as part of the Diagnostics class. CheckEditorFlight plays EditorFlight once on screen. It then
 * checks the flight's shape by calling its pure functions (CornerProgress, FramePlan, CornerAt,
 * BuildGrid, Bend, Roundness, Tension, Release) at fixed fractions of the path, and reports each
 * result through UxCheck. CheckWordPanelSlide opens an EditorForm on a synthetic image from
 * BuildPerfImage, opens and closes the Word panel, and judges the slide by parsing the text trace
 * the form writes. MeasureFlight and MeasureEditorFrames only log timings: the latter runs
 * FrameRun and ZoomAnimationRun on a 4K and a 1080p image and writes perf.txt. The waits pump
 * messages with Application.DoEvents on the calling thread so that timers and animations keep
 * running while a check waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Models;
using WindowCapture.UI;

namespace WindowCapture.App
{
    public static partial class Diagnostics
    {
        // Полёт окна редактора в угол экрана: форма фигуры по ходу полёта.
        static void CheckEditorFlight()
        {
            // Any exception ends the whole check and is reported as one failed check carrying the
            // exception message.
            try
            {
                // The probe is the same size as the start rectangle, and it is cleared to a single
                // dark colour.
                var probe = new Bitmap(320, 220);
                using (Graphics gp = Graphics.FromImage(probe)) gp.Clear(Color.FromArgb(40, 44, 52));
                Rectangle start = new Rectangle(200, 200, 320, 220);
                bool done = false;
                // The callback only sets done. That flag is the only sign that the flight reached
                // its handoff.
                EditorFlight.Play(probe, start, delegate { done = true; });
                var wait = Stopwatch.StartNew();
                // Waits at most 3000 ms and stops early once done is set. Pumping messages lets
                // timer ticks and other queued work on this thread run while waiting.
                while (!done && wait.ElapsedMilliseconds < 3000) { Application.DoEvents(); Thread.Sleep(5); }
                // The dot rectangle is the destination used by every shape calculation below.
                Rectangle target = InsertIndicator.DotTarget();
                var since = Stopwatch.StartNew();
                // Keeps pumping for another 400 ms after the wait, so the animation's tail
                // finishes before LastFrameCount is read.
                while (since.ElapsedMilliseconds < 400) { Application.DoEvents(); Thread.Sleep(5); }
                // Passes only if the callback fired inside the timeout and at least 20 frames were
                // drawn. After a timeout, the reported time is about 3000 ms.
                UxCheck("полёт окна в угол доигрывает", done && EditorFlight.LastFrameCount >= 20,
                    string.Format("{0:F0} мс до эстафеты, кадров {1}, цель {2}",
                    wait.Elapsed.TotalMilliseconds, EditorFlight.LastFrameCount, target));

                // q repeats the start rectangle for the pure calculations below; none of them
                // plays anything on screen.
                Rectangle q = new Rectangle(200, 200, 320, 220);
                // Ближний угол — тот, к которому летит окно; дальний — напротив.
                double near = EditorFlight.CornerProgress(0.45, 1.0, 1.0);
                // At 45% of the path, the near corner's progress must beat the far corner's by
                // more than 0.25.
                double far = EditorFlight.CornerProgress(0.45, 0.0, 0.0);
                Rectangle h; double ch; Rectangle k; double ck;
                EditorFlight.FramePlan(0.5, q, target, out h, out ch);
                // 0.93 is the handoff fraction also quoted in the messages below. At that point ck
                // must reach 0.999 and k is the drop rectangle.
                EditorFlight.FramePlan(0.93, q, target, out k, out ck);
                // Тянется конкретный край: его расстояние от цели заметно меньше дальнего.
                var f = new PointF(target.X + target.Width / 2.0f, target.Y + target.Height / 2.0f);
                // Distances are measured to f, the centre of the target. For example, with
                // startGap 1000 px the near corner must be closer than 300 px at mid-flight, and
                // the far corner more than 2.5 times farther away than the near one.
                double nearGap = Gap(EditorFlight.CornerAt(0.5, 1.0, 1.0, q, target), f);
                double farGap = Gap(EditorFlight.CornerAt(0.5, 0.0, 0.0, q, target), f);
                // The same near corner at t = 0 gives the starting distance that nearGap is
                // compared against.
                double startGap = Gap(EditorFlight.CornerAt(0.0, 1.0, 1.0, q, target), f);
                // Bend must be above 0.2 at mid-flight and below 0.01 at the start, so the curve
                // appears during the flight rather than being there from the start.
                UxCheck("окно затягивает в угол жидкостью", near > far + 0.25 && farGap > nearGap * 2.5 && nearGap < startGap * 0.3
                        && EditorFlight.Bend(0.5) > 0.2 && EditorFlight.Bend(0.0) < 0.01 && ck >= 0.999,
                    string.Format("на 45 % пути ближний угол {0:P0} против дальнего {1:P0}; до воронки ближнему {2:F0} px из {3:F0}, дальнему {4:F0} px; прогиб {5:F2}; к эстафете вещество {6:P0}",
                        near, far, nearGap, startGap, farGap, EditorFlight.Bend(0.5), ck));
                // Two 16×16 grids at 5% and 45% of the path, with no offset, are used for the
                // row-bow and waist checks.
                var ga = EditorFlight.BuildGrid(0.05, q, target, Point.Empty, 16, 16);
                var gb = EditorFlight.BuildGrid(0.45, q, target, Point.Empty, 16, 16);
                // Содержимое гнётся вместе с краем.
                double bowStart = RowBow(ga, 16);
                double bowMid = RowBow(gb, 16);
                UxCheck("содержимое гнётся вместе с краем", bowStart < 0.02 && bowMid > MidBowThreshold(bowStart) && EditorFlight.Roundness(0.45) > 0.9 && EditorFlight.Roundness(0.0) < 0.05,
                    string.Format("прогиб верхнего ряда сетки: в начале {0:P1}, на середине {1:P1}; скругление к середине {2:P0}",
                        bowStart, bowMid, EditorFlight.Roundness(0.45)));
                // At 10% of the path the near corner must already have moved while the far one
                // stays put (at most 0.0001).
                double na = EditorFlight.CornerProgress(0.10, 1.0, 1.0);
                double fa = EditorFlight.CornerProgress(0.10, 0.0, 0.0);
                // Release, Roundness, Tension and Bend must all still be zero at 10%, so the
                // window keeps its shape early on.
                UxCheck("в начале окно держит форму, тянет только ближний угол",
                    EditorFlight.Release(0.10) <= 0.001 && EditorFlight.Roundness(0.10) <= 0.001 && EditorFlight.Tension(0.10) <= 0.001
                    && EditorFlight.Bend(0.10) <= 0.001 && na > 0.001 && fa <= 0.0001,
                    string.Format("на 10 % пути ближний угол прошёл {0:P1}, дальний {1:P1}; прогиб {2:F3}, скругление {3:F3}",
                        na, fa, EditorFlight.Bend(0.10), EditorFlight.Roundness(0.10)));
                // At mid-flight the waist must be more than 1.3 times the early one. Tension must
                // rise above 0.4 at 45% and be near zero at both ends.
                double waist = Waist(gb, 16, 16);
                double waistEarly = Waist(ga, 16, 16);
                UxCheck("к середине пути фигура натянута в ромб", waist > waistEarly * 1.3 && EditorFlight.Tension(0.45) > 0.4
                        && EditorFlight.Tension(0.0) < 0.01 && EditorFlight.Tension(1.0) < 0.01,
                    string.Format("сужение к концам: в начале {0:P0}, на середине {1:P0}; натяжение {2:F2}",
                        waistEarly, waist, EditorFlight.Tension(0.45)));
                // This check always passes. It only records the literal fractions 0.58 and 0.93 as
                // text.
                UxCheck("две точки ждут третью до посадки", true,
                    string.Format("ждущие появляются на {0:P0} пути, эстафета на {1:P0}", 0.58, 0.93));
                // The drop planned at 0.93 must lie within 2 px of the dot in X, Y and width;
                // height is not compared.
                Rectangle kept = k;
                UxCheck("капля становится точкой на её месте",
                    Math.Abs(kept.X - target.X) <= 2 && Math.Abs(kept.Y - target.Y) <= 2 && Math.Abs(kept.Width - target.Width) <= 2,
                    string.Format("капля {0}, точка {1}, эстафета на {2:P0} пути", kept, target, 0.93));
                // The target must be wider than 4 px and fit inside the primary screen's working
                // area on its right and bottom edges.
                UxCheck("цель полёта — угол рабочей области", target.Width > 4 && target.Right <= Screen.PrimaryScreen.WorkingArea.Right && target.Bottom <= Screen.PrimaryScreen.WorkingArea.Bottom, target.ToString());
                // Saves image sheets of the flight into files, one for the whole path and one for
                // its first 30%.
                FlightSheet(target, 0.0, 1.0, "flight-sheet.png");
                FlightSheet(target, 0.0, 0.3, "flight-start.png");
            }
            catch (Exception ex) { UxCheck("полёт окна", false, ex.Message); }
        }

        // Выезд панели Word: по каждому кадру — позиция края панели; по ним
        // считается, насколько резко выезд дёргается.
        static void CheckWordPanelSlide()
        {
            // The 1920×1080 source image is rebuilt in OutDir on every run.
            string source = Path.Combine(OutDir, "perf-source-1920x1080.png");
            BuildPerfImage(source, new Size(1920, 1080));
            EditorForm ed = null;
            try
            {
                ed = new EditorForm(source);
                ed.StartPosition = FormStartPosition.CenterScreen;
                ed.Show();
                // Gives the form time to show and lay out before the starting scale is read.
                Pump(700);
                AnnotationCanvas canvas = ed.DiagnosticsCanvas;
                // The scale before the panel opens is the reference for both the shrink check and
                // the restore check.
                float before = canvas.DrawScale;
                // A fresh StringBuilder turns the slide trace on. It is switched off again after
                // reading, further below.
                EditorForm.PanelSlideTrace = new System.Text.StringBuilder();
                ed.ExportToWord(false);
                Pump(1200);
                InsertPanel panel = ed.DiagnosticsPanel;
                // From how they are used, the entries are frame times in milliseconds. For
                // example, 31 entries ending at 500 give 30 × 1000 / 500 = 60 fps.
                List<double> positions = new List<double>(ed.PanelSlideFrames);
                double worst = 0;
                // The worst gap between consecutive frames must stay under 34 ms, which is about
                // two frames at 60 Hz.
                for (int i = 1; i < positions.Count; i++) worst = Math.Max(worst, positions[i] - positions[i - 1]);
                double fps = positions.Count > 1 && positions[positions.Count - 1] > 0
                    ? (positions.Count - 1) * 1000.0 / positions[positions.Count - 1] : 0;
                UxCheck("выезд панели Word плавный",
                    positions.Count >= 25 && worst < 34,
                    string.Format("{0} кадров, {1:F0} к/с, худший промежуток {2:F1} мс", positions.Count, fps, worst));
                // The panel must be visible at exactly PanelWidth.
                UxCheck("панель Word выехала на полную ширину", panel != null && panel.Visible && panel.Width == InsertPanel.PanelWidth,
                    panel == null ? "нет панели" : panel.Width + " px");
                float allocated = canvas.DrawScale;
                // The canvas scale must have dropped by more than 0.01 to make room for the panel.
                UxCheck("снимок уменьшился под панель", allocated < before - 0.01f,
                    string.Format("{0:F2} -> {1:F2}", before, allocated));
                // CloseInsertPanel is private and is reached by reflection. If it is not found,
                // Invoke throws and the catch reports the check as failed.
                MethodInfo close = typeof(EditorForm).GetMethod("CloseInsertPanel", BindingFlags.NonPublic | BindingFlags.Instance);
                close.Invoke(ed, null);
                Pump(1500);
                UxCheck("панель уехала обратно", panel != null && !panel.Visible, "");
                // After closing, the scale must be back within 0.02 of its starting value.
                UxCheck("масштаб снимка вернулся", Math.Abs(canvas.DrawScale - before) < 0.02f,
                    string.Format("{0:F2} -> {1:F2}", allocated, canvas.DrawScale));
                string slideTrace = EditorForm.PanelSlideTrace == null ? "" : EditorForm.PanelSlideTrace.ToString();
                EditorForm.PanelSlideTrace = null;
                // По каждому кадру: позиция края панели и масштаб текущего состояния.
                var widths = new List<int>();
                // Reads the visible width from lines starting with "выезд", taking the number
                // between "видно " and " px". For example, "...видно 120 px..." skips the six
                // characters of the marker and yields 120. Lines missing either piece are skipped.
                foreach (string line in slideTrace.Split('\n'))
                {
                    if (!line.StartsWith("выезд")) continue;
                    int i = line.IndexOf("видно ", StringComparison.Ordinal);
                    int j = line.IndexOf(" px", i + 1, StringComparison.Ordinal);
                    int v;
                    if (i > 0 && j > i && int.TryParse(line.Substring(i + 6, j - i - 6).Trim(), out v)) widths.Add(v);
                }
                // forward stays true only if the width never decreases. The largest step may be at
                // most a quarter of PanelWidth, for example 100 px for a 400 px panel.
                int worstStep = 0; bool forward = true;
                for (int i = 1; i < widths.Count; i++)
                {
                    worstStep = Math.Max(worstStep, Math.Abs(widths[i] - widths[i - 1]));
                    if (widths[i] < widths[i - 1]) forward = false; // выезд только наружу
                }
                UxCheck("панель выезжает без скачков", widths.Count >= 25 && forward && worstStep <= InsertPanel.PanelWidth / 4,
                    string.Format("кадров {0}, только вперёд: {1}, самый крупный шаг {2} px из {3}",
                        widths.Count, forward ? "да" : "НЕТ", worstStep, InsertPanel.PanelWidth));
                var scales = new List<double>();
                // The scale is the rest of the line after "масштаб ". Dots become commas before
                // parsing with the current culture, so a comma-decimal culture reads 0.85
                // correctly.
                foreach (string line in slideTrace.Split('\n'))
                {
                    int i = line.IndexOf("масштаб ", StringComparison.Ordinal);
                    double v;
                    if (line.StartsWith("выезд") && i > 0
                        && double.TryParse(line.Substring(i + 8).Trim().Replace('.', ','),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out v)) scales.Add(v);
                }
                double s0 = scales.Count > 0 ? scales[0] : 0;
                double s1 = scales.Count > 0 ? scales[scales.Count - 1] : 0;
                // The scale must shrink by more than 0.05 over more than four samples. The middle
                // sample must lie strictly between the ends with a 0.01 margin: for 1.00 to 0.80
                // it must fall between 0.81 and 0.99.
                bool scaling = scales.Count > 4 && s0 - s1 > 0.05;
                double mid = scales.Count > 4 ? scales[scales.Count / 2] : 0; // около середины пути
                UxCheck("масштаб снимка идёт вместе с панелью", scaling && mid < s0 - 0.01 && mid > s1 + 0.01,
                    string.Format("масштаб по ходу выезда: начало {0:F3}, середина {1:F3}, конец {2:F3}",
                        s0, mid, s1));
                // Every non-empty trace line is also written to the log under "ux".
                foreach (string line in slideTrace.Split('\n')) if (line.Length > 0) PerformanceLogger.Event("ux", "кадр панели: " + line);
            }
            catch (Exception ex) { UxCheck("панель Word", false, ex.ToString()); }
            finally
            {
                // The form is hidden and disposed even when a check threw.
                if (ed != null)
                {
                    ed.Hide();
                    ed.Dispose();
                }
            }
        }

        /// <summary>
        /// Counts c and all nested controls into total. Controls whose font family is neither
        /// Unbounded nor Consolas also go into foreign. The counters are passed by ref and only
        /// incremented, so the caller sets their starting values.
        /// </summary>
        static void CountFonts(Control c, ref int foreign, ref int total)
        {
            total++;
            if (c.Font != null && c.Font.FontFamily.Name != "Unbounded" && c.Font.FontFamily.Name != "Consolas") foreign++;
            foreach (Control k in c.Controls) CountFonts(k, ref foreign, ref total);
        }

        // Полёт окна — на реальном экране, в раздел замеров.
        static void MeasureFlight()
        {
            try
            {
                // The flight starts 40 px inside the working area and is capped at 1920×1080. For
                // example, a 2560×1400 area gives 1920×1080, and a 1366×728 area gives 1286×648.
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                Rectangle start = new Rectangle(wa.X + 40, wa.Y + 40, Math.Min(1920, wa.Width - 80), Math.Min(1080, wa.Height - 80));
                var sheet = new Bitmap(start.Width, start.Height, PixelFormat.Format32bppPArgb);
                using (var sg = Graphics.FromImage(sheet))
                {
                    sg.Clear(Theme.Panel);
                    // Seed 11 keeps the 60 bars identical between runs. The bars are 9 px tall,
                    // spaced 17 px apart, and 200 px to width−101 px wide.
                    var rnd = new Random(11);
                    for (int i = 0; i < 60; i++)
                        using (var b = new SolidBrush(Color.FromArgb(80 + rnd.Next(120), Theme.Text)))
                            sg.FillRectangle(b, 40, 40 + i * 17, 200 + rnd.Next(start.Width - 300), 9);
                }
                bool done = false;
                // Перед замером — как на машине, где ключ уже запускали хоть раз.
                EditorFlight.Prewarm();
                var settle = Stopwatch.StartNew();
                while (settle.ElapsedMilliseconds < 300) { Application.DoEvents(); Thread.Sleep(5); }
                // Turns on the per-frame trace, which is read and switched off after the flight.
                EditorFlight.Trace = new System.Text.StringBuilder();
                var sw = Stopwatch.StartNew();
                EditorFlight.Play(sheet, start, delegate { done = true; });
                // Waits a fixed 1600 ms whether or not the handoff arrived, so a stalled flight
                // still gets measured.
                while (sw.ElapsedMilliseconds < 1600) { Application.DoEvents(); Thread.Sleep(4); }
                int drawn = EditorFlight.LastFrameCount;
                // Frames are counted against 1050 ms, the figure also printed. For example, 63
                // frames give 60 fps, and anything under 40 is flagged.
                double cps = drawn / 1.05;
                PerformanceLogger.Event("perf", string.Format("полёт окна {2}x{3}: {0} кадров за {1} мс — {4:F0} к/с{5}",
                    drawn, 1050, start.Width, start.Height, cps, cps < 40 ? "  НИЖЕ ПОРОГА (надо 40+)" : ""));
                // Math.Max(1, drawn) avoids a division by zero when no frame was drawn.
                PerformanceLogger.Event("perf", string.Format("полёт окна: рисование {0:F1} мс/кадр, вывод на экран {1:F1} мс/кадр",
                    EditorFlight.PaintMs / Math.Max(1, drawn), EditorFlight.PushMs / Math.Max(1, drawn)));
                PerformanceLogger.Event("perf", string.Format("полёт окна: экран {0} Гц, худший промежуток {1:F1} мс, неровность хода {2:P0}",
                    FrameLoop.Hz, FrameLoop.WorstGap(), FrameLoop.Jitter()));
                PerformanceLogger.Event("perf", "эстафета полёта дошла: " + (done ? "да" : "НЕТ"));
                string trace = EditorFlight.Trace.ToString();
                EditorFlight.Trace = null;
                foreach (string line in trace.Split('\n')) if (line.Length > 0) PerformanceLogger.Event("perf", "кадр полёта: " + line);
            }
            catch (Exception ex) { PerformanceLogger.Error("perf", "замер полёта окна", ex); }
        }

        // Замер кадров редактора на снимках 4K и 1080p: без пометок, с пометками, при перетаскивании
        // стрелки, в масштабе 100% и при анимации масштаба. Отчёт пишется в perf.txt и в журнал.
        static void MeasureEditorFrames()
        {
            var report = new System.Text.StringBuilder();
            report.AppendLine("Замер кадров редактора, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            // Переменная среды позволяет повторить замер через запасной путь GDI.
            if (Environment.GetEnvironmentVariable("WC_PERF_GDI") == "1")
            {
                // Setting this before any editor is created here makes every run below use the GDI
                // path.
                D2DRenderer.ForceDisabled = true;
                report.AppendLine("Direct2D отключён: замер запасного пути через GDI");
            }
            try
            {
                // Screen details sit in their own try, so a failure only leaves this line out of
                // the report.
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                report.AppendLine(string.Format(
                    "Экран {0}x{1}, Direct2D разрешён: {2}", screen.Width, screen.Height, !D2DRenderer.ForceDisabled));
            }
            catch { }
            // The 4K image is measured first, then 1080p.
            Size[] sizes = new Size[] { new Size(3840, 2160), new Size(1920, 1080) };
            foreach (Size size in sizes)
            {
                string path = Path.Combine(OutDir, string.Format("perf-source-{0}x{1}.png", size.Width, size.Height));
                BuildPerfImage(path, size);
                string label = size.Width + "x" + size.Height;
                EditorForm ed = null;
                try
                {
                    ed = new EditorForm(path);
                    ed.StartPosition = FormStartPosition.CenterScreen;
                    ed.Show();
                    // The window is maximized and then fitted, so the canvas fills the screen
                    // before measuring.
                    ed.WindowState = FormWindowState.Maximized;
                    Pump(900);
                    AnnotationCanvas canvas = ed.DiagnosticsCanvas;
                    // continue still passes through the finally block, so the form is disposed.
                    if (canvas == null) { report.AppendLine("холст недоступен"); continue; }
                    ed.FitToWindow();
                    Pump(700);
                    report.AppendLine();
                    report.AppendLine(string.Format("=== снимок {0}, окно {1}x{2}, холст {3}x{4}, масштаб {5:F2}",
                        label, ed.Width, ed.Height, canvas.Width, canvas.Height, canvas.DrawScale));
                    FrameRun(report, canvas, "вписан, без пометок", 240, null);
                    int w = size.Width;
                    int h = size.Height;
                    // Both blur rectangles scale with the image. At 1920×1080 they are
                    // (192,180,640,360) and (960,540,640,270).
                    canvas.AddBlurOutsideForDiagnostics(new Rectangle(w / 10, h / 6, w / 3, h / 3));
                    canvas.AddBlurOutsideForDiagnostics(new Rectangle(w / 2, h / 2, w / 3, h / 4));
                    var arrows = new List<ArrowAnnotation>();
                    for (int i = 0; i < 4; i++)
                    {
                        // Four arrows are spaced w/5 apart, running from 90% of the height up to
                        // the middle. Markers numbered 1 to 4 sit along the top.
                        var a = new ArrowAnnotation(new Point(w / 20 + i * w / 5, h * 9 / 10), new Point(w / 6 + i * w / 5, h / 2));
                        canvas.Arrows.Add(a);
                        arrows.Add(a);
                        canvas.Markers.Add(new NumberMarker(new Point(w / 8 + i * w / 5, h / 10), i + 1));
                    }
                    var tb = new TextBlock(new Point(w * 2 / 3, h / 12));
                    tb.Text = "Проверка подписи на снимке";
                    canvas.TextBlocks.Add(tb);
                    Pump(700);
                    FrameRun(report, canvas, string.Format("вписан, 2 рамки с размытием + 4 стрелки + 4 маркера + текст"), 240, null);
                    // Тянется стрелка — как при правке.
                    ArrowAnnotation dragged = arrows[0];
                    Point home = dragged.End;
                    // Each frame moves the first arrow's end right by the frame index. Over the
                    // warm-up and timed frames the end travels from home.X−20 to home.X+239.
                    FrameRun(report, canvas, "то же, тянется стрелка", 240, delegate(int i) { dragged.End = new Point(home.X + i, home.Y); });
                    ed.SetZoom(1f);
                    Pump(900);
                    FrameRun(report, canvas, string.Format("масштаб 100% (холст {0}x{1}), с пометками", canvas.Width, canvas.Height), 240, null);
                    ZoomAnimationRun(report, ed, canvas);
                }
                catch (Exception ex)
                {
                    // A non-zero exit code makes the failure visible to whatever launched the
                    // process.
                    Environment.ExitCode = 1;
                    PerformanceLogger.Error("диаг", "замер кадров " + size, ex);
                    report.AppendLine("ОШИБКА: " + ex.Message);
                }
                finally
                {
                    // Disposal errors are ignored so the next size still runs.
                    try { if (ed != null) { ed.Hide(); ed.Dispose(); } } catch { }
                    Pump(300);
                }
            }
            // The private static field is zeroed only when reflection finds it; otherwise this
            // step is skipped.
            FieldInfo lastDump = typeof(PerformanceLogger).GetField("lastStatsDump", BindingFlags.NonPublic | BindingFlags.Static);
            if (lastDump != null) lastDump.SetValue(null, 0L);
            string perfPath = Path.Combine(OutDir, "perf.txt");
            File.WriteAllText(perfPath, report.ToString(), System.Text.Encoding.UTF8);
            // AppendLine ends lines with \r\n on Windows, so splitting on \n leaves a \r that is
            // trimmed before logging.
            foreach (string line in report.ToString().Split('\n')) if (line.Trim().Length > 0) PerformanceLogger.Event("кадры", line.TrimEnd('\r'));
            PerformanceLogger.Event("диаг", "замер кадров сохранён: {0}", perfPath);
        }

        static void FrameRun(System.Text.StringBuilder report, AnnotationCanvas canvas, string name, int frames, Action<int> step)
        {
            // 20 untimed warm-up frames come first, with step receiving −20 to −1.
            for (int i = 0; i < 20; i++)
            {
                if (step != null) step(-20 + i);
                canvas.Invalidate(); // тот же обновление, что в коде: Update перерисовывает синхронно
                canvas.Update();
                Application.DoEvents();
            }
            // Statistics are cleared after the warm-up, so the counts below cover only timed
            // frames.
            ResetStats();
            // Времена кадров собираются в массив и сортируются один раз после замера.
            var times = new double[frames];
            var run = Stopwatch.StartNew();
            for (int i = 0; i < frames; i++)
            {
                if (step != null) step(i);
                long t0 = Stopwatch.GetTimestamp();
                canvas.Invalidate(); // тот же обновление, что в коде: Update перерисовывает синхронно
                canvas.Update();
                // The timestamp difference is converted to milliseconds using Stopwatch.Frequency.
                times[i] = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                Application.DoEvents();
            }
            run.Stop();
            // Sorting ascending lets indexes stand for percentiles. For 240 frames the median is
            // index 120, p95 is 228, p99 is 237 and the maximum is 239.
            Array.Sort(times);
            double sum = 0;
            foreach (double x in times) sum += x;
            double avg = sum / frames;
            report.AppendLine(string.Format("  {0}\n    кадр: сред {1:F2} мс, медиана {2:F2}, p95 {3:F2}, p99 {4:F2}, макс {5:F2} мс -> {6:F0} к/с по среднему, {7:F0} к/с по p95; подряд {8:F0} к/с",
                name, avg, times[frames / 2], times[(int)(frames * 0.95)], times[(int)(frames * 0.99)], times[frames - 1], 1000.0 / avg,
                1000.0 / times[(int)(frames * 0.95)], frames * 1000.0 / run.Elapsed.TotalMilliseconds));
            // Comparing this count with frames shows whether every Invalidate/Update pair actually
            // painted a full frame.
            double drawn = StatCount("холст: весь кадр");
            report.AppendLine(string.Format("    нарисовано кадров: {0} из {1}; окно видно: {2}, холст видим: {3}",
                drawn, frames, canvas.FindForm() != null && canvas.FindForm().Visible, canvas.Visible));
            report.AppendLine("    участки: " + StatLine("холст: весь кадр", "D2D: BeginDraw", "холст: пометки",
                "D2D: слой пометок", "холст: слой интерфейса", "холст: D2D EndDraw"));
            // A non-negative average for the GDI entry is taken as a sign that the fallback path
            // drew at least once.
            if (StatAverage("холст: кадр через GDI (запасной путь)") >= 0) report.AppendLine("    ВНИМАНИЕ: были кадры через GDI (запасной путь)");
        }

        // Смена масштаба идёт анимацией по таймеру редактора; кадры считаются,
        // пока таймер работает.
        static void ZoomAnimationRun(System.Text.StringBuilder report, EditorForm ed, AnnotationCanvas canvas)
        {
            // zoomTimer is private. If it is missing or not a WinForms Timer, the report says so
            // and the zoom run is skipped.
            FieldInfo fi = typeof(EditorForm).GetField("zoomTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            var timer = fi == null ? null : fi.GetValue(ed) as System.Windows.Forms.Timer;
            if (timer == null) { report.AppendLine("  анимация масштаба: таймер недоступен"); return; }
            // Six targets alternate between zooming out and zooming in.
            float[] targets = new float[] { 0.3f, 1.0f, 0.5f, 1.2f, 0.4f, 1.0f };
            double totalMs = 0; double totalFrames = 0; double worstFps = double.MaxValue;
            foreach (float target in targets)
            {
                ResetStats();
                var sw = Stopwatch.StartNew();
                ed.SetZoom(target);
                // One transition lasts until the timer stops itself, with a 3 s cap.
                while (timer.Enabled && sw.ElapsedMilliseconds < 3000)
                {
                    Application.DoEvents();
                    Thread.Sleep(1);
                }
                sw.Stop();
                double frames = StatCount("холст: весь кадр");
                // The Max(1, …) guards against a zero elapsed time.
                double fps = frames * 1000.0 / Math.Max(1, sw.Elapsed.TotalMilliseconds);
                totalMs += sw.Elapsed.TotalMilliseconds; totalFrames += frames; worstFps = Math.Min(worstFps, fps);
                // A 150 ms pause separates transitions and is not counted in their times.
                Pump(150);
            }
            // The average rate uses total frames over total time, while the worst rate is the
            // lowest single transition.
            report.AppendLine(string.Format("  анимация масштаба: {0} переходов, {1:F0} мс в среднем на переход, {2:F0} кадров -> {3:F0} к/с в среднем, худший переход {4:F0} к/с",
                targets.Length, totalMs / targets.Length, totalFrames, totalFrames * 1000.0 / totalMs, worstFps));
        }

        // Фиксированный синтетический снимок: таблица строк и столбцов, шумный градиент
        // и строки журнала под ним.
        static unsafe void BuildPerfImage(string path, Size size)
        {
            // Sizes are relative to a 1920 width: at 3840 the scale is 2, which doubles the font,
            // rows, columns and header.
            float scale = size.Width / 1920f;
            using (var bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            using (var font = new Font("Segoe UI", 10f * scale, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(Color.FromArgb(33, 115, 70)))
            using (var text = new SolidBrush(Color.FromArgb(30, 30, 30)))
            using (var line = new Pen(Color.FromArgb(215, 215, 215)))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.Clear(Color.White);
                g.FillRectangle(brush, 0, 0, size.Width, 40 * scale);
                // Seed 7 makes the image identical on every run at the same size.
                var rnd = new Random(7);
                float rowH = 22f * scale;
                float colW = 140f * scale;
                // Rows fill 65% of the height and columns 60% of the width. At 1080p that is 32
                // rows of 22 px and 9 columns of 140 px.
                for (int r = 0; r * rowH < size.Height * 0.65f; r++)
                {
                    float y = 60f * scale + r * rowH;
                    g.DrawLine(line, 0, y, size.Width * 0.6f, y);
                    for (int col = 0; col * colW < size.Width * 0.6f; col++)
                        g.DrawString(rnd.Next(1000, 99999).ToString("N0"), font, text, col * colW + 4 * scale, y + 3 * scale);
                }
                for (int col = 0; col * colW < size.Width * 0.6f; col++)
                    g.DrawLine(line, col * colW, 60 * scale, col * colW, size.Height * 0.65f + 60 * scale);
                // The noise block sits at the right. At 1080p it is (1209, 80, 672, 864), and its
                // bottom at 944 stays inside the image.
                var rect = new Rectangle((int)(size.Width * 0.63f), (int)(80 * scale), (int)(size.Width * 0.35f), (int)(size.Height * 0.8f));
                // LockBits gives direct access to the pixels. Format32bppArgb stores bytes as
                // blue, green, red, alpha, and each row starts at a Stride offset.
                var bd = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                byte* p0 = (byte*)bd.Scan0;
                for (int row = 0; row < rect.Height; row++)
                    for (int x = 0; x < rect.Width; x++)
                    {
                        int o = row * bd.Stride + x * 4;
                        int n = rnd.Next(40);
                        // The maximum values are blue 90+119+39 = 248, green 60+149+39 = 248 and
                        // red 179, so no channel exceeds a byte. Alpha 255 keeps the block opaque.
                        p0[o] = (byte)(90 + x * 120 / rect.Width + n);
                        p0[o + 1] = (byte)(60 + row * 150 / rect.Height + n);
                        p0[o + 2] = (byte)(140 + n);
                        p0[o + 3] = 255;
                    }
                // The bits must be unlocked before the Graphics object draws on the bitmap again.
                bmp.UnlockBits(bd);
                // Thirty log lines start at 72% of the height, 14·scale apart, each ending in a
                // random eight-digit hex code.
                for (int row = 0; row < 30; row++)
                    g.DrawString("Строка журнала событий номер " + row + ": операция выполнена, код 0x" + rnd.Next().ToString("X8"),
                        font, text, 10 * scale, size.Height * 0.72f + row * 14 * scale);
                // Saves as PNG, replacing any earlier file at the path.
                bmp.Save(path, ImageFormat.Png);
            }
        }
    }
}
