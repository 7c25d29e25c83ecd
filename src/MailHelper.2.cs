/*
 * Static helpers for mail handling: decoding uuencoded bytes, reading text from a file or over the
 * network, building message and unique ids, joining URL paths, naming transfer encodings, wrapping
 * long lines, and reading header values and parameters. The id builders share GetMachineName, so
 * its fallback and trimming shape every id. The header readers walk a zkquxuqw cursor over raw
 * header bytes, treat lines that start with space or tab as continuations, and report where a
 * value ends. The static fields are filled once when the type initializes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using EASendMail;

internal sealed class MailHelper
{
	/// <summary>
	/// Public and not readonly, so any caller can change it for every later user of the class.
	/// </summary>
	public static int DefaultLineLength = 76;

	public static string FoldSeparator = kquxusl.zteftmvp(472);

	public static string LineTerminator = kquxusl.zteftmvp(256);

	private static readonly byte[] DefaultBytes = Encoding.Default.GetBytes(kquxusl.zteftmvp(386));

	/// <summary>
	/// Decoded during type initialization; a malformed Base64 string would make
	/// Convert.FromBase64String throw and the whole type fail to initialize.
	/// </summary>
	private static string DecodedValue1 = DecodeBase64(kquxusl.zteftmvp(3659));

	private static string DecodedValue2 = DecodeBase64(kquxusl.zteftmvp(477));

	private static string DecodedValue3 = DecodeBase64(kquxusl.zteftmvp(331));

	private static string DecodedValue4 = DecodeBase64(kquxusl.zteftmvp(260));

	/// <summary>
	/// Bytes are turned into text with Encoding.Default, so any byte above 127 maps according to
	/// the platform's default encoding.
	/// </summary>
	internal static string DecodeBase64(string text)
	{
		byte[] bytes = Convert.FromBase64String(text);
		return Encoding.Default.GetString(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// The checks run in this order: disabled, then longer than 2006 characters, then empty. Only a
	/// non-empty key of at most 2006 characters reaches ValidateKeyCore, and a null key throws at
	/// key.Length.
	/// </summary>
	internal static bool ValidateKey(string key, string name, bool enabled)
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
		return ValidateKeyCore(key, name, enabled);
	}

	/// <summary>
	/// Only the key reaches zkquxurp.zibibfuu; name and enabled are not used here.
	/// </summary>
	internal static bool ValidateKeyCore(string key, string name, bool enabled)
	{
		return zkquxurp.zibibfuu(key);
	}

	/// <summary>
	/// The key is handed to a new parser for its side effects only; the result is false in every
	/// case.
	/// </summary>
	internal static bool LoadKey(string key, Type type)
	{
		zkquxurp parser = new zkquxurp();
		parser.zibibfuq(key);
		return false;
	}

	/// <summary>
	/// Each significant byte minus 32 is a 6-bit value, and every four values give three bytes. For
	/// example, 19,22,5,20 gives (76+1)=77, (352+1)&amp;255=97 and (320+20)&amp;255=84. Length
	/// grows by at most 3 per group, limited by the line's length byte. Passing a null output
	/// returns only the size.
	/// </summary>
	public static int DecodeUuencoded(byte[] source, int offset, int count, ref byte[] output)
	{
		// Empty input returns 0 without touching output.
		int length = 0;
		if (count == 0)
		{
			return length;
		}
		int lineLength = 0;
		int remaining = 0;
		zkquxuqw cursor = (zkquxuqw)source;
		cursor += offset;
		zkquxuqw end = cursor.zuwulqjx();
		end += count;
		// The loop compares zntbskwv positions of the cursor and of end (offset plus count), so
		// decoding stops exactly at the end of the requested range.
		while (cursor.zntbskwv != end.zntbskwv)
		{
			byte[] group = new byte[4];
			int index = 0;
			do
			{
				byte value = cursor.zuwulqju();
				cursor++;
				// A backquote is treated as a space, so after subtracting 32 it decodes to a zero
				// value.
				if (value == 96)
				{
					value = 32;
				}
				else if (value == 13 || value == 10)
				{
					// Steps past the LF of a CR LF pair, so the second byte of a two-byte line end is
					// not read as data. Resetting lineLength makes the next line's first byte its
					// length again.
					if (value == 13 && cursor < end && cursor.zuwulqju() == 10)
					{
						cursor++;
					}
					// A zero byte right after a line end stops the current group, as a zero byte
					// does in the data.
					if (cursor < end && cursor.zuwulqju() == 0)
					{
						break;
					}
					lineLength = 0;
				}
				else if (value == 0)
				{
					break;
				}
				// Spaces and control bytes are skipped while no line is open. For example, a
				// length byte of 'M' (77) opens a line of 77-32=45 bytes, which is 15 full groups.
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
			// The group starts zeroed, so a group cut short by the end of input or a zero byte
			// fills its missing values with zero; only the bytes still left in the line, as given
			// by its length character, are written and counted.
			int bytes = System.Math.Min(remaining, 3);
			if (output != null)
			{
				if (bytes > 0) output[length] = (byte)((group[0] << 2) + (group[1] >> 4));
				if (bytes > 1) output[length + 1] = (byte)((group[1] << 4) + (group[2] >> 2));
				if (bytes > 2) output[length + 2] = (byte)((group[2] << 6) + group[3]);
			}
			length += bytes;
			remaining -= bytes;
		}
		return length;
	}

	/// <summary>
	/// A location that starts with the prefix (compared case-insensitively) is fetched with
	/// WebRequest; any other location is opened as a local file.
	/// </summary>
	public static string ReadText(string location, Encoding encoding)
	{
		string prefix = kquxusl.zteftmvp(3463);
		if (string.Compare(location, 0, prefix, 0, prefix.Length, true) == 0)
		{
			WebResponse webResponse = WebRequest.Create(location).GetResponse();
			Stream responseStream = webResponse.GetResponseStream();
			StringBuilder stringBuilder = new StringBuilder();
			byte[] buffer = new byte[512];
			int read = 0;
			// One Decoder is kept across chunks, so a multi-byte character split between two
			// 512-byte reads is still decoded whole. The char buffer is sized by GetMaxCharCount,
			// so each chunk always fits.
			Decoder decoder = encoding.GetDecoder();
			char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];
			while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
			{
				int charCount = decoder.GetChars(buffer, 0, read, chars, 0);
				stringBuilder.Append(chars, 0, charCount);
			}
			// The final call with flush set to true emits any characters the decoder still holds.
			int rest = decoder.GetChars(buffer, 0, 0, chars, 0, true);
			stringBuilder.Append(chars, 0, rest);
			responseStream.Close();
			webResponse.Close();
			return stringBuilder.ToString();
		}
		FileStream fileStream = new FileStream(location, FileMode.Open, FileAccess.Read, FileShare.Read);
		byte[] array = new byte[fileStream.Length];
		fileStream.Read(array, 0, (int)fileStream.Length);
		fileStream.Close();
		return encoding.GetString(array, 0, array.Length);
	}

	public static string CreateMessageId(string host, MailStyle style, long ticks, int count)
	{
		string name = ((!string.IsNullOrEmpty(host)) ? host : GetMachineName());
		// The text from zkquxurf.zxtfsgyt must be at least 27 characters long, or the Remove at
		// index 24 throws ArgumentOutOfRangeException.
		string text = string.Format(kquxusl.zteftmvp(3487), ticks, count);
		StringBuilder builder = new StringBuilder();
		builder.Append(zkquxurf.zxtfsgyt(text));
		string number = count.ToString(kquxusl.zteftmvp(3482));
		builder.Remove(24, 3);
		builder.Insert(24, number);
		if (style == default(MailStyle))
		{
			return string.Format(kquxusl.zteftmvp(3476), builder.ToString(), name);
		}
		// This style fixes the characters at positions 0, 1, 12, 21, 22 and 23 and then cuts the
		// id to 30 characters.
		if (style == MailStyle.OutlookExpressStyle)
		{
			builder[0] = '0';
			builder[1] = '0';
			builder[12] = '$';
			builder[21] = '$';
			builder[22] = '0';
			builder[23] = '0';
			builder.Remove(30, builder.Length - 30);
			return string.Format(kquxusl.zteftmvp(3476), builder.ToString(), name);
		}
		// Digits map to letters: for example '5' (53) becomes 103+5=108 ('l'), which ToUpper turns
		// into 'L'. Other characters pass unchanged. Any style other than the three handled yields
		// an empty string.
		if (style == MailStyle.OutlookStyle)
		{
			builder.Remove(28, builder.Length - 28);
			string digits = builder.ToString();
			builder.Remove(0, builder.Length);
			for (int i = 0; i < digits.Length; i++)
			{
				int ch = digits[i];
				if (ch >= 48 && ch <= 57)
				{
					ch = 103 + ch - 48;
				}
				builder.Append(Convert.ToChar(ch));
			}
			return string.Format(kquxusl.zteftmvp(3502), builder.ToString().ToUpper(), name);
		}
		return "";
	}

	public static string GetMachineName()
	{
		// The fallback is kept when Environment.MachineName throws. If a later step throws, the
		// empty catch returns the name as it was before that step.
		string text = kquxusl.zteftmvp(3512);
		try
		{
			text = Environment.MachineName;
			// The name is cut to 64 characters before zkquxurk.zmpnjqee runs, and an empty result
			// after trimming falls back to the fixed name.
			if (text.Length > 64)
			{
				text = text.Substring(0, 64);
			}
			text = zkquxurk.zmpnjqee(text, true).Trim(kquxusl.zteftmvp(3519).ToCharArray());
			if (text.Length == 0)
			{
				text = kquxusl.zteftmvp(3512);
			}
		}
		catch
		{
		}
		return text;
	}

	public static string GetQualifiedMachineName()
	{
		string text = GetMachineName();
		// The suffix is added only when the name lacks the given substring, so calling this twice
		// never doubles it.
		if (text.IndexOf(kquxusl.zteftmvp(3506)) == -1)
		{
			text += kquxusl.zteftmvp(3508);
		}
		return text;
	}

	public static string CreateUniqueId(MailStyle style, int count)
	{
		string text = GetMachineName().ToUpper();
		DateTime now = DateTime.Now;
		// Only the low 32 bits of the tick count are kept; at 100 ns per tick the value wraps
		// about every 429 seconds.
		uint ticks = (uint)now.Ticks;
		return string.Format(kquxusl.zteftmvp(3543), ticks, count.ToString(kquxusl.zteftmvp(3558)), text);
	}

	public static string CombineUrl(string path, string baseUrl)
	{
		// A path containing the marker string is returned unchanged, without looking at baseUrl.
		if (path.IndexOf(kquxusl.zteftmvp(3364)) != -1)
		{
			return path;
		}
		string text = kquxusl.zteftmvp(3398);
		string text2 = baseUrl.TrimEnd(text.ToCharArray());
		// A path that starts with a separator replaces everything after the first separator that
		// follows either known prefix of the base. A base with neither prefix keeps its full
		// length.
		if (path.IndexOfAny(text.ToCharArray()) == 0)
		{
			if (string.Compare(text2, 0, kquxusl.zteftmvp(3419), 0, kquxusl.zteftmvp(3419).Length, true) == 0)
			{
				int num = text2.IndexOfAny(text.ToCharArray(), kquxusl.zteftmvp(3419).Length);
				if (num != -1)
				{
					text2 = text2.Substring(0, num);
				}
			}
			else if (string.Compare(text2, 0, kquxusl.zteftmvp(3411), 0, kquxusl.zteftmvp(3411).Length, true) == 0)
			{
				int num2 = text2.IndexOfAny(text.ToCharArray(), kquxusl.zteftmvp(3411).Length);
				if (num2 != -1)
				{
					text2 = text2.Substring(0, num2);
				}
			}
		}
		string text3 = path.TrimStart(text.ToCharArray());
		// The separator placed between base and path depends on whether the trimmed base contains
		// '/'.
		if (text2.IndexOf('/') != -1)
		{
			return string.Format(kquxusl.zteftmvp(3434), text2, text3);
		}
		return string.Format(kquxusl.zteftmvp(3205), text2, text3);
	}

	public static string GetTransferEncodingName(TransferEncodingType encoding)
	{
		// Any value not listed in the switch gets the 7bit name; the two 8bit variants share a
		// single name.
		string result = kquxusl.zteftmvp(3223);
		switch (encoding)
		{
		case TransferEncodingType.Encoding7bit:
			result = kquxusl.zteftmvp(3223);
			break;
		case TransferEncodingType.EncodingBase64:
			result = kquxusl.zteftmvp(3233);
			break;
		case TransferEncodingType.EncodingQuotedPrintable:
			result = kquxusl.zteftmvp(3238);
			break;
		case TransferEncodingType.Encoding8bit:
		case TransferEncodingType.Encoding8bitNoWrap:
			result = kquxusl.zteftmvp(3273);
			break;
		}
		return result;
	}

	public static string WrapLines(string text, int width, string lineBreak)
	{
		StringBuilder stringBuilder = new StringBuilder();
		if (text == null)
		{
			return stringBuilder.ToString();
		}
		string breakText = ((lineBreak != null) ? lineBreak : kquxusl.zteftmvp(3276));
		// Widths below 10 are raised to 10. For example, with width 10, "hello world again" gives
		// the window "hello worl"; its last space is at 5, so "hello " plus the break is written
		// and position moves to 6.
		if (width < 10)
		{
			width = 10;
		}
		char[] array = new char[6]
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
			string line = text.Substring(position, width);
			int index;
			// Text up to and including the first character of each marker occurrence is copied
			// as-is. A shortened window then restarts the outer loop from the new position.
			while ((index = line.IndexOf(kquxusl.zteftmvp(3265))) != -1)
			{
				stringBuilder.Append(line.Substring(0, index + 1));
				line = line.Substring(index + 1);
				position += index + 1;
			}
			if (line.Length < width)
			{
				continue;
			}
			// When the character one past the one right after the window is CR or LF, the window
			// is copied without an inserted break.
			if (position + line.Length < text.Length - 1 && (text[position + line.Length + 1] == '\r' || text[position + line.Length + 1] == '\n'))
			{
				stringBuilder.Append(line);
				position += line.Length;
				continue;
			}
			// The break goes after the last space, tab, ';', ',', '?' or '!' in the window, so
			// that character stays on the first line. With none of them, the line is cut hard at
			// width.
			index = line.LastIndexOfAny(array);
			if (index != -1)
			{
				stringBuilder.Append(line.Substring(0, index + 1));
				stringBuilder.Append(breakText);
				position += index + 1;
				continue;
			}
			stringBuilder.Append(line);
			stringBuilder.Append(breakText);
			position += line.Length;
		}
		return stringBuilder.ToString();
	}

	public static string GetFileName(string path)
	{
		string text = "";
		char[] anyOf = new char[2]
		{
			'\\',
			'/'
		};
		// Both '\\' and '/' count as separators; for example "C:\\dir/a.txt " yields "a.txt". A
		// null path throws.
		int num = path.LastIndexOfAny(anyOf);
		if (num == -1 || path.Length == 0)
		{
			text = path.Trim();
		}
		else
		{
			text = path.Substring(num + 1).Trim();
		}
		return text;
	}

	public static bool GetHeaderMainValue(zkquxuqw header, ref string value)
	{
		value = "";
		if (header.zuwulqjr())
		{
			return false;
		}
		// The main value is everything before the first ';' (59), or the whole header when there
		// is none.
		zkquxuqw end = header.zuwulqkb(59);
		if (end == null)
		{
			value = header.ToString();
		}
		else
		{
			value = header.zuwulqkt((int)(end - header));
		}
		value = value.Trim(kquxusl.zteftmvp(3098).ToCharArray());
		return true;
	}

	public static bool GetHeaderParameter(zkquxuqw header, string name, ref string value)
	{
		value = "";
		if (header.zuwulqjr() || name.Length == 0)
		{
			return false;
		}
		zkquxuqw cursor = header.zuwulqjx();
		if (cursor.zntbskwy == 0)
		{
			return false;
		}
		// The search starts at the first ';', so the main value before it is never matched as a
		// parameter.
		while ((cursor = cursor.zuwulqkb(59)) != null)
		{
			while (cursor.zntbskww == 59 || cursor.zntbskww == 32 || cursor.zntbskww == 9 || cursor.zntbskww == 13 || cursor.zntbskww == 10)
			{
				cursor++;
			}
			if (cursor.zntbskwt)
			{
				return false;
			}
			// A zero result from zuwulqkp counts as a name match. The name must be followed, after
			// optional whitespace, by '=' (61); otherwise the next ';' is tried, so "charset" does
			// not match "charset2=".
			if (zkquxuqw.zuwulqkp(cursor, name, name.Length) != 0)
			{
				continue;
			}
			cursor += name.Length;
			while (cursor.zntbskww == 32 || cursor.zntbskww == 9 || cursor.zntbskww == 13 || cursor.zntbskww == 10)
			{
				cursor++;
			}
			if (cursor.zntbskwt)
			{
				return false;
			}
			if (cursor.zntbskww != 61)
			{
				continue;
			}
			cursor++;
			while (cursor.zntbskww == 32 || cursor.zntbskww == 9 || cursor.zntbskww == 13 || cursor.zntbskww == 10)
			{
				cursor++;
			}
			// A name with '=' but nothing after it returns true with an empty value.
			if (cursor.zntbskwt)
			{
				return true;
			}
			byte terminator = 59;
			// A quoted value skips its opening '"' (34) and ends at the next '"', so
			// `charset="utf-8"` yields utf-8; an unquoted value ends at the next ';'.
			if (cursor.zntbskww == 34)
			{
				cursor++;
				terminator = 34;
			}
			zkquxuqw end = cursor.zuwulqkb(terminator);
			if (end == null)
			{
				value = cursor.ToString();
			}
			else
			{
				value = cursor.zuwulqkt(end - cursor);
			}
			value = value.Trim(kquxusl.zteftmvp(3119).ToCharArray());
			return true;
		}
		return false;
	}

	public static bool GetHeaderAt(zkquxuqw header, ref string name, ref string value, int index, ref int length)
	{
		zkquxuqw cursor = header.zuwulqjx();
		int count = 0;
		bool first = true;
		value = "";
		name = "";
		if (cursor.zuwulqjr())
		{
			return false;
		}
		if (cursor.zntbskwy == 0)
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (cursor.zntbskwt)
				{
					return false;
				}
				cursor = cursor.zuwulqkb(10);
				if (cursor == null)
				{
					return false;
				}
			}
			first = false;
			// After an LF, a line starting with space or tab is a continuation and not a new
			// header. A line matching the marker string ends the search with false.
			if (cursor.zntbskww == 10)
			{
				cursor++;
				if (cursor.zntbskww == 32 || cursor.zntbskww == 9)
				{
					continue;
				}
				if (zkquxuqw.zuwulqkp(cursor, kquxusl.zteftmvp(4065), kquxusl.zteftmvp(4065).Length) == 0)
				{
					return false;
				}
			}
			zkquxuqw colon = cursor.zuwulqkb(58);
			if (colon == null)
			{
				cursor++;
				continue;
			}
			name = cursor.zuwulqkt(colon - cursor);
			cursor = colon.zuwulqjx();
			if (cursor.zntbskww != 58)
			{
				continue;
			}
			cursor++;
			// index is zero-based: the loop stops at the header whose colon is the index-th one
			// counted.
			if (count == index)
			{
				break;
			}
			count++;
		}
		zkquxuqw line = cursor.zuwulqjx();
		// The value grows across each LF followed by space or tab. It ends just past the LF that
		// starts a non-folded line, or at the end of input.
		while (true)
		{
			zkquxuqw next = line.zuwulqkb(10);
			if (next == null)
			{
				value = cursor.ToString();
				break;
			}
			next++;
			if (next.zntbskww != 32 && next.zntbskww != 9)
			{
				value = cursor.zuwulqkt(next - cursor);
				break;
			}
			line = next.zuwulqjx();
		}
		// length is measured from the start of header to the end of the raw value, before
		// trimming, so it covers folded lines and surrounding spaces.
		length = cursor - header + value.Length;
		name = name.Trim(kquxusl.zteftmvp(4088).ToCharArray());
		value = value.Trim(kquxusl.zteftmvp(4088).ToCharArray());
		return true;
	}

	public static bool FindHeader(zkquxuqw header, string name, ref string value, ref int position, ref int length)
	{
		zkquxuqw cursor = header.zuwulqjx();
		bool first = true;
		value = "";
		if (name.Length == 0)
		{
			return false;
		}
		if (cursor.zuwulqjr())
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (cursor.zntbskwt)
				{
					return false;
				}
				cursor = cursor.zuwulqke();
				if (cursor == null)
				{
					return false;
				}
				// Continuation lines are skipped, and a line that starts with CR or LF, the blank
				// line ending the headers, stops the search with false.
				if (cursor.zntbskww == 32 || cursor.zntbskww == 9)
				{
					continue;
				}
				if (cursor.zntbskww == 13 || cursor.zntbskww == 10)
				{
					return false;
				}
			}
			first = false;
			// The name must be followed directly by ':' with no space, so "Subject" does not match
			// "Subject-X:". position records where the matching line starts.
			if (zkquxuqw.zuwulqkp(cursor, name, name.Length) != 0)
			{
				continue;
			}
			position = cursor.zntbskwv;
			cursor += name.Length;
			if (cursor.zntbskww != 58)
			{
				continue;
			}
			cursor++;
			zkquxuqw line = cursor.zuwulqjx();
			// Folded lines are gathered as in GetHeaderAt, using zuwulqke to step from line to
			// line.
			while (true)
			{
				zkquxuqw next = line.zuwulqke();
				if (next == null)
				{
					value = cursor.ToString();
					break;
				}
				if (next.zntbskww != 32 && next.zntbskww != 9)
				{
					value = cursor.zuwulqkt(next - cursor);
					break;
				}
				line = next.zuwulqjx();
			}
			length = cursor - header + value.Length;
			value = value.Trim(kquxusl.zteftmvp(3805).ToCharArray());
			return true;
		}
	}

	public static string GetDefaultValue()
	{
		// Returns a fixed string from the same table as the other constants.
		return kquxusl.zteftmvp(3646);
	}
}
