/*
 * Keeps a list of tracked-object names and persists it as "Common Parts.xml" in the application's
 * common tracked objects folder through FileManager's XML load and save. Each change method edits
 * the in-memory list and then saves it, except that deleting the last name removes the file
 * instead of saving an empty list. Loading falls back to an empty list when the file is missing.
 */
using EZMetrology.Debugging;
using PellaRen.Common.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// Object that manages Where to save and loah the common tracked object names
    /// </summary>
    [DataContract(Namespace = "")]
    public class CommonTrackedObjects
    {
        #region Published Properties
        /// <summary>
        /// The only serialized member, and so the whole content of the file.
        /// </summary>
        [DataMember]
        public List<string> TrackedObjectsNames { get; set; }
        #endregion Published Properties

        //---------------------------------------------------------------------
        /// <summary>
        /// Default Constructor
        /// </summary>
        //---------------------------------------------------------------------
        public CommonTrackedObjects()
        {
            TrackedObjectsNames = new List<string>();
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Loads the Common tracked object names from a file
        /// </summary>
        /// <returns></returns>
        //---------------------------------------------------------------------
        public static CommonTrackedObjects LoadTrackedObjects()
        {
            var directoryPath = App.COMMONTRACKEDOBJECTS_PATH;
            
            CommonTrackedObjects retValues;
            string xmlFile = Path.Combine(directoryPath, "Common Parts.xml");
            if (File.Exists(xmlFile))
            {
                FileManager fileManager = new FileManager();
                // Returns whatever FileManager deserialises; OnDeserialized replaces a missing
                // list with an empty one.
                retValues = fileManager.LoadFromXml<CommonTrackedObjects>(xmlFile);
            }
            else
            {
                retValues = new CommonTrackedObjects();
            }
            return retValues;
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Add Tracked Objecty and Save it
        /// </summary>
        /// <param name="trackedObj"></param>
        /// <returns></returns>
        public bool AddTrackedObject(string trackedObj)
        {
            // Duplicates are not checked, so the same name can be stored twice.
            TrackedObjectsNames.Add(trackedObj);
            return SaveTrackedObject();
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Saves the Tracked Objects
        /// </summary>
        /// <returns></returns>
        //---------------------------------------------------------------------
        public bool SaveTrackedObject()
        {
            var directoryPath = App.COMMONTRACKEDOBJECTS_PATH;

            var filePath = Path.Combine(directoryPath, "Common Parts.xml");
            // Any exception during saving is reported only as false, with nothing logged.
            try
            {
                FileManager fileManager = new FileManager();
                fileManager.SaveToXml<CommonTrackedObjects>(this, filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Deletes a Common Tracked Object
        /// </summary>
        /// <param name="name"></param>
        //---------------------------------------------------------------------
        public void DeleteTrackedObject(string name)
        {
            // Removes only the first match; an unknown name leaves the list unchanged, but it is
            // still saved if non-empty.
            TrackedObjectsNames.Remove(name);
            if (TrackedObjectsNames.Count > 0)
            {
                SaveTrackedObject();
            }
            else if (TrackedObjectsNames.Count == 0)
            {
                //That's the last one, delete the file
                var directoryPath = App.COMMONTRACKEDOBJECTS_PATH;

                var whereFilesAre = Path.Combine(directoryPath, "Common Parts.xml");
                var somePath = directoryPath;
                try
                {
                    // Errors deleting the file are logged, not thrown; the folder itself is left
                    // in place.
                    if (Directory.Exists(somePath))
                    {
                        if (File.Exists(whereFilesAre))
                        {
                            File.Delete(whereFilesAre);
                        }
                    }
                }
                catch (Exception x)
                {
                    Logger.Log(x.Message, EZMetrology.Debugging.LogType.Exception, x);
                }
            }
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Renames a Common Tracked Object
        /// </summary>
        /// <param name="newName"></param>
        /// <param name="oldName"></param>
        /// <returns></returns>
        //---------------------------------------------------------------------
        public bool RenameTrackedObject(string newName, string oldName)
        {
            // The renamed entry moves to the end of the list, and if oldName is absent the new
            // name is still added.
            TrackedObjectsNames.Remove(oldName);
            TrackedObjectsNames.Add(newName);
            return SaveTrackedObject();
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Checks if the list is null
        /// </summary>
        /// <param name="streamingContext"></param>
        //---------------------------------------------------------------------
        [OnDeserialized]
        public void OnDeserialized(StreamingContext streamingContext)
        {
            // DataContractSerializer does not run constructors, so a file with no
            // TrackedObjectsNames element would leave the list null; this restores an empty list.
            TrackedObjectsNames = TrackedObjectsNames ?? new List<string>();
        }

    }
}
