using EZMetrology.MVVM;
using SMR.CV;

namespace PellaRen.Common.Models
{
    public class LocationViewModel : BindableBase
    {
        private LocationEnum _name;
        public Location Location { get; set; }
        /// <summary>
        /// Reads from Location and compares against Location.Name, so the type change is only
        /// pushed when the value differs from the current location type.
        /// </summary>
        public LocationEnum Name
        {
            get
            {
                return Location.Name;
            }

            set
            {
                if (value != Location.Name)
                {
                    SetValue(ref _name, value);
                    Location.ChangeType(value);
                }
            }
        }

        public LocationViewModel(Location location)
        {
            Location = location;
        }
    }
}
