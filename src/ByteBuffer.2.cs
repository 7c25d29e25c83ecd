/*
 * A growable byte buffer: bytes are appended into an over-allocated array while length counts how
 * many are in use, and searches, trims and conversions look only at that prefix. Every append path
 * ends in Append(byte[], int, int), which calls EnsureCapacity before copying. Clear and TrimEnd
 * only lower the count and keep the array. Text enters through Encoding.Default, while the string
 * search overloads encode with ASCII.
 */
using System;
using System.Text;

internal sealed class ByteBuffer {
        private int length;
        /// <summary>
        /// Starts empty so that NextCapacity, called from the constructors, sees a zero-length
        /// array and returns 256.
        /// </summary>
        internal byte[] buffer = new byte[0];
        public ByteBuffer()
        {
            this.length = 0;
            this.buffer = new byte[this.NextCapacity()];
        }
        public ByteBuffer(int capacity)
        {
            this.length = 0;
            this.buffer = new byte[capacity];
        }
        public ByteBuffer(byte[] data)
        {
            if (data == null)
            {
                this.Reset();
                return;
            }
            this.length = data.Length;
            // Capacity is the larger of 256 and the input size, e.g. a 1000-byte input gets a
            // 1000-byte array and a 10-byte input gets 256.
            this.buffer = new byte[Math.Max(this.NextCapacity(), this.length)];
            Buffer.BlockCopy(data, 0, this.buffer, 0, this.length);
        }
        public ByteBuffer(byte[] data, int offset, int count)
        {
            if (data == null)
            {
                this.Reset();
                return;
            }
            // Offset and count are not checked here; Buffer.BlockCopy throws if offset plus count
            // runs past the end of data.
            this.length = count;
            this.buffer = new byte[Math.Max(this.NextCapacity(), this.length)];
            Buffer.BlockCopy(data, offset, this.buffer, 0, this.length);
        }
        ~ByteBuffer()
        {
            this.Reset();
        }
        /// <summary>
        /// Walks back from the last used byte and drops each byte equal to any byte of chars,
        /// stopping at the first byte that is not in the set; only length shrinks. For content "ab
        /// \r\n" with chars " \r\n", three bytes go and length drops from 5 to 2.
        /// </summary>
        public void TrimEnd(string chars)
        {
            if (chars.Length == 0)
            {
                return;
            }
            byte[] array = Encoding.Default.GetBytes(chars);
            int trimmed = 0;
            int index = this.length - 1;
            while (index >= 0)
            {
                bool found = false;
                int charIndex = 0;
                while (charIndex < array.Length)
                {
                    if (this.buffer[index] == array[charIndex])
                    {
                        found = true;
                        break;
                    }
                    charIndex++;
                }
                if (!found)
                {
                    break;
                }
                trimmed++;
                index--;
            }
            this.length -= trimmed;
        }
        public void AppendText(string text)
        {
            byte[] array = Encoding.Default.GetBytes(text);
            this.Append(array);
        }
        public void Clear()
        {
            // The array is kept, so later appends reuse its capacity.
            this.length = 0;
        }
        public byte[] ToArray()
        {
            byte[] array = new byte[this.length];
            Buffer.BlockCopy(this.buffer, 0, array, 0, this.length);
            return array;
        }
        public byte[] ToArray(int count)
        {
            // Copies the first count bytes of the array without comparing count to Length.
            byte[] array = new byte[count];
            Buffer.BlockCopy(this.buffer, 0, array, 0, count);
            return array;
        }
        /// <summary>
        /// Returns only when free space strictly exceeds count, so filling the array exactly still
        /// grows it. New size is capacity plus count, doubled below 10485760 or raised by 10485760
        /// above it; e.g. capacity 256, length 250, count 10 gives (256 + 10) * 2 = 532.
        /// </summary>
        private void EnsureCapacity(int count)
        {
            if (this.buffer.Length - this.length > count)
            {
                return;
            }
            byte[] array = this.buffer;
            int oldLength = this.length;
            int newCapacity = this.buffer.Length + count;
            if (newCapacity < 10485760)
            {
                newCapacity *= 2;
            }
            else
            {
                newCapacity += 10485760;
            }
            this.buffer = new byte[newCapacity];
            Buffer.BlockCopy(array, 0, this.buffer, 0, oldLength);
            this.length = oldLength;
        }
        public void Append(byte[] data)
        {
            this.Append(data, 0, data.Length);
        }
        public void Append(zgbybykc segment)
        {
            // Copies segment.zqtrrkhw from index segment.zqtrrkhx through the end of that array.
            this.Append(segment.zqtrrkhw, segment.zqtrrkhx, segment.zqtrrkhw.Length - segment.zqtrrkhx);
        }
        public void Append(zgbybykc segment, int count)
        {
            this.Append(segment.zqtrrkhw, segment.zqtrrkhx, count);
        }
        public void Append(byte value)
        {
            byte[] array = new byte[1];
            array[0] = value;
            this.Append(array);
        }
        public void Append(byte[] data, int offset, int count)
        {
            // Must run before the copy, because the copy writes at index length and needs count
            // free bytes there.
            this.EnsureCapacity(count);
            Buffer.BlockCopy(data, offset, this.buffer, this.length, count);
            this.length += count;
        }
        public void Append(ByteBuffer other)
        {
            // Takes only the other buffer's used bytes, not its spare capacity.
            this.Append(other.buffer, 0, other.Length);
        }
        /// <summary>
        /// Leaves length at 0 over a two-byte zeroed array, so a buffer built from null input is
        /// empty.
        /// </summary>
        public void Reset()
        {
            this.length = 0;
            this.buffer = new byte[2];
        }
        /// <summary>
        /// In the constructors the array is still empty, so this yields 256 there; otherwise it
        /// doubles up to 10485760 and adds 10485760 beyond that.
        /// </summary>
        private int NextCapacity()
        {
            if (this.buffer.Length == 0)
            {
                return 256;
            }
            if (this.buffer.Length > 10485760)
            {
                return this.buffer.Length + 10485760;
            }
            return this.buffer.Length * 2;
        }
        public int Length
        {
            get
            {
                return this.length;
            }
        }

