internal sealed partial class HeaderWordEncoder
{
	private enum ParseState
	{
		Start,
		Charset,
		Encoding,
		Text
	}

	public static byte[] FoldSeparator = new byte[3] { 13, 10, 9 };

	private static readonly byte[] EncodedWordSuffix = new byte[2] { 63, 61 };

	/// <summary>
	/// Converts the text to bytes with the named charset and passes them to EncodeBase64 with that
	/// same charset, so the label in the prefix matches the bytes. An unknown charset name makes
	/// the lookup throw before any encoding happens.
	/// </summary>
	public static byte[] EncodeStringBase64(string text, string charset = "utf-8")
	{
		return EncodeBase64(System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset);
	}

	/// <summary>
	/// Builds a single encoded word by writing the prefix, the data run through zbbyqmnq.zfbksbss
	/// with a limit of 76, and EncodedWordSuffix, in that order. Nothing here splits long data into
	/// several words; EncodeFoldedHeader is the folding route.
	/// </summary>
	public static byte[] EncodeBase64(byte[] data, string charset = "utf-8")
	{
		byte[] prefix = GetEncodedWordPrefix(charset, EASendMail.HeaderEncodingType.EncodingBase64);
		zbbyqmmu output = new zbbyqmmu();
		output.zusphfei(prefix);
		output.zusphfeg((zbbyqmmt)zbbyqmnq.zfbksbss(data, 0, data.Length, false, 76));
		output.zusphfei(EncodedWordSuffix);
		return output.zusphfek().zwdjcgic();
	}

	public static byte[] EncodeStringQuotedPrintable(string text, string charset = "utf-8")
	{
		return EncodeQuotedPrintable(System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset);
	}

	/// <summary>
	/// Same three-part layout as EncodeBase64, but the body goes through zbbyqmns.ztpduswe and the
	/// prefix carries the quoted-printable token.
	/// </summary>
	public static byte[] EncodeQuotedPrintable(byte[] data, string charset = "utf-8")
	{
		byte[] prefix = GetEncodedWordPrefix(charset, EASendMail.HeaderEncodingType.EncodingQuotedPrintable);
		zbbyqmmu output = new zbbyqmmu();
		output.zusphfei(prefix);
		output.zusphfeg((zbbyqmmt)zbbyqmns.ztpduswe(data, 0, data.Length));
		output.zusphfei(EncodedWordSuffix);
		return output.zusphfek().zwdjcgic();
	}

	public static string EncodeHeader(string text, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto)
	{
		// UTF-8 is the fallback. It stays in place when the charset matches the fixed name
		// compared below, or when GetEncoding throws, because that exception is swallowed.
		System.Text.Encoding encoding = System.Text.Encoding.UTF8;
		try
		{
			if (string.Compare(charset, bbyqmos.zjpcvcwr(21163), ignoreCase: true) != 0)
			{
				encoding = System.Text.Encoding.GetEncoding(charset);
			}
		}
		catch
		{
		}
		byte[] array = EncodeHeaderBytes(encoding.GetBytes(text), charset, encodingType);
		// With EncodingNone the bytes are the original text, so they are read back with the same
		// encoding. Every other path reads the result as UTF-8.
		return (encodingType == EASendMail.HeaderEncodingType.EncodingNone ? encoding : System.Text.Encoding.UTF8).GetString(array, 0, array.Length);
	}

	public static byte[] EncodeHeaderBytes(byte[] data, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto)
	{
		EASendMail.HeaderEncodingType type = encodingType;
		// Empty or null input, or EncodingNone, returns without encoding. Null becomes an empty
		// array, so callers never receive null.
		if (type == EASendMail.HeaderEncodingType.EncodingNone || data == null || data.Length == 0)
		{
			byte[] result;
			if (data != null)
			{
				result = data;
			}
			else
			{
				byte[] array = new byte[0];
				result = array;
			}
			return result;
		}
		// Auto leaves data as it is only when NeedsEncoding finds it short enough and fully
		// printable. Otherwise Auto falls through to Base64, because only an explicit
		// QuotedPrintable choice selects that path.
		if (type == EASendMail.HeaderEncodingType.EncodingAuto && !NeedsEncoding(0, data))
		{
			return data;
		}
		if (type != EASendMail.HeaderEncodingType.EncodingQuotedPrintable)
		{
			return EncodeBase64(data, charset);
		}
		return EncodeQuotedPrintable(data, charset);
	}

