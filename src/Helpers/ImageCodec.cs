/*
 * Prepares bitmaps to be sent to an external model and estimates what they cost. Encode can shrink
 * the image so its longer side fits a limit. It always produces PNG, then tries JPEG on a copy
 * flattened onto white and keeps whichever byte array is smaller. EncodeDetail cuts a region
 * around a focus rectangle, grows it to a minimum size, enlarges it and passes it to Encode with
 * no size limit, reporting the outcome through its out string. Token estimates multiply a tile
 * count, taken from the frame's shorter side, by TokensPerTile.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Подготовка изображения для передачи внешней модели: уменьшение и сжатие.
    /// </summary>
    public static class ImageCodec
    {
        /// <summary>Результат сжатия: байты и сопроводительные сведения.</summary>
        public class Encoded
        {
            /// <summary>
            /// Bytes and MimeType hold whichever format Encode kept; Width and Height are the
            /// encoded size, and SourceWidth and SourceHeight are the size before any downscale.
            /// </summary>
            public byte[] Bytes;
            public string MimeType;
            public int Width;
            public int Height;
            public int SourceWidth;
            public int SourceHeight;

            /// <summary>Число тайлов кадра.</summary>
            public int Tiles
            {
                // Counted from the encoded size, not the source size.
                get { return ImageCodec.TileCount(Width, Height); }
            }

            /// <summary>Оценка расхода входных токенов без фиксированной части.</summary>
            public int EstimatedTokens
            {
                get { return Tiles * TokensPerTile; }
            }
        }

        /// <summary>Сторона тайла.</summary>
        public const int TileSize = 768;

        /// <summary>Токенов за тайл.</summary>
        public const int TokensPerTile = 258;

        /// <summary>
        /// A lazily filled cache of the JPEG encoder; when none is found it stays null and the
        /// search is repeated on each access.
        /// </summary>
        private static ImageCodecInfo jpegCodec;

        private static ImageCodecInfo JpegCodec
        {
            get
            {
                if (jpegCodec == null)
                {
                    ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
                    for (int i = 0; i < codecs.Length; i++)
                        if (codecs[i].MimeType == "image/jpeg") { jpegCodec = codecs[i]; break; }
                }
                return jpegCodec;
            }
        }

        /// <summary>
        /// Уменьшает изображение, чтобы длинная сторона была не больше maxSide, и сжимает.
        /// PNG не теряет деталей текста, поэтому берется он, а если JPEG получается
        /// легче, берется JPEG с заливкой прозрачности белым. Зависимостей кроме System.Drawing нет.
        /// </summary>
        public static Encoded Encode(Bitmap image, int maxSide, int jpegQuality)
        {
            if (image == null) throw new ArgumentNullException("image");
            Encoded result = new Encoded();
            result.SourceWidth = image.Width;
            result.SourceHeight = image.Height;

            Bitmap owned = null;
            Bitmap src = image;
            try
            {
                // A maxSide of zero or less disables downscaling. Example: 3000x1000 with maxSide
                // 1500 gives k 0.5 and a 1500x500 copy; each side is at least 1 pixel.
                if (maxSide > 0)
                {
                    int longest = Math.Max(image.Width, image.Height);
                    if (longest > maxSide)
                    {
                        double k = (double)maxSide / longest;
                        int w = Math.Max(1, (int)Math.Round(image.Width * k));
                        int h = Math.Max(1, (int)Math.Round(image.Height * k));
                        owned = Resize(image, w, h);
                        src = owned;
                    }
                }
                result.Width = src.Width;
                result.Height = src.Height;

                byte[] png;
                using (MemoryStream ms = new MemoryStream())
                {
                    src.Save(ms, ImageFormat.Png);
                    png = ms.ToArray();
                }
                result.Bytes = png;
                result.MimeType = "image/png";

                // JPEG is tried only for quality 1..99 and only when an encoder exists; otherwise
                // the result stays PNG, as it also does if JPEG encoding throws.
                if (jpegQuality > 0 && jpegQuality < 100 && JpegCodec != null)
                {
                    try
                    {
                        byte[] jpg;
                        using (MemoryStream ms = new MemoryStream())
                        using (EncoderParameters eps = new EncoderParameters(1))
                        {
                            eps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)jpegQuality);
                            using (Bitmap flat = Flatten(src))
                                flat.Save(ms, JpegCodec, eps);
                            jpg = ms.ToArray();
                        }
                        // JPEG replaces PNG only when it is strictly smaller, so a tie keeps PNG.
                        if (jpg.Length < png.Length)
                        {
                            result.Bytes = jpg;
                            result.MimeType = "image/jpeg";
                        }
                    }
                    catch
                    {
                        // при ошибке остается PNG
                    }
                }
                return result;
            }
            finally
            {
                // Only the downscaled copy made here is disposed; the caller's image is left
                // alone.
                if (owned != null) owned.Dispose();
            }
        }

        /// <summary>
        /// Every rejection returns null with the reason in why, and success sets why to a summary
        /// of crop size, region, position and scale. The focus is clipped to the frame and must
        /// keep at least 8 pixels on each side.
        /// </summary>
        public static Encoded EncodeDetail(Bitmap image, Rectangle focus, int jpegQuality, out string why)
        {
            why = null;
            if (image == null) { why = "нет кадра"; return null; }
            Rectangle bounds = new Rectangle(0, 0, image.Width, image.Height);
            Rectangle roi = Rectangle.Intersect(focus, bounds);
            if (roi.Width < 8 || roi.Height < 8) { why = "пометки вне кадра"; return null; }
            // Grows a small region about its centre toward at least 360x220, and the +1 rounds an
            // odd shortfall up. Example: width 101 grows by 130 on each side to 361. Clipping
            // again afterwards can leave it smaller near the frame edges.
            if (roi.Width < 360) roi.Inflate((360 - roi.Width + 1) / 2, 0);
            if (roi.Height < 220) roi.Inflate(0, (220 - roi.Height + 1) / 2);
            roi = Rectangle.Intersect(roi, bounds);
            // A region covering more than half the frame's area is rejected.
            if ((double)roi.Width * roi.Height > 0.5 * bounds.Width * bounds.Height)
            { why = "пометки занимают больше половины кадра"; return null; }

            int longest = Math.Max(roi.Width, roi.Height);
            // When the longer side doubled fits in 1280, the region gets an exact 2x
            // nearest-neighbour enlargement. Larger regions are scaled so the longer side becomes
            // 1280, and any that would need less than 1.25x (longer side above 1024) are rejected.
            // Example: 400x250 gives 800x500; 900x300 gives k of about 1.42 and 1280x427; a longer
            // side of 1100 is rejected.
            bool exact = longest * 2 <= 1280;
            double k = exact ? 2.0 : 1280.0 / longest;
            if (k < 1.25) { why = "область пометок крупная, увеличивать некуда"; return null; }
            int w = Math.Max(1, (int)Math.Round(roi.Width * k));
            int h = Math.Max(1, (int)Math.Round(roi.Height * k));
            using (Bitmap crop = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(crop))
                using (ImageAttributes wrap = new ImageAttributes())
                {
                    // SourceCopy writes the sampled pixels, alpha included, straight into the
                    // blank crop rather than blending them. The mirrored wrap makes samples taken
                    // past the region's edge reuse edge pixels instead of fading the border.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.InterpolationMode = exact ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = exact ? PixelOffsetMode.Half : PixelOffsetMode.HighQuality;
                    wrap.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(image, new Rectangle(0, 0, w, h), roi.X, roi.Y, roi.Width, roi.Height, GraphicsUnit.Pixel, wrap);
                }
                // A maxSide of 0 keeps the enlarged size, and the returned Encoded holds only byte
                // arrays, so it outlives the crop's disposal.
                Encoded encoded = Encode(crop, 0, jpegQuality);
                if (encoded.Bytes.Length > 1433600)
                { why = "вырез тяжелее 1,4 МБ"; return null; }
                why = string.Format("{0}x{1} из {2}x{3} в {4},{5}, x{6:0.##}", w, h, roi.Width, roi.Height, roi.X, roi.Y, k);
                return encoded;
            }
        }

        /// <summary>Масштабирование до заданного размера.</summary>
        public static Bitmap Resize(Bitmap source, int width, int height)
        {
            // Returns a new 32bpp ARGB bitmap owned by the caller. The source's resolution is
            // copied when it is positive, and drawing uses the same SourceCopy and mirrored-wrap
            // settings as EncodeDetail.
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            if (source.HorizontalResolution > 0 && source.VerticalResolution > 0) bmp.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using (ImageAttributes wrap = new ImageAttributes())
                {
                    wrap.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, wrap);
                }
            }
            return bmp;
        }

        /// <summary>JPEG не умеет прозрачность: изображение накладывается на белый фон.</summary>
        private static Bitmap Flatten(Bitmap source)
        {
            // The 24bpp target has no alpha, so semi-transparent pixels blend onto the white fill.
            // Copying the source's resolution keeps DrawImageUnscaled, which sizes by resolution,
            // drawing pixel for pixel.
            Bitmap bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            if (source.HorizontalResolution > 0 && source.VerticalResolution > 0) bmp.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.DrawImageUnscaled(source, 0, 0);
            }
            return bmp;
        }

        /// <summary>Число тайлов кадра: сторона тайла равна короткой стороне, деленной на 1,5; кадр не больше 384 по обеим сторонам — один тайл.</summary>
        public static int TileCount(int width, int height)
        {
            // Non-positive sizes count as one tile. Example: 1280x720 gives a tile of
            // floor(720/1.5) = 480, then 3 columns by 2 rows, which is 6 tiles, and EstimateTokens
            // makes that 1548.
            if (width <= 0 || height <= 0) return 1;
            if (width <= 384 && height <= 384) return 1;
            int tile = (int)Math.Floor(Math.Min(width, height) / 1.5);
            // A shorter side of 1 floors the tile to 0, as in 1000x1, and counts as one tile.
            if (tile <= 0) return 1;
            int cols = (int)Math.Ceiling(width / (double)tile);
            int rows = (int)Math.Ceiling(height / (double)tile);
            return Math.Max(1, cols * rows);
        }

        /// <summary>Оценка входных токенов кадра без фиксированной части.</summary>
        public static int EstimateTokens(int width, int height)
        {
            // Gives the same number as Encoded.EstimatedTokens for the same width and height.
            return TileCount(width, height) * TokensPerTile;
        }
    }
}
