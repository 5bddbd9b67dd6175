using PellaRen.Common.Managers;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// An object containing a list of measurements to be executed in order
    /// </summary>
    [DataContract(Namespace = "")]
    public class Procedure
    {
        /// <summary>
        /// Gets or sets the Procedure Name
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the list of Measurements used in this Procedure
        /// </summary>
        [DataMember]
        public List<string> MeasurementNames { get; set; }

        /// <summary>
        /// Gets or sets a value whether this is the default Procedure
        /// </summary>
        [DataMember]
        public bool? IsDefaultProcedure { get; set; }

        /// <summary>
        /// Every procedure is stored as one XML file in the folder the start loads them from, named
        /// after the procedure, so two procedures with the same name overwrite each other.
        /// </summary>
        private static readonly string PATH = App.PROCEDURES_PATH;

        /// <summary>
        /// Initializes a new instance of the Procedure class
        /// </summary>
        public Procedure()
        {
            // Name starts empty rather than null so that building the file path never fails on a
            // fresh instance.
            Name = "";
            MeasurementNames = new List<string>();
        }

        /// <summary>
        /// Initializes a new instance of the Procedure class
        /// </summary>
        /// <param name="newName">Name of the procedure to add</param>
        public Procedure(string newName, bool? isDefault = false)
        {
            Name = newName;
            MeasurementNames = new List<string>();
            IsDefaultProcedure = isDefault;
        }

        /// <summary>
        /// Adds a new procedure to the procedure list
        /// </summary>
        /// <returns>A value indicating whether the procedure was added or not</returns>
        public bool AddProcedure()
        {
            // Adding only writes the file; a procedure whose name matches an existing file
            // replaces it without a check.
            return SaveProcedure();
        }

        /// <summary>
        /// Makes a copy of an existing Procedure
        /// </summary>
        /// <param name="toCopy">A reference to the Procedure to copy</param>
        /// <returns>A value whether the procedure was completed successfully or not</returns>
        public bool CopyProcedure(Procedure toCopy)
        {
            // The copy's name is derived from the source, e.g. "Default Sequence" becomes "Copy of
            // Default Sequence", which keeps the copy from saving over the original's file.
            Name = "Copy of " + toCopy.Name;
            // Measurement names are appended to whatever this instance already holds, so the copy
            // starts empty only when called on a freshly constructed Procedure.
            foreach (string measurementName in toCopy.MeasurementNames)
            {
                MeasurementNames.Add(measurementName);
            }

            return SaveProcedure();
        }

        /// <summary>
        /// Removes a procedure from the procedures list
        /// </summary>
        public void RemoveProcedure()
        {
            // File.Delete does not throw when the file is absent, so removing an unsaved procedure
            // is a no-op.
            File.Delete(System.IO.Path.Combine(PATH, Name + ".xml"));
        }

        /// <summary>
        /// Removes a measurement from a procedure
        /// </summary>
        /// <param name="removeName">Name of measurement to remove</param>
        /// <returns>A valid indicating whether the measurement was removed or not</returns>
        public bool RemoveMeasurement(string removeName)
        {
            // List.Remove drops only the first match, so a name listed twice keeps its other
            // entries; the file is saved even when nothing was removed.
            MeasurementNames.Remove(removeName);
            return SaveProcedure();
        }

        /// <summary>
        /// Renames a procedure
        /// </summary>
        /// <param name="newName">The name of the Procedure</param>
        /// <param name="oldName">The old name of the Procedure</param>
        /// <returns>A value indicating whether the Procedure was added or not</returns>
        public bool RenameProcedure(string newName, string oldName)
        {
            // The new file is written first and the old one is deleted only after the save
            // succeeds, so a failed save leaves the procedure on disk under its old name.
            Name = newName;

            bool saved = SaveProcedure();
            if (saved && !string.Equals(newName, oldName, System.StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(System.IO.Path.Combine(PATH, oldName + ".xml"));
            }
            return saved;
        }

        /// <summary>
        /// Adds a measurement to a procedure
        /// </summary>
        /// <param name="newName">Name of measurement to add</param>
        /// <returns>A value indicating whether the Procedure was added or not</returns>
        public bool AddMeasurement(string newName)
        {
            MeasurementNames.Add(newName);
            return SaveProcedure();
        }

        /// <summary>
        /// Renames a measurement within a procedure
        /// </summary>
        /// <param name="newName">The new name of the measurement</param>
        /// <param name="oldName">The name of the measurement to rename</param>
        /// <returns>A value indicating whether the Procedure was added or not</returns>
        public bool RenameMeasurement(string newName, string oldName)
        {
            // The renamed measurement keeps its place in the run order.
            int index = MeasurementNames.IndexOf(oldName);
            if (index < 0) MeasurementNames.Add(newName); else MeasurementNames[index] = newName;

            // update the measurement names in defined sessions
            foreach (Session session in App.Sessions)
            {
                // Only session entries tied to this procedure are rewritten; the same measurement
                // name under other procedures is left alone. ToList takes a snapshot before the
                // entries are changed.
                List<ProcMeasTemplate> list = session.ActiveMeasurementNames.Where(x => x.ProcedureName == Name && x.MeasurementName == oldName).ToList();
                foreach (var mem in list)
                {
                    mem.MeasurementName = newName;
                }
            }

            // The session entries changed above are not saved here; only the procedure file is
            // written.
            bool result = SaveProcedure();
            return result;
        }

        /// <summary>
        /// Changes the location of a measurement within a procedure
        /// </summary>
        /// <param name="oldIndex">The original index of the measurement</param>
        /// <param name="newIndex">The new index of the measurement</param>
        /// <returns>A value whether the change was made or not</returns>
        public bool MoveMeasurement(int oldIndex, int newIndex)
        {
            // The snapshot lets a failed move restore the exact previous order.
            var originalMeasurements = MeasurementNames.ToArray();
            try
            {
                var newMeas = MeasurementNames[oldIndex];
                MeasurementNames.RemoveAt(oldIndex);
                // Indexes count after the removal, e.g. moving item 0 to 2 in [A,B,C,D] gives
                // [B,C,A,D]; newIndex equal to the old Count is out of range after RemoveAt and
                // throws.
                MeasurementNames.Insert(newIndex, newMeas);
                return SaveProcedure();
            }
            catch (System.Exception)
            {
                // A new list replaces the old one, so any outside reference to the previous list
                // still sees the partly changed order.
                MeasurementNames = new List<string>(originalMeasurements);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
            return false;
        }

        /// <summary>
        /// Saves the procedure to a file
        /// </summary>
        /// <returns>Returns a value whether the procedure was saved or not</returns>
        private bool SaveProcedure()
        {
            // The file name comes from Name, so characters invalid in a file name make the save
            // fail and return false.
            string path = System.IO.Path.Combine(PATH, Name + ".xml");
            try
            {
                FileManager fileMan = new FileManager();
                fileMan.SaveToXml(this, path);
                return true;
            }
            catch(System.Exception)
            {
                // Every save error is swallowed; callers only learn of it from the false return.
                return false;
            }
        }

        /// <summary>
        /// Function to run after Deserializing this Procedure
        /// </summary>
        /// <param name="context">The Streaming Context</param>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // The serializer does not run the constructor, so a file without a measurement list
            // would leave this null.
            MeasurementNames = MeasurementNames ?? new List<string>();
            // The default flag is never trusted from the file; it is recomputed from the name, so
            // only a procedure named exactly "Default Sequence" is default after loading.
            if (!string.IsNullOrEmpty(Name) && Name == "Default Sequence")
            {
                IsDefaultProcedure = true;
            }
            else
            {
                IsDefaultProcedure = false;
            }
        }
    }
}
