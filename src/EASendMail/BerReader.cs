/*
 * Walks DER-encoded bytes and collects the content bytes of INTEGER elements into lstBuffer in the
 * order they are found, stopping after count of them or at the end of the data. Read keeps its
 * stream in m_Steam so that GetLength can read each element's length from the same position.
 * SEQUENCE, OCTET STRING and BIT STRING elements are entered rather than skipped, so integers
 * nested inside wrapper structures are still reached.
 */
using System;
using System.IO;

namespace EASendMail
{
    internal class BerReader
    {
        public System.Collections.Generic.List<byte[]> lstBuffer = new System.Collections.Generic.List<byte[]>();

        Stream m_Steam = null;

        public void Read(byte[] data, int count)
        {
            lstBuffer.Clear();

            bool bBreak = true;

            int readCount = 0;

            try
            {
                m_Steam = new MemoryStream(data);

                while (readCount < count && m_Steam.Position < m_Steam.Length)
                {
                    int b = m_Steam.ReadByte();

                    // The length is read for every tag, so afterwards the stream sits at the
                    // element's first content byte.
                    int length = GetLength();

                    if (b == 0x04 || b == 0x30)
                    {
                        continue;
                    }

                    if (b == 0x03)
                    {
                        // Skips the unused-bits count byte that starts BIT STRING content, so the
                        // wrapped element is read next.
                        m_Steam.Seek(1, SeekOrigin.Current);
                        continue;
                    }

                    if(b != 0x02)
                    {                              
                        m_Steam.Seek(length, SeekOrigin.Current);                                
                    }
                    else
                    {
                        byte[] bytes = new byte[length];

                        m_Steam.Read(bytes, 0, bytes.Length);
                        
                        if(bBreak)
                        {                            
                            // Drops a leading zero byte only when the length is odd: a 129-byte
                            // INTEGER starting with 0x00 is stored as 128 bytes, while an
                            // even-length value keeps its leading zero.
                            if(bytes.Length %2  != 0  && bytes[0] == 0x00)
                            {
                                length--;
                                byte[] btemp = bytes;                                
                                bytes = new byte[length];
                                Buffer.BlockCopy(btemp, 1, bytes, 0, bytes.Length);
                            }
                        }

                        lstBuffer.Add(bytes);
                        readCount++;
                    }                                                     
                }
                
            }
            finally
            {
                if (m_Steam != null)
                {
                    m_Steam.Close();
                    m_Steam = null;
                }
            }
        }

        private int GetLength()
        {
            int b = m_Steam.ReadByte();

            if ((b & 0x80) == 0)
            {
                return b;
            }

            int value = b & 0x7f;

            byte[] blength = new byte[4];

            // Long form: the low seven bits count the length bytes that follow, and they are
            // placed at the end of the four-byte array, so 0x82 0x01 0x00 fills positions 2 and 3
            // and gives 256.
            m_Steam.Read(blength, 4 - value, value);

            int len = GetLength(blength);

            return len;

        }

        private int GetLength(byte[] bytes)
        {
            // On little-endian hosts bytes[0] is taken as the most significant byte, which matches
            // the big-endian order of DER lengths.
            if(BitConverter.IsLittleEndian)
            {
                return bytes[3] + (bytes[2] << 8) + (bytes[1] << 16) + (bytes[0] << 24);
            }

            return bytes[0] + (bytes[1] << 8) + (bytes[2] << 16) + (bytes[3] << 24);
        }
    }

}
