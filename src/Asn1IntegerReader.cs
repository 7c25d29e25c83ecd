/*
 * Walks DER-encoded bytes and collects the contents of up to maxCount INTEGER elements into
 * Integers, in the order they appear. Read wraps the input in a MemoryStream and, for each
 * element, reads a tag byte and then a length through ReadLength, which uses ToInt32 to turn
 * long-form length bytes into an int. Sequences, octet strings and bit strings are entered rather
 * than jumped over, so integers nested inside them are found. Any other element is skipped whole.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal class Asn1IntegerReader
{
    private Stream _stream;
    public List<byte[]> Integers = new List<byte[]>();

    public void Read(byte[] data, int maxCount)
    {
        int found;
        int length;
        this.Integers.Clear();
        bool trimLeadingZero = true;
        try
        {
            this._stream = new MemoryStream(data);
            found = 0;
            while ((found < maxCount) && (this._stream.Position < this._stream.Length))
            {
                int tag = this._stream.ReadByte();
                length = this.ReadLength();
                // Tags 4 and 0x30 go straight to the next pass without skipping their length, so
                // their contents are read as further elements.
                if (tag == 4)
                {
                    continue;
                }
                if (tag == 0x30)
                {
                    continue;
                }
                if (tag == 3)
                {
                    // Steps past the first content byte of the bit string, then parses the rest of
                    // it as elements.
                    this._stream.Seek(1L, SeekOrigin.Current);
                    continue;
                }
                if (tag != 2)
                {
                    this._stream.Seek((long)length, SeekOrigin.Current);
                    continue;
                }
                byte[] buffer = new byte[length];
                this._stream.Read(buffer, 0, buffer.Length);
                int size = length;
                if (trimLeadingZero)
                {
                    // Only an odd length with a zero first byte is trimmed: a 129-byte value
                    // starting with 0 becomes 128 bytes, while the 2-byte value 00 80 is kept as
                    // is.
                    if ((size % 2) != 0 && buffer[0] == 0)
                    {
                        size--;
                        byte[] source = buffer;
                        buffer = new byte[size];
                        Buffer.BlockCopy(source, 1, buffer, 0, buffer.Length);
                    }
                }
                this.Integers.Add(buffer);
                found++;
            }
        }
        finally
        {
            if (this._stream != null)
            {
                this._stream.Close();
                this._stream = null;
            }
        }
    }

    private int ReadLength()
    {
        int length = this._stream.ReadByte();
        if ((length & 0x80) == 0)
        {
            return length;
        }
        int byteCount = length & 0x7f;
        byte[] buffer = new byte[4];
        // For 0x82 0x01 0x00, byteCount is 2, the bytes land right-aligned as 00 00 01 00, and
        // ToInt32 gives 256 on a little-endian host.
        this._stream.Read(buffer, 0x04 - byteCount, byteCount);
        length = this.ToInt32(buffer);
        return length;
    }

    private int ToInt32(byte[] bytes)
    {
        if (BitConverter.IsLittleEndian)
        {
            return (((bytes[3] + (bytes[2] << 8)) + (bytes[1] << 0x10)) + (bytes[0] << 0x18));
        }
        return (((bytes[0] + (bytes[1] << 8)) + (bytes[2] << 0x10)) + (bytes[3] << 0x18));
    }
}
