internal sealed class ByteString
{
	private const byte padding = 32, carriageReturn = 13, lineFeed = 10, quotationMark = 34;

	/// <summary>
	/// These select which ends TrimWhiteSpace and TrimBytes scan. Any value other than head or tail
	/// trims both ends.
	/// </summary>
	private const int trimHead = 0, trimTail = 1, trimBoth = 2;

	/// <summary>
	/// This field is never null. Every constructor and Clear assign a non-null array, and Length
	/// and the loops rely on that.
	/// </summary>
	private byte[] data = new byte[0];

	/// <summary>
	/// Gets an empty buffer.
	/// </summary>
	public static readonly ByteString Empty = new ByteString();

	/// <summary>
	/// Gets a buffer containing a carriage return followed by a line feed.
	/// </summary>
	public static readonly ByteString CrLf = new ByteString(new byte[] { carriageReturn, lineFeed });

	/// <summary>
	/// Converts a string to its ByteString representation, using UTF-8.
	/// </summary>
	/// <param name="value">
	/// A string, or <c>null</c>.
	/// </param>
	/// <returns>
	/// A ByteString representing <paramref name="value"/>, or an empty buffer
	/// if <paramref name="value"/> is <c>null</c>.
	/// </returns>
	public static implicit operator ByteString(string value)
	{
		return new ByteString(value, System.Text.Encoding.UTF8);
	}

	/// <summary>
	/// Converts an array of bytes to its ByteString representation.
	/// </summary>
	/// <param name="value">
	/// An array of bytes, or <c>null</c>.
	/// </param>
	/// <returns>
	/// A ByteString representing <paramref name="value"/>, or an empty buffer
	/// if <paramref name="value"/> is <c>null</c>.
	/// </returns>
	public static implicit operator ByteString(byte[] value)
	{
		return new ByteString(value);
	}

	/// <summary>
	/// Concatenates two buffers.
	/// </summary>
	/// <param name="a">
	/// The buffer whose content forms the beginning of the result.
	/// </param>
	/// <param name="b">
	/// The buffer whose content forms the ending of the result.
	/// </param>
	/// <returns>
	/// A buffer whose content is composed by the concatenation of the contents
	/// of <paramref name="a"/> and <paramref name="b"/>, in that order; a
	/// <c>null</c> operand counts as empty.
	/// </returns>
	/// <seealso cref="Concat(ByteString, ByteString)"/>
	public static ByteString operator +(ByteString a, ByteString b)
	{
		// A null operand counts as empty; if both are null the result is empty. Otherwise a new
		// array is always allocated, even if one side is empty.
		if (a == null && b == null)
		{
			return new ByteString();
		}
		var buffer = new byte[(a == null ? 0 : a.Length) + (b == null ? 0 : b.Length)];
		var index = 0;
		if (a != null)
		{
			if (a.Length > 0)
			{
				System.Buffer.BlockCopy(a.data, 0, buffer, index, a.Length);
				index += a.Length;
			}
		}
		if (b != null && b.Length > 0)
		{
			System.Buffer.BlockCopy(b.data, 0, buffer, index, b.Length);
		}
		return new ByteString { data = buffer };
	}

	// Constructors

	/// <summary>
	/// Initialises a new instance of the ByteString class.
	/// </summary>
	/// <remarks>
	/// The buffer of the object is initialised to an array with
	/// no elements.
	/// </remarks>
	public ByteString()
	{
		this.data = new byte[0];
		return;
	}

	/// <summary>
	/// Initialises a new instance of the ByteString class using the encoded
	/// bytes of a string.
	/// </summary>
	/// <param name="value">
	/// The string to encode, or <c>null</c> for an empty buffer.
	/// </param>
	/// <param name="encoding">The encoding used to convert the string.</param>
	public ByteString(string value, System.Text.Encoding encoding) :
		this(value == null ? new byte[0] : encoding.GetBytes(value))
	{
		return;
	}

	/// <summary>
	/// Initialises a new instance of the ByteString class using a buffer.
	/// </summary>
	/// <param name="value">
	/// An array of bytes to use as the buffer. <paramref name="value"/> is not
	/// copied into the buffer; changes in the array of bytes will be reflected
	/// in the buffer.
	/// </param>
	public ByteString(byte[] value)
	{
		// A zero-length array is swapped for a fresh one, so only a non-empty caller array ends up
		// shared with this buffer.
		if (value == null || value.Length == 0)
		{
			this.data = new byte[0];
			return;
		}
		// The array is stored, not copied. Writes through Replace, the indexer, GetBuffer or Bytes
		// reach the caller's array, and the caller's writes reach this buffer.
		this.data = value;
	}

	/// <summary>
	/// Initialises a new instance of the ByteString class using a portion of a
	/// given buffer.
	/// </summary>
	/// <param name="value">
	/// An array of bytes from which a region forms the new buffer.
	/// </param>
	/// <param name="index">
	/// The zero-based position in <paramref name="value"/> at which
	/// the region starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes in the region.
	/// </param>
	public ByteString(byte[] value, int index, int count)
	{
		// A null source gives an empty buffer only when count is zero. A null source with a
		// non-zero count also gives an empty buffer without any range check, while a non-null
		// source is range-checked by BlockCopy.
		if (value == null || count == 0)
		{
			this.data = new byte[0];
			return;
		}
		// Unlike the single-array constructor, this one always copies, so the new buffer is
		// independent of value.
		this.data = new byte[count];
		System.Buffer.BlockCopy(value, index, this.data, 0, count);
		return;
	}

	// Methods

	/// <summary>
	/// Replaces the buffer with an empty one.
	/// </summary>
	/// <seealso cref="Bytes"/>
	/// <seealso cref="Length"/>
	public void Clear()
	{
		this.data = new byte[0];
		return;
	}

