/*
 * Presents one driver camera's settings as ICameraSettings, mostly reading and writing straight
 * through to the wrapped driver object. The exposure-change counter and the three recent-grayscale
 * buffers live only in this wrapper. Because OpenAllPorts builds new wrappers, those values start
 * fresh whenever the ports are reopened.
 */
using System;
using System.Drawing;

namespace PellaRen.Common
{
    internal class PhotonfocusCameraSettings : ICameraSettings
    {
        private readonly VALMEVIO.Driver.CameraSettings _cameraSettings;

        public PhotonfocusCameraSettings(VALMEVIO.Driver.CameraSettings cameraSettings)
        {
            _cameraSettings = cameraSettings ?? throw new ArgumentNullException(nameof(cameraSettings));
        }

        public int SerialNumber
        {
            get => _cameraSettings.SerialNumber;
            set => _cameraSettings.SerialNumber = value;
        }

        public Rectangle Roi
        {
            get => _cameraSettings.Roi;
            set => _cameraSettings.Roi = value;
        }

        public int Port => _cameraSettings.Port;

        /// <summary>
        /// Read-only here; ResetMissedTriggerCount is the way to clear the driver's count.
        /// </summary>
        public int MissedTriggerCount => _cameraSettings.MissedTriggerCnt;

        public float FrameTime => _cameraSettings.FrameTime;

        public float ExposureTime
        {
            get => _cameraSettings.ExposureTime;
            set => _cameraSettings.ExposureTime = value;
        }

        public float Temperature => _cameraSettings.Temperature;

        public int ROIOffset => _cameraSettings.ROIOffset;

        public int ResolutionX => _cameraSettings.ResolutionX;

        public int ResolutionY => _cameraSettings.ResolutionY;

        public string Name => _cameraSettings.Name;

        public Rectangle DefaultROI => _cameraSettings.DefaultROI;

        /// <summary>
        /// Reads the driver's DefaultROI, so it always equals DefaultROI.
        /// </summary>
        public Rectangle MaxImageSize => _cameraSettings.DefaultROI;

        public int TargetGrayscale
        {
            get => _cameraSettings.TargetGrayscale;
            set => _cameraSettings.TargetGrayscale = value;
        }

        public int SearchThreshold
        {
            get => _cameraSettings.SearchThreshold;
            set => _cameraSettings.SearchThreshold = value;
        }

        public int SearchDirection
        {
            get => _cameraSettings.SearchDirection;
            set => _cameraSettings.SearchDirection = value;
        }

        public int SearchPrecision
        {
            get => _cameraSettings.SearchPrecision;
            set => _cameraSettings.SearchPrecision = value;
        }

        public int SearchCounter
        {
            get => _cameraSettings.SearchCounter;
            set => _cameraSettings.SearchCounter = value;
        }

        public int ExposureChangedTimeOut
        {
            get => _cameraSettings.ExposureChangedTimeOut;
            set => _cameraSettings.ExposureChangedTimeOut = value;
        }

        /// <summary>
        /// Kept in this wrapper only and not passed to the driver.
        /// </summary>
        public int FramesUntilNextExposureChange { get; set; }

        /// <summary>
        /// Each buffer is constructed with 8 and is not shared with the driver; all three can be
        /// replaced through their setters.
        /// </summary>
        public Models.CircularArray<double> RecentLowPassGrayScales { get; set; } = new(8);
        public Models.CircularArray<double> RecentMaxGrayScales { get; set; } = new(8);
        public Models.CircularArray<double> RecentMinGrayScales { get; set; } = new(8);

        public void ResetMissedTriggerCount()
        {                     
            _cameraSettings.ResetMissedTriggerCnt();
        }

        public void SetManualTriggerMode()
        {
            // Calls the driver's SetTriggerMode, which takes no mode argument.
            _cameraSettings.SetTriggerMode();
        }
    }
}
