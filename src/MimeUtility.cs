using System;
using System.IO;
using System.Net;
using System.Text;
using EASendMail;

internal sealed class MimeUtility
{
	public static int ProductCode;

	public static string ProductName;

	public static string ProductTitle;

	private static readonly byte[] seedBytes;

	private static string storedValue1;

	private static string storedValue2;

	private static string storedValue3;

	private static string storedValue4;

	static MimeUtility()
	{
		ProductCode = 76;
		ProductName = jlihyhg.zraituxv(21817);
		ProductTitle = jlihyhg.zraituxv(21874);
		seedBytes = Encoding.Default.GetBytes(jlihyhg.zraituxv(21683));
		storedValue1 = DecodeBase64Text(jlihyhg.zraituxv(21539));
		storedValue2 = DecodeBase64Text(jlihyhg.zraituxv(21750));
		storedValue3 = DecodeBase64Text(jlihyhg.zraituxv(21878));
		storedValue4 = DecodeBase64Text(jlihyhg.zraituxv(21822));
	}

	internal static string DecodeBase64Text(string encoded)
	{
		byte[] bytes = Convert.FromBase64String(encoded);
		return Encoding.Default.GetString(bytes, 0, bytes.Length);
	}

	internal static bool IsValidCode(string code, string owner, bool enabled)
	{
		return enabled && code.Length <= 2006 && code.Length != 0 && MimeUtility.CheckCode(code, owner, enabled);
	}

	internal static bool CheckCode(string code, string owner, bool enabled)
	{
		return zjlihygk.zvnyoohs(code);
	}

	internal static bool RegisterCode(string code, Type ownerType)
	{
		new zjlihygk().zvnyooho(code);
		return false;
	}

