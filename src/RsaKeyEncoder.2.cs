/// <summary>
/// Builds DER encodings of an RSA key held in a zdtyiwcc: the bare public and private key
/// structures, and versions of them wrapped with an algorithm identifier inside outer structures.
/// Every piece is made by EncodeTlv, which puts a tag and a length header from EncodeHeader in
/// front of a content array. Larger structures are built by concatenating finished TLVs and
/// wrapping them again. Key values go through EncodeInteger, which adds a zero byte where needed so
/// that they read as non-negative.
/// </summary>
internal class RsaKeyEncoder
{
    /// <summary>
    /// A complete TLV for INTEGER 0 (tag 2, length 1, value 0), copied as-is into both private key
    /// layouts.
    /// </summary>
    public static readonly byte[] Version;
    /// <summary>
    /// Already carries its tag 6 and length 9, so EncodeAlgorithmIdentifier copies it without
    /// adding another header.
    /// </summary>
    public static readonly byte[] RsaEncryptionOid;
    public static readonly byte[] NullParameters;

    static RsaKeyEncoder()
    {
        Version = new byte[] { 2, 1, 0 };
        RsaEncryptionOid = new byte[] { 
            6, 9, 0x2a, 0x86, 0x48, 0x86, 0xf7, 13, 1, 1, 
            1
         };
        NullParameters = new byte[] { 5, 0 };
    }

    public static byte[] EncodePrivateKey(zdtyiwcc key)
    {
        return EncodeRsaPrivateKey(key);
    }

    public static byte[] EncodePublicKey(zdtyiwcc key)
    {
        return EncodeRsaPublicKey(key);
    }

    public static byte[] EncodeSubjectPublicKeyInfo(zdtyiwcc key)
    {
        byte[] algorithm = EncodeAlgorithmIdentifier();
        byte[] publicKey = EncodeRsaPublicKey(key);
        // The encoded public key is placed after a single zero byte, and the result is then
        // wrapped with zdtyiwca.zypdogdl.
        byte[] bits = new byte[publicKey.Length + 1];
        bits[0] = 0;
        System.Buffer.BlockCopy(publicKey, 0, bits, 1, publicKey.Length);
        byte[] bitString = EncodeTlv(zdtyiwca.zypdogdl, bits);
        byte[] content = new byte[algorithm.Length + bitString.Length];
        int index = 0;
        System.Buffer.BlockCopy(algorithm, 0, content, index, algorithm.Length);
        index += algorithm.Length;
        System.Buffer.BlockCopy(bitString, 0, content, index, bitString.Length);
        return EncodeTlv(zdtyiwca.zypdogdp, content);
    }

    public static byte[] EncodePrivateKeyInfo(zdtyiwcc key)
    {
        byte[] algorithm = EncodeAlgorithmIdentifier();
        byte[] privateKey = EncodeRsaPrivateKey(key);
        byte[] octetString = EncodeTlv(zdtyiwca.zypdogdm, privateKey);
        // The content order is Version, then the algorithm identifier, then the private key
        // wrapped in a zdtyiwca.zypdogdm element.
        byte[] content = new byte[Version.Length + algorithm.Length + octetString.Length];
        int index = 0;
        System.Buffer.BlockCopy(Version, 0, content, index, Version.Length);
        index += Version.Length;
        System.Buffer.BlockCopy(algorithm, 0, content, index, algorithm.Length);
        index += algorithm.Length;
        System.Buffer.BlockCopy(octetString, 0, content, index, octetString.Length);
        index += octetString.Length;
        return EncodeTlv(zdtyiwca.zypdogdp, content);
    }

    private static byte[] EncodeAlgorithmIdentifier()
    {
        int index = 0;
        byte[] buffer = new byte[RsaEncryptionOid.Length + NullParameters.Length];
        System.Buffer.BlockCopy(RsaEncryptionOid, 0, buffer, index, RsaEncryptionOid.Length);
        index += RsaEncryptionOid.Length;
        System.Buffer.BlockCopy(NullParameters, 0, buffer, index, NullParameters.Length);
        return EncodeTlv(zdtyiwca.zypdogdp, buffer);
    }

    private static byte[] EncodeRsaPublicKey(zdtyiwcc key)
    {
        byte[] modulus = EncodeInteger(zdtyiwca.zypdogdk, key.zvftyivg, true);
        byte[] exponent = EncodeInteger(zdtyiwca.zypdogdk, key.zvftyivh, true);
        byte[] content = new byte[modulus.Length + exponent.Length];
        int index = 0;
        System.Buffer.BlockCopy(modulus, 0, content, 0, modulus.Length);
        index += modulus.Length;
        System.Buffer.BlockCopy(exponent, 0, content, index, exponent.Length);
        return EncodeTlv(zdtyiwca.zypdogdp, content);
    }

