/*
 * Shows an animated progress indicator in a borderless, top-most, click-through window near the
 * bottom-right corner of the active working area. The public static calls Busy, Await and Finish
 * start one dedicated STA thread with its own message loop the first time they run, and that
 * thread owns the single form. Each call then queues its phase change onto that thread with
 * BeginInvoke. A 15 ms WinForms timer drives Frame, which draws the current phase into a
 * premultiplied bitmap, passes it to FrameSink if one is set, and pushes it to the window with
 * UpdateLayeredWindow. Success and Failure end by returning to Hidden, stopping the timer and
 * hiding the window; Waiting and Busy run until Finish is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    // Кружок справа внизу экрана: три точки со шлейфами бегут по замкнутому контуру
    // и медленно вращаются вместе с ним. При успехе точки гаснут, от кружка расходится
    // импульс и рисуется стрелка вниз к черте; при неудаче кружок коротко гаснет.
    // Область — 96 логических точек, отступ справа/снизу = 14.
    public sealed class InsertIndicator : Form
    {
        /// <summary>
        /// Logical side length, scaled by dpi in the constructor; for example, a UI scale of 1.5
        /// gives a window 144 pixels square.
        /// </summary>
        private const int LogicalSize = 96;
        private const double AppearMs = 420d;
        /// <summary>
        /// Equals the fade start of 1150 plus the 500 ms fade used in Frame's Success branch, so
        /// the window hides on the frame where the success fade reaches zero alpha.
        /// </summary>
        private const double SuccessMs = 1650d;
        /// <summary>
        /// Serves both as the length of the failure fade and as the time at which Frame hides the
        /// window.
        /// </summary>
        private const double FailureMs = 520d;
        public static readonly Color Ink = Color.FromArgb(198, 211, 224);
        /// <summary>
        /// The indicator thread signals this once the form's handle exists, or once construction
        /// has failed, so the first Run call waits at most 3 s. It is never reset.
        /// </summary>
        private static readonly ManualResetEvent ready = new ManualResetEvent(false);
        /// <summary>
        /// The single form, created on the indicator thread; it stays null if construction threw.
        /// </summary>
        private static InsertIndicator instance;
        // Куда ещё уходит тот же кадр индикатора.
        internal static Action<Bitmap, double> FrameSink;
        /// <summary>
        /// Read once at construction; Place, the drawing code and the window size all use this
        /// captured value.
        /// </summary>
        private readonly float dpi;
        private readonly int side;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Contour samples built once with radius 15*dpi; LoopPoint interpolates between them.
        /// </summary>
        private readonly PointF[] loop;
        private Phase phase = Phase.Hidden;
        private DateTime phaseStarted;
        /// <summary>
        /// Clock for the dot motion, kept apart from phaseStarted so that Success and Failure
        /// continue the dots from where Busy left them.
        /// </summary>
        private DateTime busySince;
        /// <summary>
        /// Opacity from which Busy fades in: 0 after Hidden, or the last drawn alpha when switching
        /// from another visible phase.
        /// </summary>
        private double appearFrom;
        /// <summary>
        /// Alpha of the last drawn frame, read by StartBusy to continue from the current opacity.
        /// </summary>
        private double lastAlpha;
        /// <summary>
        /// Screen position of the window's top-left corner. Place sets it only on appearance, so
        /// the window does not move while it is visible.
        /// </summary>
        private Point anchor;
        /// <summary>
        /// Set by the first Run call and never cleared; a non-null value means the thread has
        /// already been started.
        /// </summary>
        private static Thread uiThread;

        private static float IndicatorScale { get { return Dpi.UiScale; } }

        /// <summary>
        /// Runs on the indicator thread, so the form and its timer belong to that thread's message
        /// loop.
        /// </summary>
        private InsertIndicator()
        {
            dpi = IndicatorScale;
            side = (int)Math.Round(LogicalSize * dpi);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(side, side);

            loop = BuildLoop(15f * dpi, 360);
            // A WinForms timer raises Tick on the form's own thread, so Frame never runs at the
            // same time as the Start* methods.
            timer = new System.Windows.Forms.Timer { Interval = 15 };
            timer.Tick += delegate { Frame(); };
        }

        /// <summary>
        /// Layered lets UpdateLayeredWindow set per-pixel alpha, tool window keeps the form out of
        /// Alt-Tab, no-activate keeps focus where it is, and transparent lets mouse input pass
        /// through to the windows below.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WinApi.WS_EX_LAYERED | WinApi.WS_EX_TOOLWINDOW
                    | WinApi.WS_EX_NOACTIVATE | WinApi.WS_EX_TRANSPARENT;
                return cp;
            }
        }

        /// <summary>
        /// Keeps Show from activating the form and taking focus.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>Показать кружок: вставка идёт.</summary>
        public static void Busy()
        {
            Run(delegate(InsertIndicator i) { i.StartBusy(); });
        }

        /// <summary>Показать кружок ожидания.</summary>
        public static void Await()
        {
            Run(delegate(InsertIndicator i) { i.StartWaiting(); });
        }

        /// <summary>Завершить: успех — импульс и стрелка, иначе кружок гаснет.</summary>
        public static void Finish(bool success)
        {
            Run(delegate(InsertIndicator i) { i.StartFinish(success); });
        }

        /// <summary>
        /// Can be called from any thread. If the form is not ready after the wait (construction
        /// threw, or 3 s passed), the action is dropped, and exceptions are logged rather than
        /// passed to the caller.
        /// </summary>
        private static void Run(Action<InsertIndicator> action)
        {
            try
            {
                if (uiThread == null)
                {
                    uiThread = new Thread(delegate()
                    {
                        try
                        {
                            instance = new InsertIndicator();
                            // Reading Handle creates the native window on this thread, so
                            // IsHandleCreated is already true and BeginInvoke works before ready
                            // is set.
                            IntPtr handle = instance.Handle;
                            ready.Set();
                            // A message loop with no main form runs for the life of the thread;
                            // IsBackground keeps it from holding the process open.
                            Application.Run();
                        }
                        catch (Exception ex)
                        {
                            // Signals on failure as well, so the caller does not sit through the
                            // full 3 s timeout.
                            ready.Set();
                            PerformanceLogger.Error("вставка", "нить индикатора", ex);
                        }
                    });
                    uiThread.IsBackground = true;
                    uiThread.Name = "Autoformat: индикатор вставки";
                    // WinForms windows need a single-threaded apartment.
                    uiThread.SetApartmentState(ApartmentState.STA);
                    uiThread.Start();
                    ready.WaitOne(3000);
                }
                InsertIndicator target = instance;
                if (target == null || target.IsDisposed || !target.IsHandleCreated) return;
                // Asynchronous, so the caller never waits for drawing; queued actions run in the
                // order they were posted.
                target.BeginInvoke((Action)delegate
                {
                    try { action(target); }
                    catch (Exception ex) { PerformanceLogger.Error("вставка", "индикатор", ex); }
                });
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("вставка", "индикатор", ex);
            }
        }

        private void StartBusy()
        {
            // Repeated Busy calls neither restart the fade-in nor reset the dot cycle.
            if (phase == Phase.Busy) return;
            // Из ожидания кружок переходит в Busy от текущей прозрачности, без шага к нулю.
            bool fromWaiting = phase == Phase.Waiting;
            appearFrom = phase == Phase.Hidden ? 0 : lastAlpha;
            // Moves the window only when it is appearing, so a Busy that arrives during a visible
            // phase leaves it in place.
            if (phase == Phase.Hidden || !Visible) Place();
            phase = Phase.Busy;
            phaseStarted = DateTime.UtcNow;
            // busySince — часы цикла точек: сбрасываются при появлении с нуля или из ожидания,
            // иначе цикл продолжается.
            if (appearFrom == 0 || fromWaiting) busySince = phaseStarted;
            if (!Visible)
            {
                Show();
                WinApi.KeepOnTop(Handle);
            }
            timer.Start();
            // Draws the first frame at once instead of waiting for the first timer tick.
            Frame();
        }

        // Ожидание: кружок появляется, точки стоят на месте.
        private void StartWaiting()
        {
            // Await only works from Hidden; during any other phase it is ignored.
            if (phase != Phase.Hidden) return;
            Place();
            phase = Phase.Waiting;
            phaseStarted = DateTime.UtcNow;
            appearFrom = 0;
            if (!Visible)
            {
                Show();
                WinApi.KeepOnTop(Handle);
            }
            timer.Start();
            Frame();
        }

        private void StartFinish(bool success)
        {
            // Coming from Hidden there is no grow-in: Success or Failure starts at full opacity,
            // with the dot clock reset so the dots start from their base positions.
            if (phase == Phase.Hidden)
            {
                // Из скрытого состояния кружок появляется сразу в конечной фазе.
                Place();
                busySince = DateTime.UtcNow;
                if (!Visible)
                {
                    Show();
                    WinApi.KeepOnTop(Handle);
                }
                timer.Start();
            }
            // From any visible phase the switch is immediate; calling Finish again during Success
            // or Failure restarts that timeline.
            phase = success ? Phase.Success : Phase.Failure;
            phaseStarted = DateTime.UtcNow;
            Frame();
        }

        /// <summary>
        /// For a working area whose right edge is 1920 and bottom edge is 1040, at dpi 1, the
        /// anchor becomes (1920-96-14, 1040-96-14) = (1810, 930).
        /// </summary>
        private void Place()
        {
            Rectangle work = ScreenGeometry.ActiveWorkingArea;
            int margin = (int)Math.Round(14f * dpi);
            anchor = new Point(work.Right - side - margin, work.Bottom - side - margin);
        }

        // Прямоугольник точки над центром индикатора в координатах экрана.
        public static Rectangle DotTarget()
        {
            float s = IndicatorScale;
            int d = (int)Math.Round(96 * s);
            int margin = (int)Math.Round(14 * s);
            Rectangle w = ScreenGeometry.ActiveWorkingArea;
            int dot = (int)Math.Round(8.6 * s);
            int cx = w.Right - d - margin + d / 2;
            int cy = w.Bottom - d - margin + d / 2;
            cy -= (int)Math.Round(15 * s);
            return new Rectangle(cx - dot / 2, cy - dot / 2, dot, dot);
        }

        private void Frame()
        {
            // ms measures time inside the current phase, while busyMs drives the dot motion.
            double ms = (DateTime.UtcNow - phaseStarted).TotalMilliseconds;
            double busyMs = (DateTime.UtcNow - busySince).TotalMilliseconds;
            using (Bitmap frame = new Bitmap(side, side, PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(frame))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Pixels outside the shapes stay at zero alpha, so the layered window shows
                // through to whatever lies below it.
                g.Clear(Color.Transparent);
                float cx = side / 2f, cy = side / 2f;
                double alpha = 1, scale = 1;
                float shift = 0;

                switch (phase)
                {
                    case Phase.Waiting:
                    {
                        // Ожидание: кружок вырастает, видны две неподвижные точки.
                        double w = Clamp01(ms / AppearMs);
                        alpha = EaseOutCubic(w);
                        scale = EaseOutBack(w);
                        DrawDisc(g, cx, cy, scale, alpha);
                        // A time of 0 freezes the dots at their base positions, and first = 1
                        // skips dot 0.
                        DrawDots(g, cx, cy, 0, scale, alpha, 1, Ink, 1);
                        break;
                    }
                    case Phase.Busy:
                    {
                        // Из ожидания Busy стартует без повторного вырастания.
                        double join = Clamp01(ms / AppearMs);
                        // For example, with appearFrom 0.6 at join 0.5, EaseOutCubic gives 0.875,
                        // so alpha = 0.6 + 0.4*0.875 = 0.95.
                        alpha = appearFrom + (1 - appearFrom) * EaseOutCubic(join);
                        // The overshooting grow-in happens only when starting from zero opacity.
                        scale = appearFrom > 0 ? 1 : EaseOutBack(join);
                        DrawDisc(g, cx, cy, scale, alpha);
                        DrawDots(g, cx, cy, busyMs, scale, alpha, 1, Ink);
                        break;
                    }
                    case Phase.Success:
                        // Точки сходятся и гаснут, расходится импульс, рисуется стрелка;
                        // в конце кружок поднимается и гаснет.
                        {
                            // Over the first 280 ms the dots contract to the centre (spread falls
                            // to 0) and fade out.
                            double gone = EaseInOutCubic(Clamp01(ms / 280d));
                            double fade = Clamp01((ms - 1150d) / 500d);
                            alpha = 1 - EaseInCubic(fade);
                            scale = 1 - 0.08 * EaseInCubic(fade);
                            // The upward shift applies to every shape drawn after it: the disc,
                            // the dots, the pulse and the arrow.
                            shift = (float)(-10f * dpi * EaseInCubic(fade));
                            g.TranslateTransform(0, shift);
                            DrawDisc(g, cx, cy, scale, alpha);
                            if (gone < 1) DrawDots(g, cx, cy, busyMs, scale, alpha * (1 - gone), 1 - gone, Ink);
                            // The pulse runs from 560 ms to 1180 ms after the phase starts.
                            DrawPulse(g, cx, cy, Clamp01((ms - 560d) / 620d), alpha);
                            DrawArrow(g, cx, cy, ms, scale, alpha);
                            break;
                        }
                    case Phase.Failure:
                        // Успеха не было — кружок коротко гаснет, точки сходятся.
                    {
                        double t = Clamp01(ms / FailureMs);
                        alpha = 1 - EaseInCubic(t);
                        scale = 1 - 0.15 * EaseInCubic(t);
                        DrawDisc(g, cx, cy, scale, alpha);
                        // The dots shrink toward the centre over the same FailureMs, in a warmer
                        // tint.
                        DrawDots(g, cx, cy, busyMs, scale, alpha, 1 - EaseInOutCubic(t),
                            Color.FromArgb(214, 160, 150));
                        break;
                    }
                }

                lastAlpha = alpha;
                if (FrameSink != null) FrameSink(frame, Clamp01(alpha));
                // The constant alpha is 255 because opacity is already built into the per-pixel
                // alpha of the frame.
                Present(frame, 255);
            }

            bool done = (phase == Phase.Success && ms >= SuccessMs)
                || (phase == Phase.Failure && ms >= FailureMs);
            if (done)
            {
                // Returning to Hidden makes the next Busy or Await fade in from zero and place the
                // window again.
                phase = Phase.Hidden;
                timer.Stop();
                Hide();
            }
        }

        private void DrawDisc(Graphics g, float cx, float cy, double scale, double alpha)
        {
            float r = (float)(30 * dpi * scale);
            // Skips drawing while the disc is tiny; EaseOutBack(0) is 0, so the first grow-in
            // frame draws no disc.
            if (r <= 0.5f) return;

            // Мягкая тень из нескольких полупрозрачных кругов, смещённая вниз.
            for (int layer = 6; layer >= 1; layer--)
            {
                float shadow = r + layer * 2.2f * dpi;
                // Each layer adds only 4*alpha of black, and the layers overlap more toward the
                // centre, so the shadow darkens inward.
                using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(4 * alpha), 0, 0, 0)))
                {
                    g.FillEllipse(brush, cx - shadow, cy - shadow + 2f * dpi, shadow * 2, shadow * 2);
                }
            }
            using (GraphicsPath disc = new GraphicsPath())
            {
                disc.AddEllipse(cx - r, cy - r, r * 2, r * 2);
                using (PathGradientBrush fill = new PathGradientBrush(disc))
                {
                    // Moving the gradient centre up by 0.35r makes the disc lighter at the top.
                    fill.CenterPoint = new PointF(cx, cy - r * 0.35f);
                    fill.CenterColor = Color.FromArgb((int)(105 * alpha), 44, 47, 52);
                    fill.SurroundColors = new[] { Color.FromArgb((int)(150 * alpha), 26, 28, 32) };
                    g.FillPath(fill, disc);
                }
            }
            using (Pen rim = new Pen(Color.FromArgb((int)(45 * alpha), 255, 255, 255), 1f * dpi))
            {
                g.DrawEllipse(rim, cx - r, cy - r, r * 2, r * 2);
            }
        }

        private void DrawDots(Graphics g, float cx, float cy, double ms, double scale, double alpha, double spread, Color color)
        {
            // Passing first = 0 draws all three dots.
            DrawDots(g, cx, cy, ms, scale, alpha, spread, color, 0);
        }

        // Три точки со шлейфом из пяти следов; каждая шагает по контуру на треть
        // за 620 мс, контур поворачивается на полный оборот за 5200 мс.
        private void DrawDots(Graphics g, float cx, float cy, double ms, double scale, double alpha, double spread, Color color, int first)
        {
            // The dot radius never drops below 35% of full size, even while the disc is small.
            float radius = (float)(4.3 * dpi * Math.Max(0.35, scale));
            double spin = ms / 5200d * 360d;
            for (int dot = first; dot < 3; dot++)
            {
                for (int trail = 5; trail >= 0; trail--)
                {
                    // Each dot lags the previous one by 95 ms, and each trail copy lags its dot by
                    // 26 ms.
                    double t = ms - dot * 95 - trail * 26;
                    double step = Math.Floor(t / 620d);
                    double eased = EaseInOutCubic((t - step * 620d) / 620d);
                    // Each 620 ms step moves the dot one third of the contour with an ease in
                    // between, plus a one-third offset per dot. For example, dot 1 at t = 930
                    // gives step 1 and eased 0.5, so u = 1.5/3 + 1/3 ≈ 0.833.
                    double u = ((step + eased) / 3d + dot / 3d) % 1d;
                    // Early on, t can be negative, and C#'s % keeps the sign, so u is shifted back
                    // into 0..1.
                    if (u < 0) u++;
                    PointF p = LoopPoint(u, spin, spread * scale);
                    // The trail shrinks by 13% per step, and its alpha falls from 59 to 15 over
                    // trail copies 1 to 5.
                    float r = trail == 0 ? radius : radius * (1f - trail * 0.13f);
                    int a = (int)(alpha * (trail == 0 ? 255 : 70 - trail * 11));
                    if (a <= 0) continue;
                    // Dots 1 and 2 are blended 18% and 36% toward white.
                    Color c = Blend(color, Color.White, dot * 0.18f, a);
                    using (SolidBrush brush = new SolidBrush(c))
                    {
                        g.FillEllipse(brush, cx + p.X - r, cy + p.Y - r, r * 2, r * 2);
                    }
                    if (trail == 0)
                    {
                        using (SolidBrush glow = new SolidBrush(Color.FromArgb((int)(40 * alpha), color)))
                        {
                            g.FillEllipse(glow, cx + p.X - r * 2.1f, cy + p.Y - r * 2.1f, r * 4.2f, r * 4.2f);
                        }
                    }
                }
            }
        }

        // Изогнутая стрелка вниз: дорисовывается кривой, затем раскрывается наконечник
        // и под ней вытягивается черта.
        private void DrawArrow(Graphics g, float cx, float cy, double ms, double scale, double alpha)
        {
            // The curve is drawn from 180 to 600 ms, and the head opens from 470 to 830 ms.
            double draw = EaseOutCubic(Clamp01((ms - 180d) / AppearMs));
            double head = EaseOutBack(Clamp01((ms - 470d) / 360d));
            if (draw <= 0) return;
            float u = (float)(dpi * scale);
            PointF p0 = new PointF(cx + 9f * u, cy - 15f * u);
            PointF p1 = new PointF(cx - 9f * u, cy - 13f * u);
            PointF p2 = new PointF(cx, cy - 2f * u);
            PointF p3 = new PointF(cx, cy + 8f * u);
            List<PointF> points = new List<PointF>();
            const int steps = 40;
            // The number of the 40 curve segments drawn so far; fewer than two points means
            // nothing is drawn yet.
            int last = (int)Math.Round(steps * draw);
            for (int s = 0; s <= last; s++)
            {
                points.Add(Bezier(p0, p1, p2, p3, s / (float)steps));
            }
            if (points.Count < 2) return;

            using (Pen glow = new Pen(Color.FromArgb((int)(45 * alpha), Ink), 9f * u)
            {
                StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round
            })
            {
                g.DrawLines(glow, points.ToArray());
            }
            using (Pen pen = new Pen(Color.FromArgb((int)(255 * alpha), Ink), 3.4f * u)
            {
                StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round
            })
            {
                g.DrawLines(pen, points.ToArray());
                if (head > 0)
                {
                    PointF tip = p3;
                    // The last segment runs from p2 straight down to p3, so the angle is π/2 and
                    // the two head arms spread ±0.72 rad behind the tip.
                    double angle = Math.Atan2(p3.Y - p2.Y, p3.X - p2.X);
                    // EaseOutBack briefly makes the arms longer than 8.5u before they settle.
                    float len = (float)(8.5 * u * head);
                    PointF left = new PointF(tip.X - len * (float)Math.Cos(angle - 0.72), tip.Y - len * (float)Math.Sin(angle - 0.72));
                    PointF right = new PointF(tip.X - len * (float)Math.Cos(angle + 0.72), tip.Y - len * (float)Math.Sin(angle + 0.72));
                    using (Pen headGlow = new Pen(Color.FromArgb((int)(45 * alpha), Ink), 9f * u)
                    {
                        StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round
                    })
                    {
                        g.DrawLines(headGlow, new[] { left, tip, right });
                    }
                    g.DrawLines(pen, new[] { left, tip, right });
                }
                // The bar grows from 640 to 1020 ms, 15u below the centre, to a half-width of 11u.
                double bar = EaseOutCubic(Clamp01((ms - 640d) / 380d));
                if (bar > 0)
                {
                    float half = (float)(11f * u * bar);
                    float y = cy + 15f * u;
                    using (Pen barGlow = new Pen(Color.FromArgb((int)(40 * alpha), Ink), 8f * u)
                    {
                        StartCap = LineCap.Round, EndCap = LineCap.Round
                    })
                    {
                        g.DrawLine(barGlow, cx - half, y, cx + half, y);
                    }
                    g.DrawLine(pen, cx - half, y, cx + half, y);
                }
            }
        }

        // Расходящееся от кружка кольцо, p — доля прохода 0..1.
        private void DrawPulse(Graphics g, float cx, float cy, double p, double alpha)
        {
            // Draws nothing outside the open range 0..1, so the pulse vanishes before it starts
            // and once it ends.
            if (p <= 0 || p >= 1) return;
            // The radius grows from 30*dpi to 46.5*dpi, while the width thins from 2.7*dpi to
            // 0.5*dpi and the ring fades.
            float r = (float)(30f * dpi * (1 + 0.55 * EaseOutCubic(p)));
            int a = (int)(150 * alpha * (1 - p));
            using (Pen pen = new Pen(Color.FromArgb(a, Ink), (float)(2.2 * dpi * (1 - p) + 0.5 * dpi)))
            {
                g.DrawEllipse(pen, cx - r, cy - r, r * 2, r * 2);
            }
        }

        // Замкнутый контур из трёх кубических кривых через три точки окружности,
        // разбитый на count точек равномерно по длине.
        private static PointF[] BuildLoop(float radius, int count)
        {
            PointF[] baseDot = new PointF[3];
            PointF[] outward = new PointF[3];
            for (int i = 0; i < 3; i++)
            {
                // The base points sit at -90°, 30° and 150°, starting from the top.
                double a = -Math.PI / 2 + i * 2 * Math.PI / 3;
                baseDot[i] = new PointF((float)(Math.Cos(a) * radius), (float)(Math.Sin(a) * radius));
                outward[i] = new PointF((float)(-Math.Sin(a)), (float)Math.Cos(a));
            }
            float bulge = radius * 1.05f;
            const int seg = 200;
            List<PointF> path = new List<PointF>();
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                // Control points are offset by 1.05·radius along (-sin a, cos a), forward at the
                // start of a curve and backward at its end, so each curve bows outward between its
                // two base points.
                PointF c1 = new PointF(baseDot[i].X + outward[i].X * bulge, baseDot[i].Y + outward[i].Y * bulge);
                PointF c2 = new PointF(baseDot[j].X - outward[j].X * bulge, baseDot[j].Y - outward[j].Y * bulge);
                // s stops before seg so that shared endpoints are not added twice; the path holds
                // 600 samples.
                for (int s = 0; s < seg; s++)
                {
                    float t = s / (float)seg;
                    path.Add(Bezier(baseDot[i], c1, c2, baseDot[j], t));
                }
            }
            double[] cum = new double[path.Count + 1];
            for (int i = 1; i <= path.Count; i++)
            {
                PointF a = path[i - 1];
                // The modulo closes the loop, so cum ends with the length of the segment back to
                // the first sample.
                PointF b = path[i % path.Count];
                cum[i] = cum[i - 1] + Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
            }
            PointF[] result = new PointF[count];
            int idx = 0;
            for (int i = 0; i < count; i++)
            {
                double u = cum[path.Count] * i / count;
                while (idx < path.Count - 1 && cum[idx + 1] < u) idx++;
                // Takes the nearest preceding sample without interpolating, which turns 600 uneven
                // samples into count points spaced roughly evenly by length.
                result[i] = path[idx];
            }
            return result;
        }

        // Точка контура по доле длины u, повёрнутая на spinDegrees и масштабированная на spread.
        private PointF LoopPoint(double u, double spinDegrees, double spread)
        {
            // u is in [0,1]; the modulo maps u = 1 back to sample 0, and j wraps so the last
            // sample blends into the first.
            double x = u * loop.Length;
            int i = (int)Math.Floor(x) % loop.Length;
            int j = (i + 1) % loop.Length;
            float f = (float)(x - Math.Floor(x));
            float x2 = loop[i].X + (loop[j].X - loop[i].X) * f;
            float y2 = loop[i].Y + (loop[j].Y - loop[i].Y) * f;
            double rot = spinDegrees * Math.PI / 180d;
            // The point is rotated by spin and then scaled, so spread 0 collapses every dot onto
            // the centre.
            float rx = (float)((x2 * Math.Cos(rot) - y2 * Math.Sin(rot)) * spread);
            float ry = (float)((x2 * Math.Sin(rot) + y2 * Math.Cos(rot)) * spread);
            return new PointF(rx, ry);
        }

        /// <summary>
        /// Cubic Bézier in Bernstein form; t = 0 gives p0 and t = 1 gives p3.
        /// </summary>
        private static PointF Bezier(PointF p0, PointF p1, PointF p2, PointF p3, float t)
        {
            float u = 1 - t;
            float b0 = u * u * u, b1 = 3 * u * u * t, b2 = 3 * u * t * t, b3 = t * t * t;
            return new PointF(b0 * p0.X + b1 * p1.X + b2 * p2.X + b3 * p3.X,
                              b0 * p0.Y + b1 * p1.Y + b2 * p2.Y + b3 * p3.Y);
        }

        private static double Clamp01(double v)
        {
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        private static double EaseOutCubic(double t)
        {
            t = Clamp01(t);
            return 1 - Math.Pow(1 - t, 3);
        }

        private static double EaseInCubic(double t)
        {
            t = Clamp01(t);
            return t * t * t;
        }

        private static double EaseInOutCubic(double t)
        {
            t = Clamp01(t);
            return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
        }

        /// <summary>
        /// Returns 0 at t = 0 and 1 at t = 1, and overshoots to about 1.1 in between, which gives
        /// the grow-in and the arrow head their bounce.
        /// </summary>
        private static double EaseOutBack(double t)
        {
            t = Clamp01(t);
            double c1 = 1.70158, c3 = c1 + 1;
            return 1 + c3 * Math.Pow(t - 1, 3) + c1 * Math.Pow(t - 1, 2);
        }

        /// <summary>
        /// Only alpha is clamped; callers pass t between 0 and 0.36, so the channels stay within
        /// 0..255.
        /// </summary>
        private static Color Blend(Color a, Color b, float t, int alpha)
        {
            alpha = Math.Max(0, Math.Min(255, alpha));
            return Color.FromArgb(alpha,
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// The GDI objects are released in the finally block in reverse order, and the old bitmap
        /// is selected back before the new one is deleted.
        /// </summary>
        private void Present(Bitmap frame, byte alpha)
        {
            IntPtr hdcScreen = WinApi.GetDC(IntPtr.Zero);
            IntPtr memDc = WinApi.CreateCompatibleDC(hdcScreen);
            IntPtr hBitmap = frame.GetHbitmap(Color.FromArgb(0));
            IntPtr old = WinApi.SelectObject(memDc, hBitmap);
            try
            {
                WinApi.POINT dst = new WinApi.POINT { X = anchor.X, Y = anchor.Y };
                WinApi.SIZE src = new WinApi.SIZE { cx = side, cy = side };
                WinApi.POINT origin = new WinApi.POINT { X = 0, Y = 0 };
                WinApi.BLENDFUNCTION blend = new WinApi.BLENDFUNCTION
                {
                    BlendOp = WinApi.AC_SRC_OVER,
                    BlendFlags = 0,
                    SourceConstantAlpha = alpha,
                    AlphaFormat = WinApi.AC_SRC_ALPHA
                };

                // Moves the window to anchor and replaces its whole image on every frame.
                // AC_SRC_ALPHA expects premultiplied pixels, which is why Frame uses
                // Format32bppPArgb.
                WinApi.UpdateLayeredWindow(Handle, hdcScreen, ref dst, ref src, memDc, ref origin, 0, ref blend, WinApi.ULW_ALPHA);
            }
            finally
            {
                WinApi.SelectObject(memDc, old);
                WinApi.DeleteObject(hBitmap);
                WinApi.DeleteDC(memDc);
                WinApi.ReleaseDC(IntPtr.Zero, hdcScreen);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is owned by this form and disposed with it.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        private enum Phase { Hidden, Waiting, Busy, Success, Failure }
    }
}
