/*
 * Builds ASN.1 encodings of a key held in a zdblabah: a bare public-key sequence, a bare
 * private-key sequence, and two wrappers that put an algorithm identifier from RsaEncryptionOid
 * and NullValue in front of those sequences. Each structure is built from the bottom up: values
 * are encoded with EncodeValue and joined into one array, then EncodeElement wraps that array with
 * a tag and length from EncodeTagAndLength. Tags come from zdblabaf and are cast to one byte.
 * Nothing is stored between calls, so the static methods can be called in any order.
 */
using System;
using System.Collections.Generic;

namespace EASendMail
{
    internal class Asn1RsaKeyWriter
    {
        /// <summary>
        /// This pre-encoded zero integer comes first in the private-key sequence and again in
        /// EncodePrivateKeyInfo.
        /// </summary>
        public static readonly byte[] IntegerZero = new byte[]{ 0x02, 0x01, 0x00 };
        public static readonly byte[] RsaEncryptionOid = new byte[]{ 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };
        public static readonly byte[] NullValue = new byte[]{ 0x05, 0x00 };

        public static byte[] EncodeRsaPrivateKey(zdblabah key)
        {
            return BuildRsaPrivateKey(key);
        }

        public static byte[] EncodeRsaPublicKey(zdblabah key)
        {
            return BuildRsaPublicKey(key);
        }

        public static byte[] EncodeSubjectPublicKeyInfo(zdblabah key)
        {
            byte[] algorithmId, publicKey, bitString, encodedBitString, content;
            int pos = 0;

            algorithmId = EncodeAlgorithmIdentifier();

            publicKey = BuildRsaPublicKey(key);

            // The public-key encoding is shifted one place right behind a 0x00 byte before it is
            // tagged with zdblabaf.znmsqweg, so the tagged content is one byte longer than the key
            // encoding.
            bitString = new byte[publicKey.Length + 1];
            bitString[0] = 0x00;
            Buffer.BlockCopy(publicKey, 0, bitString, 1, publicKey.Length);

            encodedBitString = EncodeElement(zdblabaf.znmsqweg, bitString);

            content = new byte[algorithmId.Length + encodedBitString.Length];

            Buffer.BlockCopy(algorithmId, 0, content, pos, algorithmId.Length);
            pos += algorithmId.Length;

            Buffer.BlockCopy(encodedBitString, 0, content, pos, encodedBitString.Length);

            return EncodeElement(zdblabaf.znmsqwek, content);
        }

        public static byte[] EncodePrivateKeyInfo(zdblabah key)
        {
            byte[] algorithmId, privateKey, octetString, content;
            int pos = 0;

            algorithmId = EncodeAlgorithmIdentifier();

            privateKey = BuildRsaPrivateKey(key);

            // The whole private-key sequence becomes the content of a zdblabaf.znmsqweh element,
            // which goes after the zero integer and the algorithm identifier.
            octetString = EncodeElement(zdblabaf.znmsqweh, privateKey);

            content = new byte[IntegerZero.Length + algorithmId.Length + octetString.Length];

            Buffer.BlockCopy(IntegerZero, 0, content, pos, IntegerZero.Length);
            pos += IntegerZero.Length;

            Buffer.BlockCopy(algorithmId, 0, content, pos, algorithmId.Length);
            pos += algorithmId.Length;

            Buffer.BlockCopy(octetString, 0, content, pos, octetString.Length);
            pos += octetString.Length;

            return EncodeElement(zdblabaf.znmsqwek, content);
        }

        private static byte[] EncodeAlgorithmIdentifier()
        {
            int pos = 0;

            byte[] content = new byte[RsaEncryptionOid.Length + NullValue.Length];

            Buffer.BlockCopy(RsaEncryptionOid, 0, content, pos, RsaEncryptionOid.Length);
            pos += RsaEncryptionOid.Length;

            Buffer.BlockCopy(NullValue, 0, content, pos, NullValue.Length);
            pos += NullValue.Length;

            return EncodeElement(zdblabaf.znmsqwek, content);
        }

        private static byte[] BuildRsaPublicKey(zdblabah key)
        {
            byte[] exponent, modulus, content;
            int pos = 0;

            // zhnosicj is written before zhnosick, and a reader that collects integers in order
            // gets them back in that order.
            modulus = EncodeValue(zdblabaf.znmsqwef, key.zhnosicj, true);

            exponent = EncodeValue(zdblabaf.znmsqwef, key.zhnosick, true);

            content = new byte[modulus.Length + exponent.Length];

            Buffer.BlockCopy(modulus, 0, content, pos, modulus.Length);

            pos += modulus.Length;

            Buffer.BlockCopy(exponent, 0, content, pos, exponent.Length);

            pos += exponent.Length;

            return EncodeElement(zdblabaf.znmsqwek, content);
        }

