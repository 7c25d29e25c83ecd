/*
 * Turns header text into encoded words and back. The encode side picks Base64 or quoted-printable
 * from HeaderEncodingType and wraps the payload in a charset prefix from GetEncodedWordPrefix and
 * EncodedWordSuffix. When folding, it splits the bytes into several words joined by zpocgfej, each
 * sized against a 72-byte line budget, without cutting a character as counted by
 * GetUtf8SequenceLength or GetDoubleByteCharLength. The decode side unfolds lines, walks the text
 * word by word through DecodeEncodedWord, and gathers bytes that share a charset before turning
 * them into characters, switching encodings in FlushOnCharsetChange. All members are static.
 */
using System;
using System.Security.Cryptography;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using EASendMail;

namespace EASendMail
{
	internal sealed class zdbwwhcy
	{
		public static byte[] zmwgdjhm(string text, string charset = "utf-8")
		{
			return zdbwwhcy.zmwgdjhn(Encoding.GetEncoding(charset).GetBytes(text), charset);
		}

		/// <summary>
		/// Builds exactly one Base64-typed word around all of data, with no folding and no check of
		/// whether encoding is needed; zmwgdjhm reaches it after converting text with the named
		/// charset.
		/// </summary>
		public static byte[] zmwgdjhn(byte[] data, string charset = "utf-8")
		{
			byte[] prefix = zdbwwhcy.GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingBase64);
			zdbwwhbz builder = new zdbwwhbz();
			builder.zdquvtsb(prefix);
			builder.zdquvtrz(zdbwwhcv.zhghcczc(data, 0, data.Length, false, 76));
			builder.zdquvtsb(zdbwwhcy.EncodedWordSuffix);
			return builder.zdquvtsd().zkrpqdnv();
		}

		public static byte[] zmwgdjho(string text, string charset = "utf-8")
		{
			return zdbwwhcy.zmwgdjhp(Encoding.GetEncoding(charset).GetBytes(text), charset);
		}

		/// <summary>
		/// Quoted-printable counterpart of zmwgdjhn: one word over all of data, with the payload
		/// produced by zdbwwhcx.zdfdjxjo.
		/// </summary>
		public static byte[] zmwgdjhp(byte[] data, string charset = "utf-8")
		{
			byte[] prefix = zdbwwhcy.GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
			zdbwwhbz builder = new zdbwwhbz();
			builder.zdquvtsb(prefix);
			builder.zdquvtrz(zdbwwhcx.zdfdjxjo(data, 0, data.Length));
			builder.zdquvtsb(zdbwwhcy.EncodedWordSuffix);
			return builder.zdquvtsd().zkrpqdnv();
		}

