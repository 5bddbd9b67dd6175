/*
 * Checks the calibration of one camera pair by measuring a verification tool that has a reference
 * tracker group and a target tracker group. The constructor builds a temporary acquisition and
 * session from the tool's trackers, saves the active session, installs the temporary one, and
 * polls every 500 ms until both tracker groups are found. While capturing, each available frame
 * runs the temporary acquisition's processing and refreshes the preview. VerifyCalibration loops
 * on hardware triggers, handing each one to TakeVerificationRecording, until five recordings
 * succeed or five fail; on success it computes results and attaches them to the pair. Close stops
 * the timers and capture, then restores the saved session after a short delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels.Enums;
using GalaSoft.MvvmLight.CommandWpf;
using SMR.CV;
using Point3D = PellaRen.Common.Models.Point3D;
using Point = SMR.CV.Point2D;
using Timer = System.Timers.Timer;
using DevExpress.Xpf.Core;
using System.Windows;
using System.Drawing;
using EZMetrology.MVVM;
using System.Timers;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// ViewModel for verifying the calibration of a camera pair
    /// </summary>
    public class VerifyCalibrationViewModel : BindableBase
    {
        #region Properties

        /// <summary>
        /// Pair of camera previews
        /// </summary>
        private CameraPairPreviewViewModel _cameraPairPreview;

        public CameraPairPreviewViewModel CameraPairPreview
        {
            get { return _cameraPairPreview; }
            set { SetValue(ref _cameraPairPreview, value); }
        }

        /// <summary>
        /// Progress text of the verification.
        /// Null for hide.
        /// </summary>
        private string _verificationProgress;

        /// <summary>
        /// Set to null to hide the progress text; VerifyCalibration does this on both its normal
        /// exit and its cancel exit.
        /// </summary>
        public string VerificationProgress
        {
            get { return _verificationProgress; }
            set { SetValue(ref _verificationProgress, value); }
        }


        /// <summary>
        /// Status of the verification progress.
        /// True while verifying
        /// </summary>
        private bool _verificationInProgress;

        public bool VerificationInProgress
        {
            get { return _verificationInProgress; }
            set { SetValue(ref _verificationInProgress, value); }
        }

        private bool _preVerificationInProgress;

        /// <summary>
        /// True from construction until VerifyCalibration starts or Close runs. The cancel path
        /// does not set it back.
        /// </summary>
        public bool PreVerificationInProgress
        {
            get { return _preVerificationInProgress; }
            set { SetValue(ref _preVerificationInProgress, value); }
        }

        private int _verificationFrameCount;
        /// <summary>
        /// Incremented once for each stored measurement and also used as the key in
        /// VerificationPoints, so keys start at 1 within a run.
        /// </summary>
        public int VerificationFrameCount
        {
            get { return _verificationFrameCount; }
            set { SetValue(ref _verificationFrameCount, value); }
        }

        private bool _isLoading;

        /// <summary>
        /// Defines if the ViewModel is busy
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set { SetValue(ref _isLoading, value); }
        }

        /// <summary>
        /// Defines if the system is capturing or not
        /// </summary>
        private bool _isCapturing;

        public bool IsCapturing
        {
            get { return _isCapturing; }
            set { SetValue(ref _isCapturing, value); }
        }

        private bool _canCancelVerification;

        public bool CanCancelVerification
        {
            get { return _canCancelVerification; }
            set { SetValue(ref _canCancelVerification, value); }
        }

        private bool _trackerGroupsFoundAtleastOnce;

        /// <summary>
        /// Set only by CanVerifyTGs and never reset, so later loss of tracking does not clear it.
        /// </summary>
        public bool TrackerGroupsFoundAtleastOnce
		{
            get { return _trackerGroupsFoundAtleastOnce; }
            set { SetValue(ref _trackerGroupsFoundAtleastOnce, value); }
        }
        #endregion

        #region Commands

        /// <summary>
        /// Command for verification start button
        /// </summary>
        public RelayCommand VerifyCalibrationCommand
        {
            // Each read of the property builds a new command. The async lambda becomes an Action,
            // so the command returns at the first await while the verification runs on by itself.
            get { return new RelayCommand(async () => await VerifyCalibration()); }
        }

        /// <summary>
        /// Command for exiting verification
        /// </summary>
        public RelayCommand BackButtonCommand
        {
            get { return new RelayCommand(async () => await Close()); }
        }

        /// <summary>
        /// Command for cancelling verification
        /// </summary>
        public RelayCommand CancelVerificationCommand
        {
            // Only raises a flag after confirmation; the polling loops in VerifyCalibration and
            // TakeVerificationRecording see it and stop.
            get { return new RelayCommand(CancelVerification); }
        }
        #endregion

        #region Private Members
        private bool onClosing = false;

        /// <summary>
        /// Runs at 100 ms from construction onward, but the preview buffer handler is attached only
        /// between StartCapturing and StopCapturing.
        /// </summary>
        private readonly Timer _updateTimer;

        #region TGs

        /// <summary>
        /// The previous session of the system before entering verification
        /// </summary>
        private readonly Session _prevSession;
        /// <summary>
        /// The final temporary session used for capture
        /// The Actual SmallTrackRadius will be determined by the tempSession trackerGroupDefintion
        /// </summary>
        private readonly Session _tempSession;
        /// <summary>
        /// The final temporary acqui for capturing
        /// The ProcessorSettings belong to the temporary acqui.
        /// </summary>
        private Acquisition _tempAcquisition;

        #endregion

        /// <summary>
        /// Determines if cancelled
        /// </summary>
        private bool _verifCancelled;

        private VerificationTool _verifTool;
        private Verification _verification;
        /// <summary>
        /// Keyed by VerificationFrameCount and replaced with a new dictionary at each
        /// VerifyCalibration start, so keys from an earlier run cannot collide on Add.
        /// </summary>
        private Dictionary<int, TakeMeasurementResult> VerificationPoints = new Dictionary<int, TakeMeasurementResult>();
        private Timer _checkCanVerifyTimer;
        #endregion

        public VerifyCalibrationViewModel(CameraPairPreviewViewModel camPairPreviewVM, VerificationTool toolToUse)
        {
            CameraPairPreview = camPairPreviewVM;

            // Starts with no handler; StartCapturing attaches the preview buffer handler.
            _updateTimer = new Timer(100); // 10 Hz
            _updateTimer.Start();

            _isCapturing = false;

            //Init verification tool
            _verifTool = toolToUse;
            // Clears both found flags, so CanVerifyTGs waits until both are set true again after
            // construction.
            if (_verifTool?.Target != null)
                _verifTool.Target.TrackerGroupFound = false;
            if (_verifTool?.Reference != null)
                _verifTool.Reference.TrackerGroupFound = false;

            // Must run before InitializeTempSession, which reads _tempAcquisition. It returns null
            // when either camera serial is not among the hardware cameras.
            _tempAcquisition = InitializeTempAcquisition();
            _tempSession = InitializeTempSession();

            //Save session
            _prevSession = App.ActiveSession;

            // Replaced again at the start of VerifyCalibration and in ClearVerificationProgress.
            _verification = new Verification(_verifTool);

            PreVerificationInProgress = true;
            VerificationProgress = "Searching for Verification Tool...";
            // The temporary session stays active until Close calls RestorePrevSession.
            App.ActiveSession = _tempSession;
            _checkCanVerifyTimer = new Timer();
            _checkCanVerifyTimer.Interval = 500;
            _checkCanVerifyTimer.Elapsed += CanVerifyTGs;
            _checkCanVerifyTimer.Start();
        }

        /// <summary>
        /// Runs on a System.Timers thread. Once both groups are found it unsubscribes and stops
        /// itself, so the progress text changes only once.
        /// </summary>
        private void CanVerifyTGs(object sender, ElapsedEventArgs e)
        {
            if (_verifTool?.Reference?.TrackerGroupFound == true && _verifTool?.Target?.TrackerGroupFound == true)
            {
                TrackerGroupsFoundAtleastOnce = true;
                _checkCanVerifyTimer.Elapsed -= CanVerifyTGs;
                _checkCanVerifyTimer.Stop();
                VerificationProgress = "Awaiting Verification Start";
            }
        }

        #region EventListeners

        /// <summary>
        /// Does nothing if capture is already running or no cameras are present. The frame handler
        /// is subscribed right after capture starts.
        /// </summary>
        public void StartCapturing()
        {
            if (IsCapturing)
                return;

            if (!(App.HardwareInterface.Cameras?.Any() == true)) return;

            CameraPairPreview.IsPairCapturing = true;
            CameraPairPreview.CurrentTrackerOverlayState = UIOverlayState.OrangeBox;
            _updateTimer.Elapsed += CameraPairPreview.BufferTimerOnElapsed;
            App.HardwareInterface.StartCapture();
            App.HardwareInterface.FrameAvailable += ProcessAvailableFrame;
            IsCapturing = true;
        }

        /// <summary>
        /// Defines the Events that need to stop and allies the class reference
        /// </summary>
        public void StopCapturing()
        {
            // Only detaches the handlers and clears the flags. It makes no hardware stop call.
            if (!IsCapturing)
                return;

            CameraPairPreview.IsPairCapturing = false;
            _updateTimer.Elapsed -= CameraPairPreview.BufferTimerOnElapsed;
            App.HardwareInterface.FrameAvailable -= ProcessAvailableFrame;
            IsCapturing = false;
        }

        /// <summary>
        /// Called by App to give frames when capturing
        /// runs synchronously with capture cycle so be aware
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void ProcessAvailableFrame(object sender, EventArgs eventArgs)
        {
            // Runs the temporary acquisition's per-frame processing with zero pointer and origin
            // arguments, then pushes the new frames to the preview.
            _tempAcquisition.DelegateTasks(IntPtr.Zero, IntPtr.Zero, new Point(0, 0), new Point(0, 0));

            //Update display
            CameraPairPreview.UpdateCameraFrameBuffers();
        }

        #endregion

        /// <summary>
        /// Called by the verification start button
        /// </summary>
        private async Task VerifyCalibration()
        {
            //Swap to temporary session
            App.ActiveSession = _tempSession;

            //Update interface
            IsLoading = true;
            // Ends the pre-verification phase and enables cancellation for the duration of the
            // loop.
            PreVerificationInProgress = false;
            VerificationInProgress = true;
            CanCancelVerification = true;

            //Setup loop
            var samplestriggered = 0;
            // Counts rejected triggers. Either counter reaching 5 ends the loop, so a run takes at
            // most 9 triggers: 5 successes and 4 failures ends in success, 4 successes and 5
            // failures ends in failure.
            var failedsamplestriggered = 0;
            var ticked = false;

            VerificationProgress = "Beginning Verification...";
            VerificationFrameCount = 0;
            // A fresh dictionary is needed because Add throws on a duplicate key, and keys restart
            // from VerificationFrameCount = 0.
            VerificationPoints = new Dictionary<int, TakeMeasurementResult>();

            // The current alignment convention is saved before it is forced to Offset, because the
            // definition coordinates below are computed from offsets. It is restored on the
            // normal exit path and on the cancel return.
            var _CurrentSessionAlignmentconvention = App.Current.ReferenceAlignmentConvention;
            App.Current.ReferenceAlignmentConvention = ReferenceAlignmentRadioButton.Offset;

            foreach (var tgDef in _tempSession.TGDefinitions)
            {
                // Recomputes each definition from offsets using the tool's group with the matching
                // id, or null if the tool has none.
                tgDef.ComputeDefCoordFromOffs(_verifTool.TrackerGroups.FirstOrDefault(tg => tg.Id == tgDef.TrackerGroupId), _verifTool.Trackers);
            }

            // A new Verification discards target measurements left from any earlier run.
            _verification = new Verification(_verifTool);

            CameraPairPreview.ShowOverlay = true;
            VerificationProgress = "Waiting for hardware trigger...";
            //Get hardware trigger
            App.HardwareInterface.BeginListenHardwareTrigger();


            // Each iteration consumes one trigger through TakeVerificationRecording.
            while (samplestriggered < 5 && failedsamplestriggered < 5)
            {
                IsLoading = true;

                // Returns false on cancel, lost tracking, timeout, or a failed measurement. After
                // a cancel, the wait below sees the flag on its first pass and returns.
                if (await TakeVerificationRecording(samplestriggered, failedsamplestriggered))
                    samplestriggered++;
                else
                    failedsamplestriggered++;

                //Snapshot capturing for counting frames so RUI does not skip states
                ticked = false;

                // Busy-waits until the 100 ms timer ticks or the trigger is pressed. This gives
                // the interface a pause between samples.
                using (var snapTimer = new Timer(100))
                {
                    snapTimer.Elapsed +=
                        delegate (object tsender, System.Timers.ElapsedEventArgs args) { ticked = true; };
                    snapTimer.Start();

                    while (!ticked && !App.HardwareInterface.IsTriggerPressed)
                    {
                        //Cancellation check
                        if (_verifCancelled)
                        {
                            // Cancel exit: resets the progress state, stops listening for the
                            // trigger and restores the saved alignment convention before
                            // returning.
                            ClearVerificationProgress();
                            _verifCancelled = false;
                            IsLoading = false;
                            VerificationProgress = null;
                            VerificationInProgress = false;
                            CameraPairPreview.ClearOverlays();
                            CanCancelVerification = false;

                            App.HardwareInterface.EndListenHardwareTrigger();
                            App.Current.ReferenceAlignmentConvention = _CurrentSessionAlignmentconvention;
                            return;
                        }
                    }

                    // Clears a press made during the pause, so that press does not immediately
                    // start the next recording.
                    App.HardwareInterface.IsTriggerPressed = false;
                }

                IsLoading = false;
                CameraPairPreview.ClearOverlays();
            }

            //Case if failed got to 5 samplesTrig
            if (samplestriggered >= 5)
            {
                // Reached only after five successful recordings. Each one stores exactly five
                // measurements, so VerificationPoints holds 25 entries here.
                _verification.ComputeResults(VerificationPoints);
                CameraPairPreview.CameraPair.Pair.SetNewVerification(_verification);
                
            }
            else
            {
                // Failure path: the window is blurred around the modal message, and the partial
                // progress is reset.
                WindowsBlurringEffects.Blurr();
                ClearVerificationProgress();
                MainViewModel.ShowMessage("Verification", "Verification failed. Ensure the cameras can see the Verification Tool and try again.");
                WindowsBlurringEffects.UnBlurr();
            }

            //Update interface
            IsLoading = false;
            VerificationProgress = null;
            VerificationInProgress = false;
            CanCancelVerification = false;

            // Trigger listening stops and the convention is restored on this normal path too,
            // matching the cancel exit.
            App.HardwareInterface.EndListenHardwareTrigger();
            App.Current.ReferenceAlignmentConvention = _CurrentSessionAlignmentconvention;
            // Runs the calibration view's notification on the UI thread through the dispatcher.
            Application.Current.Dispatcher.Invoke(() => { MainViewModel.Current.AdvancedSettingsViewModel.CameraCalibrationViewModel.OnVerificationChanged(); });
        }

        /// <summary>
        /// Takes a measurement and then does image processing
        /// Awaitable
        /// </summary>
        /// <param name="samplesTrigg"></param>
        /// <param name="failedSamplesTrigg"></param>
        /// <returns></returns>
        public Task<bool> TakeVerificationRecording(int samplesTrigg, int failedSamplesTrigg)
        {
            // The whole body runs on a thread-pool thread, so the property sets inside it happen
            // off the UI thread.
            return Task.Run(async () =>
            {
                VerificationProgress = $"Samples Triggered: {samplesTrigg}/5, Failed Samples: {failedSamplesTrigg}" +
                                       ". Waiting for Trigger...";

                // Spins with no delay until the trigger is pressed or cancellation is flagged.
                while (!App.HardwareInterface.IsTriggerPressed)
                {
                    //Cancellation check
                    if (_verifCancelled)
                        return false;
                }

                // Clears the press so the same trigger is not read twice.
                App.HardwareInterface.IsTriggerPressed = false;
                
                // Both groups must be tracked at the moment of the trigger, otherwise the
                // recording counts as failed.
                if (_verifTool?.Target?.TrackerGroupFound != true || _verifTool?.Reference?.TrackerGroupFound != true)
                {
                    VerificationProgress = "Tracking lost! Ensure all trackers are visible before triggering.";
                    return false;
                }

                CameraPairPreview.OverlayMode = OverlayMode.Pause;
                VerificationProgress = "Measuring Verification target...";

                var target = _verifTool?.Target;

                if (target == null)
                    return false;

                var tgDef = _tempSession.TGDefinitions
                    .FirstOrDefault(def => def.TrackerGroupId == target.Id) ??
                            new TrackerGroupDefinition(target);
                var reference = _verifTool.Reference;
                var refTGDef = new TrackerGroupDefinition(reference);

                var roiA = CameraPairPreview.CameraPair.CameraA.CameraSettings.Roi;
                var roiB = CameraPairPreview.CameraPair.CameraB.CameraSettings.Roi;

                // The reference group is treated as static, with identity transforms and the
                // cameras' current ROIs.
                var locDef = new LocationDefinition(CameraPairPreview.CameraPair.Pair.Id, roiA, roiB)
                {
                    ReferenceType = TrackerGroupReferenceType.Static,
                    ReferenceTrackerGroupID = reference.Id,
                    GlobalReferenceTransform = System.Numerics.Matrix4x4.Identity,
                    ReferenceTransform = System.Numerics.Matrix4x4.Identity,

                    CameraAUserROI = roiA,
                    CameraBUserROI = roiB
                };

                // Replaces the session's single location definition, discarding the one built in
                // InitializeTempSession.
                _tempSession.LocDefinitions.Clear();
                _tempSession.LocDefinitions.Add(locDef);

                var sampler = new Sampler(_tempAcquisition, false);
                var sampleMeasurements = new List<Point3D>();

                var measurements = new List<TakeMeasurementResult>();

                // Five measurements are taken, each with a 5 second timeout. Any failure aborts
                // the whole recording and drops the earlier measurements of this batch.
                for (var i = 0; i < 5; i++)
                {
                    var result =
                        sampler.TakeCalibVerificationMeasurement(new TimeSpan(0, 0, 5),
                            _tempAcquisition.TrackerGroupCollection, 5);

                    if (result.TimedOut || !result.Passed)
                    {
                        // Puts the overlay back to continuous before the failed return, as the
                        // success path does.
                        CameraPairPreview.OverlayMode = OverlayMode.Continuous;
                        return false;
                    }

                    //Add it to the list
                    measurements.Add(result);

                    // Leaves 100 ms between consecutive measurements.
                    await Task.Delay(100);
                }

                // Measurements are stored only after all five pass, so each success adds exactly
                // five keys. For example, the second success stores keys 6 to 10.
                foreach (var measurement in measurements)
                {
                    VerificationFrameCount++;
                    VerificationPoints.Add(VerificationFrameCount, measurement);
                    // Each reading goes to the export under its tracker group's name.
                    foreach (var positions in measurement.TrackerTrackerPositions)
                        foreach (var position in positions.Value)
                            _verification.AddTargetMeasurement(_tempAcquisition.TrackerGroupCollection.First(tg => tg.Id == positions.Key).Name, position);
                }

                // Releases the overlay pause set before measuring.
                CameraPairPreview.OverlayMode = OverlayMode.Continuous;
                return true;
            });
        }

        /// <summary>
        /// Called when close button is pressed, Cleans up the view to prepare garbage collection.
        /// </summary>
        private async Task Close()
        {
            // The update timer is disposed here and is not recreated, so this instance cannot
            // capture again.
            _updateTimer.Stop();
            _updateTimer.Dispose();

            // Detaches the poll handler too, in case the tracker groups were never found.
            _checkCanVerifyTimer.Elapsed -= CanVerifyTGs;
            _checkCanVerifyTimer.Stop();
            _checkCanVerifyTimer.Dispose();
            PreVerificationInProgress = false;
            StopCapturing();
            // Clears the running-calibration reference on the calibration view.
            MainViewModel.Current.AdvancedSettingsViewModel.CameraCalibrationViewModel.RunningCalibration = null;
            // The previous session is restored 100 ms later by a continuation rather than right
            // away.
            await Task.Delay(100).ContinueWith((t) => RestorePrevSession());
        }

        /// <summary>
        /// Opens dialog and confirms callcellation.
        /// </summary>
        private void CancelVerification()
        {
            // Has no effect outside an active verification.
            if (!VerificationInProgress)
                return;

            WindowsBlurringEffects.Blurr();

            var result = DXMessageBox.Show("Are you sure you want to cancel the verification?",
                "Cancel Verification", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Sets the flag through the UI dispatcher. The busy loops in VerifyCalibration
                    // and TakeVerificationRecording poll it.
                    _verifCancelled = true;
                });
            }

            WindowsBlurringEffects.UnBlurr();
        }

        /// <summary>
        /// Set progress of computing the verification bindings null
        /// </summary>
        private void ClearVerificationProgress()
        {
            // Discards the accumulated target measurements by starting a new Verification for the
            // same tool.
            _verification = new Verification(_verifTool);
            VerificationFrameCount = 0;
            VerificationFrameCount = 0;
            MainViewModel.Current.AdvancedSettingsViewModel.CameraCalibrationViewModel.RefreshGridDataSources();
        }

        /// <summary>
        /// initialize the temporary acquisition to use bellow
        /// </summary>
        /// <returns></returns>
        private Acquisition InitializeTempAcquisition()
        {
            // A null tool yields empty tracker and tracker group lists.
            var trackers = _verifTool?.Trackers.ToList() ?? new List<Tracker>();
            var trackerGroups = _verifTool?.TrackerGroups.ToList() ?? new List<TrackerGroup>();
            var acq = new Acquisition(Guid.Empty)
            {
                CameraPairCollection = new List<CameraPair>(),
                TrackerCollection = new List<Tracker>(),
                TrackerGroupCollection = new List<TrackerGroup>(),
                EnsembleCollection = new List<Ensemble>()
            };

            // The acquisition covers only this camera pair.
            acq.CameraPairCollection.Add(CameraPairPreview.CameraPair.Pair);

            // Cameras are matched by serial number; if either is missing, the method returns null.
            var camA = App.HardwareInterface.Cameras.FirstOrDefault(c =>
                c.SerialNumber == CameraPairPreview.CameraPair.Pair.CameraASerialNumber);
            var camB = App.HardwareInterface.Cameras.FirstOrDefault(c =>
                c.SerialNumber == CameraPairPreview.CameraPair.Pair.CameraBSerialNumber);

            if (camA == null || camB == null)
                return null;

            // Builds one ensemble per tracker, each tied to this pair and both cameras.
            var ensembles = trackers.Select(tr => new Ensemble(tr, CameraPairPreview.CameraPair.Pair, camA, camB))
                .ToList();

            foreach (var en in ensembles)
            {
                // Each processor image size is the camera ROI size placed at the origin. For
                // example, a 1280 by 1024 ROI gives Rectangle(0, 0, 1280, 1024).
                en.ClusterA.ProcessorSettings.ImageSize =
                    new Rectangle(0, 0, camA.Roi.Width, camA.Roi.Height);
                en.ClusterB.ProcessorSettings.ImageSize =
                    new Rectangle(0, 0, camB.Roi.Width, camB.Roi.Height);
            }

            acq.EnsembleCollection.AddRange(ensembles);
            acq.TrackerCollection.AddRange(trackers);
            acq.TrackerGroupCollection.AddRange(trackerGroups);

            return acq;
        }

        /// <summary>
        /// Creates a temporary empty session for the system to use
        /// </summary>
        /// <returns></returns>
        private Session InitializeTempSession()
        {
            // Every element is zero, unlike the identity transforms set on the location definition
            // that TakeVerificationRecording installs later.
            var tempTrans = new System.Numerics.Matrix4x4
            {
                M11 = 0f,
                M12 = 0f,
                M13 = 0f,
                M14 = 0f,
                M21 = 0f,
                M22 = 0f,
                M23 = 0f,
                M24 = 0f,
                M31 = 0f,
                M32 = 0f,
                M33 = 0f,
                M34 = 0f,
                M41 = 0f,
                M42 = 0f,
                M43 = 0f,
                M44 = 0f
            };

            var roiA = CameraPairPreview.CameraPair.CameraA.CameraSettings.Roi;
            var roiB = CameraPairPreview.CameraPair.CameraB.CameraSettings.Roi;

            var locDef = new LocationDefinition(CameraPairPreview.CameraPair.Pair.Id, roiA, roiB)
            {
                ReferenceTransform = tempTrans,
            };


            // Uses _tempAcquisition, so this method must run after InitializeTempAcquisition.
            var session = new Session
            {
                ActiveAcquisition = _tempAcquisition
            };
            session.LocDefinitions.Add(locDef);

            // Each group of the tool gets a definition, and its id is listed on the location
            // definition. VerifyCalibration later recomputes these definitions from offsets.
            foreach (var trackerGroup in _verifTool.TrackerGroups)
            {
                var tempTGDef = new TrackerGroupDefinition(trackerGroup);
                session.TGDefinitions.Add(tempTGDef);
                locDef.TrackerGroupIds.Add(trackerGroup.Id);
            }

            return session;
        }

        /// <summary>
        /// Restores the previous session to the system
        /// </summary>
        private void RestorePrevSession()
        {
            // Called from the Close continuation, which may run on a thread-pool thread.
            App.ActiveSession = _prevSession;
        }
    }
}
