/// <summary>
/// Gathers static helpers for mail text: decoding uuencoded bytes, reading text from a file or a
/// web response, building message and content identifiers from the host name, joining URLs,
/// wrapping long lines, and pulling header fields and parameters out of a zxwdieto byte cursor. The
/// header readers move that cursor across CR and LF bytes and treat a line that starts with a space
/// or tab as a continuation of the previous field. CreateMessageId, CreateContentId and
/// GetFullHostName all build on GetHostName. IsValidKey applies cheap length and flag checks before
/// handing the key to VerifyKey. The static constructor fills the private byte and text fields
/// once, before first use of the class.
/// </summary>
internal sealed class MailUtility
{
	public static int LineLength = 76;

	public static string DefaultTextA = xwdievd.zyxyxwot(13670);

	public static string DefaultTextB = xwdievd.zyxyxwot(13666);

	private static readonly byte[] encodedBytes;

	private static string decodedTextA;

	private static string decodedTextB;

	private static string decodedTextC;

	private static string decodedTextD;

	/// <summary>
	/// The bytes are turned into text with Encoding.Default, so the result depends on the
	/// platform's default encoding; FromBase64String throws FormatException on malformed input.
	/// </summary>
	internal static string DecodeBase64(string value)
	{
		byte[] bytes = System.Convert.FromBase64String(value);
		return System.Text.Encoding.Default.GetString(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// The cheap rejections come first: a disabled flag, an empty key or one longer than 2006
	/// characters returns false without calling VerifyKey. A null key throws at key.Length.
	/// </summary>
	internal static bool IsValidKey(string key, string owner, bool enabled)
	{
		if (!enabled)
		{
			return false;
		}
		if (key.Length > 2006)
		{
			return false;
		}
		if (key.Length == 0)
		{
			return false;
		}
		return VerifyKey(key, owner, enabled);
	}

	/// <summary>
	/// Only the key reaches zxwdieuh.zpsmhiyb; owner and enabled are not used here.
	/// </summary>
	internal static bool VerifyKey(string key, string owner, bool enabled)
	{
		return zxwdieuh.zpsmhiyb(key);
	}

	/// <summary>
	/// The key goes to zpsmhixx on a new zxwdieuh instance, and false is returned whatever that
	/// call does; type is not used.
	/// </summary>
	internal static bool LoadKey(string key, System.Type type)
	{
		zxwdieuh keyReader = new zxwdieuh();
		keyReader.zpsmhixx(key);
		return false;
	}

	/// <summary>
	/// Decodes the uuencoded bytes data[offset..offset+length) and returns how many bytes they
	/// yield. A null output only counts, so one call can size a buffer and a second fill it; a
	/// non-null output must be large enough or the writes throw. Zero length returns 0.
	/// </summary>
	public static int UudecodeBytes(byte[] data, int offset, int length, ref byte[] output)
	{
		int count = 0;
		if (length == 0)
		{
			return count;
		}
		int lineLength = 0;
		int remaining = 0;
		int index = 0;
		// The loop compares the positions (zkjjufob) of cursor and end, where end is taken from
		// zynnooij of the cursor and moved on by length.
		zxwdieto cursor = (zxwdieto)data;
		cursor += offset;
		zxwdieto end = cursor.zynnooij();
		end += length;
		while (cursor.zkjjufob < end.zkjjufob)
		{
			// Each outer pass collects up to four 6-bit values; if the inner loop stops early, the
			// unused slots stay 0.
			byte[] group = new byte[4];
			index = 0;
			do
			{
				byte value = cursor.zynnooig();
				cursor++;
				// A backquote (96) is a zero digit just like a space, so it is mapped to 32 and
				// the subtraction below gives 0.
				if (value == 96)
				{
					value = 32;
				}
				else if (value == 13 || value == 10)
				{
					// This skips the LF that follows a CR so that a CRLF pair is consumed
					// together.
					if (value == 13 && cursor < end && cursor.zynnooig() == 10)
					{
						cursor++;
					}
					// A line break stops decoding at the end of the data or at a NUL byte;
					// otherwise lineLength is reset so the next character is read as the new
					// line's length prefix.
					if (!(cursor < end) || cursor.zynnooig() == 0)
					{
						break;
					}
					lineLength = 0;
				}
				else if (value == 0)
				{
					break;
				}
				// Spaces before a length prefix are skipped. The first character of a line, minus
				// 32, is its byte count: 'M' (77) gives 45.
				if (value > 32 || lineLength > 0)
				{
					value -= 32;
					if (lineLength == 0)
					{
						lineLength = value;
						remaining = value;
					}
					else
					{
						group[index] = value;
						index++;
					}
				}
			}
			while (cursor < end && index < 4);
			// At most three bytes per group, and never more than the line still owes; a line of
			// length 4 yields 3 and then 1.
			int bytes = System.Math.Min(remaining, 3);
			if (output != null)
			{
				// Four 6-bit values pack into three bytes, with the byte casts dropping high bits.
				// For 16,54,5,52: 16<<2 + 54>>4 = 67 'C'; (864 + 1) & 255 = 97 'a'; (320 + 52) &
				// 255 = 116 't'.
				if (bytes > 0) output[count] = (byte)((group[0] << 2) + (group[1] >> 4));
				if (bytes > 1) output[count + 1] = (byte)((group[1] << 4) + (group[2] >> 2));
				if (bytes > 2) output[count + 2] = (byte)((group[2] << 6) + group[3]);
			}
			// The count grows by at most three per group, limited by the bytes still left in
			// the line as given by its length prefix.
			count += bytes;
			remaining -= bytes;
		}
		return count;
	}

	/// <summary>
	/// A path that starts with the prefix text, compared without regard to case, is fetched with
	/// WebRequest; any other path is read as a local file.
	/// </summary>
	public static string ReadAllText(string path, System.Text.Encoding encoding)
	{
		string text = xwdievd.zyxyxwot(15199);
		if (string.Compare(path, 0, text, 0, text.Length, ignoreCase: true) == 0)
		{
			System.Net.WebResponse response = System.Net.WebRequest.Create(path).GetResponse();
			System.IO.Stream responseStream = response.GetResponseStream();
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			byte[] array = new byte[512];
			int num = 0;
			System.Text.Decoder decoder = encoding.GetDecoder();
			// GetMaxCharCount of the 512-byte chunk size guarantees that every chunk's characters
			// fit, and the Decoder keeps multi-byte sequences that are split across chunk
			// boundaries.
			char[] chars = new char[encoding.GetMaxCharCount(array.Length)];
			while ((num = responseStream.Read(array, 0, array.Length)) > 0)
			{
				int charCount = decoder.GetChars(array, 0, num, chars, 0);
				stringBuilder.Append(chars, 0, charCount);
			}
			// The flush call with no input emits any bytes the decoder still holds from the last
			// chunk.
			int rest = decoder.GetChars(array, 0, 0, chars, 0, true);
			stringBuilder.Append(chars, 0, rest);
			responseStream.Close();
			response.Close();
			return stringBuilder.ToString();
		}
		using (System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
		{
			// The whole file is read into one buffer sized from the stream length and decoded in a
			// single call.
			byte[] array2 = new byte[fileStream.Length];
			fileStream.Read(array2, 0, (int)fileStream.Length);
			return encoding.GetString(array2, 0, array2.Length);
		}
	}

	/// <summary>
	/// Formats value and index, passes the result through zxwdietx.zmrelvxe, and replaces the three
	/// characters at position 24 with the formatted index. MailStyle.None keeps the text as is,
	/// OutlookExpressStyle patches fixed positions and cuts to 30 characters, OutlookStyle cuts to
	/// 28 and maps digits to letters, and any other style returns an empty string.
	/// </summary>
	public static string CreateMessageId(string hostName, EASendMail.MailStyle style, long value, int index)
	{
		string text = (string.IsNullOrEmpty(hostName) ? GetHostName() : hostName);
		string text2 = string.Format(xwdievd.zyxyxwot(14400), value, index);
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(zxwdietx.zmrelvxe(text2));
		// The text from zmrelvxe needs at least 27 characters here, and at least 30 for the
		// Outlook Express branch, or Remove throws.
		stringBuilder.Remove(24, 3);
		stringBuilder.Insert(24, index.ToString(xwdievd.zyxyxwot(14511)));
		if (style == EASendMail.MailStyle.None)
		{
			return string.Format(xwdievd.zyxyxwot(14407), stringBuilder.ToString(), text);
		}
		if (style == EASendMail.MailStyle.OutlookExpressStyle)
		{
			stringBuilder[0] = '0';
			stringBuilder[1] = '0';
			stringBuilder[12] = '$';
			stringBuilder[21] = '$';
			stringBuilder[22] = '0';
			stringBuilder[23] = '0';
			stringBuilder.Remove(30, stringBuilder.Length - 30);
			return string.Format(xwdievd.zyxyxwot(14407), stringBuilder.ToString(), text);
		}
		if (style == EASendMail.MailStyle.OutlookStyle)
		{
			stringBuilder.Remove(28, stringBuilder.Length - 28);
			string text3 = stringBuilder.ToString();
			stringBuilder.Remove(0, stringBuilder.Length);
			int num = 0;
			while (num < text3.Length)
			{
				// The digits 0 to 9 become g to p before upper-casing: '3' (51) gives 103 + 3 =
				// 106 'j', which becomes 'J'.
				int num2 = text3[num];
				if (num2 >= 48 && num2 <= 57)
				{
					num2 = 103 + num2 - 48;
				}
				stringBuilder.Append(System.Convert.ToChar(num2));
				num++;
			}
			return string.Format(xwdievd.zyxyxwot(14385), stringBuilder.ToString().ToUpper(), text);
		}
		return "";
	}

	/// <summary>
	/// The machine name is cut to 64 characters, passed through zxwdieuc.zcohqdta and trimmed; an
	/// empty result falls back to the default. The empty catch returns whatever text held when an
	/// exception was thrown.
	/// </summary>
	public static string GetHostName()
	{
		string text = xwdievd.zyxyxwot(14599);
		try
		{
			text = System.Environment.MachineName;
			if (text.Length > 64)
			{
				text = text.Substring(0, 64);
			}
			text = zxwdieuc.zcohqdta(text, b7To5: true).Trim(xwdievd.zyxyxwot(16075).ToCharArray());
			if (text.Length == 0)
			{
				text = xwdievd.zyxyxwot(14599);
			}
		}
		catch
		{
		}
		return text;
	}

	public static string GetFullHostName()
	{
		string text = GetHostName();
		// The suffix is added only when the host name lacks the searched text, so it is never
		// appended twice.
		if (text.IndexOf(xwdievd.zyxyxwot(16050)) == -1)
		{
			text += xwdievd.zyxyxwot(16036);
		}
		return text;
	}

	public static string CreateContentId(EASendMail.MailStyle style, int index)
	{
		string text = GetHostName().ToUpper();
		System.DateTime now = System.DateTime.Now;
		// The cast keeps the low 32 bits of the tick count; two calls in the same tick differ only
		// by index.
		uint num = (uint)now.Ticks;
		return string.Format(xwdievd.zyxyxwot(16028), num, index.ToString(xwdievd.zyxyxwot(16008)), text);
	}

	/// <summary>
	/// A url containing the marker text is returned unchanged. A url that starts with one of the
	/// trim characters is treated as root-relative, and the base is cut back to the part that
	/// follows either recognised prefix, up to the first separator after it. The two parts are then
	/// joined without doubled separators, using one of two formats depending on whether the base
	/// contains '/'.
	/// </summary>
	public static string CombineUrl(string url, string baseUrl)
	{
		if (url.IndexOf(xwdievd.zyxyxwot(16012)) != -1)
		{
			return url;
		}
		char[] trimChars = xwdievd.zyxyxwot(16007).ToCharArray();
		string text = baseUrl.TrimEnd(trimChars);
		if (url.IndexOfAny(trimChars) == 0)
		{
			int length;
			if (string.Compare(text, 0, xwdievd.zyxyxwot(15997), 0, xwdievd.zyxyxwot(15997).Length, ignoreCase: true) == 0)
			{
				length = text.IndexOfAny(trimChars, xwdievd.zyxyxwot(15997).Length);
				if (length != -1)
				{
					text = text.Substring(0, length);
				}
			}
			else if (string.Compare(text, 0, xwdievd.zyxyxwot(15989), 0, xwdievd.zyxyxwot(15989).Length, ignoreCase: true) == 0)
			{
				length = text.IndexOfAny(trimChars, xwdievd.zyxyxwot(15989).Length);
				if (length != -1)
				{
					text = text.Substring(0, length);
				}
			}
		}
		string text2 = url.TrimStart(trimChars);
		if (text.IndexOf('/') != -1)
		{
			return string.Format(xwdievd.zyxyxwot(15982), text, text2);
		}
		return string.Format(xwdievd.zyxyxwot(15947), text, text2);
	}

	public static string GetTransferEncodingName(EASendMail.TransferEncodingType encodingType)
	{
		// Both 8-bit variants share one name, and any unmapped value falls back to the 7-bit name.
		return encodingType switch
		{
			EASendMail.TransferEncodingType.Encoding7bit => xwdievd.zyxyxwot(16178), 
			EASendMail.TransferEncodingType.EncodingBase64 => xwdievd.zyxyxwot(15566), 
			EASendMail.TransferEncodingType.EncodingQuotedPrintable => xwdievd.zyxyxwot(15536), 
			EASendMail.TransferEncodingType.Encoding8bit => xwdievd.zyxyxwot(15521), 
			EASendMail.TransferEncodingType.Encoding8bitNoWrap => xwdievd.zyxyxwot(15521), 
			_ => xwdievd.zyxyxwot(16178), 
		};
	}

	/// <summary>
	/// Null gives an empty string and line lengths below 10 are raised to 10. Each window of
	/// lineLength characters is copied past any marker text inside it, which moves the start; a
	/// window that is still full breaks after its last space, tab, ';', ',', '?' or '!', or at its
	/// end if there is none. With 10 and "aaaa bbbbbbbbbbb" the output starts with "aaaa " and a
	/// break, and the scan continues at index 5.
	/// </summary>
	public static string WrapText(string value, int lineLength, string lineBreak)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		if (value == null)
		{
			return stringBuilder.ToString();
		}
		string text = lineBreak ?? xwdievd.zyxyxwot(15505);
		if (lineLength < 10)
		{
			lineLength = 10;
		}
		char[] array = new char[6] { ' ', '\t', ';', ',', '?', '!' };
		int num = 0;
		while (num < value.Length)
		{
			if (value.Length - num < lineLength)
			{
				stringBuilder.Append(value.Substring(num));
				break;
			}
			string text2 = value.Substring(num, lineLength);
			int num2;
			while ((num2 = text2.IndexOf(xwdievd.zyxyxwot(15392))) != -1)
			{
				stringBuilder.Append(text2.Substring(0, num2 + 1));
				text2 = text2.Substring(num2 + 1);
				num += num2 + 1;
			}
			// A window that has shrunk is not emitted; the loop takes a fresh window starting at
			// the new num.
			if (text2.Length >= lineLength)
			{
				if (num + text2.Length < value.Length - 1)
				{
					// If the character at num + text2.Length + 1 is CR or LF, the window is
					// appended without an inserted break.
					if (value[num + text2.Length + 1] == '\r' || value[num + text2.Length + 1] == '\n')
					{
						stringBuilder.Append(text2);
						num += text2.Length;
						continue;
					}
				}
				num2 = text2.LastIndexOfAny(array);
				if (num2 != -1)
				{
					stringBuilder.Append(text2.Substring(0, num2 + 1));
					stringBuilder.Append(text);
					num += num2 + 1;
				}
				else
				{
					stringBuilder.Append(text2);
					stringBuilder.Append(text);
					num += text2.Length;
				}
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Returns the trimmed text after the last backslash or slash, so "C:\docs\a.txt " gives
	/// "a.txt"; a null path throws.
	/// </summary>
	public static string GetFileName(string path)
	{
		string result = "";
		char[] array = new char[2] { '\\', '/' };
		int num;
		if (path.Length != 0)
		{
			num = path.LastIndexOfAny(array);
			if (num != -1)
			{
				result = path.Substring(num + 1).Trim();
				return result;
			}
		}
		result = path.Trim();
		return result;
	}

	/// <summary>
	/// The value is the text before the first ';' (59), or the whole header if there is none,
	/// trimmed; it returns false with an empty value when zynnooid is true.
	/// </summary>
	public static bool GetHeaderValue(zxwdieto header, ref string value)
	{
		value = "";
		if (header.zynnooid())
		{
			return false;
		}
		zxwdieto separator = header.zynnooin(59);
		if (separator == null)
		{
			value = header.ToString();
		}
		else
		{
			value = header.zynnoojf(separator - header);
		}
		value = value.Trim(xwdievd.zyxyxwot(15838).ToCharArray());
		return true;
	}

	/// <summary>
	/// Each ';' starts a candidate: separators and whitespace are skipped, the name must match and
	/// then be followed by optional whitespace and '='. A value that opens with '"' ends at the
	/// closing quote, otherwise at the next ';'. With name charset, "text/plain; charset=\"utf-8\""
	/// gives utf-8.
	/// </summary>
	public static bool GetHeaderParameter(zxwdieto header, string name, ref string value)
	{
		value = "";
		if (header.zynnooid() || name.Length == 0)
		{
			return false;
		}
		zxwdieto cursor = header.zynnooij();
		if (cursor.zkjjufoe == 0)
		{
			return false;
		}
		while ((cursor = cursor.zynnooin(59)) != null)
		{
			while (cursor.zkjjufoc == 59 || cursor.zkjjufoc == 32 || cursor.zkjjufoc == 9 || cursor.zkjjufoc == 13 || cursor.zkjjufoc == 10)
			{
				cursor++;
			}
			if (cursor.zkjjufnz)
			{
				return false;
			}
			if (zxwdieto.zynnoojb(cursor, name, name.Length) != 0)
			{
				continue;
			}
			cursor += name.Length;
			while (cursor.zkjjufoc == 32 || cursor.zkjjufoc == 9 || cursor.zkjjufoc == 13 || cursor.zkjjufoc == 10)
			{
				cursor++;
			}
			if (cursor.zkjjufnz)
			{
				return false;
			}
			if (cursor.zkjjufoc != 61)
			{
				continue;
			}
			cursor++;
			while (cursor.zkjjufoc == 32 || cursor.zkjjufoc == 9 || cursor.zkjjufoc == 13 || cursor.zkjjufoc == 10)
			{
				cursor++;
			}
			if (cursor.zkjjufnz)
			{
				// A matched name with nothing after '=' returns true with an empty value.
				return true;
			}
			byte terminator = 59;
			if (cursor.zkjjufoc == 34)
			{
				cursor++;
				terminator = 34;
			}
			zxwdieto end = cursor.zynnooin(terminator);
			if (end == null)
			{
				value = cursor.ToString();
			}
			else
			{
				value = cursor.zynnoojf(end - cursor);
			}
			value = value.Trim(xwdievd.zyxyxwot(15808).ToCharArray());
			return true;
		}
		return false;
	}

	/// <summary>
	/// Walks the lines to the field with zero-based number index, taking the name as the text
	/// before ':' (58). Lines that start with a space or tab count as continuations and are
	/// skipped, and a line that matches the stop text ends the search with false.
	/// </summary>
	public static bool GetHeaderAt(zxwdieto header, ref string name, ref string value, int index, ref int length)
	{
		zxwdieto cursor = header.zynnooij();
		int count = 0;
		bool first = true;
		value = "";
		name = "";
		if (cursor.zynnooid())
		{
			return false;
		}
		if (cursor.zkjjufoe == 0)
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (cursor.zkjjufnz)
				{
					return false;
				}
				cursor = cursor.zynnooin(10);
				if (cursor == null)
				{
					return false;
				}
			}
			first = false;
			if (cursor.zkjjufoc == 10)
			{
				cursor++;
				if (cursor.zkjjufoc == 32 || cursor.zkjjufoc == 9)
				{
					continue;
				}
				if (zxwdieto.zynnoojb(cursor, xwdievd.zyxyxwot(12866), xwdievd.zyxyxwot(12866).Length) == 0)
				{
					return false;
				}
			}
			zxwdieto colon = cursor.zynnooin(58);
			if (colon == null)
			{
				cursor++;
				continue;
			}
			name = cursor.zynnoojf(colon - cursor);
			cursor = colon.zynnooij();
			if (cursor.zkjjufoc != 58)
			{
				continue;
			}
			cursor++;
			if (count == index)
			{
				break;
			}
			count++;
		}
		zxwdieto lineStart = cursor.zynnooij();
		while (true)
		{
			zxwdieto nextLine = lineStart.zynnooin(10);
			if (nextLine == null)
			{
				value = cursor.ToString();
				break;
			}
			nextLine++;
			if (nextLine.zkjjufoc != 32 && nextLine.zkjjufoc != 9)
			{
				value = cursor.zynnoojf(nextLine - cursor);
				break;
			}
			lineStart = nextLine.zynnooij();
		}
		// length counts from the header start to the end of the raw value, before trimming, so a
		// caller can cut the whole field out.
		length = cursor - header + value.Length;
		name = name.Trim(xwdievd.zyxyxwot(14109).ToCharArray());
		value = value.Trim(xwdievd.zyxyxwot(14109).ToCharArray());
		return true;
	}

	/// <summary>
	/// Matches by name instead of by number. The name must be followed directly by ':', so Subject
	/// does not match Subject-X. A line that starts with CR or LF is the blank line that ends the
	/// header block, and the search stops there.
	/// </summary>
	public static bool FindHeader(zxwdieto header, string name, ref string value, ref int start, ref int length)
	{
		bool first = true;
		zxwdieto cursor = header.zynnooij();
		value = "";
		if (name.Length == 0)
		{
			return false;
		}
		if (cursor.zynnooid())
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (cursor.zkjjufnz)
				{
					return false;
				}
				cursor = cursor.zynnooiq();
				if (cursor == null)
				{
					return false;
				}
				if (cursor.zkjjufoc == 32 || cursor.zkjjufoc == 9)
				{
					continue;
				}
				if (cursor.zkjjufoc == 13 || cursor.zkjjufoc == 10)
				{
					return false;
				}
			}
			first = false;
			if (zxwdieto.zynnoojb(cursor, name, name.Length) != 0)
			{
				continue;
			}
			// start records where the matched name begins, even if the ':' check below rejects it
			// and the search moves on.
			start = cursor.zkjjufob;
			cursor += name.Length;
			if (cursor.zkjjufoc != 58)
			{
				continue;
			}
			cursor++;
			break;
		}
		zxwdieto lineStart = cursor.zynnooij();
		while (true)
		{
			zxwdieto nextLine = lineStart.zynnooiq();
			if (nextLine == null)
			{
				value = cursor.ToString();
				break;
			}
			if (nextLine.zkjjufoc != 32 && nextLine.zkjjufoc != 9)
			{
				value = cursor.zynnoojf(nextLine - cursor);
				break;
			}
			lineStart = nextLine.zynnooij();
		}
		length = cursor - header + value.Length;
		value = value.Trim(xwdievd.zyxyxwot(13499).ToCharArray());
		return true;
	}

	public static string GetDefaultText()
	{
		return xwdievd.zyxyxwot(13805);
	}

	/// <summary>
	/// Runs once before first use of the class; a malformed encoded value makes DecodeBase64 throw,
	/// and the class then fails to initialize.
	/// </summary>
	static MailUtility()
	{
		encodedBytes = System.Text.Encoding.Default.GetBytes(xwdievd.zyxyxwot(13788));
		decodedTextA = DecodeBase64(xwdievd.zyxyxwot(13725));
		decodedTextB = DecodeBase64(xwdievd.zyxyxwot(10979));
		decodedTextC = DecodeBase64(xwdievd.zyxyxwot(13614));
		decodedTextD = DecodeBase64(xwdievd.zyxyxwot(13657));
	}
}
