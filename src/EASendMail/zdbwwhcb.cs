/*
 * Runs a two-step login. zytjfvvk stores the user name and password and returns a fixed 334
 * prompt. The first zytjfvvm call returns the user name in base64, the second returns the
 * password, and a third throws. The two flags fix this order, and the incoming line is never read.
 */
namespace EASendMail
{
    using System;
    using System.Text;

    internal class zdbwwhcb : zdbwwhcg
    {
        private string userName = "";
        private string password = "";
        private bool userNameSent;
        private bool passwordSent;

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
            if (!userNameSent)
            {
                this.userNameSent = true;
                return string.Format("334 {0}", Convert.ToBase64String(Encoding.Default.GetBytes(this.userName)));
            }
            if (!passwordSent)
            {
                // Encoding.Default makes these bytes depend on the platform's default encoding.
                byte[] bytes = Encoding.Default.GetBytes(this.password);
                this.passwordSent = true;
                return string.Format("334 {0}", Convert.ToBase64String(bytes));
            }
            throw new SmtpServerException("Internal Server Error", "5.5.1 Page cannot be accessed.");
        }
    }
}
