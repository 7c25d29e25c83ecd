/// <summary>
/// Wraps a byte array with a movable read position so the data can be scanned like a C char
/// pointer. The ++, -- and + operators move that position on the same object, while Clone and
/// CloneAt make new pointers over the same array. Searches return a fresh pointer at the match, or
/// null if there is none. The line helpers build on IndexOfAny to walk line by line until they
/// reach an empty line. The compare methods work on clones, so the caller's position is left as it
/// was, and they rely on Current returning 0 at the end of the data as a terminator.
/// </summary>
internal sealed class BytePointer {
    /// <summary>
    /// Shared, not copied, by Clone, CloneAt and the search results, so Write through any of them
    /// is seen by all.
    /// </summary>
    internal byte[] buffer;
    /// <summary>
    /// Index of the next byte; no operator checks it against the buffer bounds.
    /// </summary>
    internal int position;

    public BytePointer() {
    }

    public byte[] Data {
        get { return this.buffer; }
    }

    public static implicit operator BytePointer(byte[] buffer) {
        return new BytePointer {
            buffer = buffer
        };
    }

    /// <summary>
    /// Encodes with Encoding.Default, so the bytes produced depend on the platform's default
    /// encoding.
    /// </summary>
    public static implicit operator BytePointer(string buffer) {
        return new BytePointer {
            buffer = System.Text.Encoding.Default.GetBytes(buffer)
        };
    }

    public bool AtEnd {
        get { return this.position >= this.buffer.Length; }
    }

    public bool HasMore {
        get { return this.position < this.buffer.Length; }
    }

    public int Position {
        get { return this.position; }
    }

    public byte Current {
        get {
            // At exactly the end this yields 0, which the compare loops treat as a terminator.
            if (this.position == this.buffer.Length)
                return 0;
            return this.buffer[this.position];
        }
    }

    public byte CurrentLower {
        get {
            if (this.position == this.buffer.Length)
                return 0;

            byte ch = this.buffer[this.position];

            // Lowers only ASCII A–Z (65–90); for example 'H' (72) becomes 104, 'h'. Other bytes
            // pass through unchanged.
            if (ch >= 65 && ch <= 90) {
                ch += 32;
            }

            return ch;
        }
    }

    public bool IsNull() {
        return buffer == null;
    }

    public static bool operator >(BytePointer p1, BytePointer p2) {
        // Array Equals is reference equality, so both pointers must share one array, or this
        // throws.
        if (!p1.buffer.Equals(p2.buffer)) {
            throw new System.ArgumentException();
        }

        return p1.position > p2.position;
    }

    public static bool operator >=(BytePointer p1, BytePointer p2) {
        if (!p1.buffer.Equals(p2.buffer)) {
            throw new System.ArgumentException();
        }

        return p1.position >= p2.position;
    }

    public static bool operator <(BytePointer p1, BytePointer p2) {
        if (!p1.buffer.Equals(p2.buffer)) {
            throw new System.ArgumentException();
        }

        return p1.position < p2.position;
    }

    public static bool operator <=(BytePointer p1, BytePointer p2) {
        if (!p1.buffer.Equals(p2.buffer)) {
            throw new System.ArgumentException();
        }

        return p1.position <= p2.position;
    }

    public byte[] ReadBytes(int count) {
        // Clamps to what remains, so asking for 10 bytes with 4 left returns 4. The position is
        // not advanced.
        if (count > this.buffer.Length - this.position) {
            count = this.buffer.Length - this.position;
        }

        byte[] ret = new byte[count];

        System.Buffer.BlockCopy(this.buffer, this.position, ret, 0, count);
        return ret;
    }

    public byte[] ReadToEnd() {
        int count = this.buffer.Length - this.position;
        byte[] ret = new byte[count];

        System.Buffer.BlockCopy(this.buffer, this.position, ret, 0, count);
        return ret;
    }

    public byte Peek() {
        if (this.position == this.buffer.Length)
            return 0;
        return this.buffer[this.position];
    }

