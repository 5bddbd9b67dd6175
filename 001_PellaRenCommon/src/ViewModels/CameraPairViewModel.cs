/*
 * Presents one CameraPair model to the view. Name and calibration state are read from the pair,
 * calibration and verification details come from its Calibration and Verification objects, and the
 * two camera view models are built by matching the pair's serial numbers against the hardware
 * interface's camera list. Most getters recompute from the model on each read, so the Refresh and
 * Update methods raise notifications by name for callers to use after the model changes. Choosing
 * the calibration camera goes through App.SelectedCalibCamPair, which every pair view model
 * compares against itself.
 */
using System;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels.Wrappers;
using System.Drawing;
using DevExpress.Xpf.Core;
using System.Windows;

namespace PellaRen.Common.ViewModels
{
    public class CameraPairViewModel : BindableBase
    {
        /// <summary>
        /// The wrapped model that nearly every getter reads. It is a public field, so replacing it
        /// raises no notification.
        /// </summary>
        public CameraPair Pair;
        /// <summary>
        /// Set only when the constructor finds a camera whose serial number matches the pair's;
        /// otherwise it stays null.
        /// </summary>
        CameraViewModel _cameraA;
        CameraViewModel _cameraB;

        // Public properties
        public CameraViewModel CameraA
        {
            get { return _cameraA; }
            set { SetValue<CameraViewModel>(ref _cameraA, value); }
        }

        public CameraViewModel CameraB
        {
            get { return _cameraB; }
            set { SetValue(ref _cameraB, value); }
        }

