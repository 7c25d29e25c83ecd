/*
 * Builds and parses RFC 2047 encoded words for mail header values. On the encode side, text
 * becomes bytes in a named charset. The auto mode leaves short, printable ASCII untouched.
 * Anything else is wrapped as one Base64 or quoted-printable word, or, on the short-subject path,
 * as several words joined by CrLfTab so each line fits a 72-column budget after the existing
 * header text. On the decode side, MatchHead first unfolds the lines and the decoder then walks
 * each encoded word, decoding its payload in DecodeHeader. Raw bytes from consecutive words in the
 * same charset collect in a buffer that DecodeEncodedWords turns into text whenever the charset
 * changes.
 */
using System;
using System.IO;
using System.Text;

namespace EASendMail;

internal sealed class Encoder
{
	/// <summary>
	/// Fold sequence written between encoded words; its length of three is charged to every line
	/// after the first.
	/// </summary>
	public static byte[] CrLfTab = new byte[] { 13, 10, 9 };

	/// <summary>
	/// Closing marker written after every encoded word's payload; its two bytes count toward
	/// wrapLength.
	/// </summary>
	private static readonly byte[] EncodedWordSuffix = new byte[] { 63, 61 };

	public static byte[] Base64Encode(string from, string decCode = "utf-8")
	{
		var enco = Encoding.GetEncoding(decCode);
		var buffer = enco.GetBytes(from);
		return Base64Encode(buffer, decCode);
	}

	/// <summary>
	/// No folding happens here: the whole payload becomes a single encoded word whatever its
	/// length.
	/// </summary>
	public static byte[] Base64Encode(byte[] from, string decCode = "utf-8")
	{
		var prefix = HeaderPrefix(decCode, HeaderEncodingType.EncodingBase64);

		var ms = new MemoryStream();
		ms.Write(prefix, 0, prefix.Length);

		var buffer = Base64.Encode(from, 0, from.Length, false, 76);
		ms.Write(buffer, 0, buffer.Length);

		ms.Write(EncodedWordSuffix, 0, EncodedWordSuffix.Length);
		return ms.ToArray();
	}

	public static byte[] QPEncode(string from, string decCode = "utf-8")
	{
		var enco = Encoding.GetEncoding(decCode);
		var buffer = enco.GetBytes(from);
		return QPEncode(buffer, decCode);
	}

	public static byte[] QPEncode(byte[] from, string decCode = "utf-8")
	{
		var prefix = HeaderPrefix(decCode, HeaderEncodingType.EncodingQuotedPrintable);

		var ms = new MemoryStream();
		ms.Write(prefix, 0, prefix.Length);

		var buffer = QuotedPrintable.Encode(from, 0, from.Length);
		ms.Write(buffer, 0, buffer.Length);

		ms.Write(EncodedWordSuffix, 0, EncodedWordSuffix.Length);
		return ms.ToArray();
	}

	public static string HeaderEncode(string from, string decCode = "utf-8", HeaderEncodingType includeCrLf = HeaderEncodingType.EncodingAuto)
	{
		var enc = Encoding.UTF8;

		// An unknown charset name is swallowed, so the text is converted with UTF-8 while decCode
		// still labels the word.
		try
		{
			if (string.Compare(decCode, "utf-8", true) != 0)
			{
				enc = Encoding.GetEncoding(decCode);
			}
		}
		catch { }

		var newbuffer = HeaderEncode(enc.GetBytes(from), decCode, includeCrLf);
		// Encoded words are ASCII, and auto mode returns raw bytes only when they are printable
		// ASCII, so UTF-8 reads both; only EncodingNone hands back the caller's bytes, which need
		// enc to round-trip.
		return (includeCrLf == HeaderEncodingType.EncodingNone ? enc : Encoding.UTF8).GetString(newbuffer, 0, newbuffer.Length);
	}

