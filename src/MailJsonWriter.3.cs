/// <summary>
/// Serializes an EASendMail SmtpMail into one string by appending fixed fragments and formatted
/// values in a set order. That order is sender, reply-to, from, the To, Cc and Bcc lists,
/// attachments, body, subject, then a fragment chosen by the flag and a closing fragment. The
/// helper methods return fragments that ToJson and each other concatenate, and every mail-supplied
/// text value passes through EscapeJson before insertion. All methods are static and share no
/// state, so calls need no particular order.
/// </summary>
internal class MailJsonWriter
{
    public static string ToJson(EASendMail.SmtpMail mail,bool flag)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(kquxusl.zteftmvp(21523));
        stringBuilder.Append(kquxusl.zteftmvp(21525));
        // Sender is written only when its address is non-empty; Sender and its Address must be
        // non-null, or the member access throws.
        if(mail.Sender.Address.Length > 0 )
        {
            stringBuilder.Append(string.Format(kquxusl.zteftmvp(21537),FormatAddress(mail.Sender)));
            stringBuilder.Append(kquxusl.zteftmvp(21558));
        }

        if(mail.ReplyTo.Address.Length > 0 )
        { 
            if( string.Compare(mail.From.Address,mail.ReplyTo.Address,true) != 0 )
            {
                stringBuilder.Append(string.Format(kquxusl.zteftmvp(21576),FormatAddress(mail.ReplyTo)));
                stringBuilder.Append(kquxusl.zteftmvp(21558));
            }
        }

        // From is written unconditionally, even when its address is empty.
        stringBuilder.Append(string.Format(kquxusl.zteftmvp(21594),FormatAddress(mail.From)));
        stringBuilder.Append(kquxusl.zteftmvp(21558));
        // Each recipient block is an opening fragment, the formatted list, the shared closing
        // fragment 22421 and the separator 21558; an empty collection omits the whole block.
        if(mail.To.Count > 0 )
        {
            stringBuilder.Append(kquxusl.zteftmvp(21611));
            stringBuilder.Append(FormatAddressList(mail.To));
            stringBuilder.Append(kquxusl.zteftmvp(22421));
            stringBuilder.Append(kquxusl.zteftmvp(21558));
        }

        if(mail.Cc.Count > 0 )
        {
            stringBuilder.Append(kquxusl.zteftmvp(22423));
            stringBuilder.Append(FormatAddressList(mail.Cc));
            stringBuilder.Append(kquxusl.zteftmvp(22421));
            stringBuilder.Append(kquxusl.zteftmvp(21558));
        }

        if(mail.Bcc.Count > 0 )
        {
            stringBuilder.Append(kquxusl.zteftmvp(22438));
            stringBuilder.Append(FormatAddressList(mail.Bcc));
            stringBuilder.Append(kquxusl.zteftmvp(22421));
            stringBuilder.Append(kquxusl.zteftmvp(21558));
        }

        if(mail.MimeParts.Count > 0 )
        {
            stringBuilder.Append(kquxusl.zteftmvp(22492));
            stringBuilder.Append(FormatAttachments(mail.MimeParts));
            stringBuilder.Append(kquxusl.zteftmvp(22421));
            stringBuilder.Append(kquxusl.zteftmvp(21558));
        }

