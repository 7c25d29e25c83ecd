/// <summary>
/// A cursor over a byte array: `position` indexes into `data`, and reading exactly at the end gives
/// 0 instead of throwing. The `++`, `+` and `--` operators move the same instance and return it.
/// `Offset`, `Clone` and the search methods return new pointers that share the same array. The
/// search methods return null when nothing matches. The line helpers treat CR, LF or CRLF as one
/// break, so a header block can be split from the body at the first empty line. The comparisons
/// walk clones of both pointers, so the caller's positions do not move.
/// </summary>
internal sealed class BytePointer
{
	/// <summary>
	/// Shared by reference among every pointer made by `Clone`, `Offset` or a search, so
	/// `SetCurrent` writes are seen by all of them.
	/// </summary>
	internal byte[] data;

	internal int position;

	public byte[] Data
	{
		get
		{
			return data;
		}
	}

	/// <summary>
	/// Wraps the given array without copying it and starts at position 0.
	/// </summary>
	public static implicit operator BytePointer(byte[] buffer)
	{
		return new BytePointer
		{
			data = buffer
		};
	}

	/// <summary>
	/// The bytes come from `Encoding.Default`, so non-ASCII text depends on the runtime's default
	/// code page.
	/// </summary>
	public static implicit operator BytePointer(string buffer)
	{
		return new BytePointer
		{
			data = System.Text.Encoding.Default.GetBytes(buffer)
		};
	}

	public bool IsEnd
	{
		get
		{
			return position >= data.Length;
		}
	}

	public bool HasMore
	{
		get
		{
			return position < data.Length;
		}
	}

	public int Position
	{
		get
		{
			return position;
		}
	}

	public byte Current
	{
		get
		{
			// Only the exact end position gives the 0 sentinel; a position beyond the end still
			// indexes the array.
			if (position == data.Length)
			{
				return 0;
			}
			return data[position];
		}
	}

	public byte CurrentLower
	{
		get
		{
			if (position == data.Length)
			{
				return 0;
			}
			byte result = data[position];
			// Only ASCII 'A'..'Z' (65..90) fold to lowercase by adding 32, e.g. 'H' 72 becomes 'h'
			// 104; other bytes pass unchanged.
			if (result >= 65 && result <= 90)
			{
				result += 32;
			}
			return result;
		}
	}

	public bool IsNull()
	{
		return data == null;
	}

	public static bool operator >(BytePointer p1, BytePointer p2)
	{
		// Arrays compare by reference here, so both pointers must share one buffer or an
		// `ArgumentException` is thrown.
		if (!p1.data.Equals(p2.data))
		{
			throw new System.ArgumentException();
		}
		return p1.position > p2.position;
	}

	public static bool operator >=(BytePointer p1, BytePointer p2)
	{
		if (!p1.data.Equals(p2.data))
		{
			throw new System.ArgumentException();
		}
		return p1.position >= p2.position;
	}

	public static bool operator <(BytePointer p1, BytePointer p2)
	{
		if (!p1.data.Equals(p2.data))
		{
			throw new System.ArgumentException();
		}
		return p1.position < p2.position;
	}

	public static bool operator <=(BytePointer p1, BytePointer p2)
	{
		if (!p1.data.Equals(p2.data))
		{
			throw new System.ArgumentException();
		}
		return p1.position <= p2.position;
	}

	public byte[] GetBytes(int count)
	{
		// The count is clamped to what is left, e.g. length 10 at position 7 with count 5 copies 3
		// bytes.
		if (count > data.Length - position)
		{
			count = data.Length - position;
		}
		byte[] array = new byte[count];
		System.Buffer.BlockCopy(data, position, array, 0, count);
		return array;
	}

	public byte[] GetRemainingBytes()
	{
		int count = data.Length - position;
		byte[] result = new byte[count];
		System.Buffer.BlockCopy(data, position, result, 0, count);
		return result;
	}

	public byte Peek()
	{
		if (position == data.Length)
		{
			return 0;
		}
		return data[position];
	}

	public byte PeekAt(int offset)
	{
		// Yields 0 only when `position + offset` lands exactly on the end.
		if (position + offset == data.Length)
		{
			return 0;
		}
		return data[position + offset];
	}

