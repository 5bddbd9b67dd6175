/*
 * Coordinates the results screen, which holds an overview tab backed by ResultColumnsViewModel, a
 * graph tab backed by GraphViewModel, and a shared settings view model. ReloadData refreshes both
 * tabs. SubscribeAllEventListeners wires both tabs' selection events to one handler, which copies
 * the selected measurement's combined name from the tab that changed to the other;
 * UnsubscribeAllEventListeners detaches the same pairs. ExportResultsData runs on a background
 * task and writes one semicolon-separated CSV per recorded data file of each active measurement
 * into a per-session exports folder. It reports progress through ExportInProgress and
 * ExportProgressText.
 */
using EZMetrology.MVVM;
using System.Collections.Generic;
using System.Linq;
using PellaRen.Common.Models;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Xpf.Core;
using EZMetrology.Debugging;
using PellaRen.Common.Managers;
using PellaRen.Common.Utilities;
using GalaSoft.MvvmLight.CommandWpf;

namespace PellaRen.Common.ViewModels
{
    public class ResultViewModel : BindableBase
    {
        #region Result Page Properties

        private TabPageViewModel<ResultColumnsViewModel> _resultPageTab;
        public TabPageViewModel<ResultColumnsViewModel> ResultPageTab
        {
            get => _resultPageTab;
            set => SetValue(ref _resultPageTab, value);
        }

        private TabPageViewModel<GraphViewModel> _graphPageTab;
        public TabPageViewModel<GraphViewModel> GraphPageTab
        {
            get => _graphPageTab;
            set => SetValue(ref _graphPageTab, value);
        }

        /// <summary>
        /// Set true at the start of an export, and false at its end or when the exports directory
        /// cannot be created.
        /// </summary>
        private bool _exportInProgress;
        public bool ExportInProgress
        {
            get => _exportInProgress;
            set => SetValue(ref _exportInProgress, value);
        }

        private string _exportProgressText;

        public string ExportProgressText
        {
            get => _exportProgressText;
            set => SetValue(ref _exportProgressText, value);
        }

        /// <summary>
        /// A new command object is created on every read of this property, and the export work runs
        /// on a thread-pool task rather than the UI thread.
        /// </summary>
        public RelayCommand ExportResultsCommand => new RelayCommand(async () =>
        {
            await Task.Run(() => ExportResultsData());
        }, false);

        public RelayCommand ClearActiveDataCommand => new RelayCommand(ClearActiveData, false);

