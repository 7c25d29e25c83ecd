/*
 * A growable byte buffer that keeps a logical length apart from the size of its backing array.
 * Every append overload ends in Append(byte[], int, int), which calls EnsureCapacity before
 * copying. Search, trim, ToArray and ToString work only on the first Length bytes. Appending,
 * trimming and ToString convert text with Encoding.Default, but the string searches use ASCII, so
 * non-ASCII text may not round-trip between them.
 */
using System;
using System.Text;

namespace MailSys.MIME
{
internal sealed class ByteBuffer
{
    /// <summary>
    /// Count of valid bytes at the start of data; bytes past this index are spare capacity or stale
    /// content.
    /// </summary>
    int dataLength;
    /// <summary>
    /// Starting as an empty array makes NextCapacity in the constructors see length 0 and return
    /// 256.
    /// </summary>
    internal byte[] data = new byte[0];
    
    public  ByteBuffer()
    {
        dataLength = 0;
        data = new byte[NextCapacity()];
    }
    
    /// <summary>
    /// The exact capacity is used with no minimum, and even zero works because the first append
    /// grows the array.
    /// </summary>
    public  ByteBuffer(int capacity)
    {
        dataLength = 0;
        data = new byte[capacity]; 
    }

    public ByteBuffer(byte[] source)
    {
        if (source == null)
        {
            Reset();
            return;
        }

        dataLength = source.Length;
        // The capacity is at least 256, or the source length if that is larger, so a 10-byte
        // source gets a 256-byte array.
        data = new byte[Math.Max(NextCapacity(), dataLength)];
        Buffer.BlockCopy(source, 0, data, 0, dataLength);
    }

    public ByteBuffer(byte[] source, int offset, int count)
    {
        if (source == null)
        {
            Reset();
            return;
        }

        dataLength = count;
        data = new byte[Math.Max(NextCapacity(), dataLength)];
        Buffer.BlockCopy(source, offset, data, 0, dataLength);
    }

    ~ByteBuffer()
    {
        Reset();
    }

    /// <summary>
    /// Counts matching bytes backwards from the end and stops at the first byte not in trimChars,
    /// then lowers only the length. For example, "ab\r\n" trimmed with "\r\n" becomes length 2,
    /// while the bytes stay in the array.
    /// </summary>
    public void TrimEnd(string trimChars)
    {
        if (trimChars.Length == 0)
        {
            return;
        }
        
        byte[] buf = System.Text.Encoding.Default.GetBytes(trimChars);
        int cleanLen = 0;
        int n;
        
        for (int i = dataLength - 1; i >= 0; i--)
        {
            bool findTag = false;
            for (n = 0; n < buf.Length; n++)
            {
                if (data[i] == buf[n])
                {
                    findTag = true;
                    break;
                }
            }

            if (!findTag)
            {
                break;
            }

            cleanLen ++;
        }

        dataLength -= cleanLen;
    }

    public void Append(string text)
    {
        byte[] buf = System.Text.Encoding.Default.GetBytes(text);
        Append(buf);
    }

    /// <summary>
    /// Only the length is reset; the array and its capacity are kept for reuse.
    /// </summary>
    public void Clear()
    {
        dataLength = 0;
    }

    public byte[] ToArray()
    {
        byte[] buf = new byte[dataLength];
        Buffer.BlockCopy(data, 0, buf, 0, dataLength);
        return buf;
    }

    public byte[] ToArray(int count)
    {
        byte[] buf = new byte[count];
        Buffer.BlockCopy(data, 0, buf, 0, count);
        return buf;
    }

    /// <summary>
    /// Grows only when free space is not strictly greater than count. For example, capacity 256,
    /// length 250 and count 10 gives 266, which doubles to 532; at 10 MB or more, 10 MB is added
    /// instead of doubling.
    /// </summary>
    void EnsureCapacity(int count)
    {
        if (data.Length - dataLength > count)
        {
            return;
        }
        
        byte[] buf = data;
        int bufLen = dataLength;
        int length = data.Length + count;
        if (length < 10 * 1024 * 1024)
        {
            length *= 2;
        }
        else
        {
            length += 10 * 1024 * 1024;
        }
        
        data = new byte[length];
        Buffer.BlockCopy(buf, 0, data, 0, bufLen);
        dataLength = bufLen;
    }
 

