/*
 * Gives a movable read position over a shared byte array for scanning text such as lines and
 * headers. The Find family, the line helpers, Clone and Search return new pointers over the same
 * array, while the increment and addition operators move the pointer they are given. Reading at
 * exactly the array's end yields 0 rather than throwing, and the scanning loops use that 0 as a
 * stop value. Strings are turned into bytes with Encoding.Default, so the bytes compared depend on
 * the platform's default encoding.
 */
using System;

namespace SelbeZaLib
{
	internal sealed class BytePointer
	{
		/// <summary>
		/// Shared by reference with every clone and every search result, so a write through SetByte
		/// shows through all of them.
		/// </summary>
		internal byte[] data;
		/// <summary>
		/// May equal data.Length, which counts as the end; nothing stops the operators from moving
		/// it past that or below zero.
		/// </summary>
		internal int index;

		public BytePointer()
		{
		} // BytePointer

		public byte[] Data
		{
			get
			{
				return data;
			}
		} // Data

		public static implicit operator BytePointer(byte[] buffer)
		{
			return new BytePointer(){
				data = buffer
			};
		} // operator

		public static implicit operator BytePointer(string buffer)
		{
			return new BytePointer(){
				data = System.Text.Encoding.Default.GetBytes(buffer)
			};
		} // operator

		public bool IsEnd
		{
			get
			{
				return index >= data.Length;
			}
		} // IsEnd

		public bool HasMore
		{
			get
			{
				return index < data.Length;
			}
		} // HasMore

		public int Index
		{
			get
			{
				return index;
			}
		} // Index

		public byte Current
		{
			get
			{
				// Only the exact end position is guarded; an index beyond the end or below zero
				// still throws from the array access.
				if (index == data.Length)
					return 0;
				return data[index];
			}
		} // Current

		public byte CurrentLower
		{
			get
			{
				if (index == data.Length)
					return 0;
				byte b = (byte)data[index];

				// Only ASCII 'A' to 'Z' are folded, by adding 32, so 'Q' (81) becomes 'q' (113)
				// and every other byte, including non-ASCII letters, is unchanged.
				if (b >= (byte)'A' && b <= (byte)'Z')
					b += (byte)32;

				return b;
			}
		} // CurrentLower

		public bool IsNull()
		{
			return data == null;
		} // IsNull

		public static bool operator >(BytePointer p1, BytePointer p2)
		{
			// Arrays compare by reference here, so two pointers over equal but separate arrays
			// count as unrelated and throw.
			if (p1.data.Equals(p2.data) == false)
			{
				throw new System.ArgumentException();
			}

			return p1.index > p2.index;
		} // operator

		public static bool operator >=(BytePointer p1, BytePointer p2)
		{
			if (p1.data.Equals(p2.data) == false)
			{
				throw new System.ArgumentException();
			}

			return p1.index >= p2.index;
		} // operator

		public static bool operator <(BytePointer p1, BytePointer p2)
		{
			if (p1.data.Equals(p2.data) == false)
			{
				throw new System.ArgumentException();
			}

			return p1.index < p2.index;
		} // operator

		public static bool operator <=(BytePointer p1, BytePointer p2)
		{
			if (p1.data.Equals(p2.data) == false)
			{
				throw new System.ArgumentException();
			}

			return p1.index <= p2.index;
		} // operator

		public byte[] ReadBytes(int count)
		{
			// The count is clamped to what is left and the index does not move; with 3 bytes left,
			// ReadBytes(10) returns 3 bytes.
			if (count > data.Length - index)
				count = data.Length - index;
			byte[] buffer = new byte[count];
			System.Buffer.BlockCopy(data, index, buffer, 0, count);
			return buffer;
		} // ReadBytes

		public byte[] RemainingBytes()
		{
			int len = data.Length - index;
			byte[] buf = new byte[len];
			System.Buffer.BlockCopy(data, index, buf, 0, len);
			return buf;
		} // RemainingBytes

		public byte Peek()
		{
			if (index == data.Length)
				return 0;
			return data[index];
		} // Peek

		public byte PeekAt(int offset)
		{
			// As with Current, only a position exactly at the end reads as 0.
			if (index + offset == data.Length)
				return 0;
			return data[index + offset];
		} // PeekAt

		public static BytePointer operator ++(BytePointer ptr)
		{
			// Changes this instance in place, so both prefix and postfix use move the same object
			// that any other holder sees.
			++ptr.index;
			return ptr;
		} // operator

		public static BytePointer operator +(BytePointer ptr, int offset)
		{
			// Unlike ordinary arithmetic, p + 3 moves p itself and returns that same instance, not
			// a new pointer.
			ptr.index += offset;
			return ptr;
		} // operator

