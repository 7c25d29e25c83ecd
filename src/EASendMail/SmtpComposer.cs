/*
 * Builds the raw text of a message. It writes a From header, a MIME-Version line, a
 * Content-Transfer-Encoding header, and then the content, either base64-encoded or left out. Each
 * public static method creates a new instance, because the builder only accumulates text and is
 * never cleared. ComposeMailWithoutContent passes false for the attachment flag, so the content
 * bytes are not written.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net.Mail;
using System.Security.Cryptography;

using EASendMail;

namespace EASendMail
{
    class SmtpComposer
    {
        /// <summary>
        /// Collects the whole message. Reusing an instance would append a second message to the
        /// first, which is why the constructor is private.
        /// </summary>
        StringBuilder sbLetter = new StringBuilder();

        private SmtpComposer() 
        {
        }

        public static string ComposeMail(SmtpMail m, string from, bool base64Content)
        {
            return ComposeMail(m.EncodedContent, from, base64Content);
        }

        public static string ComposeMail(byte[] encodedContent, string from, bool base64Content)
        {
            SmtpComposer composer = new SmtpComposer();

            return composer.ComposeMail(encodedContent, from, base64Content, true);
        }

        public static string ComposeMailWithoutContent(SmtpMail m, string from, bool base64Content)
        {
            SmtpComposer composer = new SmtpComposer();

            return composer.ComposeMail(m, from, base64Content, false);

        }
        
        private string ComposeMail(SmtpMail m, string from, bool base64Content, bool base64Attach = true)
        {
            return ComposeMail(m.EncodedContent, from, base64Content, base64Attach);
        }

        /// <summary>
        /// Writes the parts in a fixed order: From, then MIME-Version, then the content headers and
        /// body, then a closing CRLF.
        /// </summary>
        private string ComposeMail(byte[] content, string from, bool base64Content, bool base64Attach=true)
        {
            sbLetter.Append("");
            sbLetter.Append("");

            ComposeFrom(from);

            sbLetter.Append("MIME-Version: 1.0\r\n");

            ComposeContent(content, from, base64Content, base64Attach);

            sbLetter.Append("\r\n");

            return sbLetter.ToString();
        }

        /// <summary>
        /// base64Content chooses the encoding header and, when from is not empty, adds a line built
        /// from it. base64Attach alone decides whether the content bytes are written as base64.
        /// </summary>
        private void ComposeContent(byte[] content, string from, bool base64Content, bool base64Attach)
        {
            sbLetter.Append(String.Format("Content-Transfer-Encoding: {0}\r\n", base64Content ? "" : "binary"));

            if (base64Content)
            {
                sbLetter.Append("");
                sbLetter.Append("");

                if (from.Length > 0)
                {
                    sbLetter.Append(String.Format("", from));
                }

                sbLetter.Append("");
                sbLetter.Append("");
            }

            sbLetter.Append("");
            sbLetter.Append("");

            if (base64Attach)
            {
                sbLetter.Append(Convert.ToBase64String(content));
            }
            else
            {
                sbLetter.Append("");
            }

            sbLetter.Append("");
            sbLetter.Append("");
            sbLetter.Append("");
        }

        private void ComposeFrom(string from)
        {
            // append From
            sbLetter.Append(ComposeHeaderValue("From", from));
        }

        /// <summary>
        /// A null value becomes an empty header. CR and LF are trimmed from the ends and removed
        /// from inside, so a value cannot add a line break.
        /// </summary>
        private string ComposeHeaderValue(string headerName, string val)
        {
            // For example, "a\r\nb" with the name From becomes "From:ab\r\n".
            if (val == null)
                val = "";
            // append header
            return headerName + ":" + val.Trim('\r','\n').Replace("\r", "").Replace("\n", "") + "\r\n";
        }
    }
}
