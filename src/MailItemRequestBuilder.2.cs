/// <summary>
/// Builds a request body as one string: fixed opening fragments, a header that carries the target
/// when one is given, one item holding the message content as Base64 (or a fixed placeholder) with
/// optional target fragments, then a closing fragment. Each public entry point creates a fresh
/// instance because the builder accumulates text, and the private constructor keeps callers from
/// reusing one.
/// </summary>
class MailItemRequestBuilder
{
	private System.Text.StringBuilder builder = new System.Text.StringBuilder();

	private MailItemRequestBuilder()
	{
	}

	public static string BuildFromMail(EASendMail.SmtpMail mail, string target, bool useTarget)
	{
		return BuildFromContent(mail.EncodedContent, target, useTarget);
	}

	public static string BuildFromContent(byte[] content, string target, bool useTarget)
	{
		MailItemRequestBuilder m = new MailItemRequestBuilder();
		return m.Compose(content, target, useTarget, true);
	}

	/// <summary>
	/// The content is still read from mail.EncodedContent through the Compose overload, but only
	/// the placeholder is written.
	/// </summary>
	public static string BuildWithoutContent(EASendMail.SmtpMail mail, string target, bool useTarget)
	{
		MailItemRequestBuilder m = new MailItemRequestBuilder();
		return m.Compose(mail, target, useTarget, false);
	}

	private string Compose(EASendMail.SmtpMail mail, string target, bool useTarget, bool includeContent = true)
	{
		return Compose(mail.EncodedContent, target, useTarget, includeContent);
	}

	private string Compose(byte[] content, string target, bool useTarget, bool includeContent = true)
	{
		builder.Append(xwdievd.zyxyxwot(28957));
		builder.Append(xwdievd.zyxyxwot(30437));
		AppendHeader(target);
		builder.Append(xwdievd.zyxyxwot(30713));
		AppendItem(content, target, useTarget, includeContent);
		builder.Append(xwdievd.zyxyxwot(30247));
		return builder.ToString();
	}

	private void AppendItem(byte[] content, string target, bool useTarget, bool includeContent)
	{
		// The same format string receives one of two constant values depending on useTarget, and
		// the target fragments follow only when it is true.
		builder.Append(string.Format(xwdievd.zyxyxwot(30564), useTarget ? xwdievd.zyxyxwot(29929) : xwdievd.zyxyxwot(29936)));
		if (useTarget)
		{
			builder.Append(xwdievd.zyxyxwot(29882));
			builder.Append(xwdievd.zyxyxwot(29870));
			// An empty target skips only the formatted target fragment; the surrounding fragments
			// are still written. A null target throws here or in AppendHeader.
			if (target.Length > 0)
			{
				builder.Append(string.Format(xwdievd.zyxyxwot(29968), target));
			}
			builder.Append(xwdievd.zyxyxwot(27262));
			builder.Append(xwdievd.zyxyxwot(27213));
		}
		builder.Append(xwdievd.zyxyxwot(27546));
		builder.Append(xwdievd.zyxyxwot(27533));
		if (includeContent)
		{
			builder.Append(System.Convert.ToBase64String(content));
		}
		else
		{
			builder.Append(xwdievd.zyxyxwot(27491));
		}
		builder.Append(xwdievd.zyxyxwot(27482));
		builder.Append(xwdievd.zyxyxwot(27452));
		builder.Append(xwdievd.zyxyxwot(27470));
	}

	private void AppendHeader(string target)
	{
		builder.Append(xwdievd.zyxyxwot(26876));
		if (target.Length > 0)
		{
			builder.Append(xwdievd.zyxyxwot(26800));
			builder.Append(xwdievd.zyxyxwot(26713));
			// The target is trimmed of every character in a decoded constant before being
			// formatted into the header.
			builder.Append(string.Format(xwdievd.zyxyxwot(26778), target.Trim(xwdievd.zyxyxwot(26737).ToCharArray())));
			builder.Append(xwdievd.zyxyxwot(26742));
			builder.Append(xwdievd.zyxyxwot(26699));
		}
		builder.Append(xwdievd.zyxyxwot(25178));
	}
}
