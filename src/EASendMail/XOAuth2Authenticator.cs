/*
 * Sends the XOAUTH2 credential inline with the AUTH command, so any server reply passed to
 * ParseResponse is treated as a failure.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class XOAuth2Authenticator : zgbybyka
    {
        #region methods

        public string WriteCombody(string strUser, string strAccessToken)
        {
            string userAndToken = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", strUser, strAccessToken);
            byte[] userAndTokenByte = Encoding.UTF8.GetBytes(userAndToken);
            return String.Format("AUTH XOAUTH2 {0}\r\n",
                Convert.ToBase64String(userAndTokenByte));
        }

        public void Finish()
        {
        }

        public string ParseResponse(string strResponse)
        {
            throw new SmtpServerException("500", String.Format("False response from XOAUTH2: {0}!", (strResponse == null) ? "Unknown" : strResponse.Trim()));
        }           // end ParseResponse
        #endregion
    }
}
