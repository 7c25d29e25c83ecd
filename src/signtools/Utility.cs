/*
 * Builds and parses the encoded words that carry non-ASCII text in mail headers, in the form
 * "=?charset?B?…?=" or "=?charset?Q?…?=". For encoding, text becomes bytes in the named charset,
 * and with the Auto choice NeedsEncoding decides whether any word is needed. The result is either
 * one word or a run of words joined by FoldingBreak, each holding only whole characters. For
 * decoding, DecodeHeaderBytes unfolds the lines, scans for "=?", decodes each word to raw bytes
 * and collects them until the charset changes, when SwitchCharset turns them into text. All
 * members are static and share only the byte constants FoldingBreak and EncodedWordEnd.
 */
using System;
using System.Text;
using EASendMail;

namespace signtools
{
    /// <summary>
    /// Encodes and decodes MIME header words
    /// </summary>
    internal sealed class HeaderWordCodec
    {
            /// <summary>
            /// Encoding.GetEncoding throws for an unknown charset name. The result is always a B
            /// word whatever the content, unlike EncodeHeaderBytes.
            /// </summary>
            public static byte[] EncodeBase64(string text, string charset = "utf-8")
            {
                return EncodeBase64Bytes(Encoding.GetEncoding(charset).GetBytes(text), charset);
            }
            /// <summary>
            /// The prefix, then data passed through zjlihyge.zdkjuhux with a 76 argument, then "?="
            /// go into a zjlihyfi buffer whose bytes are returned. Nothing is folded, so long data
            /// yields one long word.
            /// </summary>
            public static byte[] EncodeBase64Bytes(byte[] data, string charset = "utf-8")
            {
                var prefix = GetWordPrefix(charset, HeaderEncodingType.EncodingBase64); var buf = new zjlihyfi();
                buf.zyoevtuj(prefix); buf.zyoevtuh(zjlihyge.zdkjuhux(data, 0, data.Length, false, 76)); buf.zyoevtuj(EncodedWordEnd); return buf.zyoevtul().zxrcyopj();
            }
            public static byte[] EncodeQuotedPrintable(string text, string charset = "utf-8")
            {
                 return EncodeQuotedPrintableBytes(Encoding.GetEncoding(charset).GetBytes(text), charset);
            }
            /// <summary>
            /// Same layout as EncodeBase64Bytes, but the word is labeled Q and its body comes from
            /// zjlihygg.znkwowhw.
            /// </summary>
            public static byte[] EncodeQuotedPrintableBytes(byte[] data, string charset = "utf-8")
            {
                 var prefix = GetWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable); var buf = new zjlihyfi();
                buf.zyoevtuj(prefix); buf.zyoevtuh(zjlihygg.znkwowhw(data, 0, data.Length)); buf.zyoevtuj(EncodedWordEnd); return buf.zyoevtul().zxrcyopj();
            }
            public static string EncodeHeader(string text, string charset = "utf-8", HeaderEncodingType encoding = HeaderEncodingType.EncodingAuto)
            {
                var textEncoding = Encoding.UTF8;
                try
                {
                    // The text is turned into bytes in the charset the word is labeled with. An
                    // unknown charset falls back to UTF-8 through the empty catch.
                    textEncoding = Encoding.GetEncoding(charset);
                }
                catch { }
                var encoded = EncodeHeaderBytes(textEncoding.GetBytes(text), charset, encoding);
                // Encoded words are ASCII and read back as UTF-8; unencoded output returned as-is
                // holds bytes of textEncoding and is read back with it.
                return (encoding == HeaderEncodingType.EncodingNone ? textEncoding : Encoding.UTF8).GetString(encoded, 0, encoded.Length);
            }
            /// <summary>
            /// Choices are made in this order. None, null or empty input returns the input, or an
            /// empty array for null. Auto returns data unchanged when NeedsEncoding at offset 0 is
            /// false. Otherwise Q is used only when asked for, so Auto input that needs encoding
            /// becomes a B word.
            /// </summary>
            public static byte[] EncodeHeaderBytes(byte[] data, string charset = "utf-8", HeaderEncodingType encoding = HeaderEncodingType.EncodingAuto)
            {
                if (encoding == HeaderEncodingType.EncodingNone || data == null || data.Length == 0)
                    return data != null ? data : new byte[0];

                if (encoding == HeaderEncodingType.EncodingAuto && !NeedsEncoding(0, data))
                    return data;

                return encoding == HeaderEncodingType.EncodingQuotedPrintable ? EncodeQuotedPrintableBytes(data, charset) : EncodeBase64Bytes(data, charset);
            }

