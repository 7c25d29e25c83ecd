/*
 * Wraps a byte array with a movable integer position so parsing code can walk raw bytes like a C
 * pointer: read the byte under the cursor, step it with ++, -- and +, measure distances by
 * subtraction, and copy or decode the bytes that follow. Search helpers scan forward from the
 * position and return new cursors over the same array, leaving the receiver where it was. The line
 * helpers build on IndexOfAny over CR and LF to find line ends and the first blank line, the
 * boundary between a header block and what follows. Comparisons walk cloned cursors in step,
 * optionally folding ASCII A-Z to lowercase, and strings become bytes through Encoding.Default
 * throughout.
 */
#nullable disable
using System;

namespace EASendMail;

// Cursor over a byte buffer used for parsing

internal sealed class BytePointer
{
    /// <summary>
    /// Every cursor made from this one by Clone, OffsetBy or the search methods refers to this same
    /// array, so a SetCurrent through one is seen by all of them.
    /// </summary>
    internal byte[] data;
    /// <summary>
    /// Current, GetCurrent and the other reads treat position == data.Length as the end and return
    /// 0 there; the ++, -- and + operators change it without any bounds check.
    /// </summary>
    internal int position = 0;

    /// <summary>
    /// Leaves data null and position 0; the conversions and helpers fill both through object
    /// initializers.
    /// </summary>
    public BytePointer()
    {
        ;
    }

    public byte[] Bytes => data;

    /// <summary>
    /// Wraps the array itself at position 0 without copying, so a byte[] can be passed wherever a
    /// BytePointer is expected.
    /// </summary>
    public static implicit operator BytePointer(byte[] buffer)
    {
        return new() { data = buffer };
    }

    /// <summary>
    /// Encodes the string with Encoding.Default into a new array and starts at position 0.
    /// </summary>
    public static implicit operator BytePointer(string buffer)
    {
        return new() { data = System.Text.Encoding.Default.GetBytes(buffer) };
    }

    // check if the pointer is at the tail
    public bool IsAtEnd => position >= data.Length;

    // check if the pointer is not at the tail
    public bool HasMore => position < data.Length;

    // Return the position of the current pointer
    public int Position => position;

    // Return the charter byte at the pointer
    public byte Current
    {
        get
        {
            // Only the exact end gives the 0 sentinel; any other position indexes the array
            // directly.
            if (position == data.Length) { return 0; } else { return data[position]; }
        }
    }

    public byte CurrentLower
    {
        get
        {
            if (position == data.Length)
            { return 0; }

            var chrar = (byte)data[position];

            // Folds ASCII 'A'..'Z' (65..90) to lowercase by adding 32, e.g. 'H' 72 becomes 'h'
            // 104; every other byte, including non-ASCII, is returned unchanged.
            if (chrar >= 65 && chrar <= 90)
            {
                chrar += 32;
            }

            return chrar;
        }
    }

    /// <summary>
    /// Tests the wrapped array, not the cursor; a cursor from the parameterless constructor starts
    /// with a null array.
    /// </summary>
    public bool IsNull()
    {
        return this.data == null;
    }

    public static bool operator >(BytePointer p1, BytePointer p2)
    {
        // Ordering only has meaning for cursors over one array, so each relational operator
        // compares the array references first; cursors over different arrays, even with equal
        // contents, throw ArgumentException.
        if (!(p1.data == p2.data))
        {
            throw new ArgumentException();
        }

        return p1.position > p2.position;
    }

    public static bool operator >=(BytePointer p1, BytePointer p2)
    {
        if (!(p1.data == p2.data))
        {
            throw new ArgumentException();
        }

        return p1.position >= p2.position;
    }

    public static bool operator <(BytePointer p1, BytePointer p2)
    {
        if (!(p1.data == p2.data))
        {
            throw new ArgumentException();
        }

        return p1.position < p2.position;
    }

    public static bool operator <=(BytePointer p1, BytePointer p2)
    {
        if (!(p1.data == p2.data))
        {
            throw new ArgumentException();
        }

        return p1.position <= p2.position;
    }

    // Return the following bytes
    public byte[] GetBytes(int count)
    {
        // Clamps count to the bytes left, so asking for 10 with 4 remaining copies 4; the cursor
        // does not move.
        if (count > (data.Length - position))
        {
            count = data.Length - position;
        }

        var buffer = new byte[count];
        Buffer.BlockCopy(data, position, buffer, 0, count);
        return buffer;
    }

