using PellaRen.Common.Abstract;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Lists connected camera pairs and applies the one picked for calibration; picking a pair
    /// starts that camera's hardware.
    /// </summary>
    public class EnvironmentSettingsViewModel : EZMetrology.MVVM.BindableBase
    {
        private ObservableCollection<CameraPairViewModel> _cameraPairs;
        private AppSettingsViewModel _appSettingsViewModel;
        private int _selCalibCamPairIndex = -1;

        #region Getters & Setters

        public ObservableCollection<CameraPairViewModel> CameraPairs
        {
            get { return _cameraPairs; }
            // Raises the change directly without an equality check, so assigning the same
            // collection still notifies.
            set { _cameraPairs = value; OnPropertyChanged("CameraPairs", false); }
        }

        public AppSettingsViewModel AppSettingsViewModel
        {
            get { return _appSettingsViewModel; }
            set { SetValue(ref _appSettingsViewModel, value, false, "AppSettingsViewModel");
            }
        }

        public int SelCalibCamPairIndex
        {
            get { return _selCalibCamPairIndex; }
            set
            {
                // The equality check keeps reassigning the same index from starting the hardware
                // again; -1 always clears the app-wide calibration pair.
                if (value != _selCalibCamPairIndex || value < 0)
                {
                    _selCalibCamPairIndex = value;
                    OnPropertyChanged("SelCalibCamPairIndex", false);

                    // Any out-of-range index, including -1 for no selection, clears the app-wide
                    // calibration pair.
                    if (value >= 0 && value < this.CameraPairs.Count)
                    {
                        SetSelectedCalibCameraPair(this.CameraPairs[value].Pair);
                    }
                    else
                    {
                        App.SelectedCalibCamPair = null;
                    }
                }
            }
        }

        #endregion

        public EnvironmentSettingsViewModel(Models.App app)
            : base()
        {
            var query = App.CameraPairs.Select(cp => new CameraPairViewModel(cp));
            CameraPairs = new ObservableCollection<CameraPairViewModel>(query.Where(x => x.IsConnected));

            // If no calibration pair was set, the index stays at its default -1 (no selection),
            // so no hardware starts here.
            if (null != App.SelectedCalibCamPair)
                if (CameraPairs.Count() > 0)
                    if (CameraPairs.Any(x => x.Pair.Id == Models.App.SelectedCalibCamPair.Id))
                        SelCalibCamPairIndex = CameraPairs.IndexOf(CameraPairs.FirstOrDefault(x => x.Pair.Id == App.SelectedCalibCamPair.Id));
                    else
                        SelCalibCamPairIndex = -1;

            this.AppSettingsViewModel = new AppSettingsViewModel(app);
        }
        public void ReloadData()
        {
            // only add new camera to the list, do not change existing
            var query = App.CameraPairs.Where(x => x.IsConnected).Select(cp => new CameraPairViewModel(cp));

            // also if one of the cameras is disconnected, remove it from list

            foreach (var camera in query)
            {
                if (CameraPairs.Any(x => x.Pair.Id == camera.Pair.Id)) { }
                else
                {
                    CameraPairs.Add(camera);
                }
            }
            // remove disconnected cameras
            List<CameraPairViewModel> camerasToRemove = new List<CameraPairViewModel>();
            foreach (var camera in CameraPairs)
            {
                // The query is re-run on each check, so connection state is read again for every
                // camera in the list.
                if (query.Any(x => x.Pair.Id == camera.Pair.Id)) { }
                else
                {
                    camerasToRemove.Add(camera);
                }
            }
            camerasToRemove.ForEach(x => CameraPairs.Remove(x));

            var CalibCamera = App.SelectedCalibCamPair;
            // A stored pair that is connected re-selects its index, keeping it current after
            // additions or removals; a stored pair no longer listed clears the selection.
            if (CalibCamera != null && CameraPairs.Count() > 0)
            {
                if (CameraPairs.Any(x => x.Pair.Id == CalibCamera.Id))
                    SelCalibCamPairIndex = CameraPairs.IndexOf(CameraPairs.FirstOrDefault(x => x.Pair.Id == CalibCamera.Id));
                else
                    SelCalibCamPairIndex = -1;
            }
            else
                SelCalibCamPairIndex = -1;
        }

        private void SetSelectedCalibCameraPair(CameraPair pair)
        {
            // The calibration pair changes only if a hardware interface could be made for this
            // pair's resolution; otherwise the previous pair stays set.
            var hwi = HardwareInterface.CreateAndReturnHWInterface(pair.XResolution, pair.YResolution);
            if (hwi != null)
            {
                AppManager.AssignAndInitializeHardwareInterface(hwi, false);
                App.SelectedCalibCamPair = pair;
            }
        }
    }
}