    public byte PeekAt(int offset) {
        // Like Peek, this yields 0 only when position plus offset lands exactly on the end.
        if (this.position + offset == this.buffer.Length)
            return 0;
        return this.buffer[this.position + offset];
    }

    /// <summary>
    /// Mutates and returns the same instance, so ++ on a pointer that others hold also moves
    /// theirs; the compare methods clone first for this reason.
    /// </summary>
    public static BytePointer operator ++(BytePointer ptr) {
        ptr.position++;

        return ptr;
    }

    public static BytePointer operator +(BytePointer ptr, int offset) {
        // Moves this pointer in place; CloneAt is the non-mutating form.
        ptr.position = ptr.position + offset;

        return ptr;
    }


    public static BytePointer operator --(BytePointer ptr) {
        ptr.position--;
        return ptr;
    }

    public static int operator -(BytePointer p1, BytePointer p2) {
        // Distance in bytes between positions; unlike the relational operators, it does not check
        // that the buffers match.
        return p1.position - p2.position;
    }

    public BytePointer CloneAt(int offset) {
        BytePointer ret = new BytePointer() {
            buffer = this.buffer,
            position = this.position + offset
        };

        return ret;
    }

    public BytePointer Clone() {
        BytePointer ret = new BytePointer() {
            buffer = this.buffer,
            position = this.position
        };

        return ret;
    }

    public int Remaining {
        get { return this.buffer.Length - this.position; }
    }

    public BytePointer IndexOf(char ch) {
        // Convert.ToByte throws OverflowException for characters above 255.
        byte c = System.Convert.ToByte(ch);
        return IndexOf(c);
    }

    public BytePointer LastIndexOf(char ch) {
        byte c = System.Convert.ToByte(ch);
        return LastIndexOf(c);
    }

    //find the last char occurrence
    public BytePointer LastIndexOf(byte ch) {
        BytePointer res = null;

        // Scans backward and stops at the current position inclusive, so bytes before it are never
        // matched.
        for (int i = this.buffer.Length - 1; i >= this.position; i--) {
            if (this.buffer[i] == ch) {
                res = new BytePointer();
                res.buffer = this.buffer;
                res.position = i;
                break;
            }
        }

        return res;
    }

    //find the first char occurrence
    public BytePointer IndexOf(byte ch) {
        BytePointer res = null;

        int end = this.buffer.Length;
        for (int i = this.position; i < end; i++) {
            if (this.buffer[i] == ch) {
                res = new BytePointer();
                res.buffer = this.buffer;
                res.position = i;
                break;
            }
        }

        return res;
    }


    //find the first occurrence of any of chs
    public BytePointer IndexOfAny(byte[] chs) {
        BytePointer res = null;
        byte c;
        int len;

        len = chs.Length;
        int end = this.buffer.Length;

        // Outer loop walks the buffer, so the result is the earliest position that holds any
        // listed byte, not the first listed byte found. An empty set gives null.
        for (int i = this.position; i < end; i++) {
            c = this.buffer[i];

            for (int pos = 0; pos < len; pos++) {
                if (c == chs[pos]) {
                    res = new BytePointer();
                    res.buffer = this.buffer;
                    res.position = i;
                    return res;
                }
            }
        }

        return res;
    }

    public BytePointer IndexOfAny(string chstr) {
        byte[] chs = System.Text.Encoding.Default.GetBytes(chstr);
        return this.IndexOfAny(chs);
    }

    // Returns the position after the first line break.
    public BytePointer NextLine() {
        BytePointer res = this.IndexOfAny(bbyqmos.zjpcvcwr(21515));
        if (res == null) {
            return null;
        }

        // Consumes a CR together with an immediately following LF, so CRLF counts as one break.
        if (res.Current == '\r') {
            ++res;
            if (res.Current == '\n')
                ++res;
        } else {
            ++res;
        }

        return res;
    }

