/*
 * Runs SMTP AUTH NTLM through a zgbybykb set up with "NTLM" and the credentials; ParseResponse
 * exchanges base64 tokens with the server and Finish calls zajhhvyy on the helper.
 */
using System;

namespace EASendMail
{
    internal class NtlmAuthenticator : zgbybyka
    {
        #region variables

        private zgbybykb m_ntlm = new zgbybykb();
        private bool m_negotiateSent = false;

        #endregion

        #region methods
        public string WriteCombody(string strUser, string strPassword)
        {
            m_ntlm.zajhhvyu("NTLM", strUser, strPassword);

            return "AUTH NTLM\r\n";
        }           // end WriteCommandBody

        public void Finish()
        {
            m_ntlm.zajhhvyy();
        }

        public string ParseResponse(string strResponse)
        {
            if (m_negotiateSent == false)
            {
                // The first reply does not read the server text and sends the token zajhhvyx
                // returns for a null input.
                byte[] negotiate = m_ntlm.zajhhvyx(null);
                m_negotiateSent = true;
                return String.Format("{0}\r\n", Convert.ToBase64String(negotiate));
            }

            // When zufcyiem is set, the helper accepts no more challenges and the call fails with
            // a 500 error.
            if (m_ntlm.zufcyiem)
            {
                throw new SmtpServerException("500", "Invalid sequence for AUTH NTLM!");
            }

            // Each later challenge is the base64 text after the first space of the server line.
            int nPos = strResponse.IndexOf(" ");
            byte[] challenge = Convert.FromBase64String(strResponse.Substring(nPos + 1).Trim());
            byte[] response = m_ntlm.zajhhvyx(challenge);
            return String.Format("{0}\r\n", Convert.ToBase64String(response));
        }           // end ParseResponse
        #endregion

    }
}
