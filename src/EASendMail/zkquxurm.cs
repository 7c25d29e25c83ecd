/*
 * Builds and parses encoded-word header values for mail messages. Encoding first converts text to
 * bytes. It then decides whether encoding is needed, which happens when a byte is not printable or
 * the value is too long for the line at the given column. The bytes are wrapped in a word start
 * from GetEncodedWordStart, followed by a Base64 or quoted-printable body and the closing bytes.
 * The folding variants split the data into several words, each on its own continuation line,
 * without cutting a character. Decoding runs the other way: UnfoldLines joins the lines,
 * DecodeHeader finds each encoded word, DecodeEncodedWord decodes its body and reports its
 * charset, and SwitchCharset flushes buffered bytes whenever the charset changes.
 */
namespace EASendMail
{
    using System;
    using System.Text;

    internal sealed class MimeHeaderCodec
    {
        /// <summary>
        /// Written after each complete encoded word when folding; its length of 3 is subtracted
        /// from the budget of every continuation line.
        /// </summary>
        public static byte[] FoldSequence = new byte[] { 13, 10, 9 };
        /// <summary>
        /// Closes every encoded word; its two bytes count toward the per-word overhead the folders
        /// subtract.
        /// </summary>
        private static readonly byte[] EncodedWordEnd = new byte[] { 0x3f, 0x3d };

        public MimeHeaderCodec()
        {
        }

        // Methods
        public static byte[] EncodeBase64(string text, string charset = "utf-8")
        {
            // Converts the text with the named charset, which throws for an unknown name, and
            // passes the bytes to the byte overload, where the same name labels the word.
            return EncodeBase64(Encoding.GetEncoding(charset).GetBytes(text), charset);
        }

        public static byte[] EncodeBase64(byte[] data, string charset = "utf-8")
        {
            // Result is the word start, the Base64 of all of data as one unbroken word, then the
            // closing bytes; no folding or length limit applies here.
            byte[] wordStart = GetEncodedWordStart(charset, HeaderEncodingType.EncodingBase64);
            ByteBufferWriter writer = new ByteBufferWriter();
            writer.WriteBytes(wordStart);
            writer.WriteBuffer(Base64Codec.Encode(data, 0, data.Length, false, 0x4c));
            writer.WriteBytes(EncodedWordEnd);
            return writer.ToBuffer().ToArray();
        }

        public static byte[] EncodeQuotedPrintable(string text, string charset = "utf-8")
        {
            return EncodeQuotedPrintable(Encoding.GetEncoding(charset).GetBytes(text), charset);
        }

        public static byte[] EncodeQuotedPrintable(byte[] data, string charset = "utf-8")
        {
            // Same layout as EncodeBase64 but with a quoted-printable body; the whole input
            // becomes one word.
            byte[] wordStart = GetEncodedWordStart(charset, HeaderEncodingType.EncodingQuotedPrintable);
            ByteBufferWriter writer = new ByteBufferWriter();
            writer.WriteBytes(wordStart);
            writer.WriteBuffer(QuotedPrintableCodec.Encode(data, 0, data.Length));
            writer.WriteBytes(EncodedWordEnd);
            return writer.ToBuffer().ToArray();
        }

        public static string EncodeHeader(string text, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            // UTF-8 stays the encoder when charset matches table entry 24234 ignoring case, or
            // when the runtime does not know the charset; in the second case the original name is
            // still passed on and labels the encoded word.
            Encoding encoding = Encoding.UTF8;
            try
            {
                if (string.Compare(charset, StringTable.Get(24234), true) != 0)
                {
                    encoding = Encoding.GetEncoding(charset);
                }
            }
            catch
            {
            }
            byte[] encoded = EncodeHeader(encoding.GetBytes(text), charset, encodingType);
            // With EncodingNone the bytes come back unchanged, so decoding with the same encoding
            // restores the text; otherwise the result is encoded-word output or, under Auto, input
            // whose bytes all lie in 0x20..0x7e, and UTF-8 reads both correctly.
            return (encodingType == HeaderEncodingType.EncodingNone ? encoding : Encoding.UTF8).GetString(encoded, 0, encoded.Length);
        }

