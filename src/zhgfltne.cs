internal class ParseHelper
{
    /// <summary>
    /// Returns false and sets address to null when the text is not a valid IP address. No exception
    /// is thrown.
    /// </summary>
    public static bool TryParseIPAddress(string text, out System.Net.IPAddress address)
    {
        return System.Net.IPAddress.TryParse(text, out address);
    }
    public static bool TryParseInt(string text, out int value)
    {
        // Returns false and sets value to 0 for null text, non-numeric text, or a number outside
        // the int range.
        return int.TryParse(text, out value);
    }
}
internal class Md5Helper
{
    /// <summary>
    /// The four 32-bit starting state words of MD5. Every call to ComputeHash begins from these
    /// values.
    /// </summary>
    private const uint InitA = 1732584193u;
    private const uint InitB = 4023233417u;
    private const uint InitC = 2562383102u;
    private const uint InitD = 271733878u;

    /// <summary>
    /// Convert string to hex string with MD5
    /// </summary>
    /// <param name="input">Raw string</param>
    /// <returns>Hex string </returns>
    public static string HashToHex(string input)
    {
        // A null input hashes the same as an empty string. The text is encoded as UTF-8 before
        // hashing.
        input = string.IsNullOrEmpty(input) ? string.Empty : input;

        byte[] hash = ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
        var hexString = new System.Text.StringBuilder();

        foreach (byte b in hash)
        {
            // "x2" gives two lowercase hex digits per byte, so the 16-byte digest becomes 32
            // characters.
            hexString.Append(b.ToString("x2"));
        }

        return hexString.ToString();
    }

    /// <summary>
    /// Compute Hash
    /// </summary>
    /// <param name="input">Input text</param>
    /// <returns>Hash</returns>
    public static byte[] ComputeHash(byte[] input)
    {
        // Null input hashes the same as an empty array.
        input = input == null ? new byte[0] : input;

        // Initialize MD5 variables
        uint a = InitA;
        uint b = InitB;
        uint c = InitC;
        uint d = InitD;

        // Pad the message to make it a multiple of 512 bits
        byte[] padded = Pad(input);

        // Process the message in 512-bit chunks
        for (int offset = 0; offset < padded.Length; offset += 64)
        {
            uint[] words = new uint[16];

            // Break the chunk into 16 32-bit words
            for (int i = 0; i < 16; i++)
            {
                // Builds each word from four bytes in little-endian order, independent of host
                // byte order, as MD5 requires.
                words[i] = (uint)(padded[offset + i * 4] | (padded[offset + i * 4 + 1] << 8) |
                              (padded[offset + i * 4 + 2] << 16) | (padded[offset + i * 4 + 3] << 24));
            }

            // Initialize hash values for this chunk
            uint savedA = a;
            uint savedB = b;
            uint savedC = c;
            uint savedD = d;

            // MD5 compression function
            for (int step = 0; step < 64; step++)
            {
                uint f;
                int g;

                // Each group of 16 steps uses its own mixing function and its own order of message
                // words. g is always in 0..15.
                if (step < 16)
                {
                    f = (b & c) | (~b & d);
                    g = step;
                }
                else if (step < 32)
                {
                    f = (d & b) | (~d & c);
                    g = (5 * step + 1) % 16;
                }
                else if (step < 48)
                {
                    f = b ^ c ^ d;
                    g = (3 * step + 5) % 16;
                }
                else
                {
                    f = c ^ (b | ~d);
                    g = (7 * step) % 16;
                }

                // Rotates the four state words by one position each step. Only b takes the new
                // value.
                uint temp = d;
                d = c;
                c = b;
                b += RotateLeft(a + f + SineTable[step] + words[g], ShiftTable[step]);
                a = temp;
            }

            // Adds the state from before this chunk back in, so each 64-byte block builds on every
            // block before it.
            a += savedA;
            b += savedB;
            c += savedC;
            d += savedD;
        }

        // The digest is a, b, c, d in that order, 16 bytes in all. BitConverter supplies their
        // bytes in host order.
        var result = new byte[16];
        System.Buffer.BlockCopy(System.BitConverter.GetBytes(a), 0, result, 0, 4);
        System.Buffer.BlockCopy(System.BitConverter.GetBytes(b), 0, result, 4, 4);
        System.Buffer.BlockCopy(System.BitConverter.GetBytes(c), 0, result, 8, 4);
        System.Buffer.BlockCopy(System.BitConverter.GetBytes(d), 0, result, 12, 4);
        return result;
    }

    public static string HmacToHex(string key, string data)
    {
        // Null strings become empty before encoding, so a null key or message gives the same
        // result as an empty one.
        byte[] hash = ComputeHmac(
            System.Text.Encoding.UTF8.GetBytes(key == null? string.Empty : key),
            System.Text.Encoding.UTF8.GetBytes(data == null? string.Empty : data));

        var hexString = new System.Text.StringBuilder();
        foreach (byte b in hash)
        {
            hexString.Append(b.ToString("x2"));
        }

        return hexString.ToString();
    }

    /// <summary>
    /// Convert bytes to hex string with HMAC-MD5
    /// </summary>
    /// <param name="key">Key</param>
    /// <param name="data">Message</param>
    /// <returns>Hex string</returns>
    public static string HmacToHex(byte[] key, byte[] data)
    {
        byte[] hash = ComputeHmac(key, data);

        var hexString = new System.Text.StringBuilder();

        foreach (byte b in hash)
        {
            hexString.Append(b.ToString("x2"));
        }

        return hexString.ToString();
    }

