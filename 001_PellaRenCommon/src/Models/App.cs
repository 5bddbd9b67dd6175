/*
 * Holds the program's shared state and its saved environment settings in one class. Static
 * collections hold the loaded trackers, tracker groups, calibration trackers, verification tools,
 * camera pairs, sessions, procedures and measurements. The Add, Get and Delete helpers fill these,
 * look items up by case-insensitive name, barcode or id, and replace them. The constructor applies
 * the theme, publishes the instance through Current and loads default settings; each Set method
 * then changes one setting and writes the whole instance to the settings XML file through Save.
 * Deserialization callbacks fill in defaults for members the file lacks, and the ActiveSession
 * setter checks the session's license, records its id in the settings and raises
 * ActiveSessionChanged.
 */
using System;
using PellaRen.Common.ViewModels.Enums;
using System.Windows;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Xpf.Core;
using PellaRen.Common.Managers;
using SMR.CV;
using IO.MotionCommLib;
using EZMetrology.Debugging;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// Only members marked DataMember belong to the data contract. The static collections, paths
    /// and lists, and unmarked instance properties such as EnvironmentType, SessionType and
    /// ActualNominalSortQuality, are not part of it.
    /// </summary>
    [DataContract(Namespace = "")]
    public class App
    {
        #region PRIVATE MEMBERS
        /// <summary>
        /// Each static collection is shared by the whole process and starts empty. The Delete
        /// helpers assign a new filtered list to the field, so a reference to the collection taken
        /// before a delete still holds the removed items.
        /// </summary>
        private static ICollection<Tracker> _trackers = new List<Tracker>();
        private static ICollection<TrackerGroup> _trackerGroups = new List<TrackerGroup>();
        private static ICollection<Tracker> _calibTrackers = new List<Tracker>();
        private static ICollection<VerificationTool> _verifTools = new List<VerificationTool>();
        private static ICollection<CameraPair> _cameraPairs = new List<CameraPair>();
        private static ICollection<Session> _sessions = new List<Session>();
        private static ICollection<Procedure> _procedures = new List<Procedure>();
        private static ICollection<Measurement> _measurements = new List<Measurement>();
        // The themes SetSelectedTheme can apply: the one the start applies.
        private static ICollection<string> _themes = new List<string> { "EZMDark2" };
        /// <summary>
        /// The setter assigns this without locking; only the getter touches hardwareInterfaceLock.
        /// </summary>
        private static HardwareInterface _hardwareInterface;
        /// <summary>
        /// Backing field for ActiveSession; the shown code reads and writes it only through that
        /// property.
        /// </summary>
        private static Session _activeSession;
        /// <summary>
        /// Joined onto APP_FULL_PATH to form SETTINGS_FILE_FULL_PATH, the file Save writes to.
        /// </summary>
        private const string SETTINGS_FILE_NAME = "EnvironmentSettings.xml";
        #endregion

        #region PUBLIC PROPERTIES
        /// <summary>
        /// Returns whichever list object the field holds now; after DeleteTracker that is a new
        /// instance.
        /// </summary>
        public static ICollection<Tracker> Trackers
        {
            get
            {
                return _trackers;
            }
        }

        public static ICollection<TrackerGroup> TrackerGroups
        {
            get
            {
                return _trackerGroups;
            }
        }

        public static ICollection<Tracker> CalibTrackers
        {
            get
            {
                return _calibTrackers;
            }
        }

        public static ICollection<VerificationTool> VerifTools
        {
            get
            {
                return _verifTools;
            }
        }

        public static ICollection<CameraPair> CameraPairs
        {
            get
            {
                return _cameraPairs;
            }
        }

        public static ICollection<Session> Sessions
        {
            get
            {
                return _sessions;
            }
        }

        public static ICollection<Procedure> Procedures
        {
            get
            {
                return _procedures;
            }
        }

        public static ICollection<Measurement> Measurements
        {
            get
            {
                return _measurements;
            }
        }

        /// <summary>
        /// A plain auto-property; ReplaceCommonTrackedObjects assigns it the same way.
        /// </summary>
        public static CommonTrackedObjects CommonTrackedObjects { get; set; }

        public static ICollection<string> Themes
        {
            get
            {
                return _themes;
            }
        }

        public static HardwareInterface HardwareInterface
        {
            get
            {
                // The empty lock body makes the getter wait while another thread holds
                // hardwareInterfaceLock. It releases the lock before reading the field.
                lock (hardwareInterfaceLock)
                {
                }

                return _hardwareInterface;
            }
            set
            {
                _hardwareInterface = value;
            }
        }
        #endregion

        #region PUBLIC METHODS
        /// <summary>
        /// Compares the string form of each tracker's Name with trackerName, ignoring case, so "T1"
        /// finds a tracker named "t1". Returns the first match, or the type's default when nothing
        /// matches, so a duplicate name after the first is never returned.
        /// </summary>
        public static Tracker GetTracker(string trackerName)
        {
            return Trackers.FirstOrDefault(t => t.Name.ToString().Equals(trackerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keeps every tracker whose name differs ignoring case, so all duplicates of the name go
        /// at once. An unknown name leaves the contents as they were but still replaces the list
        /// object.
        /// </summary>
        public static void DeleteTracker(string trackerName)
        {
            _trackers = Trackers.Where(t => !t.Name.ToString().Equals(trackerName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// There is no duplicate check; the same tracker or name can be added twice.
        /// </summary>
        public static void AddTracker(Tracker tracker)
        {
            Trackers.Add(tracker);
        }

        public static void AddCalibTracker(Tracker calibTracker)
        {
            CalibTrackers.Add(calibTracker);
        }

        public static void AddVerifTool(VerificationTool verifTool)
        {
            VerifTools.Add(verifTool);
        }

        /// <summary>
        /// Adds in enumeration order through AddTracker; a null sequence throws before anything is
        /// added.
        /// </summary>
        public static void AddTrackers(IEnumerable<Tracker> trackers)
        {
            foreach (Tracker t in trackers)
            {
                AddTracker(t);
            }
        }

        /// <summary>
        /// Adds directly to CalibTrackers, with the same effect as calling AddCalibTracker for each
        /// item.
        /// </summary>
        public static void AddCalibTrackers(IEnumerable<Tracker> calibTrackers)
        {
            foreach (Tracker t in calibTrackers)
            {
                CalibTrackers.Add(t);
            }
        }

        public static void AddVerifTools(IEnumerable<VerificationTool> verifTools)
        {
            foreach (VerificationTool t in verifTools)
            {
                VerifTools.Add(t);
            }
        }

        /// <summary>
        /// Matches Barcode ignoring case and returns the first hit, or the default when none
        /// matches. Equals is called on each group's Barcode, so that value must be non-null for
        /// the scan to pass it.
        /// </summary>
        public static TrackerGroup GetTrackerGroup(string trackerGroupBarcode)
        {
            return TrackerGroups.FirstOrDefault(t => t.Barcode.Equals(trackerGroupBarcode, StringComparison.OrdinalIgnoreCase));
        }

        public static void AddTrackerGroup(TrackerGroup trackerGroups)
        {
            TrackerGroups.Add(trackerGroups);
        }

        public static void AddTrackerGroups(IEnumerable<TrackerGroup> trackerGroups)
        {
            foreach (TrackerGroup t in trackerGroups)
            {
                AddTrackerGroup(t);
            }
        }

        /// <summary>
        /// Appends with no duplicate check, like the other Add helpers.
        /// </summary>
        public static void AddMeasurement(Measurement measurement)
        {
            Measurements.Add(measurement);
        }

        public static void AddMeasurements(IEnumerable<Measurement> measurements)
        {
            foreach (Measurement m in measurements)
            {
                AddMeasurement(m);
            }
        }

        /// <summary>
        /// Uses the same replacement pattern as DeleteTracker: every group whose barcode equals the
        /// argument ignoring case is dropped, and the field gets a new list.
        /// </summary>
        public static void DeleteTrackerGroup(string trackerGroupBarcode)
        {
            _trackerGroups = TrackerGroups.Where(t => !t.Barcode.Equals(trackerGroupBarcode, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Sessions added here are the ones SetAllowFreeze walks when freezing is turned off.
        /// </summary>
        public static void AddSession(Session session)
        {
            Sessions.Add(session);
        }

        public static void AddSessions(IEnumerable<Session> loadedSessions)
        {
            foreach (Session session in loadedSessions)
            {
                AddSession(session);
            }
        }

        /// <summary>
        /// Matches on the string form of Id, ignoring case, so the id written in upper or lower
        /// case finds the same pair.
        /// </summary>
        public static CameraPair GetCameraPair(string cameraPairId)
        {
            return CameraPairs.FirstOrDefault(cp => cp.Id.ToString().Equals(cameraPairId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes every pair whose Id string equals cameraId ignoring case and stores the result
        /// as a new list.
        /// </summary>
        public static void DeleteCameraPair(string cameraId)
        {
            _cameraPairs = CameraPairs.Where(cp => !cp.Id.ToString().Equals(cameraId, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public static void AddCameraPair(CameraPair cameraPair)
        {
            CameraPairs.Add(cameraPair);
        }

        public static void AddCameraPairs(IEnumerable<CameraPair> cameraPairs)
        {
            foreach (CameraPair cp in cameraPairs)
            {
                AddCameraPair(cp);
            }
        }

        public static void AddProcedure(Procedure procedure)
        {
            Procedures.Add(procedure);
        }

        public static void AddProcedures(IEnumerable<Procedure> procedures)
        {
            foreach (Procedure p in procedures)
            {
                AddProcedure(p);
            }
        }

        /// <summary>
        /// Swaps the whole shared object; code holding the previous instance keeps it.
        /// </summary>
        public static void ReplaceCommonTrackedObjects(CommonTrackedObjects commonTrackedObjects)
        {
            CommonTrackedObjects = commonTrackedObjects;
        }
        #endregion
        #region PUBLIC STATIC PROPERTIES
        /// <summary>
        /// Assigned only in the constructor, so it stays null until an App is constructed and then
        /// refers to the most recently constructed one.
        /// </summary>
        public static App Current { get; private set; }
        #endregion

        #region PUBLIC PROPERTIES

        /// <summary>
        /// Not a data member, so it is not part of the saved settings.
        /// </summary>
        public EnvironmentType EnvironmentType { get; set; } 
        #endregion

        #region STATIC PUBLIC FIELDS
        /// <summary>
        /// Public so other code can take the same lock the HardwareInterface getter waits on.
        /// </summary>
        public static readonly object hardwareInterfaceLock = new object();
        public static readonly string BASE_FOLDER_NAME = "PellaRen Office";
        /// <summary>
        /// Static fields initialize in textual order, so each path must come after the ones it is
        /// built from. If APP_FULL_PATH moved above this field it would read null and become just
        /// "\PellaRen Office".
        /// </summary>
        public static readonly string METROLOGY_FULL_PATH =
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\EZMetrology";
        public static readonly string APP_FULL_PATH = METROLOGY_FULL_PATH + "\\" + BASE_FOLDER_NAME;
        /// <summary>
        /// For example, with the documents folder at &lt;Documents&gt;, this resolves to
        /// &lt;Documents&gt;\EZMetrology\PellaRen Office\Sessions.
        /// </summary>
        public static readonly string SESSIONS_PATH = APP_FULL_PATH + "\\Sessions";
        public static readonly string SESSIONS_ARCHIVE_PATH = APP_FULL_PATH + "\\Sessions_Archive";
        public static readonly string SESSIONS_FILE_NAME = "sessiondata.xml";
        public static readonly string TRACKERS_PATH = APP_FULL_PATH + "\\Trackers";
        public static readonly string CALIB_TRACKERS_PATH = APP_FULL_PATH + "\\CalibTrackers";
        public static readonly string VERIFICATION_TOOLS_PATH = APP_FULL_PATH + "\\VerifTools";
        public static readonly string TRACKER_GROUPS_PATH = APP_FULL_PATH + "\\TrackerGroups";
        public static readonly string CAMERA_CONFIG_PATH = APP_FULL_PATH + "\\CamPairs";
        public static readonly string TESTS_PATH = APP_FULL_PATH + "\\Tests";
        public static readonly string PROCEDURES_PATH = APP_FULL_PATH + "\\Procedures";
        public static readonly string COMMONTRACKEDOBJECTS_PATH = APP_FULL_PATH + "\\CommonTrackedObjects";
        public static readonly string MEASUREMENT_EXPORTS_PATH = APP_FULL_PATH + "\\Measurement_Exports";
        public static readonly string SAVED_IMAGES_PATH = APP_FULL_PATH + "\\Images";
        /// <summary>
        /// Built from the private constant, so it resolves to APP_FULL_PATH followed by
        /// \EnvironmentSettings.xml; Save writes there on every call.
        /// </summary>
        public static readonly string SETTINGS_FILE_FULL_PATH = APP_FULL_PATH + "\\" + SETTINGS_FILE_NAME;
        /// <summary>
        /// This character joins procedure and measurement names, so a name that itself contains
        /// '_' would split ambiguously. The measure tab also joins and splits them with "_".
        /// </summary>
        public static readonly char PROC_MEAS_NAME_SEPARATOR = '_';
        /// <summary>
        /// These are folder names only; no parent path is joined to them here.
        /// </summary>
        public static readonly string REFERENCE_IMGS_FOLDER_NAME = "Reference";
        public static readonly string VERIFY_REF_IMGS_FOLDER_NAME = "Verification_Reference";
        public static readonly string VERIFY_NOM_IMGS_FOLDER_NAME = "Verification_Nominal";
        public static readonly string NOISE_TEST_IMGS_FOLDER_NAME = "Noise_Test";
        public static readonly string VERIFY_IMBAL_IMGS_FOLDER_NAME = "Verification_Imbalance";
        public static readonly string TRACKER_CALIB_IMGS_FOLDER_NAME = "Tracker_Calibration_Imgs";
        /// <summary>
        /// The image folders for these tasks sit under SAVED_IMAGES_PATH, for example ...\PellaRen
        /// Office\Images\Tracker_Calibration_Imgs.
        /// </summary>
        public static readonly string TRACKER_CALIB_IMGS_PATH =
            SAVED_IMAGES_PATH + "\\" + TRACKER_CALIB_IMGS_FOLDER_NAME;
        public static readonly string MEASURE_SPHERE_IMGS_FOLDER_NAME = "Measure_Sphere_Imgs";
        public static readonly string MEASURE_SPHERE_IMGS_PATH =
            SAVED_IMAGES_PATH + "\\" + MEASURE_SPHERE_IMGS_FOLDER_NAME;
        public static readonly string TRACKER_VERIFY_IMGS_FOLDER_NAME = "Tracker_Verification_Simple_Imgs";
        public static readonly string TRACKER_VERIFY_IMGS_PATH =
            SAVED_IMAGES_PATH + "\\" + TRACKER_VERIFY_IMGS_FOLDER_NAME;
        public static readonly string WTG_CALIB_IMGS_FOLDER_NAME = "WTG_Calib_Imgs";
        public static readonly string WTG_CALIB_IMGS_PATH = SAVED_IMAGES_PATH + "\\" + WTG_CALIB_IMGS_FOLDER_NAME;
        public static readonly string WTG_VERIFY_IMGS_FOLDER_NAME = "WTG_Verify_Imgs";
        public static readonly string WTG_VERIFY_IMGS_PATH = SAVED_IMAGES_PATH + "\\" + WTG_VERIFY_IMGS_FOLDER_NAME;
        /// <summary>
        /// Unlike the neighbouring image folders, no full path is built from this name here.
        /// </summary>
        public static readonly string MEASUREMENT_IMAGES_FOLDER_NAME = "Procedure_Execution";
        public static readonly string ANIMATION_FOLDER_PATH = APP_FULL_PATH + "\\VisualizerAnimations";
        public static readonly string MOTION_MODEL = "FRONT_RIGHT";

        /// <summary>
        /// readonly fixes the list reference, not its contents, so callers can still add or change
        /// entries. The eight entries repeat some coordinates and keep the order listed.
        /// </summary>
        public static readonly List<PointCollection> NOMINAL_WHEEL_TG_CONE_DEFINITIONS =
            new List<PointCollection>
            {
                new PointCollection(14.0, -117, -45),
                new PointCollection(-14, -117, -45),
                new PointCollection(0, 97.94, -28.526),
                new PointCollection(-86, -59.6, 75),
                new PointCollection(-14, -117, -45),
                new PointCollection(0, 97.94, -28.526),
                new PointCollection(86, -59.6, 75),
                new PointCollection(14, -117, -45),
            };

        /// <summary>
        /// Public instance fields in the data contract, so a saved file can override these four
        /// points. OnDeserializing sets the same values before reading, so a file that lacks the
        /// member still gets them.
        /// </summary>
        [DataMember]
        public List<Point3D> StarBurstNominalDefinitions = new List<Point3D>
        {
            new Point3D(0, 67.16, -40.89),
            new Point3D(-106, 67.16, -2.68),
            new Point3D(37.15, 167.87, -2.68),
            new Point3D(106, 67.16, -2.68)
        };

        /// <summary>
        /// Follows the same pattern as StarBurstNominalDefinitions, with its four points rebuilt by
        /// OnDeserializing.
        /// </summary>
        [DataMember]
        public List<Point3D> DefaultWheelProbeNominalDefinitions = new List<Point3D>
        {
            new Point3D(14, -115, -45),
            new Point3D(86, -56.1, 75),
            new Point3D(-86, -56.1, 75),
            new Point3D(-14, -115, -45)
        };
        #endregion

        #region PUBLIC PROPERTIES
        /// <summary>
        /// SetDefault gives "ft", while a loaded file with a blank or missing value ends up with
        /// "mm" through OnDeserialized.
        /// </summary>
        [DataMember] public string Units { get; set; }
        [DataMember] public ReferenceAlignmentRadioButton ReferenceAlignmentConvention { get; set; }
        [DataMember] public Guid CalibrationCameraId { get; set; }

        /// <summary>
        /// Width and height are written together only through SetLastCamHeightAndWidth.
        /// </summary>
        [DataMember] public int LastCamWidth { get; set; }

        [DataMember] public int LastCamHeight { get; set; }

        [DataMember] public double ImageTol { get; set; }
        [DataMember] public double CalibTol { get; set; }
        [DataMember] public double DefTol { get; set; }
        [DataMember] public double OriginTol { get; set; }
        [DataMember] public double ImbalanceTol { get; set; }
        [DataMember] public int PredictionTimeout { get; set; }

        [DataMember] public int RoiTol { get; set; }
        [DataMember] public LightConditionTypes LightCondition { get; set; }
        [DataMember] public int GraphSamplesSkip { get; set; }
        [DataMember] public int FailedRecTimeTolerance { get; set; }
        [DataMember] public double MissedSamplesTolerance { get; set; }
        [DataMember] public bool SequenceControl { get; set; }
        [DataMember] public bool AutoMoveToNextTest { get; set; }
        [DataMember] public bool SaveImagesAuto { get; set; }
        /// <summary>
        /// Only SetAllowFreeze acts on acquisitions; the other three freeze flags are stored values
        /// with no side effect in this class.
        /// </summary>
        [DataMember] public bool IsFreezeEnabled { get; set; }
        [DataMember] public bool IsFreezeRegionSet { get; set; }
        [DataMember] public bool IsFreezeExposureSet { get; set; }
        [DataMember] public bool IsFreezeThresholdSet { get; set; }
        [DataMember] public double UpperExposureLimit { get; set; }
        [DataMember] public double LowerExposureLimit { get; set; }

        [DataMember] public double MinBlobScale { get; set; }
        [DataMember] public double MaxBlobScale { get; set; }
        [DataMember] public double MinDotScale { get; set; }
        [DataMember] public double MaxDotScale { get; set; }

        [DataMember] public int ROIPaddingHeight { get; set; }

        [DataMember] public int ROIPaddingWidth { get; set; }

        [DataMember] public bool MultiCameraAlignment { get; set; }

        /// <summary>
        /// Written by the ActiveSession setter, through SetLastSelSessId, whenever a non-null
        /// session becomes active.
        /// </summary>
        [DataMember] public Guid LastSelectedSession { get; set; }

        [DataMember] public bool OfflineModeEnabled { get; set; }

        /// <summary>
        /// Neither SetDefault nor OnDeserialized leaves this null; each creates a new IOSettings
        /// when needed.
        /// </summary>
        [DataMember] public IOSettings IOSettings { get; set; }

        /// <summary>
        /// Definition of a Nominal Point Sort Quality
        /// </summary>
        [DataMember] public double NominalSortQuality { get; set; }
        /// <summary>
        /// Definition of an Uncertain Point Sort Quality
        /// </summary>
        [DataMember] public double UncertainSortQuality { get; set; }
        /// <summary>
        /// Not a data member, so it lives only in the running instance.
        /// </summary>
        public double ActualNominalSortQuality { get; set; }

        public static Session ActiveSession
        {
            get => _activeSession;
            set
            {
                // Assigning the same instance returns early, so the license check, save and event
                // do not repeat.
                if (ReferenceEquals(_activeSession, value)) return;

                _activeSession = value;
                // CheckLicense runs on the new session before its id is saved and listeners are
                // notified.
                _activeSession?.CheckLicense();
                if (value != null)
                {
                    // Saves the id through SetLastSelSessId, which writes the settings file.
                    // App.Current must exist before any non-null session is assigned, or this line
                    // throws.
                    App.Current.SetLastSelSessId(value.Id);
                }

                // Raised after every real change, including a change to null, which records no id.
                OnActiveSessionChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// A static event. OnActiveSessionChanged raises it with a null sender, so handlers read
        /// ActiveSession instead of the sender.
        /// </summary>
        public static event EventHandler ActiveSessionChanged;


        public static CameraPair SelectedCalibCamPair { get; set; }

        /// <summary>
        /// Not a data member, so, like EnvironmentType, it is not part of the data contract.
        /// </summary>
        public EnvironmentType SessionType { get; set; }

        /// <summary>
        /// Written to the settings file by SetSphere and restored by LoadAppSettings.
        /// </summary>
        [DataMember] public Sphere Sphere { get; set; }
        #endregion

        #region CONSTRUCTOR
        /// <summary>
        /// SetDefault only assigns properties and never calls Save, so constructing an App does not
        /// write the settings file. The theme call does store the theme name through the DevExpress
        /// helper.
        /// </summary>
        public App()
        {
            SetSelectedTheme("EZMDark2");
            Current = this;
            SetDefault();
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Resets every setting listed here without saving. Properties it does not list, such as
        /// MissedSamplesTolerance, the freeze flags, Sphere and LastSelectedSession, keep their
        /// current values.
        /// </summary>
        public void SetDefault()
        {
            Units = "ft";
            ImageTol = .3;
            CalibTol = .5;
            DefTol = 5;
            OriginTol = .3;
            ImbalanceTol = .3;
            GraphSamplesSkip = 3;
            FailedRecTimeTolerance = 300;
            ReferenceAlignmentConvention = ReferenceAlignmentRadioButton.Offset;
            RoiTol = 25;
            ROIPaddingHeight = 100;
            ROIPaddingWidth = 100;
            MinBlobScale = .4;
            MinDotScale = .4;
            MaxBlobScale = 4.0;
            MaxDotScale = 3;
            PredictionTimeout = 5;
            UpperExposureLimit = 90;
            LowerExposureLimit = .005;
            LightCondition = LightConditionTypes.DC;
            IOSettings = new IOSettings();
            NominalSortQuality = 999.9;
            UncertainSortQuality = 110;
        }

        /// <summary>
        /// Each Set method below assigns one setting, then saves the whole instance. Save's result
        /// is dropped, so a failed write shows only in the log while the in-memory value stays
        /// changed.
        /// </summary>
        public void SetUnits(string units)
        {
            Units = units;
            Save();
        }

        public void SetReferenceAlignmentConvention(ReferenceAlignmentRadioButton referenceAlignment)
        {
            ReferenceAlignmentConvention = referenceAlignment;
            Save();
        }

        /// <summary>
        /// Both values are set before the single save, so one write carries the new width and
        /// height together.
        /// </summary>
        public void SetLastCamHeightAndWidth(int width, int height)
        {
            LastCamWidth = width;
            LastCamHeight = height;
            Save();
        }

        public void SetImageTolerance(double tolerance)
        {
            ImageTol = tolerance;
            Save();
        }

        public void SetCalibrationTolerance(double tolerance)
        {
            CalibTol = tolerance;
            Save();
        }

        public void SetDefinitionTolerance(double tolerance)
        {
            DefTol = tolerance;
            Save();
        }

        public void SetOriginTolerance(double tolerance)
        {
            OriginTol = tolerance;
            Save();
        }

        public void SetImbalanceTolerance(double tolerance)
        {
            ImbalanceTol = tolerance;
            Save();
        }

        public void SetPredictionTimeout(int timeout)
        {
            PredictionTimeout = timeout;
            Save();
        }

        public void SetRegionOfInterestTolerance(int tolerance)
        {
            RoiTol = tolerance;
            Save();
        }

        public void SetLightCondition(LightConditionTypes lightCondition)
        {
            LightCondition = lightCondition;
            Save();
        }

        public void SetGraphSampleSkip(int skipAmount)
        {
            GraphSamplesSkip = skipAmount;
            Save();
        }

        public void SetFailedRecTimeTol(int failedRecTimeTol)
        {
            FailedRecTimeTolerance = failedRecTimeTol;
            Save();
        }

        public void SetMissedSamplesTolerance(double missedSampTol)
        {
            MissedSamplesTolerance = missedSampTol;
            Save();
        }



        public void UseSequenceControl(bool useSeqControl)
        {
            SequenceControl = useSeqControl;
            Save();
        }

        public void AutoSaveImages(bool autoSaveImages)
        {
            SaveImagesAuto = autoSaveImages;
            Save();
        }

        public void SetAutoMoveToNextTest(bool autoMove)
        {
            AutoMoveToNextTest = autoMove;
            Save();
        }

        public void SetMultiCameraAlignment(bool multCamAlignment)
        {
            MultiCameraAlignment = multCamAlignment;
            Save();
        }

        /// <summary>
        /// Sets the specified sphere as the current sphere in the application environment.
        /// </summary> 
        /// <param name="sphere">The sphere to set as the current sphere.</param>
        public void SetSphere(Sphere sphere)
        {
            Sphere = sphere;
            Save();
        }




        /// <summary>
        /// Turning freezing off also clears Frozen on the active acquisition of every session in
        /// Sessions, skipping sessions that have none. Turning it on changes no acquisition.
        /// </summary>
        public void SetAllowFreeze(bool isFrozen)
        {
            IsFreezeEnabled = isFrozen;
            if (!IsFreezeEnabled)
            {
                foreach (var s in Sessions)
                {
                    if (s.ActiveAcquisition != null)
                    {
                        s.ActiveAcquisition.Frozen = false;
                    }
                }
            }
            Save();
        }

        public void SetFreezeExposure(bool shouldFreezeExposure)
        {
            IsFreezeExposureSet = shouldFreezeExposure;
            Save();
        }

        public void SetFreezeRegionOfInterest(bool shouldFreezeRegion)
        {
            IsFreezeRegionSet = shouldFreezeRegion;
            Save();
        }

        public void SetFreezeThreshold(bool shouldFreezeThreshold)
        {
            IsFreezeThresholdSet = shouldFreezeThreshold;
            Save();
        }

        public void SetUpperExposureLimit(double limit)
        {
            UpperExposureLimit = limit;
            Save();
        }

        public void SetLowerExposureLimit(double limit)
        {
            LowerExposureLimit = limit;
            Save();
        }

        public void SetMinBlobScale(double scale)
        {
            MinBlobScale = scale;
            Save();
        }

        public void SetMaxBlobScale(double scale)
        {
            MaxBlobScale = scale;
            Save();
        }

        public void SetMinDotScale(double scale)
        {
            MinDotScale = scale;
            Save();
        }

        public void SetMaxDotScale(double scale)
        {
            MaxDotScale = scale;
            Save();
        }

        public void SetROIPaddingHeight(int height)
        {
            ROIPaddingHeight = height;
            Save();
        }

        public void SetROIPaddingWidth(int width)
        {
            ROIPaddingWidth = width;
            Save();
        }

        public void SetOfflineMode(bool offlineModeEnabled)
        {
            OfflineModeEnabled = offlineModeEnabled;
            Save();
        }

        public void SetLastSelSessId(Guid id)
        {
            LastSelectedSession = id;
            Save();
        }

        /// <summary>
        /// Sets the theme name on the DevExpress helper and asks it to store the name. This neither
        /// calls Save nor checks the name against Themes.
        /// </summary>
        public void SetSelectedTheme(string theme)
        {
            ApplicationThemeHelper.ApplicationThemeName = theme;
            ApplicationThemeHelper.SaveApplicationThemeName();
        }

        /// <summary>
        /// Refreshes the helper's name before reading it, so the result reflects the helper's
        /// current state, not just the last SetSelectedTheme call.
        /// </summary>
        public string GetCurrentTheme()
        {
            ApplicationThemeHelper.UpdateApplicationThemeName();
            return ApplicationThemeHelper.ApplicationThemeName;
        }

        public void SetNominalSortQuality(double sortQuality)
        {
            NominalSortQuality = sortQuality;
            Save();
        }

        public void SetUncertainSortQuality(double sortQuality)
        {
            UncertainSortQuality = sortQuality;
            Save();
        }

        /// <summary>
        /// Save the application settings
        /// </summary>
        public bool Save()
        {
            // A new FileManager is made per call and writes this instance to
            // SETTINGS_FILE_FULL_PATH. Any exception is logged as a program error and reported as
            // false, so callers never see it thrown.
            var fileManager = new FileManager();
            try
            {
                fileManager.SaveToXml(this, SETTINGS_FILE_FULL_PATH);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message, LogType.ProgramError, ex);
                return false;
            }

            return true;
        }

        #endregion

        #region PRIVATE/SERIALIZATION METHODS

        //This method exists to initialize members that might exist in
        //Environment settings file, but might not exist in Version 4.0.11.0

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // A missing or whitespace-only Units value falls back to "mm" once loading finishes.
            Units = string.IsNullOrWhiteSpace(Units) ? "mm" : Units;

            // Ensures IOSettings is non-null after loading, whatever the file held.
            IOSettings = IOSettings == null ? new IOSettings() : IOSettings;
        }

        /// <summary>
        /// Runs before any member is read, so each value set here is what a member absent from the
        /// file keeps; members present in the file overwrite it. A serializer that skips the
        /// constructor, as DataContractSerializer does, would otherwise leave these at zero, false
        /// or null, with no field initializers run, which is why both point lists are rebuilt here.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            ImageTol = .3;
            CalibTol = .5;
            DefTol = 5;
            OriginTol = .3;
            ImbalanceTol = .3;
            RoiTol = 25;
            // This path uses 30 here and 50 for both paddings below, while SetDefault uses 3 and
            // 100; which values apply depends on whether the object came from the file or from the
            // constructor.
            GraphSamplesSkip = 30;
            FailedRecTimeTolerance = 300;
            // MissedSamplesTolerance gets 5 only on this path; a constructed App keeps 0 until
            // SetMissedSamplesTolerance is called.
            MissedSamplesTolerance = 5;
            SequenceControl = false;
            MultiCameraAlignment = false;
            AutoMoveToNextTest = false;
            IsFreezeEnabled = false;
            IsFreezeExposureSet = false;
            IsFreezeRegionSet = false;
            IsFreezeThresholdSet = false;
            OfflineModeEnabled = false;
            SaveImagesAuto = false;
            MinBlobScale = .4;
            MinDotScale = .4;
            MaxBlobScale = 4.0;
            MaxDotScale = 3;
            ROIPaddingHeight = 50;
            ROIPaddingWidth = 50;
            NominalSortQuality = 999.9;
            UncertainSortQuality = 110;
            StarBurstNominalDefinitions = new List<Point3D>
            {
                new Point3D(0, 67.16, -40.89),
                new Point3D(-106, 67.16, -2.68),
                new Point3D(37.15, 167.87, -2.68),
                new Point3D(106, 67.16, -2.68)
            };
            DefaultWheelProbeNominalDefinitions = new List<Point3D>
            {
                new Point3D(14, -115, -45),
                new Point3D(86, -56.1, 75),
                new Point3D(-86, -56.1, 75),
                new Point3D(-14, -115, -45)
            };
        }
        #endregion

        /// <summary>
        /// The ?. reads the handler list once, so a handler removed during the call does not cause
        /// a null invoke; with no subscribers nothing happens.
        /// </summary>
        private static void OnActiveSessionChanged(EventArgs e)
        {
            ActiveSessionChanged?.Invoke(null, e);
        }
    }
}
