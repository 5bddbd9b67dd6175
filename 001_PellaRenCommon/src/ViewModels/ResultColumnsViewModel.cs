/*
 * Builds the data behind the results overview: a grid of measurements (rows) by tracker groups
 * (columns), plus a flat list of result rows with one row per measurement and tracker group
 * result. ReloadData rebuilds all three collections from App.TrackerGroups and the active session,
 * restores the previously selected row by its combined name and then raises DataReloaded.
 * Selection made through SelectedMeasResultRow raises SelectedResultRowChanged, whereas
 * UpdatedSelectedMeasResultRow changes it without that event, so another view can push its
 * selection here without an echo. ClearSelectedMeasData deletes the selected measurement's data
 * after confirmation and reloads.
 */
using EZMetrology.MVVM;
using System;
using System.Linq;
using PellaRen.Common.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using DevExpress.Xpf.Core;
using PellaRen.Common.Managers;
using PellaRen.Common.Utilities;

namespace PellaRen.Common.ViewModels
{
    public class ResultColumnsViewModel : BindableBase
    {
        #region Properties

        private ObservableCollection<TrackerGroupViewModel> _trackerGroups;
        public ObservableCollection<TrackerGroupViewModel> TrackerGroups
        {
            get => _trackerGroups;
            set => SetValue(ref _trackerGroups, value);
        }
        private ObservableCollection<MeasurementViewModel> _measurements;
        public ObservableCollection<MeasurementViewModel> Measurements
        {
            get => _measurements;
            set => SetValue(ref _measurements, value);
        }

        private ObservableCollection<MeasurementResultRowViewModel> _measurementResultRows;
        public ObservableCollection<MeasurementResultRowViewModel> MeasurementResultRows
        {
            get => _measurementResultRows;
            set => SetValue(ref _measurementResultRows, value);
        }

