/*
 * Runs a guided stereo calibration capture for one camera pair. The constructor builds a temporary
 * acquisition with a single calibration ensemble, wraps it in a temporary session, and makes that
 * session the app's active one; Close later restores the previous session. While capturing, each
 * hardware frame runs the acquisition's processing and refreshes the pair preview, and a 100 ms
 * timer drives the preview's buffer handler. SnapImages loops until ten hardware-triggered samples
 * succeed; each sample comes from TakeCalibrationImage, which saves the image pair as PNGs only
 * when the pattern was found. ProcessImages passes that folder to the calibration view model, and
 * a shared flag set by CancelCalibration stops both waiting loops.
 */
using DevExpress.Xpf.Core;
using EZMetrology.MVVM;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using PellaRen.Common.Models.Utilites;
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels.Enums;
using GalaSoft.MvvmLight.CommandWpf;
using MathNet.Numerics.Statistics;
using Microsoft.Win32;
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
using System.Windows.Media.Imaging;

namespace PellaRen.Common.ViewModels
{
	public class CreateCalibrationViewModel : BindableBase
	{
		private CameraPairPreviewViewModel _cameraPairPreview;
		private string _calibrationProgress;
		private bool _calibrationInProgress;
		private int _calibrationFrameCount;
		private bool _isLoading;
		private bool _isCapturing;
		private bool _canCancelCalibration;

		/// <summary>
		/// Fires every 100 ms from the constructor onward. The preview's buffer handler is attached
		/// to it only between StartCapturing and StopCapturing. Close stops and disposes it.
		/// </summary>
		private readonly Timer _updateTimer;
		/// <summary>
		/// Holds the session that was active when this view model was built. RestorePrevSession
		/// puts it back after Close.
		/// </summary>
		private readonly Session _prevSession;
		/// <summary>
		/// Owns _tempAcquisition. It is made active in the constructor and again at the start of
		/// SnapImages and ProcessImages, so image work always runs against the calibration
		/// ensemble.
		/// </summary>
		private readonly Session _tempSession;
		private Acquisition _tempAcquisition;

		/// <summary>
		/// Set on the UI dispatcher after the user confirms a cancel. The trigger wait in
		/// TakeCalibrationImage returns false when it sees the flag, and the settle loop in
		/// SnapImages aborts the run and clears it.
		/// </summary>
		private bool _calibCancelled;

		public CameraPairPreviewViewModel CameraPairPreview
		{
			get { return _cameraPairPreview; }
			set { SetValue(ref _cameraPairPreview, value); }
		}

		public string CalibrationProgress
		{
			get { return _calibrationProgress; }
			set { SetValue(ref _calibrationProgress, value); }
		}

		public bool CalibrationInProgress
		{
			get { return _calibrationInProgress; }
			set { SetValue(ref _calibrationInProgress, value); }
		}

		public int CalibrationFrameCount
		{
			get { return _calibrationFrameCount; }
			set { SetValue(ref _calibrationFrameCount, value); }
		}

		public bool IsLoading
		{
			get { return _isLoading; }
			set { SetValue(ref _isLoading, value); }
		}

		public bool IsCapturing
		{
			get { return _isCapturing; }
			set { SetValue(ref _isCapturing, value); }
		}

		public bool CanCancelCalibration
		{
			get { return _canCancelCalibration; }
			set { SetValue(ref _canCancelCalibration, value); }
		}


		public RelayCommand ClearCalibrationCommand
		{
			// The command is enabled only while HasImagesToProcess finds at least one file in the
			// pair's calibration folder.
			get { return new RelayCommand(async () => { await ClearCalibrationAndImages(); }, HasImagesToProcess); }
		}


		public RelayCommand SnapImagesCommand
		{
			get { return new RelayCommand(async () => { await SnapImages(); }); }
		}

		public RelayCommand ProcessImagesCommand
		{
			get { return new RelayCommand(async () => { await ProcessImages(); }, HasImagesToProcess); }
		}

		public RelayCommand BackButtonCommand
		{
			get { return new RelayCommand(async () => await Close()); }
		}

		public RelayCommand CancelCalibrationCommand
		{
			get { return new RelayCommand(CancelCalibration); }
		}

