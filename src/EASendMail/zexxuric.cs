/*
 * Builds DER encodings of an RSA key held in a zexxurif: the bare private and public key
 * structures, a SubjectPublicKeyInfo and a PrivateKeyInfo. Every structure is built bottom-up.
 * EncodeInteger turns each key field into a complete element, and EncodeTlv prepends tag and
 * length from EncodeHeader. Parents concatenate finished children before being wrapped themselves,
 * since a parent's length is only known once its content exists.
 */
using System;
using System.Collections.Generic;

namespace EASendMail
{
    internal class zexxuric
    {
        /// <summary>
        /// These arrays are already complete encoded elements, so they are copied into output
        /// directly rather than passed through EncodeTlv. readonly fixes only the reference, so
        /// writing into them would change every later encoding.
        /// </summary>
        public static readonly byte[] zgmrolai = { 0x02, 0x01, 0x00 }; // version = 0
        public static readonly byte[] zgmrolaj = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }; // rsaEncryption
        public static readonly byte[] zgmrolak = { 0x05, 0x00 }; // NULL

        // RSAPrivateKey
        public static byte[] zgwgfxvc(zexxurif rsaKey)
        {
            return EncodePrivateKey(rsaKey);
        }

        // RSAPublicKey
        public static byte[] zgwgfxvd(zexxurif rsaKey)
        {
            return EncodePublicKey(rsaKey);
        }

        // SubjectPublicKeyInfo
        // algorithm
        // subjectPublicKey
        public static byte[] zgwgfxve(zexxurif rsaKey)
        {
            byte[] algorithm = EncodeAlgorithmIdentifier();
            byte[] publicKey = EncodePublicKey(rsaKey);

            // the content of a bit string starts with the number of unused bits
            byte[] bits = new byte[publicKey.Length + 1];
            bits[0] = 0;
            Buffer.BlockCopy(publicKey, 0, bits, 1, publicKey.Length);

            // The whole modulus-and-exponent element, behind its unused-bits prefix, becomes the
            // content of a zhkeyqjt element.
            byte[] bitString = EncodeTlv(zexxurid.zhkeyqjt, bits);

            // The algorithm element and the bit string are joined in that order, then wrapped as
            // one zhkeyqjx element.
            byte[] result = new byte[algorithm.Length + bitString.Length];
            int len = 0;

            Buffer.BlockCopy(algorithm, 0, result, len, algorithm.Length);
            len = len + algorithm.Length;

            Buffer.BlockCopy(bitString, 0, result, len, bitString.Length);

            return EncodeTlv(zexxurid.zhkeyqjx, result);
        }

        // PrivateKeyInfo
        // version
        // privateKeyAlgorithm
        // privateKey
        public static byte[] zgwgfxvf(zexxurif rsaKey)
        {
            byte[] algorithm = EncodeAlgorithmIdentifier();
            byte[] privateKey = EncodePrivateKey(rsaKey);
            // The complete private key element is nested again as the content of a zhkeyqju
            // element, so it appears with two headers in the output.
            byte[] octetString = EncodeTlv(zexxurid.zhkeyqju, privateKey);

            // Content order is version, algorithm identifier, wrapped key; len after the last copy
            // equals result.Length.
            byte[] result = new byte[zgmrolai.Length + algorithm.Length + octetString.Length];
            int len = 0;

            Buffer.BlockCopy(zgmrolai, 0, result, len, zgmrolai.Length);
            len = len + zgmrolai.Length;

            Buffer.BlockCopy(algorithm, 0, result, len, algorithm.Length);
            len = len + algorithm.Length;

            Buffer.BlockCopy(octetString, 0, result, len, octetString.Length);
            len = len + octetString.Length;

            return EncodeTlv(zexxurid.zhkeyqjx, result);
        }

        // AlgorithmIdentifier
        // algorithm
        // parameters
        private static byte[] EncodeAlgorithmIdentifier()
        {
            int len = 0;
            // The result is identical on every call, since it uses only the two constant arrays.
            byte[] data = new byte[zgmrolaj.Length + zgmrolak.Length];

            Buffer.BlockCopy(zgmrolaj, 0, data, len, zgmrolaj.Length);
            len = len + zgmrolaj.Length;

            Buffer.BlockCopy(zgmrolak, 0, data, len, zgmrolak.Length);

            return EncodeTlv(zexxurid.zhkeyqjx, data);
        }

        // modulus
        // publicExponent
        private static byte[] EncodePublicKey(zexxurif rsaKey)
        {
            // Modulus comes before exponent; both are kept non-negative by EncodeInteger.
            byte[] modulus = EncodeInteger(zexxurid.zhkeyqjs, rsaKey.zoyfcrjy, true);
            byte[] exponent = EncodeInteger(zexxurid.zhkeyqjs, rsaKey.zoyfcrjz, true);
            byte[] content = new byte[modulus.Length + exponent.Length];

            int len = 0;
            Buffer.BlockCopy(modulus, 0, content, 0, modulus.Length);
            len = len + modulus.Length;
            Buffer.BlockCopy(exponent, 0, content, len, exponent.Length);

            return EncodeTlv(zexxurid.zhkeyqjx, content);
        }

