/*
 * Builds one encoded credential blob when the credentials are set, and sends it in the opening
 * command. The same blob answers the first server response, and a second response raises
 * SmtpServerException.
 */
using System;
using System.Text;


namespace EASendMail
{
    internal class zexxurgz : zexxurha
    {
        private string user = "";
        private string password = "";
        private string encoded = "";
        private bool completed = false;

        public string zymcynov(string userName, string userPassword)
        {
            user = userName;
            password = userPassword;

            byte[] userBytes = System.Text.Encoding.Default.GetBytes(user);
            byte[] passwordBytes = System.Text.Encoding.Default.GetBytes(password);
            // Layout is [0][user bytes][0][password bytes], and the two separators stay zero
            // because a new array is zero-filled. For user "ab" and password "xyz", the length is
            // 1+2+1+3 = 7: the user sits at 1–2, zero at 3, and the password at 4–6.
            byte[] buffer = new byte[1 + userBytes.Length + 1 + passwordBytes.Length];
            System.Buffer.BlockCopy(passwordBytes, 0, buffer, 1 + userBytes.Length + 1, passwordBytes.Length);
            System.Buffer.BlockCopy(userBytes, 0, buffer, 1, userBytes.Length);
            encoded = System.Convert.ToBase64String(buffer);

            return string.Format(EASendMail.exxurir.zgmntffc(6562), encoded);
        }

        public void zymcynow()
        {
        }

        public string zymcynox(string response)
        {
            if (completed)
            {
                throw new SmtpServerException(EASendMail.exxurir.zgmntffc(7150), EASendMail.exxurir.zgmntffc(7126));
            }
            completed = true;

            return string.Format(EASendMail.exxurir.zgmntffc(7058), encoded);
        }

        public zexxurgz() { }
    }
}
