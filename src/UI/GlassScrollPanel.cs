using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
    /// <summary>
    /// Scrolling page in the dark style. Children go into <see cref="Content"/>, a panel as wide
    /// as this one that slides up and down; instead of the system scroll bar a thin glass thumb
    /// lies over the right edge (callers leave a few pixels for it) and shows only when the
    /// content is taller than the panel. The wheel scrolls the page over any hooked child.
    /// </summary>
    public class GlassScrollPanel : Panel
    {
        private readonly Surface content;
        private readonly Bar bar;
        private readonly HashSet<Control> hooked = new HashSet<Control>();
        private Color ground = Theme.Panel;
        private int offset;

        public GlassScrollPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.ResizeRedraw, true);
            content = new Surface { Location = Point.Empty };
            bar = new Bar(this) { Visible = false };
            Controls.Add(content);
            Controls.Add(bar);
            bar.BringToFront();
            Ground = Theme.Panel;
            MouseWheel += OnWheel;
            hooked.Add(this);
        }

        /// <summary>The sliding page: add the children here, in its coordinates.</summary>
        public Panel Content { get { return content; } }

        /// <summary>Background of the page and of the bar's track.</summary>
        public Color Ground
        {
            get { return ground; }
            set { ground = value; BackColor = value; content.BackColor = value; bar.BackColor = value; bar.Invalidate(); }
        }

        /// <summary>How far the page is scrolled, in pixels.</summary>
        private int Offset { get { return offset; } }

        /// <summary>How far the page can scroll: the content height beyond the visible height.</summary>
        private int Range { get { return Math.Max(0, content.Height - ClientSize.Height); } }

        /// <summary>
        /// Sizes the page to its children and the panel: the page is at least as tall as the
        /// panel and reaches below its lowest child. Call it after the children got their final
        /// bounds; the current position is kept where it still fits.
        /// </summary>
        public void SetupScroll()
        {
            int bottom = 0;
            // Before the window is shown every child reports Visible false, so only a page that
            // is itself on screen may skip its hidden children.
            bool shown = content.Visible;
            foreach (Control c in content.Controls)
            {
                if (shown && !c.Visible) continue;
                bottom = Math.Max(bottom, c.Bottom);
            }
            int height = ClientSize.Height;
            if (bottom > height) height = bottom + Dpi.Px(8);
            content.SetBounds(0, content.Top, ClientSize.Width, Math.Max(1, height));
            ScrollTo(offset);
        }

        /// <summary>
        /// The wheel over <paramref name="content"/> and every control inside it scrolls this
        /// panel. Safe to call again after children were added: each control is hooked once.
        /// </summary>
        public void HookChildWheelEvents(Panel content)
        {
            Hook(content);
        }

        public void ScrollToTop()
        {
            ScrollTo(0);
        }

        private void Hook(Control c)
        {
            if (c == null) return;
            if (hooked.Add(c))
            {
                c.MouseWheel += OnWheel;
                c.Disposed += (_, __) => hooked.Remove(c);
            }
            foreach (Control child in c.Controls) Hook(child);
        }

        private void OnWheel(object sender, MouseEventArgs e)
        {
            if (Range <= 0) return;
            // Three lines of about 16 px per notch, like a system list.
            ScrollTo(offset - e.Delta * Dpi.Px(48) / 120);
            // Marked handled so the message does not bubble to the parent and scroll twice.
            var handled = e as HandledMouseEventArgs;
            if (handled != null) handled.Handled = true;
        }

        private void ScrollTo(int y)
        {
            int to = Math.Max(0, Math.Min(Range, y));
            offset = to;
            if (content.Top != -to) content.Top = -to;
            bool need = Range > 0;
            if (bar.Visible != need) bar.Visible = need;
            bar.Invalidate();
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            if (content == null) return;
            bar.SetBounds(ClientSize.Width - Bar.Thickness, 0, Bar.Thickness, ClientSize.Height);
            SetupScroll();
        }

        /// <summary>Double-buffered page so the owner-drawn cards do not flicker while scrolling.</summary>
        private sealed class Surface : Panel
        {
            public Surface()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                       | ControlStyles.ResizeRedraw, true);
            }
        }

        /// <summary>The glass thumb on the right edge: dragged, or clicked on the track to page.</summary>
        private sealed class Bar : Control
        {
            internal static int Thickness { get { return Dpi.Px(8); } }

            private readonly GlassScrollPanel owner;
            private bool hover, dragging;
            private int dragStart, dragOffset;

            public Bar(GlassScrollPanel owner)
            {
                this.owner = owner;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                       | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
                SetStyle(ControlStyles.Selectable, false);
                TabStop = false;
                Width = Thickness;
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
                MouseWheel += owner.OnWheel;
            }

            private Rectangle Thumb()
            {
                int range = owner.Range, view = owner.ClientSize.Height;
                if (range <= 0 || view <= 0) return Rectangle.Empty;
                int total = range + view;
                // The thumb is as long as the visible share of the page, but never shorter than
                // 24 px, so it stays easy to grab on long pages.
                int length = Math.Max(Dpi.Px(24), (int)((long)Height * view / total));
                int top = (int)((long)(Height - length) * owner.Offset / range);
                return new Rectangle(0, top, Width, length);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(owner.Ground);
                Rectangle thumb = Thumb();
                if (thumb.IsEmpty) return;
                // Thin and faint at rest, wider and brighter under the pointer or while dragged.
                int w = hover || dragging ? Dpi.Px(6) : Dpi.Px(4);
                var r = new Rectangle(Width - w - Dpi.Px(1), thumb.Y + Dpi.Px(2), w, Math.Max(1, thumb.Height - Dpi.Px(4)));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = Draw.RoundedRect(r, w / 2))
                using (var brush = new SolidBrush(Theme.Alpha(Theme.Muted, hover || dragging ? 150 : 90)))
                    g.FillPath(brush, path);
            }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left) return;
                Rectangle thumb = Thumb();
                if (thumb.IsEmpty) return;
                if (e.Y >= thumb.Top && e.Y < thumb.Bottom)
                {
                    dragging = true;
                    dragStart = e.Y;
                    dragOffset = owner.Offset;
                    Capture = true;
                    Invalidate();
                }
                // A click on the track pages by the visible height toward the click.
                else owner.ScrollTo(owner.Offset + (e.Y < thumb.Top ? -1 : 1) * owner.ClientSize.Height);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (!dragging) return;
                Rectangle thumb = Thumb();
                int free = Height - thumb.Height;
                if (free <= 0) return;
                // Thumb pixels map to page pixels in the ratio of the two free lengths.
                owner.ScrollTo(dragOffset + (int)((long)(e.Y - dragStart) * owner.Range / free));
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (!dragging) return;
                dragging = false;
                Capture = false;
                Invalidate();
            }
        }
    }
}
