/*
 * Backs the tracker setup screen. It holds view models for all trackers and an engine subset that
 * leaves out trackers belonging to Structured or StructuredStarburst groups. It also holds the
 * calibration sphere, the selection and the progress flags bound to background operations.
 * Creating and deleting trackers updates the tracker file, the App lists and both collections.
 * Deletion also strips the tracker's ID from every group and from matching session definitions.
 * Selection changes are announced through SelectedTrackerChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using EZMetrology.MVVM;
using System.Windows;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Command;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Security.RightsManagement;
using DevExpress.Xpf.Core;
using System.Net.NetworkInformation;
using SMR.CV;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// View model for tracker setup.
    /// </summary>
    public class TrackerSetupViewModel : BindableBase
    {
        private ObservableCollection<TrackerViewModel> _trackers;
        private ObservableCollection<TrackerViewModel> _enginetrackers;
        private SphereViewModel _measuredSphere;
        private TrackerViewModel _selectedTracker;
        private bool _backgroundOpInProgress;
        /// <summary>
        /// A public field, so changes to it raise no property notification.
        /// </summary>
        public bool IsCalculatingSphere = false;
        private bool isVerifyTracker;
        private string _backgroundOpProgress;
        private bool isCalibrateTracker;
        string progressBarText;

        /// <summary>
        /// List of all Trackers.
        /// </summary>
        public ObservableCollection<TrackerViewModel> Trackers
        {
            get
            {
                return _trackers;
            }
            set
            {
                this.SetValue(ref _trackers, value);
            }
        }

        public ObservableCollection<TrackerViewModel> EngineTrackers
        {
            get
            {
                return _enginetrackers;
            }
            set
            {
                this.SetValue(ref _enginetrackers, value);
            }
        }

        public SphereViewModel MeasuredSphere
        {
            get
            {
                return _measuredSphere;
            }
            set
            {
                this.SetValue(ref _measuredSphere, value);
            }
        }

        /// <summary>
        /// The currently selected TrackerViewModel.
        /// </summary>
        public TrackerViewModel SelectedTracker
        {
            get
            {
                return _selectedTracker;
            }
            set
            {
                // The event fires only when a different instance is selected, after the
                // notification from SetValue.
                if (_selectedTracker != value)
                {
                    this.SetValue(ref _selectedTracker, value);
                    InvokeSelectedTrackerChanged(EventArgs.Empty);
                }
            }
        }

        public bool BackgroundOpInProgress
        {
            get
            {
                return _backgroundOpInProgress;
            }
            set
            {
                this.SetValue(ref _backgroundOpInProgress, value);
            }
        }

        public bool IsVerifyTracker
        {
            get
            {
                return isVerifyTracker;
            }
            set
            {
                this.SetValue(ref isVerifyTracker, value);
            }
        }

        public string BackgroundOpProgress
        {
            get
            {
                return _backgroundOpProgress;
            }
            set
            {
                this.SetValue(ref _backgroundOpProgress, value);
            }
        }

        public bool IsCalibrateTracker
        {
            get
            {
                return isCalibrateTracker;
            }
            set
            {
                this.SetValue(ref isCalibrateTracker, value);
            }
        }

        public string ProgressBarText
        {
            get
            {
                return progressBarText;
            }
            set
            {
                this.SetValue(ref progressBarText, value);
            }
        }

        /// <summary>
        /// Command to create a tracker.
        /// </summary>
        public RelayCommand CreateTrackerCommand
        {
            get
            {
                // Each read of this property returns a new command instance.
                return new RelayCommand(() => CreateTracker());
            }
        }

        /// <summary>
        /// Command to delete the selected tracker.
        /// </summary>
        public RelayCommand DeleteTrackerCommand
        {
            get
            {
                return new RelayCommand(() => DeleteTrackerAsync());
            }
        }



        public event EventHandler SelectedTrackerChanged;

        public TrackerSetupViewModel()
        {
            {
                var query = from t in PellaRen.Common.Models.App.Trackers
                            select new TrackerViewModel(t);

                Trackers = new ObservableCollection<TrackerViewModel>(query);

                IEnumerable<TrackerGroup> strucuturedTrackerGroups =
                    PellaRen.Common.Models.App.TrackerGroups.Where(
                        x => x.Type == TrackerGroupType.Structured || x.Type == TrackerGroupType.StructuredStarburst);
                List<Guid> trackerIdsToNotUse = strucuturedTrackerGroups.SelectMany(x => x.ListOfTrackerID).ToList();
                // EngineTrackers holds the same view-model instances as Trackers, so later
                // removals by reference work on both collections.
                EngineTrackers = new ObservableCollection<TrackerViewModel>(Trackers.Where(t => !trackerIdsToNotUse.Contains(t.Tracker.Id)));
            }

            //Load the "calibrated" sphere
            if (PellaRen.Common.Models.App.Current.Sphere != null)
            {
                // The sphere view model is built only when the sphere's camera pair is found in
                // App.CameraPairs; otherwise MeasuredSphere stays null.
                var cp = PellaRen.Common.Models.App.CameraPairs.FirstOrDefault(cnx => cnx.Id == PellaRen.Common.Models.App.Current.Sphere.CameraPairId);
                if(cp != null) MeasuredSphere = new SphereViewModel(PellaRen.Common.Models.App.Current.Sphere,cp);
            }
        }

        /// <summary>
        /// Re-announcing SelectedTracker makes bindings on its sub-properties read their values
        /// again.
        /// </summary>
        public void RefreshCalibrationSphereValues()
        {
            OnPropertyChanged(nameof(SelectedTracker));
        }

        /// <summary>
        /// Called to refresh the values in the Verify Tracker section
        /// </summary>
        public void RefreshVerifyTrackerValues()
        {
            // Uses the field directly, so a tracker must be selected; with none, this line throws.
            _selectedTracker.RefreshVerifyValues();

        }

        private void CreateTracker()
        {
            // The base name is checked against all current tracker names so the new tracker gets a
            // name not yet taken.
            string newName = NameUtilities.GetUniqueName("Tracker", App.Trackers.Select(t => t.Name).ToList(), true);
            Tracker tracker = new Tracker(newName);

            // A failed save only shows a message; the tracker is still selected and added to the
            // lists below.
            if (!tracker.Save())
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Tracker Creation Failed", "Saving tracker to file failed.");
                WindowsBlurringEffects.UnBlurr();
            }

            // Selecting first raises SelectedTrackerChanged before the tracker appears in either
            // collection.
            SelectedTracker = new TrackerViewModel(tracker);
            Trackers.Add(SelectedTracker);
            App.AddTracker(tracker);
            
            // Unlike the check in DeleteTracker, this one ignores case and matches anywhere in the
            // name.
            if (!SelectedTracker.Name.ToLower().Contains("3-dot tracker")) EngineTrackers.Add(SelectedTracker);
        }

        private void DeleteTrackerAsync()
        {
            // Dispatcher.Invoke runs the delete on the UI thread and blocks the caller until it
            // finishes.
            Application.Current.Dispatcher.Invoke(() => DeleteTracker());
            
        }

        private void DeleteTracker()
        {
            if (SelectedTracker == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Tracker", "No tracker selected.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            // This check is case-sensitive, unlike the one in CreateTracker. It shows a message
            // and stops.
            if (SelectedTracker.Name.StartsWith("3-dot tracker"))
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Tracker", "Cannot manually delete a wheel probe tracker.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            
            // A failed file delete shows a message, and the tracker is still removed from groups,
            // sessions and lists below.
            if (!SelectedTracker.Tracker.Delete())
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Tracker", "Failed to delete tracker file.");
                WindowsBlurringEffects.UnBlurr();

            }
                                 

            // Every group is saved, whether or not it contained the tracker. For each group, all
            // sessions are scanned for definitions of that group. A session is saved once per
            // matching definition, so it can be saved several times.
            foreach(TrackerGroup tg in PellaRen.Common.Models.App.TrackerGroups)
            {
                tg.ListOfTrackerID.Remove(SelectedTracker.Tracker.Id);
                tg.Save();

                foreach (Session s in PellaRen.Common.Models.App.Sessions)
                {
                    foreach(TrackerGroupDefinition tgDef in s.TGDefinitions)
                    {
                        if (tgDef.TrackerGroupId == tg.Id)
                        {
                            tgDef.RemoveReferenceCoord(SelectedTracker.Tracker.Id);
                            tgDef.RemoveDefinitionCoord(SelectedTracker.Tracker.Id);
                            s.Save();
                        }
                    }
                    
                }
            }
            // SelectedTracker is cleared only after these removals because each of them, and the
            // loops above, still reads it.
            App.Trackers.Remove(SelectedTracker.Tracker);
            Trackers.Remove(SelectedTracker);
            EngineTrackers.Remove(SelectedTracker);
            SelectedTracker = null;
        }

        private void InvokeSelectedTrackerChanged(EventArgs e)
        {
            // Copying the delegate to a local means the null check and the call see the same
            // handler list. The event is raised with a null sender.
            EventHandler handler = SelectedTrackerChanged;
            if (handler == null) return;
            handler.Invoke(null, e);
        }

    }
}
