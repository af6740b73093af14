/*
 * Pairs a marker's position with the number it shows, both as public fields.
 */
using System.Drawing;

namespace WindowCapture.Models
{
    public class NumberMarker
    {
        public Point Location;
        public int Number;
        
        public NumberMarker(Point location, int number)
        {
            Location = location;
            Number = number;
        }
    }
}
