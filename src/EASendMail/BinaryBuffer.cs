#nullable disable
namespace EASendMail;

using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Resizable binary buffer
/// </summary>
internal sealed class BinaryBuffer
{
    /// <summary>
    /// Contains the value of an empty string.
    /// </summary>
    public static readonly BinaryBuffer Empty = new();

    /// <summary>
    /// Contains the value of an CRLF string.
    /// </summary>
    public static readonly BinaryBuffer CrLf = new(new byte[] { 13/*\r*/, 10/*\n*/});
    //constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="BinaryBuffer"/> class.
    /// </summary>
    public BinaryBuffer()
    {
        data = new byte[0];
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="BinaryBuffer"/> class.
    /// </summary>
    public BinaryBuffer(string str, Encoding encoding)
        : this(str == null ? null : encoding.GetBytes(str))
    { }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="BinaryBuffer"/> class.
    /// </summary>
    public BinaryBuffer(byte[] value)
    {
        // A non-empty array is wrapped without copying, so later changes to the caller's array
        // show through this buffer, and the reverse. Null and empty arrays both become a private
        // zero-length array, so data is never null.
        if(value == null || value.Length == 0)
        {
            data = new byte[0];
            return;
        }
        this.data = value;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BinaryBuffer"/> class.
    /// </summary>
    public BinaryBuffer(byte[] value, int start, int length)
    {
        // Only a null source or a zero length yields an empty buffer. Otherwise BlockCopy copies
        // the range, which throws when start and length fall outside value.
        if(value == null || length == 0)
        {
            data = new byte[0];
            return;
        }

        this.data = new byte[length];
        System.Buffer.BlockCopy(value, start, data, 0, length);
    }
    
    /// <summary>
    /// Sets the length of binary buffer to zero.
    /// </summary>
    public void Clear()
    {
        this.data = new byte[0];
    }
    
    /// <summary>
    /// Replaces all instances of a binary value with another binary value.
    /// </summary>
    public BinaryBuffer Replace(byte find, byte replaceWith)
    {
        for (int i = 0; i < data.Length; i++)
        {
            if(data[i] == find)
            {
                data[i] = replaceWith;
            }
        }
        return this;
    }

    /// <summary>
    /// Delineates a range of binary values with a single binary value.
    /// </summary>
    public BinaryBuffer[] Split(byte separator, bool removeEmptyEntries)
    {
        return SplitCore(new byte[] { separator }, removeEmptyEntries);
    }

    /// <summary>
    /// Delineates a range of binary values with an array of a binary ranges.
    /// </summary>
    public BinaryBuffer[] Split(byte[] separator, bool removeEmptyEntries)
    {
        return SplitCore(separator, removeEmptyEntries);
    }

    /// <summary>
    /// Delineates a range of binary values by a separator, ignoring separators inside double quotes.
    /// </summary>
    public BinaryBuffer[] SplitQuoted(byte separator, bool removeEmptyEntries)
    {
        return SplitQuotedCore(new byte[] { separator }, 34, 34, removeEmptyEntries);
    }

    /// <summary>
    /// Delineates a range of binary values by separators, ignoring separators inside double quotes.
    /// </summary>
    public BinaryBuffer[] SplitQuoted(byte[] separator, bool removeEmptyEntries)
    {
        return SplitQuotedCore(separator, 34, 34, removeEmptyEntries);
    }

    private static bool ContainsByte(byte[] range, byte compare)
    {
        for (int m = 0; m < range.Length; m++)
        {
            if (range[m] == compare)
            {
                return true;
            }
        }

        return false;
    }

    private BinaryBuffer[] SplitCore(byte[] separator, bool removeEmptyEntries)
    {
        int start = 0;
        var results = new List<BinaryBuffer>();

        for (int count = 0; count < Length; ++count)
        {
            if (ContainsByte(separator, this[count]))
            {
                BinaryBuffer addition = Substring(start, count - start);

                // With removeEmptyEntries set, pieces made only of whitespace bytes are dropped as
                // well as empty ones.
                if (removeEmptyEntries == false ||
                    IsNullOrWhiteSpace(addition) == false)
                {
                    results.Add(addition);
                }
                start = count+1;
            }
        }

        // When the buffer ends in a separator, start equals Length and no empty last piece is
        // added. Empty pieces between two adjacent separators are still kept unless
        // removeEmptyEntries is set.
        if (start < Length)
        {
            BinaryBuffer addition = Substring(start);

            if (removeEmptyEntries == false ||
                IsNullOrWhiteSpace(addition) == false)
            {
                results.Add(addition);
            }
        }

        return results.ToArray();
    }

    /// <summary>
    /// The space parameter is never read. The quotation byte both opens and closes a quoted run,
    /// and separators inside that run do not cut the buffer.
    /// </summary>
    private BinaryBuffer[] SplitQuotedCore(byte[] separator, byte space, byte quotation, bool removeEmptyEntries)
    {
        bool inbetweenQuotes = false;
        int start = 0;
        var results = new List<BinaryBuffer>();

        for (int count = 0; count < Length; ++count)
        {
            if (inbetweenQuotes == false)
            {
                if (ContainsByte(separator, this[count])
                    && inbetweenQuotes == false)
                {
                    BinaryBuffer addition = Substring(start, count - start);
                    if (removeEmptyEntries == false ||
                        IsNullOrWhiteSpace(addition) == false)
                    {
                        results.Add(addition);
                    }
                    // start is set one past the separator, so like SplitCore the separator byte
                    // is not part of the next piece.
                    start = count + 1;
                }
            }

            // The continue means the opening quote is not also taken as a closing quote on the
            // same byte. Without it, the check below would immediately reset inbetweenQuotes.
            if (!inbetweenQuotes && this[count] == quotation)
            {
                inbetweenQuotes = true;
                if (inbetweenQuotes)
                {
                    continue;
                }
            }

            if(inbetweenQuotes && this[count] == quotation)
            {
                inbetweenQuotes = false;
            }
        }

        // The tail after the last cut is added only when non-empty. So a trailing separator does
        // not produce an empty final entry, even when removeEmptyEntries is false.
        if (start < Length)
        {
            BinaryBuffer addition = Substring(start);

            if (removeEmptyEntries == false ||
                IsNullOrWhiteSpace(addition) == false)
            {
                results.Add(addition);
            }
        }

        return results.ToArray();
    }

    /// <summary>
    /// type 0 trims only the start, type 1 only the end, and any other value trims both ends.
    /// </summary>
    private BinaryBuffer TrimWhitespace(int type)
    {
        int index = 0;

        if (type != 1)
        {
            while (index < Length)
            {
                if (IsWhiteSpace(this[index]))
                {
                    ++index;
                }
                else
                {
                    break;
                }
            }
        }

        int last = Length - 1;
        if (type != 0)
        {
            // The end scan stops at index so that it never crosses bytes the start scan already
            // removed. For an all-whitespace buffer of length 3, index becomes 3, last stays 2,
            // and the size is 0.
            while (last >= index)
            {
                if (IsWhiteSpace(this[last]))
                {
                    --last;
                }
                else
                {
                    break;
                }
            }
        }
        return SliceRange(index, last);
    }

    /// <summary>
    /// chars is the set of bytes to strip. The inner loop ends with length equal to chars.Length
    /// only when the current byte is not in that set, which is what halts the scan.
    /// </summary>
    private BinaryBuffer TrimBytes(byte[] chars, int type)
    {
        int index = 0;
        int length;
        byte curByte;

        if (type != 1)
        {
            while (index < Length)
            {
                curByte = this[index];
                for (length = 0; length < chars.Length; length++)
                {
                    if (chars[length] == curByte)
                    {
                        break;
                    }
                }

                if (length == chars.Length)
                {
                    break;
                }

                ++index;
            }
        }

        int last = Length - 1;
        if (type != 0)
        {
            while (last >= index)
            {
                curByte = this[last];
                for (length = 0; length < chars.Length; length++)
                {
                    if (chars[length] == curByte)
                    {
                        break;
                    }
                }
                if (length == chars.Length)
                {
                    break;
                }
                --last;
            }
        }
        return SliceRange(index, last);
    }

    /// <summary>
    /// last is inclusive, so size is last - index + 1. When nothing was trimmed, the same instance
    /// is returned rather than a copy. When everything was trimmed, size is 0 and a fresh empty
    /// buffer is returned.
    /// </summary>
    private BinaryBuffer SliceRange(int index, int last)
    {
        int size = last - index + 1;

        if (size == this.Length)
        {
            return this;
        }

        if (size == 0)
        {
            return new BinaryBuffer();
        }

        return this.Substring(index, size);
    }

    /// <summary>
    /// Returns a new binary array with all of the whitespace characters trimmed from the beginning.
    /// </summary>
    public BinaryBuffer TrimStart()
    {
        return TrimWhitespace(0);
    }

    /// <summary>
    /// Returns a new binary array with the specified bytes trimmed from the beginning.
    /// </summary>
    public BinaryBuffer TrimStart(BinaryBuffer trimChars)
    {
        if(trimChars == null || trimChars.Length == 0)
        {
            return TrimWhitespace(0);
        }

        return TrimBytes(trimChars.GetBytes(), 0);
    }

    /// <summary>
    /// Returns a new binary array with the specified binary array trimmed from the beginning.
    /// </summary>
    public BinaryBuffer TrimStart(byte[] trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return TrimWhitespace(0);
        }

        return TrimBytes(trimChars, 0);
    }

    /// <summary>
    /// Returns a new binary array with all of the whitespace characters trimmed from the end.
    /// </summary>
    public BinaryBuffer TrimEnd()
    {
        return TrimWhitespace(1);
    }

    /// <summary>
    /// Returns a new binary array with the specified bytes trimmed from the end.
    /// </summary>
    public BinaryBuffer TrimEnd(BinaryBuffer trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return TrimWhitespace(1);
        }

        return TrimBytes(trimChars.GetBytes(), 1);
    }

