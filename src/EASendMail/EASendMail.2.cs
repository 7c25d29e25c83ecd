/*
 * Encodes header values as MIME encoded words of the form "=?charset?B?...?=" or
 * "=?charset?Q?...?=", and decodes such words back to text. EncodeHeader puts the whole value into
 * one word. EncodeFoldedHeader can instead split it into several words on folded lines of about 72
 * columns, keeping UTF-8 characters whole. DecodeHeader unfolds the lines, finds each word,
 * decodes it with DecodeWord and gathers the raw bytes in a pending buffer. SwitchCharset turns
 * that buffer into text only when the charset changes or the input ends, so bytes of one charset
 * are always decoded together. In Auto mode both encoders use NeedsEncoding to leave short
 * printable ASCII values unchanged.
 */
using Microsoft.Win32;
using System;
using System.Text;
using System.Net.Sockets;
using System.Net.Mime;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EASendMail
{
     /// <summary>
     /// All members are static, so calls share no state beyond the static byte tables at the end of
     /// the class.
     /// </summary>
     internal sealed class HeaderWordCodec
        {
          /// <summary>
          /// The text becomes bytes in the named charset before encoding, so the word label and its
          /// bytes match. Encoding.GetEncoding throws for an unknown name.
          /// </summary>
          public static byte[] EncodeBase64Word(string text, string charset = "utf-8")
          {
            return EncodeBase64Word(Encoding.GetEncoding(charset).GetBytes(text), charset);
          }

          /// <summary>
          /// Always builds a single word with no length limit, even when it is longer than a header
          /// line.
          /// </summary>
          public static byte[] EncodeBase64Word(byte[] data, string charset = "utf-8")
          {
            byte[] prefix = GetWordPrefix(charset, HeaderEncodingType.EncodingBase64);
            ByteBuilder builder = new ByteBuilder();
            builder.Write(prefix);
            builder.Write((ByteBuffer)Base64Codec.Encode(data, 0, data.Length, false, 76));
            builder.Write(WordEnd);
            return builder.ToBuffer().ToArray();
          }
          
        public static byte[] EncodeQuotedPrintableWord(string text, string charset = "utf-8")
          {
            return EncodeQuotedPrintableWord(Encoding.GetEncoding(charset).GetBytes(text), charset);
          }

          /// <summary>
          /// Builds a single unfolded word over all bytes, like the base64 variant.
          /// </summary>
          public static byte[] EncodeQuotedPrintableWord(byte[] data, string charset = "utf-8")
          {
            byte[] prefix = GetWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
            ByteBuilder builder = new ByteBuilder();
            builder.Write(prefix);
            builder.Write((ByteBuffer)QuotedPrintableCodec.Encode(data, 0, data.Length));
            builder.Write(WordEnd);
            return builder.ToBuffer().ToArray();
          }

          /// <summary>
          /// Uses UTF-8 when the charset is "us-ascii", which gives the same bytes for ASCII text,
          /// and also when the name is unknown. The charset string itself is still passed on
          /// unchanged and becomes the word's label.
          /// </summary>
          public static string EncodeHeader(string text, string charset = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto)
          {
            Encoding enc = Encoding.UTF8;
            try
            {
              if (string.Compare(charset, "us-ascii", true) != 0)
              {
                enc = Encoding.GetEncoding(charset);
              }
            }
            catch
            {
            }
            byte[] data = EncodeHeader(enc.GetBytes(text), charset, headerEncoding);
            // The encoded word is pure ASCII, and an unencoded result is returned as raw bytes and
            // read back with the charset that produced it.
            return (headerEncoding == HeaderEncodingType.EncodingNone ? enc : Encoding.UTF8).GetString(data, 0, data.Length);
          }
          
          /// <summary>
          /// None, null or empty input returns the input, with null turned into an empty array.
          /// Auto encodes only when NeedsEncoding says so, and then falls through to base64. For
          /// example, Auto with "Hello" gives 5+0+2=7 columns, all printable, so the bytes come
          /// back as they are. "Café" contains bytes above 126, so it becomes one base64 word.
          /// </summary>
          public static byte[] EncodeHeader(byte[] data, string charset = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto)
          {
            if (headerEncoding == HeaderEncodingType.EncodingNone
                    || data == null || data.Length == 0)
              return data ?? new byte[0];

            if (headerEncoding == HeaderEncodingType.EncodingAuto)
            {
              if (!NeedsEncoding(0, data))
                return data;
            }

            if (headerEncoding == HeaderEncodingType.EncodingQuotedPrintable)
            {
              return EncodeQuotedPrintableWord(data, charset);
            }

            return EncodeBase64Word(data, charset);
          }

          /// <summary>
          /// headerOffset is the column where the value starts, and it shortens the first line's
          /// budget. If encodingOnly is false, the result is one unfolded word. Otherwise the value
          /// is split over folded lines. Auto that reaches this point is treated as base64.
          /// </summary>
          public static byte[] EncodeFoldedHeader(int headerOffset, byte[] data, string charset = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto, bool encodingOnly = true)
          {
            if (headerEncoding == HeaderEncodingType.EncodingNone
                    || data == null || data.Length == 0)
              return data ?? new byte[0];

            if (headerEncoding == HeaderEncodingType.EncodingAuto)
            {
              if (!NeedsEncoding(headerOffset, data))
                return data;
            }

            if (!encodingOnly)
            {
              if (headerEncoding == HeaderEncodingType.EncodingQuotedPrintable)
              {
                return EncodeQuotedPrintableWord(data, charset);
              }
              else
              {
                return EncodeBase64Word(data, charset);
              }
            }

            // Only the exact name "utf-8", ignoring case, gets character-aware splitting. Other
            // charsets either get one unfolded QP word or base64 cut at fixed byte counts.
            bool useUtf8 = string.Compare(charset, "utf-8", true) == 0;
            HeaderEncodingType encodingType = headerEncoding;

            if (encodingType == HeaderEncodingType.EncodingQuotedPrintable)
            {
              if (useUtf8)
              {
                return EncodeQuotedPrintableUtf8(headerOffset, data, data.Length).ToArray();
              }
              else
              {
                return EncodeQuotedPrintableSingle(headerOffset, data, data.Length, charset).ToArray();
              }
            }
            else
            {
              if (useUtf8)
              {
                return EncodeBase64Utf8(headerOffset, data, data.Length).ToArray();
              }
              else
              {
                return EncodeBase64Split(headerOffset, data, data.Length, charset).ToArray();
              }
            }
          }

          
          /// <summary>
          /// Unlike EncodeHeader, this has no fallback: an unknown charset name makes GetEncoding
          /// throw.
          /// </summary>
          public static byte[] EncodeFoldedHeader(int headerOffset, string text, string charset = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto, bool encodingOnly = true)
          {
            Encoding enc = Encoding.GetEncoding(charset);
            byte[] data = enc.GetBytes(text);
            return EncodeFoldedHeader(headerOffset, data, charset, headerEncoding, encodingOnly);
          }
          
          /// <summary>
          /// Encodes the whole data array as one QP word, whatever the line length. headerOffset
          /// and count do not affect the output.
          /// </summary>
          private static ByteBuffer EncodeQuotedPrintableSingle(int headerOffset, byte[] data, int count, string charset)
          {
            ByteBuilder word = new ByteBuilder();
            byte[] header = GetWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
            word.Write(header);
            word.Write((ByteBuffer)QuotedPrintableCodec.Encode(data, 0, data.Length));
            word.Write(WordEnd);

            return word.ToBuffer();
          }

          
          /// <summary>
          /// Gathers whole UTF-8 sequences in buf and adds up their QP-encoded size. When the next
          /// character would not fit, the current word and a fold are written and the character is
          /// tried again on the new line. With the 10-byte prefix "=?utf-8?Q?" and "?=", overhead
          /// is 12. At headerOffset 10 the first line has 72-10-12-2=48 columns, and each
          /// continuation line has 72-12-3=57.
          /// </summary>
          private static ByteBuffer EncodeQuotedPrintableUtf8(int headerOffset, byte[] data, int count)
          {
            int i = 0;
            int end = i + count;
            int maxLen = 72;
            // Every raw byte costs at least one encoded column, so pos stays below avail and
            // within this buffer.
            byte[] buf = new byte[maxLen + 2];
            byte[] wordStart = GetWordPrefix("utf-8", HeaderEncodingType.EncodingQuotedPrintable);
            int overhead = wordStart.Length + WordEnd.Length;
            // Two more columns are reserved here, matching the +2 that NeedsEncoding adds.
            int avail = maxLen - headerOffset - overhead - 2;
            int used = 0;
            int pos = 0;

            ByteBuilder word = new ByteBuilder();

            while (i < end)
            {
              int charLen = GetUtf8SequenceLength(data[i]);
              int encodedLen = GetQuotedPrintableLength(data, i, charLen);

              // Because the test is >=, a character that would exactly fill the budget also starts
              // a new word.
              if (used + encodedLen >= avail)
              {
                // Close the current word and continue on a folded line
                word.Write(wordStart);
                word.Write((ByteBuffer)QuotedPrintableCodec.Encode(buf, 0, pos));
                word.Write(WordEnd);
                word.Write(FoldBytes);
                avail = maxLen - overhead - FoldBytes.Length;
                used = 0;
                pos = 0;
                // i is not advanced, so the same character is measured again against the
                // continuation line's budget.
                continue;
              }

              // copy multiple bytes (up to utf-8)
              for (int n = 0; n < charLen && i < end; n++)
              {
                buf[pos++] = data[i++];
              }

              used += encodedLen;
            }

            if (pos > 0)
            {
              word.Write(wordStart);
              word.Write((ByteBuffer)QuotedPrintableCodec.Encode(buf, 0, pos));
              word.Write(WordEnd);
            }

            return word.ToBuffer();
          }

          /// <summary>
          /// Estimates encoded columns for line budgeting. '?' costs 3 because a bare one would end
          /// the word. Printable ASCII other than '=' (61) costs 1. Every other byte costs 3, as in
          /// =XX. For example, "a=?" gives 1+3+3=7.
          /// </summary>
          private static int GetQuotedPrintableLength(byte[] data, int start, int count)
          {
            int length = 0;
            int end = start + count;

            while (start < end)
            {
              byte c = data[start++];

              if (c == (byte)'?')
              {
                length += 3;
                continue;
              }

              if ((c >= 32 && c <= 60) || (c >= 62 && c <= 126))
                length++;
              else
                length += 3;
            }

            return length;
          }
          
          /// <summary>
          /// Each line holds room/4*3 raw bytes, so their base64 form of 4 chars per 3 bytes fits.
          /// With a 15-byte prefix, overhead is 17. At headerOffset 10, used=12, room=43 and
          /// part=30 bytes, which is 40 chars. Later lines have room=55 and part=39. The minimum of
          /// 3 bytes makes sure the loop always moves forward.
          /// </summary>
          private static ByteBuffer EncodeBase64Split(int headerOffset, byte[] data, int count, string charset)
          {
            byte[] header = GetWordPrefix(charset, HeaderEncodingType.EncodingBase64);
            int overhead = header.Length + WordEnd.Length;

            int maxLen = 72;
            int used = headerOffset + 2;
            int offset = 0;
            int remaining = count;
            ByteBuilder word = new ByteBuilder();

            while (remaining > 0)
            {
              int room = maxLen - used - overhead;
              int part = room / 4 * 3;
              if (part < 3) part = 3;
              if (part > remaining) part = remaining;
              // Each line holds a complete encoded word, so folds fall only between words. The
              // raw bytes are cut at fixed positions, not tied to any character boundary.
              word.Write(header);
              word.Write((ByteBuffer)Base64Codec.Encode(data, offset, part, false, 76));
              word.Write(WordEnd);
              offset += part;
              remaining -= part;

              if (remaining > 0)
              {
                word.Write(FoldBytes);
              }

              // Continuation lines start their budget at zero. The fold's tab is not counted
              // against them.
              used = 0;
            }

            return word.ToBuffer();
          }

          /// <summary>
          /// Like the QP variant, but it measures the base64 length of the buffered bytes plus the
          /// next character, (pos+charLen+2)/3*4. At headerOffset 0 the budget is 72-0-12-2=58. For
          /// ASCII, pos=41 gives 56&lt;58, so a byte is added. pos=42 gives 60&gt;=58, so the word
          /// closes with 42 bytes, which is 56 chars. Continuation lines have a budget of 57, so
          /// the cut also falls at 42 bytes.
          /// </summary>
          private static ByteBuffer EncodeBase64Utf8(int headerOffset, byte[] data, int count)
          {
            int i = 0;
            int end = i + count;
            int maxLen = 72;
            byte[] buf = new byte[maxLen + 2];
            byte[] wordStart = GetWordPrefix("utf-8", HeaderEncodingType.EncodingBase64);
            int overhead = wordStart.Length + WordEnd.Length;
            int avail = maxLen - headerOffset - overhead - 2;
            int pos = 0;

            ByteBuilder word = new ByteBuilder();

            while (i < end)
            {
              int charLen = GetUtf8SequenceLength(data[i]);

              // Base64 over a partial group is padded, so the check rounds up to whole 4-char
              // groups.
              if ((pos + charLen + 2) / 3 * 4 >= avail)
              {
                // Close the current word and continue on a folded line
                word.Write(wordStart);
                word.Write((ByteBuffer)Base64Codec.Encode(buf, 0, pos, false, 76));
                word.Write(WordEnd);
                word.Write(FoldBytes);
                avail = maxLen - overhead - FoldBytes.Length;
                pos = 0;
                // The character is retried on the fresh line, so no UTF-8 sequence is split
                // between two words.
                continue;
              }

              // copy multiple bytes (up to utf-8)
              for (int n = 0; n < charLen && i < end; n++)
              {
                buf[pos++] = data[i++];
              }
            }

            if (pos > 0)
            {
              word.Write(wordStart);
              word.Write((ByteBuffer)Base64Codec.Encode(buf, 0, pos, false, 76));
              word.Write(WordEnd);
            }

            return word.ToBuffer();
          }
          
          /// <summary>
          /// Encoding is needed when the value cannot fit on one 76-column line, or when any byte
          /// is outside 32..126. That range excludes tab, CR, LF and every non-ASCII byte. For
          /// example, at offset 20 a 55-byte ASCII value gives 77 &gt; 76, so it is encoded anyway.
          /// </summary>
          private static bool NeedsEncoding(int headerOffset, byte[] data)
          {
            if (data.Length + headerOffset + 2 > 76)
              return true;

            for (int i = 0; i < data.Length; i++)
            {
              byte c = data[i];

              if (c < 32 || c > 126)
                return true;
            }

            return false;
          }

          /// <summary>
          /// Only B and Q are accepted. Callers turn Auto into base64 and return early for None, so
          /// neither reaches this point.
          /// </summary>
          private static byte[] GetWordPrefix(string charset, HeaderEncodingType headerEncoding)
          {
            if (headerEncoding != HeaderEncodingType.EncodingBase64 && headerEncoding != HeaderEncodingType.EncodingQuotedPrintable)
              throw new ArgumentException("HeaderEncoding", "header Encoding must be either base64 or QP");

            string str = String.Format("=?{0}?{1}?", charset, (headerEncoding == HeaderEncodingType.EncodingBase64 ? "B" : "Q"));

            return Encoding.UTF8.GetBytes(str);
          }

          /// <summary>
          /// Any byte above 0x7F counts as 2, every other byte as 1.
          /// </summary>
          private static int GetByteWidth(byte value)
          {
            if (value > 0x7f)
              return 2;
            else
              return 1;
          }

          /// <summary>
          /// Reads the length from a UTF-8 lead byte's top bits. For example, 0xE2 &gt;&gt; 4 is
          /// 14, so it gives 3. Continuation bytes (10xxxxxx), 0xFE and 0xFF return 1 so scanning
          /// still moves forward. The callers' copy loops stop at the end of the data, so a cut-off
          /// sequence is copied only in part.
          /// </summary>
          private static int GetUtf8SequenceLength(byte value)
          {

            if (value <= 0x7f) return 1;
            if (value >> 5 == 6) return 2;
            if (value >> 4 == 14) return 3;
            if (value >> 3 == 30) return 4;
            if (value >> 2 == 62) return 5;
            if (value >> 1 == 126) return 6;

            return 1;
          }

          /// <summary>
          /// The text goes back to bytes with the given charset so its unencoded runs decode
          /// correctly. An unknown name falls back to UTF-8, and the reported charset becomes
          /// "utf-8". Empty input reports an empty charset.
          /// </summary>
          public static string DecodeHeader(string text, string charset, out string resultCharset)
          {

            if (string.IsNullOrEmpty(text))
            {
              resultCharset = "";
              return "";
            }

            Encoding enc = Encoding.UTF8;
            try
            {
              enc = Encoding.GetEncoding(charset);
            }
            catch
            {
              charset = "utf-8";
            }

            byte[] src = enc.GetBytes(text);
            return DecodeHeader(src, 0, src.Length, charset, out resultCharset);
          }
          
          /// <summary>
          /// Plain text before a word is appended together with any bytes still pending. Text made
          /// only of blanks between two words is dropped. After each "=?", the scan skips the
          /// charset's '?' and the encoding letter's '?', then looks for "?=". For "=?utf-8?Q?a?=",
          /// the marks fall at 7, 9 and 11, the slice is "=?utf-8?Q?a", and pos moves to 13. A word
          /// without "?=" takes the rest of the input.
          /// </summary>
          public static string DecodeHeader(byte[] src, int offset, int count, string charset, out string resultCharset)
          {
            ByteBuffer input = UnfoldLines(src, offset, count);
            ByteBuilder pending = new ByteBuilder();
            StringBuilder builder = new StringBuilder();
            int next;
            int start = 0;

            Encoding enc = Encoding.UTF8;
            try
            {
              enc = Encoding.GetEncoding(charset);
            }
            catch
            {
              charset = "utf-8";
            }

            int pos = 0;
            while ((next = input.IndexOf((ByteBuffer)"=?", pos)) != -1)
            {
              // pos > 0 only after a word has been read, so leading blanks are kept and blanks
              // between words are not.
              if (next > pos && !(pos > 0 && IsBlank(input, pos, next)))
              {
                pending.Write(input.Slice(pos, next - pos));
                byte[] text = pending.ToBuffer().Data;
                builder.Append(enc.GetString(text, 0, text.Length));
                pending.Clear();
              }

              pos = next;

              next = input.IndexOf((ByteBuffer)"?", pos + 2);
              if (next != -1)
              {
                start = next + 1;
                next = input.IndexOf((ByteBuffer)"?", start);
                if (next != -1)
                  start = next + 1;

                next = input.IndexOf((ByteBuffer)"?=", start);
              }

              ByteBuffer encodedWord = next != -1 ? input.Slice(pos, next - pos) : input.Slice(pos);
              pos = next != -1 ? next + 2 : input.Length;

              string wordCharset;
              ByteBuffer word = DecodeWord(encodedWord, out wordCharset);
              SwitchCharset(ref enc, ref charset, builder, pending, wordCharset);
              pending.Write(word);
            }

            // Text after the last word also goes through DecodeWord, as does the whole input when
            // it has no "=?". Text without a "?charset?" shape comes back unchanged and with an
            // empty charset, so no switch happens.
            if (pos < input.Length)
            {
              string restCharset;
              ByteBuffer rest = DecodeWord(input.Slice(pos), out restCharset);
              SwitchCharset(ref enc, ref charset, builder, pending, restCharset);
              pending.Write(rest);
            }

            if (pending.Length > 0)
            {
              // Convert byte stream to charset word
              byte[] b = pending.ToBuffer().Data;
              builder.Append(enc.GetString(b, 0, b.Length));
            }

            // Reports the last charset switched to, or else the starting charset.
            resultCharset = charset;
            return builder.ToString();
          }

          /// <summary>
          /// True when every byte from start up to end is a space or a tab.
          /// </summary>
          private static bool IsBlank(ByteBuffer text, int start, int end)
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
          /// The pending bytes are decoded with the old encoding before switching, because one
          /// GetString call must cover bytes of only one charset. An empty name or the same name,
          /// ignoring case, keeps gathering bytes, so a multibyte character split across
          /// neighbouring words is joined again. If the new name is unknown, the bytes are already
          /// flushed but the old encoding stays.
          /// </summary>
          private static void SwitchCharset(ref Encoding currentEncoding, ref string currentCharset, StringBuilder output, ByteBuilder pending, string newCharset)
          {
            byte[] b;

            if (!string.IsNullOrEmpty(newCharset) &&
                 string.Compare(newCharset, currentCharset, true) != 0)
            {
              // Convert byte stream to charset word
              b = pending.ToBuffer().Data;
              output.Append(currentEncoding.GetString(b, 0, b.Length));
              pending.Clear();

              try
              {
                currentEncoding = Encoding.GetEncoding(newCharset);
                currentCharset = newCharset;
              }
              catch
              {
                // ignore invalid encoding
              }
            }
          }
          
          /// <summary>
          /// The input has no closing "?=", since the caller cut it off. For "=?utf-8?B?SGk", the
          /// first '?' is at 1, the charset runs from 2 up to the '?' at 7, index 8 holds 'B' and
          /// index 9 must be '?'. The payload from 10 is then base64-decoded. Malformed input comes
          /// back unchanged, and its charset may already be set if two '?' were found. An unknown
          /// encoding letter returns the payload without decoding.
          /// </summary>
          private static ByteBuffer DecodeWord(ByteBuffer word, out string charset)
          {
            int bpos1, bpos2;
            charset = "";

            bpos1 = 0;
            if ((bpos2 = word.IndexOf((byte)'?', bpos1)) == -1) return word;
            bpos2++;
            bpos1 = bpos2;
            if ((bpos2 = word.IndexOf((byte)'?', bpos1)) == -1) return word;
            charset = word.Slice(bpos1, bpos2 - bpos1).ToString();

            bpos2++;
            bpos1 = bpos2;
            if ((word.Length - bpos1) < 2) return word;
            if (word[bpos1 + 1] != (byte)'?') return word;

            if (word[bpos1] == Base64Lower || word[bpos1] == Base64Upper)
              return Base64Codec.Decode(word.Data, bpos1 + 2, word.Length - bpos1 - 2);
            if (word[bpos1] == QuotedPrintableLower || word[bpos1] == QuotedPrintableUpper)
              return QuotedPrintableCodec.Decode(word.Data, bpos1 + 2, word.Length - bpos1 - 2);

            return word.Slice(bpos1 + 2);
          }
          
          /// <summary>
          /// Splits on LF, trims each line and joins the lines with one space. Empty input gives an
          /// empty buffer.
          /// </summary>
          private static ByteBuffer UnfoldLines(byte[] src, int offset, int count)
          {
            ByteBuffer[] lines = new ByteBuffer(src, offset, count).Split(10, true);

            if (lines.Length == 0)
              return new ByteBuffer();

            ByteBuilder output = new ByteBuilder();

            for (int i = 0; i < lines.Length - 1; i++)
            {
              ByteBuffer word = lines[i].Trim();
              output.Write(word);

              // Every line gets back the space the fold removed; whitespace between adjacent
              // encoded words is ignored when they are decoded.
              output.Write((byte)' ');
            }

            output.Write(lines[lines.Length - 1].Trim());
            return output.ToBuffer();
          }
          
          /// <summary>
          /// CR LF and a tab: a line break plus the leading whitespace that marks a continuation
          /// line. Its 3 bytes are taken from each continuation line's budget.
          /// </summary>
          public static byte[] FoldBytes = new byte[] {(byte)13, (byte)10, (byte)9};
          /// <summary>
          /// Closes every encoded word the encoders write.
          /// </summary>
          private static readonly byte[] WordEnd = new byte[] { (byte)'?', (byte)'=' };
          private enum states
          {
            ST_TEXT,
            ST_CHARSET,
            ST_ENCODING,
            ST_QUOTE
          }
          /// <summary>
          /// The letter after the charset picks the decoder, and either case is accepted.
          /// </summary>
          private const byte Base64Upper = (byte)'B';
          private const byte Base64Lower = (byte)'b';
          private const byte QuotedPrintableUpper = (byte)'Q';
          private const byte QuotedPrintableLower = (byte)'q';

        
        }

     internal class HeaderCodecMarker
        {
        }
}
