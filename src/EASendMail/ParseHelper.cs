using System.Net;

namespace EASendMail
{
/// <summary>
/// Thin wrappers over the framework TryParse methods. They keep the bool-plus-out pattern, so
/// callers never have to catch format exceptions.
/// </summary>
internal class ParseHelper
    {
        /// <summary>
        /// Tries to get an ipaddress instance from the specified string.
        /// </summary>
        /// <param name="n"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public static bool TryParseIPAddress(string n, out IPAddress x)
        {
            // Accepts both IPv4 and IPv6 text. On failure it returns false and x is null.
            return IPAddress.TryParse(n, out x);
        }

        /// <summary>
        /// Tries to get an int instance from the specified string.
        /// </summary>
        /// <param name="n"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public static bool TryParseInt(string n, out int x)
        {
            // Returns false for null, empty or out-of-range text, and x is then 0.
            return int.TryParse(n, out x);
        }
    }
}
