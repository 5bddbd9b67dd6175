/*
 * Builds the status grid of the Details tab from the active session and keeps it current.
 * ReloadData fixes the location list and the active groups, which are those listed by any
 * location. It also builds their status rows and two camera rows, and restores the selection.
 * Selecting a group rebuilds the tracker rows. RefreshTrackingStatus runs on each selection and on
 * every timer tick. It writes one boolean per location into each row through SetFlags and then
 * tells the row to refresh. The timer ticks only between SubscribeAllEventListeners and
 * UnsubscribeAllEventListeners.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels.TrackerDetails;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// The Details tab of the measure page. Its columns are the location definitions of the active
    /// session; its rows are camera A and camera B of each location's pair, the active tracker
    /// groups and the trackers of the selected group. While subscribed, a UI timer re-reads the
    /// flags from the active acquisition.
    /// </summary>
    public class TrackerDetailsViewModel : BindableBase
    {
        /// <summary>
        /// A 100 ms period gives about ten refreshes a second.
        /// </summary>
        private static readonly int UI_UPDATE_INTERVAL_MS = 100;

        /// <summary>
        /// A DispatcherTimer raises its ticks on the dispatcher of the thread that created it, so
        /// the bound collections are refreshed on that thread.
        /// </summary>
        private readonly DispatcherTimer _uiTimer;
        /// <summary>
        /// Holds the locations in column order. SetFlags writes each flag at its location's
        /// position in this list, so this list and LocationNames stay in step.
        /// </summary>
        private List<LocationDefinition> _locDefs = new List<LocationDefinition>();
        private ObservableCollection<string> _locationNames;
        private ObservableCollection<TrackerGroupViewModel> _activeTrackerGroups;
        private TrackerGroupViewModel _selectedTrackerGroup;
        private ObservableCollection<CameraStatusRow> _cameraStatusRows;
        private ObservableCollection<TrackerGroupStatusRow> _trackerGroupStatusRows;
        private ObservableCollection<TrackerTrackingRow> _trackerTrackingRows;

        public ObservableCollection<string> LocationNames
        {
            get => _locationNames;
            set => SetValue(ref _locationNames, value);
        }

        public ObservableCollection<TrackerGroupViewModel> ActiveTrackerGroups
        {
            get => _activeTrackerGroups;
            set => SetValue(ref _activeTrackerGroups, value);
        }

        public TrackerGroupViewModel SelectedTrackerGroup
        {
            get => _selectedTrackerGroup;
            set
            {
                SetValue(ref _selectedTrackerGroup, value);
                // One row per tracker of the group, ordered by the number in the tracker name.
                List<TrackerTrackingRow> rows = (value?.TrackerVMs ?? Enumerable.Empty<TrackerViewModel>())
                    .Select(t => new TrackerTrackingRow(t)).ToList();
                rows.Sort();
                TrackerTrackingRows = new ObservableCollection<TrackerTrackingRow>(rows);
                // Refreshes at once so the new rows show their flags before the next tick, even
                // while the timer is stopped.
                RefreshTrackingStatus();
            }
        }

        /// <summary>
        /// Two rows: camera A, then camera B of the pair on each location.
        /// </summary>
        public ObservableCollection<CameraStatusRow> CameraStatusRows
        {
            get => _cameraStatusRows;
            set => SetValue(ref _cameraStatusRows, value);
        }

        public ObservableCollection<TrackerGroupStatusRow> TrackerGroupStatusRows
        {
            get => _trackerGroupStatusRows;
            set => SetValue(ref _trackerGroupStatusRows, value);
        }

        public ObservableCollection<TrackerTrackingRow> TrackerTrackingRows
        {
            get => _trackerTrackingRows;
            set => SetValue(ref _trackerTrackingRows, value);
        }

        public TrackerDetailsViewModel()
        {
            _uiTimer = new DispatcherTimer();
            _uiTimer.Interval = TimeSpan.FromMilliseconds(UI_UPDATE_INTERVAL_MS);
            LocationNames = new ObservableCollection<string>();
            ActiveTrackerGroups = new ObservableCollection<TrackerGroupViewModel>();
            CameraStatusRows = new ObservableCollection<CameraStatusRow>();
            TrackerGroupStatusRows = new ObservableCollection<TrackerGroupStatusRow>();
            TrackerTrackingRows = new ObservableCollection<TrackerTrackingRow>();
        }

        public void SubscribeAllEventListeners()
        {
            // Removing the handler first keeps a repeated subscribe from attaching it twice, which
            // would refresh twice per tick.
            _uiTimer.Tick -= OnUiTimerTick;
            _uiTimer.Tick += OnUiTimerTick;
            _uiTimer.Start();
        }

        public void UnsubscribeAllEventListeners()
        {
            _uiTimer.Stop();
            _uiTimer.Tick -= OnUiTimerTick;
        }

        public void ReloadData()
        {
            // Takes a copy of the session's list, so later changes to the session do not shift the
            // columns until the next reload.
            _locDefs = App.ActiveSession?.LocDefinitions.ToList() ?? new List<LocationDefinition>();
            LocationNames = new ObservableCollection<string>(_locDefs.Select(ld => ld.GetLocationNameStr()));

            // Distinct keeps a group that is used on several locations to a single row.
            List<Guid> trackerGroupIds = _locDefs.SelectMany(ld => ld.TrackerGroupIds).Distinct().ToList();
            ActiveTrackerGroups = new ObservableCollection<TrackerGroupViewModel>(
                App.TrackerGroups.Where(tg => trackerGroupIds.Contains(tg.Id)).Select(tg => new TrackerGroupViewModel(tg)));
            // Each row starts with an empty flag collection, and SetFlags fills it to one entry
            // per location on the first refresh.
            TrackerGroupStatusRows = new ObservableCollection<TrackerGroupStatusRow>(
                ActiveTrackerGroups.Select(tg => new TrackerGroupStatusRow(tg) { TrackingOnLocation = new ObservableCollection<bool>() }));
            // Builds new camera rows. RefreshTrackingStatus reads index 0 as camera A and index 1
            // as camera B.
            CameraStatusRows = new ObservableCollection<CameraStatusRow> { new CameraStatusRow(), new CameraStatusRow() };

            // The selected group is kept while it is still active, otherwise the first one is taken.
            Guid selectedId = SelectedTrackerGroup?.TrackerGroup.Id ?? Guid.Empty;
            // Setting the property always runs the setter body, so the tracker rows are rebuilt
            // and refreshed even when the same group is chosen again.
            SelectedTrackerGroup = ActiveTrackerGroups.FirstOrDefault(tg => tg.TrackerGroup.Id == selectedId) ?? ActiveTrackerGroups.FirstOrDefault();
        }

        private void OnUiTimerTick(object sender, EventArgs e)
        {
            RefreshTrackingStatus();
        }

        private void RefreshTrackingStatus()
        {
            // With no session or no acquisition the list is empty, so every tracker row reads as
            // tracking.
            List<Ensemble> ensembles = App.ActiveSession?.ActiveAcquisition?.EnsembleCollection ?? new List<Ensemble>();

            for (int i = 0; i < CameraStatusRows.Count; i++)
            {
                bool cameraA = i == 0;
                SetFlags(CameraStatusRows[i].ConnectedOnLocation, ld => IsCameraConnected(ld, cameraA));
                CameraStatusRows[i].RefreshTrackingStatus();
            }

            foreach (TrackerGroupStatusRow row in TrackerGroupStatusRows)
            {
                // A group reads as tracking on a location only if that location lists it and the
                // group's TrackerGroupFound is set. The found flag is shared by every location
                // that lists the group.
                SetFlags(row.TrackingOnLocation, ld => ld.TrackerGroupIds.Contains(row.TrackerGroupVM.TrackerGroup.Id) && row.TrackerGroupVM.TrackerGroupFound);
                row.RefreshTrackingStatus();
            }

            // Each ensemble is matched by the location's camera pair id and the tracker's id, and
            // the first match decides the flag.
            foreach (TrackerTrackingRow row in TrackerTrackingRows)
            {
                // A location with no ensemble for this tracker does not report it lost.
                SetFlags(row.TrackingOnLocation, ld => ensembles.FirstOrDefault(e => e.LinkedCameraId == ld.CameraPairId
                    && e.LinkedTrackerId == row.TrackerVM.Tracker.Id)?.EnsembleFound ?? true);
                row.RefreshTrackingStatus();
            }
        }

        /// <summary>
        /// Writes one flag per location in place, so bound rows keep their collections.
        /// </summary>
        private void SetFlags(ObservableCollection<bool> flags, Func<LocationDefinition, bool> flagOf)
        {
            // Example: with 3 locations and an empty collection, indices 0, 1 and 2 each meet i ==
            // flags.Count and are appended. Later ticks write only the values that changed, so
            // unchanged cells raise no notice. Entries beyond the location count are left as they
            // are.
            for (int i = 0; i < _locDefs.Count; i++)
            {
                bool value = flagOf(_locDefs[i]);
                if (i == flags.Count)
                    flags.Add(value);
                else if (flags[i] != value)
                    flags[i] = value;
            }
        }

        private static bool IsCameraConnected(LocationDefinition locDef, bool cameraA)
        {
            // A location whose camera pair id matches no known pair reports both cameras as
            // disconnected.
            CameraPair cameraPair = App.CameraPairs.FirstOrDefault(cp => cp.Id == locDef.CameraPairId);
            // A camera counts as connected when the hardware interface lists a camera with the
            // pair's A or B serial number.
            return cameraPair != null && App.HardwareInterface.Cameras.Any(c =>
                c.SerialNumber == (cameraA ? cameraPair.CameraASerialNumber : cameraPair.CameraBSerialNumber));
        }
    }
}
