/*
 * Wraps a byte array as a string-like value, so text can be split, trimmed, searched and compared
 * at the byte level without decoding it. It converts to and from .NET strings through UTF-8 or a
 * given Encoding. Most members read the single data field through Length and the indexer, and the
 * Split and Trim variants funnel into private helpers that cut results out with Range and
 * Substring. Substring, Concat and + build new arrays, while Replace and the indexer setter change
 * the current bytes in place. The byte-array constructor, GetBytes and Bytes share the array with
 * the caller instead of copying it. Comparisons are ordinal byte comparisons, with optional case
 * folding limited to ASCII letters.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace XPSimpleDB
{
    internal sealed class ByteString
    {
        /// <summary>
        /// Selects which ends TrimWhiteSpace and TrimBytes scan: Start skips the end scan, End
        /// skips the start scan, and Both runs both.
        /// </summary>
        private const int TrimModeStart = 0;
        private const int TrimModeEnd = 1;
        private const int TrimModeBoth = 2;

        /// <summary>
        /// ASCII double quote, used as both the opening and the closing quote by SplitQuoted, and
        /// as the marker that Unquote strips.
        /// </summary>
        private const byte Quote = 34;

        /// <summary>
        /// Never null: every constructor, Clear and the + operator store an array, using an empty
        /// one instead of null, so Length and the loops read it without null checks.
        /// </summary>
        private byte[] data = new byte[0];

        public ByteString()
        {
        }

        /// <summary>
        /// A null text becomes an empty value; otherwise the encoded bytes go to the byte-array
        /// constructor, which keeps that fresh array as is.
        /// </summary>
        public ByteString(string text, Encoding encoding)
            : this(text != null ? encoding.GetBytes(text) : new byte[0])
        {
        }

        /// <summary>
        /// Keeps the caller's array itself rather than a copy, so later writes to that array show
        /// through this value, and Replace or the indexer setter write back into it. Null and empty
        /// both become a new empty array.
        /// </summary>
        public ByteString(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                data = new byte[0];
                return;
            }
            data = bytes;
        }

        /// <summary>
        /// Copies count bytes starting at offset into a new array, so the result does not share the
        /// source. A null source or a zero count gives an empty value without reading offset.
        /// </summary>
        public ByteString(byte[] bytes, int offset, int count)
        {
            if (bytes == null || count == 0)
            {
                data = new byte[0];
                return;
            }
            data = new byte[count];
            Buffer.BlockCopy(bytes, offset, data, 0, count);
        }

        /// <summary>
        /// Swaps in a new empty array rather than zeroing, so an array previously shared through
        /// the constructor or GetBytes keeps its contents.
        /// </summary>
        public void Clear()
        {
            data = new byte[0];
        }

        /// <summary>
        /// Works in place and returns this for chaining; no copy is made, so any holder of the same
        /// array sees the change.
        /// </summary>
        public ByteString Replace(byte oldValue, byte newValue)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == oldValue)
                {
                    data[i] = newValue;
                }
            }
            return this;
        }

        public ByteString[] Split(byte separator, bool removeEmpty)
        {
            return SplitBy(new byte[] { separator }, removeEmpty);
        }

        public ByteString[] Split(byte[] separators, bool removeEmpty)
        {
            return SplitBy(separators, removeEmpty);
        }

        /// <summary>
        /// Like Split, but separators between double quotes are not split on. The quotes stay in
        /// each part, so a part can be passed to Unquote to drop them. Example: a,"b,c",d with ','
        /// gives a, "b,c" and d.
        /// </summary>
        public ByteString[] SplitQuoted(byte separator, bool removeEmpty)
        {
            return SplitQuotedBy(new byte[] { separator }, Quote, Quote, removeEmpty);
        }

        public ByteString[] SplitQuoted(byte[] separators, bool removeEmpty)
        {
            return SplitQuotedBy(separators, Quote, Quote, removeEmpty);
        }

        /// <summary>
        /// Linear membership test over a small byte set, used for separators and trim bytes.
        /// </summary>
        private static bool Contains(byte[] values, byte value)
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

        /// <summary>
        /// index is advanced before the test, so at a separator the part has length index - start -
        /// 1, which excludes the separator. Example: a,,b with ',' gives a, an empty part and b;
        /// with removeEmpty the middle one is dropped, as is any part made only of whitespace.
        /// Parts are not trimmed. A leading separator gives an empty first part, but a separator at
        /// the very end adds no trailing empty part.
        /// </summary>
        private ByteString[] SplitBy(byte[] separators, bool removeEmpty)
        {
            List<ByteString> parts = new List<ByteString>();
            int start = 0;
            int index = 0;

            while (index < Length)
            {
                byte value = this[index];
                index++;
                if (Contains(separators, value))
                {
                    ByteString part = Substring(start, index - start - 1);
                    if (!IsWhiteSpace(part) || !removeEmpty)
                    {
                        parts.Add(part);
                    }
                    start = index;
                }
            }

            // Text after the last separator. It is skipped when the input ends with a separator or
            // is empty, so an empty value yields an empty array.
            if (start < Length)
            {
                ByteString last = Substring(start);
                if (!IsWhiteSpace(last) || !removeEmpty)
                {
                    parts.Add(last);
                }
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Cuts parts the same way as SplitBy, plus an inQuotes flag that masks separators. The
        /// separator test comes first, so a quote byte that is also listed as a separator acts as a
        /// separator. Because both quotes are the same byte here, the next quote after an opening
        /// one closes it. An unmatched quote leaves the rest of the input as one part.
        /// </summary>
        private ByteString[] SplitQuotedBy(byte[] separators, byte openQuote, byte closeQuote, bool removeEmpty)
        {
            List<ByteString> parts = new List<ByteString>();
            int start = 0;
            int index = 0;
            bool inQuotes = false;

            while (index < Length)
            {
                byte value = this[index];
                index++;

                if (!inQuotes && Contains(separators, value))
                {
                    ByteString part = Substring(start, index - start - 1);
                    if (!IsWhiteSpace(part) || !removeEmpty)
                    {
                        parts.Add(part);
                    }
                    start = index;
                    continue;
                }

                if (!inQuotes && value == openQuote)
                {
                    inQuotes = true;
                    // continue skips the close test, so the opening quote cannot also close
                    // itself.
                    continue;
                }

                if (inQuotes && value == closeQuote)
                {
                    inQuotes = false;
                }
            }

            if (start < Length)
            {
                ByteString last = Substring(start);
                if (!IsWhiteSpace(last) || !removeEmpty)
                {
                    parts.Add(last);
                }
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Finds the first and last non-whitespace positions and hands them to Range. Example: "
        /// ab " (length 5) gives start 2 and end 3, so the result is ab. When all bytes are
        /// whitespace, start reaches Length, the end loop does not run, and Range sees length 0.
        /// When nothing is trimmed, Range returns this instance, not a copy.
        /// </summary>
        private ByteString TrimWhiteSpace(int mode)
        {
            int start = 0;
            int end = Length - 1;

            if (mode != TrimModeEnd)
            {
                while (start < Length && IsWhiteSpace(this[start]))
                {
                    start++;
                }
            }

            if (mode != TrimModeStart)
            {
                for (end = Length - 1; end >= start; end--)
                {
                    if (!IsWhiteSpace(this[end]))
                    {
                        break;
                    }
                }
            }
            return Range(start, end);
        }

        /// <summary>
        /// Runs the same scan as TrimWhiteSpace, with membership in trimBytes as the test.
        /// trimBytes is therefore a set of single bytes, not a sequence: trimming xxabyx with xy
        /// gives ab.
        /// </summary>
        private ByteString TrimBytes(byte[] trimBytes, int mode)
        {
            int start = 0;
            int end = Length - 1;

            if (mode != TrimModeEnd)
            {
                while (start < Length && Contains(trimBytes, this[start]))
                {
                    start++;
                }
            }

            if (mode != TrimModeStart)
            {
                for (end = Length - 1; end >= start; end--)
                {
                    if (!Contains(trimBytes, this[end]))
                    {
                        break;
                    }
                }
            }
            return Range(start, end);
        }

        /// <summary>
        /// end is inclusive. A length equal to the whole value returns this instance, so trim and
        /// unquote results may alias the original. A length of 0 gives a fresh empty value;
        /// anything else goes through Substring and is copied.
        /// </summary>
        private ByteString Range(int start, int end)
        {
            int length = end - start + 1;
            if (length == Length)
            {
                return this;
            }
            if (length == 0)
            {
                return new ByteString();
            }
            return Substring(start, length);
        }

        public ByteString TrimStart()
        {
            return TrimWhiteSpace(TrimModeStart);
        }

        /// <summary>
        /// A null or empty trim set means trim whitespace, the same as the overload without
        /// arguments; every TrimStart, TrimEnd and Trim overload that takes a set falls back this
        /// way.
        /// </summary>
        public ByteString TrimStart(ByteString trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
            {
                return TrimWhiteSpace(TrimModeStart);
            }
            return TrimBytes(trimBytes.GetBytes(), TrimModeStart);
        }

        public ByteString TrimStart(byte[] trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
            {
                return TrimWhiteSpace(TrimModeStart);
            }
            return TrimBytes(trimBytes, TrimModeStart);
        }

        public ByteString TrimEnd()
        {
            return TrimWhiteSpace(TrimModeEnd);
        }

        public ByteString TrimEnd(ByteString trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
            {
                return TrimWhiteSpace(TrimModeEnd);
            }
            return TrimBytes(trimBytes.GetBytes(), TrimModeEnd);
        }

        public ByteString TrimEnd(byte[] trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
            {
                return TrimWhiteSpace(TrimModeEnd);
            }
            return TrimBytes(trimBytes, TrimModeEnd);
        }

        /// <summary>
        /// Strips one double quote from each end only when both are present and the value has at
        /// least two bytes. A lone quote or a one-sided quote is left untouched, and two quotes
        /// alone give an empty value.
        /// </summary>
        public ByteString Unquote()
        {
            if (Length > 1 && this[0] == Quote && this[Length - 1] == Quote)
            {
                return Range(1, Length - 2);
            }
            return this;
        }

        public ByteString Trim()
        {
            return TrimWhiteSpace(TrimModeBoth);
        }

        public ByteString Trim(ByteString trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
            {
                return TrimWhiteSpace(TrimModeBoth);
            }
            return TrimBytes(trimBytes.GetBytes(), TrimModeBoth);
        }

        public ByteString Trim(byte[] trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0)
            {
                return TrimWhiteSpace(TrimModeBoth);
            }
            return TrimBytes(trimBytes, TrimModeBoth);
        }

        public static bool IsNullOrEmpty(ByteString value)
        {
            return value == null || value.Length == 0;
        }

        /// <summary>
        /// Accepts exactly LF or CR LF as the whole value; a lone CR, or a longer value that
        /// contains a newline, returns false.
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
        /// Null and empty both count as whitespace, which is what lets removeEmpty in the split
        /// methods drop empty parts.
        /// </summary>
        public static bool IsWhiteSpace(ByteString value)
        {
            if (value == null)
            {
                return true;
            }
            for (int i = 0; i < value.Length; i++)
            {
                if (!IsWhiteSpace(value[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Treats space (32) and the control bytes 9–13 as whitespace. Bytes of 128 and above never
        /// are, because they can occur inside UTF-8 sequences.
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

        /// <summary>
        /// Both operands are copied into a fresh array by the + operator.
        /// </summary>
        public static ByteString Concat(ByteString first, ByteString second)
        {
            return first + second;
        }

        /// <summary>
        /// The byte array is first copied through the range constructor, then joined by +.
        /// </summary>
        public static ByteString Concat(ByteString first, byte[] second)
        {
            return first + new ByteString(second, 0, second.Length);
        }

        public static ByteString Concat(ByteString first, byte[] second, int offset, int count)
        {
            return first + new ByteString(second, offset, count);
        }

        /// <summary>
        /// A null string becomes an empty value rather than null; other encodings go through the
        /// Encoding constructor and ToString(Encoding).
        /// </summary>
        public static implicit operator ByteString(string value)
        {
            return new ByteString(value, Encoding.UTF8);
        }

        /// <summary>
        /// Wraps the array without copying, through the sharing constructor; a null array becomes
        /// an empty value rather than null.
        /// </summary>
        public static implicit operator ByteString(byte[] value)
        {
            return new ByteString(value);
        }

        /// <summary>
        /// A null on either side counts as empty. The result is always a new array, even when one
        /// side is empty.
        /// </summary>
        public static ByteString operator +(ByteString first, ByteString second)
        {
            first = first ?? new ByteString();
            second = second ?? new ByteString();

            byte[] combined = new byte[first.Length + second.Length];
            int offset = 0;

            if (first.Length > 0)
            {
                Buffer.BlockCopy(first.data, 0, combined, offset, first.Length);
                offset += first.Length;
            }

            if (second.Length > 0)
            {
                Buffer.BlockCopy(second.data, 0, combined, offset, second.Length);
            }
            return new ByteString() { data = combined };
        }

        /// <summary>
        /// No bounds checks of its own; an out-of-range index fails in the array access. The setter
        /// writes into the possibly shared array.
        /// </summary>
        public byte this[int index]
        {
            get
            {
                return data[index];
            }
            set
            {
                data[index] = value;
            }
        }

        public int Length
        {
            get
            {
                return data.Length;
            }
        }

        public int IndexOfAny(byte[] anyOf)
        {
            return IndexOfAny(anyOf, 0, Length);
        }

        public int IndexOfAny(byte[] anyOf, int startIndex)
        {
            return IndexOfAny(anyOf, startIndex, Length - startIndex);
        }

        /// <summary>
        /// An empty anyOf returns -1 before the range checks run. The range must satisfy 0 &lt;=
        /// startIndex and startIndex + count &lt;= Length, written as startIndex &gt; Length -
        /// count so the sum cannot overflow.
        /// </summary>
        public int IndexOfAny(byte[] anyOf, int startIndex, int count)
        {
            if (anyOf == null)
            {
                throw new ArgumentNullException();
            }
            if (anyOf.Length == 0)
            {
                return -1;
            }
            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (count < 0 || startIndex > Length - count)
            {
                throw new ArgumentOutOfRangeException();
            }

            int end = startIndex + count;
            for (int i = startIndex; i < end; i++)
            {
                byte value = this[i];
                for (int j = 0; j < anyOf.Length; j++)
                {
                    if (anyOf[j] == value)
                    {
                        return i;
                    }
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
        /// On an empty value this returns 0 for an empty search value and -1 otherwise, before
        /// startIndex is checked for being negative. Each position is tested with the indexed
        /// Compare over value.Length bytes. Near the end Compare clamps to the bytes left, so a
        /// short tail counts as unequal and a match must fit entirely. Example: searching bc in
        /// abcd from 0 tries 0, then matches at 1.
        /// </summary>
        public int IndexOf(ByteString value, int startIndex, int count, bool ignoreCase)
        {
            if (value == null)
            {
                throw new ArgumentNullException();
            }
            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (Length == 0)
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
            if (count < 0 || startIndex > Length - count)
            {
                throw new ArgumentOutOfRangeException();
            }

            int end = startIndex + count;
            // An empty search value matches at startIndex straight away when the searched range
            // ends before Length; otherwise the loop below decides.
            if (value.Length == 0 && end < Length)
            {
                return startIndex;
            }

            for (int i = startIndex; i < end; i++)
            {
                if (Compare(this, i, value, 0, value.Length, ignoreCase) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        public int IndexOf(byte value)
        {
            return IndexOf(value, 0, Length, false);
        }

        public int IndexOf(byte value, bool ignoreCase)
        {
            return IndexOf(value, 0, Length, ignoreCase);
        }

        public int IndexOf(byte value, int startIndex)
        {
            return IndexOf(value, startIndex, Length - startIndex, false);
        }

        public int IndexOf(byte value, int startIndex, bool ignoreCase)
        {
            return IndexOf(value, startIndex, Length - startIndex, ignoreCase);
        }

        public int IndexOf(byte value, int startIndex, int count)
        {
            return IndexOf(value, startIndex, count, false);
        }

        /// <summary>
        /// Byte search with the same range rules as IndexOfAny; ignoreCase folds only ASCII A to Z.
        /// </summary>
        public int IndexOf(byte value, int startIndex, int count, bool ignoreCase)
        {
            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (count < 0 || startIndex > Length - count)
            {
                throw new ArgumentOutOfRangeException();
            }

            int end = startIndex + count;
            for (int i = startIndex; i < end; i++)
            {
                if (CompareBytes(this[i], value, ignoreCase) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        public static int Compare(ByteString first, ByteString second)
        {
            return Compare(first, second, false);
        }

        /// <summary>
        /// Ordinal comparison: the first differing byte decides, and if one value is a prefix of
        /// the other, the shorter sorts first, so ab &lt; abc &lt; b. Null sorts before any
        /// non-null value, and two nulls are equal. Results are only -1, 0 or 1.
        /// </summary>
        public static int Compare(ByteString first, ByteString second, bool ignoreCase)
        {
            if ((object)first == (object)second)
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
            if (second == null)
            {
                return 1;
            }

            int firstLeft = first.Length;
            int secondLeft = second.Length;
            int max = firstLeft > secondLeft ? firstLeft : secondLeft;

            // Runs until either side is exhausted, then the remaining counts decide by length.
            // Example: abc against ab ends with 1 left against 0, giving 1.
            for (int i = 0; i < max && firstLeft > 0 && secondLeft > 0; i++)
            {
                int result = CompareBytes(first[i], second[i], ignoreCase);
                if (result != 0)
                {
                    return result;
                }
                firstLeft--;
                secondLeft--;
            }

            if (firstLeft == secondLeft)
            {
                return 0;
            }
            if (firstLeft < secondLeft)
            {
                return -1;
            }
            return 1;
        }

        public static int Compare(ByteString first, int firstIndex, ByteString second, int secondIndex, int length)
        {
            return Compare(first, firstIndex, second, secondIndex, length, false);
        }

        /// <summary>
        /// Compares at most length bytes from each start, clamped to the bytes each side has left.
        /// If one side runs out first, the side with fewer bytes compared sorts first. Example: ab
        /// at 0 against abc at 0 with length 3 clamps firstLeft to 2; both bytes match, then 0 left
        /// against 1 gives -1.
        /// </summary>
        public static int Compare(ByteString first, int firstIndex, ByteString second, int secondIndex, int length, bool ignoreCase)
        {
            // The same instance at the same index is equal without any bounds check.
            if ((object)first == (object)second && firstIndex == secondIndex)
            {
                return 0;
            }
            // A null operand is accepted only with a zero length; with a positive length it throws
            // instead of being ordered.
            if (first == null || second == null)
            {
                if (length > 0)
                {
                    throw new ArgumentOutOfRangeException();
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
            if (second == null)
            {
                return 1;
            }
            if (firstIndex > first.Length || secondIndex > second.Length || firstIndex < 0 || secondIndex < 0 || length < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            int firstLeft = length;
            int secondLeft = length;
            if (first.Length - firstIndex < firstLeft)
            {
                firstLeft = first.Length - firstIndex;
            }
            if (second.Length - secondIndex < secondLeft)
            {
                secondLeft = second.Length - secondIndex;
            }

            for (int i = 0; i < length && firstLeft > 0 && secondLeft > 0; i++)
            {
                int result = CompareBytes(first[i + firstIndex], second[i + secondIndex], ignoreCase);
                if (result != 0)
                {
                    return result;
                }
                firstLeft--;
                secondLeft--;
            }

            if (firstLeft == secondLeft)
            {
                return 0;
            }
            if (firstLeft < secondLeft)
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Case folding adds 32 to ASCII A to Z only, so letters outside ASCII and all bytes of 128
        /// and above compare exactly.
        /// </summary>
        private static int CompareBytes(byte first, byte second, bool ignoreCase)
        {
            if (ignoreCase)
            {
                if (first >= 65 && first <= 90)
                {
                    first += 32;
                }
                if (second >= 65 && second <= 90)
                {
                    second += 32;
                }
            }

            if (first == second)
            {
                return 0;
            }
            if (first < second)
            {
                return -1;
            }
            return 1;
        }

        public ByteString Substring(int startIndex)
        {
            return Substring(startIndex, Length - startIndex);
        }

        /// <summary>
        /// The range checks are written so startIndex + length is never computed and cannot
        /// overflow; exception messages come from StringTable by number. A nonzero length copies
        /// the bytes, so the result never shares this array.
        /// </summary>
        public ByteString Substring(int startIndex, int length)
        {
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.Get(22805));
            }
            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException(StringTable.Get(22805));
            }
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.Get(23456));
            }
            if (startIndex > Length - length)
            {
                throw new ArgumentOutOfRangeException(StringTable.Get(23456));
            }
            if (length == 0)
            {
                return new ByteString();
            }
            return new ByteString(data, startIndex, length);
        }

        /// <summary>
        /// Returns the live array, not a copy. Writes to it change this value, and for values built
        /// from a byte array they also reach the caller's original.
        /// </summary>
        public byte[] GetBytes()
        {
            return data;
        }

        /// <summary>
        /// Unlike GetBytes, always returns a fresh copy of the requested range.
        /// </summary>
        public byte[] ToArray(int startIndex, int length)
        {
            if (startIndex < 0 || startIndex > Length || startIndex > Length - length)
            {
                throw new ArgumentOutOfRangeException(StringTable.Get(23462));
            }
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.Get(23495));
            }

            byte[] result = new byte[length];
            Buffer.BlockCopy(data, startIndex, result, 0, length);
            return result;
        }

        /// <summary>
        /// Same live array as GetBytes.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// Decodes as UTF-8, the reverse of the implicit conversion from string.
        /// </summary>
        public override string ToString()
        {
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        public string ToString(Encoding encoding)
        {
            return encoding.GetString(data, 0, data.Length);
        }

        /// <summary>
        /// Shared instances. Empty has no bytes, so in-place operations have nothing to change in
        /// it; CrLf is the two-byte form that IsNewLine accepts.
        /// </summary>
        public static readonly ByteString Empty = new ByteString();
        public static readonly ByteString CrLf = new ByteString(new byte[] { 13, 10 });
    }
}
