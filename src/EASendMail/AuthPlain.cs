/*
 * Builds the AUTH PLAIN credential string up front and sends it inline with the command. zvkeexin
 * only repeats that same string once, if the server asks for it.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class AuthPlain : zlyaxtlm
    {
        public string zvkeexil(string userName, string password)
        {
            _userName = userName;
            _password = password;
            byte[] bytes1 = Encoding.Default.GetBytes(_userName);
            byte[] bytes2 = Encoding.Default.GetBytes(_password);

            // The layout is a zero byte, the user name, a zero byte, then the password; both
            // separators stay zero from array creation. For user "a" and password "b" the bytes
            // are 00 61 00 62.
            byte[] buffer = new byte[bytes1.Length + bytes2.Length + 2];

            Buffer.BlockCopy(bytes1, 0, buffer, 1, bytes1.Length);
            Buffer.BlockCopy(bytes2, 0, buffer, 1 + bytes1.Length + 1, bytes2.Length);

            _encodedCredentials = Convert.ToBase64String(buffer);
            return String.Format("AUTH PLAIN {0}\r\n", _encodedCredentials);
        }

        public void zvkeexim()
        {
        }

        public string zvkeexin(string serverResponse)
        {
            if (_responded)
            {
                // A second request from the server is treated as an invalid sequence.
                throw new SmtpServerException("500", "Invalid sequence for AUTH PLAIN!");
            }

            _responded = true;
            return String.Format("{0}\r\n", _encodedCredentials);
        }

        private bool _responded;
        private string _userName = "";
        private string _password = "";
        private string _encodedCredentials = "";
    }
}
