/// <summary>
/// Growable in-memory byte buffer; every read returns a fresh copy of the bytes written so far, so
/// later writes never alter earlier results.
/// </summary>
internal sealed class zhdrvvom {

    private System.IO.MemoryStream stream;

    public zhdrvvom() {
        stream = new System.IO.MemoryStream();
    }

    public zhdrvvom(int capacity) {
        stream = new System.IO.MemoryStream(capacity);
    }

    public void zwpawxll(ByteString block) {
        zwpawxlm(block.Bytes, 0, block.Length);
    }

    public void zwpawxlm(byte[] data, int offset, int count) {
        stream.Write(data, offset, count);
    }

    public void zwpawxln(byte[] data) {
        stream.Write(data, 0, data.Length);
    }

    public void zwpawxlo(byte value) {
        stream.WriteByte(value);
    }

    public int zjrbrium {
        get {
            // Narrowed to int, so lengths past int.MaxValue would not be reported correctly.
            return (int)stream.Length;
        }
    }

    public ByteString zwpawxlp() {
        return new ByteString(stream.ToArray());
    }

    public string zwpawxlq(System.Text.Encoding encoding) {
        byte[] data = stream.ToArray();
        return encoding.GetString(data, 0, data.Length);
    }

    public byte[] zwpawxlr() {
        return stream.ToArray();
    }

    /// <summary>
    /// Rewinds before truncating so the next write starts at offset zero rather than past the old
    /// end.
    /// </summary>
    public void zwpawxls() {
        stream.Seek(0, System.IO.SeekOrigin.Begin);
        stream.SetLength(0);
    }
}
