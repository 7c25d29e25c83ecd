/*
 * Reads RSA-style key material from text or raw bytes into zdblabah objects, prints their byte
 * fields, and writes them back out as byte blobs. zolgguek trims the text and picks a parser
 * either from a leading key-type label or from the decoded length. Each parser splits the bytes
 * with zdblabad and copies fixed list positions into the zdblabah fields. zolgguet and zolggueu
 * build blobs by marshalling the two private structs and appending key fields in reversed byte
 * order, while the other export methods forward to zdblabae. Every method is static and no state
 * is kept between calls.
 */
using System;

internal class zdblabag
{
    /// <summary>
    /// Writes a line chosen by whether zhnosicl is null, then each field as a length-formatted
    /// prefix, its bytes and a closing line.
    /// </summary>
    public static void zolgguei(zdblabah key)
    {
        System.Console.WriteLine(key.zhnosicl != null ? dblabat.zxaaqwex(22324) : dblabat.zxaaqwex(22527));
        System.Console.Write(dblabat.zxaaqwex(22279), (object)key.zhnosicj.Length);
        PrintBytes(key.zhnosicj);
        System.Console.WriteLine(dblabat.zxaaqwex(22276));
        System.Console.Write(dblabat.zxaaqwex(22399), (object)key.zhnosick.Length);
        PrintBytes(key.zhnosick);
        System.Console.WriteLine(dblabat.zxaaqwex(22276));
        // A key without zhnosicl stops here, so zhnosicm through zhnosicq are never touched and
        // may be null; otherwise all five must be non-null.
        if (key.zhnosicl == null || key.zhnosicl.Length == 0)
            return;
        System.Console.Write(dblabat.zxaaqwex(22355), (object)key.zhnosicl.Length);
        PrintBytes(key.zhnosicl);
        System.Console.WriteLine(dblabat.zxaaqwex(22276));
        System.Console.Write(dblabat.zxaaqwex(20613), (object)key.zhnosicm.Length);
        PrintBytes(key.zhnosicm);
        System.Console.WriteLine(dblabat.zxaaqwex(22276));
        System.Console.Write(dblabat.zxaaqwex(20566), (object)key.zhnosicn.Length);
        PrintBytes(key.zhnosicn);
        System.Console.WriteLine(dblabat.zxaaqwex(22276));
        System.Console.Write(dblabat.zxaaqwex(21447), (object)key.zhnosico.Length);
        PrintBytes(key.zhnosico);
        System.Console.WriteLine(dblabat.zxaaqwex(22276));
        System.Console.Write(dblabat.zxaaqwex(20588), (object)key.zhnosicp.Length);
        PrintBytes(key.zhnosicp);
        System.Console.WriteLine(dblabat.zxaaqwex(22276));
        System.Console.Write(dblabat.zxaaqwex(22366), (object)key.zhnosicq.Length);
        PrintBytes(key.zhnosicq);
        System.Console.WriteLine(dblabat.zxaaqwex(22276));
    }

    private static void PrintBytes(byte[] data)
    {
        for (int index = 0; index < data.Length; index++)
        {
            // Every byte goes through the same format string, and the separator is written only
            // between bytes: three bytes give three values and two separators, and an empty array
            // writes nothing.
            System.Console.Write(dblabat.zxaaqwex(24294), (object)data[index]);
            if (index < data.Length - 1)
                System.Console.Write(dblabat.zxaaqwex(24479));
        }
    }

