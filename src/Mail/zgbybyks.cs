/*
 * Builds and parses RFC 2047 encoded words ("=?charset?B|Q?text?=") for mail header values. On the
 * encoding side, EncodeHeader picks one of three outputs: the raw bytes, quoted-printable, or
 * Base64. The prefix-aware overload can split long values into several encoded words joined by
 * FoldingWhitespace, so each header line stays near 72 characters. On the decoding side, folded
 * lines are unfolded first and each encoded word is located and decoded. Decoded bytes are held
 * back until the charset changes or plain text appears, and only then are they turned into text.
 * The only shared state is the two static byte arrays.
 */
using System;
using System.Text;
using System.IO;
using EASendMail;

namespace Mail
{
    /// <summary>
    /// All members are static. The encoders return header bytes, and Decode returns text plus the
    /// charset it applied last.
    /// </summary>
    internal sealed class zgbybyks
    {
        /// <summary>
        /// CR, LF and a tab: it ends one encoded word's line and indents the next one as a
        /// continuation line. Its 3 bytes are subtracted from the line budget of every later word.
        /// </summary>
        public static byte[] FoldingWhitespace = new byte[] { 13, 10, 9 };
        /// <summary>
        /// The "?=" terminator of an encoded word; its 2 bytes are counted in every length budget
        /// below.
        /// </summary>
        private static readonly byte[] _ending = new byte[] { (byte)'?', (byte)'=' };

        private enum HeaderPart : int
        {
            Start = 0,
            Charset = 1,
            Encoding = 2,
            Text = 3,
        }

        /// <summary>
        /// Encode string
        /// </summary>
        /// <param name="value">string</param>
        /// <param name="characterSet">character set</param>
        /// <returns>encoded bytes</returns>
        public static byte[] Encode(string value, string characterSet = "utf-8")
        {
            // Encoding.GetEncoding throws for an unknown charset name, and nothing here catches
            // that.
            Encoding v = Encoding.GetEncoding(characterSet);
            return Encode(v.GetBytes(value), characterSet);
        }

        /// <summary>
        /// Encode bytes into Base64
        /// </summary>
        /// <param name="value">bytes</param>
        /// <param name="characterSet">charset</param>
        /// <returns>encoded bytes</returns>
        public static byte[] Encode(byte[] value, string characterSet = "utf-8")
        {
            // The whole input becomes a single encoded word, however long it is; nothing here
            // splits it into several words.
            byte[] header = GetHeader(characterSet, HeaderEncodingType.EncodingBase64);

            zgbybyjt streamHelper = new zgbybyjt();
            streamHelper.zxneekxv(header);
            streamHelper.zxneekxt((zgbybyjs)zgbybykp.zynqvvhv(value, 0, value.Length, false, 76));
            streamHelper.zxneekxv(_ending);

            return streamHelper.zxneekxx().zymxllyk();
        }

        /// <summary>
        /// Encode string to quoted-printable
        /// </summary>
        /// <param name="value">string</param>
        /// <param name="characterSet">character set</param>
        /// <returns>quoted-printable bytes</returns>
        public static byte[] EncodeQuotedPrintable(string value, string characterSet = "utf-8")
        {
            Encoding v = Encoding.GetEncoding(characterSet);
            return EncodeQuotedPrintable(v.GetBytes(value), characterSet);
        }

        /// <summary>
        /// Encode bytes into quoted-printable
        /// </summary>
        /// <param name="value">bytes</param>
        /// <param name="characterSet">charset</param>
        /// <returns>quoted-printable bytes</returns>
        public static byte[] EncodeQuotedPrintable(byte[] value, string characterSet = "utf-8")
        {
            // As with Encode, the result is a single quoted-printable word with no folding.
            byte[] header = GetHeader(characterSet, HeaderEncodingType.EncodingQuotedPrintable);

            zgbybyjt streamHelper = new zgbybyjt();
            streamHelper.zxneekxv(header);
            streamHelper.zxneekxt((zgbybyjs)zgbybykr.zkfgdvti(value, 0, value.Length));
            streamHelper.zxneekxv(_ending);

            return streamHelper.zxneekxx().zymxllyk();
        }

