namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Screen a CameraPairView is shown on; ROIs are drawn by mouse only on None and CameraVerify.
    /// </summary>
    public enum CameraPairViewType
    {
        None,
        CameraVerify
    }
}
