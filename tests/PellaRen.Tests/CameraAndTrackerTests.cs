/*
 * Tests camera pairs, calibration and verification, trackers and the sphere fit against App's
 * static collections and the files those models write under App's data paths. Most tests build a
 * new App, drive view models or models directly, then read back the XML or CSV written through
 * FileManager. Each test removes what it added, from disk and from App's lists, so later tests
 * start from the same state. FakeCamera gives each pair a fixed 2592x2048 sensor and zeroed status
 * values, so pairs can be built and saved without devices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;
using PellaRen.Common;
using PellaRen.Common.Extensions;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using SMR.CV;
using Xunit;
using Point3D = SMR.CV.Point3D;
using Models = PellaRen.Common.Models;

namespace PellaRen.Tests
{
    public class CameraAndTrackerTests
    {
        // A camera as the hardware interface would report it.
        internal sealed class FakeCamera : ICameraSettings
        {
            /// <summary>
            /// The serial number also serves as the port, so each fake camera is told apart by one
            /// number.
            /// </summary>
            public FakeCamera(int serialNumber) => SerialNumber = serialNumber;
            public int SerialNumber { get; set; }
            public int Port => SerialNumber;
            /// <summary>
            /// The region starts as the full sensor, and MaxImageSize returns Roi, so changing one
            /// changes the other.
            /// </summary>
            public Rectangle Roi { get; set; } = new Rectangle(0, 0, 2592, 2048);
            public Rectangle MaxImageSize => Roi;
            /// <summary>
            /// These fixed sizes are the ones the first test expects the saved pair to record as
            /// XResolution and YResolution.
            /// </summary>
            public int ResolutionX => 2592;
            public int ResolutionY => 2048;
            public string Name => "Camera " + SerialNumber;
            /// <summary>
            /// Counters and readings are zero, so the fake camera never reports missed triggers,
            /// frame time or temperature.
            /// </summary>
            public int MissedTriggerCount => 0;
            public float FrameTime => 0;
            public float Temperature => 0;
            public int ROIOffset => 0;
            public float ExposureTime { get; set; }
            public int TargetGrayscale { get; set; }
            public int SearchThreshold { get; set; }
            public int SearchDirection { get; set; }
            public int SearchPrecision { get; set; }
            public int SearchCounter { get; set; }
            public int FramesUntilNextExposureChange { get; set; }
            public CircularArray<double> RecentLowPassGrayScales { get; set; }
            public CircularArray<double> RecentMaxGrayScales { get; set; }
            public CircularArray<double> RecentMinGrayScales { get; set; }
            /// <summary>
            /// Both hardware actions do nothing here.
            /// </summary>
            public void ResetMissedTriggerCount() { }
            public void SetManualTriggerMode() { }
        }

        // Camera pairs: detect modules (offline: none), create, set active, delete; create and delete name MainViewModel, so their model calls run.
        [Fact]
        public void CameraPairsDetectCreateSetActiveDelete()
        {
            new App();
            // The test starts with no active session.
            App.ActiveSession = null;
            // Backslashes are turned into the platform separator so the same folder path can be
            // created off Windows.
            Directory.CreateDirectory(@"C:\Users\Public\Documents\CalvoMex\PellaRen".Replace('\\', Path.DirectorySeparatorChar));
            AppManager.AssignAndInitializeHardwareInterface(HardwareInterface.CreateAndReturnHWInterface(0, 0), false);
            var before = App.HardwareInterface;
            var setup = new CameraSetupViewModel();
            setup.DetectCameraModulesCommand.Execute(null);
            // SpinUntil polls for up to 10 seconds and returns false on timeout, so a stuck
            // detection fails the assert instead of hanging the run.
            Assert.True(SpinWait.SpinUntil(() => !setup.DetectInProgress, 10000));
            // Detection replaces App.HardwareInterface with a new instance.
            Assert.NotSame(before, App.HardwareInterface);
            Assert.Empty(setup.DetectedCameras);

            // The name is checked against the existing pair names so the new pair does not clash
            // with one left on disk.
            var name = NameUtilities.GetUniqueName("New Camera Pair", setup.CameraPairs.Select(cp => cp.Name).ToList(), true);
            var pair = new CameraPair(name, new FakeCamera(11), new FakeCamera(12));
            setup.CameraPairs.Add(new CameraPairViewModel(pair));
            App.AddCameraPair(pair);
            // AddCameraPair has written settings.xml into the pair's data folder, and it is read
            // back here.
            var saved = new FileManager().LoadFromXml<CameraPair>(Path.Combine(pair.DataPath, "settings.xml"));
            // A single tuple comparison checks the id, the name, both serials (11, 12) and the
            // 2592x2048 resolution taken from the fake cameras.
            Assert.Equal((pair.Id, name, 11, 12, 2592, 2048), (saved.Id, saved.Name, saved.CameraASerialNumber, saved.CameraBSerialNumber, saved.XResolution, saved.YResolution));

            var pairVM = setup.CameraPairs.Single(vm => vm.Pair == pair);
            // SetActive makes the pair App's calibration pair, and the view model reports it as
            // current.
            pairVM.SetActive.Execute(null);
            Assert.Same(pair, App.SelectedCalibCamPair);
            Assert.True(pairVM.IsCurrentCalibrationCamera);

            // Removal is done by hand, first the folder and then App's list, and a fresh setup
            // view model built from App no longer shows the pair.
            Directory.Delete(pair.DataPath, true);
            App.CameraPairs.Remove(pair);
            Assert.Null(App.GetCameraPair(pair.Id.ToString()));
            Assert.DoesNotContain(new CameraSetupViewModel().CameraPairs, vm => vm.Pair == pair);
        }

        // Calibration: import a tool file, create a calibration from its tracker (saved, imported, cleared), verify against its nominals
        // and export the readings.
        [Fact]
        public void ImportToolCreateCalibrationAndVerify()
        {
            new App();
            var files = new FileManager();
            // A Guid in "N" form keeps each run's tool file name unique.
            string path = Path.Combine(App.VERIFICATION_TOOLS_PATH, "Job7 " + Guid.NewGuid().ToString("N") + ".xml");
            var made = new VerificationTool { CalibrationTracker = new Tracker("Job7 cal", 203) { NominalWidth = 51, NominalHeight = 4, NominalStep = 16.67, DotDiameter = 10 } };
            made.ListOfNominalPositions.AddRange(new[] { new Models.Point3D(100, 0, 0), new Models.Point3D(0, 100, 0), new Models.Point3D(0, 0, 100) });
            files.SaveToXml(made, path);
            // The regex turns a nil Name element, with or without a space before "/>", into a
            // named one, so the loaded tool is called "Job7 tool".
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "<Name i:nil=\"true\" ?/>", "<Name>Job7 tool</Name>"));
            var tool = files.LoadFromXml<VerificationTool>(path);
            // The file is deleted right after loading, so from here the tool exists only in
            // App.VerifTools.
            File.Delete(path);
            App.AddVerifTool(tool);
            Assert.Equal(("Job7 tool", 4, 203), (tool.Name, tool.ListOfNominalPositions.Count, tool.CalibrationTracker.Targets));

            var pair = new CameraPair("Job7 pair " + Guid.NewGuid().ToString("N"), new FakeCamera(21), new FakeCamera(22));
            var other = new CameraPair("Job7 other " + Guid.NewGuid().ToString("N"), new FakeCamera(23), new FakeCamera(24));
            // One target list is added so the saved cal.xml carries data that the import must
            // bring across.
            pair.Calibration.SetCalibrationTracker(tool.CalibrationTracker);
            pair.Calibration.TargetsA.Add(new List<Point2D> { new Point2D(1, 2) });
            pair.SaveCalibration();
            Assert.True(other.ImportCalibrationFromFile(Path.Combine(pair.DataPath, "cal.xml")));
            Assert.True(other.IsCalibrated);
            // The imported calibration takes its name from the tracker, its nominal distance from
            // NominalStep 16.67 and its dot diameter of 10.
            Assert.Equal(("Job7 cal", 16.67, 10.0, 1), (other.Calibration.Name, other.Calibration.NominalDistance, other.Calibration.Settings.DotDiameter, other.Calibration.TargetsA.Count));
            Directory.CreateDirectory(pair.CalibrationImagesPath);
            File.WriteAllText(Path.Combine(pair.CalibrationImagesPath, "a.png"), "");
            // After Reset and a second save, re-importing leaves other with no targets, so an
            // import replaces the earlier calibration instead of merging with it.
            pair.Calibration.Reset();
            pair.SaveCalibration();
            pair.DeleteCalibImages();
            Assert.Empty(Directory.EnumerateFiles(pair.CalibrationImagesPath));
            Assert.True(other.ImportCalibrationFromFile(Path.Combine(pair.DataPath, "cal.xml")));
            Assert.Empty(other.Calibration.TargetsA);

            var verification = new Verification(tool);
            // There is one group id per reading, and group i reports measured[i].
            var ids = Enumerable.Range(0, 4).Select(_ => Guid.NewGuid()).ToArray();
            // Only the first reading is off its nominal spot, by 0.5 in X.
            var measured = new[] { new Models.Point3D(0.5, 0, 0), new Models.Point3D(100, 0, 0), new Models.Point3D(0, 100, 0), new Models.Point3D(0, 0, 100) };
            // Two cycles, keyed 1 and 2, carry the same four readings.
            var cycles = Enumerable.Range(1, 2).ToDictionary(c => c, c => new TakeMeasurementResult
            {
                TrackerTrackerPositions = Enumerable.Range(0, 4).ToDictionary(i => ids[i], i => new List<Models.Point3D> { measured[i] })
            });
            // As VerifyCalibrationViewModel commits each sample: every reading under its group's name, then the results.
            foreach (var positions in cycles.Values.SelectMany(cycle => cycle.TrackerTrackerPositions))
                foreach (var position in positions.Value)
                    verification.AddTargetMeasurement("Group " + Array.IndexOf(ids, positions.Key), position);
            // Eight readings are added in total, four groups over two cycles, each under "Group
            // n", where n is the index of its id.
            verification.ComputeResults(cycles);
            Assert.Single(cycles[1].TrackerTrackerPositions[ids[0]]);
            other.SetNewVerification(verification);
            var rows = File.ReadAllLines(Directory.GetFiles(other.DataPath, "verif_*.csv").Single());
            for (int i = 0; i < 4; i++)
                Assert.Equal(new[] { measured[i].X, measured[i].Y, measured[i].Z }.Select((v, axis) => $"Location 001,Group {i},{"ABC"[axis]},{v},{v}"), rows.Where(r => r.Contains($",Group {i},")));
            var reloaded = files.LoadFromXml<CameraPair>(Path.Combine(other.DataPath, "settings.xml")).Verification;
            Assert.Equal("Job7 tool", reloaded.Name);
            Assert.Equal(0.5, reloaded.Results.Value.AveragePosition.X);
            // sqrt(10000.25) is sqrt(0.5² + 100²), the distance from (0.5,0,0) to (0,100,0) or
            // (0,0,100), so each of those deviations is about 0.00125 and the total over six is
            // about 0.08375.
            Assert.Equal((0.5 + 2 * (Math.Sqrt(10000.25) - 100)) / 6, reloaded.Results.Value.Accuracy, 9);
            Assert.True(other.IsVerified);
            Directory.Delete(pair.DataPath, true);
            Directory.Delete(other.DataPath, true);
            App.VerifTools.Remove(tool);
        }

        // Trackers: create, measure sphere (fit, saved, shown), snap and calibrate (sticker fit about the grid's middle), delete.
        [Fact]
        public void TrackerCreateMeasureSphereCalibrateDelete()
        {
            new App();
            App.ActiveSession = null;
            // The ??= operator keeps an existing hardware interface and creates one only when none
            // is set.
            App.HardwareInterface ??= HardwareInterface.CreateAndReturnHWInterface(0, 0);
            var tracker = new Tracker(NameUtilities.GetUniqueName("Tracker", App.Trackers.Select(t => t.Name).ToList(), true));
            // The tracker is saved before it is added, and the setup view model lists it from
            // App.Trackers.
            Assert.True(tracker.Save());
            App.AddTracker(tracker);
            Assert.Contains(new TrackerSetupViewModel().EngineTrackers, vm => vm.Tracker == tracker);

            var pair = new CameraPair("Job8 pair", new FakeCamera(31), new FakeCamera(32), new Calibration(), DateTime.Now);
            App.AddCameraPair(pair);
            var points = new PointCollection();
            // Six points lie ±50 on X and Y and ±51 on Z around (10, 20, 30).
            foreach (var (x, y, z) in new[] { (50, 0, 0), (-50, 0, 0), (0, 50, 0), (0, -50, 0), (0, 0, 51), (0, 0, -51) })
            {
                points.Add(new Point3D(10 + x, 20 + y, 30 + z));
            }
            var origin = TrackerCalibrator.CalculateSphereFit(points, out double error, out Point3D range);
            var sphere = new Sphere(origin, error, range) { Date = DateTime.Now, CameraPairId = pair.Id };
            Assert.True(sphere.IsMeasured);
            // The fit recovers the centre (10, 20, 30) to six decimals.
            Assert.Equal((10.0, 20.0, 30.0, 200.0), (Math.Round(origin.X, 6), Math.Round(origin.Y, 6), Math.Round(origin.Z, 6), Math.Round(range.Z, 6)));
            App.Current.SetSphere(sphere);
            // SetSphere persists the sphere into App's settings file, and it is read back here.
            Assert.Equal(30.0, Math.Round(new FileManager().LoadFromXml<App>(App.SETTINGS_FILE_FULL_PATH).Sphere.Origin.Z, 6));
            Assert.Equal(origin, new TrackerSetupViewModel().MeasuredSphere.Origin);

            // Four corners of a 10-unit square, whose middle is (5, 5, 0).
            var expected = new PointCollection(new[] { new Point3D(0, 0, 0), new Point3D(0, 10, 0), new Point3D(10, 0, 0), new Point3D(10, 10, 0) });
            // System.Numerics multiplies row vectors, so the rotation of a quarter turn about Z
            // applies first; (10,0,0) goes to (0,10,0) and then to (100,210,300).
            var pose = Matrix4x4.CreateRotationZ((float)Math.PI / 2) * Matrix4x4.CreateTranslation(100, 200, 300);
            var depths = pose.TransformPoints(expected);
            // The fitted transform maps the moved points back onto the grid, which the assertion
            // below checks.
            var fit = new Matrix4x4().FindTransformation(expected, depths, out double fitError);
            tracker.Definition.Clear();
            // Each point is shifted by -5 in X and Y so the definition is centred on the grid's
            // middle; (0,0) becomes (-5,-5) and (10,10) becomes (5,5).
            tracker.Definition.AddRange(fit.TransformPoints(depths).Select(p => new Point3D(p.X - 5, p.Y - 5, p.Z)));
            Assert.True(tracker.Save());
            var calibrated = new FileManager().LoadFromXml<Tracker>(Path.Combine(App.TRACKERS_PATH, tracker.Name + ".xml"));
            Assert.True(fitError < 1e-3);
            // Values are rounded to three places because the transforms work in float.
            Assert.Equal(new[] { (-5.0, -5.0), (-5.0, 5.0), (5.0, -5.0), (5.0, 5.0) }, calibrated.Definition.Select(p => (Math.Round(p.X, 3), Math.Round(p.Y, 3))));

            // Delete removes the tracker's XML file, and the test then takes it out of App's list.
            Assert.True(tracker.Delete());
            App.Trackers.Remove(tracker);
            Assert.False(File.Exists(Path.Combine(App.TRACKERS_PATH, tracker.Name + ".xml")));
            Assert.DoesNotContain(new TrackerSetupViewModel().Trackers, vm => vm.Tracker == tracker);
            App.CameraPairs.Remove(pair);
            // Clearing the sphere leaves the settings as they were before the test.
            App.Current.SetSphere(null);
        }

        // Rule: a rename whose new file cannot be written keeps the tracker on disk under its old name.
        [Fact]
        public void TrackerRenameThatCannotSaveKeepsTheOldFile()
        {
            var tracker = new Tracker("Rename keep " + Guid.NewGuid().ToString("N"), 4);
            string oldName = tracker.Name, oldPath = Path.Combine(App.TRACKERS_PATH, oldName + ".xml");
            string blocked = Path.Combine(App.TRACKERS_PATH, oldName + " new.xml");
            // A folder with the new file's name makes writing the renamed file fail.
            Directory.CreateDirectory(blocked);
            try
            {
                Assert.True(tracker.Save());
                // The failed rename returns false, leaves the old file in place and keeps the old
                // name.
                Assert.False(tracker.Rename(oldName + " new"));
                Assert.True(File.Exists(oldPath));
                Assert.Equal(oldName, tracker.Name);
            }
            finally
            {
                Directory.Delete(blocked);
                File.Delete(oldPath);
            }
        }

        // Rule: Euler angles are radians; a 1 rad turn about Y gives a Y angle of -1 rad, not its sine.
        [Fact]
        public void EulerAnglesGiveTheYAngleInRadians()
        {
            // A rotation of 1 radian about Y, read back with the intrinsic convention and rounded
            // to four places because of float precision.
            var angles = Matrix4x4.CreateRotationY(1f).GetEulerAngles(AngleConvention.Intrinsic);
            Assert.Equal((0.0, -1.0, 0.0), (Math.Round(angles.X, 4), Math.Round(angles.Y, 4), Math.Round(angles.Z, 4)));
        }
    }
}
