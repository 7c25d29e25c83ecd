using System;
using System.Text;

namespace EASendMail
{
    #pragma warning disable 0169
    #pragma warning disable 0219
    #pragma warning disable 1591

    internal sealed class zpceytgl
    {
        /// <summary>
        /// Encode string of specified code page to Base64
        /// </summary>
        /// <param name="text">Text</param>
        /// <param name="charset">charset</param>
        /// <returns></returns>
        public static Byte[] EncodeTextBase64(string text, string charset = "utf-8")
        {
            // GetEncoding throws for an unknown charset name, and the exception is not caught
            // here.
            return EncodeTextBase64(System.Text.Encoding.GetEncoding(charset).GetBytes(text),charset);
        }

        /// <summary>
        /// Encode string to secific charset's byte array to Base64
        /// </summary>
        /// <param name="textBytes">Text</param>
        /// <param name="charset">charset</param>
        /// <returns>Returns encoded bytes</returns>
        public static Byte[] EncodeTextBase64(Byte[] textBytes, string charset = "utf-8")
        {
#region codeblock
            byte[] headerBytes = GetWordHeaderBytes(charset, HeaderEncodingType.EncodingBase64);

            zpceytfm outputBuffer = new zpceytfm();
            outputBuffer.zmvklmlj(headerBytes);
            outputBuffer.zmvklmlh(zpceytgi.zypcydli(textBytes, 0, textBytes.Length, false, MAX_LINE_LEN));
            outputBuffer.zmvklmlj(WordTrailerBytes);
            return outputBuffer.zmvklmll().zitbkqvr();
#endregion
        }

        /// <summary>
        /// Encode string to specific charset's bytes to Quoted-Printable
        /// </summary>
        /// <param name="text">Text</param>
        /// <param name="charset">charset</param>
        /// <returns></returns>
        public static Byte[] EncodeTextQuotedPrintable(string text, string charset = "utf-8")
        {
            return EncodeTextQuotedPrintable(System.Text.Encoding.GetEncoding(charset).GetBytes(text),charset);
        }

        
        /// <summary>
        /// Encode bytes with specific charset to Quoted-Printable
        /// </summary>
        /// <param name="textBytes">Text</param>
        /// <param name="charset">charset</param>
        /// <returns></returns>
        public static Byte[] EncodeTextQuotedPrintable(Byte[] textBytes, string charset = "utf-8")
        {
            #region codeblock
            byte[] headerBytes = GetWordHeaderBytes(charset, HeaderEncodingType.EncodingQuotedPrintable);

            zpceytfm outputBuffer = new zpceytfm();
            outputBuffer.zmvklmlj(headerBytes);
            outputBuffer.zmvklmlh(zpceytgk.zhmpebkh(textBytes, 0, textBytes.Length));
            outputBuffer.zmvklmlj(WordTrailerBytes);
            return outputBuffer.zmvklmll().zitbkqvr();
            #endregion
        }

        /// <summary>
        /// Encode string
        /// </summary>
        /// <param name="text">string</param>
        /// <param name="charset">Charset, utf-8, us-ascii, gb2312, etc.</param>
        /// <param name="headerEncodingType">Header field encoding type, Auto, Quoted-Printable, Base64</param>
        /// <returns>Return encoded string</returns>
        public static string EncodeText(string text, string charset = "utf-8", HeaderEncodingType headerEncodingType = HeaderEncodingType.EncodingAuto)
        {
            System.Text.Encoding enc = System.Text.Encoding.UTF8;
            try
            {
                // If the charset name cannot be resolved, the text is encoded as UTF-8 bytes, but
                // the word header still names the requested charset.
                if (String.Compare(charset, "utf-8", true) != 0)
                    enc = System.Text.Encoding.GetEncoding(charset);
            }
            catch { }

            byte[] encodedBytes = EncodeText(enc.GetBytes(text), charset, headerEncodingType);
            return (headerEncodingType == HeaderEncodingType.EncodingNone ? enc : System.Text.Encoding.UTF8).GetString(encodedBytes, 0, encodedBytes.Length);
        }

