/*
 * Runs a set of user-experience self-checks for the capture app and writes their evidence as PNG
 * files in OutDir and as PerformanceLogger events. Several checks put real windows on screen, let
 * them settle through Pump, and measure the result: centring, what is drawn, animation geometry
 * and frame rate, and whether closing on program exit is cancelled. Other checks work without
 * visible windows: CheckWindowReveal reflects over the assembly and scans constructor IL, and
 * CheckWordThread times the message loop. The grid helpers score a mesh of points for how far a
 * row bows and how narrow its edges are. Each check reports through UxCheck or the logger and
 * swallows its own exceptions, so one failure does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.UI;

namespace WindowCapture.App
{
    public static partial class Diagnostics
    {
        /// <summary>
        /// Saves a PNG of the form as drawn by DrawToBitmap; any error is logged under the given
        /// file name and is not rethrown.
        /// </summary>
        private static void ShotWindow(Form f, string name)
        {
            try
            {
                // Forms smaller than 2 px in either direction are skipped, so no degenerate bitmap
                // is created.
                if (f.Width < 2 || f.Height < 2) return;
                using (Bitmap shot = new Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(shot, new Rectangle(0, 0, f.Width, f.Height));
                    shot.Save(Path.Combine(OutDir, name), ImageFormat.Png);
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("диаг", "снимок окна " + name, ex); }
        }

        /// <summary>
        /// Builds a fake page image, then renders 40 EditorFlight frames with t spread from first
        /// to last and tiles them 8 across and 5 down. Each cell is 20% of the working area, so a
        /// 1920x1040 area gives 384x208 cells and a 3072x1040 sheet.
        /// </summary>
        private static void FlightSheet(Rectangle target, double first, double last, string name)
        {
            try
            {
                Rectangle screen = Screen.PrimaryScreen.WorkingArea;
                // Takes a 1200x800 box centred in the working area; the intersection trims it when
                // the area is smaller.
                Rectangle crop = new Rectangle(screen.X + screen.Width / 2 - 600, screen.Y + screen.Height / 2 - 400, 1200, 800);
                crop = Rectangle.Intersect(crop, screen);
                using (Bitmap source = new Bitmap(crop.Width, crop.Height, PixelFormat.Format32bppPArgb))
                {
                    Graphics g = Graphics.FromImage(source); try
                    {
                    g.Clear(Theme.Panel);
                    using (SolidBrush b = new SolidBrush(Theme.Field)) g.FillRectangle(b, 0, 0, source.Width, 42);
                    using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, 24, 14, 120, 14);
                    // The fixed seed draws the same bars on every run, so sheets from different
                    // runs can be compared.
                    Random rnd = new Random(7);
                    for (int row = 0; row < 26; row++)
                    {
                        int y = 70 + row * 26;
                        // Alpha runs from 70 to 189 and bar width from 120 up to 120 less than the
                        // full width, which makes the lines look like uneven text.
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(70 + rnd.Next(120), Theme.Text)))
                            g.FillRectangle(b, 40, y, 120 + rnd.Next(source.Width - 240), 10);
                    }
                    }
                    finally { g.Dispose(); }
                    // The cell size is taken from the whole working area, so every thumbnail keeps
                    // the screen's aspect ratio.
                    double ratio = 0.20;
                    int pw = (int)(screen.Width * ratio), ph = (int)(screen.Height * ratio);
                    using (MeshWarp warp = new MeshWarp(source))
                    using (Bitmap frame = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppPArgb))
                    using (Bitmap sheet = new Bitmap(pw * 8, ph * 5, PixelFormat.Format32bppPArgb))
                    {
                        g = Graphics.FromImage(sheet); try
                        {
                        g.Clear(Color.FromArgb(24, 26, 30));
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        for (int i = 0; i < 40; i++)
                        {
                            // Dividing by 39 makes i = 0 land exactly on first and i = 39 on last;
                            // with 0 and 1 the step is about 0.026.
                            double t = first + (last - first) * i / 39.0;
                            // Cells run left to right, then down; i = 13 gives column 5, row 1.
                            Rectangle cell = new Rectangle(i % 8 * pw, i / 8 * ph, pw, ph);
                            using (Pen pen = new Pen(Color.FromArgb(60, 255, 255, 255))) g.DrawRectangle(pen, cell);
                            // SourceCopy is needed because a transparent brush under normal
                            // blending would leave the previous frame visible; with it every pixel
                            // is reset to transparent.
                            using (Graphics fg = Graphics.FromImage(frame)) { fg.CompositingMode = CompositingMode.SourceCopy; using (SolidBrush sb = new SolidBrush(Color.FromArgb(0, 0, 0, 0))) fg.FillRectangle(sb, 0, 0, frame.Width, frame.Height); }
                            // The frame matches the working area, so crop and target are passed in
                            // screen terms and screen.Location gives the offset.
                            EditorFlight.RenderFrame(frame, new Rectangle(0, 0, frame.Width, frame.Height), warp, crop, target, screen.Location, t);
                            // The full frame is scaled down into its cell using the bicubic mode
                            // set above.
                            g.DrawImage(frame, cell, new Rectangle(0, 0, frame.Width, frame.Height), GraphicsUnit.Pixel);
                            // Each cell is labelled with its t to two decimals.
                            using (SolidBrush b2 = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
                            using (Font f = new Font("Consolas", 9f))
                                g.DrawString(t.ToString("F2"), f, b2, cell.X + 4, cell.Y + 4);
                        }
                        }
                        finally { g.Dispose(); }
                        string path = Path.Combine(OutDir, name);
                        sheet.Save(path, ImageFormat.Png);
                        PerformanceLogger.Event("ux", "кадры полёта: " + path);
                    }
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("ux", "лист кадров полёта", ex); }
        }

        /// <summary>
        /// Measures how much the first grid row sags: row 0 runs from index 0 to index cols. The
        /// largest distance of an interior point from the chord is divided by the chord length.
        /// With a=(0,0), b=(100,0) and p=(50,5), d = 500, so the result is 500/100/100 = 0.05.
        /// </summary>
        private static double RowBow(PointF[] grid, int cols)
        {
            PointF a = grid[0], b = grid[cols];
            double chord = Gap(a, b);
            // Chords shorter than 1 px count as unbent, which avoids dividing by almost zero.
            if (chord < 1) return 0;
            double bow = 0;
            for (int i = 1; i < cols; i++)
            {
                PointF p = grid[i];
                // The cross product magnitude equals chord length times the point's perpendicular
                // distance, so a single division gives the distance and a second one scales it to
                // the chord.
                double d = Math.Abs((b.X - a.X) * (a.Y - p.Y) - (a.X - p.X) * (b.Y - a.Y));
                bow = Math.Max(bow, d / chord / chord);
            }
            return bow;
        }

        /// <summary>
        /// The limit is never below 0.03 and otherwise four times the starting bow; a start of 0.02
        /// gives 0.08.
        /// </summary>
        private static double MidBowThreshold(double start) { return Math.Max(0.03, start * 4.0); }

        /// <summary>
        /// The grid has rows+1 rows of cols+1 points. The result is how much narrower the top and
        /// bottom rows are, on average, than the middle row. Middle 200 with edges 180 gives 0.1;
        /// edges wider than the middle clamp to 0.
        /// </summary>
        private static double Waist(PointF[] grid, int cols, int rows)
        {
            double mid = RowWidth(grid, cols, rows / 2);
            if (mid < 1) return 0;
            double edges = (RowWidth(grid, cols, 0) + RowWidth(grid, cols, rows)) / 2.0;
            return Math.Max(0, 1.0 - edges / mid);
        }

        /// <summary>
        /// Adds up the segment lengths along one row; each row holds cols+1 points, which gives the
        /// row*(cols+1) offset.
        /// </summary>
        private static double RowWidth(PointF[] grid, int cols, int row)
        {
            double w = 0;
            for (int i = 0; i < cols; i++) w += Gap(grid[row * (cols + 1) + i], grid[row * (cols + 1) + i + 1]);
            return w;
        }

        /// <summary>
        /// Plain Euclidean distance between two points.
        /// </summary>
        private static double Gap(PointF a, PointF b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Every non-abstract Form type in this assembly must either be named in
        /// WindowReveal.Attached or call AppIcon.Apply directly from one of its constructors. Types
        /// named in the list are exempt. Any type that fails sets the process exit code to 1, and
        /// all failures are logged by name.
        /// </summary>
        private static void CheckWindowReveal()
        {
            try
            {
            // Matching is on the simple type name, so an exemption covers every type with that
            // name in any namespace.
            HashSet<string> listed = new HashSet<string> { "FrozenOverlay", "InsertIndicator", "EditorFlight", "TrayFlight", "ToastNotification", "Curtain", "Pump", "WordBadge", "CaptureArrival", "KeepsContentProbe", "ResizeCover", "UpdateCard", "WordPanel", "AssignmentInstructionForm", "AnimationSurface" };
            // GetMethod by name alone throws if Apply is overloaded; the outer catch then logs the
            // check as failed.
            int waveToken = typeof(AppIcon).GetMethod("Apply").MetadataToken;
            List<string> bare = new List<string>();
            int forms = 0;
            foreach (Type type in typeof(Diagnostics).Assembly.GetTypes())
            {
                if (!typeof(Form).IsAssignableFrom(type) || type.IsAbstract) continue;
                if (listed.Contains(type.Name)) continue;
                forms++;
                // Only direct calls in a constructor body are seen; a call made through another
                // method that the constructor invokes does not count.
                bool ok = WindowReveal.Attached.Contains(type.Name);
                foreach (ConstructorInfo c in type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (ok) break;
                    ok = CallsMethod(c, waveToken);
                }
                if (!ok) bare.Add(type.Name);
            }
            // A non-zero exit code lets whatever started the diagnostics detect the failure
            // without reading the log.
            if (bare.Count > 0) Environment.ExitCode = 1;
            PerformanceLogger.Event("диаг", "волна появления: окон {0}, без волны {1}{2}", forms, bare.Count, bare.Count == 0 ? "" : " — " + string.Join(", ", bare.ToArray()));
            }
            catch (Exception ex) { PerformanceLogger.Error("диаг", "проверка волны появления", ex); }
        }

        /// <summary>
        /// Finds a call or callvirt opcode whose 4-byte operand equals the token. Methods with no
        /// body, such as abstract or extern ones, return false, as does any exception.
        /// </summary>
        private static bool CallsMethod(MethodBase method, int token)
        {
            try
            {
                MethodBody body = method.GetMethodBody();
                if (body == null) return false;
                byte[] il = body.GetILAsByteArray();
                if (il == null) return false;
                // The bound makes sure four operand bytes follow i. The scan goes byte by byte
                // without decoding instructions, so bytes inside other operands are examined as
                // well.
                for (int i = 0; i + 4 < il.Length; i++)
                {
                    // call и callvirt
                    if (il[i] != 0x28 && il[i] != 0x6F) continue;
                    // Operands are little-endian; bytes 0x01, 0x00, 0x00, 0x06 give 0x06000001.
                    int operand = il[i + 1] | il[i + 2] << 8 | il[i + 3] << 16 | il[i + 4] << 24;
                    if (operand == token) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Выход из программы не отменяется волной.
        /// </summary>
        private static void CheckExitNotBlocked()
        {
            // Puts a plain form far off-screen with the reveal effect forced on and attached, then
            // raises FormClosing twice without really closing it. A program-exit close must not be
            // cancelled; the cancel state of a user close is only reported.
            Form f = null;
            try
            {
                bool wasEnabled = WindowReveal.Enabled;
                WindowReveal.Enabled = true;
                f = new Form(); f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-32000, -32000); f.Size = new Size(320, 240);
                WindowReveal.Attach(f);
                f.Show();
                Pump(120);
                // OnFormClosing is protected, so reflection is the way to run the closing
                // handlers; they report through the Cancel flag of the args object, which is read
                // afterwards.
                MethodInfo onClosing = typeof(Form).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic);
                FormClosingEventArgs programExit = new FormClosingEventArgs(CloseReason.ApplicationExitCall, false);
                onClosing.Invoke(f, new object[] { programExit });
                FormClosingEventArgs userClose = new FormClosingEventArgs(CloseReason.UserClosing, false);
                onClosing.Invoke(f, new object[] { userClose });
                // The previous Enabled value is put back before the verdict is recorded.
                WindowReveal.Enabled = wasEnabled;
                UxCheck("выход из программы не отменяется волной", !programExit.Cancel, string.Format("закрытие по выходу: отмена {0}; закрытие человеком: отмена {1} (там волна уместна)", programExit.Cancel ? "ДА" : "нет", userClose.Cancel ? "да" : "нет"));
            }
            catch (Exception ex) { UxCheck("выход из программы не отменяется волной", false, ex.Message); }
            finally { try { if (f != null) { f.Hide(); f.Dispose(); } } catch { } }
        }

        /// <summary>
        /// Keeps the Word worker busy with a job that never returns, then checks that the main
        /// message loop still turns over quickly. Over 700 ms the longest gap between loop passes
        /// must stay under 120 ms.
        /// </summary>
        private static void CheckWordThread()
        {
            try
            {
                WordWorker.Start();
                ManualResetEvent busy = new ManualResetEvent(false);
                WordWorker.Post(delegate
                {
                    System.Threading.Thread.MemoryBarrier();
                    busy.Set();
                    while (true) System.Threading.Thread.Sleep(1000);
                });
                // The result of the wait is ignored; if the job has not started within 2 s, the
                // timing runs anyway.
                busy.WaitOne(2000);

                Stopwatch clock = Stopwatch.StartNew();
                double worst = 0.0, prev = 0.0;
                while (clock.ElapsedMilliseconds < 700)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(1);
                    double now = clock.Elapsed.TotalMilliseconds;
                    // Iterations at 10.2 ms and 131.0 ms give a gap of 120.8 ms, which fails the
                    // check.
                    worst = Math.Max(worst, now - prev);
                    prev = now;
                }
                UxCheck("работа с Word не держит главную нить", worst < 120.0, string.Format("худшая задержка главной нити при занятой нити Word — {0:F0} мс", worst));
            }
            catch (Exception ex) { UxCheck("работа с Word не держит главную нить", false, ex.Message); }
        }

        /// <summary>
        /// Прилёт снимка: открывается живым путём и играет так же, как для человека.
        /// </summary>
        private static void CheckCaptureArrival()
        {
            // First opens an invisible editor on a blue bitmap and checks its placement, its
            // snapshot and the arrival geometry. It then saves an arrival sheet and plays a real
            // arrival on a second editor to check frame count and rate. Both editors are hidden
            // and disposed in finally blocks.
            EditorForm editor = null;
            try
            {
                Rectangle area = ScreenGeometry.ActiveWorkingArea;
                Rectangle source = new Rectangle(area.X + 40, area.Y + 40, 420, 300);
                // The bitmap is at least 600x500 and 20 px larger than the source box; an area at
                // the origin gives 600x500.
                Bitmap bitmap = new Bitmap(Math.Max(600, source.Right + 20), Math.Max(500, source.Bottom + 20), PixelFormat.Format32bppArgb);
                try
                {
                    using (GraphicsPath path = new GraphicsPath())
                    {
                        using (Graphics g = Graphics.FromImage(bitmap))
                        using (SolidBrush blue = new SolidBrush(Color.FromArgb(255, 70, 120, 180)))
                            g.FillRectangle(blue, 0, 0, bitmap.Width, bitmap.Height);
                        path.AddRectangle(new Rectangle(20, 20, source.Width, source.Height));
                        editor = new EditorForm(bitmap, path);
                    }
                }
                finally { bitmap.Dispose(); }
                // Zero opacity lets the editor be shown and laid out without being seen.
                editor.Opacity = 0;
                editor.Show();
                Pump(400);

                // Редактор открывается по центру рабочей области: здесь сначала проверка места, потом самого прилёта.
                Rectangle window = editor.WindowOnScreen();
                // The left margin minus the right margin is zero when centred. In a 0..1920 area a
                // window at 470..1470 gives 470 - 450 = 20, which fails the 2 px tolerance.
                int shiftX = window.Left - area.Left - (area.Right - window.Right);
                int shiftY = window.Top - area.Top - (area.Bottom - window.Bottom);
                UxCheck("редактор открывается по центру экрана", Math.Abs(shiftX) <= 2 && Math.Abs(shiftY) <= 2, string.Format("сдвиг {0}x{1} px, окно {2}", shiftX, shiftY, window));
                Rectangle picture = editor.ImageOnScreen();
                UxCheck("место картинки внутри окна", window.Contains(picture), string.Format("картинка {0}, окно {1}", picture, window));

                using (Bitmap frame = editor.ShotForReveal())
                {
                    // The snapshot is the size of the window, so the picture rectangle is moved
                    // into window-local coordinates and clipped to the snapshot.
                    Rectangle board = new Rectangle(picture.X - window.X, picture.Y - window.Y, picture.Width, picture.Height);
                    board.Intersect(new Rectangle(0, 0, frame.Width, frame.Height));
                    long background = 0, sampled = 0;
                    // Samples every 7 px inside a 2 px margin. The check needs more than 50
                    // samples and fewer than a quarter of them matching the field background in
                    // RGB; alpha is ignored.
                    for (int y = board.Top + 2; y < board.Bottom - 2; y += 7)
                        for (int x = board.Left + 2; x < board.Right - 2; x += 7)
                        {
                            sampled++;
                            Color c = frame.GetPixel(x, y);
                            if (c.R == AnnotationCanvas.EditorBack.R && c.G == AnnotationCanvas.EditorBack.G && c.B == AnnotationCanvas.EditorBack.B) background++;
                        }
                    UxCheck("картинка нарисована в снимке окна", sampled > 50 && background * 4 < sampled, string.Format("точек фона {0} из {1}", background, sampled));
                }

                using (Bitmap chrome = editor.ArrivalChrome())
                {
                    // Probes the centre of the picture in the chrome-only frame, where the field
                    // colour is expected rather than the image.
                    Point probe = new Point(picture.X - window.X + picture.Width / 2, picture.Y - window.Y + picture.Height / 2);
                    Color centre = chrome.GetPixel(probe.X, probe.Y);
                    Color back = AnnotationCanvas.EditorBack;
                    // The tolerance is ceil(25.5) + 2 = 28 per channel.
                    int leak = (int)Math.Ceiling(255.0 * 0.10) + 2;
                    UxCheck("на месте картинки в кадре прилёта — фон поля", Math.Abs(centre.R - back.R) <= leak && Math.Abs(centre.G - back.G) <= leak && Math.Abs(centre.B - back.B) <= leak, centre.ToString());
                }

                // И сам перенос: снимок стартует со своего места на экране, садится ровно на своё место в окне и едет по дуге.
                Rectangle from = ScreenGeometry.ToScreen(new Rectangle(20, 20, source.Width, source.Height));
                // Frame is sampled at both ends with a 1.5 px tolerance; at the start the height
                // is not compared.
                RectangleF s0 = CaptureArrival.Frame(0.0, from, picture);
                RectangleF s1 = CaptureArrival.Frame(1.0, from, picture);
                UxCheck("снимок стартует со своего места на экране", Math.Abs(s0.X - from.X) < 1.5 && Math.Abs(s0.Y - from.Y) < 1.5 && Math.Abs(s0.Width - from.Width) < 1.5, string.Format("{0} вместо {1}", Rectangle.Round(s0), from));
                UxCheck("снимок садится ровно на своё место в окне", Math.Abs(s1.X - picture.X) < 1.5 && Math.Abs(s1.Y - picture.Y) < 1.5 && Math.Abs(s1.Width - picture.Width) < 1.5 && Math.Abs(s1.Height - picture.Height) < 1.5, string.Format("{0} вместо {1}", Rectangle.Round(s1), picture));
                RectangleF mid = CaptureArrival.Frame(0.4, from, picture);
                double sx = mid.X + mid.Width / 2.0, sy = mid.Y + mid.Height / 2.0;
                double fromX = from.X + from.Width / 2.0, fromY = from.Y + from.Height / 2.0;
                double hx = picture.X + picture.Width / 2.0, hy = picture.Y + picture.Height / 2.0;
                double pathLength = Math.Sqrt((hx - fromX) * (hx - fromX) + (hy - fromY) * (hy - fromY));
                // Perpendicular distance of the t = 0.4 centre from the straight line between the
                // two centres, in pixels. With start (0,0), end (100,0) and mid (50,10):
                // 100*10/100 = 10, which passes the 6 px limit.
                double away = pathLength < 1 ? 0 : Math.Abs((hx - fromX) * (fromY - sy) - (fromX - sx) * (hy - fromY)) / pathLength;
                UxCheck("снимок идёт по дуге, а не по прямой", away > 6, string.Format("отклонение {0:F0} px на пути {1:F0} px", away, pathLength));
                // At t = 0.484 the snapshot must already be within 18% of the path from its
                // target, while ChromeProgress is still zero at that t.
                RectangleF appearAt = CaptureArrival.Frame(0.484, from, picture);
                double distance = Math.Sqrt(Math.Pow(appearAt.X + appearAt.Width / 2.0 - hx, 2) + Math.Pow(appearAt.Y + appearAt.Height / 2.0 - hy, 2));
                UxCheck("окно проявляется на подлёте", distance < pathLength * 0.18, string.Format("до места {0:F0} px из {1:F0}", distance, pathLength));
                UxCheck("до этого окна не видно", CaptureArrival.ChromeProgress(0.484) <= 0.001 && CaptureArrival.ChromeProgress(1.0) > 0.999, "");

                // Declared outside the using block so the three source bitmaps are freed before
                // saving; the sheet has its own finally.
                Bitmap sheet;
                using (Bitmap capture = editor.CaptureCopy())
                using (Bitmap chrome = editor.ArrivalChrome())
                using (Bitmap overlay = editor.ArrivalOverlay())
                {
                    sheet = CaptureArrival.Sheet(capture, from, chrome, overlay, picture, window, 6, 5);
                }
                try
                {
                    string file = Path.Combine(OutDir, "arrival-sheet.png");
                    sheet.Save(file, ImageFormat.Png);
                    PerformanceLogger.Event("ux", "кадры прилёта: {0}", file);
                }
                finally { sheet.Dispose(); }

                EditorForm viewer = null;
                try
                {
                    Rectangle viewerFrom = new Rectangle(18, 18, 300, 220);
                    using (Bitmap source2 = new Bitmap(400, 300, PixelFormat.Format32bppArgb))
                    using (GraphicsPath path2 = new GraphicsPath())
                    {
                        using (Graphics g = Graphics.FromImage(source2))
                        using (SolidBrush brown = new SolidBrush(Color.FromArgb(255, 180, 120, 70)))
                            g.FillRectangle(brown, 0, 0, source2.Width, source2.Height);
                        path2.AddRectangle(viewerFrom);
                        viewer = new EditorForm(source2, path2);
                    }
                    DateTime began = DateTime.UtcNow;
                    // Zeroing the counter makes it reflect only this arrival.
                    CaptureArrival.LastFrameCount = 0;
                    CaptureArrival.Open(viewer, viewerFrom);
                    // 1780 ms gives the animation time to finish and hand visibility back to the
                    // editor.
                    Pump(1780);
                    double elapsed = (DateTime.UtcNow - began).TotalMilliseconds;
                    UxCheck("прилёт доигрывает и отдаёт видимость редактору", CaptureArrival.LastFrameCount > 20 && !viewer.IsDisposed && viewer.Opacity > 0.99, string.Format("кадров {0}, прозрачность {1:F2}, {2:0} мс", CaptureArrival.LastFrameCount, viewer.Opacity, elapsed));
                    // The expected count is 580 ms at the refresh rate, capped at 120 Hz. At 60 Hz
                    // it is 34, so at least 28 frames are needed (80% is 27.2); above 120 Hz it is
                    // 69, so 56 are needed.
                    int idealCount = Math.Min(120, FrameLoop.Hz) * 580 / 1000;
                    UxCheck("прилёт идёт по частоте экрана", CaptureArrival.LastFrameCount >= idealCount * 0.8 && FrameLoop.WorstGap() < 60.0, string.Format("{0} кадров из {1} при {2} Гц, худший промежуток {3:F0} мс, дрожание {4:F1} мс", CaptureArrival.LastFrameCount, idealCount, FrameLoop.Hz, FrameLoop.WorstGap(), FrameLoop.Jitter()));
                }
                catch (Exception ex) { UxCheck("настоящий прилёт", false, ex.ToString()); }
                finally { if (viewer != null) { try { viewer.Hide(); viewer.Dispose(); } catch { } } }
            }
            catch (Exception ex) { UxCheck("прилёт снимка в редактор", false, ex.ToString()); }
            finally { if (editor != null) { try { editor.Hide(); editor.Dispose(); } catch { } } }
        }
    }
}
