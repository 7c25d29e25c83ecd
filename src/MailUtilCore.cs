/*
 * Static helpers for building and parsing MIME mail: uudecoding, line wrapping, header and
 * parameter lookup over a BytePointer buffer, Message-ID and Content-ID generation, path joining,
 * and reading text from a file or an http(s) address. The header and parameter parsers clone the
 * incoming BytePointer and advance the copy with FindChar or NextLine, so the caller's pointer is
 * not moved. They return results through ref arguments and report with a bool whether a match was
 * found. The static constructor fills the shared line-length, line-break and alphabet fields
 * before any member runs. License checks pass the code on to LicenseCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Net.Mime;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using EASendMail;

internal sealed class MailUtilCore
{
	static MailUtilCore()
	{
		MaxLineLength = 76;
		CrLf = "\r\n";
		CrLfTab = "\r\n\t";
		Base64Chars = Encoding.Default.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");
		// Each ComponentId field holds the text DecodeBase64 produces from a literal, so its
		// characters depend on Encoding.Default.
		ComponentId1 = DecodeBase64("ezdFOUY2QjMyLTExMjAtNGQ1OC1BM0ExLUJEN0I4NjU0RUI3QX0=");
		ComponentId2 = DecodeBase64("ezk5MkY3QzlFLUQwMDItNDhjNy1BNTU3LTNGQTJBMDNBN0MzQn0=");
		ComponentId3 = DecodeBase64("e0FCMzNCNDZCLUQ1RUYtNDAwNS1BNEU1LTBCN0ZCRERFMUExM30=");
		ComponentId4 = DecodeBase64("e0IyMEE0QTUzLUU1M0ItNERCOS1BNjVELUJCREY2QzcxOUQzRn0=");
	}

	/// <summary>
	/// Invalid Base64 makes Convert.FromBase64String throw FormatException. The bytes are read with
	/// Encoding.Default, which is the ANSI code page on .NET Framework and UTF-8 on .NET Core.
	/// </summary>
	internal static string DecodeBase64(string encoded)
	{
		byte[] array = Convert.FromBase64String(encoded);
		return Encoding.Default.GetString(array, 0, array.Length);
	}

	/// <summary>
	/// Disabled, empty or over-long (more than 2006 characters) codes are refused before
	/// VerifyLicenseCode is called. A null code throws at the Length check.
	/// </summary>
	internal static bool CheckLicenseCode(string code, string product, bool enabled)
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
		return VerifyLicenseCode(code, product, enabled);
	}

	/// <summary>
	/// Only the code reaches LicenseCode.Verify; that call alone decides the result.
	/// </summary>
	internal static bool VerifyLicenseCode(string code, string product, bool enabled)
	{
		return LicenseCode.Verify(code);
	}

	internal static bool LoadLicenseCode(string code, Type type)
	{
		LicenseCode licenseCode = new LicenseCode();
		licenseCode.Load(code);
		return false;
	}

	/// <summary>
	/// Decodes uuencoded lines. The first printable character of each line gives its byte count
	/// plus 32, and each later group of four characters carries 6 bits apiece and yields up to
	/// three bytes. Returns the number of bytes produced. When output is null it only counts, so a
	/// caller can size the buffer from that count. A zero byte ends decoding.
	/// </summary>
	public static int UUDecode(byte[] source, int offset, int count, ref byte[] output)
	{
		BytePointer current = null;
		BytePointer end = null;
		int num = 0;
		if (count == 0)
		{
			return num;
		}
		int lineLength = 0;
		int remaining = 0;
		int index = 0;
		current = (BytePointer)source;
		current += offset;
		end = current.Clone();
		end += count;
		while (current.Offset != end.Offset)
		{
			byte[] array = new byte[4];
			index = 0;
			do
			{
				byte b = current.PeekByte();
				current++;
				// A backtick stands for value zero, the same as a space, once 32 is subtracted.
				if (b == 96)
				{
					b = 32;
				}
				else if (b == 13 || b == 10)
				{
					// Skips the LF of a CRLF pair; a bare LF or CR swallows nothing more.
					if (current.Offset >= end.Offset)
					{
						break;
					}
					if (b == 13 && current.PeekByte() == 10)
						current++;
					if (current.Offset >= end.Offset || current.PeekByte() == 0)
					{
						break;
					}
					// Resetting lineLength makes the next printable character be read as the new
					// line's length. The CR or LF itself is then skipped, because it is not above
					// 32 and lineLength is zero.
					lineLength = 0;
				}
				else if (b == 0)
				{
					break;
				}
				// For example, a length character 'M' (77) gives 45, so the line yields 45 bytes
				// over fifteen groups. A leading backtick or space gives a zero length and is
				// ignored.
				if (b > 32 || lineLength > 0)
				{
					b -= 32;
					if (lineLength == 0)
					{
						lineLength = b;
						remaining = b;
					}
					else
					{
						array[index] = b;
						index++;
					}
				}
			}
			while (current < end && index < 4);
			// Limits the output to the bytes still owed by the line. With length 5, the first
			// group gives 3 bytes and the second gives 2; any padding groups after that give 0.
			int bytes = System.Math.Min(remaining, 3);
			if (output != null)
			{
				// Rebuilds three 8-bit bytes from four 6-bit values. The byte cast drops the bits
				// shifted above bit 7.
				if (bytes > 0) output[num] = (byte)((array[0] << 2) + (array[1] >> 4));
				if (bytes > 1) output[num + 1] = (byte)((array[1] << 4) + (array[2] >> 2));
				if (bytes > 2) output[num + 2] = (byte)((array[2] << 6) + array[3]);
			}
			num += bytes;
			remaining -= bytes;
		}
		return num;
	}

	public static string ReadText(string path, Encoding encoding)
	{
		string a = "http";
		// The case-insensitive "http" prefix test also matches "https" addresses.
		if (string.Compare(path, 0, a, 0, a.Length, true) == 0)
		{
			WebResponse response = WebRequest.Create(path).GetResponse();
			Stream responseStream = response.GetResponseStream();
			byte[] array = new byte[512];
			int count;
			StringBuilder stringBuilder = new StringBuilder();
			// A Decoder keeps multi-byte characters that are split across 512-byte reads intact.
			// The final flush call emits any bytes it still holds.
			Decoder decoder = encoding.GetDecoder();
			char[] chars = new char[encoding.GetMaxCharCount(array.Length)];
			while ((count = responseStream.Read(array, 0, array.Length)) > 0)
			{
				int charCount = decoder.GetChars(array, 0, count, chars, 0);
				stringBuilder.Append(chars, 0, charCount);
			}
			int rest = decoder.GetChars(array, 0, 0, chars, 0, true);
			stringBuilder.Append(chars, 0, rest);
			response.Close();
			responseStream.Close();
			return stringBuilder.ToString();
		}
		// Local files are read in one Read call sized to the file length.
		FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		byte[] array2 = new byte[fileStream.Length];
		fileStream.Read(array2, 0, (int)fileStream.Length);
		fileStream.Close();
		return encoding.GetString(array2, 0, array2.Length);
	}

	/// <summary>
	/// Hashes ticks joined with index, then overwrites characters 24–26 with the index as three
	/// lowercase hex digits. For example, index 10 gives "00a". The hash string must therefore be
	/// at least 27 characters long. Each MailStyle reshapes the result, and any other style returns
	/// an empty string.
	/// </summary>
	public static string CreateMessageId(string domain, MailStyle style, long ticks, int index)
	{
		string text = (!string.IsNullOrEmpty(domain)) ? domain : MailUtilCore.GetHostName();
		StringBuilder stringBuilder = new StringBuilder();
		string str = index.ToString("x3");
		string str2 = string.Format("{0}{1}", ticks, index);
		stringBuilder.Append(HashUtil.GetHashString(str2));
		stringBuilder.Remove(24, 3);
		stringBuilder.Insert(24, str);
		if (style == MailStyle.Eml)
		{
			string str3 = stringBuilder.ToString();
			return string.Format("<{0}@{1}>", str3, text);
		}
		if (style == MailStyle.OutlookExpressStyle)
		{
			// The Outlook Express form fixes positions 0, 1, 12, 21, 22 and 23 and then truncates
			// to 30 characters.
			stringBuilder[0] = '0';
			stringBuilder[1] = '0';
			stringBuilder[12] = '$';
			stringBuilder[21] = '$';
			stringBuilder[22] = '0';
			stringBuilder[23] = '0';
			stringBuilder.Remove(30, stringBuilder.Length - 30);
			return string.Format("<{0}@{1}>", stringBuilder.ToString(), text);
		}
		if (style == MailStyle.OutlookStyle)
		{
			stringBuilder.Remove(28, stringBuilder.Length - 28);
			string text2 = stringBuilder.ToString();
			stringBuilder.Remove(0, stringBuilder.Length);
			for (int i = 0; i < text2.Length; i++)
			{
				int num = (int)text2[i];
				if (num >= 48 && num <= 57)
				{
					// Maps digits to letters: '0' (48) becomes 'g' (103) and '9' becomes 'p'.
					// After ToUpper the id has no digits, and '.' joins it to the domain instead
					// of '@'.
					num = 103 + num - 48;
				}
				stringBuilder.Append(Convert.ToChar(num));
			}
			return string.Format("<{0}.{1}>", stringBuilder.ToString().ToUpper(), text);
		}
		return "";
	}

	/// <summary>
	/// Falls back to "host" when trimming of dots, dashes and whitespace leaves nothing. If an
	/// exception is thrown, text keeps the last value assigned to it.
	/// </summary>
	public static string GetHostName()
	{
		string text = "host";
		try
		{
			text = Environment.MachineName;
			if (text.Length > 64)
			{
				text = text.Substring(0, 64);
			}
			text = IdnHelper.EncodeHost(text, true).Trim(".- \t".ToCharArray());
			if (text.Length == 0)
			{
				text = "host";
			}
		}
		catch
		{
		}
		return text;
	}

	public static string GetDomainName()
	{
		// A host name without a dot gets ".domain" appended, so "PC1" becomes "PC1.domain".
		string text = MailUtilCore.GetHostName();
		if (text.IndexOf(".") == -1)
		{
			text += ".domain";
		}
		return text;
	}

	public static string CreateContentId(MailStyle style, int index)
	{
		string text = MailUtilCore.GetHostName().ToUpper();
		DateTime now = DateTime.Now;
		// Keeps only the low 32 bits of the current tick count. The index is zero-padded to ten
		// digits, so 7 becomes "0000000007".
		uint ticks = (uint)now.Ticks;
		return string.Format("{0}_{1}@{2}", ticks, index.ToString("d10"), text);
	}

	public static string CombinePath(string path, string basePath)
	{
		// Any colon, as in a drive letter or URL scheme, marks the path as absolute, and it is
		// returned unchanged.
		if (path.IndexOf(":") != -1)
		{
			return path;
		}
		string text = "\\/";
		string text2 = basePath.TrimEnd(text.ToCharArray());
		if (path.IndexOfAny(text.ToCharArray()) == 0)
		{
			if (string.Compare(text2, 0, "http://", 0, "http://".Length, true) == 0)
			{
				int num = text2.IndexOfAny(text.ToCharArray(), "http://".Length);
				if (num != -1)
				{
					text2 = text2.Substring(0, num);
				}
			}
			else if (string.Compare(text2, 0, "https://", 0, "https://".Length, true) == 0)
			{
				int num = text2.IndexOfAny(text.ToCharArray(), "https://".Length);
				if (num != -1)
				{
					text2 = text2.Substring(0, num);
				}
			}
		}
		string text3 = path.TrimStart(text.ToCharArray());
		// The separator follows the base: '/' if the base has one, otherwise '\'.
		if (text2.IndexOf('/') != -1)
		{
			return string.Format("{0}/{1}", text2, text3);
		}
		return string.Format("{0}\\{1}", text2, text3);
	}

	public static string GetTransferEncodingName(TransferEncodingType encoding)
	{
		string result = "7bit";
		switch (encoding)
		{
		case TransferEncodingType.Encoding7bit:
			result = "7bit";
			break;
		case TransferEncodingType.EncodingBase64:
			result = "base64";
			break;
		case TransferEncodingType.EncodingQuotedPrintable:
			result = "quoted-printable";
			break;
		case TransferEncodingType.Encoding8bit:
			result = "8bit";
			break;
		// Both 8-bit variants give the same header value. Unlisted values fall back to "7bit".
		case TransferEncodingType.Encoding8bitNoWrap:
			result = "8bit";
			break;
		}
		return result;
	}

	/// <summary>
	/// Breaks text into lines of at most maxLength characters, which is raised to 10 if smaller.
	/// Existing newlines inside each window are copied through. A full window breaks after its last
	/// space, tab, ';', ',', '?' or '!', which stays on the line, or else is cut hard. For example,
	/// maxLength 10 and "hello big world" give "hello big \r\nworld".
	/// </summary>
	public static string WrapText(string source, int maxLength, string lineBreak)
	{
		StringBuilder stringBuilder = new StringBuilder();
		if (source == null)
		{
			return stringBuilder.ToString();
		}
		string text = (lineBreak != null) ? lineBreak : "\r\n";
		if (maxLength < 10)
		{
			maxLength = 10;
		}
		char[] anyOf = new char[]
		{
			' ',
			'\t',
			';',
			',',
			'?',
			'!'
		};
		int i = 0;
		while (i < source.Length)
		{
			if (source.Length - i < maxLength)
			{
				stringBuilder.Append(source.Substring(i));
				break;
			}
			string text2 = source.Substring(i, maxLength);
			int startIndex;
			while ((startIndex = text2.IndexOf("\n")) != -1)
			{
				stringBuilder.Append(text2.Substring(0, startIndex + 1));
				text2 = text2.Substring(startIndex + 1);
				i += startIndex + 1;
			}
			if (text2.Length >= maxLength)
			{
				// Copies the window without a break when the second character after it is a CR or
				// LF.
				if (i + text2.Length < source.Length - 1)
				{
					if (source[i + text2.Length + 1] == '\r' || source[i + text2.Length + 1] == '\n')
					{
						stringBuilder.Append(text2);
						i += text2.Length;
						continue;
					}
				}
				startIndex = text2.LastIndexOfAny(anyOf);
				if (startIndex != -1)
				{
					stringBuilder.Append(text2.Substring(0, startIndex + 1));
					stringBuilder.Append(text);
					i += startIndex + 1;
					continue;
				}
				stringBuilder.Append(text2);
				stringBuilder.Append(text);
				i += text2.Length;
			}
		}
		return stringBuilder.ToString();
	}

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
			// Returns the text after the last slash or backslash, trimmed. An empty path returns
			// an empty string, and null throws.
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
		else
		{
			result = path.Trim();
		}
		return result;
	}

	/// <summary>
	/// Returns the text before the first ';' (59), trimmed. "text/plain; charset=utf-8" yields
	/// "text/plain". The result is false only for an empty source.
	/// </summary>
	public static bool GetFirstValue(BytePointer source, ref string value)
	{
		value = "";
		if (source.IsEmpty())
		{
			return false;
		}
		BytePointer separator = source.FindChar(59);
		if (separator == null)
		{
			value = source.ToString();
		}
		else
		{
			value = source.GetString(separator - source);
		}
		value = value.Trim(" \r\n\t;".ToCharArray());
		return true;
	}

	public static bool GetParameter(BytePointer source, string name, ref string value)
	{
		value = "";
		if (source.IsEmpty() || name.Length == 0)
		{
			return false;
		}
		BytePointer current = source.Clone();
		if (current.Length == 0)
		{
			return false;
		}
		// Only text after a ';' is searched, so the leading value is never taken as a parameter. A
		// name that matches only a prefix, such as "char" in "charset=", fails the '=' test, and
		// the search moves on to the next ';'.
		while ((current = current.FindChar(59)) != null)
		{
			while (current.Value == 59 || current.Value == 32 || current.Value == 9 || current.Value == 13 || current.Value == 10)
			{
				current++;
			}
			if (current.IsEnd)
			{
				return false;
			}
			if (BytePointer.CompareText(current, name, name.Length) != 0)
			{
				continue;
			}
			current += name.Length;
			while (current.Value == 32 || current.Value == 9 || current.Value == 13 || current.Value == 10)
			{
				current++;
			}
			if (current.IsEnd)
			{
				return false;
			}
			if (current.Value == 61)
			{
				current++;
				while (current.Value == 32 || current.Value == 9 || current.Value == 13 || current.Value == 10)
				{
					current++;
				}
				if (current.IsEnd)
				{
					return true;
				}
				byte b = 59;
				// A quoted value runs to the closing quote, and an unquoted one to the next ';'.
				// So charset="utf-8" yields utf-8, while "=" at the end of the buffer returns true
				// with an empty value.
				if (current.Value == 34)
				{
					current++;
					b = 34;
				}
				BytePointer valueEnd = current.FindChar((int)b);
				if (valueEnd == null)
				{
					value = current.ToString();
				}
				else
				{
					value = current.GetString(valueEnd - current);
				}
				value = value.Trim(" \r\n\t;\"".ToCharArray());
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Finds the zero-based index-th header and returns its name and its value, including folded
	/// continuation lines. Only the ends of the value are trimmed. consumed is the distance from
	/// source to the end of the header's last line, taken before trimming. A blank line ends the
	/// header block and returns false.
	/// </summary>
	public static bool GetHeaderAt(BytePointer source, ref string name, ref string value, int index, ref int consumed)
	{
		int num = 0;
		bool flag = true;
		BytePointer current = source.Clone();
		value = "";
		name = "";
		if (current.IsEmpty())
		{
			return false;
		}
		if (current.Length == 0)
		{
			return false;
		}
		for (;;)
		{
			if (!flag)
			{
				if (current.IsEnd)
				{
					return false;
				}
				current = current.FindChar(10);
				if (current == null)
				{
					return false;
				}
			}
			flag = false;
			if (current.Value == 10)
			{
				current++;
				// A line starting with a space or tab continues the previous header, so it is
				// skipped without being counted.
				if (current.Value == 32)
				{
					continue;
				}
				if (current.Value == 9)
				{
					continue;
				}
				if (BytePointer.CompareText(current, "\r\n", "\r\n".Length) == 0)
				{
					return false;
				}
			}
			BytePointer colon = current.FindChar(58);
			if (colon == null)
			{
				current++;
			}
			else
			{
				name = current.GetString(colon - current);
				current = colon.Clone();
				if (current.Value != 58)
				{
					continue;
				}
				current++;
				if (num == index)
				{
					break;
				}
				num++;
			}
		}
		BytePointer scan = current.Clone();
		BytePointer next;
		while ((next = scan.FindChar(10)) != null)
		{
			next++;
			if (next.Value != 32 && next.Value != 9)
			{
				break;
			}
			scan = next.Clone();
		}
		if (next == null)
		{
			value = current.ToString();
		}
		else
		{
			value = current.GetString(next - current);
		}
		consumed = current - source + value.Length;
		name = name.Trim("\r\n\t ".ToCharArray());
		value = value.Trim("\r\n\t ".ToCharArray());
		return true;
	}

	/// <summary>
	/// Like GetHeaderAt, but matches a line that begins with name followed directly by ':'. "To"
	/// therefore does not match "Topic:". position receives the offset of the matching line, and
	/// continuation lines are never taken as header starts.
	/// </summary>
	public static bool FindHeader(BytePointer source, string name, ref string value, ref int position, ref int consumed)
	{
		bool flag = true;
		BytePointer current = source.Clone();
		value = "";
		if (name.Length == 0)
		{
			return false;
		}
		if (current.IsEmpty())
		{
			return false;
		}
		for (;;)
		{
			if (!flag)
			{
				if (current.IsEnd)
				{
					return false;
				}
				current = current.NextLine();
				if (current == null)
				{
					return false;
				}
				if (current.Value == 32 || current.Value == 9)
				{
					continue;
				}
				if (current.Value == 13 || current.Value == 10)
				{
					return false;
				}
			}
			flag = false;
			if (BytePointer.CompareText(current, name, name.Length) != 0)
			{
				continue;
			}
			position = current.Offset;
			current += name.Length;
			if (current.Value != 58)
			{
				continue;
			}
			current++;
			break;
		}
		BytePointer scan = current.Clone();
		BytePointer next;
		while ((next = scan.NextLine()) != null)
		{
			if (next.Value != 32 && next.Value != 9)
			{
				break;
			}
			scan = next.Clone();
		}
		if (next == null)
		{
			value = current.ToString();
		}
		else
		{
			value = current.GetString(next - current);
		}
		consumed = current - source + value.Length;
		value = value.Trim("\r\n \t".ToCharArray());
		return true;
	}

	public static string GetDefaultCharset()
	{
		return "utf-8";
	}

	public static int MaxLineLength;

	public static string CrLf;

	public static string CrLfTab;

	private static readonly byte[] Base64Chars;

	private static string ComponentId1;

	private static string ComponentId2;

	private static string ComponentId3;

	private static string ComponentId4;
}
