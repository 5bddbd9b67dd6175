/*
 * Runs a tracker setup preview page that shows live frames from the selected calibration camera
 * pair. On a background task it runs three trigger-driven procedures: measuring a sphere from
 * repeated samples, snapping a tracker's dot layout into a new definition, and verifying a
 * calibrated tracker against a reference point. ReloadData and OnSelectedTrackerChanged rebuild a
 * private acquisition and session around the one selected tracker. StartCapturing swaps that
 * session into App.ActiveSession, and StopCapturing puts back the session saved earlier. Each
 * procedure publishes IsPerfOperation and ProgressBarText, then busy-waits on
 * App.HardwareInterface.IsTriggerPressed while polling a cancel flag that CancelSphereMeasurement
 * or IsValid sets from the UI side.
 */
using EZMetrology.MVVM;
using SMR.CV;
using Point3D = SMR.CV.Point3D;
using PellaRen.Common.Abstract;
using PellaRen.Common.Interfaces;
using PellaRen.Common.Models;
using PellaRen.Common.Properties;
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels.Enums;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Timers;
using PellaRen.Common.Extensions;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Binds the tracker list tab and the camera preview tab together; IsValid reports whether the
    /// page may be left while a procedure is running.
    /// </summary>
    public class TrackerViewPreviewViewModel : BindableBase, IValidated
    {
        private TabPageViewModel<TrackerSetupViewModel> _trackerTab;
        private TabPageViewModel<CameraPairPreviewViewModel> _cameraViewTab;
        private AppSettingsViewModel _appSettingsViewModel;
        private bool _isCapturing;
        private bool _isPerfOperation;
        private bool _isMeasuringSphere;
        private string _progresBarText;
        private bool _canCancelSphereMeas;

        /// <summary>
        /// Ticks every 100 ms from construction on, but only drives the preview buffers while
        /// StartCapturing has attached the preview's handler to Elapsed.
        /// </summary>
        private readonly Timer _updateTimer;
        /// <summary>
        /// Session that StopCapturing restores to App.ActiveSession; captured in the constructor
        /// and again in ReloadData when a connected calibration pair exists.
        /// </summary>
        private Session _prevSession;
        /// <summary>
        /// Private session, acquisition and tracker group that exist only for this page; they are
        /// rebuilt together whenever the selected tracker or camera pair changes.
        /// </summary>
        private Session _tempSession;
        private Acquisition _tempAcquisition;
        private TrackerGroup _tempTrackerGroup;
        /// <summary>
        /// Copy of the tracker taken from the tracker tab; null until a tracker is selected, and
        /// every procedure refuses to start while it is null.
        /// </summary>
        private Tracker _selectedTracker;
        /// <summary>
        /// Calibration camera pair in use; set only when ReloadData finds App.SelectedCalibCamPair
        /// connected, otherwise null, which blocks all three procedures.
        /// </summary>
        private CameraPair _calibrationCamera;

        /// <summary>
        /// Cancel requests written on the dispatcher thread and polled by the background
        /// trigger-wait loops; each loop clears its flag when it acts on it.
        /// </summary>
        private bool _calcSphereCancelled;
        private bool _snapCalCancelled;
        public TabPageViewModel<TrackerSetupViewModel> TrackerTab
        {
            get => _trackerTab;
            set => SetValue(ref _trackerTab, value);
        }

        public TabPageViewModel<CameraPairPreviewViewModel> CameraViewTab
        {
            get => _cameraViewTab;
            set => SetValue(ref _cameraViewTab, value);
        }

        public AppSettingsViewModel AppSettingsViewModel
        {
            get => _appSettingsViewModel;
            set => SetValue(ref _appSettingsViewModel, value);
        }

        public bool IsCapturing
        {
            get => _isCapturing;
            set => SetValue(ref _isCapturing, value);
        }

        public bool IsPerfOperation
        {
            get => _isPerfOperation;
            set => SetValue(ref _isPerfOperation, value);
        }

        public bool IsMeasuringSphere
        {
            get => _isMeasuringSphere;
            set => SetValue(ref _isMeasuringSphere, value);
        }

        public string ProgressBarText
        {
            get => _progresBarText;
            set => SetValue(ref _progresBarText, value);
        }

        public bool CanCancelSphereMeas
        {
            get => _canCancelSphereMeas;
            set => SetValue(ref _canCancelSphereMeas, value);
        }

        public bool EnableButton
        {
            // False while no sphere exists or a procedure is running; otherwise true only for a
            // selected tracker whose Targets is not exactly 1, so with no selection it is false.
            get
            {
                if (App.Current.Sphere == null)
                    return false;
                else if (IsPerfOperation)
                    return false;

                return TrackerTab?.ContentVM?.SelectedTracker != null ? TrackerTab.ContentVM.SelectedTracker.Targets != 1 : false;
            }
        }

        public bool EnableVerify
        {
            // True only when a tracker is selected and it reports IsCalibrated.
            get
            {
                return TrackerTab?.ContentVM?.SelectedTracker != null ? TrackerTab.ContentVM.SelectedTracker.IsCalibrated : false;
            }
        }
        #region Commands
        /// <summary>
        /// Each getter builds a new RelayCommand, so every read by a binding gets a fresh command
        /// object wrapping the same method.
        /// </summary>
        public RelayCommand CreateTrackerCommand => new RelayCommand(DelegateCreateTracker);
        public RelayCommand DeleteTrackerCommand => new RelayCommand(DelegateDeleteTracker);
        /// <summary>
        /// The async lambdas return to the caller at the first await, so the command finishes
        /// before the background task started by the method does.
        /// </summary>
        public RelayCommand MeasureSphereCommand => new RelayCommand(async () => await MeasureSphere());
        public RelayCommand<string> SnapAndCalibrateCommand => new RelayCommand<string>(async (selection) => await SnapAndCalibrate(selection));
        public RelayCommand VerifyTrackerGroupCommand => new RelayCommand(async () => await VerifyTrackerGroup());
        /// <summary>
        /// Calls CancelSphereMeasurement with forceCancel left false, so the user is always asked
        /// to confirm.
        /// </summary>
        public RelayCommand CancelSphereMeasurementCommand => new RelayCommand(() => { CancelSphereMeasurement(); });
        public RelayCommand GenerateDebugSphereCommand => new RelayCommand(GenerateDebugSphere);
        #endregion

        /// <summary>
        /// Builds the tabs with no preview content; the preview and the temp acquisition and
        /// session are only created once ReloadData sees a connected calibration pair.
        /// </summary>
        public TrackerViewPreviewViewModel(AppSettingsViewModel app)
        {
            AppSettingsViewModel = app;

            // Started at once; with no Elapsed handler attached the ticks do nothing until
            // StartCapturing runs.
            _updateTimer = new Timer(100);
            _updateTimer.Start();
            _isCapturing = false;
            // The temp group is created once here and reused; UpdateAcquisitionTrackerGroup only
            // swaps the tracker id it holds.
            _tempTrackerGroup = new TrackerGroup("temp_tg_preview_vm", TrackerGroupType.FreeForm);
            _selectedTracker = null;
            _tempAcquisition = null;
            _tempSession = null;
            _calibrationCamera = null;
            // The session active at construction is kept so StopCapturing has something to restore
            // even if ReloadData never finds a camera pair.
            _prevSession = App.ActiveSession;

            TrackerTab = new TabPageViewModel<TrackerSetupViewModel>("Trackers", MainViewModel.Current.AdvancedSettingsViewModel.TrackerSetupViewModel);
            CameraViewTab = new TabPageViewModel<CameraPairPreviewViewModel>("Preview", null);
        }

        public void SubscribeAllEventListeners()
        {
        }

        /// <summary>
        /// Removes the handler that ReloadData attaches to the tracker tab's SelectedTrackerChanged
        /// event.
        /// </summary>
        public void UnsubscribeAllEventListeners()
        {
            TrackerTab.ContentVM.SelectedTrackerChanged -= OnSelectedTrackerChanged;

        }

        public void ReloadData()
        {
            // The view selects the tab whose IsVisible is true, so the page opens on its first tab.
            TrackerTab = new TabPageViewModel<TrackerSetupViewModel>("Trackers", MainViewModel.Current.AdvancedSettingsViewModel.TrackerSetupViewModel) { IsVisible = true };
            // Selection changes from now on go to OnSelectedTrackerChanged, which stops capture,
            // rebuilds the temp objects and restarts capture.
            TrackerTab.ContentVM.SelectedTrackerChanged += OnSelectedTrackerChanged;

            // Everything below needs a connected calibration pair; without one the preview tab is
            // emptied and _calibrationCamera is cleared, which disables all procedures.
            if (App.SelectedCalibCamPair != null && App.SelectedCalibCamPair.IsConnected)
            {
                _prevSession = App.ActiveSession;

                _calibrationCamera = App.SelectedCalibCamPair;
                // The existing preview is kept when it already shows the same pair id; a new
                // AutoROIViewModel and preview are built only when none exists or the pair
                // changed.
                if (CameraViewTab.ContentVM == null || CameraViewTab.ContentVM.CameraPair.Pair.Id != App.SelectedCalibCamPair.Id)
                {
                    var autoROIViewModel = new AutoROIViewModel(AppSettingsViewModel);
                    var camPairView = new CameraPairPreviewViewModel(App.SelectedCalibCamPair, AppSettingsViewModel,
                        autoROIViewModel);
                    autoROIViewModel.CameraPairPreviews.Add(camPairView);
                    CameraViewTab =
                        new TabPageViewModel<CameraPairPreviewViewModel>("Preview", camPairView);
                }

                // The tracker must be taken and placed in the temp group before
                // InitializeTempAcquisition runs, since that method only adds an ensemble when
                // _selectedTracker is set.
                if (TrackerTab.ContentVM.SelectedTracker != null)
                {
                    _selectedTracker = TrackerTab.ContentVM.SelectedTracker.Tracker;
                    UpdateAcquisitionTrackerGroup(_selectedTracker);
                }

                // Order matters: InitializeTempSession stores _tempAcquisition as its
                // ActiveAcquisition, so the acquisition has to be rebuilt first.
                _tempAcquisition = InitializeTempAcquisition();
                _tempSession = InitializeTempSession();
                if (CameraViewTab.ContentVM != null)
                {
                    CameraViewTab.ContentVM.RegisterTempAcquisition(_tempAcquisition);
                }
            }
            else
            {
                CameraViewTab =
                    new TabPageViewModel<CameraPairPreviewViewModel>("Preview", null);
                _calibrationCamera = null;
            }

            // Sphere or tracker state may differ after a reload, so the binding for EnableButton
            // is refreshed.
            OnPropertyChanged(nameof(EnableButton), false);
        }

        /// <summary>
        /// Does nothing if already capturing, if the hardware reports no cameras, or if there is no
        /// preview to draw into.
        /// </summary>
        public void StartCapturing()
        {
            if (IsCapturing)
            {
                return;
            }

            if (App.HardwareInterface.Cameras == null || !App.HardwareInterface.Cameras.Any() )
            {
                return;
            }

            if (CameraViewTab.ContentVM == null)
            {
                return;
            }

            CameraViewTab.ContentVM.CurrentTrackerOverlayState = UIOverlayState.OrangeBox;
            // From here on App.ActiveSession is the page's temp session; StopCapturing swaps the
            // saved session back.
            App.ActiveSession = _tempSession;
            CameraViewTab.ContentVM.IsPairCapturing = true;

            // The preview's buffer handler rides the 100 ms timer while frame events go to
            // ProcessAvailableFrame; StopCapturing detaches both.
            _updateTimer.Elapsed += CameraViewTab.ContentVM.BufferTimerOnElapsed;
            App.HardwareInterface.StartCapture();
            App.HardwareInterface.FrameAvailable += ProcessAvailableFrame;
            IsCapturing = true;
        }

        /// <summary>
        /// Does nothing unless StartCapturing succeeded; it also relies on CameraViewTab.ContentVM
        /// still being the preview that StartCapturing attached.
        /// </summary>
        public void StopCapturing()
        {
            if (!IsCapturing)
            {
                return;
            }

            // Pending frame work on the active (temp) acquisition is allowed to finish before the
            // handlers are removed and capture stops.
            App.ActiveSession.ActiveAcquisition?.WaitUntilDelegateTasksNotRunning();
            CameraViewTab.ContentVM.IsPairCapturing = false;
            _updateTimer.Elapsed -= CameraViewTab.ContentVM.BufferTimerOnElapsed;
            App.HardwareInterface.FrameAvailable -= ProcessAvailableFrame;
            App.HardwareInterface.StopCapture();
            IsCapturing = false;
            // Blocks the calling thread for 200 ms after capture stops, and only then restores the
            // previous session.
            Task.Delay(200).Wait();
            App.ActiveSession = _prevSession;
        }

        /// <summary>
        /// Only acts while a procedure is running. Which flag is set depends on IsMeasuringSphere:
        /// true means the sphere loop, false means the calibration or verification wait, which both
        /// poll _snapCalCancelled.
        /// </summary>
        public void CancelSphereMeasurement(bool forceCancel = false)
        {
            if (!IsPerfOperation)
            {
                return;
            }

            // A forced cancel sets both flags with no prompt, so whichever loop is running sees
            // its request.
            if (forceCancel)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    _calcSphereCancelled = true;
                    _snapCalCancelled = true;
                });
            }
            else
            {
                System.Windows.MessageBoxResult meesageBoxResult;
                if (IsMeasuringSphere)
                {
                    WindowsBlurringEffects.Blurr();
                    meesageBoxResult = DevExpress.Xpf.Core.DXMessageBox.Show("Are you sure you want to cancel the sphere calculation?", "Cancel Sphere Calculation",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                }
                else
                {
                    WindowsBlurringEffects.Blurr();
                    meesageBoxResult = DevExpress.Xpf.Core.DXMessageBox.Show("Are you sure you want to cancel the calibration?", "Cancel Tracker Calibration",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                }
                WindowsBlurringEffects.UnBlurr();

                // Any answer other than Yes leaves both flags untouched and the procedure
                // continues.
                if (meesageBoxResult == System.Windows.MessageBoxResult.Yes)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (IsMeasuringSphere)
                            _calcSphereCancelled = true;
                        else
                            _snapCalCancelled = true;
                    });
                }
            }
        }

        public void OnSelTrackerPropChanged(object sender, EventArgs args)
        {
            OnSelectedTrackerChanged(sender, args);
        }

        /// <summary>
        /// While a sphere measurement runs, leaving is allowed and the loop is told to stop; during
        /// calibration or verification leaving is refused.
        /// </summary>
        public bool IsValid()
        {
            if (IsMeasuringSphere)
            {
                _calcSphereCancelled = true;
                return true;
            }
            else if (IsPerfOperation)
                return false;

            return true; ;
        }
        #region Private Methods

        /// <summary>
        /// Forwards to the tracker tab's command, honouring its CanExecute.
        /// </summary>
        private void DelegateCreateTracker()
        {
            if (TrackerTab.ContentVM.CreateTrackerCommand.CanExecute(null))
            {
                TrackerTab.ContentVM.CreateTrackerCommand.Execute(null);
            }
        }

        private void DelegateDeleteTracker()
        {
            if (TrackerTab.ContentVM.DeleteTrackerCommand.CanExecute(null))
            {
                TrackerTab.ContentVM.DeleteTrackerCommand.Execute(null);
            }
        }

        /// <summary>
        /// Needs a calibration pair and a selected tracker; otherwise it shows a message and
        /// returns a completed task without starting any work.
        /// </summary>
        private Task MeasureSphere()
        {
            if (_calibrationCamera == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Measure Sphere", "Please select a calibration camera in General Settings");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }
            else if (_selectedTracker == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Measure Sphere", "Select a tracker to measure sphere for.");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }

            // Reaching here with no temp session is treated as a broken precondition and thrown
            // synchronously, before any background work starts.
            if (_tempSession == null)
            {
                throw new InvalidOperationException("Temp session is empty. Should never be empty by this point.");
            }

            CameraViewTab.ContentVM.ShowOverlay = true;
            // The counters live outside the task and are captured by the lambda; they are fresh on
            // each command run.
            int measurementCnt = 0;
            var collectionOfPositions = new PointCollection();
            var collectionOfOrientations = new OrientationCollection();
            int samplesTriggered = 0;
            int failedSamplesTriggered = 0;
            // Navigation is blocked before the task starts and is re-enabled on both the normal
            // end and the cancel path inside it.
            MainViewModel.Current.AdvancedSettingsViewModel.CanNavigate = false;
            return Task.Run(() =>
            {
                IsPerfOperation = true;
                IsMeasuringSphere = true;
                ProgressBarText = $"{measurementCnt} Samples Taken, Waiting for trigger...";
                CanCancelSphereMeas = true;

                // The tracker's definition is copied, then each point is set to the origin for the
                // duration of sampling; the copy is put back both on cancel and after the loop.
                List<Point3D> currentDefinition = _selectedTracker.Definition.ToList();
                for (int i = 0; i < _selectedTracker.Definition.Count; i++)
                {
                    _selectedTracker.Definition[i] = new Point3D(0, 0, 0);
                }

                // Images from any earlier sphere run are deleted, together with the folder, before
                // the sampler is created.
                string folderForImages = Path.Combine(App.APP_FULL_PATH, App.MEASURE_SPHERE_IMGS_FOLDER_NAME);
                if (Directory.Exists(folderForImages))
                {
                    Directory.Delete(folderForImages, true);
                }
                var sampler = new Sampler(_tempAcquisition, folderForImages, App.Current.SaveImagesAuto);
                var definition = new TrackerGroupDefinition(_tempTrackerGroup);
                // The location definition for the calibration pair must exist; First throws if the
                // temp session has none for that pair id.
                var locDefinition = _tempSession.LocDefinitions.First(ld => _calibrationCamera.Id == ld.CameraPairId);

                _tempTrackerGroup.SetOrientationOffset(Matrix4x4.Identity);

                int minSamples = 10;
                var defTransform = Matrix4x4.Identity;
                // The pair's reference transform is saved and replaced by identity while sampling,
                // and the saved value is restored on both exit paths.
                defTransform = locDefinition.ReferenceTransform;
                _tempSession.ActiveAcquisition.EnsembleCollection.First().EnsembleLocation = locDefinition.LocationName;
                locDefinition.ReferenceTransform = Matrix4x4.Identity;
                // Hardware trigger listening is started here and ended on both the cancel path and
                // the normal end.
                App.HardwareInterface.BeginListenHardwareTrigger();
                // Stops after 10 passing samples or once failures exceed 11. For example, 9 passes
                // and 12 failures ends the loop, because 12 > 11.
                while (samplesTriggered < minSamples && !(failedSamplesTriggered > minSamples + 1))
                {
                    // Busy-waits without sleeping until a trigger arrives; the cancel flag is
                    // checked only inside this wait, so a cancel during a measurement takes effect
                    // at the next wait.
                    while (!App.HardwareInterface.IsTriggerPressed)
                    {
                        if (_calcSphereCancelled)
                        {
                            // The cancel path undoes every change made above: transform, trigger
                            // listening, trigger flag, UI flags, tracker definition and
                            // navigation.
                            locDefinition.ReferenceTransform = defTransform;
                            App.HardwareInterface.EndListenHardwareTrigger();
                            App.HardwareInterface.IsTriggerPressed = false;
                            _calcSphereCancelled = false;
                            ProgressBarText = "";
                            IsPerfOperation = false;
                            IsMeasuringSphere = false;
                            CanCancelSphereMeas = false;
                            _selectedTracker.Definition = currentDefinition;
                            MainViewModel.Current.AdvancedSettingsViewModel.ChangeCanNavigate(true);
                            return;
                        }
                    }

                    ProgressBarText = $"Measuring...";

                    _tempAcquisition.WaitUntilDelegateTasksCompletes();
                    // Waits for pending frame work, then samples with a 5 second span; only
                    // passing results add their average position and orientation.
                    TakeMeasurementResult measurementResult = sampler.TakeMeasurement(new TimeSpan(0, 0, 5), _tempTrackerGroup, definition, 50);
                    if (measurementResult.Passed)
                    {
                        samplesTriggered++;
                        collectionOfOrientations.Add(measurementResult.AverageOrientation);
                        collectionOfPositions.Add(measurementResult.AveragePosition);
                    }
                    else
                    {
                        failedSamplesTriggered++;
                    }

                    // The trigger flag is cleared by this code, so the next pass waits for a fresh
                    // press.
                    App.HardwareInterface.IsTriggerPressed = false;
                    measurementCnt++;
                    ProgressBarText = $"Samples Triggered: {samplesTriggered}/10, Failed Samples: " +
                                      $"{failedSamplesTriggered}. Waiting for trigger...";
                }

                // Runs even when the loop ended on failures, so the fit may get fewer than 10
                // positions.
                CollateSphereResults(collectionOfPositions, collectionOfOrientations);
                locDefinition.ReferenceTransform = defTransform;
                // The saved definition goes back in place whether or not the fit worked.
                _selectedTracker.Definition = currentDefinition;

                ProgressBarText = "";
                IsPerfOperation = false;
                IsMeasuringSphere = false;
                CanCancelSphereMeas = false;

                // The sphere view and EnableButton are refreshed whenever a sphere is present,
                // which after a failed fit can be a sphere set earlier.
                if (MainViewModel.Current.App.Sphere != null)
                {
                    TrackerTab.ContentVM.MeasuredSphere = new SphereViewModel(MainViewModel.Current.App.Sphere, _calibrationCamera);
                    OnPropertyChanged(nameof(EnableButton), false);
                }

                MainViewModel.Current.AdvancedSettingsViewModel.ChangeCanNavigate(true);
                App.HardwareInterface.EndListenHardwareTrigger();
                // Closes the blur that a successful fit in CollateSphereResults leaves open.
                WindowsBlurringEffects.UnBlurr();
            });
        }

        /// <summary>
        /// Accepts only "Sphere" or "Sticker"; any other selection returns silently. It also needs
        /// a calibration pair, a tracker with more than one target, and for "Sphere" an existing
        /// sphere.
        /// </summary>
        private Task SnapAndCalibrate(string selection)
        {
            if (selection != "Sphere" && selection != "Sticker") return Task.CompletedTask;
            else if (_calibrationCamera == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Snap and Calibrate", "Please select a calibration camera in General Settings");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }
            else if (_selectedTracker == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Snap and Calibrate", "Select a tracker to measure for.");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }
            else if (_selectedTracker.Targets <= 1)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Snap and Calibrate", "Can't snap and calibrate a single dot tracker");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }
            else if (selection == "Sphere" && App.Current.Sphere == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Snap and Calibrate", "Can't snap and calibrate without a sphere");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }

            // A missing temp session throws; a session with no location definitions returns
            // quietly before navigation is blocked.
            if (_tempSession == null)
            {
                throw new InvalidOperationException("Temp session is empty. Should never be empty by this point.");
            }

            if (!_tempSession.LocDefinitions.Any())
                return Task.CompletedTask;

            MainViewModel.Current.AdvancedSettingsViewModel.ChangeCanNavigate(false);
            CameraViewTab.ContentVM.ShowOverlay = true;

            return Task.Run(() =>
            {
                // The first location definition's reference transform is set to identity and is
                // not restored afterwards.
                _tempSession.LocDefinitions.First().ReferenceTransform = Matrix4x4.Identity;

                IsPerfOperation = true;
                // The wait below can be cancelled as the sphere measurement can.
                CanCancelSphereMeas = true;
                bool snapSuccessful = false;
                // The first ensemble is the one InitializeTempAcquisition built for the selected
                // tracker; an acquisition made without a selected tracker has none, and First
                // would throw.
                Ensemble curEnsemble = _tempAcquisition.EnsembleCollection.First();

                ProgressBarText = $"Waiting for hardware trigger...";
                App.HardwareInterface.BeginListenHardwareTrigger();
                // Busy-waits for the trigger; only _snapCalCancelled ends the wait early, and that
                // path also re-enables navigation.
                while (!App.HardwareInterface.IsTriggerPressed)
                {
                    if (_snapCalCancelled)
                    {
                        App.HardwareInterface.EndListenHardwareTrigger();
                        App.HardwareInterface.IsTriggerPressed = false;
                        _snapCalCancelled = false;
                        ProgressBarText = "";
                        IsPerfOperation = false;
                        CanCancelSphereMeas = false;
                        MainViewModel.Current.AdvancedSettingsViewModel.ChangeCanNavigate(true);
                        return;
                    }
                }

                // Cancelling is no longer offered once the trigger has been seen; the rest runs to
                // completion.
                App.HardwareInterface.IsTriggerPressed = false;
                CanCancelSphereMeas = false;

                // Everything is computed from the ensemble's state at the moment the trigger was
                // seen; if no ensemble was found, the definition is left untouched and the run
                // counts as failed.
                if (curEnsemble.EnsembleFound)
                {
                    if (App.Current.SaveImagesAuto)
                    {
                        // With automatic saving on, the tracker's image folder is emptied and the
                        // current image from the calibration pair is saved into it.
                        string folderForImages = Path.Combine(App.TRACKER_CALIB_IMGS_PATH, _selectedTracker.Name);
                        if (Directory.Exists(folderForImages))
                        {
                            Directory.Delete(folderForImages, true);
                        }
                        _tempSession.ActiveAcquisition.SaveCurrentImage(_calibrationCamera, folderForImages);
                    }
                    ProgressBarText = "Calculating...";
                    List<Point2D> rawPointsA = new List<Point2D>();
                    List<Point2D> rawPointsB = new List<Point2D>();

                    // A tracker using Uses1Nom contributes one symmetric average point per camera;
                    // otherwise every target location from each cluster is used.
                    if (_selectedTracker.Uses1Nom)
                    {
                        rawPointsA.Add(curEnsemble.ClusterA.SymAverageTargetLocation);
                        rawPointsB.Add(curEnsemble.ClusterB.SymAverageTargetLocation);
                    }
                    else
                    {
                        rawPointsA.AddRange(curEnsemble.ClusterA.TargetLocations);
                        rawPointsB.AddRange(curEnsemble.ClusterB.TargetLocations);
                    }

                    // Stereo triangulation of the matched 2D points gives 3D points in camera
                    // space; if it returns none, snapSuccessful stays false and the definition is
                    // not cleared.
                    PointCollection trackerDepths = _calibrationCamera.Calibration.Triangulate(rawPointsA, rawPointsB);

                    if (trackerDepths.Count > 0)
                    {
                        // A copy of the old definition is kept. If the fit fails, the tracker
                        // gets that definition back.
                        List<Point3D> previousDefinition = _selectedTracker.Definition.ToList();
                        _selectedTracker.Definition.Clear();

                        if (_selectedTracker.Targets > 1)
                        {
                            Matrix4x4 camPairRotation = new Matrix4x4();
                            double fitError = 0;
                            PointCollection expectedPositions = new PointCollection();

                            List<List<int>> imageTargetMatrix =
                                new List<List<int>>();
                            // The cluster's found matrix is a grid of flags; each cell equal to 1
                            // marks a dot at row i, column j.
                            imageTargetMatrix.AddRange(curEnsemble.ClusterA.ProcessorSettings.FoundMatrix);
                            double nominalDistance = curEnsemble.ClusterA.ProcessorSettings.NominalDotDistance;
                            // Expected layout: one origin point for Uses1Nom; with no matrix,
                            // Targets points along X; otherwise one point per flagged cell. For
                            // example, 3 targets at spacing 10 give (0,0,0), (10,0,0) and
                            // (20,0,0).
                            if (_selectedTracker.Uses1Nom)
                            {
                                expectedPositions.Add(new Point3D(0, 0, 0));
                            }
                            else
                            {
                                if (imageTargetMatrix.Count == 0)
                                {
                                    for (int i = 0; i < _selectedTracker.Targets; i++)
                                        expectedPositions.Add(new Point3D(nominalDistance * i, 0, 0));
                                }
                                else
                                {
                                    // For example, matrix [[1,1],[1,0]] at spacing 5 gives
                                    // (0,0,0), (0,5,0) and (5,0,0).
                                    for (int i = 0; i < imageTargetMatrix.Count; i++)
                                    {
                                        for (int j = 0; j < imageTargetMatrix[i].Count; j++)
                                        {
                                            if (imageTargetMatrix[i][j] == 1)
                                                expectedPositions.Add(new Point3D(nominalDistance * i, nominalDistance * j, 0));
                                        }
                                    }
                                }
                            }

                            // Fits a transform between the nominal layout and the triangulated
                            // points; the result is later applied to the triangulated points, and
                            // the fit error comes back through fitError.
                            camPairRotation = camPairRotation.FindTransformation(expectedPositions, trackerDepths, out fitError);

                            // A fit error at double.MaxValue counts as failure and the copied
                            // definition is restored.
                            if (fitError >= double.MaxValue)
                            {
                                _selectedTracker.Definition = previousDefinition;
                                snapSuccessful = false;
                            }
                            else
                            {
                                // The origin of the new definition is the transformed sphere
                                // origin for "Sphere", or the centre of the nominal layout for
                                // "Sticker": half of the largest X and of the largest Y. Three
                                // dots along X at spacing 10 give (10,0,0).
                                PointCollection transformedTrackerDepths = camPairRotation.TransformPoints(trackerDepths);
                                Point3D sphereOrigin;
                                if (selection == "Sphere")
                                    sphereOrigin = camPairRotation.TransformPoint(MainViewModel.Current.App.Sphere.Origin);
                                else
                                {
                                    double newX = expectedPositions.Select(x => x.X).Max() / 2.0;
                                    double newY = expectedPositions.Select(x => x.Y).Max() / 2.0;
                                    sphereOrigin = new Point3D(newX, newY, 0.0);
                                }
                                // Each transformed point minus that origin becomes one definition
                                // point, so the new definition is expressed relative to the chosen
                                // origin.
                                foreach (var point in transformedTrackerDepths)
                                {
                                    Point3D newPoint = new Point3D(point.X - sphereOrigin.X,
                                        point.Y - sphereOrigin.Y, point.Z - sphereOrigin.Z);

                                    _selectedTracker.Definition.Add(newPoint);
                                }

                                // The first save marks the tracker unverified with a new
                                // calibration date.
                                _selectedTracker.CalibrationDate = DateTime.Now;
                                _selectedTracker.IsVerified = false;
                                _selectedTracker.Save();

                                snapSuccessful = true;
                            }

                        }
                        else
                        {
                            _selectedTracker.Definition.Add(new Point3D(0,0,0));
                            _selectedTracker.CalibrationDate = DateTime.Now;
                            _selectedTracker.IsVerified = false;
                            _selectedTracker.Save();
                            snapSuccessful = true;
                        }
                    }
                }
                else
                {
                    snapSuccessful = false;
                }

                if (snapSuccessful)
                {
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Tracker Calibration", "Tracker Calibration successful.");
                    WindowsBlurringEffects.UnBlurr();
                    // CalibrationType and IsVerified are set after the first Save, so the tracker
                    // is saved again here.
                    if (selection == "Sticker")
                    {
                        _selectedTracker.CalibrationType = TrackerCalibType.Sticker;
                        _selectedTracker.IsVerified = true;
                    }
                    else
                    {
                        _selectedTracker.CalibrationType = TrackerCalibType.Cone;
                    }
                    _selectedTracker.Save();
                }
                else
                {
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Tracker Calibration", "Tracker Calibration unsuccessful. Please make sure Tracker with " + _selectedTracker.Targets.ToString() + " dots is visible and Unit is Capturing.");
                    WindowsBlurringEffects.UnBlurr();
                }

                // Common end for success and failure; the cancel path above returns before
                // reaching it.
                IsPerfOperation = false;
                ProgressBarText = "";
                App.HardwareInterface.EndListenHardwareTrigger();
                OnPropertyChanged(nameof(EnableVerify), false);
                TrackerTab.ContentVM.RefreshVerifyTrackerValues();
                MainViewModel.Current.AdvancedSettingsViewModel.ChangeCanNavigate(true);
            });
        }

        /// <summary>
        /// Needs a calibration pair and a selected tracker. Sticker calibrations are refused, and
        /// Cone calibrations need a sphere; unlike calibration, navigation is not blocked here.
        /// </summary>
        private Task VerifyTrackerGroup()
        {
            if (_calibrationCamera == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Verify Tracker Group", "Please select a calibration camera in General Settings");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }
            else if (_selectedTracker == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Verify Tracker Group", "Select a tracker to Verify.");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }
            else if (_selectedTracker.CalibrationType == TrackerCalibType.Sticker)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Verify Tracker Group", "Sticker calibrations cannot be verified");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }
            else if (App.Current.Sphere == null && _selectedTracker.CalibrationType == TrackerCalibType.Cone)
            {
                MainViewModel.ShowMessage("Verify Tracker Group", "Can't verify without a sphere.");
                return Task.CompletedTask;
            }

            if (_tempSession == null)
            {
                throw new InvalidOperationException("Temp session is empty. Should never be empty by this point.");
            }

            CameraViewTab.ContentVM.ShowOverlay = true;

            // The work runs on a background task; it relies on the temp acquisition having an
            // ensemble and the temp session having a location and a group definition.
            return Task.Run(() =>
            {
                // Earlier verification images for this tracker are deleted before the sampler is
                // created.
                string folderForImages = Path.Combine(App.TRACKER_VERIFY_IMGS_PATH, _selectedTracker.Name);
                if (Directory.Exists(folderForImages))
                {
                    Directory.Delete(folderForImages, true);
                }
                var sampler = new Sampler(_tempAcquisition, folderForImages, App.Current.SaveImagesAuto);
                _tempSession.LocDefinitions.First().ReferenceTransform = Matrix4x4.Identity;
                IsPerfOperation = true;
                // The wait below can be cancelled as the calibration's can.
                CanCancelSphereMeas = true;
                ProgressBarText = $"Verifying Tracker Calibration...";
                
                // As in calibration, the first ensemble belongs to the selected tracker.
                Ensemble curEnsemble = _tempAcquisition.EnsembleCollection.First();

                ProgressBarText = $"Waiting for hardware trigger...";

                App.HardwareInterface.BeginListenHardwareTrigger();
                // As in calibration, only _snapCalCancelled ends the wait without a trigger.
                while (!App.HardwareInterface.IsTriggerPressed)
                {
                    if (_snapCalCancelled)
                    {
                        App.HardwareInterface.EndListenHardwareTrigger();
                        App.HardwareInterface.IsTriggerPressed = false;
                        _snapCalCancelled = false;
                        ProgressBarText = "";
                        IsPerfOperation = false;
                        CanCancelSphereMeas = false;
                        return;
                    }
                }

                App.HardwareInterface.IsTriggerPressed = false;
                CanCancelSphereMeas = false;

                // With no ensemble found, nothing on the tracker changes and a failure message is
                // shown.
                if (curEnsemble.EnsembleFound)
                {
                    ProgressBarText = "Verifying...";
                    var definition = new TrackerGroupDefinition(_tempTrackerGroup);
                    // The session's first group definition, created by InitializeTempSession, is
                    // updated with the selected tracker before the sample is taken.
                    _tempSession.TGDefinitions[0].UpdateFinalDefinition(_selectedTracker);
                    _tempAcquisition.WaitUntilDelegateTasksCompletes();
                    TakeMeasurementResult measurementResult = sampler.TakeMeasurement(new TimeSpan(0, 0, 5), _tempTrackerGroup, definition, 50);
                    TrackerGroup tempTrackerGroup = _tempAcquisition.TrackerGroupCollection.First();

                    // The measured position is the translation of the averaged transform from a 5
                    // second sample.
                    var actual = measurementResult.AverageTransform.Translation;
                    Point3D trackerError = new Point3D(0, 0, 0);
                    if (_selectedTracker.CalibrationType == TrackerCalibType.Sticker)
                    {
                        // Need to find relative distance from sphere center instead of apex
                        // Find transformation from snapped triangulation and nominal data
                        List<Point2D> rawPointsA = new List<Point2D>();
                        List<Point2D> rawPointsB = new List<Point2D>();

                        if (_selectedTracker.Uses1Nom)
                        {
                            rawPointsA.Add(curEnsemble.ClusterA.SymAverageTargetLocation);
                            rawPointsB.Add(curEnsemble.ClusterB.SymAverageTargetLocation);
                        }
                        else
                        {
                            rawPointsA.AddRange(curEnsemble.ClusterA.TargetLocations);
                            rawPointsB.AddRange(curEnsemble.ClusterB.TargetLocations);
                        }

                        PointCollection trackerDepths =
                            _calibrationCamera.Calibration.Triangulate(curEnsemble.ClusterA.TargetLocations, curEnsemble.ClusterB.TargetLocations);
                        if (trackerDepths.Count > 0)
                        {
                            if (_selectedTracker.Targets > 1)
                            {
                                Matrix4x4 camPairRotation = new Matrix4x4();
                                double fitError = 0;
                                PointCollection expectedPositions = new PointCollection();

                                List<List<int>> imageTargetMatrix =
                                    new List<List<int>>();
                                // The nominal layout is built the same way as in SnapAndCalibrate,
                                // from the found matrix and the dot spacing.
                                imageTargetMatrix.AddRange(curEnsemble.ClusterA.ProcessorSettings.FoundMatrix);
                                double nominalDistance = curEnsemble.ClusterA.ProcessorSettings.NominalDotDistance;
                                if (_selectedTracker.Uses1Nom)
                                {
                                    expectedPositions.Add(new Point3D(0, 0, 0));
                                }
                                else
                                {
                                    if (imageTargetMatrix.Count() == 0)
                                    {
                                        for (int i = 0; i < _selectedTracker.Targets; i++)
                                            expectedPositions.Add(new Point3D(nominalDistance * i, 0, 0));
                                    }
                                    else
                                    {
                                        for (int i = 0; i < imageTargetMatrix.Count; i++)
                                        {
                                            for (int j = 0; j < imageTargetMatrix[i].Count; j++)
                                            {
                                                if (imageTargetMatrix[i][j] == 1)
                                                    expectedPositions.Add(new Point3D(nominalDistance * i,
                                                        nominalDistance * j, 0));
                                            }
                                        }
                                    }
                                }

                                // Here the arguments are in the order triangulated then nominal,
                                // and the layout centre is mapped through the result to get the
                                // reference point.
                                camPairRotation = camPairRotation.FindTransformation(trackerDepths,
                                    expectedPositions, out fitError);

                                double newX = expectedPositions.Select(x => x.X).Max() / 2.0;
                                double newY = expectedPositions.Select(x => x.Y).Max() / 2.0;

                                var tempPt = new Point3D(newX, newY, 0.0);
                                trackerError = camPairRotation.TransformPoint(tempPt);
                            }
                            else
                            {
                                trackerError = new Point3D(actual.X, actual.Y, actual.Z);
                            }
                        }
                    }
                    else
                        // when this is a cone, just use the sphere origin from the sphere class so we don't recalculate
                        trackerError = MainViewModel.Current.App.Sphere.Origin;

                    // The calibration error is the straight-line distance between the measured
                    // position and the reference. For example, measured (1,2,2) against reference
                    // (0,0,0) gives 3.
                    _selectedTracker.VerifyPosition = new Point3D(actual.X, actual.Y, actual.Z);
                    _selectedTracker.CalibrationError = Math.Sqrt(
                        Math.Pow(actual.X - trackerError.X, 2) +
                        Math.Pow(actual.Y - trackerError.Y, 2) +
                        Math.Pow(actual.Z - trackerError.Z, 2));
                    // The live image error is copied across, and the tracker is marked verified
                    // and saved.
                    _selectedTracker.ImageError = _selectedTracker.LiveImageError;
                    _selectedTracker.IsVerified = true;
                    _selectedTracker.Save();
                    TrackerTab.ContentVM.RefreshVerifyTrackerValues();
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Tracker Verification", "Tracker Verification successful.");
                    WindowsBlurringEffects.UnBlurr();
                }
                else
                {
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Tracker Verification", "Tracker verification unsuccessful. Tracker not found.");
                    WindowsBlurringEffects.UnBlurr();
                }

                IsPerfOperation = false;
                ProgressBarText = "";
                App.HardwareInterface.EndListenHardwareTrigger();
            });
        }

        /// <summary>
        /// Builds an acquisition with empty collections; with no preview it is returned empty. It
        /// returns null if either camera of the pair is not among the hardware cameras, matched by
        /// serial number.
        /// </summary>
        private Acquisition InitializeTempAcquisition()
        {
            // Create tracker group and trackers for this camera pair
            var acquisition = new Acquisition(Guid.Empty)
            {
                CameraPairCollection = new List<CameraPair>(),
                TrackerCollection = new List<Tracker>(),
                TrackerGroupCollection = new List<TrackerGroup>(),
                EnsembleCollection = new List<Ensemble>()

            };
            if (CameraViewTab.ContentVM == null)
            {
                return acquisition;
            }
            acquisition.CameraPairCollection.Add(CameraViewTab.ContentVM.CameraPair.Pair);

            ICameraSettings cameraA =
                App.HardwareInterface.Cameras.FirstOrDefault(x => x.SerialNumber == CameraViewTab.ContentVM.CameraPair.Pair.CameraASerialNumber);
            ICameraSettings cameraB =
                App.HardwareInterface.Cameras.FirstOrDefault(x => x.SerialNumber == CameraViewTab.ContentVM.CameraPair.Pair.CameraBSerialNumber);

            if (cameraA == null || cameraB == null)
            {
                return null;
            }

            // With a selected tracker the acquisition holds exactly one ensemble, one tracker and
            // the temp group, which the First calls in the procedures rely on.
            if (_selectedTracker != null)
            {
                var ensemble = new Ensemble(_selectedTracker, CameraViewTab.ContentVM.CameraPair.Pair, cameraA, cameraB);

                acquisition.EnsembleCollection.Add(ensemble);
                acquisition.TrackerCollection.Add(_selectedTracker);

                acquisition.TrackerGroupCollection.Add(_tempTrackerGroup);
            }

            return acquisition;
        }

        /// <summary>
        /// The temp group always ends up holding only the new tracker's id.
        /// </summary>
        private void UpdateAcquisitionTrackerGroup(Tracker newTracker)
        {
            _tempTrackerGroup.ListOfTrackerID.Clear();
            _tempTrackerGroup.ListOfTrackerID.Add(newTracker.Id);
        }

        /// <summary>
        /// The session gets the current temp acquisition, so _tempAcquisition must already be
        /// rebuilt. With no preview it has no location definitions.
        /// </summary>
        private Session InitializeTempSession()
        {
            var session = new Session();

            session.ActiveAcquisition = _tempAcquisition;

            if (CameraViewTab.ContentVM == null)
            {
                return session;
            }
            var roi = CameraViewTab.ContentVM.CameraPair.CameraA.CameraSettings.Roi;
            var roi2 = CameraViewTab.ContentVM.CameraPair.CameraB.CameraSettings.Roi;
            // A single location definition is built for the preview's pair id, using both cameras'
            // ROIs and an identity reference transform.
            var locDefinition = new LocationDefinition(CameraViewTab.ContentVM.CameraPair.Pair.Id, roi, roi2)
            {
                ReferenceTransform = Matrix4x4.Identity
            };
            session.LocDefinitions.Add(locDefinition);

            // The group definition is added and its id is linked to the location, which is what
            // TGDefinitions[0] in VerifyTrackerGroup reads.
            if (_tempTrackerGroup != null)
            {
                session.TGDefinitions.Add(new TrackerGroupDefinition(_tempTrackerGroup));
                locDefinition.TrackerGroupIds.Add(_tempTrackerGroup.Id);
            }

            return session;
        }

        /// <summary>
        /// Fits a sphere to the sample positions; the orientations are passed in but not read here.
        /// </summary>
        private void CollateSphereResults(PointCollection positions, OrientationCollection orientations)
        {
            var fitError = 0.0;
            var apex = new Point3D();
            // The fit returns the origin and also gives the fit error and apex through out
            // parameters.
            var origin = TrackerCalibrator.CalculateSphereFit(positions, out fitError, out apex);
            var sphere = new Sphere(origin, fitError, apex);
            sphere.Date = DateTime.Now;
            sphere.CameraPairId = _calibrationCamera.Id;

            // IsMeasured decides the result. On success the sphere is stored and the blur stays on
            // until MeasureSphere ends; on failure the blur is removed here.
            if (sphere.IsMeasured)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Sphere Fit", "Sphere Fit successful.");
                MainViewModel.Current.App.SetSphere(sphere);
            }
            else
            {
                MainViewModel.ShowMessage("Sphere Fit", "Sphere Fit unsuccessful.");
                WindowsBlurringEffects.UnBlurr();
            }
        }

        /// <summary>
        /// Runs on every frame event while capturing: the temp acquisition, if any, processes the
        /// frame with zero pointers and zero points, then the preview's buffers are refreshed.
        /// </summary>
        private void ProcessAvailableFrame(object sender, EventArgs eventArgs)
        {
            _tempAcquisition?.DelegateTasks(IntPtr.Zero, IntPtr.Zero, new Point2D(0, 0), new Point2D(0, 0));
            CameraViewTab.ContentVM.UpdateCameraFrameBuffers();
        }

        /// <summary>
        /// A new selection invalidates the temp acquisition and session, so capture is stopped,
        /// both are rebuilt for the new tracker, and capture is started again.
        /// </summary>
        private void OnSelectedTrackerChanged(object sender, EventArgs eventArgs)
        {
            OnPropertyChanged(nameof(EnableVerify), false);
            OnPropertyChanged(nameof(EnableButton), false);
            // Stopping first makes StopCapturing wait on and detach from the old acquisition and
            // restore the saved session before the temp objects are replaced.
            StopCapturing();

            if (TrackerTab.ContentVM.SelectedTracker != null)
            {
                _selectedTracker = TrackerTab.ContentVM.SelectedTracker.Tracker;
                UpdateAcquisitionTrackerGroup(_selectedTracker);
            }

            // Same rebuild order as in ReloadData: acquisition first, then the session that points
            // to it.
            _tempAcquisition = InitializeTempAcquisition();
            _tempSession = InitializeTempSession();
            if (_cameraViewTab.ContentVM != null)
            {
                _cameraViewTab.ContentVM.RegisterTempAcquisition(_tempAcquisition);
            }
            StartCapturing();
        }

        /// <summary>
        /// Sets a sphere built from fixed values without measuring; _calibrationCamera must be set,
        /// since its Id is read.
        /// </summary>
        private void GenerateDebugSphere()
        {
            var origin = new Point3D(149.71, 336.46, 1319.04);
            var sphere = new Sphere(origin, 0.11, new Point3D(160, 77, 37), _calibrationCamera.Id, DateTime.Now);
            MainViewModel.Current.App.SetSphere(sphere);

            if (MainViewModel.Current.App.Sphere != null)
            {
                TrackerTab.ContentVM.MeasuredSphere = new SphereViewModel(MainViewModel.Current.App.Sphere, _calibrationCamera);
                OnPropertyChanged(nameof(EnableButton), false);
            }
        }
        #endregion
    }
}
