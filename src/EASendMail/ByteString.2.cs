/*
 * Holds a byte sequence and gives it string-like operations that work on raw bytes rather than
 * characters: splitting (optionally ignoring separators inside double quotes), trimming whitespace
 * or chosen bytes, unquoting, searching, comparing, slicing and joining. Every operation reads one
 * backing array, which is never null. The indexer setter, Replace and Clear change that array or
 * the reference in place, while Substring, any trim that removes something, and the + operator
 * produce new arrays. The array passed to the byte[] constructor and the one returned by
 * GetBytes() or Bytes are shared rather than copied, so changes made through either side show in
 * both. IndexOf and Compare fold only ASCII A–Z and ignore case unless a flag says otherwise, and
 * string conversion defaults to UTF-8.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace EASendMail
{
    internal sealed class ByteString
    {
        /// <summary>
        /// The trim helpers test only mode != TrimEndMode and mode != TrimStartMode, so
        /// TrimBothMode works by matching neither, and any other value would also trim both ends.
        /// </summary>
        private const int TrimStartMode = 0;
        private const int TrimEndMode = 1;
        private const int TrimBothMode = 2;

        /// <summary>
        /// Every path that assigns this field stores a non-null array, so Length, the indexer and
        /// the loops need no null check; an empty value is a zero-length array.
        /// </summary>
        private byte[] _bytes = new byte[0];

        /// <summary>
        /// Empty and CrLf are single shared instances. Writing to CrLf through the indexer or
        /// Replace would change it for every caller, so treat both as read-only.
        /// </summary>
        public static readonly ByteString Empty = new ByteString();
        public static readonly ByteString CrLf
            = new ByteString(new byte[] { (byte)'\r', (byte)'\n' });

        #region Constructors

        public ByteString()
        {
        }

        /// <summary>
        /// A null text yields an empty value instead of throwing; a null encoding with non-null
        /// text fails at GetBytes. Encoding.GetBytes returns a new array, so nothing is shared with
        /// the caller here.
        /// </summary>
        public ByteString(string text, Encoding encoding)
            : this(text != null ? encoding.GetBytes(text) : new byte[0])
        {
        }

        public ByteString(byte[] bytes)
        {
            // Null and zero-length input both become a fresh empty array, so an empty ByteString
            // never shares the caller's array.
            if (bytes == null || bytes.Length == 0)
            {
                _bytes = new byte[0];
                return;
            }

            // The caller's array is kept as is, not copied. Later writes to it show through this
            // ByteString, and the indexer setter and Replace write back into it.
            _bytes = bytes;
        }

        public ByteString(byte[] bytes, int offset, int count)
        {
            // Only a null array or a zero count gives an empty value. An out-of-range offset or
            // count throws before or during the copy, and unlike the single-array constructor this
            // one always copies.
            if (bytes == null || count == 0)
            {
                _bytes = new byte[0];
                return;
            }

            _bytes = new byte[count];
            Buffer.BlockCopy(bytes, offset, _bytes, 0, count);
        }

        #endregion Constructors

        #region Mutable utilities

        /// <summary>
        /// Replaces the reference instead of zeroing the array, so an array shared earlier through
        /// the constructor or GetBytes keeps its contents.
        /// </summary>
        public void Clear()
        {
            _bytes = new byte[0];
        }

        /// <summary>
        /// Rewrites matching bytes in place and returns this same instance, not a copy, so any
        /// holder of the backing array sees the change; an empty value comes back untouched.
        /// </summary>
        public ByteString Replace(byte oldValue, byte newValue)
        {
            for (int i = 0; i < _bytes.Length; i++)
            {
                if (this._bytes[i] == oldValue)
                {
                    this._bytes[i] = newValue;
                }
            }

            return this;
        }

        #endregion Mutable utilities

        #region Split

        /// <summary>
        /// Separators are single bytes, any one of them ends a part, and parts never include the
        /// separator.
        /// </summary>
        public ByteString[] Split(byte separator, bool removeEmpty)
        {
            return this.SplitCore(new byte[] { separator }, removeEmpty);
        }

        public ByteString[] Split(byte[] separators, bool removeEmpty)
        {
            return this.SplitCore(separators, removeEmpty);
        }

        /// <summary>
        /// Separators between double quotes are ignored and the quote bytes stay in the parts; call
        /// Unquote on a part to strip an outer pair.
        /// </summary>
        public ByteString[] SplitQuoted(byte separator, bool removeEmpty)
        {
            return this.SplitQuotedCore(new byte[] { separator }, (byte)'\"', (byte)'\"', removeEmpty);
        }

        public ByteString[] SplitQuoted(byte[] separators, bool removeEmpty)
        {
            return this.SplitQuotedCore(separators, (byte)'\"', (byte)'\"', removeEmpty);
        }

        /// <summary>
        /// Runs once per input byte in both split loops, so a split costs the input length times
        /// the number of separators.
        /// </summary>
        private static bool ContainsByte(byte[] values, byte value)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == value)
                {
                    return true;
                }
            }

            return false;
        }

        private ByteString[] SplitCore(byte[] separators, bool removeEmpty)
        {
            // index is advanced before the separator test, so a found separator sits at index - 1
            // and the part runs from start up to but not including it.
            int start = 0, index = 0;
            byte current = 0;

            List<ByteString> arr = new List<ByteString>();

            while (index < this.Length)
            {
                current = this[index];
                index++;

                if (!ContainsByte(separators, current))
                {
                    continue;
                }

                // Example with "a,,b" split on ',': the first comma gives index 2 and Substring(0,
                // 1) = "a"; the second gives index 3 and Substring(2, 0), an empty part kept only
                // when removeEmpty is false.
                ByteString part
                    = this.Substring(start, index - start - 1);

                // removeEmpty drops parts that are all whitespace, not only zero-length ones,
                // because IsWhiteSpace is true for both.
                if (!IsWhiteSpace(part) || !removeEmpty)
                {
                    arr.Add(part);
                }

                start = index;
            }

            // A trailing separator leaves start equal to Length, so no empty final part is added
            // even when removeEmpty is false: "a," splits to just "a". An empty input therefore
            // returns an empty array.
            if (start < this.Length)
            {
                ByteString last = this.Substring(start);
                if (!IsWhiteSpace(last) || !removeEmpty)
                {
                    arr.Add(last);
                }
            }

            return arr.ToArray();
        }

        private ByteString[] SplitQuotedCore
            (byte[] separators, byte openQuote, byte closeQuote, bool removeEmpty)
        {
            int start = 0, index = 0;
            bool inQuotes = false;
            byte current = 0;

            List<ByteString> arr = new List<ByteString>();

            while (index < this.Length)
            {
                current = this[index];
                index++;

                // The separator test applies only outside quotes, so inside a quoted run a
                // separator is ordinary data. Example: a,"b,c",d split on ',' gives a, "b,c" and
                // d.
                if (!inQuotes && ContainsByte(separators, current))
                {
                    ByteString part = this.Substring(start, index - start - 1);
                    if (!IsWhiteSpace(part) || !removeEmpty)
                    {
                        arr.Add(part);
                    }

                    start = index;
                    continue;
                }

                // The continue is needed because both callers pass the same byte as open and close
                // quote; without it the quote byte that opens a run would also close it at once.
                if (!inQuotes && current == openQuote)
                {
                    inQuotes = true;
                    continue;
                }

                // A quote has no escape form. If the input ends inside quotes, everything from the
                // last separator onward becomes the final part.
                if (inQuotes && current == closeQuote)
                    inQuotes = false;
            }

            if (start < this.Length)
            {
                ByteString last = this.Substring(start);
                if (!IsWhiteSpace(last) || !removeEmpty)
                {
                    arr.Add(last);
                }
            }

            return arr.ToArray();
        }

        #endregion Split

        #region Trim

        /// <summary>
        /// Moves start forward over leading whitespace unless mode is end-only, and end back over
        /// trailing whitespace unless mode is start-only, then hands the inclusive range to Slice.
        /// </summary>
        private ByteString TrimWhiteSpace(int mode)
        {
            int start = 0;
            int end = this.Length - 1;

            if (mode != TrimEndMode)
            {
                while (start < Length)
                {
                    if (!IsWhiteSpaceByte(this[start]))
                        break;

                    start++;
                }
            }

            if (mode != TrimStartMode)
            {
                // end stops at start, so an all-whitespace value ends with end = start - 1, which
                // Slice turns into an empty result. Example: two spaces trimmed both ways give
                // start 2, end 1, length 0.
                while (end >= start)
                {
                    if (!IsWhiteSpaceByte(this[end]))
                        break;

                    end--;
                }
            }

            return this.Slice(start, end);
        }

        /// <summary>
        /// Same walk as TrimWhiteSpace, but a byte is trimmed when it appears in values. The inner
        /// loop leaves i equal to values.Length only when no value matched, and that is the stop
        /// signal.
        /// </summary>
        private ByteString TrimBytes(byte[] values, int mode)
        {
            int start = 0;
            byte current = 0;
            int i = 0;

            int end = this.Length - 1;

            if (mode != TrimEndMode)
            {
                while (start < this.Length)
                {
                    for (i = 0; i < values.Length; i++)
                    {
                        if (values[i] == this[start])
                            break;
                    }

                    if (i == values.Length)
                        break;

                    start++;
                }
            }

            if (mode != TrimStartMode)
            {
                while (end >= start)
                {
                    current = this[end];

                    for (i = 0; i < values.Length; i++)
                    {
                        if (values[i] == current)
                            break;
                    }

                    if (i == values.Length)
                        break;

                    end--;
                }
            }

            return this.Slice(start, end);
        }

        /// <summary>
        /// start and end are inclusive, so the length is end - start + 1. When nothing was trimmed
        /// the same instance comes back, still sharing its mutable array; otherwise the result is a
        /// new copy.
        /// </summary>
        private ByteString Slice(int start, int end)
        {
            int length = end - start + 1;
            if (length == this.Length)
            {
                return this;
            }

            if (length == 0)
            {
                return new ByteString();
            }

            return this.Substring(start, length);
        }

        public ByteString TrimStart()
        {
            return this.TrimWhiteSpace(TrimStartMode);
        }

        /// <summary>
        /// A null or empty set falls back to whitespace trimming rather than trimming nothing. The
        /// same rule holds for every TrimStart, TrimEnd and Trim overload that takes values.
        /// </summary>
        public ByteString TrimStart(ByteString values)
        {
            if (values == null || values.Length == 0)
            {
                return this.TrimWhiteSpace(TrimStartMode);
            }

            return this.TrimBytes(values.GetBytes(), TrimStartMode);
        }

        public ByteString TrimStart(byte[] values)
        {
            if (values == null || values.Length == 0)
            {
                return this.TrimWhiteSpace(TrimStartMode);
            }

            return this.TrimBytes(values, TrimStartMode);
        }

        public ByteString TrimEnd()
        {
            return this.TrimWhiteSpace(TrimEndMode);
        }

        public ByteString TrimEnd(ByteString values)
        {
            if (values == null || values.Length == 0)
            {
                return this.TrimWhiteSpace(TrimEndMode);
            }

            return this.TrimBytes(values.GetBytes(), TrimEndMode);
        }

        public ByteString TrimEnd(byte[] values)
        {
            if (values == null || values.Length == 0)
            {
                return this.TrimWhiteSpace(TrimEndMode);
            }

            return this.TrimBytes(values, TrimEndMode);
        }

        /// <summary>
        /// Strips one outer pair of double quotes only when the value has at least two bytes and
        /// both starts and ends with a quote; inner quotes stay. Two quote bytes become empty, a
        /// lone quote is returned unchanged, and an unquoted value comes back as this same
        /// instance.
        /// </summary>
        public ByteString Unquote()
        {
            if (Length > 1)
            {
                switch (this[0])
                {
                    case (byte)'\"':
                        if (this[this.Length - 1]
                            != '\"')
                        {
                            break;
                        }

                        // Slice(1, Length - 2) is the inclusive range between the quotes. Its
                        // length, Length - 2, never equals Length, so the result is always a new
                        // instance.
                        return this.Slice(1, Length - 2);
                }
            }

            return this;
        }

        public ByteString Trim()
        {
            return this.TrimWhiteSpace(TrimBothMode);
        }

        public ByteString Trim(ByteString values)
        {
            if (values == null || values.Length == 0)
            {
                return this.TrimWhiteSpace(TrimBothMode);
            }

            return this.TrimBytes(values.GetBytes(), TrimBothMode);
        }

        public ByteString Trim(byte[] values)
        {
            if (values == null || values.Length == 0)
            {
                return this.TrimWhiteSpace(TrimBothMode);
            }

            return this.TrimBytes(values, TrimBothMode);
        }

        public static bool IsNullOrEmpty(ByteString value)
        {
            return value == null || value.Length == 0;
        }

        /// <summary>
        /// True only for a value that is exactly LF or CR LF; a lone CR, or a newline with other
        /// bytes around it, gives false.
        /// </summary>
        public static bool IsNewLine(ByteString value)
        {
            if (null == value)
            {
                return false;
            }

            if (value.Length == 1)
            {
                return value[0] == (byte)'\n';
            }

            if (value.Length == 2)
            {
                switch (value[0])
                {
                    case (byte)'\r':

                        if (value[1]
                            == '\n')
                        {
                            return true;
                        }

                        break;
                }
            }

            return false;
        }
        #endregion

        /// <summary>
        /// A null or zero-length value counts as whitespace, which lets the split methods drop
        /// empty parts through this one test.
        /// </summary>
        public static bool IsWhiteSpace(ByteString value)
        {
            if (value == null)
            {
                return true;
            }

            for (int i = 0; i < value.Length; i++)
            {
                if (!IsWhiteSpaceByte(value[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the ASCII space and the control bytes 9 to 13 count as whitespace. This test is per
        /// byte, so a multi-byte UTF-8 sequence is never treated as whitespace.
        /// </summary>
        private static bool IsWhiteSpaceByte(byte value)
        {
            switch (value)
            {
                case 32:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                    return true;
                default:
                    return false;
            }
        }

        public static ByteString Concat(
            ByteString first, ByteString second)
        {
            return first + second;
        }

        /// <summary>
        /// A null second array throws when its Length is read, whereas a null first operand is
        /// treated as empty by the + operator.
        /// </summary>
        public static ByteString Concat(
            ByteString first, byte[] second)
        {
            return first
                + new ByteString(second, 0, second.Length);
        }

        public static ByteString Concat
            (ByteString first, byte[] second, int offset, int count)
        {
            return first
                + new ByteString(second, offset, count);
        }

        /// <summary>
        /// A null string converts to an empty value. Text is always encoded as UTF-8 here, so other
        /// encodings must go through the constructor.
        /// </summary>
        public static implicit operator ByteString(string value)
        {
            return new ByteString(value, Encoding.UTF8);
        }

        /// <summary>
        /// Unlike the string conversion, this keeps a non-empty array as is, so the new value and
        /// the caller share storage.
        /// </summary>
        public static implicit operator ByteString(byte[] value)
        {
            return new ByteString(value);
        }

        /// <summary>
        /// A null operand counts as empty, and if both are null the result is empty. Otherwise
        /// the result is a new array, so neither operand is shared with it.
        /// </summary>
        public static ByteString operator +(
            ByteString a, ByteString b)
        {
            // ByteString does not overload ==, so these null tests and those in Compare are plain
            // reference comparisons.
            if (a == null && b == null)
            {
                return new ByteString();
            }

            byte[] bytes
                = new byte[(a == null ? 0 : a.Length)
                + (b == null ? 0 : b.Length)];

            int pos = 0;

            if (a != null)
            {
                if (a.Length > 0)
                {
                    Buffer.BlockCopy(a._bytes, 0,
                        bytes, pos, a.Length);

                    pos += a.Length;
                }
            }

            if (b != null)
            {
                if (b.Length > 0)
                {
                    Buffer.BlockCopy(b._bytes, 0,
                        bytes, pos, b.Length);
                }
            }

            // The object initializer assigns the private field directly, so the freshly built
            // array is used without the extra copy that the offset constructor would make.
            return new ByteString
            {
                _bytes = bytes,
            };
        }

        #region Read-only utilities

        /// <summary>
        /// Neither accessor checks bounds; an index outside 0 to Length - 1 throws from the array
        /// access. The setter writes into the backing array, which may be shared with a caller or
        /// be the shared CrLf instance.
        /// </summary>
        [IndexerName("Item")]
        public byte this[int index]
        {
            get
            {
                return _bytes[index];
            }
            set
            {
                _bytes[index] = value;
            }
        }

        public int Length
        {
            get { return _bytes.Length; }
        }

        /// <summary>
        /// IndexOfAny matches bytes exactly with no case folding, unlike IndexOf.
        /// </summary>
        public int IndexOfAny(byte[] values)
        {
            return this.IndexOfAny(values, 0, this.Length);
        }

        public int IndexOfAny(byte[] values, int startIndex)
        {
            return this.IndexOfAny(values, startIndex,
                this.Length - startIndex);
        }

        public int IndexOfAny(
            byte[] values, int startIndex, int count)
        {
            if (values == null)
            {
                throw new ArgumentNullException();
            }

            // An empty set returns -1 before the range checks, so a bad startIndex or count is not
            // reported in that case.
            if (values.Length == 0)
            {
                return -1;
            }

            if (startIndex > this.Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Testing startIndex > Length - count avoids forming startIndex + count, which could
            // overflow for large values.
            if (count < 0 || startIndex > this.Length - count)
            {
                throw new ArgumentOutOfRangeException();
            }

            int end = startIndex + count;
            byte current;

            for (int i = startIndex; i < end; i++)
            {
                current = this[i];
                for (int j = 0; j < values.Length; j++)
                {
                    if (values[j] == current)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// The overloads without a flag pass false, so IndexOf ignores ASCII case by default; pass
        /// true for an exact match.
        /// </summary>
        public int IndexOf(ByteString value)
        {
            return this.IndexOf
                (value, 0, this.Length, false);
        }

        public int IndexOf(ByteString value, bool caseSensitive)
        {
            return this.IndexOf(value, 0, this.Length,
                caseSensitive);
        }

        public int IndexOf(ByteString value, int startIndex)
        {
            return this.IndexOf(value, startIndex,
                this.Length - startIndex, false);
        }

        public int IndexOf(
            ByteString value, int startIndex, bool caseSensitive)
        {
            return this.IndexOf(value, startIndex,
                this.Length - startIndex, caseSensitive);
        }

        public int IndexOf(
            ByteString value, int startIndex, int count)
        {
            return this.IndexOf(
                value, startIndex, count, false);
        }

        public int IndexOf(
            ByteString value, int startIndex,
            int count, bool caseSensitive)
        {
            if (value == null)
            {
                throw new ArgumentNullException();
            }

            if (startIndex > this.Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            // An empty source returns before startIndex is checked for being negative: 0 when the
            // value is also empty, else -1.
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
                throw new ArgumentOutOfRangeException();
            }

            if (count < 0 || startIndex > this.Length - count)
            {
                throw new ArgumentOutOfRangeException();
            }

            int end = startIndex + count;
            if (value.Length == 0
                && end < this.Length)
            {
                return startIndex;
            }

            // count limits only the start positions, and a match may run past startIndex + count.
            // Compare clips at the end of this and reports a clipped run as shorter, so a match
            // that would run off the end is not found: searching "abc" for "cd" from 2 gives -1.
            for (int i = startIndex; i < end; i++)
            {
                if (Compare(this, i, value, 0,
                    value.Length, caseSensitive) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        public int IndexOf(byte value)
        {
            return this.IndexOf(
                value, 0, this.Length, false);
        }

        public int IndexOf(byte value, bool caseSensitive)
        {
            return this.IndexOf(
                value, 0, this.Length, caseSensitive);
        }

        public int IndexOf(byte value, int startIndex)
        {
            return this.IndexOf(value, startIndex,
                this.Length - startIndex, false);
        }

        public int IndexOf(
            byte value, int startIndex, bool caseSensitive)
        {
            return this.IndexOf(value, startIndex,
                this.Length - startIndex, caseSensitive);
        }

        public int IndexOf(
            byte value, int startIndex, int count)
        {
            return this.IndexOf(
                value, startIndex, count, false);
        }

        /// <summary>
        /// Same range rules as the ByteString search but with no empty-source shortcut: on an empty
        /// value, startIndex 0 and count 0 pass the checks and the loop finds nothing.
        /// </summary>
        public int IndexOf(
            byte value, int startIndex,
            int count, bool caseSensitive)
        {
            if (startIndex > this.Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (count < 0 || startIndex > this.Length - count)
            {
                throw new ArgumentOutOfRangeException();
            }

            int end = startIndex + count;

            for (int i = startIndex; i < end; i++)
            {
                if (CompareByte(this[i], value, caseSensitive) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        public static int Compare(ByteString strA, ByteString strB)
        {
            return Compare(strA, strB, false);
        }

        /// <summary>
        /// Orders by unsigned byte value, with null before any non-null value and a proper prefix
        /// before the longer value. Example: "ab" against "abc" matches twice, leaving lengths 0
        /// and 1, so the result is -1.
        /// </summary>
        public static int Compare(
            ByteString strA, ByteString strB, bool caseSensitive)
        {
            // The same reference, including both null, returns 0 at once.
            if (strA == strB)
            {
                return 0;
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

            int lengthA = strA.Length;
            int lengthB = strB.Length;

            int max = (lengthA > lengthB) ? lengthA : lengthB;
            int result = 0;

            for (int i = 0; i < max && lengthA > 0 && lengthB > 0; i++)
            {
                byte byteA = strA[i];
                byte byteB = strB[i];

                result = CompareByte(byteA, byteB, caseSensitive);
                if (result != 0)
                {
                    return result;
                }

                lengthA--;
                lengthB--;
            }

            if (lengthA == lengthB)
            {
                return 0;
            }

            if (lengthA < lengthB)
            {
                return -1;
            }

            return 1;
        }

        public static int Compare(ByteString strA, int indexA,
            ByteString strB, int indexB, int length)
        {
            return Compare(strA, indexA, strB, indexB, length, false);
        }

        /// <summary>
        /// Compares at most length bytes from each start index. The same reference with the same
        /// index returns 0 without any range check, and a null operand throws only when length is
        /// positive.
        /// </summary>
        public static int Compare(ByteString strA, int indexA,
            ByteString strB, int indexB, int length, bool caseSensitive)
        {
            if (strA == strB && indexA == indexB)
            {
                return 0;
            }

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
                else
                {
                    return -1;
                }
            }

            if (strB == null)
            {
                return 1;
            }

            if (indexA > strA.Length ||
                indexB > strB.Length ||
                indexA < 0 || indexB < 0 || length < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Each side's run is clipped to the bytes left after its index, and the side that runs
            // out first sorts first. Example: "abc" from 1 against "bcd" from 0 for 3 bytes gives
            // runs of 2 and 3; b and c match, so the result is -1.
            int remainingA = length;

            if (strA.Length - indexA < length)
            {
                remainingA = strA.Length - indexA;
            }

            int remainingB = length;

            if (strB.Length - indexB < remainingB)
            {
                remainingB = strB.Length - indexB;
            }

            for (int i = 0; i < length && remainingA > 0 && remainingB > 0; i++)
            {
                byte byteA = strA[i + indexA];
                byte byteB = strB[i + indexB];

                int result = CompareByte(byteA, byteB, caseSensitive);

                if (result != 0)
                {
                    return result;
                }

                remainingA--;
                remainingB--;
            }

            if (remainingA == remainingB)
            {
                return 0;
            }
            else if (remainingA < remainingB)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Case folding adds 32 only to ASCII A–Z, so 'A' (65) becomes 97 and equals 'a'. Bytes of
        /// 128 and above, including UTF-8 letters, are compared raw as unsigned values.
        /// </summary>
        private static int CompareByte(byte byteA, byte byteB, bool caseSensitive)
        {
            if (!caseSensitive)
            {
                if (byteA >= 'A' && byteA <= 'Z')
                {
                    byteA += (byte)32;
                }

                if (byteB >= 'A' && byteB <= 'Z')
                {
                    byteB += (byte)32;
                }
            }

            if (byteA == byteB)
            {
                return 0;
            }

            if (byteA < byteB)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Takes everything from startIndex to the end; a startIndex equal to Length gives an empty
        /// value.
        /// </summary>
        public ByteString Substring(int startIndex)
        {
            return this.Substring(
                startIndex, this.Length - startIndex);
        }

        public ByteString Substring(int startIndex, int length)
        {
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (startIndex > this.Length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            // Written as startIndex > Length - length so that the sum is never formed. A zero
            // length then gives a new empty value, and anything else gives a copy made by the
            // offset constructor.
            if (startIndex > this.Length - length)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            if (length == 0)
            {
                return new ByteString();
            }

            return new ByteString(
                this._bytes, startIndex, length);
        }

        /// <summary>
        /// Returns the backing array itself, not a copy, so writing to it changes this value; Bytes
        /// does the same.
        /// </summary>
        public byte[] GetBytes()
        {
            return this._bytes;
        }

        /// <summary>
        /// Unlike GetBytes(), this always copies. Every invalid combination throws
        /// ArgumentOutOfRangeException, naming startIndex or length according to whichever test
        /// trips first.
        /// </summary>
        public byte[] GetBytes(int startIndex, int length)
        {
            byte[] bytes;
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (startIndex > this.Length - length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (startIndex > this.Length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            bytes = new byte[length];

            Buffer.BlockCopy(this._bytes, startIndex, bytes, 0, length);

            return bytes;
        }

        public byte[] Bytes
        {
            get
            {
                return _bytes;
            }
        }

        #endregion

        /// <summary>
        /// Decodes as UTF-8. With Encoding.UTF8, invalid byte sequences become U+FFFD replacement
        /// characters instead of throwing, so a round trip through string may not give back the
        /// same bytes.
        /// </summary>
        public override string ToString()
        {
            return Encoding.UTF8.GetString(_bytes);
        }

        /// <summary>
        /// The encoding should match the one used to build the bytes, since the string constructor
        /// takes any encoding while the implicit conversion and ToString() use UTF-8.
        /// </summary>
        public string ToString(Encoding encoding)
        {
            return encoding.GetString(_bytes);
        }
    }
}
