/*
 * Backs a setup page with two tabs: one edits wheel tracker groups and the other previews the
 * selected calibration camera pair. ReloadData builds both tabs. When the calibration pair is
 * connected, it also builds a temporary acquisition and session holding one ensemble per tracker
 * of the selected group. StartCapturing swaps that session in as App.ActiveSession, and
 * StopCapturing restores the session saved earlier. Calibration and verification run on a
 * background task that waits for hardware trigger presses, reads ensemble positions from the
 * temporary acquisition and writes results to the selected group. The _calibrateWheelCancelled
 * flag, set by the cancel command or by IsValid, ends a trigger wait early.
 */
using DevExpress.Xpf.Core;
using EZMetrology.MVVM;
using PellaRen.Common.Abstract;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels.Enums;
using PellaRen.Common.ViewModels.Wrappers;
using GalaSoft.MvvmLight.CommandWpf;
using SMR.CV;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Point3D = SMR.CV.Point3D;

namespace PellaRen.Common.ViewModels.WheelSetup
{
    /// <summary>
    /// ViewModel for the Wheel / Part TrackerGroup Setup tab.
    /// Enables editing WheelProbe and TrackerGroup tracker sets.
    /// </summary>
    public class WheelTGSetupContainerViewModel : BindableBase, IReloadDataVM<WheelTGSetupContainerViewModel>, IValidated
    {
        #region Fields

        /// <summary>
        /// Interval in milliseconds for the System.Timers timer; while capturing, each tick calls
        /// the preview's BufferTimerOnElapsed.
        /// </summary>
        private const double BUFFER_FRAME_INTERVAL = 60;

        private TabPageViewModel<WheelTrackerGroupsViewModel> _wheelSetupTab;
        private TabPageViewModel<CameraPairPreviewViewModel> _previewTab;
        private AppSettingsViewModel _appSettingsViewModel;
        private bool _isCapturing;
        private string _progressText;
        private bool _showProgressPanel;
        private bool _isPerfOperation;
        private bool _isCalibratingWheel;
        private bool _canCancelWheelCalibration;
        /// <summary>
        /// Started once in the constructor and never stopped; ticks only reach the preview between
        /// StartCapturing and StopCapturing, which add and remove the handler.
        /// </summary>
        private readonly Timer _updateTimer;
        /// <summary>
        /// Session that was active before capturing; StopCapturing restores it as
        /// App.ActiveSession.
        /// </summary>
        private Session _prevSession;
        /// <summary>
        /// Built by InitializeTempSession from _tempAcquisition; it is made the active session only
        /// while capturing.
        /// </summary>
        private Session _tempSession;
        /// <summary>
        /// Null when either camera of the preview pair is missing from the hardware camera list;
        /// CalibrateWheelTrackerGroup refuses to start in that case.
        /// </summary>
        private Acquisition _tempAcquisition;
        private CameraPair _calibrationCamera;
        /// <summary>
        /// Raised by the cancel command or IsValid and cleared by the background loop that reacts
        /// to it; it is checked only while waiting for a trigger press.
        /// </summary>
        private bool _calibrateWheelCancelled;

        /// <summary>
        /// One row per cone, each holding one nominal value per tracker position;
        /// FindClosestMatchByDistance compares measured norms against each row by index, so a row
        /// needs at least as many entries as the group has ensembles.
        /// </summary>
        private static readonly List<List<double>> NOMINAL_CONE_TO_TRACK_DISTANCES = new List<List<double>>()
        {
            new List<double>() { 33.1, 173.0, 188.0 },
            new List<double>() { 181.0, 22.4, 182.0 },
            new List<double>() { 181.0, 182.0, 22.4 },
            new List<double>() { 33.1, 188.0, 173.0 }
        };

        /// <summary>
        /// Row table used for groups that are not of type Structured; as with the table above, its
        /// four rows fix the range of returned cone indexes to 0 to 3.
        /// </summary>
        private static readonly List<List<double>> NOMINAL_CONE_TO_TRACK_DISTANCES_STARBURST = new List<List<double>>()
        {
            new List<double>() { 116.9, 82.9, 117.7, 83.4, 118.0, 83.4, 117.7, 82.9, 116.9 },
            new List<double>() { 11.2, 59.8, 83.0, 101.3, 151.2, 141.4, 196.6, 162.8, 212.3 },
            new List<double>() { 174.7, 123.0, 115.3, 79.0, 39.3, 53.2, 46.4, 84.3, 121.5 },
            new List<double>() { 212.3, 162.8, 196.7, 141.4, 151.2, 101.3, 83.0, 59.9, 11.2 }
        };

        #endregion Fields

        #region Properties

