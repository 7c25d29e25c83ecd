/// <summary>
/// Wraps a byte array and a movable read position so parsing code can scan text-like data the way a
/// C char pointer would. Conversions from byte[] or string make an instance at position 0. The
/// increment, offset and subtraction operators move or measure that position, while the search
/// methods return new instances that share the same array. The line helpers build on IndexOfAny,
/// and the blank-line helpers repeat that step until the next line is empty. Compare,
/// CompareIgnoreCase and Search walk cloned pointers, so the caller's position is left where it
/// was.
/// </summary>
internal sealed class BytePtr {
    /// <summary>
    /// Shared, not copied, by Clone, Offset and every search result, so a write through SetCurrent
    /// is seen by all of them.
    /// </summary>
    internal byte[] Buffer;
    /// <summary>
    /// Index of the current byte; it may equal Buffer.Length, which the getters below treat as the
    /// end.
    /// </summary>
    internal int Position;
    public BytePtr() {
    }
    public byte[] Data {
        get {
            return Buffer;
        }
    }
    // implicit conversion
    public static implicit operator BytePtr(byte[] buffer) {
        return new BytePtr(){Buffer = buffer};
    }
    // implicit conversion
    public static implicit operator BytePtr(string buffer) {
        // Encoding.Default depends on the platform, so the bytes made for non-ASCII text can
        // differ between machines; ToString and ReadString decode with the same encoding.
        return new BytePtr(){Buffer = System.Text.Encoding.Default.GetBytes(buffer)};
    }
    // ==null
    public bool IsEnd {
        get {
            return Position >= Buffer.Length;
        }
    }
    // !=null
    public bool HasData {
        get {
            return Position < Buffer.Length;
        }
    }
    // index
    public int Index {
        get {
            return Position;
        }
    }
    // get char value
    public byte Current {
        get {
            // Only the exact end position yields 0, which lets scanning loops read one past the
            // last byte without a check; a position beyond the end still throws from the array
            // index.
            if (Position == Buffer.Length) {
                return 0;
            }
            return Buffer[Position];
        }
    }
    public byte CurrentLower {
        get {
            if (Position == Buffer.Length) {
                return 0;
            }
            byte value = Buffer[Position];
            // Folds only ASCII A–Z (65–90) to a–z by adding 32, so 'A' (65) becomes 'a' (97);
            // other bytes pass through unchanged.
            if (value >= 65 && value <= 90) {
                value += 32;
            }
            return value;
        }
    }
    public bool IsNull() {
        return Buffer == null;
    }
    //comparison
    public static bool operator >(BytePtr p1, BytePtr p2) {
        // if p1.buffer != p2.buffer then
        if (!p1.Buffer.Equals(p2.Buffer)) {
            throw new System.ArgumentException();
        }
        return p1.Position > p2.Position;
    }
    //comparison
    public static bool operator >=(BytePtr p1, BytePtr p2) {
        // if p1.buffer != p2.buffer then
        if (!p1.Buffer.Equals(p2.Buffer)) {
            throw new System.ArgumentException();
        }
        return p1.Position >= p2.Position;
    }
    //comparison
    public static bool operator <(BytePtr p1, BytePtr p2) {
        // if p1.buffer != p2.buffer then
        if (!p1.Buffer.Equals(p2.Buffer)) {
            throw new System.ArgumentException();
        }
        return p1.Position < p2.Position;
    }
    //comparison
    public static bool operator <=(BytePtr p1, BytePtr p2) {
        // if p1.buffer != p2.buffer then
        if (!p1.Buffer.Equals(p2.Buffer)) {
            throw new System.ArgumentException();
        }
        return p1.Position <= p2.Position;
    }
    public byte[] ReadBytes(int count) {
        // Clamps to the bytes left, so asking for 10 with 4 remaining returns a 4-byte array; the
        // position does not move.
        if (count > Buffer.Length - Position) {
            count = Buffer.Length - Position;
        }
        byte[] result = new byte[count];
        System.Buffer.BlockCopy(Buffer, Position, result, 0, count);
        return result;
    }
    public byte[] RemainingBytes() {
        // Copies from Position to the end without advancing; at the end this gives an empty array.
        int count = Buffer.Length - Position;
        byte[] result = new byte[count];
        System.Buffer.BlockCopy(Buffer, Position, result, 0, count);
        return result;
    }
    public byte Peek() {
        if (Position == Buffer.Length) {
            return 0;
        }
        return Buffer[Position];
    }
    public byte PeekAt(int offset) {
        // Only an offset landing exactly on the end returns 0; any other out-of-range offset
        // reaches the array index.
        if (Position + offset == Buffer.Length) {
            return 0;
        }
        return Buffer[Position + offset];
    }
    // increase pointer
    public static BytePtr operator ++(BytePtr ptr) {
        // Mutates and returns the same instance, so every holder of this reference sees the move;
        // use Clone first to keep the old place.
        ptr.Position++;
        return ptr;
    }
    // shift
    public static BytePtr operator +(BytePtr ptr, int offset) {
        // Unlike Offset, + moves this instance in place rather than making a new pointer.
        ptr.Position += offset;
        return ptr;
    }
    // decrement pointer
    public static BytePtr operator --(BytePtr ptr) {
        ptr.Position--;
        return ptr;
    }
    // get distance
    public static int operator -(BytePtr p1, BytePtr p2) {
        // Distance in bytes, e.g. positions 7 and 3 give 4; the buffers are not checked here.
        return p1.Position - p2.Position;
    }
    public BytePtr Offset(int offset) {
        return new BytePtr(){Buffer = Buffer, Position = Position + offset};
    }
    public BytePtr Clone() {
        return new BytePtr(){Buffer = Buffer, Position = Position};
    }
    // Byte count
    public int Remaining {
        get {
            return Buffer.Length - Position;
        }
    }
    public BytePtr IndexOf(char value) {
        // Convert
        return IndexOf(System.Convert.ToByte(value));
    }
    public BytePtr LastIndexOf(char value) {
        return LastIndexOf(System.Convert.ToByte(value));
    }
    public BytePtr LastIndexOf(byte value) {
        BytePtr result = null;
        // Scans backward from the last byte but stops at Position, so a match before the current
        // position is never returned; null means none.
        for (int index = Buffer.Length - 1; index >= Position; index--) {
            if (Buffer[index] == value) {
                result = new BytePtr();
                result.Position = index;
                result.Buffer = Buffer;
                break;
            }
        }
        return result;
    }
    public BytePtr IndexOf(byte value) {
        int length, index;
        BytePtr result = null;
        // Returns a new pointer at the first match at or after Position, or null if there is none;
        // this pointer is not moved.
        for (index = Position, length = Buffer.Length; index < length; index++) {
            if (Buffer[index] == value) {
                result = new BytePtr();
                result.Position = index;
                result.Buffer = Buffer;
                break;
            }
        }
        return result;
    }
    public BytePtr IndexOfAny(byte[] values) {
        BytePtr result = null;
        int length = Buffer.Length;
        int count = values.Length;
        // Returns at the first position where the byte matches any value in the set, so the
        // earliest position wins, not the order of values.
        for (int index = Position; index < length; index++) {
            // scan byte
            byte current = Buffer[index];
            for (int i = 0; i < count; i++) {
                if (current == values[i]) {
                    result = new BytePtr();
                    result.Position = index;
                    result.Buffer = Buffer;
                    return result;
                }
            }
        }
        return result;
    }
    public BytePtr IndexOfAny(string values) {
        byte[] bytes = System.Text.Encoding.Default.GetBytes(values);
        return IndexOfAny(bytes);
    }
    public BytePtr NextLine() {
        // Steps past a 13 and one following 10 if present, or past a single other matched byte, so
        // the result sits at the start of the next line, or null if no break is found.
        BytePtr ptr = IndexOfAny(jlihyhg.zraituxv(13767));
        if (ptr == null) {
            return null;
        }
        if (ptr.Current == 13) {
            ptr++;
            if (ptr.Current == 10) {
                ptr++;
            }
        }
        else {
            ptr++;
        }
        return ptr;
    }
    public BytePtr FindLineBreak() {
        return IndexOfAny(jlihyhg.zraituxv(13751));
    }
    public BytePtr FindBlankLine() {
        // Works on a clone so this pointer stays put; each round skips one break, and the loop
        // ends once the byte after it is 13 or 10, which means the following line is empty.
        BytePtr ptr = Clone();
        do {
            ptr = ptr.FindLineBreak();
            if (ptr == null) {
                return null;
            }
            if (ptr.Current == 13) {
                ptr++;
                if (ptr.Current == 10) {
                    ptr++;
                }
            }
            else {
                ptr++;
            }
        } while (ptr.Current != 13 && ptr.Current != 10);
        return ptr;
    }
    public BytePtr AfterBlankLine() {
        BytePtr ptr = Clone();
        do {
            ptr = ptr.FindLineBreak();
            if (ptr == null) {
                return null;
            }
            if (ptr.Current == 13) {
                ptr++;
                if (ptr.Current == 10) {
                    ptr++;
                }
            }
            else {
                ptr++;
            }
        } while (ptr.Current != 13 && ptr.Current != 10);
        // Same scan as FindBlankLine, then skips the empty line's own break as well, leaving the
        // pointer on the first byte after the blank line.
        if (ptr.Current == 13) {
            // first step - add 13
            ptr++;
            if (ptr.Current == 10) {
                ptr++;
                // second step - add 10
            }
        }
        else {
            ptr++;
        }
        return ptr;
    }
    public BytePtr BeforeBlankLine() {
        BytePtr ptr = Clone();
        BytePtr lineBreak;
        do {
            ptr = ptr.FindLineBreak();
            if (ptr == null) {
                return null;
            }
            // Keeps the break that ended the last non-empty line, so the result points at the end
            // of the text before the blank line.
            lineBreak = ptr.Clone();
            if (ptr.Current == 13) {
                ptr++;
                if (ptr.Current == 10) {
                    ptr++;
                }
            }
            else {
                ptr++;
            }
        } while (ptr.Current != 13 && ptr.Current != 10);
        return lineBreak;
    }
    public static int Compare(BytePtr first, string second) {
        BytePtr other = (BytePtr)System.Text.Encoding.Default.GetBytes(second);
        return Compare(first, other);
    }
    public static int Compare(BytePtr first, BytePtr second) {
        BytePtr left = first.Clone();
        BytePtr right = second.Clone();
        // Advances both clones while the bytes match and the left side has data; at the left end
        // Current is 0, which stops the loop unless the right side is also 0.
        while (left.Current == right.Current && left.HasData) {
            left++;
            right++;
        }
        if (left.Current == right.Current && left.IsEnd) {
            return 0;
        }
        if (left.HasData && right.IsEnd) {
            return -1;
        }
        if (right.HasData && left.IsEnd) {
            return 1;
        }
        // Traced: "ab" against "ac" stops at b (98) and c (99); 98 <= 99 returns 1, so a smaller
        // left byte gives 1 here.
        if (left.Current <= right.Current) {
            return 1;
        }
        return -1;
    }
    public static int CompareIgnoreCase(BytePtr first, string second) {
        BytePtr other = (BytePtr)System.Text.Encoding.Default.GetBytes(second);
        return CompareIgnoreCase(first, other);
    }
    //lower
    public static int CompareIgnoreCase(BytePtr first, BytePtr second) {
        BytePtr left = first.Clone();
        BytePtr right = second.Clone();
        while (left.CurrentLower == right.CurrentLower && left.HasData) {
            left++;
            right++;
        }
        if (left.CurrentLower == right.CurrentLower && left.IsEnd) {
            return 0;
        }
        if (left.HasData && right.IsEnd) {
            return -1;
        }
        if (right.HasData && left.IsEnd) {
            return 1;
        }
        if (left.CurrentLower <= right.CurrentLower) {
            return 1;
        }
        return -1;
    }
    public static int Compare(BytePtr first, string second, int count) {
        BytePtr other = (BytePtr)System.Text.Encoding.Default.GetBytes(second);
        return Compare(first, other, count);
    }
    public static int Compare(BytePtr first, BytePtr second, int count) {
        BytePtr left = first.Clone();
        BytePtr right = second.Clone();
        // Counts the byte under the pointers as already matched, so with count 2, "abc" against
        // "abd" advances once, sees b equal with matched 2 and returns 0.
        int matched = 1;
        while (left.Current == right.Current && left.HasData && matched < count) {
            left++;
            right++;
            matched++;
        }
        if (left.Current == right.Current && matched == count) {
            return 0;
        }
        // When both sides run out together after more than one byte, this returns 0 even though
        // fewer than count bytes were compared.
        if (left.IsEnd && right.IsEnd && matched > 1) {
            return 0;
        }
        if (left.HasData && right.IsEnd) {
            return -1;
        }
        if (right.HasData && left.IsEnd) {
            return 1;
        }
        if (left.Current <= right.Current) {
            return 1;
        }
        return -1;
    }
    public static int CompareIgnoreCase(BytePtr first, string second, int count) {
        BytePtr other = (BytePtr)System.Text.Encoding.Default.GetBytes(second);
        return CompareIgnoreCase(first, other, count);
    }
    public static BytePtr Search(BytePtr source, string pattern) {
        BytePtr other = (BytePtr)System.Text.Encoding.Default.GetBytes(pattern);
        BytePtr ptr = source.Clone();
        while (!ptr.IsEnd) {
            // Compares as many bytes as the pattern holds at each start position and returns a new
            // pointer at the first match, or null after the last start.
            if (Compare(ptr, other, other.Remaining) == 0) {
                return ptr;
            }
            ptr++;
        }
        return null;
    }
    // case-insensitive compare
    public static int CompareIgnoreCase(BytePtr first, BytePtr second, int count) {
        BytePtr left = first.Clone();
        BytePtr right = second.Clone();
        int matched = 1;
        while (left.CurrentLower == right.CurrentLower && left.HasData && matched < count) {
            left++;
            right++;
            matched++;
        }
        if (left.CurrentLower == right.CurrentLower && matched == count) {
            return 0;
        }
        if (left.IsEnd && right.IsEnd && matched > 1) {
            return 0;
        }
        if (left.HasData && right.IsEnd) {
            return -1;
        }
        if (right.HasData && left.IsEnd) {
            return 1;
        }
        if (left.CurrentLower <= right.CurrentLower) {
            return 1;
        }
        return -1;
    }
    public override string ToString() {
        // Decodes only from Position to the end with Encoding.Default, so bytes already passed are
        // not part of the string.
        return System.Text.Encoding.Default.GetString(Buffer, Position, Remaining);
    }
    internal void SetCurrent(byte value) {
        // Writes into the shared array, so clones and search results over this buffer see the
        // change.
        Buffer[Position] = value;
    }
    public string ReadString(int count) {
        // Clamps count to the bytes left, like ReadBytes, and does not advance Position.
        if (Buffer.Length - Position < count) {
            count = Buffer.Length - Position;
        }
        return System.Text.Encoding.Default.GetString(Buffer, Position, count);
    }
}
