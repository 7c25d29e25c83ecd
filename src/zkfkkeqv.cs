using System;
using System.Text;
using EASendMail;

internal sealed class zkfkkeqv
{
    /// <summary>
    /// [en]
    /// Encodes a string to a Base64 encoded header word
    /// [cn]
    /// 把字符串编码成邮件头类型的 Base64 编码
    /// </summary>
    /// <param name="text">[en]Text for encoding[cn]待编码的字符串</param>
    /// <param name="charset">[en]Charset of the text[cn]欲编码的字符集</param>
    /// <returns>[en]Encoded Base64 header, including =?charset?B? and ?=[cn]编码后的 Base64 头，包含 =?charset?B? 和 ?= 信息</returns>
    public static byte[] zmyyuqfk(string text, string charset = "utf-8")
    {
        return zmyyuqfl(Encoding.GetEncoding(charset).GetBytes(text), charset);
    }

    /// <summary>
    /// [en]
    /// Encodes bytes to a Base64 encoded header word
    /// [cn]
    /// 把字符数组编码成邮件头类型的 Base64 编码
    /// </summary>
    /// <param name="data">[en]Array of characters for encoding[cn]待编码的字符串字节数组</param>
    /// <param name="charset">[en]Charset of the text[cn]欲编码的字符集</param>
    /// <returns>[en]Encoded Base64 header, including =?charset?B? and ?=[cn]编码后的 Base64 头，包含 =?charset?B? 和 ?= 信息</returns>
    public static byte[] zmyyuqfl(byte[] data, string charset = "utf-8")
    {
        // The whole input becomes one encoded word with no folding, whatever its length.
        var prefix = BuildEncodedWordPrefix(charset, HeaderEncodingType.EncodingBase64);
        var builder = new zkfkkepw();
        builder.zqwmxkor(prefix);
        builder.zqwmxkop(zkfkkeqs.zacfiduj(data, 0, data.Length, false, 76));
        builder.zqwmxkor(EncodedWordSuffix);
        // The result is the raw prefix, the encoded text and the suffix together as one byte
        // array.
        return builder.zqwmxkot().znviabmd();
    }

    /// <summary>
    /// [en]
    /// Encodes a string to a Quoted-Printable encoded header word
    /// [cn]
    /// 把字符串编码成邮件头类型的 Quoted-Printable 字符编码
    /// </summary>
    /// <param name="text">[en]Text for encoding[cn]待编码的字符串</param>
    /// <param name="charset">[en]Charset of the text[cn]欲编码的字符集</param>
    /// <returns>[en]Encoded Quoted-Printable header, including =?charset?Q? and ?=[cn]编码后的 Quoted-Printable 头，包含 =?charset?Q? 和 ?= 信息</returns>
    public static byte[] zmyyuqfm(string text, string charset = "utf-8")
    {
        return zmyyuqfn(Encoding.GetEncoding(charset).GetBytes(text), charset);
    }

    /// <summary>
    /// [en]
    /// Encodes bytes to a Quoted-Printable encoded header word
    /// [cn]
    /// 把字符数组编码成邮件头类型的 Quoted-Printable 编码
    /// </summary>
    /// <param name="data">[en]Array of characters for encoding[cn]待编码的字符串字节数组</param>
    /// <param name="charset">[en]Charset of the text[cn]欲编码的字符集</param>
    /// <returns>[en]Encoded Quoted-Printable header, including =?charset?Q? and ?=[cn]编码后的 Quoted-Printable 头，包含 =?charset?Q? 和 ?= 信息</returns>
    public static byte[] zmyyuqfn(byte[] data, string charset = "utf-8")
    {
        var prefix = BuildEncodedWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
        var builder = new zkfkkepw();
        builder.zqwmxkor(prefix);
        builder.zqwmxkop(zkfkkequ.zwndhvsh(data, 0, data.Length));
        builder.zqwmxkor(EncodedWordSuffix);
        return builder.zqwmxkot().znviabmd();
    }

