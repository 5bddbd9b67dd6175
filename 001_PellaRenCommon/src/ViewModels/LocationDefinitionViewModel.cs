/*
 * Wraps a LocationDefinition model for WPF binding and runs the workflow that measures and
 * verifies a location's reference through the location's camera pair. Property setters write
 * straight through to the model and raise change notifications. Several setters and the public
 * mutators also persist with App.ActiveSession.Save, and tracker-group and camera-pair changes
 * call CompileActiveData before saving. MeasureReference and VerifyReference share one pattern:
 * validate with InvalidSelection, stop the verify capture, and swap the session's
 * ActiveAcquisition for a temporary one built from this location's pair and groups. They then
 * sample on a background task, put the saved acquisition back and restart capture. ClearReference
 * and ClearReferenceResults reset the transform, error, results and orientation offsets together,
 * so these never disagree after a clear.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Xpf.Core;
using EZMetrology.MVVM;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using GalaSoft.MvvmLight.CommandWpf;
using MathNet.Numerics;
using SMR.CV;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Most state lives in LocationDefinition; only the reference results view model, the selected
    /// group, its definition view model, the group list and the progress text are held in fields
    /// here.
    /// </summary>
    public class LocationDefinitionViewModel : BindableBase
    {
        #region Properties

        /// <summary>
        /// The wrapped model; the constructor rejects null, and most properties below read and
        /// write through to it.
        /// </summary>
        public LocationDefinition LocationDefinition { get; set; }

        public LocationEnum Name
        {
            get { return LocationDefinition.LocationName; }
            set
            {
                // The equality check keeps repeated assignments from raising PropertyChanged;
                // unlike ReferenceType, a change to Name is not saved here.
                if (value != LocationDefinition.LocationName)
                {
                    LocationDefinition.LocationName = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public string NameStr => LocationDefinition.GetLocationNameStr();

        private ReferenceResultsViewModel _referenceResults;
        public ReferenceResultsViewModel ReferenceResults
        {
            get { return _referenceResults; }
            set { SetValue(ref _referenceResults, value); }
        }

        private TGDefinitionViewModel _referenceTGDefinition;
        public TGDefinitionViewModel ReferenceTGDefinition
        {
            get { return _referenceTGDefinition; }
            set { SetValue(ref _referenceTGDefinition, value); }
        }

        public TrackerGroupReferenceType ReferenceType
        {
            get { return LocationDefinition.ReferenceType; }
            set
            {
                if (value != LocationDefinition.ReferenceType)
                {
                    LocationDefinition.ReferenceType = value;
                    OnPropertyChanged(nameof(ReferenceType));
                    // A real change to the reference type is persisted at once, so callers that
                    // assign this property need no separate Save.
                    App.ActiveSession.Save();
                }
            }
        }

        private TrackerGroupViewModel _referenceTrackerGroup;
        public TrackerGroupViewModel ReferenceTrackerGroup
        {
            get { return _referenceTrackerGroup; }
            set
            {
                if (value != _referenceTrackerGroup)
                {
                    // Only Dynamic and Differential references ask for confirmation, and only when
                    // a definition is loaded and the stored results have a non-zero DefError. A
                    // Static reference, or one never measured, switches without prompting.
                    if (ReferenceType == TrackerGroupReferenceType.Dynamic || ReferenceType == TrackerGroupReferenceType.Differential)
                    {
                        // With SupressTGChangeDialog set, the group changes without the dialog and
                        // ClearReference is not called, so any existing reference results stay in
                        // place.
                        if (!SupressTGChangeDialog && ReferenceTGDefinition != null && LocationDefinition.ReferenceResults != null && LocationDefinition.ReferenceResults.DefError != 0.0)
                        {
                            try
                            {
                                WindowsBlurringEffects.Blurr();
                                MessageBoxResult result = DXMessageBox.Show("Selecting a different tracker group will clear the current reference. Continue?",
                                    "Clearing Reference", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                                if (result == MessageBoxResult.Yes)
                                {
                                    ClearReference();
                                }
                                else
                                {
                                    // Declining leaves _referenceTrackerGroup unchanged; raising
                                    // PropertyChanged anyway makes a bound selector re-read the
                                    // old value and drop the user's pick.
                                    OnPropertyChanged(nameof(ReferenceTrackerGroup));
                                    return;
                                }
                            }
                            finally
                            {
                                // The finally block removes the blur even if the message box or
                                // ClearReference throws.
                                WindowsBlurringEffects.UnBlurr();
                            }
                        }
                    }

                    // ClearReference has just set the stored ID to Guid.Empty; the next line
                    // stores the new group's ID, or Guid.Empty when value or its TrackerGroup is
                    // null.
                    _referenceTrackerGroup = value;
                    LocationDefinition.ReferenceTrackerGroupID = value?.TrackerGroup?.Id ?? Guid.Empty;
                    // ReferenceTGDefinition is reloaded before notifying, so bindings never see
                    // the new group paired with the old group's definition.
                    ChangeReferenceTGDefinition(value);
                    OnPropertyChanged(nameof(ReferenceTrackerGroup));
                    App.ActiveSession.Save();
                }
            }
        }

        /// <summary>
        /// Built once in the constructor from App.TrackerGroups filtered by the model's
        /// TrackerGroupIds; AddTrackerGroupId and RemoveTrackerGroupId change only the model's ID
        /// list, not this collection.
        /// </summary>
        private ObservableCollection<TrackerGroupViewModel> _trackerGroups;
        public ObservableCollection<TrackerGroupViewModel> TrackerGroups
        {
            get { return _trackerGroups; }
            set { SetValue(ref _trackerGroups, value); }
        }

        private ObservableCollection<TrackerCoordinateViewModel> _referenceCoords;

        public bool ReferencesOrientation
        {
            get { return LocationDefinition.ReferencesOrientation; }
            set
            {
                if (LocationDefinition.ReferencesOrientation != value)
                {
                    LocationDefinition.ReferencesOrientation = value;
                    OnPropertyChanged(nameof(ReferencesOrientation));
                }
            }
        }

        /// <summary>
        /// MeasureReference sets this for its whole run and resets it on each return path that
        /// follows, including the uncalibrated-pair exit.
        /// </summary>
        public bool ReferenceInProgress
        {
            get { return LocationDefinition.ReferenceInProgress; }
            set
            {
                if (LocationDefinition.ReferenceInProgress != value)
                {
                    LocationDefinition.ReferenceInProgress = value;
                    OnPropertyChanged(nameof(ReferenceInProgress));
                }
            }
        }

        /// <summary>
        /// VerifyReference sets this only after its validation and calibration checks pass, so
        /// those early exits never leave it true.
        /// </summary>
        public bool VerifyInProgress
        {
            get { return LocationDefinition.VerifyInProgress; }
            set
            {
                if (LocationDefinition.VerifyInProgress != value)
                {
                    LocationDefinition.VerifyInProgress = value;
                    OnPropertyChanged(nameof(VerifyInProgress));
                }
            }
        }

        /// <summary>
        /// Status text shown during measure or verify; both set it back to null when they finish.
        /// </summary>
        private string _referenceProgressText;
        public string ReferenceProgressText
        {
            get { return _referenceProgressText; }
            set { SetValue(ref _referenceProgressText, value); }
        }

        /// <summary>
        /// When true, the ReferenceTrackerGroup setter switches groups without the confirmation
        /// dialog.
        /// </summary>
        public bool SupressTGChangeDialog { get; set; }
        #endregion

        #region Commands

        /// <summary>
        /// A new RelayCommand is built on every read; it has no CanExecute delegate, so it is
        /// always enabled.
        /// </summary>
        public RelayCommand<TrackerGroupReferenceType> TGRefOptionChangedCommand
        {
            get { return new RelayCommand<TrackerGroupReferenceType>(TGRefOptionChanged); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Builds the view-model side from the model: a results view model only when the model has
        /// results, and the group list from App.TrackerGroups filtered by TrackerGroupIds in App
        /// order rather than ID order. The selected group is then restored from
        /// ReferenceTrackerGroupID.
        /// </summary>
        public LocationDefinitionViewModel(LocationDefinition locationDefinition)
        {
            LocationDefinition = locationDefinition ?? throw new ArgumentNullException(nameof(locationDefinition));
            if (locationDefinition.ReferenceResults != null)
            {
                // Assigned to the field rather than the property, so no PropertyChanged is raised
                // during construction.
                _referenceResults = new ReferenceResultsViewModel(locationDefinition.ReferenceResults);
            }
            TrackerGroups = new ObservableCollection<TrackerGroupViewModel>(
                App.TrackerGroups.Where(trackerGroup => LocationDefinition.TrackerGroupIds.Contains(trackerGroup.Id))
                    .Select(trackerGroup => new TrackerGroupViewModel(trackerGroup)));

            // A stored ID that matches no listed group leaves _referenceTrackerGroup null but
            // keeps the ID in the model.
            if (locationDefinition.ReferenceTrackerGroupID != Guid.Empty)
            {
                _referenceTrackerGroup =
                    TrackerGroups.FirstOrDefault(tg => tg.TrackerGroup.Id == locationDefinition.ReferenceTrackerGroupID);

                // Without an active session the definition lookup is skipped and
                // ReferenceTGDefinition stays null, which InvalidSelection later reports.
                if (App.ActiveSession != null && _referenceTrackerGroup != null)
                {
                    // get trackergroup definition
                    TrackerGroupDefinition tgDefinition =
                        App.ActiveSession.TGDefinitions.FirstOrDefault(d =>
                            d.TrackerGroupId == _referenceTrackerGroup.TrackerGroup.Id);
                    if (tgDefinition != null)
                    {
                        // Going through the property here raises a notification, unlike the field
                        // assignments above.
                        ReferenceTGDefinition = new TGDefinitionViewModel(tgDefinition);
                    }
                    else
                    {
                        // This can happen if you delete the TG definition after measuring the reference
                        locationDefinition.RemoveReference();
                    }
                }
            }
            // The event-listener methods have empty bodies, so this call currently does nothing.
            SubscribeAllEventListeners();
        }
        #endregion

        /// <summary>
        /// Adds without checking for duplicates; an ID already present is stored again, while
        /// RemoveTrackerGroupId removes every copy. CompileActiveData runs before Save in each of
        /// these mutators.
        /// </summary>
        public void AddTrackerGroupId(Guid tgId)
        {
            LocationDefinition.TrackerGroupIds.Add(tgId);
            App.ActiveSession.CompileActiveData();
            App.ActiveSession.Save();
        }

        public void RemoveTrackerGroupId(Guid id)
        {
            // RemoveAll drops every matching entry, so an ID added twice is removed in one call;
            // an absent ID is a no-op apart from the compile and save.
            LocationDefinition.TrackerGroupIds.RemoveAll(tgi => tgi == id);
            App.ActiveSession.CompileActiveData();
            App.ActiveSession.Save();
        }

        public void AddCameraPair(Guid id)
        {
            LocationDefinition.SetCameraPairId(id);
            App.ActiveSession.CompileActiveData();
            App.ActiveSession.Save();
        }

        /// <summary>
        /// Dropping the camera pair also clears the reference, because MeasureReference and
        /// VerifyReference sample through the location's camera pair.
        /// </summary>
        public void RemoveCameraPair()
        {
            LocationDefinition.RemoveCameraPair();
            ClearReference();
            App.ActiveSession.CompileActiveData();
            App.ActiveSession.Save();
        }

        /// <summary>
        /// Null is accepted: both the view model and the model's ReferenceResults become null
        /// before saving.
        /// </summary>
        public void SetReferenceResult(ReferenceResultsViewModel referenceResultsViewModel)
        {
            ReferenceResults = referenceResultsViewModel;
            LocationDefinition.ReferenceResults = referenceResultsViewModel?.ReferenceVerifyResult;
            App.ActiveSession.Save();
        }

        /// <summary>
        /// Copies the model's ReferenceError into DefError before storing, so a verify result
        /// carries the error of the last measured reference. The argument must not be null, unlike
        /// in SetReferenceResult.
        /// </summary>
        public void AddVerifyResult(ReferenceResultsViewModel referenceResultsViewModel)
        {
            var defError = LocationDefinition.ReferenceError;
            referenceResultsViewModel.DefError = defError;
            ReferenceResults = referenceResultsViewModel;
            LocationDefinition.ReferenceResults = referenceResultsViewModel.ReferenceVerifyResult;
            App.ActiveSession.Save();
        }

        /// <summary>
        /// Unlike ClearReferenceResults, this also forces the type to Static and notifies
        /// ReferenceType. Nothing here saves; RemoveCameraPair and the ReferenceTrackerGroup setter
        /// save afterwards. The model's group ID is cleared, but _referenceTrackerGroup is left as
        /// it is.
        /// </summary>
        public void ClearReference()
        {
            ClearReferenceResults();
            LocationDefinition.ReferenceType = TrackerGroupReferenceType.Static;
            OnPropertyChanged(nameof(ReferenceType));
            LocationDefinition.ReferenceTrackerGroupID = Guid.Empty;
        }

        /// <summary>
        /// Resets to an unmeasured state: identity transform, zero error and an all-zero result. A
        /// fresh results view model wraps that result so bindings update, and ResetOrientationRef
        /// then clears the orientation flag and every group's offset.
        /// </summary>
        public void ClearReferenceResults()
        {
            LocationDefinition.ReferenceTransform = Matrix4x4.Identity;
            LocationDefinition.ReferenceError = 0;
            LocationDefinition.ReferenceResults = new ReferenceVerifyResults(0, 0, 0, 0, 0,
                0, 0, true);
            LocationDefinition.ReferenceTrackerGroupID = Guid.Empty;
            ReferenceResults = new ReferenceResultsViewModel(LocationDefinition.ReferenceResults);
            ResetOrientationRef();
        }

        /// <summary>
        /// Keeps the measured reference but drops verify data. It writes the model flag directly,
        /// so unlike ResetOrientationRef no ReferencesOrientation notification is raised;
        /// ReferenceResults must be non-null here.
        /// </summary>
        public void ClearVerifyResultsAndUnifyOrientationOffset()
        {
            LocationDefinition.ReferencesOrientation = false;
            LocationDefinition.ReferenceResults.ClearVerify();
            foreach (TrackerGroupViewModel tgVM in TrackerGroups)
            {
                tgVM.OrientationOffset = Matrix4x4.Identity;
            }
            OnPropertyChanged(nameof(ReferenceResults));
            App.ActiveSession.Save();
        }

        public void ResetTrackerRef()
        {
            // Only the model ID is cleared; the selected view model and its definition are left
            // unchanged.
            LocationDefinition.ReferenceTrackerGroupID = Guid.Empty;
        }

        public void ResetOrientationRef()
        {
            // Assigning through the property raises a notification when the flag was true.
            ReferencesOrientation = false;
            foreach (TrackerGroupViewModel trackerGroup in TrackerGroups)
            {
                trackerGroup.OrientationOffset = Matrix4x4.Identity;
            }
        }

        #region EventListeners

        public void UnsubscribeAllEventListeners()
        {
        }

        private void ChangeReferenceCoordinates(TrackerGroupViewModel tgVM)
        {
        }

        /// <summary>
        /// Unsubscribes the old definition view model before replacing it. A null group, or one
        /// with no definition in the session, leaves ReferenceTGDefinition null, which makes
        /// InvalidSelection refuse to measure or verify.
        /// </summary>
        private void ChangeReferenceTGDefinition(TrackerGroupViewModel tgVM)
        {
            ReferenceTGDefinition?.UnsubscribeAllEventListeners();
            TrackerGroupDefinition tgDefinition = null;
            if (tgVM != null)
            {
                tgDefinition = App.ActiveSession.TGDefinitions.FirstOrDefault(d => d.TrackerGroupId == tgVM.TrackerGroup.Id);
            }

            if (tgDefinition != null)
            {
                ReferenceTGDefinition = new TGDefinitionViewModel(tgDefinition);
            }
            else
            {
                ReferenceTGDefinition = null;
            }
        }

        private void SubscribeAllEventListeners()
        {
        }

        #endregion

        #region Commands

        /// <summary>
        /// Handles a reference-type pick from the UI. A verified reference asks before clearing;
        /// unverified or missing results are cleared without a prompt. In both accepted paths
        /// ClearReference forces Static first, and then the setter applies the pick and saves if it
        /// differs from Static.
        /// </summary>
        private void TGRefOptionChanged(TrackerGroupReferenceType referenceType)
        {
            if (ReferenceType == referenceType) return;
            if (LocationDefinition.ReferenceResults != null && LocationDefinition.ReferenceResults.IsVerified)
            {
                try
                {
                    WindowsBlurringEffects.Blurr();
                    MessageBoxResult result = DXMessageBox.Show(
                        "Selecting a different reference type will clear the current reference. Continue?", "Clearing Reference",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        ClearReference();
                        ReferenceType = referenceType;
                        return;
                    }
                }
                finally
                {
                    WindowsBlurringEffects.UnBlurr();
                }
            }
            else
            {
                ClearReference();
                ReferenceType = referenceType;
                return;
            }

            // Reached only when the user answered No; the notification makes the bound option snap
            // back to the unchanged ReferenceType.
            OnPropertyChanged(nameof(ReferenceType));
        }

        public async Task MeasureReference()
        {
            // Held locally so the restore steps after the await act on the same session whose
            // acquisition was swapped.
            Session activeSession = App.ActiveSession;
            if (InvalidSelection(App.ActiveSession)) return;
            ReferenceInProgress = true;
            ReferenceProgressText = "Establishing the reference system...";
 
            // Stop Verification capturing
            MainViewModel.Current.VerifyViewModel.StopCapturing();
            MainViewModel.Current.CameraRefContainerViewModel.PreviewTab.ContentVM.TurnOffFreezeRoi();

            // store existing acquisition
            Acquisition existingAcq = activeSession.ActiveAcquisition;

            //create temporary acquisition
            CameraPair cameraPairWithTG =
                App.CameraPairs.FirstOrDefault(cp => cp.Id == LocationDefinition.CameraPairId);
            // The pair cannot be null here, because InvalidSelection looked it up by the same ID
            // and returned early otherwise. Capture was already stopped above, so this exit
            // restarts it and undoes the progress state.
            if (cameraPairWithTG.IsCalibrated == false)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Camera Pair Not Calibrated", $"Cannot Measure Reference with an UNCALIBRATED Camera Pair. Camera Pair ID: {LocationDefinition.CameraPairId}");
                WindowsBlurringEffects.UnBlurr();
                MainViewModel.Current.VerifyViewModel.StartCapturing();
                ReferenceInProgress = false;
                ReferenceProgressText = null;
                return;
            }
            // A deferred query, enumerated in the GroupJoin below, so only ensembles already
            // linked to this camera pair are reused.
            var existingCameraPairEnsembles = existingAcq.EnsembleCollection.Where(es => es.LinkedCameraId == cameraPairWithTG.Id);
            ICameraSettings camA = App.HardwareInterface.Cameras.FirstOrDefault(c => c.SerialNumber == cameraPairWithTG.CameraASerialNumber);
            ICameraSettings camB = App.HardwareInterface.Cameras.FirstOrDefault(c => c.SerialNumber == cameraPairWithTG.CameraBSerialNumber);
            Acquisition temporaryAcq = new Acquisition(activeSession.Id);
            temporaryAcq.CameraPairCollection.Add(cameraPairWithTG);
            temporaryAcq.TrackerGroupCollection.Add(ReferenceTrackerGroup.TrackerGroup);
            temporaryAcq.TrackerCollection = TrackerGroup.GetTrackersFor(ReferenceTrackerGroup.TrackerGroup);
            // Gives one ensemble per tracker: each tracker keeps its first existing ensemble on
            // this pair, or gets a new one on the pair's two cameras. Example: trackers T1 and T2
            // with only T1 already measured give [existing T1, new T2].
            temporaryAcq.EnsembleCollection.AddRange(temporaryAcq.TrackerCollection.GroupJoin(
                existingCameraPairEnsembles, tracker => tracker.Id, ensemble => ensemble.LinkedTrackerId,
                (tracker, ensembles) => ensembles.FirstOrDefault() ?? new Ensemble(tracker, cameraPairWithTG, camA, camB)));
            // From here the session samples only this temporary acquisition until the saved one is
            // put back after the await.
            activeSession.ActiveAcquisition = temporaryAcq;
            // Results are cleared before sampling, so a failed measurement leaves the location
            // with no reference rather than the previous one.
            ClearReferenceResults();

            // The definition's ReferenceOffset is copied here before it may be zeroed for the
            // Coordinates convention. The copy is written back once the measurement task has
            // finished.
            var actualoffset = new Models.Point3D();
            actualoffset.X = ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.X;
            actualoffset.Y = ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.Y;
            actualoffset.Z = ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.Z;
            // Under the Coordinates convention the offset is zeroed, so UpdateFinalReference
            // builds the final reference without it.
            if (MainViewModel.Current.App.ReferenceAlignmentConvention ==
                Enums.ReferenceAlignmentRadioButton.Coordinates)
            {
                ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.X = 0;
                ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.Y = 0;
                ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.Z = 0;
            }

            ReferenceTGDefinition.TrackerGroupDefinition.UpdateFinalReference(MainViewModel.Current.App
                .ReferenceAlignmentConvention);

            // delete location ref images directory if exists
            string locDefRefImgDir = System.IO.Path.Combine(App.SESSIONS_PATH, activeSession.Name,
                App.REFERENCE_IMGS_FOLDER_NAME, LocationDefinition.GetLocationNameStr());
            // A recursive delete, so images from an earlier reference run at this location do not
            // mix with this run's images.
            if (System.IO.Directory.Exists(locDefRefImgDir))
            {
                System.IO.Directory.Delete(locDefRefImgDir, true);
            }

            Sampler sampler = new Sampler(activeSession.ActiveAcquisition, locDefRefImgDir, App.Current.SaveImagesAuto);
            TakeMeasurementResult measurementResult = new TakeMeasurementResult();

            // Capture restarts on the temporary acquisition before the sampler runs on a worker
            // thread.
            MainViewModel.Current.VerifyViewModel.StartCapturing();
            await Task.Run(() =>
                {
                    // Samples only the reference group with a five-second timeout, against one
                    // second per group in VerifyReference.
                    measurementResult = sampler.TakeMeasurement(new TimeSpan(0, 0, 5), ReferenceTrackerGroup.TrackerGroup, ReferenceTGDefinition.TrackerGroupDefinition, 50);
                    if (measurementResult.TimedOut || !measurementResult.Passed)
                    {
                        // Capture control and the acquisition swap are marshalled to the UI thread
                        // through the dispatcher. Assigning null first means the property always
                        // passes through a change before existingAcq is put back.
                        Application.Current.Dispatcher.Invoke(delegate
                        {
                            MainViewModel.Current.VerifyViewModel.StopCapturing();
                            activeSession.ActiveAcquisition = null;
                            activeSession.ActiveAcquisition = existingAcq;
                            MainViewModel.Current.VerifyViewModel.StartCapturing();
                        });
                        WindowsBlurringEffects.Blurr();
                        MainViewModel.ShowMessage("Measure Reference",
                            "Measure reference failed. Not enough good samples could be taken.");
                        WindowsBlurringEffects.UnBlurr();
                    }
                    else
                    {

                        // On success, the averaged transform becomes the location's reference and
                        // its average error the reference error.
                        LocationDefinition.ReferenceTransform = measurementResult.AverageTransform;
                        LocationDefinition.ReferenceError = measurementResult.AverageError;

                        // Old pixel coordinates are dropped first, so they stay null if the fit
                        // below is skipped.
                        LocationDefinition.StaticRefPxCoordA = null;
                        LocationDefinition.StaticRefPxCoordB = null;
                        LocationDefinition.ReferenceTrackerGroupID = ReferenceTrackerGroup.TrackerGroup.Id;
                        List<SMR.CV.Point2D> averagePixelMeasurementA;
                        List<SMR.CV.Point2D> averagePixelMeasurementB;
                        // For StructuredStarburst groups only the second target location of each
                        // cluster is used, and clusters with fewer than two are skipped. Other
                        // group types contribute every target location.
                        if (ReferenceTrackerGroup.TrackerGroup.Type == TrackerGroupType.StructuredStarburst)
                        {
                            averagePixelMeasurementA = activeSession.ActiveAcquisition.EnsembleCollection
                                .Where(ens => ens.ClusterA.TargetLocations.Count > 1)
                                .Select(ens => ens.ClusterA.TargetLocations[1]).ToList();
                            averagePixelMeasurementB = activeSession.ActiveAcquisition.EnsembleCollection
                                .Where(ens => ens.ClusterB.TargetLocations.Count > 1)
                                .Select(ens => ens.ClusterB.TargetLocations[1]).ToList();
                        }
                        else
                        {
                            averagePixelMeasurementA = activeSession.ActiveAcquisition.EnsembleCollection
                                .SelectMany(ens => ens.ClusterA.TargetLocations)
                                .ToList();
                            averagePixelMeasurementB = activeSession.ActiveAcquisition.EnsembleCollection
                                .SelectMany(ens => ens.ClusterB.TargetLocations)
                                .ToList();
                        }

                        // Reconstructed points of all ensembles, flattened in the same ensemble
                        // order as the pixel lists, so entries with the same index are paired in
                        // the fits.
                        List<SMR.CV.Point3D> reconMeasurement =
                            activeSession.ActiveAcquisition.EnsembleCollection.SelectMany(ens => ens.Recon.AsEnumerable())
                                .ToList();

                        var reconArrayX = reconMeasurement.Select(pt => pt.X).ToArray();
                        var reconArrayY = reconMeasurement.Select(pt => pt.Y).ToArray();
                        var pixelArrayXA = averagePixelMeasurementA.Select(pt => pt.X).ToArray();
                        var pixelArrayYA = averagePixelMeasurementA.Select(pt => pt.Y).ToArray();
                        var pixelArrayXB = averagePixelMeasurementB.Select(pt => pt.X).ToArray();
                        var pixelArrayYB = averagePixelMeasurementB.Select(pt => pt.Y).ToArray();
                        // Each fit needs one pixel value per reconstructed point. When the counts
                        // differ the task returns here, leaving StaticRefPxCoordA/B null and the
                        // result unset. Example: 4 reconstructed points but 3 camera-A pixels
                        // skips every fit.
                        if (reconArrayX.Length != pixelArrayXA.Length || reconArrayX.Length != pixelArrayXB.Length) return;

                        // Math.NET's Fit.Line returns (intercept, slope) for a least-squares line.
                        // Each of the four lines maps a reconstructed X or Y coordinate to a pixel
                        // X or Y in camera A or B, and all are stored on the camera pair.
                        cameraPairWithTG.ToPxCorrBestFitLineXA = Fit.Line(reconArrayX, pixelArrayXA).ToTuple();
                        cameraPairWithTG.ToPxCorrBestFitLineYA = Fit.Line(reconArrayY, pixelArrayYA).ToTuple();
                        cameraPairWithTG.ToPxCorrBestFitLineXB = Fit.Line(reconArrayX, pixelArrayXB).ToTuple();
                        cameraPairWithTG.ToPxCorrBestFitLineYB = Fit.Line(reconArrayY, pixelArrayYB).ToTuple();


                        // Item2 is the slope and Item1 the intercept, so pixel = slope *
                        // coordinate + intercept, evaluated at the reference translation. Example:
                        // slope 2, intercept 100 and translation X 10 give pixel 120.
                        var pixelX = cameraPairWithTG.ToPxCorrBestFitLineXA.Item2 *
                                     LocationDefinition.ReferenceTransform.Translation.X +
                                     cameraPairWithTG.ToPxCorrBestFitLineXA.Item1;
                        var pixelY = cameraPairWithTG.ToPxCorrBestFitLineYA.Item2 *
                                     LocationDefinition.ReferenceTransform.Translation.Y +
                                     cameraPairWithTG.ToPxCorrBestFitLineYA.Item1;
                        var pixelXB = cameraPairWithTG.ToPxCorrBestFitLineXB.Item2 *
                                      LocationDefinition.ReferenceTransform.Translation.X +
                                      cameraPairWithTG.ToPxCorrBestFitLineXB.Item1;
                        var pixelYB = cameraPairWithTG.ToPxCorrBestFitLineYB.Item2 *
                                      LocationDefinition.ReferenceTransform.Translation.Y +
                                      cameraPairWithTG.ToPxCorrBestFitLineYB.Item1;

                        // The fitted pixels are treated as ROI-relative, and adding each camera's
                        // ROI origin gives full-sensor coordinates. Example: ROI X 400 turns 120
                        // into 520.
                        pixelX = camA.Roi.X + pixelX;
                        pixelY = camA.Roi.Y + pixelY;
                        pixelXB = camB.Roi.X + pixelXB;
                        pixelYB = camB.Roi.Y + pixelYB;
                        LocationDefinition.StaticRefPxCoordA = new Tuple<double, double>(pixelX, pixelY);
                        LocationDefinition.StaticRefPxCoordB = new Tuple<double, double>(pixelXB, pixelYB);

                        // A freshly measured result carries only the reference error; position and
                        // angles stay zero until a verify result replaces it.
                        ReferenceVerifyResults refVerifyResult = new ReferenceVerifyResults(0, 0, 0, 0, 0, 0, LocationDefinition.ReferenceError, true);
                        SetReferenceResult(new ReferenceResultsViewModel(refVerifyResult));

                        // The offset that was saved before the possible zeroing is put back
                        // in this success branch.
                        ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.X = actualoffset.X;
                        ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.Y = actualoffset.Y;
                        ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.Z = actualoffset.Z;
                    }
                }
            );
            // Restores the saved offset after every outcome of the task, including the failure
            // path and the early return, which the success branch's own restore does not reach.
            ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.X = actualoffset.X;
            ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.Y = actualoffset.Y;
            ReferenceTGDefinition.TrackerGroupDefinition.ReferenceOffset.Z = actualoffset.Z;
            // Restore Verification Tab
            MainViewModel.Current.VerifyViewModel.StopCapturing();
            // On failure the dispatcher block has already restored existingAcq; this repeats the
            // swap so both outcomes end on the original acquisition with capture running.
            activeSession.ActiveAcquisition = null;
            activeSession.ActiveAcquisition = existingAcq;
            MainViewModel.Current.VerifyViewModel.StartCapturing();
            ReferenceInProgress = false;
            ReferenceProgressText = null;
        }

        /// <summary>
        /// Samples every tracker group of the location against the stored reference, one second
        /// each. Unlike MeasureReference, it keeps the existing results until a full run succeeds
        /// and leaves ReferenceOffset untouched.
        /// </summary>
        public async Task VerifyReference()
        {
            if (InvalidSelection(App.ActiveSession)) return;

            CameraPair cameraPair =
                App.CameraPairs.FirstOrDefault(cp => cp.Id == LocationDefinition.CameraPairId);

            // Checked before VerifyInProgress is set and capture is stopped, so this early return
            // has nothing to undo.
            if (cameraPair.IsCalibrated == false)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Camera Pair Not Calibrated",
                    "Cannot Verify Reference with an uncalibrated Camera Pair." +
                    $"Camera Pair ID: {LocationDefinition.CameraPairId}");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            VerifyInProgress = true;
            ReferenceProgressText = "Verifying reference...";

            // Stop Verification capturing
            MainViewModel.Current.VerifyViewModel.StopCapturing();
            MainViewModel.Current.CameraRefContainerViewModel.PreviewTab.ContentVM.TurnOffFreezeRoi();

            // store existing acquisition
            Acquisition existingAcq = App.ActiveSession.ActiveAcquisition;

            //create temporary acquisition
            Acquisition temporaryAcq = new Acquisition(App.ActiveSession.Id);
            temporaryAcq.CameraPairCollection.Add(cameraPair);
            var existingCameraPairEnsembles = existingAcq.EnsembleCollection.Where(es => es.LinkedCameraId == cameraPair.Id);
            ICameraSettings camA = App.HardwareInterface.Cameras.FirstOrDefault(c => c.SerialNumber == cameraPair.CameraASerialNumber);
            ICameraSettings camB = App.HardwareInterface.Cameras.FirstOrDefault(c => c.SerialNumber == cameraPair.CameraBSerialNumber);
            foreach (TrackerGroupViewModel trackerGroupVM in TrackerGroups)
            {
                trackerGroupVM.SetUnityOrientation();
                temporaryAcq.TrackerGroupCollection.Add(trackerGroupVM.TrackerGroup);
            }
            // Flattens every group's tracker IDs, resolves them against App.Trackers and applies
            // Distinct, so a tracker found twice gets one ensemble. IDs missing from App.Trackers
            // are dropped by the join.
            temporaryAcq.TrackerCollection.AddRange(temporaryAcq.TrackerGroupCollection // Get unique set of all trackers
                .SelectMany(trackerGroup => trackerGroup.ListOfTrackerID, (trackerGroup, trackerId) => new { trackerGroup, trackerId }) 
                .Join(App.Trackers, a => a.trackerId, tracker => tracker.Id, (a, tracker) => tracker).Distinct());
            // Same reuse rule as in MeasureReference: an existing ensemble on this pair per
            // tracker, otherwise a new one.
            temporaryAcq.EnsembleCollection.AddRange(temporaryAcq.TrackerCollection.GroupJoin(
                existingCameraPairEnsembles, tracker => tracker.Id, ensemble => ensemble.LinkedTrackerId,
                (tracker, ensembles) => ensembles.FirstOrDefault() ?? new Ensemble(tracker, cameraPair, camA, camB)));
            App.ActiveSession.ActiveAcquisition = temporaryAcq;


            // delete location ref images directory if exists
            string locDefRefImgDir = System.IO.Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name,
                App.VERIFY_REF_IMGS_FOLDER_NAME, LocationDefinition.GetLocationNameStr());
            if (System.IO.Directory.Exists(locDefRefImgDir))
            {
                System.IO.Directory.Delete(locDefRefImgDir, true);
            }

            Sampler sampler = new Sampler(App.ActiveSession.ActiveAcquisition, locDefRefImgDir, App.Current.SaveImagesAuto);
            TakeMeasurementResult measurementResult = new TakeMeasurementResult();

            // Start Verification capturing - wait for 50 frames before reading the samples
            MainViewModel.Current.VerifyViewModel.StartCapturing();
            await Task.Run(() =>
                {
                    var refError = -1.0;
                    List<TGVerifyPosition> verifyPositions = new List<TGVerifyPosition>();
                    ReferenceVerifyResults refVerifyResult = new ReferenceVerifyResults(0, 0, 0, 0,
                        0, 0, 0, true);
                    // Groups are sampled in TrackerGroups order. The first group that fails
                    // restores the acquisition, shows a message and ends the task, so no verify
                    // result is stored.
                    foreach (TrackerGroupViewModel tgVM in TrackerGroups)
                    {
                        measurementResult = sampler.TakeMeasurement(new TimeSpan(0, 0, 1),
                            tgVM.TrackerGroup,
                            App.ActiveSession.TGDefinitions.FirstOrDefault(x => x.TrackerGroupId == tgVM.TrackerGroup.Id), 50);

                        if (measurementResult.TimedOut || !measurementResult.Passed)
                        {
                            Application.Current.Dispatcher.Invoke(delegate
                            {
                                MainViewModel.Current.VerifyViewModel.StopCapturing();
                                App.ActiveSession.ActiveAcquisition = existingAcq;
                                MainViewModel.Current.VerifyViewModel.StartCapturing();
                            });

                            WindowsBlurringEffects.Blurr();
                            MainViewModel.ShowMessage("Verify Reference",
                                "Failed to verify reference. Not enough good samples were taken.");
                            WindowsBlurringEffects.UnBlurr();
                            return;
                        }

                        // With orientation referencing on, each group other than the reference
                        // group gets an orientation offset from its averaged transform. That
                        // offset applied to the transform is what gets recorded for the group.
                        if (ReferencesOrientation && tgVM.TrackerGroup.Id != ReferenceTrackerGroup.TrackerGroup.Id)
                        {
                            tgVM.CalculateAndSetOrientationOffSet(measurementResult.AverageTransform);
                            Matrix4x4 offsetTransform;
                            offsetTransform = tgVM.OrientationOffset.TransformNoInvert(measurementResult.AverageTransform);
                            verifyPositions.Add(new TGVerifyPosition(tgVM.TrackerGroup, offsetTransform));
                        }
                        else
                        {
                            // Rebuilt for every group that takes this branch, so with orientation
                            // referencing off the last group processed supplies the position,
                            // angles and error.
                            refVerifyResult = new ReferenceVerifyResults(
                                measurementResult.AveragePosition.X,
                                measurementResult.AveragePosition.Y,
                                measurementResult.AveragePosition.Z,
                                measurementResult.AverageOrientation.Rx,
                                measurementResult.AverageOrientation.Ry,
                                measurementResult.AverageOrientation.Rz,
                                measurementResult.AverageError,
                                true);

                            verifyPositions.Add(
                                new TGVerifyPosition(tgVM.TrackerGroup, measurementResult.AverageTransform));
                        }
                    }

                    measurementResult = sampler.TakeMeasurement(new TimeSpan(0, 0, 1),
                        ReferenceTrackerGroup.TrackerGroup,
                        ReferenceTGDefinition.TrackerGroupDefinition, 5);

                    // The positions of all groups are attached before AddVerifyResult copies in
                    // the reference's DefError, stores the result and saves.
                    refVerifyResult.VerifyPositions = verifyPositions;
                    AddVerifyResult(new ReferenceResultsViewModel(refVerifyResult));

                    // Restore Verification Tab
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        MainViewModel.Current.VerifyViewModel.StopCapturing();
                        App.ActiveSession.ActiveAcquisition = existingAcq;
                        MainViewModel.Current.VerifyViewModel.StartCapturing();
                    });
                }
            );
            // Runs after the task however it ended, including the early return on a failed group.
            VerifyInProgress = false;
            ReferenceProgressText = null;
        }

        public async Task ClearReferenceTask()
        {
            ClearReferenceResults();
        }

        /// <summary>
        /// Checks in order that a group is selected, that its definition is loaded and that the
        /// location's camera pair exists in App.CameraPairs. The first check that fails shows a
        /// message and returns true.
        /// </summary>
        private bool InvalidSelection(Session activeSession)
        {
            if (ReferenceTrackerGroup == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Measure Reference", "Select a tracker group for the selected location.");
                WindowsBlurringEffects.UnBlurr();
                return true;
            }

            if (ReferenceTGDefinition == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Measure Reference", "Could not locate tracker group data.");
                WindowsBlurringEffects.UnBlurr();
                return true;
            }

            CameraPair cameraPair =
                App.CameraPairs.FirstOrDefault(cp => cp.Id == LocationDefinition.CameraPairId);
            if (cameraPair == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("No Camera Pair",
                    $"Cannot find the camera pair associated with the location the Tracker Group is on. Camera Pair ID: {LocationDefinition.CameraPairId}");
                WindowsBlurringEffects.UnBlurr();
                return true;
            }

            return false;
        }
        #endregion
    }
}
