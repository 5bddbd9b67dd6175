/*
 * Pairs a location's enum name with its validation result; both are plain settable properties left
 * at their defaults.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace PellaRen.Common.Models
{
    public class LocationValidResult
    {
        #region Properties

        public LocationEnum LocationName { get; set; }

        public LocationValidationResult Result { get; set; }

        #endregion Properties
    }
}
