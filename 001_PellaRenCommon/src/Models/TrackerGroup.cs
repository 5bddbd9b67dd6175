using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Numerics;
using System.Runtime.Serialization;
using SMR.CV;
using PellaRen.Common.Managers;
using EZMetrology.Debugging;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// A group of trackers measured together (engine, wheel probe or cloud)
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class TrackerGroup
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public TrackerGroupType Type { get; set; }

        // Ids of the member trackers; for a cloud group index 0 is the center tracker
        [DataMember]
        public List<Guid> ListOfTrackerID { get; set; }

        [DataMember]
        public string Barcode { get; set; }

        [DataMember]
        public DateTime DateCreated { get; set; }

        // Orientation offset applied to each computed group transformation
        [DataMember]
        public Matrix4x4 OrientationOffset { get; set; }

        // Wheel probe: tracker positions relative to each of the 4 calibrated cones
        [DataMember]
        public List<PointCollection> ConeDefinition { get; set; }

        [DataMember]
        public DateTime WheelProbeCalibDate { get; set; }

        [DataMember]
        public List<VerifiedCone> VerifiedCones { get; set; }

        [DataMember]
        public WheelCalibVerifResult WheelCalibVerifResult { get; set; }

        // Cloud: the tracker design the cloud trackers are copies of, and how many there are
        [DataMember]
        public Guid CloudTrackerTemplateID { get; set; }

        [DataMember]
        public int NumberOfCloudTrackers { get; set; }

        public bool StructuredTGIsCalibrated => WheelProbeCalibDate != DateTime.MinValue;

        // Live measurement state
        public Matrix4x4 CurrentTransformation { get; set; }
        public Matrix4x4 FinalTransformation { get; set; }
        public double TransformationError { get; set; }
        public double WheelConeError { get; set; }
        public bool TrackerGroupFound { get; set; }
        public List<TrackerGroupResult> Results { get; set; }
        public Point3D StaticPosition { get; set; }
        public Point3D StaticOrientation { get; set; }
        public List<KeyValuePair<Ensemble, double>> AbsoluteAngles { get; set; }
        public bool IsSorted { get; set; }
        public bool PredictionTimedOut { get; set; }
        public DateTime StartPredictTime { get; set; }
        public bool IsTrackingPrediction => StartPredictTime != DateTime.MinValue;
        public int ResetPredictionAfterGoodFrames { get; set; }

        // A reference to apply the reference transform the next camera step (after seek)
        public bool RefApplied = false;

        // path to the tracker group files
        private static readonly string PATH = App.TRACKER_GROUPS_PATH;

        /// <summary>
        /// Initializes a new instance of the TrackerGroup class. A wheel probe group gets its own
        /// 3-dot trackers: 3 for Structured, 9 for StructuredStarburst.
        /// </summary>
        public TrackerGroup(string name, TrackerGroupType type)
        {
            Id = Guid.NewGuid();
            Name = name;
            Type = type;
            Barcode = string.Empty;
            DateCreated = DateTime.Now;
            OrientationOffset = Matrix4x4.Identity;
            ListOfTrackerID = new List<Guid>();
            // Acquisition reads a starburst group's first cone before the group is calibrated: until
            // then that cone is empty (not defined), which gives no starburst order.
            ConeDefinition = type == TrackerGroupType.StructuredStarburst ? new List<PointCollection> { new PointCollection() } : new List<PointCollection>();
            VerifiedCones = new List<VerifiedCone>();

            int probeTrackers = type == TrackerGroupType.Structured ? 3 : type == TrackerGroupType.StructuredStarburst ? 9 : 0;
            for (int index = 0; index < probeTrackers; index++)
            {
                Tracker tracker = new Tracker(NameUtilities.GetUniqueName("3-Dot Tracker", App.Trackers.Select(t => t.Name).ToList(), true), 3);
                tracker.Save();
                App.AddTracker(tracker);
                ListOfTrackerID.Add(tracker.Id);
            }
        }

        /// <summary>
        /// Gets the trackers of a group, in the group's order
        /// </summary>
        public static List<Tracker> GetTrackersFor(TrackerGroup group) => GetTrackersFor(group, out _);

        public static List<Tracker> GetTrackersFor(TrackerGroup group, out List<Guid> listOfIds)
        {
            List<Tracker> trackers = group.ListOfTrackerID.Join(App.Trackers, id => id, t => t.Id, (id, t) => t).ToList();
            listOfIds = trackers.Select(t => t.Id).ToList();
            return trackers;
        }

        /// <summary>
        /// Makes the cloud trackers of a cloud group: NumberOfCloudTrackers copies of its template
        /// tracker, each with a new id
        /// </summary>
        public static List<Tracker> GenerateCloudTrackersFor(TrackerGroup group)
        {
            Tracker template = App.Trackers.FirstOrDefault(t => t.Id == group.CloudTrackerTemplateID);
            if (template == null) { return new List<Tracker>(); }

            return Enumerable.Range(1, group.NumberOfCloudTrackers).Select(i => new Tracker(template.Name + " " + i, template.Targets)
            {
                Definition = template.Definition,
                DotDiameter = template.DotDiameter,
                NominalHeight = template.NominalHeight,
                NominalStep = template.NominalStep,
                NominalWidth = template.NominalWidth,
                Uses1Nom = template.Uses1Nom,
                IsCalibrated = template.IsCalibrated,
            }).ToList();
        }

        // Indices of the starburst trackers ordered by angle around the center of cone 1's layout;
        // none while the cone is not defined (empty)
        public List<int> GetStarburstOrder()
        {
            PointCollection cone = ConeDefinition[0];
            double x = cone.Sum(p => p.X) / cone.Count, y = cone.Sum(p => p.Y) / cone.Count;
            return Enumerable.Range(0, cone.Count).OrderBy(i => Math.Atan2(cone[i].Y - y, cone[i].X - x)).ToList();
        }

        public void AddTracker(Guid trackerId)
        {
            ListOfTrackerID.Add(trackerId);
            Save();
        }

        // Returns the number of ids removed
        public int RemoveTracker(Guid trackerId)
        {
            int count = ListOfTrackerID.RemoveAll(id => id == trackerId);
            Save();
            return count;
        }

        // The center tracker of a cloud group is kept first in the list, once
        public void AddCenterPointTracker(Guid trackerId)
        {
            ListOfTrackerID.Remove(trackerId);
            ListOfTrackerID.Insert(0, trackerId);
            Save();
        }

        public void ReplaceCenterPointTracker(Guid oldTrackerId, Guid newTrackerId)
        {
            ListOfTrackerID.Remove(oldTrackerId);
            AddCenterPointTracker(newTrackerId);
        }

        // Removes the center tracker (more than 4 targets and not Uses1Nom) from the group
        public void SetCenterTrackerToNull()
        {
            ListOfTrackerID.RemoveAll(id => App.Trackers.Any(t => t.Id == id && t.Targets > 4 && !t.Uses1Nom));
            Save();
        }

        public void SetCloudTracker(Guid trackerId)
        {
            CloudTrackerTemplateID = trackerId;
            Save();
        }

        public void SetNumberOfCloudTrackers(int number)
        {
            NumberOfCloudTrackers = number;
            Save();
        }

        // Saves only on a change, so the tracker preview's unsaved temporary group stays off disk
        public void SetOrientationOffset(Matrix4x4 offset)
        {
            if (OrientationOffset == offset) { return; }
            OrientationOffset = offset;
            Save();
        }

        public void SetWheelTrackerVerifyResults(WheelCalibVerifResult result)
        {
            WheelCalibVerifResult = result;
            Save();
        }

        public void UpdateBarcode(string barcode)
        {
            Barcode = barcode;
            Save();
        }

        public void UpdateDateCreated(DateTime date)
        {
            DateCreated = date;
            Save();
        }

        /// <summary>
        /// Renames the tracker group and updates the file
        /// </summary>
        public bool Rename(string newName)
        {
            // The file name is the group name, so the old file goes first.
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
        /// Saves the tracker group to the appropriate location
        /// </summary>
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
        /// Deletes this tracker group from disk
        /// </summary>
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
    }
}
