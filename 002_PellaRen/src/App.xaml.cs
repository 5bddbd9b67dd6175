using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.Core;
using PellaRen.Common.Models;
using PellaRen.Common.Services;
using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.IdentifyView;
using PellaRen.Common.ViewModels.NoiseTest;
using PellaRen.Common.ViewModels.WheelSetup;
using PellaRen.Views;
using PellaRen.Views.AdvancedWindow;

namespace PellaRen
{
    /// <summary>
    /// The start: the licence check in AppManager, the splash while the data loads, then the view
    /// models and the main window.
    /// </summary>
    public partial class App : Application
    {
        public AppManager AppManager { get; private set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var messageBoxService = new QueuedMessageBoxService();
            try
            {
                AppManager = new AppManager(messageBoxService);
            }
            catch (Exception ex)
            {
                // The licence is refused: nothing of the program runs without it.
                DXMessageBox.Show(ex.Message, "Licence", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            var app = new Common.Models.App();
            var splash = new SplashScreenViewModel();
            DXSplashScreen.Show<SplashScreenView>(splash);
            splash.StartupRoutine(Common.Models.App.Current, AppManager);

            var appSettings = new AppSettingsViewModel(app);
            // The loaded settings go through their setters, which derive the actual nominal sort quality.
            appSettings.LoadScaleSettings();
            var advanced = new AdvancedSettingsViewModel(appSettings);
            var main = new MainViewModel { App = app, AppManager = AppManager, AdvancedSettingsViewModel = advanced };
            advanced.MainViewModel = main;
            main.IOViewModel = advanced.IOViewModel = new IOViewModel(app, AppManager.IOMessagingController);
            var recordingStatus = new RecordingStatusViewModel();
            var verify = main.VerifyViewModel = advanced.VerifyViewModel = new VerifyViewModel(appSettings, recordingStatus);

            // The tracker, cloud and wheel containers take their setup pages from AdvancedSettingsViewModel.
            advanced.TrackerSetupViewModel = new TrackerSetupViewModel();
            advanced.CloudTrackerSetupViewModel = new CloudTrackerSetupViewModel();
            advanced.WheelTrackerGroupsViewModel = new WheelTrackerGroupsViewModel();
            advanced.CameraSetupViewModel = new CameraSetupViewModel();
            advanced.CameraCalibrationViewModel = new CameraCalibrationViewModel();
            advanced.TrackerViewPreviewViewModel = new TrackerViewPreviewViewModel(appSettings);
            advanced.ImageProcessingViewModel = new ImageProcessingViewModel(appSettings);
            advanced.ProcedureSetupViewModel = new ProcedureSetupViewModel();
            advanced.EnvironmentSettingsViewModel = new EnvironmentSettingsViewModel(app);
            advanced.WheelTGSetupContainerViewModel = new WheelTGSetupContainerViewModel(advanced.WheelTrackerGroupsViewModel, appSettings);
            main.EngineTrackerGroupsViewModel = advanced.EngineTrackerGroupsViewModel = new EngineTrackerGroupsViewModel();
            main.CloudTrackerContainerViewModel = advanced.CloudTrackerContainerViewModel = new CloudTrackerContainerViewModel { AppSettingsViewModel = appSettings };
            // Each step's container subscribes to the step before it: session, hardware, tracker, reference.
            main.SessionSetupViewModel = new SessionSetupViewModel();
            main.HardwareSetupViewModel = new HardwareSetupViewModel();
            main.TGVerifyContainerViewModel = advanced.TGVerifyContainerViewModel = new TGVerifyContainerViewModel(verify, appSettings);
            main.CameraRefContainerViewModel = advanced.CameraReferenceContainerViewModel = new CameraReferenceContainerViewModel(verify, appSettings);
            main.IdentifyViewModel = new IdentifyViewModel(new CommonTrackedObjectsViewModel());
            main.NoiseTestViewModel = new NoiseTestContainerViewModel(verify);
            main.DriveViewContainerViewModel = new DriveViewContainerViewModel(verify, recordingStatus);
            main.ResultViewModel = new ResultViewModel();

            var mainWindow = new MainWindow(main);
            MainWindow = mainWindow;
            var advancedWindow = new AdvancedSettingsWindow(mainWindow, advanced);
            advanced.PropertyChanged += (object s, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != nameof(AdvancedSettingsViewModel.AdvancedSettingsViewVisible))
                    return;
                if (advanced.AdvancedSettingsViewVisible)
                {
                    advancedWindow.Show();
                    mainWindow.Hide();
                }
                else if (advancedWindow.IsVisible)
                {
                    advancedWindow.Close();
                }
            };
            // Closing the advanced window with its own X only hides it: the flag follows, so the next "Advanced" shows it again.
            advancedWindow.IsVisibleChanged += (s, args) => advanced.AdvancedSettingsViewVisible &= advancedWindow.IsVisible;
            // Without the board's IO trigger, Enter stands for it: held down it is pressed, released it is let go.
            KeyEventHandler enterIsTrigger = (s, args) =>
            {
                if (args.Key == Key.Enter) Common.Models.App.HardwareInterface.IsTriggerPressed = args.IsDown;
            };
            mainWindow.PreviewKeyDown += enterIsTrigger;
            mainWindow.PreviewKeyUp += enterIsTrigger;
            advancedWindow.PreviewKeyDown += enterIsTrigger;
            advancedWindow.PreviewKeyUp += enterIsTrigger;
            messageBoxService.AllowShowing = true;
        }
    }
}