	/// <summary>
	/// Replaces every occurrence of a given byte with another one.
	/// </summary>
	/// <param name="oldByte">
	/// The value to replace.
	/// </param>
	/// <param name="newByte">
	/// The value to substitute.
	/// </param>
	/// <returns>
	/// This object, after all the replacements are applied.
	/// </returns>
	public ByteString Replace(byte oldByte, byte newByte)
	{
		// This changes the buffer in place. It therefore also affects any array shared through the
		// constructor or GetBuffer, any instance SubRange returned unchanged, and the shared Empty
		// and CrLf instances if called on them.
		for (var i = 0; i < this.data.Length; i++)
		{
			if (this.data[i] == oldByte)
			{
				this.data[i] = newByte;
			}
		}
		return this;
	}

	/// <summary>
	/// Splits the buffer into subsequences separated by a given value.
	/// </summary>
	/// <param name="delimiter">
	/// The value that separates each subsequence.
	/// </param>
	/// <param name="removeEmptyEntries">
	/// <c>true</c> to remove subsequences that are empty or made only of ASCII
	/// white-space characters; or <c>false</c> to return every subsequence.
	/// </param>
	/// <returns>
	/// An array of buffers whose contents are the separate subsequences of
	/// the buffer.
	/// </returns>
	public ByteString[] Split(byte delimiter, bool removeEmptyEntries)
	{
		return this.SplitCore(new[] { delimiter }, removeEmptyEntries);
	}

	/// <summary>
	/// Splits the buffer into subsequences separated by a given set of bytes.
	/// </summary>
	/// <param name="delimiters">
	/// The set of bytes that separates each subsequence.
	/// </param>
	/// <param name="removeEmptyEntries">
	/// <c>true</c> to remove subsequences that are empty or made only of ASCII
	/// white-space characters; or <c>false</c> to return every subsequence.
	/// </param>
	/// <returns>
	/// An array of buffers whose contents are the separate subsequences of
	/// the buffer.
	/// </returns>
	public ByteString[] Split(byte[] delimiters, bool removeEmptyEntries)
	{
		return this.SplitCore(delimiters, removeEmptyEntries);
	}

	/// <summary>
	/// Splits the buffer into subsequences separated by a given value, ignoring
	/// delimiters written between double quotation marks.
	/// </summary>
	/// <param name="delimiter">
	/// The value that separates each subsequence.
	/// </param>
	/// <param name="removeEmptyEntries">
	/// <c>true</c> to remove subsequences that are empty or made only of ASCII
	/// white-space characters; or <c>false</c> to return every subsequence.
	/// </param>
	/// <returns>
	/// An array of buffers whose contents are the separate subsequences of
	/// the buffer.
	/// </returns>
	public ByteString[] SplitQuoted(byte delimiter, bool removeEmptyEntries)
	{
		return this.SplitQuotedCore(new[] { delimiter },
			quotationMark, quotationMark,
			removeEmptyEntries);
	}

	/// <summary>
	/// Splits the buffer into subsequences separated by a given set of bytes,
	/// ignoring delimiters written between double quotation marks.
	/// </summary>
	/// <param name="delimiters">
	/// The set of bytes that separates each subsequence.
	/// </param>
	/// <param name="removeEmptyEntries">
	/// <c>true</c> to remove subsequences that are empty or made only of ASCII
	/// white-space characters; or <c>false</c> to return every subsequence.
	/// </param>
	/// <returns>
	/// An array of buffers whose contents are the separate subsequences of
	/// the buffer.
	/// </returns>
	public ByteString[] SplitQuoted(byte[] delimiters, bool removeEmptyEntries)
	{
		return this.SplitQuotedCore(delimiters,
			quotationMark, quotationMark,
			removeEmptyEntries);
	}

