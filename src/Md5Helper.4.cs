/// <summary>
/// Computes a 16-byte digest of a byte array and an HMAC built on that digest, with helpers that
/// turn either result into lowercase hex. ComputeHash pads the input with Pad, then runs each
/// 64-byte block through 64 steps in four groups of 16, each group with its own mixing function and
/// word order. After each block, the block's result is added back onto the running state.
/// ComputeHmac calls ComputeHash twice, first over the inner pad plus the data and then over the
/// outer pad plus that inner digest. Every call starts from the constant initial state, so calls
/// share no mutable state.
/// </summary>
internal class Md5Helper {
    private const uint InitA = 1732584193u;
    private const uint InitB = 4023233417u;
    private const uint InitC = 2562383102u;
    private const uint InitD = 271733878u;
    public static string HashHex(string text) {
        // Null and empty text both hash the zero-length array; the 16 digest bytes become 32 hex
        // characters.
        byte[] hash = ComputeHash(System.Text.Encoding.UTF8.GetBytes((!string.IsNullOrEmpty(text)) ? text : string.Empty));
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        foreach (byte value in hash) {
            stringBuilder.Append(value.ToString("x2"));
        }
        return stringBuilder.ToString();
    }
    public static byte[] ComputeHash(byte[] data) {
        data = ((data != null) ? data : new byte[0]);
        uint stateA = InitA;
        uint stateB = InitB;
        uint stateC = InitC;
        uint stateD = InitD;
        // Pad makes the length a multiple of 64, so the block loop never reads past the end.
        data = Pad(data);
        for (int offset = 0; offset < data.Length; offset += 64) {
            uint[] words = new uint[16];
            for (int j = 0; j < 16; j++) {
                // Bytes are read little-endian: 01 02 03 04 becomes 0x04030201.
                words[j] = (uint)(data[offset + j * 4] | (data[offset + j * 4 + 1] << 8) | (data[offset + j * 4 + 2] << 16) | (data[offset + j * 4 + 3] << 24));
            }
            // These copies are added back after the 64 steps, once per block.
            uint savedA = stateA;
            uint savedB = stateB;
            uint savedC = stateC;
            uint savedD = stateD;
            for (int k = 0; k < 64; k++) {
                uint mixed;
                uint wordIndex;
                if (k < 16) {
                    mixed = (stateB & stateC) | (~stateB & stateD);
                    wordIndex = (uint)k;
                } else if (k < 32) {
                    mixed = (stateD & stateB) | (~stateD & stateC);
                    // Word order steps by 5: k=16 reads word 1, k=17 reads word 6.
                    wordIndex = (uint)((5 * k + 1) % 16);
                } else if (k < 48) {
                    mixed = stateB ^ stateC ^ stateD;
                    // Word order steps by 3: k=32 reads word 5, k=33 reads word 8.
                    wordIndex = (uint)((3 * k + 5) % 16);
                } else {
                    mixed = stateC ^ (stateB | ~stateD);
                    wordIndex = (uint)((7 * k) % 16);
                }
                // The registers rotate each step (A←D, D←C, C←B), and only B takes the new mixed
                // value.
                uint temp = stateD;
                stateD = stateC;
                stateC = stateB;
                stateB += RotateLeft(stateA + mixed + SineTable[k] + words[wordIndex], ShiftTable[k]);
                stateA = temp;
            }
            stateA += savedA;
            stateB += savedB;
            stateC += savedC;
            stateD += savedD;
        }
        // BitConverter writes each word in host byte order, which is low byte first on
        // little-endian machines.
        byte[] result = new byte[16];
        System.Buffer.BlockCopy(System.BitConverter.GetBytes(stateA), 0, result, 0, 4);
        System.Buffer.BlockCopy(System.BitConverter.GetBytes(stateB), 0, result, 4, 4);
        System.Buffer.BlockCopy(System.BitConverter.GetBytes(stateC), 0, result, 8, 4);
        System.Buffer.BlockCopy(System.BitConverter.GetBytes(stateD), 0, result, 12, 4);
        return result;
    }
    public static string HmacHex(string key, string data) {
        // A null or empty key or data is treated as the empty byte array.
        byte[] hash = ComputeHmac(System.Text.Encoding.UTF8.GetBytes((!string.IsNullOrEmpty(key)) ? key : string.Empty), System.Text.Encoding.UTF8.GetBytes((!string.IsNullOrEmpty(data)) ? data : string.Empty));
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        foreach (byte value in hash) {
            stringBuilder.Append(value.ToString("x2"));
        }
        return stringBuilder.ToString();
    }
    public static string HmacHex(byte[] key, byte[] data) {
        byte[] hash = ComputeHmac(key, data);
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        foreach (byte value in hash) {
            stringBuilder.Append(value.ToString("x2"));
        }
        return stringBuilder.ToString();
    }
    public static byte[] ComputeHmac(byte[] key, byte[] data) {
        key = ((key != null) ? key : new byte[0]);
        data = ((data != null) ? data : new byte[0]);
        byte[] block = new byte[64];
        // Keys longer than 64 bytes are first hashed down to 16 bytes. Shorter keys are left in
        // the zeroed block, so the bytes after the key stay zero.
        if (key.Length > 64) {
            key = ComputeHash(key);
        }
        System.Buffer.BlockCopy(key, 0, block, 0, key.Length);
        byte[] innerPad = new byte[64];
        byte[] outerPad = new byte[64];
        // 0x36 and 0x5C are the inner and outer HMAC pad bytes, XORed into every byte of the key
        // block.
        for (int i = 0; i < 64; i++) {
            innerPad[i] = (byte)(block[i] ^ 0x36);
            outerPad[i] = (byte)(block[i] ^ 0x5C);
        }
        byte[] inner = new byte[64 + data.Length];
        System.Buffer.BlockCopy(innerPad, 0, inner, 0, 64);
        System.Buffer.BlockCopy(data, 0, inner, 64, data.Length);
        // The outer hash covers the outer pad followed by this 16-byte inner digest.
        byte[] innerHash = ComputeHash(inner);
        byte[] outer = new byte[64 + innerHash.Length];
        System.Buffer.BlockCopy(outerPad, 0, outer, 0, 64);
        System.Buffer.BlockCopy(innerHash, 0, outer, 64, innerHash.Length);
        return ComputeHash(outer);
    }
    private static byte[] Pad(byte[] data) {
        int length = ((data != null) ? data.Length : 0);
        // For example, 3 bytes of input gives (55 - 3 + 64) % 64 + 1 = 53 bytes of padding, so 3 +
        // 53 + 8 = 64 bytes in all; 56 bytes gives 64, so the 0x80 marker always has room.
        long padding = (55 - length % 64 + 64) % 64 + 1;
        // The total is the data, then the marker and zero bytes, then 8 bytes for the length.
        byte[] padded = new byte[length + padding + 8];
        if (data != null) {
            System.Buffer.BlockCopy(data, 0, padded, 0, data.Length);
        }
        padded[length] = 128;
        // The length is stored in bits, so 3 bytes gives 24. It fills the last 8 bytes in
        // BitConverter byte order.
        System.Buffer.BlockCopy(System.BitConverter.GetBytes((ulong)((long)length * 8L)), 0, padded, padded.Length - 8, 8);
        return padded;
    }
    private static uint RotateLeft(uint value, int bits) {
        // Every shift used comes from ShiftTable and lies between 4 and 23.
        return (value << bits) | (value >> (32 - bits));
    }
    /// <summary>
    /// Holds one constant per step k; step k adds SineTable[k] before rotating.
    /// </summary>
    private static readonly uint[] SineTable = new uint[64] {
        3614090360u, 3905402710u, 606105819u, 3250441966u, 4118548399u, 1200080426u, 2821735955u, 4249261313u, 1770035416u, 2336552879u,
        4294925233u, 2304563134u, 1804603682u, 4254626195u, 2792965006u, 1236535329u, 4129170786u, 3225465664u, 643717713u, 3921069994u,
        3593408605u, 38016083u, 3634488961u, 3889429448u, 568446438u, 3275163606u, 4107603335u, 1163531501u, 2850285829u, 4243563512u,
        1735328473u, 2368359562u, 4294588738u, 2272392833u, 1839030562u, 4259657740u, 2763975236u, 1272893353u, 4139469664u, 3200236656u,
        681279174u, 3936430074u, 3572445317u, 76029189u, 3654602809u, 3873151461u, 530742520u, 3299628645u, 4096336452u, 1126891415u,
        2878612391u, 4237533241u, 1700485571u, 2399980690u, 4293915773u, 2240044497u, 1873313359u, 4264355552u, 2734768916u, 1309151649u,
        4149444226u, 3174756917u, 718787259u, 3951481745u
    };
    /// <summary>
    /// Holds the rotation amount for each step k; each group of 16 repeats its own four amounts.
    /// </summary>
    private static readonly int[] ShiftTable = new int[64] {
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 5, 9, 14, 20, 5, 9,
        14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11,
        16, 23, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
    };
}
