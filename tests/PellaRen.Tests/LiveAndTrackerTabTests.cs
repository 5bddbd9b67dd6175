/*
 * Tests of the live, tracker, reference and location view models and of noise sampling, working on
 * App's shared state. Most tests create a new App, activate a uniquely named session through
 * BehindTheLicence and delete that session's folder at the end. AddFreeFormGroup registers
 * trackers and a group through App's static AddTracker and AddTrackerGroup. LoadSaved reads the
 * session XML back from disk, which shows that setting a view-model property persisted the change
 * without any explicit save.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using PellaRen.Common;
using PellaRen.Common.Extensions;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.Enums;
using Xunit;

namespace PellaRen.Tests
{
    public class LiveAndTrackerTabTests
    {

        /// <summary>
        /// Reads App.SESSIONS_PATH/&lt;session name&gt;/sessiondata.xml into a new Session object.
        /// </summary>
        private static Session LoadSaved(Session session) =>
            new FileManager().LoadFromXml<Session>(Path.Combine(App.SESSIONS_PATH, session.Name, "sessiondata.xml"));

        /// <summary>
        /// Each tracker has 4 dots and a pure translation to its position. GUID names keep the
        /// trackers and groups distinct among those already registered.
        /// </summary>
        private static TrackerGroup AddFreeFormGroup(params Vector3[] trackerPositions)
        {
            var group = new TrackerGroup("TG " + Guid.NewGuid().ToString("N"), TrackerGroupType.FreeForm);
            foreach (var position in trackerPositions)
            {
                var tracker = new Tracker("T " + Guid.NewGuid().ToString("N"), 4) { CurrentTransformation = Matrix4x4.CreateTranslation(position) };
                App.AddTracker(tracker);
                group.ListOfTrackerID.Add(tracker.Id);
            }
            App.AddTrackerGroup(group);
            return group;
        }

        [Fact]
        public void LiveViewStatesCycleAndImageProcessingSettingsReachTheApp()
        {
            new App();
            var settings = new ImageProcessingViewModel(new AppSettingsViewModel(App.Current)).AppSettingsViewModel;

            // The app does not take 9 and 7 as given: it ends with a maximum of 6.0 and a minimum
            // of 5.9.
            settings.MaxBlobScale = 9;
            settings.MinBlobScale = 7;
            Assert.Equal((6.0, 5.9), (App.Current.MaxBlobScale, App.Current.MinBlobScale));
            // Re-sorting the clouds registers the shown match quality, which the sort limit uses as a hundredth.
            settings.NominalSortQuality = 250;
            // 250 is stored as 250 / 100 = 2.5.
            Assert.Equal(2.5, App.Current.ActualNominalSortQuality);

            // The last state of each cycle wraps around, for example
            // StaticCenterTrackerOrientation goes to None.
            Assert.Equal(UIOverlayState.OrangeBoxWNames, UIOverlayState.OrangeBox.Next());
            Assert.Equal(UIOverlayState.None, UIOverlayState.StaticCenterTrackerOrientation.Next());
            Assert.Equal(UISettingsState.ROI, UISettingsState.Processing.Next());
        }

        [Fact]
        public void TrackerTabDefinesCoordinatesFromOffsetsAndSavesTheConfiguredReference()
        {
            new App();
            var session = BehindTheLicence.Activate(new Session("LiveTest_" + Guid.NewGuid().ToString("N")));
            try
            {
                // The first tracker is at (1, 1, 1), and the others are 3 along x, 4 along y and 4
                // along z from it.
                var group = AddFreeFormGroup(new Vector3(1, 1, 1), new Vector3(4, 1, 1), new Vector3(1, 5, 1), new Vector3(1, 1, 5));
                var definition = new TrackerGroupDefinition(group);
                session.TGDefinitions.Add(definition);
                var column = new TGDefinitionViewModel(definition);

                // Coordinates are taken relative to the first tracker: (4, 1, 1) - (1, 1, 1) = (3,
                // 0, 0). Each result is rounded to 4 places to absorb floating-point error.
                column.ComputeDefCoordFromOffs();
                var expected = new[] { (0.0, 0.0, 0.0), (3.0, 0.0, 0.0), (0.0, 4.0, 0.0), (0.0, 0.0, 4.0) };
                for (int i = 0; i < 4; i++)
                {
                    var c = definition.LinkedDefinitionCoords[i].Coordinate;
                    Assert.Equal(expected[i], (Math.Round(c.X, 4), Math.Round(c.Y, 4), Math.Round(c.Z, 4)));
                }
                // The offsets are subtracted: the fourth point (0, 0, 4) becomes (0 - 1, 0 - 2, 4
                // - 3) = (-1, -2, 1).
                column.ApplyOffsetChanges(1, 2, 3);
                var last = definition.FinalDefinition[3];
                Assert.Equal((-1.0, -2.0, 1.0), (Math.Round(last.X, 4), Math.Round(last.Y, 4), Math.Round(last.Z, 4)));

                column.AlignmentOptionType = TrackerGroupAlignmentOptionType.Coord;
                column.XPosOrientation = TrackerAxisRotations.YPos;
                // Reading the file back shows that both setters saved the session.
                var saved = LoadSaved(session).TGDefinitions.Single();
                Assert.Equal(TrackerGroupAlignmentOptionType.Coord, saved.AlignmentType);
                Assert.Equal(TrackerAxisRotations.YPos, saved.SelectedXAxis);
            }
            finally
            {
                Directory.Delete(Path.Combine(App.SESSIONS_PATH, session.Name), true);
            }
        }

        [Fact]
        public void ReferenceTabListsLocationsAndSavesTheReferenceOption()
        {
            new App();
            var session = BehindTheLicence.Activate(new Session("LiveTest_" + Guid.NewGuid().ToString("N")));
            try
            {
                var group = AddFreeFormGroup(new Vector3(0, 0, 0));
                var location = new LocationDefinition { LocationName = LocationEnum.FrontLeftWheel };
                location.TrackerGroupIds.Add(group.Id);
                session.AddNewLocationDefinition(location);

                var reference = new CameraReferenceViewModel();
                reference.ReloadData();
                var column = reference.CameraReferenceColumns.Single().LocationDefinition;
                // The enum value FrontLeftWheel is shown as the spaced name.
                Assert.Equal("Front Left Wheel", column.NameStr);
                Assert.Equal(group.Id, column.TrackerGroups.Single().TrackerGroup.Id);

                // Only the reference type is changed, so the saved transform is still the
                // identity.
                column.ReferenceType = TrackerGroupReferenceType.Dynamic;
                var saved = LoadSaved(session).LocDefinitions.Single();
                Assert.Equal(TrackerGroupReferenceType.Dynamic, saved.ReferenceType);
                Assert.Equal(Matrix4x4.Identity, saved.ReferenceTransform);

                var holder = new ReferenceTypeHolder(saved.ReferenceType);
                // No reference group is set, so the holder is empty and a Dynamic type is not
                // valid.
                holder.SetIsEmpty(saved.ReferenceTrackerGroupID == Guid.Empty);
                Assert.False(holder.IsValid);
                Assert.Equal("Dynamic (Not Defined)", holder.TypeText);

                var multiCam = new MultiCamAlignmentViewModel();
                multiCam.ReloadData();
                Assert.Contains(multiCam.TrackerGroups, tg => tg.TrackerGroup.Id == group.Id);
            }
            finally
            {
                Directory.Delete(Path.Combine(App.SESSIONS_PATH, session.Name), true);
            }
        }

        // Rule: a location's reference group is kept only while the session still has its definition; otherwise the reference is removed.
        [Fact]
        public void LocationReferenceIsDroppedWhenItsGroupDefinitionIsGone()
        {
            new App();
            var session = BehindTheLicence.Activate(new Session("LiveTest_" + Guid.NewGuid().ToString("N")));
            var kept = AddFreeFormGroup(new Vector3(0, 0, 0));
            var gone = AddFreeFormGroup(new Vector3(0, 0, 0));
            session.TGDefinitions.Add(new TrackerGroupDefinition(kept));
            LocationDefinition Referencing(TrackerGroup group)
            {
                // Every reference field is given a value that differs from the default, so a reset
                // on the group without a definition is visible.
                var location = new LocationDefinition { ReferenceType = TrackerGroupReferenceType.Dynamic, ReferenceTrackerGroupID = group.Id, ReferenceError = 0.4, ReferenceTransform = Matrix4x4.CreateTranslation(1, 2, 3) };
                location.TrackerGroupIds.Add(group.Id);
                return location;
            }

            var withDefinition = new LocationDefinitionViewModel(Referencing(kept));
            Assert.Equal(kept.Id, withDefinition.ReferenceTrackerGroup.TrackerGroup.Id);
            Assert.Equal(kept.Id, withDefinition.ReferenceTGDefinition.TrackerGroupDefinition.TrackerGroupId);
            Assert.Equal(TrackerGroupReferenceType.Dynamic, withDefinition.ReferenceType);

            // The group gone has no definition in the session, so building this view model clears
            // the reference.
            var without = new LocationDefinitionViewModel(Referencing(gone)).LocationDefinition;
            Assert.Equal((Guid.Empty, TrackerGroupReferenceType.Static, 0.0, Matrix4x4.Identity), (without.ReferenceTrackerGroupID, without.ReferenceType, without.ReferenceError, without.ReferenceTransform));
            Directory.Delete(Path.Combine(App.SESSIONS_PATH, session.Name), true);
        }

        // Rule: a loaded location gets the full 1248x1082 region where none was stored and an identity reference for an unset one.
        [Fact]
        public void LoadedLocationRestoresDefaultRegionsAndReferenceTransform()
        {
            new App();
            var session = BehindTheLicence.Activate(new Session("LiveTest_" + Guid.NewGuid().ToString("N")));
            try
            {
                // The empty rectangle for camera A makes loading fill in the full 1248 x 1082
                // region, while camera B's stored region is kept as it is.
                session.AddNewLocationDefinition(new LocationDefinition(Guid.Empty, System.Drawing.Rectangle.Empty, new System.Drawing.Rectangle(10, 20, 300, 400)));
                var loaded = LoadSaved(session).LocDefinitions.Single();
                Assert.Equal(new System.Drawing.Rectangle(0, 0, 1248, 1082), loaded.CameraAUserROI);
                Assert.Equal(new System.Drawing.Rectangle(10, 20, 300, 400), loaded.CameraBUserROI);
                Assert.Equal(Matrix4x4.Identity, loaded.ReferenceTransform);
                // Passing Guid.Empty as the group leaves the location with no tracker group ids.
                Assert.Empty(loaded.TrackerGroupIds);
            }
            finally
            {
                Directory.Delete(Path.Combine(App.SESSIONS_PATH, session.Name), true);
            }
        }

        [Fact]
        public void NoiseTestSamplesEachTrackerOnceTheGroupPoseChanges()
        {
            new App();
            var session = BehindTheLicence.Activate(new Session("LiveTest_" + Guid.NewGuid().ToString("N")));
            var group = AddFreeFormGroup(new Vector3(0, 0, 0));
            var tracker = App.Trackers.Single(t => t.Id == group.ListOfTrackerID[0]);
            // The tracker is added to the active acquisition and the group is marked found, so the
            // sampler can read both.
            session.ActiveAcquisition.TrackerCollection.Add(tracker);
            group.TrackerGroupFound = true;

            // After 200 ms, well inside the 1 s measurement, the task moves the tracker and then
            // changes the group pose.
            var moved = Task.Run(() =>
            {
                Thread.Sleep(200);
                tracker.CurrentTransformation = Matrix4x4.CreateTranslation(7, 8, 9);
                group.FinalTransformation = Matrix4x4.CreateTranslation(1, 1, 1);
            });
            var result = new Sampler(session.ActiveAcquisition).TakeNoiseMeasurement(TimeSpan.FromSeconds(1), group, null, 1);
            // Waiting on the task makes any exception from the background move fail the test.
            moved.Wait();

            // Exactly one sample is recorded, and it holds the tracker's new translation (7, 8,
            // 9), not the group's.
            var sample = result.TrackerTrackerPositions[tracker.Id].Single();
            Assert.Equal((7.0, 8.0, 9.0), (sample.X, sample.Y, sample.Z));
        }
    }
}