		private CameraCalibrationViewModel _CCVM { get; set; }
		/// <summary>
		/// Both lists are cleared whenever the stored calibration is reset, either by
		/// ClearCalibrationAndImages or by ClearCalibrationProgress.
		/// </summary>
		private List<List<Point2D>> camATargs = new List<List<Point2D>>();
		private List<List<Point2D>> camBTargs = new List<List<Point2D>>();
		bool onClosing = false;

		/// <summary>
		/// Order matters here. CameraPairPreview must be assigned first because both initializers
		/// read it, and _tempAcquisition must exist before InitializeTempSession stores it in the
		/// new session.
		/// </summary>
		public CreateCalibrationViewModel(CameraPairPreviewViewModel camPairPreviewVM, VerificationTool selectedVTool, CameraCalibrationViewModel ccVM)
		{
			CameraPairPreview = camPairPreviewVM;
			_updateTimer = new Timer(100);
			_updateTimer.Start();
			_isCapturing = false;

			_tempAcquisition = InitializeTempAcquisition(selectedVTool.CalibrationTracker);

			_tempSession = InitializeTempSession();

			// store reference to the current session
			_prevSession = App.ActiveSession;

			// set the new session for the calibration
			App.ActiveSession = _tempSession;

			_CCVM = ccVM;
		}

		/// <summary>
		/// Does nothing if capture is already running, or if the hardware reports no cameras.
		/// Otherwise it hooks the preview's buffer refresh to the timer and ProcessAvailableFrame
		/// to incoming frames.
		/// </summary>
		public void StartCapturing()
		{
			if (IsCapturing == true)
			{
				return;
			}

			if (App.HardwareInterface.Cameras == null || !App.HardwareInterface.Cameras.Any())
			{
				return;
			}

			CameraPairPreview.IsPairCapturing = true;
			_updateTimer.Elapsed += CameraPairPreview.BufferTimerOnElapsed;
			App.HardwareInterface.StartCapture();
			App.HardwareInterface.FrameAvailable += ProcessAvailableFrame;
			IsCapturing = true;
		}

		/// <summary>
		/// Undoes StartCapturing in the same pairs. The frame handler is detached before the
		/// hardware capture stops, and the call does nothing when capture is not running.
		/// </summary>
		public void StopCapturing()
		{
			if (IsCapturing == false)
			{
				return;
			}

			CameraPairPreview.IsPairCapturing = false;
			_updateTimer.Elapsed -= CameraPairPreview.BufferTimerOnElapsed;
			App.HardwareInterface.FrameAvailable -= ProcessAvailableFrame;
			App.HardwareInterface.StopCapture();
			IsCapturing = false;
		}

