/*
 * Walks DER-encoded bytes as a flat run of tag-length headers and collects the contents of INTEGER
 * elements, in order, into the public list, stopping after the requested count or at the end of
 * the data. Sequences and octet strings are entered rather than skipped, so integers nested at any
 * depth are found. The stream field is shared with the length reader and exists only during one
 * parse call.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace EASendMail
{
    internal class zjlihygq
    {
        public void zuydkgvq(byte[] data, int count)
        {
            int index = 0;
            int tag, length;

            // Results from a previous call are discarded, so the list holds only this buffer's
            // integers.
            ztnfgtxu.Clear();

            bool bTrimLeadingZero = true;

            try
            {
                stream = new MemoryStream(data);

                while (index < count && stream.Position < stream.Length)
                {
                    tag = stream.ReadByte();
                    length = ReadLength();

                    switch (tag)
                    {
                        // No skip here: the next loop pass reads the container's first child
                        // header.
                        case 48: //Sequence
                        case 4: //OCTET STRING - used to wrap private structure in PKCS#7
                            break;
                        case 3: //Bit string, skip the unused bits byte
                            stream.Seek(1, SeekOrigin.Current);
                            break;
                        case 2: // Int
                            int n = length;
                            byte[] chs = new byte[n];

                            stream.Read(chs, 0, chs.Length);

                            // A 129-byte modulus with a leading 0x00 pad becomes 128 bytes;
                            // even-length values are kept as read.
                            if (bTrimLeadingZero
                                && n % 2 != 0
                                && chs[0] == 0)
                            {
                                n--;
                                byte[] src = chs;
                                chs = new byte[n];
                                System.Buffer.BlockCopy(src, 1, chs, 0, chs.Length);
                            }

                            ztnfgtxu.Add(chs);
                            // Only integers count toward the limit, so other elements never end
                            // the loop early.
                            index++;
                            break;
                        default:
                            // Any other element is skipped whole by its length.
                            stream.Seek(length, SeekOrigin.Current);
                            break;
                    }
                }

            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
            }
        }

        /// <summary>
        /// Get the data object length.
        /// </summary>
        /// <returns>Data object length</returns>
        private int ReadLength()
        {
            int val = stream.ReadByte();

            if ((val & 0x80) == 0)
            {
                return val;
            }

            // Long form: 0x82 0x01 0x00 gives len 2, buffer {0,0,1,0}, value 256.
            int len = val & 0x7f;
            byte[] bytes = new byte[4];

            stream.Read(bytes, 4 - len, len);

            val = ToInt32(bytes);
            
            return val;
        }

        /// <summary>
        /// Convert byte sequence to int
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private int ToInt32(byte[] bytes)
        {
            // bytes[0] is the most significant byte on little-endian hosts.
            if (BitConverter.IsLittleEndian)
                return bytes[3] + (bytes[2] << 8)
                    + (bytes[1] << 16) + (bytes[0] << 24);

            return bytes[0] + (bytes[1] << 8)
                + (bytes[2] << 16) + (bytes[3] << 24);
        }

        /// <summary>
        /// List used to store big integers
        /// </summary>
        public List<byte[]> ztnfgtxu = new List<byte[]>();

        private Stream stream;
    }
}
