/*
 * Computes MD5 digests and HMAC-MD5 codes over byte arrays, with string overloads that encode text
 * as UTF-8 and render each digest byte as text. ComputeHash pads the input with Pad, then runs
 * each 64-byte block through four rounds of 16 steps using RoundConstants, ShiftAmounts and
 * RotateLeft. HmacMd5 calls ComputeHash twice, first for the inner hash and then for the outer
 * hash. All members are static and share no mutable state.
 */
using System;
using System.Text;

internal class Md5Hash
{
	public static string Md5Hex(string text)
	{
		// Null and empty input both hash as the empty string, so they give the same digest.
		if (string.IsNullOrEmpty(text))
			text = string.Empty;

		byte[] array = ComputeHash(Encoding.UTF8.GetBytes(text));
		StringBuilder stringBuilder = new StringBuilder();
		// Each of the 16 digest bytes is appended using the format string returned by
		// bbyqmos.zjpcvcwr.
		foreach (byte num in array)
			stringBuilder.Append(num.ToString(bbyqmos.zjpcvcwr(22124)));
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Starting chaining values; ComputeHash copies them into locals, so each call starts fresh.
	/// </summary>
	private const uint InitA = 0x67452301U;
	private const uint InitB = 0xEFCDAB89U;
	private const uint InitC = 0x98BADCFEU;
	private const uint InitD = 0x10325476U;
	/// <summary>
	/// One additive constant per step, indexed by the step number j from 0 to 63.
	/// </summary>
	private static readonly uint[] RoundConstants = new uint[]
	{
		3614090360U,
		3905402710U,
		606105819U,
		3250441966U,
		4118548399U,
		1200080426U,
		2821735955U,
		4249261313U,
		1770035416U,
		2336552879U,
		4294925233U,
		2304563134U,
		1804603682U,
		4254626195U,
		2792965006U,
		1236535329U,
		4129170786U,
		3225465664U,
		643717713U,
		3921069994U,
		3593408605U,
		38016083U,
		3634488961U,
		3889429448U,
		568446438U,
		3275163606U,
		4107603335U,
		1163531501U,
		2850285829U,
		4243563512U,
		1735328473U,
		2368359562U,
		4294588738U,
		2272392833U,
		1839030562U,
		4259657740U,
		2763975236U,
		1272893353U,
		4139469664U,
		3200236656U,
		681279174U,
		3936430074U,
		3572445317U,
		76029189U,
		3654602809U,
		3873151461U,
		530742520U,
		3299628645U,
		4096336452U,
		1126891415U,
		2878612391U,
		4237533241U,
		1700485571U,
		2399980690U,
		4293915773U,
		2240044497U,
		1873313359U,
		4264355552U,
		2734768916U,
		1309151649U,
		4149444226U,
		3174756917U,
		718787259U,
		3951481745U
	};
	/// <summary>
	/// Per-step rotation counts, with four distinct values repeated four times in each round; all
	/// lie between 4 and 23, so RotateLeft never shifts by 0 or 32.
	/// </summary>
	private static readonly int[] ShiftAmounts = new int[]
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

	public static byte[] ComputeHash(byte[] data)
	{
		if (data == null)
			data = new byte[0];

		uint num = InitA;
		uint num2 = InitB;
		uint num3 = InitC;
		uint num4 = InitD;
		// Padding makes the length a multiple of 64, so the loop below reads only whole blocks.
		byte[] array = Pad(data);
		for (int i = 0; i < array.Length; i += 64)
		{
			uint[] array2 = new uint[16];
			for (int k = 0; k < 16; k++)
				array2[k] = (uint)((int)array[i + k * 4] | (int)array[i + k * 4 + 1] << 8 | (int)array[i + k * 4 + 2] << 16 | (int)array[i + k * 4 + 3] << 24);

			// These copies are kept so the block's result can be added back after the 64 steps.
			uint num5 = num;
			uint num6 = num2;
			uint num7 = num3;
			uint num8 = num4;
			for (int j = 0; j < 64; j++)
			{
				uint num9;
				uint num10;
				// Each round has its own mixing function and its own order of message words; at j
				// = 16, for example, the second round picks word (5*16+1)%16 = 1.
				if (j < 16)
				{
					num9 = (num2 & num3 | ~num2 & num4);
					num10 = (uint)j;
				}
				else if (j < 32)
				{
					num9 = (num4 & num2 | ~num4 & num3);
					num10 = (uint)((5 * j + 1) % 16);
				}
				else if (j < 48)
				{
					num9 = (num2 ^ num3 ^ num4);
					num10 = (uint)((3 * j + 5) % 16);
				}
				else
				{
					num9 = (num3 ^ (num2 | ~num4));
					num10 = (uint)(7 * j % 16);
				}
				// The four values shift one place on each step, and only the new second value is
				// computed. The step reads the old first value before overwriting it, so these
				// assignments must stay in this order.
				uint num11 = num4;
				num4 = num3;
				num3 = num2;
				num2 += RotateLeft(num + num9 + RoundConstants[j] + array2[(int)num10], ShiftAmounts[j]);
				num = num11;
			}
			// The additions wrap modulo 2^32 because uint arithmetic is unchecked by default.
			num += num5;
			num2 += num6;
			num3 += num7;
			num4 += num8;
		}
		// The digest is the four chaining values in order, each written by BitConverter in the
		// machine's byte order.
		byte[] array3 = new byte[16];
		Buffer.BlockCopy(BitConverter.GetBytes(num), 0, array3, 0, 4);
		Buffer.BlockCopy(BitConverter.GetBytes(num2), 0, array3, 4, 4);
		Buffer.BlockCopy(BitConverter.GetBytes(num3), 0, array3, 8, 4);
		Buffer.BlockCopy(BitConverter.GetBytes(num4), 0, array3, 12, 4);
		return array3;
	}

	public static string HmacMd5Hex(string key, string message)
	{
		// A null key or message is treated as the empty string.
		byte[] array = Encoding.UTF8.GetBytes(key ?? string.Empty);
		byte[] array2 = Encoding.UTF8.GetBytes(message ?? string.Empty);
		byte[] array3 = HmacMd5(array, array2);
		StringBuilder stringBuilder = new StringBuilder();
		foreach (byte b in array3)
			stringBuilder.Append(b.ToString(bbyqmos.zjpcvcwr(20535)));
		return stringBuilder.ToString();
	}

	public static string HmacMd5Hex(byte[] key, byte[] message)
	{
		byte[] array = HmacMd5(key, message);
		StringBuilder stringBuilder = new StringBuilder();
		foreach (byte b in array)
			stringBuilder.Append(b.ToString(bbyqmos.zjpcvcwr(20493)));
		return stringBuilder.ToString();
	}

	public static byte[] HmacMd5(byte[] key, byte[] message)
	{
		if (key == null)
			key = new byte[0];

		if (message == null)
			message = new byte[0];

		byte[] array = new byte[64];
		// Keys longer than 64 bytes are replaced by their 16-byte digest; the copy below fills any
		// shorter key out to 64 bytes with zeros.
		if (key.Length > 64)
			key = ComputeHash(key);

		Buffer.BlockCopy(key, 0, array, 0, key.Length);
		byte[] array2 = new byte[64];
		byte[] array3 = new byte[64];
		// The inner and outer pads are the key block XORed with two different fixed bytes.
		for (int i = 0; i < 64; i++)
		{
			array2[i] = (byte)(array[i] ^ 0x36);
			array3[i] = (byte)(array[i] ^ 0x5C);
		}

		byte[] array4 = new byte[64 + message.Length];
		Buffer.BlockCopy(array2, 0, array4, 0, 64);
		Buffer.BlockCopy(message, 0, array4, 64, message.Length);
		// The inner hash covers the inner pad plus the message; the final hash covers the outer
		// pad plus this 16-byte inner digest.
		byte[] array5 = ComputeHash(array4);
		byte[] array6 = new byte[64 + array5.Length];
		Buffer.BlockCopy(array3, 0, array6, 0, 64);
		Buffer.BlockCopy(array5, 0, array6, 64, array5.Length);
		return ComputeHash(array6);
	}

	private static byte[] Pad(byte[] data)
	{
		long num = (data != null) ? ((long)data.Length) : 0L;
		// The padding is 1 to 64 bytes, so that data, padding and an 8-byte length field fill
		// whole blocks. For 3 bytes this gives (55-3+64)%64+1 = 53 and a total of 64; for 56 bytes
		// it gives 64 and a total of 128.
		long num2 = (55L - num % 64L + 64L) % 64L + 1L;
		byte[] array = new byte[num + num2 + 8L];
		if (num > 0L)
		{
			if (data != null)
				Buffer.BlockCopy(data, 0, array, 0, data.Length);
		}
		// The first padding byte has only its top bit set, and the rest stay zero.
		array[(int)num] = 128;
		// The last 8 bytes hold the input length in bits.
		Buffer.BlockCopy(BitConverter.GetBytes((ulong)(num * 8L)), 0, array, array.Length - 8, 8);
		return array;
	}

	private static uint RotateLeft(uint value, int bits)
	{
		// Pairs the left shift with a right shift by the complementary count, so bits leaving the
		// top reappear at the bottom.
		return value << bits | value >> 32 - bits;
	}
}
