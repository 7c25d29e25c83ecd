/// <summary>
/// A mutable byte sequence with string-like operations: splitting, with or without double-quote
/// (byte 34) awareness, trimming whitespace or chosen bytes, searching, ordinal comparison with
/// optional ASCII case folding, substrings, concatenation and UTF-8 conversion. All state lives in
/// one byte array, and no shown path sets it to null. The byte[] constructor, the implicit byte[]
/// conversion, GetBytes() and Bytes share that array with the caller. Replace and the indexer
/// setter then change every holder of it. Split and Trim go through private core methods built on
/// Substring, which copies, and SubRange, which can return this instance unchanged.
/// </summary>
internal sealed class ByteString
{
	public ByteString()
	{
		this.buffer = new byte[0];
	}
	/// <summary>
	/// A null text yields an empty buffer. Otherwise the encoded bytes go to the byte[]
	/// constructor, which keeps that array without a second copy.
	/// </summary>
	public ByteString(string text, System.Text.Encoding encoding) : this((text != null) ? encoding.GetBytes(text) : new byte[0])
	{
	}
	/// <summary>
	/// The given array is adopted, not copied, so later writes through the indexer or Replace also
	/// change the caller's array. Null or zero-length input gets a fresh empty buffer.
	/// </summary>
	public ByteString(byte[] data)
	{
		if (data == null || data.Length == 0)
		{
			this.buffer = new byte[0];
			return;
		}
		this.buffer = data;
	}
	/// <summary>
	/// This overload copies, so the new instance is independent of data. Null data or a zero count
	/// gives an empty buffer; a bad offset or count is left to Buffer.BlockCopy to reject.
	/// </summary>
	public ByteString(byte[] data, int offset, int count)
	{
		if (data == null || count == 0)
		{
			this.buffer = new byte[0];
			return;
		}
		this.buffer = new byte[count];
		System.Buffer.BlockCopy(data, offset, this.buffer, 0, count);
	}
	public void Clear()
	{
		this.buffer = new byte[0];
	}
	/// <summary>
	/// Works in place and returns this instance for chaining. Any array shared with callers or with
	/// results of SubRange and Trim changes as well.
	/// </summary>
	public ByteString Replace(byte oldValue, byte newValue)
	{
		for (int i = 0; i < this.buffer.Length; i++)
		{
			if (this.buffer[i] == oldValue)
			{
				this.buffer[i] = newValue;
			}
		}
		return this;
	}
	public ByteString[] Split(byte separator, bool removeBlank)
	{
		return this.SplitCore(new byte[]
		{
			separator
		}, removeBlank);
	}
	public ByteString[] Split(byte[] separators, bool removeBlank)
	{
		return this.SplitCore(separators, removeBlank);
	}
	/// <summary>
	/// Byte 34 (ASCII double quote) both opens and closes a quoted run.
	/// </summary>
	public ByteString[] SplitQuoted(byte separator, bool removeBlank)
	{
		return this.SplitQuotedCore(new byte[]
		{
			separator
		}, 34, 34, removeBlank);
	}
	public ByteString[] SplitQuoted(byte[] separators, bool removeBlank)
	{
		return this.SplitQuotedCore(separators, 34, 34, removeBlank);
	}
	private static bool ContainsByte(byte[] set, byte value)
	{
		for (int i = 0; i < set.Length; i++)
		{
			if (set[i] == value)
			{
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// index is advanced before the separator test, so index - start - 1 is the length of the piece
	/// before the separator. Example: "a,b" on ',' gives "a" when index becomes 2, then "b" as the
	/// tail. Leading or doubled separators produce empty pieces, but a trailing separator adds no
	/// final empty piece, since start then equals Length. removeBlank drops whitespace-only pieces
	/// as well as empty ones; kept pieces are not trimmed.
	/// </summary>
	private ByteString[] SplitCore(byte[] separators, bool removeBlank)
	{
		System.Collections.Generic.List<ByteString> list = new System.Collections.Generic.List<ByteString>();
		int start = 0;
		int index = 0;
		while (index < this.Length)
		{
			byte b = this[index];
			index++;
			if (ByteString.ContainsByte(separators, b))
			{
				ByteString item = this.Substring(start, index - start - 1);
				if (!ByteString.IsNullOrWhiteSpace(item) || !removeBlank)
				{
					list.Add(item);
				}
				start = index;
			}
		}
		if (start < this.Length)
		{
			ByteString item2 = this.Substring(start);
			if (!ByteString.IsNullOrWhiteSpace(item2) || !removeBlank)
			{
				list.Add(item2);
			}
		}
		return list.ToArray();
	}
	/// <summary>
	/// Separators are ignored while inQuotes is set. Quote bytes stay inside the pieces, so callers
	/// can use Unquote afterwards. Example: a,"b,c",d gives a, "b,c" and d. An unclosed quote makes
	/// the rest of the input one piece.
	/// </summary>
	private ByteString[] SplitQuotedCore(byte[] separators, byte openQuote, byte closeQuote, bool removeBlank)
	{
		System.Collections.Generic.List<ByteString> list = new System.Collections.Generic.List<ByteString>();
		int start = 0;
		int index = 0;
		bool inQuotes = false;
		while (index < this.Length)
		{
			byte b = this[index];
			index++;
			if (!inQuotes && ByteString.ContainsByte(separators, b))
			{
				ByteString item = this.Substring(start, index - start - 1);
				if (!ByteString.IsNullOrWhiteSpace(item) || !removeBlank)
				{
					list.Add(item);
				}
				start = index;
				continue;
			}
			// The open test ends with continue, because both callers pass the same byte for open
			// and close. Without it, the close test below would end the quote on the same byte.
			if (!inQuotes && b == openQuote)
			{
				inQuotes = true;
				continue;
			}
			if (inQuotes && b == closeQuote)
			{
				inQuotes = false;
			}
		}
		if (start < this.Length)
		{
			ByteString item2 = this.Substring(start);
			if (!ByteString.IsNullOrWhiteSpace(item2) || !removeBlank)
			{
				list.Add(item2);
			}
		}
		return list.ToArray();
	}
	/// <summary>
	/// mode is one of TrimStartMode, TrimEndMode or TrimBothMode; num and num2 are the first and
	/// last bytes kept, inclusive. Example: "  ab " in both mode gives num 2 and num2 3, so "ab".
	/// All-whitespace input always ends with num2 = num - 1, which SubRange turns into an empty
	/// result.
	/// </summary>
	private ByteString TrimCore(int mode)
	{
		int num = 0;
		int num2 = this.Length - 1;
		if (mode != 1)
		{
			while (num < this.Length && ByteString.IsWhiteSpace(this[num]))
			{
				num++;
			}
		}
		if (mode != 0)
		{
			num2 = this.Length - 1;
			// The num2 >= num bound stops the end scan from crossing bytes the start scan already
			// skipped.
			while (num2 >= num && ByteString.IsWhiteSpace(this[num2]))
			{
				num2--;
			}
		}
		return this.SubRange(num, num2);
	}
	/// <summary>
	/// Same scan as the whitespace overload, but a byte is trimmed when it occurs anywhere in
	/// trimBytes.
	/// </summary>
	private ByteString TrimCore(byte[] trimBytes, int mode)
	{
		int num = 0;
		int num2 = this.Length - 1;
		if (mode != 1)
		{
			while (num < this.Length && ByteString.ContainsByte(trimBytes, this[num]))
			{
				num++;
			}
		}
		if (mode != 0)
		{
			num2 = this.Length - 1;
			while (num2 >= num && ByteString.ContainsByte(trimBytes, this[num2]))
			{
				num2--;
			}
		}
		return this.SubRange(num, num2);
	}
	/// <summary>
	/// end is inclusive, so the count is end - start + 1. When nothing was removed, this instance
	/// is returned and shares its buffer with the caller. An empty range gives a new empty
	/// instance, and any other range is a copy.
	/// </summary>
	private ByteString SubRange(int start, int end)
	{
		int num = end - start + 1;
		if (num == this.Length)
		{
			return this;
		}
		if (num == 0)
		{
			return new ByteString();
		}
		return this.Substring(start, num);
	}
	public ByteString TrimStart()
	{
		return this.TrimCore(0);
	}
	/// <summary>
	/// A null or empty set falls back to whitespace trimming, not to trimming nothing; the other
	/// Trim overloads below do the same.
	/// </summary>
	public ByteString TrimStart(ByteString trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimCore(0);
		}
		return this.TrimCore(trimBytes.GetBytes(), 0);
	}
	public ByteString TrimStart(byte[] trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimCore(0);
		}
		return this.TrimCore(trimBytes, 0);
	}
	public ByteString TrimEnd()
	{
		return this.TrimCore(1);
	}
	public ByteString TrimEnd(ByteString trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimCore(1);
		}
		return this.TrimCore(trimBytes.GetBytes(), 1);
	}
	public ByteString TrimEnd(byte[] trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimCore(1);
		}
		return this.TrimCore(trimBytes, 1);
	}
	/// <summary>
	/// Strips exactly one pair of outer 34 bytes and only when both ends have one. Example: a
	/// two-byte value of two quotes yields SubRange(1, 0), which is empty. A single quote byte is
	/// returned as is, and inner quotes are untouched.
	/// </summary>
	public ByteString Unquote()
	{
		if (this.Length <= 1)
		{
			return this;
		}
		if (this[0] == 34 && this[this.Length - 1] == 34)
		{
			return this.SubRange(1, this.Length - 2);
		}
		return this;
	}
	public ByteString Trim()
	{
		return this.TrimCore(2);
	}
	public ByteString Trim(ByteString trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimCore(2);
		}
		return this.TrimCore(trimBytes.GetBytes(), 2);
	}
	public ByteString Trim(byte[] trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimCore(2);
		}
		return this.TrimCore(trimBytes, 2);
	}
	public static bool IsNullOrEmpty(ByteString value)
	{
		return value == null || value.Length == 0;
	}
	/// <summary>
	/// True only for exactly LF (10) or CR LF (13, 10). A lone CR, or a longer value ending in a
	/// newline, gives false.
	/// </summary>
	public static bool IsNewLine(ByteString value)
	{
		if (value == null)
		{
			return false;
		}
		if (value.Length == 1 && value[0] == 10)
		{
			return true;
		}
		if (value.Length == 2 && value[0] == 13 && value[1] == 10)
		{
			return true;
		}
		return false;
	}
	/// <summary>
	/// An empty value also counts as whitespace, because the loop never runs.
	/// </summary>
	public static bool IsNullOrWhiteSpace(ByteString value)
	{
		if (value == null)
		{
			return true;
		}
		for (int i = 0; i < value.Length; i++)
		{
			if (!ByteString.IsWhiteSpace(value[i]))
			{
				return false;
			}
		}
		return true;
	}
	/// <summary>
	/// Covers space and tab through CR (9..13) only. Bytes of 128 and above are never whitespace,
	/// so bytes inside multi-byte UTF-8 sequences are not trimmed or treated as blank.
	/// </summary>
	private static bool IsWhiteSpace(byte value)
	{
		if (value == 32)
		{
			return true;
		}
		if (value >= 9 && value <= 13)
		{
			return true;
		}
		return false;
	}
	public static ByteString Concat(ByteString first, ByteString second)
	{
		return first + second;
	}
	/// <summary>
	/// Goes through the copying constructor and then the + operator, so the result never shares
	/// second's array.
	/// </summary>
	public static ByteString Concat(ByteString first, byte[] second)
	{
		return first + new ByteString(second, 0, second.Length);
	}
	public static ByteString Concat(ByteString first, byte[] second, int offset, int count)
	{
		return first + new ByteString(second, offset, count);
	}
	public static implicit operator ByteString(string value)
	{
		return new ByteString(value, System.Text.Encoding.UTF8);
	}
	/// <summary>
	/// Keeps the array itself; see the byte[] constructor.
	/// </summary>
	public static implicit operator ByteString(byte[] value)
	{
		return new ByteString(value);
	}
	public static ByteString operator +(ByteString a, ByteString b)
	{
		// A null side counts as empty; if both sides are null the result is empty.
		if (a == null && b == null)
		{
			return new ByteString();
		}
		// The result always gets a new array, even when one side is empty, so it never shares a
		// buffer with either operand.
		byte[] array = new byte[((a == null) ? 0 : a.Length) + ((b == null) ? 0 : b.Length)];
		int num = 0;
		if (a != null)
		{
			if (a.Length > 0)
			{
				System.Buffer.BlockCopy(a.buffer, 0, array, num, a.Length);
				num += a.Length;
			}
		}
		if (b != null)
		{
			if (b.Length > 0)
			{
				System.Buffer.BlockCopy(b.buffer, 0, array, num, b.Length);
			}
		}
		return new ByteString
		{
			buffer = array
		};
	}
	/// <summary>
	/// No own range check: a bad index fails in the array access. The setter writes into the
	/// possibly shared buffer.
	/// </summary>
	public byte this[int index]
	{
		get
		{
			return this.buffer[index];
		}
		set
		{
			this.buffer[index] = value;
		}
	}
	public int Length
	{
		get
		{
			return this.buffer.Length;
		}
	}
	public int IndexOfAny(byte[] anyOf)
	{
		return this.IndexOfAny(anyOf, 0, this.Length);
	}
	public int IndexOfAny(byte[] anyOf, int startIndex)
	{
		return this.IndexOfAny(anyOf, startIndex, this.Length - startIndex);
	}
	/// <summary>
	/// count limits the positions searched; startIndex may equal Length with count 0, which returns
	/// -1. An empty anyOf returns -1 before any range check, so bad indices then go unreported.
	/// </summary>
	public int IndexOfAny(byte[] anyOf, int startIndex, int count)
	{
		if (anyOf == null)
		{
			throw new System.ArgumentNullException();
		}
		if (anyOf.Length == 0)
		{
			return -1;
		}
		if (startIndex > this.Length)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		if (startIndex < 0)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		if (count < 0 || startIndex > this.Length - count)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		int num = startIndex + count;
		for (int i = startIndex; i < num; i++)
		{
			byte b = this[i];
			for (int j = 0; j < anyOf.Length; j++)
			{
				if (anyOf[j] == b)
				{
					return i;
				}
			}
		}
		return -1;
	}
	public int IndexOf(ByteString value)
	{
		return this.IndexOf(value, 0, this.Length, false);
	}
	public int IndexOf(ByteString value, bool ignoreCase)
	{
		return this.IndexOf(value, 0, this.Length, ignoreCase);
	}
	public int IndexOf(ByteString value, int startIndex)
	{
		return this.IndexOf(value, startIndex, this.Length - startIndex, false);
	}
	public int IndexOf(ByteString value, int startIndex, bool ignoreCase)
	{
		return this.IndexOf(value, startIndex, this.Length - startIndex, ignoreCase);
	}
	public int IndexOf(ByteString value, int startIndex, int count)
	{
		return this.IndexOf(value, startIndex, count, false);
	}
	/// <summary>
	/// The source must be non-empty to reach the range checks; for an empty source only startIndex
	/// &gt; 0 is rejected.
	/// </summary>
	public int IndexOf(ByteString value, int startIndex, int count, bool ignoreCase)
	{
		if (value == null)
		{
			throw new System.ArgumentNullException();
		}
		if (startIndex > this.Length)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		if (this.Length == 0)
		{
			if (value.Length == 0)
			{
				return 0;
			}
			return -1;
		}
		else
		{
			if (startIndex < 0)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			if (count < 0 || startIndex > this.Length - count)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			int num = startIndex + count;
			if (value.Length == 0 && num < this.Length)
			{
				return startIndex;
			}
			// Only start positions are limited by count. A match may run past startIndex + count
			// but must fit within this value, since Compare clips to Length. Example: "abcd"
			// searched for "cd" with startIndex 0 and count 3 tests i = 2 and returns 2.
			for (int i = startIndex; i < num; i++)
			{
				if (ByteString.Compare(this, i, value, 0, value.Length, ignoreCase) == 0)
				{
					return i;
				}
			}
			return -1;
		}
	}
	public int IndexOf(byte value)
	{
		return this.IndexOf(value, 0, this.Length, false);
	}
	public int IndexOf(byte value, bool ignoreCase)
	{
		return this.IndexOf(value, 0, this.Length, ignoreCase);
	}
	public int IndexOf(byte value, int startIndex)
	{
		return this.IndexOf(value, startIndex, this.Length - startIndex, false);
	}
	public int IndexOf(byte value, int startIndex, bool ignoreCase)
	{
		return this.IndexOf(value, startIndex, this.Length - startIndex, ignoreCase);
	}
	public int IndexOf(byte value, int startIndex, int count)
	{
		return this.IndexOf(value, startIndex, count, false);
	}
	/// <summary>
	/// With ignoreCase, only ASCII letters are folded, through CompareByte.
	/// </summary>
	public int IndexOf(byte value, int startIndex, int count, bool ignoreCase)
	{
		if (startIndex > this.Length)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		if (startIndex < 0)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		if (count < 0 || startIndex > this.Length - count)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		int num = startIndex + count;
		for (int i = startIndex; i < num; i++)
		{
			if (ByteString.CompareByte(this[i], value, ignoreCase) == 0)
			{
				return i;
			}
		}
		return -1;
	}
	public static int Compare(ByteString first, ByteString second)
	{
		return ByteString.Compare(first, second, false);
	}
	/// <summary>
	/// The result is only ever -1, 0 or 1. A null value sorts before any non-null one. length and
	/// length2 count down the bytes left, so after the common prefix the side with bytes left is
	/// larger. Example: "ab" against "abc" ends with 0 and 1, giving -1.
	/// </summary>
	public static int Compare(ByteString first, ByteString second, bool ignoreCase)
	{
		if (first == second)
		{
			return 0;
		}
		if (first == null)
		{
			if (second == null)
			{
				return 0;
			}
			return -1;
		}
		else
		{
			if (second == null)
			{
				return 1;
			}
			int length = first.Length;
			int length2 = second.Length;
			int num = (length > length2) ? length : length2;
			int i = 0;
			while (i < num && length > 0 && length2 > 0)
			{
				byte left = first[i];
				byte right = second[i];
				int num2 = ByteString.CompareByte(left, right, ignoreCase);
				if (num2 != 0)
				{
					return num2;
				}
				i++;
				length--;
				length2--;
			}
			if (length == length2)
			{
				return 0;
			}
			if (length < length2)
			{
				return -1;
			}
			return 1;
		}
	}
	public static int Compare(ByteString first, int firstIndex, ByteString second, int secondIndex, int count)
	{
		return ByteString.Compare(first, firstIndex, second, secondIndex, count, false);
	}
	/// <summary>
	/// Each window is clipped to the bytes its value has from its index, and a window cut short
	/// sorts first. Example: "abc" at 1 against "bcx" at 0 with count 3 clips to 2 and 3, matches
	/// "bc", then returns -1. A null side with count above 0 throws.
	/// </summary>
	public static int Compare(ByteString first, int firstIndex, ByteString second, int secondIndex, int count, bool ignoreCase)
	{
		if (first == second && firstIndex == secondIndex)
		{
			return 0;
		}
		if (first == null || second == null)
		{
			if (count > 0)
			{
				throw new System.ArgumentOutOfRangeException();
			}
		}
		if (first == null)
		{
			if (second == null)
			{
				return 0;
			}
			return -1;
		}
		else
		{
			if (second == null)
			{
				return 1;
			}
			if (firstIndex > first.Length || secondIndex > second.Length || firstIndex < 0 || secondIndex < 0 || count < 0)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			int remaining = count;
			int remaining2 = count;
			if (first.Length - firstIndex < remaining)
			{
				remaining = first.Length - firstIndex;
			}
			if (second.Length - secondIndex < remaining2)
			{
				remaining2 = second.Length - secondIndex;
			}
			int j = 0;
			while (j < count && remaining > 0 && remaining2 > 0)
			{
				byte left = first[j + firstIndex];
				byte right = second[j + secondIndex];
				int num2 = ByteString.CompareByte(left, right, ignoreCase);
				if (num2 != 0)
				{
					return num2;
				}
				j++;
				remaining--;
				remaining2--;
			}
			if (remaining == remaining2)
			{
				return 0;
			}
			if (remaining < remaining2)
			{
				return -1;
			}
			return 1;
		}
	}
	/// <summary>
	/// Folding adds 32 only to 65..90 (A..Z). Every other byte, including UTF-8 bytes of 128 and
	/// above, is compared by unsigned value.
	/// </summary>
	private static int CompareByte(byte left, byte right, bool ignoreCase)
	{
		if (ignoreCase)
		{
			if (left >= 65 && left <= 90)
			{
				left += 32;
			}
			if (right >= 65 && right <= 90)
			{
				right += 32;
			}
		}
		if (left == right)
		{
			return 0;
		}
		if (left < right)
		{
			return -1;
		}
		return 1;
	}
	public ByteString Substring(int startIndex)
	{
		return this.Substring(startIndex, this.Length - startIndex);
	}
	public ByteString Substring(int startIndex, int length)
	{
		if (startIndex < 0)
		{
			throw new System.ArgumentOutOfRangeException("startIndex");
		}
		if (startIndex > this.Length)
		{
			throw new System.ArgumentOutOfRangeException("startIndex");
		}
		if (length < 0)
		{
			throw new System.ArgumentOutOfRangeException("length");
		}
		// Written as startIndex > Length - length so the test cannot overflow, as startIndex +
		// length could.
		if (startIndex > this.Length - length)
		{
			throw new System.ArgumentOutOfRangeException("length");
		}
		if (length == 0)
		{
			return new ByteString();
		}
		// The copying constructor makes the result independent of this buffer.
		return new ByteString(this.buffer, startIndex, length);
	}
	/// <summary>
	/// Returns the live buffer, not a copy, so writes to it change this instance; use the ranged
	/// overload for a copy.
	/// </summary>
	public byte[] GetBytes()
	{
		return this.buffer;
	}
	public byte[] GetBytes(int startIndex, int length)
	{
		if (startIndex < 0 || startIndex > this.Length || startIndex > this.Length - length)
		{
			throw new System.ArgumentOutOfRangeException("startIndex");
		}
		if (length < 0)
		{
			throw new System.ArgumentOutOfRangeException("length");
		}
		byte[] array = new byte[length];
		System.Buffer.BlockCopy(this.buffer, startIndex, array, 0, length);
		return array;
	}
	public byte[] Bytes
	{
		get
		{
			return this.buffer;
		}
	}
	public override string ToString()
	{
		// Encoding.UTF8 decodes invalid byte sequences as U+FFFD rather than throwing.
		return System.Text.Encoding.UTF8.GetString(this.buffer, 0, this.buffer.Length);
	}
	public string ToString(System.Text.Encoding encoding)
	{
		return encoding.GetString(this.buffer, 0, this.buffer.Length);
	}
	private const int TrimStartMode = 0;
	private const int TrimEndMode = 1;
	private const int TrimBothMode = 2;
	/// <summary>
	/// Shared static instances. Writing into them through the indexer or Replace changes them for
	/// every user; Empty has no bytes to change.
	/// </summary>
	public static readonly ByteString Empty = new ByteString();
	public static readonly ByteString CrLf = new ByteString(new byte[]
	{
		13,
		10
	});
	/// <summary>
	/// Every constructor replaces this initial value, and no shown path sets it to null, so Length
	/// and the indexer need no null check.
	/// </summary>
	private byte[] buffer = new byte[0];
}
