/*
 * Provides shared helpers for building and parsing mail messages: checking addresses, decoding
 * uuencoded data, reading text from a file or an http URL, generating message and unique ids from
 * the host name, combining paths, wrapping text, and pulling values out of header text. The header
 * helpers take a zhgfltmw position into the raw header text and walk it line by line with the same
 * folding rule: a line that starts with a space or tab continues the field above it. GetHeaderAt
 * and GetHeaderValue report through newpos how far they read, so a caller can pass that offset to
 * the next call. GenerateMessageId and GenerateUniqueId both depend on GetLocalHostName, which
 * never returns an empty name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.IO;

using EASendMail;

namespace PELDEREN
{
    /// <summary>
    /// This class defines common functions for mail handling.
    /// </summary>
    internal sealed class MailUtility
    {
        public static int DebugLog = 76;
        
        /// <summary>
        /// New line definition.
        /// </summary>
        public static string NewLine = "\r\n";

        /// <summary>
        /// New line followed by a tab.
        /// </summary>
        public static string NewLineTab = "\r\n\t";

        /// <summary>
        /// Base 64 source table.
        /// </summary>
        private static readonly byte[] axBase64Chars = System.Text.Encoding.Default.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");

        /// <summary>
        /// Customer Tag
        /// </summary>
        private static string s_tag_utf8 = DecodeBase64Text("ezdFOUY2QjMyLTExMjAtNGQ1OC1BM0ExLUJEN0I4NjU0RUI3QX0=");
        /// <summary>
        /// Like the tag above, each of these is decoded once, in declaration order, when the type
        /// is first initialized.
        /// </summary>
        private static string s_tag_idp = DecodeBase64Text("ezk5MkY3QzlFLUQwMDItNDhjNy1BNTU3LTNGQTJBMDNBN0MzQn0=");
        private static string s_tag_ext = DecodeBase64Text("e0FCMzNCNDZCLUQ1RUYtNDAwNS1BNEU1LTBCN0ZCRERFMUExM30=");
        private static string s_tag_read = DecodeBase64Text("e0IyMEE0QTUzLUU1M0ItNERCOS1BNjVELUJCREY2QzcxOUQzRn0=");
        
        /// <summary>
        /// This function converts the Base64 string to a string with the default encoding.
        /// </summary>
        /// <param name="base64">Base64 encoded string, e.g. a2g=</param>
        /// <returns>return the decoded string.</returns>
        internal static string DecodeBase64Text(string base64)
        {
            // Convert.FromBase64String throws FormatException on malformed input, and a throw
            // while the fields above are being initialized surfaces as TypeInitializationException
            // on first use of the class. Encoding.Default differs by platform (the ANSI code page
            // on .NET Framework, UTF-8 on .NET Core), so non-ASCII bytes can decode differently.
            byte[] buffer = Convert.FromBase64String(base64);
            return System.Text.Encoding.Default.GetString(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Rejects in order: non-email requests, addresses longer than 2006 characters, then empty
        /// ones. CheckAddress therefore only sees non-empty input of bounded length, while a null
        /// address throws at the Length check.
        /// </summary>
        internal static bool IsValidAddress(string address, string context, bool isEmail)
        {
            if (!isEmail)
            {
                return false;
            }

            if (address.Length > 2006)
            {
                return false;
            }

            if (address.Length == 0)
            {
                return false;
            }

            return CheckAddress(address, context, isEmail);
        }


        /// <summary>
        /// The result comes entirely from zhgfltnp.zfjgrkee, and context and isEmail are not read
        /// in this body.
        /// </summary>
        internal static bool CheckAddress(string address, string context, bool isEmail)
        {
            return zhgfltnp.zfjgrkee(address);
        }

        internal static bool ParseAddress(string address, Type type)
        {
            zhgfltnp envelope = new zhgfltnp();
            envelope.zfjgrkea(address);
            return false;
        }

        /// <summary>
        /// This function decodes uuencoded data.
        /// </summary>
        /// <param name="source">Encoded data.</param>
        /// <param name="offset">Start position in the encoded data.</param>
        /// <param name="length">Length of the encoded data.</param>
        /// <param name="output">Buffer for the decoded bytes, null to count only.</param>
        /// <returns>return the number of decoded bytes.</returns>
        public static int UUDecode(byte[] source, int offset, int length, ref byte[] output)
        {
            // src and end are positions into source, and end is a copy of src moved on by length,
            // so the scan covers exactly source[offset .. offset+length).
            zhgfltmw src;
            zhgfltmw end;
            int destLen = 0;

            // A zero length returns 0 before output is touched.
            if (length == 0)
            {
                return destLen;
            }

            int lineLen = 0;
            int remaining = 0;
            int cq;

            src = (zhgfltmw)source;
            src += offset;
            end = src.zutkatpw();
            end += length;

            // Each pass gathers one quantum of up to four 6-bit values and turns it into at most
            // three bytes. Values not filled before the data ends stay 0.
            while (src < end)
            {
                byte[] t = new byte[4]; // Temporary quantum
                cq = 0;

                do
                {
                    byte uc = src.zutkatpt();
                    src++;

                    // A backtick stands for the value 0, because it becomes 32 and then loses 32
                    // below.
                    if (uc == '`')
                    {
                        uc = 32;
                    }
                    else if (uc == '\r' || uc == '\n')
                    {
                        // CR LF is taken as a single line break.
                        if (uc == '\r' && src < end && src.zutkatpt() == '\n')
                            src++;

                        // Reaching the end of the data or a NUL right after a break ends the
                        // current quantum.
                        if (!(src < end) || src.zutkatpt() == 0)
                        {
                            break;
                        }

                        // Resetting lineLen makes the next character above a space act as the next
                        // line's length byte.
                        lineLen = 0;
                    }
                    else if (uc == 0)
                    {
                        break;
                    }

                    // Characters at or below space are skipped only before a line's length byte
                    // has been read. After that, every character is data, and subtracting 32 maps
                    // it to 0..63.
                    if (uc > 32 || lineLen > 0)
                    {
                        uc -= 32;

                        // Worked example: the line "#86)C" gives '#' 35-32 = 3 as the length, then
                        // 24, 22, 9 and 35. These decode to (24<<2)+(22>>4) = 97, (22<<4)+(9>>2) =
                        // 354, which keeps 98 as a byte, and (9<<6)+35 = 611, which keeps 99. The
                        // result is "abc".
                        if (lineLen == 0)
                        {
                            lineLen = uc;
                            remaining = uc;
                        }
                        else
                        {
                            t[cq++] = uc;
                        }
                    }
                }
                while (src < end && cq < 4);

                // Bytes are written only while they fit in the buffer. With a null buffer, the
                // call returns the size a caller needs to allocate.
                int bytes = System.Math.Min(remaining, 3);
                if (output != null && destLen + bytes <= output.Length)
                {
                    if (bytes > 0) output[destLen + 0] = (byte)((t[0] << 2) + (t[1] >> 4));
                    if (bytes > 1) output[destLen + 1] = (byte)((t[1] << 4) + (t[2] >> 2));
                    if (bytes > 2) output[destLen + 2] = (byte)((t[2] << 6) + t[3]);
                }

                // The count grows by at most three per quantum, trimmed to the bytes still left in
                // the line as given by its length byte.
                destLen += bytes;
                remaining -= bytes;
            }

            return destLen;
        }

        /// <summary>
        /// Convert the local or remote file into string
        /// </summary>
        /// <param name="filepath">The local file path or the URL address to download.</param>
        /// <param name="encoding">Encoding.</param>
        /// <returns>Return the converting string</returns>
        public static string ReadAllText(string filepath, System.Text.Encoding encoding)
        {
            byte[] buffer;
            Stream responseStream;

            // The prefix test ignores case and only checks the first four letters, so http and
            // https URLs, as well as any path beginning with those letters, go through WebRequest.
            // Everything else is opened as a local file.
            if (string.Compare(filepath, 0, "http", 0, "http".Length, true) == 0)
            {
                // Errors from creating the request or from GetResponse propagate to the caller.
                // The stream and response are closed only on the normal path.
                WebRequest xhttp = WebRequest.Create(filepath);
                WebResponse response = xhttp.GetResponse();
                responseStream = response.GetResponseStream();

                int bufferCount = 0;
                StringBuilder builder = new StringBuilder();
                buffer = new byte[512];
                Decoder decoder = encoding.GetDecoder();
                char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];

                for (; ; )
                {
                    // One decoder is kept across the 512-byte chunks, so a character split between
                    // two reads still decodes. The loop ends when a read returns zero.
                    if (bufferCount > 0)
                    {
                        int charCount = decoder.GetChars(buffer, 0, bufferCount, chars, 0);
                        builder.Append(chars, 0, charCount);
                    }

                    if ((bufferCount = responseStream.Read(buffer, 0, buffer.Length)) <= 0)
                    {
                        break;
                    }
                }
                // Passing flush = true makes the decoder emit whatever it still holds from an
                // incomplete character at the end of the stream.
                int rest = decoder.GetChars(buffer, 0, 0, chars, 0, true);
                builder.Append(chars, 0, rest);

                responseStream.Close();
                response.Close();
                return builder.ToString();
            }
            else
            {
                // FileShare.Read lets other readers keep the file open. The whole file goes into
                // one buffer sized from Length, so the file must fit in an int-sized array.
                FileStream fs1 = new FileStream(
                    filepath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                buffer = new byte[fs1.Length];
                fs1.Read(buffer, 0, (int)fs1.Length);
                fs1.Close();

                return encoding.GetString(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Generate message id according the specified mail style
        /// </summary>
        /// <param name="domain">Domain, the local host name is used if it is empty.</param>
        /// <param name="style">Mail Style</param>
        /// <param name="seed">Seed value.</param>
        /// <param name="sequence">Sequence number.</param>
        /// <returns>The message id</returns>
        public static string GenerateMessageId(
            string domain,
            MailStyle style,
            long seed,
            int sequence)
        {
            // A null or empty domain falls back to the local host name.
            string localdomain = (String.IsNullOrEmpty(domain)) ? GetLocalHostName() : domain;

            // Seed and sequence are joined as decimal text; for example, seed 123 and sequence 4
            // give "1234".
            string d = string.Format("{0}{1}", seed, sequence);
            StringBuilder builder = new StringBuilder();
            // The zqvduqww result must be at least 27 characters long for the Remove below. The
            // Outlook Express branch then needs 30 characters and the Outlook branch 28.
            builder.Append(zhgfltnf.zqvduqww(d));
            // "x3" gives at least three lowercase hex digits: sequence 10 gives "00a", while 4096
            // gives "1000" and makes the id one character longer.
            string s = sequence.ToString("x3");
            // The three characters at index 24 are replaced by the hex sequence, so ids built from
            // the same text still differ by sequence.
            builder.Remove(24, 3);
            builder.Insert(24, s);

            if (style == MailStyle.None)
            {
                string id = builder.ToString();
                return string.Format("<{0}@{1}>", id, localdomain);
            }

            // Outlook Express style forces fixed characters at indexes 0, 1, 12, 21, 22 and 23 and
            // cuts the id to 30 characters.
            if (style == MailStyle.OutlookExpressStyle)
            {
                builder[0] = '0';
                builder[1] = '0';
                builder[12] = '$';
                builder[21] = '$';
                builder[22] = '0';
                builder[23] = '0';
                builder.Remove(30, builder.Length - 30);

                return string.Format("<{0}@{1}>", builder.ToString(), localdomain);
            }

            // Outlook style cuts the id to 28 characters and maps each digit to a letter, 0 to 103
            // 'g' through 9 to 112 'p', then upper-cases the result. For example, "3f" becomes
            // "jf" and then "JF". Id and domain are joined by '.' rather than '@'.
            if (style == MailStyle.OutlookStyle)
            {
                builder.Remove(28, builder.Length - 28);
                string strDomain = builder.ToString();
                builder.Remove(0, builder.Length);

                int i = 0;
                int dd;

                while (i < strDomain.Length)
                {
                    dd = strDomain[i];

                    if (dd <= '9' && dd >= '0')
                    {
                        dd = 103 + dd - '0';
                    }

                    builder.Append(Convert.ToChar(dd));
                    i++;
                }

                return string.Format("<{0}.{1}>", builder.ToString().ToUpper(), localdomain);
            }

            // Any other style gives an empty string.
            return "";
        }

        /// <summary>
        /// This function can get the local machine's name.
        /// </summary>
        /// <returns>Local machine's name.</returns>
        public static string GetLocalHostName()
        {
            string localHostName = "host";

            try
            {
                localHostName = Environment.MachineName;

                // At most 64 characters are passed on for conversion.
                if (localHostName.Length > 64)
                    localHostName = localHostName.Substring(0, 64);

                // Leading and trailing dots, hyphens, spaces and tabs are trimmed. If nothing is
                // left, the name falls back to "host".
                localHostName = zhgfltnk.zahfpdkl(localHostName, true).Trim(".- \t".ToCharArray());

                if (localHostName.Length == 0)
                    localHostName = "host";
            }
            catch
            {
            }

            // Any exception above is swallowed, and the value last assigned is returned, which is
            // "host" if the failure came before the first assignment.
            return localHostName;
        }

        public static string GetLocalDomain()
        {
            string localDomain = GetLocalHostName();

            // A name without a dot gets ".domain" appended, so "PC1" becomes "PC1.domain"; dotted
            // names are returned unchanged.
            if (localDomain.IndexOf(".") == -1)
            {
                localDomain = localDomain + ".domain";
            }

            return localDomain;
        }

        public static string GenerateUniqueId(MailStyle style, int sequence)
        {
            string localdomain = GetLocalHostName().ToUpper();
            DateTime ticks = DateTime.Now;
            // The cast to uint keeps the low 32 bits of the tick count. With sequence 42 the
            // result has the form "<n1>_0000000042@<HOST>", and style is not read.
            uint n1 = (uint)(ticks.Ticks);
            return string.Format("{0}_{1}@{2}", n1, sequence.ToString("d10"), localdomain);
        }


        /// <summary>
        /// Concat the path and file name as a useful path string.
        /// <para></para>
        /// If filename contains colon(:), will just return filename
        /// </summary>
        /// <param name="filename">File name without path.</param>
        /// <param name="basePath">Path without file name.</param>
        /// <returns></returns>
        public static string CombinePath(string filename, string basePath)
        {
            // Any colon, as in a drive letter or a URL scheme, makes filename count as a complete
            // path, and basePath is ignored.
            if (filename.IndexOf(":") != -1)
            {
                return filename;
            }			

            string slash = "\\/";
            // Trailing separators are stripped, so exactly one separator is put back when joining.
            string path = basePath.TrimEnd(slash.ToCharArray());

            string file;
            int pos;
            char[] slashes = slash.ToCharArray();

            if (filename.IndexOfAny(slashes) == 0)
            {
                if (string.Compare(path, 0, "http://", 0, "http://".Length, true) == 0)
                {
                    pos = path.IndexOfAny(slashes, "http://".Length);

                    if (pos != -1)
                    {
                        path = path.Substring(0, pos);
                    }
                }
                else if (string.Compare(path, 0, "https://", 0, "https://".Length, true) == 0)
                {
                    pos = path.IndexOfAny(slashes, "https://".Length);

                    if (pos != -1)
                    {
                        path = path.Substring(0, pos);
                    }
                }				
            }

            // Leading separators are removed from the file part.
            file = filename.TrimStart(slashes);

            // The joining separator follows the base: '/' if the base contains any '/', otherwise
            // a backslash. For example, "C:\mail\" plus "a.txt" gives "C:\mail\a.txt".
            if (path.IndexOf('/') != -1)
            {
                return string.Format("{0}/{1}", path, file);
            }

            return string.Format("{0}\\{1}", path, file);
        }

        public static string GetTransferEncodingName(TransferEncodingType encodingType)
        {
            // Values not listed in the switch fall back to "7bit".
            string eb = "7bit";

            switch (encodingType)
            {
                case TransferEncodingType.Encoding7bit:
                    eb = "7bit";
                    break;

                case TransferEncodingType.EncodingBase64:
                    eb = "base64";
                    break;

                case TransferEncodingType.EncodingQuotedPrintable:
                    eb = "quoted-printable";
                    break;

                case TransferEncodingType.Encoding8bit:
                    eb = "8bit";
                    break;

                // The no-wrap variant maps to the same header name as plain 8bit.
                case TransferEncodingType.Encoding8bitNoWrap:
                    eb = "8bit";
                    break;
            }

            return eb;
        }


        /// <summary>
        /// Breaks text into lines of at most lineLength characters where possible, preferring the
        /// last space, tab, ';', ',', '?' or '!' in each window and inserting newLine after it.
        /// Line breaks already in the text are kept as they are.
        /// </summary>
        public static string WrapText(string text, int lineLength, string newLine)
        {
            StringBuilder output = new StringBuilder();
            int i = 0;
            int j;
            string nline;
            string testLine;
            char[] breakStr = new char[6] { ' ', '\t', ';', ',', '?', '!' };

            if (text == null)
            {
                return output.ToString();
            }

            nline = (newLine == null) ? "\r\n" : newLine;

            // Widths below 10 are raised to 10.
            if (lineLength < 10)
            {
                lineLength = 10;
            }

            while (i < text.Length)
            {
                // A tail shorter than the width is copied unchanged, so no line break is added
                // after the last line.
                if (text.Length - i < lineLength)
                {
                    output.Append(text.Substring(i));					
                    break;
                }

                testLine = text.Substring(i, lineLength);

                // Line breaks already inside the window are copied through and i moves past each
                // one. The window then becomes shorter than the width, and the continue below
                // takes a fresh full window from the new position.
                while ((j = testLine.IndexOf("\n")) != -1)
                {
                    output.Append(testLine.Substring(0, j + 1));
                    testLine = testLine.Substring(j + 1);
                    i = i + j + 1;
                }

                if (testLine.Length < lineLength)
                {
                    continue;
                }

                // If the character at i + window length + 1 is CR or LF, the window is copied with
                // no break added.
                if (i + testLine.Length < text.Length - 1)
                {
                    if (text[i + testLine.Length + 1] == '\r' || text[i + testLine.Length + 1] == '\n')
                    {
                        output.Append(testLine);
                        i = i + testLine.Length;
                        continue;
                    }
                }

                // Worked example with width 10 on "hello world again": the window "hello worl"
                // breaks after the space at 5, giving "hello " plus newLine and i = 6. Then "world
                // agai" gives "world " and i = 12, and the tail "again" is copied. The break
                // character stays at the end of its line.
                j = testLine.LastIndexOfAny(breakStr);

                if (j != -1)
                {
                    output.Append(testLine.Substring(0, j + 1));
                    output.Append(nline);
                    i = i + j + 1;
                    continue;
                }

                // With no break character in the window, the line is cut hard at exactly
                // lineLength characters.
                output.Append(testLine);
                output.Append(nline);
                i = i + testLine.Length;
            }

            return output.ToString();
        }

        /// <summary>
        /// This function can get the file name from the full path.
        /// </summary>
        /// <param name="path">The full file path.</param>
        /// <returns>File name.</returns>
        public static string GetFileName(string path)
        {
            int pos;
            string filename;
            char[] sep = new char[] { '\\', '/' };

            // Both separators count, so "C:\dir/x.txt " gives "x.txt". An empty path finds no
            // separator and gives "".
            pos = path.LastIndexOfAny(sep);

            if ((pos == -1) || (path.Length == 0))
            {
                filename = path.Trim();
            }
            else
            {
                filename = path.Substring(pos + 1).Trim();
            }

            return filename;
        }

        /// <summary>
        /// This function can get the text before ';'.
        /// </summary>
        /// <param name="source">Source string.</param>
        /// <param name="result">Substring.</param>
        public static bool GetMainValue(zhgfltmw source, ref string result)
        {
            result = "";

            // When zutkatpq reports true, the call returns false with result left empty.
            if (source.zutkatpq())
            {
                return false;
            }

            // 59 is ';'. For example, "text/plain; charset=utf-8" gives "text/plain", and text
            // with no ';' is taken whole.
            zhgfltmw subPtr = source.zutkatqa(59);

            if (subPtr == null)
            {
                result = source.ToString();
            }
            else
            {
                result = source.zutkatqs(subPtr - source);
            }

            // Surrounding spaces, tabs, line breaks and ';' are trimmed from the value.
            result = result.Trim(" \r\n\t;".ToCharArray());			
            return true;
        }

        /// <summary>
        /// Get value of parameter from the source string. such as charset from HTTP header content-type.
        /// </summary>
        /// <param name="source">The address of source string.</param>
        /// <param name="param">Parameter</param>
        /// <param name="rst">The address of result.</param>
        /// <returns>Whether it returns parameter correctly.</returns>
        public static bool GetParameterValue(zhgfltmw source, string param, ref string rst)
        {
            zhgfltmw subPtr;

            rst = "";

            // An empty parameter name fails at once.
            if (source.zutkatpq() || (param.Length == 0))
            {
                return false;
            }

            subPtr = source.zutkatpw();

            if (subPtr.zycnhtvw == 0)
            {
                return false;
            }

            // Only text after a ';' is examined, so the main value before the first ';' never
            // matches. Each continue resumes the search from the current position to the next ';'.
            while ((subPtr = subPtr.zutkatqa((byte)';')) != null)
            {
                while (subPtr.zycnhtvu == ';'
                    || subPtr.zycnhtvu == ' '
                    || subPtr.zycnhtvu == '\t'
                    || subPtr.zycnhtvu == '\r'
                    || subPtr.zycnhtvu == '\n')
                {
                    subPtr++;
                }

                if (subPtr.zycnhtvr)
                {
                    return false;
                }

                // zutkatqo returns 0 when the first param.Length characters match. A match still
                // needs optional whitespace and then '=', so "charsetx=1" is skipped.
                if (zhgfltmw.zutkatqo(subPtr, param, param.Length) != 0)
                {
                    continue;
                }

                subPtr = subPtr + param.Length;

                while (subPtr.zycnhtvu == ' '
                    || subPtr.zycnhtvu == '\t'
                    || subPtr.zycnhtvu == '\r'
                    || subPtr.zycnhtvu == '\n')
                {
                    subPtr++;
                }

                if (subPtr.zycnhtvr)
                {
                    return false;
                }

                if (subPtr.zycnhtvu != '=')
                {
                    continue;
                }

                subPtr++;

                while (subPtr.zycnhtvu == ' '
                    || subPtr.zycnhtvu == '\t'
                    || subPtr.zycnhtvu == '\r'
                    || subPtr.zycnhtvu == '\n')
                {
                    subPtr++;
                }

                // An '=' with nothing after it returns true with an empty rst.
                if (subPtr.zycnhtvr)
                {
                    return true;
                }

                byte separator = (byte)';';

                // A quoted value runs to the closing quote, and an unquoted one to the next ';' or
                // the end. For example, "text/plain; charset=\"utf-8\"" with param "charset" gives
                // "utf-8".
                if (subPtr.zycnhtvu == '\"')
                {
                    subPtr++;
                    separator = (byte)'\"';
                }

                zhgfltmw end = subPtr.zutkatqa(separator);

                if (end == null)
                {
                    rst = subPtr.ToString();
                }
                else
                {
                    rst = subPtr.zutkatqs(end - subPtr);
                }

                // Whitespace, ';' and quotes are trimmed from both ends of the value.
                rst = rst.Trim(" \r\n\t;\"".ToCharArray());
                return true;
            }

            return false;
        }

        /// <summary>
        /// This function is used to extract the header field at the specified index.
        /// </summary>
        /// <param name="source">The source string pointer.</param>
        /// <param name="name">Header field name</param>
        /// <param name="value">Header field value</param>
        /// <param name="index">Header Field Line Number (Multi-line Header)</param>
        /// <param name="newpos">New position of parameter</param>
        /// <returns>Whether it returns result correctly.</returns>
        public static bool GetHeaderAt(zhgfltmw source, ref string name, ref string value, int index, ref int newpos)
        {
            zhgfltmw subPtr;
            int chpNum = 0;
            bool r = true;

            subPtr = source.zutkatpw();
            value = "";
            name = "";

            if (subPtr.zutkatpq())
            {
                return false;
            }

            if (subPtr.zycnhtvw == 0)
            {
                return false;
            }

            // Walks the header fields in order, counting names from 0 until the count equals
            // index.
            for (; ; )
            {
                // r is true only on the first pass. Every later pass starts by moving to the next
                // '\n', and gives up at the end of the data or when none is left.
                if (!r)
                {
                    if (subPtr.zycnhtvr)
                    {
                        return false;
                    }

                    subPtr = subPtr.zutkatqa((byte)'\n');

                    if (subPtr == null)
                    {
                        return false;
                    }
                }

                r = false;

                if (subPtr.zycnhtvu == '\n')
                {
                    subPtr++;

                    // A line starting with a space or tab continues the previous field and is not
                    // counted.
                    if ((subPtr.zycnhtvu == ' ')
                        || (subPtr.zycnhtvu == '\t'))
                    {
                        continue;
                    }

                    // CR LF right after a line break is a blank line, which ends the header block,
                    // so no field at index exists.
                    if (zhgfltmw.zutkatqo(subPtr, "\r\n", "\r\n".Length) == 0)
                    {
                        return false;
                    }
                }

                zhgfltmw keyEnd = subPtr.zutkatqa((byte)':');

                // When no ':' is found, the position moves on, and the next pass skips to the next
                // line.
                if (keyEnd == null)
                {
                    // read to next line
                    subPtr++;
                    continue;
                }

                name = subPtr.zutkatqs(keyEnd - subPtr);
                subPtr = keyEnd.zutkatpw();

                if (subPtr.zycnhtvu != ':')
                {
                    continue;
                }

                subPtr++;

                // Reaching the requested index leaves subPtr just after that field's ':'.
                if (chpNum == index)
                {
                    break; // Return Result
                }

                chpNum++;
            }

            zhgfltmw next = subPtr.zutkatpw();
            zhgfltmw valueEnd;

            // The value runs across folded lines until a '\n' followed by something other than a
            // space or tab, and it includes that '\n'. If no such line break exists, the value
            // runs to the end of the text.
            for (; ; )
            {
                valueEnd = next.zutkatqa((byte)'\n');

                if (valueEnd == null)
                {
                    break;
                }

                valueEnd++;

                if ((valueEnd.zycnhtvu != ' ') && (valueEnd.zycnhtvu != '\t'))
                {
                    value = subPtr.zutkatqs(valueEnd - subPtr);
                    break;
                }

                next = valueEnd.zutkatpw();
            }

            if (valueEnd == null)
            {
                value = subPtr.ToString();
            }

            // newpos is the offset of the value's start plus its untrimmed length, which points
            // just past the field's final line break and suits the next call.
            newpos = subPtr - source + value.Length;
            name = name.Trim("\r\n\t ".ToCharArray());
            value = value.Trim("\r\n\t ".ToCharArray());
            return true;
        }

        /// <summary>
        /// This function is used to extract the value of the specified header field from string.
        /// </summary>
        /// <param name="source">The source string pointer.</param>
        /// <param name="param">Header field name</param>
        /// <param name="rst">Results</param>
        /// <param name="pos">Position of the header field</param>
        /// <param name="newpos">Result position</param>
        /// <returns>Whether it returns result correctly.</returns>
        public static bool GetHeaderValue(zhgfltmw source, string param, ref string rst, ref int pos, ref int newpos)
        {
            zhgfltmw subPtr;
            bool first = true;

            subPtr = source.zutkatpw();
            rst = "";

            if (param.Length == 0)
            {
                return false;
            }

            if (subPtr.zutkatpq())
            {
                return false;
            }

            // Scans each line start for the requested header name.
            for (; ; )
            {
                if (!first)
                {
                    if (subPtr.zycnhtvr)
                    {
                        return false;
                    }

                    if ((subPtr = subPtr.zutkatqd()) == null)
                    {
                        return false;
                    }

                    // Folded continuation lines are skipped, and a line starting with CR or LF is
                    // the blank line ending the headers, so the search fails.
                    if ((subPtr.zycnhtvu == ' '
                        || (subPtr.zycnhtvu == '\t')))
                    {
                        continue;
                    }

                    if ((subPtr.zycnhtvu == '\r' || subPtr.zycnhtvu == '\n'))
                    {
                        return false;
                    }
                }

                first = false;

                // The name must be followed directly by ':', so "Sub" does not match "Subject:",
                // and whitespace before the colon also prevents a match.
                if ((zhgfltmw.zutkatqo(subPtr, param, param.Length) != 0))
                {
                    continue;
                }

                // pos records the position of the matched name, taken from zycnhtvt.
                pos = subPtr.zycnhtvt;
                subPtr += param.Length;

                if (subPtr.zycnhtvu != ':')
                {
                    continue;
                }

                subPtr++;

                zhgfltmw valueEnd;
                zhgfltmw value = subPtr.zutkatpw();

                // Uses the same folding rule as GetHeaderAt: the value ends at the first line
                // break that is not followed by a space or tab.
                for (; ; )
                {
                    valueEnd = value.zutkatqd();

                    if ((valueEnd == null))
                    {
                        break;
                    }

                    if ((valueEnd.zycnhtvu != ' ') && (valueEnd.zycnhtvu != '\t'))
                    {
                        rst = subPtr.zutkatqs(valueEnd - subPtr);
                        break;
                    }

                    value = valueEnd.zutkatpw();
                }

                if (valueEnd == null)
                {
                    rst = subPtr.ToString();
                }

                // newpos is the offset just after the ':' plus the untrimmed value length,
                // computed before trimming so it still matches the raw text.
                newpos = subPtr - source + rst.Length;
                rst = rst.Trim(" \r\n\t".ToCharArray());
                return true;
            }
        }

        /// <summary>
        /// Get Character Encoding, by default it will return UTF-8.
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultCharset()
        {
            // Always "utf-8", whatever the system settings.
            return "utf-8";
        }
    }
}
