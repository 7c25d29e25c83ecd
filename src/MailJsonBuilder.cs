/*
 * Turns an EASendMail SmtpMail into one escaped text document by appending fixed pieces fetched
 * from kfkkeru.zkqothuf and formatted field values to StringBuilders. Serialize drives the walk in
 * a fixed order: sender, reply-to, from, the To, Cc and Bcc lists, MIME parts, body, subject, and
 * finally a piece chosen by extendedFormat. Address lists and parts are built by helpers that join
 * items and put a separator only between neighbours. Every user-supplied value passes through
 * Escape, which replaces the characters JSON string syntax backslash-escapes. All members are
 * static and share no mutable state.
 */
using System;
using System.Text;
using EASendMail;

class MailJsonBuilder
{

    /// <summary>
    /// Holds the same eight characters that Escape switches on; only IsEscapeChar reads this array.
    /// </summary>
    private static readonly char[] escapeChars = new char[]{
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
    /// Optional blocks are emitted only when their source has content, so the output shape varies
    /// with the message. Sender needs a non-empty address, while From is written even when its
    /// address is empty. extendedFormat only picks one of two trailing pieces and changes nothing
    /// else in the output.
    /// </summary>
    public static String Serialize(SmtpMail mail, bool extendedFormat)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append(kfkkeru.zkqothuf(34179));
        builder.Append(kfkkeru.zkqothuf(34199));

        if (mail.Sender.Address.Length > 0)
        {
            builder.Append(String.Format(
                                        kfkkeru.zkqothuf(34211),
											SerializeAddress(mail.Sender)
											));
            builder.Append(kfkkeru.zkqothuf(34226));
        }

        if (mail.ReplyTo.Address.Length > 0 && String.Compare(mail.From.Address, mail.ReplyTo.Address, true) != 0)
        {
            builder.Append(String.Format(
                                        kfkkeru.zkqothuf(34230),
											SerializeAddress(mail.ReplyTo)
											));
            builder.Append(kfkkeru.zkqothuf(34226));
        }

        builder.Append(String.Format(
                                        kfkkeru.zkqothuf(34250),
											SerializeAddress(mail.From)
											));
        builder.Append(kfkkeru.zkqothuf(34226));

        if (mail.To.Count > 0)
        {
            builder.Append(kfkkeru.zkqothuf(34267));
            builder.Append(SerializeAddresses(mail.To));
            builder.Append(kfkkeru.zkqothuf(34057));
            builder.Append(kfkkeru.zkqothuf(34226));
        }

        if (mail.Cc.Count > 0)
        {
            builder.Append(kfkkeru.zkqothuf(34137));
            builder.Append(SerializeAddresses(mail.Cc));
            builder.Append(kfkkeru.zkqothuf(34057));
            builder.Append(kfkkeru.zkqothuf(34226));
        }

        if (mail.Bcc.Count > 0)
        {
            builder.Append(kfkkeru.zkqothuf(34158));
            builder.Append(SerializeAddresses(mail.Bcc));
            builder.Append(kfkkeru.zkqothuf(34057));
            builder.Append(kfkkeru.zkqothuf(34226));
        }

        if (mail.MimeParts.Count > 0)
        {
            builder.Append(kfkkeru.zkqothuf(33535));
            builder.Append(SerializeParts(mail.MimeParts));
            builder.Append(kfkkeru.zkqothuf(34057));
            builder.Append(kfkkeru.zkqothuf(34226));
        }

        // SerializeBody may return an empty string, in which case nothing is added here and the
        // subject field follows the parts block directly.
        builder.Append(SerializeBody(mail));
        builder.Append(FormatField(kfkkeru.zkqothuf(33295), mail.Subject));
        builder.Append(kfkkeru.zkqothuf(36697));
        builder.Append((extendedFormat == true) ? kfkkeru.zkqothuf(35020)
										: kfkkeru.zkqothuf(34953));
        builder.Append(kfkkeru.zkqothuf(35046));

        return builder.ToString();
    }

    private static String SerializeParts(MimePartCollection parts)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();

        // Each part is wrapped in a pair of fixed pieces. For 3 parts, i runs from 0 to 2 and the
        // separator is added only after i=0 and i=1, so no separator trails the last part.
        for (int i = 0; i < parts.Count; i++)
        {
            builder.Append(kfkkeru.zkqothuf(35064));
            builder.Append(SerializePart(parts[i] as MimePart));
            builder.Append(kfkkeru.zkqothuf(34840));

            if (i < parts.Count - 1)
            {
                builder.Append(kfkkeru.zkqothuf(34842));
            }

        }