		/// <summary>
		/// Runs on a worker thread and resolves to true only when both clusters of every ensemble
		/// linked to this pair found the target and the image pair was written to disk. It resolves
		/// to false when cancelled, when either camera buffer is missing, or when the pattern is
		/// not found.
		/// </summary>
		public Task<bool> TakeCalibrationImage(int samplesTrigg, int failedSamplesTrigg)
		{
			// The body runs on a thread-pool thread, so the progress and overlay property setters
			// below raise their change notifications from that thread.
			return Task.Run(() =>
				{
					// Set message for number of samples triggered (eg 13/25 or 10/10) 
					CalibrationProgress = string.Format("Samples Triggered: {0}/10, Failed Samples: {1}. Waiting for Trigger...", samplesTrigg, failedSamplesTrigg);

					// Stays false when no ensemble is linked to this pair, so the sample counts as
					// failed.
					bool setupSuccess = false;
					// await hardware trigger
					while (!App.HardwareInterface.IsTriggerPressed)
					{
						// Spins without sleeping until a trigger press arrives or a cancel is
						// requested.
						if (_calibCancelled)
						{
							return false;
						}
						
					}
					// Clearing the flag here consumes this press, so the next sample has to wait
					// for a new one.
					App.HardwareInterface.IsTriggerPressed = false;

					//set overlay to pause
					CameraPairPreview.OverlayMode = OverlayMode.Pause;

					// set message to processing frame 
					CalibrationProgress = string.Format("Processing Frame...");

					CameraPair camPair = CameraPairPreview.CameraPair.Pair;

					ICameraSettings cameraA = CameraPairPreview.CameraPair.CameraA.CameraSettings;
					ICameraSettings cameraB = CameraPairPreview.CameraPair.CameraB.CameraSettings;

					// attempt to acquire buffers
					IntPtr srcPtrA = ImageUtiliies.GetCameraBufferPtr(cameraA, App.HardwareInterface);
					// A zero pointer means the camera had no buffer available. The sample then
					// fails before any pattern check runs.
					IntPtr srcPtrB = ImageUtiliies.GetCameraBufferPtr(cameraB, App.HardwareInterface);

					// return false if buffers do not exist
					if (srcPtrA == IntPtr.Zero || srcPtrB == IntPtr.Zero)
					{
						return false;
					}

					// convert buffers to writeable bitmaps
					WriteableBitmap imageA = ImageUtiliies.PtrToWriteableBitmap(srcPtrA, cameraA.Roi, cameraA.ROIOffset);
					WriteableBitmap imageB = ImageUtiliies.PtrToWriteableBitmap(srcPtrB, cameraB.Roi, cameraB.ROIOffset);

					var currCalibTargets = CameraPairPreview.CameraPair.Pair.Calibration.TargetsA.Count;

					// These ensembles are updated by ProcessAvailableFrame on every frame, so
					// their cluster results reflect the most recent processed frame, not the
					// bitmaps just copied.
					List<Ensemble> ensembles = _tempAcquisition.EnsembleCollection;

					// Patterns Identified (if cluster is none, patterns identified will be 0)
					// Check that both cluster processors exist and have found the calibration rig (4-spots of the same size).
					if (ensembles.Any(es => es.LinkedCameraId == CameraPairPreview.CameraPair.Pair.Id))
					{
						List<Point2D> rightClusterPoints = new List<Point2D>();
						rightClusterPoints.AddRange(
							ensembles.Where(es => es.LinkedCameraId == camPair.Id)
							.SelectMany(es => es.ClusterA.TargetLocations));

						List<Point2D> leftClusterPoints = new List<Point2D>();
						leftClusterPoints.AddRange(
							ensembles.Where(es => es.LinkedCameraId == camPair.Id)
							.SelectMany(es => es.ClusterB.TargetLocations));

						if (rightClusterPoints.Count() == 0 || leftClusterPoints.Count() == 0)
							setupSuccess = false;

						// A sample succeeds only when every ensemble linked to this pair reports
						// ClusterFound on both its A and B clusters.
						if (ensembles.Where(es => es.LinkedCameraId == camPair.Id).All(esc => esc.ClusterA.ClusterFound && esc.ClusterB.ClusterFound))
							setupSuccess = true;
						else
							setupSuccess = false;
					}

					CalibrationProgress = setupSuccess ? "Calibration Pattern Found. " : "Calibration Pattern Not Found. ";

					// store valid calibration images for later processing
					if (setupSuccess)
					{
						string calibrationImages = camPair.CalibrationImagesPath;
						// The pair's image folder is created on first use, so the first successful
						// sample also creates the directory.
						if (!Directory.Exists(calibrationImages))
						{
							Directory.CreateDirectory(calibrationImages);
						}

						if (setupSuccess)
						{
							CalibrationFrameCount += 1;
							// Both file names start with the same timestamp string, down to
							// hundredths of a second, followed by the camera, its serial number
							// and the next target index. For example, with serial 123 and 4 stored
							// A targets, the A name ends in "Camera_A123-5.png".
							string dateTimeStr = DateTime.Now.ToString("MM_dd_yyyy HH_mm_ss.ff");
							string filenameA = string.Format("{0}Camera_A{1}-{2}.png", dateTimeStr, cameraA.SerialNumber, camPair.Calibration.TargetsA.Count + 1);
							string filenameB = string.Format("{0}Camera_B{1}-{2}.png", dateTimeStr, cameraB.SerialNumber, camPair.Calibration.TargetsB.Count + 1);

							using (var fileStream = new FileStream(Path.Combine(calibrationImages, filenameA), FileMode.Create))
							{
								PngBitmapEncoder encoder = new PngBitmapEncoder();
								encoder.Frames.Add(BitmapFrame.Create(imageA));
								encoder.Save(fileStream);
							}

							using (var fileStream = new FileStream(Path.Combine(calibrationImages, filenameB), FileMode.Create))
							{
								PngBitmapEncoder encoder = new PngBitmapEncoder();
								encoder.Frames.Add(BitmapFrame.Create(imageB));
								encoder.Save(fileStream);
							}
						}
					}

					CameraPairPreview.OverlayMode = OverlayMode.Continuous;

					// return true to indicate success
					return setupSuccess;
				});
		}

