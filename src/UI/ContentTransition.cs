using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
    /// <summary>
    /// Cross-fade with a short slide when the content of a panel changes. The panel is pictured
    /// before and after the change; a cover on top of it fades the old picture out and the new one
    /// in while both drift along the chosen axis, then it is removed and the real controls are
    /// seen. Where the panel is not on screen or animations are off the change simply happens.
    /// </summary>
    public sealed class ContentTransition : IDisposable
    {
        private const int DurationMs = 220;

        private readonly Panel page;
        private readonly UiAnimation motion;
        private Cover cover;

        public ContentTransition(Panel rightPage)
        {
            page = rightPage;
            motion = new UiAnimation(rightPage);
        }

        /// <summary>Slide along X: +1 comes in from the right.</summary>
        public bool Horizontal { get; set; }

        /// <summary>Slide along Y: +1 comes in from below.</summary>
        public bool Vertical { get; set; }

        /// <summary>
        /// Runs <paramref name="change"/> at once, then animates from the old look of the panel to
        /// the new one. <paramref name="direction"/> is +1 forward, −1 back.
        /// </summary>
        public void Change(Action change, int direction)
        {
            // A running transition ends first, so the "before" picture is the real current state.
            Dispose();
            Bitmap before = CanAnimate() ? Picture() : null;
            change();
            if (before == null) return;
            page.PerformLayout();
            Bitmap after = Picture();
            if (after == null) { before.Dispose(); return; }

            cover = new Cover(before, after, Math.Sign(direction == 0 ? 1 : direction) * Dpi.Px(24), Horizontal, Vertical)
            {
                Bounds = page.ClientRectangle,
            };
            page.Controls.Add(cover);
            cover.BringToFront();
            var running = cover;
            motion.Start(DurationMs, p =>
            {
                running.Progress = (float)p;
                running.Invalidate();
                if (p >= 1) Finish(running);
            });
        }

        private bool CanAnimate()
        {
            return UiAnimation.Allowed && page.IsHandleCreated && page.Visible
                && page.ClientSize.Width > 4 && page.ClientSize.Height > 4;
        }

        /// <summary>The panel as it looks now, or null where it cannot be pictured.</summary>
        private Bitmap Picture()
        {
            var bmp = new Bitmap(page.ClientSize.Width, page.ClientSize.Height, PixelFormat.Format32bppArgb);
            try
            {
                page.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                return bmp;
            }
            catch (Exception ex)
            {
                App.PerformanceLogger.Error("переход", "снимок панели", ex);
                bmp.Dispose();
                return null;
            }
        }

        private void Finish(Cover done)
        {
            if (done == null) return;
            if (ReferenceEquals(cover, done)) cover = null;
            if (!page.IsDisposed) page.Controls.Remove(done);
            done.Dispose();
        }

        /// <summary>Ends a running transition at once, showing the real content. The object stays usable.</summary>
        public void Dispose()
        {
            motion.Cancel();
            Finish(cover);
        }

        /// <summary>The picture on top of the panel during the transition.</summary>
        private sealed class Cover : Control
        {
            private readonly Bitmap before, after;
            private readonly int shift;
            private readonly bool horizontal, vertical;
            internal float Progress;

            public Cover(Bitmap before, Bitmap after, int shift, bool horizontal, bool vertical)
            {
                this.before = before;
                this.after = after;
                this.shift = shift;
                this.horizontal = horizontal;
                this.vertical = vertical;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                       | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Opaque, true);
                SetStyle(ControlStyles.Selectable, false);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                float p = Math.Max(0f, Math.Min(1f, Progress));
                // The new picture lies underneath and arrives from the side of the direction by
                // the remaining distance; the old one drifts the other way on top and fades.
                Point from = Offset(-shift * p), to = Offset(shift * (1 - p));
                g.Clear(Parent != null ? Parent.BackColor : Theme.Panel);
                g.DrawImageUnscaled(after, to);
                Blend(g, before, from, 1 - p);
            }

            private Point Offset(float d)
            {
                return new Point(horizontal ? (int)d : 0, vertical ? (int)d : 0);
            }

            private static void Blend(Graphics g, Bitmap bmp, Point at, float alpha)
            {
                if (alpha <= 0.01f) return;
                using (var attrs = new ImageAttributes())
                {
                    attrs.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
                    g.DrawImage(bmp, new Rectangle(at, bmp.Size), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, attrs);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) { before.Dispose(); after.Dispose(); }
                base.Dispose(disposing);
            }
        }
    }
}