        /// <summary>
        /// Encode string into header
        /// </summary>
        /// <param name="value">string</param>
        /// <param name="characterSet">character set</param>
        /// <param name="headerEncoding">header encoding</param>
        /// <returns>encoded string</returns>
        public static string EncodeHeader(string value, string characterSet = "utf-8",
            HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto)
        {
            Encoding valueEncoding = System.Text.Encoding.UTF8;
            try
            {
                // For "utf-8" in any letter case, the built-in UTF8 instance is kept. An unknown
                // name makes GetEncoding throw, which is swallowed: the bytes are then UTF-8 while
                // the header still names characterSet.
                if (String.Compare(characterSet, "utf-8", StringComparison.OrdinalIgnoreCase) != 0)
                    valueEncoding = Encoding.GetEncoding(characterSet);
            }
            catch
            {
            }

            byte[] headerValue = EncodeHeader(valueEncoding.GetBytes(value), characterSet, headerEncoding);
            // With EncodingNone the input bytes come back untouched, so the same encoding restores
            // the original string. Encoded words are read as UTF-8 because their header bytes come
            // from UTF8.GetBytes.
            return (headerEncoding == HeaderEncodingType.EncodingNone ? valueEncoding : System.Text.Encoding.UTF8).GetString(headerValue, 0, headerValue.Length);
        }

        /// <summary>
        /// Encode bytes into header
        /// </summary>
        /// <param name="value">string</param>
        /// <param name="characterSet">character set</param>
        /// <param name="headerEncoding">header encoding</param>
        /// <returns>encoded bytes</returns>
        public static byte[] EncodeHeader(byte[] value, string characterSet = "utf-8",
            HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto)
        {
            HeaderEncodingType type = headerEncoding;
            // A null input yields an empty array rather than null, and an empty input is returned
            // as is.
            if (type == HeaderEncodingType.EncodingNone || value == null || value.Length == 0)
                return value ?? new byte[0];

            // Auto returns the input raw only when CheckUsAscii finds it short and printable.
            // Otherwise type stays Auto and falls through to Base64 below, never to
            // quoted-printable.
            if (type == HeaderEncodingType.EncodingAuto)
            {
                // auto detect
                if (CheckUsAscii(0, value) == false)
                    return value;
            }

            if (type == HeaderEncodingType.EncodingQuotedPrintable)
            {
                return EncodeQuotedPrintable(value, characterSet);
            }

            return Encode(value, characterSet);
        }

        /// <summary>
        /// Encode bytes into header
        /// </summary>
        /// <param name="charsPrefixCount">character count in prefix</param>
        /// <param name="value">bytes</param>
        /// <param name="characterSet">character set</param>
        /// <param name="headerEncoding">header encoding</param>
        /// <param name="reset">reset prefix</param>
        /// <returns>encoded bytes</returns>
        public static byte[] EncodeHeader(int charsPrefixCount, byte[] value, string characterSet = "utf-8",
            HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto, bool reset = true)
        {
            // Same decision as the overload above, except the prefix length also counts toward the
            // 76-byte limit in CheckUsAscii.
            HeaderEncodingType type = headerEncoding;
            if (type == HeaderEncodingType.EncodingNone || value == null || value.Length == 0)
                return value ?? new byte[0];

            if (type == HeaderEncodingType.EncodingAuto)
            {
                // auto detect
                if (CheckUsAscii(charsPrefixCount, value) == false)
                    return value;
            }

            // Without reset, the prefix only affects auto detection, and the value becomes a
            // single unfolded word.
            if (reset == false)
            {
                if (type == HeaderEncodingType.EncodingQuotedPrintable)
                {
                    return EncodeQuotedPrintable(value, characterSet);
                }

                return Encode(value, characterSet);
            }
            else
            {
                // Only UTF-8 is split on its byte sequences here; for other charsets quoted-printable
                // stays one word and Base64 is split on characters decoded with that charset.
                bool isUtf8 = (String.Compare(characterSet, "utf-8", StringComparison.OrdinalIgnoreCase) == 0);

                if (type == HeaderEncodingType.EncodingQuotedPrintable)
                {
                    if (isUtf8 == true)
                    {
                        return EncodeQuotedPrintableWithReset(charsPrefixCount, value, value.Length)
                            .zymxllyk();
                    }

                    return EncodeQuotedPrintable(charsPrefixCount, value, value.Length, characterSet)
                        .zymxllyk();
                }
                else
                {
                    if (isUtf8 == true)
                    {
                        return EncodeBase64WithReset(charsPrefixCount, value, value.Length)
                            .zymxllyk();
                    }

                    return EncodeBase64(charsPrefixCount, value, value.Length, characterSet)
                           .zymxllyk();
                }
            }
        }