    /// <summary>
    /// Returns a new binary array with the specified binary array trimmed from the end.
    /// </summary>
    public BinaryBuffer TrimEnd(byte[] trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return TrimWhitespace(1);
        }

        return TrimBytes(trimChars, 1);
    }

    /// <summary>
    /// This method is only for internal project use, don't expose it to outside.
    /// For example,
    /// &quot;Mary Smith&quot; will be formatted to Mary Smith. 
    /// </summary>
    public BinaryBuffer Unquote()
    {
        // Quotes are removed only when both the first and the last byte are a double quote. A
        // single '"' is left as it is, because Length must exceed 1. A buffer of exactly two
        // quotes becomes empty.
        if (Length > 1)
        {
            if (this[Length-1] == '"')
            {
                if (this[0] == '"')
                {
                    return SliceRange(1, Length - 2);
                }
            }
        }

        return this;
    }
    
    /// <summary>
    /// Returns a new binary array with all of the whitespace characters trimmed from the beginning and end.
    /// </summary>
    public BinaryBuffer Trim()
    {
        return TrimWhitespace(2);
    }

    /// <summary>
    /// Returns a new binary array with the specified bytes trimmed from the beginning and end.
    /// </summary>
    public BinaryBuffer Trim(BinaryBuffer trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return TrimWhitespace(2);
        }

        return TrimBytes(trimChars.GetBytes(), 2);
    }

    /// <summary>
    /// Returns a new binary array with the specified binary array trimmed from the beginning and end.
    /// </summary>
    public BinaryBuffer Trim(byte[] trimChars)
    {
        if (trimChars == null || trimChars.Length == 0)
        {
            return TrimWhitespace(2);
        }

        return TrimBytes(trimChars, 2);
    }

    /// <summary>
    /// Checks if the buffer is null or empty.
    /// </summary>
    public static bool IsNullOrEmpty(BinaryBuffer buffer)
    {
        if (buffer == null || buffer.Length == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks if the buffer is "\r\n" or "\n".
    /// </summary>
    public static bool IsNewLine(BinaryBuffer buffer)
    {
        if (buffer == null)
        {
            return false;
        }

        // Only a lone line feed (10) or the exact pair carriage return then line feed (13, 10)
        // counts. A lone carriage return does not.
        if (buffer.Length == 1 && buffer[0] == 10)
        {
            return true;
        }
        else if(buffer.Length == 2
            && buffer[1] == 10
            && buffer[0] == 13)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Check if the binary buffer is null or contains only whitespace
    /// </summary>
    public static bool IsNullOrWhiteSpace(BinaryBuffer buffer)
    {
        if (buffer == null)
        {
            return true;
        }

        for (int i = 0; i < buffer.Length; i++)
        {
            if (!IsWhiteSpace(buffer[i]))
            {
                return false;
            }
        }

        return true;
    }
    
    /// <summary>
    /// Whitespace here is tab through carriage return (9 to 13) and space, all tested as single
    /// bytes. A multi-byte UTF-8 sequence is never treated as whitespace.
    /// </summary>
    private static bool IsWhiteSpace(byte b)
    {
        switch (b)
        {
            case 32:  return true; // ' '
        }

        if (b >= 9 && b <= 13/* \t-\r */)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Concatenates the data specified by the arguments into a single buffer
    /// </summary>
    public static BinaryBuffer Concat(BinaryBuffer first, BinaryBuffer second)
    {
        return first + second;
    }

    /// <summary>
    /// Concatenates the data specified by the arguments into a single buffer
    /// </summary>
    public static BinaryBuffer Concat(BinaryBuffer first, byte[] second)
    {
        // A null second array throws here on second.Length, before the + operator's null rule is
        // reached.
        return first + new BinaryBuffer(second, 0, second.Length);
    }

    /// <summary>
    /// Concatenates the data specified by the arguments into a single buffer
    /// </summary>
    public static BinaryBuffer Concat(BinaryBuffer first, byte[] second, int startPos, int length)
    {
        return first + new BinaryBuffer(second, startPos, length);
    }

    public static implicit operator BinaryBuffer(string value)
    {
        // Implicit string conversion always uses UTF-8. A null string gives an empty buffer.
        return new BinaryBuffer(value, Encoding.UTF8);
    }

    public static implicit operator BinaryBuffer(byte[] value)
    {
        return new BinaryBuffer(value);
    }

    /// <summary>
    /// Concatenates two buffers
    /// </summary>
    public static BinaryBuffer operator +(BinaryBuffer a, BinaryBuffer b)
    {
        // A null operand counts as empty; if both are null the result is an empty buffer.
        if (a == null && b == null)
        {
            return new BinaryBuffer();
        }

        int count = (a == null ? 0 : a.Length) + (b == null ? 0 : b.Length);
        byte[] newBuffer = new byte[count];

        int pos = 0;
        if (a != null)
        {
            if (a.Length > 0)
            {
                System.Buffer.BlockCopy(a.data, 0, newBuffer, pos, a.Length);
                pos += a.Length;
            }
        }

        if (b != null)
        {
            if (b.Length > 0)
            {
                System.Buffer.BlockCopy(b.data, 0, newBuffer, pos, b.Length);
            }
        }

        // The new array is assigned directly, so the result owns its storage and shares no array
        // with a or b.
        return new BinaryBuffer { data = newBuffer };
    }

    /// <summary>
    /// Gets or sets the byte at a specified index.
    /// </summary>
    public byte this[int index]
    {
        get { return data[index]; }
        set { data[index] = value; }
    }

    /// <summary>
    /// Gets the number of bytes.
    /// </summary>
    public int Length
    {
        get { return data.Length; }
    }

    //indexof
    /// <summary>
    /// Retrieves the index of the first occurrence of any of the specified bytes inside the Buffer
    /// </summary>
    public int IndexOfAny(byte[] value)
    {
        return IndexOfAny(value, 0, Length);
    }

    /// <summary>
    /// Retrieves the index of the first occurrence of any of the specified bytes after startIndex inside the Buffer
    /// </summary>
    public int IndexOfAny(byte[] value, int startIndex)
    {
        // Passing startIndex greater than Length makes the count negative, and the checks in the
        // three-argument overload then throw.
        return IndexOfAny(value, startIndex, Length - startIndex);
    }

    /// <summary>
    /// Retrieves the index of the first occurrence of any of the specified bytes after startIndex inside the Buffer
    /// <para>and up to count bytes away from startIndex</para>
    /// </summary>
    public int IndexOfAny(byte[] value, int startIndex, int count)
    {
        #region Argument Checking
        if (value == null)
        {
            throw new ArgumentNullException();
        }

        // An empty set of bytes to look for returns -1 before the range is validated.
        if (value.Length == 0)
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

        // Written as startIndex > Length - count to avoid int overflow. A range ending exactly at
        // Length is allowed.
        if (count < 0 || startIndex > Length - count)
        {
            throw new ArgumentOutOfRangeException();
        }
        #endregion

        int end = startIndex + count;
        byte curByte;

        for (int example = startIndex; example < end; example++)
        {
            curByte = this[example];

            for (int reference = 0; reference < value.Length; reference++)
            {
                if (value[reference] == curByte)
                {
                    return example;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Retrieves the index of the other buffer inside the Buffer
    /// </summary>
    public int IndexOf(BinaryBuffer value)
    {
        return IndexOf(value, 0, Length, false);
    }

    /// <summary>
    /// Retrieves the index of the other buffer inside the Buffer
    /// </summary>
    public int IndexOf(BinaryBuffer value, bool ignoreCase)
    {
        return IndexOf(value, 0, Length, ignoreCase);
    }

    /// <summary>
    /// Retrieves the index of the other buffer after StartIndex inside the Buffer
    /// </summary>
    public int IndexOf(BinaryBuffer value, int startIndex)
    {
        return IndexOf(value, startIndex, Length - startIndex, false);
    }

    /// <summary>
    /// Retrieves the index of the other buffer after StartIndex inside the Buffer
    /// </summary>
    public int IndexOf(BinaryBuffer value, int startIndex, bool ignoreCase)
    {
        return IndexOf(value, startIndex, Length - startIndex, ignoreCase);
    }

    /// <summary>
    /// Retrieves the index of the other buffer after StartIndex inside the Buffer
    /// and up to count bytes away from startindex
    /// </summary>
    public int IndexOf(BinaryBuffer value, int startIndex, int count)
    {
        return IndexOf(value, startIndex, count, false);
    }

    /// <summary>
    /// Retrieves the index of the other buffer after StartIndex inside the Buffer
    /// and up to count bytes away from startindex
    /// </summary>
    public int IndexOf(BinaryBuffer value, int startIndex, int count, bool ignoreCase)
    {
        #region Argument checking
        if (value == null)
        {
            throw new ArgumentNullException();
        }

        if (startIndex > Length)
        {
            throw new ArgumentOutOfRangeException();
        }

        if (Length == 0)
        {
            // An empty buffer matches only an empty value, at index 0, before startIndex and count
            // are validated.
            return value.Length == 0 ? 0 : -1;
        }

        if (startIndex < 0)
        {
            throw new ArgumentOutOfRangeException();
        }

        if (count < 0 || startIndex > Length - count)
        {
            throw new ArgumentOutOfRangeException();
        }
        #endregion

        int end = startIndex + count;

        // An empty value matches at startIndex, but only when the search range ends before the
        // buffer's end.
        if (value.Length == 0 && end < Length)
        {
            return startIndex;
        }

        // Each candidate position compares value.Length bytes. Near the end, the clamped lengths
        // in Compare make a partial tail match return non-zero, so it is not reported as a hit.
        for (int i = startIndex; i < end; i++)
        {
            if (Compare(this, i, value, 0, value.Length, ignoreCase) == 0)
            {
                return i;
            }
        }

        return -1;
    }

    //more indexof
    /// <summary>
    /// Retrieves the index of the character inside the Buffer
    /// </summary>
    public int IndexOf(byte value)
    {
        return IndexOf(value, 0, Length, false);
    }

    /// <summary>
    /// Retrieves the index of the character inside the Buffer
    /// </summary>
    public int IndexOf(byte value, bool ignoreCase)
    {
        return IndexOf(value, 0, Length, ignoreCase);
    }

    /// <summary>
    /// Retrieves the index of the character after StartIndex inside the Buffer
    /// </summary>
    public int IndexOf(byte value, int startIndex)
    {
        return IndexOf(value, startIndex, Length - startIndex, false);
    }

    /// <summary>
    /// Retrieves the index of the character after StartIndex inside the Buffer
    /// </summary>
    public int IndexOf(byte value, int startIndex, bool ignoreCase)
    {
        return IndexOf(value, startIndex, Length - startIndex, ignoreCase);
    }

    /// <summary>
    /// Retrieves the index of the character after StartIndex inside the Buffer.
    /// and up to count bytes away from startindex
    /// </summary>
    public int IndexOf(byte value, int startIndex, int count)
    {
        return IndexOf(value, startIndex, count, false);
    }

    /// <summary>
    /// Retrieves the index of the character after StartIndex inside the Buffer.
    /// and up to count bytes away from startindex
    /// </summary>
    public int IndexOf(byte value, int startIndex, int count, bool ignoreCase)
    {
        #region Argument checking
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
        #endregion

        int end = startIndex + count;

        for (int i = startIndex; i < end; i++)
        {
            if (CompareBytes(this[i], value, ignoreCase) == 0)
            {
                return i;
            }
        }
        return -1;
    }

    //compare
    /// <summary>
    /// Implements the comparer interface.
    /// </summary>
    public static int Compare(BinaryBuffer pref1, BinaryBuffer pref2)
    {
        return Compare(pref1, pref2, false);
    }

    /// <summary>
    /// Implements the comparer interface with the ability to ignorecase.
    /// </summary>
    public static int Compare(BinaryBuffer pref1, BinaryBuffer pref2, bool ignoreCase)
    {
        // Identical references, including two nulls, compare equal. A single null sorts before any
        // buffer, even an empty one.
        if (object.ReferenceEquals(pref1, pref2))
        {
            return 0;
        }

        if (pref1 == null)
        {
            if (pref2 == null)
            {
                return 0;
            }

            return -1;
        }

        if (pref2 == null)
        {
            return 1;
        }

        int count1 = pref1.Length;
        int count2 = pref2.Length;
        int count = Math.Max(count1, count2);

        // Both remaining counts shrink together, so the loop ends at the shorter length. After
        // that, the longer buffer compares greater: "ab" against "abc" gives -1.
        for (int i = 0; i < count && count1 > 0 && count2 > 0; ++i)
        {
            byte curChar2 = pref2[i];
            byte curChar1 = pref1[i];

            int diff = CompareBytes(curChar1, curChar2, ignoreCase);
            if (diff != 0)
            {
                return diff;
            }
            count1--;
            count2--;
        }

        if (count1 == count2)
        {
            return 0;
        }
        else if (count1 < count2)
        {
            return -1;
        }
        return 1;
    }

    /// <summary>
    /// Compares substrings of two binary buffers.
    /// </summary>
    public static int Compare(BinaryBuffer pref1, int offset1, BinaryBuffer pref2, int offset2, int count)
    {
        return Compare(pref1, offset1, pref2, offset2, count, false);
    }

    /// <summary>
    /// Compares substrings of two binary buffers using the specified comparison options.
    /// </summary>
    public static int Compare(BinaryBuffer pref1, int offset1, BinaryBuffer pref2, int offset2, int count, bool ignoreCase)
    {
        // Comparing a buffer with itself at the same offset returns 0 straight away, before any
        // null or range checks. So in that case count and offset are never validated.
        if (ReferenceEquals(pref1, pref2) && offset1 == offset2)
        {
            return 0;
        }

        // When either side is null, a positive count throws. A zero count falls through to the
        // ordering below, where null sorts before non-null.
        if (pref1 == null || pref2 == null)
        {
            if (count > 0) throw new ArgumentOutOfRangeException();
        }

        if (pref1 == null)
        {
            if (pref2 == null)
            {
                return 0;
            }
            return -1;
        }

        if (pref2 == null)
        {
            return 1;
        }

        if (offset1 > pref1.Length || offset2 > pref2.Length || offset1 < 0 || offset2 < 0 || count < 0)
        {
            throw new ArgumentOutOfRangeException();
        }

        // must be done after the above argument checking
        int length1 = count;
        int length2 = count;

        if ((pref1.Length - offset1) < length1)
            length1 = (pref1.Length - offset1);

        if ((pref2.Length - offset2) < length2)
            length2 = (pref2.Length - offset2);

        // The loop stops at count or when either side runs out. Either way, the leftover lengths
        // decide the result when no byte differed.
        for (int i = 0; i < count && length1 > 0 && length2 > 0; i++)
        {
            byte curChar1 = pref1[i + offset1];
            byte curChar2 = pref2[i + offset2];

            int diff = CompareBytes(curChar1, curChar2, ignoreCase);
            if (diff != 0)
            {
                return diff;
            }
            length1--;
            length2--;
        }

        if (length1 == length2)
        {
            return 0;
        }
        else if (length1 < length2)
        {
            return -1;
        }
        return 1;
    }

    private static int CompareBytes(byte curChar1, byte curChar2, bool ignoreCase)
    {
        if (ignoreCase)
        {
            // Case folding only touches ASCII 'A' to 'Z', which map to 'a' to 'z' by adding 32.
            // All other bytes, including bytes of 128 and above, compare by raw value.
            if (curChar1 >= 65 && curChar1 <= 90) curChar1 += 32;
            if (curChar2 >= 65 && curChar2 <= 90) curChar2 += 32;
        }

        if (curChar1 == curChar2)
        {
            return 0;
        }
        else if (curChar1 < curChar2)
        {
            return -1;
        }
        return 1;
    }

    //substring
    /// <summary>
    /// Retrieves a substring from this instance.
    /// The substring starts at a specified character position.
    /// </summary>
    public BinaryBuffer Substring(int offset)
    {
        return Substring(offset, Length - offset);
    }

    /// <summary>
    /// Retrieves a substring from this instance.
    /// The substring starts at a specified character position and has a specified length.
    /// </summary>
    public BinaryBuffer Substring(int offset, int count)
    {
        #region Argument checking
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(kfkkeru.zkqothuf(38115));
        }

        if (offset > Length)
        {
            throw new ArgumentOutOfRangeException(kfkkeru.zkqothuf(38115));
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(kfkkeru.zkqothuf(37903));
        }

        // This is written as offset > Length - count rather than offset + count > Length so that a
        // large count cannot overflow int and slip past the check. For example, with Length 10,
        // offset 4 and count 7, 4 > 3 throws.
        if (offset > Length - count)
        {
            throw new ArgumentOutOfRangeException(kfkkeru.zkqothuf(37903));
        }
        #endregion

        // A zero count returns a fresh empty buffer rather than copying. The checks above allow
        // offset equal to Length only when count is zero, so this is where that case ends up.
        if (count == 0)
        {
            return new BinaryBuffer();
        }
        return new BinaryBuffer(data, offset, count);
    }

    /// <summary>
    /// Returns the byte array wrapped by this instance
    /// </summary>
    public byte[] GetBytes()
    {
        return data;
    }

    /// <summary>
    /// Copies a chunk of the buffer's data into a byte array
    /// </summary>
    public byte[] GetBytes(int start, int length)
    {
        // The same overflow-safe range checks as in Substring apply here. Unlike GetBytes(), this
        // always returns a new array, even when length is 0.
        if (start < 0)
            throw new ArgumentOutOfRangeException(kfkkeru.zkqothuf(37950));
        if (start > Length)
            throw new ArgumentOutOfRangeException(kfkkeru.zkqothuf(37950));
        if (length < 0)
            throw new ArgumentOutOfRangeException(kfkkeru.zkqothuf(37968));
        if (length > Length - start)
            throw new ArgumentOutOfRangeException(kfkkeru.zkqothuf(37968));

        byte[] temp = new byte[length];
        System.Buffer.BlockCopy(data, start, temp, 0, length);

        return temp;
    }

    /// <summary>
    /// Returns the byte array wrapped by this instance
    /// </summary>
    public byte[] Bytes
    {
        get { return data; }
    }

    //ToString
    /// <summary>
    /// Converts the binary data to its equivalent string representation using UTF8 encoding.
    /// </summary>
    public override string ToString()
    {
        // The whole array is decoded, and invalid UTF-8 sequences follow the replacement behaviour
        // of Encoding.UTF8.
        return Encoding.UTF8.GetString(data, 0, data.Length);
    }

    /// <summary>
    /// Converts the binary data to its equivalent string representation using specified encoding.
    /// </summary>
    public string ToString(Encoding c)
    {
        return c.GetString(data, 0, data.Length);
    }

    private byte[] data = new byte[0];
}
