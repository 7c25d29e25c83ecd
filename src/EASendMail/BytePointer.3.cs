using System;
using System.Text;
using System.Reflection;

namespace EASendMail
{
/// <summary>
/// The class simulates the C-style pointer
/// </summary>
internal sealed class BytePointer
{
	/// <summary>
	/// Shared with every clone and with the array it was made from, so SetCurrent writes show
	/// through all of them.
	/// </summary>
	internal byte [] buffer;
	/// <summary>
	/// May be moved past the end by ++ or +; Current and GetAt read 0 only at exactly
	/// buffer.Length, and throw beyond it.
	/// </summary>
	internal int position;

	public BytePointer()
	{
	}

	public byte [] Data
	{
		get
		{
			return buffer;
		}
	}

	/// <summary>
	/// Wraps the array without copying it; the pointer starts at 0.
	/// </summary>
	public static implicit operator BytePointer(byte [] buffer) 
	{
		return new BytePointer() { buffer = buffer };
	}

	public static implicit operator BytePointer(string buffer) 
	{
		// Encoding.Default is UTF-8 in .NET 8, so a non-ASCII character becomes several bytes.
		return new BytePointer() { buffer = System.Text.Encoding.Default.GetBytes(buffer) };
	}

	/// <summary>
	/// Check whether arrived the end of buffer
	/// </summary>
	public bool IsEnd { get { return position >=  buffer.Length; } }

	/// <summary>
	/// Check whether not arrived the end of buffer
	/// </summary>
	public bool IsNotEnd { get { return position <  buffer.Length; } }

	public int Position { get { return position; } }

	/// <summary>
	/// At the end this reads 0, like a C string terminator, so loops can test Current without
	/// testing IsEnd first.
	/// </summary>
	public byte Current { get { return (position == buffer.Length) ? (byte)0 : buffer[position]; } }

	public byte CurrentLower
	{
		get
		{
			if (position == buffer.Length)
			{
				return 0;
			}
			else
			{
				byte chr = buffer[position];

				// Only ASCII A to Z (65 to 90) are folded, so 'A' (65) reads as 'a' (97); other
				// bytes are returned as they are.
				if ( chr >= 65 && chr <= 90 )
				{
					return (byte) (chr + 32);
				}

				return chr;
			}							
		}
	}

	/// <summary>
	/// Check whether the pointer is the null pointer
	/// </summary>
    public bool IsNull() { return buffer == null; }

	public static bool operator>(BytePointer p1, BytePointer p2)
	{
		// Arrays compare by reference here, so both pointers must share one array, even if two
		// arrays hold equal bytes.
		if ( !p1.buffer.Equals(p2.buffer) )
		{
			throw new System.ArgumentException();
		}

		return p1.position > p2.position;
	}

	public static bool operator>=(BytePointer p1, BytePointer p2)
	{
		if ( !p1.buffer.Equals(p2.buffer) )
		{
			throw new System.ArgumentException();			
		}	

		return p1.position >= p2.position;
	}

	public static bool operator<(BytePointer p1, BytePointer p2)
	{
		if ( !p1.buffer.Equals(p2.buffer) )
		{
			throw new System.ArgumentException();			
		}	

		return p1.position < p2.position;
	}

	public static bool operator<=(BytePointer p1, BytePointer p2)
	{
		if ( !p1.buffer.Equals(p2.buffer) )
		{
			throw new System.ArgumentException();			
		}	

		return p1.position <= p2.position;
	}
    

	/// <summary>
	/// Copy length bytes data from buffer to byte array
	/// </summary>
	/// <param name="length">number of bytes to copy</param>
	public byte [] GetBytes(int length)
	{
		// Clamped to what remains, so asking for too much returns a shorter array.
		if ( length > buffer.Length - position )
		{
			length = buffer.Length - position;
		}

		byte [] result = new byte[length];

		Buffer.BlockCopy(buffer, position, result, 0, length);

		return result;
	}

	/// <summary>
	/// Copy all data from buffer to byte array
	/// </summary>
	public byte [] GetBytes()
	{
		int length = buffer.Length - position;

		byte [] result = new byte[length];

		Buffer.BlockCopy(buffer, position, result, 0, length);

		return result;
	}

