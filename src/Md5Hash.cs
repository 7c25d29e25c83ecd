/*
 * Computes MD5 digests and HMAC-MD5 codes in managed code, returning either raw 16-byte arrays or
 * strings built by formatting each digest byte. HashBytes pads the input through AddPadding, then
 * runs 64 mixing steps per 64-byte block over four 32-bit registers, using RotateLeft and the two
 * static tables. HmacHash builds an inner and an outer keyed block and calls HashBytes twice. The
 * string wrappers turn null text into an empty string and encode it as UTF-8 before hashing. No
 * state is kept between calls.
 */
using System;
using System.Linq;
using System.Text;

internal class Md5Hash
{
    #region MD5 Hash

    /// <summary>
    /// Define the shift amounts per round
    /// </summary>
    private static readonly int[] ShiftAmounts = new int[] {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5,  9, 14, 20, 5,  9, 14, 20, 5,  9, 14, 20 ,5,  9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };

    /// <summary>
    /// Define the per-round additive constants
    /// </summary>
    private static readonly uint[] RoundConstants = new uint[] {
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee, 0xf57c0faf, 0x4787c62a,
            0xa8304613, 0xfd469501, 0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be,
            0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821, 0xf61e2562, 0xc040b340,
            0x265e5a51, 0xe9b6c7aa, 0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
            0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed, 0xa9e3e905, 0xfcefa3f8,
            0x676f02d9, 0x8d2a4c8a, 0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c,
            0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70, 0x289b7ec6, 0xeaa127fa,
            0xd4ef3085, 0x04881d05, 0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
            0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039, 0x655b59c3, 0x8f0ccc92,
            0xffeff47d, 0x85845dd1, 0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1,
            0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391
        };

    /// <summary>
    /// These four values start the registers a, b, c and d for every call to HashBytes.
    /// </summary>
    private const uint InitA = 0x67452301;

    private const uint InitB = 0xefcdab89;

    private const uint InitC = 0x98badcfe;

    private const uint InitD = 0x10325476;

