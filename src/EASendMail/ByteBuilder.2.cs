/*
 * Collects bytes from ByteData values, arrays or single bytes in a growing in-memory stream. It
 * hands the result back as a new array, a ByteData or decoded text, and Clear empties it for
 * reuse.
 */
using System.IO;
using System.Text;

namespace EASendMail;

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

    public void Append(ByteData data)
    {
        this.Append(data.Data, 0, data.Length);
    }

    public void Append(byte[] buffer, int offset, int count)
    {
        this.stream.Write(buffer, offset, count);
    }

    public void Append(byte[] buffer)
    {
        this.stream.Write(buffer, 0, buffer.Length);
    }

    public void Append(byte value)
    {
        this.stream.WriteByte(value);
    }

    /// <summary>
    /// The stream length is narrowed to int, which matches the sizes of the arrays it returns.
    /// </summary>
    public int Length => (int)this.stream.Length;

    public ByteData ToByteData()
    {
        return new ByteData(this.stream.ToArray());
    }

    public string GetString(Encoding encoding)
    {
        byte[] numArray = this.stream.ToArray();
        return encoding.GetString(numArray, 0, numArray.Length);
    }

    public byte[] ToArray() => this.stream.ToArray();

    public void Clear()
    {
        // Rewinding before truncating makes the next Append write from position zero.
        this.stream.Seek(0L, SeekOrigin.Begin);
        this.stream.SetLength(0L);
    }
}
