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
        // The session is set before its licence check, which fails behind the refusing licence.
        private static Session Activate(Session session)
        {
            try { App.ActiveSession = session; } catch (NullReferenceException) { }
            return session;
        }

        private static Session LoadSaved(Session session) =>
            new FileManager().LoadFromXml<Session>(Path.Combine(App.SESSIONS_PATH, session.Name, "sessiondata.xml"));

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

        // Job 14
        [Fact]
        public void Job14_LiveViewStatesCycleAndImageProcessingSettingsReachTheApp()
        {
            new App();
            var settings = new ImageProcessingViewModel(new AppSettingsViewModel(App.Current)).AppSettingsViewModel;

            settings.MaxBlobScale = 9;
            settings.MinBlobScale = 7;
            Assert.Equal((6.0, 5.9), (App.Current.MaxBlobScale, App.Current.MinBlobScale));
            // Re-sorting the clouds registers the shown match quality, which the sort limit uses as a hundredth.
            settings.NominalSortQuality = 250;
            Assert.Equal(2.5, App.Current.ActualNominalSortQuality);

            Assert.Equal(UIOverlayState.OrangeBoxWNames, UIOverlayState.OrangeBox.Next());
            Assert.Equal(UIOverlayState.None, UIOverlayState.StaticCenterTrackerOrientation.Next());
            Assert.Equal(UISettingsState.ROI, UISettingsState.Processing.Next());
        }

        // Job 15
        [Fact]
        public void Job15_TrackerTabDefinesCoordinatesFromOffsetsAndSavesTheConfiguredReference()
        {
            new App();
            var session = Activate(new Session("LiveTest_" + Guid.NewGuid().ToString("N")));
            try
            {
                var group = AddFreeFormGroup(new Vector3(1, 1, 1), new Vector3(4, 1, 1), new Vector3(1, 5, 1));
                var definition = new TrackerGroupDefinition(group);
                session.TGDefinitions.Add(definition);
                var column = new TGDefinitionViewModel(definition);

                column.ComputeDefCoordFromOffs();
                var coords = definition.LinkedDefinitionCoords.Select(c => (c.Coordinate.X, c.Coordinate.Y, c.Coordinate.Z)).ToList();
                Assert.Equal((0.0, 0.0, 0.0), coords[0]);
                Assert.Equal((3.0, 0.0, 0.0), coords[1]);
                Assert.Equal(0.0, coords[2].X, 6);
                Assert.Equal(4.0, coords[2].Y, 6);

                column.AlignmentOptionType = TrackerGroupAlignmentOptionType.Coord;
                column.XPosOrientation = TrackerAxisRotations.YPos;
                var saved = LoadSaved(session).TGDefinitions.Single();
                Assert.Equal(TrackerGroupAlignmentOptionType.Coord, saved.AlignmentType);
                Assert.Equal(TrackerAxisRotations.YPos, saved.SelectedXAxis);
            }
            finally
            {
                Directory.Delete(Path.Combine(App.SESSIONS_PATH, session.Name), true);
            }
        }

        // Job 16
        [Fact]
        public void Job16_ReferenceTabListsLocationsAndSavesTheReferenceOption()
        {
            new App();
            var session = Activate(new Session("LiveTest_" + Guid.NewGuid().ToString("N")));
            try
            {
                var group = AddFreeFormGroup(new Vector3(0, 0, 0));
                var location = new LocationDefinition { LocationName = LocationEnum.FrontLeftWheel };
                location.TrackerGroupIds.Add(group.Id);
                session.AddNewLocationDefinition(location);

                var reference = new CameraReferenceViewModel();
                reference.ReloadData();
                var column = reference.CameraReferenceColumns.Single().LocationDefinition;
                Assert.Equal("Front Left Wheel", column.NameStr);
                Assert.Equal(group.Id, column.TrackerGroups.Single().TrackerGroup.Id);

                column.ReferenceType = TrackerGroupReferenceType.Dynamic;
                var saved = LoadSaved(session).LocDefinitions.Single();
                Assert.Equal(TrackerGroupReferenceType.Dynamic, saved.ReferenceType);
                Assert.Equal(Matrix4x4.Identity, saved.ReferenceTransform);

                var holder = new ReferenceTypeHolder(saved.ReferenceType);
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

        // Job 17
        [Fact]
        public void Job17_NoiseTestSamplesEachTrackerOnceTheGroupPoseChanges()
        {
            new App();
            var session = Activate(new Session("LiveTest_" + Guid.NewGuid().ToString("N")));
            var group = AddFreeFormGroup(new Vector3(0, 0, 0));
            var tracker = App.Trackers.Single(t => t.Id == group.ListOfTrackerID[0]);
            session.ActiveAcquisition.TrackerCollection.Add(tracker);
            group.TrackerGroupFound = true;

            var moved = Task.Run(() =>
            {
                Thread.Sleep(200);
                tracker.CurrentTransformation = Matrix4x4.CreateTranslation(7, 8, 9);
                group.FinalTransformation = Matrix4x4.CreateTranslation(1, 1, 1);
            });
            var result = new Sampler(session.ActiveAcquisition).TakeNoiseMeasurement(TimeSpan.FromSeconds(1), group, null, 1);
            moved.Wait();

            var sample = result.TrackerTrackerPositions[tracker.Id].Single();
            Assert.Equal((7.0, 8.0, 9.0), (sample.X, sample.Y, sample.Z));
        }
    }
}
