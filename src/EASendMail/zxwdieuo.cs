/*
 * Builds DER-style tag-length-value encodings of a zxwdieur key, with EncodeTlv as the single
 * wrapper. EncodeTagLength writes the tag and length header, and GetLengthBytes supplies the
 * length bytes when the long form is needed. EncodeInteger wraps each key field, and
 * EncodePublicKey and EncodePrivateKey gather those into a zihecfdd-tagged element. zapdidoe and
 * zapdidof nest those inside further elements together with the algorithm identifier built from
 * the fixed byte arrays. The three static arrays are set once in the static constructor and are
 * only copied from afterwards.
 */
namespace EASendMail
{
    using System;
    using System.Collections.Generic;

    internal class zxwdieuo
    {
        /// <summary>
        /// These are pre-encoded byte sequences that are copied verbatim. zhsyvapn leads both the
        /// private-key element and the zapdidof wrapper, while zhsyvapo followed by zhsyvapp forms
        /// the content of EncodeAlgorithmIdentifier.
        /// </summary>
        public static readonly byte[] zhsyvapn;
        public static readonly byte[] zhsyvapo;
        public static readonly byte[] zhsyvapp;

        public static byte[] zapdidoc(zxwdieur key)
        {
            return EncodePrivateKey(key);
        }

        public static byte[] zapdidod(zxwdieur key)
        {
            return EncodePublicKey(key);
        }

        public static byte[] zapdidoe(zxwdieur key)
        {
            byte[] algorithm = EncodeAlgorithmIdentifier();
            byte[] publicKey = EncodePublicKey(key);
            // The public-key encoding gets one zero byte in front before being tagged zihecfcz, so
            // the tagged content is one byte longer than publicKey.
            byte[] bitString = new byte[publicKey.Length + 1];
            bitString[0] = 0;
            Buffer.BlockCopy(publicKey, 0, bitString, 1, publicKey.Length);
            byte[] subjectKey = EncodeTlv(zxwdieup.zihecfcz, bitString);
            byte[] info = new byte[algorithm.Length + subjectKey.Length];
            int index = 0;
            Buffer.BlockCopy(algorithm, 0, info, index, algorithm.Length);
            index += algorithm.Length;
            Buffer.BlockCopy(subjectKey, 0, info, index, subjectKey.Length);
            return EncodeTlv(zxwdieup.zihecfdd, info);
        }

        public static byte[] zapdidof(zxwdieur key)
        {
            // The private-key encoding is wrapped once more in a zihecfda element. It is then
            // placed after zhsyvapn and the algorithm identifier inside the outer zihecfdd
            // element.
            byte[] value = EncodePrivateKey(key);
            byte[] ret = EncodeTlv(zxwdieup.zihecfda, value);
            byte[] dataSetOID = EncodeAlgorithmIdentifier();
            byte[] attributes = new byte[(zhsyvapn.Length + dataSetOID.Length) + ret.Length];
            int index = 0;
            Buffer.BlockCopy(zhsyvapn, 0, attributes, index, zhsyvapn.Length);
            index += zhsyvapn.Length;
            Buffer.BlockCopy(dataSetOID, 0, attributes, index, dataSetOID.Length);
            index += dataSetOID.Length;
            Buffer.BlockCopy(ret, 0, attributes, index, ret.Length);
            return EncodeTlv(zxwdieup.zihecfdd, attributes);
        }

        private static byte[] EncodeAlgorithmIdentifier()
        {
            byte[] ret = new byte[zhsyvapo.Length + zhsyvapp.Length];
            int index = 0;
            Buffer.BlockCopy(zhsyvapo, 0, ret, index, zhsyvapo.Length);
            index += zhsyvapo.Length;
            Buffer.BlockCopy(zhsyvapp, 0, ret, index, zhsyvapp.Length);
            return EncodeTlv(zxwdieup.zihecfdd, ret);
        }

        private static byte[] EncodePublicKey(zxwdieur key)
        {
            // Only the first two key fields are used, zvnvthxf then zvnvthxg. These are the same
            // two that follow zhsyvapn in EncodePrivateKey.
            byte[] issuer_name = EncodeInteger(zxwdieup.zihecfcy, key.zvnvthxf, true);
            byte[] serial = EncodeInteger(zxwdieup.zihecfcy, key.zvnvthxg, true);
            byte[] item = new byte[issuer_name.Length + serial.Length];
            int index = 0;
            Buffer.BlockCopy(issuer_name, 0, item, index, issuer_name.Length);
            index += issuer_name.Length;
            Buffer.BlockCopy(serial, 0, item, index, serial.Length);
            return EncodeTlv(zxwdieup.zihecfdd, item);
        }

