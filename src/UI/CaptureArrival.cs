using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    /// <summary>
    /// The shot's arrival in its editor. The picture leaves its own place on the frozen screen,
    /// flies along a gentle arc to where the editor will show it, scaling on the way, and only
    /// as it lands does the editor window appear round it: first its empty field (the chrome),
    /// then its interface and marks. The film is played on an <see cref="AnimationSurface"/>
    /// over the screen, with the editor open beneath it at zero opacity; the last frame is the
    /// editor's own picture, so handing over to the real window shows no seam.
    /// </summary>
    public static class CaptureArrival
    {
        /// <summary>Length of the whole film.</summary>
        internal const int DurationMs = 580;
        /// <summary>Share of the film by which the shot has landed.</summary>
        private const double FlyUntil = 0.6;
        /// <summary>Share of the film before which the window is not seen at all.</summary>
        private const double ChromeFrom = 0.5;

        /// <summary>The editor brings Direct2D up only once the film runs (off: at its first show).</summary>
        public static bool DeferDirect2DEnabled = true;

        /// <summary>Frames the last arrival drew.</summary>
        public static int LastFrameCount;

        /// <summary>Diagnostics: a copy of the last frame of the film with its stage (screen coordinates); the hook owns the copy.</summary>
        internal static Action<Bitmap, Rectangle> LastFrameTaken;

        /// <summary>Diagnostics: the editor has been made opaque in place of the film.</summary>
        internal static Action Revealed;

        /// <summary>How far the shot has flown at film time <paramref name="t"/>, 0…1: quick off, soft landing.</summary>
        private static double Flight(double t)
        {
            double u = Math.Max(0, Math.Min(1, t / FlyUntil));
            return 1 - (1 - u) * (1 - u);
        }

        /// <summary>How much of the window is seen at film time <paramref name="t"/>: nothing until the shot is nearly down, then an eased fade to 1.</summary>
        public static double ChromeProgress(double t)
        {
            if (t <= ChromeFrom) return 0;
            if (t >= 1) return 1;
            double u = (t - ChromeFrom) / (1 - ChromeFrom);
            return u * u * (3 - 2 * u);
        }

        /// <summary>
        /// Where the shot is at film time <paramref name="t"/> (screen coordinates): on its own
        /// place at 0, on its place in the window at 1, the centre between them bowed upward off
        /// the straight line.
        /// </summary>
        public static RectangleF Frame(double t, Rectangle from, Rectangle picture)
        {
            double m = Flight(t);
            double x0 = from.X + from.Width / 2.0, y0 = from.Y + from.Height / 2.0;
            double x1 = picture.X + picture.Width / 2.0, y1 = picture.Y + picture.Height / 2.0;
            double dx = x1 - x0, dy = y1 - y0;
            double length = Math.Sqrt(dx * dx + dy * dy);
            double cx = x0 + dx * m, cy = y0 + dy * m;
            if (length > 0.5)
            {
                // The normal that points up the screen (or left, for a straight drop), so the arc
                // rises like a thrown thing.
                double nx = dy / length, ny = -dx / length;
                if (ny > 0 || (Math.Abs(ny) < 1e-9 && nx > 0)) { nx = -nx; ny = -ny; }
                double bulge = Math.Min(Math.Max(Dpi.Px(36), length * 0.2), length * 0.5);
                double off = bulge * Math.Sin(Math.PI * m);
                cx += nx * off;
                cy += ny * off;
            }
            double w = from.Width + (picture.Width - from.Width) * m;
            double h = from.Height + (picture.Height - from.Height) * m;
            return new RectangleF((float)(cx - w / 2), (float)(cy - h / 2), (float)w, (float)h);
        }

        /// <summary>The area the film needs: the shot's place and the window, within the screens.</summary>
        internal static Rectangle Stage(Rectangle from, Rectangle window)
        {
            Rectangle stage = Rectangle.Union(from, window);
            Rectangle clipped = Rectangle.Intersect(stage, SystemInformation.VirtualScreen);
            return clipped.Width >= 2 && clipped.Height >= 2 ? clipped : stage;
        }

        /// <summary>
        /// Plays the arrival of <paramref name="viewer"/>'s shot from <paramref name="viewerFrom"/>
        /// (capture coordinates, where it was taken) and leaves the editor shown and opaque. The
        /// editor is opened at zero opacity under the film when it is not open yet; without a
        /// layered surface on this system it fades in over the same time instead.
        /// </summary>
        public static void Open(EditorForm viewer, Rectangle viewerFrom)
        {
            if (viewer == null || viewer.IsDisposed) return;
            LastFrameCount = 0;
            AnimationSurface surface = null;
            Bitmap capture = null, chrome = null, overlay = null;
            try
            {
                Rectangle from = ScreenGeometry.ToScreen(viewerFrom);
                if (!viewer.Visible)
                {
                    // The window's own opening wave would fight the film.
                    WindowReveal.SkipOpening(viewer);
                    viewer.DeferDirect2D = DeferDirect2DEnabled;
                    if (viewer.PlannedPlace != Point.Empty) viewer.Location = viewer.PlannedPlace;
                    viewer.Opacity = 0;
                    viewer.Show();
                    // Shown and the first layout run now, so the place measured below is final.
                    Application.DoEvents();
                    if (viewer.IsDisposed) return;
                }
                Rectangle window = viewer.WindowOnScreen();
                Rectangle picture = viewer.ImageOnScreen();
                using (PerformanceLogger.Time("прилёт", "кадры окна для прилёта"))
                {
                    capture = viewer.CaptureCopy();
                    chrome = viewer.ArrivalChrome();
                    overlay = viewer.ArrivalOverlay();
                }
                Rectangle stage = Stage(from, window);
                try { surface = new AnimationSurface(stage); }
                catch (Exception ex)
                {
                    PerformanceLogger.Event("прилёт", "поверхность для полёта недоступна ({0}) — окно проявляется на месте", ex.Message);
                    surface = null;
                }
                Bitmap shot = capture, field = chrome, layer = overlay;
                if (surface != null)
                {
                    surface.Present(g => PaintFrame(g, 0, stage, shot, from, field, layer, picture, window));
                    surface.Show(viewer);
                    WinApi.KeepOnTop(surface.Handle);
                    bool started = false;
                    LastFrameCount = FrameLoop.Run(DurationMs, t =>
                    {
                        surface.Present(g => PaintFrame(g, t, stage, shot, from, field, layer, picture, window));
                        // Direct2D comes up behind the first frame, where its cost is not seen.
                        if (!started) { started = true; viewer.StartDirect2D(); }
                    });
                    Action<Bitmap, Rectangle> taken = LastFrameTaken;
                    if (taken != null)
                    {
                        Bitmap last = new Bitmap(stage.Width, stage.Height, PixelFormat.Format32bppPArgb);
                        using (Graphics g = Graphics.FromImage(last)) PaintFrame(g, 1, stage, shot, from, field, layer, picture, window);
                        taken(last, stage);
                    }
                }
                else
                {
                    LastFrameCount = FrameLoop.Run(DurationMs, t =>
                    {
                        if (viewer.IsDisposed) return;
                        viewer.Opacity = Math.Max(ChromeProgress(t), Flight(t) * 0.5);
                        viewer.Update();
                    });
                    if (!viewer.IsDisposed) viewer.StartDirect2D();
                }
                if (viewer.IsDisposed) return;
                viewer.RevealAt(viewer.PlannedPlace);
                viewer.Update();
                WinApi.DwmFlush();
                PerformanceLogger.Event("прилёт", "{0} кадров, худший промежуток {1:F0} мс, снимок {2} → {3}", LastFrameCount, FrameLoop.WorstGap(), from, picture);
                Action revealed = Revealed;
                if (revealed != null) revealed();
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("прилёт", "прилёт снимка", ex);
                try { if (!viewer.IsDisposed) { viewer.StartDirect2D(); viewer.RevealAt(Point.Empty); } } catch (Exception) { }
            }
            finally
            {
                if (surface != null) surface.Dispose();
                if (capture != null) capture.Dispose();
                if (chrome != null) chrome.Dispose();
                if (overlay != null) overlay.Dispose();
            }
        }

        /// <summary>
        /// One frame in stage coordinates: the window's empty field fading in, the shot in flight
        /// with a soft shadow while it is up, then the window's interface and marks fading in.
        /// </summary>
        private static void PaintFrame(Graphics g, double t, Rectangle stage, Bitmap capture, Rectangle from,
                                       Bitmap chrome, Bitmap overlay, Rectangle picture, Rectangle window)
        {
            double c = ChromeProgress(t);
            Rectangle win = new Rectangle(window.X - stage.X, window.Y - stage.Y, window.Width, window.Height);
            if (chrome != null && c > 0.003) DrawFaded(g, chrome, win, c);
            RectangleF f = Frame(t, from, picture);
            f.Offset(-stage.X, -stage.Y);
            double lift = Math.Sin(Math.PI * Flight(t));
            if (lift > 0.01)
            {
                // The shot floats: its shadow falls a little below it while it is up.
                int alpha = (int)(70 * lift);
                float drop = (float)(Dpi.Px(10) * lift);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                for (int i = 3; i >= 1; i--)
                {
                    RectangleF ring = RectangleF.Inflate(f, i * Dpi.PxF(3f), i * Dpi.PxF(3f));
                    ring.Offset(0, drop);
                    using (SolidBrush shade = new SolidBrush(Color.FromArgb(Math.Max(1, alpha / (i + 1)), 0, 0, 0)))
                        g.FillRectangle(shade, ring);
                }
            }
            if (capture != null && f.Width >= 1 && f.Height >= 1)
            {
                g.InterpolationMode = t >= 1 ? InterpolationMode.HighQualityBilinear : InterpolationMode.Bilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(capture, f, new RectangleF(0, 0, capture.Width, capture.Height), GraphicsUnit.Pixel);
            }
            if (overlay != null && c > 0.003) DrawFaded(g, overlay, win, c);
        }

        private static void DrawFaded(Graphics g, Bitmap bmp, Rectangle at, double alpha)
        {
            if (alpha >= 0.999)
            {
                g.DrawImage(bmp, at, 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel);
                return;
            }
            using (ImageAttributes attrs = new ImageAttributes())
            {
                attrs.SetColorMatrix(new ColorMatrix { Matrix33 = (float)alpha });
                g.DrawImage(bmp, at, 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, attrs);
            }
        }

        /// <summary>
        /// The film as a contact sheet: <paramref name="columns"/> × <paramref name="rows"/>
        /// frames evenly spaced from the first to the last, each over a dark ground with its
        /// time and how much of the window shows. The caller owns the sheet.
        /// </summary>
        public static Bitmap Sheet(Bitmap capture, Rectangle from, Bitmap chrome, Bitmap overlay, Rectangle picture, Rectangle window,
                                   int columns, int rows)
        {
            columns = Math.Max(1, columns); rows = Math.Max(1, rows);
            Rectangle stage = Rectangle.Union(from, window);
            int cellW = 320;
            float k = cellW / (float)Math.Max(1, stage.Width);
            int cellH = Math.Max(1, (int)Math.Ceiling(stage.Height * k));
            int label = 18, gap = 8;
            Bitmap sheet = new Bitmap(gap + columns * (cellW + gap), gap + rows * (cellH + label + gap), PixelFormat.Format32bppArgb);
            int count = columns * rows;
            using (Graphics g = Graphics.FromImage(sheet))
            using (Font font = new Font(FontFamily.GenericSansSerif, 9f, GraphicsUnit.Pixel))
            using (SolidBrush ink = new SolidBrush(Theme.Text))
            using (SolidBrush ground = new SolidBrush(Theme.Ink))
            {
                g.Clear(Theme.Panel);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                for (int i = 0; i < count; i++)
                {
                    double t = count == 1 ? 1 : i / (double)(count - 1);
                    int x = gap + (i % columns) * (cellW + gap), y = gap + (i / columns) * (cellH + label + gap);
                    Rectangle cell = new Rectangle(x, y, cellW, cellH);
                    g.FillRectangle(ground, cell);
                    GraphicsState state = g.Save();
                    g.SetClip(cell);
                    g.TranslateTransform(x, y);
                    g.ScaleTransform(k, k);
                    PaintFrame(g, t, stage, capture, from, chrome, overlay, picture, window);
                    g.Restore(state);
                    string text = string.Format(CultureInfo.InvariantCulture, "t {0:F2} · {1:F0} мс · окно {2:P0}", t, t * DurationMs, ChromeProgress(t));
                    g.DrawString(text, font, ink, x, y + cellH + 2);
                }
            }
            return sheet;
        }
    }
}
