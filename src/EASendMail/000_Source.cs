/*
 * Builds and reads MIME encoded words of the form "=?charset?B?...?=" or "=?charset?Q?...?=" for
 * mail headers. On the encoding side, text becomes bytes in the chosen charset. NeedsEncoding
 * decides in auto mode whether a header can stay as it is. The bytes then become either one word
 * or several words, each sized to fit a folded line, with folds between them. On the decoding
 * side, folded lines are joined, each word is located and decoded from Base64 or quoted-printable,
 * and the decoded bytes are held back until the charset changes or input ends, then turned into a
 * string. All members are static, so no state is shared between calls.
 */
using System;
using System.Data;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net.Security;

namespace EASendMail
{
    /// <summary>
    /// Static helpers only. Encoders return raw header bytes, and decoders return strings plus the
    /// last charset that took effect.
    /// </summary>
    internal sealed class EncodedWordCodec
    {
        /// <summary>
        /// Put between consecutive words by the folding encoders (CR, LF, tab), so each later word
        /// starts an indented continuation line. Its three bytes are subtracted from the limit of
        /// every line after the first.
        /// </summary>
        public static byte[] FoldSeparator = new byte[] { 13, 10, 9 };
        /// <summary>
        /// Closes every generated word. These are the same two bytes ("?=") that DecodeHeader
        /// searches for to find the end of a word.
        /// </summary>
        private static readonly byte[] EncodedWordSuffix = new byte[] { 63, 61 };

        private enum DecodeState
        {
            Start, Charset, Method, Text,
        }

        public static byte[] EncodeBase64Word(string text, string charset = "utf-8")
        {
            // Encoding.GetEncoding throws for an unknown charset name. Unlike
            // EncodeHeader(string), there is no fallback here.
            return EncodedWordCodec.EncodeBase64Word(System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset);
        }

        public static byte[] EncodeBase64Word(byte[] data, string charset = "utf-8")
        {
            // The whole input goes into a single word, however long. No splitting is done here;
            // the 76 passed below is the Base64 routine's own line argument.
            byte[] prefix = EncodedWordCodec.GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingBase64);
            zhgfltmn builder = new zhgfltmn();
            builder.zbbaetlk(prefix);
            builder.zbbaetli(zhgfltnj.zbtxdldg(data, 0, data.Length, false, 76));
            builder.zbbaetlk(EncodedWordSuffix);
            return builder.zbbaetlm().zkwclhxb();
        }

        public static byte[] EncodeQuotedPrintableWord(string text, string charset = "utf-8")
        {
            return EncodedWordCodec.EncodeQuotedPrintableWord(System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset);
        }

        public static byte[] EncodeQuotedPrintableWord(byte[] data, string charset = "utf-8")
        {
            // Same layout as the Base64 word: prefix, quoted-printable body, suffix, all in one
            // word with no splitting.
            byte[] prefix = EncodedWordCodec.GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
            zhgfltmn builder = new zhgfltmn();
            builder.zbbaetlk(prefix);
            builder.zbbaetli(zhgfltnl.zjsjuvvk(data, 0, data.Length));
            builder.zbbaetlk(EncodedWordSuffix);
            return builder.zbbaetlm().zkwclhxb();
        }

        public static string EncodeHeader(string text, string charset = "utf-8",
            HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            // An unknown or unsupported charset name is caught and the text is encoded as UTF-8.
            // The original charset label is still written into the word prefix.
            System.Text.Encoding encoding = System.Text.Encoding.UTF8;
            try
            {
                if (string.Compare(charset, "utf-8", true) != 0)
                {
                    encoding = System.Text.Encoding.GetEncoding(charset);
                }
            }
            catch
            {
            }

            byte[] encoded = EncodedWordCodec.EncodeHeader(encoding.GetBytes(text), charset, encodingType);
            // With EncodingNone, the bytes come back unchanged, so decoding with the same encoding
            // returns the input text. In every other case the result is either a word built from a
            // UTF-8-encoded ASCII prefix or untouched input that passed NeedsEncoding's 32–126
            // check, so reading it as UTF-8 gives the same characters.
            return (encodingType == HeaderEncodingType.EncodingNone ? encoding : System.Text.Encoding.UTF8).GetString(encoded, 0, encoded.Length);
        }

