/*
 * Walks a tag-length-value byte encoding and collects the contents of elements tagged 2, up to
 * maxCount of them, into zwxaccjn. zrrjalux opens a MemoryStream in the stream field, ReadLength
 * reads from it, and zrrjalux closes it at the end. ReadLength therefore only works during a
 * zrrjalux call.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal class zhdrvvpu
{
    private Stream stream;
    /// <summary>
    /// Cleared at the start of every zrrjalux call, then holds the collected values in the order
    /// they appear.
    /// </summary>
    public List<byte[]> zwxaccjn = new List<byte[]>();

    public void zrrjalux(byte[] data, int maxCount)
    {
        zwxaccjn.Clear();

        bool skipleadingbyte = true;
        try
        {
            stream = new MemoryStream(data);

            int intCount = 0;
            while(intCount < maxCount
                  && stream.Position < stream.Length)
            {
                int lengthtype = stream.ReadByte();
                int length = ReadLength();

                // Tags 4 and 48 are entered rather than skipped, so the next loop pass reads the
                // first element inside them.
                if(lengthtype == 4 || lengthtype == 48)
                    continue;

                if(lengthtype == 3)
                {
                    // Tag 3 is entered too, but only after stepping over the single byte that
                    // follows its length.
                    stream.Seek(1, SeekOrigin.Current);
                    continue;
                }

                if(lengthtype == 2)
                {
                    byte[] value = new byte[length];
                    stream.Read(value, 0, value.Length);
                    int realLen = length;

                    if(skipleadingbyte)
                    {
                        // An odd length with a leading zero loses that byte, so 129 bytes starting
                        // with 0x00 become 128. An empty value is left as it is because 0 is even.
                        if((realLen % 2 != 0) && (value[0] == 0))
                        {
                            realLen--;
                            byte[] newvalue = value;
                            value = new byte[realLen];
                            Buffer.BlockCopy(newvalue, 1, value, 0, value.Length);
                        }
                    }

                    zwxaccjn.Add(value);

                    intCount++;
                }
                else
                    stream.Seek(length, SeekOrigin.Current);
            }
        }
        finally
        {
            if(stream != null)
            {
                stream.Close();
                stream = null;
            }
        }
    }

    private int ReadLength()
    {
        int first = stream.ReadByte();
        if(( first & 0x80 ) == 0)
            return first;

        // Long form: the low 7 bits count the length bytes, which fill the right end of a 4-byte
        // buffer. For example, 0x82 0x01 0x00 gives {0,0,1,0}, which is 256.
        int byteCount = first & 0x7F;
        byte[] buffer = new byte[4];
        stream.Read(buffer, 4 - byteCount, byteCount);
        return ToInt32(buffer);
    }

    private int ToInt32(byte[] buffer)
    {
        if(BitConverter.IsLittleEndian == true)
            return buffer[3] +
                   (buffer[2] << 8) +
                   (buffer[1] << 16) +
                   (buffer[0] << 24);
        else
            return buffer[0] +
                   (buffer[1] << 8) +
                   (buffer[2] << 16) +
                   (buffer[3] << 24);
    }

}
