
/*
 * Holds a mutable 2D point whose X and Y default to zero.
 */
namespace PellaRen.Common.Models
{
    public class GraphPoint
    {
        public double X { get; set; }
        public double Y { get; set; }

        public GraphPoint() { }

        public GraphPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
