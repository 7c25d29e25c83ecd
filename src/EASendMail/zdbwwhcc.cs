/*
 * Relays DIGEST-MD5 steps through a zdbwwhch instance. zytjfvvk sets it up with the mechanism name
 * and both strings and returns a bare "334 ". zytjfvvl calls its zrdlpebg, and each zytjfvvm call
 * turns one step's bytes into a base64 334 reply.
 */
namespace EASendMail
{
    using System;

    internal class zdbwwhcc : zdbwwhcg
    {
        private zdbwwhch mechanism = new zdbwwhch();
        private bool started;

        public string zytjfvvk(string line, string param)
        {
            mechanism.zrdlpebc("DIGEST-MD5", line, param);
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
                // The first step passes null to zrdlpebf and ignores the incoming line.
                byte[] bytes = mechanism.zrdlpebf(null);
                started = true;
                return string.Format("334 {0}", Convert.ToBase64String(bytes));
            }
            // Later steps go on only while zlyfscns is true; otherwise the exchange ends with a
            // 5.5.1 error.
            if (!mechanism.zlyfscns)
            {
                throw new SmtpServerException("Internal Server Error", "5.5.1 Authentication failed");
            }
            // Text after the first space is base64-decoded; with no space, IndexOf gives -1 and
            // the whole line is used.
            int num = line.IndexOf(' ');
            byte[] xBytes = Convert.FromBase64String(line.Substring(num + 1).Trim());
            byte[] x = mechanism.zrdlpebf(xBytes);
            return string.Format("334 {0}", Convert.ToBase64String(x));
        }
    }
}
