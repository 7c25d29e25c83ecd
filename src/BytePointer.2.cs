/*
 * A movable cursor over a byte array, used to scan text-like data: a buffer plus an integer
 * position, with pointer-style operators that move the position in place and search methods that
 * return new cursors sharing the same array. Searches (IndexOf, IndexOfAny, the line-break
 * helpers) return null when nothing is found, so callers must check before use. Comparisons walk
 * two clones byte by byte and read 0 once a cursor reaches the end, which is how the end-of-input
 * cases are detected. Strings become bytes through Encoding.Default, both on conversion and in
 * ToString and GetString.
 */
using System;

internal sealed class BytePointer
{
	/// <summary>
	/// Shared array: Clone, CloneAt, the search results and the byte-array conversion all point at
	/// it rather than copying it, so a write through SetCurrent is seen by every cursor on it.
	/// </summary>
	internal Byte[] buffer;

	/// <summary>
	/// Index of the next byte to read; buffer.Length means the cursor is at the end.
	/// </summary>
	internal Int32 position;

	public BytePointer()
	{
	}

	public Byte[] Bytes
	{
		get
		{
			return this.buffer;
		}
	}

	/// <summary>
	/// Wraps the array itself, not a copy, with position 0.
	/// </summary>
	public static implicit operator BytePointer(Byte[] buffer)
	{
		return new BytePointer
		{
			buffer = buffer
		};
	}

	public static implicit operator BytePointer(String buffer)
	{
		return new BytePointer
		{
			buffer = System.Text.Encoding.Default.GetBytes(buffer)
		};
	}

	public Boolean IsAtEnd
	{
		get
		{
			return this.position >= this.buffer.Length;
		}
	}

	public Boolean HasMore
	{
		get
		{
			return this.position < this.buffer.Length;
		}
	}

	public Int32 Position
	{
		get
		{
			return this.position;
		}
	}

	/// <summary>
	/// Returns 0 when position equals buffer.Length, so loops can step onto the end and read a
	/// sentinel instead of throwing; the comparisons and line-break checks rely on this.
	/// </summary>
	public Byte Current
	{
		get
		{
			if (this.position == this.buffer.Length)
			{
				return 0;
			}
			return this.buffer[this.position];
		}
	}

	public Byte CurrentLower
	{
		get
		{
			if (this.position == this.buffer.Length)
			{
				return 0;
			}
			Byte b = this.buffer[this.position];
			// Only ASCII A–Z (65–90) are folded, e.g. 'G' 71 becomes 103 'g'; other bytes pass
			// through unchanged.
			if (b >= 65 && b <= 90)
			{
				b += 32;
			}
			return b;
		}
	}

	public Boolean IsNull()
	{
		return this.buffer == null;
	}

	/// <summary>
	/// Array Equals is reference equality, so ordering two cursors works only when they share the
	/// same array instance; otherwise ArgumentException is thrown.
	/// </summary>
	public static Boolean operator >(BytePointer p1, BytePointer p2)
	{
		if (!p1.buffer.Equals(p2.buffer))
		{
			throw new ArgumentException();
		}
		return p1.position > p2.position;
	}

	public static Boolean operator >=(BytePointer p1, BytePointer p2)
	{
		if (!p1.buffer.Equals(p2.buffer))
		{
			throw new ArgumentException();
		}
		return p1.position >= p2.position;
	}

	public static Boolean operator <(BytePointer p1, BytePointer p2)
	{
		if (!p1.buffer.Equals(p2.buffer))
		{
			throw new ArgumentException();
		}
		return p1.position < p2.position;
	}

	public static Boolean operator <=(BytePointer p1, BytePointer p2)
	{
		if (!p1.buffer.Equals(p2.buffer))
		{
			throw new ArgumentException();
		}
		return p1.position <= p2.position;
	}

