/*
 * Serializes an RSA key object into nested tag-length-value byte structures. Each public method
 * builds from the inside out: EncodeValue pads and wraps each key field, EncodeTlv prefixes a
 * header made by EncodeHeader, and the joined parts are wrapped again. EncodeSubjectPublicKeyInfo
 * and EncodePrivateKeyInfo also add an algorithm identifier built from the static pre-encoded
 * fields, which the static constructor fills once.
 */
#nullable disable
namespace gytecpzp;

using System;
using System.Collections.Generic;


#nullable enable
internal class RsaKeyEncoder
{
  /// <summary>
  /// These are pre-encoded elements that already carry their own tag and length, so they are copied
  /// verbatim and never passed through EncodeTlv.
  /// </summary>
  public static readonly byte[] VersionZero;
  public static readonly byte[] RsaEncryptionOid;
  public static readonly byte[] NullValue;

  public static byte[] EncodeRsaPrivateKey(zpceytgy key) => RsaKeyEncoder.BuildRsaPrivateKey(key);

  public static byte[] EncodeRsaPublicKey(zpceytgy key) => RsaKeyEncoder.BuildRsaPublicKey(key);

  public static byte[] EncodeSubjectPublicKeyInfo(zpceytgy key)
  {
    byte[] algorithm = RsaKeyEncoder.EncodeAlgorithmIdentifier();
    byte[] publicKey = RsaKeyEncoder.BuildRsaPublicKey(key);
    // The public key goes behind a single zero byte before wrapping, so the wrapped content is one
    // byte longer than BuildRsaPublicKey's output.
    byte[] bits = new byte[publicKey.Length + 1];
    bits[0] = (byte) 0;
    Buffer.BlockCopy((Array) publicKey, 0, (Array) bits, 1, publicKey.Length);
    byte[] bitString = RsaKeyEncoder.EncodeTlv(zpceytgw.znlqdsxd, bits);
    byte[] content = new byte[algorithm.Length + bitString.Length];
    int offset = 0;
    Buffer.BlockCopy((Array) algorithm, 0, (Array) content, offset, algorithm.Length);
    offset += algorithm.Length;
    Buffer.BlockCopy((Array) bitString, 0, (Array) content, offset, bitString.Length);
    return RsaKeyEncoder.EncodeTlv(zpceytgw.znlqdsxh, content);
  }

  public static byte[] EncodePrivateKeyInfo(zpceytgy key)
  {
    byte[] algorithm = RsaKeyEncoder.EncodeAlgorithmIdentifier();
    byte[] privateKey = RsaKeyEncoder.BuildRsaPrivateKey(key);
    byte[] octetString = RsaKeyEncoder.EncodeTlv(zpceytgw.znlqdsxe, privateKey);
    // The content is VersionZero, then the algorithm identifier, then the private key structure
    // wrapped under its own tag.
    byte[] content = new byte[RsaKeyEncoder.VersionZero.Length + algorithm.Length + octetString.Length];
    int offset = 0;
    Buffer.BlockCopy((Array) RsaKeyEncoder.VersionZero, 0, (Array) content, offset, RsaKeyEncoder.VersionZero.Length);
    offset += RsaKeyEncoder.VersionZero.Length;
    Buffer.BlockCopy((Array) algorithm, 0, (Array) content, offset, algorithm.Length);
    offset += algorithm.Length;
    Buffer.BlockCopy((Array) octetString, 0, (Array) content, offset, octetString.Length);
    offset += octetString.Length;
    return RsaKeyEncoder.EncodeTlv(zpceytgw.znlqdsxh, content);
  }

  private static byte[] EncodeAlgorithmIdentifier()
  {
    // The identifier is RsaEncryptionOid followed by NullValue, wrapped together in one outer
    // structure.
    byte[] content = new byte[RsaKeyEncoder.RsaEncryptionOid.Length + RsaKeyEncoder.NullValue.Length];
    int offset = 0;
    Buffer.BlockCopy((Array) RsaKeyEncoder.RsaEncryptionOid, 0, (Array) content, offset, RsaKeyEncoder.RsaEncryptionOid.Length);
    offset += RsaKeyEncoder.RsaEncryptionOid.Length;
    Buffer.BlockCopy((Array) RsaKeyEncoder.NullValue, 0, (Array) content, offset, RsaKeyEncoder.NullValue.Length);
    return RsaKeyEncoder.EncodeTlv(zpceytgw.znlqdsxh, content);
  }

  private static byte[] BuildRsaPublicKey(zpceytgy key)
  {
    // The key fields are placed in the order zlhjyiys then zlhjyiyt, each padded by EncodeValue so
    // a high first bit gains a zero byte.
    byte[] modulus = RsaKeyEncoder.EncodeValue(zpceytgw.znlqdsxc, key.zlhjyiys, true);
    byte[] exponent = RsaKeyEncoder.EncodeValue(zpceytgw.znlqdsxc, key.zlhjyiyt, true);
    byte[] content = new byte[modulus.Length + exponent.Length];
    int offset = 0;
    Buffer.BlockCopy((Array) modulus, 0, (Array) content, 0, modulus.Length);
    offset += modulus.Length;
    Buffer.BlockCopy((Array) exponent, 0, (Array) content, offset, exponent.Length);
    return RsaKeyEncoder.EncodeTlv(zpceytgw.znlqdsxh, content);
  }