        private static byte[] EncodePrivateKey(zxwdieur key)
        {
            int bytesLen = 0;
            List<byte[]> items = new List<byte[]>();
            // Order matters: zhsyvapn comes first, then the eight fields zvnvthxf to zvnvthxm in
            // sequence. The total length is summed beforehand so that one buffer of exact size
            // holds the concatenation.
            items.Add(zhsyvapn);
            items.Add(EncodeInteger(zxwdieup.zihecfcy, key.zvnvthxf, true));
            items.Add(EncodeInteger(zxwdieup.zihecfcy, key.zvnvthxg, true));
            items.Add(EncodeInteger(zxwdieup.zihecfcy, key.zvnvthxh, true));
            items.Add(EncodeInteger(zxwdieup.zihecfcy, key.zvnvthxi, true));
            items.Add(EncodeInteger(zxwdieup.zihecfcy, key.zvnvthxj, true));
            items.Add(EncodeInteger(zxwdieup.zihecfcy, key.zvnvthxk, true));
            items.Add(EncodeInteger(zxwdieup.zihecfcy, key.zvnvthxl, true));
            items.Add(EncodeInteger(zxwdieup.zihecfcy, key.zvnvthxm, true));
            int m = 0;
            while (m < items.Count)
            {
                bytesLen += items[m].Length;
                m++;
            }
            byte[] attributes = new byte[bytesLen];
            int index = 0;
            for (int i = 0; i < items.Count; i++)
            {
                byte[] tempNode = items[i];
                Buffer.BlockCopy(tempNode, 0, attributes, index, tempNode.Length);
                index += tempNode.Length;
            }
            return EncodeTlv(zxwdieup.zihecfdd, attributes);
        }

        private static byte[] EncodeTagLength(zxwdieup tag, int length)
        {
            // Lengths below 128 use the short form, which is a single length byte after the tag.
            if (length < 128)
            {
                return new byte[] { (byte) tag, (byte) length };
            }
            byte[] lenBuf = new byte[4];
            // len counts the leading zero bytes in lenBuf, so 4 - len bytes are kept and 0x84 -
            // len equals 0x80 plus that count. For length 300, lenBuf is 00 00 01 2C and len is 2,
            // giving tag 82 01 2C, which is the four bytes that 6 - len gives.
            int len = GetLengthBytes(length, lenBuf);
            byte[] ret = new byte[6 - len];
            int index = 0;
            ret[index++] = (byte) tag;
            ret[index++] = (byte) (0x84 - len);
            for (int i = len; i < lenBuf.Length; i++)
            {
                ret[index++] = lenBuf[i];
            }
            return ret;
        }

        private static byte[] EncodeInteger(zxwdieup tag, byte[] value, bool ensurePositive)
        {
            // If the first byte has its top bit set, a zero byte is put in front so the two's
            // complement reading stays non-negative; for example 80 becomes 00 80. An empty value
            // is encoded unchanged.
            if ((ensurePositive && (value.Length != 0)) && (value[0] >= 0x80))
            {
                byte[] nonNegative = new byte[value.Length + 1];
                nonNegative[0] = 0;
                Buffer.BlockCopy(value, 0, nonNegative, 1, value.Length);
                return EncodeTlv(tag, nonNegative);
            }
            return EncodeTlv(tag, value);
        }

        private static byte[] EncodeTlv(zxwdieup tag, byte[] value)
        {
            byte[] tagLenValue = EncodeTagLength(tag, value.Length);
            byte[] total = new byte[tagLenValue.Length + value.Length];
            // Header and value are copied into separate regions of total, so the order of the two
            // copies does not matter.
            Buffer.BlockCopy(value, 0, total, tagLenValue.Length, value.Length);
            Buffer.BlockCopy(tagLenValue, 0, total, 0, tagLenValue.Length);
            return total;
        }

        private static int GetLengthBytes(int value, byte[] buffer)
        {
            if (BitConverter.IsLittleEndian)
            {
                buffer[3] = (byte) (value & 0xff);
                buffer[2] = (byte) ((value & 0xff00) >> 8);
                buffer[1] = (byte) ((value & 0xff0000) >> 0x10);
                buffer[0] = (byte) ((value & 0xff000000L) >> 0x18);
            }
            else
            {
                buffer[0] = (byte) (value & 0xff);
                buffer[1] = (byte) ((value & 0xff00) >> 8);
                buffer[2] = (byte) ((value & 0xff0000) >> 0x10);
                buffer[3] = (byte) ((value & 0xff000000L) >> 0x18);
            }
            // Returns the index of the first nonzero byte. EncodeTagLength only calls this for
            // lengths of 128 or more, so some byte is nonzero and the final return 0 is not
            // reached from there.
            int i = 0;
            while (i < 4)
            {
                if (buffer[i] != 0)
                {
                    return i;
                }
                i++;
            }
            return 0;
        }

        static zxwdieuo()
        {
            zhsyvapn = new byte[] { 2, 1, 0 };
            zhsyvapo = new byte[] { 6, 9, 0x2a, 0x86, 0x48, 0x86, 0xf7, 13, 1, 1, 1 };
            zhsyvapp = new byte[] { 5, 0 };
        }
    }
}