        /// <summary>
        /// Encode string into header
        /// </summary>
        /// <param name="charsPrefixCount">character count in prefix</param>
        /// <param name="value">string</param>
        /// <param name="characterSet">character set</param>
        /// <param name="headerEncoding">header encoding</param>
        /// <param name="reset">reset prefix</param>
        /// <returns>encoded bytes</returns>
        public static byte[] EncodeHeader(int charsPrefixCount, string value, string characterSet = "utf-8",
            HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto, bool reset = true)
        {
            // Unlike the string overload without a prefix, an unknown charset name is not caught
            // here, so GetEncoding's exception reaches the caller.
            return EncodeHeader(charsPrefixCount, Encoding.GetEncoding(characterSet).GetBytes(value), characterSet,
                headerEncoding, reset);
        }

        /// <summary>
        /// Emits the header, the zgbybykr.zkfgdvti output for the whole value, and "?=" as a single
        /// word; the prefix count plays no part.
        /// </summary>
        private static zgbybyjs EncodeQuotedPrintable(int charsPrefixCount, byte[] value, int length,
            string characterSet)
        {
            zgbybyjt sh = new zgbybyjt();
            byte[] header = GetHeader(characterSet, HeaderEncodingType.EncodingQuotedPrintable);
            sh.zxneekxv(header);
            byte[] bytesEncode = zgbybykr.zkfgdvti(value, 0, value.Length);
            sh.zxneekxt((zgbybyjs)bytesEncode);
            sh.zxneekxv(_ending);
            zgbybyjs rs = sh.zxneekxx();
            return rs;
        }

