/// <summary>
/// Wraps a byte array with a movable read position so text such as a header block can be scanned in
/// place without building strings. A pointer is only the array plus an index: Clone, CloneAt and
/// the Find methods hand out new pointers onto the same array, while ++, -- and + move the instance
/// they are given, so callers clone first when the original must stay put. The line helpers build
/// on FindAnyOf to step over CR, LF or CRLF breaks and to find the first empty line. The Compare
/// family walks two clones byte by byte, and Search slides CompareN along the buffer. At the end
/// position, Current, Peek and CurrentLower yield 0, and the scanning loops rely on that to stop.
/// </summary>
internal sealed class BytePointer
{
    /// <summary>
    /// Shared, not owned: every clone and every pointer returned by a Find method refers to this
    /// same array.
    /// </summary>
    internal byte[] buffer;
    /// <summary>
    /// Index of the current byte. It equals buffer.Length when the pointer is at the end.
    /// </summary>
    internal int position;

    public BytePointer()
    {
    }

    public byte[] Data
    {
        get { return buffer; }
    }

    public static implicit operator BytePointer(byte[] buffer)
    {
        // The array reference is stored as is and the position starts at 0, so later writes
        // through SetCurrent reach the caller's array.
        BytePointer p1 = new BytePointer();
        p1.buffer = buffer;
        return p1;
    }

    public static implicit operator BytePointer(string buffer)
    {
        BytePointer p1 = new BytePointer();
        // Encodes with the platform default encoding, so non-ASCII characters may take more than
        // one byte or become substitutes.
        p1.buffer = System.Text.Encoding.Default.GetBytes(buffer);
        return p1;
    }

    public bool IsEnd
    {
        // Uses >= so that any position past the end also counts as the end.
        get { return position >= buffer.Length; }
    }

    public bool HasMore
    {
        get { return position < buffer.Length; }
    }

    public int Offset
    {
        get { return position; }
    }

    public byte Current
    {
        get
        {
            // Returns 0 at the end position instead of indexing out of range, so a real zero byte
            // in the data reads the same as the end.
            if (position != buffer.Length)
                return buffer[position];
            else
                return 0;
        }
    }

    public byte CurrentLower
    {
        get
        {
            if (position != buffer.Length)
            {
                byte ch = buffer[position];

                // Folds only ASCII 'A' to 'Z' (65 to 90) by adding 32; for example 'H' (72)
                // becomes 'h' (104). Other bytes pass through unchanged.
                if (ch >= 65 && ch <= 90)
                {
                    ch = (byte)(ch + 32);
                }

                return ch;
            }
            else
                return 0;
        }
    }

    public bool IsNull()
    {
        return buffer == null;
    }

    public static bool operator >(BytePointer p1, BytePointer p2)
    {
        // Array Equals is reference equality, so positions are only compared for pointers onto the
        // very same array; otherwise an ArgumentException is thrown.
        if (!p1.buffer.Equals(p2.buffer))
        {
            throw new System.ArgumentException();
        }

        return p1.position > p2.position;
    }

    public static bool operator >=(BytePointer p1, BytePointer p2)
    {
        if (!p1.buffer.Equals(p2.buffer))
        {
            throw new System.ArgumentException();
        }

        return p1.position >= p2.position;
    }

    public static bool operator <(BytePointer p1, BytePointer p2)
    {
        if (!p1.buffer.Equals(p2.buffer))
        {
            throw new System.ArgumentException();
        }

        return p1.position < p2.position;
    }

    public static bool operator <=(BytePointer p1, BytePointer p2)
    {
        if (!p1.buffer.Equals(p2.buffer))
        {
            throw new System.ArgumentException();
        }

        return p1.position <= p2.position;
    }

    public byte[] ReadBytes(int length)
    {
        // Clamps the request to the bytes that remain: asking for 10 with 4 left returns 4 bytes.
        // The position is not advanced.
        if (length > buffer.Length - position)
        {
            length = buffer.Length - position;
        }

        byte[] result = new byte[length];

        System.Buffer.BlockCopy(buffer, position, result, 0, length);

        return result;
    }

    public byte[] ReadToEnd()
    {
        int iLength = buffer.Length - position;
        byte[] result = new byte[iLength];

        System.Buffer.BlockCopy(buffer, position, result, 0, iLength);

        return result;
    }

    public byte Peek()
    {
        if (position != buffer.Length)
        {
            return buffer[position];
        }

        return 0;
    }

    public byte PeekAt(int offset)
    {
        // Yields 0 only when position + offset lands exactly on the end.
        if (position + offset != buffer.Length)
        {
            return buffer[position + offset];
        }

        return 0;
    }

