/*
 * Holds a byte sequence and gives it string-like operations: splitting, trimming, searching,
 * comparing, concatenating and converting to and from text. Most results come from SubSegment,
 * which copies a range into a new instance. Trim and Unquote go through Range, which may return
 * the same instance when nothing is cut. The byte[] constructor, GetBytes, Array, the indexer
 * setter and Replace expose or change the stored array itself, so a caller that keeps that array
 * shares its contents with the instance. Ordering and search use a byte Compare that can fold the
 * ASCII letters A to Z onto a to z.
 */
using System;
using System.Text;
using System.Collections.Generic;

internal sealed class ByteString
{
    /// <summary>
    /// Trim modes: the private Trim overloads skip the leading scan only for TrimModeEnd and the
    /// trailing scan only for TrimModeBegin, so TrimModeBoth runs both.
    /// </summary>
    private const int TrimModeBegin = 0;
    private const int TrimModeEnd = 1;
    private const int TrimModeBoth = 2;

    /////////////////////////////////////////////////////////
    // ByteString contructor
    ////////////////////////////////////////////////////////

    public ByteString()
    {
    }

    /// <summary>
    /// A null string becomes an empty instance through the byte[] constructor; otherwise the text
    /// is encoded with the given encoding.
    /// </summary>
    public ByteString(string value, Encoding real_encoding)
        : this(value == null ? null : real_encoding.GetBytes(value))
    {
    }

