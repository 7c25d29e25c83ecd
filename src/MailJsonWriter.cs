/// <summary>
/// Serializes an EASendMail SmtpMail into one text document. It joins fragments and format strings
/// fetched through dbwwhdx.zwpxxbil with the mail's field values. ToJson drives the walk: optional
/// sender and reply-to, then the from address, each non-empty recipient list through
/// WriteRecipients, and the MIME parts through WriteAttachments and WriteAttachment. It ends with
/// the body, the subject and the saveCopy flag. Every value taken from the mail passes through
/// Escape, directly or via Property and WriteAddress, before it reaches the output.
/// </summary>
internal class MailJsonWriter
{
	private static readonly char[] SpecialChars = new char[8] { '"', '\\', '/', '\b', '\f', '\n', '\r', '\t' };

	public static string ToJson(EASendMail.SmtpMail mail, bool saveCopy)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(dbwwhdx.zwpxxbil(17002));
		stringBuilder.Append(dbwwhdx.zwpxxbil(16995));
		if (mail.Sender.Address.Length > 0)
		{
			stringBuilder.Append(string.Format(dbwwhdx.zwpxxbil(16939), WriteAddress(mail.Sender)));
			stringBuilder.Append(dbwwhdx.zwpxxbil(16957));
		}
		if (mail.ReplyTo.Address.Length > 0 && string.Compare(mail.From.Address, mail.ReplyTo.Address, ignoreCase: true) != 0)
		{
			stringBuilder.Append(string.Format(dbwwhdx.zwpxxbil(17374), WriteAddress(mail.ReplyTo)));
			stringBuilder.Append(dbwwhdx.zwpxxbil(16957));
		}
		stringBuilder.Append(string.Format(dbwwhdx.zwpxxbil(17388), WriteAddress(mail.From)));
		stringBuilder.Append(dbwwhdx.zwpxxbil(16957));
		if (mail.To.Count > 0)
		{
			stringBuilder.Append(dbwwhdx.zwpxxbil(17320));
			stringBuilder.Append(WriteRecipients(mail.To));
			stringBuilder.Append(dbwwhdx.zwpxxbil(17343));
			stringBuilder.Append(dbwwhdx.zwpxxbil(16957));
		}
		if (mail.Cc.Count > 0)
		{
			stringBuilder.Append(dbwwhdx.zwpxxbil(17341));
			stringBuilder.Append(WriteRecipients(mail.Cc));
			stringBuilder.Append(dbwwhdx.zwpxxbil(17343));
			stringBuilder.Append(dbwwhdx.zwpxxbil(16957));
		}
		if (mail.Bcc.Count > 0)
		{
			stringBuilder.Append(dbwwhdx.zwpxxbil(17217));
			stringBuilder.Append(WriteRecipients(mail.Bcc));
			stringBuilder.Append(dbwwhdx.zwpxxbil(17343));
			stringBuilder.Append(dbwwhdx.zwpxxbil(16957));
		}
		if (mail.MimeParts.Count > 0)
		{
			stringBuilder.Append(dbwwhdx.zwpxxbil(17239));
			stringBuilder.Append(WriteAttachments(mail.MimeParts));
			stringBuilder.Append(dbwwhdx.zwpxxbil(17343));
			stringBuilder.Append(dbwwhdx.zwpxxbil(16957));
		}
		// The body fragment comes before the subject and may be an empty string (see WriteBody).
		stringBuilder.Append(WriteBody(mail));
		stringBuilder.Append(Property(dbwwhdx.zwpxxbil(17255), mail.Subject));
		stringBuilder.Append(dbwwhdx.zwpxxbil(17279));
		// saveCopy picks one of two fetched literals instead of being formatted, so the output
		// holds one of two fixed values.
		stringBuilder.Append(saveCopy ? dbwwhdx.zwpxxbil(17177) : dbwwhdx.zwpxxbil(17276));
		stringBuilder.Append(dbwwhdx.zwpxxbil(17191));
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Wraps each part in opening and closing fragments and puts a separator only between items, so
	/// three parts produce two separators.
	/// </summary>
	private static string WriteAttachments(EASendMail.MimePartCollection parts)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		for (int i = 0; i < parts.Count; i++)
		{
			stringBuilder.Append(dbwwhdx.zwpxxbil(16600));
			stringBuilder.Append(WriteAttachment(parts[i] as EASendMail.MimePart));
			stringBuilder.Append(dbwwhdx.zwpxxbil(18084));
			if (i < parts.Count - 1)
			{
				stringBuilder.Append(dbwwhdx.zwpxxbil(18110));
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Writes the part's fields as Property pairs joined by one fetched fragment. The last pair,
	/// chosen by IsInline, has no trailing fragment, so the caller's closing fragment follows it
	/// directly.
	/// </summary>
	private static string WriteAttachment(EASendMail.MimePart part)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(Property(dbwwhdx.zwpxxbil(17920), dbwwhdx.zwpxxbil(17948)));
		stringBuilder.Append(dbwwhdx.zwpxxbil(18044));
		// The EncodedContent bytes are decoded as UTF-8 and then escaped like any other value.
		stringBuilder.Append(Property(dbwwhdx.zwpxxbil(18037), System.Text.Encoding.UTF8.GetString(part.EncodedContent)));
		stringBuilder.Append(dbwwhdx.zwpxxbil(18044));
		stringBuilder.Append(Property(dbwwhdx.zwpxxbil(18034), part.Name));
		stringBuilder.Append(dbwwhdx.zwpxxbil(18044));
		// The content ID pair appears only when the part has an ID; IsInline also returns false
		// for an empty ID.
		if (part.ContentID.Length > 0)
		{
			stringBuilder.Append(Property(dbwwhdx.zwpxxbil(18100), part.ContentID));
			stringBuilder.Append(dbwwhdx.zwpxxbil(18044));
		}
		// The value here is whatever zdbwwhdf.zfxdfvvm returns for the part name.
		stringBuilder.Append(Property(dbwwhdx.zwpxxbil(17980), zdbwwhdf.zfxdfvvm(part.Name)));
		stringBuilder.Append(dbwwhdx.zwpxxbil(18044));
		stringBuilder.Append(Property(dbwwhdx.zwpxxbil(18407), IsInline(part.ContentID, part.Name) ? dbwwhdx.zwpxxbil(18363) : dbwwhdx.zwpxxbil(18337)));
		return stringBuilder.ToString();
	}

	/// <summary>
	/// A part counts as inline only when it has a content ID and its name ends in one of four
	/// fetched extensions, compared ignoring case. The extension is taken from the last dot: for
	/// "logo.final.PNG" the compared text is ".PNG". A name with no dot returns false.
	/// </summary>
	private static bool IsInline(string contentId, string name)
	{
		if (contentId.Length == 0)
		{
			return false;
		}
		int num = name.LastIndexOf('.');
		if (num == -1 || name.Length == 0)
		{
			return false;
		}
		string text = name.Substring(num);
		if (string.Compare(text, dbwwhdx.zwpxxbil(18235), ignoreCase: true) == 0 || string.Compare(text, dbwwhdx.zwpxxbil(20121), ignoreCase: true) == 0 || string.Compare(text, dbwwhdx.zwpxxbil(20567), ignoreCase: true) == 0 || string.Compare(text, dbwwhdx.zwpxxbil(22021), ignoreCase: true) == 0)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Only the value is escaped; the name is inserted as given, and callers pass fetched literals
	/// as names.
	/// </summary>
	private static string Property(string name, string value)
	{
		return string.Format(dbwwhdx.zwpxxbil(21923), name, Escape(value));
	}

	/// <summary>
	/// Uses the same pattern as WriteAttachments: each address is wrapped in fetched fragments,
	/// with a separator between entries but not after the last.
	/// </summary>
	private static string WriteRecipients(EASendMail.AddressCollection addresses)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		for (int i = 0; i < addresses.Count; i++)
		{
			stringBuilder.Append(dbwwhdx.zwpxxbil(22971));
			stringBuilder.Append(WriteAddress(addresses[i]));
			stringBuilder.Append(dbwwhdx.zwpxxbil(22973));
			if (i < addresses.Count - 1)
			{
				stringBuilder.Append(dbwwhdx.zwpxxbil(22963));
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// With a display name, both the address and the name are escaped into one format. Without one,
	/// only the address goes into a second format.
	/// </summary>
	private static string WriteAddress(EASendMail.MailAddress address)
	{
		if (address.Name.Length > 0)
		{
			return string.Format(dbwwhdx.zwpxxbil(22859), Escape(address.Address), Escape(address.Name));
		}
		return string.Format(dbwwhdx.zwpxxbil(22906), Escape(address.Address));
	}

	/// <summary>
	/// Returns an empty string when neither body is set but MIME parts exist, and the text body
	/// when only it is set. In every other case it returns the HTML body, so when both are set the
	/// text body is dropped. With no bodies and no parts, the HTML format is still written with an
	/// empty value.
	/// </summary>
	private static string WriteBody(EASendMail.SmtpMail mail)
	{
		if (mail.TextBody.Length == 0 && mail.HtmlBody.Length == 0 && mail.MimeParts.Count > 0)
		{
			return "";
		}
		if (mail.TextBody.Length > 0 && mail.HtmlBody.Length == 0)
		{
			return string.Format(dbwwhdx.zwpxxbil(22815), Escape(mail.TextBody));
		}
		return string.Format(dbwwhdx.zwpxxbil(24269), Escape(mail.HtmlBody));
	}

	/// <summary>
	/// Null and empty input both yield an empty string. Each of the eight characters in the switch
	/// is replaced by its own fetched string. Every other character, including other control
	/// characters, is copied unchanged.
	/// </summary>
	private static string Escape(string text)
	{
		if (text == null || text.Length == 0)
		{
			return "";
		}
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			switch (c)
			{
			case '"':
				stringBuilder.Append(dbwwhdx.zwpxxbil(24200));
				break;
			case '\\':
				stringBuilder.Append(dbwwhdx.zwpxxbil(24205));
				break;
			case '/':
				stringBuilder.Append(dbwwhdx.zwpxxbil(24194));
				break;
			case '\b':
				stringBuilder.Append(dbwwhdx.zwpxxbil(24220));
				break;
			case '\f':
				stringBuilder.Append(dbwwhdx.zwpxxbil(24209));
				break;
			case '\n':
				stringBuilder.Append(dbwwhdx.zwpxxbil(24234));
				break;
			case '\r':
				stringBuilder.Append(dbwwhdx.zwpxxbil(24082));
				break;
			case '\t':
				stringBuilder.Append(dbwwhdx.zwpxxbil(24535));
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
			{
				return true;
			}
		}
		return false;
	}
}
