/*
 * Pairs one tracker group view model with one measurement view model to describe a single result
 * column.
 */
using EZMetrology.MVVM;

namespace PellaRen.Common.ViewModels
{
    public class ResultColumnViewModel : BindableBase
    {
        // TrackerGroup this column is associated with
        private TrackerGroupViewModel trackerGroupViewModel;
        public TrackerGroupViewModel TrackerGroupViewModel
        {
            get => trackerGroupViewModel;
            set => SetValue(ref trackerGroupViewModel, value);
        }

        // Measurement this column is associated with
        private MeasurementViewModel _measurementViewModel;
        public MeasurementViewModel MeasurementViewModel
        {
            get => _measurementViewModel;
            // The field is assigned directly, so unlike TrackerGroupViewModel no change
            // notification is raised here.
            set => _measurementViewModel = value;
        }

        public ResultColumnViewModel()
        {
        }
    }
}