		/// <summary>
		/// Runs on each FrameAvailable event. Acquisition processing runs first so that cluster
		/// results are up to date before the preview buffers are refreshed.
		/// </summary>
		private void ProcessAvailableFrame(object sender, EventArgs eventArgs)
		{
			// need to process only the main VPU because overlays 
			// are not involved in the processing
			_tempAcquisition.DelegateTasks(IntPtr.Zero, IntPtr.Zero, new Point2D(0, 0), new Point2D(0,0)); 


			// update live view for both cameras
			CameraPairPreview.UpdateCameraFrameBuffers();
		}

		/// <summary>
		/// Resets and saves the pair's calibration and refreshes the calibration grid, then deletes
		/// the saved images on a worker thread. The commands are re-evaluated last because
		/// HasImagesToProcess depends on the folder contents.
		/// </summary>
		private async Task ClearCalibrationAndImages()
		{
			//Clearing the old lists
			camATargs.Clear();
			camBTargs.Clear();
			// clearing the calibration old values
			CameraPairPreview.CameraPair.Pair.Calibration.Reset();
			CalibrationFrameCount = 0;
			CameraPairPreview.CameraPair.Pair.SaveCalibration();
			MainViewModel.Current.AdvancedSettingsViewModel.CameraCalibrationViewModel.RefreshGridDataSources();

			await Task.Run(() =>
			{
				// delete the images on the disk
				CameraPairPreview.CameraPair.Pair.DeleteCalibImages();
			});

			ProcessImagesCommand.RaiseCanExecuteChanged();
			ClearCalibrationCommand.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Failed samples do not count toward the limit; only ten successes end the loop. For
		/// example, ten successes and three failures take thirteen trigger presses. A cancel
		/// returns early from inside the settle loop.
		/// </summary>
		private async Task SnapImages()
		{
			// set session to perform image ops
			App.ActiveSession = _tempSession;

			IsLoading = true;
			CalibrationInProgress = true;
			CanCancelCalibration = true;
			CalibrationProgress = "Snapping Images...";

			int samplestriggered = 0; // Track number of trigger received
			int failedsamplestriggered = 0; // Track number of samples failed
			// Set by the settle timer's Elapsed handler and cleared before each settle wait.
			bool ticked = false; // Reset for every loop

			CalibrationProgress = "";
			CameraPairPreview.ShowOverlay = true;
			CameraPairPreview.CurrentTrackerOverlayState = UIOverlayState.OrangeBoxWGreenDot;

			App.HardwareInterface.BeginListenHardwareTrigger();

			while (samplestriggered < 10)
			{
				IsLoading = true;

				if (await TakeCalibrationImage(samplestriggered, failedsamplestriggered))
					samplestriggered++;
				else
					failedsamplestriggered++;

				// delay here for "settling" purposes if needed
				ticked = false;

				// Gives a settle pause of about 100 ms after each sample. The wait ends on the
				// first tick, on a new trigger press, or on a cancel.
				using (Timer snapTimer = new Timer(100))
				{
					// handle the tick in the lambda function
					snapTimer.Elapsed += (tsender, args) =>
					{
						ticked = true;
					};
					// delay by waiting for tick
					snapTimer.Start();

					while (!ticked && !App.HardwareInterface.IsTriggerPressed)
					{
						if (_calibCancelled)
						{
							// On cancel, the stored calibration is reset and saved, but images
							// already written stay on disk. The UI state is cleared and trigger
							// listening is ended before returning.
							ClearCalibrationProgress();
							_calibCancelled = false;
							IsLoading = false;
							CalibrationProgress = null;
							CalibrationInProgress = false;
							CameraPairPreview.ClearOverlays();
							CanCancelCalibration = false;
							App.HardwareInterface.EndListenHardwareTrigger();

							return;
						}
						
					}
					// A trigger press that arrived during the settle pause is discarded here, so
					// the next sample waits for a fresh press.
					App.HardwareInterface.IsTriggerPressed = false;
				}
				IsLoading = false;

				CameraPairPreview.ClearOverlays();
			}

			if (samplestriggered >= 10)
			{
				WindowsBlurringEffects.Blurr();
				MainViewModel.ShowMessage("Snap Images", "Image snapping complete");
				WindowsBlurringEffects.UnBlurr();
			}

			// CalibrationFrameCount also includes pairs saved in earlier runs, unless a clear or
			// cancel has zeroed it.
			CalibrationProgress = CalibrationFrameCount + " images taken";
			IsLoading = false;
			CalibrationInProgress = false;
			CanCancelCalibration = false;
			App.HardwareInterface.EndListenHardwareTrigger();
			ProcessImagesCommand.RaiseCanExecuteChanged();
			ClearCalibrationCommand.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Returns false when the folder is missing, and true if it holds any file of any type.
		/// </summary>
		public bool HasImagesToProcess()
		{
			var calibrationImages = CameraPairPreview.CameraPair.Pair.CalibrationImagesPath;

			// Check that the directory files exist
			if (Directory.Exists(calibrationImages))
			{
				return Directory.EnumerateFiles(calibrationImages).Any();
			}
			return false;
		}

		/// <summary>
		/// On success, it refreshes the calibration view on the UI dispatcher and shows a
		/// completion box. On failure, it clears the progress state, shows the exception message
		/// and returns without the refresh.
		/// </summary>
		private async Task ProcessImages()
		{
			// store reference to the current session
			Session prevSession = App.ActiveSession;

			// set the new session for the calibration
			App.ActiveSession = _tempSession;

			IsLoading = true;
			CalibrationInProgress = true;
			CalibrationProgress = "Processing Images...";

			string imagePath = CameraPairPreview.CameraPair.Pair.CalibrationImagesPath;

			try
			{
				// The whole image folder is processed in one call. Any exception it throws is
				// reported below instead of being rethrown.
				await _CCVM.CreateCalibrationFromImages(imagePath);
			}
			catch (Exception ex)
			{
				CalibrationProgress = null;
				CalibrationInProgress = false;
				IsLoading = false;
				DXMessageBox.Show("Unable to create calibration from images: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			
			CalibrationProgress = "Processing Completed";
			CalibrationInProgress = false;
			IsLoading = false;

			//// Refresh the dummy datasource with actual source data.
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				MainViewModel.Current.AdvancedSettingsViewModel.CameraCalibrationViewModel.OnCalibChanged();
			}));

			WindowsBlurringEffects.Blurr();
			DXMessageBox.Show("Processing Complete");
			WindowsBlurringEffects.UnBlurr();
		}

		/// <summary>
		/// Stops and disposes the timer, ends capture and detaches this run from the calibration
		/// view model. The previous session is restored on a continuation after a 100 ms delay.
		/// </summary>
		private async Task Close()
		{
			_updateTimer.Stop();
			_updateTimer.Dispose();
			StopCapturing();
			_CCVM.RunningCalibration = null;
			await Task.Delay(100).ContinueWith(t => RestorePrevSession());

		}

		/// <summary>
		/// Has no effect unless a snap run is in progress. A confirmed cancel only sets the flag;
		/// the waiting loops do the actual cleanup.
		/// </summary>
		private void CancelCalibration()
		{
			if (CalibrationInProgress == false)
				return;

			WindowsBlurringEffects.Blurr();
			MessageBoxResult result = DXMessageBox.Show("Are you sure you want to cancel the calibration?", "Cancel Calibration", MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (result == MessageBoxResult.Yes)
			{
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					_calibCancelled = true;
				}));
			}
			WindowsBlurringEffects.UnBlurr();
		}