        private static zgbybyjs EncodeQuotedPrintableWithReset(int charsPrefixCount, byte[] value, int length)
        {
            // Only the range [start, end) is consumed; callers pass the full array length.
            int start = 0;
            int end = start + length;
            int maxLineLength = 72;

            // Staging buffer for the raw bytes of the word being built; the bytes are encoded only
            // when the word is flushed.
            byte[] cacheBytes = new byte[maxLineLength + 2];

            // reset prefix
            byte[] qpStart = GetHeader("utf-8", HeaderEncodingType.EncodingQuotedPrintable);
            // "=?utf-8?Q?" is 10 bytes, so with "?=" each word carries 12 bytes of framing.
            int qpStartLen = qpStart.Length + _ending.Length;
            // Budget for the first word, which shares its line with the prefix. With a 9-character
            // prefix: 72 - 9 - 12 - 2 = 49 encoded characters.
            int charsCacheCount = maxLineLength - charsPrefixCount - qpStartLen - 2;
            // encodedLen is the estimated quoted-printable length of the bytes now in cacheBytes,
            // and charsCacheLen is their raw count.
            int encodedLen = 0;
            int charsCacheLen = 0;

            zgbybyjt sh = new zgbybyjt();

            while (start < end)
            {
                // Advances by a whole UTF-8 sequence so no character is split across two words.
                // Math.Min keeps a sequence truncated at the end of the input inside the array.
                int byteCount = GetUTF8CharLen(value[start]);
                int quoteLen = GetQuotedPrintableLength(value, start, Math.Min(byteCount, end - start));

                // Because of the >=, the estimate stays strictly below the budget. When it would
                // reach it, the staged bytes are flushed as one word, and the same character is
                // tried again against the new budget, since start has not moved.
                if (encodedLen + quoteLen >= charsCacheCount)
                {
                    // insert reset comand
                    sh.zxneekxv(qpStart);
                    sh.zxneekxt((zgbybyjs)zgbybykr.zkfgdvti(cacheBytes, 0, charsCacheLen));
                    sh.zxneekxv(_ending);
                    sh.zxneekxv(FoldingWhitespace);

                    // Later words start after the fold instead of the prefix: 72 - 12 - 3 = 57
                    // encoded characters.
                    charsCacheCount = maxLineLength - qpStartLen - FoldingWhitespace.Length;
                    encodedLen = 0;
                    charsCacheLen = 0;
                    continue;
                }

                // copy sequence bytes
                for (int i = 0; i < byteCount && start < end; i++)
                {
                    cacheBytes[charsCacheLen++] = value[start++];
                }

                // The running total uses the estimate from GetQuotedPrintableLength, not the
                // length actually produced at flush time.
                encodedLen += quoteLen;
            }

            // The last word gets no trailing fold, so the output ends with "?=".
            if (charsCacheLen > 0)
            {
                sh.zxneekxv(qpStart);
                sh.zxneekxt((zgbybyjs)zgbybykr.zkfgdvti(cacheBytes, 0, charsCacheLen));
                sh.zxneekxv(_ending);
            }

            return sh.zxneekxx();
        }

        /// <summary>
        /// Estimates the Q-encoded size of a byte run: 1 for a byte written as is, 3 for an "=XX"
        /// escape. For example, "é" in UTF-8 is C3 A9, which gives 6.
        /// </summary>
        private static int GetQuotedPrintableLength(byte[] value, int offset, int count)
        {
            int encodedLength = 0;
            int end = offset + count;
            while (offset < end)
            {
                byte ch = value[offset++];

                // '?' counts as an escape because an unescaped '?' would end the encoded word
                // early.
                if (ch == (byte)'?')
                {
                    encodedLength += 3;
                    continue;
                }

                // Byte 61 ('=') is left out of the literal ranges because it begins an escape.
                // Control bytes and bytes above 126 also take 3.
                if ((ch >= 32 && ch <= 60) || (ch >= 62 && ch <= 126))
                    encodedLength += 1;
                else
                    encodedLength += 3;
            }

            return encodedLength;
        }

