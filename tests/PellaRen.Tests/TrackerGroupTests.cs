/*
 * Checks that tracker groups keep their members, offsets, cones and verification results through
 * XML, and that TrackerGroupDefinition derives definition and reference coordinates from tracker
 * positions and offsets. It also checks that compiling a session expands a cloud group, and that
 * the cloud, engine and wheel view models change and persist groups. Each test rebuilds the static
 * state with new App, adds its trackers and groups to App's lists, and removes them at the end so
 * later tests do not find them. Assertions made through Reload read back what reached the group's
 * file rather than the object in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using PellaRen.Common;
using PellaRen.Common.Extensions;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.Enums;
using PellaRen.Common.ViewModels.Wrappers;
using SMR.CV;
using Xunit;
using Point3D = SMR.CV.Point3D;

namespace PellaRen.Tests
{
    public class TrackerGroupTests
    {
        /// <summary>
        /// Each group lives in its own XML file, named after the group, under TRACKER_GROUPS_PATH.
        /// </summary>
        private static string PathOf(TrackerGroup group) => Path.Combine(App.TRACKER_GROUPS_PATH, group.Name + ".xml");

        private static TrackerGroup Reload(TrackerGroup group) => new FileManager().LoadFromXml<TrackerGroup>(PathOf(group));

        /// <summary>
        /// The name is made unique against the groups App currently holds, so a leftover group with
        /// the same prefix does not collide.
        /// </summary>
        private static TrackerGroup NewGroup(string prefix, TrackerGroupType type) =>
            new TrackerGroup(NameUtilities.GetUniqueName(prefix, App.TrackerGroups.Select(tg => tg.Name).ToList(), true), type);

        // TrackerGroup keeps what its callers persist through FileManager.
        [Fact]
        public void TrackerGroupSavesAndReloadsWhatItsCallersPersist()
        {
            new App();
            App.ActiveSession = null;
            var group = new TrackerGroup("TG rule " + Guid.NewGuid().ToString("N"), TrackerGroupType.Cloud);
            Guid member = Guid.NewGuid(), center = Guid.NewGuid(), template = Guid.NewGuid();
            group.AddTracker(member);
            group.AddCenterPointTracker(center);
            group.SetCloudTracker(template);
            group.SetNumberOfCloudTrackers(4);
            group.UpdateBarcode("B12");
            group.SetOrientationOffset(Matrix4x4.CreateRotationZ(0.5f));
            group.ConeDefinition.Add(new PointCollection(1, 2, 3));
            group.WheelProbeCalibDate = new DateTime(2024, 1, 2);
            group.VerifiedCones.Add(new VerifiedCone { ConeNumber = 2, VerifyPosition = new Point3D(7, 8, 9) });
            group.SetWheelTrackerVerifyResults(new WheelCalibVerifResult { IsVerified = true, VerifyPosition = new Point3D(4, 5, 6) });

            // No Save is called before this: the mutators above must have written the group
            // themselves for the reload to carry their values.
            var loaded = Reload(group);
            // The centre comes first although the member was added first, so AddCenterPointTracker
            // puts its tracker at the front of the list.
            Assert.Equal(new[] { center, member }, loaded.ListOfTrackerID);
            Assert.Equal((group.Id, TrackerGroupType.Cloud, "B12", template, 4), (loaded.Id, loaded.Type, loaded.Barcode, loaded.CloudTrackerTemplateID, loaded.NumberOfCloudTrackers));
            Assert.Equal(Matrix4x4.CreateRotationZ(0.5f), loaded.OrientationOffset);
            Assert.Equal(new Point3D(1, 2, 3), loaded.ConeDefinition.Single().Single());
            // Setting a cone definition and a calibration date is enough for the reloaded group to
            // count as calibrated.
            Assert.True(loaded.StructuredTGIsCalibrated);
            Assert.Equal((2, 9.0, true, 6.0), (loaded.VerifiedCones.Single().ConeNumber, loaded.VerifiedCones.Single().VerifyPosition.Z, loaded.WheelCalibVerifResult.IsVerified, loaded.WheelCalibVerifResult.VerifyPosition.Z));
            // RemoveTracker answers 1 for the one entry removed and persists the shorter list, as
            // the next reload shows.
            Assert.Equal(1, group.RemoveTracker(member));
            Assert.Equal(new[] { center }, Reload(group).ListOfTrackerID);

            Assert.True(group.Delete());
        }

        // A free-form definition takes its coords from the trackers' distances, subtracts the definition offset, adds the reference offset, and survives a session save.
        [Fact]
        public void TrackerGroupDefinitionComputesCoordsOffsetsAndFinalDefinition()
        {
            new App();
            App.ActiveSession = null;
            var positions = new[] { new Vector3(10, 0, 0), new Vector3(13, 0, 0), new Vector3(10, 4, 0), new Vector3(10, 0, 5) };
            // Each tracker's position is the translation of its current transformation; only the
            // first three join the group now.
            var trackers = positions.Select((p, i) => new Tracker("TGD " + i) { CurrentTransformation = Matrix4x4.CreateTranslation(p) }).ToList();
            trackers.ForEach(App.AddTracker);
            var group = new TrackerGroup("TGD rule", TrackerGroupType.FreeForm);
            group.ListOfTrackerID.AddRange(trackers.Take(3).Select(t => t.Id));
            App.AddTrackerGroup(group);

            var definition = new TrackerGroupDefinition(group);
            Assert.Equal(new[] { "TGD 0", "TGD 1", "TGD 2" }, definition.LinkedDefinitionCoords.Select(c => c.TrackerName));
            definition.SetDefinitionOffsetX(1);
            // Coordinates are taken relative to the first tracker: (10,0), (13,0) and (10,4)
            // become (0,0), (3,0) and (0,4). Subtracting the X offset of 1 gives (−1,0), (2,0) and
            // (−1,4).
            Assert.Equal(new[] { (-1.0, 0.0), (2.0, 0.0), (-1.0, 4.0) }, definition.FinalDefinition.Select(p => (Math.Round(p.X, 4), Math.Round(p.Y, 4))));
            definition.SetReferenceOffsetZ(2);
            definition.UpdateFinalReference(ReferenceAlignmentRadioButton.Offset);
            // The reference points start at z 0, so an offset of 2 on Z puts each of them at z 2.
            Assert.Equal(new[] { 2.0, 2.0, 2.0 }, definition.FinalReference.Select(p => p.Z));

            // The fourth tracker joins the group list before its definition coordinate is added
            // and recomputed from the offsets.
            group.ListOfTrackerID.Add(trackers[3].Id);
            definition.AddDefinitionCoord(trackers[3].Id);
            definition.ComputeDefCoordFromOffs();
            var fourth = definition.FinalDefinition[3];
            // (10,0,5) is (0,0,5) from the first tracker, and the X offset turns it into
            // (−1,0,±5); the absolute value leaves the sign of Z unasserted.
            Assert.Equal((-1.0, 0.0, 5.0), (Math.Round(fourth.X, 3), Math.Round(fourth.Y, 3), Math.Round(Math.Abs(fourth.Z), 3)));
            // A NaN coordinate must come out as 0 in the final definition, not propagate.
            definition.LinkedDefinitionCoords[1].Coordinate.Y = double.NaN;
            definition.UpdateFinalDefinition();
            Assert.Equal(0.0, definition.FinalDefinition[1].Y);

            var session = new Session("TGD rule " + Guid.NewGuid().ToString("N"));
            session.TGDefinitions.Add(definition);
            Assert.True(session.Save());
            string dir = Path.Combine(App.SESSIONS_PATH, session.Name);
            // The session is written as sessiondata.xml in a folder named after it; the folder is
            // deleted right after reading it back.
            var reloaded = new FileManager().LoadFromXml<Session>(Path.Combine(dir, "sessiondata.xml")).TGDefinitions.Single();
            Directory.Delete(dir, true);
            Assert.Equal(1.0, reloaded.DefinitionOffset.X);
            Assert.Equal(definition.LinkedDefinitionCoords.Select(c => c.TrackerId), reloaded.LinkedDefinitionCoords.Select(c => c.TrackerId));
            Assert.Equal(definition.FinalDefinition.Select(p => p.X), reloaded.FinalDefinition.Select(p => p.X));
            App.TrackerGroups.Remove(group);
        }

        // A session's active data holds a cloud group as its centre plus a freshly generated cloud, compile after compile.
        [Fact]
        public void CompileActiveDataKeepsACloudGroupToItsCentreAndGeneratedCloud()
        {
            new App();
            App.ActiveSession = null;
            // A one-dot template with Uses1Nom is the pattern each generated cloud tracker copies.
            var template = new Tracker("Cloud rule dot", 1) { Uses1Nom = true };
            var center = new Tracker("Cloud rule centre", 9);
            App.AddTracker(template);
            App.AddTracker(center);
            var group = new TrackerGroup("Cloud rule", TrackerGroupType.Cloud) { CloudTrackerTemplateID = template.Id, NumberOfCloudTrackers = 2 };
            group.ListOfTrackerID.Add(center.Id);
            App.AddTrackerGroup(group);
            var session = new Session("Cloud rule");
            var location = new LocationDefinition();
            location.TrackerGroupIds.Add(group.Id);
            session.LocDefinitions.Add(location);
            session.TGDefinitions.Add(new TrackerGroupDefinition(group));

            // Compiling twice must still give one centre plus two generated trackers, so a second
            // compile replaces the cloud instead of adding to it.
            session.CompileActiveData();
            session.CompileActiveData();
            var trackers = session.ActiveAcquisition.TrackerCollection;
            // Generated trackers are named after the template with " 1", " 2" and so on, following
            // the centre.
            Assert.Equal(new[] { "Cloud rule centre", "Cloud rule dot 1", "Cloud rule dot 2" }, trackers.Select(t => t.Name));
            // The group's own id list must equal the compiled collection, so compiling also writes
            // the generated ids into the group after the centre.
            Assert.Equal(group.ListOfTrackerID, trackers.Select(t => t.Id));
            App.TrackerGroups.Remove(group);
            App.Trackers.Remove(template);
            App.Trackers.Remove(center);
        }

        // Cloud groups: create, pick cloud and centre trackers, verify (generated cloud, definition), delete; create and delete name MainViewModel.
        [Fact]
        public void CloudTrackerGroupCreateVerifyDelete()
        {
            new App();
            App.ActiveSession = null;
            var template = new Tracker("Job9 dot " + Guid.NewGuid().ToString("N"), 1) { Uses1Nom = true };
            // A distinct definition point shows that each generated tracker copies the template's
            // definition.
            template.Definition[0] = new Point3D(1, 2, 3);
            var center = new Tracker("Job9 centre", 9) { NominalWidth = 3, NominalHeight = 3 };
            App.AddTracker(template);
            App.AddTracker(center);
            var group = NewGroup("Cloud Tracker Group", TrackerGroupType.Cloud);
            Assert.True(group.Save());
            // ReloadData builds its group view models from App.TrackerGroups, so the group must be
            // there first.
            App.TrackerGroups.Add(group);

            var setup = new CloudTrackerSetupViewModel();
            setup.ReloadData();
            var groupVM = setup.CloudTrackerGroups.Single(g => g.TrackerGroup == group);
            groupVM.CloudTracker = setup.AvailableCloudTrackers.Single(t => t.Tracker == template);
            groupVM.CenterPointTracker = setup.AvailableCenterTrackers.Single(t => t.Tracker == center);
            groupVM.NumberOfCloudTrackers = 3;
            var loaded = Reload(group);
            // The three setters on the group view model persist by themselves, as the reload
            // shows; the cloud count is not stored in the id list, which holds only the centre.
            Assert.Equal((template.Id, 3, center.Id), (loaded.CloudTrackerTemplateID, loaded.NumberOfCloudTrackers, loaded.ListOfTrackerID.Single()));

            var cloud = TrackerGroup.GenerateCloudTrackersFor(group);
            Assert.Equal(new[] { " 1", " 2", " 3" }.Select(n => template.Name + n), cloud.Select(t => t.Name));
            Assert.All(cloud, t => Assert.Equal(new Point3D(1, 2, 3), t.Definition.Single()));
            // Only the centre tracker gets a definition coordinate; the generated cloud trackers
            // do not.
            Assert.Equal("Job9 centre", new TrackerGroupDefinition(group).LinkedDefinitionCoords.Single().TrackerName);

            App.TrackerGroups.Remove(group);
            Assert.True(group.Delete());
            // Delete must remove the group's XML file, and the next ReloadData must no longer list
            // the group.
            Assert.False(File.Exists(PathOf(group)));
            setup.ReloadData();
            Assert.DoesNotContain(setup.CloudTrackerGroups, g => g.TrackerGroup == group);
            App.Trackers.Remove(template);
            App.Trackers.Remove(center);
        }

        // Engine groups: create, add and remove a tracker, delete; EngineTrackerGroupsViewModel's setters call WPF's dispatcher.
        [Fact]
        public void EngineTrackerGroupCreateAddRemoveDelete()
        {
            new App();
            App.ActiveSession = null;
            var tracker = new Tracker("Job10 tracker");
            App.AddTracker(tracker);
            var group = NewGroup("Engine Tracker Group", TrackerGroupType.FreeForm);
            Assert.True(group.Save());
            App.TrackerGroups.Add(group);
            var definition = new TrackerGroupDefinition(group);
            var groupVM = new TrackerGroupViewModel(group);
            var trackerVM = new TrackerViewModel(tracker);

            // AddTrackerToGroup answers true and writes the new id list to disk.
            Assert.True(groupVM.AddTrackerToGroup(trackerVM));
            // The definition's reference and definition coordinates are not updated by the group
            // view model, so the test adds and removes them alongside it.
            definition.AddReferenceCoord(tracker.Id);
            definition.AddDefinitionCoord(tracker.Id);
            Assert.Equal(new[] { tracker.Id }, Reload(group).ListOfTrackerID);
            Assert.Equal("Job10 tracker", definition.LinkedDefinitionCoords.Single().TrackerName);
            Assert.Same(trackerVM, groupVM.TrackerVMs.Single());

            groupVM.RemoveTrackerFromGroup(trackerVM);
            definition.RemoveReferenceCoord(tracker.Id);
            definition.RemoveDefinitionCoord(tracker.Id);
            // Removing the tracker through the view model persists an empty list and empties
            // TrackerVMs.
            Assert.Empty(Reload(group).ListOfTrackerID);
            Assert.Empty(definition.LinkedDefinitionCoords.Concat(definition.LinkedReferenceCoords));
            Assert.Empty(groupVM.TrackerVMs);

            App.TrackerGroups.Remove(group);
            Assert.True(group.Delete());
            Assert.False(File.Exists(PathOf(group)));
            App.Trackers.Remove(tracker);
        }

        // Wheel groups: create (three 3-dot trackers), calibrate (nominal cones in, measured cones saved), verify (result saved, shown), delete.
        [Fact]
        public void WheelTrackerGroupCreateCalibrateVerifyDelete()
        {
            new App();
            App.ActiveSession = null;
            var group = NewGroup("Wheel Tracker Group", TrackerGroupType.Structured);
            Assert.True(group.Save());
            App.TrackerGroups.Add(group);
            var wheels = new WheelTrackerGroupsViewModel();
            var groupVM = wheels.WheelTrackerGroups.Single(vm => vm.TrackerGroup == group);
            // Creating the wheel view models gives a new Structured group three tracker view
            // models, whose trackers are deleted at the end.
            Assert.Equal(3, groupVM.TrackerVMs.Count);

            var definition = new TrackerGroupDefinition(group);
            // A new definition for a wheel group takes its definition coordinates from App's
            // default wheel probe nominals and its reference coordinates from the group's
            // trackers, in order.
            Assert.Equal(App.Current.DefaultWheelProbeNominalDefinitions.Select(p => p.X), definition.LinkedDefinitionCoords.Select(c => c.Coordinate.X));
            Assert.Equal(group.ListOfTrackerID, definition.LinkedReferenceCoords.Select(c => c.TrackerId));
            // Four cones at x = 0, 1, 2 and 3 plus a calibration date stand for a finished
            // calibration once saved.
            group.ConeDefinition = Enumerable.Range(0, 4).Select(i => new PointCollection(i, 0, 0)).ToList();
            group.WheelProbeCalibDate = DateTime.Now;
            Assert.True(group.Save());
            Assert.Equal(new[] { 0.0, 1, 2, 3 }, Reload(group).ConeDefinition.Select(c => c.Single().X));
            Assert.True(Reload(group).StructuredTGIsCalibrated);

            groupVM.SetWheelCalibVerifResult(new WheelCalibVerifResultViewModel(new WheelCalibVerifResult { IsVerified = true, VerifyPosition = new Point3D(1, 2.5, -3) }));
            Assert.True(Reload(group).WheelCalibVerifResult.IsVerified);
            // The position is shown as each component in N2 format followed by " mm". The expected
            // text is built with the same formatting, so it follows the current culture.
            Assert.Equal($"{1.0:N2} {2.5:N2} {-3.0:N2} mm", groupVM.WheelCalibVerifResult.VerifyPosition);

            // The group's trackers are deleted from disk and from App's list before the group
            // itself.
            foreach (var tracker in App.Trackers.Where(t => group.ListOfTrackerID.Contains(t.Id)).ToList())
            {
                Assert.True(tracker.Delete());
                App.Trackers.Remove(tracker);
            }
            App.TrackerGroups.Remove(group);
            Assert.True(group.Delete());
            wheels.ReloadData();
            Assert.DoesNotContain(wheels.WheelTrackerGroups, vm => vm.TrackerGroup == group);
        }
    }
}