    /// <summary>
    /// Compute HMAC-MD5
    /// </summary>
    /// <param name="key">Key</param>
    /// <param name="data">Message</param>
    /// <returns>Hash</returns>
    public static byte[] ComputeHmac(byte[] key, byte[] data)
    {
        // A null key or message is treated the same as an empty one.
        key = key == null ? new byte[0] : key;
        data = data == null ? new byte[0] : data;

        var keyBlock = new byte[64];
        byte[] innerPad, outerPad;

        // If key is longer than 64 bytes, reduce it by hashing
        if (key.Length > 64)
        {
            // Keys over 64 bytes are replaced by their 16-byte digest. Shorter keys stay as they
            // are and are zero-filled to 64 bytes in keyBlock.
            key = ComputeHash(key);
        }

        // Copy the key into a 64-byte block
        System.Buffer.BlockCopy(key, 0, keyBlock, 0, key.Length);

        // Create the inner and outer pads
        innerPad = new byte[64];
        outerPad = new byte[64];

        // The key block is XORed with the two fixed bytes, 0x36 for the inner pad and 0x5C for the
        // outer pad. These two values are what make this HMAC.
        for (int i = 0; i < 64; i++)
        {
            innerPad[i] = (byte)(keyBlock[i] ^ 0x36);
            outerPad[i] = (byte)(keyBlock[i] ^ 0x5C);
        }

        // Concatenate inner pad with message and hash it
        var inner = new byte[64 + data.Length];
        System.Buffer.BlockCopy(innerPad, 0, inner, 0, 64);
        System.Buffer.BlockCopy(data, 0, inner, 64, data.Length);
        // Computes the inner hash over innerPad followed by the message. The outer hash then
        // covers outerPad followed by this 16-byte result.
        var innerHash = ComputeHash(inner);

        // Concatenate outer pad with the result of inner hash and hash it again
        var outer = new byte[64 + innerHash.Length];
        System.Buffer.BlockCopy(outerPad, 0, outer, 0, 64);
        System.Buffer.BlockCopy(innerHash, 0, outer, 64, innerHash.Length);

        return ComputeHash(outer);
    }

    /// <summary>
    /// Add padding to make the message length a multiple of 512 bits
    /// </summary>
    /// <param name="input">Input message</param>
    /// <returns>Padding message bytes</returns>
    private static byte[] Pad(byte[] input)
    {
        input = input == null ? new byte[0] : input;

        long length = input.Length;
        // Pads so the 0x80 marker plus zeros end 8 bytes short of a 64-byte boundary; for 3 input
        // bytes, (55 - 3 + 64) % 64 + 1 = 53, giving 3 + 53 + 8 = 64 bytes; 56 bytes gives 64.
        long padLength = (55 - length % 64 + 64) % 64 + 1;
        var padded = new byte[length + padLength + 8];

        // Copy the original message
        if (length > 0)
        {
            if (input != null)
            {
                System.Buffer.BlockCopy(input, 0, padded, 0, input.Length);
            }
        }

        // Append a single '1' bit
        padded[length] = 0x80;

        // Append the length of the original message as a 64-bit integer
        byte[] lengthBytes = System.BitConverter.GetBytes((ulong)(length * 8));
        // The bit length goes in the last 8 bytes. BitConverter uses the host byte order, and this
        // layout matches MD5 only on little-endian hosts.
        System.Buffer.BlockCopy(lengthBytes, 0, padded, padded.Length - 8, 8);

        return padded;
    }

    // MD5 helper function: left rotation
    private static uint RotateLeft(uint value, int count)
    {
        // Callers pass only shift counts from ShiftTable, which range from 4 to 23, so neither
        // shift is ever 0 or 32 bits.
        return value << count | value >> 32 - count;
    }

    // Precomputed table of constants used in MD5
    private static readonly uint[] SineTable = new uint[]
    {
        3614090360u, 3905402710u, 606105819u, 3250441966u, 4118548399u, 1200080426u, 2821735955u, 4249261313u,
        1770035416u, 2336552879u, 4294925233u, 2304563134u, 1804603682u, 4254626195u, 2792965006u, 1236535329u,
        4129170786u, 3225465664u, 643717713u, 3921069994u, 3593408605u, 38016083u, 3634488961u, 3889429448u,
        568446438u, 3275163606u, 4107603335u, 1163531501u, 2850285829u, 4243563512u, 1735328473u, 2368359562u,
        4294588738u, 2272392833u, 1839030562u, 4259657740u, 2763975236u, 1272893353u, 4139469664u, 3200236656u,
        681279174u, 3936430074u, 3572445317u, 76029189u, 3654602809u, 3873151461u, 530742520u, 3299628645u,
        4096336452u, 1126891415u, 2878612391u, 4237533241u, 1700485571u, 2399980690u, 4293915773u, 2240044497u,
        1873313359u, 4264355552u, 2734768916u, 1309151649u, 4149444226u, 3174756917u, 718787259u, 3951481745u
    };

    /// <summary>
    /// Per-step rotation amounts, 16 per round, indexed by step in the same way as SineTable.
    /// </summary>
    private static readonly int[] ShiftTable = new int[]
    {
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
        5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
        4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
        6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
    };
}