        /// <summary>
        /// Encode bytes
        /// </summary>
        /// <param name="textBytes">Text bytes</param>
        /// <param name="charset">Charset, utf-8, us-ascii, gb2312, etc.</param>
        /// <param name="headerEncodingType">Header field encoding type, Auto, Quoted-Printable, Base64</param>
        /// <returns>Return encoded bytes</returns>
        public static Byte[] EncodeText(Byte[] textBytes, string charset = "utf-8", HeaderEncodingType headerEncodingType = HeaderEncodingType.EncodingAuto)
        {
            HeaderEncodingType headerCoding = headerEncodingType;
            // A None type, null input or empty input skips encoding. Null comes back as an empty
            // array, never as null.
            if((headerCoding == HeaderEncodingType.EncodingNone) || (textBytes == null) || (textBytes.Length == 0))
            {
                return (textBytes != null) ? textBytes : new byte[0];
            }

            // Auto returns the input unchanged when no encoding is needed. Otherwise it falls
            // through to Base64, because only an explicit Quoted-Printable request selects Q.
            if (headerCoding == HeaderEncodingType.EncodingAuto)
            {
                if(NeedEncoding(0,textBytes) == false)
                {
                    return textBytes;
                }
            }

            if (headerCoding == HeaderEncodingType.EncodingQuotedPrintable)
            {
                return EncodeTextQuotedPrintable(textBytes,charset);
            }
            return EncodeTextBase64(textBytes, charset);

        }

        /// <summary>
        /// Encode string to bytes
        /// </summary>
        /// <param name="preTextLen">The length the string before the encoded string</param>
        /// <param name="textBytes"></param>
        /// <param name="charset"></param>
        /// <param name="headerEncodingType"></param>
        /// <param name="encodingWithCondition"></param>
        /// <returns></returns>
        public static Byte[] EncodeText(int preTextLen, Byte[] textBytes, string charset = "utf-8", HeaderEncodingType headerEncodingType = HeaderEncodingType.EncodingAuto, bool encodingWithCondition = true)
        {
            HeaderEncodingType headerCoding = headerEncodingType;
            if ((headerCoding == HeaderEncodingType.EncodingNone) || (textBytes == null) || (textBytes.Length == 0))
            {
                return (textBytes != null) ? textBytes : new byte[0];
            }

            if (headerCoding == HeaderEncodingType.EncodingAuto)
            {
                if (NeedEncoding(preTextLen, textBytes) == false)
                {
                    return textBytes;
                }
            }

            // With encodingWithCondition false, preTextLen is used only for the Auto check, and
            // one unfolded word is produced.
            if(encodingWithCondition == false)
            {
                if (headerCoding == HeaderEncodingType.EncodingQuotedPrintable)
                {
                    return EncodeTextQuotedPrintable(textBytes,charset);
                }
                return EncodeTextBase64(textBytes, charset);
            }
            else
            {
                // Only UTF-8 goes through the per-character word splitters. Other charsets get
                // whole-character words from the Base64 path when the charset is known, and one
                // unfolded word from the Quoted-Printable path.
                bool isUtf8 = (String.Compare(charset, "utf-8", true) == 0);
                if (headerCoding == HeaderEncodingType.EncodingQuotedPrintable)
                {
                    if (isUtf8 == false)
                    {
                        return EncodeTextQuotedPrintable(preTextLen, textBytes, textBytes.Length, charset).zitbkqvr();
                    }
                    else
                    {
                        return EncodeWordQPEx(preTextLen, textBytes, textBytes.Length).zitbkqvr();
                    }
                }
                else
                {
                    if (isUtf8 == false)
                    {
                        return EncodeTextBase64(preTextLen, textBytes, textBytes.Length, charset).zitbkqvr();
                    }
                    else
                    {
                        return EncodeWordB64Ex(preTextLen, textBytes, textBytes.Length).zitbkqvr();
                    }
                }
            }
        }


        /// <summary>
        /// Encode string to bytes, the input charset is specified
        /// </summary>
        /// <param name="preTextLen">The length the string before the encoded string</param>
        /// <param name="text">Text</param>
        /// <param name="charset">Charset, utf-8, us-ascii, gb2312, etc.</param>
        /// <param name="headerEncodingType">Header field encoding type, Auto, Quoted-Printable, Base64</param>
        /// <param name="encodingWithCondition"></param>
        /// <returns></returns>
        public static Byte[] EncodeText(int preTextLen, string text, string charset = "utf-8", HeaderEncodingType headerEncodingType = HeaderEncodingType.EncodingAuto, bool encodingWithCondition = true)
        {
            return EncodeText(preTextLen, System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset, headerEncodingType, encodingWithCondition);
        }

