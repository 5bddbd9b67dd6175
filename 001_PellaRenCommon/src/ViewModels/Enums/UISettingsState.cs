/*
 * Four settings states: ROI, freeze, padding, and processing.
 */
namespace PellaRen.Common.ViewModels.Enums
{
    public enum UISettingsState
    {
        ROI,
        Freeze,
        Padding,
        Processing
    }
}