	public static byte[] EncodeFoldedHeader(int firstLineOffset, string text, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto, bool fold = true)
	{
		return zoresyeb(firstLineOffset, System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset, encodingType, fold);
	}

	/// <summary>
	/// Splits the data into consecutive quoted-printable encoded words joined by FoldSeparator,
	/// never cutting a character in two. Each character is measured with the UTF-8 or two-byte
	/// rule, and its encoded size is added up until the line budget would be reached.
	/// </summary>
	private static unsafe zbbyqmmt FoldQuotedPrintable(int firstLineOffset, byte* data, int length, string charset)
	{
		byte* ptr = data;
		byte* end = ptr + length;
		int lineLength = 72;
		byte[] chunk = new byte[lineLength + 2];
		byte[] prefix = GetEncodedWordPrefix(charset, EASendMail.HeaderEncodingType.EncodingQuotedPrintable);
		int overhead = prefix.Length + EncodedWordSuffix.Length;
		// The first line's budget accounts for the caller's column and the word overhead. For
		// example, with offset 10, a 10-byte prefix and the 2-byte suffix, it is 72 - 10 - 12 - 2
		// = 48.
		int available = lineLength - firstLineOffset - overhead - 2;
		int used = 0;
		bool isUtf8 = string.Compare(charset, bbyqmos.zjpcvcwr(21136), ignoreCase: true) == 0;
		zbbyqmmu output = new zbbyqmmu();
		int count = 0;
		while (ptr < end)
		{
			int charLength = (isUtf8 ? GetUtf8CharLength(*ptr) : GetDoubleByteCharLength(*ptr));
			int encodedLength = GetQuotedPrintableLength(ptr, charLength);
			// When the next character would reach the budget, the pending chunk is flushed as one
			// word and the same character is retried on the new line, because ptr has not moved
			// yet.
			if (used + encodedLength >= available)
			{
				output.zusphfei(prefix);
				output.zusphfeg((zbbyqmmt)zbbyqmns.ztpduswe(chunk, 0, count));
				output.zusphfei(EncodedWordSuffix);
				output.zusphfei(FoldSeparator);
				// Later lines start after FoldSeparator rather than the caller's column. With 12
				// bytes of overhead this gives 72 - 12 - 3 = 57.
				available = lineLength - overhead - FoldSeparator.Length;
				used = 0;
				count = 0;
				continue;
			}
			int copied = 0;
			while (copied < charLength && ptr < end)
			{
				chunk[count++] = *ptr++;
				copied++;
			}
			used += encodedLength;
		}
		// Flushes the last partial chunk. Empty input produces empty output with no prefix.
		if (count > 0)
		{
			output.zusphfei(prefix);
			output.zusphfeg((zbbyqmmt)zbbyqmns.ztpduswe(chunk, 0, count));
			output.zusphfei(EncodedWordSuffix);
		}
		return output.zusphfek();
	}

	/// <summary>
	/// Estimates the encoded size of one character: bytes inside the two printable ranges cost 1,
	/// and every other byte, including the one tested first, costs 3.
	/// </summary>
	private static unsafe int GetQuotedPrintableLength(byte* data, int length)
	{
		int total = 0;
		byte* end = data + length;
		while (data < end)
		{
			byte b = *data++;
			if (b == 63)
			{
				total += 3;
			}
			else if ((b >= 32 && b <= 60) || (b >= 62 && b <= 126))
			{
				total++;
			}
			else
			{
				total += 3;
			}
		}
		return total;
	}