	private static bool IsDelimiter(byte[] delimiters, byte value)
	{
		for (var i = 0; i < delimiters.Length; i++)
		{
			if (delimiters[i] == value)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Delimiters are single bytes, and any byte in the set ends an item. Items are copies made by
	/// Substring.
	/// </summary>
	private ByteString[] SplitCore(byte[] delimiters, bool removeEmptyEntries)
	{
		var start = 0;
		var i = 0;

		var list = new System.Collections.Generic.List<ByteString>();
		while (i < this.Length)
		{
			byte value = this[i];
			i++;
			if (!IsDelimiter(delimiters, value))
			{
				continue;
			}
			// i already points past the delimiter, so the extra -1 keeps the delimiter out of the
			// item. For example, "a,,b" split on ',' gives "a", "" and "b", or just "a" and "b"
			// when removeEmptyEntries is true.
			var item = this.Substring(start, i - start - 1);
			if (!IsEmptyOrWhiteSpace(item) || !removeEmptyEntries)
			{
				list.Add(item);
			}
			start = i;
		}
		// A trailing delimiter leaves start equal to Length, so no empty final item is added even
		// when removeEmptyEntries is false. For example, "a," gives only "a".
		if (start < this.Length)
		{
			var item = this.Substring(start);
			if (!IsEmptyOrWhiteSpace(item) || !removeEmptyEntries)
			{
				list.Add(item);
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// open and close are separate parameters, but both public callers pass the double quotation
	/// mark, so the same byte both opens and closes a quoted section.
	/// </summary>
	private ByteString[] SplitQuotedCore(byte[] delimiters, byte open, byte close, bool removeEmptyEntries)
	{
		var start = 0;
		var i = 0;
		var opened = false;

		var list = new System.Collections.Generic.List<ByteString>();
		while (i < this.Length)
		{
			byte c = this[i];
			i++;
			// Delimiters count only outside a quoted section. If a quote is never closed,
			// everything from it to the end of the buffer joins the last item.
			if (!opened && IsDelimiter(delimiters, c))
			{
				var item = this.Substring(start, i - start - 1);
				if (!IsEmptyOrWhiteSpace(item) || !removeEmptyEntries)
				{
					list.Add(item);
				}
				start = i;
				continue;
			}
			// The quote byte itself stays inside the item, so callers that need the bare text call
			// Unquote. Because continue skips the close test, an opening mark cannot also close
			// the section when open and close are the same byte.
			if (!opened && c == open)
			{
				opened = true;
				continue;
			}
			if (opened && c == close)
			{
				opened = false;
			}
		}
		if (start < this.Length)
		{
			var item = this.Substring(start);
			if (!IsEmptyOrWhiteSpace(item) || !removeEmptyEntries)
			{
				list.Add(item);
			}

		}
		return list.ToArray();
	}

	private ByteString TrimWhiteSpace(int trimType)
	{
		var leftIndex = 0;
		var rightIndex = this.Length - 1;
		if (trimType != trimTail)
		{
			while (leftIndex < this.Length && IsWhiteSpace(this[leftIndex]))
			{
				leftIndex++;
			}
		}
		if (trimType != trimHead)
		{
			rightIndex = this.Length - 1;
			// The right scan never crosses leftIndex. An all-white-space buffer ends with
			// leftIndex = Length and rightIndex = Length - 1, a length of zero, and so yields an
			// empty buffer.
			while (rightIndex >= leftIndex)
			{
				if (!IsWhiteSpace(this[rightIndex]))
				{
					break;
				}
				rightIndex--;
			}
		}
		return this.SubRange(leftIndex, rightIndex);
	}

	private ByteString TrimBytes(byte[] trimChars, int trimType)
	{
		var leftIndex = 0;
		var rightIndex = this.Length - 1;
		if (trimType != trimTail)
		{
			// If every byte is in the trim set, leftIndex finishes at Length. The right scan then
			// does not run, and SubRange gets a length of zero.
			for (leftIndex = 0; leftIndex < this.Length; leftIndex++)
			{
				var c = this[leftIndex];
				var k = 0;
				while (k < trimChars.Length && trimChars[k] != c)
				{
					k++;
				}
				if (k == trimChars.Length)
				{
					break;
				}
			}
		}
		if (trimType != trimHead)
		{
			for (rightIndex = this.Length - 1; rightIndex >= leftIndex; rightIndex--)
			{
				var c = this[rightIndex];
				var k = 0;
				while (k < trimChars.Length && trimChars[k] != c)
				{
					k++;
				}
				if (k == trimChars.Length)
				{
					break;
				}
			}
		}
		return this.SubRange(leftIndex, rightIndex);
	}

	private ByteString SubRange(int leftIndex, int rightIndex)
	{
		var length = rightIndex - leftIndex + 1;
		// When nothing was removed, this same instance is returned rather than a copy. A later
		// Replace or indexer write on the result also changes the original.
		if (length == this.Length)
		{
			return this;
		}
		if (length == 0)
		{
			return new ByteString();
		}
		return this.Substring(leftIndex, length);
	}

	/// <summary>
	/// Removes all leading ASCII white-space characters from the buffer.
	/// </summary>
	/// <returns>
	/// A buffer that is equivalent to this buffer, but with all leading ASCII
	/// white-space characters removed.
	/// </returns>
	/// <seealso cref="TrimEnd()"/>
	/// <seealso cref="Trim()"/>
	public ByteString TrimStart()
	{
		return this.TrimWhiteSpace(trimHead);
	}

	/// <summary>
	/// Removes all leading occurrences of a set of bytes from the buffer.
	/// </summary>
	/// <param name="trimBytes">
	/// A buffer that contains the bytes to remove; if it is <c>null</c> or
	/// empty, ASCII white-space characters are removed.
	/// </param>
	/// <returns>
	/// A buffer that is equivalent to this buffer, but without the specified
	/// leading bytes.
	/// </returns>
	/// <seealso cref="TrimEnd(ByteString)"/>
	/// <seealso cref="Trim(ByteString)"/>
	public ByteString TrimStart(ByteString trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimWhiteSpace(trimHead);
		}
		return this.TrimBytes(trimBytes.GetBuffer(), trimHead);
	}

	/// <summary>
	/// Removes all leading occurrences of a set of bytes from the buffer.
	/// </summary>
	/// <param name="trimBytes">
	/// An array of bytes that contains the bytes to remove; if it is
	/// <c>null</c> or empty, ASCII white-space characters are removed.
	/// </param>
	/// <returns>
	/// A buffer that is equivalent to this buffer, but without the specified
	/// leading bytes.
	/// </returns>
	/// <seealso cref="TrimEnd(byte[])"/>
	/// <seealso cref="Trim(byte[])"/>
	public ByteString TrimStart(byte[] trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimWhiteSpace(trimHead);
		}
		return this.TrimBytes(trimBytes, trimHead);
	}

	/// <summary>
	/// Removes all trailing ASCII white-space characters from the buffer.
	/// </summary>
	/// <returns>
	/// A buffer that is equivalent to this buffer, but with all trailing ASCII
	/// white-space characters removed.
	/// </returns>
	/// <seealso cref="TrimStart()"/>
	public ByteString TrimEnd()
	{
		return this.TrimWhiteSpace(trimTail);
	}

	/// <summary>
	/// Removes all trailing occurrences of a set of bytes from the buffer.
	/// </summary>
	/// <param name="trimBytes">
	/// A buffer that contains the bytes to remove; if it is <c>null</c> or
	/// empty, ASCII white-space characters are removed.
	/// </param>
	/// <returns>
	/// A buffer that is equivalent to this buffer, but without the specified
	/// trailing bytes.
	/// </returns>
	/// <seealso cref="TrimStart(ByteString)"/>
	public ByteString TrimEnd(ByteString trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimWhiteSpace(trimTail);
		}
		return this.TrimBytes(trimBytes.GetBuffer(), trimTail);
	}

	/// <summary>
	/// Removes all trailing occurrences of a set of bytes from the buffer.
	/// </summary>
	/// <param name="trimBytes">
	/// An array of bytes that contains the bytes to remove; if it is
	/// <c>null</c> or empty, ASCII white-space characters are removed.
	/// </param>
	/// <returns>
	/// A buffer that is equivalent to this buffer, but without the specified
	/// trailing bytes.
	/// </returns>
	/// <seealso cref="TrimStart(byte[])"/>
	public ByteString TrimEnd(byte[] trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimWhiteSpace(trimTail);
		}
		return this.TrimBytes(trimBytes, trimTail);
	}

	/// <summary>
	/// Removes a pair of double quotation marks if they enclose the buffer.
	/// </summary>
	/// <returns>
	/// A buffer that is equivalent to this buffer, but without the pair of
	/// quotation marks, if any.
	/// </returns>
	public ByteString Unquote()
	{
		if (this.Length > 1)
		{
			if (this[0] == quotationMark)
			{
				if (this[this.Length - 1] == quotationMark)
				{
					// "\"\"" becomes SubRange(1, 0), a length of zero, and therefore an empty
					// buffer. A single quotation mark is left as it is, because Length must exceed
					// 1.
					return this.SubRange(1, this.Length - 2);
				}
			}
		}
		return this;
	}

	/// <summary>
	/// Removes all leading and trailing ASCII white-space characters from the
	/// buffer.
	/// </summary>
	/// <returns>
	/// A buffer that is equivalent to this buffer, but with all leading and
	/// trailing ASCII white-space characters removed.
	/// </returns>
	/// <seealso cref="TrimStart()"/>
	/// <seealso cref="TrimEnd()"/>
	public ByteString Trim()
	{
		return this.TrimWhiteSpace(trimBoth);
	}

	/// <summary>
	/// Removes all leading and trailing occurrences of a set of bytes from the
	/// buffer.
	/// </summary>
	/// <param name="trimBytes">
	/// A buffer that contains the bytes to remove; if it is <c>null</c> or
	/// empty, ASCII white-space characters are removed.
	/// </param>
	/// <returns>
	/// A buffer that is equivalent to this buffer, but without the specified
	/// leading and trailing bytes.
	/// </returns>
	/// <seealso cref="TrimStart(ByteString)"/>
	/// <seealso cref="TrimEnd(ByteString)"/>
	public ByteString Trim(ByteString trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimWhiteSpace(trimBoth);
		}
		return this.TrimBytes(trimBytes.GetBuffer(), trimBoth);
	}

