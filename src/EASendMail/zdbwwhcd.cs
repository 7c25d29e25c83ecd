/*
 * Drives CRAM-MD5 through a zdbwwhch instance in the same sequence. zytjfvvk sets it up with the
 * mechanism name and both strings, zytjfvvl calls zrdlpebg, and zytjfvvm returns each step's
 * output as a base64 334 reply.
 */
namespace EASendMail
{
    using System;

    internal class zdbwwhcd : zdbwwhcg
    {
        private zdbwwhch mechanism = new zdbwwhch();
        private bool started;

        public string zytjfvvk(string line, string param)
        {
            mechanism.zrdlpebc("CRAM-MD5", line, param);
            return "334 ";
        }

        public void zytjfvvl()
        {
            mechanism.zrdlpebg();
        }

        public string zytjfvvm(string line)
        {
            if (!started)
            {
                // The opening step sends null, and the incoming line is not read.
                byte[] bytes = mechanism.zrdlpebf(null);
                started = true;
                return string.Format("334 {0}", Convert.ToBase64String(bytes));
            }
            // A step after the first is refused with a 5.5.1 error unless zlyfscns is true.
            if (!mechanism.zlyfscns)
            {
                throw new SmtpServerException("Internal Server Error", "5.5.1 Authentication failed");
            }
            // With no space in the line, num is -1 and decoding starts at index 0.
            int num = line.IndexOf(' ');
            byte[] xBytes = Convert.FromBase64String(line.Substring(num + 1).Trim());
            byte[] x = mechanism.zrdlpebf(xBytes);
            return string.Format("334 {0}", Convert.ToBase64String(x));
        }
    }
}
