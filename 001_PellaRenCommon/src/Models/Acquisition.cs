using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SMR.CV;
using System.Drawing;
using System.Windows.Media.Imaging;
using EZMetrology.Extensions;
using EZMetrology.Utils;
using PellaRen.Common.Extensions;
using PellaRen.Common.Managers;
using PellaRen.Common.Models.Utilites;
using PellaRen.Common.Utilities;
using PellaRen.Common.Utilites;
using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.Enums;
using EZMetrology.MVVM;
namespace PellaRen.Common.Models;
public class Acquisition : BindableBase
{
        public enum ExposureAdjustmentDirection
        {
                UP = 0,
                DOWN = 1
        }

        /// <summary>
        /// CalculateAndSetExposure picks one of these per camera each frame from the state of that
        /// camera's clusters. Focused is chosen when all are found, Searching when all are in the
        /// not-found search mode, and Controlled otherwise. Focused steers the mean grayscale
        /// toward a target, while Controlled and Searching step the exposure up and down between
        /// grayscale limits of 50 to 200 and 10 to 240.
        /// </summary>
        public enum ExposureModes
        {
                Focused,
                Controlled,
                Searching
        }

        /// <summary>
        /// Reloads camera.FramesUntilNextExposureChange after every exposure write. The counter is
        /// decremented once per call, and a write is allowed only when it is below zero. Starting
        /// from 8, the ninth following frame is therefore the first that may change exposure again,
        /// unless the solar jump rule in CalculateAndSetExposure forces the counter to -1 sooner.
        /// </summary>
        public const int FRAME_TIMEOUT_EXPOSURECHANGE = 8;

        /// <summary>
        /// Camera pairs known to this acquisition. Ensembles refer to one through LinkedCameraId,
        /// which is matched against CameraPair.Id, and image saving finds each pair's cameras by
        /// serial number.
        /// </summary>
        public List<CameraPair> CameraPairCollection;

        /// <summary>
        /// Trackers whose pose is averaged each frame from their found ensembles; an ensemble feeds
        /// a tracker when its LinkedTrackerId equals Tracker.Id. Cloud sorting rewrites
        /// LinkedTrackerId, so the tracker an ensemble feeds can change between frames.
        /// </summary>
        public List<Tracker> TrackerCollection;

        /// <summary>
        /// Tracker groups; the group Type selects how DelegateTasks sorts and fits each one. For
        /// Cloud groups the first entry of ListOfTrackerID is the center tracker and the rest are
        /// satellites, and GetCloudEnsembles, SortPointTrackers and AddToMeasurements rely on that
        /// order.
        /// </summary>
        public List<TrackerGroup> TrackerGroupCollection;

        /// <summary>
        /// Each ensemble links a tracker (LinkedTrackerId) and a camera pair (LinkedCameraId) and
        /// holds ClusterA for camera A and ClusterB for camera B. Structured, starburst and cloud
        /// sorting reassign which Cluster object each ensemble holds, so a cluster reference taken
        /// before sorting may belong to another ensemble afterwards.
        /// </summary>
        public List<Ensemble> EnsembleCollection;

        /// <summary>
        /// Values of ProcessorSettings.ThresholdSearchMode that this class tests: 0 marks a
        /// confirmed cluster and 4 a cluster that is not found. DelegateTasks writes 4 together
        /// with ThresholdAttempts 0 when it discards a duplicate detection. The starburst checks
        /// count modes below 4 as not lost.
        /// </summary>
        private const int CLUSTER_CONFIRMED_INDEX = 0;

        private const int CLUSTER_LOST_CALCULATE_INDEX = 2;

        private const int CLUSTER_NOT_FOUND_INDEX = 4;

        /// <summary>
        /// Pixel tolerance for AreTheSameROI during duplicate removal. Found regions whose left and
        /// top edges each differ by at most 1 are treated as the same detection, so (100, 50) and
        /// (101, 49) match, while (102, 50) and (100, 50) do not.
        /// </summary>
        private const int SAME_ROI_TOL = 1;

        private List<double> _nom0x = new List<double>();

        private List<double> _nom1x = new List<double>();

        private List<double> _nom2x = new List<double>();

        private List<double> _nom3x = new List<double>();

        private bool SortedThisFrame = false;

        /// <summary>
        /// Starburst groups that were re-sorted in the current frame. The set is cleared before the
        /// sorting step and filled under a lock, because camera pairs are sorted in parallel.
        /// CalculateCones reads it: a bad cone fit for a group in this set rolls the group back to
        /// its pre-sort clusters instead of discarding points.
        /// </summary>
        private readonly HashSet<TrackerGroup> groupsSortedThisFrame = new HashSet<TrackerGroup>();

        private List<Task> setOfTasks = new List<Task>();

        /// <summary>
        /// Signalled whenever no frame is being processed. It starts set, so a wait before the
        /// first frame returns at once. DelegateTasks resets it on entry and sets it again in its
        /// finally block, including on early returns and exceptions.
        /// </summary>
        private readonly ManualResetEventSlim delegateTasksNotRunning = new ManualResetEventSlim(true);

        /// <summary>
        /// Signalled only while DelegateTasks runs. It starts unset and is reset in the finally
        /// block before delegateTasksNotRunning is set again.
        /// </summary>
        private readonly ManualResetEventSlim delegateTasksIsRunning = new ManualResetEventSlim(false);

        /// <summary>
        /// Static, so every Acquisition instance shares it; it serializes appends to the CSV file
        /// written by LogPredictiveOldA. newLocker plays the same role for LogPredictiveNewA.
        /// </summary>
        private static ReaderWriterLock oldLocker = new ReaderWriterLock();

        private static ReaderWriterLock newLocker = new ReaderWriterLock();

        private List<IntPtr> camAImgPtrs = new List<IntPtr>();

        private List<IntPtr> camBImgPtrs = new List<IntPtr>();

        private IntPtr camAPrev = IntPtr.Zero;

        private IntPtr camBPrev = IntPtr.Zero;

        /// <summary>
        /// Master switch for the freeze options. Each Freeze property below is true only while
        /// Frozen is true and the matching App.Current option is set, so clearing Frozen releases
        /// region, exposure and threshold at once.
        /// </summary>
        public bool Frozen { get; set; }

        private bool FreezeRegion => App.Current.IsFreezeRegionSet && Frozen;

        private bool FreezeExposure => App.Current.IsFreezeExposureSet && Frozen;

        private bool FreezeThreshold => App.Current.IsFreezeThresholdSet && Frozen;

        /// <summary>
        /// These settings are read from App.Current on every access. DelegateTasks copies them into
        /// both clusters of every ensemble at the start of each frame, so a changed setting takes
        /// effect on the next frame.
        /// </summary>
        private int RegionOfInterestTolerance => App.Current.RoiTol;

        private double MinBlobScale => App.Current.MinBlobScale;

        private double MaxBlobScale => App.Current.MaxBlobScale;

        private double MinDotScale => App.Current.MinDotScale;

        private double MaxDotScale => App.Current.MaxDotScale;

        private int ROIPaddingHeight => App.Current.ROIPaddingHeight;

        private int ROIPaddingWidth => App.Current.ROIPaddingWidth;

        private double NominalMatchQuality => App.Current.ActualNominalSortQuality;

        private double MatchQualityUncertainty => App.Current.UncertainSortQuality;

        /// <summary>
        /// Upper bound on MatchCandidate.Quality accepted by SortPointTrackers; any single matched
        /// pair above it rejects the whole sort. For example, a nominal quality of 0.2 with an
        /// uncertainty factor of 1.5 gives a limit of 0.3.
        /// </summary>
        private double MatchQualityLimit => NominalMatchQuality * MatchQualityUncertainty;

        public bool SaveReferenceImages { get; set; }

        /// <summary>
        /// When true, DelegateTasks calls SaveImagesImproved at the end of every frame. That method
        /// writes only while SaveImagesCnt is positive and SaveImagesDir is set, and counts
        /// SaveImagesCnt down by one per call that writes.
        /// </summary>
        public bool SampleImages { get; set; }

        public string SaveImagesDir { get; set; }

        public int SaveImagesCnt { get; set; }

        /// <summary>
        /// The instance keeps no references to outside objects; settings, hardware and session data
        /// are read through App.Current, App.HardwareInterface, App.ActiveSession and
        /// MainViewModel.Current each time they are needed. Frozen starts false, so no freeze
        /// option applies until it is set.
        /// </summary>
        public Acquisition(Guid sessionId)
        {
                CameraPairCollection = new List<CameraPair>();
                TrackerCollection = new List<Tracker>();
                TrackerGroupCollection = new List<TrackerGroup>();
                EnsembleCollection = new List<Ensemble>();
                Frozen = false;
        }

        /// <summary>
        /// Yields the ensembles of all cloud satellites. Skip(1) drops each Cloud group's first
        /// tracker ID, the center tracker, and the remaining IDs are joined to ensembles by
        /// LinkedTrackerId, limited to one camera pair when cameraPair is given. The query is
        /// deferred and re-evaluated on every enumeration. Because SortPointTrackers rewrites
        /// LinkedTrackerId, callers that need a stable set copy it to a list first, as
        /// DelegateTasks does. A tracker listed in two cloud groups yields its ensembles twice.
        /// </summary>
        private IEnumerable<Ensemble> GetCloudEnsembles(CameraPair cameraPair = null)
        {
                return from id in (from cloudGroup in TrackerGroupCollection
                                   where cloudGroup.Type == TrackerGroupType.Cloud
                                   from trackerId in cloudGroup.ListOfTrackerID.Skip(1)
                                   select trackerId)
                       join ens in EnsembleCollection.Where((Ensemble e) => cameraPair == null || cameraPair.Id == e.LinkedCameraId)
                               on id equals ens.LinkedTrackerId
                       select ens;
        }

        /// <summary>
        /// Blocks with no timeout until no frame is being processed. It returns at once if no frame
        /// has started or the last one has ended.
        /// </summary>
        public void WaitUntilDelegateTasksNotRunning()
        {
                delegateTasksNotRunning.Wait();
        }

        /// <summary>
        /// Waits up to 5 seconds for a frame to be in progress and then waits without limit for it
        /// to end. If a frame is already running, the first wait returns immediately. If none
        /// starts within 5 seconds, the method returns without waiting further.
        /// </summary>
        public void WaitUntilDelegateTasksCompletes()
        {
                if (delegateTasksIsRunning.Wait(TimeSpan.FromSeconds(5.0)))
                {
                        WaitUntilDelegateTasksNotRunning();
                }
        }

