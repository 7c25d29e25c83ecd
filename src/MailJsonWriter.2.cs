/// <summary>
/// Builds one string from an EASendMail.SmtpMail. Serialize appends fixed pieces from
/// xwdievd.zyxyxwot and adds a section only for each field that has a value. It hands lists to
/// SerializeAddresses and SerializeParts, which call SerializeAddress and SerializePart for each
/// item. Every user value (addresses, names, subject, bodies, part content) goes through Escape,
/// either directly or via FormatProperty. Escape rewrites quote, backslash, slash and five control
/// characters. All members are static and keep no state between calls, so each call starts from a
/// fresh StringBuilder.
/// </summary>
internal class MailJsonWriter
{
    private static readonly char[] SpecialChars = new char[]
    {
        '"',
        '\\',
        '\u002F',
        '\b',
        '\f',
        '\n',
        '\r',
        '\t'
    };

    public static string Serialize(EASendMail.SmtpMail mail, bool flag)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(xwdievd.zyxyxwot(28311));
        stringBuilder.Append(xwdievd.zyxyxwot(28297));

        // The sender section is written only when the sender address is non-empty. When it is
        // present it is followed by the 28278 piece, which every optional section below also ends
        // with.
        if (mail.Sender.Address.Length > 0)
        {
            stringBuilder.Append(string.Format(xwdievd.zyxyxwot(28293),
                SerializeAddress(mail.Sender)));
            stringBuilder.Append(xwdievd.zyxyxwot(28278));
        }

        if (mail.ReplyTo.Address.Length > 0)
        {
            // Reply-to is left out when its address matches From ignoring case, so addresses that
            // differ only in letter case give a comparison result of 0 and no reply-to section.
            if (string.Compare(mail.From.Address, mail.ReplyTo.Address, true) != 0)
            {
                stringBuilder.Append(string.Format(xwdievd.zyxyxwot(28235),
                    SerializeAddress(mail.ReplyTo)));
                stringBuilder.Append(xwdievd.zyxyxwot(28278));
            }
        }

        // From is written unconditionally, even when its address is empty, so the output always
        // has a from section.
        stringBuilder.Append(string.Format(xwdievd.zyxyxwot(28192),
            SerializeAddress(mail.From)));
        stringBuilder.Append(xwdievd.zyxyxwot(28278));

        // To, Cc, Bcc and MimeParts sections each open with their own piece and hold the joined
        // items. Each then closes with the shared 28659 piece followed by 28278. An empty
        // collection leaves its whole section out.
        if (mail.To.Count > 0)
        {
            stringBuilder.Append(xwdievd.zyxyxwot(28162));
            stringBuilder.Append(SerializeAddresses(mail.To));
            stringBuilder.Append(xwdievd.zyxyxwot(28659));
            stringBuilder.Append(xwdievd.zyxyxwot(28278));
        }

        if (mail.Cc.Count > 0)
        {
            stringBuilder.Append(xwdievd.zyxyxwot(28661));
            stringBuilder.Append(SerializeAddresses(mail.Cc));
            stringBuilder.Append(xwdievd.zyxyxwot(28659));
            stringBuilder.Append(xwdievd.zyxyxwot(28278));
        }

        if (mail.Bcc.Count > 0)
        {
            stringBuilder.Append(xwdievd.zyxyxwot(28073));
            stringBuilder.Append(SerializeAddresses(mail.Bcc));
            stringBuilder.Append(xwdievd.zyxyxwot(28659));
            stringBuilder.Append(xwdievd.zyxyxwot(28278));
        }

        if (mail.MimeParts.Count > 0)
        {
            stringBuilder.Append(xwdievd.zyxyxwot(27942));
            stringBuilder.Append(SerializeParts(mail.MimeParts));
            stringBuilder.Append(xwdievd.zyxyxwot(28659));
            stringBuilder.Append(xwdievd.zyxyxwot(28278));
        }