	/// <summary>
	/// Works like FoldQuotedPrintable, but it measures the Base64 output size of the whole chunk
	/// instead of adding up per-character costs.
	/// </summary>
	private static unsafe zbbyqmmt FoldBase64(int firstLineOffset, byte* data, int length, string charset)
	{
		byte* ptr = data;
		byte* end = ptr + length;
		int lineLength = 72;
		byte[] chunk = new byte[lineLength + 2];
		byte[] prefix = GetEncodedWordPrefix(charset, EASendMail.HeaderEncodingType.EncodingBase64);
		int overhead = prefix.Length + EncodedWordSuffix.Length;
		int available = lineLength - firstLineOffset - overhead - 2;
		int count = 0;
		bool isUtf8 = string.Compare(charset, bbyqmos.zjpcvcwr(23988), ignoreCase: true) == 0;
		zbbyqmmu output = new zbbyqmmu();
		while (ptr < end)
		{
			int charLength = (isUtf8 ? GetUtf8CharLength(*ptr) : GetDoubleByteCharLength(*ptr));
			// This rounds the byte count up to whole 3-byte groups of 4 output bytes. For example,
			// with count 30 and a 3-byte character, (30 + 3 + 2) / 3 * 4 = 44, which is compared
			// with the budget.
			if ((count + charLength + 2) / 3 * 4 >= available)
			{
				output.zusphfei(prefix);
				output.zusphfeg((zbbyqmmt)zbbyqmnq.zfbksbss(chunk, 0, count, false, 76));
				output.zusphfei(EncodedWordSuffix);
				output.zusphfei(FoldSeparator);
				available = lineLength - overhead - FoldSeparator.Length;
				count = 0;
				continue;
			}
			int copied = 0;
			while (copied < charLength && ptr < end)
			{
				chunk[count++] = *ptr++;
				copied++;
			}
		}
		if (count > 0)
		{
			output.zusphfei(prefix);
			output.zusphfeg((zbbyqmmt)zbbyqmnq.zfbksbss(chunk, 0, count, false, 76));
			output.zusphfei(EncodedWordSuffix);
		}
		return output.zusphfek();
	}

	private static bool NeedsEncoding(int offset, byte[] data)
	{
		// Data that would not fit in 76 columns, counting the offset and 2 extra bytes, is encoded
		// even if it is plain. For example, 80 bytes at offset 0 gives 82 > 76.
		if (data.Length + offset + 2 > 76)
		{
			return true;
		}
		for (int i = 0; i < data.Length; i++)
		{
			byte b = data[i];
			// Any control byte or byte above 126 forces encoding.
			if (b < 32 || b > 126)
			{
				return true;
			}
		}
		return false;
	}

	private static byte[] GetEncodedWordPrefix(string charset, EASendMail.HeaderEncodingType encodingType)
	{
		// Only Base64 and QuotedPrintable have a prefix. Passing Auto or None throws an
		// ArgumentException.
		if (encodingType != EASendMail.HeaderEncodingType.EncodingBase64 && encodingType != EASendMail.HeaderEncodingType.EncodingQuotedPrintable)
		{
			throw new System.ArgumentException(bbyqmos.zjpcvcwr(23715), bbyqmos.zjpcvcwr(24549));
		}
		// Fills a fixed template with the charset and a token chosen by the encoding type, then
		// returns the result as UTF-8 bytes.
		string s = string.Format(bbyqmos.zjpcvcwr(24534), charset, (encodingType == EASendMail.HeaderEncodingType.EncodingBase64) ? bbyqmos.zjpcvcwr(24172) : bbyqmos.zjpcvcwr(24356));
		return System.Text.Encoding.UTF8.GetBytes(s);
	}

	private static int GetDoubleByteCharLength(byte leadByte)
	{
		// Treats every byte above 127 as the lead byte of a two-byte character, and every other
		// byte as a single byte.
		if (leadByte > 127)
		{
			return 2;
		}
		return 1;
	}

	/// <summary>
	/// Reads the length from the lead byte's high bits. For example, 226 &gt;&gt; 4 = 14 gives 3.
	/// Continuation bytes and unrecognised patterns count as 1, so the fold loops still move
	/// forward.
	/// </summary>
	private static int GetUtf8CharLength(byte leadByte)
	{
		if (leadByte <= 127)
		{
			return 1;
		}
		if (leadByte >> 5 == 6)
		{
			return 2;
		}
		if (leadByte >> 4 == 14)
		{
			return 3;
		}
		if (leadByte >> 3 == 30)
		{
			return 4;
		}
		if (leadByte >> 2 == 62)
		{
			return 5;
		}
		if (leadByte >> 1 == 126)
		{
			return 6;
		}
		return 1;
	}

