// Stand-in for the SMR vision library's stereo camera calibration (SMR.CV, outside library, not
// available). Collecting the dot grids of image pairs (ExtractPair, with the ImageProcessor's dot
// finding) and triangulation (linear, from the two cameras' projection matrices) are real. The
// stereo solve itself (intrinsics, distortion and the pose of camera B) is not rebuilt:
// ComputeStereoCalibration leaves the camera matrices as they are, so a calibration that was not
// loaded solved keeps a zero CameraMatrixA, Triangulate gives no points, and its RMS errors are
// unknown (NaN).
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

        private List<Point2D> Extract(IntPtr scan0)
        {
            var image = new Rectangle(Point.Empty, Settings.ImageSize.Size);
            if (scan0 == IntPtr.Zero || image.IsEmpty)
            {
                return null;
            }
            byte[] gray = ImageProcessor.Read(scan0, Settings, image);
            int threshold = Settings.Threshold > 0 ? Settings.Threshold : (int)((gray.Max() + gray.Average(b => (double)b)) / 2);
            var dots = ImageProcessor.Find(gray, image, threshold, Settings, new List<Rectangle>(), out _);
            return dots != null && Settings.FoundMatrix.Count > 0 ? dots : null;
        }
    }
}
