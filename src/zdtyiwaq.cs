/*
 * Holds a byte sequence and gives it string-like operations: splitting on separator bytes
 * (optionally ignoring separators inside double quotes), trimming whitespace or chosen bytes,
 * searching, ordinal comparison with optional ASCII case folding, slicing, concatenation and
 * conversion to and from text. All state is one byte array. The public overloads funnel into a few
 * workers (SplitAny, SplitAnyOutsideQuotes, TrimWhiteSpace, TrimBytes, zdyttkcr, zdyttkcx,
 * zdyttkdb) that do the scanning. Slices and concatenations copy bytes into new instances. The
 * byte[] constructor, zdyttkdf and zsfcdxry share the instance's own array, and zdyttkbh edits it
 * in place.
 */
using System;
using System.Text;
using System.Collections.Generic;

internal sealed class zdtyiwaq
{
    /// <summary>
    /// Trim modes. TrimStartMode skips the scan from the end, TrimEndMode skips the scan from the
    /// start, and TrimBothMode runs both.
    /// </summary>
    private const int TrimStartMode = 0;
    private const int TrimEndMode = 1;
    private const int TrimBothMode = 2;

    /// <summary>
    /// Every constructor and zdyttkbg leave this non-null, so zsfcdxrx and the indexer can read it
    /// without a null check.
    /// </summary>
    byte[] data = new byte[] { };

    public zdtyiwaq()
    {
    }

    /// <summary>
    /// A null text becomes an empty value. Otherwise the text is encoded with the given encoding,
    /// and that byte array is kept by the byte[] constructor.
    /// </summary>
    public zdtyiwaq(string text, System.Text.Encoding encoding)
        : this(text != null? encoding.GetBytes(text): new byte[] { })
    {
    }

    /// <summary>
    /// A non-empty array is stored as is, without copying, so later writes through the caller's
    /// array show up here and the reverse. Null or zero length gives a fresh empty array.
    /// </summary>
    public zdtyiwaq(byte[] bytes)
    {
        if(bytes == null || bytes.Length == 0)
        {
            data = new byte[] { };
        }
        else
        {
            data = bytes;
        }
    }

    /// <summary>
    /// Copies count bytes starting at offset into a new array, so the result does not share the
    /// caller's buffer. A count of zero gives an empty value whatever the offset is.
    /// </summary>
    public zdtyiwaq(byte[] bytes, int offset, int count)
    {
        if (bytes == null || count == 0)
        {
            data = new byte[] { };
        }
        else
        {
            data = new byte[count];
            System.Buffer.BlockCopy(bytes, offset, data, 0, count);
        }
    }

    /// <summary>
    /// Drops the current array instead of clearing it, so an array shared through the byte[]
    /// constructor or zdyttkdf keeps its bytes.
    /// </summary>
    public void zdyttkbg()
    {
        data = new byte[] { };
    }

