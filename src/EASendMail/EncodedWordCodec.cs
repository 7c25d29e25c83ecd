/*
 * Turns header text into RFC 2047 encoded words and turns such words back into text. On the encode
 * side, each string overload converts text to bytes with a charset and passes them to a byte
 * overload. The byte overload either returns the bytes unchanged, wraps them in one Base64 or Q
 * word, or splits them into several words joined by FoldSeparator so each folded line stays within
 * a fixed budget. On the decode side, DecodeHeader first unfolds the lines and then finds each
 * encoded word and decodes it with DecodeWord. It keeps the raw bytes in one ByteBuffer until the
 * charset changes or the text ends, and only then turns them into a string with the current
 * Encoding.
 */
using System;
using System.Text;


namespace EASendMail
{
    /// <summary>
    /// 用与MIME标准值和字符串之间进行Base64和QP编码
    /// </summary>
    internal sealed class EncodedWordCodec
    {
        /// <summary>
        /// Written between folded encoded words: carriage return, line feed, then a tab, so the
        /// next line reads as a continuation. Its length also sets the budget of every continuation
        /// line in the splitters below.
        /// </summary>
        public static byte[] FoldSeparator = new byte[] { 13, 10, 9 };
        /// <summary>
        /// Closes every encoded word this class writes; UnfoldLines also searches for it to decide
        /// where two lines join without a space.
        /// </summary>
        private static readonly byte[] EncodedWordEnd = new byte[] { 63, 61 };

        /// <summary>
        /// 返回值的Base64编码
        /// </summary>
        /// <param name="strText">字符串</param>
        /// <param name="strCharset">Charset名</param>
        /// <returns>Base64编码字符串</returns>
        public static byte[] EncodeBase64(string strText, string strCharset = "utf-8")
        {
            // Encoding.GetEncoding throws for an unknown charset name, so this overload has no
            // fallback, unlike the string form of EncodeHeader.
            return EncodeBase64(Encoding.GetEncoding(strCharset).GetBytes(strText), strCharset);
        }

        /// <summary>
        /// 返回字节的Base64编码
        /// </summary>
        /// <param name="bytes">字节</param>
        /// <param name="strCharset">Charset名</param>
        /// <returns>Base64编码字符串</returns>
        public static byte[] EncodeBase64(byte[] bytes, string strCharset = "utf-8")
        {
            // The whole input goes into a single word whatever its length; no folding happens
            // here, and that is left to EncodeFoldedHeader.
            byte[] prefix = GetEncodedWordPrefix(strCharset, HeaderEncodingType.EncodingBase64);
            ByteBuffer sb = new();
            sb.Write(prefix);
            sb.Append(Base64Codec.Encode(bytes, 0, bytes.Length, false, 76));
            sb.Write(EncodedWordEnd);
            return sb.ToBlock().GetBuffer();
        }

        /// <summary>
        /// 返回值的QP编码
        /// </summary>
        /// <param name="strText">字符串</param>
        /// <param name="strCharset">Charset名</param>
        /// <returns>QP编码字符串</returns>
        public static byte[] EncodeQuotedPrintable(string strText, string strCharset = "utf-8")
        {
            return EncodeQuotedPrintable(Encoding.GetEncoding(strCharset).GetBytes(strText), strCharset);
        }

        /// <summary>
        /// 返回字节的QP编码
        /// </summary>
        /// <param name="bytes">字节</param>
        /// <param name="strCharset">Charset名</param>
        /// <returns>QP编码字符串</returns>
        public static byte[] EncodeQuotedPrintable(byte[] bytes, string strCharset = "utf-8")
        {
            // Same shape as the Base64 form, with a QuotedPrintable body and no length limit or
            // folding.
            byte[] prefix = GetEncodedWordPrefix(strCharset, HeaderEncodingType.EncodingQuotedPrintable);
            ByteBuffer sb = new();
            sb.Write(prefix);
            sb.Append(QuotedPrintable.Encode(bytes, 0, bytes.Length));
            sb.Write(EncodedWordEnd);
            return sb.ToBlock().GetBuffer();
        }

