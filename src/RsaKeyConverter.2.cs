/*
 * Converts RSA keys between text input, a shared RsaKeyData holder, DER encodings and binary key
 * blobs, and can print a key's components to the console. Parse trims the text, Base64-decodes it
 * and picks one of four DER parsers, either from a labelled form or from the decoded byte count.
 * Each parser reads its fields from fixed positions in a DerReader's items. The Encode methods
 * pass the key on to RsaKeyEncoder. ToPrivateKeyBlob and ToPublicKeyBlob build their blobs here,
 * from two marshalled header structs followed by the key numbers, which are byte-reversed on
 * little-endian machines. No state is kept between calls.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

internal class RsaKeyConverter
{
    /// <summary>
    /// Writes each component as a length followed by its bytes. The opening line is picked by
    /// whether D is null.
    /// </summary>
    public static void DumpKey(RsaKeyData key)
    {
        Console.WriteLine(key.D != null ? StringTable.Get(31788) : StringTable.Get(31119));

        Console.Write(StringTable.Get(18596), key.Modulus.Length);
        DumpBytes(key.Modulus);
        Console.WriteLine(StringTable.Get(18599));

        Console.Write(StringTable.Get(18577), key.Exponent.Length);
        DumpBytes(key.Exponent);
        Console.WriteLine(StringTable.Get(18599));

        // A key with a null or empty D is treated as public only, so output stops after the
        // modulus and exponent. Otherwise P, Q, DP, DQ and InverseQ are all dereferenced and must
        // be non-null.
        if (key.D == null || key.D.Length == 0)
            return;

        Console.Write(StringTable.Get(18507), key.D.Length);
        DumpBytes(key.D);
        Console.WriteLine(StringTable.Get(18599));

        Console.Write(StringTable.Get(18436), key.P.Length);
        DumpBytes(key.P);
        Console.WriteLine(StringTable.Get(18599));

        Console.Write(StringTable.Get(18449), key.Q.Length);
        DumpBytes(key.Q);
        Console.WriteLine(StringTable.Get(18599));

        Console.Write(StringTable.Get(18557), key.DP.Length);
        DumpBytes(key.DP);
        Console.WriteLine(StringTable.Get(18599));

        Console.Write(StringTable.Get(18496), key.DQ.Length);
        DumpBytes(key.DQ);
        Console.WriteLine(StringTable.Get(18599));

        Console.Write(StringTable.Get(18524), key.InverseQ.Length);
        DumpBytes(key.InverseQ);
        Console.WriteLine(StringTable.Get(18599));
    }

    /// <summary>
    /// Writes every byte with the same format string. The separator goes between bytes but not
    /// after the last, and an empty array writes nothing.
    /// </summary>
    private static void DumpBytes(byte[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            Console.Write(StringTable.Get(18821), data[i]);
            if (i < data.Length - 1)
                Console.Write(StringTable.Get(18863));
        }
    }

    /// <summary>
    /// Accepts two input shapes. The first is a prefix, a kind label, a separator and then a Base64
    /// body. The second is a bare Base64 body whose decoded length selects the parser. A null or
    /// empty string throws InvalidDataException.
    /// </summary>
    public static RsaKeyData Parse(string source)
    {
        if (String.IsNullOrEmpty(source))
        {
            throw new InvalidDataException();
        }

        string action = source.Trim();
        string prefix = StringTable.Get(20007);
        // The prefix is matched case-insensitively and only against the start of the trimmed text.
        if (String.Compare(action, 0, prefix, 0, prefix.Length, true) == 0)
        {
            int p = -1;
            string separator = StringTable.Get(20448);

            // After the prefix is removed, a separator must follow the kind label, or the input is
            // rejected.
            action = action.Substring(prefix.Length);
            p = action.IndexOf(separator);
            if (p == -1)
                throw new InvalidDataException();

            string actionNo = action.Substring(0, p).Trim();

            // Only the text up to a second separator, if there is one, is kept as the body.
            // Anything after it is ignored.
            action = action.Substring(p + separator.Length).Trim();
            p = action.IndexOf(separator);
            if (p != -1)
                action = action.Substring(0, p);

            // The body goes through UTF-8 bytes because BinHelper.Base64DecodeBytes takes a byte
            // range rather than a string.
            byte[] payload = Encoding.UTF8.GetBytes(action);
            byte[] data = BinHelper.Base64DecodeBytes(payload, 0, payload.Length);

            string kind = StringTable.Get(20474);
            // Each kind is compared case-insensitively against the start of the label, in this
            // order, and the first match wins. A label that matches none of the four throws.
            if (String.Compare(actionNo, 0, kind, 0, kind.Length, true) == 0)
                return ParsePkcs8PrivateKey(data);

            kind = StringTable.Get(19819);
            if (String.Compare(actionNo, 0, kind, 0, kind.Length, true) == 0)
                return ParsePkcs1PrivateKey(data);

            kind = StringTable.Get(19835);
            if (String.Compare(actionNo, 0, kind, 0, kind.Length, true) == 0)
                return ParseSubjectPublicKey(data);

            kind = StringTable.Get(19824);
            if (String.Compare(actionNo, 0, kind, 0, kind.Length, true) == 0)
                return ParsePkcs1PublicKey(data);

            throw new InvalidDataException();
        }
        else
        {
            byte[] payload = Encoding.UTF8.GetBytes(action);
            byte[] data = BinHelper.Base64DecodeBytes(payload, 0, payload.Length);
            // With no label, the format is inferred from the decoded size alone. The windows are
            // checked in order, so the first one containing len decides. For example, len 605
            // falls in the first window and goes to ParsePkcs1PrivateKey. A length outside every
            // window throws.
            int len = data.Length;

            if ((len >= 604 && len <= 611) || (len >= 1187 && len <= 1194) ||
                (len >= 2344 && len <= 2351))
            {
                return ParsePkcs1PrivateKey(data);
            }

            if ((len >= 139 && len <= 140) || (len >= 269 && len <= 270) ||
                (len >= 525 && len <= 526))
            {
                return ParsePkcs1PublicKey(data);
            }

            if ((len >= 630 && len <= 637) || (len >= 1213 && len <= 1220) ||
                (len >= 2370 && len <= 2377))
            {
                return ParsePkcs8PrivateKey(data);
            }

            if ((len >= 161 && len <= 162) || (len >= 293 && len <= 294) ||
                (len >= 549 && len <= 550))
            {
                return ParseSubjectPublicKey(data);
            }

            throw new InvalidDataException();
        }
    }

    /// <summary>
    /// Fields come from fixed item positions, with the modulus at index 2. This is one position
    /// later than in ParsePkcs1PrivateKey. Fewer than 10 items throws.
    /// </summary>
    public static RsaKeyData ParsePkcs8PrivateKey(byte[] data)
    {
        DerReader reader = new DerReader();
        reader.Read(data, 10);
        if (reader.Items.Count < 10)
            throw new InvalidDataException();

        return new RsaKeyData()
        {
            Modulus = reader.Items[2],
            Exponent = reader.Items[3],
            D = reader.Items[4],
            P = reader.Items[5],
            Q = reader.Items[6],
            DP = reader.Items[7],
            DQ = reader.Items[8],
            InverseQ = reader.Items[9]
        };
    }

    /// <summary>
    /// The modulus and exponent are taken from the first two items the reader returns. Fewer than
    /// two throws.
    /// </summary>
    public static RsaKeyData ParseSubjectPublicKey(byte[] data)
    {
        DerReader reader = new DerReader();
        reader.Read(data, 2);
        if (reader.Items.Count < 2)
            throw new InvalidDataException();

        return new RsaKeyData()
        {
            Modulus = reader.Items[0],
            Exponent = reader.Items[1]
        };
    }

    /// <summary>
    /// Index 0 is skipped, and the modulus through InverseQ fill items 1 to 8 in order. Fewer than
    /// 9 items throws.
    /// </summary>
    public static RsaKeyData ParsePkcs1PrivateKey(byte[] data)
    {
        DerReader reader = new DerReader();
        reader.Read(data, 9);
        if (reader.Items.Count < 9)
            throw new InvalidDataException();

        return new RsaKeyData()
        {
            Modulus = reader.Items[1],
            Exponent = reader.Items[2],
            D = reader.Items[3],
            P = reader.Items[4],
            Q = reader.Items[5],
            DP = reader.Items[6],
            DQ = reader.Items[7],
            InverseQ = reader.Items[8]
        };
    }

    /// <summary>
    /// Reads the same way as ParseSubjectPublicKey: items 0 and 1 become the modulus and exponent.
    /// </summary>
    public static RsaKeyData ParsePkcs1PublicKey(byte[] data)
    {
        DerReader reader = new DerReader();
        reader.Read(data, 2);
        if (reader.Items.Count < 2)
            throw new InvalidDataException();

        return new RsaKeyData()
        {
            Modulus = reader.Items[0],
            Exponent = reader.Items[1]
        };
    }

    /// <summary>
    /// These four methods forward unchanged to RsaKeyEncoder. The PKCS#1 public form maps to its
    /// EncodePublicKey.
    /// </summary>
    public static byte[] EncodePkcs8PrivateKey(RsaKeyData key)
    {
        return RsaKeyEncoder.EncodePkcs8PrivateKey(key);
    }

    public static byte[] EncodeSubjectPublicKey(RsaKeyData key)
    {
        return RsaKeyEncoder.EncodeSubjectPublicKeyInfo(key);
    }

    public static byte[] EncodePkcs1PrivateKey(RsaKeyData key)
    {
        return RsaKeyEncoder.EncodePkcs1PrivateKey(key);
    }

    public static byte[] EncodePkcs1PublicKey(RsaKeyData key)
    {
        return RsaKeyEncoder.EncodePublicKey(key);
    }

    /// <summary>
    /// Lays out two headers, then the modulus, P, Q, DP, DQ, InverseQ and D, with each number
    /// padded to a fixed width first.
    /// </summary>
    public static byte[] ToPrivateKeyBlob(RsaKeyData key)
    {
        BlobHeader header = new BlobHeader();
        header.Type = 7; // PRIVATEKEYBLOB
        header.Version = 2;
        header.Reserved = 0;
        header.KeyAlgorithm = 41984u; // CALG_RSA_KEYX

        RsaPubKeyHeader rsaHeader = new RsaPubKeyHeader();
        rsaHeader.Magic = 843141970u; // "RSA2"
        // The bit length is taken from the byte count, so a 256-byte modulus gives 2048.
        rsaHeader.BitLength = (uint)(key.Modulus.Length * 8);
        rsaHeader.PublicExponent = ToUInt32(key.Exponent);

        byte[] headerBytes = StructToBytes(header);
        byte[] rsaHeaderBytes = StructToBytes(rsaHeader);
        byte[] modulus = (byte[])key.Modulus.Clone();
        // The CRT values are sized to half the modulus and D to the full modulus. For example,
        // with a 256-byte modulus, a 127-byte P gets one zero byte in front to reach 128.
        int half = modulus.Length / 2;
        byte[] prime1 = PadLeft(key.P, half);
        byte[] prime2 = PadLeft(key.Q, half);
        byte[] exponent1 = PadLeft(key.DP, half);
        byte[] exponent2 = PadLeft(key.DQ, half);
        byte[] coefficient = PadLeft(key.InverseQ, half);
        byte[] privateExponent = PadLeft(key.D, modulus.Length);

        // The total is summed before reversal, which is fine because reversal does not change any
        // array's length.
        int total = headerBytes.Length + rsaHeaderBytes.Length + modulus.Length +
            prime1.Length + prime2.Length + exponent1.Length + exponent2.Length +
            coefficient.Length + privateExponent.Length;

        // key blobs hold their numbers little-endian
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

        // The pieces are copied back to back with a running offset. Their order here sets the blob
        // layout.
        byte[] ret = new byte[total];
        int offset = 0;
        Buffer.BlockCopy(headerBytes, 0, ret, offset, headerBytes.Length);
        offset += headerBytes.Length;
        Buffer.BlockCopy(rsaHeaderBytes, 0, ret, offset, rsaHeaderBytes.Length);
        offset += rsaHeaderBytes.Length;
        Buffer.BlockCopy(modulus, 0, ret, offset, modulus.Length);
        offset += modulus.Length;
        Buffer.BlockCopy(prime1, 0, ret, offset, prime1.Length);
        offset += prime1.Length;
        Buffer.BlockCopy(prime2, 0, ret, offset, prime2.Length);
        offset += prime2.Length;
        Buffer.BlockCopy(exponent1, 0, ret, offset, exponent1.Length);
        offset += exponent1.Length;
        Buffer.BlockCopy(exponent2, 0, ret, offset, exponent2.Length);
        offset += exponent2.Length;
        Buffer.BlockCopy(coefficient, 0, ret, offset, coefficient.Length);
        offset += coefficient.Length;
        Buffer.BlockCopy(privateExponent, 0, ret, offset, privateExponent.Length);
        return ret;
    }

    /// <summary>
    /// Adds leading zero bytes up to the given length. Input that is already as long or longer
    /// comes back as an untrimmed copy. Either way the caller gets a new array, so the later
    /// in-place reversal never touches the key's own arrays.
    /// </summary>
    private static byte[] PadLeft(byte[] data, int length)
    {
        if (data.Length >= length)
            return (byte[])data.Clone();
        byte[] ret = new byte[length];
        Buffer.BlockCopy(data, 0, ret, length - data.Length, data.Length);
        return ret;
    }

    /// <summary>
    /// Holds only the two headers and the modulus, so a 256-byte modulus gives 8 + 12 + 256 = 276
    /// bytes.
    /// </summary>
    public static byte[] ToPublicKeyBlob(RsaKeyData key)
    {
        BlobHeader header = new BlobHeader();
        header.Type = 6; // PUBLICKEYBLOB
        header.Version = 2;
        header.Reserved = 0;
        header.KeyAlgorithm = 41984u; // CALG_RSA_KEYX

        RsaPubKeyHeader rsaHeader = new RsaPubKeyHeader();
        rsaHeader.Magic = 826364754u; // "RSA1"
        rsaHeader.BitLength = (uint)(key.Modulus.Length * 8);
        rsaHeader.PublicExponent = ToUInt32(key.Exponent);

        byte[] headerBytes = StructToBytes(header);
        byte[] rsaHeaderBytes = StructToBytes(rsaHeader);

        // The modulus is copied so that reversing it leaves key.Modulus unchanged.
        byte[] modulus = new byte[key.Modulus.Length];
        Buffer.BlockCopy(key.Modulus, 0, modulus, 0, modulus.Length);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(modulus);
        }

        byte[] ret = new byte[headerBytes.Length + rsaHeaderBytes.Length + key.Modulus.Length];
        int offset = 0;
        Buffer.BlockCopy(headerBytes, 0, ret, offset, headerBytes.Length);
        offset += headerBytes.Length;
        Buffer.BlockCopy(rsaHeaderBytes, 0, ret, offset, rsaHeaderBytes.Length);
        offset += rsaHeaderBytes.Length;
        Buffer.BlockCopy(modulus, 0, ret, offset, modulus.Length);
        return ret;
    }

    /// <summary>
    /// On little-endian machines the bytes are read as big-endian, with the last byte least
    /// significant. For example, {0x01, 0x00, 0x01} gives 0x010001 = 65537.
    /// </summary>
    private static UInt32 ToUInt32(byte[] data)
    {
        int shift = 0;
        int temp = 0;
        if (BitConverter.IsLittleEndian)
        {
            for (int i = data.Length - 1; i >= 0; i--)
            {
                temp += data[i] << shift;
                shift += 8;
            }
        }
        else
        {
            for (int i = 0; i < 4 && i < data.Length; i++)
            {
                temp += data[i] << shift;
                shift += 8;
            }
        }

        return (UInt32)temp;
    }

    /// <summary>
    /// Marshals the struct into temporary unmanaged memory and copies it back out as raw bytes.
    /// Multi-byte fields therefore come out in the machine's own byte order.
    /// </summary>
    private static Byte[] StructToBytes(Object value)
    {
        Byte[] bytes = new Byte[Marshal.SizeOf(value)];
        IntPtr ptr = Marshal.AllocHGlobal(bytes.Length);
        Marshal.StructureToPtr(value, ptr, true);
        Marshal.Copy(ptr, bytes, 0, bytes.Length);
        Marshal.FreeHGlobal(ptr);
        return bytes;
    }

    /// <summary>
    /// This struct has no explicit layout, so its fields marshal in declaration order as 1 + 1 + 2
    /// + 4 = 8 bytes.
    /// </summary>
    private struct BlobHeader
    {
        public byte Type;
        public byte Version;
        public ushort Reserved;
        public uint KeyAlgorithm;
    }

    /// <summary>
    /// The three uint fields marshal to 12 bytes, in declaration order, directly after BlobHeader.
    /// </summary>
    private struct RsaPubKeyHeader
    {
        public uint Magic;
        public uint BitLength;
        public uint PublicExponent;
    }
}
