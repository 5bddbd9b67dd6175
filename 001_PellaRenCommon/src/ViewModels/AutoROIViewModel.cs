/*
 * Derives detection scale limits, per-camera regions of interest and exposure limits from the
 * active acquisition, but only when every tracker ensemble has been found. Blob and dot scale
 * ranges seen on both clusters are widened by 20% and written into the shared
 * AppSettingsViewModel. With capture stopped, each camera gets a padded bounding box of the search
 * regions of the ensembles linked to pairs that use it. That box is fitted by
 * CameraPairPreviewViewModel.GetMinValidROIRect and applied to every matching preview in
 * CameraPairPreviews. Capture then restarts and each preview re-registers its sort quality.
 */
using DevExpress.Xpf.Core;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using EZMetrology.MVVM;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.CommandWpf;

namespace PellaRen.Common.ViewModels
{
public class AutoROIViewModel : BindableBase
    {
        private ObservableCollection<CameraPairPreviewViewModel> _cameraPairPreviews;
        private AppSettingsViewModel _appSettingsViewModel;
        public ObservableCollection<CameraPairPreviewViewModel> CameraPairPreviews
        {
            get => _cameraPairPreviews;
            set => SetValue(ref _cameraPairPreviews, value);
        }

        public AppSettingsViewModel AppSettingsViewModel
        {
            get => _appSettingsViewModel;
            set => SetValue(ref _appSettingsViewModel, value);
        }

        /// <summary>
        /// The settings view model is held, not copied, so every limit computed below is written
        /// straight into the caller's instance; the preview collection starts empty and only
        /// previews the caller adds are updated.
        /// </summary>
        public AutoROIViewModel(AppSettingsViewModel AppSettingsVM)
        {
            AppSettingsViewModel = AppSettingsVM;
            CameraPairPreviews = new ObservableCollection<CameraPairPreviewViewModel>();
        }

        /// <summary>
        /// A new command is built on each read; it has no can-execute check, so AutoDetectSettings
        /// guards itself.
        /// </summary>
        public RelayCommand AutoDetectSettingsCommand { get => new RelayCommand(AutoDetectSettings); }

