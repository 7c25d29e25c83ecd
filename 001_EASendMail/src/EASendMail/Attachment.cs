namespace EASendMail
{
	/// <summary>
	/// A file part of a message. MimePartCollection accepts it by its full type name.
	/// </summary>
	public class Attachment : MimePart
	{
		/// <summary>
		/// Size of the raw (unencoded) content in bytes.
		/// </summary>
		public int UnencodedLength => UnencodeContent.Length;
	}
}
