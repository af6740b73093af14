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