        /// <summary>
        /// Encode bytes of specified code page to one Quoted-Printable encoded word with header and tailer
        /// </summary>
        /// <param name="preTextLen">Length of text in front of encoded text</param>
        /// <param name="textBytes">Text</param>
        /// <param name="numBytes">Number of bytes</param>
        /// <param name="charset">Code Page</param>
        /// <returns></returns>
        private static zpceytfl EncodeTextQuotedPrintable(int preTextLen, byte[] textBytes, int numBytes, string charset)
        {
            #region codeblock

            zpceytfm outputBuffer = new zpceytfm();

            byte[] TextEncUtf8 = GetWordHeaderBytes(charset, HeaderEncodingType.EncodingQuotedPrintable);
            outputBuffer.zmvklmlj(TextEncUtf8);
            outputBuffer.zmvklmlh(zpceytgk.zhmpebkh(textBytes, 0, textBytes.Length));
            outputBuffer.zmvklmlj(WordTrailerBytes);
            zpceytfl head = outputBuffer.zmvklmll();
            return head;

            #endregion
        }

        /// <summary>
        /// Encode UTF-8 bytes to Quoted-Printable encoded words, one per folded line, without splitting a character
        /// </summary>
        /// <param name="preTextLen"></param>
        /// <param name="textBytes"></param>
        /// <param name="numBytes"></param>
        /// <returns></returns>
        private static zpceytfl EncodeWordQPEx(int preTextLen, byte[] textBytes, int numBytes)
        {
            #region codeblock

            int iTextIndex = 0;
            int iTotalInputLen = iTextIndex + numBytes;

            // buffer holds raw bytes for one word only. The per-line budget keeps theCopied below
            // FOLDED_LINE_LEN.
            byte[] buffer = new byte[FOLDED_LINE_LEN + 2];
            byte[] colenb = GetWordHeaderBytes("UTF-8", HeaderEncodingType.EncodingQuotedPrintable);
            int colen = colenb.Length + WordTrailerBytes.Length;
            // Budget for the encoded text of the first word. The line already holds preTextLen
            // bytes plus the word's own header and trailer, and two more bytes are held back. For
            // example, "=?UTF-8?Q?" is 10 bytes, so colen is 12, and with preTextLen 10 the budget
            // is 72-10-12-2 = 48.
            int rightlen = FOLDED_LINE_LEN - preTextLen - colen - 2; // remove two byte for tailer
            int theEncoded = 0;
            int theCopied = 0;
            zpceytfm outputBuf = new zpceytfm();
            
            while (iTextIndex < iTotalInputLen)
            {
                // Each character's length comes from its lead byte. Continuation bytes and
                // unrecognised bytes count as length 1, so the loop always moves forward.
                int utf8CharLen = GetBytesOfUtf8Character(textBytes[iTextIndex]);
                
                int qplen = GetQuotedPrintableEncodedBytesCount(textBytes, iTextIndex, utf8CharLen);
                // A whole character's encoded size is tested before any of its bytes are copied,
                // so a multi-byte UTF-8 sequence is never split across two words. The test uses
                // >=, so a word is closed before it would reach the budget, not after.
                if (theEncoded + qplen >= rightlen)
                {
                    // overflow
                    outputBuf.zmvklmlj(colenb); // start encoding
                    outputBuf.zmvklmlh(zpceytgk.zhmpebkh(buffer, 0, theCopied));
                    outputBuf.zmvklmlj(WordTrailerBytes);
                    outputBuf.zmvklmlj(EmptyFwLineBytes);
                    // Lines after the first start with the folding bytes instead of preTextLen.
                    // With colen 12, the budget becomes 72-12-3 = 57.
                    rightlen = FOLDED_LINE_LEN - colen - EmptyFwLineBytes.Length;
                    theEncoded = 0;
                    theCopied = 0;
                    continue;
                }

                int tCount = 0;
                // The bound on iTextIndex stops a truncated sequence at the end of the input from
                // reading past numBytes.
                while (tCount < utf8CharLen && iTextIndex < iTotalInputLen)
                {
                    buffer[theCopied++] = textBytes[iTextIndex++];
                    tCount++;
                }

                theEncoded += qplen;
            }


            // This flushes the last partial word. When the input is empty, nothing is written and
            // the result is empty.
            if (theCopied > 0)
            {
                outputBuf.zmvklmlj(colenb); // start encoding
                outputBuf.zmvklmlh(zpceytgk.zhmpebkh(buffer, 0, theCopied));
                outputBuf.zmvklmlj(WordTrailerBytes);
            }

            return outputBuf.zmvklmll();
            #endregion
        }

