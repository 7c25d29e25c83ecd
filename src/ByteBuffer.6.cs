/*
 * Keeps a growable byte array where only the first _length bytes of _buffer count as content.
 * Every append passes through AppendBytes, which calls EnsureCapacity before copying and then
 * advances _length. The search, ToArray and ToString members read only that valid prefix. Clear
 * and TrimEnd just lower _length and leave the old bytes in place, while Reset swaps in a fresh
 * two-byte array.
 */
using System;
using System.Text;

internal sealed class ByteBuffer
{
    private int _length = 0;
    /// <summary>
    /// The empty initial array matters: the field initializer runs before each constructor body, so
    /// GetGrowSize sees length 0 there and returns 256.
    /// </summary>
    internal byte[] _buffer = new byte[0];
    public ByteBuffer()
    {
        _length = 0;
        _buffer = new byte[GetGrowSize()];
    }

    public ByteBuffer(int capacity)
    {
        _length = 0;
        _buffer = new byte[capacity];
    }

    /// <summary>
    /// Copies the input so later changes to the caller's array do not affect this buffer. Capacity
    /// is at least 256, so a 10-byte array still gets a 256-byte store.
    /// </summary>
    public ByteBuffer(byte[] data)
    {
        if (data == null)
        {
            Reset();
            return;
        }

        _length = data.Length;
        _buffer = new byte[Math.Max(GetGrowSize(), _length)];
        Buffer.BlockCopy(data, 0, _buffer, 0, _length);
    }

    /// <summary>
    /// The offset and count are passed straight to Buffer.BlockCopy, so a range outside data makes
    /// the copy throw.
    /// </summary>
    public ByteBuffer(byte[] data, int offset, int count)
    {
        if (data == null)
        {
            Reset();
            return;
        }

        _length = count;
        _buffer = new byte[Math.Max(GetGrowSize(), _length)];
        Buffer.BlockCopy(data, offset, _buffer, 0, _length);
    }

    ~ByteBuffer()
    {
        Reset();
    }

    /// <summary>
    /// Drops trailing bytes that equal any byte of trimChars encoded with Encoding.Default,
    /// stopping at the first byte that does not match. For content "ab\r\n" and trimChars "\r\n",
    /// removeCount becomes 2 and _length becomes 2; the storage itself is unchanged.
    /// </summary>
    public void TrimEnd(string trimChars)
    {
        if (trimChars.Length == 0)
        {
            return;
        }

        byte[] byteSeg = Encoding.Default.GetBytes(trimChars);
        int i, j;
        int removeCount = 0;

        for (i = _length - 1; i >= 0; i--)
        {
            bool isFind = false;
            for (j = 0; j < byteSeg.Length; j++)
            {
                if (_buffer[i] == byteSeg[j])
                {
                    isFind = true;
                    break;
                }
            }

            if (!isFind)
            {
                break;
            }

            removeCount++;
        }

        _length -= removeCount;
    }

    public void AppendString(string text)
    {
        byte[] byteSeg = Encoding.Default.GetBytes(text);
        AppendBytes(byteSeg);
        return;
    }
    public void Clear()
    {
        _length = 0;
    }
    public byte[] ToArray()
    {
        byte[] dest = new byte[_length];
        Buffer.BlockCopy(_buffer, 0, dest, 0, _length);
        return dest;
    }

    /// <summary>
    /// Copies the first count bytes of storage; count is checked only against _buffer's size, not
    /// against _length.
    /// </summary>
    public byte[] ToArray(int count)
    {
        byte[] dest = new byte[count];
        Buffer.BlockCopy(_buffer, 0, dest, 0, count);
        return dest;
    }

    /// <summary>
    /// Grows only when free space is not strictly greater than count. For example, with capacity
    /// 256, length 200 and count 56, the free space is 56, so it grows to (256+56)*2 = 624. At 10
    /// MiB or more, it adds 10 MiB instead of doubling.
    /// </summary>
    private void EnsureCapacity(int count)
    {
        if (_buffer.Length - _length > count)
        {
            return;
        }

        byte[] newBuffer = _buffer;
        int buflen = _length;

        int newsize = _buffer.Length + count;
        if (newsize < 10 * 1024 * 1024)
        {
            newsize *= 2;
        }
        else
        {
            newsize += 10 * 1024 * 1024;
        }

        _buffer = new byte[newsize];
        Buffer.BlockCopy(newBuffer, 0, _buffer, 0, buflen);
        _length = buflen;
        return;
    }

