/*
 * Holds one location's persisted setup: its camera pair id, tracker group ids, camera A and B
 * regions of interest, and the reference tracker group with its transforms, error and verification
 * results. Changes to the camera pair id, the tracker group id list and the verification results
 * are announced through three events. Because data contract deserialization skips constructors,
 * OnDeserialized reapplies the defaults for the list, the regions and the reference transform.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Collections;
using System.Windows.Shapes;


using SMR.CV;


using PellaRen.Common;

using System.Windows.Controls;

using Media = System.Windows.Media;

using Rectangle = System.Drawing.Rectangle;

using PellaRen.Common.Properties;

using System.Numerics;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class LocationDefinition
    {
        #region Constructors
        public LocationDefinition()
        {
            // Both regions default to a 1248 by 1082 rectangle at the origin.
            CameraAUserROI = new Rectangle(0, 0, 1248, 1082);
            CameraBUserROI = new Rectangle(0, 0, 1248, 1082);
            // The transforms are still all-zero here, so each check holds and both start as
            // identity.
            if (ReferenceTransform == default(System.Numerics.Matrix4x4)) ReferenceTransform = Matrix4x4.Identity;
            if (GlobalReferenceTransform == default(System.Numerics.Matrix4x4)) GlobalReferenceTransform = Matrix4x4.Identity;
            TrackerGroupIds = new List<Guid>();
        }

        /// <summary>
        /// This constructor leaves both transforms all-zero rather than identity.
        /// </summary>
        public LocationDefinition(Guid cameraPairId, Rectangle camAUserROI, Rectangle camBUserROI)
        {
            CameraPairId = cameraPairId;
            CameraAUserROI = camAUserROI;
            CameraBUserROI = camBUserROI;
            TrackerGroupIds = new List<Guid>();
        }
        #endregion Constructors

        #region Fields

        private Guid _cameraPairId;
        [DataMember]
        public Guid CameraPairId
        {
            get
            {
                return _cameraPairId;
            }
            set
            {
                // The early return makes CameraPairIdChanged fire only on a real change; clearing
                // an already empty id raises nothing.
                if (_cameraPairId == value)
                    return;

                _cameraPairId = value;
                OnCameraPairIdChanged();
            }
        }

        [DataMember]
        public LocationEnum LocationName { get; set; }

        private ObservableCollection<Guid> _trackerGroupIds;

        [DataMember]
        public IList<Guid> TrackerGroupIds
        {
            get { return _trackerGroupIds; }
            // The items are copied into a new ObservableCollection, so a null value throws there
            // and later edits to the caller's list are not seen. Detaching from the old collection
            // stops it forwarding events; the Replace event lists new and old ids, with an empty
            // old list the first time.
            private set
            {
                if (_trackerGroupIds != null)
                    _trackerGroupIds.CollectionChanged -= OnTrackerGroupIdsChanged;
                var oldTgIds = _trackerGroupIds != null ? _trackerGroupIds : (IList<Guid>)new List<Guid>();

                _trackerGroupIds = new ObservableCollection<Guid>(value);
                _trackerGroupIds.CollectionChanged += OnTrackerGroupIdsChanged;
                OnTrackerGroupIdsChanged(this,
                    new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Replace,
                        _trackerGroupIds.ToList(),
                        oldTgIds.ToList()));
            }
        }



        [DataMember]
        public Rectangle CameraAUserROI { get; set; }

        [DataMember]
        public Rectangle CameraBUserROI { get; set; }

        [DataMember]
        public Tuple<double, double> StaticRefPxCoordA { get; set; }

        [DataMember]
        public Tuple<double, double> StaticRefPxCoordB { get; set; }

        private Guid _referenceTrackerGroupID;
        [DataMember]
        public Guid ReferenceTrackerGroupID
        {
            get
            {
                return _referenceTrackerGroupID;
            }
            set
            {
                if (value != _referenceTrackerGroupID)
                {
                    _referenceTrackerGroupID = value;
                }
            }
        }

        private ReferenceVerifyResults _referenceResults;
        [DataMember]
        public ReferenceVerifyResults ReferenceResults
        {
            get
            {
                return _referenceResults;
            }
            set
            {
                // Every assignment raises ReferenceVerifyResultsChanged, even for the same object
                // or null.
                _referenceResults = value;
                OnReferenceVerifyResultsChanged(this, EventArgs.Empty);

            }
        }

        [DataMember]
        public TrackerGroupReferenceType ReferenceType { get; set; }

        [DataMember]
        public Matrix4x4 ReferenceTransform { get; set; }

        [DataMember]
        public Matrix4x4 GlobalReferenceTransform { get; set; }

        [DataMember]
        public double ReferenceError { get; set; }

        [DataMember]
        public bool ReferencesOrientation { get; set; }

        /// <summary>
        /// These two flags are not data members, so they are never persisted.
        /// </summary>
        public bool ReferenceInProgress { get; set; }

        public bool VerifyInProgress { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Returns to a static reference with empty group id, zero error and identity transform;
        /// ReferenceResults and GlobalReferenceTransform are untouched.
        /// </summary>
        public void RemoveReference()
        {
            ReferenceTrackerGroupID = Guid.Empty;
            ReferenceError = 0;
            ReferenceTransform = Matrix4x4.Identity;
            ReferenceType = TrackerGroupReferenceType.Static;
        }

        public void SetCameraPairId(Guid id)
        {
            CameraPairId = id;
        }

        public void RemoveCameraPair()
        {
            CameraPairId = Guid.Empty;
        }

        /// <summary>
        /// Reading camera.Id means a null camera throws.
        /// </summary>
        public void SaveProcessedStatus(string imagepath, string filename, CameraPair camera)
        {
            XmlDumpingObject tp = new XmlDumpingObject(this, imagepath, filename, camera.Id);
        }

        /// <summary>
        /// None and any unlisted value give an empty string; e.g. RearLeftWheel gives "Rear Left
        /// Wheel".
        /// </summary>
        public string GetLocationNameStr()
        {
            switch (LocationName)
            {
                case LocationEnum.None:
                    return "";
                case LocationEnum.Engine:
                    return "Engine";
                case LocationEnum.FrontLeftWheel:
                    return "Front Left Wheel";
                case LocationEnum.FrontRightWheel:
                    return "Front Right Wheel";
                case LocationEnum.RearLeftWheel:
                    return "Rear Left Wheel";
                case LocationEnum.RearRightWheel:
                    return "Rear Right Wheel";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Nulling the results raises ReferenceVerifyResultsChanged before the transform and error
        /// reset; the reference group id and type stay as they are.
        /// </summary>
        private void ClearReference()
        {
            ReferenceResults = null;
            ReferenceTransform = Matrix4x4.Identity;
            ReferenceError = 0;
        }


        #region Serialization

        [OnDeserialized()]
        private void OnDeserialized(StreamingContext context)
        {
            // Sending the list back through the setter turns null into an empty list, rewraps the
            // ids with the forwarding handler attached and raises a Replace event.
            this.TrackerGroupIds = this.TrackerGroupIds ?? new List<Guid>();
            // An all-zero region, as left when none was read, gets the default size.
            if (this.CameraAUserROI == default(Rectangle)) this.CameraAUserROI = new Rectangle(0, 0, 1248, 1082);
            if (this.CameraBUserROI == default(Rectangle)) this.CameraBUserROI = new Rectangle(0, 0, 1248, 1082);
            // This all-zero matrix equals default(Matrix4x4), so an unset reference transform
            // becomes identity; GlobalReferenceTransform gets no such check.
            var def = new Matrix4x4()
            {
                M11 = 0,
                M12 = 0,
                M13 = 0,
                M14 = 0,
                M21 = 0,
                M22 = 0,
                M23 = 0,
                M24 = 0,
                M31 = 0,
                M32 = 0,
                M33 = 0,
                M34 = 0,
                M41 = 0,
                M42 = 0,
                M43 = 0,
                M44 = 0
            };
            var x = this.ReferenceTransform;
            if (x.Equals(def)) this.ReferenceTransform = Matrix4x4.Identity;
        }


        #endregion //Serialization

        #endregion

        #region Event Handlers
        
        public event EventHandler CameraPairIdChanged;

        private void OnCameraPairIdChanged()
        {
            // Each raiser copies the delegate to a local first so a handler removed between the
            // null check and the call cannot cause a null invocation.
            var handler = this.CameraPairIdChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event NotifyCollectionChangedEventHandler TrackerGroupIdsChanged;

        /// <summary>
        /// Forwards the collection's own changes and the setter's Replace with this object as
        /// sender.
        /// </summary>
        private void OnTrackerGroupIdsChanged(object sender, NotifyCollectionChangedEventArgs ncce)
        {
            var handler = this.TrackerGroupIdsChanged;
            if (handler != null) handler(this, ncce);
        }


        public event EventHandler ReferenceVerifyResultsChanged;
        private void OnReferenceVerifyResultsChanged(object sender, EventArgs e)
        {
            var handler = this.ReferenceVerifyResultsChanged;
            if (handler != null)
                handler(this, e);
        }
        #endregion Event Handlers
    }
}
