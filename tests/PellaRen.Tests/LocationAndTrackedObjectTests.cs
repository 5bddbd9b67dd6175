/*
 * Checks how a location's hardware and tracked-object names are edited through view models and
 * kept in the active session. Each test registers trackers, tracker groups or camera pairs in the
 * static App lists and builds a uniquely named session around a LocationDefinition. It then
 * activates the session, drives the view models, and compares the objects in memory with the
 * session file read back from disk. At the end each test clears the active session, deletes the
 * session folder and removes what it added to the App lists, so later tests start from the same
 * lists.
 */
using System;
using System.IO;
using System.Linq;
using PellaRen.Common;
using PellaRen.Common.Extensions;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.IdentifyView;
using SMR.CV;
using Xunit;

namespace PellaRen.Tests
{
    public class LocationAndTrackedObjectTests
    {

        /// <summary>
        /// Reads back the session's sessiondata.xml from its folder under App.SESSIONS_PATH, so the
        /// assertions see what the edits wrote to disk rather than the session object in memory.
        /// </summary>
        private static Session Load(Session session) =>
            new FileManager().LoadFromXml<Session>(Path.Combine(App.SESSIONS_PATH, session.Name, "sessiondata.xml"));

        // Hardware columns: add a tracker group and a camera pair to a location, remove them; the saved session follows.
        [Fact]
        public void HardwareColumnAddsAndRemovesTrackerGroupAndCameraPair()
        {
            new App();
            // The ??= keeps a hardware interface that an earlier test already created and builds
            // one only when none is set.
            App.HardwareInterface ??= HardwareInterface.CreateAndReturnHWInterface(0, 0);
            var tracker = new Tracker("Job12 tracker");
            App.AddTracker(tracker);
            var group = new TrackerGroup("Job12 group", TrackerGroupType.FreeForm);
            group.ListOfTrackerID.Add(tracker.Id);
            App.AddTrackerGroup(group);
            var pair = new CameraPair("Job12 pair", new CameraAndTrackerTests.FakeCamera(41), new CameraAndTrackerTests.FakeCamera(42), new Calibration(), DateTime.Now);
            App.AddCameraPair(pair);
            var session = new Session("Job12 " + Guid.NewGuid().ToString("N"));
            var location = new LocationDefinition { LocationName = LocationEnum.FrontRightWheel };
            session.LocDefinitions.Add(location);
            BehindTheLicence.Activate(session);
            var column = new HardwareColumnViewModel(location);
            Assert.Contains(column.AvailableCameraPairs, vm => vm.Pair == pair);

            var definition = new TrackerGroupDefinition(group);
            // Each yielded pair gets and sets one tracked-object name of the definition; passing
            // each getter's value back through its setter fills TrackedObjectNames, which the
            // assertion below expects to hold the group's name.
            foreach (var (getName, setName) in TrackedObjectName.EnumerateAssignmentDelegates(definition, group, null))
            {
                setName(getName());
            }
            session.TGDefinitions.Add(definition);
            column.LocationDefinition.AddTrackerGroupId(group.Id);
            Assert.Equal("Job12 group", definition.TrackedObjectNames[0]);
            column.LocationDefinition.AddCameraPair(pair.Id);
            // No Save call comes before this reload, so the test expects AddTrackerGroupId and
            // AddCameraPair to have saved the session themselves.
            var saved = Load(session).LocDefinitions.Single();
            Assert.Equal((pair.Id, group.Id), (saved.CameraPairId, saved.TrackerGroupIds.Single()));
            Assert.Same(pair, session.ActiveLocations.Single().CameraPair);

            // A fresh column reads the tracker groups now on the location, which lets the single
            // group be selected and removed.
            column = new HardwareColumnViewModel(location);
            column.SelectedTrackerGroup = column.TrackerGroupsOnLocation.Single();
            column.RemoveSelectedTrackerGroupCommand.Execute(null);
            location.RemoveCameraPair();
            // Unlike the adds, RemoveCameraPair is followed by an explicit Save before the file is
            // read back; removing the group also drops its TrackerGroupDefinition.
            Assert.True(session.Save());
            Assert.Empty(session.TGDefinitions);
            saved = Load(session).LocDefinitions.Single();
            Assert.Equal((Guid.Empty, 0), (saved.CameraPairId, saved.TrackerGroupIds.Count));
            Assert.Contains(column.AvailableTrackerGroups, vm => vm.TrackerGroup == group);

            // Clearing the active session and removing the tracker, group and pair from the App
            // lists undoes the static state this test added.
            App.ActiveSession = null;
            Directory.Delete(Path.Combine(App.SESSIONS_PATH, session.Name), true);
            App.TrackerGroups.Remove(group);
            App.Trackers.Remove(tracker);
            App.CameraPairs.Remove(pair);
        }

