using System.Drawing;

namespace WindowCapture.UI
{
    /// <summary>
    /// A window that supplies its own picture for the open and close animation (WindowReveal)
    /// instead of a print of the window.
    /// </summary>
    public interface IWindowShot
    {
        /// <summary>
        /// The window as it looks now, or null to let the caller take a print. The caller owns
        /// the bitmap.
        /// </summary>
        Bitmap ShotForReveal();
    }
}
