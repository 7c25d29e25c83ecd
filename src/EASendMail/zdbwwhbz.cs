/*
 * Collects bytes in a growable MemoryStream and returns them as new copies: raw, wrapped in a
 * zdbwwhby, or decoded with an Encoding the caller picks. Each write appends at the current
 * position, and zdquvtsg empties the buffer so one instance can be reused.
 */
namespace EASendMail
{
    using System.IO;
    using System.Text;

    internal sealed class zdbwwhbz
    {
        private MemoryStream stream;

        public zdbwwhbz()
        {
            stream = new MemoryStream();
        }

        public zdbwwhbz(int capacity)
        {
            stream = new MemoryStream(capacity);
        }

        public void zdquvtrz(zdbwwhby data)
        {
            // Copies zpylsmcw bytes of zpylsmcx, starting at index 0.
            zdquvtsa(data.zpylsmcx, 0, data.zpylsmcw);
        }

        public void zdquvtsa(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        public void zdquvtsb(byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }

        public void zdquvtsc(byte value)
        {
            stream.WriteByte(value);
        }

        public int znokjjhm
        {
            get { return (int)stream.Length; }
        }

        public zdbwwhby zdquvtsd()
        {
            // ToArray returns a new array, so later writes or a reset leave the returned data
            // unchanged.
            return new zdbwwhby(stream.ToArray());
        }

        public string zdquvtse(Encoding encoding)
        {
            byte[] bytes = stream.ToArray();
            return encoding.GetString(bytes, 0, bytes.Length);
        }

        public byte[] zdquvtsf()
        {
            return stream.ToArray();
        }

        public void zdquvtsg()
        {
            // Rewinding and then truncating to zero makes the next write start at byte 0 of an
            // empty buffer, while the allocated capacity is kept.
            stream.Seek(0L, SeekOrigin.Begin);
            stream.SetLength(0L);
        }
    }
}
