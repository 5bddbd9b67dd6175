using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PellaRen.Common;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using Xunit;

namespace PellaRen.Tests
{
    public class CameraFramesTests
    {
        private static readonly int[] Serials = { 3101, 3102 };

        // Pixel (x, y) of image i of camera c: every value differs, across images and cameras.
        private static byte[] Pixels(int camera, int image) =>
            Enumerable.Range(0, 8 * 4).Select(p => (byte)(64 * camera + 32 * image + p)).ToArray();

        // Job 14 on the eGrabber stand-in's cameras: a folder of two cameras with two images each.
        [Fact]
        public void Job14_LiveCaptureReceivesEachCamerasImagesAndSerialNumber()
        {
            var folder = Path.Combine(Path.GetTempPath(), "EGrabberFrames_" + Guid.NewGuid().ToString("N"));
            for (int camera = 0; camera < 2; camera++)
            {
                Directory.CreateDirectory(Path.Combine(folder, Serials[camera].ToString()));
                for (int image = 0; image < 2; image++)
                    using (var bitmap = new Bitmap(8, 4, PixelFormat.Format24bppRgb))
                    {
                        var pixels = Pixels(camera, image);
                        for (int p = 0; p < pixels.Length; p++)
                            bitmap.SetPixel(p % 8, p / 8, Color.FromArgb(pixels[p], pixels[p], pixels[p]));
                        bitmap.Save(Path.Combine(folder, Serials[camera].ToString(), $"{image}.{(camera == 0 ? "png" : "bmp")}"), camera == 0 ? ImageFormat.Png : ImageFormat.Bmp);
                    }
            }

            // Coaxlink's type initializer opens EGenTL once in an AppDomain, so the capture runs in
            // its own, and the other tests keep the offline classes.
            var domain = AppDomain.CreateDomain("EGrabberFrames", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
            });
            Capture.Result result;
            try
            {
                var capture = (Capture)domain.CreateInstanceAndUnwrap(typeof(Capture).Assembly.FullName, typeof(Capture).FullName);
                result = capture.Run(folder);
            }
            finally
            {
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }

            Assert.NotEqual(AppDomain.CurrentDomain.Id, result.DomainId);
            Assert.Equal(Serials, result.Serials);
            Assert.Equal((8, 4), (result.Width, result.Height));
            Assert.NotEmpty(result.Frames);
            foreach (var set in result.Frames)
                for (int camera = 0; camera < 2; camera++)
                    Assert.Contains(set[camera], new[] { Pixels(camera, 0), Pixels(camera, 1) });
        }

        public sealed class Capture : MarshalByRefObject
        {
            [Serializable]
            public sealed class Result
            {
                public int DomainId;
                public int[] Serials;
                public int Width, Height;
                public List<byte[][]> Frames = new List<byte[][]>();
            }

            public Result Run(string folder)
            {
                var result = new Result { DomainId = AppDomain.CurrentDomain.Id };
                Environment.SetEnvironmentVariable("EGRABBER_FRAMES", folder);
                try
                {
                    var app = new App();
                    Directory.CreateDirectory(App.APP_FULL_PATH);
                    // Detect camera modules clears the port list first, so every port is tried.
                    var portsFolder = @"C:\Users\Public\Documents\CalvoMex\PellaRen".Replace('\\', Path.DirectorySeparatorChar);
                    Directory.CreateDirectory(portsFolder);
                    File.Delete(Path.Combine(portsFolder, "camera_ports.config"));

                    // As AppManager.InitializeApplication does.
                    AppManager.AssignAndInitializeHardwareInterface(HardwareInterface.CreateAndReturnHWInterface(app.LastCamWidth, app.LastCamHeight), false);
                    var hardware = App.HardwareInterface;
                    result.Serials = new CameraSetupViewModel().DetectedCameras.Select(camera => camera.SerialNumber).ToArray();
                    (result.Width, result.Height) = (hardware.HorizontalResolution, hardware.VerticalResolution);

                    var received = new ManualResetEvent(false);
                    hardware.FrameAvailable += (sender, e) =>
                    {
                        if (result.Frames.Count == 4)
                        {
                            received.Set();
                            return;
                        }
                        result.Frames.Add(hardware.Cameras.Select(camera =>
                        {
                            var bytes = new byte[camera.Roi.Width * camera.Roi.Height];
                            Marshal.Copy(hardware.GetCameraBufferPtr(camera), bytes, 0, bytes.Length);
                            return bytes;
                        }).ToArray());
                    };
                    hardware.StartCapture();
                    received.WaitOne(10000);
                    hardware.Dispose();
                    return result;
                }
                finally
                {
                    Environment.SetEnvironmentVariable("EGRABBER_FRAMES", null);
                }
            }
        }
    }
}
