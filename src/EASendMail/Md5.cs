/*
 * Computes MD5 digests and a keyed MD5 (the HMAC construction) over bytes or UTF-8 text, with
 * lowercase-hex string wrappers. Md5HashV1 pads the input through AppendLength, then runs 64
 * mixing steps per 64-byte block using tables s and K and LeftRotate, starting from a state seeded
 * by A–D. The keyed variants hash an inner padded key plus text, then an outer padded key plus
 * that digest. Null inputs count as empty.
 */
using System;
using System.Text;

namespace EASendMail {
    internal class Md5 {
        /// <summary>
        /// Rotation amount for each of the 64 steps, indexed by step j; every value lies between 4
        /// and 23, so LeftRotate's shift by 32 - c stays in range.
        /// </summary>
        static readonly int[] s = new int[] {7,12,17,22,7,12,17,22,7,12,17,22,7,12,17,22,
                                      5,9,14,20,5,9,14,20,5,9,14,20,5,9,14,20,
                                      4,11,16,23,4,11,16,23,4,11,16,23,4,11,16,23,
                                      6,10,15,21,6,10,15,21,6,10,15,21,6,10,15,21};

        /// <summary>
        /// Additive constant for each of the 64 steps, indexed by step j alongside s.
        /// </summary>
        static readonly uint[] K = new uint[] {
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee,
            0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
            0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be,
            0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
            0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa,
            0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
            0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed,
            0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
            0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c,
            0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
            0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05,
            0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
            0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039,
            0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
            0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1,
            0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391};

        /// <summary>
        /// A through D seed the running state at the start of every hash and are only copied, never
        /// changed.
        /// </summary>
        const uint A = 0x67452301;

        const uint B = 0xefcdab89;

        const uint C = 0x98badcfe;

        const uint D = 0x10325476;

