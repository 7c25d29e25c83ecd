/*
 * Wraps a byte array as a string-like value for byte-level text work: splitting on separator bytes
 * (optionally keeping quoted runs whole), trimming whitespace or chosen bytes, ordinal or ASCII
 * case-insensitive comparing and searching, slicing, joining, and decoding to text. Split and trim
 * build their results through Substring and Range. The short IndexOf overloads forward to one full
 * overload per pattern type, and those use the Compare methods. Many results are new blocks with
 * copied bytes, but the byte[] constructor, the implicit byte[] conversion, GetBuffer() and Data
 * share the underlying array, and SetByte and the indexer setter change bytes in place.
 */
using System;
using System.Collections.Generic;
using System.Text;

//namespace warning
#pragma warning disable 1591
#pragma warning disable 1587
#pragma warning disable 0219
#pragma warning disable 0162
#pragma warning disable 0168

namespace EASendMail
{
    /// <summary>
    /// Every constructor, Clear and the + operator give _data a non-null array, so members read
    /// _data.Length without a null check.
    /// </summary>
    internal sealed class BufferBlock
    {
        /// <summary>
        /// Mode values for TrimWhiteSpace and TrimSymbols: start mode skips the end scan, end mode
        /// skips the start scan, and both mode runs both scans.
        /// </summary>
        private const int TrimStartMode = 0;
        private const int TrimEndMode = 1;
        private const int TrimBothMode = 2;

        // packet side buffers
        private byte[] _data;

        /// <summary>
        /// create empty buffer
        /// </summary>
        public BufferBlock()
        {
            _data = new byte[0];
        }

        /// <summary>
        /// create buffer from string with specified encoding
        /// </summary>
        public BufferBlock(string str, Encoding encoding)
            : this(str == null ? null : encoding.GetBytes(str))
        {
        }

        /// <summary>
        /// create buffer from byte array
        /// </summary>
        public BufferBlock(byte[] buffer)
        {
            // A null or empty array becomes a fresh empty array; any other array is stored by
            // reference, not copied, so changes through SetByte or the indexer also show in the
            // caller's array, and the reverse.
            if (buffer == null || buffer.Length == 0)
            {
                _data = new byte[0];
            }
            else
            {
                _data = buffer;
            }
        }

        /// <summary>
        /// create buffer with byte buffer with specified start index
        /// </summary>
        public BufferBlock(byte[] buffer, int start, int count)
        {
            // Unlike the byte[] constructor, this copies count bytes from start, so the block owns
            // its bytes; Buffer.BlockCopy throws if the range lies outside buffer, and a zero
            // count yields an empty block.
            if (buffer == null || count == 0)
            {
                _data = new byte[0];
            }
            else
            {
                _data = new byte[count];
                Buffer.BlockCopy(buffer, start, _data, 0, count);
            }
        }

        /// <summary>
        /// Replaces the array instead of zeroing it, so an array obtained earlier from GetBuffer
        /// keeps its bytes.
        /// </summary>
        public void Clear()
        {
            _data = new byte[0];
        }

        /// <summary>
        /// Changes bytes in place and returns this same instance for chaining, not a copy.
        /// </summary>
        public BufferBlock SetByte(byte oldbyte, byte newbyte)
        {
            // replace each matching byte
            for (var i = 0; i < _data.Length; i++)
            {
                if (_data[i] == oldbyte)
                {
                    _data[i] = newbyte;
                }
            }

            return this;
        }

        public BufferBlock[] Split(byte separatorbyte, bool removeEmpty)
        {
            return Split(new byte[] { separatorbyte }, removeEmpty);
        }

        public BufferBlock[] SplitKeepQuote(byte separatorbyte, bool removeEmpty)
        {
            // The double-quote byte serves as both opening and closing quote.
            return SplitKeepQuote(new byte[] { separatorbyte }, (byte)'"', (byte)'"', removeEmpty);
        }

        public BufferBlock[] SplitKeepQuote(byte[] separatorbytes, bool removeEmpty)
        {
            return SplitKeepQuote(separatorbytes, (byte)'"', (byte)'"', removeEmpty);
        }