            /// <summary>
            /// Makes the same choice as EncodeHeaderBytes, but offset counts the columns already
            /// used on the first line. That changes both the NeedsEncoding length test and how much
            /// room the first folded word gets. With fold false, one unfolded word is returned.
            /// </summary>
            public static byte[] EncodeFoldedHeaderBytes(int offset, byte[] data, string charset = "utf-8", HeaderEncodingType encoding = HeaderEncodingType.EncodingAuto, bool fold = true)
            {
                if (encoding == HeaderEncodingType.EncodingNone || data == null || data.Length == 0)
                    return data != null ? data : new byte[0];

                if (encoding == HeaderEncodingType.EncodingAuto && !NeedsEncoding(offset, data))
                    return data;

                if (!fold) return encoding == HeaderEncodingType.EncodingQuotedPrintable ? EncodeQuotedPrintableBytes(data, charset) : EncodeBase64Bytes(data, charset);

                // Charset names compare ignoring case, so "UTF-8" also splits at UTF-8 sequence
                // boundaries. Other charsets split by GetAnsiCharLength for B, and for Q they go
                // to FoldQuotedPrintable.
                var isUtf8 = String.Compare(charset, "utf-8", true) == 0;
                return encoding == HeaderEncodingType.EncodingQuotedPrintable ? (isUtf8 ? FoldQuotedPrintableUtf8(offset, data, data.Length) : FoldQuotedPrintable(offset, data, data.Length, charset)).zxrcyopj() : (isUtf8 ? FoldBase64Utf8(offset, data, data.Length) : FoldBase64(offset, data, data.Length, charset)).zxrcyopj();
            }

            /// <summary>
            /// Encoding.GetEncoding throws here for an unknown charset, where EncodeHeader falls
            /// back to UTF-8.
            /// </summary>
            public static byte[] EncodeFoldedHeader(int offset, string text, string charset = "utf-8", HeaderEncodingType encoding = HeaderEncodingType.EncodingAuto, bool fold = true)
            {
                return EncodeFoldedHeaderBytes(offset, Encoding.GetEncoding(charset).GetBytes(text), charset, encoding, fold);
            }

            /// <summary>
            /// Builds one Q word over the whole of data with no FoldingBreak between parts.
            /// </summary>
            private static zjlihyfh FoldQuotedPrintable(int offset, byte[] data, int length, string charset)
            {
                var buf = new zjlihyfi(); var prefix = GetWordPrefix(charset, HeaderEncodingType.EncodingQuotedPrintable);
                buf.zyoevtuj(prefix); buf.zyoevtuh(zjlihygg.znkwowhw(data, 0, data.Length)); buf.zyoevtuj(EncodedWordEnd); var encoded = buf.zyoevtul(); return encoded;
            }
            /// <summary>
            /// Packs whole UTF-8 sequences into chunkbuf while their Q-encoded size stays under
            /// maxContentLen. It then emits the chunk as one word plus FoldingBreak and starts a
            /// new chunk.
            /// </summary>
            private static zjlihyfh FoldQuotedPrintableUtf8(int offset, byte[] data, int length)
            {
                int currpos = 0, lineend;
                const int maxlinelen = 72; var prefix = GetWordPrefix("utf-8", HeaderEncodingType.EncodingQuotedPrintable);
                var chunkbuf = new byte[maxlinelen + 2];
                var buf = new zjlihyfi(); lineend = currpos + length;
                // Worked example: "=?utf-8?Q?" is 10 bytes and "?=" is 2, so overhead is 12. With
                // offset 9 the first word gets 72 - 9 - 12 - 2 = 49 encoded bytes, and each later
                // line gets 72 - 12 - 3 = 57.
                var overhead = prefix.Length + EncodedWordEnd.Length; var maxContentLen = maxlinelen - offset - overhead - 2;
                int chunkLen = 0, encodedLen = 0;
                while (currpos < lineend)
                {
                    var symbeLen = GetUtf8SequenceLength(data[currpos]);
                    var symbeEncodedLen = GetQuotedPrintableLength(data, currpos, symbeLen);
                    // The test is strict: a sequence whose encoded size would reach the limit goes
                    // to the next word. The else branch leaves currpos where it is, so the same
                    // sequence is measured again against the fresh limit on the next pass.
                    if (encodedLen + symbeEncodedLen < maxContentLen)
                    {
                        int moveLen = 0;
                        // Copies the whole sequence. The currpos check stops a sequence cut short
                        // at the end of data from reading past it.
                        while (moveLen < symbeLen && currpos < lineend)
                        {
                            chunkbuf[chunkLen++] = data[currpos++];
                            moveLen++;
                        }

                        encodedLen += symbeEncodedLen;
                    }
                    else
                    {
                        buf.zyoevtuj(prefix);
                        buf.zyoevtuh(zjlihygg.znkwowhw(chunkbuf, 0, chunkLen));
                        buf.zyoevtuj(EncodedWordEnd);
                        buf.zyoevtuj(FoldingBreak);

                        // Later lines start after FoldingBreak rather than after the header name,
                        // so offset no longer applies.
                        chunkLen = 0; encodedLen = 0; maxContentLen = maxlinelen - overhead - FoldingBreak.Length;
                    }
                }
                // Flushes the last partial chunk. Nothing follows it, so the output does not end
                // with FoldingBreak.
                if (chunkLen > 0)
                {
                    buf.zyoevtuj(prefix);
                    buf.zyoevtuh(zjlihygg.znkwowhw(chunkbuf, 0, chunkLen));
                    buf.zyoevtuj(EncodedWordEnd);
                }

                return buf.zyoevtul();
            }

