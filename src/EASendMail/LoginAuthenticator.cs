/*
 * Carries out the two-step SMTP AUTH LOGIN exchange: after the command, each server prompt passed
 * to ParseResponse gets the next base64 credential, user name first and password second.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class LoginAuthenticator : zgbybyka
    {
        #region variables
        private string m_user = "";
        private string m_password = "";
        private bool m_userSent = false;
        private bool m_passwordSent = false;
        #endregion

        #region methods
        public string WriteCombody(string strUser, string strPassword)
        {
            m_user = strUser;
            m_password = strPassword;

            return "AUTH LOGIN\r\n";
        }           // end WriteCommandBody

        public void Finish()
        {
        }

        public string ParseResponse(string strResponse)
        {
            // The prompt text is ignored; only the order of calls decides which credential is
            // sent, so the first call sends the user name.
            if (m_userSent == false)
            {
                byte[] userBytes = Encoding.Default.GetBytes(m_user);
                m_userSent = true;
                return String.Format("{0}\r\n", Convert.ToBase64String(userBytes));
            }

            if (m_passwordSent == false)
            {
                byte[] passwordBytes = Encoding.Default.GetBytes(m_password);
                m_passwordSent = true;
                return String.Format("{0}\r\n", Convert.ToBase64String(passwordBytes));
            }

            // A third prompt breaks the sequence and is reported as a 500 error.
            throw new SmtpServerException("500", "Invalid sequence for AUTH LOGIN!");
        }           // end ParseResponse
        #endregion
    }
}
