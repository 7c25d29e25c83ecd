namespace EASendMail
{
	/// <summary>
	/// Text helpers MimePart calls, written from its calls.
	/// </summary>
	internal static class EmailUtil
	{
		/// <summary>A bare line feed, as 7bit/8bit text may carry it.</summary>
		public static readonly string LineBreak = "\n";

		/// <summary>The line break of a MIME message.</summary>
		public static readonly string NormalizedLineBreak = "\r\n";

		/// <summary>Charset of new parts.</summary>
		public static string GetDefaultCharset()
		{
			return "utf-8";
		}

		/// <summary>The Content-Transfer-Encoding token; the no-wrap variant is written as 8bit.</summary>
		public static string TransferEncodingToString(TransferEncodingType encoding)
		{
			switch (encoding)
			{
				case TransferEncodingType.EncodingBase64:
					return "base64";
				case TransferEncodingType.EncodingQuotedPrintable:
					return "quoted-printable";
				case TransferEncodingType.Encoding8bit:
				case TransferEncodingType.Encoding8bitNoWrap:
					return "8bit";
				default:
					return "7bit";
			}
		}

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
		/// The main value of a structured header: "multipart/alternative" of
		/// "multipart/alternative; boundary=...". False when the header is empty.
		/// </summary>
		public static bool TryDecodeStructuredHeaderValueToUnicode(string headerValue, ref string value)
		{
			value = "";
			if (string.IsNullOrEmpty(headerValue))
			{
				return false;
			}
			int end = headerValue.IndexOf(';');
			value = (end == -1 ? headerValue : headerValue.Substring(0, end)).Trim(" \r\n\t;".ToCharArray());
			return true;
		}
	}
}
