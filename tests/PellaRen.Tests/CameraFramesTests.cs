/*
 * Builds small grayscale images for two cameras in a temporary folder, then runs the application's
 * hardware start-up and capture inside a separate AppDomain through the MarshalByRefObject
 * Capture. Capture.Run points EGRABBER_FRAMES at the folder, detects the cameras, builds two
 * trackers' clusters and records frames from FrameAvailable into a serializable Result, which is
 * copied back to the test's domain. The folder must be written before Run, and the domain is
 * unloaded and the folder deleted before any assertion runs. The test then checks the serials, the
 * resolution, that every frame equals a generated image, the dots each cluster found and the blob
 * scales.
 */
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
        /// <summary>
        /// Each serial names one camera's image folder, and the test expects the detected serial
        /// numbers back in this order.
        /// </summary>
        private static readonly int[] Serials = { 3101, 3102 };

        /// <summary>
        /// The bitmaps are this size, and the capture must report exactly this resolution.
        /// </summary>
        private const int Width = 112, Height = 48;

        // Image i of camera c: a 3 x 3 target of dots 7 px wide and 12 px apart, and right of it a
        // smaller 4 x 3 target of dots 5 px wide and 7 px apart, shifted by camera and image on a
        // ground that differs too, so every image differs.
        private static byte[] Pixels(int camera, int image)
        {
            // Dot centres of the first target are x 20, 32, 44 and y 12, 24, 36, and those of the
            // smaller one are x 78 to 99 and y 16 to 30. R2 is the squared radius, so whole-pixel
            // offsets reach 3 (9 ≤ 10) for a 7 px dot and 2 (4 ≤ 4) for a 5 px dot.
            var dots = Enumerable.Range(0, 9).Select(dot => (X: 20 + 12 * (dot % 3), Y: 12 + 12 * (dot / 3), R2: 10))
                .Concat(Enumerable.Range(0, 12).Select(dot => (X: 78 + 7 * (dot % 4), Y: 16 + 7 * (dot / 4), R2: 4))).ToList();
            // Pixel p sits at column p % Width and row p / Width, and dots move right by 4 *
            // camera + 2 * image and down by image. For camera 1, image 1 that is 6 px right and 1
            // px down, on a ground of 10 + 2 + 1 = 13, while dots are always 200.
            return Enumerable.Range(0, Width * Height).Select(p => dots.Any(dot =>
                Math.Pow(p % Width - dot.X - 4 * camera - 2 * image, 2) + Math.Pow(p / Width - dot.Y - image, 2) <= dot.R2)
                ? (byte)200 : (byte)(10 + 2 * camera + image)).ToArray();
        }

        // On the eGrabber stand-in's cameras: a folder of two cameras with two images each, and
        // the two targets in them, each found by its own tracker's clusters, the first at its blob
        // (cluster) scale.
        [Fact]
        public void LiveCaptureReceivesEachCamerasImagesAndSerialNumberAndFindsTheTarget()
        {
            // A fresh GUID gives every run its own folder under the temp path.
            var folder = Path.Combine(Path.GetTempPath(), "EGrabberFrames_" + Guid.NewGuid().ToString("N"));
            for (int camera = 0; camera < 2; camera++)
            {
                Directory.CreateDirectory(Path.Combine(folder, Serials[camera].ToString()));
                for (int image = 0; image < 2; image++)
                    using (var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb))
                    {
                        var pixels = Pixels(camera, image);
                        // Each byte becomes an equal red, green and blue value, so the saved file
                        // holds the same gray levels that Pixels returned.
                        for (int p = 0; p < pixels.Length; p++)
                            bitmap.SetPixel(p % Width, p / Width, Color.FromArgb(pixels[p], pixels[p], pixels[p]));
                        // Camera 0's images are saved as 0.png and 1.png and camera 1's as 0.bmp
                        // and 1.bmp, so both file types are read.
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
            // Result is assigned only inside the try, so the assertions below run only after Run
            // has returned normally.
            Capture.Result result;
            try
            {
                // Because Capture derives from MarshalByRefObject, this returns a proxy and Run
                // executes in the new domain. Result is [Serializable], so it comes back by value
                // and stays valid after the domain is unloaded.
                var capture = (Capture)domain.CreateInstanceAndUnwrap(typeof(Capture).Assembly.FullName, typeof(Capture).FullName);
                result = capture.Run(folder);
            }
            finally
            {
                // Unloading the domain and deleting the folder happen even when Run throws.
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }

            // A different domain id shows that the capture really ran in the other domain.
            Assert.NotEqual(AppDomain.CurrentDomain.Id, result.DomainId);
            Assert.Equal(Serials, result.Serials);
            Assert.Equal((Width, Height), (result.Width, result.Height));
            // The handler records at most four frame sets, and this only requires that at least
            // one arrived within the wait.
            Assert.NotEmpty(result.Frames);
            foreach (var set in result.Frames)
                for (int camera = 0; camera < 2; camera++)
                    Assert.Contains(set[camera], new[] { Pixels(camera, 0), Pixels(camera, 1) });
            // Each cluster keeps its own target's dots, though a 3 x 3 corner of the smaller target
            // lies on the first one's grid too.
            Assert.Equal(new[] { 9, 9, 12, 12 }, result.Found.Select(points => points.Length));
            // Centres of the first target lie between 20 and 50 even at the largest shift of 6 px,
            // which is well inside 17 to 55. The smaller target's centres lie between 78 and 105,
            // inside 75 to 108.
            Assert.All(result.Found.Take(2), points => Assert.All(points, x => Assert.InRange(x, 17, 55)));
            Assert.All(result.Found.Skip(2), points => Assert.All(points, x => Assert.InRange(x, 75, 108)));
            // 12 px between dots 6 units apart: 2 px a unit, inside the app's blob scale limits.
            Assert.Equal(new double?[] { 2, 2 }, result.BlobScales);
            Assert.All(result.BlobScales, scale => Assert.InRange(scale.Value, result.BlobLimits.Min, result.BlobLimits.Max));
        }

        public sealed class Capture : MarshalByRefObject
        {
            /// <summary>
            /// The fields are public so that the whole object serializes across the domain
            /// boundary.
            /// </summary>
            [Serializable]
            public sealed class Result
            {
                public int DomainId;
                public int[] Serials;
                public int Width, Height;
                /// <summary>
                /// Frames starts empty, so the handler's Count checks work from the very first
                /// frame.
                /// </summary>
                public List<byte[][]> Frames = new List<byte[][]>();
                public double?[] BlobScales;
                public List<double[]> Found;
                public (double Min, double Max) BlobLimits;
            }

            public Result Run(string folder)
            {
                // Records the id of the domain Run executes in, which the test compares with its
                // own.
                var result = new Result { DomainId = AppDomain.CurrentDomain.Id };
                // The variable is set before App and the hardware interface are created, and it is
                // cleared in the finally block even on failure.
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
                    // The serials come from the camera setup view model's detection.
                    result.Serials = new CameraSetupViewModel().DetectedCameras.Select(camera => camera.SerialNumber).ToArray();
                    (result.Width, result.Height) = (hardware.HorizontalResolution, hardware.VerticalResolution);

                    var tracker = new Tracker("Job14 target", 9) { NominalWidth = 3, NominalHeight = 3, NominalStep = 6, DotDiameter = 3 };
                    var pair = new CameraPair("Job14 pair", hardware.Cameras[0], hardware.Cameras[1], new SMR.CV.Calibration(), DateTime.Now);
                    var ensemble = new Ensemble(tracker, pair, hardware.Cameras[0], hardware.Cameras[1]);
                    var smaller = new Ensemble(new Tracker("Job14 smaller target", 12) { NominalWidth = 4, NominalHeight = 3, NominalStep = 3.5, DotDiameter = 2 }, pair, hardware.Cameras[0], hardware.Cameras[1]);
                    // The clusters are listed in the order that Found and BlobScales are read and
                    // asserted.
                    var clusters = new[] { (ensemble.ClusterA, ensemble.CameraA), (ensemble.ClusterB, ensemble.CameraB), (smaller.ClusterA, smaller.CameraA), (smaller.ClusterB, smaller.CameraB) };
                    result.BlobLimits = (app.MinBlobScale, app.MaxBlobScale);
                    // The handler sets this event once four frame sets are stored.
                    var received = new ManualResetEvent(false);
                    hardware.FrameAvailable += (sender, e) =>
                    {
                        // The fifth call stops recording and releases the wait, so Frames never
                        // holds more than four sets.
                        if (result.Frames.Count == 4)
                        {
                            received.Set();
                            return;
                        }
                        // The search runs only on the first frame, so Found and BlobScales
                        // describe that first frame.
                        if (result.Frames.Count == 0)
                        {
                            // As Acquisition.DelegateTasks searches each frame.
                            foreach (var (cluster, camera) in clusters)
                            {
                                (cluster.ProcessorSettings.ScaleBlobMin, cluster.ProcessorSettings.ScaleBlobMax) = (app.MinBlobScale, app.MaxBlobScale);
                                (cluster.ProcessorSettings.ScaleDotMin, cluster.ProcessorSettings.ScaleDotMax) = (app.MinDotScale, app.MaxDotScale);
                                // The app's blob and dot scale limits are copied into each
                                // cluster's settings before FindImagePoints searches that camera's
                                // buffer.
                                cluster.FindImagePoints(hardware.GetCameraBufferPtr(camera), camera.ROIOffset);
                            }
                            // Only the first target's two clusters give the blob scales the test
                            // checks.
                            result.BlobScales = clusters.Take(2).Select(c => c.Item1.ActualBlobScale).ToArray();
                            result.Found = clusters.Select(c => c.Item1.TargetLocations.Select(p => p.X).ToArray()).ToList();
                        }
                        result.Frames.Add(hardware.Cameras.Select(camera =>
                        {
                            // One byte per ROI pixel is copied out of each camera's buffer, so the
                            // stored frame can be compared with the generated bytes.
                            var bytes = new byte[camera.Roi.Width * camera.Roi.Height];
                            Marshal.Copy(hardware.GetCameraBufferPtr(camera), bytes, 0, bytes.Length);
                            return bytes;
                        }).ToArray());
                    };
                    hardware.StartCapture();
                    // The wait returns after the fifth frame or after 10 seconds, and its result
                    // is not checked.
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
