using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace WindowCapture.Effects
{
    /// <summary>
    /// Искажение кадра по сетке: каждая ячейка рисуется двумя треугольниками,
    /// пиксели которых берутся из снимка кадра аффинным отображением. При сильном
    /// сжатии сетки берётся уменьшенный вдвое (вчетверо, ввосьмеро) уровень снимка.
    ///
    /// Снимок держится заблокированным как
    /// <see cref="System.Drawing.Imaging.PixelFormat.Format32bppPArgb"/> до
    /// <see cref="Dispose"/>.
    /// </summary>
    public sealed partial class MeshWarp : IDisposable
    {
        // Уровни уменьшения снимка; каждый следующий вдвое меньше предыдущего
        // (не меньше одного пикселя).
        private readonly int[][] levels;

        /// <summary>
        /// Size of each shrink level; index 0 is the full frame. Halving clamps at one pixel, so
        /// for a 760-wide frame the widths are 760, 380, 190, 95.
        /// </summary>
        private readonly int[] widths;
        private readonly int[] heights;
        private readonly int sourceWidth;
        private readonly int sourceHeight;

        private Bitmap source;

        private BitmapData locked;

        public MeshWarp(Bitmap source)
        {
            this.sourceWidth = source.Width;
            this.sourceHeight = source.Height;
            this.levels = new int[4][];
            this.widths = new int[4];
            this.heights = new int[4];
            this.widths[0] = source.Width;
            this.heights[0] = source.Height;
            for (int l = 1; l < levels.Length; l++) {
                this.widths[l] = Math.Max(1, this.widths[l - 1] / 2);
                this.heights[l] = Math.Max(1, this.heights[l - 1] / 2);
            }
            // The lock stays open until Dispose, so Draw and Blit read pixels straight from Scan0.
            // The source bitmap must not be locked or drawn into elsewhere while this object
            // lives.
            this.source = source;
            this.locked = source.LockBits(new Rectangle(0, 0, source.Width, source.Height),
                                          ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        }

        /// <summary>
        /// Прогревает код рисования на небольшом кадре с сеткой 2×2,
        /// чтобы первый настоящий кадр не рисовался «холодным».
        /// </summary>
        public static void Prewarm()
        {
            // The frame is 760×620 = 471200 pixels, above the 400000 threshold in Draw. This means
            // the parallel band path gets warmed as well, not only the single-band path.
            using (Bitmap warmSource = new Bitmap(760, 620, PixelFormat.Format32bppPArgb)) {
                using (Bitmap warmTarget = new Bitmap(760, 620, PixelFormat.Format32bppPArgb)) {
                    using (MeshWarp warp = new MeshWarp(warmSource)) {
                        PointF[] grid = new PointF[(2 + 1) * (2 + 1)];
                        for (int gy = 0; gy <= 2; gy++) {
                            for (int gx = 0; gx <= 2; gx++)
                                grid[gy * 3 + gx] = new PointF(gx * 760 / 2f, gy * 620 / 2f);
                        }
                        warp.Draw(warmTarget, new Rectangle(0, 0, 760, 620), grid, 2, 2,
                                  Color.FromArgb(255, 128, 128, 128), 0.5, 1.0, false);
                        // Builds level 2 in advance, which also builds level 1 if Level goes
                        // through it.
                        warp.Level(2);
                    }
                }
            }
        }

        private static unsafe void ShrinkFrom(int* s, int pitch, int sw, int sh, int* d,
                                              int dw, int dh)
        {
            for (int y = 0; y < dh; y++) {
                // Both source rows are clamped to the last row. An odd or one-pixel-high source
                // then repeats its edge row instead of reading past it.
                int sy0 = Math.Min(sh - 1, y * 2);
                int sy1 = Math.Min(sh - 1, y * 2 + 1);
                // Rows step by pitch ints (pitch × 4 bytes). The long cast keeps the offset from
                // overflowing int on tall frames.
                int* row0 = (int*)((byte*)s + (long)sy0 * pitch * 4);
                int* row1 = (int*)((byte*)s + (long)sy1 * pitch * 4);
                // Destination rows are packed with no padding: row y starts at y × dw ints.
                int* dst = (int*)((byte*)d + (long)y * dw * 4);
                for (int x = 0; x < dw; x++) {
                    int sx0 = Math.Min(sw - 1, x * 2);
                    int sx1 = Math.Min(sw - 1, x * 2 + 1);
                    int p00 = row0[sx0], p10 = row0[sx1], p01 = row1[sx0], p11 = row1[sx1];
                    // Each channel is the mean of a 2×2 block, rounded down. Averaging
                    // premultiplied channels and alpha separately keeps the result premultiplied.
                    int b = ((p00 & 255) + (p10 & 255) + (p01 & 255) + (p11 & 255)) >> 2;
                    int g = ((p00 >> 8 & 255) + (p10 >> 8 & 255)
                             + (p01 >> 8 & 255) + (p11 >> 8 & 255)) >> 2;
                    int r = ((p00 >> 16 & 255) + (p10 >> 16 & 255) + (p01 >> 16 & 255) + (p11 >> 16 & 255)) >> 2;
                    int a = ((p00 >> 24 & 255) + (p10 >> 24 & 255) + (p01 >> 24 & 255) + (p11 >> 24 & 255)) >> 2;
                    dst[x] = a << 24 | r << 16 | g << 8 | b;
                }
            }
        }

        /// <summary>
        /// Копирует снимок без искажения в <paramref name="target"/> с точки
        /// (<paramref name="x"/>, <paramref name="y"/>), в пределах <paramref name="clip"/>.
        /// </summary>
        public unsafe void Blit(Bitmap target, Rectangle clip, int x, int y)
        {
            // The clip is first cut to the target bounds and then to the snapshot placed at (x,
            // y), so LockBits only ever gets a rectangle inside the target.
            clip = Rectangle.Intersect(clip, new Rectangle(0, 0, target.Width, target.Height));
            Rectangle visible = Rectangle.Intersect(clip, new Rectangle(x, y,
                sourceWidth, sourceHeight));
            if (visible.Width <= 0 || visible.Height <= 0) return;
            BitmapData d = target.LockBits(visible, ImageLockMode.WriteOnly,
                                           PixelFormat.Format32bppPArgb);
            try {
                int pitch = locked.Stride / 4;
                int* src = (int*)locked.Scan0;
                byte* dst = (byte*)d.Scan0;
                int rowBytes = visible.Width * 4;
                for (int row = 0; row < visible.Height; row++) {
                    // Source row and column are offsets of the visible rectangle from the blit
                    // origin. With x = -10 and visible.X = 0, copying starts at source column 10.
                    int* s = (int*)((byte*)src
                                    + (long)(visible.Y - y + row) * pitch * 4)
                           + (visible.X - x);
                    int* t = (int*)(dst + (long)row * d.Stride);
                    // Whole rows are copied as raw premultiplied ints, with no blending. The
                    // target's stride may differ from rowBytes, so each row is addressed
                    // separately.
                    Buffer.MemoryCopy(s, t, rowBytes, rowBytes);
                }
            }
            finally {
                target.UnlockBits(d);
            }
        }

        /// <summary>
        /// Рисует кадр, искажённый сеткой <paramref name="grid"/>.
        ///
        /// <para>Сетка — (<paramref name="cols"/> + 1) × (<paramref name="rows"/> + 1)
        /// точек по строкам. Ячейка рисуется двумя треугольниками с аффинной подгонкой.
        /// Если <paramref name="grid"/> = null или её длина не совпадает с этим
        /// числом, ничего не рисуется.</para>
        /// <para><paramref name="tint"/> подмешивается в долю <paramref name="tintAmount"/>,
        /// затем цвет и альфа умножаются на <paramref name="alpha"/>. При
        /// <paramref name="over"/> = true результат накладывается поверх уже
        /// нарисованного, иначе заменяет его.</para>
        /// </summary>
        public unsafe void Draw(Bitmap target, Rectangle clip, PointF[] grid, int cols,
                                int rows, Color tint, double tintAmount, double alpha,
                                bool over)
        {
            // A mismatched grid would index past its end in PickLevel and in the cell loop, so the
            // call is dropped instead.
            if (grid == null || grid.Length != (cols + 1) * (rows + 1)) return;
            clip = Rectangle.Intersect(clip, new Rectangle(0, 0, target.Width, target.Height));
            if (clip.Width <= 0 || clip.Height <= 0) return;
            int level = PickLevel(grid, cols, rows);
            int[] pixels = Level(level);
            int pw = widths[level], ph = heights[level];
            // Level 0 is read in place from the locked snapshot, whose stride can include padding.
            // Smaller levels are packed arrays, so their pitch equals their width.
            int pitch = level == 0 ? locked.Stride / 4 : pw;
            // Масштаб от координат полного кадра к координатам уровня.
            float sourceScale = (float)pw / sourceWidth;
            int tintR = tint.R, tintG = tint.G, tintB = tint.B;
            // The factors become 0..256 fixed point. 0.5 gives 128, and 256 means "fully", so
            // alpha = 1.0 skips the scaling branch in Triangle.
            int mix = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, tintAmount)) * 256.0);
            int visible = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, alpha)) * 256.0);
            // Fully transparent output with replacement would still clear pixels. Returning here
            // leaves the target untouched for alpha ≤ 0, whatever the value of over.
            if (visible <= 0) return;
            BitmapData d = target.LockBits(clip, ImageLockMode.ReadWrite,
                                           PixelFormat.Format32bppPArgb);
            try {
                int stride = d.Stride;
                byte* basePtr = (byte*)d.Scan0;
                // Большая область делится на полосы по высоте (до четырёх), которые рисуются параллельно.
                int bands = (long)clip.Width * clip.Height > 400000
                            ? Math.Max(1, Math.Min(4, Environment.ProcessorCount)) : 1;
                Rectangle whole = clip;
                Action<int> paintBand = band => {
                    // Band edges use integer division over the clip height. With height 10 and 4
                    // bands the rows are split 2, 5, 7, 10, with no gaps and no overlap.
                    int by0 = whole.Y + (int)((long)whole.Height * band / bands);
                    int by1 = whole.Y + (int)((long)whole.Height * (band + 1) / bands);
                    Rectangle lane = Rectangle.FromLTRB(whole.X, by0, whole.Right, by1);
                    if (lane.Height <= 0) return;
                    // The managed level array is pinned per band. For level 0 the pointer goes
                    // unused but is still pinned for the whole band.
                    fixed (int* gpix = pixels) {
                    int* src = level == 0 ? (int*)locked.Scan0 : gpix;
                    // Each grid cell maps to an equal cell of the full-size frame. Triangle scales
                    // these coordinates to the chosen level.
                    float cellW = (float)sourceWidth / cols, cellH = (float)sourceHeight / rows;
                    for (int gy = 0; gy < rows; gy++)
                        for (int gx = 0; gx < cols; gx++) {
                            PointF p00 = grid[gy * (cols + 1) + gx],
                                   p10 = grid[gy * (cols + 1) + gx + 1],
                                   p01 = grid[(gy + 1) * (cols + 1) + gx],
                                   p11 = grid[(gy + 1) * (cols + 1) + gx + 1];
                            PointF s00 = new PointF(gx * cellW, gy * cellH),
                                   s10 = new PointF((gx + 1) * cellW, gy * cellH),
                                   s01 = new PointF(gx * cellW, (gy + 1) * cellH),
                                   s11 = new PointF((gx + 1) * cellW, (gy + 1) * cellH);
                            // Each cell is split along the diagonal p00–p11. The two triangles
                            // share that edge. In replace mode the small tolerance in Triangle's
                            // inside test avoids seams along it.
                            Triangle(basePtr, stride, whole, lane, src, pitch, pw, ph, sourceScale, p00, p10, p11,
                                     s00, s10, s11, tintR, tintG, tintB, mix, visible, over);
                            Triangle(basePtr, stride, whole, lane, src, pitch, pw, ph, sourceScale, p00, p11, p01,
                                     s00, s11, s01, tintR, tintG, tintB, mix, visible, over);
                        }
                    } // fixed pixels
                };
                // Bands cover disjoint row ranges of the locked target, so parallel triangles
                // never write the same pixel.
                if (bands == 1) paintBand(0); else Parallel.For(0, bands, paintBand);
            }
            finally {
                target.UnlockBits(d);
            }
        }

        /// <summary>
        /// Выбор уровня по длине верхней строки сетки относительно ширины кадра:
        /// чем сильнее сжатие, тем меньше уровень.
        /// </summary>
        private int PickLevel(PointF[] grid, int cols, int rows)
        {
            float rowLength = 0;
            // Only the top row of the grid is measured, so compression that happens only lower
            // down does not lower the level.
            for (int x = 0; x < cols; x++) {
                PointF a = grid[x], b = grid[x + 1];
                rowLength += (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            }
            // The ratio is drawn width to frame width. Each halving of the level doubles it until
            // it reaches 0.55. A ratio of 0.2 doubles to 0.4 and then 0.8, which picks level 2.
            float widthRatio = rowLength / Math.Max(1f, sourceWidth);
            int l = 0;
            while (l < levels.Length - 1 && widthRatio < 0.55f) {
                widthRatio *= 2f;
                l++;
            }
            return l;
        }

        /// <summary>Рисует треугольник p0-p1-p2, беря пиксели из треугольника s0-s1-s2
        /// источника обратным аффинным отображением; рисуются только строки полосы
        /// <paramref name="band"/>.</summary>
        /// <param name="sourceScale">масштаб от координат полного кадра к координатам уровня</param>
        private static unsafe void Triangle(byte* basePtr, int stride, Rectangle clip,
                                            Rectangle band, int* src, int pitch, int pw, int ph,
                                            float sourceScale, PointF p0, PointF p1, PointF p2,
                                            PointF s0, PointF s1, PointF s2, int tintR,
                                            int tintG, int tintB, int mix, int visible,
                                            bool over)
        {
            float ax = p1.X - p0.X, ay = p1.Y - p0.Y;
            float bx = p2.X - p0.X, by = p2.Y - p0.Y;
            float det = ax * by - ay * bx;
            // Вырожденный треугольник не рисуется.
            if (det > -0.0001f && det < 0.0001f) return;
            float inv = 1 / det;
            int minX = (int)Math.Floor(Math.Min(p0.X, Math.Min(p1.X, p2.X)));
            int maxX = (int)Math.Ceiling(Math.Max(p0.X, Math.Max(p1.X, p2.X)));
            int minY = (int)Math.Floor(Math.Min(p0.Y, Math.Min(p1.Y, p2.Y)));
            int maxY = (int)Math.Ceiling(Math.Max(p0.Y, Math.Max(p1.Y, p2.Y)));
            // The bounding box is limited to the band, not the whole clip. This keeps each
            // parallel band writing only its own rows.
            minX = Math.Max(minX, band.X);
            minY = Math.Max(minY, band.Y);
            maxX = Math.Min(maxX, band.Right - 1);
            maxY = Math.Min(maxY, band.Bottom - 1);
            if (minX > maxX || minY > maxY) return;

            // Обратная аффинная: экран → барицентрические u, v треугольника.
            float ix = inv * by, iy = -inv * ay, jx = -inv * bx, jy = inv * ax;
            float usx = s1.X - s0.X, usy = s1.Y - s0.Y;
            float vsx = s2.X - s0.X, vsy = s2.Y - s0.Y;
            // Шаг по источнику на пиксель по X, в фиксированной точке 16.16.
            int ufx = (int)((usx * ix + vsx * iy) * sourceScale * 65536f), ufy = (int)((usy * ix + vsy * iy) * sourceScale * 65536f);
            // Edge overlap is harmless when pixels are replaced, but would blend twice with over.
            float tol = over ? 0f : 0.0015f;
            for (int py = minY; py <= maxY; py++) {
                // Sampling happens at pixel centres, offset 0.5.
                float ocX = minX + 0.5f - p0.X, ocY = py + 0.5f - p0.Y;
                float u = ocX * ix + ocY * jx, v = ocX * iy + ocY * jy;
                int sxf = (int)((s0.X + u * usx + v * vsx) * sourceScale * 65536f);
                int syf = (int)((s0.Y + u * usy + v * vsy) * sourceScale * 65536f);
                // Row pointers are shifted by clip.X and clip.Y, because the locked data starts at
                // the clip corner while px and py are target coordinates.
                int* row = (int*)(basePtr + (long)(py - clip.Y) * stride) - clip.X;
                for (int px = minX; px <= maxX; px++) {
                    // Pixels outside the triangle still advance every accumulator, so the running
                    // u, v, sxf and syf stay in step with px.
                    if (u < -tol || v < -tol || u + v > 1f + tol) { u += ix; v += iy; sxf += ufx; syf += ufy; continue; }
                    int sx = sxf >> 16, sy = syf >> 16;
                    // Clamping keeps fixed-point rounding and the edge tolerance from reading
                    // outside the level.
                    if (sx < 0) sx = 0; else if (sx >= pw) sx = pw - 1;
                    if (sy < 0) sy = 0; else if (sy >= ph) sy = ph - 1;
                    int pixel = src[sy * pitch + sx];
                    int b = pixel & 255, g = pixel >> 8 & 255, r = pixel >> 16 & 255, a = (int)((uint)pixel >> 24);
                    if (mix > 0) {
                        // Tint mixes linearly. With mix = 128, red 100 toward a tint of 200 gives
                        // 150. Alpha is left unchanged.
                        r += (tintR - r) * mix >> 8;
                        g += (tintG - g) * mix >> 8;
                        b += (tintB - b) * mix >> 8;
                    }
                    if (visible < 256) {
                        a = a * visible >> 8;
                        r = r * visible >> 8;
                        g = g * visible >> 8;
                        b = b * visible >> 8;
                    }
                    if (over && a < 255) {
                        // Наложение поверх уже нарисованного (premultiplied alpha).
                        int invA = 255 - a;
                        int pxCol = row[px];
                        // Destination channels are weighted by 255 − a, the "over" rule for
                        // premultiplied pixels. Sums above 255 are clamped below.
                        b += (pxCol & 255) * invA / 255;
                        g += (pxCol >> 8 & 255) * invA / 255;
                        r += (pxCol >> 16 & 255) * invA / 255;
                        a += (int)((long)((uint)pxCol >> 24) * invA) / 255;
                        if (a > 255) a = 255; if (r > 255) r = 255; if (g > 255) g = 255; if (b > 255) b = 255;
                    }
                    row[px] = a << 24 | r << 16 | g << 8 | b;
                    u += ix; v += iy; sxf += ufx; syf += ufy;
                }
            }
        }

        public void Dispose()
        {
            // Unlock errors are swallowed so that Dispose can be called again and never throws.
            // Afterwards the snapshot must not be used.
            if (locked != null && source != null) {
                try {
                    source.UnlockBits(locked);
                }
                catch (Exception) {
                }
            }
            locked = null;
            source = null;
        }
    }
}
