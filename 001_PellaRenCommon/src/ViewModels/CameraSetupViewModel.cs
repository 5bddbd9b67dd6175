/*
 * Manages detected cameras and camera pairs for a setup screen. Construction builds camera rows
 * from the hardware interface and pair rows from the app's pairs. Detection rebuilds the hardware
 * interface on a worker thread under the hardware lock, then recompiles the active session and
 * refreshes the camera rows. Creating a pair needs exactly two selected cameras of equal
 * resolution. Deleting a pair removes its config folder and drops it from the app list; it also
 * clears the pair from every session location definition that uses it and saves those sessions.
 */
using EZMetrology.Extensions;
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PellaRen.Common.ViewModels
{
    public class CameraSetupViewModel : BindableBase
    {
        private ObservableCollection<CameraViewModel> _detectedCameras;
        private ObservableCollection<CameraPairViewModel> _cameraPairs;
        private ObservableCollection<CameraViewModel> _selectedCameras;
        private CameraPairViewModel _selectedCameraPair;
        private bool _detectInProgress;

        public ObservableCollection<CameraViewModel> DetectedCameras
        {
            get => _detectedCameras;
            set => SetValue(ref _detectedCameras, value);
        }

        public ObservableCollection<CameraPairViewModel> CameraPairs
        {
            get => _cameraPairs;
            set => SetValue(ref _cameraPairs, value);
        }

        public ObservableCollection<CameraViewModel> SelectedCameras
        {
            get => _selectedCameras;
            set
            {
                SetValue(ref _selectedCameras, value);

            }
        }

        public CameraPairViewModel SelectedCameraPair
        {
            get => _selectedCameraPair;
            set => SetValue(ref _selectedCameraPair, value);
        }

        public bool DetectInProgress
        {
            get => _detectInProgress;
            set => SetValue(ref _detectInProgress, value);
        }

        /// <summary>
        /// Each command getter builds a new RelayCommand on every read.
        /// </summary>
        public RelayCommand DetectCameraModulesCommand { get { return new RelayCommand(DetectCameraModules); } }
        public RelayCommand CreateCameraPairCommand { get { return new RelayCommand(CreateCameraPair); } }
        public RelayCommand DeleteCameraPairCommand { get { return new RelayCommand(DeleteCameraPair); } }
        public RelayCommand<CameraPairViewModel> SetActiveCameraPairCommand { get { return new RelayCommand<CameraPairViewModel>(SetActiveCameraPair); } }

        public CameraSetupViewModel()
        {
            // This runs while DetectedCameras is still null, so the refresh assigns the new
            // collection and returns early. That early return also keeps it from touching
            // CameraPairs, which is not yet built.
            RefreshDetectedCameras();

            IEnumerable<CameraPairViewModel> cameraPairs = (from cp in App.CameraPairs
                                                            select new CameraPairViewModel(cp));

            CameraPairs = new ObservableCollection<CameraPairViewModel>(cameraPairs);
            SelectedCameras = new ObservableCollection<CameraViewModel>();
        }

        // Every row shows whether its pair is the active calibration pair, so all are refreshed
        // after it changes.
        public void RefreshActiveCameraPair() => CameraPairs.ForEach(cp => cp.UpdateIsCalibrationCamera());

        /// <summary>
        /// A pair is saved once for each detected camera matching its A or B serial. With both
        /// cameras detected, the pair is saved twice; with neither detected, it is not saved.
        /// </summary>
        public void UpdateCameraLensFactor()
        {
            foreach (CameraPairViewModel cpvm in CameraPairs)
            {
                foreach (CameraViewModel csvm in DetectedCameras)
                {
                    if (cpvm.Pair.CameraASerialNumber == csvm.CameraSettings.SerialNumber)
                        cpvm.Pair.Save();
                    else if (cpvm.Pair.CameraBSerialNumber == csvm.CameraSettings.SerialNumber)
                        cpvm.Pair.Save();
                }
            }
        }

        #region Helper Methods
        private async void DetectCameraModules()
        {
            DetectInProgress = true;

            // The port config is cleared on the calling thread before the background rebuild
            // starts.
            App.HardwareInterface.ClearCameraPortConfig();
            await Task.Run(() =>
            {
                // The lock serializes the interface rebuild with other code holding
                // hardwareInterfaceLock. The new interface reuses the current resolution, and a
                // null result leaves the current interface assigned.
                lock (App.hardwareInterfaceLock)
                {
                    HardwareInterface hwInterface = HardwareInterface.CreateAndReturnHWInterface(App.HardwareInterface.HorizontalResolution, App.HardwareInterface.VerticalResolution);
                    if (hwInterface != null)
                        AppManager.AssignAndInitializeHardwareInterface(hwInterface, true);
                }
            });

            // The active session, if there is one, is recompiled against the newly assigned
            // hardware.
            App.ActiveSession?.CompileActiveData();

            RefreshDetectedCameras();

            DetectInProgress = false;
        }

        private void CreateCameraPair()
        {
            // Selecting one or three cameras shows this message and creates nothing.
            if (SelectedCameras == null || SelectedCameras.Count != 2)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Create Camera Pair", "Must select 2 cameras to create a Camera Pair.");
                WindowsBlurringEffects.UnBlurr();
            }
            else if (SelectedCameras[0].XResolution != SelectedCameras[1].XResolution ||
                SelectedCameras[0].YResolution != SelectedCameras[1].YResolution)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Create Camera Pair", "Cannot create Camera Pair from 2 cameras with different resolutions.");
                WindowsBlurringEffects.UnBlurr();
            }
            else
            {
                var existingCameraPairNames = CameraPairs.Select(cp => cp.Name).ToList();
                var cameraPairName = NameUtilities.GetUniqueName("New Camera Pair", existingCameraPairNames, true);
                // This constructor does not save, so the pair is saved once its barcode is set.
                var cameraPair = new CameraPair(cameraPairName, SelectedCameras[0].CameraSettings, SelectedCameras[1].CameraSettings, new SMR.CV.Calibration(), DateTime.Now)
                {
                    Barcode = HelperFunctions.RandomBarcode()
                };
                // The pair is saved before it is added to either the view list or the app list.
                cameraPair.Save();
                CameraPairs.Add(new CameraPairViewModel(cameraPair));
                App.AddCameraPair(cameraPair);
                // Clearing the selection means the next pair needs a fresh choice of two cameras.
                SelectedCameras.Clear();
            }
        }

        private void SetActiveCameraPair(CameraPairViewModel cameraPair)
        {
            // Only the chosen row becomes active, but every row shows its own active flag, so all
            // rows are refreshed.
            cameraPair.SetActiveCalibrationCamera();
            RefreshActiveCameraPair();
        }

        private void DeleteCameraPair()
        {
            if (SelectedCameraPair == null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Delete Camera Pair", "No camera pair selected.");
                WindowsBlurringEffects.UnBlurr();
            }
            else
            {
                WindowsBlurringEffects.Blurr();
                // The blur stays on through the confirmation and is removed after it, whether the
                // answer is yes or no.
                var result = DevExpress.Xpf.Core.DXMessageBox.Show("Remove Camera Pair: " + SelectedCameraPair.Name + "? It will be removed from all sessions.", "Exit", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    // Deleting the folder removes the pair's configuration files. A pair without
                    // a name has no folder of its own, so nothing is deleted for it.
                    if (!string.IsNullOrWhiteSpace(SelectedCameraPair.Pair.Name) && Directory.Exists(Path.Combine(App.CAMERA_CONFIG_PATH, SelectedCameraPair.Pair.Name ?? "")))
                    {
                        Directory.Delete(Path.Combine(App.CAMERA_CONFIG_PATH, SelectedCameraPair.Pair.Name ?? ""), true);
                    }


                    // SelectedCameraPair is still read in the next steps, so it is nulled only
                    // after removal from the app list, the sessions and the view list.
                    App.CameraPairs.Remove(SelectedCameraPair.Pair);
                    // remove camera pair from associated sessions
                    RemoveCamPairFromSessions(SelectedCameraPair.Pair);
                    CameraPairs.Remove(SelectedCameraPair);
                    SelectedCameraPair = null;
                }
                WindowsBlurringEffects.UnBlurr();
            }
        }

        private void RemoveCamPairFromSessions(CameraPair cameraPair)
        {
            // A session is saved at most once, and only if at least one of its location
            // definitions referenced the pair.
            foreach (Session s in App.Sessions)
            {
                bool sessionChanged = false;

                foreach (LocationDefinition ld in s.LocDefinitions)
                {
                    if (ld.CameraPairId == cameraPair.Id)
                    {
                        ld.RemoveCameraPair();
                        sessionChanged = true;
                    }
                }

                if (sessionChanged)
                {
                    s.Save();
                }
            }
        }

        public bool ValidateCameraPairNameChange(string newName)
        {
            // The name is cleaned before it is checked against the current pair names, and that
            // list includes the pair's own current name.
            newName = NameUtilities.CleanName(newName);
            return NameUtilities.ValidateName(CameraPairs.Select(x => x.Name).ToList(), newName);
        }

        private void RefreshDetectedCameras()
        {
            // The projection is materialized at once into a new collection of rows.
            ObservableCollection<CameraViewModel> detectedCams = new ObservableCollection<CameraViewModel>(from c in App.HardwareInterface.Cameras
                                                                                                           select new CameraViewModel(c));
            if (DetectedCameras == null)
            {
                DetectedCameras = detectedCams;
                return;
            }

            // The existing collection is cleared and refilled, not replaced, so the same instance
            // stays bound.
            DetectedCameras.Clear();
            detectedCams.ForEach(c => DetectedCameras.Add(c));

            foreach (var cp in CameraPairs)
            {
                // Setting false and then true makes each pair's IsConnected setter see a changed
                // value twice, even if it was already true.
                cp.IsConnected = false;
                cp.IsConnected = true;
            }
        }
        #endregion
    }
}