        /// <summary>
        /// Encode bytes of specified code page to base64 encoded words and fold them into lines
        /// </summary>
        /// <param name="preTextLen">Length of text in front of encoded text</param>
        /// <param name="textBytes"></param>
        /// <param name="numBytes">Number of bytes to be encoded</param>       
        /// <param name="charset">Code Page</param>
        /// <returns></returns>
        private static zpceytfl EncodeTextBase64(int preTextLen, byte[] textBytes, int numBytes, string charset)
        {
            #region codeblock

            zpceytfm outputBuffer = new zpceytfm();

            byte[] head = GetWordHeaderBytes(charset, HeaderEncodingType.EncodingBase64);
            System.Text.Encoding enc = null;
            try { enc = System.Text.Encoding.GetEncoding(charset); } catch { }
            if (enc != null)
                return EncodeWordsB64(preTextLen, enc.GetString(textBytes, 0, numBytes), enc, head);
            outputBuffer.zmvklmlj(head);
            outputBuffer.zmvklmlh(zpceytgi.zypcydli(textBytes, 0, textBytes.Length, false, MAX_LINE_LEN));
            outputBuffer.zmvklmlj(WordTrailerBytes);
            zpceytfl encodedHead = outputBuffer.zmvklmll();

            // The two extra bytes are counted against the first line only. usedLen is reset to 0
            // after the first chunk.
            int usedLen = preTextLen + 2;
            int numBytesEncoded = 0;
            int numBytesLeft = encodedHead.zxfsckrd;
            zpceytfm b64Buf = new zpceytfm();
            while (numBytesLeft > 0)
            {
                // This splits the finished encoded word at fixed byte positions. Every line except
                // the last is followed by the folding bytes.
                int rightlen = FOLDED_LINE_LEN - usedLen;
                int encodedLen = ((numBytesLeft > rightlen) ? rightlen : numBytesLeft);

                b64Buf.zmvklmlh(encodedHead.zitbkqvq(numBytesEncoded, encodedLen));
                numBytesEncoded += encodedLen;
                numBytesLeft -= encodedLen;
                // newline
                if (numBytesLeft > 0)
                {
                    b64Buf.zmvklmlj(EmptyFwLineBytes); // folder header line
                }
                usedLen = 0;
            }

            return b64Buf.zmvklmll();

            #endregion
        }

        /// <summary>
        /// Encode text to base64 encoded words of the given encoding, one per folded line, without splitting a character
        /// </summary>
        private static zpceytfl EncodeWordsB64(int preTextLen, string text, System.Text.Encoding enc, byte[] head)
        {
            int headLen = head.Length + WordTrailerBytes.Length;
            int textBufLen = FOLDED_LINE_LEN - preTextLen - headLen - 2;
            zpceytfm word = new zpceytfm();
            zpceytfm outputBuffer = new zpceytfm();
            int i = 0;
            while (i < text.Length)
            {
                int charLen = (char.IsHighSurrogate(text[i]) && i + 1 < text.Length) ? 2 : 1;
                byte[] charBytes = enc.GetBytes(text.Substring(i, charLen));
                if (word.zrmlltuf > 0 && (word.zrmlltuf + charBytes.Length + 2) / 3 * 4 >= textBufLen)
                {
                    byte[] wordBytes = word.zmvklmll().zxfsckre;
                    outputBuffer.zmvklmlj(head);
                    outputBuffer.zmvklmlh(zpceytgi.zypcydli(wordBytes, 0, wordBytes.Length, false, MAX_LINE_LEN));
                    outputBuffer.zmvklmlj(WordTrailerBytes);
                    outputBuffer.zmvklmlj(EmptyFwLineBytes);
                    textBufLen = FOLDED_LINE_LEN - headLen - EmptyFwLineBytes.Length;
                    word.zmvklmlo();
                    continue;
                }
                word.zmvklmlj(charBytes);
                i += charLen;
            }
            if (word.zrmlltuf > 0)
            {
                byte[] wordBytes = word.zmvklmll().zxfsckre;
                outputBuffer.zmvklmlj(head);
                outputBuffer.zmvklmlh(zpceytgi.zypcydli(wordBytes, 0, wordBytes.Length, false, MAX_LINE_LEN));
                outputBuffer.zmvklmlj(WordTrailerBytes);
            }
            return outputBuffer.zmvklmll();
        }