        /// <summary>
        /// Processes one frame. imageAPtr and imageBPtr are read only when AppIsImporting is true;
        /// live frames come from each camera's buffer, looked up by port. The steps run in a fixed
        /// order because each uses what the one before produced: search, duplicate removal,
        /// sorting, exposure, ensemble pose, tracker pose, group fit, referencing, recording, ROI
        /// prediction and streaming. offsetA and offsetB are passed to every
        /// Ensemble.CalculateEnsemble call.
        /// </summary>
        public void DelegateTasks(IntPtr imageAPtr, IntPtr imageBPtr, Point2D offsetA, Point2D offsetB)
        {
                try
                {
                        // NotRunning is reset before IsRunning is set. A thread woken by
                        // WaitUntilDelegateTasksCompletes therefore already finds NotRunning
                        // cleared and blocks until the finally block runs.
                        delegateTasksNotRunning.Reset();
                        delegateTasksIsRunning.Set();
                        // With no ensembles the frame ends here. The finally block still restores
                        // both events, and no capture start or end signal is sent.
                        if (EnsembleCollection.Count == 0)
                        {
                                return;
                        }
                        // While recording, SignalCaptureStart and SignalCaptureEnd bracket only
                        // the cluster search below.
                        if (MainViewModel.Current.AppManager.AppIsRecording)
                        {
                                App.HardwareInterface.SignalCaptureStart();
                        }
                        // Both clusters of every ensemble get the same freeze flags, blob and dot
                        // scale ranges and ROI tolerance. These are copied fresh each frame,
                        // before the search reads them.
                        foreach (Ensemble ensemble in EnsembleCollection)
                        {
                                ensemble.ClusterA.ProcessorSettings.FixExposure = (ensemble.ClusterB.ProcessorSettings.FixExposure = FreezeExposure);
                                ensemble.ClusterA.ProcessorSettings.FixRoi = (ensemble.ClusterB.ProcessorSettings.FixRoi = FreezeRegion);
                                ensemble.ClusterA.ProcessorSettings.FixThreshold = (ensemble.ClusterB.ProcessorSettings.FixThreshold = FreezeThreshold);
                                ensemble.ClusterA.ProcessorSettings.ScaleBlobMin = (ensemble.ClusterB.ProcessorSettings.ScaleBlobMin = MinBlobScale);
                                ensemble.ClusterA.ProcessorSettings.ScaleBlobMax = (ensemble.ClusterB.ProcessorSettings.ScaleBlobMax = MaxBlobScale);
                                ensemble.ClusterA.ProcessorSettings.ScaleDotMin = (ensemble.ClusterB.ProcessorSettings.ScaleDotMin = MinDotScale);
                                ensemble.ClusterA.ProcessorSettings.ScaleDotMax = (ensemble.ClusterB.ProcessorSettings.ScaleDotMax = MaxDotScale);
                                ensemble.ClusterA.ProcessorSettings.RegionOfInterestTolerance = (ensemble.ClusterB.ProcessorSettings.RegionOfInterestTolerance = RegionOfInterestTolerance);
                        }
                        // Each buffer is fetched once per camera port, so several ensembles
                        // sharing a camera reuse one buffer; for example, three ensembles on ports
                        // 0 and 1 cause two GetCameraBufferPtr calls. The map stays empty while
                        // importing, which is why the import branch below does not index it.
                        Dictionary<int, IntPtr> portToFrameBuffer = new Dictionary<int, IntPtr>();
                        if (!MainViewModel.Current.AppManager.AppIsImporting)
                        {
                                foreach (Ensemble ensemble in EnsembleCollection)
                                {
                                        if (!portToFrameBuffer.ContainsKey(ensemble.CameraA.Port))
                                        {
                                                portToFrameBuffer[ensemble.CameraA.Port] = App.HardwareInterface.GetCameraBufferPtr(ensemble.CameraA);
                                        }
                                        if (!portToFrameBuffer.ContainsKey(ensemble.CameraB.Port))
                                        {
                                                portToFrameBuffer[ensemble.CameraB.Port] = App.HardwareInterface.GetCameraBufferPtr(ensemble.CameraB);
                                        }
                                }
                        }
                        // One work item per cluster: every ClusterA with its camera A buffer and
                        // ROI offset, followed by every ClusterB with camera B's. In import mode
                        // all A clusters share imageAPtr and all B clusters share imageBPtr.
                        IEnumerable<(Cluster Cluster, IntPtr ImageBuffer, int RoiOffset)> clusterSearches;
                        if (MainViewModel.Current.AppManager.AppIsImporting)
                        {
                                clusterSearches = (from ens in EnsembleCollection
                                              select (ens.ClusterA, imageAPtr, ens.CameraA.ROIOffset)).Concat(from ens in EnsembleCollection
                                                                                                             select (ens.ClusterB, imageBPtr, ens.CameraB.ROIOffset));
                        }
                        else
                        {
                                clusterSearches = (from ens in EnsembleCollection
                                              select (ens.ClusterA, portToFrameBuffer[ens.CameraA.Port], ens.CameraA.ROIOffset)).Concat(from ens in EnsembleCollection
                                                                                                                                       select (ens.ClusterB, portToFrameBuffer[ens.CameraB.Port], ens.CameraB.ROIOffset));
                        }
                        // Clusters are searched concurrently. A work item with a zero buffer is
                        // skipped, so that cluster is not searched in this frame.
                        Parallel.ForEach(clusterSearches, delegate ((Cluster Cluster, IntPtr ImageBuffer, int RoiOffset) work)
                        {
                                if (!(work.ImageBuffer == IntPtr.Zero))
                                {
                                        work.Cluster.FindImagePoints(work.ImageBuffer, work.RoiOffset, MainViewModel.Current.AppManager.AppIsImporting, false);
                                }
                        });
                        if (MainViewModel.Current.AppManager.AppIsRecording)
                        {
                                App.HardwareInterface.SignalCaptureEnd();
                        }
                        // Duplicate removal runs only while the region is not frozen. Forbidden
                        // regions and predicted flags are cleared on every cluster first, because
                        // they are rebuilt each frame: forbidden regions below, and predicted
                        // flags by the ROI prediction step near the end of the frame.
                        if (!FreezeRegion)
                        {
                                foreach (Ensemble ensemble in EnsembleCollection)
                                {
                                        ensemble.ClusterA.ForbiddenROIs.Clear();
                                        ensemble.ClusterB.ForbiddenROIs.Clear();
                                        ensemble.ClusterA.ClusterPredicted = false;
                                        ensemble.ClusterB.ClusterPredicted = false;
                                }
                                // Only camera pairs with NeedsForbiddenZones are checked. Every
                                // ordered pair of different ensembles on the same camera pair is
                                // compared, first on camera A and then on camera B, so each pair
                                // of clusters is examined from both sides.
                                foreach (CameraPair cameraPair in from cp in CameraPairCollection
                                                                  where cp.NeedsForbiddenZones
                                                                  select cp)
                                {
                                        IEnumerable<Ensemble> cameraEnsembles = from es in EnsembleCollection
                                                                                where es.LinkedCameraId == cameraPair.Id
                                                                                select es;
                                        foreach (Ensemble current in cameraEnsembles)
                                        {
                                                // Camera A duplicates. When both found regions start
                                                // within SAME_ROI_TOL of each other, the other
                                                // cluster is reset to a full-image search in
                                                // not-found mode, and its local region becomes the
                                                // image size. Then, if the other region contains the
                                                // current one and neither starts at x 0 or at the
                                                // camera ROI's X, the current cluster is reset the
                                                // same way. Otherwise the current region is added to
                                                // the other cluster's forbidden regions.
                                                if (current.ClusterA.ClusterFound)
                                                {
                                                        foreach (Ensemble other in cameraEnsembles.Where((Ensemble oFE) => oFE.LinkedCameraId == current.LinkedCameraId && oFE.LinkedTrackerId != current.LinkedTrackerId))
                                                        {
                                                                Rectangle foundRegion = current.ClusterA.FoundRegion;
                                                                Rectangle otherFoundRegion = other.ClusterA.FoundRegion;
                                                                Rectangle roi = current.CameraA.Roi;
                                                                if (AreTheSameROI(foundRegion, otherFoundRegion, SAME_ROI_TOL))
                                                                {
                                                                        other.ClusterA.ClusterFound = false;
                                                                        // Updating the local copy as well means the
                                                                        // containment test below compares against the full
                                                                        // image, which holds the current region. If the
                                                                        // image rectangle starts at x 0, the edge test then
                                                                        // fails, so the current region is forbidden to the
                                                                        // reset cluster. For example, two clusters both
                                                                        // found at (100, 50) end with one kept and the other
                                                                        // searching the full image with that region
                                                                        // forbidden.
                                                                        otherFoundRegion = (other.ClusterA.FoundRegion = current.ClusterA.ProcessorSettings.ImageSize);
                                                                        other.ClusterA.SearchRegion = current.ClusterA.ProcessorSettings.ImageSize;
                                                                        other.ClusterA.ProcessorSettings.ThresholdSearchMode = CLUSTER_NOT_FOUND_INDEX;
                                                                        other.ClusterA.ProcessorSettings.ThresholdAttempts = 0;
                                                                }
                                                                bool contained = otherFoundRegion.Contains(foundRegion);
                                                                // Containment is ignored when either region starts
                                                                // at x 0 or at the camera ROI's left edge. In that
                                                                // case the current region is only forbidden to the
                                                                // other cluster.
                                                                bool notAtEdge = foundRegion.X != 0 && foundRegion.X != roi.X && otherFoundRegion.X != 0 && otherFoundRegion.X != roi.X;
                                                                if (contained && notAtEdge)
                                                                {
                                                                        current.ClusterA.ClusterFound = false;
                                                                        current.ClusterA.FoundRegion = current.ClusterA.ProcessorSettings.ImageSize;
                                                                        current.ClusterA.SearchRegion = current.ClusterA.ProcessorSettings.ImageSize;
                                                                        current.ClusterA.ProcessorSettings.ThresholdSearchMode = CLUSTER_NOT_FOUND_INDEX;
                                                                        current.ClusterA.ProcessorSettings.ThresholdAttempts = 0;
                                                                }
                                                                else
                                                                {
                                                                        other.ClusterA.ForbiddenROIs.Add(foundRegion);
                                                                }
                                                        }
                                                }
                                                // Camera B repeats the camera A rules using camera
                                                // B's ROI. An ensemble whose B cluster is not found
                                                // moves straight to the next ensemble.
                                                if (!current.ClusterB.ClusterFound)
                                                {
                                                        continue;
                                                }
                                                foreach (Ensemble other in cameraEnsembles.Where((Ensemble oFE) => oFE.LinkedCameraId == current.LinkedCameraId && oFE.LinkedTrackerId != current.LinkedTrackerId))
                                                {
                                                        Rectangle foundRegion = current.ClusterB.FoundRegion;
                                                        Rectangle otherFoundRegion = other.ClusterB.FoundRegion;
                                                        Rectangle roi = current.CameraB.Roi;
                                                        if (AreTheSameROI(foundRegion, otherFoundRegion, SAME_ROI_TOL))
                                                        {
                                                                other.ClusterB.ClusterFound = false;
                                                                otherFoundRegion = (other.ClusterB.FoundRegion = current.ClusterB.ProcessorSettings.ImageSize);
                                                                other.ClusterB.SearchRegion = current.ClusterB.ProcessorSettings.ImageSize;
                                                                other.ClusterB.ProcessorSettings.ThresholdSearchMode = CLUSTER_NOT_FOUND_INDEX;
                                                                other.ClusterB.ProcessorSettings.ThresholdAttempts = 0;
                                                        }
                                                        bool contained = otherFoundRegion.Contains(foundRegion);
                                                        bool notAtEdge = foundRegion.X != 0 && foundRegion.X != roi.X && otherFoundRegion.X != 0 && otherFoundRegion.X != roi.X;
                                                        if (contained && notAtEdge)
                                                        {
                                                                current.ClusterB.ClusterFound = false;
                                                                current.ClusterB.FoundRegion = current.ClusterB.ProcessorSettings.ImageSize;
                                                                current.ClusterB.SearchRegion = current.ClusterB.ProcessorSettings.ImageSize;
                                                                current.ClusterB.ProcessorSettings.ThresholdSearchMode = CLUSTER_NOT_FOUND_INDEX;
                                                                current.ClusterB.ProcessorSettings.ThresholdAttempts = 0;
                                                        }
                                                        else
                                                        {
                                                                other.ClusterB.ForbiddenROIs.Add(foundRegion);
                                                        }
                                                }
                                        }
                                }
                        }
                        // Passed to ApplyTransformAndSetROI in the prediction step below.
                        bool LogPredictive = false;
                        // Per-frame sorting state is reset before the camera pairs are sorted.
                        SortedThisFrame = false;
                        groupsSortedThisFrame.Clear();
                        // Since FreezeRegion can only be true while Frozen is, this condition
                        // equals !FreezeRegion: sorting runs unless the region is frozen.
                        if (!Frozen || (Frozen && !FreezeRegion))
                        {
                                // Camera pairs are sorted concurrently. Each iteration handles the
                                // structured, starburst and cloud groups for the ensembles on its
                                // own camera pair.
                                Parallel.ForEach(CameraPairCollection, delegate (CameraPair cp)
                                {
                                        // A structured group is handled on a camera pair only when
                                        // exactly three of its ensembles are on that pair. It is
                                        // sorted once, when all six clusters are found and it is
                                        // not already sorted. Any missing cluster clears the
                                        // sorted flags, so the group is sorted again on the next
                                        // full detection.
                                        foreach (TrackerGroup structuredGroup in from t in TrackerGroupCollection
                                                                                 where t.Type == TrackerGroupType.Structured
                                                                                 select t)
                                        {
                                                List<Ensemble> groupEnsembles = new List<Ensemble>();
                                                groupEnsembles.AddRange((from ens in EnsembleCollection
                                                        where ens.LinkedCameraId == cp.Id && structuredGroup.ListOfTrackerID.Contains(ens.LinkedTrackerId)
                                                        select ens).Distinct());
                                                if (groupEnsembles.Count == 3)
                                                {
                                                        if (groupEnsembles.All((Ensemble e) => e.ClusterA.ClusterFound && e.ClusterB.ClusterFound))
                                                        {
                                                                if (!structuredGroup.IsSorted)
                                                                {
                                                                        SortStructuredEnsembles(groupEnsembles);
                                                                        structuredGroup.IsSorted = true;
                                                                        groupEnsembles.ForEach(delegate (Ensemble x)
                                                                        {
                                                                                x.EnsembleSorted = true;
                                                                        });
                                                                }
                                                        }
                                                        else
                                                        {
                                                                structuredGroup.IsSorted = false;
                                                                groupEnsembles.ForEach(delegate (Ensemble x)
                                                                {
                                                                        x.EnsembleSorted = false;
                                                                });
                                                        }
                                                }
                                        }
                                        // A starburst group is sorted on a camera pair only when
                                        // all nine of its ensembles there are found on both
                                        // cameras and the group is not already sorted.
                                        foreach (TrackerGroup starburstGroup in from t in TrackerGroupCollection
                                                                                where t.Type == TrackerGroupType.StructuredStarburst
                                                                                select t)
                                        {
                                                List<Ensemble> starburstEnsembles = (from ens in EnsembleCollection
                                                        where ens.LinkedCameraId == cp.Id
                                                        select ens into ens
                                                        where starburstGroup.ListOfTrackerID.Contains(ens.LinkedTrackerId)
                                                        select ens).Distinct().ToList();
                                                if (starburstEnsembles.Count == 9 && starburstEnsembles.All((Ensemble e) => e.ClusterA.ClusterFound && e.ClusterB.ClusterFound))
                                                {
                                                        if (!starburstGroup.IsSorted)
                                                        {
                                                                SortStarBurstEnsembles(starburstEnsembles);
                                                                SortedThisFrame = true;
                                                                // Other camera-pair iterations may add to the set at
                                                                // the same time.
                                                                lock (groupsSortedThisFrame)
                                                                {
                                                                        groupsSortedThisFrame.Add(starburstGroup);
                                                                }
                                                                // A fresh sort ends any prediction timeout and
                                                                // resets each cluster's count.
                                                                starburstGroup.PredictionTimedOut = false;
                                                                starburstGroup.IsSorted = true;
                                                                foreach (Ensemble sortedEnsemble in starburstEnsembles)
                                                                {
                                                                        sortedEnsemble.EnsembleSorted = true;
                                                                        sortedEnsemble.ClusterA.ResetClusterCount();
                                                                        sortedEnsemble.ClusterB.ResetClusterCount();
                                                                }
                                                        }
                                                }
                                                else if (starburstEnsembles.Count > 0)
                                                {
                                                        int searchingCount = starburstEnsembles.Count((Ensemble x) => x.ClusterA.ProcessorSettings.ThresholdSearchMode < CLUSTER_NOT_FOUND_INDEX && x.ClusterB.ProcessorSettings.ThresholdSearchMode < CLUSTER_NOT_FOUND_INDEX);
                                                        if (searchingCount < 4)
                                                        {
                                                                starburstGroup.IsSorted = false;
                                                                starburstEnsembles.ForEach(delegate (Ensemble ens)
                                                                {
                                                                        ens.EnsembleSorted = false;
                                                                });
                                                        }
                                                        SortedThisFrame = false;
                                                }
                                        }
                                        // The satellite list is copied, so later LinkedTrackerId
                                        // changes cannot alter it during this iteration. With zero
                                        // or one satellite on this camera pair, the return ends
                                        // only this pair's iteration, after its structured and
                                        // starburst groups are done.
                                        List<Ensemble> cloudEnsembleList = new List<Ensemble>(GetCloudEnsembles(cp));
                                        if (cloudEnsembleList.Count <= 1)
                                        {
                                                return;
                                        }
                                        // A satellite not found on a camera gets a lost flag. The
                                        // flag stays set until a successful cloud sort clears it.
                                        foreach (Ensemble cloudEnsemble in cloudEnsembleList)
                                        {
                                                TrackTrackerIfLost(cloudEnsemble.ClusterA);
                                                TrackTrackerIfLost(cloudEnsemble.ClusterB);
                                        }
                                        // A cloud sort is attempted when every satellite is found
                                        // and confirmed on both cameras and at least one is not
                                        // yet sorted. If SortPointTrackers returns false, nothing
                                        // is marked here, so the sort is tried again next frame.
                                        bool anyUnsorted = cloudEnsembleList.Any((Ensemble e) => !e.IsCloudSorted);
                                        bool allSortable = cloudEnsembleList.All(IsCloudSortable);
                                        if (allSortable && anyUnsorted)
                                        {
                                                if (SortPointTrackers(cloudEnsembleList, cp))
                                                {
                                                        foreach (Ensemble sortedEnsemble in cloudEnsembleList)
                                                        {
                                                                sortedEnsemble.IsCloudSorted = true;
                                                                sortedEnsemble.ClusterA.CloudTrackerWasLost = false;
                                                                sortedEnsemble.ClusterB.CloudTrackerWasLost = false;
                                                        }
                                                }
                                        }
                                        else
                                        {
                                                // When no sort is attempted, the satellites are
                                                // marked unsorted once more than one of them has
                                                // been lost on the same camera since the last sort.
                                                // For example, one satellite lost on A and one lost
                                                // on B keep the sort. Two lost on A force a new sort
                                                // once all satellites are visible and confirmed
                                                // again.
                                                int lostCountA = cloudEnsembleList.Count((Ensemble e) => e.ClusterA.CloudTrackerWasLost);
                                                int lostCountB = cloudEnsembleList.Count((Ensemble e) => e.ClusterB.CloudTrackerWasLost);
                                                if (lostCountB > 1 || lostCountA > 1)
                                                {
                                                        foreach (Ensemble unsortedEnsemble in cloudEnsembleList)
                                                        {
                                                                unsortedEnsemble.IsCloudSorted = false;
                                                        }
                                                }
                                        }
                                });
                        }
                        // Exposure is adjusted after sorting and before pose calculation, from the
                        // grayscale and search results of this frame's search, unless exposure is
                        // frozen.
                        if (!FreezeExposure)
                        {
                                DetermineCameraExposure(App.HardwareInterface);
                        }
                        // Each ensemble's found and lost flags are set here. With both clusters
                        // found, the pose is calculated, and the ensemble counts as found only if
                        // the calculation succeeds and both clusters are in confirmed mode 0.
                        // Otherwise the ensemble is lost when either cluster is in not-found mode
                        // 4; when neither is, it is neither found nor lost. First throws if the
                        // linked camera pair or tracker is missing from the collections.
                        Parallel.ForEach(EnsembleCollection, delegate (Ensemble es, ParallelLoopState _, long i)
                        {
                                bool foundA = es.ClusterA.ClusterFound;
                                bool foundB = es.ClusterB.ClusterFound;
                                if (foundA && foundB)
                                {
                                        bool confirmedA = es.ClusterA.ProcessorSettings.ThresholdSearchMode == CLUSTER_CONFIRMED_INDEX;
                                        bool confirmedB = es.ClusterB.ProcessorSettings.ThresholdSearchMode == CLUSTER_CONFIRMED_INDEX;
                                        bool calculated = es.CalculateEnsemble(CameraPairCollection.First((CameraPair cp) => cp.Id == es.LinkedCameraId), TrackerCollection.First((Tracker t) => t.Id == es.LinkedTrackerId), offsetA, offsetB);
                                        bool confirmed = confirmedA && confirmedB;
                                        es.EnsembleFound = calculated && confirmed;
                                        es.EnsembleLost = false;
                                }
                                else
                                {
                                        bool notFoundA = es.ClusterA.ProcessorSettings.ThresholdSearchMode == CLUSTER_NOT_FOUND_INDEX;
                                        bool notFoundB = es.ClusterB.ProcessorSettings.ThresholdSearchMode == CLUSTER_NOT_FOUND_INDEX;
                                        es.EnsembleLost = notFoundA || notFoundB;
                                        es.EnsembleFound = false;
                                }
                        });
                        // A tracker's pose is the element-by-element mean of CurrentPosition over
                        // its found ensembles; for example, translations with X of 10 and 12 give
                        // X 11. With no found ensemble, the translation and LiveImageError are NaN
                        // and the rotation part is the identity. RefApplied is cleared here and
                        // set again after location references are applied.
                        Parallel.ForEach(TrackerCollection, delegate (Tracker tr)
                        {
                                tr.CurrentTransformation = default(System.Numerics.Matrix4x4);
                                List<System.Numerics.Matrix4x4> positions = new List<System.Numerics.Matrix4x4>();
                                List<double> errors = new List<double>();
                                foreach (Ensemble foundEnsemble in from e in EnsembleCollection
                                                                   where e.LinkedTrackerId == tr.Id && e.EnsembleFound
                                                                   select e)
                                {
                                        positions.Add(foundEnsemble.CurrentPosition);
                                        errors.Add(foundEnsemble.CurrentTransformationError);
                                }
                                tr.RefApplied = false;
                                if (positions.Count != 0)
                                {
                                        tr.CurrentTransformation = new System.Numerics.Matrix4x4(positions.Average((System.Numerics.Matrix4x4 e) => e.M11), positions.Average((System.Numerics.Matrix4x4 e) => e.M12), positions.Average((System.Numerics.Matrix4x4 e) => e.M13), positions.Average((System.Numerics.Matrix4x4 e) => e.M14), positions.Average((System.Numerics.Matrix4x4 e) => e.M21), positions.Average((System.Numerics.Matrix4x4 e) => e.M22), positions.Average((System.Numerics.Matrix4x4 e) => e.M23), positions.Average((System.Numerics.Matrix4x4 e) => e.M24), positions.Average((System.Numerics.Matrix4x4 e) => e.M31), positions.Average((System.Numerics.Matrix4x4 e) => e.M32), positions.Average((System.Numerics.Matrix4x4 e) => e.M33), positions.Average((System.Numerics.Matrix4x4 e) => e.M34), positions.Average((System.Numerics.Matrix4x4 e) => e.M41), positions.Average((System.Numerics.Matrix4x4 e) => e.M42), positions.Average((System.Numerics.Matrix4x4 e) => e.M43), positions.Average((System.Numerics.Matrix4x4 e) => e.M44));
                                        tr.LiveImageError = errors.Average();
                                }
                                else
                                {
                                        tr.CurrentTransformation = System.Numerics.Matrix4x4.CreateTranslation(float.NaN, float.NaN, float.NaN);
                                        tr.LiveImageError = double.NaN;
                                }
                        });
                        // Groups are fitted in parallel. ensembleList holds the ensembles of all
                        // the group's trackers on every camera pair, in EnsembleCollection order.
                        Parallel.ForEach(from g in TrackerGroupCollection
                                where g.ListOfTrackerID.Count > 0
                                select g, delegate (TrackerGroup tg)
                        {
                                List<Ensemble> ensembleList = EnsembleCollection.Where((Ensemble ens) => tg.ListOfTrackerID.Contains(ens.LinkedTrackerId)).ToList();
                                // A structured group is fitted only when all its ensembles are
                                // found and none has a NaN translation. A NaN translation marks
                                // the group not found.
                                if (tg.Type == TrackerGroupType.Structured)
                                {
                                        if (ensembleList.All((Ensemble ens) => ens.EnsembleFound))
                                        {
                                                tg.TrackerGroupFound = true;
                                                if (!ensembleList.Any((Ensemble e) => double.IsNaN(e.CurrentPosition.Translation.X)) && !ensembleList.Any((Ensemble e) => double.IsNaN(e.CurrentPosition.Translation.Y)) && !ensembleList.Any((Ensemble e) => double.IsNaN(e.CurrentPosition.Translation.Z)))
                                                {
                                                        CalculateCones(tg, new List<int>());
                                                }
                                                else
                                                {
                                                        tg.TrackerGroupFound = false;
                                                }
                                        }
                                        return;
                                }
                                if (tg.Type == TrackerGroupType.StructuredStarburst)
                                {
                                        // A starburst group needs at least four ensembles that are
                                        // both found and sorted. The others are passed to
                                        // CalculateCones by their index in ensembleList, highest
                                        // first; for example, with indices 2 and 7 missing the
                                        // list is [7, 2].
                                        int sortedFoundCount = ensembleList.Count((Ensemble x) => x.EnsembleFound && x.EnsembleSorted);
                                        if (sortedFoundCount >= 4)
                                        {
                                                List<int> ensemblesToRemove = (from x in ensembleList.Select((Ensemble ensemble, int index) => (Ensemble: ensemble, Index: index)).Where(((Ensemble Ensemble, int Index) x) => !x.Ensemble.EnsembleFound || !x.Ensemble.EnsembleSorted)
                                                        select x.Index).Reverse().ToList();
                                                tg.TrackerGroupFound = true;
                                                if (!ensembleList.Any((Ensemble e) => double.IsNaN(e.CurrentPosition.Translation.X) || double.IsNaN(e.CurrentPosition.Translation.Y) || double.IsNaN(e.CurrentPosition.Translation.Z)))
                                                {
                                                        CalculateCones(tg, ensemblesToRemove);
                                                }
                                                else
                                                {
                                                        tg.TrackerGroupFound = false;
                                                }
                                        }
                                        else
                                        {
                                                tg.TrackerGroupFound = false;
                                        }
                                        return;
                                }
                                // A cloud group is located when two conditions hold: every
                                // non-center ensemble of the group has a defined translation, and
                                // every cloud satellite ensemble in the acquisition, across all
                                // groups and camera pairs, is cloud sorted. The fit then uses
                                // CalculateTrackerGroup.
                                if (tg.Type == TrackerGroupType.Cloud)
                                {
                                        Guid centerTrackerId = tg.ListOfTrackerID.FirstOrDefault();
                                        IEnumerable<Ensemble> satelliteEnsembles = ensembleList.Where((Ensemble ens) => ens.LinkedTrackerId != centerTrackerId);
                                        IEnumerable<Ensemble> cloudEnsembles = GetCloudEnsembles();
                                        bool cloudValid = satelliteEnsembles.All((Ensemble e) => !IsInvalidCurrentPosition(e)) && cloudEnsembles.All((Ensemble e) => e.IsCloudSorted);
                                        tg.TrackerGroupFound = cloudValid;
                                        if (cloudValid)
                                        {
                                                CalculateTrackerGroup(tg);
                                        }
                                        return;
                                }
                                // Groups of any other type need every ensemble found and defined
                                // translations before CalculateTrackerGroup runs.
                                if (ensembleList.Any((Ensemble x) => !x.EnsembleFound))
                                {
                                        tg.TrackerGroupFound = false;
                                        return;
                                }
                                tg.TrackerGroupFound = true;
                                if (!ensembleList.Any((Ensemble e) => double.IsNaN(e.CurrentPosition.Translation.X)) && !ensembleList.Any((Ensemble e) => double.IsNaN(e.CurrentPosition.Translation.Y)) && !ensembleList.Any((Ensemble e) => double.IsNaN(e.CurrentPosition.Translation.Z)))
                                {
                                        CalculateTrackerGroup(tg);
                                }
                                else
                                {
                                        tg.TrackerGroupFound = false;
                                }
                        });
                        // While a camera reference is being set up or verified, only the location
                        // definition of the column in progress is applied. Otherwise every
                        // location definition of the active session is applied, concurrently.
                        if (MainViewModel.Current.CameraRefContainerViewModel.SetupReferenceTab.ContentVM.ReferenceInProgress || MainViewModel.Current.CameraRefContainerViewModel.SetupReferenceTab.ContentVM.VerifyInProgress)
                        {
                                LocationDefinition locationDefForDynamicSetup = MainViewModel.Current.CameraRefContainerViewModel.SetupReferenceTab.ContentVM.CameraReferenceColumns.FirstOrDefault((CameraReferenceColumnViewModel cr) => cr.LocationDefinition.ReferenceInProgress || cr.LocationDefinition.VerifyInProgress)?.LocationDefinition?.LocationDefinition;
                                ApplyLocationReferenceToTGs(locationDefForDynamicSetup);
                        }
                        else
                        {
                                Session activeSession = App.ActiveSession;
                                if (activeSession != null)
                                {
                                        Parallel.ForEach(activeSession.LocDefinitions, ApplyLocationReferenceToTGs);
                                }
                        }
                        // RefApplied is set on every group and tracker, found or not, once
                        // references are applied.
                        TrackerGroupCollection.ForEach(delegate (TrackerGroup x)
                        {
                                x.RefApplied = true;
                        });
                        TrackerCollection.ForEach(delegate (Tracker x)
                        {
                                x.RefApplied = true;
                        });
                        // Results are recorded and images saved while measuring or importing.
                        // SaveImages applies its own recording and auto-save checks.
                        if (MainViewModel.Current.AppManager.AppIsMeasuring || MainViewModel.Current.AppManager.AppIsImporting)
                        {
                                AddToMeasurements(TrackerGroupCollection);
                                SaveImages();
                        }
                        // FoundMatrix is cleared only after results are recorded, so the next
                        // frame's search starts with empty matrices.
                        foreach (Ensemble ensemble in EnsembleCollection)
                        {
                                ensemble.ClusterA.ProcessorSettings.FoundMatrix.Clear();
                                ensemble.ClusterB.ProcessorSettings.FoundMatrix.Clear();
                        }
                        if (SampleImages)
                        {
                                SaveImagesImproved();
                        }
                        // ROI prediction for lost starburst clusters runs only when
                        // PredictionTimeout is positive; the timeout is compared with elapsed
                        // seconds. Each camera pair is handled concurrently, for every sorted
                        // starburst group.
                        if (App.Current.PredictionTimeout > 0)
                        {
                                Parallel.ForEach(CameraPairCollection, delegate (CameraPair cp)
                                {
                                        foreach (TrackerGroup starburstGroup in from t in TrackerGroupCollection
                                                                                where t.Type == TrackerGroupType.StructuredStarburst && t.IsSorted
                                                                                select t)
                                        {
                                                // The entries of GetStarburstOrder index both this
                                                // list and the first cone definition, pairing each
                                                // ensemble with a nominal point.
                                                List<Ensemble> groupEnsembles = (from ens in EnsembleCollection
                                                        where ens.LinkedCameraId == cp.Id
                                                        select ens into ens
                                                        where starburstGroup.ListOfTrackerID.Contains(ens.LinkedTrackerId)
                                                        select ens).Distinct().ToList();
                                                bool predictedA = false;
                                                bool predictedB = false;
                                                // Camera A is predicted when the group has not timed
                                                // out, at least one A cluster is in not-found mode,
                                                // and at least four A clusters are found. A found
                                                // cluster's actual point is the center of its search
                                                // region, using integer halving: a region (100, 40,
                                                // 31, 20) gives (115, 50). Lost clusters in
                                                // not-found mode supply the nominal points to
                                                // predict.
                                                if (!starburstGroup.PredictionTimedOut && starburstGroup.IsSorted && groupEnsembles.Any((Ensemble x) => x.ClusterA.ProcessorSettings.ThresholdSearchMode == CLUSTER_NOT_FOUND_INDEX) && groupEnsembles.Count((Ensemble x) => x.ClusterA.ClusterFound) >= 4)
                                                {
                                                        List<Point2D> foundActualA = new List<Point2D>();
                                                        List<Point2D> foundNomA = new List<Point2D>();
                                                        List<Point2D> lostNomA = new List<Point2D>();
                                                        List<Cluster> lostClustersA = new List<Cluster>();
                                                        List<int> foundIndexA = new List<int>();
                                                        List<int> lostIndexA = new List<int>();
                                                        PointCollection coneDef = starburstGroup.ConeDefinition[0];
                                                        List<int> starburstOrder = starburstGroup.GetStarburstOrder();
                                                        for (int j = 0; j < starburstOrder.Count; j++)
                                                        {
                                                                Cluster clusterA = groupEnsembles[starburstOrder[j]].ClusterA;
                                                                if (clusterA.ClusterFound)
                                                                {
                                                                        int centerX = clusterA.SearchRegion.X + clusterA.SearchRegion.Width / 2;
                                                                        int centerY = clusterA.SearchRegion.Y + clusterA.SearchRegion.Height / 2;
                                                                        foundActualA.Add(new Point2D(centerX, centerY));
                                                                        foundNomA.Add(new Point2D(coneDef[starburstOrder[j]].X, coneDef[starburstOrder[j]].Y));
                                                                        foundIndexA.Add(starburstOrder[j]);
                                                                }
                                                                else if (!starburstGroup.PredictionTimedOut && clusterA.ProcessorSettings.ThresholdSearchMode == CLUSTER_NOT_FOUND_INDEX)
                                                                {
                                                                        lostNomA.Add(new Point2D(coneDef[starburstOrder[j]].X, coneDef[starburstOrder[j]].Y));
                                                                        lostClustersA.Add(clusterA);
                                                                        lostIndexA.Add(starburstOrder[j]);
                                                                }
                                                        }
                                                        // Four point pairs are needed for a perspective
                                                        // transform. Predicted regions take the largest
                                                        // search region width and height among the found A
                                                        // clusters.
                                                        if (foundActualA.Count >= 4)
                                                        {
                                                                int width = groupEnsembles.Where((Ensemble x) => x.ClusterA.ClusterFound).Max((Ensemble x) => x.ClusterA.SearchRegion.Width);
                                                                int height = groupEnsembles.Where((Ensemble x) => x.ClusterA.ClusterFound).Max((Ensemble x) => x.ClusterA.SearchRegion.Height);
                                                                ApplyTransformAndSetROI("A", foundIndexA, lostIndexA, foundNomA, foundActualA, lostClustersA, lostNomA, width, height, LogPredictive);
                                                                predictedA = true;
                                                        }
                                                }
                                                else if (starburstGroup.PredictionTimedOut)
                                                {
                                                        predictedA = false;
                                                }
                                                // Camera B follows the same rules with its own
                                                // clusters and search regions.
                                                if (!starburstGroup.PredictionTimedOut && starburstGroup.IsSorted && groupEnsembles.Any((Ensemble x) => x.ClusterB.ProcessorSettings.ThresholdSearchMode == CLUSTER_NOT_FOUND_INDEX) && groupEnsembles.Count((Ensemble x) => x.ClusterB.ClusterFound) >= 4)
                                                {
                                                        List<Point2D> foundActualB = new List<Point2D>();
                                                        List<Point2D> foundNomB = new List<Point2D>();
                                                        List<Point2D> lostNomB = new List<Point2D>();
                                                        List<Cluster> lostClustersB = new List<Cluster>();
                                                        List<int> foundIndexB = new List<int>();
                                                        List<int> lostIndexB = new List<int>();
                                                        PointCollection coneDef = starburstGroup.ConeDefinition[0];
                                                        List<int> starburstOrder = starburstGroup.GetStarburstOrder();
                                                        for (int k = 0; k < starburstOrder.Count(); k++)
                                                        {
                                                                Cluster clusterB = groupEnsembles[starburstOrder[k]].ClusterB;
                                                                if (clusterB.ClusterFound)
                                                                {
                                                                        int centerX = clusterB.SearchRegion.X + clusterB.SearchRegion.Width / 2;
                                                                        int centerY = clusterB.SearchRegion.Y + clusterB.SearchRegion.Height / 2;
                                                                        foundActualB.Add(new Point2D(centerX, centerY));
                                                                        foundNomB.Add(new Point2D(coneDef[starburstOrder[k]].X, coneDef[starburstOrder[k]].Y));
                                                                        foundIndexB.Add(starburstOrder[k]);
                                                                }
                                                                else if (!starburstGroup.PredictionTimedOut && clusterB.ProcessorSettings.ThresholdSearchMode == CLUSTER_NOT_FOUND_INDEX)
                                                                {
                                                                        lostNomB.Add(new Point2D(coneDef[starburstOrder[k]].X, coneDef[starburstOrder[k]].Y));
                                                                        lostClustersB.Add(clusterB);
                                                                        lostIndexB.Add(starburstOrder[k]);
                                                                }
                                                        }
                                                        if (foundActualB.Count >= 4)
                                                        {
                                                                int width = groupEnsembles.Where((Ensemble x) => x.ClusterB.ClusterFound).Max((Ensemble x) => x.ClusterB.SearchRegion.Width);
                                                                int height = groupEnsembles.Where((Ensemble x) => x.ClusterB.ClusterFound).Max((Ensemble x) => x.ClusterB.SearchRegion.Height);
                                                                ApplyTransformAndSetROI("B", foundIndexB, lostIndexB, foundNomB, foundActualB, lostClustersB, lostNomB, width, height, LogPredictive);
                                                                predictedB = true;
                                                        }
                                                }
                                                else if (starburstGroup.PredictionTimedOut)
                                                {
                                                        predictedB = false;
                                                }
                                                // Prediction timing is kept per group. When a
                                                // prediction was made and IsTrackingPrediction is
                                                // true, the good-frame countdown is reloaded to 10,
                                                // and the prediction times out once its age passes
                                                // PredictionTimeout seconds. At that point, if two
                                                // or more ensembles are neither found nor lost, the
                                                // group is unsorted. When IsTrackingPrediction is
                                                // false, the prediction clock starts now.
                                                if (predictedA || predictedB)
                                                {
                                                        if (starburstGroup.IsTrackingPrediction)
                                                        {
                                                                double elapsedSeconds = (DateTime.Now - starburstGroup.StartPredictTime).TotalSeconds;
                                                                starburstGroup.ResetPredictionAfterGoodFrames = 10;
                                                                if (elapsedSeconds > App.Current.PredictionTimeout)
                                                                {
                                                                        starburstGroup.StartPredictTime = DateTime.MinValue;
                                                                        starburstGroup.PredictionTimedOut = true;
                                                                        if (groupEnsembles.Count((Ensemble x) => !x.EnsembleFound && !x.EnsembleLost) >= 2)
                                                                        {
                                                                                starburstGroup.IsSorted = false;
                                                                        }
                                                                }
                                                        }
                                                        else
                                                        {
                                                                starburstGroup.StartPredictTime = DateTime.Now;
                                                                starburstGroup.PredictionTimedOut = false;
                                                        }
                                                }
                                                else if (starburstGroup.ResetPredictionAfterGoodFrames > 0)
                                                {
                                                        if (groupEnsembles.Count((Ensemble x) => x.EnsembleFound) == 9)
                                                        {
                                                                starburstGroup.ResetPredictionAfterGoodFrames--;
                                                                if (starburstGroup.ResetPredictionAfterGoodFrames == 0)
                                                                {
                                                                        starburstGroup.StartPredictTime = DateTime.MinValue;
                                                                        starburstGroup.PredictionTimedOut = false;
                                                                }
                                                        }
                                                        else if (groupEnsembles.Count() != 0)
                                                        {
                                                                starburstGroup.ResetPredictionAfterGoodFrames = 10;
                                                        }
                                                }
                                        }
                                });
                        }
                        // Streaming is optional; returning here still runs the finally block.
                        if (!AppManager.Current.IOMessagingController.StreamData)
                        {
                                return;
                        }
                        IEnumerable<TrackerGroup> nonCloudGroups = TrackerGroupCollection.Where((TrackerGroup tg) => tg.Type != TrackerGroupType.Cloud);
                        IEnumerable<TrackerGroup> cloudGroups = TrackerGroupCollection.Where((TrackerGroup tg) => tg.Type == TrackerGroupType.Cloud);
                        IOMessagingController.IODataPointSet dataPointSet = AppManager.Current.IOMessagingController.GetIODataPointSet();
                        // Non-cloud groups send the translation of FinalTransformation and its
                        // intrinsic Euler angles converted from radians. A group that is not found
                        // has all its values filled with NaN.
                        foreach (TrackerGroup trackerGroup in nonCloudGroups)
                        {
                                if (!trackerGroup.TrackerGroupFound)
                                {
                                        dataPointSet[trackerGroup.Id].FillWith(double.NaN);
                                        continue;
                                }
                                dataPointSet[trackerGroup.Id][IOMessagingController.IODataPointValue.X] = trackerGroup.FinalTransformation.Translation.X;
                                dataPointSet[trackerGroup.Id][IOMessagingController.IODataPointValue.Y] = trackerGroup.FinalTransformation.Translation.Y;
                                dataPointSet[trackerGroup.Id][IOMessagingController.IODataPointValue.Z] = trackerGroup.FinalTransformation.Translation.Z;
                                SMR.CV.Point3D eulerAngles = trackerGroup.FinalTransformation.GetEulerAngles(AngleConvention.Intrinsic);
                                dataPointSet[trackerGroup.Id][IOMessagingController.IODataPointValue.I] = AngleUtilities.RadiansToDegreeForOutput(eulerAngles.X);
                                dataPointSet[trackerGroup.Id][IOMessagingController.IODataPointValue.J] = AngleUtilities.RadiansToDegreeForOutput(eulerAngles.Y);
                                dataPointSet[trackerGroup.Id][IOMessagingController.IODataPointValue.K] = AngleUtilities.RadiansToDegreeForOutput(eulerAngles.Z);
                        }
                        // Cloud groups send one entry per tracker, center included, in
                        // TrackerCollection order, since Join keeps the outer sequence's order. A
                        // tracker gets its referenced translation, X, Y and Z only, when the group
                        // is found and one of its ensembles is found on some camera pair.
                        foreach (TrackerGroup cloudGroup in cloudGroups)
                        {
                                List<Tracker> cloudTrackers = TrackerCollection.Join(cloudGroup.ListOfTrackerID, (Tracker t) => t.Id, (Guid id) => id, (Tracker t, Guid id) => t).ToList();
                                foreach (Tracker cloudTracker in cloudTrackers)
                                {
                                        if (cloudGroup.TrackerGroupFound && EnsembleCollection.Exists((Ensemble x) => x.LinkedTrackerId == cloudTracker.Id && x.EnsembleFound))
                                        {
                                                dataPointSet[cloudTracker.Id][IOMessagingController.IODataPointValue.X] = cloudTracker.CurrentTransformation.Translation.X;
                                                dataPointSet[cloudTracker.Id][IOMessagingController.IODataPointValue.Y] = cloudTracker.CurrentTransformation.Translation.Y;
                                                dataPointSet[cloudTracker.Id][IOMessagingController.IODataPointValue.Z] = cloudTracker.CurrentTransformation.Translation.Z;
                                        }
                                        else
                                        {
                                                dataPointSet[cloudTracker.Id].FillWith(double.NaN);
                                        }
                                }
                        }
                        // The set is stamped with the value of GetAcquisitionTimestampus.
                        AppManager.Current.IOMessagingController.SendDataPoints(dataPointSet, App.HardwareInterface.GetAcquisitionTimestampus());
                        // Lost and regained messages are edge triggered through LostTrackingTrigg.
                        // The first frame with any ensemble not found sends one lost message, and
                        // the first later frame with every ensemble found sends one tracking
                        // message.
                        if (EnsembleCollection.Any((Ensemble ens) => !ens.EnsembleFound))
                        {
                                if (!AppManager.Current.IOMessagingController.LostTrackingTrigg)
                                {
                                        AppManager.Current.IOMessagingController.SendLostTrackingMessage();
                                        AppManager.Current.IOMessagingController.LostTrackingTrigg = true;
                                }
                        }
                        else if (AppManager.Current.IOMessagingController.LostTrackingTrigg)
                        {
                                AppManager.Current.IOMessagingController.SendTrackingMessage();
                                AppManager.Current.IOMessagingController.LostTrackingTrigg = false;
                        }
                }
                finally
                {
                        delegateTasksIsRunning.Reset();
                        delegateTasksNotRunning.Set();
                }
        }

