/*
 * Tests the measurement side: choosing tests on the Measure tab, importing saved cluster settings,
 * the result and graph pages, the environment setup calculator and its report, and the file
 * formats for results and CSV export. Most tests activate a fresh uniquely named session, fill its
 * measurement lists directly, then reload a view model. They compare its derived values with
 * numbers worked out from the inputs. Tests that write files put them in the temp folder or the
 * session folder and delete them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using PellaRen.Common;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.EnvironmentSetupView;
using DevExpress.XtraReports.UI;
using Xunit;

namespace PellaRen.Tests
{
    public class MeasureAndResultsTests
    {

        /// <summary>
        /// The GUID suffix gives each call its own session name and folder, so test runs do not
        /// share saved data.
        /// </summary>
        private static Session NewSession() => new Session("MeasTest_" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void MeasureTabSelectsTestsShowsTheirDataAndStepsBack()
        {
            new App();
            var session = BehindTheLicence.Activate(NewSession());
            foreach (var name in new[] { "A", "B", "C" })
                session.ActiveMeasurementNames.Add(new ProcMeasTemplate("Proc", name));
            // The name Proc_A pairs with the template for procedure Proc and test A, so A shows
            // data; RecordingTime 75 is one minute and fifteen seconds, shown as 01:15.
            var recorded = new Measurement("Proc_A") { RecordingTime = 75 };
            recorded.ResultsList.Add(new TrackerGroupResult("Wheel") { SampleCount = 10 });
            session.ActiveMeasurements.Add(recorded);

            var drive = new DriveViewViewModel();
            drive.ReloadData();
            Assert.Equal("A", drive.SelectedMeasurement.MeasurementName);
            Assert.True(drive.HasData);
            Assert.Equal("01:15", drive.MeasurementDuration);

            // Stepping back from the first test wraps round to the last, C, which has no recorded
            // measurement; a second step back reaches B.
            drive.NavToPreviousTestCommand.Execute(null);
            Assert.Equal("C", drive.SelectedMeasurement.MeasurementName);
            Assert.False(drive.HasData);
            drive.NavToPreviousTestCommand.Execute(null);
            Assert.Equal("B", drive.SelectedMeasurement.MeasurementName);

            // Increment names the next run of the same base after the highest one recorded.
            var names = drive.MeasRelatedToSession.Select(m => m.MeasurementName).Concat(new[] { "A [2]" }).ToList();
            // Among the names with base A the highest run is [2], so the next is A [3];
            // GetOldestFromList is expected to return that same A [2] for base A.
            Assert.Equal("A [3]", NameUtilities.GetUniqueIncrement("A [2]", names));
            Assert.Equal("A [2]", NameUtilities.GetOldestFromList("A", names));
        }

        // Import Images: a cluster file saved with an image, written as XmlDumpingObject.SaveToXml writes it (its
        // error path names MainViewModel), gives the importer the cluster's search region, threshold and found region.
        [Fact]
        public void ImportReadsTheRegionsAndThresholdOfASavedClusterFile()
        {
            new App();
            App.HardwareInterface ??= HardwareInterface.CreateAndReturnHWInterface(0, 0);
            var session = BehindTheLicence.Activate(NewSession());
            var camera = new CameraAndTrackerTests.FakeCamera(41);
            var tracker = new Tracker("Job18 import", 9);
            var ensemble = new Ensemble(tracker, new CameraPair("Job18 pair", camera, camera, new SMR.CV.Calibration(), DateTime.Now), camera, camera);
            session.ActiveAcquisition.EnsembleCollection.Add(ensemble);
            var saved = new Cluster(9) { SearchRegion = new Rectangle(10, 20, 300, 400), FoundRegion = new Rectangle(30, 40, 50, 60) };
            saved.ProcessorSettings.Threshold = 123;
            var dump = new XmlDumpingObject();
            dump.ClusterASer.Add(new ClusterSerializer(saved, ensemble.LinkedCameraId, tracker.Id));
            string file = Path.Combine(Path.GetTempPath(), "Job18 " + Guid.NewGuid().ToString("N") + ".xml");
            // The known-types list names the SMR.CV enum types held in the cluster settings, which
            // the DataContractSerializer must be told about to write them.
            using (var writer = XmlWriter.Create(file))
                new DataContractSerializer(typeof(XmlDumpingObject), new[] { typeof(SMR.CV.AngleConvention), typeof(SMR.CV.SphereApproxMethod), typeof(SMR.CV.ContourApproximation), typeof(SMR.CV.BitDepth), typeof(SMR.CV.ContourHierarchy), typeof(SMR.CV.ThresholdMode) }).WriteObject(writer, dump);
            try
            {
                // InitializeImporting is private, so it is reached by reflection, with no image
                // files, the location Engine and the cluster file path. The cluster entry was
                // written with the ensemble's LinkedCameraId and the tracker's id, and its regions
                // and threshold are expected on that ensemble's ClusterA.
                typeof(DriveViewViewModel).GetMethod("InitializeImporting", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new DriveViewViewModel(), new object[] { new List<FileInfo>(), "Engine", file });
                Assert.Equal((saved.SearchRegion, saved.FoundRegion, 123), (ensemble.ClusterA.SearchRegion, ensemble.ClusterA.FoundRegion, ensemble.ClusterA.ProcessorSettings.Threshold));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ResultColumnsShowEachResultAndGraphsListRecordedMeasurements()
        {
            new App();
            // The expected statuses fit a limit of 30 percent missed samples: Wheel misses 25
            // percent and passes, Hub misses 1 of 2, 50 percent, and fails.
            App.Current.MissedSamplesTolerance = 30;
            var session = BehindTheLicence.Activate(NewSession());
            var recorded = new Measurement("Proc_Run") { DataPresent = true, RecordingTime = 400, RecordedAt = DateTime.Now };
            // Wheel has 3 good and 1 missed sample, so 1 of 4 is 25 percent missed and 75 good;
            // its range (3, 4, 0) has length 5, shown as 5 mm.
            recorded.ResultsList.Add(new TrackerGroupResult("Wheel") { SampleCount = 3, MissedSampleCount = 1, PositionRange = new Point3D(3, 4, 0) });
            recorded.ResultsList.Add(new TrackerGroupResult("Hub") { SampleCount = 1, MissedSampleCount = 1 });
            session.ActiveMeasurements.Add(recorded);
            // Proc_Empty has no results, so the two rows come only from Proc_Run, which is also
            // the only entry in the graph list.
            session.ActiveMeasurements.Add(new Measurement("Proc_Empty"));

            var results = new ResultViewModel();
            results.ReloadData();

            var rows = results.ResultPageTab.ContentVM.MeasurementResultRows;
            Assert.Equal(2, rows.Count);
            var wheel = rows.Single(r => r.TrackerGroupName == "Wheel");
            Assert.Equal(25, wheel.SamplesPercMissed);
            Assert.Equal(75, wheel.SamplesPercGood);
            Assert.Equal("5 mm", wheel.PositionRange);
            Assert.Equal("PASS", wheel.RecTimeTolStatus);
            Assert.Equal("FAIL", rows.Single(r => r.TrackerGroupName == "Hub").RecTimeTolStatus);
            Assert.Equal("Proc_Run", results.GraphPageTab.ContentVM.ActiveMeasurements.Single().CombinedName);

            // Clearing the selected measurement's data (what the clear command confirms) empties its rows and graph entry.
            var sessionDir = Path.Combine(App.SESSIONS_PATH, session.Name);
            // Saving first creates the measurement folder that ClearAllData has to delete.
            Assert.True(recorded.Save(sessionDir));
            recorded.ClearAllData(sessionDir, recorded.CombinedName);
            results.ReloadData();
            // Clearing removes the folder named by CombinedName and resets DataPresent and
            // RecordingTime; after a reload the result rows and the graph list are empty.
            Assert.False(Directory.Exists(Path.Combine(sessionDir, recorded.CombinedName)));
            Assert.Equal((false, 0.0), (recorded.DataPresent, recorded.RecordingTime));
            Assert.Empty(results.ResultPageTab.ContentVM.MeasurementResultRows);
            Assert.Empty(results.GraphPageTab.ContentVM.ActiveMeasurements);
            Directory.Delete(sessionDir, true);
        }

        [Fact]
        public async Task EnvironmentSetupListsValidSetupsAndReportsTheSelectedOne()
        {
            var setup = new EnvironmentSetupViewModel { X = 2, Y = 1, Z = 1, Speed = 1 };
            // getCalculations fills EnvList for a 2 by 1 by 1 volume at speed 1, and it is awaited
            // before the list is read; with speed 1 the expected blur at 500 Hz is 2.
            await setup.getCalculations();

            Assert.True(setup.NotEmpty);
            // Exposure is one frame time, so the motion blur is speed over frame rate.
            Assert.All(setup.EnvList, env => Assert.True(env.Valid && env.X == 2 && Math.Abs(env.MotionBlur - 1000.0 / env.Framerate) < 1e-9));
            // The setup with the highest frame rate is selected, and the report labels are checked
            // against it and against the title Bay 3.
            var best = setup.EnvList.OrderByDescending(e => e.Framerate).First();
            setup.SelectedItem = best;
            setup.Title = "Bay 3";
            setup.SelectedReportTab = true;

            // All walks a control and its children recursively, so labels nested inside other
            // controls are found; ToDictionary needs each label name to occur once.
            IEnumerable<XRControl> All(XRControl c) => new[] { c }.Concat(c.Controls.SelectMany(All));
            var labels = setup.Report.Bands.SelectMany(All).OfType<XRLabel>().ToDictionary(l => l.Name, l => l.Text);
            Assert.Equal("Bay 3", labels["HeaderTitle"]);
            // The ###0 format prints the frame rate with no decimals, and 0.0 prints the standoff
            // with one.
            Assert.Equal("Optimal Framerate : " + best.Framerate.ToString("###0") + " Hz", labels["InputFramerate"]);
            Assert.Equal("Focus : " + best.Standoff.ToString("0.0") + " m", labels["InputFocus"]);
        }

        // Rule: the depth of field grows with the f-number, so f/8 keeps a blur circle that f/1.4 exceeds.
        [Fact]
        public void CircleOfConfusionShrinksAsTheFNumberGrows()
        {
            var calc = new EnvironmentSetupCalculation();
            double front = 1, back = 1.2, lens = 12.5, wide = 1.4, narrow = 8;
            // Both flags start true, so a false result comes from the calculation; f/8 and f/1.4
            // are given the same front, back and lens values.
            bool wideValid = true, narrowValid = true;
            calc.CalcCircleOfConfusion(ref front, ref back, ref lens, ref narrow, ref narrowValid);
            calc.CalcCircleOfConfusion(ref front, ref back, ref lens, ref wide, ref wideValid);
            Assert.True(narrowValid);
            Assert.False(wideValid);
        }

        // Rule: a recorded result keeps its counts and ranges in the measurement file; its samples go to a DataModel file matched by Id.
        [Fact]
        public void TrackerGroupResultSavesItsSummaryWithTheMeasurementAndItsSamplesApart()
        {
            var dir = Path.Combine(Path.GetTempPath(), "MeasTest_" + Guid.NewGuid().ToString("N"));
            var groupId = Guid.NewGuid();
            // The summary fields and two samples go on one result; the samples are saved
            // separately in a DataModel keyed by group id and result id.
            var result = new TrackerGroupResult("Wheel") { TrackerGroupId = groupId, SampleCount = 2, MissedSampleCount = 1, PositionRange = new Point3D(1, 2, 3), AngularRange = new Orientation(4, 5, 6), LastSampleTime = 99 };
            result.Results.Add(new Sample(Matrix4x4.CreateTranslation(1, 2, 3)));
            result.Results.Add(new Sample(Matrix4x4.CreateTranslation(2, 4, 6)));
            var measurement = new Measurement("Proc_Run");
            measurement.ResultsList.Add(result);
            try
            {
                var data = new DataModel(groupId, result.Id) { Samples = result.Results };
                // The DataModel goes into the measurement's own folder, named by CombinedName,
                // which is also where Measurement.Save writes Proc_Run.xml.
                Assert.True(data.Save(Path.Combine(dir, measurement.CombinedName)));
                Assert.True(measurement.Save(dir));

                var fm = new FileManager();
                var loaded = fm.LoadFromXml<Measurement>(Path.Combine(dir, "Proc_Run", "Proc_Run.xml")).ResultsList.Single();
                Assert.Equal((result.Id, "Wheel", groupId, 2, 1), (loaded.Id, loaded.Name, loaded.TrackerGroupId, loaded.SampleCount, loaded.MissedSampleCount));
                Assert.Equal((1.0, 2.0, 3.0), (loaded.PositionRange.X, loaded.PositionRange.Y, loaded.PositionRange.Z));
                Assert.Equal((4.0, 5.0, 6.0), (loaded.AngularRange.Rx, loaded.AngularRange.Ry, loaded.AngularRange.Rz));
                // The measurement file keeps neither samples nor LastSampleTime, so Results comes
                // back null and LastSampleTime 0.
                Assert.Null(loaded.Results);
                Assert.Equal(0, loaded.LastSampleTime);

                // The sample file is named groupId;resultId.xml, and CreateTranslation put the
                // second sample's (2, 4, 6) in M41, M42 and M43.
                var samples = fm.LoadFromXml<DataModel>(Path.Combine(dir, "Proc_Run", $"{groupId};{result.Id}.xml")).Samples;
                Assert.Equal(new[] { 2f, 4f, 6f }, new[] { samples[1].Position.M41, samples[1].Position.M42, samples[1].Position.M43 });
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // Rule: a CSV table is as wide as its widest row; shorter rows are padded, sub-table lines repeat the row name, headers fill by index.
        [Fact]
        public void CsvExportPadsRowsToTheTableWidthAndLaysSubTablesBesideTheirRow()
        {
            var path = Path.Combine(Path.GetTempPath(), "MeasTest_" + Guid.NewGuid().ToString("N") + ".csv");
            var csv = new CSVBuilder();
            // The empty row becomes csv.Row, so the table hangs off it and no blank line shows in
            // the output; the session line is padded with three empty cells to width five.
            csv.AddRow("Session Name:,Bay 3").AddRow();
            var table = csv.Row.AddTable().Table;
            // Target,Axis fills the first two header cells and the auto header fills the rest by
            // index, so the three value columns read Cycle 1 to Cycle 3.
            table.AddHeaderRow().HeaderRow.AddHeader("Target,Axis").AddHeaderAuto("Cycle {0}", i => i - 1);
            var target = table.AddRow("T1").Row.AddTable().Table;
            // A null value adds no cell, so X holds 1.5 and 2.5; indexing X again later appends 9
            // to the same line instead of opening a new one.
            target["X"].AddValue(1.5).AddValue(null).AddValue(2.5);
            // The string 3,4 is written as it is, so it reads as two cells, and the Y line is
            // padded with one empty cell to width five.
            target["Y"].AddValue("3,4");
            target["X"].AddValue(9);
            try
            {
                Assert.True(csv.WriteToFile(path));
                Assert.Equal(new[]
                {
                    "Session Name:,Bay 3,,,",
                    "Target,Axis,Cycle 1,Cycle 2,Cycle 3",
                    "T1,X,1.5,2.5,9",
                    "T1,Y,3,4,",
                }, File.ReadAllLines(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
