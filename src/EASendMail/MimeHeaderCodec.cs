/*
 * Turns mail header values into RFC 2047 encoded words and back. EncodeHeader, EncodeHeaderBytes
 * and EncodeHeaderValue first decide whether a value needs encoding at all. They then emit one
 * "=?charset?B?...?=" or "=?charset?Q?...?=" word or, when EncodeHeaderValue folds, several words
 * cut on character boundaries and joined by CRLF plus tab to fit 72-byte lines. For decoding,
 * DecodeHeader turns text into bytes and DecodeHeaderBytes unfolds the lines and passes each word
 * to DecodeEncodedWord. It keeps the raw bytes of consecutive words in one buffer, which
 * SwitchCharset turns into text when the charset changes. All methods are static.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal sealed class MimeHeaderCodec
    {

        private enum DecodeState
        {
           Start,
           Charset,
           Encoding,
           Text,
        };

        /// <summary>
        /// Turns the text into bytes with the named charset, then wraps them as one Base64 word
        /// whose header names that same charset; GetEncoding throws for a name it does not know.
        /// </summary>
        public static byte[] EncodeBase64String(String text, String charset = "utf-8")
        {

            byte[] data = System.Text.Encoding.GetEncoding(charset).GetBytes(text);

            return EncodeBase64(data, charset);

        }

        // 
        // string to Base64 encoding
        // 
        public static byte[] EncodeBase64(byte[] data, String charset = "utf-8")
        {

            // The word is built in order as header, then the output of zwcymdsv.zkjyfirs over all
            // of data, then "?="; no folding is done here, folded output comes from
            // EncodeHeaderValue.
            byte[] header = GetEncodedWordHeader(charset, HeaderEncodingType.EncodingBase64);

            zwcymdrz mem = new zwcymdrz();

            mem.zxavmrcl(header);
            mem.zxavmrcj(zwcymdsv.zkjyfirs(data, 0, data.Length, false, 76));
            mem.zxavmrcl(EncodedWordEnd);

            return mem.zxavmrcn().zvnkelle();


        }

        /// <summary>
        /// Same as EncodeBase64String but with the Q form: the charset both produces the bytes and
        /// is named in the word header.
        /// </summary>
        public static byte[] EncodeQuotedPrintableString(String text, String charset = "utf-8")
        {

            byte[] data = System.Text.Encoding.GetEncoding(charset).GetBytes(text);

            return EncodeQuotedPrintable(data, charset);

        }

        // 
        // string to Quoted-Printable encoding
        // 
        public static byte[] EncodeQuotedPrintable(byte[] data, String charset = "utf-8")
        {

            // Built like EncodeBase64, with header "=?charset?Q?" and the body from
            // zwcymdsx.zphhofll over the whole array.
            byte[] header = GetEncodedWordHeader(charset, HeaderEncodingType.EncodingQuotedPrintable);

            zwcymdrz mem = new zwcymdrz();

            mem.zxavmrcl(header);
            mem.zxavmrcj(zwcymdsx.zphhofll(data, 0, data.Length));
            mem.zxavmrcl(EncodedWordEnd);

            return mem.zxavmrcn().zvnkelle();


        }

        // encode mail header

        public static String EncodeHeader(String value, String charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            // UTF-8 stays in use for iso-2022-jp (compared case-insensitively) and whenever
            // GetEncoding throws, while the word header still names the charset that was passed.
            Encoding valueEncoding = System.Text.Encoding.UTF8;

            try
            {
                if (String.Compare(charset, "iso-2022-jp", true) != 0)
                    valueEncoding = System.Text.Encoding.GetEncoding(charset);
            }
            catch { }

            byte[] encData = EncodeHeaderBytes(valueEncoding.GetBytes(value), charset, encodingType);

            // The result is always pure ASCII (encoded words) or the unchanged value's bytes, so
            // reading it back as UTF-8, or the unchanged bytes with their own charset, gives the
            // header text.
            return (encodingType == HeaderEncodingType.EncodingNone ? valueEncoding : System.Text.Encoding.UTF8).GetString(encData, 0, encData.Length);
        }

        // encode mail header (byte version)

        public static byte[] EncodeHeaderBytes(byte[] value, String charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {

            // Decides in this order: None, null or empty returns at once (null becomes an empty
            // array); Auto returns the value untouched when NeedsEncoding finds it short plain
            // ASCII; QuotedPrintable gives a Q word; anything else, including Auto that needs
            // encoding, gives a Base64 word.
            HeaderEncodingType headerEncodingType = encodingType;

            if (headerEncodingType == HeaderEncodingType.EncodingNone || value == null || value.Length == 0)
                return (value != null) ? value : new byte[0];

            if (headerEncodingType == HeaderEncodingType.EncodingAuto)
            {
                // A name length of 0 means only the value counts toward the 76-byte limit: a
                // 74-byte ASCII value gives 74+0+2 = 76 and is returned as is.
                if (!NeedsEncoding(0, value))
                    return value;
            }

            if (headerEncodingType == HeaderEncodingType.EncodingQuotedPrintable)
                return EncodeQuotedPrintable(value, charset);

            return EncodeBase64(value, charset);

        }

        /// <summary>
        /// Like EncodeHeaderBytes, but nameLength, the length of the header name already on the
        /// line, counts toward both the need-to-encode test and the room left on the first folded
        /// line.
        /// </summary>
        public static byte[] EncodeHeaderValue(int nameLength, byte[] value, String charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool fold = true)
        {

            HeaderEncodingType headerEncodingType = encodingType;

            if (headerEncodingType == HeaderEncodingType.EncodingNone || value == null || value.Length == 0)
                return (value != null) ? value : new byte[0];

            if (headerEncodingType == HeaderEncodingType.EncodingAuto)
            {
                if (!NeedsEncoding(nameLength, value))
                    return value;
            }

            // Without folding the result is one word, the same as EncodeHeaderBytes would give.
            if (!fold)
            {
                if (headerEncodingType == HeaderEncodingType.EncodingQuotedPrintable)
                    return EncodeQuotedPrintable(value, charset);

                return EncodeBase64(value, charset);
            }

            // Only the name "utf-8", in any case, takes the paths that split on UTF-8 lead bytes;
            // any other name, "utf8" included, is split by the two-byte rule of
            // GetDoubleByteCharLength or, for Q, emitted as one word.
            bool isUtf8 = String.Compare(charset, "utf-8", true) == 0;

            if (headerEncodingType == HeaderEncodingType.EncodingQuotedPrintable)
            {
                if (!isUtf8)
                    return EncodeQuotedPrintableWord(nameLength, value, value.Length, charset).zvnkelle();
                else
                    return EncodeQuotedPrintableUtf8(nameLength, value, value.Length).zvnkelle();
            }
            else
            {
                if (!isUtf8)
                    return EncodeBase64Folded(nameLength, value, value.Length, charset).zvnkelle();
                else
                    return EncodeBase64Utf8(nameLength, value, value.Length).zvnkelle();
            }


        }

        /// <summary>
        /// Converts with the named charset and hands off to EncodeHeaderValue; unlike EncodeHeader
        /// there is no UTF-8 fallback, so an unknown charset name makes GetEncoding throw.
        /// </summary>
        public static byte[] EncodeHeaderValueString(int nameLength, String value, String charset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool fold = true)
        {

            return EncodeHeaderValue(nameLength, System.Text.Encoding.GetEncoding(charset).GetBytes(value), charset, encodingType, fold);

        }


        /// <summary>
        /// Emits the whole of value as one Q word with no folding, built like
        /// EncodeQuotedPrintable.
        /// </summary>
        private static zwcymdry EncodeQuotedPrintableWord(int nameLength, byte[] value, int length, String charset)
        {

            zwcymdrz mem = new zwcymdrz();

            byte[] header = GetEncodedWordHeader(charset, HeaderEncodingType.EncodingQuotedPrintable);

            mem.zxavmrcl(header);
            mem.zxavmrcj(zwcymdsx.zphhofll(value, 0, value.Length));
            mem.zxavmrcl(EncodedWordEnd);

            zwcymdry buf = mem.zxavmrcn();

            return buf;

        }

        /// <summary>
        /// Folds a UTF-8 value into Q words: bytes of whole characters gather in tmpByteArray while
        /// each character's Q size from GetQuotedPrintableLength adds up in encodedLen, and when
        /// the next character would reach linelen the gathered bytes are written as a word followed
        /// by CRLF and tab.
        /// </summary>
        private static zwcymdry EncodeQuotedPrintableUtf8(int nameLength, byte[] text, int length)
        {

            int iStart = 0;

            int len = iStart + length;

            // Each buffered byte adds at least one to encodedLen, so with a non-negative
            // nameLength the buffer holds fewer than linelen bytes and fits in its 74 bytes.
            int num = 72;

            byte[] tmpByteArray = new byte[num + 2];

            byte[] lpszHeader = GetEncodedWordHeader("utf-8", HeaderEncodingType.EncodingQuotedPrintable);

            int overhead = lpszHeader.Length + EncodedWordEnd.Length;

            // With the 10-byte header "=?utf-8?Q?" and the 2-byte end the overhead is 12, so a
            // nameLength of 9 leaves 72-9-12-2 = 49 encoded bytes on the first line.
            int linelen = num - nameLength - overhead - 2;

            int encodedLen = 0;
            int nTmpIndex = 0;

            zwcymdrz mem = new zwcymdrz();

            int i = iStart;

            while (i < len)
            {
                int charLen = GetUtf8CharLength(text[i]);
                int charEncodedLen = GetQuotedPrintableLength(text, i, charLen);

                // The loop repeats without advancing i, so the same character starts the next word
                // and no character is split across two words.
                if (encodedLen + charEncodedLen >= linelen)
                {
                    mem.zxavmrcl(lpszHeader);
                    mem.zxavmrcj(zwcymdsx.zphhofll(tmpByteArray, 0, nTmpIndex));
                    mem.zxavmrcl(EncodedWordEnd);
                    mem.zxavmrcl(FoldingWhiteSpace);

                    // Continuation lines have no header name but start with the 3-byte CRLF plus
                    // tab, so they get 72-12-3 = 57.
                    linelen = num - overhead - FoldingWhiteSpace.Length;
                    encodedLen = 0;
                    nTmpIndex = 0;

                    continue;
                }

                for (int n = 0; n < charLen && i < len; n++)
                {
                    tmpByteArray[nTmpIndex++] = text[i++];
                }

                encodedLen += charEncodedLen;
            }

            // The last word gets no folding white space after it.
            if (nTmpIndex > 0)
            {
                mem.zxavmrcl(lpszHeader);
                mem.zxavmrcj(zwcymdsx.zphhofll(tmpByteArray, 0, nTmpIndex));
                mem.zxavmrcl(EncodedWordEnd);
            }


            return mem.zxavmrcn();

        }


        /// <summary>
        /// Printable ASCII from 32 to 126 costs 1 byte, except '=' (61) and '?', which, like
        /// control and 8-bit bytes, cost the 3 bytes of an =XX escape; "a?é" in UTF-8 costs 1+3+3+3
        /// = 10.
        /// </summary>
        private static int GetQuotedPrintableLength(byte[] text, int start, int count)
        {

            int total = 0;
            int end = start + count;

            while (start < end)
            {
                byte c = text[start++];

                if (c == '?')
                    total += 3;
                else if ((c >= 32 && c <= 60) || (c >= 62 && c <= 126))
                    total++;
                else
                    total += 3;
            }

            return total;

        }


        /// <summary>
        /// Like the UTF-8 path, the value is split into Base64 words of whole characters (as
        /// measured by GetDoubleByteCharLength), so a fold never lands inside an encoded word.
        /// </summary>
        private static zwcymdry EncodeBase64Folded(int nameLength, byte[] value, int length, String charset)
        {

            int iStart = 0;

            int len = iStart + length;

            int lineSize = 72;

            byte[] tmpByteArray = new byte[lineSize + 2];

            byte[] header = GetEncodedWordHeader(charset, HeaderEncodingType.EncodingBase64);

            int overhead = header.Length + EncodedWordEnd.Length;

            // The overhead is the charset length plus 7, so "gb2312" gives 13 and, with nameLength
            // 9, a first-line limit of 72-9-13-2 = 48.
            int linelen = lineSize - nameLength - overhead - 2;

            int dest = 0;

            zwcymdrz mem = new zwcymdrz();

            int i = iStart;

            while (i < len)
            {
                int charLen = GetDoubleByteCharLength(value[i]);

                // This is the Base64 length of the buffered bytes plus the next character: with
                // dest 34 and a 2-byte character, (34+2+2)/3*4 = 48 reaches a limit of 48, so the
                // buffer is written out first.
                if (((dest + charLen + 2) / 3 * 4) >= linelen)
                {
                    mem.zxavmrcl(header);
                    mem.zxavmrcj(zwcymdsv.zkjyfirs(tmpByteArray, 0, dest, false, 76));
                    mem.zxavmrcl(EncodedWordEnd);
                    mem.zxavmrcl(FoldingWhiteSpace);

                    // Continuation lines lose the 3-byte CRLF plus tab instead of the name and its
                    // two bytes.
                    linelen = lineSize - overhead - FoldingWhiteSpace.Length;
                    dest = 0;

                    continue;
                }

                for (int n = 0; n < charLen && i < len; n++)
                {
                    tmpByteArray[dest++] = value[i++];
                }
            }

            if (dest > 0)
            {
                mem.zxavmrcl(header);
                mem.zxavmrcj(zwcymdsv.zkjyfirs(tmpByteArray, 0, dest, false, 76));
                mem.zxavmrcl(EncodedWordEnd);
            }

            return mem.zxavmrcn();
        }

        /// <summary>
        /// Same folding as EncodeBase64Folded, but characters are measured with GetUtf8CharLength
        /// and the header always names utf-8, giving an overhead of 12 and a first-line limit of 58
        /// minus nameLength.
        /// </summary>
        private static zwcymdry EncodeBase64Utf8(int nameLength, byte[] lpszText, int length)
        {

            int iStart = 0;

            int len = iStart + length;

            int lineSize = 72;

            byte[] tmpByteArray = new byte[lineSize + 2];

            byte[] lpszBase64Header = GetEncodedWordHeader("utf-8", HeaderEncodingType.EncodingBase64);

            int overhead = lpszBase64Header.Length + EncodedWordEnd.Length;

            int linelen = lineSize - nameLength - overhead - 2;

            int dest = 0;

            zwcymdrz mem = new zwcymdrz();

            int i = iStart;

            while (i < len)
            {
                // A stray continuation byte counts as one character, so malformed input is still
                // consumed byte by byte.
                int charLen = GetUtf8CharLength(lpszText[i]);

                if (((dest + charLen + 2) / 3 * 4) >= linelen)
                {
                    mem.zxavmrcl(lpszBase64Header);
                    mem.zxavmrcj(zwcymdsv.zkjyfirs(tmpByteArray, 0, dest, false, 76));
                    mem.zxavmrcl(EncodedWordEnd);
                    mem.zxavmrcl(FoldingWhiteSpace);

                    linelen = lineSize - overhead - FoldingWhiteSpace.Length;
                    dest = 0;

                    continue;
                }

                for (int n = 0; n < charLen && i < len; n++)
                {
                    tmpByteArray[dest++] = lpszText[i++];
                }
            }

            if (dest > 0)
            {
                mem.zxavmrcl(lpszBase64Header);
                mem.zxavmrcj(zwcymdsv.zkjyfirs(tmpByteArray, 0, dest, false, 76));
                mem.zxavmrcl(EncodedWordEnd);
            }

            return mem.zxavmrcn();

        }


        /// <summary>
        /// This function checks if the string is ASCII string and under 76 bytes.
        /// </summary>
        /// <param name="nameLength">Length of the header name before the value</param>
        /// <param name="text">String buffer</param>
        /// <returns>true - the string is not match RFC2822</returns>
        private static bool NeedsEncoding(int nameLength, byte[] text)
        {
            // A 70-byte value after a name length of 5 gives 70+5+2 = 77 > 76 and needs encoding
            // even if plain; otherwise any byte 0-31 or 127-255, tab included, forces encoding.
            if (text.Length + nameLength + 2 > 76)
            {
                return true;
            }

            for (int i = 0; i < text.Length; i++)
            {
                byte c = text[i];

                if (c <= 31)
                {
                    return true;
                }
                else if (c >= 127)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives, for example, "=?utf-8?B?" as UTF-8 bytes; Auto and None throw ArgumentException,
        /// so callers must resolve the encoding type first.
        /// </summary>
        private static byte[] GetEncodedWordHeader(String charset, HeaderEncodingType encodingType)
        {

            if (encodingType != HeaderEncodingType.EncodingBase64 && encodingType != HeaderEncodingType.EncodingQuotedPrintable)
                throw new ArgumentException("Invalidencodingtype", "encodingType");

            String header = String.Format("=?{0}?{1}?", charset, (encodingType == HeaderEncodingType.EncodingBase64) ? "B" : "Q");
            return System.Text.Encoding.UTF8.GetBytes(header);

        }

        /// <summary>
        /// The byte after a lead byte above 0x7F is taken along whatever its value.
        /// </summary>
        private static int GetDoubleByteCharLength(byte value)
        {

            if ((value) > 0x7F)
            {//multi
                return 2;
            }
            else
            {//ASCII
                return 1;
            }

        }

        /// <summary>
        /// Reads the length from the lead byte's high bits, e.g. 0xE4 &gt;&gt; 4 = 0x0E gives 3;
        /// continuation bytes (10xxxxxx), 0xFE and 0xFF match no pattern and count as 1.
        /// </summary>
        private static int GetUtf8CharLength(byte value)
        {

            if (value <= 0x7f)
            {
                return 1; // ASCII
            }

            if (value >> 5 == 0x06) // 110xxxxx
            {
                return 2;
            }

            if (value >> 4 == 0x0e) // 1110xxxx
            {
                return 3;
            }

            if (value >> 3 == 0x1e) // 11110xxx
            {
                return 4;
            }

            if (value >> 2 == 0x3e) // 111110xx
            {
                return 5;
            }

            if (value >> 1 == 0x7e) // 1111110x
            {
                return 6;
            }

            return 1;

        }


        /// <summary>
        /// Null or empty input returns "" with an empty resultCharset; otherwise the text becomes
        /// bytes in the charset, or in UTF-8 with charset set to "iso-2022-jp" when GetEncoding
        /// throws.
        /// </summary>
        public static String DecodeHeader(String value, String charset, out String resultCharset)
        {

            if (String.IsNullOrEmpty(value))
            {
                resultCharset = "";
                return "";
            }

            System.Text.Encoding srcEncoding = System.Text.Encoding.UTF8;

            try
            {
                srcEncoding = System.Text.Encoding.GetEncoding(charset);
            }
            catch
            {
                charset = "iso-2022-jp";
            }

            byte[] data = srcEncoding.GetBytes(value);

            return DecodeHeaderBytes(data, 0, data.Length, charset, out resultCharset);

        }


        /// <summary>
        /// Plain text and word bytes collect in membuf, which becomes text in the current encoding
        /// only when plain text arrives, the charset changes or input ends, so consecutive words in
        /// one charset decode as one byte run and a character split between them stays whole.
        /// </summary>
        public static String DecodeHeaderBytes(byte[] buffer, int start, int length, String charset, out String resultCharset)
        {
            zwcymdry tmpbuf = UnfoldHeader(buffer, start, length);

            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
            // base64 or quoted printable buffer
            zwcymdrz membuf = new zwcymdrz();

            System.Text.Encoding encoding = System.Text.Encoding.UTF8;

            try
            {
                encoding = System.Text.Encoding.GetEncoding(charset);
            }
            catch
            {
                charset = "iso-2022-jp";
            }

            int src = 0;
            int dest;

            // Find next encoded-word
            while ((dest = tmpbuf.zvnkelkn(MIME_WORD_START, src)) != -1)
            {
                // Text before a word is kept unless it is only spaces or tabs between two words;
                // bytes still held from the previous word are decoded together with it.
                if (dest > src && !(src > 0 && IsBlank(tmpbuf, src, dest))) // plain text before the encoded-word
                {
                    membuf.zxavmrcj(tmpbuf.zvnkelld(src, dest - src));

                    byte[] data = membuf.zxavmrcn().zmjxdiqu;
                    strBuilder.Append(encoding.GetString(data, 0, data.Length));
                    membuf.zxavmrcq();
                }

                src = dest;

                // Find ? after the charset
                dest = tmpbuf.zvnkelkn(MIME_WORD_SEPARATOR, src + 2);

                // Seeking "?=" only past the separators after the charset and the encoding letter
                // keeps a Q payload starting with "=", as in "=?utf-8?Q?=41?=", from ending at the
                // "?=" after the Q.
                if (dest != -1)
                {
                    int next = dest + 1;

                    // Find ? after the encoding
                    dest = tmpbuf.zvnkelkn(MIME_WORD_SEPARATOR, next);

                    if (dest != -1)
                        next = dest + 1;

                    // Find ?=
                    dest = tmpbuf.zvnkelkn(MIME_WORD_END, next);
                }

                // tmp runs from "=?" up to "?=", or, with no end marker, covers everything from
                // src on.
                zwcymdry tmp = (dest != -1) ? tmpbuf.zvnkelld(src, dest - src) : tmpbuf.zvnkellc(src);

                src = (dest != -1) ? dest + 2 : tmpbuf.zmjxdiqt;

                string localCharSet;

                zwcymdry outbuf = DecodeEncodedWord(tmp, out localCharSet);

                // A word naming another charset first flushes the bytes gathered under the old
                // one.
                SwitchCharset(ref encoding, ref charset, strBuilder, membuf, localCharSet);

                membuf.zxavmrcj(outbuf);
            }

            // Text after the last word also goes through DecodeEncodedWord; with no '?' it comes
            // back unchanged with an empty charset and is decoded in the current encoding.
            if (src < tmpbuf.zmjxdiqt)
            {
                string localCharSet;

                zwcymdry outbuf = DecodeEncodedWord(tmpbuf.zvnkellc(src), out localCharSet);

                SwitchCharset(ref encoding, ref charset, strBuilder, membuf, localCharSet);

                membuf.zxavmrcj(outbuf);
            }

            if (membuf.zirklboi > 0)
            {
                byte[] data = membuf.zxavmrcn().zmjxdiqu;
                strBuilder.Append(encoding.GetString(data, 0, data.Length));
            }

            // This is the charset of the last successful switch, or the one passed in
            // ("iso-2022-jp" after a failed lookup).
            resultCharset = charset;

            return strBuilder.ToString();

        }

        /// <summary>
        /// True when every byte from start up to end is a space or a tab.
        /// </summary>
        private static bool IsBlank(zwcymdry text, int start, int end)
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
        /// Acts only when newCharset is non-empty and differs ignoring case; the buffer is flushed
        /// even if the new name then fails in GetEncoding, leaving the old encoding and charset.
        /// </summary>
        private static void SwitchCharset(ref Encoding encoding, ref String charset, StringBuilder builder, zwcymdrz buffer, String newCharset)
        {
            if (!String.IsNullOrEmpty(newCharset) && String.Compare(newCharset, charset, true) != 0)
            {
                byte[] data = buffer.zxavmrcn().zmjxdiqu;

                builder.Append(encoding.GetString(data, 0, data.Length));

                buffer.zxavmrcq();


                try
                {
                    encoding = System.Text.Encoding.GetEncoding(newCharset);
                    charset = newCharset;
                }
                catch
                {
                }
            }
        }


        /// Decodes one MIME header encoded-word (rfc2047) and returns its charset.
        private static zwcymdry DecodeEncodedWord(zwcymdry buffer, out String charset)
        {

            // Expects "=?charset?X?payload" without "?=": "=?iso-8859-1?Q?abc" gives charset
            // "iso-8859-1" and passes "abc" to zwcymdsx.zphhoflx; with fewer than two '?' the
            // buffer returns as is and charset stays empty.
            charset = "";

            int start = 0;

            // Find first ?
            int end = buffer.zvnkelkt(63, start);

            if (end == -1)
            {
                // Not MIME header
                return buffer;
            }

            end++;

            start = end;

            // Find ? after the charset
            end = buffer.zvnkelkt(63, start);

            if (end == -1)
            {
                // Not MIME header
                return buffer;
            }

            charset = buffer.zvnkelld(start, end - start).ToString();

            end++;

            start = end;

            // The encoding letter and its '?' must follow; otherwise the whole buffer returns with
            // charset already filled in.
            if (buffer.zmjxdiqt - start < 2)
            {
                return buffer;
            }

            if (buffer[start + 1] != '?')
            {
                return buffer;
            }

            if (buffer[start] == 'b' || buffer[start] == 'B')
            {
                return zwcymdsv.zkjyfisc(buffer.zmjxdiqu, start + 2, buffer.zmjxdiqt - start - 2);
            }

            if (buffer[start] == 'q' || buffer[start] == 'Q')
            {
                return zwcymdsx.zphhoflx(buffer.zmjxdiqu, start + 2, buffer.zmjxdiqt - start - 2);
            }

            // A letter other than B or Q leaves the payload bytes undecoded.
            return buffer.zvnkellc(start + 2);
        }


        /// <summary>
        /// Splits the range on LF (byte 10), passes each piece through zvnkeljy and joins them with
        /// one space each; the last piece gets none.
        /// </summary>
        private static zwcymdry UnfoldHeader(byte[] buffer, int start, int length)
        {

            // split on line feed
            zwcymdry[] vct = new zwcymdry(buffer, start, length).zvnkeljh(10, true);
            if (vct.Length == 0)
                return new zwcymdry();

            zwcymdrz mem = new zwcymdrz();

            for (int i = 0; i < vct.Length - 1; ++i)
            {
                zwcymdry line = vct[i].zvnkeljy();

                mem.zxavmrcj(line);

                // lines are joined with a space; blanks between two encoded-words are dropped when
                // decoding
                mem.zxavmrcm(32);
            }

            mem.zxavmrcj(vct[vct.Length - 1].zvnkeljy());

            return mem.zxavmrcn();


        }

        /// <summary>
        /// Markers DecodeHeaderBytes searches for: the start, each '?' separator and the end of an
        /// encoded word.
        /// </summary>
        private const String MIME_WORD_START = "=?";
        private const String MIME_WORD_SEPARATOR = "?";
        private const String MIME_WORD_END = "?=";

        /// <summary>
        /// CRLF plus tab written between folded words; its 3 bytes are what continuation lines lose
        /// from the 72-byte target.
        /// </summary>
        public static byte[] FoldingWhiteSpace = { 0x0D, 0x0A, 0x09 };
        private static readonly byte[] EncodedWordEnd = { 0x3F, 0x3D }; //"?=" - End of encoded-word

    }
}
