/*
 * Wraps one camera's settings for binding: name, serial, resolution, exposure and temperature all
 * read through to the settings object. The serial and exposure setters write back and raise a
 * change notification only when the new value differs.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;

namespace PellaRen.Common.ViewModels
{
    public class CameraViewModel : BindableBase
    {
        private string _cameraPairName;

        public ICameraSettings CameraSettings { get; set; }

        public string Name
        {
            get => CameraSettings.Name;
        }

        public int SerialNumber
        {
            get => CameraSettings.SerialNumber;
            set
            {
                if (CameraSettings.SerialNumber != value)
                {
                    CameraSettings.SerialNumber = value;
                    OnPropertyChanged(nameof(SerialNumber));
                }
            }
        }

        public string CameraPairName
        {
            get => "TODO";
            set => SetValue(ref _cameraPairName, value);
        }

        public int XResolution
        {
            get => CameraSettings.ResolutionX;
        }

        public int YResolution
        {
            get => CameraSettings.ResolutionY;
        }

        public float Exposure
        {
            get => CameraSettings.ExposureTime;
            set
            {
                // The floats are compared exactly, so any difference, however small, is written
                // back and notified.
                if (CameraSettings.ExposureTime != value)
                {
                    CameraSettings.ExposureTime = value;
                    OnPropertyChanged(nameof(Exposure));
                }
            }
        }

        public float Temperature
        {
            // Temperature raises no notification here, so a bound view shows the value from its
            // last read.
            get => CameraSettings.Temperature;
        }

        public CameraViewModel(ICameraSettings camera)
        {
            CameraSettings = camera;
        }
    }
}
