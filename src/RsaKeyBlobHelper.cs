/*
 * Reads RSA key material from text into a zxwdieur, prints it, and writes it back out in several
 * binary forms. ParseKey trims the text and takes one of two paths. If the text starts with a
 * known prefix, it reads a label and a body and picks a parser by the label. Otherwise it decodes
 * the whole text and picks a parser by the decoded byte count. Each Parse method reads a fixed
 * number of entries with zxwdieun and copies them into the key's fields. The To* methods either
 * hand the key to zxwdieuo or, for the two blob forms, lay it out here. Everything is static and
 * keeps no shared state.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal class RsaKeyBlobHelper
{
	/// <summary>
	/// Marshalled as a sequential struct of byte, byte, ushort and uint, so StructToBytes yields 8
	/// bytes in host byte order.
	/// </summary>
	private struct BlobHeader
	{
		public byte Type;
		public byte Version;
		public ushort Reserved;
		public uint KeyAlgorithm;
	};

	/// <summary>
	/// Three uints, so StructToBytes yields 12 bytes, written straight after the BlobHeader bytes.
	/// </summary>
	private struct RsaPublicKeyHeader
	{
		public uint Magic;
		public uint BitLength; // length of key in bits 
		public uint PublicExponent;
	};


	/// <summary>
	/// When zvnvthxh is null or empty, only the first two fields are printed and the method returns
	/// early. Each printed field is written as its length, then its bytes, then a closing line.
	/// </summary>
	public static void DumpKey(zxwdieur key)
	{
		Console.WriteLine((key.zvnvthxh != null) ? xwdievd.zyxyxwot(21365) : xwdievd.zyxyxwot(23185));

		Console.Write(xwdievd.zyxyxwot(21322), key.zvnvthxf.Length);
		DumpBytes(key.zvnvthxf);
		Console.WriteLine(xwdievd.zyxyxwot(21349));

		Console.Write(xwdievd.zyxyxwot(21336), key.zvnvthxg.Length);
		DumpBytes(key.zvnvthxg);
		Console.WriteLine(xwdievd.zyxyxwot(21349));

		if (key.zvnvthxh == null || key.zvnvthxh.Length == 0)
			return;

		Console.Write(xwdievd.zyxyxwot(21307), key.zvnvthxh.Length);
		DumpBytes(key.zvnvthxh);
		Console.WriteLine(xwdievd.zyxyxwot(21349));

		Console.Write(xwdievd.zyxyxwot(21277), key.zvnvthxi.Length);
		DumpBytes(key.zvnvthxi);
		Console.WriteLine(xwdievd.zyxyxwot(21349));

		Console.Write(xwdievd.zyxyxwot(21282), key.zvnvthxj.Length);
		DumpBytes(key.zvnvthxj);
		Console.WriteLine(xwdievd.zyxyxwot(21349));

		Console.Write(xwdievd.zyxyxwot(21302), key.zvnvthxk.Length);
		DumpBytes(key.zvnvthxk);
		Console.WriteLine(xwdievd.zyxyxwot(21349));

		Console.Write(xwdievd.zyxyxwot(20708), key.zvnvthxl.Length);
		DumpBytes(key.zvnvthxl);
		Console.WriteLine(xwdievd.zyxyxwot(21349));

		Console.Write(xwdievd.zyxyxwot(20688), key.zvnvthxm.Length);
		DumpBytes(key.zvnvthxm);
		Console.WriteLine(xwdievd.zyxyxwot(21349));
	}


	/// <summary>
	/// Writes each byte with one format string and a separator between bytes but not after the last
	/// one; an empty array writes nothing.
	/// </summary>
	private static void DumpBytes(byte[] data)
	{
		for (int i = 0; i < data.Length; i += 1) {
			Console.Write(xwdievd.zyxyxwot(20506), data[i]);
			if (i < data.Length - 1) {
				Console.Write(xwdievd.zyxyxwot(20972));
			}
		}
	}


	public static zxwdieur ParseKey(string text)
	{
		if (String.IsNullOrEmpty(text)) {
			throw new InvalidDataException();
		}

		string body = text.Trim();
		string prefix = xwdievd.zyxyxwot(20974);
		// The prefix comparison ignores case and only checks the start of the trimmed text, so
		// anything after the prefix is left for the label and body split.
		if (String.Compare(body, 0, prefix, 0, prefix.Length, true) == 0) {
			body = body.Substring(prefix.Length);

			string separator = xwdievd.zyxyxwot(20915);
			int index = body.IndexOf(separator);
			if (index == -1) {
				throw new InvalidDataException();
			}

			string type = body.Substring(0, index).Trim();
			body = body.Substring(index + separator.Length).Trim();
			// Only the text up to a second separator, if any, is decoded; anything after it is
			// dropped.
			index = body.IndexOf(separator);
			if (index != -1) {
				body = body.Substring(0, index);
			}

			byte[] encoded = Encoding.UTF8.GetBytes(body);
			byte[] data = zxwdieub.zfhaoare(encoded, 0, encoded.Length);

			string pkcs8PrivateKey = xwdievd.zyxyxwot(20905);
			// A label matches when it begins with the candidate string, ignoring case, so trailing
			// extra characters still match. The checks run in this order and the first match wins.
			if (String.Compare(type, 0, pkcs8PrivateKey, 0, pkcs8PrivateKey.Length, true) == 0) {
				return ParsePkcs8PrivateKey(data);
			}

			string rsaPrivateKey = xwdievd.zyxyxwot(20873);
			if (String.Compare(type, 0, rsaPrivateKey, 0, rsaPrivateKey.Length, true) == 0) {
				return ParseRsaPrivateKey(data);
			}

			string subjectPublicKeyInfo = xwdievd.zyxyxwot(20857);
			if (String.Compare(type, 0, subjectPublicKeyInfo, 0, subjectPublicKeyInfo.Length, true) == 0) {
				return ParseSubjectPublicKeyInfo(data);
			}

			string rsaPublicKey = xwdievd.zyxyxwot(20794);
			if (String.Compare(type, 0, rsaPublicKey, 0, rsaPublicKey.Length, true) == 0) {
				return ParseRsaPublicKey(data);
			}
			throw new InvalidDataException();
		}

		byte[] bytes = Encoding.UTF8.GetBytes(body);
		byte[] der = zxwdieub.zfhaoare(bytes, 0, bytes.Length);
		int length = der.Length;

		// Without a label, the decoded length alone picks the parser. The ranges in the four
		// checks do not overlap, so at most one applies. For example, 140 bytes goes to
		// ParseRsaPublicKey and 1190 goes to ParseRsaPrivateKey; a length outside every range
		// throws.
		if ((length >= 604 && length <= 611) || (length >= 1187 && length <= 1194) || (length >= 2344 && length <= 2351)) {
			return ParseRsaPrivateKey(der);
		}

		if ((length >= 139 && length <= 140) || (length >= 269 && length <= 270) || (length >= 525 && length <= 526)) {
			return ParseRsaPublicKey(der);
		}

		if ((length >= 630 && length <= 637) || (length >= 1213 && length <= 1220) || (length >= 2370 && length <= 2377)) {
			return ParsePkcs8PrivateKey(der);
		}

		if ((length >= 161 && length <= 162) || (length >= 293 && length <= 294) || (length >= 549 && length <= 550)) {
			return ParseSubjectPublicKeyInfo(der);
		}

		throw new InvalidDataException();
	}


	public static zxwdieur ParsePkcs8PrivateKey(byte[] data)
	{
		zxwdieun reader = new zxwdieun();
		// Entries 0 and 1 are read but not copied, so the key fields come from entries 2 to 9.
		// Fewer than ten entries throws InvalidDataException.
		reader.zjryfmmu(data, 10);
		if (reader.ztdqkayd.Count >= 10) {
			return new zxwdieur {
				zvnvthxf = reader.ztdqkayd[2],
				zvnvthxg = reader.ztdqkayd[3],
				zvnvthxh = reader.ztdqkayd[4],
				zvnvthxi = reader.ztdqkayd[5],
				zvnvthxj = reader.ztdqkayd[6],
				zvnvthxk = reader.ztdqkayd[7],
				zvnvthxl = reader.ztdqkayd[8],
				zvnvthxm = reader.ztdqkayd[9]};
		}
		throw new InvalidDataException();
	}


	public static zxwdieur ParseSubjectPublicKeyInfo(byte[] data)
	{
		zxwdieun reader = new zxwdieun();
		// Takes entries 0 and 1 as zvnvthxf and zvnvthxg and leaves the other fields null, which
		// makes DumpKey stop after two fields.
		reader.zjryfmmu(data, 2);
		if (reader.ztdqkayd.Count >= 2) {
			return new zxwdieur {
				zvnvthxf = reader.ztdqkayd[0],
				zvnvthxg = reader.ztdqkayd[1]};
		}
		throw new InvalidDataException();
	}


	public static zxwdieur ParseRsaPrivateKey(byte[] data)
	{
		zxwdieun reader = new zxwdieun();
		// Entry 0 is skipped and entries 1 to 8 fill the eight key fields, one shift from
		// ParsePkcs8PrivateKey.
		reader.zjryfmmu(data, 9);
		if (reader.ztdqkayd.Count >= 9) {
			return new zxwdieur {
				zvnvthxf = reader.ztdqkayd[1],
				zvnvthxg = reader.ztdqkayd[2],
				zvnvthxh = reader.ztdqkayd[3],
				zvnvthxi = reader.ztdqkayd[4],
				zvnvthxj = reader.ztdqkayd[5],
				zvnvthxk = reader.ztdqkayd[6],
				zvnvthxl = reader.ztdqkayd[7],
				zvnvthxm = reader.ztdqkayd[8]};
		}
		throw new InvalidDataException();
	}


	public static zxwdieur ParseRsaPublicKey(byte[] data)
	{
		zxwdieun reader = new zxwdieun();
		reader.zjryfmmu(data, 2);
		if (reader.ztdqkayd.Count >= 2) {
			return new zxwdieur {
				zvnvthxf = reader.ztdqkayd[0],
				zvnvthxg = reader.ztdqkayd[1]};
		}
		throw new InvalidDataException();
	}


	public static byte[] ToPkcs8PrivateKey(zxwdieur key)
	{
		return zxwdieuo.zapdidof(key);
	}


	public static byte[] ToSubjectPublicKeyInfo(zxwdieur key)
	{
		return zxwdieuo.zapdidoe(key);
	}


	public static byte[] ToRsaPrivateKey(zxwdieur key)
	{
		return zxwdieuo.zapdidoc(key);
	}


	public static byte[] ToRsaPublicKey(zxwdieur key)
	{
		return zxwdieuo.zapdidod(key);
	}


	public static byte[] ToPrivateKeyBlob(zxwdieur key)
	{
		BlobHeader blobHeader = new BlobHeader();
		blobHeader.Type = 7;
		blobHeader.Version = 2;
		blobHeader.Reserved = 0;
		blobHeader.KeyAlgorithm = 0xA400;

		RsaPublicKeyHeader rsaHeader = new RsaPublicKeyHeader();
		rsaHeader.Magic = 0x32415352;
		// The bit length comes from the byte length of zvnvthxf, so a 256-byte array gives 2048.
		rsaHeader.BitLength = (uint)(key.zvnvthxf.Length * 8);
		rsaHeader.PublicExponent = ToUInt32(key.zvnvthxg);

		byte[] blobHeaderData = StructToBytes(blobHeader);
		byte[] rsaHeaderData = StructToBytes(rsaHeader);

		// zvnvthxf is copied before the in-place Array.Reverse below so the caller's key array is
		// not changed; ToFixedLength already returns new arrays.
		byte[] modulus = new byte[key.zvnvthxf.Length];
		Buffer.BlockCopy(key.zvnvthxf, 0, modulus, 0, modulus.Length);
		// Five fields are sized to half the modulus length and zvnvthxh to the full length. With a
		// 256-byte modulus the total is 8 + 12 + 256 + 5 × 128 + 256 = 1172 bytes.
		int halfLength = modulus.Length / 2;
		byte[] prime1 = ToFixedLength(key.zvnvthxi, halfLength);
		byte[] prime2 = ToFixedLength(key.zvnvthxj, halfLength);
		byte[] exponent1 = ToFixedLength(key.zvnvthxk, halfLength);
		byte[] exponent2 = ToFixedLength(key.zvnvthxl, halfLength);
		byte[] coefficient = ToFixedLength(key.zvnvthxm, halfLength);
		byte[] privateExponent = ToFixedLength(key.zvnvthxh, modulus.Length);

		int totalLength = blobHeaderData.Length + rsaHeaderData.Length + modulus.Length
			+ prime1.Length + prime2.Length + exponent1.Length + exponent2.Length
			+ coefficient.Length + privateExponent.Length;

		// The input arrays hold the most significant byte first; on a little-endian host each one
		// is reversed so it ends up last. The lengths do not change, so totalLength above stays
		// valid.
		if (BitConverter.IsLittleEndian) {
			Array.Reverse(modulus);
			Array.Reverse(prime1);
			Array.Reverse(prime2);
			Array.Reverse(exponent1);
			Array.Reverse(exponent2);
			Array.Reverse(coefficient);
			Array.Reverse(privateExponent);
		}

		byte[] destinationArray = new byte[totalLength];
		int index = 0;
		Buffer.BlockCopy(blobHeaderData, 0, destinationArray, index, blobHeaderData.Length);
		index += blobHeaderData.Length;
		Buffer.BlockCopy(rsaHeaderData, 0, destinationArray, index, rsaHeaderData.Length);
		index += rsaHeaderData.Length;
		Buffer.BlockCopy(modulus, 0, destinationArray, index, modulus.Length);
		index += modulus.Length;
		Buffer.BlockCopy(prime1, 0, destinationArray, index, prime1.Length);
		index += prime1.Length;
		Buffer.BlockCopy(prime2, 0, destinationArray, index, prime2.Length);
		index += prime2.Length;
		Buffer.BlockCopy(exponent1, 0, destinationArray, index, exponent1.Length);
		index += exponent1.Length;
		Buffer.BlockCopy(exponent2, 0, destinationArray, index, exponent2.Length);
		index += exponent2.Length;
		Buffer.BlockCopy(coefficient, 0, destinationArray, index, coefficient.Length);
		index += coefficient.Length;
		Buffer.BlockCopy(privateExponent, 0, destinationArray, index, privateExponent.Length);
		// This is the last segment, so index needs no further advance.
		return destinationArray;
	}


	public static byte[] ToPublicKeyBlob(zxwdieur key)
	{
		BlobHeader blobHeader = new BlobHeader();
		blobHeader.Type = 6;
		blobHeader.Version = 2;
		blobHeader.Reserved = 0;
		blobHeader.KeyAlgorithm = 0xA400;

		RsaPublicKeyHeader rsaHeader = new RsaPublicKeyHeader();
		rsaHeader.Magic = 0x31415352;
		rsaHeader.BitLength = (uint)(key.zvnvthxf.Length * 8);
		rsaHeader.PublicExponent = ToUInt32(key.zvnvthxg);

		byte[] blobHeaderData = StructToBytes(blobHeader);
		byte[] rsaHeaderData = StructToBytes(rsaHeader);

		byte[] modulus = new byte[key.zvnvthxf.Length];
		Buffer.BlockCopy(key.zvnvthxf, 0, modulus, 0, modulus.Length);

		// As in ToPrivateKeyBlob, the copy shields the key's own array from the reversal.
		if (BitConverter.IsLittleEndian) {
			Array.Reverse(modulus);
		}

		byte[] result = new byte[blobHeaderData.Length + rsaHeaderData.Length + key.zvnvthxf.Length];
		int index = 0;
		Buffer.BlockCopy(blobHeaderData, 0, result, index, blobHeaderData.Length);
		index += blobHeaderData.Length;
		Buffer.BlockCopy(rsaHeaderData, 0, result, index, rsaHeaderData.Length);
		index += rsaHeaderData.Length;
		Buffer.BlockCopy(modulus, 0, result, index, modulus.Length);
		return result;
	}


	/// <summary>
	/// On a little-endian host the last byte is the lowest, so {0x01, 0x00, 0x01} gives 1 + (0
	/// &lt;&lt; 8) + (1 &lt;&lt; 16) = 65537. On a big-endian host the first byte is the lowest and
	/// at most four bytes are read.
	/// </summary>
	private static uint ToUInt32(byte[] data)
	{
		int shift = 0;
		uint value = 0;

		if (BitConverter.IsLittleEndian) {
			for (int i = data.Length - 1; i >= 0; i--) {
				value += (uint)(data[i] << shift);
				shift += 8;
			}
		} else {
			for (int i = 0; i < 4 && i < data.Length; i++) {
				value += (uint)(data[i] << shift);
				shift += 8;
			}
		}
		return value;
	}


	/// <summary>
	/// Keeps the trailing bytes and left-pads with zeros. For example, 3 bytes padded to length 5
	/// gives 00 00 b0 b1 b2, and 6 bytes cut to length 4 keeps the last 4. An empty array gives all
	/// zeros.
	/// </summary>
	private static byte[] ToFixedLength(byte[] data, int length)
	{
		byte[] result = new byte[length];
		int count = Math.Min(data.Length, length);
		Buffer.BlockCopy(data, data.Length - count, result, length - count, count);
		return result;
	}

	/// <summary>
	/// Marshals the struct into an unmanaged buffer the size of Marshal.SizeOf, copies it into a
	/// managed array, then frees the buffer.
	/// </summary>
	private static byte[] StructToBytes(object value)
	{
		byte[] result = new byte[Marshal.SizeOf(value)];
		IntPtr buffer = Marshal.AllocHGlobal(result.Length);
		Marshal.StructureToPtr(value, buffer, true);
		Marshal.Copy(buffer, result, 0, result.Length);
		Marshal.FreeHGlobal(buffer);
		return result;
	}
}
