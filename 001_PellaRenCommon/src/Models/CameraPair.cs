/*
 * Represents a stereo camera pair and keeps its files in a folder named after the pair under
 * App.CAMERA_CONFIG_PATH. The folder holds settings.xml for the data-contract members, cal.xml for
 * the calibration and verif.csv for verification results. The three-argument constructor assigns a
 * new Id and writes settings at once. Rename moves the folder before saving, because every path is
 * derived from Name. The calibration is not part of settings.xml and is loaded separately, either
 * directly or on a background task; loading sets IsCalibrated. After deserialization, a zero
 * resolution is replaced by a default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using EZMetrology.Debugging;
using PellaRen.Common.Managers;
using SMR.CV;

namespace PellaRen.Common.Models
{
    [DataContract]
    public sealed class CameraPair : IDisposable
    {
        // Serializable Values
        // =============================================================================================================

        public bool isDeserializing = false;

        [DataMember]
        public Guid Id { get; private set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Barcode { get; set; }

        [DataMember]
        public int CameraASerialNumber { get; private set; }

        [DataMember]
        public string CameraAName { get; set; }

        [DataMember]
        public int CameraBSerialNumber { get; private set; }

        [DataMember]
        public string CameraBName { get; set; }

        [DataMember]
        public DateTime DateCreated { get; private set; }

        [DataMember]
        public int XResolution { get; private set; }

        [DataMember]
        public int YResolution { get; private set; }

        /// <summary>
        /// Ensemble.CalculateEnsemble applies this matrix to the triangulated points before fitting
        /// them to the tracker definition.
        /// </summary>
        [DataMember]
        public System.Numerics.Matrix4x4 GlobalReferenceTransform { get; set; }

        [DataMember]
        public LensType CamALensType { get; set; }

        [DataMember]
        public LensType CamBLensType { get; set; }

        [DataMember]
        public Verification Verification { get; private set; }


        // Volatile
        // =============================================================================================================

        public Calibration Calibration { get; set; }
        public bool NeedsForbiddenZones { get; set; }
        /// <summary>
        /// Each read queries the hardware interface. Except is a set difference, so for A=101,
        /// B=202 and hardware {101, 303} the result is {202}, Any is true, and the pair reports
        /// false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                var camSettings = new List<int> { CameraASerialNumber, CameraBSerialNumber };
                var hardwareSettings = App.HardwareInterface.Cameras.Select(cs => cs.SerialNumber);

                return !camSettings.Except(hardwareSettings).Any();
            }
        }

        public bool HasBarcode
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Barcode))
                    return false;

                return true;
            }
        }

        public bool IsCalibrated { get; set; }

        /// <summary>
        /// Both conditions must hold, so a calibration load that sets IsCalibrated false also drops
        /// verified status while Verification is kept.
        /// </summary>
        public bool IsVerified
        {
            get
            {
                return Verification?.Results != null && IsCalibrated;
            }
        }


        //  Calculated
        // =============================================================================================================

        public string DataPath
        {
            // Every file path below derives from Name, so assigning Name alone points the pair at
            // a different folder; Rename moves the folder first.
            get => Path.Combine(App.CAMERA_CONFIG_PATH, Name);
        }

        private string CalibrationPath
        {
            get => Path.Combine(DataPath, "cal.xml");
        }

        private string VerificationPath
        {
            get => Path.Combine(DataPath, "verif.csv");
        }

        public string CalibrationImagesPath
        {
            get => Path.Combine(DataPath, "Calibration Images");
        }

        private string SettingsPath
        {
            get => Path.Combine(DataPath, "settings.xml");
        }

        public Tuple<double, double> ToPxCorrBestFitLineXA { get; set; }

        public Tuple<double, double> ToPxCorrBestFitLineYA { get; set; }

        public Tuple<double, double> ToPxCorrBestFitLineXB { get; set; }

        public Tuple<double, double> ToPxCorrBestFitLineYB { get; set; }



        public CameraPair()
        {
        }

        /// <summary>
        /// Chains to the full constructor with an empty Calibration and the current time, then
        /// writes settings.xml; a failed save is logged inside Save and not reported here.
        /// </summary>
        public CameraPair(string name, ICameraSettings cameraA, ICameraSettings cameraB)
            : this(name, cameraA, cameraB, new Calibration(), DateTime.Now)
        {
            Save();
        }

        /// <summary>
        /// This overload does not save, so the caller must call Save to persist the pair.
        /// </summary>
        public CameraPair(string name, ICameraSettings cameraA, ICameraSettings cameraB, Calibration calibration, DateTime dateCreated)
        {
            Id = Guid.NewGuid();
            Name = name;
            DateCreated = dateCreated;

            CameraASerialNumber = cameraA.SerialNumber;
            CameraBSerialNumber = cameraB.SerialNumber;
            CameraAName = cameraA.Name;
            CameraBName = cameraB.Name;

            // A fresh instance holds the all-zero default matrix, so the transform starts as
            // Identity.
            if (GlobalReferenceTransform == default(System.Numerics.Matrix4x4) ||
                GlobalReferenceTransform == null)
                GlobalReferenceTransform = System.Numerics.Matrix4x4.Identity;
            Calibration = calibration;
            NeedsForbiddenZones = false;
            // Both resolutions come from camera A's settings.
            XResolution = cameraA.ResolutionX;
            YResolution = cameraA.ResolutionY;
        }

        /// <summary>
        /// Any exception while writing settings.xml is logged and turned into false instead of
        /// propagating.
        /// </summary>
        public bool Save()
        {
            var FileManager = new FileManager();

            try
            {
                FileManager.SaveToXml(this, SettingsPath);
            }
            catch (Exception e)
            {
                Logger.Log("failed to save camera pair settings", LogType.Error, e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing when Calibration is null. The serializer uses the runtime type, and the
        /// known-type list matches the one in LoadCalibrationFile so the written file can be read
        /// back. Write errors are not caught here.
        /// </summary>
        public void SaveCalibration()
        {
            if (Calibration != null)
            {
                var camCalType = Calibration.GetType();
                var knownTypes = new List<Type>();
                knownTypes.Add(typeof(AngleConvention));
                knownTypes.Add(typeof(BitDepth));
                knownTypes.Add(typeof(ContourApproximation));
                knownTypes.Add(typeof(ContourHierarchy));
                knownTypes.Add(typeof(SphereApproxMethod));
                knownTypes.Add(typeof(ThresholdMode));

                DataContractSerializer serializer = new DataContractSerializer(camCalType, knownTypes);
                
                using (XmlWriter writer = XmlWriter.Create(CalibrationPath))
                {
                    serializer.WriteObject(writer, Calibration);
                }
            }
        }

        /// <summary>
        /// Only files directly inside the calibration image folder are deleted; the folder and any
        /// subfolders stay.
        /// </summary>
        public void DeleteCalibImages()
        {
            if (Directory.Exists(CalibrationImagesPath))
            {
                var deleteImages = Directory.EnumerateFiles(CalibrationImagesPath);
                foreach (var image in deleteImages)
                {
                    File.Delete(Path.Combine(CalibrationImagesPath, image));
                }
            }
        }

        public void UpdateBarcode(string barcode)
        {
            Barcode = barcode;
            Save();
        }

        /// <summary>
        /// A name that differs only in letter case skips the folder move but still updates Name and
        /// saves. A failed move, including a null name or a target folder that already exists,
        /// returns false and leaves Name unchanged. Otherwise the result of Save is returned.
        /// </summary>
        public bool Rename(string newName)
        {
            try
            {
                if (!newName.Equals(Name, StringComparison.OrdinalIgnoreCase))
                    Directory.Move(DataPath, Path.Combine(App.CAMERA_CONFIG_PATH, newName));
            }
            catch (IOException ioe)
            {
                Logger.Log("IO Exception: Failed to rename camera pair directory.", LogType.Error, ioe);
                return false;
            }
            catch (Exception e)
            {
                Logger.Log("Exception: Failed to rename camera pair directory.", LogType.Error, e);
                return false;
            }

            Name = newName;

            return Save();
        }

        /// <summary>
        /// The file is first parsed, which replaces Calibration and sets IsCalibrated, and only
        /// then copied over cal.xml. The copy is skipped when the source already is cal.xml,
        /// compared case-insensitively.
        /// </summary>
        public bool ImportCalibrationFromFile(string path)
        {
            if (!LoadCalibrationFile(path))
                return false;

            if (!path.Equals(Path.Combine(DataPath, "cal.xml"), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.Copy(path, Path.Combine(DataPath, "cal.xml"), true);
                    IsCalibrated = true;
                }
                catch (Exception e)
                {
                    Logger.Log("Failed to copy calibration file to camera pair directory. Input path: " + path, LogType.Error, e);
                    // The parsed Calibration stays in memory even though the pair is now marked
                    // uncalibrated.
                    IsCalibrated = false;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null verification is accepted: it clears the current one, skips the CSV export and
        /// still saves settings.
        /// </summary>
        public void SetNewVerification(Verification newVerification)
        {
            Verification = newVerification;
            Verification?.ExportVerificationData(VerificationPath);
            Save();
        }

        public override string ToString() => Name;

        #region Unmanaged Resources

        public void Dispose()
        {
            Calibration?.Dispose();
        }

        /// <summary>
        /// Fire-and-forget: this returns before loading finishes, and Calibration and IsCalibrated
        /// are assigned later from a pool thread, so callers cannot rely on them on return.
        /// </summary>
        public void LoadCalibrationFromFile()
        {
            Task.Run(() => { IsCalibrated = LoadCalibrationFile(CalibrationPath); });
        }

        /// <summary>
        /// A missing file leaves Calibration unchanged and returns false. A file that fails to
        /// parse resets Calibration to a new empty instance. Loading goes through a temporary so
        /// that Calibration is replaced only on success.
        /// </summary>
        private bool LoadCalibrationFile(string pathToCal)
        {
            if (!File.Exists(pathToCal))
            {
                IsCalibrated = false;
                return false;
            }

            FileManager FileManager = new FileManager();

            Calibration tempCalibration;

            var knownTypes = new List<Type>();
            knownTypes.Add(typeof(AngleConvention));
            knownTypes.Add(typeof(BitDepth));
            knownTypes.Add(typeof(ContourApproximation));
            knownTypes.Add(typeof(ContourHierarchy));
            knownTypes.Add(typeof(SphereApproxMethod));
            knownTypes.Add(typeof(ThresholdMode));

            try
            {
                tempCalibration = FileManager.LoadFromXml<Calibration>(pathToCal, knownTypes);
            }
            catch (Exception e)
            {
                Calibration = new Calibration();
                IsCalibrated = false;
                Logger.Log("Failed to load calibration file for camera pair: " + Name, LogType.Error, e);
                return false;
            }


            Calibration = tempCalibration;
            IsCalibrated = true;

            return true;
        }

        /// <summary>
        /// Settings whose resolution reads back as zero get 1248 by 1082.
        /// </summary>
        [OnDeserialized()]
        private void OnDeserialized(StreamingContext context)
        {
            if (XResolution == 0) XResolution = 1248;
            if (YResolution == 0) YResolution = 1082;
        }
        #endregion
    }
}
