/*
 * Reads an RSA key from PEM or bare text into a zqrduvfq, prints it, or writes it out as a binary
 * key blob. ParseKey picks one of four parsers, either by the PEM header or, when there is no
 * header, by the length of the bytes that zqrduvfa.zjrsjayx returns. Each parser runs
 * zqrduvfm.zkgeofdb and copies values by position into the key. The blob writers put two
 * marshalled header structs first, then the key numbers, reversed on little-endian hosts and
 * padded by ToFixedWidth.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

class RsaKeyHelper
{
	/// <summary>
	/// Prints "Has Private Key" when zffrbufo is non-null, then the modulus and exponent. The
	/// private fields are printed only when zffrbufo is also non-empty, so an empty array gets the
	/// private label but no private fields.
	/// </summary>
	public static void DumpKey(zqrduvfq key)
	{
		Console.WriteLine(key.zffrbufo != null ? "Has Private Key" : "Public Key");

		Console.Write("Modulus: {0}: {{", key.zffrbufm.Length);
		DumpBytes(key.zffrbufm);
		Console.WriteLine("}\n");

		Console.Write("Exponent: {0}: {{", key.zffrbufn.Length);
		DumpBytes(key.zffrbufn);
		Console.WriteLine("}\n");

		if (key.zffrbufo == null || key.zffrbufo.Length == 0)
			return;

		Console.Write("D: {0}: {{", key.zffrbufo.Length);
		DumpBytes(key.zffrbufo);
		Console.WriteLine("}\n");

		Console.Write("P: {0}: {{", key.zffrbufp.Length);
		DumpBytes(key.zffrbufp);
		Console.WriteLine("}\n");

		Console.Write("Q: {0}: {{", key.zffrbufq.Length);
		DumpBytes(key.zffrbufq);
		Console.WriteLine("}\n");

		Console.Write("DP: {0}: {{", key.zffrbufr.Length);
		DumpBytes(key.zffrbufr);
		Console.WriteLine("}\n");

		Console.Write("DQ: {0}: {{", key.zffrbufs.Length);
		DumpBytes(key.zffrbufs);
		Console.WriteLine("}\n");

		Console.Write("InverseQ: {0}: {{", key.zffrbuft.Length);
		DumpBytes(key.zffrbuft);
		Console.WriteLine("}\n");
	}

	/// <summary>
	/// Writes each byte as two lowercase hex digits with a single space between bytes and none
	/// after the last, so {0x01, 0xAB} prints "0x01 0xab". An empty array prints nothing.
	/// </summary>
	static void DumpBytes(byte[] bytes)
	{
		for (int index = 0; index < bytes.Length; index++)
		{
			Console.Write("0x{0:x2}", bytes[index]);
			if (index < bytes.Length - 1)
				Console.Write(" ");
		}
	}

	public static zqrduvfq ParseKey(String keyText)
	{
		// Null and empty input both throw before any parsing. Text that is only whitespace passes
		// this check and reaches the length dispatch below.
		if (String.IsNullOrEmpty(keyText))
			throw new InvalidDataException();

		var text = keyText.Trim();

		// The marker test ignores case, so "-----begin " also takes the PEM path.
		if (String.Compare(text, 0, "-----BEGIN ", 0, "-----BEGIN ".Length, true) == 0)
		{
			text = text.Substring("-----BEGIN ".Length);

			int index = text.IndexOf("-----");
			if (index == -1)
				throw new InvalidDataException();

			// The header is the text between "-----BEGIN " and the next dashes, for example "RSA
			// PRIVATE KEY".
			String header = text.Substring(0, index).Trim();

			text = text.Substring(index + "-----".Length).Trim();

			// The next dashes start the END marker, so cutting here leaves only the body. If no
			// END marker exists, the whole remainder is kept.
			index = text.IndexOf("-----");
			if (index != -1)
				text = text.Substring(0, index);

			byte[] pemBytes = Encoding.UTF8.GetBytes(text);
			var pemData = zqrduvfa.zjrsjayx(pemBytes, 0, pemBytes.Length);

			// Each test compares at most the literal's length without regard to case, so a header
			// that merely starts with a literal also matches. The literals have different first
			// words, so at most one branch can match. Any other header, such as one that starts
			// "ENCRYPTED", throws.
			if (String.Compare(header, 0, "PRIVATE KEY", 0, "PRIVATE KEY".Length, true) == 0)
				return ParsePrivateKeyInfo(pemData);
			else if (String.Compare(header, 0, "RSA PRIVATE KEY", 0, "RSA PRIVATE KEY".Length, true) == 0)
				return ParseRsaPrivateKey(pemData);
			else if (String.Compare(header, 0, "PUBLIC KEY", 0, "PUBLIC KEY".Length, true) == 0)
				return ParsePublicKeyInfo(pemData);
			else if (String.Compare(header, 0, "RSA PUBLIC KEY", 0, "RSA PUBLIC KEY".Length, true) == 0)
				return ParseRsaPublicKey(pemData);
			else
				throw new InvalidDataException();
		}

		// Text with no PEM marker goes through the same zjrsjayx call, but the parser is then
		// chosen from the length of the result alone.
		var textBytes = Encoding.UTF8.GetBytes(text);
		var data = zqrduvfa.zjrsjayx(textBytes, 0, textBytes.Length);

		int length = data.Length;

		// The length windows do not overlap, so each length selects at most one parser. For
		// example, 140 bytes goes to ParseRsaPublicKey, 1190 to ParseRsaPrivateKey, and 300
		// matches no window and throws.
		if (length >= 604 && length <= 611 ||
			length >= 1187 && length <= 1194 ||
			length >= 2344 && length <= 2351)
		{
			return ParseRsaPrivateKey(data);
		}
		else if (length >= 139 && length <= 140 ||
				 length >= 269 && length <= 270 ||
				 length >= 525 && length <= 526)
		{
			return ParseRsaPublicKey(data);
		}
		else if (length >= 630 && length <= 637 ||
				 length >= 1213 && length <= 1220 ||
				 length >= 2370 && length <= 2377)
		{
			return ParsePrivateKeyInfo(data);
		}
		else if (length >= 161 && length <= 162 ||
				 length >= 293 && length <= 294 ||
				 length >= 549 && length <= 550)
		{
			return ParsePublicKeyInfo(data);
		}
		else
		{
			throw new InvalidDataException();
		}
	}

	/// <summary>
	/// Asks zkgeofdb for 10 values and skips the first two. Values 2 to 9 fill the fields that
	/// DumpKey labels Modulus through InverseQ. Fewer than 10 values throws.
	/// </summary>
	public static zqrduvfq ParsePrivateKeyInfo(byte[] data)
	{
		var parser = new zqrduvfm();
		parser.zkgeofdb(data, 10);

		if (parser.zacfaqpm.Count >= 10)
			return new zqrduvfq
			{
				zffrbufm = parser.zacfaqpm[2],
				zffrbufn = parser.zacfaqpm[3],
				zffrbufo = parser.zacfaqpm[4],
				zffrbufp = parser.zacfaqpm[5],
				zffrbufq = parser.zacfaqpm[6],
				zffrbufr = parser.zacfaqpm[7],
				zffrbufs = parser.zacfaqpm[8],
				zffrbuft = parser.zacfaqpm[9]
			};

		throw new InvalidDataException();
	}

	/// <summary>
	/// Takes only the first two values as modulus and exponent, and leaves the private fields null.
	/// DumpKey therefore reports the result as "Public Key".
	/// </summary>
	public static zqrduvfq ParsePublicKeyInfo(byte[] data)
	{
		var parser = new zqrduvfm();
		parser.zkgeofdb(data, 2);

		if (parser.zacfaqpm.Count >= 2)
			return new zqrduvfq
			{
				zffrbufm = parser.zacfaqpm[0],
				zffrbufn = parser.zacfaqpm[1]
			};

		throw new InvalidDataException();
	}

	/// <summary>
	/// Same mapping as ParsePrivateKeyInfo, shifted down by one: it skips one leading value and
	/// needs at least 9.
	/// </summary>
	public static zqrduvfq ParseRsaPrivateKey(byte[] data)
	{
		var parser = new zqrduvfm();
		parser.zkgeofdb(data, 9);

		if (parser.zacfaqpm.Count >= 9)
			return new zqrduvfq
			{
				zffrbufm = parser.zacfaqpm[1],
				zffrbufn = parser.zacfaqpm[2],
				zffrbufo = parser.zacfaqpm[3],
				zffrbufp = parser.zacfaqpm[4],
				zffrbufq = parser.zacfaqpm[5],
				zffrbufr = parser.zacfaqpm[6],
				zffrbufs = parser.zacfaqpm[7],
				zffrbuft = parser.zacfaqpm[8]
			};

		throw new InvalidDataException();
	}

	public static zqrduvfq ParseRsaPublicKey(byte[] data)
	{
		var parser = new zqrduvfm();
		parser.zkgeofdb(data, 2);

		if (parser.zacfaqpm.Count >= 2)
			return new zqrduvfq
			{
				zffrbufm = parser.zacfaqpm[0],
				zffrbufn = parser.zacfaqpm[1]
			};

		throw new InvalidDataException();
	}

	/// <summary>
	/// The four Export methods pass the key to zqrduvfn unchanged and return its bytes as they are.
	/// </summary>
	public static byte[] ExportFormatA(zqrduvfq key)
	{
		return zqrduvfn.zoefejnz(key);
	}

	public static byte[] ExportFormatB(zqrduvfq key)
	{
		return zqrduvfn.zoefejny(key);
	}

	public static byte[] ExportFormatC(zqrduvfq key)
	{
		return zqrduvfn.zoefejnw(key);
	}

	public static byte[] ExportFormatD(zqrduvfq key)
	{
		return zqrduvfn.zoefejnx(key);
	}

	/// <summary>
	/// With sequential layout this struct marshals to 8 bytes: two single bytes, a 2-byte field and
	/// a 4-byte field.
	/// </summary>
	struct BlobHeader
	{
		public byte Type;
		public byte Version;
		public UInt16 Reserved;
		public UInt32 KeyAlgorithm;
	}

	/// <summary>
	/// Marshals to 12 bytes, which are written straight after BlobHeader.
	/// </summary>
	struct RsaPubKey
	{
		public UInt32 Magic;
		public UInt32 BitLength;
		public UInt32 PublicExponent;
	}

	public static byte[] ToPrivateKeyBlob(zqrduvfq key)
	{
		BlobHeader header = new BlobHeader();
		header.Type = 7;
		header.Version = 2;
		header.Reserved = 0;
		header.KeyAlgorithm = 0x0000A400;

		RsaPubKey rsaKey = new RsaPubKey();
		rsaKey.Magic = 0x32415352; // "RSA2"
		// The bit length counts every byte of the stored modulus, including any leading zero byte,
		// so a 256-byte array gives 2048.
		rsaKey.BitLength = (UInt32)(key.zffrbufm.Length * 8);
		rsaKey.PublicExponent = GetExponentValue(key.zffrbufn);

		byte[] headerBytes = StructToBytes(header);
		byte[] rsaKeyBytes = StructToBytes(rsaKey);

		byte[] modulus = new byte[key.zffrbufm.Length];
		Buffer.BlockCopy(key.zffrbufm, 0, modulus, 0, modulus.Length);
		// The five CRT values are padded or trimmed to half the modulus width, and D to the full
		// width. With a 256-byte modulus, a 129-byte P is cut to its low 128 bytes.
		byte[] prime1 = ToFixedWidth(key.zffrbufp, modulus.Length / 2);
		byte[] prime2 = ToFixedWidth(key.zffrbufq, modulus.Length / 2);
		byte[] exponent1 = ToFixedWidth(key.zffrbufr, modulus.Length / 2);
		byte[] exponent2 = ToFixedWidth(key.zffrbufs, modulus.Length / 2);
		byte[] coefficient = ToFixedWidth(key.zffrbuft, modulus.Length / 2);
		byte[] privateExponent = ToFixedWidth(key.zffrbufo, modulus.Length);

		// The stored numbers are big-endian, so each one is reversed here to put its least
		// significant byte first. The reversal happens only on a little-endian host.
		if (BitConverter.IsLittleEndian)
		{
			Array.Reverse(modulus);
			Array.Reverse(prime1);
			Array.Reverse(prime2);
			Array.Reverse(exponent1);
			Array.Reverse(exponent2);
			Array.Reverse(coefficient);
			Array.Reverse(privateExponent);
		}

		// For a 256-byte modulus the blob is 8 + 12 + 256 + 5 × 128 + 256 = 1172 bytes.
		byte[] blob = new byte[
			 headerBytes.Length +
			 rsaKeyBytes.Length +
			 modulus.Length +
			 prime1.Length +
			 prime2.Length +
			 exponent1.Length +
			 exponent2.Length +
			 coefficient.Length +
			 privateExponent.Length];

		int offset = 0;
		Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
		offset += headerBytes.Length;
		Buffer.BlockCopy(rsaKeyBytes, 0, blob, offset, rsaKeyBytes.Length);
		offset += rsaKeyBytes.Length;
		Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);
		offset += modulus.Length;
		Buffer.BlockCopy(prime1, 0, blob, offset, prime1.Length);
		offset += prime1.Length;
		Buffer.BlockCopy(prime2, 0, blob, offset, prime2.Length);
		offset += prime2.Length;
		Buffer.BlockCopy(exponent1, 0, blob, offset, exponent1.Length);
		offset += exponent1.Length;
		Buffer.BlockCopy(exponent2, 0, blob, offset, exponent2.Length);
		offset += exponent2.Length;
		Buffer.BlockCopy(coefficient, 0, blob, offset, coefficient.Length);
		offset += coefficient.Length;
		Buffer.BlockCopy(privateExponent, 0, blob, offset, privateExponent.Length);

		return blob;
	}

	/// <summary>
	/// Writes the same headers with a different type byte and magic, followed only by the reversed
	/// modulus. A 256-byte modulus gives 276 bytes.
	/// </summary>
	public static byte[] ToPublicKeyBlob(zqrduvfq key)
	{
		BlobHeader header = new BlobHeader();
		header.Type = 6;
		header.Version = 2;
		header.Reserved = 0;
		header.KeyAlgorithm = 0x0000A400;

		RsaPubKey rsaKey = new RsaPubKey();
		rsaKey.Magic = 0x31415352; // "RSA1"
		rsaKey.BitLength = (UInt32)(key.zffrbufm.Length * 8);
		rsaKey.PublicExponent = GetExponentValue(key.zffrbufn);

		byte[] headerBytes = StructToBytes(header);
		byte[] rsaKeyBytes = StructToBytes(rsaKey);

		byte[] modulus = new byte[key.zffrbufm.Length];
		Buffer.BlockCopy(key.zffrbufm, 0, modulus, 0, modulus.Length);

		if (BitConverter.IsLittleEndian)
			Array.Reverse(modulus);

		byte[] blob = new byte[headerBytes.Length + rsaKeyBytes.Length + key.zffrbufm.Length];

		int offset = 0;
		Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
		offset += headerBytes.Length;
		Buffer.BlockCopy(rsaKeyBytes, 0, blob, offset, rsaKeyBytes.Length);
		offset += rsaKeyBytes.Length;
		Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);

		return blob;
	}

	/// <summary>
	/// Right-aligns big-endian bytes in a zero-filled array of the given width, keeping the low bytes.
	/// </summary>
	private static byte[] ToFixedWidth(byte[] data, int width)
	{
		byte[] result = new byte[width];
		int count = Math.Min(data.Length, width);
		// Copies the last count bytes of data into the end of result. For data {0x00, 0x12, 0x34}
		// and width 2, count is 2 and the result is {0x12, 0x34}; for data {0x05} and width 3, the
		// result is {0x00, 0x00, 0x05}.
		Buffer.BlockCopy(data, data.Length - count, result, width - count, count);
		return result;
	}

	/// <summary>
	/// Builds the exponent as an integer from its bytes. On a little-endian host it reads the bytes
	/// as big-endian, so {0x01, 0x00, 0x01} gives 65537. There is no cap on the byte count, so
	/// bytes beyond the fourth shift past 32 bits.
	/// </summary>
	static UInt32 GetExponentValue(byte[] exponent)
	{
		Int32 shift = 0, value = 0;

		if (BitConverter.IsLittleEndian)
		{
			for (Int32 index = exponent.Length - 1; index >= 0; index--)
			{
				value += exponent[index] << shift;
				shift += 8;
			}
		}
		else
		{
			// On a big-endian host it reads at most the first four bytes, with the first byte as
			// the lowest.
			for (Int32 index = 0; index < 4 && index < exponent.Length; index++)
			{
				value += exponent[index] << shift;
				shift += 8;
			}
		}

		return (UInt32)value;
	}

	/// <summary>
	/// Copies the struct through unmanaged memory so that the bytes follow marshalling layout
	/// rather than managed layout. The buffer is sized by Marshal.SizeOf and freed before the copy
	/// is returned.
	/// </summary>
	static byte[] StructToBytes(object value)
	{
		byte[] bytes = new byte[Marshal.SizeOf(value)];
		IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
		Marshal.StructureToPtr(value, buffer, true);
		Marshal.Copy(buffer, bytes, 0, bytes.Length);
		Marshal.FreeHGlobal(buffer);
		return bytes;
	}
}
