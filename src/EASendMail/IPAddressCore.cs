#if NETCOREAPP || NETSTANDARD

using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using EASendMail;
namespace EASendMail
{
    internal class IPAddressCore
    {
        public static bool TryParse(string ip, out IPAddress ipAddress)
        {
            return IPAddress.TryParse(ip, out ipAddress);
        }

        public static bool TryParse(string s, out int value)
        {
            return int.TryParse(s, out value);
        }
    }
}
#endif