        // version
        // modulus
        // publicExponent
        // privateExponent
        // prime1
        // prime2
        // exponent1
        // exponent2
        // coefficient
        private static byte[] EncodePrivateKey(zexxurif rsaKey)
        {
            // The list order fixes the field order in the output; the first entry is the constant
            // version element.
            List<byte[]> items = new List<byte[]>();

            items.Add(zgmrolai);
            items.Add(EncodeInteger(zexxurid.zhkeyqjs, rsaKey.zoyfcrjy, true));
            items.Add(EncodeInteger(zexxurid.zhkeyqjs, rsaKey.zoyfcrjz, true));
            items.Add(EncodeInteger(zexxurid.zhkeyqjs, rsaKey.zoyfcrka, true));
            items.Add(EncodeInteger(zexxurid.zhkeyqjs, rsaKey.zoyfcrkb, true));
            items.Add(EncodeInteger(zexxurid.zhkeyqjs, rsaKey.zoyfcrkc, true));
            items.Add(EncodeInteger(zexxurid.zhkeyqjs, rsaKey.zoyfcrkd, true));
            items.Add(EncodeInteger(zexxurid.zhkeyqjs, rsaKey.zoyfcrke, true));
            items.Add(EncodeInteger(zexxurid.zhkeyqjs, rsaKey.zoyfcrkf, true));

            int size = 0;
            // Sizes are summed first so content is allocated once, then each element is copied at
            // its running offset.
            for (int i = 0; i < items.Count; i++)
            {
                size += items[i].Length;
            }

            byte[] content = new byte[size];
            int len = 0;
            byte[] tlv = null;

            for (int i = 0; i < items.Count; i++)
            {
                tlv = items[i];
                Buffer.BlockCopy(tlv, 0, content, len, tlv.Length);
                len += tlv.Length;
            }

            return EncodeTlv(zexxurid.zhkeyqjx, content);
        }

        // tag and length octets
        private static byte[] EncodeHeader(zexxurid tag, int length)
        {
            // Short form holds lengths up to 127 in the single octet after the tag.
            if (length < 128)
            {
                return new byte[] { (byte)tag, (byte)length };
            }

            int len = 0;
            int lenBytes = 0;
            byte[] result = null;
            byte[] lenBytesArray = new byte[4];

            // For length 300 (0x012C), ToOctets fills {00,00,01,2C} on a little-endian host and
            // returns 2. result then has 6 - 2 = 4 bytes: tag, 0x82, 01, 2C.
            lenBytes = ToOctets(length, lenBytesArray);
            result = new byte[6 - lenBytes];
            // The tag is cast to one byte, so only single-octet tags are emitted.
            result[len++] = (byte)tag;
            result[len++] = (byte)(0x84 - lenBytes); // long form: number of length octets

            for (int i = lenBytes; i < lenBytesArray.Length; ++i)
            {
                result[len++] = lenBytesArray[i];
            }

            return result;
        }

        private static byte[] EncodeInteger(zexxurid tag, byte[] data, bool unsigned)
        {
            if (unsigned)
            {
                // keep the value positive
                if (data.Length > 0 && data[0] >= 0x80)
                {
                    byte[] tmp = new byte[data.Length + 1];
                    tmp[0] = 0x00;
                    Buffer.BlockCopy(data, 0, tmp, 1, data.Length);

                    return EncodeTlv(tag, tmp);
                }
            }

            return EncodeTlv(tag, data);
        }

        private static byte[] EncodeTlv(zexxurid tag, byte[] data)
        {
            byte[] length = null;
            byte[] result = null;

            length = EncodeHeader(tag, data.Length);
            result = new byte[length.Length + data.Length];
            Buffer.BlockCopy(length, 0, result, 0, length.Length);
            Buffer.BlockCopy(data, 0, result, length.Length, data.Length);

            return result;
        }

        // converts an integer to an octet representation, returns the index of the first non-zero octet
        private static int ToOctets(int n, byte[] c)
        {
            // On a little-endian host c[0] receives the most significant byte; the other branch
            // writes the bytes in reverse.
            if (BitConverter.IsLittleEndian)
            {
                c[3] = (byte)(n & 0xff);
                c[2] = (byte)((n & 0x0000ff00) >> 8);
                c[1] = (byte)((n & 0x00ff0000) >> 16);
                c[0] = (byte)((n & 0xff000000L) >> 24);
            }
            else
            {
                c[0] = (byte)(n & 0xff);
                c[1] = (byte)((n & 0x0000ff00) >> 8);
                c[2] = (byte)((n & 0x00ff0000) >> 16);
                c[3] = (byte)((n & 0xff000000L) >> 24);
            }

            // Returns the first non-zero index, or 0 when n is zero. EncodeHeader calls this only
            // for lengths of 128 or more, so the zero case does not arise there.
            for (int i = 0; i < 4; ++i)
                if (c[i] != 0)
                    return i;
            return 0;
        }
    }
}
