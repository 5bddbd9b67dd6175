/*
 * Six signed axis directions for tracker rotation, each labelled by a Description attribute from
 * "X+" to "Z-", with EnumDescriptionTypeConverter attached to the enum type.
 */
using System.ComponentModel;
using PellaRen.Common.Extensions;

namespace PellaRen.Common
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum TrackerAxisRotations
    {
        [Description("X+")]
        XPos,
        [Description("X-")]
        XNeg,
        [Description("Y+")]
        YPos,
        [Description("Y-")]
        YNeg,
        [Description("Z+")]
        ZPos,
        [Description("Z-")]
        ZNeg
    }
}
