/*
 * Lets the user manage free-form tracker groups: list, create and delete them, and move trackers
 * between a selected group and the trackers outside it. Group view models are built from
 * App.TrackerGroups, and selecting a group through SelectTrackerGroupCommand rebuilds
 * AvailableTrackers from App.Trackers minus that group's members. Adding or removing trackers
 * changes the group first, then every session definition that points at the group, saving those
 * sessions and recompiling the active one. Three of the selection setters call
 * RaiseCanExecuteChanged on the add and remove commands through the UI dispatcher. IsValid rejects
 * any group holding exactly two trackers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using PellaRen.Common.Models;
using PellaRen.Common.Abstract;
using PellaRen.Common.Utilities;
using PellaRen.Common.Extensions;
using GalaSoft.MvvmLight.CommandWpf;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Implements IValidated through IsValid, so a caller can block leaving the screen while a
    /// two-tracker group exists.
    /// </summary>
    public class EngineTrackerGroupsViewModel : EZMetrology.MVVM.BindableBase, IValidated
    {
        private ObservableCollection<TrackerGroupViewModel> _trackerGroups;
        private TrackerGroupViewModel _selectedTrackerGroup;
        /// <summary>
        /// Single selection on the group side; in this class its setter only triggers the command
        /// refresh, and nothing else reads it.
        /// </summary>
        private TrackerViewModel _selectedTrackerFromGroup;
        /// <summary>
        /// Multi-selection in the group's member list; RemoveTrackersFromGroup and
        /// CanRemoveTrackerFromGroup read its contents.
        /// </summary>
        private ObservableCollection<TrackerViewModel> _selectedTrackersFromGroup;
        /// <summary>
        /// Multi-selection in the available list; AddTrackersToGroup and CanAddTrackerToGroup read
        /// its contents.
        /// </summary>
        private ObservableCollection<TrackerViewModel> _selectedTrackersFromAvail;
        private ObservableCollection<TrackerViewModel> _availableTrackers;

        #region Getters & Setters

        public ObservableCollection<TrackerGroupViewModel> TrackerGroups
        {
            get { return _trackerGroups; }
            set
            {
                SetValue(ref _trackerGroups, value, false, "TrackerGroups");
            }
        }
        public TrackerGroupViewModel SelectedTrackerGroup
        {
            get { return _selectedTrackerGroup; }
            set
            {
                SetValue(ref _selectedTrackerGroup, value, false, "SelectedTrackerGroup");
                // Dispatcher.Invoke runs the refresh synchronously on the UI thread, so the setter
                // can be called from a worker thread, but it needs Application.Current to exist.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        AddTrackerToGroupCommand.RaiseCanExecuteChanged();
                        RemoveTrackerFromGroupCommand.RaiseCanExecuteChanged();
                    });
                
            }
        }
        
        public TrackerViewModel SelectedTrackerFromGroup
        {
            get { return _selectedTrackerFromGroup; }
            set
            {
                SetValue(ref _selectedTrackerFromGroup, value, false, "SelectedTrackerFromGroup");
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    AddTrackerToGroupCommand.RaiseCanExecuteChanged();
                    RemoveTrackerFromGroupCommand.RaiseCanExecuteChanged();
                });
                
            }
        }

        public ObservableCollection<TrackerViewModel> SelectedTrackersFromGroup
        {
            get { return _selectedTrackersFromGroup; }
            set
            {
                SetValue(ref _selectedTrackersFromGroup, value, false, "SelectedTrackersFromGroup");
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    AddTrackerToGroupCommand.RaiseCanExecuteChanged();
                    RemoveTrackerFromGroupCommand.RaiseCanExecuteChanged();
                });
                
            }
        }
        public ObservableCollection<TrackerViewModel> SelectedTrackersFromAvail
        {
            get { return _selectedTrackersFromAvail; }
            set
            {
                SetValue(ref _selectedTrackersFromAvail, value, false, "SelectedTrackersFromAvail");
            }
        }
        public ObservableCollection<TrackerViewModel> AvailableTrackers
        {
            get { return _availableTrackers; }
            set
            {
                SetValue(ref _availableTrackers, value, false, "AvailableTrackers");
            }
        }

        #endregion
        #region commands
        /// <summary>
        /// Each command getter returns a new RelayCommand on every read; enablement comes from the
        /// matching Can* method.
        /// </summary>
        public RelayCommand SelectTrackerGroupCommand
        {
            get
            {
                // Runs when the user picks a group: clears both list selections and rebuilds the
                // available list for the new group.
                return new RelayCommand(OnTrackerGroupSelect);
            }
        }
        public RelayCommand AddTrackerToGroupCommand
        {
            get { return new RelayCommand(AddTrackersToGroup, CanAddTrackerToGroup); }
        }
        public RelayCommand RemoveTrackerFromGroupCommand
        {
            get { return new RelayCommand(RemoveTrackersFromGroup, CanRemoveTrackerFromGroup); }
        }
        public RelayCommand CreateEngineTrackerGroupCommand
        {
            get { return new RelayCommand(CreateEngineTrackerGroup); }
        }
        public RelayCommand DeleteEngineTrackerGroupCommand
        {
            get { return new RelayCommand(DeleteEngineTrackerGroup); }
        }
        #endregion


        /// <summary>
        /// Only FreeForm groups are shown here, each wrapped in a new TrackerGroupViewModel.
        /// </summary>
        public EngineTrackerGroupsViewModel()
            : base()
        {           
            // Get Tracker Group
            var collection =
                App.TrackerGroups
                .Where(tg => tg.Type == TrackerGroupType.FreeForm)
                .Select(tg => new TrackerGroupViewModel(tg));
            TrackerGroups = new ObservableCollection<TrackerGroupViewModel>(collection);
            AvailableTrackers = new ObservableCollection<TrackerViewModel>();
            // The selection collections start empty, not null, so the Clear and Count calls in the
            // command methods work before any binding replaces them.
            SelectedTrackersFromAvail = new ObservableCollection<TrackerViewModel>();
            SelectedTrackersFromGroup = new ObservableCollection<TrackerViewModel>();
        }

        /// <summary>
        /// Rebuilds the group list from App.TrackerGroups but does not touch AvailableTrackers or
        /// the tracker selections.
        /// </summary>
        public void ReloadData()
        {
            TrackerGroupViewModel prevTGVM = SelectedTrackerGroup;

            var collection =
                App.TrackerGroups
                .Where(tg => tg.Type == TrackerGroupType.FreeForm)
                .Select(tg => new TrackerGroupViewModel(tg));
            TrackerGroups = new ObservableCollection<TrackerGroupViewModel>(collection);

            if (prevTGVM != null)
            {
                // The rebuilt list holds new view model instances, so the old selection is matched
                // again by group Id; if that group no longer exists, FirstOrDefault yields null
                // and the selection is cleared.
                SelectedTrackerGroup = TrackerGroups.FirstOrDefault(tg => tg.TrackerGroup.Id == prevTGVM.TrackerGroup.Id);
            }
        }

        /// <summary>
        /// Stops at the first group with exactly two trackers; groups with 0, 1 or 3 or more pass.
        /// For groups holding 3, 2 and 2 trackers, the second is selected, one message is shown and
        /// false is returned.
        /// </summary>
        public bool IsValid()
        {
            foreach (var tgvm in TrackerGroups)
            {
                if (tgvm.TrackerGroup.ListOfTrackerID.Count == 2)
                {
                    // Selecting the offending group shows the user which group the message is
                    // about.
                    SelectedTrackerGroup = tgvm;
                    string message = "Tracker group with name " + tgvm.Name
                        + " has 2 trackers." + Environment.NewLine +
                        "A tracker group with 2 trackers is not supported.";
                    // The blur brackets the message so the window behind it is dimmed while the
                    // message is shown.
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Invalid Tracker Group", message);
                    WindowsBlurringEffects.UnBlurr();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Repeats the CanAddTrackerToGroup checks but explains each failure with a message,
        /// because the command can still run when its enablement was not refreshed.
        /// </summary>
        private void AddTrackersToGroup()
        {
            if (SelectedTrackerGroup == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Add Tracker to Group", "Must select a tracker group.");
                WindowsBlurringEffects.UnBlurr();
            }
            else if (SelectedTrackersFromAvail == null || SelectedTrackersFromAvail.Count == 0)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Add Tracker to Group", "Must select a tracker to add to the group.");
                WindowsBlurringEffects.UnBlurr();
            }
            else
            {
                var failedToAdd = new List<TrackerViewModel>();
                var addedTrackers = new List<TrackerViewModel>();
                foreach (var ttvm in SelectedTrackersFromAvail)
                {
                    // The group decides whether a tracker can join; rejected trackers are
                    // collected and reported together after the loop, not one at a time.
                    if (SelectedTrackerGroup.AddTrackerToGroup(ttvm))
                    {
                        addedTrackers.Add(ttvm);
                        foreach (var sess in App.Sessions)
                        {
                            foreach (var tgDef in sess.TGDefinitions)
                            {
                                // Every session definition for this group gains the tracker's Id
                                // as both a reference and a definition coordinate, so sessions
                                // stay in step with the group's membership.
                                if (tgDef.TrackerGroupId == SelectedTrackerGroup.TrackerGroup.Id)
                                {
                                    tgDef.AddReferenceCoord(ttvm.Tracker.Id);
                                    tgDef.AddDefinitionCoord(ttvm.Tracker.Id);
                                    // The session is saved once for each matching definition, not
                                    // once per session.
                                    sess.Save();
                                }
                            }
                        }
                    }
                    else
                    {
                        failedToAdd.Add(ttvm);
                    }
                }

                // show messages if there's any problems
                if (failedToAdd.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Failed to add tracker(s): ").Append(Environment.NewLine);
                    foreach (var tvm in failedToAdd)
                    {
                        sb.Append(tvm.Name).Append(Environment.NewLine);
                    }
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Failed to add tracker", sb.ToString());
                    WindowsBlurringEffects.UnBlurr();
                }

                // remove added trackers from available trackers
                foreach (var tvm in addedTrackers)
                {
                    // Only trackers that actually joined leave the available list; rejected ones
                    // stay so the user can see them.
                    AvailableTrackers.Remove(tvm);
                }

                // also compile active session
                if (App.ActiveSession != null)
                {
                    // Recompiling after all additions lets the active session pick up the new
                    // coordinates.
                    App.ActiveSession.CompileActiveData();
                }
            }
        }
        private bool CanAddTrackerToGroup()
        {
            if (SelectedTrackerGroup == null || SelectedTrackersFromAvail == null || SelectedTrackersFromAvail.Count == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Mirrors AddTrackersToGroup: validate with messages, change the group, then update and
        /// save every session definition for the group.
        /// </summary>
        private void RemoveTrackersFromGroup()
        {
            if (SelectedTrackerGroup == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Remove Tracker from Group", "Must select a tracker group.");
                WindowsBlurringEffects.UnBlurr();
            }
            else if (SelectedTrackersFromGroup == null || SelectedTrackersFromGroup.Count == 0)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Remove Tracker from Group", "Must select a tracker to remove from the group.");
                WindowsBlurringEffects.UnBlurr();
            }
            else
            {
                // The selection is copied first, and each tracker is added back to
                // AvailableTrackers, so the second loop works from a fixed list.
                List<TrackerViewModel> removedElements = new List<TrackerViewModel>();
                foreach (var st in SelectedTrackersFromGroup)
                {
                    AvailableTrackers.Add(st);
                    removedElements.Add(st);
                }
                foreach (var removeElement in removedElements)
                {
                    SelectedTrackerGroup.RemoveTrackerFromGroup(removeElement);
                    foreach (var sess in App.Sessions)
                    {
                        foreach (var tgDef in sess.TGDefinitions)
                        {
                            // Removes the tracker's Id from both coordinate lists of every
                            // definition that points at this group.
                            if (tgDef.TrackerGroupId == SelectedTrackerGroup.TrackerGroup.Id)
                            {
                                tgDef.RemoveReferenceCoord(removeElement.Tracker.Id);
                                tgDef.RemoveDefinitionCoord(removeElement.Tracker.Id);
                                sess.Save();
                            }
                        }
                    }
                }
                // Recompiles the active session once, after all removals.
                if (App.ActiveSession != null) App.ActiveSession.CompileActiveData();
            }
        }
        private bool CanRemoveTrackerFromGroup()
        {
            if (SelectedTrackerGroup == null || SelectedTrackersFromGroup == null || SelectedTrackersFromGroup.Count == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The selection collections are cleared in place rather than replaced, so the bindings
        /// keep the same instances.
        /// </summary>
        private void OnTrackerGroupSelect()
        {
            // clear the list box selections
            SelectedTrackersFromAvail.Clear();
            SelectedTrackersFromGroup.Clear();

            if (SelectedTrackerGroup == null)
            {
                AvailableTrackers.Clear();
            }
            else
            {
                // Members are matched by name, not Id, so any tracker whose name equals a member's
                // name is left out of the available list.
                var selTGTrackerNames = SelectedTrackerGroup.TrackerVMs.Select(tvm => tvm.Name);
                // NOTE: must remove the 3-Dot tracker "dummy" tracker
                var availTrackersForQuery = App.Trackers
                    .Where(t => !selTGTrackerNames.Contains(t.Name) && !t.Name.Contains("3-Dot Tracker"))
                    .Select(t => new TrackerViewModel(t));
                // AvailableTrackers is replaced with a new collection, so the setter raises a
                // change and the list control rebinds.
                AvailableTrackers = new ObservableCollection<TrackerViewModel>(availTrackersForQuery);

                SelectedTrackersFromAvail.Clear();
            }
        }
        /// <summary>
        /// The new group is always FreeForm, so the constructor and ReloadData also list it.
        /// </summary>
        private void CreateEngineTrackerGroup()
        {
            // get unique name for new tracker
            var uniqueName = NameUtilities.GetUniqueName("Engine Tracker Group", App.TrackerGroups.Select(tg => tg.Name).ToList(), true);
            // save new engine tracker group to file
            var engTrackerGroup = new TrackerGroup(uniqueName, TrackerGroupType.FreeForm);
            // The group joins App.TrackerGroups and the visible list only after it saves; on a
            // failed save nothing is added and a message explains why.
            if (engTrackerGroup.Save())
            {
                App.TrackerGroups.Add(engTrackerGroup);
                TrackerGroups.Add(new TrackerGroupViewModel(engTrackerGroup));
            }
            else
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Failed to create tracker group", "There was a problem saving the tracker group to file.");
                WindowsBlurringEffects.UnBlurr();
            }
        }

        /// <summary>
        /// Does nothing when no group is selected.
        /// </summary>
        private void DeleteEngineTrackerGroup()
        {
            if (SelectedTrackerGroup != null)
            {
                foreach (var sess in App.Sessions)
                {
                    // Every session loses its definitions for this group, and every location
                    // definition loses its reference to the group's Id.
                    sess.TGDefinitions.RemoveAll(tgd => tgd.TrackerGroupId == SelectedTrackerGroup.TrackerGroup.Id);
                    foreach (var locDef in sess.LocDefinitions)
                    {
                        locDef.TrackerGroupIds.RemoveAll(tgi => tgi == SelectedTrackerGroup.TrackerGroup.Id);
                    }
                    // Each session is saved whether or not it referred to the group.
                    sess.Save();
                }

                // The group is deleted only after the sessions no longer point at it; setting the
                // selection to null afterwards refreshes the add and remove commands.
                SelectedTrackerGroup.Delete();
                TrackerGroups.Remove(SelectedTrackerGroup);
                SelectedTrackerGroup = null;
            }
        }
    }
}
