/*
 * Runs the dot-target search for one camera and carries search regions, forbidden areas and found
 * points from one call to the next. FindImagePoints pushes the current settings and ROI offset
 * into the processor and passes the region fields by reference, so the processor updates them for
 * the next frame. It then copies the results into the public lists. The private working lists are
 * the ones the processor fills; the public lists receive fresh copies so later searches do not
 * change lists a caller already holds.
 */
namespace PellaRen.Common.Models
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Runtime.Serialization;
    using SMR.CV;
    using EZMetrology.Debugging;

    /// <summary>
    /// Holds one camera's dot-target search state between frames: the image processor, the regions
    /// it narrows and the last found points. Dispose releases the processor. A saved image's cluster
    /// file holds the points, then the search region, settings and found region, where the image
    /// import reads them by position.
    /// </summary>
    [DataContract]
    public sealed class Cluster : IDisposable
    {
        private List<Point2D> targetLocations;
        private List<Point2D> cornerLocations;

        private Point2D _symAverageTargetLocation;
        private bool clusterFound;
        /// <summary>
        /// Passed to the processor on every search; its counter is cleared by ResetClusterCount.
        /// </summary>
        private bool _clusterPredicted;
        private int _clusterPredictedCount;

        private Rectangle _searchRegion;
        private Rectangle _foundRegion;
        /// <summary>
        /// Nullable so that ConfirmedRegion falls back to the processor's full image size until a
        /// search writes a region back.
        /// </summary>
        private Rectangle? _confirmedRegion;

        private ImageProcessor Processor { get; set; }

        [DataMember(Order = 3)]
        public ImageProcessorSettings ProcessorSettings { get; set; }

        [DataMember(Order = 0)]
        public List<Point2D> TargetLocations { get; set; }

        [DataMember(Order = 1)]
        public List<Point2D> CornerLocations { get; set; }

        /// <summary>
        /// Averaged target position; Ensemble uses it as the single point per camera when the
        /// tracker uses one nominal.
        /// </summary>
        public Point2D SymAverageTargetLocation { get; set; }

        public bool ClusterFound
        {
            get { return clusterFound; }
            set { clusterFound = value; }
        }

        public bool CloudTrackerWasLost { get; set; }

        public bool ClusterPredicted
        {
            get { return _clusterPredicted; }
            set { _clusterPredicted = value; }
        }

        public int ClusterPredictedCount
        {
            get { return _clusterPredictedCount; }
            set { _clusterPredictedCount = value; }
        }

        [DataMember(Order = 2)]
        public Rectangle SearchRegion
        {
            get => _searchRegion;
            set => _searchRegion = value;
        }

        [DataMember(Order = 4)]
        public Rectangle FoundRegion
        {
            get => _foundRegion;
            set => _foundRegion = value;
        }

        public Rectangle ConfirmedRegion
        {
            // Reading this while unset goes through ProcessorSettings, so it throws if
            // ProcessorSettings is null.
            get => _confirmedRegion ?? ProcessorSettings.ImageSize;
            set => _confirmedRegion = value;
        }

        /// <summary>
        /// Set only after a successful search, and null when the processor reports NaN; a failed
        /// search keeps the previous value.
        /// </summary>
        public double? ActualBlobScale { get; private set; }

        public double? ActualDotScale { get; private set; }

        public double[][] LastGoodPredictedPerspectiveTransform { get; set; }

        public Point2D[] LastGoodUsedPoints { get; set; }

        public int[] LastGoodPredictedPointsIndex { get; set; }

        /// <summary>
        /// Defaults to eight targets.
        /// </summary>
        public Cluster()
            : this(8)
        { }

        /// <summary>
        /// Passed by reference together with its count, so the processor can read and replace this
        /// list during a search.
        /// </summary>
        public List<Rectangle> ForbiddenROIs = new List<Rectangle>();
        public List<Rectangle> PermanentForbidden = new List<Rectangle>();

        /// <summary>
        /// Sets nominal defaults on the processor's own settings object. Ensemble later replaces
        /// ProcessorSettings with a new instance, and the processor adopts that instance at the
        /// next FindImagePoints.
        /// </summary>
        public Cluster(int numTargets)
        {
            Processor = new ImageProcessor();
            ProcessorSettings = Processor.Settings;
            ProcessorSettings.Targets = numTargets;
            ProcessorSettings.NominalDotDistance = 16;
            ProcessorSettings.NominalSize = new Size(3, 3);
            ProcessorSettings.DotDiameter = 8;
            ProcessorSettings.NominalRatio = 1;
            ProcessorSettings.NominalContour = 1;
            SearchRegion = ProcessorSettings.ImageSize;
            FoundRegion = ProcessorSettings.ImageSize;
            targetLocations = new List<Point2D>();
            TargetLocations = new List<Point2D>();
            cornerLocations = new List<Point2D>();
            CornerLocations = new List<Point2D>();
            ClusterFound = false;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The finalizer passes false, which releases nothing; the processor is freed only by an
        /// explicit Dispose.
        /// </summary>
        ~Cluster()
        {
            Dispose(false);
        }

        private void Dispose(bool isDisposing)
        {
            if (isDisposing)
                Processor.Dispose();
        }

        public void ResetSavedThreasholdPoints()
        {
            Processor.ResetSavedThreasholdPoints();
        }

        /// <summary>
        /// scan0 points to the frame's pixel data. If the search throws, the method returns false
        /// before the copy-out, so TargetLocations and CornerLocations still hold the previous
        /// search's copies. The return value equals ClusterFound only when every step succeeds.
        /// </summary>
        public bool FindImagePoints(IntPtr scan0, int roiOffset, bool importing = false, bool resetRoi = false)
        {
            targetLocations.Clear();
            cornerLocations.Clear();

            try
            {
                Processor.Settings = ProcessorSettings;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            // The chained assignment keeps the offset in the processor's settings and in
            // ProcessorSettings equal.
            Processor.Settings.ROIOffset = ProcessorSettings.ROIOffset = roiOffset;

            try
            {
                // Properties cannot be passed by ref, so the regions go through locals and are
                // written back after the call.
                var localSearchRegion = SearchRegion;
                var localFoundRegion = FoundRegion;
                var localConfirmedRegion = ConfirmedRegion;
                ClusterFound = Processor.FindTargets(scan0, ref targetLocations, ref cornerLocations, ref localSearchRegion, ref localFoundRegion, ref localConfirmedRegion, ref ForbiddenROIs, ref _symAverageTargetLocation, ForbiddenROIs.Count, importing, ClusterPredicted);
                SearchRegion = localSearchRegion;
                FoundRegion = localFoundRegion;
                // Writing back sets the nullable field, so the full-image fallback applies only
                // until the first search completes.
                ConfirmedRegion = localConfirmedRegion;

                if (ClusterFound)
                {
                    var scaleBlob = Processor.LastScaleBlob;
                    var scaleDot = Processor.LastScaleDot;
                    ActualBlobScale = double.IsNaN(scaleBlob) ? (double?)null : scaleBlob;
                    ActualDotScale = double.IsNaN(scaleDot) ? (double?)null : scaleDot;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }

            // Copy out data before returning
            try
            {
                TargetLocations = new List<Point2D>(targetLocations);
                CornerLocations = new List<Point2D>(cornerLocations);
                SymAverageTargetLocation = new Point2D(_symAverageTargetLocation.X, _symAverageTargetLocation.Y);
            }
            catch
            {
                return false;
            }

            return ClusterFound;
        }

        public void ResetClusterCount()
        {
            ClusterPredictedCount = 0;
        }

        /// <summary>
        /// Compares the top-left 3×3 entries for exact equality. Both matrices must be at least 3×3
        /// and the stored one non-null; otherwise this throws.
        /// </summary>
        public bool TransformsAreSame(double[][] matrix)
        {
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    if (matrix[i][j] != LastGoodPredictedPerspectiveTransform[i][j])
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Recreates the private working lists that FindImagePoints clears, and replaces any
        /// deserialized point lists with empty ones.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext ctx)
        {
            targetLocations = new List<Point2D>();
            TargetLocations = new List<Point2D>();
            cornerLocations = new List<Point2D>();
            CornerLocations = new List<Point2D>();
        }
    }
}
