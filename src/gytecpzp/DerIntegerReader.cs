/*
 * Scans a byte array of tag-length-value elements and collects the raw contents of elements tagged
 * 2 into Integers, stopping after maxCount of them. Read owns the shared stream for one call, and
 * ReadLength and ToInt32 decode lengths from it, so they only work while Read runs.
 */
#nullable disable
namespace gytecpzp;

using System;
using System.Collections.Generic;
using System.IO;


#nullable enable
internal class DerIntegerReader
{
  private Stream stream;
  public List<byte[]> Integers = new List<byte[]>();

  public void Read(byte[] data, int maxCount)
  {
    // Results from an earlier call are discarded, so Integers holds only this call's values.
    this.Integers.Clear();
    bool stripLeadingZero = true;
    int found = 0;
    try
    {
      this.stream = (Stream) new MemoryStream(data);
      while (found < maxCount && this.stream.Position < this.stream.Length)
      {
        int tag = this.stream.ReadByte();
        int length = this.ReadLength();
        // Tags 4 and 48 are entered rather than skipped: their length is consumed and their
        // contents are scanned as further elements.
        if (tag == 4 || tag == 48)
          continue;
        if (tag == 3)
        {
          this.stream.Seek(1L, SeekOrigin.Current);
          continue;
        }
        if (tag != 2)
        {
          this.stream.Seek((long) length, SeekOrigin.Current);
          continue;
        }
        byte[] value = new byte[length];
        this.stream.Read(value, 0, value.Length);
        int size = length;
        // A zero first byte is dropped only when the length is odd: a 129-byte value 00 C3 …
        // becomes 128 bytes, while an even-length value starting with zero is kept whole.
        if (stripLeadingZero && size % 2 != 0 && value[0] == (byte) 0)
        {
          --size;
          byte[] source = value;
          value = new byte[size];
          Buffer.BlockCopy((Array) source, 1, (Array) value, 0, value.Length);
        }
        this.Integers.Add(value);
        ++found;
      }
    }
    finally
    {
      if (this.stream != null)
      {
        this.stream.Close();
        this.stream = (Stream) null;
      }
    }
  }

  private int ReadLength()
  {
    int first = this.stream.ReadByte();
    if ((first & 128 /*0x80*/) == 0)
      return first;
    // Long form: the low seven bits count the length bytes that follow, and they go right-aligned
    // into a 4-byte buffer, so 82 01 2C gives 00 00 01 2C, read as 300.
    int count = first & (int) sbyte.MaxValue;
    byte[] buffer = new byte[4];
    this.stream.Read(buffer, 4 - count, count);
    return this.ToInt32(buffer);
  }

  private int ToInt32(byte[] bytes)
  {
    return !BitConverter.IsLittleEndian ? (int) bytes[0] + ((int) bytes[1] << 8) + ((int) bytes[2] << 16 /*0x10*/) + ((int) bytes[3] << 24) : (int) bytes[3] + ((int) bytes[2] << 8) + ((int) bytes[1] << 16 /*0x10*/) + ((int) bytes[0] << 24);
  }
}