        private static zgbybyjs EncodeBase64(int charsPrefixCount, byte[] value, int length, string characterSet)
        {
            zgbybyjt sh = new zgbybyjt();
            byte[] header = GetHeader(characterSet, HeaderEncodingType.EncodingBase64);
            sh.zxneekxv(header);
            // This unsplit single word is built first and is returned as is when the charset
            // cannot be resolved below.
            byte[] resultBytes = zgbybykp.zynqvvhv(value, 0, value.Length, false, 76);
            sh.zxneekxt((zgbybyjs)resultBytes);
            sh.zxneekxv(_ending);
            zgbybyjs encoded = sh.zxneekxx();

            int maxLineLength = 72;
            // The 2 added to the prefix matches the 2 subtracted from the first-word budget in the
            // reset variants.
            int lineUsed = charsPrefixCount + 2;
            Encoding charsetEncoding;
            try
            {
                charsetEncoding = Encoding.GetEncoding(characterSet);
            }
            catch
            {
                // Bytes of an unknown charset cannot be split on characters; they stay one
                // unfolded word instead of being read as UTF-8.
                return encoded;
            }

            string text = charsetEncoding.GetString(value, 0, value.Length);
            int headerLen = header.Length + _ending.Length;
            // Example with iso-8859-1 and a 9-character prefix: the header is 15 bytes, so
            // headerLen is 17 and lineSpace is 72 - 11 - 17 = 44.
            int lineSpace = maxLineLength - lineUsed - headerLen;
            int pos = 0;

            zgbybyjt resultStream = new zgbybyjt();
            while (pos < text.Length)
            {
                // Each encoded word holds whole characters, so it decodes on its own.
                int count = 1;
                // Grows the word one character at a time while the Base64 size of the next
                // extension, (bytes + 2) / 3 * 4, fits lineSpace. It also always extends past a
                // high surrogate so a surrogate pair stays together. Since count starts at 1,
                // every word holds at least one character even if that character overflows the
                // budget. For a one-byte charset with lineSpace 44, 33 characters fit ((33 + 2) /
                // 3 * 4 = 44) and 34 do not (48).
                while (pos + count < text.Length &&
                       (char.IsHighSurrogate(text[pos + count - 1]) ||
                        (charsetEncoding.GetByteCount(text.Substring(pos, count + 1)) + 2) / 3 * 4 <= lineSpace))
                    count++;

                byte[] wordBytes = charsetEncoding.GetBytes(text.Substring(pos, count));
                resultStream.zxneekxv(header);
                resultStream.zxneekxt((zgbybyjs)zgbybykp.zynqvvhv(wordBytes, 0, wordBytes.Length, false, 76));
                resultStream.zxneekxv(_ending);
                pos += count;

                // The fold goes only between words, never after the last one.
                if (pos < text.Length)
                    resultStream.zxneekxv(FoldingWhitespace);

                // Only the first word shares its line with the prefix; later words start after
                // the fold.
                lineSpace = maxLineLength - headerLen - FoldingWhitespace.Length;
            }

            return resultStream.zxneekxx();
        }

        private static zgbybyjs EncodeBase64WithReset(int charsPrefixCount, byte[] value, int length)
        {
            int start = 0;
            int end = start + length;
            int maxLineLength = 72;

            // Staging buffer for the raw UTF-8 bytes of the current word.
            byte[] cacheBytes = new byte[maxLineLength + 2];

            byte[] header = GetHeader("utf-8", HeaderEncodingType.EncodingBase64);
            int headerLen = header.Length + _ending.Length;
            // "=?utf-8?B?" plus "?=" is 12 bytes, so a 9-character prefix leaves 72 - 9 - 12 - 2 =
            // 49.
            int charsCacheCount = maxLineLength - charsPrefixCount - headerLen - 2;
            int charsCacheLen = 0;

            zgbybyjt sh = new zgbybyjt();

            while (start < end)
            {
                int byteCount = GetUTF8CharLen(value[start]);

                // Checks the Base64 size the word would have with the next whole UTF-8 sequence
                // added. With 33 bytes staged plus a 3-byte character: (33 + 3 + 2) / 3 * 4 = 48,
                // which is under 49, so it is added. With 36 staged: 52, so the word is flushed
                // first and the character is retried against 72 - 12 - 3 = 57.
                if ((charsCacheLen + byteCount + 2) / 3 * 4 >= charsCacheCount)
                {
                    // insert reset comand
                    sh.zxneekxv(header);
                    sh.zxneekxt((zgbybyjs)zgbybykp.zynqvvhv(cacheBytes, 0, charsCacheLen, false, 76));
                    sh.zxneekxv(_ending);
                    sh.zxneekxv(FoldingWhitespace);

                    charsCacheCount = maxLineLength - headerLen - FoldingWhitespace.Length;
                    charsCacheLen = 0;
                    continue;
                }

                // copy sequence bytes
                for (int i = 0; i < byteCount && start < end; i++)
                {
                    // Copies the whole sequence so the character stays inside this word's bytes.
                    cacheBytes[charsCacheLen++] = value[start++];
                }
            }

            // Flushes the last partial word with no trailing fold.
            if (charsCacheLen > 0)
            {
                sh.zxneekxv(header);
                byte[] qpData2 = zgbybykp.zynqvvhv(cacheBytes, 0, charsCacheLen, false, 76);
                sh.zxneekxt((zgbybyjs)qpData2);
                sh.zxneekxv(_ending);
            }

            return sh.zxneekxx();
        }