        return builder.ToString();

    }

    /// <summary>
    /// Fields are written in a fixed order with a separator after each one except the last, so the
    /// final field closes the part. The content field is the part's already encoded bytes read back
    /// as UTF-8 text, and the ContentID field appears only when the part has one.
    /// </summary>
    private static String SerializePart(MimePart part)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();

        builder.Append(FormatField(kfkkeru.zkqothuf(35517),
											kfkkeru.zkqothuf(46152)));
        builder.Append(kfkkeru.zkqothuf(34887));

        builder.Append(FormatField(kfkkeru.zkqothuf(35459)
											, Encoding.UTF8.GetString(part.EncodedContent)));
        builder.Append(kfkkeru.zkqothuf(34887));

        builder.Append(FormatField(kfkkeru.zkqothuf(35186)
												, part.Name));
        builder.Append(kfkkeru.zkqothuf(34887));

        if (part.ContentID.Length > 0)
        {
            builder.Append(FormatField(kfkkeru.zkqothuf(35193)
													, part.ContentID));
            builder.Append(kfkkeru.zkqothuf(34887));
        }

        builder.Append(FormatField(kfkkeru.zkqothuf(46500),
									zkfkkerc.zklsskmg(part.Name)));
		builder.Append(kfkkeru.zkqothuf(34887));

        // The chosen value reflects HasMatchingExtension, which needs both a ContentID and a file
        // name ending in one of four looked-up extensions.
        builder.Append(FormatField(kfkkeru.zkqothuf(48129),
                (HasMatchingExtension(part.ContentID, part.Name) == true) ? kfkkeru.zkqothuf(48169)
																: kfkkeru.zkqothuf(48163)));

        return builder.ToString();
    }


    /// <summary>
    /// Returns true only for a part that has a non-empty content ID and whose name's extension
    /// matches one of four looked-up strings ignoring case. The extension is taken from the last
    /// dot and includes that dot. For "img.v2.PNG" the last dot is at index 6, so ".PNG" is
    /// compared; "README" has no dot and returns false.
    /// </summary>
    private static bool HasMatchingExtension(String contentId, String fileName)
    {
        if (contentId.Length == 0)
        {
            return false;
        }

        int index = fileName.LastIndexOf('.');
        if (index == -1 || fileName.Length == 0)
        {
            return false;
        }

        String extension = fileName.Substring(index);
        if (
                (String.Compare(extension, kfkkeru.zkqothuf(48210), true) == 0)
                || (String.Compare(extension, kfkkeru.zkqothuf(48229), true) == 0)
                || (String.Compare(extension, kfkkeru.zkqothuf(48551), true) == 0)
                || (String.Compare(extension, kfkkeru.zkqothuf(48586), true) == 0)
                )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only the value is escaped and the name is inserted as given; in this file every caller
    /// passes a name from the lookup table.
    /// </summary>
    private static String FormatField(String name, String value)
    {
        return String.Format(kfkkeru.zkqothuf(48444),
                            name, 
                            Escape(value));
    }

    private static String SerializeAddresses(AddressCollection addresses)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // Follows the same item-separator-item pattern as SerializeParts: n addresses yield n-1
        // separators, and an empty collection yields an empty string.
        for (int i = 0; i < addresses.Count; i++)
        {
            builder.Append(kfkkeru.zkqothuf(44401));
            builder.Append(SerializeAddress(addresses[i]));
            builder.Append(kfkkeru.zkqothuf(43017));

            if (i < addresses.Count - 1)
            {
                builder.Append(kfkkeru.zkqothuf(43382));
            }
        }

        return builder.ToString();
    }

    private static String SerializeAddress(MailAddress address)
    {
        String result;
        // A display name selects the two-argument format, filled with the escaped address as {0}
        // and the escaped name as {1}. Without a name, only the address is formatted.
        if (address.Name.Length > 0)
        {
            result = String.Format(
                                    kfkkeru.zkqothuf(43668),
                                    Escape(address.Address),
                                    Escape(address.Name));
        }
        else
        {
            result = String.Format(kfkkeru.zkqothuf(43770),
                                        Escape(address.Address));
        }

        return result;
    }


    /// <summary>
    /// Picks at most one body. When both bodies are empty and parts exist, it returns "" and no
    /// body field is written. Non-empty text with empty HTML uses the text format. Every other case
    /// uses the HTML format: if both bodies are present, HTML wins and the text is dropped. If both
    /// are empty and there are no parts, an empty HTML body is written.
    /// </summary>
    private static String SerializeBody(SmtpMail mail)
    {
        if (mail.TextBody.Length == 0 && mail.HtmlBody.Length == 0 && mail.MimeParts.Count > 0)
        {
            return "";
        }

        if (mail.TextBody.Length > 0 && mail.HtmlBody.Length == 0)
        {
            return String.Format(kfkkeru.zkqothuf(43590)
												, Escape(mail.TextBody));

        }

        return String.Format(kfkkeru.zkqothuf(44021)
												, Escape(mail.HtmlBody));
    }

    private static String Escape(String text)
    {
        // Null and empty both map to "", so a missing value serializes exactly like an empty one.
        if (text == null || text.Length == 0)
        {
            return "";
        }

        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            Char ch = text[i];
            // Each of the eight listed characters is swapped for a looked-up replacement, and
            // every other character is copied unchanged. For example, "a\nb" becomes 'a', then the
            // newline's replacement, then 'b'.
            switch (ch)
            {
                case '"':
                    builder.Append(kfkkeru.zkqothuf(43815));
                    break;
                case '\\':
                    builder.Append(kfkkeru.zkqothuf(43859));
                    break;
                case '/':
                    builder.Append(kfkkeru.zkqothuf(43860));
                    break;
                case '\b':
                    builder.Append(kfkkeru.zkqothuf(43865));
                    break;
                case '\f':
                    builder.Append(kfkkeru.zkqothuf(43866));
                    break;
                case '\n':
                    builder.Append(kfkkeru.zkqothuf(43871));
                    break;
                case '\r':
                    builder.Append(kfkkeru.zkqothuf(43872));
                    break;
                case '\t':
                    builder.Append(kfkkeru.zkqothuf(43877));
                    break;
                default:
                    builder.Append(ch);
                    break;
            }
        }

        return builder.ToString();
    }

    private static bool IsEscapeChar(Char ch)
    {
        for (int i = 0; i < escapeChars.Length; i++)
        {
            if (escapeChars[i] == ch)
            {
                return true;
            }
        }

        return false;
    }

}
