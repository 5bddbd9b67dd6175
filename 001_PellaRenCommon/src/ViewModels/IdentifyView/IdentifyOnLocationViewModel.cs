/*
 * Shows the live frames of two paired cameras with an overlay that outlines and labels the tracked
 * objects seen by each camera. It also keeps a list of the tracked objects linked to the active
 * acquisition's trackers and lets the user pause the frames or pick one object to highlight. The
 * caller first calls UpdateCameraFrameBuffers to take a snapshot of each camera's buffer, then
 * calls RenderFrameAndOverlay to copy the pixels, work out the search regions and redraw the
 * overlays. RefreshTrackedObjects rebuilds the list, and RefreshCommonTrackedObjectNames then
 * marks the shared list's entries that this pair now claims. Names are stored as retrieval
 * delegates, so labels and the highlight follow any later renaming.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.Models.Utilites;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PellaRen.Common.ViewModels.IdentifyView
{
    public class IdentifyOnLocationViewModel : BindableBase
    {
        #region Fields

        private readonly ICameraSettings cameraA;
        private readonly ICameraSettings cameraB;

        private readonly CameraPair cameraPair;

        private readonly ObservableCollection<TrackedObjectViewModel> trackedObjects;

        /// <summary>
        /// One entry per ensemble of the camera pair, built by the last unpaused render.
        /// RenderOverlay reuses these entries while frames are paused.
        /// </summary>
        private ROIState[] roiStates;

        /// <summary>
        /// Holds the delegate whose current result is the highlighted name, not the name itself, so
        /// the highlight follows a rename. Null means nothing is highlighted.
        /// </summary>
        private Func<string> getNameToHighlight;

        /// <summary>
        /// Snapshots set by UpdateCameraFrameBuffers. Until it runs they stay default, with a zero
        /// pointer, and RenderFrame then sets the bitmaps to null.
        /// </summary>
        private FrameParams frameA;
        private FrameParams frameB;

        private WriteableBitmap _cameraFrameA;
        private WriteableBitmap _cameraFrameB;
        private WriteableBitmap _frameOverlayA;
        private WriteableBitmap _frameOverlayB;
        private bool _areFramesPaused;

        private TrackedObjectViewModel _selectedTrackedObject;
        private CommonTrackedObjectsViewModel _commonTrackedObjectsVM;

        #endregion

        #region Properties

        public WriteableBitmap CameraFrameA { get => _cameraFrameA; private set => SetValue(ref _cameraFrameA, value); }
        public WriteableBitmap CameraFrameB { get => _cameraFrameB; private set => SetValue(ref _cameraFrameB, value); }
        public WriteableBitmap FrameOverlayA { get => _frameOverlayA; private set => SetValue(ref _frameOverlayA, value); }
        public WriteableBitmap FrameOverlayB { get => _frameOverlayB; private set => SetValue(ref _frameOverlayB, value); }

        public bool AreFramesPaused { get => _areFramesPaused; private set => SetValue(ref _areFramesPaused, value); }

        public ICommand PauseFramesCommand { get; }

        public ReadOnlyObservableCollection<TrackedObjectViewModel> TrackedObjects { get; }

        public TrackedObjectViewModel SelectedTrackedObject { get => _selectedTrackedObject; set => SetValue(ref _selectedTrackedObject, value); }

        public ICommand HighlightTrackedObjectCommand { get; }

        public CommonTrackedObjectsViewModel CommonTrackedObjectsVM { get => _commonTrackedObjectsVM; set => SetValue(ref _commonTrackedObjectsVM, value); }

        #endregion

        public IdentifyOnLocationViewModel(CameraPair cameraPair, CommonTrackedObjectsViewModel commonTrackedObjects)
        {
            this.cameraPair = cameraPair ?? throw new ArgumentNullException(nameof(cameraPair));

            // Single throws unless exactly one connected camera has each serial number.
            cameraA = App.HardwareInterface.Cameras.Single(camera => camera.SerialNumber == cameraPair.CameraASerialNumber);
            cameraB = App.HardwareInterface.Cameras.Single(camera => camera.SerialNumber == cameraPair.CameraBSerialNumber);

            roiStates = Array.Empty<ROIState>();

            trackedObjects = new ObservableCollection<TrackedObjectViewModel>();
            TrackedObjects = new ReadOnlyObservableCollection<TrackedObjectViewModel>(trackedObjects);
            CommonTrackedObjectsVM = commonTrackedObjects;

            // Can execute only when the requested state differs from the current one, so pausing
            // twice in a row is disabled.
            PauseFramesCommand = new RelayCommand<bool>(shouldPause => { AreFramesPaused = shouldPause; }, shouldPause => shouldPause != AreFramesPaused, true);

            HighlightTrackedObjectCommand = new RelayCommand(() =>
            {
                var nameToHighlight = SelectedTrackedObject?.Name;
                // Calls every retrieval delegate and keeps the first one whose current result
                // equals the selected name. If none matches, FirstOrDefault returns null and this
                // clears the highlight.
                getNameToHighlight =
                TrackedObjectName.EnumerateRetrievalDelegates()
                    .Select(RetrievalDelegate => new { RetrievalDelegate, TrackedObjectName = RetrievalDelegate() })
                    .Where(a => a.TrackedObjectName == nameToHighlight)
                    .Select(a => a.RetrievalDelegate)
                    .FirstOrDefault();
            },
            () =>
            {
                // With nothing selected the command stays enabled, which lets it clear the
                // highlight. Otherwise the selection must still be in the current list.
                if (SelectedTrackedObject is not { } a)
                {
                    return true;
                }
                return TrackedObjects.Contains(a);
            }, true);

            // RefreshCommonTrackedObjectNames compares against TrackedObjects, so this list must
            // be rebuilt first.
            RefreshTrackedObjects();

            RefreshCommonTrackedObjectNames();
        }

        public void RefreshTrackedObjects()
        {
            trackedObjects.Clear();

            var selectedTrackerGroups = App.ActiveSession?.ActiveAcquisition.TrackerGroupCollection ?? Enumerable.Empty<TrackerGroup>();

            // Joins each tracker id of the selected groups with the ensembles of this pair whose
            // LinkedTrackerId matches, then flattens the names of those ensembles. Distinct keeps
            // a name once even when several trackers or ensembles yield it.
            var selectedTrackedObjectNamesByTrackerId =
                (from a in selectedTrackerGroups.SelectMany(TrackerGroup => TrackerGroup.ListOfTrackerID, (TrackerGroup, TrackerId) => (TrackerGroup, TrackerId))
                 join Selected in
                     TrackedObjectName.LookupByEnsemble(cameraPair)
                     .Select(Grouping => (Grouping, Ensemble: Grouping.Key))
                     .Select(a => (a, TrackedObjectNames: a.Grouping.AsEnumerable()))
                     .Select(Selected => (Selected.a.Ensemble.LinkedTrackerId, Selected.TrackedObjectNames))
                 on a.TrackerId equals Selected.LinkedTrackerId
                 from TrackedObjectName in Selected.TrackedObjectNames
                 select TrackedObjectName
                 ).Distinct();

            foreach (var trackedObjectName in selectedTrackedObjectNamesByTrackerId)
            {
                trackedObjects.Add(new TrackedObjectViewModel(trackedObjectName));
            }

            // Drops the highlight if its name is no longer in the list. With no highlight the
            // delegate is null, so the name is null, no entry matches, and the field just stays
            // null.
            var nameToHighlight = getNameToHighlight?.Invoke();
            if (!trackedObjects.Any(trackedObject => trackedObject.Name == nameToHighlight))
            {
                getNameToHighlight = null;
            }
        }
        public void RefreshCommonTrackedObjectNames()
        {
            foreach (var commonTrackedObject in CommonTrackedObjectsVM.TrackedObjects)
            {
                // An entry counts as claimed while any tracked object of this pair has the same
                // name. Entries that no longer match are set back to false.
                commonTrackedObject.IsClaimed = TrackedObjects.Any(trackedObject => trackedObject.Name == commonTrackedObject.Name);
            }
        }
        public void UpdateCameraFrameBuffers()
        {
            frameA = new FrameParams(App.HardwareInterface.GetCameraBufferPtr(cameraA), cameraA.Roi, cameraA.ROIOffset);
            frameB = new FrameParams(App.HardwareInterface.GetCameraBufferPtr(cameraB), cameraB.Roi, cameraB.ROIOffset);
        }

        public void RenderFrameAndOverlay()
        {
            // Works on local copies and writes them all back in the finally block. The properties
            // then change only once per call, and a failed render still publishes whatever was
            // produced.
            var roiStates = this.roiStates;

            var cameraFrameA = CameraFrameA;
            var cameraFrameB = CameraFrameB;
            var frameOverlayA = FrameOverlayA;
            var frameOverlayB = FrameOverlayB;
            try
            {
                // When paused, the frame pixels and search regions are not refreshed, but the
                // overlay is still redrawn from the previous roiStates so a highlight change shows
                // up.
                if (!AreFramesPaused)
                {
                    var trackedObjectNameRetrievalDelegateLookup = TrackedObjectName.LookupRetrievalDelegatesByEnsemble(cameraPair);
                    try
                    {
                        RenderFrame(ref cameraFrameA, ref frameOverlayA, in frameA);
                        RenderFrame(ref cameraFrameB, ref frameOverlayB, in frameB);

                        var roisA = CalculateROIs(frameOverlayA, cameraA.MaxImageSize, ensemble => ensemble.ClusterA, trackedObjectNameRetrievalDelegateLookup);
                        var roisB = CalculateROIs(frameOverlayB, cameraB.MaxImageSize, ensemble => ensemble.ClusterB, trackedObjectNameRetrievalDelegateLookup);

                        // Pairs each ensemble's name delegates with its ROI for camera A and
                        // camera B by position. This relies on the same lookup giving its
                        // groupings in the same order each time it is enumerated. If either
                        // overlay is null its ROI sequence is empty, and Zip then yields no states
                        // at all.
                        roiStates =
                        Enumerable.Zip(
                            Enumerable.Select(trackedObjectNameRetrievalDelegateLookup, grouping => grouping.ToArray()), roisA,
                            (nameFuncs, clampedROIA) => (nameFuncs, clampedROIA)).Zip(
                                roisB,
                                ((Func<string>[] nameFuncs, Rectangle clampedROIA) zipped, Rectangle clampedROIB) => new ROIState(zipped.clampedROIA, clampedROIB, zipped.nameFuncs))
                        .ToArray();
                    }
                    catch
                    {
                        // Clears the regions so the finally block does not publish regions from an
                        // earlier frame, then rethrows to the caller.
                        roiStates = Array.Empty<ROIState>();
                        throw;
                    }
                }

                RenderOverlay(frameOverlayA, cameraA.MaxImageSize, state => state.ClampedROIA, roiStates);
                RenderOverlay(frameOverlayB, cameraB.MaxImageSize, state => state.ClampedROIB, roiStates);

            }
            finally
            {
                FrameOverlayB = frameOverlayB;
                FrameOverlayA = frameOverlayA;
                CameraFrameB = cameraFrameB;
                CameraFrameA = cameraFrameA;
                this.roiStates = roiStates;
            }
        }
        internal static int CalculateROIBorderThickness(WriteableBitmap overlayBitmap, Rectangle defaultROI)
        {
            // defaultROI is the camera's full image size, so the scale compares the overlay to
            // full resolution. For an overlay of 1024x768 against 2048x1536, the scale is 0.5,
            // giving a border of 4px.
            var scale = Math.Max(overlayBitmap.PixelWidth / (double)defaultROI.Width, overlayBitmap.PixelHeight / (double)defaultROI.Height);
            // Border should be at least 1px or ratio of frame size at the default resolution.
            // In other words, it should be as if we are drawing the border according to the dimensions of the image at the default camera resolution.
            return Math.Max(1, (int)(8 * scale));
        }
        private static void RenderFrame(ref WriteableBitmap frameBitmap, ref WriteableBitmap overlayBitmap, in FrameParams frame)
        {
            // With no buffer or an empty ROI both bitmaps become null, and the later steps treat
            // that as "nothing to draw".
            if (frame.BufferPtr == IntPtr.Zero || frame.ROI.Width <= 0 || frame.ROI.Height <= 0)
            {
                frameBitmap = null;
                overlayBitmap = null;
                return;
            }

            frameBitmap = ImageUtiliies.PtrToWriteableBitmap(frame.BufferPtr, frame.ROI, frame.ROIOffset, 0, frameBitmap);

            // The overlay is kept between calls and recreated only when the frame size changes.
            // Bgra32 has the same memory layout as the GDI+ Format32bppArgb bitmap that
            // RenderOverlay wraps around its back buffer.
            if (overlayBitmap is null || overlayBitmap.PixelWidth != frameBitmap.PixelWidth || overlayBitmap.PixelHeight != frameBitmap.PixelHeight)
            {
                overlayBitmap = new WriteableBitmap(frameBitmap.PixelWidth, frameBitmap.PixelHeight, 96, 96, PixelFormats.Bgra32, BitmapPalettes.Halftone256);
            }
        }
        /// <summary>
        /// Gives, for each ensemble in lookup order, the search region of this camera's cluster
        /// grown by the border thickness on every side and clipped to the overlay. With thickness
        /// 4, (10,10,50,40) becomes (6,6,58,48). A region at the left edge, such as x=0, is cut
        /// back to x=0. The result is lazy and is only enumerated by the Zip in
        /// RenderFrameAndOverlay.
        /// </summary>
        private static IEnumerable<Rectangle> CalculateROIs(WriteableBitmap overlayBitmap, Rectangle defaultROI, Func<Ensemble, Cluster> clusterSelector, ILookup<Ensemble, Func<string>> trackedObjectNameRetrievalDelegateLookup)
        {
            if (overlayBitmap is null)
            {
                return Enumerable.Empty<Rectangle>();
            }

            var roiBorderThickness = CalculateROIBorderThickness(overlayBitmap, defaultROI);
            var overlayRectangle = new Rectangle(0, 0, overlayBitmap.PixelWidth, overlayBitmap.PixelHeight);

            return
            (from Pair in trackedObjectNameRetrievalDelegateLookup
               .Select(Grouping => (Grouping, Ensemble: Grouping.Key))
             let Cluster = clusterSelector(Pair.Ensemble)
             select Cluster
            )
            .Select(cluster =>
            {
                var roi = cluster.SearchRegion;
                roi.Inflate(roiBorderThickness, roiBorderThickness);
                roi.Intersect(overlayRectangle);
                return roi;
            });
        }
        private void RenderOverlay(WriteableBitmap overlayBitmap, Rectangle defaultROI, Func<ROIState, Rectangle> clampedROISelector, ROIState[] roiStates)
        {
            if (overlayBitmap is null)
            {
                return;
            }

            overlayBitmap.Clear();

            var roiBorderThickness = CalculateROIBorderThickness(overlayBitmap, defaultROI);
            var overlayRectangle = new Rectangle(0, 0, overlayBitmap.PixelWidth, overlayBitmap.PixelHeight);

            // The highlighted name and every label are read once per call from their delegates, so
            // they show each name's current value.
            var nameToHighlight = getNameToHighlight?.Invoke();

            var roisAndGroupedNamesForHighlighting =
                Array.ConvertAll(roiStates, state => (ROI: clampedROISelector(state), TrackedObjectNames: Array.ConvertAll(state.NameFuncs, nameFunc => nameFunc())));

            // Only the regions whose ensemble includes the highlighted name get a frame. A solid
            // orange rectangle is drawn first, then its interior, shrunk by the border thickness,
            // is made transparent again. The orange frame therefore lies roughly in the margin
            // that CalculateROIs added.
            foreach (var roi in roisAndGroupedNamesForHighlighting.Where(Pair => Pair.TrackedObjectNames.Contains(nameToHighlight)).Select(Pair => Pair.ROI))
            {
                overlayBitmap.FillRectangle(roi.Left, roi.Top, roi.Right, roi.Bottom, Colors.Orange);

                roi.Inflate(-roiBorderThickness, -roiBorderThickness);
                // A region no larger than twice the border stays solid orange.
                if (roi.Width > 0 && roi.Height > 0)
                {
                    overlayBitmap.FillRectangle(roi.Left, roi.Top, roi.Right, roi.Bottom, Colors.Transparent);
                }
            }

            try
            {
                // The back buffer must stay locked while GDI+ draws into it through the wrapping
                // Bitmap and while dirty rectangles are added.
                overlayBitmap.Lock();
                using (var font = new Font("Tahoma", 20))
                {
                    using (var overlayGraphicsBitmap = new Bitmap(overlayBitmap.PixelWidth, overlayBitmap.PixelHeight, overlayBitmap.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, overlayBitmap.BackBuffer))
                    {
                        using (var graphics = Graphics.FromImage(overlayGraphicsBitmap))
                        {
                            graphics.PageUnit = GraphicsUnit.Pixel;

                            // Labels are drawn for every region, not only the highlighted one.
                            // They are stacked upward, the first one a font height above the
                            // region's top edge, and each may reach to the overlay's right edge.
                            foreach (var (ROI, TrackedObjectNames) in roisAndGroupedNamesForHighlighting)
                            {
                                var textBoundaryRectangle = new Rectangle
                                {
                                    X = ROI.X,
                                    Y = ROI.Y - font.Height,
                                    Width = overlayRectangle.Right - ROI.Left,
                                    Height = font.Height
                                };

                                foreach (var trackedObjectName in TrackedObjectNames)
                                {
                                    var textBoundingClipRectangle = new Rectangle
                                    {
                                        Location = textBoundaryRectangle.Location,
                                        Size = Size.Ceiling(graphics.MeasureString(trackedObjectName, font, textBoundaryRectangle.Size)),
                                    };

                                    graphics.DrawString(trackedObjectName, font, System.Drawing.Brushes.Orange, textBoundingClipRectangle);

                                    textBoundingClipRectangle.Intersect(overlayRectangle);
                                    // Once a label falls entirely outside the overlay, for example
                                    // above the top edge, every further label for that region
                                    // would be higher still, so the loop stops.
                                    if (textBoundingClipRectangle.Size.IsEmpty)
                                    {
                                        break;
                                    }

                                    // Only the visible part of the label is marked dirty, so WPF
                                    // redraws just that area.
                                    overlayBitmap.AddDirtyRect(new System.Windows.Int32Rect(textBoundingClipRectangle.X, textBoundingClipRectangle.Y, textBoundingClipRectangle.Width, textBoundingClipRectangle.Height));

                                    textBoundaryRectangle.Offset(0, -font.Height);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                overlayBitmap.Unlock();
            }
        }
        /// <summary>
        /// Snapshot of one camera's buffer pointer, ROI and offset, taken at one moment so that
        /// rendering works on consistent values.
        /// </summary>
        private readonly struct FrameParams
        {
            public IntPtr BufferPtr { get; }
            public Rectangle ROI { get; }

            public int ROIOffset { get; }

            public FrameParams(IntPtr bufferPtr, Rectangle roi, int roiOffset)
            {
                BufferPtr = bufferPtr;
                ROI = roi;
                ROIOffset = roiOffset;
            }
        }
        /// <summary>
        /// Clipped regions of one ensemble in both cameras, together with the delegates that give
        /// its tracked-object names.
        /// </summary>
        private readonly struct ROIState
        {
            public Rectangle ClampedROIA { get; }
            public Rectangle ClampedROIB { get; }
            public Func<string>[] NameFuncs { get; }

            public ROIState(Rectangle clampedROIA, Rectangle clampedROIB, Func<string>[] nameFuncs)
            {
                ClampedROIA = clampedROIA;
                ClampedROIB = clampedROIB;
                NameFuncs = nameFuncs;
            }
        }
    }
}
