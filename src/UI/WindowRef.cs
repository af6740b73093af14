using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
    /// <summary>Where an editor window stands relative to the screens.</summary>
    public static class WindowRef
    {
        /// <summary>
        /// The window cannot be reached: minimized, or no working area holds a piece of it big
        /// enough to take with the mouse (at least 80×40 px, or the whole window when smaller).
        /// </summary>
        public static bool IsOffscreen(EditorForm editor)
        {
            if (editor == null || editor.IsDisposed) return false;
            if (editor.WindowState == FormWindowState.Minimized) return true;
            Rectangle bounds = editor.Bounds;
            int needW = System.Math.Min(bounds.Width, Dpi.Px(80));
            int needH = System.Math.Min(bounds.Height, Dpi.Px(40));
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle seen = Rectangle.Intersect(screen.WorkingArea, bounds);
                if (seen.Width >= needW && seen.Height >= needH && seen.Width > 0 && seen.Height > 0) return false;
            }
            return true;
        }
    }
}