        /// <summary>
        /// 返回值的QP编码
        /// </summary>
        /// <param name="bytes">字符串</param>
        /// <param name="strCharset">Charset名</param>
        /// <returns>QP编码字符串</returns>
        public static string EncodeHeader(string bytes, string strCharset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            // Stays UTF-8 when the charset lookup throws, because the empty catch swallows the
            // error; the byte overload still receives strCharset for the prefix.
            Encoding utf8 = Encoding.UTF8;
            try
            {
                if (string.Compare(strCharset, hdrvvqk.zowyhdpz(21165), true) == 0)
                    utf8 = Encoding.UTF8;
                else
                {
                    utf8 = Encoding.GetEncoding(strCharset);
                }
            }
            catch (Exception){}

            byte[] ret = EncodeHeader(utf8.GetBytes(bytes), strCharset, encodingType);
            // The encoded result contains only ASCII-range bytes, so reading it as UTF-8 gives the
            // same text. Unencoded bytes are read back with the charset that produced them.
            return (encodingType == HeaderEncodingType.EncodingNone ? utf8 : Encoding.UTF8).GetString(ret, 0, ret.Length);
        }

        /// <summary>
        /// 返回字符串的QP编码
        /// </summary>
        /// <param name="bytes">字符串</param>
        /// <param name="strCharset">Charset名</param>
        /// <returns>编码后字节</returns>
        public static byte[] EncodeHeader(byte[] bytes, string strCharset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            HeaderEncodingType enc = encodingType;
            // Null becomes an empty array, while an empty array or EncodingNone returns the very
            // same array instance, so callers never get null back.
            if (enc == HeaderEncodingType.EncodingNone || bytes == null || bytes.Length == 0)
            {
                return bytes == null ? new byte[0] : bytes;
            }

            // With Auto, the text is encoded only when NeedEncoding asks for it, using start
            // position 0. When it does, the code falls through to Base64, because only an explicit
            // QuotedPrintable selects Q.
            if (enc == HeaderEncodingType.EncodingAuto)
            {
                if (NeedEncoding(0, bytes) == false)
                    return bytes;
            }

            if (enc == HeaderEncodingType.EncodingQuotedPrintable)
            {
                return EncodeQuotedPrintable(bytes, strCharset);
            }

            return EncodeBase64(bytes, strCharset);
        }


        /// <summary>
        /// 返回值的WORD标准编码 
        /// </summary>
        /// <param name="startPos">开始位置</param>
        /// <param name="bytes">字符串</param>
        /// <param name="strCharset">Charset名</param>
        /// <param name="encodingType">首内容编码类型</param>
        /// <param name="bMultiBytes">是否进行一对多(byte)编码</param>
        /// <returns>编码后字符串</returns>
        public static byte[] EncodeFoldedHeader(int startPos, byte[] bytes, string strCharset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool bMultiBytes = true)
        {
            HeaderEncodingType enc = encodingType;
            if (enc == HeaderEncodingType.EncodingNone || bytes == null || bytes.Length == 0)
            {
                return bytes == null ? new byte[0] : bytes;
            }

            if (enc == HeaderEncodingType.EncodingAuto)
            {
                // Here startPos counts too, so a long header name can push otherwise plain text
                // into encoding.
                if (NeedEncoding(startPos, bytes) == false)
                {
                    return bytes;
                }
            }

            // With bMultiBytes false, the whole input becomes one unfolded word, the same result
            // EncodeHeader gives.
            if (!bMultiBytes)
            {
                if (enc == HeaderEncodingType.EncodingQuotedPrintable)
                {
                    return EncodeQuotedPrintable(bytes, strCharset);
                }

                return EncodeBase64(bytes, strCharset);
            }

            // A case-insensitive name match selects the splitters that keep UTF-8 sequences whole;
            // any other charset goes to the Word variants.
            bool bUTF8 = (string.Compare(strCharset, hdrvvqk.zowyhdpz(21143), true) == 0);

            //分段编码
            if (enc == HeaderEncodingType.EncodingQuotedPrintable)
            {
                // For a non-matching charset, Q output comes from EncodeQuotedPrintableWord, which
                // does not fold at all.
                if (bUTF8)
                    return EncodeQuotedPrintableLines(startPos, bytes, bytes.Length).GetBuffer();
                else
                    return EncodeQuotedPrintableWord(startPos, bytes, bytes.Length, strCharset).GetBuffer();
            }

            if (bUTF8)
                return EncodeBase64Lines(startPos, bytes, bytes.Length).GetBuffer();

            // EncodeBase64Word splits on byte values, treating each byte above 127 as the first of
            // a pair.
            return EncodeBase64Word(startPos, bytes, bytes.Length, strCharset).GetBuffer();
        }

