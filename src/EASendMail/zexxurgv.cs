/*
 * Runs a two-step exchange. zymcynov stores the credentials and returns a fixed opening command.
 * Each later zymcynox call ignores the server's text and answers with the next item in order,
 * first the user name and then the password. Both are encoded with the system default code page
 * and sent as base64, and a third call raises SmtpServerException.
 */
using System;
using System.Text;
using System.Security.Policy;

namespace EASendMail
{
    internal class zexxurgv : zexxurha
    {
        private string user = "";
        private string password = "";
        private bool userSent = false;
        private bool passwordSent = false;
	
		
        public string zymcynov(string userName, string userPassword)
        {

            user = userName;

            password = userPassword;

            return EASendMail.exxurir.zgmntffc(6507);
        }

        public void zymcynow()
        {
        }

        public string zymcynox(string response)
        {
            // Each flag is set before returning, so the next call moves on to the password and the
            // one after that throws.
            if (!userSent)
            {
                byte[] data;
                data = System.Text.Encoding.Default.GetBytes(user);
                userSent = true;

                return string.Format(EASendMail.exxurir.zgmntffc(6401),
                        System.Convert.ToBase64String(data));
            }
            else if (!passwordSent)
            {
                byte[] data;
                data = System.Text.Encoding.Default.GetBytes(password);
                passwordSent = true;

                return string.Format(EASendMail.exxurir.zgmntffc(6401),
                        System.Convert.ToBase64String(data));
            }
            else
            {
                throw new SmtpServerException(EASendMail.exxurir.zgmntffc(6545), EASendMail.exxurir.zgmntffc(6549));
            }
        }

        public zexxurgv() { }

    
    }
}
