/*
 * Runs a token exchange of several rounds through a zexxurhb instance bound to its own fixed
 * package name and the credentials. The first response is ignored and answered with the initial
 * token. Each later base64 challenge is decoded, passed to zexxurhb, and the resulting token is
 * returned base64-encoded. zymcynow must be called afterwards to free the native state.
 */
using System;

namespace EASendMail
{
    internal class zexxurgx : zexxurha
    {
        private zexxurhb authenticator = new zexxurhb();
        private bool initialSent = false;

        public string zymcynov(string userName, string userPassword)
        {
            authenticator.zyaaeqim(EASendMail.exxurir.zgmntffc(6489), userName, userPassword);

            return EASendMail.exxurir.zgmntffc(6233);
        }

        public void zymcynow()
        {
            authenticator.zyaaeqiq();
        }

        public string zymcynox(string response)
        {
            byte[] bytes = null;
            if (!initialSent)
            {
                bytes = authenticator.zyaaeqip(bytes);
                initialSent = true;
                return string.Format(EASendMail.exxurir.zgmntffc(6229), System.Convert.ToBase64String(bytes));
            }
            
            // zmdnwbpg turns true after the round that completes the context, so a challenge that
            // arrives after that is rejected.
            if (authenticator.zmdnwbpg)
            {
                throw new SmtpServerException(EASendMail.exxurir.zgmntffc(6223), EASendMail.exxurir.zgmntffc(6211));
            }

            int index;
            index = response.IndexOf(EASendMail.exxurir.zgmntffc(6179));
            // If the separator is missing, index is -1 and index + 1 is 0, so the whole response
            // is decoded.
            bytes = System.Convert.FromBase64String(response.Substring(index + 1).Trim());
            bytes = authenticator.zyaaeqip(bytes);

            return string.Format(EASendMail.exxurir.zgmntffc(6229), System.Convert.ToBase64String(bytes));

        }

        public zexxurgx() { }

    }
}