            /// <summary>
            /// Counts the Q-encoded size of count bytes from offset: 3 for each byte written as
            /// =XX, 1 for any other. Example: the bytes "a=" give 1 + 3 = 4, and a 3-byte UTF-8
            /// sequence of 8-bit bytes gives 9.
            /// </summary>
            private static int GetQuotedPrintableLength(byte[] data, int offset, int count)
            {
                var len = 0; int lineend = offset + count;
                while (offset < lineend)
                {
                    byte b = data[offset++];
                    // Must be escaped: '?', '=', CTLs and 8-bit
                    if (b == 0x3F /*? mark*/ || b == 0x3D /*= sign*/
                     || b < 0x20 /*CTL*/ || b > 0x7E /*8-bit*/)
                        len += 3;
                    else
                        ++len;
                }

                return len;
            }

            /// <summary>
            /// Chunks the same way as FoldBase64Utf8, but character size comes from
            /// GetAnsiCharLength. So any byte above 127 stays in the same word as the byte after
            /// it.
            /// </summary>
            private static zjlihyfh FoldBase64(int offset, byte[] data, int length, string charset)
            {
                int currpos = 0, lineend;
                const int maxlinelen = 72; var prefix = GetWordPrefix(charset, HeaderEncodingType.EncodingBase64);
                var chunkbuf = new byte[maxlinelen + 2];
                var buf = new zjlihyfi(); lineend = currpos + length;
                // The room left for the body is the line length minus the prefix, "?=" and the
                // columns already used.
                var overhead = prefix.Length + EncodedWordEnd.Length; var maxContentLen = maxlinelen - offset - overhead - 2;
                int chunkLen = 0;
                while (currpos < lineend)
                {
                    var symbeLen = GetAnsiCharLength(data[currpos]);
                    {
                        // Each encoded word holds only whole characters, so a break never lands
                        // inside a word.
                        if ((chunkLen + symbeLen + 2) / 3 * 4 >= maxContentLen)
                        {
                            buf.zyoevtuj(prefix);
                            buf.zyoevtuh(zjlihyge.zdkjuhux(chunkbuf, 0, chunkLen, false, 76));
                            buf.zyoevtuj(EncodedWordEnd);
                            buf.zyoevtuj(FoldingBreak);

                            chunkLen = 0;
                            maxContentLen = maxlinelen - overhead - FoldingBreak.Length;
                        }

                        int moveLen = 0;
                        while (moveLen < symbeLen && currpos < lineend)
                        {
                            chunkbuf[chunkLen++] = data[currpos++];
                            moveLen++;
                        }
                    }
                }

                if (chunkLen > 0)
                {
                    buf.zyoevtuj(prefix);
                    buf.zyoevtuh(zjlihyge.zdkjuhux(chunkbuf, 0, chunkLen, false, 76));
                    buf.zyoevtuj(EncodedWordEnd);
                }

                return buf.zyoevtul();
            }