    /// <summary>
    /// A non-empty array is stored as is, not copied, so later writes through the caller's array
    /// show up in this instance.
    /// </summary>
    public ByteString(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            m_bytes = new byte[0];
        }
        else
        {
            m_bytes = bytes;
        }
    }

    /// <summary>
    /// Unlike the single-argument constructor, this one copies the range into a new array of
    /// exactly length bytes.
    /// </summary>
    public ByteString(byte[] bytes, int offset, int length)
    {
        // null bytes means empty
        if (bytes == null || length == 0)
        {
            // Keeps m_bytes non-null, which Length and the other members rely on.
            m_bytes = new byte[0];
        }
        else
        {
            m_bytes = new byte[length];
            Buffer.BlockCopy(bytes, offset, m_bytes, 0, length);
        }
    }

    /// <summary>
    /// Swaps in a new empty array and leaves the old one unchanged, so an array handed out earlier
    /// by GetBytes or Array keeps its contents.
    /// </summary>
    public void Clear()
    {
        m_bytes = new byte[0];
    }


    ////////////////////////////////////////////////////////
    // ByteString split functions
    ////////////////////////////////////////////////////////

    public ByteString Replace(byte oldValue, byte newValue)
    {
        // Rewrites the stored array in place and returns this, so every holder of this instance or
        // its array sees the change.
        for (int i = 0; i < m_bytes.Length; i++)
        {
            if (m_bytes[i] == oldValue)
                m_bytes[i] = newValue;
        }

        return this;
    }

    public ByteString[] Split(byte single, bool trimSpace)
    {
        return SplitAny(new byte[] { single }, trimSpace);
    }

    public ByteString[] Split(byte[] multiple, bool trimSpace)
    {
        return SplitAny(multiple, trimSpace);
    }

    public ByteString[] SplitByQuota(byte single, bool trimSpace)
    {
        // 34 is the ASCII double quote and serves as both the opening and closing quote.
        return SplitByQuota(new byte[] { single }, 34, 34, trimSpace);
    }

    public ByteString[] SplitByQuota(byte[] multiple, bool trimSpace)
    {
        return SplitByQuota(multiple, 34, 34, trimSpace);
    }

    /// <summary>
    /// Linear membership test; an empty set contains nothing.
    /// </summary>
    private static bool ContainsByte(byte[] multiple, byte b)
    {
        for (int i = 0; i < multiple.Length; i++)
        {
            if (b == multiple[i])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Scans once, cutting a part at each byte that is in the separator set; trimSpace only drops
    /// parts that are empty or all white space, and the kept parts are not trimmed.
    /// </summary>
    private ByteString[] SplitAny(byte[] multiple, bool trimSpace)
    {
        int begin = 0, length = 0;
        bool bfind;
        byte bb;
        List<ByteString> results = new List<ByteString>();

        while (true)
        {
            if (length == m_bytes.Length)
            {
                break;
            }

            // length is both the scan position and the index one past the byte just read, so a
            // separator sits at length - 1.
            bb = m_bytes[length];
            length++;
            bfind = ContainsByte(multiple, bb);

            if (bfind)
            {
                // Part runs from begin up to the separator. Example with ',' on "a,,b" and
                // trimSpace false: parts "a", "", "b"; with trimSpace true only "a" and "b".
                ByteString b = SubSegment(begin, length - begin - 1);
                if (!IsNullOrTrimableEmpty(b) || !trimSpace)
                    results.Add(b);

                begin = length;
            }
        }

        // Tail after the last separator; when the input ends with a separator, begin equals Length
        // and no trailing empty part is added.
        if (begin < m_bytes.Length)
        {
            ByteString b = SubSegment(begin);
            if (!IsNullOrTrimableEmpty(b) || !trimSpace)
                results.Add(b);
        }

        return results.ToArray();
    }

    /// <summary>
    /// Splits like SplitAny, except that separator bytes between an opening quota byte and the next
    /// rightquota byte do not cut; the quote bytes stay in the parts. Example with ',' on a,"b,c",d
    /// gives a, "b,c" and d.
    /// </summary>
    private ByteString[] SplitByQuota(byte[] multiple, byte quota, byte rightquota, bool trimSpace)
    {
        int begin = 0, length = 0;
        bool bquota = false, bfind;
        byte bb;
        List<ByteString> results = new List<ByteString>();

        while (true)
        {
            if (length == m_bytes.Length)
            {
                break;
            }

            bb = m_bytes[length];
            length++;

            // separators between quotas are ignored
            if (!bquota)
            {
                // Separators are tested before the quote check, so a byte in both sets acts as a
                // separator whenever no quote is open.
                bfind = ContainsByte(multiple, bb);
                if (bfind)
                {
                    ByteString b = SubSegment(begin, length - begin - 1);

                    if (!IsNullOrTrimableEmpty(b) || !trimSpace)
                        results.Add(b);

                    begin = length;
                    continue;
                }
            }

            // The continue stops the same byte from closing the quote at once when quota and
            // rightquota are equal, as in the public overloads.
            if (!bquota && bb == quota)
            {
                bquota = true;
                continue;
            }

            if (bquota && bb == rightquota)
            {
                bquota = false;
            }
        }

        // Tail handling matches SplitAny; an unclosed quote just runs to the end of the input.
        if (begin < m_bytes.Length)
        {
            ByteString b = SubSegment(begin);
            if (!IsNullOrTrimableEmpty(b) || !trimSpace)
                results.Add(b);
        }

        return results.ToArray();
    }


    ///////////////////////////////////////////////////////////
    // Trim functions, Trim ByteString spaces from the two ends
    ///////////////////////////////////////////////////////////
    private ByteString Trim(int pos)
    {
        // end starts at the last index; on an empty instance it is -1 and both loops are skipped.
        int begin = 0, end = Length - 1;
        if (pos != TrimModeEnd)
        {
            // Counts leading white space bytes (space and 9 to 13); for an all-blank input begin
            // ends at Length.
            while (begin < Length)
            {
                if (!IsSpace(m_bytes[begin]))
                {
                    break;
                }
                begin++;
            }
        }

        if (pos != TrimModeBegin)
        {
            // Stops at begin so the trailing scan never crosses bytes the leading scan has kept.
            while (end >= begin)
            {
                if (!IsSpace(m_bytes[end]))
                {
                    break;
                }
                end--;
            }
        }

        // On an all-blank input begin is Length and end is Length - 1, giving count 0 and an empty
        // result.
        return Range(begin, end);
    }

    /// <summary>
    /// Same scan as Trim(int), but a byte is cut when it is in the given set rather than white
    /// space.
    /// </summary>
    private ByteString Trim(byte[] bytes, int pos)
    {
        int begin = 0, end = Length - 1;
        if (pos != TrimModeEnd)
        {
            while (begin < Length)
            {
                if (!ContainsByte(bytes, m_bytes[begin]))
                {
                    break;
                }
                begin++;
            }
        }

        if (pos != TrimModeBegin)
        {
            while (end >= begin)
            {
                if (!ContainsByte(bytes, m_bytes[end]))
                    break;
                end--;
            }
        }

        return Range(begin, end);
    }

    /// <summary>
    /// Inclusive range. A count equal to Length means nothing was cut, so this same instance is
    /// returned, not a copy; otherwise the range is copied.
    /// </summary>
    private ByteString Range(int begin, int end)
    {
        int count = end - begin + 1;
        if (count == Length)
        {
            return this;
        }

        if (count == 0)
        {
            return new ByteString();
        }

        return SubSegment(begin, count);
    }

    /// <summary>
    ///  Trim ByteString spaces's at that begin and end of ByteString
    /// </summary>
    public ByteString Trim()
    {
        return Trim(TrimModeBoth);
    }

    /// <summary>
    /// A null or empty set falls back to white-space trimming, as in the other overloads that take
    /// a set.
    /// </summary>
    public ByteString Trim(ByteString trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return Trim(TrimModeBoth);
        }

        return Trim(trimChars.GetBytes(), TrimModeBoth);
    }

    public ByteString Trim(byte[] trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return Trim(TrimModeBoth);
        }
        else
        {
            return Trim(trimChars, TrimModeBoth);
        }
    }


    /// <summary>
    ///  Trim ByteString spaces's at the end.
    /// </summary>
    public ByteString TrimEnd()
    {
        return Trim(TrimModeEnd);
    }

    public ByteString TrimEnd(ByteString trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return Trim(TrimModeEnd);
        }
        else
        {
            return Trim(trimChars.GetBytes(), TrimModeEnd);
        }
    }

    public ByteString TrimEnd(byte[] trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return Trim(TrimModeEnd);
        }
        else
        {
            return Trim(trimChars, TrimModeEnd);
        }
    }

    ////////////////////////////////////////////////////////////
    // Trim ByteString spaces's at the begin
    ////////////////////////////////////////////////////////////

    public ByteString TrimBegin()
    {
        return Trim(TrimModeBegin);
    }

    public ByteString TrimBegin(ByteString trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return Trim(TrimModeBegin);
        }

        return Trim(trimChars.GetBytes(), TrimModeBegin);
    }

    public ByteString TrimBegin(byte[] trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return Trim(TrimModeBegin);
        }

        return Trim(trimChars, TrimModeBegin);
    }

    /// <summary>
    ///  Removes the enclosing double quotes, if both are present.
    /// </summary>
    public ByteString Unquote()
    {
        // Needs at least two bytes, so a lone quote is left alone; for exactly two quotes Range(1,
        // 0) gives count 0 and an empty result.
        if (Length > 1 && m_bytes[0] == 34 && m_bytes[Length - 1] == 34)
        {
            return Range(1, Length - 2);
        }

        return this;
    }

    public static bool IsNullOrEmpty(ByteString value)
    {
        return value == null || value.Length == 0;
    }

    /// <summary>
    /// True only for the whole sequence LF (10) or CR LF (13, 10), not for text that merely ends
    /// with one.
    /// </summary>
    public static bool IsLineBreak(ByteString value)
    {
        if (value == null)
        {
            return false;
        }

        if (value.Length == 1 && value[0] == 10)
        {
            return true;
        }

        if (value.Length == 2 && value[0] == 13 && value[1] == 10)
        {
            return true;
        }

        return false;
    }

    public static bool IsNullOrTrimableEmpty(ByteString value)
    {
        // Blank means empty after white-space trimming, so "\t \r\n" counts as empty.
        return value == null || value.Trim().Length == 0;
    }

    ////////////////////////////////////////////////////////////
    // Concatenation
    ////////////////////////////////////////////////////////////

    public static ByteString Concat(ByteString a, ByteString b)
    {
        return a + b;
    }

    /// <summary>
    /// Copies bytes through the range constructor, so the result never shares the caller's array.
    /// </summary>
    public static ByteString Concat(ByteString a, byte[] bytes)
    {
        return a + new ByteString(bytes, 0, bytes.Length);
    }

    public static ByteString Concat(ByteString a, byte[] bytes, int offset, int count)
    {
        return a + new ByteString(bytes, offset, count);
    }

    ////////////////////////////////////////////////////////////
    // Implicit operators
    ////////////////////////////////////////////////////////////

    public static implicit operator ByteString(String value)
    {
        // Strings convert with UTF-8; use the encoding constructor for anything else.
        return new ByteString(value, Encoding.UTF8);
    }

    public static implicit operator ByteString(byte[] value)
    {
        return new ByteString(value);
    }

    /// <summary>
    /// A null operand counts as empty. == here compares references, since the class defines no
    /// equality operator.
    /// </summary>
    public static ByteString operator +(ByteString a, ByteString b)
    {
        a = a ?? new ByteString();
        b = b ?? new ByteString();

        // Always builds a new array, so the result shares no storage with either operand.
        byte[] bytes = new byte[a.Length + b.Length];
        if (a.Length > 0)
        {
            Buffer.BlockCopy(a.m_bytes, 0, bytes, 0, a.Length);
        }

        if (b.Length > 0)
        {
            Buffer.BlockCopy(b.m_bytes, 0, bytes, a.Length, b.Length);
        }

        ByteString result = new ByteString();
        // Assigns the field directly so the new array is not copied again by a constructor.
        result.m_bytes = bytes;
        return result;
    }

    public byte this[int index]
    {
        // Reads and writes the stored array with no extra checks beyond the array's own bounds.
        get { return m_bytes[index]; }
        set { m_bytes[index] = value; }
    }

    ////////////////////////////////////////////////////////////
    // IndexOf function
    ////////////////////////////////////////////////////////////

    public int IndexOfAny(byte[] anyOf)
    {
        return IndexOfAny(anyOf, 0, Length);
    }

    public int IndexOfAny(byte[] anyOf, int startIndex)
    {
        return IndexOfAny(anyOf, startIndex, Length - startIndex);
    }

    /// <summary>
    /// Returns the first index in [startIndex, startIndex + count) whose byte is in anyOf, or -1;
    /// an empty set gives -1 before the range is checked.
    /// </summary>
    public int IndexOfAny(byte[] anyOf, int startIndex, int count)
    {
        if (anyOf == null)
        {
            throw new ArgumentNullException();
        }

        if (anyOf.Length == 0)
        {
            return -1;
        }

        if (startIndex > Length)
        {
            throw new ArgumentOutOfRangeException();
        }

        if (startIndex < 0)
        {
            throw new ArgumentOutOfRangeException();
        }

        // Written as startIndex > Length - count so a large count cannot overflow the sum.
        if (count < 0 || startIndex > Length - count)
        {
            throw new ArgumentOutOfRangeException();
        }

        int end = startIndex + count;
        for (int i = startIndex; i < end; i++)
        {
            if (ContainsByte(anyOf, m_bytes[i]))
            {
                return i;
            }
        }

        return -1;
    }

    public int IndexOf(byte value)
    {
        return IndexOf(value, 0, Length);
    }

    public int IndexOf(byte value, bool ignoreCase)
    {
        return IndexOf(value, 0, Length, ignoreCase);
    }

    public int IndexOf(byte value, int startIndex)
    {
        return IndexOf(value, startIndex, Length - startIndex, false);
    }

    public int IndexOf(byte value, int startIndex, bool ignoreCase)
    {
        return IndexOf(value, startIndex, Length - startIndex, ignoreCase);
    }

    public int IndexOf(byte value, int startIndex, int count)
    {
        return IndexOf(value, startIndex, count, false);
    }

    /// <summary>
    /// Byte search with optional ASCII case folding through Compare(byte, byte, bool).
    /// </summary>
    public int IndexOf(byte value, int startIndex, int count, bool ignoreCase)
    {
        if (startIndex > Length)
        {
            throw new ArgumentOutOfRangeException();
        }

        if (startIndex < 0)
        {
            throw new ArgumentOutOfRangeException();
        }

        if (count < 0 || startIndex > Length - count)
        {
            throw new ArgumentOutOfRangeException();
        }

        int end = startIndex + count;
        for (int i = startIndex; i < end; i++)
        {
            if (Compare(m_bytes[i], value, ignoreCase) == 0)
            {
                return i;
            }
        }

        return -1;
    }

    public int IndexOf(ByteString value)
    {
        return IndexOf(value, 0, Length, false);
    }

    public int IndexOf(ByteString value, bool ignoreCase)
    {
        return IndexOf(value, 0, Length, ignoreCase);
    }

    public int IndexOf(ByteString value, int startIndex)
    {
        return IndexOf(value, startIndex, Length - startIndex, false);
    }

    public int IndexOf(ByteString value, int startIndex, bool ignoreCase)
    {
        return IndexOf(value, startIndex, Length - startIndex, ignoreCase);
    }

    public int IndexOf(ByteString value, int startIndex, int count)
    {
        return IndexOf(value, startIndex, count, false);
    }

    /// <summary>
    /// Returns the first index in the window where value matches in full; the empty-instance case
    /// is handled before the startIndex and count checks.
    /// </summary>
    public int IndexOf(ByteString value, int startIndex, int count, bool ignoreCase)
    {
        if (value == null)
        {
            throw new ArgumentNullException();
        }

        if (startIndex > this.Length)
        {
            throw new ArgumentOutOfRangeException();
        }

        // null or empty
        if (Length == 0)
        {
            if (value.Length == 0)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }

        if (startIndex < 0)
        {
            throw new ArgumentOutOfRangeException();
        }

        if (count < 0 || startIndex > Length - count)
        {
            throw new ArgumentOutOfRangeException();
        }

        int end = startIndex + count;
        // An empty value matches at startIndex once the window ends before Length; otherwise the
        // loop runs with a zero-length compare.
        if (value.Length == 0 && end < this.Length)
        {
            return startIndex;
        }

        for (int i = startIndex; i < end; i++)
        {
            // check to find each first-position-like bytes
            if (Compare(this, i, value, 0, value.Length, ignoreCase) == 0)
            {
                return i;
            }
        }

        return -1;
    }

    public ByteString SubSegment(int startIndex)
    {
        return SubSegment(startIndex, Length - startIndex);
    }

    /// <summary>
    /// Bounds are checked before the count == 0 shortcut, so an empty request still needs a valid
    /// start.
    /// </summary>
    public ByteString SubSegment(int startIndex, int count)
    {
        if (startIndex > Length || startIndex < 0)
        {
            throw new ArgumentOutOfRangeException("Reached Indexer Range");
        }

        if (startIndex > Length - count || count < 0)
        {
            throw new ArgumentOutOfRangeException("Reached Indexer Range");
        }

        if (count == 0)
        {
            return new ByteString();
        }

        // Copies, so the segment is independent of this instance.
        return new ByteString(m_bytes, startIndex, count);
    }

    public byte[] GetBytes()
    {
        // Returns the stored array itself, not a copy; Array does the same.
        return m_bytes;
    }

    /// <summary>
    /// Unlike GetBytes, returns a new array holding only the requested range.
    /// </summary>
    public byte[] ToBytes(int startIndex, int count)
    {
        if (startIndex < 0 || startIndex > Length)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }

        if (startIndex > Length - count)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException("count is less than zero");
        }

        byte[] bytes = new byte[count];
        Buffer.BlockCopy(m_bytes, startIndex, bytes, 0, count);

        return bytes;
    }

    public byte[] Array
    {
        get { return m_bytes; }
    }

    public override String ToString()
    {
        // Decodes the whole buffer as UTF-8; bytes that are not valid UTF-8 follow the decoder's
        // replacement behavior.
        return Encoding.UTF8.GetString(m_bytes, 0, m_bytes.Length);
    }

    public String ToString(Encoding real_encoding)
    {
        return real_encoding.GetString(m_bytes, 0, m_bytes.Length);
    }

    /// <summary>
    /// With ignoreCase, ASCII 'A' to 'Z' (65 to 90) are shifted by 32 to 'a' to 'z' before
    /// comparing; other bytes compare by value.
    /// </summary>
    static int Compare(byte a, byte b, bool ignoreCase)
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

        if (a == b)
        {
            return 0;
        }

        if (a < b)
        {
            return -1;
        }

        return 1;
    }

    public int Length
    {
        get { return m_bytes.Length; }
    }

    private static bool IsSpace(byte c)
    {
        // White space here is ASCII space plus bytes 9 to 13 (tab, LF, VT, FF, CR).
        if (c == 32 ||	// space
            (c >= 9 && c <= 13)  // end line
            )
            return true;
        return false;
    }

    public static int Compare(ByteString strA, ByteString strB)
    {
        return Compare(strA, strB, false);
    }

    /// <summary>
    /// Orders byte by byte; null sorts before non-null. When one is a prefix of the other the
    /// shorter comes first. Example: "ab" against "abc" matches two bytes, leaving lengthA 0 and
    /// lengthB 1, so the result is -1.
    /// </summary>
    public static int Compare(ByteString strA, ByteString strB, bool ignoreCase)
    {
        if (Object.ReferenceEquals(strA, strB))
        {
            return 0;
        }

        if (strA == null)
        {
            if (strB == null)
            {
                return 0;
            }

            return -1;
        }

        if (strB == null)
        {
            return 1;
        }

        int lengthA = strA.Length,
            lengthB = strB.Length,
            lengthcompare = lengthA > lengthB ? lengthA : lengthB;

        // Both remaining counts fall by one per matching byte; the loop ends when either reaches
        // zero, and the counts left then decide the order.
        for (int i = 0; i < lengthcompare && lengthA > 0 && lengthB > 0; i++)
        {
            byte bbA = strA[i], bbB = strB[i];
            int ret = Compare(bbA, bbB, ignoreCase);
            if (ret == 0)
            {
                lengthA--;
                lengthB--;
                continue;
            }

            return ret;
        }

        if (lengthA == lengthB)
        {
            return 0;
        }
        if (lengthA < lengthB)
        {
            return -1;
        }

        return 1;
    }

    public static int Compare(ByteString strA, int indexA, ByteString strB, int indexB, int length)
    {
        return Compare(strA, indexA, strB, indexB, length, false);
    }

    public static int Compare(ByteString strA, int indexA, ByteString strB, int indexB, int length, bool ignoreCase)
    {
        // The same instance at the same index is equal without checking length or bounds.
        if (Object.ReferenceEquals(strA, strB) && (indexA == indexB))
        {
            return 0;
        }

        // A null operand is accepted only for a zero length; a positive length throws.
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

            return -1;
        }

        if (strB == null)
        {
            return 1;
        }

        if (indexA > strA.Length || indexB > strB.Length ||
            indexA < 0 || indexB < 0 || length < 0)
        {
            throw new ArgumentOutOfRangeException();
        }

        // Each side is clipped to the bytes it has left. Example: strA of length 5 at indexA 3
        // with length 4 gives lengthA 2, so when strB has four bytes left and the first two match,
        // the result is -1.
        int lengthA = length, lengthB = length;

        if (strA.Length - indexA < lengthA)
        {
            lengthA = strA.Length - indexA;
        }
        if (strB.Length - indexB < lengthB)
        {
            lengthB = strB.Length - indexB;
        }

        for (int i = 0; i < length && lengthA > 0 && lengthB > 0; i++)
        {
            byte bbA = strA[i + indexA], bbB = strB[i + indexB];
            int ret = Compare(bbA, bbB, ignoreCase);
            if (ret == 0)
            {
                lengthA--;
                lengthB--;
                continue;
            }

            return ret;
        }

        if (lengthA == lengthB)
        {
            return 0;
        }
        if (lengthA < lengthB)
        {
            return -1;
        }

        return 1;
    }

    /// <summary>
    /// Never null: every constructor and Clear assigns an array, and the initializer covers the
    /// parameterless constructor.
    /// </summary>
    private byte[] m_bytes = new byte[0];

    /// <summary>
    /// Shared static instance; because the indexer and Replace write in place, callers should not
    /// change its contents.
    /// </summary>
    public static readonly ByteString Empty = new ByteString();
    /// <summary>
    /// CR LF line ending, the same two-byte form IsLineBreak accepts.
    /// </summary>
    public static readonly ByteString RNDOT = new ByteString(new byte[] { 13, 10 });
}
