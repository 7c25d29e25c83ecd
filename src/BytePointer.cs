/*
 * Wraps a byte array as a movable read cursor for scanning text such as protocol headers. Copies
 * made by Clone, At and the Find methods share the same array and keep their own Position. The ++,
 * -- and + operators change the instance they are given. Search methods return a new pointer at
 * the match, or null when nothing matches. The Compare methods walk cloned cursors, so the
 * pointers passed in do not move.
 */
using System;
using System.Text;

internal sealed class BytePointer
{
	internal byte[] Buffer;

	internal int Position;

	public byte[] Data => Buffer;

	public static implicit operator BytePointer(byte[] buffer)
	{
		return new BytePointer(){Buffer = buffer};
	}

	public static implicit operator BytePointer(string buffer)
	{
		return new BytePointer(){Buffer = Encoding.Default.GetBytes(buffer)};
	}

	public bool IsAtEnd => Position >= Buffer.Length;

	public bool HasMore => Position < Buffer.Length;

	public int Offset => Position;

	/// <summary>
	/// Returns 0 instead of throwing when Position is exactly at the end, so scanning loops can
	/// read one byte past the data.
	/// </summary>
	public byte Current
	{
		get
		{
			if (Position == Buffer.Length)
			{
				return 0;
			}
			return Buffer[Position];
		}
	}

	public byte CurrentLower
	{
		get
		{
			if (Position == Buffer.Length)
			{
				return 0;
			}
			byte b = Buffer[Position];
			// Folds only ASCII A–Z (65–90) to lower case; for example 'H' (72) becomes 'h' (104),
			// and all other bytes are returned unchanged.
			if (b >= 65 && b <= 90)
			{
				b += 32;
			}
			return b;
		}
	}

	public bool IsNull()
	{
		return Buffer == null;
	}

	public static bool operator >(BytePointer p1, BytePointer p2)
	{
		// Array Equals is reference equality, so both pointers must share the same buffer
		// instance; otherwise their positions cannot be compared.
		if (!p1.Buffer.Equals(p2.Buffer))
		{
			throw new ArgumentException();
		}
		return p1.Position > p2.Position;
	}

	public static bool operator >=(BytePointer p1, BytePointer p2)
	{
		if (!p1.Buffer.Equals(p2.Buffer))
		{
			throw new ArgumentException();
		}
		return p1.Position >= p2.Position;
	}

	public static bool operator <(BytePointer p1, BytePointer p2)
	{
		if (!p1.Buffer.Equals(p2.Buffer))
		{
			throw new ArgumentException();
		}
		return p1.Position < p2.Position;
	}

	public static bool operator <=(BytePointer p1, BytePointer p2)
	{
		if (!p1.Buffer.Equals(p2.Buffer))
		{
			throw new ArgumentException();
		}
		return p1.Position <= p2.Position;
	}

	public byte[] ReadBytes(int count)
	{
		// Clamps the count to the remaining bytes. For example, with Length 10, Position 7 and
		// count 5, three bytes are copied. Position is not advanced.
		if (count > Buffer.Length - Position)
		{
			count = Buffer.Length - Position;
		}
		byte[] array = new byte[count];
		System.Buffer.BlockCopy(Buffer, Position, array, 0, count);
		return array;
	}

	public byte[] GetRemainingBytes()
	{
		int num = Buffer.Length - Position;
		byte[] array = new byte[num];
		System.Buffer.BlockCopy(Buffer, Position, array, 0, num);
		return array;
	}

	public byte Peek()
	{
		if (Position == Buffer.Length)
		{
			return 0;
		}
		return Buffer[Position];
	}

	public byte PeekAt(int offset)
	{
		// Returns 0 only when the offset lands exactly on the end.
		if (Position + offset == Buffer.Length)
		{
			return 0;
		}
		return Buffer[Position + offset];
	}

	/// <summary>
	/// Changes this instance and returns it, so every holder of the same reference moves. Use Clone
	/// or At when the original position must be kept.
	/// </summary>
	public static BytePointer operator ++(BytePointer ptr)
	{
		ptr.Position++;
		return ptr;
	}

	public static BytePointer operator +(BytePointer ptr, int offset)
	{
		ptr.Position += offset;
		return ptr;
	}

	public static BytePointer operator --(BytePointer ptr)
	{
		ptr.Position--;
		return ptr;
	}

	public static int operator -(BytePointer p1, BytePointer p2)
	{
		return p1.Position - p2.Position;
	}

	public BytePointer At(int offset)
	{
		return new BytePointer(){Buffer = Buffer, Position = Position + offset};
	}

	public BytePointer Clone()
	{
		return new BytePointer(){Buffer = Buffer, Position = Position};
	}

	public int Remaining => Buffer.Length - Position;

