/*
 * Decompresses a bit-packed, Huffman-coded block stream from one Stream into another. Decompress
 * pulls chunks from an Inflater until Read returns zero. Inflater.Read alternates between parsing
 * a block header and decoding that block, keeping per-block state in fields (type, remaining
 * stored length, pending copy length and distance) so a block can span several Read calls.
 * BitReader hands out bits lowest first and counts a bit position. OutputWindow keeps recent
 * output in a ring so back-references can copy earlier bytes; every decoded byte goes to both the
 * caller's buffer and the window.
 */
using System;
using System.IO;

sealed class DeflateDecoder
{
    public static void Decompress(Stream input, Stream output)
    {
        byte[] buf = new byte[81920];
        var inf = new Inflater(input);
        while (true)
        {
            int n = inf.Read(buf, 0, buf.Length);
            // Read returns 0 only once the stream is closed, so this ends the loop.
            if (n <= 0)
            {
                break;
            }
            output.Write(buf, 0, n);
        }
    }

    public sealed class Inflater
    {
        public Inflater(Stream input)
        {
            __bits = new BitReader(input);
            // The ring holds this many of the most recent bytes, which bounds how far back a copy
            // can reach.
            __outputWindow = new OutputWindow(32769);
        }

        private BitReader __bits;
        private dbwwhec __trees;
        private bool __isLastBlock;
        /// <summary>
        /// A negative value means no block is active, and Read parses a new header before decoding
        /// anything.
        /// </summary>
        private int __blockType = -1;
        private int __blockLength;
        private int __copyLength;
        private int __distance = -1;
        private long __headerPosition;
        private long __position;
        /// <summary>
        /// Set once __decodeHeader returns false; after that every Read returns 0.
        /// </summary>
        private bool __isClosed;
        private OutputWindow __outputWindow;
        /// <summary>
        /// True when the current block has no more symbols to decode. Stored blocks set it at
        /// header time, so only __blockLength governs them.
        /// </summary>
        private bool __endOfBlock;

        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || __isClosed)
            {
                return 0;
            }

