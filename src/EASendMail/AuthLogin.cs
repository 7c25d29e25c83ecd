/*
 * Drives the AUTH LOGIN exchange. zvkeexil stores the credentials and returns the command line.
 * Each later zvkeexin call answers one server prompt: the first with the user name in Base64, and
 * the second with the password in Base64.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class AuthLogin : zlyaxtlm
    {
        public string zvkeexil(string userName, string password)
        {
            _userName = userName;
            _password = password;
            return "AUTH LOGIN\r\n";
        }

        public void zvkeexim()
        {
        }

        public string zvkeexin(string serverResponse)
        {
            if (!_userNameSent)
            {
                byte[] arrUsername = Encoding.Default.GetBytes(_userName);
                _userNameSent = true;
                return String.Format("{0}\r\n", Convert.ToBase64String(arrUsername));
            }
            else
            {
                if (!_passwordSent)
                {
                    byte[] arrPassword = Encoding.Default.GetBytes(_password);
                    _passwordSent = true;
                    return String.Format("{0}\r\n", Convert.ToBase64String(arrPassword));
                }
            }

            // A third prompt, after both values were sent, is reported as a protocol error.
            throw new SmtpServerException("500", "Invalid sequence for AUTH LOGIN!");
        }

        private bool _userNameSent;
        private bool _passwordSent;
        private string _userName = "";
        private string _password = "";
    }
}
