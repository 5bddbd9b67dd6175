/*
 * Lets the user attach tracker groups and one camera pair to a single location definition. The
 * constructor wraps the location definition, finds its current camera pair in App.CameraPairs,
 * lists the camera pairs that no active location holds, and fills the tracker group lists through
 * UpdateAvailableTG. Setting TGListSelIndex or CPListSelIndex from a flyout list calls
 * AddSelectedTrackerGroup or AddSelectedCameraPair. These move the chosen item between the
 * available and assigned collections and update App.ActiveSession. Camera pair changes also edit
 * the available list of every column in the hardware setup, then reload and restart capture on the
 * VerifyViewModel passed to UpdateVerifyViewReference, so that reference has to be set before a
 * pair is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using DevExpress.Xpf.Core;
using PellaRen.Common.Utilities;
using System.Windows;

using PellaRen.Common.Models;

using PellaRen.Common;
using System.Windows.Interop;
using Microsoft.Win32;

using System.Drawing.Imaging;
using System.Windows.Media;
using DevExpress.Mvvm.Native;
using GalaSoft.MvvmLight.Command;
using EZMetrology.MVVM;

using System.Security.Principal;

namespace PellaRen.Common.ViewModels
{
    public class HardwareColumnViewModel : EZMetrology.MVVM.BindableBase
    {


        CameraPairViewModel _selectedCameraPair;
        public CameraPairViewModel SelectedCameraPair
        {
            get => _selectedCameraPair;
            set => SetValue(ref _selectedCameraPair, value);
        }

        TrackerGroupViewModel _selectedTrackerGroup;
        public TrackerGroupViewModel SelectedTrackerGroup
        {
            get => _selectedTrackerGroup;
            set
            {
                SetValue(ref _selectedTrackerGroup, value);

                // RemoveTrackerButtonIsEnabled is computed from SelectedTrackerGroup, so bound
                // controls only refresh if it is raised here by hand.
                OnPropertyChanged(nameof(RemoveTrackerButtonIsEnabled));
            }
        }

        LocationDefinitionViewModel _locationDefinition;
        public LocationDefinitionViewModel LocationDefinition
        {
            get => _locationDefinition;
            set => SetValue(ref _locationDefinition, value);
        }

        ObservableCollection<CameraPairViewModel> _availableCameraPairs;
        public ObservableCollection<CameraPairViewModel> AvailableCameraPairs
        {
            get => _availableCameraPairs;
            set => SetValue(ref _availableCameraPairs, value);
        }

        ObservableCollection<TrackerGroupViewModel> _availableTrackerGroups;
        public ObservableCollection<TrackerGroupViewModel> AvailableTrackerGroups
        {
            get => _availableTrackerGroups;
            set => SetValue(ref _availableTrackerGroups, value);
        }

        ObservableCollection<TrackerGroupViewModel> _TrackerGroupsOnLocation;
        public ObservableCollection<TrackerGroupViewModel> TrackerGroupsOnLocation
        {
            get => _TrackerGroupsOnLocation;
            set => SetValue(ref _TrackerGroupsOnLocation, value);
        }

        /// <summary>
        /// -1 means nothing is selected. The setter only acts when the value changes, and
        /// AddSelectedTrackerGroup resets the backing field to -1 directly. Because of that reset,
        /// picking the same row again still counts as a change: after index 2 is added and removed
        /// from the list, picking index 2 again adds the item that shifted into that row.
        /// </summary>
        int _tgListSelIndex = -1;
        public int TGListSelIndex
        {
            get
            {
                return _tgListSelIndex;
            }
            set
            {
                if (_tgListSelIndex != value)
                {
                    _tgListSelIndex = value;
                    // The add runs before the notification, so the UI hears about the index only
                    // after the backing field has been reset.
                    AddSelectedTrackerGroup(_tgListSelIndex);
                    OnPropertyChanged(nameof(TGListSelIndex));
                }
            }
        }

        bool _tgListViewEnabled;
        public bool TGListViewEnabled
        {
            get
            {
                return _tgListViewEnabled;
            }
            set
            {
                SetValue(ref _tgListViewEnabled, value);
            }
        }

        /// <summary>
        /// Setting this to a valid index adds that pair. Setting it to -1 calls
        /// AddSelectedCameraPair(-1), which returns at its range check.
        /// </summary>
        int _cpListSelIndex = -1;
        public int CPListSelIndex
        {
            get
            {
                return _cpListSelIndex;
            }
            set
            {
                if (_cpListSelIndex != value)
                {
                    _cpListSelIndex = value;
                    AddSelectedCameraPair(_cpListSelIndex);
                    OnPropertyChanged(nameof(CPListSelIndex));
                }
            }
        }

        bool _cpListViewEnabled;
        public bool CPListViewEnabled
        {
            get
            {
                return _cpListViewEnabled;
            }
            set
            {
                SetValue(ref _cpListViewEnabled, value);
            }
        }
        string _addCameraPairButton_Text;
        public string AddCameraPairButton_Text
        {
            // The getter ignores the backing field and derives the text from SelectedCameraPair:
            // "Add" when none is set, "Change" otherwise. Code that changes the pair therefore
            // raises this property by name.
            get
            {
                if (SelectedCameraPair == null)
                    return "Add";
                else
                    return "Change";
            }
            set => SetValue(ref _addCameraPairButton_Text, value);
        }

        public bool RemoveTrackerButtonIsEnabled => SelectedTrackerGroup != null;
        public bool RemoveCameraPairButtonIsEnabled => SelectedCameraPair != null;

        /// <summary>
        /// Each read builds a new RelayCommand around the matching private method.
        /// </summary>
        public RelayCommand AddTrackerButtonCommand => new RelayCommand(EnableFlyoutListView);
        public RelayCommand AddCameraButtonCommand => new RelayCommand(EnableCPFlyoutListView);
        public RelayCommand RemoveSelectedTrackerGroupCommand => new RelayCommand(RemoveSelectedTrackerGroup);
        public RelayCommand RemoveSelectedCameraPairCommand => new RelayCommand(RemoveSelectedCameraPair);

        VerifyViewModel _VerifyViewModel;
        public HardwareColumnViewModel(LocationDefinition locDef)
        {



            LocationDefinition = new LocationDefinitionViewModel(locDef);

            // If no pair in App.CameraPairs matches the stored id, SelectedCameraPair stays null
            // and the button reads "Add".
            var cameraPair = App.CameraPairs.FirstOrDefault(cp => cp.Id == locDef.CameraPairId);
            if (cameraPair != null)
            {
                SelectedCameraPair = new CameraPairViewModel(cameraPair);
            }
               
          
          
            // A pair is offered only if no active location holds it. If this location is active,
            // its own current pair is therefore left out of the list.
            var availableCP = App.CameraPairs.Where(cp => !App.ActiveSession.ActiveLocations.Any(loc => (loc.CameraPair?.Id ?? Guid.Empty) == cp.Id));
            var vmCP = availableCP.Select(cp => new CameraPairViewModel(cp));


            AvailableCameraPairs = new ObservableCollection<CameraPairViewModel>(vmCP);
            UpdateAvailableTG();
        }

        /// <summary>
        /// A null argument is ignored, so an existing reference is never cleared here.
        /// </summary>
        public void UpdateVerifyViewReference(VerifyViewModel vm)
        {
            if (vm != null)
                _VerifyViewModel = vm;
        }

        /// <summary>
        /// Adds the tracker group at selIndex in AvailableTrackerGroups to this location. Indices
        /// outside the list do nothing. It rejects a cloud group whose center tracker already
        /// appears in another cloud group on this location. Otherwise it makes sure the session has
        /// a definition for the group, then moves the view model from the available collection to
        /// the assigned one.
        /// </summary>
        void AddSelectedTrackerGroup(int selIndex)
        {
            if (selIndex < 0 || selIndex > AvailableTrackerGroups.Count - 1)
                return;

            var tgVM = AvailableTrackerGroups[selIndex];
            _tgListSelIndex = -1;

            // Check if the new Cloud TrackerGroup shares a common center tracker with a cloud TrackerGroupAlready assigned to the location
            if (tgVM?.TrackerGroup?.Type == TrackerGroupType.Cloud)
            {
                // The center tracker is taken to be the first tracker in the group. The check
                // looks for it among all trackers of the other cloud groups on this location,
                // skipping a group with the same id.
                var centerID =  tgVM.TrackerVMs.First().Tracker.Id;
                var testCloudMatch = TrackerGroupsOnLocation.Any(x => x.TrackerGroup.Type == TrackerGroupType.Cloud && x.TrackerVMs.Any(y=>y.Tracker.Id== centerID) && x.TrackerGroup.Id != tgVM.TrackerGroup.Id);
                if (testCloudMatch)
                {

                    WindowsBlurringEffects.Blurr();
                    DXMessageBox.Show("Cannot add the selected Cloud Tracker Group.\n\nThere is already a Cloud Tracker Group assigned to this Location with the same Center Tracker.Center Trackers must be unique between Cloud Tracker Groups on the same Location.", "Cloud - Center Tracker Warning",
                                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    WindowsBlurringEffects.UnBlurr();
                    return;
                }
            }


            // A session definition is created only when none exists for this group. It is filled
            // by running each getter/setter pair that EnumerateAssignmentDelegates returns for the
            // new definition and the group. Next, the definition's MirrorDefinition is set to true
            // when this location's name contains "right" in any case, and false otherwise.
            if (!App.ActiveSession.TGDefinitions.Any(tgd => tgd.TrackerGroupId == tgVM.TrackerGroup.Id))
            {
                var tgDefN = new TrackerGroupDefinition(tgVM.TrackerGroup);
                foreach (var (getter, setter) in TrackedObjectName.EnumerateAssignmentDelegates(tgDefN, tgVM.TrackerGroup, null))
                {
                    var val = getter();
                    setter(val);
                }
                App.ActiveSession.TGDefinitions.Add(tgDefN);
            }

            //Check if the TG Def should have mirror def set (TG will default to no mirror def)
            if (LocationDefinition.Name.ToString().ToLower().Contains("right"))
                App.ActiveSession.TGDefinitions.First(tgd => tgd.TrackerGroupId == tgVM.TrackerGroup.Id).MirrorDefinition = true;
            else
                App.ActiveSession.TGDefinitions.First(tgd => tgd.TrackerGroupId == tgVM.TrackerGroup.Id).MirrorDefinition = false;

            // The id goes onto the location definition first, then the view model moves from the
            // available list to the assigned list.
            LocationDefinition.AddTrackerGroupId(tgVM.TrackerGroup.Id);
            TrackerGroupsOnLocation.Add(tgVM);
            AvailableTrackerGroups.Remove(tgVM);
            TGListSelIndex = -1;
        }

        /// <summary>
        /// Rebuilds both tracker group collections from App.TrackerGroups, using this location's
        /// TrackerGroupIds. Both lists keep App.TrackerGroups order. The available list leaves out
        /// groups whose ListOfTrackerID is null or empty. New view models are created on every
        /// call, so earlier view model instances are not reused.
        /// </summary>
        void UpdateAvailableTG()
        {

            var TrackerGroupIdsOnLocations = LocationDefinition.LocationDefinition.TrackerGroupIds;

            var availableTG = App.TrackerGroups.Where(tg => TrackerGroupIdsOnLocations.Contains(tg.Id));
            var tgVMs = availableTG.Select(tg => new TrackerGroupViewModel(tg));

            TrackerGroupsOnLocation = new ObservableCollection<TrackerGroupViewModel>(tgVMs);

            //Update availalble list
            availableTG = App.TrackerGroups.Where(tg => !TrackerGroupIdsOnLocations.Contains(tg.Id) && tg.ListOfTrackerID != null && tg.ListOfTrackerID.Count > 0);
            var avtgVMs = availableTG.Select(tg => new TrackerGroupViewModel(tg));

            AvailableTrackerGroups = new ObservableCollection<TrackerGroupViewModel>(avtgVMs);

        }




        /// <summary>
        /// Rebuilds the lists from the current location definition before the tracker group flyout
        /// opens.
        /// </summary>
        void EnableFlyoutListView()
        {
            UpdateAvailableTG();

            TGListViewEnabled = true;
        }

        void EnableCPFlyoutListView()
        {
            CPListViewEnabled = true;
        }

        /// <summary>
        /// Removes SelectedTrackerGroup from this location. The session definition's mirror flag is
        /// cleared. The definition itself is deleted only when exactly one location definition
        /// still lists the group; the count runs before this location drops the id. Example: a
        /// group on two locations gives a count of 2, so its definition is kept.
        /// </summary>
        void RemoveSelectedTrackerGroup()
        {
            if (SelectedTrackerGroup == null)
                return;

            //Remove Tracker Group Definition
            if (App.ActiveSession.TGDefinitions.Any(x => x.TrackerGroupId == SelectedTrackerGroup.TrackerGroup.Id))
            {
                var tgDef = App.ActiveSession.TGDefinitions.First(tgd => tgd.TrackerGroupId == SelectedTrackerGroup.TrackerGroup.Id);
                tgDef.MirrorDefinition = false;
                if (App.ActiveSession.LocDefinitions.Count(ld => ld.TrackerGroupIds.Contains(tgDef.TrackerGroupId)) == 1)
                {
                    App.ActiveSession.TGDefinitions.Remove(tgDef);
                }
            }

            LocationDefinition.RemoveTrackerGroupId(SelectedTrackerGroup.TrackerGroup.Id);

            // This check runs after the id is removed. If the group was the location's reference
            // tracker group, both the tracker reference and the orientation reference are reset.
            if (LocationDefinition.LocationDefinition.ReferenceTrackerGroupID == SelectedTrackerGroup.TrackerGroup.Id)
            {
                LocationDefinition.ResetTrackerRef();
                LocationDefinition.ResetOrientationRef();
            }

            AvailableTrackerGroups.Add(SelectedTrackerGroup);
            TrackerGroupsOnLocation.Remove(SelectedTrackerGroup);
        }


        /// <summary>
        /// Assigns the camera pair at selIndex in AvailableCameraPairs to this location, or
        /// replaces the current one. The new pair is rejected if its resolution differs from a pair
        /// on any active location, or if another location already holds it.
        /// </summary>
        private void AddSelectedCameraPair(int selIndex)
        {
            if (selIndex < 0 || selIndex > AvailableCameraPairs.Count - 1)
                return;

            var cpVM = AvailableCameraPairs[selIndex];
            _tgListSelIndex = -1;



            var ActiveLocs = App.ActiveSession.ActiveLocations.Where(x => x.CameraPair != null).ToList();

            // Any active location with a pair of a different size blocks the add. Example: a
            // 1920x1080 pair in use blocks a 2448x2048 candidate. If this location is active, its
            // own current pair counts too.
            if (ActiveLocs.Any(cam => cam?.CameraPair?.XResolution != cpVM.XResolution || cam?.CameraPair?.YResolution != cpVM.YResolution))
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Add Camera Pair", "Camera Pairs with different resolution cameras are not currently supported");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            // The candidate's resolution is kept here for creating the hardware interface further
            // down.
            int xRes = cpVM.XResolution;
            int yRes = cpVM.YResolution;

            // Locations are compared by name, so a pair already on this location passes the check
            // and only another location's pair blocks it.
            if (App.ActiveSession.ActiveLocations.Where(loc => loc.Name != LocationDefinition.LocationDefinition.LocationName).Any(loc => (loc.CameraPair?.Id ?? Guid.Empty) == cpVM.Pair.Id))
            {

                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Add Camera Pair", "Camera Pair not added. Can't add a camera pair to more than one location!");
                WindowsBlurringEffects.UnBlurr();
                return;
            }

            // Replacing a pair first removes the old one. That stops capture and puts the old pair
            // back into every column's available list.
            if (SelectedCameraPair != null)
            {

                RemoveSelectedCameraPair();
            }

            // Each user ROI comes from the candidate camera's settings. A missing camera, missing
            // settings or missing ROI gives an empty rectangle.
            LocationDefinition.LocationDefinition.CameraAUserROI = cpVM.CameraA?.CameraSettings?.Roi ?? System.Drawing.Rectangle.Empty;
            LocationDefinition.LocationDefinition.CameraBUserROI = cpVM.CameraB?.CameraSettings?.Roi ?? System.Drawing.Rectangle.Empty;
            LocationDefinition.AddCameraPair(cpVM.Pair.Id);

            // The pair is taken out of every column's list, this one included. A column that does
            // not hold it is left unchanged.
            foreach (HardwareColumnViewModel hvm1 in MainViewModel.Current.HardwareSetupViewModel.HardwareColumns)
            {
                hvm1.AvailableCameraPairs.Remove(hvm1.AvailableCameraPairs.FirstOrDefault(cp => cp.Pair.Id == cpVM.Pair.Id));
                hvm1.OnPropertyChanged(nameof(AvailableCameraPairs));
            }

            CPListSelIndex = -1;

            SelectedCameraPair = cpVM;

            // The hardware interface is replaced only when none exists or its resolution differs
            // from the new pair's. If creation returns null, the current interface stays.
            if (!(SelectedCameraPair != null &&
                App.HardwareInterface != null &&
                App.HardwareInterface.HorizontalResolution == SelectedCameraPair.XResolution &&
                App.HardwareInterface.VerticalResolution == SelectedCameraPair.YResolution))
            {

                var newHIsetup = HardwareInterface.CreateAndReturnHWInterface(xRes, yRes);
                if (newHIsetup != null) AppManager.AssignAndInitializeHardwareInterface(newHIsetup, true);
            }

            OnPropertyChanged(nameof(RemoveCameraPairButtonIsEnabled));
            OnPropertyChanged(nameof(AddCameraPairButton_Text));
            // Capture restarts with the new pair. This call goes through _VerifyViewModel without
            // a null check, so the reference has to be set first.
            _VerifyViewModel.ReloadData();
            _VerifyViewModel.StartCapturing();
        }

        /// <summary>
        /// Detaches the current pair from this location. Capture stops if a VerifyViewModel is set.
        /// Every column, this one included, gets a new view model for the pair in its available
        /// list. Each tracker group on the location is marked not found, and the selection is
        /// cleared.
        /// </summary>
        void RemoveSelectedCameraPair()
        {
            if (SelectedCameraPair == null)
                return;

            if (_VerifyViewModel != null)
            {
                _VerifyViewModel.StopCapturing();
            }
            foreach (HardwareColumnViewModel hvm1 in MainViewModel.Current.HardwareSetupViewModel.HardwareColumns)
            {
                hvm1.AvailableCameraPairs.Add(new CameraPairViewModel(SelectedCameraPair.Pair));
                hvm1.OnPropertyChanged(nameof(AvailableCameraPairs));
            }

            LocationDefinition.RemoveCameraPair();
            LocationDefinition.TrackerGroups.ToList().ForEach(x => x.TrackerGroup.TrackerGroupFound = false);
            SelectedCameraPair = null;

            OnPropertyChanged(nameof(RemoveCameraPairButtonIsEnabled));
            OnPropertyChanged(nameof(AddCameraPairButton_Text));
        }

    }


}