        public static byte[] EncodeHeader(byte[] data, string charset = "utf-8",
            HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            HeaderEncodingType type = encodingType;
            // A null array becomes an empty array. An empty array, or any input with EncodingNone,
            // is returned as the same instance, not a copy.
            if (type == HeaderEncodingType.EncodingNone || (data == null || data.Length == 0))
            {
                return data == null ? new byte[0] : data;
            }

            if (type == HeaderEncodingType.EncodingAuto)
            {
                // An offset of 0 means only the data length counts toward the 76-column test.
                if (!EncodedWordCodec.NeedsEncoding(0, data))
                {
                    return data;
                }
            }

            // Auto mode reaches this point only when encoding is needed, and it then falls to the
            // else branch, so auto always produces Base64.
            if (type == HeaderEncodingType.EncodingQuotedPrintable)
            {
                return EncodedWordCodec.EncodeQuotedPrintableWord(data, charset);
            }
            else
            {
                return EncodedWordCodec.EncodeBase64Word(data, charset);
            }
        }

        /// <summary>
        /// offset is the number of columns already used on the first line, such as a header name
        /// and colon. It shortens only the first word's budget; continuation lines always get the
        /// full budget.
        /// </summary>
        public static byte[] EncodeFoldedHeader(int offset, byte[] data, string charset = "utf-8",
            HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto,
            bool fold = true)
        {
            HeaderEncodingType type = encodingType;
            if (type == HeaderEncodingType.EncodingNone || (data == null || data.Length == 0))
            {
                return data == null ? new byte[0] : data;
            }

            if (type == HeaderEncodingType.EncodingAuto)
            {
                if (!EncodedWordCodec.NeedsEncoding(offset, data))
                {
                    return data;
                }
            }

            // Without folding, the result is one word on one line, even if it runs past the line
            // length.
            if (!fold)
            {
                if (type == HeaderEncodingType.EncodingQuotedPrintable)
                {
                    return EncodedWordCodec.EncodeQuotedPrintableWord(data, charset);
                }
                else
                {
                    return EncodedWordCodec.EncodeBase64Word(data, charset);
                }
            }

            // Only the exact name "utf-8" (any case) selects the UTF-8 splitters, which keep
            // multibyte sequences whole. Any other charset uses the quoted-printable single-word
            // path or the Base64 splitter with two-byte high-bit pairs.
            bool isUtf8 = string.Compare(charset, "utf-8", true) == 0;
            if (type == HeaderEncodingType.EncodingQuotedPrintable)
            {
                if (isUtf8)
                {
                    return EncodedWordCodec.EncodeUtf8QuotedPrintableLines(offset, data, data.Length).zkwclhxb();
                }
                else
                {
                    return EncodedWordCodec.EncodeQuotedPrintableLines(offset, data, data.Length, charset).zkwclhxb();
                }
            }
            else
            {
                if (isUtf8)
                {
                    return EncodedWordCodec.EncodeUtf8Base64Lines(offset, data, data.Length).zkwclhxb();
                }
                else
                {
                    return EncodedWordCodec.EncodeBase64Lines(offset, data, data.Length, charset).zkwclhxb();
                }
            }
        }

        public static byte[] EncodeFoldedHeader(int offset, string text, string charset = "utf-8",
            HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto,
            bool fold = true)
        {
            return EncodedWordCodec.EncodeFoldedHeader(offset, System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset, encodingType, fold);
        }

        /// <summary>
        /// Emits prefix, quoted-printable body of the whole array, and suffix as one word, without
        /// breaking it across lines.
        /// </summary>
        private static zhgfltmm EncodeQuotedPrintableLines(int offset, byte[] data, int count, string charset)
        {
            zhgfltmn builder = new zhgfltmn();
            byte[] prefix = EncodedWordCodec.GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
            builder.zbbaetlk(prefix);
            builder.zbbaetli(zhgfltnl.zjsjuvvk(data, 0, data.Length));
            builder.zbbaetlk(EncodedWordSuffix);
            zhgfltmm result = builder.zbbaetlm();
            return result;
        }