	public static byte[] HeaderEncode(byte[] from, string decCode = "utf-8", HeaderEncodingType includeCrLf = HeaderEncodingType.EncodingAuto)
	{
		// EncodingNone, null and empty input come back as given, with null becoming an empty
		// array.
		if (includeCrLf == HeaderEncodingType.EncodingNone || from == null || from.Length == 0)
			return from ?? new byte[] { };
		if (includeCrLf == HeaderEncodingType.EncodingAuto)
		{
			// Auto mode keeps the value raw only when it is short and printable ASCII; otherwise
			// it falls through to Base64, because only an explicit quoted-printable request
			// selects QP.
			if (!RequireQP(0, from))
			{
				return from;
			}
		}

		if (includeCrLf == HeaderEncodingType.EncodingQuotedPrintable)
			return QPEncode(from, decCode);
		return Base64Encode(from, decCode);
	}

	/// <summary>
	/// length is the count of characters already on the line before this value; it feeds RequireQP
	/// and the first line's budget.
	/// </summary>
	public static byte[] HeaderEncodeForShortSubject(int length, byte[] from, string decCode = "utf-8", HeaderEncodingType includeCrLf = HeaderEncodingType.EncodingAuto, bool shortHeader = true)
	{
		if (includeCrLf == HeaderEncodingType.EncodingNone || from == null || from.Length == 0)
			return from ?? new byte[] { };
		if (includeCrLf == HeaderEncodingType.EncodingAuto)
		{
			if (!RequireQP(length, from))
			{
				return from;
			}
		}

		if (!shortHeader)
		{
			if (includeCrLf == HeaderEncodingType.EncodingQuotedPrintable)
				return QPEncode(from, decCode);
			return Base64Encode(from, decCode);
		}

		// UTF-8 input is cut on character boundaries; other charsets take simpler paths.
		var isUtf8 = string.Compare(decCode, "utf-8", true) == 0;
		if (includeCrLf == HeaderEncodingType.EncodingQuotedPrintable)
		{
			if (!isUtf8)
				return HeaderEncodeOtherQP(length, from, from.Length, decCode).ToArray();
			return HeaderEncodeUTF8QP(length, from, from.Length).ToArray();
		}

		if (!isUtf8)
			return HeaderEncodeOtherBase64(length, from, from.Length, decCode).ToArray();
		return HeaderEncodeUTF8Base64(length, from, from.Length).ToArray();
	}

	public static byte[] HeaderEncodeForShortSubject(int length, string from, string decCode = "utf-8", HeaderEncodingType includeCrLf = HeaderEncodingType.EncodingAuto, bool shortHeader = true)
	{
		return HeaderEncodeForShortSubject(length, Encoding.GetEncoding(decCode).GetBytes(from), decCode, includeCrLf, shortHeader);
	}

	/// <summary>
	/// Writes the whole buffer as one quoted-printable word with no folding.
	/// </summary>
	private static Slice HeaderEncodeOtherQP(int length, byte[] buffer, int size, string decCode)
	{
		var ms = new SliceBuilder();
		var header = HeaderPrefix(decCode, HeaderEncodingType.EncodingQuotedPrintable);
		ms.Append(header);

		ms.Append((Slice) QuotedPrintable.Encode(buffer, 0, buffer.Length));

		ms.Append(EncodedWordSuffix);
		return ms.ToSlice();
	}

