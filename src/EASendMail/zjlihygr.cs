using System;
using System.Collections.Generic;

namespace EASendMail
{
    /// <summary>
    /// Helper class for asn.1 coding.
    /// </summary>
    internal class zjlihygr
    {
        /// <summary>
        /// Generate private key data
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static byte[] zxskkxnh(zjlihygu key)
        {
            return GetPrivateKey(key);
        }
        /// <summary>
        /// Generate public key data
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static byte[] zxskkxni(zjlihygu key)
        {
            return GetPublicKey(key);
        }

        /// <summary>
        /// Get RSA public key info data
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static byte[] zxskkxnj(zjlihygu key)
        {
            // Builds a SEQUENCE that holds the algorithm identifier followed by the key element.
            byte[] encAlgId = GetEncryptionAlgId();

            // Build RSAPublicKey sequence
            byte[] rsakeydata = GetPublicKey(key);
            // The extra leading zero byte holds the unused-bits count that goes before the key
            // bytes.
            byte[] keydata = new byte[rsakeydata.Length + 1];
            keydata[0] = 0;
            Buffer.BlockCopy(rsakeydata, 0, keydata, 1, rsakeydata.Length);
            byte[] keySeq = EncodeSequence(zjlihygs.zevumvks, keydata);

            // Build data
            byte[] data = new byte[encAlgId.Length + keySeq.Length];

            // Add encryption algid
            Buffer.BlockCopy(encAlgId, 0, data, 0, encAlgId.Length);

            // Add key sequence
            Buffer.BlockCopy(keySeq, 0, data, encAlgId.Length, keySeq.Length);

            // Get full structure
            byte[] ret = EncodeSequence(zjlihygs.zevumvkw, data);

            return ret;
        }

        /// <summary>
        /// Get RSA private key info data
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static byte[] zxskkxnk(zjlihygu key)
        {
            // Build encryption alg id
            byte[] encAlgId = GetEncryptionAlgId();

            // Build private key sequence

            byte[] keydata = GetPrivateKey(key);
            
            // The private key sequence is wrapped again using the zevumvkt tag, before it is
            // placed after the version and the algorithm identifier.
            byte[] keySeq = EncodeSequence(zjlihygs.zevumvkt, keydata);

            // Build data
            byte[] data = new byte[zloydyaq.Length + encAlgId.Length + keySeq.Length];

            int index = 0;

            // Add version
            Buffer.BlockCopy(zloydyaq, 0, data, index, zloydyaq.Length);
            index += zloydyaq.Length;
            
            // Add encryption algid
            Buffer.BlockCopy(encAlgId, 0, data, index, encAlgId.Length);
            index += encAlgId.Length;

            // Add key sequence
            Buffer.BlockCopy(keySeq, 0, data, index, keySeq.Length);
            index += keySeq.Length;

            // Get full structure
            byte[] ret = EncodeSequence(zjlihygs.zevumvkw, data);

            return ret;
        }