        private static zhgfltmm EncodeUtf8QuotedPrintableLines(int offset, byte[] data, int count)
        {
            // Words are filled by measuring each UTF-8 character's quoted-printable cost, so a
            // multibyte character is never split across two words.
            int maxLineLength = 72;
            byte[] prefix = EncodedWordCodec.GetEncodedWordPrefix("utf-8", HeaderEncodingType.EncodingQuotedPrintable);
            int overhead = prefix.Length + EncodedWordSuffix.Length;
            byte[] buffer = new byte[maxLineLength + 2];
            // With the 10-byte "=?utf-8?Q?" prefix and the 2-byte suffix, overhead is 12. For
            // offset 9, the first limit is 72-9-12-2 = 49 encoded bytes. Later lines get 72-12-3 =
            // 57. used counts encoded bytes; filled counts raw bytes in buffer.
            int used = 0, limit = maxLineLength - offset - overhead - 2, filled = 0;
            int index = 0;
            int end = index + count;
            zhgfltmn output = new zhgfltmn();
            while (index < end)
            {
                int charLength = GetUtf8CharLength(data[index]);
                int encodedLength = GetQuotedPrintableLength(data, index, charLength);

                // When the next character would reach the limit, the buffered bytes are written
                // out as one word, followed by a fold. Then continue runs without advancing index,
                // so the same character is measured again against the larger continuation limit.
                if (used + encodedLength >= limit)
                {
                    output.zbbaetlk(prefix);
                    output.zbbaetli(zhgfltnl.zjsjuvvk(buffer, 0, filled));
                    output.zbbaetlk(EncodedWordSuffix);
                    used = 0;
                    limit = maxLineLength - overhead - FoldSeparator.Length;

                    output.zbbaetlk(FoldSeparator);
                    filled = 0;
                    continue;
                }

                // Copies the whole character. The index < end check stops a sequence whose lead
                // byte promises more bytes than remain.
                for (int copied = 0; copied < charLength && index < end; copied++)
                {
                    buffer[filled++] = data[index++];
                }

                used += encodedLength;
            }

            // The final word gets no trailing fold, so the output never ends with CR LF tab.
            if (filled > 0)
            {
                output.zbbaetlk(prefix);
                output.zbbaetli(zhgfltnl.zjsjuvvk(buffer, 0, filled));
                output.zbbaetlk(EncodedWordSuffix);
            }

            return output.zbbaetlm();
        }

