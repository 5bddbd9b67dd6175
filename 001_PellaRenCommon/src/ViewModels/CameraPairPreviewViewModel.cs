/*
 * Drives the live preview of a two-camera pair. A timer callback collects the acquisition's
 * ensembles and the raw frame buffers, then on the WPF dispatcher turns the frames into bitmaps
 * and draws several things onto per-camera overlay bitmaps: target dots, the tracker-group origin,
 * reference axes, tracking boxes and cloud angle lines. It also refreshes the bound position,
 * scale and match-quality readouts. A per-camera ROI change stops capture, pushes the region to
 * the hardware, resizes the frame-sized overlays through FrameSizeA/B, shifts the matching
 * clusters' regions into the new frame and restarts capture. A registered temporary acquisition
 * replaces the session's active acquisition for some of these steps, and UpdateCameraFrameBuffers
 * must run before frames can appear.
 */
using EZMetrology.MVVM;
using PellaRen.Common.ViewModels.Enums;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using PellaRen.Common.Models.Utilites;
using SMR.CV;
using PellaRen.Common;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Messaging;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using Color = System.Windows.Media.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Brushes = System.Drawing.Brushes;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Vector = System.Windows.Vector;

namespace PellaRen.Common.ViewModels
{
    public class CameraPairPreviewViewModel : BindableBase
    {
        #region Fields

        /// <summary>
        /// Re-entry guard for BufferTimerOnElapsed. It is set while one tick is being processed, so
        /// an overlapping tick returns at once instead of drawing twice. It is cleared in that
        /// method's finally block.
        /// </summary>
        private bool _isDrawingCameraFrames;
        /// <summary>
        /// Raw image buffer addresses for cameras A and B, read by UpdateCameraFrameBuffers. They
        /// stay IntPtr.Zero until that call. While either one is zero, the timer callback skips
        /// converting frames to bitmaps but still draws overlays and updates readouts.
        /// </summary>
        private IntPtr _frameBufferA, _frameBufferB;
        private AppSettingsViewModel _appSettingsViewModel;
        private RecordingStatusViewModel _recordingStatusViewModel;
        private CameraPairViewModel _cameraPair;
        private ObservableCollection<TrackerGroupViewModel> _trackerGroups;
        private TrackerGroupViewModel _activeTrackerGroup;
        /// <summary>
        /// Latest camera images. On each tick the previous bitmap is handed to
        /// PtrToWriteableBitmap, and whatever it returns is stored back here.
        /// </summary>
        private WriteableBitmap _cameraABitmap, _cameraBBitmap;
        /// <summary>
        /// The target, tracking-box and origin overlays are sized to the current frame. The
        /// FrameSizeA/B setters replace them with new Bgra32 bitmaps whenever the frame size
        /// changes, so a reference held to an old bitmap gets no further drawings after an ROI
        /// change.
        /// </summary>
        private WriteableBitmap _targetOverlayA, _targetOverlayB;
        private WriteableBitmap _trackingRoiOverlayA, _trackingRoiOverlayB;
        private WriteableBitmap _trackingOriginOverlayA, _trackingOriginOverlayB;
        /// <summary>
        /// Current frame rectangles for both cameras. AttemptROIChange sets each to the accepted
        /// ROI size placed at (0,0). Their Width and Height bound the origin clamping in
        /// DrawTGOrigin and DrawReference.
        /// </summary>
        private Rectangle _frameSizeA, _frameSizeB;
        /// <summary>
        /// Thresholds handed to the bitmap conversion. Each tick that has frames resets them to 0
        /// and sets them from the first matching cluster's threshold only while ShowBinary is on.
        /// </summary>
        private int _currentThresholdA, _currentThresholdB;
        private string _importProgressText;
        /// <summary>
        /// Smallest and largest blob scale across both clusters of all ensembles, written by
        /// UpdateBlobScale as percent strings with two-digit formatting.
        /// </summary>
        private string _blobScaleLowWarning, _blobScaleHighWarning;
        private bool _isBlobScaleInLowWarning;
        private bool _isBlobScaleInHighWarning;
        private bool _isDotScaleInLowWarning;
        private bool _isDotScaleInHighWarning;
        private string _dotScaleHigh;
        private string _dotScaleLow;
        /// <summary>
        /// Percent strings ("F2") of the highest cluster match quality over all tracker groups and
        /// over the active group, or "N/A". RegisterSortQuality parses the active one back into a
        /// number.
        /// </summary>
        private string _maxMatchQuality, _maxMatchQualityOfActive;
        /// <summary>
        /// Set by UpdateMatchQuality when the active group's maximum match quality exceeds the
        /// sorting threshold. While true, all six tracking position and rotation texts show "NaN".
        /// </summary>
        private bool _isMatchQualityHigh;
        /// <summary>
        /// When true, the ShowOverlay, ShowROIs and ShowBinary setters still copy their value into
        /// the verify view model but skip its matching AdjustShow call.
        /// </summary>
        public bool DoNotSendBack = false;

        /// <summary>
        /// Display toggles. The constructor writes their fields directly, setting overlay, ROI,
        /// camera, scale and tracker-coordinate panels on and match properties off until
        /// UpdateMatchQuality finds a value.
        /// </summary>
        private bool _showOverlay;
        private bool _showROIs;
        private bool _showScaleProperties;
        private bool _showMatchProperties;
        private bool _showCameraProperties;
        private bool _showTrackerCoords;
        private bool _showBinary;
        private bool _showResort;

        /// <summary>
        /// Enable states of the per-camera ROI apply and clear buttons. ApplyUserROI turns the
        /// apply flag off, and ClearROI turns both off before touching the hardware.
        /// </summary>
        private bool _roiAApplyButtonEnabled;
        private bool _roiAClearButtonEnabled;
        private bool _roiBApplyButtonEnabled;
        private bool _roiBClearButtonEnabled;
        private bool _isPairCapturing;
        /// <summary>
        /// Drawing style of the overlays. DrawShapes draws dots only in OrangeBoxWGreenDot, and
        /// DrawROIs picks lines, cloud angle lines, orientation lines, numbers or names from it.
        /// With None, the timer callback clears the tracking-box overlays instead of drawing them.
        /// </summary>
        private UIOverlayState _currentTrackerOverlayState;
        private UISettingsState _viewableSettingState;
        private bool _canNavToPrevTracker;
        private bool _canNavToNextTracker;
        private const double ROI_BOX_THICKNESS_DEFAULT = 8;//8 pixel thick ROI box line.
        private const double CLOUD_GROUP_ZERO_DEGREE_LINE_SCALING_FACTOR = 5; //5 times the length of user roi box on screen for zero degree line
        private const int MINIMUM_ANGLE_DIFFERENCE = 3;//minimum angle difference for a sort to be considered potentially violated 
        private const double WARNING_RADIUS = 0.5;//will trigger the angle difference warning if angle difference between ensemble line is -3.5 to -2.5 or 0 to 0.5 degrees.
        private const double MAX_WARN_ANGLE = 3.5;//maximum angle for warning
        private const double MIN_WARN_ANGLE = 2.5;//minimum angle for warning i.e 2.5 to 3.5
        private const int NEGATIVE_ALLOWANCE = -3;//allowable negative angle difference between intital to current
        /// <summary>
        /// Acquisition registered through RegisterTempAcquisition. While set, it replaces the
        /// session's active acquisition in the timer callback, DrawOverlayA/B, AttemptROIChange and
        /// GetFirstTrackerPosition. DrawROIs, DrawTGOrigin and DrawReference still read the
        /// session.
        /// </summary>
        private Models.Acquisition _tempAcqusition;
        /// <summary>
        /// Overlay state saved when ActiveSortingCloudTrackers switches into
        /// OrangeBoxWCloudAngleLines, and put back when it switches out again.
        /// </summary>
        private UIOverlayState _lastOverlayeState;
        /// <summary>
        /// Last projected tracker-group origin in the pixel frames of cameras A and B. It is kept
        /// between calls so DrawTGOrigin can redraw it for a short time after a frame where no fit
        /// was possible.
        /// </summary>
        private double _xCoordA;
        private double _yCoordA;
        private double _xCoordB;
        private double _yCoordB;
        /// <summary>
        /// Length of the stale-origin window in DrawTGOrigin. The counter is decremented before it
        /// is checked, so with 3 the cached origin is drawn on the next two calls after a good fit
        /// and dropped on the third.
        /// </summary>
        private const int TG_ORIGIN_FRAMES_TO_DRAW_FOR = 3;

        #endregion

        #region Properties
        
        public AppSettingsViewModel AppSettingsViewModel { get => _appSettingsViewModel; set => SetValue(ref _appSettingsViewModel, value); }
        public RecordingStatusViewModel RecordingStatusViewModel { get => _recordingStatusViewModel; set => SetValue(ref _recordingStatusViewModel, value); }
        public AutoROIViewModel AutoROIViewModel { get; }
        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the same instance is assigned
        /// again. The dependent exposure and ROI properties read through this reference.
        /// </summary>
        public CameraPairViewModel CameraPair
        {
            get { return _cameraPair; }
            set
            {
                _cameraPair = value;
                OnPropertyChanged();
            }
        }
        public ObservableCollection<TrackerGroupViewModel> TrackerGroups
        {
            get { return _trackerGroups; }
            set
            {
                // When a different collection is assigned, a CollectionChanged handler is attached
                // to it so that adding or removing groups re-evaluates HasMultipleTrackerGroups.
                // Assigning the same instance returns early without attaching another handler.
                if (!SetValue(ref _trackerGroups, value))
                    return;
              
                if (_trackerGroups != null)
                    _trackerGroups.CollectionChanged += (sender, e) => OnPropertyChanged(nameof(HasMultipleTrackerGroups));
                OnPropertyChanged(nameof(HasMultipleTrackerGroups));
            }
        }
        /// <summary>
        /// Gives false both without a collection (null compared with 1 is false) and with exactly
        /// one group.
        /// </summary>
        public bool HasMultipleTrackerGroups => TrackerGroups?.Count > 1;
        public TrackerGroupViewModel ActiveTrackerGroup
        {
            get { return _activeTrackerGroup; }
            set {
                // Nav flags and rotation labels are refreshed on every assignment, even when
                // SetValue reports no change. The label texts depend on the type of the newly
                // active group.
                SetValue(ref _activeTrackerGroup, value);
                UpdateTGNavBools();
                OnPropertyChanged(nameof(TrackingRotXLabel));
                OnPropertyChanged(nameof(TrackingRotYLabel));
                OnPropertyChanged(nameof(TrackingRotZLabel));
            }
        }
        public WriteableBitmap CameraABitmap
        {
            get
            {
                return _cameraABitmap;
                 
            }
            set
            {
                SetValue(ref _cameraABitmap, value);
            }
        }
        public WriteableBitmap CameraBBitmap
        {
            get
            {
                return _cameraBBitmap;

            }
            set
            {
                SetValue(ref _cameraBBitmap, value);
            }
        }
        public WriteableBitmap TargetOverlayA
        {
            get => _targetOverlayA;
            set => SetValue(ref _targetOverlayA, value);
        }
        public WriteableBitmap TargetOverlayB
        {
            get => _targetOverlayB;
            set => SetValue(ref _targetOverlayB, value);
        }
        public WriteableBitmap TrackingRoiOverlayA
        {
            get => _trackingRoiOverlayA;
            set => SetValue(ref _trackingRoiOverlayA, value);
        }
        public WriteableBitmap TrackingRoiOverlayB
        {
            get => _trackingRoiOverlayB;
            set => SetValue(ref _trackingRoiOverlayB, value);
        }
        public WriteableBitmap RoiOverlayA { get; }
        public WriteableBitmap RoiOverlayB { get; }
        public WriteableBitmap TrackingOriginOverlayA
        {
            get => _trackingOriginOverlayA;
            private set => SetValue(ref _trackingOriginOverlayA, value);
        }
        public WriteableBitmap TrackingOriginOverlayB
        {
            get => _trackingOriginOverlayB;
            private set => SetValue(ref _trackingOriginOverlayB, value);
        }
        public Rectangle FrameSizeA
        {
            get { return _frameSizeA; }
            private set
            {
                // New overlays are built only when the size actually changes. All three camera A
                // overlays are rebuilt at the new width and height, 96 dpi, Bgra32. For example,
                // going from 640x480 to 320x202 gives three 320x202 bitmaps, and later drawing
                // targets those.
                if (SetValue(ref _frameSizeA, value))
                {
                    TargetOverlayA = new WriteableBitmap(value.Width, value.Height, 96, 96, PixelFormats.Bgra32, BitmapPalettes.Halftone256);
                    TrackingRoiOverlayA = new WriteableBitmap(value.Width, value.Height, 96, 96, PixelFormats.Bgra32, BitmapPalettes.Halftone256);
                    TrackingOriginOverlayA = new WriteableBitmap(value.Width, value.Height, 96, 96, PixelFormats.Bgra32, BitmapPalettes.Halftone256);
                }
            }
        }
        public Rectangle FrameSizeB
        {
            get { return _frameSizeB; }
            private set
            {
                if (SetValue(ref _frameSizeB, value))
                {
                    TargetOverlayB = new WriteableBitmap(value.Width, value.Height, 96, 96, PixelFormats.Bgra32, BitmapPalettes.Halftone256);
                    TrackingRoiOverlayB = new WriteableBitmap(value.Width, value.Height, 96, 96, PixelFormats.Bgra32, BitmapPalettes.Halftone256);
                    TrackingOriginOverlayB = new WriteableBitmap(value.Width, value.Height, 96, 96, PixelFormats.Bgra32, BitmapPalettes.Halftone256);
                }
            }
        }
        public int CurrentThresholdA { get => _currentThresholdA; set => SetValue(ref _currentThresholdA, value); }
        public int CurrentThresholdB { get => _currentThresholdB; set => SetValue(ref _currentThresholdB, value); }
        public string ImportProgressText {
            get{ return _importProgressText;}
            // HardwareFramerateTxt shows this text while importing, so its binding is refreshed
            // together with it.
            set{ SetValue(ref _importProgressText, value); OnPropertyChanged(nameof(HardwareFramerateTxt)); }
        }
        /// <summary>
        /// Empty without a hardware interface. While not importing it reads like "Framerate:
        /// 29.97Hz" (N2 formatting). While importing it is the import progress text.
        /// </summary>
        public string HardwareFramerateTxt
        {
            get
            {
                if (App.HardwareInterface != null)
                {
                    if (!MainViewModel.Current.AppManager.AppIsImporting)
                    {
                        string framerate = App.HardwareInterface.Framerate.ToString("N2");
                        return "Framerate: " + framerate + "Hz";
                    }
                    return ImportProgressText;
                }
                return "";
            }
        }

