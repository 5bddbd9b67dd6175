/*
 * Holds the tracker groups, the selected group, the alignment pathway and a measuring flag for a
 * multi-camera alignment view. ReloadData rebuilds the group list from App.TrackerGroups.
 * ToggleMeasuringCommand flips IsMeasuring once a group is selected; otherwise it shows a message
 * over a blurred window. The Task-returning methods here finish synchronously and return completed
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using GalaSoft.MvvmLight.CommandWpf;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using PellaRen.Common.Managers;

using EZMetrology.MVVM;

namespace PellaRen.Common.ViewModels
{
    // MultiCamAlignment

    public class MultiCamAlignmentViewModel : BindableBase
    {
        ObservableCollection<TrackerGroupViewModel> _trackerGroups;
        TrackerGroupViewModel _selectedTrackerGroup;
        AlignmentPathway _selectedAlignPathway;
        bool _isMeasuring;

        public ObservableCollection<TrackerGroupViewModel> TrackerGroups { get => _trackerGroups; set => SetValue(ref _trackerGroups, value); }
        public TrackerGroupViewModel SelectedTrackerGroup { get => _selectedTrackerGroup; set => SetValue(ref _selectedTrackerGroup, value); }
        public AlignmentPathway SelectedAlignPathway { get => _selectedAlignPathway; set => SetValue(ref _selectedAlignPathway, value); }
        public bool IsMeasuring { get => _isMeasuring; set => SetValue(ref _isMeasuring, value); }

        /// <summary>
        /// A new RelayCommand is built on each read of this property; its async lambda awaits
        /// ToggleMeasuring, which returns an already completed task.
        /// </summary>
        public RelayCommand ToggleMeasuringCommand => new RelayCommand(async () => await ToggleMeasuring());

        public MultiCamAlignmentViewModel()
        {
            // Assigns the fields directly, so no change notification is raised for the initial
            // false and Linear values.
            _isMeasuring = false;
            _selectedAlignPathway = AlignmentPathway.Linear;
        }

        public Task ToggleMeasuring()
        {
            // Without a selected group, IsMeasuring is left unchanged; the window is blurred
            // before the message call and unblurred after it returns.
            if (SelectedTrackerGroup == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Measuring", "Tracker Group must be selected.");
                WindowsBlurringEffects.UnBlurr();
                return Task.CompletedTask;
            }

            // Goes through the IsMeasuring setter so that bound controls are notified; e.g. true
            // becomes false.
            if (!IsMeasuring)
            {
                IsMeasuring = true;
            }
            else
            {
                IsMeasuring = false;
            }

            return Task.CompletedTask;
        }

        public Task VerifyCamAlignment()
        {
            return Task.CompletedTask;
        }

        public void SubscribeAllEventListeners() {}
        public void UnsubscribeAllEventListeners() {}

        public void ReloadData()
        {
            // Each entry of App.TrackerGroups gets a new TrackerGroupViewModel wrapper, in the
            // same order.
            IEnumerable<TrackerGroupViewModel> matchingConfigs =
            from tg in App.TrackerGroups
            select new TrackerGroupViewModel(tg);

            // Replacing the whole collection raises one change notification for TrackerGroups.
            // SelectedTrackerGroup is not cleared here, so it may still refer to a wrapper from
            // the previous list.
            TrackerGroups = new ObservableCollection<TrackerGroupViewModel>(matchingConfigs);
        }
    }
}
