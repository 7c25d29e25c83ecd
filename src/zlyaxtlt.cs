using System;
using System.Text;
using EASendMail;

internal sealed class zlyaxtlt
{
    /// <summary>
    /// Encode string as a base64 encoded-word, encoding = "utf-8"
    /// </summary>
    /// <param name="databuf">The input data need to be encoded</param>
    /// <param name="encoding">The encoding of data</param>
    /// <returns>Encoded bytes.</returns>
    public static byte[] zdqqwxnf(string databuf, string encoding = "utf-8")
    {
        return zdqqwxng(System.Text.Encoding.GetEncoding(encoding).GetBytes(databuf), encoding);
    }

    /// <summary>
    /// Encode byte array as a base64 encoded-word
    /// </summary>
    /// <param name="databuf">The input data need to be encoded</param>
    /// <param name="encoding">The encoding of data</param>
    /// <returns>Encoded bytes.</returns>
    public static byte[] zdqqwxng(byte[] databuf, string encoding = "utf-8")
    {
        // The prefix is built from the charset name exactly as given, so "UTF-8" and "utf-8"
        // produce different encoded-word headers.
        byte[] headerBuf = GetEncodedWordPrefix(encoding, HeaderEncodingType.EncodingBase64);
        zlyaxtlf builder = new zlyaxtlf();
        builder.ziaaydaq(headerBuf);
        // The whole buffer goes into a single encoded-word. Nothing here splits it, so a long
        // value gives a word longer than one header line.
        builder.ziaaydao((zlyaxtle)zlyaxtlr.zgpwxjpb(databuf, 0, databuf.Length, false, 76));

        builder.ziaaydaq(EncodedWordSuffix);

        zlyaxtle encodedBuf2 = builder.ziaaydas();
        return encodedBuf2.zaoemtiy();
    }

    /// <summary>
    /// Encode string as a quoted-printable encoded-word
    /// </summary>
    /// <param name="databuf">The input data need to be encoded</param>
    /// <param name="encoding">The encoding of data</param>
    /// <returns>Encoded bytes.</returns>
    public static byte[] zdqqwxnh(string databuf, string encoding = "utf-8")
    {
        return zdqqwxni(System.Text.Encoding.GetEncoding(encoding).GetBytes(databuf), encoding);
    }

    /// <summary>
    /// Encode byte array as a quoted-printable encoded-word
    /// </summary>
    /// <param name="databuf">The input data need to be encoded</param>
    /// <param name="encoding">The encoding of data</param>
    /// <returns>Encoded bytes.</returns>
    public static byte[] zdqqwxni(byte[] databuf, string encoding = "utf-8")
    {
        byte[] headerBuf = GetEncodedWordPrefix(encoding, HeaderEncodingType.EncodingQuotedPrintable);
        zlyaxtlf builder = new zlyaxtlf();
        builder.ziaaydaq(headerBuf);
        builder.ziaaydao((zlyaxtle)zlyaxtls.zckavaok(databuf, 0, databuf.Length));
        builder.ziaaydaq(EncodedWordSuffix);

        zlyaxtle encodedBuf2 = builder.ziaaydas();
        return encodedBuf2.zaoemtiy();
    }

    /// <summary>
    /// Encode header with specified encoding type. "abc" -> "=?utf-8?B?YWJj?="
    /// </summary>
    /// <param name="databuf">The input data need to be encoded</param>
    /// <param name="encoding">The encoding of data</param>
    /// <param name="headerEncoding">The encoding type</param>
    /// <returns>String.</returns>
    public static string zdqqwxnj(string databuf, string encoding = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto)
    {
        Encoding enc = Encoding.UTF8;
        try
        {
            // A UTF-8 charset name skips the GetEncoding lookup. An unknown charset name falls
            // back to UTF-8 bytes, but the unknown name is still written into the encoded-word
            // prefix.
            if (String.Compare(encoding, "utf-8", true) != 0)
            {
                enc = Encoding.GetEncoding(encoding);
            }
        }
        catch
        {
        }

        byte[] headerBuf = zdqqwxnk(enc.GetBytes(databuf), encoding, headerEncoding);
        // The result is pure ASCII (prefix, base64 or QP text, suffix) or the unchanged input.
        // Unencoded bytes are read back with the charset that produced them.
        return (headerEncoding == HeaderEncodingType.EncodingNone ? enc : Encoding.UTF8).GetString(headerBuf, 0, headerBuf.Length);
    }