        // Common tracked objects add, rename, delete; on the active session, rename, exchange and reset a location's names.
        [Fact]
        public void CommonTrackedObjectsAndTrackedObjectNames()
        {
            new App();
            App.ReplaceCommonTrackedObjects(CommonTrackedObjects.LoadTrackedObjects());
            var common = new CommonTrackedObjectsViewModel();
            // The new entry becomes SelectedTrackedObject, and reading the stored objects back
            // shows that adding also wrote it out.
            common.AddTrackedObjectCommand.Execute(null);
            string added = common.SelectedTrackedObject.Name;
            Assert.Contains(added, CommonTrackedObjects.LoadTrackedObjects().TrackedObjectsNames);
            // RenameTrackedObject takes the new name first and the old name second, and
            // UpdateTrackedObjects must rebuild the list before the renamed entry can be selected.
            Assert.True(App.CommonTrackedObjects.RenameTrackedObject(added + " renamed", added));
            common.UpdateTrackedObjects();
            common.SelectedTrackedObject = common.TrackedObjects.Single(t => t.Name == added + " renamed");
            common.DeleteTrackedObjectCommand.Execute(null);
            Assert.DoesNotContain(common.TrackedObjects, t => t.Name.StartsWith(added));
            Assert.DoesNotContain(CommonTrackedObjects.LoadTrackedObjects().TrackedObjectsNames, n => n.StartsWith(added));

            var session = new Session("Job13 " + Guid.NewGuid().ToString("N"));
            var location = new LocationDefinition();
            foreach (var group in new[] { new TrackerGroup("Job13 left", TrackerGroupType.FreeForm), new TrackerGroup("Job13 right", TrackerGroupType.FreeForm) })
            {
                App.AddTrackerGroup(group);
                location.TrackerGroupIds.Add(group.Id);
                session.TGDefinitions.Add(new TrackerGroupDefinition(group));
            }
            session.LocDefinitions.Add(location);
            BehindTheLicence.Activate(session);
            var left = new TrackedObjectViewModel("Job13 left") { RenameText = "Front axle" };
            var right = new TrackedObjectViewModel("Job13 right");
            left.RenameCommand.Execute(null);
            left.ExchangeTarget = right;
            // Exchange swaps the two names: left held Front axle and right held Job13 right, so
            // left becomes Job13 right and right Front axle, in the saved definitions too.
            left.ExchangeCommand.Execute(null);
            Assert.Equal(("Job13 right", "Front axle"), (left.Name, right.Name));
            Assert.Equal(new[] { "Job13 right", "Front axle" }, Load(session).TGDefinitions.Select(d => d.TrackedObjectNames[0]));
            // Reset gives right its group's own name back, so both saved definitions now read
            // Job13 right.
            right.ResetCommand.Execute(null);
            Assert.Equal("Job13 right", right.Name);
            Assert.Equal(new[] { "Job13 right", "Job13 right" }, Load(session).TGDefinitions.Select(d => d.TrackedObjectNames[0]));

            App.ActiveSession = null;
            Directory.Delete(Path.Combine(App.SESSIONS_PATH, session.Name), true);
            // The groups are removed by name prefix because the loop that made them has no
            // variables in scope here.
            App.TrackerGroups.RemoveAll(g => g.Name.StartsWith("Job13"));
        }
    }
}
