/*
 * Sends the XOAUTH2 command inline: the UTF-8 bytes of the user name and bearer token, with each
 * field ended by a 0x01 byte and a final extra 0x01, encoded as Base64. Any reply that reaches
 * zvkeexin is turned into an exception carrying that reply.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class AuthXOAuth2 : zlyaxtlm
    {
        public string zvkeexil(string userName, string accessToken)
        {
            string strAuth = String.Format("user={0}\x0001auth=Bearer {1}\x0001\x0001", userName, accessToken);
            byte[] bytes = Encoding.UTF8.GetBytes(strAuth);
            return String.Format("AUTH XOAUTH2 {0}\r\n", Convert.ToBase64String(bytes));

        }

        public void zvkeexim()
        {
        }

        public string zvkeexin(string serverResponse)
        {
            throw new SmtpServerException("500", String.Format("False response from XOAUTH2: {0}!", serverResponse == null ? "Unknown" : serverResponse.Trim()));
        }
    }
}
