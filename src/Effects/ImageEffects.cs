using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace WindowCapture.Effects
{
    /// <summary>
    /// Pixel effects that work on a bitmap in place.
    /// </summary>
    public static class ImageEffects
    {
        /// <summary>
        /// Gaussian blur of <paramref name="area"/> in place, <paramref name="kernel"/> pixels to
        /// each side (sigma = kernel / 2). Pixels outside the area are neither read nor changed;
        /// at its edges the border pixels repeat. A kernel below 1 changes nothing.
        /// </summary>
        public static void ApplyBlur(Bitmap bmp, Rectangle area, int kernel)
        {
            area = Rectangle.Intersect(area, new Rectangle(0, 0, bmp.Width, bmp.Height));
            if (kernel < 1 || area.Width <= 0 || area.Height <= 0) return;
            int[] weights = Weights(kernel);
            int w = area.Width, h = area.Height;
            int[] pixels = new int[w * h];
            int[] across = new int[w * h];
            // Premultiplied, so transparent pixels do not bleed their colour into their neighbours.
            BitmapData data = bmp.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
            try
            {
                for (int y = 0; y < h; y++)
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * w, w);
                // Separable: rows into 'across', then columns back into 'pixels'.
                Parallel.For(0, h, y => Pass(pixels, across, y * w, 1, w, weights, kernel));
                Parallel.For(0, w, x => Pass(across, pixels, x, w, h, weights, kernel));
                for (int y = 0; y < h; y++)
                    System.Runtime.InteropServices.Marshal.Copy(pixels, y * w, data.Scan0 + y * data.Stride, w);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        /// <summary>Normalised Gaussian weights for offsets 0..radius, in 16.16 fixed point.</summary>
        private static int[] Weights(int radius)
        {
            double sigma = Math.Max(0.5, radius / 2.0);
            double[] raw = new double[radius + 1];
            double sum = 0;
            for (int i = 0; i <= radius; i++)
            {
                raw[i] = Math.Exp(-(i * i) / (2 * sigma * sigma));
                sum += i == 0 ? raw[i] : 2 * raw[i];
            }
            int[] weights = new int[radius + 1];
            for (int i = 0; i <= radius; i++) weights[i] = (int)Math.Round(raw[i] / sum * 65536);
            return weights;
        }

        /// <summary>
        /// One 1-D pass over a line of <paramref name="count"/> pixels starting at
        /// <paramref name="start"/>, <paramref name="step"/> apart.
        /// </summary>
        private static void Pass(int[] src, int[] dst, int start, int step, int count, int[] weights, int radius)
        {
            for (int i = 0; i < count; i++)
            {
                long a = 0, r = 0, g = 0, b = 0;
                for (int k = -radius; k <= radius; k++)
                {
                    int j = i + k;
                    if (j < 0) j = 0; else if (j >= count) j = count - 1;
                    int p = src[start + j * step];
                    int wgt = weights[k < 0 ? -k : k];
                    a += (long)((uint)p >> 24) * wgt;
                    r += (p >> 16 & 255) * wgt;
                    g += (p >> 8 & 255) * wgt;
                    b += (p & 255) * wgt;
                }
                // Rounding of the fixed-point sum can overshoot by one step; clamp to a byte.
                int ca = Math.Min(255, (int)((a + 32768) >> 16)), cr = Math.Min(ca, (int)((r + 32768) >> 16));
                int cg = Math.Min(ca, (int)((g + 32768) >> 16)), cb = Math.Min(ca, (int)((b + 32768) >> 16));
                dst[start + i * step] = ca << 24 | cr << 16 | cg << 8 | cb;
            }
        }
    }
}
