using System;
class OpaqueValueTable
{
	public OpaqueValueTable() { }
	/// <summary>
	/// Maps a small set of input codes to fixed results; any other key yields -1.
	/// </summary>
	internal static int Resolve(int key)
	{
		int value = key;
		
		if (value == 97)
		{
			return 16;
		}
		else if (value == 104)
		{
			return -31;
		}
		// Offsets from 110: 110 gives 17, 112 gives 248, 114 gives 22.
		switch (value - 110)
		{
			case 0:
				return 17;
			case (4):
				return 22;
			case (2):
				return 248;
		}
		return -1; 
	}
}
#if LEFT_OUT // repeat of the EWS CreateItem request builder: the copy built is EwsCreateItemXml.cs (http)
class SendItemRequestBuilder
{
	/// <summary>
	/// Each instance appends into one builder, so an instance must build only one request; the
	/// static entry points create a fresh one per call.
	/// </summary>
	System.Text.StringBuilder builder = new System.Text.StringBuilder();
	private SendItemRequestBuilder() { }

	public static string BuildFromMail(EASendMail.SmtpMail mail, string mailbox, bool saveCopy)
	{
		return BuildFromContent(mail.EncodedContent, mailbox, saveCopy);
	}

	public static string BuildFromContent(byte[] content, string mailbox, bool saveCopy)
	{
		SendItemRequestBuilder request = new SendItemRequestBuilder();
		return request.BuildRequest(content, mailbox, saveCopy, true);
	}

	/// <summary>
	/// Same request shape as BuildFromMail, but a fixed placeholder replaces the base64 message.
	/// </summary>
	public static string BuildWithoutContent(EASendMail.SmtpMail mail, string mailbox, bool saveCopy)
	{
		SendItemRequestBuilder request = new SendItemRequestBuilder();
		return request.BuildFromMailContent(mail, mailbox, saveCopy, false);
	}

	private string BuildFromMailContent(EASendMail.SmtpMail mail, string mailbox, bool saveCopy,  bool includeContent = true)
	{
		return BuildRequest(mail.EncodedContent, mailbox, saveCopy, includeContent);
	}

	/// <summary>
	/// Pieces are appended in document order; reordering them changes the request text.
	/// </summary>
	private string BuildRequest(byte[] content, string mailbox, bool saveCopy, bool includeContent = true)
	{
		builder.Append(pceythk.zvovwjul(11817));
		builder.Append(pceythk.zvovwjul(11803));
		AppendHeader(mailbox);
		builder.Append(pceythk.zvovwjul(8593));
		AppendBody(content, mailbox, saveCopy, includeContent);
		builder.Append(pceythk.zvovwjul(8680));
		return builder.ToString();
	}
	
	private void AppendBody(byte[] content, string mailbox, bool saveCopy, bool includeContent)
	{
		builder.Append(string.Format(pceythk.zvovwjul(8665),(saveCopy ? pceythk.zvovwjul(8517) : pceythk.zvovwjul(8522))));
		// The copy section and the mailbox folder inside it appear only when a copy is kept.
		if(saveCopy)
		{
			builder.Append(pceythk.zvovwjul(8362));
			builder.Append(pceythk.zvovwjul(8368));
			// An empty mailbox omits the folder element; a null mailbox throws here.
			if (mailbox.Length > 0)
			{
				builder.Append(string.Format(pceythk.zvovwjul(8209), mailbox));
			}
			builder.Append(pceythk.zvovwjul(9095));
			builder.Append(pceythk.zvovwjul(9184));
		}
		builder.Append(pceythk.zvovwjul(9207));
		builder.Append(pceythk.zvovwjul(9182));
		
		if(includeContent)
		{
			builder.Append(System.Convert.ToBase64String(content));
		}
		else
		{
			builder.Append(pceythk.zvovwjul(8926));
		}
		
		builder.Append(pceythk.zvovwjul(9633));
		builder.Append(pceythk.zvovwjul(9648));
		builder.Append(pceythk.zvovwjul(9607));
	}
	
	private void AppendHeader(string mailbox)
	{
		builder.Append(pceythk.zvovwjul(9726));
		if (mailbox.Length > 0)
		{
			builder.Append(pceythk.zvovwjul(9500));
			builder.Append(pceythk.zvovwjul(9574));
			// The mailbox is trimmed of a fixed character set before insertion.
			builder.Append(string.Format(pceythk.zvovwjul(9559),mailbox.Trim(pceythk.zvovwjul(10159).ToCharArray())));
			builder.Append(pceythk.zvovwjul(9544));
			builder.Append(pceythk.zvovwjul(10148));
		}
		builder.Append(pceythk.zvovwjul(10113));
	}
		
}
#endif