        /// <summary>
        /// Linear membership test that lets a byte array act as a set of alternatives for
        /// separators and trim symbols.
        /// </summary>
        private static bool Contains(byte[] bytes, byte value)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any byte found in separatorbytes ends the current piece; the separator itself goes into
        /// no piece, and each piece is a copy made by Substring.
        /// </summary>
        public BufferBlock[] Split(byte[] separatorbytes, bool removeEmpty) 
        {
            int nBufferSize = (_data == null)?0:_data.Length;
            int anchor = 0; // This is the start of the next buffer.
            List<BufferBlock> list = new List<BufferBlock>();
            for (int index = 0; index < nBufferSize; index++ )
            {
                if (Contains(separatorbytes, _data[index]))
                {
                    // Two separators in a row give a zero-length Substring, which is an empty
                    // block that is kept unless removeEmpty is set.
                    BufferBlock oBufffer = Substring(anchor, index - anchor);
                    // With removeEmpty, pieces made only of whitespace are dropped as well as
                    // empty ones, because IsWhiteSpace counts empty as whitespace.
                    if (!IsWhiteSpace(oBufffer) || !removeEmpty)
                    {
                        list.Add(oBufffer);
                    }
                    anchor = index + 1;
                }
            }

            // A final piece is added only when bytes follow the last separator, so no trailing
            // empty piece appears: "a,,b," split on ',' gives "a", "", "b".
            if (anchor < nBufferSize)
            {
                BufferBlock oBufffer = Substring(anchor, nBufferSize - anchor);
                if (!IsWhiteSpace(oBufffer) || !removeEmpty)
                {
                    list.Add(oBufffer);
                }
            }

            return list.ToArray();
        }
        
        /// <summary>
        /// Splits like Split but ignores separators between an opening and closing quote byte; for
        /// example a,"b,c",d split on ',' gives a, "b,c" and d. An unclosed quote keeps everything
        /// after it in the current piece.
        /// </summary>
        private BufferBlock[] SplitKeepQuote(byte[] separatorbytes, byte startquotesymbol, byte endquotesymbol, bool removeEmpty)
        {
            int nBufferSize = _data.Length;
            int anchor = 0; // This is the start of the next buffer.
            byte c;
            bool quote = false;
            List<BufferBlock> list = new List<BufferBlock>();
            for (int index = 0; index < nBufferSize; index++)
            {
                c = _data[index];
                // The separator test comes first and runs only outside quotes, and continue skips
                // the quote checks for the separator byte.
                if (!quote && Contains(separatorbytes, c))
                {
                    BufferBlock oBufffer = Substring(anchor, index - anchor);
                    if (!IsWhiteSpace(oBufffer) || !removeEmpty)
                    {
                        list.Add(oBufffer);
                    }
                    anchor = index + 1;
                    continue;
                }
                else if (!quote && c == startquotesymbol)
                {
                    // Quote bytes stay inside the piece; UnQuote can strip them from a piece
                    // afterwards.
                    quote = true;
                }
                else if (quote && c == endquotesymbol)
                {
                    quote = false;
                }
            }

            if (anchor < nBufferSize)
            {
                BufferBlock oBufffer = Substring(anchor, nBufferSize - anchor);
                if (!IsWhiteSpace(oBufffer) || !removeEmpty)
                {
                    list.Add(oBufffer);
                }
            }

            return list.ToArray();

        }

        /// <summary>
        /// Finds the first and last non-whitespace indices and hands them to Range. For three
        /// spaces in both mode, s runs to 3, the end loop then never starts because 2 &gt;= 3
        /// fails, and Range(3, 2) yields an empty block.
        /// </summary>
        private BufferBlock TrimWhiteSpace(int mode)
        {
            int s = 0;
            int e = _data.Length - 1;

            if (mode != TrimEndMode)
            {
                for (s = 0; s < _data.Length; s++)
                {
                    if (!IsWhiteSpace(_data[s]))
                    {
                        break;
                    }
                }
            }

            if (mode != TrimStartMode)
            {
                // The end scan stops at s, so it never revisits bytes the start scan already
                // skipped.
                for (e = _data.Length - 1; e >= s; e--)
                {
                    if (!IsWhiteSpace(_data[e]))
                    {
                        break;
                    }
                }
            }

            return Range(s, e);
        }

