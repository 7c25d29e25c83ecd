/*
 * Builds DER encodings of RSA keys: the PKCS#1 RSAPublicKey and RSAPrivateKey sequences, and the
 * X.509 SubjectPublicKeyInfo and PKCS#8 PrivateKeyInfo wrappers around them. EncodeValue encodes
 * each value, and CreateObject wraps it by prefixing the bytes that GetLengthByteArray returns for
 * a type and content length. Wrappers then concatenate elements that are already encoded and wrap
 * the result as a SEQUENCE. The methods keep no state and only read the static prefix arrays.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Authentication;

namespace EASendMail
{
    internal partial class RSAKeyEncoder
    {
        /// <summary>
        /// A complete encoded INTEGER with value 0 (tag 2, length 1, content 0), used as the
        /// version in both private key layouts.
        /// </summary>
        public static readonly byte[] Version = new byte[] { 2, 1, 0 };
        /// <summary>
        /// Stored already encoded, with tag and length included, so it is copied into the algorithm
        /// sequence as it is.
        /// </summary>
        public static readonly byte[] RsaObjectIdentifier = new byte[] { 6, (byte)0x09, (byte)0x2A, (byte)0x86, (byte)0x48, (byte)0x86, (byte)0xF7, (byte)0x0d, (byte)0x01, (byte)0x01, (byte)0x01 };
        public static readonly byte[] NullParameter = new byte[] { 5, 0 };

        public static byte[] EncodePrivateKey(RSAKeyParameters key)
        {
            return GetPrivateKeyBytes(key);
        }
        public static byte[] EncodePublicKey(RSAKeyParameters key)
        {
            return GetPublicKeyBytes(key);
        }

        /// <summary>
        /// Produces SEQUENCE { algorithm, BIT STRING { 0x00, RSAPublicKey } }.
        /// </summary>
        public static byte[] EncodePublicKeyInfo(RSAKeyParameters key)
        {
            byte[] algorithm = GetAlgorithmIdentifier();

            byte[] publicKey = GetPublicKeyBytes(key);

            byte[] bitString = new byte[publicKey.Length + 1];
            // The leading byte is the BIT STRING unused-bits count, which is zero because the key
            // is whole bytes; BerReader skips this byte when it reads the key back.
            bitString[0] = 0x00;
            Buffer.BlockCopy(publicKey, 0, bitString, 1, publicKey.Length);

            byte[] encodedKey = CreateObject(SignType.BitString, bitString);

            byte[] buf = new byte[algorithm.Length + encodedKey.Length];

            int offset = 0;
            Buffer.BlockCopy(algorithm, 0, buf, offset, algorithm.Length);
            offset += algorithm.Length;
            Buffer.BlockCopy(encodedKey, 0, buf, offset, encodedKey.Length);

            return CreateObject(SignType.Sequence, buf);
        }

        /// <summary>
        /// Produces SEQUENCE { version 0, algorithm, OCTET STRING { RSAPrivateKey } }.
        /// </summary>
        public static byte[] EncodePrivateKeyInfo(RSAKeyParameters key)
        {
            byte[] algorithm = GetAlgorithmIdentifier();

            byte[] privateKey = GetPrivateKeyBytes(key);

            byte[] encodedKey = CreateObject(SignType.OctetString, privateKey);

            byte[] buf = new byte[Version.Length + algorithm.Length + encodedKey.Length];

            int offset = 0;
            Buffer.BlockCopy(Version, 0, buf, offset, Version.Length);
            offset += Version.Length;
            Buffer.BlockCopy(algorithm, 0, buf, offset, algorithm.Length);
            offset += algorithm.Length;
            Buffer.BlockCopy(encodedKey, 0, buf, offset, encodedKey.Length);
            offset += encodedKey.Length;

            return CreateObject(SignType.Sequence, buf);
        }

        /// <summary>
        /// The algorithm identifier is a SEQUENCE holding the encoded object identifier followed by
        /// a NULL parameter.
        /// </summary>
        private static byte[] GetAlgorithmIdentifier()
        {
            byte[] buf = new byte[RsaObjectIdentifier.Length + NullParameter.Length];

            int offset = 0;
            Buffer.BlockCopy(RsaObjectIdentifier, 0, buf, offset, RsaObjectIdentifier.Length);
            offset += RsaObjectIdentifier.Length;
            Buffer.BlockCopy(NullParameter, 0, buf, offset, NullParameter.Length);

            return CreateObject(SignType.Sequence, buf);
        }

        private static byte[] GetPublicKeyBytes(RSAKeyParameters key)
        {
            byte[] modulus = EncodeValue(SignType.Integer, key.Modulus, true);

            byte[] exponent = EncodeValue(SignType.Integer, key.Exponent, true);

            byte[] buf = new byte[modulus.Length + exponent.Length];

            int offset = 0;
            Buffer.BlockCopy(modulus, 0, buf, 0, modulus.Length);
            offset += modulus.Length;
            Buffer.BlockCopy(exponent, 0, buf, offset, exponent.Length);

            return CreateObject(SignType.Sequence, buf);
        }

        /// <summary>
        /// The field order is fixed by PKCS#1, and readers such as BerReader also return the
        /// integers by position: version, modulus, public exponent, private exponent, the two
        /// primes, the two CRT exponents, then the coefficient.
        /// </summary>
        private static byte[] GetPrivateKeyBytes(RSAKeyParameters key)
        {
            List<byte[]> buffer = new List<byte[]>();

            buffer.Add(Version);
            buffer.Add(EncodeValue(SignType.Integer, key.Modulus, true));
            buffer.Add(EncodeValue(SignType.Integer, key.Exponent, true));
            buffer.Add(EncodeValue(SignType.Integer, key.D, true));
            buffer.Add(EncodeValue(SignType.Integer, key.P, true));
            buffer.Add(EncodeValue(SignType.Integer, key.Q, true));
            buffer.Add(EncodeValue(SignType.Integer, key.DP, true));
            buffer.Add(EncodeValue(SignType.Integer, key.DQ, true));
            buffer.Add(EncodeValue(SignType.Integer, key.InverseQ, true));

            // Works in two passes: the first sums the lengths to size the output, and the second
            // copies each element at a running offset.
            int count = 0;

            for (int i = 0; i < buffer.Count; i++)
            {
                count += buffer[i].Length;
            }

            byte[] fb = new byte[count];

            count = 0;

            for (int i = 0; i < buffer.Count; i++)
            {
                byte[] item = buffer[i];

                Buffer.BlockCopy(item, 0, fb, count, item.Length);

                count += item.Length;
            }

            return CreateObject(SignType.Sequence, fb);
        }

        private static byte[] EncodeValue(SignType type, byte[] value, bool positive)
        {
            if (positive)
            {
                // DER INTEGERs are two's complement, so unsigned key bytes whose top bit is set
                // get a leading 0x00. For example, a 256-byte modulus starting with 0xC3 becomes
                // 257 content bytes. An empty value is never padded.
                if (value.Length !=0 && value[0] >=128)
                {
                	byte[] temp = new byte[value.Length +1];

					temp[0] = 0x00;
					Buffer.BlockCopy(value, 0, temp, 1, value.Length);
					return CreateObject(type, temp);
                }
            }

            return CreateObject(type, value);
        }

        /// <summary>
        /// Content bytes are copied unchanged after the header, so callers must pass nested
        /// elements that are already fully encoded.
        /// </summary>
        private static byte[] CreateObject(SignType type, byte[] bytes)
        {
            byte[] L = GetLengthByteArray(type, bytes.Length);

            byte[] buf = new byte[L.Length + bytes.Length];

            Buffer.BlockCopy(L, 0, buf, 0, L.Length);

            Buffer.BlockCopy(bytes, 0, buf, L.Length, bytes.Length);
            
            return buf;
        }

        /// <summary>
        /// Writes value into the four-byte array in big-endian order on little-endian hosts and
        /// returns the index of the first nonzero byte. For example, 300 gives 00 00 01 2C and
        /// returns 2, and zero returns 0.
        /// </summary>
        private static int GetByteArray(int value, byte[] bytes)
        {
            if(BitConverter.IsLittleEndian)
            {
                bytes[3] = (byte)(value & 0xff);

                bytes[0] = (byte)((value & 0xff000000) >> 24);
                bytes[1] = (byte)((value & 0xff0000) >> 16);
                bytes[2] = (byte)((value & 0xff00) >> 8);

            }
            else
            {
                bytes[0] = (byte)(value & 0xff);

                bytes[1] = (byte)((value & 0xff00) >> 8);
                bytes[2] = (byte)((value & 0xff0000) >> 16);
                bytes[3] = (byte)((value & 0xff000000) >> 24);
            }
            for(int i=0;i<4;i++)
            {
                if (bytes[i] != 0x00)
                {
                    return i;
                }
            }

            return 0;
        }
    }
}