        // SerializeBody may return an empty string, in which case the subject property directly
        // follows the preceding section.
        stringBuilder.Append(SerializeBody(mail));
        stringBuilder.Append(FormatProperty(xwdievd.zyxyxwot(25145),
            mail.Subject));
        stringBuilder.Append(xwdievd.zyxyxwot(25119));
        // The flag only chooses which of two fixed pieces is written here; it changes no other
        // section.
        stringBuilder.Append(flag ? xwdievd.zyxyxwot(25597) :
            xwdievd.zyxyxwot(25106));
        stringBuilder.Append(xwdievd.zyxyxwot(25575));

        return stringBuilder.ToString();
    }

    private static string SerializeParts(EASendMail.MimePartCollection parts)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

        for (int i = 0; i < parts.Count; i++)
        {
            // Each part is wrapped in an opening and a closing piece, and the 24128 separator goes
            // only between items, so three parts get two separators and none follows the last.
            stringBuilder.Append(xwdievd.zyxyxwot(25349));
            stringBuilder.Append(SerializePart(parts[i] as
                EASendMail.MimePart));
            stringBuilder.Append(xwdievd.zyxyxwot(23437));
            if (i < parts.Count - 1)
                stringBuilder.Append(xwdievd.zyxyxwot(24128));
        }

        return stringBuilder.ToString();
    }

    private static string SerializePart(EASendMail.MimePart part)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

        // Properties are written in a fixed order, each but the last followed by the 24091 piece;
        // this first one holds two constant strings, not data from the part.
        stringBuilder.Append(FormatProperty(xwdievd.zyxyxwot(20852),
            xwdievd.zyxyxwot(20832)));
        stringBuilder.Append(xwdievd.zyxyxwot(24091));
        // The EncodedContent bytes are decoded as UTF-8 into text and then escaped like any other
        // value.
        stringBuilder.Append(FormatProperty(xwdievd.zyxyxwot(24073),
            System.Text.Encoding.UTF8.GetString(part.EncodedContent)));
        stringBuilder.Append(xwdievd.zyxyxwot(24091));
        stringBuilder.Append(FormatProperty(xwdievd.zyxyxwot(24070),
            part.Name));
        stringBuilder.Append(xwdievd.zyxyxwot(24091));

        // The content ID property appears only when non-empty; the same ID also decides, through
        // IsInline, the value of the final property.
        if (part.ContentID.Length > 0)
        {
            stringBuilder.Append(FormatProperty(xwdievd.zyxyxwot(20800),
                part.ContentID));
            stringBuilder.Append(xwdievd.zyxyxwot(24091));
        }

        // This value is derived from the part name by zxwdieul.zcmjimwf rather than read from the
        // part.
        stringBuilder.Append(FormatProperty(xwdievd.zyxyxwot(20777),
            zxwdieul.zcmjimwf(part.Name)));
        stringBuilder.Append(xwdievd.zyxyxwot(24091));
        stringBuilder.Append(FormatProperty(
            xwdievd.zyxyxwot(20773), IsInline(part.ContentID, part.Name) ?
            xwdievd.zyxyxwot(20756) : xwdievd.zyxyxwot(20766)));
        return stringBuilder.ToString();
    }

    private static bool IsInline(string contentId, string fileName)
    {
        // A part with no content ID is never treated as inline, whatever its file name.
        if (contentId.Length == 0)
            return false;

        // The extension is taken from the last dot and includes that dot, so for a name with two
        // dots only the final segment counts. A name with no dot returns false.
        int dotIndex = fileName.LastIndexOf('.');
        if (dotIndex == -1 || fileName.Length == 0)
            return false;
        string extension = fileName.Substring(dotIndex);
        // The nested comparisons return true when the extension equals any one of four looked-up
        // strings ignoring case, and false otherwise.
        if (string.Compare(extension, xwdievd.zyxyxwot(20745), true) != 0)
        {
            if (string.Compare(extension, xwdievd.zyxyxwot(20750), true) != 0)
            {
                if (string.Compare(extension, xwdievd.zyxyxwot(20739), true) != 0)
                    return string.Compare(extension, xwdievd.zyxyxwot(22264), true) == 0;
            }
        }

        return true;
    }

    private static string FormatProperty(string name, string value)
    {
        // Only the value is escaped; the property name is inserted exactly as passed.
        return string.Format(xwdievd.zyxyxwot(22269),
            name, Escape(value));
    }

    private static string SerializeAddresses(EASendMail.AddressCollection addresses)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

        for (int i = 0; i < addresses.Count; i++)
        {
            // Same layout as SerializeParts: every address sits between an opening and a closing
            // piece, and 22253 appears only between items, never after the last.
            stringBuilder.Append(xwdievd.zyxyxwot(22249));
            stringBuilder.Append(SerializeAddress(addresses[i]));
            stringBuilder.Append(xwdievd.zyxyxwot(22251));
            if (i < addresses.Count - 1)
                stringBuilder.Append(xwdievd.zyxyxwot(22253));
        }

        return stringBuilder.ToString();
    }

    private static string SerializeAddress(EASendMail.MailAddress address)
    {
        // Two formats are used: one takes the escaped address and display name when a name exists,
        // the other takes only the escaped address when the name is empty.
        if (address.Name.Length > 0)
            return string.Format(xwdievd.zyxyxwot(22234),
                Escape(address.Address), Escape(address.Name));
        else
            return string.Format(xwdievd.zyxyxwot(22400),
                Escape(address.Address));
    }

    private static string SerializeBody(EASendMail.SmtpMail mail)
    {
        // If both bodies are empty and the mail has MIME parts, no body is written at all.
        if (mail.TextBody.Length == 0)
        {
            if (mail.HtmlBody.Length == 0 && mail.MimeParts.Count > 0)
                return "";
        }

        // A text body is used only when there is no HTML body; with both present the HTML body
        // wins.
        if (mail.TextBody.Length > 0)
        {
            if (mail.HtmlBody.Length == 0)
                return string.Format(xwdievd.zyxyxwot(22358),
                    Escape(mail.TextBody));
        }

        // Reached when an HTML body exists, or when both bodies are empty and there are no parts.
        // In the latter case Escape turns the empty body into an empty value, so a body property
        // is still written.
        return string.Format(xwdievd.zyxyxwot(22303),
            Escape(mail.HtmlBody));
    }

    private static string Escape(string text)
    {
        // Null and empty input both give an empty string, so callers never receive null from here.
        if (text == null || text.Length == 0)
            return "";

        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Quote, backslash, slash, backspace, form feed, newline, carriage return and tab are
            // each replaced by their own looked-up piece. Every other character, including other
            // control characters, is copied unchanged.
            switch (c)
            {
                case '"':
                    stringBuilder.Append(xwdievd.zyxyxwot(21725));
                    break;
                case '\\':
                    stringBuilder.Append(xwdievd.zyxyxwot(19233));
                    break;
                case '/':
                    stringBuilder.Append(xwdievd.zyxyxwot(19239));
                    break;
                case '\b':
                    stringBuilder.Append(xwdievd.zyxyxwot(19226));
                    break;
                case '\f':
                    stringBuilder.Append(xwdievd.zyxyxwot(18637));
                    break;
                case '\n':
                    stringBuilder.Append(xwdievd.zyxyxwot(18611));
                    break;
                case '\r':
                    stringBuilder.Append(xwdievd.zyxyxwot(18614));
                    break;
                case '\t':
                    stringBuilder.Append(xwdievd.zyxyxwot(18508));
                    break;
                default:
                    stringBuilder.Append(c);
                    break;
            }
        }

        return stringBuilder.ToString();
    }

    private static bool IsSpecialChar(char c)
    {
        for (int i = 0; i < SpecialChars.Length; i++)
        {
            if (SpecialChars[i] == c)
                return true;
        }

        return false;
    }
}
