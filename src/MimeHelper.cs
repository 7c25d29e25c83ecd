/*
 * Provides static helpers for a mail library: uudecoding byte ranges, reading text from a web
 * address or a file, building host names and message and unique identifiers, joining URLs, naming
 * transfer encodings, wrapping text, and pulling header names, values and parameters out of a
 * zdbwwhci cursor. The header readers move the cursor byte by byte and treat a line starting with
 * space or tab as a continuation of the header above it. They return trimmed text and, where
 * asked, the span they consumed. The identifier and host helpers build on GetMachineName, and the
 * static fields are set once by the static constructor.
 */
using System;
using System.Text;
using System.Security;
using System.Net;
using System.IO;

using System.Security.Cryptography;
using System.Collections.Generic;

#pragma warning disable CS1591

internal sealed class MimeHelper
{

	/// <summary>
	/// Set to 76 by the static constructor, the line limit MIME places on encoded lines.
	/// </summary>
	public static int MaxLineLength;
	public static string BreakChars;
	public static string MarkerText;
	/// <summary>
	/// Filled once by the static constructor: storedBytes as Encoding.Default bytes, the four texts
	/// through DecodeBase64.
	/// </summary>
	private static readonly byte[] storedBytes;
	private static string storedText1;
	private static string storedText2;
	private static string storedText3;
	private static string storedText4;
	public MimeHelper()
	{
	}

	/// <summary>
	/// Invalid Base64 throws FormatException from Convert.FromBase64String; the bytes are read back
	/// in the platform default encoding, so the result can differ between machines.
	/// </summary>
	internal static string DecodeBase64(string encoded)
	{
		byte[] array = Convert.FromBase64String(encoded);
		return Encoding.Default.GetString(array, 0, array.Length);
	}

	/// <summary>
	/// Rejects a disabled call, an empty code, or one longer than 2006 characters before
	/// validating; a null code throws on its Length.
	/// </summary>
	internal static bool CheckLicenseCode(string code, string product, bool enabled)
	{
		int num;
		if (enabled)
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		if (num == 0)
		{
			return false;
		}
		if (code.Length > 2006)
		{
			return false;
		}
		int num2;
		if (code.Length != 0)
		{
			num2 = 1;
		}
		else
		{
			num2 = 0;
		}
		if (num2 == 0)
		{
			return false;
		}
		return MimeHelper.ValidateLicenseCode(code, product, enabled);
	}

	internal static bool ValidateLicenseCode(string code, string product, bool enabled)
	{
		return zdbwwhdb.zdhllkxe(code);
	}

	internal static bool LoadLicenseCode(string code, Type type)
	{
		zdbwwhdb license = new zdbwwhdb();
		license.zdhllkxa(code);
		return false;
	}