	/// <summary>
	/// Copies up to count bytes from the position without moving it; a count past the end is cut to
	/// Remaining, e.g. 10 with 4 left gives 4 bytes.
	/// </summary>
	public Byte[] ReadBytes(Int32 count)
	{
		if (count > this.buffer.Length - this.position)
		{
			count = this.buffer.Length - this.position;
		}
		Byte[] array = new Byte[count];
		Buffer.BlockCopy(this.buffer, this.position, array, 0, count);
		return array;
	}

	/// <summary>
	/// Copies from the position to the end, without advancing.
	/// </summary>
	public Byte[] ReadToEnd()
	{
		Byte[] result = default(Byte[]);
		Int32 count = this.buffer.Length - this.position;
		result = new Byte[count];
		Buffer.BlockCopy(this.buffer, this.position, result, 0, count);
		return result;
	}

	public Byte Peek()
	{
		if (this.position == this.buffer.Length)
		{
			return 0;
		}
		return this.buffer[this.position];
	}

	/// <summary>
	/// Reads offset bytes ahead, giving 0 when that lands exactly on buffer.Length.
	/// </summary>
	public Byte PeekAt(Int32 offset)
	{
		if (this.position + offset == this.buffer.Length)
		{
			return 0;
		}
		return this.buffer[this.position + offset];
	}

	/// <summary>
	/// ++, + and -- change the operand's position and return the same instance, so every alias of
	/// that cursor moves too; Clone first to keep the original.
	/// </summary>
	public static BytePointer operator ++(BytePointer ptr)
	{
		ptr.position++;
		return ptr;
	}

	public static BytePointer operator +(BytePointer ptr, Int32 offset)
	{
		ptr.position += offset;
		return ptr;
	}

	public static BytePointer operator --(BytePointer ptr)
	{
		ptr.position--;
		return ptr;
	}

	/// <summary>
	/// Distance in bytes; unlike the relational operators it does not check that both share a
	/// buffer.
	/// </summary>
	public static Int32 operator -(BytePointer p1, BytePointer p2)
	{
		return p1.position - p2.position;
	}

	public BytePointer CloneAt(Int32 offset)
	{
		return new BytePointer
		{
			buffer = this.buffer,
			position = this.position + offset
		};
	}

	public BytePointer Clone()
	{
		return new BytePointer
		{
			buffer = this.buffer,
			position = this.position
		};
	}

	public Int32 Remaining
	{
		get
		{
			return this.buffer.Length - this.position;
		}
	}

	public BytePointer IndexOf(Char value)
	{
		return this.IndexOf(Convert.ToByte(value));
	}

	public BytePointer LastIndexOf(Char value)
	{
		return this.LastIndexOf(Convert.ToByte(value));
	}

	/// <summary>
	/// Scans backward from the last byte down to the current position, returning a new cursor at
	/// the match or null.
	/// </summary>
	public BytePointer LastIndexOf(Byte value)
	{
		BytePointer result = null;
		for (Int32 i = this.buffer.Length - 1; i >= this.position; i--)
		{
			if (this.buffer[i] == value)
			{
				result = new BytePointer();
				result.buffer = this.buffer;
				result.position = i;
				break;
			}
		}
		return result;
	}

	/// <summary>
	/// Scans forward from the position and returns a new cursor on the first match, or null; the
	/// receiver does not move.
	/// </summary>
	public BytePointer IndexOf(Byte value)
	{
		Int32 length = this.buffer.Length;
		BytePointer result = null;
		for (Int32 i = this.position; i < length; i++)
		{
			if (this.buffer[i] == value)
			{
				result = new BytePointer();
				result.buffer = this.buffer;
				result.position = i;
				break;
			}
		}
		return result;
	}

	/// <summary>
	/// For each byte, the whole values set is tried before moving on, so the result is the earliest
	/// position matching any entry.
	/// </summary>
	public BytePointer IndexOfAny(Byte[] values)
	{
		Int32 length = this.buffer.Length;
		Int32 count = values.Length;
		for (Int32 i = this.position; i < length; i++)
		{
			Byte b = this.buffer[i];
			for (Int32 j = 0; j < count; j++)
			{
				if (b == values[j])
				{
					BytePointer result = new BytePointer();
					result.position = i;
					result.buffer = this.buffer;
					return result;
				}
			}
		}
		return null;
	}

