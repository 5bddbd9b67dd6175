// Stand-in for VALMEVIO.Driver (EPIX frame-grabber and Photonfocus camera driver; outside
// library, not available). No board or camera driver is installed here: Epix and Photonfocus fail
// to load their driver, as on a machine without it, so no board, frame buffer or camera exists.
// Device members keep the callers' signatures and throw the same error; the auto-exposure search
// state of CameraSettings is plain data.
using System;
using System.Drawing;
using System.Threading;

namespace VALMEVIO.Driver
{
    internal static class NoDriver
    {
        internal static DllNotFoundException Epix() => new DllNotFoundException("The EPIX frame-grabber driver is not installed on this machine.");
        internal static DllNotFoundException Photonfocus() => new DllNotFoundException("The Photonfocus camera driver is not installed on this machine.");
    }

    public class Epix
    {
        public Epix()
        {
            throw NoDriver.Epix();
        }

        public int HorizontalResolution => throw NoDriver.Epix();
        public int VerticalResolution => throw NoDriver.Epix();
        public FrameBuffer[] Frame => throw NoDriver.Epix();

        public double Framerate
        {
            get => throw NoDriver.Epix();
            set => throw NoDriver.Epix();
        }

        public void OpenDrivers(int[] ports) => throw NoDriver.Epix();
        public void CloseDrivers() => throw NoDriver.Epix();
        public int GetROIOffset() => throw NoDriver.Epix();
        public void SetGPOutOn() => throw NoDriver.Epix();
        public void SetGPOutOff() => throw NoDriver.Epix();
        public int GetGPIn() => throw NoDriver.Epix();
        public void FiddleCC1() => throw NoDriver.Epix();
        public void StartCapture() => throw NoDriver.Epix();
        public void StopCapture() => throw NoDriver.Epix();

        public void Dispose()
        {
        }
    }

    public class FrameBuffer
    {
        // Handed out by an open board only.
        internal FrameBuffer()
        {
        }

        public IntPtr Buffer => throw NoDriver.Epix();
        public int Ndx => throw NoDriver.Epix();
        public IntPtr[] FramePtrs => throw NoDriver.Epix();
        public WaitHandle ImageCaptured => throw NoDriver.Epix();
    }

    public class Photonfocus
    {
        public Photonfocus()
        {
            throw NoDriver.Photonfocus();
        }

        public CameraSettings[] Cameras => throw NoDriver.Photonfocus();

        public void OpenAllPorts() => throw NoDriver.Photonfocus();
        public void CloseAllPorts() => throw NoDriver.Photonfocus();

        public void Dispose()
        {
        }
    }

    public class CameraSettings
    {
        // Handed out by an open camera port only.
        internal CameraSettings()
        {
        }

        public int Port => throw NoDriver.Photonfocus();
        public string Name => throw NoDriver.Photonfocus();
        public float FrameTime => throw NoDriver.Photonfocus();
        public float Temperature => throw NoDriver.Photonfocus();
        public int ROIOffset => throw NoDriver.Photonfocus();
        public int ResolutionX => throw NoDriver.Photonfocus();
        public int ResolutionY => throw NoDriver.Photonfocus();
        public Rectangle DefaultROI => throw NoDriver.Photonfocus();
        public int MissedTriggerCnt => throw NoDriver.Photonfocus();

        public int SerialNumber
        {
            get => throw NoDriver.Photonfocus();
            set => throw NoDriver.Photonfocus();
        }

        public float ExposureTime
        {
            get => throw NoDriver.Photonfocus();
            set => throw NoDriver.Photonfocus();
        }

        public Rectangle Roi
        {
            get => throw NoDriver.Photonfocus();
            set => throw NoDriver.Photonfocus();
        }

        public int X
        {
            get => throw NoDriver.Photonfocus();
            set => throw NoDriver.Photonfocus();
        }

        public int Y
        {
            get => throw NoDriver.Photonfocus();
            set => throw NoDriver.Photonfocus();
        }

        public int Width
        {
            get => throw NoDriver.Photonfocus();
            set => throw NoDriver.Photonfocus();
        }

        public int Height
        {
            get => throw NoDriver.Photonfocus();
            set => throw NoDriver.Photonfocus();
        }

        public int TargetGrayscale { get; set; }
        public int SearchThreshold { get; set; }
        public int SearchDirection { get; set; }
        public int SearchPrecision { get; set; }
        public int SearchCounter { get; set; }
        public int ExposureChangedTimeOut { get; set; }

        public void ResetMissedTriggerCnt() => throw NoDriver.Photonfocus();
        public void SetTriggerMode() => throw NoDriver.Photonfocus();
    }
}
