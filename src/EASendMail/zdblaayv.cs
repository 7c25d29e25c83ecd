/*
 * Collects bytes in a growable in-memory stream and returns them as a byte array, a zdblaayu
 * wrapper or a decoded string. Writes append at the current position. The readers copy the whole
 * content with ToArray, so the buffer stays usable after a read, and zsnhnnjj empties it for
 * reuse.
 */
using System;
using System.IO;
using System.Text;

namespace EASendMail
{
    #region zdblaayv

    /// <summary>
    /// zdblaayv
    /// </summary>
    internal sealed class zdblaayv
    {
        private MemoryStream _stream;

        public zdblaayv()
        {
            _stream = new MemoryStream();
        }

        public zdblaayv(int size)
        {
            _stream = new MemoryStream(size);
        }

        /// <summary>
        /// Writes zxsbtjul bytes taken from the start of the wrapper's zxsbtjum array, so only that
        /// count is appended.
        /// </summary>
        public void zsnhnnjc(zdblaayu buf)
        {
            zsnhnnjd(buf.zxsbtjum, 0, buf.zxsbtjul);
        }

        public void zsnhnnjd(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        public void zsnhnnje(byte[] buf)
        {
            _stream.Write(buf, 0, buf.Length);
        }

        public void zsnhnnjf(byte b)
        {
            _stream.WriteByte(b);
        }

        public int zqssgrfx
        {
            get { return (int)_stream.Length; }
        }

        public zdblaayu zsnhnnjg()
        {
            return new zdblaayu(_stream.ToArray());
        }

        /// <summary>
        /// The full content is decoded in one pass with the caller's encoding. The stream itself is
        /// left unchanged.
        /// </summary>
        public string zsnhnnjh(Encoding encoding)
        {
            Byte[] buffer = _stream.ToArray();
            return encoding.GetString(buffer, 0, buffer.Length);
        }

        public byte[] zsnhnnji()
        {
            return _stream.ToArray();
        }

        public void zsnhnnjj()
        {
            // Position and length both return to zero, so later writes start an empty buffer while
            // the allocated capacity is kept.
            _stream.Seek(0, SeekOrigin.Begin);
            _stream.SetLength(0);
        }
    }

    #endregion
}