        public TabPageViewModel<WheelTrackerGroupsViewModel> WheelSetupTab
        {
            get { return _wheelSetupTab; }
            set { SetValue(ref _wheelSetupTab, value, false, nameof(WheelSetupTab)); }
        }
        public TabPageViewModel<CameraPairPreviewViewModel> PreviewTab
        {
            get { return _previewTab; }
            set { SetValue(ref _previewTab, value, false, nameof(PreviewTab)); }
        }
        public AppSettingsViewModel AppSettingsViewModel
        {
            get { return _appSettingsViewModel; }
            set { SetValue(ref _appSettingsViewModel, value, false, nameof(AppSettingsViewModel)); }
        }
        public bool IsCapturing
        {
            get { return _isCapturing; }
            set { SetValue(ref _isCapturing, value, false, nameof(IsCapturing)); }
        }
        public string ProgressText
        {
            get { return _progressText; }
            set { SetValue(ref _progressText, value, false, nameof(ProgressText)); }
        }
        public bool ShowProgressPanel
        {
            get { return _showProgressPanel; }
            set { SetValue(ref _showProgressPanel, value, false, nameof(ShowProgressPanel)); }
        }
        public bool IsPerfOperation
        {
            get { return _isPerfOperation; }
            set { SetValue(ref _isPerfOperation, value, false, nameof(IsPerfOperation)); }
        }
        public bool IsCalibratingWheel
        {
            get { return _isCalibratingWheel; }
            set { SetValue(ref _isCalibratingWheel, value, false, nameof(IsCalibratingWheel)); }
        }
        public bool CanCancelWheelCalibration
        {
            get { return _canCancelWheelCalibration; }
            set { SetValue(ref _canCancelWheelCalibration, value, false, nameof(CanCancelWheelCalibration)); }
        }

        #endregion Properties

        #region Commands

        /// <summary>
        /// Each getter returns a new command instance; the command forwards its string argument to
        /// the tracker-group list's own create command.
        /// </summary>
        public RelayCommand<string> CreateWheelTrackerGroupCommand
        {
            get
            {
                return new RelayCommand<string>(DelegateCreateWheelTrackerGroup);
            }
        }

        public RelayCommand DeleteWheelTrackerGroupCommand
        {
            get
            {
                return new RelayCommand(DelegateDeleteWheelTrackerGroup);
            }
        }

        public RelayCommand CalibrateWheelTrackerGroupCommand
        {
            get
            {
                return new RelayCommand(CalibrateWheelTrackerGroup);
            }
        }

        public RelayCommand VerifyWheelTrackerGroupCommand
        {
            get
            {
                return new RelayCommand(VerifyWheelTrackerGroup);
            }
        }

        /// <summary>
        /// Calls CancelWheelCalibration without forceCancel, so the user is always asked to confirm
        /// first.
        /// </summary>
        public RelayCommand CancelWheelCalibrationCommand
        {
            get
            {
                return new RelayCommand(() => CancelWheelCalibration());
            }
        }

        #endregion Commands

        #region Constructors

        /// <summary>
        /// Leaves the preview tab empty, so StartCapturing does nothing until ReloadData has run
        /// with a connected calibration pair.
        /// </summary>
        public WheelTGSetupContainerViewModel(WheelTrackerGroupsViewModel wheelTGsVM, AppSettingsViewModel appSettings)
        {
            _updateTimer = new Timer(BUFFER_FRAME_INTERVAL);
            _updateTimer.Start();
            this._isCapturing = false;
            this._tempAcquisition = null;
            this._tempSession = null;
            this._calibrationCamera = null;
            this._prevSession = App.ActiveSession;
            WheelSetupTab = new TabPageViewModel<WheelTrackerGroupsViewModel>("Wheel TG Setup", wheelTGsVM);
            PreviewTab = new TabPageViewModel<CameraPairPreviewViewModel>("Preview", null);
            AppSettingsViewModel = appSettings;
        }

        #endregion Constructors

        #region Public Functions

        /// <summary>
        /// Captures and displays the calibrated camera for the TrackerGroup, if possible.
        /// </summary>
        public void StartCapturing()
        {
            // Repeated calls while already capturing return here, so handlers are never subscribed
            // twice.
            if (this.IsCapturing) { return; }

            // Return if no cameras connected
            if (App.HardwareInterface.Cameras == null || !App.HardwareInterface.Cameras.Any())
            {
                return;
            }

            // Return if no preview chosen
            if (PreviewTab.ContentVM == null)
            {
                // A preview exists only if ReloadData found the calibration pair connected, which
                // is also the only case where _tempSession was built.
                return;
            }

            // Force temparory session to be active session, so WheelProbe locations dont get added to Advanced Settings Location Defs View
            App.ActiveSession = _tempSession;

            // Hooks both the buffer timer and the camera's FrameAvailable event; each frame then
            // runs ProcessAvailableFrame against the temporary acquisition.
            PreviewTab.ContentVM.IsPairCapturing = true;
            PreviewTab.ContentVM.CurrentTrackerOverlayState = UIOverlayState.OrangeBox;
            this._updateTimer.Elapsed += PreviewTab.ContentVM.BufferTimerOnElapsed;
            App.HardwareInterface.StartCapture();
            App.HardwareInterface.FrameAvailable += ProcessAvailableFrame;
            this.IsCapturing = true;
        }

