using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security;

namespace EASendMail
{
    /// <summary>
    /// Class ASNEncoder encodes RSA keys followed by ANS.1 encoding rule.
    /// </summary>
    internal class ASNEncoder
    {
        /// <summary>
        /// Object identifier of rsaEncryption
        /// </summary>
        public static readonly byte[] _AlgorithmIdentifier = new byte[] { 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 1 };

        /// <summary>
        /// Null data type
        /// </summary>
        public static readonly byte[] _NULL = new byte[] { 5, 0 };

        /// <summary>
        /// Version = 0
        /// </summary>
        public static readonly byte[] _Version = new byte[] { 2, 1, 0 };

        /// <summary>
        /// Encodes the RSA private key (PKCS#1).
        /// </summary>
        /// <param name="key">The key which will be encoded.</param>
        /// <returns>Encoded bytes of the key.</returns>
        public static byte[] GetRsaPrivateKey(RsaKeyInfo key)
        {
            return EncodeRsaPrivateKey(key);
        }

        /// <summary>
        /// Encodes the RSA public key (PKCS#1).
        /// </summary>
        /// <param name="key">The key which will be encoded.</param>
        /// <returns>Encoded bytes of the key.</returns>
        public static byte[] GetRsaPublicKey(RsaKeyInfo key)
        {
            return EncodeRsaPublicKey(key);
        }

        /// <summary>
        /// Encodes the subject public key info.
        /// </summary>
        /// <param name="key">The key which will be encoded.</param>
        /// <returns>Encoded bytes of the key.</returns>
        public static byte[] GetSubjectPublicKeyInfo(RsaKeyInfo key)
        {
            byte[] algorithm = EncodeAlgorithmIdentifier();

            byte[] publicKey = EncodeRsaPublicKey(key);
            // A BIT STRING needs an unused-bits count byte before its content.
            byte[] bitString = new byte[publicKey.Length + 1];
            // no unused bits
            bitString[0] = 0;
            System.Buffer.BlockCopy(publicKey, 0, bitString, 1, publicKey.Length);

            byte[] encodedBitString = EncodeValue(Asn1Tag.BitString, bitString);

            byte[] result = new byte[algorithm.Length + encodedBitString.Length];
            int current = 0;
            System.Buffer.BlockCopy(algorithm, 0, result, current, algorithm.Length);
            current += algorithm.Length;
            System.Buffer.BlockCopy(encodedBitString, 0, result, current, encodedBitString.Length);

            // SubjectPublicKeyInfo is SEQUENCE { AlgorithmIdentifier, BIT STRING wrapping the
            // PKCS#1 RSAPublicKey }.
            return EncodeValue(Asn1Tag.Sequence, result);
        }

        /// <summary>
        /// Encodes the private key info (PKCS#8).
        /// </summary>
        /// <param name="key">The key which will be encoded.</param>
        /// <returns>Encoded bytes of the key.</returns>
        public static byte[] GetPrivateKeyInfo(RsaKeyInfo key)
        {
            byte[] algorithm = EncodeAlgorithmIdentifier();

            byte[] privateKey = EncodeRsaPrivateKey(key);
            byte[] octetString = EncodeValue(Asn1Tag.OctetString, privateKey);

            byte[] result = new byte[_Version.Length + algorithm.Length + octetString.Length];
            int current = 0;
            System.Buffer.BlockCopy(_Version, 0, result, current, _Version.Length);
            current += _Version.Length;
            System.Buffer.BlockCopy(algorithm, 0, result, current, algorithm.Length);
            current += algorithm.Length;
            System.Buffer.BlockCopy(octetString, 0, result, current, octetString.Length);
            current += octetString.Length;

            // PrivateKeyInfo is SEQUENCE { version 0, AlgorithmIdentifier, OCTET STRING wrapping
            // the PKCS#1 RSAPrivateKey }.
            return EncodeValue(Asn1Tag.Sequence, result);
        }

        /// <summary>
        /// Encodes the algorithm identifier of rsaEncryption.
        /// </summary>
        /// <returns>Encoded bytes of the algorithm identifier.</returns>
        static byte[] EncodeAlgorithmIdentifier()
        {
            byte[] result = new byte[_AlgorithmIdentifier.Length + _NULL.Length];
            int current = 0;
            System.Buffer.BlockCopy(_AlgorithmIdentifier, 0, result, current, _AlgorithmIdentifier.Length);
            current += _AlgorithmIdentifier.Length;
            System.Buffer.BlockCopy(_NULL, 0, result, current, _NULL.Length);

            // The algorithm identifier is SEQUENCE { OID, NULL }; the NULL is written as an
            // explicit parameter field.
            return EncodeValue(Asn1Tag.Sequence, result);
        }

        /// <summary>
        /// Encodes the modulus and the exponent.
        /// </summary>
        /// <param name="key">The key which will be encoded.</param>
        /// <returns>Encoded bytes of the public key.</returns>
        static byte[] EncodeRsaPublicKey(RsaKeyInfo key)
        {
            byte[] modulus = EncodeToByte(Asn1Tag.Integer, key.Modulus, true);
            byte[] exponent = EncodeToByte(Asn1Tag.Integer, key.Exponent, true);

            byte[] result = new byte[modulus.Length + exponent.Length];
            int current = 0;
            System.Buffer.BlockCopy(modulus, 0, result, 0, modulus.Length);
            current += modulus.Length;
            System.Buffer.BlockCopy(exponent, 0, result, current, exponent.Length);

            return EncodeValue(Asn1Tag.Sequence, result);
        }

