/*
 * Serializes an SmtpMail into one JSON object string holding sender, reply-to and from addresses,
 * the to/cc/bcc lists, MIME parts, a text or HTML body, the subject and a charset name.
 * MakeMessageCommand drives the output and calls the other static helpers. Each helper returns a
 * fragment without outer braces, and the caller wraps it. Every string value goes through
 * MakeJsonStr for escaping, and each helper builds in its own StringBuilder, so no state is kept
 * between calls.
 */
using System;
using System.Text;

namespace EASendMail
{
    // Make a message mail by JSON format.
    class MakeMessageCmdJson
    {
        /// <summary>
        /// Every optional member is written with a trailing comma, and subject and charset always
        /// come last, so the object never ends in a dangling comma. When bUnicode is true the
        /// charset is "UTF-8"; otherwise it is the web name of Encoding.Default.
        /// </summary>
        public static string MakeMessageCommand(SmtpMail oMail, bool bUnicode)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("{");

            // Sender, From
            {
                // The sender member appears only when its address is non-empty, while from is
                // written unconditionally.
                if (oMail.Sender.Address.Length > 0)
                {
                    sb.Append(string.Format("\"{0}\":{{{1}}},", "sender", MakeMailAddress(oMail.Sender)));
                }

                if (oMail.ReplyTo.Address.Length > 0)
                {
                    if (String.Compare(oMail.From.Address, oMail.ReplyTo.Address, true) != 0)
                    {
                        sb.Append(string.Format("\"{0}\":{{{1}}},", "replyto", MakeMailAddress(oMail.ReplyTo)));
                    }
                }

                sb.Append(string.Format("\"{0}\":{{{1}}},", "from", MakeMailAddress(oMail.From)));
            }

            // To
            if (oMail.To.Count > 0)
            {
                // The to, cc and bcc arrays are emitted only when their collection has entries, so
                // an empty list produces no key at all.
                sb.Append("\"to\":[");
                sb.Append(MakeAddrLines(oMail.To));
                sb.Append("],");
            }

            // CC
            if (oMail.Cc.Count > 0)
            {
                sb.Append("\"cc\":[");
                sb.Append(MakeAddrLines(oMail.Cc));
                sb.Append("],");
            }

            // Bcc
            if (oMail.Bcc.Count > 0)
            {
                sb.Append("\"bcc\":[");
                sb.Append(MakeAddrLines(oMail.Bcc));
                sb.Append("],");
            }

            // Mime parts
            if (oMail.MimeParts.Count > 0)
            {
                sb.Append("\"mime\":[");
                sb.Append(MakeMimeParts(oMail.MimeParts));
                sb.Append("],");
            }

            // Body
            sb.Append(MakeSubjectAndHtmlBody(oMail));

            // Subject
            sb.Append(string.Format("\"subject\":\"{0}\"", MakeJsonStr(oMail.Subject)));

            // Separates subject from charset; the body fragment written before subject carries its
            // own trailing comma or is empty.
            sb.Append(",");

            // Content-Type
            sb.Append(string.Format("\"{0}\":\"{1}\"", "charset", (bUnicode) ? "UTF-8" : Encoding.Default.WebName));

            sb.Append("}");

            return sb.ToString();
        }

