using System;
using System.Collections.Generic;
using System.IO;

namespace EASendMail
{
    /// <summary>
    /// Class ASNDecoder decodes the bytes followed by ANS.1 encoding rule.
    /// </summary>
    internal class ASNDecoder
    {
        /// <summary>
        /// Stream of the bytes which are decoded.
        /// </summary>
        private Stream objStream;

        /// <summary>
        /// Decodes the str followed by ANS.1 encoding rule.
        /// </summary>
        /// <param name="str">Str will be decoded.</param>
        /// <param name="count">Block count in the str.</param>
        public void Decode(byte[] str, int count)
        {
            // Only INTEGER values are counted in i, so count limits how many integers are
            // collected, not how many elements are read.
            int i = 0;
            int nLen;
            int cByte;

            nodes.Clear();

            bool flag = true;
            try
            {
                // Decoding always starts at index 0 of str and stops at count integers or at the
                // end of the array, whichever comes first.
                objStream = new MemoryStream(str);
                while (i < count && objStream.Position < objStream.Length)
                {
                    cByte = objStream.ReadByte();
                    nLen = GetLength();

                    // octet string and sequence: step into the content
                    if (cByte == 4 || cByte == 48)
                    {
                        // The length of a sequence or octet string is read and then discarded, so
                        // its content is scanned as a flat list of elements.
                        continue;
                    }

                    // bit string: skip the unused bits byte and step into the content
                    if (cByte == 3)
                    {
                        // The first content byte of a BIT STRING gives the number of unused bits;
                        // it is skipped so the nested key structure that follows can be read.
                        objStream.Seek(1, SeekOrigin.Current);
                        continue;
                    }

                    // any other type except int is skipped
                    if (cByte != 2)
                    {
                        // Other elements are skipped by their length, so a NULL such as the one in
                        // an algorithm identifier is passed over.
                        objStream.Seek(nLen, SeekOrigin.Current);
                        continue;
                    }

                    #region Int

                    {
                        byte[] intByte = new byte[nLen];
                        // The return value of Read is ignored; if the data is shorter than nLen,
                        // the missing bytes stay zero.
                        objStream.Read(intByte, 0, intByte.Length);
                        if (flag)
                        {
                            int ioff;
                            // A leading zero is stripped only when the length is odd; an
                            // even-length integer keeps its leading zero byte.
                            if (nLen % 2 != 0)
                            {
                                ioff = 0;
                            }
                            else
                            {
                                ioff = 1;
                            }
                            if (ioff == 0)
                            {
                                // For example, a 129-byte modulus that starts with 0x00 becomes
                                // 128 bytes.
                                if (intByte[0] == 0)
                                {
                                    nLen -= 1;
                                    byte[] _temp = intByte;

                                    intByte = new byte[nLen];

                                    System.Buffer.BlockCopy(_temp, 1, intByte, 0, intByte.Length);
                                }
                            }
                        }
                        nodes.Add(intByte);
                        i++;
                    }

                    #endregion
                }
            }
            finally
            {
                // The finally block closes the stream on success and on failure alike, so each
                // call leaves objStream null.
                if (this.objStream != null)
                {
                    objStream.Close();
                    objStream = null;
                }
            }
        }

        /// <summary>
        /// Gets length of the bytes.
        /// </summary>
        /// <returns>Length of the bytes.</returns>
        int GetLength()
        {
            int nlen = objStream.ReadByte();

            if ((nlen & 128) == 0) /* short form */
            {
                return nlen;
            }

            // In long form the low 7 bits give how many length bytes follow, for example 0x82 0x01
            // 0x0F means 271.
            int nlen1 = nlen & 127;

            byte[] nbyte = new byte[4];

            // The length bytes are right-aligned in a 4-byte buffer, so only 1 to 4 length bytes
            // fit.
            objStream.Read(nbyte, 4 - nlen1, nlen1);
            nlen = GetIntValue(nbyte);

            return nlen;
        }

        /// <summary>
        /// Gets the int value of the nbyte.
        /// </summary>
        /// <param name="nbyte">The byte[] will be got the int value.</param>
        /// <returns>The int value of the nbyte</returns>
        int GetIntValue(byte[] nbyte)
        {
            if (BitConverter.IsLittleEndian)
            {
                // nbyte holds big-endian bytes; this branch assembles them most significant first.
                return nbyte[3] + (nbyte[2] << 8) + (nbyte[1] << 16) + (nbyte[0] << 24);
            }

            return nbyte[0] + (nbyte[1] << 8) + (nbyte[2] << 16) + (nbyte[3] << 24);
        }

        /// <summary>
        /// Notes got from decode
        /// </summary>
        public List<byte[]> nodes = new List<byte[]>();
    }
}
