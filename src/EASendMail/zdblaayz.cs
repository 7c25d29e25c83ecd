/*
 * Follows the same token exchange as the NTLM class through zdblaazd. It returns "GSSAPI" as the
 * mechanism name while the context is set up with the "NTLM" package. zyrpvfds frees the context's
 * native resources.
 */
using System;

namespace EASendMail
{
    #region zdblaayz

    /// <summary>
    /// zdblaayz
    /// </summary>
    internal class zdblaayz : zdblaazc
    {
        private zdblaazd _security = new zdblaazd();
        private bool _started;

        public string zyrpvfdr(string username, string password)
        {
            _security.zugpmfrs("NTLM", username, password);
            return "GSSAPI";
        }

        public void zyrpvfds()
        {
            _security.zugpmfrw();
        }

        public string zyrpvfdt(string challenge)
        {
            Byte[] inBuf;
            Byte[] outBuf;
            int pos = 0;

            // The opening round takes no input token and ignores the challenge text.
            if (!_started)
            {
                outBuf = _security.zugpmfrv(null);
                _started = true;
                return string.Format(dblabat.zxaaqwex(30192), Convert.ToBase64String(outBuf));
            }

            // A challenge that arrives after the context reported completion throws.
            if (!_security.zmvyvmkj)
            {
                throw new SmtpServerException(dblabat.zxaaqwex(30198), "only support authentication process GSSAPI");
            }

            // The token after the first space, or the whole string when there is no space, is
            // decoded and fed to the context.
            pos = challenge.IndexOf(" ");

            inBuf = Convert.FromBase64String(challenge.Substring(pos + 1).Trim());
            outBuf = _security.zugpmfrv(inBuf);
            return string.Format(dblabat.zxaaqwex(30192), Convert.ToBase64String(outBuf));
        }
    }

    #endregion
}
