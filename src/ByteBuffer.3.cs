/*
 * Holds a growable byte array in which only the first m_length bytes count as content, so the
 * capacity can be larger. Appends go through EnsureCapacity, which reallocates and copies the
 * content when room runs short. Reset and TrimEnd only lower m_length. Text enters and leaves
 * through Encoding.Default, but string searches encode as ASCII.
 */
using System;
using System.Text;
internal sealed class ByteBuffer
{
    private int m_length;
    /// <summary>
    /// Internal, so other code in the assembly can read bytes past Length; only the first m_length
    /// bytes are content.
    /// </summary>
    internal byte[] m_buffer = new byte[0];
    // D: Constructor and Destructor
    public ByteBuffer()
	{
		m_length = 0;
		// GetNewCapacity sees the empty initial array here and returns 256.
		m_buffer = new byte[GetNewCapacity()];
	}
	public ByteBuffer(int capacity)
	{
		m_length = 0;
		m_buffer = new byte[capacity];
	}
	public ByteBuffer(byte[] data)
	{
		if(data==null)
		{
			Clear();
			return;
		}
		m_length = data.Length;
		// Capacity is at least 256 but grows to fit the data; for example, 300 bytes gives a
		// 300-byte array.
		m_buffer = new byte[Math.Max(GetNewCapacity(), m_length)];
		Buffer.BlockCopy(data, 0, m_buffer, 0, m_length);
		
	}
	public ByteBuffer(byte[] data, int offset, int count)
	{
		if(data==null)
		{
			Clear();
			return;
		}
		m_length = count;
		m_buffer = new byte[Math.Max(GetNewCapacity(), m_length)];
		Buffer.BlockCopy(data, offset, m_buffer, 0, m_length);
	}
    // destructor
	~ByteBuffer()
	{
		Clear();
	}
    
