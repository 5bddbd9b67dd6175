namespace PellaRen.Common.Models
{
    /// <summary>
    /// None is pinned to zero so a default-initialised value means no lens; the others follow in
    /// order from one.
    /// </summary>
    public enum LensType
    {
        /// <summary>
        /// No lens.
        /// </summary>
        None = 0,

        /// <summary>
        /// Represents a 8mm lens.
        /// </summary>
        EightMillimeter,

        /// <summary>
        /// Represents a 12mm lens.
        /// </summary>
        TwelveMillimeter,

        /// <summary>
        /// Represents a 12.5mm lens.
        /// </summary>
        TwelvePointFiveMillimeter,

        /// <summary>
        /// Represents a 25mm lens.
        /// </summary>
        TwentyFiveMillimeter
    }
}
