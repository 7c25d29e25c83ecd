/*
 * Gathers static helpers for building and reading mail: message and content IDs, text loading from
 * a file or URL, path joining, word wrapping, uudecoding and scanning of raw header bytes. The
 * boundary and header-field scanners walk a clone of the caller's ByteArray cursor with FindByte,
 * NextLine, ++ and +=. They cut strings whose lengths come from subtracting one cursor from
 * another. Both ID builders take their host part from GetComputerDomainName. The private static
 * strings are produced by Base64Decode while the type initializes.
 */
using System;
using System.IO;
using System.Text;

namespace EASendMail
{
    internal sealed class EASendMailFactory
    {
        public static int SmtpBeginTag = 76;
        public static string SmtpEol = "\r\n";
        /// <summary>
        /// Header folding break: CRLF followed by a tab, so the continuation line starts with
        /// whitespace, as RFC 5322 folding requires.
        /// </summary>
        public static string SmtpFoldEol = "\r\n\t";

        /// <summary>
        /// The 64 Base64 digits in index order, held as bytes through the platform default
        /// encoding.
        /// </summary>
        private static readonly byte[] m_Base64Alphabet = Encoding.Default.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");

        /// <summary>
        /// Decoded once during type initialization; a malformed literal would make
        /// Convert.FromBase64String throw, which surfaces as a TypeInitializationException on first
        /// use of the class.
        /// </summary>
        private static string m_MailGUID = Base64Decode("ezdFOUY2QjMyLTExMjAtNGQ1OC1BM0ExLUJEN0I4NjU0RUI3QX0=");

        private static string m_ClassGUID = Base64Decode("ezk5MkY3QzlFLUQwMDItNDhjNy1BNTU3LTNGQTJBMDNBN0MzQn0=");

        private static string m_SmpMailGUID = Base64Decode("e0FCMzNCNDZCLUQ1RUYtNDAwNS1BNEU1LTBCN0ZCRERFMUExM30=");

        private static string m_HandlerGUID = Base64Decode("e0IyMEE0QTUzLUU1M0ItNERCOS1BNjVELUJCREY2QzcxOUQzRn0=");

        /// <summary>
        /// Reads the decoded bytes with Encoding.Default, which is the ANSI code page on .NET
        /// Framework and UTF-8 on .NET Core, so only ASCII payloads decode the same on both.
        /// Invalid Base64 throws FormatException.
        /// </summary>
        internal static string Base64Decode(string encoded)
        {
            byte[] bytes = Convert.FromBase64String(encoded);
            return Encoding.Default.GetString(bytes, 0, bytes.Length);
        }

        #region Check Mails
        /// <summary>
        /// Returns false without parsing when bDeep is unset, when strText is longer than 2006
        /// characters, or when it is empty; a text of exactly 2006 characters still reaches
        /// ParseText. bDeep is checked first, so a null strText only throws when bDeep is true.
        /// </summary>
        internal static bool ParseTransferEncoding(string strText, string strRelativePath, bool bDeep)
        {
            if (!bDeep)
                return false;

            if (strText.Length > 1000 + 1000+ 6)
                return false;

            if (strText.Length == 0)
                return false;

            return ParseText(strText, strRelativePath, bDeep);
        }

        /// <summary>
        /// The outcome is whatever the static TextParser.ParseText returns for strText.
        /// </summary>
        internal static bool ParseText(string strText, string strRelativePath, bool bDeep)
        {            
            return TextParser.ParseText(strText);
        }

        internal static bool ParseClassType(string strText, Type t)
        {
            TextParser parser = new TextParser();
            parser.Parse(strText);
            return false;
        }

        #endregion Check Mails

