/*
 * Turns a mail object into one text record by appending fixed strings and escaped values to a
 * StringBuilder in a set order: sender and reply addresses, From, the recipient lists, the
 * attachments, the body, the subject, and a closing part chosen by option. Each list helper wraps
 * every item in an opening and a closing string and puts a separator only between items. Values
 * taken from the mail pass through EscapeString, directly or via FormatPair, which swaps eight
 * characters for fixed strings. Field names and the fixed strings are not escaped.
 */
using System;
using System.Text;
using System.Linq;
using System.ComponentModel.Design;

namespace zexxurir
{
    internal class TextUtils
    {
        /// <summary>
        /// The same eight characters EscapeString replaces; only IsEscapeChar reads this array.
        /// </summary>
        private static readonly char[] EscapeChars = new char[] { '\"', '\\', '/', '\b', '\f', '\n', '\r', '\t' };
        
        /// <summary>
        /// Serializes the mail to a string.
        /// </summary>
        public static string SerializeMail(EASendMail.SmtpMail mail, bool option)
        {
            StringBuilder sbHeader = new StringBuilder();

            // Two fixed strings always open the record, before any field.
            sbHeader.Append(exxurir.zgmntffc(5809));
            sbHeader.Append(exxurir.zgmntffc(4081));


            // Sender
            if (mail.Sender.Address.Length > 0)
            {
                // Sender appears only when its address is non-empty, followed by the same
                // separator used after every field.
                sbHeader.Append(
                    String.Format(exxurir.zgmntffc(3767),
                        SerializeAddress(mail.Sender)));
                sbHeader.Append(exxurir.zgmntffc(259));
            }

            // Reply-To
            if (mail.ReplyTo.Address.Length > 0)
            {

                // not send ReplyTo address if ReplyTo is as same as From
                if (string.Compare(mail.From.Address, mail.ReplyTo.Address, true) != 0)
                {
                    // The comparison ignores case, so a Reply-To address that differs from From
                    // only in letter case is left out too.
                    sbHeader.Append(
                        String.Format(exxurir.zgmntffc(257),
                            SerializeAddress(mail.ReplyTo)));
                    sbHeader.Append(exxurir.zgmntffc(259));
                }
            }

            // From
            sbHeader.Append(String.Format(exxurir.zgmntffc(503),SerializeAddress(mail.From)));
            // From and this separator are written unconditionally, so From appears even when its
            // address is empty.
            sbHeader.Append(exxurir.zgmntffc(259));


            // To
            if (mail.To.Count > 0)
            {
                // To, Cc and Bcc each follow this shape: an opening string, the list, a closing
                // string and the separator, all skipped when the collection is empty.
                sbHeader.Append(exxurir.zgmntffc(48));
                sbHeader.Append(SerializeAddresses(mail.To));
                sbHeader.Append(exxurir.zgmntffc(26));
                sbHeader.Append(exxurir.zgmntffc(259));
            }

            // Cc
            if (mail.Cc.Count > 0)
            {
                sbHeader.Append(exxurir.zgmntffc(207));
                sbHeader.Append(SerializeAddresses(mail.Cc));
                sbHeader.Append(exxurir.zgmntffc(26));
                sbHeader.Append(exxurir.zgmntffc(259));
            }

            // Bcc
            if (mail.Bcc.Count > 0)
            {
                sbHeader.Append(exxurir.zgmntffc(190));
                sbHeader.Append(SerializeAddresses(mail.Bcc));
                sbHeader.Append(exxurir.zgmntffc(26));
                sbHeader.Append(exxurir.zgmntffc(259));
            }

            // Mime parts
            if (mail.MimeParts.Count > 0)
            {
                // Attachments use the same wrapped-list shape, again only when there is at least
                // one part.
                sbHeader.Append(exxurir.zgmntffc(133));
                sbHeader.Append(SerializeMimeParts(mail.MimeParts));
                sbHeader.Append(exxurir.zgmntffc(26));
                sbHeader.Append(exxurir.zgmntffc(259));
            }

            // [Body Content]
            sbHeader.Append(SerializeBody(mail));

            // Subject
            sbHeader.Append(
                FormatPair(exxurir.zgmntffc(859), mail.Subject)
                );

            sbHeader.Append(exxurir.zgmntffc(840));
            // option only picks which of two fixed strings sits between the two closing strings.
            sbHeader.Append((option) ? exxurir.zgmntffc(810) : exxurir.zgmntffc(845));
            sbHeader.Append(exxurir.zgmntffc(784));

            return sbHeader.ToString();
        }

