/*
 * Accumulates bytes in a growable in-memory stream and returns the whole content as a copied
 * array, as a new zxwdiete, or as text decoded with a caller-chosen encoding; zjrwtttv empties it
 * so it can be reused.
 */
using System.IO;
using System.Text;

internal sealed class zxwdietf
{
	private MemoryStream stream;

	public zxwdietf()
	{
		stream = new MemoryStream();
	}

	public zxwdietf(int capacity)
	{
		stream = new MemoryStream(capacity);
	}

	public void zjrwttto(zxwdiete data)
	{
		// Only the first zqtxjvpp bytes of the wrapped array are written, starting at index 0.
		zjrwtttp(data.zqtxjvpq, 0, data.zqtxjvpp);
	}

	public void zjrwtttp(byte[] buffer, int offset, int count)
	{
		stream.Write(buffer, offset, count);
	}

	public void zjrwtttq(byte[] buffer)
	{
		stream.Write(buffer, 0, buffer.Length);
	}

	public void zjrwtttr(byte value)
	{
		stream.WriteByte(value);
	}

	public int zgnkgwpo => (int)stream.Length;

	public zxwdiete zjrwttts()
	{
		return new zxwdiete(stream.ToArray());
	}

	public string zjrwtttt(Encoding encoding)
	{
		byte[] array = stream.ToArray();
		return encoding.GetString(array, 0, array.Length);
	}

	public byte[] zjrwtttu()
	{
		return stream.ToArray();
	}

	public void zjrwtttv()
	{
		// Rewinds and truncates, so the next write starts at position 0 of an empty buffer.
		stream.Seek(0L, SeekOrigin.Begin);
		stream.SetLength(0L);
	}
}
