using System;
using System.Text;

internal class Md5Helper
{
    //
    // constants for MD5 computing
    // 
    const uint Md5InitA = 1732584193;
    const uint Md5InitB = 4023233417;
    const uint Md5InitC = 2562383102;
    const uint Md5InitD = 271733878;

    //
    // constants for MD5Transform routine.
    // 
    static readonly uint[] Md5SineTable = new uint[] {
                3614090360,
                3905402710,
                606105819,
                3250441966,
                4118548399,
                1200080426,
                2821735955,
                4249261313,
                1770035416,
                2336552879,
                4294925233,
                2304563134,
                1804603682,
                4254626195,
                2792965006,
                1236535329,
                4129170786,
                3225465664,
                643717713,
                3921069994,
                3593408605,
                38016083,
                3634488961,
                3889429448,
                568446438,
                3275163606,
                4107603335,
                1163531501,
                2850285829,
                4243563512,
                1735328473,
                2368359562,
                4294588738,
                2272392833,
                1839030562,
                4259657740,
                2763975236,
                1272893353,
                4139469664,
                3200236656,
                681279174,
                3936430074,
                3572445317,
                76029189,
                3654602809,
                3873151461,
                530742520,
                3299628645,
                4096336452,
                1126891415,
                2878612391,
                4237533241,
                1700485571,
                2399980690,
                4293915773,
                2240044497,
                1873313359,
                4264355552,
                2734768916,
                1309151649,
                4149444226,
                3174756917,
                718787259,
                3951481745};

    static readonly int[] Md5ShiftTable = new int[] {
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
        5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
        4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
        6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21};

    /// <summary>
    /// Convert string to MD5 hash in 32 chars.
    /// </summary>
    /// <param name="str">String value to be converted</param>
    /// <returns>32 chars presented MD5 hash</returns>
    public static String Md5Hex(String str)
    {
        // Null is treated as empty, so null and "" give the same digest.
        if (String.IsNullOrEmpty(str))
        {
            str = String.Empty;
        }

        byte[] hash = ComputeMd5(Encoding.UTF8.GetBytes(str));
        StringBuilder ret = new StringBuilder();

        foreach (byte b in hash)
        {
            // Two lowercase hex digits per byte give 32 characters for the 16-byte digest.
            ret.Append(b.ToString("x2"));
        }

        return ret.ToString();
    }

    /// <summary>
    /// The algorithm is taken from:
    /// RFC 1321: MD5 Message-Digest Algorithm
    /// http://www.ietf.org/rfc/rfc1321.txt
    /// </summary>
    public static byte[] ComputeMd5(byte[] input)
    {
        // A null input is hashed as an empty message instead of throwing.
        if (input == null)
        {
            input = new byte[0];
        }

        uint h0 = Md5InitA;
        uint h1 = Md5InitB;
        uint h2 = Md5InitC;
        uint h3 = Md5InitD;

        byte[] msg = PadMessage(input);

        // Padding makes the length a multiple of 64, so every block read here is complete.
        for (int pos = 0; pos < msg.Length; pos += 64)
        {
            uint[] m = new uint[16];
            for (int i = 0; i < 16; i++)
            {
                // Words are read little-endian, byte 0 lowest, as MD5 requires on any host.
                m[i] = (msg[pos + i * 4 + 0]) |
                       (uint)(msg[pos + i * 4 + 1]) << 8 |
                       (uint)(msg[pos + i * 4 + 2]) << 16 |
                       (uint)(msg[pos + i * 4 + 3]) << 24;
            }

            uint a = h0;
            uint b = h1;
            uint c = h2;
            uint d = h3;

            for (int i = 0; i < 64; i++)
            {
                uint w;
                int mod;

                // Each 16-step round uses its own mixing function and its own order of message
                // words.
                if (i < 16)
                {
                    w = ((b & c) | (~b & d));
                    mod = i;
                }
                else if (i < 32)
                {
                    w = ((d & b) | (~d & c));
                    mod = (5 * i + 1) % 16;
                }
                else if (i < 48)
                {
                    w = (b ^ c ^ d);
                    mod = (3 * i + 5) % 16;
                }
                else
                {
                    w = (c ^ (b | ~d));
                    mod = (7 * i) % 16;
                }

                // Unsigned arithmetic wraps modulo 2^32 by default in C#, which the digest relies
                // on; a checked context would throw here.
                w = ((a + w + Md5SineTable[i] + m[mod]));
                // Rotating a, b, c, d after each step is what makes all four registers take part;
                // reordering these assignments changes the digest.
                a = d;
                d = c;
                c = b;
                b = ((b + RotateLeft(w, Md5ShiftTable[i])));
            }

            h0 += a;
            h1 += b;
            h2 += c;
            h3 += d;
        }

        byte[] ret = new byte[16];
        // BitConverter uses host byte order, so this little-endian output holds only on
        // little-endian machines.
        Buffer.BlockCopy(BitConverter.GetBytes(h0), 0, ret, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(h1), 0, ret, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(h2), 0, ret, 8, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(h3), 0, ret, 12, 4);

        return ret;
    }

