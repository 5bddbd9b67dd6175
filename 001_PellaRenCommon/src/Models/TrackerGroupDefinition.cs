/*
 * Holds the setup of one tracker group: linked definition and reference coordinates, the offsets
 * applied to them, and the derived FinalDefinition and FinalReference point collections, all
 * persisted through the DataContract serializer. The constructor seeds these lists from the
 * group's type and the trackers in App, then saves the active session. Definition coordinates come
 * from manual entry, from tracker-to-tracker distances in Offset alignment
 * (ComputeDefCoordFromOffs), or from averaged measurement transforms mapped into a reference
 * tracker's frame (CalculateDefCoordUsingRef). UpdateFinalDefinition and then UpdateFinalReference
 * turn the linked coordinates into final collections, so the reference must be rebuilt after the
 * definition changes. Changes are reported through events, and PropertyChanged handlers on the
 * definition Point3D objects must be reattached whenever those objects are replaced.
 */
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.Enums;
using PellaRen.Common.Extensions;
using MathNet.Numerics.LinearAlgebra.Double.Solvers;
using MathNet.Numerics.Optimization.LineSearch;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// Serialized with an empty XML namespace; only members marked DataMember are persisted, so
    /// WheelAlignmentResultsTemp and TrackerGroupVerifyResults are lost on save and load.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TrackerGroupDefinition
    {
        /// <summary>
        /// Raised by the definition offset setters and, through SubscribeToLinkedDefinitionCoords,
        /// whenever a Point3D held by LinkedDefinitionCoords raises PropertyChanged.
        /// </summary>
        public event EventHandler DefinitionChanged;
        /// <summary>
        /// Raised when FinalDefinition is replaced and whenever the collection it currently holds
        /// raises ListChanged.
        /// </summary>
        public event EventHandler FinalDefinitionChanged;
        /// <summary>
        /// Shared by ImageError, CalibrationError and DefinitionError, so a handler cannot tell
        /// from the event which value changed.
        /// </summary>
        public event EventHandler ErrorChanged;
        public event EventHandler WheelAlignmentResultsChanged;
        public event EventHandler ReferenceVerifyResultsChanged;

        [DataMember]
        public Guid TrackerGroupId { get; set; }
        [DataMember]
        public List<TrackerCoordinate> LinkedDefinitionCoords { get; set; }
        [DataMember]
        public List<TrackerCoordinate> LinkedReferenceCoords { get; set; }
        [DataMember]
        public Point3D DefinitionOffset { get; set; }
        [DataMember]
        public Point3D ReferenceOffset { get; set; }
        [DataMember]
        public SortedDictionary<int, string> TrackedObjectNames { get; set; }
        /// <summary>
        /// Backing field for FinalDefinition; the setter moves the ListChanged handler from the old
        /// collection to the new one.
        /// </summary>
        private SMR.CV.PointCollection _finalDefinition;
        [DataMember]
        public SMR.CV.PointCollection FinalDefinition
        {
            get => _finalDefinition;
            set
            {
                // Assigning the collection already held returns early, so the handler is not
                // attached twice and no event is raised.
                if (_finalDefinition == value)
                {
                    return;
                }

                if (_finalDefinition != null)
                {
                    // Detaching first keeps the replaced collection from raising
                    // FinalDefinitionChanged for this object later.
                    _finalDefinition.ListChanged -= OnFinalDefinitionChanged;
                }

                _finalDefinition = value;
                // Turned on so that edits made inside the collection after assignment reach
                // OnFinalDefinitionChanged.
                _finalDefinition.RaiseListChangedEvents = true;
                _finalDefinition.ListChanged += OnFinalDefinitionChanged;
                // The replacement counts as a change in its own right, so listeners are told once
                // even though the new collection has not raised ListChanged.
                OnFinalDefinitionChanged(this, EventArgs.Empty);
            }
        }
        [DataMember]
        public SMR.CV.PointCollection FinalReference { get; set; }
        private double _imageError;
        [DataMember]
        public double ImageError
        {
            get
            {
                return _imageError;
            }
            set
            {
                // Equal values do not raise ErrorChanged; because NaN never equals NaN, assigning
                // NaN raises the event every time.
                if (_imageError == value)
                {
                    return;
                }

                _imageError = value;
                OnErrorChanged(this, EventArgs.Empty);
            }
        }
        private double _calibrationError;
        [DataMember]
        public double CalibrationError
        {
            get
            {
                return _calibrationError;
            }
            set
            {
                if (_calibrationError == value)
                {
                    return;
                }

                _calibrationError = value;
                OnErrorChanged(this, EventArgs.Empty);
            }
        }
        private double _definitionError;
        [DataMember]
        public double DefinitionError
        {
            get
            {
                return _definitionError;
            }
            set
            {
                if (_definitionError == value)
                {
                    return;
                }

                _definitionError = value;
                OnErrorChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Plain auto-properties from here down raise no events when set.
        /// </summary>
        [DataMember]
        public double Verification { get; set; }
        [DataMember]
        public int NumberOfLugnuts { get; set; }
        [DataMember]
        public double BoltPattern { get; set; }
        [DataMember]
        public SMR.CV.AngleConvention AngleConvention { get; set; }
        [DataMember]
        public TrackerGroupAlignmentOptionType AlignmentType { get; set; }
        [DataMember]
        public Guid MasterReferenceTrackerGroupID { get; set; }
        [DataMember]
        public TrackerAxisRotations SelectedXAxis { get; set; }
        [DataMember]
        public TrackerAxisRotations SelectedYAxis { get; set; }
        [DataMember]
        public TrackerAxisRotations SelectedZAxis { get; set; }
        private WheelAlignmentResults _wheelAlignmentResults;
        [DataMember]
        public WheelAlignmentResults WheelAlignmentResults
        {
            get => _wheelAlignmentResults;
            set
            {
                if (_wheelAlignmentResults == value)
                {
                    return;
                }

                _wheelAlignmentResults = value;
                OnWheelAlignmentResultsChanged(this, EventArgs.Empty);
            }
        }
        [DataMember]
        public bool MirrorDefinition { get; set; }

        /// <summary>
        /// Not a DataMember, so it only lives for the current run; its setter raises no event,
        /// unlike WheelAlignmentResults.
        /// </summary>
        public WheelAlignmentResults WheelAlignmentResultsTemp { get; set; }
        public TrackerGroupVerifyResults TrackerGroupVerifyResults { get; set; }

        [DataMember]
        public TrackerGroupType TGType { get; set; }

        /// <summary>
        /// Set to true by the constructor and by ComputeDefCoordFromOffs() in Offset alignment;
        /// nothing in this class sets it to false.
        /// </summary>
        [DataMember]
        public bool DefCoordComputedFromOffsets { get; set; }

        /// <summary>
        /// Builds the initial coordinate lists for the group's type; FinalDefinition goes through
        /// its property setter, so FinalDefinitionChanged fires while the object is still being
        /// built.
        /// </summary>
        public TrackerGroupDefinition(TrackerGroup trackerGroup)
        {
            TrackerGroupId = trackerGroup.Id;
            DefinitionOffset = new Point3D();
            ReferenceOffset = new Point3D();
            // DefinitionOffset and ReferenceOffset are assigned twice with zero points; the later
            // assignments are the ones that remain.
            AngleConvention = SMR.CV.AngleConvention.Euler;
            DefinitionOffset = new Point3D(0, 0, 0);
            ReferenceOffset = new Point3D(0, 0, 0);

            LinkedDefinitionCoords = new List<TrackerCoordinate>();
            LinkedReferenceCoords = new List<TrackerCoordinate>();

            FinalDefinition = new SMR.CV.PointCollection();
            FinalReference = new SMR.CV.PointCollection();

            TGType = trackerGroup.Type;
            MasterReferenceTrackerGroupID = Guid.Empty;
            DefCoordComputedFromOffsets = true;

            TrackedObjectNames = new SortedDictionary<int, string>();

            SelectedXAxis = TrackerAxisRotations.XPos;
            SelectedYAxis = TrackerAxisRotations.YPos;
            SelectedZAxis = TrackerAxisRotations.ZPos;

            // FreeForm: one definition and one reference coordinate per tracker ID, in
            // ListOfTrackerID order, each starting at the origin.
            if (trackerGroup.Type == TrackerGroupType.FreeForm)
            {
                foreach (Guid trackerId in trackerGroup.ListOfTrackerID)
                {
                    Tracker tr = App.Trackers.FirstOrDefault(t => t.Id == trackerId);
                    string name = "";
                    if (tr == null)
                    {
                        // A tracker ID with no matching Tracker in App.Trackers still gets a
                        // coordinate, labelled "N/A".
                        name = "N/A";
                    }
                    else
                    {
                        name = tr.Name;
                    }

                    TrackerCoordinate d = new TrackerCoordinate(trackerId, new Point3D(0, 0, 0), name);
                    LinkedDefinitionCoords.Add(d);
                    TrackerCoordinate r = new TrackerCoordinate(trackerId, new Point3D(0, 0, 0), name);
                    LinkedReferenceCoords.Add(r);

                    // The zero points keep both final collections the same length as the linked
                    // coordinate lists until UpdateFinalDefinition rebuilds them.
                    FinalDefinition.Add(new SMR.CV.Point3D(0, 0, 0));
                    FinalReference.Add(new SMR.CV.Point3D(0, 0, 0));
                }
            }
            else if (trackerGroup.Type == TrackerGroupType.StructuredStarburst)
            {
                //definition
                for (int i = 0; i < 4; i++)
                {
                    // Needs at least four nominal starburst points, and the reference loop below
                    // needs at least nine tracker IDs; fewer throws ArgumentOutOfRangeException.
                    Point3D p = App.Current.StarBurstNominalDefinitions[i];
                    // Definition points take their nominal positions and no tracker ID
                    // (Guid.Empty); cone labels count from 1 while tracker labels below count from
                    // 0.
                    TrackerCoordinate d = new TrackerCoordinate(Guid.Empty, p, "Cone " + (i + 1).ToString());
                    LinkedDefinitionCoords.Add(d);
                }

                //reference
                for (int i = 0; i < 9; i++)
                {
                    // Reference coordinates link to the first nine tracker IDs by position; IDs
                    // past the ninth get no reference coordinate.
                    TrackerCoordinate r = new TrackerCoordinate(trackerGroup.ListOfTrackerID[i], new Point3D(0, 0, 0), "Tracker " + i.ToString());
                    LinkedReferenceCoords.Add(r);
                }
            }
            else if (trackerGroup.Type == TrackerGroupType.Structured)
            {
                //definition
                for (int i = 0; i < 3; i++)
                {
                    // Structured groups take four nominal wheel-probe points (three in this loop,
                    // the fourth just below) and need at least three tracker IDs for the reference
                    // loop.
                    Point3D p = App.Current.DefaultWheelProbeNominalDefinitions[i];
                    TrackerCoordinate d = new TrackerCoordinate(Guid.Empty, p, "Cone " + (i + 1).ToString());
                    LinkedDefinitionCoords.Add(d);
                }
                // The fourth cone is added apart from the loop but the same way, so the definition
                // list ends with four entries.
                LinkedDefinitionCoords.Add(new TrackerCoordinate(Guid.Empty, App.Current.DefaultWheelProbeNominalDefinitions[3], "Cone 4"));

                //reference
                for (int i = 0; i < 3; i++)
                {
                    TrackerCoordinate r = new TrackerCoordinate(trackerGroup.ListOfTrackerID[i], new Point3D(0, 0, 0), "Tracker " + i.ToString());
                    LinkedReferenceCoords.Add(r);
                }
            }
            else if (trackerGroup.Type == TrackerGroupType.Cloud)
            {
                // Cloud: only one tracker, the "center", gets linked coordinates.
                List<KeyValuePair<Guid, string>> trackerIDAndNames = new List<KeyValuePair<Guid, string>>();
                //select the first found tracker with > 4 targets as the center tracker
                Guid centerTrackerId = trackerGroup.ListOfTrackerID.FirstOrDefault(id =>
                {
                    Tracker tracker = App.Trackers.FirstOrDefault(t => t.Id == id);
                    // A tracker qualifies only if it exists in App.Trackers, has more than four
                    // targets and does not use one nominal.
                    return tracker != null && tracker.Targets > 4 && !tracker.Uses1Nom;
                });
                // When no ID qualifies, FirstOrDefault yields Guid.Empty, this lookup finds
                // nothing and the single entry is named "N/A".
                Tracker centerTracker = App.Trackers.FirstOrDefault(t => t.Id == centerTrackerId);
                string trName = string.Empty;
                if (centerTracker == null)
                {
                    trName = "N/A";
                }
                else
                {
                    trName = centerTracker.Name;
                }
                trackerIDAndNames.Add(new KeyValuePair<Guid, string>(centerTrackerId, trName));

                // The list holds exactly one entry, so this loop adds one definition coordinate,
                // one reference coordinate and one zero point to each final collection.
                foreach (KeyValuePair<Guid, string> trackerIDAndName in trackerIDAndNames)
                {
                    TrackerCoordinate d = new TrackerCoordinate(trackerIDAndName.Key, new Point3D(0, 0, 0), trackerIDAndName.Value);
                    LinkedDefinitionCoords.Add(d);
                    TrackerCoordinate r = new TrackerCoordinate(trackerIDAndName.Key, new Point3D(0, 0, 0), trackerIDAndName.Value);
                    LinkedReferenceCoords.Add(r);

                    FinalDefinition.Add(new SMR.CV.Point3D(0, 0, 0));
                    FinalReference.Add(new SMR.CV.Point3D(0, 0, 0));
                }
            }
            // Attaches OnDefinitionChanged to every definition Point3D created above, so edits to
            // them raise DefinitionChanged.
            SubscribeToLinkedDefinitionCoords();
            // Nothing is saved when no session is active or the active session has no name.
            if (App.ActiveSession == null || App.ActiveSession.Name == null)
            {
                return;
            }

            App.ActiveSession.Save();
        }

        /// <summary>
        /// Mutates the existing DefinitionOffset in place, recomputes coordinates when in Offset
        /// alignment, then raises DefinitionChanged.
        /// </summary>
        public void SetDefinitionOffsetX(double x)
        {
            DefinitionOffset.X = x;
            ComputeDefCoordFromOffs();
            OnDefinitionChanged(this, EventArgs.Empty);
        }
        public void SetDefinitionOffsetY(double y)
        {
            DefinitionOffset.Y = y;
            ComputeDefCoordFromOffs();
            OnDefinitionChanged(this, EventArgs.Empty);
        }
        public void SetDefinitionOffsetZ(double z)
        {
            DefinitionOffset.Z = z;
            ComputeDefCoordFromOffs();
            OnDefinitionChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// Reference offset setters only mutate the point; they neither recompute nor raise events,
        /// and the value is read by the next UpdateFinalReference in Offset mode.
        /// </summary>
        public void SetReferenceOffsetX(double x) => ReferenceOffset.X = x;
        public void SetReferenceOffsetY(double y) => ReferenceOffset.Y = y;
        public void SetReferenceOffsetZ(double z) => ReferenceOffset.Z = z;
        public void SetMasterReferenceTrackerGroupID(Guid masterRefID) => MasterReferenceTrackerGroupID = masterRefID;
        public void SetAlignmentType(TrackerGroupAlignmentOptionType alignmentType) => AlignmentType = alignmentType;
        public void SetSelectedXAxis(TrackerAxisRotations x) => SelectedXAxis = x;
        public void SetSelectedYAxis(TrackerAxisRotations y) => SelectedYAxis = y;
        public void SetSelectedZAxis(TrackerAxisRotations z) => SelectedZAxis = z;

        /// <summary>
        /// Goes through the property, so ErrorChanged fires only when the value differs.
        /// </summary>
        public void SetImageError(double imageError)
        {
            ImageError = imageError;
        }

        public void SetCalibrationError(double calibrationError)
        {
            CalibrationError = calibrationError;
        }

        public void SetDefinitionError(double definitionError)
        {
            DefinitionError = definitionError;
        }
        public void SetNumberOfLugNuts(int numLugNuts)
        {
            NumberOfLugnuts = numLugNuts;
        }
        public void SetBoltPattern(double value)
        {
            BoltPattern = value;
        }

        /// <summary>
        /// Uses the property, so WheelAlignmentResultsChanged fires unless the same instance is
        /// passed again.
        /// </summary>
        public void SetWheelAlignmentResults(WheelAlignmentResults wheelAlignmentResults)
        {
            WheelAlignmentResults = wheelAlignmentResults;
        }

        public void SetWheelAlignmentResultsTemp(WheelAlignmentResults wheelAlignmentResults)
        {
            WheelAlignmentResultsTemp = wheelAlignmentResults;
        }

        /// <summary>
        /// Adds a reference coordinate at the origin even if one for this tracker already exists;
        /// reference coordinates are not subscribed because they do not drive DefinitionChanged.
        /// </summary>
        public void AddReferenceCoord(Guid trackerId)
        {
            Point3D defaultValue = new Point3D(0, 0, 0);
            Tracker tr = App.Trackers.FirstOrDefault(t => t.Id == trackerId);
            string name = tr == null ? "N/A" : tr.Name;
            TrackerCoordinate referenceCoord = new TrackerCoordinate(trackerId, defaultValue, name);
            LinkedReferenceCoords.Add(referenceCoord);
        }

        /// <summary>
        /// Same as AddReferenceCoord but for the definition list, and the new Point3D is hooked so
        /// later edits raise DefinitionChanged.
        /// </summary>
        public void AddDefinitionCoord(Guid trackerId)
        {
            Point3D defaultValue = new Point3D(0, 0, 0);
            Tracker tr = App.Trackers.FirstOrDefault(t => t.Id == trackerId);
            string name = tr == null ? "N/A" : tr.Name;

            TrackerCoordinate definitionCoord = new TrackerCoordinate(trackerId, defaultValue, name);
            LinkedDefinitionCoords.Add(definitionCoord);
            definitionCoord.Coordinate.PropertyChanged += OnDefinitionChanged;
        }

        /// <summary>
        /// Removes only the first coordinate with this tracker ID; an unknown ID is ignored.
        /// </summary>
        public void RemoveReferenceCoord(Guid trackerId)
        {
            TrackerCoordinate referenceCoord = LinkedReferenceCoords.FirstOrDefault(tc => tc.TrackerId == trackerId);
            if (referenceCoord != null)
            {
                LinkedReferenceCoords.Remove(referenceCoord);
            }
        }

        public void RemoveDefinitionCoord(Guid trackerId)
        {
            TrackerCoordinate defCoord = LinkedDefinitionCoords.FirstOrDefault(tc => tc.TrackerId == trackerId);
            if (defCoord != null)
            {
                // Unhooking before removal keeps the removed Point3D from raising
                // DefinitionChanged for this object afterwards.
                defCoord.Coordinate.PropertyChanged -= OnDefinitionChanged;
                LinkedDefinitionCoords.Remove(defCoord);
            }
        }

        /// <summary>
        /// Replaces each reference Point3D with a new zero point; FinalReference keeps its old
        /// values until UpdateFinalReference runs.
        /// </summary>
        public void ResetAllReferenceCoords()
        {
            foreach (TrackerCoordinate referenceCoord in LinkedReferenceCoords)
            {
                referenceCoord.Coordinate = new Point3D(0, 0, 0);
            }
        }

        /// <summary>
        /// Builds a new FinalDefinition by subtracting DefinitionOffset from each point, taking the
        /// points from the linked definition coordinates or, when given, from a single tracker's
        /// own Definition.
        /// </summary>
        public void UpdateFinalDefinition(Tracker singleTracker = null)
        {
            SMR.CV.PointCollection newDefinition = new SMR.CV.PointCollection();

            if (singleTracker == null)
            {
                // Points are taken in LinkedDefinitionCoords order, so FinalDefinition indices
                // line up with that list.
                var coordValues =
                    from dc
                    in LinkedDefinitionCoords
                    select (Point3D)dc.Coordinate;

                foreach (Point3D Coord in coordValues)
                {
                    double x = Coord.X - DefinitionOffset.X;
                    double y = Coord.Y - DefinitionOffset.Y;
                    double z = Coord.Z - DefinitionOffset.Z;

                    // A NaN component becomes 0, e.g. coordinate (10, 5, NaN) with offset (2, 1,
                    // 0) yields (8, 4, 0).
                    if (double.IsNaN(x))
                    {
                        x = 0;
                    }

                    if (double.IsNaN(y))
                    {
                        y = 0;
                    }

                    if (double.IsNaN(z))
                    {
                        z = 0;
                    }

                    newDefinition.Add(new SMR.CV.Point3D(x, y, z));
                }
            }
            else
            {
                // Uses the tracker's own definition points, which lets a lone multi-point tracker
                // define the group.
                foreach (SMR.CV.Point3D point in singleTracker.Definition)
                {
                    double x = point.X - DefinitionOffset.X;
                    double y = point.Y - DefinitionOffset.Y;
                    double z = point.Z - DefinitionOffset.Z;

                    if (double.IsNaN(x))
                    {
                        x = 0;
                    }

                    if (double.IsNaN(y))
                    {
                        y = 0;
                    }

                    if (double.IsNaN(z))
                    {
                        z = 0;
                    }

                    newDefinition.Add(new SMR.CV.Point3D(x, y, z));
                }
            }
            // Assigning a new collection through the setter raises FinalDefinitionChanged once and
            // hooks the new collection.
            FinalDefinition = newDefinition;
        }

        /// <summary>
        /// Builds FinalReference from FinalDefinition or from the linked reference coordinates; any
        /// refAlignType other than Coordinates or Offset leaves it empty.
        /// </summary>
        public void UpdateFinalReference(ReferenceAlignmentRadioButton refAlignType)
        {
            SMR.CV.PointCollection newReference = new SMR.CV.PointCollection();

            if (refAlignType == ReferenceAlignmentRadioButton.Coordinates)
            {
                //if there is only one linked reference coord, then apply that to the entire reference
                if (LinkedReferenceCoords.Count == 1)
                {
                    // With one reference coordinate, every FinalDefinition point is shifted by it,
                    // so FinalDefinition must be current before this call.
                    TrackerCoordinate linkedRefCoords = LinkedReferenceCoords.FirstOrDefault();

                    foreach (SMR.CV.Point3D coord in FinalDefinition)
                    {
                        // Example: definition point (8, 4, 0) plus reference coordinate (100, 0,
                        // 0) gives (108, 4, 0); a NaN sum becomes 0.
                        double x = double.IsNaN(coord.X + linkedRefCoords.Coordinate.X) ? 0 : coord.X + linkedRefCoords.Coordinate.X;
                        double y = double.IsNaN(coord.Y + linkedRefCoords.Coordinate.Y) ? 0 : coord.Y + linkedRefCoords.Coordinate.Y;
                        double z = double.IsNaN(coord.Z + linkedRefCoords.Coordinate.Z) ? 0 : coord.Z + linkedRefCoords.Coordinate.Z;
                        newReference.Add(new SMR.CV.Point3D(x, y, z));
                    }
                }
                else
                {
                    // With zero or several reference coordinates they are copied as they are, NaN
                    // components becoming 0; zero coordinates give an empty FinalReference.
                    var coordValues =
                    from rc
                    in LinkedReferenceCoords
                    select (Point3D)rc.Coordinate;

                    foreach (Point3D Coord in coordValues)
                    {
                        double x = double.IsNaN(Coord.X) ? 0 : Coord.X;
                        double y = double.IsNaN(Coord.Y) ? 0 : Coord.Y;
                        double z = double.IsNaN(Coord.Z) ? 0 : Coord.Z;
                        newReference.Add(new SMR.CV.Point3D(x, y, z));
                    }
                }
            }
            else if (refAlignType == ReferenceAlignmentRadioButton.Offset)
            {
                // Offset mode shifts each FinalDefinition point by ReferenceOffset, component by
                // component.
                foreach (SMR.CV.Point3D coord in FinalDefinition)
                {
                    double x = double.IsNaN(coord.X + ReferenceOffset.X) ? 0 : coord.X + ReferenceOffset.X;
                    double y = double.IsNaN(coord.Y + ReferenceOffset.Y) ? 0 : coord.Y + ReferenceOffset.Y;
                    double z = double.IsNaN(coord.Z + ReferenceOffset.Z) ? 0 : coord.Z + ReferenceOffset.Z;
                    newReference.Add(new SMR.CV.Point3D(x, y, z));
                }
            }
            // FinalReference is a plain property, so replacing it raises no event.
            FinalReference = newReference;
        }

        /// <summary>
        /// Parameterless form: marks the definition as offset-derived when in Offset alignment,
        /// then runs the full computation with this group and all trackers from App.
        /// </summary>
        public void ComputeDefCoordFromOffs()
        {
            if (AlignmentType == TrackerGroupAlignmentOptionType.Offset)
                DefCoordComputedFromOffsets = true;

            // If no group in App.TrackerGroups has this TrackerGroupId, null is passed and the
            // overload does nothing.
            ComputeDefCoordFromOffs(App.TrackerGroups.FirstOrDefault(tg => tg.Id == TrackerGroupId),
                App.Trackers);
        }

        /// <summary>
        /// Rebuilds the definition coordinates as the averaged positions of every other measured
        /// tracker, expressed in the frame of the reference tracker and remapped through the
        /// selected axes.
        /// </summary>
        public void CalculateDefCoordUsingRef(TakeMeasurementResult result, Guid refTrackerID, Tracker singleTracker = null)
        {
            // Handlers must come off before Clear, because the cleared Point3D objects can no
            // longer be reached to unhook them.
            UnsubscribeFromLinkedDefinitionCoords();

            LinkedDefinitionCoords.Clear();
            // refTrackerID must be a key in result.TrackerTransformPositions for the averaging
            // below to have input.
            var refTracker =
                result.TrackerTransformPositions
                .FirstOrDefault(x => x.Key == refTrackerID);
            // Identity matrices are left out of the average, and the averaged pose is inverted to
            // map measured points into the reference tracker's frame.
            var referenceTransform = GetAverageOfRefTracker(
                refTracker.Value.Where(x => !x.IsIdentity).ToList());
            Matrix4x4.Invert(referenceTransform, out var invertedReferenceTransform);

            // Every tracker other than the reference gets a definition coordinate, in the order
            // the measurement result enumerates them.
            var trackers =
                result.TrackerTransformPositions
                .Where(x => x.Key != refTrackerID);

            //This loop transforms each tracker translation into reference space and assigns the transformed position to the LinkedDefinitionCoords Coordinate property
            foreach (var tracker in trackers)
            {
                // M41–M43 hold the translation in System.Numerics matrices; NaN samples are
                // skipped, and a tracker whose samples are all NaN on an axis leaves Average with
                // nothing and throws.
                float x = tracker.Value.Where(m => !double.IsNaN(m.M41)).Average(m => m.M41);
                float y = tracker.Value.Where(m => !double.IsNaN(m.M42)).Average(m => m.M42);
                float z = tracker.Value.Where(m => !double.IsNaN(m.M43)).Average(m => m.M43);
                var ptForTransformation = new SMR.CV.Point3D((double)x, (double)y, (double)z);

                var transformedPoint = invertedReferenceTransform.TransformPoint(ptForTransformation);
                Point3D dest = new Point3D();
                // Each transformed component goes to the axis chosen for it, negated for a Neg
                // choice; e.g. with SelectedXAxis = YNeg, a transformed X of 5 becomes dest.Y =
                // -5.
                AssignPointToValue(transformedPoint.X, SelectedXAxis, dest);
                AssignPointToValue(transformedPoint.Y, SelectedYAxis, dest);
                AssignPointToValue(transformedPoint.Z, SelectedZAxis, dest);
                // Trackers missing from App.Trackers are named "N/A".
                LinkedDefinitionCoords.Add(
                    new TrackerCoordinate(
                        tracker.Key,
                        dest,
                        App.Trackers.FirstOrDefault(t => t.Id == tracker.Key)?.Name ?? "N/A"));
            }

            // Hooks the freshly created Point3D objects so later edits raise DefinitionChanged.
            SubscribeToLinkedDefinitionCoords();

            // Without a single tracker, the final definition comes from the new linked
            // coordinates.
            if (singleTracker == null)
            {
                UpdateFinalDefinition();
            }
            else
            {
                // The tracker's Definition is swapped only for the duration of
                // UpdateFinalDefinition and restored in finally, so the Tracker is left as it was
                // even if an exception is thrown.
                var originalDef = singleTracker.Definition;
                var singleTrackerTransform = GetAverageOfRefTracker(result.TrackerTransformPositions[singleTracker.Id]);
                try
                {
                    // Each definition point is moved by the tracker's averaged pose into
                    // measurement space, then by the inverted reference pose into reference space.
                    singleTracker.Definition = originalDef.ConvertAll(point =>
                    {
                        var singleTrackTransform = singleTrackerTransform.TransformPoint(point);
                        var refTransform = invertedReferenceTransform.TransformPoint(singleTrackTransform);
                        // The ref overload writes into the lambda's copy of the original point, so
                        // a component no selected axis targets keeps its original value.
                        AssignPointToValue(refTransform.X, SelectedXAxis, ref point);
                        AssignPointToValue(refTransform.Y, SelectedYAxis, ref point);
                        AssignPointToValue(refTransform.Z, SelectedZAxis, ref point);
                        return point;
                    });
                    UpdateFinalDefinition(singleTracker);
                }
                finally
                {
                    singleTracker.Definition = originalDef;
                }
            }
        }
        /// <summary>
        /// In Offset alignment, derives definition coordinates from the trackers' current positions
        /// and refreshes FinalDefinition; other alignment types return at once.
        /// </summary>
        public void ComputeDefCoordFromOffs(TrackerGroup trackerGroup, IEnumerable<Tracker> trackers)
        {
            //If the definition isn't computed with offsets then we can exit.
            if (AlignmentType != TrackerGroupAlignmentOptionType.Offset)
                return;

            // A null group or one whose id is not TrackerGroupId matches this branch and so skips
            // every later branch; the method then does nothing.
            if (trackerGroup == null || trackerGroup.Id != TrackerGroupId)
            {

            }
            else if (trackerGroup.ListOfTrackerID.Count() == 0)
            {
                // An empty group or one naming a tracker absent from trackers leaves the
                // coordinates as they are.
                return;
            }
            else if (trackerGroup.ListOfTrackerID.Any(id => !trackers.Select(t => t.Id).Contains(id)))
            {
                return;
            }
            else
            {
                // Both firstTracker and addedTrackers follow ListOfTrackerID order, which the
                // index-based steps below rely on.
                Tracker firstTracker = trackers.FirstOrDefault(t => t.Id == trackerGroup.ListOfTrackerID.First());
                List<Tracker> addedTrackers = new List<Tracker>();
                foreach (Guid id in trackerGroup.ListOfTrackerID)
                    addedTrackers.Add(trackers.FirstOrDefault(x => x.Id == id));

                if (TGType == TrackerGroupType.FreeForm)
                {
                    // Three or more trackers: the first three set up a local frame built from the
                    // distances between them.
                    if (trackerGroup.ListOfTrackerID.Count() >= 3)
                    {
                        //If we have three or more trackers then we can find the true positions
                        List<Tracker> trackersInOrder = new List<Tracker>
                        {
                            trackers.First(t => t.Id == trackerGroup.ListOfTrackerID[0]),
                            trackers.First(t => t.Id == trackerGroup.ListOfTrackerID[1]),
                            trackers.First(t => t.Id == trackerGroup.ListOfTrackerID[2])
                        };

                        // Only the translations of the current transformations are used; rotations
                        // are ignored.
                        List<double> p1 = new List<double>
                        {
                            trackersInOrder[0].CurrentTransformation.Translation.X,
                            trackersInOrder[0].CurrentTransformation.Translation.Y,
                            trackersInOrder[0].CurrentTransformation.Translation.Z,
                        };
                        List<double> p2 = new List<double>
                        {
                            trackersInOrder[1].CurrentTransformation.Translation.X,
                            trackersInOrder[1].CurrentTransformation.Translation.Y,
                            trackersInOrder[1].CurrentTransformation.Translation.Z,
                        };
                        List<double> p3 = new List<double>
                        {
                            trackersInOrder[2].CurrentTransformation.Translation.X,
                            trackersInOrder[2].CurrentTransformation.Translation.Y,
                            trackersInOrder[2].CurrentTransformation.Translation.Z,
                        };

                        // A = |p1p2|, B = |p1p3|, C = |p2p3|.
                        double A = Math.Sqrt(Math.Pow(p1[0] - p2[0], 2) + Math.Pow(p1[1] - p2[1], 2) + Math.Pow(p1[2] - p2[2], 2));
                        double B = Math.Sqrt(Math.Pow(p1[0] - p3[0], 2) + Math.Pow(p1[1] - p3[1], 2) + Math.Pow(p1[2] - p3[2], 2));
                        double C = Math.Sqrt(Math.Pow(p2[0] - p3[0], 2) + Math.Pow(p2[1] - p3[1], 2) + Math.Pow(p2[2] - p3[2], 2));

                        // Tracker 1 becomes the origin and tracker 2 lies on the +X axis at
                        // distance A; LinkedDefinitionCoords needs at least three entries for
                        // these writes.
                        LinkedDefinitionCoords[0].Coordinate = new Point3D(0, 0, 0);
                        LinkedDefinitionCoords[1].Coordinate = new Point3D(A, 0, 0);
                        double A1 = (Math.Pow(B, 2) + Math.Pow(C, 2) - Math.Pow(A, 2)) / (2 * B * C);
                        // By the law of cosines, B1 is the cosine of the angle at p1 between the
                        // sides of length A and B.
                        double B1 = (Math.Pow(A, 2) + Math.Pow(B, 2) - Math.Pow(C, 2)) / (2 * A * B);
                        double C1 = (Math.Pow(A, 2) + Math.Pow(C, 2) - Math.Pow(B, 2)) / (2 * A * C);
                        // Tracker 3 is placed in the XY plane at distance B from the origin; e.g.
                        // A = 3, B = 4, C = 5 gives B1 = 0 and the point (0, 4, 0).
                        LinkedDefinitionCoords[2].Coordinate = new Point3D(B * B1, B * Math.Sin(Math.Acos(B1)), 0);

                        // More than 3 trackers
                        if (trackerGroup.ListOfTrackerID.Count() > 3)
                        {
                            // With more than three trackers, a fit between the three frame points
                            // and their measured positions is applied to every tracker's measured
                            // position.
                            Matrix4x4 transformation = new Matrix4x4();
                            SMR.CV.PointCollection trackerSourcePts = new SMR.CV.PointCollection();
                            SMR.CV.PointCollection trackerDestinationPts = new SMR.CV.PointCollection();

                            double pointError = 0;
                            for (int ind = 0; ind < 3; ind++)
                            {
                                trackerSourcePts.Add(new SMR.CV.Point3D(LinkedDefinitionCoords[ind].Coordinate.X,
                                    LinkedDefinitionCoords[ind].Coordinate.Y, LinkedDefinitionCoords[ind].Coordinate.Z));
                                trackerDestinationPts.Add(
                                    new SMR.CV.Point3D(trackersInOrder[ind].CurrentTransformation.Translation.X,
                                        trackersInOrder[ind].CurrentTransformation.Translation.Y,
                                        trackersInOrder[ind].CurrentTransformation.Translation.Z));
                            }

                            // pointError receives the fit's residual but is not used afterwards.
                            transformation = transformation.FindTransformation(trackerSourcePts, trackerDestinationPts,
                                out pointError);
                            SMR.CV.PointCollection allSourcePoints = new SMR.CV.PointCollection();
                            for (int index = 0; index < addedTrackers.Count; index++)
                            {
                                allSourcePoints.Add(
                                    new SMR.CV.Point3D(addedTrackers[index].CurrentTransformation.Translation.X,
                                        addedTrackers[index].CurrentTransformation.Translation.Y,
                                        addedTrackers[index].CurrentTransformation.Translation.Z));
                            }

                            // The transformed positions come back in addedTrackers order.
                            SMR.CV.PointCollection allRemappedPoints = transformation.TransformPoints(allSourcePoints);

                            // Overwrites LinkedDefinitionCoords by index, including the first
                            // three, so the list needs at least one entry per tracker in the
                            // group.
                            for (int index = 0; index < addedTrackers.Count; index++)
                            {
                                Point3D remappedPt = new Point3D();
                                remappedPt.X = allRemappedPoints[index].X;
                                remappedPt.Y = allRemappedPoints[index].Y;
                                remappedPt.Z = allRemappedPoints[index].Z;
                                LinkedDefinitionCoords[index].Coordinate = remappedPt;
                            }
                        }
                        // The Coordinate assignments above replaced Point3D objects, so handlers
                        // are attached to the new ones before FinalDefinition is rebuilt.
                        SubscribeToLinkedDefinitionCoords();
                        UpdateFinalDefinition();

                    }
                    else if (trackerGroup.ListOfTrackerID.Count() <= 2)
                    {
                        // Two trackers, or one tracker with a single definition point, use the
                        // linked coordinates as they stand; a lone tracker with several points
                        // uses its own Definition.
                        if (trackerGroup.ListOfTrackerID.Count() > 1 || (trackerGroup.ListOfTrackerID.Count() == 1 && firstTracker.Definition.Count() == 1))
                        {
                            UpdateFinalDefinition();
                        }
                        else
                        {
                            UpdateFinalDefinition(firstTracker);
                        }
                    }

                }
                else if (TGType == TrackerGroupType.Cloud)
                {
                    // The center tracker is the first in the trackers sequence that belongs to the
                    // group, does not use one nominal and has more than four targets; its own
                    // Definition becomes the final definition.
                    Tracker centerTracker = trackers.FirstOrDefault(t => trackerGroup.ListOfTrackerID.Contains(t.Id) && !t.Uses1Nom && t.Targets > 4);

                    // Without such a tracker the final definition is left as it was.
                    if (centerTracker == null)
                        return;

                    UpdateFinalDefinition(centerTracker);
                }
            }
        }

        /// <summary>
        /// Writes one value into the component of a reference-type Point3D named by destination,
        /// negated for the Neg choices; other enum values write nothing.
        /// </summary>
        private void AssignPointToValue(double point, TrackerAxisRotations destination, Point3D point3D)
        {
            switch (destination)
            {
                case TrackerAxisRotations.XPos:
                    point3D.X = point;
                    break;
                case TrackerAxisRotations.XNeg:
                    point3D.X = -point;
                    break;
                case TrackerAxisRotations.YPos:
                    point3D.Y = point;
                    break;
                case TrackerAxisRotations.YNeg:
                    point3D.Y = -point;
                    break;
                case TrackerAxisRotations.ZPos:
                    point3D.Z = point;
                    break;
                case TrackerAxisRotations.ZNeg:
                    point3D.Z = -point;
                    break;
            }
        }
        /// <summary>
        /// Same mapping for an SMR.CV.Point3D passed by ref, so a caller's copy held in a local
        /// receives the write.
        /// </summary>
        private void AssignPointToValue(double point, TrackerAxisRotations destination, ref SMR.CV.Point3D point3D)
        {
            switch (destination)
            {
                case TrackerAxisRotations.XPos:
                    point3D.X = point;
                    break;
                case TrackerAxisRotations.XNeg:
                    point3D.X = -point;
                    break;
                case TrackerAxisRotations.YPos:
                    point3D.Y = point;
                    break;
                case TrackerAxisRotations.YNeg:
                    point3D.Y = -point;
                    break;
                case TrackerAxisRotations.ZPos:
                    point3D.Z = point;
                    break;
                case TrackerAxisRotations.ZNeg:
                    point3D.Z = -point;
                    break;
            }
        }

        /// <summary>
        /// Averages each of the sixteen matrix elements separately over all samples; an empty
        /// sequence makes Average throw InvalidOperationException.
        /// </summary>
        private Matrix4x4 GetAverageOfRefTracker(IEnumerable<Matrix4x4> allRefTrackerPositons)
        {
            float m11 = allRefTrackerPositons.Average(x => x.M11);
            float m12 = allRefTrackerPositons.Average(x => x.M12);
            float m13 = allRefTrackerPositons.Average(x => x.M13);
            float m14 = allRefTrackerPositons.Average(x => x.M14);

            float m21 = allRefTrackerPositons.Average(x => x.M21);
            float m22 = allRefTrackerPositons.Average(x => x.M22);
            float m23 = allRefTrackerPositons.Average(x => x.M23);
            float m24 = allRefTrackerPositons.Average(x => x.M24);

            float m31 = allRefTrackerPositons.Average(x => x.M31);
            float m32 = allRefTrackerPositons.Average(x => x.M32);
            float m33 = allRefTrackerPositons.Average(x => x.M33);
            float m34 = allRefTrackerPositons.Average(x => x.M34);

            float m41 = allRefTrackerPositons.Average(x => x.M41);
            float m42 = allRefTrackerPositons.Average(x => x.M42);
            float m43 = allRefTrackerPositons.Average(x => x.M43);
            float m44 = allRefTrackerPositons.Average(x => x.M44);

            return new Matrix4x4(m11, m12, m13, m14, m21, m22, m23, m24, m31, m32, m33, m34, m41, m42, m43, m44);
        }

        /// <summary>
        /// The data-contract serializer does not run the constructor, so defaults and event hookups
        /// are restored here.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // Members missing from older saved data come back null and are replaced with empty or
            // zero values.
            DefinitionOffset = DefinitionOffset ?? new Point3D(0, 0, 0);
            ReferenceOffset = ReferenceOffset ?? new Point3D(0, 0, 0);
            // The group type is refreshed from App.TrackerGroups when the group is known;
            // otherwise the stored TGType is kept.
            TGType = App.TrackerGroups.FirstOrDefault(tg => tg.Id == TrackerGroupId)?.Type ?? TGType;
            LinkedReferenceCoords = LinkedReferenceCoords ?? new List<TrackerCoordinate>();
            LinkedDefinitionCoords = LinkedDefinitionCoords ?? new List<TrackerCoordinate>();
            // Assigning a collection that is already held hits the setter's early return, so only
            // a null FinalDefinition is replaced here.
            FinalDefinition = FinalDefinition ?? new SMR.CV.PointCollection();
            FinalReference = FinalReference ?? new SMR.CV.PointCollection();
            TrackedObjectNames = TrackedObjectNames ?? new SortedDictionary<int, string>();
            // Deserialized definition points have no handlers yet, so they are hooked here.
            SubscribeToLinkedDefinitionCoords();
        }

        /// <summary>
        /// Calling unsubscribe first means repeated calls leave exactly one handler on each current
        /// definition Point3D.
        /// </summary>
        private void SubscribeToLinkedDefinitionCoords()
        {
            UnsubscribeFromLinkedDefinitionCoords();
            var coords = from ldc in LinkedDefinitionCoords
                         select ldc.Coordinate;
            foreach (Point3D pt in coords)
            {
                pt.PropertyChanged += OnDefinitionChanged;
            }
        }

        /// <summary>
        /// Only reaches Point3D objects still held by LinkedDefinitionCoords; points already
        /// replaced or removed keep any handler they had.
        /// </summary>
        private void UnsubscribeFromLinkedDefinitionCoords()
        {
            var coords = from ldc in LinkedDefinitionCoords
                         select ldc.Coordinate;
            foreach (Point3D pt in coords)
            {
                pt.PropertyChanged -= OnDefinitionChanged;
            }
        }

        /// <summary>
        /// Re-raises with this object as sender, so listeners see the group definition rather than
        /// the Point3D that changed.
        /// </summary>
        private void OnDefinitionChanged(object sender, EventArgs e)
        {
            DefinitionChanged?.Invoke(this, e);
        }

        private void OnFinalDefinitionChanged(object sender, EventArgs e)
        {
            FinalDefinitionChanged?.Invoke(this, e);
        }

        private void OnErrorChanged(object sender, EventArgs e)
        {
            ErrorChanged?.Invoke(this, e);
        }

        private void OnWheelAlignmentResultsChanged(object sender, EventArgs e)
        {
            WheelAlignmentResultsChanged?.Invoke(this, e);
        }

        private void OnReferenceVerifyResultsChanged(object sender, EventArgs e)
        {
            ReferenceVerifyResultsChanged?.Invoke(this, e);
        }
    }
}