	/// <summary>
	/// Get current byte
	/// </summary>
	public byte GetCurrent()
	{
		return (position == buffer.Length) ? (byte)0 : buffer[position];
	}

	/// <summary>
	/// Get the byte by specified offset
	/// </summary>
	/// <param name="offset">byte offset, 0 indicates current byte</param>
	public byte GetAt(int offset)
	{
		// Only an offset landing exactly on the end reads 0; any other offset outside the array
		// throws.
		return (position + offset == buffer.Length) ? (byte)0 : buffer[position + offset];
	}

	/// <summary>
	/// Moves this same instance and returns it. Use Clone or Offset first when the caller's pointer
	/// must stay put.
	/// </summary>
	public static BytePointer operator ++(BytePointer ptr)
	{
		ptr.position++;

		return ptr;
	}

	
	/// <summary>
	/// Increase the pointer position by offset
	/// </summary>
	/// <param name="ptr" type="BytePointer">
	///     <para>
	///         Pointer value
	///     </para>
	/// </param>
	/// <param name="offset" type="int">
	///     <para>
	///         offset
	///     </para>
	/// </param>
	/// <returns>Return the increased pointer value.</returns>
	public static BytePointer operator +(BytePointer ptr, int offset)
	{
		// Changes ptr in place, so "q = p + 2" moves p as well.
		ptr.position += offset;

		return ptr;
	}

	public static BytePointer operator --(BytePointer ptr)
	{
		ptr.position--;

		return ptr;
	}

	/// <summary>
	/// Positions are subtracted without checking that both pointers share one array.
	/// </summary>
	public static int operator-(BytePointer p1, BytePointer p2)
	{
		return p1.position - p2.position;
	}

	/// <summary>
	/// Get the pointer specified by offset
	/// </summary>
	/// <param name="offset">offset from the current position</param>
	public BytePointer Offset(int offset)
	{
		return new BytePointer() { buffer = buffer, position = position + offset };
	}

	/// <summary>
	/// Clone the pointer point to the current position.
	/// </summary>
	/// <returns>Return a new pointer point to the same position.</returns>
	public BytePointer Clone()
	{
		return new BytePointer() { buffer = buffer, position = position };
	}

	public int Remaining
	{
		get
		{
			return buffer.Length - position;
		}
	}

	/// <summary>
	/// Search forward the specified character
	/// </summary>
	/// <param name="separator"></param>
	/// <returns>If find the specified character, return the pointer at where find the character, otherwise return null</returns>
	public BytePointer Find(char separator)
	{
		// Convert.ToByte throws for a char above 255.
		return Find(System.Convert.ToByte(separator));
	}

	/// <summary>
	/// Search backward the specified character
	/// </summary>
	/// <param name="separator"></param>
	/// <returns>If find the specified character, return the pointer at where find the character, otherwise return null</returns>
	public BytePointer FindLast(char separator)
	{
		return FindLast(System.Convert.ToByte(separator));
	}

	/// <summary>
	/// Search backward the specified character
	/// </summary>
	/// <param name="separator"></param>
	/// <returns>If find the specified character, return the pointer at where find the character, otherwise return null</returns>
	public BytePointer FindLast(byte separator)
	{
		BytePointer ptr = null;

		// Stops at position, so a byte before the cursor is never found.
		for ( int i = buffer.Length - 1; i >= position; i-- )
		{
			if ( buffer[i] == separator )
			{				
				ptr = new BytePointer();
				ptr.buffer = buffer;
				ptr.position = i;
				break;
			}
		}

		return ptr;
	}	

	/// <summary>
	/// Search forward the specified byte
	/// </summary>
	/// <param name="separator"></param>
	/// <returns>If find the specified character, return the pointer at where find the character, otherwise return null</returns>
	public BytePointer Find(byte separator)
	{
		byte[] data = buffer;

		int size = data.Length;

		int i;

		for ( i = position; i < size; i++ )
		{
			if ( data[i] == separator )
			{				
				BytePointer found = new BytePointer();
				found.buffer = buffer;
				found.position = i;
				return found;
			}
		}

		return null;
	}