    public static byte[] zdqqwxnk(byte[] databuf, string encoding = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto)
    {
        HeaderEncodingType encType = headerEncoding;

        if (encType == HeaderEncodingType.EncodingNone
            || databuf == null
            || databuf.Length == 0)
        {
            // Null input gives an empty array, never null. Empty input is returned as it is.
            return databuf ?? (new byte[0]);
        }

        // use the auto method, if test the header need to encode, if no, return the original buffer
        if (encType == HeaderEncodingType.EncodingAuto
            && !NeedsEncoding(0, databuf))
        {
            // Auto mode returns the caller's own array rather than a copy when the text is short
            // and printable.
            return databuf;
        }

        // use specified encode method
        if (encType == HeaderEncodingType.EncodingQuotedPrintable)
        {
            return zdqqwxni(databuf, encoding);
        }
        else
        {
            // base 64
            return zdqqwxng(databuf, encoding);
        }
    }

    /// <summary>
    /// Encode header with specified encoding. "a bc" -> "=?utf-8?Q?a bc?="
    /// </summary>
    /// <param name="firstLineLength">The first line length</param>
    /// <param name="databuf">The data buf.</param>
    /// <param name="encoding">The encoding.</param>
    /// <param name="headerEncoding">The header encoding.</param>
    /// <param name="isEncodeFoldingLines">if set to <c>true</c> encode folding lines in the databuf</param>
    /// <returns>Encoded bytes.</returns>
    public static byte[] zdqqwxnl(int firstLineLength, byte[] databuf, string encoding = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto,
        bool isEncodeFoldingLines = true)
    {
        HeaderEncodingType encType = headerEncoding;

        if (encType == HeaderEncodingType.EncodingNone
            || databuf == null
            || databuf.Length == 0)
        {
            return databuf ?? (new byte[0]);
        }

        // use the auto method, if test the header need to encode, if no, return the original buffer
        if (encType == HeaderEncodingType.EncodingAuto
            && !NeedsEncoding(firstLineLength, databuf))
        {
            return databuf;
        }

        // Without folding, the result is one encoded-word regardless of length. firstLineLength is
        // only used for the auto check.
        if (!isEncodeFoldingLines)
        {
            if (encType == HeaderEncodingType.EncodingQuotedPrintable)
            {
                return zdqqwxni(databuf, encoding);
            }
            else
            {
                return zdqqwxng(databuf, encoding);
            }
        }

        // Only a UTF-8 charset takes the per-character folding path, because only UTF-8 lead bytes
        // are parsed to avoid splitting a character across words. Any other charset is encoded as
        // one block.
        bool isAscii = (String.Compare(encoding, "utf-8", true) == 0);

        // use specified encode method
        if (encType == HeaderEncodingType.EncodingQuotedPrintable)
        {
            if (!isAscii)
            {
                // Produces a single Q encoded-word with no folding, even on this folding path.
                return EncodeQuotedPrintableHeader(firstLineLength, databuf, databuf.Length, encoding).zaoemtiy();
            }

            return EncodeQuotedPrintableUtf8Lines(firstLineLength, databuf, databuf.Length).zaoemtiy();
        }
        else
        {
            // base 64
            if (!isAscii)
            {
                return EncodeBase64Header(firstLineLength, databuf, databuf.Length, encoding).zaoemtiy();
            }
            return EncodeBase64Utf8Lines(firstLineLength, databuf, databuf.Length).zaoemtiy();
        }
    }

    public static byte[] zdqqwxnm(int firstLineLength, string source, string encoding = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto,
        bool isEncodeFoldingLines = true)
    {
        return zdqqwxnl(firstLineLength, Encoding.GetEncoding(encoding).GetBytes(source), encoding, headerEncoding, isEncodeFoldingLines);
    }

