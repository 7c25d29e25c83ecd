/// <summary>
/// A growable byte array whose first `length` bytes are valid content, with `buffer` as the backing
/// storage. Every append overload, including the string, single-byte and other-buffer ones, funnels
/// into AppendRange, which calls EnsureCapacity before copying and then advances `length`.
/// Searches, trimming and the whole-buffer ToArray and ToString read only the valid region. Clear
/// keeps the allocated array, while Reset replaces it with a two-byte one.
/// </summary>
internal sealed class ByteBuffer {
    /// <summary>
    /// Count of valid bytes at the front of buffer; bytes beyond it are leftover storage and are
    /// ignored.
    /// </summary>
    private int length;
    internal byte[] buffer = new byte[0];
    public ByteBuffer() {
        length = 0;
        // The field initializer has left buffer empty, so NextCapacity returns 256 here.
        buffer = new byte[NextCapacity()];
    }
    public ByteBuffer(int capacity) {
        length = 0;
        buffer = new byte[capacity];
    }
    public ByteBuffer(byte[] data) {
        if (data == null) {
            Reset();
            return;
        }
        length = data.Length;
        // Capacity is 256 or the data length, whichever is larger; for example, 300 bytes of data
        // gives a 300-byte array.
        buffer = new byte[System.Math.Max(NextCapacity(), length)];
        System.Buffer.BlockCopy(data, 0, buffer, 0, length);
    }
    public ByteBuffer(byte[] data, int offset, int count) {
        if (data == null) {
            Reset();
            return;
        }
        length = count;
        buffer = new byte[System.Math.Max(NextCapacity(), length)];
        System.Buffer.BlockCopy(data, offset, buffer, 0, length);
    }
    ~ByteBuffer() {
        Reset();
    }
    /// <summary>
    /// Walks backward from the last valid byte and stops at the first byte not in the trim set;
    /// only length shrinks. For example, "ab\r\n" trimmed with "\r\n" goes from length 4 to 2.
    /// </summary>
    public void TrimEnd(string trimChars) {
        if (trimChars.Length == 0) {
            return;
        }
        byte[] trimBytes = System.Text.Encoding.Default.GetBytes(trimChars);
        int trimmed = 0;
        for (int index = length - 1; index >= 0; index--) {
            bool found = false;
            for (int i = 0; i < trimBytes.Length; i++) {
                if (buffer[index] == trimBytes[i]) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                break;
            }
            trimmed++;
        }
        length -= trimmed;
    }
    public void AppendString(string text) {
        byte[] data = System.Text.Encoding.Default.GetBytes(text);
        AppendBytes(data);
    }
    public void Clear() {
        length = 0;
    }
    public byte[] ToArray() {
        byte[] result = new byte[length];
        System.Buffer.BlockCopy(buffer, 0, result, 0, length);
        return result;
    }
    /// <summary>
    /// The count is not limited to length, so any bytes up to buffer.Length can be copied; a count
    /// past buffer.Length makes BlockCopy throw.
    /// </summary>
    public byte[] ToArray(int count) {
        byte[] result = new byte[count];
        System.Buffer.BlockCopy(buffer, 0, result, 0, count);
        return result;
    }
    /// <summary>
    /// Grows only when free space is not strictly greater than needed. The new size is (capacity +
    /// needed) doubled while under 10 MiB, otherwise plus 10 MiB; a full 256-byte buffer needing 10
    /// grows to 532. Valid bytes are copied over.
    /// </summary>
    private void EnsureCapacity(int needed) {
        if (buffer.Length - length > needed) {
            return;
        }
        byte[] old = buffer;
        int oldLength = length;
        int size = buffer.Length + needed;
        if (size < 10 * 1024 * 1024) {
            size *= 2;
        } else {
            size += 10 * 1024 * 1024;
        }
        buffer = new byte[size];
        System.Buffer.BlockCopy(old, 0, buffer, 0, oldLength);
        length = oldLength;
    }
    public void AppendBytes(byte[] data) {
        AppendRange(data, 0, data.Length);
    }
    /// <summary>
    /// Copies from index ztnolegv to the end of the source's ztnolegu array.
    /// </summary>
    public void AppendRemaining(zkquxuqw source) {
        AppendRange(source.ztnolegu, source.ztnolegv, source.ztnolegu.Length - source.ztnolegv);
    }
    public void AppendFrom(zkquxuqw source, int count) {
        AppendRange(source.ztnolegu, source.ztnolegv, count);
    }
    public void AppendByte(byte value) {
        byte[] data = new byte[1];
        data[0] = value;
        AppendBytes(data);
    }
    /// <summary>
    /// Capacity must be ensured before BlockCopy writes at offset length, or the copy would run
    /// past the array.
    /// </summary>
    public void AppendRange(byte[] data, int offset, int count) {
        EnsureCapacity(count);
        System.Buffer.BlockCopy(data, offset, buffer, length, count);
        length += count;
    }
    public void AppendBuffer(ByteBuffer other) {
        AppendRange(other.buffer, 0, other.Length);
    }
    public void Reset() {
        length = 0;
        buffer = new byte[2];
    }
    /// <summary>
    /// Returns 256 for an empty array, adds 10 MiB above 10 MiB, and doubles otherwise; it is
    /// called only from constructors.
    /// </summary>
    private int NextCapacity() {
        if (buffer.Length == 0) {
            return 256;
        }
        if (buffer.Length > 10 * 1024 * 1024) {
            return buffer.Length + 10 * 1024 * 1024;
        }
        return buffer.Length * 2;
    }
    public int Length {
        get {
            return length;
        }
    }
    /// <summary>
    /// The text is encoded as ASCII before the byte search.
    /// </summary>
    public int IndexOf(string text) {
        byte[] pattern = System.Text.Encoding.ASCII.GetBytes(text);
        return IndexOf(pattern);
    }
    public int IndexOf(byte value) {
        int index = 0;
        for ( ; index < length; index++) {
            if (buffer[index] == value) {
                return index;
            }
        }
        return -1;
    }
    public int IndexOf(char value) {
        return IndexOf((byte)value);
    }
    /// <summary>
    /// Compares forward from each start and returns -1 as soon as fewer than pattern.Length bytes
    /// remain. Searching "abcab" for "ab" returns 0.
    /// </summary>
    public int IndexOf(byte[] pattern) {
        if (pattern == null) {
            return -1;
        }
        if (pattern.Length == 0) {
            return -1;
        }
        if (length < pattern.Length) {
            return -1;
        }
        int start = 0;
        int position, matched;
        for ( ; start < length; start++) {
            position = start;
            matched = 0;
            if (length - position >= pattern.Length) {
                for ( ; position < length && matched < pattern.Length && buffer[position] == pattern[matched]; position++, matched++) {
                }
            } else {
                return -1;
            }
            if (matched == pattern.Length) {
                return start;
            }
        }
        return -1;
    }
    public int LastIndexOf(string text) {
        byte[] pattern = System.Text.Encoding.ASCII.GetBytes(text);
        return LastIndexOf(pattern);
    }
    /// <summary>
    /// Tries starts from the last byte backward; the inner loop stops at length, so a start too
    /// close to the end cannot match. Searching "abcab" for "ab" returns 3.
    /// </summary>
    public int LastIndexOf(byte[] pattern) {
        if (pattern == null) {
            return -1;
        }
        if (pattern.Length == 0) {
            return -1;
        }
        for (int start = length - 1; start >= 0; start--) {
            int position = start;
            int matched = 0;
            for ( ; position < length && matched < pattern.Length && buffer[position] == pattern[matched]; position++, matched++) {
            }
            if (matched == pattern.Length) {
                return start;
            }
        }
        return -1;
    }
    /// <summary>
    /// The cast keeps only the low 8 bits of the char.
    /// </summary>
    public int LastIndexOf(char value) {
        return LastIndexOf((byte)value);
    }
    public int LastIndexOf(byte value) {
        for (int index = length - 1; index >= 0; index--) {
            if (buffer[index] == value) {
                return index;
            }
        }
        return -1;
    }
    /// <summary>
    /// Decodes only the valid region with Encoding.Default, the same encoding AppendString uses.
    /// </summary>
    public override string ToString() {
        return System.Text.Encoding.Default.GetString(buffer, 0, length);
    }
}