    private static byte[] EncodeRsaPrivateKey(zdtyiwcc key)
    {
        int total = 0,
            index = 0;
        System.Collections.Generic.List<byte[]> list = new System.Collections.Generic.List<byte[]>();
        list.Add(Version);
        // The eight key fields are written after Version in this fixed order, and a reader that
        // takes integers by position depends on that order.
        list.Add(EncodeInteger(zdtyiwca.zypdogdk, key.zvftyivg, true));
        list.Add(EncodeInteger(zdtyiwca.zypdogdk, key.zvftyivh, true));
        list.Add(EncodeInteger(zdtyiwca.zypdogdk, key.zvftyivi, true));
        list.Add(EncodeInteger(zdtyiwca.zypdogdk, key.zvftyivj, true));
        list.Add(EncodeInteger(zdtyiwca.zypdogdk, key.zvftyivk, true));
        list.Add(EncodeInteger(zdtyiwca.zypdogdk, key.zvftyivl, true));
        list.Add(EncodeInteger(zdtyiwca.zypdogdk, key.zvftyivm, true));
        list.Add(EncodeInteger(zdtyiwca.zypdogdk, key.zvftyivn, true));
        for (int i = 0; i < list.Count; i++)
        {
            total += list[i].Length;
        }
        byte[] buffer = new byte[total];
        for (int i = 0; i < list.Count; i++)
        {
            byte[] item = list[i];
            System.Buffer.BlockCopy(item, 0, buffer, index, item.Length);
            index += item.Length;
        }
        return EncodeTlv(zdtyiwca.zypdogdp, buffer);
    }

    private static byte[] EncodeHeader(zdtyiwca tag, int length)
    {
        // Lengths below 128 fit the short form, which is the tag followed by one length byte.
        if (length < 0x80)
        {
            return new byte[] { (byte) tag, (byte) length };
        }
        byte[] bytes = new byte[4];
        // first is the index of the most significant non-zero byte, so 4 - first length bytes
        // follow. For 300 (0x012C), bytes is {0,0,1,0x2C} and first is 2, giving the header tag,
        // 0x82, 0x01, 0x2C.
        int first = ToBytes(length, bytes);
        byte[] header = new byte[6 - first];
        int index = 0;
        header[index++] = (byte) tag;
        header[index++] = (byte) (0x84 - first);
        for (int i = first; i < bytes.Length; i++)
        {
            header[index++] = bytes[i];
        }
        return header;
    }

    private static byte[] EncodeInteger(zdtyiwca tag, byte[] value, bool unsigned)
    {
        // A value whose top bit is set would read as negative, so a zero byte is put in front of
        // it: {0x80} becomes the content {0x00,0x80}. A 128-byte value with its top bit set thus
        // becomes 129 bytes, which AsnIntegerReader's odd-length rule would strip back to 128.
        if (unsigned && (value.Length > 0) && (value[0] >= 0x80))
        {
            byte[] buffer = new byte[value.Length + 1];
            buffer[0] = 0;
            System.Buffer.BlockCopy(value, 0, buffer, 1, value.Length);
            return EncodeTlv(tag, buffer);
        }
        return EncodeTlv(tag, value);
    }

    private static byte[] EncodeTlv(zdtyiwca tag, byte[] content)
    {
        byte[] header = EncodeHeader(tag, content.Length);
        byte[] buffer = new byte[header.Length + content.Length];
        System.Buffer.BlockCopy(header, 0, buffer, 0, header.Length);
        System.Buffer.BlockCopy(content, 0, buffer, header.Length, content.Length);
        return buffer;
    }

    private static int ToBytes(int value, byte[] bytes)
    {
        if (System.BitConverter.IsLittleEndian)
        {
            // On little-endian hosts bytes[0] gets the most significant byte, which matches the
            // order in which EncodeHeader copies the bytes out.
            bytes[3] = (byte) (value & 0xff);
            bytes[2] = (byte) ((value & 0xff00) >> 8);
            bytes[1] = (byte) ((value & 0xff0000) >> 0x10);
            bytes[0] = (byte) ((value & 0xff000000L) >> 0x18);
        }
        else
        {
            bytes[0] = (byte) (value & 0xff);
            bytes[1] = (byte) ((value & 0xff00) >> 8);
            bytes[2] = (byte) ((value & 0xff0000) >> 0x10);
            bytes[3] = (byte) ((value & 0xff000000L) >> 0x18);
        }
        // Returns the index of the first non-zero byte. An all-zero buffer returns 0, though
        // EncodeHeader only calls this for lengths of 128 or more.
        for (int index = 0; index < 4; index++)
        {
            if (bytes[index] != 0)
            {
                return index;
            }
        }
        return 0;
    }
}