        /// <summary>
        /// 返回值的WORD标准编码 
        /// </summary>
        /// <param name="strINtext">字符串</param>
        /// <param name="startPos">开始位置</param>
        /// <param name="strCharset">Charset名</param>
        /// <param name="encodingType">首内容编码类型</param>
        /// <param name="bMultiBytes">是否进行一对多(byte)编码</param>
        /// <returns>编码后字符串</returns>
        public static byte[] EncodeFoldedHeader(int startPos, string strINtext, string strCharset = "utf-8", HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, bool bMultiBytes = true)
        {
            // Throws for an unknown charset name before any encoding choice is made.
            Encoding encoder = Encoding.GetEncoding(strCharset);
            byte[] bytes = encoder.GetBytes(strINtext);
            return EncodeFoldedHeader(startPos, bytes, strCharset, encodingType, bMultiBytes);
        }

        /// <summary>
        /// Ignores startPos and len: the whole array becomes one Q word with no folding, so the
        /// result can run longer than a header line.
        /// </summary>
        private static ByteString EncodeQuotedPrintableWord(int startPos, byte[] bytes, int len, string strCharset)
        {
            ByteBuffer sb = new();
            byte[] textPrefix = GetEncodedWordPrefix(strCharset, HeaderEncodingType.EncodingQuotedPrintable);
            sb.Write(textPrefix);
            sb.Append(QuotedPrintable.Encode(bytes, 0, bytes.Length));
            sb.Write(EncodedWordEnd);
            return sb.ToBlock();
        }

        // 按UTF-8字符分段进行QP编码
        private static ByteString EncodeQuotedPrintableLines(int startPos, byte[] bytes, int len)
        {
            // len2 is the read position; nLeft is the estimated Q length of the word being built;
            // orgIndex counts its raw bytes in bOrg.
            int len2 = 0;
            int nEnd = len2 + len;

            int nLeft = 0;
            int lineLen;
            byte[] bOrg = new byte[72 + 2];
            // The declared charset comes from a fixed string, not from a caller's parameter.
            byte[] org = GetEncodedWordPrefix(hdrvvqk.zowyhdpz(21286), HeaderEncodingType.EncodingQuotedPrintable);
            //=?<declaren charset>?Q?[content]?=CRLFTAB
            int prefixTail = org.Length + EncodedWordEnd.Length;
            // Example: if the prefix were 10 bytes, prefixTail is 12, and at startPos 9 the first
            // line's budget is 72 - 9 - 12 - 2 = 49. Later lines use 72 - 12 - 3 = 57, because the
            // three fold bytes replace the header-name offset.
            int maxLen = 72 - startPos - prefixTail - 2;
            int orgIndex = 0;

            ByteBuffer sb = new();
            while (len2 < nEnd)
            {
                // The lead byte gives the sequence length, so a multi-byte character is measured
                // and copied as a unit and is never split across two words.
                int chType = GetUtf8CharLength(bytes[len2]);
                lineLen = GetQuotedPrintableLength(bytes, len2, chType);

                // first, check if this content exceeds the length of a line
                if (nLeft + lineLen >= maxLen)
                {
                    // Flushes the buffered bytes as one word followed by the fold, switches the
                    // budget to the continuation value, and uses continue to retry the same
                    // character without advancing len2. Example: with maxLen 49 and nLeft 46, a
                    // character costing 3 gives 49 >= 49, so it starts the next word.
                    sb.Write(org);
                    sb.Append(QuotedPrintable.Encode(bOrg, 0, orgIndex));
                    sb.Write(EncodedWordEnd);
                    sb.Write(FoldSeparator);
                    maxLen = 72 - prefixTail - FoldSeparator.Length;
                    nLeft = 0;
                    orgIndex = 0;
                    continue;
                }

                //将内容添加到输出缓存中
                for (int i = 0; i < chType && len2 < nEnd; i++)
                    bOrg[orgIndex++] = bytes[len2++];

                // nLeft counts estimated encoded length, not raw bytes: an ASCII letter adds 1,
                // and a three-byte UTF-8 character adds 9.
                nLeft += lineLen;
            }

            // Flushes the last word with no fold after it, so the output ends with a complete
            // word.
            if (orgIndex > 0)
            {
                sb.Write(org);
                sb.Append(QuotedPrintable.Encode(bOrg, 0, orgIndex));
                sb.Write(EncodedWordEnd);
            }

            return sb.ToBlock();
        }