    /// <summary>
    /// Make quoted-printable encoded header, "abc" -> "=?enc?Q?abc?=".
    /// </summary>
    /// <param name="firstLineLength">The first line length</param>
    /// <param name="sourceBuf">The source buffer.</param>
    /// <param name="sourceCount">The buffer length need to be encoded.</param>
    /// <param name="encoding">The encoding.</param>
    /// <returns>Encoded header.</returns>
    private static zlyaxtle EncodeQuotedPrintableHeader(int firstLineLength, byte[] sourceBuf, int sourceCount, string encoding)
    {
        zlyaxtlf builder = new zlyaxtlf();

        byte[] headerBuf = GetEncodedWordPrefix(encoding, HeaderEncodingType.EncodingQuotedPrintable);
        builder.ziaaydaq(headerBuf);
        builder.ziaaydao((zlyaxtle)zlyaxtls.zckavaok(sourceBuf, 0, sourceBuf.Length));
        builder.ziaaydaq(EncodedWordSuffix);

        zlyaxtle encodedBuf = builder.ziaaydas();

        return encodedBuf;
    }

    /// <summary>
    /// Code the UTF-8 header to quoted-printable encoded-words with folding lines support
    /// </summary>
    /// <param name="firstLineLength">The first line length</param>
    /// <param name="sourceBuf">The source buffer.</param>
    /// <param name="sourceCount">The buffer length need to be encoded.</param>
    /// <returns>Encoded header.</returns>
    private static zlyaxtle EncodeQuotedPrintableUtf8Lines(int firstLineLength, byte[] sourceBuf, int sourceCount)
    {
        // The buffer holds the source bytes of one encoded-word, before QP encoding.
        int sourceIdx = 0;
        int contentEnd = sourceIdx + sourceCount;

        const int maxLen = 72;

        // the buf save the source , array size need add extra 2 chars for add space
        byte[] buf = new byte[maxLen + 2];
        String encoding = "utf-8";
        byte[] headerBuf = GetEncodedWordPrefix(encoding, HeaderEncodingType.EncodingQuotedPrintable);

        int wordOverhead = headerBuf.Length + EncodedWordSuffix.Length;
        // The first word shares its line with the header name. For example, with firstLineLength 9
        // and the prefix "=?utf-8?Q?" (10) plus "?=" (2), the word text gets 72 - 9 - 12 - 2 = 48
        // chars.
        int allowedTextLength = maxLen - firstLineLength - wordOverhead - 2; // space length
        int currentLen = 0;
        int bufIdx = 0;

        zlyaxtlf builder = new zlyaxtlf();
        while (sourceIdx < contentEnd)
        {
            int charLen = GetUtf8CharLength(sourceBuf[sourceIdx]);
            int encodedCharLen = GetQuotedPrintableLength(sourceBuf, sourceIdx, charLen);

            // Strict "<" leaves room for at least one more char. A whole UTF-8 sequence is added
            // or none of it, so a word never ends inside a character.
            if (currentLen + encodedCharLen < allowedTextLength)
            {
                // copy current code
                for (int i = 0; i < charLen && sourceIdx < contentEnd; i++)
                {
                    buf[bufIdx++] = sourceBuf[sourceIdx++];
                }

                currentLen += encodedCharLen;
            }
            else
            {
                // new line, save the buf to builder
                builder.ziaaydaq(headerBuf);
                builder.ziaaydao((zlyaxtle)zlyaxtls.zckavaok(buf, 0, bufIdx));
                builder.ziaaydaq(EncodedWordSuffix);
                builder.ziaaydaq(zgcptaqw);

                // Continuation lines start with CRLF TAB, so the fold bytes replace the first
                // line's header name in the budget: 72 - 12 - 3 = 57.
                allowedTextLength = maxLen - wordOverhead - zgcptaqw.Length;
                currentLen = 0;
                bufIdx = 0;
            }
        }

        // add remainder
        if (bufIdx > 0)
        {
            builder.ziaaydaq(headerBuf);
            builder.ziaaydao((zlyaxtle)zlyaxtls.zckavaok(buf, 0, bufIdx));
            builder.ziaaydaq(EncodedWordSuffix);
        }

        return builder.ziaaydas();
    }

