/*
 * Runs the advanced-settings area by keeping one boolean visibility flag per page and switching
 * which flag is true. A page request arrives as a string through ChangeViewCommand and is parsed
 * into an AdvancedSettingsWindowEnum. ChangeView then checks the page being left, hides every page
 * and detaches the child view models' event listeners. It then stops the capture loops that do not
 * belong to the target page, shows and reloads that page, and records it in _prevWindow.
 * ChangeToPrevView can rebuild the hardware interface to match the selected calibration camera
 * pair before reopening that page. The child view models are assigned from outside through their
 * setters and are dereferenced without null checks, so they must be set before any navigation.
 */
using DevExpress.Mvvm.Native;
using EZMetrology.MVVM;
using CalvoMex.UI.Windows;
using PellaRen.Common.Models;
using PellaRen.Common.Services;
using PellaRen.Common.Utilities;
using PellaRen.Common.Validation;
using PellaRen.Common.ViewModels.WheelSetup;
using GalaSoft.MvvmLight.Command;
using System;
using System.Linq;
using System.Windows;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Holds the child view models of the advanced pages and decides which page is visible, when
    /// camera capture runs and when control returns to MainViewModel.
    /// </summary>
    public class AdvancedSettingsViewModel : BindableBase
    {
        #region fields
        /// <summary>
        /// Read only by the Main case of ChangeView, which reloads the main pages and makes the
        /// main view visible again.
        /// </summary>
        private MainViewModel _mainViewModel;

        /// <summary>
        /// The child view models below are assigned through their public setters, not by the
        /// constructor; ChangeView and UnsubscribeAllViewModelListeners call into several of them
        /// directly.
        /// </summary>
        private CameraCalibrationViewModel _cameraCalibrationViewModel;

        private CameraSetupViewModel _cameraSetupViewModel;
        private EngineTrackerGroupsViewModel _engineTrackerGroupsViewModel;
        private TrackerViewPreviewViewModel _trackerViewPreviewViewModel;
        private CloudTrackerContainerViewModel _cloudTrackerContainerViewModel;
        private TrackerSetupViewModel _trackerSetupViewModel;
        private CloudTrackerSetupViewModel _cloudTrackerSetupViewModel;
        private ImageProcessingViewModel _imageProcessingViewModel;
        private ProcedureSetupViewModel _procedureSetupViewModel;
        private EnvironmentSettingsViewModel _environmentSettingsViewModel;
        private WheelTrackerGroupsViewModel _wheelTrackerGroupsViewModel;
        private WheelTGSetupContainerViewModel _wheelTGSetupContainerViewModel;
        private VerifyViewModel _verifyViewModel;
        private IOViewModel _ioViewModel;
        private CameraReferenceContainerViewModel _cameraReferenceContainerViewModel;

        private TGVerifyContainerViewModel _tGVerifyContainerViewModel;

        private AppSettingsViewModel _appSettingsViewModel;

        /// <summary>
        /// Only the constructor and the Main case of ChangeView write this, both setting it false;
        /// HideAllViews does not touch it.
        /// </summary>
        private bool _advancedSettingsViewVisible;

        /// <summary>
        /// Page flags: after ChangeView opens a non-Main page, exactly one of these ten is true,
        /// because HideAllViews clears all ten and each case sets one back; the Main case leaves
        /// all ten false.
        /// </summary>
        private bool _cameraSetupViewVisible;
        private bool _cameraCalibrationViewVisible;
        private bool _trackerViewVisible;
        private bool _engineProbeDesignerViewVisible;
        private bool _wheelProbeDesignerViewVisible;
        private bool _imageProcessingViewVisible;
        private bool _cloudTrackerDesignerViewVisible;
        private bool _createProcedureViewVisible;
        private bool _ioWindowViewVisible;

        /// <summary>
        /// Re-entry guard for LaunchSAWindow; it is true for as long as the modal software admin
        /// dialog is open.
        /// </summary>
        private bool _swaWindowOpen;


        private bool _environmentSettingsViewVisible;

        /// <summary>
        /// Last page opened by ChangeView. The Main case does not update it, so after returning to
        /// the main view it still names the advanced page that was left, and ChangeToPrevView
        /// reopens that page. ValidatePrevView also reads it to decide which page must validate
        /// before leaving.
        /// </summary>
        private AdvancedSettingsWindowEnum _prevWindow;

        #endregion fields

        #region Properties

        public MainViewModel MainViewModel
        {
            get { return _mainViewModel; }
            set
            {
                // Each property stores its value through the base class SetValue helper with
                // nameof the property, so a renamed property keeps a matching name.
                SetValue<MainViewModel>(ref _mainViewModel, value, false, nameof(MainViewModel));
            }
        }
        public CameraCalibrationViewModel CameraCalibrationViewModel
        {
            get { return _cameraCalibrationViewModel; }
            set
            {
                SetValue<CameraCalibrationViewModel>(ref _cameraCalibrationViewModel, value, false, nameof(CameraCalibrationViewModel));
            }
        }

        public CameraSetupViewModel CameraSetupViewModel
        {
            get { return _cameraSetupViewModel; }
            set
            {
                SetValue<CameraSetupViewModel>(ref _cameraSetupViewModel, value, false, nameof(CameraSetupViewModel));
            }
        }
        public EngineTrackerGroupsViewModel EngineTrackerGroupsViewModel
        {
            get { return _engineTrackerGroupsViewModel; }
            set
            {
                SetValue<EngineTrackerGroupsViewModel>(ref _engineTrackerGroupsViewModel, value, false, nameof(EngineTrackerGroupsViewModel));
            }
        }

        public TrackerViewPreviewViewModel TrackerViewPreviewViewModel
        {
            get { return _trackerViewPreviewViewModel; }
            set
            {
                SetValue<TrackerViewPreviewViewModel>(ref _trackerViewPreviewViewModel, value, false, nameof(TrackerViewPreviewViewModel));
            }
        }

        public CloudTrackerContainerViewModel CloudTrackerContainerViewModel
        {
            get { return _cloudTrackerContainerViewModel; }
            set
            {
                SetValue<CloudTrackerContainerViewModel>(ref _cloudTrackerContainerViewModel, value, false, nameof(CloudTrackerContainerViewModel));
            }
        }

        public TrackerSetupViewModel TrackerSetupViewModel
        {
            get { return _trackerSetupViewModel; }
            set
            {
                SetValue<TrackerSetupViewModel>(ref _trackerSetupViewModel, value, false, nameof(TrackerSetupViewModel));
            }
        }

        public CloudTrackerSetupViewModel CloudTrackerSetupViewModel
        {
            get { return _cloudTrackerSetupViewModel; }
            set
            {
                SetValue<CloudTrackerSetupViewModel>(ref _cloudTrackerSetupViewModel, value, false, nameof(CloudTrackerSetupViewModel));
            }
        }
        public ImageProcessingViewModel ImageProcessingViewModel
        {
            get { return _imageProcessingViewModel; }
            set
            {
                SetValue<ImageProcessingViewModel>(ref _imageProcessingViewModel, value, false, nameof(ImageProcessingViewModel));
            }
        }
        public ProcedureSetupViewModel ProcedureSetupViewModel
        {
            get { return _procedureSetupViewModel; }
            set
            {
                SetValue<ProcedureSetupViewModel>(ref _procedureSetupViewModel, value, false, nameof(ProcedureSetupViewModel));
            }
        }

        public EnvironmentSettingsViewModel EnvironmentSettingsViewModel
        {
            get { return _environmentSettingsViewModel; }
            set
            {
                SetValue<EnvironmentSettingsViewModel>(ref _environmentSettingsViewModel, value, false, nameof(EnvironmentSettingsViewModel));
            }
        }

        public WheelTrackerGroupsViewModel WheelTrackerGroupsViewModel
        {
            get { return _wheelTrackerGroupsViewModel; }
            set
            {
                SetValue<WheelTrackerGroupsViewModel>(ref _wheelTrackerGroupsViewModel, value, false, nameof(WheelTrackerGroupsViewModel));
            }
        }
        public WheelTGSetupContainerViewModel WheelTGSetupContainerViewModel
        {
            get { return _wheelTGSetupContainerViewModel; }
            set
            {
                SetValue<WheelTGSetupContainerViewModel>(ref _wheelTGSetupContainerViewModel, value, false, nameof(WheelTGSetupContainerViewModel));
            }
        }

        public VerifyViewModel VerifyViewModel
        {
            get { return _verifyViewModel; }
            set
            {
                SetValue<VerifyViewModel>(ref _verifyViewModel, value, false, nameof(VerifyViewModel));
            }
        }
        public IOViewModel IOViewModel
        {
            get { return _ioViewModel; }
            set
            {
                SetValue<IOViewModel>(ref _ioViewModel, value, false, nameof(IOViewModel));
            }
        }

        public CameraReferenceContainerViewModel CameraReferenceContainerViewModel
        {
            get { return _cameraReferenceContainerViewModel; }
            set
            {
                SetValue<CameraReferenceContainerViewModel>(ref _cameraReferenceContainerViewModel, value, false, nameof(CameraReferenceContainerViewModel));
            }
        }

        public TGVerifyContainerViewModel TGVerifyContainerViewModel
        {
            get { return _tGVerifyContainerViewModel; }
            set
            {
                SetValue<TGVerifyContainerViewModel>(ref _tGVerifyContainerViewModel, value, false, nameof(TGVerifyContainerViewModel));
            }
        }

        public AppSettingsViewModel AppSettingsViewModel
        {
            get { return _appSettingsViewModel; }
            set
            {
                SetValue<AppSettingsViewModel>(ref _appSettingsViewModel, value, false, nameof(AppSettingsViewModel));
            }
        }

        /// <summary>
        /// Bound visibility of the whole advanced-settings area; the individual page flags below
        /// select the page within it.
        /// </summary>
        public bool AdvancedSettingsViewVisible {
            get { return _advancedSettingsViewVisible; }
            set { SetValue<bool>(ref _advancedSettingsViewVisible, value, false, nameof(AdvancedSettingsViewVisible)); }
        }

        public bool CameraSetupViewVisible {
            get { return _cameraSetupViewVisible; }
            set { SetValue<bool>(ref _cameraSetupViewVisible, value, false, nameof(CameraSetupViewVisible)); }
        }
        public bool CameraCalibrationViewVisible {
            get { return _cameraCalibrationViewVisible; }
            set { SetValue<bool>(ref _cameraCalibrationViewVisible, value, false, nameof(CameraCalibrationViewVisible)); }
        }
        public bool TrackerViewVisible {
            get { return _trackerViewVisible; }
            set { SetValue<bool>(ref _trackerViewVisible, value, false, nameof(TrackerViewVisible)); }
        }
        public bool EngineProbeDesignerViewVisible {
            get { return _engineProbeDesignerViewVisible; }
            set { SetValue<bool>(ref _engineProbeDesignerViewVisible, value, false, nameof(EngineProbeDesignerViewVisible)); }
        }

        public bool WheelProbeDesignerViewVisible {
            get { return _wheelProbeDesignerViewVisible; }
            set { SetValue<bool>(ref _wheelProbeDesignerViewVisible, value, false, nameof(WheelProbeDesignerViewVisible)); }
        }

        public bool ImageProcessingViewVisible {
            get { return _imageProcessingViewVisible; }
            set { SetValue<bool>(ref _imageProcessingViewVisible, value, false, nameof(ImageProcessingViewVisible)); }
        }

        public bool CloudTrackerDesignerViewVisible {
            get { return _cloudTrackerDesignerViewVisible; }
            set { SetValue<bool>(ref _cloudTrackerDesignerViewVisible, value, false, nameof(CloudTrackerDesignerViewVisible)); }
        }

        public bool CreateProcedureViewVisible {
            get { return _createProcedureViewVisible; }
            set { SetValue<bool>(ref _createProcedureViewVisible, value, false, nameof(CreateProcedureViewVisible)); }
        }

        public bool IOWindowViewVisible {
            get { return _ioWindowViewVisible; }
            set { SetValue<bool>(ref _ioWindowViewVisible, value, false, nameof(IOWindowViewVisible)); }
        }
        public bool SWAWindowOpen
        {
            get { return _swaWindowOpen; }
            set { SetValue<bool>(ref _swaWindowOpen, value, false, nameof(SWAWindowOpen)); }
        }


        public bool EnvironmentSettingsViewVisible {
            get { return _environmentSettingsViewVisible; }
            set { SetValue<bool>(ref _environmentSettingsViewVisible, value, false, nameof(EnvironmentSettingsViewVisible)); }
        }

        /// <summary>
        /// Starts true; ChangeCanNavigate is the only writer in this class, and calling it with no
        /// argument sets it false.
        /// </summary>
        private bool _canNavigate = true;
        public bool CanNavigate
        {
            get { return _canNavigate; }
            set { SetValue<bool>(ref _canNavigate, value, false, nameof(CanNavigate));}
        }

        /// <summary>
        /// A new command is built on each read. The string parameter goes through
        /// WindowStrToAdvSettingsEnum, so an unknown page name opens Setup instead of failing.
        /// </summary>
        public RelayCommand<string> ChangeViewCommand
        {
            get { return new RelayCommand<string>(viewName => ChangeView(WindowStrToAdvSettingsEnum(viewName))); }
        }

        /// <summary>
        /// Runs LaunchSAWindow, which blocks on a modal dialog.
        /// </summary>
        public RelayCommand LaunchSoftwareAdminCommand
        {
            get { return new RelayCommand(LaunchSAWindow); }
        }
        public RelayCommand OpenManualCommand
        {
            get { return new RelayCommand(OpenManual); }
        }
        #endregion properties

        #region constructors
        /// <summary>
        /// Only the app settings view model is taken here; the area starts hidden and _prevWindow
        /// starts at Setup, so the first ChangeToPrevView opens the camera setup page.
        /// </summary>
        public AdvancedSettingsViewModel(AppSettingsViewModel appSettings)
        {
            AppSettingsViewModel = appSettings;
            AdvancedSettingsViewVisible = false;
            _prevWindow = AdvancedSettingsWindowEnum.Setup;
        }
        #endregion constructors

        /// <summary>
        /// The parameter defaults to false, so a bare call disables navigation and re-enabling
        /// needs an explicit true.
        /// </summary>
        public void ChangeCanNavigate(bool canNavigate = false)
        {
            CanNavigate = canNavigate;
        }
        /// <summary>
        /// Brings the hardware interface in line with the selected calibration camera pair, then
        /// reopens the page stored in _prevWindow, which still goes through ValidatePrevView.
        /// </summary>
        public void ChangeToPrevView()
        {

            // With no selected pair the hardware interface is left as it is.
            if(App.SelectedCalibCamPair != null)
            {
                // A null hardware interface makes the left operand true, so the right operand,
                // which dereferences it, is never evaluated. Otherwise a mismatch on either axis
                // triggers a rebuild: a 1920x1080 interface against a 1920x1200 pair fails the
                // vertical test and is replaced, while an exact 1920x1200 match is kept.
                if (!(App.HardwareInterface != null && App.HardwareInterface.HorizontalResolution == App.SelectedCalibCamPair.XResolution) ||
                    !(App.HardwareInterface.VerticalResolution == App.SelectedCalibCamPair.YResolution))
                {
                    // Creates a fresh hardware interface at the pair's X and Y resolution and
                    // hands it to AppManager to assign and initialize.
                    AppManager.AssignAndInitializeHardwareInterface(HardwareInterface.CreateAndReturnHWInterface(
                        App.SelectedCalibCamPair.XResolution, 
                        App.SelectedCalibCamPair.YResolution));
                }
            }

            

            // ChangeView can still refuse here if the stored page fails validation, in which case
            // nothing is shown or hidden.
            ChangeView(_prevWindow);
        }

        private void OpenManual()
        {
            ManualLauncher.StartManual();
        }

        /// <summary>
        /// Order matters: validate the page being left, make sure a calibration pair is selected,
        /// hide all pages, drop listeners, then open the target. If validation fails the method
        /// returns before anything changes, so the user stays on the current page.
        /// </summary>
        private void ChangeView(AdvancedSettingsWindowEnum viewName)
        {
            // Only Trackers, Engine, Wheel and Cloud are checked; leaving any other page always
            // passes.
            if (!ValidatePrevView())
                return;

            // Defaults the calibration pair to the first configured camera pair; if CameraPairs is
            // empty the selection stays null.
            if(App.SelectedCalibCamPair == null)
            {
                CameraPair cp = App.CameraPairs.FirstOrDefault();
                if (cp != null)
                {
                    App.SelectedCalibCamPair = App.CameraPairs.First();
                }
            }

            // close pervious view
            HideAllViews();

            //mannual call to unsubscribe listeners view model
            UnsubscribeAllViewModelListeners();

            // open appropriate view
            switch (viewName)
            {
                // Each case stops the capture loops of the other preview view models before
                // showing its own page, so at most one of the three previews is left capturing.
                case AdvancedSettingsWindowEnum.Setup:
                    TrackerViewPreviewViewModel.StopCapturing();
                    WheelTGSetupContainerViewModel.StopCapturing();
                    CloudTrackerContainerViewModel.StopCapturing();

                    CameraSetupViewVisible = true;
                    // The active calibration pair may have changed on another page.
                    CameraSetupViewModel.RefreshActiveCameraPair();
                    _prevWindow = AdvancedSettingsWindowEnum.Setup;
                    break;
                // Listeners were just removed for all four view models above, so the calibration
                // page subscribes again before reloading its data; no other case resubscribes
                // here.
                case AdvancedSettingsWindowEnum.Calibrate:
                    TrackerViewPreviewViewModel.StopCapturing();
                    WheelTGSetupContainerViewModel.StopCapturing();
                    CloudTrackerContainerViewModel.StopCapturing();

                    CameraCalibrationViewVisible = true;
                    CameraCalibrationViewModel.SubscribeAllEventListeners();
                    CameraCalibrationViewModel.ReloadData();
                    _prevWindow = AdvancedSettingsWindowEnum.Calibrate;
                    break;
                // The tracker preview is not stopped in this case; it is reloaded and then
                // started.
                case AdvancedSettingsWindowEnum.Trackers:
                    WheelTGSetupContainerViewModel.StopCapturing();
                    CloudTrackerContainerViewModel.StopCapturing();

                    TrackerViewVisible = true;
                    TrackerViewPreviewViewModel.ReloadData();
                    TrackerViewPreviewViewModel.StartCapturing();
                    _prevWindow = AdvancedSettingsWindowEnum.Trackers;
                    break;
                // Same pattern as Trackers for the cloud tracker designer: stop the other two
                // previews, reload, then start capturing.
                case AdvancedSettingsWindowEnum.Cloud:
                    TrackerViewPreviewViewModel.StopCapturing();
                    WheelTGSetupContainerViewModel.StopCapturing();

                    CloudTrackerDesignerViewVisible = true;
                    CloudTrackerContainerViewModel.ReloadData();
                    CloudTrackerContainerViewModel.StartCapturing();
                    _prevWindow = AdvancedSettingsWindowEnum.Cloud;
                    break;
                // Same pattern for the wheel designer, whose container view model owns the capture
                // loop.
                case AdvancedSettingsWindowEnum.Wheel:
                    TrackerViewPreviewViewModel.StopCapturing();
                    CloudTrackerContainerViewModel.StopCapturing();

                    WheelProbeDesignerViewVisible = true;
                    WheelTGSetupContainerViewModel.ReloadData();
                    WheelTGSetupContainerViewModel.StartCapturing();
                    _prevWindow = AdvancedSettingsWindowEnum.Wheel;
                    break;                
                // The engine designer has no capture of its own, so all three previews are stopped
                // and only its data is reloaded.
                case AdvancedSettingsWindowEnum.Engine:
                    TrackerViewPreviewViewModel.StopCapturing();
                    WheelTGSetupContainerViewModel.StopCapturing();
                    CloudTrackerContainerViewModel.StopCapturing();

                    EngineProbeDesignerViewVisible = true;
                    EngineTrackerGroupsViewModel.ReloadData();
                    _prevWindow = AdvancedSettingsWindowEnum.Engine;
                    break;
                // The image processing, procedure and IO pages only stop all previews and show
                // their flag; nothing is reloaded for them here.
                case AdvancedSettingsWindowEnum.Image:
                    TrackerViewPreviewViewModel.StopCapturing();
                    WheelTGSetupContainerViewModel.StopCapturing();
                    CloudTrackerContainerViewModel.StopCapturing();

                    ImageProcessingViewVisible = true;
                    _prevWindow = AdvancedSettingsWindowEnum.Image;
                    break;
                case AdvancedSettingsWindowEnum.Procedures:
                    WheelTGSetupContainerViewModel.StopCapturing();
                    TrackerViewPreviewViewModel.StopCapturing();
                    CloudTrackerContainerViewModel.StopCapturing();

                    CreateProcedureViewVisible = true;
                    _prevWindow = AdvancedSettingsWindowEnum.Procedures;
                    break;
                case AdvancedSettingsWindowEnum.IO:
                    WheelTGSetupContainerViewModel.StopCapturing();
                    TrackerViewPreviewViewModel.StopCapturing();
                    CloudTrackerContainerViewModel.StopCapturing();

                    IOWindowViewVisible = true;
                    _prevWindow = AdvancedSettingsWindowEnum.IO;
                    break;
                // Environment settings reloads its data before its flag is set, unlike the other
                // pages, which show first and reload after.
                case AdvancedSettingsWindowEnum.Environment:
                    WheelTGSetupContainerViewModel.StopCapturing();
                    TrackerViewPreviewViewModel.StopCapturing();
                    CloudTrackerContainerViewModel.StopCapturing();

                    EnvironmentSettingsViewModel.ReloadData();
                    EnvironmentSettingsViewVisible = true;
                    _prevWindow = AdvancedSettingsWindowEnum.Environment;
                    break;

                // Leaves the advanced area and does not record Main in _prevWindow, so the last
                // advanced page can be reopened later.
                case AdvancedSettingsWindowEnum.Main:
                    WheelTGSetupContainerViewModel.StopCapturing();
                    TrackerViewPreviewViewModel.StopCapturing();
                    CloudTrackerContainerViewModel.StopCapturing();

                    AdvancedSettingsViewVisible = false;
                    // Turns off the verify page's frozen region of interest before its data is
                    // reloaded below.
                    MainViewModel.VerifyViewModel.TurnOffFreezeRoi();
                    // Reloads every main-area page so that changes made in advanced settings show
                    // up there.
                    MainViewModel.SessionSetupViewModel.ReloadData();
                    MainViewModel.HardwareSetupViewModel.ReloadData();
                    MainViewModel.VerifyViewModel.ReloadData();
                    MainViewModel.TGVerifyContainerViewModel.ReloadData();
                    MainViewModel.NoiseTestViewModel.ReloadData();
                    MainViewModel.CameraRefContainerViewModel.ReloadData();
                    MainViewModel.DriveViewContainerViewModel.ReloadData();
                    MainViewModel.ResultViewModel.ReloadData();
                    // Lets the main view return to the page it showed before advanced settings
                    // were opened.
                    MainViewModel.ChangeToPrevView();

                    // Dispatcher.Invoke runs the assignment synchronously on the UI thread, so the
                    // main view is visible before ChangeView returns, even when called from
                    // another thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MainViewModel.MainViewVisible = true;
                    });
                    break;
            }

        }

        /// <summary>
        /// Clears the ten page flags but not AdvancedSettingsViewVisible, so the area itself stays
        /// open during a page switch.
        /// </summary>
        private void HideAllViews()
        {
            CameraSetupViewVisible = false;
            CameraCalibrationViewVisible = false;
            TrackerViewVisible = false;
            EngineProbeDesignerViewVisible = false;
            CloudTrackerDesignerViewVisible = false;
            WheelProbeDesignerViewVisible = false;
            ImageProcessingViewVisible = false;
            CreateProcedureViewVisible = false;
            EnvironmentSettingsViewVisible = false;
            IOWindowViewVisible = false;
        }

        /// <summary>
        /// Called on every navigation, including to Main, so only listeners that the target page
        /// resubscribes stay active; in this class only the calibration page does.
        /// </summary>
        private void UnsubscribeAllViewModelListeners()
        {
            CameraCalibrationViewModel.UnsubscribeAllEventListeners();
            TrackerViewPreviewViewModel.UnsubscribeAllEventListeners();
            CloudTrackerContainerViewModel.UnsubscribeAllEventListeners();
            WheelTGSetupContainerViewModel.UnsubscribeAllEventListeners();
        }

        /// <summary>
        /// Builds a ViewValidator over the view model of the page being left and returns its
        /// verdict; ChangeView aborts when this returns false.
        /// </summary>
        private bool ValidatePrevView()
        {
            ViewValidator validator = null;
            switch (_prevWindow)
            {
                case AdvancedSettingsWindowEnum.Trackers:
                    validator = new ViewValidator(TrackerViewPreviewViewModel);
                    break;
                case AdvancedSettingsWindowEnum.Engine:
                    validator = new ViewValidator(EngineTrackerGroupsViewModel);
                    break;
                case AdvancedSettingsWindowEnum.Wheel:
                    validator = new ViewValidator(WheelTGSetupContainerViewModel);
                    break;
                case AdvancedSettingsWindowEnum.Cloud:
                    validator = new ViewValidator(CloudTrackerContainerViewModel);
                    break;
                // Pages with nothing to validate pass straight through, and no validator is
                // created for them.
                default:
                    return true;
            }
            return validator.Validate();
        }

        /// <summary>
        /// Maps a command parameter to a page. Enum.TryParse here is case-sensitive, so "Trackers"
        /// opens Trackers while "trackers", an empty string or null falls back to Setup. A numeric
        /// string such as "3" also parses, to the enum value 3.
        /// </summary>
        private AdvancedSettingsWindowEnum WindowStrToAdvSettingsEnum(string windowStr)
        {
            bool success = Enum.TryParse(windowStr, out AdvancedSettingsWindowEnum window);
            if (!success)
                return AdvancedSettingsWindowEnum.Setup;

            return window;
        }

        private void SetCalibCamera()
        {

        }

        public void LaunchSAWindow()
        {
            // While the dialog is open, repeated command invocations return immediately instead of
            // opening a second window.
            if (SWAWindowOpen) return;

            SWAWindowOpen = true;
            SoftwareAdminWindow window = new SoftwareAdminWindow(null, AppManager.Current.ProductChecker);
            // ShowDialog blocks until the admin window closes, which is why the flag can be
            // cleared on the next line.
            window.ShowDialog();

            SWAWindowOpen = false;
        }

    }
}