        // 计算字节经QP编码后的长度
        private static int GetQuotedPrintableLength(byte[] bytes, int startPost, int len)
        {
            // Estimates the Q length byte by byte. Bytes 32 to 126 count 1, except bytes 61 and
            // 63; those two and every other byte count 3, the size of an escape. For bytes 41 C3
            // A9, the sum is 1 + 3 + 3 = 7.
            int nsum = 0;
            int nEnd = startPost + len;

            while (startPost < nEnd)
            {
                int chr8 = bytes[startPost++];

                //symbol ?
                if (chr8 == 63)
                    nsum += 3;
                else if ((chr8 >= 32 && chr8 <= 60) || (chr8 >= 62 && chr8 <= 126))
                    nsum++;
                else
                    nsum += 3;
            }

            return nsum;
        }

        /// <summary>
        /// Splits on GetAnsiCharLength; startPos sets only the first line's budget, and len bounds
        /// the loop.
        /// </summary>
        private static ByteString EncodeBase64Word(int startPos, byte[] bytes, int len, string strCharset)
        {
            int nsum = 0;
            int nEnd = nsum + len;

            byte[] bOrg = new byte[72 + 2];
            int index = 0;
            byte[] org = GetEncodedWordPrefix(strCharset, HeaderEncodingType.EncodingBase64);

            // Each folded line holds a complete encoded word, and a byte above 127 is kept with
            // the byte after it, so no fold falls inside a word or a double-byte character.
            int prefixTail = org.Length + EncodedWordEnd.Length;
            int maxLen = 72 - startPos - prefixTail - 2;
            ByteBuffer ob = new();

            while (nsum < nEnd)
            {
                int chType = GetAnsiCharLength(bytes[nsum]);
                // (index + chType + 2) / 3 * 4 rounds the projected Base64 length up to whole
                // four-character groups. Example: index 30 plus a two-byte character gives 34 / 3
                // * 4 = 44, so if maxLen is 44 or less, the word is flushed first. The index > 0
                // test means each word gets at least one character.
                if (index > 0 && (index + chType + 2) / 3 * 4 >= maxLen)
                {
                    ob.Write(org);
                    ob.Append(Base64Codec.Encode(bOrg, 0, index, false, 76));
                    ob.Write(EncodedWordEnd);
                    ob.Write(FoldSeparator);
                    // Continuation lines carry no header name, so their budget drops startPos and
                    // uses the fold length in place of 2.
                    maxLen = 72 - prefixTail - FoldSeparator.Length;
                    index = 0;
                    continue;
                }

                // Copies the character's bytes and stops at the end of input when a lead byte has
                // no partner.
                int hits = 0;
                while (hits < chType && nsum < nEnd)
                {
                    bOrg[index++] = bytes[nsum++];
                    hits++;
                }
            }

            if (index > 0)
            {
                ob.Write(org);
                ob.Append(Base64Codec.Encode(bOrg, 0, index, false, 76));
                ob.Write(EncodedWordEnd);
            }

            return ob.ToBlock();
        }

