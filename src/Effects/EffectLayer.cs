using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.Effects
{
    /// <summary>What a frame's effect does: blur or motion blur, inside the frame or around it.</summary>
    public enum EffectType
    {
        None,
        Blur,
        BlurOutside,
        MotionBlur,
        MotionBlurOutside
    }

    /// <summary>
    /// The effect of one frame (<see cref="HighlightRect"/>) with its picture kept between frames.
    /// The picture is the whole shot with the effect applied: an inside effect is clipped to the
    /// frame by whoever draws it, an outside effect is the background around every clear frame
    /// (blurred and darkened by <see cref="Settings.DimAlpha"/>). It is rebuilt only when the
    /// shot, the type or the strength changes.
    /// </summary>
    public sealed class EffectLayer : IDisposable
    {
        public EffectType Type;
        /// <summary>The frame in image coordinates; an outside effect leaves it sharp in <see cref="GetCachedResult"/>.</summary>
        public Rectangle Area;
        /// <summary>Blur strength 1…10 (the pyramid levels of <see cref="BitmapHelper.PyramidBlur"/>), or the motion length in pixels.</summary>
        public int Strength;

        private Bitmap backdrop, result;
        private Bitmap backdropFor, resultFor;
        private EffectType backdropType;
        private int backdropStrength, backdropDim = -1;
        private Rectangle resultArea;

        public EffectLayer(EffectType type, Rectangle area, int strength)
        {
            Type = type;
            Area = area;
            Strength = strength;
        }

        /// <summary>The effect a frame's blur state asks for.</summary>
        public static EffectType FromBlurState(BlurState state)
        {
            switch (state)
            {
                case BlurState.BlurInside: return EffectType.Blur;
                case BlurState.BlurOutside: return EffectType.BlurOutside;
                case BlurState.MotionInside: return EffectType.MotionBlur;
                case BlurState.MotionOutside: return EffectType.MotionBlurOutside;
                default: return EffectType.None;
            }
        }

        public bool IsOutside { get { return Type == EffectType.BlurOutside || Type == EffectType.MotionBlurOutside; } }
        public bool IsMotion { get { return Type == EffectType.MotionBlur || Type == EffectType.MotionBlurOutside; } }

        /// <summary>
        /// Strength for a frame on an image of the given width: the scaled blur radius of the
        /// frame (inside twice as strong, so the content is really hidden), or the scaled motion
        /// distance.
        /// </summary>
        public static int StrengthFor(EffectType type, HighlightRect frame, int imageWidth)
        {
            if (type == EffectType.MotionBlur || type == EffectType.MotionBlurOutside)
            {
                float scale = Settings.ReferenceResolution > 0 && imageWidth > 0 ? (float)imageWidth / Settings.ReferenceResolution : 1f;
                return Math.Max(2, (int)Math.Round(frame.MotionBlurDistance * scale));
            }
            int radius = frame.GetScaledBlurRadius(imageWidth);
            return type == EffectType.Blur ? Math.Max(2, Math.Min(10, radius * 2)) : Math.Max(1, Math.Min(10, radius));
        }

        /// <summary>
        /// The whole shot with the effect: blurred (or smeared) everywhere, and for an outside
        /// effect darkened as well. Owned by the layer; do not dispose.
        /// </summary>
        public Bitmap GetBackdrop(Bitmap captured)
        {
            if (captured == null || Type == EffectType.None) return null;
            int dim = IsOutside ? Math.Max(0, Math.Min(255, Settings.DimAlpha)) : 0;
            if (backdrop != null && ReferenceEquals(backdropFor, captured) && backdropType == Type
                && backdropStrength == Strength && backdropDim == dim)
                return backdrop;
            Bitmap next = null;
            using (App.PerformanceLogger.Time("эффекты", "слой " + Type + " " + captured.Width + "x" + captured.Height))
            {
                next = IsMotion ? MotionBlur(captured, Strength) : BitmapHelper.PyramidBlur(captured, Strength);
                // Darkening scales the colour only, so a transparent corner stays transparent.
                if (dim > 0) DarkenKeepingAlpha(next, dim);
            }
            if (backdrop != null) backdrop.Dispose();
            backdrop = next;
            backdropFor = captured; backdropType = Type; backdropStrength = Strength; backdropDim = dim;
            DropResult();
            return backdrop;
        }

        /// <summary>
        /// The effect's picture at the shot's size. Inside effects: the whole shot with the effect
        /// (draw it clipped to the frame). Outside effects: the darkened, blurred background with the
        /// frame itself left sharp. Owned by the layer; do not dispose.
        /// </summary>
        public Bitmap GetCachedResult(Bitmap captured)
        {
            Bitmap basis = GetBackdrop(captured);
            if (basis == null || !IsOutside) return basis;
            if (result != null && ReferenceEquals(resultFor, captured) && resultArea == Area) return result;
            DropResult();
            result = new Bitmap(basis.Width, basis.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.DrawImageUnscaled(basis, 0, 0);
                Rectangle clear = Rectangle.Intersect(Area, new Rectangle(0, 0, captured.Width, captured.Height));
                if (clear.Width > 0 && clear.Height > 0)
                    g.DrawImage(captured, clear, clear, GraphicsUnit.Pixel);
            }
            resultFor = captured;
            resultArea = Area;
            return result;
        }

        private void DropResult()
        {
            if (result != null) { result.Dispose(); result = null; }
            resultFor = null;
        }

        /// <summary>Colour scaled toward black by alpha/255, the pixel's own alpha kept (premultiplied data).</summary>
        private static unsafe void DarkenKeepingAlpha(Bitmap bmp, int alpha)
        {
            int keep = 255 - alpha;
            Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData data = bmp.LockBits(r, ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
            try
            {
                byte* scan = (byte*)data.Scan0;
                int stride = data.Stride, w = r.Width;
                Parallel.For(0, r.Height, y =>
                {
                    byte* row = scan + (long)y * stride;
                    for (int x = 0; x < w; x++)
                    {
                        byte* p = row + x * 4;
                        p[0] = (byte)(p[0] * keep / 255);
                        p[1] = (byte)(p[1] * keep / 255);
                        p[2] = (byte)(p[2] * keep / 255);
                    }
                });
            }
            finally { bmp.UnlockBits(data); }
        }

        /// <summary>
        /// Horizontal smear: every pixel becomes the mean of the <paramref name="length"/> pixels of
        /// its row centred on it (the row's end pixels repeat). A running sum keeps it one pass per
        /// row whatever the length.
        /// </summary>
        internal static unsafe Bitmap MotionBlur(Bitmap source, int length)
        {
            int w = source.Width, h = source.Height;
            Bitmap target = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            Rectangle r = new Rectangle(0, 0, w, h);
            BitmapData src = source.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            BitmapData dst = target.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                int half = Math.Max(1, length / 2);
                int span = half * 2 + 1;
                byte* sBase = (byte*)src.Scan0, dBase = (byte*)dst.Scan0;
                int sStride = src.Stride, dStride = dst.Stride;
                Parallel.For(0, h, y =>
                {
                    uint* s = (uint*)(sBase + (long)y * sStride);
                    uint* d = (uint*)(dBase + (long)y * dStride);
                    long a = 0, rr = 0, g = 0, b = 0;
                    // The window starts centred on x = 0, its left half made of the first pixel.
                    for (int k = -half; k <= half; k++)
                    {
                        uint p = s[k < 0 ? 0 : k >= w ? w - 1 : k];
                        a += p >> 24; rr += (p >> 16) & 255; g += (p >> 8) & 255; b += p & 255;
                    }
                    for (int x = 0; x < w; x++)
                    {
                        d[x] = (uint)(a / span) << 24 | (uint)(rr / span) << 16 | (uint)(g / span) << 8 | (uint)(b / span);
                        uint gone = s[x - half < 0 ? 0 : x - half];
                        int inIdx = x + half + 1;
                        uint come = s[inIdx >= w ? w - 1 : inIdx];
                        a += (come >> 24) - (long)(gone >> 24);
                        rr += ((come >> 16) & 255) - (long)((gone >> 16) & 255);
                        g += ((come >> 8) & 255) - (long)((gone >> 8) & 255);
                        b += (come & 255) - (long)(gone & 255);
                    }
                });
            }
            finally
            {
                source.UnlockBits(src);
                target.UnlockBits(dst);
            }
            return target;
        }

        public void Dispose()
        {
            DropResult();
            if (backdrop != null) { backdrop.Dispose(); backdrop = null; }
            backdropFor = null;
        }
    }
}