	public BytePointer FindChar(char value)
	{
		return FindByte(Convert.ToByte(value));
	}

	public BytePointer FindLastChar(char value)
	{
		return FindLastByte(Convert.ToByte(value));
	}

	public BytePointer FindLastByte(byte value)
	{
		// Scans backward from the last byte down to Position, so a match at or before the start is
		// never returned.
		for (int i = Buffer.Length - 1; i >= Position; i--)
		{
			if (Buffer[i] == value)
			{
				return new BytePointer
				{
					Buffer = Buffer,
					Position = i
				};
			}
		}
		return null;
	}

	public BytePointer FindByte(byte value)
	{
		int num = Buffer.Length;
		int i = Position;
		for (; i < num; i++)
		{
			if (Buffer[i] == value)
			{
				return new BytePointer
				{
					Buffer = Buffer,
					Position = i
				};
			}
		}
		return null;
	}

	public BytePointer FindAnyByte(byte[] values)
	{
		int num = Buffer.Length;
		int num2 = values.Length;
		int i = Position;
		// Returns the first position that matches any of the given bytes. The set of bytes is
		// checked linearly at each position.
		for (; i < num; i++)
		{
			byte b = Buffer[i];
			int j = 0;
			while (j < num2)
			{
				if (b == values[j])
				{
					return new BytePointer
					{
						Buffer = Buffer,
						Position = i
					};
				}
				j++;
			}
		}
		return null;
	}

	public BytePointer FindAny(string values)
	{
		byte[] array = Encoding.Default.GetBytes(values);
		return FindAnyByte(array);
	}

	public BytePointer NextLine()
	{
		BytePointer pointer = FindAny(pceythk.zvovwjul(11005));
		if (pointer == null)
		{
			return null;
		}
		// A CR may be followed by an LF, and both are consumed. A lone LF or another break byte
		// consumes just one.
		if (pointer.Current == 13)
		{
			pointer++;
			if (pointer.Current == 10)
			{
				pointer++;
			}
		}
		else
		{
			pointer++;
		}
		return pointer;
	}

	public BytePointer FindLineBreak()
	{
		return FindAny(pceythk.zvovwjul(10996));
	}

	public BytePointer FindBlankLine()
	{
		BytePointer pointer = Clone();
		// Keeps stepping past line breaks until the next line starts with CR or LF, which means it
		// is empty. The result points at that empty line's break.
		do
		{
			pointer = pointer.FindLineBreak();
			if (pointer == null)
			{
				return null;
			}
			if (pointer.Current == 13)
			{
				pointer++;
				if (pointer.Current == 10)
				{
					pointer++;
				}
			}
			else
			{
				pointer++;
			}
		}
		while (pointer.Current != 13 && pointer.Current != 10);
		return pointer;
	}

	public BytePointer SkipToBody()
	{
		BytePointer pointer = Clone();
		do
		{
			pointer = pointer.FindLineBreak();
			if (pointer == null)
			{
				return null;
			}
			if (pointer.Current == 13)
			{
				pointer++;
				if (pointer.Current == 10)
				{
					pointer++;
				}
			}
			else
			{
				pointer++;
			}
		}
		while (pointer.Current != 13 && pointer.Current != 10);
		// Steps over the empty line's own break, so the result points at the first byte after the
		// blank line.
		if (pointer.Current == 13)
		{
			pointer++;
			if (pointer.Current == 10)
			{
				pointer++;
			}
		}
		else
		{
			pointer++;
		}
		return pointer;
	}

	public BytePointer FindHeaderEnd()
	{
		BytePointer pointer = Clone();
		BytePointer lineEnd;
		do
		{
			pointer = pointer.FindLineBreak();
			if (pointer == null)
			{
				return null;
			}
			// Saves the position of the break before stepping over it. The result is therefore the
			// end of the last non-empty line, not the start of the blank line.
			lineEnd = pointer.Clone();
			if (pointer.Current == 13)
			{
				pointer++;
				if (pointer.Current == 10)
				{
					pointer++;
				}
			}
			else
			{
				pointer++;
			}
		}
		while (pointer.Current != 13 && pointer.Current != 10);
		return lineEnd;
	}

	public static int Compare(BytePointer first, string second)
	{
		BytePointer p = Encoding.Default.GetBytes(second);
		return Compare(first, p);
	}

	public static int Compare(BytePointer first, BytePointer second)
	{
		BytePointer a = first.Clone();
		BytePointer b = second.Clone();
		// At the end of a, Current reads 0. Two equal buffers therefore both reach the end and
		// match. For example, "abc" against "abc" returns 0.
		while (a.Current == b.Current && a.HasMore)
		{
			a++;
			b++;
		}
		if (a.Current == b.Current && a.IsAtEnd)
		{
			return 0;
		}
		// A longer first buffer gives -1. At a differing byte, a smaller first byte gives 1; for
		// example, "abc" against "abd" stops at 'c' (99) versus 'd' (100) and returns 1.
		if (a.HasMore && b.IsAtEnd)
		{
			return -1;
		}
		if (b.HasMore && a.IsAtEnd)
		{
			return 1;
		}
		if (a.Current <= b.Current)
		{
			return 1;
		}
		return -1;
	}

