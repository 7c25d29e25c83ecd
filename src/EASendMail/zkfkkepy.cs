/*
 * Acts as a two-step zkfkkeqd handler. The first zptlngob call returns the base64 user name, the
 * second returns the base64 password, and a third throws 535. zptlngnz must run first, or empty
 * strings are sent.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class zkfkkepy : zkfkkeqd
    {
        private string userName = "";
        private string password = "";

        private bool userSent = false;
        private bool passwordSent = false;

        public string zptlngnz(string strUserName, string strPassword)
        {
            userName = strUserName;
            password = strPassword;

            return "334 VXNlcm5hbWU6"; 
        }

        public void zptlngoa()
        {

        }

        /// <summary>
        /// strText is never read. The reply depends only on how many calls have been made before.
        /// </summary>
        public string zptlngob(string strText)
        {
            if (userSent == false)
            {
                // Uses the platform default encoding, so non-ASCII names can give different bytes
                // on different machines.
                byte[] baUser = Encoding.Default.GetBytes(userName);

                userSent = true;

                return string.Format("334 {0}", Convert.ToBase64String(baUser));
            }

            if(passwordSent == false)
            {
                byte[] baPass = Encoding.Default.GetBytes(password);
                
                passwordSent = true;

                return string.Format("334 {0}", Convert.ToBase64String(baPass));
            }
            else
            {
                throw new EASendMail.SmtpServerException("535", "5.7.0 Must issue a STARTTLS command first.");
            }                               
        }
    }
}