        public static byte[] EncodeHeader(byte[] data, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            // Null or empty input, or EncodingNone, returns the input (an empty array for null)
            // with no word wrapper.
            if ((encodingType == HeaderEncodingType.EncodingNone) || ((data == null) || (data.Length == 0)))
            {
                return ((data != null) ? data : new byte[0]);
            }
            // Auto leaves data plain when it is fully printable and short enough at column 0;
            // otherwise Auto falls through to Base64 just like an explicit Base64 request.
            if ((encodingType == HeaderEncodingType.EncodingAuto) && !NeedsEncoding(0, data))
            {
                return data;
            }
            if (encodingType == HeaderEncodingType.EncodingQuotedPrintable)
            {
                return EncodeQuotedPrintable(data, charset);
            }
            return EncodeBase64(data, charset);
        }

        public static byte[] EncodeFoldedHeader(int column, byte[] data, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool fold = true)
        {
            // These first checks match EncodeHeader, except that the length test in NeedsEncoding
            // uses the caller's starting column.
            if ((encodingType == HeaderEncodingType.EncodingNone) || ((data == null) || (data.Length == 0)))
            {
                return ((data != null) ? data : new byte[0]);
            }
            if ((encodingType == HeaderEncodingType.EncodingAuto) && !NeedsEncoding(column, data))
            {
                return data;
            }
            // With fold off, the data becomes a single word regardless of length, as in
            // EncodeHeader.
            if (!fold)
            {
                if (encodingType == HeaderEncodingType.EncodingQuotedPrintable)
                {
                    return EncodeQuotedPrintable(data, charset);
                }
                return EncodeBase64(data, charset);
            }
            if (encodingType == HeaderEncodingType.EncodingQuotedPrintable)
            {
                // A charset equal to table entry 24224 ignoring case takes a folder that splits
                // only between UTF-8 characters and labels its words with its own table charset,
                // not this argument. Other charsets use FoldBase64 for Base64 but get one unfolded
                // word for quoted-printable.
                if (string.Compare(charset, StringTable.Get(24224), true) == 0)
                {
                    return FoldUtf8QuotedPrintable(column, data, data.Length).ToArray();
                }
                return EncodeQuotedPrintableWord(column, data, data.Length, charset).ToArray();
            }
            if (string.Compare(charset, StringTable.Get(24224), true) == 0)
            {
                return FoldUtf8Base64(column, data, data.Length).ToArray();
            }
            return FoldBase64(column, data, data.Length, charset).ToArray();
        }

        public static byte[] EncodeFoldedHeader(int column, string text, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool fold = true)
        {
            // Encoding.GetEncoding throws for an unknown charset name, so unlike
            // EncodeHeader(string) this overload does not fall back to UTF-8.
            return EncodeFoldedHeader(column, Encoding.GetEncoding(charset).GetBytes(text), charset, encodingType, fold);
        }

        private static ByteBuffer EncodeQuotedPrintableWord(int column, byte[] data, int length, string charset)
        {
            // Produces exactly one encoded word for all of data, with no folding.
            ByteBufferWriter writer = new ByteBufferWriter();
            byte[] wordStart = GetEncodedWordStart(charset, HeaderEncodingType.EncodingQuotedPrintable);
            writer.WriteBytes(wordStart);
            writer.WriteBuffer(QuotedPrintableCodec.Encode(data, 0, data.Length));
            writer.WriteBytes(EncodedWordEnd);
            ByteBuffer result = writer.ToBuffer();
            return result;
        }

