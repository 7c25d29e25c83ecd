/*
 * Builds one text block for a message body: a leading separator, an optional attachment line named
 * by the boundary string, a Content-Type header, a base64 transfer-encoding header, the body and a
 * closing separator. Each static entry point creates a fresh writer because an instance keeps
 * appending to one builder; Write fills the body with base64 of the bytes, while WriteOriginal
 * leaves it empty.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace EASendMail
{
    class DefaultWritter
    {
        /// <summary>
        /// Holds the whole output and is never cleared, so each instance serves one call only.
        /// </summary>
        private StringBuilder m_sb = new StringBuilder();

        /// <summary>
        /// Private, so callers must go through the static methods and each call starts with an
        /// empty builder.
        /// </summary>
        private DefaultWritter()
        {
        }

        public static string Write(SmtpMail oMail, string boundary, bool html)
        {
            return Write(oMail.EncodedContent, boundary, html);
        }

        public static string Write(byte[] content, string boundary, bool html)
        {
            DefaultWritter writter = new DefaultWritter();
            return writter.Write(content, boundary, html, true);
        }

        public static string WriteOriginal(SmtpMail oMail, string boundary, bool html)
        {
            DefaultWritter writter = new DefaultWritter();
            // Passes quote as false, so only the headers and separators come back and the base64
            // body is left out.
            return writter.WriteOriginal(oMail, boundary, html, false);
        }

        private string WriteOriginal(SmtpMail oMail, string boundary, bool html, bool quote=true)
        {
            return Write(oMail.EncodedContent, boundary, html, quote);
        }
        
        private string Write(byte[] content, string boundary, bool html, bool quote=true)
        {
            // The order of appends sets the layout: opening marker, disposition, content type with
            // body, then a trailing "--" and two line breaks.
            m_sb.Append("--" + SmtpMail.CRLF + "--=");
            m_sb.Append("");
            WriteAttachment(boundary);
            m_sb.Append("");
            WriteContentType(content, boundary, html, quote);
            m_sb.Append("--" + SmtpMail.CRLF + SmtpMail.CRLF);
            return m_sb.ToString();
        }

        private void WriteContentType(byte[] content, string boundary, bool html, bool quote)
        {                   
            // Plain text ends its header line here, while HTML leaves the line open so the charset
            // parameter continues it.
            m_sb.Append("Content-Type: " + (!html ? "text/plain;" + SmtpMail.CRLF : "text/html;")); // text content type and content
            if (html)
            {
                m_sb.Append(" charset=\"UTF-8\"" + SmtpMail.CRLF);
                m_sb.Append("");
                // An empty boundary drops the boundary parameter, and plain text never gets one.
                if (boundary.Length > 0)
                {
                    m_sb.Append(" boundary=\"" + boundary + "\"" + SmtpMail.CRLF);
                }
                m_sb.Append("");
                m_sb.Append("");
            }

            m_sb.Append("");
            m_sb.Append("Content-Transfer-Encoding: base64" + SmtpMail.CRLF + SmtpMail.CRLF);

            if (quote)
            {
                // Encodes all of the content as one base64 string with no line wrapping.
                m_sb.Append(Convert.ToBase64String(content));
            }
            else
            {
                m_sb.Append("");
            }

            m_sb.Append(SmtpMail.CRLF);
            m_sb.Append("");
            m_sb.Append("");
        }

        private void WriteAttachment(string filename)
        {
            m_sb.Append("--" + SmtpMail.CRLF);
            // With an empty name, only the "--" line is written.
            if (filename.Length > 0)
            {
                m_sb.Append("");
                m_sb.Append("");
                // Trim with an empty char array removes leading and trailing whitespace from the
                // name.
                m_sb.Append("Content-Disposition: attachment; filename=\"" + filename.Trim("".ToCharArray()) + "\"" + SmtpMail.CRLF);
                m_sb.Append("");
                m_sb.Append("");
            }

            m_sb.Append("");
        }
    }
}