		public static string zmwgdjhq(string text, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
		{
			Encoding encoding = Encoding.UTF8;
			try
			{
				// The encoding starts as UTF-8 and is looked up only when charset differs,
				// case-insensitively, from a fixed name. An unknown charset is swallowed and
				// leaves UTF-8 in place, yet the original charset string still goes into the
				// prefix.
				if (string.Compare(charset, dbwwhdx.zwpxxbil(26799), true) != 0)
				{
					encoding = Encoding.GetEncoding(charset);
				}
			}
			catch
			{
			}
			byte[] array = zdbwwhcy.zmwgdjhr(encoding.GetBytes(text), charset, encodingType);
			// With EncodingNone the bytes come back unchanged, so they are read with the same
			// encoding that produced them; every other path is read as UTF-8.
			return (encodingType == HeaderEncodingType.EncodingNone ? encoding : Encoding.UTF8).GetString(array, 0, array.Length);
		}

		/// <summary>
		/// Returns data untouched for EncodingNone or empty input, and an empty array for null.
		/// EncodingAuto returns the raw bytes when NeedsEncoding says they fit and are printable,
		/// and otherwise falls through to Base64; only an explicit EncodingQuotedPrintable picks
		/// quoted-printable.
		/// </summary>
		public static byte[] zmwgdjhr(byte[] data, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
		{
			HeaderEncodingType headerEncodingType = encodingType;
			if (headerEncodingType != HeaderEncodingType.EncodingNone && data != null && data.Length != 0)
			{
				if (headerEncodingType == HeaderEncodingType.EncodingAuto && !zdbwwhcy.NeedsEncoding(0, data))
				{
					return data;
				}
				if (headerEncodingType == HeaderEncodingType.EncodingQuotedPrintable)
				{
					return zdbwwhcy.zmwgdjhp(data, charset);
				}
				return zdbwwhcy.zmwgdjhn(data, charset);
			}
			else
			{
				byte[] array = data;
				if (data == null)
				{
					array = new byte[0];
				}
				return array;
			}
		}

		/// <summary>
		/// Like zmwgdjhr, but offset is the column already used on the line, which both
		/// NeedsEncoding and the folding encoders subtract from the first line's budget. With fold
		/// off, a single word is built.
		/// </summary>
		public static byte[] zmwgdjhs(int offset, byte[] data, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool fold = true)
		{
			HeaderEncodingType headerEncodingType = encodingType;
			if (headerEncodingType != HeaderEncodingType.EncodingNone && data != null && data.Length != 0)
			{
				if (headerEncodingType == HeaderEncodingType.EncodingAuto && !zdbwwhcy.NeedsEncoding(offset, data))
				{
					return data;
				}
				if (!fold)
				{
					if (headerEncodingType == HeaderEncodingType.EncodingQuotedPrintable)
					{
						return zdbwwhcy.zmwgdjhp(data, charset);
					}
					return zdbwwhcy.zmwgdjhn(data, charset);
				}
				else
				{
					// flag is true when charset equals a fixed name case-insensitively. It selects
					// the encoders that split on GetUtf8SequenceLength boundaries; other charsets
					// use GetDoubleByteCharLength, or no split at all.
					bool flag = string.Compare(charset, dbwwhdx.zwpxxbil(26725), true) == 0;
					if (headerEncodingType == HeaderEncodingType.EncodingQuotedPrintable)
					{
						if (flag)
						{
							return zdbwwhcy.EncodeUtf8QuotedPrintableFolded(offset, data, data.Length).zkrpqdnv();
						}
						// For other charsets, quoted-printable is not folded:
						// EncodeQuotedPrintableWord emits one word.
						return zdbwwhcy.EncodeQuotedPrintableWord(offset, data, data.Length, charset).zkrpqdnv();
					}
					else
					{
						if (flag)
						{
							return zdbwwhcy.EncodeUtf8Base64Folded(offset, data, data.Length).zkrpqdnv();
						}
						return zdbwwhcy.EncodeBase64Folded(offset, data, data.Length, charset).zkrpqdnv();
					}
				}
			}
			else
			{
				byte[] array = data;
				if (data == null)
				{
					array = new byte[0];
				}
				return array;
			}
		}

		/// <summary>
		/// Encoding.GetEncoding throws for an unknown charset here, unlike zmwgdjhq, which falls
		/// back to UTF-8.
		/// </summary>
		public static byte[] zmwgdjht(int offset, string text, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool fold = true)
		{
			return zdbwwhcy.zmwgdjhs(offset, Encoding.GetEncoding(charset).GetBytes(text), charset, encodingType, fold);
		}

		/// <summary>
		/// Emits one word over all of data; offset and length do not change the output, which
		/// matches zmwgdjhp.
		/// </summary>
		private static zdbwwhby EncodeQuotedPrintableWord(int offset, byte[] data, int length, string charset)
		{
			zdbwwhbz builder = new zdbwwhbz();
			byte[] prefix = zdbwwhcy.GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
			builder.zdquvtsb(prefix);
			builder.zdquvtrz(zdbwwhcx.zdfdjxjo(data, 0, data.Length));
			builder.zdquvtsb(zdbwwhcy.EncodedWordSuffix);
			return builder.zdquvtsd();
		}

		/// <summary>
		/// Splits data into quoted-printable words, each holding whole UTF-8 sequences.
		/// encodedLength tracks the escaped width of the bytes buffered so far, as predicted by
		/// GetQuotedPrintableLength. When the next sequence would reach available, the buffered
		/// bytes are written as one word followed by zpocgfej, and the budget is reset for a
		/// continuation line. The loop then retries the same sequence without advancing.
		/// </summary>
		private static zdbwwhby EncodeUtf8QuotedPrintableFolded(int offset, byte[] data, int length)
		{
			int position = 0;
			int end = position + length;
			int maxLineLength = 72;
			byte[] buffer = new byte[maxLineLength + 2];
			byte[] prefix = zdbwwhcy.GetEncodedWordPrefix(dbwwhdx.zwpxxbil(26952), HeaderEncodingType.EncodingQuotedPrintable);
			int overhead = prefix.Length + zdbwwhcy.EncodedWordSuffix.Length;
			// Example: with offset 10 and an overhead of 12, available is 72-10-12-2 = 48, and
			// because the test uses >=, the first word holds at most 47 escaped bytes.
			int available = maxLineLength - offset - overhead - 2;
			int encodedLength = 0;
			int count = 0;
			zdbwwhbz builder = new zdbwwhbz();
			while (position < end)
			{
				int charLength = zdbwwhcy.GetUtf8SequenceLength(data[position]);
				int charEncodedLength = zdbwwhcy.GetQuotedPrintableLength(data, position, charLength);
				if (encodedLength + charEncodedLength >= available)
				{
					builder.zdquvtsb(prefix);
					builder.zdquvtrz(zdbwwhcx.zdfdjxjo(buffer, 0, count));
					builder.zdquvtsb(zdbwwhcy.EncodedWordSuffix);
					builder.zdquvtsb(zdbwwhcy.zpocgfej);
					// Continuation lines drop offset and subtract the three bytes of zpocgfej
					// instead of 2; with an overhead of 12 that gives 72-12-3 = 57.
					available = maxLineLength - overhead - zdbwwhcy.zpocgfej.Length;
					encodedLength = 0;
					count = 0;
					continue;
				}
				// position < end guards a truncated sequence at the end of data, so a lead byte
				// promising more bytes than remain copies only what exists.
				for (int i = 0; i < charLength && position < end; i++)
				{
					buffer[count++] = data[position++];
				}
				encodedLength += charEncodedLength;
			}
			// Writes the last partial word; with empty data nothing is emitted.
			if (count > 0)
			{
				builder.zdquvtsb(prefix);
				builder.zdquvtrz(zdbwwhcx.zdfdjxjo(buffer, 0, count));
				builder.zdquvtsb(zdbwwhcy.EncodedWordSuffix);
			}
			return builder.zdquvtsd();
		}

		/// <summary>
		/// Counts the width each byte takes once escaped. Byte 63, byte 61, control bytes and bytes
		/// above 126 count 3; every other byte from 32 to 126 counts 1. For example, the two bytes
		/// 0xC3 0xA9 count 6, while two letters count 2.
		/// </summary>
		private static int GetQuotedPrintableLength(byte[] data, int position, int count)
		{
			int length = 0;
			int end = position + count;
			while (position < end)
			{
				byte b = data[position++];
				if (b == 63)
				{
					length += 3;
				}
				else if (b >= 32 && b <= 60)
				{
					length++;
				}
				else if (b >= 62 && b <= 126)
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

		/// <summary>
		/// Same layout as the UTF-8 Base64 version: each folded line holds one complete encoded
		/// word, and a byte above 127 is kept together with the byte after it.
		/// </summary>
		private static zdbwwhby EncodeBase64Folded(int offset, byte[] data, int length, string charset)
		{
			int position = 0;
			int end = position + length;
			int maxLineLength = 72;
			byte[] buffer = new byte[maxLineLength + 2];
			byte[] prefix = zdbwwhcy.GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingBase64);
			int overhead = prefix.Length + zdbwwhcy.EncodedWordSuffix.Length;
			int available = maxLineLength - offset - overhead - 2;
			int count = 0;
			zdbwwhbz builder = new zdbwwhbz();
			while (position < end)
			{
				int charLength = zdbwwhcy.GetDoubleByteCharLength(data[position]);
				// This is the Base64 length of the buffer once the next character is added,
				// rounded up to whole four-byte groups. For example, count 30 plus a two-byte
				// character gives 32 bytes; 34/3 = 11, so 44 encoded bytes, which fits a budget of
				// 48.
				if ((count + charLength + 2) / 3 * 4 >= available)
				{
					builder.zdquvtsb(prefix);
					builder.zdquvtrz(zdbwwhcv.zhghcczc(buffer, 0, count, false, 76));
					builder.zdquvtsb(zdbwwhcy.EncodedWordSuffix);
					builder.zdquvtsb(zdbwwhcy.zpocgfej);
					// Same continuation budget as the quoted-printable folder.
					available = maxLineLength - overhead - zdbwwhcy.zpocgfej.Length;
					count = 0;
					continue;
				}
				for (int i = 0; i < charLength && position < end; i++)
				{
					buffer[count++] = data[position++];
				}
			}
			if (count > 0)
			{
				builder.zdquvtsb(prefix);
				builder.zdquvtrz(zdbwwhcv.zhghcczc(buffer, 0, count, false, 76));
				builder.zdquvtsb(zdbwwhcy.EncodedWordSuffix);
			}
			return builder.zdquvtsd();
		}

		/// <summary>
		/// Matches EncodeBase64Folded except that character length comes from
		/// GetUtf8SequenceLength, so a three- or four-byte sequence never straddles two words, and
		/// the prefix names a fixed charset rather than the caller's.
		/// </summary>
		private static zdbwwhby EncodeUtf8Base64Folded(int offset, byte[] data, int length)
		{
			int position = 0;
			int end = position + length;
			int maxLineLength = 72;
			byte[] buffer = new byte[maxLineLength + 2];
			byte[] prefix = zdbwwhcy.GetEncodedWordPrefix(dbwwhdx.zwpxxbil(27887), HeaderEncodingType.EncodingBase64);
			int overhead = prefix.Length + zdbwwhcy.EncodedWordSuffix.Length;
			int available = maxLineLength - offset - overhead - 2;
			int count = 0;
			zdbwwhbz builder = new zdbwwhbz();
			while (position < end)
			{
				int charLength = zdbwwhcy.GetUtf8SequenceLength(data[position]);
				if ((count + charLength + 2) / 3 * 4 >= available)
				{
					builder.zdquvtsb(prefix);
					builder.zdquvtrz(zdbwwhcv.zhghcczc(buffer, 0, count, false, 76));
					builder.zdquvtsb(zdbwwhcy.EncodedWordSuffix);
					builder.zdquvtsb(zdbwwhcy.zpocgfej);
					available = maxLineLength - overhead - zdbwwhcy.zpocgfej.Length;
					count = 0;
					continue;
				}
				for (int i = 0; i < charLength && position < end; i++)
				{
					buffer[count++] = data[position++];
				}
			}
			if (count > 0)
			{
				builder.zdquvtsb(prefix);
				builder.zdquvtrz(zdbwwhcv.zhghcczc(buffer, 0, count, false, 76));
				builder.zdquvtsb(zdbwwhcy.EncodedWordSuffix);
			}
			return builder.zdquvtsd();
		}

		/// <summary>
		/// Returns true when the bytes would not fit or contain any byte outside 32..126. The
		/// length test counts offset plus two against 76; for instance, offset 10 with 65 plain
		/// ASCII bytes gives 77 and forces encoding.
		/// </summary>
		private static bool NeedsEncoding(int offset, byte[] data)
		{
			if (data.Length + offset + 2 > 76)
			{
				return true;
			}
			for (int i = 0; i < data.Length; i++)
			{
				byte b = data[i];
				if (b < 32 || b > 126)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Formats a fixed template with charset and a type marker chosen by encodingType, then
		/// takes its UTF-8 bytes. Only Base64 and quoted-printable are accepted; EncodingAuto or
		/// EncodingNone throws ArgumentException, so callers resolve those cases first.
		/// </summary>
		private static byte[] GetEncodedWordPrefix(string charset, HeaderEncodingType encodingType)
		{
			if (encodingType != HeaderEncodingType.EncodingBase64 && encodingType != HeaderEncodingType.EncodingQuotedPrintable)
			{
				throw new ArgumentException(dbwwhdx.zwpxxbil(27819), dbwwhdx.zwpxxbil(27730));
			}
			string s = string.Format(dbwwhdx.zwpxxbil(27747), charset, (encodingType == HeaderEncodingType.EncodingBase64) ? dbwwhdx.zwpxxbil(27774) : dbwwhdx.zwpxxbil(27768));
			return Encoding.UTF8.GetBytes(s);
		}

		/// <summary>
		/// Treats any byte above 127 as the lead of a two-byte character without looking at the
		/// byte after it.
		/// </summary>
		private static int GetDoubleByteCharLength(byte value)
		{
			if (value > 127)
			{
				return 2;
			}
			return 1;
		}

		/// <summary>
		/// Reads the length from the high bits of a UTF-8 lead byte: 110xxxxx gives 2, 1110xxxx
		/// gives 3 and 11110xxx gives 4, and the older 5- and 6-byte forms are also recognised.
		/// Continuation bytes and 0xFE or 0xFF fall through to 1. Example: 0xE2 &gt;&gt; 4 is 14,
		/// so 3.
		/// </summary>
		private static int GetUtf8SequenceLength(byte value)
		{
			if (value <= 127)
			{
				return 1;
			}
			if (value >> 5 == 6)
			{
				return 2;
			}
			if (value >> 4 == 14)
			{
				return 3;
			}
			if (value >> 3 == 30)
			{
				return 4;
			}
			if (value >> 2 == 62)
			{
				return 5;
			}
			if (value >> 1 == 126)
			{
				return 6;
			}
			return 1;
		}

		/// <summary>
		/// Null or empty text yields empty strings. Otherwise text is turned back into bytes with
		/// charset and decoded by zmwgdjie; an unknown charset is replaced by a fixed name while
		/// UTF-8 is used.
		/// </summary>
		public static string zmwgdjid(string text, string charset, out string resultCharset)
		{
			if (string.IsNullOrEmpty(text))
			{
				resultCharset = "";
				return "";
			}
			Encoding encoding = Encoding.UTF8;
			try
			{
				encoding = Encoding.GetEncoding(charset);
			}
			catch
			{
				charset = dbwwhdx.zwpxxbil(27772);
			}
			byte[] bytes = encoding.GetBytes(text);
			return zdbwwhcy.zmwgdjie(bytes, 0, bytes.Length, charset, out resultCharset);
		}

		/// <summary>
		/// Literal runs and decoded words are gathered as bytes and converted only when the charset
		/// changes or at the end, so adjacent same-charset words that split one multi-byte
		/// character still decode correctly. resultCharset reports the charset last in effect.
		/// </summary>
		public static string zmwgdjie(byte[] data, int offset, int count, string charset, out string resultCharset)
		{
			zdbwwhby text = zdbwwhcy.UnfoldLines(data, offset, count);
			zdbwwhbz builder = new zdbwwhbz();
			StringBuilder stringBuilder = new StringBuilder();
			Encoding encoding = Encoding.UTF8;
			try
			{
				encoding = Encoding.GetEncoding(charset);
			}
			catch
			{
				charset = dbwwhdx.zwpxxbil(27766);
			}
			int start = 0;
			int end;
			// Text before each word start is emitted as literal bytes, except a run of only spaces
			// and tabs between two words, which is dropped; leading whitespace at start 0 is kept.
			while ((end = text.zkrpqdne(dbwwhdx.zwpxxbil(27651), start)) != -1)
			{
				if (end > start && !(start > 0 && IsBlank(text, start, end)))
				{
					builder.zdquvtrz(text.zkrpqdnu(start, end - start));
					byte[] array = builder.zdquvtsd().zpylsmcx;
					stringBuilder.Append(encoding.GetString(array, 0, array.Length));
					builder.zdquvtsg();
				}
				start = end;
				// The closing marker is sought after up to two occurrences of an inner marker,
				// searched from two bytes past the start. If the first inner marker or the closing
				// marker is missing, the word runs to the end; a missing second inner marker only
				// moves the closing search to just after the first.
				end = text.zkrpqdne(dbwwhdx.zwpxxbil(27656), start + 2);
				if (end != -1)
				{
					int next = end + 1;
					end = text.zkrpqdne(dbwwhdx.zwpxxbil(27656), next);
					if (end != -1)
					{
						next = end + 1;
					}
					end = text.zkrpqdne(dbwwhdx.zwpxxbil(27662), next);
				}
				zdbwwhby word = (end != -1) ? text.zkrpqdnu(start, end - start) : text.zkrpqdnt(start);
				start = ((end != -1) ? (end + 2) : text.zpylsmcw);
				string wordCharset;
				zdbwwhby decoded = zdbwwhcy.DecodeEncodedWord(word, out wordCharset);
				zdbwwhcy.FlushOnCharsetChange(ref encoding, ref charset, stringBuilder, builder, wordCharset);
				builder.zdquvtrz(decoded);
			}
			// Trailing bytes also go through DecodeEncodedWord; without separator bytes they come
			// back unchanged with an empty charset, so no flush happens.
			if (start < text.zpylsmcw)
			{
				string tailCharset;
				zdbwwhby tail = zdbwwhcy.DecodeEncodedWord(text.zkrpqdnt(start), out tailCharset);
				zdbwwhcy.FlushOnCharsetChange(ref encoding, ref charset, stringBuilder, builder, tailCharset);
				builder.zdquvtrz(tail);
			}
			if (builder.znokjjhm > 0)
			{
				byte[] array2 = builder.zdquvtsd().zpylsmcx;
				stringBuilder.Append(encoding.GetString(array2, 0, array2.Length));
			}
			resultCharset = charset;
			return stringBuilder.ToString();
		}

		/// <summary>
		/// True when every byte from start up to end is a space or a tab.
		/// </summary>
		private static bool IsBlank(zdbwwhby text, int start, int end)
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

		/// <summary>
		/// An empty newCharset, as plain text yields, changes nothing. If the new charset cannot be
		/// loaded, the pending bytes are still flushed, but encoding and charset stay as they were.
		/// </summary>
		private static void FlushOnCharsetChange(ref Encoding encoding, ref string charset, StringBuilder output, zdbwwhbz pending, string newCharset)
		{
			if (!string.IsNullOrEmpty(newCharset) && string.Compare(newCharset, charset, true) != 0)
			{
				byte[] array = pending.zdquvtsd().zpylsmcx;
				output.Append(encoding.GetString(array, 0, array.Length));
				pending.zdquvtsg();
				try
				{
					encoding = Encoding.GetEncoding(newCharset);
					charset = newCharset;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The bytes between the first and second byte 63 become charset; the next byte picks the
		/// decoder and must be followed by another 63. b or B sends the rest to zdbwwhcv.zhghcczm,
		/// q or Q to zdbwwhcx.zdfdjxka, and any other letter returns the rest undecoded. A word
		/// lacking either separator comes back whole with an empty charset; one too short after the
		/// charset, or without 63 after the letter, comes back whole but keeps the parsed charset.
		/// </summary>
		private static zdbwwhby DecodeEncodedWord(zdbwwhby word, out string charset)
		{
			charset = "";
			int start = 0;
			int end = word.zkrpqdnk(63, start);
			if (end == -1)
			{
				return word;
			}
			end++;
			start = end;
			end = word.zkrpqdnk(63, start);
			if (end == -1)
			{
				return word;
			}
			charset = word.zkrpqdnu(start, end - start).ToString();
			end++;
			start = end;
			if (word.zpylsmcw - start < 2)
			{
				return word;
			}
			if (word[start + 1] != 63)
			{
				return word;
			}
			if (word[start] == 98 || word[start] == 66)
			{
				return zdbwwhcv.zhghcczm(word.zpylsmcx, start + 2, word.zpylsmcw - start - 2);
			}
			if (word[start] == 113 || word[start] == 81)
			{
				return zdbwwhcx.zdfdjxka(word.zpylsmcx, start + 2, word.zpylsmcw - start - 2);
			}
			return word.zkrpqdnt(start + 2);
		}

		/// <summary>
		/// This splits the text on LF and joins the trimmed lines. A space is put back unless the
		/// next line holds the marker, or this line does and the next holds "?=", so adjacent
		/// encoded words join with no gap.
		/// </summary>
		private static zdbwwhby UnfoldLines(byte[] data, int offset, int count)
		{
			zdbwwhby[] lines = new zdbwwhby(data, offset, count).zkrpqdly(10, true);
			// Empty input gives an empty result.
			if (lines.Length == 0)
			{
				return new zdbwwhby();
			}
			zdbwwhbz builder = new zdbwwhbz();
			for (int i = 0; i < lines.Length - 1; i++)
			{
				zdbwwhby line = lines[i].zkrpqdmp();
				builder.zdquvtrz(line);
				if ((line.zkrpqdnc(dbwwhdx.zwpxxbil(27708)) == -1 || lines[i + 1].zkrpqdnc("?=") == -1) && lines[i + 1].zkrpqdnc(dbwwhdx.zwpxxbil(27708)) == -1)
				{
					builder.zdquvtsc(32);
				}
			}
			// The last line is appended with no space after it.
			builder.zdquvtrz(lines[lines.Length - 1].zkrpqdmp());
			return builder.zdquvtsd();
		}

		/// <summary>
		/// Three bytes placed between consecutive folded words; each folding encoder's continuation
		/// budget subtracts its length.
		/// </summary>
		public static byte[] zpocgfej = new byte[]
		{
			13,
			10,
			9
		};

		/// <summary>
		/// Closing bytes of every word, counted with the prefix in each folder's overhead.
		/// </summary>
		private static readonly byte[] EncodedWordSuffix = new byte[]
		{
			63,
			61
		};

		private enum WordEncoding
		{
			Unknown,
			Plain,
			Base64,
			QuotedPrintable
		}
	}
}
