/*
 * A growable byte buffer: Data is the backing array and _length counts the valid bytes at its
 * start, so Data.Length is the capacity and bytes past _length are leftovers. Every Append
 * overload ends in Append(bytes, offset, count), which grows Data through EnsureCapacity before
 * copying and advancing _length. Clear and TrimEnd only lower _length, while Reset also swaps in a
 * 2-byte array. Searches look only at the first _length bytes; string searches encode with ASCII,
 * but Append, TrimEnd and ToString use Encoding.Default.
 */
using System;
using System.Text;

internal sealed class ByteBuffer
{
  private int _length;

  /// <summary>
  /// Data is internal and longer than the content, so any direct reader must stop at Length.
  /// </summary>
  internal byte[] Data = new byte[0];

  public ByteBuffer()
  {
    this._length = 0;
    // Data is still empty here, so NextCapacity returns 256.
    this.Data = new byte[this.NextCapacity()];
  }

  public ByteBuffer(int capacity)
  {
    this._length = 0;
    this.Data = new byte[capacity];
  }

  public ByteBuffer(byte[] source)
  {
    switch (source == null ? 0 : 1)
    {
      case 0:
        this.Reset();
        break;
      default:
        this._length = source.Length;
        // Capacity is the larger of 256 and the source length; a 1000-byte source gets a 1000-byte
        // array.
        this.Data = new byte[Math.Max(this.NextCapacity(), this._length)];
        Buffer.BlockCopy((Array) source, 0, (Array) this.Data, 0, this._length);
        break;
    }
  }

  public ByteBuffer(byte[] source, int offset, int count)
  {
    switch (source == null ? 0 : 1)
    {
      case 0:
        this.Reset();
        break;
      default:
        this._length = count;
        this.Data = new byte[Math.Max(this.NextCapacity(), this._length)];
        Buffer.BlockCopy((Array) source, offset, (Array) this.Data, 0, this._length);
        break;
    }
  }

  ~ByteBuffer() => this.Reset();

  /// <summary>
  /// Walks back from the last valid byte while it equals any byte of the encoded trimChars, then
  /// shortens _length by that count; Data itself is untouched. Trimming "ab  " with " " leaves
  /// length 2.
  /// </summary>
  public void TrimEnd(string trimChars)
  {
    if (trimChars.Length == 0)
      return;
    byte[] bytes = Encoding.Default.GetBytes(trimChars);
    int index1 = 0;
    for (int index2 = this._length - 1; index2 >= 0; --index2)
    {
      bool flag = false;
      for (int index3 = 0; index3 < bytes.Length; ++index3)
      {
        if ((int) this.Data[index2] == (int) bytes[index3])
        {
          flag = true;
          break;
        }
      }
      if (!flag)
        break;
      ++index1;
    }
    this._length -= index1;
  }

  public void Append(string text)
  {
    byte[] bytes = Encoding.Default.GetBytes(text);
    this.Append(bytes);
  }

  public void Clear() => this._length = 0;

  public byte[] ToArray()
  {
    byte[] array = new byte[this._length];
    Buffer.BlockCopy((Array) this.Data, 0, (Array) array, 0, this._length);
    return array;
  }

  public byte[] ToArray(int count)
  {
    byte[] array = new byte[count];
    Buffer.BlockCopy((Array) this.Data, 0, (Array) array, 0, count);
    return array;
  }

  /// <summary>
  /// Grows only when free space is not strictly greater than count, so exactly count free bytes
  /// still triggers growth. Example: capacity 256, length 200, count 100 gives 56 free, so the new
  /// size is (256+100)*2 = 712 and the 200 valid bytes are copied over.
  /// </summary>
  private void EnsureCapacity(int count)
  {
    if (this.Data.Length - this._length > count)
      return;
    byte[] sourceArray = this.Data;
    int length = this._length;
    int val1 = this.Data.Length + count;
    // At or above 10485760 the new size adds that amount instead of doubling.
    this.Data = new byte[val1 >= 10485760 /*0x9FE400*/ ? val1 + 10485760 /*0x9FE400*/ : val1 * 2];
    Buffer.BlockCopy((Array) sourceArray, 0, (Array) this.Data, 0, length);
    this._length = length;
  }

