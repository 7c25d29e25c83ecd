/*
 * Growable byte buffer that appends bytes, strings, segments and other builders into an oversized
 * array, keeping the valid bytes as the prefix counted by length. Searches, trimming, copying and
 * ToString all work only on that prefix. Strings are encoded with Encoding.Default when appended
 * or decoded, but search strings are encoded with ASCII. EnsureCapacity handles growth, doubling
 * the array below 10485760 bytes and adding 10485760 at a time above that.
 */
using System;
using System.Text;

namespace misavel
{
	internal sealed class ByteBuilder
	{
		public ByteBuilder()
		{
			this.length = 0;
			// The field initializer has already set buffer to an empty array, so GetGrownCapacity
			// returns 256 here.
			this.buffer = new byte[this.GetGrownCapacity()];
		}

		public ByteBuilder(int capacity)
		{
			this.length = 0;
			this.buffer = new byte[capacity];
		}

		public ByteBuilder(byte[] data)
		{
			if (data == null)
			{
				this.Reset();
				return;
			}
			this.length = data.Length;
			// At least 256 bytes are allocated, more when data is longer, so a 10-byte input still
			// leaves 246 bytes free.
			this.buffer = new byte[Math.Max(this.GetGrownCapacity(), this.length)];
			Buffer.BlockCopy(data, 0, this.buffer, 0, this.length);
		}

		public ByteBuilder(byte[] data, int offset, int count)
		{
			if (data == null)
			{
				this.Reset();
				return;
			}
			this.length = count;
			this.buffer = new byte[Math.Max(this.GetGrownCapacity(), this.length)];
			Buffer.BlockCopy(data, offset, this.buffer, 0, this.length);
		}

		~ByteBuilder()
		{
			this.Reset();
		}

		public void TrimEnd(string chars)
		{
			if (chars.Length == 0)
			{
				return;
			}
			byte[] bytes = Encoding.Default.GetBytes(chars);
			int removed = 0;
			// Walks back from the last valid byte and stops at the first byte not in the set. For
			// example, "ab \r\n" trimmed with " \r\n" drops three bytes and leaves length 2. Each
			// encoded byte is matched on its own, not as a whole character.
			for (int i = this.length - 1; i >= 0; i--)
			{
				bool found = false;
				for (int j = 0; j < bytes.Length; j++)
				{
					if (this.buffer[i] == bytes[j])
					{
						found = true;
						break;
					}
				}
				if (!found)
				{
					break;
				}
				removed++;
			}
			// Only length shrinks, and the trimmed bytes stay in the array.
			this.length -= removed;
		}

		public void Append(string text)
		{
			byte[] bytes = Encoding.Default.GetBytes(text);
			this.Append(bytes);
		}

		public void Clear()
		{
			// Keeps the current array so later appends reuse its capacity, while Reset replaces
			// it.
			this.length = 0;
		}

		public byte[] ToArray()
		{
			byte[] array = new byte[this.length];
			Buffer.BlockCopy(this.buffer, 0, array, 0, this.length);
			return array;
		}

		public byte[] ToArray(int count)
		{
			byte[] array = new byte[count];
			Buffer.BlockCopy(this.buffer, 0, array, 0, count);
			return array;
		}

		private void EnsureCapacity(int count)
		{
			// Returns only when free space strictly exceeds count, so an append that would exactly
			// fill the array still grows it.
			if (this.buffer.Length - this.length > count)
			{
				return;
			}
			byte[] array = this.buffer;
			int num = this.length;
			// New size is capacity plus the request, then doubled below 10485760 or increased by
			// 10485760 at or above it. For example, capacity 256 with 250 used and count 10 gives
			// 266, doubled to 532.
			int num2 = this.buffer.Length + count;
			if (num2 >= 10485760)
			{
				num2 += 10485760;
			}
			else
			{
				num2 *= 2;
			}
			this.buffer = new byte[num2];
			// Only the valid prefix is carried into the new array.
			Buffer.BlockCopy(array, 0, this.buffer, 0, num);
			this.length = num;
		}