        /// <summary>
        /// Groups clusters by camera. For camera index c, every ensemble whose camera A has the
        /// same serial number contributes ClusterA; otherwise one whose camera B matches
        /// contributes ClusterB. The index c is passed on as the port for SetCamExposure. Cameras
        /// with no clusters keep their exposure.
        /// </summary>
        private void DetermineCameraExposure(HardwareInterface hardwareInterf)
        {
                for (int c = 0; c < hardwareInterf.Cameras.Length; c++)
                {
                        ICameraSettings settings = hardwareInterf.Cameras[c];
                        int serialNumber = settings.SerialNumber;
                        List<Cluster> clustersOnCamera = new List<Cluster>(EnsembleCollection.Count());
                        foreach (Ensemble ens in EnsembleCollection)
                        {
                                if (serialNumber == ens.CameraA.SerialNumber)
                                {
                                        clustersOnCamera.Add(ens.ClusterA);
                                }
                                else if (serialNumber == ens.CameraB.SerialNumber)
                                {
                                        clustersOnCamera.Add(ens.ClusterB);
                                }
                        }
                        if (clustersOnCamera.Any())
                        {
                                CalculateAndSetExposure(settings, clustersOnCamera, c, hardwareInterf);
                        }
                }
        }

        /// <summary>
        /// Adjusts one camera's exposure and search threshold from its clusters. The camera's state
        /// between frames lives in the ICameraSettings object: SearchPrecision picks the step size,
        /// SearchDirection is +1 or -1, SearchCounter counts steps in the current direction, and
        /// FramesUntilNextExposureChange holds the cooldown. Focused mode nudges the mean grayscale
        /// toward a target; the other modes sweep exposure up and down, reversing at grayscale or
        /// exposure limits.
        /// </summary>
        private void CalculateAndSetExposure(ICameraSettings camera, List<Cluster> clustersOnCamera, int camPort, HardwareInterface hardwareInterface)
        {
                ExposureModes algorithm = ExposureModes.Controlled;
                double exposureTimeFactor = 1.0;
                // Both stay 0, so AdjustExposure reduces to multiplying or dividing the exposure
                // by exposureTimeFactor.
                double exposureUpperLimitFactor = 0.0;
                double exposureSymmetricLimitFactor = 0.0;
                double low_pass_filter_gs = 0.0;
                double previous_low_pass_filter_gs = 0.0;
                double max_found_region_gs = 255.0;
                double min_found_region_gs = 0.0;
                double exposureLimitCenter = 0.0;
                double currentExposure = camera.ExposureTime;
                // Step factor by precision: 0 gives 1.5, 1 gives 1.25, 2 gives 1.15 and 3 gives
                // 1.125. Any other value, such as the 4 reached after a fourth reversal from
                // upward, is reset to 0, so the sweep returns to the coarsest step.
                switch (camera.SearchPrecision)
                {
                        case 1:
                                exposureTimeFactor = 1.25;
                                break;
                        case 2:
                                exposureTimeFactor = 1.15;
                                break;
                        case 3:
                                exposureTimeFactor = 1.125;
                                break;
                        default:
                                if (camera.SearchPrecision != 0)
                                {
                                        camera.SearchPrecision = 0;
                                }
                                exposureTimeFactor = 1.5;
                                break;
                }
                Debug.Assert(exposureTimeFactor >= 1.0, "See variable comment.");
                Debug.Assert(exposureSymmetricLimitFactor >= 0.0, "See variable comment.");
                Debug.Assert(exposureUpperLimitFactor >= 0.0, "See variable comment.");
                // A direction of 0 would never move the exposure or the counter, so it is replaced
                // by -1.
                if (camera.SearchDirection == 0)
                {
                        camera.SearchDirection = -1;
                }
                // The checks run in order and later ones win: any missing cluster selects
                // Controlled, all found selects Focused, and all in not-found mode selects
                // Searching. When every cluster is confirmed, SearchPrecision and SearchDirection
                // are reset to 0 and -1; the step factor for this call was already chosen above.
                if (clustersOnCamera.Any((Cluster c) => !c.ClusterFound))
                {
                        algorithm = ExposureModes.Controlled;
                }
                if (clustersOnCamera.All((Cluster c) => c.ClusterFound))
                {
                        algorithm = ExposureModes.Focused;
                }
                if (clustersOnCamera.All((Cluster c) => c.ProcessorSettings.ThresholdSearchMode == CLUSTER_CONFIRMED_INDEX))
                {
                        camera.SearchPrecision = 0;
                        camera.SearchDirection = -1;
                }
                if (clustersOnCamera.All((Cluster c) => c.ProcessorSettings.ThresholdSearchMode == CLUSTER_NOT_FOUND_INDEX))
                {
                        algorithm = ExposureModes.Searching;
                }
                // Grayscale statistics come from found clusters: their mean current and previous
                // grayscale and the highest and lowest current values. With none found, the mean
                // over all clusters is used for all three.
                IEnumerable<Cluster> foundClusters = clustersOnCamera.Where((Cluster c) => c.ClusterFound);
                if (foundClusters.Any())
                {
                        low_pass_filter_gs = foundClusters.Average((Cluster c) => c.ProcessorSettings.CurrentRelevantRegionGrayscale);
                        previous_low_pass_filter_gs = foundClusters.Average((Cluster c) => c.ProcessorSettings.PreviousRelevantRegionGrayscale);
                        max_found_region_gs = foundClusters.Max((Cluster c) => c.ProcessorSettings.CurrentRelevantRegionGrayscale);
                        min_found_region_gs = foundClusters.Min((Cluster c) => c.ProcessorSettings.CurrentRelevantRegionGrayscale);
                }
                else
                {
                        low_pass_filter_gs = clustersOnCamera.Average((Cluster c) => c.ProcessorSettings.CurrentRelevantRegionGrayscale);
                        previous_low_pass_filter_gs = clustersOnCamera.Average((Cluster c) => c.ProcessorSettings.PreviousRelevantRegionGrayscale);
                        max_found_region_gs = low_pass_filter_gs;
                        min_found_region_gs = low_pass_filter_gs;
                }
                // Every frame's values are appended to the camera's rolling buffers, which the AC
                // light condition averages below.
                camera.RecentMaxGrayScales.Add(max_found_region_gs);
                camera.RecentMinGrayScales.Add(min_found_region_gs);
                camera.RecentLowPassGrayScales.Add(low_pass_filter_gs);
                // Under solar light, a change of more than 10 grayscale levels since the previous
                // frame, such as 60 to 75, opens an exposure change at once unless the mode is
                // Focused; in Focused mode such a frame leaves the counter unchanged. Otherwise
                // the cooldown counts down and stops at -2.
                double grayscaleChange = Math.Abs(low_pass_filter_gs - previous_low_pass_filter_gs);
                if (App.Current.LightCondition == LightConditionTypes.Solar && grayscaleChange > 10.0)
                {
                        if (algorithm != ExposureModes.Focused)
                        {
                                camera.FramesUntilNextExposureChange = -1;
                        }
                }
                else if (camera.FramesUntilNextExposureChange > -2)
                {
                        camera.FramesUntilNextExposureChange--;
                }
                // Under AC light the buffered averages replace this frame's mean, maximum and
                // minimum.
                if (App.Current.LightCondition == LightConditionTypes.AC)
                {
                        low_pass_filter_gs = camera.RecentLowPassGrayScales.Buffer.Average();
                        max_found_region_gs = camera.RecentMaxGrayScales.Buffer.Average();
                        min_found_region_gs = camera.RecentMinGrayScales.Buffer.Average();
                }
                // Focused mode, with the cooldown over, fixes the target at 65 and acts only
                // outside 55 to 75. The exposure is multiplied by 2 to the power 0.008 × (65 −
                // mean): a mean of 40 gives about ×1.149 and a mean of 115 about ×0.758. The
                // result is then clamped to the exposure limits. The return skips the sweep and
                // threshold logic below.
                if (algorithm == ExposureModes.Focused && camera.FramesUntilNextExposureChange < 0)
                {
                        camera.TargetGrayscale = 65;
                        if (low_pass_filter_gs < (double)(camera.TargetGrayscale - 10) || low_pass_filter_gs > (double)(camera.TargetGrayscale + 10))
                        {
                                double exponentOffset = 0.008 * (double)camera.TargetGrayscale;
                                double exp = -0.008 * low_pass_filter_gs + exponentOffset;
                                currentExposure *= Math.Pow(2.0, exp);
                                currentExposure = Math.Min(currentExposure, App.Current.UpperExposureLimit);
                                currentExposure = Math.Max(currentExposure, App.Current.LowerExposureLimit);
                                // After any exposure write, the next FRAME_TIMEOUT_EXPOSURECHANGE
                                // (8) frames pass before another change is allowed, giving the
                                // camera time to apply it.
                                camera.FramesUntilNextExposureChange = FRAME_TIMEOUT_EXPOSURECHANGE;
                                camera.SearchCounter = 0;
                                hardwareInterface.SetCamExposure(camPort, (float)currentExposure);
                        }
                        return;
                }
                // Controlled mode sweeps between grayscale 50 and 200; Searching sweeps between 10
                // and 240, using the mean for both extremes. A Focused frame still in its cooldown
                // also reaches this point, with the limits left at double.MaxValue and
                // double.MinValue, so neither can be reached.
                double upperGrayscaleLimit = double.MaxValue;
                double lowerGrayscaleLimit = double.MinValue;
                exposureLimitCenter = 0.5 * (App.Current.UpperExposureLimit + App.Current.LowerExposureLimit);
                if (algorithm == ExposureModes.Controlled)
                {
                        upperGrayscaleLimit = 200.0;
                        lowerGrayscaleLimit = 50.0;
                }
                else if (algorithm == ExposureModes.Searching)
                {
                        upperGrayscaleLimit = 240.0;
                        lowerGrayscaleLimit = 10.0;
                        max_found_region_gs = low_pass_filter_gs;
                        min_found_region_gs = low_pass_filter_gs;
                }
                // When the cooldown is over, the exposure steps in SearchDirection only if the
                // brightest region is below the upper limit (going up) or the darkest is above the
                // lower limit (going down). With factor 1.25, an exposure of 1000 goes to 1250 up
                // or 800 down. The clamped value is written and the cooldown restarted even when
                // no step was taken.
                if (camera.FramesUntilNextExposureChange < 0)
                {
                        if (camera.SearchDirection > 0 && max_found_region_gs < upperGrayscaleLimit)
                        {
                                currentExposure = AdjustExposure(currentExposure, camera.SearchDirection, ref exposureTimeFactor, ref exposureSymmetricLimitFactor, ref exposureUpperLimitFactor, ref exposureLimitCenter);
                        }
                        else if (camera.SearchDirection < 0 && min_found_region_gs > lowerGrayscaleLimit)
                        {
                                currentExposure = AdjustExposure(currentExposure, camera.SearchDirection, ref exposureTimeFactor, ref exposureSymmetricLimitFactor, ref exposureUpperLimitFactor, ref exposureLimitCenter);
                        }
                        currentExposure = Math.Min(currentExposure, App.Current.UpperExposureLimit);
                        currentExposure = Math.Max(currentExposure, App.Current.LowerExposureLimit);
                        camera.FramesUntilNextExposureChange = FRAME_TIMEOUT_EXPOSURECHANGE;
                        camera.SearchCounter = 0;
                        hardwareInterface.SetCamExposure(camPort, (float)currentExposure);
                }
                // The threshold for clusters still missing is 28 times the step counter, with a
                // negative counter first raised by 9: a counter of 3 gives 84, -1 gives 224 and -8
                // gives 28. Found clusters keep their own thresholds.
                camera.SearchThreshold = 28 * ((camera.SearchCounter >= 0) ? camera.SearchCounter : (camera.SearchCounter + 8 + 1));
                foreach (Cluster cluster in clustersOnCamera.Where((Cluster t) => !t.ClusterFound))
                {
                        cluster.ProcessorSettings.Threshold = camera.SearchThreshold;
                }
                // Reaching a grayscale or exposure limit in the current direction reverses the
                // direction and restarts the counter. SearchPrecision grows only on a reversal
                // from upward, so each full up-and-down sweep makes the next one finer. Otherwise
                // the counter moves one step in the current direction.
                bool grayscaleLimitReached = (camera.SearchDirection > 0 && max_found_region_gs >= upperGrayscaleLimit) || (camera.SearchDirection < 0 && min_found_region_gs <= lowerGrayscaleLimit);
                bool exposureLimitReached = (camera.SearchDirection > 0 && currentExposure >= App.Current.UpperExposureLimit) || (camera.SearchDirection < 0 && currentExposure <= App.Current.LowerExposureLimit);
                if (grayscaleLimitReached || exposureLimitReached)
                {
                        if (camera.SearchDirection != -1)
                        {
                                camera.SearchPrecision++;
                        }
                        camera.SearchDirection *= -1;
                        camera.SearchCounter = 0;
                }
                else
                {
                        Debug.Assert(camera.SearchDirection >= -1 && camera.SearchDirection <= 1, "This will skip threshold steps. You probably didn't intend this.");
                        camera.SearchCounter += camera.SearchDirection;
                }
        }

