/*
 * Lays out and paints the bar of key hints at the bottom of an area, and reports where it lands.
 * Draw and Measure both run through Layout, and DrawCompact and MeasureCompact through Compact. A
 * draw flag only switches the painting on or off, so a measured rectangle matches the drawn one
 * for the same inputs. Layout measures each hint into an Item and breaks the items into lines. It
 * stacks the lines upward from the bottom gap and hands each line to DrawRow, which paints key
 * caps and text over a Backdrop pill. The caller's Graphics settings are saved and restored around
 * any painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
    /// <summary>
    /// Draws hints at the bottom of an area, centred: each row is a dark translucent pill holding
    /// key caps with their meaning beside them. The compact form is one pill with a line of text.
    /// <c>bottom</c> is the gap from the lower edge of the area (−1 for the default);
    /// <c>scale</c> is the monitor scale (0 for the window scale). Every method returns the
    /// rectangle drawn (or that would be drawn), empty when nothing fits.
    /// </summary>
    public static class HintBar
    {
        /// <summary>
        /// Gap in unscaled pixels between the lowest pill and the area's lower edge, used only when
        /// the caller passes a negative bottom.
        /// </summary>
        private const int DefaultBottom = 36;

        /// <summary>
        /// A positive scale goes to the per-monitor overload; zero or a negative value falls back
        /// to the window's own scale.
        /// </summary>
        private static int Px(int v, float scale) { return scale > 0 ? Dpi.Px(v, scale) : Dpi.Px(v); }

        /// <summary>
        /// A gap of zero or more is used as given, without rescaling; only a negative one takes
        /// DefaultBottom, scaled.
        /// </summary>
        private static int Bottom(int bottom, float scale) { return bottom >= 0 ? bottom : Px(DefaultBottom, scale); }

        /// <summary>Draws the hints in at least <paramref name="rows"/> rows; <paramref name="alpha"/> fades all of it.</summary>
        public static Rectangle Draw(Graphics g, Rectangle bounds, Hint[] hints, float alpha, int rows, int bottom, bool compact, float scale)
        {
            return Layout(g, bounds, hints, rows, bottom, compact, scale, alpha, true);
        }

        /// <summary>Where <see cref="Draw"/> would draw the same hints.</summary>
        public static Rectangle Measure(Graphics g, Rectangle hintBounds, Hint[] all, int rows, int bottom, float scale)
        {
            // Compact is passed as false, so this matches a non-compact Draw with the same hints,
            // rows, bottom and scale.
            return Layout(g, hintBounds, all, rows, bottom, false, scale, 1f, false);
        }

        /// <summary>One pill with a line of text, e.g. "F1 — подсказки".</summary>
        public static Rectangle DrawCompact(Graphics g, Rectangle preview, string text, float alpha, int peekBottom, float scale)
        {
            return Compact(g, preview, text, peekBottom, scale, alpha, true);
        }

        public static Rectangle MeasureCompact(Graphics g, Rectangle preview, string text, int bottom, float scale)
        {
            // Same geometry as DrawCompact with painting off, so the rectangle matches it for the
            // same text, gap and scale.
            return Compact(g, preview, text, bottom, scale, 1f, false);
        }

        private static Rectangle Compact(Graphics g, Rectangle area, string text, int bottom, float scale, float alpha, bool draw)
        {
            // Empty text, or an area under 2 px on either side, gives an empty rectangle before
            // any font is created.
            if (string.IsNullOrEmpty(text) || area.Width < 2 || area.Height < 2) return Rectangle.Empty;
            using (Font font = AppFonts.UiDevicePx(Px(12, scale)))
            {
                // GenericTypographic measures without GDI+'s extra side padding, so the pill hugs
                // the text plus padX and padY.
                SizeF size = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
                int padX = Px(14, scale), padY = Px(7, scale);
                // The width is capped at the area's width, and the trimming format below ends
                // overlong text with an ellipsis. At scale 1, text 300 px wide asks for 300 + 28 =
                // 328 px; in a 200 px area it gets 200.
                int w = Math.Min(area.Width, (int)Math.Ceiling(size.Width) + padX * 2);
                int h = (int)Math.Ceiling(size.Height) + padY * 2;
                // Centred horizontally, with its lower edge sitting the bottom gap above
                // area.Bottom.
                var pill = new Rectangle(area.X + (area.Width - w) / 2, area.Bottom - Bottom(bottom, scale) - h, w, h);
                // A pill that would rise above the area's top is not drawn at all, and the result
                // is empty.
                if (pill.Top < area.Top) return Rectangle.Empty;
                // When measuring, or when alpha is at or below 0.003, the rectangle is returned
                // without touching the Graphics.
                if (!draw || alpha <= 0.003f) return pill;
                GraphicsState state = g.Save();
                try
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    Backdrop(g, pill, alpha, scale);
                    using (var brush = new SolidBrush(Fade(Theme.Text, alpha)))
                    using (var format = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                        g.DrawString(text, font, brush, pill, format);
                }
                finally { g.Restore(state); }
                return pill;
            }
        }

        /// <summary>One measured hint: its key cap width, its text width and the whole.</summary>
        private struct Item { public Hint Hint; public int Cap, Text, Width; }

        private static Rectangle Layout(Graphics g, Rectangle area, Hint[] hints, int rows, int bottom, bool compact, float scale, float alpha, bool draw)
        {
            // Same guards as Compact, plus a null or empty hint array.
            if (hints == null || hints.Length == 0 || area.Width < 2 || area.Height < 2) return Rectangle.Empty;
            // The compact form shrinks the font, the gap between items and the vertical padding.
            int fontPx = Px(compact ? 11 : 12, scale);
            int capPad = Px(6, scale), capGap = Px(6, scale), itemGap = Px(compact ? 12 : 18, scale);
            int padX = Px(14, scale), padY = Px(compact ? 6 : 8, scale), rowGap = Px(8, scale);
            int margin = Px(16, scale);
            using (Font keyFont = AppFonts.UiDevicePx(fontPx, FontStyle.Bold))
            using (Font textFont = AppFonts.UiDevicePx(fontPx))
            {
                var items = new List<Item>();
                foreach (Hint h in hints)
                {
                    if (h == null) continue;
                    // The cap width is the bold key text plus capPad on each side; a null Keys or
                    // Text measures as an empty string.
                    int cap = (int)Math.Ceiling(g.MeasureString(h.Keys ?? "", keyFont, PointF.Empty, StringFormat.GenericTypographic).Width) + capPad * 2;
                    int text = (int)Math.Ceiling(g.MeasureString(h.Text ?? "", textFont, PointF.Empty, StringFormat.GenericTypographic).Width);
                    // Width is the full slot width; both the row-width sum below and DrawRow
                    // advance by it plus itemGap.
                    items.Add(new Item { Hint = h, Cap = cap, Text = text, Width = cap + capGap + text });
                }
                // Every hint was null.
                if (items.Count == 0) return Rectangle.Empty;

                // The hints are spread evenly over the rows asked for; a row that would not fit
                // the area's width breaks early, adding rows.
                int perRow = (int)Math.Ceiling(items.Count / (double)Math.Max(1, rows));
                // Usable width inside both outer margins and the pill's own padding.
                int room = area.Width - margin * 2 - padX * 2;
                var lines = new List<List<Item>>();
                var line = new List<Item>();
                int lineWidth = 0;
                foreach (Item it in items)
                {
                    int wider = lineWidth + (line.Count > 0 ? itemGap : 0) + it.Width;
                    // A line breaks when it already holds perRow items or when the next item would
                    // overflow room. The first item on a line is placed even if it is wider than
                    // room, so no line is empty. For example, 7 items with rows = 2 give perRow =
                    // 4, so the lines hold 4 and 3 if the widths fit.
                    if (line.Count > 0 && (line.Count >= perRow || wider > room))
                    {
                        lines.Add(line);
                        line = new List<Item>();
                        // The new line starts with this item's width alone, without a leading gap.
                        wider = it.Width;
                    }
                    line.Add(it);
                    lineWidth = wider;
                }
                lines.Add(line);

                // A cap is the font height plus 4 px, and a row adds vertical padding above and
                // below it.
                int capH = keyFont.Height + Px(4, scale);
                int rowH = capH + padY * 2;
                // For example, 2 lines with rowH 40 and rowGap 8 give 88. The stack is laid from y
                // downward, so the last row rests the bottom gap above the area's lower edge.
                int total = lines.Count * rowH + (lines.Count - 1) * rowGap;
                int y = area.Bottom - Bottom(bottom, scale) - total;
                // A stack taller than the area gives an empty result, and nothing is drawn.
                if (y < area.Top) return Rectangle.Empty;

                Rectangle used = Rectangle.Empty;
                // The state is saved only when drawing, so measuring leaves the Graphics
                // untouched.
                GraphicsState state = draw ? g.Save() : null;
                try
                {
                    if (draw)
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    }
                    foreach (List<Item> row in lines)
                    {
                        // The width starts one itemGap short because the loop adds a gap for every
                        // item, while n items have n − 1 gaps between them. For items 100 and 80
                        // wide with padX 14 and gap 18: 28 − 18 + 118 + 98 = 226.
                        int width = padX * 2 - itemGap;
                        foreach (Item it in row) width += it.Width + itemGap;
                        // A clamped pill cuts off trailing items, which DrawRow then skips.
                        width = Math.Min(width, area.Width);
                        var pill = new Rectangle(area.X + (area.Width - width) / 2, y, width, rowH);
                        // The union of all pills is what Measure reports.
                        used = used.IsEmpty ? pill : Rectangle.Union(used, pill);
                        // When not drawing, the loop still advances y, so the returned rectangle
                        // is the same either way.
                        if (draw && alpha > 0.003f) DrawRow(g, pill, row, keyFont, textFont, capH, padX, capGap, itemGap, alpha, scale);
                        y += rowH + rowGap;
                    }
                }
                finally { if (state != null) g.Restore(state); }
                return used;
            }
        }

        private static void DrawRow(Graphics g, Rectangle pill, List<Item> row, Font keyFont, Font textFont,
            int capH, int padX, int capGap, int itemGap, float alpha, float scale)
        {
            Backdrop(g, pill, alpha, scale);
            int x = pill.X + padX;
            // The cap is centred vertically in the pill.
            int capY = pill.Y + (pill.Height - capH) / 2;
            using (var capFill = new SolidBrush(Fade(Theme.Hover, alpha * 0.95f)))
            using (var capEdge = new Pen(Fade(Theme.ButtonEdge, alpha), scale > 0 ? Math.Max(1, Dpi.Px(1, scale)) : Dpi.Line))
            using (var keyInk = new SolidBrush(Fade(Theme.Text, alpha)))
            using (var textInk = new SolidBrush(Fade(Theme.Muted, alpha)))
            using (var centre = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            using (var left = new StringFormat(StringFormat.GenericTypographic) { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter })
            {
                foreach (Item it in row)
                {
                    // Items that would start past the inner right edge of a clamped pill are
                    // skipped.
                    if (x >= pill.Right - padX) break;
                    var cap = new Rectangle(x, capY, it.Cap, capH);
                    using (GraphicsPath path = Helpers.Draw.RoundedRect(cap, Px(4, scale)))
                    {
                        g.FillPath(capFill, path);
                        g.DrawPath(capEdge, path);
                    }
                    g.DrawString(it.Hint.Keys ?? "", keyFont, keyInk, cap, centre);
                    int tx = cap.Right + capGap;
                    // The text box gets 2 px of slack over its measured width but is clipped to
                    // the pill's inner right edge, with at least 1 px. Text that is cut off ends
                    // in an ellipsis.
                    var text = new RectangleF(tx, pill.Y, Math.Max(1, Math.Min(it.Text + Px(2, scale), pill.Right - padX - tx)), pill.Height);
                    g.DrawString(it.Hint.Text ?? "", textFont, textInk, text, left);
                    x += it.Width + itemGap;
                }
            }
        }

        /// <summary>The translucent dark pill under a row, so the hints read over any picture.</summary>
        private static void Backdrop(Graphics g, Rectangle pill, float alpha, float scale)
        {
            // The radius is half the height, which makes a capsule for short rows, capped at 14 px
            // scaled.
            using (GraphicsPath path = Helpers.Draw.RoundedRect(pill, Math.Min(pill.Height / 2, Px(14, scale))))
            {
                // Fill opacity is 215 times alpha and the edge's is 180 times alpha; at alpha 0.5
                // these are 107 and 90.
                using (var fill = new SolidBrush(Theme.Alpha(Theme.Ink, (int)(215 * alpha))))
                    g.FillPath(fill, path);
                using (var edge = new Pen(Theme.Alpha(Theme.Line, (int)(180 * alpha)), scale > 0 ? Math.Max(1, Dpi.Px(1, scale)) : Dpi.Line))
                    g.DrawPath(edge, path);
            }
        }

        private static Color Fade(Color c, float alpha)
        {
            // The colour's own alpha is multiplied by alpha, clamped to 0–1; for example, 255 at
            // 0.5 becomes 127.
            return Theme.Alpha(c, (int)(c.A * Math.Max(0f, Math.Min(1f, alpha))));
        }
    }
}
