/*
 * Models a speech-bubble comment: the measured text plus Padding sets a rectangle at Location, and
 * a tail runs out to TailPoint. GetBubblePath rebuilds the outline on every call from
 * GetBubbleRect, GetTailAttachPoint and one of three shape builders chosen by Shape. It therefore
 * needs a Graphics for text measurement, and it returns a new path that the caller disposes.
 * Contains hit-tests against that path, and CycleShape rotates through the shapes. The bubble owns
 * TextFont, which Dispose releases.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using WindowCapture.Helpers;

namespace WindowCapture.Models
{
    public class CommentBubble : IDisposable
    {
        public Point Location;
        public Point TailPoint;
        public string Text = "";
        public Font TextFont;
        public Color FillColor;
        public Color BorderColor;
        public Color TextColor;
        /// <summary>
        /// Padding is added on each side of the text, so the bubble is the text size plus 2·Padding
        /// on each axis.
        /// </summary>
        public int Padding = 10;
        /// <summary>
        /// Corners are drawn as arcs in a 2·r by 2·r box, which is 16×16 at the default radius.
        /// </summary>
        public int CornerRadius = 8;
        public int BorderWidth;
        /// <summary>
        /// TailWidth does two jobs. It is the minimum distance of the attach point from the ends of
        /// a side, and it is the width of the tail's base. The base is halved with integer
        /// division, so 15 gives a 14-pixel base.
        /// </summary>
        public int TailWidth = 15;
        public int TailHeight = 12;
        public bool IsEditing;
        public BubbleShape Shape = BubbleShape.RoundedRect;
        
        /// <summary>
        /// The default TailPoint is 20 right of and 60 below Location. That is below an empty
        /// bubble's 40-pixel height, so the tail starts out pointing down. New bubbles begin in
        /// editing mode.
        /// </summary>
        public CommentBubble(Point location)
        {
            Location = location;
            TailPoint = new Point(location.X + 20, location.Y + 60);
            TextFont = new Font(
                Settings.BubbleFont, 
                AnnotationScale.Px(Settings.BubbleFontSize)
            );
            FillColor = Settings.BubbleFillColor;
            BorderColor = Settings.BubbleBorderColor;
            TextColor = Color.Black;
            BorderWidth = AnnotationScale.Px(Settings.BubbleBorderWidth);
            IsEditing = true;
        }
        
        /// <summary>
        /// Location is the top-left corner, and the tail is not included in the rectangle. Empty
        /// text uses an 80×20 placeholder, so an empty bubble is 100×40 at the default padding.
        /// Measured sizes are truncated to whole pixels.
        /// </summary>
        public Rectangle GetBubbleRect(Graphics g)
        {
            SizeF textSize;
            if (string.IsNullOrEmpty(Text))
            {
                textSize = new SizeF(80, 20);
            }
            else
            {
                textSize = g.MeasureString(Text, TextFont);
            }
            
            int width = (int)textSize.Width + Padding * 2;
            int height = (int)textSize.Height + Padding * 2;
            
            return new Rectangle(Location.X, Location.Y, width, height);
        }
        
        /// <summary>
        /// Cycles RoundedRect → Oval → Rectangle → RoundedRect; any other value is left unchanged.
        /// </summary>
        public void CycleShape()
        {
            switch (Shape)
            {
                case BubbleShape.RoundedRect:
                    Shape = BubbleShape.Oval;
                    break;
                case BubbleShape.Oval:
                    Shape = BubbleShape.Rectangle;
                    break;
                case BubbleShape.Rectangle:
                    Shape = BubbleShape.RoundedRect;
                    break;
            }
        }
        
        /// <summary>
        /// The default branch makes RoundedRect the fallback for any shape value not listed.
        /// </summary>
        public GraphicsPath GetBubblePath(Graphics g)
        {
            Rectangle rect = GetBubbleRect(g);
            var path = new GraphicsPath();
            
            Point tailAttach = GetTailAttachPoint(rect);
            
            switch (Shape)
            {
                case BubbleShape.Oval:
                    DrawOvalWithTail(path, rect, tailAttach);
                    break;
                case BubbleShape.Rectangle:
                    DrawRectWithTail(path, rect, tailAttach);
                    break;
                default:
                    DrawRoundedRectWithTail(path, rect, tailAttach);
                    break;
            }
            
            return path;
        }
        
        /// <summary>
        /// Picks the side that faces TailPoint by comparing the horizontal and vertical distance
        /// from the rect center; ties go to top or bottom. It then clamps the position along that
        /// side to stay TailWidth away from the side's ends. Example: for rect (0,0,100,40) and
        /// TailPoint (20,60), dx = −30 and dy = 40, so the bottom side is chosen. Then x = max(15,
        /// min(85, 20)) = 20, giving (20,40).
        /// </summary>
        private Point GetTailAttachPoint(Rectangle rect)
        {
            int centerX = rect.X + rect.Width / 2;
            int centerY = rect.Y + rect.Height / 2;
            
            int x = Math.Max(rect.X + TailWidth, Math.Min(rect.Right - TailWidth, TailPoint.X));
            int y = rect.Bottom;
            
            float dx = TailPoint.X - centerX;
            float dy = TailPoint.Y - centerY;
            
            if (Math.Abs(dx) > Math.Abs(dy))
            {
                if (dx < 0)
                {
                    x = rect.X;
                    y = Math.Max(rect.Y + TailWidth, Math.Min(rect.Bottom - TailWidth, TailPoint.Y));
                }
                else
                {
                    x = rect.Right;
                    y = Math.Max(rect.Y + TailWidth, Math.Min(rect.Bottom - TailWidth, TailPoint.Y));
                }
            }
            else
            {
                if (dy < 0)
                {
                    y = rect.Y;
                    x = Math.Max(rect.X + TailWidth, Math.Min(rect.Right - TailWidth, TailPoint.X));
                }
                else
                {
                    y = rect.Bottom;
                    x = Math.Max(rect.X + TailWidth, Math.Min(rect.Right - TailWidth, TailPoint.X));
                }
            }
            
            return new Point(x, y);
        }
        
        /// <summary>
        /// Traces the outline clockwise from the top-left arc. Consecutive arcs in one figure are
        /// joined by straight edges automatically, so only the side holding the tail needs explicit
        /// lines. On that side it inserts a notch: from attach − TailWidth/2 out to TailPoint and
        /// back to attach + TailWidth/2.
        /// </summary>
        private void DrawRoundedRectWithTail(GraphicsPath path, Rectangle rect, Point tailAttach)
        {
            int r = CornerRadius;
            // These exact equality tests work because GetTailAttachPoint sets the chosen
            // coordinate to an edge value exactly.
            bool tailOnBottom = tailAttach.Y == rect.Bottom;
            bool tailOnTop = tailAttach.Y == rect.Y;
            bool tailOnLeft = tailAttach.X == rect.X;
            bool tailOnRight = tailAttach.X == rect.Right;
            
            path.AddArc(rect.X, rect.Y, r * 2, r * 2, 180, 90);
            
            if (tailOnTop)
            {
                path.AddLine(rect.X + r, rect.Y, tailAttach.X - TailWidth/2, rect.Y);
                path.AddLine(tailAttach.X - TailWidth/2, rect.Y, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, tailAttach.X + TailWidth/2, rect.Y);
                path.AddLine(tailAttach.X + TailWidth/2, rect.Y, rect.Right - r, rect.Y);
            }
            
            path.AddArc(rect.Right - r * 2, rect.Y, r * 2, r * 2, 270, 90);
            
            if (tailOnRight)
            {
                path.AddLine(rect.Right, rect.Y + r, rect.Right, tailAttach.Y - TailWidth/2);
                path.AddLine(rect.Right, tailAttach.Y - TailWidth/2, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, rect.Right, tailAttach.Y + TailWidth/2);
                path.AddLine(rect.Right, tailAttach.Y + TailWidth/2, rect.Right, rect.Bottom - r);
            }
            
            path.AddArc(rect.Right - r * 2, rect.Bottom - r * 2, r * 2, r * 2, 0, 90);
            
            if (tailOnBottom)
            {
                path.AddLine(rect.Right - r, rect.Bottom, tailAttach.X + TailWidth/2, rect.Bottom);
                path.AddLine(tailAttach.X + TailWidth/2, rect.Bottom, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, tailAttach.X - TailWidth/2, rect.Bottom);
                path.AddLine(tailAttach.X - TailWidth/2, rect.Bottom, rect.X + r, rect.Bottom);
            }
            
            path.AddArc(rect.X, rect.Bottom - r * 2, r * 2, r * 2, 90, 90);
            
            if (tailOnLeft)
            {
                path.AddLine(rect.X, rect.Bottom - r, rect.X, tailAttach.Y + TailWidth/2);
                path.AddLine(rect.X, tailAttach.Y + TailWidth/2, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, rect.X, tailAttach.Y - TailWidth/2);
                path.AddLine(rect.X, tailAttach.Y - TailWidth/2, rect.X, rect.Y + r);
            }
            
            path.CloseFigure();
        }
        
        /// <summary>
        /// The ellipse and the tail are added as two separate figures. The triangle's apex is
        /// TailPoint, and its two base points lie on the ellipse at parametric angles 0.3 rad
        /// either side of the direction to TailPoint.
        /// </summary>
        private void DrawOvalWithTail(GraphicsPath path, Rectangle rect, Point tailAttach)
        {
            path.AddEllipse(rect);
            
            float centerX = rect.X + rect.Width / 2f;
            float centerY = rect.Y + rect.Height / 2f;
            
            // Gives the direction from the center in radians. Screen y grows downward, so a
            // TailPoint below the center yields a positive angle.
            float angle = (float)Math.Atan2(TailPoint.Y - centerY, TailPoint.X - centerX);
            
            float a = rect.Width / 2f;
            float b = rect.Height / 2f;
            
            float baseX1 = centerX + a * (float)Math.Cos(angle - 0.3f);
            float baseY1 = centerY + b * (float)Math.Sin(angle - 0.3f);
            float baseX2 = centerX + a * (float)Math.Cos(angle + 0.3f);
            float baseY2 = centerY + b * (float)Math.Sin(angle + 0.3f);
            
            path.AddPolygon(new PointF[] 
            { 
                new PointF(baseX1, baseY1), 
                new PointF(TailPoint.X, TailPoint.Y), 
                new PointF(baseX2, baseY2) 
            });
        }
        
        /// <summary>
        /// Follows the same clockwise order as the rounded version but with square corners. Every
        /// side is drawn explicitly, so each side gets either a notch or a straight edge.
        /// </summary>
        private void DrawRectWithTail(GraphicsPath path, Rectangle rect, Point tailAttach)
        {
            bool tailOnBottom = tailAttach.Y == rect.Bottom;
            bool tailOnTop = tailAttach.Y == rect.Y;
            bool tailOnLeft = tailAttach.X == rect.X;
            bool tailOnRight = tailAttach.X == rect.Right;
            
            // The top edge is added plainly first. When the tail is on top, Reset discards it and
            // the notched top replaces it.
            path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
            
            if (tailOnTop)
            {
                path.Reset();
                path.AddLine(rect.X, rect.Y, tailAttach.X - TailWidth/2, rect.Y);
                path.AddLine(tailAttach.X - TailWidth/2, rect.Y, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, tailAttach.X + TailWidth/2, rect.Y);
                path.AddLine(tailAttach.X + TailWidth/2, rect.Y, rect.Right, rect.Y);
            }
            
            if (tailOnRight)
            {
                path.AddLine(rect.Right, rect.Y, rect.Right, tailAttach.Y - TailWidth/2);
                path.AddLine(rect.Right, tailAttach.Y - TailWidth/2, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, rect.Right, tailAttach.Y + TailWidth/2);
                path.AddLine(rect.Right, tailAttach.Y + TailWidth/2, rect.Right, rect.Bottom);
            }
            else
            {
                path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom);
            }
            
            if (tailOnBottom)
            {
                path.AddLine(rect.Right, rect.Bottom, tailAttach.X + TailWidth/2, rect.Bottom);
                path.AddLine(tailAttach.X + TailWidth/2, rect.Bottom, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, tailAttach.X - TailWidth/2, rect.Bottom);
                path.AddLine(tailAttach.X - TailWidth/2, rect.Bottom, rect.X, rect.Bottom);
            }
            else
            {
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
            }
            
            if (tailOnLeft)
            {
                path.AddLine(rect.X, rect.Bottom, rect.X, tailAttach.Y + TailWidth/2);
                path.AddLine(rect.X, tailAttach.Y + TailWidth/2, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, rect.X, tailAttach.Y - TailWidth/2);
                path.AddLine(rect.X, tailAttach.Y - TailWidth/2, rect.X, rect.Y);
            }
            else
            {
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
            }
            
            path.CloseFigure();
        }
        
        /// <summary>
        /// Builds and disposes a fresh path on each call, so the hit test always reflects the
        /// current text, shape and tail.
        /// </summary>
        public bool Contains(Point pt, Graphics g)
        {
            using (var path = GetBubblePath(g))
            {
                return path.IsVisible(pt);
            }
        }
        
        /// <summary>
        /// Returns a fixed 8-pixel handle centered on TailPoint.
        /// </summary>
        public Rectangle GetTailHandleRect()
        {
            int size = 8;
            return new Rectangle(TailPoint.X - size/2, TailPoint.Y - size/2, size, size);
        }
        
        /// <summary>
        /// Insetting by Padding leaves the measured text size (or the 80×20 placeholder), offset
        /// from Location by Padding.
        /// </summary>
        public Rectangle GetTextBounds(Graphics g)
        {
            Rectangle bubble = GetBubbleRect(g);
            return new Rectangle(
                bubble.X + Padding,
                bubble.Y + Padding,
                bubble.Width - Padding * 2,
                bubble.Height - Padding * 2
            );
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