        //uudecode
        public static int UUDecode(byte[] data, int offset, int count, ref byte[] output)
        {
            // Decodes count bytes of uuencoded text starting at offset and returns the number of
            // decoded bytes; when output is null nothing is written and only the count comes back.
            // Each line's first printable character gives its byte length. pad doubles as the flag
            // that this length has been read, and remaining counts the bytes still owed for the
            // current line.
            int returndata = 0;

            if (count == 0)
                return returndata;

            int pad = 0;
            int remaining = 0;

            ByteArray b = (ByteArray)data;
            b += offset;
            // end marks offset + count; each pass of the outer loop gathers one group of up to
            // four characters until b reaches that position.
            ByteArray end = b.Clone();
            end += count;

            while (b.Position != end.Position)
            {
                // Fresh per group, so a group cut short by a line end or a NUL decodes its missing
                // characters as zero.
                byte[] chars = new byte[4];
                int c = 0;

                do
                {
                    byte c0 = b.GetByte();
                    b++;

                    // A backtick stands for a space, so it decodes to the value 0.
                    if (c0 == 96)
                    {
                        c0 = 32;
                    }
                    else if ((c0 == 13) || (c0 == 10))
                    {
                        // A CRLF pair is consumed as one line end. The group stops at the buffer
                        // end or at a NUL; otherwise pad is cleared, so the next character is read
                        // as the new line's length. The CR or LF itself then fails the test below
                        // and is dropped.
                        if (c0 == 13 && b < end && b.GetByte() == 10)
                            b++;
                        if (!(b < end) || b.GetByte() == 0)
                            break;

                        pad = 0;
                    }
                    else if (c0 == 0)
                    {
                        break;
                    }

                    // Characters at or below space are skipped until a length has been read; after
                    // that even a space counts and becomes 0. Subtracting 32 maps the printable
                    // range onto six-bit values.
                    if (c0 > 32 || pad > 0)
                    {
                        c0 -= 32;

                        if (pad == 0)
                        {
                            pad = c0;
                            remaining = c0;
                        }
                        else
                        {
                            chars[c] = c0;
                            c++;
                        }
                    }
                } while (b < end && c < 4);

                // Only as many bytes as the length character announced are emitted. Example: the
                // line '#0V%T' has length 35-32=3 and values 16, 54, 5, 52. These give
                // (16<<2)+(54>>4)=67 'C', then (54<<4)+(5>>2)=865, cut by the byte cast to 97 'a',
                // then (5<<6)+52=372, cut to 116 't'.
                int bytes = System.Math.Min(remaining, 3);
                if (output != null)
                {
                    if (bytes > 0) output[returndata] = (byte)((chars[0] << 2) + (chars[1] >> 4));

                    if (bytes > 1) output[returndata + 1] = (byte)((chars[1] << 4) + (chars[2] >> 2));

                    if (bytes > 2) output[returndata + 2] = (byte)((chars[2] << 6) + chars[3]);
                }

                // returndata advances even when output is null, so both call modes report the same
                // count.
                returndata += bytes;
                remaining -= bytes;
            }

            return returndata;
        }

        //get text file
        public static string ReadFileContent(string path, Encoding encoding)
        {            
            // Any path whose first four characters are 'http' in any case, https URLs included, is
            // fetched with WebRequest; everything else is opened as a local file.
            string strIDHttp = "http";

            if(String.Compare(path, 0, strIDHttp,0, strIDHttp.Length, true) == 0)
            {
                System.Net.WebResponse response = System.Net.WebRequest.Create(path).GetResponse();
     
                Stream s = response.GetResponseStream();
                StringBuilder stringBuilderw = new System.Text.StringBuilder();
                byte[] f = new byte[512];
                int br;

                br = 0;
                // The Decoder carries partial multi-byte sequences between the 512-byte reads, so
                // a character split across two reads is still decoded once. chars is sized for the
                // most characters one full buffer can yield.
                Decoder decoder = encoding.GetDecoder();
                char[] chars = new char[encoding.GetMaxCharCount(f.Length)];
                while ((br = s.Read(f, 0, f.Length)) > 0)
                {
                    int cc = decoder.GetChars(f, 0, br, chars, 0);
                    stringBuilderw.Append(chars, 0, cc);
                }
                // A zero-byte call with flush set emits whatever the decoder still holds from the
                // last read.
                int rest = decoder.GetChars(f, 0, 0, chars, 0, true);
                stringBuilderw.Append(chars, 0, rest);
                
                s.Close();
                response.Close();
                return stringBuilderw.ToString();
            }

            // A local file is read into one buffer sized by the file length and decoded in a
            // single GetString call.
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);            
            byte[] data = new byte[fs.Length];
            fs.Read(data, 0, (int)fs.Length);
            fs.Close();

