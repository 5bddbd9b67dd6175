/*
 * Builds one column per location definition of the active session and listens to each column's
 * PropertyChanged. The tab's two flags are computed on every read from the current columns. Their
 * change notices reach bindings only through OnLocationDefinitionChanged, so a column that is not
 * subscribed does not update them.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// The Setup Reference tab: one column for each location definition of the active session. A
    /// reference is in progress while any column measures or verifies one; the columns' changes of
    /// these flags are raised here as well.
    /// </summary>
    public class CameraReferenceViewModel : BindableBase
    {
        private ObservableCollection<CameraReferenceColumnViewModel> _cameraReferenceColumns;
        public ObservableCollection<CameraReferenceColumnViewModel> CameraReferenceColumns
        {
            get => _cameraReferenceColumns;
            set => SetValue(ref _cameraReferenceColumns, value);
        }

        /// <summary>
        /// False when there are no columns, for example when there is no active session.
        /// </summary>
        public bool ReferenceInProgress => CameraReferenceColumns.Any(crc => crc.LocationDefinition.ReferenceInProgress);

        public bool VerifyInProgress => CameraReferenceColumns.Any(crc => crc.LocationDefinition.VerifyInProgress);

        public CameraReferenceViewModel()
        {
            CameraReferenceColumns = new ObservableCollection<CameraReferenceColumnViewModel>();
        }

        /// <summary>
        /// Left empty because the column handlers are attached in ReloadData.
        /// </summary>
        public void SubscribeAllEventListeners()
        {
        }

        public void UnsubscribeAllEventListeners()
        {
            foreach (CameraReferenceColumnViewModel crc in CameraReferenceColumns)
            {
                crc.LocationDefinition.PropertyChanged -= OnLocationDefinitionChanged;
                crc.LocationDefinition.UnsubscribeAllEventListeners();
            }
        }

        public void ReloadData()
        {
            // Detaches the old columns first, so a reload leaves no handler on a column that is no
            // longer shown.
            UnsubscribeAllEventListeners();
            // With no active session the tab gets an empty collection rather than null, so the Any
            // checks above still work.
            CameraReferenceColumns = new ObservableCollection<CameraReferenceColumnViewModel>(
                App.ActiveSession?.LocDefinitions.Select(ld => new CameraReferenceColumnViewModel(ld))
                ?? Enumerable.Empty<CameraReferenceColumnViewModel>());
            foreach (CameraReferenceColumnViewModel crc in CameraReferenceColumns)
            {
                crc.LocationDefinition.PropertyChanged += OnLocationDefinitionChanged;
            }
        }

        private void OnLocationDefinitionChanged(object sender, PropertyChangedEventArgs e)
        {
            // A column that raises either flag name re-raises that same name here, and bindings
            // then re-read the aggregate over all columns. Any other property change is ignored.
            if (e.PropertyName == nameof(ReferenceInProgress) || e.PropertyName == nameof(VerifyInProgress))
                OnPropertyChanged(e.PropertyName);
        }
    }
}
