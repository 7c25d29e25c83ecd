/// <summary>
/// Wraps a byte array and a movable read position so text can be parsed in place. The implicit
/// conversions create a pointer at offset 0, the operators move it, and the search methods return
/// new pointers into the same array, or null when nothing matches. Reading at exactly the end gives
/// 0 instead of throwing, so the scan and compare loops treat the end like a terminator byte.
/// Clones share the array, so SetValue through one pointer is seen by all of them, while moving one
/// pointer leaves its clones where they are.
/// </summary>
internal sealed class ByteArrayPointer {
	public ByteArrayPointer() {}
	public byte[] Buffer { get { return buffer; } }

    /// <summary>
    /// Shared by reference with every clone and search result; it is null only when the pointer was
    /// built from a null byte[], which IsNull reports.
    /// </summary>
    internal byte[] buffer;
    /// <summary>
    /// Index of the current byte. Reads are valid for 0 &lt;= offset &lt;= buffer.Length, but the
    /// movement operators do not clamp it.
    /// </summary>
    internal int offset;

	public static implicit operator ByteArrayPointer(byte[] buffer) {
		return new ByteArrayPointer { buffer = buffer };
	}

	public static implicit operator ByteArrayPointer(string buffer) {
		// Encodes with Encoding.Default into a new array, with the offset starting at 0.
		return new ByteArrayPointer { buffer = System.Text.Encoding.Default.GetBytes(buffer) };
	}

	/// <summary>
	/// Also true when the offset has been moved past the end.
	/// </summary>
	public bool IsEnd { get { return offset >= buffer.Length; } }
	public bool IsNotEnd { get { return offset < buffer.Length; } }

	public int Offset { get { return this.offset; } }

	public byte Value {
		get {
			// Returning 0 at exactly the end lets loops read one step past the last byte without
			// an exception.
			if (this.offset == this.buffer.Length)
				return 0;
			return this.buffer[this.offset];
		}
	}
	public byte LowerValue {
		get {
			if (this.offset == this.buffer.Length)
				return (byte) 0;
			byte num = this.buffer[this.offset];
			// Adds 32 to bytes 65–90 ('A'–'Z'), so 'Q' (81) becomes 'q' (113). All other bytes,
			// including those above 127, are returned unchanged.
			switch (num) {
				case (byte) 65U:
				case (byte) 66U:
				case (byte) 67U:
				case (byte) 68U:
				case (byte) 69U:
				case (byte) 70U:
				case (byte) 71U:
				case (byte) 72U:
				case (byte) 73U:
				case (byte) 74U:
				case (byte) 75U:
				case (byte) 76U:
				case (byte) 77U:
				case (byte) 78U:
				case (byte) 79U:
				case (byte) 80U:
				case (byte) 81U:
				case (byte) 82U:
				case (byte) 83U:
				case (byte) 84U:
				case (byte) 85U:
				case (byte) 86U:
				case (byte) 87U:
				case (byte) 88U:
				case (byte) 89U:
				case (byte) 90U:
					num += (byte) 32U;
					break;
			}
			return num;
		}
	}
	public bool IsNull() { return this.buffer == null; }
	public static bool operator >(ByteArrayPointer p1, ByteArrayPointer p2) {
		// Arrays use reference equality, so both pointers must come from the same array object;
		// otherwise this throws. Only then are the offsets compared.
		if (!p1.buffer.Equals(p2.buffer))
			throw new System.ArgumentException();
		return p1.offset > p2.offset;
	}

	public static bool operator >=(ByteArrayPointer p1, ByteArrayPointer p2) {
		if (!p1.buffer.Equals(p2.buffer))
			throw new System.ArgumentException();
		return p1.offset >= p2.offset;
	}

    public static bool operator <(ByteArrayPointer p1, ByteArrayPointer p2) {
		if (!p1.buffer.Equals(p2.buffer))
			throw new System.ArgumentException();
        return p1.offset < p2.offset;
	}

	public static bool operator <=(ByteArrayPointer p1, ByteArrayPointer p2) {
		if (!p1.buffer.Equals(p2.buffer))
			throw new System.ArgumentException();
		return p1.offset <= p2.offset;
	}

	public byte[] GetBytes(int count) {
		// Clamps to the bytes that remain: with length 10, offset 7 and count 5, three bytes are
		// copied.
		if (count > this.buffer.Length - this.offset)
            count = this.buffer.Length - this.offset;
		byte[] numArray = new byte[count];
		System.Buffer.BlockCopy(this.buffer, this.offset, numArray, 0, count);
		return numArray;
	}
	
	public byte[] GetRemainingBytes() {
		int length = this.buffer.Length - this.offset;
		byte[] numArray = new byte[length];
		System.Buffer.BlockCopy(this.buffer, this.offset, numArray, 0, length);
		return numArray;
	}

