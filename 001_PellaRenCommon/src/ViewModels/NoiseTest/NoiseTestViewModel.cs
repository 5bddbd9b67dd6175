/*
 * Runs a noise test on one tracker group. ReloadData builds one NoiseColumnViewModel for each
 * tracker group definition that the active session's locations reference, and it keeps the earlier
 * column selection by matching header text. TestTrackerGroup samples the selected group for five
 * seconds and stores per-tracker noise figures on that group's definition view model.
 * CanTestTrackerGroup guards the test command. It is switched off at the start and back on at
 * every exit, and its setter marshals the CanExecute refresh to the UI dispatcher, because the
 * sampling part runs inside Task.Run.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MathNet.Numerics.Statistics; 

namespace PellaRen.Common.ViewModels.NoiseTest
{
    public class NoiseTestViewModel : BindableBase
    {
        ObservableCollection<NoiseColumnViewModel> _tgNoiseColumns;
        /// <summary>
        /// The setter compares references, so assigning the same instance raises nothing;
        /// TestTrackerGroup raises this property itself after it updates results inside the
        /// existing columns.
        /// </summary>
        public ObservableCollection<NoiseColumnViewModel> TGNoiseColumn
        {
            get
            {
                return _tgNoiseColumns;
            }
            set
            {
                if (_tgNoiseColumns != value)
                {
                    _tgNoiseColumns = value;

                    OnPropertyChanged(nameof(TGNoiseColumn));
                }
            }
        }

        string _testProgressText;
        public string TestProgressText
        {
            get
            {
                return _testProgressText;
            }
            set
            {
                SetValue(ref _testProgressText, value);
            }
        }

        /// <summary>
        /// Returns Reference when there are no columns or none is selected, otherwise the selected
        /// column's type. Read-only: views learn of changes only through ColumnViewSelected.
        /// </summary>
        public TrackerGroupType SelectedColTGType
        {
            get
            {
                if (TGNoiseColumn == null || TGNoiseColumn.Count == 0)
                {
                    return TrackerGroupType.Reference;
                }

                return TGNoiseColumn.FirstOrDefault(tgrc => tgrc.IsSelected) == null
                    ? TrackerGroupType.Reference
                    : TGNoiseColumn.FirstOrDefault(tgrc => tgrc.IsSelected).TrackerGroupType;
            }
        }

        bool _testInProgress = false;
        public bool TestInProgress
        {
            get
            {
                return _testInProgress;
            }
            set
            {
                SetValue(ref _testInProgress, value);
            }
        }

        bool _canTestTrackerGroup;
        public bool CanTestTrackerGroup
        {
            get
            {
                return _canTestTrackerGroup;
            }
            set
            {
                SetValue(ref _canTestTrackerGroup, value);

                // Dispatcher.Invoke runs the delegate on the UI thread and waits for it. This
                // allows the setter to be called from the Task.Run thread in TestTrackerGroup. It
                // also needs Application.Current, so even the constructor requires a running WPF
                // application.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    TestNoiseCommand.RaiseCanExecuteChanged();
                });
            }
        }

        bool _isPerfOperation;
        public bool IsPerfOperation
        {
            get
            {
                return _isPerfOperation;
            }
            set
            {
                SetValue(ref _isPerfOperation, value);
            }
        }

        /// <summary>
        /// CanExecute reads CanTestTrackerGroup. The async lambda lets the command return at the
        /// first await while the test continues.
        /// </summary>
        public RelayCommand TestNoiseCommand
        {
            get
            {
                return new RelayCommand(async () => {
                    await TestTrackerGroup();
                }, () => CanTestTrackerGroup);

            }
        }
        public RelayCommand ColumnSelectedCommand
        {
            get
            {
                return new RelayCommand(ColumnViewSelected);
            }
        }

        public NoiseTestViewModel()
        {
            CanTestTrackerGroup = true;
        }

        /// <summary>
        /// Initialize the header columns and tracker group grid data
        /// </summary>
        public void ReloadData()
        {
            // Groups location names by tracker group definition. For example, if locations A and B
            // both list group G's id, G maps to [A, B] and yields one column. Ids with no matching
            // definition are skipped, and a session with no matches produces an empty column list.
            List<TrackerGroupDefinition> tracker_groups = new List<TrackerGroupDefinition>(); 
            Dictionary<TrackerGroupDefinition, List<string>> location_names = new Dictionary<TrackerGroupDefinition, List<string>>();

            // get column selected to preserve it when refreshing
            string selectedColHeader = "";
            // Keeps the header text rather than the column object, because the columns are rebuilt
            // below. After the rebuild, the column with the same header is selected again; if none
            // matches, including when the empty string means nothing was selected, the first
            // column is selected.
            if (TGNoiseColumn != null && TGNoiseColumn.Count > 0 && TGNoiseColumn.Any(tgrc => tgrc.IsSelected))
                selectedColHeader = TGNoiseColumn.First(tgrc => tgrc.IsSelected).HeaderText;

            //populate tracker group and location name list
            if (App.ActiveSession == null)
            {
                // With no active session the grid is emptied and no column is selected, so
                // SelectedColTGType falls back to Reference.
                TGNoiseColumn = new ObservableCollection<NoiseColumnViewModel>();
            }
            else
            {
                foreach (LocationDefinition lDef in App.ActiveSession.LocDefinitions)
                {
                    // Names are added in location order, so each column's list follows the
                    // session's location order.
                    foreach (System.Guid trgId in lDef.TrackerGroupIds)
                    {
                        TrackerGroupDefinition tgdef = App.ActiveSession.TGDefinitions.FirstOrDefault(tgd => tgd.TrackerGroupId == trgId);
                        if (tgdef != null)
                        {
                            if (location_names.ContainsKey(tgdef))
                            {
                                location_names[tgdef].Add(lDef.GetLocationNameStr());
                            }
                            else
                            {
                                location_names.Add(tgdef, new List<string> { lDef.GetLocationNameStr() });
                            }
                        }
                    }
                }
                
                //Create the columns for the verification grid table here
                var columns = location_names.Select(kvp => new NoiseColumnViewModel(kvp.Key, kvp.Value));

                //Populate TGNoiseColumns Observable collection
                TGNoiseColumn = new ObservableCollection<NoiseColumnViewModel>(columns);

                //reselect the same column or just select the first column each time a new session is opened or created
                if(TGNoiseColumn != null && TGNoiseColumn.Count > 0 && !(TGNoiseColumn.Any(tgrc => tgrc.HeaderText == selectedColHeader)))
                    TGNoiseColumn.First().IsSelected = true;
                else if(TGNoiseColumn != null && TGNoiseColumn.Count > 0 && TGNoiseColumn.Any(tgrc => tgrc.HeaderText == selectedColHeader))
                    TGNoiseColumn.First(tgrc => tgrc.HeaderText == selectedColHeader).IsSelected = true;

            }

            //notify the type of the selected column
            ColumnViewSelected();
        }

        public async Task TestTrackerGroup()
        {
            // Disabled for the whole run; each early return below turns it back on before
            // returning.
            CanTestTrackerGroup = false;
            Session activeSession = App.ActiveSession;

            // TGNoiseColumn is null until ReloadData or an assignment sets it, so ReloadData must
            // run before a test.
            NoiseColumnViewModel tgNoiseCol = TGNoiseColumn.FirstOrDefault(tgnc => tgnc.IsSelected);
            if (tgNoiseCol == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("No Tracker Group", "Please select the tracker group you would like to test");
                WindowsBlurringEffects.UnBlurr();

                CanTestTrackerGroup = true;
                return;
            }

            TGDefinitionViewModel tgDefinitionVM = tgNoiseCol.TrackerGroupDefinition;
            TrackerGroupType trackerGroupType = tgNoiseCol.TrackerGroupType;

            // Uses the first location that lists this group's id. locDefinition is used without a
            // null check, which holds for columns built by ReloadData, since each of them comes
            // from a location's id list.
            LocationDefinition locDefinition = activeSession.LocDefinitions.FirstOrDefault(ldef => ldef.TrackerGroupIds.Contains(tgDefinitionVM.TrackerGroupDefinition.TrackerGroupId));
            CameraPair cameraPairWithTG = App.CameraPairs.FirstOrDefault(cp => cp.Id == locDefinition.CameraPairId);
            if (cameraPairWithTG == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("No Camera Pair", $"Cannot find the camera pair associated with the location the Tracker Group is on. Camera Pair ID: {locDefinition.CameraPairId}");
                WindowsBlurringEffects.UnBlurr();

                CanTestTrackerGroup = true;
                return;
            }
            if (cameraPairWithTG.IsCalibrated == false)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Camera Pair Not Calibrated", $"Cannot perform Tracker Group Verification with an UNCALIBRATED Camera Pair : {cameraPairWithTG.Name}");
                WindowsBlurringEffects.UnBlurr();

                CanTestTrackerGroup = true;
                return;
            }

            // This wait runs before the first await, so it runs on the caller's thread, which for
            // the command is the UI thread.
            App.ActiveSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();
            TrackerGroupAlignmentOptionType tgAlignmentConvention = tgDefinitionVM.AlignmentOptionType;
            TrackerGroup trackerGroup = App.TrackerGroups.FirstOrDefault(tg => tg.Id == tgDefinitionVM.TrackerGroupDefinition.TrackerGroupId);
            if (trackerGroup == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Verify Tracker Group", "Verification failed, could not locate tracker group data.");
                WindowsBlurringEffects.UnBlurr();

                CanTestTrackerGroup = true;
                return;
            }

            // The folder for this session, location and group is deleted with its contents, so the
            // sampler starts from an empty folder on every run.
            var noiseImgDir = Path.Combine(App.SESSIONS_PATH, App.ActiveSession.Name, App.VERIFY_NOM_IMGS_FOLDER_NAME, locDefinition.GetLocationNameStr(), trackerGroup.Name);
            if (Directory.Exists(noiseImgDir))
            {
                Directory.Delete(noiseImgDir, true);
            }
            // The sampler gets the session's acquisition, the cleared folder and the
            // App.Current.SaveImagesAuto setting.
            Sampler sampler = new Sampler(activeSession.ActiveAcquisition, noiseImgDir, App.Current.SaveImagesAuto);
            TakeMeasurementResult measurementResult = new TakeMeasurementResult();

            //run frame collection in background to prevent UI froze
            await Task.Run(() =>
            {
                // From here on, the property setters run on a pool thread rather than the UI
                // thread.
                TestInProgress = true;
                TestProgressText = "Acquiring samples for Noise evaluation...";
                activeSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();

                //sample tracker for 5 seconds
                measurementResult = sampler.TakeNoiseMeasurement(new TimeSpan(0, 0, 5), trackerGroup, tgDefinitionVM.TrackerGroupDefinition, 50);
                
                // The sample span is five seconds, built as new TimeSpan(0, 0, 5), and 50 is
                // passed as the last argument. The statistics step runs only for a passed result,
                // after pending acquisition tasks have finished again.
                if (measurementResult.Passed)
                {
                    activeSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();

                    // calculate noise results
                    CalculateNoiseResults(trackerGroup, tgDefinitionVM, cameraPairWithTG.Id, measurementResult);
                }
                else
                {
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Noise Test", "Failed collecting samples of tracker group");
                    WindowsBlurringEffects.UnBlurr();

                    // The failure path resets the progress text, the busy flag and the enabled
                    // flag before it leaves the lambda, so the outer await completes normally.
                    TestProgressText = null;
                    TestInProgress = false;
                    CanTestTrackerGroup = true;
                    return;
                }
                

                TestProgressText = null;
                TestInProgress = false;
                CanTestTrackerGroup = true;

                // The results went into a column that already exists, so the collection reference
                // has not changed; the notification is raised here on the UI thread so views
                // re-read the columns.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    OnPropertyChanged(nameof(TGNoiseColumn));
                });
            });
        }

        /// <summary>
        /// For each tracker id and its sampled positions, reports twice the sample standard
        /// deviation of X, Y and Z, rounded to two decimals. For example, X values 1.0, 1.2 and 1.4
        /// have a mean of 1.2 and a standard deviation of sqrt(0.08 / 2) = 0.2, which is reported
        /// as 0.4.
        /// </summary>
        private void CalculateNoiseResults(TrackerGroup trackerGroup, TGDefinitionViewModel tgDefinitionVM, Guid camPairId, TakeMeasurementResult measurementResult)
        {
            List<TrackerNoiseResults> noiseResults = new List<TrackerNoiseResults>();

            foreach (var item in measurementResult.TrackerTrackerPositions)
            {
                // calculate number of rows for our point list
                int rowCount = item.Value.Count();

                // calculate standard dev for each tracker
                double xSD = Math.Round(Statistics.StandardDeviation(item.Value.Select(x => x.X).DefaultIfEmpty()) * 2, 2);
                // DefaultIfEmpty turns an empty position list into a single 0. MathNet gives NaN
                // for a sample standard deviation of fewer than two values, so a tracker with zero
                // or one position reports NaN.
                double ySD = Math.Round(Statistics.StandardDeviation(item.Value.Select(y => y.Y).DefaultIfEmpty()) * 2, 2);
                double zSD = Math.Round(Statistics.StandardDeviation(item.Value.Select(z => z.Z).DefaultIfEmpty()) * 2, 2);

                // get current tracker name
                Models.Tracker cur = App.ActiveSession.ActiveAcquisition.TrackerCollection.First(x => x.Id == item.Key);
                // The tracker is found with First, which throws if the acquisition has no tracker
                // with that id. Cloud groups name each tracker through TrackedObjectName.Get;
                // other group types use the tracker's own name.
                string curName;
                if (trackerGroup.Type == TrackerGroupType.Cloud)
                {
                    curName = TrackedObjectName.Get(cur, trackerGroup, tgDefinitionVM.TrackerGroupDefinition);
                }
                else
                {
                    curName = cur.Name;
                }
                noiseResults.Add(new TrackerNoiseResults(xSD, ySD, zSD, curName, item.Key));
            }

            // Replaces the definition view model's result collection with a new instance. This
            // runs on the pool thread inside TestTrackerGroup.
            tgDefinitionVM.TrackerGroupNoiseResult
                = new ObservableCollection<TrackerNoiseResults>(noiseResults);

        }

        /// <summary>
        /// Runs from ColumnSelectedCommand and at the end of ReloadData, so bindings re-read
        /// SelectedColTGType, which has no setter to notify on its own.
        /// </summary>
        private void ColumnViewSelected()
        {
            OnPropertyChanged(nameof(SelectedColTGType));
        }

        private void RefreshTestNoiseCommand()
        {
            TestNoiseCommand.RaiseCanExecuteChanged();
        }
    }
}