	public static string DecodeHeader(string text, string charset, out string resultCharset)
	{
		if (string.IsNullOrEmpty(text))
		{
			// Null or empty text yields an empty string and an empty charset, without any encoding
			// lookup.
			resultCharset = "";
			return "";
		}
		System.Text.Encoding encoding = System.Text.Encoding.UTF8;
		try
		{
			encoding = System.Text.Encoding.GetEncoding(charset);
		}
		catch
		{
			// An unusable charset is replaced by a fixed name, but the text is still converted
			// with the UTF-8 fallback.
			charset = bbyqmos.zjpcvcwr(22966);
		}
		byte[] bytes = encoding.GetBytes(text);
		return DecodeHeader(bytes, 0, bytes.Length, charset, out resultCharset);
	}

	public static string DecodeHeader(byte[] data, int offset, int count, string charset, out string resultCharset)
	{
		// Unfolds the header first, so that encoded words split across lines are searched as one
		// run.
		zbbyqmmt unfolded = UnfoldHeader(data, offset, count);
		// pending collects the bytes of consecutive words that share a charset. They are decoded
		// together only when the charset changes, when plain text appears, or at the end, so a
		// character split across adjacent words is rebuilt whole.
		zbbyqmmu pending = new zbbyqmmu();
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		System.Text.Encoding encoding = System.Text.Encoding.UTF8;
		try
		{
			encoding = System.Text.Encoding.GetEncoding(charset);
		}
		catch
		{
			charset = bbyqmos.zjpcvcwr(22912);
		}
		int position = 0;
		int start;
		while ((start = unfolded.zwdjcghl((zbbyqmmt)bbyqmos.zjpcvcwr(17538), position)) != -1)
		{
			// Plain text before a word is flushed and appended. The exception is whitespace-only
			// text that is not at the start: it sits between two words and is dropped.
			if (start > position && !(position > 0 && IsBlank(unfolded.zwdjcgib(position, start - position))))
			{
				pending.zusphfeg(unfolded.zwdjcgib(position, start - position));
				byte[] text = pending.zusphfek().zgrbwhyg;
				stringBuilder.Append(encoding.GetString(text, 0, text.Length));
				pending.zusphfen();
			}
			position = start;
			// Finds the end of the word by skipping two separators after the start marker, then
			// searching for the terminator. If a separator is missing, the search starts from an
			// earlier point.
			int end = unfolded.zwdjcghl((zbbyqmmt)bbyqmos.zjpcvcwr(22922), position + 2);
			if (end != -1)
			{
				int next = end + 1;
				end = unfolded.zwdjcghl((zbbyqmmt)bbyqmos.zjpcvcwr(22922), next);
				if (end != -1)
				{
					next = end + 1;
				}
				end = unfolded.zwdjcghl((zbbyqmmt)bbyqmos.zjpcvcwr(22920), next);
			}
			zbbyqmmt word = ((end != -1) ? unfolded.zwdjcgib(position, end - position) : unfolded.zwdjcgia(position));
			// With no terminator, the word runs to the end of the buffer and the loop ends.
			position = ((end != -1) ? (end + 2) : unfolded.zgrbwhyf);
			zbbyqmmt decoded = DecodeEncodedWord(word, out string wordCharset);
			SwitchCharset(ref encoding, ref charset, stringBuilder, pending, wordCharset);
			pending.zusphfeg(decoded);
		}
		// The trailing text also goes through DecodeEncodedWord. If it does not have the word
		// structure, it comes back unchanged with an empty charset, so SwitchCharset keeps the
		// current encoding.
		if (position < unfolded.zgrbwhyf)
		{
			zbbyqmmt decoded = DecodeEncodedWord(unfolded.zwdjcgia(position), out string wordCharset);
			SwitchCharset(ref encoding, ref charset, stringBuilder, pending, wordCharset);
			pending.zusphfeg(decoded);
		}
		if (pending.zhdwssit > 0)
		{
			byte[] rest = pending.zusphfek().zgrbwhyg;
			stringBuilder.Append(encoding.GetString(rest, 0, rest.Length));
		}
		// Reports the last charset that SwitchCharset managed to apply.
		resultCharset = charset;
		return stringBuilder.ToString();
	}