            private static zjlihyfh FoldBase64Utf8(int offset, byte[] data, int length)
            {
                int currpos = 0, lineend;
                const int maxlinelen = 72; var prefix = GetWordPrefix("utf-8", HeaderEncodingType.EncodingBase64);
                var chunkbuf = new byte[maxlinelen + 2];
                var buf = new zjlihyfi(); lineend = currpos + length;
                var overhead = prefix.Length + EncodedWordEnd.Length; var maxContentLen = maxlinelen - offset - overhead - 2;
                int chunkLen = 0;
                while (currpos < lineend)
                {
                    var symbeLen = GetUtf8SequenceLength(data[currpos]);
                    {
                        // Estimates the Base64 size of the chunk plus the next character, rounded
                        // up to whole 4-byte groups. Example: chunkLen 40 and a 3-byte sequence
                        // give (40 + 3 + 2) / 3 * 4 = 60. That meets the offset-0 first-line limit
                        // of 72 - 0 - 12 - 2 = 58, so the chunk is flushed first. Unlike the Q
                        // fold, the flush comes before the copy, so the character lands in the new
                        // chunk in the same pass.
                        if ((chunkLen + symbeLen + 2) / 3 * 4 >= maxContentLen)
                        {
                            buf.zyoevtuj(prefix);
                            buf.zyoevtuh(zjlihyge.zdkjuhux(chunkbuf, 0, chunkLen, false, 76));
                            buf.zyoevtuj(EncodedWordEnd);
                            buf.zyoevtuj(FoldingBreak);

                            chunkLen = 0;
                            maxContentLen = maxlinelen - overhead - FoldingBreak.Length;
                        }

                        int moveLen = 0;
                        while (moveLen < symbeLen && currpos < lineend)
                        {
                            chunkbuf[chunkLen++] = data[currpos++];
                            moveLen++;
                        }
                    }
                }

                if (chunkLen > 0)
                {
                    buf.zyoevtuj(prefix);
                    buf.zyoevtuh(zjlihyge.zdkjuhux(chunkbuf, 0, chunkLen, false, 76));
                    buf.zyoevtuj(EncodedWordEnd);
                }

                return buf.zyoevtul();
            }