        /// <summary>
        /// Check if value needs to be encoded.
        /// </summary>
        /// <param name="value">byte array</param>
        /// <returns>true if value is too long or contains chars that are not printable us-ascii.</returns>
        private static bool CheckUsAscii(int charsPrefixCount, byte[] value)
        {
            // check base64 len
            if (value.Length + charsPrefixCount + _ending.Length > 76)
                return true;

            for (int i = 0; i < value.Length; i++)
            {
                // Tab, CR and LF are below 32, so they also force encoding.
                byte ch = value[i];

                // Printable US-ASCII characters  (RFC 2821 / RFC822)
                // letters, digits !"#$%&'()*+,-./:;<=>?@}
                // space, tab, newline, etc               
                if ((ch > 126) || (ch < 32))
                    return true;
            }

            return false;
        }

        private static byte[] GetHeader(string characterSet, HeaderEncodingType headerEncoding)
        {
            if (headerEncoding != HeaderEncodingType.EncodingBase64 &&
                headerEncoding != HeaderEncodingType.EncodingQuotedPrintable)
                throw new ArgumentException("Header encoding should be base64 or quoted-printable.",
                    nameof(headerEncoding));
            
            // Yields "=?charset?B?" or "=?charset?Q?". The charset name is written as given, so
            // its case and spelling reach the header unchanged.
            string header = String.Format("=?{0}?{1}?", characterSet, (headerEncoding == HeaderEncodingType.EncodingBase64) ? "B" : "Q");
            return System.Text.Encoding.UTF8.GetBytes(header);
        }

        private static int GetUtf8Length(byte first)
        {
            if (first > 0x7F)
                return 2;

            return 1;
        }

        private static int GetUTF8CharLen(byte firstByte)
        {
            // Reads the leading-bit pattern of a UTF-8 lead byte: 110xxxxx gives 2, 1110xxxx gives
            // 3, and so on. For example, 0xE4 >> 4 is 0xE, which gives 3. Continuation bytes, 0xFE
            // and 0xFF fall to the end and count as 1, so malformed input advances one byte at a
            // time.
            if ((firstByte & 0x80) == 0) return 1;
            if ((firstByte >> 5) == 0x6) return 2;
            if ((firstByte >> 4) == 0xE) return 3;
            if ((firstByte >> 3) == 0x1E) return 4;
            if ((firstByte >> 2) == 0x3E) return 5;
            if ((firstByte >> 1) == 0x7E) return 6;

            return 1;
        }

        /// <summary>
        /// 解 RFC2047 编码的字符串，编码方式可是 base64 或是 quoted-printable 方式
        /// </summary>
        /// <param name="encodedValue">RFC2047 编码的字符串</param>
        /// <param name="charset">原始字符编码</param>
        /// <returns>解码后的原始的字符串</returns>
        public static string Decode(string encodedValue, string charset, out string newCharset)
        {
            // Null or empty input yields empty text and an empty charset.
            if (string.IsNullOrEmpty(encodedValue))
            {
                newCharset = "";
                return "";
            }

            Encoding valueEncoding = System.Text.Encoding.UTF8;
            try
            {
                valueEncoding = Encoding.GetEncoding(charset);
            }
            catch
            {
                // On an unknown charset the string is turned into bytes as UTF-8, and "utf-8" is
                // what gets passed on.
                charset = "utf-8";
            }
            
            byte[] headerValue = valueEncoding.GetBytes(encodedValue);
            return Decode(headerValue, 0, headerValue.Length, charset, out newCharset);
        }