	/// <summary>
	/// True when every byte is a space or a tab.
	/// </summary>
	private static bool IsBlank(zbbyqmmt text)
	{
		for (int i = 0; i < text.zgrbwhyf; i++)
		{
			if (text[i] != 32 && text[i] != 9)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Flushes pending with the old encoding before switching, so bytes are never decoded with the
	/// wrong charset. If GetEncoding fails, the old encoding and charset name are kept.
	/// </summary>
	private static void SwitchCharset(ref System.Text.Encoding encoding, ref string charset, System.Text.StringBuilder builder, zbbyqmmu pending, string newCharset)
	{
		if (string.IsNullOrEmpty(newCharset) || string.Compare(newCharset, charset, ignoreCase: true) == 0)
		{
			return;
		}
		byte[] text = pending.zusphfek().zgrbwhyg;
		builder.Append(encoding.GetString(text, 0, text.Length));
		pending.zusphfen();
		try
		{
			encoding = System.Text.Encoding.GetEncoding(newCharset);
			charset = newCharset;
		}
		catch
		{
		}
	}

	private static zbbyqmmt DecodeEncodedWord(zbbyqmmt word, out string charset)
	{
		charset = "";
		int start = 0;
		// Looks for two separator bytes around the charset name. If either is missing, the word is
		// returned as it is with an empty charset.
		int position = word.zwdjcghr(63, start);
		if (position == -1)
		{
			return word;
		}
		position++;
		start = position;
		position = word.zwdjcghr(63, start);
		if (position == -1)
		{
			return word;
		}
		charset = word.zwdjcgib(start, position - start).ToString();
		position++;
		start = position;
		// After the charset, there must be at least a type byte and a separator. Without them the
		// word is returned raw, although the charset out value has already been set.
		if (word.zgrbwhyf - start < 2)
		{
			return word;
		}
		if (word[start + 1] != 63)
		{
			return word;
		}
		// One pair of byte values selects zbbyqmnq.zfbksbtc and another pair selects
		// zbbyqmns.ztpduswq. Any other type byte returns the remaining bytes undecoded.
		if (word[start] == 98 || word[start] == 66)
		{
			return zbbyqmnq.zfbksbtc(word.zgrbwhyg, start + 2, word.zgrbwhyf - start - 2);
		}
		if (word[start] == 113 || word[start] == 81)
		{
			return zbbyqmns.ztpduswq(word.zgrbwhyg, start + 2, word.zgrbwhyf - start - 2);
		}
		return word.zwdjcgia(start + 2);
	}

	/// <summary>
	/// Each line is trimmed. A space goes between two lines unless the second contains the searched
	/// marker, or the first does and the second holds "?="; otherwise they are joined directly.
	/// </summary>
	private static zbbyqmmt UnfoldHeader(byte[] data, int offset, int count)
	{
		// Splits the data on a line-break byte value and trims each line with zwdjcggw. An empty
		// result gives an empty buffer.
		zbbyqmmt[] lines = new zbbyqmmt(data, offset, count).zwdjcggf(10, true);
		if (lines.Length == 0)
		{
			return new zbbyqmmt();
		}
		zbbyqmmu output = new zbbyqmmu();
		for (int i = 0; i < lines.Length - 1; i++)
		{
			zbbyqmmt line = lines[i].zwdjcggw();
			output.zusphfeg(line);
			if ((line.zwdjcghj((zbbyqmmt)bbyqmos.zjpcvcwr(17416)) == -1 || lines[i + 1].zwdjcghj((zbbyqmmt)"?=") == -1) && lines[i + 1].zwdjcghj((zbbyqmmt)bbyqmos.zjpcvcwr(17416)) == -1)
			{
				output.zusphfej(32);
			}
		}
		// The last line is appended on its own, with no separator after it.
		output.zusphfeg(lines[lines.Length - 1].zwdjcggw());
		return output.zusphfek();
	}
}
internal class HeaderEncodingHelper
{
}