    /// <summary>
    /// Check how many encode letter need to encode, it is mostly 1, but when non-ASCII char,
    /// it could be 3 => "=EF" 3 chars per byte
    /// </summary>
    /// <param name="sourceBuf">The input buf.</param>
    /// <param name="startIdx">The start idx.</param>
    /// <param name="charLen">The char len of block.</param>
    /// <returns>System.Int32.</returns>
    private static int GetQuotedPrintableLength(byte[] sourceBuf, int startIdx, int charLen)
    {
        int encodedCharLen = 0;
        int endIdx = startIdx + charLen;
        while (startIdx < endIdx)
        {
            byte b = sourceBuf[startIdx++];
            // '?' is counted as 3 because it would end an encoded-word early. '=' (61) falls
            // outside both safe ranges, so it is counted as 3 as well.
            if (b == (byte)'?')
            {
                // "=3F"
                encodedCharLen += 3;
            }
            else if (b >= 32 && b <= 60
                     || b >= 62 && b <= 126)
            {
                // safe chars
                encodedCharLen += 1;
            }
            else
            {
                // "=EF"
                encodedCharLen += 3;
            }
        }

        return encodedCharLen;
    }

    /// <summary>
    /// Encode header as base64 encoded-words, each holding whole characters (as measured by
    /// GetAnsiCharLength) and each fitting one folded line no longer than 72 characters.
    /// </summary>
    /// <param name="firstLineLength">The first line length</param>
    /// <param name="sourceBuf">The source buffer.</param>
    /// <param name="sourceCount">The source count.</param>
    /// <param name="encoding">The encoding.</param>
    /// <returns>Encoded header.</returns>
    private static zlyaxtle EncodeBase64Header(int firstLineLength, byte[] sourceBuf, int sourceCount, string encoding)
    {
        int sourceIdx = 0;
        int contentEnd = sourceIdx + sourceCount;

        const int maxLen = 72;

        // the buf save the source , array size need add extra 2 chars for add space
        byte[] buf = new byte[maxLen + 2];
        byte[] headerBuf = GetEncodedWordPrefix(encoding, HeaderEncodingType.EncodingBase64);

        int wordOverhead = headerBuf.Length + EncodedWordSuffix.Length;
        int allowedTextLength = maxLen - firstLineLength - wordOverhead - 2; // space length
        int bufIdx = 0;

        zlyaxtlf builder = new zlyaxtlf();
        while (sourceIdx < contentEnd)
        {
            int charLen = GetAnsiCharLength(sourceBuf[sourceIdx]);

            // base64 length of the buffered bytes plus the current char
            if ((bufIdx + charLen + 2) / 3 * 4 < allowedTextLength)
            {
                // copy current code
                for (int i = 0; i < charLen && sourceIdx < contentEnd; i++)
                {
                    buf[bufIdx++] = sourceBuf[sourceIdx++];
                }
            }
            else
            {
                // Each chunk is a separate encoded word holding only whole characters, so a fold
                // never falls inside a word.
                builder.ziaaydaq(headerBuf);
                builder.ziaaydao((zlyaxtle)zlyaxtlr.zgpwxjpb(buf, 0, bufIdx, false, 76));
                builder.ziaaydaq(EncodedWordSuffix);
                builder.ziaaydaq(zgcptaqw);

                allowedTextLength = maxLen - wordOverhead - zgcptaqw.Length;
                bufIdx = 0;
            }
        }

        // add remainder
        if (bufIdx > 0)
        {
            builder.ziaaydaq(headerBuf);
            builder.ziaaydao((zlyaxtle)zlyaxtlr.zgpwxjpb(buf, 0, bufIdx, false, 76));
            builder.ziaaydaq(EncodedWordSuffix);
        }

        return builder.ziaaydas();
    }