        private static byte[] BuildRsaPrivateKey(zdblabah key)
        {
            int length = 0, c, pos = 0;
			byte[] content;
            List<byte[]> items = new List<byte[]>();

            // The field order is fixed: the zero integer, then zhnosicj through zhnosicq in letter
            // order. Each value passes through EncodeValue with padding, so none reads back as
            // negative.
            items.Add(IntegerZero);

            items.Add(EncodeValue(zdblabaf.znmsqwef, key.zhnosicj, true));

            items.Add(EncodeValue(zdblabaf.znmsqwef, key.zhnosick, true));

            items.Add(EncodeValue(zdblabaf.znmsqwef, key.zhnosicl, true));

            items.Add(EncodeValue(zdblabaf.znmsqwef, key.zhnosicm, true));

            items.Add(EncodeValue(zdblabaf.znmsqwef, key.zhnosicn, true));

            items.Add(EncodeValue(zdblabaf.znmsqwef, key.zhnosico, true));

            items.Add(EncodeValue(zdblabaf.znmsqwef, key.zhnosicp, true));

            items.Add(EncodeValue(zdblabaf.znmsqwef, key.zhnosicq, true));

            // The first pass adds up the encoded lengths so content is allocated once at its exact
            // size. The second pass copies each item at the running offset.
            for (c = 0; c < items.Count; c++)
            {
                length += items[c].Length;
            }

            content = new byte[length];

            for (c = 0; c < items.Count; c++)
            {
                byte[] temp = items[c];

                Buffer.BlockCopy(temp, 0, content, pos, temp.Length);
                pos += temp.Length;
            }

            return EncodeElement(zdblabaf.znmsqwek, content);
        }

        private static byte[] EncodeTagAndLength(zdblabaf tag, int length)
        {
			byte[] result;
            int pos, index;

            // Lengths under 128 use the two-byte short form, so a length of 5 gives {tag, 0x05}.
            if (length < 128)
            {
                return new byte[] { (byte)tag, (byte)length };
            }

            byte[] lengthBytes = new byte[4];

            // lengthBytes gets the length most significant byte first, and first is the number of
            // leading zero bytes to drop. For 300 (0x012C) the bytes are {0,0,1,0x2C} and first is
            // 2, so the result is tag, 0x82, 0x01, 0x2C. Here 0x84 - first equals 0x80 plus the
            // number of length bytes kept.
            int first = GetFirstNonZeroIndex(length, lengthBytes);

            result = new byte[0x06 - first];

            pos = 0;
            result[pos++] = (byte)tag;
            result[pos++] = (byte)(0x84 - first);

            for (index = first; index < lengthBytes.Length; index++)
            {
                result[pos++] = lengthBytes[index];
            }

            return result;
        }

        private static byte[] EncodeValue(zdblabaf tag, byte[] data, bool padPositive)
        {
			byte[] padded;

			// Content whose first byte has the high bit set gets a 0x00 prefix, so a
			// two's-complement reader sees a positive number: {0x80} becomes {0x00, 0x80}. Empty
			// content is encoded unchanged.
			if (padPositive && data.Length != 0 && data[0] >= 128)
			{
                padded = new byte[data.Length + 1];
                padded[0] = 0x00;
                Buffer.BlockCopy(data, 0, padded, 1, data.Length);
				return EncodeElement(tag, padded);
			}

            return EncodeElement(tag, data);
		}

		/// <summary>
		/// Puts the header for data.Length in front of a copy of data. Every element in this class
		/// is wrapped here.
		/// </summary>
		private static byte[] EncodeElement(zdblabaf tag, byte[] data)
        {
            byte[] result;
            byte[] header = EncodeTagAndLength(tag, data.Length);

            result = new byte[header.Length + data.Length];

            Buffer.BlockCopy(header, 0, result, 0, header.Length);

            Buffer.BlockCopy(data, 0, result, header.Length, data.Length);

            return result;
        }

        private static int GetFirstNonZeroIndex(int value, byte[] bytes)
        {
            int index;

            // On little-endian hosts the bytes are stored most significant first, which is the
            // order the long-form length needs.
            if (BitConverter.IsLittleEndian)
            {
                bytes[3] = (byte)(value & 0xFF);
                bytes[2] = (byte)((value & 0x0000FF00) >> 8);
                bytes[1] = (byte)((value & 0x00FF0000) >> 16);
                bytes[0] = (byte)((value & 0xFF000000) >> 24);
            }
            else
            {
                bytes[0] = (byte)(value & 0xFF);
                bytes[1] = (byte)((value & 0x0000FF00) >> 8);
                bytes[2] = (byte)((value & 0x00FF0000) >> 16);
                bytes[3] = (byte)((value & 0xFF000000) >> 24);
            }

            // Only lengths of 128 or more reach this method, so a nonzero byte is always found and
            // the fallback 0 is never returned to EncodeTagAndLength.
            for (index = 0; index < 4; index++)
            {
                if (0 != bytes[index])
                    return index;
            }

            return 0;
        }

    }

}