		public static BytePointer operator --(BytePointer ptr)
		{
			--ptr.index;
			return ptr;
		} // operator

		public static int operator -(BytePointer p1, BytePointer p2)
		{
			// The difference in indices is taken without checking that both pointers share an
			// array.
			return p1.index - p2.index;
		} // operator

		public BytePointer CloneAt(int offset)
		{
			return new BytePointer(){
				data = data,
				index = index + offset
			};
		} // CloneAt

		public BytePointer Clone()
		{
			return new BytePointer(){
				data = data,
				index = index
			};
		} // Clone

		public int Remaining
		{
			get
			{
				return data.Length - index;
			}
		} // Remaining

		public BytePointer Find(char value)
		{
			return Find(System.Convert.ToByte(value));
		} // Find

		public BytePointer FindLast(char value)
		{
			return FindLast(System.Convert.ToByte(value));
		} // FindLast

		public BytePointer FindLast(byte value)
		{
			BytePointer temp = null;
			// Scans from the last byte down to the current index inclusive, so the match nearest
			// the end of the data wins.
			for (int i = data.Length - 1; i >= index; i--)
			{
				if (data[i] == value)
				{
					temp = new BytePointer();
					temp.index = i;
					temp.data = data;
					return temp;
				}
			}
			return temp;
		} // FindLast

		public BytePointer Find(byte value)
		{
			int i = 0;
			int len = data.Length;
			for (i = index; i < len; i++)
			{
				if (data[i] == value)
				{
					BytePointer temp = new BytePointer();
					temp.index = i;
					temp.data = data;
					return temp;
				}
			}
			return null;
		} // Find

		public BytePointer FindAny(byte[] values)
		{
			int i = 0;
			int len = data.Length;
			int j = 0;
			int buflen = values.Length;
			byte ch;

			for (i = index; i < len; i++)
			{
				ch = data[i];
				// The empty loop stops at the first value equal to ch; j below buflen means some
				// value matched.
				for (j = 0; j < buflen && ch != values[j]; j++);
				if (j < buflen)
				{
					BytePointer temp = new BytePointer();
					temp.index = i;
					temp.data = data;
					return temp;
				}
			}
			return null;
		} // FindAny

		public BytePointer FindAny(string values)
		{
			byte[] buf = System.Text.Encoding.Default.GetBytes(values);
			return FindAny(buf);
		} // FindAny

		public BytePointer NextLine()
		{
			// A '\r' followed by '\n' is stepped over as one break; any other match is stepped
			// over by a single byte. Returns null if no match remains.
			BytePointer temp = FindAny(exxurir.zgmntffc(6383));
			if (temp == null)
				return null;

			if (temp.Current == (byte)'\r')
			{
				++temp;
				if (temp.Current == (byte)'\n')
				{
					++temp;
				}
			}
			else
			{
				++temp;
			}

			return temp;
		} // NextLine

		public BytePointer FindLineBreak()
		{
			return FindAny(exxurir.zgmntffc(6361));
		} // FindLineBreak

		public BytePointer FindBlankLine()
		{
			BytePointer nptr = Clone();

			do
			{
				nptr = nptr.FindLineBreak();
				if (nptr == null)
					return null;

				// end with \r or \n
				if (nptr.Current == (byte)'\r')
				{
					++nptr;
					// find a \n, after \r
					if (nptr.Current == (byte)'\n')
					{
						++nptr;
					}
					continue;
				}

				++nptr;

			} while (nptr.Current != (byte)'\r' && nptr.Current != (byte)'\n');

			return nptr;
		} // FindBlankLine

		public BytePointer SkipBlankLine()
		{
			BytePointer nptr = Clone();

			do
			{
				nptr = nptr.FindLineBreak();
				if (nptr == null)
					return null;

				// end with \r or \n
				if (nptr.Current == (byte)'\r')
				{
					++nptr;
					// find a \n, after \r
					if (nptr.Current == (byte)'\n')
					{
						++nptr;
					}
					continue;
				}

				++nptr;

			} while (nptr.Current != (byte)'\r' && nptr.Current != (byte)'\n');

			// Steps over the empty line's own break in the same way as NextLine, so the result
			// points at the first byte after the blank line.
			if (nptr.Current == (byte)'\r')
			{
				++nptr;

				if (nptr.Current == (byte)'\n')
				{
					++nptr;
				}
			}
			else
			{
				++nptr;
			}

			return nptr;
		} // SkipBlankLine

