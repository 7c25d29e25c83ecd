/*
 * Collects bytes in an in-memory stream that grows as data is appended, and hands the contents
 * back as a fresh array, a zkfkkepv, or text decoded with a caller-chosen encoding. All writes go
 * to the end of the stream, and zqwmxkow empties it so the same instance can be reused.
 */
using System.Text;
using System.IO;

namespace EASendMail
{
    internal sealed class zkfkkepw
    {
        /// <summary>
        /// Created by both constructors, so it is never null once an instance exists.
        /// </summary>
        private MemoryStream memoryStream = null;

        public zkfkkepw()
        {
            memoryStream = new MemoryStream();
        }

        public zkfkkepw(int capacity)
        {
            memoryStream = new MemoryStream(capacity);
        }

        public void zqwmxkop(zkfkkepv value)
        {
            // Appends only the first zprvgsjz bytes of zprvgska, starting at index 0.
            zqwmxkoq(value.zprvgska,0,value.zprvgsjz);
        }

        public void zqwmxkoq(byte[] buffer, int iStart, int iLen)
        {
            memoryStream.Write(buffer, iStart, iLen);
        }

        public void zqwmxkor(byte[] src)
        {
            memoryStream.Write(src, 0, src.Length);
        }

        public void zqwmxkos(byte b)
        {
            memoryStream.WriteByte(b);
        }

        public int zgeafxnq
        {
            get
            {
                // The stream's 64-bit length is cast to int.
                return (int)memoryStream.Length;
            }
        }

        public zkfkkepv zqwmxkot()
        {
            // ToArray copies only the written bytes, so later writes do not change the returned
            // value.
            byte[] b = memoryStream.ToArray();
            return new zkfkkepv(b);
        }

        public string zqwmxkou(Encoding encoding)
        {
            byte[] b = memoryStream.ToArray();
            return encoding.GetString(b, 0, b.Length);
        }

        public byte[] zqwmxkov()
        {
            return memoryStream.ToArray();
        }

        public void zqwmxkow()
        {
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            // Without SetLength the old bytes would stay and the length would not drop to zero.
            memoryStream.SetLength(0);
        }
    }
}
