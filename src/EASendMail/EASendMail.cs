/*
 * Turns raw header bytes into a HeaderCollection, pulls integer values out of DER data, and builds
 * DER encodings of an RSA key. HeaderParser splits the bytes into logical lines at LF, joins
 * folded lines, and splits each line into a name and a value at its first colon. DerIntegerReader
 * walks tag-length-value elements, descends into container tags and collects INTEGER contents up
 * to a limit. Its stream field is shared with ReadLength, so ReadLength works only during Read.
 * RsaKeyEncoder nests every structure by concatenating outputs of one Encode helper, which puts a
 * tag and a shortest-form length in front of the content.
 */
namespace EASendMail
{
	internal sealed class HeaderParser
	{
		public static HeaderCollection Parse(byte[] data, int offset, int count)
		{
			HeaderCollection headers = new HeaderCollection();
			int end = offset + count;
			int lineStart = offset;
			while (offset < end)
			{
				// Only an LF (10) can end a line; every other byte just extends the current line.
				if (data[offset++] != 10)
				{
					continue;
				}
				// An LF followed by a space (32) or tab (9) is a folded continuation, so "Subject:
				// a\r\n b\r\n" becomes one line that keeps the embedded break.
				if (offset < end && (data[offset] == 32 || data[offset] == 9))
				{
					continue;
				}
				zgbybyjs line = new zgbybyjs(data, lineStart, offset - lineStart);
				lineStart = offset;
				// When zymxllxi accepts the line, parsing stops and every remaining byte is
				// ignored; moving lineStart to end also skips the trailing-line step below.
				if (zgbybyjs.zymxllxi(line))
				{
					offset = end;
					lineStart = end;
					break;
				}
				HeaderItem item;
				if (TryParseLine(line, out item))
				{
					headers.Add(item);
				}
			}
			// Bytes after the last newline form a final header without a line break.
			HeaderItem last;
			if (lineStart < end && TryParseLine(new zgbybyjs(data, lineStart, end - lineStart), out last))
			{
				headers.Add(last);
			}
			return headers;
		}

		private static bool TryParseLine(zgbybyjs line, out HeaderItem item)
		{
			item = null;
			// Splits at the first colon (58), so "X-Id: a:b" gives the name "X-Id" and the value
			// "a:b"; a line without a colon yields no header.
			int colon = line.zymxllxx(58);
			if (colon == -1)
			{
				return false;
			}
			zgbybyjs name = line.zymxllyj(0, colon).zymxllxe();
			zgbybyjs value = line.zymxllyi(colon + 1).zymxllxe();
			// An empty name after zymxllxe is rejected, so a line such as ": value" is dropped
			// instead of added.
			if (name.zddnthwh == 0)
			{
				return false;
			}
			item = new HeaderItem(name.ToString(), value.ToString());
			return true;
		}
	}

	internal class DerIntegerReader
	{
		public void Read(byte[] data, int maxCount)
		{
			// Integers is reused across calls and holds only the results of the latest Read.
			Integers.Clear();
			bool trimLeadingZero = true;
			try
			{
				stream = new System.IO.MemoryStream(data);
				int count = 0;
				while (count < maxCount && stream.Position < stream.Length)
				{
					int tag = stream.ReadByte();
					int length = ReadLength();
					// Tags 4 and 48 are entered rather than skipped: their length is read, and
					// their contents are then parsed as further elements.
					if (tag == 4 || tag == 48)
					{
						continue;
					}
					// For tag 3 only the single byte after the length is skipped before its
					// contents are parsed as nested elements.
					if (tag == 3)
					{
						stream.Seek(1L, System.IO.SeekOrigin.Current);
						continue;
					}
					if (tag != 2)
					{
						stream.Seek((long)length, System.IO.SeekOrigin.Current);
						continue;
					}
					// The INTEGER length is checked against the bytes left, so a truncated value
					// throws instead of allocating past the data.
					if (length > stream.Length - stream.Position)
					{
						throw new System.IO.InvalidDataException("Invalid DER length.");
					}
					byte[] value = new byte[length];
					stream.Read(value, 0, value.Length);
					int size = length;
					// An odd-length value with a leading zero loses that byte, e.g. 129 bytes
					// starting with 0 become 128 bytes; even-length values keep it.
					if (trimLeadingZero && size % 2 != 0 && value[0] == 0)
					{
						size--;
						byte[] src = value;
						value = new byte[size];
						System.Buffer.BlockCopy(src, 1, value, 0, value.Length);
					}
					Integers.Add(value);
					// Only INTEGER elements count toward maxCount, and reading stops once that
					// many are collected.
					count++;
				}
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
					stream = null;
				}
			}
		}

