/*
 * Computes MD5 digests and MD5-based HMACs, returning either raw 16-byte arrays or strings built
 * by formatting each byte. The string entry points turn null into empty input, encode text as
 * UTF-8, and then call ComputeHash or ComputeHmac. ComputeHmac calls ComputeHash twice.
 * ComputeHash pads the input with Pad, then folds each 64-byte block into four state words using
 * the constant tables and RotateLeft. All members are static and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

class Md5Helper
{
	/// <summary>
	/// Additive constant for each of the 64 rounds, indexed by the round number in ComputeHash.
	/// </summary>
	private static readonly uint[] RoundConstants = new uint[]
	{
		0xd76aa478u, 0xe8c7b756u, 0x242070dbu, 0xc1bdceeeu,
		0xf57c0fafu, 0x4787c62au, 0xa8304613u, 0xfd469501u,
		0x698098d8u, 0x8b44f7afu, 0xffff5bb1u, 0x895cd7beu,
		0x6b901122u, 0xfd987193u, 0xa679438eu, 0x49b40821u,
		0xf61e2562u, 0xc040b340u, 0x265e5a51u, 0xe9b6c7aau,
		0xd62f105du, 0x02441453u, 0xd8a1e681u, 0xe7d3fbc8u,
		0x21e1cde6u, 0xc33707d6u, 0xf4d50d87u, 0x455a14edu,
		0xa9e3e905u, 0xfcefa3f8u, 0x676f02d9u, 0x8d2a4c8au,
		0xfffa3942u, 0x8771f681u, 0x6d9d6122u, 0xfde5380cu,
		0xa4beea44u, 0x4bdecfa9u, 0xf6bb4b60u, 0xbebfbc70u,
		0x289b7ec6u, 0xeaa127fau, 0xd4ef3085u, 0x04881d05u,
		0xd9d4d039u, 0xe6db99e5u, 0x1fa27cf8u, 0xc4ac5665u,
		0xf4292244u, 0x432aff97u, 0xab9423a7u, 0xfc93a039u,
		0x655b59c3u, 0x8f0ccc92u, 0xffeff47du, 0x85845dd1u,
		0x6fa87e4fu, 0xfe2ce6e0u, 0xa3014314u, 0x4e0811a1u,
		0xf7537e82u, 0xbd3af235u, 0x2ad7d2bbu, 0xeb86d391u
	};

	/// <summary>
	/// Left-rotation amount for each round; each 16-round stage cycles through four values, all
	/// between 4 and 23.
	/// </summary>
	private static readonly int[] ShiftAmounts = new int[]
	{
		7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
		5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
		4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
		6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
	};

	/// <summary>
	/// Starting values of the four state words, reloaded at the start of every ComputeHash call.
	/// </summary>
	private const uint InitA = 0x67452301;

	private const uint InitB = 0xefcdab89;

	private const uint InitC = 0x98badcfe;

	private const uint InitD = 0x10325476;

	public static string HashToHex(string text)
	{
		if (text == null) text = string.Empty;

		byte[] hash = ComputeHash(
			System.Text.Encoding.UTF8.GetBytes(text));

		System.Text.StringBuilder builder = new System.Text.StringBuilder();

		foreach (byte value in hash)
		{
			// Each byte is formatted on its own with the format string returned by that call, and
			// appended in digest order.
			builder.Append(value.ToString(
				kquxusl.zteftmvp(23105)));
		}

		return builder.ToString();
	}

	public static byte[] ComputeHash(byte[] data)
	{
		// Initialize variables with default values.
		uint a = InitA;
		uint b = InitB;
		uint c = InitC;
		uint d = InitD;

		// Null data hashes the same as an empty array.
		if (data == null) data = new byte[0];
		byte[] padded = Pad(data);

		uint[] words = new uint[16];

		// Process each 16-word block.
		for (int offset = 0; offset < padded.Length; offset += 64)
		{
			for (int wordIndex = 0; wordIndex < 16; ++wordIndex)
			{
				// Assembles each 32-bit word little-endian, so the first byte of each group of
				// four is the least significant.
				words[wordIndex] = padded[offset + wordIndex * 4] |
					((uint)padded[offset + wordIndex * 4 + 1]) << 8 |
					((uint)padded[offset + wordIndex * 4 + 2]) << 16 |
					((uint)padded[offset + wordIndex * 4 + 3]) << 24;
			}

			// Copies of the state before this block, added back after the 64 rounds.
			uint savedA = a;
			uint savedB = b;
			uint savedC = c;
			uint savedD = d;

			// Main loop - rounds 0 to 63.
			for (int round = 0; round < 64; ++round)
			{
				uint mixed, index;
				// Each 16-round stage uses its own mixing function and message word order; for
				// example, round 16 reads word (5*16+1)%16 = 1, round 32 reads (3*32+5)%16 = 5,
				// and round 48 reads (7*48)%16 = 0.
				if (round < 16)
				{
					mixed = (b & c) | ((~b) & d);
					index = (uint)round;
				}
				else if (round < 32)
				{
					mixed = (d & b) | ((~d) & c);
					index = (uint)((5 * round + 1) % 16);
				}
				else if (round < 48)
				{
					mixed = b ^ c ^ d;
					index = (uint)((3 * round + 5) % 16);
				}
				else
				{
					mixed = c ^ (b | (~d));
					index = (uint)((7 * round) % 16);
				}

				// Rotates the roles of the four words each round, so only b takes the newly mixed
				// value and the old d becomes the new a.
				uint temp = d;
				d = c;
				c = b;
				b += RotateLeft(a + mixed + RoundConstants[round] + words[index], ShiftAmounts[round]);
				a = temp;
			}

			// Adding the pre-block state makes each block's result depend on all earlier blocks.
			a += savedA;
			b += savedB;
			c += savedC;
			d += savedD;
		}

		// Calculate final result
		byte[] result = new byte[16];
		// Writes a, b, c and d in that order to form the 16-byte digest.
		BitConverter.GetBytes(a).CopyTo(result, 0);
		BitConverter.GetBytes(b).CopyTo(result, 4);
		BitConverter.GetBytes(c).CopyTo(result, 8);
		BitConverter.GetBytes(d).CopyTo(result, 12);
		return result;
	}

	public static string HmacToHex(string key, string message)
	{
		if (key == null) key = string.Empty;
		if (message == null) message = string.Empty;
		byte[] hash = ComputeHmac(
			System.Text.Encoding.UTF8.GetBytes(key),
			System.Text.Encoding.UTF8.GetBytes(message));

		System.Text.StringBuilder builder = new System.Text.StringBuilder();

		foreach (byte value in hash)
		{
			builder.Append(value.ToString(
				kquxusl.zteftmvp(23140)));
		}

		return builder.ToString();
	}

	public static string HmacBytesToHex(byte[] key, byte[] message)
	{
		byte[] hash = ComputeHmac(key, message);
		System.Text.StringBuilder builder = new System.Text.StringBuilder();

		foreach (byte value in hash)
		{
			builder.Append(value.ToString(
				kquxusl.zteftmvp(23993)));
		}

		return builder.ToString();
	}

	public static byte[] ComputeHmac(byte[] key, byte[] message)
	{
		//Verify parameter validity.
		if (key == null) key = new byte[0];
		if (message == null) message = new byte[0];

		// Key block, 64 bytes.
		byte[] keyBlock = new byte[64];

		// A key longer than 64 bytes is replaced by its 16-byte digest. Shorter keys, and keys of
		// exactly 64 bytes, are copied as they are, and the rest of keyBlock stays zero.
		if (key.Length > 64)
		{
			// Calculated MD5.
			key = ComputeHash(key);
		}

		//Copy the key into the key block.
		System.Buffer.BlockCopy(key, 0, keyBlock, 0, key.Length);

		//ipad consists of 64 bytes.
		byte[] innerPad = new byte[64];

		//opad consists of 64 bytes.
		byte[] outerPad = new byte[64];
		// Both pads come from the zero-filled key block, so bytes past the key become plain 0x36
		// and 0x5c.
		for (int i = 0; i < 64; ++i)
		{
			//ipad: key[i] ^ 0x36, opad: key[i] ^ 0x5c
			innerPad[i] = (byte)((byte)keyBlock[i]
				^ (byte)0x36);
			outerPad[i] = (byte)((byte)keyBlock[i]
				^ (byte)0x5c);
		}

		//STEP 1 ,pre-pended to ipad, including the original text.
		byte[] inner = new byte[64 + message.Length];
		// The inner input is ipad followed by the message; the outer input is opad followed by the
		// 16-byte inner digest.
		System.Buffer.BlockCopy(innerPad, 0, inner, 0, 64);
		System.Buffer.BlockCopy(message, 0, inner, 64, message.Length);

		byte[] innerHash = ComputeHash(inner);

		byte[] outer = new byte[64 + innerHash.Length];

		//STEP 2 ,STEP1 append to opad after.
		System.Buffer.BlockCopy(outerPad, 0, outer, 0, 64);
		System.Buffer.BlockCopy(innerHash,
			0, outer, 64, innerHash.Length);
		// STEP 3 ,Complete the MD5 operation to obtain the result.
		return ComputeHash(outer);
	}

	private static byte[] Pad(byte[] data)
	{
		long length = (data != null) ? data.Length : 0;
		// Picks 1 to 64 padding bytes so that data plus padding is 56 mod 64, leaving room for an
		// 8-byte length. For example, length 0 gives 56 (64 bytes in total), length 55 gives 1 (64
		// bytes), and length 56 gives 64 (128 bytes).
		long padding = (55 - length % 64 + 64) % 64 + 1;
		byte[] padded = new byte[length + padding + 8];

		if (length > 0)
		{
			if (data != null)
			{
				System.Buffer.BlockCopy(data, 0,
					padded, 0, data.Length);
			}
		}

		// The first padding byte is 0x80; the rest stay zero from allocation.
		padded[length] = 0x80;

		// Stores the data length in bits as a 64-bit value in the final 8 bytes.
		System.Buffer.BlockCopy(BitConverter.GetBytes(
			(UInt64)(length * 8)), 0,
			padded, padded.Length - 8, 8);

		return padded;
	}

	private static uint RotateLeft(uint value, int shift)
	{
		// Shift counts come only from ShiftAmounts (4 to 23), so neither shift reaches 32.
		return (value << shift) | (value >> (32 - shift));
	}
}
