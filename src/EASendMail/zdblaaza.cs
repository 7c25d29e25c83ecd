/*
 * Builds a one-step proxy login. zyrpvfdr returns the complete AUTH PROXY command, and any later
 * challenge is answered with an exception.
 */
using System;

namespace EASendMail
{
    #region zdblaaza

    /// <summary>
    /// zdblaaza
    /// </summary>
    internal class zdblaaza : zdblaazc
    {
        public string zyrpvfdr(string username, string password)
        {
            // For user "a" and password "b", the UTF-8 text "PROXYFOR: a:b" is Base64 encoded
            // after "AUTH PROXY ".
            String raw = String.Format("PROXYFOR: {0}:{1}", username, password);
            Byte[] raw_buf = System.Text.Encoding.UTF8.GetBytes(raw);
            return String.Format("AUTH PROXY {0}", Convert.ToBase64String(raw_buf));
        }

        public void zyrpvfds()
        {
        }

        public string zyrpvfdt(string challenge)
        {
            // A null challenge appears in the message as "Unknow".
            throw new SmtpServerException(dblabat.zxaaqwex(30666), String.Format("The current build does not support authentication mechanisms: '{0}'.", ((challenge != null) ? challenge.Trim() : "Unknow")));
        }
    }

    #endregion
}
