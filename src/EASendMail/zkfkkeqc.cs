/*
 * Packs the user name and password into one base64 login line, returns it from zptlngnz, and
 * repeats it once from zptlngob. Any call after that throws 535.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class zkfkkeqc : zkfkkeqd
    {
        public string zptlngnz(string strUserName, string strPassword)
        {
            userName = strUserName;
            password = strPassword;

            byte[] firToken = Encoding.Default.GetBytes(userName);
            byte[] secToken = Encoding.Default.GetBytes(password);
            // The two extra bytes are separators that are left as zero.
            byte[] loginBytes = new byte[firToken.Length + secToken.Length + 2];
            System.Buffer.BlockCopy(firToken, 0, loginBytes, 1, firToken.Length);
            // For user "ab" and password "xy", the six bytes are 0,'a','b',0,'x','y'.
            System.Buffer.BlockCopy(secToken, 0, loginBytes, 1 + firToken.Length + 1, secToken.Length);

            encodedLogin = Convert.ToBase64String(loginBytes);

            return string.Format("235 {0}", encodedLogin);
        }

        public void zptlngoa()
        {

        }

        public string zptlngob(string strText)
        {
            // The incoming text is ignored, and the stored line is returned only once.
            if (responded == false)
            {
                responded = true;
                return string.Format("235 {0}", encodedLogin);
            }
            throw new EASendMail.SmtpServerException("535", "5.7.0 Must issue a STARTTLS command first.");                        
        }

        private string userName = "";
        private string password = "";
        /// <summary>
        /// Stays empty until zptlngnz runs, so calling zptlngob earlier returns "235 " with nothing
        /// after it.
        /// </summary>
        private string encodedLogin = "";

        private bool responded = false;
    }
}
