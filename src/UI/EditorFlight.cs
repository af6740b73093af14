/*
 * Animates a captured editor window flying into the insert indicator's dot, drawn through a
 * hidden, click-through, non-activating layered window owned by its own STA thread. Play makes
 * sure that thread and form exist, posts Start to the thread and waits briefly for the first
 * frame. Start binds the shot to a MeshWarp, reuses or allocates a DIB-backed canvas covering the
 * stage, then runs FrameLoop with Step. Step calls Present, which rebuilds the mesh geometry,
 * redraws only a dirty rectangle and pushes it with UpdateLayeredWindow. At fixed points on the t
 * scale, Step calls InsertIndicator.Await and then the caller's onFinished, each once per flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    /// <summary>Полёт снимка окна редактора в точку вставки.
    /// Рисуется в прозрачном слоёном окне на отдельной нити.</summary>
    public sealed class EditorFlight : Form
    {
        /// <summary>
        /// Total flight length in milliseconds handed to FrameLoop.Run; the timing constants below
        /// are positions on the t scale, where the fade in RenderFrame reaches zero at t = 1.
        /// </summary>
        internal const int DurationMs = 1050;
        /// <summary>
        /// Every corner arrives at its target at this t, onFinished fires here, and the frame then
        /// fades linearly, e.g. t = 0.965 gives fade 0.5.
        /// </summary>
        internal const double HandoverAt = 0.93;
        /// <summary>
        /// Up to this t the shot is copied unchanged at its original place instead of being warped.
        /// </summary>
        private const double FlatUntil = 0.02;
        /// <summary>
        /// InsertIndicator.Await is called once when t first reaches this value.
        /// </summary>
        internal const double AwaitAt = 0.58;
        // Задержка старта уголка растёт к верхнему левому: дальние от точки
        // уголки трогаются позже, вход получается диагональным
        private const double Lead = 0.34;
        /// <summary>
        /// Release stays 0 until this t, then rises over the next 0.36 of t, so bending, pinching
        /// and rounding start only after it.
        /// </summary>
        private const double HoldUntil = 0.1;
        private const double FreeAt = 0.46;
        internal const int GridCols = 16;
        internal const int GridRows = 16;
        /// <summary>
        /// Corner radius in pixels at the start of a flight; Play rescales it to the window's
        /// monitor, e.g. 8 × 144 / 96 = 12 at 144 DPI. Static, so every flight uses the value from
        /// the latest Play.
        /// </summary>
        internal static double StartCorner = 8;
        /// <summary>
        /// The flying shot; owned by the form from Start until the end of that flight or until the
        /// next Start.
        /// </summary>
        private Bitmap art;
        /// <summary>
        /// GDI+ view over the DIB's pixel bits, so drawing into it writes straight into the memory
        /// the layered window reads.
        /// </summary>
        private Bitmap canvas;
        private IntPtr dib;
        private IntPtr memoryDc;
        /// <summary>
        /// Bitmap that memoryDc held before the DIB was selected; put back before the DC is
        /// deleted.
        /// </summary>
        private IntPtr previousBitmap;
        private MeshWarp warp;
        private Rectangle from;
        private Rectangle to;
        private Rectangle stage;
        private Action onFinished;
        /// <summary>
        /// One-shot flags for the handover and the Await call, reset by every Start.
        /// </summary>
        private bool handedOver;
        private bool awaited;
        /// <summary>
        /// Frame count returned by FrameLoop.Run for the latest flight.
        /// </summary>
        public static int LastFrameCount;
        // Проба цены кадра: время на отрисовку и на вывод в окно
        internal static double PaintMs;
        internal static double PushMs;
        /// <summary>
        /// When not null, Present appends one line per frame with t, dirty size and paint time.
        /// </summary>
        internal static StringBuilder Trace;
        /// <summary>
        /// Created once by EnsureThread and reused for every later flight.
        /// </summary>
        private static Thread uiThread;
        private static EditorFlight instance;
        /// <summary>
        /// Set by Step after a frame is pushed, or by the failure path in Play; Play waits on it.
        /// </summary>
        private static readonly ManualResetEvent firstFrame = new ManualResetEvent(false);
        /// <summary>
        /// Signalled by the flight thread once the form's handle exists, or once creation has
        /// failed.
        /// </summary>
        private static readonly ManualResetEvent ready = new ManualResetEvent(false);

        private EditorFlight()
        {
            // Starts tiny and off screen; Start moves it onto the stage and pushes a frame before
            // showing it.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(-3000, -3000, 10, 10);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // Layered means pixels come only from UpdateLayeredWindow with per-pixel alpha,
                // transparent lets mouse input pass through, and no-activate plus tool window keep
                // focus and taskbar untouched.
                CreateParams request = base.CreateParams;
                // WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT
                request.ExStyle |= 0x08000000 | 0x00080000 | 0x00000080 | 0x00000020;
                return request;
            }
        }

        /// <summary>
        /// Show does not take focus from the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Starts the flight thread and warms MeshWarp ahead of time, then has the thread allocate
        /// and clear a surface for the active working area, so a first flight of the same stage
        /// size can reuse it. Failures are only logged.
        /// </summary>
        public static void Prewarm()
        {
            try
            {
                EnsureThread();
                MeshWarp.Prewarm();
                EditorFlight form = instance;
                // Posted rather than called because the form and its GDI objects belong to the
                // flight thread.
                if (form != null && form.IsHandleCreated) form.BeginInvoke((Action)(() => { try { form.PrepareSurface(); } catch (Exception error) { WindowCapture.App.PerformanceLogger.Error("вставка", "поверхность полёта", error); } }));
            }
            catch (Exception error)
            {
                WindowCapture.App.PerformanceLogger.Error("вставка", "подготовка полёта", error);
            }
        }

        /// <summary>
        /// Runs on the caller's thread. onFinished is called directly on the early-exit and
        /// exception paths below; otherwise it runs on the flight thread from Step, or from the
        /// catch in the posted call if Start throws. The shot is disposed here on failure and
        /// otherwise belongs to the flight.
        /// </summary>
        public static void Play(Bitmap windowShot, Rectangle windowBounds, Action onFinished)
        {
            try
            {
                if (windowShot == null) { if (onFinished != null) onFinished(); return; }
                EnsureThread();
                EditorFlight target = instance;
                // If the thread could not create the form, the flight is skipped but the callback
                // still runs.
                if (target == null || target.IsDisposed || !target.IsHandleCreated) { windowShot.Dispose(); if (onFinished != null) onFinished(); return; }
                Rectangle dot = InsertIndicator.DotTarget();
                // Radius scales with the DPI at the window's centre, e.g. 8 × 120 / 96 = 10 px at
                // 120 DPI.
                StartCorner = 8.0 * WinApi.MonitorDpi(new Point(windowBounds.X + windowBounds.Width / 2, windowBounds.Y + windowBounds.Height / 2)) / 96.0;
                // Reset before posting so the wait below cannot return on the previous flight's
                // signal.
                firstFrame.Reset();
                // If Start throws, the shot is disposed, any waiter is released and the callback
                // still runs.
                target.BeginInvoke((Action)(() => { try { target.Start(windowShot, windowBounds, dot, onFinished); } catch (Exception error) { WindowCapture.App.PerformanceLogger.Error("вставка", "полёт окна", error); windowShot.Dispose(); firstFrame.Set(); if (onFinished != null) onFinished(); } }));
                // Ждём первый кадр, прежде чем окно редактора закроется,
                // но не дольше четверти секунды
                firstFrame.WaitOne(250);
            }
            catch (Exception error)
            {
                WindowCapture.App.PerformanceLogger.Error("вставка", "полёт окна редактора", error);
                if (windowShot != null) windowShot.Dispose();
                if (onFinished != null) onFinished();
            }
        }

        /// <summary>
        /// Only the first call creates the thread; later calls return at once.
        /// </summary>
        private static void EnsureThread()
        {
            if (uiThread != null) return;
            uiThread = new Thread(() =>
            {
                try
                {
                    instance = new EditorFlight();
                    // Reading Handle forces the window handle onto this thread, so BeginInvoke can
                    // marshal work to it; Application.Run then pumps messages with no main form
                    // for the thread's lifetime.
                    IntPtr created = instance.Handle;
                    ready.Set();
                    Application.Run();
                }
                catch (Exception error)
                {
                    ready.Set();
                    WindowCapture.App.PerformanceLogger.Error("вставка", "нить полёта", error);
                }
            });
            // Background, so the thread does not keep the process alive; STA as Windows Forms
            // requires.
            uiThread.IsBackground = true;
            uiThread.Name = "Autoformat: полёт окна";
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            // Waits up to 3 s; if that times out, instance may still be null and Play falls back
            // to calling onFinished at once.
            ready.WaitOne(3000);
        }

        /// <summary>
        /// Runs on the flight thread and calls FrameLoop.Run directly, so hiding and releasing the
        /// shot below follow its return.
        /// </summary>
        private void Start(Bitmap shot, Rectangle bounds, Rectangle dot, Action finished)
        {
            // Clears anything left from an earlier Start before taking the new shot.
            if (warp != null) { warp.Dispose(); warp = null; }
            if (art != null) art.Dispose();
            art = shot; warp = new MeshWarp(art);
            from = bounds; to = dot; onFinished = finished; handedOver = false; awaited = false;
            LastFrameCount = 0; PaintMs = 0; PushMs = 0;
            stage = Stage(bounds, dot);
            EnsureSurface();
            // The t = 0 frame is pushed before Show, so the window has content when it appears.
            Bounds = stage; Present(0);
            // Показ и подъём наверх делаются один раз, дальше окно только прячется
            if (!Visible) { Show(); WinApi.KeepOnTop(Handle); }
            LastFrameCount = FrameLoop.Run(DurationMs, Step);
            // Only the shot and mesh are freed; the surface stays for the next flight.
            Hide();
            if (warp != null) { warp.Dispose(); warp = null; }
            if (art != null) { art.Dispose(); art = null; }
        }

        // Поверхность живёт между полётами и пересоздаётся только при смене размера сцены
        private void EnsureSurface()
        {
            // Same size means reuse even if the stage moved, because all drawing uses
            // stage-relative coordinates.
            if (canvas != null && canvas.Width == stage.Width && canvas.Height == stage.Height) return;
            ReleaseSurface();
            WinApi.BITMAPINFOHEADER info = new WinApi.BITMAPINFOHEADER
            { biSize = 40, biWidth = stage.Width, biHeight = -stage.Height, biPlanes = 1, biBitCount = 32, biCompression = 0 };
            IntPtr bits;
            IntPtr screen = WinApi.GetDC(IntPtr.Zero);
            try
            {
                dib = WinApi.CreateDIBSection(screen, ref info, 0, out bits, IntPtr.Zero, 0);
                if (dib == IntPtr.Zero || bits == IntPtr.Zero) throw new InvalidOperationException("CreateDIBSection вернул пусто");
                memoryDc = WinApi.CreateCompatibleDC(screen);
                // The DIB must be selected into memoryDc because UpdateLayeredWindow reads its
                // source pixels from that DC.
                previousBitmap = WinApi.SelectObject(memoryDc, dib);
            }
            finally { WinApi.ReleaseDC(IntPtr.Zero, screen); }
            // Stride width × 4 matches the 32-bit DIB rows; premultiplied ARGB matches the
            // per-pixel alpha format Present passes to UpdateLayeredWindow.
            canvas = new Bitmap(stage.Width, stage.Height, stage.Width * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
        }

        /// <summary>
        /// Order matters: drop the GDI+ wrapper, put the old bitmap back into the DC before
        /// deleting it, and delete the DIB last, once it is no longer selected.
        /// </summary>
        private void ReleaseSurface()
        {
            if (canvas != null) { canvas.Dispose(); canvas = null; }
            if (memoryDc != IntPtr.Zero)
            {
                if (previousBitmap != IntPtr.Zero) WinApi.SelectObject(memoryDc, previousBitmap);
                WinApi.DeleteDC(memoryDc); memoryDc = IntPtr.Zero; previousBitmap = IntPtr.Zero;
            }
            if (dib != IntPtr.Zero) { WinApi.DeleteObject(dib); dib = IntPtr.Zero; }
        }

        // Сцена — рабочая область активного монитора вместе с окном и точкой,
        // в пределах виртуального экрана
        internal static Rectangle Stage(Rectangle from, Rectangle to)
        {
            Rectangle stage = ScreenGeometry.ActiveWorkingArea;
            if (!from.IsEmpty) stage = Rectangle.Union(stage, from);
            if (!to.IsEmpty) stage = Rectangle.Union(stage, to);
            stage = Rectangle.Intersect(stage, SystemInformation.VirtualScreen);
            // If the intersection is empty or thinner than 2 px, for example when everything lies
            // off the virtual screen, the stage falls back to the union of window and dot.
            if (stage.Width < 2 || stage.Height < 2) stage = Rectangle.Union(from, to);
            return stage;
        }

        private void PrepareSurface()
        {
            // With both rectangles empty the stage is just the active working area, clipped to the
            // virtual screen.
            stage = Stage(Rectangle.Empty, Rectangle.Empty);
            EnsureSurface();
            using (Graphics graphics = Graphics.FromImage(canvas))
            {
                // SourceCopy is needed: filling with alpha 0 in the default blending mode would
                // leave the old pixels as they were.
                graphics.CompositingMode = CompositingMode.SourceCopy;
                using (SolidBrush clear = new SolidBrush(Color.FromArgb(0, 0, 0, 0))) graphics.FillRectangle(clear, 0, 0, canvas.Width, canvas.Height);
            }
        }

        private void Step(double t)
        {
            // Guard for a call after the shot has been released.
            if (art == null) return;
            Present(t); firstFrame.Set();
            if (!awaited && t >= AwaitAt) { awaited = true; InsertIndicator.Await(); }
            // The callback is read into a local and invoked only once per flight, guarded by
            // handedOver.
            if (!handedOver && t >= HandoverAt) { handedOver = true; Action done = onFinished; if (done != null) done(); }
        }

        /// <summary>
        /// Smoothstep from t = 0.1 to t = 0.46; e.g. t = 0.28 gives p = 0.5 and a result of 0.5.
        /// </summary>
        internal static double Release(double t)
        {
            double p = (t - HoldUntil) / 0.36;
            if (p <= 0) return 0;
            if (p >= 1) return 1;
            return p * p * (3 - 2 * p);
        }

        /// <summary>
        /// Clamps p to 0..1 and otherwise passes it to SettingsDialog.CubicBezier with control
        /// values 0.55, 0, 0.25, 1.
        /// </summary>
        internal static double Ease(double p)
        {
            if (p <= 0) return 0;
            if (p >= 1) return 1;
            return SettingsDialog.CubicBezier(0.55, 0, 0.25, 1, p);
        }

        /// <summary>
        /// Lag ranges from 0 at the bottom-right corner to Lead = 0.34 at the top-left. Dividing by
        /// HandoverAt − lag makes every corner reach 1 exactly at HandoverAt. E.g. top-left at t =
        /// 0.635 gives (0.635 − 0.34) / 0.59 = 0.5 before easing. The 0.2 floor never applies with
        /// the current constants.
        /// </summary>
        internal static double CornerProgress(double t, double u, double v)
        {
            double lag = ((1 - u) + (1 - v)) * 0.5 * Lead;
            return Ease((t - lag) / System.Math.Max(0.2, HandoverAt - lag));
        }

        /// <summary>
        /// Moves the point at relative position (u, v) of the window to the same relative point of
        /// the dot. At progress 0 it returns the start point and at 1 the end point.
        /// </summary>
        internal static PointF CornerAt(double t, double u, double v, Rectangle from, Rectangle to)
        {
            float ax = from.X + (float)(from.Width * u), ay = from.Y + (float)(from.Height * v);
            float bx = to.X + (float)(to.Width * u), by = to.Y + (float)(to.Height * v);
            double progress = CornerProgress(t, u, v);
            // Каждый уголок летит по квадратичной дуге с небольшим боковым смещением
            float dx = bx - ax, dy = by - ay;
            // Control point 58% along the chord, offset sideways by 6% of its length through the
            // perpendicular (−dy, dx).
            float cx = ax + dx * 0.58f - dy * 0.06f;
            float cy = ay + dy * 0.58f + dx * 0.06f;
            double inv = 1 - progress;
            double keep = inv * inv;
            return new PointF(
                (float)(keep * ax + 2 * inv * progress * cx + progress * progress * bx),
                (float)(keep * ay + 2 * inv * progress * cy + progress * progress * by));
        }

        /// <summary>
        /// Clockwise order from the top-left: top-left, top-right, bottom-right, bottom-left. Side
        /// s runs from corner s to corner s + 1, and BuildGrid relies on this order.
        /// </summary>
        internal static PointF[] Corners(double t, Rectangle from, Rectangle to)
        {
            return new PointF[]
            {
                CornerAt(t, 0, 0, from, to),
                CornerAt(t, 1, 0, from, to),
                CornerAt(t, 1, 1, from, to),
                CornerAt(t, 0, 1, from, to),
            };
        }

        private static PointF Lerp(PointF a, PointF b, float k)
        {
            return new PointF(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k);
        }

        /// <summary>
        /// Bows the side from a to b toward pull. The apex is the midpoint moved toward pull by
        /// bend × distance, capped at 30% of the side length. The quadratic through that apex is
        /// raised to an equivalent cubic with controls 2/3 of the way toward it.
        /// </summary>
        private static void SideControls(PointF a, PointF b, PointF pull, double bend,
            out PointF c1, out PointF c2)
        {
            PointF mid = Lerp(a, b, 0.5f);
            float distance = Distance(mid, pull);
            float reach = (float)System.Math.Min(bend * distance, 0.3 * Distance(a, b));
            // When the midpoint already sits on pull, moving toward it would divide by zero, so
            // the midpoint is used.
            PointF apex = distance < 0.01f ? mid : Lerp(mid, pull, reach / distance);
            c1 = new PointF(a.X + (apex.X - a.X) * 2 / 3, a.Y + (apex.Y - a.Y) * 2 / 3);
            c2 = new PointF(b.X + (apex.X - b.X) * 2 / 3, b.Y + (apex.Y - b.Y) * 2 / 3);
        }

        /// <summary>
        /// Returns (cols + 1) × (rows + 1) mesh vertices, row-major, relative to origin. The four
        /// corners are trimmed by the current radius and each rounded, bent side is sampled evenly.
        /// The interior is filled as a Coons patch and then pinched along the flight axis. Every
        /// sampled side starts at the middle of the rounded corner it shares with the side before
        /// it, so adjacent sides meet exactly.
        /// </summary>
        internal static PointF[] BuildGrid(double t, Rectangle from, Rectangle to, Point origin, int cols, int rows)
        {
            PointF[] sides = Corners(t, from, to);
            for (int i = 0; i < sides.Length; i++) sides[i] = new PointF(sides[i].X - origin.X, sides[i].Y - origin.Y);
            PointF pull = new PointF(to.X + to.Width / 2f - origin.X, to.Y + to.Height / 2f - origin.Y);
            Rectangle box = CornersBox(t, from, to);
            double radius = CornerRadius(t, box);
            PointF[] sideheads, sidetails;
            Trim(sides, radius, out sideheads, out sidetails);
            PointF[][] sidepts = new PointF[4][];
            for (int s = 0; s < 4; s++)
            {
                // Top and bottom sides get cols segments; left and right sides get rows segments.
                int n = s % 2 == 0 ? cols : rows;
                sidepts[s] = SampleSide(sides, sideheads, sidetails, pull, Bend(t), s, n);
            }
            PointF[] grid = new PointF[(cols + 1) * (rows + 1)];
            PointF c00 = sidepts[0][0], c10 = sidepts[1][0], c11 = sidepts[2][0], c01 = sidepts[3][0];
            for (int j = 0; j <= rows; j++)
            {
                float v = (float)j / rows;
                // Sides 2 and 3 run right-to-left and bottom-to-top, so their sample indices are
                // reversed to align with u and v.
                PointF left = sidepts[3][rows - j];
                PointF right = sidepts[1][j];
                for (int i = 0; i <= cols; i++)
                {
                    float u = (float)i / cols;
                    PointF top = sidepts[0][i];
                    PointF bottom = sidepts[2][cols - i];
                    // Лоскут Кунса: стороны по обеим осям минус билинейная часть по углам
                    float x = (1 - v) * top.X + v * bottom.X + (1 - u) * left.X + u * right.X
                        - ((1 - u) * (1 - v) * c00.X + u * (1 - v) * c10.X + u * v * c11.X + (1 - u) * v * c01.X);
                    float y = (1 - v) * top.Y + v * bottom.Y + (1 - u) * left.Y + u * right.Y
                        - ((1 - u) * (1 - v) * c00.Y + u * (1 - v) * c10.Y + u * v * c11.Y + (1 - u) * v * c01.Y);
                    grid[j * (cols + 1) + i] = new PointF(x, y);
                }
            }
            // Pinch changes the grid in place after the patch is built.
            Pinch(grid, sides, to, origin, t);
            return grid;
        }

        /// <summary>
        /// Squeezes the mesh across the line from its vertex centroid to the dot's centre, and
        /// stretches it along that line by up to 22%. At the peak tension of 0.55, the vertex
        /// farthest along the axis keeps 45% of its sideways offset and goes 12.1% farther out
        /// along the axis.
        /// </summary>
        private static void Pinch(PointF[] grid, PointF[] corners, Rectangle to, Point origin, double t)
        {
            double tension = Tension(t);
            if (tension <= 0.001) return;
            float cx = 0, cy = 0;
            for (int i = 0; i < grid.Length; i++) { cx += grid[i].X; cy += grid[i].Y; }
            cx /= grid.Length; cy /= grid.Length;
            float dx = to.X + to.Width / 2f - origin.X - cx;
            float dy = to.Y + to.Height / 2f - origin.Y - cy;
            float length = (float)System.Math.Sqrt(dx * dx + dy * dy);
            // Within a pixel of the target the axis direction is undefined, so nothing is done.
            if (length < 1) return;
            dx /= length; dy /= length;
            // Сжатие поперёк оси полёта тем сильнее, чем дальше вершина от центра вдоль оси
            float extent = 0;
            for (int i = 0; i < grid.Length; i++)
            {
                float along = (grid[i].X - cx) * dx + (grid[i].Y - cy) * dy;
                extent = System.Math.Max(extent, System.Math.Abs(along));
            }
            // A mesh under a pixel long along the axis is left alone, which also avoids dividing
            // by zero below.
            if (extent < 1) return;
            for (int i = 0; i < grid.Length; i++)
            {
                float rx = grid[i].X - cx, ry = grid[i].Y - cy;
                float along = rx * dx + ry * dy, across = -rx * dy + ry * dx;
                double bow = 1 - tension * System.Math.Pow(System.Math.Abs(along) / extent, 1.4);
                across *= (float)bow;
                along *= (float)(1 + tension * 0.22);
                grid[i] = new PointF(cx + along * dx - across * dy, cy + along * dy + across * dx);
            }
        }

        // Изгиб нарастает к середине полёта и исчезает к отдаче
        internal static double Bend(double t)
        {
            // Zero at t = 0 and from HandoverAt on. The largest value, 0.3, comes where p^1.35 =
            // 0.5, i.e. p ≈ 0.6, t ≈ 0.56, by which time Release is already 1.
            double p = System.Math.Max(0, System.Math.Min(1, t / HandoverAt));
            return System.Math.Sin(System.Math.PI * System.Math.Pow(p, 1.35)) * 0.3 * Release(t);
        }

        internal static double Tension(double t)
        {
            double p = System.Math.Max(0, System.Math.Min(1, t / HandoverAt));
            // Peaks at 0.55 at t = 0.465, half of HandoverAt, where Release is already 1; zero at
            // the start and at handover.
            return System.Math.Sin(System.Math.PI * p) * 0.55 * Release(t);
        }

        private static double CornerRadius(double t, Rectangle box)
        {
            double start = StartCorner;
            // Grows from StartCorner toward half the shorter side of the corner box. E.g. a 20 ×
            // 20 box, start 8 and roundness 0.5 give 8 + (10 − 8) × 0.5 = 9.
            return start + (System.Math.Min(box.Width, box.Height) * 0.5 - start) * Roundness(t);
        }

        internal static double Morph(double t)
        {
            // Zero until t = 0.22, then a smoothstep reaching 1 at t = 0.22 + 0.6821 = 0.9021;
            // RenderFrame passes it to MeshWarp.Draw and uses it to strengthen the halo.
            if (t <= 0.22) return 0;
            double p = System.Math.Min(1, (t - 0.22) / 0.6821);
            return p * p * (3 - 2 * p);
        }

        internal static double Roundness(double t)
        {
            double p = System.Math.Max(0, System.Math.Min(1, t / 0.6));
            // Follows a curve over t 0..0.6, scaled by Release, so rounding cannot start before t
            // = 0.1.
            return SettingsDialog.CubicBezier(0.5, 0, 0.2, 1, p) * Release(t);
        }

        internal static void FramePlan(double t, Rectangle from, Rectangle to, out Rectangle rect, out double morph)
        {
            rect = BlobBox(t, from, to);
            morph = Morph(t);
        }

        internal static Rectangle BlobBox(double t, Rectangle from, Rectangle to)
        {
            // Builds the mesh in screen coordinates, with an empty origin, so the box can be
            // compared with from, to and stage.
            return Box(BuildGrid(t, from, to, Point.Empty, 16, 16));
        }

        private static Rectangle CornersBox(double t, Rectangle from, Rectangle to)
        {
            return Box(Corners(t, from, to));
        }

        private static Rectangle Box(PointF[] points)
        {
            // Expects at least one point, since it reads points[0] directly.
            float left = points[0].X, right = points[0].X, top = points[0].Y, bottom = points[0].Y;
            for (int i = 1; i < points.Length; i++)
            {
                left = System.Math.Min(left, points[i].X);
                right = System.Math.Max(right, points[i].X);
                top = System.Math.Min(top, points[i].Y);
                bottom = System.Math.Max(bottom, points[i].Y);
            }
            return Rectangle.Round(RectangleF.FromLTRB(left, top, right, bottom));
        }

        /// <summary>
        /// Builds a closed outline from the corners: sides bowed by SideControls, with rounded
        /// corners joining them. Each corner arc is a quadratic whose control is the corner pulled
        /// toward pull by 0.6 × bend, raised to a cubic with the same 2/3 rule.
        /// </summary>
        private static GraphicsPath BuildPath(PointF[] c, double bend, double radius, PointF pull)
        {
            GraphicsPath path = new GraphicsPath();
            PointF[] head = new PointF[4], tail = new PointF[4];
            for (int i = 0; i < 4; i++)
            {
                PointF a = c[i], b = c[(i + 1) % 4];
                float look = (float)System.Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // A side shorter than 0.5 px is cut at its midpoint; otherwise the cut is radius /
                // length, capped at half so the head and tail never cross.
                float reach = look < 0.5f ? 0.5f : (float)System.Math.Min(0.5, radius / look);
                head[i] = Lerp(a, b, reach);
                tail[i] = Lerp(a, b, 1 - reach);
            }
            for (int i = 0; i < 4; i++)
            {
                PointF from = head[i], to = tail[i];
                PointF c1, c2;
                SideControls(from, to, pull, bend, out c1, out c2);
                path.AddBezier(from, c1, c2, to);

                PointF glide = Lerp(c[(i + 1) % 4], pull, (float)bend * 0.6f), next = head[(i + 1) % 4];
                path.AddBezier(to,
                    new PointF(to.X + (glide.X - to.X) * 2 / 3, to.Y + (glide.Y - to.Y) * 2 / 3),
                    new PointF(next.X + (glide.X - next.X) * 2 / 3, next.Y + (glide.Y - next.Y) * 2 / 3), next);
            }
            path.CloseFigure();
            return path;
        }

        // Сторона вместе с половинами соседних скруглений, разложенная
        // равномерно по длине дуги
        private static PointF[] SampleSide(PointF[] c, PointF[] head, PointF[] tail, PointF pull, double bend, int side, int n)
        {
            int prev = (side + 3) % 4, next = (side + 1) % 4;
            PointF fromTail = tail[prev], fromApex = Lerp(c[side], pull, (float)bend * 0.6f), fromHead = head[side];
            PointF toHead = head[next], toApex = Lerp(c[next], pull, (float)bend * 0.6f), toTail = tail[side];
            PointF mainHead = head[side], mainTail = tail[side];
            PointF main1, main2;
            SideControls(mainHead, mainTail, pull, bend, out main1, out main2);
            const int sub = 24, total = sub + sub + sub + 1;
            PointF[] shape = new PointF[total];
            int at = 0;
            for (int i = 0; i < sub; i++) shape[at++] = Quadratic(fromTail, fromApex, fromHead, 0.5f + 0.5f * i / sub);
            for (int i = 0; i < sub; i++) shape[at++] = Cubic(mainHead, main1, main2, mainTail, (float)i / sub);
            for (int i = 0; i <= sub; i++) shape[at++] = Quadratic(toTail, toApex, toHead, (float)i / sub * 0.5f);
            float[] measure = new float[total];
            for (int i = 1; i < total; i++) measure[i] = measure[i - 1] + Distance(shape[i - 1], shape[i]);
            float length = measure[total - 1];
            PointF[] result = new PointF[n + 1];
            // For a degenerate side of almost zero length, every sample is the start point.
            if (length < 0.001f) { for (int k = 0; k <= n; k++) result[k] = shape[0]; return result; }
            int index = 0;
            for (int k = 0; k <= n; k++)
            {
                float wanted = length * k / n;
                while (index < total - 2 && measure[index + 1] < wanted) index++;
                // The tiny floor avoids dividing by zero when two neighbouring samples coincide.
                float reach = System.Math.Max(0.0001f, measure[index + 1] - measure[index]);
                result[k] = Lerp(shape[index], shape[index + 1], (wanted - measure[index]) / reach);
            }
            return result;
        }

        private static float Distance(PointF a, PointF b)
        {
            return (float)System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>
        /// Same cut as in BuildPath: on a 100 px side with radius 8, head is 8% along and tail is
        /// 92%; on a 10 px side with radius 8, both stop at the midpoint.
        /// </summary>
        private static void Trim(PointF[] c, double radius, out PointF[] head, out PointF[] tail)
        {
            head = new PointF[4]; tail = new PointF[4];
            for (int i = 0; i < 4; i++)
            {
                PointF a = c[i], b = c[(i + 1) % 4];
                float look = (float)System.Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                float reach = look < 0.5f ? 0.5f : (float)System.Math.Min(0.5, radius / look);
                head[i] = Lerp(a, b, reach);
                tail[i] = Lerp(a, b, 1 - reach);
            }
        }

        /// <summary>
        /// Quadratic Bézier point at parameter s, in Bernstein form.
        /// </summary>
        private static PointF Quadratic(PointF a, PointF b, PointF c, float s)
        {
            float inv = 1 - s;
            return new PointF(inv * inv * a.X + 2 * inv * s * b.X + s * s * c.X,
                inv * inv * a.Y + 2 * inv * s * b.Y + s * s * c.Y);
        }

        /// <summary>
        /// Cubic Bézier point at parameter s, in Bernstein form.
        /// </summary>
        private static PointF Cubic(PointF a, PointF b, PointF c, PointF d, float s)
        {
            float inv = 1 - s;
            return new PointF(inv * inv * inv * a.X + 3 * inv * inv * s * b.X + 3 * inv * s * s * c.X + s * s * s * d.X,
                inv * inv * inv * a.Y + 3 * inv * inv * s * b.Y + 3 * inv * s * s * c.Y + s * s * s * d.Y);
        }

        // Контур по внешнему кольцу вершин сетки, сглаженный замкнутой кривой
        private static GraphicsPath Outline(PointF[] grid, int cols, int rows)
        {
            // Walks the boundary clockwise: top row, right column, bottom row reversed, left
            // column upward, without repeating corners. That is 2 × (cols + rows) points, 64 for a
            // 16 × 16 mesh.
            List<PointF> ring = new List<PointF>(2 * (cols + rows));
            for (int i = 0; i <= cols; i++) ring.Add(grid[i]);
            for (int j = 1; j <= rows; j++) ring.Add(grid[j * (cols + 1) + cols]);
            for (int i = cols - 1; i >= 0; i--) ring.Add(grid[rows * (cols + 1) + i]);
            for (int j = rows - 1; j >= 1; j--) ring.Add(grid[j * (cols + 1)]);
            GraphicsPath path = new GraphicsPath();
            path.AddClosedCurve(ring.ToArray(), 0.5f);
            return path;
        }

        internal static void RenderFrame(Bitmap target, Rectangle clip, MeshWarp warp, Rectangle from, Rectangle to, Point origin, double t)
        {
            double morph = Morph(t);
            // Full opacity until HandoverAt, then a linear drop to zero at t = 1; a fully faded
            // frame draws nothing.
            double fade = t <= HandoverAt ? 1 : System.Math.Max(0, 1 - (t - HandoverAt) / (1 - HandoverAt));
            if (fade <= 0) return;
            PointF[] grid = BuildGrid(t, from, to, origin, 16, 16);
            // The mesh is built relative to origin, so it lines up with the canvas, and all
            // drawing stays inside clip, which Present has just cleared.
            warp.Draw(target, clip, grid, 16, 16, InsertIndicator.Ink, morph, fade, false);
            using (Graphics graphics = Graphics.FromImage(target))
            {
                graphics.SetClip(clip);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
                using (GraphicsPath path = Outline(grid, 16, 16))
                {
                    // The halo follows the bend, scaled so that bend 0.3 gives full strength, plus
                    // half of morph, capped at 1; alpha reaches 60 on the 3 px pen and 130 on the
                    // 1.2 px pen.
                    double halo = System.Math.Min(1, Bend(t) / 0.3 + morph * 0.5);
                    if (halo > 0)
                    {
                        using (Pen soft = new Pen(Color.FromArgb((int)(60 * halo * fade), InsertIndicator.Ink), Dpi.PxF(3)))
                            graphics.DrawPath(soft, path);
                        using (Pen hard = new Pen(Color.FromArgb((int)(130 * halo * fade), InsertIndicator.Ink), Dpi.PxF(1.2f)))
                            graphics.DrawPath(hard, path);
                    }
                }
                // Точка-мишень проявляется в последней четверти пути до отдачи
                double dot = System.Math.Max(0, System.Math.Min(1, (t - 0.6975) / 0.2325));
                // The ramp runs from t = 0.6975 to 0.93, so the dot is fully opaque at handover; t
                // = 0.81375 gives alpha 127.
                if (dot > 0)
                {
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb((int)(255 * dot * fade), InsertIndicator.Ink)))
                        graphics.FillEllipse(fill, new RectangleF(to.X - origin.X, to.Y - origin.Y, to.Width, to.Height));
                }
            }
        }

        /// <summary>
        /// The area to redraw and show this frame: the mesh's bounding box in screen coordinates,
        /// grown by 14 DPI-scaled pixels for the outline pens. The dot's rectangle is added from t
        /// = 0.6882, before the dot starts to show, and the result is clipped to the stage. If
        /// almost nothing is left, a rectangle of at least 2 × 2 at the dot is used instead.
        /// </summary>
        private Rectangle Dirty(double t)
        {
            Rectangle rect = BlobBox(t, from, to);
            if (t > 0.6882) rect = Rectangle.Union(rect, to);
            int margin = Dpi.Px(14);
            rect.Inflate(margin, margin);
            rect.Intersect(stage);
            if (rect.Width < 2 || rect.Height < 2) rect = new Rectangle(to.X, to.Y, System.Math.Max(2, to.Width), System.Math.Max(2, to.Height));
            return rect;
        }

        /// <summary>
        /// Clears and redraws exactly the dirty rectangle, then hands that rectangle to
        /// UpdateLayeredWindow as the window's position and size. The window therefore covers only
        /// freshly drawn pixels, and stale canvas content outside it is never shown. Draw time is
        /// added to PaintMs and the push time to PushMs.
        /// </summary>
        private void Present(double t)
        {
            Stopwatch cost = Stopwatch.StartNew();
            Rectangle dirty = Dirty(t);
            Rectangle local = new Rectangle(dirty.X - stage.X, dirty.Y - stage.Y, dirty.Width, dirty.Height);
            using (Graphics graphics = Graphics.FromImage(canvas))
            {
                graphics.SetClip(local);
                graphics.CompositingMode = CompositingMode.SourceCopy;
                using (SolidBrush clear = new SolidBrush(Color.FromArgb(0, 0, 0, 0)))
                    graphics.FillRectangle(clear, local);
            }
            if (t <= FlatUntil)
            {
                // Places the shot at its original screen position, converted to stage coordinates.
                warp.Blit(canvas, local, from.X - stage.X, from.Y - stage.Y);
            }
            else RenderFrame(canvas, local, warp, from, to, stage.Location, t);
            // Makes sure all pending GDI work has finished before the DIB's memory is read.
            WinApi.GdiFlush();
            double paint = cost.Elapsed.TotalMilliseconds; PaintMs += paint;
            if (Trace != null) Trace.AppendFormat("t={0:F2} область {1}x{2} — {3:F1} мс\n", t, dirty.Width, dirty.Height, paint);
            cost.Restart();
            IntPtr screen = WinApi.GetDC(IntPtr.Zero);
            try
            {
                WinApi.POINT position = new WinApi.POINT { X = dirty.X, Y = dirty.Y };
                WinApi.SIZE size = new WinApi.SIZE { cx = dirty.Width, cy = dirty.Height };
                WinApi.POINT source = new WinApi.POINT { X = dirty.X - stage.X, Y = dirty.Y - stage.Y };
                // Constant alpha 255 leaves the per-pixel alpha as it is; AlphaFormat 1 treats the
                // source as premultiplied, matching the PArgb canvas.
                WinApi.BLENDFUNCTION blend = new WinApi.BLENDFUNCTION { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
                // ULW_ALPHA
                WinApi.UpdateLayeredWindow(Handle, screen, ref position, ref size, memoryDc, ref source, 0, ref blend, 2);
            }
            finally { WinApi.ReleaseDC(IntPtr.Zero, screen); }
            PushMs += cost.Elapsed.TotalMilliseconds;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the mesh, the shot and the GDI surface before the base form is
                // disposed.
                if (warp != null) { warp.Dispose(); warp = null; }
                if (art != null) { art.Dispose(); art = null; }
                ReleaseSurface();
            }
            base.Dispose(disposing);
        }
    }
}
