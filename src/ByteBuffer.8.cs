/// <summary>
/// Growable byte buffer: callers append raw bytes, encoded strings or other buffers, then search,
/// trim or copy out the valid bytes. The private length field marks how many leading bytes of
/// buffer are valid, and every method reads and writes only that prefix. Appends go through
/// AppendBytes, which calls EnsureCapacity before copying, so capacity doubles while under 10 MiB
/// and then grows by 10 MiB steps. Clear and TrimEnd only lower length and keep the array, so its
/// capacity is reused.
/// </summary>
internal sealed class ByteBuffer
{
	private int length = 0; 
	internal byte[] buffer = new byte[0]; 

	public ByteBuffer() 
	{
		length = 0; 
		buffer = new byte[GetNextCapacity()]; 
	}

	public ByteBuffer(int capacity)
	{
		length = 0; 
		buffer = new byte[capacity]; 
	}

	public ByteBuffer(byte[] source) 
	{
		if (source == null) 
		{
			Release(); 
		}
		else
		{
			length = source.Length; 
			// GetNextCapacity sees the initializer's empty array here and returns 256, so a
			// 10-byte source gets a 256-byte array, while a 1000-byte source gets exactly 1000.
			buffer = new byte[System.Math.Max(GetNextCapacity(), length)]; 
			System.Buffer.BlockCopy(source, 0, buffer, 0, length); 
		}
	}

	public ByteBuffer(byte[] source, int offset, int count)
	{
		if (source == null) 
		{
			Release(); 
		}
		else
		{
			length = count; 
			buffer = new byte[System.Math.Max(GetNextCapacity(), length)]; 
			System.Buffer.BlockCopy(source, offset, buffer, 0, length); 
		}
	}

	~ByteBuffer() 
	{
		Release(); 
	}

	/// <summary>
	/// Counts matching bytes backward from the end and stops at the first byte not in the set; for
	/// content "ab\r\n" and trimChars "\r\n" it drops two bytes, leaving length 2.
	/// </summary>
	public void TrimEnd(string trimChars)
	{
		if (trimChars.Length <= 0)
		{
			return; 
		}

		int i = 0; 

		byte[] data = System.Text.Encoding.Default.GetBytes(trimChars); 

		for (int n = length - 1; n >= 0; n--)
		{
			bool remove = false; 
			for (int j = 0; j < data.Length; j++)
			{
				if (buffer[n] == data[j])
				{
					remove = true; 
					break; 
				}
			}

			if (remove == false)
			{
				break; 
			}
			i++; 
		}

		length = length - i; 
	}

	public void AppendString(string text)
	{
		byte[] sourceData = System.Text.Encoding.Default.GetBytes(text); 
		AppendBytes(sourceData); 
	}

	/// <summary>
	/// Keeps the allocated array, so later appends reuse its capacity.
	/// </summary>
	public void Clear()
	{
		length = 0; 
	}

	public byte[] ToArray() 
	{
		byte[] data = new byte[length]; 
		System.Buffer.BlockCopy(buffer, 0, data, 0, length); 
		return data; 
	}

	public byte[] ToArray(int count) 
	{
		byte[] data = new byte[count]; 
		System.Buffer.BlockCopy(buffer, 0, data, 0, count); 
		return data; 
	}

	private void EnsureCapacity(int required)
	{
		//If buffer is big enough, then return 
		if (required < buffer.Length - length)
		{
			return; 
		}

		byte[] arr = buffer; 
		int count = length; 

		// Example: capacity 256, length 200, required 100 gives 56 free bytes, so nNew = 356,
		// doubled to 712.
		int nNew = buffer.Length + required; 
		if (nNew < (10 * 1024 * 1024))
			nNew = nNew * 2;
		else
			nNew = nNew + (10 * 1024 * 1024); 

		//Create the bigger buffer 
		buffer = new byte[nNew]; 

		//Copy the data from old buffer to new Buffer 
		System.Buffer.BlockCopy(arr, 0, buffer, 0, count); 
		// Only the first count bytes are copied, so length is unchanged across the resize.
		length = count; 
	}

	public void AppendBytes(byte[] data)
	{
		AppendBytes(data, 0, data.Length); 
	}

	public void AppendSegment(zdtyiwba segment) 
	{
		// Appends from offset zdvojstl through the end of the array zdvojstk.
		AppendBytes(segment.zdvojstk, segment.zdvojstl, segment.zdvojstk.Length- segment.zdvojstl); 
	}