        private string _name;
        public string Name
        {
            get { return Pair.Name; }
            set
            {
                // Cleaning runs first, so both the no-change test and validation see the cleaned
                // form.
                var newName = NameUtilities.CleanName(value);

                if (Pair.Name == newName)
                {
                    // When cleaning yields the current name, the notification still goes out so a
                    // bound control can re-read Pair.Name in place of the typed text.
                    OnPropertyChanged("Name");
                    return;
                }

                // The list holds every pair's name, this pair's own included. Only a name that
                // ValidateName accepts renames the model; a rejected name leaves Pair unchanged
                // and shows a warning.
                var cameraNames = App.CameraPairs.Select(cp => cp.Name).ToList();
                var accepted = NameUtilities.ValidateName(cameraNames, newName);

                if (accepted == true)
                {
                    Pair.Rename(newName);
                    SetValue(ref _name, newName);
                }
                else
                    DXMessageBox.Show(newName + " is an invalid name.", "Invalid Name", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private bool _isCalibrated;
        public bool IsCalibrated
        {
            get { return Pair.IsCalibrated; }
            set
            {
                // Every assignment announces IsVerified as well as IsCalibrated, even when the
                // value is unchanged.
                Pair.IsCalibrated = value;
                SetValue(ref _isCalibrated, value);
                OnPropertyChanged("IsVerified");
                OnPropertyChanged("IsCalibrated");
            }
        }

        public string CalibrationName
        {
            get
            {
                // Without a calibration, the calibration details fall back to an empty string,
                // null or an empty Size, depending on their type.
                if (Pair.Calibration == null)
                    return "";

                return Pair.Calibration.Name;
            }
        }

        public double? CalibrationDotDiameter
        {
            get
            {
                if (Pair.Calibration == null)
                    return null;

                return Pair.Calibration.Settings.DotDiameter;
            }
        }

        public double? NominalDistance
        {
            get
            {
                if (Pair.Calibration == null)
                    return null;

                return Pair.Calibration.NominalDistance;
            }
        }

        public string DateCalibratedString
        {
            get
            {
                if (DateCalibrated.HasValue)
                {
                    // Month and day are not zero-padded, and the parts are joined with slashes.
                    return DateCalibrated.Value.Year.ToString() + "/" + DateCalibrated.Value.Month.ToString() + "/" + DateCalibrated.Value.Day.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public DateTime? DateCalibrated
        {
            get
            {
                if (Pair.Calibration == null)
                    return null;

                return Pair.Calibration.DateCalibrated;
            }
        }

        public string DateCalibCreatedString
        {
            get
            {
                if (DateCalibCreated.HasValue)
                {
                    return DateCalibCreated.Value.Year.ToString() + "/" + DateCalibCreated.Value.Month.ToString() + "/" + DateCalibCreated.Value.Day.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public DateTime? DateCalibCreated
        {
            get
            {
                if (Pair.Calibration == null)
                    return null;

                return Pair.Calibration.DateCreated;
            }
        }

        public int XResolution
        {
            get { return Pair.XResolution; }
        }

        public int YResolution
        {
            get { return Pair.YResolution; }
        }

        public System.Drawing.Size CalibNominalSize
        {
            get
            {
                // An empty Size, 0 by 0, when there is no calibration.
                if (Pair.Calibration == null)
                    return new System.Drawing.Size();
                return Pair.Calibration.NominalSize;
            }
        }

        /// <summary>
        /// Shown in pixels with two decimals, so an RMS error of 0.456 reads "0.46 px"; the A and B
        /// versions below use the same format.
        /// </summary>
        public string RMSErrorAB
        {
            get
            {
                if (Pair.Calibration == null)
                    return "";
                else
                    return string.Format("{0:0.00} px", Pair.Calibration.RmsErrorAB);
            }
        }
        public string RMSErrorA
        {
            get
            {
                if (Pair.Calibration == null)
                    return "";
                else
                    return string.Format("{0:0.00} px", Pair.Calibration.RmsErrorA);
            }
        }
        public string RMSErrorB
        {
            get
            {
                if (Pair.Calibration == null)
                    return "";
                else
                    return string.Format("{0:0.00} px", Pair.Calibration.RmsErrorB);
            }
        }

        #region Verification
        private bool _isVerified;
        public bool IsVerified
        {
            get { return Pair.IsVerified; }
        }

        public string VerificationName
        {
            get
            {
                // Unlike CalibrationName, this returns null rather than an empty string when there
                // is no verification.
                if (Pair.Verification == null)
                    return null;

                return Pair.Verification.Name;
            }
        }

        public string DateVerifiedString
        {
            get
            {
                if (DateVerified.HasValue)
                {
                    return DateVerified.Value.Year.ToString() + "/" + DateVerified.Value.Month.ToString() + "/" + DateVerified.Value.Day.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public DateTime? DateVerified
        {
            get
            {
                if (Pair.Verification == null)
                    return null;

                return Pair.Verification.DateVerified;
            }
        }

        public VerificationViewModel.VerifDefinitionViewModel VerificationDefinition
        {
            get
            {
                // Without a verification, a definition is built from a new Verification over the
                // tool in App.VerifTools whose name matches VerificationName, or over a new
                // VerificationTool when none matches.
                if (Pair.Verification == null)
                    return new VerificationViewModel.VerifDefinitionViewModel(new Models.Verification(App.VerifTools.FirstOrDefault(x => x.Name == VerificationName) ?? new VerificationTool()).Definition);

                // Each read creates a new definition view model around the pair's stored
                // definition.
                return new VerificationViewModel.VerifDefinitionViewModel(Pair.Verification.Definition);
            }
        }

        public VerificationViewModel.VerifResultsViewModel VerificationResult
        {
            get
            {
                if (Pair.Verification == null)
                    return null;

                return new VerificationViewModel.VerifResultsViewModel(Pair.Verification.Results);
            }
        }
        #endregion

        public string CameraAName
        {
            // string.Format turns a null serial number into an empty string.
            get { return string.Format("{0}", Pair.CameraASerialNumber); }
        }
        public string CameraBName
        {
            get { return string.Format("{0}", Pair.CameraBSerialNumber); }
        }
        public string CameraAExposure
        {
            // Reads CameraA, which is null when the constructor found no matching camera.
            get { return CameraA.Exposure.ToString("0.00"); }
        }
        public string CameraBExposure
        {
            get { return CameraB.Exposure.ToString("0.00"); }
        }

        private bool _isConnected;
        public bool IsConnected
        {
            get 
            {
                return Pair.IsConnected;
            }
            // The setter only updates the private field through SetValue. The getter always reads
            // Pair.IsConnected, so assigning here does not change the model.
            set
            {
                SetValue(ref _isConnected, value);
            }
        }

        private string _barcode;
        public string Barcode
        {
            get
            {
                return Pair.Barcode;
            }
            set
            {
                // The field is updated before the model receives the barcode through
                // UpdateBarcode; the getter then reads the model's Barcode.
                SetValue(ref _barcode, value);
                Pair.UpdateBarcode(value);
            }
        }

        private bool _hasBarcode;
        public bool HasBarcode
        {
            get { return Pair.HasBarcode; }
            // As with IsConnected, the setter leaves Pair untouched.
            set { SetValue(ref _hasBarcode, value); }
        }

        private bool _isCurrentCalibrationCamera;
        public bool IsCurrentCalibrationCamera
        {
            get
            {
                // A reference comparison with the shared selection, so it is true for only the one
                // pair currently selected.
                if (App.SelectedCalibCamPair == Pair) return true;
                return false;
            }
            set
            {
                SetValue(ref _isCurrentCalibrationCamera, value);
                // Assigning true selects this pair; assigning false leaves the shared selection as
                // it is.
                if (value) App.SelectedCalibCamPair = Pair;
            }
        }

        public RelayCommand SetActive
        {
            // Each read creates a new RelayCommand bound to SetActiveCalibrationCamera.
            get { return new RelayCommand(SetActiveCalibrationCamera); }
        }

        public CameraPairViewModel(CameraPair _pair)
        {
            Pair = _pair;
            // The null-conditional lets a null pair through without a lookup, leaving both cameras
            // null. A missing serial number, or one with no matching hardware camera, leaves that
            // side null too.
            if (_pair?.CameraASerialNumber != null)
            {
                var cameraA = Models.App.HardwareInterface.Cameras.FirstOrDefault(cs => cs.SerialNumber == _pair.CameraASerialNumber);
                if (cameraA != null) CameraA = new CameraViewModel(cameraA);
            }
            if (_pair?.CameraBSerialNumber != null)
            {
                var cameraB = Models.App.HardwareInterface.Cameras.FirstOrDefault(cs => cs.SerialNumber == _pair.CameraBSerialNumber);
                if (cameraB != null) CameraB = new CameraViewModel(cameraB);
            }
        }

        public void RefreshCalibrationValues()
        {
            // Names every property computed from Pair.Calibration, since they all change together
            // when it does.
            OnPropertyChanged("IsCalibrated");
            OnPropertyChanged("RMSErrorA");
            OnPropertyChanged("RMSErrorB");
            OnPropertyChanged("RMSErrorAB");
            OnPropertyChanged("CalibrationName");
            OnPropertyChanged("CalibrationDotDiameter");
            OnPropertyChanged("NominalDistance");
            OnPropertyChanged("DateCalibrated");
            OnPropertyChanged("DateCalibCreated");
            OnPropertyChanged("DateCalibratedString");
            OnPropertyChanged("DateCalibCreatedString");
            OnPropertyChanged("CalibNominalSize");
        }

        public void RefreshVerificationValues()
        {
            // Builds a fresh result view model, has it update its values and then announces it.
            // This expects Pair.Verification to be set, because VerificationResult is null
            // otherwise.
            VerificationResult.UpdateValues();
            OnPropertyChanged("VerificationResult");
            OnPropertyChanged("IsVerified");
        }

        public void SetActiveCalibrationCamera()
        {
            // Changes the shared selection without raising notifications here. Calling
            // UpdateIsCalibrationCamera on each pair view model announces the new state, including
            // for the previously selected pair.
            App.SelectedCalibCamPair = Pair;
        }

        public void UpdateIsCalibrationCamera()
        {
            OnPropertyChanged("IsCurrentCalibrationCamera");
        }
    }
}
