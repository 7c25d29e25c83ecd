/*
 * Converts e-mail header text to RFC 2047 encoded words and back. The string overloads turn text
 * into bytes with the named charset and pass them to EncodeHeader or EncodeFoldedHeader. Those
 * return the input unchanged for EncodingNone, for empty input, or in auto mode when the value is
 * short printable ASCII. Otherwise they build a B or Q word, which EncodeFoldedHeader can split
 * into several words joined by CRLF and TAB. Decoding unfolds the lines, finds each "=?" word and
 * decodes it, collecting bytes in a pending buffer. That buffer is turned into text with the
 * current charset whenever plain text appears, the charset changes or the input ends.
 */
using System;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// Encodes and decodes e-mail header values as encoded words (=?charset?B|Q?text?=).
    /// </summary>
    internal sealed class MimeHeaderCodec
    {
        // CRLF followed by TAB, used to fold long header lines
        public static byte[] FoldingWhitespace = new byte[] { 13, 10, 9 };

        // "?=" closes an encoded word
        private static readonly byte[] EncodedWordSuffix = new byte[] { 63, 61 };

        public static byte[] EncodeBase64(string text, string charset = "utf-8")
        {
            // Encoding.GetEncoding throws for an unknown charset name, so this overload fails
            // where EncodeHeader(string) would go on with UTF-8.
            return EncodeBase64(Encoding.GetEncoding(charset).GetBytes(text), charset);
        }

        /// <summary>
        /// Always yields a single word, however long. For charset "utf-8" that is the 10-byte
        /// prefix "=?utf-8?B?", then the Base64 text, then "?=".
        /// </summary>
        public static byte[] EncodeBase64(byte[] data, string charset = "utf-8")
        {
            byte[] prefix = GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingBase64);
            ByteBuilder builder = new ByteBuilder();
            builder.Append(prefix);
            builder.Append((ByteString)Base64Codec.Encode(data, 0, data.Length, false, 76));
            builder.Append(EncodedWordSuffix);
            return builder.ToByteString().ToArray();
        }

        public static byte[] EncodeQuotedPrintable(string text, string charset = "utf-8")
        {
            return EncodeQuotedPrintable(Encoding.GetEncoding(charset).GetBytes(text), charset);
        }

        /// <summary>
        /// Like EncodeBase64 but with a "Q" prefix; the word is not split, whatever its length.
        /// </summary>
        public static byte[] EncodeQuotedPrintable(byte[] data, string charset = "utf-8")
        {
            byte[] prefix = GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
            ByteBuilder builder = new ByteBuilder();
            builder.Append(prefix);
            builder.Append((ByteString)QuotedPrintableCodec.Encode(data, 0, data.Length));
            builder.Append(EncodedWordSuffix);
            return builder.ToByteString().ToArray();
        }

        public static string EncodeHeader(string text, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            Encoding encoding = Encoding.UTF8;
            // A charset that GetEncoding rejects is swallowed. The text is then converted as
            // UTF-8, while the original charset name still goes into the word prefix.
            try
            {
                if (string.Compare(charset, "utf-8", true) != 0)
                {
                    encoding = Encoding.GetEncoding(charset);
                }
            }
            catch
            {
            }

            // With EncodingAuto, text that needs no encoding comes back as its raw bytes, which
            // NeedsEncoding has already checked to be printable ASCII.
            byte[] encoded = EncodeHeader(encoding.GetBytes(text), charset, encodingType);
            // The encoded result is ASCII unless encoding was skipped; in that case the raw bytes
            // are read back with the chosen charset.
            return (encodingType == HeaderEncodingType.EncodingNone ? encoding : Encoding.UTF8).GetString(encoded, 0, encoded.Length);
        }

        public static byte[] EncodeHeader(byte[] data, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            // The checks run in this order: a null array becomes an empty one, and an empty array
            // or EncodingNone is returned as given before any mode is considered.
            if (encodingType == HeaderEncodingType.EncodingNone || data == null || data.Length == 0)
            {
                return data ?? new byte[0];
            }

            // in auto mode only text that needs it is encoded
            if (encodingType == HeaderEncodingType.EncodingAuto && !NeedsEncoding(0, data))
            {
                // The prefix length is 0 here, so printable ASCII of up to 74 bytes passes
                // unchanged (0 + 2 + 74 = 76), while 75 bytes get encoded.
                return data;
            }

            if (encodingType == HeaderEncodingType.EncodingQuotedPrintable)
            {
                return EncodeQuotedPrintable(data, charset);
            }

            // Reached for EncodingBase64 and for auto mode when encoding is needed, so auto mode
            // always picks B words.
            return EncodeBase64(data, charset);
        }

        /// <summary>
        /// prefixLength is the number of bytes already on the first line; every splitter subtracts
        /// it from the 72-byte line budget. The same early exits as EncodeHeader apply, but the
        /// auto-mode length test counts the prefix.
        /// </summary>
        public static byte[] EncodeFoldedHeader(int prefixLength, byte[] data, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool fold = true)
        {
            if (encodingType == HeaderEncodingType.EncodingNone || data == null || data.Length == 0)
            {
                return data ?? new byte[0];
            }

            // With prefixLength 9, plain ASCII stays as is up to 65 bytes (9 + 2 + 65 = 76); 66
            // bytes are encoded.
            if (encodingType == HeaderEncodingType.EncodingAuto && !NeedsEncoding(prefixLength, data))
            {
                return data;
            }

            // Without folding the result matches EncodeHeader for the same mode: one unsplit word.
            if (!fold)
            {
                if (encodingType == HeaderEncodingType.EncodingQuotedPrintable)
                {
                    return EncodeQuotedPrintable(data, charset);
                }
                return EncodeBase64(data, charset);
            }

            // Only the exact name "utf-8", in any case, selects the splitters that respect
            // character boundaries; "UTF8" without the hyphen takes the other branches.
            bool isUtf8 = string.Compare(charset, "utf-8", true) == 0;
            if (encodingType == HeaderEncodingType.EncodingQuotedPrintable)
            {
                if (!isUtf8)
                {
                    // Other charsets get the whole value as one Q word, with no line breaks.
                    return EncodeQuotedPrintableWord(prefixLength, data, data.Length, charset).ToArray();
                }
                return FoldQuotedPrintableUtf8(prefixLength, data, data.Length).ToArray();
            }

            if (!isUtf8)
            {
                // The Base64 text for other charsets is cut into pieces by length alone.
                return FoldBase64(prefixLength, data, data.Length, charset).ToArray();
            }
            return FoldBase64Utf8(prefixLength, data, data.Length).ToArray();
        }

        public static byte[] EncodeFoldedHeader(int prefixLength, string text, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool fold = true)
        {
            return EncodeFoldedHeader(prefixLength, Encoding.GetEncoding(charset).GetBytes(text), charset, encodingType, fold);
        }

        /// <summary>
        /// Builds one Q word from all of data, the same output as EncodeQuotedPrintable(data,
        /// charset).
        /// </summary>
        private static ByteString EncodeQuotedPrintableWord(int prefixLength, byte[] data, int count, string charset)
        {
            ByteBuilder builder = new ByteBuilder();
            byte[] prefix = GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
            builder.Append(prefix);
            builder.Append((ByteString)QuotedPrintableCodec.Encode(data, 0, data.Length));
            builder.Append(EncodedWordSuffix);
            return builder.ToByteString();
        }

        /// <summary>
        /// Splits UTF-8 data into quoted-printable encoded words that fit on a line,
        /// never breaking a multi-byte character.
        /// </summary>
        private static ByteString FoldQuotedPrintableUtf8(int prefixLength, byte[] data, int count)
        {
            int index = 0;
            int end = index + count;
            // The 72-byte line budget is shared by all three splitters.
            int maxLineLength = 72;
            // Each chunk byte adds at least 1 to encodedLength, which stays below available. With
            // prefixLength 0, available starts at 72 - 0 - 12 - 2 = 58, so 74 bytes hold a chunk.
            byte[] chunk = new byte[maxLineLength + 2];
            byte[] prefix = GetEncodedWordPrefix("utf-8", HeaderEncodingType.EncodingQuotedPrintable);
            int overhead = prefix.Length + EncodedWordSuffix.Length;
            // The prefix "=?utf-8?Q?" is 10 bytes and the suffix 2, so overhead is 12. With
            // prefixLength 9, the first word may hold 72 - 9 - 12 - 2 = 49 encoded characters.
            int available = maxLineLength - prefixLength - overhead - 2;
            int encodedLength = 0;
            int chunkLength = 0;
            ByteBuilder builder = new ByteBuilder();

            while (index < end)
            {
                int charLength = GetUtf8SequenceLength(data[index]);
                // The whole UTF-8 sequence is measured at once, so a word is closed before a
                // character rather than inside it.
                int charEncodedLength = GetQuotedPrintableLength(data, index, charLength);
                if (encodedLength + charEncodedLength >= available)
                {
                    // close the current word and continue on a new line
                    builder.Append(prefix);
                    builder.Append((ByteString)QuotedPrintableCodec.Encode(chunk, 0, chunkLength));
                    builder.Append(EncodedWordSuffix);
                    builder.Append(FoldingWhitespace);
                    // Later lines have no header prefix, only the 3-byte folding whitespace, so
                    // the budget becomes 72 - 12 - 3 = 57.
                    available = maxLineLength - overhead - FoldingWhitespace.Length;
                    encodedLength = 0;
                    chunkLength = 0;
                    // index is not advanced, so the same character is measured again against the
                    // fresh line budget.
                    continue;
                }

                // index < end stops the copy when a lead byte announces more bytes than remain in
                // data.
                for (int i = 0; i < charLength && index < end; i++)
                {
                    chunk[chunkLength++] = data[index++];
                }
                encodedLength += charEncodedLength;
            }

            // The last word gets no folding whitespace after it.
            if (chunkLength > 0)
            {
                builder.Append(prefix);
                builder.Append((ByteString)QuotedPrintableCodec.Encode(chunk, 0, chunkLength));
                builder.Append(EncodedWordSuffix);
            }
            return builder.ToByteString();
        }

        /// <summary>
        /// Estimates the Q-encoded size of a byte range: one character for a printable byte, three
        /// for an =XX escape. '=' (61) also counts 3. For example, "a" gives 1, and the UTF-8 bytes
        /// C3 A9 give 6.
        /// </summary>
        private static int GetQuotedPrintableLength(byte[] data, int offset, int count)
        {
            int length = 0;
            int end = offset + count;
            while (offset < end)
            {
                byte value = data[offset++];
                if (value == 63)
                {
                    // '?' is always escaped
                    length += 3;
                }
                else if (value >= 32 && value <= 60 || value >= 62 && value <= 126)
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
        /// Encodes the data as one Base64 encoded word and breaks it into lines.
        /// </summary>
        private static ByteString FoldBase64(int prefixLength, byte[] data, int count, string charset)
        {
            ByteBuilder wordBuilder = new ByteBuilder();
            byte[] prefix = GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingBase64);
            // All of data is Base64-encoded first and only then cut, so piece boundaries fall on
            // Base64 characters, not on source characters.
            wordBuilder.Append((ByteString)Base64Codec.Encode(data, 0, data.Length, false, 76));
            ByteString encoded = wordBuilder.ToByteString();

            int maxLineLength = 72;
            // The first line holds the header prefix, 2 more bytes, and the word prefix and
            // suffix. With charset "iso-8859-1" (prefix 15 bytes) and prefixLength 9, used is 28,
            // giving room for 44 Base64 characters.
            int used = prefixLength + 2 + prefix.Length + EncodedWordSuffix.Length;
            int position = 0;
            int remaining = encoded.Length;
            ByteBuilder builder = new ByteBuilder();

            while (remaining > 0)
            {
                // Rounding down to a multiple of 4 keeps whole 4-character groups in each piece,
                // so each word decodes by itself. The minimum of 4 makes every pass consume some
                // text even when the line is already full.
                int room = (maxLineLength - used) / 4 * 4;
                if (room < 4)
                {
                    room = 4;
                }
                int take = remaining > room ? room : remaining;
                // The Base64 text is cut at multiples of 4 and each piece is wrapped in its own
                // "=?charset?B?" prefix and "?=" suffix.
                builder.Append(prefix);
                builder.Append(encoded.Substring(position, take));
                builder.Append(EncodedWordSuffix);
                position += take;
                remaining -= take;
                // No folding whitespace follows the final piece.
                if (remaining > 0)
                {
                    builder.Append(FoldingWhitespace);
                }
                // After the first piece each line starts after the folding whitespace and carries
                // no header name; the pieces are cut with no regard to character boundaries.
                used = prefix.Length + EncodedWordSuffix.Length + FoldingWhitespace.Length;
            }
            return builder.ToByteString();
        }

        /// <summary>
        /// Splits UTF-8 data into Base64 encoded words that fit on a line,
        /// never breaking a multi-byte character.
        /// </summary>
        private static ByteString FoldBase64Utf8(int prefixLength, byte[] data, int count)
        {
            int index = 0;
            int end = index + count;
            int maxLineLength = 72;
            byte[] chunk = new byte[maxLineLength + 2];
            // The UTF-8 Base64 prefix is 10 bytes, giving the same overhead of 12 as the Q
            // splitter.
            byte[] prefix = GetEncodedWordPrefix("utf-8", HeaderEncodingType.EncodingBase64);
            int overhead = prefix.Length + EncodedWordSuffix.Length;
            int available = maxLineLength - prefixLength - overhead - 2;
            int chunkLength = 0;
            ByteBuilder builder = new ByteBuilder();

            while (index < end)
            {
                int charLength = GetUtf8SequenceLength(data[index]);
                // (n + 2) / 3 * 4 is the Base64 length of n bytes after padding. With available
                // 49, a chunk of 35 bytes plus a 1-byte character gives 48 and is accepted. At 36
                // bytes the next gives 52, so the first word carries 36 bytes as 48 characters.
                if ((chunkLength + charLength + 2) / 3 * 4 >= available)
                {
                    // close the current word and continue on a new line
                    builder.Append(prefix);
                    builder.Append((ByteString)Base64Codec.Encode(chunk, 0, chunkLength, false, 76));
                    builder.Append(EncodedWordSuffix);
                    builder.Append(FoldingWhitespace);
                    // On later lines available is 57, so each following word takes up to 42 bytes
                    // (56 Base64 characters) before a character is pushed to the next line.
                    available = maxLineLength - overhead - FoldingWhitespace.Length;
                    chunkLength = 0;
                    // index stays put, so the character that did not fit starts the next word.
                    continue;
                }

                for (int i = 0; i < charLength && index < end; i++)
                {
                    chunk[chunkLength++] = data[index++];
                }
            }

            // The remaining bytes form the last word, with no folding whitespace after it.
            if (chunkLength > 0)
            {
                builder.Append(prefix);
                builder.Append((ByteString)Base64Codec.Encode(chunk, 0, chunkLength, false, 76));
                builder.Append(EncodedWordSuffix);
            }
            return builder.ToByteString();
        }

        /// <summary>
        /// True if the value is too long for one line or holds bytes outside printable ASCII.
        /// </summary>
        private static bool NeedsEncoding(int prefixLength, byte[] data)
        {
            // Besides the value, 2 bytes are reserved next to the prefix, and the sum is compared
            // with 76.
            if (data.Length + prefixLength + 2 > 76)
            {
                return true;
            }

            for (int i = 0; i < data.Length; i++)
            {
                byte value = data[i];
                // Control bytes, including TAB, and every byte above 126, including all UTF-8
                // multi-byte sequences, force encoding.
                if (value < 32 || value > 126)
                {
                    return true;
                }
            }
            return false;
        }

        private static byte[] GetEncodedWordPrefix(string charset, HeaderEncodingType headerEncoding)
        {
            // Auto and None have no word form, so callers must resolve them before asking for a
            // prefix.
            if (headerEncoding != HeaderEncodingType.EncodingBase64 && headerEncoding != HeaderEncodingType.EncodingQuotedPrintable)
            {
                throw new ArgumentException("Header encoding should be base64 or quoted-printable.", "headerEncoding");
            }

            // For example, "utf-8" with Q gives "=?utf-8?Q?", 10 bytes.
            string prefix = string.Format("=?{0}?{1}?", charset, headerEncoding == HeaderEncodingType.EncodingBase64 ? "B" : "Q");
            return Encoding.UTF8.GetBytes(prefix);
        }

        private static int GetUtf8SequenceLength(byte leadByte)
        {
            if (leadByte <= 127)
            {
                return 1;
            }
            // The lead-byte bit patterns are 110xxxxx for 2, 1110xxxx for 3, 11110xxx for 4,
            // 111110xx for 5 and 1111110x for 6.
            if (leadByte >> 5 == 6)
            {
                return 2;
            }
            if (leadByte >> 4 == 14)
            {
                return 3;
            }
            if (leadByte >> 3 == 30)
            {
                return 4;
            }
            if (leadByte >> 2 == 62)
            {
                return 5;
            }
            if (leadByte >> 1 == 126)
            {
                return 6;
            }
            // Continuation bytes 10xxxxxx and the bytes 0xFE and 0xFF fall through to 1, so each
            // such byte is treated as a character by itself.
            return 1;
        }

        public static string DecodeHeader(string text, string charset, out string resultCharset)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null or empty text yields empty output and an empty resultCharset.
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
                // For an unknown charset the text is converted as UTF-8, and "utf-8" becomes the
                // starting charset reported back.
                charset = "utf-8";
            }

            byte[] data = encoding.GetBytes(text);
            return DecodeHeader(data, 0, data.Length, charset, out resultCharset);
        }

        public static string DecodeHeader(byte[] data, int offset, int count, string charset, out string resultCharset)
        {
            // Unfolding first lets a word that was split over lines be found by the searches
            // below.
            ByteString header = UnfoldHeader(data, offset, count);
            ByteBuilder pending = new ByteBuilder();
            StringBuilder text = new StringBuilder();

            Encoding encoding = Encoding.UTF8;
            try
            {
                encoding = Encoding.GetEncoding(charset);
            }
            catch
            {
                charset = "utf-8";
            }

            int position = 0;
            int start;
            while ((start = header.IndexOf((ByteString)"=?", position)) != -1)
            {
                // between is null when the next word begins right where the last one ended.
                ByteString between = start > position ? header.Substring(position, start - position) : null;
                // whitespace only between two encoded words is dropped
                if (between != null && (position == 0 || between.Trim().Length > 0))
                {
                    // plain text before the encoded word
                    pending.Append(between);
                    // Plain text first flushes any decoded word bytes still pending, so they are
                    // converted together with it using the current charset.
                    byte[] plain = pending.ToByteString().Bytes;
                    text.Append(encoding.GetString(plain, 0, plain.Length));
                    pending.Clear();
                }

                position = start;
                // Three searches follow: the "?" that ends the charset, the "?" after the B or Q
                // letter, and then "?=". If the second "?" is missing, "?=" is searched from after
                // the first.
                int end = header.IndexOf((ByteString)"?", position + 2);
                if (end != -1)
                {
                    int searchFrom = end + 1;
                    end = header.IndexOf((ByteString)"?", searchFrom);
                    if (end != -1)
                    {
                        searchFrom = end + 1;
                    }
                    end = header.IndexOf((ByteString)"?=", searchFrom);
                }

                // The word keeps its leading "=?" but not its closing "?=". Without a closing
                // "?=", the rest of the header becomes the word.
                ByteString word = end != -1 ? header.Substring(position, end - position) : header.Substring(position);
                position = end != -1 ? end + 2 : header.Length;

                string wordCharset;
                ByteString decoded = DecodeEncodedWord(word, out wordCharset);
                // The charset switch comes before the append, so bytes already pending are
                // converted with the charset they were written in.
                SwitchCharset(ref encoding, ref charset, text, pending, wordCharset);
                // Adjacent words in the same charset pile up as bytes. A character whose bytes
                // FoldBase64 spread over two words is therefore rebuilt before conversion.
                pending.Append(decoded);
            }

            if (position < header.Length)
            {
                string tailCharset;
                // Trailing text also goes through DecodeEncodedWord; text with fewer than two "?"
                // comes back unchanged, with an empty charset that leaves the current one in
                // place.
                ByteString tail = DecodeEncodedWord(header.Substring(position), out tailCharset);
                SwitchCharset(ref encoding, ref charset, text, pending, tailCharset);
                pending.Append(tail);
            }

            if (pending.Length > 0)
            {
                byte[] rest = pending.ToByteString().Bytes;
                text.Append(encoding.GetString(rest, 0, rest.Length));
            }

            // resultCharset is the charset in effect at the end, which is the last one
            // successfully switched to.
            resultCharset = charset;
            return text.ToString();
        }

        /// <summary>
        /// When a word uses another charset, the pending bytes are decoded
        /// with the current one before switching.
        /// </summary>
        private static void SwitchCharset(ref Encoding encoding, ref string charset, StringBuilder text, ByteBuilder pending, string wordCharset)
        {
            // An empty charset or the same name in any case keeps the current decoder, and pending
            // bytes keep accumulating.
            if (string.IsNullOrEmpty(wordCharset) || string.Compare(wordCharset, charset, true) == 0)
            {
                return;
            }

            byte[] data = pending.ToByteString().Bytes;
            text.Append(encoding.GetString(data, 0, data.Length));
            pending.Clear();
            try
            {
                // If the new name is unknown, encoding and charset keep their old values; the
                // pending bytes have already been flushed.
                encoding = Encoding.GetEncoding(wordCharset);
                charset = wordCharset;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decodes "=?charset?B|Q?text"; anything else is returned unchanged.
        /// </summary>
        private static ByteString DecodeEncodedWord(ByteString word, out string charset)
        {
            charset = "";
            int start = 0;
            // The first "?" is the one after "=", so the charset starts just past it. For
            // "=?utf-8?B?xxxx", the charset is "utf-8" and the payload starts at index 10.
            int end = word.IndexOf((byte)'?', start);
            if (end == -1)
            {
                return word;
            }

            end++;
            start = end;
            end = word.IndexOf((byte)'?', start);
            if (end == -1)
            {
                return word;
            }

            charset = word.Substring(start, end - start).ToString();
            end++;
            start = end;
            // At least two bytes, a letter and "?", must follow the charset, or the word is
            // returned as given.
            if (word.Length - start < 2)
            {
                return word;
            }
            if (word[start + 1] != '?')
            {
                return word;
            }

            if (word[start] == 'b' || word[start] == 'B')
            {
                // Decoding runs over the payload after "B?" up to the end of the word, which the
                // caller has already cut before "?=".
                return Base64Codec.Decode(word.Bytes, start + 2, word.Length - start - 2);
            }
            if (word[start] == 'q' || word[start] == 'Q')
            {
                return QuotedPrintableCodec.Decode(word.Bytes, start + 2, word.Length - start - 2);
            }
            // With a letter other than B or Q, the payload after "X?" is returned as raw bytes.
            return word.Substring(start + 2);
        }

        /// <summary>
        /// Joins folded header lines with a single space.
        /// </summary>
        private static ByteString UnfoldHeader(byte[] data, int offset, int count)
        {
            // Lines are split on LF (byte 10).
            ByteString[] lines = new ByteString(data, offset, count).Split(10, true);
            if (lines.Length == 0)
            {
                return new ByteString();
            }

            ByteBuilder builder = new ByteBuilder();
            for (int i = 0; i < lines.Length - 1; i++)
            {
                // Each line except the last is trimmed and followed by a single space.
                ByteString line = lines[i].Trim();
                builder.Append(line);
                // Every line gets back a single space; whitespace between adjacent encoded words
                // is dropped later when the words are decoded.
                builder.Append((byte)32);
            }
            // The last line is trimmed and appended with no space after it.
            builder.Append(lines[lines.Length - 1].Trim());
            return builder.ToByteString();
        }
    }

    internal class MimeHeaderCodecMarker
    {
    }
}
