/*
 * Builds the whole login in one step: zymcynov formats the user name and access token into one
 * string, encodes it as UTF-8 and returns it base64-encoded inside a fixed command. Any server
 * response that reaches zymcynox counts as failure, so it throws with the trimmed response, or
 * with a fixed text when the response is null.
 */
using System;
using System.Text;
using System.Security.Policy;

namespace EASendMail
{
    internal class zexxurgy : zexxurha
    {
        public string zymcynov(string userName, string accessToken)
        {

            string data = string.Format(EASendMail.exxurir.zgmntffc(6476), userName, accessToken);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
            return string.Format(EASendMail.exxurir.zgmntffc(6653), System.Convert.ToBase64String(bytes));
        }

        public void zymcynow()
        {
        }

        public string zymcynox(string response)
        {
            throw new SmtpServerException(EASendMail.exxurir.zgmntffc(6623), string.Format(EASendMail.exxurir.zgmntffc(6612), response == null ? EASendMail.exxurir.zgmntffc(6570) : response.Trim()));
        }

        public zexxurgy() { }
    
    }
}
