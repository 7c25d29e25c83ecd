/// <summary>
/// Parses RSA key material from text, prints it to the console, and packs it into binary key blobs.
/// Trimmed text either starts with a prefix and a delimited label that picks the parser, or is bare
/// Base64 whose decoded length picks it. Each parser runs a zhdrvvpu reader over the bytes and
/// copies its numbered items into a zhdrvvpy. The blob builders marshal two header structs, then
/// append the key's big-endian numbers, reversed on little-endian hosts; three other methods hand
/// the key straight to zhdrvvpv.
/// </summary>
internal class zhdrvvpx {
    /// <summary>
    /// The heading is chosen by whether zekdrosw is null, but the early return also fires on an
    /// empty zekdrosw. In that case the non-null heading is printed with only the first two fields.
    /// Each field is written as a length-formatted label, its bytes, then a line end.
    /// </summary>
    public static void zeebbdbj(zhdrvvpy key) {
        System.Console.WriteLine(key.zekdrosw != null ? hdrvvqk.zowyhdpz(18096) : hdrvvqk.zowyhdpz(18003));
        System.Console.Write(hdrvvqk.zowyhdpz(17538), (object)key.zekdrosu.Length);
        PrintBytes(key.zekdrosu);
        System.Console.WriteLine(hdrvvqk.zowyhdpz(18380));
        System.Console.Write(hdrvvqk.zowyhdpz(17464), (object)key.zekdrosv.Length);
        PrintBytes(key.zekdrosv);
        System.Console.WriteLine(hdrvvqk.zowyhdpz(18380));
        if (key.zekdrosw == null || key.zekdrosw.Length == 0) {
            return;
        }
        // These five fields are printed only when zekdrosw has bytes, and their Length is read
        // directly, so each must be set whenever zekdrosw is.
        System.Console.Write(hdrvvqk.zowyhdpz(17649), (object)key.zekdrosw.Length);
        PrintBytes(key.zekdrosw);
        System.Console.WriteLine(hdrvvqk.zowyhdpz(18380));
        System.Console.Write(hdrvvqk.zowyhdpz(17697), (object)key.zekdrosx.Length);
        PrintBytes(key.zekdrosx);
        System.Console.WriteLine(hdrvvqk.zowyhdpz(18380));
        System.Console.Write(hdrvvqk.zowyhdpz(17638), (object)key.zekdrosy.Length);
        PrintBytes(key.zekdrosy);
        System.Console.WriteLine(hdrvvqk.zowyhdpz(18380));
        System.Console.Write(hdrvvqk.zowyhdpz(17875), (object)key.zekdrosz.Length);
        PrintBytes(key.zekdrosz);
        System.Console.WriteLine(hdrvvqk.zowyhdpz(18380));
        System.Console.Write(hdrvvqk.zowyhdpz(17643), (object)key.zekdrota.Length);
        PrintBytes(key.zekdrota);
        System.Console.WriteLine(hdrvvqk.zowyhdpz(18380));
        System.Console.Write(hdrvvqk.zowyhdpz(17631), (object)key.zekdrotb.Length);
        PrintBytes(key.zekdrotb);
        System.Console.WriteLine(hdrvvqk.zowyhdpz(18380));
    }
    /// <summary>
    /// Writes each byte with a format string and puts a separator between bytes but not after the
    /// last one; an empty array writes nothing.
    /// </summary>
    private static void PrintBytes(byte[] data) {
        for (int i = 0; i < data.Length; i++) {
            System.Console.Write(hdrvvqk.zowyhdpz(31464), (object)data[i]);
            if (i < data.Length - 1) {
                System.Console.Write(hdrvvqk.zowyhdpz(31455));
            }
        }
    }
    /// <summary>
    /// Null or empty input is rejected before trimming, so whitespace-only text gets past this
    /// check and fails later in decoding. A parse failure, an unknown label or an unmatched length
    /// all raise InvalidDataException.
    /// </summary>
    public static zhdrvvpy zeebbdbl(string text) {
        if (string.IsNullOrEmpty(text)) {
            throw new System.IO.InvalidDataException();
        }
        string content = text.Trim();
        // The prefix is matched case-insensitively against the start of the trimmed text; the
        // label then runs up to the first delimiter after it.
        if (string.Compare(content, 0, hdrvvqk.zowyhdpz(31539), 0, hdrvvqk.zowyhdpz(31539).Length, true) == 0) {
            content = content.Substring(hdrvvqk.zowyhdpz(31539).Length);
            int index = content.IndexOf(hdrvvqk.zowyhdpz(31527));
            if (index == -1) {
                throw new System.IO.InvalidDataException();
            }
            string label = content.Substring(0, index).Trim();
            content = content.Substring(index + hdrvvqk.zowyhdpz(31527).Length).Trim();
            // Only the text between the first and second delimiter is decoded, so anything after a
            // closing delimiter is ignored.
            index = content.IndexOf(hdrvvqk.zowyhdpz(31527));
            if (index != -1) {
                content = content.Substring(0, index);
            }
            byte[] encoded = System.Text.Encoding.UTF8.GetBytes(content);
            byte[] decoded = Base64Codec.Decode(encoded, 0, encoded.Length);
            // string.Compare with a length passes only when the label starts with the constant,
            // ignoring case. The checks run in order and the first match wins.
            if (string.Compare(label, 0, hdrvvqk.zowyhdpz(31529), 0, hdrvvqk.zowyhdpz(31529).Length, true) == 0) {
                return zeebbdbm(decoded);
            }
            if (string.Compare(label, 0, hdrvvqk.zowyhdpz(31488), 0, hdrvvqk.zowyhdpz(31488).Length, true) == 0) {
                return zeebbdbo(decoded);
            }
            if (string.Compare(label, 0, hdrvvqk.zowyhdpz(31599), 0, hdrvvqk.zowyhdpz(31599).Length, true) == 0) {
                return zeebbdbn(decoded);
            }
            if (string.Compare(label, 0, hdrvvqk.zowyhdpz(31572), 0, hdrvvqk.zowyhdpz(31572).Length, true) == 0) {
                return zeebbdbp(decoded);
            }
            throw new System.IO.InvalidDataException();
        }
        // Without a prefix, the whole trimmed text is Base64 and the decoded byte count alone
        // chooses the parser.
        byte[] raw = System.Text.Encoding.UTF8.GetBytes(content);
        byte[] data = Base64Codec.Decode(raw, 0, raw.Length);
        int length = data.Length;
        // Each parser owns three narrow length bands, and no band overlaps another. For example,
        // 1190 bytes goes to zeebbdbo, 270 goes to zeebbdbp, 550 goes to zeebbdbn, and 300 matches
        // nothing and throws.
        if (length >= 604 && length <= 611 || (length >= 1187 && length <= 1194 || length >= 2344 && length <= 2351)) {
            return zeebbdbo(data);
        }
        if (length >= 139 && length <= 140 || (length >= 269 && length <= 270 || length >= 525 && length <= 526)) {
            return zeebbdbp(data);
        }
        if (length >= 630 && length <= 637 || (length >= 1213 && length <= 1220 || length >= 2370 && length <= 2377)) {
            return zeebbdbm(data);
        }
        if (length >= 161 && length <= 162 || (length >= 293 && length <= 294 || length >= 549 && length <= 550)) {
            return zeebbdbn(data);
        }
        throw new System.IO.InvalidDataException();
    }
    /// <summary>
    /// Asks the reader for ten items and fails if fewer come back. Items 0 and 1 are skipped, and
    /// items 2 through 9 fill the eight key fields in order.
    /// </summary>
    public static zhdrvvpy zeebbdbm(byte[] data) {
        zhdrvvpu reader = new zhdrvvpu();
        reader.zrrjalux(data, 10);
        if (reader.zwxaccjn.Count < 10) {
            throw new System.IO.InvalidDataException();
        }
        return new zhdrvvpy(){zekdrosu = reader.zwxaccjn[2], zekdrosv = reader.zwxaccjn[3], zekdrosw = reader.zwxaccjn[4], zekdrosx = reader.zwxaccjn[5], zekdrosy = reader.zwxaccjn[6], zekdrosz = reader.zwxaccjn[7], zekdrota = reader.zwxaccjn[8], zekdrotb = reader.zwxaccjn[9]};
    }
    /// <summary>
    /// Needs two items and maps them to zekdrosu and zekdrosv only, leaving the private fields null
    /// so zeebbdbj stops after two values.
    /// </summary>
    public static zhdrvvpy zeebbdbn(byte[] data) {
        zhdrvvpu reader = new zhdrvvpu();
        reader.zrrjalux(data, 2);
        if (reader.zwxaccjn.Count < 2) {
            throw new System.IO.InvalidDataException();
        }
        return new zhdrvvpy(){zekdrosu = reader.zwxaccjn[0], zekdrosv = reader.zwxaccjn[1]};
    }
    /// <summary>
    /// Like zeebbdbm but expects nine items, skipping only item 0; items 1 through 8 fill the eight
    /// fields.
    /// </summary>
    public static zhdrvvpy zeebbdbo(byte[] data) {
        zhdrvvpu reader = new zhdrvvpu();
        reader.zrrjalux(data, 9);
        if (reader.zwxaccjn.Count < 9) {
            throw new System.IO.InvalidDataException();
        }
        return new zhdrvvpy(){zekdrosu = reader.zwxaccjn[1], zekdrosv = reader.zwxaccjn[2], zekdrosw = reader.zwxaccjn[3], zekdrosx = reader.zwxaccjn[4], zekdrosy = reader.zwxaccjn[5], zekdrosz = reader.zwxaccjn[6], zekdrota = reader.zwxaccjn[7], zekdrotb = reader.zwxaccjn[8]};
    }
    /// <summary>
    /// Same mapping as zeebbdbn: two items become zekdrosu and zekdrosv.
    /// </summary>
    public static zhdrvvpy zeebbdbp(byte[] data) {
        zhdrvvpu reader = new zhdrvvpu();
        reader.zrrjalux(data, 2);
        if (reader.zwxaccjn.Count < 2) {
            throw new System.IO.InvalidDataException();
        }
        return new zhdrvvpy(){zekdrosu = reader.zwxaccjn[0], zekdrosv = reader.zwxaccjn[1]};
    }
    /// <summary>
    /// These four only forward the key to zhdrvvpv; zeebbdbr and zeebbdbt call the same method.
    /// </summary>
    public static byte[] zeebbdbq(zhdrvvpy key) {
        return zhdrvvpv.zfukiuip(key);
    }
    public static byte[] zeebbdbr(zhdrvvpy key) {
        return zhdrvvpv.zfukiuio(key);
    }
    public static byte[] zeebbdbs(zhdrvvpy key) {
        return zhdrvvpv.zfukiuim(key);
    }
    public static byte[] zeebbdbt(zhdrvvpy key) {
        return zhdrvvpv.zfukiuio(key);
    }
    /// <summary>
    /// The blob size is the sum of the marshaled headers (8 and 12 bytes) and the number parts. For
    /// a 256-byte zekdrosu, each of the five half-width parts is 128 bytes and zekdrosw is 256,
    /// giving 8 + 12 + 256 + 640 + 256 = 1172. All eight key fields must be non-null.
    /// </summary>
    public static byte[] zeebbdbu(zhdrvvpy key) {
        BlobHeader header = default(BlobHeader);
        header.Type = 7;
        header.Version = 2;
        header.Reserved = 0;
        header.KeyAlgorithm = 41984u;
        RsaPubKey rsaKey = default(RsaPubKey);
        rsaKey.Magic = 843141970u;
        // Bit length comes from the byte length of zekdrosu, so a leading zero byte in it counts
        // toward the size.
        rsaKey.BitLength = (uint)(key.zekdrosu.Length * 8);
        rsaKey.PublicExponent = ToUInt32(key.zekdrosv);
        int size = 0;
        byte[] headerBytes = StructToBytes((object)header);
        size += headerBytes.Length;
        byte[] rsaKeyBytes = StructToBytes((object)rsaKey);
        size += rsaKeyBytes.Length;
        // Copied into a new array so the in-place reversal below leaves key.zekdrosu unchanged.
        byte[] modulus = new byte[key.zekdrosu.Length];
        System.Buffer.BlockCopy(key.zekdrosu, 0, modulus, 0, modulus.Length);
        size += modulus.Length;
        // Padding to half the modulus width happens before reversal, so any zero padding ends up
        // at the tail after the bytes are flipped. Longer inputs keep only their low-order bytes.
        byte[] prime1 = ToFixedWidth(key.zekdrosx, modulus.Length / 2);
        size += prime1.Length;
        byte[] prime2 = ToFixedWidth(key.zekdrosy, modulus.Length / 2);
        size += prime2.Length;
        byte[] exponent1 = ToFixedWidth(key.zekdrosz, modulus.Length / 2);
        size += exponent1.Length;
        byte[] exponent2 = ToFixedWidth(key.zekdrota, modulus.Length / 2);
        size += exponent2.Length;
        byte[] coefficient = ToFixedWidth(key.zekdrotb, modulus.Length / 2);
        size += coefficient.Length;
        byte[] privateExponent = ToFixedWidth(key.zekdrosw, modulus.Length);
        size += privateExponent.Length;
        // Inputs are big-endian; on little-endian hosts each part is flipped to
        // least-significant-first, and on big-endian hosts the bytes are left in input order.
        if (System.BitConverter.IsLittleEndian) {
            System.Array.Reverse(modulus);
            System.Array.Reverse(prime1);
            System.Array.Reverse(prime2);
            System.Array.Reverse(exponent1);
            System.Array.Reverse(exponent2);
            System.Array.Reverse(coefficient);
            System.Array.Reverse(privateExponent);
        }
        byte[] blob = new byte[size];
        int offset = 0;
        System.Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
        offset += headerBytes.Length;
        System.Buffer.BlockCopy(rsaKeyBytes, 0, blob, offset, rsaKeyBytes.Length);
        offset += rsaKeyBytes.Length;
        System.Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);
        offset += modulus.Length;
        System.Buffer.BlockCopy(prime1, 0, blob, offset, prime1.Length);
        offset += prime1.Length;
        System.Buffer.BlockCopy(prime2, 0, blob, offset, prime2.Length);
        offset += prime2.Length;
        System.Buffer.BlockCopy(exponent1, 0, blob, offset, exponent1.Length);
        offset += exponent1.Length;
        System.Buffer.BlockCopy(exponent2, 0, blob, offset, exponent2.Length);
        offset += exponent2.Length;
        System.Buffer.BlockCopy(coefficient, 0, blob, offset, coefficient.Length);
        offset += coefficient.Length;
        System.Buffer.BlockCopy(privateExponent, 0, blob, offset, privateExponent.Length);
        return blob;
    }
    /// <summary>
    /// Builds the public-only blob: the same header layout with different constants, followed only
    /// by the modulus. Its length is 8 + 12 + zekdrosu.Length, so 276 bytes for a 256-byte modulus.
    /// </summary>
    public static byte[] zeebbdbv(zhdrvvpy key) {
        BlobHeader header = default(BlobHeader);
        header.Type = 6;
        header.Version = 2;
        header.Reserved = 0;
        header.KeyAlgorithm = 41984u;
        RsaPubKey rsaKey = default(RsaPubKey);
        rsaKey.Magic = 826364754u;
        rsaKey.BitLength = (uint)(key.zekdrosu.Length * 8);
        rsaKey.PublicExponent = ToUInt32(key.zekdrosv);
        byte[] headerBytes = StructToBytes((object)header);
        byte[] rsaKeyBytes = StructToBytes((object)rsaKey);
        byte[] modulus = new byte[key.zekdrosu.Length];
        System.Buffer.BlockCopy(key.zekdrosu, 0, modulus, 0, modulus.Length);
        if (System.BitConverter.IsLittleEndian) {
            System.Array.Reverse(modulus);
        }
        byte[] blob = new byte[headerBytes.Length + rsaKeyBytes.Length + key.zekdrosu.Length];
        int offset = 0;
        System.Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
        offset += headerBytes.Length;
        System.Buffer.BlockCopy(rsaKeyBytes, 0, blob, offset, rsaKeyBytes.Length);
        offset += rsaKeyBytes.Length;
        System.Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);
        return blob;
    }
    /// <summary>
    /// Right-aligns big-endian bytes in a zero-filled array of the given width, keeping the low bytes.
    /// </summary>
    private static byte[] ToFixedWidth(byte[] data, int width) {
        byte[] result = new byte[width];
        int count = System.Math.Min(data.Length, width);
        System.Buffer.BlockCopy(data, data.Length - count, result, width - count, count);
        return result;
    }

    /// <summary>
    /// On little-endian hosts, the bytes are read big-endian, with the last byte least significant:
    /// {0x01, 0x00, 0x01} gives 0x010001 = 65537. On other hosts, up to four bytes are read with
    /// the first byte least significant. The value is built in an int and then cast.
    /// </summary>
    private static uint ToUInt32(byte[] data) {
        int shift = 0;
        int value = 0;
        if (System.BitConverter.IsLittleEndian) {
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
    /// Marshals a boxed struct into a temporary unmanaged buffer, copies the bytes out, and frees
    /// the buffer. The result length is Marshal.SizeOf, so field order and padding decide the
    /// layout.
    /// </summary>
    private static byte[] StructToBytes(object structure) {
        byte[] bytes = new byte[System.Runtime.InteropServices.Marshal.SizeOf(structure)];
        System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
        System.Runtime.InteropServices.Marshal.StructureToPtr(structure, buffer, true);
        System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, bytes.Length);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        return bytes;
    }
    public zhdrvvpx() {
    }
    /// <summary>
    /// Sequential layout gives 8 marshaled bytes: two bytes, a ushort, then a uint. This struct
    /// forms the first bytes of every blob.
    /// </summary>
    private struct BlobHeader {
        public byte Type;
        public byte Version;
        public ushort Reserved;
        public uint KeyAlgorithm;
    }
    /// <summary>
    /// Three uints marshal to 12 bytes and follow BlobHeader directly in the blob.
    /// </summary>
    private struct RsaPubKey {
        public uint Magic;
        public uint BitLength;
        public uint PublicExponent;
    }
}