	private static Slice HeaderEncodeUTF8QP(int length, byte[] buffer, int size)
	{
		var i = 0;
		var bytesLen = i + size;
		var lineLength = 72;
		var bytes = new byte[lineLength + 2];
		var header = HeaderPrefix("utf-8", HeaderEncodingType.EncodingQuotedPrintable);
		var wrapLength = header.Length + EncodedWordSuffix.Length;
		// The first word shares the line with length characters plus two; the utf-8 Q prefix is 10
		// bytes, so wrapLength is 12 and length 9 gives 72 - 9 - 12 - 2 = 49 encoded characters.
		var maxEncoded = lineLength - length - wrapLength - 2;
		var encodeBytes = 0;
		var outIndex = 0;
		var res = new SliceBuilder();

		while (i < bytesLen)
		{
			// Each UTF-8 sequence is measured and copied whole, so no character is split across
			// two encoded words.
			var charBytes = UTF8GetCharSize(buffer[i]);
			var encodedLength = QPEncodedLength(buffer, i, charBytes);
			// When the next character would reach the budget, the pending bytes go out as a word
			// plus fold. The budget then resets to 72 - 12 - 3 = 57, and continue retries the same
			// character without advancing i.
			if (encodeBytes + encodedLength >= maxEncoded)
			{
				res.Append(header);
				res.Append((Slice) QuotedPrintable.Encode(bytes, 0, outIndex));
				res.Append(EncodedWordSuffix);
				res.Append(CrLfTab);

				maxEncoded = lineLength - wrapLength - CrLfTab.Length;
				encodeBytes = 0;
				outIndex = 0;

				continue;
			}

			// The i < bytesLen guard keeps a truncated sequence at the buffer's end from reading
			// past it.
			for (var j = 0; j < charBytes && i < bytesLen; j++)
			{
				bytes[outIndex++] = buffer[i++];
			}

			// encodeBytes stays below maxEncoded and every byte costs at least one, so for
			// non-negative length outIndex stays inside the 74-byte scratch buffer.
			encodeBytes += encodedLength;
		}

		// The last word gets no trailing fold.
		if (outIndex > 0)
		{
			res.Append(header);
			res.Append((Slice) QuotedPrintable.Encode(bytes, 0, outIndex));
			res.Append(EncodedWordSuffix);
		}

		return res.ToSlice();
	}

	/// <summary>
	/// Estimates quoted-printable output size for the budget. '?' and bytes outside the two
	/// printable ranges, including the one byte between them, cost three; the rest cost one. A
	/// two-byte UTF-8 character therefore costs 6.
	/// </summary>
	private static int QPEncodedLength(byte[] bytes, int start, int count)
	{
		var length = 0;
		var end = start + count;
		while (start < end)
		{
			var b = bytes[start++];
			if (b == '?')
			{
				length += 3;
			}
			else if (b >= 32 && b <= 60 || b >= 62 && b <= 126)
			{
				length++;
			}
			else
			{
				length += 3;
			}
		}

		return length;
	}

	private static Slice HeaderEncodeOtherBase64(int length, byte[] buffer, int size, string decCode)
	{
		var ms = new SliceBuilder();
		var header = HeaderPrefix(decCode, HeaderEncodingType.EncodingBase64);
		var wrapLength = header.Length + EncodedWordSuffix.Length;

		// The buffer is Base64-encoded once and the resulting text is cut into words afterwards.
		ms.Append((Slice) Base64.Encode(buffer, 0, buffer.Length, false, 76));

		var outbuf = ms.ToSlice();

		var outLen = outbuf.Length;
		var lineLength = 72;
		// The first chunk is shortened by the existing header text plus two. Later chunks are
		// shortened by the folding CRLF and tab. Every chunk also carries its own prefix and suffix.
		var used = length + 2 + wrapLength;
		var i = 0;
		var res = new SliceBuilder();
		while (outLen > 0)
		{
			// With a 15-byte prefix such as iso-8859-1's, wrapLength is 17. Length 9 gives a first
			// chunk of (72 - 28) / 4 * 4 = 44 characters, and later chunks (72 - 20) / 4 * 4 = 52,
			// never fewer than 4.
			var l = Math.Max(4, (lineLength - used) / 4 * 4);
			var count = outLen > l ? l : outLen;

			// Each chunk is a whole number of Base64 groups wrapped as its own encoded word, so a
			// CRLF and tab only fall between encoded words.
			res.Append(header);
			res.Append(outbuf.Substring(i, count));
			res.Append(EncodedWordSuffix);
			i += count;
			outLen -= count;
			if (outLen > 0)
				res.Append(CrLfTab);

			used = CrLfTab.Length + wrapLength;
		}

		return res.ToSlice();
	}

