/*
 * Hosts the tracker group verification screen as two tabs, a coordinates tab built here and a
 * preview tab wrapping the given VerifyViewModel, together with the shared settings. It keeps
 * SequenceComplete up to date. SubscribeToChangedEvents hooks app, session and per-definition
 * events in stages, and every stage routes changes to DetermineIfSequenceComplete. That method
 * recomputes the flag from the hardware setup and the session's tracker group definitions.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using System;
using System.Linq;
using System.Windows;

namespace PellaRen.Common.ViewModels
{
    public class TGVerifyContainerViewModel : BindableBase
    {
        #region Members

        private TabPageViewModel<TrackerGroupVerifyViewModel> _tgCoordinatesTab;
        private TabPageViewModel<VerifyViewModel> _tgVerifyPreviewTab;
        private AppSettingsViewModel _shareSettingsTabVM;
        private bool _sequenceComplete;

        #endregion Members

        #region Properties

        public TabPageViewModel<TrackerGroupVerifyViewModel> TGCoordinatesTab
        {
            get => _tgCoordinatesTab;
            set => SetValue(ref _tgCoordinatesTab, value, nameof(TGCoordinatesTab));
        }

        public TabPageViewModel<VerifyViewModel> TGVerifyPreviewTab
        {
            get => _tgVerifyPreviewTab;
            set => SetValue(ref _tgVerifyPreviewTab, value, nameof(TGVerifyPreviewTab));
        }

        public AppSettingsViewModel SharedSettingsTabVM
        {
            get => _shareSettingsTabVM;
            set => SetValue(ref _shareSettingsTabVM, value, nameof(SharedSettingsTabVM));
        }

        public bool SequenceComplete
        {
            get => _sequenceComplete;
            set => SetValue(ref _sequenceComplete, value, nameof(SequenceComplete));
        }

        #endregion Properties

        #region Constructors

        public TGVerifyContainerViewModel(VerifyViewModel verifyVM, AppSettingsViewModel _sharedSettingsTabVM)
        {
            TrackerGroupVerifyViewModel tgVerifyCoords = new TrackerGroupVerifyViewModel();
            TGCoordinatesTab = new TabPageViewModel<TrackerGroupVerifyViewModel>("Coordinates", tgVerifyCoords);
            TGVerifyPreviewTab = new TabPageViewModel<VerifyViewModel>("Preview", verifyVM);
            SharedSettingsTabVM = _sharedSettingsTabVM;
            // With sequence control off the flag starts true; otherwise it starts false until the
            // first recomputation.
            SequenceComplete = App.Current.SequenceControl is false;
            // Passing this as the sender starts the subscription chain at its first stage.
            SubscribeToChangedEvents(this, EventArgs.Empty);
        }

        #endregion Constructors

        #region Methods

        public void SubscribeAllEventListeners()
        {
            TGCoordinatesTab.ContentVM.SubscribeAllEventListeners();
        }

        public void UnsubscribeAllEventListeners()
        {
            TGCoordinatesTab.ContentVM.UnsubscribeAllEventListeners();
        }

        /// <summary>
        /// Forwards to the coordinates tab; nothing is awaited here.
        /// </summary>
        public async void ReloadData()
        {
            TGCoordinatesTab.ContentVM.ReloadData();
        }

        private void DetermineIfSequenceComplete(object sender, EventArgs e)
        {
            // With sequence control off, the sequence counts as complete and no checks run.
            if (App.Current.SequenceControl is false)
            {
                SequenceComplete = true;
                return;
            }

            // From a PropertyChanged source only a SequenceComplete change matters; other args,
            // such as collection changes, pass through.
            if (e is System.ComponentModel.PropertyChangedEventArgs pcArgs)
                if (pcArgs.PropertyName != nameof(SequenceComplete))
                    return;

            bool complete = true;
            try
            {
                // Check all sets were used
                complete &= MainViewModel.Current.HardwareSetupViewModel.SequenceComplete;
                // Check all the locations
                var tgDefIds = App.ActiveSession.LocDefinitions.SelectMany(ld => ld.TrackerGroupIds);
                // Only definitions whose group some location uses are counted. For example,
                // locations using groups 1 and 2 leave a definition for group 3 out.
                var relevantTGDefs = App.ActiveSession.TGDefinitions.Where(tgd => tgDefIds.Contains(tgd.TrackerGroupId));
                complete &= relevantTGDefs.Any(); // Check the number of tg definitions
                // An ImageError of 0 or below counts as not measured, and above ImageTol counts as
                // failed.
                complete &= !relevantTGDefs.Any(tgd => tgd.ImageError <= 0 || tgd.ImageError > App.Current.ImageTol);
                // Structured and StructuredStarburst groups also need CalibrationError in the
                // range (0, CalibTol].
                complete &= !relevantTGDefs.Any(tgd => (tgd.TGType == TrackerGroupType.Structured || tgd.TGType == TrackerGroupType.StructuredStarburst) && (tgd.CalibrationError <= 0 || tgd.CalibrationError > App.Current.CalibTol));
                // Those same types also need all four wheel alignment flags set.
                complete &= !relevantTGDefs.Any(tgd => (tgd.TGType == TrackerGroupType.Structured || tgd.TGType == TrackerGroupType.StructuredStarburst) && (!tgd.WheelAlignmentResults.RzDef || !tgd.WheelAlignmentResults.RxDef || !tgd.WheelAlignmentResults.ZDef || !tgd.WheelAlignmentResults.XDef));
                // Once any definition uses Coord alignment, every relevant definition is checked.
                // One fails when it has more than one linked coordinate and DefinitionError at or
                // below 0, or when DefinitionError exceeds DefTol. For example, 3 links with error
                // 0 fail, while 1 link with error 0 passes.
                if (relevantTGDefs.Any(x => x.AlignmentType == TrackerGroupAlignmentOptionType.Coord))
                    complete &= !relevantTGDefs.Any(tgd => !(tgd.LinkedDefinitionCoords.Count <= 1 || !(tgd.DefinitionError <= 0)) || tgd.DefinitionError > App.Current.DefTol);
            }
            catch (NullReferenceException)
            {
                // Possible that no sets were openned => not complete
                complete = false;
            }
            catch (Exception)
            {
                // Any other exception also counts as incomplete and breaks into the debugger.
                complete = false;
                System.Diagnostics.Debugger.Break();
            }
            finally
            {
                // This runs on every path, so an unexpected exception still stores a value, which
                // is then not complete.
                SequenceComplete = complete;
            }
        }

        private void SubscribeToChangedEvents(Object sender, EventArgs e)
        {
            // Stage one hooks app-wide events, then moves on to the session stage.
            if (ReferenceEquals(sender, this))
            {
                // Each handler is removed before it is added, so repeated runs leave one
                // subscription per event.
                App.ActiveSessionChanged -= SubscribeToChangedEvents;
                App.ActiveSessionChanged += SubscribeToChangedEvents;

                App.ActiveSessionChanged -= DetermineIfSequenceComplete;
                App.ActiveSessionChanged += DetermineIfSequenceComplete;

                MainViewModel.Current.HardwareSetupViewModel.PropertyChanged -= DetermineIfSequenceComplete;
                MainViewModel.Current.HardwareSetupViewModel.PropertyChanged += DetermineIfSequenceComplete;

                SubscribeToChangedEvents(null, EventArgs.Empty);
            }
            else if (sender is null)
            {
                // With no active session, the chain stops here.
                if (App.ActiveSession is null) return;

                App.ActiveSession.TGDefinitionsChanged -= SubscribeToChangedEvents;
                App.ActiveSession.TGDefinitionsChanged += SubscribeToChangedEvents;

                App.ActiveSession.TGDefinitionsChanged -= DetermineIfSequenceComplete;
                App.ActiveSession.TGDefinitionsChanged += DetermineIfSequenceComplete;

                // Synthesizes an Add event listing every current definition, so existing
                // definitions get the same hooks as ones added later.
                SubscribeToChangedEvents(App.ActiveSession, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, (System.Collections.IList)App.ActiveSession.TGDefinitions.ToList()));
            }
            else if (sender is Session session)
            {
                if (session.TGDefinitions is null) return;

                // Only NewItems are processed; each added definition triggers recomputation on
                // error and wheel alignment changes.
                if (e is System.Collections.Specialized.NotifyCollectionChangedEventArgs ncceArgs && !(ncceArgs.NewItems is null))
                {
                    foreach (object item in ncceArgs.NewItems)
                    {
                        if (item is TrackerGroupDefinition tgDef)
                        {
                            tgDef.ErrorChanged -= DetermineIfSequenceComplete;
                            tgDef.ErrorChanged += DetermineIfSequenceComplete;
                            tgDef.WheelAlignmentResultsChanged -= DetermineIfSequenceComplete;
                            tgDef.WheelAlignmentResultsChanged += DetermineIfSequenceComplete;
                        }
                    }
                }
            }
        }

        #endregion Methods
    }
}