	public BytePointer IndexOfAny(String values)
	{
		Byte[] bytes = System.Text.Encoding.Default.GetBytes(values);
		return this.IndexOfAny(bytes);
	}

	/// <summary>
	/// Finds the first byte from the wcymdtx.zgnkpfjh(38726) set, then steps over it: a 13 followed
	/// by 10 counts as one two-byte break, anything else as one byte. The result points at the
	/// start of the next line, or is null if no break is found.
	/// </summary>
	public BytePointer NextLine()
	{
		BytePointer pointer = this.IndexOfAny(wcymdtx.zgnkpfjh(38726));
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
		return pointer;
	}

	public BytePointer FindLineBreak()
	{
		return this.IndexOfAny(wcymdtx.zgnkpfjh(38756));
	}

	/// <summary>
	/// Repeats the break search-and-skip until the byte after a break is itself 13 or 10, so the
	/// result points at the break forming an empty line; for "a\r\n\r\nb" that is index 3. Returns
	/// null if the input runs out first.
	/// </summary>
	public BytePointer FindBlankLine()
	{
		BytePointer pointer = this.Clone();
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

	/// <summary>
	/// Same search as FindBlankLine, then also skips that empty line's own break; for "a\r\n\r\nb"
	/// the result is index 5, the 'b'.
	/// </summary>
	public BytePointer AfterBlankLine()
	{
		BytePointer pointer = this.Clone();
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

	/// <summary>
	/// Keeps a clone of each break before skipping it, so the result is the break ending the last
	/// non-empty line; for "a\r\n\r\nb" that is index 1.
	/// </summary>
	public BytePointer BeforeBlankLine()
	{
		BytePointer pointer = this.Clone();
		BytePointer lineBreak;
		do
		{
			pointer = pointer.FindLineBreak();
			if (pointer == null)
			{
				return null;
			}
			lineBreak = pointer.Clone();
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
		return lineBreak;
	}

	public static Int32 Compare(BytePointer source, String text)
	{
		BytePointer pattern = System.Text.Encoding.Default.GetBytes(text);
		return BytePointer.Compare(source, pattern);
	}

	/// <summary>
	/// Advances two clones while bytes match; when left reaches its end both read 0, giving 0 for
	/// equal data. If left is longer it returns -1, and at a differing byte it returns 1 when
	/// left's byte is smaller or equal: for "abd" against "abc", 'd' 100 &gt; 'c' 99 gives -1.
	/// </summary>
	public static Int32 Compare(BytePointer first, BytePointer second)
	{
		BytePointer left = first.Clone();
		BytePointer right = second.Clone();
		while (left.Current == right.Current && left.HasMore)
		{
			left++;
			right++;
		}
		if (left.Current == right.Current && left.IsAtEnd)
		{
			return 0;
		}
		if (left.HasMore && right.IsAtEnd)
		{
			return -1;
		}
		if (right.HasMore && left.IsAtEnd)
		{
			return 1;
		}
		if (left.Current <= right.Current)
		{
			return 1;
		}
		return -1;
	}

	public static Int32 CompareIgnoreCase(BytePointer source, String text)
	{
		BytePointer pattern = System.Text.Encoding.Default.GetBytes(text);
		return BytePointer.CompareIgnoreCase(source, pattern);
	}

	/// <summary>
	/// Same steps as Compare, with both sides read through CurrentLower.
	/// </summary>
	public static Int32 CompareIgnoreCase(BytePointer first, BytePointer second)
	{
		BytePointer left = first.Clone();
		BytePointer right = second.Clone();
		while (left.CurrentLower == right.CurrentLower && left.HasMore)
		{
			left++;
			right++;
		}
		if (left.CurrentLower == right.CurrentLower && left.IsAtEnd)
		{
			return 0;
		}
		if (left.HasMore && right.IsAtEnd)
		{
			return -1;
		}
		if (right.HasMore && left.IsAtEnd)
		{
			return 1;
		}
		if (left.CurrentLower <= right.CurrentLower)
		{
			return 1;
		}
		return -1;
	}

	public static Int32 Compare(BytePointer source, String text, Int32 count)
	{
		BytePointer pattern = System.Text.Encoding.Default.GetBytes(text);
		return BytePointer.Compare(source, pattern, count);
	}

	/// <summary>
	/// matched counts bytes compared, starting at 1 for the first byte, and the loop stops once
	/// count is reached. Example: Find on "xxabc" with "abc" compares at index 2 with count 3; a
	/// and b match, matched reaches 3, c equals c, so 0. A count of 0 or 1 compares only the first
	/// byte.
	/// </summary>
	public static Int32 Compare(BytePointer first, BytePointer second, Int32 count)
	{
		BytePointer left = first.Clone();
		BytePointer right = second.Clone();
		Int32 matched = 1;
		while (left.Current == right.Current && left.HasMore && matched < count)
		{
			left++;
			right++;
			matched++;
		}
		if (left.Current == right.Current && matched == count)
		{
			return 0;
		}
		// Both cursors reached their ends together after at least one step, so data shorter than
		// count still counts as a match.
		if (left.IsAtEnd && right.IsAtEnd && matched > 1)
		{
			return 0;
		}
		if (left.HasMore && right.IsAtEnd)
		{
			return -1;
		}
		if (right.HasMore && left.IsAtEnd)
		{
			return 1;
		}
		if (left.Current <= right.Current)
		{
			return 1;
		}
		return -1;
	}

	public static Int32 CompareIgnoreCase(BytePointer source, String text, Int32 count)
	{
		BytePointer pattern = System.Text.Encoding.Default.GetBytes(text);
		return BytePointer.CompareIgnoreCase(source, pattern, count);
	}

	/// <summary>
	/// Tries a count-limited compare at each position from the source's current spot, returning a
	/// new cursor on the first match or null; the source does not move.
	/// </summary>
	public static BytePointer Find(BytePointer source, String text)
	{
		BytePointer pattern = System.Text.Encoding.Default.GetBytes(text);
		BytePointer pointer = source.Clone();
		while (!pointer.IsAtEnd)
		{
			if (BytePointer.Compare(pointer, pattern, pattern.Remaining) == 0)
			{
				return pointer;
			}
			pointer++;
		}
		return null;
	}

	/// <summary>
	/// Same steps as the count-limited Compare, on ASCII-lowercased bytes.
	/// </summary>
	public static Int32 CompareIgnoreCase(BytePointer first, BytePointer second, Int32 count)
	{
		BytePointer left = first.Clone();
		BytePointer right = second.Clone();
		Int32 matched = 1;
		while (left.CurrentLower == right.CurrentLower && left.HasMore && matched < count)
		{
			left++;
			right++;
			matched++;
		}
		if (left.CurrentLower == right.CurrentLower && matched == count)
		{
			return 0;
		}
		if (left.IsAtEnd && right.IsAtEnd && matched > 1)
		{
			return 0;
		}
		if (left.HasMore && right.IsAtEnd)
		{
			return -1;
		}
		if (right.HasMore && left.IsAtEnd)
		{
			return 1;
		}
		if (left.CurrentLower <= right.CurrentLower)
		{
			return 1;
		}
		return -1;
	}

	/// <summary>
	/// Decodes from the position to the end with Encoding.Default.
	/// </summary>
	public override String ToString()
	{
		return System.Text.Encoding.Default.GetString(this.buffer, this.position, this.Remaining);
	}

	/// <summary>
	/// Writes into the shared array at the current position.
	/// </summary>
	internal void SetCurrent(Byte value)
	{
		this.buffer[this.position] = value;
	}

	/// <summary>
	/// Decodes up to count bytes, cut to Remaining, without moving the position.
	/// </summary>
	public String GetString(Int32 count)
	{
		if (this.buffer.Length - this.position < count)
		{
			count = this.buffer.Length - this.position;
		}
		return System.Text.Encoding.Default.GetString(this.buffer, this.position, count);
	}
}
