/// <summary>
/// Builds and parses RFC 2047 encoded words for mail header values. The encode side turns text or
/// bytes into one Base64 or quoted-printable word. When folding is asked for, it instead produces a
/// run of words split on whole characters so that each fits a 72-column line, with the prefix and
/// suffix bytes wrapped around every encoded payload. The decode side unfolds a raw header, finds
/// each encoded word and decodes it. It gathers the bytes of consecutive words that share a charset
/// before turning them into text, so a character split across words comes out whole. All members
/// are static and share no state besides two static byte arrays.
/// </summary>
internal sealed class zxwdieue
{
    /// <summary>
    /// Encodes the text with the named charset and wraps all of it in a single Base64 word; an
    /// unknown charset name makes Encoding.GetEncoding throw here.
    /// </summary>
    public static byte[] zpusorvx(string text, string charset = "utf-8")
    {
        return zpusorvy(System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset);
    }
    /// <summary>
    /// Writes the prefix, the Base64 of every byte of data and the suffix into one builder, with no
    /// splitting however long data is.
    /// </summary>
    public static byte[] zpusorvy(byte[] data, string charset = "utf-8")
    {
        byte[] prefix = GetEncodedWordPrefix(charset, EASendMail.HeaderEncodingType.EncodingBase64);
        zxwdietf builder = new zxwdietf();
        builder.zjrwtttq(prefix);
        builder.zjrwttto((zxwdiete)zxwdieub.zfhaoaqt(data, 0, data.Length, false, 76));
        builder.zjrwtttq(EncodedWordSuffix);
        return builder.zjrwttts().zdidsxra();
    }
    /// <summary>
    /// Quoted-printable counterpart of zpusorvx: one word over the whole encoded text.
    /// </summary>
    public static byte[] zpusorvz(string text, string charset = "utf-8")
    {
        return zpusorwa(System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset);
    }
    /// <summary>
    /// Same layout as zpusorvy, but the payload comes from the quoted-printable encoder.
    /// </summary>
    public static byte[] zpusorwa(byte[] data, string charset = "utf-8")
    {
        byte[] prefix = GetEncodedWordPrefix(charset, EASendMail.HeaderEncodingType.EncodingQuotedPrintable);
        zxwdietf builder = new zxwdietf();
        builder.zjrwtttq(prefix);
        builder.zjrwttto((zxwdiete)zxwdieud.zkacnino(data, 0, data.Length));
        builder.zjrwtttq(EncodedWordSuffix);
        return builder.zjrwttts().zdidsxra();
    }
    /// <summary>
    /// String wrapper around zpusorwc. The encoding stays UTF-8 when charset matches the name
    /// checked first or when GetEncoding fails; that failure is swallowed, and the charset name is
    /// still written into the word label.
    /// </summary>
    public static string zpusorwb(string text, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto)
    {
        System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        try {
            if (string.Compare(charset, xwdievd.zyxyxwot(29151), true) != 0) {
                encoding = System.Text.Encoding.GetEncoding(charset);
            }
        }
        catch {
        }
        byte[] encoded = zpusorwc(encoding.GetBytes(text), charset, encodingType);
        // With EncodingNone the result holds raw charset bytes, so it is read back with that
        // encoding; otherwise it is an encoded word or, in the Auto case, bytes all within 32–126,
        // and both are read with UTF-8.
        return (encodingType == EASendMail.HeaderEncodingType.EncodingNone ? encoding : System.Text.Encoding.UTF8).GetString(encoded, 0, encoded.Length);
    }
    /// <summary>
    /// Chooses whether and how to encode the bytes, without folding. Null or empty data, or
    /// EncodingNone, returns the data itself or an empty array, never null. Auto encodes only when
    /// NeedsEncoding reports a long or non-printable value, and then it uses Base64, because every
    /// type except quoted-printable falls through to the Base64 branch.
    /// </summary>
    public static byte[] zpusorwc(byte[] data, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto)
    {
        if (encodingType != EASendMail.HeaderEncodingType.EncodingNone && data != null && data.Length != 0) {
            if (encodingType != EASendMail.HeaderEncodingType.EncodingAuto || NeedsEncoding(0, data)) {
                if (encodingType != EASendMail.HeaderEncodingType.EncodingQuotedPrintable) {
                    return zpusorvy(data, charset);
                }
                return zpusorwa(data, charset);
            }
            else {
                return data;
            }
        }
        else {
            return ((data != null) ? data : new byte[0]);
        }
    }
    /// <summary>
    /// Like zpusorwc, but offset gives the columns already taken on the first line, and both
    /// NeedsEncoding and the folding budget subtract it. With fold false the output is one unsplit
    /// word.
    /// </summary>
    public static byte[] zpusorwd(int offset, byte[] data, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto, bool fold = true)
    {
        if (encodingType != EASendMail.HeaderEncodingType.EncodingNone && data != null && data.Length != 0) {
            if (encodingType != EASendMail.HeaderEncodingType.EncodingAuto || NeedsEncoding(offset, data)) {
                if (fold) {
                    // Splitting by character decodes lead bytes as UTF-8, so it is used only when
                    // the charset matches that name; other charsets are split on double-byte
                    // pairs or not at all.
                    bool splitByCharacter = string.Compare(charset, xwdievd.zyxyxwot(29130), true) == 0;
                    if (encodingType == EASendMail.HeaderEncodingType.EncodingQuotedPrintable) {
                        if (!splitByCharacter) {
                            // Quoted-printable with any other charset yields one word over all the
                            // data, with no splitting.
                            return EncodeQuotedPrintableWord(offset, data, data.Length, charset).zdidsxra();
                        }
                        return FoldQuotedPrintableByCharacter(offset, data, data.Length).zdidsxra();
                    }
                    if (!splitByCharacter) {
                        // Base64 with any other charset is split on the double-byte rule of
                        // FoldBase64.
                        return FoldBase64(offset, data, data.Length, charset).zdidsxra();
                    }
                    return FoldBase64ByCharacter(offset, data, data.Length).zdidsxra();
                }
                if (encodingType != EASendMail.HeaderEncodingType.EncodingQuotedPrintable) {
                    return zpusorvy(data, charset);
                }
                return zpusorwa(data, charset);
            }
            else {
                return data;
            }
        }
        else {
            return ((data != null) ? data : new byte[0]);
        }
    }
    /// <summary>
    /// Byte-converting wrapper around zpusorwd; unlike zpusorwb, it does not catch a GetEncoding
    /// failure for an unknown charset.
    /// </summary>
    public static byte[] zpusorwe(int offset, string text, string charset = "utf-8", EASendMail.HeaderEncodingType encodingType = EASendMail.HeaderEncodingType.EncodingAuto, bool fold = true)
    {
        return zpusorwd(offset, System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset, encodingType, fold);
    }