	/// <summary>
	/// Mutates the instance in place, so every reference to this pointer moves; call `Clone` first
	/// to keep the old position.
	/// </summary>
	public static BytePointer operator ++(BytePointer ptr)
	{
		ptr.position++;
		return ptr;
	}

	public static BytePointer operator +(BytePointer ptr, int offset)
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
	/// Gives the byte distance between two positions; unlike the relational operators, it does not
	/// check that both pointers share the buffer.
	/// </summary>
	public static int operator -(BytePointer p1, BytePointer p2)
	{
		return p1.position - p2.position;
	}

	public BytePointer Offset(int offset)
	{
		return new BytePointer
		{
			data = data,
			position = position + offset
		};
	}

	public BytePointer Clone()
	{
		return new BytePointer
		{
			data = data,
			position = position
		};
	}

	public int Remaining
	{
		get
		{
			return data.Length - position;
		}
	}

	public BytePointer IndexOf(char value)
	{
		// `Convert.ToByte` throws `OverflowException` for chars above 255.
		return IndexOf(System.Convert.ToByte(value));
	}

	public BytePointer LastIndexOf(char value)
	{
		return LastIndexOf(System.Convert.ToByte(value));
	}

	public BytePointer LastIndexOf(byte value)
	{
		// Scans backward from the last byte and stops at the current position, which is included.
		for (int i = data.Length - 1; i >= position; i--)
		{
			if (data[i] == value)
			{
				return new BytePointer
				{
					data = data,
					position = i
				};
			}
		}
		return null;
	}

	public BytePointer IndexOf(byte value)
	{
		int length = data.Length;
		for (int i = position; i < length; i++)
		{
			if (data[i] == value)
			{
				return new BytePointer
				{
					data = data,
					position = i
				};
			}
		}
		return null;
	}

	public BytePointer IndexOfAny(byte[] values)
	{
		int length = data.Length;
		int count = values.Length;
		for (int i = position; i < length; i++)
		{
			byte b = data[i];
			for (int j = 0; j < count; j++)
			{
				if (b == values[j])
				{
					return new BytePointer
					{
						data = data,
						position = i
					};
				}
			}
		}
		return null;
	}

	public BytePointer IndexOfAny(string values)
	{
		byte[] bytes = System.Text.Encoding.Default.GetBytes(values);
		return IndexOfAny(bytes);
	}