        /// <summary>
        /// Same scan as TrimWhiteSpace, but a byte is trimmed when it appears in symbols; for
        /// example trimming {'&lt;', '&gt;'} from "&lt;a&gt;" keeps s = 1, e = 1 and returns "a".
        /// </summary>
        private BufferBlock TrimSymbols(byte[] symbols, int mode)
        {
            int s = 0;
            int e = _data.Length - 1;

            if (mode != TrimEndMode)
            {
                for (s = 0; s < _data.Length; s++)
                {
                    if (!Contains(symbols, _data[s]))
                    {
                        break;
                    }
                }
            }

            if (mode != TrimStartMode)
            {
                for (e = _data.Length - 1; e >= s; e--)
                {
                    if (!Contains(symbols, _data[e]))
                    {
                        break;
                    }
                }
            }

            return Range(s, e);
        }

        /// <summary>
        /// Turns inclusive indices into a length: start 2, end 4 gives 3 bytes.
        /// </summary>
        private BufferBlock Range(int start, int end)
        {
            int length = end - start + 1;
            // When nothing was trimmed, this same instance is returned rather than a copy, so
            // later in-place changes affect both.
            if (length == _data.Length)
            {
                return this;
            }

            // An all-trimmed buffer arrives with end one below start, giving length 0.
            if (length == 0)
            {
                return new BufferBlock();
            }

            return Substring(start, length);
        }

        public BufferBlock TrimStart()
        {
            return TrimWhiteSpace(TrimStartMode);
        }

        /// <summary>
        /// A null or empty symbol set falls back to whitespace trimming instead of trimming
        /// nothing; every symbol overload of TrimStart, TrimEnd and Trim follows this rule.
        /// </summary>
        public BufferBlock TrimStart(BufferBlock symbols)
        {
            if (symbols == null || symbols.BufferLength == 0)
            {
                return TrimWhiteSpace(TrimStartMode);
            }

            // GetBuffer hands over the symbols' own array; TrimSymbols only reads it.
            return TrimSymbols(symbols.GetBuffer(), TrimStartMode);
        }

        public BufferBlock TrimStart(byte[] symbols)
        {
            if (symbols == null || symbols.Length == 0)
            {
                return TrimWhiteSpace(TrimStartMode);
            }

            return TrimSymbols(symbols, TrimStartMode);
        }

        public BufferBlock TrimEnd()
        {
            return TrimWhiteSpace(TrimEndMode);
        }

        public BufferBlock TrimEnd(BufferBlock symbols)
        {
            if (symbols == null || symbols.BufferLength == 0)
            {
                return TrimWhiteSpace(TrimEndMode);
            }

            return TrimSymbols(symbols.GetBuffer(), TrimEndMode);
        }

        public BufferBlock TrimEnd(byte[] symbols)
        {
            if (symbols == null || symbols.Length == 0)
            {
                return TrimWhiteSpace(TrimEndMode);
            }

            return TrimSymbols(symbols, TrimEndMode);
        }

        /// <summary>
        /// remove quote from this buffer
        /// </summary>
        public BufferBlock UnQuote()
        {
            // Strips one pair only, and only when both the first and last byte are double quotes;
            // a buffer of just two quotes becomes empty, while a lone quote or unbalanced quotes
            // return this instance unchanged.
            if (_data.Length >= 2 && _data[0] == (byte)'"' && _data[_data.Length - 1] == (byte)'"')
            {
                return Substring(1, _data.Length - 2);
            }

            return this;
        }

        public BufferBlock Trim()
        {
            return TrimWhiteSpace(TrimBothMode);
        }