	public byte GetByte() {
		if (this.offset == this.buffer.Length)
			return 0;
        return this.buffer[this.offset];
	}

	public byte GetByte(int index) {
		// The index is relative to the offset; 0 is returned only when offset + index lands
		// exactly on the end.
		if (this.offset + index == this.buffer.Length)
			return 0;
        return this.buffer[this.offset + index];
	}

	public static ByteArrayPointer operator ++(ByteArrayPointer ptr) {
		// Changes this instance and returns it, so ptr++ moves every variable that refers to it.
		// Clone first if the old position must be kept.
		++ptr.offset;
		return ptr;
	}

	public static ByteArrayPointer operator +(ByteArrayPointer ptr, int offset) {
        // p + 3 also moves p itself, because the same instance is changed and returned.
        ptr.offset = ptr.offset + offset;
		return ptr;
	}

	public static ByteArrayPointer operator --(ByteArrayPointer ptr) {
		--ptr.offset;
		return ptr;
	}

	public static int operator -(ByteArrayPointer p1, ByteArrayPointer p2) {
		// Distance between the two offsets, e.g. 12 - 5 = 7.
		return p1.offset - p2.offset;
	}

	public ByteArrayPointer CloneWithOffset(int count) {
		// New instance on the same array; this pointer does not move.
		return new ByteArrayPointer { buffer = this.buffer, offset = this.offset + count };
	}

	public ByteArrayPointer Clone() {
		return new ByteArrayPointer { buffer = this.buffer, offset = this.offset };
	}

	public int Length { get { return this.buffer.Length - this.offset; } }

	public ByteArrayPointer IndexOf(char value) {
		// Convert.ToByte throws OverflowException for chars above 255.
		return IndexOf(System.Convert.ToByte(value));
	}

	public ByteArrayPointer LastIndexOf(char value) {
		return LastIndexOf(System.Convert.ToByte(value));
	}

	//quick search from end
	public ByteArrayPointer LastIndexOf(byte value) {
		ByteArrayPointer byteArrayPointer = null;
		// Scans backward from the last byte down to the current offset, inclusive.
		for (int index = this.buffer.Length - 1; index >= this.offset; --index) {
			if (this.buffer[index] == value) {
				byteArrayPointer = new ByteArrayPointer();
				byteArrayPointer.offset = index;
				byteArrayPointer.buffer = this.buffer;
				break;
			}
		}
		return byteArrayPointer;
	}

	public ByteArrayPointer IndexOf(byte value) {
		ByteArrayPointer byteArrayPointer = null;
		int num1 = this.offset;
		int length = this.buffer.Length;
		for (int index = num1; index < length; ++index) {
			if (this.buffer[index] == value) {
				byteArrayPointer = new ByteArrayPointer();
				byteArrayPointer.offset = index;
				byteArrayPointer.buffer = this.buffer;
				break;
			}
		}
		return byteArrayPointer;
	}

	public ByteArrayPointer IndexOfAny(byte[] values) {
		ByteArrayPointer byteArrayPointer = null;
		int num1 = this.offset;
		int length1 = this.buffer.Length;
		int length2 = values.Length;
		// For each position from the offset, tests every candidate byte and returns at the first
		// hit.
		for (int index1 = num1; index1 < length1; ++index1) {
			byte current = this.buffer[index1];
			for (int index2 = 0; index2 < length2; ++index2) {
				if (current == values[index2]) {
					byteArrayPointer = new ByteArrayPointer();
					byteArrayPointer.offset = index1;
					byteArrayPointer.buffer = this.buffer;
					return byteArrayPointer;
				}
			}
		}
		return byteArrayPointer;
	}

	public ByteArrayPointer IndexOfAny(string values) 
	{
		byte[] bytes = System.Text.Encoding.Default.GetBytes(values);
		return IndexOfAny(bytes);
	}

	public ByteArrayPointer NextLine() 
	{
		// Finds the next byte from the set returned by kquxusl.zteftmvp(23376). A 13 is stepped
		// over together with a directly following 10, so the pair counts as one break; any other
		// matched byte is stepped over alone. The result points at the start of the next line,
		// which may be the end of the buffer.
		ByteArrayPointer CR = IndexOfAny(kquxusl.zteftmvp(23376));

		if (CR == null)
			return null;

        if (CR.Value == 13)
        {
            CR++;
            if (CR.Value == 10)
                CR++;
        }
        else
        {
            CR++;
        }
		
		return CR;
	}

    public ByteArrayPointer FindLineBreak()
    {
        // First byte at or after the offset that belongs to the set returned by
        // kquxusl.zteftmvp(23177), or null if there is none.
        return IndexOfAny(kquxusl.zteftmvp(23177));
    }

