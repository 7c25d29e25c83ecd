/// <summary>
/// Turns a mail's encoded bytes into one string. Static entry points create a fresh instance whose
/// Build appends fixed text fragments fetched by numeric key, then a name section, then a content
/// section holding the bytes as Base64 or a fixed placeholder. Each instance's builder is written
/// only once, so a new instance per call keeps one call's output from trailing another's.
/// </summary>
internal class SmtpSerializer
{
	/// <summary>
	/// Accumulates across Build; a second Build on the same instance would append after the first
	/// result.
	/// </summary>
	private System.Text.StringBuilder builder = new System.Text.StringBuilder();

	private SmtpSerializer()
	{
	}

	public static string SerializeMail(global::EASendMail.SmtpMail mail, string name, bool simple)
	{
		return SerializeContent(mail.EncodedContent, name, simple);
	}

	public static string SerializeContent(byte[] content, string name, bool simple)
	{
		SmtpSerializer serializer = new SmtpSerializer();
		// Passing true makes the bytes appear Base64-encoded in the output.
		return serializer.Build(content, name, simple, true);
	}

	public static string SerializeMailWithoutContent(global::EASendMail.SmtpMail mail, string name, bool simple)
	{
		SmtpSerializer serializer = new SmtpSerializer();
		// Passing false puts a fixed fragment in place of the bytes, though EncodedContent is
		// still read.
		return serializer.BuildFromMail(mail, name, simple, false);
	}

	private string BuildFromMail(global::EASendMail.SmtpMail mail, string name, bool simple, bool includeContent = true)
	{
		return this.Build(mail.EncodedContent, name, simple, includeContent);
	}

	private string Build(byte[] content, string name, bool simple, bool includeContent = true)
	{
		this.builder.Append(dbwwhdx.zwpxxbil(26751));
		this.builder.Append(dbwwhdx.zwpxxbil(26646));
		this.AppendName(name);
		this.builder.Append(dbwwhdx.zwpxxbil(27048));
		this.AppendContent(content, name, simple, includeContent);
		this.builder.Append(dbwwhdx.zwpxxbil(27047));
		return this.builder.ToString();
	}

	private void AppendContent(byte[] content, string name, bool simple, bool includeContent)
	{
		// The simple flag picks which of two fragments fills the format slot.
		this.builder.Append(string.Format(dbwwhdx.zwpxxbil(26951), ((!simple) ? dbwwhdx.zwpxxbil(26934) : dbwwhdx.zwpxxbil(28355))));
		if (!simple)
		{
			this.builder.Append(dbwwhdx.zwpxxbil(28371));
			this.builder.Append(dbwwhdx.zwpxxbil(28293));
			// An empty name skips this fragment; a null name throws here, as it does in
			// AppendName.
			if (name.Length > 0)
			{
				this.builder.Append(string.Format(dbwwhdx.zwpxxbil(28348), name));
			}
			this.builder.Append(dbwwhdx.zwpxxbil(28280));
			this.builder.Append(dbwwhdx.zwpxxbil(28190));
		}
		this.builder.Append(dbwwhdx.zwpxxbil(28193));
		this.builder.Append(dbwwhdx.zwpxxbil(28214));
		if (includeContent)
		{
			// Every 3 bytes become 4 characters, so 300 bytes yield 400; null content throws
			// ArgumentNullException.
			this.builder.Append(System.Convert.ToBase64String(content));
		}
		else
		{
			this.builder.Append(dbwwhdx.zwpxxbil(28648));
		}
		this.builder.Append(dbwwhdx.zwpxxbil(28641));
		this.builder.Append(dbwwhdx.zwpxxbil(28656));
		this.builder.Append(dbwwhdx.zwpxxbil(28571));
	}

	private void AppendName(string name)
	{
		this.builder.Append(dbwwhdx.zwpxxbil(28592));
		if (name.Length > 0)
		{
			this.builder.Append(dbwwhdx.zwpxxbil(28535));
			this.builder.Append(dbwwhdx.zwpxxbil(28445));
			// Characters from a looked-up set are trimmed from both ends of the name before it is
			// formatted in.
			this.builder.Append(string.Format(dbwwhdx.zwpxxbil(28464), name.Trim(dbwwhdx.zwpxxbil(27648).ToCharArray())));
			this.builder.Append(dbwwhdx.zwpxxbil(28451));
			this.builder.Append(dbwwhdx.zwpxxbil(27675));
		}
		this.builder.Append(dbwwhdx.zwpxxbil(27680));
	}
}
