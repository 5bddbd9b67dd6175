// Stand-in for the SMR vision library's stereo camera calibration (SMR.CV, outside library, not
// available). Collecting the dot grids of image pairs (ExtractPair, with the ImageProcessor's dot
// finding) and triangulation (linear, from the two cameras' projection matrices) are real, and so
// is the stereo solve, in its plainest closed form: pinhole cameras without lens distortion or
// skew, a planar grid, no nonlinear refinement. Each dot's point on the grid is taken from
// Nominals (their X and Y) when they hold one distinct point per dot; the calibration trackers the
// program makes hold only origin placeholders there, so then the nominal grid is used: NominalSize
// dots NominalDistance apart, at the cells where the dots were found. For each camera: a homography
// per snap, the intrinsics from the homographies (Zhang's constraints on K^-T*K^-1), each snap's
// pose from K^-1*H; camera B's pose in camera A's frame is the mean of the snaps' (rotation by SVD).
// CameraMatrixA is K_A (camera A is K_A*[I|0]), camera B's projection K_B*[R|T]. RmsErrorA and
// RmsErrorB are the RMS reprojection errors (pixels) of the grid through each camera's own poses;
// RmsErrorAB the RMS over both images with every snap placed by camera A's pose and seen by
// camera B through the stereo pose. Fewer than two snaps leave it unsolved (RMS errors NaN).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using MathNet.Numerics.LinearAlgebra;

namespace SMR.CV
{
    [DataContract]
    public class Calibration : IDisposable
    {
        // Camera B's projection matrix K·[R|T] in camera A's frame, 3 rows of 4.
        [DataMember]
        private double[][] _projectionB;

        [DataMember] public string Name { get; set; }
        [DataMember] public List<Point3D> Nominals { get; set; }
        [DataMember] public double NominalDistance { get; set; }
        [DataMember] public Size NominalSize { get; set; }
        [DataMember] public ImageProcessorSettings Settings { get; private set; } = new ImageProcessorSettings();
        [DataMember] public List<List<Point2D>> TargetsA { get; private set; } = new List<List<Point2D>>();
        [DataMember] public List<List<Point2D>> TargetsB { get; private set; } = new List<List<Point2D>>();
        [DataMember] public Matrix3x3 CameraMatrixA { get; private set; } = Matrix3x3.Zero();
        [DataMember] public double RmsErrorA { get; private set; }
        [DataMember] public double RmsErrorB { get; private set; }
        [DataMember] public double RmsErrorAB { get; private set; }
        [DataMember] public DateTime DateCreated { get; private set; } = DateTime.Now;
        [DataMember] public DateTime DateCalibrated { get; private set; }

        /// <summary>
        /// Keeps the pair only when the whole grid of Settings.Targets dots is found, in grid
        /// order, in both images.
        /// </summary>
        public void ExtractPair(IntPtr imageA, IntPtr imageB)
        {
            var a = Extract(imageA);
            var b = Extract(imageB);
            if (a != null && b != null)
            {
                TargetsA.Add(a);
                TargetsB.Add(b);
            }
        }