        /// <summary>
        /// Stops capturing and displaying the first available calibrated camera, if possible.
        /// </summary>
        public void StopCapturing()
        {
            // The calls below undo StartCapturing in reverse; they first wait for the active
            // acquisition's delegate tasks, which is the temporary one while capturing, so no
            // frame work runs during teardown.
            if (!this.IsCapturing) { return; }

            App.ActiveSession.ActiveAcquisition?.WaitUntilDelegateTasksNotRunning();
            PreviewTab.ContentVM.IsPairCapturing = false;
            this._updateTimer.Elapsed -= PreviewTab.ContentVM.BufferTimerOnElapsed;
            App.HardwareInterface.FrameAvailable -= ProcessAvailableFrame;
            App.HardwareInterface.StopCapture();
            this.IsCapturing = false;
            Task.Delay(200).Wait();
            // Restore the previous session as the active session
            App.ActiveSession = _prevSession;
        }

        #endregion Public Functions

        #region LoadData/Show-Cancel

        /// <summary>
        /// ReloadData must run before capturing or calibrating, because it creates the preview, the
        /// temporary acquisition and the session that those steps read.
        /// </summary>
        public void ReloadData()
        {
            // The view selects the tab whose IsVisible is true, so the page opens on its first tab.
            WheelSetupTab = new TabPageViewModel<WheelTrackerGroupsViewModel>("Wheel TG Setup", MainViewModel.Current.AdvancedSettingsViewModel.WheelTrackerGroupsViewModel) { IsVisible = true };
            // Subscribes each time a tab is built; UnsubscribeAllEventListeners removes the
            // handler from the current tab's content.
            WheelSetupTab.ContentVM.SelectedWheelTGChanged += OnSelectedWheelTGChanged;
            WheelSetupTab.ContentVM.ReloadData();

            if (App.SelectedCalibCamPair != null && App.SelectedCalibCamPair.IsConnected)
            {
                // The auto-ROI view model and the preview reference each other: the preview is
                // built with it and then added to its CameraPairPreviews list.
                AutoROIViewModel autoROISettingsVM = new AutoROIViewModel(this.AppSettingsViewModel);
                CameraPairPreviewViewModel camPairPreviewVM = new CameraPairPreviewViewModel(App.SelectedCalibCamPair, this.AppSettingsViewModel, autoROISettingsVM);
                autoROISettingsVM.CameraPairPreviews.Add(camPairPreviewVM);
                PreviewTab = new TabPageViewModel<CameraPairPreviewViewModel>("Preview", camPairPreviewVM);
            }
            else
            {
                PreviewTab = new TabPageViewModel<CameraPairPreviewViewModel>("Preview", null);
            }
            // The setup tab names the camera pair the preview uses (none without a preview).
            WheelSetupTab.ContentVM.CalibrationCameraPair = PreviewTab.ContentVM?.CameraPair;

            if (App.SelectedCalibCamPair != null && App.SelectedCalibCamPair.IsConnected)
            {
                // Saved before the temporary session exists, so StopCapturing can put back
                // whatever session was active on entry.
                this._prevSession = App.ActiveSession;
                this._calibrationCamera = App.SelectedCalibCamPair;
                // Order matters: InitializeTempSession reads _tempAcquisition, so the acquisition
                // must be rebuilt first.
                this._tempAcquisition = this.InitializeTempAcquisition();
                this._tempSession = this.InitializeTempSession();

                if (PreviewTab.ContentVM != null)
                {
                    PreviewTab.ContentVM.RegisterTempAcquisition(this._tempAcquisition);
                    PreviewTab.ContentVM.CurrentTrackerOverlayState = UIOverlayState.OrangeBoxWLines;
                }
            }
            else
            {
                this._calibrationCamera = null;
            }
        }
        #endregion LoadData/Show-Cancel

        #region IValidated
        public void SubscribeAllEventListeners()
        {
        }

        public void UnsubscribeAllEventListeners()
        {
            // Pairs with the subscription made in ReloadData.
            this.WheelSetupTab.ContentVM.SelectedWheelTGChanged -= OnSelectedWheelTGChanged;
        }

        /// <summary>
        /// During calibration, leaving the page is allowed, but the cancel flag is set so the
        /// trigger wait stops. During verification, when IsPerfOperation is set without
        /// IsCalibratingWheel, leaving is refused.
        /// </summary>
        public bool IsValid()
        {
            if (IsCalibratingWheel)
            {
                this._calibrateWheelCancelled = true;
                return true;
            }
            else if (IsPerfOperation)
            {
                return false;
            }

            return true;
        }
        #endregion IValidated

        #region Helpers

        #region Measurement