        public Matrix4x4 CameraTransform
        {
           get{
             // Identity when there is no pair or no global reference transform. Otherwise it
             // copies the global reference transform with every entry of the second column (M12,
             // M22, M32, M42) negated. For example, a stored M12 of 0.5 becomes -0.5.
             if(CameraPair?.Pair?.GlobalReferenceTransform == null)
                    return Matrix4x4.Identity;
            
            return new Matrix4x4{
                M11 =  CameraPair.Pair.GlobalReferenceTransform.M11, M12 = -CameraPair.Pair.GlobalReferenceTransform.M12, M13 =  CameraPair.Pair.GlobalReferenceTransform.M13, M14 = CameraPair.Pair.GlobalReferenceTransform.M14,
                M21 =  CameraPair.Pair.GlobalReferenceTransform.M21, M22 = -CameraPair.Pair.GlobalReferenceTransform.M22, M23 =  CameraPair.Pair.GlobalReferenceTransform.M23, M24 = CameraPair.Pair.GlobalReferenceTransform.M24,
                M31 =  CameraPair.Pair.GlobalReferenceTransform.M31, M32 = -CameraPair.Pair.GlobalReferenceTransform.M32, M33 =  CameraPair.Pair.GlobalReferenceTransform.M33, M34 = CameraPair.Pair.GlobalReferenceTransform.M34,
                M41 =  CameraPair.Pair.GlobalReferenceTransform.M41, M42 = -CameraPair.Pair.GlobalReferenceTransform.M42, M43 =  CameraPair.Pair.GlobalReferenceTransform.M43, M44 = CameraPair.Pair.GlobalReferenceTransform.M44
            };
        }
        }
        public Matrix4x4 ReferenceTransform
        {
               get{
                   // Gives the all-zero matrix (default Matrix4x4), not identity, when there is no
                   // session or no location definition for this pair. Otherwise it is the
                   // definition's reference transform with its second column negated, as in
                   // CameraTransform. Each read rebuilds the matrix, and DrawReference reads it
                   // several times per call.
                   if(App.ActiveSession == null)
                         return new Matrix4x4();
                     
                      LocationDefinition ld = App.ActiveSession.LocDefinitions.FirstOrDefault(def => def.CameraPairId == CameraPair.Pair.Id);
                      if(ld == null)
                              return new Matrix4x4();
                    
                      Matrix4x4 globalCorrectedReference = new Matrix4x4();
                      if(ld.ReferenceTransform == Matrix4x4.Identity) {
                              globalCorrectedReference = new Matrix4x4{
                              M11 =  ld.ReferenceTransform.M11, M12 = -ld.ReferenceTransform.M12, M13 =  ld.ReferenceTransform.M13, M14 = ld.ReferenceTransform.M14,
                              M21 =  ld.ReferenceTransform.M21, M22 = -ld.ReferenceTransform.M22, M23 =  ld.ReferenceTransform.M23, M24 = ld.ReferenceTransform.M24,
                              M31 =  ld.ReferenceTransform.M31, M32 = -ld.ReferenceTransform.M32, M33 =  ld.ReferenceTransform.M33, M34 = ld.ReferenceTransform.M34,
                              M41 =  ld.ReferenceTransform.M41, M42 = -ld.ReferenceTransform.M42, M43 =  ld.ReferenceTransform.M43, M44 = ld.ReferenceTransform.M44
                          };
                      }
                      else {
                              globalCorrectedReference = new Matrix4x4{
                              M11 =  ld.ReferenceTransform.M11, M12 = -ld.ReferenceTransform.M12, M13 =  ld.ReferenceTransform.M13, M14 = ld.ReferenceTransform.M14,
                              M21 =  ld.ReferenceTransform.M21, M22 = -ld.ReferenceTransform.M22, M23 =  ld.ReferenceTransform.M23, M24 = ld.ReferenceTransform.M24,
                              M31 =  ld.ReferenceTransform.M31, M32 = -ld.ReferenceTransform.M32, M33 =  ld.ReferenceTransform.M33, M34 = ld.ReferenceTransform.M34,
                              M41 =  ld.ReferenceTransform.M41, M42 = -ld.ReferenceTransform.M42, M43 =  ld.ReferenceTransform.M43, M44 = ld.ReferenceTransform.M44
                          };
                      }
                      return globalCorrectedReference;
                  }
        }
        public Matrix4x4 TrackingTransform {
            get {
                    // Identity without an active group. Otherwise it is the group's current
                    // transformation with the second column negated. UpdateAxisDrawings raises its
                    // change notification on each tick.
                    if(ActiveTrackerGroup == null)
                        return Matrix4x4.Identity;
                    
                     return new Matrix4x4{
                        M11 =  ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M11, M12 = -ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M12, M13 =  ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M13, M14 = ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M14,
                        M21 =  ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M21, M22 = -ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M22, M23 =  ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M23, M24 = ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M24,
                        M31 =  ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M31, M32 = -ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M32, M33 =  ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M33, M34 = ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M34,
                        M41 =  ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M41, M42 = -ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M42, M43 =  ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M43, M44 = ActiveTrackerGroup.TrackerGroup.CurrentTransformation.M44
                        };
            }
        }
       /// <summary>
       /// All six position and rotation texts share three outcomes. With no active group they show
       /// "0.00". When the group was not found or IsMatchQualityHigh is true they show "NaN".
       /// Otherwise they show the value with two decimals.
       /// </summary>
       public string TrackingPosX
        {
            get
            {
                if (ActiveTrackerGroup == null)
                {
                    return "0.00";
                }
                    
                if (ActiveTrackerGroup.TrackerGroupFound && !IsMatchQualityHigh)
                return ActiveTrackerGroup.PosX.ToString("0.00");
                else  return "NaN";
            }
        }

        public string TrackingPosY
        {
            get
            {
                if (ActiveTrackerGroup == null)
                {
                    return "0.00";
                }
                
                if (ActiveTrackerGroup.TrackerGroupFound && !IsMatchQualityHigh)
                    return ActiveTrackerGroup.PosY.ToString("0.00");
                else return "NaN";
            }
        }

        public string TrackingPosZ
        {
            get
            {
                if (ActiveTrackerGroup == null)
                {
                    return "0.00";
                }
                
                if (ActiveTrackerGroup.TrackerGroupFound && !IsMatchQualityHigh)
                    return ActiveTrackerGroup.PosZ.ToString("0.00");
                else  return "NaN";
            }
        }

        public string TrackingRotX
        {
            get
            {
                if (ActiveTrackerGroup == null)
                {
                    return "0.00";
                }
                
                // Rotations are stored in radians and shown in degrees. For example, RotX 0.5
                // gives 0.5 × 180/π ≈ 28.648, shown as "28.65".
                if (ActiveTrackerGroup.TrackerGroupFound && !IsMatchQualityHigh)
                    return (ActiveTrackerGroup.RotX*(180.0/Math.PI)).ToString("0.00");
                else return "NaN";
                
            }
        }
        public string TrackingRotY
        {
            get
            {
                if (ActiveTrackerGroup == null)
                {
                    return "0.00";
                }
                
                if (ActiveTrackerGroup.TrackerGroupFound && !IsMatchQualityHigh)
                    return (ActiveTrackerGroup.RotY*(180.0/Math.PI)).ToString("0.00");
                else return "NaN";
                
            }
        }
        public string TrackingRotZ
        {
            get
            {
                if (ActiveTrackerGroup == null)
                {
                    return "0.00";
                }
                
                if (ActiveTrackerGroup.TrackerGroupFound && !IsMatchQualityHigh)
                    return (ActiveTrackerGroup.RotZ*(180.0/Math.PI)).ToString("0.00");
                else return "NaN";
                
            }
        }

        /// <summary>
        /// FreeForm groups use Roll/Pitch/Yaw, and Structured and StructuredStarburst use
        /// Camber/Spin/Steer. No active group or any other type falls back to Rx/Ry/Rz. The
        /// ActiveTrackerGroup setter raises the change for all three labels.
        /// </summary>
        public string TrackingRotXLabel {
            get {
                if(ActiveTrackerGroup == null) {
                    return "Rx";
                }
                else if (ActiveTrackerGroup.TrackerGroup.Type == TrackerGroupType.FreeForm) {
                    return "Roll";
                }
                else if (ActiveTrackerGroup.TrackerGroup.Type == TrackerGroupType.Structured || ActiveTrackerGroup.TrackerGroup.Type == TrackerGroupType.StructuredStarburst) {
                    return "Camber";
                }
                else return "Rx";     
            }
        } 
         public string TrackingRotYLabel {
            get {
                if(ActiveTrackerGroup == null) {
                    return "Ry";
                }
                else if (ActiveTrackerGroup.TrackerGroup.Type == TrackerGroupType.FreeForm) {
                    return "Pitch";
                }
                else if (ActiveTrackerGroup.TrackerGroup.Type == TrackerGroupType.Structured || ActiveTrackerGroup.TrackerGroup.Type == TrackerGroupType.StructuredStarburst) {
                    return "Spin";
                }
                else return "Ry";     
            }
        } 
        public string TrackingRotZLabel {
            get {
                if(ActiveTrackerGroup == null) {
                    return "Rz";
                }
                else if (ActiveTrackerGroup.TrackerGroup.Type == TrackerGroupType.FreeForm) {
                    return "Yaw";
                }
                else if (ActiveTrackerGroup.TrackerGroup.Type == TrackerGroupType.Structured || ActiveTrackerGroup.TrackerGroup.Type == TrackerGroupType.StructuredStarburst) {
                    return "Steer";
                }
                else return "Rz";     
            }
        }

        public string CameraAExposure
        {
            get
            {
                return CameraPair?.CameraAExposure;
            }
        }

        public string CameraBExposure
        {
            get
            {
               return CameraPair?.CameraBExposure;
            }
        }
        public string BlobScaleLowWarning
        {
            get => _blobScaleLowWarning;
            set => SetValue(ref _blobScaleLowWarning, value);
        }

   

        public string BlobScaleHighWarning
        {
            get => _blobScaleHighWarning;
            set => SetValue(ref _blobScaleHighWarning, value);
        }

        public bool IsBlobScaleInLowWarning
        {
            get => _isBlobScaleInLowWarning;
            set => SetValue(ref _isBlobScaleInLowWarning, value);
        }
        public bool IsBlobScaleInHighWarning
        {
            get => _isBlobScaleInHighWarning;
            set => SetValue(ref _isBlobScaleInHighWarning, value);
        }
        /// <summary>
        /// Collects each non-null blob scale of both clusters in every ensemble and keeps the
        /// single value closest to either bound of [MinBlobScale, MaxBlobScale]. A value outside
        /// the range has a negative distance and wins. With no active acquisition or no scale at
        /// all, nothing is written, so the previous warnings and texts stay.
        /// </summary>
        public void UpdateBlobScale()
        {
            var acquisition = App.ActiveSession?.ActiveAcquisition;
            if (acquisition == null)
                return;
            List<double> blobScales = new List<double>();
            double? actualValue = null;
            double closestDifference = double.MaxValue;
            foreach (var ens in acquisition.EnsembleCollection)
            {

                var aScale = ens.ClusterA.ActualBlobScale;
                var bScale = ens.ClusterB.ActualBlobScale;
                if (aScale != null)
                    blobScales.Add((double) aScale);
                if (bScale != null)
                    blobScales.Add((double) bScale);
 
                // Distances to the upper and lower bound both compete, with strict less-than, so
                // ties keep the earlier value. Example with Min 0.5 and Max 1.5: scale 0.55 gives
                // 0.95 and 0.05, scale 1.2 gives 0.3 and 0.7, so 0.55 with distance 0.05 is kept.
                if (aScale != null)
                {
                    double tempHighDifference = AppSettingsViewModel.MaxBlobScale - (double)aScale;
                    double tempLowDifference = (double)aScale - AppSettingsViewModel.MinBlobScale;

                    if (tempHighDifference < closestDifference)
                    {
                        closestDifference = tempHighDifference;
                        actualValue = aScale;
                    }
                    if (tempLowDifference < closestDifference)
                    {
                        closestDifference = tempLowDifference;
                        actualValue = aScale;
                    }
                }
                if (bScale != null)
                {
                    double tempHighDifference = AppSettingsViewModel.MaxBlobScale - (double)bScale;
                    double tempLowDifference = (double)bScale - AppSettingsViewModel.MinBlobScale;

                    if (tempHighDifference < closestDifference)
                    {
                        closestDifference = tempHighDifference;
                        actualValue = bScale;
                    }
                    if (tempLowDifference < closestDifference)
                    {
                        closestDifference = tempLowDifference;
                        actualValue = bScale;
                    }
                }
            }



            if (actualValue != null)
            {
                // The warning band is 10% of the range width in from each bound. Continuing the
                // example, 10% of 1.0 is 0.1, so values between 0.6 and 1.4 are fine and 0.55 sets
                // the low warning. The comparisons are strict, so exactly 0.6 raises none.
                var lowPercent = 0.1 * (AppSettingsViewModel.MaxBlobScale - AppSettingsViewModel.MinBlobScale);
                var acceptableHigh = AppSettingsViewModel.MaxBlobScale - lowPercent;
                var acceptableLow = AppSettingsViewModel.MinBlobScale + lowPercent;

                IsBlobScaleInLowWarning = actualValue < acceptableLow;
                IsBlobScaleInHighWarning = actualValue > acceptableHigh;

                // Minimum and maximum over all collected scales, times 100, with "00" rounding.
                // For example, 0.557 gives "56" and 1.2 gives "120". The texts cover every scale,
                // while the warning flags rest on the single closest value.
                BlobScaleLowWarning = String.Format("{0:00}", blobScales.Min(x => x) * 100);
                BlobScaleHighWarning = String.Format("{0:00}", blobScales.Max(x => x) * 100);
            }
        }

        /// <summary>
        /// Same selection as UpdateBlobScale, applied to ActualDotScale against MinDotScale and
        /// MaxDotScale, and writing the dot warning flags and DotScaleLow/DotScaleHigh.
        /// </summary>
        public void UpdateDotScale()
        {
            var acquisition = App.ActiveSession?.ActiveAcquisition;
            if (acquisition == null)
                return;
            double? actualValue = null;
            double closestDifference = double.MaxValue;
            List<double> dotScale = new List<double>();

            foreach (var ens in acquisition.EnsembleCollection)
            {

                var aScale = ens.ClusterA.ActualDotScale;
                var bScale = ens.ClusterB.ActualDotScale;

                if (aScale != null)
                    dotScale.Add((double) aScale);
                if (bScale != null)
                    dotScale.Add((double) bScale);
                

                if (aScale != null)
                {
                    double tempHighDifference = AppSettingsViewModel.MaxDotScale - (double)aScale;
                    double tempLowDifference = (double)aScale - AppSettingsViewModel.MinDotScale;

                    if (tempHighDifference < closestDifference)
                    {
                        closestDifference = tempHighDifference;
                        actualValue = aScale;
                    }
                    if (tempLowDifference < closestDifference)
                    {
                        closestDifference = tempLowDifference;
                        actualValue = aScale;
                    }
                }
                if (bScale != null)
                {
                    double tempHighDifference = AppSettingsViewModel.MaxDotScale - (double)bScale;
                    double tempLowDifference = (double)bScale - AppSettingsViewModel.MinDotScale;

                    if (tempHighDifference < closestDifference)
                    {
                        closestDifference = tempHighDifference;
                        actualValue = bScale;
                    }
                    if (tempLowDifference < closestDifference)
                    {
                        closestDifference = tempLowDifference;
                        actualValue = bScale;
                    }
                }
            }


            if (actualValue != null)
            {
                // Example with Min 0.2 and Max 1.0: 10% of 0.8 is 0.08, so the band is 0.28 to
                // 0.92. A closest value of 0.95 (distance 0.05 to the upper bound) sets the high
                // warning.
                var lowPercent = 0.1 * (AppSettingsViewModel.MaxDotScale - AppSettingsViewModel.MinDotScale);
                var acceptableHigh = AppSettingsViewModel.MaxDotScale - lowPercent;
                var acceptableLow = AppSettingsViewModel.MinDotScale + lowPercent;

                IsDotScaleInLowWarning = actualValue < acceptableLow;
                IsDotScaleInHighWarning = actualValue > acceptableHigh;

                DotScaleLow = $"{dotScale.Min(x => x) * 100:00}";
                DotScaleHigh = $"{dotScale.Max(x => x) * 100:00}";
            }
        }
        public bool IsDotScaleInLowWarning
        {
            get => _isDotScaleInLowWarning;
            set => SetValue(ref _isDotScaleInLowWarning, value);
        }
        public bool IsDotScaleInHighWarning
        {
            get => _isDotScaleInHighWarning;
            set => SetValue(ref _isDotScaleInHighWarning, value);
        }

