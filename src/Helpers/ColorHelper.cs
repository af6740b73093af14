/*
 * Works out perceived brightness from weighted channels, packs a colour into an int with red in
 * the low byte, swaps alpha, and picks white or black text from brightness.
 */
using System.Drawing;

namespace WindowCapture.Helpers
{
    public static class ColorHelper
    {
        public static float GetBrightness(Color c)
        {
            return (c.R * 0.299f + c.G * 0.587f + c.B * 0.114f) / 255f;
        }

        public static int ToABGR(int alpha, Color c)
        {
            // Blue lands at bits 16 to 23; an alpha of 128 or more sets the sign bit, so the
            // result is negative.
            return (alpha << 24) | (c.B << 16) | (c.G << 8) | c.R;
        }

        public static Color GetAdaptiveTextColor(Color tint, int textAlpha = 220, float threshold = 0.45f)
        {
            float luminance = GetBrightness(tint);
            // Pure blue gives 0.114, below 0.45, so the text is white.
            return luminance < threshold
                ? Color.FromArgb(textAlpha, 255, 255, 255)
                : Color.FromArgb(textAlpha, 0, 0, 0);
        }

        public static Color WithAlpha(Color c, int alpha)
        {
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }
    }
}
