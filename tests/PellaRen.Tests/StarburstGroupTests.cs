using System.Collections.Generic;
using System.IO;
using System.Linq;
using PellaRen.Common;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using SMR.CV;
using Xunit;
using Point3D = SMR.CV.Point3D;

namespace PellaRen.Tests
{
    public class StarburstGroupTests
    {
        // Acquisition's prediction (its frame loop names MainViewModel, which Mono cannot load) reads a sorted starburst
        // group's first cone and starburst order, also while the group is being calibrated: a new group, saved and loaded
        // as the start loads it, answers an empty cone and no order; a calibrated one orders its trackers by angle.
        [Fact]
        public void StarburstGroupAnswersThePredictionBeforeAndAfterItsCalibration()
        {
            new App();
            App.ActiveSession = null;
            var group = new TrackerGroup(NameUtilities.GetUniqueName("Wheel Tracker Group", App.TrackerGroups.Select(tg => tg.Name).ToList(), true), TrackerGroupType.StructuredStarburst);
            Assert.True(group.Save());
            var loaded = new FileManager().LoadFromXml<TrackerGroup>(Path.Combine(App.TRACKER_GROUPS_PATH, group.Name + ".xml"));

            Assert.Empty(loaded.ConeDefinition[0]);
            Assert.Empty(loaded.GetStarburstOrder());

            loaded.ConeDefinition = new List<PointCollection> { new PointCollection(new[] { new Point3D(0, 1, 0), new Point3D(-1, 0, 0), new Point3D(1, 0, 0), new Point3D(0, -1, 0) }) };
            Assert.Equal(new[] { 3, 2, 0, 1 }, loaded.GetStarburstOrder());

            foreach (var tracker in App.Trackers.Where(t => group.ListOfTrackerID.Contains(t.Id)).ToList())
            {
                Assert.True(tracker.Delete());
                App.Trackers.Remove(tracker);
            }
            Assert.True(group.Delete());
        }
    }
}
