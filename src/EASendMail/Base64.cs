/*
 * Collects static helpers for the mail engine: a decoder that turns length-prefixed text lines,
 * each character offset by 32, into bytes; a reader that loads text from a URL or a file; builders
 * for message identifiers from a tick, a counter and the machine name; and parsers that pull
 * headers and semicolon-separated parameters out of raw header bytes through an XMLDecoder cursor.
 * Literal strings are fetched from StringTable by number instead of being written inline. The
 * static constructor fills the shared fields once, before any member is used. The header parsers
 * work on clones of the cursor they are given and report where a value ends as an offset from that
 * cursor.
 */
#pragma warning disable 1591

using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;

namespace EASendMail
{
    internal sealed class Base64
    {
        public static int base64_losize;
        public static string s_X;
        public static string s_Y;
        private static readonly Byte[] m_ourpad;

        private static string m_f;
        private static string m_fn;
        private static string m_g;
        private static string m_fa;
        public Base64()
        {        
        }

        /// <summary>
        /// Runs once before first use. The last four fields are stored as the text decoded by
        /// DecodeBase64String, so each of those table entries must be valid Base64 or type
        /// initialization fails.
        /// </summary>
        static Base64()
        {
            base64_losize = 76;
            s_X = StringTable.Get(14447);
            s_Y = StringTable.Get(14578);
            m_ourpad = Encoding.Default.GetBytes(StringTable.Get(15258));
            m_f = DecodeBase64String(StringTable.Get(14444));
            m_fn = DecodeBase64String(StringTable.Get(15321));
            m_g = DecodeBase64String(StringTable.Get(14503));
            m_fa = DecodeBase64String(StringTable.Get(14356));
        }

