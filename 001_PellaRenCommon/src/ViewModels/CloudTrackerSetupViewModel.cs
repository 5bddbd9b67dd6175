/*
 * Keeps the list of cloud-type tracker groups and the trackers each group can use, and notifies
 * listeners when the selected group or a group's cloud tracker changes. The constructor and
 * ReloadData read App.TrackerGroups and App.Trackers. ReloadData merges the results into the
 * existing collections instead of replacing them, except for the center tracker list, which it
 * rebuilds. Creating a group saves it before listing it; deleting one strips its references from
 * every session and saves each session. The containing view model drives this class through its
 * commands and SelectedTrackerChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PellaRen.Common.Abstract;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using EZMetrology.MVVM;
using PellaRen.Common.ViewModels.Enums;
using GalaSoft.MvvmLight.CommandWpf;

namespace PellaRen.Common.ViewModels
{
    public class CloudTrackerSetupViewModel : BindableBase
    {
        private ObservableCollection<CloudTrackerViewModel> _cloudTrackerGroups;
        public ObservableCollection<CloudTrackerViewModel> CloudTrackerGroups
        {
            get { return _cloudTrackerGroups; }
            set { SetValue(ref _cloudTrackerGroups, value); }
        }
        
        private CloudTrackerViewModel _selectedTrackerGroup;
        public CloudTrackerViewModel SelectedTrackerGroup
        {
            get { return _selectedTrackerGroup; }
            set
            {
                // Comparing references first means the event fires only on a real change; setting
                // the same group again raises nothing.
                if (_selectedTrackerGroup == value) return;
                SetValue(ref _selectedTrackerGroup, value);
                InvokeSelectedTrackerChanged(EventArgs.Empty);
            }
        }
        public event EventHandler SelectedTrackerChanged;
        private void InvokeSelectedTrackerChanged(EventArgs e)
        {
            // Copies the delegate to a local before the null check, so a handler removed in
            // between cannot leave a null to invoke. Listeners receive null as the sender.
            EventHandler handler = SelectedTrackerChanged;
            if (handler == null) return;
            handler(null, e);
        }

        private ObservableCollection<TrackerViewModel> _availableCloudTrackers;
        public ObservableCollection<TrackerViewModel> AvailableCloudTrackers
        {
            get { return _availableCloudTrackers; }
            set { SetValue(ref _availableCloudTrackers, value); }
        }
        
        private ObservableCollection<TrackerViewModel> _availableCenterTrackers;
        public ObservableCollection<TrackerViewModel> AvailableCenterTrackers
        {
            get { return _availableCenterTrackers; }
            set { SetValue(ref _availableCenterTrackers, value); }
        }

        public RelayCommand CreateTrackerGroupCommand
        {
            get
            {
                return new RelayCommand(CreateTrackerGroup);
            }
        }
        
        public RelayCommand DeleteTrackerGroupCommand
        {
            get
            {
                return new RelayCommand(DeleteTrackerGroupAsync);
            }
        }
        
        /// <summary>
        /// AvailableCenterTrackers is not set here, so it stays null until ReloadData runs.
        /// </summary>
        public CloudTrackerSetupViewModel()
        {
            IEnumerable<CloudTrackerViewModel> cloudTrackerGroupVMs = App.TrackerGroups.Where(tg => tg.Type == TrackerGroupType.Cloud).Select(tg => new CloudTrackerViewModel(tg));
            if (cloudTrackerGroupVMs is null) 
                CloudTrackerGroups = new ObservableCollection<CloudTrackerViewModel>();
            else CloudTrackerGroups = new ObservableCollection<CloudTrackerViewModel>(cloudTrackerGroupVMs);
            
            IEnumerable<TrackerViewModel> cloudTrackerVMs = App.Trackers.Where(t => t.Uses1Nom).Select(t => new TrackerViewModel(t));
            if (cloudTrackerVMs is null) 
                AvailableCloudTrackers = new ObservableCollection<TrackerViewModel>();
            else AvailableCloudTrackers = new ObservableCollection<TrackerViewModel>(cloudTrackerVMs);
        }

        public void ReloadData()
        {
            // The LINQ query runs lazily. Each foreach and each Any below re-runs it and builds
            // new CloudTrackerViewModel instances from App.TrackerGroups.
            IEnumerable<CloudTrackerViewModel> refreshedCloudTrackerVMs = App.TrackerGroups.Where(tg => tg.Type == TrackerGroupType.Cloud).Select(tg => new CloudTrackerViewModel(tg));

            // Add elements from the refreshed collection that are not in the old collection
            foreach (CloudTrackerViewModel refreshedTrackerGroup in refreshedCloudTrackerVMs)
            {
                // Groups are matched by Name, so a renamed group counts as removed and added, and
                // two groups with the same name only get one entry.
                if (!CloudTrackerGroups.Any(x => x.Name == refreshedTrackerGroup.Name))
                {
                    CloudTrackerGroups.Add(refreshedTrackerGroup);
                }
            }

            // Remove elements from the old collection that are not in the refreshed collection
            List<CloudTrackerViewModel> cloudVMsToRemove = new List<CloudTrackerViewModel>();
            foreach (CloudTrackerViewModel tg in CloudTrackerGroups)
            {
                if (!refreshedCloudTrackerVMs.Any(x => x.Name == tg.Name))
                    cloudVMsToRemove.Add(tg);
            }

            // Removals are collected first and applied afterwards, because changing
            // CloudTrackerGroups while enumerating it would throw.
            cloudVMsToRemove.ForEach(x => CloudTrackerGroups.Remove(x));

            IEnumerable<TrackerViewModel> refreshedTrackerVMs = App.Trackers.Where(t => t.Uses1Nom).Select(t => new TrackerViewModel(t));

            // Add elements from the refreshed collection that are not in the old collection
            foreach (TrackerViewModel refreshedTracker in refreshedTrackerVMs)
            {
                // Trackers are matched by Tracker.Id, unlike groups, which are matched by name.
                if (!AvailableCloudTrackers.Any(x => x.Tracker.Id == refreshedTracker.Tracker.Id))
                {
                    AvailableCloudTrackers.Add(refreshedTracker);
                }
            }

            // Remove elements from the old collection that are not in the refreshed collection
            List<TrackerViewModel> trackerVMsToRemove = new List<TrackerViewModel>();
            foreach (TrackerViewModel tg in AvailableCloudTrackers)
            {
                if (!refreshedTrackerVMs.Any(x => x.Tracker.Id == tg.Tracker.Id))
                    trackerVMsToRemove.Add(tg);
            }

            trackerVMsToRemove.ForEach(x => AvailableCloudTrackers.Remove(x));
            
            IEnumerable<TrackerViewModel> refreshedCenterVMs = App.Trackers.Where(t => GoodCloudCenter(t)).Select(t => new TrackerViewModel(t));
            // Center trackers are rebuilt as a new collection on every reload, not merged like the
            // other two lists.
            AvailableCenterTrackers = new ObservableCollection<TrackerViewModel>(refreshedCenterVMs);
            foreach (CloudTrackerViewModel item in CloudTrackerGroups)
            {
                // Each group's current trackers are swapped for the matching instance in the fresh
                // lists, so the selection points at a listed object. If no match is found,
                // FirstOrDefault sets it to null.
                if (item.CenterPointTracker != null)
                    item.CenterPointTracker = AvailableCenterTrackers.FirstOrDefault(ct => ct.Tracker.Id == item.CenterPointTracker.Tracker.Id);
                if (item.CloudTracker != null)
                     item.CloudTracker = AvailableCloudTrackers.FirstOrDefault(ct => ct.Tracker.Id == item.CloudTracker.Tracker.Id);
            }
        }

        public void WatchForTrackerGroupChange()
        {
            foreach (CloudTrackerViewModel item in CloudTrackerGroups)
            {
                // Each call adds another handler to every listed group; groups created later are
                // hooked up in CreateTrackerGroup instead.
                item.CloudTrackerChanged += (s, e) => InvokeSelectedTrackerChanged(e);
            }
        }

        private void CreateTrackerGroup()
        {
            // The new name is made unique against all tracker group names in App.TrackerGroups,
            // not only cloud groups.
            string newName = NameUtilities.GetUniqueName("Cloud Tracker Group", App.TrackerGroups.Select(tg => tg.Name).ToList(), true);
            TrackerGroup newGroup = new TrackerGroup(newName, TrackerGroupType.Cloud);

            // The group joins App.TrackerGroups and the list only after Save succeeds; on failure
            // the user sees a message and nothing is added.
            if (newGroup.Save())
            {
                App.TrackerGroups.Add(newGroup);
                var trackerGroupVM = new CloudTrackerViewModel(newGroup);
                CloudTrackerGroups.Add(trackerGroupVM);
                trackerGroupVM.CloudTrackerChanged += (s, e) => InvokeSelectedTrackerChanged(e);
            }
            else
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Failed to create tracker group", "There was a problem saving the tracker group to file");
                WindowsBlurringEffects.UnBlurr();
            }
        }

        private void DeleteTrackerGroupAsync()
        {
            // Dispatcher.Invoke runs the delete on the UI thread and waits for it to finish,
            // because the bound ObservableCollection is changed there.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                DeleteTrackerGroup();
            });
        }

        private void DeleteTrackerGroup()
        {
            if (SelectedTrackerGroup != null)
            {
                foreach (var session in App.Sessions)
                {
                    // Removes every reference to the group from each session, both its tracker
                    // group definitions and the group IDs held by each location definition, and
                    // saves each session before the group itself is deleted.
                    session.TGDefinitions.RemoveAll(tgd =>
                        tgd.TrackerGroupId == SelectedTrackerGroup.TrackerGroup.Id);

                    foreach (var locationDefinition in session.LocDefinitions)
                    {
                        locationDefinition.TrackerGroupIds.RemoveAll(tgi => tgi == SelectedTrackerGroup.TrackerGroup.Id);
                    }

                    session.Save();
                }

                SelectedTrackerGroup.Delete();
                CloudTrackerGroups.Remove(SelectedTrackerGroup);
                // Clearing the selection goes through the setter, so SelectedTrackerChanged fires
                // after the group is gone.
                SelectedTrackerGroup = null;
            }
        }
        /// <summary>
        /// Accepts a tracker as a cloud center only if it does not use Uses1Nom, has more than 4
        /// targets, and has one of these height-by-width grids: 3x3, 4x4, 4x3, 3x4, 4x5 or 5x4. For
        /// example, 6 targets on a 5x5 grid is rejected.
        /// </summary>
        internal static bool GoodCloudCenter(Tracker tracker)
        {
            if (tracker.Targets <= 4 || tracker.Uses1Nom)
                return false;
            if (tracker.NominalHeight == 3 && tracker.NominalWidth == 3)
                return true;
            if (tracker.NominalHeight == 4 && tracker.NominalWidth == 4)
                return true;
            if (tracker.NominalHeight == 4 && tracker.NominalWidth == 3)
                return true;
            if (tracker.NominalHeight == 3 && tracker.NominalWidth == 4)
                return true;
            if (tracker.NominalHeight == 4 && tracker.NominalWidth == 5)
                return true;
            if (tracker.NominalHeight == 5 && tracker.NominalWidth == 4)
                return true;
            return false;
        }
    }
}
