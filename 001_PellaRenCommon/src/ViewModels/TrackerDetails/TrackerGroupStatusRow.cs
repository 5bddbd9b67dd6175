/*
 * Holds per-location tracking flags for one tracker group row and reports the group as tracking
 * when any flag is set; flags are changed in place, then RefreshTrackingStatus tells bindings to
 * re-read.
 */
using EZMetrology.MVVM;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels.TrackerDetails
{
    public class TrackerGroupStatusRow : BindableBase
    {
        #region Properties       

        private ObservableCollection<bool> _trackingOnLocation;
        public ObservableCollection<bool> TrackingOnLocation
        {
            get { return _trackingOnLocation; }
            set { SetValue (ref _trackingOnLocation, value); }
        }

        public TrackerGroupViewModel TrackerGroupVM { get; set; }


        public bool Status
        {
            // True if at least one flag is true, so an empty collection gives false.
            get { return TrackingOnLocation.Any(b=>b); }
        } 
        #endregion


        /// <summary>
        /// Raises a change so bindings re-read flags changed in place, and the status they give.
        /// </summary>
        public void RefreshTrackingStatus()
        {
            OnPropertyChanged("TrackingOnLocation");
            OnPropertyChanged("Status");
        }
        /// <summary>
        /// TrackingOnLocation is not created here; it has to be assigned before Status is read.
        /// </summary>
        public TrackerGroupStatusRow(TrackerGroupViewModel trackerGroupVM)
        {
            TrackerGroupVM = trackerGroupVM;
        }
    }
}
