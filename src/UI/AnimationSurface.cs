using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    /// <summary>
    /// Topmost click-through WS_EX_LAYERED surface over a screen area. Frames are painted
    /// with GDI+ into a DIB section and pushed with UpdateLayeredWindow.
    /// </summary>
    internal sealed class AnimationSurface : Form
    {
        private Bitmap frame;
        /// <summary>
        /// Native DIB, memory DC and the bitmap it replaced in that DC, all released in Dispose.
        /// </summary>
        private IntPtr dib, memoryDc, previous;
        private readonly Rectangle stage;

        internal AnimationSurface(Rectangle area)
        {
            stage = area;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
            Bounds = area;
            WinApi.BITMAPINFOHEADER info = new WinApi.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf(typeof(WinApi.BITMAPINFOHEADER)),
                biWidth = area.Width, biHeight = -area.Height,
                biPlanes = 1, biBitCount = 32
            };
            IntPtr screen = WinApi.GetDC(IntPtr.Zero);
            IntPtr bits;
            try
            {
                dib = WinApi.CreateDIBSection(screen, ref info, 0, out bits, IntPtr.Zero, 0);
                if (dib == IntPtr.Zero || bits == IntPtr.Zero) throw new InvalidOperationException("Animation DIB allocation failed");
                memoryDc = WinApi.CreateCompatibleDC(screen);
                previous = WinApi.SelectObject(memoryDc, dib);
                // The Bitmap wraps the DIB memory directly with stride width*4 and premultiplied
                // alpha, which is the format UpdateLayeredWindow with ULW_ALPHA reads.
                frame = new Bitmap(area.Width, area.Height, area.Width * 4,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
            }
            catch { Dispose(); throw; }
            finally { WinApi.ReleaseDC(IntPtr.Zero, screen); }
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // Layered for per-pixel alpha, transparent so clicks pass through, tool window and
                // no-activate to stay out of the taskbar and keep focus elsewhere.
                p.ExStyle |= WinApi.WS_EX_LAYERED | WinApi.WS_EX_TOOLWINDOW |
                             WinApi.WS_EX_TRANSPARENT | WinApi.WS_EX_NOACTIVATE;
                return p;
            }
        }

        internal void Present(Action<Graphics> paint)
        {
            using (Graphics g = Graphics.FromImage(frame))
            {
                // Every frame starts fully transparent, so nothing from the previous frame shows
                // through.
                g.Clear(Color.Transparent);
                g.CompositingMode = CompositingMode.SourceOver;
                paint(g);
            }
            Push();
        }

        /// <summary>Hands the frame as it stands to the layered window.</summary>
        private void Push()
        {
            // GDI+ drawing must be flushed into the DIB before GDI reads it from memoryDc.
            WinApi.GdiFlush();
            IntPtr screen = WinApi.GetDC(IntPtr.Zero);
            try
            {
                WinApi.POINT target = new WinApi.POINT { X = stage.X, Y = stage.Y };
                WinApi.POINT source = new WinApi.POINT();
                WinApi.SIZE size = new WinApi.SIZE { cx = stage.Width, cy = stage.Height };
                WinApi.BLENDFUNCTION blend = new WinApi.BLENDFUNCTION { SourceConstantAlpha = 255, AlphaFormat = WinApi.AC_SRC_ALPHA };
                if (!WinApi.UpdateLayeredWindow(Handle, screen, ref target, ref size, memoryDc, ref source, 0, ref blend, WinApi.ULW_ALPHA))
                    throw new System.ComponentModel.Win32Exception();
            }
            finally { WinApi.ReleaseDC(IntPtr.Zero, screen); }
        }

        /// <summary>Share of the stage the last shadow mask took, 0…1.</summary>
        private double maskFraction;

        /// <summary>
        /// Lays the shadow a window casts round <paramref name="bounds"/> (screen coordinates,
        /// corners of <paramref name="radius"/>) into the frame on screen, outside the outline only,
        /// so the picture inside stays as painted. The surface carries no DWM shadow of its own,
        /// so a window moving on it gets this one; <paramref name="strength"/> 0…1 fades it (a
        /// window filling its working area casts none).
        /// </summary>
        internal void StampShadowMask(Rectangle bounds, double strength, int radius)
        {
            Rectangle local = new Rectangle(bounds.X - stage.X, bounds.Y - stage.Y, bounds.Width, bounds.Height);
            Rectangle covered = Rectangle.Intersect(local, new Rectangle(Point.Empty, stage.Size));
            maskFraction = stage.Width <= 0 || stage.Height <= 0 ? 0
                : Math.Max(0, covered.Width) * (double)Math.Max(0, covered.Height) / ((double)stage.Width * stage.Height);
            double s = Math.Max(0, Math.Min(1, strength));
            if (s <= 0.003 || local.Width < 2 || local.Height < 2) return;
            int spread = Helpers.Dpi.Px(14);
            using (Graphics g = Graphics.FromImage(frame))
            using (GraphicsPath outline = Helpers.Draw.RoundedRect(local, Math.Max(0, radius)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.SetClip(outline, CombineMode.Exclude);
                // Rings from the far edge inward, each a little darker: a soft falloff of at most
                // alpha 60 against the outline, shifted down a little as light from above casts it.
                for (int i = spread; i >= 1; i -= 2)
                {
                    double near = 1 - (double)i / (spread + 1);
                    int alpha = (int)(60 * s * near * near);
                    if (alpha < 1) continue;
                    Rectangle ring = Rectangle.Inflate(local, i, i);
                    ring.Offset(0, Helpers.Dpi.Px(2));
                    using (GraphicsPath path = Helpers.Draw.RoundedRect(ring, Math.Max(0, radius) + i))
                    using (Pen pen = new Pen(Color.FromArgb(alpha, 0, 0, 0), 2f))
                        g.DrawPath(pen, path);
                }
            }
            Push();
        }

        /// <summary>Share of the stage the last <see cref="StampShadowMask"/> covered, 0…1.</summary>
        internal double MaskFraction() { return maskFraction; }

        /// <summary>
        /// How much of the DWM corner a film frame draws itself at progress <paramref name="k"/>:
        /// none on the first frame (it is the window's own print, which already holds its corner),
        /// the whole radius once the picture is rescaled, reached over the first tenth of the film.
        /// </summary>
        internal static double FrameDwmFraction(double k)
        {
            if (k <= 0) return 0;
            if (k >= 0.1) return 1;
            double u = k / 0.1;
            return u * u * (3 - 2 * u);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (frame != null) { frame.Dispose(); frame = null; }
                if (memoryDc != IntPtr.Zero)
                {
                    // The original bitmap is put back before the DC is deleted, so the DIB is no
                    // longer selected when it is deleted.
                    if (previous != IntPtr.Zero) WinApi.SelectObject(memoryDc, previous);
                    WinApi.DeleteDC(memoryDc); memoryDc = previous = IntPtr.Zero;
                }
                if (dib != IntPtr.Zero) { WinApi.DeleteObject(dib); dib = IntPtr.Zero; }
            }
            base.Dispose(disposing);
        }
    }
}
