/*
 * Models an arrow as a cubic Bezier curve from Start to End with two control points. New arrows,
 * and any call to UpdateControlPoints, place the controls at 30% and 70% along the straight
 * segment, so the curve stays a straight line until a caller moves Control1 or Control2.
 * GetBezierPoint and GetBezierTangent evaluate the curve for drawing. The Get*Rect methods give
 * square handles centered on the four points.
 */
using System;
using System.Drawing;

using WindowCapture.Helpers;

namespace WindowCapture.Models
{
    public class ArrowAnnotation
    {
        public Point Start;
        public Point End;
        public PointF Control1;
        public PointF Control2;
        public bool HasCurve;
        public Color Color;
        public float Width;
        
        /// <summary>
        /// Colour and width are read from Settings once, at creation. Example: Start (0,0) and End
        /// (100,50) give Control1 (30,15) and Control2 (70,35).
        /// </summary>
        public ArrowAnnotation(Point start, Point end)
        {
            Color = Settings.ArrowColor;
            Width = AnnotationScale.Px(Settings.ArrowWidth);
            Start = start;
            End = end;
            Control1 = new PointF(
                start.X + (end.X - start.X) * 0.3f,
                start.Y + (end.Y - start.Y) * 0.3f
            );
            Control2 = new PointF(
                start.X + (end.X - start.X) * 0.7f,
                start.Y + (end.Y - start.Y) * 0.7f
            );
            HasCurve = false;
        }
        
        /// <summary>
        /// Discards any bending by recomputing both controls from the current Start and End.
        /// </summary>
        public void UpdateControlPoints()
        {
            UpdateControlPointsForNewEndpoints();
        }
        
        public void UpdateControlPointsForNewEndpoints()
        {
            Control1 = new PointF(
                Start.X + (End.X - Start.X) * 0.3f,
                Start.Y + (End.Y - Start.Y) * 0.3f
            );
            Control2 = new PointF(
                Start.X + (End.X - Start.X) * 0.7f,
                Start.Y + (End.Y - Start.Y) * 0.7f
            );
        }
        
        /// <summary>
        /// Uses the cubic Bernstein form, so t = 0 yields Start and t = 1 yields End. With the
        /// straight default controls on (0,0)–(100,50), t = 0.5 yields (50,25).
        /// </summary>
        public PointF GetBezierPoint(float t)
        {
            float mt = 1 - t;
            float mt2 = mt * mt;
            float mt3 = mt2 * mt;
            float t2 = t * t;
            float t3 = t2 * t;
            
            return new PointF(
                mt3 * Start.X + 3 * mt2 * t * Control1.X + 3 * mt * t2 * Control2.X + t3 * End.X,
                mt3 * Start.Y + 3 * mt2 * t * Control1.Y + 3 * mt * t2 * Control2.Y + t3 * End.Y
            );
        }
        
        /// <summary>
        /// Returns the derivative of the curve at t, scaled to unit length. When the derivative is
        /// no longer than 0.001, as when all four points coincide, it is returned unnormalized and
        /// near zero.
        /// </summary>
        public PointF GetBezierTangent(float t)
        {
            float mt = 1 - t;
            float dx = 3 * mt * mt * (Control1.X - Start.X) + 
                      6 * mt * t * (Control2.X - Control1.X) + 
                      3 * t * t * (End.X - Control2.X);
            float dy = 3 * mt * mt * (Control1.Y - Start.Y) + 
                      6 * mt * t * (Control2.Y - Control1.Y) + 
                      3 * t * t * (End.Y - Control2.Y);
            
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len > 0.001f)
            {
                dx /= len;
                dy /= len;
            }
            
            return new PointF(dx, dy);
        }
        
        /// <summary>
        /// Integer halving centers odd sizes exactly; size 8 spans X−4 to X+3.
        /// </summary>
        public Rectangle GetStartRect(int size)
        {
            return new Rectangle(Start.X - size / 2, Start.Y - size / 2, size, size);
        }
        
        public Rectangle GetEndRect(int size)
        {
            return new Rectangle(End.X - size / 2, End.Y - size / 2, size, size);
        }
        
        /// <summary>
        /// Control coordinates are truncated toward zero before the offset is applied.
        /// </summary>
        public Rectangle GetControl1Rect(int size)
        {
            return new Rectangle((int)Control1.X - size / 2, (int)Control1.Y - size / 2, size, size);
        }
        
        public Rectangle GetControl2Rect(int size)
        {
            return new Rectangle((int)Control2.X - size / 2, (int)Control2.Y - size / 2, size, size);
        }
    }
}
