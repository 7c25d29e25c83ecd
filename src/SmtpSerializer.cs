/// <summary>
/// Turns an EASendMail.SmtpMail into one string assembled from fixed lookup fragments and escaped
/// mail values. Serialize writes the sender and reply-to only when they apply, then always writes
/// From. The To, Cc, Bcc and MIME part lists each appear only when non-empty and are wrapped in
/// shared open and close fragments. After them come the body, the subject and a closing fragment
/// chosen by flag. Every value taken from the mail passes through Escape, which replaces quotes,
/// slashes, backslashes and five control characters with lookup strings.
/// </summary>
internal class SmtpSerializer {
    /// <summary>
    /// The flag only chooses between two fragments near the end of the output. The Sender entry
    /// appears only when its address is non-empty.
    /// </summary>
    public static string Serialize(EASendMail.SmtpMail mail, bool flag) {
        System.Text.StringBuilder stringBuilder1 = new System.Text.StringBuilder();
        stringBuilder1.Append(pceythk.zvovwjul(15161));
        stringBuilder1.Append(pceythk.zvovwjul(15122));
        if (mail.Sender.Address.Length > 0) {
            stringBuilder1.Append(string.Format(pceythk.zvovwjul(15017), SerializeAddress(mail.Sender)));
            stringBuilder1.Append(pceythk.zvovwjul(15032));
        }

        if ((mail.ReplyTo.Address.Length > 0) && (string.Compare(mail.From.Address, mail.ReplyTo.Address, true) !=
                                                  0))
        {
            stringBuilder1.Append(string.Format(pceythk.zvovwjul(15034), SerializeAddress(mail.ReplyTo)));
            stringBuilder1.Append(pceythk.zvovwjul(15032));
        }

        stringBuilder1.Append(string.Format(pceythk.zvovwjul(14988), SerializeAddress(mail.From)));
        stringBuilder1.Append(pceythk.zvovwjul(15032));
        // An empty collection produces no entry at all, not an empty list.
        if (mail.To.Count > 0) {
            stringBuilder1.Append(pceythk.zvovwjul(15858));
            stringBuilder1.Append(SerializeAddresses(mail.To));
            stringBuilder1.Append(pceythk.zvovwjul(15644));
            stringBuilder1.Append(pceythk.zvovwjul(15032));
        }

        if (mail.Cc.Count > 0) {
            stringBuilder1.Append(pceythk.zvovwjul(15646));
            stringBuilder1.Append(SerializeAddresses(mail.Cc));
            stringBuilder1.Append(pceythk.zvovwjul(15644));
            stringBuilder1.Append(pceythk.zvovwjul(15032));
        }

        if (mail.Bcc.Count > 0) {
            stringBuilder1.Append(pceythk.zvovwjul(15713));
            stringBuilder1.Append(SerializeAddresses(mail.Bcc));
            stringBuilder1.Append(pceythk.zvovwjul(15644));
            stringBuilder1.Append(pceythk.zvovwjul(15032));
        }

        if (mail.MimeParts.Count > 0) {
            stringBuilder1.Append(pceythk.zvovwjul(15709));
            stringBuilder1.Append(SerializeMimeParts(mail.MimeParts));
            stringBuilder1.Append(pceythk.zvovwjul(15644));
            stringBuilder1.Append(pceythk.zvovwjul(15032));
        }

        // The body text may be empty (see SerializeBody). The subject is always written, and a
        // null or empty subject becomes "".
        stringBuilder1.Append(SerializeBody(mail));
        stringBuilder1.Append(FormatPair(pceythk.zvovwjul(15496), mail.Subject));
        stringBuilder1.Append(pceythk.zvovwjul(15488));
        stringBuilder1.Append(flag ? pceythk.zvovwjul(15598) : pceythk.zvovwjul(15493));
        stringBuilder1.Append(pceythk.zvovwjul(15375));
        return stringBuilder1.ToString();
    }

    /// <summary>
    /// A separator is added only between items, so three parts get two separators and none follows
    /// the last one.
    /// </summary>
    private static string SerializeMimeParts(EASendMail.MimePartCollection parts) {
        System.Text.StringBuilder stringBuilder1 = new System.Text.StringBuilder();
        for (int index = 0; index < parts.Count; ++index) {
            stringBuilder1.Append(pceythk.zvovwjul(13252));
            stringBuilder1.Append(SerializeMimePart(parts[index] as EASendMail.MimePart));
            stringBuilder1.Append(pceythk.zvovwjul(13270));
            if (index < (parts.Count - 1))
                stringBuilder1.Append(pceythk.zvovwjul(13112));
        }

        return stringBuilder1.ToString();
    }

    /// <summary>
    /// Writes the name, the encoded content decoded as UTF-8, a fixed pair, the content ID when
    /// non-empty, a value derived from the name by zpceytgs.zswdduan, and a last pair chosen by
    /// IsInlineImage. The same fragment separates the fields, with none after the last.
    /// </summary>
    private static string SerializeMimePart(EASendMail.MimePart part) {
        System.Text.StringBuilder stringBuilder1 = new System.Text.StringBuilder();
        stringBuilder1.Append(FormatPair(pceythk.zvovwjul(13822), part.Name));
        stringBuilder1.Append(pceythk.zvovwjul(13775));
        stringBuilder1.Append(FormatPair(pceythk.zvovwjul(2566),
            System.Text.Encoding.UTF8.GetString(part.EncodedContent)));
        stringBuilder1.Append(pceythk.zvovwjul(13775));
        stringBuilder1.Append(FormatPair(pceythk.zvovwjul(3423), pceythk.zvovwjul(3239)));
        stringBuilder1.Append(pceythk.zvovwjul(13775));
        if (part.ContentID.Length > 0) {
            stringBuilder1.Append(FormatPair(pceythk.zvovwjul(13813), part.ContentID));
            stringBuilder1.Append(pceythk.zvovwjul(13775));
        }

        stringBuilder1.Append(FormatPair(pceythk.zvovwjul(3112), zpceytgs.zswdduan(part.Name)));
        stringBuilder1.Append(pceythk.zvovwjul(13775));
        stringBuilder1.Append(FormatPair(pceythk.zvovwjul(3123),
            IsInlineImage(part.ContentID, part.Name) ? pceythk.zvovwjul(4002) : pceythk.zvovwjul(3158)));
        return stringBuilder1.ToString();
    }