    /// <summary>
    /// Walks back from the last content byte while it equals any encoded trim byte, then shortens
    /// the length by that count; for example, "ab  " trimmed with " " keeps "ab".
    /// </summary>
    public void TrimEnd(String chars)
	{
		if(chars.Length==0)
		{
			return;
		}
		byte[] trimBytes = Encoding.Default.GetBytes(chars);
		int index = m_length-1;
		int count = 0;
		for(; index>=0; index--)
		{
			bool found = false;
			for(int i=0; i<trimBytes.Length; i++)
			{
				if(m_buffer[index]==trimBytes[i])
				{
					found = true;
					break;
				}
			}
			if(!found)
			{
				break;
			}
			count++;
		}
		m_length -= count;
	}
    public void Append(String text)
	{
		byte[] bytes = Encoding.Default.GetBytes(text);
		Append(bytes);
	}
    public void Reset()
    {
        // Keeps the allocated array so later appends reuse it.
        m_length = 0;
    }
    public byte[] ToArray()
    {
        byte[] result = new byte[m_length];
        Buffer.BlockCopy(m_buffer, 0, result, 0, m_length);
        return result;
    }
    public byte[] ToArray(int count)
    {
        byte[] result = new byte[count];
        Buffer.BlockCopy(m_buffer, 0, result, 0, count);
        return result;
    }
    void EnsureCapacity(int count)
	{	
		// Returns only when free space strictly exceeds count, so exactly count free bytes still
		// triggers growth.
		if (m_buffer.Length - m_length > count) 
		{
			return;
		}
		byte[] buf = m_buffer;
		int size = m_length;
		// Under 10 MiB the needed size doubles, otherwise it grows by 10 MiB; for example, a full
		// 256-byte array plus 10 bytes gives (256+10)*2 = 532.
		int newcap = m_buffer.Length+count;
		if(newcap < 1024*1024*10)
		{
			newcap *=2;
		}
		else
		{
			newcap +=  1024*1024*10;
		}
		m_buffer =  new byte[newcap];
		Buffer.BlockCopy(buf, 0, m_buffer,	0, size);
		m_length = size;
	}
	public void Append(byte[] data)
	{
		Append(data, 0, data.Length);
	}
    //Append buffer
	public void Append(zkfkkeqf segment)
	{
		// Appends from the segment's zlopcfcz offset through the end of its zlopcfcy array.
		Append(segment.zlopcfcy, segment.zlopcfcz, segment.zlopcfcy.Length - segment.zlopcfcz);
	}
    public void Append(zkfkkeqf segment, int count)
    {
        Append(segment.zlopcfcy, segment.zlopcfcz, count);
    }
    public void Append(byte value)
    {
        byte[] b = new byte[1];
        b[0] = value;
        Append(b);
    }
    public void Append(byte[] data, int offset, int count)
	{
        EnsureCapacity(count);
        Buffer.BlockCopy(data, offset, m_buffer, m_length, count);
		m_length +=count;
	}
    //Append another buffer
	public void Append(ByteBuffer other)
	{
		Append(other.m_buffer, 0, other.Length);
	}
    //Clear
    public void Clear()
	{
		m_length = 0;
		m_buffer = new byte[2];
		// GetNewCapacity reads the 2-byte array just assigned, so a cleared buffer ends with 4
		// bytes of capacity.
		m_buffer = new byte[GetNewCapacity()];
	}
    int GetNewCapacity()
	{
		// Growth doubles until the array passes 10 MiB, then grows linearly by 10 MiB.
		if(m_buffer.Length==0)
		{
			return 256;
		}
		else if(m_buffer.Length > 1024*1024*10)
		{
            return m_buffer.Length + 1024 * 1024 * 10;
		}
		return m_buffer.Length * 2;
	}
    // P: Properties
	public int Length
    {
		get
		{
			return m_length;
		}
	}
    // M: Methods
	public int IndexOf(String text)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(text);
		return IndexOf(bytes);
	}
    //Find the first index of the specified charater.
	public int IndexOf(byte value)
	{
		int index=0;
		for(; index<m_length; index++)
		{
			if(m_buffer[index]==value)
			{
				return index;
			}
		}
		return -1;	
	}
    //find the first index of the specified charater.
	public int IndexOf(char value)
	{
		// The cast keeps only the low 8 bits of the char.
		return IndexOf((byte)value);
	}
    //Find the first index of the specified buffer.
	public int IndexOf(byte[] pattern)
	{
		int start,matched;
		if(pattern==null)
		{
			return -1;
		}	
		if(pattern.Length==0)
		{
			return -1;
		}
		if(m_length<pattern.Length)
		{
			return -1;
		}
		for(start=0; start<m_length; start++)
		{
			// Compares byte by byte from each start until a mismatch or a full match.
			for(matched=0; start+matched<m_length && matched<pattern.Length &&
				m_buffer[start+matched]==pattern[matched]; matched++)
			{		
				
			}
			if(matched==pattern.Length)
			{
				return start;
			}
		}
		return -1;	
	}
    //Find the last index of the specified string.
	public int LastIndexOf(String text)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(text);
		return LastIndexOf(bytes);
	}
    //Find the last index of the specified byte buffer.
	public int LastIndexOf(byte[] pattern)
	{
		int position;
		int matched;
		if(pattern==null)
		{
			return -1;
		}	
		if(pattern.Length==0)
		{
			return -1;
		}
		// Start positions too near the end fail, because the inner loop stops at m_length before
		// covering the whole pattern.
		for(int start=m_length-1; start>=0; start--)
		{
			for(position=start,matched=0; position<m_length && matched<pattern.Length && 
			m_buffer[position]==pattern[matched]; position++,matched++)
			{
				
			}
			if(matched==pattern.Length)
			{
                return start;
			}
		}
		return -1;
	}
    //find the last index of the specified character.
	public int LastIndexOf(char value)
	{
		return LastIndexOf((byte)value);
	}
    //find the last index of the specified character.
	public int LastIndexOf(byte value)
	{
		int index;
		for(index=m_length-1; index>=0; index--)
		{
			
			if(m_buffer[index]==value)
			{
                return index;
			}
		}
		return -1;
	}
    //cvt buffer to string
	public override String ToString()
	{
		// Decodes only the content bytes, using the same encoding as Append(String).
		return Encoding.Default.GetString(m_buffer, 0, m_length);
	}
}
