/*
 * Builds DER encodings of an RSA key held in a zkquxurz object: the bare public key, the bare
 * private key, and each of them wrapped together with an algorithm identifier. Every structure is
 * built bottom-up. EncodeElement turns each field into a tag-length-value element, the pieces are
 * joined with Buffer.BlockCopy, and the joined bytes are wrapped once more as the outer element.
 * EncodeHeader uses the short length form below 128 and the long form otherwise.
 */
using System;
using System.Collections.Generic;

internal class RsaKeyDerEncoder
{
    /// <summary>
    /// Pre-encoded element placed first in both private-key structures: a tag byte, a length of 1
    /// and a zero byte.
    /// </summary>
    public static readonly byte[] IntegerZero = new byte[] { 2, 1, 0 };
    public static readonly byte[] RsaEncryptionOid = new byte[] { 6, 9, 0x2a, 0x86, 0x48, 0x86, 0xf7, 13, 1, 1, 1 };
    public static readonly byte[] NullParameter = new byte[] { 5, 0 };

    public static byte[] EncodePrivateKey(zkquxurz key)
    {
        return EncodeRsaPrivateKey(key);
    }

    public static byte[] EncodePublicKey(zkquxurz key)
    {
        return EncodeRsaPublicKey(key);
    }

    public static byte[] EncodeSubjectPublicKeyInfo(zkquxurz key)
    {
        byte[] algorithm = EncodeAlgorithmIdentifier();
        byte[] publicKey = EncodeRsaPublicKey(key);
        // The key is copied one byte in, so byte 0 stays a zero prefix ahead of the encoded public
        // key inside the zkquxurx.zrskdeha element.
        byte[] bitString = new byte[publicKey.Length + 1];
        bitString[0] = 0;
        Buffer.BlockCopy(publicKey, 0, bitString, 1, publicKey.Length);
        byte[] encodedBits = EncodeElement(zkquxurx.zrskdeha, bitString);
        byte[] buffer = new byte[algorithm.Length + encodedBits.Length];
        int dstOffset = 0;
        Buffer.BlockCopy(algorithm, 0, buffer, dstOffset, algorithm.Length);
        dstOffset += algorithm.Length;
        Buffer.BlockCopy(encodedBits, 0, buffer, dstOffset, encodedBits.Length);
        return EncodeElement(zkquxurx.zrskdehe, buffer);
    }

    public static byte[] EncodePrivateKeyInfo(zkquxurz key)
    {
        byte[] algorithm = EncodeAlgorithmIdentifier();
        byte[] privateKey = EncodeRsaPrivateKey(key);
        // The whole private-key encoding becomes the content of a zkquxurx.zrskdehb element, which
        // follows IntegerZero and the algorithm identifier in the outer element.
        byte[] octets = EncodeElement(zkquxurx.zrskdehb, privateKey);
        byte[] buffer = new byte[(IntegerZero.Length + algorithm.Length) + octets.Length];
        int dstOffset = 0;
        Buffer.BlockCopy(IntegerZero, 0, buffer, dstOffset, IntegerZero.Length);
        dstOffset += IntegerZero.Length;
        Buffer.BlockCopy(algorithm, 0, buffer, dstOffset, algorithm.Length);
        dstOffset += algorithm.Length;
        Buffer.BlockCopy(octets, 0, buffer, dstOffset, octets.Length);
        return EncodeElement(zkquxurx.zrskdehe, buffer);
    }

    /// <summary>
    /// Joins the RsaEncryptionOid and NullParameter encodings and wraps them in one
    /// zkquxurx.zrskdehe element, shared by both info encoders.
    /// </summary>
    private static byte[] EncodeAlgorithmIdentifier()
    {
        byte[] dst = new byte[RsaEncryptionOid.Length + NullParameter.Length];
        int dstOffset = 0;
        Buffer.BlockCopy(RsaEncryptionOid, 0, dst, dstOffset, RsaEncryptionOid.Length);
        dstOffset += RsaEncryptionOid.Length;
        Buffer.BlockCopy(NullParameter, 0, dst, dstOffset, NullParameter.Length);
        return EncodeElement(zkquxurx.zrskdehe, dst);
    }

    private static byte[] EncodeRsaPublicKey(zkquxurz key)
    {
        byte[] modulus = EncodeInteger(zkquxurx.zrskdegz, key.zvrvwxgr, true);
        byte[] exponent = EncodeInteger(zkquxurx.zrskdegz, key.zvrvwxgs, true);
        byte[] buffer = new byte[modulus.Length + exponent.Length];
        int dstOffset = 0;
        Buffer.BlockCopy(modulus, 0, buffer, dstOffset, modulus.Length);
        dstOffset += modulus.Length;
        Buffer.BlockCopy(exponent, 0, buffer, dstOffset, exponent.Length);
        return EncodeElement(zkquxurx.zrskdehe, buffer);
    }

