using EZMetrology.MVVM;
using SMR.CV;

namespace PellaRen.Common.Models
{
    public class LocationViewModel : BindableBase
    {
        private LocationEnum _name;
        public Location Location { get; set; }
        /// <summary>
        /// Reads from Location but compares against the cached _name, so the type change is only
        /// pushed when the value differs from the last one set here.
        /// </summary>
        public LocationEnum Name
        {
            get
            {
                return Location.Name;
            }

            set
            {
                if (value != _name)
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
