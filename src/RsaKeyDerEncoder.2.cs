/// <summary>
/// Builds DER encodings of a zpjohfkf key: a bare public or private key element, or either one
/// wrapped with an algorithm identifier. Each builder encodes its children as byte arrays, joins
/// them in a fixed order, and wraps the result with EncodeTlv, which puts a header from
/// EncodeHeader in front. EncodeValue adds a zero byte before any unsigned value whose top bit is
/// set. The three static arrays are complete pre-encoded elements and are copied in unchanged.
/// </summary>
internal class RsaKeyDerEncoder
{
	public static readonly byte[] VersionZero;

	public static readonly byte[] RsaEncryptionOid;

	public static readonly byte[] NullValue;

	public static byte[] EncodePrivateKey(zpjohfkf key)
	{
		return (EncodeRsaPrivateKey(key));
	}

	public static byte[] EncodePublicKey(zpjohfkf key)
	{
		return (EncodeRsaPublicKey(key));
	}

	public static byte[] EncodeSubjectPublicKeyInfo(zpjohfkf key)
	{
		byte[] algorithm = EncodeAlgorithmIdentifier();
		byte[] publicKey = EncodeRsaPublicKey(key);
		// The key element goes after one zero byte, and the two are then wrapped with tag
		// zwjbilqn.
		byte[] bits = new byte[publicKey.Length + 1];
		bits[0] = 0;
		System.Buffer.BlockCopy(publicKey, 0, bits, 1, publicKey.Length);
		byte[] bitString = EncodeTlv(zpjohfkd.zwjbilqn, bits);
		byte[] content = new byte[algorithm.Length + bitString.Length];
		int offset = 0;
		System.Buffer.BlockCopy(algorithm, 0, content, offset, algorithm.Length);
		offset += algorithm.Length;
		System.Buffer.BlockCopy(bitString, 0, content, offset, bitString.Length);
		return (EncodeTlv(zpjohfkd.zwjbilqr, content));
	}

	public static byte[] EncodePkcs8PrivateKey(zpjohfkf key)
	{
		byte[] algorithm = EncodeAlgorithmIdentifier();
		byte[] privateKey = EncodeRsaPrivateKey(key);
		byte[] octetString = EncodeTlv(zpjohfkd.zwjbilqo, privateKey);
		byte[] content = new byte[VersionZero.Length + algorithm.Length + octetString.Length];
		int offset = 0;
		System.Buffer.BlockCopy(VersionZero, 0, content, offset, VersionZero.Length);
		offset += VersionZero.Length;
		System.Buffer.BlockCopy(algorithm, 0, content, offset, algorithm.Length);
		offset += algorithm.Length;
		System.Buffer.BlockCopy(octetString, 0, content, offset, octetString.Length);
		offset += octetString.Length;
		return (EncodeTlv(zpjohfkd.zwjbilqr, content));
	}

	private static byte[] EncodeAlgorithmIdentifier()
	{
		byte[] content = new byte[RsaEncryptionOid.Length + NullValue.Length];
		int offset = 0;
		System.Buffer.BlockCopy(RsaEncryptionOid, 0, content, offset, RsaEncryptionOid.Length);
		offset += RsaEncryptionOid.Length;
		System.Buffer.BlockCopy(NullValue, 0, content, offset, NullValue.Length);
		return (EncodeTlv(zpjohfkd.zwjbilqr, content));
	}

	private static byte[] EncodeRsaPublicKey(zpjohfkf key)
	{
		byte[] modulus = EncodeValue(zpjohfkd.zwjbilqm, key.zgfaxiqm, true);
		byte[] exponent = EncodeValue(zpjohfkd.zwjbilqm, key.zgfaxiqn, true);
		byte[] content = new byte[modulus.Length + exponent.Length];
		int offset = 0;
		System.Buffer.BlockCopy(modulus, 0, content, 0, modulus.Length);
		offset += modulus.Length;
		System.Buffer.BlockCopy(exponent, 0, content, offset, exponent.Length);
		return (EncodeTlv(zpjohfkd.zwjbilqr, content));
	}