        /// <summary>
        /// Encode UTF-8 bytes to base64 encoded words, one per folded line, without splitting a character
        /// </summary>
        /// <param name="preTextLen"></param>
        /// <param name="textBytes"></param>
        /// <param name="numBytes"></param>
        /// <returns></returns>
        private static zpceytfl EncodeWordB64Ex(int preTextLen, byte[] textBytes, int numBytes)
        {
            #region codeblock

            int iTextIndex = 0;
            int iTotalInputLen = iTextIndex + numBytes;

            byte[] buffer = new byte[FOLDED_LINE_LEN + 2];
            byte[] head = GetWordHeaderBytes("UTF-8", HeaderEncodingType.EncodingBase64);
            int headLen = head.Length + WordTrailerBytes.Length;
            // Same budget as the Quoted-Printable version. "=?UTF-8?B?" plus "?=" makes headLen
            // 12, so with preTextLen 10 the budget is 48 encoded characters.
            int textBufLen = FOLDED_LINE_LEN - preTextLen - headLen - 2;
            int theCopied = 0;
            zpceytfm outputBuffer = new zpceytfm();

            while (iTextIndex < iTotalInputLen)
            {
                int utf8CharLen = GetBytesOfUtf8Character(textBytes[iTextIndex]);

                // Base64 output grows in groups of 4 characters for every 3 input bytes, rounded
                // up. For example, 40 bytes already copied plus a 3-byte character gives
                // (43+2)/3*4 = 60, which is over 48, so the current word is closed first.
                if ((theCopied + utf8CharLen + 2) / 3 * 4 >= textBufLen)
                {
                    outputBuffer.zmvklmlj(head);
                    outputBuffer.zmvklmlh(zpceytgi.zypcydli(buffer, 0, theCopied, false, MAX_LINE_LEN));
                    outputBuffer.zmvklmlj(WordTrailerBytes);
                    outputBuffer.zmvklmlj(EmptyFwLineBytes);
                    // Continuation lines lose the 3 folding bytes instead of preTextLen, so the
                    // budget is 72-12-3 = 57.
                    textBufLen = FOLDED_LINE_LEN - headLen - EmptyFwLineBytes.Length;
                    theCopied = 0;
                    // The character that did not fit is retried on the new line, because the index
                    // has not moved.
                    continue;
                }

                int tCount = 0;
                while (tCount < utf8CharLen && iTextIndex < iTotalInputLen)
                {
                    buffer[theCopied++] = textBytes[iTextIndex++];
                    tCount++;
                }
            }

            if (theCopied > 0)
            {
                outputBuffer.zmvklmlj(head);
                outputBuffer.zmvklmlh(zpceytgi.zypcydli(buffer, 0, theCopied, false, MAX_LINE_LEN));
                outputBuffer.zmvklmlj(WordTrailerBytes);
            }

            return outputBuffer.zmvklmll();

            #endregion
        }

        /// <summary>
        /// Check if the specified input buffer needs encoding.
        /// </summary>
        /// <param name="preTextLen"></param>
        /// <param name="bytes"></param>
        /// <returns>true if encoding required, false otherwise</returns>
        private static bool NeedEncoding(int preTextLen, byte[] bytes)
        {
            // Text is encoded when it would not fit on one line, even if it is pure ASCII. For
            // example, with preTextLen 10, 64 bytes gives 76 and stays plain, while 65 bytes
            // forces encoding.
            if (bytes.Length + preTextLen + 2 > MAX_LINE_LEN) // 2 is taking the line breaking
                return true;

            for (int i = 0; i < bytes.Length; i++)
            {
                var ch = bytes[i];

                // control characters & non US-ASCII characters
                if (ch < 32 || ch > 126)
                    return true; // Need to encode this word!
            }

            return false; // Don't encode it!

        }

        /// <summary>
        /// Create beginning or end sections of encoded strings
        /// </summary>
        /// <param name="etfCharset">String charset</param>
        /// <param name="type">Quoted printable or base64</param>
        /// <returns> A byte array containing the header/footer.</returns>
        private static Byte[] GetWordHeaderBytes(string etfCharset, HeaderEncodingType type)
        {
            // Only B and Q words have a header. Auto and None must be resolved before this call,
            // or it throws.
            if ((type != HeaderEncodingType.EncodingBase64 && type != HeaderEncodingType.EncodingQuotedPrintable))
                throw new ArgumentException("Encoding type can only be SmtpHeaderEncodingType.EncodingBase64 or SmtpHeaderEncodingType.EncodingQuotedPrintable!", "type");

            string bh = "=?" + etfCharset + "?" + ((type == HeaderEncodingType.EncodingBase64) ? "B" : "Q") + "?";
            return System.Text.Encoding.UTF8.GetBytes(bh);
        }

