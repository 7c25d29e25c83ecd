/*
 * Collects bytes in a growable in-memory stream and returns them as a copied array, a zbbyqmmt
 * wrapper or decoded text. Appends always write at the current position, so bytes stay in call
 * order, and Clear empties the builder so the same instance can be reused.
 */
using System.IO;
using System.Text;

namespace EASendMail {
	internal sealed class ByteBuilder {
    private MemoryStream stream;

    public ByteBuilder() {
      stream = new MemoryStream();
    }

    public ByteBuilder(int capacity) {
      stream = new MemoryStream(capacity);
    }

    /// <summary>
    /// Appends the first zbbyqmmt.zgrbwhyf bytes of the wrapper's zgrbwhyg array, starting at index
    /// 0.
    /// </summary>
    public void AppendBuffer(zbbyqmmt buffer) {
      AppendRange(buffer.zgrbwhyg, 0, buffer.zgrbwhyf);
    }

    public void AppendRange(byte[] data, int offset, int count) {
      stream.Write(data, offset, count);
    }

    public void AppendBytes(byte[] data) {
      stream.Write(data, 0, data.Length);
    }

    public void AppendByte(byte value) {
      stream.WriteByte(value);
    }

    public int Length {
      get {
        return (int)stream.Length;
      }
    }

    public zbbyqmmt ToBuffer() {
      return new zbbyqmmt(stream.ToArray());
    }

    /// <summary>
    /// Decodes a fresh copy of the whole content, so later appends do not change a string already
    /// returned.
    /// </summary>
    public string GetString(Encoding encoding) {
      byte[] bytes = stream.ToArray();
      return encoding.GetString(bytes, 0, bytes.Length);
    }

    public byte[] ToArray() {
      return stream.ToArray();
    }

    /// <summary>
    /// Rewinds and truncates to zero length, so the next append starts at the beginning. The
    /// stream's allocated capacity is kept.
    /// </summary>
    public void Clear() {
      stream.Seek(0, SeekOrigin.Begin);
      stream.SetLength(0);
    }
	}
}
