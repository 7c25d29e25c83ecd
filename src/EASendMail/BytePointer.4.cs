/*
 * A cursor over a byte array for parsing raw text: a BytePointer pairs an array that several
 * pointers can share with a movable position, and the searches, scans and comparisons work from
 * that position forward. Search methods return new pointers on the same array, or null when
 * nothing is found, so several pointers can mark places in one buffer and be ordered or
 * subtracted. The line helpers chain FindLineBreak calls to locate a blank line and what lies
 * around it. The increment and offset operators move the instance itself, so callers that must
 * keep a position take a Clone first.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591
#pragma warning disable 8600, 8601, 8602, 8603, 8604, 8618

#nullable disable
namespace EASendMail;

internal sealed class BytePointer
{
    /// <summary>
    /// Clones and search results point at this same array, so writes through SetCurrent are seen by
    /// every pointer made from it.
    /// </summary>
    internal byte[] data;
    /// <summary>
    /// Index of the current byte; it may equal data.Length, which every reader here treats as the
    /// end.
    /// </summary>
    internal int position;

    public BytePointer()
    {
    }

    public byte[] Buffer => this.data;

    public static implicit operator BytePointer(byte[] buffer)
    {
        return new BytePointer() { data = buffer };
    }

    public static implicit operator BytePointer(string buffer)
    {
        // Bytes come from Encoding.Default, so their values depend on the runtime's default
        // encoding; the Compare, CompareN and Find overloads that take a string convert it the
        // same way.
        return new BytePointer() { data = System.Text.Encoding.Default.GetBytes(buffer) };
    }

    public bool IsEnd => this.position >= this.data.Length;

    public bool HasMore => this.position < this.data.Length;

    public int Position => this.position;

    /// <summary>
    /// Reading exactly at the end yields 0 instead of throwing, which lets the scanning loops test
    /// Current after stepping past the last byte.
    /// </summary>
    public byte Current => this.position != this.data.Length ? this.data[this.position] : (byte) 0;

    public byte CurrentLower
    {
        get
        {
            if (this.position == this.data.Length)
                return 0;
            byte value = this.data[this.position];
            // Only ASCII A–Z are folded, by adding 32, so 'Q' (81) becomes 'q' (113); every other
            // byte is returned unchanged.
            if (value >= (byte) 65 && value <= (byte) 90)
                value += (byte) 32;
            return value;
        }
    }

    public bool IsNull() => this.data == null;

    public static bool operator >(BytePointer p1, BytePointer p2)
    {
        // Array Equals is reference equality, so ordering is only defined for pointers into the
        // same buffer; otherwise ArgumentException is thrown.
        if (!p1.data.Equals((object) p2.data))
            throw new ArgumentException();
        return p1.position > p2.position;
    }

    public static bool operator >=(BytePointer p1, BytePointer p2)
    {
        if (!p1.data.Equals((object) p2.data))
            throw new ArgumentException();
        return p1.position >= p2.position;
    }

    public static bool operator <(BytePointer p1, BytePointer p2)
    {
        if (!p1.data.Equals((object) p2.data))
            throw new ArgumentException();
        return p1.position < p2.position;
    }

    public static bool operator <=(BytePointer p1, BytePointer p2)
    {
        if (!p1.data.Equals((object) p2.data))
            throw new ArgumentException();
        return p1.position <= p2.position;
    }

    public byte[] GetBytes(int count)
    {
        // The count is clamped to what is left, so asking for 10 bytes with 4 remaining returns a
        // 4-byte copy.
        if (count > this.data.Length - this.position)
            count = this.data.Length - this.position;
        byte[] dst = new byte[count];
        System.Buffer.BlockCopy((Array) this.data, this.position, (Array) dst, 0, count);
        return dst;
    }

    public byte[] GetRemainingBytes()
    {
        int length = this.data.Length - this.position;
        byte[] numArray = new byte[length];
        System.Buffer.BlockCopy((Array) this.data, this.position, (Array) numArray, 0, length);
        return numArray;
    }

    public byte Peek()
    {
        return this.position != this.data.Length ? this.data[this.position] : (byte) 0;
    }

    public byte PeekAt(int offset)
    {
        // Like Peek, only the index exactly equal to the length yields 0.
        return this.position + offset != this.data.Length ? this.data[this.position + offset] : (byte) 0;
    }

    /// <summary>
    /// Mutates and returns the same instance, so ++p and p++ both move p and any alias of it.
    /// </summary>
    public static BytePointer operator ++(BytePointer ptr)
    {
        ++ptr.position;
        return ptr;
    }

    public static BytePointer operator +(BytePointer ptr, int offset)
    {
        // Also mutates ptr, so q = p + 2 leaves p and q as one object two bytes further on.
        ptr.position = ptr.position + offset;
        return ptr;
    }

    public static BytePointer operator --(BytePointer ptr)
    {
        --ptr.position;
        return ptr;
    }

    /// <summary>
    /// Gives the distance between two positions; the shared-array check of the comparison operators
    /// is not applied here.
    /// </summary>
    public static int operator -(BytePointer p1, BytePointer p2) => p1.position - p2.position;

    public BytePointer CloneAt(int offset)
    {
        return new BytePointer()
        {
            data = this.data,
            position = this.position + offset
        };
    }

    public BytePointer Clone()
    {
        return new BytePointer()
        {
            data = this.data,
            position = this.position
        };
    }

    public int Remaining => this.data.Length - this.position;

    public BytePointer IndexOf(char value) => this.IndexOf(Convert.ToByte(value));

    public BytePointer LastIndexOf(char value) => this.LastIndexOf(Convert.ToByte(value));

    public BytePointer LastIndexOf(byte value)
    {
        BytePointer result = (BytePointer) null;
        // Scans backward from the last byte down to the current position inclusive, so the match
        // found is the rightmost one at or after the cursor.
        for (int index = this.data.Length - 1; index >= this.position; --index)
        {
            if ((int) this.data[index] == (int) value)
            {
                result = new BytePointer();
                result.data = this.data;
                result.position = index;
                break;
            }
        }
        return result;
    }

    public BytePointer IndexOf(byte value)
    {
        BytePointer result = (BytePointer) null;
        int upperBound = this.data.Length;
        for (int index = this.position; index < upperBound; ++index)
        {
            if ((int) this.data[index] == (int) value)
            {
                result = new BytePointer();
                result.data = this.data;
                result.position = index;
                return result;
            }
        }
        return result;
    }

    public BytePointer IndexOfAny(byte[] values)
    {
        BytePointer result = (BytePointer) null;
        int upperBound = this.data.Length;
        int length = values.Length;
        for (int index = this.position; index < upperBound; ++index)
        {
            byte current = this.data[index];
            for (int valueIndex = 0; valueIndex < length; ++valueIndex)
            {
                if (current == values[valueIndex])
                {
                    result = new BytePointer();
                    result.data = this.data;
                    result.position = index;
                    return result;
                }
            }
        }
        return result;
    }

    public BytePointer IndexOfAny(string values)
    {
        byte[] numArray = System.Text.Encoding.Default.GetBytes(values);
        return this.IndexOfAny(numArray);
    }

    public BytePointer NextLine()
    {
        // After the first byte from the set, a CR is skipped together with an immediately
        // following LF, while any other byte is skipped alone, so the result is the start of the
        // next line; null when no such byte remains.
        BytePointer pointer = this.IndexOfAny(kfkkeru.zkqothuf(38661));
        if (pointer == null)
            return (BytePointer) null;
        if (pointer.Current == (byte) 13)
        {
            ++pointer;
            if (pointer.Current == (byte) 10)
                ++pointer;
        }
        else
            ++pointer;
        return pointer;
    }

    public BytePointer FindLineBreak() => this.IndexOfAny(kfkkeru.zkqothuf(38673));

    public BytePointer FindBlankLine()
    {
        // Each pass jumps to the next break byte, steps over CR, CRLF or a single other break
        // byte, and stops once the new line starts with CR or LF, leaving the pointer at the start
        // of the empty line.
        BytePointer pointer = this.Clone();
        do
        {
            pointer = pointer.FindLineBreak();
            if (pointer == null)
                return (BytePointer) null;
            if (pointer.Current == (byte) 13)
            {
                ++pointer;
                if (pointer.Current == (byte) 10)
                    ++pointer;
            }
            else
                ++pointer;
        }
        while (pointer.Current != (byte) 13 && pointer.Current != (byte) 10);
        return pointer;
    }

    public BytePointer FindBodyStart()
    {
        BytePointer pointer = this.Clone();
        do
        {
            pointer = pointer.FindLineBreak();
            if (pointer == null)
                return (BytePointer) null;
            if (pointer.Current == (byte) 13)
            {
                ++pointer;
                if (pointer.Current == (byte) 10)
                    ++pointer;
            }
            else
                ++pointer;
        }
        while (pointer.Current != (byte) 13 && pointer.Current != (byte) 10);
        // Steps over the empty line's own break so the result is the first byte after it; for "A:
        // 1\r\n\r\nB", when the break search stops at the CR at index 4, this returns index 8.
        if (pointer.Current == (byte) 13)
        {
            ++pointer;
            if (pointer.Current == (byte) 10)
                ++pointer;
        }
        else
            ++pointer;
        return pointer;
    }

    public BytePointer FindHeaderEnd()
    {
        BytePointer pointer = this.Clone();
        BytePointer headerEnd;
        do
        {
            pointer = pointer.FindLineBreak();
            // The break position is saved before the pointer steps past it, so the result is where
            // the last non-empty line ends, not where the blank line begins; index 4 in the
            // example above.
            headerEnd = pointer?.Clone();
            if (pointer == null)
                return (BytePointer) null;
            if (pointer.Current == (byte) 13)
            {
                ++pointer;
                if (pointer.Current == (byte) 10)
                    ++pointer;
            }
            else
                ++pointer;
        }
        while (pointer.Current != (byte) 13 && pointer.Current != (byte) 10);
        return headerEnd;
    }

    public static int Compare(BytePointer left, string right)
    {
        BytePointer rightPointer = (BytePointer) System.Text.Encoding.Default.GetBytes(right);
        return BytePointer.Compare(left, rightPointer);
    }

    public static int Compare(BytePointer left, BytePointer right)
    {
        BytePointer pointer1 = left.Clone();
        BytePointer pointer2 = right.Clone();
        // Advances both cursors while their bytes match and the left still has bytes, since
        // Current reads 0 at either end.
        while (pointer1.Current == pointer2.Current && pointer1.HasMore)
        {
            ++pointer1;
            ++pointer2;
        }
        if (pointer1.Current == pointer2.Current && pointer1.IsEnd)
            return 0;
        // A left side that runs on after the right is used up gives -1, and the reverse gives 1.
        if (pointer1.HasMore && pointer2.IsEnd)
            return -1;
        if (pointer2.HasMore && pointer1.IsEnd)
            return 1;
        // The sign follows the first differing byte: "ab" against "ac" stops at 'b' (98) and 'c'
        // (99), and 98 <= 99 gives 1, so a smaller left byte gives 1 and a larger one gives -1.
        return pointer1.Current <= pointer2.Current ? 1 : -1;
    }

    public static int CompareIgnoreCase(BytePointer left, string right)
    {
        BytePointer rightPointer = (BytePointer) System.Text.Encoding.Default.GetBytes(right);
        return BytePointer.CompareIgnoreCase(left, rightPointer);
    }

    public static int CompareIgnoreCase(BytePointer left, BytePointer right)
    {
        BytePointer pointer1 = left.Clone();
        BytePointer pointer2 = right.Clone();
        while (pointer1.CurrentLower == pointer2.CurrentLower && pointer1.HasMore)
        {
            ++pointer1;
            ++pointer2;
        }
        if (pointer1.CurrentLower == pointer2.CurrentLower && pointer1.IsEnd)
            return 0;
        if (pointer1.HasMore && pointer2.IsEnd)
            return -1;
        if (pointer2.HasMore && pointer1.IsEnd)
            return 1;
        return pointer1.CurrentLower <= pointer2.CurrentLower ? 1 : -1;
    }

    public static int CompareN(BytePointer left, string right, int count)
    {
        BytePointer rightPointer = (BytePointer) System.Text.Encoding.Default.GetBytes(right);
        return BytePointer.CompareN(left, rightPointer, count);
    }

    public static int CompareN(BytePointer left, BytePointer right, int count)
    {
        BytePointer pointer1 = left.Clone();
        BytePointer pointer2 = right.Clone();
        // matched counts positions compared, starting at 1 for the first byte; for left "HELO x",
        // right "HELO" and count 4, the loop stops at 'O' with matched 4 and the equal bytes
        // return 0.
        int matched = 1;
        while (pointer1.Current == pointer2.Current && pointer1.HasMore && matched < count)
        {
            ++pointer1;
            ++pointer2;
            ++matched;
        }
        if (pointer1.Current == pointer2.Current && matched == count)
            return 0;
        // Both sides ending together after more than one compared position also counts as a match,
        // even when fewer than count bytes were compared.
        if (pointer1.IsEnd && pointer2.IsEnd && matched > 1)
            return 0;
        if (pointer1.HasMore && pointer2.IsEnd)
            return -1;
        if (pointer2.HasMore && pointer1.IsEnd)
            return 1;
        return pointer1.Current <= pointer2.Current ? 1 : -1;
    }

    public static int CompareNIgnoreCase(BytePointer left, string right, int count)
    {
        return BytePointer.CompareNIgnoreCase(left, (BytePointer) System.Text.Encoding.Default.GetBytes(right), count);
    }

    public static BytePointer Find(BytePointer source, string value)
    {
        BytePointer pattern = (BytePointer) System.Text.Encoding.Default.GetBytes(value);
        // Tries every start position from the cursor onward and passes the whole pattern length as
        // the count, returning the first position where all of it matches.
        for (BytePointer pointer = source.Clone(); pointer.HasMore; ++pointer)
        {
            if (BytePointer.CompareN(pointer, pattern, pattern.Remaining) == 0)
                return pointer;
        }
        return (BytePointer) null;
    }

    public static int CompareNIgnoreCase(BytePointer left, BytePointer right, int count)
    {
        BytePointer pointer1 = left.Clone();
        BytePointer pointer2 = right.Clone();
        int matched = 1;
        // Same counting as CompareN but on ASCII-lowered bytes, so "Subject" and "SUBJECT" compare
        // equal.
        while (pointer1.CurrentLower == pointer2.CurrentLower && pointer1.HasMore && matched < count)
        {
            ++pointer1;
            ++pointer2;
            ++matched;
        }
        if (pointer1.CurrentLower == pointer2.CurrentLower && matched == count)
            return 0;
        if (pointer1.IsEnd && pointer2.IsEnd && matched > 1)
            return 0;
        if (pointer1.HasMore && pointer2.IsEnd)
            return -1;
        if (pointer2.HasMore && pointer1.IsEnd)
            return 1;
        return pointer1.CurrentLower <= pointer2.CurrentLower ? 1 : -1;
    }

    public override string ToString()
    {
        // Decodes from the cursor to the end of the array, not just to the next line.
        return System.Text.Encoding.Default.GetString(this.data, this.position, this.Remaining);
    }

    internal void SetCurrent(byte value) => this.data[this.position] = value;

    public string GetString(int count)
    {
        // Clamped like GetBytes, so a count past the end decodes only what remains.
        if (this.data.Length - this.position < count)
            count = this.data.Length - this.position;
        return System.Text.Encoding.Default.GetString(this.data, this.position, count);
    }
}
