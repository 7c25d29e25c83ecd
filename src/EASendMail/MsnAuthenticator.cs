/*
 * Runs SMTP AUTH MSN through a zgbybykb set up with "MSN" and the credentials, base64-encoding its
 * tokens for the server and decoding the server's challenges for it.
 */
using System;

namespace EASendMail
{
    internal class MsnAuthenticator : zgbybyka
    {
        #region variables

        private zgbybykb m_msn = new zgbybykb();
        private bool m_negotiateSent = false;

        #endregion

        #region methods
        public string WriteCombody(string strUser, string strPassword)
        {
            m_msn.zajhhvyu("MSN", strUser, strPassword);

            return "AUTH MSN\r\n";
        }           // end WriteCommandBody

        public void Finish()
        {
            m_msn.zajhhvyy();
        }

        public string ParseResponse(string strResponse)
        {
            if (m_negotiateSent == false)
            {
                // The first reply ignores the server text and sends the token zajhhvyx returns for
                // a null input.
                byte[] negotiate = m_msn.zajhhvyx(null);
                m_negotiateSent = true;

                return String.Format("{0}\r\n", Convert.ToBase64String(negotiate));
            }

            // Once zufcyiem is set on the helper, any further challenge is rejected as a 500
            // error.
            if (m_msn.zufcyiem)
            {
                throw new SmtpServerException("500", "Invalid sequence for AUTH MSN!");
            }

            // Later replies decode the base64 after the first space and pass it to zajhhvyx for
            // the next token.
            int nPos = strResponse.IndexOf(" ");
            byte[] challenge = Convert.FromBase64String(strResponse.Substring(nPos + 1).Trim());
            byte[] response = m_msn.zajhhvyx(challenge);
            return String.Format("{0}\r\n", Convert.ToBase64String(response));
        }           // end ParseResponse
        #endregion

    }
}