		public BytePointer FindHeaderEnd()
		{
			BytePointer nptr = Clone();
			BytePointer tempold;

			do
			{
				nptr = nptr.FindLineBreak();
				if (nptr == null)
					return null;
				// Remembers where the last break found before the blank line started, which is the
				// position returned rather than the blank line itself.
				tempold = nptr.Clone();
				// end with \r or \n
				if (nptr.Current == (byte)'\r')
				{
					++nptr;
					// find a \n, after \r
					if (nptr.Current == (byte)'\n')
					{
						++nptr;
					}
					continue;
				}

				++nptr;

			} while (nptr.Current != (byte)'\r' && nptr.Current != (byte)'\n');

			return tempold;
		} // FindHeaderEnd

		public static int Compare(BytePointer first, string second)
		{
			BytePointer other = System.Text.Encoding.Default.GetBytes(second);
			return Compare(first, other);
		} // Compare

		public static int Compare(BytePointer first, BytePointer second)
		{
			BytePointer left = first.Clone();
			BytePointer right = second.Clone();
			// Both sides advance together while bytes match and the left has bytes left; at the
			// left's end Current reads 0.
			while (left.Current == right.Current && left.HasMore)
			{
				left++;
				right++;
			}

			// For "ab" against "ab", both reach the end where Current is 0, and left.IsEnd makes
			// the result 0.
			if (left.Current == right.Current && left.IsEnd)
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
		} // Compare

		public static int CompareIgnoreCase(BytePointer first, string second)
		{
			BytePointer other = System.Text.Encoding.Default.GetBytes(second);
			return CompareIgnoreCase(first, other);
		} // CompareIgnoreCase

		public static int CompareIgnoreCase(BytePointer first, BytePointer second)
		{
			BytePointer left = first.Clone();
			BytePointer right = second.Clone();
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
		} // CompareIgnoreCase

		public static int Compare(BytePointer first, string second, int count)
		{
			BytePointer other = System.Text.Encoding.Default.GetBytes(second);
			return Compare(first, other, count);
		} // Compare

		public static int Compare(BytePointer first, BytePointer second, int count)
		{
			BytePointer left = first.Clone();
			BytePointer right = second.Clone();
			// Counts positions already matched, starting at 1 for the first byte compared.
			int toupperdone = 1;
			while (left.Current == right.Current && left.HasMore && toupperdone < count)
			{
				left++;
				right++;
				toupperdone++;
			} // while

			// With "abc" against "abd" and count 2, the loop stops after advancing once with the
			// counter at 2 and 'b' equal to 'b', giving 0; with count 3 it stops on 'c' against
			// 'd', and since 'c' is not above 'd' the result is 1.
			if (left.Current == right.Current && toupperdone == count)
			{
				return 0;
			}

			// Both running out together after more than one byte counts as equal, even if fewer
			// than count bytes were compared.
			if (left.IsEnd && right.IsEnd && toupperdone > 1)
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
		} // Compare

		public static int CompareIgnoreCase(BytePointer first, string second, int count)
		{
			BytePointer other = System.Text.Encoding.Default.GetBytes(second);
			return CompareIgnoreCase(first, other, count);
		} // CompareIgnoreCase

		public static BytePointer Search(BytePointer source, string value)
		{
			BytePointer pattern = System.Text.Encoding.Default.GetBytes(value);
			BytePointer current = source.Clone();

			while (current.IsEnd == false)
			{
				// Compares as many bytes as the pattern holds, so only a full pattern match at
				// this position returns it; current is a clone, so the source pointer does not
				// move.
				if (Compare(current, pattern, pattern.Remaining) == 0)
				{
					return current;
				}

				++current;
			}

			return null;
		} // Search

		public static int CompareIgnoreCase(BytePointer first, BytePointer second, int count)
		{
			BytePointer left = first.Clone();
			BytePointer right = second.Clone();
			int toupperdone = 1;
			// Same counting as the case-sensitive version, but with bytes folded to lower case by
			// CurrentLower.
			while (left.CurrentLower == right.CurrentLower && left.HasMore && toupperdone < count)
			{
				left++;
				right++;
				toupperdone++;
			} // while

			if (left.CurrentLower == right.CurrentLower && toupperdone == count)
			{
				return 0;
			}

			if (left.IsEnd && right.IsEnd && toupperdone > 1)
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
		} // CompareIgnoreCase

		public override string ToString()
		{
			// Decodes from the current position to the end of the data, not the whole array.
			return System.Text.Encoding.Default.GetString(data, index, Remaining);
		} // ToString

		internal void SetByte(byte value)
		{
			// Writes into the shared array, so clones and search results over it see the change.
			data[index] = value;
		} // SetByte

		public string GetString(int count)
		{
			// Clamps like ReadBytes and leaves the position unchanged.
			if (data.Length - index < count)
				count = data.Length - index;
			return System.Text.Encoding.Default.GetString(data, index, count);
		} // GetString
	} // BytePointer
}
