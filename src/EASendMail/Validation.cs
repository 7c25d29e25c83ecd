/*
 * Exposes IP address and integer parsing through one overloaded TryParse, each delegating to the
 * framework parser.
 */
using System.Net;

namespace EASendMail {
    class Validation {
        public static bool TryParse(string s, out IPAddress address) {
            return IPAddress.TryParse(s, out address);
        }
        public static bool TryParse(string s, out int address) {
            return int.TryParse(s, out address);
        }
    }
}