    /// <summary>
    /// Builds one quoted-printable word from every byte of data, as zpusorwa does, but returns the
    /// builder's zxwdiete value rather than a byte array.
    /// </summary>
    private static zxwdiete EncodeQuotedPrintableWord(int offset, byte[] data, int length, string charset)
    {
        zxwdietf builder = new zxwdietf();
        byte[] prefix = GetEncodedWordPrefix(charset, EASendMail.HeaderEncodingType.EncodingQuotedPrintable);
        builder.zjrwtttq(prefix);
        builder.zjrwttto((zxwdiete)zxwdieud.zkacnino(data, 0, data.Length));
        builder.zjrwtttq(EncodedWordSuffix);
        zxwdiete result = builder.zjrwttts();
        return result;
    }

    /// <summary>
    /// Splits data into quoted-printable words that each hold only whole UTF-8 characters, so no
    /// word pushes its line past 72 columns. Raw bytes gather in buffer while encodedLength tracks
    /// their quoted-printable width. When the next character would reach the budget, the gathered
    /// bytes are written as a word followed by the zhyxgkfo separator. Every byte counts at least
    /// one column, so with a non-negative offset count stays below the budget and the 74-byte
    /// buffer is enough.
    /// </summary>
    private static zxwdiete FoldQuotedPrintableByCharacter(int offset, byte[] data, int length)
    {
        int position = 0;
        int end = position + length;
        int lineLimit = 72;
        byte[] buffer = new byte[lineLimit + 2];
        byte[] prefix = GetEncodedWordPrefix(xwdievd.zyxyxwot(29120), EASendMail.HeaderEncodingType.EncodingQuotedPrintable);
        int overhead = prefix.Length + EncodedWordSuffix.Length;
        // First-line budget: with prefix and suffix totalling 12 bytes and offset 10, this is 72 -
        // 10 - 12 - 2 = 48 encoded columns.
        int available = lineLimit - offset - overhead - 2;
        int encodedLength = 0;
        int count = 0;
        zxwdietf result = new zxwdietf();
        while (position < end) {
            int charLength = GetUtf8CharLength(data[position]);
            int charEncodedLength = GetQuotedPrintableLength(data, position, charLength);
            // Using >= keeps each word strictly below the budget.
            if (encodedLength + charEncodedLength >= available) {
                result.zjrwtttq(prefix);
                result.zjrwttto((zxwdiete)zxwdieud.zkacnino(buffer, 0, count));
                result.zjrwtttq(EncodedWordSuffix);
                result.zjrwtttq(zhyxgkfo);
                // Later lines start after the separator instead of after offset, so their budget
                // is 72 minus the overhead minus the separator length.
                available = lineLimit - overhead - zhyxgkfo.Length;
                encodedLength = 0;
                count = 0;
                // position is left unchanged, so the character that did not fit opens the next
                // word.
                continue;
            }
            // The position < end test stops a multibyte sequence cut short at the end of data from
            // reading past the array.
            for (int i = 0; i < charLength && position < end; i++) {
                buffer[count++] = data[position++];
            }
            encodedLength += charEncodedLength;
        }
        // The last word carries no trailing separator; when data is empty nothing is written and
        // an empty value is returned.
        if (count > 0) {
            result.zjrwtttq(prefix);
            result.zjrwttto((zxwdiete)zxwdieud.zkacnino(buffer, 0, count));
            result.zjrwtttq(EncodedWordSuffix);
        }
        return result.zjrwttts();
    }