    private static bool IsInlineImage(string contentId, string fileName) {
        // A part without a content ID is never treated as inline, whatever its name.
        if (contentId.Length == 0)
            return false;
        // The substring starts at the last dot and includes it, so "logo.PNG" yields ".PNG", which
        // is compared case-insensitively with four lookup strings. "logo" with no dot returns
        // false.
        int num = fileName.LastIndexOf('.');
        if (num == -1 || fileName.Length == 0)
            return false;
        string b = fileName.Substring(num);
        return string.Compare(b, pceythk.zvovwjul(4064), true) == 0 ||
               string.Compare(b, pceythk.zvovwjul(4094), true) == 0 ||
               string.Compare(b, pceythk.zvovwjul(4062), true) == 0 ||
               string.Compare(b, pceythk.zvovwjul(4053), true) == 0;
    }

    private static string FormatPair(string key, string value) {
        // Only the value is escaped. The key is a fixed lookup string and is inserted as is.
        return string.Format(pceythk.zvovwjul(3858), key, Escape(value));
    }

    /// <summary>
    /// Follows the same pattern as SerializeMimeParts, with a separator between addresses only.
    /// </summary>
    private static string SerializeAddresses(EASendMail.AddressCollection addresses) {
        System.Text.StringBuilder stringBuilder1 = new System.Text.StringBuilder();
        for (int index = 0; index < addresses.Count; ++index) {
            stringBuilder1.Append(pceythk.zvovwjul(3950));
            stringBuilder1.Append(SerializeAddress(addresses[index]));
            stringBuilder1.Append(pceythk.zvovwjul(3931));
            if (index < (addresses.Count - 1))
                stringBuilder1.Append(pceythk.zvovwjul(3933));
        }

        return stringBuilder1.ToString();
    }

    private static string SerializeAddress(EASendMail.MailAddress address) {
        // A display name is written only when non-empty. Both the address and the name are
        // escaped.
        return address.Name.Length <= 0
            ? string.Format(pceythk.zvovwjul(3733), Escape(address.Address))
            : string.Format(pceythk.zvovwjul(3755), Escape(address.Address), Escape(address.Name));
    }

    private static string SerializeBody(EASendMail.SmtpMail mail) {
        // HTML wins unless the text body is set and HTML is empty. Text "hi" with empty HTML gives
        // the text format, and both set gives HTML. With both empty and no MIME parts, HTML is
        // written as "". Only with both empty and at least one MIME part is the result "".
        return (((mail.TextBody.Length != 0) || (mail.HtmlBody.Length != 0)) ||
                (mail.MimeParts.Count <= 0))
            ? ((mail.TextBody.Length <= 0) || (mail.HtmlBody.Length != 0)
                ? string.Format(pceythk.zvovwjul(3601), Escape(mail.HtmlBody))
                : string.Format(pceythk.zvovwjul(3830), Escape(mail.TextBody)))
            : "";
    }

    private static string Escape(string text) {
        // Null and empty both give "", so callers never see null.
        if (text == null || text.Length == 0)
            return "";
        var stringBuilder1 = new System.Text.StringBuilder();
        for (int index = 0; index < text.Length; ++index) {
            char ch = text[index];
            // The outer switch covers \b, \t, \n, \f and \r, and the inner one covers '"', '/' and
            // '\'. Any other character, including other control characters, is copied unchanged.
            switch (ch) {
                case '\b':
                    stringBuilder1.Append(pceythk.zvovwjul(310));
                    break;
                case '\t':
                    stringBuilder1.Append(pceythk.zvovwjul(901));
                    break;
                case '\n':
                    stringBuilder1.Append(pceythk.zvovwjul(268));
                    break;
                case '\f':
                    stringBuilder1.Append(pceythk.zvovwjul(267));
                    break;
                case '\r':
                    stringBuilder1.Append(pceythk.zvovwjul(955));
                    break;
                default:
                    switch (ch) {
                        case '"':
                            stringBuilder1.Append(pceythk.zvovwjul(3651));
                            break;
                        case '/':
                            stringBuilder1.Append(pceythk.zvovwjul(309));
                            break;
                        case '\\':
                            stringBuilder1.Append(pceythk.zvovwjul(312));
                            break;
                        default:
                            stringBuilder1.Append(ch);
                            break;
                    }

                    break;
            }
        }

        return stringBuilder1.ToString();
    }

    /// <summary>
    /// Linear search, true when ch is one of the eight characters in EscapeChars.
    /// </summary>
    private static bool IsEscapeChar(char ch) {
        for (int index = 0; index < EscapeChars.Length; ++index) {
            if (EscapeChars[index] == ch)
                return true;
        }

        return false;
    }

    public SmtpSerializer() {
    }

    /// <summary>
    /// These are the same eight characters that Escape's switches replace.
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
}