    public ByteArrayPointer FindBlankLine()
    {
        // Moves a clone, so the caller's pointer stays in place.
        ByteArrayPointer lf = Clone();
        do
        {
            lf = lf.FindLineBreak();
            if (lf == null)
                return null;
            if (lf.Value == (byte)13)
            {
                lf++;
                if (lf.Value == (byte)10)
                    lf++;
            }
            else
            {
                lf++;
            }
        }
        while (lf.Value != (byte)13 && lf.Value != (byte)10);
        return lf;
    }

    public ByteArrayPointer FindBody()
    {
        // Say the break found is the 13 at offset 4 of "A: b" followed by 13,10,13,10. lf moves to
        // 6, byte 6 is 13, so the loop stops, and the steps below move lf past the empty line to
        // offset 8.
        ByteArrayPointer lf = Clone();
        do
        {
            lf = lf.FindLineBreak();
            if (lf == null)
                return null;
            if (lf.Value == (byte)13)
            {
                lf++;
                if (lf.Value == (byte)10)
                    lf++;
            }
            else
            {
                lf++;
            }
        }
        while (lf.Value != (byte)13 && lf.Value != (byte)10);

        if (lf.Value == (byte)13)
        {
            lf++;
            if (lf.Value == (byte)10)
                lf++;
        }
        else
        {
            lf++;
        }

        return lf;
    }

    public ByteArrayPointer FindHeaderEnd()
    {
        ByteArrayPointer lf = Clone();
        ByteArrayPointer dotptr;

        do
        {
            lf = lf.FindLineBreak();
            if (lf == null)
                return null;
            // Records the break before it is skipped. When the loop ends, dotptr is the break that
            // ends the last non-empty line, which is offset 4 in the FindBody example.
            dotptr = lf.Clone();
            if (lf.Value == (byte)13)
            {
                lf++;
                if (lf.Value == (byte)10)
                    lf++;
            }
            else
            {
                lf++;
            }
        }
        while (lf.Value != (byte)13 && lf.Value != (byte)10);

        return dotptr;
    }

	public static int Compare(ByteArrayPointer value, string other)
	{
		ByteArrayPointer byteArrayPointer2 = System.Text.Encoding.Default.GetBytes(other);
		return Compare(value, byteArrayPointer2);		
	}

    public static int Compare(ByteArrayPointer value, ByteArrayPointer other)
	{
		// Works on clones so the caller's pointers are not moved. Equal bytes give 0. When other
		// runs out first the result is -1, and when value runs out first it is 1. Otherwise the
		// result is 1 if value's byte is <= other's byte, else -1. So "abc" vs "abd" gives 1, and
		// "abc" vs "ab" gives -1.
		ByteArrayPointer b1 = value.Clone();
		ByteArrayPointer b2 = other.Clone();
		// The loop ends at the first mismatch, or when value reaches its end, where Value reads 0.
		while (b1.Value == b2.Value && b1.IsNotEnd)
		{ b1++; b2++;}

		if (b1.Value == b2.Value)
		{
            if (b1.IsEnd)
				return 0;
		}
        if (b1.IsNotEnd)
		{
            if (b2.IsEnd)
				return -1;
		}
        if (b2.IsNotEnd)
		{
            if (b1.IsEnd)
				return 1;
		}
		if (b1.Value <= b2.Value) return 1; else return -1; 
	}

	public static int CompareIgnoreCase(ByteArrayPointer value, string other)
	{
		ByteArrayPointer b = System.Text.Encoding.Default.GetBytes(other);
		return CompareIgnoreCase(value, b);
	}

    public static int CompareIgnoreCase(ByteArrayPointer value, ByteArrayPointer other)
	{
		// Same result rules as Compare, but bytes pass through LowerValue, so "Host" and "HOST"
		// give 0.
		ByteArrayPointer byteArrayPointer1 = value.Clone();
        ByteArrayPointer byteArrayPointer2 = other.Clone();
        while (byteArrayPointer1.LowerValue == byteArrayPointer2.LowerValue && byteArrayPointer1.IsNotEnd)
        { byteArrayPointer1++; byteArrayPointer2++; }
        if (byteArrayPointer1.LowerValue == byteArrayPointer2.LowerValue)
		{
            if (byteArrayPointer1.IsEnd)
				return 0;
		}
        if (byteArrayPointer1.IsNotEnd)
		{
            if (byteArrayPointer2.IsEnd)
				return -1;
		}
        if (byteArrayPointer2.IsNotEnd)
		{
            if (byteArrayPointer1.IsEnd)
				return 1;
		}
        if (byteArrayPointer1.LowerValue <= byteArrayPointer2.LowerValue) return 1; else return -1;
	}

