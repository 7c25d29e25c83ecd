/*
 * Static helpers for mail handling: uudecoding bytes, reading text from a file or a web response,
 * building MIME boundary and message-id strings, joining a path onto a base, wrapping text, and
 * pulling header fields and their parameters out of raw bytes held by a ByteCursor. The static
 * constructor fills the shared public and private fields from StringTable before any member runs,
 * decoding some of them from Base64 through DecodeBase64. GetParameter, GetHeaderAt and FindHeader
 * walk a clone of the cursor they are given, so the caller's cursor is not moved. The license
 * methods hand the key to LicenseVerifier.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using EASendMail;

internal sealed class MailUtility
{
	/// <summary>
	/// Four values go through DecodeBase64, so a table entry that is not valid Base64 throws
	/// FormatException here and the type initializer fails, making every later use of the class
	/// throw TypeInitializationException.
	/// </summary>
	static MailUtility()
	{
		LineLength = 76;
		PrimaryName = StringTable.Get(1784);
		SecondaryName = StringTable.Get(7978);
		keyData = Encoding.Default.GetBytes(StringTable.Get(1547));
		firstText = DecodeBase64(StringTable.Get(1765));
		secondText = DecodeBase64(StringTable.Get(8159));
		thirdText = DecodeBase64(StringTable.Get(401));
		fourthText = DecodeBase64(StringTable.Get(1584));
	}

	/// <summary>
	/// The bytes are turned into text with Encoding.Default, so the result depends on the
	/// platform's default encoding.
	/// </summary>
	internal static string DecodeBase64(string text)
	{
		byte[] bytes = Convert.FromBase64String(text);
		return Encoding.Default.GetString(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// Returns false without verifying when disabled, when the key is empty, or when it is longer
	/// than 2006 characters; only otherwise does VerifyLicense decide. A null key throws at the
	/// Length check, but only when enabled is true.
	/// </summary>
	internal static bool CheckLicense(string key, string name, bool enabled)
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
		return VerifyLicense(key, name, enabled);
	}

	/// <summary>
	/// The name and enabled arguments are not used; the result comes from
	/// LicenseVerifier.Verify(key) alone.
	/// </summary>
	internal static bool VerifyLicense(string key, string name, bool enabled)
	{
		return LicenseVerifier.Verify(key);
	}

	/// <summary>
	/// The result of Check is discarded and the method returns false unless Check throws.
	/// </summary>
	internal static bool LoadLicense(string key, Type type)
	{
		new LicenseVerifier().Check(key);
		return false;
	}

	/// <summary>
	/// Each line's first significant character minus 32 gives the number of bytes in that line, and
	/// each later character minus 32 gives 6 bits; four of them make three bytes. Example: the line
	/// "#86)C" has length '#'-32 = 3 and values 24, 22, 9, 35, giving (24&lt;&lt;2)+(22&gt;&gt;4) =
	/// 97, (22&lt;&lt;4)+(9&gt;&gt;2) truncated to 98, and (9&lt;&lt;6)+35 truncated to 99, that is
	/// "abc". The output array must already hold every decoded byte.
	/// </summary>
	public static int UuDecode(byte[] data, int offset, int length, ref byte[] output)
	{
		int count = 0;
		if (length == 0)
		{
			return count;
		}
		int lineLength = 0;
		int remaining = 0;
		// The end cursor is a clone advanced by length, so only data[offset, offset + length) is
		// read.
		ByteCursor cursor = (ByteCursor)data;
		cursor += offset;
		ByteCursor end = cursor.Clone();
		end += length;
		while (cursor.Position < end.Position)
		{
			byte[] quad = new byte[4];
			int filled = 0;
			do
			{
				byte value = cursor.PeekByte();
				cursor++;
				// A backtick becomes a space, so after subtracting 32 it yields 0 like a space
				// inside a line does.
				if (value == 96)
				{
					value = 32;
				}
				else if (value == 13 || value == 10)
				{
					// This skips the LF of a CR LF pair. Resetting lineLength makes the next line's
					// first character read as its length.
					if (value == 13 && cursor < end && cursor.PeekByte() == 10)
					{
						cursor++;
					}
					if (cursor.Position >= end.Position || cursor.PeekByte() == 0)
					{
						break;
					}
					lineLength = 0;
				}
				else if (value == 0)
				{
					// A NUL byte ends the current group early; the group's missing values stay
					// zero.
					break;
				}
				// Spaces before a line's length character are skipped, while inside a line a space
				// is data with value 0.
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
						quad[filled] = value;
						filled++;
					}
				}
			}
			while (cursor < end && filled < 4);
			// Once remaining reaches zero, later groups in the same line add no bytes, so padding
			// characters past the declared length are ignored.
			int bytes = System.Math.Min(remaining, 3);
			if (output != null)
			{
				if (bytes > 0) output[count] = (byte)((quad[0] << 2) + (quad[1] >> 4));
				if (bytes > 1) output[count + 1] = (byte)((quad[1] << 4) + (quad[2] >> 2));
				if (bytes > 2) output[count + 2] = (byte)((quad[2] << 6) + quad[3]);
			}
			// The count grows by at most three per group, limited by the bytes still left in the
			// line as given by its length byte. Passing a null output returns that count without
			// writing anything.
			count += bytes;
			remaining -= bytes;
		}
		return count;
	}

	/// <summary>
	/// A path starting with the table prefix at 27281 (compared case-insensitively) is fetched with
	/// WebRequest and buffered in 512-byte reads; any other path is opened as a file and read
	/// whole. Both branches decode the bytes with the given encoding.
	/// </summary>
	public static string ReadText(string path, System.Text.Encoding encoding)
	{
		if (string.Compare(path, 0, StringTable.Get(27281), 0, StringTable.Get(27281).Length, true) == 0)
		{
			WebResponse response = WebRequest.Create(path).GetResponse();
			Stream responseStream = response.GetResponseStream();
			MemoryStream content = new MemoryStream();
			int count;
			byte[] buffer = new byte[512];
			while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0)
			{
				content.Write(buffer, 0, count);
			}
			responseStream.Close();
			response.Close();
			byte[] received = content.ToArray();
			return encoding.GetString(received, 0, received.Length);
		}
		FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		byte[] array = new byte[fileStream.Length];
		fileStream.Read(array, 0, (int)fileStream.Length);
		fileStream.Close();
		return encoding.GetString(array, 0, array.Length);
	}

	/// <summary>
	/// The host defaults to GetHostName when empty. The hash of the formatted seed and index gets
	/// characters 24 to 26 replaced by the formatted index, so the hash text must be at least 27
	/// characters long. Style values other than the three handled return an empty string.
	/// </summary>
	public static string CreateBoundary(string hostName, MailStyle style, long seed, int index)
	{
		string text = hostName;
		if (string.IsNullOrEmpty(text))
		{
			text = GetHostName();
		}
		string str = string.Format(StringTable.Get(27337), seed, index);
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(HashHelper.Compute(str));
		string value = index.ToString(StringTable.Get(27340));
		stringBuilder.Remove(24, 3);
		stringBuilder.Insert(24, value);
		if (style == default(MailStyle))
		{
			return string.Format(StringTable.Get(27186), stringBuilder.ToString(), text);
		}
		if (style == MailStyle.OutlookExpressStyle)
		{
			// Fixed characters are written at positions 0, 1, 12, 21, 22 and 23, and the result is
			// cut to 30 characters, which requires at least that many.
			stringBuilder[0] = '0';
			stringBuilder[1] = '0';
			stringBuilder[12] = '$';
			stringBuilder[21] = '$';
			stringBuilder[22] = '0';
			stringBuilder[23] = '0';
			stringBuilder.Remove(30, stringBuilder.Length - 30);
			return string.Format(StringTable.Get(27186), stringBuilder.ToString(), text);
		}
		if (style == MailStyle.OutlookStyle)
		{
			// The text is cut to 28 characters, then each digit is shifted into the letters g to p
			// and everything is uppercased. Example: "a1" becomes "ah" and then "AH".
			stringBuilder.Remove(28, stringBuilder.Length - 28);
			string text2 = stringBuilder.ToString();
			stringBuilder.Remove(0, stringBuilder.Length);
			int position = 0;
			while (position < text2.Length)
			{
				int code = (int)text2[position];
				if (code >= 48 && code <= 57)
				{
					code = 103 + code - 48;
				}
				stringBuilder.Append(Convert.ToChar(code));
				position++;
			}
			return string.Format(StringTable.Get(27192), stringBuilder.ToString().ToUpper(), text);
		}
		return "";
	}

	/// <summary>
	/// The machine name is cut to 64 characters, normalized, and trimmed of the characters in table
	/// entry 5576, falling back to table entry 5581 if nothing is left. Any exception is swallowed,
	/// returning whatever text held at that moment.
	/// </summary>
	public static string GetHostName()
	{
		string text = StringTable.Get(5581);
		try
		{
			text = Environment.MachineName;
			if (text.Length > 64)
			{
				text = text.Substring(0, 64);
			}
			text = TextHelper.Normalize(text, true).Trim(StringTable.Get(5576).ToCharArray());
			if (text.Length == 0)
			{
				text = StringTable.Get(5581);
			}
		}
		catch
		{
		}
		return text;
	}

	/// <summary>
	/// The suffix is appended only when the host name does not already contain table entry 5427.
	/// </summary>
	public static string GetFullHostName()
	{
		string str = GetHostName();
		if (str.IndexOf(StringTable.Get(5427)) == -1)
		{
			str += StringTable.Get(5425);
		}
		return str;
	}

	public static string CreateMessageId(MailStyle style, int index)
	{
		string text = GetHostName().ToUpper();
		DateTime now = DateTime.Now;
		// The cast keeps only the low 32 bits of the tick count; the index argument is what tells
		// apart ids created within the same tick.
		uint ticks = (uint)now.Ticks;
		return string.Format(StringTable.Get(5433), ticks, index.ToString(StringTable.Get(5421)), text);
	}

	/// <summary>
	/// A path containing table entry 5473 is returned as is. Otherwise, trailing separators are
	/// trimmed from the base. When the path starts with a separator and the base starts with one of
	/// two table prefixes, the base is cut back to the first separator after that prefix. The
	/// path's leading separators are then dropped, and the join format depends on whether the base
	/// contains '/'.
	/// </summary>
	public static string CombineUrl(string path, string baseUrl)
	{
		if (path.IndexOf(StringTable.Get(5473)) != -1)
		{
			return path;
		}
		string text = StringTable.Get(5175);
		string text2 = baseUrl.TrimEnd(text.ToCharArray());
		if (path.IndexOfAny(text.ToCharArray()) == 0)
		{
			if (string.Compare(text2, 0, StringTable.Get(5172), 0, StringTable.Get(5172).Length, true) == 0)
			{
				int num = text2.IndexOfAny(text.ToCharArray(), StringTable.Get(5172).Length);
				if (num != -1)
				{
					text2 = text2.Substring(0, num);
				}
			}
			else if (string.Compare(text2, 0, StringTable.Get(5180), 0, StringTable.Get(5180).Length, true) == 0)
			{
				int num = text2.IndexOfAny(text.ToCharArray(), StringTable.Get(5180).Length);
				if (num != -1)
				{
					text2 = text2.Substring(0, num);
				}
			}
		}
		string text3 = path.TrimStart(text.ToCharArray());
		if (text2.IndexOf('/') != -1)
		{
			return string.Format(StringTable.Get(5155), text2, text3);
		}
		return string.Format(StringTable.Get(5163), text2, text3);
	}

	public static string GetTransferEncodingName(TransferEncodingType transferEncoding)
	{
		// Values not listed below get the same name as Encoding7bit, and both 8-bit variants map
		// to one name.
		string result = StringTable.Get(6077);
		switch (transferEncoding)
		{
		case TransferEncodingType.Encoding7bit:
			result = StringTable.Get(6077);
			break;
		case TransferEncodingType.EncodingBase64:
			result = StringTable.Get(6129);
			break;
		case TransferEncodingType.EncodingQuotedPrintable:
			result = StringTable.Get(6138);
			break;
		case TransferEncodingType.Encoding8bit:
			result = StringTable.Get(6121);
			break;
		case TransferEncodingType.Encoding8bitNoWrap:
			result = StringTable.Get(6121);
			break;
		}
		return result;
	}

	/// <summary>
	/// Null text gives an empty string and widths below 10 are raised to 10. Example, width 10 and
	/// "aaaa bbbbbbbbbb": the first chunk "aaaa bbbbb" breaks after its last space, giving "aaaa "
	/// plus the break, and i becomes 5. The next chunk "bbbbbbbbbb" has no break character, so it
	/// is emitted whole followed by the break.
	/// </summary>
	public static string WrapText(string text, int width, string lineBreak)
	{
		StringBuilder stringBuilder = new StringBuilder();
		if (text == null)
		{
			return stringBuilder.ToString();
		}
		if (lineBreak == null)
		{
			lineBreak = StringTable.Get(6100);
		}
		if (width < 10)
		{
			width = 10;
		}
		char[] trimChars = new char[]
		{
			' ',
			'\t',
			';',
			',',
			'?',
			'!'
		};
		int i = 0;
		while (i < text.Length)
		{
			if (text.Length - i < width)
			{
				stringBuilder.Append(text.Substring(i));
				break;
			}
			string chunk = text.Substring(i, width);
			int index;
			// Text through the first character of each match of table entry 6097 is copied as is
			// and i advances past it. This restarts the width count; a chunk left shorter than
			// width is not wrapped and is taken again from the new i.
			while ((index = chunk.IndexOf(StringTable.Get(6097))) != -1)
			{
				stringBuilder.Append(chunk.Substring(0, index + 1));
				chunk = chunk.Substring(index + 1);
				i += index + 1;
			}
			if (chunk.Length >= width)
			{
				int next = i + chunk.Length;
				// When a CR or LF sits one character after the chunk, the chunk is emitted without
				// adding a break.
				if (next < text.Length - 1 && (text[next + 1] == '\r' || text[next + 1] == '\n'))
				{
					stringBuilder.Append(chunk);
					i += chunk.Length;
					continue;
				}
				index = chunk.LastIndexOfAny(trimChars);
				if (index != -1)
				{
					stringBuilder.Append(chunk.Substring(0, index + 1));
					stringBuilder.Append(lineBreak);
					i += index + 1;
				}
				else
				{
					stringBuilder.Append(chunk);
					stringBuilder.Append(lineBreak);
					i += chunk.Length;
				}
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Returns the trimmed text after the last backslash or slash, or the whole path trimmed when
	/// there is none; an empty path gives an empty string.
	/// </summary>
	public static string GetFileName(string path)
	{
		string result = "";
		if (path.Length > 0)
		{
			char[] anyOf = new char[]
			{
				'\\',
				'/'
			};
			int num = path.LastIndexOfAny(anyOf);
			if (num != -1)
			{
				result = path.Substring(num + 1).Trim();
			}
			else
			{
				result = path.Trim();
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the text before the first ';' (or all of it), trimmed of the characters in table
	/// entry 5634; an empty header gives false.
	/// </summary>
	public static bool GetMainValue(ByteCursor header, ref string value)
	{
		value = "";
		if (header.IsEmpty())
		{
			return false;
		}
		ByteCursor end = header.Find(59);
		if (end == null)
		{
			value = header.ToString();
		}
		else
		{
			value = header.GetString(end - header);
		}
		value = value.Trim(StringTable.Get(5634).ToCharArray());
		return true;
	}

	/// <summary>
	/// The text before the first ';' is never examined, so only parameters are searched. Example:
	/// for `text/plain; charset="utf-8"` and the name "charset", the quote switches the terminator
	/// to '"' and the value is utf-8. A name match that is not followed by '=' resumes the search
	/// at the next ';'.
	/// </summary>
	public static bool GetParameter(ByteCursor header, string name, ref string value)
	{
		value = "";
		if (header.IsEmpty() || name.Length == 0)
		{
			return false;
		}
		ByteCursor cursor = header.Clone();
		if (cursor.Length == 0)
		{
			return false;
		}
		while ((cursor = cursor.Find(59)) != null)
		{
			while (cursor.Current == 59 || cursor.Current == 32 || cursor.Current == 9 || cursor.Current == 13 || cursor.Current == 10)
			{
				cursor++;
			}
			if (cursor.AtEnd)
			{
				return false;
			}
			if (ByteCursor.CompareNoCase(cursor, name, name.Length) == 0)
			{
				cursor += name.Length;
				while (cursor.Current == 32 || cursor.Current == 9 || cursor.Current == 13 || cursor.Current == 10)
				{
					cursor++;
				}
				if (cursor.AtEnd)
				{
					return false;
				}
				if (cursor.Current == 61)
				{
					cursor++;
					while (cursor.Current == 32 || cursor.Current == 9 || cursor.Current == 13 || cursor.Current == 10)
					{
						cursor++;
					}
					// An '=' followed only by whitespace yields true with an empty value.
					if (cursor.AtEnd)
					{
						return true;
					}
					byte terminator = 59;
					if (cursor.Current == 34)
					{
						cursor++;
						terminator = 34;
					}
					ByteCursor end = cursor.Find(terminator);
					if (end == null)
					{
						value = cursor.ToString();
					}
					else
					{
						value = cursor.GetString(end - cursor);
					}
					value = value.Trim(StringTable.Get(4605).ToCharArray());
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Returns the header at the zero-based index, skipping continuation lines that start with a
	/// space or tab, and stops with false at a line beginning with table entry 5003. The value
	/// spans continuation lines up to the next line that does not start with whitespace.
	/// </summary>
	public static bool GetHeaderAt(ByteCursor headers, ref string name, ref string value, int index, ref int endOffset)
	{
		int count = 0;
		bool first = true;
		ByteCursor cursor = headers.Clone();
		value = "";
		name = "";
		if (cursor.IsEmpty())
		{
			return false;
		}
		if (cursor.Length == 0)
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (cursor.AtEnd)
				{
					return false;
				}
				cursor = cursor.Find(10);
				if (cursor == null)
				{
					return false;
				}
			}
			first = false;
			if (cursor.Current == 10)
			{
				cursor++;
				if (cursor.Current == 32 || cursor.Current == 9)
				{
					continue;
				}
				if (ByteCursor.CompareNoCase(cursor, StringTable.Get(5003), StringTable.Get(5003).Length) == 0)
				{
					return false;
				}
			}
			ByteCursor colon = cursor.Find(58);
			if (colon == null)
			{
				cursor++;
				continue;
			}
			name = cursor.GetString(colon - cursor);
			cursor = colon.Clone();
			if (cursor.Current != 58)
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
		ByteCursor search = cursor.Clone();
		ByteCursor lineEnd;
		while ((lineEnd = search.Find(10)) != null)
		{
			lineEnd++;
			if (lineEnd.Current != 32 && lineEnd.Current != 9)
			{
				break;
			}
			search = lineEnd.Clone();
		}
		if (lineEnd == null)
		{
			value = cursor.ToString();
		}
		else
		{
			value = cursor.GetString(lineEnd - cursor);
		}
		// This is computed before trimming, so it is the offset from the start of headers to the
		// end of the value's last line.
		endOffset = cursor - headers + value.Length;
		name = name.Trim(StringTable.Get(5105).ToCharArray());
		value = value.Trim(StringTable.Get(5105).ToCharArray());
		return true;
	}

	/// <summary>
	/// The name must begin a line, matched case-insensitively, and be followed directly by ':'. A
	/// line starting with CR or LF ends the search with false. startPosition is the cursor's
	/// absolute Position, while endOffset counts from the start of headers.
	/// </summary>
	public static bool FindHeader(ByteCursor headers, string name, ref string value, ref int startPosition, ref int endOffset)
	{
		bool first = true;
		ByteCursor cursor = headers.Clone();
		value = "";
		if (name.Length == 0)
		{
			return false;
		}
		if (cursor.IsEmpty())
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (cursor.AtEnd)
				{
					return false;
				}
				cursor = cursor.NextLine();
				if (cursor == null)
				{
					return false;
				}
				if (cursor.Current == 32 || cursor.Current == 9)
				{
					continue;
				}
				if (cursor.Current == 13 || cursor.Current == 10)
				{
					return false;
				}
			}
			first = false;
			if (ByteCursor.CompareNoCase(cursor, name, name.Length) != 0)
			{
				continue;
			}
			startPosition = cursor.Position;
			cursor += name.Length;
			if (cursor.Current != 58)
			{
				continue;
			}
			cursor++;
			ByteCursor search = cursor.Clone();
			ByteCursor lineStart;
			while ((lineStart = search.NextLine()) != null)
			{
				if (lineStart.Current != 32 && lineStart.Current != 9)
				{
					break;
				}
				search = lineStart.Clone();
			}
			if (lineStart == null)
			{
				value = cursor.ToString();
			}
			else
			{
				value = cursor.GetString(lineStart - cursor);
			}
			endOffset = cursor - headers + value.Length;
			// The value is trimmed only after endOffset is taken, so endOffset covers the
			// untrimmed value including any continuation lines.
			value = value.Trim(StringTable.Get(4714).ToCharArray());
			return true;
		}
	}

	/// <summary>
	/// The version text comes from table entry 8109.
	/// </summary>
	public static string GetVersion()
	{
		return StringTable.Get(8109);
	}

	/// <summary>
	/// Set to 76 by the static constructor; it is public and can be changed by callers.
	/// </summary>
	public static int LineLength;

	public static string PrimaryName;

	public static string SecondaryName;

	private static readonly byte[] keyData;

	private static string firstText;

	private static string secondText;

	private static string thirdText;

	private static string fourthText;
}
