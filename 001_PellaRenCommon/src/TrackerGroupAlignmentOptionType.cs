/*
 * Three alignment option kinds for a tracker group: offset, coordinate, or tracker.
 */
namespace PellaRen.Common
{
    public enum TrackerGroupAlignmentOptionType
    {
        Offset,
        Coord,
        Tracker
    }
}