            return encoding.GetString(data, 0, data.Length);
        }

        
        //message id
        public static string BuildMessageID(string domain, MailStyle style, long ticks, int seq)
        {
            // Without a domain, the host name from GetComputerDomainName becomes the part after
            // '@'.
            if(String.IsNullOrEmpty(domain))
                domain = GetComputerDomainName();

            // The hash input is ticks and seq written back to back: ticks 638000 and seq 5 give
            // '6380005'.
            string str = String.Format("{0}{1}", ticks, seq);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(CommonUtil.GetHashString(str));

            // Characters 24 to 26 of the hash are replaced with seq in hex, at least three digits,
            // so seq 10 becomes '00a'. Values of 4096 or more give more digits and lengthen the
            // ID. The hash string must hold at least 27 characters, or Remove throws
            // ArgumentOutOfRangeException.
            string strSeq = seq.ToString("x3");
            stringBuilder.Remove(24, 3);
            stringBuilder.Insert(24, strSeq);

            if(style == MailStyle.EASendMail)
            {
                return String.Format("<{0}@{1}>", stringBuilder.ToString(), domain);
            }
            else if(style == MailStyle.OutlookExpressStyle)
            {                
                // This style overwrites fixed positions with '0' and '$' and cuts the ID to 30
                // characters, which needs a hash string of at least 30; the seq digits at 24 to 26
                // survive the cut.
                stringBuilder[0] = '0';
                stringBuilder[1] = '0';
                
                stringBuilder[12] = '$';
                stringBuilder[21] = '$';

                stringBuilder[22] = '0';
                stringBuilder[23] = '0';

                stringBuilder.Remove(30, stringBuilder.Length - 30);
                return String.Format("<{0}@{1}>", stringBuilder.ToString(), domain);
            }
            else if (style == MailStyle.OutlookStyle)
            {
                // This style keeps 28 characters and shifts each digit up to a letter, '0' to 'g'
                // through '9' to 'p', so '3' becomes 'j'. It then uppercases the result and joins
                // the domain with a dot instead of '@'.
                stringBuilder.Remove(28, stringBuilder.Length - 28);

                string data = stringBuilder.ToString();
                stringBuilder.Remove(0, stringBuilder.Length);

                for (int i = 0; i < data.Length; i++)
                {
                    int c1 = data[i];
                    if ( c1 >= '0' && c1 <= '9')
                    {
                        c1 = 'g' + c1 - '0';
                    } 
                    stringBuilder.Append(Convert.ToChar(c1));
                }

                return String.Format("<{0}.{1}>", stringBuilder.ToString().ToUpper(), domain);
            }

            // A MailStyle value not handled above yields an empty string instead of an ID.
            return "";
        }

        //get computer name
        public static string GetComputerDomainName()
        {
            // Builds a host label from the machine name: cut to 64 characters, passed through
            // EhloUtil.refineName, and trimmed of dots, hyphens, spaces and tabs at both ends. An
            // empty result becomes 'host'. Any exception is swallowed and the value assigned so
            // far is returned, which is 'host' only if Environment.MachineName itself threw.
            string strhost = "host";
            try
            {
                strhost = Environment.MachineName;
                if (strhost.Length > 64)
                {
                    strhost = strhost.Substring(0, 64);
                }

                strhost = EhloUtil.refineName(strhost, true).Trim(".- \t".ToCharArray());

                if (strhost.Length == 0)
                {
                    strhost = "host";
                }
            }
            catch
            {
            }
            
            return strhost;
        }


        public static string GetComputerDomainName2()
        {
            // 'PC1' becomes 'PC1.domain'; a name that already holds a dot comes back unchanged.
            string strhost = GetComputerDomainName();            

            // if name doesn't contain .
            if (strhost.IndexOf(".") == -1)
                strhost += ".domain";

            return strhost;
        }

        //content id
        public static string BuildContentID(MailStyle style, int seq)
        {
            // The host part is uppercased.
            string strhost = GetComputerDomainName().ToUpper();
            DateTime now = DateTime.Now;
            // The cast keeps only the low 32 bits of the tick count in the default unchecked
            // context, so the number repeats over time. seq is printed as ten digits, so 7 gives
            // '0000000007'.
            uint ticks = (uint)now.Ticks;

            return String.Format("{0}_{1}@{2}", ticks, seq.ToString("d10"), strhost);
        }

