/*
 * Carries out SMTP AUTH CRAM-MD5: WriteCombody keeps the credentials and returns the command, and
 * ParseResponse then answers the server's single base64 challenge.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class CramMd5Authenticator : zgbybyka
    {
        #region variables
        private string m_user = "";
        private string m_password = "";
        private bool m_challengeAnswered = false;
        #endregion

        #region methods

        public string WriteCombody(string strUser, string strPassword)
        {
            m_user = strUser;
            m_password = strPassword;

            return "AUTH CRAM-MD5\r\n";
        }           // end WriteCommandBody

        public void Finish()
        {
        }

        public string ParseResponse(string strResponse)
        {
            // Only one challenge is expected, so a second call throws a 500 error.
            if (m_challengeAnswered)
            {
                throw new SmtpServerException("500", "Invalid sequence for AUTH CRAM-MD5!");
            }

            // The base64 challenge is taken from after the first space of the server line, past
            // the reply code.
            int nPos = strResponse.IndexOf(" ");
            byte[] challenge = Convert.FromBase64String(strResponse.Substring(nPos + 1).Trim());
            string strCat = zgbybykl.ztmftdxm(Encoding.Default.GetBytes(m_password), challenge);
            // The reply is the user name, a space and the value zgbybykl.ztmftdxm computes from
            // the password bytes and the challenge, all base64 encoded.
            string strUserDigest = String.Format("{0} {1}",
                m_user, strCat);
            m_challengeAnswered = true;
            return String.Format("{0}\r\n", Convert.ToBase64String(Encoding.Default.GetBytes(strUserDigest)));
        }           // end ParseResponse
        #endregion
    }
}
