using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// A string of bytes along with some methods to extract pieces.  Can be used to manipulate
/// ansi or binary strings (it is not dependent on any encoding).
/// </summary>
sealed class zwcymdry
{
	/// <summary>
	/// Passed as removeWhichWS. The trim routines test with !=, so only TrimLeading and
	/// TrimTrailing skip a scan.
	/// </summary>
	const int TrimLeading = 0;
	const int TrimTrailing = 1;
	const int TrimBoth = 2;

	/// <summary>
	/// A zero-length string.
	/// </summary>
	public static readonly zwcymdry zkfiqmmt = new zwcymdry();

	/// <summary>CR-LF.</summary>
	public static readonly zwcymdry zkfiqmmu = new zwcymdry(new byte[] { 0x0D, 0x0A });

	/// <summary>
	/// Never null: every constructor and the + operator assign a non-null array, and an empty
	/// string is a zero-length array.
	/// </summary>
	byte[] data = new byte[0];

	/// <summary>Default constructor.  Points to an empty string.</summary>
	public zwcymdry()
	{
	}

	/// <summary>
	/// Class constructor.  Create a binary string from a Unicode string using a specified encoding.
	/// </summary>
	/// <param name="s">The Unicode string.</param>
	/// <param name="encoding">The encoding to use for converting Unicode chars into bytes.</param>
	public zwcymdry(string s, Encoding encoding) :
		this(s == null ? new byte[0] : encoding.GetBytes(s))
	{
	}

	/// <summary>Constructor.  Every byte in the byte array corresponds to a byte in the binary string.</summary>
	public zwcymdry(byte[] value)
	{
		if (value == null || value.Length == 0) {
			data = new byte[0];
		}
		else {
			// The caller's array is kept, not copied. Later writes through the indexer or the
			// in-place replace show up in that array, and changes the caller makes show up here.
			data = value;
		}
	}

	/// <summary>
	/// Class constructor.  Copies a subset of another array.
	/// </summary>
	/// <param name="array">The byte array from which to copy.</param>
	/// <param name="offset">Specifies the first byte to copy from the array.</param>
	/// <param name="length">The total number of bytes to copy.</param>
	public zwcymdry(byte[] array, int offset, int length)
	{
		// This overload copies. A null array or zero length gives an empty string; a negative
		// length or a range outside the array throws.
		if (array == null || length == 0) {
			data = new byte[0];
		}
		else {
			data = new byte[length];

			Buffer.BlockCopy(array, offset, data, 0, length);
		}
	}

	/// <summary>
	/// Set the number of bytes (Length) to zero.
	/// </summary>
	public void zvnkeljf()
	{
		data = new byte[0];
	}

	/// <summary>
	/// Strips all occurrances of a byte from the binary string and replaces them with
	/// a different byte.  This binary string is modified.
	/// </summary>
	/// <param name="from">The byte to strip out and replace.</param>
	/// <param name="to">The byte to replace it with.</param>
	public zwcymdry zvnkeljg(byte from, byte to)
	{
		// Changes bytes in place and returns this for chaining. The array may be one a caller
		// passed in or got from the accessors, and they see the change too.
		for (int i = 0; i < data.Length; i++) {
			if (data[i] == from) {
				data[i] = to;
			}
		}
		return this;
	}

	/// <summary>
	/// Splits the binary string into an array of strings by using one byte as the delimiter.
	/// </summary>
	/// <param name="delimiter">The delimiter byte</param>
	/// <param name="removeEmpty">true to remove empty strings from the array</param>
	/// <returns>An array of strings</returns>
	public zwcymdry[] zvnkeljh(byte delimiter, bool removeEmpty)
	{
		return SplitCore(new byte[] { delimiter }, removeEmpty);
	}

	/// <summary>
	/// Splits the binary string into an array of strings by using any number of bytes as delimiters.
	/// </summary>
	/// <param name="delimiters">The array of delimiters</param>
	/// <param name="removeEmpty">true to remove empty strings from the array</param>
	/// <returns>An array of strings</returns>
	public zwcymdry[] zvnkelji(byte[] delimiters, bool removeEmpty)
	{
		return SplitCore(delimiters, removeEmpty);
	}

	/// <summary>
	/// Splits the binary string into an array of strings by using one byte as the delimiter
	/// and one byte as a quote.
	/// </summary>
	/// <param name="delimiter">The delimiter byte</param>
	/// <param name="removeEmpty">true to remove empty strings from the array</param>
	/// <returns>An array of strings</returns>
	public zwcymdry[] zvnkeljj(byte delimiter, bool removeEmpty)
	{
		// Uses 0x22, the double quote, as both the opening and the closing quote.
		return SplitQuotedCore(new byte[] { delimiter }, 0x22, 0x22, removeEmpty);
	}