	public static int Compare(ByteArrayPointer value, string other, int count)
	{
		ByteArrayPointer b = System.Text.Encoding.Default.GetBytes(other);
		return Compare(value, b, count);
	}

	public static int Compare(ByteArrayPointer value, ByteArrayPointer other, int count) 
	{
        ByteArrayPointer byteArrayPointer1 = value.Clone();
        ByteArrayPointer bptr = other.Clone();
        // sqsx counts the positions examined, starting at 1, so at most count bytes are compared.
        // For "Hello" vs "Help" with count 3, the loop stops at sqsx 3 on 'l' == 'l' and returns
        // 0.
        int sqsx = 1;
        while (byteArrayPointer1.Value == bptr.Value && byteArrayPointer1.IsNotEnd && sqsx < count)
        {
            byteArrayPointer1++;
            bptr++;
            sqsx++;
        }
        if (byteArrayPointer1.Value == bptr.Value)
		{
            if (sqsx == count)
				return 0;
		}
        // Both ran out after at least one matching byte: "ab" vs "ab" with count 5 ends with sqsx
        // 3 and both at the end, giving 0.
        if (byteArrayPointer1.IsEnd)
		{
            if (bptr.IsEnd)
			{
                if (sqsx > 1)
					return 0;
			}
		}
        if (byteArrayPointer1.IsNotEnd)
		{
            if (bptr.IsEnd)
				return -1;
		}
        if (bptr.IsNotEnd)
		{
            if (byteArrayPointer1.IsEnd)
				return 1;
		}
		if (byteArrayPointer1.Value <= bptr.Value) return 1; else return -1;     
	}

    public static int CompareIgnoreCase(ByteArrayPointer value, string other, int count)
	{
		ByteArrayPointer b = System.Text.Encoding.Default.GetBytes(other);
		return CompareIgnoreCase(value, b, count);
	}

    /// <summary>
    /// Finds the first position where the given string occurs.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="search"></param>
    /// <returns></returns>
    public static ByteArrayPointer Find(ByteArrayPointer value, string search)
    {
        ByteArrayPointer b = System.Text.Encoding.Default.GetBytes(search);

        // Tries each start position from value's offset and returns that clone at the first match,
        // so value itself does not move. Returns null if nothing matches.
        ByteArrayPointer cur = value.Clone();
        while (!cur.IsEnd)
        {
            if (Compare(cur, b, b.Length) == 0)
            {
                return cur;
            }
            cur++;
        }
        return null;
    }
   
    public static int CompareIgnoreCase(ByteArrayPointer value, ByteArrayPointer other, int count)
	{
		ByteArrayPointer byteArrayPointer1 = value.Clone();
        ByteArrayPointer byteArrayPointer2 = other.Clone();
        // Same counting as the bounded Compare, with LowerValue folding, so "CONTENT" vs "content"
        // with count 4 gives 0.
        int sqsx = 1;
        while (byteArrayPointer1.LowerValue == byteArrayPointer2.LowerValue && byteArrayPointer1.IsNotEnd && sqsx < count)
        {
            byteArrayPointer1++;
            byteArrayPointer2++;
            sqsx++;
        }
        if (byteArrayPointer1.LowerValue == byteArrayPointer2.LowerValue)
		{
            if (sqsx == count)
				return 0;
		}
        if (byteArrayPointer1.IsEnd)
		{
            if (byteArrayPointer2.IsEnd)
			{
                if (sqsx > 1)
					return 0;
			}
		}
        if (byteArrayPointer1.IsNotEnd)
		{
            if (byteArrayPointer2.IsEnd)
				return -1;
		}
        if (byteArrayPointer2.IsNotEnd)
		{
            if (byteArrayPointer1.IsEnd)
				return 1;
		}
        if (byteArrayPointer1.LowerValue <= byteArrayPointer2.LowerValue) return 1; else return -1;
	}

    public override string ToString()
    {
        // Decodes from the offset to the end with Encoding.Default.
        return System.Text.Encoding.Default.GetString(this.buffer, this.offset, this.Length);
    }
	
    /// <summary>
    /// Writes into the shared array, so every pointer on it sees the change. At the end this throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal void SetValue(byte value) { this.buffer[this.offset] = value; }

    /// <summary>
    /// GetString from current offset to a length.
    /// </summary>
    /// <param name="count"></param>
    /// <returns></returns>
    public string GetString(int count)
    {
        // Clamps like GetBytes, so asking for more than remains decodes only the rest.
        if (this.buffer.Length - this.offset < count)
            count = this.buffer.Length - this.offset;        
        return System.Text.Encoding.Default.GetString(this.buffer, this.offset, count);
    }
}