        private MeasurementResultRowViewModel _selectedMeasResultRow;
        public MeasurementResultRowViewModel SelectedMeasResultRow
        {
            get => _selectedMeasResultRow;
            set
            {
                // The event is raised on every assignment, whether or not the value differs. It
                // also fires when the new value is null, for example when ReloadData cannot find
                // the old row again.
                SetValue(ref _selectedMeasResultRow, value);
                OnSelectedResultRowChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// List of procedures and measurements that are visible
        /// </summary>
        private List<ProcMeasTemplate> _activeMeasurementNames;

        /// <summary>
        /// One grid row per measurement; this is 0 before the first ReloadData, while Measurements
        /// is still null.
        /// </summary>
        public int RowCount
        {
            get
            {
                int count = 0;
                if (Measurements == null) return count;
                count += Measurements.Count;
                return count;
            }
        }
        /// <summary>
        /// One grid column per tracker group, with the same 0 fallback before any reload.
        /// </summary>
        public int ColumnCount
        {
            get
            {
                int count = 0;
                if (TrackerGroups == null) return count;
                count += TrackerGroups.Count;
                return count;
            }
        }

        #endregion

        public ResultColumnsViewModel()
        {
        }

        /// <summary>
        /// Reload all the data based on current session
        /// </summary>
        public void ReloadData()
        {
            // Tracker groups come from the application rather than the session, so columns exist
            // even when no session is active.
            var tempTrackerGroups = App.TrackerGroups.Select(tg => new TrackerGroupViewModel(tg));
            TrackerGroups = new ObservableCollection<TrackerGroupViewModel>(tempTrackerGroups);

            if (App.ActiveSession != null)
            {
                var temp = App.ActiveSession.ActiveMeasurements.Select(m => new MeasurementViewModel(m));
                Measurements = new ObservableCollection<MeasurementViewModel>(temp);
                _activeMeasurementNames = App.ActiveSession.ActiveMeasurementNames.ToList();
            }
            else
            {
                // Without an active session the collections are set to empty rather than null, so
                // RowCount and the lookups below return 0 or null instead of failing.
                Measurements = new ObservableCollection<MeasurementViewModel>();
                _activeMeasurementNames = new List<ProcMeasTemplate>();
            }

            // Captured before the rows are replaced because the old row object belongs to the old
            // collection, so it is matched again by combined name. If no row with that name
            // survives, the selection becomes null.
            var prevSelMeaResultRow = SelectedMeasResultRow;
            var tempMeaResultRow = GenerateMeasResultRows();

            MeasurementResultRows = new ObservableCollection<MeasurementResultRowViewModel>(tempMeaResultRow);

            //Update selectedMeasResultRow after ResultRows property has changed
            if (prevSelMeaResultRow != null)
                SelectedMeasResultRow = MeasurementResultRows.FirstOrDefault(m =>
                    m.MeasProcCombinedName.Equals(prevSelMeaResultRow.MeasProcCombinedName));

            // Raised last, after the rows and the selection are settled.
            OnDataReloaded(EventArgs.Empty);
        }

        public void ClearSelectedMeasData()
        {
            // Without a selection the user is told and nothing is cleared.
            if (SelectedMeasResultRow == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Clear Active Data", "Select the measurement to clear the data from.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            // Get the measurement whose results were selected in Result Rows
            Measurement selAct_meas = App.ActiveSession.ActiveMeasurements.FirstOrDefault(m => m.CombinedName == SelectedMeasResultRow.MeasurementResultRow.MeasProcCombinedName);
            if(selAct_meas == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Clear Active Data", "Selected measurement does not exist in this session.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            string sessDir = Path.Combine((App.SESSIONS_PATH), App.ActiveSession.Name);
            WindowsBlurringEffects.Blurr(); // apply blur effect to background windows before dialog is shown
            // Only an explicit Yes clears the data; the blur is removed after the dialog in every
            // case.
            var dialogResult = DXMessageBox.Show("This process is irreversible, are you sure you want to clear all data associated with "
                + selAct_meas.GetProcedureName() + " " + selAct_meas.GetMeasurementName() + "?", "Clear Active Data",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (dialogResult == MessageBoxResult.Yes)
            {
                // The reload afterwards rebuilds the grid and result rows so the cleared results
                // disappear from the view.
                selAct_meas.ClearAllData(sessDir, selAct_meas.CombinedName);
                ReloadData();
            }
            WindowsBlurringEffects.UnBlurr(); // remove blur effect from background windows
        }

        /// <summary>
        /// row indexes Measurements and col indexes TrackerGroups without range checks, so both
        /// must be valid indices. Returns null when the measurement has no result for that tracker
        /// group's Id. RecordingTime is stored in seconds, so 90 becomes a TimeSpan of 1 minute 30
        /// seconds.
        /// </summary>
        public TrackerGroupResultViewModel GetResultContext(int row, int col)
        {
            var measurementVM = Measurements[row];
            var trackerGroup = TrackerGroups[col];

            var result = measurementVM.Measurement.ResultsList.FirstOrDefault(r => r.TrackerGroupId == trackerGroup.TrackerGroup.Id);
            if (result == null) return null;

            var resultVm = new TrackerGroupResultViewModel(result)
            {
                RecordingTime = TimeSpan.FromSeconds(measurementVM.Measurement.RecordingTime)
            };
            return resultVm;
        }

        /// <summary>
        /// Returns Tracker Group based on column number
        /// </summary>
        /// <param name="col">Column number in the CellGrid Control</param>
        /// <returns>Tracker Group associated to the column number</returns>
        public TrackerGroupViewModel GetTrackerGroupByColumn(int col)
        {
            // Returns null for a missing or empty list and for any col outside 0..Count-1; with
            // three tracker groups, col 3 yields null.
            if (TrackerGroups == null || TrackerGroups.Count == 0 || col < 0 || TrackerGroups.Count <= col) return null;
            var trackerGroup = TrackerGroups[col];
            return trackerGroup;
        }

        /// <summary>
        /// Returns Measurement based on Row number
        /// </summary>
        /// <param name="row">Row number in the CellGrid Control</param>
        /// <returns>Measurement associated to the row number</returns>
        public MeasurementViewModel GetMeasurementByRow(int row)
        {
            if (Measurements == null || Measurements.Count == 0 || row < 0 || Measurements.Count <= row) return null;
            MeasurementViewModel measurement = Measurements[row];
            return measurement;
        }

        /// <summary>
        /// Writes the backing field directly, which bypasses the setter so SelectedResultRowChanged
        /// is not raised; only the property change is announced. A null name or a name with no
        /// matching row clears the selection.
        /// </summary>
        public void UpdatedSelectedMeasResultRow(string measCombName)
        {
            _selectedMeasResultRow = MeasurementResultRows.FirstOrDefault(mrr => mrr.MeasurementResultRow.MeasProcCombinedName == measCombName);
            OnPropertyChanged(nameof(SelectedMeasResultRow));
        }



        #region Private Methods

        /// <summary>
        /// Produces one row per tracker group result of each measurement: a measurement with no
        /// results contributes no row, and one with three results contributes three. Rows of one
        /// measurement share its combined name, recording time and resolved recorded time.
        /// </summary>
        private List<MeasurementResultRowViewModel> GenerateMeasResultRows()
        {
            var temp = new List<MeasurementResultRowViewModel>();
            var measCombinedNames = new List<String>();

            foreach (MeasurementViewModel measVM in Measurements)
            {
                String measureCName = measVM.CombinedName;
                DateTime measureRecAt = measVM.ResolvedRecordedAt;

                foreach (TrackerGroupResult trResult in measVM.Measurement.ResultsList)
                {
                    var measResultRow = new MeasurementResultRow
                    {
                        MeasProcCombinedName = measureCName,
                        TrackerGroupName = trResult.Name,
                        RecordingTime = TimeSpan.FromSeconds(measVM.Measurement.RecordingTime),
                        SampleCount = trResult.SampleCount,
                        MissedSampleCount = trResult.MissedSampleCount,
                        PositionRange = trResult.PositionRange,
                        AngleRange = trResult.AngularRange,
                        RecordedAt = measureRecAt
                    };

                    temp.Add(new MeasurementResultRowViewModel(measResultRow));
                    measCombinedNames.Add(measVM.Measurement.CombinedName);
                }
            }

            // sort based on measurements recorded at values
            var sortedResultRows = temp.OrderByDescending(r => r.MeasurementResultRow.RecordedAt).ToList();
            // OrderByDescending is stable, so the newest measurements come first and rows with
            // equal RecordedAt keep their generation order.
            return sortedResultRows;
        }


        #endregion

        #region Events

        public event EventHandler DataReloaded;
        protected virtual void OnDataReloaded(EventArgs e)
        {
            // The delegate is copied to a local before invoking, so an unsubscribe between the
            // null check and the call cannot leave a null handler.
            EventHandler handler = DataReloaded;
            handler?.Invoke(this, e);
        }

        public event EventHandler SelectedResultRowChanged;
        protected virtual void OnSelectedResultRowChanged(EventArgs e)
        {
            EventHandler handler = SelectedResultRowChanged;
            handler?.Invoke(this, e);
        }
        #endregion
    }
}
