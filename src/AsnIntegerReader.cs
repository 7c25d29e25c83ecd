/// <summary>
/// Pulls the contents of INTEGER elements (tag 2) out of DER bytes into Integers, in the order they
/// appear. Parse keeps a MemoryStream in the stream field while it runs, and ReadLength and
/// CheckLength read from that field, so they only work during a Parse call. Wrapper tags are
/// stepped into, not skipped, so integers nested inside them are reached by one flat scan.
/// </summary>
internal class AsnIntegerReader
{
    private System.IO.Stream stream;
    public System.Collections.Generic.List<byte[]> Integers = new System.Collections.Generic.List<byte[]>();

    public void Parse(byte[] data, int maxCount)
    {
        int count = 0, tag = 0, length = 0, size = 0;
        Integers.Clear();
        bool stripPadding = true;
        try
        {
            stream = new System.IO.MemoryStream(data);
            while (count < maxCount && stream.Position < stream.Length)
            {
                tag = stream.ReadByte();
                length = ReadLength();
                // For tags 48 and 4 only the header is consumed, so the next pass of the loop
                // reads the first element inside them.
                if (tag == 4 || tag == 48)
                {
                    continue;
                }
                if (tag == 3)
                {
                    stream.Seek(1L, System.IO.SeekOrigin.Current);
                    continue;
                }
                if (tag != 2)
                {
                    stream.Seek((long) length, System.IO.SeekOrigin.Current);
                    continue;
                }
                byte[] buffer = new byte[length];
                stream.Read(buffer, 0, buffer.Length);
                size = length;
                // An odd length with a zero first byte is treated as sign padding, so 129 bytes
                // starting 0x00 become 128. An even-length value keeps its leading zero.
                if (stripPadding && (size % 2 != 0) && (buffer[0] == 0))
                {
                    size--;
                    byte[] buffer2 = buffer;
                    buffer = new byte[size];
                    System.Buffer.BlockCopy(buffer2, 1, buffer, 0, buffer.Length);
                }
                Integers.Add(buffer);
                count++;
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
        int value = stream.ReadByte();
        if (value < 0)
        {
            throw new System.FormatException("Unexpected end of ASN.1 data.");
        }
        if ((value & 128) == 0)
        {
            return CheckLength(value);
        }
        // In the long form the low seven bits give the number of length bytes, which are
        // right-aligned in a 4-byte buffer: 0x82 0x01 0x01 fills {0,0,1,1} and yields 257.
        int count = value & 127;
        if (count < 1 || count > 4)
        {
            throw new System.FormatException("Invalid ASN.1 length encoding.");
        }
        byte[] buffer = new byte[4];
        if (stream.Read(buffer, 4 - count, count) != count)
        {
            throw new System.FormatException("Unexpected end of ASN.1 data.");
        }
        value = ToInt32(buffer);
        return CheckLength(value);
    }

    private int CheckLength(int value)
    {
        // Rejects any length longer than the bytes left after the header, and the negative value
        // produced by a four-byte length whose top bit is set.
        if (value < 0 || value > stream.Length - stream.Position)
        {
            throw new System.FormatException("Invalid ASN.1 length.");
        }
        return value;
    }

    private int ToInt32(byte[] buffer)
    {
        if (System.BitConverter.IsLittleEndian)
        {
            return (buffer[3] + (buffer[2] << 8) + (buffer[1] << 0x10) + (buffer[0] << 0x18));
        }
        return (buffer[0] + (buffer[1] << 8) + (buffer[2] << 0x10) + (buffer[3] << 0x18));
    }
}