    /// <summary>
    /// Replaces matching bytes in place and returns the same instance. Any array shared through the
    /// byte[] constructor or zdyttkdf sees the change.
    /// </summary>
    public zdtyiwaq zdyttkbh(byte oldValue, byte newValue)
    {
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == oldValue)
            {
                data[i] = newValue;
            }
        }

        return this;
    }

    public zdtyiwaq[] zdyttkbi(byte separator, bool removeBlank)
    {
        return SplitAny(new byte[] { separator }, removeBlank);
    }

    public zdtyiwaq[] zdyttkbj(byte[] separators, bool removeBlank)
    {
        return SplitAny(separators, removeBlank);
    }

    /// <summary>
    /// Separators between double quotes are not split on, and the quote bytes stay in each part.
    /// zdyttkby can strip them from a part afterwards.
    /// </summary>
    public zdtyiwaq[] zdyttkbk(byte separator, bool removeBlank)
    {
        return SplitAnyOutsideQuotes(new byte[] { separator }, (byte)'"', (byte)'"', removeBlank);
    }

    public zdtyiwaq[] zdyttkbl(byte[] separators, bool removeBlank)
    {
        return SplitAnyOutsideQuotes(separators, (byte)'"', (byte)'"', removeBlank);
    }


    /// <summary>
    /// Linear membership test used as a tiny set for separators, trim bytes and search targets.
    /// </summary>
    static bool Contains(byte[] values, byte value)
    {
        for (int h = 0; h < values.Length; h++)
        {
            if (values[h] == value)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each separator ends the current part. For "a,,b" on ',' the result is "a", "", "b", or "a",
    /// "b" when removeBlank is true. Whitespace-only parts also count as blank because zdyttkce is
    /// the test.
    /// </summary>
    private zdtyiwaq[] SplitAny(byte[] separators, bool removeBlank)
    {
        zdtyiwaq part = null;
        List<zdtyiwaq> parts = new List<zdtyiwaq>();
        int start = 0;
        int index = 0;

        while (index < zsfcdxrx)
        {
            byte current = this[index];
            // index is advanced before the test, so at a separator index - start - 1 is the length
            // of the part before it, excluding the separator.
            index++;

            if (Contains(separators, current))
            {
                part = zdyttkde(start, index - start - 1);
                if (!zdyttkce(part) || removeBlank == false)
                {
                    parts.Add(part);
                }
                start = index;
            }
        }

        // A trailing separator leaves start equal to the length, so "a," yields only "a", with no
        // empty last part. An empty value yields an empty array.
        if (start < zsfcdxrx)
        {
            part = zdyttkdd(start);
            if (!zdyttkce(part) || removeBlank == false)
            {
                parts.Add(part);
            }
        }

        return parts.ToArray();
    }

    /// <summary>
    /// inQuotes toggles on the quote bytes, and separators are ignored while it is set. For
    /// a,"b,c",d on ',' the parts are a, "b,c" (quotes kept) and d. An unclosed quote suppresses
    /// splitting to the end.
    /// </summary>
    private zdtyiwaq[] SplitAnyOutsideQuotes(byte[] separators, byte openQuote, byte closeQuote, bool removeBlank)
    {
        zdtyiwaq part = null;
        List<zdtyiwaq> parts = new List<zdtyiwaq>();

        bool inQuotes = false;
        int start = 0;
        int index = 0;

        while (index < zsfcdxrx)
        {
            byte current = this[index];
            index++;

            if (!inQuotes && Contains(separators, current))
            {
                part = zdyttkde(start, index - start - 1);
                if (zdyttkce(part) == false || removeBlank == false)
                {
                    parts.Add(part);
                }
                start = index;
            }
            else if (!inQuotes && current == openQuote)
            {
                inQuotes = true;
            }
            else if (inQuotes && current == closeQuote)
            {
                inQuotes = false;
            }
        }

        if (start < zsfcdxrx)
        {
            part = zdyttkdd(start);
            if ((zdyttkce(part)) == false || removeBlank == false)
            {
                parts.Add(part);
            }
        }

        return parts.ToArray();
    }

    /// <summary>
    /// start moves past leading whitespace and end moves back over trailing whitespace. The end
    /// loop stops at start, so an all-whitespace value leaves end = start - 1 and Slice returns an
    /// empty value.
    /// </summary>
    private zdtyiwaq TrimWhiteSpace(int mode)
    {
        int start = 0;
        // With TrimEndMode the end loop does not run and this default keeps the last byte. With
        // TrimStartMode start stays 0.
        int end = zsfcdxrx - 1;

        if (mode != TrimEndMode)
        {
            while (start < zsfcdxrx && IsWhiteSpace(this[start]))
            {
                start++;
            }
        }

        if (mode != TrimStartMode)
        {
            for (end = zsfcdxrx - 1; end >= start; end--)
            {
                if (!IsWhiteSpace(this[end]))
                {
                    break;
                }
            }
        }

        return Slice(start, end);
    }

    /// <summary>
    /// Same scanning as TrimWhiteSpace, but a byte is trimmed when it appears in trimBytes. For
    /// "xxabx" with {'x'} in both modes, start becomes 2, end becomes 3, and the result is "ab".
    /// </summary>
    private zdtyiwaq TrimBytes(byte[] trimBytes, int mode)
    {
        int start = 0;
        int end = zsfcdxrx - 1;

        if (mode != TrimEndMode)
        {
            while (start < zsfcdxrx && Contains(trimBytes, this[start]))
            {
                start++;
            }
        }

        if (mode != TrimStartMode)
        {
            for (end = zsfcdxrx - 1; end >= start; end--)
            {
                if (!Contains(trimBytes, this[end]))
                {
                    break;
                }
            }
        }

        return Slice(start, end);
    }

    /// <summary>
    /// end is inclusive. Nothing trimmed returns this same instance rather than a copy, a zero
    /// length returns a fresh empty value, and anything else is copied through zdyttkde.
    /// </summary>
    private zdtyiwaq Slice(int start, int end)
    {
        int len = end - start + 1;

        if(len == zsfcdxrx)
        {
            return this;
        }
        else if (len == 0)
        {
            return new zdtyiwaq();
        }
        else
        {
            return zdyttkde(start, len);
        }
    }

    public zdtyiwaq zdyttkbs()
    {
        return TrimWhiteSpace(TrimStartMode);
    }

    /// <summary>
    /// Empty or null trimValues falls back to whitespace trimming. Otherwise its bytes are used as
    /// a set, not as a sequence to strip.
    /// </summary>
    public zdtyiwaq zdyttkbt(zdtyiwaq trimValues)
    {
        if(trimValues == null || trimValues.zsfcdxrx == 0)
        {
            return TrimWhiteSpace(TrimStartMode);
        }
        else
        {
            return TrimBytes(trimValues.zdyttkdf(), TrimStartMode);
        }
    }

    public zdtyiwaq zdyttkbu(byte[] trimBytes)
    {
        if (trimBytes == null || trimBytes.Length == 0)
        {
            return TrimWhiteSpace(TrimStartMode);
        }
        else
        {
            return TrimBytes(trimBytes, TrimStartMode);
        }
    }

    public zdtyiwaq zdyttkbv()
    {
        return TrimWhiteSpace(TrimEndMode);
    }

    public zdtyiwaq zdyttkbw(zdtyiwaq trimValues)
    {
        if (trimValues == null || trimValues.zsfcdxrx == 0)
        {
            return TrimWhiteSpace(TrimEndMode);
        }
        else
        {
            return TrimBytes(trimValues.zdyttkdf(), TrimEndMode);
        }
    }

    public zdtyiwaq zdyttkbx(byte[] trimBytes)
    {
        if (trimBytes == null || trimBytes.Length == 0)
        {
            return TrimWhiteSpace(TrimEndMode);
        }
        else
        {
            return TrimBytes(trimBytes, TrimEndMode);
        }
    }

    /// <summary>
    /// Removes one pair of surrounding double quotes. For "\"x\"" the result is x. Two quote bytes
    /// alone give an empty value. A single byte, or any value not quoted at both ends, is returned
    /// unchanged as the same instance.
    /// </summary>
    public zdtyiwaq zdyttkby()
    {
        if(zsfcdxrx > 1)
        {
            if(this[0] == (byte)'"' && this[zsfcdxrx - 1] == (byte)'"')
            {
                return Slice(1, zsfcdxrx - 2);
            }
        }

        return this;
    }

    public zdtyiwaq zdyttkbz()
    {
        return TrimWhiteSpace(TrimBothMode);
    }

    public zdtyiwaq zdyttkca(zdtyiwaq trimValues)
    {
        if (trimValues == null || trimValues.zsfcdxrx == 0)
        {
            return TrimWhiteSpace(TrimBothMode);
        }
        else
        {
            return TrimBytes(trimValues.zdyttkdf(), TrimBothMode);
        }
    }

    public zdtyiwaq zdyttkcb(byte[] trimBytes)
    {
        if (trimBytes == null || trimBytes.Length== 0)
        {
            return TrimWhiteSpace(TrimBothMode);
        }
        else
        {
            return TrimBytes(trimBytes, TrimBothMode);
        }
    }

    /// <summary>
    /// True for null or zero length. Whitespace-only values count as non-empty here, unlike
    /// zdyttkce.
    /// </summary>
    public static bool zdyttkcc(zdtyiwaq value)
    {
        return (value == null || value.zsfcdxrx == 0);
    }

    /// <summary>
    /// True only when the whole value is a line break, either a lone LF or CR followed by LF. A
    /// lone CR is false.
    /// </summary>
    public static bool zdyttkcd(zdtyiwaq value)
    {
        if(value == null)
        {
            return false;
        }

        byte cr = (byte)'\r';
        byte lf = (byte)'\n';

        if(value.zsfcdxrx == 1 && value[0] == lf)
        {
            return true;
        }
        else if (value.zsfcdxrx == 2 && value[0] == cr && value[1] == lf)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Null and empty both count as blank, as does any value whose bytes all pass IsWhiteSpace.
    /// </summary>
    public static bool zdyttkce(zdtyiwaq value)
    {
        if (value == null)
        {
            return true;
        }

        for (int h = 0; h < value.zsfcdxrx; h++)
        {
            if(IsWhiteSpace(value[h]) == false)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Works on single bytes: space and 9 to 13 only, so bytes inside UTF-8 sequences never
    /// match.
    /// </summary>
    static bool IsWhiteSpace(byte value)
    {
        if (value == (byte)' ') { return true; } // := U+0020
        if (value >= (byte)'\t' && value <= (byte)'\r') { return true; } // := U+0009 To U+000D

        return false;
    }

    public static zdtyiwaq zdyttkcg(zdtyiwaq first, zdtyiwaq second)
    {
        return first + second;
    }

    /// <summary>
    /// bytes must not be null because its Length is read. The bytes are copied, so the result never
    /// shares the array.
    /// </summary>
    public static zdtyiwaq zdyttkch(zdtyiwaq first, byte[] bytes)
    {
        return first + new zdtyiwaq(bytes, 0, bytes.Length);
    }

    public static zdtyiwaq zdyttkci(zdtyiwaq first, byte[] bytes, int offset, int count)
    {
        return first + new zdtyiwaq(bytes, offset, count);
    }

    /// <summary>
    /// Text converted this way is always UTF-8, matching ToString.
    /// </summary>
    public static implicit operator zdtyiwaq(string value)
    {
        return new zdtyiwaq(value, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Shares the array in the same way as the byte[] constructor.
    /// </summary>
    public static implicit operator zdtyiwaq(byte[] value)
    {
        return new zdtyiwaq(value);
    }

    /// <summary>
    /// A null side counts as empty; if both sides are null the result is a new empty value.
    /// </summary>
    public static zdtyiwaq operator +(zdtyiwaq a, zdtyiwaq b)
    {
        // The result is always a new instance with its own copied array, even when one side is
        // empty or null.
        if(a == null && b == null)
        {
            return new zdtyiwaq();
        }

        // The result length is the sum of both lengths, with a null side counted as 0. For "ab" +
        // "cde" it is 5 and b is copied at offset 2.
        byte[] zh = new byte[(a == null? 0: a.zsfcdxrx) + (b == null? 0: b.zsfcdxrx)];

        int n = 0;

        if(a != null)
        {
            if(a.zsfcdxrx > 0)
            {
                System.Buffer.BlockCopy(a.data, 0, zh, n, a.zsfcdxrx);
                n += a.zsfcdxrx;
            }
        }

        if (b != null)
        {
            if (b.zsfcdxrx > 0)
            {
                System.Buffer.BlockCopy(b.data, 0, zh, n, b.zsfcdxrx);
            }
        }

        return new zdtyiwaq { data = zh };
    }

    /// <summary>
    /// Names the indexer property zsfcdxrw for languages that see it as a named property instead of
    /// an indexer.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("zsfcdxrw")]
    public byte this[int index]
    {
        get { return this.data[index]; }
        set { this.data[index] = value; }
    }

    public int zsfcdxrx
    {
        get { return this.data.Length; }
    }

    public int zdyttkcj(byte[] anyOf)
    {
        return zdyttkcl(anyOf, 0, zsfcdxrx);
    }

    public int zdyttkck(byte[] anyOf, int startIndex)
    {
        return zdyttkcl(anyOf, startIndex, zsfcdxrx - startIndex);
    }

    /// <summary>
    /// Throws on a null set or an out-of-range window. An empty set returns -1 before the range
    /// checks run. The result is the absolute index of the first byte in [startIndex, startIndex +
    /// count) that is in the set.
    /// </summary>
    public int zdyttkcl(byte[] anyOf, int startIndex, int count)
    {
        if (anyOf == null) { throw new ArgumentNullException(); }
        if (anyOf.Length == 0) { return -1; }
        if (startIndex > zsfcdxrx) { throw new ArgumentOutOfRangeException(); }
        if (startIndex < 0) { throw new ArgumentOutOfRangeException(); }
        if (count < 0 || startIndex > zsfcdxrx - count) { throw new ArgumentOutOfRangeException(); }

        int end = startIndex + count;

        for (int index = startIndex; index < end; index++)
        {
            if (Contains(anyOf, this[index]))
            {
                return index;
            }
        }

        return -1;
    }

    public int zdyttkcm(zdtyiwaq value)
    {
        return zdyttkcr(value, 0, zsfcdxrx, false);
    }

    public int zdyttkcn(zdtyiwaq value, bool ignoreCase)
    {
        return zdyttkcr(value, 0, zsfcdxrx, ignoreCase);
    }

    public int zdyttkco(zdtyiwaq value, int startIndex)
    {
        return zdyttkcr(value, startIndex, zsfcdxrx - startIndex, false);
    }

    public int zdyttkcp(zdtyiwaq value, int startIndex, bool ignoreCase)
    {
        return zdyttkcr(value, startIndex, zsfcdxrx - startIndex, ignoreCase);
    }

    public int zdyttkcq(zdtyiwaq value, int startIndex, int count)
    {
        return zdyttkcr(value, startIndex, count, false);
    }

    /// <summary>
    /// The range checks allow startIndex equal to the length. When this value is empty the result
    /// is 0 for an empty search value and -1 otherwise, and that happens before the negative-index
    /// check.
    /// </summary>
    public int zdyttkcr(zdtyiwaq value, int startIndex, int count, bool ignoreCase)
    {
        if (value == null) { throw new ArgumentNullException(); }
        if (startIndex > zsfcdxrx) { throw new ArgumentOutOfRangeException(); }

        if (zsfcdxrx == 0)
        {
            if (value.zsfcdxrx == 0)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }

        if (startIndex < 0) { throw new ArgumentOutOfRangeException(); }
        if (count < 0 || startIndex > zsfcdxrx - count) { throw new ArgumentOutOfRangeException(); }

        int end = startIndex + count;

        // An empty search value matches at startIndex. If end reaches the length, the loop below
        // still matches at startIndex when count is positive, because a zero-length comparison
        // returns 0.
        if (value.zsfcdxrx == 0)
        {
            if (end < zsfcdxrx)
            {
                return startIndex;
            }
        }

        // Each candidate position compares the full search value through zdyttkdb. Near the end
        // the available bytes are clipped, so a partial tail scores as unequal and is not a match.
        for (int index = startIndex; index < end; index++)
        {
            if (0 == zdyttkdb(this, index, value, 0, value.zsfcdxrx, ignoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    public int zdyttkcs(byte value)
    {
        return zdyttkcx(value, 0, zsfcdxrx, false);
    }

    public int zdyttkct(byte value, bool ignoreCase)
    {
        return zdyttkcx(value, 0, zsfcdxrx, ignoreCase);
    }

    public int zdyttkcu(byte value, int startIndex)
    {
        return zdyttkcx(value, startIndex, zsfcdxrx - startIndex, false);
    }

    public int zdyttkcv(byte value, int startIndex, bool ignoreCase)
    {
        return zdyttkcx(value, startIndex, zsfcdxrx - startIndex, ignoreCase);
    }

    public int zdyttkcw(byte value, int startIndex, int count)
    {
        return zdyttkcx(value, startIndex, count, false);
    }

    /// <summary>
    /// Same window rules as zdyttkcl. Bytes are compared through CompareByte, so ignoreCase folds
    /// only ASCII A to Z.
    /// </summary>
    public int zdyttkcx(byte value, int startIndex, int count, bool ignoreCase)
    {
        if (startIndex > zsfcdxrx) { throw new ArgumentOutOfRangeException(); }
        if (startIndex < 0) { throw new ArgumentOutOfRangeException(); }
        if (count < 0 || startIndex > zsfcdxrx - count) { throw new ArgumentOutOfRangeException(); }

        int end = startIndex + count;

        for (int index = startIndex; index < end; index++)
        {
            if(0 == CompareByte(this[index], value, ignoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    public static int zdyttkcy(zdtyiwaq strA, zdtyiwaq strB)
    {
        return zdyttkcz(strA, strB, false);
    }

    /// <summary>
    /// Reference-equal or both null gives 0, and null sorts before any value. Bytes are compared
    /// pairwise until a difference is found or one side runs out, and then the shorter value is
    /// less. For "ab" against "abc" the lengths left are 0 and 1, giving -1.
    /// </summary>
    public static int zdyttkcz(zdtyiwaq strA, zdtyiwaq strB, bool ignoreCase)
    {
        if ((object)strA == (object)strB)
        {
            return 0;
        }

        if (strA == null)
        {
            if (strB == null)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }

        if (strB == null)
        {
            return 1;
        }

        int lengthA = strA.zsfcdxrx;
        int lengthB = strB.zsfcdxrx;

        int maxLength = lengthA > lengthB ? lengthA : lengthB;

        for (int i = 0; i < maxLength && lengthA > 0 && lengthB > 0; i++)
        {
            int result = CompareByte(strA[i], strB[i], ignoreCase);
            if (result != 0)
            {
                return result;
            }

            lengthA--;
            lengthB--;
        }

        if (lengthA == lengthB) return 0;

        if (lengthA < lengthB) return -1;

        return 1;
    }

    //0: a=b, a<b: -1, a>b: +1
    public static int zdyttkda(zdtyiwaq strA, int indexA, zdtyiwaq strB, int indexB, int length)
    {
        return zdyttkdb(strA, indexA, strB, indexB, length, false);
    }

    //0: a=b, a<b: -1, a>b: +1
    public static int zdyttkdb(zdtyiwaq strA, int indexA, zdtyiwaq strB, int indexB, int length, bool ignoreCase)
    {
        // Comparing a value with itself at the same index returns 0 before any range check, even
        // for a length past the end.
        if((object)strA == (object)strB && indexA == indexB)
        {
            return 0;
        }

        // A null side is accepted only for a zero length, and then null sorts first.
        if (strA == null || strB == null)
        {
            if (length > 0)
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        if (strA == null)
        {
            if (strB == null)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }

        if (strB == null)
        {
            return 1;
        }

        // Indexes may equal the value's length, which leaves zero bytes to compare on that side.
        if (indexA > strA.zsfcdxrx || indexB > strB.zsfcdxrx || indexA < 0 || indexB < 0 || length < 0)
        {
            throw new ArgumentOutOfRangeException();
        }

        // Each side's length is clipped to the bytes it has left. For "abc" at 1 against "bc" at 0
        // with length 5, both clip to 2, both match, and the result is 0. When one side runs
        // short, the shorter side is less.
        int lengthA = length;
        int lengthB = length;

        if (strA.zsfcdxrx - indexA < lengthA)
        {
            lengthA = strA.zsfcdxrx - indexA;
        }

        if (strB.zsfcdxrx - indexB < lengthB)
        {
            lengthB = strB.zsfcdxrx - indexB;
        }

        for (int i = 0; i < length && lengthA > 0 && lengthB > 0; i++)
        {
            int result = CompareByte(strA[i + indexA], strB[i + indexB], ignoreCase);
            if (result != 0)
            {
                return result;
            }

            lengthA--;
            lengthB--;
        }

        if (lengthA == lengthB) return 0;

        if (lengthA < lengthB) return -1;

        return 1;
    }

    /// <summary>
    /// ignoreCase lowers bytes 65 to 90 (ASCII A to Z) by adding 32. Every other byte, including
    /// UTF-8 sequence bytes, compares as its raw value.
    /// </summary>
    private static int CompareByte(byte a, byte b, bool ignoreCase)
    {
        if (ignoreCase)
        {
            if (a >= 65 && a <= 90)
            {
                a += 32;
            }

            if (b >= 65 && b <= 90)
            {
                b += 32;
            }
        }
        
        if(a == b)
        {
            return 0;
        }

        if(a < b)
        {
            return -1;
        }

        return 1;
    }

    public zdtyiwaq zdyttkdd(int startIndex)
    {
        return zdyttkde(startIndex, zsfcdxrx - startIndex);
    }

    /// <summary>
    /// startIndex may equal the length only with count 0, which returns a new empty value. Any
    /// other valid range is copied into a new array through the offset constructor.
    /// </summary>
    public zdtyiwaq zdyttkde(int startIndex, int count)
    {
        if (startIndex < 0)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }

        if (startIndex > zsfcdxrx)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException("count");
        }

        if (startIndex > zsfcdxrx - count)
        {
            throw new ArgumentOutOfRangeException("count");
        }

        if (count == 0)
        {
            return new zdtyiwaq();
        }

        return new zdtyiwaq(data, startIndex, count);
    }

    /// <summary>
    /// Returns the live array, not a copy, so writes to it change this value and every instance
    /// sharing the array.
    /// </summary>
    public byte[] zdyttkdf()
    {
        return data;
    }

    /// <summary>
    /// Same range rules as zdyttkde, but returns a fresh copied array. A length of 0 gives an empty
    /// array.
    /// </summary>
    public byte[] zdyttkdg(int startIndex, int length)
    {
        if (startIndex < 0)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }

        if (startIndex > zsfcdxrx)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }

        if (length < 0)
        {
            throw new ArgumentOutOfRangeException("length");
        }

        if (startIndex > zsfcdxrx - length)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }

        byte[] v = new byte[length];
        Buffer.BlockCopy(data, startIndex, v, 0, length);

        return v;
    }

    /// <summary>
    /// Exposes the same live array as zdyttkdf.
    /// </summary>
    public byte[] zsfcdxry
    {
        get { return this.data; }
    }

    public override string ToString()
    {
        // Decodes as UTF-8, the same encoding the string conversion uses, so text converted in and
        // out is preserved.
        return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
    }

    public string zdyttkdh(System.Text.Encoding encoding)
    {
        return encoding.GetString(data, 0, data.Length);
    }

    /// <summary>
    /// Shared read-only instances for empty and CR LF. The field is readonly but the bytes are not,
    /// so the indexer or zdyttkbh on zhaxqgkl would change the bytes every user of it sees.
    /// </summary>
    public static readonly zdtyiwaq zhaxqgkk = new zdtyiwaq();
    public static readonly zdtyiwaq zhaxqgkl = new zdtyiwaq(new byte[] { (byte)'\r', (byte)'\n' });
}