    public BytePointer FindLineBreak() {
        return this.IndexOfAny(bbyqmos.zjpcvcwr(21629));
    }

    public BytePointer FindBlankLine() {
        BytePointer pos = this.Clone();
        // The continue jumps to the while test, so after each break the next byte is checked.
        // Hitting another break byte there means an empty line, and the loop ends.
        do {
            pos = pos.FindLineBreak();
            // At the end of data, Current is 0 and the loop goes on; FindLineBreak from the end
            // then finds nothing and the method returns null.
            if (pos == null)
                return null;

            if (pos.Current == '\r') {
                ++pos;
                if (pos.Current == '\n')
                    ++pos;
                continue;
            }
            ++pos;

        } while (pos.Current != '\r' && pos.Current != '\n');

        // Points at the break byte that begins the empty line.
        return pos;
    }

    public BytePointer FindBodyStart() {
        BytePointer pos = this.Clone();

        do {
            pos = pos.FindLineBreak();
            if (pos == null)
                return null;

            if (pos.Current == '\r') {
                ++pos;
                if (pos.Current == '\n')
                    ++pos;
                continue;
            }
            ++pos;
        } while (pos.Current != '\r' && pos.Current != '\n');


        // Steps over the empty line's own break, so the result is the first byte after it.
        if (pos.Current == '\r') {
            ++pos;
            if (pos.Current == '\n') {
                ++pos;
            }
        } else {
            ++pos;
        }

        return pos;
    }

    public BytePointer FindHeaderEndBreak() {
        BytePointer pos = this.Clone();
        BytePointer end = null;

        do {
            pos = pos.FindLineBreak();

            if (pos == null)
                return null;

            // Remembers where this break starts before stepping past it. The method returns the
            // break that ends the last non-empty line.
            end = pos.Clone();

            if (pos.Current == '\r') {
                ++pos;
                if (pos.Current == '\n')
                    ++pos;
                continue;
            }
            ++pos;
        } while (pos.Current != '\r' && pos.Current != '\n');

        return end;
    }

    public static int Compare(BytePointer p1, string s) {
        BytePointer p2 = System.Text.Encoding.Default.GetBytes(s);
        return Compare(p1, p2);
    }

    public static int Compare(BytePointer p1, BytePointer p2) {
        BytePointer ptr1 = p1.Clone();
        BytePointer ptr2 = p2.Clone();

        // The loop stops at the first differing byte or when ptr1 runs out. For "ab" against
        // "abc", it stops with ptr1 at its end (Current 0) and ptr2 on 'c'.
        while (ptr1.Current == ptr2.Current && ptr1.HasMore) {
            ++ptr1;
            ++ptr2;
        }

        if (ptr1.Current == ptr2.Current) {
            // Matching bytes with ptr1 at its end means both ended together; the 0 from Current
            // stands in on both sides.
            if (ptr1.AtEnd)
                return 0; //equal
        }

        if (ptr1.HasMore) {
            if (ptr2.AtEnd)
                return -1;
        }

        if (ptr2.HasMore) {
            if (ptr1.AtEnd)
                return 1;
        }

        // Reached on a byte difference inside both arrays. "abc" against "abd" stops at 99 against
        // 100 and returns 1; a greater byte in p1 gives -1.
        return (ptr1.Current > ptr2.Current) ? -1 : 1;
    }

    public static int CompareIgnoreCase(BytePointer p1, string s) {
        BytePointer p2 = System.Text.Encoding.Default.GetBytes(s);
        return CompareIgnoreCase(p1, p2);
    }

    public static int CompareIgnoreCase(BytePointer p1, BytePointer p2) {
        BytePointer ptr1 = p1.Clone();
        BytePointer ptr2 = p2.Clone();

        while (ptr1.CurrentLower == ptr2.CurrentLower && ptr1.HasMore) {
            ++ptr1;
            ++ptr2;
        }

        if (ptr1.CurrentLower == ptr2.CurrentLower) {
            if (ptr1.AtEnd)
                return 0; //equal
        }

        if (ptr1.HasMore) {
            if (ptr2.AtEnd)
                return -1;
        }

        if (ptr2.HasMore) {
            if (ptr1.AtEnd)
                return 1;
        }

        return (ptr1.CurrentLower > ptr2.CurrentLower) ? -1 : 1;
    }

