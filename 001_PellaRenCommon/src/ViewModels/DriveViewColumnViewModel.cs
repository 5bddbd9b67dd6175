/*
 * Presents one tracker group as a column of the drive view, with sample and missed-sample totals
 * for display. The totals come from the measurement selected in the drive tab, which is looked up
 * in the active session by its combined name, when that measurement has results for this group.
 * Otherwise they come from the group's own Results. The computed properties have no backing
 * fields, so bindings only see new values after RefreshUIProperties runs, and ClearPresentData
 * calls it after zeroing the group's counters. The details command passes the group id to the
 * shared container view model, which switches to its details tab.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels
{
    using EZMetrology.MVVM;
    using GalaSoft.MvvmLight.CommandWpf;
    using Models;
    public class DriveViewColumnViewModel : BindableBase
    {
        /// <summary>
        /// Wraps the tracker group this column shows; its Id is what session results are matched
        /// against.
        /// </summary>
        private TrackerGroupViewModel _trackerGroup;
        private ObservableCollection<ReferenceTypeHolder> _refHolder;

        private RecordingStatusViewModel _recordingStatusViewModel;

        public TrackerGroupViewModel TrackerGroup
        {
            get { return _trackerGroup; }
            set { SetValue(ref _trackerGroup, value); }
        }
        public ObservableCollection<ReferenceTypeHolder> RefHolder
        {
            get { return _refHolder; }
            set { SetValue(ref _refHolder, value); }
        }

        public RecordingStatusViewModel RecordingStatusViewModel
        {
            get { return _recordingStatusViewModel; }
            set { SetValue(ref _recordingStatusViewModel, value); }
        }

        /// <summary>
        /// Read live from the app manager on each get, so bindings learn of a change only when
        /// RefreshUIProperties raises it.
        /// </summary>
        public bool IsRecording => MainViewModel.Current.AppManager.AppIsRecording;
        public bool HasData
        {
            // True only when three things hold: a measurement is selected in the drive tab, an
            // active-session measurement has the same combined name (parts joined with "_",
            // compared ignoring case), and at least one of its results carries this group's Id.
            // For example, a selected template that combines to "A_B" matches a session
            // measurement named "a_b".
            get
            {
                ProcMeasTemplateViewModel procMeasTemplate = MainViewModel.Current.DriveViewContainerViewModel.DriveTab.ContentVM.SelectedMeasurement;
                if (procMeasTemplate is null) return false;

                string combinedName = procMeasTemplate.ProcMeasTemplate.GetCombinedName("_");

                Measurement measurement = App.ActiveSession.ActiveMeasurements
                   .FirstOrDefault(m => m.CombinedName.Equals(combinedName, StringComparison.OrdinalIgnoreCase));

                if (measurement != null &&
                       measurement.ResultsList != null &&
                       measurement.ResultsList.Any(x => x.TrackerGroupId == TrackerGroup.TrackerGroup.Id))
                {
                    return true;
                }

                return false;
            }
        }
        public int SampleCount
        {
            get
            {
                // With no session results for this group, the group's own Results are summed, or 0
                // is returned when there are none. Otherwise the session results for this group
                // are summed, so results of 10 and 15 samples give 25.
                if (!HasData)
                {
                    if (TrackerGroup.TrackerGroup.Results == null) return 0;
                    return TrackerGroup.TrackerGroup.Results.Sum(result => result.SampleCount);
                }
                else
                {
                    ProcMeasTemplateViewModel procMeasTemplate = MainViewModel.Current.DriveViewContainerViewModel.DriveTab.ContentVM.SelectedMeasurement;
                    if (procMeasTemplate is null) return 0;

                    string combinedName = procMeasTemplate.ProcMeasTemplate.GetCombinedName("_");

                    Measurement activeMeasurement = App.ActiveSession.ActiveMeasurements
                       .FirstOrDefault(m => m.CombinedName.Equals(combinedName, StringComparison.OrdinalIgnoreCase));

                    // Repeats the lookup HasData made; the sum keeps only results whose
                    // TrackerGroupId equals this group's Id.
                    return activeMeasurement.ResultsList.Where(res => res.TrackerGroupId == TrackerGroup.TrackerGroup.Id).Sum(r => r.SampleCount);
                }
            }
        }

        public int MissedSampleCount
        {
            get
            {
                // Uses the same split as SampleCount but reads missed counts instead of sample
                // counts.
                if (!HasData)
                {
                    if (TrackerGroup.TrackerGroup.Results == null) return 0;
                    return TrackerGroup.TrackerGroup.Results.Sum(result => result.MissedSampleCount);
                }
                else
                {
                    ProcMeasTemplateViewModel procMeasTemplate = MainViewModel.Current.DriveViewContainerViewModel.DriveTab.ContentVM.SelectedMeasurement;
                    if (procMeasTemplate is null) return 0;

                    string combinedName = procMeasTemplate.ProcMeasTemplate.GetCombinedName("_");

                    Measurement activeMeasurement = App.ActiveSession.ActiveMeasurements
                       .FirstOrDefault(m => m.CombinedName.Equals(combinedName, StringComparison.OrdinalIgnoreCase));

                    // As in SampleCount, session results are summed: missed counts of 3 and 5 give 8.
                    return activeMeasurement.ResultsList.Where(res => res.TrackerGroupId == TrackerGroup.TrackerGroup.Id).Sum(r => r.MissedSampleCount);
                }
            }
        }

        /// <summary>
        /// A new command is built on every get, each one bound to ShowTGDetails.
        /// </summary>
        public RelayCommand ShowTGDetailsCommand => new RelayCommand(ShowTGDetails);

        public DriveViewColumnViewModel(TrackerGroup trackerGroup)
        {
            TrackerGroup = new TrackerGroupViewModel(trackerGroup);
        }

        public DriveViewColumnViewModel(DriveViewItem item)
        {
            TrackerGroup = new TrackerGroupViewModel(item.TrackerGroup);
            // Copies the item's holder list into a new observable collection, so later additions
            // to that list do not appear in RefHolder.
            RefHolder = new ObservableCollection<ReferenceTypeHolder>(item.holderList);
        }

        public void ClearPresentData()
        {
            // Zeroes counters on the group's own results only; the session results read by HasData
            // and the counts are left as they are.
            foreach (var result in TrackerGroup.TrackerGroup.Results)
            {
                result.MissedSampleCount = 0;
                result.SampleCount = 0;
                result.LastSampleTime = 0;
            }

            RefreshUIProperties();
        }

        public void RefreshUIProperties()
        {
            // These strings must match the property names. HasData, SampleCount, MissedSampleCount
            // and IsRecording are computed on get, so this is their only change notification in
            // this class.
            OnPropertyChanged("TrackerGroup");
            OnPropertyChanged("IsRecording");
            OnPropertyChanged("HasData");
            OnPropertyChanged("SampleCount");
            OnPropertyChanged("MissedSampleCount");
        }

        private void ShowTGDetails()
        {
            // Without a group there is no id to show, so it breaks into the debugger instead of
            // navigating.
            if (TrackerGroup is null)
            {
                System.Diagnostics.Debugger.Break();
            }
            else
            {
                // The container selects the matching group on its details tab and switches to that
                // tab.
                MainViewModel.Current.DriveViewContainerViewModel.ShowDetails(TrackerGroup.TrackerGroup.Id);
            }
        }
    }
}
