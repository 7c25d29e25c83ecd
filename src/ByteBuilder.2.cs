/*
 * Collects bytes in a growable in-memory stream and returns them as a ByteBlock, a byte array or
 * decoded text. Each append writes at the stream's current position, and Clear empties the stream
 * so the builder can be reused.
 */
using System.IO;
using System.Text;

internal sealed class ByteBuilder
{
  private MemoryStream stream;

  public ByteBuilder()
  {
    this.stream = new MemoryStream();
  }

  public ByteBuilder(int capacity)
  {
    this.stream = new MemoryStream(capacity);
  }

  public void AppendBlock(ByteBlock block) => this.AppendBytes(block.Data, 0, block.Length);

  public void AppendBytes(byte[] buffer, int offset, int count)
  {
    this.stream.Write(buffer, offset, count);
  }

  public void AppendBytes(byte[] buffer) => this.stream.Write(buffer, 0, buffer.Length);

  public void AppendByte(byte value) => this.stream.WriteByte(value);

  public int Length => (int) this.stream.Length;

  /// <summary>
  /// ToBlock, GetString and ToArray each take a new copy of the bytes written so far, so later
  /// appends do not change a result already returned.
  /// </summary>
  public ByteBlock ToBlock() => new ByteBlock(this.stream.ToArray());

  public string GetString(Encoding encoding)
  {
    byte[] array = this.stream.ToArray();
    return encoding.GetString(array, 0, array.Length);
  }

  public byte[] ToArray() => this.stream.ToArray();

  public void Clear()
  {
    this.stream.Seek(0L, SeekOrigin.Begin);
    this.stream.SetLength(0L);
  }
}