	private static Slice HeaderEncodeUTF8Base64(int length, byte[] buffer, int size)
	{
		var i = 0;
		var bytesLen = i + size;
		var lineLength = 72;
		var bytes = new byte[lineLength + 2];
		var header = HeaderPrefix("utf-8", HeaderEncodingType.EncodingBase64);
		var wrapLength = header.Length + EncodedWordSuffix.Length;
		var maxEncoded = lineLength - length - wrapLength - 2;
		var outIndex = 0;
		var res = new SliceBuilder();

		while (i < bytesLen)
		{
			var charBytes = UTF8GetCharSize(buffer[i]);
			// (n + 2) / 3 * 4 is the padded Base64 length of n bytes. With a budget of 49, 36
			// bytes (48 characters) fit, but a 37th makes 52, so the word is flushed first; lines
			// at 57 take 42 bytes.
			if ((outIndex + charBytes + 2) / 3 * 4 >= maxEncoded)
			{
				res.Append(header);
				res.Append((Slice) Base64.Encode(bytes, 0, outIndex, false, 76));
				res.Append(EncodedWordSuffix);
				res.Append(CrLfTab);

				maxEncoded = lineLength - wrapLength - CrLfTab.Length;
				outIndex = 0;

				continue;
			}

			for (var j = 0; j < charBytes && i < bytesLen; j++)
			{
				bytes[outIndex++] = buffer[i++];
			}
		}

		if (outIndex > 0)
		{
			res.Append(header);
			res.Append((Slice) Base64.Encode(bytes, 0, outIndex, false, 76));
			res.Append(EncodedWordSuffix);
		}

		return res.ToSlice();
	}

	/// <summary>
	/// True when the value plus the preceding length plus two exceeds 76, or any byte lies outside
	/// 32 to 126; for example, 66 bytes after 9 characters gives 77.
	/// </summary>
	private static bool RequireQP(int length, byte[] values)
	{
		if (values.Length + length + 2 > 76)
		{
			return true;
		}

		for (var i = 0; i < values.Length; i++)
		{
			var ch = values[i];
			if (ch < 32 || ch > 126)
			{
				return true;
			}
		}

		return false;
	}

	private static byte[] HeaderPrefix(string charset, HeaderEncodingType encoding)
	{
		if (encoding != HeaderEncodingType.EncodingBase64 &&
		    encoding != HeaderEncodingType.EncodingQuotedPrintable)
			throw new ArgumentException("Header encoding should be base64 or quoted-printable.",
				"headerEncoding");

		// B marks Base64 and Q quoted-printable; "=?utf-8?B?" is 10 bytes.
		var prefix = string.Format("=?{0}?{1}?",
			charset, encoding == HeaderEncodingType.EncodingBase64 ? 'B' : 'Q');
		return Encoding.UTF8.GetBytes(prefix);
	}

	private static int UTF8GetCharSize(byte b)
	{
		// 1-byte sequence: 000000000xxxxxxx = 0xxxxxxx
		if (b <= 0x7f)
		{
			return 1;
		}

		// 2-byte sequence: 00000yyyyyxxxxxx = 110yyyyy 10xxxxxx
		if (b >> 5 == 0x6)
		{
			return 2;
		}

		// 3-byte sequence: zzzzyyyyyyxxxxxx = 1110zzzz 10yyyyyy 10xxxxxx
		if (b >> 4 == 0xe)
		{
			return 3;
		}

		// 4-byte sequence: 000uuuuuzzzzyyyyyyxxxxxx = 11110uuu 10uuzzzz 10yyyyyy 10xxxxxx
		if (b >> 3 == 0x1e)
		{
			return 4;
		}

		// 5-byte sequence: 11111000 100000uu 10uuzzzz 10yyyyyy 10xxxxxx
		if (b >> 2 == 0x3e)
		{
			return 5;
		}

		// 6-byte sequence: 11111100 1000000u 10uuuzzz 10zzyyyy 10yyxxxx  10xxxxxx
		if (b >> 1 == 0x7e)
		{
			return 6;
		}

		// Continuation bytes and lead bytes matching no pattern count as 1, so callers always
		// advance.
		return 1;
	}