		/// <summary>
		/// Does the same reset and save as ClearCalibrationAndImages, without deleting images or
		/// re-evaluating the commands. CalibrationFrameCount is zeroed twice.
		/// </summary>
		private void ClearCalibrationProgress()
		{
			camATargs.Clear();
			camBTargs.Clear();
			CameraPairPreview.CameraPair.Pair.Calibration.Reset();
			CalibrationFrameCount = 0;
			CameraPairPreview.CameraPair.Pair.SaveCalibration();
			CalibrationFrameCount = 0;
			MainViewModel.Current.AdvancedSettingsViewModel.CameraCalibrationViewModel.RefreshGridDataSources();
		}

		/// <summary>
		/// Builds an acquisition with one pair, one tracker, one free-form tracker group and one
		/// ensemble. It returns null when either serial number of the pair matches no hardware
		/// camera, but the pair's calibration tracker has already been set by then.
		/// </summary>
		private Acquisition InitializeTempAcquisition(Tracker calibrationTracker)
		{
			// Default calibration tracker when none is provided
			if (calibrationTracker == null)
				calibrationTracker = Tracker.Calibration.CreateStandard();

			var calibrationTrackerGroup = new TrackerGroup("Calibration Tracker Group", TrackerGroupType.FreeForm) { 
				ListOfTrackerID = { calibrationTracker.Id } };

			var acq = new Acquisition(Guid.Empty)
			{
				CameraPairCollection = new List<CameraPair>(),
				TrackerCollection = new List<Tracker>(),
				TrackerGroupCollection = new List<TrackerGroup>(),
				EnsembleCollection = new List<Ensemble>()
			};

			// asign the alignment tracker assuming normal spacing
			CameraPairPreview.CameraPair.Pair.Calibration.SetCalibrationTracker(calibrationTracker);

			// configure acquisition
			acq.CameraPairCollection.Add(CameraPairPreview.CameraPair.Pair);

			var cameraA =
				App.HardwareInterface.Cameras.FirstOrDefault(c => c.SerialNumber == CameraPairPreview.CameraPair.Pair.CameraASerialNumber);
			var cameraB =
				App.HardwareInterface.Cameras.FirstOrDefault(c => c.SerialNumber == CameraPairPreview.CameraPair.Pair.CameraBSerialNumber);

			if (cameraA == null || cameraB == null)
				return null;

			// Create ensemble
			var ens = new Ensemble(calibrationTracker, CameraPairPreview.CameraPair.Pair,
				cameraA, cameraB);

			// Each cluster processes an image the size of its camera's ROI, placed at the origin,
			// and runs in calibration mode.
			ens.ClusterA.ProcessorSettings.ImageSize = new Rectangle(0, 0,
				cameraA.Roi.Width, cameraA.Roi.Height);
			ens.ClusterA.ProcessorSettings.IsCalibration = true;
			ens.ClusterB.ProcessorSettings.ImageSize = new Rectangle(0, 0,
				cameraB.Roi.Width, cameraB.Roi.Height);
			ens.ClusterB.ProcessorSettings.IsCalibration = true;

			acq.EnsembleCollection.Add(ens);
			acq.TrackerCollection.Add(calibrationTracker);
			acq.TrackerGroupCollection.Add(calibrationTrackerGroup);
			return acq;
		}