	public void AppendSegment(zdtyiwba segment, int count) 
	{
		AppendBytes(segment.zdvojstk, segment.zdvojstl, count); 
	}

	public void AppendByte(byte value)
	{
		byte[] bytes = new byte[1]; 
		bytes[0] = value; 
		AppendBytes(bytes); 
	}

	public void AppendBytes(byte[] data, int offset, int count)
	{
		EnsureCapacity(count); 

		System.Buffer.BlockCopy(data, offset, buffer, length, count); 
		length = length + count; 
	}

	/// <summary>
	/// Copies only the other buffer's valid prefix, not its spare capacity.
	/// </summary>
	public void AppendBuffer(ByteBuffer other)
	{
		AppendBytes(other.buffer, 0, other.Length); 
	}

	/// <summary>
	/// Leaves length at 0 over a two-byte zeroed array, so the released buffer is empty.
	/// </summary>
	public void Release()
	{
		length = 0; 
		buffer = new byte[2]; 
	}

	/// <summary>
	/// Only the constructors call this, and their fresh buffer is empty, so there it yields 256.
	/// </summary>
	private int GetNextCapacity() 
	{
		if (buffer.Length == 0) 
		{
			return 256; 
		}

		if (buffer.Length > (10 * 1024 * 1024))
			return buffer.Length + (10 * 1024 * 1024); 
		else
			return buffer.Length * 2; 
	}

	public int Length
	{
		get { return length; }
	}

	/// <summary>
	/// Encodes the text with ASCII, whereas AppendString and ToString use Encoding.Default.
	/// </summary>
	public int IndexOf(string text) 
	{
		byte[] data = System.Text.Encoding.ASCII.GetBytes(text); 
		return IndexOf(data); 
	}

	public int IndexOf(byte value) 
	{
		int pos = 0; 
		while (pos < length)
		{
			if (buffer[pos] == value) 
			{
				return pos; 
			}
			pos++; 
		}
		return -1; 
	}

	/// <summary>
	/// The cast keeps only the low 8 bits of the char.
	/// </summary>
	public int IndexOf(char value) 
	{
		return IndexOf((byte)value); 
	}

	public int IndexOf(byte[] pattern) 
	{
		if (pattern == null) 
		{
			return -1; 
		}

		if (pattern.Length == 0) 
		{
			return -1; 
		}

		if (length < pattern.Length) 
		{
			return -1; 
		}

		int pos = 0; 
		int lastIndex; 
		// The inner while runs at most once per start position, so this is a naive scan that
		// returns the first position where the whole pattern matches.
		while (pos < length)
		{
			lastIndex = pos; 
			while ((length - lastIndex) >= (pattern.Length)) 
			{
				int n; 
				for (n = 0; lastIndex < length && n < pattern.Length; lastIndex++, n++) 
				{
					if (buffer[lastIndex] != pattern[n]) 
					{
						break; 
					}
				}

				if (n == pattern.Length) 
				{
					return pos; 
				}
				else
				{
					break; 
				}
			}

			pos++; 
		}

		return -1; 
	}

	public int LastIndexOf(string text) 
	{
		byte[] data = System.Text.Encoding.ASCII.GetBytes(text); 
		return LastIndexOf(data); 
	}

	public int LastIndexOf(byte[] pattern)
	{
		if (pattern == null) 
		{
			return -1; 
		}

		if (pattern.Length == 0) 
		{
			return -1; 
		}

		int lastIndex;
		// A start position too near the end for the whole pattern fails because n stays below
		// pattern.Length, so an empty or shorter buffer gives -1.
		for (int pos = (length - 1); pos >= 0; pos--)
		{
			lastIndex = pos; 
			while (lastIndex < length)
			{
				int n;
				for (n = 0; lastIndex < length && n < pattern.Length; lastIndex++, n++)
				{
					if (buffer[lastIndex] != pattern[n])
					{
						break;
					}
				}

				if (n == pattern.Length)
				{
					return pos;
				}
				else
				{
					break;
				}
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
		for (int pos = (length - 1); pos >= 0; pos--)
		{
			if (buffer[pos] == value)
			{
				return pos;
			}
		}

		return -1;
	}

	public override string ToString()
	{
		// Decodes only the valid prefix, not the spare capacity.
		return System.Text.Encoding.Default.GetString(buffer, 0, length);
	}
}