	/// <summary>
	/// Splits the binary string into an array of strings by using any number of bytes
	/// as delimiters and one byte as a quote.
	/// </summary>
	/// <param name="delimiters">The array of delimiters</param>
	/// <param name="removeEmpty">true to remove empty strings from the array</param>
	/// <returns>An array of strings</returns>
	public zwcymdry[] zvnkeljk(byte[] delimiters, bool removeEmpty)
	{
		return SplitQuotedCore(delimiters, 0x22, 0x22, removeEmpty);
	}

	static bool IsDelimiter(byte[] delimiters, byte b)
	{
		for (int i = 0; i < delimiters.Length; i++) {
			if (delimiters[i] == b) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// x marks where the current piece starts. A delimiter as the last byte adds no trailing empty
	/// piece, even with removeEmpty false, so "a,b," gives "a" and "b". A leading delimiter does
	/// give an empty first piece unless removeEmpty is true. An empty string yields an empty array.
	/// </summary>
	zwcymdry[] SplitCore(byte[] delimiters, bool removeEmpty)
	{
		List<zwcymdry> list = new List<zwcymdry>();
		int x = 0;
		int i;
		for (i = 0; i < this.zmjxdiqt; i++) {
			byte b = this[i];
			if (IsDelimiter(delimiters, b)) {
				zwcymdry s = zvnkelld(x, i - x);
				// removeEmpty drops whitespace-only pieces as well as zero-length ones, because
				// the test used is the whitespace check.
				if (!zvnkelkd(s) || !removeEmpty) {
					list.Add(s);
				}
				x = i + 1;
			}
		}
		if (x < this.zmjxdiqt) {
			zwcymdry s = zvnkellc(x);
			if (!zvnkelkd(s) || !removeEmpty) {
				list.Add(s);
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// Splits like SplitCore, but a delimiter between an opening and a closing quote does not
	/// split, and the quote bytes stay in the pieces. For a,"b,c",d split on ',' the result is a,
	/// "b,c" and d. An unmatched quote leaves the rest of the string as one piece.
	/// </summary>
	zwcymdry[] SplitQuotedCore(byte[] delimiters, byte quote1, byte quote2, bool removeEmpty)
	{
		List<zwcymdry> list = new List<zwcymdry>();
		int startPos = 0;
		bool inQuotes = false;
		int i;
		for (i = 0; i < this.zmjxdiqt; i++) {
			byte b = this[i];
			// The delimiter test comes before the quote test, so a byte that is both a delimiter
			// and the opening quote splits and never opens a quoted run.
			if (!inQuotes && IsDelimiter(delimiters, b)) {
				zwcymdry s = zvnkelld(startPos, i - startPos);
				if (!zvnkelkd(s) || !removeEmpty) {
					list.Add(s);
				}
				startPos = i + 1;
			}
			else {
				if (!inQuotes && b == quote1) {
					inQuotes = true;
				}
				else if (inQuotes && b == quote2) {
					inQuotes = false;
				}
			}
		}
		if (startPos < this.zmjxdiqt) {
			zwcymdry s = zvnkellc(startPos);
			if (!zvnkelkd(s) || !removeEmpty) {
				list.Add(s);
			}
		}
		return list.ToArray();
	}

	zwcymdry TrimWhitespace(int removeWhichWS)
	{
		int start = 0;
		// start and end are inclusive indexes. With TrimLeading end stays at the last byte; with
		// TrimTrailing start stays 0; TrimBoth passes both tests and runs both scans.
		int end = zmjxdiqt - 1;

		// find first non-whitespace char.
		if (removeWhichWS != TrimTrailing) {
			while (start < this.zmjxdiqt) {
				if (!IsWhitespace(this[start])) {
					break;
				}
				++start;
			}
		}
		// find last non-whitespace char.
		if (removeWhichWS != TrimLeading) {
			end = zmjxdiqt - 1;
			// Stops at start so the two scans never cross; an all-whitespace string ends with end
			// = start - 1.
			while (end >= start) {
				if (!IsWhitespace(this[end])) {
					break;
				}
				--end;
			}
		}
		return SubstringFromRange(start, end);
	}

	zwcymdry TrimBytes(byte[] s, int removeWhichWS)
	{
		int start = 0;
		int end = zmjxdiqt - 1;
		byte c;
		int i;

		// find first byte not in the set.
		if (removeWhichWS != TrimTrailing) {
			while (start < this.zmjxdiqt) {
				c = this[start];
				for (i = 0; i < s.Length; i++) {
					if (s[i] == c) {
						break;
					}
				}
				// The inner loop reaches s.Length only when the byte is not in the set, which ends
				// the scan.
				if (i == s.Length) {
					break;
				}
				++start;
			}
		}
		// find last byte not in the set.
		if (removeWhichWS != TrimLeading) {
			end = zmjxdiqt - 1;
			while (end >= start) {
				c = this[end];
				for (i = 0; i < s.Length; i++) {
					if (s[i] == c) {
						break;
					}
				}
				if (i == s.Length) {
					break;
				}
				--end;
			}
		}
		return SubstringFromRange(start, end);
	}

	zwcymdry SubstringFromRange(int startIdx, int endIdx)
	{
		// Take a substring
		int numBytes = endIdx - startIdx + 1;

		// Returns this when nothing was trimmed, so the result can be the same instance and writes
		// to it change the original. A trimmed result is a copy. Trimming every byte leaves end =
		// start - 1, numBytes 0, and a new empty string.
		if (numBytes == zmjxdiqt) {
			return this;
		}
		else if (numBytes == 0) {
			return new zwcymdry();
		}
		else {
			return zvnkelld(startIdx, numBytes);
		}
	}

	/// <summary>Strips leading whitespace.</summary>
	public zwcymdry zvnkeljr()
	{
		return TrimWhitespace(TrimLeading);
	}

	/// <summary>Strips leading whitespace or leading bytes found in another binary string.</summary>
	public zwcymdry zvnkeljs(zwcymdry otherBytes)
	{
		// A null or empty set falls back to whitespace trimming rather than trimming nothing.
		if (otherBytes == null || otherBytes.zmjxdiqt == 0) {
			return TrimWhitespace(TrimLeading);
		}
		else {
			return TrimBytes(otherBytes.zvnkelle(), TrimLeading);
		}
	}

	/// <summary>Strips leading whitespace or other leading bytes.</summary>
	public zwcymdry zvnkeljt(byte[] otherBytes)
	{
		if (otherBytes == null || otherBytes.Length == 0) {
			return TrimWhitespace(TrimLeading);
		}
		else {
			return TrimBytes(otherBytes, TrimLeading);
		}
	}

	/// <summary>
	/// Strip off trailing whitespace.
	/// </summary>
	public zwcymdry zvnkelju()
	{
		return TrimWhitespace(TrimTrailing);
	}

	/// <summary>
	/// Strips whitespace or other characters in another string from the trailing (right) part
	/// of the binary string.
	/// </summary>
	public zwcymdry zvnkeljv(zwcymdry otherBytes)
	{
		if (otherBytes == null || otherBytes.zmjxdiqt == 0) {
			return TrimWhitespace(TrimTrailing);
		}
		else {
			return TrimBytes(otherBytes.zvnkelle(), TrimTrailing);
		}
	}

	/// <summary>
	/// Strips whitespace or other bytes from the trailing (right) part
	/// of the binary string.
	/// </summary>
	public zwcymdry zvnkeljw(byte[] otherBytes)
	{
		if (otherBytes == null || otherBytes.Length == 0) {
			return TrimWhitespace(TrimTrailing);
		}
		else {
			return TrimBytes(otherBytes, TrimTrailing);
		}
	}

	/// <summary>
	/// Strip double-quote characters from the leading &amp; trailing ends of the binary string.
	/// For example, "abc" is converted to abc.
	/// </summary>
	public zwcymdry zvnkeljx()
	{
		// Needs at least two bytes, so a lone quote byte is left alone, and two quotes give an
		// empty string. Input without quotes at both ends returns this instance.
		if (zmjxdiqt > 1) {
			if (this[0] == 0x22 && this[zmjxdiqt - 1] == 0x22) {
				return SubstringFromRange(1, zmjxdiqt - 2);
			}
		}
		return this;
	}

	/// <summary>Strip off whitespace from both ends.</summary>
	public zwcymdry zvnkeljy()
	{
		return TrimWhitespace(TrimBoth);
	}

	/// <summary>
	/// Strips whitespace or other characters in another string from both ends
	/// of the binary string.
	/// </summary>
	public zwcymdry zvnkeljz(zwcymdry otherBytes)
	{
		if (otherBytes == null || otherBytes.zmjxdiqt == 0) {
			return TrimWhitespace(TrimBoth);
		}
		else {
			return TrimBytes(otherBytes.zvnkelle(), TrimBoth);
		}
	}

	/// <summary>
	/// Strips whitespace or other bytes from both ends
	/// of the binary string.
	/// </summary>
	public zwcymdry zvnkelka(byte[] otherBytes)
	{
		if (otherBytes == null || otherBytes.Length == 0) {
			return TrimWhitespace(TrimBoth);
		}
		else {
			return TrimBytes(otherBytes, TrimBoth);
		}
	}

	/// <summary>
	/// Return true if the binary string is null or has a length equal to 0.
	/// </summary>
	public static bool zvnkelkb(zwcymdry bytes)
	{
		return bytes == null || bytes.zmjxdiqt == 0;
	}

	/// <summary>
	/// Return true if the binary string is CR-LF or LF.
	/// </summary>
	public static bool zvnkelkc(zwcymdry bytes)
	{
		// True only for exactly LF or exactly CR LF; a lone CR, or a longer string ending in LF,
		// gives false.
		if (bytes == null) {
			return false;
		}
		if (bytes.zmjxdiqt == 1) {
			if (bytes[0] == 0x0A) {
				return true;
			}
		}
		else if (bytes.zmjxdiqt == 2) {
			if (bytes[1] == 0x0A && bytes[0] == 0x0D) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Return true if the binary string is null or consists of only whitespace characters.
	/// </summary>
	public static bool zvnkelkd(zwcymdry bytes)
	{
		// Null counts as whitespace-only, and so does the empty string, since the loop never runs.
		if (bytes == null) {
			return true;
		}
		for (int i = 0; i < bytes.zmjxdiqt; i++) {
			if (!IsWhitespace(bytes[i])) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Tested one byte at a time with no encoding applied: space and 9 through 13 (tab, LF, VT,
	/// FF, CR). Bytes inside UTF-8 sequences are never whitespace.
	/// </summary>
	static bool IsWhitespace(byte b)
	{
		return
			b == 32
			|| ((b >= 9) && (b <= 13));
	}

	/// <summary>
	/// Concatenate 2 binary strings.
	/// </summary>
	public static zwcymdry zvnkelkf(zwcymdry a, zwcymdry b)
	{
		return a + b;
	}

	/// <summary>
	/// Concatenate a string with a byte array.
	/// </summary>
	public static zwcymdry zvnkelkg(zwcymdry a, byte[] b)
	{
		// b.Length is read first, so b must not be null. An empty b gives a copy of a.
		return a + new zwcymdry(b, 0, b.Length);
	}

	/// <summary>
	/// Concatenate a string with a byte array subset.
	/// </summary>
	public static zwcymdry zvnkelkh(zwcymdry a, byte[] b, int offset, int length)
	{
		return a + new zwcymdry(b, offset, length);
	}

	/// <summary>
	/// Implicit cast between a Unicode string and a binary string using UTF-8 encoding.
	/// </summary>
	public static implicit operator zwcymdry(string value)
	{
		// A null string gives an empty binary string. Encoding.GetBytes writes no byte order mark.
		return new zwcymdry(value, Encoding.UTF8);
	}

	/// <summary>Implicit cast from a byte array to a binary string.</summary>
	public static implicit operator zwcymdry(byte[] value)
	{
		// Wraps the array without copying it.
		return new zwcymdry(value);
	}

	/// <summary>Concatenate 2 binary strings.</summary>
	public static zwcymdry operator +(zwcymdry a, zwcymdry b)
	{
		// A null side counts as empty; if both are null the result is empty. Otherwise the result
		// always gets a new buffer, so it never shares bytes with a or b.
		if (a == null && b == null) {
			return new zwcymdry();
		}
		byte[] buffer = new byte[((a != null) ? a.zmjxdiqt : 0) + ((b != null) ? b.zmjxdiqt : 0)];
		int i = 0;
		if (a != null) {
			if (a.zmjxdiqt > 0) {
				Buffer.BlockCopy(a.data, 0, buffer, i, a.zmjxdiqt);
			}
			i += a.zmjxdiqt;
		}
		if (b != null && b.zmjxdiqt > 0) {
			Buffer.BlockCopy(b.data, 0, buffer, i, b.zmjxdiqt);
		}
		zwcymdry sb = new zwcymdry();
		sb.data = buffer;
		return sb;
	}

	/// <summary>
	/// Returns the byte at the specified index (0-based)
	/// </summary>
	public byte this[int index]
	{
		get { return data[index]; }
		set { data[index] = value; }
	}

	/// <summary>
	/// Returns the number of bytes contained in the binary string.
	/// </summary>
	public int zmjxdiqt
	{
		get { return data.Length; }
	}

	/// <summary>
	/// Searches for the first byte that is any of the bytes in an array.
	/// Returns the index (0-based) of the found byte.  Returns -1 if not found.
	/// </summary>
	public int zvnkelki(byte[] findBytes)
	{
		return zvnkelkk(findBytes, 0, zmjxdiqt);
	}

	/// <summary>
	/// Searches for the first byte that is any of the bytes in an array, beginning
	/// at a given index.  Returns the index (0-based) of the found byte.
	/// Returns -1 if not found.
	/// </summary>
	public int zvnkelkj(byte[] findBytes, int startIdx)
	{
		return zvnkelkk(findBytes, startIdx, zmjxdiqt - startIdx);
	}

	/// <summary>
	/// Searches for the first byte in this binary string that is any of the bytes
	/// in an array.  Searching begins at a certain index and continues
	/// through the next specified number of bytes.
	/// </summary>
	/// <param name="findBytes">The bytes to search for.</param>
	/// <param name="startIdx">Starting index for the search (0 &lt;= startIdx &lt; string length).</param>
	/// <param name="numBytes">The number (or extent) of by bytes to search.</param>
	/// <returns>The index of the found byte, or -1 if not found.</returns>
	public int zvnkelkk(byte[] findBytes, int startIdx, int numBytes)
	{
		if (findBytes == null) {
			throw new ArgumentNullException();
		}
		// An empty set returns -1 before the range checks run, so startIdx is not validated in
		// that case.
		if (findBytes.Length == 0) {
			return -1;
		}
		if (startIdx > zmjxdiqt) {
			throw new ArgumentOutOfRangeException();
		}
		if (startIdx < 0) {
			throw new ArgumentOutOfRangeException();
		}
		// Written as startIdx > Length - numBytes rather than startIdx + numBytes > Length so that
		// a large numBytes cannot overflow int. With Length 10, startIdx 8 and numBytes 3, 8 > 7
		// and the call throws.
		if (numBytes < 0 || (startIdx > zmjxdiqt - numBytes)) {
			throw new ArgumentOutOfRangeException();
		}
		int endIdx = startIdx + numBytes;
		int i;
		byte current;
		int j;
		for (i = startIdx; i < endIdx; i++) {
			current = this[i];
			for (j = 0; j < findBytes.Length; j++) {
				if (findBytes[j] == current) {
					return i;
				}
			}
		}
		return -1;
	}

	/// <summary>
	/// Searches for the first occurance of a substring within this binary string.
	/// </summary>
	/// <param name="findStr">The binary string to search for.</param>
	/// <returns>The index (0-based) of the found string, or -1 if not found.</returns>
	public int zvnkelkl(zwcymdry findStr)
	{
		return zvnkelkq(findStr, 0, zmjxdiqt, false);
	}

	/// <summary>
	/// Searches for the first occurance of a substring within this binary string.
	/// If <paramref name="caseInsensitive"/> parameter is true, the search is
	/// case insensitive.
	/// </summary>
	/// <param name="findStr">The binary string to search for.</param>
	/// <param name="caseInsensitive">Indicate if the search is case insensitive.</param>
	/// <returns>The index (0-based) of the found string, or -1 if not found.</returns>
	public int zvnkelkm(zwcymdry findStr, bool caseInsensitive)
	{
		return zvnkelkq(findStr, 0, zmjxdiqt, caseInsensitive);
	}

	/// <summary>
	/// Searches for the first occurance of a substring within this binary string
	/// beginning at a certain index.
	/// </summary>
	/// <param name="findStr">The binary string to search for</param>
	/// <param name="startIdx">Beginning index for the search (0 &lt;= startIdx &lt; string length)</param>
	/// <returns>The index (0-based) of the found string, or -1 if not found.</returns>
	public int zvnkelkn(zwcymdry findStr, int startIdx)
	{
		return zvnkelkq(findStr, startIdx, zmjxdiqt - startIdx, false);
	}

	/// <summary>
	/// Searches for the first occurance of a substring within this binary string
	/// beginning at a certain index.
	/// If <paramref name="caseInsensitive"/> parameter is true, the search is
	/// case insensitive.
	/// </summary>
	/// <param name="findStr">The binary string to search for.</param>
	/// <param name="startIdx">Beginning index for the search (0 &lt;= startIdx &lt; string length)</param>
	/// <param name="caseInsensitive">Indicate if the search is case insensitive.</param>
	/// <returns>The index (0-based) of the found string, or -1 if not found.</returns>
	public int zvnkelko(zwcymdry findStr, int startIdx, bool caseInsensitive)
	{
		return zvnkelkq(findStr, startIdx, zmjxdiqt - startIdx, caseInsensitive);
	}

	/// <summary>
	/// Searches for the first occurance of a sequence within this binary string.
	/// The search begins at a certain index and continues
	/// through the next specified number of bytes.
	/// </summary>
	/// <param name="findStr">The string to search for.</param>
	/// <param name="startIdx">Starting index for the search (0 &lt;= startIdx &lt; string length).</param>
	/// <param name="numBytes">The number (or extent) of bytes to search.</param>
	/// <returns>The index of the found string, or -1 if not found.</returns>
	public int zvnkelkp(zwcymdry findStr, int startIdx, int numBytes)
	{
		return zvnkelkq(findStr, startIdx, numBytes, false);
	}

	/// <summary>
	/// Searches for the first occurance of a sequence within this binary string.
	/// The search begins at a certain index and continues
	/// through the next specified number of bytes.
	/// If <paramref name="caseInsensitive"/> parameter is true, the search is
	/// case insensitive.
	/// </summary>
	/// <param name="findStr">The string to search for.</param>
	/// <param name="startIdx">Starting index for the search (0 &lt;= startIdx &lt; string length).</param>
	/// <param name="numBytes">The number (or extent) of bytes to search.</param>
	/// <param name="caseInsensitive">Indicates if the search is case insensitive.</param>
	/// <returns>The index of the found string, or -1 if not found.</returns>
	public int zvnkelkq(zwcymdry findStr, int startIdx, int numBytes, bool caseInsensitive)
	{
		if (findStr == null) {
			throw new ArgumentNullException();
		}
		if (startIdx > zmjxdiqt) {
			throw new ArgumentOutOfRangeException();
		}
		// On an empty string this answers before the startIdx < 0 check: 0 for an empty findStr,
		// otherwise -1.
		if (zmjxdiqt == 0) {
			return findStr.zmjxdiqt == 0 ? 0 : -1;
		}
		if (startIdx < 0) {
			throw new ArgumentOutOfRangeException();
		}
		if (numBytes < 0 || (startIdx > zmjxdiqt - numBytes)) {
			throw new ArgumentOutOfRangeException();
		}
		int endIdx = startIdx + numBytes;
		// if findStr is zero bytes, we're done.
		if (findStr.zmjxdiqt == 0 && (endIdx < zmjxdiqt)) {
			return startIdx;
		}
		// A match may start at any index before endIdx and may run past endIdx up to the end of
		// this string. A candidate that runs off the end of this string compares as shorter and is
		// not a match.
		for (int i = startIdx; i < endIdx; i++) {
			if (zvnkella(this, i, findStr, 0, findStr.zmjxdiqt, caseInsensitive) == 0) {
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Searches for the first occurance of a byte within this binary string.
	/// </summary>
	/// <param name="findChar">The byte to search for</param>
	/// <returns>The index (0-based) of the found byte, or -1 if not found.</returns>
	public int zvnkelkr(byte findChar)
	{
		return zvnkelkw(findChar, 0, zmjxdiqt, false);
	}

	/// <summary>
	/// Searches for the first occurance of a byte within this binary string.
	/// If <paramref name="caseInsensitive"/> is true, the search is
	/// case insensitive.
	/// </summary>
	/// <param name="findChar">The byte to search for.</param>
	/// <param name="caseInsensitive">Indicates whether the search is case insensitive.</param>
	/// <returns>The index (0-based) of the found byte, or -1 if not found.</returns>
	public int zvnkelks(byte findChar, bool caseInsensitive)
	{
		return zvnkelkw(findChar, 0, zmjxdiqt, caseInsensitive);
	}

	/// <summary>
	/// Searches for the first occurance of a byte within this binary string
	/// beginning at a certain index.
	/// </summary>
	/// <param name="findChar">The byte to search for</param>
	/// <param name="startIdx">Beginning index for the search (0 &lt;= startIdx &lt; string length)</param>
	/// <returns>The index (0-based) of the found byte, or -1 if not found</returns>
	public int zvnkelkt(byte findChar, int startIdx)
	{
		return zvnkelkw(findChar, startIdx, zmjxdiqt - startIdx, false);
	}

	/// <summary>
	/// Searches for the first occurance of a byte within this binary string
	/// beginning at a certain index.
	/// If <paramref name="caseInsensitive"/> is true, the search is
	/// case insensitive.
	/// </summary>
	/// <param name="findChar">The byte to search for</param>
	/// <param name="startIdx">Beginning index for the search (0 &lt;= startIdx &lt; string length)</param>
	/// <param name="caseInsensitive">Indicates whether the search is case insensitive</param>
	/// <returns>The index (0-based) of the found byte, or -1 if not found</returns>
	public int zvnkelku(byte findChar, int startIdx, bool caseInsensitive)
	{
		return zvnkelkw(findChar, startIdx, zmjxdiqt - startIdx, caseInsensitive);
	}

	/// <summary>
	/// Searches for the first occurance of a byte within this binary string.
	/// The search begins at a certain index and continues
	/// through the next specified number of bytes.
	/// </summary>
	/// <param name="findChar">The byte to search for.</param>
	/// <param name="startIdx">Starting index for the search (0 &lt;= startIdx &lt; string length).</param>
	/// <param name="numBytes">The number (or extent) of bytes to search.</param>
	/// <returns>The index of the found byte, or -1 if not found.</returns>
	public int zvnkelkv(byte findChar, int startIdx, int numBytes)
	{
		return zvnkelkw(findChar, startIdx, numBytes, false);
	}

	/// <summary>
	/// Searches for the first occurance of a byte within this binary string.
	/// The search begins at a certain index and continues
	/// through the next specified number of bytes.
	/// If <paramref name="caseInsensitive"/> parameter is true, the search is
	/// case insensitive.
	/// </summary>
	/// <param name="findChar">The byte to search for.</param>
	/// <param name="startIdx">Starting index for the search (0 &lt;= startIdx &lt; string length).</param>
	/// <param name="numBytes">The number (or extent) of bytes to search.</param>
	/// <param name="caseInsensitive">Indicates if the search is case insensitive.</param>
	/// <returns>The index of the found byte, or -1 if not found.</returns>
	public int zvnkelkw(byte findChar, int startIdx, int numBytes, bool caseInsensitive)
	{
		if (startIdx > zmjxdiqt) {
			throw new ArgumentOutOfRangeException();
		}
		if (startIdx < 0) {
			throw new ArgumentOutOfRangeException();
		}
		if (numBytes < 0 || (startIdx > zmjxdiqt - numBytes)) {
			throw new ArgumentOutOfRangeException();
		}
		int endIdx = startIdx + numBytes;
		for (int i = startIdx; i < endIdx; i++) {
			if (CompareBytes(this[i], findChar, caseInsensitive) == 0) {
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Compares two strings (case sensitive).
	/// </summary>
	public static int zvnkelkx(zwcymdry a, zwcymdry b)
	{
		return zvnkelky(a, b, false);
	}

	/// <summary>
	/// Compares two strings.  The comparison is case independent if the caseInsensitive
	/// parameter is true.
	/// Returns 0 if: a == b
	/// Returns (-1) if:
	/// <ol>
	/// <li> a &lt; b because a is shorter than b</li>
	/// <li> the position at index i;  a[i] is less than b[i].</li>
	/// </ol>
	/// Returns (1) if:
	/// <ol>
	/// <li> b &lt; a because b is shorter than a</li>
	/// <li> the position at index i;  b[i] is less than a[i]</li>
	/// </ol>
	/// </summary>
	public static int zvnkelky(zwcymdry a, zwcymdry b, bool caseInsensitive)
	{
		if (ReferenceEquals(a, b)) {
			return 0;
		}
		if (a == null) {
			return (b == null) ? 0 : -1;
		}
		if (b == null) {
			return 1;
		}
		int aLen = a.zmjxdiqt, bLen = b.zmjxdiqt;
		int maxLen = (aLen > bLen) ? aLen : bLen;
		// aLen and bLen count down together, so once the shorter string runs out the remaining
		// counts decide the order. "ab" against "abc" ends with aLen 0 and bLen 1, giving -1.
		for (int i = 0; i < maxLen && aLen > 0 && bLen > 0; i++) {
			byte charA = a[i];
			byte charB = b[i];
			int compare = CompareBytes(charA, charB, caseInsensitive);
			if (compare != 0)
				return compare;
			--aLen;
			--bLen;
		}
		return aLen == bLen ? 0 : (aLen < bLen ? (-1) : 1);
	}

	/// <summary>
	/// Compares a section of this binary string with a section of another binary string.
	/// </summary>
	/// <param name="thisIndex">Index into this binary string (0-based).</param>
	/// <param name="otherStr">The other binary string.</param>
	/// <param name="otherIndex">Index into other binary string (0-based).</param>
	/// <param name="maxChars">The maximum number of bytes to compare.</param>
	public static int zvnkelkz(zwcymdry thisStr, int thisIndex, zwcymdry otherStr, int otherIndex, int maxChars)
	{
		return zvnkella(thisStr, thisIndex, otherStr, otherIndex, maxChars, false);
	}

	/// <summary>
	/// Compares a section of this binary string with a section of another binary string.
	/// If the parameter <paramref name="caseInsensitive"/> is true, the comparison is case
	/// insensitive.
	/// </summary>
	/// <param name="thisIndex">Index into this binary string (0-based).</param>
	/// <param name="otherStr">The other binary string.</param>
	/// <param name="otherIndex">Index into other binary string (0-based).</param>
	/// <param name="maxChars">The maximum number of bytes to compare.</param>
	/// <param name="caseInsensitive">Indicates whether the comparison is case insensitive or not.</param>
	public static int zvnkella(zwcymdry thisStr, int thisIndex, zwcymdry otherStr, int otherIndex, int maxChars, bool caseInsensitive)
	{
		if (ReferenceEquals(thisStr, otherStr) && thisIndex == otherIndex) {
			return 0;
		}
		// With a null operand, a positive maxChars throws before the null ordering below is
		// reached; only a maxChars of 0 or less gets there.
		if (thisStr == null || otherStr == null) {
			if (maxChars > 0) {
				throw new ArgumentOutOfRangeException();
			}
		}
		if (thisStr == null) {
			return (otherStr == null) ? 0 : -1;
		}
		if (otherStr == null) {
			return 1;
		}
		if ((thisIndex > thisStr.zmjxdiqt) ||
			(otherIndex > otherStr.zmjxdiqt) ||
			(thisIndex < 0) ||
			(otherIndex < 0) || (maxChars < 0)) {
			throw new ArgumentOutOfRangeException();
		}
		// Each count is clamped to the bytes left after its index. With a length of 5, thisIndex 3
		// and maxChars 4, thisCount is 2, so a section that runs out early compares as less than a
		// longer one.
		int thisCount = maxChars;
		if (thisStr.zmjxdiqt - thisIndex < thisCount) {
			thisCount = thisStr.zmjxdiqt - thisIndex;
		}
		int otherCount = maxChars;
		if (otherStr.zmjxdiqt - otherIndex < otherCount) {
			otherCount = otherStr.zmjxdiqt - otherIndex;
		}
		for (int i = 0; i < maxChars && thisCount > 0 && otherCount > 0; i++) {
			byte charA = thisStr[i + thisIndex];
			byte charB = otherStr[i + otherIndex];
			int compare = CompareBytes(charA, charB, caseInsensitive);
			if (compare != 0) {
				return compare;
			}
			--thisCount;
			--otherCount;
		}
		return thisCount == otherCount ? 0 : ((thisCount < otherCount) ? (-1) : 1);
	}

	/// <summary>
	/// Only ASCII A to Z (0x41 to 0x5A) are folded, by adding 0x20 to get lowercase, so 0x41
	/// becomes 0x61. All other bytes, including those at or above 0x80, are compared as they are.
	/// </summary>
	static int CompareBytes(byte charA, byte charB, bool caseInsensitive)
	{
		if (caseInsensitive) {
			if (charA >= 0x41 && charA <= 0x5A) {
				charA = (byte)(charA + 0x20);
			}
			if (charB >= 0x41 && charB <= 0x5A) {
				charB = (byte)(charB + 0x20);
			}
		}
		if (charA == charB) {
			return 0;
		}
		else if (charA < charB) {
			return -1;
		}
		else {
			return 1;
		}
	}

	/// <summary>
	/// Returns a substring from this binary string starting at a certain index
	/// and running to the end.  This binary string is not modified.
	/// </summary>
	public zwcymdry zvnkellc(int startIdx)
	{
		return zvnkelld(startIdx, zmjxdiqt - startIdx);
	}

	/// <summary>
	/// Returns a substring from this binary string starting a certain index.
	/// </summary>
	/// <param name="startIdx">Starting index (0 based). This byte is included in the returned substring.</param>
	/// <param name="numBytes">The number of bytes to include in the returned substring.</param>
	public zwcymdry zvnkelld(int startIdx, int numBytes)
	{
		if (startIdx < 0) {
			throw new ArgumentOutOfRangeException("startIdx");
		}
		if (startIdx > zmjxdiqt) {
			throw new ArgumentOutOfRangeException("startIdx");
		}
		if (numBytes < 0) {
			throw new ArgumentOutOfRangeException("numBytes");
		}
		if (startIdx > (zmjxdiqt - numBytes)) {
			throw new ArgumentOutOfRangeException("numBytes");
		}
		// Zero bytes gives a new empty string; any other length is a copy, so writes to the result
		// leave this string unchanged. startIdx may equal Length when numBytes is 0.
		if (numBytes == 0) {
			return new zwcymdry();
		}
		else {
			return new zwcymdry(data, startIdx, numBytes);
		}
	}

	/// <summary>
	/// Access the byte array underlying this binary string.  This binary string points directly
	/// to the byte array (instead of copying the array).
	/// </summary>
	public byte[] zvnkelle()
	{
		// Returns the live array; writes to it change this string and any instance built on the
		// same array.
		return data;
	}

	/// <summary>
	/// Returns a copy of a range of the underlying bytes (the copy therefore isn't shared)
	/// </summary>
	public byte[] zvnkellf(int startIdx, int numBytes)
	{
		if (startIdx < 0) {
			throw new ArgumentOutOfRangeException("startIdx");
		}
		if (startIdx > zmjxdiqt) {
			throw new ArgumentOutOfRangeException("startIdx");
		}
		if (startIdx > (zmjxdiqt - numBytes)) {
			throw new ArgumentOutOfRangeException("startIdx");
		}

		if (numBytes < 0) {
			throw new ArgumentOutOfRangeException("numBytes");
		}

		// Always a fresh array, zero-length when numBytes is 0.
		byte[] bDup = new byte[numBytes];
		Buffer.BlockCopy(data, startIdx, bDup, 0, numBytes);
		return bDup;
	}

	/// <summary>
	/// Access the byte array underlying this binary string.  This binary string points directly
	/// to the byte array (instead of copying the array).
	/// </summary>
	public byte[] zmjxdiqu
	{
		get { return data; }
	}

	/// <summary>
	/// Converts the binary string to a UTF-8 string.
	/// </summary>
	public override string ToString()
	{
		// Encoding.UTF8 replaces invalid sequences with U+FFFD rather than throwing, so binary
		// content does not survive a round trip through text.
		return Encoding.UTF8.GetString(data, 0, data.Length);
	}

	/// <summary>
	/// Converts the binary string to a unicode string using a specific <paramref name="encoding"/>
	/// </summary>
	public string zvnkellg(Encoding encoding)
	{
		return encoding.GetString(data, 0, data.Length);
	}
}