		/// <summary>
		/// Reads a DER length from the shared stream, so it must run while Read has the stream
		/// open.
		/// </summary>
		private int ReadLength()
		{
			int length = stream.ReadByte();
			if ((length & 128) == 0)
			{
				return length;
			}
			// Long form: the low seven bits give the number of length bytes, e.g. 0x82 0x01 0x00
			// means two bytes, right-aligned into [0,0,1,0], giving 256.
			int byteCount = length & 127;
			if (byteCount > 4)
			{
				throw new System.IO.InvalidDataException("Invalid DER length.");
			}
			byte[] buffer = new byte[4];
			stream.Read(buffer, 4 - byteCount, byteCount);
			length = ToInt32(buffer);
			// A value with its top bit set comes out negative as an int and is rejected.
			if (length < 0)
			{
				throw new System.IO.InvalidDataException("Invalid DER length.");
			}
			return length;
		}

		private int ToInt32(byte[] buffer)
		{
			if (System.BitConverter.IsLittleEndian)
			{
				// Reads the four bytes as big-endian on a little-endian machine, so [0,0,1,0]
				// becomes 256.
				return buffer[3] + (buffer[2] << 8) + (buffer[1] << 16) + (buffer[0] << 24);
			}
			return buffer[0] + (buffer[1] << 8) + (buffer[2] << 16) + (buffer[3] << 24);
		}

		public System.Collections.Generic.List<byte[]> Integers = new System.Collections.Generic.List<byte[]>();