        /// <summary>
        /// Wraps each part in braces, with commas only between entries, so two parts give
        /// {..},{..}.
        /// </summary>
        static string MakeMimeParts(MimePartCollection oMimePartCol)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < oMimePartCol.Count; i++)
            {
                sb.Append("{");
                sb.Append(MakeMimePart(oMimePartCol[i] as MimePart));
                sb.Append("}");

                if (i < oMimePartCol.Count - 1)
                {
                    sb.Append(",");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The members are: type, always "mime"; content, the encoded bytes read back as UTF-8
        /// text; name; id, only when ContentID is non-empty; data, derived from the name; and
        /// embed.
        /// </summary>
        static string MakeMimePart(MimePart part)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(string.Format("\"{0}\":\"{1}\"", "type", "mime"));
            sb.Append(",");

            sb.Append(MakeContentPart("content", Encoding.UTF8.GetString(part.EncodedContent)));
            sb.Append(",");

            sb.Append(MakeContentPart("name", part.Name));
            sb.Append(",");

            if (part.ContentID.Length > 0)
            {
                sb.Append(MakeContentPart("id", part.ContentID));
                sb.Append(",");
            }

            sb.Append(MakeContentPart("data", EGCodec.SmtpMessageEncoding.MimeEncodingStr(part.Name)));

            sb.Append(",");

            // embed is the quoted string "true" or "false", not a JSON boolean, because
            // MakeContentPart always quotes its value.
            sb.Append(MakeContentPart("embed", (IsEmbedded(part.ContentID, part.Name)) ?"true":"false"));

            return sb.ToString();
        }

        /// <summary>
        /// A part counts as embedded only when it has a content ID and its name ends in .htm,
        /// .html, .txt or .text, ignoring case. The extension starts at the last dot, so
        /// "page.bak.HTML" yields ".HTML" and returns true, while a name without a dot returns
        /// false.
        /// </summary>
        static bool IsEmbedded(string ContentID, string strFileName)
        {
            if (ContentID.Length == 0)
            {
                return false;
            }

            int index = strFileName.LastIndexOf('.');

            if (index == -1 || strFileName.Length == 0)
            {
                return false;
            }

            string strExt = strFileName.Substring(index);

            if (String.Compare(strExt, ".htm", true) != 0)
            {
                if (String.Compare(strExt, ".html", true) != 0)
                {
                    if (String.Compare(strExt, ".txt", true) != 0)
                    {
                        return String.Compare(strExt, ".text", true) == 0;
                    }
                }
            }

            return true;
        }

        static string MakeContentPart(string name, string value)
        {
            return string.Format("\"{0}\":\"{1}\"", name, MakeJsonStr(value));
        }

        static string MakeAddrLines(AddressCollection addrCol)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < addrCol.Count; i++)
            {
                sb.Append("{");
                sb.Append(MakeMailAddress(addrCol[i]));
                sb.Append("}");

                // not last one.
                if (i < addrCol.Count - 1)
                {
                    sb.Append(",");
                }
            }

            return sb.ToString();
        }

        static string MakeMailAddress(MailAddress addr)
        {
            string strAddress;
            if (addr.Name.Length > 0)
            {
                strAddress = string.Format("\"address\":\"{0}\",\"name\":\"{1}\"", MakeJsonStr(addr.Address), MakeJsonStr(addr.Name));
            }
            else
            {
                strAddress = string.Format("\"address\":\"{0}\"", MakeJsonStr(addr.Address));
            }

            return strAddress;
        }

        /// <summary>
        /// With both bodies empty and at least one MIME part, this returns nothing. With text only,
        /// it returns "text". In every other case it returns "html", including when both bodies are
        /// set or when there is no body and no parts, and in that last case the html value is
        /// empty.
        /// </summary>
        static string MakeSubjectAndHtmlBody(SmtpMail oMail)
        {
            if (oMail.TextBody.Length == 0 && oMail.HtmlBody.Length == 0)
            {
                if (oMail.MimeParts.Count > 0)
                {
                    return "";
                }
            }

            if (oMail.TextBody.Length > 0 && oMail.HtmlBody.Length == 0)
            {
                return string.Format("\"text\":\"{0}\",", MakeJsonStr(oMail.TextBody));
            }

            return string.Format("\"html\":\"{0}\",", MakeJsonStr(oMail.HtmlBody));
        }

        /// <summary>
        /// Only the eight characters in ControlChars are escaped, the forward slash included as \/,
        /// and every other character is copied unchanged. Null and empty input both give an empty
        /// string.
        /// </summary>
        static string MakeJsonStr(string strValue)
        {
            if (strValue == null || strValue.Length == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < strValue.Length; i++)
            {
                char c = strValue[i];
                if (IsControlChar(c))
                {
                    if (c == '"')
                    {
                        sb.Append("\\\"");
                    }
                    else if (c == '\\')
                    {
                        sb.Append("\\\\");
                    }
                    else if (c == '/')
                    {
                        sb.Append("\\/");
                    }
                    else if (c == '\b')
                    {
                        sb.Append("\\b");
                    }
                    else if (c == '\f')
                    {
                        sb.Append("\\f");
                    }
                    else if (c == '\n')
                    {
                        sb.Append("\\n");
                    }
                    else if (c == '\r')
                    {
                        sb.Append("\\r");
                    }
                    else if (c == '\t')
                    {
                        sb.Append("\\t");
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        static readonly char[] ControlChars = new char[] { '\"', '\\', '/', '\b', '\f', '\n', '\r', '\t' };

        /// <summary>
        /// This is a linear scan of ControlChars. The array and the if-chain in MakeJsonStr must
        /// stay in step, because a listed character with no matching branch would be dropped from
        /// the output.
        /// </summary>
        static bool IsControlChar(char c)
        {
            for (int i = 0; i < ControlChars.Length; i++)
            {
                if (ControlChars[i] == c)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
