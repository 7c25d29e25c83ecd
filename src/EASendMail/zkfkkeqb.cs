/*
 * Sends both credentials at once in zptlngnz as base64 UTF-8 text on a 250 line. It accepts no
 * further steps.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class zkfkkeqb : zkfkkeqd
    {
        public string zptlngnz(string strUserName, string strPassword)
        {
            string userAccount = string.Format("UserName={0},Password={1}", strUserName, strPassword);
            byte[] baLogin = Encoding.UTF8.GetBytes(userAccount);

            // For example, user "a" and password "b" give base64 of "UserName=a,Password=b".
            return string.Format("250 {0}", Convert.ToBase64String(baLogin));
        }

        public void zptlngoa()
        {

        }

        public string zptlngob(string strText)
        {
            // Every call throws. Null text is reported as "null".
            throw new EASendMail.SmtpServerException("500", string.Format("5.7.0 Syntax error, command unrecognized {0}", ((strText != null)?strText.Trim():"null")));
        }
    }
}