    private static byte[] EncodeRsaPrivateKey(zkquxurz key)
    {
        // Writes IntegerZero and then the key fields zvrvwxgr through zvrvwxgy in this fixed
        // order; the first loop sums their lengths so a buffer of exact size is filled by the
        // second.
        List<byte[]> list = new List<byte[]>();
        list.Add(IntegerZero);
        list.Add(EncodeInteger(zkquxurx.zrskdegz, key.zvrvwxgr, true));
        list.Add(EncodeInteger(zkquxurx.zrskdegz, key.zvrvwxgs, true));
        list.Add(EncodeInteger(zkquxurx.zrskdegz, key.zvrvwxgt, true));
        list.Add(EncodeInteger(zkquxurx.zrskdegz, key.zvrvwxgu, true));
        list.Add(EncodeInteger(zkquxurx.zrskdegz, key.zvrvwxgv, true));
        list.Add(EncodeInteger(zkquxurx.zrskdegz, key.zvrvwxgw, true));
        list.Add(EncodeInteger(zkquxurx.zrskdegz, key.zvrvwxgx, true));
        list.Add(EncodeInteger(zkquxurx.zrskdegz, key.zvrvwxgy, true));
        int num = 0;
        for (int i = 0; i < list.Count; i++)
        {
            num += list[i].Length;
        }
        byte[] buffer = new byte[num];
        int dstOffset = 0;
        for (int index = 0; index < list.Count; index++)
        {
            byte[] part = list[index];
            Buffer.BlockCopy(part, 0, buffer, dstOffset, part.Length);
            dstOffset += part.Length;
        }
        return EncodeElement(zkquxurx.zrskdehe, buffer);
    }

    private static byte[] EncodeHeader(zkquxurx tag, int length)
    {
        if (length < 0x80)
        {
            return new byte[] { (byte)tag, (byte)length };
        }
        // For length 300, WriteLengthBytes fills 00 00 01 2C and returns 2, so the header is tag,
        // 0x82, 0x01, 0x2C, where 0x82 says two length bytes follow.
        byte[] lengthBytes = new byte[4];
        int skipped = WriteLengthBytes(length, lengthBytes);
        byte[] header = new byte[6 - skipped];
        int num = 0;
        header[num++] = (byte)tag;
        header[num++] = (byte)(0x84 - skipped);
        for (int i = skipped; i < lengthBytes.Length; i++)
        {
            header[num++] = lengthBytes[i];
        }
        return header;
    }

    private static byte[] EncodeInteger(zkquxurx tag, byte[] value, bool unsigned)
    {
        // A value 80 01 becomes 00 80 01 so its top bit is not read as a sign; an empty value or
        // one starting below 0x80 is encoded unchanged.
        if (unsigned && (value.Length != 0) && (value[0] >= 0x80))
        {
            byte[] src = new byte[value.Length + 1];
            src[0] = 0;
            Buffer.BlockCopy(value, 0, src, 1, value.Length);
            return EncodeElement(tag, src);
        }
        return EncodeElement(tag, value);
    }

    private static byte[] EncodeElement(zkquxurx tag, byte[] content)
    {
        byte[] src = EncodeHeader(tag, content.Length);
        byte[] dst = new byte[src.Length + content.Length];
        Buffer.BlockCopy(src, 0, dst, 0, src.Length);
        Buffer.BlockCopy(content, 0, dst, src.Length, content.Length);
        return dst;
    }

    /// <summary>
    /// Stores the value and returns the index of its first nonzero byte, which EncodeHeader uses as
    /// the number of leading zero bytes to drop; on a little-endian host bytes[0] holds the most
    /// significant byte.
    /// </summary>
    private static int WriteLengthBytes(int value, byte[] bytes)
    {
        int num;
        if (BitConverter.IsLittleEndian)
        {
            bytes[3] = (byte)(value & 0xff);
            bytes[2] = (byte)((value & 0xff00) >> 8);
            bytes[1] = (byte)((value & 0xff0000) >> 0x10);
            bytes[0] = (byte)((value & ((long)0xff000000L)) >> 0x18);
        }
        else
        {
            bytes[0] = (byte)(value & 0xff);
            bytes[1] = (byte)((value & 0xff00) >> 8);
            bytes[2] = (byte)((value & 0xff0000) >> 0x10);
            bytes[3] = (byte)((value & ((long)0xff000000L)) >> 0x18);
        }
        for (num = 0; num < 4; num++)
        {
            if (bytes[num] != 0)
            {
                return num;
            }
        }
        return 0;
    }
}
