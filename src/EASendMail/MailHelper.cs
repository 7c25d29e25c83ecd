/*
 * Static helpers for building and parsing mail. They decode uuencoded bytes, read text from a file
 * or an http address, build Message-ID and Content-ID strings, join paths, name transfer encodings
 * and wrap long text. They also read header fields and semicolon-separated parameters from raw
 * bytes through BytePointer cursors. The header and parameter readers clone the pointer they are
 * given before walking forward, and they report positions as offsets. The static constructor sets
 * the shared line-break strings, a base64 alphabet and four decoded identifier strings once,
 * before any member is used.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace EASendMail
{
	internal sealed class MailHelper
	{
		public static int MaxLineLength = 76;

		public static string NewLine;

		/// <summary>
		/// A CRLF followed by a tab, the sequence that continues a folded header line onto the next
		/// line.
		/// </summary>
		public static string FoldingNewLine;

		private static readonly byte[] Base64Chars;

		private static string ComponentId1;

		private static string ComponentId2;

		private static string ComponentId3;

		private static string ComponentId4;

		public MailHelper()
		{
		}

		/// <summary>
		/// Invalid base64 makes Convert throw a FormatException. The bytes are turned into text
		/// with Encoding.Default, so any non-ASCII byte depends on the platform's default encoding.
		/// </summary>
		internal static string DecodeBase64String(string value)
		{
			byte[] bytes = Convert.FromBase64String(value);
			return Encoding.Default.GetString(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// A code is rejected when checks are disabled, when it is empty, or when it is longer than
		/// 2006 characters, before it is passed to ValidateLicense; a null code throws at the
		/// Length check.
		/// </summary>
		internal static bool CheckLicense(string licenseCode, string productName, bool enabled)
		{
			if (!enabled)
			{
				return false;
			}
			if (licenseCode.Length > 2006)
			{
				return false;
			}
			if (licenseCode.Length == 0)
			{
				return false;
			}
			return ValidateLicense(licenseCode, productName, enabled);
		}

		/// <summary>
		/// productName and enabled are not used; the result comes only from
		/// LicenseValidator.IsLicenseCode.
		/// </summary>
		internal static bool ValidateLicense(string licenseCode, string productName, bool enabled)
		{
			return LicenseValidator.IsLicenseCode(licenseCode);
		}

		/// <summary>
		/// CheckValid runs for its effect only, and the method returns false in every case.
		/// </summary>
		internal static bool RegisterLicense(string licenseCode, Type type)
		{
			new LicenseValidator().CheckValid(licenseCode);
			return false;
		}

		/// <summary>
		/// Each uuencoded line starts with a length character, and every group of four characters
		/// after it carries three bytes. Every character is reduced by 32 to a 6-bit value, with a
		/// backtick standing for zero. For example, the length character 'M' (77) gives 45 bytes,
		/// which is fifteen full groups.
		/// </summary>
		public static int UUDecode(byte[] source, int offset, int length, ref byte[] output)
		{
			int num = 0;
			if (length == 0)
			{
				return num;
			}
			int lineLength = 0;
			int remaining = 0;
			BytePointer current = source;
			current += offset;
			BytePointer end = current.Clone();
			end += length;
			while (current.Offset != end.Offset)
			{
				byte[] array = new byte[4];
				int count = 0;
				do
				{
					byte b = current.Current;
					current++;
					if (b == 96)
					{
						b = 32;
					}
					else if (b == 13 || b == 10)
					{
						// The LF of a CRLF pair is skipped as well; the end of the data or a zero
						// byte after the line break ends the data.
						if (b == 13 && current < end && current.Current == 10)
						{
							current++;
						}
						if (!(current < end) || current.Current == 0)
						{
							break;
						}
						lineLength = 0;
					}
					else if (b == 0)
					{
						break;
					}
					// Once a line's length is known, lineLength stays non-zero, so a space (value
					// 0) is kept as data. Before that, spaces, line-break bytes and a backtick are
					// skipped rather than taken as the length.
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
							array[count] = b;
							count++;
						}
					}
				}
				while (current < end && count < 4);
				// Only the bytes still left in the line, as given by its length character, are
				// written and counted, so a short final group adds no padding bytes.
				int bytes = Math.Min(remaining, 3);
				// When output is null, only the count grows, so a first call can size the buffer
				// and a second call can fill it. A buffer that is given must hold the full count.
				if (output != null)
				{
					if (bytes > 0) output[num] = (byte)((array[0] << 2) + (array[1] >> 4));
					if (bytes > 1) output[num + 1] = (byte)((array[1] << 4) + (array[2] >> 2));
					if (bytes > 2) output[num + 2] = (byte)((array[2] << 6) + array[3]);
				}
				num += bytes;
				remaining -= bytes;
			}
			return num;
		}

		/// <summary>
		/// A path whose first four characters are "http", in any case, is fetched with WebRequest.
		/// Any other path is opened as a file and decoded in one piece.
		/// </summary>
		public static string ReadText(string path, Encoding encoding)
		{
			if (string.Compare(path, 0, "http", 0, "http".Length, ignoreCase: true) == 0)
			{
				WebResponse response = WebRequest.Create(path).GetResponse();
				Stream responseStream = response.GetResponseStream();
				StringBuilder stringBuilder = new StringBuilder();
				byte[] array = new byte[512];
				int num;
				// One decoder for the whole stream keeps a character split between two reads.
				Decoder decoder = encoding.GetDecoder();
				char[] chars = new char[encoding.GetMaxCharCount(array.Length)];
				while ((num = responseStream.Read(array, 0, array.Length)) > 0)
				{
					stringBuilder.Append(chars, 0, decoder.GetChars(array, 0, num, chars, 0));
				}
				// The final call with flush set emits any bytes the decoder held back at the end
				// of the stream.
				stringBuilder.Append(chars, 0, decoder.GetChars(array, 0, 0, chars, 0, true));
				responseStream.Close();
				response.Close();
				return stringBuilder.ToString();
			}
			FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			byte[] array2 = new byte[fileStream.Length];
			fileStream.Read(array2, 0, (int)fileStream.Length);
			fileStream.Close();
			return encoding.GetString(array2, 0, array2.Length);
		}

		/// <summary>
		/// The MD5 text of ticks followed by sequence has three characters from position 24
		/// replaced by sequence in at least three hex digits; for example, 26 becomes "01a". The
		/// style then decides the final shape. A style other than the three handled gives an empty
		/// string. The indexes used assume a hash string of at least 30 characters.
		/// </summary>
		public static string CreateMessageId(string domain, MailStyle style, long ticks, int sequence)
		{
			string host = string.IsNullOrEmpty(domain) ? GetHostName() : domain;
			string text = $"{ticks}{sequence}";
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(MD5Core.GetHashString(text));
			string value = sequence.ToString("x3");
			stringBuilder.Remove(24, 3);
			stringBuilder.Insert(24, value);
			if (style == default(MailStyle))
			{
				return $"<{stringBuilder.ToString()}@{host}>";
			}
			// Outlook Express style puts fixed characters at positions 0, 1, 12 and 21 to 23, and
			// cuts the text to 30 characters.
			if (style == MailStyle.OutlookExpressStyle)
			{
				stringBuilder[0] = '0';
				stringBuilder[1] = '0';
				stringBuilder[12] = '$';
				stringBuilder[21] = '$';
				stringBuilder[22] = '0';
				stringBuilder[23] = '0';
				stringBuilder.Remove(30, stringBuilder.Length - 30);
				return $"<{stringBuilder.ToString()}@{host}>";
			}
			// Outlook style cuts the text to 28 characters, turns digits into letters, upper-cases
			// the result and joins it to the host with '.' instead of '@'.
			if (style == MailStyle.OutlookStyle)
			{
				stringBuilder.Remove(28, stringBuilder.Length - 28);
				string text3 = stringBuilder.ToString();
				stringBuilder.Remove(0, stringBuilder.Length);
				for (int j = 0; j < text3.Length; j++)
				{
					// Digits '0' to '9' (48 to 57) become 'g' to 'p'; for example, '5' gives 103 +
					// 5 = 108, which is 'l' and then 'L' after ToUpper.
					int num2 = text3[j];
					if (num2 >= 48 && num2 <= 57)
					{
						num2 = 103 + num2 - 48;
					}
					stringBuilder.Append(Convert.ToChar(num2));
				}
				return $"<{stringBuilder.ToString().ToUpper()}.{host}>";
			}
			return "";
		}

		/// <summary>
		/// The machine name is cut to 64 characters, escaped by HexEncoder, and stripped of leading
		/// and trailing dots, hyphens, spaces and tabs. If the result is empty, or if any step
		/// throws, "host" is returned.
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
				text = HexEncoder.EscapeString(text, true).Trim(".- \t".ToCharArray());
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

		/// <summary>
		/// When the host name has no dot, ".domain" is appended, so the result always contains one.
		/// </summary>
		public static string GetFullHostName()
		{
			string text = GetHostName();
			if (text.IndexOf(".") == -1)
			{
				text += ".domain";
			}
			return text;
		}

		/// <summary>
		/// style is not used. The id joins the low 32 bits of the local time's ticks, the index
		/// padded to ten digits (3 becomes "0000000003") and the upper-cased host name.
		/// </summary>
		public static string CreateContentId(MailStyle style, int index)
		{
			string text = GetHostName().ToUpper();
			DateTime now = DateTime.Now;
			uint value = (uint)now.Ticks;
			return $"{value}_{index:d10}@{text}";
		}

		/// <summary>
		/// A path containing ':' is taken as already complete and returned unchanged. Otherwise it
		/// is appended to basePath after slashes are trimmed from the joint, for example "a.png" on
		/// "C:\mail\" gives "C:\mail\a.png".
		/// </summary>
		public static string CombinePath(string path, string basePath)
		{
			if (path.IndexOf(":") != -1)
			{
				return path;
			}
			char[] trimChars = new char[2]
			{
				'\\',
				'/'
			};
			string text = basePath.TrimEnd(trimChars);
			// A path starting with a slash is rooted, so against an http or https base it keeps
			// only the scheme and host. Everything from the first slash after the scheme is
			// dropped.
			if (path.IndexOfAny(trimChars) == 0)
			{
				if (string.Compare(text, 0, "http://", 0, "http://".Length, ignoreCase: true) == 0)
				{
					int num = text.IndexOfAny(trimChars, "http://".Length);
					if (num != -1)
					{
						text = text.Substring(0, num);
					}
				}
				else if (string.Compare(text, 0, "https://", 0, "https://".Length, ignoreCase: true) == 0)
				{
					int num2 = text.IndexOfAny(trimChars, "https://".Length);
					if (num2 != -1)
					{
						text = text.Substring(0, num2);
					}
				}
			}
			string text2 = path.TrimStart(trimChars);
			// A base containing any forward slash is joined with '/', and any other base with a
			// backslash.
			if (text.IndexOf('/') != -1)
			{
				return $"{text}/{text2}";
			}
			return $"{text}\\{text2}";
		}

		/// <summary>
		/// Both 8bit variants are named "8bit", and a value not listed falls back to "7bit".
		/// </summary>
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
			case TransferEncodingType.Encoding8bitNoWrap:
				result = "8bit";
				break;
			}
			return result;
		}

		/// <summary>
		/// A null text gives an empty string, a null newLine means CRLF, and lineLength is raised
		/// to at least 10. Breaks come after the last space, tab, ';', ',', '?' or '!' in each
		/// window. For example, "aaaa bbbb cccc dd" at 10 becomes "aaaa bbbb " plus a break and
		/// then "cccc dd".
		/// </summary>
		public static string WrapText(string text, int lineLength, string newLine)
		{
			StringBuilder stringBuilder = new StringBuilder();
			if (text == null)
			{
				return stringBuilder.ToString();
			}
			string lineBreak = newLine ?? "\r\n";
			if (lineLength < 10)
			{
				lineLength = 10;
			}
			char[] separator = new char[6]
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
				if (text.Length - position < lineLength)
				{
					stringBuilder.Append(text.Substring(position));
					break;
				}
				string line = text.Substring(position, lineLength);
				int index;
				// Text up to each LF in the window is copied unchanged. The shorter rest of the
				// window is then left for the next pass, which takes a new window from the updated
				// position.
				while ((index = line.IndexOf("\n")) != -1)
				{
					stringBuilder.Append(line.Substring(0, index + 1));
					line = line.Substring(index + 1);
					position += index + 1;
				}
				if (line.Length >= lineLength)
				{
					// If the character two places past the window is CR or LF, the window is
					// copied without an added break.
					if (position + line.Length < text.Length - 1)
					{
						if (text[position + line.Length + 1] == '\r' || text[position + line.Length + 1] == '\n')
						{
							stringBuilder.Append(line);
							position += line.Length;
							continue;
						}
					}
					index = line.LastIndexOfAny(separator);
					if (index != -1)
					{
						stringBuilder.Append(line.Substring(0, index + 1));
						stringBuilder.Append(lineBreak);
						position += index + 1;
					}
					else
					{
						stringBuilder.Append(line);
						stringBuilder.Append(lineBreak);
						position += line.Length;
					}
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// A path that ends with a slash or backslash gives an empty name.
		/// </summary>
		public static string GetFileName(string path)
		{
			string result;
			char[] trimChars = new char[2]
			{
				'\\',
				'/'
			};
			int num2 = path.LastIndexOfAny(trimChars);
			if (num2 != -1 && path.Length != 0)
			{
				result = path.Substring(num2 + 1).Trim();
			}
			else
			{
				result = path.Trim();
			}
			return result;
		}

		/// <summary>
		/// The value is the text before the first ';', or all of the text when there is none,
		/// trimmed of whitespace and semicolons; for example, "text/plain; charset=utf-8" gives
		/// "text/plain".
		/// </summary>
		public static bool GetMainValue(BytePointer source, ref string value)
		{
			value = "";
			if (source.IsNull())
			{
				return false;
			}
			BytePointer end = source.Find(59);
			value = ((end != null) ? source.GetString(end - source) : source.ToString());
			value = value.Trim(" \r\n\t;".ToCharArray());
			return true;
		}

		/// <summary>
		/// Only text after a ';' is searched, so the main value is never matched as a parameter. A
		/// matching name that has no '=' after it resumes the search at the next ';'. A quoted
		/// value ends at the next '"', and an unquoted one at the next ';' or the end. For example,
		/// charset="utf-8" gives utf-8.
		/// </summary>
		public static bool GetParameterValue(BytePointer source, string name, ref string value)
		{
			value = "";
			if (source.IsNull() || name.Length == 0)
			{
				return false;
			}
			BytePointer current = source.Clone();
			if (current.Length == 0)
			{
				return false;
			}
			while ((current = current.Find(59)) != null)
			{
				while (current.Current == 59 || current.Current == 32 || current.Current == 9 || current.Current == 13 || current.Current == 10)
				{
					current++;
				}
				if (current.IsEnd)
				{
					return false;
				}
				if (BytePointer.Compare(current, name, name.Length) != 0)
				{
					continue;
				}
				current += name.Length;
				while (current.Current == 32 || current.Current == 9 || current.Current == 13 || current.Current == 10)
				{
					current++;
				}
				if (current.IsEnd)
				{
					return false;
				}
				if (current.Current != 61)
				{
					continue;
				}
				current++;
				while (current.Current == 32 || current.Current == 9 || current.Current == 13 || current.Current == 10)
				{
					current++;
				}
				// An '=' with nothing after it still counts as found, with an empty value.
				if (current.IsEnd)
				{
					return true;
				}
				byte terminator = 59;
				if (current.Current == 34)
				{
					current++;
					terminator = 34;
				}
				BytePointer end = current.Find(terminator);
				if (end == null)
				{
					value = current.ToString();
				}
				else
				{
					value = current.GetString(end - current);
				}
				value = value.Trim(" \r\n\t;\"".ToCharArray());
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the name and value of the header whose zero-based position is index. A line
		/// starting with a space or tab continues the previous header and is not counted. A blank
		/// line (LF followed by CRLF) ends the search with false. end is set to the distance from
		/// source to the end of the untrimmed value.
		/// </summary>
		public static bool GetHeader(BytePointer source, ref string name, ref string value, int index, ref int end)
		{
			int count = 0;
			bool first = true;
			BytePointer current = source.Clone();
			value = "";
			name = "";
			if (current.IsNull())
			{
				return false;
			}
			if (current.Length == 0)
			{
				return false;
			}
			while (true)
			{
				if (!first)
				{
					if (current.IsEnd)
					{
						return false;
					}
					current = current.Find(10);
					if (current == null)
					{
						return false;
					}
				}
				first = false;
				if (current.Current == 10)
				{
					current++;
					if (current.Current == 32 || current.Current == 9)
					{
						continue;
					}
					if (BytePointer.Compare(current, "\r\n", "\r\n".Length) == 0)
					{
						return false;
					}
				}
				BytePointer colon = current.Find(58);
				if (colon == null)
				{
					current++;
					continue;
				}
				name = current.GetString(colon - current);
				current = colon.Clone();
				if (current.Current != 58)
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
			// The value runs on past each LF that is followed by a space or tab. It ends just
			// after the first LF followed by any other byte, or at the end of the data.
			BytePointer line = current.Clone();
			while (true)
			{
				BytePointer next = line.Find(10);
				if (next == null)
				{
					value = current.ToString();
					break;
				}
				next++;
				if (next.Current != 32 && next.Current != 9)
				{
					value = current.GetString(next - current);
					break;
				}
				line = next.Clone();
			}
			end = current - source + value.Length;
			name = name.Trim("\r\n\t ".ToCharArray());
			value = value.Trim("\r\n\t ".ToCharArray());
			return true;
		}

		/// <summary>
		/// Only a line that starts with name followed at once by ':' matches. Continuation lines
		/// are skipped, and a line starting with CR or LF ends the search. start receives the
		/// Offset of the name, and end receives the distance from source to the end of the raw
		/// value, folded lines included.
		/// </summary>
		public static bool FindHeader(BytePointer source, string name, ref string value, ref int start, ref int end)
		{
			bool first = true;
			BytePointer current = source.Clone();
			value = "";
			if (name.Length == 0)
			{
				return false;
			}
			if (current.IsNull())
			{
				return false;
			}
			while (true)
			{
				if (!first)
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
					if (current.Current == 32 || current.Current == 9)
					{
						continue;
					}
					if (current.Current == 13 || current.Current == 10)
					{
						return false;
					}
				}
				first = false;
				if (BytePointer.Compare(current, name, name.Length) != 0)
				{
					continue;
				}
				start = current.Offset;
				current += name.Length;
				if (current.Current != 58)
				{
					continue;
				}
				current++;
				BytePointer line = current.Clone();
				while (true)
				{
					BytePointer next = line.NextLine();
					if (next == null)
					{
						value = current.ToString();
					}
					else
					{
						if (next.Current == 32 || next.Current == 9)
						{
							line = next.Clone();
							continue;
						}
						value = current.GetString(next - current);
					}
					break;
				}
				end = current - source + value.Length;
				value = value.Trim("\r\n \t".ToCharArray());
				return true;
			}
		}

		public static string GetDefaultCharset()
		{
			return "utf-8";
		}

		/// <summary>
		/// Base64Chars holds the standard base64 alphabet in order, so the index of each byte is
		/// the 6-bit value it stands for.
		/// </summary>
		static MailHelper()
		{
			ComponentId1 = DecodeBase64String("ezdFOUY2QjMyLTExMjAtNGQ1OC1BM0ExLUJEN0I4NjU0RUI3QX0=");
			NewLine = "\r\n";
			FoldingNewLine = "\r\n\t";
			ComponentId2 = DecodeBase64String("ezk5MkY3QzlFLUQwMDItNDhjNy1BNTU3LTNGQTJBMDNBN0MzQn0=");
			ComponentId3 = DecodeBase64String("e0FCMzNCNDZCLUQ1RUYtNDAwNS1BNEU1LTBCN0ZCRERFMUExM30=");
			ComponentId4 = DecodeBase64String("e0IyMEE0QTUzLUU1M0ItNERCOS1BNjVELUJCREY2QzcxOUQzRn0=");
			Base64Chars = Encoding.Default.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");
		}
	}
}