		private System.IO.Stream stream;
	}

	internal class RsaKeyEncoder
	{
		public static readonly byte[] EncodedVersion = new byte[] { 2, 1, 0 };

		public static readonly byte[] RsaEncryptionOid = new byte[] { 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 1 };

		public static readonly byte[] NullParameters = new byte[] { 5, 0 };

		/// <summary>
		/// Produces the bare key structure; EncodePrivateKeyInfo wraps this same output with
		/// version and algorithm data.
		/// </summary>
		public static byte[] EncodePrivateKey(zgbybylf key)
		{
			return EncodeRsaPrivateKey(key);
		}

		public static byte[] EncodePublicKey(zgbybylf key)
		{
			return EncodeRsaPublicKey(key);
		}

		public static byte[] EncodeSubjectPublicKeyInfo(zgbybylf key)
		{
			byte[] algorithm = EncodeAlgorithmIdentifier();
			byte[] publicKey = EncodeRsaPublicKey(key);
			byte[] bits = new byte[publicKey.Length + 1];
			// The zero byte goes in front of the encoded public key inside the bit string,
			// matching the single byte DerIntegerReader skips after tag 3.
			bits[0] = 0;
			System.Buffer.BlockCopy(publicKey, 0, bits, 1, publicKey.Length);
			byte[] bitString = Encode(zgbybyld.zrgtivhp, bits);
			byte[] content = new byte[algorithm.Length + bitString.Length];
			int offset = 0;
			System.Buffer.BlockCopy(algorithm, 0, content, offset, algorithm.Length);
			offset += algorithm.Length;
			System.Buffer.BlockCopy(bitString, 0, content, offset, bitString.Length);
			return Encode(zgbybyld.zrgtivht, content);
		}

		public static byte[] EncodePrivateKeyInfo(zgbybylf key)
		{
			byte[] algorithm = EncodeAlgorithmIdentifier();
			byte[] privateKey = EncodeRsaPrivateKey(key);
			byte[] octetString = Encode(zgbybyld.zrgtivhq, privateKey);
			// Content order is version, algorithm identifier, then the key wrapped in zrgtivhq.
			byte[] content = new byte[EncodedVersion.Length + algorithm.Length + octetString.Length];
			int offset = 0;
			System.Buffer.BlockCopy(EncodedVersion, 0, content, offset, EncodedVersion.Length);
			offset += EncodedVersion.Length;
			System.Buffer.BlockCopy(algorithm, 0, content, offset, algorithm.Length);
			offset += algorithm.Length;
			System.Buffer.BlockCopy(octetString, 0, content, offset, octetString.Length);
			offset += octetString.Length;
			return Encode(zgbybyld.zrgtivht, content);
		}

		private static byte[] EncodeAlgorithmIdentifier()
		{
			byte[] content = new byte[RsaEncryptionOid.Length + NullParameters.Length];
			int offset = 0;
			System.Buffer.BlockCopy(RsaEncryptionOid, 0, content, offset, RsaEncryptionOid.Length);
			offset += RsaEncryptionOid.Length;
			System.Buffer.BlockCopy(NullParameters, 0, content, offset, NullParameters.Length);
			return Encode(zgbybyld.zrgtivht, content);
		}

		private static byte[] EncodeRsaPublicKey(zgbybylf key)
		{
			byte[] modulus = EncodeValue(zgbybyld.zrgtivho, key.zsaxcuqw, true);
			byte[] exponent = EncodeValue(zgbybyld.zrgtivho, key.zsaxcuqx, true);
			byte[] content = new byte[modulus.Length + exponent.Length];
			int offset = 0;
			System.Buffer.BlockCopy(modulus, 0, content, 0, modulus.Length);
			offset += modulus.Length;
			System.Buffer.BlockCopy(exponent, 0, content, offset, exponent.Length);
			return Encode(zgbybyld.zrgtivht, content);
		}

		private static byte[] EncodeRsaPrivateKey(zgbybylf key)
		{
			// Parts are kept in this fixed order, the version and then eight key fields, because a
			// reader identifies them only by position.
			System.Collections.Generic.List<byte[]> parts = new System.Collections.Generic.List<byte[]>();
			parts.Add(EncodedVersion);
			parts.Add(EncodeValue(zgbybyld.zrgtivho, key.zsaxcuqw, true));
			parts.Add(EncodeValue(zgbybyld.zrgtivho, key.zsaxcuqx, true));
			parts.Add(EncodeValue(zgbybyld.zrgtivho, key.zsaxcuqy, true));
			parts.Add(EncodeValue(zgbybyld.zrgtivho, key.zsaxcuqz, true));
			parts.Add(EncodeValue(zgbybyld.zrgtivho, key.zsaxcura, true));
			parts.Add(EncodeValue(zgbybyld.zrgtivho, key.zsaxcurb, true));
			parts.Add(EncodeValue(zgbybyld.zrgtivho, key.zsaxcurc, true));
			parts.Add(EncodeValue(zgbybyld.zrgtivho, key.zsaxcurd, true));
			// The first pass sizes the buffer exactly, so the second pass can copy every part
			// without resizing.
			int total = 0;
			for (int i = 0; i < parts.Count; i++)
			{
				total += parts[i].Length;
			}
			byte[] content = new byte[total];
			int offset = 0;
			for (int i = 0; i < parts.Count; i++)
			{
				byte[] part = parts[i];
				System.Buffer.BlockCopy(part, 0, content, offset, part.Length);
				offset += part.Length;
			}
			return Encode(zgbybyld.zrgtivht, content);
		}

		private static byte[] EncodeHeader(zgbybyld tag, int length)
		{
			// Short lengths fit in one byte; longer ones use a count byte plus the significant
			// length bytes.
			if (length < 128)
			{
				return new byte[] { (byte)tag, (byte)length };
			}
			byte[] lengthBytes = new byte[4];
			int first = WriteLength(length, lengthBytes);
			byte[] header = new byte[6 - first];
			int index = 0;
			header[index++] = (byte)tag;
			// For length 300, WriteLength gives [0,0,1,44] and first 2, so the header is tag, 130,
			// 1, 44: four bytes, matching 6 - first.
			header[index++] = (byte)(132 - first);
			for (int i = first; i < lengthBytes.Length; i++)
			{
				header[index++] = lengthBytes[i];
			}
			return header;
		}

		private static byte[] EncodeValue(zgbybyld tag, byte[] content, bool unsigned)
		{
			// A leading byte of 128 or more would make the integer read as negative, so a zero is
			// prepended, e.g. a 256-byte modulus starting 0xC3 is encoded as 257 bytes.
			if (unsigned && content.Length != 0 && content[0] >= 128)
			{
				byte[] padded = new byte[content.Length + 1];
				padded[0] = 0;
				System.Buffer.BlockCopy(content, 0, padded, 1, content.Length);
				return Encode(tag, padded);
			}
			return Encode(tag, content);
		}

		private static byte[] Encode(zgbybyld tag, byte[] content)
		{
			byte[] header = EncodeHeader(tag, content.Length);
			byte[] result = new byte[header.Length + content.Length];
			System.Buffer.BlockCopy(header, 0, result, 0, header.Length);
			System.Buffer.BlockCopy(content, 0, result, header.Length, content.Length);
			return result;
		}

		private static int WriteLength(int value, byte[] buffer)
		{
			if (System.BitConverter.IsLittleEndian)
			{
				buffer[3] = (byte)(value & 255);
				buffer[2] = (byte)((value & 65280) >> 8);
				buffer[1] = (byte)((value & 16711680) >> 16);
				buffer[0] = (byte)((value & 4278190080L) >> 24);
			}
			else
			{
				buffer[0] = (byte)(value & 255);
				buffer[1] = (byte)((value & 65280) >> 8);
				buffer[2] = (byte)((value & 16711680) >> 16);
				buffer[3] = (byte)((value & 4278190080L) >> 24);
			}
			// Returns the index of the first nonzero byte so EncodeHeader can drop leading zeros,
			// e.g. 300 gives 2; the value 0 returns 0.
			for (int i = 0; i < 4; i++)
			{
				if (buffer[i] != 0)
				{
					return i;
				}
			}
			return 0;
		}
	}
}