        /// <summary>
        /// Assigns cloud satellite ensembles on one camera pair to the satellite tracker IDs of
        /// their groups, using geometry around each group's center tracker. Centroids are projected
        /// into a frame where the center tracker's corners form a square around the origin, camera
        /// A and B clusters are paired by how well their angles agree, and the pairs are ordered by
        /// angle and distance. Returns true only when the trackers were relabelled. Matched cluster
        /// pairs are written to the ensembles even when the quality check then rejects the sort.
        /// </summary>
        public bool SortPointTrackers(List<Ensemble> ensemblesToSort, CameraPair cameraPair)
        {
                bool result = false;
                string message;
                // Every ensemble must belong to cameraPair; the check runs before anything is
                // changed.
                if (ensemblesToSort.Any((Ensemble e) => e.LinkedCameraId != cameraPair.Id))
                {
                        message = "SortPointTrackers(): At least one given Ensemble was not linked to the given CameraPair!";
                        throw new ArgumentException(message, "cameraPair");
                }
                List<TrackerGroup> cloudGroups = TrackerGroupCollection.Where((TrackerGroup tg) => tg.Type == TrackerGroupType.Cloud).ToList();
                Dictionary<TrackerGroup, Ensemble> centerEnsembles = new Dictionary<TrackerGroup, Ensemble>();
                // Iterating a copy lets groups be removed from cloudGroups. A group is dropped
                // when its center has no ensemble on this pair, has no tracker, has a
                // single-nominal tracker, or has fewer than four targets. A usable center not
                // found on both cameras ends the method with false before anything is changed.
                foreach (TrackerGroup cloudGroup in cloudGroups.ToList())
                {
                        Ensemble centerTrackerEnsemble = EnsembleCollection.FirstOrDefault((Ensemble ensemble) => ensemble.LinkedTrackerId == cloudGroup.ListOfTrackerID[0] && ensemble.LinkedCameraId == cameraPair.Id);
                        if (centerTrackerEnsemble == null)
                        {
                                cloudGroups.Remove(cloudGroup);
                                continue;
                        }
                        Tracker tracker = TrackerCollection.FirstOrDefault((Tracker t) => t.Id == centerTrackerEnsemble.LinkedTrackerId);
                        if (tracker == null || tracker.Uses1Nom || tracker.Targets < 4)
                        {
                                cloudGroups.Remove(cloudGroup);
                        }
                        else if (centerTrackerEnsemble.ClusterA.ClusterFound && centerTrackerEnsemble.ClusterB.ClusterFound)
                        {
                                centerEnsembles.Add(cloudGroup, centerTrackerEnsemble);
                        }
                        else
                        {
                                return false;
                        }
                }
                // The projection puts the center tracker's square around (0, 0), so distances and
                // angles below are measured from the center tracker.
                Point2D origin = new Point2D(0.0, 0.0);
                Dictionary<TrackerGroup, Dictionary<Cluster, Point2D>> projectedA = new Dictionary<TrackerGroup, Dictionary<Cluster, Point2D>>();
                Dictionary<TrackerGroup, Dictionary<Cluster, Point2D>> projectedB = new Dictionary<TrackerGroup, Dictionary<Cluster, Point2D>>();
                Dictionary<TrackerGroup, Matrix3x3> projectionsA = new Dictionary<TrackerGroup, Matrix3x3>();
                Dictionary<TrackerGroup, Matrix3x3> projectionsB = new Dictionary<TrackerGroup, Matrix3x3>();
                List<CloudMatchScorecard> scorecards = new List<CloudMatchScorecard>();
                // For each remaining group, both cameras get their own projection from the center
                // cluster's corners, and satellite centroids are projected into it. The
                // dictionaries map each Cluster to its projected point for later lookups.
                foreach (TrackerGroup cloud in cloudGroups)
                {
                        // centerEnsembles has an entry for every group left in cloudGroups,
                        // because groups without one were removed above.
                        Ensemble ensemble = centerEnsembles[cloud];
                        Matrix3x3 projectionMatrixA = FindProjectionToSquare(ensemble.ClusterA);
                        Matrix3x3 projectionMatrixB = FindProjectionToSquare(ensemble.ClusterB);
                        List<Cluster> clusterToSortA = ensemblesToSort.Select((Ensemble ens) => ens.ClusterA).ToList();
                        List<Point2D> projectedClusterA = ProjectClusters(clusterToSortA, projectionMatrixA);
                        Dictionary<Cluster, Point2D> projectedDictA = new Dictionary<Cluster, Point2D>();
                        for (int k = 0; k < projectedClusterA.Count; k++)
                        {
                                projectedDictA[clusterToSortA[k]] = projectedClusterA[k];
                        }
                        List<Cluster> clusterToSortB = ensemblesToSort.Select((Ensemble ens) => ens.ClusterB).ToList();
                        List<Point2D> projectedClusterB = ProjectClusters(clusterToSortB, projectionMatrixB);
                        Dictionary<Cluster, Point2D> projectedDictB = new Dictionary<Cluster, Point2D>();
                        for (int l = 0; l < projectedClusterB.Count; l++)
                        {
                                projectedDictB[clusterToSortB[l]] = projectedClusterB[l];
                        }
                        projectedA[cloud] = projectedDictA;
                        projectedB[cloud] = projectedDictB;
                        projectionsA[cloud] = projectionMatrixA;
                        projectionsB[cloud] = projectionMatrixB;
                        // Every A cluster is scored against every B cluster, giving n² candidates,
                        // for example 16 for four satellites. Sorting by Score descending puts the
                        // best (lowest) score last.
                        List<MatchCandidate> candidates = new List<MatchCandidate>(ensemblesToSort.Count * ensemblesToSort.Count);
                        for (int m = 0; m < ensemblesToSort.Count; m++)
                        {
                                for (int n = 0; n < ensemblesToSort.Count; n++)
                                {
                                        candidates.Add(DistanceErrorMatch(m, n, projectedClusterA, projectedClusterB, clusterToSortA, clusterToSortB, origin));
                                }
                        }
                        candidates.Sort((MatchCandidate lhs, MatchCandidate rhs) => rhs.Score.CompareTo(lhs.Score));
                        scorecards.Add(new CloudMatchScorecard(cloud, candidates));
                }
                // Scorecards are ordered by their best score, worst first.
                scorecards.Sort((CloudMatchScorecard lhs, CloudMatchScorecard rhs) => rhs.Candidates[rhs.Candidates.Count - 1].Score.CompareTo(lhs.Candidates[lhs.Candidates.Count - 1].Score));
                Dictionary<TrackerGroup, List<MatchCandidate>> matchedDictionary = cloudGroups.ToDictionary((TrackerGroup cg) => cg, (TrackerGroup _) => new List<MatchCandidate>());
                // Greedy assignment. Each pass drops scorecards whose group already has one match
                // per satellite. Each remaining scorecard then takes its lowest-scoring candidate
                // and removes every candidate sharing either cluster from all scorecards, its own
                // included. With three satellites the 9 candidates shrink to 4 after the first
                // pick and to 1 after the second, so each cluster is used once.
                while (scorecards.Count() > 0)
                {
                        scorecards.RemoveAll((CloudMatchScorecard sc) => matchedDictionary[sc.Cloud].Count >= sc.Cloud.ListOfTrackerID.Count - 1);
                        foreach (CloudMatchScorecard scorecard in scorecards)
                        {
                                TrackerGroup cloud = scorecard.Cloud;
                                List<MatchCandidate> candidates = scorecard.Candidates;
                                MatchCandidate matchCandidate = candidates[0];
                                if (candidates.Count > 1)
                                {
                                        matchCandidate = candidates[candidates.Count - 1];
                                }
                                foreach (CloudMatchScorecard otherScorecard in scorecards)
                                {
                                        otherScorecard.Candidates.RemoveAll((MatchCandidate mc) => mc.A == matchCandidate.A || mc.B == matchCandidate.B);
                                }
                                matchedDictionary[cloud].Add(matchCandidate);
                        }
                }
                // Each match is joined back to the ensemble that already holds its A cluster. That
                // ensemble then receives the matched B cluster and the match quality, so B
                // clusters can move between ensembles.
                Dictionary<TrackerGroup, List<Ensemble>> sortedEnsembles = new Dictionary<TrackerGroup, List<Ensemble>>(cloudGroups.Count);
                foreach (TrackerGroup cloud in cloudGroups)
                {
                        sortedEnsembles[cloud] = matchedDictionary[cloud].Join(ensemblesToSort, (MatchCandidate mc) => mc.A, (Ensemble ens) => ens.ClusterA, delegate (MatchCandidate mc, Ensemble ens)
                        {
                                ens.ClusterA = mc.A;
                                ens.ClusterB = mc.B;
                                ens.MatchQuality = mc.Quality;
                                return ens;
                        }).ToList();
                }
                // One poor match rejects the sort. Quality is arc error over radius, so a match at
                // radius 0.8 with an arc error of 0.1 has quality 0.125.
                if (sortedEnsembles.Values.SelectMany((List<Ensemble> ensembles) => ensembles).Any((Ensemble ensemble) => ensemble.MatchQuality > MatchQualityLimit))
                {
                        result = false;
                }
                else
                {
                        foreach (TrackerGroup cloud in cloudGroups)
                        {
                                // Each satellite's distance from the center tracker in the
                                // projected camera A frame is used to break angle ties below.
                                Dictionary<Ensemble, double> ensembleDistDict = new Dictionary<Ensemble, double>();
                                List<Ensemble> cloudEnsembles = sortedEnsembles[cloud];
                                foreach (Ensemble ensemble in cloudEnsembles)
                                {
                                        Point2D projected = projectedA[cloud][ensemble.ClusterA];
                                        double distance = DistanceBetweenPoints(origin, projected);
                                        ensembleDistDict.Add(ensemble, distance);
                                }
                                Dictionary<Ensemble, double> angles = new Dictionary<Ensemble, double>();
                                Point2D center = origin;
                                // Angles come from atan2 of the absolute offsets, 0 to 90 degrees,
                                // and ChangeAngle turns them into 0 to 360 by quadrant.
                                foreach (Ensemble ensemble in cloudEnsembles)
                                {
                                        Point2D projected = projectedA[cloud][ensemble.ClusterA];
                                        double angle = Math.Atan2(Math.Abs(projected.Y - center.Y), Math.Abs(projected.X - center.X)) * 180.0 / Math.PI;
                                        ChangeAngle(ref angle, FindQuadrant(projected, center));
                                        angles.Add(ensemble, angle);
                                }
                                List<KeyValuePair<Ensemble, double>> angleList = angles.ToList();
                                SingleDotSortMode singleDotSortMode = SingleDotSortMode.CenterTrackerAxis;
                                double referenceAngle = 0.0;
                                switch (singleDotSortMode)
                                {
                                        case SingleDotSortMode.CenterTrackerAxis:
                                                {
                                                        // With CenterTrackerAxis, the reference angle is the
                                                        // direction from the center cluster's projected
                                                        // corner 1 to corner 0, mapped the same way, so the
                                                        // order follows the center tracker's orientation.
                                                        Point2D[] corners = ProjectClusterCorners(centerEnsembles[cloud].ClusterA, projectionsA[cloud]);
                                                        referenceAngle = Math.Atan2(Math.Abs(corners[0].Y - corners[1].Y), Math.Abs(corners[0].X - corners[1].X)) * 180.0 / Math.PI;
                                                        ChangeAngle(ref referenceAngle, FindQuadrant(corners[0], corners[1]));
                                                        break;
                                                }
                                        default:
                                                {
                                                        angleList.Sort(ComparePositions);
                                                        List<KeyValuePair<Ensemble, double>> deltas = new List<KeyValuePair<Ensemble, double>>();
                                                        for (int index = 0; index < angleList.Count; index++)
                                                        {
                                                                int previousIndex = ((index != 0) ? (index - 1) : (angleList.Count - 1));
                                                                double delta = angleList[index].Value - angleList[previousIndex].Value;
                                                                if (delta < 0.0)
                                                                {
                                                                        delta += 360.0;
                                                                }
                                                                deltas.Add(new KeyValuePair<Ensemble, double>(angleList[index].Key, delta));
                                                        }
                                                        KeyValuePair<Ensemble, double> largestGap = deltas.MaxBy((KeyValuePair<Ensemble, double> pair) => pair.Value);
                                                        referenceAngle = angles[largestGap.Key] - largestGap.Value / 2.0;
                                                        break;
                                                }
                                }
                                // Angles are made relative to the reference, and values below −3
                                // get 360 added. With a reference of 90, an angle of 88 becomes −2
                                // and stays first, while 80 becomes −10 and is moved to 350.
                                for (int index = 0; index < angleList.Count; index++)
                                {
                                        double tolerance = 3.0;
                                        double lowerBound = ((singleDotSortMode == SingleDotSortMode.DeltaAngleBisect) ? 0.0 : (0.0 - tolerance));
                                        double relativeAngle = angleList[index].Value - referenceAngle;
                                        relativeAngle = ((relativeAngle < lowerBound) ? (relativeAngle + 360.0) : relativeAngle);
                                        angleList[index] = new KeyValuePair<Ensemble, double>(angleList[index].Key, relativeAngle);
                                }
                                // Sorted first by distance, then by an insertion sort on angle in
                                // which angles within 3 degrees compare by distance instead. For
                                // example, angles 10 at distance 2, 12 at distance 1, and 40 come
                                // out as 12, 10, 40.
                                angleList.Sort(delegate (KeyValuePair<Ensemble, double> pair1, KeyValuePair<Ensemble, double> pair2)
                                {
                                        return Comparer<double>.Default.Compare(ensembleDistDict[pair1.Key], ensembleDistDict[pair2.Key]);
                                });
                                SortingExtensions.InsertionSort(angleList, delegate (KeyValuePair<Ensemble, double> pair1, KeyValuePair<Ensemble, double> pair2)
                                {
                                        double angleTolerance = 3.0;
                                        if (Math.Abs(pair1.Value - pair2.Value) < angleTolerance)
                                        {
                                                return Comparer<double>.Default.Compare(ensembleDistDict[pair1.Key], ensembleDistDict[pair2.Key]);
                                        }
                                        return Comparer<double>.Default.Compare(pair1.Value, pair2.Value);
                                });
                                // AbsoluteAngles receives the angles relative to the reference, in
                                // final order. The k-th satellite in that order gets the group's
                                // tracker ID k+1, skipping the center tracker at index 0.
                                cloud.AbsoluteAngles = angleList;
                                for (int trackerIndex = 1; trackerIndex < cloud.ListOfTrackerID.Count; trackerIndex++)
                                {
                                        angleList[trackerIndex - 1].Key.LinkedTrackerId = cloud.ListOfTrackerID[trackerIndex];
                                }
                        }
                        result = true;
                }
                return result;
        }

        /// <summary>
        /// Builds the candidate for pairing A cluster indexA with B cluster indexB. The distance is
        /// the mean of both projected radii, and the error is the arc between their angles at that
        /// radius. For A at (1, 0) and B at (0, 1), the distance is 1 and the error about 1.571.
        /// </summary>
        private static MatchCandidate DistanceErrorMatch(int indexA, int indexB, List<Point2D> projectedClusterA, List<Point2D> projectedClusterB, List<Cluster> clusterToSortA, List<Cluster> clusterToSortB, Point2D origin)
        {
                Point2D pointA = projectedClusterA[indexA];
                Point2D pointB = projectedClusterB[indexB];
                double dist = (DistanceBetweenPoints(pointA, origin) + DistanceBetweenPoints(pointB, origin)) / 2.0;
                double error = GetArcLength(pointA, pointB, dist);
                return new MatchCandidate(clusterToSortA[indexA], clusterToSortB[indexB], dist, error);
        }

