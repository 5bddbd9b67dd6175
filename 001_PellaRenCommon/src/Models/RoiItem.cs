/*
 * Plain mutable holder of a rectangle's X, Y, W and H values, all set by the constructor.
 */
namespace PellaRen.Common.Models
{
    public class RoiItem
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }

        public RoiItem(int x, int y, int w, int h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }
    }
}