    public void AppendBytes(byte[] data)
    {
        AppendBytes(data, 0, data.Length);
    }

    /// <summary>
    /// Appends the segment's zkxsviiz array from position zkxsvija through to its end.
    /// </summary>
    public void AppendSegment(zxwdieto segment)
    {
        AppendBytes(segment.zkxsviiz, segment.zkxsvija, segment.zkxsviiz.Length - segment.zkxsvija);
    }

    public void AppendSegment(zxwdieto segment, int count)
    {
        AppendBytes(segment.zkxsviiz, segment.zkxsvija, count);
    }

    public void AppendByte(byte value)
    {
        byte[] byteSeg = new byte[1];
        byteSeg[0] = value;
        AppendBytes(byteSeg);
        return;
    }

    public void AppendBytes(byte[] data, int offset, int count)
    {
        EnsureCapacity(count);
        Buffer.BlockCopy(data, offset, _buffer, _length, count);
        _length += count;
        return;
    }

    public void AppendBuffer(ByteBuffer other)
    {
        AppendBytes(other._buffer, 0, other.Length);
    }

    public void Reset()
    {
        _length = 0;
        // Leaves a non-empty array so later growth and appends still have storage to work with.
        _buffer = new byte[2];
    }

    private int GetGrowSize()
    {
        if (_buffer.Length == 0)
        {
            return 256;
        }

        if (_buffer.Length > 10 * 1024 * 1024)
        {
            return _buffer.Length + 10 * 1024 * 1024;
        }

        return _buffer.Length * 2;
    }
    public int Length
    {
        get
        {
            return _length;
        }
    }


    public int IndexOfString(string value)
    {
        byte[] byteSeg = Encoding.ASCII.GetBytes(value);
        return IndexOfBytes(byteSeg);
    }

    public int IndexOfByte(byte value)
    {
        int i;
        for (i = 0; i < _length; i++)
        {
            if (_buffer[i] == value)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The cast keeps only the low 8 bits, so a char above 255 matches a different byte value.
    /// </summary>
    public int IndexOfChar(char value)
    {
        return IndexOfByte((byte)value);
    }

    /// <summary>
    /// Runs a naive forward scan. Once fewer than value.Length bytes remain after i, no match can
    /// fit, so it returns -1 early.
    /// </summary>
    public int IndexOfBytes(byte[] value)
    {
        if (value == null)
        {
            return -1;
        }

        if (value.Length == 0)
        {
            return -1;
        }

        if (_length < value.Length)
        {
            return -1;
        }

        int i;
        for (i = 0; i < _length; i++)
        {
            int j = i;
            int k = 0;
            if (_length - j < value.Length)
            {
                return -1;
            }

            while ((j < _length) && (k < value.Length) && (_buffer[j] == value[k]))
            {
                j++;
                k++;
            }

            if (k == value.Length)
            {
                return i;
            }
        }

        return -1;
    }

    public int LastIndexOfString(string value)
    {
        byte[] byteSeg = Encoding.ASCII.GetBytes(value);
        return LastIndexOfBytes(byteSeg);
    }

    /// <summary>
    /// Scans start positions from the end. The j &lt; _length bound stops any match from running
    /// past the content, so candidates near the end simply fail.
    /// </summary>
    public int LastIndexOfBytes(byte[] value)
    {
        if (value == null)
        {
            return -1;
        }

        if (value.Length == 0)
        {
            return -1;
        }

        int i;
        for (i = _length - 1; i >= 0; i--)
        {
            int j = i;
            int k = 0;
            while ((j < _length) && (k < value.Length) && (_buffer[j] == value[k]))
            {
                j++;
                k++;
            }

            if (k == value.Length)
            {
                return i;
            }
        }

        return -1;
    }

    public int LastIndexOfChar(char value)
    {
        return LastIndexOfByte((byte)value);
    }

    public int LastIndexOfByte(byte value)
    {
        int i;
        for (i = _length - 1; i >= 0; i--)
        {
            if (_buffer[i] == value)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Decodes only the valid prefix with Encoding.Default, the same encoding AppendString and
    /// TrimEnd use.
    /// </summary>
    public override string ToString()
    {
        return Encoding.Default.GetString(_buffer, 0, _length);
    }
}
