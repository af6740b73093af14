/*
 * Runs in-process UI checks of the capture editor and of hotkey handling, and logs PASS or FAIL
 * lines through PerformanceLogger. The editor checks open EditorForm windows on solid-colored
 * bitmaps and lay them out on ScreenGeometry.ActiveWorkingArea. They judge each window by copying
 * a small central patch of its private canvas control from the screen and averaging it, so the
 * windows must be visible and uncovered. CheckEditorSwitch also reads EditorForm's private d2d
 * field and the static D2DRenderer.Creations counter to see which window holds a Direct2D
 * renderer. CheckComboCapture injects synthetic keystrokes with keybd_event into a live Controller
 * under temporarily overridden Settings, restores them afterwards, and each check ends with a
 * RESULT line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WindowCapture.Helpers;
using WindowCapture.Native;
using WindowCapture.Models;
using WindowCapture.UI;
using WindowCapture.Effects;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace WindowCapture.App
{
    public static partial class Diagnostics
    {
        // Проверка без запуска приложения: два редактора подряд, у каждого на экране должен
        // оставаться цвет своего снимка.
        static void CheckTwoEditors()
        {
            // Counts failing reports, plus one for an exception that stops the run; here it only
            // feeds the final RESULT line.
            int fails = 0;
            // Averages the middle fifth of the editor's canvas as it appears on screen. Example: a
            // 1000x800 client area at screen (100,50) gives a probe at (500,370) of size 200x160;
            // stepping by 4 in both directions samples 50*40 = 2000 pixels, and each channel mean
            // is truncated to an int.
            Func<Form, Color> average = f =>
            {
                // The canvas is private, so it is fetched by reflection; if the field is absent,
                // GetValue is called on null and throws, and the outer catch counts one failure.
                var canvas = (Control)typeof(EditorForm)
                    .GetField("canvas", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                var r = canvas.RectangleToScreen(canvas.ClientRectangle);
                var probe = new Rectangle(r.X + r.Width * 2 / 5, r.Y + r.Height * 2 / 5,
                    r.Width / 5, r.Height / 5);
                using (var bmp = new Bitmap(probe.Width, probe.Height, PixelFormat.Format32bppArgb))
                {
                    // CopyFromScreen reads what is actually composited on screen, so a blank
                    // surface or an overlapping window changes the average.
                    using (var gg = Graphics.FromImage(bmp)) gg.CopyFromScreen(probe.Location, Point.Empty, probe.Size);
                    long rs = 0, gs = 0, bs = 0; int n = 0;
                    for (int y = 0; y < bmp.Height; y += 4)
                        for (int x = 0; x < bmp.Width; x += 4)
                        {
                            var p = bmp.GetPixel(x, y); rs += p.R; gs += p.G; bs += p.B; n++;
                        }
                    // A Black result fails both color tests below.
                    return n == 0 ? Color.Black : Color.FromArgb((int)(rs / n), (int)(gs / n), (int)(bs / n));
                }
            };
            // The snapshot fills are (220,30,30) and (30,60,220), well inside these bounds, while
            // black or white fails both; the blue test admits green up to 119, and the blue fill
            // uses 60.
            Func<Color, bool> isRed = c => c.R > 150 && c.G < 90 && c.B < 90;
            Func<Color, bool> isBlue = c => c.B > 150 && c.R < 90 && c.G < 120;
            // Logs the measured color on failure and increments the captured fails counter.
            Action<string, bool, Color> report = (name, ok, col) =>
            {
                if (ok) PerformanceLogger.Event("два редактора", "PASS: {0}", name);
                else { PerformanceLogger.Event("два редактора", "FAIL: {0}: {1},{2},{3}", name, col.R, col.G, col.B); fails++; }
            };

            // Each editor takes half the working area less margins: with a 1920-wide area each is
            // 920 px wide, the first at Left+20 and the second at Left+980.
            var work = ScreenGeometry.ActiveWorkingArea;
            EditorForm f1 = null, f2 = null;
            try
            {
                using (var b1 = new Bitmap(700, 450, PixelFormat.Format32bppArgb))
                using (var b2 = new Bitmap(700, 450, PixelFormat.Format32bppArgb))
                using (var p1 = new GraphicsPath())
                using (var p2 = new GraphicsPath())
                {
                    using (var gg = Graphics.FromImage(b1)) gg.Clear(Color.FromArgb(220, 30, 30));
                    using (var gg = Graphics.FromImage(b2)) gg.Clear(Color.FromArgb(30, 60, 220));
                    // Each path covers the whole bitmap, so the editor receives a full rectangular
                    // selection of its snapshot.
                    p1.AddRectangle(new Rectangle(Point.Empty, b1.Size));
                    p2.AddRectangle(new Rectangle(Point.Empty, b2.Size));

                    // The screen is read only after Show and Pump(900), so the first frame has
                    // been given time to appear.
                    f1 = new EditorForm(b1, p1);
                    f1.StartPosition = FormStartPosition.Manual;
                    f1.Bounds = new Rectangle(work.Left + 20, work.Top + 20, work.Width / 2 - 40, work.Height - 60);
                    f1.Show();
                    Pump(900);
                    report("первый снимок виден", isRed(average(f1)), average(f1));

                    f2 = new EditorForm(b2, p2);
                    f2.StartPosition = FormStartPosition.Manual;
                    f2.Bounds = new Rectangle(work.Left + work.Width / 2 + 20, work.Top + 20, work.Width / 2 - 40, work.Height - 60);
                    f2.Show();
                    Pump(900);
                    report("второй снимок виден", isBlue(average(f2)), average(f2));

                    // Re-measures the first editor after the second opened, to catch one window's
                    // surface replacing or clearing the other's.
                    report("первый снимок остался при втором", isRed(average(f1)), average(f1));

                    // возврат к первому окну
                    f1.Activate(); Pump(600);
                    // After reactivation both editors are checked; the inactive one must still
                    // show its own image.
                    report("первый снимок после возврата к нему", isRed(average(f1)), average(f1));
                    report("второй снимок, когда активен первый", isBlue(average(f2)), average(f2));

                    // закрытие второго окна не должно утащить поверхность первого
                    f2.Close(); f2.Dispose(); f2 = null;
                    // The second editor is closed and disposed, then the first is measured again.
                    Pump(900);
                    // Invalidate(true) also invalidates child controls, so the canvas repaints and
                    // the last check sees a fresh frame rather than stale pixels.
                    f1.Invalidate(true);
                    Pump(400);
                    report("первый снимок после закрытия второго", isRed(average(f1)), average(f1));
                }
            }
            catch (Exception ex)
            {
                // An exception ends the sequence, skips the remaining reports and counts as a
                // single failure.
                fails++;
                PerformanceLogger.Error("два редактора", "проверка", ex);
            }
            finally
            {
                // f2 is null here when it was already closed in the normal path; each close sits
                // in its own try so a failure closing one form still lets the other close.
                try { if (f2 != null) { f2.Close(); f2.Dispose(); } } catch { }
                try { if (f1 != null) { f1.Close(); f1.Dispose(); } } catch { }
            }
            PerformanceLogger.Event("два редактора", "RESULT: {0}; FAIL={1}",
                fails == 0 ? "PASS" : "FAIL", fails);
        }

        // Проверка переключения между открытыми редакторами, восстановления после потери
        // устройства Direct2D, четырех открытых редакторов и очень широкого снимка.
        static void CheckEditorSwitch()
        {
            // Collects failures from every sub-check; a nonzero total sets the process exit code
            // to 1 at the end.
            int fails = 0;
            // Returns the same middle-fifth rectangle as in CheckTwoEditors; it is computed once
            // per window and reused, so later reads look at fixed screen coordinates.
            Func<Form, Rectangle> probeOf = f =>
            {
                var canvas = (Control)typeof(EditorForm)
                    .GetField("canvas", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                var r = canvas.RectangleToScreen(canvas.ClientRectangle);
                return new Rectangle(r.X + r.Width * 2 / 5, r.Y + r.Height * 2 / 5,
                    r.Width / 5, r.Height / 5);
            };
            // Samples every 6th pixel to keep polling loops fast: a 200x160 probe gives 34*27 =
            // 918 samples.
            Func<Rectangle, Color> readColor = probe =>
            {
                using (var bmp = new Bitmap(probe.Width, probe.Height, PixelFormat.Format32bppArgb))
                {
                    using (var gg = Graphics.FromImage(bmp)) gg.CopyFromScreen(probe.Location, Point.Empty, probe.Size);
                    long rs = 0, gs = 0, bs = 0; int n = 0;
                    for (int y = 0; y < bmp.Height; y += 6)
                        for (int x = 0; x < bmp.Width; x += 6)
                        {
                            var p = bmp.GetPixel(x, y); rs += p.R; gs += p.G; bs += p.B; n++;
                        }
                    return n == 0 ? Color.Black : Color.FromArgb((int)(rs / n), (int)(gs / n), (int)(bs / n));
                }
            };
            Func<Color, bool> isRed = c => c.R > 150 && c.G < 90 && c.B < 90;
            Func<Color, bool> isBlue = c => c.B > 150 && c.R < 90 && c.G < 120;

            var work = ScreenGeometry.ActiveWorkingArea;
            EditorForm a = null, b = null;
            try
            {
                using (var bmpA = new Bitmap(1400, 900, PixelFormat.Format32bppArgb))
                using (var bmpB = new Bitmap(1400, 900, PixelFormat.Format32bppArgb))
                using (var pathA = new GraphicsPath())
                using (var pathB = new GraphicsPath())
                {
                    using (var gg = Graphics.FromImage(bmpA)) gg.Clear(Color.FromArgb(220, 30, 30));
                    using (var gg = Graphics.FromImage(bmpB)) gg.Clear(Color.FromArgb(30, 60, 220));
                    pathA.AddRectangle(new Rectangle(Point.Empty, bmpA.Size));
                    pathB.AddRectangle(new Rectangle(Point.Empty, bmpB.Size));

                    a = new EditorForm(bmpA, pathA);
                    a.StartPosition = FormStartPosition.Manual;
                    a.Bounds = new Rectangle(work.Left + 20, work.Top + 20, work.Width / 2 - 40, work.Height - 60);
                    a.Show();
                    Pump(900);

                    b = new EditorForm(bmpB, pathB);
                    b.StartPosition = FormStartPosition.Manual;
                    b.Bounds = new Rectangle(work.Left + work.Width / 2 + 20, work.Top + 20, work.Width / 2 - 40, work.Height - 60);
                    b.Show();
                    Pump(900);

                    var probeA = probeOf(a);
                    var probeB = probeOf(b);

                    // переключаемся много раз подряд
                    var creations0 = D2DRenderer.Creations;
                    // creations0 is the renderer creation count before switching; gap* track how
                    // long each activation takes, black counts bad polls, frames counts all polls.
                    var gapMax = 0d; var gapSum = 0d; int black = 0, frames = 0;
                    // Six activations alternate a, b, a, b, a, b, so the loop ends with b active.
                    for (int i = 0; i < 6; i++)
                    {
                        var target = i % 2 == 0 ? a : b;
                        // The timed span covers Activate plus a single DoEvents, not the repaint
                        // that may follow.
                        var act = Stopwatch.StartNew();
                        target.Activate();
                        Application.DoEvents();
                        act.Stop();
                        gapSum += act.Elapsed.TotalMilliseconds;
                        gapMax = Math.Max(gapMax, act.Elapsed.TotalMilliseconds);
                        var sw = Stopwatch.StartNew();
                        // For 400 ms after each activation both probes are polled repeatedly; each
                        // pass counts as one frame.
                        while (sw.ElapsedMilliseconds < 400)
                        {
                            var ca = readColor(probeA);
                            var cb = readColor(probeB);
                            frames++;
                            // A frame is wrong if either window lacks its color, so flicker in the
                            // inactive window counts too.
                            bool wrong = !isRed(ca) || !isBlue(cb);
                            if (wrong)
                            {
                                black++;
                                // Only the first five wrong frames are logged, with their timing
                                // and colors, to keep the log short.
                                if (black <= 5)
                                    PerformanceLogger.Event("переключение", "  кадр {0} мс после активации {1}: первое {2},{3},{4}, второе {5},{6},{7}",
                                        sw.ElapsedMilliseconds, i + 1, ca.R, ca.G, ca.B, cb.R, cb.G, cb.B);
                            }
                            Application.DoEvents();
                        }
                    }
                    var creations1 = D2DRenderer.Creations;
                    PerformanceLogger.Event("переключение",
                        "6 переключений: активация в среднем {0:F0} мс, худшая {1:F0} мс; устройство Direct2D создано {2} раз; кадров не своего цвета {3} из {4}",
                        gapSum / 6, gapMax, creations1 - creations0, black, frames);
                    // Three separate failures: any wrong frame, any new Direct2D device during
                    // switching, or a worst activation over 60 ms.
                    if (black > 0) fails++;
                    if (creations1 - creations0 > 0) fails++;
                    if (gapMax > 60) fails++;

                    // восстановление после потери устройства
                    var d2dField = typeof(EditorForm).GetField("d2d", BindingFlags.Instance | BindingFlags.NonPublic);
                    // True only when the d2d field exists and holds a D2DRenderer whose IsReady is
                    // true; a missing field makes it false for every window.
                    Func<EditorForm, bool> hasD2D = f =>
                    {
                        var renderer = d2dField == null ? null : d2dField.GetValue(f) as WindowCapture.Effects.D2DRenderer;
                        return renderer != null && renderer.IsReady;
                    };
                    a.Activate();
                    Pump(200);
                    // Device loss is simulated only when a renderer is present; otherwise
                    // hasD2D(a) is false and the recovery check fails.
                    var d2d = d2dField == null ? null : d2dField.GetValue(a) as WindowCapture.Effects.D2DRenderer;
                    if (d2d != null)
                        d2d.SimulateDeviceLost();
                    a.Invalidate(true);
                    Pump(600);
                    // Recovery needs both a ready renderer again and the red snapshot visible
                    // after the repaint.
                    bool recovered = hasD2D(a) && isRed(readColor(probeA));
                    PerformanceLogger.Event("переключение", "{0}: после потери устройства поверхность поднялась, снимок на месте",
                        recovered ? "PASS" : "FAIL");
                    if (!recovered) fails++;

                    // Четыре открытых редактора: самое старое окно отдает свою поверхность.
                    var extras = new List<EditorForm>();
                    try
                    {
                        // b is activated first so that a is the least recently active of the four
                        // windows when the extras open.
                        b.Activate();
                        Pump(200);
                        // n=0 opens a green editor at Left+30, n=1 a yellow one at Right-470, each
                        // 440x300; with a and b that makes four open editors.
                        for (int n = 0; n < 2; n++)
                        {
                            var bmpN = new Bitmap(500, 300, PixelFormat.Format32bppArgb);
                            using (var gg = Graphics.FromImage(bmpN)) gg.Clear(n == 0 ? Color.FromArgb(30, 200, 60) : Color.FromArgb(230, 200, 30));
                            var pathN = new GraphicsPath();
                            pathN.AddRectangle(new Rectangle(Point.Empty, bmpN.Size));
                            var fn = new EditorForm(bmpN, pathN);
                            fn.StartPosition = FormStartPosition.Manual;
                            fn.Bounds = new Rectangle(n == 0 ? work.Left + 30 : work.Right - 470, work.Top + 30, 440, 300);
                            fn.Show();
                            Pump(700);
                            extras.Add(fn);
                        }
                        // Expected outcome: a has given up its renderer, yet its red image stays
                        // on screen, while b and both extras still hold ready renderers.
                        bool oldLost = !hasD2D(a);                       // самое старое отдало поверхность
                        bool firstKept = isRed(readColor(probeA));       // и снимок остался в окне
                        bool othersHave = hasD2D(b) && hasD2D(extras[0]) && hasD2D(extras[1]);
                        // возвращение в первое окно
                        bool returned = false;
                        int returnTry = 0;
                        // Up to three activation attempts of 400 ms each, stopping once a is
                        // Form.ActiveForm; returned is only logged, while the pass condition is
                        // backIsD2D.
                        while (returnTry < 3 && !returned)
                        {
                            a.Activate();
                            Pump(400);
                            returned = Form.ActiveForm == a;
                            returnTry++;
                        }
                        // Passing requires a to regain a ready renderer and still show red.
                        bool backIsD2D = hasD2D(a) && isRed(readColor(probeA));
                        if (!backIsD2D)
                            PerformanceLogger.Event("переключение", "  возврат: активно ли первое окно {0}, на Direct2D {1}",
                                returned, hasD2D(a));
                        // All four conditions must hold; any miss adds one failure.
                        bool fourOk = oldLost && firstKept && othersHave && backIsD2D;
                        PerformanceLogger.Event("переключение", "{0}: четыре редактора — давний отдал поверхность {1}, снимок на месте {2}, остальные на Direct2D {3}, вернулся {4}",
                            fourOk ? "PASS" : "FAIL", oldLost, firstKept, othersHave, backIsD2D);
                        if (!fourOk) fails++;
                    }
                    finally
                    {
                        // The extras are closed even if a check threw; that exception then reaches
                        // the outer catch.
                        foreach (var fn in extras)
                            try { fn.Close(); fn.Dispose(); } catch { }
                    }
                    Pump(300);

                    // очень широкий снимок должен быть виден
                    EditorForm tall = null;
                    try
                    {
                        // A 17000x300 green snapshot tests display of a very wide image in a
                        // window of nearly full working-area width.
                        var bmpT = new Bitmap(17000, 300, PixelFormat.Format32bppArgb);
                        using (var gg = Graphics.FromImage(bmpT)) gg.Clear(Color.FromArgb(30, 200, 60));
                        var pathT = new GraphicsPath();
                        pathT.AddRectangle(new Rectangle(Point.Empty, bmpT.Size));
                        tall = new EditorForm(bmpT, pathT);
                        tall.StartPosition = FormStartPosition.Manual;
                        tall.Bounds = new Rectangle(work.Left + 40, work.Top + 40, work.Width - 80, work.Height / 2);
                        tall.Show();
                        Pump(1500);
                        // середина окна
                        var tallProbe = probeOf(tall);
                        // A strip 4 px tall centered in the probe; with a step of 6, readColor
                        // samples only its top row, e.g. 34 pixels for a 200-wide probe.
                        var middle = readColor(new Rectangle(tallProbe.X, tallProbe.Y + tallProbe.Height / 2 - 2,
                            tallProbe.Width, 4));
                        var tallBounds = tall.Bounds;
                        using (var bmpT2 = new Bitmap(tallBounds.Width, tallBounds.Height, PixelFormat.Format32bppArgb))
                        {
                            // The whole window area is saved as d2dswitch-wide.png under OutDir
                            // for visual inspection.
                            using (var gg = Graphics.FromImage(bmpT2)) gg.CopyFromScreen(tallBounds.Location, Point.Empty, tallBounds.Size);
                            bmpT2.Save(Path.Combine(OutDir, "d2dswitch-wide.png"), ImageFormat.Png);
                        }
                        // The fill (30,200,60) passes these bounds; the Direct2D state is logged
                        // but not required.
                        bool tallOk = middle.G > 150 && middle.R < 90 && middle.B < 120;  // зеленая подложка
                        PerformanceLogger.Event("переключение", "{0}: снимок 17000x300 виден (Direct2D {1}), в середине {2},{3},{4}",
                            tallOk ? "PASS" : "FAIL", hasD2D(tall), middle.R, middle.G, middle.B);
                        if (!tallOk) fails++;
                    }
                    finally
                    {
                        // Close errors are swallowed so the remaining steps still run.
                        if (tall != null) { try { tall.Close(); tall.Dispose(); } catch { } }
                    }
                    Pump(300);

                    // после закрытия второго окна первое должно оставаться своего цвета
                    b.Close(); b.Dispose(); b = null;
                    // With b closed, a alone is polled for 400 ms; every non-red frame counts.
                    var sw2 = Stopwatch.StartNew();
                    int blackAfter = 0, framesAfter = 0;
                    while (sw2.ElapsedMilliseconds < 400)
                    {
                        framesAfter++;
                        var ca = readColor(probeA);
                        if (!isRed(ca)) blackAfter++;
                        Application.DoEvents();
                    }
                    PerformanceLogger.Event("переключение", "после закрытия второго: кадров не своего цвета {0} из {1}",
                        blackAfter, framesAfter);
                    if (blackAfter > 0) fails++;
                }
            }
            catch (Exception ex)
            {
                fails++;
                PerformanceLogger.Error("переключение", "проверка", ex);
            }
            finally
            {
                // b is null here when it was already closed in the normal path; each close has its
                // own try.
                try { if (b != null) { b.Close(); b.Dispose(); } } catch { }
                try { if (a != null) { a.Close(); a.Dispose(); } } catch { }
            }
            // Any failure marks the process exit code as 1 before the RESULT line is written.
            if (fails > 0) Environment.ExitCode = 1;
            PerformanceLogger.Event("переключение", "RESULT: {0}; FAIL={1}",
                fails == 0 ? "PASS" : "FAIL", fails);
        }
        // Проверка захвата сочетанием клавиш, без запуска приложения: сочетание принимается
        // только с установленными модификаторами, ни недостающий, ни лишний модификатор подложку
        // не открывает; проверяются режимы переключателя и удержания.
        static void CheckComboCapture()
        {
            int fails = 0;
            // The four settings are saved here and restored in the finally block whatever happens.
            int oldKey = Settings.ActivationKey, oldMods = Settings.ActivationModifiers;
            string oldName = Settings.ActivationKeyName;
            bool oldHold = Settings.HoldToCapture;
            Controller controller = null;
            // Sends one key event, with flag 2 for release, then calls Pump(40) so successive
            // events reach the controller one by one.
            Action<byte, bool> press = (vk, up) =>
            {
                WinApi.keybd_event(vk, 0, up ? (uint)2 : 0, UIntPtr.Zero);   // 2 = KEYEVENTF_KEYUP
                Pump(40);
            };
            // Like report in the editor checks, but without a measured value.
            Action<string, bool> expect = (name, ok) =>
            {
                if (ok) PerformanceLogger.Event("сочетание", "PASS: {0}", name);
                else { PerformanceLogger.Event("сочетание", "FAIL: {0}", name); fails++; }
            };
            try
            {
                // сочетание Ctrl+Shift+F13 в режиме переключателя
                Settings.ActivationKey = 0x7C;
                // 6 is the modifier mask used for the test combination; the key name only labels
                // it.
                Settings.ActivationModifiers = 6;
                Settings.ActivationKeyName = "Ctrl+Shift+F13";
                Settings.HoldToCapture = false;
                // The Controller is created only after the test settings are in place.
                controller = new Controller();
                Pump(300);

                // только ctrl, без shift
                press(0xA2, false); press(0x7C, false); press(0x7C, true); press(0xA2, true);
                Pump(500);
                expect("Ctrl+F13 (не хватает Shift) подложку не открывает", !controller.IsCapturing);

                // нужное сочетание и сверх него alt
                press(0xA2, false); press(0xA0, false); press(0xA4, false); press(0x7C, false);
                press(0x7C, true); press(0xA4, true); press(0xA0, true); press(0xA2, true);
                Pump(500);
                expect("Ctrl+Alt+Shift+F13 (лишний Alt) подложку не открывает", !controller.IsCapturing);

                // нужное сочетание, клавиши держат
                press(0xA2, false); press(0xA0, false); press(0x7C, false);

                // Checked while all three keys are still down.
                Pump(600);
                expect("Ctrl+Shift+F13 открывает подложку", controller.IsCapturing);

                // в режиме переключателя отпускание не закрывает, закрывает повтор сочетания
                press(0x7C, true); press(0xA0, true); press(0xA2, true);
                // In toggle mode capture must stay open after every key is released.
                Pump(300);
                expect("отпускание в режиме переключателя подложку не закрывает", controller.IsCapturing);
                // Pressing and releasing the whole combination a second time must close capture.
                press(0xA2, false); press(0xA0, false); press(0x7C, false); press(0x7C, true);
                press(0xA0, true); press(0xA2, true);
                Pump(600);
                expect("повтор сочетания закрывает подложку", !controller.IsCapturing);

                // удержание: открыта, пока держат, автоповтор клавиши (повторные нажатия без
                // отпускания между ними) закрывать не должен, только само отпускание
                Settings.HoldToCapture = true;
                // Hold mode is switched on for the same controller, and the combination is pressed
                // again and held.
                press(0xA2, false); press(0xA0, false); press(0x7C, false);
                Pump(600);
                bool heldOpened = controller.IsCapturing;
                // Two extra key-downs with no release between them imitate keyboard autorepeat.
                press(0x7C, false); press(0x7C, false);
                Pump(200);
                bool stillOpen = controller.IsCapturing;
                // Only the main key is released while the modifiers stay down; that alone must
                // close capture.
                press(0x7C, true);
                Pump(500);
                bool closedOnRelease = !controller.IsCapturing;
                // Modifiers are released after the reading, so they do not affect the result.
                press(0xA0, true); press(0xA2, true);
                expect("удержание: открыта, пока зажата, автоповтор не мешает, отпустил — закрылась",
                    heldOpened && stillOpen && closedOnRelease);
            }
            catch (Exception ex)
            {
                fails++;
                PerformanceLogger.Error("сочетание", "проверка", ex);
            }
            finally
            {
                try
                {
                    // Sends key-up for each key the test presses, so none stays logically down if
                    // the sequence stopped midway; errors are ignored.
                    byte[] all = { 0x7C, 0xA4, 0xA0, 0xA2 };
                    foreach (byte vk in all) WinApi.keybd_event(vk, 0, 2, UIntPtr.Zero);
                }
                catch { }
                // The controller is disposed before the original settings are written back.
                try { if (controller != null) controller.Dispose(); } catch { }
                Settings.ActivationKey = oldKey;
                Settings.ActivationModifiers = oldMods;
                Settings.ActivationKeyName = oldName;
                Settings.HoldToCapture = oldHold;
            }
            // A failure sets exit code 1, as in CheckEditorSwitch.
            if (fails > 0) Environment.ExitCode = 1;
            PerformanceLogger.Event("сочетание", "RESULT: {0}; FAIL={1}", fails == 0 ? "PASS" : "FAIL", fails);
        }

        /// <summary>
        /// Fills the whole bitmap with tone and draws 2 px white grid lines every 40 px, starting
        /// at 0. Example: 100x80 gets vertical lines at x = 0, 40, 80 and horizontal ones at y = 0,
        /// 40. The caller owns the returned bitmap.
        /// </summary>
        static Bitmap TestPicture(int width, int height, Color tone)
        {
            var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var gg = Graphics.FromImage(bmp))
            using (var fill = new SolidBrush(tone))
            using (var line = new Pen(Color.White, 2))
            {
                gg.FillRectangle(fill, 0, 0, width, height);
                for (int x = 0; x < width; x += 40) gg.DrawLine(line, x, 0, x, height);
                for (int y = 0; y < height; y += 40) gg.DrawLine(line, 0, y, width, y);
            }
            return bmp;
        }
    }
}