        private void AutoDetectSettings()
        {
            if (App.ActiveSession == null || App.ActiveSession.ActiveAcquisition == null)
                return;

            var acq = App.ActiveSession.ActiveAcquisition;
            // Any unfound ensemble stops the run before any setting is touched; an empty
            // collection passes this check.
            if (acq.EnsembleCollection.Any(x => x.EnsembleFound == false))
            {
                DXMessageBox.Show("All trackers required before auto settings can be applied.");
                return;
            }

            // Maxima start at 0 and minima at 600 for scales and 90 for exposure, so the first
            // real value replaces them; with no ensembles the scale limits end as max 0 and min
            // 480.
            double maxBlobScale = 0, minBlobScale = 600, maxDotScale = 0, minDotScale = 600, maxExposure = 0, minExposure = 90, tempScale = 0;
            int tempSize = 0;

            foreach (var ens in acq.EnsembleCollection)
            {
                tempScale = ens.ClusterA.ActualBlobScale.Value;
                if (tempScale > maxBlobScale)
                    maxBlobScale = tempScale;
                if (tempScale < minBlobScale)
                    minBlobScale = tempScale;
                tempScale = ens.ClusterB.ActualBlobScale.Value;
                if (tempScale > maxBlobScale)
                    maxBlobScale = tempScale;
                if (tempScale < minBlobScale)
                    minBlobScale = tempScale;

                tempScale = ens.ClusterA.ActualDotScale.Value;
                if (tempScale > maxDotScale)
                    maxDotScale = tempScale;
                if (tempScale < minDotScale)
                    minDotScale = tempScale;
                tempScale = ens.ClusterB.ActualDotScale.Value;
                if (tempScale > maxDotScale)
                    maxDotScale = tempScale;
                if (tempScale < minDotScale)
                    minDotScale = tempScale;
            }
            // The upper limit is raised by 20%, e.g. a largest blob scale of 2.0 becomes 2.4.
            AppSettingsViewModel.MaxBlobScale = maxBlobScale + 0.2 * maxBlobScale;
            // The lower limit drops by 20% only while the result stays above 0.1, otherwise it is
            // halved: a minimum of 1.0 gives 0.8, but 0.1 gives 0.05 instead of 0.08.
            if (minBlobScale - 0.2 * minBlobScale > 0.1)
            {
                AppSettingsViewModel.MinBlobScale = minBlobScale - 0.2 * minBlobScale;
            }
            else
            {
                AppSettingsViewModel.MinBlobScale = 0.5 * minBlobScale;
            }
            AppSettingsViewModel.MaxDotScale = maxDotScale + 0.2 * maxDotScale;
            if (minDotScale - 0.2 * minDotScale > 0.1)
            {
                AppSettingsViewModel.MinDotScale = minDotScale - 0.2 * minDotScale;
            }
            else
            {
                AppSettingsViewModel.MinDotScale = 0.5 * minDotScale;
            }

            // Capture stays stopped while ROIs change; a camera that fails below uses continue, so
            // the restart further down still runs.
            App.HardwareInterface.StopCapture();
            foreach (var camera in App.HardwareInterface.Cameras)
            {
                // Minima are seeded at 5000, so a camera with no linked regions keeps max 0 and
                // min 5000 and yields a negative size below unless the padding is very large.
                int tempMaxX= 0, tempMaxY = 0, tempMinX = 5000, tempMinY = 5000;
                // Pairs where the camera is A contribute their ClusterA regions and pairs where it
                // is B contribute ClusterB, so a camera in both roles gets one box covering both.
                foreach (var pair in acq.CameraPairCollection.Where(c => c.CameraASerialNumber == camera.SerialNumber))
                {
                    foreach (var e in acq.EnsembleCollection.Where(c => c.LinkedCameraId == pair.Id))
                    {
                        tempSize = e.ClusterA.SearchRegion.X;
                        if (tempSize < tempMinX)
                            tempMinX = tempSize;
                        tempSize = e.ClusterA.SearchRegion.Y;
                        if (tempSize < tempMinY)
                            tempMinY = tempSize;
                        tempSize = e.ClusterA.SearchRegion.X + e.ClusterA.SearchRegion.Width;
                        if (tempSize > tempMaxX)
                            tempMaxX = tempSize;
                        tempSize = e.ClusterA.SearchRegion.Y + e.ClusterA.SearchRegion.Height;
                        if (tempSize > tempMaxY)
                            tempMaxY = tempSize;
                    }
                }
                foreach (var pair in acq.CameraPairCollection.Where(c => c.CameraBSerialNumber == camera.SerialNumber))
                {
                    foreach (var e in acq.EnsembleCollection.Where(c => c.LinkedCameraId == pair.Id))
                    {
                        tempSize = e.ClusterB.SearchRegion.X;
                        if (tempSize < tempMinX)
                            tempMinX = tempSize;
                        tempSize = e.ClusterB.SearchRegion.Y;
                        if (tempSize < tempMinY)
                            tempMinY = tempSize;
                        tempSize = e.ClusterB.SearchRegion.X + e.ClusterB.SearchRegion.Width;
                        if (tempSize > tempMaxX)
                            tempMaxX = tempSize;
                        tempSize = e.ClusterB.SearchRegion.Y + e.ClusterB.SearchRegion.Height;
                        if (tempSize > tempMaxY)
                            tempMaxY = tempSize;
                    }
                }

                // The box is offset by the camera's current ROI origin and padded on each side,
                // e.g. Roi.X 100, minX 50, maxX 250 and padding 20 give X 130 and width 240.
                var calcRoiX = camera.Roi.X + tempMinX - AppSettingsViewModel.ROIPaddingWidth;
                var calcRoiY = camera.Roi.Y + tempMinY - AppSettingsViewModel.ROIPaddingHeight;
                var calcRoiWidth = tempMaxX - tempMinX + 2 * AppSettingsViewModel.ROIPaddingWidth;
                var calcRoiHeight = tempMaxY - tempMinY + 2 * AppSettingsViewModel.ROIPaddingHeight;
                if (calcRoiWidth < 0 || calcRoiHeight < 0)
                {
                    DXMessageBox.Show("Could not calculate Auto ROI for " + camera.Name + ".", "Auto ROI Failed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    continue;
                }

                // The sensor's maximum image size is passed so the helper can fit the rectangle to
                // the full frame.
                var minValidROI = CameraPairPreviewViewModel.GetMinValidROIRect(calcRoiX, calcRoiY, calcRoiWidth, calcRoiHeight, camera.MaxImageSize.Width, camera.MaxImageSize.Height);

                foreach (var cameraPairVM in CameraPairPreviews)
                {
                    // When the camera is both A and B of one pair, only the A branch below runs.
                    bool isCameraA = cameraPairVM.CameraPair.CameraA.SerialNumber == camera.SerialNumber;
                    bool isCameraB = cameraPairVM.CameraPair.CameraB.SerialNumber == camera.SerialNumber;

                    if (!isCameraA && !isCameraB)
                        continue;
                    // The stored user ROI is the value the preview returns from its change
                    // attempt, which may differ from the requested rectangle.
                    var loc = App.ActiveSession.LocDefinitions.FirstOrDefault(ld => ld.CameraPairId == cameraPairVM.CameraPair.Pair.Id);
                    if (isCameraA)
                    {
                        var resultingRoi = cameraPairVM.AttemptROIChangeCameraA(minValidROI);
                        if (loc != null)
                        {
                            loc.CameraAUserROI = resultingRoi;
                        }

                        OnPropertyChanged("ROIAApplied");
                    }
                    else if (isCameraB)
                    {
                        var cam = cameraPairVM.AttemptROIChangeCameraB(minValidROI);
                        if (loc != null)
                        {
                            loc.CameraBUserROI = cam;
                        }

                        OnPropertyChanged("ROIBApplied");
                    }

                    // The session is saved once per matching preview, not once per run.
                    App.ActiveSession.Save();

                    // Exposure is sampled once per matching preview, so only cameras that reached
                    // a preview affect the limits.
                    tempScale = camera.ExposureTime;
                    if (tempScale > maxExposure)
                        maxExposure = tempScale;
                    if (tempScale < minExposure)
                        minExposure = tempScale;

                    cameraPairVM.RoiAClearButtonEnabled = true;
                    cameraPairVM.RoiBClearButtonEnabled = true;
                }
            }
            // With exposures 10 and 20 the limits become 32 and 3.5; when no preview matched, they
            // become 0 and 31.5.
            AppSettingsViewModel.UpperExposureLimit = maxExposure * 1.6;
            AppSettingsViewModel.LowerExposureLimit = minExposure * .35;
            App.HardwareInterface.StartCapture();
            // Sort quality is re-registered for every preview, including those whose ROI was
            // skipped.
            foreach (var cpViewModel in CameraPairPreviews)
            {
                cpViewModel.RegisterSortQuality(acq, false);
            }
        }

    }
}
