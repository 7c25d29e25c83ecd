/*
 * Builds and parses MIME-style encoded words for mail header values. EncodeHeader and
 * EncodeFoldedHeader return the input unchanged in three cases: the type is None, the input is
 * empty, or Auto finds nothing to encode. Otherwise they wrap the bytes in a charset prefix from
 * BuildPrefix, a Base64 or quoted-printable payload, and the fixed suffix bytes. Three of the four
 * folding helpers split the payload into several such words joined by FoldSeparator, sizing each
 * against a 72-column budget without splitting a character's bytes. DecodeHeader unfolds lines,
 * decodes each word, and buffers bytes until the charset changes, so multi-word text is decoded in
 * one piece.
 */
using System;
using System.Text;

internal sealed class HeaderEncoder
{
    /// <summary>
    /// Written after every encoded word except the last by the folding helpers. Its length is
    /// subtracted from the budget of each line after the first.
    /// </summary>
    public static byte[] FoldSeparator = new byte[] { 13, 10, 9 };
    /// <summary>
    /// Appended after every payload. Its length counts toward the per-word overhead along with the
    /// prefix.
    /// </summary>
    private static readonly byte[] EncodedWordSuffix = new byte[] { 63, 61 };

    public HeaderEncoder()
    {
    }

    public static byte[] EncodeBase64(string text, string charset = "utf-8")
    {
        // Text is converted with the named charset before encoding. An unknown name makes
        // Encoding.GetEncoding throw here, because this overload has no fallback.
        return EncodeBase64(Encoding.GetEncoding(charset).GetBytes(text), charset);
    }

    public static byte[] EncodeBase64(byte[] data, string charset = "utf-8")
    {
        // Always produces a single encoded word, however long the data is. Callers that need
        // folding go through EncodeFoldedHeader instead.
        byte[] prefix = BuildPrefix(charset, EASendMail.HeaderEncodingType.EncodingBase64);
        ByteStringBuilder builder = new ByteStringBuilder();
        builder.AppendBytes(prefix);
        builder.Append((ByteString)Base64Codec.Encode(data, 0, data.Length, false, 76));
        builder.AppendBytes(EncodedWordSuffix);
        return builder.ToByteString().ToArray();
    }

    public static byte[] EncodeQuotedPrintable(string text, string charset = "utf-8")
    {
        return EncodeQuotedPrintable(Encoding.GetEncoding(charset).GetBytes(text), charset);
    }

    public static byte[] EncodeQuotedPrintable(byte[] data, string charset = "utf-8")
    {
        byte[] prefix = BuildPrefix(charset, EASendMail.HeaderEncodingType.EncodingQuotedPrintable);
        ByteStringBuilder builder = new ByteStringBuilder();
        builder.AppendBytes(prefix);
        builder.Append((ByteString)QuotedPrintableCodec.Encode(data, 0, data.Length));
        builder.AppendBytes(EncodedWordSuffix);
        return builder.ToByteString().ToArray();
    }

    public static string EncodeHeader(string text, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto)
    {
        // UTF-8 is the fallback. It is kept when the charset matches table entry 29586
        // (case-insensitive) or when GetEncoding throws, and the exception is swallowed.
        Encoding encoding = Encoding.UTF8;
        try
        {
            if (string.Compare(charset, StringTable.Get(29586), true) != 0)
            {
                encoding = Encoding.GetEncoding(charset);
            }
        }
        catch
        {
        }
        byte[] encoded = EncodeHeader(encoding.GetBytes(text), charset, encodingType);
        // With None the bytes come back unchanged, so they are read with the same encoding that
        // produced them. Any other type is read as UTF-8, which is also how BuildPrefix writes the
        // prefix.
        return (encodingType == EASendMail.HeaderEncodingType.EncodingNone ? encoding : Encoding.UTF8).GetString(encoded, 0, encoded.Length);
    }

    public static byte[] EncodeHeader(byte[] data, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto)
    {
        if (encodingType == EASendMail.HeaderEncodingType.EncodingNone || data == null || data.Length == 0)
        {
            // A null input yields an empty array rather than null, while a non-null empty array is
            // returned as the same instance.
            return data ?? new byte[0];
        }

        // Auto leaves data alone only when NeedsEncoding finds it short enough and all printable.
        // An offset of 0 is used here because this overload has no column position.
        if (encodingType == EASendMail.HeaderEncodingType.EncodingAuto && !NeedsEncoding(0, data))
        {
            return data;
        }

        // Every type except quoted-printable, including Auto, falls through to Base64.
        if (encodingType != EASendMail.HeaderEncodingType.EncodingQuotedPrintable)
        {
            return EncodeBase64(data, charset);
        }
        return EncodeQuotedPrintable(data, charset);
    }