        /// <summary>
        /// Computes the MD5 digest of a string as lowercase hex text.
        /// </summary>
        /// <param name="inputString">input string</param>
        /// <returns></returns>
        public static string StringMd5V1(string inputString) {
            // A null string becomes empty, so it yields the digest of zero bytes; the 16 digest
            // bytes become 32 lowercase hex characters.
            inputString = inputString ?? string.Empty;
            byte[] byteData = Md5HashV1(Encoding.UTF8.GetBytes(inputString));
            StringBuilder builder = new StringBuilder();
            foreach (byte b in byteData) {
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();
        }

        public static byte[] Md5HashV1(byte[] inputArray) {
            inputArray = inputArray ?? new byte[0];

            uint a = A;
            uint b = B;
            uint c = C;
            uint d = D;

            // The padded message is a multiple of 64 bytes, so the loop below always reads whole
            // blocks.
            byte[] appendedMessage = AppendLength(inputArray);

            for (int i = 0; i < appendedMessage.Length; i += 64) {
                var w = new uint[16];
                for (int j = 0; j < 16; j++) {
                    w[j] = BitConverter.ToUInt32(appendedMessage, i + j * 4);
                }

                uint aa = a;
                uint bb = b;
                uint cc = c;
                uint dd = d;

                for (int j = 0; j < 64; j++) {
                    uint f;
                    uint g;

                    if (0 <= j && j <= 15) {
                        f = (b & c) | ((~b) & d);
                        g = (uint)j;
                    } else if (16 <= j && j <= 31) {
                        f = (d & b) | ((~d) & c);
                        // Each quarter walks the sixteen words in its own order; for example j =
                        // 16 gives 81 % 16 = 1, and j = 32 gives 101 % 16 = 5.
                        g = (uint)((5 * j + 1) % 16);
                    } else if (32 <= j && j <= 47) {
                        f = b ^ c ^ d;
                        g = (uint)((3 * j + 5) % 16);
                    } else {
                        f = c ^ (b | (~d));
                        g = (uint)((7 * j) % 16);
                    }

                    // Only b takes a freshly mixed value; the other registers shift one place, and
                    // the old d becomes a.
                    uint dTemp = d;
                    d = c;
                    c = b;
                    b = b + LeftRotate((a + f + K[j] + w[(int)g]), s[j]);
                    a = dTemp;
                }

                a += aa;
                b += bb;
                c += cc;
                d += dd;
            }

            byte[] md5 = new byte[16];
            // The digest is the four state words laid out as a, b, c, d, four bytes each.
            Buffer.BlockCopy(BitConverter.GetBytes(a), 0, md5, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(b), 0, md5, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(c), 0, md5, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(d), 0, md5, 12, 4);

            return md5;
        }

        public static string CramMd5V1(string key, string text) {
            Encoding encoding = Encoding.UTF8;
            string kText = key ?? string.Empty;
            byte[] keybytes = encoding.GetBytes(kText);

            string tText = text ?? string.Empty;
            byte[] textbytes = encoding.GetBytes(tText);

            // Both strings are UTF-8 encoded, and the 16-byte result is rendered as 32 lowercase
            // hex characters, as in CramMd5HexV1.
            byte[] result = CramMd5V1(keybytes, textbytes);

            StringBuilder builder = new StringBuilder();
            foreach (byte t in result) {
                builder.Append(t.ToString("x2"));
            }
            return builder.ToString();
        }

        public static string CramMd5HexV1(byte[] keybytes, byte[] textbytes) {
            byte[] result = CramMd5V1(keybytes, textbytes);

            StringBuilder builder = new StringBuilder();
            foreach (byte t in result) {
                builder.Append(t.ToString("x2"));
            }
            return builder.ToString();
        }

        public static byte[] CramMd5V1(byte[] keybytes, byte[] textbytes) {
            keybytes = keybytes ?? new byte[0];
            textbytes = textbytes ?? new byte[0];

            byte[] kopad = new byte[0x40];
            // Keys longer than 64 bytes are replaced by their 16-byte digest; shorter keys are
            // zero-filled to 64 bytes by the new kopad array.
            if (keybytes.Length > 0x40) {
                keybytes = Md5HashV1(keybytes);
            }
            Buffer.BlockCopy(keybytes, 0, kopad, 0, keybytes.Length);
            byte[] src = new byte[0x40];
            byte[] buffer3 = new byte[0x40];
            for (int i = 0; i < 0x40; i++) {
                // src is the key XORed with 0x36 and buffer3 the key XORed with 0x5c, the inner
                // and outer pads of HMAC.
                src[i] = (byte)(kopad[i] ^ 0x36);
                buffer3[i] = (byte)(kopad[i] ^ 0x5c);
            }

            // The inner hash covers src followed by the text; the outer hash below covers buffer3
            // followed by that 16-byte inner digest.
            byte[] buffer4 = new byte[0x40 + textbytes.Length];
            Buffer.BlockCopy(textbytes, 0, buffer4, 0x40, textbytes.Length);
            Buffer.BlockCopy(src, 0, buffer4, 0, 0x40);
            byte[] buffer5 = Md5HashV1(buffer4);
            byte[] buffer6 = new byte[0x40 + buffer5.Length];
            Buffer.BlockCopy(buffer5, 0, buffer6, 0x40, buffer5.Length);
            Buffer.BlockCopy(buffer3, 0, buffer6, 0, 0x40);
            byte[] bytes = Md5HashV1(buffer6);
            return bytes;
        }

        private static byte[] AppendLength(byte[] inputArray) {
            inputArray = inputArray ?? new byte[0];

            // Padding is 1 to 64 bytes (0x80 then zeros), enough to make length plus padding 56
            // mod 64. For example, length 0 gives 56 (one block), 55 gives 1, and 56 gives 64 (two
            // blocks).
            long padding = (55 - ((inputArray != null ? inputArray.Length : 0) % 64) + 64) % 64 + 1;

            byte[] resultArray = new byte[(int)((inputArray != null ? inputArray.Length : 0) + padding + 8)];

            if (inputArray != null) {
                Buffer.BlockCopy(inputArray, 0, resultArray, 0, inputArray.Length);
            }


            resultArray[(inputArray != null ? inputArray.Length : 0)] = 0x80;

            // The last 8 bytes hold the original length in bits; for example, a 3-byte input
            // stores 24.
            Buffer.BlockCopy(BitConverter.GetBytes((ulong)((long)(inputArray != null ? inputArray.Length : 0) * 8)), 0, resultArray, resultArray.Length - 8, 8);

            return resultArray;
        }

        static uint LeftRotate(uint x, int c) {
            return (x << c) | (x >> (32 - c));
        }
    }
}
