/*
 * Builds a stereo calibration from synthetic data, with no images involved. Two pinhole cameras
 * with known intrinsics and a known relative pose view the calibration tracker's dot grid in four
 * poses. The test first checks that one view is not enough to solve, then solves all four views,
 * saves the result, imports it into a second pair and triangulates each view. Every triangulated
 * point must land back on its true position in camera A's frame. The test shares the App static
 * state, and FakeCamera reaches it through the static import of CameraAndTrackerTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using PellaRen.Common;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using SMR.CV;
using Xunit;
using static PellaRen.Tests.CameraAndTrackerTests;

namespace PellaRen.Tests
{
    public class StereoCalibrationTests
    {
        /// <summary>
        /// Composes Rz·Ry·Rx, so the x angle acts on a vector first; all angles are in radians.
        /// </summary>
        private static Matrix<double> Rotation(double x, double y, double z) =>
            Matrix<double>.Build.DenseOfArray(new[,] { { Math.Cos(z), -Math.Sin(z), 0 }, { Math.Sin(z), Math.Cos(z), 0 }, { 0, 0, 1 } })
            * Matrix<double>.Build.DenseOfArray(new[,] { { Math.Cos(y), 0, Math.Sin(y) }, { 0, 1, 0 }, { -Math.Sin(y), 0, Math.Cos(y) } })
            * Matrix<double>.Build.DenseOfArray(new[,] { { 1, 0, 0 }, { 0, Math.Cos(x), -Math.Sin(x) }, { 0, Math.Sin(x), Math.Cos(x) } });

        private static Vector<double> V(double x, double y, double z) => Vector<double>.Build.Dense(new[] { x, y, z });

        /// <summary>
        /// A pinhole projection divides by the third homogeneous component, so p must lie in front
        /// of the camera (positive z). For example, kA with p = (0, 0, 1600) gives (1296, 1024),
        /// the principal point.
        /// </summary>
        private static Point2D Project(Matrix<double> k, Vector<double> p)
        {
            var x = k * p;
            return new Point2D(x[0] / x[2], x[1] / x[2]);
        }

        // Create a calibration: the snaps' dot lists as ExtractPair keeps them (the calibration tracker's
        // 51 x 4 grid in grid order, one dot short) seen by two known pinhole cameras, solved as
        // CreateCalibrationFromImages does, saved and imported; triangulation gives the grid back in camera A's frame.
        [Fact]
        public void StereoCalibrationSolvesTheSnapsAndTriangulatesTheGrid()
        {
            new App();
            // The nominal grid has 51 × 4 = 204 dots; the grid below leaves one out, which gives
            // the 203 passed here and asserted after triangulation.
            var tracker = new Tracker("Job7 stereo", 203) { NominalWidth = 51, NominalHeight = 4, NominalStep = 16.67, DotDiameter = 10 };
            var pair = new CameraPair("Job7 stereo " + Guid.NewGuid().ToString("N"), new FakeCamera(31), new FakeCamera(32));
            pair.Calibration = new Calibration();
            pair.Calibration.SetCalibrationTracker(tracker);

            // Focal length 2400 px with principal point (1296, 1024); kB differs slightly, so the
            // two cameras' intrinsics are solved separately.
            var kA = Matrix<double>.Build.DenseOfArray(new[,] { { 2400, 0, 1296 }, { 0, 2400, 1024 }, { 0, 0, 1.0 } });
            var kB = Matrix<double>.Build.DenseOfArray(new[,] { { 2300, 0, 1250 }, { 0, 2320, 1010 }, { 0, 0, 1.0 } });
            // Camera B's frame is pB = rotationB · pA + translationB, about −0.2 rad about y and
            // 400 units along −x from A.
            var rotationB = Rotation(0.02, -0.2, 0.01);
            var translationB = V(-400, 10, 60);
            // Rows are the outer loop and columns the inner, so point i is (r−1)·51 + (c−1), less
            // one after the skipped (2, 20). The spacing matches NominalStep.
            var grid = (from r in Enumerable.Range(1, 4) from c in Enumerable.Range(1, 51) where (r, c) != (2, 20) select V(16.67 * c, 16.67 * r, 0)).ToList();
            var inA = new List<List<Vector<double>>>();
            foreach (var (x, y, z) in new[] { (0.3, 0.1, 0.05), (-0.25, 0.3, -0.05), (0.1, -0.35, 0.1), (-0.3, -0.2, 0.0) })
            {
                // Subtracting (26, 2.5) steps moves the grid's middle to the origin before
                // rotating, then the grid is placed 1600 units ahead of A, so every z stays
                // positive. inA keeps this ground truth in A's frame.
                inA.Add(grid.Select(p => Rotation(x, y, z) * (p - V(16.67 * 26, 16.67 * 2.5, 0)) + V(150, 40, 1600)).ToList());
                pair.Calibration.TargetsA.Add(inA.Last().Select(p => Project(kA, p)).ToList());
                pair.Calibration.TargetsB.Add(inA.Last().Select(p => Project(kB, rotationB * p + translationB)).ToList());
                // After the first view alone, the solve must leave RmsErrorAB as NaN, and
                // Triangulate must give no points.
                if (inA.Count == 1)
                {
                    pair.Calibration.ComputeStereoCalibration();
                    Assert.True(double.IsNaN(pair.Calibration.RmsErrorAB));
                    Assert.Empty(pair.Calibration.Triangulate(pair.Calibration.TargetsA[0], pair.Calibration.TargetsB[0]));
                }
            }
            pair.Calibration.ComputeStereoCalibration();
            pair.SaveCalibration();

            var other = new CameraPair("Job7 stereo other " + Guid.NewGuid().ToString("N"), new FakeCamera(33), new FakeCamera(34));
            // SaveCalibration wrote cal.xml under pair.DataPath; the import reads that file into a
            // pair with different cameras.
            Assert.True(other.ImportCalibrationFromFile(Path.Combine(pair.DataPath, "cal.xml")));
            var calibration = other.Calibration;
            // The projections carry no noise, so every RMS error of a correct solve is essentially
            // zero.
            Assert.All(new[] { calibration.RmsErrorA, calibration.RmsErrorB, calibration.RmsErrorAB }, rms => Assert.InRange(rms, 0, 1e-6));
            Assert.Equal(DateTime.Today, calibration.DateCalibrated.Date);
            for (int k = 0; k < inA.Count; k++)
            {
                var points = calibration.Triangulate(calibration.TargetsA[k], calibration.TargetsB[k]);
                Assert.Equal(203, points.Count);
                // Point i is compared with inA[k][i], so Triangulate must keep the input order and
                // answer in camera A's frame.
                Assert.All(points.Select((p, i) => (V(p.X, p.Y, p.Z) - inA[k][i]).L2Norm()), error => Assert.InRange(error, 0, 1e-6));
            }
        }
    }
}
