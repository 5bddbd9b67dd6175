using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SMR.CV;
using PellaRen.Common.Managers;
using EZMetrology.Debugging;
using System.Numerics;
using System.Runtime.Serialization;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// An object containing information about a tracker design, including the target layout
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class Tracker
    {
        /// <summary>
        /// Gets or sets a unique global id
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the TrackerDef
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the nominal step size between targets (in mm)
        /// </summary>
        [DataMember]
        public double NominalStep { get; set; }

        /// <summary>
        /// Gets or sets the diameter of a target dot in pixels
        /// </summary>
        [DataMember]
        public int DotDiameter { get; set; }

        /// <summary>
        /// Gets or sets the number of targets on the TrackerDef
        /// </summary>
        [DataMember]
        public int Targets { get; set; }

        /// <summary>
        /// Gets or sets the TrackerDef definition
        /// </summary>
        [DataMember]
        public List<SMR.CV.Point3D> Definition { get; set; }

        /// <summary>
        /// Gets or sets the width (in targets/columns) of the default tracker definition
        /// </summary>
        [DataMember]
        public int NominalWidth { get; set; }

        /// <summary>
        /// Gets or sets the height (in targets/rows) of the default tracker definition
        /// </summary>
        [DataMember]
        public int NominalHeight { get; set; }

        /// <summary>
        /// Gets or sets the calibration date
        /// </summary>
        [DataMember]
        public DateTime CalibrationDate { get; set; }

        /// <summary>
        /// Gets or sets the tracker calibration error (in mm)
        /// </summary>
        [DataMember]
        public double CalibrationError { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the tracker is calibrated or not
        /// </summary>
        [DataMember]
        public bool IsCalibrated { get; set; }

        /// <summary>
        /// Gets or sets the calibration image error (in pixels)
        /// </summary>
        [DataMember]
        public double ImageError { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the Tracker is verified or not
        /// </summary>
        [DataMember]
        public bool IsVerified { get; set; }

        /// <summary>
        /// The position of the tracker target for cal verify
        /// </summary>
        [DataMember]
        public SMR.CV.Point3D VerifyPosition { get; set; }

        /// <summary>
        /// The type of calibration target used to calibrate/ verify this tracker
        /// </summary>
        [DataMember]
        public TrackerCalibType CalibrationType { get; set; }

        /// <summary>
        /// The live calibration image error (in pixels)
        /// </summary>
        public double LiveImageError { get; set; }

        /// <summary>
        /// Gets or sets the current transformation calculated (when making measurements)
        /// </summary>
        public Matrix4x4 CurrentTransformation { get; set; }

        /// <summary>
        /// Gets or sets the sample coordinate transform
        /// </summary>
        public Matrix4x4 SampleTransform { get; set; }

        // A reference to apply the reference transfoform the next camera step (after seek)
        public bool RefApplied = false;

        // path to the tracker files
        private static readonly string PATH = App.TRACKERS_PATH;

        /// <summary>
        /// Gets or sets a value indicating whether the tracker uses only target 1 for the nominal 
        /// </summary>
        [DataMember]
        public bool Uses1Nom { get; set; }

        // This is used in the visual measurement properties when changing the Width and height. 
        // In the backing ((Width * height) -1) == the target count
        public double NominalRatio
        {
            get
            {
                // With no height the ratio falls back to 1.
                double ratio = 1.0;
                // sets the ratio of the tracker. 
                if (NominalHeight > 0)
                    ratio = (double)NominalWidth / (double)NominalHeight;

                // The ratio is folded to be at least 1, so 4 x 51 and 51 x 4 both give 12.75.
                if (ratio < 1)
                    ratio = 1 / ratio;

                return ratio;
            }
        }

        // This is used in the visual measurement properties when changing the Width and height. 
        // In the backing ((Width * height) -1) == the target count
        public double NominalContour
        {
            get
            {
                // Perimeter of the target grid: each side has one more gap than dots, e.g. width
                // 13, height 9, step 13, dot 15 gives 2*((-2)*10+15*9)+2*((-2)*14+15*13) = 230+334
                // = 564.
                return 2*((NominalStep -DotDiameter)*(NominalHeight+1) + DotDiameter*NominalHeight)
                + 2 *((NominalStep - DotDiameter) * (NominalWidth+1) + DotDiameter*NominalWidth);
            }
        }

        /// <summary>
        /// Initializes a new instance of the Tracker class
        /// </summary>
        /// <param name="name">The name for the Tracker</param>
        public Tracker(string name)
        {
            Name = name;
            Definition = new List<SMR.CV.Point3D>();
            Id = Guid.NewGuid();

            // Targets is still 0 here, so this loop never runs and Definition starts empty.
            for (int index = 0; index < Targets; index++)
            {
                Definition.Add(new SMR.CV.Point3D(0, 0, 0));
            }
        }

        /// <summary>
        /// Initializes a new instance of the Tracker class
        /// </summary>
        /// <param name="name">The name for the Tracker</param>
        /// <param name="targets">The number of targets</param>
        public Tracker(string name, int targets)
        {
            Name = name;
            Definition = new List<SMR.CV.Point3D>();
            Id = Guid.NewGuid();
            Targets = targets;

            // Definition starts with one origin point per target, all to be filled later.
            for (int index = 0; index < Targets; index++)
            {
                Definition.Add(new SMR.CV.Point3D(0, 0, 0));
            }
        }

        /// <summary>
        /// Renames the tracker and updates the file
        /// </summary>
        /// <param name="newName">The new Tracker Name</param>
        /// <returns>A value whether the Tracker was saved or not</returns>
        public bool Rename(string newName)
        {
            // The old file must go first, since the file name is the tracker name; if deleting
            // fails nothing is renamed.
            string oldName = Name;
            if (!Delete()) { return false; }
            Name = newName;
            if (Save()) { return true; }
            // If the new file cannot be written, the old name and file are restored.
            Name = oldName;
            Save();
            return false;
        }

        /// <summary>
        /// Saves the TrackerDef to the appropriate location
        /// </summary>
        /// <returns>A value indicating whether the tracker saved successfully</returns>
        public bool Save()
        {
            FileManager fileMan = new FileManager();
            try
            {
                string path = System.IO.Path.Combine(PATH, Name + ".xml");
                fileMan.SaveToXml(this, path);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message, EZMetrology.Debugging.LogType.Error, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes this Tracker from disk 
        /// </summary>
        /// <returns>Returns whether the Tracker file was successfully deleted or not</returns>
        public bool Delete()
        {
            string path = System.IO.Path.Combine(PATH, Name + ".xml");
            try
            {
                if (File.Exists(path)) { File.Delete(path); }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message, EZMetrology.Debugging.LogType.Error, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates the number of targets on this tracker
        /// </summary>
        /// <param name="targetCnt">The new number of targets</param>
        public void UpdateTargets(int targetCnt)
        {
            Targets = targetCnt;

            // A single-target tracker is marked calibrated and verified at once with small
            // non-zero placeholders, so it is treated as usable without a calibration run.
            if (Targets == 1)
            {
                IsCalibrated = true;
                IsVerified = true;
                CalibrationDate = DateTime.Now;
                CalibrationError = 0.0001;
                VerifyPosition = new SMR.CV.Point3D(0.0001, 0.0001, 0.0001);
                CalibrationType = TrackerCalibType.Sticker;
            }
            SyncDefinitionWithTargets();
            // The save result is ignored; failures are only logged inside Save.
            Save();
        }

        /// <summary>
        /// Updates the nominal width of an untrained measurement tracker
        /// </summary>
        /// <param name="nomWidth">Nominal width to set</param>
        public void UpdateNominalWidth(int nomWidth)
        {
            NominalWidth = nomWidth;
            Save();
        }

        /// <summary>
        /// Updates the nominal height of an untrained measurement tracker
        /// </summary>
        /// <param name="nomHeight">Nominal height to set</param>
        public void UpdateNominalHeight(int nomHeight)
        {
            NominalHeight = nomHeight;
            Save();
        }

        /// <summary>
        /// Updates whether this tracker is calibrated
        /// </summary>
        /// <param name="isCalibrated">Whether to set as calibrated or not</param>
        public void UpdateCalibratedFlag(bool isCalibrated)
        {
            IsCalibrated = isCalibrated;
            Save();
        }

        /// <summary>
        /// Updates the nominal dot step distance
        /// </summary>
        /// <param name="dotDistance">The nominal distance between each target</param>
        public void UpdateNominalDotDistance(double dotDistance)
        {
            NominalStep = dotDistance;
            Save();
        }

        /// <summary>
        /// Updates the nominal diameter of each target
        /// </summary>
        /// <param name="dotDiameter">The nominal diameter of each target</param>
        public void UpdateDotDiameter(int dotDiameter)
        {
            DotDiameter = dotDiameter;
            Save();
        }

        /// <summary>
        /// Updates the date the calibration was made
        /// </summary>
        /// <param name="date">The date of the calibration</param>
        public void UpdateCalibrationDate(DateTime date)
        {
            CalibrationDate = date;
            Save();
        }

        /// <summary>
        /// Updates the calibration error
        /// </summary>
        /// <param name="calibError">The calibration error</param>
        public void UpdateCalibrationError(double calibError)
        {
            CalibrationError = calibError;
            Save();
        }

        /// <summary>
        /// Updates the calibration verification
        /// </summary>
        /// <param name="isVerified">Flag to determine if the tracker is verified</param>
        public void UpdateVerifiedFlag(bool isVerified)
        {
            IsVerified = isVerified;
            Save();
        }

        /// <summary>
        /// Updates the Tracker Calibration method
        /// </summary>
        /// <param name="calibType">The type of tool that was used to calibrate this tracker</param>
        public void UpdateTrackerCalibType(TrackerCalibType calibType)
        {
            CalibrationType = calibType;
            Save();
        }

        /// <summary>
        /// Updates the position of the target used for verify
        /// </summary>
        /// <param name="verifyPos">The verify position of the calibration target</param>
        public void UpdateVerifyPosition(SMR.CV.Point3D verifyPos)
        {
            VerifyPosition = verifyPos;
            Save();
        }

        /// <summary>
        /// Syncs this tracker's set of target points with its defined list of targets
        /// </summary>
        private void SyncDefinitionWithTargets()
        {
            // When the grid size equals the target count, the grid itself describes the layout and
            // only one nominal point is stored; e.g. 13 x 9 with 117 targets.
            if ((NominalWidth * NominalHeight) == Targets)
            {
                Definition.Clear();
                Definition.Add(new SMR.CV.Point3D(0, 0, 0));
                Uses1Nom = true;
            }
            else
            {
                Uses1Nom = false;
                // handle the case where the definition is smaller than the targets.
                // The Definition is used with a point matching Algo to compute
                // Tracker XYZR
                if (Definition.Count < Targets)
                {
                    // Missing points are padded with origin points so the point matching always
                    // gets one point per target.
                    while (Definition.Count < Targets)
                    {
                        Definition.Add(new SMR.CV.Point3D(0, 0, 0));
                    }
                }
                // handle where the definition has more entries than the number of targets. 
                else if (Definition.Count > Targets)
                {
                    // A single target always collapses to one origin point rather than keeping an
                    // old coordinate.
                    if (Targets == 1)
                    {
                        Definition.Clear();
                        Definition.Add(new SMR.CV.Point3D(0, 0, 0));
                    }
                    else
                    {
                        while (Definition.Count > Targets)
                        {
                            // Surplus points are removed from the front, so the most recently
                            // added points are the ones kept.
                            Definition.RemoveAt(0);
                        }
                    }
                }
            }
        }

        // resets the definitions to the nominal layout
        internal void UniformlyDistributeDefinitionPoints()
        {
            Definition.Clear();
            // Points run row by row from (step, step): with width 13 and step 13 the first row is
            // x = 13..169 at y = 13. The grid starts one step from the origin, not at zero.
            Definition.Capacity = NominalHeight * NominalWidth;
            Definition.AddRange(from y in Enumerable.Range(1, NominalHeight)
                                from x in Enumerable.Range(1, NominalWidth)
                                select new SMR.CV.Point3D(NominalStep * x, NominalStep * y, 0));
        }

        /// <summary>
        /// A class containing info for our different Calibration Trackers
        /// </summary>
        internal static class Calibration
        {
            // all calibration trackers should have this name
            internal const string NAME_STANDARD = "STANDARD_CALIBRATION_TRACKER";

            // creates an instance of the current standard calibration tracker to use
            // for machine calibration. Ideally, functions that act on a calibration
            // tracker will use this rather than specifically select a new instance
            // of a calibration tracker.
            internal static Tracker CreateStandard()
            {
                // The standard tracker is a V2 layout under the shared standard name, so its file
                // is STANDARD_CALIBRATION_TRACKER.xml no matter which design backs it.
                var calTracker = V2.Create();
                calTracker.Name = NAME_STANDARD;
                return calTracker;
            }

            /// <summary>
            /// Contains the data for the Calibration Tracker for VT51 systems
            /// </summary>
            internal static class VT51
            {
                // Tracker name shared by all calibration tracker for vt51 systems.
                internal const string NAME = "VT51_CALIBRATION_TRACKER";

                // this tracker has had one of its targetss removed so the system
                // can determine which targets belongs to a calibration tracker and
                // which does not.
                internal static Tracker Create()
                {
                    // Starts from the V1 13 x 9 layout with 117 targets.
                    var calTracker = V1.Create();
                    calTracker.Name = NAME;
                    // With 116 targets the grid product no longer equals the target count, so the
                    // sync keeps a full point list instead of a single nominal point.
                    calTracker.Targets -= 1;
                    calTracker.SyncDefinitionWithTargets();
                    return calTracker;
                }
            }

            // The current calibration tracker in use for all new systems
            internal static class V2
            {
                // Name for the V2 calibration tracker
                internal const string NAME = "CALIBRATION_TRACKER_V2";
                // The factory for creating the calibration tracker definition
                internal static Tracker Create()
                {
                    // 203 targets is 51 x 4 minus one, so this layout too has one target fewer
                    // than its grid.
                    var calTracker = new Tracker(NAME, 203) { NominalWidth = 51, NominalHeight = 4, NominalStep = 16.67, DotDiameter = 10 };
                    return calTracker;
                }
            }

            // calibration tracker that has 13 x 9 targets
            internal static class V1
            {
                // Name for the V1 calibration tracker
                internal const string NAME = "CALIBRATION_TRACKER_V1";
                // The factory for creating the calibration tracker definition
                internal static Tracker Create()
                {
                    // 117 targets is exactly 13 x 9, a full grid.
                    var calTracker = new Tracker(NAME, 117) { NominalWidth = 13, NominalHeight = 9, NominalStep = 13, DotDiameter = 15 };
                    return calTracker;
                }
            }
        }
    }
}