    public static BytePointer operator ++(BytePointer ptr)
    {
        // Mutates this instance and returns it, so every variable holding the same pointer sees
        // the move.
        ptr.position += 1;
        return ptr;
    }

    public static BytePointer operator +(BytePointer ptr, int offset)
    {
        ptr.position += offset;
        return ptr;
    }

    public static BytePointer operator --(BytePointer ptr)
    {
        ptr.position -= 1;
        return ptr;
    }

    public static int operator -(BytePointer p1, BytePointer p2)
    {
        // Plain difference of positions, giving the byte distance between two pointers. Unlike the
        // comparison operators it does not check that both share an array.
        return p1.position - p2.position;
    }

    public BytePointer CloneAt(int offset)
    {
        BytePointer pNewPointer = new BytePointer();
        pNewPointer.buffer = buffer;
        // Only the position differs from the source; the array is shared.
        pNewPointer.position = position + offset;

        return pNewPointer;
    }

    public BytePointer Clone()
    {
        BytePointer pNewPointer = new BytePointer();
        pNewPointer.buffer = buffer;
        pNewPointer.position = position;

        return pNewPointer;
    }

    public int Remaining
    {
        get { return buffer.Length - position; }
    }

    // Other names for members above: Data, Remaining, ReadToEnd, AfterBlankLine, FindAnyOf and CompareN.
    public byte[] Buffer { get { return buffer; } }
    public byte[] Bytes { get { return buffer; } }
    /// <summary>
    /// Bytes left from the position, not the length of the whole array.
    /// </summary>
    public int Length { get { return Remaining; } }
    public byte[] ToArray() { return ReadToEnd(); }
    public BytePointer SkipToBody() { return AfterBlankLine(); }
    public BytePointer FindAny(string str) { return FindAnyOf(str); }
    public static int Compare(BytePointer p1, string p2, int repeat) { return CompareN(p1, p2, repeat); }

    public BytePointer FindChar(char ch)
    {
        return Find(System.Convert.ToByte(ch));
    }

    public BytePointer FindLastChar(char ch)
    {
        return FindLast(System.Convert.ToByte(ch));
    }

    public BytePointer FindLast(byte ch)
    {
        BytePointer pt = null;

        // Scans backward from the last byte down to the current position, so the match found is
        // the last one at or after the position; returns null when none exists.
        for (int i = buffer.Length - 1; i >= position; i--)
        {
            if (buffer[i] == ch)
            {
                pt = new BytePointer();
                pt.position = i;
                pt.buffer = buffer;
                break;
            }
        }

        return pt;
    }

    public BytePointer Find(byte ch)
    {
        BytePointer pt = null;
        int end = buffer.Length;

        // Forward scan from the current position; null when the byte does not occur.
        for (int i = position; i < end; i++)
        {
            if (buffer[i] == ch)
            {
                pt = new BytePointer();
                pt.position = i;
                pt.buffer = buffer;
                break;
            }
        }

        return pt;
    }

    public BytePointer FindAny(byte[] byValues)
    {
        BytePointer pt = null;
        int iLen = byValues.Length;
        int end = buffer.Length;

        for (int i = position; i < end; i++)
        {
            byte byValue = buffer[i];

            // Checks each buffer byte against the whole set, so the result is the earliest
            // position holding any of the bytes, whichever set member it is.
            for (int j = 0; j < iLen; j++)
            {
                if (byValue == byValues[j])
                {
                    pt = new BytePointer();
                    pt.position = i;
                    pt.buffer = buffer;
                    return pt;
                }
            }
        }

        return pt;
    }

    public BytePointer FindAnyOf(string str)
    {
        byte[] byteArray = System.Text.Encoding.Default.GetBytes(str);

        return FindAny(byteArray);
    }

    public BytePointer NextLine()
    {
        // Finds the first CR or LF. Example: for "ab\r\ncd" from 0 it stops on the CR at 2, steps
        // to the LF at 3, then to 'c' at 4, which is returned.
        BytePointer newPos = FindAnyOf("\r\n");

        if (newPos == null) //No line break found
            return null;

        //if found \r\n, move to the position after \r\n
        if (newPos.Current == 13) //\r: 13, \n: 10
        {
            newPos++;//skip \r
            if (newPos.Current == 10)
                newPos++; //skip \n
        }
        else//bare \n
        {
            newPos++;//skip \n
        }

        return newPos;
    }

    public BytePointer FindLineBreak()
    {
        return FindAnyOf("\r\n");
    }