        public int IndexOf(string value)
        {
            // Characters outside ASCII are encoded by Encoding.ASCII's replacement, so they match
            // whatever byte that produces.
            byte[] byteArray = Encoding.ASCII.GetBytes(value);
            return IndexOf(byteArray);
        }

        public int IndexOf(byte value)
        {
            for (int index = 0; index < this.length; ++index)
            {
                if ((int)this.buffer[index] == (int)value)
                    return index;
            }
            return -1;
        }

        public int IndexOf(char value)
        {
            return this.IndexOf((byte)value);
        }
        /// <summary>
        /// Tries each start position in turn and compares forward byte by byte, returning the first
        /// start where all bytes match; null, empty or longer-than-content patterns give -1. In
        /// "abcabc", searching "ca" returns 2.
        /// </summary>
        public int IndexOf(byte[] value)
        {
            if (value == null)
            {
                return -1;
            }
            if (value.Length == 0)
            {
                return -1;
            }
            if (this.length < value.Length)
            {
                return -1;
            }
            int start = 0;
            while (start < this.length)
            {
                int endIndex = start;
                int matched = 0;
                while ((endIndex < this.length) && (matched < value.Length))
                {
                    if (this.buffer[endIndex] != value[matched])
                        break;
                    endIndex++;
                    matched++;
                }
                if (matched == value.Length)
                {
                    return start;
                }
                start++;
            }
            return -1;
        }
        public int LastIndexOf(string value)
        {
            byte[] byteArray = Encoding.ASCII.GetBytes(value);
            return LastIndexOf(byteArray);
        }

        public int LastIndexOf(byte[] value)
        {
            if (value == null)
            {
                return -1;
            }
            if (value.Length == 0)
            {
                return -1;
            }
            // Scans start positions from the end backward; starts too close to the end stop at
            // length before the whole pattern is matched and are skipped. In "abcabc", searching
            // "ab" returns 3.
            for (int index = this.length - 1; index >= 0; --index)
            {
                int startIndex = index;
                int matched = 0;
                while ((startIndex < this.length) && (matched < value.Length))
                {
                    if (this.buffer[startIndex] != value[matched])
                        break;
                    startIndex++;
                    matched++;
                }
                if (matched == value.Length)
                    return index;
            }
            return -1;
        }
        public int LastIndexOf(char value)
        {
            // The cast keeps only the low 8 bits of the char.
            return this.LastIndexOf((byte)value);
        }

        public int LastIndexOf(byte value)
        {
            for (int index = this.length - 1; index >= 0; --index)
            {
                if ((int)this.buffer[index] == (int)value)
                    return index;
            }
            return -1;
        }

        public override string ToString()
        {
            // Decodes only the used prefix, with the same Encoding.Default that AppendText and
            // TrimEnd use.
            return Encoding.Default.GetString(this.buffer, 0, this.length);
        }
    }