        //full path from a relative path
        public static string CombinePath(string path, string basePath)
        {
            // Anything holding a colon, such as 'C:\a.txt' or a URL, counts as absolute and is
            // returned unchanged.
            if (path.IndexOf(":") != -1)
                return path;

            string separators = "\\/";
            string strBase = basePath.TrimEnd(separators.ToCharArray());

            if (path.IndexOfAny(separators.ToCharArray()) == 0)
            {
                if (String.Compare(strBase, 0, "http://", 0, "http://".Length, true) == 0)
                {
                    int n = strBase.IndexOfAny(separators.ToCharArray(), "http://".Length);
                    if (n != -1)
                        strBase = strBase.Substring(0, n);
                }
                else if (String.Compare(strBase, 0, "https://", 0, "https://".Length, true) == 0)
                {
                    int n = strBase.IndexOfAny(separators.ToCharArray(), "https://".Length);
                    if (n != -1)
                        strBase = strBase.Substring(0, n);
                }
            }

            string strPath = path.TrimStart(separators.ToCharArray());
            // The joining separator follows the base: a base containing '/' joins with '/', any
            // other with a backslash, so 'C:\mail' and 'a.txt' give 'C:\mail\a.txt'.
            if (strBase.IndexOf('/') != -1)
                return String.Format("{0}/{1}", strBase, strPath);

            return String.Format("{0}\\{1}", strBase, strPath);
        }

        //content transfer encoding
        public static string GetTransferEncoding(TransferEncodingType TransferInformation)
        {
            // Both 8-bit variants produce the same header value '8bit', and any enum value not
            // listed falls back to '7bit'.
            string TransferEncoding = "7bit";
            switch(TransferInformation)
            {
                case TransferEncodingType.Encoding7bit:
                    TransferEncoding = "7bit";
                    break;

                case TransferEncodingType.EncodingBase64:
                    TransferEncoding = "base64";
                    break;

                case TransferEncodingType.EncodingQuotedPrintable:
                    TransferEncoding = "quoted-printable";
                    break;

                case TransferEncodingType.Encoding8bit:
                    TransferEncoding = "8bit";
                    break;

                case TransferEncodingType.Encoding8bitNoWrap:
                    TransferEncoding = "8bit";
                    break;
            }

            return TransferEncoding;
        }
        
        //word wrap
        public static string WordWrap(string subline, int lineLength, string eol)
        {
            // Breaks text into lines of at most lineLength characters, raised to 10 if smaller,
            // and ends each line with eol, which is CRLF when null. Null text gives an empty
            // string, and line breaks already in the text are kept and restart the count.
            int i, j = 0;
            StringBuilder substr = new StringBuilder();            
            if(subline == null)
                return substr.ToString();

            if(eol == null)
                eol = "\r\n";

            if(lineLength < 10)
            {
                lineLength = 10;
            }

            char[] trim = {' ','\t',';',',','?','!'};            
            i = 0;
            while (i < subline.Length)
            {
                if (subline.Length - i < lineLength)
                {
                    substr.Append (subline.Substring(i));
                    break;
                }

                string line = subline.Substring(i, lineLength);

                // Each LF inside the window is copied through and i moves past it; a window
                // shortened this way is rebuilt from the new i on the next pass.
                while ((j = line.IndexOf("\n")) != -1) // reach a new line
                {
                    substr.Append(line.Substring(0, j + 1));
                    line = line.Substring(j + 1);
                    i = i + j + 1;
                }

                if (line.Length < lineLength)
                    continue;

                // When the character at i + line.Length + 1 is CR or LF, the whole window is
                // copied without adding eol.
                if (i + line.Length < subline.Length - 1)
                {
                    char next = subline[i + line.Length + 1];
                    if (next == '\r' || next == '\n')
                    {
                        substr.Append(line);
                        i = i + line.Length;
                        continue;
                    }
                }

                // Wrap at white spaces 
                j = line.LastIndexOfAny(trim);
                // The break falls after the last space, tab, ';', ',', '?' or '!', which stays at
                // the end of the line. Example with lineLength 10: 'hello world again' gives
                // 'hello ' + eol, then 'world ' + eol, then 'again' as the short tail.
                if (j != -1)
                {
                    substr.Append(line.Substring(0, j + 1));
                    substr.Append(eol);
                    i = i + j + 1;
                    continue;
                }

                // With no break character in the window, the line is cut hard at exactly
                // lineLength characters.
                substr.Append(line);
                substr.Append(eol);
                i = i + line.Length;
            }
            return substr.ToString();
        }

        
        //find Filename
        public static string GetCutFilename(string Longpath)
        {
            // Keeps what follows the last backslash or slash, trimmed, so 'C:\dir\ b.txt ' gives
            // 'b.txt'; a null path throws.
            int n = Longpath.LastIndexOfAny(new char[] { '\\', '/' });            
            if( n == -1)
                return Longpath.Trim();

            return Longpath.Substring(n + 1).Trim();
        }

