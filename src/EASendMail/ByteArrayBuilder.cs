/*
 * Collects bytes in a growable MemoryStream. Callers append raw arrays, single bytes or zkquxuqm
 * contents piece by piece, then take a copy of everything written as an array, a zkquxuqm or text
 * decoded with a given encoding. Clear empties it so it can be reused.
 */
using System.IO;
using System.Net.Sockets;

using System.Text;
using System.Runtime.CompilerServices;
using EASendMail;

namespace EASendMail
{
	internal sealed class ByteArrayBuilder
	{
		private MemoryStream stream;

		public ByteArrayBuilder()
		{
			stream = new MemoryStream();
		}

		public ByteArrayBuilder(int capacity)
		{
			stream = new MemoryStream(capacity);
		}

		public void Append(zkquxuqm data)
		{
			// Writes the first (int)data.zanodvig bytes of data.zanodvih.
			this.Append(data.zanodvih, 0, (int)data.zanodvig);
		}

		public void Append(byte[] data, int offset, int count)
		{
			stream.Write(data, offset, count);
		}

		public void Append(byte[] data)
		{
			stream.Write(data, 0, data.Length);
		}

		public void Append(byte value)
		{
			stream.WriteByte(value);
		}

		public int Length
		{
			get
			{
				return (int)stream.Length;
			}
		}

		public zkquxuqm ToBuffer()
		{
			return new zkquxuqm(stream.ToArray());
		}

		public string GetString(Encoding encoding)
		{
			byte[] arrByte = stream.ToArray();
			return encoding.GetString(arrByte, 0, arrByte.Length);
		}

		public byte[] ToArray()
		{
			return stream.ToArray();
		}

		public void Clear()
		{
			// Seek and SetLength together leave the stream empty with its write position at zero,
			// so the next Append starts at the beginning.
			stream.Seek(0L, SeekOrigin.Begin);
			stream.SetLength(0L);
		}

	}
}
