/*
 * Wraps a byte array with a movable cursor so text can be scanned without copying it. The find
 * helpers return new pointers into the same array, while ++, -- and + move the pointer they are
 * applied to. The compare, search and blank-line helpers clone their inputs first, so the caller's
 * position stays where it was. Patterns given as strings become bytes through Encoding.Default.
 * Reading exactly at the end yields 0, and the compare loops use that as an end marker.
 */
using System;
using System.Text;

namespace EASendMail
{
    internal sealed class BytePointer
    {
        /// <summary>
        /// The buffer, shared by reference with every pointer made by Clone, Offset or a find
        /// method, so SetCurrent writes are seen by all of them.
        /// </summary>
        internal byte[] data;
        /// <summary>
        /// Cursor into data, never clamped by the operators, so it can move past either end.
        /// </summary>
        internal int index;

        /// <summary>
        /// Leaves data null; IsNull is the only member that can be used before data is set.
        /// </summary>
        public BytePointer()
        { }

        public byte[] Bytes => data;

        public static implicit operator BytePointer(byte[] buffer)
        {
            return new BytePointer
            {
                data = buffer
            };
        }

        /// <summary>
        /// Converts the string to bytes with Encoding.Default and starts at index 0.
        /// </summary>
        public static implicit operator BytePointer(string buffer)
        {
            return new BytePointer
            {
                data = Encoding.Default.GetBytes(buffer)
            };
        }

        public bool IsEnd => index >= data.Length;

        public bool HasMore => index < data.Length;

        public int Position => index;

        /// <summary>
        /// Gives 0 only when index equals data.Length exactly; the compare methods depend on this
        /// to stop at the end.
        /// </summary>
        public byte Current => index == data.Length
                                    ? (byte) 0
                                    : data[index];


        /// <summary>
        /// Lowercases only ASCII A–Z (65–90) by adding 32, so 'Q' (81) becomes 'q' (113); other
        /// bytes pass through unchanged.
        /// </summary>
        public byte CurrentLower
        {
            get
            {
                if (index == data.Length)
                    return 0;
                byte num = data[index];
                if (num >= 65 && num <= 90)
                    num += 32;
                return num;
            }
        }

        public bool IsNull()
        {
            return data == null;
        }

        /// <summary>
        /// Arrays compare by reference here, so ordering two pointers over different buffers throws
        /// even if their contents match.
        /// </summary>
        public static bool operator >(BytePointer p1, BytePointer p2)
        {
            if (!p1.data.Equals(p2.data))
                throw new ArgumentException();
            return p1.index > p2.index;
        }

        public static bool operator >=(BytePointer p1, BytePointer p2)
        {
            if (!p1.data.Equals(p2.data))
                throw new ArgumentException();
            return p1.index >= p2.index;
        }

        public static bool operator <(BytePointer p1, BytePointer p2)
        {
            if (!p1.data.Equals(p2.data))
                throw new ArgumentException();
            return p1.index < p2.index;
        }

        public static bool operator <=(BytePointer p1, BytePointer p2)
        {
            if (!p1.data.Equals(p2.data))
                throw new ArgumentException();
            return p1.index <= p2.index;
        }

        /// <summary>
        /// Clamps count to the bytes left and copies them without moving index, e.g. 10 requested
        /// with 4 remaining gives 4 bytes.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            if (count > data.Length - index)
                count = data.Length - index;
            var numArray = new byte[count];
            Buffer.BlockCopy(data, index, numArray, 0, count);
            return numArray;
        }

        public byte[] GetRemainingBytes()
        {
            var length = data.Length - index;
            var numArray = new byte[length];
            Buffer.BlockCopy(data, index, numArray, 0, length);
            return numArray;
        }

        public byte Peek() => index == data.Length ? (byte) 0 : data[index];

        /// <summary>
        /// Yields 0 only when index + offset lands exactly on data.Length.
        /// </summary>
        public byte PeekAt(int offset) => index + offset == data.Length
                                                 ? (byte) 0
                                                 : data[index + offset];

        /// <summary>
        /// Mutates and returns the same instance, so every variable holding this pointer moves too;
        /// this is why the helpers below Clone before stepping.
        /// </summary>
        public static BytePointer operator ++(BytePointer ptr)
        {
            ptr.index++;
            return ptr;
        }

        public static BytePointer operator +(BytePointer ptr, int offset)
        {
            ptr.index += offset;
            return ptr;
        }

        public static BytePointer operator --(BytePointer ptr)
        {
            ptr.index--;
            return ptr;
        }

        /// <summary>
        /// Gives the distance between two positions; unlike the ordering operators it does not
        /// check that both share one buffer.
        /// </summary>
        public static int operator -(BytePointer p1, BytePointer p2)
        {
            return p1.index - p2.index;
        }

        /// <summary>
        /// Returns a separate pointer on the same array, leaving this one unmoved, unlike operator
        /// +.
        /// </summary>
        public BytePointer Offset(int offset) => new BytePointer
        {
            data = data,
            index = index + offset
        };