        private int _selectedTabIndex;

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // Only a different index is stored, so selecting the current tab again raises no
                // change notification.
                if (value != _selectedTabIndex) SetValue(ref _selectedTabIndex, value);
            }
        }


        /// <summary>
        /// The same list instance is handed to GraphViewModel in the constructor; this class never
        /// adds to it itself.
        /// </summary>
        private List<DataModel> _resultsCache;

        #endregion

        #region Share Settings Tab Properties

        private AppSettingsViewModel _shareSettingsTabVM;
        public AppSettingsViewModel SharedSettingsTabVM
        {
            get => _shareSettingsTabVM;
            set => SetValue(ref _shareSettingsTabVM, value);
        }

        #endregion

        #region Constructors

        public ResultViewModel()
        {
            _resultsCache = new List<DataModel>();
            var resultsColsVm = new ResultColumnsViewModel();
            ResultPageTab = new TabPageViewModel<ResultColumnsViewModel>("Overview", resultsColsVm);

            var graphVm = new GraphViewModel(_resultsCache);
            GraphPageTab = new TabPageViewModel<GraphViewModel>("Graphs", graphVm);

            SharedSettingsTabVM = new AppSettingsViewModel(App.Current);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Reads measurement folders under App.SESSIONS_PATH and writes CSVs under
        /// App.MEASUREMENT_EXPORTS_PATH in a folder named after the session. Files that fail to
        /// load are skipped. An IOException or any other error stops the remaining files of that
        /// measurement only, shows a message and moves on to the next measurement. The completion
        /// message appears at the end in every case except a failed directory creation.
        /// </summary>
        public Task ExportResultsData()
        {
            return Task.Run(() =>
            {
                ExportInProgress = true;
                ExportProgressText = "Exporting...";
                var session = App.ActiveSession;

                string sessExpDir = Path.Combine(App.MEASUREMENT_EXPORTS_PATH, session.Name);
                bool createdSessExports = CreateSessionExportsDirectory(sessExpDir);
                // On failure the helper has already reset the progress state and told the user, so
                // the task simply ends.
                if (!createdSessExports) return;

                FileManager fileManager = new FileManager();

                // files with invalid formats or xml errors
                List<String> invalidXmlFiles = new List<String>();

                // current sample time value, captured in for loop
                long sampleTime = 0;
                // time value of very first sample, captured at the very beginning of recording - by index 0
                // assigned values initially to avoid warnings
                long initial_sample_time_h = 0;
                long initial_sample_time_ms = 0;

                // actual elapsed time in recording, for example for first sample the elapsed time would be at 0 ms
                long elapsed_millis = 0;

                // The time variables declared above are reassigned for each file, so every CSV's
                // times start at 0 for its own first sample.
                foreach (Measurement measurement in App.ActiveSession.ActiveMeasurements)
                {
                    StringBuilder builder = new StringBuilder();
                    var measPath = Path.Combine(App.SESSIONS_PATH, session.Name, measurement.CombinedName);
                    if (!Directory.Exists(measPath)) continue;

                    // The measurement's own CombinedName.xml is excluded, ignoring case; every
                    // other XML file at the top level of the folder is treated as recorded data.
                    var files = Directory.EnumerateFiles(measPath, "*.xml", SearchOption.TopDirectoryOnly)
                        .Where(f => !f.Equals(Path.Combine(measPath, measurement.CombinedName + ".xml"),
                            StringComparison.OrdinalIgnoreCase));

                    if (!files.Any()) continue;
                    try
                    {
                        foreach (var file in files)
                        {
                            DataModel data;
                            var fullPath = Path.Combine(measPath, file);

                            try
                            {
                                data = fileManager.LoadFromXml<DataModel>(fullPath);

                                foreach (var sample in data.Samples)
                                {
                                    // Derived 3D values are computed right after loading, because
                                    // the CSV rows below read ThreeDPosition and ThreeDAngle.
                                    sample.GenerateThreeDVals();
                                }
                            }
                            catch (Exception)
                            {
                                // Assume invalid xml file, add to list
                                invalidXmlFiles.Add(file);
                                continue;
                            }

                            // A file without samples produces no CSV. This check also guarantees
                            // that Samples[0] exists for the time base below.
                            if (!data.Samples.Any()) continue;

                            // get SampleData for extracting headers
                            string trackerGroupName = "?";
                            var t = App.TrackerGroups.FirstOrDefault(tg => tg.Id == data.TrackerGroupId);
                            var r = measurement.ResultsList.FirstOrDefault(res => res.Id == data.ResultId);

                            // The name comes from the matching result first, then the tracker
                            // group, and otherwise "Default", so the "?" initial value is always
                            // replaced.
                            if (r != null)
                            {
                                trackerGroupName = r.Name;
                            }
                            else if(t != null)
                            {
                                trackerGroupName = t.Name;
                            }
                            else trackerGroupName = "Default";

                            // StreamWriter(path) creates the file or overwrites an existing one,
                            // so two data files that resolve to the same measurement and tracker
                            // group name end up in one path and the later file's content remains.
                            string filePath = Path.Combine(sessExpDir, measurement.CombinedName + "_" + trackerGroupName + ".csv");
                            using (var saveFile = new StreamWriter(filePath))
                            {
                                // The first line declares ';' as the separator for spreadsheet
                                // programs that honour it. This header stays in the builder and
                                // reaches the file together with the first sample row, because the
                                // builder is only written inside the sample loop.
                                builder.Append("sep=;\n");
                                builder.Append(session.Name).Append(";").Append(data.LocationName).Append(";").Append(trackerGroupName).Append(";");
                                builder.Append("Comments: ").Append(session.Comments).Append(";")
                                    .Append(data.TimeStamp.ToString()).Append("\n");

                                // The angle column names depend on the tracker group type:
                                // roll/pitch/yaw for FreeForm, camber/spin/steer for both
                                // structured types, and Rx/Ry/Rz for any other type or when no
                                // tracker group was found.
                                if (t?.Type == TrackerGroupType.FreeForm)
                                {
                                    builder.Append("T(ms);X(mm);Y(mm);Z(mm);Roll(deg);Pitch(deg);Yaw(deg)\n");
                                }
                                else if(t?.Type == TrackerGroupType.Structured || t?.Type == TrackerGroupType.StructuredStarburst)
                                {
                                    builder.Append("T(ms);X(mm);Y(mm);Z(mm);Camber(deg);Spin(deg);Steer(deg)\n");
                                }
                                else{
                                    builder.Append("T(ms);X(mm);Y(mm);Z(mm);Rx(deg);Ry(deg);Rz(deg)\n");
                                }
                                
                                initial_sample_time_h = data.Samples[0].Time.Hour;
                                // calculate minute to millisecond and add seconds to milliseconds
                                // millisecond value will already be in milliseconds
                                // subtract ms value with first sample ms value because we will always subtract
                                // the first sample from all other samples.

                                initial_sample_time_ms =
                                    data.Samples[0].Time.Minute * 60000 + data.Samples[0].Time.Second * 1000 +
                                    data.Samples[0].Time.Millisecond;

                                foreach (Sample sample in data.Samples)
                                {
                                    sampleTime = sample.Time.Hour;

                                    // Hours are taken modulo 24, so a recording that crosses
                                    // midnight still gives positive times. For example, a first
                                    // sample at 23:59:59.500 gives an initial value of
                                    // 59*60000+59*1000+500 = 3599500. A sample at 00:00:00.250
                                    // then gives ((0-23+24)%24)*3600000 + 250 - 3599500 = 750 ms.
                                    elapsed_millis =
                                        ((sampleTime - initial_sample_time_h + 24) % 24) * 3600000 +
                                        (sample.Time.Minute * 60000 + sample.Time.Second * 1000 +
                                         sample.Time.Millisecond) - initial_sample_time_ms;

                                    builder.Append(elapsed_millis).Append(";");
                                    builder.Append(sample.ThreeDPosition.X).Append(";")
                                        .Append(sample.ThreeDPosition.Y).Append(";").Append(sample.ThreeDPosition.Z)
                                        .Append(";");

                                    //Add Axis-Angle values or Euler Angles
                                    if (sample.ThreeDAngle != null)
                                    {
                                        // Angles are converted from radians to degrees for output.
                                        // A sample without ThreeDAngle gets three zero angles, so
                                        // every row keeps seven columns.
                                        builder.Append(AngleUtilities.RadiansToDegreeForOutput(sample.ThreeDAngle.Rx)).Append(";").Append(AngleUtilities.RadiansToDegreeForOutput(sample.ThreeDAngle.Ry)).Append(";").Append(AngleUtilities.RadiansToDegreeForOutput(sample.ThreeDAngle.Rz)).Append(";");
                                    }
                                    else
                                    {
                                        builder.Append("0").Append(";").Append("0").Append(";").Append("0").Append(";");
                                    }

                                    builder.Append("\n");

                                    // Each row is written and the builder cleared, so the builder
                                    // never holds more than the header and one row.
                                    saveFile.Write(builder.ToString());
                                    builder.Clear();
                                }

                                // A blank line ends each CSV.
                                saveFile.Write("\n");
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        // This catch covers the whole measurement: its files not yet written are
                        // skipped, and the outer loop continues with the next measurement.
                        WindowsBlurringEffects.Blurr(); // apply blur effect to background windows before dialog is shown
                        MainViewModel.ShowMessage("Unable To Access File",
                            "File is open in another program, please close the file and try again.");
                        Logger.Log("ExportResultsData", LogType.Error, ex); // log IO error
                        Console.WriteLine(ex.Message);
                        WindowsBlurringEffects.UnBlurr(); // remove blur effect from background windows
                    }
                    catch (Exception ex)
                    {
                        WindowsBlurringEffects.Blurr(); // apply blur effect to background windows before dialog is shown
                        MainViewModel.ShowMessage("General Error", "Unable to write to the file, please try again.");
                        Logger.Log("ExportResultsData", LogType.Error, ex); // log general exception
                        Console.WriteLine(ex.Message);
                        WindowsBlurringEffects.UnBlurr(); // remove blur effect from background windows
                    }
                }

                // The progress state is reset before the completion dialog, which names the
                // exports folder even when some measurements hit an error.
                ExportProgressText = null;
                ExportInProgress = false;
                WindowsBlurringEffects.Blurr(); // apply blur effect to background windows before dialog is shown
                MainViewModel.ShowMessage("Export Results", "Export complete. Saved to: " + sessExpDir);
                WindowsBlurringEffects.UnBlurr(); // remove blur effect from background windows
            });
        }

        public void ClearActiveData()
        {
            if (SelectedTabIndex == 0)
            {
                ResultPageTab.ContentVM.ClearSelectedMeasData();
            }
            else
            {
                ResultPageTab.ContentVM.ClearSelectedMeasData();
            }

            // ClearSelectedMeasData already reloads the overview after a confirmed clear. This
            // call also refreshes the graph tab, and it runs even when nothing was cleared.
            ReloadData();
        }

        public void ReloadData()
        {
            // The graph tab reloads first. The overview's reload can then re-raise
            // SelectedResultRowChanged for the restored row, which, while subscribed, pushes that
            // selection to the already reloaded graph.
            GraphPageTab.ContentVM.ReloadData();
            ResultPageTab.ContentVM.ReloadData();
        }

        #endregion

        #region Events

        public void SubscribeAllEventListeners()
        {
            // Both events go to the same handler, which tells the sources apart by sender type.
            ResultPageTab.ContentVM.SelectedResultRowChanged += OnSelectedMeasurementChanged;
            GraphPageTab.ContentVM.SelectedMeasurementChanged += OnSelectedMeasurementChanged;
        }

        public void UnsubscribeAllEventListeners()
        {
            ResultPageTab.ContentVM.SelectedResultRowChanged -= OnSelectedMeasurementChanged;
            GraphPageTab.ContentVM.SelectedMeasurementChanged -= OnSelectedMeasurementChanged;
        }

        /// <summary>
        /// Creating a directory that already exists is not an error, so repeated exports reuse the
        /// folder. On failure it logs, tells the user and resets ExportInProgress and
        /// ExportProgressText before returning false, since the caller then exits without doing so.
        /// </summary>
        private bool CreateSessionExportsDirectory(string sessExpDir)
        {
            // create sessExpDir
            try
            {
                Directory.CreateDirectory(sessExpDir);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Log("Export Results Data: failed to create exports directory.", LogType.Error, ex);
                // Unable to create directory, exit this method.
                WindowsBlurringEffects.Blurr(); // apply blur effect to background windows before dialog is shown
                MainViewModel.ShowMessage("Export Failed",
                    "Could not create exports directory due to unauthorized access. Check file permissions for path: " +
                    App.MEASUREMENT_EXPORTS_PATH + " and try again.");
                WindowsBlurringEffects.UnBlurr(); // remove blur effect from background windows
                ExportInProgress = false;
                ExportProgressText = null;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("Export Results Data: failed to create exports directory.", LogType.Error, ex);
                WindowsBlurringEffects.Blurr(); // apply blur effect to background windows before dialog is shown
                MainViewModel.ShowMessage("Export Failed",
                    "An error occurred in creating the exports directory. Process aborted.");
                WindowsBlurringEffects.UnBlurr(); // remove blur effect from background windows
                ExportInProgress = false;
                ExportProgressText = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Senders of any other type are ignored. On the overview side, a null name clears the
        /// selection without raising SelectedResultRowChanged, so the update does not bounce back
        /// to the graph.
        /// </summary>
        private void OnSelectedMeasurementChanged(object sender, EventArgs e)
        {
            if (sender is ResultColumnsViewModel)
            {
                var currentMeasurementName = ResultPageTab.ContentVM.SelectedMeasResultRow?.MeasurementResultRow
                    ?.MeasProcCombinedName;
                GraphPageTab.ContentVM.UpdateSelectedMeasurement(currentMeasurementName);
            }
            else if (sender is GraphViewModel)
            {
                var currentMeasurementName = GraphPageTab.ContentVM.SelectedMeasurement?.Measurement?.CombinedName;
                ResultPageTab.ContentVM.UpdatedSelectedMeasResultRow(currentMeasurementName);
            }
        }

        #endregion
    }
}