    // Return the following to end bytes
    public byte[] GetRemainingBytes()
    {
        // Copies from the position to the array end; at the end this yields an empty array.
        var num1 = data.Length - position;
        var inBuffer = new byte[num1];
        Buffer.BlockCopy(data, position, inBuffer, 0, num1);
        return inBuffer;
    }

    // Return the current charter byte at the pointer
    public byte GetCurrent()
    {
        if (position == data.Length)
        {
            return 0;
        }

        return data[position];
    }

    // Return the charter byte of the curret pointer plus offset
    public byte PeekAt(int offset)
    {
        // As with Current, only an offset landing exactly on data.Length returns 0.
        if (position + offset == data.Length)
        {
            return 0;
        }

        return data[position + offset];
    }

    // plus plus and minus minus are only for ptr++/--
    public static BytePointer operator ++(BytePointer ptr)
    {
        // Mutates and returns the same instance, so with this class type ptr++ and ++ptr both
        // advance the object every variable holding it sees.
        ++ptr.position;

        return ptr;
    }

    // + operator is only for ptr + i (++ptr may be faster)
    public static BytePointer operator +(BytePointer ptr, int offset)
    {
        // Also moves ptr itself: p + 3 changes p, unlike OffsetBy, which returns a new cursor.
        ptr.position = ptr.position + offset;
        return ptr;
    }

    public static BytePointer operator --(BytePointer ptr)
    {
        --ptr.position;
        return ptr;
    }

    /// <summary>
    /// Gives the distance in bytes without the same-array check the relational operators make, e.g.
    /// an end at 12 minus a start at 5 is 7.
    /// </summary>
    public static int operator -(BytePointer p1, BytePointer p2)
    {
        return p1.position - p2.position;
    }

    // Return the following pointer
    public BytePointer OffsetBy(int offset)
    {
        BytePointer p = new()
        {
            data = data,
            position = position + offset
        };
        return p;
    }

    // Return the new pointer to current pointer
    public BytePointer Clone()
    {
        var p = new BytePointer
        {
            data = data,
            position = position
        };
        return p;
    }

    // Return the count of bytes remained by the pointer
    public int Remaining => data.Length - position;

    public BytePointer IndexOf(char value)
    {
        // Convert.ToByte throws OverflowException for chars above 255, so only single-byte
        // characters can be searched this way.
        var c = Convert.ToByte(value);
        return IndexOf(c);
    }

    public BytePointer LastIndexOf(char value)
    {
        var c = Convert.ToByte(value);
        return LastIndexOf(c);
    }

    // Find the last index of byte in the curernt buffer and create new pointer
    // If the byte doesn't exist, null is returned
    public BytePointer LastIndexOf(byte value)
    {
        BytePointer p = null;

        // Scans backward from the last byte and stops at the current position, so matches before
        // the cursor are ignored; no match leaves p null.
        for (var num1 = data.Length - 1; num1 >= position; num1--)
        {
            if (data[num1] == value)
            {
                p = new BytePointer { position = num1, data = data };
                break;
            }
        }

        return p;
    }

    // Find the frist index of byte in the curernt buffer and create new pointer
    // If the byte doesn't exist, null is returned
    public BytePointer IndexOf(byte value)
    {
        BytePointer p = null;
        var num1 = data.Length;
        var num2 = position;

        // Forward scan from the position; a match yields a fresh cursor while the receiver stays
        // put, and no match returns null.
        while (num2 < num1)
        {
            if (data[num2] == value)
            {
                p = new BytePointer { data = data, position = num2 };
                break;
            }

            ++num2;
        }

        return p;
    }

    // find the first byte that is any of the given bytes and create new pointer
    public BytePointer IndexOfAny(byte[] values)
    {
        BytePointer p = null;
        var num1 = data.Length;

        var num3 = position;
        var curbin = values.Length;
        // Tests every candidate at each byte before moving on, so the earliest position matching
        // any value wins regardless of their order; an empty values array finds nothing.
        while (num3 < num1)
        {
            var num4 = data[num3];
            var num5 = 0;
            while (num5 < curbin)
            {
                if (num4 == values[num5])
                {
                    p = new BytePointer { data = data, position = num3 };
                    return p;
                }

                ++num5;
            }

            ++num3;
        }

        return p;
    }

    // find the first byte that is any of the given characters and create new pointer
    public BytePointer IndexOfAny(string values)
    {
        var bytes = System.Text.Encoding.Default.GetBytes(values);
        return IndexOfAny(bytes);
    }

