/*
 * Splits raw header bytes into name/value items, and reads and writes tag-length-value (TLV) data
 * for RSA keys. Asn1.GetHeaders cuts a byte range into lines, joins folded lines and passes each
 * one to TryGetHeader. Asn1TlvReader.Parse reads a TLV byte array through a private stream that it
 * shares with GetLength, goes into container tags and collects INTEGER contents into Data.
 * Asn1TlvWriter builds key structures from the inside out: each field is given a tag and length by
 * EncodeTagLengthValue and EncodeHeader, and the encoded parts are joined and wrapped in an outer
 * SEQUENCE.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EASendMail
{
    #region ASN
    internal sealed class Asn1
    {
        /// <summary>
        /// Returns every "name: value" line found in data[offset, offset+count). Lines end at LF,
        /// and reading stops at the first empty line. Bytes after the last LF are still parsed as a
        /// final line.
        /// </summary>
        public static HeaderCollection GetHeaders(byte[] data, int offset, int count)
        {
            HeaderCollection headers = new HeaderCollection();

            // start marks the first byte of the line being collected, and i scans forward from it.
            // Both stay inside the caller's range.
            int endset = offset + count;
            int start = offset;
            int i = offset;
            while (i < endset)
            {
                if (data[i++] != '\n')
                {
                    continue;
                }

                // A line whose next byte is a space or tab is a folded continuation. The scan goes
                // on without cutting, so the continuation stays in the same item.
                if (i < endset)
                {
                    // continue cascade header
                    if (data[i] == ' ' || data[i] == '\t')
                    {
                        continue;
                    }
                }

                // The slice includes the LF. It is passed to ByteArray.IsEmptyLine unchanged.
                ByteArray ba = new ByteArray(data, start, i - start);
                start = i;
                // start is set to endset so the step after the loop does not parse the rest of the
                // data as a header.
                if (ByteArray.IsEmptyLine(ba))
                {
                    // An empty line ends the header block
                    start = endset;
                    break;
                }

                HeaderItem item;
                if (TryGetHeader(ba, out item))
                {
                    headers.Add(item);
                }
            }

            // Cannot find LF ending, so it is the ending line
            if (start < endset)
            {
                HeaderItem item;
                if (TryGetHeader(new ByteArray(data, start, endset - start), out item))
                {
                    headers.Add(item);
                }
            }

            return headers;
        }

        /// <summary>
        /// Splits at the first colon only, so colons later in the line stay in the value. A line
        /// with no colon, or with only blanks before the colon, gives false and is dropped by
        /// GetHeaders.
        /// </summary>
        private static bool TryGetHeader(ByteArray ba, out HeaderItem item)
        {
            item = null;

            int indexOfColon = ba.IndexOf(':');
            if (indexOfColon == -1)
            {
                return false;
            }

            ByteArray header = ba.SubBytes(0, indexOfColon).Trim();
            ByteArray value = ba.SubBytes(indexOfColon + 1).Trim();

            if (header.Count == 0)
            {
                return false;
            }
            
            item = new HeaderItem(header.ToString(), value.ToString());
            return true;
        }
    }

    /// <summary>
    /// Flattens a TLV structure into the list of its INTEGER contents, in the order they appear.
    /// </summary>
    internal class Asn1TlvReader
    {
        /// <summary>
        /// Open only while Parse runs. GetLength reads from it, and the finally block closes it and
        /// sets it to null.
        /// </summary>
        private Stream m_stm;

        /// <summary>
        /// Cleared at the start of each Parse call, so it holds only the latest result.
        /// </summary>
        public List<byte[]> Data = new List<byte[]>();

        /// <summary>
        /// Reads TLV items until maxCount integers are collected or the stream ends. For SEQUENCE
        /// and OCTET STRING only the tag and length are consumed, so their children are read next
        /// as if they were top-level items.
        /// </summary>
        public void Parse(byte[] data, int maxCount)
        {
            Data.Clear();

            bool isEncrypted = true;
            try
            {
                m_stm = new MemoryStream(data);
                int count = 0;
                while (count < maxCount && m_stm.Position < m_stm.Length)
                {
                    // Each item is composed of three components: Tag-Length-Value(TLV). 
                    // The length part specifies the length of the value part in the data structure.
                    // We only need to return the value data to the caller.                
                    int tag = m_stm.ReadByte();
                    // Reading the length moves the stream to the start of the value. Each branch
                    // below must either consume the value or skip past it.
                    int actualLen = GetLength();

                    if (tag == 0x04)
                    {
                        // OCTET STRING, read its content
                        continue;
                    }

                    if (tag == 0x30)
                    {
                        // SEQUENCE, read its content
                        continue;
                    }

                    if (tag == 0x03)
                    {
                        // BIT STRING, skip the unused bits byte
                        m_stm.Seek(1, SeekOrigin.Current);
                        continue;
                    }

                    if (tag != 0x02)
                    {
                        // Seek to the end
                        m_stm.Seek(actualLen, SeekOrigin.Current);
                        continue;
                    }

                    byte[] lenBytes = new byte[actualLen];
                    m_stm.Read(lenBytes, 0, lenBytes.Length);
                    int len = actualLen;

                    // An odd-length value with a leading zero byte loses that byte. For example, a
                    // 129-byte value that starts with 0x00 becomes 128 bytes. A one-byte zero
                    // INTEGER, such as Asn1TlvWriter.Version, becomes an empty array. An
                    // even-length value keeps its leading zero.
                    if (isEncrypted && (len % 2 != 0))
                    {
                        if (lenBytes[0] == 0)
                        {
                            len--;
                            byte[] newLenBytes = lenBytes;
                            lenBytes = new byte[len];
                            Buffer.BlockCopy(newLenBytes, 1, lenBytes, 0, lenBytes.Length);
                        }
                    }

                    Data.Add(lenBytes);
                    count++;
                }
            }
            finally
            {
                if (null != m_stm)
                {
                    m_stm.Close();
                    m_stm = null;
                }                
            }
        }

        /// <summary>
        /// If the high bit of the first byte is clear, that byte is the length. If it is set, the
        /// low 7 bits give how many length bytes follow. Those bytes are read into the right end of
        /// a 4-byte buffer. For example, 0x82 0x01 0x00 fills the buffer as {0,0,1,0}, and on a
        /// little-endian host this becomes 256.
        /// </summary>
        private int GetLength()
        {
            int num = m_stm.ReadByte();
            if ((num & 0x80) == 0x00)
            {
                return num;
            }

            int bytesCount = num & 0x7F;
            byte[] cByte = new byte[4];
            m_stm.Read(cByte, 4 - bytesCount, bytesCount);
            num = ByteArrayToInt32(cByte);

            return num;
        }

        /// <summary>
        /// On a little-endian host, data[0] is the most significant byte, so the buffer is read in
        /// big-endian order.
        /// </summary>
        private int ByteArrayToInt32(byte[] data)
        {
            if (BitConverter.IsLittleEndian)
            {
                return data[3] + (data[2] << 8) + (data[1] << 16) + (data[0] << 24);
            }
            else
            {
                return data[0] + (data[1] << 8) + (data[2] << 16) + (data[3] << 24);
            }
        }
    }

    /// <summary>
    /// Builds DER byte arrays from RsaKeyParameters. Every public method returns a complete outer
    /// SEQUENCE.
    /// </summary>
    internal class Asn1TlvWriter
    {
        /// <summary>
        /// Complete encoded items (tag, length and content) that are copied unchanged into the
        /// output. Version is the leading INTEGER of both private-key structures.
        /// </summary>
        public static readonly byte[] Version = new byte[] { 0x02, 0x01, 0x00 };
        public static readonly byte[] DerOid = new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };
        public static readonly byte[] DerNull = new byte[] { 0x05, 0x00 };

        public static byte[] EncodePkcs1PrivateKey(RsaKeyParameters key)
        {
            return EncodeRsaPrivateKey(key);
        }

        public static byte[] EncodePkcs1PublicKey(RsaKeyParameters key)
        {
            return EncodeRsaPublicKey(key);
        }

        /// <summary>
        /// Output is a SEQUENCE of the algorithm identifier and a BIT STRING. The BIT STRING holds
        /// a zero unused-bits byte followed by the RSA public-key SEQUENCE.
        /// </summary>
        public static byte[] EncodePublicKeyInfo(RsaKeyParameters key)
        {
            byte[] algorithm = EncodeAlgorithmIdentifier();
            byte[] publicKey = EncodeRsaPublicKey(key);

            byte[] bits = new byte[publicKey.Length + 1];
            // no unused bits
            bits[0] = 0x00;
            Buffer.BlockCopy(publicKey, 0, bits, 1, publicKey.Length);
            byte[] bitString = EncodeTagLengthValue(Asn1Tag.BitString, bits);

            byte[] data = new byte[algorithm.Length + bitString.Length];
            int offset = 0;
            Buffer.BlockCopy(algorithm, 0, data, offset, algorithm.Length);
            offset += algorithm.Length;
            Buffer.BlockCopy(bitString, 0, data, offset, bitString.Length);

            return EncodeTagLengthValue(Asn1Tag.Sequence, data);
        }

        /// <summary>
        /// Output is a SEQUENCE of Version, the algorithm identifier and an OCTET STRING. The OCTET
        /// STRING wraps the full EncodeRsaPrivateKey output.
        /// </summary>
        public static byte[] EncodePrivateKeyInfo(RsaKeyParameters key)
        {
            byte[] algorithm = EncodeAlgorithmIdentifier();
            byte[] privateKey = EncodeRsaPrivateKey(key);
            byte[] octetString = EncodeTagLengthValue(Asn1Tag.OctetString, privateKey);

            byte[] data = new byte[Asn1TlvWriter.Version.Length + algorithm.Length + octetString.Length];
            int offset = 0;
            Buffer.BlockCopy(Asn1TlvWriter.Version, 0, data, offset, Asn1TlvWriter.Version.Length);
            offset += Asn1TlvWriter.Version.Length;
            Buffer.BlockCopy(algorithm, 0, data, offset, algorithm.Length);
            offset += algorithm.Length;
            Buffer.BlockCopy(octetString, 0, data, offset, octetString.Length);
            offset += octetString.Length;

            return EncodeTagLengthValue(Asn1Tag.Sequence, data);
        }

        /// <summary>
        /// Joins DerOid and DerNull and wraps the pair in a SEQUENCE.
        /// </summary>
        private static byte[] EncodeAlgorithmIdentifier()
        {
            byte[] aidIn = new byte[Asn1TlvWriter.DerOid.Length + Asn1TlvWriter.DerNull.Length];
            int offset = 0;
            Buffer.BlockCopy(Asn1TlvWriter.DerOid, 0, aidIn, offset, Asn1TlvWriter.DerOid.Length);
            offset += Asn1TlvWriter.DerOid.Length;
            Buffer.BlockCopy(Asn1TlvWriter.DerNull, 0, aidIn, offset, Asn1TlvWriter.DerNull.Length);
            return Asn1TlvWriter.EncodeTagLengthValue(Asn1Tag.Sequence, aidIn);
        }

        /// <summary>
        /// The modulus comes before the exponent. A reader that collects integers in order, such as
        /// Asn1TlvReader, depends on this order.
        /// </summary>
        private static byte[] EncodeRsaPublicKey(RsaKeyParameters key)
        {
            byte[] modulus = EncodeValue(Asn1Tag.Integer, key.Modulus, true);
            byte[] exponent = EncodeValue(Asn1Tag.Integer, key.Exponent, true);

            byte[] data = new byte[modulus.Length + exponent.Length];
            int offset = 0;
            Buffer.BlockCopy(modulus, 0, data, 0, modulus.Length);
            offset += modulus.Length;
            Buffer.BlockCopy(exponent, 0, data, offset, exponent.Length);

            return EncodeTagLengthValue(Asn1Tag.Sequence, data);
        }

        /// <summary>
        /// The order is fixed: Version, Modulus, Exponent, D, P, Q, DP, DQ, InverseQ. All items are
        /// measured first so the content buffer is allocated once before it is filled.
        /// </summary>
        private static byte[] EncodeRsaPrivateKey(RsaKeyParameters key)
        {
            List<byte[]> items = new List<byte[]>();
            items.Add(Asn1TlvWriter.Version);
            items.Add(EncodeValue(Asn1Tag.Integer, key.Modulus, true));
            items.Add(EncodeValue(Asn1Tag.Integer, key.Exponent, true));
            items.Add(EncodeValue(Asn1Tag.Integer, key.D, true));
            items.Add(EncodeValue(Asn1Tag.Integer, key.P, true));
            items.Add(EncodeValue(Asn1Tag.Integer, key.Q, true));
            items.Add(EncodeValue(Asn1Tag.Integer, key.DP, true));
            items.Add(EncodeValue(Asn1Tag.Integer, key.DQ, true));
            items.Add(EncodeValue(Asn1Tag.Integer, key.InverseQ, true));

            int length = 0;
            for (int i = 0; i < items.Count; i++)
            {
                length += items[i].Length;
            }

            byte[] data = new byte[length];
            int offset = 0;
            for (int i = 0; i < items.Count; i++)
            {
                byte[] item = items[i];
                Buffer.BlockCopy(item, 0, data, offset, item.Length);
                offset += item.Length;
            }

            return EncodeTagLengthValue(Asn1Tag.Sequence, data);
        }

        /// <summary>
        /// Lengths under 128 use a single length byte. Larger lengths use 0x80 plus the number of
        /// length bytes, followed by the length itself. For example, 300 (0x012C) fills temp as
        /// {0,0,0x01,0x2C}, so n is 2 and the result is tag, 0x82, 0x01, 0x2C.
        /// </summary>
        private static byte[] EncodeHeader(Asn1Tag tag, int length)
        {
            if (length < 128)
            {
                return new byte[] { (byte)tag, (byte)length };
            }

            byte[] temp = new byte[4];
            int n = Asn1TlvWriter.ConvertToByteArray(length, temp);
            // The array holds one tag byte, one count byte and 4 - n length bytes, which is 6 - n
            // bytes in total.
            byte[] ret = new byte[6 - n];
            int offset = 0;
            ret[offset++] = (byte)tag;
            ret[offset++] = (byte)(0x80 + 4 - n);
            for (int i = n; i < temp.Length; i++)
            {
                ret[offset++] = temp[i];
            }

            return ret;
        }

        /// <summary>
        /// When isInteger is true and the first byte has its high bit set, a 0x00 byte is added in
        /// front so the value reads as a positive integer. For example, a 256-byte modulus that
        /// starts with 0xC3 is encoded with 257 content bytes. An empty value is encoded unchanged.
        /// </summary>
        private static byte[] EncodeValue(Asn1Tag tag, byte[] value, bool isInteger)
        {
            if (isInteger)
            {
                if (value.Length != 0 && value[0] >= 128)
                {
                    byte[] output = new byte[value.Length + 1];
                    output[0] = 0x00;
                    Buffer.BlockCopy(value, 0, output, 1, value.Length);
                    return Asn1TlvWriter.EncodeTagLengthValue(tag, output);
                }
            }

            return Asn1TlvWriter.EncodeTagLengthValue(tag, value);
        }

        /// <summary>
        /// Every encoder in this class goes through this method, so every length is written by
        /// EncodeHeader.
        /// </summary>
        private static byte[] EncodeTagLengthValue(Asn1Tag tag, byte[] value)
        {
            byte[] header = Asn1TlvWriter.EncodeHeader(tag, value.Length);

            byte[] ret = new byte[header.Length + value.Length];
            Buffer.BlockCopy(header, 0, ret, 0, header.Length);
            Buffer.BlockCopy(value, 0, ret, header.Length, value.Length);

            return ret;
        }

        /// <summary>
        /// Writes value into data with the most significant byte first (on a little-endian host).
        /// Returns the index of the first non-zero byte, which EncodeHeader uses to drop leading
        /// zeros. EncodeHeader only calls this for lengths of at least 128, so the value is never
        /// zero there.
        /// </summary>
        private static int ConvertToByteArray(int value, byte[] data)
        {
            if (BitConverter.IsLittleEndian)
            {
                data[3] = (byte)((value & 0xff));
                data[2] = (byte)((value & 0xff00) >> 8);
                data[1] = (byte)((value & 0xff0000) >> 16);
                data[0] = (byte)((value & 0xff000000) >> 24);
            }
            else
            {
                data[0] = (byte)((value & 0xff));
                data[1] = (byte)((value & 0xff00) >> 8);
                data[2] = (byte)((value & 0xff0000) >> 16);
                data[3] = (byte)((value & 0xff000000) >> 24);
            }

            for (int i = 0; i < 4; i++)
            {
                if (data[i] != 0)
                {
                    return i;
                }
            }

            return 0;
        }
    }
    #endregion
}
