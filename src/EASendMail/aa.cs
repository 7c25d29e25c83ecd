/*
 * Builds and parses MIME header encoded words of the form =?charset?B?...?= or =?charset?Q?...?=.
 * On the encode side, the public entry points first decide whether the bytes need encoding at all.
 * They then either wrap the whole input in one word or pass it to folding helpers, which split it
 * into several words joined by CR LF TAB, each sized to a 72-byte line budget. On the decode side,
 * DecodeBytes first rejoins the input's lines and then walks the joined bytes for =? markers. Each
 * word is decoded by DecodeEncodedWord, and decoded bytes are held back until the charset changes
 * or plain text follows, so bytes from consecutive words in one charset become text together.
 * Every EncodedWordHelper method is static and shares no state beyond the two byte-array fields.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal class EncodedWordStub
    {
        public EncodedWordStub() { }
    };

    /// <summary>
    /// The encode paths return byte arrays ready to go into a header. The decode paths return .NET
    /// strings together with the charset last used.
    /// </summary>
    internal sealed class EncodedWordHelper
    {
        private enum ParseState : int
        {
            Start = 0,
            Charset = 1,
            Encoding = 2,
            Text = 3,
        }

        #region encode

        /// <summary>
        /// CR LF TAB is placed between folded encoded words, so each continuation line starts with
        /// whitespace. Its three-byte length is also taken off the budget of every line after the
        /// first.
        /// </summary>
        public static byte[] FoldingWhitespace = new byte[]
        {
            (byte)13, (byte)10, (byte)9
        };

        /// <summary>
        /// Closing '?=' of every encoded word; its two bytes count toward resetLength in the
        /// folding helpers.
        /// </summary>
        private static readonly byte[] EncodedWordSuffix = new byte[]
        {
            (byte)'?', (byte)'='
        };

        /// <summary>
        /// Encode string to encoded-word in base64 using the specified charset
        /// </summary>
        /// <param name="value">String to be encoded</param>
        /// <param name="charset">The charset after encoding</param>
        /// <returns>Byte array for encoded-word in base64 format</returns>
        public static byte[] EncodeBase64Word(string value, string charset = "utf-8")
        {
            // The string is converted with the named charset, so the bytes and the label in the
            // prefix agree; Encoding.GetEncoding throws here for an unknown charset name.
            return EncodeBase64Word(Encoding.GetEncoding(charset).GetBytes(value), charset);
        }


        /// <summary>
        /// Encode bytes to encoded-word in base64 using the specified charset
        /// </summary>
        /// <param name="data">Bytes to be encoded</param>
        /// <param name="charset">The charset of the bytes</param>
        /// <returns>Byte array for encoded-word in base64 format</returns>
        public static byte[] EncodeBase64Word(byte[] data, string charset = "utf-8")
        {
            // The word is built in three steps, passed to one zdtyiwar in this order: the
            // =?charset?B? prefix, the payload from zdtyiwbn.zpnufgpa over all of data, then the
            // ?= suffix.
            byte[] resetState = GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingBase64);
            zdtyiwar result = new zdtyiwar();

            result.zbjnvkfq(resetState);
            result.zbjnvkfo(zdtyiwbn.zpnufgpa(data, 0, data.Length, false, 76));
            result.zbjnvkfq(EncodedWordSuffix);

            return result.zbjnvkfs().zdyttkdf();
        }

        /// <summary>
        /// Encode string to encoded-word in Quoted Printable using the specified charset
        /// </summary>
        /// <param name="value">String to be encoded</param>
        /// <param name="charset">The charset after encoding</param>
        /// <returns>Byte array for encoded-word in Quoted Printable format</returns>
        public static byte[] EncodeQuotedPrintableWord(string value, string charset = "utf-8")
        {
            return EncodeQuotedPrintableWord(Encoding.GetEncoding(charset).GetBytes(value), charset);
        }

        /// <summary>
        /// Encode bytes to encoded-word in Quoted Printable using the specified charset
        /// </summary>
        /// <param name="data">Bytes to be encoded</param>
        /// <param name="charset">The charset of the bytes</param>
        /// <returns>Byte array for encoded-word in Quoted Printable format</returns>
        public static byte[] EncodeQuotedPrintableWord(byte[] data, string charset = "utf-8")
        {
            // Same three-step layout as the Base64 word, with a Q prefix and the payload from
            // zdtyiwbp.zenbrruh.
            byte[] resetState = GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
            zdtyiwar result = new zdtyiwar();

            result.zbjnvkfq(resetState);
            result.zbjnvkfo(zdtyiwbp.zenbrruh(data, 0, data.Length));
            result.zbjnvkfq(EncodedWordSuffix);

            return result.zbjnvkfs().zdyttkdf();
        }
        
        /// <summary>
        /// Encode one Unicode string using the specified charset and encoding.
        /// </summary>
        /// <param name="value">The String to encode.</param>
        /// <param name="charset">The charset after encoding</param>
        /// <param name="headerEncoding">Encoding type</param>
        /// <returns></returns>
        public static string EncodeText(string value, string charset = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto)
        {
            // UTF-8 is the fallback: when GetEncoding rejects the charset, the empty catch leaves
            // UTF8 in place and the text is still encoded.
            System.Text.Encoding coding = System.Text.Encoding.UTF8;

            try
            {
                // The case-insensitive comparison skips the lookup for utf-8, UTF-8 and similar
                // spellings.
                if (String.Compare(charset, "utf-8", true) != 0)
                {
                    coding = System.Text.Encoding.GetEncoding(charset);
                }
            }
            catch
            {
            }

            byte[] resultArray = EncodeBytes(coding.GetBytes(value), charset, headerEncoding);
            // The encoded word contains only ASCII, so the UTF-8 decoding gives the same text back
            // as a string. Unencoded bytes are read back with the charset that produced them.
            return (headerEncoding == HeaderEncodingType.EncodingNone ? coding : System.Text.Encoding.UTF8).GetString(resultArray, 0, resultArray.Length);
        }        

        /// <summary>
        /// Encode one Unicode string using the specified charset and encoding.
        /// </summary>
        /// <param name="data">The byte array to encode.</param>
        /// <param name="charset">The charset after encoding</param>
        /// <param name="headerEncoding">Encoding type</param>
        /// <returns></returns>
        public static byte[] EncodeBytes(byte[] data, string charset = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto)
        {
            // EncodingNone, null and empty input all skip encoding; null becomes an empty array,
            // so callers never get null back.
            if (headerEncoding == HeaderEncodingType.EncodingNone ||
                    data == null ||
                    data.Length == 0)
            {
                return data != null ? data : new byte[0];
            }

            // EncodingDefault encodes only when NeedsEncoding says so. With a header length of 0,
            // 74 printable ASCII bytes stay raw (74 + 2 = 76), while 75 bytes are encoded (77 >
            // 76).
            if (headerEncoding == HeaderEncodingType.EncodingDefault &&
                    !NeedsEncoding(0, data))
            {
                return data;
            }

            if (headerEncoding == HeaderEncodingType.EncodingQuotedPrintable)
            {
                return EncodeQuotedPrintableWord(data, charset);
            }

            // Every other type, EncodingAuto and EncodingBase64 included, ends here as one Base64
            // word, and so does EncodingDefault once encoding is needed.
            return EncodeBase64Word(data, charset);
        }

        /// <summary>
        /// Encode one Unicode string using the specified charset and encoding.
        /// </summary>
        /// <param name="headerLength">Length of header name</param>
        /// <param name="data">The byte array to encode.</param>
        /// <param name="charset">The charset after encoding</param>
        /// <param name="headerEncoding">Encoding type</param>
        /// <param name="encodeWord">True to fold the encoded-word into lines</param>
        /// <returns></returns>
        public static byte[] EncodeFoldedBytes(int headerLength, byte[] data, string charset = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto, bool encodeWord = true)
        {
            // Same early exits as EncodeBytes, except that the line-length test in NeedsEncoding
            // counts headerLength.
            if (headerEncoding == HeaderEncodingType.EncodingNone ||
                    data == null ||
                    data.Length == 0)
            {
                return data != null ? data : new byte[0];
            }

            if (headerEncoding == HeaderEncodingType.EncodingDefault &&
                    !NeedsEncoding(headerLength, data))
            {
                return data;
            }

            // With encodeWord false the result is a single word with no CR LF TAB separators,
            // built exactly as EncodeBytes would build it.
            if (!encodeWord)
            {
                if (headerEncoding == HeaderEncodingType.EncodingQuotedPrintable)
                {
                    return EncodeQuotedPrintableWord(data, charset);
                }

                return EncodeBase64Word(data, charset);
            }

            // Per-character folding only understands UTF-8 byte sequences. For any other charset,
            // the Single helpers build one quoted-printable word, or Base64 words that keep a
            // byte above 127 with the byte after it.
            bool blSingleLine = String.Compare(charset, "utf-8", true) == 0;

            if (headerEncoding == HeaderEncodingType.EncodingQuotedPrintable)
            {
                if (blSingleLine)
                {
                    return EncodeQuotedPrintableFolded(headerLength, data, data.Length).zdyttkdf();
                }
                else
                {
                    return EncodeQuotedPrintableSingle(headerLength, data, data.Length, charset).zdyttkdf();
                }
            }
            else
            {
                if (blSingleLine)
                {
                    return EncodeBase64Folded(headerLength, data, data.Length).zdyttkdf();
                }
                else
                {
                    return EncodeBase64Single(headerLength, data, data.Length, charset).zdyttkdf();
                }
            }
        }

        /// <summary>
        /// Encode one Unicode string using the specified charset and encoding.
        /// </summary>
        /// <param name="headerLength">Length of header name</param>
        /// <param name="value">The String to encode.</param>
        /// <param name="charset">The charset after encoding</param>
        /// <param name="headerEncoding">Encoding type</param>
        /// <returns></returns>
        public static byte[] EncodeFolded(int headerLength, string value, string charset = "utf-8", HeaderEncodingType headerEncoding = HeaderEncodingType.EncodingAuto, bool encodeWord = true)
        {
            // The value is converted with the named charset before any check, so an unknown
            // charset throws even when headerEncoding is EncodingNone.
            return EncodeFoldedBytes(headerLength, System.Text.Encoding.GetEncoding(charset).GetBytes(value), charset, headerEncoding, encodeWord);
        }
        #endregion

        #region private

        /// <summary>
        /// Builds one quoted-printable word over all of data, labelled with charset. No CR LF TAB
        /// separators are added, so the whole value stays in a single word.
        /// </summary>
        private static zdtyiwaq EncodeQuotedPrintableSingle(int headerLength, byte[] data, int dataLength, string charset)
        {
            zdtyiwar result = new zdtyiwar();
            byte[] resetState = GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
            result.zbjnvkfq(resetState);
            result.zbjnvkfo(zdtyiwbp.zenbrruh(data, 0, data.Length));
            result.zbjnvkfq(EncodedWordSuffix);
            zdtyiwaq encodedWord = result.zbjnvkfs();

            return encodedWord;
        }

        /// <summary>
        /// Folds UTF-8 data into several Q words. GetUtf8CharLength gives each character's byte
        /// count and GetQuotedPrintableLength its encoded size. Raw bytes collect in tempBuffer
        /// while the running size stays below condLength. When the next character would not fit,
        /// the collected bytes become one word, CR LF TAB is added and the same character is tried
        /// again, so characters are never split across words.
        /// </summary>
        private static zdtyiwaq EncodeQuotedPrintableFolded(int headerLength, byte[] data, int dataLength)
        {
            zdtyiwar target = new zdtyiwar();

            int pos = 0;
            int endpos = pos + dataLength;
            // Each character adds at least as much to curPos as to tempLength, and copying happens
            // only while curPos stays below condLength, so the 74-byte tempBuffer is never
            // overrun.
            int lineLength = 72;
            byte[] tempBuffer = new byte[lineLength + 2];

            // Reset B or Q 
            byte[] resetState = GetEncodedWordPrefix("utf-8", HeaderEncodingType.EncodingQuotedPrintable);
            // '=?utf-8?Q?' is 10 bytes and '?=' is 2, so resetLength is 12. With headerLength 9,
            // the first line allows 72 - 9 - 12 - 2 = 49 encoded bytes; later lines allow 72 - 12
            // - 3 = 57.
            int resetLength = resetState.Length + EncodedWordSuffix.Length;

            // condition for result output
            int condLength = lineLength - headerLength - resetLength - 2;
            int curPos = 0;
            int tempLength = 0;

            while (pos < endpos)
            {
                // A continuation byte or invalid lead byte counts as one byte, so malformed input
                // still moves forward.
                int utfLength = GetUtf8CharLength(data[pos]);
                int qpLength = GetQuotedPrintableLength(data, pos, utfLength);

                // The test runs before copying, so a character is added only when all of its
                // encoded bytes fit. The raw bytes are copied, but curPos grows by the encoded
                // size.
                if (curPos + qpLength < condLength)
                {
                    // The pos < endpos guard stops a sequence cut short at the end of data from
                    // being copied past the last byte.
                    while (utfLength-- > 0 && pos < endpos)
                    {
                        tempBuffer[tempLength++] = data[pos++];
                    }
                    curPos += qpLength;
                    continue;
                }

                // output the aged string
                target.zbjnvkfq(resetState);
                target.zbjnvkfo(zdtyiwbp.zenbrruh(tempBuffer, 0, tempLength));
                target.zbjnvkfq(EncodedWordSuffix);
                target.zbjnvkfq(FoldingWhitespace);
                // From now on the header name no longer counts against the line, but the three
                // folding bytes do.
                condLength = lineLength - resetLength - FoldingWhitespace.Length;
                curPos = 0;
                tempLength = 0;
            }

            // output the remaining bytes
            if (tempLength > 0)
            {
                // Whatever is left becomes the last word, with no folding bytes after it.
                target.zbjnvkfq(resetState);
                target.zbjnvkfo(zdtyiwbp.zenbrruh(tempBuffer, 0, tempLength));
                target.zbjnvkfq(EncodedWordSuffix);
            }

            return target.zbjnvkfs();
        }

        /// <summary>
        /// Counts the encoded size of count bytes starting at offset. Printable ASCII other than
        /// '=' and '?' counts 1. '=' (61), '?' (63), control bytes and bytes above 126 count 3, the
        /// size of an =XX escape. For example, two bytes above 127 count 6 and 'a?' counts 4.
        /// </summary>
        private static int GetQuotedPrintableLength(byte[] data, int offset, int count)
        {
            int qpLength = 0;
            int pos = offset + count;

            while (offset < pos)
            {
                byte ch = data[offset++];
                switch (ch)
                {
                    case (byte)63:
                        qpLength += 3;
                        break;
                    default:
                        if ((ch >= 32 && ch <= 60) ||(ch >= 62 && ch <= 126))
                        {
                            qpLength++;
                        }
                        else
                        {
                            qpLength += 3;
                        }

                        break;
                }
            }

            return qpLength;
        }

        /// <summary>
        /// Folds data in a charset other than UTF-8 into several B words labelled with charset.
        /// GetDoubleByteCharLength takes any byte above 127 together with the byte after it, so
        /// such a pair is never split between words. As in the UTF-8 helper, a character that does
        /// not fit is retried after the flush. Here curPos counts raw bytes, and the Base64 size is
        /// computed from it.
        /// </summary>
        private static zdtyiwaq EncodeBase64Single(int headerLength, byte[] data, int dataLength, string charset)
        {
            zdtyiwar target = new zdtyiwar();

            int pos = 0;
            int endpos = pos + dataLength;

            int lineLength = 72;

            // For 'gb2312' the prefix '=?gb2312?B?' is 11 bytes, so resetLength is 13. With
            // headerLength 9, the first line allows 72 - 9 - 13 - 2 = 48 Base64 characters.
            byte[] resetState = GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingBase64);
            int resetLength = resetState.Length + EncodedWordSuffix.Length;

            // condition for result output
            int condLength = lineLength - headerLength - resetLength - 2;

            byte[] tempBuffer = new byte[lineLength + 2];

            int curPos = 0;

            while (pos < endpos)
            {
                // (curPos + charLength + 2) / 3 * 4 is the Base64 length after adding the
                // character, rounded up to whole 4-character groups. With 30 bytes collected and a
                // 2-byte character, 34 / 3 = 11 groups, or 44 characters, which is below 48, so
                // the character is taken.
                int charLength = GetDoubleByteCharLength(data[pos]);

                // Each encoded word holds only whole characters, so a fold never falls inside
                // one.
                if ((curPos + charLength + 2) / 3 * 4 < condLength)
                {
                    // The pos < endpos guard keeps a lead byte at the very end of data from
                    // pulling in a byte that is not there.
                    while (charLength-- > 0 && pos < endpos)
                    {
                        tempBuffer[curPos++] = data[pos++];
                    }
                }
                else
                {
                    // The flushed word ends with CR LF TAB; the character that did not fit stays
                    // at pos for the next word.
                    target.zbjnvkfq(resetState);
                    target.zbjnvkfo(zdtyiwbn.zpnufgpa(tempBuffer, 0, curPos, false, 76));
                    target.zbjnvkfq(EncodedWordSuffix);
                    target.zbjnvkfq(FoldingWhitespace);
                    // After the first fold each line starts with the TAB, so with the same prefix
                    // the budget becomes 72 - 13 - 3 = 56.
                    condLength = lineLength - resetLength - FoldingWhitespace.Length;
                    curPos = 0;
                }
            }

            // Leftover bytes form the last word, with nothing after it.
            if (curPos > 0)
            {
                target.zbjnvkfq(resetState);
                target.zbjnvkfo(zdtyiwbn.zpnufgpa(tempBuffer, 0, curPos, false, 76));
                target.zbjnvkfq(EncodedWordSuffix);
            }

            return target.zbjnvkfs();
        }

        /// <summary>
        /// Same folding as EncodeBase64Single, but GetUtf8CharLength measures each character, so a
        /// multibyte UTF-8 sequence stays within one word. The label is always utf-8.
        /// </summary>
        private static zdtyiwaq EncodeBase64Folded(int headerLength, byte[] data, int dataLength)
        {
            zdtyiwar target = new zdtyiwar();

            int pos = 0;
            int endpos = pos + dataLength;

            int lineLength = 72;

            // Reset B or Q 
            byte[] resetState = GetEncodedWordPrefix("utf-8", HeaderEncodingType.EncodingBase64);
            // '=?utf-8?B?' plus '?=' makes resetLength 12. With headerLength 9, the first line
            // allows 72 - 9 - 12 - 2 = 49 Base64 characters and later lines allow 57.
            int resetLength = resetState.Length + EncodedWordSuffix.Length;

            // condition for result output
            int condLength = lineLength - headerLength - resetLength - 2;

            byte[] tempBuffer = new byte[lineLength + 2];

            int curPos = 0;

            while (pos < endpos)
            {
                int utfLength = GetUtf8CharLength(data[pos]);

                // Example: 36 bytes collected plus a 3-byte character give (36 + 3 + 2) / 3 * 4 =
                // 13 * 4 = 52. That is not below 49, so the word is flushed first.
                if ((curPos + utfLength + 2) / 3 * 4 < condLength)
                {
                    while (utfLength-- > 0 && pos < endpos)
                    {
                        tempBuffer[curPos++] = data[pos++];
                    }
                }
                else
                {
                    target.zbjnvkfq(resetState);
                    target.zbjnvkfo(zdtyiwbn.zpnufgpa(tempBuffer, 0, curPos, false, 76));
                    target.zbjnvkfq(EncodedWordSuffix);
                    target.zbjnvkfq(FoldingWhitespace);
                    condLength = lineLength - resetLength - FoldingWhitespace.Length;
                    curPos = 0;
                }

            }

            // output the remaining bytes.
            if (curPos > 0)
            {
                target.zbjnvkfq(resetState);
                target.zbjnvkfo(zdtyiwbn.zpnufgpa(tempBuffer, 0, curPos, false, 76));
                target.zbjnvkfq(EncodedWordSuffix);
            }

            return target.zbjnvkfs();
        }

        /// <summary>
        /// Returns true when the value plus the header name and two more bytes would exceed 76
        /// bytes, or when any byte is a control byte or above 126. Tab counts as a control byte
        /// here, so a value containing one always needs encoding.
        /// </summary>
        private static bool NeedsEncoding(int headerLength, byte[] data)
        {
            if ((data.Length + headerLength) + 2 > 76)
            {
                return true;
            }

            for (int i = 0; i < data.Length; i++)
            {
                byte utfcode = data[i];

                if (utfcode < 32 || utfcode > 126)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds '=?charset?B?' or '=?charset?Q?' as UTF-8 bytes, and throws ArgumentException for
        /// any other type. The charset text is copied as given, so 'UTF-8' keeps its upper case in
        /// the label.
        /// </summary>
        private static byte[] GetEncodedWordPrefix(string charset, HeaderEncodingType headerEncoding)
        {
            if (headerEncoding != HeaderEncodingType.EncodingBase64
                    && headerEncoding != HeaderEncodingType.EncodingQuotedPrintable)
            {
                throw new ArgumentException("Header encoding should be base64 or quoted-printable.", "headerEncoding");
            }

            string resetState = String.Format("=?{0}?{1}?", charset,
                                    headerEncoding == HeaderEncodingType.EncodingBase64 ? "B" : "Q");

            return System.Text.Encoding.UTF8.GetBytes(resetState);
        }
                
        /// <summary>
        /// Treats any byte above 127 as the first byte of a two-byte character and every other byte
        /// as one; the byte that follows is not checked.
        /// </summary>
        private static int GetDoubleByteCharLength(byte value)
        {
            return ((value > 127) ? 2 : 1);
        }

        /// <summary>
        /// Reads the length of a UTF-8 sequence from the high bits of its lead byte: 0xE4 &gt;&gt;
        /// 4 is 0xE, so it starts a 3-byte sequence. Continuation bytes (10xxxxxx), 0xFE and 0xFF
        /// match no pattern and fall through to 1. The 5- and 6-byte forms are still recognised.
        /// </summary>
        private static int GetUtf8CharLength(byte value)
        {
            int utfLength = 1;

            // 0xxxxxxx (ascii)
            if (value <= 127)
            {
                return 1;
            }

            // 110xxxxx
            if ((byte)(value >> 5) == (byte)(0x6))
            {
                return 2;
            }

            // 1110xxxx
            int nValue = value >> 4;
            if ((byte)nValue == (byte)(0xE))
            {
                return 3;
            }

            // 11110xxx
            nValue = value >> 3;
            if ((byte)nValue == ((byte)0x1E))
            {
                return 4;
            }

            // 111110xx
            nValue = value >> 2;
            if ((byte)nValue == ((byte)0x3E))
            {
                return 5;
            }

            // 1111110x
            nValue = value >> 1;
            if ((byte)nValue == ((byte)0x7E))
            {
                return 6;
            }

            return utfLength;
        }
       

        #endregion

        #region decode

        /// <summary>
        /// Turns the string back into bytes with charset, then decodes those bytes. Null or empty
        /// input returns an empty string and an empty resultCharset. A charset that GetEncoding
        /// rejects, null included, is replaced by utf-8 both for this conversion and for
        /// DecodeBytes.
        /// </summary>
        public static string DecodeText(string value, string charset, out string resultCharset)
        {
            if (string.IsNullOrEmpty(value))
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


            byte[] bytes = enc.GetBytes(value);

            return DecodeBytes(bytes, 0, bytes.Length, charset, out resultCharset);
        }

        /// <summary>
        /// Decodes count bytes from start. After UnfoldLines, plain text and decoded word bytes go
        /// into decodedBytes, which becomes text only when plain text arrives, the charset changes
        /// or the end is reached. Consecutive words in one charset are therefore converted
        /// together, so a character whose bytes span two words comes out whole. resultCharset
        /// receives the charset in force at the end.
        /// </summary>
        public static string DecodeBytes(byte[] data, Int32 start, Int32 count, string charset, out string resultCharset)
        {
            zdtyiwaq unparsedBytes = UnfoldLines(data, start, count);
            zdtyiwar decodedBytes = new zdtyiwar();
            StringBuilder result = new StringBuilder();
            int offset = 0;

            // An unknown charset falls back to UTF-8 and the name becomes utf-8, so later
            // comparisons in SwitchCharset use that name.
            System.Text.Encoding enc = Encoding.UTF8;
            try
            {
                enc = Encoding.GetEncoding(charset);
            }
            catch
            {
                charset = "utf-8";
            }

            int begin = 0;
            while ((offset = unparsedBytes.zdyttkco("=?", begin)) != -1)
            {
                // Plain text before an encoded word is decoded with the current encoding and
                // flushed right away. Whitespace alone between two encoded words is ignored.
                if (offset > begin && !(begin > 0 && IsWhitespaceOnly(unparsedBytes, begin, offset)))
                {
                    // Pending bytes from earlier words are still in decodedBytes, so they are
                    // converted together with this plain text under the current encoding.
                    decodedBytes.zbjnvkfo(unparsedBytes.zdyttkde(begin, offset - begin));
                    byte[] data1 = decodedBytes.zbjnvkfs().zsfcdxry;
                    result.Append(enc.GetString(data1, 0, data1.Length));
                    decodedBytes.zbjnvkfv();
                }

                begin = offset;

                // Encoded word form may be like:
                // =?iso-2022-jp?B?xxxxxx?=
                // =?GB2312?Q?xx_xxxData?=

                // Find the end of the charset
                offset = unparsedBytes.zdyttkco("?", begin + 2);
                // Skipping past the second '?' before searching for '?=' matters when the payload
                // starts with '='. In '=?utf-8?Q?=C3=A9?=', a search from the charset's end would
                // stop at the '?=' right after Q.
                if (offset != -1)
                {
                    int end = offset + 1;

                    // Find the end of the encoding type
                    offset = unparsedBytes.zdyttkco("?", end);
                    // If the second '?' is missing, the '?=' search starts just after the charset.
                    if (offset != -1) end = offset + 1;

                    // Find the ending
                    offset = unparsedBytes.zdyttkco("?=", end);
                }

                // The word excludes its closing '?='. When a marker is missing, offset is -1, so
                // the word takes everything from begin and begin moves to zsfcdxrx.
                zdtyiwaq encodedWord = offset != -1 ? unparsedBytes.zdyttkde(begin, offset - begin) : unparsedBytes.zdyttkdd(begin);
                begin = offset != -1 ? offset + 2 : unparsedBytes.zsfcdxrx;

                // SwitchCharset runs before the new bytes are added, so pending bytes of the old
                // charset are converted with the old encoding.
                zdtyiwaq decodedWord = DecodeEncodedWord(encodedWord, out string wordCharset);
                SwitchCharset(ref enc, ref charset, result, decodedBytes, wordCharset);
                decodedBytes.zbjnvkfo(decodedWord);
            }

            // Text after the last word also goes through DecodeEncodedWord. Text without two '?'
            // comes back unchanged with an empty charset, so it joins the pending bytes under the
            // current encoding.
            if (begin < unparsedBytes.zsfcdxrx)
            {
                zdtyiwaq sourceBytes = DecodeEncodedWord(unparsedBytes.zdyttkdd(begin), out string wordCharset);
                SwitchCharset(ref enc, ref charset, result, decodedBytes, wordCharset);
                decodedBytes.zbjnvkfo(sourceBytes);
            }

            // Final flush of whatever is still pending.
            if (decodedBytes.zroiouvo > 0)
            {
                byte[] data2 = decodedBytes.zbjnvkfs().zsfcdxry;
                result.Append(enc.GetString(data2, 0, data2.Length));
            }

            resultCharset = charset;
            return result.ToString();
        }

        /// <summary>
        /// Checks the half-open range [start, end) for spaces and tabs only, so CR or LF counts as
        /// content.
        /// </summary>
        private static bool IsWhitespaceOnly(zdtyiwaq bytes, int start, int end)
        {
            for (int i = start; i < end; i++)
            {
                if (bytes[i] != ' ' && bytes[i] != '\t')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// When a word names a different charset (compared case-insensitively, with empty names
        /// ignored), the pending bytes are first converted with the old encoding and cleared. If
        /// GetEncoding then rejects the new name, the flush has still happened, but encoding and
        /// charset stay as they were.
        /// </summary>
        private static void SwitchCharset(ref Encoding encoding, ref string charset, StringBuilder result, zdtyiwar pendingBytes, string newCharset)
        {
            if (!string.IsNullOrEmpty(newCharset) && String.Compare(newCharset, charset, true) != 0)
            {
                byte[] data = pendingBytes.zbjnvkfs().zsfcdxry;
                result.Append(encoding.GetString(data, 0, data.Length));
                pendingBytes.zbjnvkfv();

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
        /// Takes a word without its '?=' end, such as '=?gb2312?Q?abc'. The first '?' is at 1 and
        /// the second at 8, so charset is 'gb2312'; the letter is at 9, the '?' at 10 passes the
        /// check, and the 3 bytes from 11 are decoded. Input lacking either '?' is returned as is
        /// with an empty charset. B or Q in either case picks the decoder; any other letter returns
        /// the bytes after it undecoded.
        /// </summary>
        private static zdtyiwaq DecodeEncodedWord(zdtyiwaq encodedWord, out string charset)
        {
            int begin = 0;
            int offset = 0;
            charset = "";

            // Find the charset =?charset?B/Q?xxx
            if (((offset = encodedWord.zdyttkcu((byte)'?', begin)) == -1))
            {
                return encodedWord;
            }

            begin = offset + 1;

            if (((offset = encodedWord.zdyttkcu((byte)'?', begin)) == -1))
            {
                return encodedWord;
            }

            charset = encodedWord.zdyttkde(begin, offset - begin).ToString();

            // B: Base64, Q: Quoted-Printable
            begin = offset + 1;
            // Fewer than two bytes after the charset leave no room for the letter and its '?'.
            if (encodedWord.zsfcdxrx - begin < 2)
            {
                // Suspicious format
                return encodedWord;
            }

            if (encodedWord[begin + 1] != '?')
            {
                return encodedWord;
            }

            // Convert the encoding-chars to string
            if (encodedWord[begin] == 'b' || encodedWord[begin] == 'B')
            {
                return zdtyiwbn.zpnufgpk(encodedWord.zsfcdxry, begin + 2, (encodedWord.zsfcdxrx - begin - 2));
            }
            else if (encodedWord[begin] == 'q' || encodedWord[begin] == 'Q')
            {
                return zdtyiwbp.zenbrrut(encodedWord.zsfcdxry, begin + 2, (encodedWord.zsfcdxrx - begin - 2));
            }

            return encodedWord.zdyttkdd(begin + 2);
        }

        /// <summary>
        /// Splits the bytes at byte 10 and rejoins the lines, each passed through zdyttkbz, into
        /// one zdtyiwaq. Example: the lines 'Subject: =?utf-8?B?xxxx' and 'yyyy?=' contain '=?' and
        /// '?=' respectively, so they are joined with no space and the word stays in one piece for
        /// the '?=' search.
        /// </summary>
        private static zdtyiwaq UnfoldLines(byte[] data, Int32 start, Int32 count)
        {
            zdtyiwaq[] lines = new zdtyiwaq(data, start, count).zdyttkbi(10, true);
            if (lines.Length == 0)
            {
                return new zdtyiwaq();
            }

            zdtyiwar result = new zdtyiwar();
            // The last line is appended after the loop, so no separator follows it.
            for (int i = 0; i < lines.Length - 1; i++)
            {
                zdtyiwaq chLine = lines[i].zdyttkbz();

                result.zbjnvkfo(chLine);

                // No space is inserted between an encoded word and a next line that continues or
                // holds one, nor before a line holding an encoded word. Other lines are joined with
                // a single space.
                if (chLine.zdyttkcm("=?") != -1 && lines[i + 1].zdyttkcm("?=") != -1)
                {
                    continue;
                }

                if (lines[i + 1].zdyttkcm("=?") != -1)
                {
                    continue;
                }

                result.zbjnvkfr((byte)' ');
            }
            result.zbjnvkfo(lines[lines.Length - 1].zdyttkbz());
            return result.zbjnvkfs();
        }
        #endregion
    }
}