  public void Append(byte[] bytes) => this.Append(bytes, 0, bytes.Length);

  /// <summary>
  /// Copies reader.zvamlvln from index reader.zvamlvlo through its end; the next overload takes
  /// count bytes from the same start.
  /// </summary>
  public void Append(zdbwwhci reader)
  {
    this.Append(reader.zvamlvln, reader.zvamlvlo, reader.zvamlvln.Length - reader.zvamlvlo);
  }

  public void Append(zdbwwhci reader, int count)
  {
    this.Append(reader.zvamlvln, reader.zvamlvlo, count);
  }

  public void Append(byte value)
  {
    byte[] numArray = new byte[1];
    numArray[0] = value;
    this.Append(numArray);
  }

  public void Append(byte[] bytes, int offset, int count)
  {
    this.EnsureCapacity(count);
    Buffer.BlockCopy((Array) bytes, offset, (Array) this.Data, this._length, count);
    this._length += count;
  }

  public void Append(ByteBuffer other) => this.Append(other.Data, 0, other.Length);

  /// <summary>
  /// Also run by the finalizer and by the constructors when given a null source.
  /// </summary>
  public void Reset()
  {
    this._length = 0;
    this.Data = new byte[2];
  }

  /// <summary>
  /// Used only by the constructors; an empty Data yields 256, otherwise the size doubles or, above
  /// 10485760, grows by that amount.
  /// </summary>
  private int NextCapacity()
  {
    if (this.Data.Length == 0)
      return 256 /*0x0100*/;
    return this.Data.Length > 10485760 /*0x9FE400*/ ? this.Data.Length + 10485760 /*0x9FE400*/ : this.Data.Length * 2;
  }

  public int Length => this._length;

  public int IndexOf(string text)
  {
    byte[] bytes = Encoding.ASCII.GetBytes(text);
    return this.IndexOf(bytes);
  }

  public int IndexOf(byte value)
  {
    for (int index = 0; index < this._length; ++index)
    {
      if ((int) this.Data[index] == (int) value)
        return index;
    }
    return -1;
  }

  public int IndexOf(char value) => this.IndexOf((byte) value);

  /// <summary>
  /// A null or empty pattern returns -1, and the scan stops once fewer than pattern.Length bytes
  /// remain after a start index.
  /// </summary>
  public int IndexOf(byte[] pattern)
  {
    if ((pattern == null ? 0 : 1) == 0)
      return -1;
    if ((pattern.Length == 0 ? 0 : 1) == 0)
      return -1;
    if (this._length < pattern.Length)
      return -1;
    for (int index1 = 0; index1 < this._length; ++index1)
    {
      if (this._length - index1 < pattern.Length)
        return -1;
      int index2 = index1;
      int index3 = 0;
      while (index2 < this._length && index3 < pattern.Length && (int) this.Data[index2] == (int) pattern[index3])
      {
        ++index2;
        ++index3;
      }
      if (index3 == pattern.Length)
        return index1;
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
    if ((pattern == null ? 0 : 1) == 0)
      return -1;
    if ((pattern.Length == 0 ? 0 : 1) == 0)
      return -1;
    // No remaining-length check is needed: the inner loop stops at _length, so a start too close
    // to the end cannot reach a full match.
    for (int index1 = this._length - 1; index1 >= 0; --index1)
    {
      int index2 = index1;
      int index3 = 0;
      while (index2 < this._length && index3 < pattern.Length && (int) this.Data[index2] == (int) pattern[index3])
      {
        ++index2;
        ++index3;
      }
      if (index3 == pattern.Length)
        return index1;
    }
    return -1;
  }

  public int LastIndexOf(char value) => this.LastIndexOf((byte) value);

  public int LastIndexOf(byte value)
  {
    for (int index = this._length - 1; index >= 0; --index)
    {
      if ((int) this.Data[index] == (int) value)
        return index;
    }
    return -1;
  }

  public override string ToString() => Encoding.Default.GetString(this.Data, 0, this._length);
}
