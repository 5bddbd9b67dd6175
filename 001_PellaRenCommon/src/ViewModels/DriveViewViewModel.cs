/*
 * Drives the recording and offline-import workflow for the active session's measurements and
 * exposes it to a WPF view. ReloadData rebuilds the measurement list, the selection and one column
 * per tracker group from App.ActiveSession, and MeasRelatedToSession, derived from the selection,
 * is the list the navigation commands step through. ToggleRecording starts a recording after
 * validating locations; on the next call it turns each tracker group result into ranges,
 * per-result data files and a saved measurement. ImportImages loads cluster settings from measured
 * XML files, then replays stored camera image pairs through ProcessFrames, while
 * ToggleImportCommand clears old XMLs when an import begins and saves the results when it ends.
 * Two dispatcher timers refresh the columns and the elapsed-time text, and
 * SubscribeAllEventListeners must be paired with UnsubscribeAllEventListeners.
 */
using DevExpress.Xpf.Core;
using EZMetrology.Extensions;
using EZMetrology.MVVM;
using PellaRen.Common.Extensions;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using PellaRen.Common.Models.Utilites;
using PellaRen.Common.Utilities;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using SMR.CV;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Viewmodel for the drive view.
    /// </summary>
    public class DriveViewViewModel : BindableBase
    {
        // Fields
        private ObservableCollection<DriveViewColumnViewModel> _driveViewColumns;
        private ObservableCollection<ProcMeasTemplateViewModel> _activeMeasurements;
        private ProcMeasTemplateViewModel _selectedMeasurement;
        private SessionSetupViewModel _sessionSetupViewModel;
        private RecordingStatusViewModel _recordingStatusViewModel;
        private bool _isTracking;
        private string _recordingTxt;
        private string _trackingTxt;
        /// <summary>
        /// Refreshes the drive view columns and HasData; its Tick handler is attached only while
        /// SubscribeAllEventListeners is in effect.
        /// </summary>
        private DispatcherTimer _uiTimer;
        /// <summary>
        /// Updates ElapsedTime every 100 ms while a recording runs; it is started and stopped by
        /// ToggleRecording.
        /// </summary>
        private DispatcherTimer _recordingTimer;
        private string _elapsedTime;
        /// <summary>
        /// Moment the current recording began; it is the base for ElapsedTime and is also copied
        /// into the measurement's RecordedAt.
        /// </summary>
        private DateTime _StartTime;
        /// <summary>
        /// Backing field for AutoIncrementToNextTest; setting the property also runs the
        /// auto-increment check.
        /// </summary>
        private bool _autoIncrementToNextTest;
        //Import Variables
        private Dictionary<Guid,Point2D> offsetdictA = new Dictionary<Guid, Point2D>();
        /// <summary>
        /// Per camera pair image offsets for cameras A and B, keyed by camera pair id. ImportImages
        /// clears both at the start of each import, InitializeImporting fills them, and each
        /// replayed image pair reads its entry from both.
        /// </summary>
        private Dictionary<Guid,Point2D> offsetdictB = new Dictionary<Guid, Point2D>();



        // Constants
        private static readonly int UI_UPDATE_INTERVAL_MS = 100;

        /// <summary>
        /// Gets/sets the column viewmodels for the drive view.
        /// </summary>
        public ObservableCollection<DriveViewColumnViewModel> DriveViewColumns
        {
            get => _driveViewColumns;
            set => SetValue(ref _driveViewColumns, value);
        }

        /// <summary>
        /// Gets/sets the active measurements
        /// </summary>
        public ObservableCollection<ProcMeasTemplateViewModel> ActiveMeasurements
        {
            get => _activeMeasurements;
            set
            {
                // SetValue returns false when the same collection instance is assigned again, so
                // handlers are attached only to a newly assigned collection and never twice to the
                // same one.
                if (!SetValue(ref _activeMeasurements, value))
                    return;

                // Handlers are attached to the new collection only; adding or removing an item
                // re-raises both derived flags so bindings follow the count.
                _activeMeasurements.CollectionChanged += (sender, e) => OnPropertyChanged(nameof(HasNoActiveMeasurement));
                _activeMeasurements.CollectionChanged += (object o, NotifyCollectionChangedEventArgs e) => OnPropertyChanged(nameof(HasMultipleActiveMeasurements));

                // Raised directly as well, because replacing the whole collection fires no
                // CollectionChanged on it.
                OnPropertyChanged(nameof(HasNoActiveMeasurement));
                OnPropertyChanged(nameof(HasMultipleActiveMeasurements));
            }
        }

        /// <summary>
        /// Gets if the active measurements is 0.
        /// </summary>
        public bool HasNoActiveMeasurement => ActiveMeasurements?.Count == 0;

        /// <summary>
        /// Counts MeasRelatedToSession, not ActiveMeasurements: null gives 0 and so false, and two
        /// or more entries give true. Changes to ActiveMeasurements raise this property, but the
        /// list itself sends no notification, so ReloadData raises it after rebuilding the list.
        /// </summary>
        public bool HasMultipleActiveMeasurements => (MeasRelatedToSession?.Count ?? 0) > 1;

        /// <summary>
        /// Gets/sets the selected test.
        /// </summary>
        public ProcMeasTemplateViewModel SelectedMeasurement
        {
            get => _selectedMeasurement;
            set
            {
                // MeasurementDuration depends on the selection, so it is re-raised only when the
                // selection really changes.
                if (SetValue(ref _selectedMeasurement, value))
                    OnPropertyChanged(nameof(MeasurementDuration));
            }
        }

        /// <summary>
        /// Gets/sets the SessionSetupViewModel
        /// </summary>
        public SessionSetupViewModel SessionSetupViewModel
        {
            get => _sessionSetupViewModel;
            set => SetValue(ref _sessionSetupViewModel, value);
        }

        /// <summary>
        /// Gets the recording status viewmodel.
        /// </summary>
        public RecordingStatusViewModel RecordingStatusViewModel
        {
            get => _recordingStatusViewModel;
            private set => SetValue(ref _recordingStatusViewModel, value);
        }

        /// <summary>
        /// Gets/sets the measurements related to the session.
        /// </summary>
        public List<ProcMeasTemplateViewModel> MeasRelatedToSession { get; set; }

        public bool IsTracking
        {
            get => _isTracking;
            set => SetValue(ref _isTracking, value);
        }

        public string RecordingTxt
        {
            get => _recordingTxt;
            set => SetValue(ref _recordingTxt, value);
        }

        public string TrackingTxt
        {
            get => _trackingTxt;
            set => SetValue(ref _trackingTxt, value);
        }

        public bool ImportBtnVisible
        {
            get
            {
                // Visibility of the import button follows the application's offline mode flag;
                // ReloadData raises this property after each reload.
                return App.Current.OfflineModeEnabled;
            }
        }

        /// <summary>
        /// True if the user has the corrent option selected
        /// as well as a measurement to clear.
        /// </summary>
        public bool HasData
        {
            get
            {
                // With no selection there is nothing to clear, so the answer is false before the
                // session is consulted.
                if (SelectedMeasurement == null)
                    return false;

                var selMeasCombName = SelectedMeasurement.ProcMeasTemplate.GetCombinedName(App.PROC_MEAS_NAME_SEPARATOR);
                // The selected template's combined name is matched case-insensitively against the
                // session's recorded measurements; only a match holding at least one result counts
                // as having data.
                var m = App.ActiveSession.ActiveMeasurements.FirstOrDefault(x => x.CombinedName.Equals(selMeasCombName, StringComparison.OrdinalIgnoreCase));
                if (m == null || m.ResultsList == null || m.ResultsList.Count == 0)
                    return false;
                else
                    return true;
            }
        }

        public string MeasurementDuration
        {
            get
            {
                // No selection, or no recorded measurement matching it, shows "00:00".
                if (SelectedMeasurement == null)
                    return "00:00";

                var selMeasCombName = SelectedMeasurement.ProcMeasTemplate.GetCombinedName(App.PROC_MEAS_NAME_SEPARATOR);
                var m = App.ActiveSession.ActiveMeasurements.FirstOrDefault(x => x.CombinedName.Equals(selMeasCombName, StringComparison.OrdinalIgnoreCase));
                if (m == null)
                    return "00:00";

                // RecordingTime is in seconds; 75.4 formats as "01:15". The mm field holds only
                // minutes within an hour, so 3725 seconds formats as "02:05".
                return TimeSpan.FromSeconds(m.RecordingTime).ToString(@"mm\:ss");
            }
        }

        public string ElapsedTime
        {
            get
            {
                return _elapsedTime;
            }
            set
            {
                // Compared before calling SetValue, so an unchanged text raises no notification on
                // each 100 ms tick.
                if (_elapsedTime != value)
                {
                    SetValue(ref _elapsedTime, value);
                }
            }
        }

        /// <summary>
        /// True to auto increment to next test when recording is done.
        /// Otherwise false.
        /// </summary>
        public bool AutoIncrementToNextTest
        {
            get => _autoIncrementToNextTest;
            set
            {
                // The check below runs on every assignment, including one that repeats the current
                // value.
                SetValue(ref _autoIncrementToNextTest, value);
                // Setting true while the selection already holds results creates or reuses an
                // incremented measurement and selects it; setting false does nothing more.
                CheckIfEmptyRecordingExists(value);
            }
        }

        /// <summary>
        /// Gets the Toggle recording command.
        /// </summary>
        public RelayCommand ToggleRecordingCommand
        {
            // Each access builds a new command; with no can-execute predicate it is always
            // executable, so the hardware trigger handler's check always passes.
            get => new RelayCommand(async () => await ToggleRecording());
        }

        /// <summary>
        /// Gets the clear data command.
        /// </summary>
        public RelayCommand ClearDataCommand
        {
            // Enabled only when the selection maps to a session measurement holding results; see
            // CanClearData.
            get => new RelayCommand(ClearData, CanClearData);
        }

        public RelayCommand NavToPreviousTestCommand
        {
            get => new RelayCommand(NavToPreviousTest, CanChangeSelectedMeasurement);
        }

        public RelayCommand NavToNextTestCommand
        {
            get => new RelayCommand(CallNavToNextTest, CanChangeSelectedMeasurement);
        }
        public RelayCommand ImportImagesCommand
        {
            get => new RelayCommand(async () => await ImportImages());
        }

        /// <summary>
        /// Gets the increment recording commands
        /// </summary>
        public RelayCommand IncrementRecordingCommand
        {
            get => new RelayCommand(IncrementRecording, CanIncrementRecording);
        }

        public RelayCommand ToggleImportCommand
        {
            // Toggles the application's importing state. Leaving import mode saves the replayed
            // results into the selected measurement; entering it empties the processed XML folder
            // for the selection first.
            get => new RelayCommand(async () => 
            { 
                // Without a selection the command does nothing in either direction.
                if (SelectedMeasurement != null)
                {
                    // True here means an import is ending, either from ProcessFrames after the
                    // last image pair or from a direct call.
                    if (MainViewModel.Current.AppManager.AppIsImporting)
                    {
                        MainViewModel.Current.AppManager.AppIsImporting = false;
                        // Tracker group ids are gathered from every location definition and made
                        // distinct, so a group shared by two locations is processed once.
                        var trackerGroupIds = App.ActiveSession.LocDefinitions.SelectMany(ld => ld.TrackerGroupIds).Distinct();
                        var trackerGroups = App.TrackerGroups.Where(tg => trackerGroupIds.Contains(tg.Id));
                        // Per-session folder under which the measurement and its data files are
                        // saved.
                        var contDir = Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name);
                        // The literal "_" is PROC_MEAS_NAME_SEPARATOR; a null result would fail
                        // on the first result that is saved.
                        var selectedMeasurement = App.ActiveSession.ActiveMeasurements.FirstOrDefault(m => m.CombinedName.Equals(SelectedMeasurement.ProcMeasTemplate.GetCombinedName("_"), StringComparison.OrdinalIgnoreCase));

                        foreach (var trackerGroup in trackerGroups)
                        {
                            // Tracker groups with no samples at all are skipped, as are results
                            // without samples; each range is computed only when all three of its
                            // axes have real values.
                            if (trackerGroup.Results == null || !trackerGroup.Results.Any(r => r.Results != null && r.Results.Any())) { continue; }
                            foreach (var trackerGroupResult in trackerGroup.Results)
                            {
                                if (trackerGroupResult.Results == null || trackerGroupResult.Results.Count() == 0) { continue; }
                                // Duration is last sample time minus first sample time, e.g. 42.5
                                // s − 10.0 s = 32.5 s. Each result overwrites RecordingTime, so
                                // the last result processed sets the stored value.
                                var totalSec = (trackerGroupResult.Results.LastOrDefault().Time - trackerGroupResult.Results.FirstOrDefault().Time).TotalSeconds;
                                selectedMeasurement.RecordingTime = totalSec;
                                // Each axis range is the maximum minus the minimum of its non-NaN
                                // values; X samples of 1.0, NaN and 4.5 give 3.5.
                                if (trackerGroupResult.Results.Any(x => !double.IsNaN(x.Position.Translation.X)) && trackerGroupResult.Results.Any(x => !double.IsNaN(x.Position.Translation.Y)) && trackerGroupResult.Results.Any(x => !double.IsNaN(x.Position.Translation.Z)))
                                    trackerGroupResult.PositionRange = new Models.Point3D(
                                        trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.X)).Max(s => s.Position.Translation.X) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.X)).Min(s => s.Position.Translation.X),
                                        trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.Y)).Max(s => s.Position.Translation.Y) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.Y)).Min(s => s.Position.Translation.Y),
                                        (double)(trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.Z)).Max(s => s.Position.Translation.Z) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.Z)).Min(s => s.Position.Translation.Z)));
                                // Unlike the stop-recording path, the angular range here is
                                // evaluated independently of the position range. Each yaw, pitch
                                // and roll span is multiplied by 57.32, and all three become NaN
                                // when any axis has no real value.
                                if (trackerGroupResult.Results.Any(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).X)) && trackerGroupResult.Results.Any(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Y)) && trackerGroupResult.Results.Any(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Z)))
                                    trackerGroupResult.AngularRange = new Orientation(
                                    (trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).X)).Max(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).X) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).X)).Min(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).X)) * 57.32,
                                    (trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Y)).Max(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Y) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Y)).Min(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Y)) * 57.32,
                                    (trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Z)).Max(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Z) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Z)).Min(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Z)) * 57.32);
                                else
                                    trackerGroupResult.AngularRange = new Orientation(new SMR.CV.Point3D(double.NaN, double.NaN, double.NaN));
                                // The result is attached to the measurement before its file is
                                // written, so it stays in ResultsList even when saving fails.
                                selectedMeasurement.ResultsList.Add(trackerGroupResult);

                                // The data file pairs the tracker group id with the result id and
                                // carries the raw samples; no location name is set on this path.
                                var dataModel = new DataModel(trackerGroup.Id, trackerGroupResult.Id);
                                dataModel.Samples = trackerGroupResult.Results;

                                // Each data file goes under a folder named after the measurement's
                                // combined name inside the session folder.
                                string dataPath = Path.Combine(contDir, selectedMeasurement.CombinedName);
                                if (!dataModel.Save(dataPath))
                                {
                                    WindowsBlurringEffects.Blurr();
                                    MainViewModel.ShowMessage("Saving data failed", "Could not save result data to file.");
                                    WindowsBlurringEffects.UnBlurr();
                                }
                                else
                                    selectedMeasurement.DataPresent = true;

                                // The foreach already holds its enumerator, so the remaining
                                // results are still visited; afterwards the group carries no
                                // results, and later save passes skip it.
                                trackerGroup.Results = null;
                            }
                        }

                        // The measurement itself is saved once, after all of its results have been
                        // added.
                        if (!selectedMeasurement.Save(contDir))
                        {
                            WindowsBlurringEffects.Blurr();
                            MainViewModel.ShowMessage("Saving Data Failed", "Could not save measurement data to file.");
                            WindowsBlurringEffects.UnBlurr();
                        }
                    }
                    else
                    {
                        WindowsBlurringEffects.UnBlurr();
                        // The folder is ProcessedXMLs / session / combined name / combined name
                        // again, built from the selection of the drive tab's content viewmodel;
                        // ProcessFrames builds the same path for its output.
                        var xmlpath = Path.Combine(new string[] { App.APP_FULL_PATH, "ProcessedXMLs", App.ActiveSession.Name, MainViewModel.Current.DriveViewContainerViewModel.DriveTab.ContentVM.SelectedMeasurement.ProcMeasTemplate.GetCombinedName("_"), MainViewModel.Current.DriveViewContainerViewModel.DriveTab.ContentVM.SelectedMeasurement.ProcMeasTemplate.GetCombinedName("_") });
                        //if xmls exist delete all files in xml folder before import
                        if (System.IO.Directory.Exists(xmlpath))
                        {
                            // Only files are removed; subfolders and the folder itself stay, so
                            // ProcessFrames numbers its output from zero again.
                            foreach(var f in System.IO.Directory.GetFiles(xmlpath))
                            {
                                System.IO.File.Delete(f);
                            }
                        }
                        // Set after the cleanup, so the replay only starts writing once the folder
                        // is empty.
                        MainViewModel.Current.AppManager.AppIsImporting = true;
                    }
                }
            });
        }

        /// <summary>
        /// Initializes the drive view viewmodel.
        /// </summary>
        public DriveViewViewModel(RecordingStatusViewModel recStatusVM = null)
        {
            // An injected status viewmodel lets callers share recording state; otherwise a private
            // one is created.
            this.RecordingStatusViewModel = recStatusVM ?? new RecordingStatusViewModel();
            // The selection is still null at this point, so the list starts empty and is filled on
            // the first ReloadData.
            MeasRelatedToSession = LoadMeasRealtedToSession();
            _trackingTxt = "Start Tracking";
            _recordingTxt = "Start Recording";

            // The UI timer is configured here but only started by SubscribeAllEventListeners.
            _uiTimer = new DispatcherTimer();
            _uiTimer.Interval = new TimeSpan(0, 0, 0, 0, UI_UPDATE_INTERVAL_MS);
            _recordingTimer = new DispatcherTimer();
            // Its Tick handler is attached once, here; ToggleRecording only starts and stops the
            // timer.
            _recordingTimer.Interval = TimeSpan.FromMilliseconds(100);
            _recordingTimer.Tick += RecordingTimer_Tick;
            // With no selection yet, this always prints "00:00".
            Console.WriteLine(MeasurementDuration);
        }

        /// <summary>
        /// Loads active measurements related to teh session.
        /// </summary>
        public List<ProcMeasTemplateViewModel> LoadMeasRealtedToSession()
        {
            // Builds the navigation list: each active measurement, followed by the recorded
            // session measurements derived from it.
            var list = new List<ProcMeasTemplateViewModel>();
            // With no selection the list is empty; ReloadData therefore sets SelectedMeasurement
            // before calling this method.
            if (SelectedMeasurement == null)
                return list;
            // Each active measurement is added first, so derived runs follow their template in
            // order.
            foreach (var measurement in ActiveMeasurements)
            {
                list.Add(measurement);
                foreach (var am in App.ActiveSession.ActiveMeasurements)
                {
                    // Prefix match on the template's combined name; the template's own measurement
                    // "Proc_Meas" splits into two parts and is not added again.
                    if (am.CombinedName.StartsWith(measurement.ProcMeasTemplate.GetCombinedName(App.PROC_MEAS_NAME_SEPARATOR)))
                    {
                        // For "Proc_Meas_2" the split gives three parts, including "Meas". If
                        // GetProcedureName returns "Proc", stripping "Proc_" leaves "Meas_2", and
                        // a new template viewmodel is added for it.
                        var amSplitName = am.CombinedName.Split('_').ToList();
                        if (amSplitName.Count > 2 && amSplitName.Contains(measurement.MeasurementName))
                        {
                            var procName = am.GetProcedureName();
                            var measName = am.CombinedName.Replace(procName + "_", string.Empty);
                            var newPMT = new ProcMeasTemplate(procName, measName);
                            var newPMTVm = new ProcMeasTemplateViewModel(newPMT);
                            list.Add(newPMTVm);
                        }
                    }
                }
            }

            return list;
        }

        private void RecordingTimer_Tick(object sender, EventArgs e)
        {
            // Elapsed time formats as minutes and seconds, e.g. 83 s shows "01:23".
            ElapsedTime = (DateTime.Now - _StartTime).ToString(@"mm\:ss");
        }

        /// <summary>
        /// Resets the timer.
        /// </summary>
        private void ResetTimer()
        {
            // Two near-identical clock readings give a span of under a second, which formats as
            // "00:00".
            ElapsedTime = (DateTime.Now - DateTime.Now).ToString(@"mm\:ss");
        }

        /// <summary>
        /// Subscribes all event listeners.
        /// </summary>
        public void SubscribeAllEventListeners()
        {
            // Starts the periodic refresh; calling this twice without unsubscribing attaches the
            // tick handler twice.
            _uiTimer.Tick += OnUiTimerTick;
            _uiTimer.Start();
            // Each press of the hardware trigger toggles recording through
            // HardwareInterface_ButtonPressed.
            App.HardwareInterface.TriggerPressed += HardwareInterface_ButtonPressed;
        }

        /// <summary>
        /// Unsubscribes all event listeners.
        /// </summary>
        public void UnsubscribeAllEventListeners()
        {
            // Mirrors SubscribeAllEventListeners: stops the timer and detaches both handlers.
            _uiTimer.Stop();
            _uiTimer.Tick -= OnUiTimerTick;
            App.HardwareInterface.TriggerPressed -= HardwareInterface_ButtonPressed;
        }

        #region Methods

        /// <summary>
        /// Reloads the drive view data.
        /// </summary>
        public void ReloadData()
        {
            // Without a session both collections become empty, and MeasRelatedToSession keeps its
            // previous contents.
            if (App.ActiveSession == null)
            {
                ActiveMeasurements = new ObservableCollection<ProcMeasTemplateViewModel>();
                DriveViewColumns = new ObservableCollection<DriveViewColumnViewModel>();
            }
            else
            {
                // measurements
                var measurements = App.ActiveSession.ActiveMeasurementNames
                    .Select(pmt => new ProcMeasTemplateViewModel(pmt));
                // A fresh collection is assigned, so the ActiveMeasurements setter attaches its
                // handlers to it.
                ActiveMeasurements = new ObservableCollection<ProcMeasTemplateViewModel>(measurements);
                // && binds tighter than ||: the current selection is replaced when it is null or
                // no longer matches any reloaded template by combined name. A kept selection
                // remains the previous viewmodel instance, not the one in the new collection.
                if (SelectedMeasurement != null && !ActiveMeasurements.Any(am => SelectedMeasurement.ProcMeasTemplate.GetCombinedName("_") == am.ProcMeasTemplate.GetCombinedName("_")) ||
                    SelectedMeasurement == null)
                {
                    SelectedMeasurement = ActiveMeasurements.FirstOrDefault();
                }
                // Raised unconditionally, since SetValue stays silent when the selection is kept.
                OnPropertyChanged("SelectedMeasurement");

                // drive views
                var trackerGroupIds = App.ActiveSession.LocDefinitions.SelectMany(ld => ld.TrackerGroupIds).Distinct();
                var trackerGroups = App.TrackerGroups.Where(tg => trackerGroupIds.Contains(tg.Id));
                var driveViewColumnViewModels = new List<DriveViewColumnViewModel>();
                foreach (var trackerGroup in trackerGroups)
                {
                    // One column per tracker group; every location definition that lists the group
                    // adds a reference holder to it.
                    var driveViewItem = new DriveViewItem(trackerGroup);

                    var locDefs = App.ActiveSession.LocDefinitions.Where(x => x.TrackerGroupIds.Contains(trackerGroup.Id));
                    foreach (var locDef in locDefs)
                    {
                        var refHolder = new ReferenceTypeHolder(locDef.ReferenceType);
                        // A static reference with an identity transform is flagged as identity; a
                        // non-static reference with no reference tracker group id is flagged as
                        // empty. Anything else keeps only its reference type.
                        if (locDef.ReferenceType == TrackerGroupReferenceType.Static && locDef.ReferenceTransform == Matrix4x4.Identity)
                            refHolder.SetIsIdentity(true);
                        else if (locDef.ReferenceType != TrackerGroupReferenceType.Static && locDef.ReferenceTrackerGroupID == Guid.Empty)
                            refHolder.SetIsEmpty(true);

                        driveViewItem.AddNewTypeList(refHolder);
                    }

                    driveViewColumnViewModels.Add(new DriveViewColumnViewModel(driveViewItem));
                }
                // The columns are replaced as a whole; OnUiTimerTick walks this collection on each
                // tick.
                DriveViewColumns = new ObservableCollection<DriveViewColumnViewModel>(driveViewColumnViewModels);
                // Must run after the selection is set, because the method returns an empty list
                // when nothing is selected.
                MeasRelatedToSession = LoadMeasRealtedToSession();
                // MeasRelatedToSession sends no notifications of its own, so the flag is raised
                // here.
                OnPropertyChanged(nameof(HasMultipleActiveMeasurements));
                OnPropertyChanged(nameof(ImportBtnVisible));
            }
        }

        private void CheckIfEmptyRecordingExists(bool auto)
        {
            // Only a change to true with a selection that already holds results triggers an
            // increment.
            if (auto)
            {
                if (HasData)
                {
                    // CreateMeasForAutoIncrement can hand back the existing oldest run when that
                    // run has no results, so no new name is created.
                    var createdMeas = CreateMeasForAutoIncrement();
                    NavToNextTest(createdMeas);
                }
            }
        }

        private async Task ToggleRecording()
        {
            // Both guards show a message and leave the recording state unchanged.
            if (ActiveMeasurements == null || ActiveMeasurements.Count == 0)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Recording Failed", "No Procedure(s) selected. Please select one or more Procedures in the 'Sequence Settings' tab.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            if (SelectedMeasurement == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Recording Failed", "No measurement selected.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            
            // The selected template is resolved to the session's Measurement by case-insensitive
            // combined name; a missing one is created and added so results have somewhere to go.
            var selMeasCombName = SelectedMeasurement.ProcMeasTemplate.GetCombinedName(App.PROC_MEAS_NAME_SEPARATOR);
            var selectedMeasurement = App.ActiveSession.ActiveMeasurements.FirstOrDefault(m => m.CombinedName.Equals(selMeasCombName, StringComparison.OrdinalIgnoreCase));
            if (selectedMeasurement == null)
            {
                selectedMeasurement = new Measurement(selMeasCombName);
                App.ActiveSession.ActiveMeasurements.Add(selectedMeasurement);
            }

            // The recording flag decides the direction: not recording starts after the checks
            // below, recording stops and saves.
            if (!RecordingStatusViewModel.IsRecording)
            {
                // Confirming the overwrite clears this measurement's data and also empties this
                // measurement's image folder.
                if (selectedMeasurement.DataPresent)
                {
                    WindowsBlurringEffects.Blurr();
                    var result = DXMessageBox.Show("Selected Measurement already has data. Continuing will overwrite the data in the selected measurement. Continue?", "Start Recording", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.No)
                    {
                        WindowsBlurringEffects.UnBlurr();
                        return;
                    }
                    else if (result == MessageBoxResult.Yes)
                    {
                        var contDir = Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name);
                        selectedMeasurement.ClearAllData(contDir, selMeasCombName);
                        var imgDir = Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name, App.MEASUREMENT_IMAGES_FOLDER_NAME, selMeasCombName);
                        FileManager.EmptyDirectory(imgDir);
                    }
                    WindowsBlurringEffects.UnBlurr();
                }

                // An empty validation list means no locations are chosen. Results other than the
                // four handled below are not treated as errors.
                var validationResults = App.ActiveSession.ValidateLocations();
                if (validationResults.Count == 0)
                {
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Recording Failed.", "There are no locations to take measurements for. Select locations on the session setup screen.");
                    WindowsBlurringEffects.UnBlurr();
                    return;
                }
                else
                {
                    StringBuilder errorMessages = new StringBuilder();
                    bool invalidLocExists = false;
                    // All invalid locations are collected into one message, one line each, before
                    // recording is refused.
                    foreach (var validRes in validationResults)
                    {
                        switch (validRes.Result)
                        {
                            case LocationValidationResult.MissingCamera:
                            {
                                invalidLocExists = true;
                                errorMessages.Append($"Location '{validRes.LocationName.GetDescription()}' is missing a camera.").Append(Environment.NewLine);
                                break;
                            }
                            case LocationValidationResult.CameraNotConnected:
                            {
                                invalidLocExists = true;
                                errorMessages.Append($"Location '{validRes.LocationName.GetDescription()}' contains a camera that is not connected.").Append(Environment.NewLine);
                                break;
                            }
                            case LocationValidationResult.CameraNotCalib:
                            {
                                invalidLocExists = true;
                                errorMessages.Append($"Location '{validRes.LocationName.GetDescription()}' contains a camera that is not calibrated.").Append(Environment.NewLine);
                                break;
                            }
                            case LocationValidationResult.MissingTG:
                            {
                                invalidLocExists = true;
                                errorMessages.Append($"Location '{validRes.LocationName.GetDescription()}' has no tracker groups.").Append(Environment.NewLine);
                                break;
                            }
                        }
                    }

                    if (invalidLocExists)
                    {
                        WindowsBlurringEffects.Blurr();
                        MainViewModel.ShowMessage("Recording Failed.", errorMessages.ToString());
                        WindowsBlurringEffects.UnBlurr();
                        return;
                    }
                }

                // Trigger listening is ended for the length of the recording and resumed after the
                // data is saved.
                App.HardwareInterface.EndListenHardwareTrigger();
                RecordingStatusViewModel.IsRecording = true;
                // The same start time drives the elapsed display and is stored on the measurement.
                _StartTime = DateTime.Now;
                selectedMeasurement.RecordedAt = _StartTime;
                // Recording text and the application-wide recording and measuring flags are set
                // only after every check has passed.
                _recordingTimer.Start();
                SetIsRecordingText(RecordingStatusViewModel.IsRecording);
                MainViewModel.Current.AppManager.AppIsRecording = true;
                MainViewModel.Current.AppManager.AppIsMeasuring = true;
            }
            else
            {
                // The state is switched off before saving, so a slow save does not leave the
                // recording flags on.
                RecordingStatusViewModel.IsRecording = false;
                _recordingTimer.Stop();
                // The elapsed display returns to "00:00" when recording stops.
                ResetTimer();
                SetIsRecordingText(RecordingStatusViewModel.IsRecording);
                MainViewModel.Current.AppManager.AppIsRecording = false;
                MainViewModel.Current.AppManager.AppIsMeasuring = false;

                // save data to disk
                var trackerGroupIds = App.ActiveSession.LocDefinitions.SelectMany(ld => ld.TrackerGroupIds).Distinct();
                // The same distinct tracker group selection as in ReloadData and the import path.
                var trackerGroups = App.TrackerGroups.Where(tg => trackerGroupIds.Contains(tg.Id));
                var contDir = Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name);
                foreach (var trackerGroup in trackerGroups)
                {
                    // Groups without results are skipped; after saving, each processed group's
                    // Results is set to null.
                    if (trackerGroup.Results == null) { continue; }
                    foreach (var trackerGroupResult in trackerGroup.Results)
                    {
                        if (trackerGroupResult.Results == null || 
                            trackerGroupResult.Results.Count() == 0)
                        { continue; }
                        // Same duration rule as the import path: the last result processed sets
                        // RecordingTime.
                        var totalSec = (trackerGroupResult.Results.LastOrDefault().Time - trackerGroupResult.Results.FirstOrDefault().Time).TotalSeconds;
                        selectedMeasurement.RecordingTime = totalSec;

                        // calculate the ranges   
                        if (trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.X)).Count() > 0 &&
                            trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.Y)).Count() > 0 &&
                            trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.Z)).Count() > 0)
                        {
                            // Position ranges are computed only when all three axes have a real
                            // value; otherwise the result's PositionRange and AngularRange are
                            // left as they were.
                            trackerGroupResult.PositionRange = new Models.Point3D(
                                trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.X)).Max(s => s.Position.Translation.X) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.X)).Min(s => s.Position.Translation.X),
                                trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.Y)).Max(s => s.Position.Translation.Y) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.Y)).Min(s => s.Position.Translation.Y),
                                (double)(trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.Z)).Max(s => s.Position.Translation.Z) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.Translation.Z)).Min(s => s.Position.Translation.Z)));

                            // The angular ranges are computed only when yaw, pitch and roll all
                            // have real values; otherwise all three are set to NaN.
                            if (trackerGroupResult.Results.Any(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).X)) && trackerGroupResult.Results.Any(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Y)) && trackerGroupResult.Results.Any(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Z)))
                            {
                                trackerGroupResult.AngularRange = new Orientation(
                                    (trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).X)).Max(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).X) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).X)).Min(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).X)) * 57.32,
                                    (trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Y)).Max(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Y) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Y)).Min(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Y)) * 57.32,
                                    (trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Z)).Max(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Z) - trackerGroupResult.Results.Where(x => !double.IsNaN(x.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Z)).Min(s => s.Position.GetEulerAngles(AngleConvention.YawPitchRoll).Z)) * 57.32);
                            }
                            else
                                trackerGroupResult.AngularRange = new Orientation(new SMR.CV.Point3D(double.NaN, double.NaN, double.NaN));
                        }
                        // Results are attached whether or not their data file saves.
                        selectedMeasurement.ResultsList.Add(trackerGroupResult);

                        var dataModel = new DataModel(trackerGroup.Id, trackerGroupResult.Id);
                        dataModel.Samples = trackerGroupResult.Results;

                        // The first location definition listing this tracker group supplies the
                        // location name stored with the data.
                        var tgLocDef = App.ActiveSession.LocDefinitions.FirstOrDefault(ld => ld.TrackerGroupIds.Contains(trackerGroup.Id));
                        if (tgLocDef == null)
                        {
                            // With no matching location the data is still saved, without a
                            // location name.
                            Debugger.Break();
                        }
                        else
                        {
                            dataModel.LocationName = LocationEnumToStr(tgLocDef.LocationName);
                        }

                        // One data file per result under the measurement's folder; DataPresent
                        // turns true only when a save succeeds.
                        string dataPath = Path.Combine(contDir, selectedMeasurement.CombinedName);
                        if (!dataModel.Save(dataPath))
                        {
                            WindowsBlurringEffects.Blurr();
                            MainViewModel.ShowMessage("Saving data failed", "Could not save result data to file.");
                            WindowsBlurringEffects.UnBlurr();
                        }
                        else
                            selectedMeasurement.DataPresent = true;

                        // Clearing the group's results stops them from being saved again on the
                        // next recording.
                        trackerGroup.Results = null;
                    }
                }

                // Raised before the measurement is saved so the display reflects the new
                // RecordingTime right away.
                OnPropertyChanged(nameof(MeasurementDuration));
                if (!selectedMeasurement.Save(contDir))
                {
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Saving Data Failed", "Could not save measurement data to file.");
                    WindowsBlurringEffects.UnBlurr();
                }

                // Passing null makes NavToNextTest step to the next entry of MeasRelatedToSession
                // instead of to a given template.
                ProcMeasTemplateViewModel measToSelect = null;

                // Automatic advance follows the application-wide setting, not
                // AutoIncrementToNextTest.
                if (MainViewModel.Current.App.AutoMoveToNextTest)
                {
                    NavToNextTest(measToSelect);
                }

                // Listening resumes only after all data has been saved and the selection has
                // moved.
                App.HardwareInterface.BeginListenHardwareTrigger();
            }

            await Task.CompletedTask;
        }

        public void IncrementRecording()
        {
            // Creates the next numbered run of the selected measurement and selects it directly.
            var createdMeas = CreateMeasForManualIncrement();
            NavToNextTest(createdMeas);
        }

        /// <summary>
        /// True if a new incremented recording can be created.
        /// </summary>
        private bool CanIncrementRecording()
        {
            // Enabled only with a selection and while not recording.
            if (SelectedMeasurement == null)
                return false;
            else if (RecordingStatusViewModel.IsRecording)
                return false;
            return true;
        }

        private ProcMeasTemplateViewModel CreateMeasForManualIncrement()
        {
            // The selection's name is reduced to its base with NameUtilities, and the related
            // names that are runs of that base are gathered from MeasRelatedToSession.
            var selMeasureParsedName = NameUtilities.ParseToBase(SelectedMeasurement.MeasurementName);
            var updatedWithRecord = NameUtilities.GetListWithRecordingsFromBase(selMeasureParsedName, MeasRelatedToSession.Select(x => x.MeasurementName).ToList());
            // The run picked by GetOldestFromList is the anchor: the new run is inserted right
            // after it in the navigation list.
            var oldest = NameUtilities.GetOldestFromList(selMeasureParsedName, updatedWithRecord);
            var lastrecording = MeasRelatedToSession.FirstOrDefault(x => x.MeasurementName == oldest);
            var lastrecordingmeasurement = App.ActiveSession.ActiveMeasurements.FirstOrDefault(m => m.CombinedName.Equals(lastrecording.ProcMeasTemplate.GetCombinedName(App.PROC_MEAS_NAME_SEPARATOR), StringComparison.OrdinalIgnoreCase));

            // The new template keeps the selected procedure, and its measurement name comes from
            // GetUniqueIncrement over the gathered runs.
            var pmt = new ProcMeasTemplate(SelectedMeasurement.ProcedureName, NameUtilities.GetUniqueIncrement(SelectedMeasurement.MeasurementName, updatedWithRecord));
            var pmtVm = new ProcMeasTemplateViewModel(pmt);
            // IndexOf gives −1 when no entry matches, so the new entry then goes to index 0; an
            // anchor at index 2 puts it at index 3.
            var pmtvmIndex = MeasRelatedToSession.IndexOf(MeasRelatedToSession.FirstOrDefault(x => x.MeasurementName == oldest));
            MeasRelatedToSession.Insert(pmtvmIndex + 1, pmtVm);
            // The new run is registered in the session's names only; unlike the auto path, it is
            // not added to ActiveMeasurements or to the procedure.
            App.ActiveSession.ActiveMeasurementNames.Add(pmt);

            return pmtVm;
        }

        private ProcMeasTemplateViewModel CreateMeasForAutoIncrement()
        {
            // Same naming steps as the manual path, but based on ActiveMeasurements rather than
            // MeasRelatedToSession.
            var selMeasureParsedName = NameUtilities.ParseToBase(SelectedMeasurement.MeasurementName);
            var updatedWithRecord = NameUtilities.GetListWithRecordingsFromBase(selMeasureParsedName, ActiveMeasurements.Select(x => x.MeasurementName).ToList());
            var oldest = NameUtilities.GetOldestFromList(selMeasureParsedName, updatedWithRecord);
            var lastrecording = ActiveMeasurements.FirstOrDefault(x => x.MeasurementName == oldest);
            var lastrecordingmeasurement = App.ActiveSession.ActiveMeasurements.FirstOrDefault(m => m.CombinedName.Equals(lastrecording.ProcMeasTemplate.GetCombinedName(App.PROC_MEAS_NAME_SEPARATOR), StringComparison.OrdinalIgnoreCase));
            var counter = App.Measurements.Count();
            // An anchor with no recorded results is returned as is, so an empty run is reused
            // instead of creating another.
            if (lastrecordingmeasurement == null || lastrecordingmeasurement.ResultsList == null || lastrecordingmeasurement.ResultsList.Count == 0)
            {
                return lastrecording;
            }
            var pmt = new ProcMeasTemplate(SelectedMeasurement.ProcedureName, NameUtilities.GetUniqueIncrement(SelectedMeasurement.MeasurementName, updatedWithRecord));
            var pmtVm = new ProcMeasTemplateViewModel(pmt);
            var pmtvmIndex = ActiveMeasurements.IndexOf(ActiveMeasurements.FirstOrDefault(x => x.MeasurementName == oldest));
            // Inserting into ActiveMeasurements raises its CollectionChanged handlers, refreshing
            // the two measurement flags.
            ActiveMeasurements.Insert(pmtvmIndex + 1, pmtVm);
            App.ActiveSession.ActiveMeasurementNames.Add(pmt);
            // The procedure is looked up by the selected procedure name and given the new
            // measurement name.
            var proc = App.Procedures.FirstOrDefault(p => p.Name == SelectedMeasurement.ProcedureName);
            proc.AddMeasurement(pmt.MeasurementName);

            return pmtVm;
        }


        /// <summary>
        /// Clears specified data.
        /// </summary>
        private void ClearData()
        {
            if (SelectedMeasurement == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Clear Data", "No measurement selected to clear.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            // The selection is resolved to the session measurement by case-insensitive combined
            // name; with no match nothing happens.
            var selMeasCombName = SelectedMeasurement.ProcMeasTemplate.GetCombinedName(App.PROC_MEAS_NAME_SEPARATOR);
            var m = App.ActiveSession.ActiveMeasurements.FirstOrDefault(x => x.CombinedName.Equals(selMeasCombName, StringComparison.OrdinalIgnoreCase));
            if (m == null)
                return;

            // Only a measurement flagged DataPresent is cleared, and only after the user confirms;
            // otherwise nothing is deleted.
            if (m.DataPresent)
            {
                WindowsBlurringEffects.Blurr();
                var result =  DXMessageBox.Show("Deleting data associated with measurement. This operation cannot be undone, Proceed?", "Clear Data", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Both the measurement's stored data and its image folder are emptied.
                if (result == MessageBoxResult.Yes)
                {
                    var contDir = Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name);
                    m.ClearAllData(contDir, selMeasCombName);
                    var imgDir = Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name, App.MEASUREMENT_IMAGES_FOLDER_NAME, selMeasCombName);
                    FileManager.EmptyDirectory(imgDir);
                }
                WindowsBlurringEffects.UnBlurr();
            }
        }

        /// <summary>
        /// Navigates to the previous test.
        /// </summary>
        private void NavToPreviousTest()
        {
            // Runs only with a selection; it finds the selection in MeasRelatedToSession and steps
            // back.
            if (SelectedMeasurement == null) return;
            // Entries match on measurement and procedure name, both case-sensitive; no match
            // leaves −1.
            var indx = -1;
            for (int i = 0; i < MeasRelatedToSession.Count; i++)
            {
                if (SelectedMeasurement.MeasurementName.Equals(MeasRelatedToSession[i].MeasurementName) &&
                    SelectedMeasurement.ProcedureName.Equals(MeasRelatedToSession[i].ProcedureName))
                {
                    indx = i;
                    break;
                }
            }

            // Index 0 and "not found" both wrap to the last entry; in a list of three, index 0
            // goes to 2 and index 2 goes to 1. Last() expects the list to hold at least one entry.
            if ((indx - 1) < 0)
            {
                SelectedMeasurement = MeasRelatedToSession.Last();
            }
            else
            {
                SelectedMeasurement = MeasRelatedToSession[indx - 1];
            }
        }

        private void CallNavToNextTest()
        {
            NavToNextTest();
        }

        private void NavToNextTest(ProcMeasTemplateViewModel measToNavTo = null)
        {
            // An explicit target, as passed by the increment paths, is selected directly.
            if (measToNavTo != null)
            {
                SelectedMeasurement = measToNavTo;
                ClearDataCommand.RaiseCanExecuteChanged();
            }
            else
            {
                // Nothing is selected and there are no active measurements, so there is nothing to
                // move to.
                if (SelectedMeasurement == null && (ActiveMeasurements == null || ActiveMeasurements.Count == 0))
                {
                    return;
                }

                // With no selection the first related entry is taken; First() expects
                // MeasRelatedToSession to be non-empty.
                if (SelectedMeasurement == null)
                {
                    SelectedMeasurement = MeasRelatedToSession.First();
                }
                else
                {
                    // Same name and procedure match as NavToPreviousTest.
                    var indx = -1;
                    for (int i = 0; i < MeasRelatedToSession.Count; i++)
                    {
                        if (SelectedMeasurement.MeasurementName.Equals(MeasRelatedToSession[i].MeasurementName) &&
                            SelectedMeasurement.ProcedureName.Equals(MeasRelatedToSession[i].ProcedureName))
                        {
                            indx = i;
                            break;
                        }
                    }

                    // The last entry wraps to the first, and "not found" (−1) becomes index 0; in
                    // a list of three, index 2 goes to 0.
                    if ((indx + 1) >= MeasRelatedToSession.Count)
                    {
                        SelectedMeasurement = MeasRelatedToSession.FirstOrDefault();
                    }
                    else
                    {
                        SelectedMeasurement = MeasRelatedToSession[indx + 1];
                    }
                    ClearDataCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private async Task ImportImagesNew()
        {
            if (App.ActiveSession == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Import Failed", "No active session");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            if (ActiveMeasurements == null || ActiveMeasurements.Count == 0)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Recording Failed", "No Procedures selected, make sure to select a procedure on the session setup screen");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            if (SelectedMeasurement == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Recording Failed", "No measurement selected.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            MainViewModel.Current.VerifyViewModel.StopCapturing();
            var imgsDir = Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name, App.MEASUREMENT_IMAGES_FOLDER_NAME, SelectedMeasurement.ProcMeasTemplate.GetCombinedName(App.PROC_MEAS_NAME_SEPARATOR));
            var locDirNames = Directory.EnumerateDirectories(imgsDir);
            int imgCnt = 0;
            foreach (var locDirPath in locDirNames)
            {
                var locDirName = Path.GetFileName(locDirPath);
                
                var locDef = App.ActiveSession.LocDefinitions.FirstOrDefault(loc => loc.LocationName.ToString().Equals(locDirName, StringComparison.OrdinalIgnoreCase));
                var cameraPair = App.CameraPairs.FirstOrDefault(cp => cp.Id == locDef.CameraPairId);
                var imgFileNameA = string.Format("{0}_CameraA.png",imgCnt);
                var imgFileNameB = string.Format("{0}_CameraB.png", imgCnt);
                var bitmapA = new BitmapImage(new Uri($"file:////{Path.Combine(imgsDir, locDirName, imgFileNameA)}"));
                var bitmapB = new BitmapImage(new Uri($"file:////{Path.Combine(imgsDir, locDirName, imgFileNameB)}"));
                var wBitmapA = new WriteableBitmap(bitmapA);
                var wBitmapB = new WriteableBitmap(bitmapB);
            }

            await Task.CompletedTask;
        }
        /// <summary>
        /// Imports images for when the application is in offline mode 
        /// </summary>
        /// <returns> A task that is completed once import is complete</returns>
        private async Task ImportImages()
        {
            // Import is refused silently while recording.
            if (MainViewModel.Current.AppManager.AppIsRecording) return;

            if (ActiveMeasurements == null || ActiveMeasurements.Count == 0)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Importing Failed", "No Procedures selected, make sure to select a procedure on the session setup screen");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            //pause camera acquisitions
            MainViewModel.Current.VerifyViewModel.StopCapturing();
            // Images are read from the session's measurement image folder for the selection;
            // location subfolders are found under it.
            string path = Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name, App.MEASUREMENT_IMAGES_FOLDER_NAME, SelectedMeasurement.ProcMeasTemplate.GetCombinedName(App.PROC_MEAS_NAME_SEPARATOR));
            // Measured XMLs for the selection are expected under MeasuredXMLs / session / combined
            // name; InitializeImporting reads one of them per location.
            var xmlpath = Path.Combine(App.APP_FULL_PATH, "MeasuredXMLs", App.ActiveSession.Name, SelectedMeasurement.ProcMeasTemplate.GetCombinedName("_"));
            List<FileInfo> sortedFiles = new List<FileInfo>();
            // Capturing is resumed before returning, since it was stopped just above.
            if (!Directory.Exists(path))
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("No Measurements To Import", "No measurements to import on this test");
                MainViewModel.Current.VerifyViewModel.StartCapturing();
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            // Each subfolder contributes all of its files, in no particular order until the sort
            // below.
            var dirlist = Directory.GetDirectories(path);
            foreach (var dir in dirlist)
            {
                var dirLoc = dir.Split('\\');
                // The directory path is split on backslashes and the last segment is taken as the
                // location folder name; only folders named after an active location add their
                // files.
                if (App.ActiveSession.ActiveLocations.Any(l => l.Name.ToString() == dirLoc[dirLoc.Length - 1]))
                    sortedFiles.AddRange(new DirectoryInfo(dir).GetFiles().ToList());
            }

            // Without files the import ends before ToggleImportCommand has run, so the processed
            // XML folder is left untouched.
            if (sortedFiles.Count == 0)
            {
                MainViewModel.Current.AppManager.AppIsImporting = false;
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("No Measurements To Import", "No measurements to import on this test");
                WindowsBlurringEffects.UnBlurr();
                MainViewModel.Current.VerifyViewModel.StartCapturing();
                return;
            }
            // Normally enters import mode, which empties the processed XML folder and sets
            // AppIsImporting.
            ToggleImportCommand.Execute(new object());

            // Creation time sets the replay order and the A/B pairing used by the loop below.
            sortedFiles = sortedFiles.OrderBy(f => f.CreationTime).ToList();
            // Offsets from any earlier import are discarded before InitializeImporting adds new
            // ones.
            offsetdictA.Clear();
            offsetdictB.Clear();

            // Loops over LocationEnum values 1 through 4, initialising each location whose name
            // occurs in any image path.
            for (int i = 1; i < 5; i++)
            {
                //initialize
                if (sortedFiles.Any(m => m.FullName.Contains(((LocationEnum)i).ToString())))
                {
                    // A missing XML for the location (First in the argument) and a missing
                    // ensemble inside InitializeImporting both surface as
                    // InvalidOperationException and end the import.
                    try
                    {
                        // The earliest-created measured XML whose path contains the location name
                        // supplies that location's cluster settings.
                        InitializeImporting(sortedFiles, ((LocationEnum)i).ToString(),
                            new DirectoryInfo(xmlpath).GetFiles().OrderBy(f => f.CreationTime).First(f => f.FullName.Contains(((LocationEnum)i).ToString())).FullName);
                    }
                    catch (InvalidOperationException)
                    {
                        WindowsBlurringEffects.Blurr();
                        MainViewModel.ShowMessage("Mismatched location definition", "Operation can not execute. The definition on this location has changed. Please connect camera pair and tracker group(s) that were present when recording.");
                        WindowsBlurringEffects.UnBlurr();
                        MainViewModel.Current.AppManager.AppIsImporting = false;
                        MainViewModel.Current.VerifyViewModel.StartCapturing();
                        return;
                    }
                }
            }

            // Replay runs only when the acquisition has camera pairs.
            if (App.ActiveSession.ActiveAcquisition.CameraPairCollection.Count() > 0)
            {
                // i + 1 < Count keeps a partner for each camera A file; with 7 files the pairs
                // start at 0, 2 and 4, and the seventh file is never read.
                for (int i = 0; i + 1 < sortedFiles.Count; i++)
                {
                    // The parent folder segment of the file path is read as the location name here
                    // as well; the camera pair, its preview tab and the progress count are all
                    // looked up by that segment.
                    var stringsplit = sortedFiles[i].FullName.Split('\\');

                    // The camera pair comes from the location definition whose name matches the
                    // parent folder segment; First throws when none matches.
                    var cp = App.CameraPairs.First(pair => pair.Id ==
                            App.ActiveSession.LocDefinitions.First(ld => ld.LocationName.ToString() == stringsplit[stringsplit.Length - 2]).CameraPairId);

                    FileInfo filename = sortedFiles[i];
                    // The preview tab is found by comparing its text without spaces to the folder
                    // name, e.g. "Front Left Wheel" against "FrontLeftWheel".
                    var preview = (CameraPairPreviewViewModel)MainViewModel.Current.VerifyViewModel.CameraPairPreviewTab.First(t => t.TabText.Replace(" ", "") == stringsplit[stringsplit.Length - 2]).Content;

                    // Cameras are matched by serial number to the pair's A and B serials.
                    ICameraSettings camA = App.HardwareInterface.Cameras.First(c => c.SerialNumber == cp.CameraASerialNumber);
                    ICameraSettings camB = App.HardwareInterface.Cameras.First(c => c.SerialNumber == cp.CameraBSerialNumber);

                    // The original ROIs are kept so they can be restored after the replayed frame
                    // is processed.
                    var camARoi = camA.Roi;
                    var camBRoi = camB.Roi;

                    // The decoded image is copied into a writeable bitmap, whose back buffer is
                    // later handed to the acquisition.
                    var bitmapA = new BitmapImage(new Uri(filename.FullName, UriKind.Relative));
                    var writeableBitmapA = new WriteableBitmap(bitmapA);
                    preview.CameraABitmap = writeableBitmapA;
                    // The threshold comes from the first ensemble whose camera A serial matches,
                    // and is used for the binary preview only when ShowBinary is on; otherwise 0
                    // is passed.
                    int thresholdA = App.ActiveSession.ActiveAcquisition.EnsembleCollection.First(ens => ens.CameraA.SerialNumber == camA.SerialNumber).ClusterA.ProcessorSettings.Threshold;
                    preview.CurrentThresholdA = thresholdA;
                    preview.CameraABitmap = ImageUtiliies.PtrToWriteableBitmap(writeableBitmapA.BackBuffer, new Rectangle(0, 0, writeableBitmapA.PixelWidth, writeableBitmapA.PixelHeight), 0, preview.ShowBinary ? thresholdA : 0);

                    // Files are consumed in pairs: the file at i is used as camera A and the next
                    // one as camera B. This relies on the creation-time ordering placing each
                    // camera A image directly before its camera B partner; with an odd file count
                    // the last, unpaired file is skipped.
                    i++;
                    // The next file in time order is taken as the camera B image of the pair.
                    filename = sortedFiles[i];
                    var bitmapB = new BitmapImage(new Uri(filename.FullName, UriKind.Relative));
                    var writeableBitmapB = new WriteableBitmap(bitmapB);
                    writeableBitmapB = new WriteableBitmap(bitmapB);
                    int thresholdB = App.ActiveSession.ActiveAcquisition.EnsembleCollection.First(ens => ens.CameraB.SerialNumber == camB.SerialNumber).ClusterB.ProcessorSettings.Threshold;
                    preview.CurrentThresholdB = thresholdB;
                    preview.CameraBBitmap = ImageUtiliies.PtrToWriteableBitmap(writeableBitmapB.BackBuffer, new Rectangle(0, 0, writeableBitmapB.PixelWidth, writeableBitmapB.PixelHeight), 0, preview.ShowBinary ? thresholdB : 0);

                    // For processing, each camera's ROI spans the whole stored image, starting at
                    // (0, 0).
                    camA.Roi = new Rectangle(0, 0, writeableBitmapA.PixelWidth, writeableBitmapA.PixelHeight);
                    camB.Roi = new Rectangle(0, 0, writeableBitmapB.PixelWidth, writeableBitmapB.PixelHeight);
                    // Overlay target points are shifted by the temporary ROI origin, which is (0,
                    // 0) here, so they stay at their stored image positions.
                    if (preview.ShowOverlay)
                    {
                        List<Point2D> offsetLocsA = new List<Point2D>();
                        List<Point2D> offsetLocsB = new List<Point2D>();
                        foreach (var point in App.ActiveSession.ActiveAcquisition.EnsembleCollection.Where(ens => ens.CameraA.SerialNumber == camA.SerialNumber).SelectMany(ens => ens.ClusterA.TargetLocations).ToList())
                        {
                            offsetLocsA.Add(new Point2D(point.X + camA.Roi.X, point.Y + camA.Roi.Y));
                        }
                        foreach (var point in App.ActiveSession.ActiveAcquisition.EnsembleCollection.Where(ens => ens.CameraB.SerialNumber == camB.SerialNumber).SelectMany(ens => ens.ClusterB.TargetLocations).ToList())
                        {
                            offsetLocsB.Add(new Point2D(point.X + camB.Roi.X, point.Y + camB.Roi.Y));
                        }
                        // Overlays are recreated at the image size in 32-bit BGRA at 96 dpi before
                        // being redrawn.
                        preview.TargetOverlayA = new WriteableBitmap(writeableBitmapA.PixelWidth, writeableBitmapA.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, System.Windows.Media.Imaging.BitmapPalettes.Halftone256);
                        preview.TargetOverlayB = new WriteableBitmap(writeableBitmapB.PixelWidth, writeableBitmapB.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, System.Windows.Media.Imaging.BitmapPalettes.Halftone256);
                        preview.UpdateOverlays(offsetLocsA, offsetLocsB, preview.OverlayMode);
                    }
                    // ROI overlays are drawn for the ensembles linked to this camera pair.
                    if (preview.ShowROIs)
                    {
                        preview.TrackingRoiOverlayA = BitmapFactory.New(Convert.ToInt16(writeableBitmapA.Width), Convert.ToInt16(writeableBitmapA.Height));
                        preview.TrackingRoiOverlayB = BitmapFactory.New(Convert.ToInt16(writeableBitmapB.Width), Convert.ToInt16(writeableBitmapB.Height));
                        preview.DrawROIs(App.ActiveSession.ActiveAcquisition.EnsembleCollection.Where(ens => ens.LinkedCameraId == cp.Id).ToList(), preview.OverlayMode);
                    }

                    //Processing
                    preview.ImportProgressText = Math.Round((double)(i / App.ActiveSession.ActiveAcquisition.CameraPairCollection.Count()) / (double)sortedFiles.Where(l => l.FullName.Contains(stringsplit[stringsplit.Length - 2])).Count() * 100, 2).ToString() + "%";

                    // Ensembles of this pair get the full image size, matching the buffers passed
                    // to ProcessFrames.
                    foreach (var e in App.ActiveSession.ActiveAcquisition.EnsembleCollection.Where(e => e.LinkedCameraId == cp.Id))
                    {
                        e.ClusterA.ProcessorSettings.ImageSize = new Rectangle(0, 0, writeableBitmapA.PixelWidth, writeableBitmapA.PixelHeight);
                        e.ClusterB.ProcessorSettings.ImageSize = new Rectangle(0, 0, writeableBitmapB.PixelWidth, writeableBitmapB.PixelHeight);
                    }
                    // The offset dictionaries are filled only by InitializeImporting; a camera
                    // pair with no entry in either one makes this indexer throw
                    // KeyNotFoundException. Index i + 1 equals the paired file count on the last
                    // pair, and that ends the import inside ProcessFrames.
                    ProcessFrames(i + 1, sortedFiles.Count - sortedFiles.Count % 2, filename.Name.Split('_').First().PadLeft(4, '0') + "_Processing", cp, writeableBitmapA.BackBuffer, writeableBitmapB.BackBuffer, offsetdictA[cp.Id], offsetdictB[cp.Id]);
                    OnPropertyChanged("CameraABitmap");
                    OnPropertyChanged("CameraBBitmap");

                    // The preview's position text is refreshed after the frame has been processed.
                    preview.ChangePositionText();

                    //Delay to allow acquisiton to do 1 frame grab
                    await Task.Delay(60);

                    // Original ROIs and overlay sizes are restored after each pair, so live
                    // capture resumes with its own geometry.
                    camA.Roi = camARoi;
                    camB.Roi = camBRoi;
                    preview.TargetOverlayA = new WriteableBitmap(camARoi.Width, camARoi.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, System.Windows.Media.Imaging.BitmapPalettes.Halftone256);
                    preview.TargetOverlayB = new WriteableBitmap(camBRoi.Width, camBRoi.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, System.Windows.Media.Imaging.BitmapPalettes.Halftone256);
                    preview.TrackingRoiOverlayA = BitmapFactory.New(camARoi.Width, camARoi.Height);
                    preview.TrackingRoiOverlayB = BitmapFactory.New(camBRoi.Width, camBRoi.Height);
                    // Once ProcessFrames has left import mode on the last pair, the ensemble image
                    // sizes for the pair are set back to the restored ROI size at origin (0, 0).
                    if (!MainViewModel.Current.AppManager.AppIsImporting)
                    {
                        foreach (var e in App.ActiveSession.ActiveAcquisition.EnsembleCollection.Where(e => e.LinkedCameraId == cp.Id))
                        {
                            e.ClusterA.ProcessorSettings.ImageSize = camA.Roi;
                            e.ClusterB.ProcessorSettings.ImageSize = camB.Roi;
                            e.ClusterA.ProcessorSettings.ImageSize = new Rectangle(0, 0, camA.Roi.Width, camA.Roi.Height);
                            e.ClusterB.ProcessorSettings.ImageSize = new Rectangle(0, 0, camB.Roi.Width, camB.Roi.Height);
                        }
                    }
                }
            }
            // The finish message is shown even when no camera pairs exist and no image was
            // replayed.
            WindowsBlurringEffects.Blurr();
            MainViewModel.ShowMessage("Importing Finished", "All images have been imported");
            WindowsBlurringEffects.UnBlurr();
            MainViewModel.Current.VerifyViewModel.StartCapturing();
        }

        /// <summary>
        /// Processes Imported images from offline mode
        /// </summary>
        /// <param name="index">Index in image collection, used for order of processing </param>
        /// <param name="filename">The file name of the image currently processed</param>
        /// <param name="cp">The current camera pair being processed</param>
        /// <param name="bitmapABuffer">CameraA image buffer</param>
        /// <param name="bitmapBBuffer">Camera B image buffer</param>
        /// <param name="offsetA">The offset rectangle of camera A</param>
        /// <param name="offsetB">The offset rectangle of camera B</param>
        private void ProcessFrames(int index, int count, string filename, CameraPair cp, IntPtr bitmapABuffer, IntPtr bitmapBBuffer, Point2D offsetA, Point2D offsetB)
        {
            // Runs synchronously on the UI dispatcher, so the caller continues only after
            // processing and the status XML are done.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Same folder that ToggleImportCommand empties on entering import mode.
                var xmlpath = System.IO.Path.Combine(new string[] { App.APP_FULL_PATH, "ProcessedXMLs", App.ActiveSession.Name, MainViewModel.Current.DriveViewContainerViewModel.DriveTab.ContentVM.SelectedMeasurement.ProcMeasTemplate.GetCombinedName("_"), MainViewModel.Current.DriveViewContainerViewModel.DriveTab.ContentVM.SelectedMeasurement.ProcMeasTemplate.GetCombinedName("_") });

                // The full ensemble list is copied so it can be restored; during processing the
                // acquisition sees only this camera pair's ensembles.
                List<Ensemble> ensCol = new List<Ensemble>();
                ensCol.AddRange(App.ActiveSession.ActiveAcquisition.EnsembleCollection);
                App.ActiveSession.ActiveAcquisition.EnsembleCollection = ensCol.Where(ens =>
                                        ens.LinkedCameraId == cp.Id).ToList();

                // Tracker groups are copied likewise and replaced by the groups of the location
                // that uses this camera pair.
                List<TrackerGroup> tgCol = new List<TrackerGroup>();
                tgCol.AddRange(App.ActiveSession.ActiveAcquisition.TrackerGroupCollection);

                App.ActiveSession.ActiveAcquisition.TrackerGroupCollection.Clear();
                App.ActiveSession.LocDefinitions.First(ld => ld.CameraPairId == cp.Id)
                    .TrackerGroupIds.ForEach(id => App.ActiveSession.ActiveAcquisition.TrackerGroupCollection.Add(App.TrackerGroups.First(l => l.Id == id)));
                //Need to pass offsets for offline images
                App.ActiveSession.ActiveAcquisition.DelegateTasks(bitmapABuffer, bitmapBBuffer, offsetA, offsetB);
                // Blocks until the delegated processing has finished, so the restore below never
                // overlaps it.
                App.ActiveSession.ActiveAcquisition.WaitUntilDelegateTasksNotRunning();
                //restore original ensemble collection and tg collection
                App.ActiveSession.ActiveAcquisition.EnsembleCollection = ensCol;
                // Both collections are restored before the status checks, which filter by camera
                // pair themselves.
                App.ActiveSession.ActiveAcquisition.TrackerGroupCollection = tgCol;
                // On the last pair ToggleImportCommand leaves import mode and saves results: with
                // 7 files count is 6, pairs end at indices 2, 4 and 6, and 6 == 6 triggers it.
                if(index == count && MainViewModel.Current.AppManager.AppIsImporting)
                {
                    ToggleImportCommand.Execute(new object());
                }

                //create if directory not exist
                if (!System.IO.Directory.Exists(xmlpath))
                {
                    System.IO.Directory.CreateDirectory(xmlpath);
                }
                // Output numbering is the existing file count divided by the number of camera
                // pairs, using integer division; 6 files and 2 pairs give 3.
                int i = System.IO.Directory.GetFiles(xmlpath).Length/App.ActiveSession.ActiveAcquisition.CameraPairCollection.Count;
                var locstr = App.ActiveSession.LocDefinitions.First(ld => ld.CameraPairId == cp.Id).LocationName.ToString();


                // A frame counts as found when at least three of the pair's ensembles report
                // EnsembleFound.
                var is_found = App.ActiveSession.ActiveAcquisition.EnsembleCollection.Where(ens =>
                                        ens.LinkedCameraId == cp.Id).Where(x => x.EnsembleFound).Count() >= 3 ? true : false;

                //for all in location, do seperate processing
                foreach(var tg in App.ActiveSession.ActiveAcquisition.TrackerGroupCollection.Where(tgc =>
                                        App.ActiveSession.LocDefinitions.First(ld => ld.CameraPairId == cp.Id).TrackerGroupIds.Contains(tgc.Id)))
                {

                    // Structured and structured-starburst groups are sorted only in frames counted
                    // as found, using the ensembles of their own trackers.
                    if ((tg.Type == TrackerGroupType.Structured || tg.Type == TrackerGroupType.StructuredStarburst) && is_found)
                        App.ActiveSession.ActiveAcquisition.SortStarBurstEnsembles(App.ActiveSession.ActiveAcquisition.EnsembleCollection.Where(ens =>
                                        ens.LinkedCameraId == cp.Id && tg.ListOfTrackerID.Contains(ens.LinkedTrackerId)).ToList());
                }

                // Names the status file as zero-padded number, location and found flag, e.g.
                // "0003_{location}_True.xml", written through the location definition.
                App.ActiveSession.LocDefinitions.First(ld => ld.CameraPairId == cp.Id).SaveProcessedStatus(xmlpath, i.ToString().PadLeft(4, '0') + "_" + locstr + "_" + is_found+".xml", cp);
            }));
        }
        /// <summary>
        /// Initializes a new import. Reads the location values from the imported filename
        /// </summary>
        /// <param name="sortedFiles"></param>
        /// <param name="locString"></param>
        /// <param name="filename"></param>

        private void InitializeImporting(List<System.IO.FileInfo> sortedFiles, string locString, string filename)
        {
            // Loads one measured XML and applies its per-ensemble search region, found region and
            // threshold to the active acquisition.
            XmlDocument doc = new XmlDocument();
            doc.Load(filename);
            Acquisition acq = App.ActiveSession.ActiveAcquisition;
            // Scans the children of the document's second top-level node; only "ClusterASer" and
            // "ClusterBSer" elements are used.
            foreach (XmlElement element in doc.ChildNodes[1].ChildNodes)
            {
                //for 1 cam
                if (element.Name == "ClusterASer")
                {
                    //dictionary[cam id], ROI A1, Thresh A1, and Tracker ID A1, offset
                    foreach (XmlElement i in element.ChildNodes)
                    {
                        // In each entry, child 0 holds the camera pair id, child 1 the cluster
                        // data and child 2 the tracker id; Guid parsing throws on malformed text.
                        Guid TrackerID = new Guid(i.ChildNodes[2].InnerText);
                        Guid CameraPairID = new Guid(i.ChildNodes[0].InnerText);
                        var search = i.ChildNodes[1].ChildNodes;
                        int xoffset = 0;
                        int yoffset = 0;
                        // Rectangles read X from child 2, Y from child 3, width from child 1 and
                        // height from child 0; for camera A, X is reduced by the hardware ROI
                        // offset.
                        Rectangle searchRect = new Rectangle(
                                         Convert.ToInt32(search[2].ChildNodes[2].InnerText) - App.HardwareInterface.GetROIOffset(),
                                         Convert.ToInt32(search[2].ChildNodes[3].InnerText),
                                         Convert.ToInt32(search[2].ChildNodes[1].InnerText),
                                         Convert.ToInt32(search[2].ChildNodes[0].InnerText));

                        Rectangle foundRect = new Rectangle(
                                         Convert.ToInt32(search[4].ChildNodes[2].InnerText) - App.HardwareInterface.GetROIOffset(),
                                         Convert.ToInt32(search[4].ChildNodes[3].InnerText),
                                         Convert.ToInt32(search[4].ChildNodes[1].InnerText),
                                         Convert.ToInt32(search[4].ChildNodes[0].InnerText));
                        // The threshold is read from child 13 of the cluster's fourth element.
                        int thresh = Convert.ToInt32(search[3].ChildNodes[13].InnerText);
                        try
                        {
                            // Exactly one ensemble is expected per tracker and camera pair; First
                            // throws InvalidOperationException when none matches, which is raised
                            // again for ImportImages to report.
                            Ensemble ens = acq.EnsembleCollection.Where(e => e.LinkedTrackerId == TrackerID && e.LinkedCameraId == CameraPairID).First();
                            ens.ClusterA.SearchRegion = searchRect;
                            ens.ClusterA.FoundRegion = foundRect;
                            ens.ClusterA.ProcessorSettings.Threshold = thresh;
                            // Only the first entry per camera pair is kept; the stored offset is
                            // (0, 0) because xoffset and yoffset are not changed.
                            if (!offsetdictA.Keys.Contains(CameraPairID))
                                offsetdictA.Add(CameraPairID, new Point2D(xoffset, yoffset));
                        }
                        catch (InvalidOperationException)
                        {
                            throw new InvalidOperationException();
                        }


                    }
                }
                else if (element.Name == "ClusterBSer")
                {
                    // Same layout as the camera A entries, applied to cluster B.
                    foreach (XmlElement i in element.ChildNodes)
                    {
                        Guid TrackerID = new Guid(i.ChildNodes[2].InnerText);
                        Guid CameraPairID = new Guid(i.ChildNodes[0].InnerText);
                        var search = i.ChildNodes[1].ChildNodes;
                        int xoffset = 0;
                        int yoffset = 0;
                        // Camera B rectangles keep their X as read, with nothing subtracted.
                        Rectangle searchRect = new Rectangle(
                                         Convert.ToInt32(search[2].ChildNodes[2].InnerText) - 0,
                                         Convert.ToInt32(search[2].ChildNodes[3].InnerText),
                                         Convert.ToInt32(search[2].ChildNodes[1].InnerText),
                                         Convert.ToInt32(search[2].ChildNodes[0].InnerText));

                        Rectangle foundRect = new Rectangle(
                                         Convert.ToInt32(search[4].ChildNodes[2].InnerText) - 0,
                                         Convert.ToInt32(search[4].ChildNodes[3].InnerText),
                                         Convert.ToInt32(search[4].ChildNodes[1].InnerText),
                                         Convert.ToInt32(search[4].ChildNodes[0].InnerText));
                        int thresh = Convert.ToInt32(search[3].ChildNodes[13].InnerText);
                        try
                        {
                            Ensemble ens = acq.EnsembleCollection.Where(e => e.LinkedTrackerId == TrackerID && e.LinkedCameraId == CameraPairID).First();
                            ens.ClusterB.SearchRegion = searchRect;
                            ens.ClusterB.FoundRegion = foundRect;
                            ens.ClusterB.ProcessorSettings.Threshold = thresh;
                            // Filled on the same first-entry rule as offsetdictA.
                            if (!offsetdictB.Keys.Contains(CameraPairID))
                                offsetdictB.Add(CameraPairID, new Point2D(xoffset, yoffset));
                        }
                        catch (InvalidOperationException)
                        {
                            throw new InvalidOperationException();
                        }
                    }
                }
            }
        }

        private void SetIsTrackingText(bool isTracking) => TrackingTxt = isTracking ? "Stop Tracking" : "Start Tracking";
        /// <summary>
        /// Button label follows the recording state.
        /// </summary>
        private void SetIsRecordingText(bool isRecording)
        {
            RecordingTxt = isRecording ? "Stop Recording" : "Start Recording";
        }

        /// <summary>
        /// Navigation is disabled while a recording runs, so the saved results cannot go to a
        /// different selection.
        /// </summary>
        private bool CanChangeSelectedMeasurement()
        {
            if (RecordingStatusViewModel.IsRecording)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires a selection and an active session.
        /// </summary>
        private bool CanClearData()
        {
            if (SelectedMeasurement == null)
                return false;

            var session = App.ActiveSession;
            if (session == null)
                return false;

            var selMeasCombName = SelectedMeasurement.ProcMeasTemplate.GetCombinedName(App.PROC_MEAS_NAME_SEPARATOR);
            var m = session.ActiveMeasurements.FirstOrDefault(x => x.CombinedName.Equals(selMeasCombName, StringComparison.OrdinalIgnoreCase));
            // Enabled by recorded results, while ClearData itself acts on DataPresent; a
            // measurement with results but no successfully saved data file enables the button yet
            // clears nothing.
            if (m == null || m.ResultsList == null || m.ResultsList.Count == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
                
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Every 100 ms each column refreshes its UI properties.
        /// </summary>
        private void OnUiTimerTick(object sender, EventArgs e)
        {
            foreach (var dcvm in DriveViewColumns)
            {
                dcvm.RefreshUIProperties();
            }


            // HasData has no change source of its own, so it is re-raised on each tick.
            OnPropertyChanged(nameof(this.HasData));
        }

        /// <summary>
        /// Used to label saved data files; None and any value not listed give "N/A".
        /// </summary>
        private string LocationEnumToStr(LocationEnum value)
        {
            switch (value)
            {
                case LocationEnum.None:
                    return "N/A";
                case LocationEnum.Engine:
                    return "Engine";
                case LocationEnum.FrontLeftWheel:
                    return "Front Left Wheel";
                case LocationEnum.FrontRightWheel:
                    return "Front Right Wheel";
                case LocationEnum.RearLeftWheel:
                    return "Rear Left Wheel";
                case LocationEnum.RearRightWheel:
                    return "Rear Right Wheel";
                default:
                    return "N/A";
            }
        }

        private void AutoIncrementAndNavToNext()
        {
            var lstMeas = App.ActiveSession.ActiveMeasurementNames.Select(pmt => pmt.MeasurementName).ToList();
            var measName = NameUtilities.GetNextAutoIncName("Run", lstMeas);
            var pmt = new ProcMeasTemplate("Default Sequence", measName);
            App.ActiveSession.ActiveMeasurementNames.Add(pmt);

            var pmtVm = new ProcMeasTemplateViewModel(pmt);
            ActiveMeasurements.Add(pmtVm);
            var proc = App.Procedures.FirstOrDefault(p => p.Name.Equals("Default Sequence"));
            proc.AddMeasurement(measName);
            NavToNextTest();
        }

        /// <summary>
        /// Runs the recording toggle for a hardware trigger press.
        /// </summary>
        private void HardwareInterface_ButtonPressed(object sender, EventArgs e)
        {
            if (ToggleRecordingCommand.CanExecute(null))
            {
                // Invoke marshals to the UI thread and blocks the raising thread until the command
                // has been started.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ToggleRecordingCommand.Execute(null);
                }));
            }
        }
        #endregion
    }
}
