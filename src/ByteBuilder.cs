using System;
using System.Text;

internal sealed class ByteBuilder
{
	private int m_length;

	/// <summary>
	/// Backing store; only the first m_length bytes are content and the rest is spare room. It
	/// starts empty, so GetNextCapacity in the default constructor yields 256.
	/// </summary>
	internal byte[] m_buffer = new byte[0];

	public ByteBuilder()
	{
		m_length = 0;
		m_buffer = new byte[GetNextCapacity()];
	}

	public ByteBuilder(int n)
	{
		m_length = 0;
		m_buffer = new byte[n];
	}

	public ByteBuilder(byte[] bytes)
	{
		if (bytes != null)
		{
			m_length = bytes.Length;
			// The capacity is at least 256 even for short input, so small copies still get room to
			// grow.
			m_buffer = new byte[Math.Max(GetNextCapacity(), m_length)];
			Buffer.BlockCopy(bytes, 0, m_buffer, 0, m_length);
		}
		else
		{
			Release();
		}
	}

	public ByteBuilder(byte[] bytes, int index, int count)
	{
		if (bytes != null)
		{
			m_length = count;
			m_buffer = new byte[Math.Max(GetNextCapacity(), m_length)];
			Buffer.BlockCopy(bytes, index, m_buffer, 0, m_length);
		}
		else
		{
			Release();
		}
	}

	~ByteBuilder()
	{
		Release();
	}

	/// <summary>
	/// Treats szStrip as a set of bytes, not a sequence: it walks back from the end and drops each
	/// byte equal to any byte of its Default encoding, stopping at the first byte that matches
	/// none. For example, " \r\n" strips trailing spaces, CRs and LFs in any mix.
	/// </summary>
	public void TrimEnd(string szStrip)
	{
		if (szStrip.Length == 0)
		{
			return;
		}
		byte[] bytes = Encoding.Default.GetBytes(szStrip);
		for (int num = m_length - 1; num >= 0; num--)
		{
			bool flag = false;
			for (int i = 0; i < bytes.Length; i++)
			{
				if (m_buffer[num] == bytes[i])
				{
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				break;
			}
			m_length--;
		}
	}

	public void AppendString(string szAppend)
	{
		byte[] array = Encoding.Default.GetBytes(szAppend);
		Append(array);
	}

	public void Clear()
	{
		m_length = 0;
	}

	public byte[] ToArray()
	{
		byte[] array = new byte[m_length];
		Buffer.BlockCopy(m_buffer, 0, array, 0, m_length);
		return array;
	}

	/// <summary>
	/// Copies the first nCount bytes of the backing array, counted from its start and not limited
	/// by Length.
	/// </summary>
	public byte[] ToArray(int nCount)
	{
		byte[] array = new byte[nCount];
		Buffer.BlockCopy(m_buffer, 0, array, 0, nCount);
		return array;
	}

	private void EnsureCapacity(int nIncreasedCount)
	{
		// Grows also when the free space exactly equals the request. For example, with capacity
		// 256 and length 250, appending 6 gives (256+6)*2 = 524. From 10485760 bytes on, growth
		// adds that amount instead of doubling.
		if (m_buffer.Length - m_length <= nIncreasedCount)
		{
			byte[] src = m_buffer;
			int num2 = m_buffer.Length + nIncreasedCount;
			num2 = ((num2 >= 10485760) ? (num2 + 10485760) : (num2 * 2));
			m_buffer = new byte[num2];
			Buffer.BlockCopy(src, 0, m_buffer, 0, m_length);
		}
	}

	public void Append(byte[] bytes)
	{
		Append(bytes, 0, bytes.Length);
	}

	// The same as Append(byte[]).
	public void AppendBytes(byte[] bytes) { Append(bytes); }

	/// <summary>
	/// Takes everything from Offset to the end of Data.
	/// </summary>
	public void AppendRest(BytePointer sb)
	{
		Append(sb.Data, sb.Offset, sb.Data.Length - sb.Offset);
	}

	public void AppendRange(BytePointer sb, int nCount)
	{
		Append(sb.Data, sb.Offset, nCount);
	}

	public void AppendByte(byte b)
	{
		byte[] array = new byte[1];
		array[0] = b;
		Append(array);
	}

	/// <summary>
	/// Callers must keep nOffset and nLen within pBuffer; Length advances only after the copy has
	/// been made.
	/// </summary>
	public void Append(byte[] pBuffer, int nOffset, int nLen)
	{
		EnsureCapacity(nLen);
		Buffer.BlockCopy(pBuffer, nOffset, m_buffer, m_length, nLen);
		m_length += nLen;
	}

	public void AppendBuilder(ByteBuilder src)
	{
		Append(src.m_buffer, 0, src.Length);
	}

	/// <summary>
	/// Drops the content and swaps in a fresh 2-byte buffer; the finalizer and the null-input
	/// constructors use this too.
	/// </summary>
	public void Release()
	{
		m_length = 0;
		m_buffer = new byte[2];
	}

	private int GetNextCapacity()
	{
		if (m_buffer.Length == 0)
		{
			return 256;
		}
		if (m_buffer.Length <= 10485760)
		{
			return m_buffer.Length * 2;
		}
		return m_buffer.Length + 10485760;
	}

	public int Length
	{
		get
		{
			return m_length;
		}
	}

	/// <summary>
	/// Encodes with ASCII, whereas AppendString and ToString use Encoding.Default.
	/// </summary>
	public int IndexOf(string sz)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(sz);
		return IndexOf(bytes);
	}

	public int IndexOf(byte b)
	{
		int i;
		for (i = 0; i < m_length; i++)
		{
			if (m_buffer[i] == b)
			{
				break;
			}
		}
		if (i == m_length)
		{
			return -1;
		}
		return i;
	}

	/// <summary>
	/// The cast keeps only the low byte of the char.
	/// </summary>
	public int IndexOf(char c)
	{
		return IndexOf((byte)c);
	}

	public int IndexOf(byte[] pData)
	{
		if (pData == null || pData.Length == 0)
		{
			return -1;
		}
		if (m_length < pData.Length)
		{
			return -1;
		}
		for (int i = 0; i < m_length; i++)
		{
			// Stops once fewer bytes remain than the pattern holds, since no match can start
			// there.
			if (m_length - i < pData.Length)
			{
				return -1;
			}
			int j;
			int num = 0;
			for (j = i; j < m_length && num < pData.Length && m_buffer[j] == pData[num]; j++, num++)
			{
			}
			if (num == pData.Length)
			{
				return i;
			}
		}
		return -1;
	}

	public int LastIndexOf(string sz)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(sz);
		return LastIndexOf(bytes);
	}

	public int LastIndexOf(byte[] pData)
	{
		if (pData == null || pData.Length == 0)
		{
			return -1;
		}
		// Tries start positions from the end backwards. The inner loop is bounded by m_length, so
		// a start too close to the end never reaches the full pattern length.
		for (int num = m_length - 1; num >= 0; num--)
		{
			int j;
			int num2 = 0;
			for (j = num; j < m_length && num2 < pData.Length && m_buffer[j] == pData[num2]; j++, num2++)
			{
			}
			if (num2 == pData.Length)
			{
				return num;
			}
		}
		return -1;
	}

	public int LastIndexOf(char c)
	{
		return LastIndexOf((byte)c);
	}

	public int LastIndexOf(byte b)
	{
		for (int num = m_length - 1; num >= 0; num--)
		{
			if (m_buffer[num] == b)
			{
				return num;
			}
		}
		return -1;
	}

	public override string ToString()
	{
		return Encoding.Default.GetString(m_buffer, 0, m_length);
	}
}
