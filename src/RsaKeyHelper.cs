/*
 * Parses key text into zexxurif objects, prints them, and packs them into binary blobs. ParseKey
 * trims the input. If the text starts with a marker string, it reads a label and a body between
 * markers and picks a parser by the label. Otherwise it decodes the whole text and picks a parser
 * by the decoded byte count. Each parser runs a zexxurib reader over the bytes and copies a fixed
 * slice of its zjyadbdu list into zexxurif fields. ToPrivateKeyBlob and ToPublicKeyBlob go the
 * other way, marshaling two small structs and appending key fields with their byte order reversed
 * on little-endian hosts.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal class RsaKeyHelper
{
    /// <summary>
    /// Prints zoyfcrjy and zoyfcrjz, then the other six fields only when zoyfcrka is non-empty;
    /// once zoyfcrka has bytes, zoyfcrkb through zoyfcrkf must all be non-null or reading their
    /// Length throws.
    /// </summary>
    public static void DumpKey(zexxurif key)
    {
        // The header string depends only on zoyfcrka being non-null, so an empty zoyfcrka prints
        // the first header but still stops after zoyfcrjz.
        Console.WriteLine((key.zoyfcrka != null) ? exxurir.zgmntffc(236) : exxurir.zgmntffc(24));
        Console.Write(exxurir.zgmntffc(172), key.zoyfcrjy.Length);
        DumpBytes(key.zoyfcrjy);
        Console.WriteLine(exxurir.zgmntffc(128));
        Console.Write(exxurir.zgmntffc(885), key.zoyfcrjz.Length);
        DumpBytes(key.zoyfcrjz);
        Console.WriteLine(exxurir.zgmntffc(128));
        if (key.zoyfcrka == null || key.zoyfcrka.Length == 0)
        {
            return;
        }
        Console.Write(exxurir.zgmntffc(1317), key.zoyfcrka.Length);
        DumpBytes(key.zoyfcrka);
        Console.WriteLine(exxurir.zgmntffc(128));
        Console.Write(exxurir.zgmntffc(13690), key.zoyfcrkb.Length);
        DumpBytes(key.zoyfcrkb);
        Console.WriteLine(exxurir.zgmntffc(128));
        Console.Write(exxurir.zgmntffc(12936), key.zoyfcrkc.Length);
        DumpBytes(key.zoyfcrkc);
        Console.WriteLine(exxurir.zgmntffc(128));
        Console.Write(exxurir.zgmntffc(11156), key.zoyfcrkd.Length);
        DumpBytes(key.zoyfcrkd);
        Console.WriteLine(exxurir.zgmntffc(128));
        Console.Write(exxurir.zgmntffc(12966), key.zoyfcrke.Length);
        DumpBytes(key.zoyfcrke);
        Console.WriteLine(exxurir.zgmntffc(128));
        Console.Write(exxurir.zgmntffc(1171), key.zoyfcrkf.Length);
        DumpBytes(key.zoyfcrkf);
        Console.WriteLine(exxurir.zgmntffc(128));
    }

    private static void DumpBytes(byte[] data)
    {
        // Writes each byte through the same format string, with the separator between bytes but
        // not after the last; an empty array writes nothing.
        for (int i = 0; i < data.Length; i++)
        {
            Console.Write(exxurir.zgmntffc(11598), data[i]);
            if (i < data.Length - 1)
            {
                Console.Write(exxurir.zgmntffc(11770));
            }
        }
    }

    public static zexxurif ParseKey(string keyText)
    {
        // Null or empty input, an unknown label, a missing closing marker and an unmatched decoded
        // length all end in InvalidDataException.
        if (string.IsNullOrEmpty(keyText))
        {
            throw new InvalidDataException();
        }
        string text = keyText.Trim();
        // Case-insensitive prefix match of the trimmed text against the opening marker; text
        // shorter than the marker simply fails the match and falls to the raw branch.
        if (string.Compare(text, 0, exxurir.zgmntffc(11749), 0, exxurir.zgmntffc(11749).Length, true) == 0)
        {
            text = text.Substring(exxurir.zgmntffc(11749).Length);
            // The label is whatever lies between the opening marker and the next occurrence of
            // this second marker; with no such occurrence there is no label, so the input is
            // rejected.
            int num = text.IndexOf(exxurir.zgmntffc(8634));
            if (num == -1)
            {
                throw new InvalidDataException();
            }
            string text2 = text.Substring(0, num).Trim();
            text = text.Substring(num + exxurir.zgmntffc(8634).Length).Trim();
            // A further occurrence of the same marker ends the body, so anything after it is
            // dropped; without one the body runs to the end of the text.
            num = text.IndexOf(exxurir.zgmntffc(8634));
            if (num != -1)
            {
                text = text.Substring(0, num);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            byte[] array = zexxurhp.zgugxasc(bytes, 0, bytes.Length);
            // Labels are matched by prefix and case-insensitively, tested in this order, and the
            // first match decides the parser.
            if (string.Compare(text2, 0, exxurir.zgmntffc(8636), 0, exxurir.zgmntffc(8636).Length, true) == 0)
            {
                return RsaKeyHelper.ParsePkcs8PrivateKey(array);
            }

            if (string.Compare(text2, 0, exxurir.zgmntffc(8616), 0, exxurir.zgmntffc(8616).Length, true) == 0)
            {
                return RsaKeyHelper.ParseRsaPrivateKey(array);
            }

            if (string.Compare(text2, 0, exxurir.zgmntffc(8600), 0, exxurir.zgmntffc(8600).Length, true) == 0)
            {
                return RsaKeyHelper.ParseSubjectPublicKeyInfo(array);
            }

            if (string.Compare(text2, 0, exxurir.zgmntffc(8597), 0, exxurir.zgmntffc(8597).Length, true) == 0)
            {
                return RsaKeyHelper.ParseRsaPublicKey(array);
            }

            throw new InvalidDataException();
        }
        // With no opening marker, the whole trimmed text is decoded and the decoded length alone
        // chooses the parser.
        byte[] bytes2 = Encoding.UTF8.GetBytes(text);
        byte[] array2 = zexxurhp.zgugxasc(bytes2, 0, bytes2.Length);
        int name = array2.Length;
        // The twelve ranges do not overlap, so their order does not matter; for example a
        // 1190-byte result falls in 1187 to 1194 and goes to ParseRsaPrivateKey, while 300 bytes
        // matches none and throws.
        if ((name >= 139 && name <= 140) || (name >= 269 && name <= 270) || (name >= 525 && name <= 526))
        {
            return RsaKeyHelper.ParseRsaPublicKey(array2);
        }

        if ((name >= 630 && name <= 637) || (name >= 1213 && name <= 1220) || (name >= 2370 && name <= 2377))
        {
            return RsaKeyHelper.ParsePkcs8PrivateKey(array2);
        }

        if ((name >= 161 && name <= 162) || (name >= 293 && name <= 294) || (name >= 549 && name <= 550))
        {
            return RsaKeyHelper.ParseSubjectPublicKeyInfo(array2);
        }

        if (name >= 2344 && name <= 2351)
        {
            return RsaKeyHelper.ParseRsaPrivateKey(array2);
        }

        if (name >= 1187 && name <= 1194)
        {
            return RsaKeyHelper.ParseRsaPrivateKey(array2);
        }

        if (name >= 604 && name <= 611)
        {
            return RsaKeyHelper.ParseRsaPrivateKey(array2);
        }

        throw new InvalidDataException();
    }

    public static zexxurif ParsePkcs8PrivateKey(byte[] data)
    {
        zexxurib reader = new zexxurib();
        // Asks the reader for up to ten items; fewer than ten means the data was short or
        // malformed.
        reader.zwjsfhhy(data, 10);
        if (reader.zjyadbdu.Count < 10)
        {
            throw new InvalidDataException();
        }

        // Items 0 and 1 are skipped, and items 2 to 9 fill the eight fields in order.
        return new zexxurif
        {
            zoyfcrjy = reader.zjyadbdu[2],
            zoyfcrjz = reader.zjyadbdu[3],
            zoyfcrka = reader.zjyadbdu[4],
            zoyfcrkb = reader.zjyadbdu[5],
            zoyfcrkc = reader.zjyadbdu[6],
            zoyfcrkd = reader.zjyadbdu[7],
            zoyfcrke = reader.zjyadbdu[8],
            zoyfcrkf = reader.zjyadbdu[9]
        };
    }

    public static zexxurif ParseSubjectPublicKeyInfo(byte[] data)
    {
        zexxurib reader = new zexxurib();
        // Needs two items, which become zoyfcrjy and zoyfcrjz; the remaining fields stay null, so
        // DumpKey and ToPublicKeyBlob can use the result but ToPrivateKeyBlob cannot.
        reader.zwjsfhhy(data, 2);
        if (reader.zjyadbdu.Count < 2)
        {
            throw new InvalidDataException();
        }

        return new zexxurif
        {
            zoyfcrjy = reader.zjyadbdu[0],
            zoyfcrjz = reader.zjyadbdu[1]
        };
    }

    public static zexxurif ParseRsaPrivateKey(byte[] data)
    {
        zexxurib reader = new zexxurib();
        // Needs nine items; item 0 is skipped, and items 1 to 8 fill the eight fields, one index
        // lower than in ParsePkcs8PrivateKey.
        reader.zwjsfhhy(data, 9);
        if (reader.zjyadbdu.Count < 9)
        {
            throw new InvalidDataException();
        }

        return new zexxurif
        {
            zoyfcrjy = reader.zjyadbdu[1],
            zoyfcrjz = reader.zjyadbdu[2],
            zoyfcrka = reader.zjyadbdu[3],
            zoyfcrkb = reader.zjyadbdu[4],
            zoyfcrkc = reader.zjyadbdu[5],
            zoyfcrkd = reader.zjyadbdu[6],
            zoyfcrke = reader.zjyadbdu[7],
            zoyfcrkf = reader.zjyadbdu[8]
        };
    }

    public static zexxurif ParseRsaPublicKey(byte[] data)
    {
        zexxurib reader = new zexxurib();
        reader.zwjsfhhy(data, 2);
        if (reader.zjyadbdu.Count < 2)
        {
            throw new InvalidDataException();
        }

        return new zexxurif
        {
            zoyfcrjy = reader.zjyadbdu[0],
            zoyfcrjz = reader.zjyadbdu[1]
        };
    }

    /// <summary>
    /// These four methods only forward the key to zexxuric; ExportKeyFormat2 and ExportKeyFormat4
    /// call the same method.
    /// </summary>
    public static byte[] ExportKeyFormat1(zexxurif key)
    {
        return zexxuric.zgwgfxvf(key);
    }

    public static byte[] ExportKeyFormat2(zexxurif key)
    {
        return zexxuric.zgwgfxve(key);
    }

    public static byte[] ExportKeyFormat3(zexxurif key)
    {
        return zexxuric.zgwgfxvc(key);
    }

    public static byte[] ExportKeyFormat4(zexxurif key)
    {
        return zexxuric.zgwgfxve(key);
    }

    public static byte[] ToPrivateKeyBlob(zexxurif key)
    {
        BlobHeader blobHeader = default(BlobHeader);
        RsaPubKey rsaPubKey = default(RsaPubKey);
        rsaPubKey.Magic = 843141970u;
        // BitLength comes from the byte count of zoyfcrjy, e.g. 256 bytes give 2048.
        rsaPubKey.BitLength = (uint)(key.zoyfcrjy.Length * 8);
        rsaPubKey.PublicExponent = RsaKeyHelper.ToUInt32(key.zoyfcrjz);
        blobHeader.Type = 7;
        blobHeader.Version = 2;
        blobHeader.Reserved = 0;
        blobHeader.KeyAlgorithm = 0xA400u;
        byte[] array = RsaKeyHelper.StructToBytes(blobHeader);
        byte[] array2 = RsaKeyHelper.StructToBytes(rsaPubKey);
        // Working on copies matters because the arrays are reversed in place below; ToFixedWidth
        // also returns new arrays, so the key object is never altered.
        byte[] array3 = new byte[key.zoyfcrjy.Length];
        Buffer.BlockCopy(key.zoyfcrjy, 0, array3, 0, array3.Length);
        // Integer division: a 256-byte zoyfcrjy gives 128, and an odd 257 also gives 128.
        int half = array3.Length / 2;
        byte[] array4 = RsaKeyHelper.ToFixedWidth(key.zoyfcrkb, half);
        byte[] array5 = RsaKeyHelper.ToFixedWidth(key.zoyfcrkc, half);
        byte[] array6 = RsaKeyHelper.ToFixedWidth(key.zoyfcrkd, half);
        byte[] array7 = RsaKeyHelper.ToFixedWidth(key.zoyfcrke, half);
        byte[] array8 = RsaKeyHelper.ToFixedWidth(key.zoyfcrkf, half);
        // zoyfcrka is fitted to the full zoyfcrjy width, unlike the five half-width fields above.
        byte[] array9 = RsaKeyHelper.ToFixedWidth(key.zoyfcrka, array3.Length);
        // Each field is held big-endian, and reversing on a little-endian host puts its least
        // significant byte first; on a big-endian host the bytes keep their order.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(array3);
            Array.Reverse(array4);
            Array.Reverse(array5);
            Array.Reverse(array6);
            Array.Reverse(array7);
            Array.Reverse(array8);
            Array.Reverse(array9);
        }
        // Layout is header, key struct, modulus, then the fields zoyfcrkb through zoyfcrkf, with
        // zoyfcrka last. Fields zoyfcrkb through zoyfcrkf are written at half the modulus length
        // and zoyfcrka at the full modulus length.
        byte[] array10 = new byte[array.Length + array2.Length + array3.Length + array4.Length + array5.Length + array6.Length + array7.Length + array8.Length + array9.Length];
        // num tracks the write offset; the 8-byte header and 12-byte struct make 20 bytes, so a
        // 256-byte zoyfcrjy gives 20 + 256 + 5 × 128 + 256 = 1172 bytes in all.
        int num = 0;
        Buffer.BlockCopy(array, 0, array10, num, array.Length);
        num += array.Length;
        Buffer.BlockCopy(array2, 0, array10, num, array2.Length);
        num += array2.Length;
        Buffer.BlockCopy(array3, 0, array10, num, array3.Length);
        num += array3.Length;
        Buffer.BlockCopy(array4, 0, array10, num, array4.Length);
        num += array4.Length;
        Buffer.BlockCopy(array5, 0, array10, num, array5.Length);
        num += array5.Length;
        Buffer.BlockCopy(array6, 0, array10, num, array6.Length);
        num += array6.Length;
        Buffer.BlockCopy(array7, 0, array10, num, array7.Length);
        num += array7.Length;
        Buffer.BlockCopy(array8, 0, array10, num, array8.Length);
        num += array8.Length;
        Buffer.BlockCopy(array9, 0, array10, num, array9.Length);
        return array10;
    }

    public static byte[] ToPublicKeyBlob(zexxurif key)
    {
        BlobHeader blobHeader = default(BlobHeader);
        RsaPubKey rsaPubKey = default(RsaPubKey);
        // Same header and struct as the private blob but with different Magic and Type values,
        // followed only by reversed zoyfcrjy, e.g. 20 + 256 = 276 bytes.
        rsaPubKey.Magic = 826364754u;
        rsaPubKey.BitLength = (uint)(key.zoyfcrjy.Length * 8);
        rsaPubKey.PublicExponent = RsaKeyHelper.ToUInt32(key.zoyfcrjz);
        blobHeader.Type = 6;
        blobHeader.Version = 2;
        blobHeader.Reserved = 0;
        blobHeader.KeyAlgorithm = 0xA400u;
        byte[] array = RsaKeyHelper.StructToBytes(blobHeader);
        byte[] array2 = RsaKeyHelper.StructToBytes(rsaPubKey);
        byte[] array3 = new byte[key.zoyfcrjy.Length];
        Buffer.BlockCopy(key.zoyfcrjy, 0, array3, 0, array3.Length);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(array3);
        }
        byte[] array4 = new byte[array.Length + array2.Length + key.zoyfcrjy.Length];
        int num = 0;
        Buffer.BlockCopy(array, 0, array4, num, array.Length);
        num += array.Length;
        Buffer.BlockCopy(array2, 0, array4, num, array2.Length);
        num += array2.Length;
        Buffer.BlockCopy(array3, 0, array4, num, array3.Length);
        return array4;
    }

    /// <summary>
    /// Right-aligns big-endian bytes in a zero-filled array of the given width, keeping the low bytes.
    /// </summary>
    private static byte[] ToFixedWidth(byte[] data, int width)
    {
        byte[] result = new byte[width];
        int count = Math.Min(data.Length, width);
        // Longer input loses its leading bytes and shorter input is zero-padded on the left; with
        // width 128, 129 bytes copy from offset 1, and 127 bytes land at offset 1 with result[0]
        // left zero.
        Buffer.BlockCopy(data, data.Length - count, result, width - count, count);
        return result;
    }

    private static uint ToUInt32(byte[] data)
    {
        // num is the shift in bits and num2 the running sum, returned as uint.
        int num = 0;
        int num2 = 0;
        if (BitConverter.IsLittleEndian)
        {
            // Walks from the last byte with shifts 0, 8, 16, so {0x01, 0x00, 0x01} becomes
            // 0x010001, that is 65537.
            for (int num3 = data.Length - 1; num3 >= 0; num3--)
            {
                num2 += data[num3] << num;
                num += 8;
            }
        }
        else
        {
            // Reads at most the first four bytes, shifting byte i by 8 × i, so the first byte
            // lands in the lowest position.
            for (int i = 0; i < 4 && i < data.Length; i++)
            {
                num2 += data[i] << num;
                num += 8;
            }
        }
        return (uint)num2;
    }

    private static byte[] StructToBytes(object value)
    {
        // Marshal.SizeOf on the boxed struct gives its unmanaged size; the struct is written to a
        // temporary unmanaged buffer, copied out and the buffer freed, so uint fields come out in
        // host byte order.
        byte[] array = new byte[Marshal.SizeOf(value)];
        IntPtr intPtr = Marshal.AllocHGlobal(array.Length);
        Marshal.StructureToPtr(value, intPtr, fDeleteOld: true);
        Marshal.Copy(intPtr, array, 0, array.Length);
        Marshal.FreeHGlobal(intPtr);
        return array;
    }

    /// <summary>
    /// Default sequential layout packs these fields without padding into 8 bytes: two single bytes,
    /// a ushort and a uint.
    /// </summary>
    private struct BlobHeader
    {
        public byte Type;

        public byte Version;

        public ushort Reserved;

        public uint KeyAlgorithm;
    }

    /// <summary>
    /// Three uints, 12 bytes, written right after the 8-byte header.
    /// </summary>
    private struct RsaPubKey
    {
        public uint Magic;

        public uint BitLength;

        public uint PublicExponent;
    }
}
