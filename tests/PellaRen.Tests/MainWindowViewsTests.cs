using System;
using System.Collections.Generic;
using System.Linq;
using PellaRen.Common;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using Xunit;

namespace PellaRen.Tests
{
    public class MainWindowViewsTests
    {
        // The Details tab's status box follows the flags its refresh re-reads: the group is found on its location.
        [Fact]
        public void DetailsTabAnnouncesAGroupsStatusWhenItIsFound()
        {
            new App();
            var group = new TrackerGroup("Details group", TrackerGroupType.FreeForm);
            App.AddTrackerGroup(group);
            var location = new LocationDefinition { LocationName = LocationEnum.Engine };
            location.TrackerGroupIds.Add(group.Id);
            var session = new Session("Details_" + Guid.NewGuid().ToString("N"));
            session.LocDefinitions.Add(location);
            BehindTheLicence.Activate(session);
            try
            {
                var details = new TrackerDetailsViewModel();
                details.ReloadData();
                var row = details.TrackerGroupStatusRows.Single();
                Assert.False(row.Status);
                var announced = new List<string>();
                row.PropertyChanged += (s, e) => announced.Add(e.PropertyName);

                group.TrackerGroupFound = true;
                // Picking the group in the tab's list refreshes the rows, as the tab's timer does.
                details.SelectedTrackerGroup = details.ActiveTrackerGroups.Single();

                Assert.True(row.Status);
                Assert.Contains(nameof(row.Status), announced);
            }
            finally
            {
                App.ActiveSession = null;
                App.TrackerGroups.Remove(group);
            }
        }
    }
}
