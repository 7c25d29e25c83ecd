namespace EASendMail
{
    using System;
    using System.Text;

    /// <summary>
    /// PLAIN credentials are sent in a single step, built as line, NUL, line, NUL, param, so any
    /// follow-up call is an error.
    /// </summary>
    internal class zdbwwhce : zdbwwhcg
    {
        public string zytjfvvk(string line, string param)
        {
            string s = string.Format("{0}\0{0}\0{1}", line, param);
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            return string.Format("334 {0}", Convert.ToBase64String(bytes));
        }

        public void zytjfvvl()
        {
        }

        public string zytjfvvm(string line)
        {
            // A null line is reported as "null" rather than throwing on Trim.
            throw new SmtpServerException("Internal Server Error", string.Format("5.5.4 Malformed PLAIN authentication credentials '{0}'.", (line != null) ? line.Trim() : "null"));
        }
    }
}