	/// <summary>
	/// Decodes uuencoded text into output and returns the byte count; with output null it only
	/// counts. Each group of four 6-bit characters yields up to three bytes, limited by the bytes
	/// left in the line as given by its length character.
	/// </summary>
	public static int UUDecode(byte[] data, int offset, int count, ref byte[] output)
	{
		int written = 0;
		if (count == 0)
		{
			return written;
		}
		int lineLength = 0;
		int remaining = 0;
		// The array becomes a cursor moved offset bytes in; end comes from it through zckogelm, is
		// moved count bytes on, and the loop compares their zadqrogp positions.
		zdbwwhci current = (zdbwwhci)data;
		current += offset;
		zdbwwhci end = current.zckogelm();
		end += count;
		while (current.zadqrogp < end.zadqrogp)
		{
			// A fresh zeroed array each pass, so a short final group decodes with zeros in its
			// unfilled slots.
			byte[] group = new byte[4];
			int filled = 0;
			bool finished;
			do
			{
				byte value = current.zckogelj();
				current++;
				// A backtick stands for zero in uuencode; mapped to space it becomes 0 after the
				// 32 is subtracted below.
				if (value == 96)
				{
					value = 32;
				}
				// On CR the LF after it is skipped and the line length is cleared, so the
				// first printable character of the next line is read as its length character.
				if (value == 13 || value == 10)
				{
					if (value == 13 && current < end && current.zckogelj() == 10)
					{
						current++;
					}
					if (current.zadqrogp >= end.zadqrogp || current.zckogelj() == 0)
					{
						break;
					}
					lineLength = 0;
				}
				else if (value == 0)
				{
					break;
				}
				// Before a length character is seen, bytes at or below space are skipped; after
				// it, even a space counts as data value 0. A length character 'M' (77) gives
				// lineLength 45.
				if (value > 32 || lineLength > 0)
				{
					value = (byte)(value - 32);
					if (lineLength == 0)
					{
						lineLength = value;
						remaining = value;
					}
					else
					{
						group[filled] = value;
						filled++;
					}
				}
				finished = !(current < end);
			}
			while (!finished && filled < 4);
			// A line of length 4 yields 3 bytes from its first group and 1 from the next; later
			// groups on that line add nothing until a new length character resets remaining.
			int bytes = System.Math.Min(remaining, 3);
			// With output null nothing is written but written still grows, so the returned count
			// sizes the buffer for a second call.
			if (output != null)
			{
				// The three shifts repack four 6-bit values into three bytes, and the byte cast
				// drops high bits; for values 19, 22, 5, 12 the bytes are 76+1=77, (352+1)&255=97
				// and (320+12)&255=76.
				if (bytes > 0) output[written] = (byte)((group[0] << 2) + (group[1] >> 4));
				if (bytes > 1) output[written + 1] = (byte)((group[1] << 4) + (group[2] >> 2));
				if (bytes > 2) output[written + 2] = (byte)((group[2] << 6) + group[3]);
			}
			written += bytes;
			remaining -= bytes;
		}
		return written;
	}

