using System;
using System.Drawing;

namespace WindowCapture.Models
{
    public class HighlightRect
    {
        /// <summary>
        /// Shared across all instances and not thread-safe; ResetIdCounter restarts numbering at 1.
        /// </summary>
        private static int nextId = 1;
        
        public int Id;
        public Rectangle Rect;
        public BlurState CurrentBlurState = BlurState.None;
        public bool DimDisabled = false;
        public bool ShowBorder = true;
        public float BlurRadius = 1.0f;
        public int MotionBlurDistance = 15;  // Motion blur distance in pixels
        
        /// <summary>
        /// Blur values are copied from settings at creation, so later settings changes do not
        /// affect existing rectangles.
        /// </summary>
        public HighlightRect(Rectangle rect)
        {
            Id = nextId++;
            Rect = rect;
            BlurRadius = Settings.BlurRadius;
            MotionBlurDistance = Settings.MotionBlurDistance;
        }
        
        /// <summary>
        /// Returns the blur radius from settings scaled from the reference resolution
        /// to the given image width (at least 1 pixel).
        /// </summary>
        public int GetScaledBlurRadius(int imageWidth)
        {
            // Uses Settings.BlurRadius rather than this instance's BlurRadius. Example: reference
            // 1920, width 3840, radius 5 gives 10.
            float scale = (float)imageWidth / Settings.ReferenceResolution;
            int radius = (int)Math.Round(Settings.BlurRadius * scale);
            return Math.Max(1, radius);
        }

        /// <summary>
        /// Сброс генератора Id прямоугольников (для новой серии снимков).
        /// </summary>
        public static void ResetIdCounter()
        {
            nextId = 1;
        }
    }
}
