/// <summary>
/// Treats a byte array as text and scans it through a movable index, for finding bytes, line breaks
/// and blank lines and for comparing byte runs with strings. Many cursors can share one array:
/// Clone, Next and the search methods return new cursors over the same data, while ++, -- and +
/// move the cursor they are given. Reading the byte at the exact end yields 0 rather than throwing,
/// and the line scans and comparisons rely on that to stop. Strings are turned into bytes with
/// Encoding.Default, so a text argument and the data should come from the same encoding.
/// </summary>
internal sealed class ByteCursor {
    internal byte[] data;
    internal int position;
    public ByteCursor() {
    }
    public byte[] Bytes {
        get {
            return data;
        }
    }
    /// <summary>
    /// Wraps the given array without copying it, starting at position 0, so later writes through
    /// SetValue land in the caller's array.
    /// </summary>
    public static implicit operator ByteCursor(byte[] buffer) {
        return new ByteCursor(){data = buffer};
    }
    public static implicit operator ByteCursor(string buffer) {
        return new ByteCursor(){data = System.Text.Encoding.Default.GetBytes(buffer)};
    }
    public bool IsEnd {
        get {
            return position >= data.Length;
        }
    }
    public bool HasMore {
        get {
            return position < data.Length;
        }
    }
    public int Position {
        get {
            return position;
        }
    }
    public byte Value {
        get {
            // Only the exact end yields 0, which lets loops read one step past the last byte
            // without a separate end check.
            if (position == data.Length) {
                return 0;
            }
            return data[position];
        }
    }
    public byte LowerValue {
        get {
            if (position == data.Length) {
                return 0;
            }
            byte value;
            value = data[position];
            // Folds only ASCII A to Z (65 to 90) by adding 32, so 'A' (65) becomes 'a' (97), and
            // all other bytes pass through unchanged.
            if (value >= 65 && value <= 90) {
                value = (byte)(((int)value) + 32);
            }
            return value;
        }
    }
    public bool IsNull() {
        return data == null;
    }
    public static bool operator >(ByteCursor p1, ByteCursor p2) {
        // Arrays use reference equality here, so cursors over different arrays, even with equal
        // contents, throw instead of comparing positions.
        if (p1.data.Equals(p2.data) == false) {
            throw new System.ArgumentException();
        }
        return p1.position > p2.position;
    }
    public static bool operator >=(ByteCursor p1, ByteCursor p2) {
        if (p1.data.Equals(p2.data) == false) {
            throw new System.ArgumentException();
        }
        return p1.position >= p2.position;
    }
    public static bool operator <(ByteCursor p1, ByteCursor p2) {
        if (p1.data.Equals(p2.data) == false) {
            throw new System.ArgumentException();
        }
        return p1.position < p2.position;
    }
    public static bool operator <=(ByteCursor p1, ByteCursor p2) {
        if (p1.data.Equals(p2.data) == false) {
            throw new System.ArgumentException();
        }
        return p1.position <= p2.position;
    }
    /// <summary>
    /// Copies at most the bytes left after the position: with 10 bytes, position 7 and length 5, it
    /// returns 3 bytes. The position does not move.
    /// </summary>
    public byte[] ReadBytes(int length) {
        if (length > data.Length - position) {
            length = data.Length - position;
        }
        byte[] result = new byte[length];
        System.Buffer.BlockCopy((System.Array)data, position, (System.Array)result, 0, length);
        return result;
    }
    public byte[] ReadBytes() {
        byte[] result = null;
        int size = data.Length - position;
        result = new byte[size];
        System.Buffer.BlockCopy((System.Array)data, position, (System.Array)result, 0, size);
        return result;
    }
    public byte ReadNextByte() {
        if (position == data.Length) {
            return 0;
        }
        return data[position];
    }
    /// <summary>
    /// Reads relative to the position without moving, giving 0 when the offset lands exactly on the
    /// end.
    /// </summary>
    public byte ReadByteAt(int distance) {
        if (position + distance == data.Length) {
            return 0;
        }
        return data[position + distance];
    }
    /// <summary>
    /// Moves this same instance and returns it, so every holder of the reference sees the new
    /// position; Clone first to keep the original.
    /// </summary>
    public static ByteCursor operator ++(ByteCursor ptr) {
        ptr.position++;
        return ptr;
    }
    /// <summary>
    /// Also changes the left operand in place, so p + 2 moves p itself rather than making a new
    /// cursor.
    /// </summary>
    public static ByteCursor operator +(ByteCursor ptr, int offset) {
        ptr.position = ptr.position + offset;
        return ptr;
    }
    public static ByteCursor operator --(ByteCursor ptr) {
        ptr.position--;
        return ptr;
    }
    /// <summary>
    /// Gives the distance between two positions, for example a token's length from its start and
    /// end cursors; the arrays are not checked.
    /// </summary>
    public static int operator -(ByteCursor p1, ByteCursor p2) {
        return p1.position - p2.position;
    }
    public ByteCursor Next(int distance) {
        ByteCursor result = new ByteCursor();
        result.data = data;
        result.position = position + distance;
        return result;
    }
    public ByteCursor Clone() {
        ByteCursor result = new ByteCursor();
        result.data = data;
        result.position = position;
        return result;
    }
    public int Remain {
        get {
            return data.Length - position;
        }
    }
    public ByteCursor IndexOf(char value) {
        return IndexOf(System.Convert.ToByte(value));
    }
    public ByteCursor LastIndexOf(char value) {
        return LastIndexOf(System.Convert.ToByte(value));
    }
    /// <summary>
    /// Scans back from the last byte but stops at the current position, so bytes before the cursor
    /// are never matched; returns null when nothing is found.
    /// </summary>
    public ByteCursor LastIndexOf(byte value) {
        ByteCursor result = null;
        for (int index = data.Length - 1; index >= position; index--) {
            if (data[index] == value) {
                result = new ByteCursor();
                result.data = data;
                result.position = index;
                break;
            }
        }
        return result;
    }
    public ByteCursor IndexOf(byte value) {
        int length = 0;
        int index = 0;
        ByteCursor result = null;
        length = data.Length;
        index = position;
        for (; index < length; index++) {
            if (data[index] == value) {
                result = new ByteCursor();
                result.data = data;
                result.position = index;
                break;
            }
        }
        return result;
    }
    /// <summary>
    /// For each byte from the position on, tries every value in turn and returns a new cursor at
    /// the first byte that matches any of them, or null.
    /// </summary>
    public ByteCursor IndexOfAny(byte[] values) {
        int length = 0;
        int valueCount = 0;
        int index = 0;
        int valueIndex = 0;
        ByteCursor result = null;
        length = data.Length;
        valueCount = values.Length;
        index = position;
        for (; index < length; index++) {
            byte current = data[index];
            valueIndex = 0;
            while (valueIndex < valueCount) {
                if (current == values[valueIndex]) {
                    result = new ByteCursor();
                    result.position = index;
                    result.data = data;
                    return result;
                }
                valueIndex++;
            }
        }
        return result;
    }
    public ByteCursor IndexOfAny(string values) {
        byte[] bytes = System.Text.Encoding.Default.GetBytes(values);
        return IndexOfAny(bytes);
    }
    /// <summary>
    /// Returns the start of the next line: a CR LF pair counts as one break, and a lone CR or LF
    /// counts as one too. Returns null when no break follows.
    /// </summary>
    public ByteCursor IndexOfLine() {
        ByteCursor p;
        p = IndexOfAny("\r\n");
        if (p == null) {
            return null;
        }
        if (p.Value == 13) {
            p++;
            if (p.Value == 10) {
                p++;
            }
        } else {
            p++;
        }
        return p;
    }
    public ByteCursor IndexOfLineBreak() {
        return IndexOfAny("\r\n");
    }
    /// <summary>
    /// Hops from break to break until the byte after a break starts another break. For "A\r\n\r\nB"
    /// it stops at index 3, the start of the blank line.
    /// </summary>
    public ByteCursor IndexOfEmptyLine() {
        ByteCursor p = Clone();
        do {
            p = p.IndexOfLineBreak();
            if (p == null) {
                return null;
            }
            if (p.Value == 13) {
                p++;
                if (p.Value == 10) {
                    p++;
                }
            } else {
                p++;
            }
        }
        while (p.Value != 13 && p.Value != 10);
        return p;
    }
    /// <summary>
    /// Repeats the blank-line search, then skips the blank line's own break as well, so for
    /// "A\r\n\r\nB" it returns index 5, where 'B' begins.
    /// </summary>
    public ByteCursor IndexOfEmptyLineEnd() {
        ByteCursor p = Clone();
        do {
            p = p.IndexOfLineBreak();
            if (p == null) {
                return null;
            }
            if (p.Value == 13) {
                p++;
                if (p.Value == 10) {
                    p++;
                }
            } else {
                p++;
            }
        }
        while (p.Value != 13 && p.Value != 10);
        if (p.Value == 13) {
            p++;
            if (p.Value == 10) {
                p++;
            }
        } else {
            p++;
        }
        return p;
    }
    /// <summary>
    /// Remembers each break before skipping it, so the result is the break that ends the last
    /// non-empty line; for "A\r\n\r\nB" that is index 1.
    /// </summary>
    public ByteCursor IndexOfLastLineEnd() {
        ByteCursor p = Clone();
        ByteCursor lineEnd = null;
        do {
            p = p.IndexOfLineBreak();
            if (p == null) {
                return null;
            }
            lineEnd = p.Clone();
            if (p.Value == 13) {
                p++;
                if (p.Value == 10) {
                    p++;
                }
            } else {
                p++;
            }
        }
        while (p.Value != 13 && p.Value != 10);
        return lineEnd;
    }
    public static int Compare(ByteCursor left, string right) {
        ByteCursor other = (ByteCursor)System.Text.Encoding.Default.GetBytes(right);
        return Compare(left, other);
    }
    /// <summary>
    /// Walks both cursors while the bytes match and the left side has more. Equal runs give 0, and
    /// a left run that goes past the end of the right gives -1. When the right is longer, or the
    /// left byte is smaller or equal, it returns 1, so "abb" against "abc" gives 1 and "abd" gives
    /// -1.
    /// </summary>
    public static int Compare(ByteCursor left, ByteCursor right) {
        ByteCursor p = left.Clone();
        ByteCursor q = right.Clone();
        while (p.Value == q.Value && p.HasMore == true) {
            p++;
            q++;
        }
        if (p.Value == q.Value && p.IsEnd == true) {
            return 0;
        }
        if (p.HasMore == true && q.IsEnd == true) {
            return -1;
        }
        if (q.HasMore == true && p.IsEnd == true) {
            return 1;
        }
        if (p.Value <= q.Value) {
            return 1;
        }
        return -1;
    }
    public static int CompareIgnoreCase(ByteCursor left, string right) {
        ByteCursor other = (ByteCursor)System.Text.Encoding.Default.GetBytes(right);
        return CompareIgnoreCase(left, other);
    }
    public static int CompareIgnoreCase(ByteCursor left, ByteCursor right) {
        ByteCursor p = left.Clone();
        ByteCursor q = right.Clone();
        while (p.LowerValue == q.LowerValue && p.HasMore == true) {
            p++;
            q++;
        }
        if (p.LowerValue == q.LowerValue && p.IsEnd == true) {
            return 0;
        }
        if (p.HasMore == true && q.IsEnd == true) {
            return -1;
        }
        if (q.HasMore == true && p.IsEnd == true) {
            return 1;
        }
        if (p.LowerValue <= q.LowerValue) {
            return 1;
        }
        return -1;
    }
    public static int Compare(ByteCursor left, string right, int length) {
        ByteCursor other = (ByteCursor)System.Text.Encoding.Default.GetBytes(right);
        return Compare(left, other, length);
    }
    /// <summary>
    /// Count starts at 1 because the byte at the starting position is the first one compared; a
    /// match reaching count == length gives 0 without checking the bytes after it.
    /// </summary>
    public static int Compare(ByteCursor left, ByteCursor right, int length) {
        ByteCursor p = left.Clone();
        ByteCursor q = right.Clone();
        int count = 1;
        while (p.Value == q.Value && p.HasMore == true && count < length) {
            p++;
            q++;
            count++;
        }
        if (p.Value == q.Value && count == length) {
            return 0;
        }
        // When both sides run out together after at least one step, the runs count as equal even
        // if fewer than length bytes were compared.
        if (p.IsEnd == true && q.IsEnd == true && count > 1) {
            return 0;
        }
        if (p.HasMore == true && q.IsEnd == true) {
            return -1;
        }
        if (q.HasMore == true && p.IsEnd == true) {
            return 1;
        }
        if (p.Value <= q.Value) {
            return 1;
        }
        return -1;
    }
    public static int CompareIgnoreCase(ByteCursor left, string right, int length) {
        ByteCursor other = (ByteCursor)System.Text.Encoding.Default.GetBytes(right);
        return CompareIgnoreCase(left, other, length);
    }
    /// <summary>
    /// Tries the pattern at each position of a copy of the source and returns that copy at the
    /// first match, or null. For "xab" and "ab", position 0 fails on 'x' and position 1 matches
    /// both bytes. The source cursor itself does not move.
    /// </summary>
    public static ByteCursor Find(ByteCursor source, string text) {
        ByteCursor pattern = (ByteCursor)System.Text.Encoding.Default.GetBytes(text);
        ByteCursor p = source.Clone();
        while (p.IsEnd == false) {
            if (Compare(p, pattern, pattern.Remain) == 0) {
                return p;
            }
            p++;
        }
        return null;
    }
    /// <summary>
    /// Uses the same rules as the length-limited Compare, but compares the ASCII-lowercased bytes
    /// so that "HOST" matches "host".
    /// </summary>
    public static int CompareIgnoreCase(ByteCursor left, ByteCursor right, int length) {
        ByteCursor p = left.Clone();
        ByteCursor q = right.Clone();
        int count = 1;
        while (p.LowerValue == q.LowerValue && p.HasMore == true && count < length) {
            p++;
            q++;
            count++;
        }
        if (p.LowerValue == q.LowerValue && count == length) {
            return 0;
        }
        if (p.IsEnd == true && q.IsEnd == true && count > 1) {
            return 0;
        }
        if (p.HasMore == true && q.IsEnd == true) {
            return -1;
        }
        if (q.HasMore == true && p.IsEnd == true) {
            return 1;
        }
        if (p.LowerValue <= q.LowerValue) {
            return 1;
        }
        return -1;
    }
    /// <summary>
    /// Decodes only from the position to the end, so a moved cursor shows just the remaining text.
    /// </summary>
    public override string ToString() {
        return System.Text.Encoding.Default.GetString(data, position, Remain);
    }
    internal void SetValue(byte value) {
        // Writes into the shared array, so every cursor over the same data sees the change.
        data[position] = value;
    }
    public string GetString(int length) {
        // Clamps the length to the bytes that remain, so asking for too many returns just the rest
        // of the data.
        if (data.Length - position < length) {
            length = data.Length - position;
        }
        return System.Text.Encoding.Default.GetString(data, position, length);
    }
}