	public static string Decode(string from, string decCode, out string lastDecCode)
	{
		if (string.IsNullOrEmpty(from))
		{
			lastDecCode = "";
			return "";
		}

		var enco = Encoding.UTF8;
		try
		{
			// For an unknown decCode, UTF-8 is used and decCode is relabelled to match.
			enco = Encoding.GetEncoding(decCode);
		}
		catch
		{
			decCode = "utf-8";
		}

		// The string is turned back into bytes in that charset, so undecoded text round-trips when
		// read with it.
		var buffer = enco.GetBytes(from);
		return Decode(buffer, 0, buffer.Length, decCode, out lastDecCode);
	}

	public static string Decode(byte[] from, int offset, int count, string decCode, out string lastDecCode)
	{
		// From here on, outbuf holds raw bytes not yet converted and sb holds finished text.
		var values = MatchHead(from, offset, count);

		var outbuf = new SliceBuilder();
		var sb = new StringBuilder();

		var enco = Encoding.UTF8;
		try
		{
			enco = Encoding.GetEncoding(decCode);
		}
		catch
		{
			decCode = "utf-8";
		}

		var i = 0;
		int start;
		while ((start = values.IndexOf((Slice) "=?", i)) != -1)
		{
			// Text before a word is kept, except whitespace lying only between two words, which is
			// dropped; at i == 0 even blank text is kept.
			if (start > i && !(i > 0 && IsBlank(values, i, start)))
			{
				// Pending bytes, including earlier decoded word bytes, are converted together with
				// the current encoding.
				outbuf.Append(values.Substring(i, start - i));
				var buffer = outbuf.ToSlice().Bytes;
				sb.Append(enco.GetString(buffer, 0, buffer.Length));

				outbuf.Clear();
			}

			i = start;
			// Finds the charset's closing '?', then the letter's '?', then the terminator. For
			// "=?utf-8?Q?a?=" these are at 7, 9 and 11, giving header "=?utf-8?Q?a" and i = 13;
			// with no terminator the word runs to the end.
			var end = values.IndexOf((Slice) "?", i + 2);
			if (end != -1)
			{
				var next = end + 1;
				end = values.IndexOf((Slice) "?", next);
				if (end != -1)
					next = end + 1;

				end = values.IndexOf((Slice) "?=", next);
			}

			var header = end != -1
				? values.Substring(i, end - i)
				: values.Substring(i);
			i = end != -1 ? end + 2 : values.Length;

			var decoded = DecodeHeader(header, out var headerDecCode);
			// Must run before the append. A charset change flushes earlier bytes with the old
			// encoding, while same-charset words keep accumulating, so a character split across
			// adjacent words still decodes whole.
			DecodeEncodedWords(ref enco, ref decCode, sb, outbuf, headerDecCode);

			outbuf.Append(decoded);
		}

		if (i < values.Length)
		{
			// DecodeHeader returns trailing text unchanged when it lacks the '?' markers.
			var tail = DecodeHeader(values.Substring(i), out var tailDecCode);
			DecodeEncodedWords(ref enco, ref decCode, sb, outbuf, tailDecCode);
			outbuf.Append(tail);
		}

		if (outbuf.Length > 0)
		{
			var buffer = outbuf.ToSlice().Bytes;
			sb.Append(enco.GetString(buffer, 0, buffer.Length));
		}

		// Reports the charset last in use: the caller's, or the last word's.
		lastDecCode = decCode;
		return sb.ToString();
	}

