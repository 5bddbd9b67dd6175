/*
 * Tests startup, the active-session gate, the settings pages and the licence refusal against App's
 * statics and the settings file at App.SETTINGS_FILE_FULL_PATH. Each test that calls
 * BehindTheLicence.Start ends with Leave in a finally block. Three of the four tests delete the
 * settings file in finally, so the next test starts from defaults.
 */
using System;
using System.IO;
using System.Linq;
using PellaRen.Common;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using Xunit;

namespace PellaRen.Tests
{
    public class StartAndSettingsTests
    {
        // The start loads the scale settings through the shared settings view model, which derives the sort limit.
        [Fact]
        public void StartupRoutineBuildsFoldersAndLoadsSettingsSessionsAndSequences()
        {
            // The units and the stored sort quality of 500 are saved before startup, which must
            // load them back; the 500 comes back as 5 once the scale settings are loaded.
            new App().SetUnits("in");
            App.Current.SetNominalSortQuality(500);
            var session = new Session("Job1 " + Guid.NewGuid());
            var procedure = new Procedure("Job1 " + Guid.NewGuid());
            // Because of the short-circuit, the measurement is only added if the session saved.
            Assert.True(session.Save() && procedure.AddMeasurement("Lap"));
            // The session id is remembered so startup reopens this session.
            App.Current.SetLastSelSessId(session.Id);
            // The static lists are emptied so anything the assertions find must have come from
            // startup loading it from disk.
            App.Procedures.Clear();
            App.Sessions.Clear();
            Directory.CreateDirectory(@"C:\Users\Public\Documents\CalvoMex\PellaRen".Replace('\\', Path.DirectorySeparatorChar));
            var app = new App();
            // The started licence's AppManager is passed to the startup routine.
            var appManager = BehindTheLicence.Start();
            try
            {
                var splash = new SplashScreenViewModel();
                splash.StartupRoutine(app, appManager);

                Assert.True(Directory.Exists(App.COMMONTRACKEDOBJECTS_PATH));
                Assert.Equal("in", app.Units);
                // Progress ends at 7 with the launching message.
                Assert.Equal((7, "Launching Software..."), (splash.LoadProgress, splash.LoadMessage));
                Assert.Equal(session.Id, App.ActiveSession.Id);
                // Startup puts the default sequence first, ahead of the saved procedure.
                Assert.Equal("Default Sequence", App.Procedures.First().Name);
                Assert.Equal(new[] { "Lap" }, App.Procedures.Single(p => p.Name == procedure.Name).MeasurementNames);

                new AppSettingsViewModel(app).LoadScaleSettings();
                Assert.Equal(5, app.ActualNominalSortQuality);
            }
            finally
            {
                // Cleanup removes the session folder, the procedure and the settings file, then
                // releases the licence.
                Directory.Delete(Path.Combine(App.SESSIONS_PATH, session.Name), true);
                procedure.RemoveProcedure();
                File.Delete(App.SETTINGS_FILE_FULL_PATH);
                BehindTheLicence.Leave();
            }
        }

        // MainViewModel.ChangeView (not loadable under Mono) opens only Session and Advanced while App.ActiveSession is null; this setter is the gate
        [Fact]
        public void ActiveSessionGateOpensOnceRemembersTheSessionAndCloses()
        {
            new App();
            BehindTheLicence.Start();
            App.ActiveSession = null;
            var session = new Session("Job2");
            int changes = 0;
            EventHandler count = (s, e) => changes++;
            App.ActiveSessionChanged += count;
            try
            {
                // Setting the same session twice raises the event once, because a repeated
                // assignment is ignored.
                App.ActiveSession = session;
                App.ActiveSession = session;
                Assert.Equal(1, changes);
                // The setter writes the session id into the settings file as LastSelectedSession.
                Assert.Equal(session.Id, new FileManager().LoadFromXml<App>(App.SETTINGS_FILE_FULL_PATH).LastSelectedSession);

                App.ActiveSession = null;
                Assert.Equal(2, changes);
                Assert.Null(App.ActiveSession);
            }
            finally
            {
                // The event is static, so the handler is removed to keep it from counting changes
                // in other tests.
                App.ActiveSessionChanged -= count;
                File.Delete(App.SETTINGS_FILE_FULL_PATH);
                BehindTheLicence.Leave();
            }
        }

