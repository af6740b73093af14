using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    /// <summary>
    /// Hover tint of an owner-drawn button: <see cref="Value"/> eases from 0 to 1 while the
    /// pointer is over the button and back when it leaves; the button repaints on every step and
    /// mixes its colours by the value.
    /// </summary>
    public sealed class HoverGlow
    {
        private const int FadeMs = 140;

        private readonly Button button;
        private readonly Timer timer = new Timer { Interval = 15 };
        private readonly Stopwatch clock = new Stopwatch();
        private float from, target, value;

        public HoverGlow(Button btn)
        {
            button = btn;
            timer.Tick += (_, __) => Tick();
            btn.MouseEnter += (_, __) => Toward(1f);
            btn.MouseLeave += (_, __) => Toward(0f);
            // A hidden or disabled button loses its hover at once, so it never comes back lit.
            btn.VisibleChanged += (_, __) => { if (!btn.Visible) Snap(0f); };
            btn.EnabledChanged += (_, __) => { if (!btn.Enabled) Snap(0f); };
            btn.Disposed += (_, __) => timer.Dispose();
        }

        /// <summary>Hover strength 0…1.</summary>
        public float Value { get { return value; } }

        private void Toward(float goal)
        {
            if (button.IsDisposed) return;
            if (!UiAnimation.Allowed) { Snap(goal); return; }
            from = value;
            target = goal;
            clock.Restart();
            timer.Start();
        }

        private void Snap(float goal)
        {
            timer.Stop();
            value = target = goal;
            if (!button.IsDisposed) button.Invalidate();
        }

        private void Tick()
        {
            if (button.IsDisposed) { timer.Stop(); return; }
            double t = clock.Elapsed.TotalMilliseconds / FadeMs;
            if (t >= 1) { timer.Stop(); t = 1; }
            value = from + (target - from) * (float)UiAnimation.Ease(t);
            button.Invalidate();
        }
    }
}
