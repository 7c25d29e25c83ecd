/*
 * Computes MD5 in managed code. Input is padded to a multiple of 64 bytes, each block is read as
 * sixteen little-endian words and mixed through 64 steps into a four-word state, and that state is
 * written out as 16 bytes. GetHashString wraps this for UTF-8 text with lowercase hex output, and
 * HMACMD5Core uses GetHash as its hash.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using EASendMail;

namespace EASendMail
{
	sealed class MD5Core
	{
        public static string GetHashString(string source)
        {
            if (String.IsNullOrEmpty(source))
            {
                source = String.Empty;
            }

			byte[] pbMd5 = MD5Core.GetHash(System.Text.Encoding.UTF8.GetBytes(source));
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (byte @byte in pbMd5)
			{
				sb.Append(@byte.ToString("x2"));
			}
			return sb.ToString();
		}

		public static byte[] GetHash(byte[] Input)
		{
			if (Input == null)
			{
				Input = new byte[0];
			}

			uint[] pState = new uint[4];
			pState[0] = 0x67452301;
			pState[1] = 0xefcdab89;
			pState[2] = 0x98badcfe;
			pState[3] = 0x10325476;
			// Padding comes first so the loop below can step through whole 64-byte blocks with no
			// partial-block case.
			byte[] pPadding = MD5Core.PadInput(Input);
			uint[] x = new uint[16];
			for (int i = 0; i < pPadding.Length; i += 64)
			{
				for (int j = 0; j < 16; j++)
				{
					x[j] = ((uint)pPadding[i + j * 4]) |
						(((uint)pPadding[i + j * 4 + 1]) << 8) |
						(((uint)pPadding[i + j * 4 + 2]) << 16) |
						(((uint)pPadding[i + j * 4 + 3]) << 24);
				}
				uint a = pState[0];
				uint b = pState[1];
				uint c = pState[2];
				uint d = pState[3];
				for (int j = 0; j < 64; j++)
				{
					uint f;
					uint g;
					// Each group of 16 steps has its own mixing function f and message-word order
					// g, so step 20 reads x[(5*20+1)%16] = x[5].
					if (j < 16)
					{
						f = (b & c) | (~b & d);
						g = (uint)j;
					}
					else if (j < 32)
					{
						f = (d & b) | (~d & c);
						g = (uint)((5 * j + 1) % 16);
					}
					else if (j < 48)
					{
						f = b ^ c ^ d;
						g = (uint)((3 * j + 5) % 16);
					}
					else
					{
						f = c ^ (b | ~d);
						g = (uint)((7 * j) % 16);
					}
					// The four words rotate each step, and only b gets a new value: old a plus f,
					// the step constant T[j] and word x[g], rotated left by S[j] and added to b.
					uint temp = d;
					d = c;
					c = b;
					b = b + LeftRotate(a + f + T[j] + x[g], S[j]);
					a = temp;
				}
				// Adding the block's starting state back carries each block's result into the next
				// block.
				a += pState[0];
				b += pState[1];
				c += pState[2];
				d += pState[3];
				pState[0] = a;
				pState[1] = b;
				pState[2] = c;
				pState[3] = d;
			}
			byte[] pResult = new byte[16];
			Buffer.BlockCopy(BitConverter.GetBytes(pState[0]), 0, pResult, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(pState[1]), 0, pResult, 4, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(pState[2]), 0, pResult, 8, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(pState[3]), 0, pResult, 12, 4);
			return pResult;
		}

		/// <summary>
		/// One additive constant per step, indexed by j in GetHash.
		/// </summary>
		static readonly uint[] T = {
            0xd76aa478u, 0xe8c7b756u, 0x242070dbu, 0xc1bdceeeu, 0xf57c0fafu,
            0x4787c62au, 0xa8304613u, 0xfd469501u, 0x698098d8u, 0x8b44f7afu,
            0xffff5bb1u, 0x895cd7beu, 0x6b901122u, 0xfd987193u, 0xa679438eu,
            0x49b40821u, 0xf61e2562u, 0xc040b340u, 0x265e5a51u, 0xe9b6c7aau,
            0xd62f105du, 0x02441453u, 0xd8a1e681u, 0xe7d3fbc8u, 0x21e1cde6u,
            0xc33707d6u, 0xf4d50d87u, 0x455a14edu, 0xa9e3e905u, 0xfcefa3f8u,
            0x676f02d9u, 0x8d2a4c8au, 0xfffa3942u, 0x8771f681u, 0x6d9d6122u,
            0xfde5380cu, 0xa4beea44u, 0x4bdecfa9u, 0xf6bb4b60u, 0xbebfbc70u,
            0x289b7ec6u, 0xeaa127fau, 0xd4ef3085u, 0x04881d05u, 0xd9d4d039u,
            0xe6db99e5u, 0x1fa27cf8u, 0xc4ac5665u, 0xf4292244u, 0x432aff97u,
            0xab9423a7u, 0xfc93a039u, 0x655b59c3u, 0x8f0ccc92u, 0xffeff47du,
            0x85845dd1u, 0x6fa87e4fu, 0xfe2ce6e0u, 0xa3014314u, 0x4e0811a1u,
            0xf7537e82u, 0xbd3af235u, 0x2ad7d2bbu, 0xeb86d391u
        };
        /// <summary>
        /// Left-rotate amount per step. All values lie between 4 and 23, so LeftRotate never shifts
        /// by 0 or 32.
        /// </summary>
        static readonly int[] S = {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };

		static byte[] PadInput(byte[] input)
		{
			// Counts the bytes from the 0x80 marker up to the 8-byte length field so the total is
			// a multiple of 64. Empty input gives 56 and a 64-byte result, and 56 input bytes give
			// 64 and a 128-byte result.
			long myDiff = (55 - (input != null ? input.Length : 0) % 64 + 64) % 64 + 1;
			byte[] result = new byte[(input != null ? input.Length : 0) + myDiff + 8];
			if (input != null)
			{
				Buffer.BlockCopy(input, 0, result, 0, input.Length);
			}
			result[(input != null ? input.Length : 0)] = 0x80;
			// The input length in bits fills the last 8 bytes, in BitConverter's byte order.
			Buffer.BlockCopy(BitConverter.GetBytes(((ulong)(input != null ? input.Length : 0) * 8)), 0, result, (int)(result.Length - 8), 8);
			return result;
		}

		static uint LeftRotate(uint value, int n)
		{
			return (value << n) | (value >> (32 - n));
		}
	}
}
