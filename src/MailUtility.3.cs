/// <summary>
/// Provides static helpers for building and parsing mail. The static constructor fills the static
/// fields once, before first use. CheckCode screens its input and then hands it to VerifyCode.
/// UUDecode turns UU-encoded byte ranges into raw bytes, and ReadAllText loads text either from a
/// web response or from a file. Message and unique ids are built from the machine name, ticks and a
/// sequence number. The header readers walk zdblaaze values, splitting on LF (10), ':' (58), ';'
/// (59) and '"' (34), and they leave the value empty whenever they return false.
/// </summary>
internal sealed class MailUtility
{
	public static int MaxLineLength = 76;
	public static string FirstSetting;
	public static string SecondSetting;
	private static readonly byte[] SettingBytes;
	private static string FirstDecoded;
	private static string SecondDecoded;
	private static string ThirdDecoded;
	private static string FourthDecoded;
	/// <summary>
	/// Runs once per application domain; if any argument passed to DecodeBase64String is not valid
	/// Base64, the FormatException makes the type initializer fail, and every member of the class
	/// then throws TypeInitializationException.
	/// </summary>
	static MailUtility()
	{
		MailUtility.FirstSetting = dblabat.zxaaqwex(15091);
		MailUtility.SecondSetting = dblabat.zxaaqwex(9870);
		// Encoding.Default depends on the platform (the ANSI code page on .NET Framework, UTF-8 on
		// .NET Core), so these bytes can differ between runtimes.
		MailUtility.SettingBytes = System.Text.Encoding.Default.GetBytes(dblabat.zxaaqwex(9092));
		MailUtility.FirstDecoded = MailUtility.DecodeBase64String(dblabat.zxaaqwex(8730));
		MailUtility.SecondDecoded = MailUtility.DecodeBase64String(dblabat.zxaaqwex(9157));
		MailUtility.ThirdDecoded = MailUtility.DecodeBase64String(dblabat.zxaaqwex(8783));
		MailUtility.FourthDecoded = MailUtility.DecodeBase64String(dblabat.zxaaqwex(8741));
	}
	/// <summary>
	/// Base64 text becomes bytes, which Encoding.Default then reads as text; invalid Base64 throws
	/// FormatException, and null throws ArgumentNullException.
	/// </summary>
	internal static string DecodeBase64String(string encoded)
	{
		byte[] array = System.Convert.FromBase64String(encoded);
		return System.Text.Encoding.Default.GetString(array, 0, array.Length);
	}
	/// <summary>
	/// Returns false without calling VerifyCode when the check is disabled, when code is empty or
	/// when it is longer than 2006 characters; a null code with enabled set throws
	/// NullReferenceException at the length check.
	/// </summary>
	internal static bool CheckCode(string code, string name, bool enabled)
	{
		if (!enabled)
		{
			return false;
		}
		if (code.Length > 2006)
		{
			return false;
		}
		if (code.Length == 0)
		{
			return false;
		}
		return MailUtility.VerifyCode(code, name, enabled);
	}
	internal static bool VerifyCode(string code, string name, bool enabled)
	{
		return zdblaazx.zaiajxpz(code);
	}
	internal static bool LoadCode(string code, System.Type type)
	{
		zdblaazx validator = new zdblaazx();
		validator.zaiajxpv(code);
		return false;
	}
	/// <summary>
	/// Decodes UU data from data[offset, offset+count) and returns the number of bytes produced.
	/// The first character of each line, minus 32, gives that line's decoded byte count; for
	/// example, 'M' (77) gives 45, which is 15 groups. Each further character, minus 32, carries
	/// six bits, and four of them yield up to three bytes. A backtick (96) stands for zero. Space
	/// and a leading backtick are skipped until a length character is seen. CR or LF reset the
	/// line.
	/// </summary>
	public static int UUDecode(byte[] data, int offset, int count, ref byte[] output)
	{
		int result = 0;
		if (count == 0)
		{
			return result;
		}
		int lineLength = 0;
		int remaining = 0;
		int filled = 0;
		// end is taken from current with zddojasp and moved count positions on, and the outer loop
		// stops when the zuujpxih values of the two meet.
		zdblaaze current = (zdblaaze)data;
		current += offset;
		zdblaaze end = current.zddojasp();
		end += count;
		while (current.zuujpxih != end.zuujpxih)
		{
			// A new zeroed array for each group means slots left unfilled at a line or data end
			// count as zero bits.
			byte[] array = new byte[4];
			filled = 0;
			do
			{
				byte value = current.zddojasm();
				current++;
				if (value == 96)
				{
					value = 32;
				}
				else if (value == 13 || value == 10)
				{
					// Skips the LF of a CRLF pair, so the pair is taken as a single line end; a
					// zero byte right after it ends the group.
					if (value == 13 && current < end && current.zddojasm() == 10)
					{
						current++;
					}
					if (current < end && current.zddojasm() == 0)
					{
						break;
					}
					lineLength = 0;
				}
				else if (value == 0)
				{
					break;
				}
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
						array[filled] = value;
						filled++;
					}
				}
			}
			while (current < end && filled < 4);
			// Worked example with six-bit values 19, 22, 5 and 20: (19<<2)+(22>>4)=77,
			// (22<<4)+(5>>2)=353, which the byte cast cuts to 97, and (5<<6)+20=340, which it cuts
			// to 84. A line whose length character gives 4 produces 3 bytes, then 1.
			int bytes = System.Math.Min(remaining, 3);
			if (output != null)
			{
				if (bytes > 0) output[result] = (byte)((array[0] << 2) + (array[1] >> 4));
				if (bytes > 1) output[result + 1] = (byte)((array[1] << 4) + (array[2] >> 2));
				if (bytes > 2) output[result + 2] = (byte)((array[2] << 6) + array[3]);
			}
			// The count grows by at most three per group even when output is null, so a call with
			// a null buffer returns the size needed; it is limited by the bytes still left in the
			// line as given by its length character.
			result += bytes;
			remaining -= bytes;
		}
		return result;
	}
	/// <summary>
	/// Sources starting with the prefix from zxaaqwex(13457), compared ignoring case, are fetched
	/// through WebRequest; any other source is opened as a file path.
	/// </summary>
	public static string ReadAllText(string source, System.Text.Encoding encoding)
	{
		string prefix = dblabat.zxaaqwex(13457);
		if (string.Compare(source, 0, prefix, 0, prefix.Length, true) == 0)
		{
			System.Net.WebResponse response = System.Net.WebRequest.Create(source).GetResponse();
			System.IO.Stream stream = response.GetResponseStream();
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			byte[] array = new byte[512];
			int num = 0;
			// The Decoder keeps state between reads, so a multi-byte character split across two
			// 512-byte reads is still decoded whole. The chars buffer is sized by GetMaxCharCount,
			// so one read can never overflow it.
			System.Text.Decoder decoder = encoding.GetDecoder();
			char[] chars = new char[encoding.GetMaxCharCount(array.Length)];
			while ((num = stream.Read(array, 0, array.Length)) > 0)
			{
				int charCount = decoder.GetChars(array, 0, num, chars, 0);
				stringBuilder.Append(chars, 0, charCount);
			}
			// The flushing call with zero bytes emits any character still held in the decoder at
			// the end of the stream.
			int tailCount = decoder.GetChars(array, 0, 0, chars, 0, true);
			stringBuilder.Append(chars, 0, tailCount);
			stream.Close();
			response.Close();
			return stringBuilder.ToString();
		}
		// FileShare.Read lets other readers open the file at the same time; the whole file is read
		// into one array sized by its length.
		System.IO.FileStream fileStream = new System.IO.FileStream(source, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
		byte[] array2 = new byte[fileStream.Length];
		fileStream.Read(array2, 0, (int)fileStream.Length);
		fileStream.Close();
		return encoding.GetString(array2, 0, array2.Length);
	}
	/// <summary>
	/// A null or empty host falls back to GetMachineName. The formatted ticks and sequence are
	/// passed through zdblaazn.zyrtomtc, and characters 24 to 26 of that result are replaced by the
	/// formatted sequence, so the result must be at least 27 characters long or Remove throws. The
	/// style then picks the final shape, and any style not handled here returns an empty string.
	/// </summary>
	public static string CreateMessageId(string host, EASendMail.MailStyle style, long ticks, int sequence)
	{
		string text = string.IsNullOrEmpty(host) ? MailUtility.GetMachineName() : host;
		string text2 = string.Format(dblabat.zxaaqwex(13727), ticks, sequence);
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		sb.Append(zdblaazn.zyrtomtc(text2));
		string text3 = sequence.ToString(dblabat.zxaaqwex(13806));
		sb.Remove(24, 3);
		sb.Insert(24, text3);
		if (style == default(EASendMail.MailStyle))
		{
			return string.Format(dblabat.zxaaqwex(13809), sb.ToString(), text);
		}
		if (style == EASendMail.MailStyle.OutlookExpressStyle)
		{
			// Overwrites fixed positions and cuts the id to 30 characters, so after the insert the
			// builder must hold at least 30.
			sb[0] = '0';
			sb[1] = '0';
			sb[12] = '$';
			sb[21] = '$';
			sb[22] = '0';
			sb[23] = '0';
			sb.Remove(30, sb.Length - 30);
			return string.Format(dblabat.zxaaqwex(13809), sb.ToString(), text);
		}
		if (style == EASendMail.MailStyle.OutlookStyle)
		{
			// Keeps 28 characters, then rewrites each one before the upper-casing below.
			sb.Remove(28, sb.Length - 28);
			string text4 = sb.ToString();
			sb.Remove(0, sb.Length);
			for (int i = 0; i < text4.Length; i++)
			{
				int c = text4[i];
				if (c >= 48 && c <= 57)
				{
					// Maps digits '0' to '9' (48 to 57) onto 'g' to 'p' (103 to 112); for example,
					// '5' (53) becomes 103+5=108, 'l', and ToUpper later turns it into 'L'.
					c = 103 + c - 48;
				}
				sb.Append(System.Convert.ToChar(c));
			}
			return string.Format(dblabat.zxaaqwex(13019), sb.ToString().ToUpper(), text);
		}
		return "";
	}
	/// <summary>
	/// Starts from a fallback string, which is also used when trimming leaves nothing. The real
	/// name is cut to 64 characters, passed through zdblaazs.zfvdoxmm and trimmed of a character
	/// set. Any exception is swallowed, so text keeps whatever it held when the exception was
	/// thrown.
	/// </summary>
	public static string GetMachineName()
	{
		string text = dblabat.zxaaqwex(13227);
		string result;
		try
		{
			text = System.Environment.MachineName;
			if (text.Length > 64)
			{
				text = text.Substring(0, 64);
			}
			text = zdblaazs.zfvdoxmm(text, true).Trim(dblabat.zxaaqwex(13190).ToCharArray());
			if (text.Length == 0)
			{
				text = dblabat.zxaaqwex(13227);
			}
		}
		catch
		{
		}
		result = text;
		return result;
	}
	public static string GetQualifiedMachineName()
	{
		// The suffix from zxaaqwex(13250) is appended only when the name lacks the string from
		// zxaaqwex(13205).
		string text = MailUtility.GetMachineName();
		if (text.IndexOf(dblabat.zxaaqwex(13205)) == -1)
		{
			text += dblabat.zxaaqwex(13250);
		}
		return text;
	}
	public static string CreateUniqueId(EASendMail.MailStyle style, int sequence)
	{
		string text = MailUtility.GetMachineName().ToUpper();
		System.DateTime now = System.DateTime.Now;
		// Casting Ticks to uint keeps only the low 32 bits in the default unchecked context, so
		// the value wraps around rather than grows.
		uint num = (uint)now.Ticks;
		return string.Format(dblabat.zxaaqwex(13258), num, sequence.ToString(dblabat.zxaaqwex(13270)), text);
	}
	/// <summary>
	/// A path containing the string from zxaaqwex(15591) is returned unchanged. Otherwise baseUrl
	/// loses its trailing separator characters. A path that starts with a separator cuts the base
	/// back to the part before the first separator found after one of two recognised prefixes. The
	/// path's leading separators are then stripped, and the two parts are joined by one of two
	/// formats, chosen by whether the base contains '/'.
	/// </summary>
	public static string CombineUrl(string path, string baseUrl)
	{
		if (path.IndexOf(dblabat.zxaaqwex(15591)) != -1)
		{
			return path;
		}
		string text = dblabat.zxaaqwex(15375);
		string text2 = baseUrl.TrimEnd(text.ToCharArray());
		if (path.IndexOfAny(text.ToCharArray()) == 0)
		{
			if (string.Compare(text2, 0, dblabat.zxaaqwex(15763), 0, dblabat.zxaaqwex(15763).Length, true) == 0)
			{
				int num = text2.IndexOfAny(text.ToCharArray(), dblabat.zxaaqwex(15763).Length);
				if (num != -1)
				{
					text2 = text2.Substring(0, num);
				}
			}
			else if (string.Compare(text2, 0, dblabat.zxaaqwex(15771), 0, dblabat.zxaaqwex(15771).Length, true) == 0)
			{
				int num6 = text2.IndexOfAny(text.ToCharArray(), dblabat.zxaaqwex(15771).Length);
				if (num6 != -1)
				{
					text2 = text2.Substring(0, num6);
				}
			}
		}
		string text3 = path.TrimStart(text.ToCharArray());
		if (text2.IndexOf('/') != -1)
		{
			return string.Format(dblabat.zxaaqwex(15844), text2, text3);
		}
		return string.Format(dblabat.zxaaqwex(15852), text2, text3);
	}
	/// <summary>
	/// Values not listed keep the same name as Encoding7bit; Encoding8bit and Encoding8bitNoWrap
	/// give the same name, so the no-wrap choice does not show in the result.
	/// </summary>
	public static string GetTransferEncodingName(EASendMail.TransferEncodingType encodingType)
	{
		string result = dblabat.zxaaqwex(15864);
		switch (encodingType)
		{
		case EASendMail.TransferEncodingType.Encoding7bit:
			result = dblabat.zxaaqwex(15864);
			break;
		case EASendMail.TransferEncodingType.EncodingBase64:
			result = dblabat.zxaaqwex(15810);
			break;
		case EASendMail.TransferEncodingType.EncodingQuotedPrintable:
			result = dblabat.zxaaqwex(15817);
			break;
		case EASendMail.TransferEncodingType.Encoding8bit:
			result = dblabat.zxaaqwex(15834);
			break;
		case EASendMail.TransferEncodingType.Encoding8bitNoWrap:
			result = dblabat.zxaaqwex(15834);
			break;
		}
		return result;
	}
	/// <summary>
	/// Null text gives an empty string, a width below 10 is raised to 10, and a null lineBreak is
	/// replaced by a default. Each pass looks at the next width characters and first copies through
	/// the first character of every match of the string from zxaaqwex(15665). If the chunk is still
	/// full width, it breaks after the last space, tab, ';', ',', '?' or '!'. For example, at width
	/// 10, "aaaa bbbbbb…" emits "aaaa " plus the break and moves on to position 5.
	/// </summary>
	public static string WrapText(string text, int width, string lineBreak)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		if (text == null)
		{
			return stringBuilder.ToString();
		}
		string text2 = (lineBreak == null) ? dblabat.zxaaqwex(15656) : lineBreak;
		if (width < 10)
		{
			width = 10;
		}
		char[] array = new char[]
		{
			' ',
			'\t',
			';',
			',',
			'?',
			'!'
		};
		int position = 0;
		while (position < text.Length)
		{
			if (text.Length - position < width)
			{
				stringBuilder.Append(text.Substring(position));
				break;
			}
			string chunk = text.Substring(position, width);
			int index;
			while ((index = chunk.IndexOf(dblabat.zxaaqwex(15665))) != -1)
			{
				stringBuilder.Append(chunk.Substring(0, index + 1));
				chunk = chunk.Substring(index + 1);
				position += index + 1;
			}
			if (chunk.Length >= width)
			{
				if (position + chunk.Length < text.Length - 1)
				{
					if (text[position + chunk.Length + 1] == '\r' || text[position + chunk.Length + 1] == '\n')
					{
						stringBuilder.Append(chunk);
						position += chunk.Length;
						continue;
					}
				}
				index = chunk.LastIndexOfAny(array);
				if (index != -1)
				{
					stringBuilder.Append(chunk.Substring(0, index + 1));
					stringBuilder.Append(text2);
					position += index + 1;
					continue;
				}
				// With no break character in the chunk, the text is hard-cut at exactly width
				// characters.
				stringBuilder.Append(chunk);
				stringBuilder.Append(text2);
				position += chunk.Length;
			}
		}
		return stringBuilder.ToString();
	}
	/// <summary>
	/// Returns the trimmed text after the last '\' or '/': "C:\docs\a.txt " gives "a.txt", a
	/// trailing separator gives an empty string and a path without separators is returned trimmed
	/// whole.
	/// </summary>
	public static string GetFileName(string path)
	{
		string text = "";
		char[] array = new char[]
		{
			'\\',
			'/'
		};
		int num = path.LastIndexOfAny(array);
		if (num != -1 && path.Length != 0)
		{
			text = path.Substring(num + 1).Trim();
		}
		else
		{
			text = path.Trim();
		}
		return text;
	}
	/// <summary>
	/// The value runs up to the first ';' or to the end of the header, and is then trimmed of the
	/// characters from zxaaqwex(16002); it is false with an empty value when header.zddojasj() is
	/// true.
	/// </summary>
	public static bool ReadHeaderValue(zdblaaze header, ref string value)
	{
		value = "";
		if (header.zddojasj())
		{
			return false;
		}
		zdblaaze end = header.zddojast(59);
		if (end == null)
		{
			value = header.ToString();
		}
		else
		{
			value = header.zddojatl(end - header);
		}
		value = value.Trim(dblabat.zxaaqwex(16002).ToCharArray());
		return true;
	}
	/// <summary>
	/// Only text after a ';' is searched. For example, "text/plain; charset=\"utf-8\"" with name
	/// "charset" skips the space, matches the name and the '=', sees the quote and reads up to the
	/// closing quote, giving utf-8. Unquoted values end at the next ';'. A name match without a
	/// following '=' moves on to the next ';', and an '=' followed only by whitespace returns true
	/// with an empty value.
	/// </summary>
	public static bool ReadHeaderParameter(zdblaaze header, string name, ref string value)
	{
		value = "";
		if (header.zddojasj() || name.Length == 0)
		{
			return false;
		}
		zdblaaze current = header.zddojasp();
		if (current.zuujpxik == 0)
		{
			return false;
		}
		while ((current = current.zddojast(59)) != null)
		{
			while (current.zuujpxii == 59 || current.zuujpxii == 32 || current.zuujpxii == 9 || current.zuujpxii == 13 || current.zuujpxii == 10)
			{
				current++;
			}
			if (current.zuujpxif)
			{
				return false;
			}
			if (zdblaaze.zddojath(current, name, name.Length) == 0)
			{
				current += name.Length;
				while (current.zuujpxii == 32 || current.zuujpxii == 9 || current.zuujpxii == 13 || current.zuujpxii == 10)
				{
					current++;
				}
				if (current.zuujpxif)
				{
					return false;
				}
				if (current.zuujpxii == 61)
				{
					current++;
					while (current.zuujpxii == 32 || current.zuujpxii == 9 || current.zuujpxii == 13 || current.zuujpxii == 10)
					{
						current++;
					}
					if (current.zuujpxif)
					{
						return true;
					}
					byte terminator = 59;
					if (current.zuujpxii == 34)
					{
						current++;
						terminator = 34;
					}
					zdblaaze end = current.zddojast(terminator);
					if (end == null)
					{
						value = current.ToString();
					}
					else
					{
						value = current.zddojatl(end - current);
					}
					value = value.Trim(dblabat.zxaaqwex(16008).ToCharArray());
					return true;
				}
			}
		}
		return false;
	}
	/// <summary>
	/// Finds the header at the zero-based index among "name:" lines. Lines starting with space or
	/// tab are continuations and are skipped, and a line starting with the string from
	/// zxaaqwex(16171) ends the search with false. The value spans folded lines until an LF is
	/// followed by something other than space or tab.
	/// </summary>
	public static bool ReadHeaderAt(zdblaaze headers, ref string name, ref string value, int index, ref int length)
	{
		zdblaaze current = headers.zddojasp();
		int count = 0;
		bool first = true;
		value = "";
		name = "";
		if (current.zddojasj())
		{
			return false;
		}
		if (current.zuujpxik == 0)
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (current.zuujpxif)
				{
					return false;
				}
				current = current.zddojast(10);
				if (current == null)
				{
					return false;
				}
			}
			first = false;
			if (current.zuujpxii == 10)
			{
				current++;
				if (current.zuujpxii == 32 || current.zuujpxii == 9)
				{
					continue;
				}
				if (zdblaaze.zddojath(current, dblabat.zxaaqwex(16171), dblabat.zxaaqwex(16171).Length) == 0)
				{
					return false;
				}
			}
			zdblaaze colon = current.zddojast(58);
			if (colon == null)
			{
				current++;
				continue;
			}
			name = current.zddojatl(colon - current);
			current = colon.zddojasp();
			if (current.zuujpxii != 58)
			{
				continue;
			}
			current++;
			if (count == index)
			{
				break;
			}
			count++;
		}
		zdblaaze lineStart = current.zddojasp();
		while (true)
		{
			zdblaaze next = lineStart.zddojast(10);
			if (next == null)
			{
				value = current.ToString();
				break;
			}
			next++;
			if (next.zuujpxii != 32 && next.zuujpxii != 9)
			{
				value = current.zddojatl(next - current);
				break;
			}
			lineStart = next.zddojasp();
		}
		// length is measured before trimming: the offset of the value's start from headers plus
		// the raw value length.
		length = current - headers + value.Length;
		name = name.Trim(dblabat.zxaaqwex(16157).ToCharArray());
		value = value.Trim(dblabat.zxaaqwex(16157).ToCharArray());
		return true;
	}
	/// <summary>
	/// Steps from line to line with zddojasw. Lines starting with space or tab are continuations,
	/// and a line starting with CR or LF ends the search with false. The name must be followed
	/// directly by ':', with no whitespace between. start receives the zuujpxih of the matching
	/// line, and length is computed from the untrimmed value as in ReadHeaderAt.
	/// </summary>
	public static bool FindHeader(zdblaaze headers, string name, ref string value, ref int start, ref int length)
	{
		bool first = true;
		zdblaaze current = headers.zddojasp();
		value = "";
		if (name.Length == 0)
		{
			return false;
		}
		if (current.zddojasj())
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (current.zuujpxif)
				{
					return false;
				}
				current = current.zddojasw();
				if (current == null)
				{
					return false;
				}
				if (current.zuujpxii == 32 || current.zuujpxii == 9)
				{
					continue;
				}
				if (current.zuujpxii == 13 || current.zuujpxii == 10)
				{
					return false;
				}
			}
			first = false;
			if (zdblaaze.zddojath(current, name, name.Length) != 0)
			{
				continue;
			}
			start = current.zuujpxih;
			current += name.Length;
			if (current.zuujpxii != 58)
			{
				continue;
			}
			current++;
			zdblaaze lineStart = current.zddojasp();
			while (true)
			{
				zdblaaze next = lineStart.zddojasw();
				if (next == null)
				{
					value = current.ToString();
					break;
				}
				if (next.zuujpxii != 32 && next.zuujpxii != 9)
				{
					value = current.zddojatl(next - current);
					break;
				}
				lineStart = next.zddojasp();
			}
			length = current - headers + value.Length;
			value = value.Trim(dblabat.zxaaqwex(15019).ToCharArray());
			return true;
		}
	}
	/// <summary>
	/// Returns the same fixed string from dblabat.zxaaqwex on every call.
	/// </summary>
	public static string GetDefaultText()
	{
		return dblabat.zxaaqwex(15076);
	}
}
