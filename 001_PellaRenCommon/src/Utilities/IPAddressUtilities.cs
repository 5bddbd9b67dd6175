using System.Net;

namespace PellaRen.Common.Utilities
{
    /// <summary>
    /// IP Address Utilities
    /// </summary>
    public static class IPAddressUtilities
    {
        /// <summary>
        /// This Method Validate an IP address
        /// </summary>
        /// <param name="ip">the string contains the ip</param>
        /// <returns>true if the ip is a valid address</returns>
        public static bool ValidateIP(string ip)
        {
            // TryParse also accepts shortened forms such as "1" or "10.1", which turn into full
            // IPv4 addresses.
            IPAddress validateIP;
            IPAddress.TryParse(ip, out validateIP);
            if (validateIP != null) return true;
            return false;
        }

        /// <summary>
        /// This Method Validate an Port
        /// </summary>
        /// <param name="numbers">the integer contains the port</param>
        /// <returns>true if the port is a valid port</returns>
        public static bool ValidatePort(int numbers)
        {
            //correct ports are from 0 to 65535
            if (numbers >= 0 && numbers <= 65535) return true;
            // Port 0 counts as valid here.
            return false;
        }

    }
}
