/*
 * Declares two enums, four tracker group reference kinds and two calibration types, cone or
 * sticker.
 */
namespace PellaRen.Common
{
    public enum TrackerGroupReferenceType
    {
        Static,
        Differential,
        Dynamic,
        Tracker
    }

    public enum TrackerCalibType
    {
        Cone,
        Sticker
    }
}