        // Quoted-Printable
        private static ByteBuffer FoldUtf8QuotedPrintable(int column, byte[] data, int length)
        {
            // Moves whole UTF-8 characters into chunk and flushes a word plus the fold sequence
            // when the next character's estimated size would reach the budget. The first line's
            // budget also subtracts the starting column and 2 more bytes; continuation lines
            // subtract the fold sequence instead.
            int index = 0;
            int end = index + length;
            int maxLineLength = 72;
            // Each byte costs at least one unit of the estimate and, for a column of zero or more,
            // the budget stays under 72, so one word's raw bytes fit in these 74.
            byte[] chunk = new byte[maxLineLength + 2];
            byte[] wordStart = GetEncodedWordStart(StringTable.Get(20872), HeaderEncodingType.EncodingQuotedPrintable);
            int overhead = wordStart.Length + EncodedWordEnd.Length;
            int available = maxLineLength - column - overhead - 2;
            int encodedLength = 0;
            int chunkLength = 0;
            ByteBufferWriter writer = new ByteBufferWriter();
            while (index < end)
            {
                int charLength = GetUtf8CharLength(data[index]);
                int charEncodedLength = GetQuotedPrintableLength(data, index, charLength);
                // Worked example: with available 40 and 38 already counted, a 3-byte character
                // costing 9 gives 47 >= 40. The current chunk is written, the budget resets, and
                // the same character is retried on a fresh line because index has not moved.
                if (encodedLength + charEncodedLength >= available)
                {
                    writer.WriteBytes(wordStart);
                    writer.WriteBuffer(QuotedPrintableCodec.Encode(chunk, 0, chunkLength));
                    writer.WriteBytes(EncodedWordEnd);
                    writer.WriteBytes(FoldSequence);
                    available = maxLineLength - overhead - FoldSequence.Length;
                    encodedLength = 0;
                    chunkLength = 0;
                    continue;
                }
                // The index < end test stops a lead byte near the end from reading past the data
                // when its declared length exceeds what remains.
                for (int copied = 0; (copied < charLength) && (index < end); copied++)
                {
                    chunk[chunkLength++] = data[index++];
                }
                encodedLength += charEncodedLength;
            }
            // The last chunk gets no fold sequence after it, so the output never ends with a line
            // break.
            if (chunkLength > 0)
            {
                writer.WriteBytes(wordStart);
                writer.WriteBuffer(QuotedPrintableCodec.Encode(chunk, 0, chunkLength));
                writer.WriteBytes(EncodedWordEnd);
            }
            return writer.ToBuffer();
        }

