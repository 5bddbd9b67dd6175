/*
 * Builds one column per tracker group found in the active session's locations and runs
 * measurements for whichever column is selected. The measurements are a definition verification, a
 * four-step imbalance check driven by trigger presses, and an imbalance correction. Each run finds
 * the group's location, camera pair and live TrackerGroup, then samples through a Sampler on the
 * session's active acquisition inside Task.Run. Results go back into the definition view model and
 * the session is saved. VerifyInProgress, VerifyProgressText and CanVerifyTrackerGroup are shared
 * progress flags, so every exit path of a run clears them. ReloadData has to fill TGVerifyColumns
 * before any command runs, because every run reads the selected column from it.
 */
using DevExpress.Xpf.Core;
using EZMetrology.MVVM;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Point3D = PellaRen.Common.Models.Point3D;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Exposes its state to the view through BindableBase change notification. Much of that state
    /// is written from Task.Run background threads during measurements.
    /// </summary>
    public class TrackerGroupVerifyViewModel : BindableBase
    {
        #region Fields

        /// <summary>
        /// Holds one column per tracker group definition. ReloadData replaces the whole collection
        /// rather than editing it in place.
        /// </summary>
        private ObservableCollection<TGVerifyColumnViewModel> _tgVerifyColumns;
        private string _verifyProgressText;
        private bool _verifyInProgress;
        private bool _canVerifyTrackerGroup;
        private bool _isPerfOperation;
        #endregion


        #region Public Properties

        /// <summary>
        /// Raises a change only when a different collection instance is assigned, so the view
        /// rebinds after each ReloadData.
        /// </summary>
        public ObservableCollection<TGVerifyColumnViewModel> TGVerifyColumns
        {
            get { return _tgVerifyColumns; }
            set
            {
                if (_tgVerifyColumns != value)
                {
                    _tgVerifyColumns = value;
                    OnPropertyChanged(nameof(TGVerifyColumns));
                }
            }
        }

        public string VerifyProgressText
        {
            get { return _verifyProgressText; }
            set
            {
                SetValue(ref _verifyProgressText, value);
            }
        }

        /// <summary>
        /// Returns the type of the first selected column. It falls back to Reference when the
        /// collection is null, empty or has no selected column, so the view always gets a value.
        /// </summary>
        public TrackerGroupType SelectedColTGType
        {
            get
            {

                if (TGVerifyColumns == null || TGVerifyColumns.Count == 0)
                {
                    return TrackerGroupType.Reference;
                }
                else
                    return (TGVerifyColumns.FirstOrDefault(tgrc => tgrc.IsSelected) == null ? TrackerGroupType.Reference : TGVerifyColumns.FirstOrDefault(tgrc => tgrc.IsSelected).TrackerGroupType);
            }
        }

        /// <summary>
        /// Set to true while a background measurement runs and back to false on every exit path the
        /// methods below take.
        /// </summary>
        public bool VerifyInProgress
        {
            get { return _verifyInProgress; }
            set
            {
                SetValue(ref _verifyInProgress, value);
            }
        }

        /// <summary>
        /// Also asks the verify command to re-query CanExecute. That call goes through the
        /// application dispatcher so the setter can be used from background threads.
        /// </summary>
        public bool CanVerifyTrackerGroup
        {
            get { return _canVerifyTrackerGroup; }
            set
            {
                SetValue(ref _canVerifyTrackerGroup, value);
                // Invoke blocks the calling thread until the UI thread has run the refresh. It
                // needs Application.Current to exist, which also applies to the constructor's
                // assignment.
                Application.Current.Dispatcher.Invoke(() => { VerifyTrackerGroupCommand.RaiseCanExecuteChanged(); });
            }
        }

        public bool IsPerfOperation
        {
            get { return _isPerfOperation; }
            set { SetValue(ref _isPerfOperation, value); }
        }

        #endregion Public Properties

        #region RelayCommands
        /// <summary>
        /// Each get builds a new RelayCommand whose can-execute reads CanVerifyTrackerGroup. While
        /// a verification runs that flag is false.
        /// </summary>
        public RelayCommand VerifyTrackerGroupCommand
        {
            get
            {
                // The async lambda awaits VerifyTrackerGroup. RelayCommand itself does not wait
                // for it to finish.
                return new RelayCommand(async () => await VerifyTrackerGroup(), () => CanVerifyTrackerGroup);
            }
        }

        /// <summary>
        /// ReloadData passes this command to each column, so the columns can start the imbalance
        /// measurement themselves.
        /// </summary>
        public RelayCommand VerifyImbalanceCommand
        {
            get
            {
                return new RelayCommand(async () => await VerifyImbalance());
            }
        }

        /// <summary>
        /// Only raises a change on SelectedColTGType, so the view re-reads the selected column's
        /// type.
        /// </summary>
        public RelayCommand ColumnSelectedCommand
        {
            get
            {
                return new RelayCommand(ColumnViewSelected);
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Starts in the enabled state. The assignment goes through the setter and therefore
        /// through the dispatcher.
        /// </summary>
        public TrackerGroupVerifyViewModel()
        {
            CanVerifyTrackerGroup = true;
        }

        public void SubscribeAllEventListeners()
        {
        }

        /// <summary>
        /// Forwards to each column so they drop their own subscriptions. A null collection is
        /// skipped.
        /// </summary>
        public void UnsubscribeAllEventListeners()
        {
            if (TGVerifyColumns != null)
            {
                foreach (TGVerifyColumnViewModel verifyCol in TGVerifyColumns)
                {
                    verifyCol.UnsubscribeAllEventListeners();
                }
            }
        }
        #endregion Constructor

        #region Public Methods

        //called whenever a new tg is added or removed from the session
        public void ReloadData()
        {
            // Rebuilds the columns from the active session's locations and keeps the previous
            // selection by header text. Each tracker group id in each location is resolved to its
            // definition. Ids with no matching definition are skipped.
            List<TrackerGroupDefinition> listOfTGDef = new List<TrackerGroupDefinition>();

            //find all possible tg along with the locations they are found on
            Dictionary<TrackerGroupDefinition, List<string>> tgLoc = new Dictionary<TrackerGroupDefinition, List<string>>();

            //get previous selected col header, persist
            string selectedColHeader = "";

            // Captures the header of the first selected column before the collection is replaced,
            // so the selection can be restored afterwards.
            if (TGVerifyColumns != null && TGVerifyColumns.Count > 0)
            {
                if (TGVerifyColumns.Any(tgrc => tgrc.IsSelected))
                    selectedColHeader = TGVerifyColumns.First(tgrc => tgrc.IsSelected).HeaderText;
            }

            // With no session the view gets an empty collection. SelectedColTGType then reports
            // Reference.
            if (App.ActiveSession == null)
            {
                TGVerifyColumns = new ObservableCollection<TGVerifyColumnViewModel>();
            }
            else
            {

                // A definition listed in several locations collects every location name. For
                // example, a group in two locations produces one column carrying both names.
                foreach (LocationDefinition locDef in App.ActiveSession.LocDefinitions)
                {
                    foreach (var trgId in locDef.TrackerGroupIds)
                    {
                        // Only the first definition whose id matches is used.
                        var tgD = App.ActiveSession.TGDefinitions.FirstOrDefault(tgd => tgd.TrackerGroupId == trgId);

                        if (tgD != null)
                        {
                            //if this exists, add to its list of locations
                            if (tgLoc.ContainsKey(tgD))
                            {
                                // Duplicates are not filtered, so an id listed twice in one
                                // location adds that location's name twice.
                                tgLoc[tgD].Add(locDef.GetLocationNameStr());
                            }
                            //else add this tg and a list with the location name
                            else
                            {
                                tgLoc.Add(tgD, new List<String> { locDef.GetLocationNameStr() });
                            }
                        }
                    }
                }

                //construct the columns for verfication page with the tg found above
                IEnumerable<TGVerifyColumnViewModel> tgColumnVMs = tgLoc.Select((kvp) => new TGVerifyColumnViewModel(kvp.Key, kvp.Value, VerifyImbalanceCommand));
                // The new columns start unselected. The column whose header equals the saved
                // header is then selected; if none matches, the first column is selected. An empty
                // collection selects nothing.
                TGVerifyColumns = new ObservableCollection<TGVerifyColumnViewModel>(tgColumnVMs);

                //if the tg selection header changed, default the col to first one and update UI
                if (TGVerifyColumns != null && TGVerifyColumns.Count > 0 && !TGVerifyColumns.Any(tgrc => tgrc.HeaderText == selectedColHeader))
                    TGVerifyColumns.First().IsSelected = true;

                else if (TGVerifyColumns != null && TGVerifyColumns.Count > 0 && TGVerifyColumns.Any(tgrc => tgrc.HeaderText == selectedColHeader))
                    TGVerifyColumns.First(tgrc => tgrc.HeaderText == selectedColHeader).IsSelected = true;
            }

            // Runs on every path, including the no-session path, so the view always refreshes the
            // selected type.
            ColumnViewSelected();
        }

        /// <summary>
        /// Measures the selected group once and stores the difference from its current
        /// WheelAlignmentResults in WheelAlignmentResultsTemp, with newly computed shims and
        /// twisters. The saved WheelAlignmentResult is left unchanged. This method does not touch
        /// CanVerifyTrackerGroup.
        /// </summary>
        public async Task CorrectImbalance()
        {
            var currentSession = App.ActiveSession;

            //check if the verify criteria is clear
            TGVerifyColumnViewModel tgReferenceColumnVM = TGVerifyColumns.FirstOrDefault(tgrc => tgrc.IsSelected);
            // Returns early with a message when no column is selected. The later lookups need the
            // selected column's definition.
            if (tgReferenceColumnVM == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("No Tracker Group", "Please select the tracker group you would like to verify");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            TGDefinitionViewModel tgDefinitionVM = tgReferenceColumnVM.TrackerGroupDefinition;
            // Finds the live tracker group by the id stored in the definition. The live group is
            // what the sampler measures.
            TrackerGroup trackerGroup = App.TrackerGroups.FirstOrDefault(tg => tg.Id == tgDefinitionVM.TrackerGroupDefinition.TrackerGroupId);

            if (trackerGroup == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Verify Tracker Group", "Verification failed, could not locate tracker group data.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            //return if tg was not found in last sample, cannot correct imbalance if tracker not visible to camera
            if (!trackerGroup.TrackerGroupFound)
                return;

            // This Sampler is built without an image folder, unlike the ones used by the verify
            // and imbalance runs.
            Sampler sampler = new Sampler(currentSession.ActiveAcquisition);

            // The sampling blocks for up to five seconds, so it runs off the UI thread. The
            // progress properties are set from that worker thread.
            await Task.Run(() =>
            {
                VerifyInProgress = true;
                VerifyProgressText = "Correcting Imbalance...";

                TakeMeasurementResult measurementResult = new TakeMeasurementResult();
                Point3D tgCorrectPos = new Point3D();
                Point3D tgCorrectOri = new Point3D();

                // Waits for the acquisition's pending delegate tasks to finish before sampling, so
                // the measurement starts from a settled frame pipeline.
                currentSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();

                // Takes the five-second measurement for the group. The result reports timeout,
                // pass and the average pose.
                measurementResult = sampler.TakeMeasurement(TimeSpan.FromSeconds(5), trackerGroup, tgDefinitionVM.TrackerGroupDefinition);

                // Both a timeout and a failed pass count as failure. The user is told, the
                // progress flags are cleared, and nothing is written.
                if (measurementResult.TimedOut || !measurementResult.Passed)
                {
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Verify Imbalance", "Verifying failed, not enough good samples were taken.");
                    VerifyInProgress = false;
                    VerifyProgressText = null;
                    WindowsBlurringEffects.UnBlurr();
                }
                else
                {
                    //update the tg position with current sample value
                    trackerGroup.StaticPosition = new Point3D(measurementResult.AveragePosition.X, measurementResult.AveragePosition.Y,
                        measurementResult.AveragePosition.Z);

                    // The averaged orientation is stored in a Point3D, with Rx, Ry and Rz going
                    // into X, Y and Z. That is why the lines below read tgCorrectOri.X and .Z as
                    // Rx and Rz.
                    trackerGroup.StaticOrientation = new Point3D(measurementResult.AverageOrientation.Rx, measurementResult.AverageOrientation.Ry,
                        measurementResult.AverageOrientation.Rz);

                    // Works from the static pose just stored, so the group's stored position and
                    // the differences below come from the same measurement.
                    tgCorrectPos = trackerGroup.StaticPosition;
                    tgCorrectOri = trackerGroup.StaticOrientation;

                    //if new nominal values aren't set and a left nominal was not correctly
                    //taken we cannot compute the imbalance
                    if (trackerGroup.StaticPosition.X != 0)
                    {
                        // Each imbalance is the current result's value minus the new measurement.
                        // For example, a stored X of 2.0 and a measured X of 1.5 give 0.5. The
                        // orientation differences are computed the same way.
                        double unbalLX = (tgDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.X - tgCorrectPos.X);
                        double unbalLZ = (tgDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.Z - tgCorrectPos.Z);

                        double unbalLRx = tgDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.Rx - tgCorrectOri.X;
                        double unbalLRz = tgDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.Rz - tgCorrectOri.Z;

                        double unbalTempLX = unbalLX;
                        double unbalTempLZ = unbalLZ;

                        double unbalTempLRx = unbalLRx;
                        double unbalTempLRz = unbalLRz;

                        //store the latest imbalance value for later logging
                        WheelAlignmentResults tgDefImb = tgDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults;
                        //update imbalance with new temp values, all shims get cleared
                        WheelAlignmentResults tgNewImb = new WheelAlignmentResults(unbalLX, unbalLZ, unbalLRx, unbalLRz,
                            unbalLX, unbalLZ, 0, 0, tgDefinitionVM.TrackerGroupDefinition.BoltPattern);

                        //calculate new shim values
                        if (tgDefinitionVM.TrackerGroupDefinition.MirrorDefinition)
                        {
                            // The third argument follows MirrorDefinition. The second argument is
                            // false here but true in VerifyImbalance.
                            tgNewImb.CalculateShimThickness(tgDefinitionVM.TrackerGroupDefinition.NumberOfLugnuts, false, true);
                        }
                        else
                        {
                            tgNewImb.CalculateShimThickness(tgDefinitionVM.TrackerGroupDefinition.NumberOfLugnuts, false, false);
                        }
                        // Twisters are computed from the new results after the shim thickness.
                        tgNewImb.CalculateTwisters();

                        // Copies the freshly calculated shims into the static shims, which are
                        // then passed on to the temp results.
                        tgNewImb.StoreStaticShims();

                        // The temp results combine the new imbalance values, the previous X, Z, Rx
                        // and Rz errors, and the new shims, static shims and twisters.
                        tgDefinitionVM.WheelAlignmentResultsTemp = new WheelAlignmentResults(unbalTempLX,
                            unbalTempLZ, unbalTempLRx, unbalTempLRz, tgDefImb.XError,
                            tgDefImb.ZError, tgDefImb.RxError, tgDefImb.RzError, tgNewImb.Shims, tgNewImb.StaticShims, tgNewImb.Twister,
                            tgDefinitionVM.TrackerGroupDefinition.BoltPattern);
                    }

                    // Reached after a passing measurement whether or not the X check above allowed
                    // the imbalance to be computed.
                    VerifyInProgress = false;
                    VerifyProgressText = null;
                }
            });
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Runs after the checks below pass. It applies pending column edits and can add a
        /// reference tracker to the acquisition. It resolves the alignment option, possibly after a
        /// confirmation prompt, then recomputes the final definition, measures, and stores image,
        /// calibration and definition errors. The outer finally always removes the temporary
        /// reference tracker and re-enables the command.
        /// </summary>
        private async Task VerifyTrackerGroup()
        {
            // Disabling the command first stops a second run from starting while this one is in
            // progress. Every return before the try block sets the flag back to true by hand.
            CanVerifyTrackerGroup = false;
            var session = App.ActiveSession;
            Acquisition acquisition = session.ActiveAcquisition;

            // The early returns before the try block don't reach the finally, so each one clears
            // the blur and re-enables the command itself.
            TGVerifyColumnViewModel tgVerifyColumnVM = TGVerifyColumns.FirstOrDefault(tgvc => tgvc.IsSelected);
            if (tgVerifyColumnVM == null)
            {
                WindowsBlurringEffects.Blurr(); // blurr
                MainViewModel.ShowMessage("No Tracker Group", "Please select the Tracker Group you would like to verify.");
                WindowsBlurringEffects.UnBlurr(); // un-blurr
                CanVerifyTrackerGroup = true;

                return;
            }

            // the following line will fail if the axes are parallel or too close to it, catch these tracker group Axes
            if (tgVerifyColumnVM.OrientationValid == false)
            {
                WindowsBlurringEffects.Blurr(); // blurr
                MainViewModel.ShowMessage("Invalid Orientation", "Specified Tracker axes are not valid.");
                WindowsBlurringEffects.UnBlurr(); // un-blurr
                CanVerifyTrackerGroup = true;
                return;
            }

            // Pushes the column's pending offset, coordinate and orientation edits into the
            // definition before anything reads it. The three calls run in that order.
            tgVerifyColumnVM.ApplyOffsetChanges();
            tgVerifyColumnVM.ApplyCoordChanges();
            tgVerifyColumnVM.ApplyOrientationAndOffSetChanges();

            TGDefinitionViewModel tgDefinitionVM = tgVerifyColumnVM.TrackerGroupDefinition;
            // Uses the first location listing this group. The camera pair lookup dereferences it.
            LocationDefinition locDefinition = session.LocDefinitions.FirstOrDefault(ldef => ldef.TrackerGroupIds.Contains(tgDefinitionVM.TrackerGroupDefinition.TrackerGroupId));

            // The camera pair is matched by the location's CameraPairId. Its Id is later used to
            // pick the ensembles for the image error.
            CameraPair cameraPairWithTG = App.CameraPairs.FirstOrDefault(cp => cp.Id == locDefinition.CameraPairId);
            if (cameraPairWithTG == null)
            {
                WindowsBlurringEffects.Blurr(); // blurr
                MainViewModel.ShowMessage("No Camera Pair", String.Format("Cannot find the camera pair associated with the location the Tracker Group is on. Camera Pair ID: {0}", locDefinition.CameraPairId));
                WindowsBlurringEffects.UnBlurr(); // un-blurr
                CanVerifyTrackerGroup = true;
                return;
            }

            // Verification is refused on an uncalibrated pair, and the pair's name is shown in the
            // message.
            if (cameraPairWithTG.IsCalibrated == false)
            {
                WindowsBlurringEffects.Blurr(); // blurr
                MainViewModel.ShowMessage("Camera Pair Not Calibrated", "Cannot perform Tracker Group Verification with an UNCALIBRATED Camera Pair : " +
                    cameraPairWithTG.Name);
                WindowsBlurringEffects.UnBlurr(); // un-blurr
                CanVerifyTrackerGroup = true;
                return;
            }


            // Stops the verify view from consuming frames while the acquisition's collections and
            // settings may change. Every path after this point sets it back to false.
            MainViewModel.Current.VerifyViewModel.IgnoreFrames = true;
            // Lets in-flight delegate tasks drain after frames are ignored, so none of them runs
            // against state that is about to change.
            acquisition.WaitUntilDelegateTasksCompletes();

            TrackerGroupAlignmentOptionType alignmentOptionType = tgDefinitionVM.AlignmentOptionType;

            // The returns after this point set IgnoreFrames back to false, because frames were
            // switched off above.
            TrackerGroup trackerGroup = App.TrackerGroups.FirstOrDefault(tg => tg.Id == tgDefinitionVM.TrackerGroupDefinition.TrackerGroupId);
            if (trackerGroup == null)
            {
                WindowsBlurringEffects.Blurr(); // blurr
                MainViewModel.ShowMessage("Verify Tracker Group", "Verification failed, could not locate tracker group data.");
                WindowsBlurringEffects.UnBlurr(); // un-blurr
                MainViewModel.Current.VerifyViewModel.IgnoreFrames = false;
                CanVerifyTrackerGroup = true;
                return;
            }

            // Cloud groups are always verified by offset, with the definition offsets zeroed,
            // whatever alignment option is configured.
            if (trackerGroup.Type == TrackerGroupType.Cloud)
            {
                alignmentOptionType = TrackerGroupAlignmentOptionType.Offset;
                tgDefinitionVM.DefinitionOffsX = 0;
                tgDefinitionVM.DefinitionOffsY = 0;
                tgDefinitionVM.DefinitionOffsZ = 0;
            }
            #region Measurements

            // Both stay null unless Tracker alignment adds them. The finally block removes
            // whatever they hold.
            Tracker referenceTracker = null;
            Ensemble referenceTrackerEnsemble = null;
            // From here on every exit, including the returns inside the Task.Run lambdas, passes
            // through the finally that resets frames, flags and the acquisition's collections.
            try
            {
                // Tracker alignment measures the group relative to a separate reference tracker,
                // which first has to be added to the live acquisition and seen by the cameras.
                if (alignmentOptionType == TrackerGroupAlignmentOptionType.Tracker)
                {
                    // The reference tracker is matched by MasterReferenceTrackerID. If none is
                    // found, the run stops before the acquisition is changed.
                    referenceTracker = App.Trackers.FirstOrDefault(x => x.Id == tgDefinitionVM.MasterReferenceTrackerID);
                    if (referenceTracker == null)
                    {
                        WindowsBlurringEffects.Blurr(); // blurr
                    MainViewModel.ShowMessage("Verify Tracker Group", "No reference tracker selected, cannot continue.");
                        WindowsBlurringEffects.UnBlurr(); // un-blurr
                        VerifyProgressText = null;
                        VerifyInProgress = false;
                        CanVerifyTrackerGroup = true;
                        return;
                    }

                    // Registers the reference tracker with the acquisition. The finally block
                    // removes it again.
                    acquisition.TrackerCollection.Add(referenceTracker);
                    // Both cameras are read from the first camera pair in the acquisition, not
                    // from cameraPairWithTG. Either lookup yields null if no camera has that
                    // serial number.
                    ICameraSettings camA = App.HardwareInterface.Cameras.FirstOrDefault(c => c.SerialNumber == acquisition.CameraPairCollection.First().CameraASerialNumber);
                    ICameraSettings camB = App.HardwareInterface.Cameras.FirstOrDefault(c => c.SerialNumber == acquisition.CameraPairCollection.First().CameraBSerialNumber);

                    // The ensemble links the reference tracker to that camera pair. EnsembleFound
                    // is read from it below to tell whether the tracker is in view.
                    referenceTrackerEnsemble = new Ensemble(referenceTracker,
                        acquisition.CameraPairCollection.First(), camA, camB);
                    acquisition.EnsembleCollection.Add(referenceTrackerEnsemble);
                    // Frames have to flow again before the search, or EnsembleFound could never
                    // become true.
                    MainViewModel.Current.VerifyViewModel.IgnoreFrames = false;
                    acquisition.WaitUntilDelegateTasksCompletes();

                    // Allows five seconds for the reference tracker to appear.
                    var timeout = TimeSpan.FromSeconds(5);
                    bool trackerFound = false;

                    // Polls EnsembleFound in a tight loop on a worker thread until it is true or
                    // the five seconds have passed. trackerFound is captured by the lambda and
                    // read after the await.
                    await Task.Run(() =>
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        VerifyInProgress = true;
                        VerifyProgressText = "Searching for reference tracker...";
                        // The loop has no delay, so it keeps one worker thread busy for up to the
                        // full timeout.
                        while (!trackerFound && sw.Elapsed < timeout)
                        {
                            if (referenceTrackerEnsemble.EnsembleFound)
                            {
                                trackerFound = true;
                                sw.Stop();
                            }
                        }
                    });

                    // On timeout the run stops here. The finally still removes the tracker and
                    // ensemble added above.
                    if (!trackerFound)
                    {
                        WindowsBlurringEffects.Blurr(); // blurr
                        MainViewModel.ShowMessage("Verify Tracker Group", "Unable to find reference tracker, cannot continue");
                        WindowsBlurringEffects.UnBlurr(); // un-blurr
                        VerifyProgressText = null;
                        VerifyInProgress = false;
                        CanVerifyTrackerGroup = true;
                        return;
                    }
                }
                else
                {
                    // For the other alignment options, frames are re-enabled and the pipeline is
                    // allowed to settle before measuring.
                    MainViewModel.Current.VerifyViewModel.IgnoreFrames = false;
                    acquisition.WaitUntilDelegateTasksCompletes();
                }

                // Takes the group's first tracker id. First throws if ListOfTrackerID is empty.
                // The result decides which tracker UpdateFinalDefinition receives.
                Tracker tgTracker = App.Trackers.FirstOrDefault(t => t.Id == trackerGroup.ListOfTrackerID.First());

                // Nominal images are kept per session, location and group under the verify folder.
                string verifyNomImgDir = Path.Combine(new string[] { App.SESSIONS_PATH,
                    App.ActiveSession.Name, App.VERIFY_NOM_IMGS_FOLDER_NAME, locDefinition.GetLocationNameStr(), trackerGroup.Name });

                // Any earlier run's images are deleted first, so the folder holds only this run's
                // images.
                if (Directory.Exists(verifyNomImgDir))
                {
                    Directory.Delete(verifyNomImgDir, recursive: true);
                }

                // This Sampler saves images into that folder when the application's SaveImagesAuto
                // setting is on.
                Sampler sampler = new Sampler(acquisition, verifyNomImgDir, App.Current.SaveImagesAuto);
                // The rest of the run is on a worker thread. A return inside this lambda ends the
                // lambda only; the outer finally then resets the flags.
                await Task.Run(() =>
                {
                    VerifyInProgress = true;
                    VerifyProgressText = "Verifying Nominals...";

                    // Checks the alignment option before measuring. Coord and Offset can prompt
                    // the user before clearing stored values; an unset option stops the run.
                    switch (alignmentOptionType)
                    {
                        // Coordinate alignment ignores offsets, so any nonzero offset is cleared,
                        // but only after the user confirms.
                        case TrackerGroupAlignmentOptionType.Coord:
                            if (tgDefinitionVM.DefinitionOffsX != 0 || tgDefinitionVM.DefinitionOffsY != 0
                                || tgDefinitionVM.DefinitionOffsZ != 0)
                            {
                                //confirm if offsets should clear

                                WindowsBlurringEffects.Blurr(); //blurr

                                // The message box has to run on the UI thread, so it is shown
                                // through the dispatcher. The worker waits for the answer.
                                MessageBoxResult result = Application.Current.Dispatcher.Invoke(() =>
                                DXMessageBox.Show("Current selected tracker group alignment convention is Coordinates. Verifying will clear previous offsets, would you like to proceed?",
                                "Verify Tracker Group", MessageBoxButton.YesNo, MessageBoxImage.Warning));

                                // Yes zeroes all three offsets. No ends the run and leaves the
                                // offsets as they were.
                                if (result == MessageBoxResult.Yes)
                                {
                                    tgDefinitionVM.DefinitionOffsX = 0;
                                    tgDefinitionVM.DefinitionOffsY = 0;
                                    tgDefinitionVM.DefinitionOffsZ = 0;
                                }
                                else
                                {
                                    WindowsBlurringEffects.UnBlurr(); //un-blurr
                                    VerifyInProgress = false;
                                    VerifyProgressText = null;
                                    CanVerifyTrackerGroup = true;
                                    IsPerfOperation = false;
                                    return;
                                }
                                WindowsBlurringEffects.UnBlurr(); //un-blurr
                            }
                            break;
                        // Offset alignment recomputes coordinates from the offsets. A definition
                        // that differs from its default coordinates can therefore prompt before it
                        // is overwritten.
                        case TrackerGroupAlignmentOptionType.Offset:
                            // Set to false as soon as any coordinate differs from the default for
                            // its type.
                            bool definitionIsDefault = true;

                            //WORKAROUND TO HANDLE MID LOUNGE TG IN A VIRTUAL LOCATION, as both coords and offsets cant be stored at same time
                            if (trackerGroup.Type == TrackerGroupType.FreeForm)
                            {
                                // A FreeForm definition counts as default only when every
                                // coordinate is at the origin.
                                for (int i = 0; i < tgDefinitionVM.DefinitionCoords.Count; i++)
                                {
                                    if (tgDefinitionVM.DefinitionCoords[i].Coordinate.X != 0 || tgDefinitionVM.DefinitionCoords[i].Coordinate.Y != 0
                                        || tgDefinitionVM.DefinitionCoords[i].Coordinate.Z != 0)
                                    {
                                        definitionIsDefault = false;
                                        break;
                                    }
                                }
                            }
                            else // is preferred (normal) wheel gage
                            {
                                // For other types, the default definition is this fixed set of
                                // four nominal points, compared index by index. More than four
                                // definition coordinates means the definition is not the default.
                                List<Point3D> preferredNominals = new List<Point3D>() {
                                new Point3D(14,  -115, -45),
                                new Point3D(86,  -56.1, 75),
                                new Point3D(-86, -56.1, 75),
                                new Point3D(-14, -115, -45),
                                };

                                // For example, five definition coordinates whose first four match
                                // the list still fail on the fifth, because index 4 is past the
                                // list.
                                for (int i = 0; i < tgDefinitionVM.DefinitionCoords.Count; i++)
                                {
                                    if (i >= preferredNominals.Count || tgDefinitionVM.DefinitionCoords[i].Coordinate.X != preferredNominals[i].X || tgDefinitionVM.DefinitionCoords[i].Coordinate.Y != preferredNominals[i].Y
                                        || tgDefinitionVM.DefinitionCoords[i].Coordinate.Z != preferredNominals[i].Z)
                                    {
                                        definitionIsDefault = false;
                                        break;
                                    }
                                }
                            }

                            // if definition is not all 0's, and we have multiple fixtures that need to confirm they want to clear their coordinates
                            if (!definitionIsDefault && (trackerGroup.Type == TrackerGroupType.Structured || trackerGroup.Type == TrackerGroupType.StructuredStarburst || tgDefinitionVM.TrackerGroupDefinition.DefCoordComputedFromOffsets == false))
                            {
                                // The finally removes the blur whether the user accepts, declines,
                                // or an exception is thrown.
                                try
                                {
                                    WindowsBlurringEffects.Blurr(); //blurr

                                    // Same dispatcher-based prompt as the Coord case. It warns
                                    // that coordinates will be cleared.
                                    MessageBoxResult result = Application.Current.Dispatcher.Invoke(() =>
                                    DXMessageBox.Show("Current selected tracker group alignment convention is Offset. Verifying will clear previous Coordinates, would you like to proceed?",
                                    "Verify Tracker Group", MessageBoxButton.YesNo, MessageBoxImage.Warning));

                                    if (result == MessageBoxResult.Yes)
                                    {
                                        // Listeners are detached while the coordinates are reset
                                        // in bulk and attached again afterwards, so the individual
                                        // changes do not fire their handlers.
                                        tgDefinitionVM.UnsubscribeAllEventListeners();
                                        if (trackerGroup.Type == TrackerGroupType.FreeForm)
                                        {
                                            // FreeForm coordinates go back to the origin, which
                                            // matches the default test above.
                                            for (int i = 0; i < tgDefinitionVM.DefinitionCoords.Count; ++i)
                                            {
                                                tgDefinitionVM.DefinitionCoords[i].Coordinate = new Point3D(0, 0, 0);
                                            }
                                        }
                                        else if (trackerGroup.Type == TrackerGroupType.Structured)
                                        {
                                            // Structured groups take the application's default
                                            // wheel probe nominals. Copying stops at the shorter
                                            // of the two lists, so extra coordinates keep their
                                            // values.
                                            for (int i = 0; i < tgDefinitionVM.DefinitionCoords.Count && i < App.Current.DefaultWheelProbeNominalDefinitions.Count; ++i)
                                            {
                                                tgDefinitionVM.DefinitionCoords[i].Coordinate = App.Current.DefaultWheelProbeNominalDefinitions[i];
                                            }
                                        }
                                        else if (trackerGroup.Type == TrackerGroupType.StructuredStarburst)
                                        {
                                            // StructuredStarburst groups take the starburst
                                            // nominals, with the same shorter-list limit.
                                            for (int i = 0; i < tgDefinitionVM.DefinitionCoords.Count && i < App.Current.StarBurstNominalDefinitions.Count; ++i)
                                            {
                                                tgDefinitionVM.DefinitionCoords[i].Coordinate = App.Current.StarBurstNominalDefinitions[i];
                                            }
                                        }
                                        // Applies the reset coordinates to the definition before
                                        // the listeners are attached again.
                                        tgDefinitionVM.ApplyCoordChanges();
                                        tgDefinitionVM.SubscribeAllEventListeners();
                                    }
                                    else
                                    {
                                        // Declining leaves the coordinates alone and ends the run.
                                        // The inner finally still removes the blur.
                                        VerifyInProgress = false;
                                        VerifyProgressText = null;
                                        CanVerifyTrackerGroup = true;
                                        return;
                                    }
                                }
                                finally
                                {
                                    WindowsBlurringEffects.UnBlurr(); //un-blurr
                                }
                            }
                            break;
                        case TrackerGroupAlignmentOptionType.Tracker:
                            break;
                        // Any other option value means no alignment type has been set, and the run
                        // stops with a message.
                        default:
                            WindowsBlurringEffects.Blurr(); //blurr
                            MainViewModel.ShowMessage("Verify Tracker", "Tracker group alignment type must be set in advanced settings.");
                            WindowsBlurringEffects.UnBlurr(); //un-blurr
                            VerifyInProgress = false;
                            VerifyProgressText = null;
                            CanVerifyTrackerGroup = true;
                            return;
                    }


                    // The errors are cleared and saved before measuring, so a run that later fails
                    // leaves no earlier results behind.
                    tgDefinitionVM.TrackerGroupDefinition.TrackerGroupVerifyResults = null; //resetting tg old error cuz verification is about to happen again
                    // All three error values shown to the user are zeroed together with the stored
                    // results.
                    tgDefinitionVM.CalibrationError = 0;
                    tgDefinitionVM.ImageError = 0;
                    tgDefinitionVM.DefinitionError = 0;
                    App.ActiveSession.Save();

                    // Chooses what UpdateFinalDefinition is built from: a chosen cloud tracker, no
                    // tracker, or the group's single tracker.
                    if (trackerGroup.Type == TrackerGroupType.Cloud)
                    {
                        // Cloud groups need one of their trackers to have more than 4 targets and
                        // not use a single nominal. Without such a tracker the run stops with a
                        // message, and the progress flags are cleared.
                        Tracker tgCloudTracker = App.Trackers.FirstOrDefault(t => trackerGroup.ListOfTrackerID.Contains(t.Id) && t.Targets > 4 && t.Uses1Nom == false);

                        // For example, a cloud group whose trackers all have 4 targets or fewer,
                        // or that use Uses1Nom, finds no tracker.
                        if (tgCloudTracker == null)
                        {
                            WindowsBlurringEffects.Blurr(); //blurr
                            MainViewModel.ShowMessage("Verify Tracker Group", "Verification failed, no suitable tracker found in the cloud tracker group.");
                            WindowsBlurringEffects.UnBlurr(); //un-blurr
                            VerifyProgressText = null;
                            VerifyInProgress = false;
                            CanVerifyTrackerGroup = true;
                            return;
                        }

                        // The final definition is built from the chosen cloud tracker.
                        tgDefinitionVM.TrackerGroupDefinition.UpdateFinalDefinition(tgCloudTracker);
                    }
                    else if (trackerGroup.ListOfTrackerID.Count > 1 || (trackerGroup.ListOfTrackerID.Count == 1 && tgTracker.Definition.Count == 1))
                    {
                        // Reached for groups with several trackers, or with one tracker whose
                        // Definition has exactly one entry. No tracker is passed in either case.
                        tgDefinitionVM.TrackerGroupDefinition.UpdateFinalDefinition(null);
                    }
                    else
                    {
                        // Reached when the single tracker's Definition has zero or more than one
                        // entry. That tracker is passed in.
                        tgDefinitionVM.TrackerGroupDefinition.UpdateFinalDefinition(tgTracker);
                    }

                    //take measurement
                    tgDefinitionVM.ComputeDefCoordFromOffs();


                    // Which sampler call runs depends on the alignment option. Both use a
                    // five-second window.
                    TakeMeasurementResult measurementResult;
                    // Tracker alignment measures the group against the reference tracker found
                    // earlier.
                    if (alignmentOptionType == TrackerGroupAlignmentOptionType.Tracker)
                    {
                        // Measures the group relative to the reference tracker. The result holds
                        // per-tracker lists of transform positions.
                        measurementResult = sampler.TakeMasterTrackerRefMeasurement(TimeSpan.FromSeconds(5), trackerGroup, referenceTracker,
                        tgDefinitionVM.TrackerGroupDefinition);

                        //check if number of samples taken for master reference measurement is 50
                        foreach (var tgTIDTransform in measurementResult.TrackerTransformPositions)
                        {
                            // Every per-tracker list must hold exactly 50 samples. For example, a
                            // list of 49 marks the whole measurement as failed even if the sampler
                            // passed it.
                            if (tgTIDTransform.Value.Count() != 50) measurementResult.Passed = false;
                        }
                    }
                    else
                    {
                        measurementResult = sampler.TakeMeasurement(TimeSpan.FromSeconds(5), trackerGroup, tgDefinitionVM.TrackerGroupDefinition);
                    }

                    // A failed measurement stops with a message and leaves the cleared errors in
                    // place.
                    if (measurementResult.Passed)
                    {
                        if (alignmentOptionType == TrackerGroupAlignmentOptionType.Tracker)
                        {
                            // Uses the same test as the UpdateFinalDefinition choice above. For
                            // example, a single tracker with a four-entry Definition gives true,
                            // and that tracker is passed.
                            bool tgMade1Tracker = (trackerGroup.ListOfTrackerID.Count == 1 && tgTracker.Definition.Count != 1);
                            // Computes the definition coordinates from the measurement relative to
                            // the reference tracker's id.
                            tgDefinitionVM.CalculateDefCoordUsingRef(measurementResult, referenceTracker.Id, tgMade1Tracker ? tgTracker : null);
                        }
                        else
                        {
                            tgDefinitionVM.ComputeDefCoordFromOffs();
                        }

                        // Lets the pipeline settle before the live error values are read.
                        acquisition.WaitUntilDelegateTasksCompletes();

                        // A nonzero RefTrackerError makes CalculateVerifyResults use it as the
                        // definition error.
                        if (alignmentOptionType == TrackerGroupAlignmentOptionType.Tracker)
                        {
                            tgDefinitionVM.RefTrackerError = referenceTracker.LiveImageError;
                        }
                        else
                        {
                            tgDefinitionVM.RefTrackerError = 0;
                        }

                        // Works out and stores the image, calibration and definition errors for
                        // this group on this camera pair, then saves the session.
                        CalculateVerifyResults(trackerGroup, tgDefinitionVM, cameraPairWithTG.Id, measurementResult);

                    }
                    else
                    {
                        // Failed sampling ends the run here. The outer finally still removes any
                        // reference tracker.
                        WindowsBlurringEffects.Blurr(); //blurr
                        MainViewModel.ShowMessage("Verify Tracker Group", "Failed collecting samples of tracker group");
                        WindowsBlurringEffects.UnBlurr(); //un-blurr
                        VerifyProgressText = null;
                        VerifyInProgress = false;
                        CanVerifyTrackerGroup = true;
                        return;

                    }

                    // These are cleared here on success and again in the finally.
                    VerifyProgressText = null;
                    VerifyInProgress = false;

                    CanVerifyTrackerGroup = true;


                });
            }
            finally
            {
                // The nested try makes sure the flags and frame state are reset even if cleaning
                // up the acquisition throws.
                try
                {
                    // Frames are ignored again while the acquisition's collections are changed,
                    // then allowed once cleanup ends.
                    MainViewModel.Current.VerifyViewModel.IgnoreFrames = true;
                    acquisition.WaitUntilDelegateTasksCompletes();
                    // Removes the reference tracker and its ensemble. Both are null unless Tracker
                    // alignment added them.
                    acquisition.TrackerCollection.Remove(referenceTracker);
                    acquisition.EnsembleCollection.Remove(referenceTrackerEnsemble);
                }
                finally
                {
                    // Always restores frame processing and re-enables the command, however the run
                    // ended.
                    MainViewModel.Current.VerifyViewModel.IgnoreFrames = false;
                    VerifyProgressText = null;
                    VerifyInProgress = false;
                    CanVerifyTrackerGroup = true;
                }
            }
            #endregion Measurements
        }


        /// <summary>
        /// Asks the user to turn the wheel through upright, 180 and 360 degree positions, pressing
        /// the trigger at each. It measures the group at each stop and computes centred positions,
        /// half errors, shims and twisters into WheelAlignmentResult. The location's
        /// ReferenceTransform is overwritten during the run and the saved copy is put back on every
        /// exit path.
        /// </summary>
        private async Task VerifyImbalance()
        {
            var currentSession = App.ActiveSession;

            //check if the verify criteria is clear
            TGVerifyColumnViewModel tgReferenceColumnVM = TGVerifyColumns.FirstOrDefault(tgrc => tgrc.IsSelected);
            // Same selection check as CorrectImbalance. This method never changes
            // CanVerifyTrackerGroup.
            if (tgReferenceColumnVM == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("No Tracker Group", "Please select the tracker group you would like to verify");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            // The column's type is read here and used later to choose the mirror flag for the shim
            // calculation.
            TGDefinitionViewModel tgDefinitionVM = tgReferenceColumnVM.TrackerGroupDefinition;
            TrackerGroupType tgType = tgReferenceColumnVM.TrackerGroupType;

            // Takes the first location listing this group. Its camera pair has to exist before
            // measuring starts.
            LocationDefinition locDefinition = currentSession.LocDefinitions.FirstOrDefault(ldef => ldef.TrackerGroupIds.Contains(tgDefinitionVM.TrackerGroupDefinition.TrackerGroupId));
            // The camera pair is only looked up to confirm it exists. It is not used after the
            // check.
            CameraPair cameraPairWithTG = App.CameraPairs.FirstOrDefault(cp => cp.Id == locDefinition.CameraPairId);

            if (cameraPairWithTG == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("No Camera Pair", String.Format("Cannot find the camera pair associated with the location the Tracker Group is on. Camera Pair ID: {0}", locDefinition.CameraPairId));
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            // A missing live group ends the run with a message.
            TrackerGroup trackerGroup = App.TrackerGroups.FirstOrDefault(tg => tg.Id == tgDefinitionVM.TrackerGroupDefinition.TrackerGroupId);
            //return if tg was not found in last sample, cannot verify imbalance if tracker not visible to camera
            if (trackerGroup == null)
            {
                MainViewModel.ShowMessage("Verify Tracker Group", "Verification failed, could not locate tracker group data.");
                return;
            }

            // The same variable is reused for all four measurements below.
            TakeMeasurementResult measurementResult = new TakeMeasurementResult();

            // Shim calculation needs both values, so a zero in either stops the run before any
            // hardware is touched.
            if (tgDefinitionVM.TrackerGroupDefinition.NumberOfLugnuts == 0 || tgDefinitionVM.TrackerGroupDefinition.BoltPattern == 0)
            {
                WindowsBlurringEffects.Blurr();
                DXMessageBox.Show("Number of lugnuts or wheel diameter not inputted. Please input values before measuring");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            // Lets pending acquisition work finish before the image folder is replaced.
            currentSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();

            // Imbalance images go under the session's imbalance folder, one subfolder per group
            // name.
            string verImbImgDir = Path.Combine(App.SESSIONS_PATH,
                App.ActiveSession.Name, App.VERIFY_IMBAL_IMGS_FOLDER_NAME, trackerGroup.Name);

            // Any earlier run's images are deleted first, so the folder holds only this run's
            // images.
            if (Directory.Exists(verImbImgDir))
            {
                Directory.Delete(verImbImgDir, recursive: true);
            }


            // This Sampler saves images into that folder when SaveImagesAuto is on.
            Sampler sampler = new Sampler(currentSession.ActiveAcquisition, verImbImgDir, App.Current.SaveImagesAuto);

            // The whole four-stage sequence, including the trigger waits, runs on one worker
            // thread.
            await Task.Run(() =>
            {
                VerifyInProgress = true;


                VerifyProgressText = "Verifying Imbalance...";

                // Stage 2 fills the left position and stage 3 the right one.
                Point3D leftStaticPos = new Point3D();
                Point3D rightStaticPos = new Point3D();

                // Filled by stage 4, after the wheel has turned the full 360 degrees.
                Point3D correctLeftStaticPos = new Point3D();

                // Stage 2 sets the orientation for the first position and stage 3 the one for the
                // second.
                Point3D staticOri;
                Point3D rightStaticOri;
                Matrix4x4 m4Backup;
                // Holds the location's ReferenceTransform so it can be put back on every exit.
                m4Backup = new Matrix4x4();
                #region 1

                // Stage 1 prompts, then waits for the trigger before touching the reference
                // transform.
                VerifyProgressText = "Place the wheel in the upright position. Press hardware trigger or enter key when ready";

                // Starts listening for the trigger. Every exit from the sequence calls
                // EndListenHardwareTrigger.
                App.HardwareInterface.BeginListenHardwareTrigger();

                // Spins without any delay until IsTriggerPressed becomes true, keeping the worker
                // thread busy.
                while (!App.HardwareInterface.IsTriggerPressed)
                { }
                // The flag is cleared after each wait, so every stage needs a new press.
                App.HardwareInterface.IsTriggerPressed = false;

                VerifyProgressText = "Processing...";

                // Saves the location's current transform before it is replaced.
                m4Backup = locDefinition.ReferenceTransform;

                // Set the reference transform for this tracker group location back to identity
                locDefinition.ReferenceTransform = Matrix4x4.Identity;

                // Lets pending work finish so the first measurement uses the identity transform.
                currentSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();

                // Stage 1 measures with the identity reference. A failure restores the backup and
                // stops listening.
                measurementResult = sampler.TakeMeasurement(TimeSpan.FromSeconds(5), trackerGroup, tgDefinitionVM.TrackerGroupDefinition);

                if (measurementResult.TimedOut || !measurementResult.Passed)
                {
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Verify Imbalance", "Verifying failed, not enough good samples were taken.");
                    WindowsBlurringEffects.UnBlurr();
                    VerifyInProgress = false;
                    VerifyProgressText = null;

                    // Puts the original transform back on this early exit.
                    locDefinition.ReferenceTransform = m4Backup;

                    // Stops listening so the trigger is free once the run ends.
                    App.HardwareInterface.EndListenHardwareTrigger();

                    return;
                }
                else
                {
                    // The group's final transformation from stage 1 becomes the location's
                    // reference transform.
                    locDefinition.ReferenceTransform = trackerGroup.FinalTransformation;

                    //update the tg final transformation with ref transform
                    trackerGroup.FinalTransformation = trackerGroup.FinalTransformation.TransformMatrix(locDefinition.ReferenceTransform);
                    #endregion 1
                    #region 2
                    // Stage 2 measures right away with the new reference, without waiting for the
                    // trigger, and records the first position.
                    currentSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();
                    // Its average pose gives the first-position values used in the imbalance
                    // formulas.
                    measurementResult = sampler.TakeMeasurement(TimeSpan.FromSeconds(5), trackerGroup, tgDefinitionVM.TrackerGroupDefinition);

                    // A failure here also restores the backup. Like every later failure, it
                    // returns before the session save at the end.
                    if (measurementResult.TimedOut || !measurementResult.Passed)
                    {
                        MainViewModel.ShowMessage("Verify Imbalance", "Verifying failed, not enough good samples were taken.");
                        VerifyInProgress = false;
                        VerifyProgressText = null;

                        // Restores the original transform before returning.
                        locDefinition.ReferenceTransform = m4Backup;

                        App.HardwareInterface.EndListenHardwareTrigger();
                        return;
                    }
                    else
                    {
                        //update the tg position with current sample value
                        trackerGroup.StaticPosition = new Point3D(measurementResult.AveragePosition.X, measurementResult.AveragePosition.Y,
                        measurementResult.AveragePosition.Z);

                        // As in CorrectImbalance, Rx, Ry and Rz go into the X, Y and Z of a
                        // Point3D.
                        trackerGroup.StaticOrientation = new Point3D(measurementResult.AverageOrientation.Rx, measurementResult.AverageOrientation.Ry,
                            measurementResult.AverageOrientation.Rz);

                        // Keeps the first-position pose for the calculation after stage 4.
                        leftStaticPos = trackerGroup.StaticPosition;
                        staticOri = trackerGroup.StaticOrientation;
                        #endregion 2

                        #region 3
                        // Stage 3 waits for a new trigger press once the wheel has turned to 180
                        // degrees.
                        VerifyProgressText = "Turn the wheel 180° (180° position). Press hardware trigger or enter key when ready.";

                        // Same delay-free wait as stage 1. The flag was cleared after the previous
                        // press.
                        while (!App.HardwareInterface.IsTriggerPressed)
                        { }
                        // Clears the flag so stage 4 needs its own press.
                        App.HardwareInterface.IsTriggerPressed = false;

                        VerifyProgressText = "Processing...";
                        currentSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();

                        // Measures the 180-degree position with the reference transform from stage
                        // 1.
                        measurementResult = sampler.TakeMeasurement(TimeSpan.FromSeconds(5), trackerGroup, tgDefinitionVM.TrackerGroupDefinition);

                        if (measurementResult.TimedOut || !measurementResult.Passed)
                        {
                            WindowsBlurringEffects.Blurr();
                            MainViewModel.ShowMessage("Verify Imbalance", "Verifying failed, not enough good samples were taken.");
                            WindowsBlurringEffects.UnBlurr();
                            VerifyInProgress = false;
                            VerifyProgressText = null;

                            locDefinition.ReferenceTransform = m4Backup;

                            App.HardwareInterface.EndListenHardwareTrigger();
                            return;
                        }
                        else
                        {
                            // Stored as the second-position pose.
                            trackerGroup.StaticPosition = new Point3D(measurementResult.AveragePosition.X, measurementResult.AveragePosition.Y,
                             measurementResult.AveragePosition.Z);

                            trackerGroup.StaticOrientation = new Point3D(measurementResult.AverageOrientation.Rx, measurementResult.AverageOrientation.Ry,
                                measurementResult.AverageOrientation.Rz);

                            // Kept for the centre and the orientation average below.
                            rightStaticPos = trackerGroup.StaticPosition;
                            rightStaticOri = trackerGroup.StaticOrientation;
                            #endregion 3

                            #region 4
                            // Stage 4 returns the wheel to its starting position, 360 degrees.
                            VerifyProgressText = "Turn the wheel 180° (360° position). Press hardware trigger or enter key when ready.";

                            // Waits for the last trigger press.
                            while (!App.HardwareInterface.IsTriggerPressed)
                            { }
                            App.HardwareInterface.IsTriggerPressed = false;

                            VerifyProgressText = "Processing...";
                            currentSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();
                            // The last of the four measurements, taken back at the starting
                            // position.
                            measurementResult = sampler.TakeMeasurement(TimeSpan.FromSeconds(5), trackerGroup, tgDefinitionVM.TrackerGroupDefinition);

                            if (measurementResult.TimedOut || !measurementResult.Passed)
                            {
                                MainViewModel.ShowMessage("Verify Imbalance", "Verifying failed, not enough good samples were taken.");
                                VerifyInProgress = false;
                                VerifyProgressText = null;

                                locDefinition.ReferenceTransform = m4Backup;

                                App.HardwareInterface.EndListenHardwareTrigger();
                                return;
                            }
                            else
                            {
                                // The pose measured back at the start is used for the error terms.
                                trackerGroup.StaticPosition = new Point3D(measurementResult.AveragePosition.X, measurementResult.AveragePosition.Y,
                                measurementResult.AveragePosition.Z);

                                trackerGroup.StaticOrientation = new Point3D(measurementResult.AverageOrientation.Rx, measurementResult.AverageOrientation.Ry,
                                    measurementResult.AverageOrientation.Rz);

                                // Only the orientation from this stage feeds the rotation errors
                                // below.
                                correctLeftStaticPos = trackerGroup.StaticPosition;
                                Point3D correctRightStaticOri = trackerGroup.StaticOrientation;

                                #endregion 4

                                // All three positions must be present. A missing one falls through
                                // to a generic failure message.
                                if (leftStaticPos != null && rightStaticPos != null && correctLeftStaticPos != null)
                                {
                                    //if new nominal values aren't set and a left nominal was not correctly
                                    //taken we cannot compute the imbalance
                                    if (leftStaticPos.X != 0 || rightStaticPos.X != 0 || correctLeftStaticPos.X != 0)
                                    {
                                        //pos offsets (ltr/rtl) vs corrected pos (left pos)
                                        //diff between backflip and turn table
                                        correctLeftStaticPos.X -= leftStaticPos.X;
                                        // Both later positions become offsets from the first. For
                                        // example, with first X 10, second 14 and final 11, the
                                        // second becomes 4 and the final becomes 1.
                                        rightStaticPos.X -= leftStaticPos.X;

                                        // Z is made relative in the same way. Y is never used.
                                        correctLeftStaticPos.Z -= leftStaticPos.Z;
                                        rightStaticPos.Z -= leftStaticPos.Z;

                                        // Centre values average the first pose with the adjusted
                                        // second pose. With the numbers above, cx = (10 + 4) / 2 =
                                        // 7. The rotations average the raw orientations.
                                        double cx = (leftStaticPos.X + rightStaticPos.X) / 2.0;
                                        double cz = (leftStaticPos.Z + rightStaticPos.Z) / 2.0;
                                        double crx = (staticOri.X + rightStaticOri.X) / 2.0;
                                        double crz = (staticOri.Z + rightStaticOri.Z) / 2.0;
                                        // Each error is the absolute gap to the adjusted final
                                        // value, and half of it is passed on. With the numbers
                                        // above, ex = 9, so the X error is 4.5. The rotation
                                        // errors use the raw final orientation.
                                        double ex = Math.Abs(leftStaticPos.X - correctLeftStaticPos.X);
                                        double ez = Math.Abs(leftStaticPos.Z - correctLeftStaticPos.Z);
                                        double erx = Math.Abs(staticOri.X - correctRightStaticOri.X);
                                        double erz = Math.Abs(staticOri.Z - correctRightStaticOri.Z);

                                        // Bolt pattern is passed so the shim calculation has the
                                        // wheel geometry.
                                        WheelAlignmentResults wheelAlignmentResults = new WheelAlignmentResults(
                                        cx, cz, crx, crz, Math.Abs(ex / 2.0),
                                        Math.Abs(ez / 2.0), Math.Abs(erx / 2.0),
                                        Math.Abs(erz / 2.0), tgDefinitionVM.TrackerGroupDefinition.BoltPattern);

                                        //calculate imbalance
                                        if (tgDefinitionVM.TrackerGroupDefinition.MirrorDefinition)
                                        {
                                            // Inside this branch MirrorDefinition is true, so the
                                            // third argument is true whatever the group type. The
                                            // second argument is true here and false in
                                            // CorrectImbalance.
                                            wheelAlignmentResults.CalculateShimThickness(tgDefinitionVM.TrackerGroupDefinition.NumberOfLugnuts, true, tgType == TrackerGroupType.DualReference ? true : tgDefinitionVM.TrackerGroupDefinition.MirrorDefinition);
                                        }
                                        else
                                        {
                                            // Non-mirrored definitions pass false as the mirror
                                            // flag.
                                            wheelAlignmentResults.CalculateShimThickness(tgDefinitionVM.TrackerGroupDefinition.NumberOfLugnuts, true, false);
                                        }

                                        //computing static shims in additiona to shims, without doing these lines, static shims will be 0
                                        wheelAlignmentResults.StoreStaticShims();
                                        // Twisters are computed after the static shims have been
                                        // stored.
                                        wheelAlignmentResults.CalculateTwisters();
                                        // The original reference transform is restored before the
                                        // results are published.
                                        locDefinition.ReferenceTransform = m4Backup;
                                        // Assigning a new result object lets the bound UI show the
                                        // new values.
                                        tgDefinitionVM.WheelAlignmentResult = wheelAlignmentResults;

                                        VerifyInProgress = false;
                                        VerifyProgressText = null;
                                    }
                                    else
                                    {
                                        // Reached when all three X values are exactly zero, which
                                        // is taken to mean the tracker was not seen.
                                        VerifyInProgress = false;
                                        VerifyProgressText = null;

                                        WindowsBlurringEffects.Blurr();
                                        MainViewModel.ShowMessage("Imbalance", "Verification failed. Tracker not visible.");
                                        WindowsBlurringEffects.UnBlurr();

                                        // Puts the original transform back before the results are
                                        // cleared.
                                        locDefinition.ReferenceTransform = m4Backup;

                                        //soft reset imbalance results so UI update
                                        ShimValues tempShims = new ShimValues("", "", "");
                                        // The cleared results use zero static shims and blank
                                        // display shims and twisters, so the UI shows an empty
                                        // result.
                                        ShimValues staticShims = new ShimValues(0, 0, 0);
                                        TwisterValues tempTwisters = new TwisterValues("", "", "");

                                        // Every numeric field, the bolt pattern included, is set
                                        // to zero.
                                        tgDefinitionVM.WheelAlignmentResult = new WheelAlignmentResults(0, 0, 0, 0, 0, 0, 0, 0, tempShims, staticShims, tempTwisters, 0);
                                    }
                                }
                                else
                                {
                                    // The generic failure message also restores the backup.
                                    MainViewModel.ShowMessage("Measurement Failure", "Measurement Failure");
                                    VerifyProgressText = null;
                                    VerifyInProgress = false;

                                    locDefinition.ReferenceTransform = m4Backup;
                                }

                                // Reached after every stage-4 outcome. It clears progress and
                                // stops the trigger listener once.
                                VerifyInProgress = false;
                                VerifyProgressText = null;

                                // Stops listening for the trigger at the end of the sequence.
                                App.HardwareInterface.EndListenHardwareTrigger();
                            }
                        }
                    }

                    //save session with tg final transformation
                    App.ActiveSession.Save();
                }
            });
        }

        /// <summary>
        /// Works out the three verification errors for a group and stores them in both the
        /// definition's results and the view model, then saves the session. Image error comes from
        /// live ensemble errors, calibration error depends on the group type, and definition error
        /// prefers RefTrackerError.
        /// </summary>
        private void CalculateVerifyResults(TrackerGroup trackerGroup, TGDefinitionViewModel tgDefinitionVM, Guid camPairId, TakeMeasurementResult measurementResult)
        {
            #region Image Error
            // Holds one averaged image error per tracker in the group. The second list is filled
            // the same way.
            List<double> trackerErrorLimits = new List<double>();
            List<double> errorDiffs = new List<double>();
            // Each tracker contributes the average CurrentTransformationError of the ensembles
            // linking it to this camera pair.
            foreach (var trackerId in trackerGroup.ListOfTrackerID)
            {
                List<double> trackerAverageError = new List<double>();
                List<double> trackerAverageErrorDiff = new List<double>();

                IEnumerable<Ensemble> trackerCamPairEnsemble = new List<Ensemble>();
                // Only ensembles that match both the camera pair and the tracker count.
                trackerCamPairEnsemble = App.ActiveSession.ActiveAcquisition.EnsembleCollection.Where(ens => ens.LinkedCameraId == camPairId && ens.LinkedTrackerId == trackerId);

                // Both lists are built from the same CurrentTransformationError values.
                trackerAverageError = trackerCamPairEnsemble.Select(e => e.CurrentTransformationError).ToList();
                trackerAverageErrorDiff = trackerCamPairEnsemble.Select(e => e.CurrentTransformationError).ToList();


                // A tracker with no matching ensemble counts as 0. For example, ensemble errors
                // 0.02 and 0.04 average to 0.03; with a second tracker at 0, the group's image
                // error is 0.015.
                double avgLiveImageError = (trackerAverageError.Count > 0) ? trackerAverageError.Average() : 0;
                double errorDiff = (trackerAverageErrorDiff.Count > 0) ? trackerAverageErrorDiff.Average() : 0;
                trackerErrorLimits.Add(avgLiveImageError);
                errorDiffs.Add(errorDiff);

            }

            // Averages across trackers. If ListOfTrackerID is empty the list is empty and
            // Enumerable.Average throws.
            double avgLiveErr = trackerErrorLimits.Average();
            #endregion Image Error

            #region Calibration Error
            // Calibration error depends on the group type and on its trackers.
            double calErr = 0;

            // Structured and StructuredStarburst groups use the group's WheelConeError.
            if (trackerGroup.Type == TrackerGroupType.Structured || trackerGroup.Type == TrackerGroupType.StructuredStarburst)
            {
                calErr = trackerGroup.WheelConeError;
            }
            else
            {
                // Counts the group's trackers that exist in App.Trackers. Ids with no matching
                // tracker are not counted.
                List<Tracker> trackers = App.Trackers.Select(tra => tra).Where(x => trackerGroup.ListOfTrackerID.Contains(x.Id)).ToList();
                // Exactly one matched tracker that uses Uses1Nom gets a fixed calibration error.
                // Any other group uses its TransformationError.
                if (trackers.Count() == 1 && trackers.All(x => x.Uses1Nom))
                {
                    // Fixed value for single trackers that use Uses1Nom.
                    calErr = 0.01;
                }
                else
                {
                    calErr = trackerGroup.TransformationError;
                }
            }
            #endregion Calibration Error

            #region Definition Error
            // Definition error prefers the reference tracker error set by Tracker alignment.
            double definitionErr;
            // The other alignment options set RefTrackerError to 0, so they use the group's
            // TransformationError.
            if (tgDefinitionVM.RefTrackerError != 0)
            {
                definitionErr = tgDefinitionVM.RefTrackerError;
            }
            else
            {
                definitionErr = trackerGroup.TransformationError;
            }
            #endregion Definition Error

            // All three values are kept together in the stored results.
            TrackerGroupVerifyResults verifyResults = new TrackerGroupVerifyResults(avgLiveErr, calErr, definitionErr);

            // Stored on the definition and repeated on the view model's properties for display.
            tgDefinitionVM.TrackerGroupDefinition.TrackerGroupVerifyResults = verifyResults;
            tgDefinitionVM.ImageError = avgLiveErr;
            tgDefinitionVM.CalibrationError = calErr;
            tgDefinitionVM.DefinitionError = definitionErr;
            // Saves the session so the results are written.
            App.ActiveSession.Save();
        }

        /// <summary>
        /// The command callback and ReloadData both only refresh the selected type shown in the
        /// view.
        /// </summary>
        private void ColumnViewSelected()
        {
            OnPropertyChanged(nameof(SelectedColTGType));
        }
        #region RelayCommand Callbacks

        /// <summary>
        /// Asks the current VerifyTrackerGroupCommand instance to re-query its can-execute state.
        /// </summary>
        private void RefreshVerifyTrackerGroupCommand()
        {
            VerifyTrackerGroupCommand.RaiseCanExecuteChanged();
        }

        #endregion RelayCommand Callbacks
        #endregion Private Methods


    }
}