    /// <summary>
    /// Code the UTF-8 header to base64 encoded-words with folding lines support, "abc" -> "=?utf-8?B?YWJj?=".
    /// </summary>
    /// <param name="firstLineLength">The first line length</param>
    /// <param name="sourceBuf">The source buffer.</param>
    /// <param name="sourceCount">The buffer length need to be encoded.</param>
    /// <returns>Encoded header.</returns>
    private static zlyaxtle EncodeBase64Utf8Lines(int firstLineLength, byte[] sourceBuf, int sourceCount)
    {
        int sourceIdx = 0;
        int contentEnd = sourceIdx + sourceCount;

        const int maxLen = 72;

        // the buf save the source , array size need add extra 2 chars for add space
        byte[] buf = new byte[maxLen + 2];
        String encoding = "utf-8";
        byte[] headerBuf = GetEncodedWordPrefix(encoding, HeaderEncodingType.EncodingBase64);

        int wordOverhead = headerBuf.Length + EncodedWordSuffix.Length;
        int allowedTextLength = maxLen - firstLineLength - wordOverhead - 2; // space length
        int bufIdx = 0;

        zlyaxtlf builder = new zlyaxtlf();
        while (sourceIdx < contentEnd)
        {
            int charLen = GetUtf8CharLength(sourceBuf[sourceIdx]);

            // base64 length of the buffered bytes plus the current char
            if ((bufIdx + charLen + 2) / 3 * 4 < allowedTextLength)
            {
                // copy current code
                for (int i = 0; i < charLen && sourceIdx < contentEnd; i++)
                {
                    buf[bufIdx++] = sourceBuf[sourceIdx++];
                }
            }
            else
            {
                builder.ziaaydaq(headerBuf);
                // Each chunk is base64-encoded separately, so every word decodes on its own,
                // padding included.
                builder.ziaaydao((zlyaxtle)zlyaxtlr.zgpwxjpb(buf, 0, bufIdx, false, 76));
                builder.ziaaydaq(EncodedWordSuffix);
                builder.ziaaydaq(zgcptaqw);

                allowedTextLength = maxLen - wordOverhead - zgcptaqw.Length;
                // As in the QP variant, the current character is left unconsumed and retried on
                // the next line.
                bufIdx = 0;
            }
        }

        // add remainder
        if (bufIdx > 0)
        {
            builder.ziaaydaq(headerBuf);
            builder.ziaaydao((zlyaxtle)zlyaxtlr.zgpwxjpb(buf, 0, bufIdx, false, 76));
            builder.ziaaydaq(EncodedWordSuffix);
        }

        return builder.ziaaydas();
    }

    /// <summary>
    /// Judge the header buffer need encoding header, if the header is not printable ANSI charset or too long, return true;
    /// </summary>
    /// <param name="firstLineLength">The first line length</param>
    /// <param name="buffer">The buffer.</param>
    /// <returns><c>true</c> if  the header need to be encoded to Q or B64, <c>false</c> otherwise.</returns>
    private static bool NeedsEncoding(int firstLineLength, byte[] buffer)
    {
        const int MaxHeaderLen = 76;

        // The check counts ": " after the header name against the 76-char line limit. For example,
        // 70 bytes with firstLineLength 5 give 77, which forces encoding.
        if ((buffer.Length + firstLineLength + 2) > MaxHeaderLen)
        {
            return true;
        }

        for (int i = 0; i < buffer.Length; i++)
        {
            byte b = buffer[i];
            // detail see RFC2047
            if (b < 32 || b > 126)
            {
                return true;
            }
        }

        // Should not encode
        return false;
    }

    private static byte[] GetEncodedWordPrefix(string encoding, HeaderEncodingType headerEncoding)
    {
        // Only B and Q are valid here. Auto and None must be resolved before this call.
        if (headerEncoding != HeaderEncodingType.EncodingBase64
            && headerEncoding != HeaderEncodingType.EncodingQuotedPrintable)
        {
            throw new ArgumentException("Header encoding should be base64 or quoted-printable.", "headerEncoding");
        }

        string head = string.Format("=?{0}?{1}?", encoding, (headerEncoding == HeaderEncodingType.EncodingBase64) ? "B" : "Q");
        return Encoding.UTF8.GetBytes(head);    // string "=?{0}?{1}?"
    }