	/// <summary>
	/// Search forward the first byte that equals any of the specified bytes
	/// </summary>
	/// <param name="separators"></param>
	/// <returns>If find one of the specified bytes, return the pointer at where find the byte, otherwise return null</returns>
	public BytePointer FindAny(byte [] separators)
	{
		byte[] data = buffer;
		
		int size = data.Length;

		int separatorLen = separators.Length;

		for ( int i = position; i < size; i++ )
		{
			byte b = data[i];

			for ( int j = 0; j < separatorLen; j++ )
			{
				if ( separators[j] == b )
				{
					BytePointer found = new BytePointer();
					found.buffer = buffer;
					found.position = i;
					return found;
				}
			}
		}

		return null;
	}	

	/// <summary>
	/// Search forward the first character that equals any of the specified characters
	/// </summary>
	/// <param name="str">specified characters, such as "\r\n"</param>
	/// <returns>If find one of the specified characters, return the pointer at where find the character, otherwise return null</returns>
	public BytePointer FindAny(string str)
	{
		// Each byte is a separator on its own; a multi-byte character matches any one of its
		// bytes.
		byte[] separators = System.Text.Encoding.Default.GetBytes(str);
		return FindAny(separators);
	}

	/// <summary>
	/// Search the next line break and return the pointer after it
	/// </summary>
	public BytePointer SkipLineBreak()
	{
		BytePointer pCRLF = FindAny("\r\n");

		if ( pCRLF == null )
		{
			return null;
		}

		// A lone CR, a lone LF or a CR LF pair counts as one break. LF CR counts as two.
		if ( pCRLF.Current == '\r' )
		{
			pCRLF++;

			if ( pCRLF.Current == '\n' )
			{
				pCRLF++;
			}
		}
		else
		{
			pCRLF++;
		}

		return pCRLF;
	}	

	/// <summary>
	/// Search the next line break character, "\r" or "\n"
	/// </summary>
	/// <returns>Pointer at where find the line break</returns>
	public BytePointer FindLineBreak()
	{
		return FindAny("\r\n");
	}

	/// <summary>
	/// Search the empty line, return the pointer at the line break of the empty line
	/// </summary>
	public BytePointer FindEmptyLine()
	{
		// The search works on a clone, so this pointer does not move.
		BytePointer ptr = Clone();

		do
		{
			// A blank line at the cursor itself is not seen, because the first break found ends
			// the line the cursor is on. Example: "A\r\n\r\n" returns position 3.
			ptr = ptr.FindLineBreak();

			// A break as the last byte leaves ptr at the end, where Current reads 0. The next
			// search from there returns null.
			if ( ptr == null )
			{
				return null;
			}

			if ( ptr.Current == '\r' )
			{
				ptr++;

				if ( ptr.Current == '\n' )
				{
					ptr++;
				}
			}
			else
			{
				ptr++;
			}
		}
		while ( ptr.Current != '\r' && ptr.Current != '\n' );

		return ptr;
	}

	/// <summary>
	/// Search the empty line, return the pointer on next start point after the empty line
	/// </summary>
	public BytePointer FindAfterEmptyLine()
	{
		BytePointer ptr = Clone();

		do
		{
			ptr = ptr.FindLineBreak();

			if ( ptr == null )
			{
				return null;
			}

			if ( ptr.Current == '\r' )
			{
				ptr++;

				if ( ptr.Current == '\n' )
				{
					ptr++;
				}
			}
			else
			{
				ptr++;
			}
		}
		while ( ptr.Current != '\r' && ptr.Current != '\n' );

		// Steps over the blank line's own break as well. Example: "A\r\n\r\nB" returns position 5,
		// at "B".
		if ( ptr.Current == '\r' )
		{
			ptr++;

			if ( ptr.Current == '\n' )
			{
				ptr++;
			}
		}
		else
		{
			ptr++;
		}

		return ptr;
	}	

