/*
 * Paints annotations, blurs and a mesh warp onto freshly filled 32-bit ARGB bitmaps, then samples
 * single pixels with GetPixel and compares them with exact colours or tolerance ranges. Each test
 * builds its canvas with Filled and draws through a Graphics or a bitmap-level effect. Tests that
 * read Settings reset it first, and the class is in the settings collection so those shared values
 * are not changed by another test mid-run. The last test expects D2DRenderer.Initialize to fail in
 * this environment, and then expects the renderer to refuse to draw and to return no GDI Graphics.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>The annotation painters, the blurs and the mesh warp, drawn onto real bitmaps.</summary>
    [Collection("settings")]
    public class PaintingTests
    {
        /// <summary>
        /// Returns a new bitmap that the caller owns and disposes; the Graphics used to clear it is
        /// disposed before the bitmap is handed back.
        /// </summary>
        static Bitmap Filled(int w, int h, Color c)
        {
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b)) g.Clear(c);
            return b;
        }

        [Fact]
        public void MarkerIsDrawnInItsColourAroundItsPoint()
        {
            Settings.ResetDefaults();
            Settings.MarkerColor = Color.FromArgb(255, 0, 0, 255);
            using (var bmp = Filled(200, 200, Color.White))
            {
                using (var g = Graphics.FromImage(bmp)) MarkerPainter.Draw(g, new NumberMarker(new Point(100, 100), 7));
                // Samples 4 px inside the marker's left edge. Integer division applies, so with
                // the default size of 38 this is x = 100 - 19 + 4 = 85.
                Color edge = bmp.GetPixel(100 - Settings.MarkerSize / 2 + 4, 100);
                Assert.True(edge.B > 200 && edge.R < 60, "marker fill near its left edge: " + edge);
                // The corner at (5,5) lies far outside the marker and must keep the exact white
                // background.
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(5, 5).ToArgb());
            }
            Settings.ResetDefaults();
        }

        [Fact]
        public void ArrowRunsFromStartToEndInItsColour()
        {
            Settings.ResetDefaults();
            var arrow = new ArrowAnnotation(new Point(20, 100), new Point(180, 100)) { Color = Color.FromArgb(255, 255, 0, 0), Width = 6f };
            using (var bmp = Filled(200, 200, Color.White))
            {
                using (var g = Graphics.FromImage(bmp)) ArrowPainter.Draw(g, arrow, false, 1f);
                int red = 0;
                // Walks 14 columns, x = 30, 40 … 160, and scans y from 80 to 120 in each one. A
                // column counts once, at its first strongly red pixel, so the total of 14 means
                // the arrow crosses every sampled column between its ends.
                for (int x = 30; x < 170; x += 10)
                    for (int y = 80; y <= 120; y++)
                    {
                        Color c = bmp.GetPixel(x, y);
                        if (c.R > 200 && c.G < 80) { red++; break; }
                    }
                Assert.Equal(14, red);
                // Ninety pixels above the line nothing is painted.
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(100, 10).ToArgb());
            }
        }

        [Fact]
        public void BlurSoftensAnEdgeOnlyInsideItsArea()
        {
            using (var bmp = Filled(100, 40, Color.White))
            {
                using (var g = Graphics.FromImage(bmp)) g.FillRectangle(Brushes.Black, 50, 0, 50, 40);
                // The blur area covers x 30..69 and y 0..19, so it straddles the black/white edge
                // at x = 50 in the top half only.
                ImageEffects.ApplyBlur(bmp, new Rectangle(30, 0, 40, 20), 6);
                Color mid = bmp.GetPixel(50, 10);
                // A value inside 40..215 means black and white were mixed at the edge, not left as
                // 0 or 255.
                Assert.InRange(mid.R, 40, 215);
                // Below the area the edge stays hard.
                Assert.Equal(0, bmp.GetPixel(50, 30).R);
                Assert.Equal(255, bmp.GetPixel(49, 30).R);
            }
        }

        [Fact]
        public void PyramidBlurKeepsTheSizeAndMixesNeighbours()
        {
            using (var bmp = Filled(160, 80, Color.White))
            {
                using (var g = Graphics.FromImage(bmp)) g.FillRectangle(Brushes.Black, 80, 0, 80, 80);
                // The blurred result is disposed here as its own object, separately from bmp.
                using (Bitmap blurred = BitmapHelper.PyramidBlur(bmp, 5))
                {
                    Assert.Equal(bmp.Size, blurred.Size);
                    // x = 80 is the first black column, so a mid-range value there shows that
                    // mixing reached across the edge.
                    Assert.InRange(blurred.GetPixel(80, 40).R, 20, 235);
                    // x = 5 is 75 px from the edge and should stay close to white.
                    Assert.True(blurred.GetPixel(5, 40).R > 200);
                }
            }
        }

        [Fact]
        public void MeshWarpBlitsAndDrawsAShrunkenGridFromSmallerLevels()
        {
            using (var src = Filled(64, 64, Color.FromArgb(255, 10, 200, 30)))
            using (var warp = new MeshWarp(src))
            using (var target = Filled(64, 64, Color.White))
            {
                // The test expects the source to land from (32,32) onward: (10,10) keeps the white
                // target, and (40,40) takes the source colour exactly.
                warp.Blit(target, new Rectangle(0, 0, 64, 64), 32, 32);
                Assert.Equal(Color.White.ToArgb(), target.GetPixel(10, 10).ToArgb());
                Assert.Equal(Color.FromArgb(255, 10, 200, 30).ToArgb(), target.GetPixel(40, 40).ToArgb());

                // A 4x smaller grid picks a shrunken level; the colour of a flat frame survives.
                var grid = new PointF[9];
                // A 3x3 grid of points 8 px apart spans 16 px, a quarter of the 64 px frame, which
                // forms 2x2 cells.
                for (int gy = 0; gy <= 2; gy++)
                    for (int gx = 0; gx <= 2; gx++) grid[gy * 3 + gx] = new PointF(gx * 8f, gy * 8f);
                using (var small = Filled(64, 64, Color.White))
                {
                    warp.Draw(small, new Rectangle(0, 0, 64, 64), grid, 2, 2, Color.Black, 0, 1.0, false);
                    Color c = small.GetPixel(8, 8);
                    // Tolerances centred on the source's G = 200 and R = 10, since the shrunken
                    // level need not reproduce them exactly.
                    Assert.InRange(c.G, 190, 210);
                    Assert.InRange(c.R, 5, 15);
                    // (40,40) lies outside the 16 px grid, so it must stay white.
                    Assert.Equal(Color.White.ToArgb(), small.GetPixel(40, 40).ToArgb());
                }
            }
        }

        [Fact]
        public void D2DRendererFallsBackWhenDirect2DIsMissing()
        {
            // The form only supplies a window handle. The usings dispose the renderer first, then
            // the form.
            using (var form = new System.Windows.Forms.Form())
            using (var renderer = new D2DRenderer(form.Handle))
            {
                Assert.False(renderer.Initialize(100, 100));
                Assert.False(renderer.IsAvailable);
                Assert.False(renderer.BeginDraw());
                Assert.Null(renderer.GetGdiGraphics());
            }
        }
    }
}