        // FormatBody can return an empty string, in which case the subject fragment follows the
        // previous block directly.
        stringBuilder.Append(FormatBody(mail));
        stringBuilder.Append(FormatProperty(kquxusl.zteftmvp(22514),mail.Subject));
        stringBuilder.Append(kquxusl.zteftmvp(22361));
        stringBuilder.Append((!flag ? kquxusl.zteftmvp(22023) : kquxusl.zteftmvp(17791)));
        stringBuilder.Append(kquxusl.zteftmvp(17611));
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Wraps each part in the 18357 and 18371 fragments and puts 18373 only between parts, so three
    /// parts get separators after indexes 0 and 1 and none after the last. An element that is not a
    /// MimePart becomes null through "as", and FormatAttachment then throws on its first member
    /// access.
    /// </summary>
    private static string FormatAttachments(EASendMail.MimePartCollection parts)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        for(int i = 0; i < parts.Count; i++)
        {
            stringBuilder.Append(kquxusl.zteftmvp(18357));
            stringBuilder.Append(FormatAttachment(parts[i] as EASendMail.MimePart));
            stringBuilder.Append(kquxusl.zteftmvp(18371));
            if(i < parts.Count - 1 )
            {
                stringBuilder.Append(kquxusl.zteftmvp(18373));
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Emits the properties in a fixed order, each followed by the 18394 separator except the last,
    /// so the result can be embedded in a larger fragment without a trailing separator. The
    /// content-id property appears only when the part has one.
    /// </summary>
    private static string FormatAttachment(EASendMail.MimePart part)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(FormatProperty(kquxusl.zteftmvp(18411),kquxusl.zteftmvp(18426)));
        stringBuilder.Append(kquxusl.zteftmvp(18394));
        // The encoded content bytes are decoded as UTF-8 and inserted as text, then escaped like
        // any other value.
        stringBuilder.Append(FormatProperty(kquxusl.zteftmvp(18396),System.Text.Encoding.UTF8.GetString(part.EncodedContent)));
        stringBuilder.Append(kquxusl.zteftmvp(18394));
        stringBuilder.Append(FormatProperty(kquxusl.zteftmvp(18375),part.Name));
        stringBuilder.Append(kquxusl.zteftmvp(18394));
        if(part.ContentID.Length > 0 )
        {
            stringBuilder.Append(FormatProperty(kquxusl.zteftmvp(18202),part.ContentID));
            stringBuilder.Append(kquxusl.zteftmvp(18394));
        }

        // This value is derived from the part name by zkquxurt.zgdmnlte.
        stringBuilder.Append(FormatProperty(kquxusl.zteftmvp(18196),zkquxurt.zgdmnlte(part.Name)));
        stringBuilder.Append(kquxusl.zteftmvp(18394));
        // IsInlineImage picks which of two fixed values this last property gets.
        stringBuilder.Append(FormatProperty(kquxusl.zteftmvp(18254),(!IsInlineImage(part.ContentID,part.Name) ? kquxusl.zteftmvp(18265) : kquxusl.zteftmvp(18271))));
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Returns true only when a content id exists and the file name's extension matches one of four
    /// fixed strings, compared ignoring case. Substring(num) keeps the dot and takes the text after
    /// the last one, so "a.b.c" is compared as ".c". A name with no dot returns false.
    /// </summary>
    private static bool IsInlineImage(string contentId,string fileName)
    {
        if(contentId.Length == 0 )
        {
            return false;
        }

        int num = fileName.LastIndexOf('.');
        if(num == -1 || fileName.Length == 0 )
        {
            return false;
        }

        string text = fileName.Substring(num);
        return string.Compare(text,kquxusl.zteftmvp(18085),true) == 0 || string.Compare(text,kquxusl.zteftmvp(18106),true) == 0 || string.Compare(text,kquxusl.zteftmvp(18097),true) == 0 || string.Compare(text,kquxusl.zteftmvp(17975),true) == 0;
    }

    /// <summary>
    /// Only the value is escaped; the name is inserted into the format exactly as given.
    /// </summary>
    private static string FormatProperty(string name,string value)
    {
        return string.Format(kquxusl.zteftmvp(31191),name,EscapeJson(value));
    }

    /// <summary>
    /// Follows the same pattern as FormatAttachments: every item is wrapped, and separators fall
    /// only between items.
    /// </summary>
    private static string FormatAddressList(EASendMail.AddressCollection addresses)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        for(int i = 0; i < addresses.Count; i++)
        {
            stringBuilder.Append(kquxusl.zteftmvp(32627));
            stringBuilder.Append(FormatAddress(addresses[i]));
            stringBuilder.Append(kquxusl.zteftmvp(32405));
            if(i < addresses.Count - 1 )
            {
                stringBuilder.Append(kquxusl.zteftmvp(32407));
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// With a display name, the two-argument format receives the address first and the name second;
    /// otherwise only the address is formatted.
    /// </summary>
    private static string FormatAddress(EASendMail.MailAddress address)
    {
        if(address.Name.Length > 0 )
        {
            return string.Format(kquxusl.zteftmvp(32434),EscapeJson(address.Address),EscapeJson(address.Name));
        }

        return string.Format(kquxusl.zteftmvp(32270),EscapeJson(address.Address));
    }

    /// <summary>
    /// Yields nothing when both bodies are empty and attachments exist. The text body is used only
    /// when the HTML body is empty. In every other case the HTML format is used, so when both
    /// bodies are set the text body is dropped. With no bodies and no attachments, the HTML format
    /// receives an empty value.
    /// </summary>
    private static string FormatBody(EASendMail.SmtpMail mail)
    {
        if(mail.TextBody.Length == 0 && mail.HtmlBody.Length == 0 && mail.MimeParts.Count > 0 )
        {
            return "";
        }

        if(mail.TextBody.Length > 0 && mail.HtmlBody.Length == 0 )
        {
            return string.Format(kquxusl.zteftmvp(32331),EscapeJson(mail.TextBody));
        }

        return string.Format(kquxusl.zteftmvp(32374),EscapeJson(mail.HtmlBody));
    }

    /// <summary>
    /// Null and empty input both give an empty string. Otherwise each character is copied, except
    /// the eight JSON escape characters, which are replaced by fixed strings. Other control
    /// characters pass through unchanged.
    /// </summary>
    private static string EscapeJson(string value)
    {
        if(value == null || value.Length == 0 )
        {
            return "";
        }

        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        for(int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            switch(c)
            {
                case '\b':
                    stringBuilder.Append(kquxusl.zteftmvp(29138));
                    break;
                case '\t':
                    stringBuilder.Append(kquxusl.zteftmvp(29183));
                    break;
                case '\n':
                    stringBuilder.Append(kquxusl.zteftmvp(29160));
                    break;
                case '\f':
                    stringBuilder.Append(kquxusl.zteftmvp(29143));
                    break;
                case '\r':
                    stringBuilder.Append(kquxusl.zteftmvp(29165));
                    break;
                case '"':
                    stringBuilder.Append(kquxusl.zteftmvp(29134));
                    break;
                case '/':
                    stringBuilder.Append(kquxusl.zteftmvp(29137));
                    break;
                case '\\':
                    stringBuilder.Append(kquxusl.zteftmvp(29148));
                    break;
                default:
                    stringBuilder.Append(c);
                    break;
            }
        }

        return stringBuilder.ToString();
    }
}