        // 按UTF-8字符分段进行Base64编码
        private static ByteString EncodeBase64Lines(int startPos, byte[] bytes, int len)
        {
            int nsum = 0;
            int nEnd = nsum + len;

            byte[] bOrg = new byte[72 + 2];
            int index = 0;
            // The declared charset comes from a fixed string, not from a parameter.
            byte[] org = GetEncodedWordPrefix(hdrvvqk.zowyhdpz(21320), HeaderEncodingType.EncodingBase64);

            //=?<declaren charset>?B?[content]?=CRLFTAB
            int prefixTail = org.Length + EncodedWordEnd.Length;
            int maxLen = 72 - startPos - prefixTail - 2;
            ByteBuffer ob = new();

            while (nsum < nEnd)
            {
                int chType = GetUtf8CharLength(bytes[nsum]);
                // Uses the same projection as EncodeBase64Word, but chType comes from the UTF-8
                // lead byte, so a four-byte character is added whole or moved to the next word.
                if ((index + chType + 2) / 3 * 4 >= maxLen)
                {
                    ob.Write(org);
                    ob.Append(Base64Codec.Encode(bOrg, 0, index, false, 76));
                    ob.Write(EncodedWordEnd);
                    ob.Write(FoldSeparator);
                    maxLen = 72 - prefixTail - FoldSeparator.Length;
                    index = 0;
                    continue;
                }

                int hits = 0;
                while (hits < chType && nsum < nEnd)
                {
                    bOrg[index++] = bytes[nsum++];
                    hits++;
                }
            }

            if (index > 0)
            {
                ob.Write(org);
                ob.Append(Base64Codec.Encode(bOrg, 0, index, false, 76));
                ob.Write(EncodedWordEnd);
            }

            return ob.ToBlock();
        }

        private static bool NeedEncoding(int startPost, byte[] bytes)
        {
            // Example: 70 plain bytes at startPos 5 give 70 + 5 + 2 = 77 > 76, so the text is
            // encoded even when it is all ASCII.
            int total = bytes.Length;

            //=?<declaren charset>?[q/b]?[content]?=CRLFTAB
            if (total + startPost + 2 > 76)
            {
                return true;
            }

            for (int i = 0; i < total; i++)
            {
                byte by = bytes[i];
                // Any byte above 126 or below 32, including tab and CR, forces encoding.
                if (by > 126)
                    return true;

                if (by < 32)
                    return true;
            }

            return false;
        }

        private static byte[] GetEncodedWordPrefix(string strCharset, HeaderEncodingType encoding)
        {
            // Throws for Auto and None, so every caller must settle the type before asking for a
            // prefix.
            if (encoding != HeaderEncodingType.EncodingBase64 && 
                encoding != HeaderEncodingType.EncodingQuotedPrintable)
            {
                throw new ArgumentException(hdrvvqk.zowyhdpz(21385), hdrvvqk.zowyhdpz(21451));
            }

            // The charset name and a B-or-Q marker chosen by type fill the format string, and the
            // result is returned as UTF-8 bytes.
            string strPrefix = string.Format(hdrvvqk.zowyhdpz(20540), strCharset,
                (encoding == HeaderEncodingType.EncodingBase64) ? hdrvvqk.zowyhdpz(22366) : hdrvvqk.zowyhdpz(20513));
            return Encoding.UTF8.GetBytes(strPrefix);
        }

        //判断是ASCII和UTF-8
        private static int GetAnsiCharLength(byte ch)
        {
            // Any byte above 127 counts as the lead of a two-byte character, whatever its value;
            // all other bytes count as one.
            return ch > 127 ? 2 : 1;
        }
        //判断多字节ch代表的字符在UTF8编码占有的字节数
        private static int GetUtf8CharLength(byte ch)
        {
            // Reads the run of leading one bits: 110xxxxx gives 2, 1110xxxx gives 3, and 11110xxx
            // gives 4, with the longer 5- and 6-byte forms after that. Example: 0xE4 >> 4 is 14,
            // so 3. A continuation byte, 0xFE or 0xFF falls through to 1.
            if (ch <= 127)
                return 1;

            if ((ch >> 5) == 6)
                return 2;

            if ((ch >> 4) == 14)
                return 3;

            if ((ch >> 3) == 30)
                return 4;

            if ((ch >> 2) == 62)
                return 5;

            if ((ch >> 1) == 126)
                return 6;

            return 1;
        }