        /// <summary>
        /// Count bytes of the UTF-8 character starting with the specified byte
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        private static int GetBytesOfUtf8Character(byte b)
        {
            // Lead-byte patterns are checked in order: 110xxxxx means 2 bytes, 1110xxxx means 3,
            // 11110xxx means 4, and the 5- and 6-byte forms follow.
            if (b <= 127)
                return 1;
            if ((b >> 5) == 6)
                return 2;
            if ((b >> 4) == 14)
                return 3;
            if ((b >> 3) == 30)
                return 4;
            if ((b >> 2) == 62)
                return 5;
            if ((b >> 1) == 126)
                return 6;
            return 1;
        }
        
        /// <summary>
        /// MAX_LINE_LEN is the line limit used both by NeedEncoding and as the line length passed
        /// to the Base64 routine. FOLDED_LINE_LEN is the tighter budget that the folding code
        /// measures each output line against.
        /// </summary>
        const int MAX_LINE_LEN = 76;
        const int FOLDED_LINE_LEN = 72;
        const byte QSTOP = 63; // '?'
        const string ENCODED_WORD_START = "=?";
        const string ENCODED_WORD_END = "?=";
        const string ENCODED_WORD_SEPARATOR = "?";
        /// <summary>
        /// EmptyFwLineBytes is CR LF followed by a tab. It ends a header line, and the tab makes
        /// the next line a continuation of the same header field.
        /// </summary>
        public static byte[] EmptyFwLineBytes = new byte[] { 0x0d, 0x0a, 0x09 };
        /// <summary>
        /// WordTrailerBytes is "?=", which closes every encoded word this class writes.
        /// </summary>
        private static readonly byte[] WordTrailerBytes = new byte[] { 0x3f, 0x3d };

        /// <summary>
        /// Count the length of quoted printable need for encoding specified bytes
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="fromIndex"></param>
        /// <param name="numBytes"></param>
        /// <returns></returns>
        private static int GetQuotedPrintableEncodedBytesCount(byte[] bytes, int fromIndex, int numBytes)
        {
            #region codeblock

            int totalBytes = 0;
            int toIndex = fromIndex+numBytes;
            for (int i = fromIndex; i< toIndex; i++)
            {
                byte ch = bytes[i];
                // '?' costs 3 bytes because inside a Q word it would end the word. '=' (61) falls
                // outside both ranges and also costs 3, because it starts an escape.
                if (ch == 63) // '?'
                {
                    totalBytes += 3;
                }
                else if ((ch >= 32 && ch <= 60) || (ch >= 62 && ch <= 126))
                {
                    totalBytes++;
                }
                else
                    totalBytes += 3; // one character in the original stream will need 3 bytes in the QP stream (Ex: '=E8')
            }
            return totalBytes;

            #endregion
        }

        /// <summary>
        /// Decode encoded words in text
        /// </summary>
        /// <param name="text">Text</param>
        /// <param name="defaultCharset">Default charset for text which is not encoded.</param>
        /// <param name="usedCharset">Returns the charset used for the last decoded part.</param>
        /// <returns>Text</returns>
        public static String DecodeText(string text, string defaultCharset, out string usedCharset)
        {
            if(String.IsNullOrEmpty(text))
            {
                usedCharset = String.Empty;
                return String.Empty;
            }
            System.Text.Encoding enc = System.Text.Encoding.UTF8;
            try
            {
                enc = System.Text.Encoding.GetEncoding(defaultCharset);
            }
            catch
            {
                // If the default charset is unknown, both the encoding and the name fall back to
                // UTF-8, so the later comparisons still use a valid name.
                defaultCharset = "utf-8";
            }

            byte[] textb = enc.GetBytes(text);
            // Decode the word
            return DecodeText(textb, 0, textb.Length, defaultCharset, out usedCharset);
        }


