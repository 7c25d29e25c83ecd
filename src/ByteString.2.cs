/*
 * Wraps a byte array as a string-like value and gives it string-style operations on raw bytes:
 * splitting, trimming, searching, comparing, slicing, joining and conversion to and from text.
 * Most new values come from Substring or SubRange, which copy the chosen bytes into a new
 * instance, while a trim that removes nothing returns the same instance. The array passed to the
 * byte[] constructor or the implicit conversion is kept, not copied, and GetBuffer, Data, the
 * indexer and Replace all work on that array, so a change through one is seen by every holder of
 * it. Text goes in and out as UTF-8 unless another encoding is given, and case-insensitive
 * matching folds only ASCII letters.
 */
using System;
using System.Text;
using System.Collections.Generic;

internal sealed class ByteString {
        /// <summary>
        /// Modes for TrimWhiteSpace and TrimBytes: ModeTrimEnd skips the front scan, ModeTrimStart
        /// skips the back scan, and ModeTrimBoth runs both scans.
        /// </summary>
        private const int ModeTrimStart=0;
        private const int ModeTrimEnd=1;
        private const int ModeTrimBoth=2;

        /// <summary>
        /// Never null: every constructor, Clear and the + operator store a real array here,
        /// zero-length when there is nothing, so Length and the loops read it without null checks.
        /// </summary>
        private byte[] _data = new byte[0];

        public  ByteString()
        {
        }

        /// <summary>
        /// A null text gives an empty instance; otherwise the encoder's output array is passed to
        /// the byte[] constructor and kept as it is.
        /// </summary>
        public  ByteString(string text, Encoding encoding)
            : this(text != null ? encoding.GetBytes(text) : new byte[0]) {
        }

        /// <summary>
        /// Keeps the caller's array itself, without copying, so later writes to that array show
        /// through this instance and the other way round; a null or empty array is replaced by a
        /// new zero-length one.
        /// </summary>
        public  ByteString(byte[] data)
        {
            if (data == null || data.Length == 0) {
                _data = new byte[0];
                return;
            }
            _data = data;
        }

        /// <summary>
        /// Unlike the single-array constructor, copies count bytes from offset into a new array. A
        /// count of zero gives an empty instance without touching data; any other range is checked
        /// by Buffer.BlockCopy, which throws when it falls outside data.
        /// </summary>
        public  ByteString(byte[] data, int offset, int count)
        {
            if (data == null || count == 0) {
                _data = new byte[0];
                return;
            }
            _data = new byte[count];
            Buffer.BlockCopy(data, offset, _data, 0, count);
        }

        /// <summary>
        /// Drops the reference to the old array rather than zeroing it, so an array shared with a
        /// caller keeps its bytes.
        /// </summary>
        public void Clear() {
            _data = new byte[0];
        }

        /// <summary>
        /// Changes bytes in place and returns this same instance, so the change also reaches any
        /// array shared through the byte[] constructor, GetBuffer or Data.
        /// </summary>
        public ByteString Replace(byte oldValue, byte newValue)
        {
            for (var i = 0; i < _data.Length; i++) {
                if (_data[i] == oldValue) {
                    _data[i] = newValue;
                }
            }

            return this;
        }

        public ByteString[] Split(byte separator, bool removeEmpty)
        {
            return SplitCore(new[] { separator }, removeEmpty);
        }

        public ByteString[] Split(byte[] separators, bool removeEmpty)
        {
            return SplitCore(separators, removeEmpty);
        }

        /// <summary>
        /// Byte 34 is the double quote, used as both opening and closing quote, so separators
        /// between a pair of double quotes do not split.
        /// </summary>
        public ByteString[] SplitQuoted(byte separator, bool removeEmpty)
        {
            return SplitQuotedCore(new[] { separator }, 34, 34, removeEmpty);
        }

        public ByteString[] SplitQuoted(byte[] separators, bool removeEmpty)
        {
            return SplitQuotedCore(separators, 34, 34, removeEmpty);
        }