	public BytePointer NextLine()
	{
		// Example: for "ab\r\ncd" from 0, the CR is found at 2, the LF at 3 is skipped too, and
		// the pointer ends at 4 on 'c'; a lone CR or LF advances one byte.
		BytePointer pointer = IndexOfAny("\r\n");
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

	public BytePointer FindLineEnd()
	{
		return IndexOfAny("\r\n");
	}

	public BytePointer FindBlankLine()
	{
		// Works on a clone so this pointer does not move.
		BytePointer pointer = Clone();
		do
		{
			pointer = pointer.FindLineEnd();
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

	public BytePointer FindBodyStart()
	{
		BytePointer pointer = Clone();
		do
		{
			pointer = pointer.FindLineEnd();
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
		// After the loop it steps over the empty line's own break, e.g. "A: 1\r\n\r\nbody" yields
		// position 8 on 'b' (`FindBlankLine` would yield 6).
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
			pointer = pointer.FindLineEnd();
			if (pointer == null)
			{
				return null;
			}
			// A clone is kept because `pointer` is stepped forward below; in the "A:
			// 1\r\n\r\nbody" example the result is 4, the break ending the last header line.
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
		BytePointer other = System.Text.Encoding.Default.GetBytes(second);
		return Compare(first, other);
	}

	public static int Compare(BytePointer first, BytePointer second)
	{
		BytePointer left = first.Clone();
		BytePointer right = second.Clone();
		// The walk stops at the first difference or when `left` reaches its end; the end reads as
		// 0 on either side.
		while (left.Current == right.Current && left.HasMore)
		{
			left++;
			right++;
		}
		if (left.Current == right.Current && left.IsEnd)
		{
			return 0;
		}
		// The sign is the reverse of the usual order: a longer `first` gives -1, and a smaller
		// byte in `first` gives 1, e.g. "abc" vs "abd" gives 1.
		if (left.HasMore && right.IsEnd)
		{
			return -1;
		}
		if (right.HasMore && left.IsEnd)
		{
			return 1;
		}
		if (left.Current <= right.Current)
		{
			return 1;
		}
		return -1;
	}

	public static int CompareIgnoreCase(BytePointer first, string second)
	{
		BytePointer other = System.Text.Encoding.Default.GetBytes(second);
		return CompareIgnoreCase(first, other);
	}

	public static int CompareIgnoreCase(BytePointer first, BytePointer second)
	{
		BytePointer left = first.Clone();
		BytePointer right = second.Clone();
		// Same walk as `Compare` but on ASCII-lowercased bytes.
		while (left.CurrentLower == right.CurrentLower && left.HasMore)
		{
			left++;
			right++;
		}
		if (left.CurrentLower == right.CurrentLower && left.IsEnd)
		{
			return 0;
		}
		if (left.HasMore && right.IsEnd)
		{
			return -1;
		}
		if (right.HasMore && left.IsEnd)
		{
			return 1;
		}
		if (left.CurrentLower <= right.CurrentLower)
		{
			return 1;
		}
		return -1;
	}

	public static int Compare(BytePointer first, string second, int count)
	{
		BytePointer other = System.Text.Encoding.Default.GetBytes(second);
		return Compare(first, other, count);
	}

	public static int Compare(BytePointer first, BytePointer second, int count)
	{
		BytePointer left = first.Clone();
		BytePointer right = second.Clone();
		// `matched` counts the byte under the cursor, so it starts at 1. With "HTTP/1.1" vs "HTTP"
		// and count 4, the walk stops at index 3 with matched 4 and returns 0 as a prefix match.
		int matched = 1;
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
		// Equal inputs shorter than `count` still match, e.g. "ab" vs "ab" with count 5 ends both
		// at the end with matched 3.
		if (left.IsEnd && right.IsEnd && matched > 1)
		{
			return 0;
		}
		if (left.HasMore && right.IsEnd)
		{
			return -1;
		}
		if (right.HasMore && left.IsEnd)
		{
			return 1;
		}
		if (left.Current <= right.Current)
		{
			return 1;
		}
		return -1;
	}

	public static int CompareIgnoreCase(BytePointer first, string second, int count)
	{
		BytePointer other = System.Text.Encoding.Default.GetBytes(second);
		return CompareIgnoreCase(first, other, count);
	}

	public static BytePointer Find(BytePointer source, string value)
	{
		BytePointer pattern = System.Text.Encoding.Default.GetBytes(value);
		BytePointer pointer = source.Clone();
		while (true)
		{
			if (!pointer.IsEnd)
			{
				// Uses the pattern length as the count, so this is a prefix test at each start;
				// the search slides one byte at a time and returns the working clone at the first
				// match.
				if (Compare(pointer, pattern, pattern.Remaining) == 0)
				{
					return pointer;
				}
				pointer++;
				continue;
			}
			return null;
		}
	}

	public static int CompareIgnoreCase(BytePointer first, BytePointer second, int count)
	{
		BytePointer left = first.Clone();
		BytePointer right = second.Clone();
		int matched = 1;
		// Case-folded twin of the counted `Compare`, with the same rules for `matched` and for
		// early end.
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
		if (left.IsEnd && right.IsEnd && matched > 1)
		{
			return 0;
		}
		if (left.HasMore && right.IsEnd)
		{
			return -1;
		}
		if (right.HasMore && left.IsEnd)
		{
			return 1;
		}
		if (left.CurrentLower <= right.CurrentLower)
		{
			return 1;
		}
		return -1;
	}

	public override string ToString()
	{
		// Decodes from the current position to the end of the array.
		return System.Text.Encoding.Default.GetString(data, position, Remaining);
	}

	internal void SetCurrent(byte value)
	{
		data[position] = value;
	}

	public string GetString(int count)
	{
		// Clamps `count` to the bytes left, as `GetBytes` does.
		if (data.Length - position < count)
		{
			count = data.Length - position;
		}
		return System.Text.Encoding.Default.GetString(data, position, count);
	}
}
