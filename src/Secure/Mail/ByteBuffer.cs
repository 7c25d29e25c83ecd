/*
 * Growable byte buffer: Data is the backing array, whose length is the capacity, while _length
 * counts the bytes in use, so appends, searches, copies and decoding work on Data[0.._length) only
 * (ToArray(len) is the exception). Every append funnels into AppendBytes, which calls
 * EnsureCapacity first to reallocate and copy when free space is short. Clear and TrimEnd only
 * lower _length and keep the array, while Release swaps in a new two-byte array. Text goes in and
 * out through Encoding.Default, but the text search methods encode their pattern with ASCII.
 */
using System;
using System.Text;
using System.Security.Cryptography;
namespace Secure.Mail
{
    internal sealed class ByteBuffer
    {
        /// <summary>
        /// Number of valid bytes at the front of Data; growth and copying keep it at most
        /// Data.Length.
        /// </summary>
        private int _length = 0;
        /// <summary>
        /// The initializer runs before every constructor body, so NextCapacity sees an empty array
        /// when a constructor calls it.
        /// </summary>
        internal byte[] Data = new byte[0];

        public ByteBuffer()
            : base()
        {
            _length = 0;
            // Data is still the empty initializer array here, so the buffer starts with 256 bytes.
            Data = new byte[NextCapacity()];
        }

        public ByteBuffer(int len)
            : base()
        {
            _length = 0;
            Data = new byte[len];
        }

        public ByteBuffer(byte[] data)
            : base()
        {
            // A null source leaves an empty buffer holding a two-byte array, via Release.
            if (data == null)
            {
                Release();
                return;
            }

            _length = data.Length;
            // Capacity is the larger of 256 and the source length, so a 1000-byte source gets a
            // full 1000-byte array and the next append grows it.
            Data = new byte[Math.Max(NextCapacity(), _length)];
            System.Buffer.BlockCopy(data, 0, Data, 0, _length);
        }

        public ByteBuffer(byte[] data, int offset, int len)
            : base()
        {
            if (data == null)
            {
                Release();
                return;
            }

            // offset and len are not checked here; BlockCopy throws if they run past data.
            _length = len;
            Data = new byte[Math.Max(NextCapacity(), _length)];
            System.Buffer.BlockCopy(data, offset, Data, 0, _length);
        }

        ~ByteBuffer()
        {
            Release();
        }

        /// <summary>
        /// Text is a set of byte values, not a suffix: the trailing run of bytes that appear
        /// anywhere in it is dropped. For example, "abc\r\n" trimmed with "\n\r" leaves length 3.
        /// </summary>
        public void TrimEnd(string text)
        {
            // An empty set trims nothing.
            if (text.Length == 0)
            {
                return;
            }

            byte[] paramGetBytes = System.Text.Encoding.Default.GetBytes(text);
            int trimmed = 0;

            for (int i = _length - 1; i >= 0; i--)
            {
                bool isMatched = false;
                for (int j = 0; j < paramGetBytes.Length; j++)
                {
                    if (Data[i] == paramGetBytes[j])
                    {
                        isMatched = true;
                        break;
                    }
                }
                if (!isMatched)
                {
                    break;
                }
                trimmed++;
            }

            // Only the logical length shrinks; the trimmed bytes stay in Data.
            _length -= trimmed;
        }

        public void AppendText(string text)
        {
            byte[] paramGetBytes = System.Text.Encoding.Default.GetBytes(text);
            AppendBytes(paramGetBytes);
        }

        /// <summary>
        /// Keeps the current array and its capacity.
        /// </summary>
        public void Clear()
        {
            _length = 0;
        }

        public byte[] ToArray()
        {
            byte[] newBuffer = new byte[_length];
            System.Buffer.BlockCopy(Data, 0, newBuffer, 0, _length);
            return newBuffer;
        }

        /// <summary>
        /// Copies len bytes from the start of Data regardless of _length, so a len above Length
        /// includes spare-capacity bytes, and one above Data.Length makes BlockCopy throw.
        /// </summary>
        public byte[] ToArray(int len)
        {
            byte[] newBuffer = new byte[len];
            System.Buffer.BlockCopy(Data, 0, newBuffer, 0, len);
            return newBuffer;
        }

        /// <summary>
        /// Grows unless free space strictly exceeds append_len, so an append that exactly fills the
        /// array still reallocates. E.g. capacity 256, length 250, append 10: 6 bytes free, new
        /// capacity (256+10)*2 = 532.
        /// </summary>
        private void EnsureCapacity(int append_len)
        {
            if (Data.Length - _length > append_len)
            {
                return;
            }

            byte[] oldData = Data;
            int oldLen = _length;
            int newLen = Data.Length + append_len;
            // Below 10485760 the summed size doubles; at or above it, it grows by a flat 10485760.
            if (newLen < 10485760)
            {
                newLen *= 2;
            }
            else
            {
                newLen += 10485760;
            }

            Data = new byte[newLen];
            // Only the used prefix moves to the new array; growth leaves _length unchanged.
            System.Buffer.BlockCopy(oldData, 0, Data, 0, oldLen);

            _length = oldLen;
        }