        /// <summary>
        /// Decode encoded words in bytes
        /// </summary>
        /// <param name="buffer">Input buffer</param>
        /// <param name="offset">Offset</param>
        /// <param name="length">Length</param>
        /// <param name="defaultCharset">Default charset for text which is not encoded.</param>
        /// <param name="usedCharset">Returns the charset used for the last decoded part.</param>
        /// <returns>Text</returns>
        public static String DecodeText(byte[] buffer, int offset, int length, string defaultCharset, out string usedCharset)
        {
            zpceytfl byteQueue = GetWordFromNonTrimmedBufferEmail(buffer, offset, length);

            System.Text.StringBuilder decodedBuffer = new System.Text.StringBuilder();
            zpceytfm outputBufferForNextWord = new zpceytfm();

            System.Text.Encoding defaultEncoding = System.Text.Encoding.UTF8;
            try
            {
                defaultEncoding = System.Text.Encoding.GetEncoding(defaultCharset);
            }
            catch
            {
                defaultCharset = "utf-8";
            }

            int index = 0;
            int wordStartIndex;
            bool afterWord = false;
            // Text before each "=?" is decoded with the current charset. Each word's decoded bytes
            // are kept pending, so consecutive words in the same charset are joined before being
            // turned into a string. This lets a character split across two words come out whole.
            while ((wordStartIndex = byteQueue.zitbkqva((zpceytfl)ENCODED_WORD_START, index)) != -1)
            {
                if (wordStartIndex > index && !(afterWord && IsWhiteSpaceOnly(byteQueue, index, wordStartIndex)))
                {
                    // flush the text in front of the encoded word
                    outputBufferForNextWord.zmvklmlh(byteQueue.zitbkqvq(index, wordStartIndex - index));
                    var plainBytes = outputBufferForNextWord.zmvklmll().zxfsckre;
                    decodedBuffer.Append(defaultEncoding.GetString(plainBytes, 0, plainBytes.Length));
                    outputBufferForNextWord.zmvklmlo();
                }
                index = wordStartIndex;

                // The word end is found by skipping the separators after the charset and after the
                // encoding letter, then searching for "?=". This means a '?' inside the charset or
                // the letter cannot be mistaken for the end of the word.
                int wordEndIndex = byteQueue.zitbkqva((zpceytfl)ENCODED_WORD_SEPARATOR, index + 2);
                if (wordEndIndex != -1)
                {
                    int searchIndex = wordEndIndex + 1;
                    wordEndIndex = byteQueue.zitbkqva((zpceytfl)ENCODED_WORD_SEPARATOR, searchIndex);
                    if (wordEndIndex != -1)
                    {
                        searchIndex = wordEndIndex + 1;
                    }
                    wordEndIndex = byteQueue.zitbkqva((zpceytfl)ENCODED_WORD_END, searchIndex);
                }

                // Without a closing "?=", everything from "=?" to the end is handed to
                // GetWordFromBufferEmail as one word.
                zpceytfl notToBeParsed = (wordEndIndex != -1) ? byteQueue.zitbkqvq(index, wordEndIndex - index) : byteQueue.zitbkqvp(index);
                // Advancing by 2 skips the "?=", so the trailer never reaches the plain-text
                // flush.
                index = (wordEndIndex != -1) ? wordEndIndex + 2 : byteQueue.zxfsckrd;
                afterWord = (wordEndIndex != -1);
                string detectedBufferEncoding;
                zpceytfl decodedWord = GetWordFromBufferEmail(notToBeParsed, out detectedBufferEncoding);
                AppendDecodedWord(ref defaultEncoding, ref defaultCharset, decodedBuffer, outputBufferForNextWord, detectedBufferEncoding);
                outputBufferForNextWord.zmvklmlh(decodedWord);
            }
            // After the loop, trailing bytes with no "=?" are passed through
            // GetWordFromBufferEmail. If they contain no '?', they come back as they are.
            if (index < byteQueue.zxfsckrd)
            {
                zpceytfl decodedWord = GetWordFromBufferEmail(byteQueue.zitbkqvp(index), out string detectedBufferEncoding);
                AppendDecodedWord(ref defaultEncoding, ref defaultCharset, decodedBuffer, outputBufferForNextWord, detectedBufferEncoding);
                outputBufferForNextWord.zmvklmlh(decodedWord);
            }
            if (outputBufferForNextWord.zrmlltuf > 0)
            {
                var bytes = outputBufferForNextWord.zmvklmll().zxfsckre;
                decodedBuffer.Append(defaultEncoding.GetString(bytes, 0, bytes.Length));
            }
            // usedCharset is the charset in effect at the end. This is the last detected charset
            // that could be resolved, or the default.
            usedCharset = defaultCharset;
            return decodedBuffer.ToString();
        }

