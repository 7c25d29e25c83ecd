using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;

using System.Security;

namespace EASendMail
{
    /// <summary>
    /// Wraps a byte array and offers string-like operations over it. _data is never null: every
    /// constructor and Clear assign an array, and a null or empty input becomes a zero-length
    /// array.
    /// </summary>
    internal sealed class ByteData
    {
        private byte[] _data = new byte[0];

        /// <summary>
        /// Constructor
        /// </summary>
        public ByteData() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">ByteData string</param>
        /// <param name="encoding">Encoding</param>
        public ByteData(string value, Encoding encoding) : this((value == null) ? null : encoding.GetBytes(value)) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">byte array</param>
        public ByteData(byte[] value)
        {
            // A null input and an empty input both give an empty instance. A non-empty array is
            // kept by reference, not copied, so later writes through the indexer or Replace change
            // the caller's array, and the reverse.
            if (value == null || value.Length == 0)
            {
                _data = new byte[0];
            }
            else
            {
                _data = value;
            }
            return;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">byte array</param>
        /// <param name="startIndex">Start index</param>
        /// <param name="length">Length</param>
        public ByteData(byte[] value, Int32 startIndex, Int32 length)
        {
            // A null source or a zero length gives an empty instance without reading startIndex.
            // Otherwise the range is copied, so this instance does not share the source array.
            if (value == null || length == 0)
            {
                _data = new byte[0];
            }
            else
            {
                _data = new byte[length];
                // Buffer.BlockCopy throws if startIndex and length fall outside value. This
                // constructor does no bounds checks of its own.
                Buffer.BlockCopy(value, startIndex, _data, 0, length);
            }
            return;
        }

        /// <summary>
        /// Clear all bytes
        /// </summary>
        public void Clear()
        {
            // Clear assigns a new empty array. An array handed out earlier by GetBytes or Bytes
            // keeps its old contents.
            _data = new byte[0];
        }

        /// <summary>
        /// Replace all bytes which is X with Y
        /// </summary>
        /// <param name="find">byte X</param>
        /// <param name="replace">byte Y</param>
        /// <returns></returns>
        public ByteData Replace(byte find, byte replace)
        {
            // Changes the bytes in place and returns this instance for chaining. Because the array
            // may be shared, every holder of it sees the change.
            for (int i = 0; i < _data.Length; i++)
            {
                if (_data[i] == find)
                {
                    _data[i] = replace;
                }
            }
            return this;
        }

        /// <summary>
        /// Splits the sequence of bytes into subsequences.
        /// </summary>
        /// <param name="delim">Delim char</param>
        /// <param name="omitEmptyToken">Omit empty token</param>
        /// <returns></returns>
        public ByteData[] Split(Byte delim, Boolean omitEmptyToken)
        {
            return SplitHelper(new byte[] { delim }, omitEmptyToken);
        }

        /// <summary>
        /// Splits the sequence of bytes into subsequences.
        /// </summary>
        /// <param name="delims">Delim chars</param>
        /// <param name="omitEmptyToken">Omit empty token</param>
        /// <returns></returns>
        public ByteData[] Split(Byte[] delims, Boolean omitEmptyToken)
        {
            return SplitHelper(delims, omitEmptyToken);
        }

        /// <summary>
        /// /// Splits the sequence of bytes into subsequences.
        /// </summary>
        /// <param name="delim">Delim char</param>
        /// <param name="omitEmptyToken">Omit empty token</param>
        /// <returns></returns>
        public ByteData[] SplitQuoted(Byte delim, Boolean omitEmptyToken)
        {
            // The same byte opens and closes a quoted part. For example, in a,"b,c",d with
            // delimiter ',', the comma between the quotes does not split. The quote bytes stay in
            // the tokens.
            return SplitQuotedHelper(new byte[] { delim }, (byte)'"', (byte)'"', omitEmptyToken);
        }

        /// <summary>
        /// /// Splits the sequence of bytes into subsequences.
        /// </summary>
        /// <param name="delims">Delim chars</param>
        /// <param name="omitEmptyToken">Omit empty token</param>
        /// <returns></returns>
        public ByteData[] SplitQuoted(Byte[] delims, Boolean omitEmptyToken)
        {
            return SplitQuotedHelper(delims, (byte)'"', (byte)'"', omitEmptyToken);
        }

        /// <summary>
        /// Linear search. The delimiter and trim sets are expected to hold only a few bytes.
        /// </summary>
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
        /// Tokens are cut where any byte in delims occurs. With omitEmptyToken set, tokens made
        /// only of whitespace bytes are dropped, and empty tokens are dropped too.
        /// </summary>
        private ByteData[] SplitHelper(byte[] delims, Boolean omitEmptyToken)
        {
            List<ByteData> dest = new List<ByteData>();
            int i = 0;
            int startIndex = 0;
            for (; i < this.Length; ++i)
            {
                if (ContainsByte(delims, this[i]))
                {
                    ByteData str = Substring(startIndex, i - startIndex);
                    if ((!IsWhiteSpace(str)) || (!omitEmptyToken))
                        dest.Add(str);
                    startIndex = i + 1;
                }
            }
            // Adds whatever follows the last cut, so trailing data with no closing delimiter still
            // yields a token.
            if (startIndex < this.Length)
            {
                ByteData str = Substring(startIndex);
                if ((!IsWhiteSpace(str)) || (!omitEmptyToken))
                    dest.Add(str);
            }

            return dest.ToArray();
        }

        /// <summary>
        /// Works like SplitHelper, except that delimiters are ignored while the quote state is on.
        /// The state turns on at quoteIn and off at the next quoteOut.
        /// </summary>
        private ByteData[] SplitQuotedHelper(byte[] delims, byte quoteIn, byte quoteOut, Boolean omitEmptyToken)
        {
            List<ByteData> dest = new List<ByteData>();
            int i = 0;
            int startIndex = 0;
            bool quote = false;
            byte c;
            for (; i < this.Length; ++i)
            {
                c = this[i];
                // A delimiter counts only outside a quoted part. Inside quotes it stays part of
                // the current token.
                if (!quote && ContainsByte(delims, c))
                {
                    ByteData str = Substring(startIndex, i - startIndex);
                    if ((!IsWhiteSpace(str)) || (!omitEmptyToken))
                        dest.Add(str);
                    startIndex = i + 1;
                }
                else
                {
                    if (!quote && c == quoteIn)
                    {
                        quote = true;

                        if (quote)
                            continue;
                    }

                    if (quote && c == quoteOut)
                    {
                        quote = false;
                        continue;
                    }
                }
            }

            // Text after the last delimiter becomes the final token. An unclosed quote keeps the
            // rest of the data in this token.
            if (startIndex < this.Length)
            {
                ByteData str = Substring(startIndex);
                if ((!IsWhiteSpace(str)) || (!omitEmptyToken))
                    dest.Add(str);
            }

            return dest.ToArray();
        }

        /// <summary>
        /// Trims the whitespace bytes recognised by IsWhiteSpaceByte. side is one of TrimHead,
        /// TrimTail or TrimBoth.
        /// </summary>
        private ByteData TrimWhiteSpaceHelper(int side)
        {
            int left = 0;
            int right = Length - 1;

            // The head pass runs for TrimHead and TrimBoth. If every byte is whitespace, left ends
            // at Length.
            if (side != TrimTail)
            {
                for (left = 0; left < Length; left++)
                {
                    if (!IsWhiteSpaceByte(this[left]))
                    {
                        break;
                    }
                }
            }

            // The tail pass runs for TrimTail and TrimBoth. It stops at left so the two passes
            // never cross. For "  ab " this gives left 2 and right 3.
            if (side != TrimHead)
            {
                for (right = Length - 1; right >= left; right--)
                {
                    if (!IsWhiteSpaceByte(this[right]))
                    {
                        break;
                    }
                }
            }

            // When everything is whitespace, right is left - 1, so count is 0 and an empty
            // instance is returned.
            return CreateTrimmed(left, right);
        }

        /// <summary>
        /// Like TrimWhiteSpaceHelper, but a byte is trimmed only if it occurs in chars. For
        /// example, trimming "-" from "--ab-" gives "ab".
        /// </summary>
        private ByteData TrimHelper(byte[] chars, int side)
        {
            int left = 0;
            int right = Length - 1;

            byte c = 0;
            int n;

            if (side != TrimTail)
            {
                for (left = 0; left < Length; left++)
                {
                    c = this[left];
                    for (n = 0; n < chars.Length; n++)
                    {
                        if (chars[n] == c)
                        {
                            break;
                        }
                    }
                    // n reaching chars.Length means the byte is not in the set, so trimming stops
                    // here.
                    if (n == chars.Length)
                    {
                        break;
                    }
                }
            }

            if (side != TrimHead)
            {
                for (right = Length - 1; right >= left; right--)
                {
                    c = this[right];
                    for (n = 0; n < chars.Length; n++)
                    {
                        if (chars[n] == c)
                        {
                            break;
                        }
                    }
                    // Same rule as the head pass: a byte outside the set ends the tail trim.
                    if (n == chars.Length)
                    {
                        break;
                    }
                }
            }

            return CreateTrimmed(left, right);
        }

        /// <summary>
        /// first and last are inclusive. If nothing was removed, this same instance is returned,
        /// not a copy, so callers may get an alias. A zero count gives a new empty instance.
        /// </summary>
        private ByteData CreateTrimmed(int first, int last)
        {
            // Example: first 2 and last 3 give count 2.
            int count = last - first + 1;

            if ((count) == Length)
            {
                return this;
            }
            else if (count == 0)
            {
                return new ByteData();
            }

            return Substring(first, count);
        }

        /// <summary>
        /// Trim this ByteData at left side
        /// </summary>
        /// <returns></returns>
        public ByteData TrimStart()
        {
            return TrimWhiteSpaceHelper(TrimHead);
        }

        /// <summary>
        /// Trim this ByteData at left side using special chars in another ByteData
        /// </summary>
        /// <param name="charsTobeTrimmed">chars should be trimmed</param>
        /// <returns></returns>
        public ByteData TrimStart(ByteData charsTobeTrimmed)
        {
            // A null or empty set falls back to whitespace trimming. It does not mean "trim
            // nothing".
            if ((charsTobeTrimmed == null) || (charsTobeTrimmed.Length == 0))
                return TrimWhiteSpaceHelper(TrimHead);
            return TrimHelper(charsTobeTrimmed.GetBytes(), TrimHead);
        }

        /// <summary>
        /// Trim this ByteData at left side using special chars
        /// </summary>
        /// <param name="charsTobeTrimmed">chars should be trimmed</param>
        /// <returns></returns>
        public ByteData TrimStart(byte[] charsTobeTrimmed)
        {
            if ((charsTobeTrimmed == null) || (charsTobeTrimmed.Length == 0))
                return TrimWhiteSpaceHelper(TrimHead);
            return TrimHelper(charsTobeTrimmed, TrimHead);
        }

        /// <summary>
        /// Trim this ByteData at right side
        /// </summary>
        /// <returns></returns>
        public ByteData TrimEnd()
        {
            return TrimWhiteSpaceHelper(TrimTail);
        }

        /// <summary>
        /// Trim this ByteData at right side using special chars in another ByteData
        /// </summary>
        /// <param name="charsTobeTrimmed">chars should be trimmed</param>
        /// <returns></returns>
        public ByteData TrimEnd(ByteData charsTobeTrimmed)
        {
            if ((charsTobeTrimmed == null) || (charsTobeTrimmed.Length == 0))
                return TrimWhiteSpaceHelper(TrimTail);
            return TrimHelper(charsTobeTrimmed.GetBytes(), TrimTail);
        }

        /// <summary>
        /// Trim this ByteData at right side using special chars
        /// </summary>
        /// <param name="charsTobeTrimmed">chars should be trimmed</param>
        /// <returns></returns>
        public ByteData TrimEnd(byte[] charsTobeTrimmed)
        {
            if ((charsTobeTrimmed == null) || (charsTobeTrimmed.Length == 0))
                return TrimWhiteSpaceHelper(TrimTail);
            return TrimHelper(charsTobeTrimmed, TrimTail);
        }

        /// <summary>
        /// Remove the enclosing quotes of ByteData
        /// </summary>
        /// <returns></returns>
        public ByteData Unquote()
        {
            // Quotes are removed only when the data is at least two bytes long and both the first
            // and last bytes are '"'. A lone '"', or a quote at one end only, leaves the data
            // unchanged.
            if (this.Length > 1)
            {
                if (this[0] == '"' || this[Length - 1] == '"')
                {
                    // For the two bytes "" this is CreateTrimmed(1, 0), so count is 0 and the
                    // result is empty.
                    if (this[0] == '"' && this[Length - 1] == '"')
                        return CreateTrimmed(1, Length - 2);
                }
            }

            return this;
        }

        /// <summary>
        /// Trim this ByteData at right and left sides
        /// </summary>
        /// <returns></returns>
        public ByteData Trim()
        {
            return TrimWhiteSpaceHelper(TrimBoth);
        }

        /// <summary>
        /// Trim this ByteData at right and left sides using special chars in another ByteData
        /// </summary>
        /// <param name="charsTobeTrimmed">chars should be trimmed</param>
        /// <returns></returns>
        public ByteData Trim(ByteData charsTobeTrimmed)
        {
            if ((charsTobeTrimmed == null) || (charsTobeTrimmed.Length == 0))
                return TrimWhiteSpaceHelper(TrimBoth);
            return TrimHelper(charsTobeTrimmed.GetBytes(), TrimBoth);
        }

        /// <summary>
        /// Trim this ByteData at right and left sides using special chars
        /// </summary>
        /// <param name="charsTobeTrimmed">chars should be trimmed</param>
        /// <returns></returns>
        public ByteData Trim(byte[] charsTobeTrimmed)
        {
            if ((charsTobeTrimmed == null) || (charsTobeTrimmed.Length == 0))
                return TrimWhiteSpaceHelper(TrimBoth);
            return TrimHelper(charsTobeTrimmed, TrimBoth);
        }

        /// <summary>
        /// Determines whether the specified ByteData is null or empty.
        /// </summary>
        /// <param name="value">The string to test.</param>
        /// <returns>true if the value parameter is null or empty</returns>
        public static bool IsNullOrEmpty(ByteData value)
        {
            // A null reference counts as empty here.
            return value == null || value.Length == 0;
        }

        /// <summary>
        /// /// Determines if ByteData is the correct format of delim
        /// </summary>
        /// <param name="value">ByteData should be tested</param>
        /// <returns>true if the value parameter is match with Delim pattern</returns>
        public static Boolean IsLineBreak(ByteData value)
        {
            if (value == null)
                return false;

            // Accepts exactly a lone LF or a CRLF pair. Anything longer, such as a line that ends
            // in CRLF, is not a line break.
            if ((value.Length == 1 && value[0] == '\n') || 
                (value.Length == 2 && value[1] == '\n' && value[0] == '\r'))
                return true;

            return false;
        }

        /// <summary>    
        /// Determines whether the specified ByteData is whitespace.   
        /// </summary>   
        /// <param name="value">ByteData should be tested</param>   
        /// <returns>true if the value parameter is whitespace</returns>   
        public static Boolean IsWhiteSpace(ByteData value)
        {
            // Null and zero-length data both count as whitespace. This is why the split helpers
            // drop empty tokens when omitEmptyToken is set.
            if (value == null)
                return true;
            for (int i = 0; i < value.Length; i++)
            {
                if (IsWhiteSpaceByte(value[i]) == false)
                    return false;
            }
            return true;
        }

        private static bool IsWhiteSpaceByte(byte value)
        {
            // Whitespace is space and the bytes 9 to 13 (tab through CR). Every other byte,
            // including every non-ASCII byte, is not whitespace.
            if (value == ' ') return true;
            if (value < 9 || value > 13)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Concatenates two ByteData
        /// </summary>
        /// <param name="a">The first ByteData to concat</param>
        /// <param name="b">The second ByteData to concat</param>
        /// <returns></returns>
        public static ByteData Concat(ByteData a, ByteData b)
        {
            return a + b;
        }

        /// <summary>
        /// Concatenates two ByteData
        /// </summary>
        /// <param name="a">The first ByteData to concat</param>
        /// <param name="b">The second byte array to concat</param>
        /// <returns></returns>
        public static ByteData Concat(ByteData a, byte[] b)
        {
            return a + new ByteData(b, 0, b.Length);
        }

        /// <summary>
        /// Concatenates two ByteData
        /// </summary>
        /// <param name="a">The first ByteData to concat</param>
        /// <param name="b">The second byte array to concat</param>
        /// <param name="startIndex">The start index of b to concat</param>
        /// <param name="length">The length of b to concat</param>
        /// <returns></returns>
        public static ByteData Concat(ByteData a, byte[] b, Int32 startIndex, Int32 length)
        {
            return a + new ByteData(b, startIndex, length);
        }

        /// <summary>
        /// When using string to assign to ByteData, we should use UTF-8 encoding
        /// So that's a convertion operator for string to ByteData
        /// </summary>
        /// <param name="value">string</param>
        /// <returns></returns>
        public static implicit operator ByteData(string value)
        {
            // Strings are always converted as UTF-8. A null string gives an empty instance,
            // because the encoding constructor skips GetBytes for null.
            return new ByteData(value, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// When using byte array to assign to ByteData
        /// So that's a convertion operator for byte array to ByteData
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static implicit operator ByteData(byte[] value)
        {
            // The array is kept by reference, as in the byte[] constructor, so it is not copied.
            return new ByteData(value);
        }

        /// <summary>
        /// Concatenates two ByteData
        /// </summary>
        /// <param name="a">The first ByteData to concat</param>
        /// <param name="b">The second ByteData to concat</param>
        /// <returns></returns>
        public static ByteData operator +(ByteData a, ByteData b)
        {
            // A null operand counts as empty; if both are null the result is an empty instance.
            // Otherwise the result is a new array holding a's bytes followed by b's.
            if (a == null && b == null)
                return new ByteData();

            byte[] bytes = new byte[(a == null ? 0 : a.Length) + (b == null ? 0 : b.Length)];

            int offset = 0;
            if (a != null)
            {
                if (a.Length > 0)
                    Buffer.BlockCopy(a._data, 0, bytes, offset, a.Length);
                offset += a.Length;
            }

            if (b != null)
            {
                if (b.Length > 0)
                    Buffer.BlockCopy(b._data, 0, bytes, offset, b.Length);
            }

            // The new array is assigned directly, so the result does not share storage with a or
            // b.
            ByteData r = new ByteData() { _data = bytes };
            return r;
        }

        /// <summary>
        /// The readonly empty ByteData
        /// </summary>
        public static readonly ByteData Empty = new ByteData();

        /// <summary>
        /// The readonly CRLF ByteData
        /// </summary>
        public static readonly ByteData CrLf = new ByteData(new byte[] { (byte)'\r', (byte)'\n' });

        /// <summary>
        /// These values select the pass in the trim helpers. They are compared by equality, not
        /// used as bit flags, so TrimBoth is simply "neither TrimHead nor TrimTail".
        /// </summary>
        private const int TrimHead = 0x0;
        private const int TrimTail = 0x1;
        private const int TrimBoth = 0x2;
        /// <summary>
        /// Return data byte array index
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Item")]
        public byte this[Int32 index]
        {
            get
            {
                // Out-of-range indexes throw IndexOutOfRangeException from the array itself.
                return _data[index];
            }
            set
            {
                // Writes into the backing array, which may be shared with the caller's array or
                // with other instances (see the byte[] constructor and CreateTrimmed).
                _data[index] = value;
            }
        }

        /// <summary>
        /// Current ByteData size
        /// </summary>
        public Int32 Length
        {
            get { return _data.Length; }
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of any byte in a specified byte Array 
        /// within this instance. The method will search entire instance.
        /// </summary>
        /// <param name="value">The byte Array to seek.</param>
        /// <returns>The zero-based index position of the first matching byte, or -1 if none is found.</returns>
        public Int32 IndexOfAny(byte[] value)
        {
            return IndexOfAny(value, 0, Length);
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of any byte in a specified byte Array 
        /// within this instance.The method will search this instance starting from char at
        /// startIndex;
        /// </summary>
        /// <param name="value">The byte Array to seek.</param>
        /// <param name="startIndex">The search starting position</param>
        /// <returns>The zero-based index position of the first matching byte, or -1 if none is found.</returns>
        public Int32 IndexOfAny(byte[] value, Int32 startIndex)
        {
            return IndexOfAny(value, startIndex, Length - startIndex);
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of any byte in a specified byte Array 
        /// within this instance.The method will search this instance starting from char at
        /// startIndex;
        /// </summary>
        /// <param name="value">The byte Array to seek.</param>
        /// <param name="startIndex">The search starting position</param>
        /// <param name="count">Count of bytes should be searched</param>
        /// <returns>The zero-based index position of the first matching byte, or -1 if none is found.</returns>
        public Int32 IndexOfAny(byte[] value, Int32 startIndex, Int32 count)
        {
            // The checks run in this order: null throws, an empty set returns -1 before any range
            // check, then startIndex and count must describe a range inside the data.
            if (value == null)
                throw new ArgumentNullException();

            if (value.Length == 0)
                return -1;

            if (startIndex > Length)
                throw new ArgumentOutOfRangeException();
            if (startIndex < 0)
                throw new ArgumentOutOfRangeException();
            // Written as startIndex > Length - count so that startIndex + count cannot overflow.
            if (count < 0 || startIndex > Length - count)
                throw new ArgumentOutOfRangeException();

            int end = startIndex + count;
            for (int i = startIndex; i < end; i++)
            {
                byte c = this[i];
                for (int j = 0; j < value.Length; j++)
                {
                    if (value[j] == c)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of a specified ByteData 
        /// within this instance. The method will search entire instance.
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <returns>The zero-based index position of value if that string is found, or -1 if it is not.</returns>
        public Int32 IndexOf(ByteData value)
        {
            return IndexOf(value, 0, Length, false);
        }

        /// <summary>
        ///  Reports the zero-based index of the first occurrence of a specified ByteData 
        ///  within this instance. The method will search entire instance.
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <param name="ignoreCase">ignore case?</param>
        /// <returns>The zero-based index position of value if that string is found, or -1 if it is not.</returns>
        public Int32 IndexOf(ByteData value, Boolean ignoreCase)
        {
            return IndexOf(value, 0, Length, ignoreCase);
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of a specified ByteData 
        /// within this instance. The method will search this instance starting from char at
        /// startIndex;
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <param name="startIndex">The search starting position</param>
        /// <returns>The zero-based index position of value if that string is found, or -1 if it is not.</returns>
        public Int32 IndexOf(ByteData value, Int32 startIndex)
        {
            return IndexOf(value, startIndex, Length - startIndex, false);
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of a specified ByteData 
        /// within this instance. The method will search this instance starting from char at
        /// startIndex;
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <param name="startIndex">The search starting position</param>
        /// <param name="ignoreCase">ignore case?</param>
        /// <returns>The zero-based index position of value if that string is found, or -1 if it is not.</returns>
        public Int32 IndexOf(ByteData value, Int32 startIndex, Boolean ignoreCase)
        {
            return IndexOf(value, startIndex, Length - startIndex, ignoreCase);
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of a specified ByteData 
        /// within this instance. The method will search this instance starting from char at
        /// startIndex;
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <param name="startIndex">The search starting position</param>
        /// <param name="count">Count of bytes should be searched</param>
        /// <returns>The zero-based index position of value if that string is found, or -1 if it is not.</returns>
        public Int32 IndexOf(ByteData value, Int32 startIndex, Int32 count)
        {
            return IndexOf(value, startIndex, count, false);
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of a specified ByteData 
        /// within this instance. The method will search this instance starting from char at
        /// startIndex;
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <param name="startIndex">The search starting position</param>
        /// <param name="count">Count of bytes should be searched</param>
        /// <param name="ignoreCase">ignore case?</param>
        /// <returns>The zero-based index position of value if that string is found, or -1 if it is not.</returns>
        public Int32 IndexOf(ByteData value, Int32 startIndex, Int32 count, Boolean ignoreCase)
        {
            if (value == null)
                throw new ArgumentNullException();

            if (startIndex > Length)
                throw new ArgumentOutOfRangeException();

            // An empty instance returns 0 for an empty value and -1 otherwise. It does this before
            // the startIndex and count checks.
            if (Length == 0)
            {
                if (value.Length == 0)
                    return 0;

                return -1;
            }

            if (startIndex < 0)
                throw new ArgumentOutOfRangeException();
            // The range [startIndex, startIndex + count) must lie inside the data. The subtraction
            // form avoids overflow.
            if (count < 0 || startIndex > Length - count)
                throw new ArgumentOutOfRangeException();

            int end = startIndex + count;
            if ((value.Length == 0) && (end < this.Length))
                return startIndex;

            // Each candidate position is compared over value.Length bytes. A match near the end is
            // cut short by the clipping in the ranged Compare.
            for (int i = startIndex; i < end; i++)
            {
                if (Compare(this, i, value, 0, value.Length, ignoreCase) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of a specified byte 
        /// within this instance. The method will search entire instance.
        /// </summary>
        /// <param name="value">The byte to seek.</param>
        /// <returns>The zero-based index position of value if that byte is found, or -1 if it is not.</returns>
        public Int32 IndexOfByte(byte value)
        {
            return IndexOfByte(value, 0, Length, false);
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of a specified byte 
        /// within this instance. The method will search entire instance.
        /// </summary>
        /// <param name="value">The char to seek.</param>
        /// <param name="ignoreCase">ignore case?</param>
        /// <returns>The zero-based index position of value if that byte is found, or -1 if it is not.</returns>
        public Int32 IndexOfByte(byte value, Boolean ignoreCase)
        {
            return IndexOfByte(value, 0, Length, ignoreCase);
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of a specified byte 
        /// within this instance.The method will search this instance starting from char at
        /// startIndex.
        /// </summary>
        /// <param name="value">The byte to seek.</param>
        /// <param name="startIndex">The search starting position</param>
        /// <returns>The zero-based index position of value if that byte is found, or -1 if it is not.</returns>
        public Int32 IndexOfByte(byte value, Int32 startIndex)
        {
            return IndexOfByte(value, startIndex, Length - startIndex, false);
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of a specified byte 
        /// within this instance.The method will search this instance starting from char at
        /// startIndex.
        /// </summary>
        /// <param name="value">The byte to seek.</param>
        /// <param name="startIndex">The search starting position</param>
        /// <param name="ignoreCase">ignore case?</param>
        /// <returns>The zero-based index position of value if that byte is found, or -1 if it is not.</returns>
        public Int32 IndexOfByte(byte value, Int32 startIndex, Boolean ignoreCase)
        {
            return IndexOfByte(value, startIndex, Length - startIndex, ignoreCase);
        }

        /// <summary>
        /// /// Reports the zero-based index of the first occurrence of a specified byte 
        /// within this instance.The method will search this instance starting from char 
        /// at startIndex.
        /// </summary>
        /// <param name="value">The byte to seek.</param>
        /// <param name="startIndex">The search starting position</param>
        /// <param name="count">Count of byte should be searched</param>
        /// <returns>The zero-based index position of value if that byte is found, or -1 if it is not.</returns>
        public Int32 IndexOfByte(byte value, Int32 startIndex, Int32 count)
        {
            return IndexOfByte(value, startIndex, count, false);
        }

        /// <summary>
        ///  Reports the zero-based index of the first occurrence of a specified byte 
        /// within this instance.The method will search this instance starting from char 
        /// at startIndex.
        /// </summary>
        /// <param name="value">The byte to seek.</param>
        /// <param name="startIndex">The search starting position</param>
        /// <param name="count">Count of byte should be searched</param>
        /// <param name="ignoreCase">ignore case?</param>
        /// <returns>The zero-based index position of value if that byte is found, or -1 if it is not.</returns>
        public Int32 IndexOfByte(byte value, Int32 startIndex, Int32 count, Boolean ignoreCase)
        {
            if (startIndex > Length)
                throw new ArgumentOutOfRangeException();
            if (startIndex < 0)
                throw new ArgumentOutOfRangeException();
            if (count < 0 || startIndex > Length - count)
                throw new ArgumentOutOfRangeException();

            // end never passes Length, because of the range check above.
            int end = startIndex + count;

            for (int i = startIndex; i < end; i++)
            {
                // With ignoreCase set, only ASCII letters fold. For example, 'A' matches 'a',
                // while bytes at or above 0x80 must match exactly.
                if (CompareByte(this[i], value, ignoreCase) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Compare two ByteData
        /// </summary>
        /// <param name="a">ByteData</param>
        /// <param name="b">ByteData</param>
        /// <returns>Return 0 if strA == strB, if strA < strB null return -1, if strA > strB return 1,</returns>
        public static Int32 Compare(ByteData a, ByteData b)
        {
            return Compare(a, b, false);
        }

        /// <summary>
        /// Compare two ByteData
        /// </summary>
        /// <param name="a">ByteData</param>
        /// <param name="b">ByteData</param>
        /// <param name="ignoreCase">Ignore case?</param>
        /// <returns>Return 0 if strA == strB, if strA < strB null return -1, if strA > strB return 1,</returns>
        public static Int32 Compare(ByteData a, ByteData b, Boolean ignoreCase)
        {
            // The same reference, including two nulls, compares equal. A null sorts before any
            // non-null instance.
            if (System.Object.ReferenceEquals(a, b)) return 0;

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

            // Ordinal byte comparison, stopped at the first differing byte. If one input is a
            // prefix of the other, the shorter one is smaller. For example, "ab" compared with
            // "abc" gives -1.
            int lenA = a.Length;
            int lenB = b.Length;
            int len = lenA > lenB ? lenA : lenB;
            int i = 0;
            byte c;
            Int32 r;
            while ((i < len) && ((lenA > 0) && (lenB > 0)))
            {
                byte ca = a[i];
                c = b[i];
                r = CompareByte(ca, c, ignoreCase);
                if ((r != 0))
                {
                    return r;
                }
                i++;
                lenA--;
                lenB--;
            }

            // After the loop, lenA and lenB hold the unread byte counts. The side with more left
            // over is the greater one.
            if (lenA == lenB)
            {
                return 0;
            }

            if (lenA < lenB)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Compare two ByteData
        /// </summary>
        /// <param name="strA">ByteData</param>
        /// <param name="indexA">Start position of ByteData A for comparison</param>
        /// <param name="strB">ByteData should be compared</param>
        /// <param name="indexB">Start position of ByteData B for comparison</param>
        /// <param name="length">length of two ByteData for comparison</param>
        /// <returns>Return 0 if strA == strB, if strA < strB null return -1, if strA > strB return 1,</returns>
        public static Int32 Compare(ByteData strA, Int32 indexA,
          ByteData strB, Int32 indexB, Int32 length)
        {
            return Compare(strA, indexA, strB, indexB, length, false);
        }

        /// <summary>
        ///  Compare two ByteData
        /// </summary>
        /// <param name="strA">ByteData</param>
        /// <param name="indexA">Start position of ByteData A for comparison</param>
        /// <param name="strB">ByteData should be compared</param>
        /// <param name="indexB">Start position of ByteData B for comparison</param>
        /// <param name="length">length of two ByteData for comparison</param>
        /// <param name="ignoreCase">Ignore case?</param>
        /// <returns>Return 0 if strA == strB, if strA < strB null return -1, if strA > strB return 1,</returns>
        public static Int32 Compare(ByteData strA, Int32 indexA,
          ByteData strB, Int32 indexB, Int32 length, Boolean ignoreCase)
        {
            // The same instance with the same index is equal without any bounds check. This holds
            // even when length runs past the end.
            if (strA == strB && indexA == indexB)
                return 0;

            // A null side is allowed only with length 0 or less. Otherwise the comparison throws.
            if (strA == null || strB == null)
            {
                if (length > 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
            }

            if (strA == null)
            {
                if (strB == null)
                {
                    return 0;
                }

                return -1;
            }

            if (strB == null)
            {
                return 1;
            }

            // An index equal to Length is allowed and means an empty range at the end.
            if (indexA > strA.Length ||
                indexB > strB.Length ||
                indexA < 0 ||
                indexB < 0 ||
                length < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            int lenA = length;
            int lenB = length;
            int i;
            byte ca;
            byte c;
            Int32 r;

            // Each side's length is clipped to the bytes it actually has. For example, with length
            // 5, a 3-byte A from index 0 and an 8-byte B from index 0, lenA is 3 and lenB is 5.
            if (strA.Length - indexA < lenA)
            {
                lenA = strA.Length - indexA;
            }

            if (strB.Length - indexB < lenB)
            {
                lenB = strB.Length - indexB;
            }

            i = 0;

            while (i < length && ((lenA > 0) && (lenB > 0)))
            {
                ca = strA[i + indexA];
                c = strB[i + indexB];
                r = CompareByte(ca, c, ignoreCase);
                if (r != 0)
                {
                    return r;
                }
                i++;
                lenA--;
                lenB--;
            }

            // The shorter clipped range is the smaller when the compared bytes are equal. In the
            // example above, once 3 bytes match, the result is -1.
            if (lenA == lenB)
            {
                return 0;
            }

            if (lenA < lenB)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Compare two chars
        /// </summary>
        /// <param name="self">char</param>
        /// <param name="value">char</param>
        /// <param name="ignoreCase">ignore case?</param>
        /// <returns>Return 0 if char1 == char2, if char1 < char2 null return -1, if char1 > char2 return 1,</returns>
        private static Int32 CompareByte(byte self, byte value, bool ignoreCase)
        {
            // Case folding covers only ASCII A to Z, by adding 0x20. Other bytes, including UTF-8
            // multibyte sequences, are compared by raw value.
            if (ignoreCase)
            {
                if (self <= 'Z' && self >= 'A')
                {
                    self += (byte)0x20;
                }

                if (value <= 'Z' && value >= 'A')
                {
                    value += (byte)0x20;
                }
            }

            if (self == value)
                return 0;

            if (self < value)
                return -1;

            return 1;
        }

        /// <summary>
        /// Get right part of this ByteData
        /// </summary>
        /// <param name="startIndex">The position parted the ByteData, the character at startIndex is also included in return value.</param>
        /// <returns>right part of this ByteData</returns>
        public ByteData Substring(Int32 startIndex)
        {
            // Returns everything from startIndex on. startIndex equal to Length gives an empty
            // result.
            return Substring(startIndex, Length - startIndex);
        }

        /// <summary>
        /// Get part of this ByteData
        /// </summary>
        /// <param name="startIndex">The position parted the ByteData.</param>
        /// <param name="length">Count of string should be returned</param>
        /// <returns>part of this ByteData</returns>
        public ByteData Substring(Int32 startIndex, Int32 length)
        {
            // The bounds rules follow string.Substring: startIndex must be in 0 to Length, and
            // startIndex + length must not pass Length. The last check is written as a subtraction
            // to avoid overflow.
            if (startIndex < 0)
                throw new ArgumentOutOfRangeException("startIndex");
            if (startIndex > Length)
                throw new ArgumentOutOfRangeException("startIndex");

            if (length < 0)
                throw new ArgumentOutOfRangeException("count");
            if (startIndex > Length - length)
                throw new ArgumentOutOfRangeException("count");

            // A zero length gives a new empty instance. Any other length gives a copied range,
            // never a view of this array.
            if (length == 0)
            {
                return new ByteData();
            }

            return new ByteData(_data, startIndex, length);
        }

        /// <summary>
        /// Get Byte array of this ByteData
        /// </summary>
        /// <returns>internal byte array</returns>
        public byte[] GetBytes()
        {
            // Returns the backing array itself, not a copy. Changes made through it affect this
            // instance.
            return _data;
        }

        /// <summary>
        /// Get byte range as byte array of this ByteData
        /// </summary>
        /// <param name="startIndex">The position parted the ByteData</param>
        /// <param name="length">Count of string should be returned</param>
        /// <returns>byte array in ragne</returns>
        public byte[] GetBytes(Int32 startIndex, Int32 length)
        {
            if (startIndex < 0)
                throw new ArgumentOutOfRangeException("startIndex");
            if (startIndex > Length)
                throw new ArgumentOutOfRangeException("startIndex");
            if (startIndex > Length - length)
                throw new ArgumentOutOfRangeException("startIndex");
            if (length < 0)
                throw new ArgumentOutOfRangeException("length");

            // Unlike GetBytes(), this returns a fresh copy of the range.
            byte[] dest = new byte[length];
            Buffer.BlockCopy(_data, startIndex, dest, 0, length);
            return dest;
        }


        /// <summary>
        /// Get byte array of this ByteData
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                // Same array as GetBytes(). It is not copied.
                return _data;
            }
        }

        /// <summary>
        /// Convert internal to string
        /// </summary>
        /// <returns>ByteData string, we use UTF-8 encoding to convert</returns>
        public override string ToString()
        {
            // Decodes as UTF-8. Invalid byte sequences become the Unicode replacement character
            // under the default UTF8 fallback.
            return System.Text.Encoding.UTF8.GetString(_data, 0, _data.Length);
        }

        /// <summary>
        /// Convert internal data to string using specified encoding
        /// </summary>
        /// <param name="enconding">Encoding</param>
        /// <returns>ByteData string</returns>
        public string ToString(System.Text.Encoding enconding)
        {
            return enconding.GetString(_data, 0, _data.Length);
        }
    }
}