    public BytePointer FindBlankLine()
    {
        // Scans on a clone so this pointer does not move.
        BytePointer ptr = Clone();

        do
        {
            ptr = ptr.FindLineBreak();

            // No further break means no blank line; this also covers a break as the final byte,
            // since Current then reads 0 and the next search from the end finds nothing.
            if (ptr == null)
            {
                return null;
            }

            if (ptr.Current == '\r')
            {
                ptr++;
                if (ptr.Current == '\n')
                    ptr++;
            }
            else
            {
                ptr++;
            }
        }
        while (ptr.Current != '\r' && ptr.Current != '\n');

        return ptr;
    }

    public BytePointer AfterBlankLine()
    {
        BytePointer ptr = Clone();

        do
        {
            ptr = ptr.FindLineBreak();

            if (ptr == null)
            {
                return null;
            }

            if (ptr.Current == '\r')
            {
                ptr++;
                if (ptr.Current == '\n')
                    ptr++;
            }
            else
            {
                ptr++;
            }
        }
        while (ptr.Current != '\r' && ptr.Current != '\n');

        // Steps over the blank line's own break as well, so for "H: v\r\n\r\nbody" the result is
        // 8, the first byte after the header block.
        if (ptr.Current == '\r')
        {
            ptr++;
            if (ptr.Current == '\n')
                ptr++;
        }
        else
        {
            ptr++;
        }

        return ptr;
    }

    public BytePointer LineBreakBeforeBlankLine()
    {
        BytePointer ptr = Clone();
        BytePointer ptrReturn = null;

        do
        {
            ptr = ptr.FindLineBreak();

            if (ptr == null)
            {
                return null;
            }

            // Remembers where this break started before stepping over it, so when the loop ends it
            // holds the break ending the last non-empty line, 4 in "H: v\r\n\r\nbody".
            ptrReturn = ptr.Clone();

            if (ptr.Current == '\r')
            {
                ptr++;
                if (ptr.Current == '\n')
                    ptr++;
            }
            else
            {
                ptr++;
            }
        }
        while (ptr.Current != '\r' && ptr.Current != '\n');

        return ptrReturn;
    }

    public static int Compare(BytePointer p1, string p2)
    {
        BytePointer t2 = (BytePointer)System.Text.Encoding.Default.GetBytes(p2);
        return Compare(p1, t2);
    }

    public static int Compare(BytePointer p1, BytePointer p2)
    {
        //For now, don't take Unicode strings into account
        //and compare ordinal

        BytePointer sz1 = p1.Clone();
        // Works on clones because ++ mutates in place and would otherwise move the caller's
        // pointers.
        BytePointer sz2 = p2.Clone();

        //First step, keep going while the strings being equal
        while (sz1.Current == sz2.Current && sz1.HasMore)
        {
            sz1++;
            sz2++;
        }
        //any of them reach the end of the string
        if (sz1.Current == sz2.Current)
        {
            //reach the end of both of them
            if (sz1.IsEnd)
                return 0;
        }

        //string 2 shorter than string 1
        if (sz1.HasMore)
        {
            // p1 still has bytes but p2 is used up, e.g. "abc" against "ab" gives -1.
            if (sz2.IsEnd)
                return -1;
        }

        //string 1 shorter than string 2
        if (sz2.HasMore)
        {
            // p1 is used up but p2 still has bytes, e.g. "ab" against "abc" gives 1.
            if (sz1.IsEnd)
                return 1;
        }

        //Get the values - use ordinal case, not language specific
        //only compare the first one
        if (sz1.Current <= sz2.Current)
            return 1;
        else
            return -1;
    }

    public static int CompareNoCase(BytePointer p1, string p2)
    {
        BytePointer t2 = (BytePointer)System.Text.Encoding.Default.GetBytes(p2);
        return CompareNoCase(p1, t2);
    }

    public static int CompareNoCase(BytePointer p1, BytePointer p2)
    {
        //For now, don't take Unicode strings into account
        //and compare ordinal

        BytePointer sz1 = p1.Clone();
        BytePointer sz2 = p2.Clone();

        //First step, keep going while the strings being equal
        while (sz1.CurrentLower == sz2.CurrentLower && sz1.HasMore)
        {
            sz1++;
            sz2++;
        }
        //any of them reach the end of the string
        if (sz1.CurrentLower == sz2.CurrentLower)
        {
            //reach the end of both of them
            if (sz1.IsEnd)
                return 0;
        }

        //string 2 shorter than string 1
        if (sz1.HasMore)
        {
            if (sz2.IsEnd)
                return -1;
        }

        //string 1 shorter than string 2
        if (sz2.HasMore)
        {
            if (sz1.IsEnd)
                return 1;
        }

        //Get the values - use ordinal case, not language specific
        //only compare the first one
        if (sz1.CurrentLower <= sz2.CurrentLower)
            return 1;
        else
            return -1;
    }