    /// <summary>
    /// Returns 1 for an ANSI byte and 2 otherwise.
    /// </summary>
    /// <param name="firstByte">The first byte.</param>
    /// <returns>System.Int32.</returns>
    private static int GetAnsiCharLength(byte firstByte)
    {
        if (firstByte <= 127)
        {
            return 1;
        }
        // non-ANSI
        return 2;
    }

    private static int GetUtf8CharLength(byte firstByte)
    {
        if (firstByte <= 127)
        {
            return 1;
        }

        // check UTF-8 non-ANSI
        // 0x0000 - 0x007F  1 byte              ==> 127
        // 0x0080 - 0x07FF  2 bytes
        // 0x0800 - 0xFFFF  3 bytes
        // 0x00010000 -0x001FFFFF  4 bytes
        // 0x0020 0000 - 0x03FF FFFF  5 bytes
        // 0x0400 0000 - 0x7FFF FFFF  6 bytes
        if ((firstByte >> 5) == 0x6) // 6 = 110b
        {
            return 2;
        }

        if ((firstByte >> 4) == 0xe) // e = 1110b
        {
            return 3;
        }

        if ((firstByte >> 3) == 0x1e) // 1e=11110b 
        {
            return 4;
        }

        if ((firstByte >> 2) == 0x3e) // 3e = 111110b
        {
            return 5;
        }

        if ((firstByte >> 1) == 0x7e) // 7e = 1111110
        {
            return 6;
        }

        // unknow content
        return 1; // assume it is ANSI
    }

    /// <summary>
    /// Decode an Email header that may contain RFC2047 encoded-words
    /// </summary>
    /// <param name="header">The header need to be decoded.</param>
    /// <param name="tryCharset">A encoding string that may be the correct one.</param>
    /// <param name="charSet">The charset detected. It is text type</param>
    /// <returns>Decoded header</returns>
    public static string zdqqwxnw(string header, string tryCharset, out string charSet)
    {
        if (string.IsNullOrEmpty(header))
        {
            charSet = "";
            return "";
        }

        Encoding enc = Encoding.UTF8;
        try
        {
            // tryCharset is only used to turn the string into bytes and as the first decoding
            // charset. A bad name falls back to UTF-8.
            enc = Encoding.GetEncoding(tryCharset);
        }
        catch
        {
            tryCharset = "utf-8";
        }
           
        byte[] sourceBuf = enc.GetBytes(header);

        return zdqqwxnx(sourceBuf, 0, sourceBuf.Length, tryCharset, out charSet);
    }