    public static int CompareN(BytePointer p1, string s, int count) {
        BytePointer p2 = System.Text.Encoding.Default.GetBytes(s);
        return CompareN(p1, p2, count);
    }

    public static int CompareN(BytePointer p1, BytePointer p2, int count) {
        BytePointer ptr1 = p1.Clone();
        BytePointer ptr2 = p2.Clone();
        // Counts the current byte as already compared, so count bytes are checked in all. For
        // "abcd" against "abc" with count 3, matched reaches 3 on 'c' and the method returns 0.
        int matched = 1;

        while (ptr1.Current == ptr2.Current && ptr1.HasMore && matched < count) {
            ++ptr1;
            ++ptr2;
            ++matched;
        }

        if (ptr1.Current == ptr2.Current && matched == count)
            return 0;

        if (ptr1.AtEnd) {
            // Both ran out together after at least one match, so shorter-than-count equal data
            // still compares equal.
            if (ptr2.AtEnd && matched > 1)
                return 0;
        }

        if (ptr1.HasMore) {
            if (ptr2.AtEnd)
                return -1;
        }

        if (ptr2.HasMore) {
            if (ptr1.AtEnd)
                return 1;
        }

        return (ptr1.Current > ptr2.Current) ? -1 : 1;
    }

    public static int CompareNIgnoreCase(BytePointer p1, string s, int count) {
        BytePointer p2 = System.Text.Encoding.Default.GetBytes(s);
        return CompareNIgnoreCase(p1, p2, count);
    }

    public static BytePointer Find(BytePointer p1, string s) {
        BytePointer p2 = System.Text.Encoding.Default.GetBytes(s);

        BytePointer pos = p1.Clone();

        while (!pos.AtEnd) {
            // Compares exactly the length of s at each start position, so trailing data after the
            // match is ignored.
            if (BytePointer.CompareN(pos, p2, p2.Remaining) == 0) {
                return pos;
            }

            ++pos;
        }

        return null;
    }

    public static int CompareNIgnoreCase(BytePointer p1, BytePointer p2, int count) {
        BytePointer ptr1 = p1.Clone();
        BytePointer ptr2 = p2.Clone();
        int matched = 1;

        while (ptr1.CurrentLower == ptr2.CurrentLower && ptr1.HasMore && matched < count) {
            ++ptr1;
            ++ptr2;
            ++matched;
        }

        if (ptr1.CurrentLower == ptr2.CurrentLower && matched == count)
            return 0;

        if (ptr1.AtEnd) {
            if (ptr2.AtEnd && matched > 1)
                return 0;
        }

        if (ptr1.HasMore) {
            if (ptr2.AtEnd)
                return -1;
        }

        if (ptr2.HasMore) {
            if (ptr1.AtEnd)
                return 1;
        }

        return (ptr1.CurrentLower > ptr2.CurrentLower) ? -1 : 1;
    }

    // String Convertor

    public override string ToString() {
        // Decodes from the current position to the end with Encoding.Default; bytes before the
        // position are left out.
        return System.Text.Encoding.Default.GetString(this.buffer, this.position, this.Remaining);
    }

    internal void Write(byte value) {
        // Overwrites the byte at the position without advancing, and the change is seen by every
        // pointer that shares the array.
        this.buffer[this.position] = value;
    }

    public string ReadString(int length) {
        // Clamps length to the bytes left, like ReadBytes, and does not move the position.
        if ((this.buffer.Length - this.position) < length) {
            length = this.buffer.Length - this.position;
        }

        return System.Text.Encoding.Default.GetString(this.buffer, this.position, length);
    }
}
