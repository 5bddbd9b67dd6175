/*
 * Settings for the hardware interface: a frame rate, a format file path and a list of camera
 * settings, with constructors that take the driver's CameraSettings.
 */
using System.Collections.Generic;

using VALMEVIO.Driver;

namespace PellaRen.Common
{
    public sealed class HardwareInterfaceSettings
    {
        public float Framerate { get; set; }

        public string FormatFilePath { get; set; }

        /// <summary>
        /// Holds the wrapper type, while the constructor receives a list of the driver's
        /// CameraSettings.
        /// </summary>
        public List<HardwareInterfaceCameraSettings> Cameras { get; set; }

        public HardwareInterfaceSettings(float framerate, string formatFilePath, List<CameraSettings> settings)
        {
        }
    }

    public sealed class HardwareInterfaceCameraSettings
    {
        public HardwareInterfaceCameraSettings(CameraSettings settings)
        {
        }
    }
}