        /// <summary>
        /// Decoding MIME 编码字符串
        /// </summary>
        /// <param name="strMIME">MIME编码字符串</param>
        /// <param name="defaultCharset">默认的编码名</param>
        /// <param name="strFinalCharset">解码使用的编码名</param>
        /// <returns></returns>
        public static string DecodeHeader(string strMIME, string defaultCharset, out string strFinalCharset)
        {
            // Null or empty input returns the same fixed string for both the text and the charset,
            // without looking at defaultCharset.
            if (string.IsNullOrEmpty(strMIME))
            {
                strFinalCharset = hdrvvqk.zowyhdpz(22397);
                return hdrvvqk.zowyhdpz(22397);
            }

            Encoding enc = Encoding.UTF8;
            try
            {
                // When the name is unknown, UTF-8 is kept and defaultCharset is replaced by a
                // fixed name.
                enc = Encoding.GetEncoding(defaultCharset);
            }
            catch
            {
                defaultCharset = hdrvvqk.zowyhdpz(22430);
            }

            // The string goes back to bytes in that charset, so decoding works on raw bytes
            // throughout.
            byte[] bytes = enc.GetBytes(strMIME);
            return DecodeHeader(bytes, 0, bytes.Length, defaultCharset, out strFinalCharset);
        }

        public static string DecodeHeader(byte[] bytes, int startPos, int len, string defaultCharset, out string strFinalCharset)
        {
            // enData holds decoded bytes that share one charset, and sbText holds finished text.
            // Bytes become characters only when the charset changes or at the end, so a multi-byte
            // character split across two adjacent words of the same charset still decodes.
            ByteBuffer enData = new();
            StringBuilder sbText = new();
            ByteString text = UnfoldLines(bytes, startPos, len);

            Encoding enc = Encoding.UTF8;
            try
            {
                enc = Encoding.GetEncoding(defaultCharset);
            }
            catch
            {
                defaultCharset = hdrvvqk.zowyhdpz(22527);
            }

            int index = 0;
            int index1;
            bool afterWord = false;
            while ((index1 = text.IndexOf((ByteString)hdrvvqk.zowyhdpz(22498), index)) != -1)
            {
                // Spaces or tabs alone between two encoded words are dropped (RFC 2047), so the
                // pending bytes of the first word stay buffered for the next one.
                if (index1 > index && !(afterWord && IsBlank(text.Substring(index, index1 - index))))
                {
                    // Plain text is appended after any pending word bytes, and both are converted
                    // in one call with the current encoding.
                    enData.Append(text.Substring(index, index1 - index));
                    byte[] plainBytes = enData.ToBlock().Bytes;
                    sbText.Append(enc.GetString(plainBytes, 0, plainBytes.Length));
                    enData.Clear();
                }

                index = index1;

                //=?<charset>?<b/q>?[content]?=
                int index2 = text.IndexOf((ByteString)hdrvvqk.zowyhdpz(22521), index + 2);
                // Each search starts just past the previous hit. If the first search fails, or the
                // last one does, index2 is -1 and everything from index to the end goes to
                // DecodeWord as one piece.
                if (index2 != -1)
                {
                    int next = index2 + 1;
                    index2 = text.IndexOf((ByteString)hdrvvqk.zowyhdpz(22521), next);
                    if (index2 != -1)
                        next = index2 + 1;

                    index2 = text.IndexOf((ByteString)hdrvvqk.zowyhdpz(22503), next);
                }

                ByteString words = index2 != -1 ? text.Substring(index, index2 - index) : text.Substring(index);
                // index moves two bytes past index2; afterWord is false when the word ran to the
                // end of the text.
                index = index2 != -1 ? index2 + 2 : text.Length;
                afterWord = index2 != -1;

                string charset;
                ByteString decoded = DecodeWord(words, out charset);
                // Must run before the decoded bytes are appended, so the earlier bytes are flushed
                // under the old encoding and the new bytes start under the new one.
                ChangeCharset(ref enc, ref defaultCharset, sbText, enData, charset);
                enData.Append(decoded);
            }

            // Text left after the last word also goes through DecodeWord. If it has fewer than two
            // bytes of value 63, it comes back unchanged with an empty charset, so the encoding
            // stays as it was.
            if (index < text.Length)
            {
                string charset;
                ByteString decoded = DecodeWord(text.Substring(index), out charset);
                ChangeCharset(ref enc, ref defaultCharset, sbText, enData, charset);
                enData.Append(decoded);
            }

            if (enData.Length > 0)
            {
                byte[] srcBytes = enData.ToBlock().Bytes;
                sbText.Append(enc.GetString(srcBytes, 0, srcBytes.Length));
            }

            // Reports the last charset switched to, or else the input or fallback name.
            strFinalCharset = defaultCharset;
            return sbText.ToString();
        }