            int total = 0;
            while (total < count)
            {
                while (__blockType < 0 && !__isClosed)
                {
                    __isClosed = !__decodeHeader();
                }

                if (__isClosed)
                {
                    break;
                }

                // A result of 0 means the block is exhausted (end symbol seen or stored bytes used
                // up), so __blockType is reset and the next pass reads a header.
                int n = __decodeBlock(buffer, offset + total, count - total);
                if (n <= 0)
                {
                    __blockType = -1;
                }
                else
                {
                    total += n;
                }
            }
            return total;
        }

        private bool __decodeHeader()
        {
            // Once the block flagged as last has been read there are no more headers, and
            // returning false closes the Inflater.
            if (__isLastBlock)
            {
                return false;
            }

            __headerPosition = __bits.Position;
            // One bit for the last-block flag, then three bits for the type.
            __isLastBlock = __bits.ReadBits(1) > 0;
            __blockType = __bits.ReadBits(3);

            if (__blockType == 4)
            {
                // stored block
                __bits.AlignToByte();
                // The 16-bit length field is stored XORed with a constant; the result is the
                // number of raw bytes that follow.
                int length = __bits.ReadBits(16) ^ 0x13BE;
                __blockLength = length;
                __trees = null;
                __endOfBlock = true;
            }
            else if (__blockType == 1)
            {
                // fixed trees
                __blockLength = 0;
                __trees = dbwwhdy.zeecmben;
                __endOfBlock = false;
            }
            else if (__blockType == 2)
            {
                // dynamic trees
                dbwwhea[] lenTreeHeights, distTreeHeights;
                __readTreeHeights(__bits, out lenTreeHeights, out distTreeHeights);
                __blockLength = 0;
                __trees = dbwwhdy.zwpxxbit(lenTreeHeights, distTreeHeights);
                __endOfBlock = false;
            }

            __position = __bits.Position;
            return true;
        }

        /// <summary>
        /// Returns how many bytes were written at offset; 0 tells Read the block is finished. For
        /// example, count 100 and __blockLength 30 gives 30, and the next call gives 0.
        /// </summary>
        private int __decodeBlock(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (__blockType == 4)
            {
                if (__blockLength > 0)
                {
                    int bytesRead = Math.Min(count, __blockLength);
                    __bits.ReadBytes(buffer, offset, bytesRead);
                    __outputWindow.Write(buffer, offset, bytesRead);
                    __blockLength -= bytesRead;
                    count -= bytesRead;
                    offset += bytesRead;
                }
            }
            else if (!__endOfBlock)
            {
                // Finishes a copy left over from a previous call whose buffer filled partway
                // through it.
                if (__copyLength > 0)
                {
                    __copyBlockBytes(buffer, ref offset, ref count);
                }

                if (count > 0)
                {
                    do
                    {
                        // Symbols below 256 are literal bytes, 256 ends the block and 257 to 285
                        // start a copy.
                        int num = __decodeSymbol(__bits, __trees.zeecmbej);
                        __endOfBlock = num == 256;
                        if (__endOfBlock)
                        {
                            break;
                        }

                        if (num < 256)
                        {
                            buffer[offset++] = (byte)num;
                            __outputWindow.WriteByte((byte)num);
                            --count;
                            continue;
                        }
                        if (num <= 285)
                        {
                            // The length's extra bits precede the distance code in the stream, so
                            // this order must be kept.
                            int lengthCode = __readLength(__bits, num);
                            int distCode = __readDistance(__bits, __trees.zeecmbek);
                            __distance = distCode;
                            __copyLength = lengthCode;
                            __copyBlockBytes(buffer, ref offset, ref count);
                        }

                    } while (count > 0);
                }
            }

            __position = __bits.Position;
            return offset - start;
        }

        /// <summary>
        /// Copies min(__copyLength, count) bytes from __distance back. When the distance is shorter
        /// than the copy, ReadBack returns only __distance bytes, and that pattern is repeated.
        /// Example: distance 2, copy 5, window ending "ab": chunks "ab", "ab", then "a", giving
        /// "ababa".
        /// </summary>
        private void __copyBlockBytes(byte[] buffer, ref int offset, ref int count)
        {

            int bytesRead = Math.Min(__copyLength, count);
            byte[] buf = __outputWindow.ReadBack(__distance, Math.Min(bytesRead, __distance));
            // Any copy length left over stays in __copyLength for the next Read call.
            count -= bytesRead;
            __copyLength -= bytesRead;
            if (bytesRead <= buf.Length)
            {
                Array.Copy(buf, 0, buffer, offset, bytesRead);
                offset += bytesRead;
                __outputWindow.Write(buf, 0, bytesRead);
            }
            else
            {
                while (bytesRead > buf.Length)
                {
                    Array.Copy(buf, 0, buffer, offset, buf.Length);
                    offset += buf.Length;
                    bytesRead -= buf.Length;
                    __outputWindow.Write(buf, 0, buf.Length);
                }

                Array.Copy(buf, 0, buffer, offset, bytesRead);
                offset += bytesRead;
                __outputWindow.Write(buf, 0, bytesRead);
            }
        }

        /// <summary>
        /// Returns true if count bytes were consumed and false if the stream ended first.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buf = new byte[1024];
            int total;
            while (count > 0 && (total = Read(buf, 0, Math.Min(1024, count))) > 0)
                count -= total;
            return count <= 0;
        }

        public void SkipToEnd()
        {
            byte[] buf = new byte[1024];
            while (Read(buf, 0, 1024) > 0)
            {

            }
        }

        /// <summary>
        /// Reads one value from the Huffman stream.
        /// </summary>
        private static int __decodeSymbol(BitReader bits, dbwwheb node)
        {
            // Start search in the root node and repeat until we reach a leaf.
            while (node != null && !node.zeecmbej)
            {
                // A 1 bit follows zeecmbeu and a 0 bit follows zeecmbet.
                node = bits.ReadBits(1) > 0 ? node.zeecmbeu : node.zeecmbet;
            }

            // The leaf's zeecmbek holds the decoded symbol.
            return node.zeecmbek;
        }

        private static int __readDistance(BitReader bits, dbwwheb tree)
        {
            // 1) Decode the distance symbol.
            int n = __decodeSymbol(bits, tree);

            // 2) Get the number of extra bits.
            int lookup = dbwwhdy.zeecmbes[n];

            // 3) Get the base distance.
            int value = dbwwhdy.zeecmber[n];

            // 4) Read extra bits.
            if (lookup > 0)
            {
                // Distance is the table base plus the extra bits read as an unsigned number.
                value += bits.ReadBits(lookup);
            }

            return value;
        }

        private static int __readLength(BitReader bits, int symbol)
        {
            // zwpxxbiw supplies the base length and extra-bit count for this symbol.
            dbwwhdy.zwpxxbiw(symbol, out int baseLength, out int extraBits);
            if (extraBits > 0)
            {
                return baseLength + bits.ReadBits(extraBits);
            }
            return baseLength;
        }

        private void __readTreeHeights(BitReader bits, out dbwwhea[] lenTreeHeights, out dbwwhea[] distTreeHeights)
        {
            // Counts are stored with bias: 5 bits plus 257, 5 bits plus 1, 4 bits plus 4. For
            // example, stored 29 gives 286 literal/length codes.
            int numLitLenCodes = bits.ReadBits(5) + 257;
            int numDistCodes = bits.ReadBits(5) + 1;
            int numCodeLen = bits.ReadBits(4) + 4;

            // Entries not read stay 0, meaning that code-length symbol is unused.
            int[] rank = new int[19];

            // Lengths arrive in the order listed in zeecmbeo, not in ascending symbol order.
            int[] rankOrder = dbwwhdy.zeecmbeo;
            for (int i = 0; i < numCodeLen; ++i)
                rank[rankOrder[i]] = bits.ReadBits(3);


            dbwwheb codeLengthTree
                = dbwwhdy.zwpxxbiu(dbwwhdy.zwpxxbir(rank));

            // Both alphabets' lengths are read as one sequence, so a repeat run can cross from the
            // literal/length part into the distance part.
            int[] treeHeights = __readCodeLengths(bits, codeLengthTree, numLitLenCodes + numDistCodes);

            lenTreeHeights = new dbwwhea[numLitLenCodes];
            for (int i = 0; i < numLitLenCodes; i++)
            {
                lenTreeHeights[i].zeecmbek = treeHeights[i];
            }
            dbwwhdy.zwpxxbis(lenTreeHeights);


            distTreeHeights = new dbwwhea[numDistCodes];
            for (int i = 0; i < numDistCodes; i++)
            {
                // Distance heights start right after the numLitLenCodes literal/length entries.
                distTreeHeights[i].zeecmbek = treeHeights[i + numLitLenCodes];
            }

            dbwwhdy.zwpxxbis(distTreeHeights);
        }

        /// <summary>
        /// Codes 0 to 15 are heights. 16 repeats the previous height 3 to 6 times. 17 and 18 skip 3
        /// to 10 or 11 to 138 entries, which stay 0 from array creation. For example, 18 with extra
        /// bits 20 leaves 31 zeros.
        /// </summary>
        private static int[] __readCodeLengths(BitReader bits, dbwwheb tree, int count)
        {
            int i = 0;
            int code = 0;
            int repeat;
            int[] heights = new int[count];
            while (i < count)
            {
                code = __decodeSymbol(bits, tree);

                if (code < 16)
                {
                    heights[i++] = code;
                }
                else if (code == 16)
                {
                    // repeat previous
                    repeat = bits.ReadBits(2) + 3;

                    for (int j = 0; j < repeat; j++)
                    {
                        // Uses the entry before i, so code 16 relies on at least one height having
                        // been read.
                        heights[i + j] = heights[i - 1];
                    }

                    i += repeat;
                }
                else if (code == 17)
                {
                    repeat = bits.ReadBits(3) + 3;
                    i += repeat;
                }
                else if (code == 18)
                {
                    repeat = bits.ReadBits(7) + 11;
                    i += repeat;
                }
                else
                {
                    i++;
                }
            }

            return heights;
        }

        /// <summary>
        /// Returns a fixed value for each of nine listed codes and -1 for any other code.
        /// </summary>
        internal static int MapCode(int code)
        {
            switch (code)
            {
                case 123:
                    return 253;
                case 126:
                    return 255;
                case 127:
                    return -254;
                case 128:
                    return 254;
                case 129:
                    return -252;
                case 130:
                    return 19;
                case 132:
                    return -247;
                case 133:
                    return -255;
                case 134:
                    return -250;
                default:
                    return -1;
            }
        }
    }

    /// <summary>
    /// Buffers input bytes in a 32-bit word and hands out bits starting from the lowest unread bit.
    /// </summary>
    private sealed class BitReader
    {
        internal BitReader(Stream input)
        {
            __input = input;
        }

        /// <summary>
        /// Loads whole bytes above __bitCount until enough bits are unread, then masks count bits
        /// from __bitOffset. Example: empty buffer, ReadBits(3) loads one byte and returns its low
        /// 3 bits; ReadBits(7) then loads a second byte, returns bits 3 to 9, and shifts out 10
        /// consumed bits.
        /// </summary>
        internal int ReadBits(int count)
        {
            Position += count;

            for (int bitsToLoad = count - (__bitCount - __bitOffset);
                bitsToLoad > 0;
                bitsToLoad -= 8)
            {
                // At end of stream ReadByte gives -1, and the checked cast to uint throws
                // OverflowException.
                __bitBuffer |= checked((uint)__input.ReadByte()) << __bitCount;
                __bitCount += 8;
            }
            int value = unchecked((int)(__bitBuffer >> __bitOffset)) & ((1 << count) - 1);

            __bitOffset += count;

            // When every loaded bit is used, the buffer is reset so the next read starts on a
            // fresh byte.
            if (__bitCount == __bitOffset)
            {
                __bitCount = __bitOffset = 0;
                __bitBuffer = 0u;
                return value;
            }

            // Shifts out consumed bits so new bytes loaded at __bitCount stay within 32 bits.
            if (__bitOffset >= 8)
            {
                __bitBuffer >>= __bitOffset;
                __bitCount -= __bitOffset;
                __bitOffset = 0;
            }
            return value;
        }
        /// <summary>
        /// Drops the unread buffered bits so the next read starts at the next stream byte, and
        /// still counts them in Position.
        /// </summary>
        internal void AlignToByte()
        {
            if (__bitCount != __bitOffset)
            {
                Position += __bitCount - __bitOffset;
            }

            __bitCount = __bitOffset = 0;
            __bitBuffer = 0u;
        }

        /// <summary>
        /// Reads straight from the stream and skips the bit buffer, so it follows AlignToByte. It
        /// stops quietly if the stream ends early.
        /// </summary>
        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int bytesRead = __input.Read(buffer, offset, count);
                if (bytesRead <= 0)
                {
                    break;
                }
                Position += bytesRead << 3;
                offset += bytesRead;
                count -= bytesRead;
            }
        }
        private uint __bitBuffer;
        private int __bitOffset;
        private int __bitCount;
        private Stream __input;
        /// <summary>
        /// Counted in bits: ReadBits adds count, and ReadBytes adds eight per byte.
        /// </summary>
        internal long Position;
    }
    private sealed class OutputWindow
    {
        internal OutputWindow(int size) { Size = size; __window = new byte[size]; }

        /// <summary>
        /// __end is the next write index and wraps to 0 at Size.
        /// </summary>
        internal void WriteByte(byte value)
        {
            __window[__end++] = value;
            if (__end >= Size)
            {
                __end = 0;
            }

            TotalBytes++;
        }

        internal void Write(byte[] buffer, int offset, int count)
        {
            TotalBytes += count;
            // Only the last Size bytes fit, so they fill the window from index 0.
            if (count >= Size)
            {
                // __window will not be wrapped. override window
                Array.Copy(buffer, offset + count - Size, __window, 0, Size);
                __end = 0;
            }
            else if (__end + count > Size)
            {
                // Example with Size 10, __end 8, count 5: two bytes fill indices 8 and 9, three
                // wrap to 0 to 2, and __end becomes 3.
                int restBytes = Size - __end;
                int wrappedBytes = __end + count - Size;
                Array.Copy(buffer, offset, __window, __end, restBytes);
                Array.Copy(buffer, offset + restBytes, __window, 0, wrappedBytes);
                __end = wrappedBytes;
            }
            else
            {
                Array.Copy(buffer, offset, __window, __end, count);
                __end += count;
                if (__end == Size)
                {
                    __end = 0;
                }
            }
        }
        /// <summary>
        /// Returns length bytes starting distance bytes before __end. Example with Size 10, __end
        /// 3, distance 5: two bytes come from indices 8 and 9, then the rest from index 0. Callers
        /// keep length at or below distance.
        /// </summary>
        internal Byte[] ReadBack(int distance, int length)
        {
            Byte[] buf = new byte[length];
            if (__end >= distance)
            {
                Array.Copy(__window, __end - distance, buf, 0, length);
            }
            else
            {
                int copyTailBytes = distance - __end;
                Array.Copy(__window, Size - copyTailBytes, buf, 0, Math.Min(copyTailBytes, length));
                if (copyTailBytes < length)
                {
                    Array.Copy(__window, 0, buf, copyTailBytes, length - copyTailBytes);
                }
            }

            return buf;
        }
        private byte[] __window;
        private int __end;
        internal int Size;
        internal long TotalBytes;
    }
}
