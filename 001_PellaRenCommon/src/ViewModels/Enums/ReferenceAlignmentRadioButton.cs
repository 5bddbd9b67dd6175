/*
 * Three reference alignment choices: coordinates, offset, or tracker.
 */
namespace PellaRen.Common.ViewModels.Enums
{
    public enum ReferenceAlignmentRadioButton
    {
        Coordinates,
        Offset,
        tracker
    }
}