        /// <summary>
        /// Returns the points moved so their mean is at the origin, along with the mean itself. An
        /// empty list gives a NaN mean.
        /// </summary>
        private List<Point2D> CalculateOffsetFromAverage(List<Point2D> pointList, out Point2D average)
        {
                double sumX = pointList.Sum((Point2D targ) => targ.X);
                double sumY = pointList.Sum((Point2D targ) => targ.Y);
                double avgX = sumX / pointList.Count;
                double avgY = sumY / pointList.Count;
                average = new Point2D(avgX, avgY);
                return pointList.Select((Point2D pt) => new Point2D(pt.X - avgX, pt.Y - avgY)).ToList();
        }

        /// <summary>
        /// The output array starts as a copy of the corners and is overwritten by the transform.
        /// </summary>
        private Point2D[] ProjectClusterCorners(Cluster cluster, Matrix3x3 projectionMatrix)
        {
                Point2D[] corners = cluster.CornerLocations.ToArray();
                Point2D[] projectedCorners = cluster.CornerLocations.ToArray();
                NETFunctionWrappers.PerspectiveTransform(corners, projectedCorners, projectionMatrix);
                return projectedCorners;
        }

        /// <summary>
        /// Projects the centroid of each cluster's target locations and returns them in input
        /// order, so callers pair results with clusters by index.
        /// </summary>
        private List<Point2D> ProjectClusters(List<Cluster> clusterList, Matrix3x3 projectionMatrix)
        {
                IEnumerable<Point2D> centroids = clusterList.Select((Cluster c) => GetClusterCentroid(c));
                Point2D[] centroidPoints = centroids.ToArray();
                Point2D[] projectedCentroids = centroids.ToArray();
                NETFunctionWrappers.PerspectiveTransform(centroidPoints, projectedCentroids, projectionMatrix);
                return projectedCentroids.ToList();
        }

        /// <summary>
        /// Each corner is sent to (±1, ±1) by the sign of its offset from the corners' mean:
        /// corners (10, 10), (30, 10), (30, 30) and (10, 30) go to (−1, −1), (1, −1), (1, 1) and
        /// (−1, 1). The transform therefore places the center cluster on a square of side 2
        /// centered on the origin.
        /// </summary>
        private Matrix3x3 FindProjectionToSquare(Cluster cluster)
        {
                Point2D[] corners = cluster.CornerLocations.ToArray();
                Point2D[] squareCorners = CalculateOffsetFromAverage(corners.ToList(), out var _).Select((Point2D pt) => new Point2D((pt.X >= 0.0) ? 1 : (-1), (pt.Y >= 0.0) ? 1 : (-1))).ToArray();
                return NETFunctionWrappers.GetPerspectiveTransform(corners, squareCorners);
        }

        /// <summary>
        /// Sorts the ensembles of a structured group separately on each camera. The off-plane
        /// cluster goes to the first ensemble, and the other two follow by angle around their
        /// common center. Ensemble k receives the cluster at position k of the order, for k 0 to 2,
        /// written through EnsembleCollection by ID.
        /// </summary>
        public void SortStructuredEnsembles(List<Ensemble> ensemblesToSort)
        {
                List<Cluster> clustersA = new List<Cluster>();
                clustersA.AddRange(ensemblesToSort.Select((Ensemble ens) => ens.ClusterA).ToList());
                int offPlaneIndexA = FindOffPlaneCluster(clustersA);
                List<int> orderA = new List<int>();
                orderA.AddRange(SortClusters(offPlaneIndexA, clustersA));
                List<Cluster> clustersB = new List<Cluster>();
                clustersB.AddRange(ensemblesToSort.Select((Ensemble ens) => ens.ClusterB).ToList());
                int offPlaneIndexB = FindOffPlaneCluster(clustersB);
                List<int> orderB = new List<int>();
                orderB.AddRange(SortClusters(offPlaneIndexB, clustersB));
                // clustersA and clustersB were copied before any assignment, so replacing one
                // ensemble's cluster never changes what a later line reads.
                EnsembleCollection.First((Ensemble ec) => ec.ID == ensemblesToSort[0].ID).ClusterA = clustersA[orderA[0]];
                EnsembleCollection.First((Ensemble ec) => ec.ID == ensemblesToSort[0].ID).ClusterB = clustersB[orderB[0]];
                EnsembleCollection.First((Ensemble ec) => ec.ID == ensemblesToSort[1].ID).ClusterA = clustersA[orderA[1]];
                EnsembleCollection.First((Ensemble ec) => ec.ID == ensemblesToSort[1].ID).ClusterB = clustersB[orderB[1]];
                EnsembleCollection.First((Ensemble ec) => ec.ID == ensemblesToSort[2].ID).ClusterA = clustersA[orderA[2]];
                EnsembleCollection.First((Ensemble ec) => ec.ID == ensemblesToSort[2].ID).ClusterB = clustersB[orderB[2]];
        }

        /// <summary>
        /// Saves each ensemble's clusters and flags before reordering, so CalculateCones can
        /// restore them if the new order fits badly. Ensemble i then receives the clusters at
        /// orderA[i] and orderB[i]. An empty order from either camera leaves all clusters in place.
        /// </summary>
        public void SortStarBurstEnsembles(List<Ensemble> ensemblesToSort)
        {
                List<Cluster> clustersA = new List<Cluster>();
                clustersA.AddRange(ensemblesToSort.Select((Ensemble ens) => ens.ClusterA).ToList());
                List<Cluster> clustersB = new List<Cluster>();
                clustersB.AddRange(ensemblesToSort.Select((Ensemble ens) => ens.ClusterB).ToList());
                foreach (Ensemble ensemble in ensemblesToSort)
                {
                        ensemble.PreviousKnownClusterA = ensemble.ClusterA;
                        ensemble.PreviousKnownClusterB = ensemble.ClusterB;
                        ensemble.PreviouslyFound = ensemble.EnsembleFound;
                        ensemble.PreviouslySorted = ensemble.EnsembleSorted;
                }
                List<int> orderA = SortingWheelProbe(clustersA);
                List<int> orderB = SortingWheelProbe(clustersB);
                if (orderA.Count == 0 || orderB.Count == 0)
                {
                        return;
                }
                // The cluster lists were copied first, so writing ensemble i never changes the
                // cluster read for a later i.
                for (int i = 0; i < clustersA.Count(); i++)
                {
                        EnsembleCollection.First((Ensemble ec) => ec.ID == ensemblesToSort[i].ID).ClusterA = clustersA[orderA[i]];
                }
                for (int j = 0; j < clustersB.Count(); j++)
                {
                        EnsembleCollection.First((Ensemble ec) => ec.ID == ensemblesToSort[j].ID).ClusterB = clustersB[orderB[j]];
                }
        }

        /// <summary>
        /// Fits a perspective transform from nominal cone points to their measured image positions.
        /// </summary>
        private Matrix3x3 GetTransformForPredictiveROI(List<Point2D> foundActual, List<Point2D> foundNoms)
        {
                return NETFunctionWrappers.GetPerspectiveTransform(foundNoms.ToArray(), foundActual.ToArray());
        }

        /// <summary>
        /// Predicts image positions for lost starburst clusters from the found ones and sets their
        /// search and found regions. The wrapper call fits the nominal-to-actual transform, fills
        /// predictedPoints in lostNoms order, and receives the last good state stored on the first
        /// lost cluster. hasChange, set by the call, only decides whether ClusterPredictedCount
        /// grows. lostClusters[j] gets predictedPoints[j].
        /// </summary>
        private void ApplyTransformAndSetROI(string clusterString, List<int> foundEnsembleIndex, List<int> lostEnsembleIndex, List<Point2D> foundNom, List<Point2D> foundActual, List<Cluster> lostClusters, List<Point2D> lostNoms, int width, int height, bool logPredictive = false)
        {
                Point2D[] lostNominals = lostNoms.ToArray();
                Point2D[] predictedPoints = lostNoms.ToArray();
                Point2D[] foundNominals = foundNom.ToArray();
                Point2D[] foundActuals = foundActual.ToArray();
                Point2D[] usedPoints = foundActuals.ToArray();
                int[] usedIndices = foundEnsembleIndex.ToArray();
                bool hasChange = false;
                double[][] perspectiveTransform = NETFunctionWrappers.GetAndApplyPerspectiveTransformUsingCV2Eigen(foundNominals, foundActuals, lostNominals, predictedPoints, usedPoints, lostClusters[0].LastGoodUsedPoints, usedIndices, lostClusters[0].LastGoodPredictedPointsIndex, lostClusters[0].LastGoodPredictedPerspectiveTransform, ref hasChange);
                // Every lost cluster stores the new transform, points and indices, replacing only
                // values that differ, so whichever cluster is first next time carries the latest
                // state.
                foreach (Cluster lostCluster in lostClusters)
                {
                        if (lostCluster.LastGoodPredictedPerspectiveTransform == null || !lostCluster.TransformsAreSame(perspectiveTransform))
                        {
                                lostCluster.LastGoodPredictedPerspectiveTransform = perspectiveTransform;
                        }
                        if (lostCluster.LastGoodUsedPoints == null || !lostCluster.LastGoodUsedPoints.SequenceEqual(usedPoints))
                        {
                                lostCluster.LastGoodUsedPoints = usedPoints;
                        }
                        if (lostCluster.LastGoodPredictedPointsIndex == null || !lostCluster.LastGoodPredictedPointsIndex.SequenceEqual(usedIndices))
                        {
                                lostCluster.LastGoodPredictedPointsIndex = usedIndices;
                        }
                }
                // Each box is centered on the prediction and clamped to the image, keeping room
                // for the ROI tolerance. For a 640 × 480 image, tolerance 5, size 40 × 30 and
                // prediction (10, 470): left −10 becomes 0 with width 30, and top 455 overflows by
                // 5 so the height becomes 25. This gives a search region (0, 455, 30, 25) and a
                // found region (5, 460, 25, 20).
                for (int j = 0; j < predictedPoints.Count(); j++)
                {
                        // Convert.ToInt32 rounds to the nearest integer, with halves going to the
                        // even value, and width / 2 is integer division.
                        int left = Convert.ToInt32(predictedPoints[j].X - (double)(width / 2));
                        int top = Convert.ToInt32(predictedPoints[j].Y - (double)(height / 2));
                        int regionWidth = width;
                        int regionHeight = height;
                        // Image size and tolerance come from each lost cluster's own settings.
                        int imageWidth = lostClusters[j].ProcessorSettings.ImageSize.Width;
                        int imageHeight = lostClusters[j].ProcessorSettings.ImageSize.Height;
                        int regionOfInterestTolerance = lostClusters[j].ProcessorSettings.RegionOfInterestTolerance;
                        if (left < 0)
                        {
                                regionWidth = Math.Max(width - Math.Abs(left), 1);
                                left = 0;
                        }
                        if (top < 0)
                        {
                                regionHeight = Math.Max(height - Math.Abs(top), 1);
                                top = 0;
                        }
                        // A top edge within the tolerance of the bottom is moved up to imageHeight
                        // − tolerance − 1.
                        if (top >= imageHeight - regionOfInterestTolerance)
                        {
                                top = imageHeight - regionOfInterestTolerance - 1;
                        }
                        if (top + regionHeight > imageHeight)
                        {
                                int overflowY = top + regionHeight - imageHeight;
                                regionHeight -= overflowY;
                                // If clipping leaves no more than the tolerance plus one, the top
                                // is moved to imageHeight − tolerance − 1, and the clipped height
                                // is kept.
                                if (regionHeight - regionOfInterestTolerance <= 1)
                                {
                                        top = imageHeight - regionOfInterestTolerance - 1;
                                }
                        }
                        // The right edge is clipped the same way, and left is moved to imageWidth
                        // − tolerance − 1 when little width is left.
                        if (left + regionWidth > imageWidth)
                        {
                                int overflowX = left + regionWidth - imageWidth;
                                regionWidth -= overflowX;
                                if (regionWidth - regionOfInterestTolerance <= 1)
                                {
                                        left = imageWidth - regionOfInterestTolerance - 1;
                                }
                        }
                        // Marks the cluster as predicted again, after its flag was cleared at the
                        // start of the frame.
                        lostClusters[j].ClusterPredicted = true;
                        if (hasChange)
                        {
                                lostClusters[j].ClusterPredictedCount++;
                        }
                        // The search region is at least the tolerance in each dimension. The found
                        // region is inset by the tolerance at the top and left and is at least 1
                        // pixel in each dimension.
                        lostClusters[j].SearchRegion = new Rectangle(left, top, Math.Max(regionWidth, regionOfInterestTolerance), Math.Max(regionHeight, regionOfInterestTolerance));
                        lostClusters[j].FoundRegion = new Rectangle(left + regionOfInterestTolerance, top + regionOfInterestTolerance, Math.Max(regionWidth - regionOfInterestTolerance, 1), Math.Max(regionHeight - regionOfInterestTolerance, 1));
                }
        }

        private void ApplyTransformAndDrawLargeROI(int ensembleNum, string clusterString, Cluster lostCluster, SMR.CV.Point3D lostNom, Matrix3x3 transform, int width, int height, bool logPredictive = false)
        {
                Point2D[] lostNominals = new Point2D[1]
                {
                        new Point2D(lostNom.X, lostNom.Y)
                };
                Point2D[] predictedPoints = new Point2D[1]
                {
                        new Point2D(lostNom.X, lostNom.Y)
                };
                NETFunctionWrappers.PerspectiveTransform(lostNominals, predictedPoints, transform);
                int left = (int)(predictedPoints[0].X - (double)(width / 2));
                int top = (int)(predictedPoints[0].Y - (double)(height / 2));
                int imageWidth = lostCluster.ProcessorSettings.ImageSize.Width;
                int imageHeight = lostCluster.ProcessorSettings.ImageSize.Height;
                if (left < 0 || top < 0 || left + width > imageWidth || top + height > imageHeight)
                {
                        top = 0;
                        left = 0;
                        width = imageWidth;
                        height = imageHeight;
                }
        }

        /// <summary>
        /// Orders the nine clusters of a starburst group around the wheel on one camera and returns
        /// cluster indices by increasing angle, or an empty list when two clusters give the same
        /// transformed point. Each cluster supplies three target locations, with the middle one as
        /// its center. The axis is taken between the two clusters where one cluster's outer-target
        /// line passes closest to the other's center. A transform fitted to a nominal frame around
        /// the axis midpoint is then applied to all centers before their angles are compared.
        /// </summary>
        private List<int> SortingWheelProbe(List<Cluster> clusterList)
        {
                Point2D wheelEndA = default(Point2D);
                Point2D wheelEndB = default(Point2D);
                double wheelLength = 0.0;
                List<Point2D> centerPoints = new List<Point2D>();
                // Nine rows, one per starburst cluster; GetLength(0) drives both loops below.
                Point2D[,] targets = new Point2D[9, 3];
                int row = 0;
                foreach (Cluster cluster in clusterList)
                {
                        centerPoints.Add(cluster.TargetLocations[1]);
                        targets[row, 0] = cluster.TargetLocations[0];
                        targets[row, 1] = cluster.TargetLocations[1];
                        targets[row, 2] = cluster.TargetLocations[2];
                        row++;
                }
                // Start value larger than any distance expected here.
                double minDistance = 9999999999.0;
                double distance = 0.0;
                for (row = 0; row < targets.GetLength(0); row++)
                {
                        for (int col = 0; col < targets.GetLength(0); col++)
                        {
                                if (col == row)
                                {
                                        continue;
                                }
                                Point2D lineStart = targets[row, 0];
                                Point2D lineEnd = targets[row, 2];
                                Point2D otherCenter = targets[col, 1];
                                // Distance from the other cluster's center to the line through
                                // this cluster's first and third targets: the absolute cross
                                // product divided by the segment length. A zero-length segment
                                // gives NaN, which never compares as smaller, so that row is never
                                // picked.
                                distance = Math.Abs((lineEnd.X - lineStart.X) * (lineStart.Y - otherCenter.Y) - (lineStart.X - otherCenter.X) * (lineEnd.Y - lineStart.Y)) / Math.Sqrt(Math.Pow(lineEnd.X - lineStart.X, 2.0) + Math.Pow(lineEnd.Y - lineStart.Y, 2.0));
                                if (distance < minDistance)
                                {
                                        minDistance = distance;
                                        wheelEndA = targets[row, 1];
                                        wheelEndB = targets[col, 1];
                                }
                        }
                }
                // The nominal frame puts the axis midpoint at the origin, the two ends at (L/2, 1)
                // and (−L/2, −1), and a point 100 above the midpoint, where L is the measured axis
                // length.
                wheelLength = Math.Sqrt(Math.Pow(wheelEndB.X - wheelEndA.X, 2.0) + Math.Pow(wheelEndB.Y - wheelEndA.Y, 2.0));
                double midX = (wheelEndA.X + wheelEndB.X) / 2.0;
                double midY = (wheelEndA.Y + wheelEndB.Y) / 2.0;
                Point3D pnSensePoint = new Point3D(midX, midY, 0.0);
                List<SMR.CV.Point3D> sensePointList = new List<SMR.CV.Point3D>();
                sensePointList.Add(new SMR.CV.Point3D(pnSensePoint.X, pnSensePoint.Y, 0.0));
                sensePointList.Add(new SMR.CV.Point3D(pnSensePoint.X, pnSensePoint.Y, 100.0));
                sensePointList.Add(new SMR.CV.Point3D(wheelEndA.X, wheelEndA.Y, 0.0));
                sensePointList.Add(new SMR.CV.Point3D(wheelEndB.X, wheelEndB.Y, 0.0));
                PointCollection measuredSensePoints = new PointCollection(sensePointList);
                List<SMR.CV.Point3D> nominalPointList = new List<SMR.CV.Point3D>();
                nominalPointList.Add(new SMR.CV.Point3D(0.0, 0.0, 0.0));
                nominalPointList.Add(new SMR.CV.Point3D(0.0, 0.0, 100.0));
                nominalPointList.Add(new SMR.CV.Point3D(wheelLength / 2.0, 1.0, 0.0));
                nominalPointList.Add(new SMR.CV.Point3D((-1.0 * wheelLength) / 2.0, -1.0, 0.0));
                PointCollection nominalSensePoints = new PointCollection(nominalPointList);
                System.Numerics.Matrix4x4 wheelTransform = default(System.Numerics.Matrix4x4);
                // Fitted between the nominal and measured sense points; the residual is discarded.
                wheelTransform = wheelTransform.FindTransformation(nominalSensePoints, measuredSensePoints, out var _);
                PointCollection centerPointCollection = new PointCollection();
                foreach (Point2D centerPoint in centerPoints)
                {
                        centerPointCollection.Add(new SMR.CV.Point3D(centerPoint.X, centerPoint.Y, 0.0));
                }
                PointCollection transformedPoints = wheelTransform.TransformPoints(centerPointCollection);
                double averageY = transformedPoints.Average((SMR.CV.Point3D x) => x.Y);
                // If the centers average below the X axis, all are turned 180 degrees by negating
                // X and Y, so the mean Y is never negative before angles are measured.
                if (averageY < 0.0)
                {
                        PointCollection flippedPoints = new PointCollection();
                        for (int j = 0; j < transformedPoints.Count(); j++)
                        {
                                double flippedX = transformedPoints[j].X * -1.0;
                                double flippedY = transformedPoints[j].Y * -1.0;
                                double z = transformedPoints[j].Z;
                                SMR.CV.Point3D flippedPoint = new SMR.CV.Point3D(flippedX, flippedY, z);
                                flippedPoints.Add(flippedPoint);
                        }
                        transformedPoints = flippedPoints;
                }
                Dictionary<SMR.CV.Point3D, double> angleByPoint = new Dictionary<SMR.CV.Point3D, double>();
                // Each angle uses the atan of the smaller ratio in its sector, which avoids
                // dividing by a cosine near 0; a point at (0, 1) gets π/2. Angles above π are
                // mirrored to 2π minus the angle, so (1, −1), first 7π/4, becomes π/4, the same as
                // (1, 1).
                for (int k = 0; k < transformedPoints.Count(); k++)
                {
                        double radius = Math.Sqrt(Math.Pow(transformedPoints[k].X, 2.0) + Math.Pow(transformedPoints[k].Y, 2.0));
                        double angle = 0.0;
                        double cos = transformedPoints[k].X / radius;
                        double sin = transformedPoints[k].Y / radius;
                        if (cos > 0.3)
                        {
                                angle = ((!(sin > 0.0)) ? (6.2831853071795862 + Math.Atan(sin / cos)) : Math.Atan(sin / cos));
                        }
                        else if (Math.Abs(cos) <= 0.3)
                        {
                                angle = ((!(sin > 0.0)) ? (4.71238898038469 - Math.Atan(cos / sin)) : (Math.PI / 2.0 - Math.Atan(cos / sin)));
                        }
                        else if (cos < -0.3)
                        {
                                angle = Math.PI + Math.Atan(sin / cos);
                        }
                        if (angle > Math.PI)
                        {
                                angle = 6.2831853071795862 - angle;
                        }
                        // Two clusters with identical transformed points would make Add throw; the
                        // method then gives up and returns an empty list.
                        try
                        {
                                angleByPoint.Add(transformedPoints[k], angle);
                        }
                        catch (Exception)
                        {
                                return new List<int>();
                        }
                }
                // Points are ordered by angle, and each is mapped back, by comparing X and Y, to
                // its position in transformedPoints, which follows clusterList order.
                return (from key in angleByPoint.OrderBy((KeyValuePair<SMR.CV.Point3D, double> key) => key.Value).ToDictionary((KeyValuePair<SMR.CV.Point3D, double> key) => key.Key, (KeyValuePair<SMR.CV.Point3D, double> item) => item.Value).Keys
                        select transformedPoints.IndexOf(transformedPoints.FirstOrDefault((SMR.CV.Point3D p3d) => p3d.X == key.X && p3d.Y == key.Y && p3d.Y == key.Y))).ToList();
        }

