/*
 * Holds one measurement session: serialized settings such as name, VIN, and the location and
 * tracker-group definitions, plus runtime state rebuilt from them. Most changes go through Set,
 * Add or Remove methods that update a member, often rebuild runtime data with CompileActiveData,
 * and then write sessiondata.xml into the session's own directory through Save. CompileActiveData
 * joins the location definitions with the application's camera pairs, tracker groups, trackers and
 * cameras to build locations, ensembles and an Acquisition, and it edits shared tracker groups and
 * camera pairs as it goes. The definition lists are wrapped in observable collections whose
 * changes are forwarded through the session's own events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using EZMetrology.Debugging;
using PellaRen.Common.Managers;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// Object to store application settings to be used during a session.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Session
    {
        /// <summary>
        /// Both roots are read once, when the type is first used; Save, Rename, Delete and
        /// LoadMeasurementInfo build their paths as PATH/Name/....
        /// </summary>
        private static readonly string PATH = App.SESSIONS_PATH;
        private static readonly string ARCHIVE_PATH = App.SESSIONS_ARCHIVE_PATH;

        /// <summary>
        /// Backing collection for TGDefinitions; its CollectionChanged is relayed to
        /// TGDefinitionsChanged, so an Add or Remove on the IList returned by the getter also
        /// reaches subscribers.
        /// </summary>
        private ObservableCollection<TrackerGroupDefinition> _tgDefinitions;
        [DataMember]
        public IList<TrackerGroupDefinition> TGDefinitions
        {
            get => _tgDefinitions;
            // Every assignment copies the given items into a fresh ObservableCollection and
            // unhooks the old one, so the old one's later edits raise no events, then raises one
            // Replace event carrying the new and old items. A null value throws from the
            // ObservableCollection constructor; the constructors and OnDeserialized pass non-null
            // lists.
            private set
            {
                IList<TrackerGroupDefinition> oldTgDefCollection;
                if (_tgDefinitions != null)
                {
                    _tgDefinitions.CollectionChanged -= OnTGDefinitionsChanged;
                    oldTgDefCollection = _tgDefinitions;
                }
                else
                {
                    // With no previous collection, an empty list is reported as the old items so
                    // the Replace event still carries both sides.
                    oldTgDefCollection = new List<TrackerGroupDefinition>();
                }

                _tgDefinitions = new ObservableCollection<TrackerGroupDefinition>(value);
                _tgDefinitions.CollectionChanged += OnTGDefinitionsChanged;
                OnTGDefinitionsChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, _tgDefinitions.ToList(), oldTgDefCollection.ToList()));
            }
        }

        /// <summary>
        /// Wrapped the same way as TGDefinitions, so edits such as CheckLicense's Remove or
        /// AddNewLocationDefinition's Add are relayed to LocDefinitionsChanged.
        /// </summary>
        private ObservableCollection<LocationDefinition> _locDefinitions;
        [DataMember]
        public IList<LocationDefinition> LocDefinitions
        {
            get => _locDefinitions;
            private set
            {
                IList<LocationDefinition> oldLdCollection;
                if (_locDefinitions != null)
                {
                    _locDefinitions.CollectionChanged -= OnLocDefinitionsChanged;
                    oldLdCollection = _locDefinitions;
                }
                else
                {
                    oldLdCollection = new List<LocationDefinition>();
                }

                _locDefinitions = new ObservableCollection<LocationDefinition>(value);
                _locDefinitions.CollectionChanged += OnLocDefinitionsChanged;
                OnLocDefinitionsChanged(this, new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Replace,
                    _locDefinitions.ToList(),
                    oldLdCollection.ToList()));
            }
        }

        /// <summary>
        /// Definitions moved out of LocDefinitions by CheckLicense or RemoveLocationDefinition,
        /// serialized so that SetInactiveLocationDefActive can bring them back. It is a plain List,
        /// so its edits raise no events.
        /// </summary>
        [DataMember]
        public List<LocationDefinition> InactiveLocDefinitions { get; set; }


        [DataMember] public Guid Id { get; set; }

        [DataMember] public string Name { get; set; }

        [DataMember] public string Vin { get; set; }

        [DataMember] public string Model { get; set; }

        [DataMember] public string User { get; set; }

        [DataMember] public string Comments { get; set; }

        [DataMember] public DateTime CreationDate { get; set; }

        /// <summary>
        /// Members without DataMember are not written to sessiondata.xml; CompileActiveData,
        /// LoadMeasurementInfo or callers fill them at run time.
        /// </summary>
        public ICollection<Measurement> ActiveMeasurements { get; set; }

        public ICollection<Ensemble> ActiveEnsembles { get; set; }

        public ICollection<Location> ActiveLocations { get; set; }

        public ICollection<ProcMeasTemplate> ActiveMeasurementNames { get; set; }

        public ICollection<Procedure> ActiveProcedures { get; set; }

        public Measurement SelectedMeasurement { get; set; }

        public Acquisition ActiveAcquisition { get; set; }

        /// <summary>
        /// Header bytes live in header.csv beside sessiondata.xml, not in the XML. The getter reads
        /// the file once and caches it; a missing or unreadable file yields null and leaves the
        /// flag false, so the next get tries the disk again.
        /// </summary>
        public byte[] HeaderData
        {
            get
            {
                if (!_headerDataChecked)
                {
                    try
                    {
                        _headerData = File.ReadAllBytes(Path.Combine(App.SESSIONS_PATH, Name, "header.csv"));
                    }
                    catch (Exception)
                    {
                        _headerData = null;
                    }

                    if (_headerData == null)
                        _headerDataChecked = false;
                    else
                        _headerDataChecked = true;
                }

                return _headerData;
            }
            // Writes straight to disk. If WriteAllBytes throws, the exception reaches the caller
            // after _headerData has already been replaced and while the flag keeps its old value.
            set
            {
                _headerData = value;
                File.WriteAllBytes(Path.Combine(App.SESSIONS_PATH, Name, "header.csv"), _headerData);
                _headerDataChecked = true;
            }
        }

        private byte[] _headerData;
        private bool _headerDataChecked;

        /// <summary>
        /// Create an empty session
        /// </summary>
        public Session()
        {
            // Name stays null, so members that build paths from it, such as Save, fail until a
            // name is set; Id stays Guid.Empty and ActiveAcquisition stays null.
            ActiveMeasurements  = new List<Measurement>();
            ActiveLocations     = new List<Location>();
            LocDefinitions      = new List<LocationDefinition>();
            InactiveLocDefinitions = new List<LocationDefinition>();
            ActiveMeasurementNames = new List<ProcMeasTemplate>();
            ActiveEnsembles     = new List<Ensemble>();
            TGDefinitions       = new List<TrackerGroupDefinition>();
            ActiveProcedures    = new List<Procedure>();
        }

        /// <summary>
        /// Create a new session with a given name
        /// </summary>
        /// <param name="newName">Session name</param>
        public Session(string newName)
        {
            Name                     = newName;
            Id                       = Guid.NewGuid();
            Vin                      = "";
            Model                    = "";
            User                     = "";
            Comments                 = "";
            // CreationDate uses local time, not UTC.
            CreationDate             = DateTime.Now;
            ActiveMeasurements       = new List<Measurement>();
            LocDefinitions           = new List<LocationDefinition>();
            InactiveLocDefinitions   = new List<LocationDefinition>();
            ActiveMeasurementNames   = new List<ProcMeasTemplate>();
            // Created only after Id is assigned above, so the acquisition carries this session's
            // Id.
            ActiveAcquisition        = new Acquisition(Id);
            ActiveEnsembles          = new List<Ensemble>();
            ActiveLocations          = new List<Location>();
            TGDefinitions            = new List<TrackerGroupDefinition>();
            ActiveProcedures         = new List<Procedure>();
        }

        public void CheckLicense()
        {
            // Moves definitions from the end of LocDefinitions into InactiveLocDefinitions until
            // the count fits the licensed number. For example, with 2 allowed and 4 defined, the
            // 4th and then the 3rd move, each raising LocDefinitionsChanged. It neither rebuilds
            // active data nor saves.
            while (AppManager.Current.GetNumberOfAllowedLocations() < LocDefinitions.Count())
            {
                var last = LocDefinitions.Last();
                LocDefinitions.Remove(last);
                InactiveLocDefinitions.Add(last);
            }
        }

        public void SetVin(string vin)
        {
            // ToUpper uses the current culture, and a null vin throws before anything is saved.
            // Like the other Set methods, it ignores Save's result, so a failed write is only
            // logged.
            Vin = vin.ToUpper();
            Save();
        }

        public void SetModel(string model)
        {
            Model = model;
            Save();
        }

        public void SetUser(string user)
        {
            User = user;
            Save();
        }

        public void SetComments(string comments)
        {
            Comments = comments;
            Save();
        }

        public void SetCreationDate(DateTime date)
        {
            CreationDate = date;
            Save();
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// SetHeaderData and GetHeaderFile only pass through HeaderData, so they share its
        /// immediate disk write and its lazy, retried read.
        /// </summary>
        public void SetHeaderData(byte[] headerData)
        {
            HeaderData = headerData;
        }

        public byte[] GetHeaderFile()
        {
            return HeaderData;
        }

        /// <summary>
        /// Renames this session
        /// </summary>
        /// <param name="newName">the new name</param>
        /// <returns>whether the rename was successful and enacted</returns>
        public bool Rename(string newName)
        {
            // Only the directory PATH/old is moved to PATH/new; the files inside keep their names.
            string srcPath  = Path.Combine(PATH, Name ?? "");
            string dstPath  = Path.Combine(PATH, newName);
            try
            {
                // A change only in letter case gives paths that are equal under OrdinalIgnoreCase,
                // so the directory moves through an intermediate name in two steps instead of onto
                // what the file system treats as the same path.
                if (srcPath.Equals(dstPath, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.Move(srcPath, Path.Combine(PATH, "TEMP_SESSION_DIR_NAME_24804903948"));
                    Directory.Move(Path.Combine(PATH, "TEMP_SESSION_DIR_NAME_24804903948"), dstPath);
                }
                else
                {
                    Directory.Move(srcPath, dstPath);
                }
            }
            catch (Exception e)
            {
                // On failure Name keeps its old value and nothing is saved.
                Logger.Log(e.Message, LogType.Error, e);
                return false;
            }

            // Name changes only after the move has succeeded, so Save writes into the new
            // directory; the method returns Save's result.
            Name = newName;
            return Save();
        }

        /// <summary>
        /// Saves this session to disk.
        /// </summary>
        /// <returns>whether the save was successful</returns>
        public bool Save()
        {
            // Writes the DataMember members to PATH/Name/sessiondata.xml. Exceptions from
            // FileManager are logged and turned into false, so callers that ignore the result
            // never see them.
            FileManager fm      = new FileManager();
            string sessionPath  = Path.Combine(PATH, Name, "sessiondata.xml");
            try
            {
                fm.SaveToXml(this, sessionPath);
            }
            catch(Exception e)
            {
                Logger.Log(e.Message, LogType.Error, e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes all files saved to disk.
        /// </summary>
        /// <returns>whether the delete was successful</returns>
        public bool Delete()
        {
            // If the session directory is absent, nothing happens and true is returned.
            string sessionPath      = Path.Combine(PATH, Name, "sessiondata.xml");
            string sessionDirPath   = Path.Combine(PATH, Name);
            try
            {
                if (Directory.Exists(sessionDirPath))
                {
                    if (File.Exists(sessionPath))
                    {
                        // The XML is first saved under ARCHIVE_PATH/Name so the settings outlive
                        // the delete. If that write throws, nothing has been deleted yet and false
                        // is returned.
                        FileManager fm = new FileManager();
                        string archive_path = Path.Combine(ARCHIVE_PATH, Name, "sessiondata.xml");
                        fm.SaveToXml(this, archive_path);
                        File.Delete(sessionPath);
                    }
                    // Removes the directory recursively, including measurement folders and
                    // header.csv.
                    Directory.Delete(sessionDirPath, true);
                }
            }
            catch(Exception e)
            {
                Logger.Log(e.Message, LogType.Error, e);
                return false;
            }
            return true;
        }

        public bool HasLocation(LocationEnum locName)
        {
            if (LocDefinitions == null)
            {
                return false;
            }

            // Compares only LocationName and looks only at active definitions, never at
            // InactiveLocDefinitions.
            return LocDefinitions.Any(ld => ld.LocationName == locName);   
        }

        public bool HasActiveLocations()
        {
            if (ActiveLocations == null)
            {
                return false;
            }

            return ActiveLocations.Count > 0;
        }

        public void AddNewLocationDefinition(LocationDefinition locationDef)
        {
            // There is no duplicate check: a definition whose LocationName is already present is
            // kept twice, and CompileActiveData then builds a Location for each copy. The rebuild
            // runs before Save.
            LocDefinitions.Add(locationDef);
            CompileActiveData();
            Save();
        }

        public void RemoveLocationDefinition(LocationDefinition locationDef)
        {
            // Matches by LocationName rather than by reference, so a copy of the definition works,
            // and the stored instance, not the argument, moves to the inactive list. The rebuild
            // and save run even when nothing matches.
            LocationDefinition loDefToDelete = LocDefinitions.FirstOrDefault(ld => ld.LocationName.Equals(locationDef.LocationName));
            if (loDefToDelete != null)
            {
                LocDefinitions.Remove(loDefToDelete);
                InactiveLocDefinitions.Add(loDefToDelete);
            }

            CompileActiveData();
            Save();
        }

        public void SetInactiveLocationDefActive(LocationDefinition locDef)
        {
            // Removal uses List.Remove's equality while the Add is unconditional, so a definition
            // absent from the inactive list is still added. CheckLicense is not applied here.
            InactiveLocDefinitions.Remove(locDef);
            LocDefinitions.Add(locDef);
                   
            CompileActiveData();
            Save();
        }

        /// <summary>
        /// Retrieves the Locations,CameraPairs,TrackerGroups and Trackers
        /// connected to the LocationDefinitions from the application
        /// </summary>
        public void CompileActiveData()
        {
            // Everything is built into local lists and assigned to the session only at the end, so
            // ActiveLocations, ActiveEnsembles and ActiveAcquisition are replaced together.
            // ListOfTrackerID on App tracker groups and NeedsForbiddenZones on App camera pairs,
            // however, are changed in place while the loop runs.
            var acqLocations    = new List<Location>();
            var cameraPairs     = new List<CameraPair>();
            var trackers        = new List<Tracker>();
            var trackerGroups   = new List<TrackerGroup>();
            var ensembles       = new List<Ensemble>();
            Acquisition acq;

            foreach (var locationDef in LocDefinitions)
            {
                // Every definition gets a Location, even when its camera pair or tracker groups
                // are not found.
                var location        = new Location(locationDef);
                acqLocations.Add(location);
                var cameraPair      = App.CameraPairs.FirstOrDefault(cp => cp.Id == locationDef.CameraPairId);
                // Camera pairs are deduplicated by reference, so two locations on one pair add it
                // once.
                if (cameraPair != null && !cameraPairs.Contains(cameraPair))
                {
                    cameraPairs.Add(cameraPair);
                }

                // Groups resolved for this location only; they are used after the inner loop to
                // set this pair's forbidden-zone flag.
                var foundLocTrackerTrackerGroups = new List<TrackerGroup>();
                foreach (var trackerGroupId in locationDef.TrackerGroupIds)
                {
                    var trackerGroupDefinition = TGDefinitions.FirstOrDefault(tgd => tgd.TrackerGroupId == trackerGroupId);
                    // A group id with no definition in this session is logged and skipped; one
                    // with a definition but no group in App.TrackerGroups is skipped without
                    // logging.
                    if (trackerGroupDefinition == null)
                    {
                        Logger.Log($"Session Compile Data: No tracker group definition found for tracker group with id: {trackerGroupId}", LogType.Warning);
                        continue;
                    }

                    var trackerGroup    = App.TrackerGroups.FirstOrDefault(tg => tg.Id == trackerGroupDefinition.TrackerGroupId);
                    if (trackerGroup == null)
                    {
                        continue;
                    }

                    foundLocTrackerTrackerGroups.Add(trackerGroup);

                    // Groups and trackers shared by several locations enter the acquisition once,
                    // keyed by Id.
                    if (!trackerGroups.Any(tg => tg.Id == trackerGroup.Id))
                    {
                        trackerGroups.Add(trackerGroup);
                    }

                    var tgTrackers      = TrackerGroup.GetTrackersFor(trackerGroup, out var listOfIds);
                    // Cloud groups are rebuilt from one leading tracker on every compile. Leading
                    // ids whose tracker has Uses1Nom are dropped first, breaking into an attached
                    // debugger; an id missing from App.Trackers stops the dropping. Everything
                    // after the first id is then cut, which removes the cloud ids appended by an
                    // earlier compile, and a newly generated cloud is appended. For example, [A,
                    // c1, c2] from a previous run becomes [A], then [A, n1, n2].
                    if (trackerGroup.Type == TrackerGroupType.Cloud)
                    {
                        while (trackerGroup.ListOfTrackerID.Count > 0 && (App.Trackers.FirstOrDefault(t => t.Id == trackerGroup.ListOfTrackerID[0])?.Uses1Nom ?? false))
                        {
                            if (System.Diagnostics.Debugger.IsAttached)
                                System.Diagnostics.Debugger.Break();
                            trackerGroup.ListOfTrackerID.RemoveAt(0);
                        }

                        int listId = trackerGroup.ListOfTrackerID.Count;
                        if (listId > 1)
                        {
                            trackerGroup.ListOfTrackerID.RemoveRange(1, listId - 1);
                            // The tracker list holds only the ids found in App.Trackers (not the
                            // generated cloud of an earlier compile), so it keeps its leading tracker.
                            tgTrackers = tgTrackers.Take(1).ToList();
                        }

                        List<Tracker> cloudTrackers = TrackerGroup.GenerateCloudTrackersFor(trackerGroup);
                        trackerGroup.ListOfTrackerID.AddRange(cloudTrackers.Select(t => t.Id));
                        tgTrackers.AddRange(cloudTrackers);
                    }

                    // Each tracker gets at most one ensemble per camera pair, keyed by pair and
                    // tracker ids. When two locations share a pair and tracker, the ensemble keeps
                    // the first location's name.
                    foreach (var tgTracker in tgTrackers)
                    {
                        if (!trackers.Any(t => t.Id == tgTracker.Id))
                        {
                            trackers.Add(tgTracker);
                        }
                        if (cameraPair == null) continue;
                        if (ensembles.Any(e =>
                            e.LinkedCameraId == cameraPair.Id && e.LinkedTrackerId == tgTracker.Id))
                            continue;
                        var hardwareInterface   = App.HardwareInterface;
                        // Both cameras must be present in the hardware interface by serial number.
                        // Otherwise this tracker gets no ensemble for the pair but stays in the
                        // tracker list.
                        var cameraA             = hardwareInterface.Cameras.FirstOrDefault(
                            cs => cs.SerialNumber == cameraPair.CameraASerialNumber);
                        var cameraB             = hardwareInterface.Cameras.FirstOrDefault(
                            cs => cs.SerialNumber == cameraPair.CameraBSerialNumber);
                        if (cameraA == null || cameraB == null)
                        {
                            continue;
                        }

                        var newEnsemble = new Ensemble(tgTracker, cameraPair, cameraA, cameraB)
                        {
                            EnsembleLocation = locationDef.LocationName
                        };
                        ensembles.Add(newEnsemble);
                    }
                }
                if (cameraPair == null) continue;
                // Collects the Targets value of every tracker in this location's groups, and any
                // value seen twice sets NeedsForbiddenZones. For example, trackers with Targets 3
                // and 5 in one group and 5 in another give [3, 5, 5], so the flag is true.
                // Trackers are looked up in the accumulated list, and a pair shared by several
                // locations ends with the flag set by the last of them.
                var checkList       = new List<int>();
                foreach (var trackerGroup in foundLocTrackerTrackerGroups)
                {
                    var groupTrackers   = trackers.Where(t => trackerGroup.ListOfTrackerID.Contains(t.Id));
                    var numbers         = groupTrackers.Select(t => t.Targets).ToList();
                    checkList.AddRange(numbers);
                }
                
                if (checkList.GroupBy(dc => dc).Any(dcg => dcg.Count() > 1))
                {
                    cameraPair.NeedsForbiddenZones = true;
                }
                else
                {
                    cameraPair.NeedsForbiddenZones = false;
                }
            }
            // Only this acquisition receives the camera pairs, trackers and tracker groups; the
            // session keeps no separate lists of them.
            acq = new Acquisition(Id)
            {
                CameraPairCollection = cameraPairs,
                TrackerCollection    = trackers,
                TrackerGroupCollection = trackerGroups,
                EnsembleCollection     = ensembles
            };
            
            ActiveLocations = acqLocations;
            ActiveEnsembles = ensembles;
            ActiveAcquisition = acq;
        }

        /// <summary>
        /// Raised with the session as sender for every change to LocDefinitions, including the
        /// Replace raised each time the property is reassigned, as in OnDeserialized.
        /// </summary>
        public event NotifyCollectionChangedEventHandler LocDefinitionsChanged;
        private void OnLocDefinitionsChanged(object sender, NotifyCollectionChangedEventArgs ncce)
        {
            LocDefinitionsChanged?.Invoke(this, ncce);
        }

        /// <summary>
        /// Raised the same way for TGDefinitions, with the session as sender.
        /// </summary>
        public event NotifyCollectionChangedEventHandler TGDefinitionsChanged;
        private void OnTGDefinitionsChanged(object sender, NotifyCollectionChangedEventArgs ncce)
        {
            TGDefinitionsChanged?.Invoke(this, ncce);
        }

        public void LoadMeasurementInfo()
        {
            string sessionPath = Path.Combine(PATH, Name);

            FileManager fm = new FileManager();

            // A missing session directory makes the enumeration throw, and errors from LoadFromXml
            // also propagate.
            IEnumerable<string> measInfoDirs    = Directory.EnumerateDirectories(sessionPath);
            foreach (string dir in measInfoDirs)
            {
                string measInfoName         = Path.GetFileName(dir);
                measInfoName                = $"{measInfoName}.xml";
                string measInfoFilePath     = Path.Combine(dir, measInfoName);
                // Only subdirectories holding an XML file named after themselves are loaded
                // (directory M1 gives M1/M1.xml); other directories are ignored.
                if (File.Exists(measInfoFilePath))
                {
                    Measurement measToAdd   = fm.LoadFromXml<Measurement>(measInfoFilePath);
                    // Items are appended to the current contents, so a second call lists each
                    // measurement twice.
                    ActiveMeasurements.Add(measToAdd);
                }
            }
            // Replaces the collection with a new List sorted in descending order of
            // GetResolvedRecordedAt.
            ActiveMeasurements = ActiveMeasurements.OrderByDescending(m => m.GetResolvedRecordedAt(sessionPath)).ToList();
        }

        public void RemoveActiveMeasurements(string procedureName)
        {
            if (ActiveMeasurementNames != null)
            {
                // Matches are copied first so that ActiveMeasurementNames is not modified while
                // the Where query enumerates it. Every template with that ProcedureName is
                // removed, and nothing is saved.
                List<ProcMeasTemplate> toDelete   = new List<ProcMeasTemplate>();
                toDelete.AddRange(ActiveMeasurementNames.Where(tmp => tmp.ProcedureName == procedureName));
                foreach (ProcMeasTemplate meas in toDelete)
                {
                    ActiveMeasurementNames.Remove(meas);
                }
            }
        }

        public List<LocationValidResult> ValidateLocations()
        {
            var locValidResults = new List<LocationValidResult>();
            // Produces one result per active definition, in list order; inactive definitions are
            // not checked.
            foreach (var locationDef in LocDefinitions)
            {
                LocationValidResult validResult = ValidateLocation(locationDef);
                locValidResults.Add(validResult);
            }

            return locValidResults;
        }

        private LocationValidResult ValidateLocation(LocationDefinition locationDefinition)
        {
            var locationValidResult = new LocationValidResult
            {
                LocationName = locationDefinition.LocationName
            };

            // Checks run in a fixed order and the first failure is returned. For example, a
            // connected but uncalibrated pair with no tracker groups reports CameraNotCalib, not
            // MissingTG. An empty id and an id unknown to App.CameraPairs both give MissingCamera.
            if (locationDefinition.CameraPairId == Guid.Empty)
            {
                locationValidResult.Result = LocationValidationResult.MissingCamera;
                return locationValidResult;
            }

            var cameraPair = App.CameraPairs.FirstOrDefault(cp => cp.Id == locationDefinition.CameraPairId);
            if (cameraPair == null)
            {
                locationValidResult.Result = LocationValidationResult.MissingCamera;
                return locationValidResult;
            }

            if (!cameraPair.IsConnected)
            {
                locationValidResult.Result = LocationValidationResult.CameraNotConnected;
                return locationValidResult;
            }

            if (!cameraPair.IsCalibrated)
            {
                locationValidResult.Result = LocationValidationResult.CameraNotCalib;
                return locationValidResult;
            }

            if (locationDefinition.TrackerGroupIds == null || locationDefinition.TrackerGroupIds.Count == 0)
            {
                locationValidResult.Result = LocationValidationResult.MissingTG;
                return locationValidResult;
            }

            locationValidResult.Result = LocationValidationResult.Valid;
            return locationValidResult;
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // After loading, non-DataMember collections and members missing from the XML can be
            // null, so they are filled here. Reassigning LocDefinitions and TGDefinitions, even
            // when they are non-null, reruns their setters, which copy into fresh observable
            // collections and raise Replace. ActiveAcquisition stays null until CompileActiveData
            // runs.
            ActiveMeasurements      = ActiveMeasurements        ?? new List<Measurement>();
            ActiveLocations         = ActiveLocations           ?? new List<Location>();
            LocDefinitions          = LocDefinitions            ?? new List<LocationDefinition>();
            InactiveLocDefinitions  = InactiveLocDefinitions    ?? new List<LocationDefinition>();
            ActiveMeasurementNames  = ActiveMeasurementNames    ?? new List<ProcMeasTemplate>();
            ActiveEnsembles         = ActiveEnsembles           ?? new List<Ensemble>();
            TGDefinitions           = TGDefinitions             ?? new List<TrackerGroupDefinition>();
            // A missing or default CreationDate becomes the local load time.
            if (CreationDate == default) CreationDate   = DateTime.Now;
        }
    }
}
