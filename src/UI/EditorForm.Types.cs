/*
 * Nested types for the editor form, plus two standalone helper classes. AnimationInitCtx holds the
 * geometry and prebuilt bitmaps for an animation that moves and resizes a rounded frame from start
 * to target. Each Step eases its input, interpolates the frame rectangle and image center, writes
 * the canvas offset back onto the owning form, and presents a composited frame. VideoScriptBridge
 * is COM-visible and forwards script callbacks for the wheel, double-click and right-button seek
 * to form methods. DoubleBufferedPanel swallows WM_ERASEBKGND and can clear itself to full
 * transparency instead of filling its background.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    public partial class EditorForm : Form, IWindowShot
    {
        /// <summary>
        /// State is filled in once and then read on every frame; PaintInitial draws the opening
        /// frame, and each Step call also changes animImageCenter and canvasDrawX/Y on owner.
        /// </summary>
        private sealed class AnimationInitCtx
        {
        
            /// <summary>
            /// start, target and the centers are in the same coordinate space as stage, and every
            /// draw subtracts stage.X/Y to get surface-local positions.
            /// </summary>
            public Rectangle stage;
            public PointF fromCenter;
            /// <summary>
            /// Width kept at the frame's right edge for the sidebar; the art, quadrants and hints
            /// are clipped to the width left of it.
            /// </summary>
            public int panelW;
            public PointF toCenter;
            public Bitmap initial;
            public Bitmap chrome;
            public Bitmap art;
            public Bitmap sidebar;
            public Bitmap hintsBefore;
            public Bitmap hintsAfter;
            public Rectangle hintsBeforeBounds;
            public Rectangle hintsAfterBounds;
            /// <summary>
            /// Indexed as r * 2 + c, so 0 is top-left, 1 top-right, 2 bottom-left and 3
            /// bottom-right, each pinned to a corner of the art area.
            /// </summary>
            public Bitmap[] quadrants;
            public AnimationSurface surface;
            /// <summary>
            /// The art bitmap is drawn at zoomLevel / artScale; for example, zoomLevel 2 with
            /// artScale 2 gives 1, which takes the unscaled path.
            /// </summary>
            public float artScale;
            /// <summary>
            /// Padding in art pixels around the image, so the draw origin is shifted left and up by
            /// artPad * localZoom.
            /// </summary>
            public int artPad;
            public int dwmRadius;
            public EditorForm owner;
            public Rectangle start;
            public Rectangle target;

            public void PaintInitial(Graphics g)
            {
                g.DrawImageUnscaled(initial, start.X - stage.X, start.Y - stage.Y);
            }

            public void Step(double t)
            {
                double p = UiAnimation.Ease(t);
                // Linear blend by the eased value; for example, a width going from 400 to 600 at p
                // = 0.5 gives 500.
                int w = (int)Math.Round(start.Width + (target.Width - start.Width) * p);
                int h = (int)Math.Round(start.Height + (target.Height - start.Height) * p);
                Rectangle shown = new Rectangle((int)Math.Round(start.X + (target.X - start.X) * p) - stage.X,
                    (int)Math.Round(start.Y + (target.Y - start.Y) * p) - stage.Y, w, h);
                PointF center = new PointF(
                    (float)(fromCenter.X + (toCenter.X - fromCenter.X) * p),
                    (float)(fromCenter.Y + (toCenter.Y - fromCenter.Y) * p));
                // The drawing tool overlay tracks this same live placement
                // (zoom + pan), so via its image-center override both the shape and the screenshot
                // glide together
                owner.animImageCenter = center;
                // Top-left of the zoomed image, so its center lands on the interpolated center;
                // for example, 500 minus 800 * 0.5 / 2 gives 300.
                owner.canvasDrawX = center.X - stage.X - owner.bounds.Width * owner.zoomLevel / 2f;
                owner.canvasDrawY = center.Y - stage.Y - owner.bounds.Height * owner.zoomLevel / 2f;

                surface.Present(delegate (Graphics g)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath rounded = owner.CreateRoundRectPath(shown.X, shown.Y, shown.Width, shown.Height, dwmRadius))
                    {
                        // The rounded clip keeps the chrome, sidebar, art and hints inside the
                        // frame's corners.
                        g.SetClip(rounded);
                        g.DrawImageUnscaled(chrome, 0, 0);
                        if (panelW > 0)
                            g.DrawImageUnscaled(sidebar, shown.Right - panelW, shown.Top);

                        // Saving here lets the narrower art clip and interpolation mode be undone
                        // before the edge is drawn under the rounded clip alone.
                        GraphicsState saved = g.Save();
                        // Math.Max keeps the clip width at least 1 when panelW is as wide as the
                        // frame or wider.
                        g.SetClip(new Rectangle(shown.X, shown.Y, Math.Max(1, w - panelW), h), System.Drawing.Drawing2D.CombineMode.Intersect);
                        float localZoom = owner.zoomLevel / artScale;
                        RectangleF artDraw = new RectangleF(center.X - stage.X - owner.bounds.Width * owner.zoomLevel / 2f - artPad * localZoom,
                            center.Y - stage.Y - owner.bounds.Height * owner.zoomLevel / 2f - artPad * localZoom,
                            art.Width * localZoom, art.Height * localZoom);
                        // Skipping resampling at an effective scale of 1 draws the art pixel for
                        // pixel.
                        if (Math.Abs(localZoom - 1f) < 0.0001f)
                            g.DrawImageUnscaled(art, (int)Math.Round(artDraw.X), (int)Math.Round(artDraw.Y));
                        else
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                            g.DrawImage(art, artDraw, new RectangleF(0, 0, art.Width, art.Height), GraphicsUnit.Pixel);
                        }
                        for (int r = 0; r < 2; r++)
                        {
                            for (int c = 0; c < 2; c++)
                            {
                                Bitmap q = quadrants[r * 2 + c];
                                // Right-column corners sit at w - panelW - q.Width, so they touch
                                // the art area's edge rather than the sidebar.
                                g.DrawImageUnscaled(q, shown.X + (c == 0 ? 0 : w - panelW - q.Width),
                                    shown.Y + (r == 0 ? 0 : h - q.Height));
                            }
                        }
                        // When the before and after hint sets match, paint one full-opacity pair
                        // instead of cross-fading two overdraws per frame
                        bool stable = hintsBefore != null && hintsAfter != null
                            && hintsBefore.Size == hintsAfter.Size
                            && (!(Settings.ShowFullHints || owner.hintsForced)
                                || HintLayoutFor(new Size(start.Width - panelW, start.Height), Dpi.UiScale)
                                    == HintLayoutFor(new Size(target.Width - panelW, target.Height), Dpi.UiScale));
                        // The before hints fade out as 1 - p while the after hints fade in as p;
                        // when stable, only the before set is drawn, at full opacity.
                        PaintResizeHints(g, hintsBefore, hintsBeforeBounds, start.Height, shown, panelW,
                            stable ? 1f : (float)(1 - p));
                        if (!stable)
                            PaintResizeHints(g, hintsAfter, hintsAfterBounds, target.Height, shown, panelW, (float)p);
                        g.Restore(saved);

                        // The edge is drawn after Restore, so only the rounded clip applies and
                        // the whole outline is stroked.
                        using (Pen edge = new Pen(WindowReveal.Edge, 1f))
                            g.DrawPath(edge, rounded);
                        g.ResetClip();
                    }
                });

                // Stage offset is added back so listeners get the frame in the same space as start
                // and target.
                DiagBoundsFrame?.Invoke(new Rectangle(shown.X + stage.X, shown.Y + stage.Y, w, h));
            }
        }

        // Win32 structure for WM_GETMINMAXINFO.
        private struct MINMAXINFO
        {
            /// <summary>
            /// Field order follows the native MINMAXINFO layout, so reordering would misread the
            /// message data.
            /// </summary>
            public Point ptReserved;
            public Point ptMaxSize;
            public Point ptMaxPosition;
            public Point ptMinTrackSize;
            public Point ptMaxTrackSize;
        }
    }

    [ComVisible(true)]
    public class VideoScriptBridge
    {
        private EditorForm form;
        public VideoScriptBridge(EditorForm f) { form = f; }
        /// <summary>
        /// Only the sign of delta counts, so each call steps volume by 0.05 whatever the wheel
        /// amount.
        /// </summary>
        public void OnVolumeWheel(int delta) { form.AdjustVideoVolume(delta > 0 ? 0.05f : -0.05f); }
        public void OnDoubleClick() { form.ToggleVideoPlayback(); }
        public void OnRmbSeekStart(int x) { form.StartRmbSeek(x); }
        public void OnRmbSeekMove(int x) { form.UpdateRmbSeek(x); }
        public void OnRmbSeekEnd() { form.EndRmbSeek(); }
    }

    // Panel with WM_ERASEBKGND suppressed + DoubleBuffered.
    public class DoubleBufferedPanel : System.Windows.Forms.Panel
    {
        private const int WM_ERASEBKGND = 0x0014;

        private bool transparentBackground;

        public bool TransparentBackground
        {
            get => transparentBackground;
            set => transparentBackground = value;
        }

        public DoubleBufferedPanel()
        {
            this.DoubleBuffered = true;
            // With AllPaintingInWmPaint, background and foreground both paint during WM_PAINT into
            // the same buffer.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
        }

        // Swallow erase so the whole-client background fill never runs; erasing
        // is done by the normal paint path (OnPaintBackground) instead.
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WM_ERASEBKGND)
            {
                // A nonzero result reports the background as already erased, so no default fill
                // runs.
                m.Result = (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (TransparentBackground)
            {
                // Fully transparent black replaces the base fill, and base.OnPaintBackground is
                // skipped.
                e.Graphics.Clear(Color.FromArgb(0, 0, 0, 0));
                return;
            }
            base.OnPaintBackground(e);
        }
    }
}