        /// <summary>
        /// Finds which of three structured clusters lies off the plane of the other two. Each
        /// cluster's slope runs from its leftmost to its rightmost target. The line through each
        /// pair of cluster centers is compared with those slopes, and the pair whose line agrees
        /// best is taken as the in-plane pair. Returns 2 when clusters 0 and 1 agree best, 1 for
        /// clusters 0 and 2, and 0 otherwise, including ties.
        /// </summary>
        private int FindOffPlaneCluster(List<Cluster> clusterList)
        {
                // A vertical cluster gives an infinite slope here, which the steepness test below
                // catches.
                double slope0 = (clusterList[0].TargetLocations.MaxBy((Point2D f) => f.X).Y - clusterList[0].TargetLocations.MinBy((Point2D f) => f.X).Y) / (clusterList[0].TargetLocations.MaxBy((Point2D f) => f.X).X - clusterList[0].TargetLocations.MinBy((Point2D f) => f.X).X);
                double slope1 = (clusterList[1].TargetLocations.MaxBy((Point2D f) => f.X).Y - clusterList[1].TargetLocations.MinBy((Point2D f) => f.X).Y) / (clusterList[1].TargetLocations.MaxBy((Point2D f) => f.X).X - clusterList[1].TargetLocations.MinBy((Point2D f) => f.X).X);
                double slope2 = (clusterList[2].TargetLocations.MaxBy((Point2D f) => f.X).Y - clusterList[2].TargetLocations.MinBy((Point2D f) => f.X).Y) / (clusterList[2].TargetLocations.MaxBy((Point2D f) => f.X).X - clusterList[2].TargetLocations.MinBy((Point2D f) => f.X).X);
                // Copies of all nine targets, so the 45-degree turn below can be undone exactly
                // from the originals instead of by turning back.
                List<Point2D> originalPoints = new List<Point2D>
                {
                        clusterList[0].TargetLocations[0],
                        clusterList[0].TargetLocations[1],
                        clusterList[0].TargetLocations[2],
                        clusterList[1].TargetLocations[0],
                        clusterList[1].TargetLocations[1],
                        clusterList[1].TargetLocations[2],
                        clusterList[2].TargetLocations[0],
                        clusterList[2].TargetLocations[1],
                        clusterList[2].TargetLocations[2]
                };
                bool rotated = false;
                // A slope steeper than 20 in magnitude means a nearly vertical cluster. All
                // targets are then turned 45 degrees in place so the slopes stay finite, and the
                // deviations are computed in the turned frame.
                if (Math.Abs(slope0) > 20.0 || Math.Abs(slope1) > 20.0 || Math.Abs(slope2) > 20.0)
                {
                        rotated = true;
                        List<Cluster> toRotate = new List<Cluster>();
                        toRotate.AddRange(clusterList);
                        clusterList.Clear();
                        clusterList.AddRange(RotateClusters(toRotate));
                        slope0 = (clusterList[0].TargetLocations.MaxBy((Point2D f) => f.X).Y - clusterList[0].TargetLocations.MinBy((Point2D f) => f.X).Y) / (clusterList[0].TargetLocations.MaxBy((Point2D f) => f.X).X - clusterList[0].TargetLocations.MinBy((Point2D f) => f.X).X);
                        slope1 = (clusterList[1].TargetLocations.MaxBy((Point2D f) => f.X).Y - clusterList[1].TargetLocations.MinBy((Point2D f) => f.X).Y) / (clusterList[1].TargetLocations.MaxBy((Point2D f) => f.X).X - clusterList[1].TargetLocations.MinBy((Point2D f) => f.X).X);
                        slope2 = (clusterList[2].TargetLocations.MaxBy((Point2D f) => f.X).Y - clusterList[2].TargetLocations.MinBy((Point2D f) => f.X).Y) / (clusterList[2].TargetLocations.MaxBy((Point2D f) => f.X).X - clusterList[2].TargetLocations.MinBy((Point2D f) => f.X).X);
                }
                // Slopes of the lines through each pair of cluster centers, which are at target
                // index 1.
                double slope01 = (clusterList[0].TargetLocations[1].Y - clusterList[1].TargetLocations[1].Y) / (clusterList[0].TargetLocations[1].X - clusterList[1].TargetLocations[1].X);
                double slope02 = (clusterList[0].TargetLocations[1].Y - clusterList[2].TargetLocations[1].Y) / (clusterList[0].TargetLocations[1].X - clusterList[2].TargetLocations[1].X);
                double slope12 = (clusterList[1].TargetLocations[1].Y - clusterList[2].TargetLocations[1].Y) / (clusterList[1].TargetLocations[1].X - clusterList[2].TargetLocations[1].X);
                // Each deviation sums how far a center line's slope is from all three cluster
                // slopes.
                double deviation01 = Math.Abs(slope01 - slope0) + Math.Abs(slope01 - slope1) + Math.Abs(slope01 - slope2);
                double deviation02 = Math.Abs(slope02 - slope0) + Math.Abs(slope02 - slope1) + Math.Abs(slope02 - slope2);
                double deviation12 = Math.Abs(slope12 - slope0) + Math.Abs(slope12 - slope1) + Math.Abs(slope12 - slope2);
                // Targets are restored before returning, since the turn changed the clusters' own
                // TargetLocations.
                if (rotated)
                {
                        List<Cluster> toUnrotate = new List<Cluster>();
                        toUnrotate.AddRange(clusterList);
                        clusterList.Clear();
                        clusterList.AddRange(UnrotateClusters(toUnrotate, originalPoints));
                }
                int result = 0;
                if (Math.Abs(deviation01) < Math.Abs(deviation02) && Math.Abs(deviation01) < Math.Abs(deviation12))
                {
                        result = 2;
                }
                else if (Math.Abs(deviation02) < Math.Abs(deviation01) && Math.Abs(deviation02) < Math.Abs(deviation12))
                {
                        result = 1;
                }
                return result;
        }

        /// <summary>
        /// Orders three structured clusters with the off-plane one first. The other two are ordered
        /// by their angle around the mean of the three centers, measured from the off-plane
        /// cluster's angle and wrapped to 0 to 360, smaller first. For example, with the off-plane
        /// angle at 90, angles 200 and 340 become 110 and 250, so the cluster at 200 is second.
        /// Returns indices into ClusterList.
        /// </summary>
        private List<int> SortClusters(int OffPlaneClusterIndex, List<Cluster> ClusterList)
        {
                Point2D center = new Point2D((ClusterList[0].TargetLocations[1].X + ClusterList[1].TargetLocations[1].X + ClusterList[2].TargetLocations[1].X) / 3.0, (ClusterList[0].TargetLocations[1].Y + ClusterList[1].TargetLocations[1].Y + ClusterList[2].TargetLocations[1].Y) / 3.0);
                List<int> order = new List<int>();
                order.Add(OffPlaneClusterIndex);
                double offPlaneAngle = 0.0;
                double leftAngle = 0.0;
                double rightAngle = 0.0;
                Cluster offPlaneCluster = ClusterList[OffPlaneClusterIndex];
                List<Cluster> onPlaneClusters = new List<Cluster>();
                onPlaneClusters.AddRange(ClusterList.Where((Cluster cl) => cl != offPlaneCluster));
                // The left cluster is the one with the smaller center X, and the right one is the
                // other; only their relative angles decide the order.
                Cluster onPlaneClusterLeft = onPlaneClusters.MinBy((Cluster cl) => cl.TargetLocations[1].X);
                Cluster onPlaneClusterRight = onPlaneClusters.First((Cluster cl) => cl != onPlaneClusterLeft);
                offPlaneAngle = Math.Atan2(Math.Abs(offPlaneCluster.TargetLocations[1].Y - center.Y), Math.Abs(offPlaneCluster.TargetLocations[1].X - center.X)) * 180.0 / Math.PI;
                leftAngle = Math.Atan2(Math.Abs(onPlaneClusterLeft.TargetLocations[1].Y - center.Y), Math.Abs(onPlaneClusterLeft.TargetLocations[1].X - center.X)) * 180.0 / Math.PI;
                rightAngle = Math.Atan2(Math.Abs(onPlaneClusterRight.TargetLocations[1].Y - center.Y), Math.Abs(onPlaneClusterRight.TargetLocations[1].X - center.X)) * 180.0 / Math.PI;
                int offPlaneQuadrant = FindQuadrant(offPlaneCluster.TargetLocations[1], center);
                int leftQuadrant = FindQuadrant(onPlaneClusterLeft.TargetLocations[1], center);
                int rightQuadrant = FindQuadrant(onPlaneClusterRight.TargetLocations[1], center);
                ChangeAngle(ref offPlaneAngle, offPlaneQuadrant);
                ChangeAngle(ref leftAngle, leftQuadrant);
                ChangeAngle(ref rightAngle, rightQuadrant);
                leftAngle -= offPlaneAngle;
                rightAngle -= offPlaneAngle;
                if (leftAngle < 0.0)
                {
                        leftAngle = 360.0 + leftAngle;
                }
                if (rightAngle < 0.0)
                {
                        rightAngle = 360.0 + rightAngle;
                }
                if (leftAngle <= rightAngle)
                {
                        order.Add(ClusterList.IndexOf(onPlaneClusterLeft));
                        order.Add(ClusterList.IndexOf(onPlaneClusterRight));
                }
                else
                {
                        order.Add(ClusterList.IndexOf(onPlaneClusterRight));
                        order.Add(ClusterList.IndexOf(onPlaneClusterLeft));
                }
                return order;
        }

        /// <summary>
        /// Turns the three targets of the first three clusters by 45 degrees in place, with x' = x
        /// cos + y sin and y' = −x sin + y cos; (1, 0) becomes about (0.707, −0.707). Returns the
        /// same list.
        /// </summary>
        private List<Cluster> RotateClusters(List<Cluster> cList)
        {
                double cos = Math.Cos(Math.PI / 4.0);
                double sin = Math.Sin(Math.PI / 4.0);
                cList[0].TargetLocations[0] = new Point2D(cList[0].TargetLocations[0].X * cos + cList[0].TargetLocations[0].Y * sin, (0.0 - cList[0].TargetLocations[0].X) * sin + cList[0].TargetLocations[0].Y * cos);
                cList[0].TargetLocations[1] = new Point2D(cList[0].TargetLocations[1].X * cos + cList[0].TargetLocations[1].Y * sin, (0.0 - cList[0].TargetLocations[1].X) * sin + cList[0].TargetLocations[1].Y * cos);
                cList[0].TargetLocations[2] = new Point2D(cList[0].TargetLocations[2].X * cos + cList[0].TargetLocations[2].Y * sin, (0.0 - cList[0].TargetLocations[2].X) * sin + cList[0].TargetLocations[2].Y * cos);
                cList[1].TargetLocations[0] = new Point2D(cList[1].TargetLocations[0].X * cos + cList[1].TargetLocations[0].Y * sin, (0.0 - cList[1].TargetLocations[0].X) * sin + cList[1].TargetLocations[0].Y * cos);
                cList[1].TargetLocations[1] = new Point2D(cList[1].TargetLocations[1].X * cos + cList[1].TargetLocations[1].Y * sin, (0.0 - cList[1].TargetLocations[1].X) * sin + cList[1].TargetLocations[1].Y * cos);
                cList[1].TargetLocations[2] = new Point2D(cList[1].TargetLocations[2].X * cos + cList[1].TargetLocations[2].Y * sin, (0.0 - cList[1].TargetLocations[2].X) * sin + cList[1].TargetLocations[2].Y * cos);
                cList[2].TargetLocations[0] = new Point2D(cList[2].TargetLocations[0].X * cos + cList[2].TargetLocations[0].Y * sin, (0.0 - cList[2].TargetLocations[0].X) * sin + cList[2].TargetLocations[0].Y * cos);
                cList[2].TargetLocations[1] = new Point2D(cList[2].TargetLocations[1].X * cos + cList[2].TargetLocations[1].Y * sin, (0.0 - cList[2].TargetLocations[1].X) * sin + cList[2].TargetLocations[1].Y * cos);
                cList[2].TargetLocations[2] = new Point2D(cList[2].TargetLocations[2].X * cos + cList[2].TargetLocations[2].Y * sin, (0.0 - cList[2].TargetLocations[2].X) * sin + cList[2].TargetLocations[2].Y * cos);
                return cList;
        }

        /// <summary>
        /// Puts target j of cluster i back from originalpoints[3i + j], the layout
        /// FindOffPlaneCluster saved.
        /// </summary>
        private List<Cluster> UnrotateClusters(List<Cluster> cList, List<Point2D> originalpoints)
        {
                cList[0].TargetLocations[0] = new Point2D(originalpoints[0].X, originalpoints[0].Y);
                cList[0].TargetLocations[1] = new Point2D(originalpoints[1].X, originalpoints[1].Y);
                cList[0].TargetLocations[2] = new Point2D(originalpoints[2].X, originalpoints[2].Y);
                cList[1].TargetLocations[0] = new Point2D(originalpoints[3].X, originalpoints[3].Y);
                cList[1].TargetLocations[1] = new Point2D(originalpoints[4].X, originalpoints[4].Y);
                cList[1].TargetLocations[2] = new Point2D(originalpoints[5].X, originalpoints[5].Y);
                cList[2].TargetLocations[0] = new Point2D(originalpoints[6].X, originalpoints[6].Y);
                cList[2].TargetLocations[1] = new Point2D(originalpoints[7].X, originalpoints[7].Y);
                cList[2].TargetLocations[2] = new Point2D(originalpoints[8].X, originalpoints[8].Y);
                return cList;
        }

        /// <summary>
        /// Quadrant of t around centerpoint: 1 for x ≥ and y ≥, 2 for x ≤ and y ≥, 3 for x ≤ and y
        /// ≤, and 4 for x greater and y smaller. A point on a boundary goes to the lowest matching
        /// number, so a point equal to the center is in quadrant 1.
        /// </summary>
        private int FindQuadrant(Point2D t, Point2D centerpoint)
        {
                int result;
                if (t.X >= centerpoint.X && t.Y >= centerpoint.Y)
                {
                        result = 1;
                }
                else if (t.X <= centerpoint.X && t.Y >= centerpoint.Y)
                {
                        result = 2;
                }
                else if (t.X <= centerpoint.X && t.Y <= centerpoint.Y)
                {
                        result = 3;
                }
                else
                {
                        result = 4;
                }
                return result;
        }

        /// <summary>
        /// Turns an angle of 0 to 90 degrees, taken from absolute offsets, into 0 to 360 by
        /// quadrant: 1 gives 360 − a, 2 gives 180 + a, 3 gives 180 − a, and 4 keeps a. The result
        /// equals 360 minus the usual counterclockwise angle, so offset (1, 1) gives 315 and (1,
        /// −1) gives 45. A point straight along +X with equal Y is in quadrant 1 and gets 360, not
        /// 0.
        /// </summary>
        private void ChangeAngle(ref double angle, int quadrant)
        {
                if (quadrant == 2)
                {
                        angle = 180.0 + angle;
                }
                else if (quadrant == 3)
                {
                        angle = 180.0 - angle;
                }
                else if (quadrant != 4)
                {
                        angle = 360.0 - angle;
                }
        }

        /// <summary>
        /// Applies one location definition to its tracker groups. For Dynamic and Differential
        /// references, outside reference setup and with a reference group set, the reference is
        /// first refreshed from that group: Dynamic takes its whole CurrentTransformation, while
        /// Differential takes only its translation. Other reference types use the stored
        /// ReferenceTransform unchanged. Each found group in the definition then gets
        /// FinalTransformation from its CurrentTransformation and the reference, and cloud trackers
        /// are transformed too.
        /// </summary>
        public void ApplyLocationReferenceToTGs(LocationDefinition locationDefinition)
        {
                System.Numerics.Matrix4x4 referenceTransform = default(System.Numerics.Matrix4x4);
                float offsetX = 0f;
                float offsetY = 0f;
                float offsetZ = 0f;
                if ((locationDefinition.ReferenceType == TrackerGroupReferenceType.Dynamic || locationDefinition.ReferenceType == TrackerGroupReferenceType.Differential) && !MainViewModel.Current.CameraRefContainerViewModel.SetupReferenceTab.ContentVM.ReferenceInProgress && !(locationDefinition.ReferenceTrackerGroupID == Guid.Empty))
                {
                        TrackerGroup trackerGroup = TrackerGroupCollection.FirstOrDefault((TrackerGroup tg) => tg.Id == locationDefinition.ReferenceTrackerGroupID);
                        if (trackerGroup == null)
                        {
                                // A reference group ID that matches no group returns before the
                                // loop, so the definition's groups get no new FinalTransformation
                                // this frame.
                                return;
                        }
                        if (trackerGroup.TrackerGroupFound)
                        {
                                if (locationDefinition.ReferenceType == TrackerGroupReferenceType.Dynamic)
                                {
                                        locationDefinition.ReferenceTransform = trackerGroup.CurrentTransformation;
                                }
                                else
                                {
                                        offsetX = trackerGroup.CurrentTransformation.Translation.X;
                                        offsetY = trackerGroup.CurrentTransformation.Translation.Y;
                                        offsetZ = trackerGroup.CurrentTransformation.Translation.Z;
                                }
                        }
                        else
                        {
                                // With the reference group lost, its trackers' found ensembles are
                                // checked against positions expected from the stored
                                // ReferenceTransform and the tracker coordinates in the group
                                // definition. If none is found, or any axis is off by DefTol or
                                // more, the reference becomes NaN. Otherwise a Dynamic reference
                                // keeps its stored transform and a Differential one uses zero
                                // offsets.
                                bool anyFound = false;
                                bool outOfTolerance = false;
                                foreach (Guid tgTrackerId in trackerGroup.ListOfTrackerID)
                                {
                                        // FirstOrDefault takes the first ensemble of the tracker
                                        // on any camera pair.
                                        Ensemble ensemble = EnsembleCollection.FirstOrDefault((Ensemble x) => x.LinkedTrackerId == tgTrackerId);
                                        if (ensemble == null || !ensemble.EnsembleFound)
                                        {
                                                continue;
                                        }
                                        anyFound = true;
                                        TrackerGroupDefinition trackerGroupDefinition = App.ActiveSession.TGDefinitions.FirstOrDefault((TrackerGroupDefinition x) => x.TrackerGroupId == trackerGroup.Id);
                                        if (trackerGroupDefinition == null)
                                        {
                                                continue;
                                        }
                                        TrackerCoordinate trackerCoordinate = trackerGroupDefinition.LinkedDefinitionCoords.FirstOrDefault((TrackerCoordinate x) => x.TrackerId == ensemble.LinkedTrackerId);
                                        if (trackerCoordinate == null)
                                        {
                                                continue;
                                        }
                                        Point3D coordinate = trackerCoordinate.Coordinate;
                                        SMR.CV.Point3D expectedPosition = locationDefinition.ReferenceTransform.TransformPoint(new SMR.CV.Point3D(coordinate.X, coordinate.Y, coordinate.Z));
                                        double deltaX = expectedPosition.X - ensemble.CurrentPosition.Translation.X;
                                        double deltaY = expectedPosition.Y - ensemble.CurrentPosition.Translation.Y;
                                        double deltaZ = expectedPosition.Z - ensemble.CurrentPosition.Translation.Z;
                                        if (Math.Abs(deltaX) >= App.Current.DefTol || Math.Abs(deltaY) >= App.Current.DefTol || Math.Abs(deltaZ) >= App.Current.DefTol)
                                        {
                                                outOfTolerance = true;
                                        }
                                }
                                if (!anyFound || outOfTolerance)
                                {
                                        if (locationDefinition.ReferenceType == TrackerGroupReferenceType.Dynamic)
                                        {
                                                locationDefinition.ReferenceTransform = new System.Numerics.Matrix4x4(float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN);
                                        }
                                        else
                                        {
                                                offsetX = float.NaN;
                                                offsetY = float.NaN;
                                                offsetZ = float.NaN;
                                        }
                                }
                        }
                }
                foreach (Guid tgId in locationDefinition.TrackerGroupIds)
                {
                        TrackerGroup locatedGroup = TrackerGroupCollection.FirstOrDefault((TrackerGroup tg) => tg.Id == tgId);
                        if (locatedGroup == null || !locatedGroup.TrackerGroupFound)
                        {
                                continue;
                        }
                        // For a Differential reference, M41 to M43, the translation row of a
                        // System.Numerics matrix, are replaced with the reference group's
                        // translation, or with NaN or zero as decided above.
                        referenceTransform = locationDefinition.ReferenceTransform;
                        if (locationDefinition.ReferenceType == TrackerGroupReferenceType.Differential)
                        {
                                referenceTransform.M41 = offsetX;
                                referenceTransform.M42 = offsetY;
                                referenceTransform.M43 = offsetZ;
                        }
                        locatedGroup.FinalTransformation = locatedGroup.CurrentTransformation.TransformMatrix(referenceTransform);
                        if (locatedGroup.Type != TrackerGroupType.Cloud)
                        {
                                continue;
                        }
                        // Each cloud tracker's CurrentTransformation is rewritten in the reference
                        // frame and copied to SampleTransform. Later readers in the same frame,
                        // such as streaming and AddToMeasurements, see the referenced pose.
                        IEnumerable<Tracker> cloudTrackers = from tracker in (from tid in locatedGroup.ListOfTrackerID
                                                                           select TrackerCollection.FirstOrDefault((Tracker t) => t.Id == tid))
                                                          where tracker != null
                                                          select tracker;
                        foreach (Tracker cloudTracker in cloudTrackers)
                        {
                                cloudTracker.CurrentTransformation = cloudTracker.CurrentTransformation.TransformMatrix(referenceTransform);
                                cloudTracker.SampleTransform = cloudTracker.CurrentTransformation;
                        }
                }
        }

