/*
 * Builds the JSON request body for sending an SmtpMail through Microsoft Graph by putting the text
 * together by hand with string builders rather than a serializer. BuildMessage is the only public
 * method: it writes the message object field by field and calls the private helpers for addresses,
 * recipient arrays, attachments and the body. Every string value passes through Escape before it
 * is placed between quotes. Commas between fields are appended by the caller after each fragment,
 * so the order of appends in BuildMessage decides whether the output is well-formed JSON.
 */
using System.Text;

namespace EASendMail
{
    internal class GraphMessageJson
    {
        /// <summary>
        /// Holds the same eight characters that Escape rewrites; only IsEscapeChar reads it.
        /// </summary>
        private static readonly char[] EscapeChars = new char[]
        {
            '"',
            '\\',
            '/',
            '\b',
            '\f',
            '\n',
            '\r',
            '\t'
        };

        /// <summary>
        /// Produces {"message":{...},"saveToSentItems":...}; optional members are written only when
        /// non-empty and each one is followed by a comma, while from is always written.
        /// </summary>
        public static string BuildMessage(SmtpMail mail, bool saveToSentItems)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("{");
            stringBuilder.Append("\"message\":{");
            if (mail.Sender.Address.Length > 0)
            {
                stringBuilder.Append(string.Format("\"sender\":{{{0}}}", BuildAddress(mail.Sender)));
                stringBuilder.Append(",");
            }

            if (mail.ReplyTo.Address.Length > 0 && string.Compare(mail.From.Address, mail.ReplyTo.Address, true) != 0)
            {
                stringBuilder.Append(string.Format("\"replyTo\":{{{0}}}", BuildAddress(mail.ReplyTo)));
                stringBuilder.Append(",");
            }

            stringBuilder.Append(string.Format("\"from\":{{{0}}}", BuildAddress(mail.From)));
            stringBuilder.Append(",");
            if (mail.To.Count > 0)
            {
                stringBuilder.Append("\"toRecipients\":[");
                stringBuilder.Append(BuildRecipients(mail.To));
                stringBuilder.Append("]");
                stringBuilder.Append(",");
            }

            if (mail.Cc.Count > 0)
            {
                stringBuilder.Append("\"ccRecipients\":[");
                stringBuilder.Append(BuildRecipients(mail.Cc));
                stringBuilder.Append("]");
                stringBuilder.Append(",");
            }

            if (mail.Bcc.Count > 0)
            {
                stringBuilder.Append("\"bccRecipients\":[");
                stringBuilder.Append(BuildRecipients(mail.Bcc));
                stringBuilder.Append("]");
                stringBuilder.Append(",");
            }

            if (mail.MimeParts.Count > 0)
            {
                stringBuilder.Append("\"attachments\":[");
                stringBuilder.Append(BuildAttachments(mail.MimeParts));
                stringBuilder.Append("]");
                stringBuilder.Append(",");
            }

            // BuildBody supplies its own trailing comma or returns an empty string, and the comma
            // after from always precedes it, so subject is preceded by exactly one comma in either
            // case.
            stringBuilder.Append(BuildBody(mail));
            stringBuilder.Append(BuildProperty("subject", mail.Subject));
            stringBuilder.Append("},");
            // The flag is written as the quoted string "true" or "false", not as a JSON boolean.
            stringBuilder.Append(saveToSentItems ? "\"saveToSentItems\": \"true\"" : "\"saveToSentItems\": \"false\"");
            stringBuilder.Append("}");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Wraps each part in braces and separates them with commas, with none after the last; an
        /// empty collection yields an empty string.
        /// </summary>
        private static string BuildAttachments(MimePartCollection parts)
        {
            var stringBuilder = new StringBuilder();
            for (var i = 0; i < parts.Count; i++)
            {
                stringBuilder.Append("{");
                stringBuilder.Append(BuildAttachment(parts[i] as MimePart));
                stringBuilder.Append("}");
                if (i < parts.Count - 1)
                {
                    stringBuilder.Append(",");
                }
            }

            return stringBuilder.ToString();
        }

        private static string BuildAttachment(MimePart part)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(BuildProperty("@odata.type", "#microsoft.graph.fileAttachment"));
            stringBuilder.Append(",");
            // The part's EncodedContent bytes are decoded as UTF-8 text, escaped, and sent as the
            // contentBytes value.
            stringBuilder.Append(BuildProperty("contentBytes", Encoding.UTF8.GetString(part.EncodedContent)));
            stringBuilder.Append(",");
            stringBuilder.Append(BuildProperty("name", part.Name));
            stringBuilder.Append(",");
            // contentId is emitted only when the part has one; the same ContentID also decides
            // isInline below.
            if (part.ContentID.Length > 0)
            {
                stringBuilder.Append(BuildProperty("contentId", part.ContentID));
                stringBuilder.Append(",");
            }

