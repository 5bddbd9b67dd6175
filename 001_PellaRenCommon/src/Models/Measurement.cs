/*
 * Holds one measurement's name, recording metadata, comments and per-group results as a data
 * contract, and manages the files stored for it on disk. Save writes the object as XML to
 * <container>/<CombinedName>/<CombinedName>.xml. DataModelsPresent and GetResolvedRecordedAt both
 * rely on that layout. ClearAllData resets the in-memory fields and deletes files from the working
 * folder and from three trees under App.APP_FULL_PATH and the active session. For each location it
 * removes the folder only if every file delete there succeeded. GetProcedureName and
 * GetMeasurementName split CombinedName on App.PROC_MEAS_NAME_SEPARATOR.
 */
using EZMetrology.Debugging;
using PellaRen.Common.Managers;
using SMR.CV;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// The empty contract namespace keeps serialized elements free of an XML namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Measurement
    {
        [DataMember]
        public string CombinedName { get; set; }

        [DataMember]
        public bool DataPresent { get; set; }

        [DataMember]
        public DateTime RecordedAt { get; set; } = DateTime.MinValue;

        [DataMember]
        public double RecordingTime { get; set; }

        [DataMember]
        public List<TrackerGroupResult> ResultsList { get; set; }

        [DataMember]
        public string Comments { get; set; }

        /// <summary>
        /// ResultsList starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public Measurement(string name)
        {
            CombinedName = name;
            ResultsList = new List<TrackerGroupResult>();
        }

        public override string ToString()
        {
            return CombinedName;
        }

        public void Export(string path)
        {
            Export(path, ExportType.Xml);
        }

        /// <summary>
        /// Only the property changes, and the method always returns true; folders and files named
        /// after the old name are left where they are.
        /// </summary>
        public bool RenameCombinedName(string newName)
        {
            CombinedName = newName;
            return true;
        }

        /// <summary>
        /// Only Csv and Xml do anything; any other ExportType value returns without writing a file.
        /// </summary>
        public void Export(string path, ExportType type)
        {
            switch (type)
            {
                case ExportType.Csv:
                    ExportCsv(path);
                    break;

                case ExportType.Xml:
                    ExportXml(path);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// The working folder uses this object's CombinedName, while the three app-level paths use
        /// selMeasCombName, so the two names may point at different measurements.
        /// </summary>
        public void ClearAllData(string pathToCont, string selMeasCombName)
        {
            Comments = "";
            RecordingTime = 0;

            bool failFile = false;
            bool failXmlFile = false;
            bool failImageDir = false;
            bool failProcDir = false;

            string workingPath = Path.Combine(pathToCont, CombinedName);
            // selMeasCombName appears twice, so the target is a folder of that name nested inside
            // another folder of the same name under the session.
            string measurePath = Path.Combine(new string[]
                {
                    App.APP_FULL_PATH,
                    @"MeasuredXMLs",
                    App.ActiveSession.Name,
                    selMeasCombName,
                    selMeasCombName
                });
            string imagePath = Path.Combine(new string[]
                {
                    App.APP_FULL_PATH,
                    @"Images",
                    App.ActiveSession.Name,
                    selMeasCombName,
                    selMeasCombName
                });
            string procPath = Path.Combine(new string[]
                {
                    App.APP_FULL_PATH,
                    @"ProcessedXMLs",
                    App.ActiveSession.Name,
                    selMeasCombName,
                    selMeasCombName
                });

            DirectoryInfo workingDir = new DirectoryInfo(workingPath);

            DirectoryInfo measureDir = new DirectoryInfo(measurePath);

            DirectoryInfo imageDir = new DirectoryInfo(imagePath);

            DirectoryInfo procDir = new DirectoryInfo(procPath);

            if (workingDir.Exists)
            {
                foreach (FileInfo file in workingDir.EnumerateFiles())
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Measurement.ClearAllData(): Could not delete file. ",
                            LogType.Error, ex);
                        failFile = true;
                    }
                }
            }

            if(measureDir.Exists)
            {
                foreach(FileInfo file in measureDir.EnumerateFiles())
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Measurement.ClearAllData(): Could not delete file. ",
                            LogType.Error, ex);
                        failXmlFile = true;
                    }
                }
            }

            // Only files inside subdirectories of imagePath are deleted here; files sitting
            // directly in imagePath are not enumerated.
            if (imageDir.Exists)
            {
                foreach (DirectoryInfo dir in imageDir.EnumerateDirectories())
                {
                    foreach (FileInfo file in dir.EnumerateFiles())
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Measurement.ClearAllData(): Could not delete file. ",
                                LogType.Error, ex);
                            failImageDir = true;
                        }
                    }

                    // failImageDir is never reset inside the loop, so after one failed delete this
                    // subdirectory and every later one are kept.
                    if(!failImageDir)
                        dir.Delete();
                }
            }

            if(procDir.Exists)
            {
                foreach(FileInfo file in procDir.EnumerateFiles())
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Measurement.ClearAllData(): Could not delete file. ",
                            LogType.Error, ex);
                        failProcDir = true;
                    }
                }
            }

            // DataPresent stays true only when a working-folder file could not be deleted;
            // failures in the other three locations leave it false.
            DataPresent = failFile;
            ResultsList = new List<TrackerGroupResult>();

            // The working folder is removed recursively, so any subfolders it still has go with
            // it.
            if(!failFile)
            {
                if(Directory.Exists(workingPath))
                {
                    Directory.Delete(workingPath, true);
                }
            }

            // The next three deletes are non-recursive, so Directory.Delete throws IOException if
            // the folder still holds anything, such as a subdirectory.
            if(!failXmlFile)
            {
                if(Directory.Exists(measurePath))
                {
                    Directory.Delete(measurePath);
                }
            }

            if(!failImageDir)
            {
                if(Directory.Exists(imagePath))
                {
                    Directory.Delete(imagePath);
                }
            }

            if(!failProcDir)
            {
                if(Directory.Exists(procPath))
                {
                    Directory.Delete(procPath);
                }
            }
        }

        /// <summary>
        /// Builds &lt;pathToCont&gt;/&lt;CombinedName&gt;/&lt;CombinedName&gt;.xml. Any exception
        /// from FileManager.SaveToXml is logged and reported as false rather than rethrown.
        /// </summary>
        public bool Save(string pathToCont)
        {
            FileManager fm_file = new FileManager();
            String measPath = Path.Combine(pathToCont, CombinedName, CombinedName + ".xml");
            try
            {
                fm_file.SaveToXml(this, measPath);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message, LogType.Error, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The measurement's own XML is excluded by a case-insensitive prefix match on
        /// CombinedName. For example, with files "A.xml" and "model1.xml" under folder "A", the
        /// method returns true. A data model whose file name happens to begin with CombinedName is
        /// also excluded.
        /// </summary>
        public bool DataModelsPresent(string contPath)
        {
            string path = Path.Combine(contPath, this.CombinedName);
            if (!Directory.Exists(path))
            {
                return false;
            }

            // Get all XML files, other than the Measurement XML (i.e. data models), within measurement.
            return Directory
                .EnumerateFiles(path, "*.xml")
                .Any(f => !Path.GetFileName(f).StartsWith(this.CombinedName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// If the separator is absent, Split returns a single element, so this method and
        /// GetMeasurementName both return the whole name.
        /// </summary>
        public string GetProcedureName()
        {
            if (CombinedName == null)
            {
                return null;
            }

            string[] nameParts = CombinedName.Split(App.PROC_MEAS_NAME_SEPARATOR);
            return nameParts.First();
        }

        public string GetMeasurementName()
        {
            if (CombinedName == null)
            {
                return null;
            }

            string[] nameParts = CombinedName.Split(App.PROC_MEAS_NAME_SEPARATOR);
            return nameParts.Last();
        }

        /// <summary>
        /// The fallback is the last-write time in local time of the XML that Save writes, when
        /// sessionPath is the same container folder. It returns MinValue if that file is missing
        /// too.
        /// </summary>
        public DateTime GetResolvedRecordedAt(string sessionPath)
        {
            if (RecordedAt != DateTime.MinValue)
                return RecordedAt;

            string measXmlPath = Path.Combine(sessionPath, CombinedName, $"{CombinedName}.xml");
            if (File.Exists(measXmlPath))
                return File.GetLastWriteTime(measXmlPath);

            return DateTime.MinValue;
        }


        /// <summary>
        /// GetType() makes the serializer use the runtime type, so a derived instance is written
        /// under its own contract.
        /// </summary>
        private void ExportXml(string path)
        {
            using (XmlWriter writer = XmlWriter.Create(path))
            {
                var serializer = new DataContractSerializer(GetType());
                serializer.WriteObject(writer, this);
            }
        }

        private void ExportCsv(string path)
        {
        }
    }
}
