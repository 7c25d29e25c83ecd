/// <summary>
/// Holds a byte sequence and gives it string-like operations: splitting, trimming, searching,
/// comparing, concatenation and conversion to and from text. All of them work byte by byte, with
/// ASCII rules for whitespace, quotes and case. The bytes live in one array field that the indexer,
/// Replace and Clear change in place, while Substring, the partial-copy constructor, ranged
/// GetBytes and the + operator produce fresh arrays. Split overloads wrap single separators into
/// arrays and feed SplitCore or SplitQuotedCore, and every trim overload picks a mode constant and
/// ends in Range, which may hand back the same instance when nothing is removed. Searches reuse the
/// ranged Compare and CompareByte, so case folding behaves the same everywhere.
/// </summary>
internal sealed class ByteString {
    /// <summary>
    /// Mode values for TrimWhiteSpace and TrimBytes; start-trimming is skipped only for TrimEndMode
    /// and end-trimming only for TrimStartMode, so TrimBothMode does both.
    /// </summary>
    private const int TrimStartMode = 0;
    private const int TrimEndMode = 1;
    private const int TrimBothMode = 2;
    /// <summary>
    /// Never null: every constructor, Clear and the + operator leave a real array here, possibly of
    /// length zero, so members read _data.Length without a null check.
    /// </summary>
    private byte[] _data = new byte[0];
    public ByteString() {
    }
    /// <summary>
    /// Null text yields an empty sequence; otherwise the encoding's bytes go to the array
    /// constructor, which keeps that array.
    /// </summary>
    public ByteString(string text, System.Text.Encoding encoding) : this(text != null ? encoding.GetBytes(text) : new byte[0]) {
    }
    /// <summary>
    /// Keeps the caller's array by reference instead of copying, so later writes through the
    /// indexer or Replace show up in that array and the other way round. Null or zero-length input
    /// becomes a fresh empty array.
    /// </summary>
    public ByteString(byte[] data) {
        if (data == null || data.Length == 0) {
            _data = new byte[0];
            return;
        }
        _data = data;
    }
    /// <summary>
    /// Copies count bytes starting at offset into a new array, so this instance shares no storage
    /// with data. A null array or a zero count gives an empty sequence.
    /// </summary>
    public ByteString(byte[] data, int offset, int count) {
        if (data == null || count == 0) {
            _data = new byte[0];
            return;
        }
        _data = new byte[count];
        System.Buffer.BlockCopy(data, offset, _data, 0, count);
    }
    /// <summary>
    /// Swaps in a new empty array rather than zeroing the old one, so an array handed in earlier
    /// through the constructor is left untouched.
    /// </summary>
    public void Clear() {
        _data = new byte[0];
    }
    /// <summary>
    /// Overwrites matching bytes in place and returns the same instance, so every holder of this
    /// object or of its underlying array sees the change.
    /// </summary>
    public ByteString Replace(byte oldValue, byte newValue) {
        for (int index = 0; index < _data.Length; index++) {
            if (_data[index] == oldValue) {
                _data[index] = newValue;
            }
        }
        return this;
    }
    /// <summary>
    /// Wraps the single separator in an array so both overloads share SplitCore.
    /// </summary>
    public ByteString[] Split(byte separator, bool removeEmpty) {
        return SplitCore(new byte[]{separator}, removeEmpty);
    }
    public ByteString[] Split(byte[] separators, bool removeEmpty) {
        return SplitCore(separators, removeEmpty);
    }
    /// <summary>
    /// Uses byte 34, the ASCII double quote, as both the opening and the closing quote.
    /// </summary>
    public ByteString[] SplitQuoted(byte separator, bool removeEmpty) {
        return SplitQuotedCore(new byte[]{separator}, 34, 34, removeEmpty);
    }
    public ByteString[] SplitQuoted(byte[] separators, bool removeEmpty) {
        return SplitQuotedCore(separators, 34, 34, removeEmpty);
    }
    private static bool ContainsByte(byte[] values, byte value) {
        for (int index = 0; index < values.Length; index++) {
            if (values[index] == value) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Scans once, cutting a part at each separator byte; parts are copies made by Substring. A
    /// separator at the very end adds no trailing part, because the tail is only added while start
    /// is below Length. With removeEmpty, parts made only of whitespace are dropped too, not just
    /// empty ones. Example with ',' and removeEmpty false: a,,b gives a, an empty part and b, while
    /// a, gives only a.
    /// </summary>
    private ByteString[] SplitCore(byte[] separators, bool removeEmpty) {
        System.Collections.Generic.List<ByteString> parts = new System.Collections.Generic.List<ByteString>();
        int start = 0;
        for (int index = 0; index < Length; index++) {
            if (ContainsByte(separators, this[index])) {
                ByteString part = Substring(start, index - start);
                if (!IsNullOrWhiteSpace(part) || !removeEmpty) {
                    parts.Add(part);
                }
                start = index + 1;
            }
        }
        if (start < Length) {
            ByteString last = Substring(start);
            if (!IsNullOrWhiteSpace(last) || !removeEmpty) {
                parts.Add(last);
            }
        }
        return parts.ToArray();
    }
    /// <summary>
    /// Cuts like SplitCore, except that separators inside a quoted run are ignored. The quote bytes
    /// stay in the parts, so a,"b,c",d split on ',' gives a, "b,c" and d, with the quotes kept for
    /// Unquote to strip.
    /// </summary>
    private ByteString[] SplitQuotedCore(byte[] separators, byte openQuote, byte closeQuote, bool removeEmpty) {
        System.Collections.Generic.List<ByteString> parts = new System.Collections.Generic.List<ByteString>();
        int start = 0;
        bool inQuotes = false;
        for (int index = 0; index < Length; index++) {
            byte value = this[index];
            if (!inQuotes && ContainsByte(separators, value)) {
                ByteString part = Substring(start, index - start);
                if (!IsNullOrWhiteSpace(part) || !removeEmpty) {
                    parts.Add(part);
                }
                start = index + 1;
                continue;
            }
            if (!inQuotes && value == openQuote) {
                inQuotes = true;
                // Skipping the rest of the loop matters because openQuote and closeQuote are the
                // same byte here: without it, the byte that opened the run would close it at once.
                continue;
            }
            if (inQuotes && value == closeQuote) {
                inQuotes = false;
            }
        }
        if (start < Length) {
            ByteString last = Substring(start);
            if (!IsNullOrWhiteSpace(last) || !removeEmpty) {
                parts.Add(last);
            }
        }
        return parts.ToArray();
    }
    /// <summary>
    /// Moves first forward past leading whitespace and last backward past trailing whitespace, then
    /// lets Range cut the inclusive span. The backward loop stops at first, so an all-whitespace
    /// input of length 3 ends with first 3 and last 2, a count of zero.
    /// </summary>
    private ByteString TrimWhiteSpace(int mode) {
        int first = 0;
        int last = Length - 1;
        if (mode != TrimEndMode) {
            while (first < Length && IsWhiteSpaceByte(this[first])) {
                first++;
            }
        }
        if (mode != TrimStartMode) {
            for (last = Length - 1; last >= first; last--) {
                if (!IsWhiteSpaceByte(this[last])) {
                    break;
                }
            }
        }
        return Range(first, last);
    }
    /// <summary>
    /// Same scan as TrimWhiteSpace, but a byte is trimmed when it appears anywhere in trimBytes.
    /// </summary>
    private ByteString TrimBytes(byte[] trimBytes, int mode) {
        int first = 0;
        int last = Length - 1;
        if (mode != TrimEndMode) {
            while (first < Length && ContainsByte(trimBytes, this[first])) {
                first++;
            }
        }
        if (mode != TrimStartMode) {
            for (last = Length - 1; last >= first; last--) {
                if (!ContainsByte(trimBytes, this[last])) {
                    break;
                }
            }
        }
        return Range(first, last);
    }
    /// <summary>
    /// Turns an inclusive index pair into a result: the same instance when the span covers
    /// everything, a new empty sequence when it is empty, otherwise a copied Substring. Example:
    /// first 1 and last 3 on a length-6 sequence give a count of 3. Callers cannot count on getting
    /// a separate object back.
    /// </summary>
    private ByteString Range(int first, int last) {
        int count = last - first + 1;
        if (count == Length) {
            return this;
        }
        if (count == 0) {
            return new ByteString();
        }
        return Substring(first, count);
    }
    /// <summary>
    /// Whitespace here is the ASCII set tested by IsWhiteSpaceByte.
    /// </summary>
    public ByteString TrimStart() {
        return TrimWhiteSpace(TrimStartMode);
    }
    /// <summary>
    /// A null or empty set of trim bytes falls back to whitespace trimming rather than trimming
    /// nothing; every Trim, TrimStart and TrimEnd overload taking a byte set does the same.
    /// </summary>
    public ByteString TrimStart(ByteString trimBytes) {
        if (trimBytes == null || trimBytes.Length == 0) {
            return TrimWhiteSpace(TrimStartMode);
        }
        return TrimBytes(trimBytes.GetBytes(), TrimStartMode);
    }
    public ByteString TrimStart(byte[] trimBytes) {
        if (trimBytes == null || trimBytes.Length == 0) {
            return TrimWhiteSpace(TrimStartMode);
        }
        return TrimBytes(trimBytes, TrimStartMode);
    }
    public ByteString TrimEnd() {
        return TrimWhiteSpace(TrimEndMode);
    }
    public ByteString TrimEnd(ByteString trimBytes) {
        if (trimBytes == null || trimBytes.Length == 0) {
            return TrimWhiteSpace(TrimEndMode);
        }
        return TrimBytes(trimBytes.GetBytes(), TrimEndMode);
    }
    public ByteString TrimEnd(byte[] trimBytes) {
        if (trimBytes == null || trimBytes.Length == 0) {
            return TrimWhiteSpace(TrimEndMode);
        }
        return TrimBytes(trimBytes, TrimEndMode);
    }
    /// <summary>
    /// Strips one pair of surrounding double quotes only when both ends are quotes and the length
    /// is at least 2. A value of just two quotes becomes empty, since Range(1, 0) has a count of
    /// zero. A lone quote or an unbalanced one is returned unchanged as the same instance.
    /// </summary>
    public ByteString Unquote() {
        if (Length > 1 && this[0] == 34 && this[Length - 1] == 34) {
            return Range(1, Length - 2);
        }
        return this;
    }
    public ByteString Trim() {
        return TrimWhiteSpace(TrimBothMode);
    }
    public ByteString Trim(ByteString trimBytes) {
        if (trimBytes == null || trimBytes.Length == 0) {
            return TrimWhiteSpace(TrimBothMode);
        }
        return TrimBytes(trimBytes.GetBytes(), TrimBothMode);
    }
    public ByteString Trim(byte[] trimBytes) {
        if (trimBytes == null || trimBytes.Length == 0) {
            return TrimWhiteSpace(TrimBothMode);
        }
        return TrimBytes(trimBytes, TrimBothMode);
    }
    public static bool IsNullOrEmpty(ByteString value) {
        return value == null || value.Length == 0;
    }
    /// <summary>
    /// Only a lone LF or an exact CR LF pair counts; a lone CR or longer text does not.
    /// </summary>
    public static bool IsNewLine(ByteString value) {
        if (value == null) {
            return false;
        }
        if (value.Length == 1 && value[0] == 10) {
            return true;
        }
        return value.Length == 2 && value[0] == 13 && value[1] == 10;
    }
    /// <summary>
    /// Null and empty both count as whitespace, which is what lets removeEmpty drop empty split
    /// parts.
    /// </summary>
    public static bool IsNullOrWhiteSpace(ByteString value) {
        if (value == null) {
            return true;
        }
        for (int index = 0; index < value.Length; index++) {
            if (!IsWhiteSpaceByte(value[index])) {
                return false;
            }
        }
        return true;
    }
    private static bool IsWhiteSpaceByte(byte value) {
        // The check covers space and the control bytes 9 to 13 (tab, LF, VT, FF, CR). Bytes of 128
        // and above are never treated as whitespace, because they can occur inside UTF-8 sequences.
        return value == 32 || (value >= 9 && value <= 13);
    }
    /// <summary>
    /// Both sides go through the + operator, so null operands count as empty.
    /// </summary>
    public static ByteString Concat(ByteString first, ByteString second) {
        return first + second;
    }
    /// <summary>
    /// The byte array is copied through the partial-copy constructor before the + operator copies
    /// it again into the result.
    /// </summary>
    public static ByteString Concat(ByteString first, byte[] second) {
        return first + new ByteString(second, 0, second.Length);
    }
    public static ByteString Concat(ByteString first, byte[] second, int offset, int count) {
        return first + new ByteString(second, offset, count);
    }
    /// <summary>
    /// Strings convert through UTF-8, the same encoding that ToString uses by default.
    /// </summary>
    public static implicit operator ByteString(string value) {
        return new ByteString(value, System.Text.Encoding.UTF8);
    }
    /// <summary>
    /// Goes through the array constructor, so the ByteString shares the array it was made from.
    /// </summary>
    public static implicit operator ByteString(byte[] value) {
        return new ByteString(value);
    }
    public static ByteString operator +(ByteString a, ByteString b) {
        // A null side counts as empty, so null + "abc" is "abc".
        a = a ?? new ByteString();
        b = b ?? new ByteString();
        // Always allocates a fresh array, so the result shares no storage with either operand,
        // even when one side is empty.
        byte[] result = new byte[a.Length + b.Length];
        int offset = 0;
        if (a.Length > 0) {
            System.Buffer.BlockCopy(a._data, 0, result, offset, a.Length);
            offset += a.Length;
        }
        if (b.Length > 0) {
            System.Buffer.BlockCopy(b._data, 0, result, offset, b.Length);
        }
        return new ByteString(){_data = result};
    }
    /// <summary>
    /// Writes go straight into the underlying array, which may be a caller's array passed to the
    /// array constructor.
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
    public int IndexOfAny(byte[] values) {
        return IndexOfAny(values, 0, Length);
    }
    public int IndexOfAny(byte[] values, int start) {
        return IndexOfAny(values, start, Length - start);
    }
    /// <summary>
    /// An empty value set returns -1 before any range check, so a bad start or count goes
    /// unreported in that case. Otherwise start and count must describe a span inside the sequence;
    /// the shorter overloads pass everything from start to the end.
    /// </summary>
    public int IndexOfAny(byte[] values, int start, int count) {
        if (values == null) {
            throw new System.ArgumentNullException();
        }
        if (values.Length == 0) {
            return -1;
        }
        if (start > Length) {
            throw new System.ArgumentOutOfRangeException();
        }
        if (start < 0) {
            throw new System.ArgumentOutOfRangeException();
        }
        if (count < 0 || start > Length - count) {
            throw new System.ArgumentOutOfRangeException();
        }
        for (int end = start + count, index = start; index < end; index++) {
            if (ContainsByte(values, this[index])) {
                return index;
            }
        }
        return -1;
    }
    public int IndexOf(ByteString value) {
        return IndexOf(value, 0, Length, false);
    }
    public int IndexOf(ByteString value, bool ignoreCase) {
        return IndexOf(value, 0, Length, ignoreCase);
    }
    public int IndexOf(ByteString value, int start) {
        return IndexOf(value, start, Length - start, false);
    }
    public int IndexOf(ByteString value, int start, bool ignoreCase) {
        return IndexOf(value, start, Length - start, ignoreCase);
    }
    public int IndexOf(ByteString value, int start, int count) {
        return IndexOf(value, start, count, false);
    }
    /// <summary>
    /// An empty sequence answers before start and count are fully checked: 0 if value is empty too,
    /// else -1. Each candidate position is tested with the ranged Compare over value.Length bytes,
    /// and Compare limits the check to the bytes that remain, so a value running past the end does
    /// not match. count limits where a match may begin, not where it may end.
    /// </summary>
    public int IndexOf(ByteString value, int start, int count, bool ignoreCase) {
        if (value == null) {
            throw new System.ArgumentNullException();
        }
        if (start > Length) {
            throw new System.ArgumentOutOfRangeException();
        }
        if (Length == 0) {
            if (value.Length == 0) {
                return 0;
            }
            return -1;
        }
        if (start < 0) {
            throw new System.ArgumentOutOfRangeException();
        }
        if (count < 0 || start > Length - count) {
            throw new System.ArgumentOutOfRangeException();
        }
        int end = start + count;
        if (value.Length == 0 && end < Length) {
            return start;
        }
        for (int index = start; index < end; index++) {
            if (Compare(this, index, value, 0, value.Length, ignoreCase) == 0) {
                return index;
            }
        }
        return -1;
    }
    public int IndexOf(byte value) {
        return IndexOf(value, 0, Length, false);
    }
    public int IndexOf(byte value, bool ignoreCase) {
        return IndexOf(value, 0, Length, ignoreCase);
    }
    public int IndexOf(byte value, int start) {
        return IndexOf(value, start, Length - start, false);
    }
    public int IndexOf(byte value, int start, bool ignoreCase) {
        return IndexOf(value, start, Length - start, ignoreCase);
    }
    public int IndexOf(byte value, int start, int count) {
        return IndexOf(value, start, count, false);
    }
    /// <summary>
    /// Same range rules as IndexOfAny; ignoreCase folds ASCII letters through CompareByte.
    /// </summary>
    public int IndexOf(byte value, int start, int count, bool ignoreCase) {
        if (start > Length) {
            throw new System.ArgumentOutOfRangeException();
        }
        if (start < 0) {
            throw new System.ArgumentOutOfRangeException();
        }
        if (count < 0 || start > Length - count) {
            throw new System.ArgumentOutOfRangeException();
        }
        for (int end = start + count, index = start; index < end; index++) {
            if (CompareByte(this[index], value, ignoreCase) == 0) {
                return index;
            }
        }
        return -1;
    }
    public static int Compare(ByteString first, ByteString second) {
        return Compare(first, second, false);
    }
    /// <summary>
    /// Reference equality short-cuts to 0, and null sorts before any non-null value. Bytes are
    /// compared until one side runs out, and then the shorter side sorts first. Example: ab against
    /// abc matches two bytes and leaves 0 and 1 remaining, so the result is -1.
    /// </summary>
    public static int Compare(ByteString first, ByteString second, bool ignoreCase) {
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
        int firstRemaining = first.Length;
        int secondRemaining = second.Length;
        int maxLength = firstRemaining > secondRemaining ? firstRemaining : secondRemaining;
        for (int index = 0; index < maxLength && (firstRemaining > 0 && secondRemaining > 0); index++) {
            int result = CompareByte(first[index], second[index], ignoreCase);
            if (result != 0) {
                return result;
            }
            firstRemaining--;
            secondRemaining--;
        }
        if (firstRemaining == secondRemaining) {
            return 0;
        }
        if (firstRemaining < secondRemaining) {
            return -1;
        }
        return 1;
    }
    public static int Compare(ByteString first, int firstIndex, ByteString second, int secondIndex, int length) {
        return Compare(first, firstIndex, second, secondIndex, length, false);
    }
    /// <summary>
    /// Compares up to length bytes from the two start indices, each side limited to what it has
    /// left. A null side with a positive length throws; with length zero, nulls order as in the
    /// two-argument Compare. Example: abc from 1 against bcd from 0 with length 3 leaves 2 and 3; b
    /// and c match, the first side runs out, and the result is -1.
    /// </summary>
    public static int Compare(ByteString first, int firstIndex, ByteString second, int secondIndex, int length, bool ignoreCase) {
        // The same object at the same index is equal for any length, so no range check happens on
        // this path.
        if ((object)first == (object)second && firstIndex == secondIndex) {
            return 0;
        }
        if (first == null || second == null) {
            if (length > 0) {
                throw new System.ArgumentOutOfRangeException();
            }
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
            throw new System.ArgumentOutOfRangeException();
        }
        int firstRemaining = length;
        int secondRemaining = length;
        if (first.Length - firstIndex < firstRemaining) {
            firstRemaining = first.Length - firstIndex;
        }
        if (second.Length - secondIndex < secondRemaining) {
            secondRemaining = second.Length - secondIndex;
        }
        for (int index = 0; index < length && (firstRemaining > 0 && secondRemaining > 0); index++) {
            int result = CompareByte(first[index + firstIndex], second[index + secondIndex], ignoreCase);
            if (result != 0) {
                return result;
            }
            firstRemaining--;
            secondRemaining--;
        }
        if (firstRemaining == secondRemaining) {
            return 0;
        }
        if (firstRemaining < secondRemaining) {
            return -1;
        }
        return 1;
    }
    /// <summary>
    /// Case folding only maps ASCII A to Z (65 to 90) to lowercase by adding 32; all other bytes,
    /// including any above 127, compare as raw values.
    /// </summary>
    private static int CompareByte(byte first, byte second, bool ignoreCase) {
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
    public ByteString Substring(int start) {
        return Substring(start, Length - start);
    }
    /// <summary>
    /// start and length must lie within the sequence; a zero length gives a new empty instance, and
    /// any other length goes through the partial-copy constructor to make an independent copy.
    /// </summary>
    public ByteString Substring(int start, int length) {
        if (start < 0) {
            throw new System.ArgumentOutOfRangeException(xwdievd.zyxyxwot(31284));
        }
        if (start > Length) {
            throw new System.ArgumentOutOfRangeException(xwdievd.zyxyxwot(31284));
        }
        if (length < 0) {
            throw new System.ArgumentOutOfRangeException(xwdievd.zyxyxwot(31665));
        }
        if (start > Length - length) {
            throw new System.ArgumentOutOfRangeException(xwdievd.zyxyxwot(31665));
        }
        if (length == 0) {
            return new ByteString();
        }
        return new ByteString(_data, start, length);
    }
    /// <summary>
    /// Returns the live array, not a copy; changing it changes this instance.
    /// </summary>
    public byte[] GetBytes() {
        return _data;
    }
    /// <summary>
    /// Unlike the parameterless overload, this returns a new array holding just the requested span.
    /// </summary>
    public byte[] GetBytes(int start, int length) {
        if (start < 0 || start > Length || start > Length - length) {
            throw new System.ArgumentOutOfRangeException(xwdievd.zyxyxwot(31643));
        }
        if (length < 0) {
            throw new System.ArgumentOutOfRangeException(xwdievd.zyxyxwot(31631));
        }
        byte[] result = new byte[length];
        System.Buffer.BlockCopy(_data, start, result, 0, length);
        return result;
    }
    /// <summary>
    /// Same live array as GetBytes().
    /// </summary>
    public byte[] Bytes {
        get {
            return _data;
        }
    }
    /// <summary>
    /// Decodes the whole array as UTF-8, the encoding the string conversion operator uses.
    /// </summary>
    public override string ToString() {
        return System.Text.Encoding.UTF8.GetString(_data, 0, _data.Length);
    }
    public string ToString(System.Text.Encoding encoding) {
        return encoding.GetString(_data, 0, _data.Length);
    }
    /// <summary>
    /// These are shared instances. Empty has no bytes to change, but CrLf is one object for all
    /// users, so writing through its indexer or Replace would change it everywhere.
    /// </summary>
    public static readonly ByteString Empty = new ByteString();
    public static readonly ByteString CrLf = new ByteString(new byte[]{13, 10});
}