        /// <summary>
        /// Returns the first item of a ';'-separated header value, trimmed of whitespace and ';',
        /// so 'text/plain; charset=utf-8' gives 'text/plain'. Without a ';' the whole text is used.
        /// Only an empty cursor returns false.
        /// </summary>
        public static bool ParseListValue(ByteArray merchant, ref string value)
        {
            value = "";
            if (merchant.IsEmpty())
                return false;

            ByteArray ss_Value = merchant.FindByte(59);
            if (ss_Value == null)
            {
                value = merchant.ToString();
            }
            else
            {
                // The distance between the ';' cursor and the start gives the length of the first
                // item.
                value = merchant.Substring(ss_Value - merchant);
            }

            value = value.Trim(" \r\n\t;".ToCharArray());

            return true;
        }

        /// <summary>
        /// Finds the value of parameter strKey after a ';' in a header value, so key 'boundary' in
        /// multipart/mixed; boundary="abc" yields abc. The text before the first ';' is never
        /// tested as a parameter.
        /// </summary>
        public static bool ParseBoundaryValue(ByteArray hdr1, string strKey, ref string strBoundary)
        {
            strBoundary = "";
            if (hdr1.IsEmpty() || strKey.Length == 0)
                return false;

            ByteArray strIDBoundary = hdr1.Clone();
            if (strIDBoundary.Length == 0)
                return false;

            while ((strIDBoundary = strIDBoundary.FindByte(59)) != null)
            {
                // Skips the ';' and any whitespace or line breaks before the parameter name;
                // reaching the end here means no match.
                while (strIDBoundary.Value == 59 || strIDBoundary.Value == 32 || strIDBoundary.Value == 9 || strIDBoundary.Value == 13 || strIDBoundary.Value == 10)
                {
                    strIDBoundary++;
                }

                if (strIDBoundary.IsEnd)
                    return false;

                // A different name sends the loop on to the next ';'.
                if (ByteArray.Compare(strIDBoundary, strKey, strKey.Length) != 0)
                    continue;

                strIDBoundary += strKey.Length;
                while (strIDBoundary.Value == 32 || strIDBoundary.Value == 9 || strIDBoundary.Value == 13 || strIDBoundary.Value == 10)
                {
                    strIDBoundary++;
                }

                if (strIDBoundary.IsEnd)
                    return false;

                // The name must be followed by '=' after optional whitespace; otherwise the search
                // moves on.
                if (strIDBoundary.Value != 61)
                    continue;

                strIDBoundary++;
                while (strIDBoundary.Value == 32 || strIDBoundary.Value == 9 || strIDBoundary.Value == 13 || strIDBoundary.Value == 10)
                {
                    strIDBoundary++;
                }

                // An '=' with nothing after it still succeeds and leaves strBoundary empty.
                if (strIDBoundary.IsEnd)
                    return true;

                // A quoted value ends at the closing quote, so a ';' inside the quotes is kept. An
                // unquoted value ends at the next ';' or at the end of the data.
                byte c_Filter = 59;
                if (strIDBoundary.Value == 34)
                {
                    strIDBoundary++;
                    c_Filter = 34;
                }

                ByteArray strSentenceEnd = strIDBoundary.FindByte(c_Filter);
                if (strSentenceEnd == null)
                {
                    strBoundary = strIDBoundary.ToString();
                }
                else
                {
                    strBoundary = strIDBoundary.Substring(strSentenceEnd - strIDBoundary);
                }
                strBoundary = strBoundary.Trim(" \r\n\t;\"".ToCharArray());

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the name and value of the header field at zero-based index holderId. lengh
        /// receives the offset from hdr1 to the end of that field's raw value. Lines starting with
        /// a space or tab are continuations and are not counted as fields.
        /// </summary>
        public static bool NextName2Value(ByteArray hdr1, ref string strName, ref string strValue, int holderId, ref int lengh)
        {
            ByteArray begin = hdr1.Clone();
            int index = 0;
            bool bFirst = true;

            strValue = "";
            strName = "";

            if (begin.IsEmpty())
                return false;

            if (begin.Length == 0)
                return false;

            while (true)
            {
                if (!bFirst)
                {
                    if (begin.IsEnd)
                        return false;

                    begin = begin.FindByte(10);
                    if (begin == null)
                        return false;
                }

                bFirst = false;

                if (begin.Value == 10)
                {
                    begin++;
                    if (begin.Value == 32)
                        continue;

                    if (begin.Value == 9)
                        continue;

                    // A CRLF right after a line end is the blank line that closes the header
                    // block, so the index was not reached.
                    if (ByteArray.Compare(begin, "\r\n", "\r\n".Length) == 0)
                        return false;
                }

                // Text up to the next ':' is the field name; if no ':' follows, the search steps
                // on to the next line.
                ByteArray branchItem = begin.FindByte(58);
                if (branchItem == null)
                {
                    begin++;
                    continue;
                }

                strName = begin.Substring(branchItem - begin);
                begin = branchItem.Clone();
                if (begin.Value != 58)
                    continue;

                begin++;
                if (index == holderId)
                    break;

                index++;
            }

            //search value
            ByteArray lineStart = begin.Clone();
            ByteArray finish = null;
            bool bFound = false;
            while ((finish = lineStart.FindByte(10)) != null)
            {
                finish++;
                if (finish.Value != 32 && finish.Value != 9)
                {
                    strValue = begin.Substring(finish - begin);
                    bFound = true;
                    break;
                }

                lineStart = finish.Clone();
            }

            if (!bFound)
                strValue = begin.ToString();

            // lengh uses the untrimmed value. Example: for 'A: 1\r\nB: 2\r\n\r\n' with holderId 1,
            // the name is 'B' and the value starts at offset 8. The raw value ' 2\r\n' is 4 bytes,
            // so lengh is 12, the offset of the blank line, and the trimmed value is '2'.
            lengh = begin - hdr1 + strValue.Length;
            strName = strName.Trim("\r\n\t ".ToCharArray());
            strValue = strValue.Trim("\r\n\t ".ToCharArray());
            return true;
        }

        /// <summary>
        /// Finds the first header line that starts with key directly followed by ':' and returns
        /// its value. position receives where that line starts, and length the offset from text to
        /// the end of the raw value. Requiring ':' right after the key keeps 'Content' from
        /// matching 'Content-Type'. Folded lines are skipped, and a line starting with CR or LF
        /// ends the search with false.
        /// </summary>
        public static bool ParseHeaderBoundary(ByteArray text, string key, ref string value, ref int position, ref int length)
        {
            ByteArray val = text.Clone();
            bool bFirst = true;

            value = "";

            if (key.Length == 0)
                return false;

            if (val.IsEmpty())
                return false;

            while (true)
            {
                if (!bFirst)
                {
                    if (val.IsEnd)
                        return false;

                    val = val.NextLine();
                    if (val == null)
                        return false;

                    if (val.Value == 32 || val.Value == 9)
                        continue;

                    if (val.Value == 13 || val.Value == 10)
                        return false;
                }

                bFirst = false;

                if (ByteArray.Compare(val, key, key.Length) != 0)
                    continue;

                // Taken before the cursor moves past the key, so it marks the start of the
                // matching line.
                position = val.Position;
                val += key.Length;
                if (val.Value != 58)
                    continue;

                val++;
                break;
            }

            ByteArray lineStart = val.Clone();
            ByteArray end = null;
            bool bFound = false;
            // Same folding rule as NextName2Value, with NextLine stepping from line to line.
            while ((end = lineStart.NextLine()) != null)
            {
                if (end.Value != 32 && end.Value != 9)
                {
                    value = val.Substring(end - val);
                    bFound = true;
                    break;
                }

                lineStart = end.Clone();
            }

            if (!bFound)
                value = val.ToString();

            // Counts from text to just after the colon, plus the untrimmed value.
            length = val - text + value.Length;
            value = value.Trim("\r\n \t".ToCharArray());
            return true;
        }

        //default charset
        public static string GetDefaultCharset()
        {
            // A fixed charset name; no system setting is consulted.
            return "utf-8";
        }
    }
}
