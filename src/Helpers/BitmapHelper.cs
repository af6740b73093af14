/*
 * Helpers for whole-bitmap work with GDI+: copying an image onto a fresh canvas, blurring through
 * a downscale, blur and upscale pyramid, copying alpha between equal-sized bitmaps, and testing
 * for any non-opaque pixel. PyramidBlur chains Rescale passes, hands the smallest copy to
 * ImageEffects.ApplyBlur, then scales back up, disposing each intermediate it created and never
 * the caller's source. The pixel routines lock bits as 32bpp ARGB, so each pixel is four bytes
 * with alpha at offset 3.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace WindowCapture.Helpers
{
    public static class BitmapHelper
    {
        /// <summary>
        /// Returns a new bitmap owned by the caller, always 32bpp ARGB whatever the source format,
        /// drawn at the source's pixel size.
        /// </summary>
        public static Bitmap Clone32(Image source)
        {
            Bitmap bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            return bmp;
        }

        /// <summary>
        /// Like Clone32, but the new bitmap keeps the source's own pixel format.
        /// </summary>
        public static Bitmap CloneExact(Image source)
        {
            Bitmap bmp = new Bitmap(source.Width, source.Height, source.PixelFormat);
            using (Graphics g = Graphics.FromImage(bmp))
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            return bmp;
        }

        /// <summary>
        /// Both tables are indexed by strength minus one: BlurLevels gives the number of halvings
        /// and BlurGauss the kernel value passed to ApplyBlur.
        /// </summary>
        private static readonly int[] BlurLevels = { 1, 1, 1, 2, 2, 2, 3, 3, 4, 4 };

        private static readonly int[] BlurGauss = { 1, 2, 4, 2, 3, 5, 3, 5, 4, 6 };

        /// <summary>
        /// Strength is clamped to 1..10. Example: a 1000x600 source at strength 5 gives 2 levels
        /// and kernel 3, so the sizes are 1000x600, 500x300 and 250x150; the blur runs at 250x150
        /// and the result is scaled back through 500x300 to 1000x600. A side stops halving at 1
        /// pixel. The returned bitmap is new and owned by the caller.
        /// </summary>
        public static Bitmap PyramidBlur(Bitmap source, int strength)
        {
            if (strength < 1) strength = 1;
            if (strength > 10) strength = 10;
            int levels = BlurLevels[strength - 1];
            int kernel = BlurGauss[strength - 1];
            List<Size> sizes = new List<Size>();
            int w = source.Width, h = source.Height;
            sizes.Add(new Size(w, h));
            for (int i = 0; i < levels; i++)
            {
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
                sizes.Add(new Size(w, h));
            }
            // own says whether cur was created here and may be disposed; the source starts as cur
            // with own false, so it is never disposed.
            Bitmap cur = source;
            bool own = false;
            try
            {
                for (int i = 1; i < sizes.Count; i++)
                {
                    Bitmap next = Rescale(cur, sizes[i]);
                    if (own) cur.Dispose();
                    cur = next;
                    own = true;
                }
                if (!own) { cur = Clone32(cur); own = true; }
                WindowCapture.Effects.ImageEffects.ApplyBlur(cur,
                    new Rectangle(0, 0, cur.Width, cur.Height), kernel);
                // Walks the sizes back from the second smallest to index 0, so the result ends at
                // the source's width and height.
                for (int i = sizes.Count - 2; i >= 0; i--)
                {
                    Bitmap next = Rescale(cur, sizes[i]);
                    if (own) cur.Dispose();
                    cur = next;
                    own = true;
                }
                // Clearing own hands the result to the caller, so the finally block leaves it
                // alone; if an exception escapes earlier, the current intermediate is disposed
                // there.
                own = false;
                return cur;
            }
            finally
            {
                if (own) cur.Dispose();
            }
        }

        /// <summary>
        /// Stretches the whole source into a new 32bpp ARGB bitmap of the given size using bilinear
        /// sampling.
        /// </summary>
        private static Bitmap Rescale(Bitmap source, Size size)
        {
            Bitmap bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(source,
                    new Rectangle(0, 0, size.Width, size.Height),
                    0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
            }
            return bmp;
        }

        /// <summary>Копирует альфа-канал одного растра в другой (размеры должны совпадать).</summary>
        public static unsafe void MaskAlpha(Bitmap target, Bitmap alphaSource)
        {
            // Null arguments or different sizes return without changing anything.
            if (target == null || alphaSource == null) return;
            if (target.Width != alphaSource.Width || target.Height != alphaSource.Height) return;
            Rectangle r = new Rectangle(0, 0, target.Width, target.Height);
            BitmapData tData = target.LockBits(r, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            BitmapData sData = alphaSource.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < r.Height; y++)
                {
                    // Rows are reached through Stride because a row's byte length can exceed width
                    // times four.
                    byte* tRow = (byte*)tData.Scan0 + y * tData.Stride;
                    byte* sRow = (byte*)sData.Scan0 + y * sData.Stride;
                    for (int x = 0; x < r.Width; x++)
                        tRow[x * 4 + 3] = sRow[x * 4 + 3];
                }
            }
            finally
            {
                target.UnlockBits(tData);
                alphaSource.UnlockBits(sData);
            }
        }

        /// <summary>
        /// Returns true at the first pixel whose alpha is below 255, and false for null. Formats
        /// without alpha read as fully opaque after conversion to 32bpp ARGB, so they give false.
        /// </summary>
        public static unsafe bool HasTransparency(Bitmap bmp)
        {
            if (bmp == null) return false;
            Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData data = bmp.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < r.Height; y++)
                {
                    byte* row = (byte*)data.Scan0 + y * data.Stride;
                    for (int x = 0; x < r.Width; x++)
                        if (row[x * 4 + 3] != 255) return true;
                }
            }
            finally
            {
                // Also runs on the early return inside the loop, so the bitmap is unlocked on
                // every path.
                bmp.UnlockBits(data);
            }
            return false;
        }
    }
}
