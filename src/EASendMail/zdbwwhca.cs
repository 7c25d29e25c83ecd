/*
 * Handles a challenge-response login. zytjfvvk stores the user name and password and returns a
 * fixed 334 prompt. The first zytjfvvm call decodes the base64 challenge from the incoming line
 * and answers it; any later call throws a 5.5.1 error.
 */
namespace EASendMail
{
    using System;
    using System.Text;

    internal class zdbwwhca : zdbwwhcg
    {
        private string userName = "";
        private string password = "";
        private bool responded;

        public string zytjfvvk(string line, string param)
        {
            this.userName = line;
            this.password = param;
            return "334 VXNlcm5hbWU6";
        }

        public void zytjfvvl()
        {
        }

        public string zytjfvvm(string line)
        {
            if (!responded)
            {
                // If the line has no space, IndexOf gives -1, so Substring(0) decodes the whole
                // line.
                int num = line.IndexOf(' ');
                byte[] bytes = Convert.FromBase64String(line.Substring(num + 1).Trim());
                string s = zdbwwhcr.zvajnoxy(Encoding.Default.GetBytes(password), bytes);
                // The reply is the user name, CRLF, then zvajnoxy's result over the password bytes
                // and the challenge, base64-encoded behind "334 ".
                string str2 = string.Format("{0}\r\n{1}", userName, s);
                responded = true;
                return string.Format("334 {0}", Convert.ToBase64String(Encoding.Default.GetBytes(str2)));
            }
            throw new SmtpServerException("Internal Server Error", "5.5.1 Protocol error");
        }
    }
}
