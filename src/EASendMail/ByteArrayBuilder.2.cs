/*
 * A growable byte buffer that appends bytes, strings and segments at the end and can search, trim
 * and copy out what it holds. Only the first `size` bytes of `buffer` count as content, and
 * `Length`, the searches, `ToString` and `ToArray()` all stop at that count. Appending grows
 * `buffer` through `EnsureCapacity` before copying. `Clear` and `TrimEnd` only lower the count and
 * leave the buffer in place, while `Release` swaps in an empty array.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal sealed class ByteArrayBuilder
    {

        // Our data object, a byte array
        internal byte[] buffer = new byte[0];

        // Current size
        private int size;

        public ByteArrayBuilder() // constructor
        {
            size = 0;
            // `buffer` is still the zero-length array from its initializer here, so `NextCapacity`
            // returns 256.
            buffer = new byte[NextCapacity()];
        }

        public ByteArrayBuilder(int initcap)
        {
            size = 0;
            buffer = new byte[initcap];
        }

        public ByteArrayBuilder(byte[] s)
        {
            if (s == null)
            {
                Release();
                return;
            }
            size = s.Length;
            // The copy gets at least 256 bytes of room, or exactly its length if that is larger,
            // so a 1000-byte input gets a 1000-byte buffer.
            buffer = new byte[Math.Max(NextCapacity(), size)];
            System.Buffer.BlockCopy(s, 0, buffer, 0, size);
        }

        public ByteArrayBuilder(byte[] byteArray, int start, int len)
        {
            if (byteArray == null)
            {
                Release();
                return;
            }
            size = len;
            buffer = new byte[Math.Max(NextCapacity(), size)];
            System.Buffer.BlockCopy(byteArray, start, buffer, 0, size);
        }

        ~ByteArrayBuilder()
        {
            Release();
        }

        /// <summary>
        /// Removes trailing bytes that appear anywhere in the encoded set, not a trailing copy of
        /// `s`: with content "abc\r\n" and `s` "\r\n", two bytes go and `Length` becomes 3. The
        /// bytes stay in `buffer`.
        /// </summary>
        public void TrimEnd(string s)
        {
            int i;
            bool found;
            int trimmed = 0;

            if (s.Length == 0)
                return;

            byte[] cs = System.Text.Encoding.Default.GetBytes(s);

            /* Strip trailing bytes that occur in the given set */
            for (i = size - 1; i >= 0; i--)
            {
                found = false;

                for (int j = 0; j < cs.Length; j++)
                {
                    if (buffer[i] == cs[j])
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    break;

                trimmed++;
            }

            size -= trimmed;
        }

        public void Append(string s)
        {
            byte[] cs = System.Text.Encoding.Default.GetBytes(s);
            Append(cs);
        }

        public void Clear()
        {
            // Keeps the allocated buffer so it can be refilled without reallocating.
            size = 0;
        }

        public byte[] ToArray()
        {
            byte[] b = new byte[size];
            System.Buffer.BlockCopy(buffer, 0, b, 0, size);
            return b;
        }

        public byte[] ToArray(int n)
        {
            // `n` is checked by `BlockCopy` against the buffer's capacity, not against `Length`.
            byte[] b = new byte[n];
            System.Buffer.BlockCopy(buffer, 0, b, 0, n);
            return b;
        }

        private void EnsureCapacity(int n)
        {
            // Grows only when the free space is no larger than `n`. With capacity 256, size 250
            // and n 10: 6 <= 10, so newcap is 266, doubled to 532 because it is under 10 MB.
            if (buffer.Length - size <= n)
            {
                byte[] old = buffer;
                int oldlen = size;

                int newcap = buffer.Length + n;
                // Below 10 MB the new capacity doubles; above it, growth is a fixed 10 MB on top.
                if (newcap < 10485760)
                    newcap = 2 * newcap;
                else
                    newcap += 10485760;

                buffer = new byte[newcap];
                // Only the `oldlen` bytes that count are copied; the rest of the new array starts
                // at zero.
                System.Buffer.BlockCopy(old, 0, buffer, 0, oldlen);
                size = oldlen;
            }
        }

        public void Append(byte[] s)
        {
            Append(s, 0, s.Length);
        }

        public void Append(ByteSegment s)
        {
            Append(s.Data, s.Offset, s.Data.Length - s.Offset);
        }

        public void Append(ByteSegment s, int offset)
        {
            Append(s.Data, s.Offset, offset);
        }

        public void Append(byte b)
        {
            byte[] s = new byte[1];
            s[0] = b;

            Append(s);
        }

        /// <summary>
        /// `EnsureCapacity` must run first so the copy at offset `size` has room for `len` bytes.
        /// </summary>
        public void Append(byte[] s, int offset, int len)
        {
            EnsureCapacity(len);
            System.Buffer.BlockCopy(s, offset, buffer, size, len);
            size += len;
        }

        public void Append(ByteArrayBuilder s)
        {
            Append(s.buffer, 0, s.Length);
        }

        public void Release()
        {
            size = 0;
            buffer = new byte[0];
        }

        private int NextCapacity()
        {
            if (buffer.Length == 0)
                return 256;
            if (buffer.Length > 10485760) // 10 MB
                return buffer.Length + 10485760;

            return 2 * buffer.Length;
        }

        public int Length
        {
            get { return size; }
        }

        public int IndexOf(string s)
        {
            // Uses ASCII here while `Append(string)` and `ToString` use `Encoding.Default`, so
            // non-ASCII text may encode differently between appending and searching.
            byte[] bs = System.Text.Encoding.ASCII.GetBytes(s);

            return IndexOf(bs);
        }

        public int IndexOf(byte b)
        {
            for (int i = 0; i < size; i++)
            {
                if (buffer[i] == b)
                {
                    return i;
                }
            }

            return -1;
        }

        public int IndexOf(char c)
        {
            // The cast keeps only the low 8 bits of the char.
            return IndexOf((byte)c);
        }

        public int IndexOf(byte[] s)
        {
            int k;
            if (s == null)
                return -1;

            if (s.Length == 0)
                return -1;

            if (size < s.Length)
                return -1;

            for (int j = 0; j < size; j++)
            {
                int i = j;

                // The inner loop stops at `size`, so a match that would run past the end leaves
                // `k` short of `s.Length` and is not counted.
                for (k = 0; i < size && k < s.Length; i++, k++)
                    if (buffer[i] != s[k])
                        break;
                if (k == s.Length)
                    return j;
            }

            return -1;
        }

        public int LastIndexOf(string s)
        {
            byte[] bs = System.Text.Encoding.ASCII.GetBytes(s);
            return LastIndexOf(bs);
        }

        public int LastIndexOf(byte[] s)
        {
            int i, j;
            if (s == null)
                return -1;
            if (s.Length == 0)
                return -1;

            // Scans start positions from the end, so the first full match found is the rightmost
            // one; starts too close to the end fail because `k` hits `size` first.
            for (i = size - 1; i >= 0; i--)
            {
                int k = i;
                for (j = 0; k < size && j < s.Length; k++, j++)
                {
                    if (buffer[k] != s[j])
                        break;
                }
                if (j == s.Length)
                    return i;
            }
            return -1;
        }

        public int LastIndexOf(char c)
        {
            return LastIndexOf((byte)c);
        }

        public int LastIndexOf(byte b)
        {
            for (int i = size - 1; i >= 0; i--)
            {
                if (buffer[i] == b)
                    return i;
            }

            return -1;
        }

        public override string ToString()
        {
            // Decodes only the first `size` bytes with `Encoding.Default`.
            return System.Text.Encoding.Default.GetString(buffer, 0, size);
        }

    }

}
