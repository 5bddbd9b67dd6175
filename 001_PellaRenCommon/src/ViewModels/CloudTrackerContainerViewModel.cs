/*
 * Runs the cloud tracker setup page, which pairs a tracker setup tab with a live camera preview so
 * a cloud tracker group can be tried out on the selected calibration camera pair. ReloadData
 * builds both tabs and, when that pair is connected, a throwaway tracker group, acquisition and
 * session. StartCapturing swaps that temporary session into App.ActiveSession and routes timer
 * ticks and hardware frames to the preview. StopCapturing undoes this and restores the session
 * that was active at the last reload. Whenever the setup tab reports a new tracker selection, the
 * temporary acquisition and session are rebuilt, so ReloadData has to run before capturing or
 * verifying.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using PellaRen.Common.Abstract;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using SMR.CV;
using EZMetrology.MVVM;
using GalaSoft.MvvmLight.CommandWpf;
using PellaRen.Common.ViewModels.Enums;
using PellaRen.Common.ViewModels;

namespace PellaRen.Common.ViewModels
{
    public class CloudTrackerContainerViewModel : BindableBase, IReloadDataVM<CloudTrackerContainerViewModel>, IValidated
    {
        /// <summary>
        /// Ticks every 100 ms from construction onward; it only has an effect while capturing, when
        /// StartCapturing attaches the preview's buffer handler to Elapsed.
        /// </summary>
        private readonly Timer _updateTimer;

        #region Tab Related

        #region Tab0

        private TabPageViewModel<CloudTrackerSetupViewModel> _cloudTab;
        public TabPageViewModel<CloudTrackerSetupViewModel> CloudTab
        {
            get { return _cloudTab; }
            set { SetValue(ref _cloudTab, value); }
        }

        private TabPageViewModel<CameraPairPreviewViewModel> _cameraViewTab;
        public TabPageViewModel<CameraPairPreviewViewModel> CameraViewTab
        {
            get { return _cameraViewTab; }
            set { SetValue(ref _cameraViewTab, value); }
        }

        private AppSettingsViewModel _appSettingsViewModel;
        public AppSettingsViewModel AppSettingsViewModel
        {
            get { return _appSettingsViewModel; }
            set { SetValue(ref _appSettingsViewModel, value); }
        }

        private bool _isCapturing;
        public bool IsCapturing
        {
            get { return _isCapturing; }
            set { SetValue(ref _isCapturing, value); }
        }

        #endregion Tab0
        #endregion

        #region Relay commands

        #region Cloud Tracker Related

        /// <summary>
        /// Each read of this property builds a new RelayCommand, so the view gets a fresh command
        /// object every time it binds.
        /// </summary>
        public RelayCommand CreateCloudTrackerGroupCommand
        {
            get
            {
                return new RelayCommand(DelegateCreateCloudTrackerGroup);
            }
        }
        private void DelegateCreateCloudTrackerGroup()
        {
            // Forwards to the setup tab's own command, passing null as the parameter to both
            // CanExecute and Execute, so the setup view model keeps the create logic.
            if (CloudTab.ContentVM.CreateTrackerGroupCommand.CanExecute(null))
            {
                CloudTab.ContentVM.CreateTrackerGroupCommand.Execute(null);
            }
        }

        public RelayCommand DeleteCloudTrackerGroupCommand
        {
            get
            {
                return new RelayCommand(DelegateDeleteCloudTrackerGroup);
            }
        }
        private void DelegateDeleteCloudTrackerGroup()
        {
            if (CloudTab.ContentVM.DeleteTrackerGroupCommand.CanExecute(null))
            {
                CloudTab.ContentVM.DeleteTrackerGroupCommand.Execute(null);
            }
        }

        public RelayCommand VerifyTrackerGroupCommand
        {
            get
            {
                // The async lambda makes this an async void handler, so the command returns as
                // soon as VerifyCloudTrackerGroup hits its first await.
                return new RelayCommand(async () => await VerifyCloudTrackerGroup());
            }
        }

        #endregion

        #endregion

        #region Members
        private TrackerGroup _tempTrackerGroup;
        private Tracker _selectedTracker;

        /// <summary>
        /// Refreshed on every ReloadData that finds a connected calibration pair, so StopCapturing
        /// restores the session from the latest reload.
        /// </summary>
        private Session _prevSession; // Stored so that later on when disabling temporary capturing, it can revert to the session in place prior to this dialog opening.
        private Session _tempSession; // This is the session that will be used on the images.

        private CameraPair _calibrationCamera; // This is the camera that will be used during teach. During this session, any selected camera in other places in the app will not be used or not even taken into consideration.
        private Acquisition _tempAcquisition; // This is the acquisition that will be used on the images.
        #endregion
        
        #region Constructor(s)
        public CloudTrackerContainerViewModel()
        {
            _updateTimer = new Timer(100);
            _updateTimer.Start();
            _isCapturing = false;
            _selectedTracker = null;
            _tempAcquisition = null;
            _tempSession = null;
            _calibrationCamera = null;

            // Seeds the restore target in case StopCapturing runs before ReloadData has found a
            // connected camera pair.
            _prevSession = App.ActiveSession;

            // The Preview tab starts with no content; ReloadData fills it only when a connected
            // calibration pair exists.
            CloudTab = new TabPageViewModel<CloudTrackerSetupViewModel>("Cloud", MainViewModel.Current.AdvancedSettingsViewModel.CloudTrackerSetupViewModel);
            CameraViewTab = new TabPageViewModel<CameraPairPreviewViewModel>("Preview", null);
        }
        #endregion

        #region Interface IReloadDataVM
        public void ReloadData()
        {
            // The view selects the tab whose IsVisible is true, so the page opens on its first tab.
            CloudTab = new TabPageViewModel<CloudTrackerSetupViewModel>("Cloud", MainViewModel.Current.AdvancedSettingsViewModel.CloudTrackerSetupViewModel) { IsVisible = true };
            // Removing the handler before adding it keeps repeated reloads from subscribing
            // OnSelectedTrackerChanged more than once.
            CloudTab.ContentVM.SelectedTrackerChanged -= OnSelectedTrackerChanged;
            CloudTab.ContentVM.SelectedTrackerChanged += OnSelectedTrackerChanged;
            CloudTab.ContentVM.ReloadData();

            if (App.SelectedCalibCamPair != null && App.SelectedCalibCamPair.IsConnected)
            {
                // Registers the preview in the AutoROI view model's CameraPairPreviews, so that
                // model also tracks this preview.
                AutoROIViewModel autoROIViewModel = new AutoROIViewModel(this.AppSettingsViewModel);
                CameraPairPreviewViewModel calibDialogCameraPair = new CameraPairPreviewViewModel(
                    App.SelectedCalibCamPair, 
                    this.AppSettingsViewModel, 
                    autoROIViewModel,
                    null);
                autoROIViewModel.CameraPairPreviews.Add(calibDialogCameraPair);
                CameraViewTab = new TabPageViewModel<CameraPairPreviewViewModel>("Preview", calibDialogCameraPair);
            }
            else
            {
                CameraViewTab = new TabPageViewModel<CameraPairPreviewViewModel>("Preview", null);
            }

            // Order matters here: CameraViewTab must already hold its preview and
            // _tempTrackerGroup must be set before InitializeTempAcquisition reads both.
            // InitializeTempSession in turn reads _tempAcquisition, so the acquisition is built
            // first.
            if (App.SelectedCalibCamPair != null && App.SelectedCalibCamPair.IsConnected)
            {
                TrackerGroup tempTrackerGroup = new TrackerGroup("testTracker", TrackerGroupType.Cloud);
                TrackerGroup calibTrackerGroup = tempTrackerGroup;
                _tempTrackerGroup = calibTrackerGroup;
                _prevSession = App.ActiveSession;
                _calibrationCamera = App.SelectedCalibCamPair;
                _tempAcquisition = InitializeTempAcquisition();
                _tempSession = InitializeTempSession();
                // Just register the temporary acquisition to the camera pair proxies that we have
                // Don't touch any other acquisitions that are part of the session.
                if (CameraViewTab.ContentVM != null)
                {
                    CameraViewTab.ContentVM.RegisterTempAcquisition(_tempAcquisition);
                }
            }
            else
            {
                // With no connected pair, _calibrationCamera stays null, and
                // VerifyCloudTrackerGroup then asks the user to pick a calibration camera.
                _calibrationCamera = null;
            }

            // Forwards each listed group's CloudTrackerChanged to SelectedTrackerChanged, which
            // ends in OnSelectedTrackerChanged here.
            CloudTab.ContentVM.WatchForTrackerGroupChange(); 
        }
        #endregion

        public void SubscribeAllEventListeners()
        {
        }

        public void UnsubscribeAllEventListeners()
        {
            // Detaches the handler that ReloadData attached to the setup view model's selection
            // event.
            CloudTab.ContentVM.SelectedTrackerChanged -= OnSelectedTrackerChanged;
        }

        public bool IsValid()
        {
            return true;
        }

        /// <summary>
        /// Runs three checks in order: calibration camera, then temp tracker group, then temp
        /// session. The first two show a message between Blurr and UnBlurr and return a completed
        /// task. A null session throws instead. The remaining work runs on a thread-pool task.
        /// </summary>
        private Task VerifyCloudTrackerGroup()
        {
            if (_calibrationCamera == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Verify Cloud", "Please select a calibration camera in General Settings");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }

            if (_tempTrackerGroup == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Verify Cloud", "Please select a tracker group in order to proceed");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }

            if (_tempSession == null)
            {
                throw new InvalidOperationException("Temp session is empty. Should never be empty by this point.");
            }
            CameraViewTab.ContentVM.ShowOverlay = true;
            return Task.Run(() =>
            {

                // First() throws if the temp session has no location definition, which happens
                // when the preview was missing when InitializeTempSession ran.
                _tempSession.LocDefinitions.First().ReferenceTransform = System.Numerics.Matrix4x4.Identity;
                App.HardwareInterface.EndListenHardwareTrigger();
            });
        }
        
        /// <summary>
        /// Rebuilds the temp acquisition and session from the new selection. The rebuilt session
        /// becomes App.ActiveSession only while capturing; otherwise StartCapturing picks it up
        /// later.
        /// </summary>
        private void OnSelectedTrackerChanged(object sender, EventArgs e)
        {
            TrackerGroup calibTrackerGroup = new TrackerGroup("testTracker", TrackerGroupType.Cloud);
            _tempAcquisition = InitializeTempAcquisition();
            _tempSession = InitializeTempSession();
            if (IsCapturing)
            {
                App.ActiveSession = _tempSession;
            }
            // Just register the temporary acquisition to the camera pair proxies that we have
            // Don't touch any other acquisitions that are part of the session.
            if (CameraViewTab.ContentVM != null)
            {
                CameraViewTab.ContentVM.RegisterTempAcquisition(_tempAcquisition);
            }
        }

        /// <summary>
        /// Returns without doing anything if capture is already running, if the hardware reports no
        /// cameras, or if the preview tab has no content.
        /// </summary>
        public void StartCapturing()
        {
            if(IsCapturing)
                return;

            if (App.HardwareInterface.Cameras == null || App.HardwareInterface.Cameras.Any() == false)
            {
                return;
            }

            if (CameraViewTab.ContentVM == null)
            {
                return;
            }

            // From here until StopCapturing, the app-wide active session is the temporary one, so
            // frame processing works on the temp acquisition's ensembles.
            App.ActiveSession = _tempSession;
            CameraViewTab.ContentVM.IsPairCapturing = true;
            CameraViewTab.ContentVM.CurrentTrackerOverlayState = UIOverlayState.OrangeBoxWNumbers;
            // Subscribes the preview's buffer refresh to the 100 ms timer; StopCapturing removes
            // this same handler.
            _updateTimer.Elapsed += CameraViewTab.ContentVM.BufferTimerOnElapsed;

            // Capture starts before the FrameAvailable subscription, and IsCapturing turns true
            // only after both steps, so the guard at the top stays false until setup is done.
            App.HardwareInterface.StartCapture();
            App.HardwareInterface.FrameAvailable += ProcessAvailableFrame;
            IsCapturing = true;
        }

        /// <summary>
        /// Undoes StartCapturing roughly in reverse. It first waits for the active acquisition's
        /// delegate tasks, so no frame is still being processed when the handlers come off and
        /// capture stops.
        /// </summary>
        public void StopCapturing()
        {
            if(!IsCapturing)
                return;

            App.ActiveSession.ActiveAcquisition?.WaitUntilDelegateTasksNotRunning();
            CameraViewTab.ContentVM.IsPairCapturing = false;
            _updateTimer.Elapsed -= CameraViewTab.ContentVM.BufferTimerOnElapsed;
            App.HardwareInterface.FrameAvailable -= ProcessAvailableFrame;
            App.HardwareInterface.StopCapture();
            IsCapturing = false;
            // Blocks the calling thread for 200 ms after the hardware stops, before the temp group
            // is deleted and the previous session is restored.
            Task.Delay(200).Wait();

            if(_tempTrackerGroup != null)
            {
                _tempTrackerGroup.Delete();
            }
            
            // Puts back the session captured at the last reload or at construction, even if
            // OnSelectedTrackerChanged had swapped in another temp session.
            App.ActiveSession = _prevSession;
        }

        /// <summary>
        /// Builds the acquisition used on preview frames. It has three outcomes: empty lists when
        /// there is no preview, null when camera A or B's serial number matches no hardware camera,
        /// and otherwise one Ensemble per tracker. With a selected group, the temp tracker group is
        /// added to TrackerGroupCollection even if it has neither a cloud nor a center tracker.
        /// </summary>
        private Acquisition InitializeTempAcquisition()
        {
            Acquisition calibAcquisition = new Acquisition(Guid.Empty)
            {
                CameraPairCollection = new System.Collections.Generic.List<CameraPair>(),
                TrackerCollection = new System.Collections.Generic.List<Tracker>(),
                TrackerGroupCollection = new System.Collections.Generic.List<TrackerGroup>(),
                EnsembleCollection = new System.Collections.Generic.List<Ensemble>()
            };

            if (CameraViewTab.ContentVM == null)
            {
                // Adding camera should fail if the cameras haven't been initialized
                return calibAcquisition;
            }
            // Sets the flag on the shared camera pair object itself, not on a copy, before the
            // pair joins the acquisition.
            CameraViewTab.ContentVM.CameraPair.Pair.NeedsForbiddenZones = true;

            calibAcquisition.CameraPairCollection.Add(CameraViewTab.ContentVM.CameraPair.Pair);

            ICameraSettings aSettings = App.HardwareInterface.Cameras.FirstOrDefault(c =>
                c.SerialNumber == CameraViewTab.ContentVM.CameraPair.Pair.CameraASerialNumber);
            ICameraSettings bSettings = App.HardwareInterface.Cameras.FirstOrDefault(c =>
                c.SerialNumber == CameraViewTab.ContentVM.CameraPair.Pair.CameraBSerialNumber);

            if (aSettings == null || bSettings == null)
            {
                // Adding camera should fail if the cameras haven't been initialized
                return null;
            }

            if (_tempTrackerGroup != null)
            {
                if (CloudTab.ContentVM.SelectedTrackerGroup != null)
                {
                    var cTracker = CloudTab.ContentVM?.SelectedTrackerGroup?.CloudTracker?.Tracker;
                    var cCenterTracker = CloudTab.ContentVM?.SelectedTrackerGroup?.CenterPointTracker?.Tracker;
                    // Starts a new ID list on every rebuild, so changing the selection does not
                    // pile up IDs from earlier calls.
                    _tempTrackerGroup.ListOfTrackerID = new System.Collections.Generic.List<Guid>();
                    if (cTracker != null)
                    {
                        // Cloud trackers are generated from the selected group's TrackerGroup, but
                        // only when that group has a cloud tracker; each generated tracker gets
                        // its own Ensemble on the preview pair.
                        var cTrackers = TrackerGroup.GenerateCloudTrackersFor(CloudTab?.ContentVM?.SelectedTrackerGroup?.TrackerGroup);
                        //adding and witholding the id's from the cloud trackers
                        foreach (Tracker tracker in cTrackers)
                        {
                            //the trackers are in the order in which they arrived in the cloud code and don't need to be ordered or removed
                            _tempTrackerGroup.AddTracker(tracker.Id);
                            Ensemble calibEnsemble = new Ensemble(tracker, CameraViewTab.ContentVM.CameraPair.Pair, aSettings, bSettings);
                            calibAcquisition.EnsembleCollection.Add(calibEnsemble);
                            calibAcquisition.TrackerCollection.Add(tracker);
                        }
                    }
                    if (cCenterTracker != null)
                    {
                        // Builds a separate center tracker from the chosen one's targets and
                        // geometry, so the temp group does not hold the saved center tracker.
                        Tracker calibCenterTracker = new Tracker("cloud Center", cCenterTracker.Targets);
                        calibCenterTracker.DotDiameter = cCenterTracker.DotDiameter;
                        calibCenterTracker.Definition = cCenterTracker.Definition;
                        calibCenterTracker.NominalHeight = cCenterTracker.NominalHeight;
                        calibCenterTracker.NominalStep = cCenterTracker.NominalStep;
                        calibCenterTracker.NominalWidth = cCenterTracker.NominalWidth;

                        // Inserting at index 0 puts the center copy's Id ahead of every cloud
                        // tracker Id added by the loop above.
                        _tempTrackerGroup.ListOfTrackerID.Insert(0, calibCenterTracker.Id);
                        Ensemble calibEnsemble = new Ensemble(calibCenterTracker, CameraViewTab.ContentVM.CameraPair.Pair, aSettings, bSettings);
                        calibAcquisition.EnsembleCollection.Add(calibEnsemble);
                        calibAcquisition.TrackerCollection.Add(calibCenterTracker);
                    }
                        calibAcquisition.TrackerGroupCollection.Add(_tempTrackerGroup);
                }
            }

            return calibAcquisition;
        }

        /// <summary>
        /// Wraps _tempAcquisition, which may be null, in a new session. When a preview exists, the
        /// session gets one location definition built from the pair Id and both cameras' ROI
        /// rectangles, with an identity reference transform. It gets a tracker group definition for
        /// the temp group only when the setup tab has a selected group.
        /// </summary>
        private Session InitializeTempSession()
        {
            Session calibrationCamSession = new Session();

            calibrationCamSession.ActiveAcquisition = _tempAcquisition;

            if (CameraViewTab.ContentVM == null)
            {
                // Adding camera should fail if the cameras haven't been initialized
                return calibrationCamSession;
            }

            // Create a location definition for the cameras being used in the temp session.
            System.Drawing.Rectangle cameraA = CameraViewTab.ContentVM.CameraPair.CameraA.CameraSettings.Roi;
            System.Drawing.Rectangle cameraB = CameraViewTab.ContentVM.CameraPair.CameraB.CameraSettings.Roi;

            LocationDefinition cameraView3DLocation = new LocationDefinition(
                CameraViewTab.ContentVM.CameraPair.Pair.Id, cameraA, cameraB);

            cameraView3DLocation.ReferenceTransform = System.Numerics.Matrix4x4.Identity;

            calibrationCamSession.LocDefinitions.Add(cameraView3DLocation);

            if (CloudTab.ContentVM?.SelectedTrackerGroup != null)
            {
                calibrationCamSession.TGDefinitions.Add(new TrackerGroupDefinition(_tempTrackerGroup));
            }

            return calibrationCamSession;
        }

        /// <summary>
        /// Handler for each hardware frame while capturing: it runs the temp acquisition's delegate
        /// tasks with zero pointers and origin points, skipping them if the acquisition is null,
        /// then refreshes the preview's frame buffers.
        /// </summary>
        private void ProcessAvailableFrame(object sender, EventArgs eventArgs)
        {
            _tempAcquisition?.DelegateTasks(IntPtr.Zero, IntPtr.Zero, new Point2D(0, 0), new Point2D(0, 0));

            CameraViewTab.ContentVM.UpdateCameraFrameBuffers();
        }
    }
}