	public static string ReadText(string source, Encoding encoding)
	{
		string text = dbwwhdx.zwpxxbil(14142);
		// A source starting with this prefix, compared without case, is fetched over WebRequest;
		// anything else is opened as a file path.
		if (string.Compare(source, 0, text, 0, text.Length, true) == 0)
		{
			WebResponse response = WebRequest.Create(source).GetResponse();
			Stream stream = response.GetResponseStream();
			StringBuilder stringBuilder = new StringBuilder();
			byte[] buffer = new byte[512];
			int read;
			// One Decoder keeps state across the 512-byte reads, so a multibyte character split
			// between two reads is still decoded whole.
			Decoder decoder = encoding.GetDecoder();
			char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];
			while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				int charCount = decoder.GetChars(buffer, 0, read, chars, 0);
				stringBuilder.Append(chars, 0, charCount);
			}
			// The flushing call with no input emits any character still held in the decoder from
			// an incomplete final sequence.
			int rest = decoder.GetChars(buffer, 0, 0, chars, 0, true);
			stringBuilder.Append(chars, 0, rest);
			stream.Close();
			response.Close();
			return stringBuilder.ToString();
		}
		FileStream fileStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
		byte[] array = new byte[fileStream.Length];
		fileStream.Read(array, 0, (int)fileStream.Length);
		fileStream.Close();
		return encoding.GetString(array, 0, array.Length);
	}

	/// <summary>
	/// Starts from a fallback string, cuts the machine name to 64 characters, passes it through
	/// zdbwwhcw.zdeeofps and trims a character set; an empty result or any exception leaves a
	/// fallback or partly processed value.
	/// </summary>
	public static string GetMachineName()
	{
		string result = dbwwhdx.zwpxxbil(14966);
		try
		{
			result = Environment.MachineName;
			if (result.Length > 64)
			{
				result = result.Substring(0, 64);
			}
			result = zdbwwhcw.zdeeofps(result, true).Trim(dbwwhdx.zwpxxbil(14855).ToCharArray());
			int num;
			if (result.Length != 0)
			{
				num = 1;
			}
			else
			{
				num = 0;
			}
			if (num == 0)
			{
				result = dbwwhdx.zwpxxbil(14966);
			}
		}
		catch
		{
		}
		return result;
	}

	public static string GetHostName()
	{
		string text = MimeHelper.GetMachineName();
		// A suffix is added only when the machine name lacks the searched text.
		if (text.IndexOf(dbwwhdx.zwpxxbil(14874)) == -1)
		{
			text += dbwwhdx.zwpxxbil(14867);
		}
		return text;
	}

	/// <summary>
	/// A null or empty host is replaced by the machine name. The seed text from sequence and count
	/// goes through zdbwwhcr.zvajnoxv, and three characters at index 24 are replaced by the
	/// formatted count, so that result must be at least 27 characters or Remove throws.
	/// </summary>
	public static string CreateMessageId(string host, EASendMail.MailStyle style, long sequence, int count)
	{
		string s;
		int num;
		if (!string.IsNullOrEmpty(host))
		{
			num = 0;
		}
		else
		{
			num = 1;
		}
		if (num != 0)
		{
			s = MimeHelper.GetMachineName();
		}
		else
		{
			s = host;
		}
		string seed = string.Format(dbwwhdx.zwpxxbil(13316), sequence, count);
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(zdbwwhcr.zvajnoxv(seed));
		string text = count.ToString(dbwwhdx.zwpxxbil(13397));
		stringBuilder.Remove(24, 3);
		stringBuilder.Insert(24, text);
		if (style == default(EASendMail.MailStyle))
		{
			return string.Format(dbwwhdx.zwpxxbil(13650), stringBuilder.ToString(), s);
		}
		// Fixed characters are written at positions 0, 1, 12, 21, 22 and 23 and the text is cut to
		// 30 characters, which needs at least 30 to be present.
		if (style == EASendMail.MailStyle.OutlookExpressStyle)
		{
			stringBuilder[0] = '0';
			stringBuilder[1] = '0';
			stringBuilder[12] = '$';
			stringBuilder[21] = '$';
			stringBuilder[22] = '0';
			stringBuilder[23] = '0';
			stringBuilder.Remove(30, stringBuilder.Length - 30);
			return string.Format(dbwwhdx.zwpxxbil(13650), stringBuilder.ToString(), s);
		}
		if (style == EASendMail.MailStyle.OutlookStyle)
		{
			stringBuilder.Remove(28, stringBuilder.Length - 28);
			string text2 = stringBuilder.ToString();
			stringBuilder.Remove(0, stringBuilder.Length);
			// Digits become letters: '0' (48) maps to 103, '5' (53) to 108, '9' (57) to 112, which
			// after ToUpper gives G, L and P; other characters pass through.
			for (int i = 0; i < text2.Length; i++)
			{
				int ch = text2[i];
				if (ch >= 48 && ch <= 57)
				{
					ch = 103 + ch - 48;
				}
				stringBuilder.Append(Convert.ToChar(ch));
			}
			return string.Format(dbwwhdx.zwpxxbil(13568), stringBuilder.ToString().ToUpper(), s);
		}
		// A style other than the three handled gives an empty string.
		return "";
	}

	public static string CreateUniqueId(EASendMail.MailStyle style, int count)
	{
		string machineName = MimeHelper.GetMachineName().ToUpper();
		DateTime now = DateTime.Now;
		// The cast keeps only the low 32 bits of the 100-nanosecond ticks, so this part repeats
		// about every 429 seconds.
		uint ticks = (uint)now.Ticks;
		return string.Format(dbwwhdx.zwpxxbil(15282), ticks, count.ToString(dbwwhdx.zwpxxbil(15169)), machineName);
	}

	public static string CombineUrl(string path, string baseUrl)
	{
		// A path holding this text is returned unchanged.
		if (path.IndexOf(dbwwhdx.zwpxxbil(15212)) != -1)
		{
			return path;
		}
		string text = dbwwhdx.zwpxxbil(15202);
		string text2 = baseUrl.TrimEnd(text.ToCharArray());
		// A path starting with a separator replaces everything in the base from the first
		// separator after either recognised prefix, keeping only the part up to that separator.
		if (path.IndexOfAny(text.ToCharArray()) == 0)
		{
			if (string.Compare(text2, 0, dbwwhdx.zwpxxbil(15207), 0, dbwwhdx.zwpxxbil(15207).Length, true) == 0)
			{
				int num = text2.IndexOfAny(text.ToCharArray(), dbwwhdx.zwpxxbil(15207).Length);
				if (num != -1)
				{
					text2 = text2.Substring(0, num);
				}
			}
			else if (string.Compare(text2, 0, dbwwhdx.zwpxxbil(15231), 0, dbwwhdx.zwpxxbil(15231).Length, true) == 0)
			{
				int num = text2.IndexOfAny(text.ToCharArray(), dbwwhdx.zwpxxbil(15231).Length);
				if (num != -1)
				{
					text2 = text2.Substring(0, num);
				}
			}
		}
		// Leading separators are stripped from the path and trailing ones from the base, and the
		// join format depends on whether the base still contains a slash.
		string text3 = path.TrimStart(text.ToCharArray());
		if (text2.IndexOf('/') != -1)
		{
			return string.Format(dbwwhdx.zwpxxbil(15222), text2, text3);
		}
		return string.Format(dbwwhdx.zwpxxbil(15111), text2, text3);
	}

	public static string GetTransferEncodingName(EASendMail.TransferEncodingType encoding)
	{
		// Values not listed in the switch keep this default name; both 8-bit variants map to the
		// same name.
		string result = dbwwhdx.zwpxxbil(15137);
		switch (encoding)
		{
			case EASendMail.TransferEncodingType.Encoding7bit:
				result = dbwwhdx.zwpxxbil(15137);
				break;
			case EASendMail.TransferEncodingType.EncodingBase64:
				result = dbwwhdx.zwpxxbil(15160);
				break;
			case EASendMail.TransferEncodingType.EncodingQuotedPrintable:
				result = dbwwhdx.zwpxxbil(15153);
				break;
			case EASendMail.TransferEncodingType.Encoding8bit:
				result = dbwwhdx.zwpxxbil(14528);
				break;
			case EASendMail.TransferEncodingType.Encoding8bitNoWrap:
				result = dbwwhdx.zwpxxbil(14528);
				break;
		}
		return result;
	}

	public static string WrapText(string text, int width, string lineBreak)
	{
		StringBuilder stringBuilder = new StringBuilder();
		if (text == null)
		{
			return stringBuilder.ToString();
		}
		int num;
		if (lineBreak != null)
		{
			num = 0;
		}
		else
		{
			num = 1;
		}
		// A null break string falls back to a fixed one, and widths below 10 are raised to 10.
		string newLine = (num != 0) ? dbwwhdx.zwpxxbil(14555) : lineBreak;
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
			string line = text.Substring(position, width);
			int index;
			// Inside each window, text through every occurrence of this string is copied as is and
			// position moves past it, so the window is measured again from there.
			while ((index = line.IndexOf(dbwwhdx.zwpxxbil(14556))) != -1)
			{
				stringBuilder.Append(line.Substring(0, index + 1));
				line = line.Substring(index + 1);
				position += index + 1;
			}
			if (line.Length >= width)
			{
				// When the character after the next one is CR or LF the full-width slice is copied
				// without an added break.
				if (position + line.Length < text.Length - 1 && (text[position + line.Length + 1] == '\r' || text[position + line.Length + 1] == '\n'))
				{
					stringBuilder.Append(line);
					position += line.Length;
					continue;
				}
				// The break goes after the last space, tab, ';', ',', '?' or '!', which stays on
				// the current line; with none the slice is cut hard at width. Width 10 on "alpha
				// beta gamma" with no marker gives "alpha ", a break, "beta ", a break, then
				// "gamma".
				index = line.LastIndexOfAny(array);
				if (index != -1)
				{
					stringBuilder.Append(line.Substring(0, index + 1));
					stringBuilder.Append(newLine);
					position += index + 1;
				}
				else
				{
					stringBuilder.Append(line);
					stringBuilder.Append(newLine);
					position += line.Length;
				}
			}
		}
		return stringBuilder.ToString();
	}

	public static string GetFileName(string path)
	{
		string result = "";
		char[] separator = new char[]
		{
			'\\',
			'/'
		};
		// Text after the last backslash or slash, trimmed; a path with neither is only trimmed,
		// and a null path throws.
		int index = path.LastIndexOfAny(separator);
		if (index == -1 || path.Length == 0)
		{
			result = path.Trim();
		}
		else
		{
			result = path.Substring(index + 1).Trim();
		}
		return result;
	}

	public static bool ReadHeaderValue(zdbwwhci source, ref string value)
	{
		value = "";
		if (source.zckogelg())
		{
			return false;
		}
		// The value ends at the first ';' (59), or runs to the end when there is none;
		// "text/plain; charset=x" gives "text/plain" before trimming.
		zdbwwhci end = source.zckogelq(59);
		if (end == null)
		{
			value = source.ToString();
		}
		else
		{
			value = source.zckogemi(end - source);
		}
		value = value.Trim(dbwwhdx.zwpxxbil(14508).ToCharArray());
		return true;
	}

	public static bool ReadHeaderParameter(zdbwwhci source, string name, ref string value)
	{
		value = "";
		if (source.zckogelg() || name.Length == 0)
		{
			return false;
		}
		zdbwwhci current = source.zckogelm();
		if (current.zadqrogs == 0)
		{
			return false;
		}
		// Checks each segment after a ';' in turn, so text before the first ';' is never matched
		// as a parameter.
		while ((current = current.zckogelq(59)) != null)
		{
			while (current.zadqrogq == 59 || current.zadqrogq == 32 || current.zadqrogq == 9 || current.zadqrogq == 13 || current.zadqrogq == 10)
			{
				current++;
			}
			if (current.zadqrogn)
			{
				return false;
			}
			if (zdbwwhci.zckogeme(current, name, name.Length) != 0)
			{
				continue;
			}
			current += name.Length;
			while (current.zadqrogq == 32 || current.zadqrogq == 9 || current.zadqrogq == 13 || current.zadqrogq == 10)
			{
				current++;
			}
			if (current.zadqrogn)
			{
				return false;
			}
			// The name must be followed, after optional whitespace, by '='; "names=x" therefore
			// does not match "name" and the search moves on.
			if (current.zadqrogq != 61)
			{
				continue;
			}
			current++;
			while (current.zadqrogq == 32 || current.zadqrogq == 9 || current.zadqrogq == 13 || current.zadqrogq == 10)
			{
				current++;
			}
			// An '=' with nothing after it returns true with an empty value.
			if (current.zadqrogn)
			{
				return true;
			}
			byte terminator = 59;
			// A quoted value runs to the closing quote (34), an unquoted one to the next ';' or
			// the end; `; charset="utf-8"` yields utf-8.
			if (current.zadqrogq == 34)
			{
				current++;
				terminator = 34;
			}
			zdbwwhci end = current.zckogelq(terminator);
			if (end == null)
			{
				value = current.ToString();
			}
			else
			{
				value = current.zckogemi(end - current);
			}
			value = value.Trim(dbwwhdx.zwpxxbil(14412).ToCharArray());
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the header at zero-based index. Each pass after the first moves to the next LF. A
	/// line starting with space or tab is a continuation and is skipped, and a line matching a
	/// fixed text ends the search with false.
	/// </summary>
	public static bool ReadHeader(zdbwwhci source, ref string name, ref string value, int index, ref int length)
	{
		int count = 0;
		bool first = true;
		zdbwwhci current = source.zckogelm();
		value = "";
		name = "";
		if (current.zckogelg())
		{
			return false;
		}
		if (current.zadqrogs == 0)
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (current.zadqrogn)
				{
					return false;
				}
				current = current.zckogelq(10);
				if (current == null)
				{
					return false;
				}
			}
			first = false;
			if (current.zadqrogq == 10)
			{
				current++;
				if (current.zadqrogq == 32 || current.zadqrogq == 9)
				{
					continue;
				}
				if (zdbwwhci.zckogeme(current, dbwwhdx.zwpxxbil(14445), dbwwhdx.zwpxxbil(14445).Length) == 0)
				{
					return false;
				}
			}
			zdbwwhci colon = current.zckogelq(58);
			// Without a colon the cursor steps one byte and the scan goes on.
			if (colon == null)
			{
				current++;
				continue;
			}
			name = current.zckogemi(colon - current);
			current = colon.zckogelm();
			if (current.zadqrogq != 58)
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
		bool found = false;
		zdbwwhci position = current.zckogelm();
		// The value runs over each following line that starts with space or tab and stops at the
		// first line that does not, including the line break before it.
		while (true)
		{
			zdbwwhci next = position.zckogelq(10);
			if (next == null)
			{
				break;
			}
			next++;
			if (next.zadqrogq != 32 && next.zadqrogq != 9)
			{
				value = current.zckogemi(next - current);
				found = true;
				break;
			}
			position = next.zckogelm();
		}
		if (!found)
		{
			value = current.ToString();
		}
		// Length is taken before trimming, so it covers the raw span from source to the end of the
		// value.
		length = current - source + value.Length;
		name = name.Trim(dbwwhdx.zwpxxbil(14462).ToCharArray());
		value = value.Trim(dbwwhdx.zwpxxbil(14462).ToCharArray());
		return true;
	}

	/// <summary>
	/// Looks up a header by name instead of by index; the name must be followed directly by ':', so
	/// searching "Subject" skips "Subject-X:".
	/// </summary>
	public static bool FindHeader(zdbwwhci source, string name, ref string value, ref int start, ref int length)
	{
		bool first = true;
		zdbwwhci current = source.zckogelm();
		value = "";
		if (name.Length == 0)
		{
			return false;
		}
		if (current.zckogelg())
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (current.zadqrogn)
				{
					return false;
				}
				current = current.zckogelt();
				if (current == null)
				{
					return false;
				}
				// A line starting with space or tab is a continuation and is skipped; a line
				// starting with CR or LF is the blank line ending the headers, which returns
				// false.
				if (current.zadqrogq == 32 || current.zadqrogq == 9)
				{
					continue;
				}
				if (current.zadqrogq == 13 || current.zadqrogq == 10)
				{
					return false;
				}
			}
			first = false;
			if (zdbwwhci.zckogeme(current, name, name.Length) != 0)
			{
				continue;
			}
			// Start is the cursor position of the header name, and length runs from source to the
			// end of the value before trimming.
			start = current.zadqrogp;
			current += name.Length;
			if (current.zadqrogq != 58)
			{
				continue;
			}
			current++;
			bool found = false;
			zdbwwhci position = current.zckogelm();
			while (true)
			{
				zdbwwhci next = position.zckogelt();
				if (next == null)
				{
					break;
				}
				if (next.zadqrogq != 32 && next.zadqrogq != 9)
				{
					value = current.zckogemi(next - current);
					found = true;
					break;
				}
				position = next.zckogelm();
			}
			if (!found)
			{
				value = current.ToString();
			}
			length = current - source + value.Length;
			value = value.Trim(dbwwhdx.zwpxxbil(14750).ToCharArray());
			return true;
		}
	}

	public static string GetDefaultText() { return dbwwhdx.zwpxxbil(14759); }


	/// <summary>
	/// Runs once before first use of the type; if a DecodeBase64 call throws here, the type fails
	/// to initialise and later uses raise TypeInitializationException.
	/// </summary>
	static MimeHelper()
	{
		MimeHelper.MaxLineLength = 76;
		MimeHelper.BreakChars = dbwwhdx.zwpxxbil(14627);
		MimeHelper.MarkerText = dbwwhdx.zwpxxbil(14628);
		MimeHelper.storedBytes = Encoding.Default.GetBytes(dbwwhdx.zwpxxbil(14700));
		MimeHelper.storedText1 = MimeHelper.DecodeBase64(dbwwhdx.zwpxxbil(14648));
		MimeHelper.storedText2 = MimeHelper.DecodeBase64(dbwwhdx.zwpxxbil(16022));
		MimeHelper.storedText3 = MimeHelper.DecodeBase64(dbwwhdx.zwpxxbil(14777));
		MimeHelper.storedText4 = MimeHelper.DecodeBase64(dbwwhdx.zwpxxbil(16099));
	}
}