	/// <summary>
	/// Search the empty line, return the pointer at the line break before the empty line
	/// </summary>
	public BytePointer FindBeforeEmptyLine()
	{
		BytePointer ptr = Clone();

		BytePointer lineBreak;

		do
		{
			ptr = ptr.FindLineBreak();

			if ( ptr == null )
			{
				return null;
			}

			// The break that ended the line before the blank one is kept. Example: "A\r\n\r\n"
			// returns position 1.
			lineBreak = ptr.Clone();

			if ( ptr.Current == '\r' )
			{
				ptr++;

				if ( ptr.Current == '\n' )
				{
					ptr++;
				}
			}
			else
			{
				ptr++;
			}
		}
		while ( ptr.Current != '\r' && ptr.Current != '\n' );

		return lineBreak;
	}

	public static int Compare(BytePointer ptr, string buffer)
	{
		BytePointer mem = (BytePointer)System.Text.Encoding.Default.GetBytes(buffer);

		return Compare(ptr, mem);
	}

	/// <summary>
	/// Walks both buffers to their ends with no length limit. The sign is the reverse of the usual
	/// order: 1 when p1's differing byte is smaller or equal, and -1 when p1 runs on after p2 has
	/// ended.
	/// </summary>
	public static int Compare(BytePointer p1, BytePointer p2)
	{
		BytePointer p3 = p1.Clone();

		BytePointer p4 = p2.Clone();

		while ( p3.Current == p4.Current && p3.IsNotEnd)
		{
			p3++;
			p4++;
		}

		// Also 0 when p2 holds a 0 byte where p1 ends, since Current reads 0 at the end.
		if ( p3.Current == p4.Current && p3.IsEnd )
		{
			return 0;
		}

		if ( p3.IsNotEnd  && p4.IsEnd )
		{
			return -1;
		}

		if ( p4.IsNotEnd && p3.IsEnd )
		{
			return 1;
		}

		if ( p3.Current <= p4.Current )
		{
			return 1;
		}

		return -1;
	}

	public static int CompareIgnoreCase(BytePointer ptr, string buffer)
	{
		BytePointer mem = (BytePointer) System.Text.Encoding.Default.GetBytes(buffer);

		return CompareIgnoreCase(ptr, mem);
	}

	/// <summary>
	/// Same rules as Compare, but A to Z count as a to z.
	/// </summary>
	public static int CompareIgnoreCase(BytePointer p1, BytePointer p2)
	{
		BytePointer p3 = p1.Clone();

		BytePointer p4 = p2.Clone();

		while ( p3.CurrentLower == p4.CurrentLower && p3.IsNotEnd)
		{
			p3++;
			p4++;
		}

		if ( p3.CurrentLower == p4.CurrentLower && p3.IsEnd )
		{
			return 0;
		}

		if ( p3.IsNotEnd  && p4.IsEnd )
		{
			return -1;
		}

		if ( p4.IsNotEnd && p3.IsEnd )
		{
			return 1;
		}

		if ( p3.CurrentLower <= p4.CurrentLower )
		{
			return 1;
		}

		return -1;
	}

	/// <summary>
	/// Compare the buffer with string, length byte should match
	/// </summary>
	/// <param name="ptr">pointer to buffer</param>
	/// <param name="str">string to be compared</param>
	/// <param name="length">number of byte to be compared. </param>
	/// <returns>0 if matched</returns>
	public static int CompareLength(BytePointer ptr, string str, int length)
	{
		BytePointer mem = (BytePointer) System.Text.Encoding.Default.GetBytes(str);

		return CompareLength(ptr, mem, length);
	}

