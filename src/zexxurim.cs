/// <summary>
/// Helpers for building and parsing mail text: a static constructor fills the static fields once,
/// base64 and uuencode decoders turn encoded text back into strings or bytes, and one method reads
/// text from a file or a web response. Other methods build identifier strings from a time stamp, a
/// sequence and a host name (taken from the machine name when none is given), join a relative path
/// to a base, name a transfer encoding and word-wrap text. The header methods walk a zexxurhc
/// cursor over raw header bytes to pull out the value before the first ';', a named ';' parameter,
/// or a header field picked by position or by name. Each of these returns false or empty output
/// instead of throwing on empty input or a missing name.
/// </summary>
internal sealed class zexxurim
{
    public static int zxppmtyq;

    public static string zxppmtyr;

    public static string zxppmtys;

    /// <summary>
    /// Holds the bytes of the string from exxurir.zgmntffc(18177), converted with the platform
    /// default encoding, so the bytes depend on that encoding.
    /// </summary>
    private static readonly byte[] storedBytes;

    /// <summary>
    /// This field and the three below each hold a string from exxurir.zgmntffc passed through
    /// zuayuryg's base64 decoding in the static constructor.
    /// </summary>
    private static string decodedText1;

    private static string decodedText2;

    private static string decodedText3;

    private static string decodedText4;

    public zexxurim()
    {
    }

    /// <summary>
    /// Runs once, before the type is first used; if exxurir.zgmntffc or zuayuryg throws here, the
    /// type cannot be used for the rest of the process.
    /// </summary>
    static zexxurim()
    {
        zxppmtyq = 76;
        zxppmtyr = exxurir.zgmntffc(31014);
        zxppmtys = exxurir.zgmntffc(18368);
        storedBytes = System.Text.Encoding.Default.GetBytes(exxurir.zgmntffc(18177));
        decodedText1 = zuayuryg(exxurir.zgmntffc(18114));
        decodedText2 = zuayuryg(exxurir.zgmntffc(31059));
        decodedText3 = zuayuryg(exxurir.zgmntffc(18367));
        decodedText4 = zuayuryg(exxurir.zgmntffc(18056));
    }

    /// <summary>
    /// Base64-decodes the input and reads the bytes back with the platform default encoding (the
    /// ANSI code page on .NET Framework, UTF-8 on .NET Core). Invalid base64 raises
    /// FormatException.
    /// </summary>
    internal static string zuayuryg(string encoded)
    {
        byte[] array = System.Convert.FromBase64String(encoded);
        return System.Text.Encoding.Default.GetString(array, 0, array.Length);
    }