		public void Append(byte[] data)
		{
			this.Append(data, 0, data.Length);
		}

		public void Append(ByteSegment segment)
		{
			// Takes everything from Offset to the end of Data.
			this.Append(segment.Data, segment.Offset, segment.Data.Length - segment.Offset);
		}

		public void Append(ByteSegment segment, int count)
		{
			this.Append(segment.Data, segment.Offset, count);
		}

		public void Append(byte value)
		{
			byte[] array = new byte[1];
			array[0] = value;
			this.Append(array);
		}

		public void Append(byte[] data, int offset, int count)
		{
			// Growth must come first, because BlockCopy writes count bytes starting at position
			// length.
			this.EnsureCapacity(count);
			Buffer.BlockCopy(data, offset, this.buffer, this.length, count);
			this.length += count;
		}

		public void Append(ByteBuilder other)
		{
			// Reads the other builder's array directly, limited to its valid length.
			this.Append(other.buffer, 0, other.Length);
		}

		public void Reset()
		{
			this.length = 0;
			this.buffer = null;
			// Unlike Clear, discards the old array, so the next append grows from this 2-byte
			// array.
			this.buffer = new byte[2];
		}

		private int GetGrownCapacity()
		{
			if (this.buffer.Length == 0)
			{
				return 256;
			}
			if (this.buffer.Length > 10485760)
			{
				return this.buffer.Length + 10485760;
			}
			return this.buffer.Length * 2;
		}

		public int Length
		{
			get
			{
				return this.length;
			}
		}

		public int IndexOf(string value)
		{
			// Search strings use ASCII while Append(string) uses Encoding.Default, so non-ASCII
			// text added by Append may not be found.
			byte[] bytes = Encoding.ASCII.GetBytes(value);
			return this.IndexOf(bytes);
		}

		public int IndexOf(byte value)
		{
			for (int i = 0; i < this.length; i++)
			{
				if (this.buffer[i] == value)
				{
					return i;
				}
			}
			return -1;
		}

		public int IndexOf(char value)
		{
			// The cast keeps only the low 8 bits of the character.
			return this.IndexOf((byte)value);
		}

		public int IndexOf(byte[] value)
		{
			if (value == null)
			{
				return -1;
			}
			if (value.Length == 0)
			{
				return -1;
			}
			if (this.length < value.Length)
			{
				return -1;
			}
			// Tries each start position in turn and counts matching bytes. For example, searching
			// "abcabc" for "bc" returns 1.
			for (int i = 0; i < this.length; i++)
			{
				int num = i;
				int num2 = 0;
				while (num < this.length && num2 < value.Length && this.buffer[num] == value[num2])
				{
					num++;
					num2++;
				}
				if (num2 == value.Length)
				{
					return i;
				}
			}
			return -1;
		}

		public int LastIndexOf(string value)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(value);
			return this.LastIndexOf(bytes);
		}

		public int LastIndexOf(byte[] value)
		{
			if (value == null)
			{
				return -1;
			}
			if (value.Length == 0)
			{
				return -1;
			}
			for (int i = this.length - 1; i >= 0; i--)
			{
				int num = i;
				int num2 = 0;
				// A match must end within length, so start positions near the end that run out of
				// bytes fail. Searching "abcabc" for "bc" returns 4.
				while (num < this.length && num2 < value.Length && this.buffer[num] == value[num2])
				{
					num++;
					num2++;
				}
				if (num2 == value.Length)
				{
					return i;
				}
			}
			return -1;
		}

		public int LastIndexOf(char value)
		{
			return this.LastIndexOf((byte)value);
		}

		public int LastIndexOf(byte value)
		{
			for (int i = this.length - 1; i >= 0; i--)
			{
				if (this.buffer[i] == value)
				{
					return i;
				}
			}
			return -1;
		}

		public override string ToString()
		{
			return Encoding.Default.GetString(this.buffer, 0, this.length);
		}

		private int length;

		internal byte[] buffer = new byte[0];
	}
}