    public BytePointer FindNextLine()
    {
        // Steps past one line ending (CR LF, lone CR or lone LF) and returns the start of the next
        // line: for "ab\r\ncd" from 0 it finds CR at 2 and returns a cursor at 4. With no line
        // break the result is null, not the end.
        var p = IndexOfAny("\r\n");
        if (p == null)
        {
            return null;
        }
        if (p.Current == '\r')
        {
            ++p;
        }

        if (p.Current == '\n')
        {
            ++p;
        }

        return p;
    }

    public BytePointer FindLineBreak()
    {
        // Returns the first CR or LF itself, without stepping past it.
        var p = IndexOfAny("\r\n");
        return p;
    }

    // Find the line break that starts the first blank line
    public BytePointer FindBlankLine()
    {
        // Works on a clone so the receiver does not move; returns null when no blank line is
        // found.
        var p = Clone();

        for (; ; )
        {
            p = p.FindLineBreak();
            if (p == null)
            {
                break;
            }

            if (p.Current == '\r')
            {
                ++p;
                if (p.Current == '\n')
                {
                    ++p;
                }
            }
            else
            {
                ++p;
            }

            // A CR or LF right after a line ending means the line just ended is followed by an
            // empty one. For "A: 1\r\n\r\nbody" the first break is at 4, the cursor moves to 6,
            // sees CR and stops there.
            if ((p.Current == '\r') || (p.Current == '\n'))
            {
                break;
            }
        }

        return p;
    }

    // Find the position after the first blank line
    public BytePointer FindAfterBlankLine()
    {
        var p = Clone();

        for (; ; )
        {
            p = p.FindLineBreak();
            if (p == null)
            {
                break;
            }

            if (p.Current == '\r')
            {
                ++p;
                if (p.Current == '\n')
                {
                    ++p;
                }
            }
            else
            {
                ++p;
            }

            // Same scan as FindBlankLine, but also steps over the blank line's own ending, so the
            // earlier example returns 8, the first byte after the blank line.
            if ((p.Current == '\r') || (p.Current == '\n'))
            {
                if (p.Current == '\r')
                {
                    ++p;
                    if (p.Current == '\n')
                    {
                        ++p;
                    }
                }
                else
                {
                    ++p;
                }

                break;
            }
        }

        return p;
    }

    // Find the line break that ends the line before the first blank line
    public BytePointer FindHeaderEnd()
    {
        var p = Clone();

        for (; ; )
        {
            p = p.FindLineBreak();

            if (p == null)
            {
                break;
            }

            // Saves where this line break began before stepping over it, so the result is the end
            // of the last non-blank line: 4 in the earlier example, making everything before it
            // the header without its trailing CRLF.
            var now = p.Clone();

            if (p.Current == '\r')
            {
                ++p;
                if (p.Current == '\n')
                {
                    ++p;
                }
            }
            else
            {
                ++p;
            }

            if ((p.Current == '\r') || (p.Current == '\n'))
            {
                return now;
            }
        }

        return null;
    }

    public static int Compare(BytePointer first, string second)
    {
        // The string is encoded with Encoding.Default and compared from its first byte; the other
        // string overloads do the same.
        var bytes = System.Text.Encoding.Default.GetBytes(second);
        BytePointer other = bytes;
        return Compare(first, other);
    }

    public static int Compare(BytePointer first, BytePointer second)
    {
        BytePointer num1 = first.Clone();
        BytePointer num2 = second.Clone();

        // The walk stops on a mismatch or when first reaches its end, where Current reads 0.
        while ((num1.Current == num2.Current) && num1.HasMore)
        {
            num1++;
            num2++;
        }

        // Equal at first's end means second reads 0 too, either also ended or holding a zero byte.
        // Otherwise -1 when only second ended, 1 when only first ended, else the bytes decide:
        // "abc" against "abd" stops at index 2, 'c' 99 <= 'd' 100, so 1.
        if (num1.Current == num2.Current && num1.IsAtEnd)
        {
            return 0;
        }

        if (num1.HasMore && num2.IsAtEnd)
        {
            return -1;
        }

        if (num2.HasMore && num1.IsAtEnd)
        {
            return 1;
        }

        if (num1.Current <= num2.Current)
        {
            return 1;
        }

        return -1;
    }

    public static int CompareIgnoreCase(BytePointer first, string second)
    {
        var bytes = System.Text.Encoding.Default.GetBytes(second);
        BytePointer other = bytes;
        return CompareIgnoreCase(first, other);
    }