        /// <summary>
        /// Each frame runs the temporary acquisition's DelegateTasks with zero arguments and then
        /// refreshes the preview buffers; when no temporary acquisition exists, only the buffers
        /// refresh.
        /// </summary>
        private void ProcessAvailableFrame(object sender, EventArgs eventArgs)
        {
            _tempAcquisition?.DelegateTasks(IntPtr.Zero, IntPtr.Zero, new Point2D(0.0, 0.0), new Point2D(0.0, 0.0));
            PreviewTab.ContentVM.UpdateCameraFrameBuffers();
        }

        /// <summary>
        /// Changing the wheel group rebuilds the temporary acquisition and session so their
        /// ensembles match the new group's trackers, and makes the new session active at once
        /// while capturing.
        /// </summary>
        private void OnSelectedWheelTGChanged(object sender, EventArgs eventArgs)
        {
            // Same order rule as in ReloadData: the acquisition is rebuilt before the session that
            // points at it.
            this._tempAcquisition = this.InitializeTempAcquisition();
            this._tempSession = this.InitializeTempSession();
            if (this.IsCapturing)
                App.ActiveSession = this._tempSession;

            if (this.PreviewTab.ContentVM != null)
            {
                this.PreviewTab.ContentVM.RegisterTempAcquisition(this._tempAcquisition);
            }
        }

        /// <summary>
        /// Returns an acquisition with empty collections when there is no preview, and null when
        /// either camera serial number of the preview pair has no matching hardware camera.
        /// Otherwise it adds one ensemble and one tracker per tracker of the selected group, plus
        /// the group itself.
        /// </summary>
        private Acquisition InitializeTempAcquisition()
        {
            Acquisition tempAcquisition = new Acquisition(Guid.Empty);

            tempAcquisition.CameraPairCollection = new List<CameraPair>();
            tempAcquisition.TrackerCollection = new List<Tracker>();
            tempAcquisition.TrackerGroupCollection = new List<TrackerGroup>();
            tempAcquisition.EnsembleCollection = new List<Ensemble>();

            if (this.PreviewTab.ContentVM == null)
            {
                return tempAcquisition;
            }

            tempAcquisition.CameraPairCollection.Add(this.PreviewTab.ContentVM.CameraPair.Pair);

            // Matches cameras by serial number; FirstOrDefault yields null for a serial that is
            // not connected, which leads to the null return below.
            ICameraSettings camA = App.HardwareInterface.Cameras.FirstOrDefault(c => c.SerialNumber == this.PreviewTab.ContentVM.CameraPair.Pair.CameraASerialNumber);
            ICameraSettings camB = App.HardwareInterface.Cameras.FirstOrDefault(c => c.SerialNumber == this.PreviewTab.ContentVM.CameraPair.Pair.CameraBSerialNumber);

            if (camA == null || camB == null)
            {
                return null;
            }

            if (this.WheelSetupTab.ContentVM.SelectedTrackerGroup != null)
            {
                foreach (TrackerViewModel trackerVM in this.WheelSetupTab.ContentVM.SelectedTrackerGroup.TrackerVMs)
                {
                    Ensemble ensemble = new Ensemble(trackerVM.Tracker, this.PreviewTab.ContentVM.CameraPair.Pair, camA, camB);
                    tempAcquisition.EnsembleCollection.Add(ensemble);
                    tempAcquisition.TrackerCollection.Add(trackerVM.Tracker);
                }

                tempAcquisition.TrackerGroupCollection.Add(this.WheelSetupTab.ContentVM.SelectedTrackerGroup.TrackerGroup);
            }

            // Set on the shared camera pair object, so the flag stays on it after this view model
            // is gone.
            this.PreviewTab.ContentVM.CameraPair.Pair.NeedsForbiddenZones = true;

            return tempAcquisition;
        }

        /// <summary>
        /// Reads _tempAcquisition as it is at call time, so calling this before
        /// InitializeTempAcquisition would attach the older acquisition.
        /// </summary>
        private Session InitializeTempSession()
        {
            Session tempSession = new Session();
            tempSession.ActiveAcquisition = this._tempAcquisition;

            if (this.PreviewTab.ContentVM == null)
            {
                return tempSession;
            }

            Rectangle camARoi = this.PreviewTab.ContentVM.CameraPair.CameraA.CameraSettings.Roi;
            Rectangle camBRoi = this.PreviewTab.ContentVM.CameraPair.CameraB.CameraSettings.Roi;

            // One location definition for the preview pair, using the current ROIs of both cameras
            // and an identity reference transform.
            LocationDefinition locDef = new LocationDefinition(this.PreviewTab.ContentVM.CameraPair.Pair.Id, camARoi, camBRoi);
            locDef.ReferenceTransform = Matrix4x4.Identity;
            tempSession.LocDefinitions.Add(locDef);

            if (this.WheelSetupTab.ContentVM.SelectedTrackerGroup != null)
                locDef.TrackerGroupIds.Add(this.WheelSetupTab.ContentVM.SelectedTrackerGroup.TrackerGroup.Id);

            //Add current TG to temp session so we can verify it.
            if (this.WheelSetupTab.ContentVM.SelectedTrackerGroup != null)
            {
                tempSession.TGDefinitions.Add(new TrackerGroupDefinition(this.WheelSetupTab.ContentVM.SelectedTrackerGroup.TrackerGroup));
            }

            return tempSession;
        }
        #endregion Measurement
        #region WTG Handling
        private void DelegateCreateWheelTrackerGroup(string selection)
        {
            // CanExecute is asked with null while Execute receives the selection string.
            if (WheelSetupTab.ContentVM.CreateWheelTrackerGroupCommand.CanExecute(null))
            {
                WheelSetupTab.ContentVM.CreateWheelTrackerGroupCommand.Execute(selection);
            }
        }