		/// <summary>
		/// Reads _tempAcquisition, so it must run after InitializeTempAcquisition. The location
		/// definition ties the pair id to both camera ROIs and uses a reference transform with
		/// every element set to zero.
		/// </summary>
		private Session InitializeTempSession()
		{
			Matrix4x4 m = new Matrix4x4();
			
			m.M11 = 0;
			m.M12 = 0;
			m.M13 = 0;
			m.M14 = 0;
			m.M21 = 0;
			m.M22 = 0;
			m.M23 = 0;
			m.M24 = 0;
			m.M31 = 0;
			m.M32 = 0;
			m.M33 = 0;
			m.M34 = 0;
			m.M41 = 0;
			m.M42 = 0;
			m.M43 = 0;
			m.M44 = 0;

			Rectangle rCameraA = CameraPairPreview.CameraPair.CameraA.CameraSettings.Roi;
			Rectangle rCameraB = CameraPairPreview.CameraPair.CameraB.CameraSettings.Roi;

			LocationDefinition locd = new LocationDefinition(this.CameraPairPreview.CameraPair.Pair.Id, rCameraA, rCameraB);
			locd.ReferenceTransform = m;

			var tempSession = new Session();
			tempSession.ActiveAcquisition = _tempAcquisition;
			tempSession.LocDefinitions.Add(locd);

			return tempSession;
		}

		/// <summary>
		/// Called from the continuation in Close, so it may run off the UI thread.
		/// </summary>
		private void RestorePrevSession()
		{
			App.ActiveSession = _prevSession;
		}
	}
}
