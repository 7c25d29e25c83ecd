/*
 * Builds a JSON message text from an SmtpMail by plain string concatenation, with no serializer
 * involved. Build appends the sender, reply-to, from, recipient lists, attachments, body, subject
 * and a save flag in that fixed order. The helpers FormatAddress, FormatRecipients,
 * FormatAttachments and FormatBody produce the nested pieces. Every value taken from the mail goes
 * through EscapeJson, either directly or via FormatProperty, before it is placed into a template
 * fragment.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class GraphMessageJson
    {
        /// <summary>
        /// Each block that is written, including the always-present From block, is followed by the
        /// fragment from 26364. Blocks therefore join the same way whichever optional blocks are
        /// present. Body, subject and the save flag are appended last.
        /// </summary>
        public static string Build(SmtpMail mail, bool saveToSentItems)
        {
            StringBuilder json = new StringBuilder();

            json.Append(dblabat.zxaaqwex(25682));
            json.Append(dblabat.zxaaqwex(26271));

            // Sender is written only when its address is non-empty; Address itself must not be
            // null, since its Length is read.
            if (mail.Sender.Address.Length > 0)
            {
                json.Append(String.Format(dblabat.zxaaqwex(26347), FormatAddress(mail.Sender)));
                json.Append(dblabat.zxaaqwex(26364));
            }

            if (mail.ReplyTo.Address.Length > 0)
            {
                // The reply-to block is skipped when its address equals From, ignoring case. For
                // example, From a@x and ReplyTo A@X writes no reply-to block.
                if(string.Compare(mail.From.Address, mail.ReplyTo.Address, true) != 0)
                { 
                json.Append(String.Format(dblabat.zxaaqwex(26366),
                    FormatAddress(mail.ReplyTo)));
                json.Append(dblabat.zxaaqwex(26364));
                }
            }

            // From is written unconditionally, even when its address is empty.
            json.Append(String.Format(dblabat.zxaaqwex(26320), FormatAddress(mail.From)));
            json.Append(dblabat.zxaaqwex(26364));

            // Each recipient list is framed by its own opening fragment and the closing fragment
            // 26160, which the attachment list also uses.
            if (mail.To.Count > 0)
            {
                json.Append(dblabat.zxaaqwex(26335));
                json.Append(FormatRecipients(mail.To));
                json.Append(dblabat.zxaaqwex(26160));
                json.Append(dblabat.zxaaqwex(26364));
            }

            if (mail.Cc.Count > 0)
            {
                json.Append(dblabat.zxaaqwex(26164));
                json.Append(FormatRecipients(mail.Cc));
                json.Append(dblabat.zxaaqwex(26160));
                json.Append(dblabat.zxaaqwex(26364));
            }

            if (mail.Bcc.Count > 0)
            {
                json.Append(dblabat.zxaaqwex(26120));
                json.Append(FormatRecipients(mail.Bcc));
                json.Append(dblabat.zxaaqwex(26160));
                json.Append(dblabat.zxaaqwex(26364));
            }

            // Every entry of MimeParts becomes an attachment object; there is no filtering by type
            // here.
            if (mail.MimeParts.Count > 0)
            {
                json.Append(dblabat.zxaaqwex(26141));
                json.Append(FormatAttachments(mail.MimeParts));
                json.Append(dblabat.zxaaqwex(26160));
                json.Append(dblabat.zxaaqwex(26364));
            }

            // FormatBody may return an empty string, so the subject property can directly follow
            // the last block.
            json.Append(FormatBody(mail));
            json.Append(FormatProperty(dblabat.zxaaqwex(26221), mail.Subject));
            json.Append(dblabat.zxaaqwex(26229));
            // The caller's flag only chooses between two fixed fragments; no other value is
            // written for it.
            json.Append(saveToSentItems ? dblabat.zxaaqwex(26195) : dblabat.zxaaqwex(26232));
            json.Append(dblabat.zxaaqwex(26541));

            return json.ToString();
        }

        private static string FormatAttachments(MimePartCollection parts)
        {
            StringBuilder json = new StringBuilder();

            // The separator 28397 goes only between items, so three parts get two separators and
            // zero parts yield an empty string.
            for (int i = 0; i < parts.Count; i++)
            {
                json.Append(dblabat.zxaaqwex(26418));
                json.Append(FormatAttachment(parts[i] as MimePart));
                json.Append(dblabat.zxaaqwex(28395));
                if (i < parts.Count - 1)
                {
                    json.Append(dblabat.zxaaqwex(28397));
                }
            }

            return json.ToString();
        }

        private static string FormatAttachment(MimePart part)
        {
            StringBuilder json = new StringBuilder();

            json.Append(FormatProperty(dblabat.zxaaqwex(28609), dblabat.zxaaqwex(28457)));
            json.Append(dblabat.zxaaqwex(28404));
            // The part's already-encoded bytes are decoded as UTF-8 and then escaped, so the
            // content is carried in its encoded form rather than as raw data.
            json.Append(FormatProperty(dblabat.zxaaqwex(28198), Encoding.UTF8.GetString(part.EncodedContent)));
            json.Append(dblabat.zxaaqwex(28404));
            json.Append(FormatProperty(dblabat.zxaaqwex(28399), part.Name));
            json.Append(dblabat.zxaaqwex(28404));

            // A content id property is added only when ContentID is non-empty, and it is what
            // makes IsInlineImage able to return true.
            if (part.ContentID.Length > 0)
            {
                json.Append(FormatProperty(dblabat.zxaaqwex(28406), part.ContentID));
                json.Append(dblabat.zxaaqwex(28404));
            }

            // This value is computed from the part name by zdblabab.zkomttvh.
            json.Append(FormatProperty(dblabat.zxaaqwex(28425), zdblabab.zkomttvh(part.Name)));
            json.Append(dblabat.zxaaqwex(28404));
            json.Append(FormatProperty(dblabat.zxaaqwex(28437),
                IsInlineImage(part.ContentID, part.Name) ? dblabat.zxaaqwex(26797) : dblabat.zxaaqwex(26791)));

            return json.ToString();
        }

        /// <summary>
        /// Returns false without a content id, or when the name has no dot. Otherwise the extension
        /// is taken from the last dot, dot included, and compared case-insensitively with four
        /// fragments. For example, "a.tar.gz" is tested as ".gz", and "readme" returns false.
        /// </summary>
        private static bool IsInlineImage(string contentId, string fileName)
        {
            if (0 == contentId.Length)
            {
                return false;
            }

            int dot = fileName.LastIndexOf('.');

            if (dot == -1 || 0 == fileName.Length)
            {
                return false;
            }

            string extension = fileName.Substring(dot);

            if (string.Compare(extension, dblabat.zxaaqwex(26780), true) == 0 ||
                string.Compare(extension, dblabat.zxaaqwex(26867), true) == 0 ||
                string.Compare(extension, dblabat.zxaaqwex(26872), true) == 0 ||
                string.Compare(extension, dblabat.zxaaqwex(26877), true) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The name is inserted unescaped, so it must already be valid inside the template; only
        /// the value is escaped.
        /// </summary>
        private static string FormatProperty(string name, string value)
        {
            return string.Format(dblabat.zxaaqwex(26834), name, EscapeJson(value));
        }

        private static string FormatRecipients(AddressCollection addresses)
        {
            StringBuilder json = new StringBuilder();
            for (int i = 0; i < addresses.Count; i++)
            {
                json.Append(dblabat.zxaaqwex(26730));
                json.Append(FormatAddress(addresses[i]));
                json.Append(dblabat.zxaaqwex(26709));
                if (i < addresses.Count - 1)
                {
                    json.Append(dblabat.zxaaqwex(21641));
                }
            }

            return json.ToString();
        }

        /// <summary>
        /// The name is included only when non-empty, using a different template; both address and
        /// name are escaped.
        /// </summary>
        private static string FormatAddress(MailAddress address)
        {
            if (0 != address.Name.Length)
            {
                return String.Format(dblabat.zxaaqwex(21725), EscapeJson(address.Address), EscapeJson(address.Name));
            }
            return String.Format(dblabat.zxaaqwex(21623), EscapeJson(address.Address));
        }

        /// <summary>
        /// Both bodies empty with attachments gives no body at all, and a text-only mail uses the
        /// text template. In every other case the HTML template is used: when HTML exists, even
        /// alongside text, and when both bodies are empty with no attachments, which writes an
        /// empty HTML body.
        /// </summary>
        private static string FormatBody(SmtpMail mail)
        {
            if (0 == mail.TextBody.Length && 0 == mail.HtmlBody.Length && mail.MimeParts.Count > 0)
            {
                return "";
            }
            else if (mail.TextBody.Length > 0 && 0 == mail.HtmlBody.Length)
            {
                return String.Format(dblabat.zxaaqwex(21891), EscapeJson(mail.TextBody));
            }
            else
            {
                return String.Format(dblabat.zxaaqwex(22005), EscapeJson(mail.HtmlBody));
            }
        }

        /// <summary>
        /// Null and empty input both return "". Only the eight characters in the switch are
        /// replaced, and any other character, other control characters included, is copied
        /// unchanged.
        /// </summary>
        private static string EscapeJson(string text)
        {
            if (null == text || 0 == text.Length)
            {
                return "";
            }
            StringBuilder escaped = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                switch (ch)
                {
                    case '"':
                        escaped.Append(dblabat.zxaaqwex(21799));
                        break;
                    case '\\':
                        escaped.Append(dblabat.zxaaqwex(21802));
                        break;
                    case '\b':
                        escaped.Append(dblabat.zxaaqwex(21808));
                        break;
                    case '\f':
                        escaped.Append(dblabat.zxaaqwex(21811));
                        break;
                    case '\n':
                        escaped.Append(dblabat.zxaaqwex(21761));
                        break;
                    case '\r':
                        escaped.Append(dblabat.zxaaqwex(20755));
                        break;
                    case '\t':
                        escaped.Append(dblabat.zxaaqwex(20761));
                        break;
                    case '/':
                        escaped.Append(dblabat.zxaaqwex(21805));
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// This array holds the same eight characters as EscapeJson's cases; IsEscapedChar searches
        /// it linearly.
        /// </summary>
        private static readonly char[] EscapedChars = new char[] { '"', '\\', '/', '\b', '\f', '\n', '\r', '\t' };

        private static bool IsEscapedChar(char ch)
        {
            for (int i = 0; i < EscapedChars.Length; i++)
            {
                if (EscapedChars[i] == ch)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