        private static string SerializeMimeParts(EASendMail.MimePartCollection parts)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < parts.Count; i++)
            {
                sb.Append(exxurir.zgmntffc(521));
                sb.Append(SerializeMimePart(parts[i] as EASendMail.MimePart));
                sb.Append(exxurir.zgmntffc(765));

                // A separator goes between parts but not after the last: with three parts, i = 0
                // and 1 add one and i = 2 does not.
                if (i < parts.Count - 1)
                {
                    sb.Append(exxurir.zgmntffc(755));
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// Serializes a MimePart.
        /// </summary>
        private static string SerializeMimePart(EASendMail.MimePart part)
        {

            StringBuilder sbContent = new StringBuilder();

            // Fields come in a fixed order joined by the same separator, with none after the last;
            // this first pair has a constant value.
            sbContent.Append(FormatPair(exxurir.zgmntffc(664), exxurir.zgmntffc(660)));

            sbContent.Append(exxurir.zgmntffc(666));

            // The part's encoded bytes are read back as UTF-8 text and then escaped like any other
            // value.
            sbContent.Append(
                FormatPair(exxurir.zgmntffc(1378), Encoding.UTF8.GetString(part.EncodedContent)));

            sbContent.Append(exxurir.zgmntffc(666));

            sbContent.Append(FormatPair(exxurir.zgmntffc(712), part.Name));

            sbContent.Append(exxurir.zgmntffc(666));

            // The ContentID pair and its separator are added only when ContentID is non-empty.
            if (part.ContentID.Length > 0)
            {
                sbContent.Append(
                    FormatPair(exxurir.zgmntffc(1396), part.ContentID));

                sbContent.Append(exxurir.zgmntffc(666));
            }

            // The value of this pair is zexxurhz.zqhoqole applied to the part's name.
            sbContent.Append(
                FormatPair(exxurir.zgmntffc(1373), zexxurhz.zqhoqole(part.Name)));

            sbContent.Append(exxurir.zgmntffc(666));


            // The last pair takes one of two fixed values, depending on IsKnownExtension.
            sbContent.Append(
                FormatPair(exxurir.zgmntffc(1976), IsKnownExtension(part.ContentID, part.Name) ? exxurir.zgmntffc(1652) : exxurir.zgmntffc(1650)));

            return sbContent.ToString();
        }

        private static bool IsKnownExtension(string contentId, string fileName)
        {
            // A part without ContentID never counts as a known extension, whatever its file name.
            if (contentId.Length == 0)
            {
                return false;
            }

            var extensionPos = fileName.LastIndexOf('.');
            if (extensionPos == -1 || fileName.Length == 0)
            {
                return false;
            }

            // The extension starts at the last dot and keeps it: archive.tar.gz gives .gz, and a
            // name ending in a dot gives just the dot.
            var extension = fileName.Substring(extensionPos);

            // The extension is matched ignoring case against four fixed strings.
            return string.Compare(extension, exxurir.zgmntffc(1637), true) == 0 ||
                   string.Compare(extension, exxurir.zgmntffc(1614), true) == 0 ||
                   string.Compare(extension, exxurir.zgmntffc(1597), true) == 0 ||
                   string.Compare(extension, exxurir.zgmntffc(1584), true) == 0;
        }

        /// <summary>
        /// Make Name=value pair in one string.
        /// </summary>
        private static string FormatPair(string name, string value)
        {
            // Only the value is escaped; the name is inserted as given.
            return String.Format(exxurir.zgmntffc(1546), name, EscapeString(value));
        }

        private static string SerializeAddresses(EASendMail.AddressCollection addresses)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < addresses.Count; i++)
            {
                sb.Append(exxurir.zgmntffc(1704));
                sb.Append(SerializeAddress(addresses[i]));
                sb.Append(exxurir.zgmntffc(1696));

                // As with parts, the separator goes between addresses only, never after the last.
                if (i < addresses.Count - 1)
                {
                    sb.Append(exxurir.zgmntffc(1702));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Serializes a MailAddress.
        /// </summary>
        private static string SerializeAddress(EASendMail.MailAddress address)
        {
            // An address with a display name uses a two-value format, and one without it a
            // one-value format; both values are escaped.
            if (address.Name.Length > 0)
            {
                return String.Format(exxurir.zgmntffc(1700),
                                     EscapeString(address.Address), EscapeString(address.Name));
            }

            return String.Format(exxurir.zgmntffc(14482),
                                 EscapeString(address.Address));
        }

        private static string SerializeBody(EASendMail.SmtpMail mail)
        {
            // Both bodies empty with at least one attachment gives no body text at all.
            bool flag = (mail.TextBody.Length == 0 && mail.HtmlBody.Length == 0 && mail.MimeParts.Count > 0);
            if (flag)
            {
                return String.Empty;
            }
            else if (mail.TextBody.Length > 0 && mail.HtmlBody.Length == 0)
            {
                return String.Format(exxurir.zgmntffc(15223), EscapeString(mail.TextBody));
            }
            // Every other case writes the HTML body. When both bodies are set, HTML wins and the
            // text body is dropped; when both are empty and there are no attachments, the HTML
            // format is written around an empty string.
            return String.Format(exxurir.zgmntffc(15132), EscapeString(mail.HtmlBody));
        }

        private static string EscapeString(string text)
        {
            // Null and empty both give an empty string, so callers can pass unset values.
            if (text == null || text.Length == 0)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Each of the eight characters becomes a fixed string and every other character is
                // copied as is; for example a/b yields a, the string for '/', then b.
                switch (c)
                {
                    case '\\':
                        sb.Append(exxurir.zgmntffc(13028));
                        break;
                    case '/':
                        sb.Append(exxurir.zgmntffc(12974));
                        break;
                    case '"':
                        sb.Append(exxurir.zgmntffc(13185));
                        break;
                    case '\b':
                        sb.Append(exxurir.zgmntffc(13634));
                        break;
                    case '\t':
                        sb.Append(exxurir.zgmntffc(13630));
                        break;
                    case '\n':
                        sb.Append(exxurir.zgmntffc(13636));
                        break;
                    case '\f':
                        sb.Append(exxurir.zgmntffc(13639));
                        break;
                    case '\r':
                        sb.Append(exxurir.zgmntffc(13625));
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static bool IsEscapeChar(char value)
        {
            int num = 0;
            // Linear scan: '\t' stops at index 7 and 7 < 8 gives true, while 'x' runs num up to 8
            // and gives false.
            while (num < TextUtils.EscapeChars.Length && TextUtils.EscapeChars[num] != value)
            {
                num++;
            }
            return num < TextUtils.EscapeChars.Length;
        }
    }
}
