/*
 * Builds and coordinates the tabs of the drive screen: the drive, preview and details pages, plus
 * a shared settings view model and procedure setup. Switching tabs through SelectedTabIndex
 * decides whether the recording command bar is shown and, when it is shown, reloads the drive
 * page's data. Other view models reach this object to jump to one tracker group's details. The
 * owner calls ReloadData and the subscribe and unsubscribe methods, which pass through to the
 * drive and details pages.
 */
using PellaRen.Common.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace PellaRen.Common.ViewModels
{
    using EZMetrology.MVVM;

    public class DriveViewContainerViewModel : BindableBase
    {
        /// <summary>
        /// Values follow tab order: Drive is 0, Preview 1, Details 2, Sequence 3 and
        /// RecordingSettings 4. SelectedTabIndex is compared against casts of these values.
        /// </summary>
        private enum TabIndexes
        {
            Drive,
            Preview,
            Details,
            Sequence,
            RecordingSettings,
        }

        private TabPageViewModel<DriveViewViewModel> _driveTab;
        private TabPageViewModel<VerifyViewModel> _previewTab;
        private TabPageViewModel<TrackerDetailsViewModel> _detailsTab;
        private int _selectedTabIndex;
        private bool _showRecordingCommandBar;
        private ProcedureSetupViewModel _procedureSetupViewModel;

        private ProcedureViewModel _procedureViewModel;
        private AppSettingsViewModel _shareSettingsTabVM; //For sharing one instance of savedexporttypeviewmodel in both settings and drive tabs
        private RecordingStatusViewModel _recordingStatusViewModel;

        public TabPageViewModel<DriveViewViewModel> DriveTab
        {
            get => _driveTab;
            set => SetValue(ref _driveTab, value);
        }

        public TabPageViewModel<VerifyViewModel> PreviewTab
        {
            get => _previewTab;
            set => SetValue(ref _previewTab, value);
        }

        public TabPageViewModel<TrackerDetailsViewModel> DetailsTab
        {
            get => _detailsTab;
            set => SetValue(ref _detailsTab, value);
        }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // The command bar check runs after the new index is stored, because it reads
                // SelectedTabIndex. It runs on every set, even when the value is unchanged.
                SetValue(ref _selectedTabIndex, value);
                HideOrShowRecordingCommandBar();

            }
        }

        public bool ShowRecCommandBar
        {
            get => _showRecordingCommandBar;
            set => SetValue(ref _showRecordingCommandBar, value);
        }

        public ProcedureSetupViewModel ProcedureSetupViewModel
        {
            get => _procedureSetupViewModel;
            set => SetValue(ref _procedureSetupViewModel, value);
        }

        public ProcedureViewModel ProcedureViewModel
        {
            get => _procedureViewModel;
            set => SetValue(ref _procedureViewModel, value);
        }

        public AppSettingsViewModel SharedSettingsTabVM
        {
            get => _shareSettingsTabVM;
            set => SetValue(ref _shareSettingsTabVM, value);
        }

        public RecordingStatusViewModel RecordingStatusViewModel
        {
            get => _recordingStatusViewModel; 
            set => SetValue(ref _recordingStatusViewModel, value); 
        }

        public DriveViewContainerViewModel(VerifyViewModel verifyVM, RecordingStatusViewModel recStatusVM = null)
        {
            // The same recording status instance, which may be null, goes both to the drive page
            // and to this object's RecordingStatusViewModel.
            DriveViewViewModel driveViewVM = new DriveViewViewModel(recStatusVM);
            TrackerDetailsViewModel detailsVM = new TrackerDetailsViewModel();

            DriveTab = new TabPageViewModel<DriveViewViewModel>("Drive", driveViewVM);
            PreviewTab = new TabPageViewModel<VerifyViewModel>("Preview", verifyVM);
            DetailsTab = new TabPageViewModel<TrackerDetailsViewModel>("Details", detailsVM);
            SharedSettingsTabVM = new AppSettingsViewModel(App.Current);

            ProcedureSetupViewModel = new ProcedureSetupViewModel();

            RecordingStatusViewModel = recStatusVM;

            // Must stay last, because setting the index to Drive shows the command bar and calls
            // DriveTab.ContentVM.ReloadData, which needs DriveTab already assigned.
            SelectedTabIndex = (int)TabIndexes.Drive;
        }

        //Subscribes all subscribed event listeners child viewmodels may have in their constructors.
        public void SubscribeAllEventListeners()
        {
            DriveTab.ContentVM.SubscribeAllEventListeners();
            DetailsTab.ContentVM.SubscribeAllEventListeners();
        }

        //Can only be called once. Unsubscribe all event listeners only in main window closing method
        public void UnsubscribeAllEventListeners()
        {
            DriveTab.ContentVM.UnsubscribeAllEventListeners();
            DetailsTab.ContentVM.UnsubscribeAllEventListeners();
        }

        public void ReloadData()
        {
            // The drive and details pages reload first, then the procedure list is refreshed.
            DriveTab.ContentVM.ReloadData();
            DetailsTab.ContentVM.ReloadData();
            ProcedureSetupViewModel.UpdateProcedures();
        }

        public void ShowDetails(Guid trackerGroupId)
        {
            // FirstOrDefault leaves the selection null when no active group has the id; the tab
            // still switches.
            DetailsTab.ContentVM.SelectedTrackerGroup = DetailsTab.ContentVM.ActiveTrackerGroups.FirstOrDefault(tg => tg.TrackerGroup.Id == trackerGroupId);
            // Details (2) is neither Sequence nor RecordingSettings, so this switch also shows the
            // command bar and reloads the drive data.
            SelectedTabIndex = (int)TabIndexes.Details;
        }

        //Hides the recording command bar (grey area) if on the procedure setup tab or the recording settings
        //  tab.
        private void HideOrShowRecordingCommandBar()
        {
            // For example, index 3 or 4 hides the bar without reloading, while index 0, 1 or 2
            // shows it and reloads the drive page each time.
            if (SelectedTabIndex == (int)TabIndexes.Sequence ||
                SelectedTabIndex == (int)TabIndexes.RecordingSettings)
                ShowRecCommandBar = false;
            else
            {
                ShowRecCommandBar = true;
                DriveTab.ContentVM.ReloadData();
            }
        }

    }
}