        /// <summary>
        /// Fits a group's pose to its nominal points, which are FinalReference during reference
        /// setup and FinalDefinition otherwise. A non-cloud group with several trackers, or with
        /// one tracker that has a one-point definition, uses each tracker's translation as a
        /// measured point. Otherwise the measured points are the first tracker's reconstructions,
        /// averaged index by index over its ensembles.
        /// </summary>
        public void CalculateTrackerGroup(TrackerGroup tg)
        {
                TrackerGroupDefinition trackerGroupDefinition = App.ActiveSession.TGDefinitions.FirstOrDefault((TrackerGroupDefinition tgd) => tgd.TrackerGroupId == tg.Id);
                if (trackerGroupDefinition == null)
                {
                        return;
                }
                PointCollection nominalPoints = (MainViewModel.Current.CameraRefContainerViewModel.SetupReferenceTab.ContentVM.ReferenceInProgress ? trackerGroupDefinition.FinalReference : trackerGroupDefinition.FinalDefinition);
                PointCollection measuredPoints = new PointCollection();
                System.Numerics.Matrix4x4 groupTransform = default(System.Numerics.Matrix4x4);
                double pixelFitError = 0.0;
                if (tg.Type != TrackerGroupType.Cloud && (tg.ListOfTrackerID.Count > 1 || (tg.ListOfTrackerID.Count == 1 && TrackerCollection.First((Tracker t) => tg.ListOfTrackerID.Contains(t.Id)).Definition.Count == 1)))
                {
                        foreach (Guid trackerID in tg.ListOfTrackerID)
                        {
                                Tracker tracker = TrackerCollection.First((Tracker t) => t.Id == trackerID);
                                measuredPoints.Add(new SMR.CV.Point3D(tracker.CurrentTransformation.Translation.X, tracker.CurrentTransformation.Translation.Y, tracker.CurrentTransformation.Translation.Z));
                        }
                }
                else
                {
                        // Only the first tracker of the list is used here, which for a cloud group
                        // is the center tracker. No ensemble, or a missing reconstruction, leaves
                        // the group as it was.
                        IEnumerable<Ensemble> trackerEnsembles = EnsembleCollection.Where((Ensemble ens) => ens.LinkedTrackerId == tg.ListOfTrackerID[0]);
                        if (!trackerEnsembles.Any())
                        {
                                return;
                        }
                        List<PointCollection> reconstructions = trackerEnsembles.Select((Ensemble e) => e.Recon).ToList();
                        if (reconstructions.Any((PointCollection x) => x == null))
                        {
                                return;
                        }
                        measuredPoints = new PointCollection(reconstructions.Max((PointCollection r) => r.Count));
                        // Reconstructions of different lengths are averaged per index over those
                        // long enough: with 4 and 3 points, indices 0 to 2 average both, and index
                        // 3 comes from the first alone.
                        for (int index = 0; index < measuredPoints.Count; index++)
                        {
                                int count = 0;
                                double sumX = 0.0;
                                double sumY = 0.0;
                                double sumZ = 0.0;
                                for (int i = 0; i < reconstructions.Count; i++)
                                {
                                        if (index < reconstructions[i].Count)
                                        {
                                                sumX += reconstructions[i][index].X;
                                                sumY += reconstructions[i][index].Y;
                                                sumZ += reconstructions[i][index].Z;
                                                count++;
                                        }
                                }
                                measuredPoints[index] = new SMR.CV.Point3D(sumX / count, sumY / count, sumZ / count);
                        }
                }
                try
                {
                        // If the fit fails, the group is marked not found and keeps its previous
                        // pose.
                        groupTransform = groupTransform.FindTransformation(measuredPoints, nominalPoints, out pixelFitError);
                }
                catch (MathNet.Numerics.NonConvergenceException)
                {
                        // A NonConvergenceException from MathNet is folded into the same failure
                        // path as a failed fit.
                        pixelFitError = double.MaxValue;
                }
                // FindTransformation reports a failed fit as an error of double.MaxValue.
                if (pixelFitError == double.MaxValue)
                {
                        Console.WriteLine("Cannot find tracker group transformation. Framerate will be lower than usual!");
                        tg.TrackerGroupFound = false;
                        return;
                }
                // OrientationOffset is applied to the fitted transform, and the fit residual
                // becomes TransformationError.
                tg.CurrentTransformation = tg.OrientationOffset.TransformNoInvert(groupTransform);
                tg.TransformationError = pixelFitError;
        }

        /// <summary>
        /// Fits a structured or starburst group through its cones. The group's tracker
        /// translations, minus the indices in ensemblesToRemove, are fitted to each cone
        /// definition. While any fit error exceeds DefTol, the worst point is removed and the fits
        /// repeat, unless the group was sorted this frame, in which case the sort is rolled back.
        /// The cone origins are finally fitted to the group's definition points.
        /// </summary>
        public void CalculateCones(TrackerGroup tg, List<int> ensemblesToRemove)
        {
                // A group whose cones were never calibrated is not located.
                if (tg.ConeDefinition.All((PointCollection cone) => cone.Count == 0))
                {
                        tg.TrackerGroupFound = false;
                        return;
                }
                PointCollection measuredPoints = new PointCollection();
                int index = 0;
                // index counts every group tracker in TrackerCollection order, skipped or not, and
                // is compared with ensemblesToRemove.
                foreach (Tracker tracker in TrackerCollection.Where((Tracker trac) => tg.ListOfTrackerID.Contains(trac.Id)))
                {
                        if (!ensemblesToRemove.Any((int x) => x == index))
                        {
                                measuredPoints.Add(new SMR.CV.Point3D(tracker.CurrentTransformation.Translation.X, tracker.CurrentTransformation.Translation.Y, tracker.CurrentTransformation.Translation.Z));
                        }
                        index++;
                }
                List<double> coneFitErrors = new List<double>();
                List<System.Numerics.Matrix4x4> transforms = new List<System.Numerics.Matrix4x4>();
                bool retry = false;
                TrackerGroupDefinition trackerGroupDefinition = App.ActiveSession.TGDefinitions.FirstOrDefault((TrackerGroupDefinition tgd) => tgd.TrackerGroupId == tg.Id);
                if (trackerGroupDefinition == null)
                {
                        return;
                }
                List<PointCollection> coneDefinitions = new List<PointCollection>();
                foreach (PointCollection cone in tg.ConeDefinition)
                {
                        PointCollection conePoints = new PointCollection();
                        // Each cone definition is filtered with the same indices, so its points
                        // stay aligned with the measured points.
                        index = 0;
                        foreach (SMR.CV.Point3D conePoint in cone)
                        {
                                if (!ensemblesToRemove.Any((int x) => x == index))
                                {
                                        conePoints.Add(new SMR.CV.Point3D(conePoint.X, conePoint.Y, conePoint.Z));
                                }
                                index++;
                        }
                        coneDefinitions.Add(conePoints);
                }
                List<Ensemble> ensList = new List<Ensemble>();
                if (tg.Type == TrackerGroupType.StructuredStarburst)
                {
                        // For starburst groups, the group's ensembles are taken in
                        // EnsembleCollection order. The indices are
                        // skipped the same way as the measured points.
                        List<Ensemble> starburstGroupEnsembles = EnsembleCollection.Where((Ensemble ens) => tg.ListOfTrackerID.Contains(ens.LinkedTrackerId)).ToList();
                        for (int i = 0; i < starburstGroupEnsembles.Count(); i++)
                        {
                                if (!ensemblesToRemove.Any((int x) => x == i))
                                {
                                        ensList.Add(starburstGroupEnsembles[i]);
                                }
                        }
                }
                else
                {
                        // For other group types the list holds only the group's found ensembles.
                        ensList = (from ens in EnsembleCollection
                                   where tg.ListOfTrackerID.Contains(ens.LinkedTrackerId)
                                   select ens into x
                                   where x.EnsembleFound
                                   select x).ToList();
                }
                // DefTol bounds each cone's fit error.
                double threashold = App.Current.DefTol;
                do
                {
                        foreach (PointCollection coneDefinition in coneDefinitions)
                        {
                                System.Numerics.Matrix4x4 coneTransform = default(System.Numerics.Matrix4x4);
                                coneTransform = coneTransform.FindTransformation(measuredPoints, coneDefinition, out var pixelFitError);
                                coneFitErrors.Add(pixelFitError);
                                transforms.Add(coneTransform);
                        }
                        if (coneFitErrors.Any((double x) => x > threashold))
                        {
                                // A group sorted in this frame that fits badly is rolled back. The
                                // clusters and flags saved by SortStarBurstEnsembles are restored
                                // to every group ensemble, and the group is marked unsorted, not
                                // found and timed out, which stops ROI prediction for it.
                                if (groupsSortedThisFrame.Contains(tg))
                                {
                                        tg.IsSorted = false;
                                        tg.TrackerGroupFound = false;
                                        tg.PredictionTimedOut = true;
                                        List<Ensemble> groupEnsembles = (from ens in EnsembleCollection
                                                                         where tg.ListOfTrackerID.Contains(ens.LinkedTrackerId)
                                                                         select ens).ToList();
                                        for (int j = 0; j < groupEnsembles.Count(); j++)
                                        {
                                                groupEnsembles[j].ClusterB = groupEnsembles[j].PreviousKnownClusterB;
                                                groupEnsembles[j].ClusterA = groupEnsembles[j].PreviousKnownClusterA;
                                                groupEnsembles[j].EnsembleFound = groupEnsembles[j].PreviouslyFound;
                                                groupEnsembles[j].EnsembleSorted = groupEnsembles[j].PreviouslySorted;
                                        }
                                        return;
                                }
                                // Otherwise each cone votes for the measured point farthest from
                                // its transformed cone point, and the point with the most votes is
                                // dropped; with votes [2, 5, 2], point 2 is removed. Ties go to
                                // the index voted first.
                                retry = true;
                                List<int> worstIndices = new List<int>();
                                for (int k = 0; k < transforms.Count(); k++)
                                {
                                        int worstIndex = 0;
                                        double worstDistance = 0.0;
                                        PointCollection coneDefinition = coneDefinitions[k];
                                        for (int l = 0; l < measuredPoints.Count(); l++)
                                        {
                                                SMR.CV.Point3D predictedPoint = transforms[k].TransformPoint(coneDefinition[l]);
                                                double distance = Math.Sqrt(Math.Pow(predictedPoint.X - measuredPoints[l].X, 2.0) + Math.Pow(predictedPoint.Y - measuredPoints[l].Y, 2.0) + Math.Pow(predictedPoint.Z - measuredPoints[l].Z, 2.0));
                                                if (worstDistance < distance)
                                                {
                                                        worstDistance = distance;
                                                        worstIndex = l;
                                                }
                                        }
                                        worstIndices.Add(worstIndex);
                                }
                                int worstPointIndex = worstIndices.GroupBy((int i) => i).OrderByDescending((IGrouping<int, int> grp) => grp.Count()).Select((IGrouping<int, int> grp) => grp.Key)
                                        .First();
                                // The dropped point's ensemble and both its clusters are marked
                                // lost, and the point is removed from the measured points, the
                                // ensemble list and every cone definition so indices stay aligned.
                                ensList[worstPointIndex].EnsembleFound = false;
                                ensList[worstPointIndex].ClusterA.ClusterFound = false;
                                ensList[worstPointIndex].ClusterB.ClusterFound = false;
                                measuredPoints.RemoveAt(worstPointIndex);
                                ensList.RemoveAt(worstPointIndex);
                                coneDefinitions.ForEach(delegate (PointCollection x)
                                {
                                        x.RemoveAt(worstPointIndex);
                                });
                                // If more than four ensembles anywhere in the collection have a
                                // missing cluster, the group and every unfound ensemble are marked
                                // unsorted.
                                IEnumerable<Ensemble> lostEnsembles = EnsembleCollection.Where((Ensemble x) => !x.ClusterA.ClusterFound || !x.ClusterB.ClusterFound);
                                if (lostEnsembles.Count() > 4)
                                {
                                        EnsembleCollection.Where((Ensemble x) => !x.EnsembleFound).ForEach((Ensemble ens) => ens.EnsembleSorted = false);
                                        tg.IsSorted = false;
                                }
                                // Errors and transforms are cleared so that the next pass, and the
                                // results below, reflect only the final fit.
                                coneFitErrors.Clear();
                                transforms.Clear();
                        }
                        else
                        {
                                retry = false;
                        }
                }
                while (retry);
                List<double> coneErrors = new List<double>();
                PointCollection coneOrigins = new PointCollection();
                foreach (double error in coneFitErrors)
                {
                        coneErrors.Add(error);
                }
                foreach (System.Numerics.Matrix4x4 transform in transforms)
                {
                        coneOrigins.Add(new SMR.CV.Point3D(transform.Translation.X, transform.Translation.Y, transform.Translation.Z));
                }
                // Builds the definition points the cone origins are fitted to. Outside reference
                // setup, they are the definition coordinates shifted by DefinitionOffset.Y and,
                // when mirrored under the Offset convention, negated in X and Y: (10, 5, 0) with
                // an offset of 2 becomes (−10, −7, 0). During reference setup, the Coordinates
                // convention uses the reference coordinates unchanged, and any other convention
                // adds ReferenceOffset to the shifted or mirrored definition coordinates.
                PointCollection definitionPoints = new PointCollection();
                if (!MainViewModel.Current.CameraRefContainerViewModel.SetupReferenceTab.ContentVM.ReferenceInProgress)
                {
                        foreach (Point3D coordinate in trackerGroupDefinition.LinkedDefinitionCoords.Select((TrackerCoordinate dc) => dc.Coordinate))
                        {
                                Point3D point = new Point3D(coordinate.X, coordinate.Y, coordinate.Z);
                                point.Y += trackerGroupDefinition.DefinitionOffset.Y;
                                if (trackerGroupDefinition.MirrorDefinition && MainViewModel.Current.App.ReferenceAlignmentConvention == ReferenceAlignmentRadioButton.Offset)
                                {
                                        point.X = 0.0 - point.X;
                                        point.Y = 0.0 - point.Y;
                                }
                                definitionPoints.Add(new SMR.CV.Point3D(point.X, point.Y, point.Z));
                        }
                }
                else if (MainViewModel.Current.App.ReferenceAlignmentConvention == ReferenceAlignmentRadioButton.Coordinates)
                {
                        foreach (Point3D coordinate in trackerGroupDefinition.LinkedReferenceCoords.Select((TrackerCoordinate rc) => rc.Coordinate))
                        {
                                definitionPoints.Add(new SMR.CV.Point3D(coordinate.X, coordinate.Y, coordinate.Z));
                        }
                }
                else
                {
                        foreach (Point3D coordinate in trackerGroupDefinition.LinkedDefinitionCoords.Select((TrackerCoordinate dc) => dc.Coordinate))
                        {
                                Point3D point;
                                point = ((!trackerGroupDefinition.MirrorDefinition) ? new Point3D(coordinate.X, coordinate.Y + trackerGroupDefinition.DefinitionOffset.Y, coordinate.Z) : new Point3D(0.0 - coordinate.X, 0.0 - coordinate.Y - trackerGroupDefinition.DefinitionOffset.Y, coordinate.Z));
                                point.X += trackerGroupDefinition.ReferenceOffset.X;
                                point.Y += trackerGroupDefinition.ReferenceOffset.Y;
                                point.Z += trackerGroupDefinition.ReferenceOffset.Z;
                                definitionPoints.Add(new SMR.CV.Point3D(point.X, point.Y, point.Z));
                        }
                }
                double groupFitError;
                System.Numerics.Matrix4x4 groupTransform = default(System.Numerics.Matrix4x4);
                groupTransform = groupTransform.FindTransformation(coneOrigins, definitionPoints, out groupFitError);
                tg.CurrentTransformation = groupTransform;
                tg.TransformationError = groupFitError;
                // WheelConeError is the mean of the cone fit errors from the last pass.
                tg.WheelConeError = coneErrors.Average();
        }

        /// <summary>
        /// Appends one sample per result for this frame, with each group paired through a group
        /// join to its first definition, or null. Cloud groups keep one result per tracker, rebuilt
        /// when missing or too short. These are named after the trackers, with the group name
        /// first, and overridden by the definition's TrackedObjectNames by index. Other groups keep
        /// one result, named from the first tracked object name or the group name.
        /// </summary>
        private void AddToMeasurements(List<TrackerGroup> trackerGroups)
        {
                var groupDefinitionPairs = from trackerGroup in trackerGroups
                             join definition in App.ActiveSession.TGDefinitions on trackerGroup.Id equals definition.TrackerGroupId into definitions
                             select (trackerGroup, definitions.FirstOrDefault());
                // Shared by every ApplyTransform call in this frame; it only shrinks, down to the
                // smallest gap seen between samples.
                double samplePeriod = 999999999999.0;
                foreach (var pair in groupDefinitionPairs)
                {
                        TrackerGroup trackerGroup = pair.Item1;
                        TrackerGroupDefinition trackerGroupDefinition = pair.Item2;
                        if (trackerGroup.Type == TrackerGroupType.Cloud)
                        {
                                // Trackers follow ListOfTrackerID order, so index 0 is the center
                                // tracker and lines up with names[0] and Results[0].
                                Tracker[] trackers = (from id in trackerGroup.ListOfTrackerID
                                                      join tracker in TrackerCollection on id equals tracker.Id
                                                      select tracker).ToArray();
                                if (trackerGroup.Results == null || trackerGroup.Results.Count < trackerGroup.ListOfTrackerID.Count)
                                {
                                        // names[0] is replaced by the group name, so the center
                                        // tracker's result is named after the group unless
                                        // TrackedObjectNames has an entry for index 0.
                                        string[] names = Array.ConvertAll(trackers, (Tracker tracker) => tracker.Name);
                                        names[0] = trackerGroup.Name;
                                        if (trackerGroupDefinition != null)
                                        {
                                                for (int i = 0; i < names.Length; i++)
                                                {
                                                        if (trackerGroupDefinition.TrackedObjectNames.TryGetValue(i, out var objectName))
                                                        {
                                                                names[i] = objectName;
                                                        }
                                                }
                                        }
                                        trackerGroup.Results = names.Select((string name) => new TrackerGroupResult(name)
                                        {
                                                TrackerGroupId = trackerGroup.Id
                                        }).ToList();
                                }
                                for (int trackerIndex = 0; trackerIndex < trackers.Length; trackerIndex++)
                                {
                                        // Single-nominal trackers are recorded without rotation. A
                                        // tracker counts as found only if its group is found and
                                        // one of its ensembles is found on some camera pair.
                                        bool hasNoRotation = trackers[trackerIndex].Uses1Nom;
                                        bool foundGroup = trackerGroup.TrackerGroupFound && EnsembleCollection.Exists((Ensemble x) => x.LinkedTrackerId == trackers[trackerIndex].Id && x.EnsembleFound);
                                        ApplyTransform(foundGroup, trackers[trackerIndex].CurrentTransformation, trackerGroup.Results[trackerIndex], hasNoRotation, ref samplePeriod);
                                }
                        }
                        else
                        {
                                if (trackerGroup.Results == null || trackerGroup.Results.Count <= 0)
                                {
                                        string resultName = ((trackerGroupDefinition == null) ? null : trackerGroupDefinition.TrackedObjectNames.Values.FirstOrDefault()) ?? trackerGroup.Name;
                                        trackerGroup.Results = new List<TrackerGroupResult>
                                        {
                                                new TrackerGroupResult(resultName)
                                                {
                                                        TrackerGroupId = trackerGroup.Id
                                                }
                                        };
                                }
                                // Non-cloud groups record FinalTransformation, the referenced
                                // pose.
                                ApplyTransform(trackerGroup.TrackerGroupFound, trackerGroup.FinalTransformation, trackerGroup.Results[0], false, ref samplePeriod);
                        }
                }
        }

