/*
 * A growable byte array that keeps a backing array larger than its content plus a count of the
 * bytes in use. Appends copy into the spare room, and when that runs short they allocate a larger
 * array and copy the used part across. Strings come in through the platform default encoding and
 * ToString decodes with the same one, while the string searches encode with ASCII. Clear, TrimEnd
 * and the searches only read or lower the count, so bytes past Length are leftovers and are not
 * content.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal sealed class ByteBuffer
    {
        /// <summary>
        /// Number of bytes in use; positions from here to buffer.Length are free room for the next
        /// append.
        /// </summary>
        int count;

        /// <summary>
        /// Other code in the assembly can read this array directly; only its first count bytes are
        /// content. It starts empty, so NextCapacity returns 256 when a constructor first calls it.
        /// </summary>
        internal byte[] buffer = new byte[0];

        public ByteBuffer()
        {
            count = 0;
            buffer = new byte[NextCapacity()];
        }
        public ByteBuffer(int capacity)
        {
            count = 0;
            buffer = new byte[capacity];
        }
        public ByteBuffer(byte[] data)
        {
            if(data==null)
            {
                // A null source gives an empty buffer backed by the small array that Release
                // installs.
                Release();
            }
            else
            {
                count = data.Length;
                // NextCapacity sees the empty starting array and returns 256. A 100-byte input
                // therefore gets 256 bytes of room, while a 1000-byte input gets exactly 1000.
                buffer = new byte[Math.Max(NextCapacity(), count)];
                System.Buffer.BlockCopy(data, 0, buffer, 0, count);
            }
        }
        public ByteBuffer(byte[] data, int offset, int length)
        {
            if(data==null)
            {
                Release();
            }
            else
            {
                count = length;
                buffer = new byte[Math.Max(NextCapacity(), count)];
                System.Buffer.BlockCopy(data, offset, buffer, 0, count);
            }
        }
        ~ByteBuffer()
        {
            Release();
        }
        /// <summary>
        /// Removes trailing bytes that match any byte of chars, encoded with the default encoding.
        /// Only count shrinks; the array is left as it is.
        /// </summary>
        public void TrimEnd(string chars)
        {
            if(chars.Length == 0)
            {
                return;
            }
            byte[] bytes = System.Text.Encoding.Default.GetBytes(chars);
            int trimmed = 0;
            // Example: content "abc\r\n" trimmed with "\r\n" matches '\n' and then '\r', stops at
            // 'c', and count drops from 5 to 3.
            for(int i = count - 1; i >= 0; i--)
            {
                bool found = false;
                for(int j = 0; j < bytes.Length; j++)
                {
                    if(buffer[i] == bytes[j])
                    {
                        found = true;
                        break;
                    }
                }
                if(!found)
                {
                    break;
                }
                trimmed++;
            }
            count -= trimmed;
        }
        public void Append(string text)
        {
            byte[] bytes = System.Text.Encoding.Default.GetBytes(text);
            Append(bytes);
        }
        /// <summary>
        /// Keeps the allocated array for reuse, unlike Release.
        /// </summary>
        public void Clear()
        {
            count = 0;
        }
        public byte[] ToArray()
        {
            byte[] result = new byte[count];
            System.Buffer.BlockCopy(buffer, 0, result, 0, count);
            return result;
        }
        public byte[] ToArray(int length)
        {
            byte[] result = new byte[length];
            System.Buffer.BlockCopy(buffer, 0, result, 0, length);
            return result;
        }
        /// <summary>
        /// Grows the array only when the free room is not more than length. The used bytes are
        /// copied across and count is kept.
        /// </summary>
        void EnsureCapacity(int length)
        {
            if(buffer.Length - count > length)
            {
                return;
            }

            byte[] oldBuffer = buffer;

            int oldCount = count;

            // Example: a 256-byte array holding 250 bytes, asked for 10 more, has 6 free, so it
            // grows to (256+10)*2 = 532. Once the sum reaches 10 MiB, growth adds a fixed 10 MiB
            // instead of doubling.
            int newSize = buffer.Length + length;
            if(newSize < 10 * 1024 * 1024)
            {
                newSize = newSize * 2;
            }
            else
            {
                newSize += 10 * 1024 * 1024;
            }

            buffer = new byte[newSize];

            System.Buffer.BlockCopy(oldBuffer, 0, buffer, 0, oldCount);
            count = oldCount;
        }
        public void Append(byte[] data)
        {
            Append(data, 0, data.Length);
        }
        public void Append(zdblaaze data)
        {
            // Appends the zaeplhqq array from index zaeplhqr through to its end.
            Append(data.zaeplhqq, data.zaeplhqr, data.zaeplhqq.Length - data.zaeplhqr);
        }
        public void Append(zdblaaze data, int length)
        {
            Append(data.zaeplhqq, data.zaeplhqr, length);
        }
        public void Append(byte value)
        {
            byte[] single = new byte[1];
            single[0] = value;
            Append(single);
        }
        /// <summary>
        /// Every append overload ends here: it makes room first, copies to the current end, then
        /// advances count.
        /// </summary>
        public void Append(byte[] data, int offset, int length)
        {
            EnsureCapacity(length);
            System.Buffer.BlockCopy(data, offset, buffer, count, length);
            count += length;
        }
        public void Append(ByteBuffer other)
        {
            // Copies only the other buffer's first Length bytes, not its whole backing array.
            Append(other.buffer, 0, other.Length);
        }
        /// <summary>
        /// Drops the current array for a fresh two-byte one, releasing a large allocation; the
        /// finalizer does the same.
        /// </summary>
        public void Release()
        {
            count = 0;
            buffer = null;
            buffer = new byte[2];
        }
        /// <summary>
        /// Doubles the current size, adds 10 MiB above that size, and uses 256 for an empty array.
        /// </summary>
        int NextCapacity()
        {
            if(buffer.Length == 0)
            {
                return 256;
            }
            if(buffer.Length > 10 * 1024 * 1024)
            {
                return buffer.Length + 10 * 1024 * 1024;
            }
            return buffer.Length * 2;
        }

        public int Length
        {
            get
            {
                return count;
            }
        }

        public int IndexOf(string text)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
            return IndexOf(bytes);
        }
        public int IndexOf(byte value)
        {
            for(int i = 0; i < count; i++)
            {
                if(buffer[i] == value)
                {
                    return i;
                }
            }

            return -1;
        }
        /// <summary>
        /// The cast keeps only the low eight bits of the char.
        /// </summary>
        public int IndexOf(char value)
        {
            return IndexOf((byte)value);
        }
        /// <summary>
        /// A plain forward scan that tries the pattern at each start position in turn. It returns
        /// -1 for a null or empty pattern.
        /// </summary>
        public int IndexOf(byte[] pattern)
        {
            if(pattern == null)
            {
                return -1;
            }
            if(pattern.Length == 0)
            {
                return -1;
            }
            if(count < pattern.Length)
            {
                return -1;
            }

            for(int i = 0; i < count; i++)
            {
                int j = i;
                int k = 0;
                // Stops once the pattern can no longer fit. Example: with count 5 and a 3-byte
                // pattern, start positions 0 to 2 are tried, and at 3 only 2 bytes remain.
                if(count - j < pattern.Length)
                {
                    return -1;
                }
                while((j < count) && (k < pattern.Length) && (buffer[j] == pattern[k]))
                {
                    j++;
                    k++;
                }

                if(k == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
        public int LastIndexOf(string text)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
            return LastIndexOf(bytes);
        }
        public int LastIndexOf(byte[] pattern)
        {
            if(pattern == null)
            {
                return -1;
            }
            if(pattern.Length == 0)
            {
                return -1;
            }

            // Scans start positions from the end; the inner loop stops at count, so a hit must fit
            // entirely within the content.
            for(int i = count - 1; i >= 0; i--)
            {
                int j = i;
                int k = 0;
                while((j < count) && (k < pattern.Length) && (buffer[j] == pattern[k]))
                {
                    j++;
                    k++;
                }

                if(k == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
        public int LastIndexOf(char value)
        {
            return LastIndexOf((byte)value);
        }
        public int LastIndexOf(byte value)
        {
            for(int i = count - 1; i >= 0; i--)
            {
                if(buffer[i] == value)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Decodes only the first count bytes, with the same default encoding that Append(string)
        /// uses.
        /// </summary>
        public override string ToString()
        {
            return System.Text.Encoding.Default.GetString(buffer, 0, count);
        }
    }
}
