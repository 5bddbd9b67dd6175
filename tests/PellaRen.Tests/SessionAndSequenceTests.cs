/*
 * Checks the session and sequence workflows by calling the model methods that the setup view
 * models call, then reading back the XML files they write under App.SESSIONS_PATH and
 * App.PROCEDURES_PATH. Sessions are created, renamed, archived on delete, have a location
 * unchecked and have a procedure removed. Procedures are saved, reordered, renamed, copied and
 * deleted, and their measurement renames reach session entries. The tests share the static
 * App.Sessions and App.Procedures lists, so several clear them first. Tests that write files
 * remove them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PellaRen.Common;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.SessionSetup;
using Xunit;

namespace PellaRen.Tests
{
    public class SessionAndSequenceTests
    {
        // SessionSetupViewModel's commands name MainViewModel or DXMessageBox, so its steps run here as it calls them
        [Fact]
        public void SessionIsCreatedRenamedGivenAHeaderAndDeleted()
        {
            BehindTheLicence.Start();
            // Clearing App.Sessions and adding Job3 Taken fixes the names that GetUniqueName
            // checks, and with that list it is expected to give Job3 2.
            App.Sessions.Clear();
            App.Sessions.Add(new Session("Job3 Taken"));
            var session = new Session(NameUtilities.GetUniqueName("Job3", App.Sessions.Select(s => s.Name).ToList(), true));
            string renamed = "Job3 Renamed " + Guid.NewGuid();
            try
            {
                Assert.Equal("Job3 2", session.Name);
                Assert.True(session.Save());
                App.Sessions.Add(session);
                // The candidate is trimmed and its [2] suffix dropped before a case-insensitive
                // comparison, so it clashes with Job3 Taken; the next name is accepted despite its
                // trailing space.
                var rename = new SessionRenameWindowViewModel(session.Name, App.Sessions.Select(s => s.Name).ToList()) { CurrentName = " job3 taken [2]" };
                Assert.Equal("job3 taken is already in use.", rename.ValidateName().Item2);
                rename.CurrentName = renamed + " ";
                Assert.True(rename.ValidateName().Item1);

                // Setting Name is expected to move the session folder and Vin is stored in upper
                // case; HeaderData is saved by its setter, since no Save call comes before the
                // reload.
                _ = new SessionViewModel(session) { Name = NameUtilities.CleanName(rename.CurrentName), Vin = "wba123" };
                session.HeaderData = new byte[] { 1, 2, 3 };
                var reloaded = new FileManager().LoadFromXml<Session>(Path.Combine(App.SESSIONS_PATH, renamed, App.SESSIONS_FILE_NAME));
                Assert.Equal((renamed, "WBA123", session.Id), (reloaded.Name, reloaded.Vin, reloaded.Id));
                Assert.Equal(new byte[] { 1, 2, 3 }, reloaded.HeaderData);
                Assert.False(Directory.Exists(Path.Combine(App.SESSIONS_PATH, "Job3 2")));

                // Delete moves the session into the archive folder, so the live folder is gone
                // while the archived session file remains.
                Assert.True(session.Delete());
                Assert.False(Directory.Exists(Path.Combine(App.SESSIONS_PATH, renamed)));
                Assert.True(File.Exists(Path.Combine(App.SESSIONS_ARCHIVE_PATH, renamed, App.SESSIONS_FILE_NAME)));
            }
            finally
            {
                // Whichever step failed, every folder the session may occupy is removed: the first
                // name, the renamed one and the archive copy.
                foreach (var dir in new[] { Path.Combine(App.SESSIONS_PATH, "Job3 2"), Path.Combine(App.SESSIONS_PATH, renamed), Path.Combine(App.SESSIONS_ARCHIVE_PATH, renamed) })
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                BehindTheLicence.Leave();
            }
        }

        // Adding a location or a procedure is refused by the licence or names MainViewModel, so those steps run as the view model calls them
        [Fact]
        public void SessionLocationIsUncheckedAndItsProcedureRemoved()
        {
            BehindTheLicence.Start();
            var session = new Session("Job4 " + Guid.NewGuid());
            var procedure = new Procedure("Job4 Sequence");
            procedure.MeasurementNames.AddRange(new[] { "A", "B" });
            App.Procedures.Clear();
            App.Procedures.Add(procedure);
            try
            {
                var vm = new SessionViewModel(session);
                var engine = new LocationDefinition { LocationName = LocationEnum.Engine };
                vm.LocationDefinitions.Add(new LocationDefinitionViewModel(engine));
                session.AddNewLocationDefinition(engine);
                Assert.True(vm.IsEngineChecked);
                Assert.Single(session.ActiveLocations);

                // Passing Engine to UpdateLocationsCommand unchecks it, so the location leaves the
                // active list and the saved file keeps it only among the inactive definitions.
                vm.UpdateLocationsCommand.Execute(LocationEnum.Engine);
                var reloaded = new FileManager().LoadFromXml<Session>(Path.Combine(App.SESSIONS_PATH, session.Name, App.SESSIONS_FILE_NAME));
                Assert.False(vm.IsEngineChecked);
                Assert.Empty(session.ActiveLocations);
                Assert.Equal((0, LocationEnum.Engine), (reloaded.LocDefinitions.Count, reloaded.InactiveLocDefinitions.Single().LocationName));

                session.ActiveProcedures.Add(procedure);
                // Besides one template for each measurement of the procedure, a test A from
                // another procedure is added, so the removal can be seen to spare it.
                procedure.MeasurementNames.ForEach(m => session.ActiveMeasurementNames.Add(new ProcMeasTemplate(procedure.Name, m)));
                session.ActiveMeasurementNames.Add(new ProcMeasTemplate("Other", "A"));
                // Removal takes the procedure name and drops that procedure with its templates
                // only; the Other entry with the same test name A stays.
                vm.RemoveProcedureFromSession.Execute(procedure.Name);
                Assert.Empty(vm.ActiveProcedures);
                Assert.Equal("Other", session.ActiveMeasurementNames.Single().ProcedureName);
            }
            finally
            {
                if (Directory.Exists(Path.Combine(App.SESSIONS_PATH, session.Name)))
                    Directory.Delete(Path.Combine(App.SESSIONS_PATH, session.Name), true);
                BehindTheLicence.Leave();
            }
        }

        // The add, remove and rename commands name DXMessageBox, so they run as the commands call ProcedureViewModel
        [Fact]
        public void SequenceMeasurementsAreAddedMovedRenamedRemovedAndTheSequenceCopiedAndRemoved()
        {
            App.Procedures.Clear();
            App.Sessions.Clear();
            string name = NameUtilities.GetUniqueName("Job5", App.Procedures.Select(p => p.Name).ToList(), true) + " " + Guid.NewGuid();
            App.Procedures.Add(new Procedure(name));
            var setup = new ProcedureSetupViewModel();
            setup.SelectedProcedure = setup.Procedures.Single();
            // copy starts empty; CopyProcedure fills it and saves it as Copy of plus the source
            // name, so the finally block can remove it.
            var copy = new Procedure("");
            var path = Path.Combine(App.PROCEDURES_PATH, name + ".xml");
            try
            {
                Assert.True(setup.SelectedProcedure.AddProcedure());
                foreach (var test in new[] { "A", "B", "C" })
                    setup.SelectedProcedure.AddMeasurement(test);
                setup.SelectedMeasurementName = setup.SelectedProcedure.MeasurementNames[2];
                // With A, B and C present and C selected, moving up gives A, C, B.
                setup.MoveMeasurement_VM(ProcedureViewModel.MoveMeasurementDirection.Up);
                setup.SelectedProcedure.MeasurementNames[0].Name = "D";
                // The displayed name is changed first, then RenameMeasurement gets the new name D
                // and the old name A; removing index 2 then drops B, leaving D, C in memory and on
                // disk.
                setup.SelectedProcedure.RenameMeasurement("D", "A");
                setup.SelectedProcedure.RemoveMeasurement(setup.SelectedProcedure.MeasurementNames[2]);

                Assert.Equal(new[] { "D", "C" }, setup.SelectedProcedure.MeasurementNames.Select(m => m.Name));
                Assert.Equal(new[] { "D", "C" }, new FileManager().LoadFromXml<Procedure>(path).MeasurementNames);

                Assert.True(copy.CopyProcedure(setup.SelectedProcedure.Procedure));
                var copied = new FileManager().LoadFromXml<Procedure>(Path.Combine(App.PROCEDURES_PATH, "Copy of " + name + ".xml"));
                Assert.Equal(new[] { "D", "C" }, copied.MeasurementNames);

                // RemoveProcedure deletes the file; the finally block repeats the deletion in case
                // the test stopped earlier.
                setup.SelectedProcedure.RemoveProcedure();
                Assert.False(File.Exists(path));
            }
            finally
            {
                File.Delete(path);
                copy.RemoveProcedure();
            }
        }

        // Sessions and measurements saved by the program are reloaded as the start loads them: locations kept, measurements newest first
        [Fact]
        public void SavedSessionReloadsWithItsLocationsAndMeasurementsNewestFirst()
        {
            var session = new Session("Saved " + Guid.NewGuid());
            session.LocDefinitions.Add(new LocationDefinition { LocationName = LocationEnum.FrontLeftWheel });
            string sessionPath = Path.Combine(App.SESSIONS_PATH, session.Name);
            try
            {
                Assert.True(session.Save());
                // The older measurement carries RecordingTime 4 and the newer one a comment, so
                // the reload order can be checked from either end.
                Assert.True(new Measurement("Seq_Old") { RecordedAt = new DateTime(2024, 1, 1), RecordingTime = 4 }.Save(sessionPath));
                Assert.True(new Measurement("Seq_New") { RecordedAt = new DateTime(2025, 1, 1), Comments = "ok" }.Save(sessionPath));

                var reloaded = new FileManager().LoadFromXml<Session>(Path.Combine(sessionPath, App.SESSIONS_FILE_NAME));
                // LoadMeasurementInfo is expected to fill ActiveMeasurements newest RecordedAt
                // first, and GetMeasurementName gives the part after Seq_.
                reloaded.LoadMeasurementInfo();
                Assert.Equal(LocationEnum.FrontLeftWheel, reloaded.LocDefinitions.Single().LocationName);
                Assert.Equal(new[] { "New", "Old" }, reloaded.ActiveMeasurements.Select(m => m.GetMeasurementName()));
                Assert.Equal(("ok", 4.0), (reloaded.ActiveMeasurements.First().Comments, reloaded.ActiveMeasurements.Last().RecordingTime));
            }
            finally
            {
                Directory.Delete(sessionPath, true);
            }
        }

        // Procedure rules: the default flag comes from the name on load, a rename moves the file, a measurement rename reaches only this sequence's session entries
        [Fact]
        public void ProcedureFileFollowsItsNameAndMeasurementRenamesReachItsSessionEntries()
        {
            var procedure = new Procedure("Rules " + Guid.NewGuid(), true);
            string renamed = procedure.Name + " renamed";
            var session = new Session("Rules");
            // This entry already uses the name the procedure will be renamed to, so after the
            // rename it belongs to this sequence while the Other entry does not.
            session.ActiveMeasurementNames.Add(new ProcMeasTemplate(renamed, "Lap"));
            session.ActiveMeasurementNames.Add(new ProcMeasTemplate("Other", "Lap"));
            App.Sessions.Clear();
            // The rename is expected to reach session entries through App.Sessions, which
            // therefore holds only this session.
            App.Sessions.Add(session);
            try
            {
                Assert.True(procedure.AddMeasurement("Lap"));
                string oldName = procedure.Name;
                // RenameProcedure takes the new name first; the old file must be gone, and the new
                // one is read back below, reporting false for the true passed at creation.
                Assert.True(procedure.RenameProcedure(renamed, oldName));
                Assert.False(File.Exists(Path.Combine(App.PROCEDURES_PATH, oldName + ".xml")));

                // Renaming Lap to Run changes the procedure file and the matching session entry,
                // leaving Other's Lap unchanged.
                Assert.True(procedure.RenameMeasurement("Run", "Lap"));
                var reloaded = new FileManager().LoadFromXml<Procedure>(Path.Combine(App.PROCEDURES_PATH, renamed + ".xml"));
                Assert.Equal((false, "Run"), (reloaded.IsDefaultProcedure.Value, reloaded.MeasurementNames.Single()));
                Assert.Equal(new[] { "Run", "Lap" }, session.ActiveMeasurementNames.Select(t => t.MeasurementName));
            }
            finally
            {
                procedure.RemoveProcedure();
            }
        }

        // NameUtilities: unique names take the highest number plus one, names clash without regard to case, the previous name may stay
        [Fact]
        public void NameUtilitiesMakeUniqueNamesAndValidateRenames()
        {
            // Unique names take the number after the highest, not the first gap: 3 and 7 give 8,
            // and an empty list gives 1; with the flag false no space is added, so Tracker gives
            // Tracker2.
            Assert.Equal("New Test 1", NameUtilities.GetUniqueName("New Test", new List<string>()));
            Assert.Equal("New Test 8", NameUtilities.GetUniqueName("New Test", new List<string> { "New Test 3", "New Test 7", "Lap" }));
            Assert.Equal("Tracker2", NameUtilities.GetUniqueName("Tracker", new List<string> { "Tracker" }, false));

            var names = new List<string> { "Probe", "Wheel" };
            // Names clash regardless of case, so PROBE is refused.
            Assert.False(NameUtilities.ValidateName(names, "PROBE"));
            Assert.Equal((false, "The name cannot be empty."), NameUtilities.ValidateNameTuple(names, " ", "Probe").ToValueTuple());
            Assert.Equal((false, "wheel is already in use."), NameUtilities.ValidateNameTuple(names, "wheel", "Probe").ToValueTuple());
            // The previous name may be kept even in another case, since probe matches the old name
            // Probe.
            Assert.True(NameUtilities.ValidateNameTuple(names, "probe", "Probe").Item1);

            Assert.Equal("Lap", NameUtilities.CleanName("  Lap [3] "));
            // Only names with the same base count: Lap [3] is the highest, so the next is Lap [4],
            // while Laps [9] has another base and is ignored.
            Assert.Equal("Lap [4]", NameUtilities.GetUniqueIncrement("Lap [1]", new List<string> { "Lap [3]", "Lap", "Laps [9]" }));
        }
    }
}