        /// <summary>
        /// Encodes the version and all components of the private key.
        /// </summary>
        /// <param name="key">The key which will be encoded.</param>
        /// <returns>Encoded bytes of the private key.</returns>
        static byte[] EncodeRsaPrivateKey(RsaKeyInfo key)
        {
            // These fields must stay in this order: version, n, e, d, p, q, dP, dQ, qInv.
            List<byte[]> items = new List<byte[]>();
            items.Add(_Version);
            // Every component is passed with bInteger true, so a value whose top bit is set is not
            // read as negative.
            items.Add(EncodeToByte(Asn1Tag.Integer, key.Modulus, true));
            items.Add(EncodeToByte(Asn1Tag.Integer, key.Exponent, true));
            items.Add(EncodeToByte(Asn1Tag.Integer, key.D, true));
            items.Add(EncodeToByte(Asn1Tag.Integer, key.P, true));
            items.Add(EncodeToByte(Asn1Tag.Integer, key.Q, true));
            items.Add(EncodeToByte(Asn1Tag.Integer, key.DP, true));
            items.Add(EncodeToByte(Asn1Tag.Integer, key.DQ, true));
            items.Add(EncodeToByte(Asn1Tag.Integer, key.InverseQ, true));

            int totlen = 0;
            int i;
            for (i = 0; i < items.Count; i++)
            {
                totlen += items[i].Length;
            }
            byte[] result = new byte[totlen];

            int current = 0;
            for (i = 0; i < items.Count; i++)
            {
                byte[] item = items[i];
                System.Buffer.BlockCopy(item, 0, result, current, item.Length);
                current += item.Length;
            }
            return EncodeValue(Asn1Tag.Sequence, result);
        }

        /// <summary>
        /// Encodes the tag and the length.
        /// </summary>
        /// <param name="t">The tag will be encoded.</param>
        /// <param name="iLength">The length will be encoded.</param>
        /// <returns>Encoded bytes of the tag and the length.</returns>
        static byte[] EncodeHeader(Asn1Tag t, int iLength)
        {
            // Lengths below 128 fit in a single short-form byte.
            if (iLength < 128)
            {
                return new byte[] { (byte)t, (byte)iLength };
            }

            byte[] tmp = new byte[4];
            // current is the index of the first non-zero byte, so 4 - current bytes carry the
            // length.
            int current = EncodeIntToByte(iLength, tmp);
            // For example, a length of 300 is 0x012C: current is 2, and the result is tag, 0x82,
            // 0x01, 0x2C, four bytes in all.
            byte[] result = new byte[6 - current];

            int m = 0;
            result[m++] = (byte)t;
            // 132 - current equals 0x80 plus the number of length bytes, which is the long-form
            // marker.
            result[m++] = (byte)(132 - current);

            for (int n = current; n < tmp.Length; n++)
            {
                result[m++] = tmp[n];
            }

            return result;
        }

        /// <summary>
        /// Encodes byte.
        /// </summary>
        /// <param name="asnType">Specifies ASN.1 type</param>
        /// <param name="str">The bytes will be encoded.</param>
        /// <param name="bInteger">If set true, a leading zero is added when the highest bit is set.</param>
        /// <returns>Encoded bytes of the str.</returns>
        static byte[] EncodeToByte(Asn1Tag asnType, byte[] str, bool bInteger)
        {
            // DER integers are two's complement, so a 0x00 byte is prepended when the top bit is
            // set; for example, 0x80 becomes 0x00 0x80.
            if (bInteger && str.Length != 0 && str[0] >= 128)
            {
                byte[] temp = new byte[str.Length + 1];
                temp[0] = 0;
                Buffer.BlockCopy(str, 0, temp, 1, str.Length);
                return EncodeValue(asnType, temp);
            }

            return EncodeValue(asnType, str);
        }

        /// <summary>
        /// Encodes the tag, the length and the content.
        /// </summary>
        /// <param name="t">The tag will be encoded.</param>
        /// <param name="str">The content will be attached.</param>
        /// <returns>Encoded bytes of the content.</returns>
        static byte[] EncodeValue(Asn1Tag t, byte[] str)
        {
            byte[] header = EncodeHeader(t, str.Length);

            byte[] result = new byte[header.Length + str.Length];
            Buffer.BlockCopy(header, 0, result, 0, header.Length);
            Buffer.BlockCopy(str, 0, result, header.Length, str.Length);

            return result;
        }

        /// <summary>
        /// Encodes int value into Byte.
        /// </summary>
        /// <param name="iInt">Int value will be saved into Byte.</param>
        /// <param name="str">Origin byte.</param>
        /// <returns>Index of the first byte which is not zero.</returns>
        static int EncodeIntToByte(int iInt, byte[] str)
        {
            if (BitConverter.IsLittleEndian)
            {
                // The bytes are written big-endian here so that EncodeHeader can copy them
                // directly as DER length bytes.
                str[3] = (byte)((iInt & 0x000000FF));
                str[2] = (byte)((iInt & 0x0000FF00) >> 8);
                str[1] = (byte)((iInt & 0x00FF0000) >> 16);
                str[0] = (byte)((iInt & 0xFF000000L) >> 24);
            }
            else
            {
                str[0] = (byte)((iInt & 0x000000FF));
                str[1] = (byte)((iInt & 0x0000FF00) >> 8);
                str[2] = (byte)((iInt & 0x00FF0000) >> 16);
                str[3] = (byte)((iInt & 0xFF000000L) >> 24);
            }

            int nLimit = 0;

            // nLimit stays 0 for an input of 0, but that case is never reached, because
            // EncodeHeader only calls this for lengths of at least 128.
            for (int n = 0; n < 4; n++)
            {
                if (str[n] != 0)
                {
                    nLimit = n;
                    break;
                }
            }

            return nLimit;
        }
    }
}