	public static int CompareLength(BytePointer p1, BytePointer p2, int length)
	{
		// Counts from 1 because the byte under the cursor is checked after the loop. Example:
		// "abc" against "abd" with length 2 stops at index 1, where 'b' equals 'b' and the count
		// is 2, so the result is 0.
		int matchedbytes = 1;

		BytePointer ptr = p1.Clone();

		BytePointer other = p2.Clone();

		while ( ptr.Current == other.Current && ptr.IsNotEnd && (matchedbytes < length) )
		{
			ptr++;
			other++;
			matchedbytes++;
		}

		// With a length of 0 or less, the count never equals length, so this branch cannot give 0.
		if ( (ptr.Current == other.Current) && (matchedbytes == length) )
		{
			return 0;
		}

		// When both buffers end together after at least one byte matched, the result is 0 even if
		// fewer than length bytes were compared.
		if ( ptr.IsEnd && other.IsEnd && matchedbytes > 1 )
		{
			return 0;
		}

		if ( ptr.IsNotEnd  && other.IsEnd )
		{
			return -1;
		}

		if ( other.IsNotEnd && ptr.IsEnd )
		{
			return 1;
		}

		if ( ptr.Current <= other.Current )
		{
			return 1;
		}

		return -1;
	}

	/// <summary>
	/// Compare the buffer with string ignoring case, length byte should match
	/// </summary>
	/// <param name="ptr">pointer to buffer</param>
	/// <param name="str">string to be compared</param>
	/// <param name="length">number of byte to be compared</param>
	/// <returns>0 if matched</returns>
	public static int CompareLengthIgnoreCase(BytePointer ptr, string str, int length)
	{
		BytePointer mem = (BytePointer) System.Text.Encoding.Default.GetBytes(str);
		return CompareLengthIgnoreCase(ptr, mem, length);	
	}

	/// <summary>
	/// Search specified string beginning with ptr, return the starting position of the matched string
	/// </summary>
	/// <param name="ptr">Beginning position</param>
	/// <param name="str">Search the string</param>
	/// <returns>Pointer at the matched string, otherwise null</returns>
	public static BytePointer Search(BytePointer ptr, string str)
	{
		BytePointer mem = (BytePointer) System.Text.Encoding.Default.GetBytes(str);

		BytePointer searchPos = ptr.Clone();

		while ( !searchPos.IsEnd )
		{
			// The whole encoded string must match at each position. The match that comes back is a
			// new pointer; ptr does not move.
			if ( CompareLength(searchPos, mem, mem.Remaining) == 0 )
			{
				return searchPos;
			}

			searchPos++;
		};

		return null;
	}
	/// <summary>
	/// Compare the buffer with another buffer ignoring case, length byte should match
	/// </summary>
	/// <param name="p1">pointer to buffer</param>
	/// <param name="p2">pointer to buffer to be compared</param>
	/// <param name="length">number of byte to be compared. </param>
	/// <returns>0 if matched</returns>
	public static int CompareLengthIgnoreCase(BytePointer p1, BytePointer p2, int length)
	{
		// Same counting as CompareLength, with A to Z folded to lower case.
		int matchedbytes = 1;

		BytePointer ptr = p1.Clone();

		BytePointer other = p2.Clone();

		while ( ptr.CurrentLower == other.CurrentLower && ptr.IsNotEnd && (matchedbytes < length) )
		{
			ptr++;
			other++;
			matchedbytes++;
		}

		if ( (ptr.CurrentLower == other.CurrentLower) && (matchedbytes == length) )
		{
			return 0;
		}

		if ( ptr.IsEnd && other.IsEnd && matchedbytes > 1 )
		{
			return 0;
		}

		if ( ptr.IsNotEnd  && other.IsEnd )
		{
			return -1;
		}

		if ( other.IsNotEnd && ptr.IsEnd )
		{
			return 1;
		}

		if ( ptr.CurrentLower <= other.CurrentLower )
		{
			return 1;
		}

		return -1;
	}



	/// <summary>
	/// Convert the data in buffer to string including remain part of the buffer
	/// </summary>
	public override string ToString()
	{
		return System.Text.Encoding.Default.GetString(buffer, position, Remaining);
	}

	/// <summary>
	/// Writes into the shared array, so every pointer over it sees the change. This throws at the
	/// end.
	/// </summary>
	internal void SetCurrent(byte value)
	{
		buffer[position] = value;
	}

	public string GetString(int length)
	{
		// Clamped like GetBytes, so a length past the end returns the remaining text.
		if ( buffer.Length - position < length )
		{
			length = buffer.Length - position;
		}

		return System.Text.Encoding.Default.GetString(buffer, position, length);
	}
}
}
