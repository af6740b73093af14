using System;
using System.Drawing;
using System.Windows.Forms;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Геометрия объединенного рабочего стола.
    /// </summary>
    public static class ScreenGeometry
    {
        /// <summary>Прямоугольник объединения всех мониторов в экранных координатах.</summary>
        public static Rectangle VirtualBounds
        {
            get
            {
                Screen[] screens = Screen.AllScreens;
                // Falls back to the primary screen if no screen list is returned.
                if (screens == null || screens.Length == 0) return Screen.PrimaryScreen.Bounds;
                Rectangle r = screens[0].Bounds;
                for (int i = 1; i < screens.Length; i++) r = Rectangle.Union(r, screens[i].Bounds);
                return r;
            }
        }

        /// <summary>
        /// Empty until BeginCapture runs. Until then conversions use the live monitor union.
        /// </summary>
        private static Rectangle current = Rectangle.Empty;

        /// <summary>Текущий прямоугольник захвата; пока захват не начат, это объединение мониторов.</summary>
        public static Rectangle Current
        {
            get { return current.IsEmpty ? VirtualBounds : current; }
        }

        /// <summary>Фиксирует прямоугольник захвата по текущему объединению мониторов.</summary>
        public static Rectangle BeginCapture()
        {
            // Fixing the rectangle keeps coordinate conversion stable if monitors change during
            // capture.
            current = VirtualBounds;
            return current;
        }

        public static Point ToCapture(Point screenPoint)
        {
            // Capture coordinates start at the union's top-left corner, which can be negative on
            // monitors left of or above the primary.
            Point o = Current.Location;
            return new Point(screenPoint.X - o.X, screenPoint.Y - o.Y);
        }

        public static Point ToScreen(Point capturePoint)
        {
            Point o = Current.Location;
            return new Point(capturePoint.X + o.X, capturePoint.Y + o.Y);
        }

        public static Rectangle ToCapture(Rectangle screenRect)
        {
            Point o = Current.Location;
            return new Rectangle(screenRect.X - o.X, screenRect.Y - o.Y, screenRect.Width, screenRect.Height);
        }

        public static Rectangle ToScreen(Rectangle captureRect)
        {
            Point o = Current.Location;
            return new Rectangle(captureRect.X + o.X, captureRect.Y + o.Y, captureRect.Width, captureRect.Height);
        }

        /// <summary>
        /// Рабочая область монитора под курсором, то есть то, куда можно поставить окно.
        /// </summary>
        public static Rectangle ActiveWorkingArea
        {
            get
            {
                // Falls back to the primary screen's working area if looking up the cursor's
                // screen fails.
                try { return Screen.FromPoint(Cursor.Position).WorkingArea; }
                catch { return Screen.PrimaryScreen.WorkingArea; }
            }
        }

        /// <summary>
        /// Помещает окно в рабочую область: сжимает только там, где окно больше области,
        /// и сдвигает только если оно выходит за ее края.
        /// </summary>
        public static void FitToWorkArea(Form form, Rectangle area)
        {
            if (form == null || area.Width <= 0 || area.Height <= 0) return;
            Size min = form.MinimumSize;
            // The minimum size is lowered first, otherwise Windows Forms would keep the window
            // larger than the area.
            if (min.Width > area.Width || min.Height > area.Height)
                form.MinimumSize = new Size(Math.Min(min.Width, area.Width), Math.Min(min.Height, area.Height));
            int w = Math.Min(form.Width, area.Width);
            int h = Math.Min(form.Height, area.Height);
            if (w != form.Width || h != form.Height) form.Size = new Size(w, h);
            // The window is shrunk before the clamp, so the right and bottom limits leave room for
            // it and it moves only when it sticks out.
            int x = Math.Max(area.Left, Math.Min(form.Left, area.Right - w));
            int y = Math.Max(area.Top, Math.Min(form.Top, area.Bottom - h));
            if (x != form.Left || y != form.Top) form.Location = new Point(x, y);
        }

        /// <summary>Окно помещается в рабочую область монитора под курсором.</summary>
        public static void FitToWorkArea(Form form)
        {
            FitToWorkArea(form, ActiveWorkingArea);
        }
    }
}
