/*
 * Records a tracker group's id and name together with a transform, as a data contract so it can be
 * stored.
 */
using EZMetrology.MVVM;
using System;

namespace PellaRen.Common.Models
{

    using Rectangle = System.Drawing.Rectangle;
    using System.Runtime.Serialization;
    using System.Numerics;

    [DataContract(Namespace = "")]
    public class TGVerifyPosition
    {
        #region Constructors
        /// <summary>
        /// The id and name are copied from the tracker group when constructed, so renaming the
        /// group later does not change TrackerGroupName; a null group throws.
        /// </summary>
        public TGVerifyPosition(TrackerGroup trackerGroup, Matrix4x4 transform)
        {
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