        /// <summary>
        /// Saves both camera images of each camera pair as PNG files, plus a processed-status XML
        /// file, while auto-save is on and recording is running, but not during import. The frame
        /// number is half the number of files already in the image folder, since each frame adds
        /// two images: six files give frame 3 and the names 3_CameraA.png and 3_CameraB.png. The
        /// XML name holds the frame number padded to four digits, the location name and whether
        /// every ensemble on the pair was found, for example 0003_Loc_True.xml.
        /// </summary>
        public void SaveImages()
        {
                foreach (CameraPair linkedCamera in CameraPairCollection)
                {
                        if (!MainViewModel.Current.App.SaveImagesAuto || !MainViewModel.Current.AppManager.AppIsRecording || MainViewModel.Current.AppManager.AppIsImporting)
                        {
                                continue;
                        }
                        string imageDir;
                        // First throws when no location definition of the active session uses this
                        // camera pair.
                        string locationName = App.ActiveSession.LocDefinitions.First((LocationDefinition ld) => ld.CameraPairId == linkedCamera.Id).LocationName.ToString();
                        imageDir = Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name, App.MEASUREMENT_IMAGES_FOLDER_NAME, MainViewModel.Current.DriveViewContainerViewModel.DriveTab.ContentVM.SelectedMeasurement.ProcMeasTemplate.GetCombinedName("_"), locationName);
                        if (!Directory.Exists(imageDir))
                        {
                                Directory.CreateDirectory(imageDir);
                        }
                        int frameIndex = Directory.GetFiles(imageDir).Length / 2;
                        ICameraSettings cameraASettings = App.HardwareInterface.Cameras.First((ICameraSettings cA) => cA.SerialNumber == linkedCamera.CameraASerialNumber);
                        ICameraSettings cameraBSettings = App.HardwareInterface.Cameras.First((ICameraSettings cB) => cB.SerialNumber == linkedCamera.CameraBSerialNumber);
                        WriteableBitmap imageA = ImageUtiliies.PtrToWriteableBitmap(ImageUtiliies.GetCameraBufferPtr(cameraASettings, App.HardwareInterface), cameraASettings.Roi, cameraASettings.ROIOffset);
                        WriteableBitmap imageB = ImageUtiliies.PtrToWriteableBitmap(ImageUtiliies.GetCameraBufferPtr(cameraBSettings, App.HardwareInterface), cameraBSettings.Roi, cameraBSettings.ROIOffset);
                        using (FileStream streamA = new FileStream(Path.Combine(imageDir, frameIndex + "_CameraA.png"), FileMode.Create))
                        {
                                PngBitmapEncoder encoderA = new PngBitmapEncoder();
                                encoderA.Frames.Add(BitmapFrame.Create(imageA));
                                encoderA.Save(streamA);
                        }
                        using (FileStream streamB = new FileStream(Path.Combine(imageDir, frameIndex + "_CameraB.png"), FileMode.Create))
                        {
                                PngBitmapEncoder encoderB = new PngBitmapEncoder();
                                encoderB.Frames.Add(BitmapFrame.Create(imageB));
                                encoderB.Save(streamB);
                        }
                        string xmlDir = Path.Combine(App.APP_FULL_PATH, "MeasuredXMLs", App.ActiveSession.Name, MainViewModel.Current.DriveViewContainerViewModel.DriveTab.ContentVM.SelectedMeasurement.ProcMeasTemplate.GetCombinedName("_"));
                        if (!Directory.Exists(xmlDir))
                        {
                                Directory.CreateDirectory(xmlDir);
                        }
                        LocationDefinition locationDefinition = App.ActiveSession.LocDefinitions.First((LocationDefinition ld) => ld.CameraPairId == linkedCamera.Id);
                        bool saveToCheck = EnsembleCollection.Where((Ensemble ens) => ens.LinkedCameraId == linkedCamera.Id).All((Ensemble ens) => ens.EnsembleFound);
                        locationDefinition.SaveProcessedStatus(xmlDir, frameIndex.ToString().PadLeft(4, '0') + "_" + locationName + "_" + saveToCheck + ".xml", linkedCamera);
                }
        }

        /// <summary>
        /// Saves one image pair per camera pair while SaveImagesCnt is positive, SaveImagesDir is
        /// set and every tracker group is found, then counts SaveImagesCnt down once per call. The
        /// frame number is recounted from the PNG files before each camera pair, so two pairs in
        /// one call get successive numbers, for example 2 and 3 when the folder starts with four
        /// images.
        /// </summary>
        public void SaveImagesImproved()
        {
                if (SaveImagesCnt <= 0 || SaveImagesDir == null || TrackerGroupCollection.Any((TrackerGroup tg) => !tg.TrackerGroupFound))
                {
                        return;
                }
                if (!Directory.Exists(SaveImagesDir))
                {
                        Directory.CreateDirectory(SaveImagesDir);
                }
                foreach (CameraPair cameraPair in CameraPairCollection)
                {
                        int frameIndex = Directory.GetFiles(SaveImagesDir, "*.png").Length / 2;
                        ICameraSettings cameraASettings = App.HardwareInterface.Cameras.First((ICameraSettings cA) => cA.SerialNumber == cameraPair.CameraASerialNumber);
                        ICameraSettings cameraBSettings = App.HardwareInterface.Cameras.First((ICameraSettings cB) => cB.SerialNumber == cameraPair.CameraBSerialNumber);
                        WriteableBitmap imageA = ImageUtiliies.PtrToWriteableBitmap(ImageUtiliies.GetCameraBufferPtr(cameraASettings, App.HardwareInterface), cameraASettings.Roi, cameraASettings.ROIOffset);
                        WriteableBitmap imageB = ImageUtiliies.PtrToWriteableBitmap(ImageUtiliies.GetCameraBufferPtr(cameraBSettings, App.HardwareInterface), cameraBSettings.Roi, cameraBSettings.ROIOffset);
                        using (FileStream streamA = new FileStream(Path.Combine(SaveImagesDir, frameIndex + "_CameraA.png"), FileMode.Create))
                        {
                                PngBitmapEncoder encoderA = new PngBitmapEncoder();
                                encoderA.Frames.Add(BitmapFrame.Create(imageA));
                                encoderA.Save(streamA);
                        }
                        using (FileStream streamB = new FileStream(Path.Combine(SaveImagesDir, frameIndex + "_CameraB.png"), FileMode.Create))
                        {
                                PngBitmapEncoder encoderB = new PngBitmapEncoder();
                                encoderB.Frames.Add(BitmapFrame.Create(imageB));
                                encoderB.Save(streamB);
                        }
                }
                SaveImagesCnt--;
        }

        /// <summary>
        /// Saves the current images of one camera pair into dir, creating the folder if needed. The
        /// frame number is half the count of PNG files already there.
        /// </summary>
        public void SaveCurrentImage(CameraPair cameraPair, string dir)
        {
                if (!Directory.Exists(dir))
                {
                        Directory.CreateDirectory(dir);
                }
                int frameIndex = Directory.GetFiles(dir, "*.png").Length / 2;
                ICameraSettings cameraASettings = App.HardwareInterface.Cameras.First((ICameraSettings cA) => cA.SerialNumber == cameraPair.CameraASerialNumber);
                ICameraSettings cameraBSettings = App.HardwareInterface.Cameras.First((ICameraSettings cB) => cB.SerialNumber == cameraPair.CameraBSerialNumber);
                WriteableBitmap imageA = ImageUtiliies.PtrToWriteableBitmap(ImageUtiliies.GetCameraBufferPtr(cameraASettings, App.HardwareInterface), cameraASettings.Roi, cameraASettings.ROIOffset);
                WriteableBitmap imageB = ImageUtiliies.PtrToWriteableBitmap(ImageUtiliies.GetCameraBufferPtr(cameraBSettings, App.HardwareInterface), cameraBSettings.Roi, cameraBSettings.ROIOffset);
                using (FileStream streamA = new FileStream(Path.Combine(dir, frameIndex + "_CameraA.png"), FileMode.Create))
                {
                        PngBitmapEncoder encoderA = new PngBitmapEncoder();
                        encoderA.Frames.Add(BitmapFrame.Create(imageA));
                        encoderA.Save(streamA);
                }
                using (FileStream streamB = new FileStream(Path.Combine(dir, frameIndex + "_CameraB.png"), FileMode.Create))
                {
                        PngBitmapEncoder encoderB = new PngBitmapEncoder();
                        encoderB.Frames.Add(BitmapFrame.Create(imageB));
                        encoderB.Save(streamB);
                }
        }

        /// <summary>
        /// Appends one line to a CSV file in a PredictiveROI folder on the desktop, writing the
        /// header line first when the file is new. The static writer lock, taken with a 500 ms
        /// timeout, serializes writers across instances.
        /// </summary>
        private void LogPredictiveOldA(string predictive)
        {
                string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "PredictiveROI", "PredictiveOldAROIFile.csv");
                try
                {
                        oldLocker.AcquireWriterLock(500);
                        if (!File.Exists(logFilePath))
                        {
                                File.Create(logFilePath).Dispose();
                                File.AppendAllText(logFilePath, "Ensemble,Cluster,X,Y,W,H");
                                File.AppendAllText(logFilePath, Environment.NewLine);
                        }
                        File.AppendAllText(logFilePath, predictive);
                        File.AppendAllText(logFilePath, Environment.NewLine);
                }
                finally
                {
                        oldLocker.ReleaseWriterLock();
                }
        }

        /// <summary>
        /// Same as LogPredictiveOldA, but writes PredictiveNewAROIFile.csv under newLocker.
        /// </summary>
        private void LogPredictiveNewA(string predictive)
        {
                string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "PredictiveROI", "PredictiveNewAROIFile.csv");
                try
                {
                        newLocker.AcquireWriterLock(500);
                        if (!File.Exists(logFilePath))
                        {
                                File.Create(logFilePath).Dispose();
                                File.AppendAllText(logFilePath, "Ensemble,Cluster,X,Y,W,H");
                                File.AppendAllText(logFilePath, Environment.NewLine);
                        }
                        File.AppendAllText(logFilePath, predictive);
                        File.AppendAllText(logFilePath, Environment.NewLine);
                }
                finally
                {
                        newLocker.ReleaseWriterLock();
                }
        }

        /// <summary>
        /// Reports whether the file can be opened for reading with no sharing. Any IOException
        /// counts as locked, and since FileNotFoundException derives from IOException, a missing
        /// file also returns true. Other exceptions propagate.
        /// </summary>
        protected virtual bool IsFileLocked(FileInfo file)
        {
                try
                {
                        using FileStream fileStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                        fileStream.Close();
                }
                catch (IOException)
                {
                        return true;
                }
                return false;
        }

        /// <summary>
        /// Only sets the flag; DelegateTasks clears it after a successful cloud sort.
        /// </summary>
        private static void TrackTrackerIfLost(Cluster cluster)
        {
                if (!cluster.ClusterFound)
                {
                        cluster.CloudTrackerWasLost = true;
                }
        }

        /// <summary>
        /// Sortable means found and confirmed, in mode 0, on both cameras.
        /// </summary>
        private static bool IsCloudSortable(Ensemble ensemble)
        {
                return ensemble.ClusterA.ClusterFound && ensemble.ClusterB.ClusterFound && ensemble.ClusterA.ProcessorSettings.ThresholdSearchMode == CLUSTER_CONFIRMED_INDEX && ensemble.ClusterB.ProcessorSettings.ThresholdSearchMode == CLUSTER_CONFIRMED_INDEX;
        }

        /// <summary>
        /// True when any translation component is NaN; the float components widen to double for the
        /// check.
        /// </summary>
        private static bool IsInvalidCurrentPosition(Ensemble ensemble)
        {
                return double.IsNaN(ensemble.CurrentPosition.Translation.X) || double.IsNaN(ensemble.CurrentPosition.Translation.Y) || double.IsNaN(ensemble.CurrentPosition.Translation.Z);
        }

        /// <summary>
        /// True when thisROI lies within otherROI on all four sides and neither starts at x 0 or at
        /// ROI's left edge, the same rule DelegateTasks applies inline.
        /// </summary>
        private static bool OtherROIIsBigger(Rectangle thisROI, Rectangle otherROI, Rectangle ROI)
        {
                if (thisROI.Left >= otherROI.Left && thisROI.Right <= otherROI.Right && thisROI.Top >= otherROI.Top && thisROI.Bottom <= otherROI.Bottom && thisROI.X != ROI.X && otherROI.X != ROI.X && otherROI.X != 0 && thisROI.X != 0)
                {
                        return true;
                }
                return false;
        }

        /// <summary>
        /// Compares only the top-left corners and ignores sizes, so regions (10, 10, 5, 5) and (11,
        /// 9, 50, 50) count as the same with tolerance 1.
        /// </summary>
        private static bool AreTheSameROI(Rectangle rect1, Rectangle rect2, int tolerance)
        {
                int dx = Math.Abs(rect1.X - rect2.X);
                int dy = Math.Abs(rect1.Y - rect2.Y);
                return dx <= tolerance && dy <= tolerance;
        }

        /// <summary>
        /// Scales the exposure by the factor raised to the direction, then adds quadratic terms
        /// scaled by the other two factors. With those at 0, as CalculateAndSetExposure passes
        /// them, 1000 with factor 1.5 becomes 1500 for +1 and about 667 for −1. The ref parameters
        /// are not modified here.
        /// </summary>
        private static double AdjustExposure(double currentExposure, int direction, ref double exposureTimeFactor, ref double exposureSymmetricLimitFactor, ref double exposureUpperLimitFactor, ref double exposureLimitCenter)
        {
                Debug.Assert(direction >= -1 && direction <= 1, "This will scale the exposure factors. You probably didn't intend this.");
                return Math.Pow(exposureTimeFactor, direction) * currentExposure + Math.Pow(currentExposure, 2.0) * exposureUpperLimitFactor * (double)direction + Math.Pow(currentExposure - exposureLimitCenter, 2.0) * exposureSymmetricLimitFactor * (double)direction;
        }

        /// <summary>
        /// Mean of the cluster's corner locations; an empty list divides zero by zero and gives
        /// NaN.
        /// </summary>
        private static Point2D GetClusterCornerCentroid(Cluster centerCluster)
        {
                double x = centerCluster.CornerLocations.Sum((Point2D pt) => pt.X) / centerCluster.CornerLocations.Count;
                double y = centerCluster.CornerLocations.Sum((Point2D pt) => pt.Y) / centerCluster.CornerLocations.Count;
                return new Point2D(x, y);
        }

        private static double DistanceBetweenPoints(Point2D fromPoint, Point2D toPoint)
        {
                return Math.Sqrt(Math.Pow(toPoint.X - fromPoint.X, 2.0) + Math.Pow(toPoint.Y - fromPoint.Y, 2.0));
        }

        /// <summary>
        /// Angle between the two points as seen from the origin, folded into 0 to π, times the
        /// radius. Points at 170 and −170 degrees are 20 degrees apart, not 340.
        /// </summary>
        private static double GetArcLength(Point2D lhsPoint, Point2D rhsPoint, double radius)
        {
                double lhsAngle = Math.Atan2(lhsPoint.Y, lhsPoint.X);
                double rhsAngle = Math.Atan2(rhsPoint.Y, rhsPoint.X);
                double delta = Math.Abs(rhsAngle - lhsAngle);
                if (delta > Math.PI)
                {
                        delta = Math.PI * 2.0 - delta;
                }
                return delta * radius;
        }

        /// <summary>
        /// Ascending by the angle value.
        /// </summary>
        private static int ComparePositions(KeyValuePair<Ensemble, double> pair1, KeyValuePair<Ensemble, double> pair2)
        {
                return Comparer<double>.Default.Compare(pair1.Value, pair2.Value);
        }

        /// <summary>
        /// Mean of the cluster's target locations, used as its center when clusters are projected
        /// for cloud sorting.
        /// </summary>
        private static Point2D GetClusterCentroid(Cluster cluster)
        {
                double x = cluster.TargetLocations.Sum((Point2D pt) => pt.X) / cluster.TargetLocations.Count;
                double y = cluster.TargetLocations.Sum((Point2D pt) => pt.Y) / cluster.TargetLocations.Count;
                return new Point2D(x, y);
        }

        /// <summary>
        /// Appends one sample to a result. A found sample carries the transform, its translation
        /// and its intrinsic Euler angles; for trackers without rotation it has NaN rotation and
        /// keeps only the translation row. A found sample also lowers samplePeriod to the smallest
        /// tick gap since the result's previous sample. A missed frame appends an all-NaN sample
        /// and, unless samplePeriod is exactly 0, counts a miss and moves LastSampleTime.
        /// </summary>
        private static void ApplyTransform(bool isFound, System.Numerics.Matrix4x4 transform, TrackerGroupResult to, bool hasNoRotation, ref double samplePeriod)
        {
                if (isFound)
                {
                        Sample sample = new Sample(transform)
                        {
                                Position = transform,
                                ThreeDPosition = new SMR.CV.Point3D(transform.Translation.X, transform.Translation.Y, transform.Translation.Z)
                        };
                        Orientation orientation;
                        if (hasNoRotation)
                        {
                                orientation = new Orientation(new SMR.CV.Point3D(double.NaN, double.NaN, double.NaN));
                                sample.Position = new System.Numerics.Matrix4x4(float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, transform.M41, transform.M42, transform.M43, float.NaN);
                        }
                        else
                        {
                                orientation = new Orientation(transform.GetEulerAngles(AngleConvention.Intrinsic));
                        }
                        sample.ThreeDAngle = orientation;
                        sample.Time = HiResDateTime.UtcNow;
                        to.Results.Add(sample);
                        to.SampleCount++;
                        // Ticks are 100-nanosecond units, held here as double.
                        double ticks = HiResDateTime.UtcNow.Ticks;
                        double elapsed = ticks - to.LastSampleTime;
                        if (samplePeriod > elapsed)
                        {
                                samplePeriod = elapsed;
                        }
                        to.LastSampleTime = ticks;
                        return;
                }
                double missTicks = HiResDateTime.UtcNow.Ticks;
                if (!(samplePeriod == 0.0))
                {
                        to.MissedSampleCount++;
                        to.LastSampleTime = missTicks;
                }
                Sample missedSample = new Sample(default(System.Numerics.Matrix4x4))
                {
                        Position = new System.Numerics.Matrix4x4(float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN),
                        ThreeDPosition = new SMR.CV.Point3D(double.NaN, double.NaN, double.NaN),
                        ThreeDAngle = new Orientation(double.NaN, double.NaN, double.NaN)
                };
                to.Results.Add(missedSample);
        }

        /// <summary>
        /// One possible pairing of an A cluster with a B cluster in the projected frame.
        /// </summary>
        private class MatchCandidate
        {
                public readonly Cluster A;
                public readonly Cluster B;
                public readonly double Dist;
                public readonly double Error;
                /// <summary>
                /// Lower is better. Adding 1 to each factor keeps a zero error or distance from
                /// zeroing the product, so error 0 and distance 5 score 6.
                /// </summary>
                public double Score => (Error + 1.0) * (Dist + 1.0);
                /// <summary>
                /// Relative error; a Dist of 0 gives infinity, or NaN when Error is also 0.
                /// </summary>
                public double Quality => Error / Dist;

                public MatchCandidate(Cluster a, Cluster b, double dist, double error)
                {
                        A = a ?? throw new ArgumentNullException("a");
                        B = b ?? throw new ArgumentNullException("b");
                        Dist = dist;
                        Error = error;
                }

                public override string ToString()
                {
                        return "Score: " + Score.ToString("F3") + "; Quality: " + Quality.ToString("F3") + "; Dist: " + Dist.ToString("F3") + "; Error: " + Error.ToString("F3") + ";";
                }
        }

        /// <summary>
        /// A cloud group's candidate list, which SortPointTrackers keeps sorted with the best
        /// candidate last. Best and Range are used by ToString.
        /// </summary>
        private class CloudMatchScorecard
        {
                public readonly TrackerGroup Cloud;
                public readonly List<MatchCandidate> Candidates;
                /// <summary>
                /// Lowest score; Min throws on an empty list.
                /// </summary>
                public double Best => Candidates.Select((MatchCandidate c) => c.Score).Min();
                public double Range
                {
                        get
                        {
                                IEnumerable<double> scores = Candidates.Select((MatchCandidate c) => c.Score);
                                return (scores != null) ? (scores.Max() - scores.Min()) : 0.0;
                        }
                }

                public CloudMatchScorecard(TrackerGroup cloud, List<MatchCandidate> candidates)
                {
                        Cloud = cloud ?? throw new ArgumentNullException("cloud");
                        Candidates = candidates ?? throw new ArgumentNullException("candidates");
                }

                public override string ToString()
                {
                        return "Cloud: " + Cloud.Name + "; Best: " + Best.ToString("F3") + "; Range: " + Range.ToString("F3");
                }
        }
}
