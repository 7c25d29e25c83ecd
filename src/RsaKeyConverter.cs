/*
 * Converts RSA keys between text, binary key encodings and the Windows CryptoAPI key blob layout,
 * and prints their parts. ParseKey is the text entry point. If the text starts with a marker, it
 * reads a label and chooses a parser from that label. Otherwise it decodes the bare text and
 * chooses a parser from the decoded byte length. Each parser reads a fixed number of items with a
 * zpceytgu reader and copies them into a zpceytgy. The To methods go the other way: four pass the
 * key to zpceytgv, and two build a blob here from a header struct, an RSA struct and the key's
 * byte arrays, with no state kept between calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal class RsaKeyConverter
{
    /// <summary>
    /// Writes the key's parts as lengths plus byte lists, using pceythk.zvovwjul strings as format
    /// text. zlhjyiys and zlhjyiyt are always printed, and the other six only when zlhjyiyu holds
    /// data.
    /// </summary>
    public static void PrintKey(zpceytgy key)
    {
        // The heading depends only on whether zlhjyiyu is null, so a non-null empty array gets the
        // first heading but no private parts below it.
        Console.WriteLine(key.zlhjyiyu != null ? pceythk.zvovwjul(13096) : pceythk.zvovwjul(13277));

        // Each part is a format string filled with the array length, then the bytes, then the same
        // closing string.
        Console.Write(pceythk.zvovwjul(13072), key.zlhjyiys.Length);
        PrintBytes(key.zlhjyiys);
        Console.WriteLine(pceythk.zvovwjul(13087));

        Console.Write(pceythk.zvovwjul(13114), key.zlhjyiyt.Length);
        PrintBytes(key.zlhjyiyt);
        Console.WriteLine(pceythk.zvovwjul(13087));

        // Stops after the two always-present parts when zlhjyiyu is null or empty, which is the
        // shape the public-key parsers produce because they leave it unset.
        if (key.zlhjyiyu == null || key.zlhjyiyu.Length == 0)
        {
            return;
        }

        Console.Write(pceythk.zvovwjul(13155), key.zlhjyiyu.Length);
        PrintBytes(key.zlhjyiyu);
        Console.WriteLine(pceythk.zvovwjul(13087));

        Console.Write(pceythk.zvovwjul(12812), key.zlhjyiyv.Length);
        PrintBytes(key.zlhjyiyv);
        Console.WriteLine(pceythk.zvovwjul(13087));

        Console.Write(pceythk.zvovwjul(12825), key.zlhjyiyw.Length);
        PrintBytes(key.zlhjyiyw);
        Console.WriteLine(pceythk.zvovwjul(13087));

        Console.Write(pceythk.zvovwjul(13180), key.zlhjyiyx.Length);
        PrintBytes(key.zlhjyiyx);
        Console.WriteLine(pceythk.zvovwjul(13087));

        Console.Write(pceythk.zvovwjul(12822), key.zlhjyiyy.Length);
        PrintBytes(key.zlhjyiyy);
        Console.WriteLine(pceythk.zvovwjul(13087));

        Console.Write(pceythk.zvovwjul(12940), key.zlhjyiyz.Length);
        PrintBytes(key.zlhjyiyz);
        Console.WriteLine(pceythk.zvovwjul(13087));
    }

    /// <summary>
    /// Writes every byte with one format string and puts the separator only between bytes, so an
    /// empty array writes nothing and a one-byte array writes no separator.
    /// </summary>
    private static void PrintBytes(byte[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            Console.Write(pceythk.zvovwjul(13762), data[i]);
            if (i < data.Length - 1)
            {
                Console.Write(pceythk.zvovwjul(13791));
            }
        }
    }

    /// <summary>
    /// Throws InvalidDataException on null or empty text, a malformed header, an unknown label or a
    /// decoded length outside every range.
    /// </summary>
    public static zpceytgy ParseKey(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new InvalidDataException();
        }

        string data = text.Trim();
        string beginMarker = pceythk.zvovwjul(13583);
        // Compares only the first beginMarker.Length characters, ignoring case; text that is
        // shorter than the marker or does not start with it goes to the length-based path below.
        if (string.Compare(data, 0, beginMarker, 0, beginMarker.Length, true) == 0)
        {
            data = data.Substring(beginMarker.Length);

            string dashes = pceythk.zvovwjul(3417);
            // The label ends at the first occurrence of the dashes string after the marker, and
            // without one the header is rejected.
            int index = data.IndexOf(dashes);
            if (index == -1)
            {
                throw new InvalidDataException();
            }

            string label = data.Substring(0, index).Trim();
            data = data.Substring(index + dashes.Length).Trim();

            // A second occurrence marks the end of the body, so everything after it is dropped; if
            // there is none, the rest of the text is kept.
            index = data.IndexOf(dashes);
            if (index != -1)
            {
                data = data.Substring(0, index);
            }

            byte[] encoded = Encoding.UTF8.GetBytes(data);
            // The body's UTF-8 bytes are passed to zpceytgi.zypcydlt, and the result feeds
            // whichever parser the label selects.
            byte[] der = zpceytgi.zypcydlt(encoded, 0, encoded.Length);

            string pkcs8Label = pceythk.zvovwjul(3243);
            // Each label check is a case-insensitive test of the label's start, tried in this
            // order, and the first match wins; a label matching none throws.
            if (string.Compare(label, 0, pkcs8Label, 0, pkcs8Label.Length, true) == 0)
            {
                return ParsePkcs8PrivateKey(der);
            }

            string rsaPrivateLabel = pceythk.zvovwjul(3207);
            if (string.Compare(label, 0, rsaPrivateLabel, 0, rsaPrivateLabel.Length, true) == 0)
            {
                return ParseRsaPrivateKey(der);
            }

            string publicLabel = pceythk.zvovwjul(3306);
            if (string.Compare(label, 0, publicLabel, 0, publicLabel.Length, true) == 0)
            {
                return ParseSubjectPublicKey(der);
            }

            string rsaPublicLabel = pceythk.zvovwjul(3303);
            if (string.Compare(label, 0, rsaPublicLabel, 0, rsaPublicLabel.Length, true) == 0)
            {
                return ParseRsaPublicKey(der);
            }

            throw new InvalidDataException();
        }

        // Without the marker, the whole trimmed text is decoded and the decoded length alone picks
        // the parser.
        byte[] bytes = Encoding.UTF8.GetBytes(data);
        byte[] decoded = zpceytgi.zypcydlt(bytes, 0, bytes.Length);
        int length = decoded.Length;

        // The range groups do not overlap. For example, 610 decoded bytes fall in 604 to 611 and
        // go to ParseRsaPrivateKey, while 294 bytes fall in 293 to 294 and go to
        // ParseSubjectPublicKey.
        if ((length >= 604 && length <= 611) || (length >= 1187 && length <= 1194) || (length >= 2344 && length <= 2351))
        {
            return ParseRsaPrivateKey(decoded);
        }

        if ((length >= 139 && length <= 140) || (length >= 269 && length <= 270) || (length >= 525 && length <= 526))
        {
            return ParseRsaPublicKey(decoded);
        }

        if ((length >= 630 && length <= 637) || (length >= 1213 && length <= 1220) || (length >= 2370 && length <= 2377))
        {
            return ParsePkcs8PrivateKey(decoded);
        }

        if ((length >= 161 && length <= 162) || (length >= 293 && length <= 294) || (length >= 549 && length <= 550))
        {
            return ParseSubjectPublicKey(decoded);
        }

        throw new InvalidDataException();
    }

    /// <summary>
    /// Asks the reader for ten items and maps items 2 through 9 onto the eight key fields; fewer
    /// than ten items throws.
    /// </summary>
    public static zpceytgy ParsePkcs8PrivateKey(byte[] data)
    {
        zpceytgu reader = new zpceytgu();
        reader.zltacney(data, 10);
        if (reader.zqgosfkq.Count < 10)
        {
            throw new InvalidDataException();
        }

        return new zpceytgy()
        {
            zlhjyiys = reader.zqgosfkq[2],
            zlhjyiyt = reader.zqgosfkq[3],
            zlhjyiyu = reader.zqgosfkq[4],
            zlhjyiyv = reader.zqgosfkq[5],
            zlhjyiyw = reader.zqgosfkq[6],
            zlhjyiyx = reader.zqgosfkq[7],
            zlhjyiyy = reader.zqgosfkq[8],
            zlhjyiyz = reader.zqgosfkq[9]
        };
    }

    /// <summary>
    /// Only the first two items are used, so the other six fields stay null and PrintKey stops
    /// after two parts.
    /// </summary>
    public static zpceytgy ParseSubjectPublicKey(byte[] data)
    {
        zpceytgu reader = new zpceytgu();
        reader.zltacney(data, 2);
        if (reader.zqgosfkq.Count < 2)
        {
            throw new InvalidDataException();
        }

        return new zpceytgy()
        {
            zlhjyiys = reader.zqgosfkq[0],
            zlhjyiyt = reader.zqgosfkq[1]
        };
    }

    /// <summary>
    /// Fills the same eight fields as ParsePkcs8PrivateKey, but from items 1 through 8 of nine, one
    /// position earlier.
    /// </summary>
    public static zpceytgy ParseRsaPrivateKey(byte[] data)
    {
        zpceytgu reader = new zpceytgu();
        reader.zltacney(data, 9);
        if (reader.zqgosfkq.Count < 9)
        {
            throw new InvalidDataException();
        }

        return new zpceytgy()
        {
            zlhjyiys = reader.zqgosfkq[1],
            zlhjyiyt = reader.zqgosfkq[2],
            zlhjyiyu = reader.zqgosfkq[3],
            zlhjyiyv = reader.zqgosfkq[4],
            zlhjyiyw = reader.zqgosfkq[5],
            zlhjyiyx = reader.zqgosfkq[6],
            zlhjyiyy = reader.zqgosfkq[7],
            zlhjyiyz = reader.zqgosfkq[8]
        };
    }

    /// <summary>
    /// Uses the same two-item mapping as ParseSubjectPublicKey; the two differ only in which label
    /// or byte lengths route to them in ParseKey.
    /// </summary>
    public static zpceytgy ParseRsaPublicKey(byte[] data)
    {
        zpceytgu reader = new zpceytgu();
        reader.zltacney(data, 2);
        if (reader.zqgosfkq.Count < 2)
        {
            throw new InvalidDataException();
        }

        return new zpceytgy()
        {
            zlhjyiys = reader.zqgosfkq[0],
            zlhjyiyt = reader.zqgosfkq[1]
        };
    }

    /// <summary>
    /// The four encoders below hand the key straight to zpceytgv and do no checks of their own.
    /// </summary>
    public static byte[] ToPkcs8PrivateKey(zpceytgy key)
    {
        return zpceytgv.znktfraz(key);
    }

    public static byte[] ToSubjectPublicKey(zpceytgy key)
    {
        return zpceytgv.znktfray(key);
    }

    public static byte[] ToRsaPrivateKey(zpceytgy key)
    {
        return zpceytgv.znktfraw(key);
    }

    public static byte[] ToRsaPublicKey(zpceytgy key)
    {
        return zpceytgv.znktfrax(key);
    }

    /// <summary>
    /// Lays out an 8-byte header, a 12-byte RSA struct, then the key parts. The five parts after
    /// the modulus each take half the modulus length, and zlhjyiyu takes the full length.
    /// </summary>
    public static byte[] ToPrivateKeyBlob(zpceytgy key)
    {
        BlobHeader header = default(BlobHeader);
        header.Type = 7;            // PRIVATEKEYBLOB
        header.Version = 2;
        header.Reserved = 0;
        header.KeyAlgorithm = 41984u; // CALG_RSA_KEYX

        RsaPubKey rsaKey = default(RsaPubKey);
        rsaKey.Magic = 843141970u;  // "RSA2"
        // The bit count comes from the byte count of zlhjyiys, so 256 bytes give 2048.
        rsaKey.BitLength = (uint)(key.zlhjyiys.Length * 8);
        rsaKey.PublicExponent = ToUInt32(key.zlhjyiyt);

        byte[] headerBytes = StructToBytes(header);
        byte[] rsaKeyBytes = StructToBytes(rsaKey);
        byte[] modulus = (byte[])key.zlhjyiys.Clone();
        // Parts are padded or trimmed to half the modulus length, so with a 256-byte modulus each
        // becomes 128 bytes.
        byte[] prime1 = ToFixedWidth(key.zlhjyiyv, modulus.Length / 2);
        byte[] prime2 = ToFixedWidth(key.zlhjyiyw, modulus.Length / 2);
        byte[] exponent1 = ToFixedWidth(key.zlhjyiyx, modulus.Length / 2);
        byte[] exponent2 = ToFixedWidth(key.zlhjyiyy, modulus.Length / 2);
        byte[] coefficient = ToFixedWidth(key.zlhjyiyz, modulus.Length / 2);
        byte[] privateExponent = ToFixedWidth(key.zlhjyiyu, modulus.Length);

        // For a 256-byte modulus the total is 8 + 12 + 256 + 5 × 128 + 256 = 1172 bytes.
        int total = headerBytes.Length + rsaKeyBytes.Length + modulus.Length + prime1.Length + prime2.Length
            + exponent1.Length + exponent2.Length + coefficient.Length + privateExponent.Length;

        // The key parts are held most significant byte first, while the blob layout wants them
        // least significant first, so each copy is reversed in place. The copies come from Clone
        // or ToFixedWidth so the key's own arrays stay unchanged.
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

        // The copy order fixes the layout: header, RSA struct, modulus, zlhjyiyv, zlhjyiyw,
        // zlhjyiyx, zlhjyiyy, zlhjyiyz, then zlhjyiyu. The offset advances by each part's length.
        byte[] blob = new byte[total];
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
    /// Uses the same header and RSA struct followed only by the modulus, so a 256-byte zlhjyiys
    /// gives 8 + 12 + 256 = 276 bytes.
    /// </summary>
    public static byte[] ToPublicKeyBlob(zpceytgy key)
    {
        BlobHeader header = default(BlobHeader);
        header.Type = 6;            // PUBLICKEYBLOB
        header.Version = 2;
        header.Reserved = 0;
        header.KeyAlgorithm = 41984u; // CALG_RSA_KEYX

        RsaPubKey rsaKey = default(RsaPubKey);
        rsaKey.Magic = 826364754u;  // "RSA1"
        rsaKey.BitLength = (uint)(key.zlhjyiys.Length * 8);
        rsaKey.PublicExponent = ToUInt32(key.zlhjyiyt);

        // The modulus is copied first so that the reversal below leaves the key's own array
        // unchanged.
        byte[] modulus = new byte[key.zlhjyiys.Length];
        Buffer.BlockCopy(key.zlhjyiys, 0, modulus, 0, modulus.Length);

        byte[] headerBytes = StructToBytes(header);
        byte[] rsaKeyBytes = StructToBytes(rsaKey);

        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(modulus);
        }

        byte[] blob = new byte[headerBytes.Length + rsaKeyBytes.Length + key.zlhjyiys.Length];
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
        // With width 128, a 129-byte value loses its first byte, and a 127-byte value gets one
        // zero byte in front.
        byte[] result = new byte[width];
        int count = Math.Min(data.Length, width);
        Buffer.BlockCopy(data, data.Length - count, result, width - count, count);
        return result;
    }

    /// <summary>
    /// On a little-endian host the last byte is the lowest, so {1, 0, 1} gives 1 + 0 + (1 &lt;&lt;
    /// 16) = 65537.
    /// </summary>
    private static uint ToUInt32(byte[] data)
    {
        int shift = 0;
        int value = 0;

        if (BitConverter.IsLittleEndian)
        {
            for (int i = data.Length - 1; i >= 0; i--)
            {
                value += data[i] << shift;
                shift += 8;
            }
        }
        else
        {
            // On a big-endian host at most the first four bytes are read, with the first byte
            // lowest.
            for (int i = 0; i < 4 && i < data.Length; i++)
            {
                value += data[i] << shift;
                shift += 8;
            }
        }

        return (uint)value;
    }

    /// <summary>
    /// Sizes the array from the marshaled size of the boxed struct, copies the struct out through a
    /// temporary unmanaged buffer, then frees that buffer.
    /// </summary>
    private static byte[] StructToBytes(object value)
    {
        byte[] bytes = new byte[Marshal.SizeOf(value)];
        IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.StructureToPtr(value, buffer, true);
        Marshal.Copy(buffer, bytes, 0, bytes.Length);
        Marshal.FreeHGlobal(buffer);
        return bytes;
    }

    /// <summary>
    /// The fields are marshaled in declaration order as 1 + 1 + 2 + 4 = 8 bytes, so reordering them
    /// changes every blob.
    /// </summary>
    private struct BlobHeader
    {
        public byte Type;
        public byte Version;
        public ushort Reserved;
        public uint KeyAlgorithm;
    }

    /// <summary>
    /// Three 32-bit fields marshal to 12 bytes, which follow the header in both blobs.
    /// </summary>
    private struct RsaPubKey
    {
        public uint Magic;
        public uint BitLength;
        public uint PublicExponent;
    }
}
