using System.Text;

internal sealed class ByteStream
{
	//	private variables
	private int		byteCount;
	internal byte[]	buffer = new byte[0];	//	initialized as 0-length buffer
	//
	//	new empty stream
	public ByteStream()
	{
		byteCount = 0;
		buffer = new byte[NewSize()];
	}
	//
	//	preallocated stream
	public ByteStream( int capacity )
	{
		byteCount = 0;
		buffer = new byte[ capacity ];
	}
	//	stream with content from byte array
	public ByteStream( byte[] data )
	{
		if( null == data )
		{
			Release();
			return;
		}

		byteCount = data.Length;
		// Never smaller than the default size, so short input still leaves room to append without
		// an immediate reallocation.
		buffer = new byte[ System.Math.Max( NewSize(), byteCount ) ];
		System.Buffer.BlockCopy( data, 0, buffer, 0, byteCount );
	}
	//	stream with content from byte array
	public ByteStream( byte[] data, int offset, int length )
	{
		if( null == data )
		{
			Release();
			return;
		}

		byteCount = length;
		buffer = new byte[ System.Math.Max( NewSize(), byteCount ) ];
		System.Buffer.BlockCopy( data, offset, buffer, 0, byteCount );
	}
	//
	//	destructor
	~ByteStream()
	{
		Release();
	}
	//
	//	removes from stream end characters of value given as parameter
	public void TrimEnd(string chars)
	{
		// An empty set trims nothing; the set is matched byte by byte after conversion with the
		// default code page.
		if (chars.Length == 0) return;

		byte[] bytes = Encoding.Default.GetBytes(chars);

		int offs = 0;
		int index = byteCount - 1;
		bool found;

		// Stops at the first byte not in the set, so only a trailing run is removed; the bytes
		// stay in the buffer and are just cut off by the count.
		while (index >= 0)
		{
			found = false;
			for (int i = 0; i < bytes.Length; i++)
			{
				if (buffer[index] == bytes[i])
				{
					found = true;
					break;
				}
			}

			if (!found) break;

			offs++;
			index--;
		}

		byteCount -= offs;
	}
    //
    //	append string to the end
    public void AppendString(string value)
    {
        byte[] x = Encoding.Default.GetBytes(value);
        AppendBytes(x);
    }
	//
	//	clear stream
	public void Clear()
	{
		// Keeps the allocated buffer so later appends reuse its capacity.
		byteCount = 0;
	}
	//
	//	return copy of stream content
	public byte[] ToArray()
	{
		byte[] outBytes = new byte[byteCount];
		System.Buffer.BlockCopy( buffer, 0, outBytes, 0, byteCount );
		return outBytes;
	}
	//
	//	return copy of stream content
	public byte[] ToArray( int length )
	{
		byte[] outBytes = new byte[ length ];
		System.Buffer.BlockCopy( buffer, 0, outBytes, 0, length );
		return outBytes;
	}
	//
	//	ensure capacity
	private void EnsureCapacity(int needed)
	{
		// Growth happens when free space equals the request too, so after an append at least one
		// spare byte always remains.
		if (buffer.Length - byteCount > needed)
		{
			return;
		}

		byte[] tempBytes = buffer;

		int count = byteCount;
		// Below 10 MB the new size doubles the old size plus the request; e.g. 256 bytes with 300
		// needed gives 1112. From 10 MB up it adds 10 MB instead of doubling.
		int newSize = buffer.Length + needed;
		if (newSize < 10485760)
		{
			newSize *= 2;
		}
		else
		{
			newSize += 10485760;
		}

		buffer = new byte[newSize];

		System.Buffer.BlockCopy(tempBytes, 0, buffer, 0, count);
		
		byteCount = count;
	}
	//
	//	append byte array to the end
	public void AppendBytes(byte[] data)
	{
		this.AppendRange(data, 0, data.Length);
	}
	//
	//	append stream to the end
	public void AppendChunk(zexxurhc chunk)
	{
		// Appends everything from the chunk's offset to the end of its array.
		this.AppendRange(chunk.zjctwvnu, chunk.zjctwvnv, chunk.zjctwvnu.Length - chunk.zjctwvnv);
	}
	//
	//	append stream to the end
	public void AppendChunk(zexxurhc chunk, int length)
	{
		this.AppendRange(chunk.zjctwvnu, chunk.zjctwvnv, length);
	}
	//
	//	append single byte the end
	public void AppendByte(byte value)
	{
		byte[] tempBytes = new byte[1];
		tempBytes[0] = value;
		this.AppendBytes(tempBytes);
	}
	//
	//	append buffer to the end
	public void AppendRange(byte[] data, int offset, int length)
	{
		this.EnsureCapacity(length);
		System.Buffer.BlockCopy(data, offset, this.buffer, this.byteCount, length);
		this.byteCount += length;
	}
	//
	//	append stream to the end
	public void AppendStream(ByteStream stream)
	{
		this.AppendRange(stream.buffer, 0, stream.Length);
	}
	//
	//	destructor
	public void Release()
	{
		buffer = null;
		// Leaves Length at 0 over a zeroed two-byte buffer, so a stream built from null data reads
		// back as empty.
		byteCount = 0;
		buffer = new byte[2];
	}
	//
	//	new stream size
	private int NewSize()
	{
		// zero may end up as a result of new ByteStream(new byte[0]) or new ByteStream(new byte[0], x,y)
		if (buffer.Length == 0)
			return 256;

		if (buffer.Length > 10485760)
		{
			return buffer.Length + 10485760;
		}
		else
		{
			return buffer.Length * 2;
		}
	}
	//
	//	property get
	public int Length { get { return this.byteCount; } }
	//
	//	The IndexOf method reports the location of the specified 
	//	sequence of 8-bit bytes within this instance.
	public int IndexOf(string value)
	{
		// Characters outside ASCII become '?', so such a pattern matches literal question marks.
		byte[] bytes = Encoding.ASCII.GetBytes( value );
		return this.IndexOf( bytes );
	}
	//
	//	The IndexOf method reports the location of the specified byte (char)
	//	within this instance.
	public int IndexOf(byte value)
	{
		int i = 0;
		while (i < this.byteCount)
		{
			if ( this.buffer[i] == value )
			{
				return i;
			}
			i++;
		}

		return -1;
	}
	//
	//	The IndexOf method reports the location of the specified byte (char)
	//	within this instance.
	public int IndexOf(char value)
	{
		// The cast keeps only the low 8 bits of the character.
		return this.IndexOf((byte)value);
	}
	//
	//	The IndexOf method reports the location of the specified 
	//	sequence of 8-bit bytes within this instance.
	public int IndexOf(byte[] pattern)
	{
		if (null == pattern)
		{
			return -1;
		}

		if (pattern.Length == 0)
		{
			return -1;
		}
		if (this.byteCount < pattern.Length)
		{
			return -1;
		}

		int index = 0;

		while (index < this.byteCount)
		{
			int offs = index;
			int pattern_offs = 0;
			// Fewer bytes remain than the pattern holds, so no later start can match.
			if (this.byteCount - offs < pattern.Length)
			{
				return -1;
			}
			while (offs < this.byteCount && pattern_offs < pattern.Length)
			{
				if (this.buffer[offs] == pattern[pattern_offs])
				{
					// Match so far - continue...
					offs++;
					pattern_offs++;
				}
				else
				{
					break;
				}
			}

			if (pattern_offs == pattern.Length)
			{
				// got a full match...
				return index;
			}

			index++;
		}

		return -1;
	}
	//
	//	The LastIndexOf method reports the location of the specified 
	//	sequence of 8-bit bytes within this instance from the end.
	public int LastIndexOf(string value)
	{
		byte[] bytes = Encoding.ASCII.GetBytes( value );
		return this.LastIndexOf( bytes );
	}
	//
	//	The LastIndexOf method reports the location of the specified 
	//	sequence of 8-bit bytes within this instance from the end.
	public int LastIndexOf(byte[] pattern)
	{
		if (null == pattern)
		{
			return -1;
		}

		if (pattern.Length == 0)
		{
			return -1;
		}

		// Scans start positions from the end, so the match that begins last is returned; matches
		// running past byteCount are rejected by the inner bound.
		for (int offs = byteCount - 1; offs >= 0; offs--)
		{
			int i = offs;
			int found_index = 0;
			while (i < byteCount && found_index < pattern.Length)
			{
				if (buffer[i] == pattern[found_index])
				{
					i++;
					found_index++;
				}
				else
				{
					break;
				}
			}

			if (found_index == pattern.Length)
			{
				return offs;
			}
		}

		return -1;
	}
	//
	//	The LastIndexOf method reports the location of the specified byte (char)
	//	within this instance.
	public int LastIndexOf(char value)
	{
		return this.LastIndexOf((byte)value);
	}
	//
	//	The LastIndexOf method reports the location of the specified byte (char)
	//	within this instance.
	public int LastIndexOf(byte value)
	{
		for (int i = byteCount - 1; i >= 0; i--)
		{
			if (buffer[i] == value)
			{
				return i;
			}
		}

		return -1;
	}
	//
	//	return string
	public override string ToString()
	{
		// Decodes only the live bytes with the default code page, the same one AppendString and
		// TrimEnd use.
		return Encoding.Default.GetString(buffer, 0, byteCount);
	}
}
