/*
 * Collects bytes in a growable MemoryStream and hands them back as an array, a zhgfltmm, or text
 * in a given encoding. Each read-out copies the whole content, so later appends do not change what
 * was already returned.
 */
using System.IO;
using System.Text;
using EASendMail;
namespace EASendMail {
/// <summary>
/// A memory char stream for SMTP core class
/// </summary>
///
internal sealed class MemoryCharStream
{
    private MemoryStream memoryStream;
    public MemoryCharStream()
    {
        memoryStream = new MemoryStream();
    }

    public MemoryCharStream(int capacity)
    {
        memoryStream = new MemoryStream(capacity);
    }

    public void Append(zhgfltmm AStream)
    {
        // Passes zlwnfjiq as the source array and zlwnfjip as the byte count, starting at offset
        // 0.
        Append(AStream.zlwnfjiq, 0, AStream.zlwnfjip);
    }

    public void Append(byte[] buffer, int offset, int length)
    {
        memoryStream.Write(buffer, offset, length);
    }

    public void Append(byte[] buffer)
    {
        memoryStream.Write(buffer, 0, buffer.Length);
    }

    public void AppendByte(byte bt)
    {
        memoryStream.WriteByte(bt);
    }

    public int Length
    {
        get
        {
            return (int)memoryStream.Length;
        }
    }

    public zhgfltmm ToByteStream()
    {
        return new zhgfltmm(memoryStream.ToArray());
    }

    public string GetString(Encoding encoding)
    {
        var text = memoryStream.ToArray();
        return encoding.GetString(text, 0, text.Length);
    }

    public byte[] ToArray()
    {
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Returns position and length to zero so the next Append writes from the start; the stream's
    /// allocated capacity is kept.
    /// </summary>
    public void Reset()
    {
        memoryStream.Seek(0, SeekOrigin.Begin);
        memoryStream.SetLength(0);
    }
}
}