	/// <summary>
	/// Removes all leading and trailing occurrences of a set of bytes from the
	/// buffer.
	/// </summary>
	/// <param name="trimBytes">
	/// An array of bytes that contains the bytes to remove; if it is
	/// <c>null</c> or empty, ASCII white-space characters are removed.
	/// </param>
	/// <returns>
	/// A buffer that is equivalent to this buffer, but without the specified
	/// leading and trailing bytes.
	/// </returns>
	/// <seealso cref="TrimStart(byte[])"/>
	/// <seealso cref="TrimEnd(byte[])"/>
	public ByteString Trim(byte[] trimBytes)
	{
		if (trimBytes == null || trimBytes.Length == 0)
		{
			return this.TrimWhiteSpace(trimBoth);
		}
		return this.TrimBytes(trimBytes, trimBoth);
	}

	/// <summary>
	/// Indicates whether a buffer is empty (that is, whose length is zero).
	/// </summary>
	/// <param name="value">
	/// A buffer to test.
	/// </param>
	/// <returns>
	/// <c>true</c> if <paramref name="value"/> is <c>null</c> or empty;
	/// otherwise, <c>false</c>.
	/// </returns>
	public static bool IsEmpty(ByteString value)
	{
		return value == null || value.Length == 0;
	}

	/// <summary>
	/// Indicates whether a buffer is a line terminator, that is, a line feed
	/// or a CRLF.
	/// </summary>
	/// <param name="value">
	/// A buffer to test.
	/// </param>
	/// <returns>
	/// <c>true</c> if <paramref name="value"/> is a line terminator;
	/// otherwise, <c>false</c>.
	/// </returns>
	public static bool IsLineTerminator(ByteString value)
	{
		if (value == null)
		{
			return false;
		}
		// A lone carriage return does not count as a terminator; only "\n" and "\r\n" do.
		if (value.Length == 1 && value[0] == lineFeed)
		{
			return true;
		}
		if (value.Length == 2)
		{
			if (value[1] == lineFeed)
			{
				if (value[0] == carriageReturn)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Indicates whether a buffer is either empty or whose content is composed
	/// only by ASCII white-space characters.
	/// </summary>
	/// <param name="value">
	/// A buffer to test.
	/// </param>
	/// <returns>
	/// <c>true</c> if <paramref name="value"/> is <c>null</c>, empty or whose
	/// content is composed only by ASCII white-space characters; otherwise,
	/// <c>false</c>.
	/// </returns>
	public static bool IsEmptyOrWhiteSpace(ByteString value)
	{
		// null counts as empty. A zero-length buffer skips the loop and also returns true.
		if (value == null)
		{
			return true;
		}
		for (var i = 0; i < value.Length; i++)
		{
			if (!IsWhiteSpace(value[i]))
			{
				return false;
			}
		}
		return true;
	}

	private static bool IsWhiteSpace(byte value)
	{
		if (value == padding)
		{
			return true;
		}
		// Bytes 9 to 13 cover tab, line feed, vertical tab, form feed and carriage return. No
		// other byte is treated as white space.
		if (value >= 9 && value <= 13)
		{
			return true;
		}
		return false;
	}

	// Operators

	/// <summary>
	/// Concatenates two buffers.
	/// </summary>
	/// <param name="a">
	/// The buffer whose content forms the beginning of the result.
	/// </param>
	/// <param name="b">
	/// The buffer whose content forms the ending of the result.
	/// </param>
	/// <returns>
	/// A buffer whose content is composed by the concatenation of the contents
	/// of <paramref name="a"/> and <paramref name="b"/>, in that order.
	/// </returns>
	/// <seealso cref="operator +(ByteString, ByteString)"/>
	/// <seealso cref="Concat(ByteString, byte[], int, int)"/>
	public static ByteString Concat(ByteString a, ByteString b)
	{
		return a + b;
	}

	/// <summary>
	/// Concatenates a buffer and an array of bytes.
	/// </summary>
	/// <param name="a">
	/// The buffer whose content forms the beginning of the result.
	/// </param>
	/// <param name="b">
	/// The array of bytes whose content forms the ending of the result.
	/// </param>
	/// <returns>
	/// A buffer whose content is composed by the concatenation of the contents
	/// of <paramref name="a"/> and <paramref name="b"/>, in that order.
	/// </returns>
	/// <seealso cref="operator +(ByteString, ByteString)"/>
	/// <seealso cref="Concat(ByteString, ByteString)"/>
	public static ByteString Concat(ByteString a, byte[] b)
	{
		// b must not be null, because its Length is read before the constructor's null handling.
		return a + new ByteString(b, 0, b.Length);
	}

	/// <summary>
	/// Concatenates a buffer and a region of an array of bytes.
	/// </summary>
	/// <param name="a">
	/// The buffer whose content forms the beginning of the result.
	/// </param>
	/// <param name="b">
	/// An array of bytes from which a region forms the ending of the result.
	/// </param>
	/// <param name="index">
	/// The zero-based position in <paramref name="b"/> at which the
	/// region starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes in the region.
	/// </param>
	/// <returns>
	/// A buffer whose content is composed by the concatenation of the contents
	/// of <paramref name="a"/> and the region of <paramref name="b"/>, in that
	/// order.
	/// </returns>
	/// <seealso cref="operator +(ByteString, ByteString)"/>
	/// <seealso cref="Concat(ByteString, ByteString)"/>
	public static ByteString Concat(ByteString a, byte[] b, int index, int count)
	{
		return a + new ByteString(b, index, count);
	}

	// Properties

	/// <summary>
	/// Gets or sets the value of a byte in the buffer.
	/// </summary>
	/// <param name="index">
	/// The zero-based position in the buffer of the byte.
	/// </param>
	/// <value>
	/// The value of the byte at <paramref name="index"/> in the buffer.
	/// </value>
	/// <seealso cref="Bytes"/>
	/// <seealso cref="Length"/>
	public byte this[int index]
	{
		get { return data[index]; }
		// Writing through the indexer changes the backing array in place, with the same sharing
		// rules as Replace.
		set { data[index] = value; }
	}

	/// <summary>
	/// Gets the number of bytes in the buffer.
	/// </summary>
	/// <value>
	/// The size of the buffer, in bytes.
	/// </value>
	public int Length { get { return this.data.Length; } }

	// Methods

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence of
	/// any of a set of bytes.
	/// </summary>
	/// <param name="value">
	/// The bytes to search.
	/// </param>
	/// <returns>
	/// The zero-based position in the buffer where any byte of
	/// <paramref name="value"/> is found; otherwise, -1.
	/// </returns>
	public int IndexOfAny(byte[] value)
	{
		return this.IndexOfAny(value, 0, this.Length);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence of
	/// any of a set of bytes, starting at a specified position.
	/// </summary>
	/// <param name="value">
	/// The bytes to search.
	/// </param>
	/// <param name="startIndex">
	/// The position in the buffer at which the search starts.
	/// </param>
	/// <returns>
	/// Like <see cref="IndexOfAny(byte[])"/>, but the search starts at
	/// <paramref name="startIndex"/>.
	/// </returns>
	public int IndexOfAny(byte[] value, int startIndex)
	{
		return this.IndexOfAny(value, startIndex, this.Length - startIndex);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence of
	/// any of a set of bytes, starting at a specified position and examining a
	/// certain number of bytes.
	/// </summary>
	/// <param name="value">
	/// The bytes to search.
	/// </param>
	/// <param name="startIndex">
	/// The position in the buffer at which the search starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes to examine.
	/// </param>
	/// <returns>
	/// Like <see cref="IndexOfAny(byte[])"/>, but the search starts at
	/// <paramref name="startIndex"/> and examines at most
	/// <paramref name="count"/> bytes.
	/// </returns>
	public int IndexOfAny(byte[] value, int startIndex, int count)
	{
		if (value == null)
		{
			throw new System.ArgumentNullException();
		}
		// An empty set of bytes returns -1 before startIndex and count are validated, so
		// out-of-range arguments do not throw in that case.
		if (value.Length == 0)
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
		// The comparison is written as startIndex > Length - count so that startIndex + count
		// cannot overflow int for large counts.
		if (count < 0 || startIndex > this.Length - count)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		var stop = startIndex + count;
		for (var i = startIndex; i < stop; i++)
		{
			var thisValue = this[i];
			for (var index = 0; index < value.Length; index++)
			{
				if (value[index] == thisValue)
				{
					return i;
				}
			}
		}
		return -1;
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence
	/// of a specified value, comparing case-sensitively.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <returns>
	/// The zero-based position in the buffer where <paramref name="value"/>
	/// is found; otherwise, -1.
	/// </returns>
	/// <seealso cref="IndexOfAny(byte[])"/>
	public int IndexOf(ByteString value)
	{
		return this.IndexOf(value, 0, this.Length, false);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence
	/// of a specified value, optionally ignoring ASCII case.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <param name="ignoreCase">
	/// <c>true</c> to compare <paramref name="value"/> with the buffer
	/// in a case-insensitive manner; otherwise, <c>false</c> to compare in a
	/// case-sensitive manner.
	/// </param>
	/// <returns>
	/// The zero-based position in the buffer where <paramref name="value"/>
	/// is found; otherwise, -1.
	/// </returns>
	public int IndexOf(ByteString value, bool ignoreCase)
	{
		return this.IndexOf(value, 0, this.Length, ignoreCase);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence
	/// of a specified value, starting at a specified position.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <param name="startIndex">
	/// The position in the buffer at which the search starts.
	/// </param>
	/// <returns>
	/// Like <see cref="IndexOf(ByteString)"/>, but the search starts at
	/// <paramref name="startIndex"/>.
	/// </returns>
	public int IndexOf(ByteString value, int startIndex)
	{
		return this.IndexOf(value, startIndex, this.Length - startIndex, false);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence
	/// of a specified value, starting at a specified position and optionally
	/// ignoring ASCII case.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <param name="startIndex">
	/// The position in the buffer at which the search starts.
	/// </param>
	/// <param name="ignoreCase">
	/// <c>true</c> to compare in a case-insensitive manner; otherwise,
	/// <c>false</c>.
	/// </param>
	/// <returns>
	/// Like <see cref="IndexOf(ByteString, bool)"/>, but the search starts at
	/// <paramref name="startIndex"/>.
	/// </returns>
	/// <seealso cref="IndexOf(ByteString)"/>
	/// <seealso cref="IndexOf(ByteString, int)"/>
	public int IndexOf(ByteString value, int startIndex, bool ignoreCase)
	{
		return this.IndexOf(value, startIndex, this.Length - startIndex, ignoreCase);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence
	/// of a specified value, starting at a specified position and examining a
	/// certain number of bytes.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <param name="startIndex">
	/// The position in the buffer at which the search starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes to examine.
	/// </param>
	/// <returns>
	/// Like <see cref="IndexOf(ByteString)"/>, but the search starts at
	/// <paramref name="startIndex"/> and examines at most
	/// <paramref name="count"/> bytes.
	/// </returns>
	/// <seealso cref="IndexOf(ByteString)"/>
	/// <seealso cref="IndexOf(ByteString, int)"/>
	public int IndexOf(ByteString value, int startIndex, int count)
	{
		return this.IndexOf(value, startIndex, count, false);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence of
	/// a specified value, starting at a specified position, examining a certain
	/// number of bytes, and optionally ignoring ASCII case.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <param name="startIndex">
	/// The position in the buffer at which the search starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes to examine.
	/// </param>
	/// <param name="ignoreCase">
	/// <c>true</c> to compare <paramref name="value"/> with the buffer
	/// in a case-insensitive manner; otherwise, <c>false</c> to compare in a
	/// case-sensitive manner.
	/// </param>
	/// <returns>
	/// The zero-based position in the buffer where <paramref name="value"/>
	/// is found, or <paramref name="startIndex"/> if <paramref name="value"/>
	/// is empty and the examined region ends before the end of the buffer;
	/// otherwise, -1.
	/// </returns>
	/// <seealso cref="IndexOf(ByteString, int, bool)"/>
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
		// This check comes before the negative startIndex and count checks. On an empty buffer
		// those arguments are therefore never validated: the result is 0 for an empty value and -1
		// for anything else.
		if (this.Length == 0)
		{
			if (value.Length == 0)
			{
				return 0;
			}
			return -1;
		}
		if (startIndex < 0)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		// As in IndexOfAny, subtracting instead of adding keeps startIndex + count from
		// overflowing.
		if (count < 0 || startIndex > this.Length - count)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		var stop = startIndex + count;
		// An empty value matches at startIndex only when the examined region ends before the end
		// of the buffer. Otherwise the loop below handles it: a zero-length Compare returns 0 at
		// the first position, so the result is startIndex when count is above zero and -1 when
		// count is zero. For example, with Length 5, startIndex 2 and count 3, stop is 5 and the
		// loop returns 2.
		if (value.Length == 0 && stop < this.Length)
		{
			return startIndex;
		}
		for (var i = startIndex; i < stop; i++)
		{
			// A candidate that would run past the end of the buffer never matches. Compare limits
			// each side to the bytes actually left, and the shorter side then sorts first. For
			// example, searching "cd" in "abc" at i = 2 leaves y = 0 and z = 1 after the 'c', so
			// the result is -1, not 0.
			if (Compare(this, i, value, 0, value.Length, ignoreCase) == 0)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence of
	/// a specified value.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <returns>
	/// The zero-based position in the buffer where <paramref name="value"/>
	/// is found; otherwise, -1.
	/// </returns>
	public int IndexOf(byte value)
	{
		return this.IndexOf(value, 0, this.Length, false);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence
	/// of a specified value, optionally ignoring ASCII case.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <param name="ignoreCase">
	/// <c>true</c> to treat <paramref name="value"/> in a case-insensitive
	/// manner; otherwise, <c>false</c> to treat in a case-sensitive manner.
	/// </param>
	/// <returns>
	/// The zero-based position in the buffer where <paramref name="value"/>
	/// is found; otherwise, -1.
	/// </returns>
	public int IndexOf(byte value, bool ignoreCase)
	{
		return this.IndexOf(value, 0, this.Length, ignoreCase);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence
	/// of a specified value, starting at a specified position.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <param name="startIndex">
	/// The position in the buffer at which the search starts.
	/// </param>
	/// <returns>
	/// The zero-based position in the buffer where <paramref name="value"/>
	/// is found; otherwise, -1.
	/// </returns>
	public int IndexOf(byte value, int startIndex)
	{
		return this.IndexOf(value, startIndex, this.Length - startIndex, false);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence
	/// of a specified value, starting at a specified position and optionally
	/// ignoring ASCII case.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <param name="startIndex">
	/// The position in the buffer at which the search starts.
	/// </param>
	/// <param name="ignoreCase">
	/// <c>true</c> to treat <paramref name="value"/> in a case-insensitive
	/// manner; otherwise, <c>false</c> to treat in a case-sensitive manner.
	/// </param>
	/// <returns>
	/// The zero-based position in the buffer where <paramref name="value"/>
	/// is found; otherwise, -1.
	/// </returns>
	public int IndexOf(byte value, int startIndex, bool ignoreCase)
	{
		return this.IndexOf(value, startIndex, this.Length - startIndex, ignoreCase);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence
	/// of a specified value, starting at a specified position and examining a
	/// certain number of bytes.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <param name="startIndex">
	/// The position in the buffer at which the search starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes to examine.
	/// </param>
	/// <returns>
	/// The zero-based position in the buffer where <paramref name="value"/>
	/// is found, examining at most <paramref name="count"/> bytes; otherwise,
	/// -1.
	/// </returns>
	/// <seealso cref="IndexOf(byte, int)"/>
	/// <seealso cref="IndexOf(byte, int, int, bool)"/>
	public int IndexOf(byte value, int startIndex, int count)
	{
		return this.IndexOf(value, startIndex, count, false);
	}

	/// <summary>
	/// Returns the zero-based position in the buffer of the first occurrence
	/// of a specified value, starting at a specified position, examining a
	/// certain number of bytes, and optionally ignoring ASCII case.
	/// </summary>
	/// <param name="value">
	/// The value to search.
	/// </param>
	/// <param name="startIndex">
	/// The position in the buffer at which the search starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes to examine.
	/// </param>
	/// <param name="ignoreCase">
	/// <c>true</c> to treat <paramref name="value"/> in a case-insensitive
	/// manner; otherwise, <c>false</c> to treat in a case-sensitive manner.
	/// </param>
	/// <returns>
	/// The zero-based position in the buffer where <paramref name="value"/>
	/// is found, examining at most <paramref name="count"/> bytes; otherwise,
	/// -1.
	/// </returns>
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
		var stop = startIndex + count;
		for (var i = startIndex; i < stop; i++)
		{
			// With ignoreCase, both the searched byte and each buffer byte are folded, so 'a'
			// finds 'A' and 'A' finds 'a'.
			if (CompareBytes(this[i], value, ignoreCase) == 0)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Compares two buffers.
	/// </summary>
	/// <param name="a">
	/// One of the buffers to compare.
	/// </param>
	/// <param name="b">
	/// The other buffer to compare.
	/// </param>
	/// <returns>
	/// Zero if the buffers are equal; a negative value if <paramref name="a"/>
	/// sorts before <paramref name="b"/>; otherwise, a positive value.
	/// </returns>
	public static int Compare(ByteString a, ByteString b)
	{
		return Compare(a, b, false);
	}

	/// <summary>
	/// Compares two buffers, optionally ignoring ASCII case.
	/// </summary>
	/// <param name="a">
	/// One of the buffers to compare.
	/// </param>
	/// <param name="b">
	/// The other buffer to compare.
	/// </param>
	/// <param name="ignoreCase">
	/// <c>true</c> to treat the buffers in a case-insensitive manner; otherwise,
	/// <c>false</c> to treat in a case-sensitive manner.
	/// </param>
	/// <returns>
	/// Zero if the buffers are equal; a negative value if <paramref name="a"/>
	/// sorts before <paramref name="b"/>; otherwise, a positive value.
	/// </returns>
	public static int Compare(ByteString a, ByteString b, bool ignoreCase)
	{
		if (ReferenceEquals(a, b))
		{
			return 0;
		}
		if (a == null)
		{
			if (b == null)
			{
				return 0;
			}
			return -1;
		}
		if (b == null)
		{
			return 1;
		}
		// y and z count the bytes left on each side. Each matching byte decrements both.
		var y = a.Length;
		var z = b.Length;
		var max = y > z ? y : z;
		// The loop ends as soon as either buffer is exhausted. A buffer that is a prefix of the
		// other sorts first, because its remaining count reaches zero first.
		for (var i = 0; i < max && y > 0 && z > 0; i++)
		{
			var retValue = CompareBytes(a[i], b[i], ignoreCase);
			if (retValue != 0)
			{
				return retValue;
			}
			y--;
			z--;
		}
		if (y == z)
		{
			return 0;
		}
		if (y < z)
		{
			return -1;
		}
		return 1;
	}

	/// <summary>
	/// Compares a portion of a buffer with a portion of another buffer.
	/// </summary>
	/// <param name="a">
	/// One of the buffers to compare.
	/// </param>
	/// <param name="aIndex">
	/// The zero-based position in the first buffer at which the portion starts.
	/// </param>
	/// <param name="b">
	/// The other buffer to compare.
	/// </param>
	/// <param name="bIndex">
	/// The zero-based position in the second buffer at which the portion starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes to compare.
	/// </param>
	/// <returns>
	/// Zero if the portions are equal; a negative value if the first portion
	/// sorts before the second; otherwise, a positive value.
	/// </returns>
	public static int Compare(ByteString a, int aIndex, ByteString b, int bIndex, int count)
	{
		return Compare(a, aIndex, b, bIndex, count, false);
	}

	/// <summary>
	/// Compares a portion of a buffer with a portion of another buffer,
	/// optionally ignoring ASCII case.
	/// </summary>
	/// <param name="a">
	/// One of the buffers to compare.
	/// </param>
	/// <param name="aIndex">
	/// The zero-based position in the first buffer at which the portion starts.
	/// </param>
	/// <param name="b">
	/// The other buffer to compare.
	/// </param>
	/// <param name="bIndex">
	/// The zero-based position in the second buffer at which the portion starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes to compare.
	/// </param>
	/// <param name="ignoreCase">
	/// <c>true</c> to treat the buffers in a case-insensitive manner; otherwise,
	/// <c>false</c> to treat in a case-sensitive manner.
	/// </param>
	/// <returns>
	/// Zero if the portions are equal; a negative value if the first portion
	/// sorts before the second; otherwise, a positive value.
	/// </returns>
	public static int Compare(ByteString a, int aIndex, ByteString b, int bIndex, int count, bool ignoreCase)
	{
		// The same instance at the same offset is equal whatever count is. That holds even for a
		// count that would otherwise be out of range.
		if (ReferenceEquals(a, b) && aIndex == bIndex)
		{
			return 0;
		}
		// A null side is acceptable only for a zero-length comparison. With count above zero it
		// throws, and with count zero the null-ordering rules below apply (null sorts first).
		if (a == null || b == null)
		{
			if (count > 0)
			{
				throw new System.ArgumentOutOfRangeException();
			}
		}
		if (a == null)
		{
			if (b == null)
			{
				return 0;
			}
			return -1;
		}
		if (b == null)
		{
			return 1;
		}
		if (aIndex > a.Length || bIndex > b.Length || aIndex < 0 || bIndex < 0 || count < 0)
		{
			throw new System.ArgumentOutOfRangeException();
		}
		// y and z are the bytes really available on each side, capped at count. When one side runs
		// out, the loop stops and the side with fewer bytes left sorts first. For example,
		// comparing 3 bytes of "ab" with "abc" ends with y = 0 and z = 1, giving -1.
		var y = count;
		var z = count;
		if (a.Length - aIndex < y)
		{
			y = a.Length - aIndex;
		}
		if (b.Length - bIndex < z)
		{
			z = b.Length - bIndex;
		}
		for (var i = 0; i < count && y > 0 && z > 0; i++)
		{
			var retValue = CompareBytes(a[i + aIndex], b[i + bIndex], ignoreCase);
			if (retValue != 0)
			{
				return retValue;
			}
			y--;
			z--;
		}
		if (y == z)
		{
			return 0;
		}
		if (y < z)
		{
			return -1;
		}
		return 1;
	}

	/// <summary>
	/// Compares two bytes.
	/// </summary>
	/// <param name="x">
	/// One of the bytes to compare.
	/// </param>
	/// <param name="y">
	/// The other byte to compare.
	/// </param>
	/// <param name="ignoreCase">
	/// <c>true</c> to treat <paramref name="x"/> and <paramref name="y"/> in
	/// an ASCII case-insensitive manner; otherwise, <c>false</c> to treat in a
	/// case-sensitive manner.
	/// </param>
	/// <returns>
	/// Zero if the bytes are equal; -1 if <paramref name="x"/> is less than
	/// <paramref name="y"/>; otherwise, 1.
	/// </returns>
	/// <seealso cref="Compare(ByteString, ByteString, bool)"/>
	/// <seealso cref="Compare(ByteString, int, ByteString, int, int, bool)"/>
	private static int CompareBytes(byte x, byte y, bool ignoreCase)
	{
		if (ignoreCase)
		{
			// Only ASCII 'A' to 'Z' (65 to 90) are folded, by adding 32 to reach the lowercase
			// letter. All other bytes, including non-ASCII ones, compare by raw value even when
			// ignoreCase is true.
			if (x >= 65)
			{
				if (x <= 90)
				{
					x += 32;
				}
			}
			if (y >= 65)
			{
				if (y <= 90)
				{
					y += 32;
				}
			}
		}
		if (x == y)
		{
			return 0;
		}
		if (x < y)
		{
			return -1;
		}
		return 1;
	}

	/// <summary>
	/// Returns a subsequence in the buffer that starts at a specified position.
	/// </summary>
	/// <param name="startIndex">
	/// The position in the buffer at which the subsequence starts.
	/// </param>
	/// <returns>
	/// The subsequence of the buffer from <paramref name="startIndex"/>,
	/// or an empty buffer if <paramref name="startIndex"/> is the
	/// length of the buffer.
	/// </returns>
	/// <seealso cref="Substring(int, int)"/>
	public ByteString Substring(int startIndex)
	{
		return this.Substring(startIndex, this.Length - startIndex);
	}

	/// <summary>
	/// Returns a copy of a subsequence in the buffer that starts at a specified
	/// position and spans a certain number of bytes.
	/// </summary>
	/// <param name="startIndex">
	/// The position in the buffer at which the subsequence starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes in the subsequence.
	/// </param>
	/// <returns>
	/// The subsequence of the buffer from <paramref name="startIndex"/>,
	/// spanning the next <paramref name="count"/> bytes, or an empty buffer
	/// if <paramref name="count"/> is zero.
	/// </returns>
	/// <seealso cref="Bytes"/>
	/// <seealso cref="Length"/>
	public ByteString Substring(int startIndex, int count)
	{
		if (startIndex < 0)
		{
			throw new System.ArgumentOutOfRangeException(exxurir.zgmntffc(6420));
		}
		if (startIndex > this.Length)
		{
			throw new System.ArgumentOutOfRangeException(exxurir.zgmntffc(6420));
		}
		if (count < 0)
		{
			throw new System.ArgumentOutOfRangeException(exxurir.zgmntffc(6651));
		}
		// This allows startIndex equal to Length with count zero, which returns a new empty
		// buffer.
		if (startIndex > this.Length - count)
		{
			throw new System.ArgumentOutOfRangeException(exxurir.zgmntffc(6651));
		}
		if (count == 0)
		{
			return new ByteString();
		}
		// The result copies the bytes, so it does not share storage with this buffer.
		return new ByteString(this.data, startIndex, count);
	}

	/// <summary>
	/// Returns the array of bytes that backs the buffer.
	/// </summary>
	/// <returns>
	/// The array of bytes of the buffer, not a copy.
	/// </returns>
	public byte[] GetBuffer()
	{
		// This is the live array, so writes to it change this buffer and any instance sharing the
		// array.
		return this.data;
	}

	/// <summary>
	/// Copies a portion of the buffer to a new array of bytes.
	/// </summary>
	/// <param name="startIndex">
	/// The position in the buffer at which the copy starts.
	/// </param>
	/// <param name="count">
	/// The number of bytes of the copy.
	/// </param>
	/// <returns>
	/// A new array of bytes containing the portion of the buffer from
	/// <paramref name="startIndex"/>, spanning the next
	/// <paramref name="count"/> bytes.
	/// </returns>
	public byte[] CopyBytes(int startIndex, int count)
	{
		if (startIndex < 0)
		{
			throw new System.ArgumentOutOfRangeException(exxurir.zgmntffc(6626));
		}
		if (startIndex > this.Length)
		{
			throw new System.ArgumentOutOfRangeException(exxurir.zgmntffc(6626));
		}
		if (startIndex > this.Length - count)
		{
			throw new System.ArgumentOutOfRangeException(exxurir.zgmntffc(6626));
		}
		if (count < 0)
		{
			throw new System.ArgumentOutOfRangeException(exxurir.zgmntffc(6611));
		}
		// count zero is accepted when startIndex is at most Length and produces an empty array.
		byte[] result = new byte[count];
		System.Buffer.BlockCopy(this.data, startIndex, result, 0, count);
		return result;
	}

	/// <summary>
	/// Gets the value of the buffer as an array of bytes.
	/// </summary>
	/// <value>
	/// The value of the buffer.
	/// </value>
	/// <seealso cref="Length"/>
	public byte[] Bytes { get { return this.data; } }

	/// <summary>
	/// Converts a ByteString into a string.
	/// </summary>
	/// <remarks>
	/// The buffer will be interpreted as UTF-8 encoded text. If any value in
	/// the buffer is not compliant with UTF-8 encoding, resulting string's
	/// content may be left undefined.
	/// </remarks>
	public override string ToString()
	{
		// The UTF8 property decodes invalid sequences to replacement characters rather than
		// throwing.
		return System.Text.Encoding.UTF8.GetString(this.data,
			0, this.data.Length);
	}

	/// <summary>
	/// Converts a ByteString into a string using a given encoding.
	/// </summary>
	public string ToString(System.Text.Encoding encoding)
	{
		return encoding.GetString(this.data, 0, this.data.Length);
	}
}