        /// <summary>
        /// 解 RFC2047 编码的字符串，编码方式可是 base64 或是 quoted-printable 方式
        /// </summary>
        /// <param name="value">RFC2047 编码的字符串</param>
        /// <param name="index">RFC2047 字符串开始位置</param>
        /// <param name="countBytesToDecode">RFC2047 字符串长度</param>
        /// <param name="charset">原始字符编码,返回实际用到的字符编码</param>
        /// <returns>解码后的原始的字符串</returns>
        public static string Decode(byte[] value, int index, int countBytesToDecode, string charset, out string newCharset)
        {
            // Joins folded lines first so encoded words split across lines can be found.
            zgbybyjs buffer = UnfoldEncodedWords(value, index, countBytesToDecode);
            
            // Holds decoded bytes that are not yet text. Adjacent words with the same charset are
            // converted together, so a multi-byte character split between two words is rebuilt.
            zgbybyjt sh = new zgbybyjt();

            StringBuilder valueBuilder = new StringBuilder();

            Encoding encoding = System.Text.Encoding.UTF8;
            try
            {
                encoding = Encoding.GetEncoding(charset);
            }
            catch
            {
                charset = "utf-8";
            }

            int start = 0;
            int position;

            // RFC2047: =?charset?q|b?encoded-value?=
            while ((position = buffer.zymxllxt((zgbybyjs)"=?", start)) != -1)
            {
                // Text before "=?" is kept, except when it follows an earlier encoded word (start
                // > 0) and is only spaces and tabs. RFC 2047 drops whitespace between adjacent
                // encoded words.
                if (position > start && !(start > 0 && IsBlank(buffer, start, position)))
                {
                    // The plain bytes join any pending decoded bytes, and all of them are turned
                    // into text with the current encoding.
                    sh.zxneekxt(buffer.zymxllyj(start, position - start));
                    byte[] plainBytes = sh.zxneekxx().zddnthwi;
                    valueBuilder.Append(encoding.GetString(plainBytes, 0, plainBytes.Length));
                    sh.zxneekya();
                }

                start = position;

                // Finds the "?" that ends the charset, then the one after the B/Q marker, so the
                // closing "?=" search starts past the marker. In "=?utf-8?Q?=C3=A9?=", searching
                // from the charset's "?" would match the "?=" right after "Q".
                position = buffer.zymxllxt((zgbybyjs)"?", start + 2);
                if (position != -1)
                {
                    int searchStart = position + 1;
                    position = buffer.zymxllxt((zgbybyjs)"?", searchStart);
                    if (position != -1)
                    {
                        searchStart = position + 1;
                    }

                    position = buffer.zymxllxt((zgbybyjs)"?=", searchStart);
                }

                // The word runs from "=?" up to, but not including, "?=". Without a terminator it
                // takes the rest of the buffer and ends the loop.
                zgbybyjs encodedWord = position != -1 ? buffer.zymxllyj(start, position - start) : buffer.zymxllyi(start);
                start = position != -1 ? position + 2 : buffer.zddnthwh;

                string wordCharset;
                zgbybyjs decoded = DecodeWord(encodedWord, out wordCharset);
                // Flushes earlier bytes under the old charset before this word's bytes are added.
                SwitchCharset(ref encoding, ref charset, valueBuilder, sh, wordCharset);
                sh.zxneekxt(decoded);
            }

            // Text after the last encoded word, or the whole buffer if none was found, goes
            // through DecodeWord. DecodeWord returns it unchanged unless it has the ?charset?X?
            // shape.
            if (start < buffer.zddnthwh)
            {
                string lastCharset;
                zgbybyjs lastDecoded = DecodeWord(buffer.zymxllyi(start), out lastCharset);
                SwitchCharset(ref encoding, ref charset, valueBuilder, sh, lastCharset);
                sh.zxneekxt(lastDecoded);
            }

            // Converts whatever is still pending with the encoding in effect last.
            if (sh.zuqevbws > 0)
            {
                byte[] restBytes = sh.zxneekxx().zddnthwi;
                valueBuilder.Append(encoding.GetString(restBytes, 0, restBytes.Length));
            }

            // Reports the charset actually used last, which may differ from the one passed in.
            newCharset = charset;
            return valueBuilder.ToString();
        }

