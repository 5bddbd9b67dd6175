/*
 * Holds per-location connection flags for one camera row and derives a single status from them;
 * callers change the flags in place and then call RefreshTrackingStatus so bindings re-read both
 * properties.
 */
using EZMetrology.MVVM;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels.TrackerDetails
{
    public class CameraStatusRow : BindableBase
    {
        #region Properties       

        private ObservableCollection<bool> _connectedOnLocation;
        public ObservableCollection<bool> ConnectedOnLocation
        {
            get { return _connectedOnLocation; }
            set { SetValue (ref _connectedOnLocation, value); }
        }

        public bool Status
        {
            get
            {
                // Status is true only when there is at least one flag and every flag is true; an
                // empty collection gives false, and {true, false} gives false.
                if (ConnectedOnLocation.Count == 0)
                    return false;
                else
                    return !ConnectedOnLocation.Any(b => !b);
            }
        }
        #endregion

        /// <summary>
        /// Raises a change for the collection property and the status so bindings re-read flags
        /// changed in place.
        /// </summary>
        public void RefreshTrackingStatus()
        {
            OnPropertyChanged("ConnectedOnLocation");
            OnPropertyChanged("Status");
        }
        public CameraStatusRow()
        {
            ConnectedOnLocation = new ObservableCollection<bool>();
        }
    }
}
