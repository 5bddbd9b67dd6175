/*
 * Hosts the noise/accuracy setup tab and the preview tab, and keeps SequenceComplete in step with
 * the session's progress. The constructor seeds the flag from SequenceControl and then calls
 * SubscribeToChangedEvents with itself as sender. That call hooks app-level events, recurses with
 * a null sender to hook the active session, and recurses again with the session to hook each
 * tracker group definition. Every hooked event leads to DetermineIfSequenceComplete, which
 * re-checks the hardware setup and each definition's errors against the application tolerances and
 * writes the result to SequenceComplete.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.Services;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace PellaRen.Common.ViewModels.NoiseTest
{
    public class NoiseTestContainerViewModel : BindableBase
    {
        #region Bindable Properties

        private TabPageViewModel<NoiseTestViewModel> _setupNoiseTab;
        public TabPageViewModel<NoiseTestViewModel> SetupNoiseTab
        {
            get => _setupNoiseTab;
            set => SetValue(ref _setupNoiseTab, value);
        }

        private TabPageViewModel<VerifyViewModel> _previewTab;
        public TabPageViewModel<VerifyViewModel> PreviewTab
        {
            get => _previewTab;
            set => SetValue(ref _previewTab, value);
        }

        private bool _sequenceComplete;
        public bool SequenceComplete
        {
            get => _sequenceComplete;
            set => SetValue(ref _sequenceComplete, value);
        }

        #endregion

        #region Constructors

        public NoiseTestContainerViewModel(VerifyViewModel verifyVM)
        {
            NoiseTestViewModel noiseVM = new NoiseTestViewModel();

            SetupNoiseTab = new TabPageViewModel<NoiseTestViewModel>("Noise/Accuracy", noiseVM);
            PreviewTab = new TabPageViewModel<VerifyViewModel>("Preview", verifyVM);

            // With sequence control off, the flag starts true, which matches the early exit in
            // DetermineIfSequenceComplete. With it on, the flag starts false until a hooked event
            // triggers a check.
            SequenceComplete = !App.Current.SequenceControl;

            SubscribeToChangedEvents(this, EventArgs.Empty);
        }
        #endregion

        #region Command Methods
        public async void ReloadData()
        {
            SetupNoiseTab.ContentVM.ReloadData();
        }

        #endregion

        #region Private Methods
        private void DetermineIfSequenceComplete(object sender, EventArgs e)
        {
            if (!App.Current.SequenceControl)
            {
                SequenceComplete = true;
                return;
            }

            // Property changes from the hardware setup view model are ignored unless the changed
            // property is named SequenceComplete; other event args always continue to the checks.
            if (e is PropertyChangedEventArgs eArgs
                && eArgs.PropertyName != nameof(SequenceComplete))
                return;

            // Starts true and is ANDed with each condition, so any single failing check makes the
            // result false.
            var sequenceComplete = true;
            try
            {
                sequenceComplete &= MainViewModel.Current.HardwareSetupViewModel.SequenceComplete;

                // Only definitions whose tracker group is referenced by some location definition
                // count. If none are referenced, the Any check below fails the sequence.
                var tgDefIds = App.ActiveSession.LocDefinitions.SelectMany(ld => ld.TrackerGroupIds);
                var sessionTGDefs = App.ActiveSession.TGDefinitions.Where(tgd => tgDefIds.Contains(tgd.TrackerGroupId));

                sequenceComplete &= sessionTGDefs.Any();
                // Each definition's image error must lie in (0, ImageTol]. For example, with
                // ImageTol 0.5 an error of 0.3 passes, while 0 or 0.6 fails.
                sequenceComplete &= !sessionTGDefs.Any(tgd => tgd.ImageError <= 0 || tgd.ImageError > App.Current.ImageTol);

                // Structured and StructuredStarburst groups also need a calibration error in (0,
                // CalibTol] and all four wheel alignment flags RzDef, RxDef, ZDef and XDef set.
                sequenceComplete &= !sessionTGDefs.Any(tgd => (tgd.TGType == TrackerGroupType.Structured || tgd.TGType == TrackerGroupType.StructuredStarburst)
                                                              && (tgd.CalibrationError <= 0 || tgd.CalibrationError > App.Current.CalibTol));
                sequenceComplete &= !sessionTGDefs.Any(tgd => (tgd.TGType == TrackerGroupType.Structured || tgd.TGType == TrackerGroupType.StructuredStarburst)
                                                              && (!tgd.WheelAlignmentResults.RzDef || !tgd.WheelAlignmentResults.RxDef || !tgd.WheelAlignmentResults.ZDef || !tgd.WheelAlignmentResults.XDef));

                var sessionCoordTgDefs = sessionTGDefs.Where(x => x.AlignmentType == TrackerGroupAlignmentOptionType.Coord).ToList();
                // Applies only when some definition uses Coord alignment. It then fails if any
                // session definition with more than one linked coordinate has a definition error
                // of zero or less, or if any definition's error exceeds DefTol.
                if (sessionCoordTgDefs.Any())
                    sequenceComplete &= !sessionTGDefs.Any(tgd => (tgd.LinkedDefinitionCoords.Count > 1
                                                                   && tgd.DefinitionError <= 0)
                                                                  || tgd.DefinitionError > App.Current.DefTol);

            }
            catch (NullReferenceException)
            {
                // A null anywhere along the chain of session, view models or alignment results
                // counts as incomplete instead of propagating.
                sequenceComplete = false;
            }
            catch (Exception ex)
            {
                sequenceComplete = false;
                // Any other exception also counts as incomplete and calls Debugger.Break.
                Debugger.Break();
            }
            finally
            {
                // Writing the flag in finally means it is set on every path, including the
                // exception paths.
                SequenceComplete = sequenceComplete;
            }

        }

        #endregion

        #region Subscribe to Events

        public void UnsubscribeAllEventListeners()
        {

        }

        /// <summary>
        /// Dispatches on the sender: this hooks app-level events, null hooks the active session,
        /// and a Session hooks the tracker group definitions in the change args. Each hook is
        /// removed before it is added, so repeated calls leave a single subscription.
        /// </summary>
        private void SubscribeToChangedEvents(object sender, EventArgs e)
        {
            if (sender == this)
            {

                App.ActiveSessionChanged -= SubscribeToChangedEvents;
                App.ActiveSessionChanged += SubscribeToChangedEvents;

                App.ActiveSessionChanged -= DetermineIfSequenceComplete;
                App.ActiveSessionChanged += DetermineIfSequenceComplete;

                MainViewModel.Current.HardwareSetupViewModel.PropertyChanged -= DetermineIfSequenceComplete;
                MainViewModel.Current.HardwareSetupViewModel.PropertyChanged += DetermineIfSequenceComplete;

                //Manually trigger those event
                SubscribeToChangedEvents(null, EventArgs.Empty);
            }
            else if (sender == null)
            {
                if (App.ActiveSession == null) return;
                App.ActiveSession.TGDefinitionsChanged -= SubscribeToChangedEvents;
                App.ActiveSession.TGDefinitionsChanged += SubscribeToChangedEvents;

                App.ActiveSession.TGDefinitionsChanged -= DetermineIfSequenceComplete;
                App.ActiveSession.TGDefinitionsChanged += DetermineIfSequenceComplete;
                // Replays every current definition as an Add change, so the Session branch also
                // hooks definitions that existed before this subscription.
                SubscribeToChangedEvents(App.ActiveSession
                    , new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add
                        , App.ActiveSession.TGDefinitions.ToList()));
            }
            else if (sender is Session session)
            {
                if (session.TGDefinitions == null) return;

                if (e is NotifyCollectionChangedEventArgs ccArgs)
                {
                    // Only added items are hooked. Change args without NewItems, such as a Reset,
                    // return without hooking anything.
                    if (ccArgs.NewItems == null) return;
                    foreach (var tg in ccArgs.NewItems)
                    {
                        if (tg is TrackerGroupDefinition tgN)
                        {
                            tgN.ErrorChanged -= DetermineIfSequenceComplete;
                            tgN.ErrorChanged += DetermineIfSequenceComplete;

                            tgN.WheelAlignmentResultsChanged -= DetermineIfSequenceComplete;
                            tgN.WheelAlignmentResultsChanged += DetermineIfSequenceComplete;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
