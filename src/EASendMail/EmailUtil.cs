namespace EASendMail
{
	/// <summary>
	/// Text helpers MimePart calls, written from its calls; what the utility class MailHelper
	/// has is handed on to it.
	/// </summary>
	internal static class EmailUtil
	{
		/// <summary>A bare line feed, as 7bit/8bit text may carry it.</summary>
		public static readonly string LineBreak = "\n";

		/// <summary>The line break of a MIME message.</summary>
		public static readonly string NormalizedLineBreak = MailHelper.NewLine;

		public static string GetDefaultCharset() => MailHelper.GetDefaultCharset();

		public static string TransferEncodingToString(TransferEncodingType encoding) => MailHelper.GetTransferEncodingName(encoding);

		/// <summary>
		/// Replaces every find with replacement; a find that already stands inside a replacement
		/// (the line feed of a CRLF) is kept as it is, so CRLF text is not doubled.
		/// </summary>
		public static string StringReplace(string source, string find, string replacement)
		{
			if (source.Length == 0 || find.Length == 0)
			{
				return source;
			}
			return source.Replace(replacement, find).Replace(find, replacement);
		}

		/// <summary>
		/// The main value of a structured header ("multipart/alternative" of
		/// "multipart/alternative; boundary=..."), read by MailHelper.GetMainValue.
		/// </summary>
		public static bool TryDecodeStructuredHeaderValueToUnicode(string headerValue, ref string value)
		{
			return MailHelper.GetMainValue(headerValue, ref value);
		}
	}
}