        /// <summary>
        /// Check whether the bytes in the range are only spaces and tabs
        /// </summary>
        private static bool IsWhiteSpaceOnly(zpceytfl bytes, int from, int to)
        {
            for (int i = from; i < to; i++)
            {
                if (bytes[i] != 32 && bytes[i] != 9)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Flush the pending buffer to decoded buffer and switch to the detected charset when it differs from the current one
        /// </summary>
        /// <param name="defaultEncoding"></param>
        /// <param name="defaultCharset">Current charset used when decoding.</param>
        /// <param name="decodedBuffer"></param>
        /// <param name="outputBufferForNextWord"></param>
        /// <param name="detectedBufferEncoding"></param>
        private static void AppendDecodedWord(ref System.Text.Encoding defaultEncoding, ref string defaultCharset, System.Text.StringBuilder decodedBuffer, zpceytfm outputBufferForNextWord, String detectedBufferEncoding)
        {
            // Pending bytes are flushed with the old encoding before the switch, so earlier words
            // are not decoded with the new charset. An unknown charset name leaves the current
            // encoding in place.
            if (!String.IsNullOrEmpty(detectedBufferEncoding)
                && (String.Compare(detectedBufferEncoding, defaultCharset, true) != 0))
            {
                // flush decoded buffer
                zpceytfl inBuffer = outputBufferForNextWord.zmvklmll();
                var inBytes = inBuffer.zxfsckre;
                decodedBuffer.Append(defaultEncoding.GetString(inBytes, 0, inBytes.Length));
                outputBufferForNextWord.zmvklmlo(); // at this point it will reset
                try
                {
                    defaultEncoding = System.Text.Encoding.GetEncoding(detectedBufferEncoding);
                    defaultCharset = detectedBufferEncoding;
                }
                catch { }
            }
        }

        /// <summary>
        /// Decode one encoded word and return its charset.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="detectedEncoding"></param>
        /// <returns>Decoded Word</returns>
        private static zpceytfl GetWordFromBufferEmail(zpceytfl input, out string detectedEncoding)
        {
            detectedEncoding = "";
            int bufferCurrentPosition = 0;
            int delimiterIndex;
            // If the first or second '?' is missing, the input is returned as is, and
            // detectedEncoding stays empty so no charset switch happens.
            if ((delimiterIndex = input.zitbkqvg(QSTOP, bufferCurrentPosition)) == -1)
                return input;
            delimiterIndex++;

            bufferCurrentPosition = delimiterIndex;
            if ((delimiterIndex = input.zitbkqvg(QSTOP, bufferCurrentPosition)) == -1)
                return input;

            detectedEncoding = input.zitbkqvq(bufferCurrentPosition, delimiterIndex - bufferCurrentPosition).ToString();

            delimiterIndex++;
            bufferCurrentPosition = delimiterIndex;

            // Check for encoding type part at least
            if ((input.zxfsckrd - bufferCurrentPosition) < 2)
                return input;
            // An encoding letter must be exactly one byte followed by '?'. Otherwise the word is
            // returned undecoded.
            if (input[bufferCurrentPosition + 1] != QSTOP)
                return input;

            if ((input[bufferCurrentPosition] == 'b') || (input[bufferCurrentPosition] == 'B'))
            {
                return zpceytgi.zypcydls(input.zxfsckre, bufferCurrentPosition + 2, input.zxfsckrd - bufferCurrentPosition - 2);
            }
            if ((input[bufferCurrentPosition] == 'q') || (input[bufferCurrentPosition] == 'Q'))
            {
                return zpceytgk.zhmpebkt(input.zxfsckre, bufferCurrentPosition + 2, input.zxfsckrd - bufferCurrentPosition - 2);
            }
            // For an unknown letter, the raw payload after "X?" is returned without decoding.
            return input.zitbkqvp(bufferCurrentPosition + 2);
        }
        /// <summary>
        /// Read whole text as word, unfold header.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private static zpceytfl GetWordFromNonTrimmedBufferEmail(byte[] buffer, int offset, int length)
        {
            // Break the FWS folding (basically the new line string) to get
            // continous sequence that we need to process.
            zpceytfl[] buffers = new zpceytfl(buffer, offset, length).zitbkqtu(10, true);
            // Empty input gives an empty result, with no words to decode.
            if (buffers.Length == 0)
            {
                return new zpceytfl();
            }

            zpceytfm result = new zpceytfm();
            int i = 0;
            // Lines are joined with one space. A space left alone between two encoded words is
            // dropped by DecodeText, so adjacent words still merge without a gap.
            while (i < buffers.Length - 1)
            {
                zpceytfl temp = buffers[i].zitbkqul();
                result.zmvklmlh(temp);
                result.zmvklmlk(32); // SPACE
                i++;
            }
            result.zmvklmlh(buffers[buffers.Length - 1].zitbkqul());
            return result.zmvklmll();
        }
    }
}
