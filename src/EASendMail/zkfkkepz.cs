/*
 * Wraps an SspiSecurityContext as a zkfkkeqd handler. zptlngnz initializes the context with the
 * credentials, zptlngob swaps base64 tokens with it one prompt at a time, and zptlngoa releases
 * it.
 */
using System;

namespace EASendMail
{
    internal class zkfkkepz : zkfkkeqd
    {
        private SspiSecurityContext securityContext = new SspiSecurityContext();

        private bool started = false;

        public string zptlngnz(string strUserName, string strPassword)
        {

            securityContext.Initialize("334", strUserName, strPassword);
            return "334";
        }

        public void zptlngoa()
        {
            securityContext.Release();
        }

        public string zptlngob(string strText)
        {
            if (started == false)
            {                
                // The first token is produced from no input, so the first prompt text is ignored.
                byte[] temp = securityContext.NextToken(null);
                started = true;

                return string.Format("334 {0}", Convert.ToBase64String(temp));
            }

            // Once Completed is set, any further prompt is refused with 535 instead of being fed to
            // the context.
            if (securityContext.Completed)
            {
                throw new EASendMail.SmtpServerException("535", "5.7.0 Must issue a STARTTLS command first.");
            }

            int start = strText.IndexOf(" ");
            // Only the text after the first space is decoded.
            byte[] baText = Convert.FromBase64String(strText.Substring(start + 1).Trim());

            byte[] baResult = securityContext.NextToken(baText);

            return string.Format("334 {0}", Convert.ToBase64String(baResult));
        }
    }
}