        public void ComputeStereoCalibration()
        {
            RmsErrorA = RmsErrorB = RmsErrorAB = double.NaN;
            int snaps = Math.Min(TargetsA.Count, TargetsB.Count);
            if (snaps < 2)
            {
                return;
            }
            var gridA = TargetsA.Take(snaps).Select(Grid).ToList();
            var gridB = TargetsB.Take(snaps).Select(Grid).ToList();
            var (kA, posesA) = Solve(gridA, TargetsA);
            var (kB, posesB) = Solve(gridB, TargetsB);
            // Camera B's pose in camera A's frame: the rotation nearest to the snaps' R_B*R_A^T
            // summed, the mean of the snaps' t_B - R*t_A.
            var sum = Matrix<double>.Build.Dense(3, 3);
            for (int k = 0; k < snaps; k++)
            {
                sum += posesB[k].SubMatrix(0, 3, 0, 3) * posesA[k].SubMatrix(0, 3, 0, 3).Transpose();
            }
            var svd = sum.Svd(true);
            var stereo = Matrix<double>.Build.DenseIdentity(4);
            stereo.SetSubMatrix(0, 0, svd.U * svd.VT);
            stereo.SetSubMatrix(0, 3, Enumerable.Range(0, snaps).Select(k => (posesB[k] - stereo * posesA[k]).SubMatrix(0, 3, 3, 1)).Aggregate((p, q) => p + q) / snaps);
            var cameraB = kB * stereo.SubMatrix(0, 3, 0, 4);
            var seenByA = Enumerable.Range(0, snaps).Select(k => (kA * posesA[k].SubMatrix(0, 3, 0, 4), gridA[k], TargetsA[k])).ToList();
            RmsErrorA = Rms(seenByA);
            RmsErrorB = Rms(Enumerable.Range(0, snaps).Select(k => (kB * posesB[k].SubMatrix(0, 3, 0, 4), gridB[k], TargetsB[k])));
            RmsErrorAB = Rms(seenByA.Concat(Enumerable.Range(0, snaps).Select(k => (cameraB * posesA[k], gridB[k], TargetsB[k]))));
            CameraMatrixA = new Matrix3x3(kA.ToRowArrays());
            _projectionB = cameraB.ToRowArrays();
            DateCalibrated = DateTime.Now;
        }

        /// <summary>
        /// The 3D points, in camera A's frame, seen at pointsA[i] and pointsB[i]; none without
        /// solved camera matrices.
        /// </summary>
        public PointCollection Triangulate(List<Point2D> pointsA, List<Point2D> pointsB)
        {
            var result = new PointCollection();
            if (CameraMatrixA.Data[2][2] == 0 || _projectionB == null)
            {
                return result;
            }
            var pa = Matrix<double>.Build.DenseOfRowArrays(CameraMatrixA.Data).Append(Matrix<double>.Build.Dense(3, 1));
            var pb = Matrix<double>.Build.DenseOfRowArrays(_projectionB);
            for (int i = 0; i < Math.Min(pointsA.Count, pointsB.Count); i++)
            {
                var a = Matrix<double>.Build.DenseOfRowVectors(
                    pointsA[i].X * pa.Row(2) - pa.Row(0), pointsA[i].Y * pa.Row(2) - pa.Row(1),
                    pointsB[i].X * pb.Row(2) - pb.Row(0), pointsB[i].Y * pb.Row(2) - pb.Row(1));
                var x = a.Svd(true).VT.Row(3);
                result.Add(new Point3D(x[0] / x[3], x[1] / x[3], x[2] / x[3]));
            }
            return result;
        }

        /// <summary>
        /// Drops the collected targets and the solved camera matrices.
        /// </summary>
        public void Reset()
        {
            TargetsA.Clear();
            TargetsB.Clear();
            CameraMatrixA = Matrix3x3.Zero();
            _projectionB = null;
            RmsErrorA = RmsErrorB = RmsErrorAB = 0;
            DateCalibrated = default(DateTime);
        }

        public void Dispose()
        {
            TargetsA.Clear();
            TargetsB.Clear();
        }

        // Each dot's point on the grid plane: from Nominals, or the nominal grid at the found cells.
        private List<Point2D> Grid(List<Point2D> dots)
        {
            if (Nominals != null && Nominals.Distinct().Count() == dots.Count)
            {
                return Nominals.Select(p => new Point2D(p.X, p.Y)).ToList();
            }
            var cells = new ImageProcessorSettings { NominalSize = NominalSize };
            ImageProcessor.InGridOrder(dots, cells, out _);
            var found = cells.FoundMatrix;
            return (from r in Enumerable.Range(0, found.Count)
                    from c in Enumerable.Range(0, found[r].Count)
                    where found[r][c] == 1
                    select new Point2D(NominalDistance * (c + 1), NominalDistance * (r + 1))).ToList();
        }