    /// <summary>
    /// Convert Email header to local encoding
    /// </summary>
    /// <param name="sourceBuf">Source header to be converted</param>
    /// <param name="sourceStartIdx">Start position of source header to be converted</param>
    /// <param name="sourceCount">Source header length to be converted</param>
    /// <param name="tryCharset">A encoding string that may be the correct one</param>
    /// <param name="charSet">The charset detected. It is text type.</param>
    /// <returns>Converted header</returns>
    public static string zdqqwxnx(byte[] sourceBuf, int sourceStartIdx, int sourceCount, string tryCharset, out string charSet)
    {        
        zlyaxtle header = UnfoldHeader(sourceBuf, sourceStartIdx, sourceCount);
        
        zlyaxtlf builder = new zlyaxtlf();

        StringBuilder text = new StringBuilder();
        
        Encoding enc = Encoding.UTF8;
        try
        {
            enc = Encoding.GetEncoding(tryCharset);
        }
        catch
        {
            tryCharset = "utf-8";
        }

        int found;
        int current = 0;

        // Plain text between encoded-words is buffered as bytes and decoded with the current
        // charset. Bytes are flushed only when text appears or the charset changes.
        while ((found = header.zaoemtih((zlyaxtle) @"=?", current)) != -1)
        {
            if (found > current && !(current > 0 && IsBlank(header, current, found)))
            {
                builder.ziaaydao(header.zaoemtix(current, found - current));
                byte[] textBuf = builder.ziaaydas().zvkobcxz;


                text.Append(enc.GetString(textBuf, 0, textBuf.Length));

                // The builder must be cleared after each flush, or the same bytes would be
                // appended to the text twice.
                builder.ziaaydav();
            }

            current = found;

            // This skips "=?charset?X?" by finding the two '?' after "=?", then looks for "?=".
            // Searching "?=" straight from the start would match inside the prefix, as in "=?a?=".
            found = header.zaoemtih((zlyaxtle) @"?", current + 2);

            if (found != -1)
            {
                int idx2 = found + 1;

                found = header.zaoemtih((zlyaxtle) @"?", idx2); // ?
                if (found != -1)
                {
                    idx2 = found + 1;
                }

                found = header.zaoemtih((zlyaxtle) @"?=", idx2);
            }

            zlyaxtle headerToDecode = (found != -1)
                                               ? header.zaoemtix(current, found - current)
                                               : header.zaoemtiw(current);

            current = (found != -1) ? found + 2 : header.zvkobcxy;

            string tempCharset;
            zlyaxtle decodedBuf = DecodeEncodedWord(headerToDecode, out tempCharset);

            // The decoded bytes belong to the word's charset, so pending bytes are flushed with
            // the old charset before switching.
            SwitchCharset(ref enc, ref tryCharset, text, builder, tempCharset);

            builder.ziaaydao(decodedBuf);
        }

        // This branch runs only when the loop did not reach the end. Trailing plain text passes
        // through DecodeEncodedWord, which returns it unchanged when it contains no '?' pair.
        if (current < header.zvkobcxy)
        {
            string tempCharset;
            zlyaxtle decodedBuf = DecodeEncodedWord(header.zaoemtiw(current), out tempCharset);

            SwitchCharset(ref enc, ref tryCharset, text, builder, tempCharset);

            builder.ziaaydao(decodedBuf);
        }

        // dump what is in stringbuilder
        if (builder.zurfcdrt > 0)
        {
            byte[] remainder = builder.ziaaydas().zvkobcxz;
            text.Append(enc.GetString(remainder, 0, remainder.Length));
        }

        // The reported charset is the last one that GetEncoding accepted, not necessarily the
        // charset of the first word.
        charSet = tryCharset;
        return text.ToString();
    }

    /// <summary>
    /// True when every byte from start up to end is a space or a tab.
    /// </summary>
    private static bool IsBlank(zlyaxtle text, int start, int end)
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
    /// Switch to a new charset, flushing the pending bytes with the current one first
    /// </summary>
    /// <param name="enc">The current encoding.</param>
    /// <param name="encoding">The current charset name.</param>
    /// <param name="output">The decoded text.</param>
    /// <param name="worker">The pending bytes.</param>
    /// <param name="tempString">The new charset name.</param>
    private static void SwitchCharset(ref Encoding enc, ref string encoding, StringBuilder output, zlyaxtlf worker, string tempString)
    {
        // An empty or equal charset (compared without case) keeps the pending bytes buffered, so
        // adjacent words in the same charset are decoded together. This keeps multi-byte
        // characters that were split across words whole.
        if (!String.IsNullOrEmpty(tempString))
        {
            // dump pending bytes first
            if (String.Compare(tempString, encoding, true) != 0)
            {
                byte[] buffer = worker.ziaaydas().zvkobcxz;
                output.Append(enc.GetString(buffer, 0, buffer.Length));
                worker.ziaaydav();

                 try
                 {
                     enc = Encoding.GetEncoding(tempString);
                     encoding = tempString;
                 }
                 catch
                 {
                }
            }
        }
    }

