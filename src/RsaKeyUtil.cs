/*
 * Reads RSA keys from PEM text or bare base64 into RsaKeyParameters, prints them, and writes them
 * as CryptoAPI-style key blobs. ParseKey picks one of four DER parsers, either by the PEM label
 * or, when there is no BEGIN line, by the decoded byte length. Each parser asks DerIntegerReader
 * for a fixed count of integers and maps them by position. The blob writers marshal two small
 * header structs to bytes, then append the key numbers, reversed from the big-endian arrays held
 * in RsaKeyParameters when the host is little-endian.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal class RsaKeyUtil {
    private const string BeginMarker = "-----BEGIN ";
    private const string Dashes = "-----";

    // PRIVATEKEYBLOB / PUBLICKEYBLOB header values
    private const byte PrivateKeyBlobType = 7;
    private const byte PublicKeyBlobType = 6;
    private const byte BlobVersion = 2;
    private const uint CalgRsaKeyx = 0xA400;
    /// <summary>
    /// Rsa2Magic marks private-key blobs and Rsa1Magic marks public-key blobs.
    /// </summary>
    private const uint Rsa2Magic = 0x32415352;
    private const uint Rsa1Magic = 0x31415352;

    /// <summary>
    /// Prints "Has Private Key" whenever D is non-null, then the modulus and exponent with their
    /// byte counts. It stops there if D is null or empty; otherwise it also prints P, Q, DP, DQ and
    /// InverseQ, so all of those must be non-null.
    /// </summary>
    public static void PrintKey(RsaKeyParameters key) {
        Console.WriteLine(key.D != null ? "Has Private Key" : "Public Key");
        Console.Write("Modulus: {0}: {{", key.Modulus.Length);
        PrintBytes(key.Modulus);
        Console.WriteLine("}\n");
        Console.Write("Exponent: {0}: {{", key.Exponent.Length);
        PrintBytes(key.Exponent);
        Console.WriteLine("}\n");
        if (key.D == null || key.D.Length == 0) {
            return;
        }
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

    /// <summary>
    /// Each byte is printed as two lowercase hex digits after "0x", with single spaces between
    /// bytes and none at the end. For example, {0x01, 0xAB} prints "0x01 0xab", and an empty array
    /// prints nothing.
    /// </summary>
    private static void PrintBytes(byte[] data) {
        for (int i = 0; i < data.Length; i++) {
            Console.Write("0x{0:x2}", data[i]);
            if (i < data.Length - 1) {
                Console.Write(" ");
            }
        }
    }

    /// <summary>
    /// This is a case-insensitive compare of the first name.Length characters at index 0 of both
    /// strings. So "PUBLIC KEY BLOCK" matches "PUBLIC KEY", but "RSA PUBLIC KEY" does not.
    /// </summary>
    private static bool LabelIs(string label, string name) {
        return string.Compare(label, 0, name, 0, name.Length, true) == 0;
    }

    /// <summary>
    /// Null or empty text throws InvalidDataException. Surrounding whitespace is trimmed before
    /// either path runs.
    /// </summary>
    public static RsaKeyParameters ParseKey(string text) {
        if (string.IsNullOrEmpty(text)) {
            throw new InvalidDataException();
        }
        string body = text.Trim();
        if (string.Compare(body, 0, BeginMarker, 0, BeginMarker.Length, true) == 0) {
            body = body.Substring(BeginMarker.Length);
            // The first "-----" after the BEGIN marker ends the label. The text after it, trimmed,
            // is the base64 body.
            int pos = body.IndexOf(Dashes);
            if (pos == -1) {
                throw new InvalidDataException();
            }
            string label = body.Substring(0, pos).Trim();
            body = body.Substring(pos + Dashes.Length).Trim();
            // The next run of dashes is taken as the start of the END line. If there is none, the
            // rest of the text is decoded as the body.
            pos = body.IndexOf(Dashes);
            if (pos != -1) {
                body = body.Substring(0, pos);
            }
            byte[] encoded = Encoding.UTF8.GetBytes(body);
            byte[] der = Base64Decoder.Decode(encoded, 0, encoded.Length);
            // Only these four labels are accepted. Any other label throws after the body has
            // already been decoded.
            if (LabelIs(label, "PRIVATE KEY")) {
                return ParsePrivateKeyInfo(der);
            }
            if (LabelIs(label, "RSA PRIVATE KEY")) {
                return ParseRsaPrivateKey(der);
            }
            if (LabelIs(label, "PUBLIC KEY")) {
                return ParsePublicKeyInfo(der);
            }
            if (LabelIs(label, "RSA PUBLIC KEY")) {
                return ParseRsaPublicKey(der);
            }
            throw new InvalidDataException();
        }

        // Without a BEGIN line, the whole trimmed text is base64-decoded, and the key form is
        // inferred from the decoded length alone.
        byte[] raw = Encoding.UTF8.GetBytes(body);
        byte[] data = Base64Decoder.Decode(raw, 0, raw.Length);
        int length = data.Length;
        // The length windows of the four branches do not overlap, so their order does not matter.
        // For example, 140 bytes goes to ParseRsaPublicKey, while 300 bytes matches no window and
        // throws.
        if (length >= 604 && length <= 611 || (length >= 1187 && length <= 1194 || length >= 2344 && length <= 2351)) {
            return ParseRsaPrivateKey(data);
        }
        if (length >= 139 && length <= 140 || (length >= 269 && length <= 270 || length >= 525 && length <= 526)) {
            return ParseRsaPublicKey(data);
        }
        if (length >= 630 && length <= 637 || (length >= 1213 && length <= 1220 || length >= 2370 && length <= 2377)) {
            return ParsePrivateKeyInfo(data);
        }
        if (length >= 161 && length <= 162 || (length >= 293 && length <= 294 || length >= 549 && length <= 550)) {
            return ParsePublicKeyInfo(data);
        }
        throw new InvalidDataException();
    }

    public static RsaKeyParameters ParsePrivateKeyInfo(byte[] data) {
        DerIntegerReader reader = new DerIntegerReader();
        // Ten integers are requested and fewer than ten throws. The first two are not used, and
        // the modulus is the third.
        reader.ReadIntegers(data, 10);
        if (reader.Integers.Count < 10) {
            throw new InvalidDataException();
        }
        return new RsaKeyParameters() {
            Modulus = reader.Integers[2],
            Exponent = reader.Integers[3],
            D = reader.Integers[4],
            P = reader.Integers[5],
            Q = reader.Integers[6],
            DP = reader.Integers[7],
            DQ = reader.Integers[8],
            InverseQ = reader.Integers[9]
        };
    }

    public static RsaKeyParameters ParsePublicKeyInfo(byte[] data) {
        DerIntegerReader reader = new DerIntegerReader();
        // The modulus and exponent are the first two integers read from the data.
        reader.ReadIntegers(data, 2);
        if (reader.Integers.Count < 2) {
            throw new InvalidDataException();
        }
        return new RsaKeyParameters() {
            Modulus = reader.Integers[0],
            Exponent = reader.Integers[1]
        };
    }

    public static RsaKeyParameters ParseRsaPrivateKey(byte[] data) {
        DerIntegerReader reader = new DerIntegerReader();
        // Nine integers are requested. Index 0 is skipped, and the modulus through InverseQ occupy
        // indices 1 to 8.
        reader.ReadIntegers(data, 9);
        if (reader.Integers.Count < 9) {
            throw new InvalidDataException();
        }
        return new RsaKeyParameters() {
            Modulus = reader.Integers[1],
            Exponent = reader.Integers[2],
            D = reader.Integers[3],
            P = reader.Integers[4],
            Q = reader.Integers[5],
            DP = reader.Integers[6],
            DQ = reader.Integers[7],
            InverseQ = reader.Integers[8]
        };
    }

    public static RsaKeyParameters ParseRsaPublicKey(byte[] data) {
        DerIntegerReader reader = new DerIntegerReader();
        reader.ReadIntegers(data, 2);
        if (reader.Integers.Count < 2) {
            throw new InvalidDataException();
        }
        return new RsaKeyParameters() {
            Modulus = reader.Integers[0],
            Exponent = reader.Integers[1]
        };
    }

    /// <summary>
    /// The four Encode methods pass the key straight to RsaKeyEncoder, which decides the output
    /// format.
    /// </summary>
    public static byte[] EncodePrivateKeyInfo(RsaKeyParameters key) {
        return RsaKeyEncoder.EncodePkcs8(key);
    }

    public static byte[] EncodeRsaPrivateKey(RsaKeyParameters key) {
        return RsaKeyEncoder.EncodePkcs1(key);
    }

    public static byte[] EncodePublicKeyInfo(RsaKeyParameters key) {
        return RsaKeyEncoder.EncodeX509(key);
    }

    public static byte[] EncodeRsaPublicKey(RsaKeyParameters key) {
        return RsaKeyEncoder.EncodePkcs1(key);
    }

    /// <summary>
    /// The blob layout is BlobHeader (8 bytes), RsaPubKey (12 bytes), then the seven key numbers.
    /// For a 256-byte modulus, the total is 20 + 256×2 + 128×5 = 1172 bytes.
    /// </summary>
    public static byte[] ToPrivateKeyBlob(RsaKeyParameters key) {
        BlobHeader header = new BlobHeader();
        header.Type = PrivateKeyBlobType;
        header.Version = BlobVersion;
        header.Reserved = 0;
        header.KeyAlgorithm = CalgRsaKeyx;

        RsaPubKey rsaKey = new RsaPubKey();
        rsaKey.Magic = Rsa2Magic;
        // BitLength is the modulus array length in bytes times eight; for example, 256 bytes gives
        // 2048.
        rsaKey.BitLength = (uint)(key.Modulus.Length * 8);
        rsaKey.PublicExponent = ToUInt32(key.Exponent);

        byte[] headerBytes = StructToBytes(header);
        byte[] rsaKeyBytes = StructToBytes(rsaKey);
        int total = headerBytes.Length + rsaKeyBytes.Length;

        // The field order is fixed by the blob layout, with D placed last. Indices 0 and 6 in the
        // loop below are therefore the full-width fields.
        byte[][] fields = { key.Modulus, key.P, key.Q, key.DP, key.DQ, key.InverseQ, key.D };
        for (int i = 0; i < fields.Length; i++) {
            // Copied at its fixed blob width (the modulus length for the modulus and D, half of it
            // for the others) before reversing, so the caller's key arrays stay big-endian.
            fields[i] = ToFixedWidth(fields[i], (i == 0 || i == 6) ? key.Modulus.Length : key.Modulus.Length / 2);
            total += fields[i].Length;
        }
        // On little-endian hosts, each field is reversed so the number is written
        // least-significant byte first. The reversal acts on the copies from ToFixedWidth, not on
        // the key's own arrays.
        if (BitConverter.IsLittleEndian) {
            foreach (byte[] field in fields) {
                Array.Reverse(field);
            }
        }

        // The buffer is filled in the same order used to compute total, so offset ends exactly at
        // blob.Length.
        byte[] blob = new byte[total];
        int offset = 0;
        Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
        offset += headerBytes.Length;
        Buffer.BlockCopy(rsaKeyBytes, 0, blob, offset, rsaKeyBytes.Length);
        offset += rsaKeyBytes.Length;
        foreach (byte[] field in fields) {
            Buffer.BlockCopy(field, 0, blob, offset, field.Length);
            offset += field.Length;
        }
        return blob;
    }

    /// <summary>
    /// The blob is the two headers followed by the modulus alone, 20 + modulus length bytes in
    /// total. The exponent travels in RsaPubKey.PublicExponent.
    /// </summary>
    public static byte[] ToPublicKeyBlob(RsaKeyParameters key) {
        BlobHeader header = new BlobHeader();
        header.Type = PublicKeyBlobType;
        header.Version = BlobVersion;
        header.Reserved = 0;
        header.KeyAlgorithm = CalgRsaKeyx;

        RsaPubKey rsaKey = new RsaPubKey();
        rsaKey.Magic = Rsa1Magic;
        rsaKey.BitLength = (uint)(key.Modulus.Length * 8);
        rsaKey.PublicExponent = ToUInt32(key.Exponent);

        byte[] headerBytes = StructToBytes(header);
        byte[] rsaKeyBytes = StructToBytes(rsaKey);

        // The modulus is copied so that the reversal below leaves key.Modulus unchanged.
        byte[] modulus = new byte[key.Modulus.Length];
        Buffer.BlockCopy(key.Modulus, 0, modulus, 0, modulus.Length);
        if (BitConverter.IsLittleEndian) {
            Array.Reverse(modulus);
        }

        byte[] blob = new byte[headerBytes.Length + rsaKeyBytes.Length + key.Modulus.Length];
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
    private static byte[] ToFixedWidth(byte[] data, int width) {
        // For example, 129 bytes with width 128 gives count 128, so the copy starts at source
        // offset 1 and drops the leading byte. With 127 bytes, the data lands at offset 1 and
        // result[0] stays zero.
        byte[] result = new byte[width];
        int count = Math.Min(data.Length, width);
        Buffer.BlockCopy(data, data.Length - count, result, width - count, count);
        return result;
    }

    /// <summary>
    /// On a little-endian host, the loop walks from the last byte, shifting each earlier byte 8
    /// bits higher. For example, {0x01, 0x00, 0x01} gives 1 + 0 + (1 &lt;&lt; 16) = 65537.
    /// </summary>
    private static uint ToUInt32(byte[] data) {
        int shift = 0;
        int value = 0;
        if (BitConverter.IsLittleEndian) {
            for (int i = data.Length - 1; i >= 0; i--) {
                value += data[i] << shift;
                shift += 8;
            }
        } else {
            for (int i = 0; i < 4 && i < data.Length; i++) {
                value += data[i] << shift;
                shift += 8;
            }
        }
        return (uint)value;
    }

    /// <summary>
    /// The struct is marshaled into an unmanaged buffer of Marshal.SizeOf bytes, copied out, and
    /// the buffer is freed. Under the default sequential layout, this gives 8 bytes for BlobHeader
    /// and 12 for RsaPubKey.
    /// </summary>
    private static byte[] StructToBytes(object value) {
        byte[] bytes = new byte[Marshal.SizeOf(value)];
        IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.StructureToPtr(value, buffer, true);
        Marshal.Copy(buffer, bytes, 0, bytes.Length);
        Marshal.FreeHGlobal(buffer);
        return bytes;
    }

    /// <summary>
    /// The field order and sizes set the blob's first 8 bytes: type, version, a 16-bit reserved
    /// value, then the 32-bit algorithm id.
    /// </summary>
    private struct BlobHeader {
        public byte Type;
        public byte Version;
        public ushort Reserved;
        public uint KeyAlgorithm;
    }

    /// <summary>
    /// These three 32-bit values follow BlobHeader: the magic, the modulus size in bits, and the
    /// public exponent.
    /// </summary>
    private struct RsaPubKey {
        public uint Magic;
        public uint BitLength;
        public uint PublicExponent;
    }
}