        public string DotScaleHigh
        {
            get => _dotScaleHigh;
            set => SetValue(ref _dotScaleHigh, value);
        }
        public string DotScaleLow
        {
            get => _dotScaleLow;
            set => SetValue(ref _dotScaleLow, value);
        }
        
        public string MaxMatchQualityOfAll
        {
            get => _maxMatchQuality;
            set => SetValue(ref _maxMatchQuality, value);
        }
        public string MaxMatchQualityOfActive
        {
            get => _maxMatchQualityOfActive;
            set
            {
                SetValue(ref _maxMatchQualityOfActive, value);
            }
        }

        public bool IsMatchQualityHigh
        {
            get => _isMatchQualityHigh;
            set => SetValue(ref _isMatchQualityHigh, value);
        }
        
        
        /// <summary>
        /// Refreshes each group's cluster quality first, because the maxima read next come from
        /// those updates. With no collection, or when the active or overall maximum is null, both
        /// texts become "N/A" and the match panel hides. IsMatchQualityHigh is only written in the
        /// branch that has values.
        /// </summary>
        public void UpdateMatchQuality()
        {
            if (TrackerGroups == null)
            {
                MaxMatchQualityOfAll = "N/A";
                MaxMatchQualityOfActive = "N/A";
                ShowMatchProperties = false;
                return;
            }
            
            foreach (TrackerGroupViewModel tg in TrackerGroups)
            {
                tg.UpdateClusterQuality();
            }

            var activeTGMaxMatchQuality = ActiveTrackerGroup?.MaxClusterMatchQuality;
            // Max over nullable doubles skips nulls and gives null for an empty collection or one
            // without values, which leads to the "N/A" branch.
            var maxOfAllTGsMaxMatchQuality = TrackerGroups.Select(tg => tg.MaxClusterMatchQuality).Max();

            if (activeTGMaxMatchQuality != null && maxOfAllTGsMaxMatchQuality != null)
            {
                MaxMatchQualityOfAll = (maxOfAllTGsMaxMatchQuality.Value * 100).ToString("F2");
                MaxMatchQualityOfActive = ((double)activeTGMaxMatchQuality * 100).ToString("F2");
                ShowMatchProperties = true;
               
                // The threshold is the product of the two settings. For example, 0.8 × 0.9 = 0.72,
                // so an active maximum of 0.75 marks quality as high and the position texts turn
                // to "NaN", while 0.70 does not. The shown strings are scaled by 100 (0.75 becomes
                // "75.00"), but this comparison uses the unscaled value.
                double sortingMatchQualityThreshold = AppSettingsViewModel.ActualNominalSortQuality * AppSettingsViewModel.UncertainSortQuality;
                IsMatchQualityHigh = (sortingMatchQualityThreshold < activeTGMaxMatchQuality);
            }
            else
            {
                MaxMatchQualityOfAll = "N/A";
                MaxMatchQualityOfActive = "N/A";
                ShowMatchProperties = false;
            }
        }


        public bool ShowOverlay
        {
            get
            {
                return _showOverlay;
            }
            set
            {
                // The side effects run on every assignment because the SetValue result is not
                // checked. Turning the flag off clears both target overlays, and in either case
                // the value is copied into the verify view model.
                SetValue(ref _showOverlay, value);

                if (_showOverlay == false)
                {
                    ClearOverlays();

                    MainViewModel.Current.VerifyViewModel.ShowOverlay = false;
                    if(!DoNotSendBack)
                        MainViewModel.Current.VerifyViewModel.AdjustShowTracker();
                }
                else
                {
                    MainViewModel.Current.VerifyViewModel.ShowOverlay = true;
                    if(!DoNotSendBack)
                        MainViewModel.Current.VerifyViewModel.AdjustShowTracker();
                }
            }
        }

        public bool ShowROIs
        {
            get
            {
                return _showROIs;
            }
            set
            {
                // Turning this off clears both tracking-box overlays. The value is mirrored into
                // the verify view model, with the same DoNotSendBack rule as ShowOverlay.
                SetValue(ref _showROIs, value);

                if (_showROIs == false)
                {
                    ClearTrackingROIs();

                    MainViewModel.Current.VerifyViewModel.ShowROIs = false;
                    if(!DoNotSendBack)
                       MainViewModel.Current.VerifyViewModel.AdjustShowRois();
                }
                else
                {
                    MainViewModel.Current.VerifyViewModel.ShowROIs = true;
                    if(!DoNotSendBack)
                        MainViewModel.Current.VerifyViewModel.AdjustShowRois();
                }
            }
        }

        public bool ShowOverlayAndROIs
        {
            get
            {
                // True only when both flags are on. The setter assigns ShowROIs first and then
                // ShowOverlay, each running its own setter side effects.
                return ShowOverlay && ShowROIs;
            }
            set
            {
                ShowOverlay = ShowROIs = value;
            }
        }

        public bool ShowScaleProperties
        {
            get { return _showScaleProperties; }
            set { SetValue(ref _showScaleProperties, value); }
        }
        public bool ShowMatchProperties
        {
            get { return _showMatchProperties; }
            set { SetValue(ref _showMatchProperties, value); }
        }
        public bool ShowCameraProperties
        {
            get { return _showCameraProperties; }
            set { SetValue(ref _showCameraProperties, value); }
        }

        public bool ShowTrackerCoords
        {
            get { return _showTrackerCoords; }
            set { SetValue(ref _showTrackerCoords, value); }
        }
        public bool ShowBinary
        {
            get { return _showBinary; }
            set {
                    // While on, the timer callback passes each camera's first cluster threshold
                    // into the bitmap conversion instead of 0. The flag is mirrored into the
                    // verify view model like ShowOverlay.
                    SetValue(ref _showBinary, value);
                
                    if (_showBinary == false)
                    {
                        MainViewModel.Current.VerifyViewModel.ShowBinary = false;
                        if(!DoNotSendBack)
                           MainViewModel.Current.VerifyViewModel.AdjustShowBinaries();
                    }
                    else
                    {
                        MainViewModel.Current.VerifyViewModel.ShowBinary = true;
                        if(!DoNotSendBack)
                           MainViewModel.Current.VerifyViewModel.AdjustShowBinaries();
                    }
                }
        }
        public bool ShowResort
        {
            get => _showResort;
            set
            {
                SetValue(ref _showResort, value);
                
            }
        }
        
        //Freeze
        public bool Freeze
        {
            // Reads and writes the Frozen flag of the session's active acquisition. With no
            // session the getter gives false and the setter only raises the change. UpdateFreeze
            // lets other code refresh bindings after it changes Frozen directly.
            get
            {
                if (App.ActiveSession != null)
                {
                    return App.ActiveSession.ActiveAcquisition.Frozen;
                }//endif
                return false;
            }
            set
            {
                if (App.ActiveSession != null)
                {
                    App.ActiveSession.ActiveAcquisition.Frozen = value;
                }//endif
                OnPropertyChanged();
            }
        }

        public bool IsFreezeVisible
        {
            get
            {
                if (App.Current != null)
                {
                    return App.Current.IsFreezeEnabled;
                }//endif
                return false;
            }
        }

        public bool RoiAApplyButtonEnabled {
            get => _roiAApplyButtonEnabled;
            set
            {
                SetValue(ref _roiAApplyButtonEnabled, value);
                
            }
        }
        public bool RoiAClearButtonEnabled {
            get => _roiAClearButtonEnabled;
            set => SetValue(ref _roiAClearButtonEnabled, value);
        }
        public bool RoiBApplyButtonEnabled {
            get => _roiBApplyButtonEnabled;
            set
            {
                SetValue(ref _roiBApplyButtonEnabled, value);
               
            }
        }
        public bool RoiBClearButtonEnabled {
            get => _roiBClearButtonEnabled;
            set => SetValue(ref _roiBClearButtonEnabled, value);
        }

        public bool IsPairCapturing {
            get => _isPairCapturing;
            set
            {
                SetValue(ref _isPairCapturing, value);
                
            }
        }
        
        /// <summary>
        /// True while the camera's ROI differs from its full image size. ApplyUserROI and ClearROI
        /// raise the change after each ROI attempt.
        /// </summary>
        public bool ROIAApplied => CameraPair.CameraA.CameraSettings.Roi != CameraPair.CameraA.CameraSettings.MaxImageSize;
        public bool ROIBApplied => CameraPair.CameraB.CameraSettings.Roi != CameraPair.CameraB.CameraSettings.MaxImageSize;
        /// <summary>
        /// Entries are added and removed by code outside this class. While the list is empty,
        /// BufferTimerOnElapsed returns without doing any work.
        /// </summary>
        public bool IsInView => Observers.Count > 0;
        public IList<object> Observers { get; }

        public UIOverlayState CurrentTrackerOverlayState{
            get => _currentTrackerOverlayState; 
            set => SetValue(ref _currentTrackerOverlayState, value); 
        }
        public UISettingsState ViewableSettingState{
            get => _viewableSettingState;
            set => SetValue(ref _viewableSettingState, value); 
        }
        
        /// <summary>
        /// While not importing, this is the hardware rate rounded to a whole number, so 29.97 gives
        /// "30". While importing, the progress text is wrapped as "Framerate: &lt;text&gt;Hz". It
        /// reads App.HardwareInterface without a null check, unlike HardwareFramerateTxt.
        /// </summary>
        public string FrameRate
        {
            get
            {
                if (!MainViewModel.Current.AppManager.AppIsImporting)
                    return $"{App.HardwareInterface.Framerate:0}";
                
                string framerate = ImportProgressText;
                return "Framerate: " + framerate + "Hz";
            }
        }

        /// <summary>
        /// Passed by the timer callback to UpdateOverlays and DrawROIs. Pause skips drawing, and
        /// Continuous clears the target overlays before drawing. Any other value draws on top of
        /// what is there, although DrawROIs clears the box overlays on each call that is not
        /// paused.
        /// </summary>
        public OverlayMode OverlayMode { get; set; }
        public bool InitializedVerify { get; set; }
        public bool CanNavToPrevTracker { get => _canNavToPrevTracker ; set => SetValue(ref _canNavToPrevTracker, value); }
        public bool CanNavToNextTracker { get => _canNavToNextTracker; set => SetValue(ref _canNavToNextTracker, value); }

    #endregion Properties

    #region Commands
    /// <summary>
    /// Each read builds a new RelayCommand. The navigation commands are enabled from
    /// CanNavToPrevTracker and CanNavToNextTracker, which UpdateTGNavBools keeps current.
    /// </summary>
    public RelayCommand NavToPrevTrackerGroupCommand{
        get {
            return new RelayCommand(NavToPrevTrackerGroup, () => CanNavToPrevTracker);
        }
    }

    public RelayCommand NavToNextTrackerGroupCommand{
        get {
            return new RelayCommand(NavToNextTrackerGroup, () => CanNavToNextTracker);
        }
    }

    public RelayCommand AdvanceTrackerOverlayStateCommand{
        get {
            return new RelayCommand(AdvanceTrackerOverlayState);
        }
    }
    public RelayCommand AdvanceSettingStateCommand{
        get {
            return new RelayCommand(AdvanceSettingState);
        }
    }
    /// <summary>
    /// Toggles the cloud angle view and is enabled only while the active acquisition contains a
    /// cloud tracker group (see CanExecuteReSort).
    /// </summary>
    public RelayCommand ActiveResortCloudTrackersCommand{
        get {
            return new RelayCommand(ActiveSortingCloudTrackers, CanExecuteReSort);
        }
    }
    #endregion Commands

    #region Constructors
        /// <summary>
        /// Counter for DrawTGOrigin's stale-origin window. It starts at 0, so the first call drops
        /// it to -1 and nothing cached is drawn before a first good fit.
        /// </summary>
        private int _tgOriginDrawFramesNum = 0;
        /// <summary>
        /// Order matters here. The pair view model must exist before its camera settings are read.
        /// Both cameras are then set to full image size on the hardware, and only after that are
        /// FrameSizeA/B assigned from the resulting ROI, which creates the frame-sized overlays
        /// through their setters. App.HardwareInterface has to be available at this point.
        /// </summary>
        public CameraPairPreviewViewModel(Models.CameraPair pair, AppSettingsViewModel appSettings, AutoROIViewModel autoROIViewModel, RecordingStatusViewModel recStatusVM = null)
        {
            AppSettingsViewModel = appSettings;

            RecordingStatusViewModel = recStatusVM;
            AutoROIViewModel = autoROIViewModel;
            Observers = new List<object>();
            _showOverlay = true;
            _showROIs = true;

            // The show flags are written to fields rather than through their properties, so the
            // verify view model is not touched during construction.
            _showCameraProperties = true;
            _showScaleProperties = true;
            _showMatchProperties = false;
            _showTrackerCoords = true;
            IsPairCapturing = false;

            CameraPair = new CameraPairViewModel(pair);
            OverlayMode = OverlayMode.Continuous;
            _currentThresholdA = 0; _currentThresholdB = 0;

            var cameraAMaxROI = CameraPair.CameraA.CameraSettings.MaxImageSize;
            var cameraBMaxROI = CameraPair.CameraB.CameraSettings.MaxImageSize;
            // RoiOverlayA/B are sized once to the maximum image size and are never replaced
            // afterwards, unlike the frame-sized overlays.
            RoiOverlayA = new WriteableBitmap(cameraAMaxROI.Width, cameraAMaxROI.Height, 96, 96, PixelFormats.Bgra32, BitmapPalettes.Halftone256);
            RoiOverlayB = new WriteableBitmap(cameraBMaxROI.Width, cameraBMaxROI.Height, 96, 96, PixelFormats.Bgra32, BitmapPalettes.Halftone256);

            App.HardwareInterface.SetCamROI(CameraPair.CameraA.CameraSettings, cameraAMaxROI);
            App.HardwareInterface.SetCamROI(CameraPair.CameraB.CameraSettings, cameraBMaxROI);

            // The ROI the hardware reports after the full-size request becomes the first frame
            // size, so the overlays match what the camera delivers.
            FrameSizeA = CameraPair.CameraA.CameraSettings.Roi;
            FrameSizeB = CameraPair.CameraB.CameraSettings.Roi;
        }
    #endregion Constructors

