using DevExpress.Mvvm.Native;
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;


namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Represents data for the Hardware Setup page as a whole
    /// </summary>
    public class HardwareSetupViewModel : BindableBase
    {
        ObservableCollection<HardwareColumnViewModel> _hardwareColumns;
        bool _sequenceComplete;

        #region Properties

        /// <summary>
        /// The columns to be displayed in the Hardware Setup page.
        /// Each LocationDefinition has one HardwareColumnViewModel.
        /// </summary>
        public ObservableCollection<HardwareColumnViewModel> HardwareColumns
        {
            get { return _hardwareColumns; }
            set { SetValue(ref _hardwareColumns, value); }
        }

        /// <summary>
        /// A flag representing whether or not the user has complted all necessary steps on the Hardware Setup page.
        /// </summary>
        public bool SequenceComplete
        {
            get { return _sequenceComplete; }
            set { SetValue(ref _sequenceComplete, value); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="HardwareSetupViewModel"/> class.
        /// </summary>
        public HardwareSetupViewModel()
        {
            // When sequence control is off there is nothing to gate, so the page starts out
            // complete; otherwise it starts incomplete until DetermineIfSequenceComplete runs.
            SequenceComplete = !App.Current.SequenceControl;
                
            // Passing this as sender enters the top branch, which wires the app-level events and
            // then recurses to wire the active session and its location definitions.
            SubscribeToChangedEvents(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Subscribes all event listeners for the Hardware Setup page.
        /// </summary>
        public void SubscribeAllEventListeners()
        {
            App.ActiveSessionChanged += OnSessionSelectedChanged;
        }

        /// <summary>
        /// Unsubscribes all event listeners for the Hardware Setup page.
        /// </summary>
        public void UnsubscribeAllEventListeners()
        {
            App.ActiveSessionChanged -= OnSessionSelectedChanged;
        }

        #region Initialization

        /// <summary>
        /// Reloads all data. This needs to be called when a session is loaded or created.
        /// </summary>
        public void ReloadData()
        {
            Session activeSess = App.ActiveSession;
            if (activeSess != null)
            {
                SessionViewModel sessVM = new SessionViewModel(App.ActiveSession);
                // Columns are built from the session's location definitions, so each location
                // definition gets exactly one column.
                IEnumerable<LocationDefinition> locDefs = sessVM.LocationDefinitions.Select(ld => ld.LocationDefinition);
                IEnumerable<HardwareColumnViewModel> columns =
                        locDefs.OrderBy(ld => GetDisplayOrder(ld.LocationName))
                        .Select(ld => new HardwareColumnViewModel(ld));
                HardwareColumns = new ObservableCollection<HardwareColumnViewModel>(columns);
            }
            else
            {
                HardwareColumns = new ObservableCollection<HardwareColumnViewModel>();
            }

            // SetValue has already raised the change when a new collection is assigned; this extra
            // notification also refreshes bindings when the value is unchanged.
            OnPropertyChanged("HardwareColumns");
        }

        #endregion

        /// <summary>
        /// Gets the desired display order based on location
        /// </summary>
        /// <param name="location">The location</param>
        /// <returns>The order in which the column should be displayed</returns>
        private static int GetDisplayOrder(LocationEnum location)
         {
            switch (location)
            {
                case LocationEnum.FrontLeftWheel:
                    return 0;
                case LocationEnum.FrontRightWheel:
                    return 1;
                case LocationEnum.RearLeftWheel:
                    return 2;
                case LocationEnum.RearRightWheel:
                    return 3;
                case LocationEnum.Engine:
                    return 4;
                default:
                    // Unknown locations share one large value so they always sort after the five
                    // named ones.
                    return 100;
            }
        }

        /// <summary>
        /// Called when a different session is selected.
        /// </summary>
        /// <param name="sender">The object sending the event</param>
        /// <param name="e">The event args</param>
        private void OnSessionSelectedChanged(object sender, EventArgs e)
        {
            ReloadData();
        }

        /// <summary>
        /// Called when any data changes that would effect the SequenceComplete property.
        /// Determines if the SequenceComplete property needs to be updated.
        /// </summary>
        /// <param name="sender">The object sending the event</param>
        /// <param name="e">The event args</param>
        private void DetermineIfSequenceComplete(object sender, EventArgs e)
        {
            // With sequence control off the page is always complete, whatever the current data.
            if (!App.Current.SequenceControl)
            {
                SequenceComplete = true;
                return;
            }

            PropertyChangedEventArgs args = e as PropertyChangedEventArgs;
            // Property changes from SessionSetupViewModel only matter when they concern
            // SequenceComplete; other event kinds, such as session or collection changes, always
            // fall through to a full check.
            if (args != null && args.PropertyName != "SequenceComplete")
                return;

            bool completed = true;

            try
            {
                // Session Setup is complete
                completed &= MainViewModel.Current.SessionSetupViewModel.SequenceComplete;

                // All camera pairs are calibrated
                IEnumerable<Guid> cpIds = App.ActiveSession.LocDefinitions.Select(ld => ld.CameraPairId);
                // A camera pair counts as bad unless it is calibrated and not reported
                // disconnected; a null pair maps to Guid.Empty, which is already treated as bad
                // below.
                IEnumerable<Guid> badIds = App.CameraPairs.Where(cp => cp?.IsCalibrated != true || cp?.IsConnected == false)
                                                          .Select(cp => cp?.Id ?? Guid.Empty);
                // A location with no camera pair assigned (Guid.Empty) fails the check just like
                // one whose pair is bad.
                completed &= !cpIds.Where(cpi => cpi == Guid.Empty || badIds.Contains(cpi)).Any();

                // All tracker groups have been found
                IEnumerable<Guid> tgIds = App.ActiveSession.LocDefinitions
                                                           .SelectMany(ld => ld.TrackerGroupIds.Any()
                                                                             ? ld.TrackerGroupIds
                                                                             : new List<Guid>() { Guid.Empty } );
                // These are the groups holding at least one tracker whose calibration is a day
                // old or more; a group with a null tracker list is left out.
                badIds = App.TrackerGroups.Where(tg => tg?.ListOfTrackerID?.Any(ti => App.Trackers.Any(t =>
                                                                 t != null
                                                                 && t.Id == ti
                                                                 && (DateTime.Now - t.CalibrationDate).TotalDays >= 1)) ?? false)
                                                             .Select(tg => tg?.Id ?? Guid.Empty);
                completed &= !tgIds.Where(tgi => tgi == Guid.Empty || badIds.Contains(tgi)).Any();

            }
            catch (NullReferenceException)
            {
                completed = false;
            }
            catch (Exception)
            {
                // Any other exception stops in the debugger when one is attached and reads as an
                // incomplete sequence.
                completed = false;
                Debugger.Break();
            }

            // Every path but the early return ends here, so the property always reflects the last
            // evaluation.
            SequenceComplete = completed;
        }


        /// <summary>
        /// Subscribe to any events that come from changes to the class's private fields.
        /// </summary>
        private void SubscribeToChangedEvents(object sender, EventArgs e)
        {
            // The sender picks the level to wire: this means app-level events, null means the
            // active session, and a Session means its location definitions.
            if (sender == this)
            {
                // If the active session changes, subscribe to the change event for that session
                // And detemine that new sequence complete.
                App.ActiveSessionChanged -= SubscribeToChangedEvents;
                App.ActiveSessionChanged += SubscribeToChangedEvents;

                App.ActiveSessionChanged -= DetermineIfSequenceComplete;
                App.ActiveSessionChanged += DetermineIfSequenceComplete;

                // Subscribe to SessionSetupViewModel's SequenceComplete
                MainViewModel.Current.SessionSetupViewModel.PropertyChanged -= DetermineIfSequenceComplete;
                MainViewModel.Current.SessionSetupViewModel.PropertyChanged += DetermineIfSequenceComplete;

                // Recurse to wire the active session once the app-level handlers are in place.
                SubscribeToChangedEvents(null, EventArgs.Empty);
            }
            else if (sender == null)
            {
                // With no active session there is nothing further to wire; a later
                // ActiveSessionChanged call, raised with a null sender, reaches this branch
                // again.
                if (App.ActiveSession == null)
                    return;

                // If there are any changes to the dependancies of SequenceComplete, update it
                App.ActiveSession.LocDefinitionsChanged -= SubscribeToChangedEvents;
                App.ActiveSession.LocDefinitionsChanged += SubscribeToChangedEvents;

                App.ActiveSession.LocDefinitionsChanged -= DetermineIfSequenceComplete;
                App.ActiveSession.LocDefinitionsChanged += DetermineIfSequenceComplete;

                // Every current location definition is passed as newly added, so existing
                // definitions get the same subscriptions as ones added later.
                SubscribeToChangedEvents(App.ActiveSession, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                    System.Collections.Specialized.NotifyCollectionChangedAction.Add,
                    App.ActiveSession.LocDefinitions.ToList()));
            }
            else
            {
                // For each new LocationDefinition, subsribe to its relevant property changed events
                Session locDefSrc = sender as Session;
                if (locDefSrc != null)
                {
                    if (locDefSrc.LocDefinitions == null)
                        return;

                    var ldCollectionArgs = e as System.Collections.Specialized.NotifyCollectionChangedEventArgs;
                    // Only added items are wired; removed definitions keep their handlers.
                    if (ldCollectionArgs?.NewItems != null)
                    {
                        foreach (var newLocDef in ldCollectionArgs.NewItems)
                        {
                            LocationDefinition locDef = newLocDef as LocationDefinition;
                            if (locDef != null)
                            {
                                locDef.CameraPairIdChanged -= DetermineIfSequenceComplete;
                                locDef.CameraPairIdChanged += DetermineIfSequenceComplete;

                                locDef.TrackerGroupIdsChanged -= DetermineIfSequenceComplete;
                                locDef.TrackerGroupIdsChanged += DetermineIfSequenceComplete;
                            }
                        }
                    }
                }
            }
        }
    }
}