        /// <summary>
        /// Estimates quoted-printable size, charging one byte for values in 0x20..60 and
        /// 0x3e..0x7e. Byte 0x3f and every other value, including 61 and all control or high bytes,
        /// cost three. Example: 0x41 0xC3 0xA9 gives 1 + 3 + 3 = 7. Only the folding budget uses
        /// this figure.
        /// </summary>
        private static int GetQuotedPrintableLength(byte[] data, int offset, int count)
        {
            int length = 0;
            int end = offset + count;
            while (offset < end)
            {
                byte value = data[offset++];
                if (value == 0x3f)
                {
                    length += 3;
                }
                else if (((value >= 0x20) && (value <= 60)) || ((value >= 0x3e) && (value <= 0x7e)))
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

        // Base64
        private static ByteBuffer FoldBase64(int column, byte[] data, int length, string charset)
        {
            // The budget is computed as in the UTF-8 folders, and a chunk's encoded size is its
            // byte count rounded up to whole 3-byte groups, times 4.
            int index = 0;
            int end = index + length;
            int maxLineLength = 72;
            byte[] chunk = new byte[maxLineLength + 2];
            byte[] wordStart = GetEncodedWordStart(charset, HeaderEncodingType.EncodingBase64);
            int overhead = wordStart.Length + EncodedWordEnd.Length;
            int available = maxLineLength - column - overhead - 2;
            int chunkLength = 0;
            ByteBufferWriter writer = new ByteBufferWriter();
            while (index < end)
            {
                // Same layout as FoldUtf8Base64: each line holds one complete encoded word, and a
                // byte above 0x7f is kept together with the byte after it.
                int charLength = GetMultiByteLength(data[index]);
                // Worked example: chunkLength 33 plus a 2-byte pair gives (35 + 2) / 3 = 12
                // groups, or 48 bytes. With available 48 the >= test flushes, and the pair starts
                // the next word.
                if ((((chunkLength + charLength) + 2) / 3) * 4 >= available)
                {
                    writer.WriteBytes(wordStart);
                    writer.WriteBuffer(Base64Codec.Encode(chunk, 0, chunkLength, false, 0x4c));
                    writer.WriteBytes(EncodedWordEnd);
                    writer.WriteBytes(FoldSequence);
                    // Continuation lines drop the column term and the extra 2, subtracting the
                    // fold sequence's 3 bytes instead.
                    available = maxLineLength - overhead - FoldSequence.Length;
                    chunkLength = 0;
                    continue;
                }
                for (int copied = 0; (copied < charLength) && (index < end); copied++)
                {
                    chunk[chunkLength++] = data[index++];
                }
            }
            if (chunkLength > 0)
            {
                writer.WriteBytes(wordStart);
                writer.WriteBuffer(Base64Codec.Encode(chunk, 0, chunkLength, false, 0x4c));
                writer.WriteBytes(EncodedWordEnd);
            }
            return writer.ToBuffer();
        }

        /// <summary>
        /// Same loop as FoldBase64, except character length comes from the UTF-8 lead byte, so a
        /// multi-byte character is never split across words; words are labelled with table entry
        /// 20764.
        /// </summary>
        private static ByteBuffer FoldUtf8Base64(int column, byte[] data, int length)
        {
            int index = 0;
            int end = index + length;
            int maxLineLength = 72;
            byte[] chunk = new byte[maxLineLength + 2];
            byte[] wordStart = GetEncodedWordStart(StringTable.Get(20764), HeaderEncodingType.EncodingBase64);
            int overhead = wordStart.Length + EncodedWordEnd.Length;
            int available = maxLineLength - column - overhead - 2;
            int chunkLength = 0;
            ByteBufferWriter writer = new ByteBufferWriter();
            while (index < end)
            {
                int charLength = GetUtf8CharLength(data[index]);
                // Example: chunkLength 10 and a 4-byte character give (14 + 2) / 3 = 5 groups, or
                // 20 encoded bytes, compared with the budget before copying.
                if ((((chunkLength + charLength) + 2) / 3) * 4 >= available)
                {
                    writer.WriteBytes(wordStart);
                    writer.WriteBuffer(Base64Codec.Encode(chunk, 0, chunkLength, false, 0x4c));
                    writer.WriteBytes(EncodedWordEnd);
                    writer.WriteBytes(FoldSequence);
                    available = maxLineLength - overhead - FoldSequence.Length;
                    chunkLength = 0;
                    continue;
                }
                for (int copied = 0; (copied < charLength) && (index < end); copied++)
                {
                    chunk[chunkLength++] = data[index++];
                }
            }
            // The loop only ends right after copying a character, so for non-empty data this final
            // word is always written.
            if (chunkLength > 0)
            {
                writer.WriteBytes(wordStart);
                writer.WriteBuffer(Base64Codec.Encode(chunk, 0, chunkLength, false, 0x4c));
                writer.WriteBytes(EncodedWordEnd);
            }
            return writer.ToBuffer();
        }

        private static bool NeedsEncoding(int column, byte[] data)
        {
            // Worked example: at column 10 a 65-byte value gives 65 + 10 + 2 = 77 > 76, so it is
            // encoded even when every byte is printable; at column 0 the limit is 74 bytes.
            if ((data.Length + column + 2) > 76)
            {
                return true;
            }
            for (int index = 0; index < data.Length; index++)
            {
                byte value = data[index];
                // Any control byte, including tab, or any byte above 0x7e also forces encoding.
                if ((value < 0x20) || (value > 0x7e))
                {
                    return true;
                }
            }
            return false;
        }

        private static byte[] GetEncodedWordStart(string charset, HeaderEncodingType encodingType)
        {
            // Only Base64 and quoted-printable have a word start; Auto or None throws
            // ArgumentException, so callers must resolve the type first.
            if ((encodingType != HeaderEncodingType.EncodingBase64) && (encodingType != HeaderEncodingType.EncodingQuotedPrintable))
            {
                throw new ArgumentException(StringTable.Get(21112), StringTable.Get(21941));
            }
            // Fills a table format with the charset name and a per-encoding label and returns
            // UTF-8 bytes; their length is the per-word overhead the folders subtract.
            string s = string.Format(StringTable.Get(21954), charset, (encodingType == HeaderEncodingType.EncodingBase64) ? StringTable.Get(21785) : StringTable.Get(22009));
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Counts every byte above 0x7f as the first of a two-byte pair and all others as single,
        /// so FoldBase64 keeps both halves of a pair in one word.
        /// </summary>
        private static int GetMultiByteLength(byte value)
        {
            if (value > 0x7f)
            {
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// Reads the UTF-8 lead-byte bit pattern: for example 0xE2 &gt;&gt; 4 is 14, giving 3.
        /// Bytes matching no pattern, such as continuation bytes 0x80..0xBF, count as 1 so callers
        /// still advance.
        /// </summary>
        private static int GetUtf8CharLength(byte value)
        {
            if (value <= 0x7f)
            {
                return 1;
            }
            if ((value >> 5) == 6)
            {
                return 2;
            }
            if ((value >> 4) == 14)
            {
                return 3;
            }
            if ((value >> 3) == 30)
            {
                return 4;
            }
            if ((value >> 2) == 0x3e)
            {
                return 5;
            }
            if ((value >> 1) == 0x7e)
            {
                return 6;
            }
            return 1;
        }

        public static string DecodeHeader(string text, string charset, out string resultCharset)
        {
            // Null or empty text yields an empty string and empty charset without looking at the
            // charset argument.
            if (string.IsNullOrEmpty(text))
            {
                resultCharset = "";
                return "";
            }
            Encoding encoding = Encoding.UTF8;
            try
            {
                // If the runtime rejects charset, the text's bytes come from UTF-8, and the
                // charset passed on becomes table entry 21787.
                encoding = Encoding.GetEncoding(charset);
            }
            catch
            {
                charset = StringTable.Get(21787);
            }
            byte[] data = encoding.GetBytes(text);
            return DecodeHeader(data, 0, data.Length, charset, out resultCharset);
        }

        public static string DecodeHeader(byte[] data, int offset, int count, string charset, out string resultCharset)
        {
            // Folded lines are joined first so that encoded words split across lines are found as
            // contiguous runs.
            ByteBuffer unfolded = UnfoldLines(data, offset, count);
            // Holds raw bytes sharing one charset; they become text only on a charset change or at
            // the end, so a character whose bytes span adjacent words still decodes whole.
            ByteBufferWriter pending = new ByteBufferWriter();
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            Encoding encoding = Encoding.UTF8;
            try
            {
                encoding = Encoding.GetEncoding(charset);
            }
            catch
            {
                // An unknown charset leaves UTF-8 in use and replaces the reported starting
                // charset with table entry 21841.
                charset = StringTable.Get(21841);
            }
            int position = 0;
            int index;
            while ((index = unfolded.IndexOf(StringTable.Get(21745), position)) != -1)
            {
                // Text before a marker is decoded together with any pending bytes. The exception
                // is a run of only spaces and tabs after an earlier word, which is dropped so
                // whitespace between adjacent encoded words vanishes; text at position 0 is always
                // kept.
                if (index > position && !(position > 0 && IsBlank(unfolded, position, index)))
                {
                    pending.WriteBuffer(unfolded.Slice(position, index - position));
                    byte[] plain = pending.ToBuffer().Data;
                    builder.Append(encoding.GetString(plain, 0, plain.Length));
                    pending.Clear();
                }
                position = index;
                int searchFrom = 0;
                // Skips up to two occurrences of table entry 21661 after the start, then searches
                // for the end marker; if the first is missing, index stays -1 and the word runs to
                // the end.
                index = unfolded.IndexOf(StringTable.Get(21661), position + 2);
                if (index != -1)
                {
                    searchFrom = index + 1;
                    index = unfolded.IndexOf(StringTable.Get(21661), searchFrom);
                    if (index != -1)
                    {
                        searchFrom = index + 1;
                    }
                    index = unfolded.IndexOf(StringTable.Get(21672), searchFrom);
                }
                // Without an end marker, the word runs to the end and position jumps to the end,
                // stopping the loop; otherwise position moves two bytes past where the end marker
                // starts.
                ByteBuffer word = (index != -1) ? unfolded.Slice(position, index - position) : unfolded.Slice(position);
                position = (index != -1) ? (index + 2) : unfolded.Length;
                string wordCharset;
                // A word's own charset replaces the current one before its decoded bytes are
                // buffered, flushing earlier bytes with the old encoding.
                ByteBuffer decoded = DecodeEncodedWord(word, out wordCharset);
                SwitchCharset(ref encoding, ref charset, builder, pending, wordCharset);
                pending.WriteBuffer(decoded);
            }
            // Text after the last word still goes through DecodeEncodedWord, which returns it
            // unchanged unless it has the byte-63 separators, and then joins pending in the
            // current charset.
            if (position < unfolded.Length)
            {
                string tailCharset;
                ByteBuffer tail = DecodeEncodedWord(unfolded.Slice(position), out tailCharset);
                SwitchCharset(ref encoding, ref charset, builder, pending, tailCharset);
                pending.WriteBuffer(tail);
            }
            if (pending.Length > 0)
            {
                byte[] rest = pending.ToBuffer().Data;
                builder.Append(encoding.GetString(rest, 0, rest.Length));
            }
            // Reports the charset in effect at the end: the last word charset the runtime could
            // load, or the starting one.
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

        private static void SwitchCharset(ref Encoding encoding, ref string charset, System.Text.StringBuilder builder, ByteBufferWriter pending, string newCharset)
        {
            // An empty charset or one equal to the current one ignoring case changes nothing, so
            // consecutive same-charset words keep sharing the buffer. If GetEncoding fails, the
            // buffer is already flushed and the old encoding stays in use.
            if (!string.IsNullOrEmpty(newCharset) && (string.Compare(newCharset, charset, true) != 0))
            {
                byte[] buffered = pending.ToBuffer().Data;
                builder.Append(encoding.GetString(buffered, 0, buffered.Length));
                pending.Clear();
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

        private static ByteBuffer DecodeEncodedWord(ByteBuffer word, out string charset)
        {
            charset = "";
            int start = 0;
            // Parses on byte 63 separators: the charset lies between the first two, then comes a
            // one-byte encoding letter that must be followed by another 63. A failure returns the
            // word unchanged, with any charset already read.
            int index = word.IndexOf(63, start);
            if (index == -1)
            {
                return word;
            }
            index++;
            start = index;
            index = word.IndexOf(63, start);
            if (index == -1)
            {
                return word;
            }
            charset = word.Slice(start, index - start).ToString();
            index++;
            start = index;
            if ((word.Length - start) < 2)
            {
                return word;
            }
            if (word[start + 1] != 63)
            {
                return word;
            }
            // Either case of the letter selects Base64 or quoted-printable; the body starts two
            // bytes after the letter, skipping it and its separator.
            if ((word[start] == 0x62) || (word[start] == 0x42))
            {
                return Base64Codec.Decode(word.Data, start + 2, (word.Length - start) - 2);
            }
            if ((word[start] == 0x71) || (word[start] == 0x51))
            {
                return QuotedPrintableCodec.Decode(word.Data, start + 2, (word.Length - start) - 2);
            }
            // Any other letter returns the body bytes without decoding.
            return word.Slice(start + 2);
        }

        private static ByteBuffer UnfoldLines(byte[] data, int offset, int count)
        {
            // Splits on byte 10 and trims each line before joining.
            ByteBuffer[] lines = new ByteBuffer(data, offset, count).Split(10, true);
            // Input with no lines yields an empty buffer.
            if (lines.Length == 0)
            {
                return new ByteBuffer();
            }
            ByteBufferWriter writer = new ByteBufferWriter();
            // Every line but the last is followed by one space unless the marker tests below join
            // it directly; the last line gets no trailing separator.
            for (int index = 0; index < (lines.Length - 1); index++)
            {
                ByteBuffer line = lines[index].Trim();
                writer.WriteBuffer(line);
                // A line containing this marker and followed by an encoded-word end, or followed by
                // a line that contains the marker, is joined with no separating space.
                if (line.IndexOf(StringTable.Get(22427)) != -1 && lines[index + 1].IndexOf("?=") != -1)
                {
                    continue;
                }
                if (lines[index + 1].IndexOf(StringTable.Get(22427)) != -1)
                {
                    continue;
                }
                // This space is the single separator that replaces the line break between two
                // unfolded lines.
                writer.WriteByte(0x20);
            }
            writer.WriteBuffer(lines[lines.Length - 1].Trim());
            return writer.ToBuffer();
        }

        // Enums
        private enum ParseState
        {
            EP_BEGIN,
            EP_NORMAL,
            EP_CONTENT,
            EP_OK
        }
    }

    internal class HeaderCodecHelper
    {
        // Methods
        public HeaderCodecHelper()
        {
        }
    }
}
