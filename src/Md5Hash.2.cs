/*
 * Computes a 16-byte digest of a byte array by padding it to whole 64-byte blocks and running each
 * block through 64 mixing steps driven by the two 64-entry tables. An HMAC and lowercase hex forms
 * are built on top of that digest. ComputeHash is the core: Pad prepares its input, RotateLeft
 * serves each step, and Hmac calls it two or three times. Strings are UTF-8 encoded first, and
 * every public method treats null input as empty. All state is local to each call, so the static
 * methods need no call order.
 */
using System;
using System.Text;

internal class Md5Hash
{
    private const uint InitA = 1732584193;
    private const uint InitB = 4023233417;
    private const uint InitC = 2562383102;
    private const uint InitD = 271733878;

    /// <summary>
    /// Null and empty text both hash the empty byte array. The result has two lowercase hex digits
    /// per byte, so the 16-byte digest gives 32 characters.
    /// </summary>
    public static string ComputeHex(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            text = string.Empty;
        }
        var hash = ComputeHash(Encoding.UTF8.GetBytes(text));
        var stringBuilder = new StringBuilder();

        foreach (var value in hash)
        {
            stringBuilder.Append(value.ToString("x2"));
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Holds one additive constant per step. ComputeHash indexes it by its step counter, 0 to 63.
    /// </summary>
    private static readonly uint[] SineTable = new uint[64]
    {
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
        3951481745
    };

    /// <summary>
    /// Holds the rotation amount for each step. Each group of 16 steps cycles through four amounts,
    /// all between 4 and 23, which keeps the right shift in RotateLeft in range.
    /// </summary>
    private static readonly int[] ShiftTable = new int[64]
    {
        7,
        12,
        17,
        22,
        7,
        12,
        17,
        22,
        7,
        12,
        17,
        22,
        7,
        12,
        17,
        22,
        5,
        9,
        14,
        20,
        5,
        9,
        14,
        20,
        5,
        9,
        14,
        20,
        5,
        9,
        14,
        20,
        4,
        11,
        16,
        23,
        4,
        11,
        16,
        23,
        4,
        11,
        16,
        23,
        4,
        11,
        16,
        23,
        6,
        10,
        15,
        21,
        6,
        10,
        15,
        21,
        6,
        10,
        15,
        21,
        6,
        10,
        15,
        21
    };

    /// <summary>
    /// A null key or message becomes an empty string before UTF-8 encoding, so the output matches
    /// the byte overload given empty arrays.
    /// </summary>
    public static string HmacHex(string key, string message)
    {
        var hash = Hmac(Encoding.UTF8.GetBytes(key ?? string.Empty), Encoding.UTF8.GetBytes(message ?? string.Empty));
        var stringBuilder = new StringBuilder();
        foreach (var value in hash)
        {
            stringBuilder.Append(value.ToString("x2"));
        }
        return stringBuilder.ToString();
    }

    public static string HmacHex(byte[] key, byte[] message)
    {
        // Nulls are passed through unchanged, and Hmac replaces them with empty arrays.
        var hash = Hmac(key, message);
        var stringBuilder = new StringBuilder();

        foreach (var value in hash)
        {
            stringBuilder.Append(value.ToString("x2"));
        }
        return stringBuilder.ToString();
    }

    public static byte[] Hmac(byte[] key, byte[] message)
    {
        if (key == null)
        {
            key = new byte[0];
        }
        if (message == null)
        {
            message = new byte[0];
        }
        var keyBlock = new byte[64];
        // A key over 64 bytes is replaced by its 16-byte digest, and shorter keys are used as they
        // are. The rest of keyBlock stays zero, so a 10-byte key becomes those bytes followed by
        // 54 zeros.
        if (key.Length > 64)
        {
            key = ComputeHash(key);
        }
        Buffer.BlockCopy(key, 0, keyBlock, 0, key.Length);
        byte[] innerPad = new byte[64];
        byte[] outerPad = new byte[64];
        // Both pads are the key block XORed with a fixed byte, a different byte for each pad.
        for (var i = 0; i < 64; i++)
        {
            outerPad[i] = (byte) (keyBlock[i] ^ 92);
            innerPad[i] = (byte) (keyBlock[i] ^ 54);
        }
        // The inner pass hashes innerPad followed by the message. The outer pass then hashes
        // outerPad followed by the 16-byte inner digest, which is 80 bytes in all.
        var innerData = new byte[64 + message.Length];
        Buffer.BlockCopy(innerPad, 0, innerData, 0, 64);
        Buffer.BlockCopy(message, 0, innerData, 64, message.Length);
        var innerHash = ComputeHash(innerData);
        var outerData = new byte[64 + innerHash.Length];
        Buffer.BlockCopy(outerPad, 0, outerData, 0, 64);
        Buffer.BlockCopy(innerHash, 0, outerData, 64, innerHash.Length);
        return ComputeHash(outerData);
    }

    private static byte[] Pad(byte[] data)
    {
        var length = data != null ? (long) data.Length : 0L;
        // This counts the bytes from the marker up to the 8-byte length, with at least 1, so the
        // total is a multiple of 64. A length of 3 gives 53 and a 64-byte result, 55 gives 1 and
        // 64 bytes, and 56 gives 64 and spills into a second block of 128 bytes.
        var padLength = (55L - length % 64L + 64L) % 64L + 1L;
        var padded = new byte[length + padLength + 8L];
        if (data != null && length > 0L)
        {
            Buffer.BlockCopy(data, 0, padded, 0, data.Length);
        }
        // The byte right after the data gets the high-bit marker. The zeros after it come from
        // array initialisation.
        padded[length] = 128;
        // The message length in bits fills the last 8 bytes, in BitConverter's host byte order.
        Buffer.BlockCopy(BitConverter.GetBytes((ulong)(length * 8L)), 0, padded, padded.Length - 8, 8);
        return padded;
    }

    private static uint RotateLeft(uint value, int count)
    {
        // Bits shifted out on the left come back in on the right. The count must be 1 to 31, which
        // ShiftTable's values satisfy.
        return value << count | value >> 32 - count;
    }

    public static byte[] ComputeHash(byte[] data)
    {
        if (data == null)
        {
            data = new byte[0];
        }
        var stateA = InitA;
        var stateB = InitB;
        var stateC = InitC;
        var stateD = InitD;
        var padded = Pad(data);
        // Pad returns a length that is a multiple of 64, so each offset starts a full block.
        for (var offset = 0; offset < padded.Length; offset += 64)
        {
            uint[] block = new uint[16];
            for (var index = 0; index < 16; ++index)
            {
                // Each group of four bytes is assembled little-endian into one of 16 words,
                // whatever the host byte order.
                block[index] = (uint) padded[offset + index * 4] | (uint) padded[offset + index * 4 + 1] << 8 | (uint) padded[offset + index * 4 + 2] << 16 | (uint) padded[offset + index * 4 + 3] << 24;
            }
            // These copies of the chaining state are added back after the 64 steps.
            var savedA = stateA;
            var savedB = stateB;
            var savedC = stateC;
            var savedD = stateD;
            for (var index = 0; index < 64; ++index)
            {
                uint mixed;
                uint wordIndex;
                // Each quarter of the steps uses its own mixing function and word order. Step 17
                // reads word (5*17+1)%16 = 6, step 33 reads (3*33+5)%16 = 8, and step 50 reads
                // 7*50%16 = 14.
                if (index < 16)
                {
                    mixed = stateB & stateC | ~stateB & stateD;
                    wordIndex = (uint) index;
                }
                else if (index < 32)
                {
                    mixed = stateD & stateB | ~stateD & stateC;
                    wordIndex = (uint) ((5 * index + 1) % 16);
                }
                else if (index < 48)
                {
                    mixed = stateB ^ stateC ^ stateD;
                    wordIndex = (uint) ((3 * index + 5) % 16);
                }
                else
                {
                    mixed = stateC ^ (stateB | ~stateD);
                    wordIndex = (uint) (7 * index % 16);
                }
                // The registers rotate one place, with the old D becoming the new A. Only B
                // receives a freshly mixed value.
                var previousD = stateD;
                stateD = stateC;
                stateC = stateB;
                stateB = stateB + RotateLeft(stateA + mixed + SineTable[index] + block[(int) wordIndex], ShiftTable[index]);
                stateA = previousD;
            }

            stateA += savedA;
            stateB += savedB;
            stateC += savedC;
            stateD += savedD;
        }
        // The digest is A, B, C and D in that order, each word written in BitConverter's host byte
        // order.
        var result = new byte[16];
        Buffer.BlockCopy(BitConverter.GetBytes(stateA), 0, result, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(stateB), 0, result, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(stateC), 0, result, 8, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(stateD), 0, result, 12, 4);
        return result;
    }
}
