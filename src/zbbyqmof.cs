/*
 * Turns text-encoded key material into zbbyqmog values, prints them, and packs them into binary
 * blobs. zccradjb trims the text and either strips a marker-delimited header or keeps the whole
 * body. It passes the body's UTF-8 bytes to zbbyqmnq.zfbksbtd and routes the result to one of four
 * readers, chosen by a type label or by byte length. Each reader takes a list of byte arrays from
 * zbbyqmoc and copies fixed positions of it into the key's fields. zccradjm and zccradjn lay those
 * fields out after an 8-byte BlobHeader and a 12-byte RsaPubKey, reversing big-endian numbers on
 * little-endian hosts; zccradji to zccradjl hand the key to zbbyqmod instead.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal class zbbyqmof
{
    /// <summary>
    /// Each array's length is passed as the format argument of Console.Write, followed by its bytes
    /// and a closing line. When zegysjmv is null or empty, only zegysjmt and zegysjmu are printed;
    /// otherwise all eight arrays follow in field order.
    /// </summary>
    public static void zccradiz(zbbyqmog key)
    {
        // The opening line is chosen on null alone, so an empty zegysjmv gets the same line as a
        // filled one but still stops at the check below.
        Console.WriteLine(key.zegysjmv != null ? bbyqmos.zjpcvcwr(23128) : bbyqmos.zjpcvcwr(23126));
        Console.Write(bbyqmos.zjpcvcwr(17900), key.zegysjmt.Length);
        PrintBytes(key.zegysjmt);
        Console.WriteLine(bbyqmos.zjpcvcwr(23112));
        Console.Write(bbyqmos.zjpcvcwr(17845), key.zegysjmu.Length);
        PrintBytes(key.zegysjmu);
        Console.WriteLine(bbyqmos.zjpcvcwr(23112));
        if (key.zegysjmv == null || key.zegysjmv.Length == 0)
        {
            return;
        }

        Console.Write(bbyqmos.zjpcvcwr(17525), key.zegysjmv.Length);
        PrintBytes(key.zegysjmv);
        Console.WriteLine(bbyqmos.zjpcvcwr(23112));
        Console.Write(bbyqmos.zjpcvcwr(18110), key.zegysjmw.Length);
        PrintBytes(key.zegysjmw);
        Console.WriteLine(bbyqmos.zjpcvcwr(23112));
        Console.Write(bbyqmos.zjpcvcwr(18356), key.zegysjmx.Length);
        PrintBytes(key.zegysjmx);
        Console.WriteLine(bbyqmos.zjpcvcwr(23112));
        Console.Write(bbyqmos.zjpcvcwr(17472), key.zegysjmy.Length);
        PrintBytes(key.zegysjmy);
        Console.WriteLine(bbyqmos.zjpcvcwr(23112));
        Console.Write(bbyqmos.zjpcvcwr(18221), key.zegysjmz.Length);
        PrintBytes(key.zegysjmz);
        Console.WriteLine(bbyqmos.zjpcvcwr(23112));
        Console.Write(bbyqmos.zjpcvcwr(18316), key.zegysjna.Length);
        PrintBytes(key.zegysjna);
        Console.WriteLine(bbyqmos.zjpcvcwr(23112));
    }

    /// <summary>
    /// Writes every byte through a format string, with a separator between bytes and none after the
    /// last; an empty array writes nothing and the caller ends the line.
    /// </summary>
    private static void PrintBytes(byte[] data)
    {
        for (int index = 0; index < data.Length; index++)
        {
            Console.Write(bbyqmos.zjpcvcwr(17973), data[index]);
            if (index < data.Length - 1)
            {
                Console.Write(bbyqmos.zjpcvcwr(17959));
            }
        }
    }

    /// <summary>
    /// Throws InvalidDataException on null or empty text, on a header with no second marker, on an
    /// unknown type label, or on a decoded length outside every range.
    /// </summary>
    public static zbbyqmog zccradjb(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new InvalidDataException();
        }

        string body = text.Trim();
        // Case-insensitive test that the trimmed text begins with the marker string.
        if (string.Compare(body, 0, bbyqmos.zjpcvcwr(18035), 0,
                bbyqmos.zjpcvcwr(18035).Length, true) == 0)
        {
            body = body.Substring(bbyqmos.zjpcvcwr(18035).Length);
            // After the leading marker is removed, the text up to the next marker is taken as the
            // type label.
            int position = body.IndexOf(bbyqmos.zjpcvcwr(18021));
            if (position == -1)
            {
                throw new InvalidDataException();
            }

            string keyType = body.Substring(0, position).Trim();
            body = body.Substring(position +
                    bbyqmos.zjpcvcwr(18021).Length)
                .Trim();
            // A further marker, if present, ends the body and anything after it is dropped; with
            // none, the rest is kept.
            position = body.IndexOf(bbyqmos.zjpcvcwr(18021));
            if (position != -1)
            {
                body = body.Substring(0, position);
            }

            byte[] encoded = Encoding.UTF8.GetBytes(body);
            byte[] decoded = zbbyqmnq.zfbksbtd(encoded, 0, encoded.Length);
            // This form of string.Compare matches only when keyType begins with the candidate,
            // ignoring case; a shorter keyType never matches. Candidates are tried in the order
            // written and the first match wins.
            if (string.Compare(keyType, 0, bbyqmos.zjpcvcwr(16850), 0,
                    bbyqmos.zjpcvcwr(16850).Length, true) == 0)
            {
                return zccradjc(decoded);
            }
            else if (string.Compare(keyType, 0, bbyqmos.zjpcvcwr(16692), 0,
                         bbyqmos.zjpcvcwr(16692).Length, true) == 0)
            {
                return zccradje(decoded);
            }
            else if (string.Compare(keyType, 0, bbyqmos.zjpcvcwr(17197), 0,
                         bbyqmos.zjpcvcwr(17197).Length, true) == 0)
            {
                return zccradjd(decoded);
            }
            else if (string.Compare(keyType, 0, bbyqmos.zjpcvcwr(18557), 0,
                         bbyqmos.zjpcvcwr(18557).Length, true) == 0)
            {
                return zccradjf(decoded);
            }

            throw new InvalidDataException();
        }

        // Without a header, the whole trimmed text is decoded and the byte count alone picks the
        // reader.
        byte[] raw = Encoding.UTF8.GetBytes(body);
        byte[] data = zbbyqmnq.zfbksbtd(raw, 0, raw.Length);
        int length = data.Length;
        // The length windows do not overlap, so branch order does not change the result. For
        // example, 1190 goes to zccradje, 140 to zccradjf, 633 to zccradjc, 550 to zccradjd, and
        // 1000 matches none and throws.
        if ((length >= 2344 && length <= 2351) ||
            (length >= 1187 && length <= 1194) ||
            (length >= 604 && length <= 611))
        {
            return zccradje(data);
        }
        else if ((length >= 139 && length <= 140) ||
                 (length >= 269 && length <= 270) ||
                 (length >= 525 && length <= 526))
        {
            return zccradjf(data);
        }
        else if ((length >= 630 && length <= 637) ||
                 (length >= 1213 && length <= 1220) ||
                 (length >= 2370 && length <= 2377))
        {
            return zccradjc(data);
        }
        else if ((length >= 161 && length <= 162) ||
                 (length >= 293 && length <= 294) ||
                 (length >= 549 && length <= 550))
        {
            return zccradjd(data);
        }

        throw new InvalidDataException();
    }

    /// <summary>
    /// Asks zswdagvk for 10 entries and throws if fewer come back. Entries 0 and 1 are skipped, and
    /// entries 2 through 9 fill the eight fields in order.
    /// </summary>
    public static zbbyqmog zccradjc(byte[] data)
    {
        zbbyqmoc reader = new zbbyqmoc();
        reader.zswdagvk(data, 10);
        if (reader.zwalqsln.Count < 10)
        {
            throw new InvalidDataException();
        }

        return new zbbyqmog()
        {
            zegysjmt = reader.zwalqsln[2],
            zegysjmu = reader.zwalqsln[3],
            zegysjmv = reader.zwalqsln[4],
            zegysjmw = reader.zwalqsln[5],
            zegysjmx = reader.zwalqsln[6],
            zegysjmy = reader.zwalqsln[7],
            zegysjmz = reader.zwalqsln[8],
            zegysjna = reader.zwalqsln[9]
        };
    }

    /// <summary>
    /// Only zegysjmt and zegysjmu are set from entries 0 and 1. The other fields stay null, so
    /// zccradiz prints this key in its short form.
    /// </summary>
    public static zbbyqmog zccradjd(byte[] data)
    {
        zbbyqmoc reader = new zbbyqmoc();
        reader.zswdagvk(data, 2);
        if (reader.zwalqsln.Count < 2)
        {
            throw new InvalidDataException();
        }

        return new zbbyqmog()
        {
            zegysjmt = reader.zwalqsln[0],
            zegysjmu = reader.zwalqsln[1]
        };
    }

    /// <summary>
    /// Needs 9 entries. Entry 0 is skipped, and entries 1 through 8 fill the same eight fields as
    /// zccradjc.
    /// </summary>
    public static zbbyqmog zccradje(byte[] data)
    {
        zbbyqmoc reader = new zbbyqmoc();
        reader.zswdagvk(data, 9);
        if (reader.zwalqsln.Count < 9)
        {
            throw new InvalidDataException();
        }

        return new zbbyqmog()
        {
            zegysjmt = reader.zwalqsln[1],
            zegysjmu = reader.zwalqsln[2],
            zegysjmv = reader.zwalqsln[3],
            zegysjmw = reader.zwalqsln[4],
            zegysjmx = reader.zwalqsln[5],
            zegysjmy = reader.zwalqsln[6],
            zegysjmz = reader.zwalqsln[7],
            zegysjna = reader.zwalqsln[8]
        };
    }

    /// <summary>
    /// Reads the same two positions as zccradjd.
    /// </summary>
    public static zbbyqmog zccradjf(byte[] data)
    {
        zbbyqmoc reader = new zbbyqmoc();
        reader.zswdagvk(data, 2);
        if (reader.zwalqsln.Count < 2)
        {
            throw new InvalidDataException();
        }

        return new zbbyqmog()
        {
            zegysjmt = reader.zwalqsln[0],
            zegysjmu = reader.zwalqsln[1]
        };
    }

    /// <summary>
    /// Each of these four methods returns whatever the matching zbbyqmod method builds from the
    /// key.
    /// </summary>
    public static byte[] zccradji(zbbyqmog key)
    {
        return zbbyqmod.zfhthsgg(key);
    }

    public static byte[] zccradjj(zbbyqmog key)
    {
        return zbbyqmod.zfhthsgf(key);
    }

    public static byte[] zccradjk(zbbyqmog key)
    {
        return zbbyqmod.zfhthsgd(key);
    }

    public static byte[] zccradjl(zbbyqmog key)
    {
        return zbbyqmod.zfhthsge(key);
    }

    /// <summary>
    /// With default sequential layout, Marshal.SizeOf gives 8 bytes (1+1+2+4) with no padding, in
    /// the field order declared here; RsaPubKey below gives 12.
    /// </summary>
    private struct BlobHeader
    {
        public byte BlobType;

        public byte Version;

        public ushort Reserved;

        public uint KeyAlgorithm;
    }

    private struct RsaPubKey
    {
        public uint Magic;

        public uint BitLength;

        public uint PublicExponent;
    }

    /// <summary>
    /// Output order is header, RsaPubKey, modulus (zegysjmt), zegysjmw, zegysjmx, zegysjmy,
    /// zegysjmz, zegysjna, then zegysjmv. For a 256-byte zegysjmt, BitLength is 2048, the five
    /// middle fields are 128 bytes each, zegysjmv is 256 bytes, and the total is 8+12+256+640+256 =
    /// 1172 bytes.
    /// </summary>
    public static byte[] zccradjm(zbbyqmog key)
    {
        BlobHeader header = new BlobHeader();
        header.BlobType = 7;
        header.Version = 2;
        header.Reserved = 0;
        header.KeyAlgorithm = 0xA400;

        RsaPubKey rsaKey = new RsaPubKey();
        // "RSA2"
        rsaKey.Magic = 0x32415352u;
        rsaKey.BitLength = (uint)(key.zegysjmt.Length * 8);
        rsaKey.PublicExponent = ToUInt32(key.zegysjmu);

        byte[] headerBytes = StructureToBytes(header);
        byte[] rsaKeyBytes = StructureToBytes(rsaKey);
        // The copy is needed because Array.Reverse below works in place and would otherwise
        // reorder the caller's zegysjmt. ToFixedWidth already returns fresh arrays.
        byte[] modulus = CopyBytes(key.zegysjmt);
        // The five fields are fixed at half the modulus width and zegysjmv at the full width, so
        // short values are zero-filled on the high side before reversal.
        byte[] prime1 = ToFixedWidth(key.zegysjmw, modulus.Length / 2);
        byte[] prime2 = ToFixedWidth(key.zegysjmx, modulus.Length / 2);
        byte[] exponent1 = ToFixedWidth(key.zegysjmy, modulus.Length / 2);
        byte[] exponent2 = ToFixedWidth(key.zegysjmz, modulus.Length / 2);
        byte[] coefficient = ToFixedWidth(key.zegysjna, modulus.Length / 2);
        byte[] privateExponent = ToFixedWidth(key.zegysjmv, modulus.Length);
        int total = headerBytes.Length + rsaKeyBytes.Length + modulus.Length + prime1.Length +
                    prime2.Length + exponent1.Length + exponent2.Length + coefficient.Length +
                    privateExponent.Length;

        // The fields arrive big-endian; reversing them on little-endian hosts puts the low byte
        // first in the blob.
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

        // offset advances by each piece's length, so the pieces sit back to back and fill the
        // array exactly.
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
    /// Same header scheme with a type byte of 6 and an "RSA1" magic, followed only by the modulus.
    /// A 128-byte zegysjmt gives 8+12+128 = 148 bytes.
    /// </summary>
    public static byte[] zccradjn(zbbyqmog key)
    {
        BlobHeader header = new BlobHeader();
        header.BlobType = 6;
        header.Version = 2;
        header.Reserved = 0;
        header.KeyAlgorithm = 0xA400;

        RsaPubKey rsaKey = new RsaPubKey();
        // "RSA1"
        rsaKey.Magic = 0x31415352u;
        rsaKey.BitLength = (uint)(key.zegysjmt.Length * 8);
        rsaKey.PublicExponent = ToUInt32(key.zegysjmu);

        byte[] headerBytes = StructureToBytes(header);
        byte[] rsaKeyBytes = StructureToBytes(rsaKey);
        byte[] modulus = CopyBytes(key.zegysjmt);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(modulus);
        }

        byte[] blob = new byte[headerBytes.Length + rsaKeyBytes.Length + key.zegysjmt.Length];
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
        // Example: a 129-byte value at width 128 loses data[0]. A 100-byte value lands in
        // result[28..127], with the first 28 bytes zero.
        Buffer.BlockCopy(data, data.Length - count, result, width - count, count);
        return result;
    }

    private static byte[] CopyBytes(byte[] source)
    {
        byte[] copy = new byte[source.Length];
        Buffer.BlockCopy(source, 0, copy, 0, copy.Length);
        return copy;
    }

    /// <summary>
    /// On a little-endian host the last byte is lowest, so {0x01, 0x00, 0x01} gives 1 + (1 &lt;&lt;
    /// 16) = 65537. On a big-endian host at most the first four bytes are read, with data[0] as the
    /// lowest byte.
    /// </summary>
    private static uint ToUInt32(byte[] data)
    {
        int shift = 0;
        uint value = 0;
        if (BitConverter.IsLittleEndian)
        {
            for (int index = data.Length - 1; index >= 0; index--)
            {
                value += (uint)(data[index] << shift);
                shift += 8;
            }
        }
        else
        {
            for (int index = 0;
                 index < 4 && index < data.Length;
                 index++)
            {
                value += (uint)(data[index] << shift);
                shift += 8;
            }
        }

        return value;
    }

    /// <summary>
    /// The struct arrives boxed as object. Its bytes are copied through an unmanaged buffer that is
    /// allocated and freed here, so multi-byte fields come out in the host's byte order.
    /// </summary>
    private static byte[] StructureToBytes(object structure)
    {
        byte[] bytes = new byte[Marshal.SizeOf(structure)];
        IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.StructureToPtr(structure, buffer, true);
        Marshal.Copy(buffer, bytes, 0, bytes.Length);
        Marshal.FreeHGlobal(buffer);
        return bytes;
    }
}
