// Stand-in for the WriteableBitmapEx library (outside library, not served): BitmapFactory.New and
// the shape drawing the overlays call. Shapes are filled pixel by pixel into the bitmap's pixels;
// lines are drawn with their thickness but without anti-aliasing.
using System;
using System.Windows.Media.Imaging;

namespace System.Windows.Media.Imaging
{
    public static class BitmapFactory
    {
        public static WriteableBitmap New(int pixelWidth, int pixelHeight)
        {
            return new WriteableBitmap(Math.Max(1, pixelWidth), Math.Max(1, pixelHeight), 96, 96, PixelFormats.Pbgra32, null);
        }
    }
}

namespace System.Windows.Media
{
    public static class WriteableBitmapExtensions
    {
        public static void Clear(this WriteableBitmap bmp)
        {
            bmp.FillRectangle(0, 0, bmp.PixelWidth, bmp.PixelHeight, Colors.Transparent);
        }

        public static void FillRectangle(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            Fill(bmp, x1, y1, x2, y2, color, (x, y) => true);
        }

        public static void DrawRectangle(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            Fill(bmp, x1, y1, x2 + 1, y2 + 1, color, (x, y) => x == x1 || x == x2 || y == y1 || y == y2);
        }

        public static void FillEllipse(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            double cx = (x1 + x2) / 2.0, cy = (y1 + y2) / 2.0, rx = Math.Max(0.5, (x2 - x1) / 2.0), ry = Math.Max(0.5, (y2 - y1) / 2.0);
            Fill(bmp, x1, y1, x2 + 1, y2 + 1, color, (x, y) => Math.Pow((x - cx) / rx, 2) + Math.Pow((y - cy) / ry, 2) <= 1);
        }

        public static void FillEllipseCentered(this WriteableBitmap bmp, int xc, int yc, int xr, int yr, Color color)
        {
            bmp.FillEllipse(xc - xr, yc - yr, xc + xr, yc + yr, color);
        }

        public static void DrawLineAa(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color, int strokeThickness)
        {
            double half = Math.Max(0.5, strokeThickness / 2.0), dx = x2 - x1, dy = y2 - y1, lengthSq = dx * dx + dy * dy;
            int pad = (int)Math.Ceiling(half);
            Fill(bmp, Math.Min(x1, x2) - pad, Math.Min(y1, y2) - pad, Math.Max(x1, x2) + pad + 1, Math.Max(y1, y2) + pad + 1, color, (x, y) =>
            {
                double t = lengthSq == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - x1) * dx + (y - y1) * dy) / lengthSq));
                double px = x1 + t * dx - x, py = y1 + t * dy - y;
                return px * px + py * py <= half * half;
            });
        }

        // Writes the color into every pixel of [x1, x2) x [y1, y2), clipped to the bitmap, for which inside is true.
        private static void Fill(WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color, Func<int, int, bool> inside)
        {
            int left = Math.Max(0, Math.Min(x1, x2)), top = Math.Max(0, Math.Min(y1, y2));
            int right = Math.Min(bmp.PixelWidth, Math.Max(x1, x2)), bottom = Math.Min(bmp.PixelHeight, Math.Max(y1, y2));
            if (right <= left || bottom <= top)
                return;
            var rect = new Int32Rect(left, top, right - left, bottom - top);
            int[] pixels = new int[rect.Width * rect.Height];
            bmp.CopyPixels(rect, pixels, rect.Width * 4, 0);
            int argb = (color.A << 24) | (color.R * color.A / 255 << 16) | (color.G * color.A / 255 << 8) | (color.B * color.A / 255);
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                    if (inside(x, y))
                        pixels[(y - top) * rect.Width + (x - left)] = argb;
            bmp.WritePixels(rect, pixels, rect.Width * 4, 0);
        }
    }
}
