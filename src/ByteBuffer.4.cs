using System;
using System.Text;

internal sealed class ByteBuffer
{
  /// <summary>
  /// Number of bytes in use; Data is usually longer, and the bytes from count to the end of Data
  /// are spare capacity that later appends fill.
  /// </summary>
  private int count;
  internal byte[] Data = new byte[0];

  public ByteBuffer()
  {
    this.count = 0;
    // Data still holds the empty array from its initializer, so GetGrowSize returns 256 and a new
    // buffer starts with 256 bytes of storage.
    this.Data = new byte[this.GetGrowSize()];
  }

  public ByteBuffer(int capacity)
  {
    this.count = 0;
    this.Data = new byte[capacity];
  }

  public ByteBuffer(byte[] source)
  {
    this.Data = new byte[0];
    if (source == null)
    {
      this.Free();
      return;
    }
    this.count = source.Length;
    // Storage is at least 256 bytes: a 10-byte source gets 256, and a 1000-byte source gets
    // exactly 1000.
    this.Data = new byte[Math.Max(this.GetGrowSize(), this.count)];
    Buffer.BlockCopy(source, 0, this.Data, 0, this.count);
  }

  public ByteBuffer(byte[] source, int offset, int length)
  {
    if (source == null)
    {
      this.Free();
      return;
    }
    this.count = length;
    this.Data = new byte[Math.Max(this.GetGrowSize(), this.count)];
    Buffer.BlockCopy(source, offset, this.Data, 0, this.count);
  }

  ~ByteBuffer() => this.Free();

  /// <summary>
  /// Drops trailing bytes that match any byte of chars under Encoding.Default, so "\r\n" strips
  /// both bytes from a buffer ending "ab\r\n". Only count shrinks; the removed bytes stay in Data.
  /// </summary>
  public void TrimEnd(string chars)
  {
    if (chars.Length == 0)
      return;
    byte[] trimBytes = Encoding.Default.GetBytes(chars);
    int index = this.count - 1;
    int removed = 0;
    for (; index >= 0; index--)
    {
      bool found = false;
      for (int i = 0; i < trimBytes.Length; i++)
      {
        if (this.Data[index] == trimBytes[i])
        {
          found = true;
          break;
        }
      }
      if (!found)
        break;
      removed++;
    }
    this.count -= removed;
  }

  public void Append(string text)
  {
    byte[] bytes = Encoding.Default.GetBytes(text);
    this.Append(bytes);
  }

  /// <summary>
  /// Keeps the storage, so later appends reuse it without allocating.
  /// </summary>
  public void Clear() => this.count = 0;

  public byte[] ToArray()
  {
    byte[] result = new byte[this.count];
    Buffer.BlockCopy(this.Data, 0, result, 0, this.count);
    return result;
  }

  /// <summary>
  /// Copies the first length bytes of storage, which need not equal Length.
  /// </summary>
  public byte[] ToArray(int length)
  {
    byte[] result = new byte[length];
    Buffer.BlockCopy(this.Data, 0, result, 0, length);
    return result;
  }

  /// <summary>
  /// Reallocates unless free space is strictly larger than needed. With 256 bytes of storage, count
  /// 200 and needed 100, there are 56 free bytes, so the size becomes (256+100)*2 = 712. From
  /// 10485760 bytes upward it grows by that fixed step instead of doubling.
  /// </summary>
  private void EnsureCapacity(int needed)
  {
    if (this.Data.Length - this.count > needed)
      return;
    byte[] old = this.Data;
    int oldCount = this.count;
    int size = this.Data.Length + needed;
    if (size < 10485760)
      size *= 2;
    else
      size += 10485760;
    this.Data = new byte[size];
    Buffer.BlockCopy(old, 0, this.Data, 0, oldCount);
    this.count = oldCount;
  }

  public void Append(byte[] bytes) => this.Append(bytes, 0, bytes.Length);

  /// <summary>
  /// Copies from ztsqupke starting at index ztsqupkf through the end of that array.
  /// </summary>
  public void Append(zpceytfv segment) => this.Append(segment.ztsqupke, segment.ztsqupkf, segment.ztsqupke.Length - segment.ztsqupkf);

  public void Append(zpceytfv segment, int length) => this.Append(segment.ztsqupke, segment.ztsqupkf, length);

  public void Append(byte value)
  {
    byte[] single = new byte[1];
    single[0] = value;
    this.Append(single);
  }

  public void Append(byte[] bytes, int offset, int length)
  {
    this.EnsureCapacity(length);
    Buffer.BlockCopy(bytes, offset, this.Data, this.count, length);
    this.count += length;
  }

  /// <summary>
  /// Uses other.Length, so the other buffer's spare capacity is not copied.
  /// </summary>
  public void Append(ByteBuffer other) => this.Append(other.Data, 0, other.Length);

  public void Free()
  {
    this.count = 0;
    this.Data = null;
  }

  private int GetGrowSize()
  {
    if (this.Data.Length == 0)
      return 256;
    if (this.Data.Length > 10485760)
      return this.Data.Length + 10485760;
    return this.Data.Length * 2;
  }

  public int Length => this.count;

  public int IndexOf(string text)
  {
    byte[] bytes = Encoding.ASCII.GetBytes(text);
    return this.IndexOf(bytes);
  }

  public int IndexOf(byte value)
  {
    for (int i = 0; i < this.count; i++)
    {
      if (this.Data[i] == value)
        return i;
    }
    return -1;
  }

  /// <summary>
  /// The cast keeps only the low 8 bits of the char.
  /// </summary>
  public int IndexOf(char value) => this.IndexOf((byte)value);

  /// <summary>
  /// Returns the first start index whose bytes equal the whole pattern, checking each start in
  /// turn. A null or empty pattern gives -1.
  /// </summary>
  public int IndexOf(byte[] pattern)
  {
    if (pattern == null)
      return -1;
    if (pattern.Length == 0)
      return -1;
    if (this.count < pattern.Length)
      return -1;
    for (int start = 0; start < this.count; start++)
    {
      int pos = start;
      // Stops once fewer than pattern.Length bytes remain, since no match can start there.
      if (this.count - pos < pattern.Length)
        return -1;
      int matched = 0;
      while (pos < this.count && matched < pattern.Length && this.Data[pos] == pattern[matched])
      {
        pos++;
        matched++;
      }
      if (matched == pattern.Length)
        return start;
    }
    return -1;
  }

  public int LastIndexOf(string text)
  {
    byte[] bytes = Encoding.ASCII.GetBytes(text);
    return this.LastIndexOf(bytes);
  }

  public int LastIndexOf(byte[] pattern)
  {
    if (pattern == null)
      return -1;
    if (pattern.Length == 0)
      return -1;
    // Tries starts from the end backwards; the pos < count bound makes a partial match that runs
    // past the end fail.
    for (int start = this.count - 1; start >= 0; start--)
    {
      int pos = start;
      int matched = 0;
      while (pos < this.count && matched < pattern.Length && this.Data[pos] == pattern[matched])
      {
        pos++;
        matched++;
      }
      if (matched == pattern.Length)
        return start;
    }
    return -1;
  }

  public int LastIndexOf(char value) => this.LastIndexOf((byte)value);

  public int LastIndexOf(byte value)
  {
    for (int i = this.count - 1; i >= 0; i--)
    {
      if (this.Data[i] == value)
        return i;
    }
    return -1;
  }

  /// <summary>
  /// Decodes only the first count bytes.
  /// </summary>
  public override string ToString() => Encoding.Default.GetString(this.Data, 0, this.count);
}
