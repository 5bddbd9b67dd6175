/*
 * Two tracker group alignment choices: coordinates or offset.
 */
namespace PellaRen.Common.ViewModels.Enums
{
    public enum TrackerGroupAlignmentRadioButton
    {
        Coordinates,
        Offset
    }
}