	private static byte[] EncodeRsaPrivateKey(zpjohfkf key)
	{
		// VersionZero comes first and the eight fields follow in a fixed order. Changing that
		// order changes which value a reader such as DerIntegerReader returns at each index.
		System.Collections.Generic.List<byte[]> parts = new System.Collections.Generic.List<byte[]>();
		parts.Add(VersionZero);
		parts.Add(EncodeValue(zpjohfkd.zwjbilqm, key.zgfaxiqm, true));
		parts.Add(EncodeValue(zpjohfkd.zwjbilqm, key.zgfaxiqn, true));
		parts.Add(EncodeValue(zpjohfkd.zwjbilqm, key.zgfaxiqo, true));
		parts.Add(EncodeValue(zpjohfkd.zwjbilqm, key.zgfaxiqp, true));
		parts.Add(EncodeValue(zpjohfkd.zwjbilqm, key.zgfaxiqq, true));
		parts.Add(EncodeValue(zpjohfkd.zwjbilqm, key.zgfaxiqr, true));
		parts.Add(EncodeValue(zpjohfkd.zwjbilqm, key.zgfaxiqs, true));
		parts.Add(EncodeValue(zpjohfkd.zwjbilqm, key.zgfaxiqt, true));

		// The first pass sums the part lengths so content is allocated once. The second pass
		// copies each part at its running offset.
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
		return (EncodeTlv(zpjohfkd.zwjbilqr, content));
	}

	private static byte[] EncodeHeader(zpjohfkd tag, int length)
	{
		// Lengths under 128 fit in the single byte after the tag.
		if (length < 128)
		{
			return new byte[] { (byte)tag, (byte)length };
		}

		byte[] lengthBytes = new byte[4];
		// For example, length 300 is written as [0,0,1,44] and first is 2. The header then has 6 -
		// 2 = 4 bytes: the tag, 130 (128 plus two length bytes), 1 and 44.
		int first = WriteLength(length, lengthBytes);
		byte[] header = new byte[6 - first];
		int index = 0;
		header[index++] = (byte)tag;
		header[index++] = (byte)(132 - first);
		for (int i = first; i < lengthBytes.Length; i++)
		{
			header[index++] = lengthBytes[i];
		}
		return header;
	}

	private static byte[] EncodeValue(zpjohfkd tag, byte[] value, bool unsigned)
	{
		// A first byte of 128 or more would make the integer read as negative, so a zero is put in
		// front. A 256-byte value that starts with 195 becomes 257 bytes, and DerIntegerReader
		// trims it back because that length is odd.
		if (unsigned && value.Length != 0 && value[0] >= 128)
		{
			byte[] padded = new byte[value.Length + 1];
			padded[0] = 0;
			System.Buffer.BlockCopy(value, 0, padded, 1, value.Length);
			return (EncodeTlv(tag, padded));
		}

		return (EncodeTlv(tag, value));
	}

	private static byte[] EncodeTlv(zpjohfkd tag, byte[] value)
	{
		byte[] header = EncodeHeader(tag, value.Length);
		byte[] result = new byte[header.Length + value.Length];
		System.Buffer.BlockCopy(header, 0, result, 0, header.Length);
		System.Buffer.BlockCopy(value, 0, result, header.Length, value.Length);
		return result;
	}

	private static int WriteLength(int value, byte[] buffer)
	{
		if (System.BitConverter.IsLittleEndian)
		{
			// On little-endian hosts the value is stored most significant byte first.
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

		// The index of the first nonzero byte tells EncodeHeader to emit only 4 minus that many
		// length bytes. EncodeHeader calls this only for lengths of 128 or more, so the loop finds
		// a nonzero byte.
		for (int i = 0; i < 4; i++)
		{
			if (buffer[i] != 0)
			{
				return i;
			}
		}
		return 0;
	}

	static RsaKeyDerEncoder()
	{
		VersionZero = new byte[] { 2, 1, 0 };
		RsaEncryptionOid = new byte[] { 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 1 };
		NullValue = new byte[] { 5, 0 };
	}
}
