/*
 * Builds an AUTH PLAIN command from the credentials up front. zyrpvfdr computes and caches the
 * Base64 response. zyrpvfdt returns the same command the first time it is called and throws after
 * that.
 */
using System;

namespace EASendMail
{
    #region zdblaazb

    /// <summary>
    /// zdblaazb
    /// </summary>
    internal class zdblaazb : zdblaazc
    {
        private bool _sent;

        public string zyrpvfdr(string username, string password)
        {
            Byte[] user_buf;
            Byte[] password_buf;
            Byte[] auth_buf;

            _username = username;
            _password = password;

            user_buf = System.Text.Encoding.Default.GetBytes(_username);
            password_buf = System.Text.Encoding.Default.GetBytes(_password);
            // The layout is NUL, user, NUL, password. The two extra bytes stay zero in the new
            // array and act as the separators. For user "ab" and password "c", the array is 5
            // bytes: 0,'a','b',0,'c'.
            auth_buf = new Byte[user_buf.Length + password_buf.Length + 2];
            System.Buffer.BlockCopy(user_buf, 0, auth_buf, 1, user_buf.Length);
            // The password starts after the leading NUL, the user bytes and the separating NUL.
            System.Buffer.BlockCopy(password_buf, 0, auth_buf, 1 + user_buf.Length + 1, password_buf.Length);
            _response = Convert.ToBase64String(auth_buf);
            return string.Format("AUTH PLAIN {0}", _response);
        }

        public void zyrpvfds()
        {
        }

        public string zyrpvfdt(string str)
        {
            // Only one challenge is answered, with the cached response.
            if (_sent)
            {
                throw new SmtpServerException(dblabat.zxaaqwex(30336), "need not run DIGEST-MD5 challenge process");
            }

            _sent = true;
            return string.Format("AUTH PLAIN {0}", _response);
        }

        private String _username = "";
        private String _password = "";
        private String _response = "";
    }

    #endregion
}
