/*
 * Walks a DER-style tag-length-value byte stream and collects the contents of elements tagged 2
 * into ztdqkayd, up to maxCount of them. Elements tagged 4 or 0x30 are entered rather than
 * skipped, and an element tagged 3 is entered after one leading byte. Any other element is skipped
 * whole by its length.
 */
namespace EASendMail
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    internal class zxwdieun
    {
        public List<byte[]> ztdqkayd = new List<byte[]>();
        private Stream stream;

        public void zjryfmmu(byte[] data, int maxCount)
        {
            // ztdqkayd is cleared on each call, so it holds only the results of the latest parse.
            this.ztdqkayd.Clear();
            bool writeValue = true;
            try
            {
                this.stream = new MemoryStream(data);
                int bytesRead = 0;
                while ((bytesRead < maxCount) && (this.stream.Position < this.stream.Length))
                {
                    int val = this.stream.ReadByte();
                    int len = this.ReadLength();
                    // Only the tag and length have been consumed here, so the next loop pass reads
                    // the first element nested inside this one.
                    if ((val == 4) || (val == 0x30))
                    {
                        continue;
                    }
                    if (val == 3)
                    {
                        this.stream.Seek(1L, SeekOrigin.Current);
                        continue;
                    }
                    if (val != 2)
                    {
                        this.stream.Seek((long) len, SeekOrigin.Current);
                    }
                    else
                    {
                        byte[] point = new byte[len];
                        this.stream.Read(point, 0, point.Length);
                        int len2 = len;
                        if (writeValue)
                        {
                            // An odd-length value that starts with a zero byte loses that byte, so
                            // 129 bytes 00 xx… become 128 bytes. An even-length value keeps any
                            // leading zero.
                            if (len2 % 2 != 0)
                            {
                                if (point[0] == 0)
                                {
                                    len2--;
                                    byte[] tempBuf = point;
                                    point = new byte[len2];
                                    Buffer.BlockCopy(tempBuf, 1, point, 0, point.Length);
                                }
                            }
                        }
                        this.ztdqkayd.Add(point);
                        bytesRead++;
                    }
                }
            }
            finally
            {
                // The finally block closes the stream and clears the field even when reading
                // throws.
                if (this.stream != null)
                {
                    this.stream.Close();
                    this.stream = null;
                }
            }
        }

        private int ReadLength()
        {
            int len = this.stream.ReadByte();
            if ((len & 0x80) == 0)
            {
                return len;
            }
            // For a long-form length, the low seven bits give how many length bytes follow. They
            // are placed right-aligned in a four-byte buffer, so 0x82 0x01 0x00 fills it as 00 00
            // 01 00.
            int lengthBytes = len & 0x7f;
            byte[] buf = new byte[4];
            this.stream.Read(buf, 4 - lengthBytes, lengthBytes);
            len = this.ToInt32(buf);
            return len;
        }

        private int ToInt32(byte[] buffer)
        {
            // On a little-endian host the buffer is read most significant byte first, which gives
            // 256 for 00 00 01 00.
            if (BitConverter.IsLittleEndian)
            {
                return ((((buffer[3] + (buffer[2] << 8)) + (buffer[1] << 16)) + (buffer[0] << 0x18)));
            }
            return ((((buffer[0] + (buffer[1] << 8)) + (buffer[2] << 16)) + (buffer[3] << 0x18)));
        }
    }
}
