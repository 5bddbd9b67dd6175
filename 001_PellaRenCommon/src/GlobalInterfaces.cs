using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using System;
using System.Threading;

namespace PellaRen.Common
{
    /// <summary>
    /// Camera contract; OpenAllPorts must run before Cameras reports usable ports.
    /// </summary>
    public interface ICameraInterface
    {
        ICameraSettings[] Cameras { get; }
        void OpenAllPorts();
        void CloseAllPorts();
        void Dispose();
    }

    public interface ICameraSettings
    {
        /// <summary>
        /// If this variable is set to int.MaxValue, then the camera port will automatically try to find the appropriate serial number.
        /// (it will read it if connected or, if not connected, it will look in ports config).
        /// </summary>
        int SerialNumber { get; set; }

        int Port { get; }

        /// <summary>
        /// Region of the sensor that is read out; ROIOffset is the matching per-row byte offset.
        /// </summary>
        System.Drawing.Rectangle Roi { get; set; }
        int MissedTriggerCount { get; }

        void ResetMissedTriggerCount();

        float FrameTime { get; }

        /// <summary>
        /// This is the <b>TARGET</b> exposure. Ie what we want the exposure time to be. This value being updated does not mean the camera has been updated.
        /// </summary>
        float ExposureTime { get; set; }

        float Temperature { get; }
        int ROIOffset { get; }

        int ResolutionX { get; }
        int ResolutionY { get; }

        string Name { get; }

        System.Drawing.Rectangle MaxImageSize { get; }

        void SetManualTriggerMode();

        /// <summary>
        /// Auto-exposure state: target grey level, search parameters and recent grey-level
        /// histories feed the exposure adjustment.
        /// </summary>
        int TargetGrayscale { get; set; }
        int SearchThreshold { get; set; }
        int SearchDirection { get; set; }
        int SearchPrecision { get; set; }
        int SearchCounter { get; set; }

        CircularArray<double> RecentLowPassGrayScales { get; set; }
        CircularArray<double> RecentMaxGrayScales { get; set; }
        CircularArray<double> RecentMinGrayScales { get; set; }

        /// <summary>
        /// Frames to wait before the next exposure change, so that each change can settle.
        /// </summary>
        int FramesUntilNextExposureChange { get; set; }
    }

    /// <summary>
    /// Buffer is the current image; FramePtrs lists every frame slot and Ndx picks among them.
    /// </summary>
    public interface IFrameBuffer
    {
        IntPtr Buffer { get; }
        int Ndx { get; }
        /// <summary>
        /// Signalled once a frame has landed in Buffer.
        /// </summary>
        WaitHandle ImageCaptured { get; }
        IntPtr[] FramePtrs { get; }
    }

    /// <summary>
    /// Frame-grabber contract; Frame holds one entry per camera, in the same order as the camera
    /// list.
    /// </summary>
    public interface IFrameGrabber
    {
        int HorizontalResolution { get; }
        int VerticalResolution { get; }

        IFrameBuffer[] Frame { get; }

        double Framerate { get; set; }

        bool IsTriggerPressed { get; set; }
        event EventHandler TriggerPressed;

        void Dispose();

        void Initialize();

        void CloseDrivers();

        int GetROIOffset();

        void SignalCaptureStart();

        void SignalCaptureEnd();

        void BeginListenHardwareTrigger();

        void EndListenHardwareTrigger();

        void OpenDrivers(int[] p);

        void StartCapture();

        void StopCapture();

        void TriggerImageCapture();
    }
}
