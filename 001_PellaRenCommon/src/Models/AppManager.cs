/*
 * AppManager builds the application's managers, runs the startup load, and can later reload the
 * data. The constructor allows only one instance. It creates the file manager, the TCP manager, an
 * IO messaging controller wrapped around that TCP manager, and a product checker. It then
 * publishes the instance through the static Current. InitializeApplication has to run after
 * construction. It creates the folders, loads or writes the settings, and starts the camera
 * hardware at the last saved resolution. It then fills the static App collections from XML files
 * through FileManager, reporting progress to a splash-screen callback. ReloadData refills most of
 * those collections and raises the static DatabaseChanged event.
 */
using DevExpress.Xpf.Core;
using EZMetrology.Debugging;
using CalvoMex.DRM;
using PellaRen.Common.Interfaces;
using PellaRen.Common.Managers;
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// The loaders treat bad input in different ways. Some catch the error, show a message while
    /// the window is blurred, and skip the file. LoadTrackers, LoadProcedures and the XML load in
    /// LoadCameraPairs catch nothing, so one unreadable file throws out of the whole load.
    /// </summary>
    public class AppManager
    {
        /* Fields */
        IMessageBoxService _messageBoxService;

        /* Properties */
        public FileManager FileManager { get; set; }
        /// <summary>
        /// Built around the same TCPManager instance that the TCPManager property exposes, so both
        /// share one connection manager.
        /// </summary>
        public IOMessagingController IOMessagingController { get; private set; }
        public TCPManager TCPManager { get; private set; }
        public ProductChecker ProductChecker { get; private set; }
        /// <summary>
        /// Stays null until a constructor has run to its end, because it is assigned only after
        /// every manager has been created and the license check has started.
        /// </summary>
        public static AppManager Current { get; private set; }
        /// <summary>
        /// These four flags are plain settable state. CloseApplication resets only the measuring,
        /// recording and importing flags.
        /// </summary>
        public bool AppIsMeasuring { get; set; }
        public bool AppIsProcessing { get; set; }
        public bool AppIsRecording { get; set; }
        public bool AppIsImporting { get; set; }

        /* Events */
        public static event EventHandler DatabaseChanged;

        /* Constructors */

        public AppManager(IMessageBoxService messageBoxService)
        {
            // The guard runs before any manager is created, so a second construction fails without
            // starting a second product checker. If a step below throws, Current stays null and
            // construction may be tried again.
            if (AppManager.Current != null)
                throw new InvalidOperationException("An instance of AppManager has already been created. There should only ever be one.");

            FileManager = new FileManager();

            TCPManager = new TCPManager();

            IOMessagingController = new IOMessagingController(TCPManager);

            // Links the license checker to this product.
            ProductChecker = new ProductChecker(Product.PellaRen, 0);

            // The key is checked once up front. The change handler is attached next, and only then
            // does continuous checking begin.
            ProductChecker.CheckKeyAtStart();

            ProductChecker.OnKeyChanged += KeyChanged;

            ProductChecker.StartContinuousCheck();

            // Current is published only after the product checker is running.
            AppManager.Current = this;

            // The loaders need the message box service. They run only from InitializeApplication
            // and ReloadData, which are called after construction, so the service is set by then.
            _messageBoxService = messageBoxService;
        }

        /* Methods */
        public void InitializeApplication(App app, SplashScreenViewModel.UpdateProgress progressCallback)
        {
            // One progress object is reused for the whole startup. Only its message changes, and
            // ProgressInc stays 1. The callback receives it seven times, from "Loading
            // Database..." through "Launching Software...".
            SplashScreenViewModel.ProgressEventParams progress = new SplashScreenViewModel.ProgressEventParams()
            {
                ProgressInc = 1,
                ProgressMessage = "Loading Database..."
            };

            // Create app file structure
            CreateAppFileStructure();

            // Load app settings
            if (System.IO.File.Exists(App.SETTINGS_FILE_FULL_PATH))
            {
                // Settings must be loaded before the hardware step, because LastCamWidth and
                // LastCamHeight from the file pick the camera resolution.
                LoadAppSettings(App.SETTINGS_FILE_FULL_PATH, app);
            }
            else
            {
                // On first start there is no settings file, so the current values of app are
                // written out. The next start then takes the load path.
                CreateAppSettings(App.SETTINGS_FILE_FULL_PATH, app);
            }

            // Connect hardware
            progressCallback(progress);
            // The "Loading Database..." report above is followed at once by this one, with no work
            // in between.
            progress.ProgressMessage = "Connecting cameras...";
            progressCallback(progress);
            // Uses the resolution that was just loaded, or the app's current values if the
            // settings file was only created.
            HardwareInterface hwInterface = HardwareInterface.CreateAndReturnHWInterface(app.LastCamWidth, app.LastCamHeight);
            // Passing true lets the new interface save its resolution during initialization.
            AssignAndInitializeHardwareInterface(hwInterface, true);

            // Load camera pairs
            progress.ProgressMessage = "Loading Camera Data...";
            progressCallback(progress);
            // Each camera pair directory is read and its calibration loaded before the pairs reach
            // App.
            var camPairs = LoadCameraPairs(App.CAMERA_CONFIG_PATH);
            App.AddCameraPairs(camPairs);

            // Load trackers
            progress.ProgressMessage = "Loading Tracker Data...";
            progressCallback(progress);
            // Trackers are loaded before sessions, which are compiled further down.
            var Trackers = LoadTrackers(App.TRACKERS_PATH);
            App.AddTrackers(Trackers);

            // Load tracker groups
            var TrackerGroups = LoadTrackerGroups(App.TRACKER_GROUPS_PATH);
            App.AddTrackerGroups(TrackerGroups);

            // Load calibration trackers
            var calibTrackers = LoadTrackers(App.CALIB_TRACKERS_PATH);
            App.AddCalibTrackers(calibTrackers);

            // Load Geometric Verification Tools
            var verifTools = LoadVerificationTools(App.VERIFICATION_TOOLS_PATH);
            App.AddVerifTools(verifTools);

            // If there are no gauges, save empty gauge file
            if (!verifTools.Any())
            {
                FileManager.SaveToXml(new VerificationTool(), Path.Combine(App.VERIFICATION_TOOLS_PATH, "empty.xml"));
            }

            // Load Procedures
            progress.ProgressMessage = "Loading Procedures Data...";
            progressCallback(progress);
            // The list comes back with a "Default Sequence" always at index 0, created in memory
            // if no file held one.
            var procedures = LoadProcedures(App.PROCEDURES_PATH);
            App.AddProcedures(procedures);

            // Load common Tracked Objects
            var cmnTOs = CommonTrackedObjects.LoadTrackedObjects();
            // Common tracked objects replace the previous set instead of being appended to it.
            App.ReplaceCommonTrackedObjects(cmnTOs);

            // Load Sessions
            progress.ProgressMessage = "Loading SessionData...";
            progressCallback(progress);
            var sessions = LoadSessions(App.SESSIONS_PATH, App.SESSIONS_FILE_NAME);
            // Every session loads its measurement info and compiles its active data after
            // trackers, groups, procedures and tracked objects are already in App. Only then are
            // the sessions added.
            foreach (var item in sessions)
            {
                item.LoadMeasurementInfo();
                item.CompileActiveData();
            }
            App.AddSessions(sessions);

            // Matches the saved LastSelectedSession against session Ids. If no session has that
            // Id, ActiveSession is left unchanged.
            var previousSessToSetActive = sessions.FirstOrDefault(s => s.Id == App.Current.LastSelectedSession);

            if (previousSessToSetActive != null)
                App.ActiveSession = previousSessToSetActive;

            // Launch finished
            progress.ProgressMessage = "Launching Software...";
            progressCallback(progress);
        }

        /// <summary>
        /// Directory.CreateDirectory also creates missing parents and does nothing for folders that
        /// already exist, so repeated starts are harmless.
        /// </summary>
        public void CreateAppFileStructure()
        {
            // All folders share one try block. The first failure skips the remaining folders, is
            // logged as an error and is not rethrown, so startup continues into the loaders.
            try
            {
                System.IO.Directory.CreateDirectory(App.CAMERA_CONFIG_PATH);
                System.IO.Directory.CreateDirectory(App.TRACKERS_PATH);
                System.IO.Directory.CreateDirectory(App.SESSIONS_PATH);
                System.IO.Directory.CreateDirectory(App.TRACKER_GROUPS_PATH);
                System.IO.Directory.CreateDirectory(App.PROCEDURES_PATH);
                System.IO.Directory.CreateDirectory(App.MEASUREMENT_EXPORTS_PATH);
                System.IO.Directory.CreateDirectory(App.CALIB_TRACKERS_PATH);
                System.IO.Directory.CreateDirectory(App.VERIFICATION_TOOLS_PATH);
                System.IO.Directory.CreateDirectory(App.TRACKER_CALIB_IMGS_PATH);
                System.IO.Directory.CreateDirectory(App.TRACKER_VERIFY_IMGS_PATH);
                System.IO.Directory.CreateDirectory(App.WTG_CALIB_IMGS_PATH);
                System.IO.Directory.CreateDirectory(App.WTG_VERIFY_IMGS_PATH);
                System.IO.Directory.CreateDirectory(App.SESSIONS_ARCHIVE_PATH);
                System.IO.Directory.CreateDirectory(App.COMMONTRACKEDOBJECTS_PATH);
            }
            catch (Exception e)
            {
                Logger.Log("Failed to create application directories", LogType.Error, e);
            }
        }

        /// <summary>
        /// Cameras are disconnected before the WPF application is asked to shut down.
        /// </summary>
        public void CloseApplication()
        {
            AppIsMeasuring = false;
            AppIsRecording = false;
            AppIsImporting = false;

            // Relies on App.HardwareInterface having been set by InitializeApplication or
            // AssignAndInitializeHardwareInterface.
            App.HardwareInterface.DisconnectAllCameras();

            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Data is fully reloaded before DatabaseChanged fires, so handlers see the new
        /// collections. They receive this as sender and null event args.
        /// </summary>
        public void ReloadData()
        {
            ReloadApplicationData();
            OnDatabaseChanged(null);
        }

        /// <summary>
        /// Feature ids 0 to 5 are checked in rising order, and each match overwrites the previous
        /// one, so the highest enabled id in that range wins. For example, enabled features {1, 3,
        /// 7} give 3, and none of 0 to 5 gives 0.
        /// </summary>
        public int GetNumberOfAllowedLocations()
        {
            int number = 0;
            if (ProductChecker.EnabledFeatures.Contains(0)) number = 0;
            if (ProductChecker.EnabledFeatures.Contains(1)) number = 1;
            if (ProductChecker.EnabledFeatures.Contains(2)) number = 2;
            if (ProductChecker.EnabledFeatures.Contains(3)) number = 3;
            if (ProductChecker.EnabledFeatures.Contains(4)) number = 4;
            if (ProductChecker.EnabledFeatures.Contains(5)) number = 5;

            return number;
        }

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnDatabaseChanged(EventArgs e)
        {
            EventHandler handler = DatabaseChanged;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// A whole App object is deserialized only to carry values. Just the properties listed
        /// below are copied onto the live instance, and any other property keeps its current value.
        /// </summary>
        void LoadAppSettings(string path, App app)
        {
            try
            {
                // A missing or malformed file throws here and is logged as fatal. The exception is
                // rethrown, which aborts InitializeApplication.
                App fromFile = FileManager.LoadFromXml<App>(path);
                app.Units = fromFile.Units;
                app.ImageTol = fromFile.ImageTol;
                app.CalibTol = fromFile.CalibTol;
                app.DefTol = fromFile.DefTol;
                app.OriginTol = fromFile.OriginTol;
                app.ImbalanceTol = fromFile.ImbalanceTol;
                app.RoiTol = fromFile.RoiTol;
                app.GraphSamplesSkip = fromFile.GraphSamplesSkip;
                app.FailedRecTimeTolerance = fromFile.FailedRecTimeTolerance;
                app.MissedSamplesTolerance = fromFile.MissedSamplesTolerance;
                app.SequenceControl = fromFile.SequenceControl;
                app.ReferenceAlignmentConvention = fromFile.ReferenceAlignmentConvention;
                app.Sphere = fromFile.Sphere;
                app.MultiCameraAlignment = fromFile.MultiCameraAlignment;
                app.AutoMoveToNextTest = fromFile.AutoMoveToNextTest;
                app.IOSettings = fromFile.IOSettings;
                app.IsFreezeEnabled = fromFile.IsFreezeEnabled;
                app.IsFreezeExposureSet = fromFile.IsFreezeExposureSet;
                app.IsFreezeRegionSet = fromFile.IsFreezeRegionSet;
                app.IsFreezeThresholdSet = fromFile.IsFreezeThresholdSet;
                app.UpperExposureLimit = fromFile.UpperExposureLimit;
                app.LowerExposureLimit = fromFile.LowerExposureLimit;
                app.LightCondition = fromFile.LightCondition;
                app.OfflineModeEnabled = fromFile.OfflineModeEnabled;
                app.SaveImagesAuto = fromFile.SaveImagesAuto;
                app.LastSelectedSession = fromFile.LastSelectedSession;
                app.MinBlobScale = fromFile.MinBlobScale;
                app.MaxBlobScale = fromFile.MaxBlobScale;
                app.MinDotScale = fromFile.MinDotScale;
                app.MaxDotScale = fromFile.MaxDotScale;
                app.ROIPaddingHeight = fromFile.ROIPaddingHeight;
                app.ROIPaddingWidth = fromFile.ROIPaddingWidth;
                app.LastCamHeight = fromFile.LastCamHeight;
                app.LastCamWidth = fromFile.LastCamWidth;
                app.PredictionTimeout = fromFile.PredictionTimeout;
                app.NominalSortQuality = fromFile.NominalSortQuality;
                app.UncertainSortQuality = fromFile.UncertainSortQuality;
            }
            catch (Exception e)
            {
                Logger.Log("Failed to load app settings from file.", LogType.Fatal, e);
                throw e;
            }
        }

        /// <summary>
        /// Serializes the whole live App instance to the settings path. A failure is logged as
        /// fatal and rethrown.
        /// </summary>
        void CreateAppSettings(string path, App app)
        {
            try
            {
                FileManager.SaveToXml(app, path);
            }
            catch (Exception e)
            {
                Logger.Log("Failed to create app settings file.", LogType.Fatal, e);
                throw e;
            }
        }

        /// <summary>
        /// Static, so a new interface can be swapped in without an AppManager instance.
        /// </summary>
        public static void AssignAndInitializeHardwareInterface(HardwareInterface newInterface, bool saveResolution = true)
        {
            HardwareInterface previousInterface = App.HardwareInterface;
            // The new interface is assigned before the old one is disposed, so
            // App.HardwareInterface never points at a disposed object. The old one is disposed
            // before the new one is initialized.
            App.HardwareInterface = newInterface;

            //Dispose of old hw interface
            if (previousInterface != null)
                previousInterface.Dispose();

            //Initialize new one
            App.HardwareInterface.Initialize(saveResolution);
        }

        void KeyChanged(object sender, LicenseChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// The file name is the tracker's Name plus ".xml" in the calibration trackers folder, so
        /// two trackers with the same name share one file. A save error is logged and swallowed.
        /// </summary>
        void SaveCalibrationTracker(Tracker calibrationTracker)
        {
            FileManager fileManager = new FileManager();
            var path = Path.Combine(App.CALIB_TRACKERS_PATH, calibrationTracker.Name + ".xml");
            try
            {
                fileManager.SaveToXml(calibrationTracker, path);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message, LogType.Error, e);
            }
        }

        /// <summary>
        /// Every subdirectory of path is treated as one camera pair whose settings live in
        /// settings.xml.
        /// </summary>
        IEnumerable<CameraPair> LoadCameraPairs(string path)
        {
            List<CameraPair> camPairsToReturn = new List<CameraPair>();
            var camPairDirs = Directory.EnumerateDirectories(path).ToList();

            foreach (var dir in camPairDirs)
            {
                if (File.Exists(Path.Combine(dir, "settings.xml")))
                {
                    // Deserialization and calibration loading are not wrapped in a try, so an
                    // error here ends the whole camera pair load.
                    CameraPair loadedCamPair = FileManager.LoadFromXml<CameraPair>(Path.Combine(dir, "settings.xml"));
                    loadedCamPair.LoadCalibrationFromFile();
                    camPairsToReturn.Add(loadedCamPair);
                }
                else
                {
                    // The blur is applied around the message call and removed after it. The folder
                    // is skipped and a warning is logged.
                    WindowsBlurringEffects.Blurr();
                    _messageBoxService.ShowMessage("Camera Pair Failed To Load", "Camera pair directory with no settings.xml file: " + dir);
                    Logger.Log("Camera pair directory with no settings.xml file: " + dir, LogType.Warning);
                    WindowsBlurringEffects.UnBlurr();
                }
            }

            return camPairsToReturn;
        }

        /// <summary>
        /// Each subdirectory of sessionsDir is one session whose file name is given by
        /// sessFileName.
        /// </summary>
        IEnumerable<Session> LoadSessions(string sessionsDir, string sessFileName)
        {
            List<Session> sessionsToReturn = new List<Session>();

            var sessions = Directory.EnumerateDirectories(sessionsDir);

            foreach (var sess in sessions)
            {
                var sessFilePath = Path.Combine(sess, sessFileName);

                if (File.Exists(sessFilePath))
                {
                    try
                    {
                        // A session file that fails to deserialize is reported to the user but not
                        // logged, and loading goes on with the next folder.
                        var loadedSess = FileManager.LoadFromXml<Session>(sessFilePath);
                        sessionsToReturn.Add(loadedSess);
                    }
                    catch (Exception)
                    {
                        WindowsBlurringEffects.Blurr();
                        _messageBoxService.ShowMessage("Invalid Session", "Failed to load File at " + sessFilePath);
                        WindowsBlurringEffects.UnBlurr();
                    }

                }
                else
                {
                    // A folder with no session file is only logged, with no message to the user.
                    Logger.Log("Session Directory with no sessiondata.xml file: " + sess, LogType.Warning);
                }
            }

            return sessionsToReturn;
        }

        /// <summary>
        /// Every file in the folder is deserialized as a Tracker, whatever its extension. There is
        /// no try, so one bad file aborts the whole load.
        /// </summary>
        IEnumerable<Tracker> LoadTrackers(string trackersDir)
        {
            List<Tracker> TrackersList = new List<Tracker>();

            var fileNames = Directory.EnumerateFiles(trackersDir);

            foreach (var fileName in fileNames)
            {
                var filePath = Path.Combine(trackersDir, fileName);
                var loadedTracker = FileManager.LoadFromXml<Tracker>(filePath);

                TrackersList.Add(loadedTracker);
            }

            return TrackersList;
        }

        /// <summary>
        /// A file that fails to load is reported as an outdated format, logged with its exception
        /// and skipped, so the remaining groups still load.
        /// </summary>
        IEnumerable<TrackerGroup> LoadTrackerGroups(string trackerGroupsDir)
        {
            List<TrackerGroup> TrackerGroupsList = new List<TrackerGroup>();
            var fileNames = Directory.EnumerateFiles(trackerGroupsDir);

            foreach (var fileName in fileNames)
            {
                var filePath = Path.Combine(trackerGroupsDir, fileName);
                try
                {
                    var loadedTracker = FileManager.LoadFromXml<TrackerGroup>(filePath);
                    TrackerGroupsList.Add(loadedTracker);
                }
                catch (Exception e)
                {
                    WindowsBlurringEffects.Blurr();
                    _messageBoxService.ShowMessage("Track Group Failed To Load", filePath + " is in an outdated format");
                    Logger.Log("Tracker Group is under outdated format", LogType.Error, e);
                    WindowsBlurringEffects.UnBlurr();
                }
            }

            return TrackerGroupsList;
        }

        /// <summary>
        /// Follows the same skip-and-report pattern as the tracker groups. An empty result here
        /// triggers the empty.xml write in InitializeApplication.
        /// </summary>
        IEnumerable<VerificationTool> LoadVerificationTools(string verifToolsDir)
        {
            List<VerificationTool> verifToolsList = new List<VerificationTool>();
            var fileNames = Directory.EnumerateFiles(verifToolsDir);

            foreach (var fileName in fileNames)
            {
                var filePath = Path.Combine(verifToolsDir, fileName);
                try
                {
                    var loadedTracker = FileManager.LoadFromXml<VerificationTool>(filePath);
                    verifToolsList.Add(loadedTracker);
                }
                catch (Exception e)
                {
                    WindowsBlurringEffects.Blurr();
                    _messageBoxService.ShowMessage("Verification Tool Failed To Load", filePath + " is an outdated format");
                    Logger.Log("Verification Tool is under outdated format", LogType.Error, e);
                    WindowsBlurringEffects.UnBlurr();
                }
            }

            return verifToolsList;
        }

        /// <summary>
        /// Gathers paths in two passes before loading anything. For each procedure name, it looks
        /// in sessDir/procedure, and every file in each subfolder there is a measurement candidate.
        /// A procedure with no folder is skipped.
        /// </summary>
        IEnumerable<Measurement> LoadMeasurementInfo(IEnumerable<string> procNames, string sessDir)
        {
            List<Measurement> ret = new List<Measurement>();

            List<string> measPaths = new List<string>();

            foreach (var proc in procNames)
            {
                List<string> procFolders = new List<string>();
                if (!System.IO.Directory.Exists(Path.Combine(sessDir, proc)))
                    continue;
                procFolders = System.IO.Directory.GetDirectories(Path.Combine(sessDir, proc)).ToList();

                foreach (var fold in procFolders)
                {
                    List<string> measFiles = new List<string>();
                    measFiles = System.IO.Directory.GetFiles(Path.Combine(sessDir, proc, fold)).ToList();
                    measPaths.AddRange(measFiles);
                }
            }

            foreach (var measFile in measPaths)
            {
                try
                {
                    // Failed measurement files are shown to the user but not logged, and are left
                    // out of the result.
                    var meas = FileManager.LoadFromXml<Measurement>(measFile);
                    ret.Add(meas);
                }
                catch (Exception)
                {
                    WindowsBlurringEffects.Blurr();
                    _messageBoxService.ShowMessage("Measurement Failed To Load", measFile + " failed to load");
                    WindowsBlurringEffects.UnBlurr();
                }
            }

            return ret;
        }

        /// <summary>
        /// Procedures whose name equals "Default Sequence", ignoring case, are inserted at the
        /// front. Others are appended in enumeration order. With the files A, "default sequence"
        /// and B, the list becomes [default sequence, A, B]. If two files match, the one read last
        /// ends up first.
        /// </summary>
        IEnumerable<Procedure> LoadProcedures(string proceduresDir)
        {
            List<Procedure> procList = new List<Procedure>();

            var fileNames = Directory.EnumerateFiles(proceduresDir);

            var defaultSeqExists = false;

            //Try and find the default sequence
            foreach (var fileName in fileNames)
            {
                var filePath = Path.Combine(proceduresDir, fileName);
                var loadedProc = FileManager.LoadFromXml<Procedure>(fileName);

                if (loadedProc.Name.Equals("Default Sequence", StringComparison.OrdinalIgnoreCase))
                {
                    procList.Insert(0, loadedProc);
                    defaultSeqExists = true;
                }
                else
                {
                    procList.Add(loadedProc);
                }
            }

            //If none was found, create one
            if (!defaultSeqExists)
            {
                Procedure procClass = new Procedure("Default Sequence", true);
                procClass.AddMeasurement("New Test 1");
                procList.Insert(0, procClass);
            }

            return procList;
        }

        /// <summary>
        /// Each collection is cleared only after its new contents have loaded, so a loader that
        /// throws leaves that collection's old contents in place. Unlike startup, calibration
        /// trackers, verification tools and settings are not reloaded, and measurements are loaded
        /// only here.
        /// </summary>
        void ReloadApplicationData()
        {
            //Load camera pairs
            var camPairs = LoadCameraPairs(App.CAMERA_CONFIG_PATH);
            App.CameraPairs.Clear();
            App.AddCameraPairs(camPairs);

            //Load trackers
            var Trackers = LoadTrackers(App.TRACKERS_PATH);
            App.Trackers.Clear();
            App.AddTrackers(Trackers);

            // Load tracker groups
            var TrackerGroups = LoadTrackerGroups(App.TRACKER_GROUPS_PATH);
            App.TrackerGroups.Clear();
            App.AddTrackerGroups(TrackerGroups);

            //Load procedures
            var procedures = LoadProcedures(App.PROCEDURES_PATH);
            App.Procedures.Clear();
            App.AddProcedures(procedures);

            //Load measurements
            var measurements = LoadMeasurementInfo(procedures.Select(p => p.Name), App.SESSIONS_PATH);
            App.Measurements.Clear();
            App.AddMeasurements(measurements);

            // Load common Tracked Objects
            var cmnTOs = CommonTrackedObjects.LoadTrackedObjects();
            App.ReplaceCommonTrackedObjects(cmnTOs);

            //Load sessions
            // As at start-up, sessions are compiled once the trackers and tracker groups they
            // link to are loaded; the active session then moves to its reloaded instance.
            var sessions = LoadSessions(App.SESSIONS_PATH, App.SESSIONS_FILE_NAME);
            foreach (var item in sessions)
            {
                item.LoadMeasurementInfo();
                item.CompileActiveData();
            }
            App.Sessions.Clear();
            App.AddSessions(sessions);
            // The active session is switched to the reloaded instance with the same Id. For
            // example, if session 7 was active and its folder is gone, ActiveSession becomes null.
            if (App.ActiveSession != null)
                App.ActiveSession = sessions.FirstOrDefault(s => s.Id == App.ActiveSession.Id);
        }
    }

}