        public BytePointer Clone() => new BytePointer
        {
            data = data,
            index = index
        };

        public int Remaining => data.Length - index;

        public BytePointer FindChar(char value) => Find(Convert.ToByte(value));

        public BytePointer FindLastChar(char value) => FindLast(Convert.ToByte(value));

        /// <summary>
        /// Scans backward from the last byte and stops at the current index, so nothing before the
        /// cursor is searched; null means not found.
        /// </summary>
        public BytePointer FindLast(byte value)
        {
            for (var i = data.Length - 1; i >= index; --i)
            {
                if (data[i] == value)
                    return new BytePointer
                    {
                        data = data,
                        index = i
                    };
            }

            return null;
        }

        public BytePointer Find(byte value)
        {
            var length = data.Length;
            for (var i = index; i < length; ++i)
            {
                if (data[i] == value)
                    return new BytePointer
                    {
                        data = data,
                        index = i
                    };
            }

            return null;
        }

        /// <summary>
        /// Returns the first position at or after the cursor whose byte equals any entry of values,
        /// checking each candidate byte against the whole set.
        /// </summary>
        public BytePointer FindAny(byte[] values)
        {
            var length1 = values.Length;
            var length2 = data.Length;
            for (var i = index; i < length2; ++i)
            {
                var num = data[i];
                for (var j = 0; j < length1; ++j)
                {
                    if (num == values[j])
                        return new BytePointer
                        {
                            data = data,
                            index = i
                        };
                }
            }

            return null;
        }

        public BytePointer FindAny(string values) => FindAny(Encoding.Default.GetBytes(values));

        /// <summary>
        /// Finds the next byte from the set returned by that call, then steps past it, taking CR
        /// followed by LF as one break, and returns the start of the following line.
        /// </summary>
        public BytePointer NextLine()
        {
            var ptr = FindAny(xwdievd.zyxyxwot(30852));
            if (ptr == null)
                return null;
            if (ptr.Current == 13)
            {
                ++ptr;
                if (ptr.Current == 10)
                    ++ptr;
            }
            else
                ++ptr;

            return ptr;
        }

        public BytePointer FindLineBreak() => FindAny(xwdievd.zyxyxwot(30812));

        /// <summary>
        /// Repeats find-break-then-skip until the next line begins with CR or LF, returning a
        /// pointer at that empty line's break; null if the data ends first.
        /// </summary>
        public BytePointer FindEmptyLine()
        {
            var ptr = Clone();
            do
            {
                ptr = ptr.FindLineBreak();
                if (ptr == null)
                    return null;
                if (ptr.Current == 13)
                {
                    ++ptr;
                    if (ptr.Current == 10)
                        ++ptr;
                }
                else
                    ++ptr;
            } while (ptr.Current != 13 && ptr.Current != 10);

            return ptr;
        }

        /// <summary>
        /// For "A: b\r\n\r\nbody" from 0: the break at 4 is skipped to 6, which is CR, so the loop
        /// stops; the final step skips 6 and 7 and returns 8, the 'b' of body.
        /// </summary>
        public BytePointer SkipPastEmptyLine()
        {
            var ptr = Clone();
            do
            {
                ptr = ptr.FindLineBreak();
                if (ptr == null)
                    return null;
                if (ptr.Current == 13)
                {
                    ++ptr;
                    if (ptr.Current == 10)
                        ++ptr;
                }
                else
                    ++ptr;
            } while (ptr.Current != 13 && ptr.Current != 10);

            if (ptr.Current == 13)
            {
                ++ptr;
                if (ptr.Current == 10)
                    ++ptr;
            }
            else
            {
                ++ptr;
            }

            return ptr;
        }

        /// <summary>
        /// Keeps a clone of each break before skipping it, so on "A: b\r\n\r\nbody" it returns
        /// index 4, the end of the last line before the empty one.
        /// </summary>
        public BytePointer FindLineEndBeforeEmptyLine()
        {
            var ptr = Clone();
            BytePointer lineEnd;
            do
            {
                ptr = ptr.FindLineBreak();
                if (ptr == null)
                    return null;
                lineEnd = ptr.Clone();
                if (ptr.Current == 13)
                {
                    ++ptr;
                    if (ptr.Current == 10)
                        ++ptr;
                }
                else
                    ++ptr;
            } while (ptr.Current != 13 && ptr.Current != 10);

            return lineEnd;
        }

        public static int Compare(BytePointer source, string text)
        {
            BytePointer pattern = Encoding.Default.GetBytes(text);
            return Compare(source, pattern);
        }

        /// <summary>
        /// Returns 0 when equal, 1 when left is smaller and -1 when larger, so "abc" vs "abd" gives
        /// 1 (99 &lt;= 100) and "ab" vs "abc" gives 1.
        /// </summary>
        public static int Compare(BytePointer left, BytePointer right)
        {
            var ptr1 = left.Clone();
            var ptr2 = right.Clone();
            // Stops at the first differing byte or when left runs out; the 0 read at the end lets
            // a shorter right side show up as a difference.
            while (ptr1.Current == ptr2.Current && ptr1.HasMore)
            {
                ++ptr1;
                ++ptr2;
            }

            if (ptr1.Current == ptr2.Current && ptr1.IsEnd)
                return 0;
            if (ptr1.HasMore && ptr2.IsEnd)
                return -1;
            if (ptr2.HasMore && ptr1.IsEnd)
                return 1;
            return ptr1.Current <= ptr2.Current ? 1 : -1;
        }

