using System;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Native;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Пересчёт размеров интерфейса из логических пикселей (96 DPI) в пиксели экрана.
    /// Системный DPI читается один раз, при первом обращении; Program включает
    /// осведомлённость о масштабе раньше, поэтому здесь виден настоящий DPI.
    /// </summary>
    public static class Dpi
    {
        private static int systemDpi;

        /// <summary>Системный DPI (96 при 100 %).</summary>
        public static int SystemDpi
        {
            get
            {
                if (systemDpi == 0)
                {
                    int dpi = 96;
                    try
                    {
                        // The desktop DC reports the DPI the process sees; without awareness that
                        // is 96 whatever the system setting.
                        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = (int)Math.Round(g.DpiX);
                    }
                    catch (Exception) { /* без экрана остаётся 96 */ }
                    systemDpi = dpi > 0 ? dpi : 96;
                }
                return systemDpi;
            }
        }

        /// <summary>Масштаб окон: системный DPI / 96, например 1.5 при 144 DPI.</summary>
        public static float UiScale { get { return SystemDpi / 96f; } }

        /// <summary>
        /// True at 100 %: fonts are then built in points, as the system would; at any other scale
        /// they are built in pixels already scaled by <see cref="UiScale"/>.
        /// </summary>
        public static bool Legacy { get { return SystemDpi <= 96; } }

        /// <summary>Толщина линии рамок и разделителей: 1 px при 100 %, не меньше 1.</summary>
        public static int Line { get { return Math.Max(1, Px(1)); } }

        public static int Px(int v) { return Px(v, UiScale); }

        /// <summary>Scales by an explicit factor, e.g. the monitor scale from <see cref="ScaleAt"/>.</summary>
        public static int Px(int v, float scale)
        {
            // Halves round away from zero, so 3 at 1.5 gives 5 rather than 4.
            return (int)Math.Round(v * scale, MidpointRounding.AwayFromZero);
        }

        public static float PxF(float v) { return v * UiScale; }

        public static Size Px(Size v) { return new Size(Px(v.Width), Px(v.Height)); }

        public static Point Px(Point v) { return new Point(Px(v.X), Px(v.Y)); }

        public static Rectangle Px(Rectangle v) { return new Rectangle(Px(v.X), Px(v.Y), Px(v.Width), Px(v.Height)); }

        public static Padding Px(Padding v) { return Px(v, UiScale); }

        public static Padding Px(Padding v, float scale)
        {
            return new Padding(Px(v.Left, scale), Px(v.Top, scale), Px(v.Right, scale), Px(v.Bottom, scale));
        }

        /// <summary>
        /// Масштаб монитора, на котором лежит точка (DPI монитора / 96). Где DPI монитора
        /// узнать нельзя, возвращается <see cref="UiScale"/>.
        /// </summary>
        public static float ScaleAt(Point p)
        {
            try
            {
                double dpi = WinApi.MonitorDpi(p);
                if (dpi > 0) return (float)(dpi / 96.0);
            }
            catch (Exception) { /* нет per-monitor API: системный масштаб */ }
            return UiScale;
        }
    }
}
