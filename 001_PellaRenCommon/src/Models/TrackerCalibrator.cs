/*
 * Computes tracker geometry from calibration data. ComputeTrackerDefinition triangulates the first
 * two clusters' target locations with the camera pair's calibration. It builds nominal points from
 * the found-dot grid, finds a transformation between the two point sets, and returns the moved
 * points relative to the moved sphere origin. CalculateSphereFit is a standalone least-squares
 * sphere fit. It returns the centre and also reports a fit error and a per-axis direction spread
 * that a Sphere can hold. VerifiedCone and WheelCalibVerifResult are plain result holders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization;
using PellaRen.Common.Extensions;
using PellaRen.Common;
using MathNet.Numerics.LinearAlgebra;
using SMR.CV;
using MathNet.Numerics.Statistics;

namespace PellaRen.Common.Models
{
    public class TrackerCalibrator
    {
        CameraPair _calibrationCamera;
        Tracker _tracker;
        List<Cluster> _trackerClusters;
        Sphere _measuredSphere;
        public TrackerCalibrator(CameraPair calibCamera, Tracker tracker, List<Cluster> clusters, Sphere sphere)
        {
            _calibrationCamera = calibCamera;
            _tracker = tracker;
            _trackerClusters = clusters;
            _measuredSphere = sphere;
        }

        public bool CalibrateTracker()
        {
            return false;
        }

        public List<SMR.CV.Point3D> ComputeTrackerDefinition()
        {
            // The first two clusters are paired as the two camera views for triangulation, so the
            // list needs at least two entries.
            Cluster clusterA = _trackerClusters[0];
            Cluster clusterB = _trackerClusters[1];
            PointCollection triangulatedPoints = _calibrationCamera.Calibration.Triangulate(clusterA.TargetLocations, clusterB.TargetLocations);
            Matrix4x4 measuredToNominal = new Matrix4x4();
            PointCollection nominalPoints = new PointCollection();
            double fitError = 0.0;
            List<SMR.CV.Point3D> results = new List<SMR.CV.Point3D>();
            if (triangulatedPoints.Count > 0)
            {
                // The tracker definition is cleared as soon as triangulation yields points, before
                // the target-count check. With one target or none, the definition ends up empty
                // and an empty list is returned.
                this._tracker.Definition.Clear();
                if (_tracker.Targets > 1)
                {
                    // Each 1 in the found matrix becomes a nominal point on a flat grid at
                    // (distance × row, distance × column, 0). For example, distance 10 and matrix
                    // [[1,0],[0,1]] give (0,0,0) and (10,10,0).
                    List<List<int>> pMCopy = clusterA.ProcessorSettings.FoundMatrix.ToList();
                    double nominalDotDistance = clusterA.ProcessorSettings.NominalDotDistance;

                    for (int rowIndex = 0; rowIndex < pMCopy.Count; rowIndex++)
                    {
                        for (int colIndex = 0; colIndex < pMCopy[rowIndex].Count; colIndex++)
                        {
                            if (pMCopy[rowIndex][colIndex] == 1)
                            {
                                // Store the target location (row = list index, col = value index)
                                nominalPoints.Add(new SMR.CV.Point3D(nominalDotDistance * rowIndex, nominalDotDistance * colIndex, 0));
                            }
                        }
                    }

                    // The fit error from the transformation search is written to fitError but not
                    // used further here.
                    measuredToNominal = measuredToNominal.FindTransformation(nominalPoints, triangulatedPoints, out fitError);
                    var transformedPoints = triangulatedPoints.TransformPoints(measuredToNominal);


                    // The sphere origin goes through the same matrix as the triangulated points,
                    // so the returned offsets are expressed in one frame with the sphere centre as
                    // zero.
                    SMR.CV.Point3D transformedSphereOrigin = measuredToNominal.TransformPoint(_measuredSphere.Origin);
                    foreach (SMR.CV.Point3D point3D in transformedPoints)
                    {
                        SMR.CV.Point3D relativePoint = new SMR.CV.Point3D(point3D.X - transformedSphereOrigin.X, point3D.Y - transformedSphereOrigin.Y, point3D.Z - transformedSphereOrigin.Z);
                        results.Add(relativePoint);
                    }
                }
            }
            return results;
        }

        void CalculateDefinition()
        {
            
        }

        /// <summary>
        /// Fits x²+y²+z² = a·x + b·y + c·z + d by least squares. Centre = (a/2, b/2, c/2) and
        /// radius² = d + (a²+b²+c²)/4. For points on a sphere of radius 5 about (1,2,3): a=2, b=4,
        /// c=6, d=11, radius² = 11+14 = 25.
        /// </summary>
        public static SMR.CV.Point3D CalculateSphereFit(PointCollection points, out double error, out SMR.CV.Point3D range)
        {
            // At least five points are required; four or fewer give the fallback at the end.
            if (points.Count > 4)
            {
                int count = points.Count;
                Matrix<double> A1 = Matrix<double>.Build.DenseOfArray(new double[points.Count, 4]);
                for (int i = 0; i < points.Count; i++)
                {
                    A1[i, 0] = points[i].X;
                    A1[i, 1] = points[i].Y;
                    A1[i, 2] = points[i].Z;
                    A1[i, 3] = 1;
                }
                Matrix<double> B1 = Matrix<double>.Build.DenseOfArray(new double[points.Count, 1]);
                for (int i = 0; i < points.Count; i++)
                {
                    B1[i, 0] =
                        points[i].X * points[i].X +
                        points[i].Y * points[i].Y +
                       points[i].Z * points[i].Z;
                }
                //A = A1\B1;
                var A = (A1.Transpose() * A1).Inverse() * (A1.Transpose() * B1);

                SMR.CV.Point3D O = new SMR.CV.Point3D(A[0, 0] / 2, A[1, 0] / 2, A[2, 0] / 2);

                // radius = sqrt(D + xo * xo + yo * yo + zo * zo);
                var R = A[3, 0] + (A[0, 0] * A[0, 0] + A[1, 0] * A[1, 0] + A[2, 0] * A[2, 0]) / 4;
                // A non-positive radius² is clamped to a radius of 0 instead of taking a square
                // root.
                if (R > 0)
                    R = Math.Sqrt(R);
                else
                    R = 0;

                // Multiplying this translation by the transposed rows [x, y, z, 1] yields, per
                // column, the vector from the fitted centre to each point.
                var MT = Matrix<double>.Build.DenseOfArray(new double[,] {
                { 1, 0, 0, -O.X },
                { 0, 1, 0, -O.Y },
                { 0, 0, 1, -O.Z },
                { 0, 0, 0, 1 }
                    });

                var MTT = MT * (A1.Transpose());

                List<double> dist = new List<double>();
                PointCollection unitDirections = new PointCollection();

                // For each point, records its unit direction from the centre and its absolute
                // radial residual |distance − R|.
                for (int i = 0; i < points.Count; i++)
                {
                    var normalized =
                        Math.Sqrt(MTT[0, i] * MTT[0, i] + MTT[1, i] * MTT[1, i] + MTT[2, i] * MTT[2, i]);
                    unitDirections.Add(new SMR.CV.Point3D(MTT[0, i] / normalized, MTT[1, i] / normalized, MTT[2, i] / normalized));
                    dist.Add(Math.Abs(normalized - R));
                }

                SMR.CV.Point3D rangeTemp = new SMR.CV.Point3D(
                    (points.Select(p => p.X).Max() - points.Select(p => p.X).Min()),
                    (points.Select(p => p.Y).Max() - points.Select(p => p.Y).Min()),
                    (points.Select(p => p.Z).Max() - points.Select(p => p.Z).Min()));
                // If every axis spans less than 2 coordinate units, the points are treated as too
                // clustered. Range and error are both reported as zero.
                if (rangeTemp.X < 2 && rangeTemp.Y < 2 && rangeTemp.Z < 2)
                {
                    range = new SMR.CV.Point3D(0, 0, 0);
                    error = 0;
                }
                else
                {
                    // Range is the per-axis spread of unit directions times 100, so each component
                    // lies between 0 and 200. For example, directions with X from −0.5 to 0.5 give
                    // 100 for X.
                    range = new SMR.CV.Point3D((unitDirections.Select(p => p.X).Max() - unitDirections.Select(p => p.X).Min()) * 100,
                        (unitDirections.Select(p => p.Y).Max() - unitDirections.Select(p => p.Y).Min()) * 100,
                        (unitDirections.Select(p => p.Z).Max() - unitDirections.Select(p => p.Z).Min()) * 100);
                    // Error is twice the sample standard deviation of the radial residuals.
                    error = dist.StandardDeviation() * 2;
                }


                //err = std(abs(dist - R)) * 2;
                return O;
            }
            else
            {
                // The fallback returns default-constructed points and zero error, which Sphere's
                // constructors read as unmeasured.
                error = 0;
                range = new SMR.CV.Point3D();
                return new SMR.CV.Point3D();
            }
        }
    }

    /// <summary>
    /// Serialized verification result for one numbered cone. It uses an empty contract namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class VerifiedCone
    {
        [DataMember]
        public int ConeNumber { get; set; }
        [DataMember]
        public double ImageError { get; set; }
        [DataMember]
        public double Uncertainty { get; set; }
        [DataMember]
        public SMR.CV.Point3D VerifyPosition { get; set; }
    }

    /// <summary>
    /// In-memory verification outcome for a wheel calibration. Unlike VerifiedCone, it is not
    /// marked for serialization.
    /// </summary>
    public class WheelCalibVerifResult
    {
        public bool IsVerified { get; set; }
        public double ImageError { get; set; }
        public double CalibrationError { get; set; }
        public SMR.CV.Point3D VerifyPosition { get; set; }
    }
}
