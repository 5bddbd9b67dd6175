using EZMetrology.MVVM;
using PellaRen.Common.Models;
using System.ComponentModel;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Wraps one TrackerCoordinate of a tracker group definition. Coordinate reads and writes the
    /// model's point; ApplyCoordChanges shows and saves a change, and the listener calls it for every
    /// edit of the point's X, Y or Z.
    /// </summary>
    public class TrackerCoordinateViewModel : BindableBase
    {
        public TrackerCoordinate TrackerCoordinate { get; }

        public Point3D Coordinate
        {
            get => TrackerCoordinate.Coordinate;
            set => TrackerCoordinate.Coordinate = value;
        }

        public TrackerCoordinateViewModel(TrackerCoordinate trackerCoordinate)
        {
            TrackerCoordinate = trackerCoordinate;
        }

        public void SubscribePropChangedListener()
        {
            Coordinate.PropertyChanged += OnCoordinatePropertyChanged;
        }

        public void UnsubscribePropChangedListener()
        {
            Coordinate.PropertyChanged -= OnCoordinatePropertyChanged;
        }

        public void ApplyCoordChanges()
        {
            OnPropertyChanged(nameof(Coordinate));
            App.ActiveSession.Save();
        }

        private void OnCoordinatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ApplyCoordChanges();
        }
    }
}
