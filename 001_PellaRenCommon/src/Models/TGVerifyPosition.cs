using EZMetrology.Alignment.DesignMeasurements.ViewModel;
using EZMetrology.Commands;
using EZMetrology.MVVM;
using EZMetrology.TrackersMeasurements;
using EZMetrology.TrackersMeasurements.ViewModel;
using EZNumerics;
using EZNumerics.Numerics;
using EZNumerics.TrackersMeasurements;
using EZNumerics.Tracking;
using System;

namespace PellaRen.Common.Models
{
    using DocumentLibrary = EZMetrology.DocumentManagement.DocumentLibrary;
    using Matrix3 = EZNumerics.Matrix3;
    using Matrix4 = EZNumerics.Matrix4;
    using Plane = EZNumerics.Graphics.Plane;
    using Vector3 = EZNumerics.Vector3;
    using Ray = EZNumerics.Graphics.Ray;

    using BipolarCoordinateSystem = EZMetrology.Alignment.CoordinateSystemType;
    using DocumentDataLibrary = EZMetrology.DocumentManagement.DocumentDataLibrary;
    using Math = EZNumerics.Graphics.Math;
    using CommonConstants = PellaRen.Common.Constants;

    using Orientation = EZMetrology.Alignment.OrientationEnum;
    using Rectangle = System.Drawing.Rectangle;
    using System.Runtime.Serialization;
    using System.Numerics;

    /// <summary>
    /// Stores one tracker group's transform as a verification position; the id and name are copied
    /// when it is created and are not kept in step with later changes to the group.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TGVerifyPosition
    {
        #region Constructors
        public TGVerifyPosition(TrackerGroup trackerGroup, Matrix4x4 transform)
        {
            // Throws when trackerGroup is null.
            TrackerGroupId = trackerGroup.Id;
            TrackerGroupName = trackerGroup.Name;
            Transform = transform;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the <see cref="System.Guid"/> that identifies the related <see cref="TrackerGroup"/>.
        /// </summary>
        [DataMember]
        public Guid TrackerGroupId { get; set; }

        [DataMember]
        public string TrackerGroupName { get; set; }

        [DataMember]
        public Matrix4x4 Transform { get; set; }
        #endregion Properties
    }
}
