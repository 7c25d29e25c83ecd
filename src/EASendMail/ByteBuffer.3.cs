/*
 * A growable byte array that keeps a used length apart from its backing array, for gathering bytes
 * and text and then searching or trimming them. Every append goes through EnsureCapacity, which
 * copies the used prefix into a larger array. Clear only resets the length, so the array is
 * reused, while Release swaps in a two-byte array. Append, TrimEnd and ToString use the default
 * encoding, but the string searches use ASCII.
 */
using System;

namespace EASendMail
{
    internal sealed class ByteBuffer
    {
        /// <summary>
        /// Count of valid bytes at the start of buffer; bytes past it are stale and are ignored by
        /// every read.
        /// </summary>
        private int length;
        internal byte[] buffer = new byte[0];
        public ByteBuffer() { length = 0; buffer = new byte[GetNextCapacity()]; }
        public ByteBuffer(int capacity) { length = 0; buffer = new byte[capacity]; }
        /// <summary>
        /// The field initializer leaves buffer empty, so GetNextCapacity returns 256 and 300 bytes
        /// of data get a 300-byte array. Null data gives an empty buffer.
        /// </summary>
        public ByteBuffer(byte[] data) { if (data == null) { Release(); return; } length = data.Length; buffer = new byte[Math.Max(GetNextCapacity(), length)]; Buffer.BlockCopy(data, 0, buffer, 0, length); }
        public ByteBuffer(byte[] data, int offset, int count) { if (data == null) { Release(); return; } length = count; buffer = new byte[Math.Max(GetNextCapacity(), length)]; Buffer.BlockCopy(data, offset, buffer, 0, length); }
        ~ByteBuffer() { Release(); }
        /// <summary>
        /// Walks back from the end and drops each byte found in the encoded set, stopping at the
        /// first byte not in it. For example, "ab\r\n" trimmed with "\r\n" leaves length 2.
        /// </summary>
        public void TrimEnd(string chars) { if (chars.Length == 0) { return; } byte[] set = System.Text.Encoding.Default.GetBytes(chars); int count = 0; for (int i = length - 1; i >= 0; i--) { Boolean found = false; for (int j = 0; j < set.Length; j++) { if (buffer[i] == set[j]) { found = true; break; } } if (!found) break; count++; } length -= count; }
        public void Append(string text) { byte[] data = System.Text.Encoding.Default.GetBytes(text); Append(data); }
        public void Clear() { length = 0; }
        public byte[] ToArray() { byte[] result = new byte[length]; Buffer.BlockCopy(buffer, 0, result, 0, length); return result; }
        /// <summary>
        /// Copies the first count bytes and does not check count against length.
        /// </summary>
        public byte[] ToArray(int count) { byte[] result = new byte[count]; Buffer.BlockCopy(buffer, 0, result, 0, count); return result; }
        /// <summary>
        /// Free space must exceed needed, so an exact fit still grows. For example, with a 256-byte
        /// array, length 250 and needed 10, 266 is doubled to 532. From 10 MB upward the array
        /// grows by 10 MB instead.
        /// </summary>
        private void EnsureCapacity(int needed) { if (buffer.Length - length > needed) return; byte[] old = buffer; int oldLength = length; int size = buffer.Length + needed; if (size < 1024 * 1024 * 10) size *= 2; else size += 1024 * 1024 * 10; buffer = new byte[size]; Buffer.BlockCopy(old, 0, buffer, 0, oldLength); length = oldLength; }
        public void Append(byte[] data) { Append(data, 0, data.Length); }
        /// <summary>
        /// Appends data.zkkowave from index data.zkkowavf through the end of that array.
        /// </summary>
        public void Append(zpjohfjd data) { Append(data.zkkowave, data.zkkowavf, data.zkkowave.Length - data.zkkowavf); }
        public void Append(zpjohfjd data, int count) { Append(data.zkkowave, data.zkkowavf, count); }
        public void Append(byte value) { byte[] data = new byte[1]; data[0] = value; Append(data); }
        public void Append(byte[] data, int offset, int count) { EnsureCapacity(count); Buffer.BlockCopy(data, offset, buffer, length, count); length += count; }
        public void Append(ByteBuffer other) { Append(other.buffer, 0, other.Length); }
        public void Release() { length = 0; buffer = new byte[2]; }
        private int GetNextCapacity() { if (buffer.Length == 0) return 256; if (buffer.Length > 1024 * 1024 * 10) return buffer.Length + 1024 * 1024 * 10; return buffer.Length * 2; }
        public int Length { get { return length; } }
        public int IndexOf(string text) { byte[] pattern = System.Text.Encoding.ASCII.GetBytes(text); return IndexOf(pattern); }
        public int IndexOf(byte value) { for (int i = 0; i < length; i++) { if (buffer[i] == value) return i; } return -1; }
        public int IndexOf(char value) { return IndexOf((byte)value); }
        /// <summary>
        /// Naive scan from each start; the inner loop stops at length, so a match running past the
        /// end fails.
        /// </summary>
        public int IndexOf(byte[] pattern) { if (pattern == null) return -1; if (pattern.Length == 0) return -1; if (length < pattern.Length) return -1; for (int i = 0; i < length; i++) { int pos = i; int matched; for (matched = 0; pos < length && matched < pattern.Length && buffer[pos] == pattern[matched]; pos++, matched++) { } if (matched == pattern.Length) return i; } return -1; }
        public int LastIndexOf(string text) { byte[] pattern = System.Text.Encoding.ASCII.GetBytes(text); return LastIndexOf(pattern); }
        /// <summary>
        /// Tries start positions from the end, so it returns the rightmost full match.
        /// </summary>
        public int LastIndexOf(byte[] pattern) { if (pattern == null) return -1; if (pattern.Length == 0) return -1; for (int i = this.length - 1; i >= 0; i--) { int pos = i; int matched; for (matched = 0; pos < this.length && matched < pattern.Length && this.buffer[pos] == pattern[matched]; pos++, matched++) { } if (matched == pattern.Length) return i; } return -1; }
        /// <summary>
        /// The cast keeps only the low 8 bits of the char.
        /// </summary>
        public int LastIndexOf(char value) { return LastIndexOf((byte)value); }
        public int LastIndexOf(byte value) { for (int i = this.length - 1; i >= 0; i--) { if (this.buffer[i] == value) { return i; } } return -1; }
        public override string ToString() { return System.Text.Encoding.Default.GetString(this.buffer, 0, this.length); }
    }
}
