/*
 * Drives NTLM authentication through a zdblaazd security context. zyrpvfdr loads the package and
 * credentials. The first zyrpvfdt call sends the opening token, and each later call decodes the
 * server challenge and returns the next token. zyrpvfds releases the native resources held by the
 * context.
 */
using System;

namespace EASendMail
{
    #region zdblaayy

    /// <summary>
    /// zdblaayy
    /// </summary>
    internal class zdblaayy : zdblaazc
    {
        private zdblaazd _security = new zdblaazd();
        private bool _started;

        /// <summary>
        /// Sets up the security context with the "NTLM" package name; "NTLM" is returned as the
        /// mechanism shown to the server.
        /// </summary>
        public string zyrpvfdr(string username, string password)
        {
            _security.zugpmfrs("NTLM", username, password);
            return "NTLM";
        }

        public void zyrpvfds()
        {
            _security.zugpmfrw();
        }

        public string zyrpvfdt(string challenge)
        {
            Byte[] inBuf;
            Byte[] outBuf;
            int pos;

            // The first call ignores the challenge text and produces the opening token from no
            // input.
            if (!_started)
            {
                outBuf = _security.zugpmfrv(null);
                _started = true;
                return string.Format(dblabat.zxaaqwex(30660), Convert.ToBase64String(outBuf));
            }

            // Once the context reports that no further round is expected, another challenge
            // throws.
            if (!_security.zmvyvmkj)
            {
                throw new SmtpServerException(dblabat.zxaaqwex(30670), "only support authentication process NTLM");
            }

            // The Base64 token is the text after the first space. With no space, the whole string
            // is decoded.
            pos = challenge.IndexOf(" ");

            inBuf = Convert.FromBase64String(challenge.Substring(pos + 1).Trim());
            outBuf = _security.zugpmfrv(inBuf);
            return string.Format(dblabat.zxaaqwex(30660), Convert.ToBase64String(outBuf));
        }
    }

    #endregion
}
