/*
 * Reads RSA keys from text, prints them to the console, and packs them into binary key blobs.
 * ParseKey trims the text, then picks a parser in one of two ways: by the label of a leading
 * -----BEGIN line, or, if there is no such line, by the byte length of the converted text. Each
 * parser passes the bytes to a zhgfltnv reader and copies entries of its zihkpnyd list, by fixed
 * index, into a new zhgfltnz. ToPrivateKeyBlob and ToPublicKeyBlob work the other way: they join
 * two marshalled header structs and the key numbers, byte-reversed on little-endian hosts, into
 * one array. The Encode methods forward to zhgfltnw.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

/// <summary>
/// Every member is static, so no state is kept between calls.
/// </summary>
internal class RsaKeyHelper
{
    /// <summary>
    /// Writes each key part as its byte count and hex bytes, with labels running from Modulus for
    /// zywjrhgs to InverseQ for zywjrhgz. The first line reports a private key whenever zywjrhgu is
    /// non-null, even if it is empty. The parts after Exponent are printed only when zywjrhgu has
    /// bytes.
    /// </summary>
    public static void PrintKey(zhgfltnz key)
    {
        Console.WriteLine(key.zywjrhgu != null ? "Has Private Key" : "Public Key");

        Console.Write("Modulus: {0}: {{", key.zywjrhgs.Length);
        PrintBytes(key.zywjrhgs);
        Console.WriteLine("}\n");

        // The doubled braces print a literal brace, so a 3-byte exponent prints as Exponent: 3:
        // {0x01 0x00 0x01} followed by a blank line.
        Console.Write("Exponent: {0}: {{", key.zywjrhgt.Length);
        PrintBytes(key.zywjrhgt);
        Console.WriteLine("}\n");

        // Only needed for private keys
        if (key.zywjrhgu is null || key.zywjrhgu.Length <= 0)
            return;

        Console.Write("D: {0}: {{", key.zywjrhgu.Length);
        PrintBytes(key.zywjrhgu);
        Console.WriteLine("}\n");

        // P through InverseQ are read with no null checks, so a key with a non-empty zywjrhgu
        // needs all of them set.
        Console.Write("P: {0}: {{", key.zywjrhgv.Length);
        PrintBytes(key.zywjrhgv);
        Console.WriteLine("}\n");

        Console.Write("Q: {0}: {{", key.zywjrhgw.Length);
        PrintBytes(key.zywjrhgw);
        Console.WriteLine("}\n");

        Console.Write("DP: {0}: {{", key.zywjrhgx.Length);
        PrintBytes(key.zywjrhgx);
        Console.WriteLine("}\n");

        Console.Write("DQ: {0}: {{", key.zywjrhgy.Length);
        PrintBytes(key.zywjrhgy);
        Console.WriteLine("}\n");

        Console.Write("InverseQ: {0}: {{", key.zywjrhgz.Length);
        PrintBytes(key.zywjrhgz);
        Console.WriteLine("}\n");
    }

    /// <summary>
    /// Prints each byte as lowercase two-digit hex, for example {0x01, 0xAB} gives 0x01 0xab; an
    /// empty array prints nothing.
    /// </summary>
    static void PrintBytes(byte[] data)
    {
        for (int index = 0; index < data.Length; ++index)
        {
            Console.Write("0x{0:x2}", data[index]);
            // Skipping the space after the last byte keeps the closing brace right after it.
            if (index >= data.Length - 1)
                continue;
            Console.Write(" ");
        }
    }

    /// <summary>
    /// Null or empty text throws InvalidDataException. Whitespace-only text passes this check and
    /// reaches the conversion as an empty string.
    /// </summary>
    public static zhgfltnz ParseKey(string text)
    {
        if (string.IsNullOrEmpty(text) == true)
            throw new InvalidDataException();

        string s = text.Trim();

        // The prefix is matched ignoring case and only at the very start of the trimmed text, so
        // anything before it sends the text down the length-based path.
        if (string.Compare(s, 0, "-----BEGIN ", 0, "-----BEGIN ".Length, true) == 0)
        {
            // Once the prefix is cut off, the first ----- closes the BEGIN line, and the text
            // before it is the label.
            s = s.Substring("-----BEGIN ".Length);
            int position = s.IndexOf("-----");
            if (position == -1)
                throw new InvalidDataException();

            string label = s.Substring(0, position).Trim();

            // The body starts after that marker. The next ----- is taken as the start of the END
            // line; if there is none, the rest of the text is kept as the body.
            s = s.Substring(position + "-----".Length).Trim();
            position = s.IndexOf("-----");

            if (position != -1)
                s = s.Substring(0, position);

            // The body, line breaks included, becomes UTF-8 bytes for zhgfltnj.zbtxdldr, whose
            // result the chosen parser reads.
            byte[] encoded = Encoding.UTF8.GetBytes(s);
            byte[] decoded = zhgfltnj.zbtxdldr(encoded, 0, encoded.Length);

            // Each test compares only as many characters as the expected label, ignoring case, so
            // a label that merely starts with it also matches. PRIVATE KEY is tested first but
            // cannot catch RSA PRIVATE KEY, which starts differently.
            if (string.Compare(label, 0, "PRIVATE KEY", 0, "PRIVATE KEY".Length, true) == 0)
                return ParsePkcs8PrivateKey(decoded);
            
            else if (string.Compare(label, 0, "RSA PRIVATE KEY", 0, "RSA PRIVATE KEY".Length, true) == 0)
                return ParseRsaPrivateKey(decoded);
            
            else if (string.Compare(label, 0, "PUBLIC KEY", 0, "PUBLIC KEY".Length, true) == 0)
                return ParseSubjectPublicKey(decoded);
            
            else if (string.Compare(label, 0, "RSA PUBLIC KEY", 0, "RSA PUBLIC KEY".Length, true) == 0)
                return ParseRsaPublicKey(decoded);

            // Any other label, such as ENCRYPTED PRIVATE KEY, ends here.
            throw new InvalidDataException();
        }

        // With no BEGIN line, the whole trimmed text is converted the same way, and only the
        // length of the result picks the parser.
        byte[] rawEncoded = System.Text.Encoding.UTF8.GetBytes(s);
        byte[] rawDecoded = zhgfltnj.zbtxdldr(rawEncoded, 0, rawEncoded.Length);
        // The four groups of ranges do not overlap, so at most one matches. For example, 270 bytes
        // falls in the second public range and goes to ParseRsaPublicKey, while 271 matches
        // nothing and throws.
        int length = rawDecoded.Length;

        // Well, we need to determine what kind of format we are dealing with...
        if (
            (length >= 604 && length <= 611) ||
            (length >= 1187 && length <= 1194) ||
            (length >= 2344 && length <= 2351))
        {
            return ParseRsaPrivateKey(rawDecoded);
        }

        if (
            (length >= 139 && length <= 140) ||
            (length >= 269 && length <= 270) ||
            (length >= 525 && length <= 526))
        {
            return ParseRsaPublicKey(rawDecoded);
        }
        if (
            (length >= 630 && length <= 637) ||
            (length >= 1213 && length <= 1220) ||
            (length >= 2370 && length <= 2377))
        {
            return ParsePkcs8PrivateKey(rawDecoded);
        }
        if (
            (length >= 161 && length <= 162) ||
            (length >= 293 && length <= 294) ||
            (length >= 549 && length <= 550))
        {
            return ParseSubjectPublicKey(rawDecoded);
        }
        throw new InvalidDataException();
    }

    /// <summary>
    /// Requires at least ten entries in zihkpnyd. Entries 0 and 1 are skipped, and entries 2 to 9
    /// fill zywjrhgs through zywjrhgz in PrintKey's label order.
    /// </summary>
    public static zhgfltnz ParsePkcs8PrivateKey(byte[] data)
    {
        zhgfltnv reader = new zhgfltnv();
        reader.zyxeljso(data, 10);

        if (reader.zihkpnyd.Count < 10)
            throw new InvalidDataException();

        return new zhgfltnz
        {
            zywjrhgs = reader.zihkpnyd[2],
            zywjrhgt = reader.zihkpnyd[3],
            zywjrhgu = reader.zihkpnyd[4],
            zywjrhgv = reader.zihkpnyd[5],
            zywjrhgw = reader.zihkpnyd[6],
            zywjrhgx = reader.zihkpnyd[7],
            zywjrhgy = reader.zihkpnyd[8],
            zywjrhgz = reader.zihkpnyd[9]
        };
    }

    /// <summary>
    /// Sets only two fields: entry 0 becomes the modulus field and entry 1 the exponent field.
    /// </summary>
    public static zhgfltnz ParseSubjectPublicKey(byte[] data)
    {
        zhgfltnv reader = new zhgfltnv();
        reader.zyxeljso(data, 2);

        if (reader.zihkpnyd.Count < 2)
            throw new InvalidDataException();

        return new zhgfltnz
        {
            zywjrhgs = reader.zihkpnyd[0],
            zywjrhgt = reader.zihkpnyd[1]
        };
    }

    /// <summary>
    /// Has the same shape as ParsePkcs8PrivateKey, but with nine entries shifted down by one: entry
    /// 0 is skipped and entries 1 to 8 fill the key fields.
    /// </summary>
    public static zhgfltnz ParseRsaPrivateKey(byte[] data)
    {
        zhgfltnv reader = new zhgfltnv();
        reader.zyxeljso(data, 9);

        if (reader.zihkpnyd.Count < 9)
            throw new InvalidDataException();

        return new zhgfltnz
        {
            zywjrhgs = reader.zihkpnyd[1],
            zywjrhgt = reader.zihkpnyd[2],
            zywjrhgu = reader.zihkpnyd[3],
            zywjrhgv = reader.zihkpnyd[4],
            zywjrhgw = reader.zihkpnyd[5],
            zywjrhgx = reader.zihkpnyd[6],
            zywjrhgy = reader.zihkpnyd[7],
            zywjrhgz = reader.zihkpnyd[8]
        };
    }

    /// <summary>
    /// Reads the same two entries as ParseSubjectPublicKey; the two differ only in which inputs
    /// ParseKey routes to them.
    /// </summary>
    public static zhgfltnz ParseRsaPublicKey(byte[] data)
    {
        zhgfltnv reader = new zhgfltnv();
        reader.zyxeljso(data, 2);

        if (reader.zihkpnyd.Count < 2)
            throw new InvalidDataException();

        return new zhgfltnz
        {
            zywjrhgs = reader.zihkpnyd[0],
            zywjrhgt = reader.zihkpnyd[1]
        };
    }

    /// <summary>
    /// The four Encode methods pass the key to zhgfltnw and return its bytes as they are.
    /// </summary>
    public static byte[] EncodePkcs8PrivateKey(zhgfltnz key)
    {
        return zhgfltnw.zcdyhetp(key);
    }

    public static byte[] EncodeSubjectPublicKey(zhgfltnz key)
    {
        return zhgfltnw.zcdyheto(key);
    }

    public static byte[] EncodeRsaPrivateKey(zhgfltnz key)
    {
        return zhgfltnw.zcdyhetm(key);
    }

    public static byte[] EncodeRsaPublicKey(zhgfltnz key)
    {
        return zhgfltnw.zcdyhetn(key);
    }

    /// <summary>
    /// Its fields marshal in declaration order without padding, so StructToBytes yields 8 bytes:
    /// type, version, two reserved bytes, then the algorithm value.
    /// </summary>
    struct BlobHeader
    {
        public byte Type;
        public byte Version;
        public UInt16 Reserved;
        public UInt32 KeyAlgorithm;
    }


    /// <summary>
    /// Its three 32-bit fields marshal to 12 bytes in host byte order.
    /// </summary>
    struct RsaPubKey
    {
        public UInt32 Magic;
        public UInt32 BitLength;
        public UInt32 PublicExponent;
    }

    /// <summary>
    /// The blob is the 8-byte header, the 12-byte public-key block, then the modulus, both primes,
    /// both prime exponents, the coefficient and the private exponent, in that order. The private
    /// exponent is written at the modulus length and the other parts at half of it.
    /// </summary>
    public static byte[] ToPrivateKeyBlob(zhgfltnz key)
    {
        // The private and public blobs differ in their headers only in Type (7 against 6) and
        // Magic.
        BlobHeader header = new BlobHeader();
        RsaPubKey rsaPubKey = new RsaPubKey();

        header.Type = 7;
        header.Version = 2;
        header.Reserved = 0;
        header.KeyAlgorithm = 0xA400;
        rsaPubKey.Magic = 0x32415352;
        // BitLength uses the stored modulus length, so a 257-byte modulus with a leading zero
        // gives 2056, not 2048.
        rsaPubKey.BitLength = (UInt32)(key.zywjrhgs.Length * 8);
        rsaPubKey.PublicExponent = ToUInt32(key.zywjrhgt);

        // the PrivateKeyBlob structure is filled in with 2 bigger structures
        byte[] headerBytes = StructToBytes(header);
        byte[] rsaPubKeyBytes = StructToBytes(rsaPubKey);
        // The modulus is copied because Array.Reverse below works in place and would otherwise
        // change the key itself.
        byte[] modulus = new byte[key.zywjrhgs.Length];
        Buffer.BlockCopy(key.zywjrhgs, 0, modulus, 0, modulus.Length);
        // The half width rounds down. With a 256-byte modulus, the blob is 8 + 12 + 256 + 5 × 128
        // + 256 = 1172 bytes.
        byte[] prime1 = ToFixedWidth(key.zywjrhgv, modulus.Length / 2);
        byte[] prime2 = ToFixedWidth(key.zywjrhgw, modulus.Length / 2);
        byte[] exponent1 = ToFixedWidth(key.zywjrhgx, modulus.Length / 2);
        byte[] exponent2 = ToFixedWidth(key.zywjrhgy, modulus.Length / 2);
        byte[] coefficient = ToFixedWidth(key.zywjrhgz, modulus.Length / 2);
        // ToFixedWidth returns new arrays, so reversing them leaves the key's own arrays
        // untouched.
        byte[] privateExponent = ToFixedWidth(key.zywjrhgu, modulus.Length);

        //consolidate all my byte arrays
        Int32 totalLength = headerBytes.Length + rsaPubKeyBytes.Length + modulus.Length + prime1.Length + prime2.Length + exponent1.Length + exponent2.Length + coefficient.Length + privateExponent.Length;

        // On little-endian systems, "reverse" each of the BigInteger arrays
        if (BitConverter.IsLittleEndian)
        {
            // Reversing puts each big-endian number into little-endian byte order. On a big-endian
            // host, the bytes are written as stored.
            Array.Reverse(modulus);
            Array.Reverse(prime1);
            Array.Reverse(prime2);
            Array.Reverse(exponent1);
            Array.Reverse(exponent2);
            Array.Reverse(coefficient);
            Array.Reverse(privateExponent);
        }

        byte[] blob = new byte[totalLength];

        // Each copy advances offset by the length it wrote, so the parts sit back to back in the
        // summary's order, and the final offset equals totalLength.
        int offset = 0;
        Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
        offset += headerBytes.Length;
        Buffer.BlockCopy(rsaPubKeyBytes, 0, blob, offset, rsaPubKeyBytes.Length);
        offset += rsaPubKeyBytes.Length;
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
        offset += privateExponent.Length;

        return blob;
    }

    /// <summary>
    /// Builds the same two structs as ToPrivateKeyBlob, followed only by the modulus, so a 256-byte
    /// modulus gives 8 + 12 + 256 = 276 bytes.
    /// </summary>
    public static byte[] ToPublicKeyBlob(zhgfltnz key)
    {
        //rsa public key
        BlobHeader header = new BlobHeader();   //blobheader
        RsaPubKey rsaPubKey = new RsaPubKey();   //rsapubkey

        header.Type = 6;
        header.Version = 2;
        header.Reserved = 0;
        header.KeyAlgorithm = 0xA400;
        rsaPubKey.Magic = 0x31415352;
        rsaPubKey.BitLength = (UInt32)(key.zywjrhgs.Length * 8);
        rsaPubKey.PublicExponent = ToUInt32(key.zywjrhgt);

        byte[] headerBytes = StructToBytes(header);
        byte[] rsaPubKeyBytes = StructToBytes(rsaPubKey);
        byte[] modulus = new byte[key.zywjrhgs.Length];
        Buffer.BlockCopy(key.zywjrhgs, 0, modulus, 0, modulus.Length);

        // On little-endian systems, "reverse" each of the BigInteger arrays
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(modulus);
        }

        byte[] blob = new byte[headerBytes.Length + rsaPubKeyBytes.Length + key.zywjrhgs.Length];


        int offset = 0;
        Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
        offset += headerBytes.Length;
        Buffer.BlockCopy(rsaPubKeyBytes, 0, blob, offset, rsaPubKeyBytes.Length);
        offset += rsaPubKeyBytes.Length;
        Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);
        offset += modulus.Length;

        return blob;
    }

    /// <summary>
    /// Right-aligns big-endian bytes in a zero-filled array of the given width, keeping the low bytes.
    /// </summary>
    private static byte[] ToFixedWidth(byte[] data, int width)
    {
        // For example, 129 bytes with a leading zero at width 128 copy from offset 1 and drop that
        // zero. A 127-byte value at width 128 gets one zero in front.
        byte[] result = new byte[width];
        int count = Math.Min(data.Length, width);
        Buffer.BlockCopy(data, data.Length - count, result, width - count, count);
        return result;
    }

    /// <summary>
    /// On little-endian hosts, the bytes are read as a big-endian number with the last byte lowest,
    /// so {0x01, 0x00, 0x01} gives 1 + (0 &lt;&lt; 8) + (1 &lt;&lt; 16) = 65537.
    /// </summary>
    private static UInt32 ToUInt32(byte[] data)
    {
        Int32 shift = 0;
        Int32 value = 0;

        if (BitConverter.IsLittleEndian)
        {
            for (int index = data.Length - 1; index >= 0; index--)
            {
                value += data[index] << shift;
                shift += 8;
            }
        }
        else
        {
            // On big-endian hosts, at most the first four bytes are read, with the first byte
            // lowest.
            for (int index = 0; index < 4 && index < data.Length; index++)
            {
                value += data[index] << shift;
                shift += 8;
            }
        }

        // The sum is built in an Int32 and then cast, so a four-byte value with a top byte of 0x80
        // or more still keeps its full bit pattern.
        return (UInt32)value;
    }

    /// <summary>
    /// Copies a struct's marshalled form through a temporary unmanaged buffer of Marshal.SizeOf
    /// bytes, which is freed before the bytes are returned.
    /// </summary>
    static byte[] StructToBytes(object structure)
    {
        byte[] bytes = new byte[Marshal.SizeOf(structure)];
        IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.StructureToPtr(structure, buffer, true);
        Marshal.Copy(buffer, bytes, 0, bytes.Length);
        Marshal.FreeHGlobal(buffer);

        return bytes;
    }
}
