/*
 * Builds tag-length-value byte encodings of a zhdrvvpy key. Every value, group and wrapper comes
 * from EncodeElement, which puts a tag and length from EncodeTagAndLength before its content.
 * EncodePublicKey and EncodePrivateKey turn the key's byte-array fields into zhfocyqt elements and
 * wrap them; zfukiuin and zfukiuim return those results directly. zfukiuio and zfukiuip wrap them
 * again together with the fixed identifier from EncodeAlgorithmIdentifier. The static byte arrays
 * are pieces that are already encoded and are copied verbatim.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

internal class zhdrvvpv
{
    /// <summary>
    /// Copied verbatim as the first part of both the private-key body and the zfukiuip wrapper.
    /// </summary>
    public readonly static byte[] zyowgafe = new byte[]
    {
        0x02, 0x01, 0x00
    };

    public readonly static byte[] zyowgaff = new byte[]
    {
        0x06, 0x09, 0x2A, 0x86,
        0x48, 0x86, 0xF7, 0x0D,
        0x01, 0x01, 0x01
    };

    public readonly static byte[] zyowgafg = new byte[]
    {
        0x05, 0x00
    };

    /// <summary>
    /// Joins zyowgaff and zyowgafg and wraps them in one zhfocyqy element.
    /// </summary>
    private static byte[] EncodeAlgorithmIdentifier()
    {
        byte[] data = new byte[zyowgaff.Length+zyowgafg.Length];
        int pos = 0;

        Buffer.BlockCopy(zyowgaff, 0, data, pos,
                        zyowgaff.Length);
        pos += zyowgaff.Length;
        Buffer.BlockCopy(zyowgafg, 0, data, pos,
                        zyowgafg.Length);

        return EncodeElement(zhdrvvpw.zhfocyqy, data);
    }

    public static byte[] zfukiuim(zhdrvvpy key)
    {
        return EncodePrivateKey(key);
    }

    public static byte[] zfukiuin(zhdrvvpy key)
    {
        return EncodePublicKey(key);
    }

    /// <summary>
    /// Produces zhfocyqy{ identifier, zhfocyqu{ 0x00, public key } }, with one extra zero byte
    /// between the zhfocyqu header and the public-key encoding.
    /// </summary>
    public static byte[] zfukiuio(zhdrvvpy key)
    {
        byte[] algoritmIdentifier = EncodeAlgorithmIdentifier();
        byte[] publicKey = EncodePublicKey(key);

        byte[] tmp = new byte[publicKey.Length+1];
        tmp[0] = 0;
        Buffer.BlockCopy(publicKey, 0, tmp, 1,
                            publicKey.Length);

        byte[] cipherValue = EncodeElement(zhdrvvpw.zhfocyqu, tmp);

        byte[] retVal = new byte[algoritmIdentifier.Length+cipherValue.Length];
        int pos = 0;

        Buffer.BlockCopy(algoritmIdentifier, 0, retVal, pos,
                        algoritmIdentifier.Length);
        pos += algoritmIdentifier.Length;
        Buffer.BlockCopy(cipherValue, 0, retVal, pos,
                        cipherValue.Length);

        return EncodeElement(zhdrvvpw.zhfocyqy, retVal);
    }

    /// <summary>
    /// Produces zhfocyqy{ zyowgafe, identifier, zhfocyqv{ private key } }, with the whole
    /// private-key encoding carried as the content of zhfocyqv.
    /// </summary>
    public static byte[] zfukiuip(zhdrvvpy key)
    {
        byte[] algorithmIdentifier = EncodeAlgorithmIdentifier();
        byte[] privateKey = EncodePrivateKey(key);
        byte[] cipherValue = EncodeElement(zhdrvvpw.zhfocyqv, privateKey);

        byte[] retVal = new byte[zyowgafe.Length+
                                algorithmIdentifier.Length+
                                cipherValue.Length];
        int pos = 0;

        Buffer.BlockCopy(zyowgafe, 0, retVal, pos,
                         zyowgafe.Length);
        pos += zyowgafe.Length;
        Buffer.BlockCopy(algorithmIdentifier, 0, retVal, pos,
                         algorithmIdentifier.Length);
        pos += algorithmIdentifier.Length;
        Buffer.BlockCopy(cipherValue, 0, retVal, pos,
                         cipherValue.Length);
        pos += cipherValue.Length;

        return EncodeElement(zhdrvvpw.zhfocyqy, retVal);
    }    

    /// <summary>
    /// Only zekdrosu and then zekdrosv go in, each through EncodeValue with sign padding, inside a
    /// single zhfocyqy wrapper.
    /// </summary>
    private static byte[] EncodePublicKey(zhdrvvpy key)
    {        
        byte[] content0 = EncodeValue(zhdrvvpw.zhfocyqt, 
                                        key.zekdrosu, true);
        byte[] content1 = EncodeValue(zhdrvvpw.zhfocyqt,
                                        key.zekdrosv, true);
        
        byte[] retVal = new byte[content0.Length+content1.Length];
        int pos = 0;

        Buffer.BlockCopy(content0, 0, retVal, 0,
                         content0.Length);
        pos += content0.Length;
        Buffer.BlockCopy(content1, 0, retVal, pos,
                         content1.Length);

        return EncodeElement(zhdrvvpw.zhfocyqy, retVal);
    }

    private static byte[] EncodePrivateKey(zhdrvvpy key)
    {
        // The output order is zyowgafe, then the eight fields exactly as added here. The first
        // loop sizes the buffer, so the second loop can copy each part at its running offset.
        List<byte[]> contents = new List<byte[]>();        

        contents.Add(zyowgafe);
        contents.Add(EncodeValue(zhdrvvpw.zhfocyqt,
                                key.zekdrosu, true));
        contents.Add(EncodeValue(zhdrvvpw.zhfocyqt,
                                key.zekdrosv, true));
        contents.Add(EncodeValue(zhdrvvpw.zhfocyqt,
                                key.zekdrosw, true));
        contents.Add(EncodeValue(zhdrvvpw.zhfocyqt,
                                key.zekdrosx, true));
        contents.Add(EncodeValue(zhdrvvpw.zhfocyqt,
                                key.zekdrosy, true));
        contents.Add(EncodeValue(zhdrvvpw.zhfocyqt,
                                key.zekdrosz, true));
        contents.Add(EncodeValue(zhdrvvpw.zhfocyqt,
                                key.zekdrota, true));
        contents.Add(EncodeValue(zhdrvvpw.zhfocyqt,
                                key.zekdrotb, true));

        int total = 0;
        for(int i = 0; i < contents.Count; i++)
            total += contents[i].Length;

        byte[] retVal = new byte[total];
        int pos = 0;

        for(int p = 0; p < contents.Count; p++)
        {
            byte[] content = contents[p];
            Buffer.BlockCopy(content, 0, retVal, pos,
                             content.Length);
            pos += content.Length;
        }

        return EncodeElement(zhdrvvpw.zhfocyqy, retVal);
    }

    private static byte[] EncodeTagAndLength(zhdrvvpw tag, int length)
    {
        // Short form: a length below 128 fits in the single byte after the tag.
        if(length < 128)
            return new byte[]{ (byte)tag, (byte)length };

        byte[] bBytes = new byte[4];

        // bLen is the index of the first non-zero big-endian byte, so 4 - bLen bytes carry the
        // length. For 300 (0x012C), bLen is 2 and the result is tag, 0x82, 0x01, 0x2C; 0x84 - bLen
        // equals 0x80 | (4 - bLen) because bLen is 0 to 3.
        int bLen = GetBigEndianBytes(length, bBytes);

        // The size 6 - bLen counts one tag byte, one length-count byte and 4 - bLen length bytes.
        byte[] retVal = new byte[6-bLen];
        int pos = 0;

        retVal[pos++] = (byte)tag;
        retVal[pos++] = (byte)(0x84 - bLen);

        for(int tBLen = bLen; tBLen < bBytes.Length; tBLen++)
            retVal[pos++] = bBytes[tBLen];

        return retVal;
    }

    /// <summary>
    /// With skipZero set, a value whose first byte is 0x80 or more gets a 0x00 prefix so its top
    /// bit is clear, and {0xC3, 0x10} becomes {0x00, 0xC3, 0x10}. An empty value skips this check.
    /// </summary>
    private static byte[] EncodeValue(zhdrvvpw tag, byte[] value,
                                   bool skipZero)
    {
        if(skipZero == true &&
            value.Length != 0 && value[0] >= 128)
        {
            byte[] ints = new byte[value.Length+1];            
            ints[0] = 0;
            Buffer.BlockCopy(value, 0, ints, 1, value.Length);
            return EncodeElement(tag, ints);
        }

        return EncodeElement(tag, value);
    }

    private static byte[] EncodeElement(zhdrvvpw tag, byte[] value)
    {
        // The encoded length counts only the content, not the header itself.
        byte[] tlv = EncodeTagAndLength(tag, value.Length);
        byte[] retVal = new byte[tlv.Length+value.Length];

        Buffer.BlockCopy(tlv, 0, retVal, 0, tlv.Length);
        Buffer.BlockCopy(value, 0, retVal, tlv.Length,
                            value.Length);

        return retVal;
    }

    /// <summary>
    /// On little-endian hosts, writes value into buffer with the most significant byte first. It
    /// returns the count of leading zero bytes before the first non-zero one, and 0 for a value of
    /// 0. EncodeTagAndLength only calls it with lengths of 128 or more, so a non-zero byte is
    /// always found there.
    /// </summary>
    private static int GetBigEndianBytes(int value, byte[] buffer)
    {
        if(BitConverter.IsLittleEndian == true)
        {
            buffer[3] = (byte)(value & 0xFF);
            buffer[2] = (byte)((value & 0x0000FF00) >> 8);
            buffer[1] = (byte)((value & 0x00FF0000) >> 16);
            buffer[0] = (byte)((value & 0xFF000000) >> 24);
        }
        else
        {
            buffer[0] = (byte)(value & 0xFF);
            buffer[1] = (byte)((value & 0x0000FF00) >> 8);
            buffer[2] = (byte)((value & 0x00FF0000) >> 16);
            buffer[3] = (byte)((value & 0xFF000000) >> 24);
        }

        for(int i = 0; i < 4; i++)
        {
            if(buffer[i] != 0)
                return i;
        }

        return 0;
    }
}