    /// <summary>
    /// Counts the columns that the quoted-printable form of count bytes from start will take. Bytes
    /// 32–60 and 62–126 count one, except 63; every other byte counts three, the width of an
    /// escaped =XX triplet. For example, bytes 65, 63 and 200 give 1 + 3 + 3 = 7.
    /// </summary>
    private static int GetQuotedPrintableLength(byte[] data, int start, int count)
    {
        int length = 0;
        int end = start + count;
        while (start < end) {
            byte value = data[start++];
            if (value == 63)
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
    /// Splits the value into several Base64 words, each holding only whole characters and each
    /// fitting one 72-column line, as FoldBase64ByCharacter does for UTF-8.
    /// </summary>
    private static zxwdiete FoldBase64(int offset, byte[] data, int length, string charset)
    {
        int position = 0;
        int end = position + length;
        int lineLimit = 72;
        byte[] buffer = new byte[lineLimit + 2];
        byte[] prefix = GetEncodedWordPrefix(charset, EASendMail.HeaderEncodingType.EncodingBase64);
        int overhead = prefix.Length + EncodedWordSuffix.Length;
        int available = lineLimit - offset - overhead - 2;
        int count = 0;
        zxwdietf result = new zxwdietf();
        while (position < end) {
            // Every byte above 0x7F is taken as the lead of a two-byte character.
            int charLength = data[position] > 0x7F ? 2 : 1;
            // This is the Base64 length of the gathered bytes plus this character. With count 42
            // and a two-byte character, 44 bytes need 15 groups, or 60 columns, which reaches a
            // budget of 58, so the word is flushed first.
            if ((count + charLength + 2) / 3 * 4 >= available) {
                result.zjrwtttq(prefix);
                result.zjrwttto((zxwdiete)zxwdieub.zfhaoaqt(buffer, 0, count, false, 76));
                result.zjrwtttq(EncodedWordSuffix);
                result.zjrwtttq(zhyxgkfo);
                available = lineLimit - overhead - zhyxgkfo.Length;
                count = 0;
                // Clearing count loses nothing, since those bytes were just encoded; position is
                // unchanged, so the same character is tried on the new line.
                continue;
            }
            for (int i = 0; i < charLength && position < end; i++) {
                buffer[count++] = data[position++];
            }
        }
        if (count > 0) {
            result.zjrwtttq(prefix);
            result.zjrwttto((zxwdiete)zxwdieub.zfhaoaqt(buffer, 0, count, false, 76));
            result.zjrwtttq(EncodedWordSuffix);
        }
        return result.zjrwttts();
    }

    /// <summary>
    /// UTF-8 version of FoldBase64. Character length comes from GetUtf8CharLength, so three- and
    /// four-byte sequences stay inside one word, and the charset label is fixed here rather than
    /// passed in.
    /// </summary>
    private static zxwdiete FoldBase64ByCharacter(int offset, byte[] data, int length)
    {
        int position = 0;
        int end = position + length;
        int lineLimit = 72;
        byte[] buffer = new byte[lineLimit + 2];
        byte[] prefix = GetEncodedWordPrefix(xwdievd.zyxyxwot(29053), EASendMail.HeaderEncodingType.EncodingBase64);
        int overhead = prefix.Length + EncodedWordSuffix.Length;
        int available = lineLimit - offset - overhead - 2;
        int count = 0;
        zxwdietf result = new zxwdietf();
        while (position < end) {
            int charLength = GetUtf8CharLength(data[position]);
            if ((count + charLength + 2) / 3 * 4 >= available) {
                result.zjrwtttq(prefix);
                result.zjrwttto((zxwdiete)zxwdieub.zfhaoaqt(buffer, 0, count, false, 76));
                result.zjrwtttq(EncodedWordSuffix);
                result.zjrwtttq(zhyxgkfo);
                available = lineLimit - overhead - zhyxgkfo.Length;
                count = 0;
                continue;
            }
            for (int i = 0; i < charLength && position < end; i++) {
                buffer[count++] = data[position++];
            }
        }
        if (count > 0) {
            result.zjrwtttq(prefix);
            result.zjrwttto((zxwdiete)zxwdieub.zfhaoaqt(buffer, 0, count, false, 76));
            result.zjrwtttq(EncodedWordSuffix);
        }
        return result.zjrwttts();
    }

    /// <summary>
    /// Reports true when the bytes plus offset plus two would pass 76 columns, or when any byte
    /// lies outside 32–126. For example, 70 printable bytes at offset 10 give 82, so even plain
    /// text gets encoded.
    /// </summary>
    private static bool NeedsEncoding(int offset, byte[] data)
    {
        if (data.Length + offset + 2 > 76) {
            return true;
        }
        for (int i = 0; i < data.Length; i++) {
            byte value = data[i];
            if (value < 32 || value > 126) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only Base64 and quoted-printable have a prefix; any other type, Auto included, throws
    /// ArgumentException. The format string receives the charset and a code chosen by type, and the
    /// result is taken as UTF-8 bytes.
    /// </summary>
    private static byte[] GetEncodedWordPrefix(string charset, EASendMail.HeaderEncodingType encodingType)
    {
        if (encodingType != EASendMail.HeaderEncodingType.EncodingBase64 && encodingType != EASendMail.HeaderEncodingType.EncodingQuotedPrintable) {
            throw new System.ArgumentException(xwdievd.zyxyxwot(29015), xwdievd.zyxyxwot(30454));
        }
        string prefix = string.Format(xwdievd.zyxyxwot(30299), charset, (encodingType == EASendMail.HeaderEncodingType.EncodingBase64) ? xwdievd.zyxyxwot(30249) : xwdievd.zyxyxwot(30294));
        return System.Text.Encoding.UTF8.GetBytes(prefix);
    }

    /// <summary>
    /// Reads the sequence length from the lead byte's high-bit pattern: for 0xE4, 0xE4 &gt;&gt; 4
    /// is 14, giving 3. Continuation bytes and 0xFE or 0xFF fall through to 1, so a stray byte is
    /// taken alone and the callers' loops still advance.
    /// </summary>
    private static int GetUtf8CharLength(byte value)
    {
        if (value <= 127) {
            return 1;
        }
        if (value >> 5 == 6) {
            return 2;
        }
        if (value >> 4 == 14) {
            return 3;
        }
        if (value >> 3 == 30) {
            return 4;
        }
        if (value >> 2 == 62) {
            return 5;
        }
        if (value >> 1 == 126) {
            return 6;
        }
        return 1;
    }

    /// <summary>
    /// Turns the text into bytes with charset, or with UTF-8 and a fallback name when GetEncoding
    /// fails, then decodes them with zpusorwp. Null or empty text returns an empty string and an
    /// empty usedCharset.
    /// </summary>
    public static string zpusorwo(string text, string charset, out string usedCharset)
    {
        if (string.IsNullOrEmpty(text)) {
            usedCharset = "";
            return "";
        }
        System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        try {
            encoding = System.Text.Encoding.GetEncoding(charset);
        }
        catch {
            charset = xwdievd.zyxyxwot(30251);
        }
        byte[] data = encoding.GetBytes(text);
        return zpusorwp(data, 0, data.Length, charset, out usedCharset);
    }
    /// <summary>
    /// Plain stretches of the header are turned into text with the current encoding right away.
    /// Encoded words are decoded to bytes and kept in pending while their charset matches, so a
    /// character split across adjacent words is joined before conversion. usedCharset is the
    /// charset in force at the end, starting from charset or the fallback name.
    /// </summary>
    public static string zpusorwp(byte[] data, int offset, int length, string charset, out string usedCharset)
    {
        zxwdiete header = UnfoldHeader(data, offset, length);
        zxwdietf pending = new zxwdietf();
        System.Text.StringBuilder output = new System.Text.StringBuilder();
        System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        try {
            encoding = System.Text.Encoding.GetEncoding(charset);
        }
        catch {
            charset = xwdievd.zyxyxwot(30241);
        }
        int position = 0;
        int index;
        while ((index = header.zdidsxqj((zxwdiete)xwdievd.zyxyxwot(28308), position)) != -1) {
            // Text before the next word is emitted, except a run of spaces and tabs lying after an
            // earlier word, which is dropped so adjacent words join.
            if (index > position && !(position > 0 && IsBlank(header, position, index))) {
                // Bytes of earlier words and this plain text are decoded together with the current
                // encoding, and pending is then cleared.
                pending.zjrwttto(header.zdidsxqz(position, index - position));
                byte[] plain = pending.zjrwttts().zqtxjvpq;
                output.Append(encoding.GetString(plain, 0, plain.Length));
                pending.zjrwtttv();
            }
            position = index;
            // The end marker is searched only after up to two separator matches past the start, so
            // a match before those separators is skipped.
            index = header.zdidsxqj((zxwdiete)xwdievd.zyxyxwot(30222), position + 2);
            if (index != -1) {
                int searchStart = index + 1;
                index = header.zdidsxqj((zxwdiete)xwdievd.zyxyxwot(30222), searchStart);
                if (index != -1) {
                    searchStart = index + 1;
                }
                index = header.zdidsxqj((zxwdiete)xwdievd.zyxyxwot(28312), searchStart);
            }
            // With no end marker, the word runs to the end of the header and position moves to the
            // end, which ends the loop.
            zxwdiete word = (index != -1) ? header.zdidsxqz(position, index - position) : header.zdidsxqy(position);
            position = ((index != -1) ? (index + 2) : header.zqtxjvpp);
            string wordCharset;
            zxwdiete decoded = DecodeEncodedWord(word, out wordCharset);
            FlushOnCharsetChange(ref encoding, ref charset, output, pending, wordCharset);
            pending.zjrwttto(decoded);
        }
        // A tail after the last word also goes through DecodeEncodedWord; without two 63 bytes it
        // comes back unchanged with an empty charset, so no flush happens.
        if (position < header.zqtxjvpp) {
            string restCharset;
            zxwdiete rest = DecodeEncodedWord(header.zdidsxqy(position), out restCharset);
            FlushOnCharsetChange(ref encoding, ref charset, output, pending, restCharset);
            pending.zjrwttto(rest);
        }
        if (pending.zgnkgwpo > 0) {
            byte[] remaining = pending.zjrwttts().zqtxjvpq;
            output.Append(encoding.GetString(remaining, 0, remaining.Length));
        }
        usedCharset = charset;
        return output.ToString();
    }

    /// <summary>
    /// True when every byte from start up to end is a space or a tab.
    /// </summary>
    private static bool IsBlank(zxwdiete text, int start, int end) {
        for (int i = start; i < end; i++) {
            if (text[i] != 32 && text[i] != 9) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// When a decoded word names a different charset, with case ignored, everything pending is
    /// decoded with the old encoding before switching. If the new name is unknown, the flush still
    /// happens but encoding and charset stay as they were. An empty charset changes nothing.
    /// </summary>
    private static void FlushOnCharsetChange(ref System.Text.Encoding encoding, ref string charset, System.Text.StringBuilder output, zxwdietf pending, string wordCharset)
    {
		if (!string.IsNullOrEmpty(wordCharset) && string.Compare(wordCharset, charset, true) != 0) {
			byte[] plain = pending.zjrwttts().zqtxjvpq;
			output.Append(encoding.GetString(plain, 0, plain.Length));
			pending.zjrwtttv();
			try {
				encoding = System.Text.Encoding.GetEncoding(wordCharset);
				charset = wordCharset;
			}
			catch {
			}
		}
    }

    /// <summary>
    /// Splits a word at byte 63: the charset sits between the first two, then comes a one-byte code
    /// that must be followed by another 63. Code bytes 98 or 66 select Base64 and 113 or 81 select
    /// quoted-printable; any other code returns the bytes after it undecoded. Missing pieces, or
    /// fewer than two bytes after the charset, return the word as given. charset is set as soon as
    /// the second 63 is found.
    /// </summary>
    private static zxwdiete DecodeEncodedWord(zxwdiete word, out string charset)
    {
        charset = "";
        int start = 0;
        int index = word.zdidsxqp(63, start);
        if (index == -1) {
            return word;
        }
        index++;
        start = index;
        index = word.zdidsxqp(63, start);
        if (index == -1) {
            return word;
        }
        charset = word.zdidsxqz(start, index - start).ToString();
        index++;
        start = index;
        if (word.zqtxjvpp - start < 2) {
            return word;
        }
        if (word[start + 1] != 63) {
            return word;
        }
        if (word[start] == 98 || word[start] == 66) {
            return zxwdieub.zfhaoard(word.zqtxjvpq, start + 2, word.zqtxjvpp - start - 2);
        }
        if (word[start] == 113 || word[start] == 81) {
            return zxwdieud.zkacnioa(word.zqtxjvpq, start + 2, word.zqtxjvpp - start - 2);
        }
        return word.zdidsxqy(start + 2);
    }
    /// <summary>
    /// Rebuilds the header as one line: it is cut at byte 10, each piece passes through zdidsxpu,
    /// and the pieces are joined with a conditional space. Input that yields no pieces gives an
    /// empty value.
    /// </summary>
    private static zxwdiete UnfoldHeader(byte[] data, int offset, int length)
    {
        zxwdiete[] lines = new zxwdiete(data, offset, length).zdidsxpd(10, true);
        if (lines.Length == 0) {
            return new zxwdiete();
        }
        zxwdietf builder = new zxwdietf();
        // The loop stops before the last piece because each step looks at the next one; the last
        // is appended afterwards with no trailing space.
        for (int i = 0; i < lines.Length - 1; i++) {
            zxwdiete line = lines[i].zdidsxpu();
            builder.zjrwttto(line);
            // A space goes back between lines unless the next line contains the marker, or this
            // line does and the next one holds an encoded-word end, so adjacent encoded words join
            // with no gap.
            if ((line.zdidsxqh((zxwdiete)xwdievd.zyxyxwot(28175)) == -1 || lines[i + 1].zdidsxqh((zxwdiete)"?=") == -1) && lines[i + 1].zdidsxqh((zxwdiete)xwdievd.zyxyxwot(28175)) == -1) {
                builder.zjrwtttr(32);
            }
        }
        builder.zjrwttto(lines[lines.Length - 1].zdidsxpu());
        return builder.zjrwttts();
    }

    /// <summary>
    /// Separator written between folded words; its length is subtracted from each line budget after
    /// the first.
    /// </summary>
    public static byte[] zhyxgkfo = new byte[] { 13, 10, 9 };

    /// <summary>
    /// Closing bytes of every encoded word, counted with the prefix in each fold budget.
    /// </summary>
    private static readonly byte[] EncodedWordSuffix = new byte[] { 63, 61 };
}
