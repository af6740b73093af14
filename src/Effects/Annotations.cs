/*
 * Draws arrow and numbered-marker annotations onto a Graphics surface, taking styles from Settings
 * and converting sizes through AnnotationScale.Px. ArrowPainter.Draw builds a triangular head
 * along the curve's end tangent, then paints shadow, outline, body and head in that order so each
 * later layer covers the earlier one, and can add edit handles. ContrastTo picks a light or dark
 * outline color from a color's luminance and is shared by the arrow, text outline, highlight
 * border and marker code. MarkerPainter.Draw paints a shadowed, outlined circle and then fits the
 * number into it as a filled path, restoring the graphics settings it changed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.Effects
{
    /// <summary>
    /// Annotation renderer.
    /// </summary>
    public static class ArrowPainter
    {
        public static void Draw(Graphics g, ArrowAnnotation arr, bool withHandles, float scale)
        {
            // A missing surface or arrow draws nothing.
            if (g == null || arr == null) return;
            // A width of 0.1 or less falls back to 3.
            float w = arr.Width > 0.1f ? arr.Width : 3f;
            // Head size in image pixels, oriented along the Bezier tangent at the tip.
            float headLength = Math.Max(AnnotationScale.Px(12f), w * Settings.ArrowHeadScale);
            // The wings sit headWide to each side of baseC, so the head's base spans twice this
            // value; the Px floors win whenever the width-based size is smaller.
            float headWide = Math.Max(AnnotationScale.Px(6f), w * Settings.ArrowHeadScale * 0.55f);
            // This vector is multiplied directly by headLength and headWide, so its length sets
            // the head's actual size.
            PointF tangent = arr.GetBezierTangent(1f);
            PointF tip = new PointF((float)arr.End.X, (float)arr.End.Y);
            // The body stops at baseC, which is one head length back from the tip, so the thick
            // round-capped stroke ends under the head and not past its point.
            PointF baseC = new PointF(tip.X - tangent.X * headLength,
                                      tip.Y - tangent.Y * headLength);
            // (-tangent.Y, tangent.X) is the tangent turned 90 degrees, and wingR uses the
            // opposite side. Example: tip (100,50), tangent (1,0), headLength 12, headWide 6 gives
            // baseC (88,50), wingL (88,56) and wingR (88,44).
            PointF wingL = new PointF(baseC.X + (-tangent.Y) * headWide,
                                      baseC.Y + tangent.X * headWide);
            PointF wingR = new PointF(baseC.X - (-tangent.Y) * headWide,
                                      baseC.Y - tangent.X * headWide);
            PointF[] head = new PointF[] { tip, wingL, wingR };

            // Saved so it can be restored after the handles are drawn.
            SmoothingMode smMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Shadow first; the body stops at baseC.
            if (Settings.ShadowAlpha > 0)
            {
                // Shift adds d to both X and Y, so a positive offset moves the shadow down and to
                // the right.
                float d = AnnotationScale.Px((float)Settings.ShadowOffset);
                using (Pen sp = new Pen(Color.FromArgb(Settings.ShadowAlpha, 0, 0, 0), w))
                {
                    sp.StartCap = LineCap.Round;
                    sp.EndCap = LineCap.Round;
                    // Bezier-curved body, drawn with its control points.
                    g.DrawBezier(sp, Shift(arr.Start, d), Shift(arr.Control1, d), Shift(arr.Control2, d), Shift(baseC, d));
                }
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(Settings.ShadowAlpha, 0, 0, 0)))
                    g.FillPolygon(sb, new PointF[] { Shift(tip, d), Shift(wingL, d), Shift(wingR, d) });
            }

            // Outline for body and head.
            if (Settings.ArrowOutline && Settings.ArrowOutlineWidth > 0f)
            {
                // The outline contrasts with the arrow's own color.
                Color oc = ContrastTo(arr.Color);
                // The outline pen is wider by the outline width on each side, so once the body is
                // drawn over it a rim of Px(ArrowOutlineWidth) stays visible on both edges.
                float ow = w + AnnotationScale.Px(Settings.ArrowOutlineWidth) * 2f;
                using (Pen op = new Pen(oc, ow))
                {
                    op.StartCap = LineCap.Round; op.EndCap = LineCap.Round; op.LineJoin = LineJoin.Round;
                    g.DrawBezier(op, arr.Start, arr.Control1, arr.Control2, baseC);
                }
                // This stroke is centred on the head's edge and the fill does not cover it, so
                // half its width shows outside the head.
                using (Pen ohp = new Pen(oc, AnnotationScale.Px(Settings.ArrowOutlineWidth) * 2f))
                {
                    ohp.LineJoin = LineJoin.Round;
                    g.DrawPolygon(ohp, head);
                }
            }

            // The actual body: Bezier from Start through both control points to baseC.
            using (Pen pen = new Pen(arr.Color, w))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // Drawn after the outline so that it covers the outline's centre.
                g.DrawBezier(pen, arr.Start, arr.Control1, arr.Control2, baseC);
            }
            using (SolidBrush brush = new SolidBrush(arr.Color))
                g.FillPolygon(brush, head);

            // Handles come last so they lie above the arrow.
            if (withHandles) DrawHandles(g, arr, scale);

            g.SmoothingMode = smMode;
        }

        // Endpoints: small squares. Control points: small circles (distinct shape=distinct handle).
        private static void DrawHandles(Graphics g, ArrowAnnotation arr, float scale)
        {
            // A scale of 0.01 or less is treated as 1.
            float s = scale > 0.01f ? scale : 1f;
            // Dividing by the view scale keeps handles the same size on screen: at scale 2, ds is
            // 2.25 image pixels, which gives a 9-pixel square on screen.
            float ds = 4.5f / s;
            float cs = 4.5f / s;
            float lw = 1.2f / s;

            // A wider dark solid line sits under a light dotted one, so the guides show on both
            // light and dark backgrounds; Control1 is linked to Start and Control2 to End.
            using (Pen guide = new Pen(Color.FromArgb(90, 10, 12, 16), lw * 1.6f))
            using (Pen guideLight = new Pen(Color.FromArgb(150, 255, 255, 255), lw))
            {
                guideLight.DashStyle = DashStyle.Dot;
                g.DrawLine(guide, arr.Start, arr.Control1);
                g.DrawLine(guide, arr.End, arr.Control2);
                g.DrawLine(guideLight, arr.Start, arr.Control1);
                g.DrawLine(guideLight, arr.End, arr.Control2);
            }

            using (SolidBrush fill = new SolidBrush(Color.FromArgb(250, 255, 255, 255)))
            using (Pen stroke = new Pen(Color.FromArgb(235, 18, 20, 24), lw * 1.3f))
            {
                // Endpoints get squares.
                foreach (PointF ep in new PointF[] { arr.Start, arr.End })
                {
                    RectangleF r = new RectangleF(ep.X - ds, ep.Y - ds, ds * 2f, ds * 2f);
                    g.FillRectangle(fill, r);
                    g.DrawRectangle(stroke, r.X, r.Y, r.Width, r.Height);
                }
                // Control points get circles.
                foreach (PointF cp in new PointF[] { arr.Control1, arr.Control2 })
                {
                    RectangleF r = new RectangleF(cp.X - cs, cp.Y - cs, cs * 2f, cs * 2f);
                    g.FillEllipse(fill, r);
                    g.DrawEllipse(stroke, r);
                }
            }
        }

        public static Color ContrastTo(Color c)
        {
            // With automatic mode off, the fixed OutlineColor is returned whatever the input color
            // is.
            if (!Settings.OutlineAuto) return Settings.OutlineColor;
            // These are the Rec. 601 luma weights, giving 0 to 1. Pure red gives 0.299, below
            // 0.55, so it gets a white outline, while yellow gives 0.886 and gets a near-black
            // one. The input's alpha is ignored.
            double lum = (c.R * 0.299 + c.G * 0.587 + c.B * 0.114) / 255.0;
            int a = Settings.ArrowOutlineAlpha;
            return lum < 0.55 ? Color.FromArgb(a, 255, 255, 255) : Color.FromArgb(a, 18, 20, 24);
        }

        public static void DrawTextOutline(Graphics g, string text, Font font, Color color, PointF at)
        {
            if (!Settings.ArrowOutline || string.IsNullOrEmpty(text) || font == null) return;
            // The offset is at least 1 pixel, so even a zero outline width leaves a visible ring.
            float off = Math.Max(1f, AnnotationScale.Px(Settings.ArrowOutlineWidth));
            using (SolidBrush ob = new SolidBrush(ContrastTo(color)))
            {
                // Eight copies are drawn at 45-degree steps on a circle of radius off around the
                // text position. Only the outline is drawn here, not the text itself.
                for (int i = 0; i < 8; i++)
                {
                    double ang = Math.PI * i / 4.0;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.DrawString(text, font, ob,
                        at.X + (float)(Math.Cos(ang) * off),
                        at.Y + (float)(Math.Sin(ang) * off));
                }
            }
        }

        public static void DrawHighlightBorder(Graphics g, Rectangle r)
        {
            float bw = AnnotationScale.Px(Settings.HighlightBorderWidth);
            // The shadow is offset 2 pixels down and right and is 2 pixels wider than the border.
            // The contrast outline and then the border are drawn over it.
            using (Pen shadow = new Pen(Color.FromArgb(60, 0, 0, 0), bw + 2f))
                g.DrawRectangle(shadow, new Rectangle(r.X + 2, r.Y + 2, r.Width, r.Height));
            // The highlight border also gets the outline edge in its contrast color.
            if (Settings.ArrowOutline && Settings.ArrowOutlineWidth > 0f)
                using (Pen op = new Pen(ContrastTo(Settings.HighlightBorderColor),
                                        bw + AnnotationScale.Px(Settings.ArrowOutlineWidth) * 2f))
                    g.DrawRectangle(op, r);
            using (Pen p = new Pen(Settings.HighlightBorderColor, bw))
                g.DrawRectangle(p, r);
        }

        private static PointF Shift(PointF p, float d) { return new PointF(p.X + d, p.Y + d); }
        private static PointF Shift(Point p, float d) { return new PointF(p.X + d, p.Y + d); }
    }

    /// <summary>
    /// Paints a round number marker centred on its location. Size, colors, font and borders all
    /// come from Settings.
    /// </summary>
    public static class MarkerPainter
    {
        public static void Draw(Graphics g, NumberMarker marker)
        {
            if (g == null || marker == null) return;
            int size = AnnotationScale.Px(Settings.MarkerSize);
            // Markers are at least 8 pixels across. With an odd size, integer halving puts the
            // extra pixel on the right and bottom side.
            if (size < 8) size = 8;
            Rectangle rect = new Rectangle(
                marker.Location.X - size / 2,
                marker.Location.Y - size / 2,
                size, size);

            SmoothingMode oldMode = g.SmoothingMode;
            System.Drawing.Text.TextRenderingHint oldText = g.TextRenderingHint;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            if (Settings.ShadowAlpha > 0)
            {
                // Color.FromArgb rejects alpha values above 255, so the value is capped here.
                int sa = Math.Min(255, Settings.ShadowAlpha);
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(sa, 0, 0, 0)))
                    g.FillEllipse(sb, rect.X + AnnotationScale.Px(Settings.ShadowOffset),
                                       rect.Y + AnnotationScale.Px(Settings.ShadowOffset), size, size);
            }

            // The outline is drawn before the fill, which covers the inner half of its doubled
            // width and leaves a ring of Px(MarkerOutlineWidth) outside.
            if (Settings.MarkerOutline && Settings.MarkerOutlineWidth > 0f)
            {
                using (Pen op = new Pen(ArrowPainter.ContrastTo(Settings.MarkerColor),
                                        AnnotationScale.Px(Settings.MarkerOutlineWidth) * 2f))
                    g.DrawEllipse(op, rect);
            }

            using (SolidBrush brush = new SolidBrush(Settings.MarkerColor))
                g.FillEllipse(brush, rect);

            if (Settings.MarkerBorderWidth > 0f)
            {
                using (Pen p = new Pen(Settings.MarkerBorderColor,
                                       AnnotationScale.Px(Settings.MarkerBorderWidth)))
                    g.DrawEllipse(p, rect);
            }

            DrawNumber(g, marker.Number.ToString(), rect);

            g.SmoothingMode = oldMode;
            g.TextRenderingHint = oldText;
        }

        private static void DrawNumber(Graphics g, string text, Rectangle rect)
        {
            // Marker digits as filled paths, centred and fitted inside the circle.
            float emSize = rect.Height * Settings.MarkerTextScale;
            // The font size is at least 6 pixels.
            if (emSize < 6f) emSize = 6f;
            // Each extra digit shrinks the text by 13% of the base size, down to a floor of 35%.
            // "12" gets 0.87 and "123" gets 0.74, and six or more digits reach 0.35.
            if (text.Length > 1) emSize *= Math.Max(0.35f, 1f - 0.13f * (text.Length - 1));

            // The two named fonts are loaded through AppFonts.AccentDevicePx. Any other name is
            // created as a bold font sized in pixels.
            using (Font f = (string.Equals(Settings.MarkerFont, "Unbounded", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(Settings.MarkerFont, "Segoe UI", StringComparison.OrdinalIgnoreCase))
                            ? Helpers.AppFonts.AccentDevicePx(emSize, FontStyle.Bold)
                            : new Font(Settings.MarkerFont, emSize, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush brush = new SolidBrush(Settings.MarkerTextColor))
            using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
            using (GraphicsPath path = new GraphicsPath())
            {
                sf.FormatFlags |= StringFormatFlags.NoWrap;
                // The path is built from emSize directly, so only the font's family and style are
                // taken from f.
                path.AddString(text, f.FontFamily, (int)f.Style, emSize, PointF.Empty, sf);
                RectangleF b = path.GetBounds();
                // If the text has no visible outline, nothing is drawn, which also avoids dividing
                // by zero below.
                if (b.Width <= 0f || b.Height <= 0f) return;
                // The scale only shrinks the text, to fit within 78% of the circle's width and 76%
                // of its height. With a 30-pixel circle and a 30-pixel-wide path, the scale is
                // 23.4 / 30 = 0.78.
                float scale = Math.Min(1f, Math.Min(rect.Width * 0.78f / b.Width,
                                                    rect.Height * 0.76f / b.Height));
                using (Matrix m = new Matrix())
                {
                    // Matrix calls prepend by default, so the points are first moved to put the
                    // path's centre at the origin, then scaled, and then moved to the circle's
                    // centre.
                    m.Translate(rect.Left + rect.Width / 2f, rect.Top + rect.Height / 2f);
                    m.Scale(scale, scale);
                    m.Translate(-b.Left - b.Width / 2f, -b.Top - b.Height / 2f);
                    path.Transform(m);
                }
                g.FillPath(brush, path);
            }
        }
    }
}
