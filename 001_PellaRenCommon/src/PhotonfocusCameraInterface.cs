/*
 * Adapts the Photonfocus driver to ICameraInterface, exposing each driver camera's settings
 * through a PhotonfocusCameraSettings wrapper.
 */
using System;

namespace PellaRen.Common
{
    internal class PhotonfocusCameraInterface : ICameraInterface
    {
        private readonly VALMEVIO.Driver.Photonfocus _photonfocus;

        public PhotonfocusCameraInterface() : this(new VALMEVIO.Driver.Photonfocus())
        {
        }

        public PhotonfocusCameraInterface(VALMEVIO.Driver.Photonfocus photonFocus)
        {
            _photonfocus = photonFocus ?? throw new ArgumentNullException(nameof(photonFocus));
        }

        public ICameraSettings[] Cameras { get; private set; }

        public void CloseAllPorts() => _photonfocus.CloseAllPorts();

        public void OpenAllPorts()
        {
            _photonfocus.OpenAllPorts();
            // Cameras stays null until this call and is rebuilt on each call after the ports open,
            // with one wrapper per driver camera.
            Cameras = new ICameraSettings[_photonfocus.Cameras.Length];
            for (int i = 0; i < Cameras.Length; i++)
                Cameras[i] = new PhotonfocusCameraSettings(_photonfocus.Cameras[i]);
        }

        public void Dispose()
        {
            _photonfocus.Dispose();
        }
    }
}
