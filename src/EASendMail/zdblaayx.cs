using System;

namespace EASendMail
{
    #region zdblaayx

    /// <summary>
    /// zdblaayx
    /// </summary>
    internal class zdblaayx : zdblaazc
    {
        private bool _userSent;
        private bool _passwordSent;

        /// <summary>
        /// Returns the mechanism name; username and password go out together in one step.
        /// </summary>
        public string zyrpvfdr(string username, string password)
        {
            _username = username;
            _password = password;
            return "PLAIN";
        }

        public void zyrpvfds()
        {
        }

        /// <summary>
        /// The first call sends the username and password in one PLAIN response, Base64 encoded
        /// in the system default code page. A later call throws. The challenge text is ignored.
        /// </summary>
        public string zyrpvfdt(string challenge)
        {
            Byte[] userBuf;
            Byte[] passwordBuf;

            if (!_userSent)
            {
                userBuf = System.Text.Encoding.Default.GetBytes("\0" + _username + "\0" + _password);
                _userSent = true;
                _passwordSent = true;
                return Convert.ToBase64String(userBuf);
            }
            else if (!_passwordSent)
            {
                passwordBuf = System.Text.Encoding.Default.GetBytes(_password);
                _passwordSent = true;
                return String.Format("AUTH PLAIN {0}", Convert.ToBase64String(passwordBuf));
            }

            throw new SmtpServerException(dblabat.zxaaqwex(29762), "only support authentication process PLAIN");
        }

        private String _username = "";
        private String _password = "";
    }

    #endregion
}