        /// <summary>
        /// Throws FormatException on input that is not valid Base64. The bytes become text through
        /// Encoding.Default, so the result follows the platform's default code page.
        /// </summary>
        internal static string DecodeBase64String(string value)
        {
            byte[] bytes = Convert.FromBase64String(value);
            return Encoding.Default.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Rejects three cases before the full check: a disabled flag, an empty key, or one longer
        /// than 2006 characters. A null key throws on the Length check.
        /// </summary>
        internal static bool ValidateKey(string key, string name, bool enabled)
        {
            if (!enabled)
            {
                return false;
            }
            if (key.Length > 2006)
            {
                return false;
            }

            if (key.Length == 0)
            {
                return false;
            }
            return VerifyKey(key, name, enabled);
        }

        /// <summary>
        /// Delegates the check to MDecoder.IsValid.
        /// </summary>
        internal static bool VerifyKey(string key, string name, bool enabled)
        {
            return MDecoder.IsValid(key);        
        }

        internal static bool ParseKey(string key, Type type)
        {
            MDecoder decoder = new MDecoder();
            decoder.Decode(key);
            return false;            
        }

        /// <summary>
        /// Each line's first significant character, minus 32, gives how many bytes that line holds.
        /// Every later character, minus 32, is one 6-bit value, and four such values make up to
        /// three bytes. With ourpad null the method only counts bytes. It returns the total
        /// written.
        /// </summary>
        public static int b64_decode(Byte[] base64, int offset, int len, ref Byte[] ourpad)
        {
            int n = 0;
            if (len == 0)
            {
                return n;
            }

            int OurByte = 0;                        /* line length byte */
            int remaining = 0;                      /* bytes left in the line */
            int at_char = 0;                        /* current char in quartet */

            // The cast wraps the array in a cursor. A second cursor moved len bytes past the start
            // marks where decoding stops.
            XMLDecoder _base64 = (XMLDecoder)base64;
            _base64 += offset;
            XMLDecoder _end = _base64.Clone();
            _end += len;

            while (_base64.Position < _end.Position)
            {
                // A fresh zeroed quartet means any slots left unfilled by an early break
                // contribute zero bits.
                Byte[] quartet = new Byte[4];
                at_char = 0;
                do
                {
                    byte ch = _base64.GetByte();
                    _base64++;

                    // A backtick is read as a space, so it becomes a zero value after the 32 is
                    // taken off.
                    if (ch == '`')
                    {
                        ch = 32;
                    }
                    else if (ch == '\r' || ch == '\n')
                    {
                        // A CR also skips the LF after it, so a CR LF pair is consumed as one
                        // break. A zero byte after the break ends the quartet early.
                        if (_base64.Position >= _end.Position)
                            break;
                        if (ch == '\r' && _base64.GetByte() == '\n')
                            _base64++;
                        if (_base64.Position >= _end.Position || _base64.GetByte() == 0)
                            break;

                        // Clearing the length marks the next significant character as the new
                        // line's byte count. The break character itself falls through without
                        // effect, because it is not above 32.
                        OurByte = 0;
                    }
                    else if (ch == 0)
                    {
                        break;
                    }

                    // A space counts as data once a line length is known. Before that, spaces and
                    // control bytes are skipped.
                    if (ch > 32 || OurByte > 0)
                    {
                        ch -= 32;
                        if (OurByte == 0)
                        {
                            OurByte = ch;
                            remaining = ch;
                        }
                        else
                        {
                            quartet[at_char++] = ch;
                        }
                    }
                } while (_base64 < _end && at_char < 4);

                // remaining never drops below zero, because at most remaining bytes are taken each
                // time. A line whose count is not a multiple of three ends with a short group.
                // Example: quartet values 1,2,3,4 from "!\"#$" give (1<<2)+(2>>4)=4,
                // (2<<4)+(3>>2)=32 and (3<<6)+4=196.
                int bytes = System.Math.Min(remaining, 3);
                if (ourpad != null)
                {
                    if (bytes > 0) ourpad[n] = (byte)((quartet[0] << 2) + (quartet[1] >> 4));
                    if (bytes > 1) ourpad[n + 1] = (byte)((quartet[1] << 4) + (quartet[2] >> 2));
                    if (bytes > 2) ourpad[n + 2] = (byte)((quartet[2] << 6) + quartet[3]);
                }

                // The count grows by at most three, limited by the bytes still left in the line as
                // given by its length character.
                n += bytes;
                remaining -= bytes;
            }

            return n;
        }

        /* get string data from a web url or file */
        public static string ReadText(string location, Encoding encoding)
        {
            // A location starting with this prefix, compared case-insensitively, is fetched over
            // WebRequest. Anything else is opened as a local path.
            string scheme = StringTable.Get(3141);
            if (String.Compare(location, 0, scheme, 0, scheme.Length, true) == 0)
            {
                WebRequest request = WebRequest.Create(location);
                WebResponse response = request.GetResponse();

                Stream stream = response.GetResponseStream();
                int bytesRead;
                StringBuilder sb = new StringBuilder();
                byte[] bytes = new byte[512];
                Decoder decoder = encoding.GetDecoder();
                char[] chars = new char[encoding.GetMaxCharCount(bytes.Length)];

                while ((bytesRead = stream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    // One decoder is kept across the 512-byte chunks, so a multi-byte character
                    // split across two reads still decodes.
                    int charCount = decoder.GetChars(bytes, 0, bytesRead, chars, 0);
                    sb.Append(chars, 0, charCount);
                }
                // The final call with flush set emits any bytes the decoder still holds from an
                // incomplete character at the end of the stream.
                int rest = decoder.GetChars(bytes, 0, 0, chars, 0, true);
                sb.Append(chars, 0, rest);

                stream.Close();
                response.Close();

                return sb.ToString();
            }

            // The whole file is read in one call sized to its length and decoded in one step with
            // the given encoding.
            FileStream fs = new FileStream(location, FileMode.Open, FileAccess.Read, FileShare.Read);
            Byte[] bytesQP = new byte[fs.Length];
            fs.Read(bytesQP, 0, (int)fs.Length);
            fs.Close();

            return encoding.GetString(bytesQP, 0, bytesQP.Length);
        }

        /// <summary>
        /// A null or empty account falls back to the local machine name. The formatted tick and
        /// counter are encoded, and three characters at index 24 are swapped for the counter
        /// formatted again. The encoded text must be at least 27 characters long, or Remove throws.
        /// Styles other than the three handled return an empty string.
        /// </summary>
        public static string BuildMessageId(string sAccount, MailStyle mailstyle, Int64 tick, int r)
        {
            string account = String.IsNullOrEmpty(sAccount) ? GetMachineName() : sAccount;

            string message = string.Format(StringTable.Get(3464), tick, r);
            StringBuilder sb = new StringBuilder();
            sb.Append(Mail7bit.Encode(message));
            string suffix = r.ToString(StringTable.Get(3544));
            sb.Remove(24, 3);
            sb.Insert(24, suffix);

            if (mailstyle == MailStyle.None)
            {
                return string.Format(StringTable.Get(556), sb.ToString(), account);
            }

            if (mailstyle == MailStyle.OutlookExpressStyle)
            {
                // Fixed characters are overwritten at set positions, then the text is cut to 30
                // characters. That cut throws if the text is shorter.
                sb[0] = '0';
                sb[1] = '0';
                sb[12] = '$';
                sb[21] = '$';
                sb[22] = '0';
                sb[23] = '0';

                sb.Remove(30, sb.Length - 30);
                return string.Format(StringTable.Get(556), sb.ToString(), account);
            }
            else if (mailstyle == MailStyle.OutlookStyle)
            {
                // The text is cut to 28 characters and each digit is shifted into letters, where
                // 103 is 'g'. Example: '3' becomes 103+3=106, which is 'j', and after ToUpper it
                // is 'J'. Digits 0 to 9 thus map to G through P.
                sb.Remove(28, sb.Length - 28);
                string temp = sb.ToString();
                sb.Remove(0, sb.Length);

                for (int i = 0; i < temp.Length; i++)
                {
                    int c = temp[i];
                    if (c >= 48 && c <= 57)
                    {
                        c = 103 + c - 48;
                    }

                    sb.Append(Convert.ToChar(c));
                }

                return string.Format(StringTable.Get(1075), sb.ToString().ToUpper(), account);
            }

            return "";
        }

        /// <summary>
        /// Starts from a default name taken from the table. The host name is cut to 64 characters,
        /// normalized and trimmed. An empty result restores the default. Any exception is
        /// swallowed, and the method returns whatever value was last assigned before it.
        /// </summary>
        public static string GetMachineName()
        {
            string machine = StringTable.Get(1096);
            try
            {
                machine = Dns.GetHostName();
                if (machine.Length > 64)
                {
                    machine = machine.Substring(0, 64);
                }
                machine = HeaderEncoder.Normalize(machine, true).Trim(StringTable.Get(1214).ToCharArray());

                if (machine.Length == 0)
                {
                    machine = StringTable.Get(1096);
                }
            }
            catch
            {
                //ignore the exception
            }

            return machine;
        }

        public static string GetHostDomain()
        {
            string account = GetMachineName();
            // The suffix from the table is added only when the name lacks the marker substring.
            if (account.IndexOf(StringTable.Get(1209)) == -1)
            {
                account += StringTable.Get(1191);
            }

            return account;
        }

        public static string CreateId(MailStyle mailstyle, int r)
        {
            string account = GetMachineName().ToUpper();

            DateTime now = DateTime.Now;
            // Casting the 64-bit tick count to uint keeps only its low 32 bits in the default
            // unchecked context, so the value wraps.
            uint tick = (uint)now.Ticks;
            string message = string.Format(StringTable.Get(1199), tick, r.ToString(StringTable.Get(1167)), account);
            return message;
        }

        /// <summary>
        /// A value that already contains the marker substring is returned as is. Otherwise it is
        /// joined to the sender text through one of two templates, picked by whether that text
        /// contains '/'.
        /// </summary>
        public static string CombineLocation(string sValue, string msgFrom)
        {
            String msg;
            if (sValue.IndexOf(StringTable.Get(1219)) != -1)
            {
                return sValue;
            }

            char[] invalidChars = StringTable.Get(1314).ToCharArray();
            string sEmail = msgFrom.TrimEnd(invalidChars);
            // Only when the value starts with a separator character is the sender cut short. If it
            // begins with either table prefix, it is truncated at the first separator after that
            // prefix.
            if ((sValue.IndexOfAny(invalidChars) == 0))
            {
                if (string.Compare(sEmail, 0, StringTable.Get(1327), 0, StringTable.Get(1327).Length, true) == 0)
                {
                    int index = sEmail.IndexOfAny(invalidChars, StringTable.Get(1327).Length);
                    if (index != -1)
                        sEmail = sEmail.Substring(0, index);
                }
                else if (string.Compare(sEmail, 0, StringTable.Get(1303), 0, StringTable.Get(1303).Length, true) == 0)
                {
                    int index = sEmail.IndexOfAny(invalidChars, StringTable.Get(1303).Length);
                    if (index != -1)
                        sEmail = sEmail.Substring(0, index);
                }
            }

            msg = sValue.TrimStart(invalidChars);
            if (sEmail.IndexOf('/') != -1)
                return string.Format(StringTable.Get(1283), sEmail, msg);

            return string.Format(StringTable.Get(1357), sEmail, msg);
        }

        public static string GetTransferEncodingName(TransferEncodingType type)
        {
            // Any type not listed falls back to the same name as 7-bit. Both 8-bit variants share
            // one name.
            string _encodingType = StringTable.Get(14884);
            switch (type)
            {
                case TransferEncodingType.Encoding7bit:
                    _encodingType = StringTable.Get(14884);
                    break;
                case TransferEncodingType.EncodingBase64:
                    _encodingType = StringTable.Get(14865);
                    break;
                case TransferEncodingType.EncodingQuotedPrintable:
                    _encodingType = StringTable.Get(14874);
                    break;
                case TransferEncodingType.Encoding8bit:
                    _encodingType = StringTable.Get(14857);
                    break;
                case TransferEncodingType.Encoding8bitNoWrap:
                    _encodingType = StringTable.Get(14857);
                    break;
            }

            return _encodingType;
        }

        /// <summary>
        /// Breaks text into lines of at most maxlen characters, but never fewer than 10. A null
        /// input gives an empty string, and a null break string uses a default from the table.
        /// Example: maxlen 10 on "aaaa bbbbbbbbb" takes the slice "aaaa bbbbb", breaks after its
        /// last space to give "aaaa " followed by the break, then appends the 9-character rest
        /// unchanged.
        /// </summary>
        public static string WrapText(string _sInput, int maxlen, string _sBreak)
        {
            int i = 0, j;
            string sLine;
            StringBuilder sb = new StringBuilder();

            if (_sInput == null)
                return sb.ToString();

            string _sEncodedBreak = (_sBreak == null) ? StringTable.Get(14964) : _sBreak;

            if (maxlen < 10)
                maxlen = 10;

            char[] breaksChar = new char[] { ' ', '\t', ';', ',', '?', '!' };


            while (i < _sInput.Length)
            {
                if (_sInput.Length - i < maxlen)
                {
                    sb.Append(_sInput.Substring(i));
                    break;
                }

                j = maxlen;
                sLine = _sInput.Substring(i, j);

                int k;

                // Each match copies text up to and including the character at the match index and
                // moves i past it. A slice shortened this way skips the wrapping below, and the
                // next pass slices again from the new i.
                while ((k = sLine.IndexOf(StringTable.Get(14961))) != -1)
                {
                    sb.Append(sLine.Substring(0, k + 1));
                    sLine = sLine.Substring(k + 1);
                    i += k + 1;
                }


                if (sLine.Length >= maxlen)
                {
                    // When the character one past the slice is CR or LF, the slice is copied
                    // without a break, since the input breaks there anyway.
                    if (i + sLine.Length < _sInput.Length - 1)
                    {
                        if (_sInput[i + sLine.Length + 1] == '\r' || _sInput[i + sLine.Length + 1] == '\n')
                        {
                            sb.Append(sLine);
                            i += sLine.Length;
                            continue;
                        }
                    }

                    // The break goes after the last space, tab or punctuation mark in the slice,
                    // which stays on the current line. With no such character the slice is cut
                    // hard at maxlen. Every branch advances i by at least one, so the loop ends.
                    if ((k = sLine.LastIndexOfAny(breaksChar)) != -1)
                    {
                        sb.Append(sLine.Substring(0, k + 1));
                        sb.Append(_sEncodedBreak);
                        i += k + 1;
                        continue;
                    }

                    sb.Append(sLine);
                    sb.Append(_sEncodedBreak);
                    i += sLine.Length;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the part after the last backslash or forward slash, trimmed. Example:
        /// "dir/name.txt " gives "name.txt". A null path throws on the Length check.
        /// </summary>
        public static string GetFileName(string sPath)
        {
            string sRet = "";
            if (sPath.Length == 0)
            {
                return sRet;
            }

            int len = sPath.LastIndexOfAny(new char[] { '\\', '/' });
            if (len == -1)
            {
                sRet = sPath.Trim();
            }
            else
            {
                sRet = sPath.Substring(len + 1).Trim();
            }

            return sRet;
        }

        /// <summary>
        /// Takes the text from the cursor to the first semicolon, or to the end if there is none,
        /// trimmed with a table character set. Example: "text/plain; charset=x" yields
        /// "text/plain". Returns false only on an empty cursor.
        /// </summary>
        public static bool GetFirstValue(XMLDecoder parser, ref string c)
        {
            c = "";
            if (parser.IsEmpty())
            {
                return false;
            }

            XMLDecoder comma = parser.Find((byte)';');


            if (comma == null)
            {
                c = parser.ToString();
            }
            else
            {
                c = parser.GetString(comma - parser);
            }

            c = c.Trim(StringTable.Get(14975).ToCharArray());
            return true;
        }

        /// <summary>
        /// Only names that follow a semicolon are examined, so the leading main value is never
        /// matched. The first name match followed by '=' wins. Example: Name "charset" in
        /// `text/plain; charset="utf-8"` returns utf-8, and the closing quote ends the value. An
        /// unquoted value runs to the next semicolon. A name with nothing after its '=' returns
        /// true with an empty value.
        /// </summary>
        public static bool GetParameter(XMLDecoder parser, string Name, ref string strValue)
        {
            strValue = "";
            if (parser.IsEmpty() || Name.Length == 0)
            {
                return false;
            }

            XMLDecoder pos = parser.Clone();
            if (pos.lCurrByteCount == 0)
            {
                return false;
            }

            while ((pos = pos.Find((byte)';')) != null)
            {
                // Skips the separator and any whitespace, so the name comparison starts at the
                // parameter's first character.
                while (pos.byCurr == ';' || pos.byCurr == ' ' || pos.byCurr == '\t' || pos.byCurr == '\r' || pos.byCurr == '\n')
                    pos++;

                if (pos.AtEnd)
                    return false;

                if (XMLDecoder.Compare(pos, Name, Name.Length) == 0)
                {
                    pos += Name.Length;
                    while (pos.byCurr == ' ' || pos.byCurr == '\t' || pos.byCurr == '\r' || pos.byCurr == '\n')
                        pos++;

                    if (pos.AtEnd)
                    {
                        return false;
                    }

                    if (pos.byCurr == '=')
                    {
                        pos++;
                        while (pos.byCurr == ' ' || pos.byCurr == '\t' || pos.byCurr == '\r' || pos.byCurr == '\n')
                            pos++;

                        if (pos.AtEnd)
                        {
                            return true;
                        }


                        byte x = (byte)';';
                        if (pos.byCurr == '\"')
                        {
                            pos++;
                            x = (byte)'\"';
                        }

                        XMLDecoder backslash = pos.Find(x);


                        if (backslash == null)
                        {
                            strValue = pos.ToString();
                        }
                        else
                        {
                            strValue = pos.GetString(backslash - pos);
                        }

                        strValue = strValue.Trim(StringTable.Get(14969).ToCharArray());
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the header at zero-based index lvl among the top-level lines. Lines starting
        /// with a space or tab are continuations and are not counted. A line matching the table
        /// marker ends the header block with false. Example: lvl 1 over "A: x\r\nB: y\r\n\r\n"
        /// gives name "B" and value "y".
        /// </summary>
        public static bool GetNextHeader(XMLDecoder parser, ref string sName, ref string _value, int lvl, ref int iEnd)
        {
            int len = 0;
            bool bFirst = true;
            XMLDecoder pos = parser.Clone();
            _value = "";
            sName = "";

            if (pos.IsEmpty())
            {
                return false;
            }

            if (pos.lCurrByteCount == 0)
            {
                return false;
            }

            for (; ;)
            {
                if (!bFirst)
                {
                    if (pos.AtEnd)
                    {
                        return false;
                    }

                    pos = pos.Find((byte)'\n');
                    if (pos == null)
                    {
                        return false;
                    }
                }

                bFirst = false;
                if (pos.byCurr == '\n')
                {
                    pos++;
                    if (pos.byCurr == ' ')
                    {
                        continue;
                    }

                    if (pos.byCurr == '\t')
                    {
                        continue;
                    }

                    if (XMLDecoder.Compare(pos, StringTable.Get(15033), StringTable.Get(15033).Length) == 0)
                    {
                        return false;
                    }
                }

                XMLDecoder colon = pos.Find((byte)':');
                // When no colon follows, the cursor moves on so the next pass searches from the
                // following newline.
                if (colon == null)
                {
                    pos++;
                    continue;
                }


                sName = pos.GetString(colon - pos);

                pos = colon.Clone();
                if (pos.byCurr != ':')
                {
                    continue;
                }

                pos++;
                if (len == lvl)
                {
                    break;
                }

                len++;
            }

            XMLDecoder dec = pos.Clone();
            XMLDecoder nseek;
            // The value spans continuation lines. It stops before the first following line that
            // does not start with a space or tab, or at the end of the data.
            while ((nseek = dec.Find((byte)'\n')) != null)
            {
                nseek++;
                if (nseek.byCurr != ' '
                    && nseek.byCurr != '\t')
                {
                    break;
                }

                dec = nseek.Clone();
            }

            _value = (nseek == null) ? pos.ToString() : pos.GetString(nseek - pos);

            // iEnd is measured from the parser's start to the end of the raw value, before
            // trimming removes its line break.
            iEnd = pos - parser + _value.Length;

            _value = _value.Trim(StringTable.Get(15014).ToCharArray());
            sName = sName.Trim(StringTable.Get(15014).ToCharArray());
            return true;
        }

        /// <summary>
        /// Finds the first header whose line starts with Name directly followed by ':'.
        /// Continuation lines are skipped, and a line starting with CR or LF marks the end of the
        /// headers, which returns false. iStart receives the cursor Position at the name. iEnd
        /// receives the offset from the parser's start to the end of the untrimmed value.
        /// </summary>
        public static bool GetHeader(XMLDecoder parser, string Name, ref string strValue, ref int iStart, ref int iEnd)
        {
            bool bFirst = true;
            XMLDecoder _pos = parser.Clone();
            strValue = "";

            if (Name.Length == 0)
            {
                return false;
            }

            if (_pos.IsEmpty())
            {
                return false;
            }

            for (; ; )
            {
                if (!bFirst)
                {
                    if (_pos.AtEnd)
                        return false;

                    _pos = _pos.NextLine();
                    if (_pos == null)
                        return false;

                    if (_pos.byCurr == ' ' || _pos.byCurr == '\t')
                        continue;

                    if (_pos.byCurr == '\r' || _pos.byCurr == '\n')
                        return false;
                }

                bFirst = false;
                if (XMLDecoder.Compare(_pos, Name, Name.Length) != 0)
                {
                    continue;
                }

                iStart = _pos.Position;
                _pos += Name.Length;

                if (_pos.byCurr != ':')
                {
                    continue;
                }

                _pos++;

                XMLDecoder _comma = _pos.Clone();
                XMLDecoder pos2;
                // The value extends over following lines that start with a space or tab, matching
                // folded header lines.
                while ((pos2 = _comma.NextLine()) != null)
                {
                    if (pos2.byCurr != ' '
                        && pos2.byCurr != '\t')
                    {
                        break;
                    }

                    _comma = pos2.Clone();
                }

                strValue = (pos2 == null) ? _pos.ToString() : _pos.GetString(pos2 - _pos);
                iEnd = _pos - parser + strValue.Length;

                strValue = strValue.Trim(StringTable.Get(14986).ToCharArray());
                return true;
            }
        }
    
        /// <summary>
        /// Returns a fixed entry from the string table.
        /// </summary>
        public static string GetDefaultText()
        {
            return StringTable.Get(15271);
        }
    }

    #pragma warning restore 1591
}
