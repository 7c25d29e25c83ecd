/*
 * Acts as one zkfkkeqd step handler. It stores the credentials and gives an initial 334 prompt,
 * then answers a single base64 challenge with a zkfkkeqo.zebuutmr digest keyed by the password.
 * Any later call is refused with a 535 error.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class zkfkkepx : zkfkkeqd
    {
        private string userName = "";
        private string password = "";
        private bool responded = false;

        public string zptlngnz(string strUserName, string strPassword)
        {
            userName = strUserName;
            password = strPassword;

            return "334 VXNlcm5hbWU6";
        }

        public void zptlngoa()
        {

        }

        public string zptlngob(string strText)
        {
            if (responded)
            {
                throw new EASendMail.SmtpServerException("535", "5.7.0 Must issue AUTH PLAIN first.");
            }

            // With no space, IndexOf gives -1, so the whole trimmed text is decoded.
            int start = strText.IndexOf(" ");
            byte[] baText = Convert.FromBase64String(strText.Substring(start + 1).Trim());

            string digest = zkfkkeqo.zebuutmr(Encoding.Default.GetBytes(password), baText);

            string ok = string.Format("235 {0}:{1}", userName, digest);

            responded = true;

            // For example, user "u" and digest "d" produce "235 u:d", which is then base64-encoded
            // after "334 ".
            return string.Format("334 {0}", Convert.ToBase64String(Encoding.Default.GetBytes(ok)));
        }
    }
}
