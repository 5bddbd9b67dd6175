using System;
using System.Windows;
using PellaRen.Common.Models.Utilites;

namespace PellaRen.Common
{
    /// <summary>
    /// The idea of these Offline classes is to provide a way to run "offline" in the sense of no balor camera nor DAQ cameras connected
    /// The difference between the normal client and the offline one will be this type of data to initialize. The barebones of the client software will be the same
    /// </summary>
    internal static class Offline
    {
        /// <summary>
        /// Stub grabber: zero resolution and no frames, so code indexing Frame must handle an empty
        /// array.
        /// </summary>
        public sealed class FrameGrabber : IFrameGrabber
        {
            public static FrameGrabber Instance { get; } = new FrameGrabber();
            public int HorizontalResolution => 0;

            public int VerticalResolution => 0;

            public IFrameBuffer[] Frame => Array.Empty<IFrameBuffer>();

            public double Framerate { get; set; } = 0;

            public bool IsTriggerPressed { get; set; } = false;

            /// <summary>
            /// Never raised in offline mode.
            /// </summary>
            public event EventHandler TriggerPressed;

            public void BeginListenHardwareTrigger()
            {
            }

            public void CloseDrivers()
            {
            }

            public void Dispose()
            {
            }

            public void EndListenHardwareTrigger()
            {
            }

            public int GetROIOffset() => 0;

            public void Initialize()
            {
            }

            public void OpenDrivers(int[] p)
            {
            }

            public void SignalCaptureEnd()
            {
            }

            public void SignalCaptureStart()
            {
            }

            public void StartCapture()
            {
            }

            public void StopCapture()
            {
            }

            public void TriggerImageCapture()
            {
            }
        }

/// <summary>
/// Stub camera interface with no cameras.
/// </summary>
public sealed class CameraInterface : ICameraInterface
        {
            public static CameraInterface Instance { get; } = new CameraInterface();
            public ICameraSettings[] Cameras => Array.Empty<ICameraSettings>();

            public void CloseAllPorts()
            {
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Empties the camera ports config so that every port shows as unavailable offline.
            /// </summary>
            public void OpenAllPorts()
            {
                // Clear all info in the camera ports config. This is so that in the Hardware "recover" menu, all ports appear as unavailable. If a client needs to be online their config will let them open the correct cameras.
                System.IO.File.WriteAllText("C:\\Users\\Public\\Documents\\CalvoMex\\PellaRen\\camera_ports.config", string.Empty);
            }
        }
    }
}
