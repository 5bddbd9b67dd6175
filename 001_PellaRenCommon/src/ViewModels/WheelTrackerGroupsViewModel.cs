/*
 * Lists the structured and starburst tracker groups held in App.TrackerGroups as view models, and
 * lets the user create or delete them through commands. The constructor calls ReloadData, which
 * rebuilds the list and, when App.Current.Sphere has a matching camera pair, wraps it as
 * MeasuredSphere. Creation saves the new group first and adds it to App.TrackerGroups and the list
 * only on success. Deletion works on SelectedTrackerGroup and removes it from sessions, its
 * trackers and the list before clearing the selection.
 */
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels.Wrappers;
using EZMetrology.Extensions;
using EZMetrology.MVVM;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels
{
    public class WheelTrackerGroupsViewModel : BindableBase
    {
        #region Events

        /// <summary>
        /// Raised with a null sender whenever SelectedTrackerGroup changes to a different value,
        /// including to null after a deletion.
        /// </summary>
        public event EventHandler SelectedWheelTGChanged;
        #endregion

        #region Members

        private ObservableCollection<TrackerGroupViewModel> _wheelTrackerGroups;
        private TrackerGroupViewModel _selectedTrackerGroup;
        private CameraPairViewModel _calibrationCameraPair;
        private bool _showProgressPanel;
        private string _progressText;
        private SphereViewModel _measuredSphere;

        #endregion

        #region Properties

        public ObservableCollection<TrackerGroupViewModel> WheelTrackerGroups
        {
            get { return _wheelTrackerGroups; }
            set { SetValue(ref _wheelTrackerGroups, value); }
        }

        public TrackerGroupViewModel SelectedTrackerGroup
        {
            get { return _selectedTrackerGroup; }
            set
            {
                // The equality check keeps the event from firing when the same group is assigned
                // again.
                if (_selectedTrackerGroup != value)
                {
                    SetValue(ref _selectedTrackerGroup, value);
                    InvokeSelectedWheelTGChanged(EventArgs.Empty);
                }
            }
        }

        public CameraPairViewModel CalibrationCameraPair
        {
            get { return _calibrationCameraPair; }
            set { SetValue(ref _calibrationCameraPair, value); }
        }        

        public bool ShowProgressPanel
        {
            get { return _showProgressPanel; }
            set { SetValue(ref _showProgressPanel, value); }
        }

        public string ProgressText
        {
            get { return _progressText; }
            set { SetValue(ref _progressText, value); }
        }

        public SphereViewModel MeasuredSphere
        {
            get { return _measuredSphere; }
            set { SetValue(ref _measuredSphere, value); }
        }

        #endregion

        #region Commands

        public RelayCommand<string> CreateWheelTrackerGroupCommand
        {
            // A new command object is built on each read; the string parameter picks the group
            // type.
            get { return new RelayCommand<string>(selection => CreateWheelTrackerGroup(selection)); }
        }

        public RelayCommand DeleteWheelTrackerGroupCommand
        {
            get { return new RelayCommand(DeleteWheelTrackerGroup); }
        }        

        #endregion

        #region Constructors

        public WheelTrackerGroupsViewModel()
        {          
            ShowProgressPanel = false;

            //initial : Load Data
            ReloadData();
        }

        #endregion

        #region Command Methods       
        public void ReloadData()
        {            
            //Wheel Tracker Groups
            var structTrackerGroups = from tg in App.TrackerGroups
                                      where tg.Type == TrackerGroupType.Structured || tg.Type == TrackerGroupType.StructuredStarburst
                                      select new TrackerGroupViewModel(tg);
            // Replaces the whole collection rather than clearing it, so bindings receive a
            // property change for WheelTrackerGroups.
            WheelTrackerGroups = new ObservableCollection<TrackerGroupViewModel>(structTrackerGroups);

            // MeasuredSphere is set only when both the sphere and its camera pair are found;
            // otherwise the earlier value is kept.
            if(App.Current.Sphere != null)
            {
                CameraPair cameraPair = App.CameraPairs.FirstOrDefault(cp => cp.Id == App.Current.Sphere.CameraPairId);
                if (cameraPair != null)
                {
                    MeasuredSphere = new SphereViewModel(App.Current.Sphere, cameraPair);
                }
            }
        }
        
        /// <summary>
        /// Gives the selected group a verification result built from a new default
        /// WheelCalibVerifResult; SelectedTrackerGroup must not be null here.
        /// </summary>
        private void ReloadTrackerGroupVerifyResults()
        {
            SelectedTrackerGroup.SetWheelCalibVerifResult(new WheelCalibVerifResultViewModel(new WheelCalibVerifResult()));
        }

        private void CreateWheelTrackerGroup(string selection)
        {
            // Only "Struct" and "Star" are accepted; any other value, including null, does
            // nothing.
            if (selection != "Struct" && selection != "Star")
                return;

            // The name is made unique against every existing tracker group, not just wheel groups.
            string newName = NameUtilities.GetUniqueName("Wheel Tracker Group", App.TrackerGroups.Select(tg => tg.Name).ToList(), true);
            TrackerGroup wtrackerGroup = null;
            if (selection == "Struct")
                wtrackerGroup = new TrackerGroup(newName, TrackerGroupType.Structured);
            else
                wtrackerGroup = new TrackerGroup(newName, TrackerGroupType.StructuredStarburst);

            // Lists are changed only after the save succeeds, so memory and file stay in step; on
            // failure the window is blurred around the message and unblurred after it.
            if (wtrackerGroup.Save())
            {
                App.TrackerGroups.Add(wtrackerGroup);
                WheelTrackerGroups.Add(new TrackerGroupViewModel(wtrackerGroup));
            }
            else
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Failed to create tracker group", "There was a problem saving the tracker group to file");
                WindowsBlurringEffects.UnBlurr();
            }
        }

        private void DeleteWheelTrackerGroup()
        {
            // With nothing selected the command does nothing.
            if (SelectedTrackerGroup != null)
            {
                //remove any references in the sessions
                foreach (Session session in App.Sessions) //sessions in memory
                {
                    // Each in-memory session drops the group's definitions and its id from every
                    // location definition, then is saved, even when nothing was removed.
                    session.TGDefinitions.RemoveAll(tgd => tgd.TrackerGroupId == SelectedTrackerGroup.TrackerGroup.Id);
                    foreach (LocationDefinition locDefinition in session.LocDefinitions)
                    {
                        locDefinition.TrackerGroupIds.RemoveAll(tgi => tgi == SelectedTrackerGroup.TrackerGroup.Id);                        
                    }
                    session.Save();
                }

                //remove the trackers
                foreach (var trackerId in SelectedTrackerGroup.TrackerGroup.ListOfTrackerID)
                {
                    // Tracker ids with no loaded tracker are skipped.
                    var tracker = App.Trackers.FirstOrDefault(t => t.Id == trackerId);
                    if (tracker != null)
                    {
                        tracker.Delete();
                        App.Trackers.Remove(tracker);
                    }
                }

                //remove the tracker Group
                SelectedTrackerGroup.Delete();
                WheelTrackerGroups.Remove(SelectedTrackerGroup);
                // Clearing the selection last raises SelectedWheelTGChanged, after the group is
                // gone from the list.
                SelectedTrackerGroup = null;
            }
        }
        #endregion

        #region - Invoke Events -   
        private void InvokeSelectedWheelTGChanged(EventArgs e)
        {
            var handler = SelectedWheelTGChanged;
            if (handler != null)
                handler(null, e);
        }
        #endregion
    }
}
