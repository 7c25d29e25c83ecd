/// <summary>
/// Collects a given number of integer values from DER-encoded bytes by scanning them in order. Read
/// reads each tag and length. It enters nested containers instead of skipping them, skips other
/// elements by their length, and copies the content of each tag-2 element into Integers. ReadLength
/// and ToInt32 decode lengths from the shared stream field, which exists only while Read runs.
/// </summary>
internal class DerIntegerReader
{
    public System.Collections.Generic.List<byte[]> Integers = new System.Collections.Generic.List<byte[]>();

    private System.IO.Stream stream;

    public void Read(byte[] data, int maxCount)
    {
        int count = 0;
        // Results from an earlier call are discarded, so callers must copy Integers before calling
        // Read again.
        Integers.Clear();
        bool stripLeadingZero = true;
        try
        {
            stream = new System.IO.MemoryStream(data);
            while (count < maxCount && stream.Position < stream.Length)
            {
                int tag = stream.ReadByte();
                int length = ReadLength();

                // Sequences and octet strings are stepped into.
                if (tag == 4 || tag == 48)
                {
                    // No seek here, so the next loop pass reads the first child's header.
                    continue;
                }

                // Bit strings are stepped into after the unused-bits byte.
                if (tag == 3)
                {
                    stream.Seek(1L, System.IO.SeekOrigin.Current);
                    continue;
                }

                if (tag != 2)
                {
                    stream.Seek((long)length, System.IO.SeekOrigin.Current);
                }
                else
                {
                    byte[] value = new byte[length];
                    stream.Read(value, 0, value.Length);
                    int size = length;
                    // Only an odd length with a zero first byte is trimmed. A 129-byte value that
                    // starts with zero becomes 128 bytes, and a one-byte zero becomes an empty
                    // array.
                    if (stripLeadingZero && size % 2 != 0 && value[0] == 0)
                    {
                        size--;
                        byte[] original = value;
                        value = new byte[size];
                        System.Buffer.BlockCopy(original, 1, value, 0, value.Length);
                    }
                    Integers.Add(value);
                    count++;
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

    private int ReadLength()
    {
        int first = stream.ReadByte();
        if ((first & 128) == 0)
        {
            return first;
        }

        // For example, the bytes 130, 1, 1 give byteCount 2 and fill the buffer as [0,0,1,1],
        // which ToInt32 turns into 257.
        int byteCount = first & 127;
        byte[] buffer = new byte[4];
        stream.Read(buffer, 4 - byteCount, byteCount);
        return ToInt32(buffer);
    }

    private int ToInt32(byte[] bytes)
    {
        int bigEndian;
        if (System.BitConverter.IsLittleEndian)
        {
            bigEndian = 0;
        }
        else
        {
            bigEndian = 1;
        }
        if (bigEndian == 0)
        {
            // On little-endian hosts bytes[0] is the most significant byte, so the right-aligned
            // buffer is read as a big-endian number.
            return bytes[3] + (bytes[2] << 8) + (bytes[1] << 16) + (bytes[0] << 24);
        }
        else
        {
            return bytes[0] + (bytes[1] << 8) + (bytes[2] << 16) + (bytes[3] << 24);
        }
    }
}