    public static byte[] EncodeFoldedHeader(int offset, byte[] data, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto, bool fold = true)
    {
        if (encodingType == EASendMail.HeaderEncodingType.EncodingNone || data == null || data.Length == 0)
        {
            return data ?? new byte[0];
        }

        // Unlike the unfolded overload, the caller's column offset counts toward the length test.
        // For example, 60 bytes at offset 20 give 82 > 76, so encoding is forced.
        if (encodingType == EASendMail.HeaderEncodingType.EncodingAuto && !NeedsEncoding(offset, data))
        {
            return data;
        }

        if (!fold)
        {
            if (encodingType != EASendMail.HeaderEncodingType.EncodingQuotedPrintable)
            {
                return EncodeBase64(data, charset);
            }
            return EncodeQuotedPrintable(data, charset);
        }

        // Selects the folders that step through the data with GetUtf8SequenceLength. Any other
        // charset uses the generic helpers.
        bool isUtf8 = string.Compare(charset, StringTable.Get(29502), true) == 0;
        if (encodingType == EASendMail.HeaderEncodingType.EncodingQuotedPrintable)
        {
            if (!isUtf8)
            {
                // This path emits one unfolded word. The offset and length arguments do not affect
                // the result.
                return FoldQuotedPrintable(offset, data, data.Length, charset).ToArray();
            }
            return FoldQuotedPrintableUtf8(offset, data, data.Length).ToArray();
        }

        if (!isUtf8)
        {
            return FoldBase64(offset, data, data.Length, charset).ToArray();
        }
        return FoldBase64Utf8(offset, data, data.Length).ToArray();
    }

    public static byte[] EncodeFoldedHeader(int offset, string text, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto, bool fold = true)
    {
        return EncodeFoldedHeader(offset, Encoding.GetEncoding(charset).GetBytes(text), charset, encodingType, fold);
    }

    private static ByteString FoldQuotedPrintable(int offset, byte[] data, int length, string charset)
    {
        ByteStringBuilder builder = new ByteStringBuilder();
        byte[] prefix = BuildPrefix(charset, EASendMail.HeaderEncodingType.EncodingQuotedPrintable);
        builder.AppendBytes(prefix);
        builder.Append((ByteString)QuotedPrintableCodec.Encode(data, 0, data.Length));
        builder.AppendBytes(EncodedWordSuffix);
        return builder.ToByteString();
    }

    private static ByteString FoldQuotedPrintableUtf8(int offset, byte[] data, int length)
    {
        int position = 0;
        int end = position + length;
        int lineLimit = 72;
        // The buffer is sized to the line limit. Chunks are flushed once their predicted encoded
        // size reaches the line budget, well before raw bytes fill it.
        byte[] chunk = new byte[lineLimit + 2];
        byte[] prefix = BuildPrefix(StringTable.Get(31014), EASendMail.HeaderEncodingType.EncodingQuotedPrintable);
        int overhead = prefix.Length + EncodedWordSuffix.Length;
        // The first line loses the caller's offset, the prefix and suffix, and 2 more columns. For
        // example, offset 10 with 16 bytes of overhead leaves 72 - 10 - 16 - 2 = 44 encoded
        // columns.
        int available = lineLimit - offset - overhead - 2;
        int encodedLength = 0;
        int chunkLength = 0;
        ByteStringBuilder builder = new ByteStringBuilder();

        while (position < end)
        {
            int charLength = GetUtf8SequenceLength(data[position]);
            // Predicts the encoded size of the whole character so the budget test covers it as one
            // unit. For example, byte 0xC3 0xA9 counts as 3 + 3 = 6.
            int charEncodedLength = GetQuotedPrintableLength(data, position, charLength);
            // When the character would not fit, the current chunk is closed as a word and the loop
            // continues without advancing. The same character is then tested again against the
            // fresh budget of a continuation line.
            if (encodedLength + charEncodedLength >= available)
            {
                builder.AppendBytes(prefix);
                builder.Append((ByteString)QuotedPrintableCodec.Encode(chunk, 0, chunkLength));
                builder.AppendBytes(EncodedWordSuffix);
                builder.AppendBytes(FoldSeparator);
                // Lines after the first ignore the offset but pay for the separator bytes.
                available = lineLimit - overhead - FoldSeparator.Length;
                encodedLength = 0;
                chunkLength = 0;
                continue;
            }

            for (int i = 0; i < charLength && position < end; i++)
            {
                chunk[chunkLength++] = data[position++];
            }
            encodedLength += charEncodedLength;
        }

        // Emits the final word without a trailing separator, so the output never ends with a fold.
        if (chunkLength > 0)
        {
            builder.AppendBytes(prefix);
            builder.Append((ByteString)QuotedPrintableCodec.Encode(chunk, 0, chunkLength));
            builder.AppendBytes(EncodedWordSuffix);
        }
        return builder.ToByteString();
    }

