/*
 * Wraps a byte array so it can be handled like a string for byte-level text work. It supports
 * splitting on separator bytes, optionally ignoring separators inside double quotes, trimming
 * whitespace or given bytes, searching, ordinal comparison with ASCII-only case folding, slicing
 * and concatenation. Strings convert through UTF-8, and byte arrays are wrapped as they are,
 * without a copy. Slice and the + operator build fresh arrays. Replace and the indexer setter
 * change bytes in place, ToArray and BinaryValue hand out the internal array, and SubRange can
 * return the instance itself, so a result may share storage with its source.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

namespace EASendMail
{
    // ByteArray is a byte array container
    // compatible with String or byte[]
    internal sealed class ByteArray
    {
        /// <summary>
        /// Flags for TrimSpace and TrimChars. BASECAP trims only the start, REALCAP only the end,
        /// and JUSTCAP both ends, because each end is skipped when the flag names the other one.
        /// </summary>
        const int BASECAP = 0;
        const int REALCAP = 1;
        const int JUSTCAP = 2;

        /// <summary>
        /// Backing store. It is never null, because every constructor, Clear and the + operator
        /// assign a non-null array.
        /// </summary>
        byte[] m_array = new byte[0]; /*byte array*/

        // construct
        public ByteArray()
        {
        }

        /// <summary>
        /// A null string gives an empty instance. A non-null string is encoded with Coder, so Coder
        /// must then be non-null.
        /// </summary>
        public ByteArray(String str, System.Text.Encoding Coder)
            : this(str == null ? null : Coder.GetBytes(str)) { }

        /// <summary>
        /// Keeps the caller's array itself, so later writes through either reference show in both.
        /// A null or zero-length array becomes a fresh empty one.
        /// </summary>
        public ByteArray(byte[] data)
        {
            if (data == null || data.Length == 0)
                this.m_array = new byte[0];
            else
                this.m_array = data;
        }

        /// <summary>
        /// Copies count bytes starting at index. Null data or a zero count gives an empty array.
        /// Otherwise an invalid range throws from the allocation or from Buffer.BlockCopy.
        /// </summary>
        public ByteArray(byte[] data, int index, int count)
        {
            if (data == null || count == 0)
            {
                this.m_array = new byte[0];
                return;
            }
            this.m_array = new byte[count];
            Buffer.BlockCopy(data, index, m_array, 0, count);
        }

        public void Clear()
        {
            // Swaps in a new empty array instead of zeroing the old one, so arrays already handed
            // out by ToArray keep their bytes.
            this.m_array = new byte[0];
        }

        /// <summary>
        /// Changes every matching byte in place and returns this instead of a copy. Any array
        /// shared through the byte[] constructor or ToArray sees the change.
        /// </summary>
        public ByteArray Replace(byte oldC, byte newC)
        {
            int i;
            for (i = 0; i < this.m_array.Length; i++)
            {
                if (this.m_array[i] != oldC)
                    continue;
                this.m_array[i] = newC;
            }
            return this;
        }

        public ByteArray[] Split(byte ch, bool removeEmpty)
        {
            return this.SplitNoQuote(new byte[] { ch }, removeEmpty);
        }

        public ByteArray[] Split(byte[] ch, bool removeEmpty)
        {
            return this.SplitNoQuote(ch, removeEmpty);
        }

        public ByteArray[] SplitQuoted(byte ch, bool removeEmpty)
        {
            // 34 is the ASCII double-quote byte, used here as both the opening and the closing
            // quote.
            return this.Split(new byte[] { ch }, 34, 34, removeEmpty);
        }

        public ByteArray[] SplitQuoted(byte[] ch, bool removeEmpty)
        {
            return this.Split(ch, 34, 34, removeEmpty);
        }

        /// <summary>
        /// Linear membership test of c in the set ch, shared by splitting and TrimChars. An empty
        /// set matches nothing.
        /// </summary>
        private static bool IsSplitChar(byte[] ch, byte c)
        {
            for (int i = 0; i < ch.Length; i++)
            {
                if ((ch[i] == c))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Cuts at every byte found in ch. For example, "a,,b" split on ',' gives "a", "" and "b",
        /// or "a" and "b" with removeEmpty. removeEmpty also drops whitespace-only pieces, because
        /// it tests IsBlank. A leading separator yields an empty first piece, but a trailing one
        /// adds no final empty piece. Empty input returns an empty array.
        /// </summary>
        private ByteArray[] SplitNoQuote(byte[] ch, bool removeEmpty)
        {
            int offset = 0;
            byte c;

            List<ByteArray> al = new List<ByteArray>();

            for (int i = 0; i < this.Length; i++)
            {
                c = this[i];
                if (IsSplitChar(ch, c))
                {
                    ByteArray arraytemp;
                    // The bytes between the previous separator and this one, copied by Slice. The
                    // separator itself is excluded.
                    arraytemp = this.Slice(offset, i - offset);
                    if (!(IsBlank(arraytemp) && removeEmpty))
                        al.Add(arraytemp);
                    offset = i + 1;
                }
            }

            // The tail after the last separator is added only when bytes remain. So "a," gives
            // just "a", because offset then equals Length.
            if (offset < this.Length)
            {
                ByteArray lastarray = this.Slice(offset);
                if (!(IsBlank(lastarray) && removeEmpty))
                    al.Add(lastarray);
            }

            return al.ToArray();
        }

        /// <summary>
        /// Like SplitNoQuote, but a separator is ignored while inside quotes, and the quote bytes
        /// stay in the pieces. For example, a "b,c",d split on ',' gives a "b,c" and d. An
        /// unbalanced opening quote keeps the rest of the input in one piece.
        /// </summary>
        private ByteArray[] Split(byte[] ch, byte qStart, byte qEnd, bool removeEmpty)
        {
            int offset = 0;
            byte c;
            bool bInQuote = false;

            List<ByteArray> al = new List<ByteArray>();

            for (int i = 0; i < this.Length; i++)
            {
                c = this[i];
                if (bInQuote == false && IsSplitChar(ch, c))
                {
                    ByteArray arraytemp;
                    arraytemp = this.Slice(offset, i - offset);
                    if (!(IsBlank(arraytemp) && removeEmpty))
                        al.Add(arraytemp);
                    offset = i + 1;
                }
                else
                {
                    // With equal start and end bytes each quote byte toggles the state. With
                    // different bytes, only qStart opens and only qEnd closes, so nesting is not
                    // counted.
                    if (qStart == qEnd)
                    {
                        // quote has same value for start and end
                        if ((bInQuote == false) && c == qStart)
                        {
                            bInQuote = true;
                        }
                        else if (bInQuote && c == qStart)
                        {
                            bInQuote = false;
                        }
                    }
                    else
                    {
                        // quote has different values for start and end
                        if (bInQuote == false)
                        {
                            if (c == qStart)
                            {
                                bInQuote = true;
                            }
                        }
                        else
                        {
                            if (c == qEnd)
                            {
                                bInQuote = false;
                            }
                        }
                    }
                }
            }

            if (offset < this.Length)
            {
                ByteArray lastarray = this.Slice(offset);
                if (!(IsBlank(lastarray) && removeEmpty))
                    al.Add(lastarray);
            }

            return al.ToArray();
        }

        /// <summary>
        /// Moves nStart forward past whitespace and nEnd back past whitespace, then returns the
        /// inclusive range through SubRange. For example, "  ab " with JUSTCAP gives nStart 2 and
        /// nEnd 3, which is "ab". All-whitespace input ends with nStart = Length and nEnd = Length
        /// - 1, a count of 0, so the result is empty.
        /// </summary>
        private ByteArray TrimSpace(int flag)
        {
            int nStart = 0;
            int nEnd = Length - 1;

            if (flag != REALCAP)
            {
                while (nStart < (Length))
                {
                    if (IsSpace((byte)this[nStart]) == false)
                        break;
                    nStart++;
                }
            }

            if (flag != BASECAP)
            {
                nEnd = Length - 1;

                // Stopping at nStart keeps the backward scan from crossing the forward one, so the
                // count passed to SubRange is never negative.
                while (nEnd >= nStart)
                {
                    if (IsSpace((byte)this[nEnd]) == false)
                        break;
                    nEnd--;
                }
            }

            return this.SubRange(nStart, nEnd);
        }

        /// <summary>
        /// Takes the inclusive bounds nStart..nEnd, so 1..3 means three bytes. When nothing was
        /// trimmed it returns this itself, so a trim result may be the same instance. A zero count
        /// gives a new empty instance, and anything else is a copy made by Slice.
        /// </summary>
        private ByteArray SubRange(int nStart, int nEnd)
        {
            int count = nEnd - nStart + 1;
            if (count == Length)
                return this;

            if (count == 0)
                return new ByteArray();

            return this.Slice(nStart, count);
        }

        public ByteArray TrimStart()
        {
            return this.TrimSpace(BASECAP);
        }

        /// <summary>
        /// A null or empty set of bytes falls back to whitespace trimming, as in every TrimStart,
        /// TrimEnd and Trim overload.
        /// </summary>
        public ByteArray TrimStart(ByteArray trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
                return TrimSpace(BASECAP);

            return this.TrimChars(trimChars.ToArray(), BASECAP);
        }

        public ByteArray TrimStart(byte[] trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
                return TrimSpace(BASECAP);

            return this.TrimChars(trimChars, BASECAP);
        }

        public ByteArray TrimEnd()
        {
            return TrimSpace(REALCAP);
        }

        public ByteArray TrimEnd(ByteArray trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
                return TrimSpace(REALCAP);

            return this.TrimChars(trimChars.ToArray(), REALCAP);
        }

        public ByteArray TrimEnd(byte[] trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
                return TrimSpace(REALCAP);

            return this.TrimChars(trimChars, REALCAP);
        }

        public ByteArray TrimQuote()
        {
            // Strips one pair of enclosing double quotes. Length > 1 keeps a lone quote from
            // counting as both ends. For example, "ab" in quotes gives ab, a bare pair of quotes
            // gives empty, and nested quotes lose only the outer layer.
            if (Length > 1 && this[0] == 34 && this[Length - 1] == 34)
                return this.SubRange(1, Length - 2);

            return this;
        }

        public ByteArray Trim()
        {
            return this.TrimSpace(JUSTCAP);
        }

        public ByteArray Trim(ByteArray trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
                return TrimSpace(JUSTCAP);

            return this.TrimChars(trimChars.ToArray(), JUSTCAP);
        }

        public ByteArray Trim(byte[] trimChars)
        {
            if (trimChars == null || trimChars.Length == 0)
                return TrimSpace(JUSTCAP);

            return this.TrimChars(trimChars, JUSTCAP);
        }

        /// <summary>
        /// Same two-ended scan as TrimSpace, but it stops at the first byte not in trimChars
        /// instead of the first non-whitespace byte.
        /// </summary>
        private ByteArray TrimChars(byte[] trimChars, int flag)
        {
            int nStart = 0;
            int nEnd = Length - 1;

            if (flag != REALCAP)
            {
                while (nStart < (Length))
                {
                    if (IsSplitChar(trimChars, (byte)this[nStart]) == false)
                        break;

                    nStart++;
                }
            }

            if (flag != BASECAP)
            {
                nEnd = Length - 1;

                while (nEnd >= nStart)
                {
                    if (IsSplitChar(trimChars, (byte)this[nEnd]) == false)
                        break;
                    nEnd--;
                }
            }

            return this.SubRange(nStart, nEnd);
        }

        /// <summary>
        /// Whitespace here means tab through carriage return (9 to 13) and space (32). The test is
        /// per byte, so multi-byte UTF-8 spaces are not recognised and their bytes never match.
        /// </summary>
        private static bool IsSpace(byte b)
        {
            // 13 - \r
            // 10 - \n
            if (b == 32 || (b <= 13 && b >= 9))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only null or zero length counts here. Whitespace-only content is not empty, unlike
        /// IsBlank.
        /// </summary>
        public static bool IsEmpty(ByteArray content)
        {
            return content == null || content.Length == 0;
        }

        /// <summary>
        /// True for null, for zero length, or when every byte is whitespace in the IsSpace sense.
        /// </summary>
        public static bool IsBlank(ByteArray content)
        {
            if (content == null)
            {
                return true;
            }

            if (content.Length == 0)
                return true;

            for (int i = 0; i < content.Length; i++)
            {
                if (IsSpace(content[i]) == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True only for exactly "\n" or "\r\n". Null, a lone "\r" and any longer content give
        /// false.
        /// </summary>
        public static bool IsCRLFOnly(ByteArray content)
        {
            if (content == null)
            {
                return false;
            }

            if (content.Length == 1 && content[0] == '\n')
            {
                return true;
            }

            if (content.Length == 2)
            {
                if (content[1] == '\n')
                {
                    if (content[0] == '\r')
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static ByteArray Concat(ByteArray a, ByteArray b)
        {
            // Goes through the + operator, so the result is always a new array, even when one side
            // is null or empty.
            return a + b;
        }

        public static ByteArray Concat(ByteArray a, byte[] b)
        {
            // b must be non-null, since b.Length is read before the constructor's null check. The
            // bytes are copied, not wrapped.
            return a + new ByteArray(b, 0, b.Length);
        }

        public static ByteArray Concat(ByteArray a, byte[] data, int index, int count)
        {
            // Copies only data[index..index+count) onto a. Null data or a zero count adds nothing.
            return a + new ByteArray(data, index, count);
        }

        // implicit conversion
        public static implicit operator ByteArray(String value)
        {
            // Strings always convert as UTF-8, and a null string gives an empty instance.
            return new ByteArray(value, Encoding.UTF8);
        }

        public static implicit operator ByteArray(byte[] value)
        {
            // Wraps the array without copying, through the byte[] constructor.
            return new ByteArray(value);
        }

        /// <summary>
        /// If both operands are null, the result is empty. A null operand counts as empty. Both
        /// non-null operands are copied into a new array, so the result shares no storage with
        /// them.
        /// </summary>
        public static ByteArray operator +(ByteArray a, ByteArray b)
        {
            if (a == null && b == null)
                return new ByteArray();
            // A null operand adds zero to the size of the result array.
            byte[] destArray = new byte[(a == null ? 0 : a.Length) + (b == null ? 0 : b.Length)];
            int offset = 0;

            if (a != null)
            {
                if (a.Length > 0)
                {
                    Buffer.BlockCopy(a.m_array, 0, destArray, offset, (int)(a.Length) * 1);
                    offset += a.Length;
                }
            }

            if (b != null)
            {
                if (b.Length > 0)
                    Buffer.BlockCopy(b.m_array, 0, destArray, offset, (int)(b.Length) * 1);
            }

            ByteArray c = new ByteArray();
            c.m_array = destArray;
            return c;
        }

        /// <summary>
        /// No bounds checks of its own, so a bad index throws from the array. The setter writes
        /// into storage that may be shared.
        /// </summary>
        public byte this[int index]
        {
            get { return this.m_array[index]; }
            set { this.m_array[index] = value; }
        }

        public int Length
        {
            get { return m_array.Length; }
        }


        /// <summary>
        /// Finds the first byte that equals any byte of patArray, not patArray as a sequence. For
        /// example, "abc" with {'c','b'} returns 1.
        /// </summary>
        public int IndexOf(byte[] patArray)
        {
            return this.IndexOf(patArray, 0, this.Length);
        }

        public int IndexOf(byte[] patArray, int start)
        {
            return this.IndexOf(patArray, start, this.Length - start);
        }

        public int IndexOf(byte[] patArray, int start, int length)
        {
            if (patArray == null)
            {
                throw new ArgumentNullException();
            }

            // An empty set matches nothing, so -1 comes back before any range check.
            if (patArray.Length == 0)
            {
                return -1;
            }

            if (start > Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (start < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Written as start > Length - length instead of start + length > Length, so large
            // values cannot overflow.
            if (length < 0 || start > Length - length)
            {
                throw new ArgumentOutOfRangeException();
            }

            byte p;
            int el, x;

            int end = start + length;
            // For each position the inner loop tests the byte against every member of patArray.
            // Reaching x == el means no member matched.
            for (int i = start; i < end; i++)
            {
                p = this[i];
                x = 0;
                el = patArray.Length;
                while (x < el)
                {
                    if (patArray[x] == p)
                        break;
                    x++;
                }

                if (x < el)
                {
                    return i;
                }
            }

            return -1;
        }


        public int IndexOf(ByteArray value)
        {
            return this.IndexOf(value, 0, Length, false);
        }

        public int IndexOf(ByteArray value, bool ignoreCase)
        {
            return this.IndexOf(value, 0, Length, ignoreCase);
        }

        public int IndexOf(ByteArray value, int start)
        {
            return this.IndexOf(value, start, Length - start, false);
        }

        public int IndexOf(ByteArray value, int start, bool ignoreCase)
        {
            return this.IndexOf(value, start, Length - start, ignoreCase);
        }

        public int IndexOf(ByteArray value, int start, int length)
        {
            return this.IndexOf(value, start, length, false);
        }

        /// <summary>
        /// Sequence search. Each start position in [start, start + length) is tried with a ranged
        /// Compare of value.Length bytes. Only the start is limited to the window, so a match may
        /// extend past start + length up to Length. A match that would run past Length fails,
        /// because Compare clips the span to the remaining bytes.
        /// </summary>
        public int IndexOf(ByteArray value, int start, int length, bool ignoreCase)
        {
            if (value == null)
            {
                throw new ArgumentNullException();
            }

            if (start > Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            // An empty instance gives 0 for an empty value and -1 otherwise.
            if (Length == 0)
            {
                if (value.Length == 0)
                {
                    return 0;
                }
                return -1;
            }

            if (start < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (length < 0 || start > Length - length)
            {
                throw new ArgumentOutOfRangeException();
            }

            int end = start + length;

            // An empty value matches at start when the window ends before the last byte. Otherwise
            // the loop finds it at start whenever the window is non-empty, since a zero-length
            // Compare returns 0.
            if (value.Length == 0 && end < Length)
            {
                return start;
            }

            for (int p = start; p < end; p++)
            {
                if (Compare(this, p, value, 0, value.Length, ignoreCase) == 0)
                {
                    return p;
                }
            }

            return -1;
        }

        public int IndexOf(byte ch)
        {
            return this.IndexOf(ch, 0, Length, false);
        }

        public int IndexOf(byte ch, bool ignoreCase)
        {
            return this.IndexOf(ch, 0, Length, ignoreCase);
        }

        public int IndexOf(byte ch, int start)
        {
            return this.IndexOf(ch, start, Length - start, false);
        }

        public int IndexOf(byte ch, int start, bool ignoreCase)
        {
            return this.IndexOf(ch, start, Length - start, ignoreCase);
        }

        public int IndexOf(byte ch, int start, int length)
        {
            return this.IndexOf(ch, start, length, false);
        }

        /// <summary>
        /// Single-byte search through EqualsHelper, so ignoreCase folds only ASCII A to Z.
        /// </summary>
        public int IndexOf(byte ch, int start, int length, bool ignoreCase)
        {
            if (start > Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (start < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (length < 0 || start > Length - length)
            {
                throw new ArgumentOutOfRangeException();
            }

            int end = start + length;

            for (int p = start; p < end; p++)
            {
                if (EqualsHelper(this[p], ch, ignoreCase) == 0)
                {
                    return p;
                }
            }

            return -1;
        }


        public static int Compare(ByteArray strA, ByteArray strB)
        {
            return ByteArray.Compare(strA, strB, false);
        }

        /// <summary>
        /// Ordinal byte comparison returning only -1, 0 or 1. Null sorts before any non-null value.
        /// The loop stops when either counter reaches 0, so only the shorter length is compared,
        /// and then the shorter one is smaller. For example, "ab" against "abc" ends with 0 and 1
        /// left, giving -1.
        /// </summary>
        public static int Compare(ByteArray strA, ByteArray strB, bool ignoreCase)
        {
            if (object.ReferenceEquals(strA, strB))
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

            int numberOfFields = lengthA > lengthB ? lengthA : lengthB;

            byte a;
            byte b;
            int result;
            for (int x = 0; (x < numberOfFields) && (lengthA > 0) && (lengthB > 0); x++)
            {
                a = strA[x];
                b = strB[x];
                result = EqualsHelper(a, b, ignoreCase);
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

        public static int Compare(ByteArray strA, int indexA, ByteArray strB, int indexB, int length)
        {
            return ByteArray.Compare(strA, indexA, strB, indexB, length, false);
        }

        /// <summary>
        /// Compares up to length bytes from each index, with each span clipped to its own remaining
        /// bytes. For example, "abc" at 1 against "bcd" at 0 for 3 bytes gives spans of 2 and 3,
        /// matches b and c, and returns -1. The same instance at the same index gives 0 without any
        /// range check. A null side with a positive length throws, and an index may equal Length.
        /// </summary>
        public static int Compare(ByteArray strA, int indexA, ByteArray strB, int indexB, int length, bool ignoreCase)
        {
            if (object.ReferenceEquals(strA, strB) && indexA == indexB)
                return 0;
            if (strA == null || strB == null)
            {
                if (length > 0)
                    throw new ArgumentOutOfRangeException();
            }

            if (strA == null)
            {
                if (strB == null)
                    return 0;
                return -1;
            }

            if (strB == null)
                return 1;

            if (indexA > strA.Length || indexB > strB.Length || indexA < 0 || indexB < 0 || length < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            int lengthA = length;
            if (strA.Length - indexA < lengthA)
                lengthA = strA.Length - indexA;

            int lengthB = length;
            if (strB.Length - indexB < lengthB)
                lengthB = strB.Length - indexB;

            int x = 0;

            byte a;
            byte b;
            int result;

            while (x < length && lengthA > 0 && lengthB > 0)
            {
                a = strA[x + indexA];
                b = strB[x + indexB];

                result = EqualsHelper(a, b, ignoreCase);
                if (result != 0)
                {
                    return result;
                }

                x++;

                lengthA = lengthA - 1;
                lengthB = lengthB - 1;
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

        // compare helper function.
        private static int EqualsHelper(byte a, byte b, bool ignoreCase)
        {
            // Adding 32 maps ASCII 'A' to 'Z' (65 to 90) onto 'a' to 'z'. Other bytes, including
            // non-ASCII ones, compare unchanged as unsigned values.
            if (ignoreCase)
            {
                if (a >= 65 && a <= 90)
                    a += 32;
                if (b >= 65 && b <= 90)
                    b += 32;
            }

            if (a == b)
                return 0;
            else if (a < b)
                return -1;
            else
                return 1;
        }


        public ByteArray Slice(int startIndex)
        {
            return Slice(startIndex, Length - startIndex);
        }

        /// <summary>
        /// Always copies through the three-argument constructor, except for a zero count, which
        /// gives a new empty instance. The start + count bound is tested as startIndex &gt; Length
        /// - count so it cannot overflow.
        /// </summary>
        public ByteArray Slice(int startIndex, int count)
        {
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            if (startIndex > Length - count)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            if (count == 0)
            {
                return new ByteArray();
            }

            return new ByteArray(m_array, startIndex, count);
        }

        public byte[] ToArray()
        {
            // Returns the internal array itself, not a copy, so writes to it change this instance.
            return m_array;
        }

        /// <summary>
        /// Always allocates and copies, so the result never shares storage with this instance. A
        /// zero count gives a zero-length array.
        /// </summary>
        public byte[] SliceToArray(int startIndex, int count)
        {
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (startIndex > Length - count)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            byte[] ret = new byte[count];
            Buffer.BlockCopy(m_array, startIndex, ret, 0, count);
            return ret;
        }

        public byte[] BinaryValue
        {
            // Same array as ToArray, exposed as a property, with the same sharing.
            get
            {
                return m_array;
            }
        }

        public override string ToString()
        {
            // Decodes the whole buffer as UTF-8.
            return Encoding.UTF8.GetString(m_array, 0, m_array.Length);
        }

        public string ToString(Encoding encoding)
        {
            return encoding.GetString(m_array, 0, m_array.Length);
        }


        //the static empty and crlf instances
        public static readonly ByteArray Empty = new ByteArray();
        /// <summary>
        /// eof holds the CR LF bytes 13 and 10. Empty and eof are shared static instances whose
        /// arrays stay reachable through Replace, the indexer setter and ToArray, so callers must
        /// not modify them.
        /// </summary>
        public static readonly ByteArray eof = new ByteArray(new byte[] { 13, 10 });

    }
}