    /// <summary>
    /// Returns false without calling zuayuryi when check is false, when text is empty, or when it
    /// is longer than 2006 characters. A 2006-character text is passed on, but a 2007-character one
    /// is not. A null text throws when its Length is read.
    /// </summary>
    internal static bool zuayuryh(string text, string key, bool check)
    {
        bool result;
        if (check == false)
        {
            result = false;
        }
        else
        {
            if (text.Length > 2006)
            {
                result = false;
            }
            else
            {
                if (text.Length == 0)
                {
                    result = false;
                }
                else
                {
                    result = zuayuryi(text, key, check);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Ignores key and check; the result comes only from zexxurhv.zcdivnwt(text).
    /// </summary>
    internal static bool zuayuryi(string text, string key, bool check)
    {
        return zexxurhv.zcdivnwt(text);
    }

    /// <summary>
    /// The type argument is not read. Whatever zcdivnwp does with text, false is returned.
    /// </summary>
    internal static bool zuayuryj(string text, System.Type type)
    {
        zexxurhv instance = new zexxurhv();
        instance.zcdivnwp(text);
        return false;
    }

    /// <summary>
    /// Decodes uuencoded bytes and returns how many bytes the decoded groups take. Pass a null
    /// output to get only the size, then allocate and call again. Every group counts as at most 3
    /// bytes, limited by the bytes left in the line as given by its length character.
    /// </summary>
    public static int zuayuryk(byte[] source, int offset, int count, ref byte[] output)
    {
        // A zero count returns 0 before source is touched, so the sizing and decoding passes both
        // skip an empty range.
        int written = 0;
        if (count == 0)
        {
            return written;
        }

        int lineLength = 0;
        int remaining = 0;
        // The cursor starts at source[offset]. end is taken from current through zkgkcbkx and
        // moved count ahead, so the loop stops once zourjhgw reaches offset + count.
        zexxurhc current = (zexxurhc)source;
        current += offset;
        zexxurhc end = current.zkgkcbkx();
        end += count;

        while (current.zourjhgw < end.zourjhgw)
        {
            // A new four-slot group is made for each output triple, so slots a short final group
            // leaves unfilled stay 0 in the bit shifts below.
            byte[] group = new byte[4];
            int groupCount = 0;
            do
            {
                byte value = current.zkgkcbku();
                current++;
                // The backtick stands for a zero value in uuencode. It is turned into 32 so that
                // subtracting 32 below yields 0.
                if (value == 96)
                {
                    value = 32;
                }
                else if (value == 13 || value == 10)
                {
                    // Steps over the LF of a CR LF pair. The first printable byte after the break
                    // is then read as the new line's length character.
                    if (value == 13 && current < end && current.zkgkcbku() == 10)
                    {
                        current++;
                    }
                    if (!(current < end) || current.zkgkcbku() == 0)
                    {
                        break;
                    }
                    // Clearing lineLength makes the next byte above 32 be read as the length of
                    // the new line rather than as data.
                    lineLength = 0;
                }
                else if (value == 0)
                {
                    break;
                }

                // Until a length character is read, bytes of 32 or less (spaces, the CR or LF just
                // handled) are skipped. After that, each byte minus 32 becomes a 6-bit data value.
                // For example, 'M' (77) as a length gives 45 bytes for the line. lineLength is
                // never counted down; it only marks that the length was read.
                if (value > 32 || lineLength > 0)
                {
                    value -= 32;
                    if (lineLength == 0)
                    {
                        lineLength = value;
                        remaining = value;
                    }
                    else
                    {
                        group[groupCount] = value;
                        groupCount++;
                    }
                }
            } while (current < end && groupCount < 4);

            // Each group yields at most 3 bytes, fewer when the line's byte count runs out. For a
            // line length of 4, the first group gives 3 bytes and the second gives 1; after that
            // remaining is 0 and further groups add nothing.
            int bytes = System.Math.Min(remaining, 3);
            if (output != null)
            {
                // Packs four 6-bit values into three bytes. For group values 19 and 22, the first
                // byte is (19 << 2) + (22 >> 4) = 76 + 1 = 77. The byte casts drop the high bits
                // the left shifts produce. output must hold written + bytes entries, which is the
                // total the sizing pass with a null output returns.
                if (bytes > 0) output[written] = (byte)((group[0] << 2) + (group[1] >> 4));
                if (bytes > 1) output[written + 1] = (byte)((group[1] << 4) + (group[2] >> 2));
                if (bytes > 2) output[written + 2] = (byte)((group[2] << 6) + group[3]);
            }
            written += bytes;
            remaining -= bytes;
        }
        return written;
    }

    public static string zuayuryl(string path, System.Text.Encoding encoding)
    {
        string prefix = exxurir.zgmntffc(16525);
        // The prefix is compared case-insensitively against the start of path to choose between a
        // web request and a local file.
        if (string.Compare(path, 0, prefix, 0, prefix.Length, true) == 0)
        {
            System.Net.WebResponse response = System.Net.WebRequest.Create(path).GetResponse();
            System.IO.Stream responseStream = response.GetResponseStream();
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            byte[] buffer = new byte[512];
            // A single Decoder keeps its state across the 512-byte reads, so a multibyte character
            // split between two reads is still decoded whole. chars is sized by GetMaxCharCount so
            // one buffer's worth always fits.
            System.Text.Decoder decoder = encoding.GetDecoder();
            char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];
            int read;
            while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                int charCount = decoder.GetChars(buffer, 0, read, chars, 0);
                stringBuilder.Append(chars, 0, charCount);
            }
            responseStream.Close();
            response.Close();
            return stringBuilder.ToString();
        }

        // The file is opened read-only with FileShare.Read and read into one array sized from its
        // length, then decoded in one call.
        System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        byte[] content = new byte[fileStream.Length];
        fileStream.Read(content, 0, (int)fileStream.Length);
        fileStream.Close();
        return encoding.GetString(content, 0, content.Length);
    }

    public static string zuayurym(string domain, EASendMail.MailStyle style, long timeStamp, int sequence)
    {
        // A null or empty domain falls back to the name from zuayuryn.
        string host = string.IsNullOrEmpty(domain) ? zuayuryn() : domain;
        string seed = string.Format(exxurir.zgmntffc(17241), timeStamp, sequence);
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(zexxurhl.zmhrdoev(seed));
        string suffix = sequence.ToString(exxurir.zgmntffc(17249));
        // Replaces the three characters at positions 24 to 26 of the zexxurhl.zmhrdoev result with
        // the formatted sequence. The result must be at least 27 characters long or Remove throws.
        // A suffix that is not three characters long shifts every later character.
        stringBuilder.Remove(24, 3);
        stringBuilder.Insert(24, suffix);

        if (style == EASendMail.MailStyle.Standard)
        {
            string identifier = stringBuilder.ToString();
            return string.Format(exxurir.zgmntffc(17231), identifier, host);
        }

        if (style == EASendMail.MailStyle.OutlookExpressStyle)
        {
            // Overwrites fixed positions with '0' and '$', then cuts the text to 30 characters, so
            // it must be longer than 23 characters before this step.
            stringBuilder[0] = '0';
            stringBuilder[1] = '0';
            stringBuilder[12] = '$';
            stringBuilder[21] = '$';
            stringBuilder[22] = '0';
            stringBuilder[23] = '0';
            stringBuilder.Remove(30, stringBuilder.Length - 30);
            return string.Format(exxurir.zgmntffc(17231), stringBuilder.ToString(), host);
        }

        if (style == EASendMail.MailStyle.OutlookStyle)
        {
            // Keeps 28 characters and maps each digit to a letter: '0' (48) becomes 103 ('g'), so
            // '3' becomes 'j' and, after ToUpper, 'J'. Other characters are only upper-cased.
            stringBuilder.Remove(28, stringBuilder.Length - 28);
            string digest = stringBuilder.ToString();
            stringBuilder.Remove(0, stringBuilder.Length);
            for (int i = 0; i < digest.Length; i++)
            {
                int code = digest[i];
                if (code >= 48 && code <= 57)
                {
                    code = 103 + code - 48;
                }
                stringBuilder.Append(System.Convert.ToChar(code));
            }
            return string.Format(exxurir.zgmntffc(17215), stringBuilder.ToString().ToUpper(), host);
        }

        // A style other than the three handled ones gives an empty string.
        return "";
    }

    public static string zuayuryn()
    {
        string result = exxurir.zgmntffc(17375);
        try
        {
            result = System.Environment.MachineName;
            // Limits the machine name to 64 characters before zexxurhq.znkxnqeh and the trim run.
            if (result.Length > 64)
            {
                result = result.Substring(0, 64);
            }
            result = zexxurhq.znkxnqeh(result, true).Trim(exxurir.zgmntffc(16910).ToCharArray());
            if (result.Length == 0)
            {
                // Falls back to the default when the processed name is left empty.
                result = exxurir.zgmntffc(17375);
            }
        }
        catch
        {
        }
        return result;
    }

    public static string zuayuryo()
    {
        string text = zuayuryn();
        // Appends the string from zgmntffc(17122) only when the host name lacks the string from
        // zgmntffc(17132).
        if (text.IndexOf(exxurir.zgmntffc(17132)) == -1)
        {
            text += exxurir.zgmntffc(17122);
        }
        return text;
    }

    public static string zuayuryp(EASendMail.MailStyle style, int sequence)
    {
        string name = zuayuryn().ToUpper();
        System.DateTime dateTime = System.DateTime.Now;
        // The cast keeps only the low 32 bits of the tick count (unchecked by default), so the
        // number wraps rather than throwing.
        uint value = (uint)dateTime.Ticks;
        return string.Format(exxurir.zgmntffc(17114), value, sequence.ToString(exxurir.zgmntffc(17098)), name);
    }

    public static string zuayuryq(string relative, string baseAddress)
    {
        // A relative value that contains the string from zgmntffc(17074) is returned unchanged.
        if (relative.IndexOf(exxurir.zgmntffc(17074)) != -1)
        {
            return relative;
        }

        string separators = exxurir.zgmntffc(17069);
        string baseText = baseAddress.TrimEnd(separators.ToCharArray());
        // When relative starts with a separator and the base starts with one of the two prefixes,
        // the base is cut at the first separator after that prefix. So only the part up to that
        // separator is kept, and anything after it in the base is dropped.
        if (relative.IndexOfAny(separators.ToCharArray()) == 0)
        {
            if (string.Compare(baseText, 0, exxurir.zgmntffc(17058), 0, exxurir.zgmntffc(17058).Length, true) == 0)
            {
                int index = baseText.IndexOfAny(separators.ToCharArray(), exxurir.zgmntffc(17058).Length);
                if (index != -1)
                {
                    baseText = baseText.Substring(0, index);
                }
            }
            else if (string.Compare(baseText, 0, exxurir.zgmntffc(17050), 0, exxurir.zgmntffc(17050).Length, true) == 0)
            {
                int index = baseText.IndexOfAny(separators.ToCharArray(), exxurir.zgmntffc(17050).Length);
                if (index != -1)
                {
                    baseText = baseText.Substring(0, index);
                }
            }
        }

        // Leading separators are stripped from relative so that the format string supplies the
        // only one. The format chosen depends on whether the trimmed base contains '/'.
        string relativeText = relative.TrimStart(separators.ToCharArray());
        if (baseText.IndexOf('/') != -1)
        {
            return string.Format(exxurir.zgmntffc(17041), baseText, relativeText);
        }
        return string.Format(exxurir.zgmntffc(17780), baseText, relativeText);
    }

    public static string zuayuryr(EASendMail.TransferEncodingType encoding)
    {
        // Values not listed in the switch get the same string as Encoding7bit. Both 8-bit variants
        // map to one string.
        string result = exxurir.zgmntffc(17711);
        switch (encoding)
        {
            case EASendMail.TransferEncodingType.Encoding7bit:
                result = exxurir.zgmntffc(17711);
                break;
            case EASendMail.TransferEncodingType.EncodingBase64:
                result = exxurir.zgmntffc(17701);
                break;
            case EASendMail.TransferEncodingType.EncodingQuotedPrintable:
                result = exxurir.zgmntffc(17694);
                break;
            case EASendMail.TransferEncodingType.Encoding8bit:
                result = exxurir.zgmntffc(17670);
                break;
            case EASendMail.TransferEncodingType.Encoding8bitNoWrap:
                result = exxurir.zgmntffc(17670);
                break;
        }
        return result;
    }

    public static string zuayurys(string text, int width, string separator)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        if (text == null)
        {
            return stringBuilder.ToString();
        }
        string lineBreak = separator != null ? separator : exxurir.zgmntffc(17903);
        // Widths under 10 are raised to 10.
        if (width < 10)
        {
            width = 10;
        }
        char[] breakChars = new char[]
        {
            ' ',
            '\t',
            ';',
            ',',
            '?',
            '!'
        };

        int position = 0;
        while (position < text.Length)
        {
            // A tail shorter than width is copied as is and ends the loop, so the last line never
            // gets lineBreak appended.
            if (text.Length - position < width)
            {
                stringBuilder.Append(text.Substring(position));
                break;
            }

            string segment = text.Substring(position, width);
            int index;
            // Each time the string from zgmntffc(17500) occurs in the segment, text through the
            // match's first character is copied and the position moves past it. The shortened
            // segment then fails the width test, so the next pass starts a fresh window from there
            // without adding lineBreak.
            while ((index = segment.IndexOf(exxurir.zgmntffc(17500))) != -1)
            {
                stringBuilder.Append(segment.Substring(0, index + 1));
                segment = segment.Substring(index + 1);
                position += index + 1;
            }

            if (segment.Length >= width)
            {
                if (position + segment.Length < text.Length - 1)
                {
                    // When the character one past the one after the window is CR or LF, the window
                    // is copied without an added break.
                    if (text[position + segment.Length + 1] == '\r' || text[position + segment.Length + 1] == '\n')
                    {
                        stringBuilder.Append(segment);
                        position += segment.Length;
                        continue;
                    }
                }

                // Otherwise the text breaks after the last space, tab, ';', ',', '?' or '!' in the
                // window, which stays on the current line. For width 10 and "aaaa bbbbbbbbbb", the
                // window "aaaa bbbbb" gives "aaaa " plus lineBreak, and the next window starts at
                // position 5. With no break character the window is cut hard at width.
                index = segment.LastIndexOfAny(breakChars);
                if (index != -1)
                {
                    stringBuilder.Append(segment.Substring(0, index + 1));
                    stringBuilder.Append(lineBreak);
                    position += index + 1;
                }
                else
                {
                    stringBuilder.Append(segment);
                    stringBuilder.Append(lineBreak);
                    position += segment.Length;
                }
            }
        }
        return stringBuilder.ToString();
    }

    public static string zuayuryt(string path)
    {
        string text = "";
        char[] chars = new char[]
        {
            '\\',
            '/'
        };
        // Takes the text after the last '\' or '/', trimmed, so "dir/a.txt " gives "a.txt". An
        // empty path gives an empty string; a null path throws.
        int index = path.LastIndexOfAny(chars);
        if (index == -1 || path.Length == 0)
        {
            text = path.Trim();
        }
        else
        {
            text = path.Substring(index + 1).Trim();
        }
        return text;
    }

    public static bool zuayuryu(zexxurhc source, ref string value)
    {
        value = "";
        // When source.zkgkcbkr() is true, returns false with value left empty.
        if (source.zkgkcbkr())
        {
            return false;
        }
        // value is the text from source up to the cursor zkgkcblb(59) returns (59 is ';'), or all
        // of source when that call gives null. For "text/plain; charset=x" the raw value is
        // "text/plain" before the trim.
        zexxurhc end = source.zkgkcblb(59);
        if (end == null)
        {
            value = source.ToString();
        }
        else
        {
            value = source.zkgkcblt(end - source);
        }
        value = value.Trim(exxurir.zgmntffc(17454).ToCharArray());
        return true;
    }

    public static bool zuayuryv(zexxurhc header, string name, ref string value)
    {
        value = "";
        if (header.zkgkcbkr() || name.Length == 0)
        {
            return false;
        }
        zexxurhc current = header.zkgkcbkx();
        if (current.zourjhgz == 0)
        {
            return false;
        }

        // Only text after a ';' is searched, so a parameter at the very start of header is never
        // matched. After each ';', the code skips further ';', spaces, tabs, CR and LF to reach
        // the next name.
        while ((current = current.zkgkcblb(59)) != null)
        {
            while (current.zourjhgx == 59 || current.zourjhgx == 32 || current.zourjhgx == 9 || current.zourjhgx == 13 || current.zourjhgx == 10)
            {
                current++;
            }
            if (current.zourjhgu)
            {
                return false;
            }
            // zkgkcblp compares name.Length characters. So a name like "file" does not match
            // "filename=": after the compared part, '=' is required (whitespace allowed), and 'n'
            // fails that test, so the search moves on to the next ';'.
            if (zexxurhc.zkgkcblp(current, name, name.Length) == 0)
            {
                current += name.Length;
                while (current.zourjhgx == 32 || current.zourjhgx == 9 || current.zourjhgx == 13 || current.zourjhgx == 10)
                {
                    current++;
                }
                if (current.zourjhgu)
                {
                    return false;
                }
                if (current.zourjhgx == 61)
                {
                    current++;
                    while (current.zourjhgx == 32 || current.zourjhgx == 9 || current.zourjhgx == 13 || current.zourjhgx == 10)
                    {
                        current++;
                    }
                    // A parameter whose '=' is followed only by whitespace up to the end counts as
                    // found, with an empty value.
                    if (current.zourjhgu)
                    {
                        return true;
                    }
                    byte terminator = 59;
                    // A value opening with '"' (34) runs to the next '"'. Otherwise it runs to the
                    // next ';' or, if none, to the end.
                    if (current.zourjhgx == 34)
                    {
                        current++;
                        terminator = 34;
                    }
                    zexxurhc end = current.zkgkcblb(terminator);
                    if (end == null)
                    {
                        value = current.ToString();
                    }
                    else
                    {
                        value = current.zkgkcblt(end - current);
                    }
                    value = value.Trim(exxurir.zgmntffc(17434).ToCharArray());
                    return true;
                }
            }
        }
        return false;
    }

    public static bool zuayuryw(zexxurhc headers, ref string name, ref string value, int index, ref int length)
    {
        // Returns the field at zero-based position index. name gets the text before the ':' and
        // value gets the body, including folded lines.
        zexxurhc current = headers.zkgkcbkx();
        int position = 0;
        bool first = true;
        value = "";
        name = "";
        if (current.zkgkcbkr())
        {
            return false;
        }
        if (current.zourjhgz == 0)
        {
            return false;
        }

        while (true)
        {
            // After the first pass, each step moves to the next LF (10). A line starting with
            // space or tab continues the previous field and is not counted. A line starting with
            // the string from zgmntffc(17645) ends the search with false.
            if (!first)
            {
                if (current.zourjhgu)
                {
                    return false;
                }
                current = current.zkgkcblb(10);
                if (current == null)
                {
                    return false;
                }
            }
            first = false;
            if (current.zourjhgx == 10)
            {
                current++;
                if (current.zourjhgx == 32 || current.zourjhgx == 9)
                {
                    continue;
                }
                if (zexxurhc.zkgkcblp(current, exxurir.zgmntffc(17645), exxurir.zgmntffc(17645).Length) == 0)
                {
                    return false;
                }
            }

            zexxurhc colon = current.zkgkcblb(58);
            // A line with no ':' is stepped over; the next pass then moves on to the following LF.
            if (colon == null)
            {
                current++;
                continue;
            }
            name = current.zkgkcblt(colon - current);
            current = colon.zkgkcbkx();
            if (current.zourjhgx != 58)
            {
                continue;
            }
            current++;
            if (position == index)
            {
                break;
            }
            position++;
        }

        zexxurhc lineStart = current.zkgkcbkx();
        bool found = false;
        while (true)
        {
            zexxurhc lineEnd = lineStart.zkgkcblb(10);
            if (lineEnd == null)
            {
                break;
            }
            lineEnd++;
            // The value grows over folded lines and stops after the first LF that is followed by a
            // byte other than space or tab; that LF is part of the raw value. With no such LF, the
            // value runs to the end of headers.
            if (lineEnd.zourjhgx != 32 && lineEnd.zourjhgx != 9)
            {
                value = current.zkgkcblt(lineEnd - current);
                found = true;
                break;
            }
            lineStart = lineEnd.zkgkcbkx();
        }
        if (!found)
        {
            value = current.ToString();
        }

        // length is the value's start offset from headers plus its untrimmed length. For "A: 1\nB:
        // 2\nC: 3" with index 1, the value " 2\n" starts at offset 7, so length is 10.
        length = current - headers + value.Length;
        name = name.Trim(exxurir.zgmntffc(17636).ToCharArray());
        value = value.Trim(exxurir.zgmntffc(17636).ToCharArray());
        return true;
    }

    public static bool zuayuryx(zexxurhc headers, string name, ref string value, ref int position, ref int length)
    {
        zexxurhc current = headers.zkgkcbkx();
        bool first = true;
        value = "";
        if (name.Length == 0)
        {
            return false;
        }
        if (current.zkgkcbkr())
        {
            return false;
        }

        while (true)
        {
            if (!first)
            {
                if (current.zourjhgu)
                {
                    return false;
                }
                // Moves by line through zkgkcble. A folded line (space or tab) is skipped. A line
                // starting with CR or LF is the blank line ending the headers, so the search stops
                // with false.
                current = current.zkgkcble();
                if (current == null)
                {
                    return false;
                }
                if (current.zourjhgx == 32 || current.zourjhgx == 9)
                {
                    continue;
                }
                if (current.zourjhgx == 13 || current.zourjhgx == 10)
                {
                    return false;
                }
            }
            first = false;
            // The name must be followed directly by ':' with no whitespace, so "To" matches "To:"
            // but not "Too:" or "To :". position is set on every name match, including ones the
            // ':' test then rejects.
            if (zexxurhc.zkgkcblp(current, name, name.Length) != 0)
            {
                continue;
            }
            position = current.zourjhgw;
            current += name.Length;
            if (current.zourjhgx != 58)
            {
                continue;
            }
            current++;
            break;
        }

        zexxurhc lineStart = current.zkgkcbkx();
        bool found = false;
        while (true)
        {
            // The value runs up to the start of the next line that begins with neither space nor
            // tab, so folded lines are included; with no such line it runs to the end.
            zexxurhc nextLine = lineStart.zkgkcble();
            if (nextLine == null)
            {
                break;
            }
            if (nextLine.zourjhgx != 32 && nextLine.zourjhgx != 9)
            {
                value = current.zkgkcblt(nextLine - current);
                found = true;
                break;
            }
            lineStart = nextLine.zkgkcbkx();
        }
        if (!found)
        {
            value = current.ToString();
        }

        // length counts from headers to the end of the untrimmed value, as in zuayuryw.
        length = current - headers + value.Length;
        value = value.Trim(exxurir.zgmntffc(18295).ToCharArray());
        return true;
    }

    public static string zuayuryy()
    {
        // Calls exxurir.zgmntffc(18198) on every call and returns its result unchanged.
        return exxurir.zgmntffc(18198);
    }
}
