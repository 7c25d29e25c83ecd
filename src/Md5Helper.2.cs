/*
 * Computes MD5 digests and HMAC-MD5 codes over bytes or UTF-8 text, with lowercase hex wrappers
 * for string output. Pad extends the input to whole 64-byte blocks that end in the bit length.
 * ComputeHash folds each block into four running words. ComputeHmac calls ComputeHash twice: first
 * over the inner-padded key plus the message, then over the outer-padded key plus that inner
 * digest.
 */
using System;
using System.Text;

internal class Md5Helper
{
	private const uint InitA = 0x67452301u;
	private const uint InitB = 0xefcdab89u;
	private const uint InitC = 0x98badcfeu;
	private const uint InitD = 0x10325476u;

	/// <summary>
	/// Per-step additive constants, indexed by step 0 to 63 in ComputeHash.
	/// </summary>
	private static readonly uint[] RoundConstants = new uint[]{0xd76aa478u, 0xe8c7b756u, 0x242070dbu, 0xc1bdceeeu, 0xf57c0fafu, 0x4787c62au, 0xa8304613u, 0xfd469501u, 0x698098d8u, 0x8b44f7afu, 0xffff5bb1u, 0x895cd7beu, 0x6b901122u, 0xfd987193u, 0xa679438eu, 0x49b40821u, 0xf61e2562u, 0xc040b340u, 0x265e5a51u, 0xe9b6c7aau, 0xd62f105du, 0x2441453u, 0xd8a1e681u, 0xe7d3fbc8u, 0x21e1cde6u, 0xc33707d6u, 0xf4d50d87u, 0x455a14edu, 0xa9e3e905u, 0xfcefa3f8u, 0x676f02d9u, 0x8d2a4c8au, 0xfffa3942u, 0x8771f681u, 0x6d9d6122u, 0xfde5380cu, 0xa4beea44u, 0x4bdecfa9u, 0xf6bb4b60u, 0xbebfbc70u, 0x289b7ec6u, 0xeaa127fau, 0xd4ef3085u, 0x4881d05u, 0xd9d4d039u, 0xe6db99e5u, 0x1fa27cf8u, 0xc4ac5665u, 0xf4292244u, 0x432aff97u, 0xab9423a7u, 0xfc93a039u, 0x655b59c3u, 0x8f0ccc92u, 0xffeff47du, 0x85845dd1u, 0x6fa87e4fu, 0xfe2ce6e0u, 0xa3014314u, 0x4e0811a1u, 0xf7537e82u, 0xbd3af235u, 0x2ad7d2bbu, 0xeb86d391u};
	/// <summary>
	/// Left-rotation count for each of the 64 steps; each group of 16 steps cycles through four
	/// counts.
	/// </summary>
	private static readonly int[] ShiftAmounts = new int[]{7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21};

	public static string ComputeHashHex(string text)
	{
		// Null becomes empty, so null and "" yield the same digest.
		if (string.IsNullOrEmpty(text)) text = string.Empty;

		var hash = ComputeHash(Encoding.UTF8.GetBytes(text));

		var builder = new StringBuilder();
		foreach (var value in hash)
		{
			// "x2" writes two lowercase digits per byte, so a 16-byte digest becomes 32
			// characters.
			builder.Append(value.ToString("x2"));
		}

		return builder.ToString();
	}

