namespace PellaRen.Common.Models
{
    /// <summary>
    /// Current mode of the tracker; declaration order sets the underlying values, so keep new modes
    /// appended.
    /// </summary>
    public enum TrackingMode
    {
        /// <summary>
        /// Represents the tracking mode.
        /// </summary>
        Tracking,

        /// <summary>
        /// Represents the referencing mode.
        /// </summary>
        Referencing,

        /// <summary>
        /// Represent the aligning mode.
        /// </summary>
        Aligning
    }
}
