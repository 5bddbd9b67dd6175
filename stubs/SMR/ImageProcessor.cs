// Stand-in for the SMR vision library's dot-target image processing (SMR.CV, outside library,
// not available). The plain part is done for real on the 8-bit frame: the search region is
// thresholded (the set threshold, else one midway between the dots last found and the region's
// mean), bright blobs are labelled and their centroids taken, blobs outside the dot scales or in
// forbidden regions are dropped, the Targets that form the tracker are kept (of the groups of
// each dot with its nearest, larger dots first, the first on the nominal grid, else the most
// compact; for one target the largest dot), and they are put in grid order (FoundMatrix, read as
// a copy of the last grid) when the nominal grid fits them through their four corners. The dot
// scale is the dots' mean diameter over DotDiameter; the blob (cluster) scale is the perimeter of
// the kept dots' convex hull over the nominal grid's (NominalSize dots NominalDotDistance apart),
// the image's size of the tracker's layout, and one dot is its own blob (its dot scale). Each is
// held to its Min/Max (a Max of 0 sets no bound). The found (and confirmed) region is the union
// of the kept blobs' pixel bounding boxes; the next search region is that box widened by
// DotDiameter plus RegionOfInterestTolerance. The original's ellipse fitting and sub-pixel
// refinement are not rebuilt. The enums below are only named by the project, as known types.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace SMR.CV
{
    /// <summary>
    /// ThresholdSearchMode is 0 when found with the set threshold (or the automatic one when none
    /// is set), Doublethreshold when found only with the automatic one, and 4 when not found.
    /// </summary>
    public static class ThreasholdSearchMode
    {
        public const int Doublethreshold = 1;
    }

    public enum BitDepth
    {
    }

    public enum ContourApproximation
    {
    }

    public enum ContourHierarchy
    {
    }

    public enum SphereApproxMethod
    {
    }

    public enum ThresholdMode
    {
    }

    /// <summary>
    /// Written in name order, but Threshold is the 14th element (index 13), where the image import
    /// reads it: the members that sort after it by name come after it.
    /// </summary>
    [DataContract]
    public class ImageProcessorSettings
    {
        [DataMember] public Rectangle ImageSize { get; set; }
        [DataMember(Order = 2)] public int ROIOffset { get; set; }
        [DataMember(Order = 1)] public int Threshold { get; set; }
        [DataMember(Order = 2)] public int ThresholdSearchMode { get; set; } = 4;
        [DataMember(Order = 2)] public int ThresholdAttempts { get; set; }
        [DataMember(Order = 2)] public int RegionOfInterestTolerance { get; set; }
        [DataMember(Order = 2)] public int Targets { get; set; }
        [DataMember] public double DotDiameter { get; set; }
        [DataMember] public double NominalDotDistance { get; set; }
        [DataMember] public Size NominalSize { get; set; }
        [DataMember] public double NominalRatio { get; set; }
        [DataMember] public double NominalContour { get; set; }
        [DataMember(Order = 2)] public bool Uses1Nominal { get; set; }
        [DataMember] public bool IsCalibration { get; set; }
        [DataMember(Order = 2)] public double ScaleDotMin { get; set; }
        [DataMember(Order = 2)] public double ScaleDotMax { get; set; }
        [DataMember(Order = 2)] public double ScaleBlobMin { get; set; }
        [DataMember(Order = 2)] public double ScaleBlobMax { get; set; }
        [DataMember] public bool FixThreshold { get; set; }
        [DataMember] public bool FixRoi { get; set; }
        [DataMember] public bool FixExposure { get; set; }
        [DataMember] public double CurrentRelevantRegionGrayscale { get; set; }
        [DataMember] public double PreviousRelevantRegionGrayscale { get; set; }

        /// <summary>
        /// FoundMatrix[row][column] is 1 where a dot of the nominal grid was found; empty when the
        /// dots could not be put on the grid. Each read hands out a copy of the last grid, so a
        /// caller that clears the list it got clears only its copy.
        /// </summary>
        [DataMember] public List<List<int>> FoundMatrix { get => _foundMatrix.Select(row => row.ToList()).ToList(); set => _foundMatrix = value; }

        private List<List<int>> _foundMatrix = new List<List<int>>();
    }

    public class ImageProcessor : IDisposable
    {
        private List<Point2D> _thresholdPoints = new List<Point2D>();

        public ImageProcessorSettings Settings { get; set; } = new ImageProcessorSettings();

        public double LastScaleBlob { get; private set; } = double.NaN;

        public double LastScaleDot { get; private set; } = double.NaN;

        /// <summary>
        /// Fills targets and corners (the lists are expected empty), the dots' average and the
        /// regions. Not found, the search goes back to the whole image unless FixRoi is set.
        /// </summary>
        public bool FindTargets(IntPtr scan0, ref List<Point2D> targets, ref List<Point2D> corners, ref Rectangle searchRegion, ref Rectangle foundRegion,
            ref Rectangle confirmedRegion, ref List<Rectangle> forbidden, ref Point2D average, int forbiddenCount, bool importing, bool predicted)
        {
            var s = Settings;
            var image = new Rectangle(Point.Empty, s.ImageSize.Size);
            var region = Rectangle.Intersect(searchRegion.IsEmpty ? image : searchRegion, image);
            List<Point2D> found = null;
            double scale = double.NaN, blobScale = double.NaN;
            var box = Rectangle.Empty;
            int mode = 0;
            if (scan0 != IntPtr.Zero && !region.IsEmpty)
            {
                byte[] gray = Read(scan0, s, region);
                s.PreviousRelevantRegionGrayscale = s.CurrentRelevantRegionGrayscale;
                s.CurrentRelevantRegionGrayscale = gray.Average(b => (double)b);
                var skip = forbidden.Take(forbiddenCount).ToList();
                found = s.Threshold > 0 ? Find(gray, region, s.Threshold, s, skip, out scale, out blobScale, out box) : null;
                if (found == null && !s.FixThreshold)
                {
                    var saved = _thresholdPoints.Where(p => region.Contains((int)p.X, (int)p.Y)).ToList();
                    double bright = saved.Count > 0 ? saved.Average(p => (double)gray[((int)p.Y - region.Y) * region.Width + (int)p.X - region.X]) : gray.Max();
                    found = Find(gray, region, (int)((bright + s.CurrentRelevantRegionGrayscale) / 2), s, skip, out scale, out blobScale, out box);
                    mode = s.Threshold > 0 ? ThreasholdSearchMode.Doublethreshold : 0;
                }
            }
            if (found == null)
            {
                s.ThresholdSearchMode = 4;
                s.ThresholdAttempts++;
                if (!s.FixRoi)
                {
                    searchRegion = foundRegion = image;
                }
                return false;
            }
            s.ThresholdSearchMode = mode;
            s.ThresholdAttempts = 0;
            _thresholdPoints = found;
            LastScaleDot = scale;
            LastScaleBlob = blobScale;
            targets.AddRange(found);
            corners.AddRange(Corners(found));
            average = new Point2D(found.Average(p => p.X), found.Average(p => p.Y));
            foundRegion = Rectangle.Intersect(box, image);
            if (mode == 0)
            {
                confirmedRegion = foundRegion;
            }
            if (!s.FixRoi)
            {
                int margin = (int)Math.Ceiling(s.DotDiameter) + s.RegionOfInterestTolerance;
                box.Inflate(margin, margin);
                searchRegion = Rectangle.Intersect(box, image);
            }
            return true;
        }

        public void ResetSavedThreasholdPoints()
        {
            _thresholdPoints = new List<Point2D>();
        }

        public void Dispose()
        {
            ResetSavedThreasholdPoints();
        }

        /// <summary>
        /// Rows are ImageSize.Width bytes, each preceded by ROIOffset bytes.
        /// </summary>
        internal static byte[] Read(IntPtr scan0, ImageProcessorSettings s, Rectangle region)
        {
            var gray = new byte[region.Width * region.Height];
            for (int y = 0; y < region.Height; y++)
            {
                Marshal.Copy(scan0 + s.ROIOffset + (region.Y + y) * (s.ImageSize.Width + s.ROIOffset) + region.X, gray, y * region.Width, region.Width);
            }
            return gray;
        }

        /// <summary>
        /// The centroids of the Targets blobs brighter than threshold that form the tracker, or
        /// null if there are fewer or their cluster is outside the blob scales; scale is their
        /// mean diameter over DotDiameter, blobScale the cluster's scale, box the union of the kept
        /// blobs' pixel bounding boxes.
        /// </summary>
        internal static List<Point2D> Find(byte[] gray, Rectangle region, int threshold, ImageProcessorSettings s, List<Rectangle> skip, out double scale, out double blobScale, out Rectangle box)
        {
            int w = region.Width, h = region.Height;
            var seen = new bool[gray.Length];
            var stack = new Stack<int>();
            var dots = new List<(Point2D At, int Area, double Size, Rectangle Box)>();
            for (int start = 0; start < gray.Length; start++)
            {
                if (seen[start] || gray[start] <= threshold)
                {
                    continue;
                }
                long sx = 0, sy = 0;
                int area = 0, left = w, top = h, right = 0, bottom = 0;
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int i = stack.Pop(), x = i % w, y = i / w;
                    sx += x;
                    sy += y;
                    area++;
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x + 1);
                    bottom = Math.Max(bottom, y + 1);
                    foreach (int n in new[] { x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1, y > 0 ? i - w : -1, y < h - 1 ? i + w : -1 })
                    {
                        if (n >= 0 && !seen[n] && gray[n] > threshold)
                        {
                            seen[n] = true;
                            stack.Push(n);
                        }
                    }
                }
                var at = new Point2D(region.X + (double)sx / area, region.Y + (double)sy / area);
                double size = s.DotDiameter > 0 ? 2 * Math.Sqrt(area / Math.PI) / s.DotDiameter : double.NaN;
                if (!skip.Any(r => r.Contains((int)at.X, (int)at.Y)) && !(size < s.ScaleDotMin) && !(s.ScaleDotMax > 0 && size > s.ScaleDotMax))
                {
                    dots.Add((at, area, size, Rectangle.FromLTRB(region.X + left, region.Y + top, region.X + right, region.Y + bottom)));
                }
            }
            int count = Math.Max(s.Targets, 1);
            scale = blobScale = double.NaN;
            box = Rectangle.Empty;
            if (dots.Count < count)
            {
                return null;
            }
            // Each dot with its count - 1 nearest is a group, larger dots first; kept is the first
            // that lies on the nominal grid (each dot within a quarter cell), else the first of the
            // shortest hull (so one dot is the largest).
            var largest = dots.OrderByDescending(d => d.Area).ToList();
            var probe = new ImageProcessorSettings { NominalSize = s.NominalSize };
            var kept = largest;
            if (dots.Count > count)
            {
                var groups = largest.Select(d => largest.OrderBy(e => Math.Pow(e.At.X - d.At.X, 2) + Math.Pow(e.At.Y - d.At.Y, 2)).Take(count).ToList()).ToList();
                kept = groups.FirstOrDefault(g => { InGridOrder(g.Select(e => e.At).ToList(), probe, out double off); return off < .25; })
                    ?? groups.OrderBy(g => HullPerimeter(g.Select(e => e.At).ToList())).First();
            }
            var points = kept.Select(d => d.At).ToList();
            double nominal = 2 * s.NominalDotDistance * (Math.Max(s.NominalSize.Width - 1, 0) + Math.Max(s.NominalSize.Height - 1, 0));
            blobScale = kept.Count == 1 ? kept[0].Size : nominal > 0 ? HullPerimeter(points) / nominal : double.NaN;
            if (blobScale < s.ScaleBlobMin || (s.ScaleBlobMax > 0 && blobScale > s.ScaleBlobMax))
            {
                return null;
            }
            scale = kept.Average(d => d.Size);
            box = kept.Select(d => d.Box).Aggregate(Rectangle.Union);
            return InGridOrder(points, s, out _);
        }

        // Perimeter of the points' convex hull (monotone chain): twice the length for points on a line.
        private static double HullPerimeter(List<Point2D> points)
        {
            var sorted = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            var hull = new List<Point2D>();
            foreach (var chain in new[] { sorted, Enumerable.Reverse(sorted).ToList() })
            {
                int start = hull.Count;
                foreach (var p in chain)
                {
                    while (hull.Count >= start + 2 && (hull[hull.Count - 1].X - hull[hull.Count - 2].X) * (p.Y - hull[hull.Count - 2].Y) - (hull[hull.Count - 1].Y - hull[hull.Count - 2].Y) * (p.X - hull[hull.Count - 2].X) <= 0)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return hull.Select((p, i) => Math.Sqrt(Math.Pow(hull[(i + 1) % hull.Count].X - p.X, 2) + Math.Pow(hull[(i + 1) % hull.Count].Y - p.Y, 2))).Sum();
        }

        /// <summary>
        /// Maps the four corner dots onto the corners of the NominalSize grid; when every dot then
        /// falls on its own cell, the dots are returned row by row and FoundMatrix is set.
        /// Otherwise they are sorted by Y, then X. off is the farthest a dot lies from its cell, in
        /// cells (infinite when they do not fall on the grid).
        /// </summary>
        internal static List<Point2D> InGridOrder(List<Point2D> dots, ImageProcessorSettings s, out double off)
        {
            off = double.PositiveInfinity;
            int cols = s.NominalSize.Width, rows = s.NominalSize.Height;
            var sorted = dots.OrderBy(p => p.Y).ThenBy(p => p.X).ToList();
            var corners = Corners(dots);
            if (cols < 2 || rows < 2 || corners.Distinct().Count() < 4)
            {
                s.FoundMatrix = new List<List<int>>();
                return sorted;
            }
            var grid = new Point2D[dots.Count];
            var square = new[] { new Point2D(0, 0), new Point2D(cols - 1, 0), new Point2D(cols - 1, rows - 1), new Point2D(0, rows - 1) };
            NETFunctionWrappers.PerspectiveTransform(dots.ToArray(), grid, NETFunctionWrappers.GetPerspectiveTransform(corners, square));
            var cells = grid.Select(g => (Row: (int)Math.Round(g.Y), Col: (int)Math.Round(g.X))).ToList();
            if (cells.Distinct().Count() < cells.Count || cells.Any(c => c.Row < 0 || c.Row >= rows || c.Col < 0 || c.Col >= cols))
            {
                s.FoundMatrix = new List<List<int>>();
                return sorted;
            }
            off = grid.Max(g => Math.Max(Math.Abs(g.X - Math.Round(g.X)), Math.Abs(g.Y - Math.Round(g.Y))));
            s.FoundMatrix = Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, cols).Select(c => cells.Contains((r, c)) ? 1 : 0).ToList()).ToList();
            return dots.Select((p, i) => (p, cells[i])).OrderBy(t => t.Item2).Select(t => t.p).ToList();
        }

        // Top left, top right, bottom right, bottom left.
        private static Point2D[] Corners(List<Point2D> p)
        {
            return new[] { p.OrderBy(q => q.X + q.Y).First(), p.OrderBy(q => q.Y - q.X).First(), p.OrderBy(q => -q.X - q.Y).First(), p.OrderBy(q => q.X - q.Y).First() };
        }
    }
}