    public void Append(byte[] bytes)
    {
        Append(bytes, 0, bytes.Length);
    }

 
    /// <summary>
    /// Appends source.zwtuonrq from position source.zwtuonrr through the end of that array.
    /// </summary>
    public void Append(zbbyqmnd source)
    {
        Append(source.zwtuonrq, source.zwtuonrr, 
            source.zwtuonrq.Length - source.zwtuonrr);
    }

    public void Append(zbbyqmnd source, int count)
    {
        Append(source.zwtuonrq, source.zwtuonrr, count);
    }

    public void Append(byte value)
    {
        byte[] buf = new byte[1];
        buf[0] = value;
        Append(buf);
    }

    /// <summary>
    /// Every other Append overload funnels here, so the capacity check always comes before the
    /// copy.
    /// </summary>
    public void Append(byte[] bytes, 
        int offset, int count)
    {
        EnsureCapacity(count);
        Buffer.BlockCopy(bytes, offset, data, dataLength, count);
        dataLength += count;
    }
    
    public void Append(ByteBuffer other)
    {
        Append(other.data, 0, other.Length);
    }

    /// <summary>
    /// Unlike Clear, this drops the current array and replaces it with a 2-byte one.
    /// </summary>
    public  void Reset()
    {
        dataLength = 0;
        data = null;
        data = new byte[2];
    }

    /// <summary>
    /// Returns 256 for an empty array, doubles it up to 10 MB and adds 10 MB beyond that; only the
    /// constructors call this.
    /// </summary>
    int NextCapacity()
    {
        if (data.Length == 0)
        {
            return 256;
        }
        else if (data.Length > 10 * 1024 * 1024)
        {
            return data.Length + 10 * 1024 * 1024;
        }
        else
        {
            return data.Length * 2;
        }
    }

    public int Length
    {
        get
        {
            return dataLength;
        }
    }
    
    public int IndexOf(string text)
    {
        byte[] buf = System.Text.Encoding.ASCII.GetBytes(text);
        return IndexOf(buf);
    }
    
    public int IndexOf(byte value)
    {
        for (int i = 0; i < dataLength; i++)
        {
            if (data[i] == value)
            {
                return i;
            }
        }

        return -1;
    }

    public int IndexOf(char value)
    {
        return IndexOf((byte)value);
    }

    /// <summary>
    /// Naive forward scan that stops once fewer than pattern.Length bytes remain. With length 5 and
    /// a 3-byte pattern, start positions 0 through 2 are tried.
    /// </summary>
    public int IndexOf(byte[] pattern)
    {
        int i;
        int j;
        if (pattern == null)
        {
            return -1;
        }

        if (pattern.Length == 0)
        {
            return -1;
        }

        if (dataLength < pattern.Length)
        {
            return -1;
        }

        for (i = 0; i < dataLength; i++)
        {
            int k = i;
            if (dataLength - k < pattern.Length)
            {
                break;
            }

            for (j = 0; k < dataLength && j < pattern.Length
                && data[k] == pattern[j] ; k++, j++)
            {
            }
            
            if (j == pattern.Length)
            {
                return i;
            }
        }

        return -1;
    }

    public int LastIndexOf(string text)
    {
        byte[] buf = System.Text.Encoding.ASCII.GetBytes(text);
        return LastIndexOf(buf);
    }

    /// <summary>
    /// Scans start positions from the end; the inner loop stops at Length, so starts too close to
    /// the end can never match.
    /// </summary>
    public int LastIndexOf(byte[] pattern)
    {
        int i;
        int j;
        if (pattern == null)
        {
            return -1;
        }

        if (pattern.Length == 0)
        {
            return -1;
        }

        for (i = dataLength - 1; i >= 0; i--)
        {
            int k = i;
            for (j = 0; k < dataLength && j < pattern.Length
                && data[k] == pattern[j]; k++, j++)
            {
            }
            
            if (j == pattern.Length)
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
        for (int i = dataLength - 1; i >= 0; i--)
        {
            if (data[i] == value)
            {
                return i;
            }
        }

        return -1;

    }

    /// <summary>
    /// Decodes only the valid bytes with Encoding.Default.
    /// </summary>
    public override string ToString()
    {
        return System.Text.Encoding.Default.GetString(data, 0, dataLength);
    }
}   


}
