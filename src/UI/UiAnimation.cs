using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    /// <summary>
    /// A short eased animation on the UI thread of its owner control: a WinForms timer calls the
    /// step with the eased progress 0…1 until the duration has passed. One animation runs at a
    /// time; Start replaces the running one.
    /// </summary>
    public sealed class UiAnimation : IDisposable
    {
        private readonly Control owner;
        private readonly Timer timer = new Timer { Interval = 15 };
        private readonly Stopwatch clock = new Stopwatch();
        private Action<double> step;
        private int durationMs;

        public UiAnimation(Control owner)
        {
            this.owner = owner;
            timer.Tick += (_, __) => Tick();
        }

        /// <summary>
        /// Whether the system wants interface animations (the «animate controls and elements»
        /// option). Where the system cannot say, animations stay on.
        /// </summary>
        public static bool Allowed
        {
            get
            {
                try { return SystemInformation.UIEffectsEnabled; }
                catch (Exception) { return true; }
            }
        }

        /// <summary>Ease-out cubic: fast start, soft landing; t is clamped to 0…1.</summary>
        public static double Ease(double t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            double u = 1 - t;
            return 1 - u * u * u;
        }

        /// <summary>
        /// Runs <paramref name="step"/> with the eased progress until it reaches 1. The last call
        /// always gets exactly 1, so the animated values land on their targets.
        /// </summary>
        public void Start(int durationMs, Action<double> step)
        {
            Cancel();
            if (step == null) return;
            this.step = step;
            this.durationMs = Math.Max(1, durationMs);
            clock.Restart();
            timer.Start();
        }

        /// <summary>Stops the running animation where it is, without a final step.</summary>
        public void Cancel()
        {
            timer.Stop();
            clock.Reset();
            step = null;
        }

        private void Tick()
        {
            var s = step;
            // An owner that is gone ends the animation: there is nothing left to move.
            if (s == null || owner == null || owner.IsDisposed) { Cancel(); return; }
            double t = clock.Elapsed.TotalMilliseconds / durationMs;
            if (t >= 1) Cancel();
            try { s(Ease(t)); }
            catch (Exception ex)
            {
                Cancel();
                App.PerformanceLogger.Error("анимация", "шаг", ex);
            }
        }

        public void Dispose()
        {
            Cancel();
            timer.Dispose();
        }
    }
}