    public static int CompareN(BytePointer p1, string p2, int repeat)
    {
        BytePointer sz2 = (BytePointer)System.Text.Encoding.Default.GetBytes(p2);
        return CompareN(p1, sz2, repeat);
    }

    public static int CompareN(BytePointer p1, BytePointer p2, int repeat)
    {
        BytePointer sz1 = p1.Clone();

        BytePointer sz2 = p2.Clone();

        // Counts the bytes examined; the pair at index loop-1 is the one being compared, so the
        // loop stops on the repeat-th byte.
        int loop = 1;

        while (sz1.Current == sz2.Current && sz1.HasMore && (loop < repeat))
        {
            sz1++;
            sz2++;

            loop++;
        }

        // A match on the repeat-th byte means the first repeat bytes all matched. Example:
        // "HTTP/1.1" against "HTTP" with repeat 4 advances three times to 'P' with loop 4 and
        // returns 0.
        if (sz1.Current == sz2.Current && loop == repeat)
        {
            return 0;
        }

        //reach the end of both of them
        if (sz1.IsEnd)
        {
            // Both inputs ended together before repeat bytes were seen. For example "ab" against
            // "ab" with repeat 5 stops at index 2 with loop 3 and still returns 0.
            if (sz2.IsEnd)
            {
                if (loop > 1)
                    return 0;
            }
        }

        //string 2 shorter than string 1
        if (sz1.HasMore)
        {
            if (sz2.IsEnd)
                return -1;
        }

        //string 1 shorter than string 2
        if (sz2.HasMore)
        {
            if (sz1.IsEnd)
                return 1;
        }

        //Get the values - use ordinal case, not language specific
        //only compare the first one
        if (sz1.Current <= sz2.Current)
            return 1;
        else
            return -1;
    }

    public static int CompareNNoCase(BytePointer p1, string p2, int repeat)
    {
        BytePointer sz2 = (BytePointer)System.Text.Encoding.Default.GetBytes(p2);
        return CompareNNoCase(p1, sz2, repeat);
    }

    public static BytePointer Search(BytePointer p1, string p2)
    {
        BytePointer sz2 = (BytePointer)System.Text.Encoding.Default.GetBytes(p2);
        BytePointer sz1 = p1.Clone();

        while (!sz1.IsEnd)
        {
            // sz2 sits at its start, so Remaining is the full pattern length and CompareN checks
            // that sz1 begins with the whole pattern. Example: searching "GET / HTTP" for "HTTP"
            // returns a pointer at 6.
            if (CompareN(sz1, sz2, sz2.Remaining) == 0) //check if it begin with string 2
                break;
            else
                sz1++;
        }

        // Reaching the end without a match returns null. The pointer returned on a match is the
        // clone, so p1 itself is not moved.
        if (!sz1.IsEnd)
        {
            return sz1;
        }

        return null;
    }

    public static int CompareNNoCase(BytePointer p1, BytePointer p2, int repeat)
    {
        BytePointer sz1 = p1.Clone();

        BytePointer sz2 = p2.Clone();

        int loop = 1;

        // Case-insensitive twin of CompareN, lowering both sides through CurrentLower.
        while (sz1.CurrentLower == sz2.CurrentLower && sz1.HasMore && (loop < repeat))
        {
            sz1++;
            sz2++;

            loop++;
        }

        if (sz1.CurrentLower == sz2.CurrentLower && loop == repeat)
        {
            return 0;
        }

        //reach the end of both of them
        if (sz1.IsEnd)
        {
            if (sz2.IsEnd)
            {
                if (loop > 1)
                    return 0;
            }
        }

        //string 2 shorter than string 1
        if (sz1.HasMore)
        {
            if (sz2.IsEnd)
                return -1;
        }

        //string 1 shorter than string 2
        if (sz2.HasMore)
        {
            if (sz1.IsEnd)
                return 1;
        }

        //Get the values - use ordinal case, not language specific
        //only compare the first one
        if (sz1.CurrentLower <= sz2.CurrentLower)
            return 1;
        else
            return -1;
    }

    public override string ToString()
    {
        // Decodes only from the current position to the end, using the same default encoding as
        // the string conversions.
        return System.Text.Encoding.Default.GetString(buffer, position, Remaining);
    }

    internal void SetCurrent(byte p1)
    {
        // Writes into the shared array, so the change is visible through every pointer onto it.
        buffer[position] = p1;
    }

    public string GetString(int length)
    {
        // Clamps the length to the bytes remaining, like ReadBytes, and does not advance the
        // position.
        if (buffer.Length - position < length)
        {
            length = buffer.Length - position;
        }

        return System.Text.Encoding.Default.GetString(buffer, position, length);
    }
}