  private static byte[] BuildRsaPrivateKey(zpceytgy key)
  {
    List<byte[]> parts = new List<byte[]>();
    // VersionZero is added as is; the eight key fields follow in the fixed order zlhjyiys through
    // zlhjyiyz.
    parts.Add(RsaKeyEncoder.VersionZero);
    parts.Add(RsaKeyEncoder.EncodeValue(zpceytgw.znlqdsxc, key.zlhjyiys, true));
    parts.Add(RsaKeyEncoder.EncodeValue(zpceytgw.znlqdsxc, key.zlhjyiyt, true));
    parts.Add(RsaKeyEncoder.EncodeValue(zpceytgw.znlqdsxc, key.zlhjyiyu, true));
    parts.Add(RsaKeyEncoder.EncodeValue(zpceytgw.znlqdsxc, key.zlhjyiyv, true));
    parts.Add(RsaKeyEncoder.EncodeValue(zpceytgw.znlqdsxc, key.zlhjyiyw, true));
    parts.Add(RsaKeyEncoder.EncodeValue(zpceytgw.znlqdsxc, key.zlhjyiyx, true));
    parts.Add(RsaKeyEncoder.EncodeValue(zpceytgw.znlqdsxc, key.zlhjyiyy, true));
    parts.Add(RsaKeyEncoder.EncodeValue(zpceytgw.znlqdsxc, key.zlhjyiyz, true));
    // The sizes are summed first so the content buffer is allocated once and then filled in a
    // second pass.
    int total = 0;
    for (int i = 0; i < parts.Count; ++i)
      total += parts[i].Length;
    byte[] content = new byte[total];
    int offset = 0;
    for (int i = 0; i < parts.Count; ++i)
    {
      byte[] part = parts[i];
      Buffer.BlockCopy((Array) part, 0, (Array) content, offset, part.Length);
      offset += part.Length;
    }
    return RsaKeyEncoder.EncodeTlv(zpceytgw.znlqdsxh, content);
  }

  private static byte[] EncodeHeader(zpceytgw tag, int length)
  {
    // Short form: lengths under 128 fit in one byte, so 100 gives the two-byte header of tag and
    // 100.
    if (length < 128 /*0x80*/)
      return new byte[2]
      {
        (byte) tag,
        (byte) length
      };
    // Long form: for 300, the length bytes are 00 00 01 2C and first is 2, giving a 4-byte header
    // of tag, 130, 1, 44. Here 132 - first equals 0x80 plus the number of length bytes.
    byte[] lengthBytes = new byte[4];
    int first = RsaKeyEncoder.ToBytes(length, lengthBytes);
    byte[] header = new byte[6 - first];
    int offset = 0;
    header[offset++] = (byte) tag;
    header[offset++] = (byte) (132 - first);
    for (int i = first; i < lengthBytes.Length; ++i)
      header[offset++] = lengthBytes[i];
    return header;
  }

  private static byte[] EncodeValue(zpceytgw tag, byte[] data, bool padPositive)
  {
    // When the first byte is 0x80 or more, a zero byte is prepended. A 128-byte value starting C3
    // becomes 129 bytes, which is the odd length that DerIntegerReader strips back.
    if (padPositive && data.Length != 0 && data[0] >= (byte) 128 /*0x80*/)
    {
      byte[] padded = new byte[data.Length + 1];
      padded[0] = (byte) 0;
      Buffer.BlockCopy((Array) data, 0, (Array) padded, 1, data.Length);
      return RsaKeyEncoder.EncodeTlv(tag, padded);
    }
    return RsaKeyEncoder.EncodeTlv(tag, data);
  }

  private static byte[] EncodeTlv(zpceytgw tag, byte[] data)
  {
    // The header length depends on the data length, so the header is built before the result is
    // sized.
    byte[] header = RsaKeyEncoder.EncodeHeader(tag, data.Length);
    byte[] result = new byte[header.Length + data.Length];
    Buffer.BlockCopy((Array) header, 0, (Array) result, 0, header.Length);
    Buffer.BlockCopy((Array) data, 0, (Array) result, header.Length, data.Length);
    return result;
  }

  private static int ToBytes(int value, byte[] bytes)
  {
    if (BitConverter.IsLittleEndian)
    {
      bytes[3] = (byte) (value & (int) byte.MaxValue);
      bytes[2] = (byte) ((value & 65280) >> 8);
      bytes[1] = (byte) ((value & 16711680 /*0xFF0000*/) >> 16 /*0x10*/);
      bytes[0] = (byte) ((value & 4278190080L /*0xFF000000*/) >> 24);
    }
    else
    {
      bytes[0] = (byte) (value & (int) byte.MaxValue);
      bytes[1] = (byte) ((value & 65280) >> 8);
      bytes[2] = (byte) ((value & 16711680 /*0xFF0000*/) >> 16 /*0x10*/);
      bytes[3] = (byte) ((value & 4278190080L /*0xFF000000*/) >> 24);
    }
    // Returns the index of the first nonzero byte, so 4 minus it is the number of significant
    // length bytes. All zeros return 0, but EncodeHeader never passes such lengths because they
    // take the short form.
    for (int index = 0; index < 4; ++index)
    {
      if (bytes[index] != (byte) 0)
        return index;
    }
    return 0;
  }

  /// <summary>
  /// Runs once before first use; the arrays it builds are shared by every call and copied into each
  /// output.
  /// </summary>
  static RsaKeyEncoder()
  {
    RsaKeyEncoder.VersionZero = new byte[3]{ (byte) 2, (byte) 1, (byte) 0 };
    RsaKeyEncoder.RsaEncryptionOid = new byte[11]
    {
      (byte) 6,
      (byte) 9,
      (byte) 42,
      (byte) 134,
      (byte) 72,
      (byte) 134,
      (byte) 247,
      (byte) 13,
      (byte) 1,
      (byte) 1,
      (byte) 1
    };
    RsaKeyEncoder.NullValue = new byte[2]{ (byte) 5, (byte) 0 };
  }
}
