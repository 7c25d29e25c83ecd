/*
 * Reads and writes the DER encoding of RSA keys. ASN1Reader walks a buffer tag by tag and steps
 * into SEQUENCE, OCTET STRING and BIT STRING contents. It collects the bytes of each INTEGER in
 * order, so the integers of a nested key come out as a flat list. ASN1Writer builds the PKCS#1,
 * PKCS#8 and SubjectPublicKeyInfo forms bottom-up: it encodes the parts, concatenates them, and
 * Encode wraps them with a tag and a length. The writer uses the same containers the reader steps
 * into.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace EASendMail
{
    /// <summary>
    /// Reads the INTEGER values of a DER-encoded key.
    /// </summary>
    internal
    class ASN1Reader {
        /// <summary>
        /// Set only while Parse runs, and ReadLength reads from it, so ReadLength must not be
        /// called outside Parse.
        /// </summary>
        private
        Stream _stream;

        /// <summary>
        /// Holds the big-endian bytes of each INTEGER in document order. For a PKCS#8 buffer the
        /// outer and inner version fields are collected too, ahead of the modulus.
        /// </summary>
        public
        List<byte[]> Integers = new List<byte[]>();

        /// <summary>
        /// Collects up to maxCount INTEGER values, descending into
        /// SEQUENCE, OCTET STRING and BIT STRING containers.
        /// </summary>
        public
        void Parse(byte[] buffer, int maxCount) {
            Integers.Clear();
            bool trimLeadingZero = true;

            try
            {
                // The finally block below closes this stream and resets the field even when
                // reading throws.
                _stream = new MemoryStream(buffer);

                int count = 0;
                // maxCount limits INTEGERs only, because containers and skipped elements do not
                // count. For example, maxCount 2 on a SubjectPublicKeyInfo stops after the modulus
                // and exponent.
                while (count < maxCount && _stream.Position < _stream.Length)
                {
                    int type = _stream.ReadByte();
                    int length = ReadLength();

                    // For OCTET STRING and SEQUENCE the content is not skipped. The loop goes on
                    // at their first inner byte, which flattens nesting without recursion.
                    if (type == 0x04)
                    {
                        continue;
                    }

                    if (type == 0x30)
                    {
                        continue;
                    }

                    if (type == 0x03)
                    {
                        // skip the unused-bits byte of the bit string
                        _stream.Seek(1, SeekOrigin.Current);
                        continue;
                    }

                    // Any other tag, such as the OID and NULL in an AlgorithmIdentifier, is
                    // stepped over by its length. NULL has length 0, so the position does not
                    // move.
                    if (type != 0x02)
                    {
                        _stream.Seek(length, SeekOrigin.Current);
                    }
                    else
                    {
                        byte[] value = new byte[length];
                        _stream.Read(value, 0, value.Length);

                        int size = length;
                        // With trimming on, an odd-length INTEGER that starts with 0x00 loses that
                        // byte. A 257-byte modulus (00 then 256 bytes) comes back as 256 bytes, an
                        // exponent 01 00 01 stays 3 bytes, and a version 00 becomes an empty
                        // array.
                        if (trimLeadingZero)
                        {
                            if (size % 2 != 0 && value[0] == 0)
                            {
                                size--;
                                byte[] source = value;
                                value = new byte[size];
                                Buffer.BlockCopy(source, 1, value, 0, value.Length);
                            }
                        }

                        Integers.Add(value);
                        count++;
                    }
                }
            }
            finally
            {
                if (_stream != null)
                {
                    _stream.Close();
                    _stream = null;
                }
            }
        }

        private
        int ReadLength() {
            // In the short form, a first byte below 0x80 is the length itself, so 0x2A gives 42.
            int length = _stream.ReadByte();
            if ((length & 0x80) == 0)
            {
                return length;
            }

            // In the long form, the low seven bits count the length bytes that follow, and these
            // are right-aligned into 4 bytes. For 82 01 2C, size is 2, bytes becomes
            // {00,00,01,2C}, and a little-endian host returns 300.
            int size = length & 0x7f;
            byte[] bytes = new byte[4];
            _stream.Read(bytes, 4 - size, size);
            length = ToInt32(bytes);
            return length;
        }

        private
        int ToInt32(byte[] bytes) {
            if (BitConverter.IsLittleEndian)
            {
                return bytes[3] + (bytes[2] << 8) + (bytes[1] << 16) + (bytes[0] << 24);
            }

            return bytes[0] + (bytes[1] << 8) + (bytes[2] << 16) + (bytes[3] << 24);
        }
    }

    /// <summary>
    /// Writes RSA keys as DER structures.
    /// </summary>
    internal
    class ASN1Writer {
        /// <summary>
        /// This is DER INTEGER 0, used as the version field of both PrivateKeyInfo and
        /// RSAPrivateKey.
        /// </summary>
        public static readonly
        byte[] Version = { 0x02, 0x01, 0x00 };

        /// <summary>
        /// Holds the complete tag-length-value bytes of the algorithm identifier, copied as-is into
        /// the AlgorithmIdentifier.
        /// </summary>
        public static readonly
        byte[] RsaEncryptionOid = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

        public static readonly
        byte[] NullValue = { 0x05, 0x00 };

        /// <summary>
        /// PKCS#1 RSAPrivateKey.
        /// </summary>
        public static
        byte[] EncodePrivateKey(RsaKeyParameters key) {
            return EncodeRsaPrivateKey(key);
        }

        /// <summary>
        /// PKCS#1 RSAPublicKey.
        /// </summary>
        public static
        byte[] EncodePublicKey(RsaKeyParameters key) {
            return EncodeRsaPublicKey(key);
        }

        /// <summary>
        /// X.509 SubjectPublicKeyInfo.
        /// </summary>
        public static
        byte[] EncodeSubjectPublicKeyInfo(RsaKeyParameters key) {
            byte[] algorithm = EncodeAlgorithmIdentifier();
            byte[] publicKey = EncodeRsaPublicKey(key);

            // The content of a BIT STRING starts with its count of unused bits, here 0. Parse
            // skips this byte when it meets tag 0x03.
            byte[] bitString = new byte[publicKey.Length + 1];
            bitString[0] = 0;
            Buffer.BlockCopy(publicKey, 0, bitString, 1, publicKey.Length);
            byte[] encodedBitString = Encode(ASN1Type.BitString, bitString);

            byte[] content = new byte[algorithm.Length + encodedBitString.Length];
            int offset = 0;
            Buffer.BlockCopy(algorithm, 0, content, offset, algorithm.Length);
            offset += algorithm.Length;
            Buffer.BlockCopy(encodedBitString, 0, content, offset, encodedBitString.Length);

            return Encode(ASN1Type.Sequence, content);
        }

        /// <summary>
        /// PKCS#8 PrivateKeyInfo.
        /// </summary>
        public static
        byte[] EncodePrivateKeyInfo(RsaKeyParameters key) {
            // Builds SEQUENCE { version 0, AlgorithmIdentifier, OCTET STRING holding the PKCS#1
            // private key }.
            byte[] algorithm = EncodeAlgorithmIdentifier();
            byte[] privateKey = EncodeRsaPrivateKey(key);
            byte[] octetString = Encode(ASN1Type.OctetString, privateKey);

            byte[] content = new byte[Version.Length + algorithm.Length + octetString.Length];
            int offset = 0;
            Buffer.BlockCopy(Version, 0, content, offset, Version.Length);
            offset += Version.Length;
            Buffer.BlockCopy(algorithm, 0, content, offset, algorithm.Length);
            offset += algorithm.Length;
            Buffer.BlockCopy(octetString, 0, content, offset, octetString.Length);
            offset += octetString.Length;

            return Encode(ASN1Type.Sequence, content);
        }

        private static
        byte[] EncodeAlgorithmIdentifier() {
            byte[] content = new byte[RsaEncryptionOid.Length + NullValue.Length];
            int offset = 0;
            Buffer.BlockCopy(RsaEncryptionOid, 0, content, offset, RsaEncryptionOid.Length);
            offset += RsaEncryptionOid.Length;
            Buffer.BlockCopy(NullValue, 0, content, offset, NullValue.Length);

            return Encode(ASN1Type.Sequence, content);
        }

        private static
        byte[] EncodeRsaPublicKey(RsaKeyParameters key) {
            // Both fields are marked positive, so a value whose first byte has the high bit set
            // gets a zero pad.
            byte[] modulus = EncodeValue(ASN1Type.Integer, key.Modulus, true);
            byte[] exponent = EncodeValue(ASN1Type.Integer, key.Exponent, true);

            byte[] content = new byte[modulus.Length + exponent.Length];
            int offset = 0;
            Buffer.BlockCopy(modulus, 0, content, 0, modulus.Length);
            offset += modulus.Length;
            Buffer.BlockCopy(exponent, 0, content, offset, exponent.Length);

            return Encode(ASN1Type.Sequence, content);
        }

        private static
        byte[] EncodeRsaPrivateKey(RsaKeyParameters key) {
            // Parts are added in RSAPrivateKey order, and a reader such as Parse gets them back by
            // position only.
            List<byte[]> parts = new List<byte[]>();
            parts.Add(Version);
            parts.Add(EncodeValue(ASN1Type.Integer, key.Modulus, true));
            parts.Add(EncodeValue(ASN1Type.Integer, key.Exponent, true));
            parts.Add(EncodeValue(ASN1Type.Integer, key.D, true));
            parts.Add(EncodeValue(ASN1Type.Integer, key.P, true));
            parts.Add(EncodeValue(ASN1Type.Integer, key.Q, true));
            parts.Add(EncodeValue(ASN1Type.Integer, key.DP, true));
            parts.Add(EncodeValue(ASN1Type.Integer, key.DQ, true));
            parts.Add(EncodeValue(ASN1Type.Integer, key.InverseQ, true));

            // The lengths are summed first, so the content array is allocated once and each part
            // is copied at its running offset.
            int total = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                total += parts[i].Length;
            }

            byte[] content = new byte[total];
            int offset = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                byte[] part = parts[i];
                Buffer.BlockCopy(part, 0, content, offset, part.Length);
                offset += part.Length;
            }

            return Encode(ASN1Type.Sequence, content);
        }

        /// <summary>
        /// Writes the type and the length field.
        /// </summary>
        private static
        byte[] EncodeHeader(ASN1Type type, int length) {
            // Lengths below 128 use the one-byte short form, so 5 gives {type, 0x05}.
            if (length < 128)
            {
                return new byte[] { (byte)type, (byte)length };
            }

            byte[] lengthBytes = new byte[4];
            // start is the number of leading zero bytes in the 4-byte length, so 4 - start length
            // bytes follow the marker byte.
            int start = GetLengthBytes(length, lengthBytes);

            // For length 300 (0x012C), lengthBytes is {00,00,01,2C} and start is 2. The header is
            // then 4 bytes: {type, 0x82, 0x01, 0x2C}, where 0x84 - start is 0x80 plus the byte
            // count.
            byte[] header = new byte[6 - start];
            int offset = 0;
            header[offset++] = (byte)type;
            header[offset++] = (byte)(0x84 - start);
            for (int i = start; i < lengthBytes.Length; i++)
            {
                header[offset++] = lengthBytes[i];
            }

            return header;
        }

        /// <summary>
        /// Encodes a value; a positive value whose high bit is set gets a leading zero byte.
        /// </summary>
        private static
        byte[] EncodeValue(ASN1Type type, byte[] value, bool positive) {
            if (positive)
            {
                // DER INTEGER is two's complement, so a first byte of 0x80 or more would read as
                // negative. One zero byte in front keeps it positive, so C3 ... becomes 00 C3 ....
                // An empty value is not padded.
                if (value.Length != 0 && value[0] >= 0x80)
                {
                    byte[] padded = new byte[value.Length + 1];
                    padded[0] = 0;
                    Buffer.BlockCopy(value, 0, padded, 1, value.Length);
                    return Encode(type, padded);
                }
            }

            return Encode(type, value);
        }

        private static
        byte[] Encode(ASN1Type type, byte[] content) {
            byte[] header = EncodeHeader(type, content.Length);
            byte[] result = new byte[header.Length + content.Length];
            Buffer.BlockCopy(header, 0, result, 0, header.Length);
            Buffer.BlockCopy(content, 0, result, header.Length, content.Length);
            return result;
        }

        /// <summary>
        /// Fills buffer with the bytes of value and returns the index of the first non-zero byte.
        /// </summary>
        private static
        int GetLengthBytes(int value, byte[] buffer) {
            if (BitConverter.IsLittleEndian)
            {
                buffer[3] = (byte)(value & 0xff);
                buffer[2] = (byte)((value & 0xff00) >> 8);
                buffer[1] = (byte)((value & 0xff0000) >> 16);
                buffer[0] = (byte)((value & 0xff000000L) >> 24);
            }
            else
            {
                buffer[0] = (byte)(value & 0xff);
                buffer[1] = (byte)((value & 0xff00) >> 8);
                buffer[2] = (byte)((value & 0xff0000) >> 16);
                buffer[3] = (byte)((value & 0xff000000L) >> 24);
            }

            // Only lengths of 128 or more reach this method from EncodeHeader, so its length is
            // never all zero there.
            for (int i = 0; i < 4; i++)
            {
                if (buffer[i] != 0)
                {
                    return i;
                }
            }

            return 0;
        }
    }
}
