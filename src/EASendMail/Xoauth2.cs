/*
 * Formats the SASL XOAUTH2 client response: a user field and a bearer-token field, each ended by a
 * 0x01 byte, then one more 0x01.
 */
using System.Net.Http;
using System.Text;
using System.Web;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using System.Xml.Serialization;

namespace EASendMail
{
    public class XOAUTH2
    {   
        public static string GenerateAuthString(string account, string accessToken)
        {
            StringBuilder sb = new StringBuilder();
            // No base64 encoding is applied here.
            sb.AppendFormat("user={0}\x0001auth=Bearer {1}\x0001\x0001", account, accessToken);
            return sb.ToString();
        }
    }
}