	/// <summary>
	/// True when every byte from start up to end is a space or a tab.
	/// </summary>
	private static bool IsBlank(Slice text, int start, int end)
	{
		for (int i = start; i < end; i++)
		{
			if (text[i] != 32 && text[i] != 9)
			{
				return false;
			}
		}
		return true;
	}

	private static void DecodeEncodedWords(ref Encoding enco, ref string decCode, StringBuilder sb,
		SliceBuilder outbuf, string headerDecCode)
	{
		// Plain text carries no charset and leaves the current encoding alone.
		if (string.IsNullOrEmpty(headerDecCode))
		{
			return;
		}

		if (string.Compare(headerDecCode, decCode, true) != 0)
		{
			var temp = outbuf.ToSlice().Bytes;
			sb.Append(enco.GetString(temp, 0, temp.Length));

			outbuf.Clear();

			// An unknown charset keeps both the old encoding and decCode, so a later word naming
			// it flushes again.
			try
			{
				enco = Encoding.GetEncoding(headerDecCode);
				decCode = headerDecCode;
			}
			catch { }
		}
	}

	/// <summary>
	/// Input starts at the opening marker and excludes the terminator. For "=?utf-8?B?SGk", the
	/// charset is "utf-8", the letter is B and the payload is "SGk".
	/// </summary>
	private static Slice DecodeHeader(Slice from, out string decCode)
	{
		decCode = "";
		var start = 0;
		var end = from.IndexOf((byte) '?', start);
		if (end == -1)
			return from;

		end++;
		start = end;
		end = from.IndexOf((byte) '?', start);
		if (end == -1)
			return from;

		decCode = from.Substring(start, end - start).ToString();

		end++;
		start = end;
		// A missing letter or second '?' returns the input raw, though decCode may already hold
		// the charset.
		if (from.Length - start < 2)
			return from;

		if (from[start + 1] != '?')
			return from;

		var c = from[start];

		// base64
		if (c == 'b' || c == 'B')
		{
			return Base64.Decode(from.Bytes, start + 2, from.Length - start - 2);
		}

		// quoted-printable
		if (c == 'q' || c == 'Q')
		{
			return QuotedPrintable.Decode(from.Bytes, start + 2, from.Length - start - 2);
		}

		// no encoding
		return from.Substring(start + 2);
	}

	private static Slice MatchHead(byte[] buffer, int offset, int count)
	{
		var linearArray = new Slice(buffer, offset, count)
			.Split(10, true);

		// Empty input gives an empty result.
		if (linearArray.Length == 0)
			return new Slice();

		var code = new SliceBuilder();
		var dropFold = false;
		// Every line but the last is trimmed at the end, and also at the start after a fold
		// between two encoded words.
		for (var i = 0; i < linearArray.Length - 1; i++)
		{
			var line = linearArray[i].TrimEnd();
			if (dropFold)
				line = TrimFoldStart(line);
			code.Append(line);
			// A space joins two lines only when neither holds an encoded word; otherwise the next
			// line's own leading whitespace, if kept, separates them.
			if (line.IndexOf((Slice) "=?") == -1 && linearArray[i + 1].IndexOf((Slice) "=?") == -1)
				code.Append((byte) ' ');
			// Set when this line ends a word and the next, after fold whitespace, starts one, so
			// "?=" followed by " =?" joins with no gap.
			dropFold = line.Length >= 2 && line.IndexOf((Slice) "?=", line.Length - 2) != -1 &&
			           TrimFoldStart(linearArray[i + 1]).IndexOf((Slice) "=?") == 0;
		}

		var last = linearArray[linearArray.Length - 1].TrimEnd();
		code.Append(dropFold ? TrimFoldStart(last) : last);
		return code.ToSlice();
	}

	private static Slice TrimFoldStart(Slice line)
	{
		var k = 0;
		while (k < line.Length && (line[k] == ' ' || line[k] == '\t'))
			k++;
		return line.Substring(k);
	}
}
