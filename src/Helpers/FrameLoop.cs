using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using WindowCapture.Native;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Синхронный цикл анимации с частотой экрана: вызывает шаг с t от 0 до 1 и ждёт
    /// следующего кадра композитора (DwmFlush), а где его нет — спит до срока кадра.
    /// Хранит промежутки между кадрами последнего прогона для замеров диагностики.
    /// </summary>
    public static class FrameLoop
    {
        private const int VREFRESH = 116;
        private static int hz;
        /// <summary>Промежутки между началами соседних кадров последнего прогона, мс.</summary>
        private static readonly List<double> gaps = new List<double>();
        private static readonly object gate = new object();
        /// <summary>Off once DwmFlush turns out to be missing on this host.</summary>
        private static bool useFlush = true;

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);

        /// <summary>Частота обновления экрана, Гц; 60, когда система её не сообщает.</summary>
        public static int Hz
        {
            get
            {
                if (hz == 0)
                {
                    int rate = 0;
                    try
                    {
                        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                        {
                            IntPtr dc = g.GetHdc();
                            try { rate = GetDeviceCaps(dc, VREFRESH); }
                            finally { g.ReleaseHdc(dc); }
                        }
                    }
                    catch (Exception) { /* нет GDI: частота по умолчанию */ }
                    // 0 and 1 both mean "the hardware default", which the system does not name.
                    hz = rate > 1 ? rate : 60;
                }
                return hz;
            }
        }

        /// <summary>
        /// Runs <paramref name="step"/> once per frame on the calling thread, for
        /// <paramref name="durationMs"/>: the first call gets exactly 0, the last exactly 1, the
        /// ones between the elapsed share of the duration. Returns the number of calls.
        /// </summary>
        public static int Run(int durationMs, Action<double> step)
        {
            double period = 1000.0 / Hz;
            var clock = Stopwatch.StartNew();
            var times = new List<double>();
            int frames = 0;
            while (true)
            {
                double start = clock.Elapsed.TotalMilliseconds;
                double t = frames == 0 && durationMs > 0 ? 0 : durationMs <= 0 ? 1 : Math.Min(1.0, start / durationMs);
                times.Add(start);
                step(t);
                frames++;
                if (t >= 1) break;
                WaitFrame(clock, start + period);
            }
            lock (gate)
            {
                gaps.Clear();
                for (int i = 1; i < times.Count; i++) gaps.Add(times[i] - times[i - 1]);
            }
            return frames;
        }

        /// <summary>
        /// Waits for the compositor's next frame; if the flush returns at once (no DWM, or a host
        /// without the call) the rest of the frame period is slept instead.
        /// </summary>
        private static void WaitFrame(Stopwatch clock, double due)
        {
            if (useFlush)
            {
                double before = clock.Elapsed.TotalMilliseconds;
                try
                {
                    WinApi.DwmFlush();
                    if (clock.Elapsed.TotalMilliseconds - before >= 1.0) return;
                }
                catch (Exception) { useFlush = false; }
            }
            double left = due - clock.Elapsed.TotalMilliseconds;
            if (left >= 1) Thread.Sleep((int)left);
        }

        /// <summary>Самый длинный промежуток между кадрами последнего прогона, мс.</summary>
        public static double WorstGap()
        {
            lock (gate)
            {
                double worst = 0;
                foreach (double g in gaps) worst = Math.Max(worst, g);
                return worst;
            }
        }

        /// <summary>
        /// Дрожание последнего прогона: стандартное отклонение промежутков между кадрами, мс.
        /// </summary>
        public static double Jitter()
        {
            lock (gate)
            {
                if (gaps.Count == 0) return 0;
                double mean = 0;
                foreach (double g in gaps) mean += g;
                mean /= gaps.Count;
                double sum = 0;
                foreach (double g in gaps) sum += (g - mean) * (g - mean);
                return Math.Sqrt(sum / gaps.Count);
            }
        }
    }
}