        // One camera: its intrinsics K (no skew) and each snap's pose [R|t; 0 0 0 1] of the grid.
        private static (Matrix<double> K, List<Matrix<double>> Poses) Solve(List<List<Point2D>> grids, List<List<Point2D>> images)
        {
            var homographies = grids.Select((g, i) => Matrix<double>.Build.DenseOfRowArrays(
                NETFunctionWrappers.GetPerspectiveTransform(g.ToArray(), images[i].ToArray()).Data)).ToList();
            // Each homography's h1'*B*h2 = 0 and h1'*B*h1 = h2'*B*h2 for B = K^-T*K^-1 (B12 = 0).
            var rows = new List<double[]>();
            foreach (var h in homographies)
            {
                double[] V(int i, int j) => new[] { h[0, i] * h[0, j], h[1, i] * h[1, j], h[2, i] * h[0, j] + h[0, i] * h[2, j], h[2, i] * h[1, j] + h[1, i] * h[2, j], h[2, i] * h[2, j] };
                rows.Add(V(0, 1));
                rows.Add(V(0, 0).Zip(V(1, 1), (p, q) => p - q).ToArray());
            }
            var b = Matrix<double>.Build.DenseOfRowArrays(rows).Svd(true).VT.Row(4);
            b = b[0] < 0 ? -b : b;
            var k = Matrix<double>.Build.DenseOfArray(new[,] { { b[0], 0, b[2] }, { 0, b[1], b[3] }, { b[2], b[3], b[4] } }).Cholesky().Factor.Transpose().Inverse();
            k /= k[2, 2];
            var poses = new List<Matrix<double>>();
            foreach (var h in homographies)
            {
                var m = k.Inverse() * h;
                m /= m.Column(0).L2Norm() * Math.Sign(m[2, 2]);
                Vector<double> r1 = m.Column(0), r2 = m.Column(1);
                var r = Matrix<double>.Build.DenseOfColumnVectors(r1, r2, Vector<double>.Build.Dense(new[] {
                    r1[1] * r2[2] - r1[2] * r2[1], r1[2] * r2[0] - r1[0] * r2[2], r1[0] * r2[1] - r1[1] * r2[0] })).Svd(true);
                var pose = Matrix<double>.Build.DenseIdentity(4);
                pose.SetSubMatrix(0, 0, r.U * r.VT);
                pose.SetSubMatrix(0, 3, m.SubMatrix(0, 3, 2, 1));
                poses.Add(pose);
            }
            return (k, poses);
        }

        // The RMS distance, in pixels, between the images and the grids projected by P (3 rows of 4).
        private static double Rms(IEnumerable<(Matrix<double> P, List<Point2D> Grid, List<Point2D> Image)> snaps)
        {
            var squares = snaps.SelectMany(s => s.Grid.Select((g, i) =>
            {
                var x = s.P * Vector<double>.Build.Dense(new[] { g.X, g.Y, 0, 1 });
                return Math.Pow(x[0] / x[2] - s.Image[i].X, 2) + Math.Pow(x[1] / x[2] - s.Image[i].Y, 2);
            }));
            return Math.Sqrt(squares.Average());
        }

        private List<Point2D> Extract(IntPtr scan0)
        {
            var image = new Rectangle(Point.Empty, Settings.ImageSize.Size);
            if (scan0 == IntPtr.Zero || image.IsEmpty)
            {
                return null;
            }
            byte[] gray = ImageProcessor.Read(scan0, Settings, image);
            int threshold = Settings.Threshold > 0 ? Settings.Threshold : (int)((gray.Max() + gray.Average(b => (double)b)) / 2);
            var dots = ImageProcessor.Find(gray, image, threshold, Settings, new List<Rectangle>(), out _, out _, out _);
            return dots != null && Settings.FoundMatrix.Count > 0 ? dots : null;
        }
    }
}