        // True when every byte is a space or a tab.
        private static bool IsBlank(ByteString text)
        {
            // An empty slice also counts as blank, but the caller only tests non-empty ones.
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != 32 && text[i] != 9)
                    return false;
            }

            return true;
        }

        private static void ChangeCharset(ref Encoding enc, ref string defaultCharset, StringBuilder sbText, ByteBuffer enData, string csWord)
        {
            // An empty name, from plain text or a malformed word, or the charset already in use
            // leaves the buffer alone, so consecutive words in one charset keep accumulating.
            if (string.IsNullOrEmpty(csWord))
                return;

            if (string.Compare(csWord, defaultCharset, true) == 0)
                return;

            // Buffered bytes are converted with the old encoding before the switch.
            byte[] srcBytes = enData.ToBlock().Bytes;
            sbText.Append(enc.GetString(srcBytes, 0, srcBytes.Length));
            enData.Clear();
            // For an unknown name, the catch keeps the old encoding and name, although the buffer
            // has already been flushed.
            try
            {
                enc = Encoding.GetEncoding(csWord);
                defaultCharset = csWord;
            }
            catch{ }
        }

        private static ByteString DecodeWord(ByteString words, out string csWord)
        {
            int start = 0;
            int end;

            // csWord stays empty on the returns made before the second byte 63 is found, which
            // tells ChangeCharset to keep the current encoding.
            csWord = "";

            // The first byte 63 ends the prefix and the second ends the charset name. Example: for
            // =?utf-8?B?QUJD, csWord is utf-8, start points at B, and QUJD decodes to ABC.
            end = words.IndexOfByte(63, start);
            if (end == -1)
                return words;

            end++;
            start = end;
            end = words.IndexOfByte(63, start);
            if (end == -1)
                return words;

            csWord = words.Substring(start, end - start).ToString();
            end++;
            start = end;

            // At least two bytes must remain: the type letter and the '?' that follows it.
            if (words.Length - start < 2)
                return words;

            if (words[start + 1] != '?')
                return words;

            if (words[start] == 'b' || words[start] == 'B')
            {
                return Base64Codec.Decode(words.Bytes, start + 2, words.Length - start - 2);
            }

            if (words[start] == 'q' || words[start] == 'Q')
            {
                return QuotedPrintable.Decode(words.Bytes, start + 2, words.Length - start - 2);
            }

            // An unknown type letter returns the payload undecoded, after the type and its '?'.
            return words.Substring(start + 2);
        }

        private static ByteString UnfoldLines(byte[] bytes, int startPos, int len)
        {
            //=?<source charset>?Q?[content]?=CRLFTAB
            ByteString[] lines = new ByteString(bytes, startPos, len).Split(10, true);

            // Lines are split at byte 10, each one trimmed, and rejoined with one space byte
            // unless a rule below skips it. An empty split gives an empty result instead of
            // failing on the last line.
            if (lines.Length == 0)
                return new ByteString();

            ByteBuffer sb = new();

            for (int i = 0; i < lines.Length - 1; i++)
            {
                ByteString line = lines[i].Trim();
                sb.Append(line);

                // No space is added where the current line contains this marker and the next line
                // holds an encoded-word end, or where the next line contains the marker, so encoded
                // words that follow each other join without a gap.
                if (line.IndexOf((ByteString)hdrvvqk.zowyhdpz(21585)) != -1
                    && lines[i + 1].IndexOf(EncodedWordEnd) != -1)
                    continue;

                if (lines[i + 1].IndexOf((ByteString)hdrvvqk.zowyhdpz(21585)) != -1)
                    continue;

                //merge
                sb.WriteByte(32);
            }
            //add last line
            sb.Append(lines[lines.Length - 1].Trim());
            return sb.ToBlock();
        }
    }
}
