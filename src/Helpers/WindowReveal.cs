using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Effects;
using WindowCapture.Native;
using WindowCapture.UI;
using Timer = System.Windows.Forms.Timer;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Wave opening and closing for a dialog window.
    ///
    /// The real window opens first at zero opacity, which brings up everything it owns: its brushed
    /// background, its theme, title bar and icons, its shadow and its DWM border. What the eye sees
    /// is the same window's own print shown behind an opaque pane that lifts away. So the wave is
    /// the window's arrival, not a drawing laid over it, and a window that cannot be printed opens
    /// at once.
    ///
    /// Both sides run DurationMs: the same picture sweeps out the same way it came in.
    /// </summary>
    public static class WindowReveal
    {
        /// <summary>
        /// Both the opening and the closing sweep run this long; Play waits this plus 900 ms for
        /// the curtain before giving up on it.
        /// </summary>
        public const int DurationMs = 380;

        /// <summary>Off keeps the windows that would otherwise open with the wave.</summary>
        public static bool Enabled = true;

        /// <summary>
        /// A faint outline hugging the edge the DWM border supplies: one pixel inside the rounded
        /// corner, where anti-aliasing has lifted the border off the interface. It is not another
        /// frame, so it keeps the softness of the corner it stands in for. It is drawn into the
        /// picture once, as it was made, instead of being rendered over the screen every frame.
        /// </summary>
        public static readonly Color Edge = Color.FromArgb(66, 67, 66);

        /// <summary>Windows with the wave attached; the launcher's diagnostics count them.</summary>
        public static readonly HashSet<string> Attached = new HashSet<string>();

        /// <summary>
        /// Forms whose close has been cancelled so the closing wave can play; the second Close that
        /// follows the wave finds the form here and passes straight through.
        /// </summary>
        private static readonly HashSet<Form> closing = new HashSet<Form>();
        /// <summary>
        /// Forms whose next Shown skips the opening wave; the entry is used up on that first Shown
        /// or cleared when the form closes.
        /// </summary>
        private static readonly HashSet<Form> skipOpening = new HashSet<Form>();

        /// <summary>
        /// The sweep drawn between two still pictures. One borderless window is kept for the whole
        /// session, built on its own thread with its own message pump, because a layered surface
        /// belongs to its window's thread and must keep moving while that thread waits for the
        /// close to finish. It is a tool window, so it never reaches the taskbar or Alt+Tab, and
        /// it is never activated: the real window already holds the focus.
        /// </summary>
        private sealed class Curtain : Form
        {
            /// <summary>
            /// Set once the curtain's handle exists, or once its thread has failed, so Start never
            /// waits on a thread that died.
            /// </summary>
            private static readonly ManualResetEvent ready = new ManualResetEvent(false);
            private static Thread thread;
            private static Curtain instance;

            private Bitmap art;
            private Bitmap canvas;
            /// <summary>
            /// The DIB section, memory DC and the bitmap it replaced are freed together in Release,
            /// and only when the size changes or the curtain is disposed.
            /// </summary>
            private IntPtr dib;
            private IntPtr memoryDc;
            private IntPtr previousBitmap;
            private Rectangle stage;

            private Curtain()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                // Created far off screen at a tiny size; Prime and Run move it onto the window's
                // bounds before its first frame is shown.
                Bounds = new Rectangle(-3000, -3000, 8, 8);
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    // TRANSPARENT lets clicks fall through to the real window beneath, and LAYERED
                    // is what UpdateLayeredWindow needs in Present.
                    cp.ExStyle |= 0x00000080   // TOOLWINDOW
                                | 0x00000020  // TRANSPARENT
                                | 0x08000000  // NOACTIVATE
                                | 0x00080000; // LAYERED
                    return cp;
                }
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            /// <summary>
            /// Readies the curtain for a window that is about to appear, and waits for its first
            /// visible frame. The window opens on the screen at zero opacity, which is the same as
            /// not being there: the wave is pictures above it, and the window underneath is busy
            /// building its dropdowns and repaint structures anyway. So the drop can start at once.
            /// The real window opens only once this returns, so build and the curtain's first frame
            /// land side by side, and its single repaint is invisible behind the pane.
            /// </summary>
            public static void Prime(Bitmap shot, Rectangle bounds, bool appearing)
            {
                Start();
                var target = instance;
                // Without a live curtain there is nothing to prime, and the caller still goes on
                // to open the window.
                if (target == null || target.IsDisposed || !target.IsHandleCreated) return;

                var written = new ManualResetEvent(false);
                target.BeginInvoke(new Action(delegate
                {
                    try
                    {
                        // Prime and the Play that follows hand over the same bitmap, so the
                        // reference check stops Run from disposing the picture it is about to
                        // draw.
                        if (!ReferenceEquals(target.art, shot))
                        {
                            if (target.art != null && !ReferenceEquals(target.art, shot)) target.art.Dispose();
                            target.art = shot;
                        }
                        target.stage = bounds;
                        target.EnsureSurface();
                        target.Bounds = bounds;
                        // Opening starts from p = 0 (nothing shown) and closing from p = 1 (whole
                        // picture), which matches the first frame each sweep draws.
                        target.Present(appearing ? 0 : 1);
                        if (!target.Visible)
                        {
                            target.Show();
                            WinApi.KeepOnTop(target.Handle);
                        }
                    }
                    catch (Exception ex)
                    {
                        PerformanceLogger.Error("окна", "первый кадр волны", ex);
                    }
                    finally
                    {
                        // Set in finally so the 200 ms wait below ends even when the frame fails.
                        written.Set();
                    }
                }));

                // Waiting only keeps the first frame and the appearing window in step; if it does
                // not come back, the window still opens below.
                written.WaitOne(200);
            }

            /// <summary>
            /// Draws one full sweep and returns once the curtain is gone. <paramref name="done"/>
            /// runs as soon as the last frame is on a layered surface, because that surface is
            /// composed by DWM and stays on the screen after its window hides: for the closing
            /// window the caller then keeps the screen until the window's own fade has drawn it,
            /// so no frame between one and the other shows the real dialog at all.
            /// </summary>
            public static void Play(Bitmap shot, Rectangle bounds, bool appearing, ManualResetEvent release, Action done)
            {
                Start();
                var target = instance;
                if (target == null || target.IsDisposed || !target.IsHandleCreated)
                {
                    // The curtain owns the bitmap, so it is disposed here even when no sweep runs,
                    // and done still fires so the caller can finish opening or closing.
                    shot.Dispose();
                    if (done != null) done();
                    return;
                }

                // The bitmap handed over is owned by the curtain from here, and every path below
                // ends by disposing it or handing it on.
                var finished = new ManualResetEvent(false);
                target.BeginInvoke(new Action(delegate
                {
                    try { target.Run(shot, bounds, appearing, finished, release); }
                    catch (Exception ex) { PerformanceLogger.Error("окна", "волна", ex); }
                    finally { finished.Set(); }
                }));

                // The window waits for the sweep plus a margin; none of this waiting plays more
                // of a wave.
                finished.WaitOne(DurationMs + 900);
                // done runs whether the wait ended on the signal or on the timeout.
                if (done != null) done();
            }

            private void Run(Bitmap shot, Rectangle bounds, bool appearing, ManualResetEvent finished, ManualResetEvent release)
            {
                // When Prime has already stored this same bitmap it is kept; only a different,
                // older picture is disposed.
                if (art != null && !ReferenceEquals(art, shot)) art.Dispose();
                art = shot;
                stage = bounds;
                EnsureSurface();
                Bounds = stage;

                // Nothing of the real window is on screen when this starts, so the curtain draws
                // either its top row or the whole picture as the first frame and no more.
                Present(appearing ? 0 : 1);
                if (!Visible)
                {
                    Show();
                    WinApi.KeepOnTop(Handle);
                }

                FrameLoop.Run(DurationMs, delegate(double t)
                {
                    // Closing plays the same eased curve backwards, so the ribbon retreats along
                    // the path it came in on.
                    double p = SettingsDialog.CubicBezier(0.33, 0, 0.2, 1, appearing ? t : 1 - t);
                    Present(p);
                });

                // The caller learns that every frame is on a surface DWM keeps after this thread
                // hides it; the thread holds the picture only for as long as the frame reaches the
                // compositor and the real window is drawn in front of it.
                if (finished != null) finished.Set();
                // The last frame stays up until the caller has shown and painted the real window,
                // or for at most 600 ms.
                if (release != null) release.WaitOne(600);
                Hide();

                // The picture is dropped once the sweep is over; the surface stays so a window of
                // the same size can reuse it.
                if (art != null) { art.Dispose(); art = null; }
            }

            /// <summary>
            /// A 32-bit top-down layer the size of the window, freed only when the size changes.
            /// The wave runs on a handful of windows at a time, so a per-frame allocation would
            /// only be churn; the size is what matters, never which bitmap holds it.
            /// </summary>
            private void EnsureSurface()
            {
                // A surface of the right size is reused whatever picture is drawn next.
                if (canvas != null && canvas.Width == stage.Width && canvas.Height == stage.Height)
                    return;

                Release();

                var header = new WinApi.BITMAPINFOHEADER
                {
                    biSize = 40,
                    biWidth = stage.Width,
                    biHeight = -stage.Height,
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = 0 // BI_RGB
                };
                IntPtr bits;
                var screen = WinApi.GetDC(IntPtr.Zero);
                try
                {
                    dib = WinApi.CreateDIBSection(screen, ref header, 0, out bits, IntPtr.Zero, 0);
                    // Thrown before the memory DC exists, so Release on the next size change has
                    // only the DIB to free.
                    if (dib == IntPtr.Zero || bits == IntPtr.Zero) throw new InvalidOperationException("CreateDIBSection вернул пусто");
                    memoryDc = WinApi.CreateCompatibleDC(screen);
                    previousBitmap = WinApi.SelectObject(memoryDc, dib);
                }
                finally
                {
                    WinApi.ReleaseDC(IntPtr.Zero, screen);
                }

                // The Bitmap wraps the DIB's own memory with a stride of width × 4, so pixels
                // written through it are what UpdateLayeredWindow reads from memoryDc.
                canvas = new Bitmap(stage.Width, stage.Height, stage.Width * 4, PixelFormat.Format32bppPArgb, bits);
            }

            private void Release()
            {
                if (canvas != null) { canvas.Dispose(); canvas = null; }
                if (memoryDc != IntPtr.Zero)
                {
                    // The original bitmap goes back into the DC before it is deleted, so the DIB
                    // is no longer selected when it is freed.
                    if (previousBitmap != IntPtr.Zero) WinApi.SelectObject(memoryDc, previousBitmap);
                    WinApi.DeleteDC(memoryDc);
                    memoryDc = IntPtr.Zero;
                    previousBitmap = IntPtr.Zero;
                }
                if (dib != IntPtr.Zero)
                {
                    WinApi.DeleteObject(dib);
                    dib = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Writes the picture as it stands between having and not having been revealed: at
            /// <c>p</c> = 0 nothing of it is shown yet, at 1 the ribbon has run past the far edge
            /// and the whole picture stands fully opaque.
            /// </summary>
            private unsafe void Present(double p)
            {
                int width = stage.Width;
                int height = stage.Height;

                // Where the ribbon is, in the picture's own pixels, computed per column.
                double ribbon = Math.Max(Dpi.Px(24), width * 0.45);
                // The head travels width + ribbon, so at p = 1 even the ribbon's tail has passed
                // the far edge: at a width of 400, head = 580.
                double head = p * (width + ribbon);
                var rect = new Rectangle(0, 0, width, height);

                var src = art.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                var dst = canvas.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
                int[] keep;
                try
                {
                    keep = new int[width];
                    for (int x = 0; x < width; x++)
                    {
                        // Columns the head has not reached get 0, columns more than a ribbon
                        // behind it get 256, and those in between ramp from one to the other. With
                        // head 300 and ribbon 180, column 210 gets 0.5, so 128.
                        double k = (head - x) / ribbon;
                        if (k < 0) k = 0; else if (k > 1) k = 1;
                        // Computed once per column, since every row shares the same weights.
                        keep[x] = (int)Math.Round(k * 256);
                    }

                    for (int y = 0; y < height; y++)
                    {
                        var from = (int*)((byte*)src.Scan0 + y * (long)src.Stride);
                        var to = (int*)((byte*)dst.Scan0 + y * (long)dst.Stride);
                        for (int x = 0; x < width; x++)
                        {
                            int k = keep[x];
                            // 0 gives a fully transparent pixel and 256 copies it unchanged, which
                            // spares the multiply outside the ribbon.
                            if (k <= 0) { to[x] = 0; continue; }

                            int v = from[x];
                            if (k >= 256) { to[x] = v; continue; }

                            // The picture is premultiplied, so alpha and colour are scaled together.
                            int alpha = ((v >> 24) & 0xFF) * k >> 8;
                            int r = (v & 0xFF) * k >> 8;
                            int g = ((v >> 8) & 0xFF) * k >> 8;
                            int b = ((v >> 16) & 0xFF) * k >> 8;
                            to[x] = (alpha << 24) | (b << 16) | (g << 8) | r;
                        }
                    }
                }
                finally
                {
                    art.UnlockBits(src);
                    canvas.UnlockBits(dst);
                }

                // GDI+ writes must land in the DIB before DWM reads it through
                // UpdateLayeredWindow.
                WinApi.GdiFlush();
                var screen = WinApi.GetDC(IntPtr.Zero);
                try
                {
                    var position = new WinApi.POINT { X = stage.X, Y = stage.Y };
                    var size = new WinApi.SIZE { cx = width, cy = height };
                    var origin = new WinApi.POINT { X = 0, Y = 0 };
                    var blend = new WinApi.BLENDFUNCTION
                    {
                        BlendOp = 0,            // AC_SRC_OVER
                        BlendFlags = 0,
                        SourceConstantAlpha = 255,
                        AlphaFormat = 1         // AC_SRC_ALPHA
                    };
                    WinApi.UpdateLayeredWindow(Handle, screen, ref position, ref size, memoryDc, ref origin, 0, ref blend, 2 /* ULW_ALPHA */);
                }
                finally
                {
                    WinApi.ReleaseDC(IntPtr.Zero, screen);
                }
            }

            private static void Start()
            {
                // The thread and curtain are made once per session and never restarted, even if
                // they failed to start.
                if (thread != null) return;
                thread = new Thread(() =>
                {
                    try
                    {
                        instance = new Curtain();
                        // Reading Handle creates the window on this thread, which the layered
                        // surface belongs to.
                        _ = instance.Handle;
                        ready.Set();
                        // A message loop with no main form keeps the thread alive so BeginInvoke
                        // calls can reach the curtain.
                        Application.Run();
                    }
                    catch (Exception ex)
                    {
                        ready.Set();
                        PerformanceLogger.Error("окна", "нить волны", ex);
                    }
                });
                thread.IsBackground = true;
                thread.Name = "Autoformat: появление окон";
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // The caller waits at most 3 seconds; if the curtain is still missing, Prime and
                // Play find no instance and the window opens without a wave.
                ready.WaitOne(3000);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (art != null) { art.Dispose(); art = null; }
                    Release();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Joins a window to the wave. The window is transparent until its own first frame is
        /// built, then opens on top of <see cref="Curtain"/>'s pane: the screen already holds
        /// this window's pixels as an opaque picture, so the window underneath building its
        /// dropdowns and margins does not show. Windows that do not reach the screen keep the
        /// plain appearance straight away, because no first-frame Shown ever comes.
        /// </summary>
        public static void Attach(Form form)
        {
            if (form == null) return;
            // Only the type name is recorded, so several open copies of one dialog count once.
            Attached.Add(form.GetType().Name);

            form.HandleCreated += delegate
            {
                // The DWM border takes the same colour the wave draws into its picture.
                WinApi.SetBorderColor(form.Handle, Edge);
                // Opacity 0 is set as soon as the handle exists, so the window never shows
                // un-waved before its first Shown.
                if (Enabled) SafeOpacity(form, 0);
            };

            // First actually-visible frame. Running the wave from a posted call lets the window
            // finish showing before the wave starts.
            form.Shown += delegate
            {
                // A form marked with SkipOpening stays at opacity 0 here; the caller plays its
                // opening itself.
                if (skipOpening.Remove(form)) return;
                try { form.BeginInvoke(new Action(delegate { Play(form, true, null); })); }
                catch (Exception ex)
                {
                    PerformanceLogger.Error("окна", "отложенная волна", ex);
                    SafeOpacity(form, 1);
                }
            };

            form.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // On application exit, shutdown or Task Manager the window closes at once and is
                // made opaque, with no cancelled close and no wave.
                if (e.CloseReason == CloseReason.ApplicationExitCall
                    || e.CloseReason == CloseReason.WindowsShutDown
                    || e.CloseReason == CloseReason.TaskManagerClosing)
                {
                    SafeOpacity(form, 1);
                    return;
                }
                // The second Close after the wave, or a window that cannot be waved, closes
                // normally.
                if (closing.Contains(form) || !Ready(form)) return;

                // The answer is saved before the close is cancelled, and put back before the real
                // Close.
                var answer = form.DialogResult;
                e.Cancel = true;
                closing.Add(form);

                Play(form, false, delegate
                {
                    try
                    {
                        form.BeginInvoke(new Action(delegate
                        {
                            // Putting DialogResult back is what keeps a caller's answer; the
                            // window goes through its ordinary closing afterwards.
                            try
                            {
                                if (answer != DialogResult.None) form.DialogResult = answer;
                                form.Close();
                            }
                            catch (Exception ex)
                            {
                                PerformanceLogger.Error("окна", "закрытие после волны", ex);
                            }
                        }));
                    }
                    catch (Exception ex) { PerformanceLogger.Error("окна", "закрытие после волны", ex); }
                });
            };

            form.FormClosed += delegate { closing.Remove(form); skipOpening.Remove(form); };
        }

        /// <summary>Marks a form whose opening the caller plays itself.</summary>
        public static void SkipOpening(Form form) { if (form != null) skipOpening.Add(form); }

        /// <summary>
        /// A wave needs a visible handle of at least 8×8 that touches some screen; anything else is
        /// shown or closed plainly.
        /// </summary>
        private static bool Ready(Form form)
        {
            if (!Enabled || form == null || form.IsDisposed || !form.IsHandleCreated || !form.Visible) return false;
            if (form.Width < 8 || form.Height < 8) return false;
            // Without a screen DC (a host without GDI, such as Mono) there is no layered surface to wave on.
            IntPtr screen = WinApi.GetDC(IntPtr.Zero);
            if (screen == IntPtr.Zero) return false;
            WinApi.ReleaseDC(IntPtr.Zero, screen);
            return form.Bounds.IntersectsWith(SystemInformation.VirtualScreen);
        }

        private static void SafeOpacity(Form form, double value)
        {
            try { if (!form.IsDisposed) form.Opacity = value; }
            catch (Exception) { /* closing */ }
        }

        private static void Play(Form form, bool appearing, Action done)
        {
            try
            {
                if (!Ready(form))
                {
                    SafeOpacity(form, 1);
                    if (done != null) done();
                    return;
                }

                var bounds = form.Bounds;

                // The window's own print is both the opening and the closing pane. Captured once,
                // and the same bitmap is handed to the curtain that draws the sweep.
                Bitmap shot = null;
                // A window may supply its own picture; if it throws or returns null, a print is
                // taken instead.
                var own = form as IWindowShot;
                if (own != null)
                {
                    try { shot = own.ShotForReveal(); }
                    catch (Exception ex) { PerformanceLogger.Error("окна", "свой снимок окна", ex); }
                }
                if (shot == null) shot = Capture(form, bounds);

                // Listeners get a copy, so nothing they do reaches the picture the curtain shows.
                if (appearing && ShotTaken != null)
                {
                    // The listener gets a clone and owns it; the original is kept for the curtain.
                    try { ShotTaken(form, (Bitmap)shot.Clone()); }
                    catch (Exception) { /* cut only */ }
                }

                Curtain.Prime(shot, bounds, appearing);

                // The real window stays invisible while the curtain shows the same picture.
                SafeOpacity(form, 0);

                // The curtain keeps its last frame on screen until the window has been made
                // visible and painted, then lets it go.
                var release = new ManualResetEvent(false);
                Curtain.Play(shot, bounds, appearing, release, delegate
                {
                    try
                    {
                        if (form.IsDisposed) return;
                        if (appearing)
                        {
                            // The window is made opaque and painted while the curtain's last full
                            // frame still covers it.
                            form.Opacity = 1;
                            PaintNow(form);
                            try
                            {
                                // Flushing commits the painted frame before the curtain goes.
                                WinApi.DwmFlush();
                            }
                            catch (Exception) { /* nothing to flush on this host */ }
                        }
                        // Hooks that take the screen once the wave is over run here.
                        if (appearing && Revealed != null)
                        {
                            try { Revealed(form); }
                            catch (Exception) { /* a hook, not load-bearing */ }
                        }
                        if (done != null) done();
                    }
                    catch (Exception ex)
                    {
                        PerformanceLogger.Error("окна", "конец волны", ex);
                    }
                    finally
                    {
                        // Set in finally so the curtain hides within its wait even when a hook
                        // fails.
                        release.Set();
                    }
                });
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("окна", "волна появления", ex);
                // On any failure the window is made visible and done still runs, so a close is
                // never left pending.
                SafeOpacity(form, 1);
                if (done != null) done();
            }
        }

        /// <summary>Fires with a copy of the picture the window is opened with.</summary>
        internal static Action<Form, Bitmap> ShotTaken;

        /// <summary>Fires once a window has been revealed and made opaque, for things that take the screen once the wave is over.</summary>
        internal static Action<Form> Revealed;

        /// <summary>
        /// The window's own pixels. The window is on screen while this runs, faded to zero.
        /// Whatever PrintWindow paints is the picture itself; when it fails, DrawToBitmap is used.
        /// </summary>
        private static Bitmap Capture(Form form, Rectangle bounds)
        {
            PaintNow(form);

            // PrintWindow fills every pixel, and WithDwmEdge later treats alpha as opaque.
            var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
            bool printed = false;

            try
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    var hdc = g.GetHdc();
                    try { printed = WinApi.PrintWindow(form.Handle, hdc, 2 /* PW_RENDERFULLCONTENT */); }
                    finally { g.ReleaseHdc(hdc); }
                }
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("окна", "снимок окна для волны", ex);
            }

            // DrawToBitmap is used only when PrintWindow returned false or threw.
            if (!printed)
            {
                PerformanceLogger.Event("окна", "PrintWindow не снял {0}, снимок через DrawToBitmap", form.GetType().Name);
                form.DrawToBitmap(bitmap, new Rectangle(0, 0, bounds.Width, bounds.Height));
            }

            return WithDwmEdge(form, bitmap);
        }

        /// <summary>
        /// The outline DWM draws is not part of the window's client, and PrintWindow carries no
        /// sign of it. For a window with round corners it is drawn into the picture here: the Edge
        /// colour along all four sides, and an antialiased, alpha-true cut round each corner.
        /// Whether the corners are round is the window's own answer.
        /// </summary>
        internal static unsafe Bitmap WithDwmEdge(Form form, Bitmap shot)
        {
            int preference = WinApi.CornerPreference(form.Handle);
            // Square-cornered windows get the print unchanged.
            if (preference != 2 /* DWMWCP_ROUND */ && preference != 3 /* DWMWCP_ROUNDSMALL */)
                return shot;

            // The rounding Windows draws is a physical size; its radius is fixed in those
            // physical pixels (~8 at 96 DPI, ~4 for the small rounding).
            double radius = (preference == 2 ? 8.0 : 4.0)
                          * WinApi.WindowDpi(form.Handle) / 96.0;

            int width = shot.Width;
            int height = shot.Height;
            // Under 4 pixels on a side there is no room for the corner pass, so the print is
            // returned unchanged.
            if (width < 4 || height < 4) return shot;

            var composed = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            var rect = new Rectangle(0, 0, width, height);

            BitmapData src = null, dst = null;
            try
            {
                src = shot.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                dst = composed.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);

                // The printed interior, opaque at every pixel, is its own base; the edge pass
                // below draws over the sides and corners.
                for (int y = 0; y < height; y++)
                {
                    var from = (int*)((byte*)src.Scan0 + y * (long)src.Stride);
                    var to = (int*)((byte*)dst.Scan0 + y * (long)dst.Stride);
                    // Forcing alpha to 255 makes every interior pixel opaque, since the source
                    // format carries no alpha.
                    for (int x = 0; x < width; x++) to[x] = from[x] | unchecked((int)0xFF000000);
                }

                // The full Edge colour, used along the straight sides.
                int edge = EdgePixel(1, 1, 0);

                // How far from each corner the rounded cut can reach.
                int limit = Math.Min(Math.Min(width, height) / 2, (int)Math.Ceiling(radius) + 1);

                // The outermost row and column on every side.
                int* top = (int*)dst.Scan0;
                int* bottom = (int*)((byte*)dst.Scan0 + (height - 1) * (long)dst.Stride);
                for (int x = 0; x < width; x++) { top[x] = edge; bottom[x] = edge; }
                for (int y = 0; y < height; y++)
                {
                    var col = (int*)((byte*)dst.Scan0 + y * (long)dst.Stride);
                    col[0] = edge;
                    col[width - 1] = edge;
                }

                // The corner's own arc, only where it is inside the window: a straight edge is
                // handled once, above.
                for (int y = 0; y < limit; y++)
                for (int x = 0; x < limit; x++)
                {
                    // Each whole pixel is sampled once, at its centre.
                    double cx = x + 0.5, cy = y + 0.5;
                    // Only pixels whose centre lies inside the radius square belong to the curve;
                    // the rest stay as drawn by the straight edges.
                    if (cx >= radius || cy >= radius) continue;

                    double distance = Math.Sqrt((radius - cx) * (radius - cx)
                                              + (radius - cy) * (radius - cy));
                    // coverage is how much of the pixel lies inside the rounded outline: 1 well
                    // inside, 0 outside, with a one-pixel ramp at the arc.
                    double coverage = Clamp01(radius - distance + 0.5);
                    double edgeShare = Math.Min(coverage, Clamp01(1 - Math.Abs(distance - (radius - 0.5))));

                    // Mirroring over both axes draws the same shape at its other three corners.
                    for (int mirror = 0; mirror < 4; mirror++)
                    {
                        int px = (mirror & 1) == 0 ? x : width - 1 - x;
                        int py = (mirror & 2) == 0 ? y : height - 1 - y;
                        var from = (int*)((byte*)src.Scan0 + py * (long)src.Stride);
                        var to = (int*)((byte*)dst.Scan0 + py * (long)dst.Stride);
                        // Outside the arc coverage reaches 0, so the result is transparent, and the
                        // square corner of the print is cut away.
                        to[px] = EdgePixel(edgeShare, coverage, from[px]);
                    }
                }
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("окна", "край окна в снимке", ex);
                if (dst != null) { composed.UnlockBits(dst); dst = null; }
                if (src != null) { shot.UnlockBits(src); src = null; }
                // On failure the partial copy is discarded and the print is returned unchanged.
                composed.Dispose();
                return shot;
            }
            finally
            {
                if (dst != null) composed.UnlockBits(dst);
                if (src != null) shot.UnlockBits(src);
            }

            // The caller gets the composed picture in place of the print, which is disposed here.
            shot.Dispose();
            return composed;
        }

        private static double Clamp01(double v) { return v < 0 ? 0 : v > 1 ? 1 : v; }

        /// <summary>One pixel of the border: the Edge colour weighted by its coverage, over the picture's own.</summary>
        private static int EdgePixel(double ring, double inside, int content)
        {
            // over is the part of the pixel's coverage that goes to the picture rather than the
            // Edge colour.
            double over = Math.Max(0, inside - ring);
            int a = (int)(255 * ring + 255 * over + 0.5);
            int r = (int)(Edge.R * ring + ((content >> 16) & 0xFF) * over + 0.5);
            int g = (int)(Edge.G * ring + ((content >> 8) & 0xFF) * over + 0.5);
            int b = (int)(Edge.B * ring + (content & 0xFF) * over + 0.5);
            // Each channel is clamped to 255 so the sum of the two shares cannot spill into the
            // next byte.
            return (Math.Min(255, a) << 24) | (Math.Min(255, r) << 16) | (Math.Min(255, g) << 8) | Math.Min(255, b);
        }

        private static void PaintNow(Form form)
        {
            // UPDATENOW paints synchronously, so the window's pixels are current before they are
            // printed or shown.
            try { WinApi.RedrawWindow(form.Handle, IntPtr.Zero, IntPtr.Zero, 0x0585u /* INVALIDATE | ERASE | ALLCHILDREN | UPDATENOW | FRAME */); }
            catch (Exception ex) { PerformanceLogger.Error("окна", "перерисовка окна", ex); }
        }
    }
}
