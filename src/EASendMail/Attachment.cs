namespace EASendMail
{
	/// <summary>
	/// A file part of a message. MimePartCollection accepts it by its full type name.
	/// </summary>
	public class Attachment : MimePart
	{
		/// <summary>
		/// A file part: not body text, its content base64-encoded.
		/// </summary>
		public Attachment()
		{
			IsBodyText = false;
			TransferEncoding = TransferEncodingType.EncodingBase64;
		}

		/// <summary>
		/// File name; setting it also writes the Content-Disposition header.
		/// </summary>
		public override string Name
		{
			get { return base.Name; }
			set
			{
				base.Name = value;
				Headers.ReplaceHeader(new HeaderItem("Content-Disposition", "attachment; filename=\"" + value.Trim() + "\""));
			}
		}

		/// <summary>
		/// Size of the raw (unencoded) content in bytes.
		/// </summary>
		public int UnencodedLength => UnencodeContent.Length;
	}
}