    /// <summary>
    /// Counts bytes as the quoted-printable encoder is expected to emit them. Printable ASCII from
    /// 32 to 126 counts 1, except byte 61 and '?', which count 3 like every control or high byte.
    /// For example, "a?" gives 1 + 3 = 4.
    /// </summary>
    private static int GetQuotedPrintableLength(byte[] data, int start, int count)
    {
        int length = 0;
        int end = start + count;
        while (start < end)
        {
            byte value = data[start++];
            if (value == '?')
            {
                length += 3;
                continue;
            }

            if (value >= 32 && value <= 60 || value >= 62 && value <= 126)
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

    private static ByteString FoldBase64(int offset, byte[] data, int length, string charset)
    {
        byte[] prefix = BuildPrefix(charset, EASendMail.HeaderEncodingType.EncodingBase64);
        int overhead = prefix.Length + EncodedWordSuffix.Length;
        int lineLimit = 72;
        byte[] chunk = new byte[lineLimit + 2];
        // Same first-line budget as the quoted-printable folder, but measured in Base64
        // characters.
        int available = lineLimit - offset - overhead - 2;
        int chunkLength = 0;
        int position = 0;
        int end = position + length;
        ByteStringBuilder builder = new ByteStringBuilder();

        while (position < end)
        {
            // The first line loses offset + 2 columns and later lines get the full 72. Each line
            // holds a complete encoded word, and a byte above 127 is kept with the byte after it.
            int charLength = GetCharWidth(data[position]);
            // (chunkLength + charLength + 2) / 3 * 4 is the padded Base64 size after adding this
            // character. For example, 32 bytes plus a 2-byte character give 36 / 3 * 4 = 48, which
            // flushes when the budget is 44. The chunkLength > 0 guard means at least one
            // character always goes into each word.
            if (chunkLength > 0 && (chunkLength + charLength + 2) / 3 * 4 >= available)
            {
                builder.AppendBytes(prefix);
                builder.Append((ByteString)Base64Codec.Encode(chunk, 0, chunkLength, false, 76));
                builder.AppendBytes(EncodedWordSuffix);
                builder.AppendBytes(FoldSeparator);
                available = lineLimit - overhead - FoldSeparator.Length;
                chunkLength = 0;
                continue;
            }

            for (int i = 0; i < charLength && position < end; i++)
            {
                chunk[chunkLength++] = data[position++];
            }
        }

        if (chunkLength > 0)
        {
            builder.AppendBytes(prefix);
            builder.Append((ByteString)Base64Codec.Encode(chunk, 0, chunkLength, false, 76));
            builder.AppendBytes(EncodedWordSuffix);
        }
        return builder.ToByteString();
    }

    private static ByteString FoldBase64Utf8(int offset, byte[] data, int length)
    {
        int position = 0;
        int end = position + length;
        int lineLimit = 72;
        byte[] chunk = new byte[lineLimit + 2];
        byte[] prefix = BuildPrefix(StringTable.Get(31430), EASendMail.HeaderEncodingType.EncodingBase64);
        int overhead = prefix.Length + EncodedWordSuffix.Length;
        int available = lineLimit - offset - overhead - 2;
        int chunkLength = 0;
        ByteStringBuilder builder = new ByteStringBuilder();

        while (position < end)
        {
            int charLength = GetUtf8SequenceLength(data[position]);
            // The same padded-size test as FoldBase64, but without the empty-chunk guard.
            // Characters are stepped by UTF-8 sequence length instead of the one-or-two-byte
            // width.
            if ((chunkLength + charLength + 2) / 3 * 4 >= available)
            {
                builder.AppendBytes(prefix);
                builder.Append((ByteString)Base64Codec.Encode(chunk, 0, chunkLength, false, 76));
                builder.AppendBytes(EncodedWordSuffix);
                builder.AppendBytes(FoldSeparator);
                available = lineLimit - overhead - FoldSeparator.Length;
                chunkLength = 0;
                continue;
            }

            for (int i = 0; i < charLength && position < end; i++)
            {
                chunk[chunkLength++] = data[position++];
            }
        }

        if (chunkLength > 0)
        {
            builder.AppendBytes(prefix);
            builder.Append((ByteString)Base64Codec.Encode(chunk, 0, chunkLength, false, 76));
            builder.AppendBytes(EncodedWordSuffix);
        }
        return builder.ToByteString();
    }

    private static bool NeedsEncoding(int offset, byte[] data)
    {
        // The 2 extra columns join the offset in the limit. For example, 70 bytes at offset 5 give
        // 77 > 76 and need encoding even if all are printable.
        if (data.Length + offset + 2 > 76)
        {
            return true;
        }

        for (int i = 0; i < data.Length; i++)
        {
            byte value = data[i];
            // Any control byte, including tab, or any byte of 127 or above forces encoding.
            if (value < 32 || value > 126)
            {
                return true;
            }
        }
        return false;
    }

    private static byte[] BuildPrefix(string charset, EASendMail.HeaderEncodingType encodingType)
    {
        // Only Base64 and quoted-printable have prefixes. Auto and None are rejected with
        // ArgumentException, so callers must resolve the type first.
        if (encodingType != EASendMail.HeaderEncodingType.EncodingBase64 && encodingType != EASendMail.HeaderEncodingType.EncodingQuotedPrintable)
        {
            throw new ArgumentException(StringTable.Get(31722), StringTable.Get(25776));
        }

        // The charset name is inserted as given, together with a table string chosen by the type.
        string prefix = string.Format(StringTable.Get(25607), charset,
            encodingType == EASendMail.HeaderEncodingType.EncodingBase64 ? StringTable.Get(25622) : StringTable.Get(25620));
        return Encoding.UTF8.GetBytes(prefix);
    }

    private static int GetCharWidth(byte value)
    {
        // Treats every byte above 127 as the first of a two-byte character.
        if (value > 127)
        {
            return 2;
        }
        return 1;
    }

    /// <summary>
    /// Reads the high bits of a UTF-8 lead byte. For example, 0xE2 &gt;&gt; 4 is 14, which gives 3.
    /// Continuation bytes and bytes that match no pattern count as 1, so malformed input still
    /// advances.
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

    public static string DecodeHeader(string text, string charset, out string resultCharset)
    {
        if (string.IsNullOrEmpty(text))
        {
            // The out charset is empty only on this path. Other paths report the decode charset in
            // force at the end, or a table fallback.
            resultCharset = "";
            return "";
        }

        Encoding encoding = Encoding.UTF8;
        try
        {
            // An unknown charset keeps UTF-8 for converting the text to bytes, and the name is
            // replaced by table entry 25624 before the byte overload runs.
            encoding = Encoding.GetEncoding(charset);
        }
        catch
        {
            charset = StringTable.Get(25624);
        }
        byte[] data = encoding.GetBytes(text);
        return DecodeHeader(data, 0, data.Length, charset, out resultCharset);
    }

    public static string DecodeHeader(byte[] data, int offset, int count, string charset, out string resultCharset)
    {
        ByteString text = UnfoldLines(data, offset, count);
        ByteStringBuilder pending = new ByteStringBuilder();
        StringBuilder result = new StringBuilder();

        Encoding encoding = Encoding.UTF8;
        try
        {
            encoding = Encoding.GetEncoding(charset);
        }
        catch
        {
            // On failure the name becomes table entry 25630 while UTF-8 stays the active encoding.
            // That name is what resultCharset reports unless a word switches it.
            charset = StringTable.Get(25630);
        }

        int position = 0;
        int index;
        while ((index = text.IndexOf((ByteString)StringTable.Get(25684), position)) != -1)
        {
            // Text before a word is flushed together with any pending decoded bytes. A gap made
            // only of spaces or tabs between two words is dropped, while leading text at position
            // 0 is always kept.
            if (index > position && !(position > 0 && IsBlank(text, position, index)))
            {
                pending.Append(text.Substring(position, index - position));
                byte[] plain = pending.ToByteString().Bytes;
                result.Append(encoding.GetString(plain, 0, plain.Length));
                pending.Clear();
            }

            position = index;
            // The search skips two occurrences of marker 25700 before looking for the end marker.
            // That steps past the separators that follow the charset and the type letter, so a
            // payload character is not mistaken for the end.
            index = text.IndexOf((ByteString)StringTable.Get(25700), position + 2);
            if (index != -1)
            {
                int next = index + 1;
                index = text.IndexOf((ByteString)StringTable.Get(25700), next);
                if (index != -1)
                {
                    next = index + 1;
                }
                index = text.IndexOf((ByteString)StringTable.Get(25679), next);
            }

            // When no end marker is found, the word runs to the end of the text and the loop stops
            // at the next search.
            ByteString word = index != -1 ? text.Substring(position, index - position) : text.Substring(position);
            position = index != -1 ? index + 2 : text.Length;
            string wordCharset;
            ByteString decoded = DecodeWord(word, out wordCharset);
            // Flushing happens before the decoded bytes are appended. Pending therefore holds
            // bytes of only one charset at a time.
            FlushOnCharsetChange(ref encoding, ref charset, result, pending, wordCharset);
            pending.Append(decoded);
        }

        // Trailing text is passed through DecodeWord as well, which returns it unchanged when it
        // has no '?' structure.
        if (position < text.Length)
        {
            string wordCharset;
            ByteString decoded = DecodeWord(text.Substring(position), out wordCharset);
            FlushOnCharsetChange(ref encoding, ref charset, result, pending, wordCharset);
            pending.Append(decoded);
        }

        if (pending.Length > 0)
        {
            byte[] rest = pending.ToByteString().Bytes;
            result.Append(encoding.GetString(rest, 0, rest.Length));
        }

        resultCharset = charset;
        return result.ToString();
    }

    /// <summary>
    /// True when every byte from start up to end is a space or a tab.
    /// </summary>
    private static bool IsBlank(ByteString text, int start, int end)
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

    private static void FlushOnCharsetChange(ref Encoding encoding, ref string charset, StringBuilder result, ByteStringBuilder pending, string wordCharset)
    {
        // A plain run or malformed word reports an empty charset, and its bytes join whatever is
        // pending.
        if (string.IsNullOrEmpty(wordCharset))
        {
            return;
        }

        if (string.Compare(wordCharset, charset, true) == 0)
        {
            return;
        }

        // Pending bytes are decoded with the old encoding before switching. If the new name fails
        // in GetEncoding, the old encoding and name stay in force, but the flush has already
        // happened.
        byte[] plain = pending.ToByteString().Bytes;
        result.Append(encoding.GetString(plain, 0, plain.Length));
        pending.Clear();
        try
        {
            encoding = Encoding.GetEncoding(wordCharset);
            charset = wordCharset;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Expects text, a charset between the first two '?' bytes, then one type letter followed by
    /// '?' and the payload. Any break in that shape returns the word unchanged. The charset may
    /// already be set when the type letter or its '?' is missing.
    /// </summary>
    private static ByteString DecodeWord(ByteString word, out string charset)
    {
        charset = "";
        int start = 0;
        int index = word.IndexOf((byte)'?', start);
        if (index == -1)
        {
            return word;
        }

        index++;
        start = index;
        index = word.IndexOf((byte)'?', start);
        if (index == -1)
        {
            return word;
        }

        charset = word.Substring(start, index - start).ToString();
        index++;
        start = index;
        if (word.Length - start < 2)
        {
            return word;
        }
        if (word[start + 1] != '?')
        {
            return word;
        }

        // The payload runs to the end of the word because DecodeHeader cuts the word before its
        // end marker.
        if (word[start] == 'b' || word[start] == 'B')
        {
            return Base64Codec.Decode(word.Bytes, start + 2, word.Length - start - 2);
        }
        if (word[start] == 'q' || word[start] == 'Q')
        {
            return QuotedPrintableCodec.Decode(word.Bytes, start + 2, word.Length - start - 2);
        }
        // An unknown type letter yields the raw payload undecoded, with the charset still
        // reported.
        return word.Substring(start + 2);
    }

    private static ByteString UnfoldLines(byte[] data, int offset, int count)
    {
        // Splits on byte 10, and each piece is trimmed before joining.
        ByteString[] lines = new ByteString(data, offset, count).Split(10, true);
        if (lines.Length == 0)
        {
            return new ByteString();
        }

        ByteStringBuilder builder = new ByteStringBuilder();
        // Lines are joined with a single space unless the next line contains the table marker, or
        // this line does and the next one holds an encoded-word end. In that case they are joined
        // directly so the space between adjacent encoded words is dropped.
        for (int i = 0; i < lines.Length - 1; i++)
        {
            ByteString line = lines[i].Trim();
            builder.Append(line);
            if (line.IndexOf((ByteString)StringTable.Get(26138)) != -1 && lines[i + 1].IndexOf((ByteString)"?=") != -1)
            {
                continue;
            }
            if (lines[i + 1].IndexOf((ByteString)StringTable.Get(26138)) != -1)
            {
                continue;
            }
            builder.AppendByte(32);
        }
        builder.Append(lines[lines.Length - 1].Trim());
        return builder.ToByteString();
    }

    private enum WordEncoding : int
    {
        Auto = 0,
        Base64 = 1,
        QuotedPrintable = 2,
        None = 3,
    }
}

internal class HeaderEncoderSupport
{
    public HeaderEncoderSupport()
    {
    }
}
