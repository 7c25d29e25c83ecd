/*
 * Builds the SMTP AUTH PLAIN credential once in WriteCombody and sends it inline with the command;
 * ParseResponse resends the same string if the server prompts for it.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class PlainAuthenticator : zgbybyka
    {
        #region variables

        private string m_user = "";
        private string m_password = "";
        private string m_authorization = "";
        private bool m_responded = false;

        #endregion

        #region methods

        public string WriteCombody(string strUser, string strPassword)
        {
            m_user = strUser;
            m_password = strPassword;

            byte[] data = Encoding.Default.GetBytes(m_user);
            byte[] passwordByte = Encoding.Default.GetBytes(m_password);
            // The layout is NUL, user, NUL, password with an empty authorization identity; for
            // example user "a" and password "b" give the 4 bytes 00 61 00 62.
            byte[] authorizationByte = new byte[data.Length + passwordByte.Length + 2];
            Buffer.BlockCopy(data, 0, authorizationByte, 1, data.Length);
            Buffer.BlockCopy(passwordByte, 0, authorizationByte, 1 + data.Length + 1, passwordByte.Length);
            m_authorization = Convert.ToBase64String(authorizationByte);

            return String.Format("AUTH PLAIN {0}\r\n", m_authorization);
        }           // end WriteCommandBody

        public void Finish()
        {
        }

        public string ParseResponse(string strResponse)
        {
            // Only one resend is allowed, so a second prompt is reported as a 500 error.
            if (m_responded)
            {
                throw new SmtpServerException("500", "Invalid sequence for AUTH PLAIN!");
            }

            m_responded = true;
            return String.Format("{0}\r\n", m_authorization);
        }           // end ParseResponse
        #endregion

    }
}