    #region Methods
        public void UpdateFreeze()
        {
            OnPropertyChanged(nameof(Freeze));
        }

        /// <summary>
        /// If called from the dispatcher thread, as the timer callback does, Invoke runs the
        /// delegate directly. Dots are drawn first, then the tracker-group origin, then the
        /// reference axes, so later drawings cover earlier ones where they overlap.
        /// </summary>
        public void UpdateOverlays(List<Point2D> aShapes, List<Point2D> bShapes, OverlayMode mode = OverlayMode.Continuous)
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                if (mode == OverlayMode.Pause)
                {
                      return;
                }
                if (mode == OverlayMode.Continuous)
                {
                    ClearOverlays();
                }
                DrawOverlayA(aShapes, TargetOverlayA);
                DrawOverlayB(bShapes, TargetOverlayB);

                DrawTGOrigin(TargetOverlayA , TargetOverlayB);
                DrawReference(TargetOverlayA, TargetOverlayB);

                OnPropertyChanged(nameof(TargetOverlayA));
                OnPropertyChanged(nameof(TargetOverlayB));
            });
        }

        public void ClearOverlays()
        {
            // Null-conditional access makes this do nothing when there is no WPF application or
            // dispatcher, and skips an overlay that does not exist yet.
            Application.Current?.Dispatcher?.Invoke(delegate
            {
                TargetOverlayA?.Clear();
                TargetOverlayB?.Clear();
            });
        }

        public void ClearTrackingROIs()
        {
            Application.Current?.Dispatcher?.Invoke(delegate
            {
                TrackingRoiOverlayA?.Clear();
                TrackingRoiOverlayB?.Clear();
            });
        }

        /// <summary>
        /// Capture is stopped first because AttemptROIChange throws while the hardware is
        /// capturing, and it is restarted after the switch. For each camera, the ROI overlay is
        /// repainted as a frame of the given color with a transparent interior, and the ROI the
        /// hardware accepted, not the requested one, is stored in this pair's location definition.
        /// A designation other than "A" or "B" only stops and restarts capture.
        /// </summary>
        public void ApplyUserROI(string camDesignation, Rectangle newRoi, Color color) {
            App.HardwareInterface.StopCapture();
            switch (camDesignation) {
                case "A":
                    var roiWidth = CameraPair.CameraA.CameraSettings.MaxImageSize.Width;
                    var roiHeight = CameraPair.CameraA.CameraSettings.MaxImageSize.Height;
                    // The fills go from large to small. The color fill covers the whole bitmap,
                    // and the transparent fill from (4,4) to (width-4, height-4) leaves a frame
                    // about four pixels wide along each edge.
                    RoiOverlayA.FillRectangle(0, 0, roiWidth+2, roiHeight+2, Colors.Black);
                    RoiOverlayA.FillRectangle(0, 0, roiWidth, roiHeight, color);
                    RoiOverlayA.FillRectangle(4, 4, roiWidth-4, roiHeight-4, Colors.Transparent);
                    // The returned ROI may differ from newRoi when the camera adjusts the request.
                    // The clusters' regions have already been shifted when this returns.
                    var actualUserRoiA = AttemptROIChangeCameraA(newRoi);
                    OnPropertyChanged("ROIAApplied");
                    if(App.ActiveSession != null) {
                        LocationDefinition ld = App.ActiveSession.LocDefinitions.FirstOrDefault(def => def.CameraPairId == CameraPair.Pair.Id);
                        if(ld != null)
                            ld.CameraAUserROI = actualUserRoiA;
                    }
                    App.ActiveSession?.Save();
                    RoiAApplyButtonEnabled = false;
                    break;
                case "B":
                    roiWidth = CameraPair.CameraB.CameraSettings.MaxImageSize.Width;
                    roiHeight = CameraPair.CameraB.CameraSettings.MaxImageSize.Height;
                    RoiOverlayB.FillRectangle(0, 0, roiWidth+2, roiHeight+2, Colors.Black);
                    RoiOverlayB.FillRectangle(0, 0, roiWidth, roiHeight, color);
                    RoiOverlayB.FillRectangle(4, 4, roiWidth-4, roiHeight-4, Colors.Transparent);
                    var actualUserRoiB = AttemptROIChangeCameraB(newRoi);
                    OnPropertyChanged("ROIBApplied");
                    // Camera B stores and saves only when the session's Id is not Guid.Empty.
                    // Camera A stores whenever a session exists and saves through a
                    // null-conditional call.
                    if(App.ActiveSession != null && App.ActiveSession.Id != Guid.Empty) {
                        LocationDefinition ld = App.ActiveSession.LocDefinitions.FirstOrDefault(def => def.CameraPairId == CameraPair.Pair.Id);
                        if(ld != null)
                            ld.CameraBUserROI = actualUserRoiB;
                        App.ActiveSession.Save();
                    }
                    RoiBApplyButtonEnabled = false;
                    break;
            }
            App.HardwareInterface.StartCapture();
            // Reads ActiveAcquisition after the switch; with no active session, null is
            // passed.
            RegisterSortQuality(App.ActiveSession?.ActiveAcquisition, false);
        }

        public void UnsubscribeAllEventListeners()
        {
        }

        public void SubscribeAllEVentListeners()
        {
        }

        /// <summary>
        /// Turns a floating-point rectangle into an integer ROI. Position is floored, size is
        /// rounded up, both are clamped into the sensor and then snapped to step sizes. A negative
        /// width or height throws ArgumentOutOfRangeException. Only the exact resolution 2592x2048
        /// gets specific limits. For any other resolution maxLeft, maxTop and both margins stay 0,
        /// so the result is the whole frame (0, 0, xResolution, yResolution).
        /// </summary>
        public static Rectangle GetMinValidROIRect(double xDouble, double yDouble, double widthDouble, double heightDouble, int xResolution, int yResolution)
        {
            if (widthDouble < 0 || heightDouble < 0)
                throw new ArgumentOutOfRangeException();

            int x = (int)Math.Floor(xDouble);
            int y = (int)Math.Floor(yDouble);
            int width = (int)Math.Ceiling(widthDouble);
            int height = (int)Math.Ceiling(heightDouble);

            int left = Math.Max(0, Math.Min(x, xResolution));
            int top = Math.Max(0, Math.Min(y, yResolution));
            int right = Math.Max(0, Math.Min(left + width, xResolution));
            int bottom = Math.Max(0, Math.Min(top + height, yResolution));

            int maxLeft = 0;
            int rightMargin = 0;
            int maxTop = 0;
            int bottomMargin = 0;
            int minWidth = xResolution;
            int minHeight = yResolution;
            int xStep = 1;
            int yStep = 1;
            int widthStep = 1;
            int heightStep = 1;

            // Limits for this resolution: left at most 2560 and top at most 2046; width at least
            // 32 and height at least 2; x on multiples of 8 and y on multiples of 2; width rounded
            // up to a multiple of 16 and height to a multiple of 2.
            if (xResolution == 2592 && yResolution == 2048)
            {
                maxLeft = 2560;
                rightMargin = 2560;
                maxTop = 2046;
                bottomMargin = 2046;
                minWidth = 32;
                minHeight = 2;
                xStep = 8;
                yStep = 2;
                widthStep = 16;
                heightStep = 2;
            }

            // The margins force right to at least xResolution - rightMargin (32 here) and bottom
            // to at least yResolution - bottomMargin (2 here). Left and top are then pulled back
            // so that the minimum width and height fit before right and bottom.
            left = Math.Min(left, maxLeft);
            top = Math.Min(top, maxTop);
            right = Math.Max(right, xResolution - rightMargin);
            bottom = Math.Max(bottom, yResolution - bottomMargin);
            left = Math.Min(left, right - minWidth);
            top = Math.Min(top, bottom - minHeight);

            // Example at 2592x2048 with input (100.7, 51.2, 300.2, 200.5). The integers are (100,
            // 51, 301, 201), so right is 401 and bottom is 252. x snaps to 96 and y to 50. Width
            // 401 - 96 = 305 rounds up to 320, height 252 - 50 = 202 stays, giving (96, 50, 320,
            // 202).
            x = left / xStep * xStep;
            y = top / yStep * yStep;

            width = right - x;
            width = width / widthStep * widthStep + (width % widthStep != 0 ? widthStep : 0);
            // Rounding the width up can push the box past the sensor edge. In that case x is moved
            // to xResolution - width and snapped down to the x step, keeping the rounded width.
            if (x + width > xResolution)
                x = (xResolution - width) / xStep * xStep;

            height = bottom - y;
            height = height / heightStep * heightStep + (height % heightStep != 0 ? heightStep : 0);
            if (y + height > yResolution)
                y = (yResolution - height) / yStep * yStep;

            // Makes the height at least 2, which also covers a yResolution of 0 or 1 for other
            // resolutions.
            if (height <= 1)
                height = 2;

            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Lasts until UnregisterTempAcqusition. In between, the methods listed at _tempAcqusition
        /// read their ensembles and tracker groups from this acquisition.
        /// </summary>
        public void RegisterTempAcquisition(Models.Acquisition acquisition)
        {
            _tempAcqusition = acquisition;
        }

        public void UnregisterTempAcqusition()
        {
            _tempAcqusition = null;
        }

        /// <summary>
        /// Resets one camera to its full image size. The buttons are disabled, capture stops, the
        /// ROI overlay is cleared to transparent, the hardware ROI returns to MaxImageSize and that
        /// size is stored as the user ROI. Unlike ApplyUserROI, the stored value is the requested
        /// full size rather than what AttemptROIChange returns.
        /// </summary>
        public void ClearROI(string camDesignation)
        {
            switch (camDesignation)
            {
                case "A":
                    RoiAApplyButtonEnabled = false;
                    RoiAClearButtonEnabled = false;
                    break;
                case "B":
                    RoiBApplyButtonEnabled = false;
                    RoiBClearButtonEnabled = false;
                    break;
            }
            App.HardwareInterface.StopCapture();
            switch (camDesignation)
            {
                case "A":
                    var maxRoiA = CameraPair.CameraA.CameraSettings.MaxImageSize;
                    RoiOverlayA.FillRectangle(0, 0, maxRoiA.Width, maxRoiA.Height, Colors.Transparent);
                    // Shifting the cluster regions back into the full frame happens inside this
                    // call, through the same offset rule as any other ROI change.
                    AttemptROIChangeCameraA(maxRoiA);
                    OnPropertyChanged("ROIAApplied");
                    if (App.ActiveSession != null)
                    {
                        LocationDefinition ldA = App.ActiveSession.LocDefinitions.FirstOrDefault(def => def.CameraPairId == CameraPair.Pair.Id);
                        if (ldA != null)
                            ldA.CameraAUserROI = maxRoiA;
                        App.ActiveSession.Save();
                    }
                    break;
                case "B":
                    var maxRoiB = CameraPair.CameraB.CameraSettings.MaxImageSize;
                    RoiOverlayB.FillRectangle(0, 0, maxRoiB.Width, maxRoiB.Height, Colors.Transparent);
                    AttemptROIChangeCameraB(maxRoiB);
                    OnPropertyChanged("ROIBApplied");
                    if (App.ActiveSession != null)
                    {
                        LocationDefinition ldB = App.ActiveSession.LocDefinitions.FirstOrDefault(def => def.CameraPairId == CameraPair.Pair.Id);
                        if (ldB != null)
                            ldB.CameraBUserROI = maxRoiB;
                        App.ActiveSession.Save();
                    }
                    break;
            }
            App.HardwareInterface.StartCapture();
            RegisterSortQuality(App.ActiveSession?.ActiveAcquisition, false);
        }

        /// <summary>
        /// Binds the shared routine to camera A: its settings, FrameSizeA as the size target, and
        /// selectors for the ensemble's camera A settings and ClusterA.
        /// </summary>
        public Rectangle AttemptROIChangeCameraA(Rectangle targetROI) => AttemptROIChange(targetROI, CameraPair.CameraA.CameraSettings, size => FrameSizeA = size, ens => ens.CameraA, ens => ens.ClusterA);
        public Rectangle AttemptROIChangeCameraB(Rectangle targetROI) => AttemptROIChange(targetROI, CameraPair.CameraB.CameraSettings, size => FrameSizeB = size, ens => ens.CameraB, ens => ens.ClusterB);
        private Rectangle AttemptROIChange(Rectangle targetROI, ICameraSettings cameraSettings, Action<Rectangle> assignImageSize, Func<Ensemble, ICameraSettings> cameraSelector, Func<Ensemble, Cluster> clusterSelector)
        {
            // Precondition: capture must be stopped, otherwise InvalidOperationException is
            // thrown. ApplyUserROI and ClearROI call StopCapture before this.
            if (App.HardwareInterface.IsCapturing)
                throw new InvalidOperationException("Can only change frame size if not capturing.");

            Rectangle originalRoi = cameraSettings.Roi;
            // An ROI equal to the current one returns at once, leaving the frame size and all
            // cluster regions untouched.
            if (originalRoi == targetROI)
                return originalRoi;

            App.HardwareInterface.SetCamROI(cameraSettings, targetROI);

            // The ROI the hardware reports after the request is taken as the truth. A mismatch
            // with the requested ROI is only written to the console, and everything below uses the
            // accepted value.
            Rectangle actualRoi = cameraSettings.Roi;
            if (actualRoi != targetROI)
            {
                Console.WriteLine($"Attempted to change camera {cameraSettings.SerialNumber} ROI " +
                                        $"to {targetROI} but instead changed to {actualRoi}.");
            }

            // The frame size becomes the accepted ROI size at the origin. Assigning it through the
            // delegate rebuilds the overlays when the size changed.
            var imageSize = new Rectangle(new Point(0, 0), actualRoi.Size);
            assignImageSize(imageSize);

            // A registered temporary acquisition takes priority over the session's active one.
            // With neither, only the hardware and frame size were changed.
            var acquisition = _tempAcqusition ?? App.ActiveSession?.ActiveAcquisition;

            // For any searches currently in progress, translate those regions to the
            // new image frame and update the viewports.
            if (acquisition == null) return actualRoi;

            // Region coordinates are relative to the ROI origin, so they move by the old origin
            // minus the new one. For example, going from an ROI at (0,0) to one at (96,50) gives
            // an offset of (-96,-50), and a search region at (200,100) moves to (104,50).
            var correctionOffset = new Point(originalRoi.X - actualRoi.X, originalRoi.Y - actualRoi.Y);
            // Only clusters on ensembles whose selected camera has this camera's serial number are
            // changed. Their saved threshold points are reset, and their processor image size
            // follows the new frame.
            foreach (var cluster in acquisition.EnsembleCollection.Where(ensemble => cameraSelector(ensemble).SerialNumber == cameraSettings.SerialNumber).Select(clusterSelector))
            {
                cluster.ResetSavedThreasholdPoints();

                cluster.ProcessorSettings.ImageSize = imageSize;

                // Rectangle is a struct, so Offset changes the local copy that is returned. A
                // shifted rectangle whose IsEmpty is true is replaced by the whole image.
                Rectangle UpdateRegion(Rectangle region)
                {
                    region.Offset(correctionOffset);
                    return region.IsEmpty ? imageSize : region;
                }
                cluster.SearchRegion= UpdateRegion(cluster.SearchRegion);
                cluster.FoundRegion = UpdateRegion(cluster.FoundRegion);
                cluster.ConfirmedRegion = UpdateRegion(cluster.ConfirmedRegion);
            }

            return actualRoi;
        }
        /// <summary>
        /// Runs one preview refresh. Before the dispatcher call it only builds queries and copies
        /// the buffer pointers; all bitmap and binding work runs synchronously inside
        /// Dispatcher.Invoke, so _isDrawingCameraFrames stays set until the UI work ends. It
        /// returns at once while a previous tick is still drawing, while no one observes the view,
        /// or when there is neither a session nor a temporary acquisition.
        /// </summary>
        public void BufferTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            if (_isDrawingCameraFrames || !IsInView) return;

            try
            {
                _isDrawingCameraFrames = true;

                ICameraSettings cameraA = CameraPair.CameraA.CameraSettings;
                ICameraSettings cameraB = CameraPair.CameraB.CameraSettings;
                if (App.ActiveSession == null && _tempAcqusition == null)
                {
                    return;
                }
                // A registered temporary acquisition takes priority over the session's active
                // acquisition as the ensemble source.
                var ensembleCollection = _tempAcqusition == null ? 
                    App.ActiveSession.ActiveAcquisition.EnsembleCollection : 
                    _tempAcqusition.EnsembleCollection;
                // Ensembles are matched to this pair by comparing camera settings references (==
                // on an interface type compares references). These queries are deferred and only
                // run later on the dispatcher thread.
                var camAEnsembles = ensembleCollection.Where(ens => ens.CameraA == cameraA);
                var camBEnsembles = ensembleCollection.Where(ens => ens.CameraB == cameraB);
                var shapesA = new List<Point2D>();
                var shapesB = new List<Point2D>();
                // Target locations of every matching cluster, flattened into one list per camera.
                // These become the dots drawn by DrawOverlayA/B.
                shapesA = camAEnsembles.SelectMany(ens => ens.ClusterA.TargetLocations).ToList();
                shapesB = camBEnsembles.SelectMany(ens => ens.ClusterB.TargetLocations).ToList();
                
                // The pointers are copied to locals so the delegate uses the values read on this
                // tick.
                var frameBufferA = _frameBufferA;
                var frameBufferB = _frameBufferB;
                Application.Current.Dispatcher.Invoke(delegate
                {
                    if (frameBufferA != IntPtr.Zero && frameBufferB != IntPtr.Zero)
                    {
                        // 0 is passed when ShowBinary is off. With it on, the first matching
                        // cluster's threshold is used, or 128 when there is no cluster or no
                        // processor settings.
                        CurrentThresholdA = CurrentThresholdB = 0;
                        if (ShowBinary)
                        {
                            CurrentThresholdA = camAEnsembles.Select(ens => ens.ClusterA).FirstOrDefault()?.ProcessorSettings?.Threshold ?? 128;
                            CurrentThresholdB = camBEnsembles.Select(ens => ens.ClusterB).FirstOrDefault()?.ProcessorSettings?.Threshold ?? 128;
                        }

                        // While importing, the camera bitmaps keep their last content, but
                        // overlays and readouts still update.
                        if (!MainViewModel.Current.AppManager.AppIsImporting)
                        {
                            CameraABitmap = ImageUtiliies.PtrToWriteableBitmap(frameBufferA, cameraA.Roi, cameraA.ROIOffset,CurrentThresholdA, CameraABitmap);
                            CameraBBitmap = ImageUtiliies.PtrToWriteableBitmap(frameBufferB, cameraB.Roi, cameraB.ROIOffset,CurrentThresholdB, CameraBBitmap);
                        }
                    }

                    if(ShowOverlay)
                        UpdateOverlays(shapesA, shapesB, OverlayMode);

                    // With any overlay state other than None, tracking boxes are drawn for the
                    // ensembles linked to this pair. None clears both box overlays instead.
                    if(CurrentTrackerOverlayState != UIOverlayState.None)
                        DrawROIs(ensembleCollection.Where(ens => ens.LinkedCameraId == CameraPair.Pair.Id).ToList(), OverlayMode);
                    else{
                        if(TrackingRoiOverlayA != null){
                            Application.Current.Dispatcher.Invoke(delegate
                            {
                                    TrackingRoiOverlayA.Clear();
                            });
                        }
                        if(TrackingRoiOverlayB != null){
                            Application.Current.Dispatcher.Invoke(delegate
                            {
                                    TrackingRoiOverlayB.Clear();
                            });
                        }
                    }

                    OnPropertyChanged(nameof(FrameRate));
                    OnPropertyChanged(nameof(HardwareFramerateTxt));
                    OnPropertyChanged(nameof(CameraAExposure));
                    OnPropertyChanged(nameof(CameraBExposure));

                    // Each tick recomputes the scale warnings, raises the position and transform
                    // notifications and then recomputes match quality, all on the dispatcher
                    // thread.
                    UpdateBlobScale();
                    UpdateDotScale();
                    ChangePositionText();
                    UpdateAxisDrawings();
                    
                    UpdateMatchQuality();
                });
            }
            finally
            {
                // Cleared on early return and on exceptions alike, so a failed tick does not block
                // the following ones.
                _isDrawingCameraFrames = false;
            }
        }
        public void ChangePositionText()
        {
            OnPropertyChanged(nameof(TrackingPosX));
            OnPropertyChanged(nameof(TrackingPosY));
            OnPropertyChanged(nameof(TrackingPosZ));
            OnPropertyChanged(nameof(TrackingRotX));
            OnPropertyChanged(nameof(TrackingRotY));
            OnPropertyChanged(nameof(TrackingRotZ));
        }
       public void UpdateAxisDrawings()
        {
            OnPropertyChanged(nameof(TrackingTransform ));
            OnPropertyChanged(nameof(ReferenceTransform ));
        }
        /// <summary>
        /// Runs on the dispatcher. With one group both directions are off; otherwise previous is
        /// allowed above index 0 and next below the last index. Example with three groups: with the
        /// second active, both are enabled; with the third active, only previous is enabled.
        /// </summary>
        public void UpdateTGNavBools() {
            Application.Current.Dispatcher.Invoke(() => {
                if(ActiveTrackerGroup != null) {
                    if(TrackerGroups.Count() == 1) {
                        CanNavToPrevTracker = false;
                        CanNavToNextTracker = false;
                    }
                    else {
                        var indexOfActive = TrackerGroups.IndexOf(ActiveTrackerGroup);
                        if(indexOfActive > 0)
                            CanNavToPrevTracker = true;
                        else CanNavToPrevTracker = false;
                        if (indexOfActive < TrackerGroups.IndexOf(TrackerGroups.Last()))
                            CanNavToNextTracker = true;
                        else CanNavToNextTracker = false;
                    }
                }
                else {
                    CanNavToNextTracker = false;
                    CanNavToPrevTracker = false;
                }
            });
        }
        #region Drawing functions
        /// <summary>
        /// Draws nothing when there is no source acquisition or its ensemble collection is empty,
        /// even if shapes were passed. The input list is copied into new points, so the caller's
        /// list is left as it was.
        /// </summary>
        private void DrawOverlayA(List<Point2D> shapes, WriteableBitmap wb)
        {
            if (App.ActiveSession == null && _tempAcqusition == null)
               return;

            var alteredShapes = new List<Point2D>();
            var ensembleCollection = _tempAcqusition == null ? 
                App.ActiveSession.ActiveAcquisition.EnsembleCollection :
                _tempAcqusition.EnsembleCollection;
            if (ensembleCollection.Count() == 0)
            {
                return;
            }
            int offset = 0;

            // X coordinates are shifted left by the ROIOffset only when it equals exactly 27. Any
            // other offset leaves them unchanged.
            if (CameraPair.CameraA.CameraSettings.ROIOffset == 27)
                offset = CameraPair.CameraA.CameraSettings.ROIOffset;

            shapes.ForEach(s => alteredShapes.Add(new Point2D(s.X - offset, s.Y)));

            DrawShapes(alteredShapes, wb);
        }

        /// <summary>
        /// Same steps as DrawOverlayA, using camera B's settings.
        /// </summary>
        private void DrawOverlayB(List<Point2D> shapes, WriteableBitmap wb)
        {
            if (App.ActiveSession == null && _tempAcqusition == null)
                return;

            var alteredShapes = new List<Point2D>();
            var ensembleCollection = _tempAcqusition == null ? 
                App.ActiveSession.ActiveAcquisition.EnsembleCollection :
                _tempAcqusition.EnsembleCollection;
            if (ensembleCollection.Count() == 0)
            {
                return;
            }

            int offset = 0;

           if(CameraPair.CameraB.CameraSettings.ROIOffset == 27)
                offset = CameraPair.CameraB.CameraSettings.ROIOffset;

            shapes.ForEach(s => alteredShapes.Add(new Point2D(s.X - offset, s.Y)));


            DrawShapes(alteredShapes,  wb);
        }
        /// <summary>
        /// Dots are drawn only in the OrangeBoxWGreenDot overlay state. Any other state leaves the
        /// target overlay without dots.
        /// </summary>
        private void DrawShapes(List<Point2D> shapes, WriteableBitmap wb)
        {
            if (CurrentTrackerOverlayState == UIOverlayState.OrangeBoxWGreenDot)
            {
                DrawGreenDots(shapes, wb);
            }
        }

        /// <summary>
        /// Draws a marker for each shape. The first shape in the list gets an orange square with a
        /// transparent middle. The rest use shapeType, set to Circle here, so each becomes a ring
        /// in the resource color.
        /// </summary>
        public void DrawGreenDots(List<Point2D> shapes, WriteableBitmap wb)
        {
            var dotBorder = System.Windows.Media.Colors.Orange;
            var dotInterior = ((SolidColorBrush)Application.Current.FindResource("CloseEZMColor")).Color;
            
            // Color is a struct, so this sets the alpha of the local copy to 0.85 without changing
            // the application resource.
            dotInterior.ScA = .85F;
            var shapeType = ShapeType.Circle;

            var imgWidth = CameraPair.CameraA.CameraSettings.MaxImageSize.Width;
            var dotSize = 15.0;
            // The 15 px dot scales with the square root of the overlay width over camera A's full
            // width, for either camera's bitmap. For example, 648 px against 2592 px gives 15 ×
            // √0.25 = 7.5, so the radius is 3.75. At 96 dpi, wb.Width equals the pixel width.
            dotSize = dotSize * Math.Sqrt(wb.Width / (double)imgWidth);

            var dotRadius = dotSize / 2;

            foreach (var shape in shapes)
            {
                int shapeIndex = shapes.IndexOf(shape);

                if (shapeIndex == 0)
                {
                    wb.FillRectangle((int)(shape.X - dotRadius), (int)(shape.Y - dotRadius), (int)(shape.X + dotRadius), (int)(shape.Y + dotRadius), dotBorder);
                    wb.FillRectangle((int)(shape.X - dotRadius/2), (int)(shape.Y - dotRadius / 2), (int)(shape.X + dotRadius / 2), (int)(shape.Y + dotRadius / 2), Colors.Transparent);
                    continue;
                }
                // The inner ellipse of half the radius is filled transparent, cutting a hole so
                // the image shows through the ring.
                switch (shapeType)
                {
                    case ShapeType.Circle:
                        wb.FillEllipse((int)(shape.X - dotRadius), (int)(shape.Y - dotRadius), (int)(shape.X + dotRadius), (int)(shape.Y + dotRadius), dotInterior);
                        wb.FillEllipse((int)(shape.X - dotRadius/2), (int)(shape.Y - dotRadius / 2), (int)(shape.X + dotRadius / 2), (int)(shape.Y + dotRadius / 2), Colors.Transparent);
                        break;
                    case ShapeType.CircleFilled:
                        wb.FillEllipse((int)(shape.X - dotRadius), (int)(shape.Y - dotRadius), (int)(shape.X + dotRadius), (int)(shape.Y + dotRadius), dotInterior);
                        break;
                    case ShapeType.Square:
                        wb.DrawRectangle((int)(shape.X - dotRadius), (int)(shape.Y - dotRadius), (int)(shape.X + dotRadius), (int)(shape.Y + dotRadius), dotBorder);
                        break;
                    case ShapeType.SquareFilled:
                        wb.FillRectangle((int)(shape.X - dotRadius), (int)(shape.Y - dotRadius), (int)(shape.X + dotRadius), (int)(shape.Y + dotRadius), dotBorder);
                        break;
                    
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        
        /// <summary>
        /// Pause returns without touching the overlays. Otherwise both box overlays are cleared and
        /// redrawn on the dispatcher thread from the given ensembles, merged with the active
        /// acquisition's tracker groups, using the current overlay state.
        /// </summary>
        public void DrawROIs(IEnumerable<Ensemble> ensembles, OverlayMode overlayMode = OverlayMode.Continuous) {
            if(overlayMode == OverlayMode.Pause)
               return;
            
            Application.Current.Dispatcher.Invoke(() => {
                TrackingRoiOverlayA.Clear();
                TrackingRoiOverlayB.Clear();
                // Two rectangles whose widths and heights each differ by at most 5 px count as
                // equal; otherwise they are ordered by area. For example, 100x100 and 104x103 are
                // equal, while 100x100 sorts below 110x100 (10000 < 11000).
                var comparerROIAreas = Comparer<Rectangle>.Create((lhs, rhs) => {
                    if (Math.Abs(lhs.Width - rhs.Width) <= 5 && Math.Abs(lhs.Height - rhs.Height) <= 5)
                        return 0;
                    else return (lhs.Width * lhs.Height).CompareTo(rhs.Width * rhs.Height);
                });

                // The join only keeps ensembles that are already in the given list, but it orders
                // them by tracker group. Distinct keeps the first occurrence, so the result lists
                // grouped ensembles first and any others after them. That order sets the line
                // order and the box numbers.
                var acq = App.ActiveSession?.ActiveAcquisition;
                if(acq != null) { //Lets use the current active acqusition's ensembles.
                    var allEnsembles = acq.TrackerGroupCollection  //grab all trackers and get thier ids
                    .SelectMany(trackerGroup => trackerGroup.ListOfTrackerID, (trackerGroup, trackerId) => new {trackerGroup, trackerId}) //grab ensembles that contain those ids 
                    .Join(ensembles, a => a.trackerId, ensemble => ensemble.LinkedTrackerId, (a, ensemble) => ensemble); //and provide back a single collection to work with.
                    var extraEnsembles = allEnsembles.Concat(ensembles); //Make sure we have ones that were added this cycle for safety.
                    ensembles = extraEnsembles.Distinct(); //making sure there are no duplicates.
                }

                // Numbers are drawn this many pixels above the top edge of their box.
                var numberPadding = 40;

                DrawROIs(TrackingRoiOverlayA, CameraPair.CameraA.CameraSettings.MaxImageSize, ens => ens.ClusterA, CurrentTrackerOverlayState);
                DrawROIs(TrackingRoiOverlayB, CameraPair.CameraB.CameraSettings.MaxImageSize, ens => ens.ClusterB, CurrentTrackerOverlayState);
                
                // Draws one camera's overlay. Box coordinates are search regions in frame pixels,
                // while border thickness scales with the overlay's size relative to the camera's
                // full image.
                void DrawROIs(WriteableBitmap overlayBitmap, Rectangle defaultROI, Func<Ensemble, Cluster> clusterSelector, UIOverlayState overlayState)
                {
                    var overlayRectangle = new Rectangle {Width = overlayBitmap.PixelWidth, Height = overlayBitmap.PixelHeight};
                    var scaleFactor = Math.Max((double) overlayRectangle.Width / defaultROI.Width,
                        (double) overlayRectangle.Height / defaultROI.Height);

                    // Scale is the larger of the width and height ratios. For example, a 1296x1024
                    // overlay against a 2592x2048 sensor gives 0.5, so the border is 8 × 0.5 = 4
                    // px, and it never drops below 1 px.
                    var roiBorderThickness = Math.Max(1, (int) (ROI_BOX_THICKNESS_DEFAULT * scaleFactor));
                    var ensembleCluster = ensembles.Select(ensemble =>
                    {
                        var cluster = clusterSelector(ensemble);
                        // Each search region is grown by the border thickness and then cut to the
                        // overlay, so the border sits outside the region and no box extends past
                        // the bitmap.
                        var clampedROI = cluster.SearchRegion;
                        clampedROI.Inflate(roiBorderThickness, roiBorderThickness);
                        clampedROI.Intersect(overlayRectangle);
                        return new
                        {
                            ensemble,
                            clampedROI
                        };
                    }).Select(i => (i.ensemble, i.clampedROI)).ToArray();
                    // Largest boxes come first. OrderByDescending is stable, so boxes the comparer
                    // treats as equal keep their earlier order, and smaller boxes drawn later keep
                    // their borders visible on top.
                    var descendingAreaROIDictionary =
                        ensembleCluster.OrderByDescending(pair => pair.clampedROI, comparerROIAreas)
                            .ToArray();



                    //put lines between tracking boxes.
                    if(overlayState == UIOverlayState.OrangeBoxWLines) { //draw tracker connections
                        // Connects the centres of consecutive boxes in ensembleCluster order, not
                        // in area order. With n boxes this draws n - 1 lines.
                        for(var i = 0; i < ensembleCluster.Length; i++) {
                            Rectangle ROIBoundry0 = ensembleCluster[i].clampedROI;
                            if (i < ensembleCluster.Length - 1) {
                                int centerXB0 = (int)(ROIBoundry0.X + ROIBoundry0.Width * 0.5);
                                int centerYB0 = (int)(ROIBoundry0.Y + ROIBoundry0.Height * 0.5);
                                Rectangle ROIBoundry1 = ensembleCluster[i + 1].clampedROI;
                                int centerXB1 = (int)(ROIBoundry1.X + ROIBoundry1.Width * 0.5);
                                int centerYB1 = (int)(ROIBoundry1.Y + ROIBoundry1.Height * 0.5);
                                overlayBitmap.DrawLineAa(centerXB0, centerYB0, centerXB1, centerYB1, Colors.Orange, 5);
                            }
                        }
                    }

                    // Each box is filled solid in its border color, then its interior, shrunk by
                    // the border thickness, is filled transparent. A box too small for an interior
                    // stays solid.
                    foreach (var (ensemble, roi) in descendingAreaROIDictionary)
                    {
                        //drawTrack the readings that meet the threshold.
                        
                        var threasholdValue = clusterSelector(ensemble).ProcessorSettings.ThresholdSearchMode;
                        // ThresholdSearchMode 0 and Doublethreshold give orange, and any other
                        // mode gives orange-red.
                        var borderColor = threasholdValue == 0 ? Colors.Orange : threasholdValue == ThreasholdSearchMode.Doublethreshold ? Colors.Orange : Colors.OrangeRed;
                        overlayBitmap.FillRectangle(roi.Left, roi.Top, roi.Right, roi.Bottom,borderColor);
                        roi.Inflate(-roiBorderThickness, -roiBorderThickness);
                        if (roi.Width > 0 && roi.Height > 0)
                        {
                            overlayBitmap.FillRectangle(roi.Left, roi.Top, roi.Right, roi.Bottom, Colors.Transparent);
                        }
                    }

                    // Draws a zero-degree line and one colored line to each cloud ensemble, with
                    // red marking angle gaps close to the sort limit.
                    if(overlayState == UIOverlayState.OrangeBoxWCloudAngleLines) {
                        //Get trackergroups from the newly sorted session and only draw lines for clouds.
                        var trackerGroups = App.ActiveSession?.ActiveAcquisition?.TrackerGroupCollection ?? Enumerable.Empty<TrackerGroup>();
                        // Called on every draw in this state. It resets IsCloudSorted on the cloud
                        // ensembles and, through RegisterSortQuality, overwrites
                        // NominalSortQuality from the shown active match quality whenever that
                        // text parses.
                        ReSortCloudTrackers();
                        // Groups without AbsoluteAngles are skipped. The two joins keep
                        // ensembleCluster's order and pair each box with its group's absolute
                        // angle by ensemble.
                        foreach(var cloudTrackerGroup in trackerGroups.Where(tg => tg.Type == TrackerGroupType.Cloud)) {
                            if(cloudTrackerGroup.AbsoluteAngles == null)
                                continue;
                            //Remap the cloud tracker group to the ensembles in the dictionary.
                            var CloudEnsembles = ensembleCluster
                                .Join(cloudTrackerGroup.ListOfTrackerID, pair => pair.Item1.LinkedTrackerId, tracker => tracker,
                                    (pair, tracker) => pair).ToArray();
                            //Pick out the angles for the ensembles for the cloud tracker group.
                            var CloudEnsemblesAngle = CloudEnsembles
                                .Join(cloudTrackerGroup.AbsoluteAngles, pair => pair.ensemble, ensembleAnglePair => ensembleAnglePair.Key,
                                    (pair, ensembleAnglePair) => (pair.clampedROI, ensembleAnglePair.Value)).ToArray();

                            // A group with no boxes on this camera is skipped. The first joined
                            // box is the anchor for every line of the group.
                            if (CloudEnsembles.Length == 0) {
                                continue;
                            }

                            var cluster = clusterSelector(CloudEnsembles[0].ensemble);
                            Vector yVector = new Vector(0, 0);

                            //Ensure the cluster has four corners
                            if(cluster.CornerLocations == null || cluster.CornerLocations.Count() != 4)//add first and last corners to calculate the length
                                continue;

                            // The zero-degree direction runs from corner 1 to corner 0 of the
                            // first cluster, stretched five times. For example, corners (100,200)
                            // and (100,180) give (0,20) × 5 = (0,100), so from a box centre at
                            // (150,150) the magenta line ends at (150,250).
                            yVector.X = (cluster.CornerLocations[0].X - cluster.CornerLocations[1].X);
                            yVector.Y = (cluster.CornerLocations[0].Y - cluster.CornerLocations[1].Y);

                            yVector *= CLOUD_GROUP_ZERO_DEGREE_LINE_SCALING_FACTOR;

                            var identifyCloudTrackingGroup = CloudEnsembles[0].clampedROI;

                            //Get first ensemble roi
                            int centerX = (int)(identifyCloudTrackingGroup.X + identifyCloudTrackingGroup.Width * 0.5);
                            int centerY = (int)(identifyCloudTrackingGroup.Y + identifyCloudTrackingGroup.Height * 0.5);

                            Vector boxCenter = new Vector(centerX, centerY);
                            Vector lineEnd = new Vector(0, 0); 
                            lineEnd = boxCenter + yVector;
                            overlayBitmap.DrawLineAa(centerX, centerY, (int)lineEnd.X, (int)lineEnd.Y, Colors.Magenta, 5);


                            // currentAngle starts at the first angle minus -3, that is first + 3.
                            // Inside the loop it then carries the previous step's angle
                            // difference.
                            var currentAngle = CloudEnsemblesAngle.Length > 0 ? (CloudEnsemblesAngle[0].Item2 - NEGATIVE_ALLOWANCE) : 0;

                            for(var i = 0; i < CloudEnsemblesAngle.Length; i++) {
                                (Rectangle rect, double absoluteAngle) = CloudEnsemblesAngle[i];
                                var centerCloudEnsemble = new {
                                        centerX = (int)(rect.X + rect.Width * 0.5),
                                        centerY = (int)(rect.Y + rect.Height * 0.5)
                                        };
                                    var warningLineColor = Colors.Green;
                                double angleDifference;
                                // Trace with angles 0, 10, 13, 357. At i=0 the start value is 3
                                // (not in [0, 0.5)) and the gap is 10, so the line is green. At
                                // i=1 the gap 13 - 10 = 3 falls in (2.5, 3.5), so it is red. At
                                // i=2 the previous gap 3 is carried over, so it is red. At the
                                // last index, 357 - 357 = 0 lies in [0, 0.5), so it is red.
                                if(i == CloudEnsemblesAngle.Length - 1) {
                                        angleDifference = 357-absoluteAngle;
                                        if((currentAngle > MIN_WARN_ANGLE && currentAngle < MAX_WARN_ANGLE) || angleDifference >= 0 && angleDifference < WARNING_RADIUS ) {
                                            warningLineColor = Colors.Red;
                                        }
                                }
                                else {
                                    // The first entry checks the start value against [0, 0.5),
                                    // while the middle entries check the carried gap against (2.5,
                                    // 3.5). Both also check their own gap to the next angle.
                                    if(i == 0) {
                                        angleDifference = CloudEnsemblesAngle[i + 1].Item2 - absoluteAngle;
                                        if ((currentAngle >= 0 && currentAngle < WARNING_RADIUS) || (angleDifference > MIN_WARN_ANGLE && angleDifference < MAX_WARN_ANGLE)) {
                                            warningLineColor = Colors.Red;
                                        }
                                    }
                                    else {
                                        angleDifference = CloudEnsemblesAngle[i + 1].Item2 - absoluteAngle;
                                        if((currentAngle > MIN_WARN_ANGLE && currentAngle < MAX_WARN_ANGLE) || (angleDifference > MIN_WARN_ANGLE && angleDifference < MAX_WARN_ANGLE)) {
                                            warningLineColor = Colors.Red;
                                        }
                                    }
                                }
                                // Every line starts at the first box's centre. For i=0 it ends at
                                // that same centre.
                                overlayBitmap.DrawLineAa(centerX, centerY, centerCloudEnsemble.centerX, centerCloudEnsemble.centerY,warningLineColor, 5);
                                currentAngle = angleDifference;
                            }
                        }
                    }
                    // Draws only the magenta zero-degree line for each cloud group with a
                    // four-corner first cluster. Unlike the cloud angle view, it does not need
                    // AbsoluteAngles and does not resort.
                    if (overlayState == UIOverlayState.StaticCenterTrackerOrientation) {

                        //Bring in any added cloud points to the overlay and clear any not valid
                        var trackerGroups = App.ActiveSession?.ActiveAcquisition?.TrackerGroupCollection ?? Enumerable.Empty<TrackerGroup>();
                        foreach (var cloudTrackerGroup in trackerGroups.Where(tg => tg.Type == TrackerGroupType.Cloud))
                        {
                            //Remap the cloud tracker group to the ensembles in the dictionary.
                            var CloudEnsembles = ensembleCluster
                                .Join(cloudTrackerGroup.ListOfTrackerID, pair => pair.Item1.LinkedTrackerId, tracker => tracker,
                                    (pair, tracker) => pair).ToArray();

                            if (CloudEnsembles.Length == 0)
                            {
                                continue;
                            }

                            var cluster = clusterSelector(CloudEnsembles[0].ensemble);
                            Vector yVector = new Vector(0, 0);

                            //Ensure the cluster has four corners
                            if (cluster.CornerLocations == null || cluster.CornerLocations.Count() != 4)//add first and last corners to calculate the length
                                continue;

                            yVector.X = (cluster.CornerLocations[0].X - cluster.CornerLocations[1].X);
                            yVector.Y = (cluster.CornerLocations[0].Y - cluster.CornerLocations[1].Y);

                            yVector *= CLOUD_GROUP_ZERO_DEGREE_LINE_SCALING_FACTOR;

                            var identifyCloudTrackingGroup = CloudEnsembles[0].clampedROI;

                            //Get first ensemble roi
                            int centerX = (int)(identifyCloudTrackingGroup.X + identifyCloudTrackingGroup.Width * 0.5);
                            int centerY = (int)(identifyCloudTrackingGroup.Y + identifyCloudTrackingGroup.Height * 0.5);

                            Vector boxCenter = new Vector(centerX, centerY);
                            Vector lineEnd = new Vector(0, 0);
                            lineEnd = boxCenter + yVector;
                            overlayBitmap.DrawLineAa(centerX, centerY, (int)lineEnd.X, (int)lineEnd.Y, Colors.Magenta, 5);
                        }
                    }

                    // Numbers are each box's index in ensembleCluster order, which also appear in
                    // the cloud angle view.
                    if(overlayState == UIOverlayState.OrangeBoxWNumbers || overlayState == UIOverlayState.OrangeBoxWCloudAngleLines) { //Draw numbers on boxes
                        for (var index = 0; index < ensembleCluster.Length; index++)
                        {
                            var roi = ensembleCluster[index].clampedROI;
                            var position = new Point(roi.Left, roi.Top - numberPadding);

                            // A label that would start above the top of the bitmap is skipped
                            // rather than moved.
                            if (position.Y < 0) //aka return when it wont be visable on the screen.
                                continue;

                            try
                            {
                                // The WPF back buffer is wrapped in a GDI+ Bitmap of the same
                                // stride, and Format32bppArgb has the same byte layout as Bgra32,
                                // so text is drawn straight into the overlay's memory. The bitmap
                                // has to stay locked until Unlock in finally.
                                overlayBitmap.Lock();
                                Size measuredStringSize;
                                using (var overlayImage = new Bitmap(overlayBitmap.PixelWidth, overlayBitmap.PixelHeight,
                                    overlayBitmap.BackBufferStride, PixelFormat.Format32bppArgb,
                                    overlayBitmap.BackBuffer))
                                {
                                    using (var graphics = Graphics.FromImage(overlayImage))
                                    {
                                        graphics.PageUnit = GraphicsUnit.Pixel;
                                        using (var font = new Font("Tahoma", 25))
                                        {
                                            var numberString = index.ToString();
                                            measuredStringSize = Size.Truncate(graphics.MeasureString(numberString, font, position,StringFormat.GenericDefault));
                                            graphics.DrawString(numberString, font, Brushes.Orange, position);
                                        }
                                    }
                                }

                                // The measured text area is cut to the overlay before it is marked
                                // dirty, because AddDirtyRect needs a rectangle inside the bitmap.
                                var dirtyRect = new Rectangle {Location = position, Size = measuredStringSize};
                                dirtyRect.Intersect(overlayRectangle);
                                overlayBitmap.AddDirtyRect(new Int32Rect(dirtyRect.X, dirtyRect.Y, dirtyRect.Width, dirtyRect.Height));
                            }
                            finally
                            {
                                overlayBitmap.Unlock();
                            }
                        }
                    } else if (overlayState == UIOverlayState.OrangeBoxWNames) {   //Draw tracked object names on boxes.
                        // Names are looked up per ensemble for this pair. One box can carry
                        // several names, which are stacked upward above it.
                        var trackedObjectNameLookup = TrackedObjectName.LookupByEnsemble(CameraPair.Pair);
                        var roisAndTrackedObjectNames = ensembleCluster.Select(Pair => new {
                            Pair,
                            TrackedObjectNames = trackedObjectNameLookup[Pair.ensemble].ToArray()
                        }).Select(x => (x.Pair.clampedROI, x.TrackedObjectNames));
                        
                        
                        try
                        {
                            overlayBitmap.Lock();
                            using (var font = new Font("Tahoma", 20))
                            {
                                using (var overlayImage = new Bitmap(overlayBitmap.PixelWidth, overlayBitmap.PixelHeight, overlayBitmap.BackBufferStride, PixelFormat.Format32bppArgb, overlayBitmap.BackBuffer))
                                {
                                    using (var graphics = Graphics.FromImage(overlayImage))
                                    {
                                        graphics.PageUnit = GraphicsUnit.Pixel;

                                        foreach (var (roi, trackedObjectNames) in roisAndTrackedObjectNames)
                                        {
                                            // The first caption sits one font height above the box
                                            // and may run to the right edge of the overlay. Each
                                            // later name moves one font height higher.
                                            var captionBound = new Rectangle
                                            {
                                                X = roi.X,
                                                Y = roi.Y - font.Height,
                                                Width = overlayRectangle.Right - roi.Left,
                                                Height = font.Height
                                            };

                                            foreach (var trackedObjectName in trackedObjectNames)
                                            {
                                                var measured = new Rectangle
                                                {
                                                    Location = captionBound.Location,
                                                    Size = Size.Ceiling(graphics.MeasureString(trackedObjectName, font, captionBound.Size))
                                                };
                                                

                                                graphics.DrawString(trackedObjectName, font, Brushes.Orange, measured);
                                                measured.Intersect(overlayRectangle);
                                                // Stacking stops for a box once a caption lies
                                                // wholly outside the overlay; the text drawn there
                                                // is clipped anyway.
                                                if (measured.Size.IsEmpty)
                                                    break;
                                                
                                                overlayBitmap.AddDirtyRect(new Int32Rect(measured.X, measured.Y, measured.Width, measured.Height));
                                                captionBound.Offset(0, -font.Height);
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
                }
            });
        }
        /// <summary>
        /// Identity when there is neither a session nor a temporary acquisition. With a session, it
        /// returns the FinalTransformation of the first group listed in this pair's location
        /// definition. With only a temporary acquisition, it returns the first group's
        /// transformation. With no match, it returns a matrix of all -1.
        /// </summary>
        private Matrix4x4 GetFirstTrackerPosition(){
            if(App.ActiveSession == null && _tempAcqusition == null)
            {
                    return Matrix4x4.Identity;
            }

            var trackerGroups = _tempAcqusition == null ? 
                App.ActiveSession.ActiveAcquisition.TrackerGroupCollection : 
                _tempAcqusition.TrackerGroupCollection;
            foreach(var trackerGroup in trackerGroups){
                if(App.ActiveSession != null){
                    if(App.ActiveSession.LocDefinitions.First(ld => ld.CameraPairId == CameraPair.Pair.Id).TrackerGroupIds.Contains(trackerGroup.Id))
                        return trackerGroup.FinalTransformation;
                }
                else return trackerGroup.FinalTransformation;
            }
            return new Matrix4x4(-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1);
        }

        /// <summary>
        /// Steps one group back. It does nothing without an active group, without groups, or when
        /// the first group is already active.
        /// </summary>
        private void NavToPrevTrackerGroup()
        {
            if ((ActiveTrackerGroup == null || TrackerGroups == null) || TrackerGroups.Count == 0)
                return;
                
            var selectedTrackerIndex = TrackerGroups.IndexOf(ActiveTrackerGroup);
            var prevTrackerIndex = selectedTrackerIndex - 1;
            
            if (prevTrackerIndex < 0)
            {
                return;
            }
        
            ActiveTrackerGroup = TrackerGroups[prevTrackerIndex];
        }

        /// <summary>
        /// Without an active group it selects the first group. At the last group it reassigns the
        /// last one, so the position stays the same.
        /// </summary>
        private void NavToNextTrackerGroup()
        {
            if (ActiveTrackerGroup == null && (TrackerGroups == null || TrackerGroups.Count == 0))
                return;
            if (ActiveTrackerGroup == null)
            {
                ActiveTrackerGroup = TrackerGroups.First();
                return;
            }
            
            var selectedTrackerIndex = TrackerGroups.IndexOf(ActiveTrackerGroup);
            var nextTrackerIndex = selectedTrackerIndex + 1;
            if (nextTrackerIndex >= TrackerGroups.Count)
            {
                ActiveTrackerGroup = TrackerGroups.Last();
                return;
            }

            ActiveTrackerGroup = TrackerGroups[nextTrackerIndex];
        }

        /// <summary>
        /// If the current state is OrangeBoxWCloudAngleLines, or the next state would be, advancing
        /// jumps to StaticCenterTrackerOrientation and hides the resort control. So this command
        /// never lands on the cloud angle state, which only ActiveSortingCloudTrackers enters.
        /// </summary>
        private void AdvanceTrackerOverlayState()
        {
            if(CurrentTrackerOverlayState == UIOverlayState.OrangeBoxWCloudAngleLines || CurrentTrackerOverlayState.Next() == UIOverlayState.OrangeBoxWCloudAngleLines)
            {
                CurrentTrackerOverlayState = UIOverlayState.StaticCenterTrackerOrientation;
                ShowResort = false;
            }else CurrentTrackerOverlayState = CurrentTrackerOverlayState.Next();
        }

        private void AdvanceSettingState() {
            ViewableSettingState = ViewableSettingState.Next();
        }
        /// <summary>
        /// Toggle. Entering saves the current overlay state, switches to the cloud angle view and
        /// shows the resort control. Leaving restores the saved state, hides the control and stores
        /// the shown active match quality as the nominal sort quality.
        /// </summary>
        public void ActiveSortingCloudTrackers() {
            if (CurrentTrackerOverlayState != UIOverlayState.OrangeBoxWCloudAngleLines) {
                _lastOverlayeState = CurrentTrackerOverlayState;
                CurrentTrackerOverlayState = UIOverlayState.OrangeBoxWCloudAngleLines;
                ShowResort = true;
                return;
            }
            CurrentTrackerOverlayState = _lastOverlayeState;
            ShowResort = false;
            RegisterSortQuality(App.ActiveSession.ActiveAcquisition, true);
        }
        
        /// <summary>
        /// For each cloud group, all tracker ids but the first are matched to this pair's
        /// ensembles, and those ensembles get IsCloudSorted set to false. The nominal sort quality
        /// is then taken from the current display.
        /// </summary>
        public void ReSortCloudTrackers()
        {
            //set all cloud ensembles to IsCloudSorted = false
            var trackerGroups = App.ActiveSession?.ActiveAcquisition?.TrackerGroupCollection ?? Enumerable.Empty<TrackerGroup>();
            var ensembles =
                    App.ActiveSession?.ActiveAcquisition?.EnsembleCollection?.Where(ens =>
                        ens.LinkedCameraId == CameraPair.Pair.Id) ?? Enumerable.Empty<Ensemble>();

            var cloudTrackerGroups = trackerGroups.Where(trackerGroup => trackerGroup.Type == TrackerGroupType.Cloud);

            foreach (var cloudTrackerGroup in cloudTrackerGroups)
            {
                // Skip(1) leaves the ensemble of each group's first tracker id untouched.
                var cloudEnsembles = cloudTrackerGroup.ListOfTrackerID
                    .Skip(1)
                    .Join(ensembles, id => id, ens => ens.LinkedTrackerId, (id, ens) => ens);

                foreach (var ensemble in cloudEnsembles)
                {
                    ensemble.IsCloudSorted = false;
                }
            }

                RegisterSortQuality(App.ActiveSession.ActiveAcquisition, true);
        }
        /// <summary>
        /// Only the reset case does anything. It parses MaxMatchQualityOfActive and stores it as
        /// NominalSortQuality. With false, the method returns without changes.
        /// </summary>
        public void RegisterSortQuality(Models.Acquisition acq, bool isResetSortQuality)
        {
            if (isResetSortQuality)
            {
                double matchQualityValue;
                try
                {
                    // The text is the percent string from UpdateMatchQuality, so "87.50" is stored
                    // as 87.5. "N/A", or any text that fails to parse, lands in the catch block
                    // and leaves the setting as it was.
                    matchQualityValue = double.Parse(MaxMatchQualityOfActive);
                }
                catch
                {
                    return;
                }
                AppSettingsViewModel.NominalSortQuality = matchQualityValue;
            }
            
        }

       
        /// <summary>
        /// The ReSort command can run only when the active acquisition has at least one cloud
        /// tracker group; without an acquisition it cannot.
        /// </summary>
        private bool CanExecuteReSort()
        {
           var trackerGroups = App.ActiveSession?.ActiveAcquisition?.TrackerGroupCollection;
           if (trackerGroups == null)
               return false;
           if (trackerGroups.Any(tg => tg.Type == TrackerGroupType.Cloud))
               return true;
           return false;
        }

        #region Tracker Origin & Reference
        /// <summary>
        /// Projects the active tracker group's translation into each camera image with per-axis
        /// line fits, then draws a magenta ring and cross there. The projected point is cached in
        /// _xCoordA/_yCoordA/_xCoordB/_yCoordB.
        /// </summary>
        private void DrawTGOrigin(WriteableBitmap wbA, WriteableBitmap wbB)
        {
            // Decremented on every call, including calls that return early, so the stale-origin
            // window counts calls rather than successful frames.
            _tgOriginDrawFramesNum--;
            
            if(!(App.ActiveSession != null && ActiveTrackerGroup != null) 
               || App.ActiveSession.ActiveAcquisition == null)
            { return; }
            
            var acq =  App.ActiveSession.ActiveAcquisition;
            var ensembles =  acq.EnsembleCollection.Where(ens => ens.LinkedCameraId == CameraPair.Pair.Id && ActiveTrackerGroup.TrackerGroup.ListOfTrackerID.Contains(ens.LinkedTrackerId));

            var foundEnsList = new List<Ensemble>();
            // Minimum found ensembles before drawing: StructuredStarburst needs 4 that are also
            // sorted, Structured needs 3, and any other type needs 1.
            if(ActiveTrackerGroup.GroupType == TrackerGroupType.StructuredStarburst) {
                foundEnsList = ensembles.Where(x=> x.EnsembleFound && x.EnsembleSorted).ToList();
                if (foundEnsList.Count < 4) return;
            }
            else if(ActiveTrackerGroup.GroupType == TrackerGroupType.Structured) {
                foundEnsList = ensembles.Where(x=> x.EnsembleFound).ToList();
                if (foundEnsList.Count < 3) return;                
            }
            else {
                foundEnsList = ensembles.Where(x=> x.EnsembleFound).ToList();
                if(foundEnsList.Count == 0) return;
            }
            var imagePointsA = new List<Point2D>();
            var imagePointsB = new List<Point2D>();
            // A cluster flagged Uses1Nominal with targets adds its single averaged location.
            // Otherwise it adds all of its target locations, so the image point count can differ
            // from the reconstructed point count.
            foreach (var ens in foundEnsList)
            {
                if (ens.ClusterA.ProcessorSettings.Uses1Nominal && ens.ClusterA.TargetLocations.Count > 0) 
                    imagePointsA.Add(ens.ClusterA.SymAverageTargetLocation);
                else imagePointsA.AddRange(ens.ClusterA.TargetLocations);
                
                if (ens.ClusterB.ProcessorSettings.Uses1Nominal && ens.ClusterB.TargetLocations.Count > 0)
                    imagePointsB.Add(ens.ClusterB.SymAverageTargetLocation);
                else imagePointsB.AddRange(ens.ClusterB.TargetLocations);
            }
            // Reconstructed points (Recon) of the found ensembles give the X and Y values that the
            // image coordinates are fitted against.
            var triangulatedTGXYs = foundEnsList.SelectMany(ens => ens.Recon.AsEnumerable()).ToList();
            var triangulatedX = triangulatedTGXYs.Select(pt => pt.X).ToArray();
            var triangulatedY = triangulatedTGXYs.Select(pt => pt.Y).ToArray();

               var imageXA = imagePointsA.Select(pt => pt.X).ToArray();
               var imageYA = imagePointsA.Select(pt => pt.Y).ToArray();
               var imageXB = imagePointsB.Select(pt => pt.X).ToArray();
               var imageYB = imagePointsB.Select(pt => pt.Y).ToArray();

               
               // If the counts differ or there is only one point, no fit is made. The cached
               // origin from an earlier fit is drawn while the window counter is still above zero;
               // otherwise the method returns.
               if (triangulatedX.Length != imageYA.Length || triangulatedX.Length != imageXB.Length || triangulatedX.Length == 1)
                {
                    if(_tgOriginDrawFramesNum <= 0) return;
                } //checks if no points. Or if Points are Valid. --- Mostly for safety incase of Race Conditions.
                else {
                    _tgOriginDrawFramesNum = TG_ORIGIN_FRAMES_TO_DRAW_FOR;
                    // Fit.Line gives (intercept, slope) for image = intercept + slope × world,
                    // fitted separately per axis and camera. For example, world X 0 and 10 against
                    // image X 100 and 150 gives intercept 100 and slope 5, so a translation X of 4
                    // projects to 5 × 4 + 100 = 120.
                    var aSlopeXIntercept = Fit.Line(triangulatedX, imageXA);
                    var aSlopeYIntercept = Fit.Line(triangulatedY, imageYA);
                    var bSlopeXIntercept = Fit.Line(triangulatedX, imageXB);
                    var bSlopeYIntercept = Fit.Line(triangulatedY, imageYB);
                    _xCoordA = aSlopeXIntercept.Item2 * ActiveTrackerGroup.TrackerGroup.CurrentTransformation.Translation.X +
                        aSlopeXIntercept.Item1;
                    _yCoordA = aSlopeYIntercept.Item2 * ActiveTrackerGroup.TrackerGroup.CurrentTransformation.Translation.Y +
                        aSlopeYIntercept.Item1;
                    _xCoordB = bSlopeXIntercept.Item2 * ActiveTrackerGroup.TrackerGroup.CurrentTransformation.Translation.X +
                        bSlopeXIntercept.Item1;
                    _yCoordB = bSlopeYIntercept.Item2 * ActiveTrackerGroup.TrackerGroup.CurrentTransformation.Translation.Y +
                        bSlopeYIntercept.Item1;
                }
                
                var originXCoordA = _xCoordA;
                var originYCoordA = _yCoordA;
                var originXCoordB = _xCoordB;
                var originYCoordB = _yCoordB;
                
                // Negative values clamp to 0. Values beyond the frame, and NaN (which fails the <
                // 0 test), clamp to the frame's width or height, so the marker stays on the
                // bitmap.
                if (originXCoordA < 0)
                    originXCoordA = 0;
                else if (originXCoordA > FrameSizeA.Width || double.IsNaN(originXCoordA))
                    originXCoordA = FrameSizeA.Width;
                    
                if (originYCoordA < 0)
                    originYCoordA = 0;
                else if (originYCoordA > FrameSizeA.Height || double.IsNaN(originYCoordA))
                    originYCoordA = FrameSizeA.Height;
       
                // Ring from radius 20 to 25, then two 100 px bars 4 px thick crossing at the
                // origin, drawn after the ring so they pass through its cleared centre.
                wbA.FillEllipseCentered((int)originXCoordA, (int)originYCoordA, 25, 25, Colors.Magenta);
                wbA.FillEllipseCentered((int)originXCoordA, (int)originYCoordA, 20, 20, Colors.Transparent);
                wbA.FillRectangle((int)originXCoordA - 50, (int)originYCoordA - 2, (int)originXCoordA + 50, (int)originYCoordA + 2, Colors.Magenta);
                wbA.FillRectangle((int)originXCoordA - 2, (int)originYCoordA - 50, (int)originXCoordA + 2, (int)originYCoordA + 50, Colors.Magenta);
                
                if (originXCoordB < 0)
                    originXCoordB = 0;
                else if (originXCoordB > FrameSizeB.Width || double.IsNaN(originXCoordB))
                    originXCoordB = FrameSizeB.Width;
                    
                if (originYCoordB < 0)
                    originYCoordB = 0;
                else if (originYCoordB > FrameSizeB.Height || double.IsNaN(originYCoordB))
                    originYCoordB = FrameSizeB.Height;
                    
                wbB.FillEllipseCentered((int)originXCoordB, (int)originYCoordB, 25, 25, Colors.Magenta);
                wbB.FillEllipseCentered((int)originXCoordB, (int)originYCoordB, 20, 20, Colors.Transparent);
                wbB.FillRectangle((int)originXCoordB - 50, (int)originYCoordB - 2, (int)originXCoordB + 50, (int)originYCoordB + 2, Colors.Magenta);
                wbB.FillRectangle((int)originXCoordB - 2, (int)originYCoordB - 50, (int)originXCoordB + 2, (int)originYCoordB + 50, Colors.Magenta);
        }

        private void DrawReference(WriteableBitmap wbA, WriteableBitmap wbB)
        {
            if(!(App.ActiveSession != null && ActiveTrackerGroup != null) 
                || App.ActiveSession.ActiveAcquisition == null)
            { return; }
            
            var acq =  App.ActiveSession.ActiveAcquisition;
            // Without a location definition for this pair nothing is drawn. The dynamic reference
            // group is looked up by the definition's ReferenceTrackerGroupID.
            LocationDefinition locDef = App.ActiveSession.LocDefinitions.FirstOrDefault(ld => ld.CameraPairId == CameraPair.Pair.Id);
            if(locDef == null)
                return;
            var dynamicRefTG = acq.TrackerGroupCollection.FirstOrDefault(t => t.Id == locDef.ReferenceTrackerGroupID);

            // The first three rows of ReferenceTransform give the directions of the red, green and
            // blue axis lines. Since that property already negates the second column, negating
            // M12, M22 and M32 again gives back the stored values.
            var refX = ReferenceTransform.M11; 
            var refXY = -ReferenceTransform.M12;
            var refYX = ReferenceTransform.M21; 
            var refYY = -ReferenceTransform.M22;
            var refOX = ReferenceTransform.M31;
            var refOY = -ReferenceTransform.M32;
                // refDrawLength is passed as the line thickness (7 px), and refDrawScale is the
                // length in pixels of a unit axis component (90 px).
                var refDrawLength = 7;
                var refDrawScale = 90;
                if (locDef.ReferenceType == TrackerGroupReferenceType.Static)
                {
                   if(locDef == null) return;
                   if(locDef.StaticRefPxCoordA == null || locDef.StaticRefPxCoordB == null){
                       return;
                   }
                    // Static reference pixel coordinates are given in full-sensor pixels, so the
                    // current ROI origin is subtracted. For example, (1000,800) with the ROI at
                    // (96,50) becomes (904,750), which is then clamped into the frame.
                    double staticOriginCoordAX = locDef.StaticRefPxCoordA.Item1 - CameraPair.CameraA.CameraSettings.Roi.X;
                    double staticOriginCoordAY = locDef.StaticRefPxCoordA.Item2 - CameraPair.CameraA.CameraSettings.Roi.Y;
                    if (staticOriginCoordAX < 0)
                        staticOriginCoordAX = 0;
                    else if (staticOriginCoordAX > FrameSizeA.Width || double.IsNaN(staticOriginCoordAX))
                        staticOriginCoordAX = FrameSizeA.Width;
                    if (staticOriginCoordAY < 0)
                        staticOriginCoordAY = 0;
                    else if (staticOriginCoordAY > FrameSizeA.Height || double.IsNaN(staticOriginCoordAY))
                        staticOriginCoordAY = FrameSizeA.Height;
                    
                    var xLocationA = (int)(staticOriginCoordAX + refX * refDrawScale);
                    var yLocationA = (int)(staticOriginCoordAY + refXY * refDrawScale);
                    wbA.DrawLineAa((int)staticOriginCoordAX, (int)staticOriginCoordAY, xLocationA, yLocationA, Colors.Red, refDrawLength);

                    var xyLocationA = (int)(staticOriginCoordAX + refYX * refDrawScale);
                    var yyLocationA = (int)(staticOriginCoordAY + refYY * refDrawScale);
                    wbA.DrawLineAa((int)staticOriginCoordAX, (int)staticOriginCoordAY, xyLocationA, yyLocationA, Colors.Green, refDrawLength);

                    var oxLocationA = (int)(staticOriginCoordAX + refOX * refDrawScale);
                    var oyLocationA = (int)(staticOriginCoordAY + refOY * refDrawScale);
                    wbA.DrawLineAa((int)staticOriginCoordAX, (int)staticOriginCoordAY, oxLocationA, oyLocationA, Colors.Blue, refDrawLength);

                    double staticOriginCoordBX = locDef.StaticRefPxCoordB.Item1 - CameraPair.CameraB.CameraSettings.Roi.X;
                    double staticOriginCoordBY = locDef.StaticRefPxCoordB.Item2 - CameraPair.CameraB.CameraSettings.Roi.Y;
                    if (staticOriginCoordBX < 0)
                        staticOriginCoordBX = 0;
                    else if (staticOriginCoordBX > FrameSizeB.Width || double.IsNaN(staticOriginCoordBX))
                        staticOriginCoordBX = FrameSizeB.Width;
                    if (staticOriginCoordBY < 0)
                        staticOriginCoordBY = 0;
                    else if (staticOriginCoordBY > FrameSizeB.Height || double.IsNaN(staticOriginCoordBY))
                        staticOriginCoordBY = FrameSizeB.Height;
                    var xLocationB = (int)(staticOriginCoordBX + refX * refDrawScale);
                    var yLocationB = (int)(staticOriginCoordBY + refXY * refDrawScale);
                    wbB.DrawLineAa((int)staticOriginCoordBX, (int)staticOriginCoordBY, xLocationB, yLocationB, Colors.Red, refDrawLength);
                    
                    var xyLocationB = (int)(staticOriginCoordBX + refYX * refDrawScale);
                    var yyLocationB = (int)(staticOriginCoordBY + refYY * refDrawScale);
                    wbB.DrawLineAa((int)staticOriginCoordBX, (int)staticOriginCoordBY, xyLocationB, yyLocationB, Colors.Green, refDrawLength);
                    
                    var oxLocationB = (int)(staticOriginCoordBX + refOX * refDrawScale);
                    var oyLocationB = (int)(staticOriginCoordBY + refOY * refDrawScale);
                    wbB.DrawLineAa((int)staticOriginCoordBX, (int)staticOriginCoordBY, oxLocationB, oyLocationB, Colors.Blue, refDrawLength);
                  
                }
                else 
                { 
                    // The dynamic reference needs its tracker group, and every ensemble of that
                    // group on this pair must be found; otherwise nothing is drawn.
                    if(dynamicRefTG == null) return;
                    var refEnsembles =  acq.EnsembleCollection.Where(ens => ens.LinkedCameraId == CameraPair.Pair.Id && dynamicRefTG.ListOfTrackerID.Contains(ens.LinkedTrackerId));
                    if(refEnsembles.Count() == 0 || refEnsembles.Any(ens => ens.EnsembleFound == false)) {
                        return;
                    }

                    var refNomsA = refEnsembles.SelectMany(ens => ens.ClusterA.TargetLocations).ToList();
                    var refNomsB = refEnsembles.SelectMany(ens => ens.ClusterB.TargetLocations).ToList();
                    var refEnsemblesXYs = refEnsembles.SelectMany(ens => ens.Recon.AsEnumerable()).ToList();
                    var refXs = refEnsemblesXYs.Select(pt => pt.X).ToArray();
                    var refFXs = refEnsemblesXYs.Select(pt => pt.Y).ToArray();

                    var refNomXs = refNomsA.Select(pt => pt.X).ToArray();
                    var refNomFXs = refNomsA.Select(pt => pt.Y).ToArray();
                    var refBomXs = refNomsB.Select(pt => pt.X).ToArray();
                    var refBomFXs = refNomsB.Select(pt => pt.Y).ToArray();

                    // Image and reconstructed point counts must match for both cameras before any
                    // fit. Unlike DrawTGOrigin, nothing is cached for a later frame.
                    if (refXs.Length != refNomXs.Length || refXs.Length != refBomXs.Length)
                        return;

                    Tuple<double, double> refASlopeXIntercept;
                    Tuple<double, double> refASlopeYIntercept;
                    // With a single point no line is fitted, and the tuple is filled straight from
                    // the first reconstructed value and the first image value before entering the
                    // same projection formula.
                    if (refXs.Count() == 1 || refNomXs.Count() == 1)  
                        refASlopeXIntercept = new Tuple<double, double>(refXs[0], refNomXs[0]);
                    else refASlopeXIntercept = Fit.Line(refXs, refNomXs).ToTuple();

                    if (refFXs.Count() == 1 || refNomFXs.Count() == 1)
                        refASlopeYIntercept = new Tuple<double, double>(refFXs[0], refNomFXs[0]);
                    else refASlopeYIntercept = Fit.Line(refFXs, refNomFXs).ToTuple();

                    // The reference group's translation is projected with intercept + slope ×
                    // translation, as in DrawTGOrigin, and then clamped into the frame.
                    var refOriginXA = refASlopeXIntercept.Item2 * dynamicRefTG.CurrentTransformation.Translation.X + refASlopeXIntercept.Item1;
                    var refOriginYA = refASlopeYIntercept.Item2 * dynamicRefTG.CurrentTransformation.Translation.Y + refASlopeYIntercept.Item1;

                    if (refOriginXA < 0)
                        refOriginXA = 0;
                    else if (refOriginXA > FrameSizeA.Width || double.IsNaN(refOriginXA))
                        refOriginXA = FrameSizeA.Width;

                    if (refOriginYA < 0)
                        refOriginYA = 0;
                    else if (refOriginYA > FrameSizeA.Height || double.IsNaN(refOriginYA))
                        refOriginYA = FrameSizeA.Height;
                        
                    var xLocationA = (int)(refOriginXA + refX * refDrawScale);
                    var yLocationA = (int)(refOriginYA + refXY * refDrawScale);
                    wbA.DrawLineAa((int)refOriginXA, (int)refOriginYA, xLocationA, yLocationA, Colors.Red, refDrawLength);
                    
                    var xyLocationA = (int)(refOriginXA + refYX * refDrawScale);
                    var yyLocationA = (int)(refOriginYA + refYY * refDrawScale);
                    wbA.DrawLineAa((int)refOriginXA, (int)refOriginYA, xyLocationA, yyLocationA, Colors.Green, refDrawLength);
                    
                    var oxLocationA = (int)(refOriginXA + refOX * refDrawScale);
                    var oyLocationA = (int)(refOriginYA + refOY * refDrawScale);
                    wbA.DrawLineAa((int)refOriginXA, (int)refOriginYA, oxLocationA, oyLocationA, Colors.Blue, refDrawLength);

                    Tuple<double, double> refBSlopeXIntercept;
                    Tuple<double, double> refBSlopeYIntercept;
                    if (refFXs.Count() == 1 || refNomFXs.Count() == 1) 
                        refBSlopeXIntercept = new Tuple<double, double>(refXs[0], refBomXs[0]);
                    else refBSlopeXIntercept = Fit.Line(refXs, refBomXs).ToTuple();
                    
                    if (refFXs.Count() == 1 || refNomFXs.Count() == 1)
                        refBSlopeYIntercept = new Tuple<double, double>(refFXs[0], refBomFXs[0]);
                    else refBSlopeYIntercept = Fit.Line(refFXs, refBomFXs).ToTuple();
                    
                    var refOriginXB = refBSlopeXIntercept.Item2 * dynamicRefTG.CurrentTransformation.Translation.X + refBSlopeXIntercept.Item1;
                    var refOriginYB = refBSlopeYIntercept.Item2 * dynamicRefTG.CurrentTransformation.Translation.Y + refBSlopeYIntercept.Item1;

                    if (refOriginXB < 0)
                        refOriginXB = 0;
                    else if (refOriginXB > FrameSizeB.Width || double.IsNaN(refOriginXB))
                        refOriginXB = FrameSizeB.Width;
                    
                    if (refOriginYB < 0)
                        refOriginYB = 0;
                    else if (refOriginYB > FrameSizeB.Height || double.IsNaN(refOriginYB))
                        refOriginYB = FrameSizeB.Height;

                    var xLocationB = (int)(refOriginXB + refX * refDrawScale);
                    var yLocationB = (int)(refOriginYB + refXY * refDrawScale);
                    wbB.DrawLineAa((int)refOriginXB, (int)refOriginYB, xLocationB, yLocationB, Colors.Red, refDrawLength);
                    
                    var xyLocationB = (int)(refOriginXB + refYX * refDrawScale);
                    var yyLocationB = (int)(refOriginYB + refYY * refDrawScale);
                    wbB.DrawLineAa((int)refOriginXB, (int)refOriginYB, xyLocationB, yyLocationB, Colors.Green, refDrawLength);
                    
                    var oxLocationB = (int)(refOriginXB + refOX * refDrawScale);
                    var oyLocationB = (int)(refOriginYB + refOY * refDrawScale);
                    wbB.DrawLineAa((int)refOriginXB, (int)refOriginYB, oxLocationB, oyLocationB, Colors.Blue, refDrawLength);
                }            
        }
        #endregion
        #endregion
        /// <summary>
        /// Must run before frames can appear: BufferTimerOnElapsed converts frames only when both
        /// pointers are non-zero.
        /// </summary>
        public void UpdateCameraFrameBuffers()
        {
            _frameBufferA = App.HardwareInterface.GetCameraBufferPtr(CameraPair.CameraA.CameraSettings);
            _frameBufferB = App.HardwareInterface.GetCameraBufferPtr(CameraPair.CameraB.CameraSettings);
        }

        #endregion Methods
    }
}
