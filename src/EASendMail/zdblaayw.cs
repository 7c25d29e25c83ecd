/*
 * Carries out CRAM-MD5 for an SMTP client. zyrpvfdr stores the credentials and names the
 * mechanism. zyrpvfdt answers the one server challenge with the username followed by a keyed
 * digest, and any later challenge throws.
 */
using System;

namespace EASendMail
{
    #region zdblaayw

    /// <summary>
    /// zdblaayw
    /// </summary>
    internal class zdblaayw : zdblaazc
    {
        /// <summary>
        /// Set after the first answer, so a repeated challenge is rejected.
        /// </summary>
        private bool _challengeDone;

        public string zyrpvfdr(string username, string password)
        {
            _username = username;
            _password = password;
            return "CRAM-MD5";
        }

        public void zyrpvfds()
        {
        }

        public string zyrpvfdt(string challenge)
        {
            Byte[] challenge_buf;
            String digest;
            String response;

            if (_challengeDone)
            {
                throw new SmtpServerException(dblabat.zxaaqwex(29738), "only support authentication process LOGIN");
            }

            // Only the text after the first space is decoded, so "334 abc=" yields "abc=". With no
            // space, IndexOf gives -1 and the whole string is decoded.
            int pos = challenge.IndexOf(" ");

            challenge_buf = Convert.FromBase64String(challenge.Substring(pos + 1).Trim());
            // The password bytes in the system default code page are the key for zdblaazn.zyrtomtf
            // over the decoded challenge bytes.
            digest = zdblaazn.zyrtomtf(System.Text.Encoding.Default.GetBytes(_password), challenge_buf);
            response = String.Format("{0} {1}", _username, digest);
            _challengeDone = true;
            // The reply "user digest" is Base64 encoded in the default code page and inserted into
            // a format string.
            return String.Format(dblabat.zxaaqwex(29820), Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(response)));
        }

        private String _username = "";
        private String _password = "";
    }

    #endregion
}
