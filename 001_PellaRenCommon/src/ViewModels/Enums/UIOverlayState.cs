/*
 * Eight overlay states: none, an orange box alone or with extra markings, and static center
 * tracker orientation.
 */
namespace PellaRen.Common.ViewModels.Enums
{
    public enum UIOverlayState
    {
        None,
        OrangeBox,
        OrangeBoxWNames,
        OrangeBoxWNumbers,
        OrangeBoxWLines,
        OrangeBoxWGreenDot,
        OrangeBoxWCloudAngleLines,
        StaticCenterTrackerOrientation
    }
}