    /// <summary>
    /// Accepts either a labelled form, where a prefix is followed by a key type and a body, or a
    /// bare body whose decoded length selects the parser. Null, empty, unknown labels, a missing
    /// separator or an unmatched length all throw InvalidDataException.
    /// </summary>
    public static zdblabah zolgguek(string text)
    {
        if (string.IsNullOrEmpty(text))
            throw new System.IO.InvalidDataException();
        string str1 = text.Trim();
        // The prefix test is case-insensitive and compares only the prefix's own length, leaving
        // the rest of the text for the next steps.
        if (string.Compare(str1, 0, dblabat.zxaaqwex(24556), 0, dblabat.zxaaqwex(24556).Length, true) == 0)
        {
            str1 = str1.Substring(dblabat.zxaaqwex(24556).Length);
            // The first separator ends the key-type label; without it the input is rejected.
            int length = str1.IndexOf(dblabat.zxaaqwex(24515));
            if (length == -1)
                throw new System.IO.InvalidDataException();
            string keyType = str1.Substring(0, length).Trim();
            str1 = str1.Substring(length + dblabat.zxaaqwex(24515).Length).Trim();
            // A second separator is optional; when present, everything from it onward is dropped,
            // so trailing text after the body is ignored.
            length = str1.IndexOf(dblabat.zxaaqwex(24515));
            if (length != -1)
                str1 = str1.Substring(0, length);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str1);
            byte[] data = zdblaazr.zatuvhla(bytes, 0, bytes.Length);
            // Each label test is case-insensitive and checks only the label's length, so a keyType
            // that merely begins with a label still matches, and the first matching check wins.
            if (string.Compare(keyType, 0, dblabat.zxaaqwex(18249), 0, dblabat.zxaaqwex(18249).Length, true) == 0)
                return zolgguel(data);
            if (string.Compare(keyType, 0, dblabat.zxaaqwex(16553), 0, dblabat.zxaaqwex(16553).Length, true) == 0)
                return zolgguen(data);
            if (string.Compare(keyType, 0, dblabat.zxaaqwex(16569), 0, dblabat.zxaaqwex(16569).Length, true) == 0)
                return zolgguem(data);
            if (string.Compare(keyType, 0, dblabat.zxaaqwex(16516), 0, dblabat.zxaaqwex(16516).Length, true) == 0)
                return zolggueo(data);
            throw new System.IO.InvalidDataException();
        }
        byte[] bytes1 = System.Text.Encoding.UTF8.GetBytes(str1);
        byte[] decoded = zdblaazr.zatuvhla(bytes1, 0, bytes1.Length);
        // Without a label the decoded byte count picks the parser, checked group by group in
        // order: 1190 bytes falls in 1187–1194 and goes to zolgguen, while 294 bytes falls in
        // 293–294 and goes to zolgguem.
        int size = decoded.Length;
        if (size >= 604 && size <= 611 || size >= 1187 && size <= 1194 || size >= 2344 && size <= 2351)
            return zolgguen(decoded);
        if (size >= 139 && size <= 140 || size >= 269 && size <= 270 || size >= 525 && size <= 526)
            return zolggueo(decoded);
        if (size >= 630 && size <= 637 || size >= 1213 && size <= 1220 || size >= 2370 && size <= 2377)
            return zolgguel(decoded);
        if (size >= 161 && size <= 162 || size >= 293 && size <= 294 || size >= 549 && size <= 550)
            return zolgguem(decoded);
        throw new System.IO.InvalidDataException();
    }

    /// <summary>
    /// Requires at least ten items from zdblabad and skips the first two, mapping items 2 to 9 onto
    /// the eight key fields in order; fewer items throw InvalidDataException.
    /// </summary>
    public static zdblabah zolgguel(byte[] data)
    {
        zdblabad zdblabad = new zdblabad();
        zdblabad.zmoprbxk(data, 10);
        if (zdblabad.zohljggm.Count < 10)
            throw new System.IO.InvalidDataException();
        return new zdblabah()
        {
            zhnosicj = zdblabad.zohljggm[2],
            zhnosick = zdblabad.zohljggm[3],
            zhnosicl = zdblabad.zohljggm[4],
            zhnosicm = zdblabad.zohljggm[5],
            zhnosicn = zdblabad.zohljggm[6],
            zhnosico = zdblabad.zohljggm[7],
            zhnosicp = zdblabad.zohljggm[8],
            zhnosicq = zdblabad.zohljggm[9]
        };
    }

    /// <summary>
    /// Keeps only the first two items as zhnosicj and zhnosick and leaves the other fields null, so
    /// zolgguei prints just these two.
    /// </summary>
    public static zdblabah zolgguem(byte[] data)
    {
        zdblabad zdblabad = new zdblabad();
        zdblabad.zmoprbxk(data, 2);
        if (zdblabad.zohljggm.Count < 2)
            throw new System.IO.InvalidDataException();
        return new zdblabah()
        {
            zhnosicj = zdblabad.zohljggm[0],
            zhnosick = zdblabad.zohljggm[1]
        };
    }

    /// <summary>
    /// Same mapping as zolgguel but with one leading item skipped: items 1 to 8 fill the eight
    /// fields, and at least nine are required.
    /// </summary>
    public static zdblabah zolgguen(byte[] data)
    {
        zdblabad zdblabad = new zdblabad();
        zdblabad.zmoprbxk(data, 9);
        if (zdblabad.zohljggm.Count < 9)
            throw new System.IO.InvalidDataException();
        return new zdblabah()
        {
            zhnosicj = zdblabad.zohljggm[1],
            zhnosick = zdblabad.zohljggm[2],
            zhnosicl = zdblabad.zohljggm[3],
            zhnosicm = zdblabad.zohljggm[4],
            zhnosicn = zdblabad.zohljggm[5],
            zhnosico = zdblabad.zohljggm[6],
            zhnosicp = zdblabad.zohljggm[7],
            zhnosicq = zdblabad.zohljggm[8]
        };
    }

    /// <summary>
    /// Same effect as zolgguem: the first two items become zhnosicj and zhnosick, and fewer than
    /// two throw.
    /// </summary>
    public static zdblabah zolggueo(byte[] data)
    {
        zdblabad zdblabad = new zdblabad();
        zdblabad.zmoprbxk(data, 2);
        if (zdblabad.zohljggm.Count < 2)
            throw new System.IO.InvalidDataException();
        return new zdblabah()
        {
            zhnosicj = zdblabad.zohljggm[0],
            zhnosick = zdblabad.zohljggm[1]
        };
    }

    public static byte[] zolgguep(zdblabah key)
    {
        // These export methods hand the key straight to zdblabae and return its bytes as given.
        return zdblabae.zpwntjix(key);
    }

    public static byte[] zolggueq(zdblabah key)
    {
        return zdblabae.zpwntjiw(key);
    }

    public static byte[] zolgguer(zdblabah key)
    {
        return zdblabae.zpwntjiu(key);
    }

    public static byte[] zolggues(zdblabah key)
    {
        return zdblabae.zpwntjiw(key);
    }

    /// <summary>
    /// Builds a type-7 blob: an 8-byte header, a 12-byte struct with a magic value, bit length and
    /// exponent, then zhnosicj, five fields of half its length and zhnosicl at full length. For a
    /// 256-byte zhnosicj the total is 8 + 12 + 256 + 5 × 128 + 256 = 1172 bytes.
    /// </summary>
    public static byte[] zolgguet(zdblabah key)
    {
        zdblabag.BlobHeader header = default(zdblabag.BlobHeader);
        header.Type = (byte)7;
        header.Version = (byte)2;
        header.Reserved = (ushort)0;
        header.KeyAlgorithm = 41984U;
        zdblabag.RsaPublicKey rsaKey = default(zdblabag.RsaPublicKey);
        rsaKey.Magic = 843141970U;
        // The bit length comes from the byte count of zhnosicj, so 256 bytes give 2048.
        rsaKey.BitLength = (uint)(key.zhnosicj.Length * 8);
        rsaKey.PublicExponent = ToUInt32(key.zhnosick);

        byte[] second1 = StructureToBytes((object)header);
        byte[] second2 = StructureToBytes((object)rsaKey);
        byte[] second = new byte[key.zhnosicj.Length];
        System.Buffer.BlockCopy((System.Array)key.zhnosicj, 0, (System.Array)second, 0, second.Length);
        // Each half-width field is padded or cut to n/2 bytes by ToFixedWidth, so shorter values
        // gain leading zeros; zhnosicl gets the full n bytes.
        byte[] second3 = ToFixedWidth(key.zhnosicm, second.Length / 2);
        byte[] second4 = ToFixedWidth(key.zhnosicn, second.Length / 2);
        byte[] second5 = ToFixedWidth(key.zhnosico, second.Length / 2);
        byte[] second6 = ToFixedWidth(key.zhnosicp, second.Length / 2);
        byte[] second7 = ToFixedWidth(key.zhnosicq, second.Length / 2);
        byte[] second8 = ToFixedWidth(key.zhnosicl, second.Length);
        // The inputs are big-endian, so on a little-endian host each padded copy is reversed to
        // put the least significant byte first; only copies are reversed, leaving the key's own
        // arrays unchanged.
        if (BitConverter.IsLittleEndian)
        {
            System.Array.Reverse((System.Array)second);
            System.Array.Reverse((System.Array)second3);
            System.Array.Reverse((System.Array)second4);
            System.Array.Reverse((System.Array)second5);
            System.Array.Reverse((System.Array)second6);
            System.Array.Reverse((System.Array)second7);
            System.Array.Reverse((System.Array)second8);
        }
        // Sections are joined in a fixed order: header, struct, zhnosicj, zhnosicm, zhnosicn,
        // zhnosico, zhnosicp, zhnosicq, then zhnosicl last even though it is an earlier field.
        byte[] numArray = new byte[second1.Length + second2.Length + second.Length + second3.Length + second4.Length + second5.Length + second6.Length + second7.Length + second8.Length];
        int startIndex = 0;
        System.Buffer.BlockCopy((System.Array)second1, 0, (System.Array)numArray, startIndex, second1.Length);
        startIndex += second1.Length;
        System.Buffer.BlockCopy((System.Array)second2, 0, (System.Array)numArray, startIndex, second2.Length);
        startIndex += second2.Length;
        System.Buffer.BlockCopy((System.Array)second, 0, (System.Array)numArray, startIndex, second.Length);
        startIndex += second.Length;
        System.Buffer.BlockCopy((System.Array)second3, 0, (System.Array)numArray, startIndex, second3.Length);
        startIndex += second3.Length;
        System.Buffer.BlockCopy((System.Array)second4, 0, (System.Array)numArray, startIndex, second4.Length);
        startIndex += second4.Length;
        System.Buffer.BlockCopy((System.Array)second5, 0, (System.Array)numArray, startIndex, second5.Length);
        startIndex += second5.Length;
        System.Buffer.BlockCopy((System.Array)second6, 0, (System.Array)numArray, startIndex, second6.Length);
        startIndex += second6.Length;
        System.Buffer.BlockCopy((System.Array)second7, 0, (System.Array)numArray, startIndex, second7.Length);
        startIndex += second7.Length;
        System.Buffer.BlockCopy((System.Array)second8, 0, (System.Array)numArray, startIndex, second8.Length);
        return numArray;
    }

    /// <summary>
    /// Builds the shorter type-6 blob: the same header layout with a different magic value,
    /// followed only by zhnosicj in reversed byte order, so a 256-byte zhnosicj gives 8 + 12 + 256
    /// = 276 bytes.
    /// </summary>
    public static byte[] zolggueu(zdblabah key)
    {
        zdblabag.BlobHeader header = default(zdblabag.BlobHeader);
        header.Type = (byte)6;
        header.Version = (byte)2;
        header.Reserved = (ushort)0;
        header.KeyAlgorithm = 41984U;
        zdblabag.RsaPublicKey rsaKey = default(zdblabag.RsaPublicKey);
        rsaKey.Magic = 826364754U;
        rsaKey.BitLength = (uint)(key.zhnosicj.Length * 8);
        rsaKey.PublicExponent = ToUInt32(key.zhnosick);

        byte[] src = StructureToBytes((object)header);
        byte[] second4 = StructureToBytes((object)rsaKey);
        byte[] second1 = new byte[key.zhnosicj.Length];
        System.Buffer.BlockCopy((System.Array)key.zhnosicj, 0, (System.Array)second1, 0, second1.Length);
        if (BitConverter.IsLittleEndian)
            System.Array.Reverse((System.Array)second1);
        byte[] dst = new byte[src.Length + second4.Length + key.zhnosicj.Length];
        int num2 = 0;
        System.Buffer.BlockCopy((System.Array)src, 0, (System.Array)dst, num2, src.Length);
        num2 += src.Length;
        System.Buffer.BlockCopy((System.Array)second4, 0, (System.Array)dst, num2, second4.Length);
        num2 += second4.Length;
        System.Buffer.BlockCopy((System.Array)second1, 0, (System.Array)dst, num2, second1.Length);
        return dst;
    }

    /// <summary>
    /// Right-aligns big-endian bytes in a zero-filled array of the given width, keeping the low bytes.
    /// </summary>
    private static byte[] ToFixedWidth(byte[] data, int width)
    {
        byte[] result = new byte[width];
        int count = Math.Min(data.Length, width);
        // Copies the last count bytes to the end of result: {5} at width 4 gives {0,0,0,5}, and
        // {1,2,3} at width 2 gives {2,3}.
        Buffer.BlockCopy(data, data.Length - count, result, width - count, count);
        return result;
    }

    /// <summary>
    /// On little-endian hosts reads data as a big-endian number by walking back from the last byte
    /// with growing shifts: {1,0,1} gives 1 + (0 &lt;&lt; 8) + (1 &lt;&lt; 16) = 65537.
    /// </summary>
    private static uint ToUInt32(byte[] data)
    {
        int num1 = 0;
        int num2 = 0;
        if (BitConverter.IsLittleEndian)
        {
            for (int index = data.Length - 1; index >= 0; --index)
            {
                num2 += (int)data[index] << num1;
                num1 += 8;
            }
        }
        else
        {
            for (int index = 0; index < 4 && index < data.Length; ++index)
            {
                num2 += (int)data[index] << num1;
                num1 += 8;
            }
        }
        return (uint)num2;
    }

    private static byte[] StructureToBytes(object structure)
    {
        // Marshals the struct into unmanaged memory sized by Marshal.SizeOf and copies it back, so
        // the bytes follow the runtime's layout for the struct; the unmanaged buffer is freed
        // before returning.
        byte[] destination = new byte[System.Runtime.InteropServices.Marshal.SizeOf(structure)];
        IntPtr num1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(destination.Length);
        System.Runtime.InteropServices.Marshal.StructureToPtr(structure, num1, true);
        System.Runtime.InteropServices.Marshal.Copy(num1, destination, 0, destination.Length);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(num1);
        return destination;
    }

    /// <summary>
    /// Field order and sizes fix the first 8 bytes of both blobs, so reordering or resizing a field
    /// changes the output layout.
    /// </summary>
    private struct BlobHeader
    {
        public byte Type;
        public byte Version;
        public ushort Reserved;
        public uint KeyAlgorithm;
    }

    /// <summary>
    /// Its 12 bytes follow the header in both blobs.
    /// </summary>
    private struct RsaPublicKey
    {
        public uint Magic;
        public uint BitLength;
        public uint PublicExponent;
    }
}