    public static int CompareIgnoreCase(BytePointer first, BytePointer second)
    {
        BytePointer num1 = first.Clone();
        BytePointer num2 = second.Clone();

        // Same rules as Compare on CurrentLower, so "Content-Type" and "content-type" give 0.
        while ((num1.CurrentLower == num2.CurrentLower) && num1.HasMore)
        {
            num1++;
            num2++;
        }

        if (num1.CurrentLower == num2.CurrentLower && num1.IsAtEnd)
        {
            return 0;
        }

        if (num1.HasMore && num2.IsAtEnd)
        {
            return -1;
        }

        if (num2.HasMore && num1.IsAtEnd)
        {
            return 1;
        }

        if (num1.CurrentLower <= num2.CurrentLower)
        {
            return 1;
        }

        return -1;
    }

    public static int CompareBytes(BytePointer first, string second, int length)
    {
        var bytes = System.Text.Encoding.Default.GetBytes(second);
        BytePointer other = bytes;
        return CompareBytes(first, other, length);
    }

    // compare the specified length from current point of two byte array
    public static int CompareBytes(BytePointer first, BytePointer second, int length)
    {
        BytePointer p1 = first.Clone();
        BytePointer p2 = second.Clone();
        // leng counts compared bytes, starting at 1 for the byte under the cursor; comparing
        // "From: x" with "From" for length 4 matches bytes 0..3, leng reaches 4 on 'm' and 'm', so
        // the result is 0.
        var leng = 1;

        while ((p1.Current == p2.Current) && p1.HasMore && leng < length)
        {
            p1++;
            p2++;
            leng++;
        }

        if ((p1.Current == p2.Current) && leng == length)
        {
            return 0;
        }

        // Both ending after more than one step also counts as equal: "ab" against "ab" with length
        // 5 stops at leng 3 with both at the end and returns 0.
        if (p1.IsAtEnd && p2.IsAtEnd && leng > 1)
        {
            return 0;
        }

        if (p1.HasMore && p2.IsAtEnd)
        {
            return -1;
        }

        if (p2.HasMore && p1.IsAtEnd)
        {
            return 1;
        }

        if (p1.Current <= p2.Current)
        {
            return 1;
        }

        return -1;
    }

    public static int CompareBytesIgnoreCase(BytePointer first, string second, int length)
    {
        var bytes = System.Text.Encoding.Default.GetBytes(second);
        BytePointer other = bytes;
        return CompareBytesIgnoreCase(first, other, length);
    }

    // find the first string in the curernt buffer and create new pointer
    public static BytePointer Find(BytePointer source, string value)
    {
        var bytes = System.Text.Encoding.Default.GetBytes(value);
        BytePointer other = bytes;
        BytePointer p = source.Clone();

        while (p.HasMore)
        {
            // The pattern's full size is the compare length; for source "To: a\r\nFrom: b" and
            // value "From" the first 0 comes at 7, and no match returns null.
            if (CompareBytes(p, other, other.Remaining) == 0)
            {
                return p;
            }
            ++p;
        }

        return null;
    }

    // compare the specified length from current point of two byte array, ignoring case
    public static int CompareBytesIgnoreCase(BytePointer first, BytePointer second, int length)
    {
        BytePointer p1 = first.Clone();
        BytePointer p2 = second.Clone();
        var leng = 1;

        // Same counting and result rules as CompareBytes on CurrentLower, so "FROM" matches "from"
        // for length 4.
        while ((p1.CurrentLower == p2.CurrentLower) && p1.HasMore && leng < length)
        {
            p1++;
            p2++;
            leng++;
        }

        if ((p1.CurrentLower == p2.CurrentLower) && leng == length)
        {
            return 0;
        }

        if (p1.IsAtEnd && p2.IsAtEnd && leng > 1)
        {
            return 0;
        }

        if (p1.HasMore && p2.IsAtEnd)
        {
            return -1;
        }

        if (p2.HasMore && p1.IsAtEnd)
        {
            return 1;
        }

        if (p1.CurrentLower <= p2.CurrentLower)
        {
            return 1;
        }

        return -1;
    }

    public override string ToString()
    {
        // Decodes only from the position to the end; bytes before the cursor are left out.
        return System.Text.Encoding.Default.GetString(data, position, Remaining);
    }

    // Set the charter byte at the pointer
    internal void SetCurrent(byte value)
    {
        // Writes into the shared array, so every cursor over it sees the change.
        data[position] = value;
    }

    // Return the string
    public string GetString(int count)
    {
        // Clamps count like GetBytes and leaves the cursor where it is.
        if ((data.Length - position) < count)
        {
            count = data.Length - position;
        }
        return System.Text.Encoding.Default.GetString(data, position, count);
    }
}