	public static int CompareIgnoreCase(BytePointer first, string second)
	{
		BytePointer p = Encoding.Default.GetBytes(second);
		return CompareIgnoreCase(first, p);
	}

	public static int CompareIgnoreCase(BytePointer first, BytePointer second)
	{
		BytePointer a = first.Clone();
		BytePointer b = second.Clone();
		// Same walk as Compare, but each byte is first folded with CurrentLower, so only ASCII
		// letters compare without regard to case.
		while (a.CurrentLower == b.CurrentLower && a.HasMore)
		{
			a++;
			b++;
		}
		if (a.CurrentLower == b.CurrentLower && a.IsAtEnd)
		{
			return 0;
		}
		if (a.HasMore && b.IsAtEnd)
		{
			return -1;
		}
		if (b.HasMore && a.IsAtEnd)
		{
			return 1;
		}
		if (a.CurrentLower <= b.CurrentLower)
		{
			return 1;
		}
		return -1;
	}

	public static int CompareN(BytePointer first, string second, int length)
	{
		BytePointer p = Encoding.Default.GetBytes(second);
		return CompareN(first, p, length);
	}

	public static BytePointer Search(BytePointer source, string value)
	{
		BytePointer pattern = Encoding.Default.GetBytes(value);
		BytePointer pointer = source.Clone();
		while (!pointer.IsAtEnd)
		{
			// Compares the whole pattern at each start offset. On a match it returns the cloned
			// cursor, so the source stays where it was.
			if (CompareN(pointer, pattern, pattern.Remaining) == 0)
			{
				return pointer;
			}
			pointer++;
		}
		return null;
	}

	public static int CompareN(BytePointer first, BytePointer second, int length)
	{
		BytePointer a = first.Clone();
		BytePointer b = second.Clone();
		// The counter i counts matched bytes and starts at 1 for the byte under the cursor. For
		// example, with length 3, "GETX" against "GET" reaches i == 3 at 'T' and returns 0.
		int i = 1;
		while (a.Current == b.Current && a.HasMore && i < length)
		{
			a++;
			b++;
			i++;
		}
		if (a.Current == b.Current && i == length)
		{
			return 0;
		}
		// Also counts as a match when both buffers ran out together after more than one byte, even
		// if fewer than length bytes were compared.
		if (a.IsAtEnd && b.IsAtEnd && i > 1)
		{
			return 0;
		}
		if (a.HasMore && b.IsAtEnd)
		{
			return -1;
		}
		if (b.HasMore && a.IsAtEnd)
		{
			return 1;
		}
		if (a.Current <= b.Current)
		{
			return 1;
		}
		return -1;
	}

	public static int CompareNIgnoreCase(BytePointer first, string second, int length)
	{
		BytePointer p = Encoding.Default.GetBytes(second);
		return CompareNIgnoreCase(first, p, length);
	}

	public static int CompareNIgnoreCase(BytePointer first, BytePointer second, int length)
	{
		BytePointer a = first.Clone();
		BytePointer b = second.Clone();
		int i = 1;
		// Same bounded walk as CompareN, using ASCII lower-case folding for each byte.
		while (a.CurrentLower == b.CurrentLower && a.HasMore && i < length)
		{
			a++;
			b++;
			i++;
		}
		if (a.CurrentLower == b.CurrentLower && i == length)
		{
			return 0;
		}
		if (a.IsAtEnd && b.IsAtEnd && i > 1)
		{
			return 0;
		}
		if (a.HasMore && b.IsAtEnd)
		{
			return -1;
		}
		if (b.HasMore && a.IsAtEnd)
		{
			return 1;
		}
		if (a.CurrentLower <= b.CurrentLower)
		{
			return 1;
		}
		return -1;
	}

	public override string ToString()
	{
		// Decodes from Position to the end with the platform default encoding, the same encoding
		// the string conversions use.
		return Encoding.Default.GetString(Buffer, Position, Remaining);
	}

	internal void SetCurrent(byte value)
	{
		// Writes into the shared array, so every pointer over this buffer sees the new byte.
		Buffer[Position] = value;
	}

	public string ReadString(int count)
	{
		// Clamps like ReadBytes and does not advance Position.
		if (Buffer.Length - Position < count)
		{
			count = Buffer.Length - Position;
		}
		return Encoding.Default.GetString(Buffer, Position, count);
	}
}