        public static int CompareIgnoreCase(BytePointer source, string text)
        {
            BytePointer pattern = Encoding.Default.GetBytes(text);
            return CompareIgnoreCase(source, pattern);
        }

        /// <summary>
        /// Same result rule as Compare, but bytes are matched through CurrentLower, so only ASCII
        /// letters fold.
        /// </summary>
        public static int CompareIgnoreCase(BytePointer left, BytePointer right)
        {
            var ptr1 = left.Clone();
            var ptr2 = right.Clone();
            while (ptr1.CurrentLower == ptr2.CurrentLower && ptr1.HasMore)
            {
                ++ptr1;
                ++ptr2;
            }

            if (ptr1.CurrentLower == ptr2.CurrentLower && ptr1.IsEnd)
                return 0;
            if (ptr1.HasMore && ptr2.IsEnd)
                return -1;
            if (ptr2.HasMore && ptr1.IsEnd)
                return 1;
            return ptr1.CurrentLower <= ptr2.CurrentLower ? 1 : -1;
        }

        public static int CompareN(BytePointer source, string text, int count)
        {
            BytePointer pattern = Encoding.Default.GetBytes(text);
            return CompareN(source, pattern, count);
        }

        /// <summary>
        /// Compares at most count bytes; matched counts bytes found equal, starting at 1 for the
        /// first byte checked.
        /// </summary>
        public static int CompareN(BytePointer left, BytePointer right, int count)
        {
            var ptr1 = left.Clone();
            var ptr2 = right.Clone();
            var matched = 1;
            while (ptr1.Current == ptr2.Current && ptr1.HasMore && matched < count)
            {
                ++ptr1;
                ++ptr2;
                ++matched;
            }

            // "abcX" vs "abcY" with count 3: the loop stops at matched 3 on 'c' == 'c', so this
            // returns 0.
            if (ptr1.Current == ptr2.Current && matched == count)
                return 0;
            // Two equal inputs shorter than count still match: "ab" vs "ab" with count 5 ends with
            // both at end and matched 3.
            if (ptr1.IsEnd && ptr2.IsEnd && matched > 1)
                return 0;
            if (ptr1.HasMore && ptr2.IsEnd)
                return -1;
            if (ptr2.HasMore && ptr1.IsEnd)
                return 1;
            return ptr1.Current <= ptr2.Current ? 1 : -1;
        }

        public static int CompareNIgnoreCase(BytePointer source, string text, int count)
        {
            BytePointer pattern = Encoding.Default.GetBytes(text);
            return CompareNIgnoreCase(source, pattern, count);
        }

        /// <summary>
        /// Tries every start from the cursor onward with CompareN over the full pattern length and
        /// returns the first match position or null.
        /// </summary>
        public static BytePointer Search(BytePointer source, string text)
        {
            BytePointer pattern = Encoding.Default.GetBytes(text);
            var ptr = source.Clone();
            while (!ptr.IsEnd)
            {
                if (CompareN(ptr, pattern, pattern.Remaining) == 0)
                    return ptr;
                ++ptr;
            }

            return null;
        }

        public static int CompareNIgnoreCase(BytePointer left, BytePointer right, int count)
        {
            var ptr1 = left.Clone();
            var ptr2 = right.Clone();
            var matched = 1;
            while (ptr1.CurrentLower == ptr2.CurrentLower && ptr1.HasMore && matched < count)
            {
                ++ptr1;
                ++ptr2;
                ++matched;
            }

            if (ptr1.CurrentLower == ptr2.CurrentLower && matched == count)
                return 0;
            if (ptr1.IsEnd && ptr2.IsEnd && matched > 1)
                return 0;
            if (ptr1.HasMore && ptr2.IsEnd)
                return -1;
            if (ptr2.HasMore && ptr1.IsEnd)
                return 1;
            return ptr1.CurrentLower <= ptr2.CurrentLower ? 1 : -1;
        }

        /// <summary>
        /// Decodes from the cursor to the end with Encoding.Default, leaving index unchanged.
        /// </summary>
        public override string ToString() => Encoding.Default.GetString(data, index, Remaining);

        /// <summary>
        /// Writes into the shared array, so every pointer on the same buffer sees the new byte.
        /// </summary>
        internal void SetCurrent(byte value)
        {
            data[index] = value;
        }

        /// <summary>
        /// Clamps count like ReadBytes and does not advance the cursor.
        /// </summary>
        public string GetString(int count)
        {
            if (data.Length - index < count)
                count = data.Length - index;
            return Encoding.Default.GetString(data, index, count);
        }
    }
}