        /// <summary>
        /// True when every byte from start up to end is a space or a tab.
        /// </summary>
        private static bool IsBlank(zgbybyjs text, int start, int end)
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
        /// Acts only when the new charset is non-empty and differs in more than letter case from
        /// the current one. If GetEncoding fails, the encoding and charset stay as they were, so
        /// the next word with that name flushes again.
        /// </summary>
        private static void SwitchCharset(ref Encoding valueEncoding, ref string charset, StringBuilder valueBuilder, zgbybyjt buffer, string newCharset)
        {
            byte[] decodeBuffer = default(byte[]);
            if (!string.IsNullOrEmpty(newCharset) && String.Compare(newCharset, charset, StringComparison.OrdinalIgnoreCase) != 0)
            {
                decodeBuffer = buffer.zxneekxx().zddnthwi;
                valueBuilder.Append(valueEncoding.GetString(decodeBuffer, 0, decodeBuffer.Length));

                buffer.zxneekya();

                try
                {
                    valueEncoding = Encoding.GetEncoding(newCharset);
                    charset = newCharset;
                }
                catch
                {                           
                }
            }
        }

        /// <summary>
        /// Expects the bytes from "=?" onward. Anything not shaped like ?charset?X? is returned
        /// unchanged, with an empty charset unless the charset part was already read.
        /// </summary>
        private static zgbybyjs DecodeWord(zgbybyjs encodedString, out string charset)
        {
            charset = "";

            int start = 0;
            // The first '?' (0x3F) is the one after the leading '='; the next one ends the charset
            // name.
            int position = encodedString.zymxllxz(0x3f, start);
            if (position == -1)
            {
                return encodedString;
            }

            position++;

            start = position;
            position = encodedString.zymxllxz(0x3f, start);
            if (position == -1)
            {
                return encodedString;
            }

            charset = encodedString.zymxllyj(start, position - start).ToString();

            position++;
            start = position;

            // At least the marker letter and its following '?' must remain.
            if (encodedString.zddnthwh - start < 2)
            {
                return encodedString;
            }

            if (encodedString[start + 1] != 0x3f)
            {
                return encodedString;
            }

            // B and Q, in either case, select the decoder applied to the bytes after "X?". Any
            // other marker returns those bytes undecoded.
            if (encodedString[start] == (byte)'b' || encodedString[start] == (byte)'B')
            {
                return zgbybykp.zynqvvif(encodedString.zddnthwi, start + 2, encodedString.zddnthwh - start - 2);
            }
            else if (encodedString[start] == (byte)'q' || encodedString[start] == (byte)'Q')
            {
                return zgbybykr.zkfgdvtu(encodedString.zddnthwi, start + 2, encodedString.zddnthwh - start - 2);
            }
            else
            {
                return encodedString.zymxllyi(start + 2);
            }
        }

        /// <summary>
        /// Splits on byte 10 (LF) and rejoins the pieces with single spaces. A space that ends up
        /// between two encoded words is later dropped by the IsBlank check in Decode.
        /// </summary>
        private static zgbybyjs UnfoldEncodedWords(byte[] value, int index, int countBytesToDecode)
        {
            var encodedValueStack = new zgbybyjs(value, index, countBytesToDecode).zymxllwn(10, true);

            // Empty encoded string.
            if (encodedValueStack.Length == 0)
                return new zgbybyjs();

            zgbybyjt buffer = new zgbybyjt(); // MemoryStream
            int i = 0;

            // Every piece except the last is followed by a space, so no trailing space is added.
            while (i < encodedValueStack.Length - 1)
            {
                zgbybyjs currentString = encodedValueStack[i].zymxllxe();

                buffer.zxneekxt(currentString);

                // lwsp between RFC2047 sections is removed when decoding
                buffer.zxneekxw((byte)' ');

                ++i;
            }

            // Add last string.
            buffer.zxneekxt(encodedValueStack[encodedValueStack.Length - 1].zymxllxe());

            return buffer.zxneekxx();
        }
    }

    /// <summary>
    /// Holds no state and declares only a public parameterless constructor.
    /// </summary>
    internal class zgbybykt
    {
        public zgbybykt() { }
    }
}