    private static zlyaxtle DecodeEncodedWord(zlyaxtle headerBuf, out string encoding)
    {
        /*
        If an 'encoded-word' is not valid, the complete 'encoded-word' is treated as ordinary
              text.
         */
        // get head.Sample, "=?gb2312?b?******?="

        encoding = "";

        //            "gb2312?b?D0XK0w=="
        int idx2 = 0;

        // search '?'
        int idx3 = headerBuf.zaoemtin(63, idx2);
        if (idx3 == -1)
        {
            return headerBuf;
        }

        idx3++;
        idx2 = idx3;

        // search '?'
        idx3 = headerBuf.zaoemtin(63, idx2);
        if (idx3 == -1)
        {
            return headerBuf;
        }

        encoding = headerBuf.zaoemtix(idx2, idx3 - idx2).ToString();

        // "b?D0XK0w=="
        idx3++;
        idx2 = idx3;

        // At least "X?" must remain after the charset. Otherwise the raw bytes are returned as
        // text.
        if (headerBuf.zvkobcxy - idx2 < 2)
        {
            return headerBuf;
        }

        if (headerBuf[idx2 + 1] != (byte)'?') // a single char before '?'
        {
            return headerBuf;
        }

        if (headerBuf[idx2] == (byte)'B' || headerBuf[idx2] == (byte)'b')
        {
            return
                zlyaxtlr.zgpwxjpl(
                    headerBuf.zvkobcxz, idx2 + 2, headerBuf.zvkobcxy - idx2 - 2);
        }

        if (headerBuf[idx2] == (byte)'q' || headerBuf[idx2] == (byte)'Q')
        {
            return zlyaxtls.zckavaow(headerBuf.zvkobcxz, idx2 + 2, headerBuf.zvkobcxy - idx2 - 2);
        }

        // Any encoding letter other than B or Q gives its payload back undecoded, and the prefix
        // is removed.
        return headerBuf.zaoemtiw(idx2 + 2);
    }

    /// <summary>
    /// Throw unnecessary white space.
    /// </summary>
    /// <param name="sourceBuf">The source buf.</param>
    /// <param name="sourceStartIdx">The source start idx.</param>
    /// <param name="sourceCount">The source count.</param>
    /// <returns>The unfolded header.</returns>
    /// <remarks>
    /// 7.2.4 Decoding the 'encoded-word'
    ///
    /// Ordinary ASCII text and 'encoded-word's may appear together in the
    /// same header field.However, an 'encoded-word' that appears in a
    /// header field defined as '*text' MUST be separated from any adjacent
    /// 'encoded-word' or 'text' by 'linear-white-space'.
    /// </remarks>
    private static zlyaxtle UnfoldHeader(byte[] sourceBuf, int sourceStartIdx, int sourceCount)
    {
        zlyaxtle text = new zlyaxtle(sourceBuf, sourceStartIdx, sourceCount);
        // Splitting on LF alone is enough because zaoemths is applied to each line, which handles
        // the CR.
        zlyaxtle[] lines = text.zaoemthb(0x0a, true);

        if (lines.Length == 0)
        {
            return new zlyaxtle();
        }

        zlyaxtlf worker = new zlyaxtlf();
        for (int k = 0; k < lines.Length - 1; k++)
        {
            zlyaxtle current = lines[k].zaoemths();
            worker.ziaaydao(current);

            // A space is inserted between lines. Whitespace between encoded-words is dropped when
            // decoding, as RFC 2047 requires.
            worker.ziaaydar(32);
        }

        worker.ziaaydao(lines[lines.Length - 1].zaoemths());
        return worker.ziaaydas();
    }

    /// <summary>
    /// CRLF followed by a tab, used to fold header lines
    /// </summary>
    public static byte[] zgcptaqw = new byte[] { 13, 10, 9 };

    /// <summary>
    /// "?=", the end of an encoded-word
    /// </summary>
    private static readonly byte[] EncodedWordSuffix = new byte[] { 63, 61 };


    private enum LiteralIndicator
    {
        LiteralIndicator_None,	

        LiteralIndicator_Equal_Underscore,			

        LiteralIndicator_Equal_QuestionMark,

        LiteralIndicator_QuestionMark, 
    }
}
