/*
 * Wraps one location definition in a LocationDefinitionViewModel and exposes its measure, verify
 * and clear reference actions as commands for the column's buttons.
 */
using EZMetrology.MVVM;
using GalaSoft.MvvmLight.CommandWpf;
using PellaRen.Common.Models;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// One column of the Setup Reference tab: the location definition whose reference is measured,
    /// verified or cleared.
    /// </summary>
    public class CameraReferenceColumnViewModel : BindableBase
    {
        private LocationDefinitionViewModel _locationDefinition;
        public LocationDefinitionViewModel LocationDefinition
        {
            get => _locationDefinition;
            set => SetValue(ref _locationDefinition, value);
        }

        /// <summary>
        /// Each read of these properties builds a new RelayCommand. Its lambda starts the location
        /// definition's task and returns to the caller at the first await, so the command does not
        /// block while a reference is measured, verified or cleared.
        /// </summary>
        public RelayCommand MeasureReferenceCommand => new RelayCommand(async () => await LocationDefinition.MeasureReference());
        public RelayCommand VerifyReferenceCommand => new RelayCommand(async () => await LocationDefinition.VerifyReference());
        public RelayCommand ClearReferenceCommand => new RelayCommand(async () => await LocationDefinition.ClearReferenceTask());

        public CameraReferenceColumnViewModel(LocationDefinition locDef)
        {
            LocationDefinition = new LocationDefinitionViewModel(locDef);
        }
    }
}
