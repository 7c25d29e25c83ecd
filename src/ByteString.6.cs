/*
 * Wraps a byte array so text-like work can be done on raw bytes without decoding them: splitting
 * on delimiter bytes (optionally keeping quoted runs together), trimming ASCII white space or
 * chosen bytes, searching, ordinal comparison with optional ASCII case folding, and concatenation.
 * Most operations run through a few private cores. SplitCore and SplitQuotedCore build parts with
 * Substring, the Trim overloads pass a mode to TrimWhiteSpaceCore or TrimBytesCore, which hand an
 * inclusive begin/end pair to SubRange, and every IndexOf variant ends in the ranged Compare or in
 * CompareByte. The only state is the data array. Constructors taking a whole array, GetBytes() and
 * Bytes share it with the caller, while the ranged constructor, Substring and operator + copy.
 * Replace and the indexer setter change data in place, so the changes show through any holder of
 * the same array.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Holds a byte array and provides string-like operations on it:
/// splitting, trimming, searching, comparing, concatenating and sub-ranges.
/// </summary>
internal sealed class ByteString
    {
        /// <summary>
        /// Trim modes: the start is scanned for any mode except TrimEndMode and the end for any
        /// mode except TrimStartMode, so TrimBothMode scans both.
        /// </summary>
        private const int TrimStartMode = 0;
        private const int TrimEndMode = 1;
        private const int TrimBothMode = 2;

        /// <summary>
        /// Shared zero-length instance; having no bytes, its content cannot be changed through the
        /// indexer or Replace.
        /// </summary>
        public static readonly ByteString Empty = new ByteString();
        /// <summary>
        /// Carriage return followed by line feed, the two-byte line break that IsLineBreak also
        /// accepts.
        /// </summary>
        public static readonly ByteString CrLf = new ByteString(new byte[] { 13 , 10 });

        public ByteString()
        {
            data = new byte[0];
        }

        /// <summary>
        /// A null or empty array is replaced by a fresh empty one; any other array is kept by
        /// reference, not copied, so later writes to it by the caller show up in this instance and
        /// the other way round.
        /// </summary>
        public ByteString(byte[] istat)
        {
            if ((istat == null) || (istat.Length == 0))
            {
                data = new byte[0];
                return;
            }
            data = istat;
        }

        /// <summary>
        /// A null string gives an empty instance; otherwise the string is encoded with encode and
        /// the resulting array is stored as is.
        /// </summary>
        public ByteString(string istat, Encoding encode)
            : this(istat == null ? new byte[0] : encode.GetBytes(istat))
        {
        }

        /// <summary>
        /// Copies length bytes starting at startIndex into a new array, so the result does not
        /// share storage with istat; null input or zero length gives an empty instance.
        /// </summary>
        public ByteString(byte[] istat, int startIndex, int length)
        {
            if (istat == null || length == 0)
            {
                data = new byte[0];
                return;
            }
            data = new byte[length];
            Buffer.BlockCopy(istat, startIndex, data, 0, length);
        }

        /// <summary>
        /// Clear
        /// </summary>
        public void Clear()
        {
            // Swaps in a new empty array rather than zeroing the old one, so an array obtained
            // earlier from GetBytes or Bytes keeps its content.
            data = new byte[0];
        }

        /// <summary>
        /// Replaces every occurrence of a byte with another byte
        /// </summary>
        /// <param name="fromChar">character will be replaced</param>
        /// <param name="toChar">character to replace the character above. </param>
        /// <returns>this instance</returns>
        public ByteString Replace(byte fromChar, byte toChar)
        {
            // Works in place on data, so when the array came in through the byte[] constructor or
            // was read via GetBytes, its other holders see the replaced bytes too; returning this
            // allows chaining.
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == fromChar)
                    data[i] = toChar;
            }

            return this;
        }

        /// <summary>
        /// Split ByteString into ByteString array
        /// </summary>
        /// <param name="delimiterChar"></param>
        /// <param name="removeBlank">true to leave out parts that are empty or white space</param>
        /// <returns></returns>
        public ByteString[] Split(byte delimiterChar, bool removeBlank)
        {
            // Example: "a,,b," split on ',' gives "a", "", "b" when removeBlank is false, and "a",
            // "b" when it is true.
            return SplitCore(new byte[] { delimiterChar }, removeBlank);
        }

        public ByteString[] Split(byte[] delimiterArray, bool removeBlank)
        {
            return SplitCore(delimiterArray, removeBlank);
        }

        public ByteString[] SplitQuoted(byte delimiterChar, bool removeBlank)
        {
            // The double quote byte both opens and closes a quoted run.
            return SplitQuotedCore(new byte[] { delimiterChar }, (byte)'\"', (byte)'\"', removeBlank);
        }

        public ByteString[] SplitQuoted(byte[] delimiterArray, bool removeBlank)
        {
            return SplitQuotedCore(delimiterArray, (byte)'\"', (byte)'\"', removeBlank);
        }

        #region Split implementation

        /// <summary>
        /// Linear scan; an empty delimiter array matches nothing.
        /// </summary>
        private static bool ContainsByte(byte[] delimiterArray, byte chr)
        {
            for (int i = 0; i < delimiterArray.Length; i++)
                if (delimiterArray[i] == chr)
                    return true;
            return false;
        }

        /// <summary>
        /// Each delimiter closes the part that began at nLastStart, so a leading delimiter yields
        /// an empty first part and two adjacent delimiters yield an empty part between them. Parts
        /// are fresh copies made by Substring.
        /// </summary>
        private ByteString[] SplitCore(byte[] delimiterArray, bool removeBlank)
        {
            int nLastStart = 0;
            List<ByteString> parts = new List<ByteString>();
            ByteString sub;
            
            for (int i = 0; i < data.Length; i++)
            {
                if (ContainsByte(delimiterArray, data[i]))
                {
                    // Current byte is a delimiter char 
                    int nCount = i - nLastStart;

                    sub = Substring(nLastStart, nCount);

                    // With removeBlank, parts that are empty or hold only ASCII white space are
                    // dropped; otherwise every part is kept.
                    if ((!IsNullOrWhiteSpace(sub)) || !removeBlank)
                        parts.Add(sub);

                    nLastStart = i + 1;
                }

            }
            // A trailing delimiter leaves nLastStart equal to Length, so no empty last part is
            // added; an empty instance returns an empty array.
            if (nLastStart < Length)
            {
                sub = Substring(nLastStart);
                if ((!IsNullOrWhiteSpace(sub)) || !removeBlank)
                    parts.Add(sub);
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Same walk as SplitCore, but a delimiter seen while bQuoteBegin is true counts as an
        /// ordinary byte. Quote bytes stay in the parts: x,"a,b",y split on ',' gives x, then "a,b"
        /// with its quotes, then y. An unclosed quote keeps the rest of the data in the last part.
        /// </summary>
        private ByteString[] SplitQuotedCore(byte[] delimiterArray,
            byte quoteBeginChar,
            byte quoteEndChar,
            bool removeBlank)
        {
            int nLastStart = 0;
            ByteString sub;
            bool bQuoteBegin = false;
            List<ByteString> parts = new List<ByteString>();
            int nCount;
            byte singleByte;
            
            for (int i = 0; i < data.Length; i++)
            {
                singleByte = data[i];                
                if (ContainsByte(delimiterArray, singleByte))
                {        
                    if (!bQuoteBegin)
                    {
                        // Current byte is a delimiter char                        
                        nCount = i - nLastStart;
                        sub = Substring(nLastStart, nCount);
                        if (!IsNullOrWhiteSpace(sub) || !removeBlank)
                            parts.Add(sub);

                        nLastStart = i + 1;
                        continue;
                    }
                }

                // Opening a quote skips the closing test below for the same byte; both callers
                // pass the same byte for begin and end, so without the continue the opening quote
                // would close the run at once.
                if (!bQuoteBegin && singleByte == quoteBeginChar)
                {
                    bQuoteBegin = true;
                    if (bQuoteBegin)
                        continue;
                }

                if (bQuoteBegin && singleByte == quoteEndChar)
                {
                    bQuoteBegin = false;
                }
            }

            if (nLastStart < Length)
            {
                sub = Substring(nLastStart);
                if (!IsNullOrWhiteSpace(sub) || !removeBlank)
                    parts.Add(sub);
            }

            return parts.ToArray();
        }

        #endregion

        #region Trim methods
                
        /// <summary>
        /// begin stops at the first non-white-space byte and end at the last. The end scan stops at
        /// begin, so all-white-space data leaves begin at Length and end at Length - 1, which
        /// SubRange turns into an empty result. Example: "  ab " in TrimBothMode gives begin 2 and
        /// end 3, so the result is "ab".
        /// </summary>
        private ByteString TrimWhiteSpaceCore(int Mode)
        {
            int begin = 0;
            int end = Length - 1;

            if (Mode != TrimEndMode)
            {
                for (begin = 0; begin < Length; begin++)
                {
                    if (!IsWhiteSpace(this[begin]))
                        break;
                }
            }

            if (Mode != TrimStartMode)
            {
                for (end = Length - 1; end >= begin; end--)
                {
                    if (!IsWhiteSpace(this[end]))
                        break;
                }
            }

            return SubRange(begin, end);
        }

        /// <summary>
        /// Same scans as TrimWhiteSpaceCore, with membership in trimBytes in place of the white
        /// space test. Example: "xxaxy" trimmed of "xy" at both ends gives begin 2 and end 2, so
        /// the result is "a".
        /// </summary>
        private ByteString TrimBytesCore(byte[] trimBytes, int Mode)
        {
            int begin = 0;
            int end = Length - 1;

            if (Mode != TrimEndMode)
            {
                for (begin = 0; begin < Length; begin++)
                {
                    // Stop at the first byte that is not found in trimBytes
                    if (!ContainsByte(trimBytes, this[begin]))
                        break;
                }
            }

            if (Mode != TrimStartMode)
            {
                for (end = Length - 1; end >= begin; end--)
                {
                    // Stop at the last byte that is not found in trimBytes
                    if (!ContainsByte(trimBytes, this[end]))
                        break;
                }
            }

            return SubRange(begin, end);
        }

        /// <summary>
        /// Bounds are inclusive. When nothing was trimmed, the instance itself is returned rather
        /// than a copy, so changes to the result reach the original; an empty span returns a new
        /// empty instance.
        /// </summary>
        private ByteString SubRange(int startIndex, int endIndex)
        {
            int sublen = endIndex - startIndex + 1;

            if (sublen == Length)
                return this;

            if (sublen == 0)
                return new ByteString();

            return Substring(startIndex, sublen);
        }

        /// <summary>
        /// Trims white space at the start
        /// </summary>
        /// <returns>trimmed ByteString</returns>
        public ByteString TrimStart()
        {
            return TrimWhiteSpaceCore(TrimStartMode);
        }

        /// <summary>
        /// Trims at the start every byte that is contained in trimBytes;
        /// without trimBytes, white space is trimmed
        /// </summary>
        /// <param name="trimBytes"></param>
        /// <returns></returns>
        public ByteString TrimStart(ByteString trimBytes)
        {
            // Null or empty trimBytes falls back to white space trimming, as in every overload
            // that takes trimBytes.
            if (trimBytes == null || trimBytes.Length == 0)
                return TrimWhiteSpaceCore(TrimStartMode);

            return TrimBytesCore(trimBytes.GetBytes(), TrimStartMode);
        }

        public ByteString TrimStart(byte[] trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
                return TrimWhiteSpaceCore(TrimStartMode);

            return TrimBytesCore(trimBytes, TrimStartMode);
        }

        public ByteString TrimEnd()
        {
            return TrimWhiteSpaceCore(TrimEndMode);
        }

        public ByteString TrimEnd(ByteString trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
                return TrimWhiteSpaceCore(TrimEndMode);

            return TrimBytesCore(trimBytes.GetBytes(), TrimEndMode);
        }

        public ByteString TrimEnd(byte[] trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
                return TrimWhiteSpaceCore(TrimEndMode);

            return TrimBytesCore(trimBytes, TrimEndMode);
        }

        /// <summary>
        /// Removes only one surrounding pair of double quotes, because the loop body returns on its
        /// first pass: ""x"" becomes "x" and "" becomes empty. A lone quote byte or unmatched
        /// quotes leave the instance unchanged.
        /// </summary>
        public ByteString Unquote()
        {
            while (Length > 1 &&
            this[Length - 1] == (byte)'\"' && this[0] == (byte)'\"')
            {
                return SubRange(1, Length - 2);
            }

            return this;
        }

        public ByteString Trim()
        {
            return TrimWhiteSpaceCore(TrimBothMode);
        }

        public ByteString Trim(ByteString trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
                return TrimWhiteSpaceCore(TrimBothMode);

            return TrimBytesCore(trimBytes.GetBytes(), TrimBothMode);
        }

        public ByteString Trim(byte[] trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
                return TrimWhiteSpaceCore(TrimBothMode);

            return TrimBytesCore(trimBytes, TrimBothMode);
        }

        /// <summary>
        /// Unlike IsNullOrWhiteSpace, a value holding only white space does not count as empty
        /// here.
        /// </summary>
        public static bool IsNullOrEmpty(ByteString value)
        {
            return (value == null || value.Length == 0);
        }

        /// <summary>
        /// Accepts exactly "\n" or "\r\n"; a lone "\r" or any longer value is not a line break.
        /// </summary>
        public static bool IsLineBreak(ByteString value)
        {
            if (value == null)
                return false;

            if (value.Length == 1 && value[0] == (byte)'\n')
                return true;

            if (value.Length == 2)
            {
                if (value[1] == (byte)'\n' && value[0] == (byte)'\r')
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True for null, for empty, or for only bytes that IsWhiteSpace accepts; the split methods
        /// use this test for removeBlank.
        /// </summary>
        public static bool IsNullOrWhiteSpace(ByteString value)
        {
            if (value == null)
                return true;

            for (int i = 0; i < value.Length; i++)
                if (!IsWhiteSpace(value[i]))
                    return false;

            return true;
        }

        /// <summary>
        /// Bytes 0x09 to 0x0D and space count as white space. Each byte is tested by itself, so
        /// multi-byte encoded spaces are not recognised and bytes inside them are never white space.
        /// </summary>
        private static bool IsWhiteSpace(byte vchr)
        {
            switch (vchr)
            {
                case (byte)' ':
                    return true;
                default:
                    if (vchr >= (byte)0xA && vchr <= (byte)0xD ||
                      (vchr >= (byte)0x9 && vchr <= (byte)0xD))
                        return true;

                    return false;
            }
        }

        #endregion

        #region implicit operator

        /// <summary>
        /// Concat, ConcatBytes and ConcatRange all go through operator +, so each returns a new
        /// instance with a fresh array.
        /// </summary>
        public static ByteString Concat(ByteString value1, ByteString value2)
        {
            return value1 + value2;
        }

        public static ByteString ConcatBytes(ByteString value1, byte[] value2)
        {
            // The bytes of value2 are copied by the ranged constructor before joining.
            return value1 + new ByteString(value2, 0, value2.Length);
        }

        public static ByteString ConcatRange(ByteString value1,
            byte[] value2,
            int value3,
            int value4)
        {
            return value1 + new ByteString(value2, value3, value4);
        }

        /// <summary>
        /// Encodes with UTF-8, matching the decoding in ToString().
        /// </summary>
        public static implicit operator ByteString(string value)
        {
            return new ByteString(value, Encoding.UTF8);
        }

        /// <summary>
        /// Wraps the array without copying, like the byte[] constructor.
        /// </summary>
        public static implicit operator ByteString(byte[] value)
        {
            return new ByteString(value);
        }

        /// <summary>
        /// A null operand counts as empty, and if both are null the result is empty. The result
        /// always gets a fresh array, so neither input is shared with it.
        /// </summary>
        public static ByteString operator +(ByteString a, ByteString b)
        {
            if ((a == null) && (b == null))
            {
                return new ByteString();
            }

            // A null side adds zero length; when only one side is non-null, the result is still a
            // copy of it.
            int newLength = (a == null ? 0 : a.Length) + (b == null ? 0 : b.Length);

            byte[] bytes = new byte[newLength];

            int nposition = 0;
            if (a != null)
            {
                if (a.Length > 0)
                {
                    Buffer.BlockCopy(a.data, 0, bytes, nposition, a.Length);
                    nposition += a.Length;
                }
            }

            if (b != null && b.Length > 0)
            {
                Buffer.BlockCopy(b.data, 0, bytes, nposition, b.Length);
            }

            // The freshly filled array is handed straight to the result, so no other instance
            // holds it.
            ByteString strc = new ByteString();
            strc.data = bytes;
            return strc;
        }
        #endregion

        #region indexer

        /// <summary>
        /// Gets or sets the byte at the specified position
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public byte this[int index]
        {
            // Reads and writes data directly with no range check of its own, so out-of-range
            // indexes throw from the array access; writes change the shared array.
            get { return data[index]; }
            set { data[index] = value; }
        }

        public int Length
        {
            get { return data.Length; }
        }
        #endregion

        #region index operations

        /// <summary>
        /// search the first index of any of the specified characters within the ByteString
        /// </summary>
        /// <param name="chr">characters that need to be found</param>
        /// <returns>return the index where the first character was found</returns>
        public int IndexOfAny(byte[] chr)
        {
            // Searches the whole instance; the three-argument overload holds the range rules.
            return IndexOfAny(chr, 0, Length);
        }

        /// <summary>
        /// search the first position of any of the specified characters
        /// </summary>
        /// <param name="chr">specified characters will be searched</param>
        /// <param name="startIndex">start searching position</param>
        /// <returns></returns>
        public int IndexOfAny(byte[] chr, int startIndex)
        {
            return IndexOfAny(chr, startIndex, Length - startIndex);
        }

        /// <summary>
        /// search the first position of any of the specified characters
        /// </summary>
        /// <param name="chr">specified characters will be searched</param>
        /// <param name="startIndex">start searching position</param>
        /// <param name="count">the total number of searching position</param>
        /// <returns></returns>
        public int IndexOfAny(byte[] chr, int startIndex, int count)
        {
            // A null set throws, and an empty set returns -1 before any range check. Otherwise
            // startIndex and count must lie within 0..Length with startIndex + count no greater
            // than Length. The result is the first position in range whose byte equals any byte in
            // chr, or -1.
            if (chr == null)
                throw new ArgumentNullException();

            if (chr.Length == 0)
                return -1;

            if (startIndex > Length)
                throw new ArgumentOutOfRangeException();

            if (startIndex < 0)
                throw new ArgumentOutOfRangeException();

            // Written as startIndex > Length - count rather than startIndex + count > Length,
            // which avoids integer overflow for a large count.
            if (count < 0 || (startIndex > Length - count))
                throw new ArgumentOutOfRangeException();

            int endIndex = (startIndex + count);

            for (int i = startIndex; i < endIndex; i++)
            {
                byte single = this[i];

                for (int j = 0; j < chr.Length; j++)
                {
                    if (chr[j] == single)
                        return i;
                }
            }

            return -1;
        }

        public int IndexOf(ByteString value)
        {
            return IndexOf(value, 0, Length, false);
        }

        public int IndexOf(ByteString value, bool ignoreCase)
        {
            return IndexOf(value, 0, Length, ignoreCase);
        }

        public int IndexOf(ByteString value, int startIndex)
        {
            return IndexOf(value, startIndex, Length - startIndex, false);
        }

        public int IndexOf(ByteString value, int startIndex, bool ignoreCase)
        {
            return IndexOf(value, startIndex, Length - startIndex, ignoreCase);
        }

        public int IndexOf(ByteString value, int startIndex, int count)
        {
            return IndexOf(value, startIndex, count, false);
        }

        /// <summary>
        /// Returns the first start position in [startIndex, startIndex + count) at which all of
        /// value matches, or -1.
        /// </summary>
        public int IndexOf(ByteString value, int startIndex, int count, bool ignoreCase)
        {
            if (value == null)
                throw new ArgumentNullException();

            if (startIndex > Length)
                throw new ArgumentOutOfRangeException();

            // An empty instance returns 0 for an empty value and -1 otherwise, before the
            // startIndex < 0 and count checks that follow.
            if (Length == 0)
            {
                if (value.Length == 0)
                    return 0;
                else
                    return -1;
            }

            if (startIndex < 0)
                throw new ArgumentOutOfRangeException();

            if (count < 0 || (startIndex > Length - count))
                throw new ArgumentOutOfRangeException();

            int endIndex = (startIndex + count);

            if (value.Length == 0 && endIndex < Length)
                return startIndex;

            // Each candidate i compares value.Length bytes. Near the end, the ranged Compare
            // clamps the span still available in this instance, so a partial match there returns
            // nonzero and is not reported. Example: searching "ab" in "xab" finds it at 1.
            for (int i = startIndex; i < endIndex; i++)
            {
                if (Compare(this, i, value, 0, value.Length, ignoreCase) == 0)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Find the first position of a character
        /// </summary>
        /// <param name="chr">The character will be searched</param>
        /// <returns>the first position of a specified character</returns>
        public int IndexOfByte(byte chr)
        {
            return IndexOfByte(chr, 0, Length, false);
        }

        public int IndexOfByte(byte chr, bool ignoreCase)
        {
            return IndexOfByte(chr, 0, Length, ignoreCase);
        }

        public int IndexOfByte(byte chr, int startIndex)
        {
            return IndexOfByte(chr, startIndex, Length - startIndex, false);
        }

        public int IndexOfByte(byte chr, int startIndex, bool ignoreCase)
        {
            return IndexOfByte(chr, startIndex, Length - startIndex, ignoreCase);
        }

        public int IndexOfByte(byte chr, int startIndex, int count)
        {
            return IndexOfByte(chr, startIndex, count, false);
        }

        /// <summary>
        /// Same range rules as IndexOfAny; with ignoreCase, only ASCII A to Z match their
        /// lower-case forms.
        /// </summary>
        public int IndexOfByte(byte chr, int startIndex, int count, bool ignoreCase)
        {
            if (startIndex > Length)
                throw new ArgumentOutOfRangeException();

            if (startIndex < 0)
                throw new ArgumentOutOfRangeException();

            if (count < 0 || (startIndex > Length - count))
                throw new ArgumentOutOfRangeException();

            int endIndex = startIndex + count;

            for (int i = startIndex; i < endIndex; i++)
            {
                if (CompareByte(this[i], chr, ignoreCase) == 0)
                    return i;
            }

            return -1;
        }

        #endregion

        #region CompareTo operation

        /// <summary>
        /// Compares two ByteString instances
        /// </summary>
        /// <param name="strValue1"></param>
        /// <param name="strValue2"></param>
        /// <returns></returns>
        public static int Compare(ByteString strValue1, ByteString strValue2)
        {
            return Compare(strValue1, strValue2, false);
        }

        /// <summary>
        /// Compares two ByteString instances
        /// </summary>
        /// <param name="strValue1"></param>
        /// <param name="strValue2"></param>
        /// <param name="ignoreCase"></param>
        /// <returns></returns>
        public static int Compare(ByteString strValue1, ByteString strValue2, bool ignoreCase)
        {
            // The same reference, including both null, compares equal.
            if (object.ReferenceEquals(strValue1, strValue2))
                return 0;

            if ((strValue1 == null) || (strValue2 == null))
            {
                if (strValue2 == null)
                    return 0;
                else
                    return -1;
            }
            else
            {
                if (strValue2 == null)
                    return 1; // String.EmptyString.CompareTo(null) returns 1
            }

            // Lexicographic by unsigned byte value: the first differing byte decides, and if one
            // value is a prefix of the other, the shorter sorts first. Example: "abc" against
            // "abd" returns -1 at the third byte; "ab" against "abc" returns -1 from the remaining
            // lengths 0 and 1.
            int length1 = strValue1.Length;
            int length2 = strValue2.Length;
            int length = length1 > length2 ? length2 : length1;

            int n;
            int result;
            byte chr1, chr2;

            // Both counters drop together, so after the loop they still differ by the original
            // length difference.
            for (n = 0; n < length && (length1 > 0) && (length2 > 0); n++)
            {
                chr1 = strValue1[n];
                chr2 = strValue2[n];

                result = CompareByte(chr1, chr2, ignoreCase);

                if (result != 0)
                    return result;

                length1--;
                length2--;
            }

            if (length1 == length2)
                return 0;

            if (length1 < length2)
                return -1;

            return 1;
        }

        public static int Compare(ByteString strA, int indexA,
            ByteString strB, int indexB, int length)
        {
            return Compare(strA, indexA, strB, indexB, length, false);
        }

        /// <summary>
        /// Compares sub-ranges of two ByteString instances
        /// </summary>
        /// <param name="strA"></param>
        /// <param name="indexA"></param>
        /// <param name="strB"></param>
        /// <param name="indexB"></param>
        /// <param name="length"></param>
        /// <param name="ignoreCase"></param>
        /// <returns></returns>
        public static int Compare(ByteString strA, int indexA,
            ByteString strB, int indexB, int length, bool ignoreCase)
        {
            int option;

            // The same reference at equal offsets compares equal without reading any bytes.
            if (object.ReferenceEquals(strA, strB) && (indexA == indexB))
                return 0;

            if ((strA == null) || (strB == null))
            {
                if (length > 0)
                    throw new ArgumentOutOfRangeException();

                if (strB == null)
                    return 0;
                else
                    return -1;
            }
            else
            {
                if (strB == null)
                    return 1; // String.EmptyString.CompareTo(null) returns 1
            }

            // An offset may equal its instance's Length, which leaves zero bytes on that side;
            // length itself may exceed what either side holds.
            if (indexA > strA.Length || indexB > strB.Length || indexA < 0 || indexB < 0 || length < 0)
                throw new ArgumentOutOfRangeException();


            // Each side compares at most length bytes, clamped to what remains after its offset.
            // Example: strA "abc" at 1 and strB "bcde" at 0 with length 5 give lengthA 2 and
            // lengthB 4; "bc" matches, then lengthA 0 against lengthB 2 returns -1.
            int lengthA = length;
            int lengthB = length;

            if (strA.Length - indexA < lengthA)
                lengthA = strA.Length - indexA;

            if (strB.Length - indexB < lengthB)
                lengthB = strB.Length - indexB;

            int n;

            // The loop ends at length or when either side runs out; the remaining counts then
            // decide, as in the whole-instance Compare.
            for (n = 0; n < length && (lengthA > 0) && (lengthB > 0); n++)
            {
                option = CompareByte(strA[n + indexA], strB[n + indexB], ignoreCase);

                if (option != 0)
                    return option;

                lengthA--;
                lengthB--;
            }

            if (lengthA == lengthB)
                return 0;

            if (lengthA < lengthB)
                return -1;

            return 1;
        }

        /// <summary>
        /// Case folding touches only ASCII 'A' to 'Z', adding 32 so that 'A' (65) matches 'a' (97).
        /// Other bytes, non-ASCII ones included, compare by raw unsigned value. Returns -1, 0 or 1.
        /// </summary>
        private static int CompareByte(byte a, byte b, bool ignoreCase)
        {
            if (ignoreCase)
            {
                if ((a >= (byte)'A') && (a <= (byte)'Z'))
                    a += (byte)('a' - 'A');

                if ((b >= (byte)'A') && (b <= (byte)'Z'))
                    b += (byte)('a' - 'A');
            }

            if (a == b)
                return 0;

            if (a < b)
                return -1;

            return 1;
        }
        #endregion

        #region equals 
        /// <summary>
        /// Store the byte array.
        /// </summary>
        private byte[] data = new byte[] { };

        #endregion

        /// <summary>
        /// method that return the ByteString after the specified start position 
        /// </summary>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        public ByteString Substring(int startIndex)
        {
            // Takes everything from startIndex to the end; a startIndex equal to Length gives an
            // empty instance.
            return Substring(startIndex, Length - startIndex);
        }

        /// <summary>
        /// method that return a new ByteString start from the sepcified start position and limited in the specified length 
        /// </summary>
        /// <param name="startIndex">start position</param>
        /// <param name="charCount">length where you want to return</param>
        /// <returns></returns>
        public ByteString Substring(int startIndex, int charCount)
        {
            // startIndex must lie in 0..Length and charCount in 0..Length - startIndex; the last
            // test avoids computing startIndex + charCount, so it cannot overflow.
            if (startIndex < 0)
                throw new ArgumentOutOfRangeException("startIndex");

            if (startIndex > Length)
                throw new ArgumentOutOfRangeException("startIndex");

            if (charCount < 0)
                throw new ArgumentOutOfRangeException("count");

            if (startIndex > Length - charCount)
                throw new ArgumentOutOfRangeException("count");

            if (charCount == 0)
                return new ByteString();

            // Goes through the copying constructor, so the substring never shares storage with
            // this instance.
            return new ByteString(data, startIndex, charCount);
        }

        /// <summary>
        /// method that return a byte array
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            // Returns the internal array itself, not a copy; writes to it change this instance and
            // any other holder of the same array.
            return data;
        }

        /// <summary>
        /// return a byte array with specified start index and count length
        /// </summary>
        /// <param name="startIndex">start index</param>
        /// <param name="charCount">count length</param>
        /// <returns>byte array</returns>
        public byte[] GetBytes(int startIndex, int charCount)
        {
            // Unlike GetBytes(), this returns a new array holding a copy of the requested range.
            if (startIndex < 0)
                throw new ArgumentOutOfRangeException("startIndex");

            if (startIndex > Length)
                throw new ArgumentOutOfRangeException("startIndex");

            if (startIndex > (Length - charCount))
                throw new ArgumentOutOfRangeException("startIndex");

            if (charCount < 0)
                throw new ArgumentOutOfRangeException("length");

            byte[] array = new byte[charCount];

            Buffer.BlockCopy(data, startIndex, array, 0, charCount);

            return array;
        }

        /// <summary>
        /// get the byte array
        /// </summary>
        public byte[] Bytes
        {
            // The same array that GetBytes() returns, with the same sharing.
            get { return data; }
        }

        public override string ToString()
        {
            // Decodes with UTF-8; bytes that are not valid UTF-8 come out as replacement
            // characters.
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        public string ToString(Encoding encode)
        {
            // Decodes with a caller-chosen encoding, for data that was not produced as UTF-8.
            return encode.GetString(data, 0, data.Length);
        }

    }