        /// <summary>
        /// Counts how many bytes the quoted-printable form of a run will take. For example, "a=b"
        /// costs 1+3+1 = 5, because '=' (61) is outside both one-byte ranges.
        /// </summary>
        private static int GetQuotedPrintableLength(byte[] data, int start, int count)
        {
            int length = 0;
            int end = start + count;
            while (start < end)
            {
                byte value = data[start++];
                // '?' sits inside the printable range but still costs three bytes. A literal '?'
                // inside a word would be taken by DecodeHeader as the word's closing delimiter.
                if (value == '?')
                {
                    length += 3;
                }
                else if ((value >= 32 && value <= 60) || (value >= 62 && value <= 126))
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
        /// Splits data into several Base64 words, each holding only whole characters (as measured
        /// by GetAnsiCharLength) and each fitting one folded line.
        /// </summary>
        private static zhgfltmm EncodeBase64Lines(int offset, byte[] data, int count, string charset)
        {
            int maxLineLength = 72;
            byte[] buffer = new byte[maxLineLength + 2];
            byte[] prefix = EncodedWordCodec.GetEncodedWordPrefix(charset, HeaderEncodingType.EncodingBase64);
            int overhead = prefix.Length + EncodedWordSuffix.Length;
            // Same budget scheme as the UTF-8 variant, but the prefix length depends on the
            // charset. For "iso-8859-1", "=?iso-8859-1?B?" is 15 bytes, so overhead is 17. With
            // offset 9, the first limit is 72-9-17-2 = 44 and later limits are 72-17-3 = 52.
            int limit = maxLineLength - offset - overhead - 2;
            int filled = 0;
            zhgfltmn output = new zhgfltmn();

            int index = 0;
            int end = index + count;
            while (index < end)
            {
                int charLength = GetAnsiCharLength(data[index]);

                // This is the Base64 length of the buffered bytes plus the next character, rounded
                // up to whole 4-character groups. With filled 30 and a one-byte character,
                // (30+1+2)/3*4 = 44 ≥ 44, so the 30 bytes go out as a 40-character word.
                if ((filled + charLength + 2) / 3 * 4 >= limit)
                {
                    output.zbbaetlk(prefix);
                    output.zbbaetli(zhgfltnj.zbtxdldg(buffer, 0, filled, false, 76));
                    output.zbbaetlk(EncodedWordSuffix);
                    output.zbbaetlk(FoldSeparator);
                    limit = maxLineLength - overhead - FoldSeparator.Length;
                    filled = 0;
                    continue;
                }

                for (int copied = 0; copied < charLength && index < end; copied++)
                {
                    buffer[filled++] = data[index++];
                }
            }

            if (filled > 0)
            {
                output.zbbaetlk(prefix);
                output.zbbaetli(zhgfltnj.zbtxdldg(buffer, 0, filled, false, 76));
                output.zbbaetlk(EncodedWordSuffix);
            }

            return output.zbbaetlm();
        }

        private static zhgfltmm EncodeUtf8Base64Lines(int offset, byte[] data, int count)
        {
            int maxLineLength = 72;
            byte[] buffer = new byte[maxLineLength + 2];
            byte[] prefix = EncodedWordCodec.GetEncodedWordPrefix("utf-8", HeaderEncodingType.EncodingBase64);
            int overhead = prefix.Length + EncodedWordSuffix.Length;
            int limit = maxLineLength - offset - overhead - 2;
            int filled = 0;
            zhgfltmn output = new zhgfltmn();

            int index = 0;
            int end = index + count;
            while (index < end)
            {
                // Same loop as EncodeBase64Lines, but a character's width comes from its UTF-8
                // lead byte. For offset 0 the limit is 72-0-12-2 = 58. At filled 42, adding one
                // byte gives (42+1+2)/3*4 = 60 ≥ 58, so 42 bytes are flushed as 56 Base64
                // characters.
                int charLength = GetUtf8CharLength(data[index]);

                if ((filled + charLength + 2) / 3 * 4 >= limit)
                {
                    output.zbbaetlk(prefix);
                    output.zbbaetli(zhgfltnj.zbtxdldg(buffer, 0, filled, false, 76));
                    output.zbbaetlk(EncodedWordSuffix);
                    output.zbbaetlk(FoldSeparator);
                    limit = maxLineLength - overhead - FoldSeparator.Length;
                    filled = 0;
                    continue;
                }

                for (int copied = 0; copied < charLength && index < end; copied++)
                {
                    buffer[filled++] = data[index++];
                }
            }

            if (filled > 0)
            {
                output.zbbaetlk(prefix);
                output.zbbaetli(zhgfltnj.zbtxdldg(buffer, 0, filled, false, 76));
                output.zbbaetlk(EncodedWordSuffix);
            }

            return output.zbbaetlm();
        }

        /// <summary>
        /// Encoding is needed when the header would pass 76 columns counting offset and two more
        /// bytes, or when any byte is a control byte or above 126. For example, offset 9 with 66
        /// plain ASCII bytes gives 77 &gt; 76, so it is still encoded.
        /// </summary>
        private static bool NeedsEncoding(int offset, byte[] data)
        {
            if (data.Length + offset + 2 > 76)
            {
                return true;
            }

            for (int i = 0; i < data.Length; i++)
            {
                byte value = data[i];
                if (value < 32 || value > 126)
                {
                    return true;
                }
            }

            return false;
        }

        private static byte[] GetEncodedWordPrefix(string charset, HeaderEncodingType encodingType)
        {
            // Auto and None are rejected with an exception, so every caller must resolve the
            // encoding type before asking for a prefix.
            if (encodingType != HeaderEncodingType.EncodingBase64 &&
                encodingType != HeaderEncodingType.EncodingQuotedPrintable)
            {
                throw new System.ArgumentException("Header encoding should be base64 or quoted-printable.", "headerEncoding");
            }

            // The charset name is inserted as given. For example, "utf-8" with Base64 gives
            // "=?utf-8?B?", which is 10 bytes.
            string prefix = string.Format("=?{0}?{1}?", charset, encodingType == HeaderEncodingType.EncodingBase64 ? "B" : "Q");

            return System.Text.Encoding.UTF8.GetBytes(prefix);
        }

        private static int GetAnsiCharLength(byte value)
        {
            // Any byte above 0x7F is treated as the first of a two-byte character and stays paired
            // with the next byte. ASCII bytes stand alone.
            return value > 0x7F ? 2 : 1;
        }

        /// <summary>
        /// Reads the sequence length from the UTF-8 lead byte's high bits. For example, 0xE4
        /// &gt;&gt; 4 is 0x0E, so the length is 3.
        /// </summary>
        private static int GetUtf8CharLength(byte value)
        {
            if (value <= 0x7F)
            {
                return 1;
            }

            if (value >> 0x05 == 0x06)
            {
                return 2;
            }

            if (value >> 0x04 == 0x0E)
            {
                return 3;
            }

            if (value >> 0x03 == 0x1E)
            {
                return 4;
            }

            if (value >> 0x02 == 0x3E)
            {
                return 5;
            }

            if (value >> 0x01 == 0x7E)
            {
                return 6;
            }

            // Continuation bytes (10xxxxxx) and 0xFE/0xFF match no pattern. They count as one
            // byte, so the splitters still move forward.
            return 1;
        }

        public static string DecodeHeader(string text, string charset, out string resultCharset)
        {
            // Null or empty text returns "" and reports an empty charset, without touching the
            // charset argument.
            if (string.IsNullOrEmpty(text))
            {
                resultCharset = "";
                return "";
            }

            System.Text.Encoding encoding = System.Text.Encoding.UTF8;
            try
            {
                encoding = System.Text.Encoding.GetEncoding(charset);
            }
            catch
            {
                // If the charset is unknown, the text is turned into bytes as UTF-8 and the
                // charset passed on becomes "utf-8".
                charset = "utf-8";
            }

            byte[] data = encoding.GetBytes(text);
            return EncodedWordCodec.DecodeHeader(data, 0, data.Length, charset, out resultCharset);
        }

        public static string DecodeHeader(byte[] data, int offset, int count, string charset, out string resultCharset)
        {
            // After unfolding, the header is scanned for "=?". Decoded word bytes and plain text
            // gather in buffer and are turned into a string only when the charset changes or at
            // the end. This lets adjacent words in the same charset rejoin a multibyte character
            // split between them.
            zhgfltmm header = UnfoldLines(data, offset, count);

            zhgfltmn buffer = new zhgfltmn();
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            System.Text.Encoding encoding = System.Text.Encoding.UTF8;
            try
            {
                encoding = System.Text.Encoding.GetEncoding(charset);
            }
            catch
            {
                charset = "utf-8";
            }

            int position = 0;
            int found;
            while ((found = header.zkwclhwk("=?", position)) != -1)
            {
                // Plain text before a word is kept, except whitespace-only gaps between two words.
                // position > 0 means a previous word has just ended. Text before the first word is
                // kept even when it is blank. The kept text is decoded together with any pending
                // word bytes.
                if (found > position && !(position > 0 && IsBlank(header, position, found)))
                {
                    buffer.zbbaetli(header.zkwclhxa(position, found - position));
                    byte[] pending = buffer.zbbaetlm().zlwnfjiq;
                    text.Append(encoding.GetString(pending, 0, pending.Length));
                    buffer.zbbaetlp();
                }

                position = found;

                // The end is found in steps: the '?' after the charset, the '?' after the B/Q
                // letter, then "?=". Skipping the first two '?' stops a "?=" that begins the
                // payload from being taken as the end.
                found = header.zkwclhwk("?", position + 2);
                if (found != -1)
                {
                    int next = found + 1;
                    found = header.zkwclhwk("?", next);
                    if (found != -1)
                    {
                        next = found + 1;
                    }

                    found = header.zkwclhwk("?=", next);
                }

                // Without a closing "?=", the rest of the header is taken as the word and scanning
                // ends.
                zhgfltmm word = found != -1 ? header.zkwclhxa(position, found - position) : header.zkwclhwz(position);
                position = found != -1 ? found + 2 : header.zlwnfjip;
                string wordCharset;
                zhgfltmm decoded = EncodedWordCodec.DecodeWord(word, out wordCharset);
                // Runs before the new bytes are added, so bytes already buffered are decoded with
                // the charset they were written in.
                SwitchCharset(ref encoding, ref charset, text, buffer, wordCharset);
                buffer.zbbaetli(decoded);
            }

            // Text after the last word, or the whole header when it holds no "=?", goes through
            // DecodeWord. If it has fewer than two '?' it comes back unchanged with no charset.
            if (position < header.zlwnfjip)
            {
                string tailCharset;
                zhgfltmm tail = EncodedWordCodec.DecodeWord(header.zkwclhwz(position), out tailCharset);
                SwitchCharset(ref encoding, ref charset, text, buffer, tailCharset);
                buffer.zbbaetli(tail);
            }

            if (buffer.zpfcqdsu > 0)
            {
                byte[] rest = buffer.zbbaetlm().zlwnfjiq;
                text.Append(encoding.GetString(rest, 0, rest.Length));
            }

            // Reports the last charset successfully switched to. If no word named a different one,
            // this is the caller's charset, or "utf-8" after a failed lookup.
            resultCharset = charset;
            return text.ToString();
        }

        /// <summary>
        /// True when every byte from start up to end is a space or a tab.
        /// </summary>
        private static bool IsBlank(zhgfltmm text, int start, int end)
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
        /// Called when a word names a charset. An empty or same-named charset (any case) changes
        /// nothing.
        /// </summary>
        private static void SwitchCharset(ref System.Text.Encoding encoding, ref string charset,
            System.Text.StringBuilder text, zhgfltmn buffer, string wordCharset)
        {
            if (string.IsNullOrEmpty(wordCharset) || string.Compare(wordCharset, charset, true) == 0)
            {
                return;
            }

            // Pending bytes are decoded and cleared before switching, because bytes from two
            // charsets cannot share one GetString call.
            byte[] pending = buffer.zbbaetlm().zlwnfjiq;
            text.Append(encoding.GetString(pending, 0, pending.Length));
            buffer.zbbaetlp();
            try
            {
                // If the new charset is unknown, the old encoding and name stay in effect. The
                // buffer has still been flushed at this point.
                encoding = System.Text.Encoding.GetEncoding(wordCharset);
                charset = wordCharset;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Expects a word from "=?" up to but not including "?=". Anything that does not follow the
        /// layout is returned as raw bytes.
        /// </summary>
        private static zhgfltmm DecodeWord(zhgfltmm word, out string charset)
        {
            charset = "";
            int start = 0;
            // The first '?' is normally the one inside "=?", so the charset starts just after it.
            int end = word.zkwclhwq(63, start);
            if (end == -1)
            {
                return word;
            }

            end++;
            start = end;
            end = word.zkwclhwq(63, start);
            if (end == -1)
            {
                return word;
            }

            charset = word.zkwclhxa(start, end - start).ToString();

            end++;
            start = end;
            // At least two bytes must follow the charset, and the second must be '?', so a marker
            // letter is present.
            if (word.zlwnfjip - start < 2 || word[start + 1] != '?')
            {
                return word;
            }

            if (word[start] == 'b' || word[start] == 'B')
            {
                return zhgfltnj.zbtxdldq(word.zlwnfjiq, start + 2, word.zlwnfjip - start - 2);
            }

            if (word[start] == 'q' || word[start] == 'Q')
            {
                return zhgfltnl.zjsjuvvw(word.zlwnfjiq, start + 2, word.zlwnfjip - start - 2);
            }

            // Any letter other than B or Q leaves the payload undecoded, with only the marker
            // removed.
            return word.zkwclhwz(start + 2);
        }

        /// <summary>
        /// Splits on LF, trims each line, and joins them with a space; the space between adjacent
        /// encoded words is dropped when decoding, while plain folded text keeps a word gap.
        /// </summary>
        private static zhgfltmm UnfoldLines(byte[] data, int offset, int count)
        {
            // Empty input produces an empty result. Each fold becomes a single space. For example,
            // "=?a?B?x?=" CR LF space "=?a?B?y?=" becomes two words joined by one space, and
            // DecodeHeader then drops that space.
            zhgfltmm[] lines = new zhgfltmm(data, offset, count).zkwclhve(10, true);

            if (lines.Length == 0)
            {
                return new zhgfltmm();
            }

            zhgfltmn builder = new zhgfltmn();
            for (int i = 0; i < lines.Length - 1; i++)
            {
                zhgfltmm line = lines[i].zkwclhvv();
                builder.zbbaetli(line);

                // Every fold gets back a single space; blanks between two encoded words are
                // dropped when the words are decoded.
                builder.zbbaetll(32);
            }

            builder.zbbaetli(lines[lines.Length - 1].zkwclhvv());
            return builder.zbbaetlm();
        }
    }

    /// <summary>
    /// Contains only a public parameterless constructor.
    /// </summary>
    internal class EncodedWordHelper
    {
        public EncodedWordHelper()
        {
        }
    }
}
