using System;

namespace PellaRen.Common.Utilities
{
    /// <summary>
    /// Angle conversions for values reported by the machine.
    /// </summary>
    public static class AngleUtilities
    {
        /// <summary>
        /// Returns the given angle in radians, converted to degrees
        /// </summary>
        /// <param name="angle">An angle in radians (which is returned by the Machine)</param>
        /// <returns>The angle in degrees</returns>
        public static double RadiansToDegreeForOutput(double angle)
        {
            // For example, pi/2 radians gives 90 degrees and pi gives 180.
            double deg = angle * (180 / Math.PI);
            return deg;
        }
    }
}
