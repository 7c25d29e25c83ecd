/*
 * Builds a one-shot credential blob. zytjfvvk encodes it in base64 and returns it behind "334 ".
 * The single allowed zytjfvvm call returns the same text behind "235 ", and a second call throws.
 */
namespace EASendMail
{
    using System;
    using System.Text;

    internal class zdbwwhcf : zdbwwhcg
    {
        private string userName = "";
        private string password = "";
        private string encoded = "";
        private bool done;

        public string zytjfvvk(string line, string param)
        {
            this.userName = line;
            this.password = param;
            byte[] bytes = Encoding.Default.GetBytes(this.userName);
            byte[] buffer2 = Encoding.Default.GetBytes(this.password);
            // The two extra bytes stay zero and frame the fields. For example, user "ab" and
            // password "xyz" give 7 bytes: 0,a,b,0,x,y,z.
            byte[] dst = new byte[(bytes.Length + buffer2.Length) + 2];
            Buffer.BlockCopy(bytes, 0, dst, 1, bytes.Length);
            Buffer.BlockCopy(buffer2, 0, dst, (1 + bytes.Length) + 1, buffer2.Length);
            this.encoded = Convert.ToBase64String(dst);
            return string.Format("334 {0}", this.encoded);
        }

        public void zytjfvvl()
        {
        }

        public string zytjfvvm(string line)
        {
            if (done)
            {
                throw new SmtpServerException("Internal Server Error", "5.5.1 Protocol error");
            }
            this.done = true;
            return string.Format("235 {0}", this.encoded);
        }
    }
}
