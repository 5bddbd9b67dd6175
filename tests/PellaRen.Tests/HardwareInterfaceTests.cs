using System.IO;
using PellaRen.Common;
using Xunit;

namespace PellaRen.Tests
{
    public class HardwareInterfaceTests
    {
        // No Coaxlink driver here: Coaxlink's type initializer fails and CreateAndReturnHWInterface
        // falls back to the offline grabber and camera interface, which have no cameras or frames.
        [Fact]
        public void WithoutTheDriverTheOfflineInterfaceInitialisesCapturesAndDisposes()
        {
            // The installation provides this folder; the offline interface writes its (empty)
            // camera port list there.
            Directory.CreateDirectory(@"C:\Users\Public\Documents\CalvoMex\PellaRen".Replace('\\', Path.DirectorySeparatorChar));
            var hardware = HardwareInterface.CreateAndReturnHWInterface(2592, 2048);

            hardware.Initialize(saveResolution: false);
            Assert.Empty(hardware.Cameras);
            Assert.Empty(hardware.Frame);
            Assert.Equal(0, hardware.HorizontalResolution);

            hardware.StartCapture();
            Assert.False(hardware.IsCapturing);
            hardware.StopCapture();
            hardware.Dispose();
        }
    }
}
