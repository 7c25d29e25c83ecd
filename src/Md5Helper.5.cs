/*
 * Computes MD5 digests and HMAC-MD5 codes over byte arrays or UTF-8 strings, with lowercase hex
 * wrappers. ComputeHash pads the input through Pad, then folds each 64-byte block into four
 * running 32-bit words using the 64-step round loop and RotateLeft, and emits those words as a
 * 16-byte digest. ComputeHmac builds two keyed messages and calls ComputeHash on each in turn. All
 * working state is local to a call, so the static methods share only read-only tables and
 * constants.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal class Md5Helper
{

    /// <summary>
    /// Additive constant for each of the 64 steps, indexed by the step number j in ComputeHash.
    /// </summary>
    static readonly uint[] SineTable = new uint[64]
    {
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
        0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391
    };

    /// <summary>
    /// Left-rotation amount for each step; each group of 16 steps repeats its own four-value
    /// pattern.
    /// </summary>
    static readonly int[] ShiftTable = new int[64]
    {
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
        5,  9, 14, 20, 5,  9, 14, 20, 5,  9, 14, 20, 5,  9, 14, 20,
        4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
        6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
    };

    /// <summary>
    /// Starting values of the four chaining words, reloaded at the start of every ComputeHash call.
    /// </summary>
    private const uint InitA = 0x67452301;
    private const uint InitB = 0xefcdab89;
    private const uint InitC = 0x98badcfe;
    private const uint InitD = 0x10325476;


    /// <summary>
    /// Null and empty input both hash the empty string; the result is 32 lowercase hex characters,
    /// two per digest byte.
    /// </summary>
    public static string ComputeHashHex(string source)
    {
        if(string.IsNullOrEmpty(source))
        {
            source = string.Empty;
        }

        byte[] tmp = ComputeHash(System.Text.Encoding.UTF8.GetBytes(source));
        StringBuilder res = new StringBuilder();

        foreach(byte b in tmp)
        {
            res.Append(b.ToString("x2"));
        }

        return res.ToString();
    }

    /// <summary>
    /// A null array is hashed as empty. The digest is the four chaining words, each turned into
    /// bytes by BitConverter, concatenated into 16 bytes.
    /// </summary>
    public static byte[] ComputeHash(byte[] source)
    {
        if(source == null)
        {
            source = new byte[0];
        }

        uint a0, b0, c0, d0;

        a0 = InitA;
        b0 = InitB;
        c0 = InitC;
        d0 = InitD;
        
        // Pad makes the length a multiple of 64, so the block loop below never reads past the end.
        byte[] pilot = Pad(source);

        for(int i = 0; i < pilot.Length; i = i + 64)
        {
            uint[] m = new uint[16];

            for(int j = 0; j < m.Length; j++)
            {
                // Assembles word j of the current block from four bytes, least significant byte
                // first.
                m[j] = (uint)(pilot[i + (j * 4)] |
                                (uint)(pilot[i + (j * 4) + 1] << 8) |
                                (uint)(pilot[i + (j * 4) + 2] << 16) |
                                (uint)(pilot[i + (j * 4) + 3] << 24));
            }

            // Working copies; the block's result is added back into a0..d0 only after all 64
            // steps.
            uint a = a0;
            uint b = b0;
            uint c = c0;
            uint d = d0;

            for(int j = 0; j < 64; j++)
            {
                uint f;
                int g;
                // Each quarter of the steps uses its own mixing function f and message-word index
                // g, e.g. j=17 gives (85+1)%16=6, j=33 gives 104%16=8, j=50 gives 350%16=14.
                if(j < 16)
                {
                    f = (b & c) | (~b & d);
                    g = j;
                }
                else if(j < 32)
                {
                    f = (d & b) | (~d & c);
                    g = (5 * j + 1) % 16;
                }
                else if(j < 48)
                {
                    f = b ^ c ^ d;
                    g = (3 * j + 5) % 16;
                }
                else
                {
                    f = c ^ (b | ~d);
                    g = (7 * j) % 16;
                }

                // Shifts the four words one place: the old d becomes a, and the freshly mixed
                // value becomes b.
                uint tmp = d;
                d = c;
                c = b;
                b = b + RotateLeft(a + f + SineTable[j] + m[g], ShiftTable[j]);
                a = tmp;
            }

            // These uint additions wrap around on overflow in the default unchecked context.
            a0 += a;
            b0 += b;
            c0 += c;
            d0 += d;
        }


        byte[] res = new byte[16];
        System.Buffer.BlockCopy(BitConverter.GetBytes(a0), 0, res, 0, 4);
        System.Buffer.BlockCopy(BitConverter.GetBytes(b0), 0, res, 4, 4);
        System.Buffer.BlockCopy(BitConverter.GetBytes(c0), 0, res, 8, 4);
        System.Buffer.BlockCopy(BitConverter.GetBytes(d0), 0, res, 12, 4);
        return res;
    }

    /// <summary>
    /// Appends a 0x80 byte, zero fill and the bit length as eight bytes, giving a length that is a
    /// multiple of 64.
    /// </summary>
    private static byte[] Pad(byte[] source)
    {
        long l = (source == null ? 0 : source.Length);
        // Number of bytes, including the 0x80 marker, before the eight length bytes; e.g. l=3
        // gives pad 53 and 64 bytes total, l=0 gives pad 56.
        long pad = (56 - l % 64 + 64) % 64;
        // With l%64 equal to 56, pad would be 0 and leave no room for the marker, so a whole extra
        // block is added: l=56 yields 128 bytes.
        if(pad == 0)
        {
            pad = 64;
        }
        byte[] b1 = new byte[l + pad + 8];

        if(source != null && l > 0)
        {
            System.Buffer.BlockCopy(source, 0, b1, 0, source.Length);
        }

        b1[l] = 0x80;

        // The message length in bits, l*8, fills the final eight bytes.
        System.Buffer.BlockCopy(BitConverter.GetBytes((ulong)(l * 8)), 0, b1, b1.Length - 8, 8);
        return b1;
    }

    /// <summary>
    /// A null key or message is treated as empty text before UTF-8 encoding.
    /// </summary>
    public static string ComputeHmacHex(string key, string source)
    {
        byte[] res = ComputeHmac(System.Text.Encoding.UTF8.GetBytes(key == null ? string.Empty : key), System.Text.Encoding.UTF8.GetBytes(source == null ? string.Empty : source));
        StringBuilder sb = new StringBuilder();

        foreach(byte blocks in res)
        {
            sb.Append(blocks.ToString("x2"));
        }

        return sb.ToString();
    }


    /// <summary>
    /// Forwards nulls unchanged; ComputeHmac replaces them with empty arrays.
    /// </summary>
    public static string ComputeHmacHex(byte[] key, byte[] source)
    {
        byte[] res = ComputeHmac(key, source);
        StringBuilder sb = new StringBuilder();

        foreach(byte blocks in res)
        {
            sb.Append(blocks.ToString("x2"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Produces hash(outer key block + hash(inner key block + message)) using ComputeHash with a
    /// 64-byte block size.
    /// </summary>
    public static byte[] ComputeHmac(byte[] key, byte[] source)
    {
        if(key == null)
        {
            key = new byte[0];
        }

        if(source == null)
        {
            source = new byte[0];
        }

        byte[] padded = new byte[64];

        // Keys over 64 bytes are replaced by their 16-byte digest; shorter keys and the digest are
        // zero-padded inside the 64-byte buffer.
        if(key.Length > 64)
        {
            key = ComputeHash(key);
        }

        System.Buffer.BlockCopy(key, 0, padded, 0, key.Length);

        byte[] inner = new byte[64];
        byte[] outer = new byte[64];

        // The two key blocks differ only in the constant each key byte is XORed with.
        for(int i = 0; i < 64; i++)
        {
            inner[i] = (byte)(padded[i] ^ 0x36);
            outer[i] = (byte)(padded[i] ^ 0x5C);
        }

        // The inner message is the inner key block followed by the source bytes.
        byte[] ms1 = new byte[64 + source.Length];
        System.Buffer.BlockCopy(inner, 0, ms1, 0, 64);
        System.Buffer.BlockCopy(source, 0, ms1, 64, source.Length);

        byte[] hash1 = ComputeHash(ms1);
        // The outer message is 64 + 16 = 80 bytes: outer key block, then the inner digest.
        byte[] ms2 = new byte[64 + hash1.Length];

        System.Buffer.BlockCopy(outer, 0, ms2, 0, 64);
        System.Buffer.BlockCopy(hash1, 0, ms2, 64, hash1.Length);

        return ComputeHash(ms2);
    }

    /// <summary>
    /// Rotates x left by move bits; callers pass shifts between 4 and 23 from ShiftTable.
    /// </summary>
    private static uint RotateLeft(uint x, int move)
    {
        return (x << move) | (x >> (32 - move));
    }
}
