/// <summary>
/// Collects bytes in a growable in-memory stream and returns them as a copied array, a ByteString
/// or decoded text. Writes land at the current end, and Clear rewinds and truncates, so Length
/// counts only the bytes written since construction or the last Clear.
/// </summary>
internal sealed class ByteBuffer {

    private System.IO.MemoryStream stream;

    public ByteBuffer() {
        stream = new System.IO.MemoryStream();
    }

    public ByteBuffer(int capacity) {
        stream = new System.IO.MemoryStream(capacity);
    }

    public void Append(ByteString block) {
        Write(block.Bytes, 0, block.Length);
    }

    public void Write(byte[] data, int offset, int count) {
        stream.Write(data, offset, count);
    }

    public void Write(byte[] data) {
        stream.Write(data, 0, data.Length);
    }

    public void WriteByte(byte value) {
        stream.WriteByte(value);
    }

    public int Length {
        get {
            return (int)stream.Length;
        }
    }

    public ByteString ToBlock() {
        // ToArray copies only the written bytes and not the spare capacity, so later writes leave
        // the returned block unchanged.
        return new ByteString(stream.ToArray());
    }

    public string GetString(System.Text.Encoding encoding) {
        byte[] data = stream.ToArray();
        return encoding.GetString(data, 0, data.Length);
    }

    public byte[] ToArray() {
        return stream.ToArray();
    }

    public void Clear() {
        // Rewinding and truncating lets the buffer be reused. The stream keeps the capacity it
        // grew to before.
        stream.Seek(0, System.IO.SeekOrigin.Begin);
        stream.SetLength(0);
    }
}