        public void AppendBytes(byte[] data)
        {
            AppendBytes(data, 0, data.Length);
        }

        public void AppendSegment(ByteSegment data)
        {
            // Takes everything from Offset to the end of the segment's array.
            AppendBytes(data.Bytes, data.Offset, data.Bytes.Length - data.Offset);
        }

        public void AppendSegment(ByteSegment data, int len)
        {
            AppendBytes(data.Bytes, data.Offset, len);
        }

        public void AppendByte(byte data)
        {
            byte[] b = new byte[1];
            b[0] = data;
            AppendBytes(b);
        }

        public void AppendBytes(byte[] data, int offset, int len)
        {
            // Must run before the copy so writing at _length fits.
            EnsureCapacity(len);
            System.Buffer.BlockCopy(data, offset, Data, _length, len);
            _length += len;
        }

        public void AppendBuffer(ByteBuffer mempool)
        {
            // Copies only the other buffer's used bytes, not its spare capacity.
            AppendBytes(mempool.Data, 0, mempool.Length);
        }
        public void Release()
        {
            _length = 0;
            Data = null;
            Data = new byte[2];
        }

        /// <summary>
        /// Returns 256 for an empty array, doubles up to 10485760 and then steps by 10485760.
        /// </summary>
        private int NextCapacity()
        {
            if (Data.Length == 0)
            {
                return 256;
            }
            else if (Data.Length > 10485760)
            {
                return (Data.Length) + 10485760;
            }

            return (Data.Length * 2);
        }

        public int Length
        {
            get { return _length; }
        }

        /// <summary>
        /// The pattern is ASCII-encoded, unlike AppendText and ToString, which use
        /// Encoding.Default.
        /// </summary>
        public int IndexOfText(string value)
        {
            byte[] paramGetBytes = System.Text.Encoding.ASCII.GetBytes(value);
            return IndexOf(paramGetBytes);
        }

        public int IndexOf(byte cmp)
        {
            for (int i = 0; i < _length; i++)
            {
                if (Data[i] == cmp)
                {
                    return i;
                }
            }

            return -1;
        }

        public int IndexOf(char cmp)
        {
            return IndexOf((byte)cmp);
        }

        /// <summary>
        /// Tries each start and stops once fewer than buffer.Length bytes remain. E.g. content
        /// "HELO\r\n" with pattern "\r\n" returns 4; null, empty or longer patterns return -1.
        /// </summary>
        public int IndexOf(byte[] buffer)
        {
            if (buffer == null)
            {
                return -1;
            }

            if (buffer.Length == 0)
            {
                return -1;
            }

            if (_length < buffer.Length)
            {
                return -1;
            }

            for (int i = 0; i < _length; i++)
            {
                if ((_length - i) < buffer.Length)
                {
                    break;
                }

                int j;
                int k;
                for (j = i, k = 0; j < _length && k < buffer.Length; j++, k++)
                {
                    if (Data[j] != buffer[k])
                    {
                        break;
                    }
                }

                if (k == buffer.Length)
                {
                    return i;
                }
            }

            return -1;
        }

        public int LastIndexOfText(string value)
        {
            byte[] paramGetBytes = System.Text.Encoding.ASCII.GetBytes(value);
            return LastIndexOf(paramGetBytes);
        }

        /// <summary>
        /// Scans start positions from the end; the inner loop halts at _length, so starts too close
        /// to the end fail the k check and only full matches return.
        /// </summary>
        public int LastIndexOf(byte[] buffer)
        {
            if (buffer == null)
            {
                return -1;
            }

            if (buffer.Length == 0)
            {
                return -1;
            }

            for (int i = _length - 1; i >= 0; i--)
            {
                int j;
                int k;
                for (j = i, k = 0; j < _length && k < buffer.Length; j++, k++)
                {
                    if (Data[j] != buffer[k])
                    {
                        break;
                    }
                }

                if (k == buffer.Length)
                {
                    return i;
                }
            }

            return -1;
        }

        public int LastIndexOf(char cmp)
        {
            return LastIndexOf((byte)cmp);
        }

        public int LastIndexOf(byte cmp)
        {
            for (int i = _length - 1; i >= 0; i--)
            {
                if (Data[i] == cmp)
                {
                    return i;
                }
            }

            return -1;
        }

        public override string ToString()
        {
            // Decodes only the used bytes.
            return System.Text.Encoding.Default.GetString(Data, 0, _length);
        }
    }
}