        private void DelegateDeleteWheelTrackerGroup()
        {
            if (WheelSetupTab.ContentVM.DeleteWheelTrackerGroupCommand.CanExecute(null))
            {
                WheelSetupTab.ContentVM.DeleteWheelTrackerGroupCommand.Execute(null);
            }
        }
        
        /// <summary>
        /// Four guards, each showing a message and returning: a selected group, a selected
        /// calibration pair, a sphere measurement, and a preview with a built temporary
        /// acquisition.
        /// </summary>
        private void CalibrateWheelTrackerGroup()
        {
            TrackerGroupViewModel selectedTGVM = WheelSetupTab.ContentVM.SelectedTrackerGroup;
            if (selectedTGVM == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Wheel Probe Calibration", "Wheel Probe Calibration Not Performed. Please select wheel probe in order to proceed. ");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            if (App.SelectedCalibCamPair == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Wheel Probe Calibration", "Wheel probe calibration not performed. Please select a calibration camera in order to proceed. ");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            if (App.Current.Sphere == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Wheel Probe Calibration", "Wheel probe calibration not performed. A Sphere measurement is required in order to proceed.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            if (PreviewTab.ContentVM == null || _tempAcquisition == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Wheel Probe Calibration", "Wheel probe calibration not performed. Please connect the calibration camera in order to proceed. ");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            // These flags make IsValid and the cancel command treat the page as busy until the
            // background task clears them.
            ShowProgressPanel = true;
            IsPerfOperation = true;
            IsCalibratingWheel = true;
            PreviewTab.ContentVM.CurrentTrackerOverlayState = UIOverlayState.OrangeBoxWNumbers;

            // Perform all the wheel calib measurements
            PointCollection[] sortedComputedConeDef = new PointCollection[4];
            var conesMeasuredGuess = new List<int>();
            PointCollection lastMeasuredTrackPos = new PointCollection();
            // Per-group image folder, emptied before measuring so saved images come only from this
            // run.
            string dir = Path.Combine(App.WTG_CALIB_IMGS_PATH, selectedTGVM.TrackerGroup.Name);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }

            Task.Run(() =>
            {
                App.HardwareInterface.BeginListenHardwareTrigger();
                // Counts accepted cones only: a press with any ensemble not found, or whose guess
                // repeats an earlier cone, decrements k and waits for another press.
                for (int k = 0; k < 4; k++)
                {
                    // k is the number of cones accepted so far, e.g. "2/4" after two distinct
                    // cones.
                    ProgressText = string.Format("{0}/4 unique cones measured. Waiting for hardware trigger...", k);
                    CanCancelWheelCalibration = true;
                    // Spins until the hardware sets IsTriggerPressed; a cancel seen here resets
                    // every busy flag, stops listening and leaves without touching the group.
                    while (!App.HardwareInterface.IsTriggerPressed) //blocking wait on the trigger
                    {
                        if (_calibrateWheelCancelled)
                        {
                            //End the calibration
                            _calibrateWheelCancelled = false;
                            ShowProgressPanel = false;
                            ProgressText = "";
                            IsPerfOperation = false;
                            IsCalibratingWheel = false;
                            CanCancelWheelCalibration = false;
                            App.HardwareInterface.EndListenHardwareTrigger();
                            App.HardwareInterface.IsTriggerPressed = false;
                            return;
                        }
                    }

                    // Cleared by hand so the next iteration waits for a new press instead of
                    // reusing this one.
                    App.HardwareInterface.IsTriggerPressed = false;
                    if (!_tempAcquisition.EnsembleCollection.All(ens => ens.EnsembleFound))
                    {
                        k--;
                        continue;
                    }

                    //Store all the 3d tracked positions in a temp StackArray
                    PointCollection measuredTrackPos = new PointCollection();
                    PointCollection measuredVectors3d = new PointCollection();

                    foreach (var ens in _tempAcquisition.EnsembleCollection)
                    {
                        var measuredPos = new Point3D(ens.CurrentPosition.Translation.X, ens.CurrentPosition.Translation.Y, ens.CurrentPosition.Translation.Z);
                        // Vector from the sphere origin to the tracker. For example, a tracker at
                        // (110, 20, 5) with the origin at (100, 0, 0) gives (10, 20, 5), whose
                        // norm is about 22.9.
                        var v = new Point3D(measuredPos.X - App.Current.Sphere.Origin.X, measuredPos.Y - App.Current.Sphere.Origin.Y, measuredPos.Z - App.Current.Sphere.Origin.Z);
                        measuredVectors3d.Add(v);
                        measuredTrackPos.Add(measuredPos);
                    }

                    int coneTransformationGuess;
                    if (selectedTGVM.TrackerGroup.Type == TrackerGroupType.Structured)
                        coneTransformationGuess = FindClosestMatchByDistance(measuredVectors3d, NOMINAL_CONE_TO_TRACK_DISTANCES);
                    else
                        coneTransformationGuess = FindClosestMatchByDistance(measuredVectors3d, NOMINAL_CONE_TO_TRACK_DISTANCES_STARBURST);
                    // A repeated guess would overwrite an existing slot and leave another empty,
                    // so the press is discarded and the user is told.
                    if (conesMeasuredGuess.Contains(coneTransformationGuess))
                    {
                        k--;
                        WindowsBlurringEffects.Blurr();
                        MainViewModel.ShowMessage("Wheel Probe Calibration", "Measured cones must be unique...");
                        WindowsBlurringEffects.UnBlurr();
                        continue;
                    }

                    if (App.Current.SaveImagesAuto)
                    {
                        _tempAcquisition.SaveCurrentImage(App.SelectedCalibCamPair, dir);
                    }

                    //Figure out which cone (ordered from longest to shortest distance from cube center)
                    sortedComputedConeDef[coneTransformationGuess] = measuredVectors3d;
                    conesMeasuredGuess.Add(coneTransformationGuess);
                    
                    // Only the positions from the final accepted press are kept; they serve as the
                    // tracker reference for every cone below.
                    lastMeasuredTrackPos = measuredTrackPos;
                }

                App.HardwareInterface.EndListenHardwareTrigger();

                // Compute transformations
                var sortedNominalConeDef = new List<Point3D>();
                // Structured groups use the default wheel-probe nominals and StructuredStarburst
                // groups use the starburst nominals; any other type leaves the list empty.
                if (selectedTGVM.TrackerGroup.Type == TrackerGroupType.Structured)
                {
                    sortedNominalConeDef = App.Current.DefaultWheelProbeNominalDefinitions.Select(pt => new Point3D(pt.X, pt.Y, pt.Z)).ToList();
                }
                else if (selectedTGVM.TrackerGroup.Type == TrackerGroupType.StructuredStarburst)
                {
                    sortedNominalConeDef = App.Current.StarBurstNominalDefinitions.Select(pt => new Point3D(pt.X, pt.Y, pt.Z)).ToList();
                }
                var sortedNominalConeDef_Pts = new PointCollection(sortedNominalConeDef);
                PointCollection transformedCones = new PointCollection();
                Matrix4x4 transf = new Matrix4x4();

                // Compute transformation to nominal cones from average cone vectors
                foreach (var v in sortedComputedConeDef)
                {
                    Matrix4x4 mat = new Matrix4x4();
                    mat = mat.FindTransformation(lastMeasuredTrackPos, v, out _);
                    transformedCones.Add(new Point3D(mat.Translation.X, mat.Translation.Y, mat.Translation.Z));
                }

                // Compute transformation to 'undo' measured transformation
                transf = transf.FindTransformation(sortedNominalConeDef_Pts, transformedCones, out _);

                // Align nominal cones to measured cones
                var alignedNominalCones = transf.TransformPoints(transformedCones);

                // Get measured tracker wrt measured coord system
                var alignedTrackerPos = transf.TransformPoints(lastMeasuredTrackPos);

                //Compute the position of measured trackers wrt nominal cones
                List<PointCollection> computedCones = new List<PointCollection>();
                // For every aligned cone point, each aligned tracker position has that point
                // subtracted. For example, a tracker at (5, 1, 0) and a cone at (2, 1, 0) give (3,
                // 0, 0). The result is four collections, one per cone, stored as ConeDefinition.
                foreach (Point3D nomC in alignedNominalCones)
                {
                    PointCollection resTrackPos = new PointCollection();
                    foreach (Point3D alP in alignedTrackerPos)
                    {
                        Point3D transformedPt = new Point3D(alP.X - nomC.X, alP.Y - nomC.Y, alP.Z - nomC.Z);
                        resTrackPos.Add(transformedPt);
                    }
                    computedCones.Add(resTrackPos);
                }

                selectedTGVM.TrackerGroup.ConeDefinition = computedCones.ToList();

                // Update Wheel Calibration Date All Trackers            
                selectedTGVM.TrackerGroup.WheelProbeCalibDate = DateTime.Now;
                // The group is saved before the per-tracker calibration flags are set, so those
                // tracker changes are not part of this save.
                selectedTGVM.TrackerGroup.Save();
                DateTime dt = DateTime.Now;
                foreach (TrackerViewModel trackerVM in selectedTGVM.TrackerVMs)
                {
                    trackerVM.CalibrationDate = dt;
                    trackerVM.IsCalibrated = true;
                }
                selectedTGVM.RefreshCalibStatus();

                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Wheel Probe Calibration", "Wheel probe calibrated successfully.");
                WindowsBlurringEffects.UnBlurr();
                ProgressText = "";
                IsPerfOperation = false;
                ShowProgressPanel = false;
                IsCalibratingWheel = false;
                CanCancelWheelCalibration = false;

            });

        }

        /// <summary>
        /// Needs a selected group and calibration pair; unlike calibration, it does not check for a
        /// sphere or for a built temporary acquisition before starting.
        /// </summary>
        private void VerifyWheelTrackerGroup()
        {
            TrackerGroupViewModel selectedTGVM = WheelSetupTab.ContentVM.SelectedTrackerGroup;
            if (selectedTGVM == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Wheel Probe Calibration", "Wheel Probe Calibration Not Performed. Please select wheel probe in order to proceed. ");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            if (App.SelectedCalibCamPair == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Wheel Probe Calibration", "Wheel probe calibration not performed. Please select a calibration camera in order to proceed. ");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            ShowProgressPanel = true;
            IsPerfOperation = true;

            // As in calibration, a cancel ends the wait as well as a trigger press.
            Task.Run(() =>
            {
                ProgressText = "Waiting for hardware trigger...";
                CanCancelWheelCalibration = true;
                App.HardwareInterface.BeginListenHardwareTrigger();
                // stall until hardware trigger pressed
                while (!App.HardwareInterface.IsTriggerPressed)
                {
                    if (_calibrateWheelCancelled)
                    {
                        _calibrateWheelCancelled = false;
                        ShowProgressPanel = false;
                        ProgressText = "";
                        IsPerfOperation = false;
                        CanCancelWheelCalibration = false;
                        App.HardwareInterface.EndListenHardwareTrigger();
                        App.HardwareInterface.IsTriggerPressed = false;
                        return;
                    }
                }
                App.HardwareInterface.IsTriggerPressed = false;
                CanCancelWheelCalibration = false;
                // A single press is enough here; if any ensemble is missing, the run ends with a
                // message instead of waiting for another press.
                if (!_tempAcquisition.EnsembleCollection.All(ens => ens.EnsembleFound))
                {
                    ShowProgressPanel = false;
                    ProgressText = "";
                    IsPerfOperation = false;
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Wheel Probe Verification", "Tracker not found, Make sure all trackers are visible while performing the wheel probe verification");
                    WindowsBlurringEffects.UnBlurr();
                    App.HardwareInterface.EndListenHardwareTrigger();
                    return;
                }

                //Get measured tracked positions in a temp StackArray
                if (App.Current.SaveImagesAuto)
                {
                    // Uses a separate verification folder, emptied on each run that saves images.
                    string dir = Path.Combine(App.WTG_VERIFY_IMGS_PATH, selectedTGVM.TrackerGroup.Name);
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                    }
                    _tempAcquisition.SaveCurrentImage(App.SelectedCalibCamPair, dir);
                }

                PointCollection measuredTrackPos = new PointCollection();
                PointCollection measuredVectors3d = new PointCollection();

                foreach (var ens in _tempAcquisition.EnsembleCollection)
                {
                    Point3D currentPos = new Point3D(ens.CurrentPosition.Translation.X, ens.CurrentPosition.Translation.Y, ens.CurrentPosition.Translation.Z);
                    measuredTrackPos.Add(currentPos);
                }

                #region RESULTS
                // Position and both errors are read from values stored on the group; the press
                // only gates when they are reported.
                Vector3 verifPos = selectedTGVM.TrackerGroup.FinalTransformation.Translation;
                Point3D verificationPosition = new Point3D(verifPos.X, verifPos.Y, verifPos.Z);

                double calibrationError = selectedTGVM.TrackerGroup.TransformationError;

                var ensCollection = _tempAcquisition.EnsembleCollection.Select(e => e.CurrentTransformationError).ToList();

                // Guards the empty case, since Average throws on an empty sequence.
                double verificationError = ensCollection.Count > 0 ? ensCollection.Average() : 0.0;
                #endregion
                double imgReproductionError = selectedTGVM.TrackerGroup.WheelConeError;
                WheelCalibVerifResult res = new WheelCalibVerifResult
                {
                    IsVerified = true,
                    CalibrationError = calibrationError,
                    VerifyPosition = verificationPosition,
                    ImageError = imgReproductionError
                };
                WheelCalibVerifResultViewModel wRes = new WheelCalibVerifResultViewModel(res);
                selectedTGVM.SetWheelCalibVerifResult(wRes);
                App.HardwareInterface.EndListenHardwareTrigger();
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Wheel Probe Verification", "Wheel probe verified successfully.");
                WindowsBlurringEffects.UnBlurr();
                ProgressText = "";
                IsPerfOperation = false;
                ShowProgressPanel = false;
            });
        }