        /// <summary>
        /// Get encryption alg id
        /// </summary>
        /// <returns></returns>
        private static byte[] GetEncryptionAlgId()
        {
            int index;

            // Build oid
            byte[] algId = new byte[zloydyar.Length + zloydyas.Length];

            // Add OID
            Buffer.BlockCopy(zloydyar, 0, algId, 0, zloydyar.Length);
            index = zloydyar.Length;

            // Add NULL parameter
            Buffer.BlockCopy(zloydyas, 0, algId, index, zloydyas.Length);

            // Get the SEQ
            return EncodeSequence(zjlihygs.zevumvkw, algId);
        }
        /// <summary>
        /// Get RSA public key data
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static byte[] GetPublicKey(zjlihygu key)
        {
            // Modulus first and exponent second. The order of the two integers sets the structure,
            // so it must not be swapped.
            byte[] nSeq = EncodeInteger(zjlihygs.zevumvkr, key.znhfinds, true);

            // Encode the exponent
            byte[] eSeq = EncodeInteger(zjlihygs.zevumvkr, key.znhfindt, true);

            // Build RSAPublicKey sequence

            // Build data, calculate total size
            int dataLength = nSeq.Length + eSeq.Length;
            byte[] data = new byte[dataLength];

            int index = 0;

            // Add nSeq
            Buffer.BlockCopy(nSeq, 0, data, index, nSeq.Length);
            index += nSeq.Length;

            // Add eSeq
            Buffer.BlockCopy(eSeq, 0, data, index, eSeq.Length);

            // Generate sequence
            return EncodeSequence(zjlihygs.zevumvkw, data);
        }
        /// <summary>
        /// Get RSA private key data
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static byte[] GetPrivateKey(zjlihygu key)
        {
            // The elements go in a fixed order: version, then the key fields from znhfinds to
            // znhfindz. Changing the order changes the meaning of the output.
            List<byte[]> numbs = new List<byte[]>();

            // Add version
            numbs.Add(zloydyaq);
            
            // Convert each literal to SEQ encoded byte[]
            numbs.Add(EncodeInteger(zjlihygs.zevumvkr, key.znhfinds, true));
            numbs.Add(EncodeInteger(zjlihygs.zevumvkr, key.znhfindt, true));
            numbs.Add(EncodeInteger(zjlihygs.zevumvkr, key.znhfindu, true));
            numbs.Add(EncodeInteger(zjlihygs.zevumvkr, key.znhfindv, true));
            numbs.Add(EncodeInteger(zjlihygs.zevumvkr, key.znhfindw, true));
            numbs.Add(EncodeInteger(zjlihygs.zevumvkr, key.znhfindx, true));
            numbs.Add(EncodeInteger(zjlihygs.zevumvkr, key.znhfindy, true));
            numbs.Add(EncodeInteger(zjlihygs.zevumvkr, key.znhfindz, true));

            // Calc total length
            int dataLength = 0;
            for (int i = 0; i < numbs.Count; i++)
            {
                dataLength += numbs[i].Length;
            }

            // Build data
            byte[] data = new byte[dataLength];
            int index;
            index = 0;
            for (int i = 0; i < numbs.Count; i++)
            {
                Buffer.BlockCopy(numbs[i], 0, data, index, numbs[i].Length);
                index += numbs[i].Length;
            }

            // Generate and return SEQ
            return EncodeSequence(zjlihygs.zevumvkw, data);
        }
        /// <summary>
        /// Get data length data
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private static byte[] GetTagLength(zjlihygs tag, int length)
        {
            // Check input
            // If length of contents is less than 128 type 
            //and length are enough
            if (length < 128)
            {
                return new byte[] { (byte)tag, (byte)length };
            }
            
            // If length is 128 or bigger just make 
            //a space for 4+2 (4 for 4 bytes for length + 2 for type tag and length)
            byte[] resl = new byte[4];
            // resc is the number of leading zero bytes in the big-endian length. Only the bytes
            // after them are written.
            int resc = ToByteSequence(length, resl);

            // Output is the tag, one length-of-length byte, then 4 - resc length bytes. For
            // example, length 300 gives resl 00 00 01 2C and resc 2, so the output is tag, 0x82,
            // 0x01, 0x2C.
            byte[] ret = new byte[6 - resc];
            int ri = 0;

            // Add type
            ret[ri++] = (byte)tag;

            // Add length
            ret[ri++] = (byte)(0x84 - resc);
            
            for (int i = resc; i < resl.Length; i++)
            {
                ret[ri++] = resl[i];
            }

            return ret;
        }
        /// <summary>
        /// Encodes bytes in SEQ and its length.
        /// </summary>
        /// <param name="tag">TAG</param>
        /// <param name="data">Data arr</param>
        /// <param name="padHighBit">true to add a leading zero when the high bit is set</param>
        /// <returns></returns>
        private static byte[] EncodeInteger(zjlihygs tag, byte[] data, bool padHighBit)
        {
            // Check high bit
            if (padHighBit
                && data.Length > 0
                && data[0] >= 0x80)
            {
                byte[] bytes = new byte[data.Length + 1];
                bytes[0] = (byte)0;
                Buffer.BlockCopy(data, 0, bytes, 1, data.Length);

                return EncodeSequence(tag, bytes);
            }
            
            return EncodeSequence(tag, data);
        }
        /// <summary>
        /// Generate SEQ
        /// </summary>
        /// <param name="tag">SEQ Type</param>
        /// <param name="data">Data arr</param>
        /// <returns></returns>
        private static byte[] EncodeSequence(zjlihygs tag, byte[] data)
        {
            // Get the seq length value
            byte[] lseq = GetTagLength(tag, data.Length);

            // Calc total data length
            int length = data.Length + lseq.Length;

            // Add SEQ bytes for v
            byte[] res = new byte[length];

            // Copy length values
            Buffer.BlockCopy(lseq, 0, res, 0, lseq.Length);

            // Copy actual value
            Buffer.BlockCopy(data, 0, res, lseq.Length, data.Length);

            return res;
        }

        /// <summary>
        /// Convert int to byte sequence.
        /// Returns the index of the first byte != 0
        /// </summary>
        /// <param name="value"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private static int ToByteSequence(int value, byte[] bytes)
        {
            int i;

            // Both branches fill the buffer, but only the little-endian branch puts the most
            // significant byte first at bytes[0].
            if (BitConverter.IsLittleEndian)
            {
                bytes[3] = (byte)(value & 0xFF);
                bytes[2] = (byte)((value & 0xFF00) >> 8);
                bytes[0] = (byte)((value & 0xFF000000) >> 24);
                bytes[1] = (byte)((value & 0xFF0000) >> 16);
            }
            else
            {
                bytes[0] = (byte)(value & 0xFF);
                bytes[1] = (byte)((value & 0xFF00) >> 8);
                bytes[2] = (byte)((value & 0xFF0000) >> 16);
                bytes[3] = (byte)((value & 0xFF000000) >> 24);
            }

            // Returns how many leading bytes are zero. A value of 0 returns 0, so all four bytes
            // are written.
            for (i = 0; i < 4; i++)
            {
                if (bytes[i] != 0)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Get version
        /// </summary>
        public static readonly byte[] zloydyaq = new byte[] { 0x02, 0x01, 0x00 };

        /// <summary>
        /// Get enc alg id
        /// </summary>
        public static readonly byte[] zloydyar = new byte[] { (byte)0x06, (byte)0x09,
                                        (byte)0x2a, (byte)0x86, (byte)0x48, (byte)0x86,
                                        (byte)0xF7, (byte)0x0d, 0x01, 0x01, 0x01 };

        /// <summary>
        /// Get enc algId param
        /// </summary>
        public static readonly byte[] zloydyas = new byte[] { 0x05, 0x00 };
    }
}