        // AdvancedSettingsViewModel holds a MainViewModel field and cannot load under Mono; its settings pages can
        [Fact]
        public void SettingsPagesSaveClampedTolerancesDefaultsAndDropADisconnectedCalibrationPair()
        {
            var app = new App();
            Directory.CreateDirectory(@"C:\Users\Public\Documents\CalvoMex\PellaRen".Replace('\\', Path.DirectorySeparatorChar));
            // A hardware interface is created from the last camera size only when none exists.
            if (App.HardwareInterface == null)
                AppManager.AssignAndInitializeHardwareInterface(HardwareInterface.CreateAndReturnHWInterface(app.LastCamWidth, app.LastCamHeight), false);
            App.CameraPairs.Clear();
            App.CameraPairs.Add(new CameraPair());
            // One default-constructed pair is made the calibration pair, so the reload below has
            // something to drop.
            App.SelectedCalibCamPair = App.CameraPairs.Single();
            try
            {
                var environment = new EnvironmentSettingsViewModel(app);
                var settings = environment.AppSettingsViewModel;
                string shownUnits = null;
                // The handler records Units when the view model raises its change, which shows the
                // binding is notified.
                settings.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(settings.Units)) shownUnits = settings.Units; };
                settings.Units = "in";
                Assert.Equal("in", shownUnits);
                settings.ImageTolerance = 0.7;
                settings.FailedRecTimeTolerance = 5000;
                settings.MissedSamplesTolerance = -3;
                settings.SetDefaultCommand.Execute(null);

                var saved = new FileManager().LoadFromXml<App>(App.SETTINGS_FILE_FULL_PATH);
                // The saved tolerances are limited: 5000 becomes 3600 and -3 becomes 0, while 0.7
                // is kept.
                Assert.Equal((0.7, 3600, 0.0), (saved.ImageTol, saved.FailedRecTimeTolerance, saved.MissedSamplesTolerance));
                Assert.Equal((0.2, 4.0, 0.012, 1.1), (saved.MinBlobScale, saved.MaxBlobScale, saved.LowerExposureLimit, saved.UncertainSortQuality));

                // Reloading drops the pair, leaves index -1 and clears App.SelectedCalibCamPair.
                environment.ReloadData();
                Assert.Empty(environment.CameraPairs);
                Assert.Equal(-1, environment.SelCalibCamPairIndex);
                Assert.Null(App.SelectedCalibCamPair);
            }
            finally
            {
                App.CameraPairs.Clear();
                File.Delete(App.SETTINGS_FILE_FULL_PATH);
            }
        }

        // The licence refusal: AppManager is not built, and with no enabled feature no location is allowed
        [Fact]
        public void LicenceRefusalStopsTheAppManagerAndAllowsNoLocation()
        {
            // With no licence started, the AppManager constructor throws and Current stays null.
            BehindTheLicence.Leave();
            Assert.Throws<InvalidOperationException>(() => new AppManager(null));
            Assert.Null(AppManager.Current);

            var appManager = BehindTheLicence.Start();
            try
            {
                // With no feature enabled, the number of allowed locations is zero.
                Assert.Equal(0, appManager.GetNumberOfAllowedLocations());
                var session = new Session("Licence");
                session.LocDefinitions.Add(new LocationDefinition { LocationName = LocationEnum.Engine });
                session.LocDefinitions.Add(new LocationDefinition { LocationName = LocationEnum.RearLeftWheel });
                // CheckLicense moves every location to the inactive list, in reverse order of
                // adding: RearLeftWheel first, then Engine.
                session.CheckLicense();
                Assert.Empty(session.LocDefinitions);
                Assert.Equal(new[] { LocationEnum.RearLeftWheel, LocationEnum.Engine }, session.InactiveLocDefinitions.Select(l => l.LocationName).ToArray());
            }
            finally
            {
                BehindTheLicence.Leave();
            }
        }
    }
}
