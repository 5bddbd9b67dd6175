/*
 * Holds the AppSettingsViewModel passed to its constructor and raises a change notification
 * through SetValue whenever that property is replaced.
 */
using System.Numerics;
using DevExpress.XtraReports.UI;
using PellaRen.Common.Models;
using EZMetrology.MVVM;
using GalaSoft.MvvmLight.CommandWpf;

namespace PellaRen.Common.ViewModels
{
    public class ImageProcessingViewModel : BindableBase
    {
        private AppSettingsViewModel _appSettingsViewModel;
        public AppSettingsViewModel AppSettingsViewModel
        {
            get { return _appSettingsViewModel; }
            set { SetValue(ref _appSettingsViewModel, value); }
        }

        public ImageProcessingViewModel(AppSettingsViewModel _appSettingsViewModel)
        {
            this.AppSettingsViewModel = _appSettingsViewModel; 
        }
    }     
}
