/*
 * Represents one tracker's row, with per-location tracking flags and a status that is true when no
 * flag is false. It also groups and orders rows by name: GetBaseName and BaseNameIsSame strip
 * digits and hyphens from the lower-cased name, and CompareTo orders by the first run of digits.
 * Flags change in place, and RefreshTrackingStatus re-raises both properties afterwards.
 */
using EZMetrology.MVVM;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels.TrackerDetails
{
    public class TrackerTrackingRow : BindableBase, IComparable<TrackerTrackingRow>
    {
        #region Properties

        public TrackerViewModel TrackerVM { get; set; }

        private ObservableCollection<bool> _trackingOnLocation;
        public ObservableCollection<bool> TrackingOnLocation
        {
            get { return _trackingOnLocation; }
            set { SetValue (ref _trackingOnLocation, value); }
        }        
        
        public bool Status
        {
            get
            {
                // An empty collection has no false flag, so Status is true when there are no
                // locations.
                if (TrackingOnLocation.Any(b => !b))
                    return false;
                else
                    return true;
            }
        }
        #endregion

        public void RefreshTrackingStatus()
        {
            OnPropertyChanged("TrackingOnLocation");
            OnPropertyChanged("Status");
        }

        /// <summary>
        /// Uses only the two arguments, not this instance; "Tracker-1" and "tracker2" both reduce
        /// to "tracker" and match, while names made only of digits and hyphens never match.
        /// </summary>
        public bool BaseNameIsSame(TrackerTrackingRow x, TrackerTrackingRow y)
        {
            // convert to lower and remove digits and hyphens
            var xName = x.TrackerVM.Name.ToLower();
            var yName = y.TrackerVM.Name.ToLower();
            var xName2 = System.Text.RegularExpressions.Regex.Replace(xName, @"[\d-]", string.Empty);
            var yName2 = System.Text.RegularExpressions.Regex.Replace(yName, @"[\d-]", string.Empty);
            if (string.IsNullOrEmpty(xName2) || string.IsNullOrEmpty(yName2))
                return false;
            else
                return xName2.Equals(yName2);
        }
        public string GetBaseName()
        {
            // convert to lower and remove digits and hyphens
            var xName = TrackerVM.Name.ToLower();
            var xName2 = System.Text.RegularExpressions.Regex.Replace(xName, @"[\d-]", string.Empty);            
            if (string.IsNullOrEmpty(xName2))
                xName2 = "";            
            return xName2;
        }
        public int CompareTo(TrackerTrackingRow other)
        {
            // compare by the first number found in each name
            var xName = TrackerVM.Name.ToLower();
            var yName = other.TrackerVM.Name.ToLower();
            var x = System.Text.RegularExpressions.Regex.Match(xName, @"\d+").Value;
            var y = System.Text.RegularExpressions.Regex.Match(yName, @"\d+").Value;
            // If either name has no digits the rows compare as equal; "Tool 10" sorts after "Tool
            // 9" because 10 and 9 are compared as numbers, not as text.
            if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y))
                return 0;
            else
            {
                double xDouble;
                double yDouble;
                double.TryParse(x,out xDouble);
                double.TryParse(y,out yDouble);
                return xDouble.CompareTo(yDouble);
            }
        }
        public TrackerTrackingRow(TrackerViewModel trackerVM)
        {
            TrackerVM = trackerVM;
            TrackingOnLocation = new ObservableCollection<bool>();
        }
    }
}
