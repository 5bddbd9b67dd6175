/*
 * Hosts three tab view models (reference setup, preview and multi-camera alignment) and tracks
 * whether the reference sequence is complete. Commands, event subscription and reload calls are
 * forwarded to the setup and alignment tab contents. The constructor hooks several events so that
 * DetermineIfSequenceComplete reruns when they fire: the app's active-session change, the TG
 * verify container's property changes, the active session's definition changes and each location
 * definition's verify-results change. When sequence control is off, the sequence is treated as
 * complete and the check exits at once.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.ComponentModel;
using System.Linq;

namespace PellaRen.Common.ViewModels
{
    public class CameraReferenceContainerViewModel : BindableBase
    {
        private TabPageViewModel<CameraReferenceViewModel> _setupReferenceTab;
        private TabPageViewModel<VerifyViewModel> _previewTab;
        private TabPageViewModel<MultiCamAlignmentViewModel> _multiCamAlignTab;
        private int _selectedTabIndex;
        private bool _sequenceComplete;
        private AppSettingsViewModel _shareSettingsTabVM;

        public TabPageViewModel<CameraReferenceViewModel> SetupReferenceTab
        {
            get => _setupReferenceTab;
            set => SetValue(ref _setupReferenceTab, value);
        }

        public TabPageViewModel<VerifyViewModel> PreviewTab
        {
            get => _previewTab;
            set => SetValue(ref _previewTab, value);
        }

        public TabPageViewModel<MultiCamAlignmentViewModel> MultiCamAlignTab
        {
            get => _multiCamAlignTab;
            set => SetValue(ref _multiCamAlignTab, value);
        }

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            // The equality check skips redundant work; IsCamAlignTabSel is derived from the index,
            // so it must be notified with every real change.
            set { if (value != _selectedTabIndex) { SetValue(ref _selectedTabIndex, value); OnPropertyChanged(nameof(IsCamAlignTabSel)); } }
        }

        public bool SequenceComplete
        {
            get => _sequenceComplete;
            set => SetValue(ref _sequenceComplete, value);
        }

        public bool ShowMultCamAlignTab
        {
            get
            {
                // This is read live from the app on every get, and nothing here notifies on its
                // own, which is why ReloadData raises the change for it.
                return MainViewModel.Current.App.MultiCameraAlignment;
            }
        }

        public bool IsCamAlignTabSel
        {
            get
            {
                // The index 2 is fixed here, so this is only meaningful while the tab at that
                // position is the alignment tab.
                return SelectedTabIndex == 2;
            }

        }

        public AppSettingsViewModel SharedSettingsTabVM
        {
            get => _shareSettingsTabVM;
            set => SetValue(ref _shareSettingsTabVM, value);
        }

        /// <summary>
        /// Each get builds a new RelayCommand, so no command instance is shared between reads.
        /// </summary>
        public RelayCommand ToggleMeasuringCommand { get { return new RelayCommand(ToggleMeasuring); } }
        public RelayCommand VerifyCamAlignmentCommand { get { return new RelayCommand(VerifyCamAlignment); } }

        public CameraReferenceContainerViewModel(VerifyViewModel verifyVM, AppSettingsViewModel _sharedSettingsTabVM)
        {
            _selectedTabIndex = 0;

            CameraReferenceViewModel setupReferenceVM = new CameraReferenceViewModel();
            MultiCamAlignmentViewModel testVM = new MultiCamAlignmentViewModel();

            SetupReferenceTab = new TabPageViewModel<CameraReferenceViewModel>("Setup Reference", setupReferenceVM);
            PreviewTab = new TabPageViewModel<VerifyViewModel>("Preview", verifyVM);
            MultiCamAlignTab = new TabPageViewModel<MultiCamAlignmentViewModel>("Multi Cam Alignment", testVM);

            SharedSettingsTabVM = _sharedSettingsTabVM;

            // With sequence control on, this starts false and stays false until one of the hooked
            // events runs DetermineIfSequenceComplete; the constructor itself never runs the
            // check.
            SequenceComplete = !App.Current.SequenceControl;

            // Passing this as sender selects the branch that hooks app-level events. That branch
            // then recurses into the session branch and the location-definition branch.
            SubscribeToChangedEvents(this, EventArgs.Empty);
        }

        public void ToggleMeasuring()
        {
            // Both alignment commands delegate straight to the alignment tab's content view model.
            MultiCamAlignTab.ContentVM.ToggleMeasuring();
        }

        public void VerifyCamAlignment()
        {
            MultiCamAlignTab.ContentVM.VerifyCamAlignment();
        }

        public void SubscribeAllEventListeners()
        {
            SetupReferenceTab.ContentVM.SubscribeAllEventListeners();
            MultiCamAlignTab.ContentVM.SubscribeAllEventListeners();
        }

        public void UnsubscribeAllEventListeners()
        {
            SetupReferenceTab.ContentVM.UnsubscribeAllEventListeners();
            MultiCamAlignTab.ContentVM.UnsubscribeAllEventListeners();
        }

        public void ReloadData()
        {
            SetupReferenceTab.ContentVM.ReloadData();
            MultiCamAlignTab.ContentVM.ReloadData();
            // ShowMultCamAlignTab has no backing field, so this notification is what makes the
            // view re-read the app setting after a reload.
            OnPropertyChanged(nameof(ShowMultCamAlignTab));
        }

        #region Helper Methods

        /// <summary>
        /// This handler is shared by every hooked event, so it has to accept any EventArgs type.
        /// </summary>
        void DetermineIfSequenceComplete(object sender, EventArgs e)
        {
            if (!App.Current.SequenceControl)
            {
                SequenceComplete = true;
                return;
            }

            // PropertyChanged events are only acted on for SequenceComplete. Other event types,
            // such as session changes, definition changes and verify results, always pass through
            // to the check.
            PropertyChangedEventArgs pce = e as PropertyChangedEventArgs;
            if (pce != null)
                if (pce.PropertyName != nameof(SequenceComplete)) return;

            bool seqComplete = true;
            try
            {
                // The sequence is complete only if the verify container is complete and every
                // setup column's location definition has verified reference results. For example,
                // with two columns where one has null ReferenceResults, Any returns true and the
                // result becomes false.
                seqComplete &= MainViewModel.Current.TGVerifyContainerViewModel.SequenceComplete;
                seqComplete &= !SetupReferenceTab.ContentVM.CameraReferenceColumns.Select(crc => crc.LocationDefinition.LocationDefinition).Any(ld => ld.ReferenceResults == null || !ld.ReferenceResults.IsVerified);
            }
            catch (NullReferenceException)
            {
                // A null anywhere in the chain counts as incomplete instead of escaping the event
                // handler.
                seqComplete = false;
            }
            catch (Exception)
            {
                // Any other exception breaks into an attached debugger and reads as an
                // incomplete sequence.
                seqComplete = false;
                System.Diagnostics.Debugger.Break();
            }

            SequenceComplete = seqComplete;
        }

        void SubscribeToChangedEvents(object sender, EventArgs e)
        {
            // Removing before adding keeps exactly one subscription per handler, however often
            // this method runs.
            if (sender == this)
            {
                App.ActiveSessionChanged -= SubscribeToChangedEvents;
                App.ActiveSessionChanged += SubscribeToChangedEvents;

                App.ActiveSessionChanged -= DetermineIfSequenceComplete;
                App.ActiveSessionChanged += DetermineIfSequenceComplete;

                MainViewModel.Current.TGVerifyContainerViewModel.PropertyChanged -= DetermineIfSequenceComplete;
                MainViewModel.Current.TGVerifyContainerViewModel.PropertyChanged += DetermineIfSequenceComplete;

                // Once the app-level hooks are in place, the null-sender branch goes on to hook
                // the active session.
                SubscribeToChangedEvents(null, EventArgs.Empty);
            }

            if (sender == null)
            {
                // With no active session there is nothing further to hook.
                if (App.ActiveSession == null)
                    return;

                App.ActiveSession.TGDefinitionsChanged -= SubscribeToChangedEvents;
                App.ActiveSession.TGDefinitionsChanged += SubscribeToChangedEvents;

                App.ActiveSession.TGDefinitionsChanged -= DetermineIfSequenceComplete;
                App.ActiveSession.TGDefinitionsChanged += DetermineIfSequenceComplete;

                // Recursing with the session as sender reaches the else branch, which hooks each
                // location definition. That branch does not read the collection-changed args built
                // here.
                SubscribeToChangedEvents(App.ActiveSession, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, App.ActiveSession.TGDefinitions.ToList()));

            }
            else
            {
                // Any Session arriving as sender has all of its location definitions re-hooked, so
                // definitions added later also get the handler.
                Session s = sender as Session;

                if (s != null)
                {
                    var r = sender as Session;

                    foreach (LocationDefinition ld in r.LocDefinitions)
                    {
                        ld.ReferenceVerifyResultsChanged -= DetermineIfSequenceComplete;
                        ld.ReferenceVerifyResultsChanged += DetermineIfSequenceComplete;
                    }
                }
            }
        }
        #endregion
    }
}
