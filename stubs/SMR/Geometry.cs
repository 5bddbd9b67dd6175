// Stand-in for the SMR vision library's geometry (SMR.CV, outside library, not available): the
// 3x3 matrix, the perspective transform wrappers (homographies by normalised DLT with
// MathNet.Numerics), the angle convention names and the cone type.
using System;
using System.Linq;
using System.Runtime.Serialization;
using MathNet.Numerics.LinearAlgebra;

namespace SMR.CV
{
    [DataContract]
    public class Matrix3x3
    {
        /// <summary>
        /// Rows of the matrix: Data[row][column].
        /// </summary>
        [DataMember]
        public double[][] Data { get; set; }

        internal Matrix3x3(double[][] data)
        {
            Data = data;
        }

        internal static Matrix3x3 Zero() => new Matrix3x3(new[] { new double[3], new double[3], new double[3] });
    }

    public static class NETFunctionWrappers
    {
        /// <summary>
        /// The homography that maps src[i] onto dst[i], least squares over four or more pairs.
        /// </summary>
        public static Matrix3x3 GetPerspectiveTransform(Point2D[] src, Point2D[] dst)
        {
            if (src.Length < 4 || dst.Length < src.Length)
            {
                throw new ArgumentException("A perspective transform needs four or more point pairs.");
            }
            Matrix<double> ts = Normalizer(src), td = Normalizer(dst);
            var a = Matrix<double>.Build.Dense(2 * src.Length, 9);
            for (int i = 0; i < src.Length; i++)
            {
                var s = ts * Vector<double>.Build.Dense(new[] { src[i].X, src[i].Y, 1 });
                var d = td * Vector<double>.Build.Dense(new[] { dst[i].X, dst[i].Y, 1 });
                a.SetRow(2 * i, new[] { -s[0], -s[1], -1, 0, 0, 0, d[0] * s[0], d[0] * s[1], d[0] });
                a.SetRow(2 * i + 1, new[] { 0, 0, 0, -s[0], -s[1], -1, d[1] * s[0], d[1] * s[1], d[1] });
            }
            var h = a.Svd(true).VT.Row(8);
            var m = td.Inverse() * Matrix<double>.Build.DenseOfRowMajor(3, 3, h.ToArray()) * ts;
            m = m / m[2, 2];
            return new Matrix3x3(m.ToRowArrays());
        }

        /// <summary>
        /// Writes the image of each src point under the homography into dst.
        /// </summary>
        public static void PerspectiveTransform(Point2D[] src, Point2D[] dst, Matrix3x3 transform)
        {
            double[][] m = transform.Data;
            for (int i = 0; i < src.Length; i++)
            {
                double x = src[i].X, y = src[i].Y;
                double w = m[2][0] * x + m[2][1] * y + m[2][2];
                dst[i] = new Point2D((m[0][0] * x + m[0][1] * y + m[0][2]) / w, (m[1][0] * x + m[1][1] * y + m[1][2]) / w);
            }
        }

        /// <summary>
        /// Fits src onto dst and maps lostSrc into lostDst. The last good transform is reused,
        /// and hasChange left false, while the used points and their indices are the same as
        /// last time; otherwise a new fit is made and hasChange set.
        /// </summary>
        public static double[][] GetAndApplyPerspectiveTransformUsingCV2Eigen(Point2D[] src, Point2D[] dst, Point2D[] lostSrc, Point2D[] lostDst,
            Point2D[] usedPoints, Point2D[] lastUsedPoints, int[] usedIndex, int[] lastUsedIndex, double[][] lastTransform, ref bool hasChange)
        {
            bool same = lastTransform != null && lastUsedPoints != null && lastUsedIndex != null
                && usedPoints.SequenceEqual(lastUsedPoints) && usedIndex.SequenceEqual(lastUsedIndex);
            var transform = same ? new Matrix3x3(lastTransform) : GetPerspectiveTransform(src, dst);
            hasChange = !same;
            PerspectiveTransform(lostSrc, lostDst, transform);
            return transform.Data;
        }

        // Hartley normalisation: centroid to the origin, mean distance √2.
        private static Matrix<double> Normalizer(Point2D[] points)
        {
            double mx = points.Average(p => p.X), my = points.Average(p => p.Y);
            double mean = points.Average(p => Math.Sqrt((p.X - mx) * (p.X - mx) + (p.Y - my) * (p.Y - my)));
            double k = mean > 0 ? Math.Sqrt(2) / mean : 1;
            return Matrix<double>.Build.DenseOfArray(new[,] { { k, 0, -k * mx }, { 0, k, -k * my }, { 0, 0, 1 } });
        }
    }

    /// <summary>
    /// Orders of Euler and Tait-Bryan angles. The conversions that use them are the project's own
    /// (ExtensionMethods.GetEulerAngles).
    /// </summary>
    public enum AngleConvention
    {
        RollYawPitch,
        YawPitchRoll,
        PitchYawRoll,
        RollPitchYaw,
        YawRollPitch,
        PitchRollYaw,
        XYZ,
        XZY,
        YXZ,
        YZX,
        ZXY,
        ZYX,
        Intrinsic,
        Intrinsic321,
        Extrinsic_XYZ,
        Euler,
        ABC
    }

    /// <summary>
    /// A cone target; the project only names the type (DotCollection).
    /// </summary>
    public class Cone
    {
    }
}