        /// <summary>
        /// Does nothing unless a calibration or verification is running. forceCancel sets the flag
        /// without asking. Otherwise the flag is set only when the user answers Yes, and the
        /// waiting loop clears it.
        /// </summary>
        private void CancelWheelCalibration(bool forceCancel = false)
        {
            if (!IsPerfOperation)
            {
                return;
            }
            if (forceCancel)
            {
                _calibrateWheelCancelled = true;
            }
            else
            {
                WindowsBlurringEffects.Blurr();
                var messageBoxResult = DXMessageBox.Show("Are you sure you want to cancel the wheel calibration?", "Cancel Wheel Calibration", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (messageBoxResult == System.Windows.MessageBoxResult.Yes)
                {
                    _calibrateWheelCancelled = true;
                }
                WindowsBlurringEffects.UnBlurr();
            }
        }

        #endregion WTG Handling
        #region Wheel TG
        /// <summary>
        /// Transforms the points to their actual nominal position by computing a transformation using the closest/most likely nominal points (coneDefinitions[id]) <paramref name="nominalConePts"/>
        /// </summary>
        /// <param name="measuredPts">Measurement Coordinate System</param>
        /// <returns>PointCollection Transformed to their nominal position</returns>
        private PointCollection TransformToNominalConeDefinition(PointCollection measuredPts, PointCollection nominalConePts, out double transfError)
        {
            // Fits a transformation from the nominal to the measured points, applies it to the
            // measured points and passes the fit error out through transfError.
            Matrix4x4 transformationMat = new Matrix4x4();
            transformationMat = transformationMat.FindTransformation(nominalConePts, measuredPts, out transfError);
            PointCollection transformedPts = transformationMat.TransformPoints(measuredPts);
            return transformedPts;
        }

        /// <summary>
        /// Computes all the norms of cone definitions (<see cref="TrackerGroup.ConeDefinition"/>)
        /// </summary>
        /// <returns>Dictionary of id to list of distances</returns>
        private Dictionary<int, List<double>> CalculateComputedConesDistances(List<PointCollection> computedConeDef)
        {

            // Builds one list of vector norms per cone index 0 to 3. For example, a point (3, 4,
            // 0) adds 5 to its cone's list. An empty collection adds no key for that cone, and the
            // input needs at least four entries.
            var nominalConeToTrackerDistances = new Dictionary<int, List<double>>();
            // computed cone definition
            for (int coneID = 0; coneID < 4; coneID++)
            {
                PointCollection temp = computedConeDef[coneID];
                foreach (Point3D pt in temp)
                {
                    double distanceComputed = Math.Sqrt(pt.X * pt.X + pt.Y * pt.Y + pt.Z * pt.Z);
                    if (!nominalConeToTrackerDistances.ContainsKey(coneID))
                    {
                        nominalConeToTrackerDistances.Add(coneID, new List<double>());
                    }
                    nominalConeToTrackerDistances[coneID].Add(distanceComputed);
                }
            }
            return nominalConeToTrackerDistances;
        }

        /// <summary>
        /// Finds the closest match in nominalConeToTrackerDistances by comparing the norms of the points
        /// </summary>
        /// <param name="points">PointCollection of points to compare</param>
        /// <returns>Cone ID from 0 to 3 i.e. nominalConeToTrackerDistances[id] is closest</returns>
        private int FindClosestMatchByDistance(PointCollection points, List<List<double>> nominalDistances)
        {
            // Sums absolute differences between measured norms and each row's entries by position,
            // and returns the index of the smallest sum; ties keep the earlier row. For example,
            // with rows {10, 20} and {20, 10} and norms {11, 19}, the sums are 2 and 18, so 0 is
            // returned. With no points every sum is 0, which also gives 0.
            double minDistanceValue = -1;
            int minDistanceId = 0;
            var measuredDistances = points.Select(pt => Math.Sqrt(pt.X * pt.X + pt.Y * pt.Y + pt.Z * pt.Z)).ToList();
            int measCount = 0;
            foreach (var item in nominalDistances)
            {
                var distance = 0.0;
                for (int j = 0; j < measuredDistances.Count; j++)
                {
                    distance += Math.Abs(measuredDistances[j] - item[j]);
                }
                if (distance < minDistanceValue || minDistanceValue == -1)
                {
                    minDistanceValue = distance;
                    minDistanceId = measCount;
                }
                measCount++;
            }

            return minDistanceId;
        }

        #endregion
        #endregion Helpers
    }
}
