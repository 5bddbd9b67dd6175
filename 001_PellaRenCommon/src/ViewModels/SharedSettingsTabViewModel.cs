/*
 * Defines a view model with no members of its own, inheriting property-change notification from
 * DevExpress's BindableBase.
 */
using DevExpress.Mvvm;

namespace PellaRen.Common.ViewModels
{
    #region Class
    public class SharedSettingsTabViewModel : BindableBase
    {
        public SharedSettingsTabViewModel()
        {
        }
    }
    #endregion
}
