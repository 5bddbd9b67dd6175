using System;
using System.Linq;

namespace PellaRen.Common.Utilities
{
    /// <summary>
    /// Barcode helpers for demo data.
    /// </summary>
    internal static class HelperFunctions
    {
        /// <summary>
        /// Random string used for demonstration, Any character in the range A-Z as well as 
        /// digits will be included.
        /// </summary>
        public static string RandomBarcode()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // A new Random per call is seeded from the clock, so calls made very close together
            // can return the same code.
            Random random = new Random();
            // Picks 3 characters from A-Z and 0-9, which gives 36^3 = 46656 possible codes.
            return new string(Enumerable.Repeat(chars, 3)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
