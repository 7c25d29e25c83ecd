/*
 * Takes the same SSPI path as zkfkkepz. Credentials set up the context, the first prompt produces
 * an initial token from no input, and each later base64 token is fed in until Completed. zptlngoa
 * must be called to release the context.
 */
using System;

namespace EASendMail
{
    internal class zkfkkeqa : zkfkkeqd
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
                // The first token is produced from no input, and strText is ignored.
                byte[] temp = securityContext.NextToken(null);
                started = true;

                return string.Format("334 {0}", Convert.ToBase64String(temp));
            }

            // After Completed turns true, further prompts throw 535.
            if (securityContext.Completed)
            {
                throw new EASendMail.SmtpServerException("535", "5.7.0 Must issue a STARTTLS command first.");
            }

            int start = strText.IndexOf(" ");

            // The trimmed remainder after the first space must be valid base64, or
            // FromBase64String throws.
            byte[] baText = Convert.FromBase64String(strText.Substring(start + 1).Trim());

            byte[] baResult = securityContext.NextToken(baText);

            return string.Format("334 {0}", Convert.ToBase64String(baResult));
        }
    }
}