            // The content type is looked up from the part's name through MimeTypeMap.
            stringBuilder.Append(BuildProperty("contentType", MimeTypeMap.GetMimeType(part.Name)));
            stringBuilder.Append(",");
            // isInline goes through BuildProperty, so it is emitted as a quoted string.
            stringBuilder.Append(BuildProperty("isInline", IsInlineImage(part.ContentID, part.Name) ? "true" : "false"));
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns true only when a content ID is present and the text from the last dot of the
        /// name is .bmp, .jpg, .png or .gif ignoring case; "logo.PNG" with an ID gives true,
        /// "readme" gives false because LastIndexOf returns -1.
        /// </summary>
        private static bool IsInlineImage(string contentId, string name)
        {
            if (contentId.Length == 0)
            {
                return false;
            }

            var num = name.LastIndexOf('.');
            if (num == -1 || name.Length == 0)
            {
                return false;
            }

            var a = name.Substring(num);

            if (string.Compare(a, ".bmp", true) == 0 || string.Compare(a, ".jpg", true) == 0 ||
                string.Compare(a, ".png", true) == 0 || string.Compare(a, ".gif", true) == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Only the value is escaped; the name is inserted as given, so callers pass fixed property
        /// names.
        /// </summary>
        private static string BuildProperty(string name, string value)
        {
            return string.Format("\"{0}\":\"{1}\"", name, Escape(value));
        }

        /// <summary>
        /// Same joining rule as BuildAttachments: each address in braces, commas between, empty
        /// string for an empty collection.
        /// </summary>
        private static string BuildRecipients(AddressCollection addresses)
        {
            var stringBuilder = new StringBuilder();
            for (var i = 0; i < addresses.Count; i++)
            {
                stringBuilder.Append("{");
                stringBuilder.Append(BuildAddress(addresses[i]));
                stringBuilder.Append("}");
                if (i < addresses.Count - 1)
                {
                    stringBuilder.Append(",");
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the emailAddress member without enclosing braces, which callers add; name is
        /// included only when it is non-empty.
        /// </summary>
        private static string BuildAddress(MailAddress address)
        {
            if (address.Name.Length > 0)
            {
                return string.Format("\"emailAddress\":{{\"address\":\"{0}\", \"name\":\"{1}\"}}",
                    Escape(address.Address), Escape(address.Name));
            }

            return string.Format("\"emailAddress\":{{\"address\":\"{0}\"}}", Escape(address.Address));
        }

        /// <summary>
        /// Text body only gives contentType Text; in every other case HTML is used, so when both
        /// bodies are set the text body is dropped, and with no bodies and no parts an HTML body
        /// with empty content is still sent. With no bodies but some parts, no body member is
        /// written at all.
        /// </summary>
        private static string BuildBody(SmtpMail mail)
        {
            if (mail.TextBody.Length == 0 && mail.HtmlBody.Length == 0 && mail.MimeParts.Count > 0)
            {
                return "";
            }

            if (mail.TextBody.Length > 0 && mail.HtmlBody.Length == 0)
            {
                return string.Format("\"body\":{{\"contentType\":\"Text\", \"content\":\"{0}\"}},",
                    Escape(mail.TextBody));
            }

            return string.Format("\"body\":{{\"contentType\":\"HTML\", \"content\":\"{0}\"}},",
                Escape(mail.HtmlBody));
        }

        /// <summary>
        /// Null or empty input returns an empty string; otherwise each of the eight listed
        /// characters gets a backslash escape, so a"b/c becomes a\"b\/c, and every other character
        /// is copied unchanged.
        /// </summary>
        private static string Escape(string text)
        {
            if (text == null || text.Length == 0)
            {
                return "";
            }

            var stringBuilder = new StringBuilder();
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                switch (c)
                {
                    case '"':
                        stringBuilder.Append("\\\"");
                        break;
                    case '/':
                        stringBuilder.Append("\\/");
                        break;
                    case '\\':
                        stringBuilder.Append("\\\\");
                        break;
                    case '\b':
                        stringBuilder.Append("\\b");
                        break;
                    case '\t':
                        stringBuilder.Append("\\t");
                        break;
                    case '\n':
                        stringBuilder.Append("\\n");
                        break;
                    case '\f':
                        stringBuilder.Append("\\f");
                        break;
                    case '\r':
                        stringBuilder.Append("\\r");
                        break;
                    default:
                        stringBuilder.Append(c);
                        break;
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Linear search of EscapeChars for the given character.
        /// </summary>
        private static bool IsEscapeChar(char c)
        {
            for (var i = 0; i < EscapeChars.Length; i++)
            {
                if (EscapeChars[i] == c)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