        /// <summary>
        /// Linear search called for each data byte during splitting and byte trimming, so the work
        /// grows with data length times set length.
        /// </summary>
        private static bool ContainsByte(byte[] set, byte value)
        {
            for (var i = 0; i < set.Length; i++) {
                if (set[i] == value) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Cuts the data at each byte found in separators and leaves the separators out of the
        /// slices. With removeEmpty set, slices that are empty or whitespace only are dropped. For
        /// "a,,b" split on comma the result is a, empty, b, or just a and b with removeEmpty. A
        /// separator as the last byte leaves from equal to Length, so no trailing empty slice is
        /// added even when removeEmpty is false.
        /// </summary>
        private ByteString[] SplitCore(byte[] separators, bool removeEmpty)
        {
            List<ByteString> list=new List<ByteString>();
            ByteString slice;
            int from=0;
            for (int j = 0; j < Length; j++) {
                if (ContainsByte(separators, this[j])) {
                    slice = Substring(from, j - from);
                    if (!IsBlank(slice) || !removeEmpty) {
                        list.Add(slice);
                    }
                    from = j + 1;
                }
            }

            if (from < Length) {
                ByteString slice2 = Substring(from);
                if (!IsBlank(slice2) || !removeEmpty) {
                    list.Add(slice2);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Works like SplitCore but tracks whether the scan is inside quotes; while it is,
        /// separator bytes are ordinary bytes. The quote bytes stay in the slices, so a,"b,c",d
        /// split on comma gives a, "b,c" and d, and a caller can strip the quotes with Unquote. An
        /// unclosed quote keeps the rest of the data in the final slice.
        /// </summary>
        private ByteString[] SplitQuotedCore(byte[] separators, byte openQuote, byte closeQuote, bool removeEmpty)
        {
            List<ByteString> list=new List<ByteString>();
            ByteString slice;
            int from=0;
            bool quote=false;
            byte c=0;
            for (int j = 0; j < Length; j++) {
                // The separator test comes first and continue skips the quote check, so outside
                // quotes a byte that is both a separator and a quote ends a slice rather than
                // opening a quote.
                if (!quote && ContainsByte(separators, this[j])) {
                    slice = Substring(from, j - from);
                    if (!IsBlank(slice) || !removeEmpty) {
                        list.Add(slice);
                    }

                    from = j + 1;
                    continue;
                }

                c = this[j];
                // With openQuote and closeQuote both 34, each double quote flips the state: the
                // first opens, the next closes.
                if (!quote && c == openQuote) {
                    quote = true;
                }
                else if (quote && c == closeQuote) {
                    quote = false;
                }
            }

            if (from < Length) {
                ByteString slice2 = Substring(from);
                if (!IsBlank(slice2) || !removeEmpty) {
                    list.Add(slice2);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Finds the first non-whitespace index j from the front and the last one k from the back,
        /// then returns the inclusive range j..k. For "  ab " with ModeTrimBoth, j is 2 and k is 3,
        /// giving "ab". When every byte is whitespace, j reaches Length and the back loop does not
        /// run, so k stays Length - 1 and SubRange gets a length of zero.
        /// </summary>
        private ByteString TrimWhiteSpace(int mode)
        {
            int j = 0;
            if (mode != ModeTrimEnd) {
                for (; j < Length; j++) {
                    if (!IsWhiteSpace(this[j])) {
                        break;
                    }
                }
            }

            // The back scan stops at j so it never crosses the front one; in ModeTrimStart k keeps
            // Length - 1 and the end is untouched, as j keeps 0 in ModeTrimEnd.
            int k = Length - 1;
            if (mode != ModeTrimStart) {
                for (; k >= j; k--) {
                    if (!IsWhiteSpace(this[k])) {
                        break;
                    }
                }
            }

            return SubRange(j, k);
        }

        /// <summary>
        /// Same scans and modes as TrimWhiteSpace, but a byte is trimmed when it appears in
        /// trimBytes instead of when it is whitespace.
        /// </summary>
        private ByteString TrimBytes(byte[] trimBytes, int mode)
        {
            int j = 0;
            if (mode != ModeTrimEnd) {
                for (; j < Length; j++) {
                    if (!ContainsByte(trimBytes, this[j])) {
                        break;
                    }
                }
            }

            int k = Length - 1;
            if (mode != ModeTrimStart) {
                for (; k >= j; k--) {
                    if (!ContainsByte(trimBytes, this[k])) {
                        break;
                    }
                }
            }

            return SubRange(j, k);
        }

        /// <summary>
        /// Takes an inclusive pair of indexes. A range covering all the data returns this instance
        /// itself, so a trim that removes nothing gives back the same object; an empty range gives
        /// a new empty instance. On empty data first is 0 and last is -1, so the length 0 equals
        /// Length and this is returned.
        /// </summary>
        private ByteString SubRange(int first, int last)
        {
            var length = last - first + 1;
            if (length == Length) {
                return this;
            }
            if (length == 0) {
                return new ByteString();
            }
            return Substring(first, length);
        }

        public ByteString TrimStart()
        {
            return TrimWhiteSpace(ModeTrimStart);
        }

        /// <summary>
        /// A null or empty set falls back to whitespace trimming, as in the other Trim, TrimStart
        /// and TrimEnd overloads.
        /// </summary>
        public ByteString TrimStart(ByteString trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0) {
                return TrimWhiteSpace(ModeTrimStart);
            }

            return TrimBytes(trimBytes.GetBuffer(), ModeTrimStart);
        }

        public ByteString TrimStart(byte[] trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0) {
                return TrimWhiteSpace(ModeTrimStart);
            }

            return TrimBytes(trimBytes, ModeTrimStart);
        }

        public ByteString TrimEnd()
        {
            return TrimWhiteSpace(ModeTrimEnd);
        }

        public ByteString TrimEnd(ByteString trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0) {
                return TrimWhiteSpace(ModeTrimEnd);
            }

            return TrimBytes(trimBytes.GetBuffer(), ModeTrimEnd);
        }

        public ByteString TrimEnd(byte[] trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0) {
                return TrimWhiteSpace(ModeTrimEnd);
            }

            return TrimBytes(trimBytes, ModeTrimEnd);
        }

        /// <summary>
        /// Removes one double quote (byte 34) from each end only when both are present; a two-byte
        /// "" becomes empty through SubRange(1, 0). Inner quotes are left as they are, and data of
        /// length 0 or 1 is returned unchanged.
        /// </summary>
        public ByteString Unquote()
        {
            if (Length > 1) {
                if (this[0] == 34 && this[Length - 1] == 34) {
                    return SubRange(1, Length - 2);
                }
            }
            return this;
        }

        public ByteString Trim()
        {
            return TrimWhiteSpace(ModeTrimBoth);
        }

        public ByteString Trim(ByteString trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0) {
                return TrimWhiteSpace(ModeTrimBoth);
            }

            return TrimBytes(trimBytes.GetBuffer(), ModeTrimBoth);
        }

        public ByteString Trim(byte[] trimBytes)
        {
            if (trimBytes == null || trimBytes.Length == 0) {
                return TrimWhiteSpace(ModeTrimBoth);
            }

            return TrimBytes(trimBytes, ModeTrimBoth);
        }

        public static bool IsNullOrEmpty(ByteString value)
        {
            if (value == null || value.Length == 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only for a value that is exactly a line feed (10) or a carriage return followed by
        /// a line feed (13, 10).
        /// </summary>
        public static bool IsLineBreak(ByteString value)
        {
            if (value == null) {
                return false;
            }

            if (value.Length == 1 && value[0] == 10) {
                return true;
            }

            if (value.Length == 2) {
                if (value[1] == 10 && value[0] == 13) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Null and empty both count as blank, as does a value made only of bytes IsWhiteSpace
        /// accepts; the split methods use this to decide what removeEmpty drops.
        /// </summary>
        public static bool IsBlank(ByteString value)
        {
            if (value == null) {
                return true;
            }

            for (var i = 0; i < value.Length; i++) {
                if (!IsWhiteSpace(value[i])) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Treats space and the control range 9 to 13 (tab, line feed, vertical tab, form feed,
        /// carriage return) as whitespace. Bytes of 128 and above are never whitespace, because they
        /// can occur inside UTF-8 sequences.
        /// </summary>
        private static bool IsWhiteSpace(byte value)
        {
            if (value == 32) {
                return true;
            }

            if (value >= 9 && value <= 13) {
                return true;
            }

            return false;
        }

        public static ByteString Concat(ByteString first, ByteString second)
        {
            return first + second;
        }

        /// <summary>
        /// Reads second from 0 to its full length; the + operator then builds a new array, so the
        /// result shares no storage with first or second.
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
        /// A null string converts to an empty instance, because the string constructor checks for
        /// null before encoding as UTF-8.
        /// </summary>
        public static implicit operator ByteString(string value) {
            return new ByteString(value,Encoding.UTF8);
        }

        /// <summary>
        /// Keeps the array without copying, so assigning an array to a ByteString leaves both
        /// sharing the same bytes.
        /// </summary>
        public static implicit operator ByteString(byte[] value) {
            return new ByteString(value);
        }

        /// <summary>
        /// A null operand counts as empty. The result is always a new instance with a new array of
        /// the combined length, even when one side is empty. For "ab" + "cde" the new array holds 5
        /// bytes, with b copied starting at offset 2.
        /// </summary>
        public static ByteString operator +(ByteString a, ByteString b)
        {
            if (a == null && b == null) {
                return new ByteString();
            }

            byte[] nb = new byte[(a == null ? 0 : a.Length) + (b == null ? 0 : b.Length)];
            int nCopied = 0;

            if (a != null) {
                if (a.Length > 0) {
                    Buffer.BlockCopy(a._data, 0, nb, nCopied, a.Length);
                    nCopied += a.Length;
                }
            }

            if (b != null) {
                if (b.Length > 0) {
                    Buffer.BlockCopy(b._data, 0, nb, nCopied, b.Length);
                }
            }

            ByteString ret=new ByteString();
            ret._data = nb;
            return ret;
        }

        /// <summary>
        /// Reads and writes the backing array directly; the index is checked only by the array,
        /// which throws IndexOutOfRangeException.
        /// </summary>
        public byte this[int index] {
            get {
                return _data[index];
            }

            set {
                _data[index] = value;
            }
        }

        public int Length {
            get {
                return _data.Length;
            }
        }

        public int IndexOfAny(byte[] values)
        {
            return IndexOfAny(values, 0, Length);
        }

        public int IndexOfAny(byte[] values, int startIndex)
        {
            return IndexOfAny(values, startIndex, Length - startIndex);
        }

        /// <summary>
        /// Returns the first index from startIndex to startIndex + count - 1 whose byte is in
        /// values, or -1. An empty values set gives -1 before the range is checked. The check
        /// written as startIndex &gt; Length - count keeps the range end inside the data without
        /// adding startIndex and count, so it cannot overflow.
        /// </summary>
        public int IndexOfAny(byte[] values, int startIndex, int count)
        {
            if (values == null) {
                throw new ArgumentNullException();
            }

            if (values.Length == 0) {
                return -1;
            }

            if (startIndex > Length) {
                throw new ArgumentOutOfRangeException();
            }

            if (startIndex < 0) {
                throw new ArgumentOutOfRangeException();
            }

            if (count < 0 || startIndex > Length - count) {
                throw new ArgumentOutOfRangeException();
            }

            int num=startIndex + count;
            for (int j=startIndex; j < num; j++) {
                byte c=this[j];
                for (int k=0; k < values.Length; k++) {
                    if (values[k] == c) {
                        return j;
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
        /// Returns the first start j in the searched range where all of value matches, or -1. Only
        /// j has to lie in startIndex to startIndex + count - 1; Compare reads value.Length bytes
        /// from j and may run past that range. A match that would run past the end of the data
        /// fails, because Compare then finds fewer bytes left in this than in value.
        /// </summary>
        public int IndexOf(ByteString value, int startIndex, int count, bool ignoreCase)
        {
            if (value == null) {
                throw new ArgumentNullException();
            }

            if (startIndex > Length) {
                throw new ArgumentOutOfRangeException();
            }

            // For empty data the result is settled here, before the lower-bound and count checks:
            // 0 for an empty value, otherwise -1.
            if (Length == 0) {
                if (value.Length == 0) {
                    return 0;
                }
                return -1;
            }

            if (startIndex < 0) {
                throw new ArgumentOutOfRangeException();
            }

            if (count < 0 || startIndex > Length - count) {
                throw new ArgumentOutOfRangeException();
            }

            int num=startIndex + count;
            // An empty value matches at startIndex at once when the searched range ends before the
            // data does.
            if (value.Length == 0 && num < Length) {
                return startIndex;
            }
            for (int j=startIndex; j < num; j++) {
                if (0 == Compare(this, j, value, 0, value.Length, ignoreCase)) {
                    return j;
                }
            }
            return -1;
        }

        public int IndexOfByte(byte value)
        {
            return IndexOfByte(value, 0, Length, false);
        }

        public int IndexOfByte(byte value, bool ignoreCase)
        {
            return IndexOfByte(value, 0, Length, ignoreCase);
        }

        public int IndexOfByte(byte value, int startIndex)
        {
            return IndexOfByte(value, startIndex, Length - startIndex, false);
        }

        public int IndexOfByte(byte value, int startIndex, bool ignoreCase)
        {
            return IndexOfByte(value, startIndex, Length - startIndex, ignoreCase);
        }

        public int IndexOfByte(byte value, int startIndex, int count)
        {
            return IndexOfByte(value, startIndex, count, false);
        }

        /// <summary>
        /// Compares one byte at a time through CompareByte, so with ignoreCase an ASCII letter
        /// matches its other case, for example searching for 97 finds a byte 65.
        /// </summary>
        public int IndexOfByte(byte value, int startIndex, int count, bool ignoreCase)
        {
            if (startIndex > Length) {
                throw new ArgumentOutOfRangeException();
            }

            if (startIndex < 0) {
                throw new ArgumentOutOfRangeException();
            }

            if (count < 0 || startIndex > Length - count) {
                throw new ArgumentOutOfRangeException();
            }

            int num=startIndex + count;
            for (int j=startIndex; j < num; j++) {
                if (0 == CompareByte(this[j], value, ignoreCase)) {
                    return j;
                }
            }
            return -1;
        }

        public static int Compare(ByteString first, ByteString second)
        {
            return Compare(first, second, false);
        }

        /// <summary>
        /// Orders by unsigned byte values, then by length. The same reference or two nulls give 0,
        /// and null sorts before any instance. The loop walks the common prefix, counting down both
        /// remaining lengths, and returns at the first difference; with none, the shorter sorts
        /// first. For "ab" against "abc" two bytes match, leaving i at 0 and num at 1, so the
        /// result is -1.
        /// </summary>
        public static int Compare(ByteString first, ByteString second, bool ignoreCase)
        {
            if ((object)first == (object)second) {
                return 0;
            }

            if (first == null) {
                if (second == null) {
                    return 0;
                }

                return -1;
            }

            if (second == null) {
                return 1;
            }

            int i=first.Length;
            int num=second.Length;
            int num2=((i > num) ? i : num);
            for (int j=0; j < num2 && num > 0 && i > 0; j++) {
                byte b=first[j];
                byte b2=second[j];
                int num3=CompareByte(b, b2, ignoreCase);
                if (num3 != 0) {
                    return num3;
                }

                num--;
                i--;
            }

            if (i == num) {
                return 0;
            }

            if (i < num) {
                return -1;
            }

            return 1;
        }

        public static int Compare(ByteString first, int firstIndex, ByteString second, int secondIndex, int length)
        {
            return Compare(first, firstIndex, second, secondIndex, length, false);
        }

        /// <summary>
        /// Compares up to length bytes from firstIndex and secondIndex; num and num2 are the bytes
        /// each side really has, clipped to length. When one side runs out before a difference, the
        /// side with fewer bytes sorts first. For "abc" at 1 against "bcd" at 0 with length 5, num
        /// is 2 and num2 is 3; b and c match, num reaches 0 with num2 at 1, giving -1.
        /// </summary>
        public static int Compare(ByteString first, int firstIndex, ByteString second, int secondIndex, int length, bool ignoreCase)
        {
            // The same instance at the same index is equal before any argument checks, even for an
            // out-of-range index or negative length.
            if ((object)first == (object)second && firstIndex == secondIndex) {
                return 0;
            }

            // A null side passes only when length is 0 or less; then null sorts before a non-null
            // instance.
            if ((first == null || second == null) && length > 0) {
                throw new ArgumentOutOfRangeException();
            }

            if (first == null) {
                if (second == null) {
                    return 0;
                }

                return -1;
            }

            if (second == null) {
                return 1;
            }

            if (firstIndex > first.Length || secondIndex > second.Length || firstIndex < 0 || secondIndex < 0 || length < 0) {
                throw new ArgumentOutOfRangeException();
            }

            int num=length;
            if (first.Length - firstIndex < num) {
                num = first.Length - firstIndex;
            }

            int num2=length;
            if (second.Length - secondIndex < num2) {
                num2 = second.Length - secondIndex;
            }

            for (int j=0; j < length && num > 0 && num2 > 0; j++) {
                byte b=first[j + firstIndex];
                byte b2=second[j + secondIndex];
                int num3=CompareByte(b, b2, ignoreCase);
                if (num3 != 0) {
                    return num3;
                }

                num--;
                num2--;
            }

            if (num == num2) {
                return 0;
            }

            if (num < num2) {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// With ignoreCase, ASCII A to Z (65 to 90) become a to z by adding 32 before comparing;
        /// all other bytes, including those above 127, compare by value. The result is always -1, 0
        /// or 1.
        /// </summary>
        private static int CompareByte(byte first, byte second, bool ignoreCase)
        {
            if (ignoreCase) {
                if (first >= 65 && first <= 90) {
                    first += 32;
                }
                if (second >= 65 && second <= 90) {
                    second += 32;
                }
            }
            if (first == second) {
                return 0;
            }
            if (first < second) {
                return -1;
            }
            return 1;
        }

        public ByteString Substring(int startIndex)
        {
            return Substring(startIndex, Length - startIndex);
        }

        /// <summary>
        /// startIndex may equal Length only with a length of 0. A zero length gives a new empty
        /// instance; otherwise the offset constructor copies the bytes, so the result shares no
        /// storage with this one.
        /// </summary>
        public ByteString Substring(int startIndex, int length)
        {
            if (startIndex < 0) {
                throw new ArgumentOutOfRangeException(pceythk.zvovwjul(10522));
            }

            if (startIndex > Length) {
                throw new ArgumentOutOfRangeException(pceythk.zvovwjul(10522));
            }

            if (length < 0) {
                throw new ArgumentOutOfRangeException(pceythk.zvovwjul(10571));
            }

            if (startIndex > Length - length) {
                throw new ArgumentOutOfRangeException(pceythk.zvovwjul(10571));
            }

            if (length == 0) {
                return new ByteString();
            }

            return new ByteString(_data, startIndex, length);
        }

        /// <summary>
        /// Returns the backing array itself, not a copy, so writes to it change this instance; Data
        /// returns the same array.
        /// </summary>
        public byte[] GetBuffer()
        {
            return _data;
        }

        /// <summary>
        /// Returns a new array of count bytes from startIndex. The range check runs first; a
        /// negative count passes it, since Length - count then exceeds Length, and is caught by the
        /// second check.
        /// </summary>
        public byte[] CopyBytes(int startIndex, int count)
        {
            if (startIndex < 0 || startIndex > Length || startIndex > Length - count) {
                throw new ArgumentOutOfRangeException(pceythk.zvovwjul(10425));
            }

            if (count < 0) {
                throw new ArgumentOutOfRangeException(pceythk.zvovwjul(10418));
            }

            byte[] array=new byte[count];
            Buffer.BlockCopy(_data, startIndex, array, 0, count);
            return array;
        }

        public byte[] Data {
            get {
                return _data;
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8; bytes that form no valid sequence are handled by the
        /// decoder's default replacement behaviour.
        /// </summary>
        public override string ToString()
        {
            return Encoding.UTF8.GetString(_data, 0, _data.Length);
        }

        public string ToString(Encoding encoding)
        {
            return encoding.GetString(_data, 0, _data.Length);
        }

        public static readonly ByteString Empty = new ByteString();

        /// <summary>
        /// One instance shared by every user; writes through its indexer, Data or GetBuffer change
        /// the bytes wherever CrLf is used.
        /// </summary>
        public static readonly ByteString CrLf=new ByteString(new byte[] { 13, 10 });
    }
