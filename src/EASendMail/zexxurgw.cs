/*
 * Drives a token exchange of several rounds through a zexxurhb instance set up with a fixed
 * package name and the credentials. The first zymcynox call ignores the response and sends the
 * initial token. Later calls decode the base64 text after the separator, pass it in and send back
 * the reply token. Once zexxurhb reports completion, any further call throws, and zymcynow
 * releases the native resources.
 */
using System;


namespace EASendMail
{
    internal class zexxurgw : zexxurha
    {
        private zexxurhb authenticator = new zexxurhb();
        private bool initialSent = false;

        public string zymcynov(string userName, string userPassword)
        {
            authenticator.zyaaeqim(EASendMail.exxurir.zgmntffc(6416), userName, userPassword);

            return EASendMail.exxurir.zgmntffc(7734);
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
                // bytes is still null here, so zexxurhb starts the context with no input token.
                bytes = authenticator.zyaaeqip(bytes);
                initialSent = true;
                return string.Format(EASendMail.exxurir.zgmntffc(7712), System.Convert.ToBase64String(bytes));
            }

            if (authenticator.zmdnwbpg)
            {
                throw new SmtpServerException(EASendMail.exxurir.zgmntffc(7706), EASendMail.exxurir.zgmntffc(7710));
            }

            int index;
            index = response.IndexOf(EASendMail.exxurir.zgmntffc(7935));

            // A missing separator leaves index at -1, so the whole response is decoded.
            bytes = System.Convert.FromBase64String(response.Substring(index + 1).Trim());
            bytes = authenticator.zyaaeqip(bytes);

            return string.Format(EASendMail.exxurir.zgmntffc(7712), System.Convert.ToBase64String(bytes));
        }

        public zexxurgw() { }
    
    }
}
