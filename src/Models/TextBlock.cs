/*
 * Models an editable text annotation: position, text, an owned font, colour, a drop shadow set by
 * offset and angle, plus 3D-perspective and outline settings. Wrap is a standalone word wrapper
 * that works from measured line widths. GetBounds and Contains give a rectangle for layout and
 * hit-testing, sized from the measured text plus the shadow offset.
 */
using System;
using System.Drawing;

using WindowCapture.Helpers;

namespace WindowCapture.Models
{
    public class TextBlock : IDisposable
    {
        public Point Location;
        public string Text = "";
        public string Typed = "";
        public Font TextFont;
        public Color TextColor;
        public Color ShadowColor;
        public int ShadowOffset;
        public float ShadowAngle;
        public bool IsEditing;
        // 3D-перспектива
        public float RotationX = 0;
        public float RotationY = 0;
        public int Depth3D = 20;
        public Color SideColor = Color.FromArgb(255, 40, 40, 45);
        // Outline/stroke around letters
        public bool HasOutline = false;
        public Color OutlineColor = Color.FromArgb(255, 30, 30, 35);
        public float OutlineWidth = 2f;

        // Перенос по ширине: по словам; слово, которое не влезает целиком, режется посимвольно. Переводы строк сохраняются.
        public static string Wrap(string text, Font font, float maxWidth)
        {
            // Null text returns "". A missing font or a non-positive width returns the text
            // unwrapped.
            if (string.IsNullOrEmpty(text) || font == null || maxWidth <= 0) return text ?? "";
            var sb = new System.Text.StringBuilder();
            // A 1×1 bitmap supplies a Graphics for MeasureString; both are disposed when wrapping
            // ends.
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            {
                Func<string, bool> fits = s => g.MeasureString(s, font).Width <= maxWidth;
                foreach (string para in text.Replace("\r\n", "\n").Split('\n'))
                {
                    if (sb.Length > 0) sb.Append('\n');
                    string cur = "";
                    foreach (string wd in para.Split(' '))
                    {
                        string tok = cur.Length == 0 ? wd : cur + " " + wd;
                        // Fills lines greedily: a word that would overflow the current line
                        // flushes that line and starts a new one. Example: if "aa bb" fits but "aa
                        // bb cc" does not, the result is "aa bb\ncc".
                        if (cur.Length > 0 && !fits(tok)) { sb.Append(cur).Append('\n'); cur = wd; }
                        else cur = tok;
                        // Splits an overlong word by shrinking the prefix until it fits. k stops
                        // at 1, so each pass emits at least one character, and a lone character is
                        // kept even if it is wider than maxWidth.
                        while (cur.Length > 1 && !fits(cur))
                        {
                            int k = cur.Length - 1;
                            while (k > 1 && !fits(cur.Substring(0, k))) k--;
                            sb.Append(cur.Substring(0, k)).Append('\n');
                            cur = cur.Substring(k);
                        }
                    }
                    sb.Append(cur);
                }
            }
            return sb.ToString();
        }

        public TextBlock(Point location)
        {
            Location = location;
            TextFont = new Font(
                Settings.TextBlockFont, 
                AnnotationScale.Px(Settings.TextBlockFontSize)
            );
            TextColor = Settings.TextBlockColor;
            ShadowColor = Settings.TextBlockShadowColor;
            ShadowOffset = AnnotationScale.Px(Settings.TextBlockShadowOffset);
            // The angle starts at π/4, which points down and to the right because screen y grows
            // downward.
            ShadowAngle = (float)(Math.PI / 4);
            IsEditing = true;
            Depth3D = 20;
            SideColor = Color.FromArgb(255, 40, 40, 45);
            HasOutline = false;
            OutlineColor = Color.FromArgb(255, 30, 30, 35);
            OutlineWidth = 2f;
        }
        
        /// <summary>
        /// Converts from polar to Cartesian: an offset of 4 at π/4 gives about (2.83, 2.83).
        /// </summary>
        public PointF GetShadowOffset()
        {
            return new PointF(
                (float)(ShadowOffset * Math.Cos(ShadowAngle)),
                (float)(ShadowOffset * Math.Sin(ShadowAngle))
            );
        }
        
        /// <summary>
        /// Empty text gets a 100×30 placeholder. Otherwise the measured size of Text as stored, not
        /// rewrapped, is widened by ShadowOffset on both axes to cover the shadow. The 3D depth and
        /// outline are not included.
        /// </summary>
        public Rectangle GetBounds(Graphics g)
        {
            if (string.IsNullOrEmpty(Text))
            {
                return new Rectangle(Location.X, Location.Y, 100, 30);
            }
            
            SizeF textSize = g.MeasureString(Text, TextFont);
            return new Rectangle(
                Location.X, 
                Location.Y, 
                (int)textSize.Width + ShadowOffset, 
                (int)textSize.Height + ShadowOffset
            );
        }
        
        public bool Contains(Point pt, Graphics g)
        {
            return GetBounds(g).Contains(pt);
        }
        
        /// <summary>
        /// Setting TextFont to null makes a repeated Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (TextFont != null)
            {
                TextFont.Dispose();
                TextFont = null;
            }
        }
    }
}
