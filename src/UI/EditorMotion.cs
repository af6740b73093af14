using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.App;

namespace WindowCapture.UI
{
    /// <summary>
    /// Eased values of the editor's painted interface (hints, zoom box, file name, glass buttons),
    /// each under an integer key. A value is read from the clock when it is painted, so it is
    /// exact at any frame rate; while any value moves, a frame timer asks the canvas for the next
    /// frame (only the areas marked through <see cref="AnnotationCanvas.MarkMotion"/> when there are
    /// any).
    /// </summary>
    public sealed class EditorMotion : IDisposable
    {
        private sealed class Track
        {
            public float From, To;
            public double Start, Duration;
        }

        private readonly Dictionary<int, Track> tracks = new Dictionary<int, Track>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Action frame;
        private Timer timer;
        /// <summary>One more frame is owed after the last value has arrived, so its end value is painted.</summary>
        private bool finalFrame;

        /// <param name="frame">Asks the owner for the next frame.</param>
        internal EditorMotion(Action frame)
        {
            this.frame = frame;
        }

        private double Now { get { return clock.Elapsed.TotalMilliseconds; } }

        /// <summary>Any value is still on its way.</summary>
        public bool Busy
        {
            get
            {
                double now = Now;
                foreach (Track t in tracks.Values) if (now - t.Start < t.Duration) return true;
                return false;
            }
        }

        /// <summary>The value under <paramref name="key"/> is still on its way.</summary>
        public bool Moving(int key)
        {
            Track t;
            return tracks.TryGetValue(key, out t) && Now - t.Start < t.Duration;
        }

        /// <summary>The value under the key now, or <paramref name="fallback"/> when it was never set.</summary>
        public float Value(int key, float fallback)
        {
            Track t;
            if (!tracks.TryGetValue(key, out t)) return fallback;
            return ValueOf(t, Now);
        }

        private static float ValueOf(Track t, double now)
        {
            if (t.Duration <= 0) return t.To;
            double k = (now - t.Start) / t.Duration;
            if (k >= 1) return t.To;
            if (k <= 0) return t.From;
            // Ease out (cubic): quick start, soft arrival.
            double e = 1 - Math.Pow(1 - k, 3);
            return (float)(t.From + (t.To - t.From) * e);
        }

        /// <summary>Puts the value in place at once, ending any motion of it.</summary>
        public void Set(int key, float value)
        {
            tracks[key] = new Track { From = value, To = value, Start = Now, Duration = 0 };
        }

        /// <summary>
        /// Moves the value toward <paramref name="target"/> over <paramref name="durationMs"/>. It
        /// starts from where the value stands now; <paramref name="from"/> is the start only for a
        /// key that has no value yet. Asking again for the target it is already heading to changes
        /// nothing, so a caller may repeat the call on every mouse move.
        /// </summary>
        public void Toward(int key, float target, int durationMs, float from)
        {
            double now = Now;
            Track t;
            float start = from;
            if (tracks.TryGetValue(key, out t))
            {
                if (Math.Abs(t.To - target) < 0.0001f) return;
                start = ValueOf(t, now);
            }
            if (Math.Abs(start - target) < 0.0001f || durationMs <= 0 || !UiAnimation.Allowed)
            {
                Set(key, target);
                finalFrame = true;
                Run();
                return;
            }
            tracks[key] = new Track { From = start, To = target, Start = now, Duration = durationMs };
            Run();
        }

        private void Run()
        {
            if (timer == null)
            {
                timer = new Timer { Interval = 15 };
                timer.Tick += Tick;
            }
            if (!timer.Enabled) timer.Start();
        }

        private void Tick(object sender, EventArgs e)
        {
            bool busy = Busy;
            if (busy) finalFrame = true;
            else if (finalFrame) finalFrame = false;
            else { timer.Stop(); return; }
            if (frame != null) frame();
        }

        /// <summary>
        /// An intermediate value of an animation, for the frame-by-frame record of the log: a value
        /// that jumps from 0 to 1 never shows up here.
        /// </summary>
        public static void Report(string what, double value)
        {
            PerformanceLogger.Amount("анимация: " + what + ", ‰", (long)Math.Round(Math.Max(0, Math.Min(1, value)) * 1000));
        }

        public void Dispose()
        {
            if (timer != null) { timer.Stop(); timer.Dispose(); timer = null; }
        }
    }
}