        public BufferBlock Trim(BufferBlock symbols)
        {
            if (symbols == null || symbols.BufferLength == 0)
            {
                return TrimWhiteSpace(TrimBothMode);
            }

            return TrimSymbols(symbols.GetBuffer(), TrimBothMode);
        }

        public BufferBlock Trim(byte[] symbols)
        {
            if (symbols == null || symbols.Length == 0)
            {
                return TrimWhiteSpace(TrimBothMode);
            }

            return TrimSymbols(symbols, TrimBothMode);
        }

        public static bool IsNullOrEmpty(BufferBlock buffer)
        {
            return (buffer == null || buffer.BufferLength == 0);
        }

        /// <summary>
        /// True only when the whole buffer is exactly "\n" or exactly "\r\n"; a longer buffer
        /// ending in those bytes returns false, as does null.
        /// </summary>
        public static bool IsEndWithCRLF(BufferBlock buffer)
        {
            if (buffer == null)
            {
                return false;
            }

            if (buffer.BufferLength == 1 && buffer[0] == (byte)'\n')
            {
                return true;
            }

            if (buffer.BufferLength == 2 && buffer[1] == (byte)'\n' &&
                buffer[0] == (byte)'\r')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Null and empty count as whitespace, which is what lets removeEmpty in the split methods
        /// drop both kinds of piece.
        /// </summary>
        public static bool IsWhiteSpace(BufferBlock buffer)
        {
            if (IsNullOrEmpty(buffer))
            {
                return true;
            }

            for (int i = 0; i < buffer.BufferLength; i++)
            {
                if (!IsWhiteSpace(buffer[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Space and the ASCII control codes 9 to 13 (tab, line feed, vertical tab, form feed,
        /// carriage return) are whitespace; no other byte counts, including any above 127.
        /// </summary>
        private static bool IsWhiteSpace(byte c)
        {
            if (c == ' ')
            {
                return true;
            }
            else if (c >= 9 && c <= 13)
            {
                return true;
            }

            return false;
        }

        public static BufferBlock Concat(BufferBlock a, BufferBlock b)
        {
            return a + b;
        }
        /// <summary>
        /// Copies b into a new block before joining; b must not be null because its Length is read.
        /// </summary>
        public static BufferBlock Concat(BufferBlock a, byte [] b)
        {
            return a + new BufferBlock(b, 0, b.Length);
        }

        /// <summary>
        /// Buffer.BlockCopy inside the copying constructor checks start and count against b.
        /// </summary>
        public static BufferBlock Concat(BufferBlock a, byte[] b, int start, int count)
        {
            return a + new BufferBlock(b, start, count);
        }

        /// <summary>
        /// Strings convert to their UTF-8 bytes; a null string gives an empty block.
        /// </summary>
        public static implicit operator BufferBlock(string value)
        {
            return new BufferBlock(value, Encoding.UTF8);
        }
        
        /// <summary>
        /// Shares the array rather than copying it, like the byte[] constructor.
        /// </summary>
        public static implicit operator BufferBlock(byte[] value)
        {
            return new BufferBlock(value);
        }


        /// <summary>
        /// Linking the buffer
        /// </summary>
        public static BufferBlock operator +(BufferBlock a, BufferBlock b)
        {
            // A null side counts as empty; if both are null the result is empty. The result always
            // owns a fresh array, so neither input is shared.
            if (a == null && b == null)
            {
                return new BufferBlock();
            }

            // Sizes the result for both sides, a null side adding zero; with 3 and 2 bytes the
            // array holds 5, and b's bytes start at offset 3.
            byte[] v = new byte[(a != null ? a.BufferLength : 0) + (b != null ? b.BufferLength : 0)];
            int p = 0;
            if (a != null)
            {
                Buffer.BlockCopy(a._data, 0, v, p, a.BufferLength);
                if (a.BufferLength > 0)
                {
                    p += a.BufferLength;
                }
            }

            if (b != null && b.BufferLength > 0)
            {
                Buffer.BlockCopy(b._data, 0, v, p, b.BufferLength);
            }

            return new BufferBlock() { _data = v };
        }

        /// <summary>
        /// Gets byte value in specified index
        /// </summary>
        public byte this[int index]
        {
            get { return _data[index]; }
            // Writes straight into the shared array, with only the array's own bounds check.
            set { _data[index] = value; }
        }

        /// <summary>
        /// Gets buffer length
        /// </summary>
        public int BufferLength {get {return _data.Length;}}

        /// <summary>
        /// search pattern from begin for buffer
        /// </summary>
        public int IndexOf(byte[] pattern)
        {
            return IndexOf(pattern, 0, BufferLength);
        }

        public int IndexOf(byte[] pattern, int start)
        {
            return IndexOf(pattern, start, BufferLength - start);
        }

        /// <summary>
        /// Treats pattern as a set of bytes, not a sequence: returns the first index in the window
        /// whose byte equals any pattern byte, so "a=b;c" with {';', '='} gives 1. An empty pattern
        /// gives -1.
        /// </summary>
        public int IndexOf(byte[] pattern, int start, int count)
        {

            if (pattern == null)
                throw new ArgumentNullException();
            if (pattern.Length == 0)
                return -1;
            if (start > BufferLength)
                throw new ArgumentOutOfRangeException();
            if (start < 0)
                throw new ArgumentOutOfRangeException();
            // start > BufferLength - count is the overflow-free form of start + count >
            // BufferLength.
            if (count < 0 || start > BufferLength - count)
                throw new ArgumentOutOfRangeException();

            int endIndex = start + count;
            for (int i = start; i < endIndex; i++)
            {
                byte c = this[i];
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (pattern[j] == c)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }
                

        public int IndexOf(BufferBlock pattern)
        {
            return IndexOf(pattern, 0, BufferLength, false);
        }

        public int IndexOf(BufferBlock pattern, bool ignorecase)
        {
            return IndexOf(pattern, 0, BufferLength, ignorecase);
        }

        /// <summary>
        /// The start-only overloads search to the end, passing BufferLength - start as count.
        /// </summary>
        public int IndexOf(BufferBlock pattern, int start)
        {
            return IndexOf(pattern, start, BufferLength - start, false);
        }

        public int IndexOf(BufferBlock pattern, int start, bool ignorecase)
        {
            return IndexOf(pattern, start, BufferLength - start, ignorecase);
        }

        public int IndexOf(BufferBlock pattern, int start, int count)
        {
            return IndexOf(pattern, start, count, false);
        }

        /// <summary>
        /// Searches for pattern as a byte sequence, trying each start position in the window and
        /// comparing pattern.BufferLength bytes from there with the ranged Compare.
        /// </summary>
        public int IndexOf(BufferBlock pattern, int start, int count, bool ignorecase)
        {
            if (pattern == null)
            {
                throw new ArgumentNullException();
            }

            if (start > BufferLength)
                throw new ArgumentOutOfRangeException();

            // An empty buffer is settled before the negative start and count checks: 0 for an
            // empty pattern, -1 otherwise.
            if (this.BufferLength == 0)
            {
                if (pattern.BufferLength == 0)
                    return 0;
                else
                    return -1;
            }

            if (start < 0)
                throw new ArgumentOutOfRangeException();
            if (count < 0 || start > BufferLength - count)
                throw new ArgumentOutOfRangeException();

            int endIndex = start + count;

            // An empty pattern matches at start when the window ends before the buffer does; when
            // the window reaches the end, the loop still matches it at start through a zero-length
            // Compare, and returns -1 only when start equals BufferLength.
            if (pattern.BufferLength == 0 && endIndex < BufferLength)
            {
                return start;
            }

            // count limits only where a match may begin, and the compared bytes may run past
            // endIndex: in "abcd" with pattern "cd", start 0 and count 3, i = 2 matches. A
            // remainder shorter than the pattern compares as less, so a partial match at the end
            // never counts.
            for (int i = start; i < endIndex; i++ )
            {
                if (Compare(this, i, pattern, 0, pattern.BufferLength, ignorecase) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        public int IndexOf(byte value)
        {
            return IndexOf(value, 0, BufferLength, false);
        }

        public int IndexOf(byte value, bool ignorecase)
        {
            return IndexOf(value, 0, BufferLength, ignorecase);
        }

        public int IndexOf(byte value, int start)
        {
            return IndexOf(value, start, BufferLength - start, false);
        }

        public int IndexOf(byte value, int start, bool ignorecase)
        {
            return IndexOf(value, start, BufferLength - start, ignorecase);
        }

        public int IndexOf(byte value, int start, int count)
        {
            return IndexOf(value, start, count, false);
        }

        /// <summary>
        /// Same range rules as the other full overloads; each byte goes through the byte Compare,
        /// so ignorecase folds only ASCII letters.
        /// </summary>
        public int IndexOf(byte value, int start, int count, bool ignorecase)
        {
            if (start > BufferLength)
                throw new ArgumentOutOfRangeException();
            if (start < 0)
                throw new ArgumentOutOfRangeException();
            if (count < 0 || start > BufferLength - count)
                throw new ArgumentOutOfRangeException();

            int endIndex = start + count;
            for (int i = start; i < endIndex; i++)
            {
                if (Compare(this[i], value, ignorecase) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        public static int Compare(BufferBlock a, BufferBlock b)
        {
            return Compare(a, b, false);
        }

        /// <summary>
        /// Ordinal comparison returning -1, 0 or 1: the same reference or two nulls are equal, and
        /// null sorts before any block.
        /// </summary>
        public static int Compare(BufferBlock a, BufferBlock b, bool ignorecase)
        {
            if (ReferenceEquals(a, b))
                return 0;

            if (a == null)
            {
                if (b == null)
                    return 0;
                return -1;
            }

            if (b == null)
                return 1;

            int count1 = a.BufferLength;
            int count2 = b.BufferLength;

            int count = (count1 > count2) ? count1 : count2;
            byte c1;
            byte c2;
            int result;

            // Each step lowers both remaining counts, so when the shorter side runs out the counts
            // show which side has bytes left: "ab" against "abc" ends at 0 and 1 and returns -1,
            // so a prefix sorts first.
            for (int i = 0; ((i < count) && (count1 > 0) && (count2 > 0)); ++i)
            {
                c1 = a[i];
                c2 = b[i];
                result = Compare(c1, c2, ignorecase);

                if (result != 0)
                {
                    return result;
                }

                --count1;
                --count2;
            }

            if (count1 == count2)
                return 0;
            else if (count1 < count2)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }

        public static int Compare(BufferBlock str1, int s1, BufferBlock str2, int s2, int length)
        {
            return Compare(str1, s1, str2, s2, length, false);
        }

        /// <summary>
        /// Compares at most length bytes of str1 from s1 with str2 from s2, with the same ordering
        /// rules as the whole-block Compare.
        /// </summary>
        public static int Compare(BufferBlock str1, int s1, BufferBlock str2, int s2, int length, bool ignorecase)
        {

            // The same instance at the same offset is equal without any range checks.
            if ((object)str1 == (object)str2 && s1 == s2)
                return 0;

            // A null side is allowed only with a zero length; otherwise
            // ArgumentOutOfRangeException is thrown before the null ordering below.
            if (str1 == null || str2 == null)
            {
                if (length > 0)
                    throw new ArgumentOutOfRangeException();
            }

            if (str1 == null)
            {
                if (str2 == null)
                    return 0;
                return -1;
            }

            if (str2 == null)
                return 1;

            if (s1 > str1.BufferLength || s2 > str2.BufferLength)
                throw new ArgumentOutOfRangeException();

            if (s1 < 0 || s2 < 0 || length < 0)
                throw new ArgumentOutOfRangeException();

            // Each side compares at most length bytes, fewer if its remainder is shorter: "hello"
            // from 3 against "lo" from 0 with length 5 gives 2 and 2 and returns 0, while "hel"
            // from 2 against "lo" gives 1 and 2 and returns -1 after "l" matches.
            int count1 = str1.BufferLength - s1;
            int count2 = str2.BufferLength - s2;

            if (count1 > length)
                count1 = length;
            if (count2 > length)
                count2 = length;

            int count = (count1 > count2) ? count1 : count2;
            byte c1;
            byte c2;
            int result;

            for (int i = 0; ((i < count) && (count1 > 0) && (count2 > 0)); ++i)
            {
                c1 = str1[s1 + i];
                c2 = str2[s2 + i];
                result = Compare(c1, c2, ignorecase);

                if (result != 0)
                {
                    return result;
                }

                --count1;
                --count2;
            }

            if (count1 == count2)
                return 0;
            else if (count1 < count2)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Compares by unsigned byte value. With ignorecase, 'A' to 'Z' (65 to 90) are raised by 32
        /// to lower case first, which also shifts ordering against bytes between them: '_' (95)
        /// sorts above 'A' normally but below it when ignoring case.
        /// </summary>
        private static int Compare(byte c1, byte c2, bool ignorecase)
        {
            if (!ignorecase)
            {
                if (c1 < c2)
                    return -1;
                else if (c1 > c2)
                    return 1;
                else
                    return 0;
            }
            else
            {
                if (c1 >= (byte)'A' && c1 <= (byte)'Z')
                {
                    c1 += 32;
                }

                if (c2 >= (byte)'A' && c2 <= (byte)'Z')
                {
                    c2 += 32;
                }

                if (c1 < c2)
                    return -1;
                else if (c1 > c2)
                    return 1;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Takes the rest of the buffer; startIndex equal to BufferLength gives an empty block.
        /// </summary>
        public BufferBlock Substring(int startIndex)
        {
            return Substring(startIndex, BufferLength - startIndex);
        }

        /// <summary>
        /// startIndex may equal BufferLength and length may be zero, both giving a new empty block;
        /// any non-empty result is a copy, so changing it leaves this block alone.
        /// </summary>
        public BufferBlock Substring(int startIndex, int length)
        {
            if (startIndex < 0 || startIndex > BufferLength)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (length < 0 || length > BufferLength - startIndex)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            if (length == 0)
            {
                return new BufferBlock();
            }

            return new BufferBlock(_data, startIndex, length);
        }
        
        /// <summary>
        /// Returns the internal array itself, not a copy; writes to it change this block, and its
        /// length always equals BufferLength.
        /// </summary>
        public byte[] GetBuffer()
        {
            return _data;
        }

        public byte[] GetBuffer(int startIndex, int length)
        {
            // A negative length passes this check, because BufferLength - length then exceeds
            // BufferLength, and is caught by the length check that follows.
            if (startIndex < 0 || startIndex > BufferLength || startIndex > BufferLength - length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            // Unlike GetBuffer(), the range is copied into a fresh array the caller owns.
            byte[] buffer = new byte[length];
            Buffer.BlockCopy(_data, startIndex, buffer, 0, length);

            return buffer;
        }


        public byte[] Data {
            // Same shared array that GetBuffer() returns.
            get { return _data; }
        }

        public override string ToString()
        {
            // Decodes as UTF-8, the encoding the implicit string conversion uses to build blocks.
            return System.Text.Encoding.UTF8.GetString(_data, 0, _data.Length);
        }

        public string ToString(Encoding encoding)
        {
            // Decodes with the given encoding, which should match the encoding the bytes were made
            // with.
            return encoding.GetString(_data, 0, _data.Length);
        }

        /// <summary>
        /// Shared by every caller; having no bytes, it cannot be changed through SetByte or the
        /// indexer.
        /// </summary>
        public static readonly BufferBlock Empty = new BufferBlock();
        /// <summary>
        /// One CR LF instance shared by every caller; its array is stored by reference, so SetByte
        /// or the indexer setter on it would change it for all of them.
        /// </summary>
        public static readonly BufferBlock CRLF = new BufferBlock(new byte[] { 13, 10 });
    }
}
