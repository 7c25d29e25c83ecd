namespace EASendMail
{
	/// <summary>
	/// One header field of a MIME part: its name and its (encoded) value.
	/// </summary>
	public sealed class HeaderItem
	{
		private string _headerKey;
		private string _headerValue;

		public HeaderItem(string headerKey, string headerValue)
		{
			_headerKey = headerKey;
			_headerValue = headerValue;
		}

		public string HeaderKey => _headerKey;

		public string HeaderValue => _headerValue;
	}
}