    /// <summary>
    /// [en]
    /// Encodes email address header
    /// [cn]
    /// 编码邮件地址头
    /// </summary>
    /// <param name="header">[en]Mail header text for encoding[cn]待编码的邮件头字符串</param>
    /// <param name="charset">[en]Charset of the header, usually the mail charset, defaults to utf-8[cn]待编码的的邮件头字符集，通常是邮件字符集，默认为 utf-8</param>
    /// <param name="encodingType">[en]Header encoding type; with EncodingAuto the header is encoded with Base64 only if it needs encoding[cn]邮件头编码类型，如果该参数为 EncodingAuto，仅在需要时使用 Base64 编码</param>
    /// <returns>[en]Encoded mail address header.[cn]编码后的邮件头</returns>
    public static string zmyyuqfo(string header, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
    {
        // If GetEncoding throws, UTF-8 is used for the bytes, but the given charset name still
        // goes into the encoded word.
        Encoding encoding = Encoding.UTF8;
        try
        {
            if (string.Compare(charset, kfkkeru.zkqothuf(39005), true) != 0)
                encoding = Encoding.GetEncoding(charset);
        }
        catch { }

        byte[] encoded = zmyyuqfp(encoding.GetBytes(header), charset, encodingType);

        return (encodingType == HeaderEncodingType.EncodingNone ? encoding : Encoding.UTF8).GetString(encoded, 0, encoded.Length);
    }

    /// <summary>
    /// [en]
    /// Encodes email address header
    /// [cn]
    /// 编码邮件地址头
    /// </summary>
    /// <param name="header">[en]Mail header text binaries for encoding[cn]待编码的邮件头字符二进制流</param>
    /// <param name="charset">[en]Charset of the binaries, usually the mail charset, defaults to utf-8[cn]待编码的的二进制流字符集，通常是邮件字符集，默认为 utf-8</param>
    /// <param name="encodingType">[en]Header encoding type; with EncodingAuto the header is encoded with Base64 only if it needs encoding[cn]邮件头编码类型，如果该参数为 EncodingAuto，仅在需要时使用 Base64 编码</param>
    /// <returns>[en]Encoded mail address header binaries.[cn]编码后的邮件头二进制流</returns>
    public static byte[] zmyyuqfp(byte[] header, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
    {
        HeaderEncodingType type = encodingType;
        if (type == HeaderEncodingType.EncodingNone || (header == null || header.Length == 0))
        {
            // A null header becomes an empty array, while an empty array is returned as the same
            // instance.
            return header == null ? new byte[0] : header;
        }

        if (encodingType == HeaderEncodingType.EncodingAuto)
        {
            if (NeedsEncoding(0, header) == false)
            {
                // No need to encode
                return header;
            }
        }

        // Every type other than Quoted-Printable, including EncodingAuto, ends up as Base64.
        if (type != HeaderEncodingType.EncodingQuotedPrintable)
            return zmyyuqfl(header, charset);
        else
            return zmyyuqfn(header, charset);
    }

    /// <summary>
    /// [en]
    /// Encodes email address header
    /// [cn]
    /// 编码邮件地址头
    /// </summary>
    /// <param name="lineLength">[en]Length already used on the first header line[cn]邮件头第一行已占用的长度</param>
    /// <param name="header">[en]Text binaries for encoding[cn]待编码的二进制流</param>
    /// <param name="charset">[en]Charset of the binaries, usually the mail charset, defaults to utf-8.[cn]源二进制流的字符集，通常是邮件字符集，默认为 utf-8</param>
    /// <param name="encodingType">[en]Header encoding type; with EncodingAuto the header is encoded with Base64 only if it needs encoding.[cn]邮件头编码类型，如果该参数为 EncodingAuto，仅在需要时使用 Base64 编码</param>
    /// <param name="splitLines">[en]If this parameter is true, the encoded header is folded into lines of limited length, otherwise one encoded word is returned.[cn]是否将编码结果折行，为 false 时返回单个编码字</param>
    /// <returns>[en]Encoded mail address header binaries.[cn]编码后的邮件头二进制流</returns>
    public static byte[] zmyyuqfq(int lineLength, byte[] header, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool splitLines = true)
    {
        HeaderEncodingType type = encodingType;
        if (type == HeaderEncodingType.EncodingNone || (header == null || header.Length == 0))
        {
            return header == null ? new byte[0] : header;
        }

        if (encodingType == HeaderEncodingType.EncodingAuto)
        {
            if (NeedsEncoding(lineLength, header) == false)
            {
                // No need to encode
                return header;
            }
        }

        if (!splitLines)
        {
            if (type != HeaderEncodingType.EncodingQuotedPrintable)
                return zmyyuqfl(header, charset);
            else
                return zmyyuqfn(header, charset);
        }

        // Only the UTF-8 charset takes the character-aware folding paths; any other charset is
        // encoded as one quoted-printable word, or as Base64 words that keep a byte above 127
        // with the byte after it.
        bool isUtf8 = string.Compare(charset, kfkkeru.zkqothuf(39014), true) == 0;

        if (type == HeaderEncodingType.EncodingQuotedPrintable)
        {
            if (!isUtf8)
                return EncodeQuotedPrintableWord(lineLength, header, header.Length, charset).znviabmd();
            return EncodeQuotedPrintableUtf8(lineLength, header, header.Length).znviabmd();
        }
        else
        {
            if (!isUtf8)
                return EncodeBase64Lines(lineLength, header, header.Length, charset).znviabmd();
            return EncodeBase64Utf8(lineLength, header, header.Length).znviabmd();
        }
    }

    /// <summary>
    /// [en]
    /// Encodes email address header
    /// [cn]
    /// 编码邮件地址头
    /// </summary>
    /// <param name="lineLength">[en]Length already used on the first header line[cn]邮件头第一行已占用的长度</param>
    /// <param name="header">[en]Text for encoding[cn]待编码的字符串</param>
    /// <param name="charset">[en]Charset of the text, usually the mail charset, defaults to utf-8[cn]字符串的字符集，通常是邮件字符集，默认为 utf-8</param>
    /// <param name="encodingType">[en]Header encoding type; with EncodingAuto the header is encoded with Base64 only if it needs encoding[cn]邮件头编码类型，如果该参数为 EncodingAuto，仅在需要时使用 Base64 编码</param>
    /// <param name="splitLines">[en]If this parameter is true, the encoded header is folded into lines of limited length, otherwise one encoded word is returned.[cn]是否将编码结果折行，为 false 时返回单个编码字</param>
    /// <returns>[en]Encoded mail address header binaries.[cn]编码后的邮件头二进制流</returns>
    public static byte[] zmyyuqfr(int lineLength, string header, string charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool splitLines = true)
    {
        return zmyyuqfq(lineLength, Encoding.GetEncoding(charset).GetBytes(header), charset, encodingType, splitLines);
    }

    private static zkfkkepv EncodeQuotedPrintableWord(int lineLength, byte[] header, int count, string charset)
    {
        var builder = new zkfkkepw();
        byte[] prefix = BuildEncodedWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);

        builder.zqwmxkor(prefix);
        builder.zqwmxkop(zkfkkequ.zwndhvsh(header, 0, header.Length));
        builder.zqwmxkor(EncodedWordSuffix);

        zkfkkepv result = builder.zqwmxkot();
        return result;
    }

    /// <summary>
    /// This is the fold sequence CR LF TAB: a line break followed by whitespace, which continues
    /// the same header on the next line.
    /// </summary>
    public static byte[] zmppgcsf = { 13, 10, 9 };

    private static readonly byte[] EncodedWordSuffix = { (byte)'?', (byte)'=' };

    private static zkfkkepv EncodeQuotedPrintableUtf8(int lineLength, byte[] header, int count)
    {
        int offset = 0;
        int end = offset + count;
        int lineLimit = 72;

        byte[] buffer = new byte[lineLimit + 2];
        byte[] prefix = BuildEncodedWordPrefix(kfkkeru.zkqothuf(39326), HeaderEncodingType.EncodingQuotedPrintable);

        int overhead = prefix.Length + EncodedWordSuffix.Length;
        // This is the budget for the first line: the 72-character limit minus the space already
        // used, the prefix and suffix, and 2 more bytes.
        int available = lineLimit - lineLength - overhead - 2;

        int encodedLength = 0;
        int bufferLength = 0;
        var result = new zkfkkepw();

        while (offset < end)
        {
            // a character may take more than one byte
            int charSize = GetUtf8CharLength(header[offset]);
            int charEncodedLength = GetQuotedPrintableLength(header, offset, charSize);

            // The flush happens when adding this character would reach the budget. The character's
            // full Quoted-Printable cost is used, so every byte of a multi-byte character lands in
            // the same encoded word.
            if (encodedLength + charEncodedLength >= available)
            {
                result.zqwmxkor(prefix);
                result.zqwmxkop(zkfkkequ.zwndhvsh(buffer, 0, bufferLength));
                result.zqwmxkor(EncodedWordSuffix);

                // continue on the next line
                result.zqwmxkor(zmppgcsf);
                // After a fold, the header name is no longer on the line, so the budget is 72
                // minus the prefix, the suffix and the three fold bytes.
                available = lineLimit - overhead - zmppgcsf.Length;

                encodedLength = 0;
                bufferLength = 0;
                // The offset is unchanged, so the pending character is retried on the new line
                // with the larger later-line budget.
                continue;
            }

            int copied = 0;
            while (copied < charSize && offset < end)
            {
                buffer[bufferLength++] = header[offset++];
                copied++;
            }

            encodedLength += charEncodedLength;
        }

        if (bufferLength > 0)
        {
            result.zqwmxkor(prefix);

            result.zqwmxkop(zkfkkequ.zwndhvsh(buffer, 0, bufferLength));

            // close encoded tag
            result.zqwmxkor(EncodedWordSuffix);
        }

        return result.zqwmxkot();
    }

    private static int GetQuotedPrintableLength(byte[] data, int offset, int count)
    {
        int length = 0;
        int end = offset + count;

        while (offset < end)
        {
            byte value = data[offset++];

            switch (value)
            {
                // A question mark is counted as an escape because it delimits the parts of an
                // encoded word; it costs 3 bytes, like "=3F".
                case 63: // question mark
                    {
                        length += 3;

                        break;
                    }
                default:
                    {
                        // Byte 61 ('=') is left out of the plain range because it starts an
                        // escape. For example, a two-byte UTF-8 character costs 6 and plain "a"
                        // costs 1.
                        if ((value >= 32 && value <= 60) || (value >= 62 && value <= 126))
                        {
                            length += 1;
                            //safe char
                        }
                        else
                        {
                            length += 3;
                        }
                        break;
                    }
            }
        }

        return length;
    }

    private static zkfkkepv EncodeBase64Lines(int lineLength, byte[] header, int count, string charset)
    {
        int offset = 0;
        int end = offset + count;
        int lineLimit = 72; // line limitation

        byte[] buffer = new byte[lineLimit + 2];

        byte[] prefix = BuildEncodedWordPrefix(charset, HeaderEncodingType.EncodingBase64);
        int overhead = prefix.Length + EncodedWordSuffix.Length;
        int available = lineLimit - lineLength - overhead - 2;

        int bufferLength = 0;
        var result = new zkfkkepw();

        while (offset < end)
        {
            // Every byte above 0x7F is taken as the lead of a two-byte character, and each word
            // holds only whole characters.
            int charSize = header[offset] > 0x7F ? 2 : 1;

            if ((bufferLength + charSize + 2) / 3 * 4 >= available)
            {
                result.zqwmxkor(prefix);
                result.zqwmxkop(zkfkkeqs.zacfiduj(buffer, 0, bufferLength, false, 76));
                result.zqwmxkor(EncodedWordSuffix);

                // continue on the next line
                result.zqwmxkor(zmppgcsf);
                available = lineLimit - overhead - zmppgcsf.Length;

                bufferLength = 0;
                continue;
            }

            int copied = 0;
            while (copied < charSize && offset < end)
            {
                buffer[bufferLength++] = header[offset++];
                copied++;
            }
        }

        if (bufferLength > 0)
        {
            result.zqwmxkor(prefix);

            result.zqwmxkop(zkfkkeqs.zacfiduj(buffer, 0, bufferLength, false, 76));

            // close encoded tag
            result.zqwmxkor(EncodedWordSuffix);
        }

        return result.zqwmxkot();
    }

    private static zkfkkepv EncodeBase64Utf8(int lineLength, byte[] header, int count)
    {
        int offset = 0;
        int end = offset + count;
        int lineLimit = 72; // line limitation

        byte[] buffer = new byte[lineLimit + 2];

        byte[] prefix = BuildEncodedWordPrefix(kfkkeru.zkqothuf(39423), HeaderEncodingType.EncodingBase64);
        int overhead = prefix.Length + EncodedWordSuffix.Length;
        // The first line also loses the space already taken by the header name. For example, with
        // lineLength 9 and a prefix plus suffix of 12 bytes, 72 - 9 - 12 - 2 leaves 49 characters.
        int available = lineLimit - lineLength - overhead - 2;

        int bufferLength = 0;
        var result = new zkfkkepw();

        while (offset < end)
        {
            // a character may take more than one byte
            int charSize = GetUtf8CharLength(header[offset]);

            // The Base64 length of n bytes is (n + 2) / 3 * 4; for example, 5 bytes give 8
            // characters. The check counts the next whole character before it is copied, so a
            // UTF-8 sequence is never split across two encoded words.
            if ((bufferLength + charSize + 2) / 3 * 4 >= available)
            {
                result.zqwmxkor(prefix);
                // The buffer holds at most about 54 bytes (72 Base64 characters), well inside its
                // size of 74.
                result.zqwmxkop(zkfkkeqs.zacfiduj(buffer, 0, bufferLength, false, 76));
                result.zqwmxkor(EncodedWordSuffix);

                // continue on the next line
                result.zqwmxkor(zmppgcsf);
                // Later lines have no header name in front of them, so only the prefix, the suffix
                // and the three fold bytes are subtracted from 72.
                available = lineLimit - overhead - zmppgcsf.Length;

                bufferLength = 0;
                // The offset is not advanced, so after the flush the same character is measured
                // again against the fresh line budget.
                continue;
            }

            int copied = 0;
            while (copied < charSize && offset < end)
            {
                buffer[bufferLength++] = header[offset++];
                copied++;
            }
        }

        if (bufferLength > 0)
        {
            result.zqwmxkor(prefix);

            result.zqwmxkop(zkfkkeqs.zacfiduj(buffer, 0, bufferLength, false, 76));

            // close encoded tag
            result.zqwmxkor(EncodedWordSuffix);
        }

        return result.zqwmxkot();
    }

    private static bool NeedsEncoding(int lineLength, byte[] header)
    {
        // A header that would not fit on one 76-character line is encoded even when it is plain
        // ASCII, so that it can be folded. For example, lineLength 9 with 66 bytes gives 77.
        if (header.Length + lineLength + 2 > 76) return true;

        for (int i = 0; i < header.Length; i++)
        {
            byte value = header[i];

            // Control bytes and any byte above 126, which includes every non-ASCII UTF-8 byte,
            // force encoding.
            if (value < 32 || value > 126)
            {
                return true;
            }
        }

        return false;
    }

    private static byte[] BuildEncodedWordPrefix(string charset, HeaderEncodingType encodingType)
    {
        if (encodingType != HeaderEncodingType.EncodingBase64 && encodingType != HeaderEncodingType.EncodingQuotedPrintable) throw new ArgumentException(kfkkeru.zkqothuf(39675), kfkkeru.zkqothuf(39888));

        string prefix = string.Format(kfkkeru.zkqothuf(32864), charset, (encodingType == HeaderEncodingType.EncodingBase64 ? kfkkeru.zkqothuf(32879) : kfkkeru.zkqothuf(32877)));
        return Encoding.UTF8.GetBytes(prefix);
    }

    /// <summary>
    /// The byte count is read from the lead byte's high bits. A continuation byte or an invalid
    /// lead byte counts as 1, so the callers' loops always move forward.
    /// </summary>
    private static int GetUtf8CharLength(byte value)
    {
        if (value <= 0x7f)
            return 1;
        else if (value >> 5 == 0x06)
            return 2;
        else if (value >> 4 == 0x0e)
            return 3;
        else if (value >> 3 == 0x1e)
            return 4;
        else if (value >> 2 == 0x3e)
            return 5;
        else if (value >> 1 == 0x7e)
            return 6;
        else
            return 1;
    }

    /// <summary>
    /// [en]
    /// Decodes the subject. Encoded words use the MIME header encoding method, see RFC 2047
    /// [cn]
    /// 对主题解码，编码字使用 MIME 头编码方式，详细参见 RFC 2047
    /// </summary>
    /// <param name="header">[en]Text for decoding[cn]待解码的字符串</param>
    /// <param name="charset">[en]The charset of the subject header[cn]Subject 头字符集</param>
    /// <param name="sourceCharset">[en]Out parameter specified mail subject source charset of MIME text[cn]输出参数，通过 RFC 编码所指定的原始邮件头的字符集</param>
    /// <returns>[en]Decoded subject.[cn]解码后的结果</returns>
    public static string zmyyuqgb(string header, string charset, out string sourceCharset)
    {
        if (string.IsNullOrEmpty(header))
        {
            sourceCharset = "";
            return "";
        }

        Encoding encoding = Encoding.UTF8;
        try
        {
            encoding = Encoding.GetEncoding(charset);
        }
        catch
        {
            // When the charset is unknown, UTF-8 is used and the fallback name replaces the
            // charset. That fallback name is what comes back in sourceCharset unless an encoded
            // word changes it.
            charset = kfkkeru.zkqothuf(32881);
        }

        byte[] data = encoding.GetBytes(header);

        return zmyyuqgc(data, 0, data.Length, charset, out sourceCharset);
    }

    /// <summary>
    /// [en]
    /// Decodes the subject. Encoded words use the MIME header encoding method, see RFC 2047
    /// [cn]
    /// 对主题解码，编码字使用 MIME 头编码方式，详细参见 RFC 2047
    /// </summary>
    /// <param name="data">[en]Header bytes for decoding[cn]待解码的字符串字节数组</param>
    /// <param name="offset">[en]Offset of source[cn]原始数组中偏移位置</param>
    /// <param name="count">[en]Number of bytes to decode[cn]欲解码的字节数</param>
    /// <param name="charset">[en]The charset of the subject header. [cn]Subject 头字符集</param>
    /// <param name="sourceCharset">[en]Out parameter specified mail subject source charset of MIME text[cn]输出参数，经过 RFC 编码所指定的原始邮件头的字符集</param>
    /// <returns>[en]Decoded subject.[cn]解码后的结果</returns>
    public static string zmyyuqgc(byte[] data, int offset, int count, string charset, out string sourceCharset)
    {
        // Unfolding comes first, so encoded words that were split over folded lines are searched
        // as one byte sequence.
        zkfkkepv header = UnfoldHeader(data, offset, count);

        zkfkkepw pending = new zkfkkepw();
        System.Text.StringBuilder result = new System.Text.StringBuilder();

        Encoding encoding = Encoding.UTF8;

        try
        {
            encoding = Encoding.GetEncoding(charset);
        }
        catch
        {
            charset = kfkkeru.zkqothuf(32892);
        }

        int position = 0;
        int index;

        // Bytes of consecutive words in the same charset build up in the pending buffer and are
        // decoded together, so a multi-byte character split across two encoded words still decodes
        // correctly.
        while ((index = header.znviablm(kfkkeru.zkqothuf(33053), position)) != -1)
        {
            // plain text before the encoded word
            if (index > position && !(position > 0 && IsBlank(header, position, index)))
            {
                pending.zqwmxkop(header.znviabmc(position, index - position));
                var bytes = pending.zqwmxkot().zprvgska;
                result.Append(encoding.GetString(bytes, 0, bytes.Length));
                pending.zqwmxkow();
            }

            position = index;

            // The search starts 2 bytes past the opening marker. It then skips the '?' after the
            // charset and the '?' after the encoding letter before looking for the end marker, so
            // a '?' inside the charset is not taken as the end.
            if ((index = header.znviablm(kfkkeru.zkqothuf(33268), position + 2)) != -1)
            {
                int searchFrom = index + 1;
                if ((index = header.znviablm(kfkkeru.zkqothuf(33268), searchFrom)) != -1)
                    searchFrom = index + 1;
                index = header.znviablm(kfkkeru.zkqothuf(33270), searchFrom);
            }

            // Plain text between words goes to the pending buffer after it is flushed, so the
            // result keeps the original order.
            zkfkkepv word = index != -1 ? header.znviabmc(position, index - position) : header.znviabmb(position);
            // A word with no end marker takes the rest of the header, and the scan stops there.
            position = index != -1 ? index + 2 : header.zprvgsjz;

            zkfkkepv decoded = DecodeEncodedWord(word, out string wordCharset);
            // The pending bytes must be decoded with the old encoding before the switch; otherwise
            // earlier text would be read in the new charset.
            SwitchCharset(ref encoding, ref charset, result, pending, wordCharset);

            pending.zqwmxkop(decoded);
        }

        // text after the last encoded word
        if (position < header.zprvgsjz)
        {
            // The tail also goes through DecodeEncodedWord, which returns plain text unchanged
            // because it needs two '?' bytes and an encoding letter.
            var rest = DecodeEncodedWord(header.znviabmb(position), out string restCharset);

            SwitchCharset(ref encoding, ref charset, result, pending, restCharset);

            pending.zqwmxkop(rest);
        }

        // append remaining buffer
        if (pending.zgeafxnq > 0)
        {
            var bytes = pending.zqwmxkot().zprvgska;
            result.Append(encoding.GetString(bytes, 0, bytes.Length));
        }

        // The reported charset is the last one that could be loaded: from an encoded word, the
        // argument, or the fallback.
        sourceCharset = charset;
        return result.ToString();
    }

    /// <summary>
    /// True when every byte from start up to end is a space or a tab.
    /// </summary>
    private static bool IsBlank(zkfkkepv text, int start, int end)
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

    private static void SwitchCharset(ref Encoding encoding, ref string charset, System.Text.StringBuilder result, zkfkkepw pending, string wordCharset)
    {
        // The switch happens only for a non-empty charset that differs ignoring case. If the new
        // charset cannot be loaded, the previous encoding and charset stay in force, even though
        // the pending bytes were already flushed.
        if (string.IsNullOrEmpty(wordCharset) == false && string.Compare(wordCharset, charset, true) != 0)
        {
            byte[] bytes = pending.zqwmxkot().zprvgska;
            result.Append(encoding.GetString(bytes, 0, bytes.Length));
            pending.zqwmxkow();

            try
            {
                encoding = Encoding.GetEncoding(wordCharset);
                charset = wordCharset;
            }
            catch { }
        }
    }

    /// <summary>
    /// Any word that lacks the two '?' separators or the "X?" part is returned unchanged as plain
    /// bytes, with an empty charset.
    /// </summary>
    private static zkfkkepv DecodeEncodedWord(zkfkkepv word, out string charset)
    {
        int start = 0;
        int end = 0;

        charset = "";

        if ((end = word.znviabls((byte)'?', start)) == -1)
            return word;

        end++;
        start = end;
        if ((end = word.znviabls((byte)'?', start)) == -1)
            return word;

        charset = word.znviabmc(start, end - start).ToString();

        end++;
        start = end;
        if (word.zprvgsjz - start < 2)
            return word;

        if (word[start + 1] != '?')
            return word;

        if (word[start] == 'b' || word[start] == 'B')
        {
            return zkfkkeqs.zacfidut(word.zprvgska, start + 2, word.zprvgsjz - start - 2);
        }
        else if (word[start] == 'q' || word[start] == 'Q')
        {
            return zkfkkequ.zwndhvst(word.zprvgska, start + 2, word.zprvgsjz - start - 2);
        }

        // An encoding letter other than B or Q drops the header up to the letter and returns the
        // remaining bytes undecoded.
        return word.znviabmb(start + 2);
    }

    private static zkfkkepv UnfoldHeader(byte[] data, int offset, int count)
    {
        // The data is split on LF. Each line is trimmed, which also removes the fold whitespace
        // and any CR.
        zkfkkepv[] lines = new zkfkkepv(data, offset, count).znviabkg(0x0a, true);
        // An empty input gives an empty header, so the caller's loops do not run.
        if (lines.Length == 0)
            return new zkfkkepv();

        var builder = new zkfkkepw();

        for (int i = 0; i < lines.Length - 1; i++)
        {
            zkfkkepv line = lines[i].znviabkx();
            builder.zqwmxkop(line);
            // A space is put back between two lines unless the second contains this token, or the
            // first does and the second holds "?="; otherwise the lines are joined directly.
            if ((line.znviablk(kfkkeru.zkqothuf(33524)) == -1 || lines[i + 1].znviablk("?=") == -1) &&
                lines[i + 1].znviablk(kfkkeru.zkqothuf(33524)) == -1)
                builder.zqwmxkos(32);
        }
        builder.zqwmxkop(lines[lines.Length - 1].znviabkx());

        return builder.zqwmxkot();
    }
}

internal class zkfkkeqw
{
}