            /// <summary>
            /// Returns true when the byte count plus offset plus 2 exceeds 76, even for plain
            /// ASCII, or when any byte lies outside 32–126. Example: 70 ASCII bytes at offset 5
            /// give 77, so they must be encoded.
            /// </summary>
            private static bool NeedsEncoding(int offset, byte[] data)
            {
                if (data.Length + offset + 2 > 76) return true;

                for (var index = 0; index < data.Length; index++)
                {
                    var b = data[index];
                    if (b < 32 || b > 126)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Example: charset "iso-8859-1" with Base64 gives "=?iso-8859-1?B?". The charset goes
            /// in as given. Any encoding other than B or Q, Auto and None included, throws, so
            /// callers must settle the choice first.
            /// </summary>
            private static byte[] GetWordPrefix(string charset, HeaderEncodingType encoding)
            {
                if (encoding != HeaderEncodingType.EncodingBase64 && encoding != HeaderEncodingType.EncodingQuotedPrintable)
                    throw new ArgumentException("Undefined encoding custom", "custom");

                string prefix = string.Format("=?{0}?{1}?", charset, (encoding == HeaderEncodingType.EncodingBase64) ? "B" : "Q");
                return Encoding.UTF8.GetBytes(prefix);
            }

            /// <summary>
            /// Treats every byte above 127 as the lead of a 2-byte character and any other byte as
            /// one. No table for the real charset is consulted.
            /// </summary>
            private static int GetAnsiCharLength(byte value)
            {
                if (value > 127)
                    return 2;

                return 1;
            }

            /// <summary>
            /// Reads the sequence length from the high bits of a lead byte: for example 0xE4
            /// &gt;&gt; 4 is 0xE, which gives 3. Continuation bytes and unmatched leads fall
            /// through to 1, so a broken sequence is moved one byte at a time.
            /// </summary>
            private static int GetUtf8SequenceLength(byte value)//unicode lead byte
            {
                if (value <= 0x7f) return 1;
                if (value >> 5 == 0x6) return 2;
                if (value >> 4 == 0xe) return 3;
                if (value >> 3 == 0x1e) return 4;
                if (value >> 2 == 0x3e) return 5;
                if (value >> 1 == 0x7e) return 6;
                return 1;
            }

            /// <summary>
            /// Null or empty text returns "" with an empty lastCharset. Otherwise the text goes
            /// back to bytes in charset. For an unknown name those bytes come from UTF-8, but
            /// "iso-8859-1" is passed on as the charset for plain text.
            /// </summary>
            public static string DecodeHeader(string text, string charset, out string lastCharset)
            {
                if (String.IsNullOrEmpty(text))
                {
                    lastCharset = "";
                    return "";
                }

                var textEncoding = Encoding.UTF8;
                try { textEncoding = Encoding.GetEncoding(charset); } catch { charset = "iso-8859-1"; }
                var data = textEncoding.GetBytes(text);
                return DecodeHeaderBytes(data, 0, data.Length, charset, out lastCharset);
            }
            /// <summary>
            /// Plain text between words is decoded with the current charset. Each encoded word is
            /// decoded to raw bytes and gathered in buf, which becomes text only when the charset
            /// changes or at the end. So a multibyte character split across adjacent words in one
            /// charset is joined again. lastCharset reports the charset in force at the end.
            /// </summary>
            public static string DecodeHeaderBytes(byte[] data, int offset, int length, string charset, out string lastCharset)
            {
                var unfolded = UnfoldLines(data, offset, length);
                var buf = new zjlihyfi(); var result = new StringBuilder();

                var encd = Encoding.UTF8;
                try{ encd = Encoding.GetEncoding(charset);} catch { charset = "iso-8859-1"; }
                int off = 0, start;
                while ((start = unfolded.zxrcyoos("=?", off)) != -1)
                {
                    // Text before a word is kept unless it is only spaces and tabs between two
                    // words (off > 0). This drops the blanks UnfoldLines or the sender put between
                    // adjacent encoded words, while blanks before the first word stay.
                    if (start > off && !(off > 0 && IsBlank(unfolded, off, start)))
                    {
                        // The plain text is added after any decoded word bytes still in buf; all
                        // of it is decoded with encd and the buffer is cleared.
                        buf.zyoevtuh(unfolded.zxrcyopi(off, start - off));
                        var textData = buf.zyoevtul().zbtwujwr;
                        result.Append(encd.GetString(textData, 0, textData.Length));
                        buf.zyoevtuo();
                    }

                    off = start;
                    // The end of the word comes from two searches for the jlihyhg.zraituxv(16213)
                    // marker, then one for the zraituxv(16277) marker. If the first or the last
                    // search fails, end stays -1 and the word runs to the end of the data.
                    var end = unfolded.zxrcyoos(jlihyhg.zraituxv(16213), off + 2);
                    if (end != -1)
                    {
                        var next = end + 1;
                        end = unfolded.zxrcyoos(jlihyhg.zraituxv(16213), next);
                        if (end != -1)
                            next = end + 1;
                        end = unfolded.zxrcyoos(jlihyhg.zraituxv(16277), next);
                    }

                    var word = end != -1 ? unfolded.zxrcyopi(off, end - off) : unfolded.zxrcyoph(off);
                    // With an end found, the word excludes the two bytes at end and scanning
                    // resumes after them. Otherwise off moves to the length, so the tail step
                    // below is skipped.
                    off = end != -1 ? end + 2 : unfolded.zbtwujwq;

                    string wordCharset;
                    var decoded = DecodeWord(word, out wordCharset);
                    // Must run before the decoded bytes are added, so bytes of the previous
                    // charset are flushed with their own encoding before encd changes.
                    SwitchCharset(ref encd, ref charset, result, buf, wordCharset);
                    buf.zyoevtuh(decoded);
                }

                // Text after the last word goes through DecodeWord. Text with fewer than two '?'
                // bytes comes back unchanged with an empty charset, so SwitchCharset does nothing
                // and the text joins buf as it is.
                if (off < unfolded.zbtwujwq)
                {
                    string tailCharset;
                    var decoded = DecodeWord(unfolded.zxrcyoph(off), out tailCharset);
                    SwitchCharset(ref encd, ref charset, result, buf, tailCharset);
                    buf.zyoevtuh(decoded);
                }

                // Emits whatever is still buffered, using the last charset.
                if (buf.zvxpuqfp > 0)
                {
                    var byteArray = buf.zyoevtul().zbtwujwr;
                    result.Append(encd.GetString(byteArray, 0, byteArray.Length));
                }

                lastCharset = charset;
                return result.ToString();
            }

            /// <summary>
            /// True when every byte from start up to end is a space or a tab.
            /// </summary>
            private static bool IsBlank(zjlihyfh text, int start, int end)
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
            /// Does nothing when the word charset is empty or equals the current one, ignoring
            /// case. Otherwise the buffered bytes are decoded with the old encoding and the buffer
            /// is cleared before the switch. If the new name is unknown, the old encoding and name
            /// stay, but the flush has still happened.
            /// </summary>
            private static void SwitchCharset(ref Encoding encd, ref string currentCharset, StringBuilder result, zjlihyfi buffer, string charset)
            {
                if (!String.IsNullOrEmpty(charset))
                {
                    if (String.Compare(charset, currentCharset, true) != 0)
                    {
                        var byteData = buffer.zyoevtul().zbtwujwr;
                        result.Append(encd.GetString(byteData, 0, byteData.Length));
                        buffer.zyoevtuo(); //reuse buffer

                        try
                        {
                            encd = Encoding.GetEncoding(charset);
                            currentCharset = charset;
                        }
                        catch { }
                    }
                }
            }
            /// <summary>
            /// Splits the word on '?' bytes: the text between the first and second is the charset.
            /// The byte after the second must be followed by '?', and B or Q in either case picks
            /// the decoder for the rest.
            /// </summary>
            private static zjlihyfh DecodeWord(zjlihyfh word, out string charset)
            {
                int currCharSetStartPos = 0, currCharSetEndPos;
                charset = "";

                currCharSetEndPos = word.zxrcyooy(0x3f, currCharSetStartPos);
                if (currCharSetEndPos == -1)
                    return word;

                // Example: "=?utf-8?Q?a" has '?' at 1 and 7, so charset is "utf-8". Q sits at 8
                // and '?' at 9, and the body starts at 10 with length 1.
                currCharSetStartPos = currCharSetEndPos + 1;
                currCharSetEndPos = word.zxrcyooy(0x3f, currCharSetStartPos);
                if (currCharSetEndPos == -1)
                    return word;

                charset = word.zxrcyopi(currCharSetStartPos, currCharSetEndPos - currCharSetStartPos).ToString();

                currCharSetStartPos = currCharSetEndPos + 1;
                // With fewer than two bytes after the charset, or no '?' after the method letter,
                // the whole word comes back undecoded, though charset is already set.
                if (word.zbtwujwq - currCharSetStartPos < 2)
                    return word;
                if (word[currCharSetStartPos + 1] != 63)
                    return word;

                if (word[currCharSetStartPos] == 98 || word[currCharSetStartPos] == 66)
                    return zjlihyge.zdkjuhvh(word.zbtwujwr, currCharSetStartPos + 2, word.zbtwujwq - currCharSetStartPos - 2);

                if (word[currCharSetStartPos] == 113 || word[currCharSetStartPos] == 81)
                    return zjlihygg.znkwowii(word.zbtwujwr, currCharSetStartPos + 2, word.zbtwujwq - currCharSetStartPos - 2);

                // Any other method letter returns the text after it, undecoded.
                return word.zxrcyoph(currCharSetStartPos + 2);
            }

            /// <summary>
            /// Splits on LF bytes, passes each piece through zxrcyood and joins the pieces with one
            /// space; the last piece gets no trailing space. Input that yields no pieces gives an
            /// empty result.
            /// </summary>
            private static zjlihyfh UnfoldLines(byte[] data, int offset, int length)
            {
                var unparsedLines = new zjlihyfh(data, offset, length).zxrcyonm(10, true);
                if (unparsedLines.Length == 0)
                    return new zjlihyfh();

                var buf = new zjlihyfi(); int currLine = 0;

                while (currLine < unparsedLines.Length - 1)
                {
                    zjlihyfh parsedLine = unparsedLines[currLine].zxrcyood();
                    buf.zyoevtuh(parsedLine);
                    // A space is inserted between unfolded lines. Whitespace between adjacent
                    // encoded words is dropped when they are decoded.
                    buf.zyoevtuk(32);
                    currLine++;
                }

                buf.zyoevtuh(unparsedLines[unparsedLines.Length - 1].zxrcyood());
                return buf.zyoevtul();
            }

            /// <summary>
            /// CR, LF, then a tab that starts the continuation line. Its 3-byte length is what
            /// later lines subtract from their room.
            /// </summary>
            public static byte[] FoldingBreak = new byte[] { 13, 10, 9 };
            /// <summary>
            /// The "?=" that closes every encoded word, counted in each word's overhead.
            /// </summary>
            private static readonly byte[] EncodedWordEnd = new byte[] { 63, 61 };

            private enum WordPart : int
            {
                Start = 0,
                Charset = 1,
                Method = 2,
                Text = 3,
            }
    }

    internal class HeaderCodecHelper
    {
    }
}
