/*
 * Collects bytes in a growable in-memory stream and hands them back as a new array, a zgbybyjs or
 * decoded text.
 */
using System.Text;
using System.IO;

namespace EASendMail
{
    internal sealed class ByteBuilder
    {
        public ByteBuilder()
        {
            m_memorystream = new System.IO.MemoryStream();
        }

        /// <summary>
        /// nSize only sets the starting capacity; the stream still starts empty and grows past that
        /// size when needed.
        /// </summary>
        public ByteBuilder(int nSize)
        {
            m_memorystream = new System.IO.MemoryStream(nSize);
        }

        /// <summary>
        /// Writes the first Length bytes of the wrapper's Bytes array.
        /// </summary>
        public void write(zgbybyjs aByteArray)
        {
            write(aByteArray.Bytes, 0, aByteArray.Length);
        }

        public void write(byte[] aByteArray, int offset, int nLength)
        {
            m_memorystream.Write(aByteArray, offset, nLength);
        }

        public void write(byte[] aByteArray)
        {
            write(aByteArray, 0, aByteArray.Length);
        }

        public void write(byte byteValue)
        {
            m_memorystream.WriteByte(byteValue);
        }

        public int Length
        {
            get
            {
                return (int)this.m_memorystream.Length;
            }
        }

        public zgbybyjs GetBytes()
        {
            return new zgbybyjs(m_memorystream.ToArray());
        }

        /// <summary>
        /// Decodes a copy of everything written so far, whatever the stream position is.
        /// </summary>
        public string ToString(System.Text.Encoding encoding)
        {
            byte[] buffer = m_memorystream.ToArray();
            return encoding.GetString(buffer, 0, buffer.Length);
        }

        public byte[] GetBuffer()
        {
            return m_memorystream.ToArray();
        }

        /// <summary>
        /// Sets both position and length back to zero so the next write starts an empty buffer; the
        /// allocated capacity is kept for reuse.
        /// </summary>
        public void Clear()
        {
            m_memorystream.Seek(0, System.IO.SeekOrigin.Begin);
            m_memorystream.SetLength(0);
        }

        private System.IO.MemoryStream m_memorystream;
    }
}
