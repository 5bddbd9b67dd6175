/*
 * Holds the list of camera pairs shown for calibration, rebuilt from App.CameraPairs, and keeps
 * the chosen verification tool in step with the selected pair by name. A calibration is written
 * into SelectedCameraPair.Pair in one of three ways: by extracting targets from sorted PNG image
 * pairs on a worker thread, by importing a file, or through the create flow. Each of the image and
 * file paths then persists the pair and refreshes the grid. That refresh rebuilds the collection
 * and reselects the pair by Id. Verification tools imported from XML are kept in both
 * AvailableVerifications and App.VerifTools. CalibrationInProgress and CalibrationProgress report
 * status while work runs.
 */
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using DevExpress.Xpf.Core;
using EZMetrology.MVVM;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Drawing;
using GalaSoft.MvvmLight.CommandWpf;
using PellaRen.Common.Extensions;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Manages the camera pairs and verification tools, builds a stereo calibration for the
    /// selected pair from image folders or calibration files, and starts the capture flows that
    /// create or verify one.
    /// </summary>
    public class CameraCalibrationViewModel : BindableBase
    {
        private ObservableCollection<CameraPairViewModel> _cameraPairs;
        private CameraPairViewModel _selectedCameraPair;
        private CameraPairPreviewViewModel _cameraPairPreview;
        private BindableBase _runningCalibration;
        private string _calibraitonProgress;
        private bool _calibrationInProgress;
        private ObservableCollection<VerificationTool> _availableVerifications;
        private VerificationTool _selectedVerification;
        private AppSettingsViewModel _appSettings;
        public ObservableCollection<CameraPairViewModel> CameraPairs
        {
            get => _cameraPairs;
            // Only a different collection instance raises the change notification, which is why
            // RefreshGridDataSources assigns a fresh collection rather than the same one.
            set
            {
                if (_cameraPairs == value)
                    return;

                _cameraPairs = value;
                OnPropertyChanged(nameof(CameraPairs));
            }
        }

        public CameraPairViewModel SelectedCameraPair
        {
            get => _selectedCameraPair;
            // Assigning the pair that is already selected returns early, so the verification tool
            // is not re-matched in that case.
            set
            {
                if (_selectedCameraPair == value) return;
                _selectedCameraPair = value;
                OnPropertyChanged(nameof(SelectedCameraPair));
                UpdateSelectedVerifTool();
            }
        }

        public CameraPairPreviewViewModel CameraPairPreview
        {
            get => _cameraPairPreview;
            set => SetValue(ref _cameraPairPreview, value);
        }

        /// <summary>
        /// The create or verify flow that "capturenew" or "verify" started; its Back sets it null.
        /// </summary>
        public BindableBase RunningCalibration
        {
            get => _runningCalibration;
            set => SetValue(ref _runningCalibration, value);
        }

        public string CalibrationProgress
        {
            get => _calibraitonProgress;
            set => SetValue(ref _calibraitonProgress, value);
        }

        public bool CalibrationInProgress
        {
            get => _calibrationInProgress;
            set => SetValue(ref _calibrationInProgress, value);
        }

        public ObservableCollection<VerificationTool> AvailableVerifications
        {
            get => _availableVerifications;
            set => SetValue(ref _availableVerifications, value);
        }

        public VerificationTool SelectedVerification
        {
            get { return _selectedVerification; }
            set { SetValue(ref _selectedVerification, value); }
        }
        public AppSettingsViewModel AppSettings
        {
            get => _appSettings;
            set => SetValue(ref _appSettings, value);
        }

        /// <summary>
        /// The command parameter is the operation key handled by HandleCreateCalibrationSelection;
        /// a new command is built on each read.
        /// </summary>
        public RelayCommand<string> CreateCalibrationCommand { get => new RelayCommand<string>(async (string selection) => await HandleCreateCalibrationSelection(selection)); }
        public RelayCommand<string> ImportVerificationFileCommand { get => new RelayCommand<string>((string path) => ImportVerificationFile(path)); }

        /// <summary>
        /// This AppSettings instance is the one later handed to the auto ROI and preview view
        /// models, so their writes land here.
        /// </summary>
        public CameraCalibrationViewModel()
        {
            AppSettings = new AppSettingsViewModel(MainViewModel.Current.App);
        }
        public void SubscribeAllEventListeners()
        {
        }

        public void UnsubscribeAllEventListeners()
        {
        }

        /// <summary>
        /// Each model pair is wrapped in a new view model, so no previous selection instance
        /// survives a reload.
        /// </summary>
        public void ReloadData()
        {
            IEnumerable<CameraPairViewModel> cpViewModels = App.CameraPairs.Select(c => new CameraPairViewModel(c));
            CameraPairs = new ObservableCollection<CameraPairViewModel>(cpViewModels);
            SelectedCameraPair = null;
            // Selection goes to the pair flagged as the current calibration camera, or stays null
            // when none is flagged.
            SelectedCameraPair = CameraPairs.FirstOrDefault(x => x.IsCurrentCalibrationCamera);
            AvailableVerifications = new ObservableCollection<VerificationTool>(App.VerifTools);
            // Runs again because the selection setter above matched against the previous tool
            // list, before AvailableVerifications was replaced.
            UpdateSelectedVerifTool();
        }
        /// <summary>
        /// Returns without a selection because RefreshGridDataSources reads
        /// SelectedCameraPair.Pair.
        /// </summary>
        public void OnCalibChanged()
        {
            if (SelectedCameraPair == null)
                return;
            RefreshGridDataSources();
            if (SelectedCameraPair != null)
                SelectedCameraPair.RefreshCalibrationValues();
        }
        public void OnVerificationChanged()
        {
            if (SelectedCameraPair != null)
                SelectedCameraPair.RefreshVerificationValues();
        }

        public void UpdateCameraPairs()
        {
            OnPropertyChanged(nameof(CameraPairs));
            if (SelectedCameraPair != null)
            {
                SelectedCameraPair.RefreshCalibrationValues();
            }

        }

        /// <summary>
        /// Requires a selected pair. The collection is rebuilt from the same items so the reference
        /// check in the CameraPairs setter lets the notification through. The pair found by Id is
        /// the same instance already selected, so the selection setter does nothing.
        /// </summary>
        public void RefreshGridDataSources()
        {
            Guid selectedID = SelectedCameraPair.Pair.Id;
            CameraPairs = new ObservableCollection<CameraPairViewModel>(CameraPairs);
            SelectedCameraPair = CameraPairs.FirstOrDefault(cp => cp.Pair.Id == selectedID);
        }

        /// <summary>
        /// Calibration images are deleted only for a calibrated pair. The calibration is then
        /// replaced by an empty one and both the calibration and the pair are saved.
        /// </summary>
        public void ClearSelectedCameraCalibration()
        {
            if (SelectedCameraPair == null)
                return;
           
            if (SelectedCameraPair.IsCalibrated)
                SelectedCameraPair.Pair.DeleteCalibImages();
            SelectedCameraPair.Pair.Calibration = new SMR.CV.Calibration();
            SelectedCameraPair.IsCalibrated = false;
            SelectedCameraPair.Pair.SaveCalibration();
            SelectedCameraPair.Pair.Save();
            SelectedCameraPair.RefreshCalibrationValues();
            OnPropertyChanged(nameof(SelectedCameraPair));
        }

        /// <summary>
        /// Needs a selected pair; it is not checked here.
        /// </summary>
        public void ClearSelectedCameraVerification()
        {
            SelectedCameraPair.Pair.SetNewVerification(null);
        }

        /// <summary>
        /// The hardware interface is rebuilt only when none exists or its resolution differs from
        /// the pair's. If creation returns null, the current interface is left as it is. The pair
        /// is assigned as the calibration pair in every case.
        /// </summary>
        public void SetSelectedCPVM(CameraPairViewModel camPairVM)
        {
            if(App.HardwareInterface == null || App.HardwareInterface.HorizontalResolution != camPairVM.XResolution || App.HardwareInterface.VerticalResolution != camPairVM.YResolution)
            {
                HardwareInterface hwi = HardwareInterface.CreateAndReturnHWInterface(camPairVM.XResolution, camPairVM.YResolution);
                if (hwi != null)
                {
                    AppManager.AssignAndInitializeHardwareInterface(hwi);
                }
            }
            App.SelectedCalibCamPair = camPairVM.Pair;
        }

        /// <summary>
        /// An unreadable file only shows a message and changes nothing.
        /// </summary>
        public void ImportVerificationFile(string path)
        {
            VerificationTool verifTool;
            try
            {
                verifTool = AppManager.Current.FileManager.LoadFromXml<VerificationTool>(path);
            }
            catch (Exception)
            {
                DXMessageBox.Show("Unable to recognize " + Path.GetFileName(path), "Unable to read in file", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            
            // Names are compared exactly. On Yes, the first tool with that name is removed from
            // both lists before the new one is added, so one copy remains.
            if (CheckIfVerificationAlreadyExists(verifTool))
            {
                var result = DXMessageBox.Show("Verification with this name already exists, would you like to overwrite existing? ", "Overwrite?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.No)
                {
                    return;
                }

                AvailableVerifications.Remove(AvailableVerifications.First(x => x.Name == verifTool.Name));
                App.VerifTools.Remove(App.VerifTools.First(x => x.Name == verifTool.Name));
            }

            App.AddVerifTool(verifTool);
            AvailableVerifications.Add(verifTool);
            SelectedVerification = verifTool;
        }

        /// <summary>
        /// The tool whose name equals the pair's calibration name is chosen. With no selection, no
        /// tool list, an empty calibration name or no match, the selected tool becomes null.
        /// </summary>
        public void UpdateSelectedVerifTool()
        {
            if (SelectedCameraPair != null && AvailableVerifications != null && !string.IsNullOrEmpty(SelectedCameraPair.CalibrationName))
            {
                SelectedVerification = AvailableVerifications.FirstOrDefault(x => x.Name == SelectedCameraPair.CalibrationName);

            }
            else
            {
                SelectedVerification = null;
            }
        }

        public bool CheckIfVerificationAlreadyExists(VerificationTool newT)
        {
            if(AvailableVerifications.Any(x => x.Name == newT.Name))
            {
                return true;
            }
            
            return false;
        }



        /// <summary>
        /// Operation keys come from the command parameter. "capturenew" and "verify" make the
        /// selected pair the calibration pair, build its preview and start capturing in a new
        /// create or verify flow; unknown keys only raise the change notification.
        /// </summary>
        private async Task HandleCreateCalibrationSelection(string operation)
        {
            if (operation == "capturenew" || operation == "verify")
            {
                SetSelectedCPVM(SelectedCameraPair);
                // The preview and the capture flows need both cameras of the pair.
                if (!App.SelectedCalibCamPair.IsConnected)
                {
                    DXMessageBox.Show("Both cameras of the pair must be connected.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                var autoROIViewModel = new AutoROIViewModel(AppSettings);
                CameraPairPreview = new CameraPairPreviewViewModel(App.SelectedCalibCamPair, AppSettings, autoROIViewModel);
                autoROIViewModel.CameraPairPreviews.Add(CameraPairPreview);
            }
            // For "loadimages" and "loadfile" the preview block above is skipped and the current
            // preview is left unchanged.
            if (operation == "capturenew")
            {
                var create = new CreateCalibrationViewModel(CameraPairPreview, SelectedVerification, this);
                create.StartCapturing();
                RunningCalibration = create;
            }
            else if (operation == "verify")
            {
                var verify = new VerifyCalibrationViewModel(CameraPairPreview, SelectedVerification);
                verify.StartCapturing();
                RunningCalibration = verify;
            }
            else if (operation == "loadimages")
            {
                await ImportCalibrationFromImages();
            }
            else if (operation == "loadfile")
            {
                await CreateCalibrationFromFile();
            }
            // The notification is raised for every key, including unknown ones.
            OnPropertyChanged("CameraPairs");
        }

        /// <summary>
        /// A tool is required because CreateCalibrationFromImages takes its CalibrationTracker.
        /// </summary>
        private async Task ImportCalibrationFromImages()
        {
            if (SelectedVerification == null)
            {
                DXMessageBox.Show("Select a Verification Tool.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // The dialog opens at the pair's stored calibration images path and offers no
            // new-folder button.
            var dlg = new FolderBrowserDialog { SelectedPath = SelectedCameraPair.Pair.CalibrationImagesPath, RootFolder = Environment.SpecialFolder.CommonDocuments, ShowNewFolderButton = false, Description = "Select Folder" };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                AppSettings.SetDefaultImageSettings();

                // The finally block clears these flags whether the calibration succeeds or throws.
                CalibrationInProgress = true;
                CalibrationProgress = "Processing photos to create new calibration...";
                try
                {
                    await CreateCalibrationFromImages(dlg.SelectedPath);
                    SelectedCameraPair.Pair.Save();
                    OnPropertyChanged(nameof(CameraPairs));
                    OnPropertyChanged(nameof(SelectedCameraPair));
                    RefreshGridDataSources();
                }
                catch (Exception ex)
                {
                    DXMessageBox.Show("Unable to create calibration from images: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                finally
                {
                    CalibrationInProgress = false;
                    CalibrationProgress = null;
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread. The PNG paths are sorted and taken two at a time: index 2i goes
        /// to the first buffer and 2i+1 to the second. For example, seven files give three pairs,
        /// and the seventh file is ignored.
        /// </summary>
        public async Task CreateCalibrationFromImages(string imgsDir)
        {
            await Task.Run(() =>
            {
                var listImgs = Directory.EnumerateFiles(imgsDir, "*.png").ToList();
                int numImages = listImgs.Count / 2;
                listImgs.Sort();
                // A fresh calibration replaces the old one before extraction, so targets from
                // earlier runs are not mixed in.
                SelectedCameraPair.Pair.Calibration = new SMR.CV.Calibration();
                SelectedCameraPair.Pair.Calibration.SetCalibrationTracker(SelectedVerification.CalibrationTracker);
                for (int i = 0; i < numImages; i++)
                {
                    // The success count is (TargetsA + TargetsB) / 2, taken before image i is
                    // processed, so it trails the step shown by one.
                    CalibrationProgress = $"Processing {i + 1} of {numImages}: {(SelectedCameraPair.Pair.Calibration.TargetsA.Count + SelectedCameraPair.Pair.Calibration.TargetsB.Count) / 2} Successful";
                    var bmpImage1 = new BitmapImage();
                    bmpImage1.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the bitmap does not keep the
                    // file open.
                    bmpImage1.CacheOption = BitmapCacheOption.OnLoad;
                    bmpImage1.UriSource = new Uri(listImgs[i * 2], UriKind.Absolute);
                    bmpImage1.EndInit();
                    WriteableBitmap p1 = new WriteableBitmap((BitmapSource)bmpImage1);

                    var bmpImage2 = new BitmapImage();
                    bmpImage2.BeginInit();
                    bmpImage2.CacheOption = BitmapCacheOption.OnLoad;
                    bmpImage2.UriSource = new Uri(listImgs[i * 2 + 1], UriKind.Absolute);
                    bmpImage2.EndInit();

                    WriteableBitmap p2 = new WriteableBitmap((BitmapSource)bmpImage2);
                    // The buffers stay locked while ExtractPair uses their BackBuffer pointers and
                    // are unlocked right after.
                    p1.Lock();
                    p2.Lock();

                    // Settings are set again for every pair from the first image's size and from
                    // the current App scale limits, with no ROI offset.
                    SelectedCameraPair.Pair.Calibration.Settings.ImageSize = new Rectangle(0, 0, p1.PixelWidth, p1.PixelHeight);
                    SelectedCameraPair.Pair.Calibration.Settings.ROIOffset = 0;
                    SelectedCameraPair.Pair.Calibration.Settings.ScaleBlobMax = App.Current.MaxBlobScale;
                    SelectedCameraPair.Pair.Calibration.Settings.ScaleBlobMin = App.Current.MinBlobScale;
                    SelectedCameraPair.Pair.Calibration.Settings.ScaleDotMax = App.Current.MaxDotScale;
                    SelectedCameraPair.Pair.Calibration.Settings.ScaleDotMin = App.Current.MinDotScale;
                    SelectedCameraPair.Pair.Calibration.ExtractPair(p1.BackBuffer, p2.BackBuffer);

                    p1.Unlock();
                    p2.Unlock();
                }
                
                // A stereo calibration is computed only when both cameras produced targets;
                // otherwise a message is shown and nothing is saved.
                if (SelectedCameraPair.Pair.Calibration.TargetsA.Any() && SelectedCameraPair.Pair.Calibration.TargetsB.Any())
                {
                    CalibrationProgress = "Computing Calibration...";

                    SelectedCameraPair.Pair.Calibration.ComputeStereoCalibration();

                    // The 00.00 format pads and rounds, e.g. an error of 0.4567 is shown as 00.46.
                    CalibrationProgress = $"{Environment.NewLine}Stereo Error: {SelectedCameraPair.Pair.Calibration.RmsErrorAB:00.00}" +
                        $"{Environment.NewLine}Camera A Error: {SelectedCameraPair.Pair.Calibration.RmsErrorA:00.00}" +
                        $"{Environment.NewLine} Camera B Error: {SelectedCameraPair.Pair.Calibration.RmsErrorB:00.00}";

                    // IsCalibrated is set through the UI dispatcher because this code runs on the
                    // worker thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        SelectedCameraPair.IsCalibrated = true; 
                    });

                    SelectedCameraPair.Pair.SaveCalibration();
                }
                else
                {
                    WindowsBlurringEffects.Blurr();
                    MainViewModel.ShowMessage("Calibration From Images", "Cannot create calibration... no valid images found");
                    WindowsBlurringEffects.UnBlurr();
                }
            });
        }

        /// <summary>
        /// The import runs on a worker thread, and the flags are set inside that task. The pair is
        /// saved only when the import succeeds, while the grid refresh runs after either outcome
        /// and needs a selected pair.
        /// </summary>
        private async Task CreateCalibrationFromFile()
        {
            var dlg = new OpenFileDialog { InitialDirectory = App.APP_FULL_PATH, Title = "Select Folder" };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                AppSettings.SetDefaultImageSettings();


                await Task.Run(() =>
                {
                    CalibrationInProgress = true;
                    CalibrationProgress = "Loading calibraiton file...";
                    if (!SelectedCameraPair.Pair.ImportCalibrationFromFile(dlg.FileName))
                    {
                        WindowsBlurringEffects.Blurr();
                        MainViewModel.ShowMessage("Create Calibration From File", "Importing calibration failed.");
                        WindowsBlurringEffects.UnBlurr();
                    }
                    else
                    { 
                        SelectedCameraPair.Pair.Save();
                        WindowsBlurringEffects.Blurr();
                        MainViewModel.ShowMessage("Create Calibration From File", "Import completed.");
                        WindowsBlurringEffects.UnBlurr();
                    }
                    OnPropertyChanged(nameof(CameraPairs));
                    OnPropertyChanged(nameof(SelectedCameraPair));
                    RefreshGridDataSources();
                    CalibrationInProgress = false;
                    CalibrationProgress = null;
                });
            }
        }
    }
}