	/// <summary>
	/// Decodes uuencoded lines, turning each group of four 6-bit characters into three bytes. With
	/// a null output nothing is written and only the count is returned, so a first call can size
	/// the buffer.
	/// </summary>
	public static int DecodeUuencoded(byte[] source, int offset, int length, ref byte[] output)
	{
		int count = 0;
		if (length == 0)
		{
			// Empty input decodes to nothing.
			return count;
		}
		int lineLength = 0;
		int remaining = 0;
		int index = 0;
		zjlihyfr current = (zjlihyfr)source;
		current += offset;
		zjlihyfr end = current.zufiandd();
		end += length;
		while (current.zcypbavh < end.zcypbavh)
		{
			// A fresh zeroed group per pass means a short final group decodes its missing slots as
			// zero.
			byte[] group = new byte[4];
			index = 0;
			do
			{
				byte value = current.zufianda();
				current++;
				if (value == 96)
				{
					// A backtick stands for zero, the same as a space, once 32 is subtracted.
					value = 32;
				}
				else if (value == 13 || value == 10)
				{
					// The LF of a CR LF pair is skipped as well. The end of the data or a zero
					// byte right after it ends decoding.
					if (value == 13 && current < end && current.zufianda() == 10)
					{
						current++;
					}
					if (current.zcypbavh >= end.zcypbavh || current.zufianda() == 0)
					{
						break;
					}
					// A new line starts, so its first printable character is read as the line
					// length again.
					lineLength = 0;
				}
				else if (value == 0)
				{
					break;
				}
				if (value > 32 || lineLength > 0)
				{
					value -= 32;
					// The first value on a line is its decoded length. It is kept only to mark the
					// line as started and is never written to output.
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
			while (current < end && index < 4);
			int bytes = System.Math.Min(remaining, 3);
			if (output != null)
			{
				// Example: values 1, 2, 3, 4 give bytes (1<<2)+(2>>4)=4, (2<<4)+(3>>2)=32 and
				// (3<<6)+4=196.
				if (bytes > 0) output[count] = (byte)((group[0] << 2) + (group[1] >> 4));
				if (bytes > 1) output[count + 1] = (byte)((group[1] << 4) + (group[2] >> 2));
				if (bytes > 2) output[count + 2] = (byte)((group[2] << 6) + group[3]);
			}
			// The count rises by at most three per group, limited by the bytes still left in the
			// line as given by its length character.
			count += bytes;
			remaining -= bytes;
		}
		return count;
	}

	public static string LoadText(string path, Encoding encoding)
	{
		string urlPrefix = jlihyhg.zraituxv(25845);
		if (string.Compare(path, 0, urlPrefix, 0, urlPrefix.Length, true) == 0)
		{
			WebResponse response = WebRequest.Create(path).GetResponse();
			Stream responseStream = response.GetResponseStream();
			StringBuilder builder = new StringBuilder();
			byte[] buffer = new byte[512];
			// One decoder is kept across reads, so a multibyte character split between two
			// 512-byte reads still decodes correctly.
			Decoder decoder = encoding.GetDecoder();
			char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];
			int read;
			while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
			{
				int charCount = decoder.GetChars(buffer, 0, read, chars, 0);
				builder.Append(chars, 0, charCount);
			}
			responseStream.Close();
			response.Close();
			return builder.ToString();
		}
		FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		byte[] data = new byte[fileStream.Length];
		// A single Read is issued for the whole length, and the length is cast to int.
		fileStream.Read(data, 0, (int)fileStream.Length);
		fileStream.Close();
		return encoding.GetString(data, 0, data.Length);
	}

	public static string CreateMessageId(string host, MailStyle style, long ticks, int index)
	{
		string hostName = (string.IsNullOrEmpty(host) ? MimeUtility.GetLocalHostName() : host);
		string seed = string.Format(jlihyhg.zraituxv(25127), ticks, index);
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(zjlihyga.ziqkegcn(seed));
		string indexText = index.ToString(jlihyhg.zraituxv(25093));
		// Characters 24 to 26 of the hashed seed are replaced by the formatted index, so ids made
		// at the same tick still differ.
		stringBuilder.Remove(24, 3);
		stringBuilder.Insert(24, indexText);
		if (style == MailStyle.None)
		{
			string id = stringBuilder.ToString();
			return string.Format(jlihyhg.zraituxv(26980), id, hostName);
		}
		if (style == MailStyle.OutlookExpressStyle)
		{
			// This style fixes some positions to set characters and cuts the id to 30 characters.
			stringBuilder[0] = '0';
			stringBuilder[1] = '0';
			stringBuilder[12] = '$';
			stringBuilder[21] = '$';
			stringBuilder[22] = '0';
			stringBuilder[23] = '0';
			stringBuilder.Remove(30, stringBuilder.Length - 30);
			return string.Format(jlihyhg.zraituxv(26980), stringBuilder.ToString(), hostName);
		}
		if (style == MailStyle.OutlookStyle)
		{
			stringBuilder.Remove(28, stringBuilder.Length - 28);
			string text = stringBuilder.ToString();
			stringBuilder.Remove(0, stringBuilder.Length);
			for (int i = 0; i < text.Length; i++)
			{
				int character = (int)text[i];
				if (character >= 48 && character <= 57)
				{
					// Digits map onto the letters g to p before upper-casing. For example '3' (51)
					// becomes 103+3=106, 'j', then 'J'.
					character = 103 + character - 48;
				}
				stringBuilder.Append(Convert.ToChar(character));
			}
			return string.Format(jlihyhg.zraituxv(26957), stringBuilder.ToString().ToUpper(), hostName);
		}
		// Any other style gives an empty id.
		return "";
	}

	public static string GetLocalHostName()
	{
		string text = jlihyhg.zraituxv(26930);
		try
		{
			text = Environment.MachineName;
			// The machine name is cut to 64 characters before it is cleaned and trimmed.
			if (text.Length > 64)
			{
				text = text.Substring(0, 64);
			}
			text = zjlihygf.zhqaqtdw(text, true).Trim(jlihyhg.zraituxv(26933).ToCharArray());
			// If nothing is left after trimming, the default name is used. Any exception also
			// keeps the default.
			if (text.Length == 0)
			{
				text = jlihyhg.zraituxv(26930);
			}
		}
		catch
		{
		}
		return text;
	}

	public static string GetLocalDomainName()
	{
		string text = MimeUtility.GetLocalHostName();
		if (text.IndexOf(jlihyhg.zraituxv(26920)) == -1)
		{
			text += jlihyhg.zraituxv(26926);
		}
		return text;
	}

	public static string CreateUniqueId(MailStyle style, int index)
	{
		string hostName = MimeUtility.GetLocalHostName().ToUpper();
		DateTime now = DateTime.Now;
		// The cast keeps only the low 32 bits of the tick count, so the value wraps.
		uint ticks = (uint)now.Ticks;
		return string.Format(jlihyhg.zraituxv(26918), ticks, index.ToString(jlihyhg.zraituxv(26898)), hostName);
	}

	public static string ResolveUrl(string path, string baseUrl)
	{
		if (path.IndexOf(jlihyhg.zraituxv(27130)) != -1)
		{
			return path;
		}
		string separators = jlihyhg.zraituxv(27128);
		string root = baseUrl.TrimEnd(separators.ToCharArray());
		// A path that starts with a separator is taken as root-relative. The base is then cut back
		// to the part before the first separator that follows the matched prefix.
		if (path.IndexOfAny(separators.ToCharArray()) == 0)
		{
			if (string.Compare(root, 0, jlihyhg.zraituxv(27103), 0, jlihyhg.zraituxv(27103).Length, true) == 0)
			{
				int hostEnd = root.IndexOfAny(separators.ToCharArray(), jlihyhg.zraituxv(27103).Length);
				if (hostEnd != -1)
				{
					root = root.Substring(0, hostEnd);
				}
			}
			else if (string.Compare(root, 0, jlihyhg.zraituxv(27095), 0, jlihyhg.zraituxv(27095).Length, true) == 0)
			{
				int hostEnd = root.IndexOfAny(separators.ToCharArray(), jlihyhg.zraituxv(27095).Length);
				if (hostEnd != -1)
				{
					root = root.Substring(0, hostEnd);
				}
			}
		}
		// Leading separators are dropped so the join adds exactly one.
		string relative = path.TrimStart(separators.ToCharArray());
		if (root.IndexOf('/') != -1)
		{
			return string.Format(jlihyhg.zraituxv(27086), root, relative);
		}
		return string.Format(jlihyhg.zraituxv(27078), root, relative);
	}

	public static string GetTransferEncodingName(TransferEncodingType encoding)
	{
		string result = jlihyhg.zraituxv(27070);
		switch (encoding)
		{
		case TransferEncodingType.Encoding7bit:
			result = jlihyhg.zraituxv(27070);
			break;
		case TransferEncodingType.EncodingBase64:
			result = jlihyhg.zraituxv(27060);
			break;
		case TransferEncodingType.EncodingQuotedPrintable:
			result = jlihyhg.zraituxv(27053);
			break;
		case TransferEncodingType.Encoding8bit:
			result = jlihyhg.zraituxv(27036);
			break;
		// The no-wrap variant uses the same header name as plain 8bit. Unlisted values keep the
		// 7bit default.
		case TransferEncodingType.Encoding8bitNoWrap:
			result = jlihyhg.zraituxv(27036);
			break;
		}
		return result;
	}

	public static string WrapText(string text, int maxLineLength, string lineBreak)
	{
		StringBuilder stringBuilder = new StringBuilder();
		if (text == null)
		{
			return stringBuilder.ToString();
		}
		string breakText = ((lineBreak == null) ? jlihyhg.zraituxv(27031) : lineBreak);
		// Widths below 10 are raised to 10.
		if (maxLineLength < 10)
		{
			maxLineLength = 10;
		}
		char[] array = new char[] { ' ', '\t', ';', ',', '?', '!' };
		int position = 0;
		while (position < text.Length)
		{
			// A remainder shorter than the width is copied as is.
			if (text.Length - position < maxLineLength)
			{
				stringBuilder.Append(text.Substring(position));
				break;
			}
			string chunk = text.Substring(position, maxLineLength);
			int index;
			// Line ends already inside the window are copied through, and the position moves past
			// each one.
			while ((index = chunk.IndexOf(jlihyhg.zraituxv(27028))) != -1)
			{
				stringBuilder.Append(chunk.Substring(0, index + 1));
				chunk = chunk.Substring(index + 1);
				position += index + 1;
			}
			if (chunk.Length >= maxLineLength)
			{
				// If a line end comes just after the window, the chunk is kept whole instead of
				// being broken.
				if (position + chunk.Length < text.Length - 1 && (text[position + chunk.Length + 1] == '\r' || text[position + chunk.Length + 1] == '\n'))
				{
					stringBuilder.Append(chunk);
					position += chunk.Length;
					continue;
				}
				// The break goes after the last space, tab or punctuation mark in the window. With
				// none, the line is broken hard at full width.
				index = chunk.LastIndexOfAny(array);
				if (index != -1)
				{
					stringBuilder.Append(chunk.Substring(0, index + 1));
					stringBuilder.Append(breakText);
					position += index + 1;
				}
				else
				{
					stringBuilder.Append(chunk);
					stringBuilder.Append(breakText);
					position += chunk.Length;
				}
			}
		}
		return stringBuilder.ToString();
	}

	public static string GetFileName(string path)
	{
		string text = "";
		// An empty path gives an empty name.
		if (path.Length != 0)
		{
			char[] array = new char[] { '\\', '/' };
			int index = path.LastIndexOfAny(array);
			if (index != -1)
			{
				text = path.Substring(index + 1).Trim();
			}
			else
			{
				text = path.Trim();
			}
		}
		return text;
	}

	public static bool GetMainValue(zjlihyfr source, ref string value)
	{
		value = "";
		if (source.zufiancx())
		{
			return false;
		}
		// The main value is whatever comes before the first ';'. With no ';' it is the whole text.
		zjlihyfr separator = source.zufiandh(59);
		if (separator == null)
		{
			value = source.ToString();
		}
		else
		{
			value = source.zufiandz(separator - source);
		}
		value = value.Trim(jlihyhg.zraituxv(27291).ToCharArray());
		return true;
	}

	public static bool GetParameterValue(zjlihyfr source, string name, ref string value)
	{
		value = "";
		if (source.zufiancx() || name.Length == 0)
		{
			return false;
		}
		zjlihyfr current = source.zufiandd();
		if (current.zcypbavk == 0)
		{
			return false;
		}
		while ((current = current.zufiandh(59)) != null)
		{
			// Separators and whitespace after each ';' are skipped before the name is compared.
			while (current.zcypbavi == 59 || current.zcypbavi == 32 || current.zcypbavi == 9 || current.zcypbavi == 13 || current.zcypbavi == 10)
			{
				current++;
			}
			if (current.zcypbavf)
			{
				return false;
			}
			if (zjlihyfr.zufiandv(current, name, name.Length) != 0)
			{
				continue;
			}
			current += name.Length;
			while (current.zcypbavi == 32 || current.zcypbavi == 9 || current.zcypbavi == 13 || current.zcypbavi == 10)
			{
				current++;
			}
			if (current.zcypbavf)
			{
				return false;
			}
			// A name match not followed by '=' is treated as a longer name, and the search goes
			// on.
			if (current.zcypbavi != 61)
			{
				continue;
			}
			current++;
			while (current.zcypbavi == 32 || current.zcypbavi == 9 || current.zcypbavi == 13 || current.zcypbavi == 10)
			{
				current++;
			}
			if (current.zcypbavf)
			{
				// An '=' at the end of the text counts as found with an empty value.
				return true;
			}
			byte terminator = 59;
			// A quoted value runs to the closing quote. An unquoted one runs to the next ';'.
			if (current.zcypbavi == 34)
			{
				current++;
				terminator = 34;
			}
			zjlihyfr end = current.zufiandh(terminator);
			if (end == null)
			{
				value = current.ToString();
			}
			else
			{
				value = current.zufiandz(end - current);
			}
			value = value.Trim(jlihyhg.zraituxv(27267).ToCharArray());
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the header at the zero-based position index. The length is measured from the start
	/// of source to the end of the untrimmed value.
	/// </summary>
	public static bool GetHeaderAt(zjlihyfr source, ref string name, ref string value, int index, ref int length)
	{
		zjlihyfr current = source.zufiandd();
		int count = 0;
		bool first = true;
		value = "";
		name = "";
		if (current.zufiancx())
		{
			return false;
		}
		if (current.zcypbavk == 0)
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (current.zcypbavf)
				{
					return false;
				}
				current = current.zufiandh(10);
				if (current == null)
				{
					return false;
				}
			}
			first = false;
			if (current.zcypbavi == 10)
			{
				current++;
				// A line that starts with a space or tab continues the previous header, so it is
				// not counted as a new one.
				if (current.zcypbavi == 32 || current.zcypbavi == 9)
				{
					continue;
				}
				if (zjlihyfr.zufiandv(current, jlihyhg.zraituxv(27397), jlihyhg.zraituxv(27397).Length) == 0)
				{
					return false;
				}
			}
			zjlihyfr colon = current.zufiandh(58);
			if (colon == null)
			{
				current++;
				continue;
			}
			name = current.zufiandz(colon - current);
			current = colon.zufiandd();
			if (current.zcypbavi != 58)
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
		zjlihyfr scan = current.zufiandd();
		zjlihyfr next;
		while ((next = scan.zufiandh(10)) != null)
		{
			next++;
			// Continuation lines that start with a space or tab are joined into the value.
			if (next.zcypbavi != 32 && next.zcypbavi != 9)
			{
				break;
			}
			scan = next.zufiandd();
		}
		if (next == null)
		{
			value = current.ToString();
		}
		else
		{
			value = current.zufiandz(next - current);
		}
		length = current - source + value.Length;
		name = name.Trim(jlihyhg.zraituxv(27629).ToCharArray());
		value = value.Trim(jlihyhg.zraituxv(27629).ToCharArray());
		return true;
	}

	public static bool FindHeader(zjlihyfr source, string name, ref string value, ref int position, ref int length)
	{
		zjlihyfr current = source.zufiandd();
		bool first = true;
		value = "";
		if (name.Length == 0)
		{
			return false;
		}
		if (current.zufiancx())
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (current.zcypbavf)
				{
					return false;
				}
				current = current.zufiandk();
				if (current == null)
				{
					return false;
				}
				if (current.zcypbavi == 32 || current.zcypbavi == 9)
				{
					continue;
				}
				// A blank line ends the header block, so a header after it is never found.
				if (current.zcypbavi == 13 || current.zcypbavi == 10)
				{
					return false;
				}
			}
			first = false;
			if (zjlihyfr.zufiandv(current, name, name.Length) != 0)
			{
				continue;
			}
			position = current.zcypbavh;
			current += name.Length;
			// The name must be followed directly by ':'. A longer name that shares the prefix is
			// skipped.
			if (current.zcypbavi != 58)
			{
				continue;
			}
			current++;
			zjlihyfr scan = current.zufiandd();
			zjlihyfr next;
			while ((next = scan.zufiandk()) != null && (next.zcypbavi == 32 || next.zcypbavi == 9))
			{
				scan = next.zufiandd();
			}
			if (next == null)
			{
				value = current.ToString();
			}
			else
			{
				value = current.zufiandz(next - current);
			}
			// The length spans from the start of source to the end of the raw value, before
			// trimming.
			length = current - source + value.Length;
			value = value.Trim(jlihyhg.zraituxv(27522).ToCharArray());
			return true;
		}
	}

	public static string GetProductText()
	{
		return jlihyhg.zraituxv(21563);
	}
}