    /// <summary>
    /// HMAC_MD5 authenticates a message using HMAC_MD5 with a key
    /// Returns HMAC in 32 chars
    /// </summary>
    /// <param name="str">A secret key</param>
    /// <param name="skey">The string to be authenticated</param>
    /// <returns>The HMAC_MD5 in 32 chars</returns>   
    public static String HmacMd5Hex(String str, String skey)
    {
        if (String.IsNullOrEmpty(str))
        {
            str = String.Empty;
        }

        byte[] arrayK = Encoding.UTF8.GetBytes(str);

        if (String.IsNullOrEmpty(skey))
        {
            skey = String.Empty;
        }

        byte[] arrayDel = Encoding.UTF8.GetBytes(skey);

        byte[] hash = ComputeHmacMd5(arrayK, arrayDel);
        StringBuilder ret = new StringBuilder();

        foreach (byte b in hash)
        {
            ret.Append(b.ToString("x2"));
        }

        return ret.ToString();
    }

    /// <summary>
    /// The HMAC_MD5 functions calculates a Hashed Message Authentication Code (HMAC) using the MD5 hash function.
    /// </summary>
    /// <param name="arrayK">The key to use for the HMAC generation as a byte array</param>
    /// <param name="arrayKey">The data for which you want to generate the HMAC</param>
    /// <returns>Returns a 32-character hexadecimal string containing the calculated HMAC as produced by the MD5 hash algorithm.</returns>
    public static String HmacMd5HexFromBytes(byte[] arrayK, byte[] arrayKey)
    {
        byte[] hash = ComputeHmacMd5(arrayK, arrayKey);
        StringBuilder ret = new StringBuilder();

        foreach (byte b in hash)
        {
            ret.Append(b.ToString("x2"));
        }

        return ret.ToString();

    }

    /// <summary>
    /// The HMAC_MD5 functions calculates a Hashed Message Authentication Code (HMAC) using the MD5 hash function.
    /// </summary>
    /// <param name="arrayK">The key to use for the HMAC generation as a byte array</param>
    /// <param name="arrayKey">The data for which you want to generate the HMAC</param>
    /// <returns>Returns a 16 bytes array hash.</returns>
    public static byte[] ComputeHmacMd5(byte[] arrayK, byte[] arrayKey)
    {
        if (arrayK == null)
        {
            arrayK = new byte[0];
        }

        if (arrayKey == null)
        {
            arrayKey = new byte[0];
        }

        byte[] key = new byte[64];

        // Keys longer than one 64-byte block are first hashed down to 16 bytes so they fit the
        // block; shorter keys are zero-filled.
        if (arrayK.Length > 64)
        {
            arrayK = ComputeMd5(arrayK);
        }

        Buffer.BlockCopy(arrayK, 0, key, 0, arrayK.Length);

        byte[] k_ipad = new byte[64];
        byte[] k_opad = new byte[64];
        for (int i = 0; i < 64; i++)
        {
            // Inner and outer pads differ only in the XOR byte, giving two distinct keys from one.
            k_ipad[i] = (byte)(key[i] ^ 0x36);
            k_opad[i] = (byte)(key[i] ^ 0x5c);
        }

        byte[] arrayInt = new byte[64 + arrayKey.Length];
        byte[] beforeHash;

        Buffer.BlockCopy(k_ipad, 0, arrayInt, 0, 64);
        Buffer.BlockCopy(arrayKey, 0, arrayInt, 64, arrayKey.Length);

        // Inner hash covers pad key plus message; the outer hash then covers pad key plus this
        // 16-byte result.
        beforeHash = ComputeMd5(arrayInt);

        byte[] arrayHmac = new byte[64 + beforeHash.Length];
        Buffer.BlockCopy(k_opad, 0, arrayHmac, 0, 64);
        Buffer.BlockCopy(beforeHash, 0, arrayHmac, 64, beforeHash.Length);
        return ComputeMd5(arrayHmac);
    }

    //
    // Step 1 and 2 of MD5 algorithm.
    //
    private static byte[] PadMessage(byte[] input)
    {
        long inputLength = input != null ? input.Length : 0;
        // Pads so the length ends at 56 mod 64, leaving 8 bytes for the bit count; e.g. 10 bytes
        // gives 46 pad bytes, 10+46+8 = 64.
        long padLength = (56 - (inputLength % 64) + 64) % 64;
        // A length already at 56 mod 64 still needs the 0x80 marker byte, so a whole extra 64-byte
        // block is added.
        if (padLength == 0)
        {
            padLength = 64;
        }

        // allocate enough memory for input and padding
        byte[] output = new byte[inputLength + padLength + 8];
        if (input != null && inputLength > 0)
        {
            Buffer.BlockCopy(input, 0, output, 0, input.Length);
        }

        // add a single appended '1' bit at the end of the input.
        // This can be done by appending a byte with value 10000000b.
        output[inputLength] = 0x80;

        // NOTE: memory already zeroed out by system

        // append length in bits:
        Buffer.BlockCopy(BitConverter.GetBytes((UInt64)(inputLength * 8)), 0, output, output.Length - 8, 8);

        return output;
    }

    private static uint RotateLeft(uint x, int n)
    {
        // Callers pass shifts from 4 to 23, so neither shift count is 0 or 32.
        return ((x << n) | (x >> (32 - n)));
    }

}