    /// <summary>
    /// Calculates MD5 hash of a string.
    /// </summary>
    public static string HashString(string input)
    {
        // Null and empty input both end up hashed as zero bytes.
        if (string.IsNullOrEmpty(input))
        {
            input = string.Empty;
        }

        byte[] hash = HashBytes(Encoding.UTF8.GetBytes(input));
        StringBuilder sb = new StringBuilder();

        foreach (byte value in hash)
        {
            // Each of the 16 digest bytes is formatted with the string returned by
            // exxurir.zgmntffc, then appended in digest order.
            sb.Append(value.ToString(exxurir.zgmntffc(6699)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Calculates MD5 hash of a byte array
    /// </summary>
    public static byte[] HashBytes(byte[] input)
    {
        if (input == null)
        {
            input = new byte[0];
        }

        uint a = InitA;

        uint b = InitB;

        uint c = InitC;

        uint d = InitD;



        // The padded array's length is always a multiple of 64, so the loop below reads whole
        // blocks only.
        byte[] padded = AddPadding(input);

        // Process the message in successive 512-bit chunks

        //for each 512-bit chunk of padded message

        for (int offset = 0; offset < padded.Length; offset += 64)
        {

            //create a 16-entry 32-bit array that this whole chunk can be referenced as

            uint[] words = new uint[16];

            // Break chunk into sixteen 32-bit unsigned integers
            for (int i = 0; i < 16; i++)
            {

                // Bytes are assembled little-endian: the first byte of each group of four is the
                // lowest 8 bits of the word.
                words[i] = (uint)(padded[offset + i * 4] |

                    (padded[offset + i * 4 + 1] << 8) |

                    (padded[offset + i * 4 + 2] << 16) |

                    (padded[offset + i * 4 + 3] << 24));
            }



            // The register values from before this block are kept so they can be added back after
            // the 64 steps.
            uint savedA = a;

            uint savedB = b;

            uint savedC = c;

            uint savedD = d;



            // There are four groups of 16 steps, each with its own mixing function and word order.
            // For example, step 17 uses word (5*17+1)%16 = 6, step 33 uses word (3*33+5)%16 = 8,
            // and step 49 uses word (7*49)%16 = 7.
            for (int step = 0; step < 64; step++)
            {

                uint f;

                uint index;



                if (step < 16)
                {

                    f = (b & c) | ((~b) & d);

                    index = (uint)step;

                }
                else if (step < 32)
                {

                    f = (d & b) | ((~d) & c);

                    index = (uint)((5 * step + 1) % 16);

                }
                else if (step < 48)
                {

                    f = b ^ c ^ d;

                    index = (uint)((3 * step + 5) % 16);

                }
                else
                {

                    f = c ^ (b | (~d));

                    index = (uint)((7 * step) % 16);

                }



                // The registers rotate one place per step: the old d becomes the new a, and only b
                // gets the newly mixed value.
                uint temp = d;

                d = c;

                c = b;

                b += RotateLeft((a + f + RoundConstants[step] + words[index]), ShiftAmounts[step]);

                a = temp;

            }



            // Adding the saved values back chains each block's result into the next block.
            a += savedA;

            b += savedB;

            c += savedC;

            d += savedD;

        }



        byte[] result = new byte[16];

        // The digest is a, b, c, d in order, each taken as the four bytes BitConverter gives for
        // it.
        Buffer.BlockCopy(BitConverter.GetBytes(a), 0, result, 0, 4);

        Buffer.BlockCopy(BitConverter.GetBytes(b), 0, result, 4, 4);

        Buffer.BlockCopy(BitConverter.GetBytes(c), 0, result, 8, 4);

        Buffer.BlockCopy(BitConverter.GetBytes(d), 0, result, 12, 4);

        return result;
    }

    #endregion



    #region HMAC-MD5 Hash

    /// <summary>
    /// Calculates HMAC-MD5 hash with key in string
    /// </summary>
    public static string HmacHashString(string key, string message)
    {
        // A null key or message is treated as an empty string.
        byte[] keyBytes = Encoding.UTF8.GetBytes((key == null) ? string.Empty : key);

        byte[] messageBytes = Encoding.UTF8.GetBytes((message == null) ? string.Empty : message);

        byte[] hash = HmacHash(keyBytes, messageBytes);

        StringBuilder sb = new StringBuilder();

        foreach (byte value in hash)
        {
            sb.Append(value.ToString(exxurir.zgmntffc(6825)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Calculates HMAC-MD5 hash with key in byte
    /// </summary>
    public static string HmacHashBytesToString(byte[] key, byte[] message)
    {
        byte[] hash = HmacHash(key, message);

        StringBuilder sb = new StringBuilder();

        foreach (byte value in hash)
        {
            sb.Append(value.ToString(exxurir.zgmntffc(7661)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Calculates HMAC-MD5 hash
    /// </summary>
    public static byte[] HmacHash(byte[] key, byte[] message)
    {
        if (key == null)
        {
            key = new byte[0];
        }

        if (message == null)
        {
            message = new byte[0];
        }

        byte[] paddedKey = new byte[64];

        // A key longer than the 64-byte block is replaced by its 16-byte MD5 digest. Any key up to
        // 64 bytes is copied as is, and the rest of paddedKey stays zero.
        if (key.Length > 64)
        {
            key = HashBytes(key);
        }

        Buffer.BlockCopy(key, 0, paddedKey, 0, key.Length);

        byte[] outerPad = new byte[64];

        byte[] innerPad = new byte[64];

        for (int i = 0; i < 64; i++)
        {
            // The key is XORed with 0x5C for the outer pad and with 0x36 for the inner pad, as
            // HMAC defines.
            outerPad[i] = (byte)(paddedKey[i] ^ 0x5C);

            innerPad[i] = (byte)(paddedKey[i] ^ 0x36);
        }

        byte[] innerData = new byte[64 + message.Length];

        Buffer.BlockCopy(innerPad, 0, innerData, 0, 64);

        Buffer.BlockCopy(message, 0, innerData, 64, message.Length);



        // The inner hash covers the inner pad followed by the message. The outer hash then covers
        // the outer pad followed by that 16-byte inner digest.
        byte[] innerHash = HashBytes(innerData);

        byte[] outerData = new byte[64 + innerHash.Length];

        Buffer.BlockCopy(outerPad, 0, outerData, 0, 64);

        Buffer.BlockCopy(innerHash, 0, outerData, 64, innerHash.Length);

        return HashBytes(outerData);
    }



    #endregion



    #region Helper Methods

    /// <summary>
    /// Add padding to the byte array
    /// </summary>
    private static byte[] AddPadding(byte[] input)
    {
        long length = ((input == null) ? 0 : input.Length);

        // This gives 1 to 64 bytes, so the 0x80 marker always fits and the data ends 8 bytes short
        // of a block boundary. For example, length 0 gives padding 56 and a total of 64. Length 55
        // gives padding 1 and a total of 64. Length 56 gives padding 64 and a total of 128.
        long padding = (55 - length % 64 + 64) % 64 + 1;

        byte[] result = new byte[length + padding + 8];

        if (input != null)
        {
            Buffer.BlockCopy(input, 0, result, 0, input.Length);
        }

        result[length] = 128;

        // The last 8 bytes hold the input length in bits, written as the bytes BitConverter gives
        // for a ulong.
        Buffer.BlockCopy(BitConverter.GetBytes((ulong)(length * 8)), 0, result, (int)(result.Length - 8), 8);

        return result;
    }



    /// <summary>
    /// Bitwise left rotation
    /// </summary>
    private static uint RotateLeft(uint value, int count)
    {
        // The counts used here are always between 4 and 23, so neither shift reaches 32.
        return (value << count) | (value >> (32 - count));
    }

    #endregion



}
