/*
 * Converts RSA keys between text, DER integer lists and a flat binary blob, and prints them.
 * ParseKey trims the text, reads a PEM label if there is one, Base64-decodes the body and hands
 * the bytes to one of four parsers. Each parser collects DER integers through DerIntegerReader and
 * copies them by position into an RsaKeyInfo. Without a label, the decoded byte count alone
 * chooses the parser. ToPrivateKeyBlob and ToPublicKeyBlob go the other way: they marshal two
 * header structs and append the key components, and the Encode methods pass the key to an external
 * ASN encoder.
 */
using System;
using System.IO;
using System.Text;

using System.Runtime.InteropServices;

class RsaKeyHelper{public static
void PrintKey(RsaKeyInfo key)
{
    // The label depends only on D being non-null, while the private fields print only when D is
    // also non-empty, so an empty D prints "Has Private Key" with no private fields.
    Console.WriteLine(key.D == null ? "Public Key" : "Has Private Key");

    // The doubled braces are format escapes, giving output such as "Modulus: 3: {0x01 0x00 0x01}".
    Console.Write("Modulus: {0}: {{", key.Modulus.Length);
    PrintBytes(key.Modulus);
    Console.WriteLine("}\n");

    Console.Write("Exponent: {0}: {{", key.Exponent.Length);
    PrintBytes(key.Exponent);
    Console.WriteLine("}\n");

    // P, Q, DP, DQ and InverseQ are dereferenced unchecked, so any key with a non-empty D must
    // carry all of them.
    if ((key.D != null) && (key.D.Length > 0))
    {
        Console.Write("D: {0}: {{", key.D.Length);
        PrintBytes(key.D);
        Console.WriteLine("}\n");

        Console.Write("P: {0}: {{", key.P.Length);
        PrintBytes(key.P);
        Console.WriteLine("}\n");

        Console.Write("Q: {0}: {{", key.Q.Length);
        PrintBytes(key.Q);
        Console.WriteLine("}\n");

        Console.Write("DP: {0}: {{", key.DP.Length);
        PrintBytes(key.DP);
        Console.WriteLine("}\n");

        Console.Write("DQ: {0}: {{", key.DQ.Length);
        PrintBytes(key.DQ);
        Console.WriteLine("}\n");

        Console.Write("InverseQ: {0}: {{", key.InverseQ.Length);
        PrintBytes(key.InverseQ);
        Console.WriteLine("}\n");
    }
}

private static void PrintBytes(byte[] data)
{
    for (int i = 0; i < data.Length; i++)
    {
        // Lowercase two-digit hex with a space only between bytes, so there is no trailing
        // separator and an empty array prints nothing.
        Console.Write("0x{0:x2}", data[i]);

        if (i < (data.Length - 1))
        {
            Console.Write(" ");
        }
    }
}

public static RsaKeyInfo ParseKey(string text)
{
	// Null or empty text throws here, but whitespace-only text passes, trims to empty and goes on
	// to the Base64 decode.
	if (string.IsNullOrEmpty(text))
	{
		throw new InvalidDataException();
	}

	string content = text.Trim();
	
	// A case-insensitive prefix test, so "-----begin " is accepted too.
	if (string.Compare(content, 0, "-----BEGIN ", 0, "-----BEGIN ".Length, true) == 0)
	{
		content = content.Substring("-----BEGIN ".Length);

		// These dashes close the BEGIN line; the text between the prefix and them becomes the
		// label.
		int index = content.IndexOf("-----");

		if (-1 == index)
		{
			throw new InvalidDataException();
		}

		string label = content.Substring(0, index).Trim();

		content = content.Substring(index + "-----".Length).Trim();

		// The next dashes start the END line and everything from them on is cut; if there is no
		// END line, the whole remainder is the body.
		index = content.IndexOf("-----");

		if (-1 != index)
		{
			content = content.Substring(0, index);
		}

		byte[] encoded = Encoding.UTF8.GetBytes(content);

		byte[] der = Base64Codec.Decode(encoded, 0, encoded.Length);

		// Each test compares only as many characters as the name has, so a label that merely
		// starts with a name, such as "PUBLIC KEY X", is taken as that name.
		if (string.Compare(label, 0, "PRIVATE KEY", 0, "PRIVATE KEY".Length, true) == 0)
		{
			return ParsePrivateKeyInfo(der);
		}
		else if (string.Compare(label, 0, "RSA PRIVATE KEY", 0, "RSA PRIVATE KEY".Length, true) == 0)
		{
			return ParseRsaPrivateKey(der);
		}
		else if (string.Compare(label, 0, "PUBLIC KEY", 0, "PUBLIC KEY".Length, true) == 0)
		{
			return ParsePublicKeyInfo(der);
		}
		else if (string.Compare(label, 0, "RSA PUBLIC KEY", 0, "RSA PUBLIC KEY".Length, true) == 0)
		{
			return ParseRsaPublicKey(der);
		}
		else
		{
			throw new InvalidDataException();
		}
	}

	// Without a PEM header, the whole trimmed text is treated as Base64.
	byte[] raw = Encoding.UTF8.GetBytes(content);

	byte[] decoded = Base64Codec.Decode(raw, 0, raw.Length);

	int length = decoded.Length;

	// The length windows do not overlap, so at most one parser matches; for example, 140 bytes go
	// to ParseRsaPublicKey and 162 to ParsePublicKeyInfo, while lengths outside every window
	// throw.
	if ((length >= 604 && length <= 611) 
		|| (length >= 1187 && length <= 1194)
		|| (length >= 2344 && length <= 2351))
	{
		return ParseRsaPrivateKey(decoded);
	}
	else if ((length >= 139 && length <= 140) 
		|| (length >= 269 && length <= 270) 
		|| (length >= 525 && length <= 526))
	{
		return ParseRsaPublicKey(decoded);
	}
	else if ((length >= 630 && length <= 637) 
		|| (length >= 1213 && length <= 1220) 
		|| (length >= 2370 && length <= 2377))
	{
		return ParsePrivateKeyInfo(decoded);
	}
	else if ((length >= 161 && length <= 162) 
		|| (length >= 293 && length <= 294) 
		|| (length >= 549 && length <= 550))
	{
		return ParsePublicKeyInfo(decoded);
	}

	throw new InvalidDataException();
}

public static RsaKeyInfo ParsePrivateKeyInfo(byte[] der)
{
    DerIntegerReader reader = new DerIntegerReader();

    // Fewer than ten integers throws; items 0 and 1 are not copied, and the key fields start at
    // index 2.
    reader.Read(der, 10);

    if (reader.Items.Count < 10)
    {
        throw new InvalidDataException();
    }

    RsaKeyInfo key = new RsaKeyInfo();

    key.Modulus = reader.Items[2];
    key.Exponent = reader.Items[3];
    key.D = reader.Items[4];
    key.P = reader.Items[5];
    key.Q = reader.Items[6];
    key.DP = reader.Items[7];
    key.DQ = reader.Items[8];
    key.InverseQ = reader.Items[9];

    return key;
}

public static RsaKeyInfo ParsePublicKeyInfo(byte[] der)
{
    DerIntegerReader reader = new DerIntegerReader();

    // Items 0 and 1 become the modulus and the exponent.
    reader.Read(der, 2);

    if (reader.Items.Count < 2) 
		throw new InvalidDataException();

    RsaKeyInfo key = new RsaKeyInfo();

    key.Modulus = reader.Items[0];
    key.Exponent = reader.Items[1];

    return key;
}

public static RsaKeyInfo ParseRsaPrivateKey(byte[] der)
{
    DerIntegerReader reader = new DerIntegerReader();

    // Needs nine integers; item 0 is skipped and items 1 to 8 map to Modulus through InverseQ.
    reader.Read(der, 9);

    if (reader.Items.Count < 9) 
		throw new InvalidDataException();

    RsaKeyInfo key = new RsaKeyInfo();

    key.Modulus = reader.Items[1];
    key.Exponent = reader.Items[2];
    key.D = reader.Items[3];
    key.P = reader.Items[4];
    key.Q = reader.Items[5];
    key.DP = reader.Items[6];
    key.DQ = reader.Items[7];
    key.InverseQ = reader.Items[8];

    return key;
}

public static RsaKeyInfo ParseRsaPublicKey(byte[] der)
{
    DerIntegerReader reader = new DerIntegerReader();

    reader.Read(der, 2);

    if (reader.Items.Count < 2) 
		throw new InvalidDataException();

    RsaKeyInfo key = new RsaKeyInfo();

    key.Modulus = reader.Items[0];
    key.Exponent = reader.Items[1];

    return key;
}

public static byte[] EncodePrivateKeyInfo(RsaKeyInfo key)
{
    return EASendMail.ASNEncoder.GetPrivateKeyInfo(key);
}

public static byte[] EncodePublicKeyInfo(RsaKeyInfo key)
{
    return EASendMail.ASNEncoder.GetRsaPublicKey(key);
}

public static byte[] EncodeRsaPrivateKey(RsaKeyInfo key)
{
    return EASendMail.ASNEncoder.GetRsaPrivateKey(key);
}

public static byte[] EncodeRsaPublicKey(RsaKeyInfo key)
{
    return EASendMail.ASNEncoder.GetRsaPublicKey(key);
}

/// <summary>
/// The layout is BlobHeader, RsaPublicKeyHeader, the modulus, five half-width fields, then a
/// full-width D; a 256-byte modulus gives 8 + 12 + 256 + 5 × 128 + 256 = 1172 bytes.
/// </summary>
public static byte[] ToPrivateKeyBlob(RsaKeyInfo key)
{
    BlobHeader header = new BlobHeader();
    header.KeyAlgorithm = 0x0000A400;
    header.Type = 0x07;
    header.Version = 0x02;
    header.Reserved = 0x0000;

    byte[] headerBytes = StructToBytes(header);

    RsaPublicKeyHeader rsaHeader = new RsaPublicKeyHeader();
    rsaHeader.Magic = 0x32415352;
    // Counted from the byte length, so a 256-byte modulus gives 2048.
    rsaHeader.BitLength = (uint)(key.Modulus.Length * 8);
    rsaHeader.PublicExponent = ToUInt32(key.Exponent);

    byte[] rsaHeaderBytes = StructToBytes(rsaHeader);

	// The modulus is copied so that the in-place reversal below leaves key.Modulus unchanged.
	byte[] modulus = new byte[key.Modulus.Length];
	Buffer.BlockCopy(key.Modulus, 0, modulus, 0, modulus.Length);

	// Each field is padded or cut to half the modulus length, keeping its low-order bytes;
	// ToFixedWidth returns a new array, so the reversals do not touch the key.
	byte[] prime1 = ToFixedWidth(key.P, modulus.Length / 2);

    byte[] prime2 = ToFixedWidth(key.Q, modulus.Length / 2);

    byte[] exponent1 = ToFixedWidth(key.DP, modulus.Length / 2);

    byte[] exponent2 = ToFixedWidth(key.DQ, modulus.Length / 2);

    byte[] coefficient = ToFixedWidth(key.InverseQ, modulus.Length / 2);

    byte[] privateExponent = ToFixedWidth(key.D, modulus.Length);

    // The size is taken before the reversals, which is fine because reversing changes no lengths.
    int size = headerBytes.Length + rsaHeaderBytes.Length + modulus.Length + prime1.Length
        + prime2.Length + exponent1.Length + exponent2.Length + coefficient.Length + privateExponent.Length;

    // The RsaKeyInfo arrays are most-significant-first; on little-endian hosts each one is
    // reversed to least-significant-first, and big-endian hosts copy them unchanged.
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

    byte[] blob = new byte[size];

    int offset = 0;

    Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
    offset += headerBytes.Length;

    Buffer.BlockCopy(rsaHeaderBytes, 0, blob, offset, rsaHeaderBytes.Length);
    offset += rsaHeaderBytes.Length;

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
/// Holds only the two headers and the modulus, so a 256-byte modulus gives 8 + 12 + 256 = 276
/// bytes.
/// </summary>
public static byte[] ToPublicKeyBlob(RsaKeyInfo key)
{
    BlobHeader header = new BlobHeader();
    header.KeyAlgorithm = 0x0000A400;
    header.Type = 0x06;
    header.Version = 0x02;
    header.Reserved = 0x0000;

    byte[] headerBytes = StructToBytes(header);

    RsaPublicKeyHeader rsaHeader = new RsaPublicKeyHeader();
    rsaHeader.Magic = 0x31415352;
    rsaHeader.BitLength = (uint)(key.Modulus.Length * 8);
    rsaHeader.PublicExponent = ToUInt32(key.Exponent);

    byte[] rsaHeaderBytes = StructToBytes(rsaHeader);

    byte[] modulus = new byte[key.Modulus.Length];
    Buffer.BlockCopy(key.Modulus, 0, modulus, 0, modulus.Length);

    if (BitConverter.IsLittleEndian)
    {
        Array.Reverse(modulus);
    }

    byte[] blob = new byte[headerBytes.Length + rsaHeaderBytes.Length + key.Modulus.Length];

    int offset = 0;

    Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
    offset += headerBytes.Length;

    Buffer.BlockCopy(rsaHeaderBytes, 0, blob, offset, rsaHeaderBytes.Length);
    offset += rsaHeaderBytes.Length;

    Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);

    return blob;
}

/// <summary>
/// Right-aligns big-endian bytes in a zero-filled array of the given width, keeping the low bytes.
/// </summary>
private static byte[] ToFixedWidth(byte[] data, int width)
{
    // With data {0x00,0x01,0x02}, width 2 gives count 2 copied from index 1 as {0x01,0x02}, and
    // width 4 gives {0x00,0x00,0x01,0x02}.
    byte[] result = new byte[width];
    int count = Math.Min(data.Length, width);
    Buffer.BlockCopy(data, data.Length - count, result, width - count, count);
    return result;
}

private static uint ToUInt32(byte[] data)
{
    // On little-endian hosts the last byte is least significant: {0x01,0x00,0x01} gives 1 + 0 + (1
    // << 16) = 65537; the other branch reads at most four bytes, the first as least significant.
    int shift = 0;
    int value = 0;

    if (BitConverter.IsLittleEndian)
    {
        for (int i = (data.Length - 1); i >= 0; i--)
        {
            value += (data[i] << shift);
            shift += 8;
        }
    }
    else
    {
        for (int i = 0; i < (4 <= data.Length ? 4 : data.Length); i++)
        {
            value += (data[i] << shift);
            shift += 8;
        }
    }

    return (uint)value;
}

private static byte[] StructToBytes(object value)
{
    // Marshal.SizeOf follows the sequential struct layout, giving 8 bytes for BlobHeader and 12
    // for RsaPublicKeyHeader.
    byte[] bytes = new byte[Marshal.SizeOf(value)];
    
    IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);

    Marshal.StructureToPtr(value, buffer, true);
    Marshal.Copy(buffer, bytes, 0, bytes.Length);
    Marshal.FreeHGlobal(buffer);

    return bytes;
}

/// <summary>
/// Marshalled in declaration order, so Type is byte 0, Version byte 1, Reserved bytes 2–3 and
/// KeyAlgorithm bytes 4–7, with multi-byte fields in host byte order; reordering the fields changes
/// the blob.
/// </summary>
private struct BlobHeader
{
    public byte Type;
    public byte Version;
    public ushort Reserved;
    public uint KeyAlgorithm;
}

/// <summary>
/// Three 32-bit fields, written in this order directly after BlobHeader.
/// </summary>
private struct RsaPublicKeyHeader
{
    public uint Magic;
    public uint BitLength;
    public uint PublicExponent;
}

}
