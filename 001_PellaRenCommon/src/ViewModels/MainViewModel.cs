/*
 * Coordinates the main window: it holds the view model for each screen, a pair of flags per screen
 * (button highlighted, view visible) and the commands bound to the navigation bar. ChangeView
 * moves between screens. It refuses to leave while no session exists, a recording is running, or a
 * verify or reference job is busy. Otherwise it clears every flag, unsubscribes every child's
 * listeners and activates only the target, starting or restarting VerifyViewModel's capture as
 * needed. ChangeToPrevView steps back to the earliest screen whose prerequisite sequence is
 * incomplete. All child view models must be assigned before navigating, because ChangeView
 * dereferences them without null checks.
 */
using DevExpress.Xpf.Core;
using PellaRen.Common.Models;
using PellaRen.Common.Properties;
using PellaRen.Common.Validation;
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels.IOSetup;
using EZMetrology.Extensions;
using EZMetrology.MVVM;
using GalaSoft.MvvmLight.Command;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PellaRen.Common.ViewModels
{
	/// <summary>
	/// Current exposes the most recently constructed instance to static callers.
	/// </summary>
	public class MainViewModel : BindableBase
	{
		public AdvancedSettingsViewModel AdvancedSettingsViewModel { get; set; }

		/// <summary>
		/// The screen view model setters skip unchanged values and do not raise a property change;
		/// they call OnViewModelsLoaded so ViewModelsLoaded can fire once the required set is
		/// complete.
		/// </summary>
		private SessionSetupViewModel _sessionSetupViewModel;
		public SessionSetupViewModel SessionSetupViewModel
		{
			get { return _sessionSetupViewModel; }
			set
			{
				if (_sessionSetupViewModel == value)
					return;
				_sessionSetupViewModel = value;
				OnViewModelsLoaded();
			}
		}

		private EngineTrackerGroupsViewModel _engineTrackerGroupsViewModel;
		public EngineTrackerGroupsViewModel EngineTrackerGroupsViewModel
		{
			get { return _engineTrackerGroupsViewModel; }
			set { SetValue(ref _engineTrackerGroupsViewModel, value); }
		}

		private CloudTrackerContainerViewModel _cloudTrackerContainerViewModel;
		public CloudTrackerContainerViewModel CloudTrackerContainerViewModel
		{
			get { return _cloudTrackerContainerViewModel; }
			set { SetValue(ref _cloudTrackerContainerViewModel, value); }
		}

		private HardwareSetupViewModel _hardwareSetupViewModel;
		public HardwareSetupViewModel HardwareSetupViewModel
		{
			get { return _hardwareSetupViewModel; }
			set
			{
				if (_hardwareSetupViewModel == value)
					return;
				_hardwareSetupViewModel = value;
				OnViewModelsLoaded();
			}
		}

		private VerifyViewModel _verifyViewModel;
		public VerifyViewModel VerifyViewModel
		{
			get { return _verifyViewModel; }
			set
			{
				if (_verifyViewModel == value)
					return;
				_verifyViewModel = value;
				OnViewModelsLoaded();
			}
		}

		private ViewModels.IdentifyView.IdentifyViewModel _identifyViewModel;
		public ViewModels.IdentifyView.IdentifyViewModel IdentifyViewModel
		{
			get { return _identifyViewModel; }
			set
			{
				if (_identifyViewModel == value)
					return;
				_identifyViewModel = value;
				OnViewModelsLoaded();
			}
		}

		private TGVerifyContainerViewModel _tgVerifyContainerViewModel;
		public TGVerifyContainerViewModel TGVerifyContainerViewModel
		{
			get { return _tgVerifyContainerViewModel; }
			set
			{
				if (_tgVerifyContainerViewModel == value)
					return;
				_tgVerifyContainerViewModel = value;
				OnViewModelsLoaded();
			}
		}

		private CameraReferenceContainerViewModel _cameraRefContainerViewModel;
		public CameraReferenceContainerViewModel CameraRefContainerViewModel
		{
			get { return _cameraRefContainerViewModel; }
			set
			{
				if (_cameraRefContainerViewModel == value)
					return;
				_cameraRefContainerViewModel = value;
				OnViewModelsLoaded();
			}
		}

		private ViewModels.NoiseTest.NoiseTestContainerViewModel _noiseTestContainerViewModel;
		public ViewModels.NoiseTest.NoiseTestContainerViewModel NoiseTestViewModel
		{
			get { return _noiseTestContainerViewModel; }
			set
			{
				if (_noiseTestContainerViewModel == value)
					return;
				_noiseTestContainerViewModel = value;
				OnViewModelsLoaded();
			}
		}

		private DriveViewContainerViewModel _driveViewContainerViewModel;
		public DriveViewContainerViewModel DriveViewContainerViewModel
		{
			get { return _driveViewContainerViewModel; }
			set
			{
				if (_driveViewContainerViewModel == value)
					return;
				_driveViewContainerViewModel = value;
				OnViewModelsLoaded();
			}
		}

		private ResultViewModel _resultViewModel;
		public ResultViewModel ResultViewModel
		{
			get { return _resultViewModel; }
			set
			{
				if (_resultViewModel == value)
					return;
				_resultViewModel = value;
				OnViewModelsLoaded();
			}
		}

		public App App { get; set; }

		public AppManager AppManager { get; set; }

		public IOViewModel IOViewModel { get; set; }

		/// <summary>
		/// Reading EnableSplashScreen also sets IsEnabled (false while the splash is Visible, true
		/// otherwise), so IsEnabled follows the splash state only when something reads this getter.
		/// </summary>
		private Visibility enableSplashScreen = Visibility.Hidden;
		public Visibility EnableSplashScreen
		{
			get
			{
				if (enableSplashScreen == Visibility.Visible)
					IsEnabled = false;
				else
					IsEnabled = true;
				return enableSplashScreen;
			}
			set
			{
				SetValue(ref enableSplashScreen, value);
			}
		}

		private bool isEnabled = true;
		public bool IsEnabled
		{
			get
			{
				return isEnabled;
			}
			set
			{
				SetValue(ref isEnabled, value);
			}
		}

		private bool _helpFilePresent;
		public bool HelpFilePresent
		{
			get { return _helpFilePresent; }
			set { SetValue(ref _helpFilePresent, value); }
		}

		public PellaRenValidation Validation { get; private set; }

		public static MainViewModel Current { get; private set; }

		public string MainWindowTitle
		{
			get
			{
				// Returns the plain title unless IOViewModel and its settings exist and
				// UseIOManager is true, in which case the IO manager's connection status text is
				// appended. The view re-reads it only when UpdateMainTitle or ShowIOContent raises
				// the notification.
				if (this.IOViewModel == null || this.IOViewModel.IOSettingsViewModel == null || !this.IOViewModel.IOSettingsViewModel.UseIOManager)
				{
					return "PellaRen";
				}
				else if (this.IOViewModel.IOSettingsViewModel.UseIOManager)
				{
					return "PellaRen" + " - IOManager " + this.IOViewModel.ConnectStatusText;
				}
				else
				{
					return "PellaRen";
				}
			}
		}

		/// <summary>
		/// Each screen has a Visible flag and a BtnActive flag; ChangeView clears all of them and
		/// then sets only the target's pair.
		/// </summary>
		private bool mainViewVisible = false;
		public bool MainViewVisible
		{
			get { return mainViewVisible; }
			set { SetValue(ref mainViewVisible, value); }
		}

		private bool sessionViewVisible = false;
		public bool SessionViewVisible
		{
			get { return sessionViewVisible; }
			set { SetValue(ref sessionViewVisible, value); }
		}

		private bool hardwareViewVisible = false;
		public bool HardwareViewVisible
		{
			get { return hardwareViewVisible; }
			set { SetValue(ref hardwareViewVisible, value); }
		}

		private bool verifyViewVisible = false;
		public bool VerifyViewVisible
		{
			get { return verifyViewVisible; }
			set { SetValue(ref verifyViewVisible, value); }
		}

		private bool identifyViewVisible = false;
		public bool IdentifyViewVisible
		{
			get { return identifyViewVisible; }
			set { SetValue(ref identifyViewVisible, value); }
		}

		private bool trackerViewVisible = false;
		public bool TrackerViewVisible
		{
			get { return trackerViewVisible; }
			set { SetValue(ref trackerViewVisible, value); }
		}

		private bool referenceViewVisible = false;
		public bool ReferenceViewVisible
		{
			get { return referenceViewVisible; }
			set { SetValue(ref referenceViewVisible, value); }
		}

		private bool driveViewVisible = false;
		public bool DriveViewVisible
		{
			get { return driveViewVisible; }
			set { SetValue(ref driveViewVisible, value); }
		}

		private bool _noiseViewVisible = false;
		public bool NoiseViewVisible
		{
			get { return _noiseViewVisible; }
			set { SetValue(ref _noiseViewVisible, value); }
		}

		private bool resultsViewVisible = false;
		public bool ResultsViewVisible
		{
			get { return resultsViewVisible; }
			set { SetValue(ref resultsViewVisible, value); }
		}

		private bool sessionViewBtnActive = false;
		public bool SessionViewBtnActive
		{
			get { return sessionViewBtnActive; }
			set { SetValue(ref sessionViewBtnActive, value); }
		}

		private bool hardwareViewBtnActive = false;
		public bool HardwareViewBtnActive
		{
			get { return hardwareViewBtnActive; }
			set { SetValue(ref hardwareViewBtnActive, value); }
		}

		private bool verifyViewBtnActive = false;
		public bool VerifyViewBtnActive
		{
			get { return verifyViewBtnActive; }
			set { SetValue(ref verifyViewBtnActive, value); }
		}

		private bool identifyViewBtnActive = false;
		public bool IdentifyViewBtnActive
		{
			get { return identifyViewBtnActive; }
			set { SetValue(ref identifyViewBtnActive, value); }
		}

		private bool trackerViewBtnActive = false;
		public bool TrackerViewBtnActive
		{
			get { return trackerViewBtnActive; }
			set { SetValue(ref trackerViewBtnActive, value); }
		}

		private bool referenceViewBtnActive = false;
		public bool ReferenceViewBtnActive
		{
			get { return referenceViewBtnActive; }
			set { SetValue(ref referenceViewBtnActive, value); }
		}

		private bool _noiseViewBtnActive = false;
		public bool NoiseViewBtnActive
		{
			get { return _noiseViewBtnActive; }
			set { SetValue(ref _noiseViewBtnActive, value); }
		}

		private bool driveViewBtnActive = false;
		public bool DriveViewBtnActive
		{
			get { return driveViewBtnActive; }
			set { SetValue(ref driveViewBtnActive, value); }
		}

		private bool resultsViewBtnActive = false;
		public bool ResultsViewBtnActive
		{
			get { return resultsViewBtnActive; }
			set { SetValue(ref resultsViewBtnActive, value); }
		}

		private bool noLocActiveTxtVisible = false;
		public bool NoLocActiveTxtVisible
		{
			get { return noLocActiveTxtVisible; }
			set { SetValue(ref noLocActiveTxtVisible, value); }
		}

		private bool _ioManBtnVisible;
		public bool IOManBtnVisible
		{
			get { return _ioManBtnVisible; }
			set { SetValue(ref _ioManBtnVisible, value); }
		}

		/// <summary>
		/// Each read creates a new command. The view passes the screen name as a string, which is
		/// parsed to DefaultWindow.
		/// </summary>
		public RelayCommand<string> ChangeViewCommand
		{
			get { return new RelayCommand<string>((viewName) => ChangeView(WindowStrToDefWindowEnum(viewName))); }
		}

		public RelayCommand IOConnectToggleCommand
		{
			get { return new RelayCommand(async () => await ToggleIOConnect()); }
		}

		public RelayCommand CloseApplicationCommand
		{
			get { return new RelayCommand(CloseApplication); }
		}

		public RelayCommand OpenManualCommand
		{
			get { return new RelayCommand(OpenManual); }
		}

		/// <summary>
		/// Starts on the Session screen with _prevWindow matching it, so ChangeToPrevView has a
		/// defined starting point.
		/// </summary>
		public MainViewModel()
		{
			Current = this;
			MainViewVisible = true;
			SessionViewVisible = true;
			SessionViewBtnActive = true;
			_prevWindow = DefaultWindow.Session;
			HelpFilePresent = ManualLauncher.IsHelpEnabled();
		}

		public static void ShowMessage(string title, string message)
		{
			// Closes any active splash screen first. Dispatcher.Invoke then runs the modal box on
			// the UI thread and blocks the calling thread until the box is dismissed, so this can
			// be called from background threads.
			if (DXSplashScreen.IsActive)
				DXSplashScreen.Close();

			Application.Current.Dispatcher.Invoke(() =>
			{
				DXMessageBox.Show(Application.Current.MainWindow, message, title);
			});
		}

		private void CloseApplication()
		{
			// The background stays blurred while the confirmation is open.
			WindowsBlurringEffects.Blurr();
			var messageReturn = DXMessageBox.Show(
				"Are you sure you want to close the application?",
				"Exit",
				MessageBoxButton.YesNo,
				MessageBoxImage.Exclamation
			);

			// Only a Yes answer closes the application; either answer clears the blur.
			if (messageReturn == MessageBoxResult.Yes)
			{
				AppManager.CloseApplication();
			}
			WindowsBlurringEffects.UnBlurr();
		}

		private void OpenManual()
		{
			ManualLauncher.StartManual();
		}

		private void ChangeView(DefaultWindow viewName)
		{
			// With a session active, pending acquisition delegate tasks are awaited before any
			// screen changes.
			if (PellaRen.Common.Models.App.ActiveSession != null)
			{
				PellaRen.Common.Models.App.ActiveSession.ActiveAcquisition.WaitUntilDelegateTasksNotRunning();

				// Leaving during a recording needs confirmation: Yes toggles recording off through
				// the drive tab's command and continues, No keeps the current screen.
				if (AppManager.AppIsRecording)
				{
					WindowsBlurringEffects.Blurr();
					var messageReturn = DXMessageBox.Show(
						"You are currently recording. Switching to this view will stop recording. Would you like to proceed?",
						"App Currently Recording",
						MessageBoxButton.YesNo
					);
					if (messageReturn == MessageBoxResult.Yes)
					{
						// The command is executed with a placeholder object as its parameter.
						DriveViewContainerViewModel.DriveTab.ContentVM.ToggleRecordingCommand.Execute(new object());
						WindowsBlurringEffects.UnBlurr();
					}
					else
					{
						WindowsBlurringEffects.UnBlurr();
						return;
					}
				}
			}
			else if (viewName != DefaultWindow.Session && viewName != DefaultWindow.Advanced)
			{
				SessionViewBtnActive = true;
				SessionViewVisible = true;
				NoLocActiveTxtVisible = false;
				WindowsBlurringEffects.Blurr();
				ShowMessage("No Active Session", "Please Create A Session");
				WindowsBlurringEffects.UnBlurr();
				return;
			}

			// Navigation is refused while tracker group verify, reference creation or reference
			// verify is running. The checks run in that order, and the first busy one shows its
			// message and returns.
			if (TGVerifyContainerViewModel.TGCoordinatesTab.ContentVM.VerifyInProgress == true)
			{
				WindowsBlurringEffects.Blurr();
				DXMessageBox.Show("You are currently verifying a tracker group." + "Please wait until it is complete.", "Navigation disabled", MessageBoxButton.OK, MessageBoxImage.Information);
				WindowsBlurringEffects.UnBlurr();
				return;
			}

			//Reference tracker group Detection
			if (CameraRefContainerViewModel.SetupReferenceTab.ContentVM.ReferenceInProgress == true)
			{
				WindowsBlurringEffects.Blurr();
				DXMessageBox.Show("You are currently creating a reference from a tracker group, please wait till it's complete ", "Navigation disabled", MessageBoxButton.OK, MessageBoxImage.Information);
				WindowsBlurringEffects.UnBlurr();
				return;
			}

			if (CameraRefContainerViewModel.SetupReferenceTab.ContentVM.VerifyInProgress == true)
			{
				WindowsBlurringEffects.Blurr();
				DXMessageBox.Show("You are currently verifying a reference for a tracker group, please wait till it's complete", "Navigation disabled", MessageBoxButton.OK, MessageBoxImage.Information);
				WindowsBlurringEffects.UnBlurr();
				return;
			}

			WindowsBlurringEffects.UnBlurr();

			// All highlight and visibility flags are cleared so that only the target's pair is set
			// below; Advanced sets none of them and hides the main view instead.
			SessionViewBtnActive = false;
			HardwareViewBtnActive = false;
			VerifyViewBtnActive = false;
			IdentifyViewBtnActive = false;
			TrackerViewBtnActive = false;
			ReferenceViewBtnActive = false;
			NoiseViewBtnActive = false;
			DriveViewBtnActive = false;
			ResultsViewBtnActive = false;

			SessionViewVisible = false;
			HardwareViewVisible = false;
			VerifyViewVisible = false;
			IdentifyViewVisible = false;
			TrackerViewVisible = false;
			ReferenceViewVisible = false;
			NoiseViewVisible = false;
			DriveViewVisible = false;
			ResultsViewVisible = false;
			NoLocActiveTxtVisible = false;

			// Every child's listeners are dropped and hardware trigger listening ends; only the
			// target subscribes again, and only Measure resumes trigger listening.
			UnsubscribeAllViewModelListeners();
			PellaRen.Common.Models.App.HardwareInterface.EndListenHardwareTrigger();
			// Leaving Hardware compiles the session's active data. If capture was running, it is
			// paused around the compile and restarted afterwards.
			if (_prevWindow == DefaultWindow.Hardware
				&& viewName != DefaultWindow.Hardware)
			{
				var toggledCapture = VerifyViewModel.IsCapturing;
				if (toggledCapture)
				{
					VerifyViewModel.StopCapturing();
				}

				PellaRen.Common.Models.App.ActiveSession?.CompileActiveData();

				if (toggledCapture)
				{
					VerifyViewModel.StartCapturing();
				}
			}

			// The capture-based screens (Verify, Tracker, Reference, Noise, Measure) share one
			// pattern. If VerifyViewModel is not capturing, they reload and start. If it is
			// capturing but LocationAdded reports a new location, they stop, reload and restart.
			// Otherwise they reload only the screen's own data and rebuild the available trackers
			// on the running capture.
			switch (viewName)
			{
				case DefaultWindow.Session:
					// Session stops a running capture before subscribing.
					if (VerifyViewModel.IsCapturing)
					{
						VerifyViewModel.StopCapturing();
					}
					SessionViewBtnActive = true;
					SessionViewVisible = true;
					NoLocActiveTxtVisible = false;
					SessionSetupViewModel.SubscribeAllEventListeners();
					// Session data is reloaded only if capture is no longer running after the stop
					// above.
					if (!VerifyViewModel.IsCapturing)
					{
						SessionSetupViewModel.ReloadData();
					}
					_prevWindow = viewName;
					break;
				case DefaultWindow.Hardware:
					if (VerifyViewModel.IsCapturing)
					{
						VerifyViewModel.StopCapturing();
					}
					HardwareViewBtnActive = true;
					HardwareViewVisible = true;
					HardwareSetupViewModel.SubscribeAllEventListeners();
					CloudTrackerContainerViewModel.ReloadData();
					HardwareSetupViewModel.ReloadData();
					EngineTrackerGroupsViewModel.ReloadData();
					// After reloading, each hardware column receives the current VerifyViewModel.
					HardwareSetupViewModel.HardwareColumns.ForEach(x => x.UpdateVerifyViewReference(VerifyViewModel));
					_prevWindow = viewName;
					break;
				case DefaultWindow.Verify:
					VerifyViewBtnActive = true;
					VerifyViewVisible = true;
					VerifyViewModel.SubscribeAllEventListeners();
					if (!VerifyViewModel.IsCapturing)
					{
						VerifyViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					else if (VerifyViewModel.LocationAdded())
					{
						VerifyViewModel.StopCapturing();
						VerifyViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					else
					{
						VerifyViewModel.RebuildAvailableTrackers();
					}
					VerifyViewModel.UpdateFreeze();
					_prevWindow = viewName;
					break;
				case DefaultWindow.Identify:
					IdentifyViewBtnActive = true;
					IdentifyViewVisible = true;
					// Identify stops capture only when a location was added; the IsCapturing check
					// below then starts it again with reloaded data. If capture was running and no
					// location was added, it is left as is.
					if (VerifyViewModel.LocationAdded())
						VerifyViewModel.StopCapturing();
					IdentifyViewModel.ReloadData();
					if (!VerifyViewModel.IsCapturing)
					{
						VerifyViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					IdentifyViewModel.SubscribeAllEventListeners();
					_prevWindow = viewName;
					break;
				case DefaultWindow.Tracker:
					if (!VerifyViewModel.IsCapturing)
					{
						VerifyViewModel.ReloadData();
						TGVerifyContainerViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					else if (VerifyViewModel.LocationAdded())
					{
						VerifyViewModel.StopCapturing();
						VerifyViewModel.ReloadData();
						TGVerifyContainerViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					else
					{
						TGVerifyContainerViewModel.ReloadData();
						VerifyViewModel.RebuildAvailableTrackers();
					}

					TrackerViewBtnActive = true;
					TrackerViewVisible = true;
					TGVerifyContainerViewModel.SubscribeAllEventListeners();
					_prevWindow = viewName;
					break;
				case DefaultWindow.Reference:
					if (!VerifyViewModel.IsCapturing)
					{
						CameraRefContainerViewModel.ReloadData();
						VerifyViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					else if (VerifyViewModel.LocationAdded())
					{
						VerifyViewModel.StopCapturing();
						VerifyViewModel.ReloadData();
						CameraRefContainerViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					else
					{
						CameraRefContainerViewModel.ReloadData();
						VerifyViewModel.RebuildAvailableTrackers();
					}

					ReferenceViewBtnActive = true;
					ReferenceViewVisible = true;
					CameraRefContainerViewModel.SubscribeAllEventListeners();
					_prevWindow = viewName;
					break;
				case DefaultWindow.Noise:
					if (!VerifyViewModel.IsCapturing)
					{
						NoiseTestViewModel.ReloadData();
						VerifyViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					else if (VerifyViewModel.LocationAdded())
					{
						VerifyViewModel.StopCapturing();
						VerifyViewModel.ReloadData();
						NoiseTestViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					else
					{
						NoiseTestViewModel.ReloadData();
						VerifyViewModel.RebuildAvailableTrackers();
					}

					NoiseViewBtnActive = true;
					NoiseViewVisible = true;
					CameraRefContainerViewModel.SubscribeAllEventListeners();
					_prevWindow = viewName;
					break;
				case DefaultWindow.Measure:
					if (!VerifyViewModel.IsCapturing)
					{
						VerifyViewModel.ReloadData();
						DriveViewContainerViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					else if (VerifyViewModel.LocationAdded())
					{
						VerifyViewModel.StopCapturing();
						VerifyViewModel.ReloadData();
						DriveViewContainerViewModel.ReloadData();
						VerifyViewModel.StartCapturing();
					}
					else
					{
						DriveViewContainerViewModel.ReloadData();
						VerifyViewModel.RebuildAvailableTrackers();
					}

					DriveViewContainerViewModel.PreviewTab.ContentVM.UpdateFreeze();

					DriveViewBtnActive = true;
					DriveViewVisible = true;
					DriveViewContainerViewModel.SubscribeAllEventListeners();
					_prevWindow = viewName;
					// Only Measure begins listening for hardware triggers again after ChangeView
					// ended it above.
					PellaRen.Common.Models.App.HardwareInterface.BeginListenHardwareTrigger();
					break;
				case DefaultWindow.Results:
					ResultsViewBtnActive = true;
					ResultsViewVisible = true;
					ResultViewModel.SubscribeAllEventListeners();
					ResultViewModel.ReloadData();
					_prevWindow = viewName;
					break;
				// Advanced leaves _prevWindow unchanged, so a return goes back to the screen shown
				// before. It stops capture, reloads verify data, hides the main view and shows the
				// advanced settings view.
				case DefaultWindow.Advanced:
					VerifyViewModel.StopCapturing();
					VerifyViewModel.ReloadData();
					MainViewVisible = false;
					AdvancedSettingsViewModel.AdvancedSettingsViewVisible = true;
					AdvancedSettingsViewModel.ChangeToPrevView();
					break;
			}
		}

		/// <summary>
		/// Falls back along the setup chain when a prerequisite sequence is incomplete, using goto
		/// case to keep stepping back. Example: from Measure, with the reference and tracker group
		/// sequences incomplete but hardware complete, it moves Measure, Reference, Tracker and
		/// opens Tracker. Hardware falls back to Session without further checks; Results, Noise and
		/// Session open as they are.
		/// </summary>
		public void ChangeToPrevView()
		{
			switch (_prevWindow)
			{

				case DefaultWindow.Results:
					break;
				case DefaultWindow.Measure:
					if (!CameraRefContainerViewModel.SequenceComplete)
					{
						_prevWindow = DefaultWindow.Reference;
						goto case DefaultWindow.Reference;
					}
					break;
				case DefaultWindow.Reference:
					if (!TGVerifyContainerViewModel.SequenceComplete)
					{
						_prevWindow = DefaultWindow.Tracker;
						goto case DefaultWindow.Tracker;
					}
					break;
				case DefaultWindow.Tracker:
					if (!HardwareSetupViewModel.SequenceComplete)
					{
						_prevWindow = DefaultWindow.Hardware;
						goto case DefaultWindow.Hardware;
					}
					break;
				case DefaultWindow.Noise:
					if (NoiseTestViewModel.SequenceComplete != true)
					{
						_prevWindow = DefaultWindow.Noise;
					}
					break;
				case DefaultWindow.Verify:
					if (!HardwareSetupViewModel.SequenceComplete)
					{
						_prevWindow = DefaultWindow.Hardware;
						goto case DefaultWindow.Hardware;
					}
					break;
				case DefaultWindow.Hardware:
					if (!SessionSetupViewModel.SequenceComplete)
					{
						_prevWindow = DefaultWindow.Session;
					}
					break;
				case DefaultWindow.Session:
					break;
			}

			ChangeView(_prevWindow);
		}

		/// <summary>
		/// Called before each switch so that only the newly shown screen keeps event subscriptions;
		/// every child listed here must be non-null.
		/// </summary>
		private void UnsubscribeAllViewModelListeners()
		{
			SessionSetupViewModel.UnsubscribeAllEventListeners();
			HardwareSetupViewModel.UnsubscribeAllEventListeners();
			VerifyViewModel.UnsubscribeAllEventListeners();
			IdentifyViewModel.UnsubscribeAllEventListeners();
			TGVerifyContainerViewModel.UnsubscribeAllEventListeners();
			CameraRefContainerViewModel.UnsubscribeAllEventListeners();
			NoiseTestViewModel.UnsubscribeAllEventListeners();
			DriveViewContainerViewModel.UnsubscribeAllEventListeners();
			ResultViewModel.UnsubscribeAllEventListeners();
		}

		private async Task ToggleIOConnect()
		{
			// An IO connection needs a selected session. Otherwise the Verify screen is requested
			// first, and because ChangeView returns no result, the toggle proceeds even if the
			// switch was declined.
			if (SessionSetupViewModel.SelectedSession == null)
			{
				WindowsBlurringEffects.Blurr();
				ShowMessage("No Active Session", "Can't connect to IO with no session active");
				WindowsBlurringEffects.UnBlurr();
				return;
			}
			ChangeView(DefaultWindow.Verify);

			await IOViewModel.ToggleIOConnect();
		}

		public void ShowIOContent(bool showContent)
		{
			// Only raises the title change notification; the title itself reads the current
			// connection status.
			OnPropertyChanged("MainWindowTitle");
		}

		public event EventHandler ViewModelsLoaded;

		/// <summary>
		/// Last screen opened in the main view. Advanced never writes it, and ChangeToPrevView may
		/// rewrite it to an earlier step before opening it.
		/// </summary>
		private DefaultWindow _prevWindow;

		private DefaultWindow WindowStrToDefWindowEnum(string windowStr)
		{
			// Enum.TryParse is case-sensitive here and also accepts numeric strings; any failed
			// parse maps to Session.
			bool parseSuccess = Enum.TryParse(windowStr, out DefaultWindow result);
			if (!parseSuccess)
				return DefaultWindow.Session;
			else
				return result;
		}

		public void UpdateMainTitle()
		{
			OnPropertyChanged("MainWindowTitle");
		}

		private void OnViewModelsLoaded()
		{
			// Raised only when all eight view models checked here are set. Because each of their
			// setters calls this, the event fires again whenever one of them changes after that.
			// The handler is copied to a local so an unsubscribe between the check and the call
			// cannot null it.
			if (ResultViewModel != null && DriveViewContainerViewModel != null &&
				CameraRefContainerViewModel != null && TGVerifyContainerViewModel != null &&
				VerifyViewModel != null && IdentifyViewModel != null &&
				HardwareSetupViewModel != null && SessionSetupViewModel != null)
			{
				EventHandler h = ViewModelsLoaded;
				if (h != null)
					h(this, EventArgs.Empty);
			}
		}
	}
}