	public static byte[] ComputeHash(byte[] data)
	{
		if (data == null) data = new byte[0];
		var a = InitA;
		var b = InitB;
		var c = InitC;
		var d = InitD;
		var padded = Pad(data);
		for (int offset = 0; offset < padded.Length; offset += 64)
		{
			var words = new uint[16];
			for (int i = 0; i < 16; i++)
			{
				// Assembles each 32-bit word little-endian: bytes 01 02 03 04 give 0x04030201.
				words[i] = (uint)(padded[offset + i * 4] | (padded[offset + i * 4 + 1] << 8) | (padded[offset + i * 4 + 2] << 16) | (padded[offset + i * 4 + 3] << 24));
			}

			// Saved so that the block's result is added to the running state rather than replacing
			// it.
			var savedA = a;
			var savedB = b;
			var savedC = c;
			var savedD = d;
			int step;
			for (step = 0; step < 64; step++)
			{
				uint f;
				uint index;
				if (step < 16)
				{
					f = (b & c) | (~b & d);
					index = (uint)step;
				}
				else if (step < 32)
				{
					f = (d & b) | (~d & c);
					// Second-group word order: step 16 reads word 1, step 17 reads word 6,
					// wrapping mod 16.
					index = (uint)((5 * step + 1) % 16);
				}
				else if (step < 48)
				{
					f = b ^ c ^ d;
					index = (uint)((3 * step + 5) % 16);
				}
				else
				{
					f = c ^ (b | ~d);
					index = (uint)((7 * step) % 16);
				}

				// Shifts the registers along so that only b takes the newly mixed value each step.
				var temp = d;
				d = c;
				c = b;
				b = b + RotateLeft(a + f + RoundConstants[step] + words[index], ShiftAmounts[step]);
				a = temp;
			}

			a += savedA;
			b += savedB;
			c += savedC;
			d += savedD;
		}

		var result = new byte[16];
		// The digest is a, b, c, d in order, each laid out in BitConverter's machine byte order.
		Buffer.BlockCopy(BitConverter.GetBytes(a), 0, result, 0, 4);
		Buffer.BlockCopy(BitConverter.GetBytes(b), 0, result, 4, 4);
		Buffer.BlockCopy(BitConverter.GetBytes(c), 0, result, 8, 4);
		Buffer.BlockCopy(BitConverter.GetBytes(d), 0, result, 12, 4);
		return result;
	}

	public static string ComputeHmacHex(string key, string message)
	{
		var hmac = ComputeHmac(Encoding.UTF8.GetBytes(key == null ? "" : key), Encoding.UTF8.GetBytes(message == null ? "" : message));

		var builder = new StringBuilder();
		foreach (var value in hmac)
		{
			builder.Append(value.ToString("x2"));
		}

		return builder.ToString();
	}

	public static string ComputeHmacHexFromBytes(byte[] key, byte[] message)
	{
		var hmac = ComputeHmac(key, message);

		var builder = new StringBuilder();
		foreach (var value in hmac)
		{
			builder.Append(value.ToString("x2"));
		}

		return builder.ToString();
	}

	public static byte[] ComputeHmac(byte[] key, byte[] message)
	{
		if (key == null) key = new byte[0];
		if (message == null) message = new byte[0];
		var keyBlock = new byte[64];
		// Keys longer than one 64-byte block are first replaced by their 16-byte digest; shorter
		// keys are zero-filled in keyBlock.
		if (key.Length > 64)
		{
			key = ComputeHash(key);
		}

		Buffer.BlockCopy(key, 0, keyBlock, 0, key.Length);

		var outerPad = new byte[64];
		var innerPad = new byte[64];
		for (int i = 0; i < 64; i++)
		{
			outerPad[i] = (byte)(keyBlock[i] ^ 0x5C);
			innerPad[i] = (byte)(keyBlock[i] ^ 0x36);
		}

		// The inner input is the key block XOR 0x36 followed by the message.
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
		var length = data == null ? 0UL : (ulong)data.Length;
		// Counts the 0x80 byte plus zeros so that the data ends at 56 mod 64; a 3-byte input gives
		// 53, for a 64-byte total. At exactly 56 mod 64 the formula gives 0, which is raised to 64
		// to leave room for the 0x80 byte.
		var padding = (56UL - length % 64UL + 64UL) % 64UL;
		if (padding == 0UL) padding = 64UL;
		var padded = new byte[length + padding + 8UL];
		if (data != null)
		{
			Buffer.BlockCopy(data, 0, padded, 0, data.Length);
		}

		padded[length] = 0x80;

		// The last 8 bytes hold the input length in bits, so 3 bytes store 24.
		Buffer.BlockCopy(BitConverter.GetBytes((ulong)(length * 8)), 0, padded, padded.Length - 8, 8);
		return padded;
	}

	/// <summary>
	/// Callers pass counts from 4 to 23, so neither shift is 0 or 32.
	/// </summary>
	private static uint RotateLeft(uint value, int count) {return (value << count) | (value >> (32 - count)); }
}
