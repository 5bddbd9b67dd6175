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

        private const int Width = 64, Height = 48;

        // Image i of camera c: a 3 x 3 target of dots 7 px wide and 12 px apart, shifted by camera and
        // image on a ground that differs too, so every image differs.
        private static byte[] Pixels(int camera, int image) =>
            Enumerable.Range(0, Width * Height).Select(p => Enumerable.Range(0, 9).Any(dot =>
                Math.Pow(p % Width - 20 - 4 * camera - 2 * image - 12 * (dot % 3), 2) + Math.Pow(p / Width - 12 - image - 12 * (dot / 3), 2) <= 10)
                ? (byte)200 : (byte)(10 + 2 * camera + image)).ToArray();

        // Job 14 on the eGrabber stand-in's cameras: a folder of two cameras with two images each, and
        // the target in them found by the program's clusters at its blob (cluster) scale.
        [Fact]
        public void Job14_LiveCaptureReceivesEachCamerasImagesAndSerialNumberAndFindsTheTarget()
        {
            var folder = Path.Combine(Path.GetTempPath(), "EGrabberFrames_" + Guid.NewGuid().ToString("N"));
            for (int camera = 0; camera < 2; camera++)
            {
                Directory.CreateDirectory(Path.Combine(folder, Serials[camera].ToString()));
                for (int image = 0; image < 2; image++)
                    using (var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb))
                    {
                        var pixels = Pixels(camera, image);
                        for (int p = 0; p < pixels.Length; p++)
                            bitmap.SetPixel(p % Width, p / Width, Color.FromArgb(pixels[p], pixels[p], pixels[p]));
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
            Assert.Equal((Width, Height), (result.Width, result.Height));
            Assert.NotEmpty(result.Frames);
            foreach (var set in result.Frames)
                for (int camera = 0; camera < 2; camera++)
                    Assert.Contains(set[camera], new[] { Pixels(camera, 0), Pixels(camera, 1) });
            // 12 px between dots 6 units apart: 2 px a unit, inside the app's blob scale limits.
            Assert.Equal(new double?[] { 2, 2 }, result.BlobScales);
            Assert.All(result.BlobScales, scale => Assert.InRange(scale.Value, result.BlobLimits.Min, result.BlobLimits.Max));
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
                public double?[] BlobScales;
                public (double Min, double Max) BlobLimits;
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

                    var tracker = new Tracker("Job14 target", 9) { NominalWidth = 3, NominalHeight = 3, NominalStep = 6, DotDiameter = 3 };
                    var ensemble = new Ensemble(tracker, new CameraPair("Job14 pair", hardware.Cameras[0], hardware.Cameras[1], new SMR.CV.Calibration(), DateTime.Now), hardware.Cameras[0], hardware.Cameras[1]);
                    var clusters = new[] { (ensemble.ClusterA, ensemble.CameraA), (ensemble.ClusterB, ensemble.CameraB) };
                    result.BlobLimits = (app.MinBlobScale, app.MaxBlobScale);
                    var received = new ManualResetEvent(false);
                    hardware.FrameAvailable += (sender, e) =>
                    {
                        if (result.Frames.Count == 4)
                        {
                            received.Set();
                            return;
                        }
                        if (result.Frames.Count == 0)
                        {
                            // As Acquisition.DelegateTasks searches each frame.
                            foreach (var (cluster, camera) in clusters)
                            {
                                (cluster.ProcessorSettings.ScaleBlobMin, cluster.ProcessorSettings.ScaleBlobMax) = (app.MinBlobScale, app.MaxBlobScale);
                                (cluster.ProcessorSettings.ScaleDotMin, cluster.ProcessorSettings.ScaleDotMax) = (app.MinDotScale, app.MaxDotScale);
                                cluster.FindImagePoints(hardware.GetCameraBufferPtr(camera), camera.ROIOffset);
                            }
                            result.BlobScales = clusters.Select(c => c.Item1.ActualBlobScale).ToArray();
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
