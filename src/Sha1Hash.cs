/*
 * Computes SHA-1 digests, either incrementally or in one call. Update feeds bytes into a 64-byte
 * buffer and compresses each full block into the five hash words, counting bits as it goes. Final
 * pads the last partial block, compresses it, writes the hash words out big-endian as 20 bytes,
 * and resets the state so the instance can be reused. The static helpers wrap one Update and Final
 * pair, and the hex variants format the digest.
 */
using System;
using System.Text;

internal class Sha1Hash
{
	/// <summary>
	/// The five hash fields start from the standard SHA-1 initial state, which Reset restores.
	/// </summary>
	private uint hash0 = 1732584193u;

	private ulong bitCount = 0uL;

	private int bufferLength = 0;

	private byte[] buffer = new byte[64];

	private uint hash1 = 4023233417u;

	private uint hash2 = 2562383102u;

	private uint hash3 = 271733878u;

	private uint hash4 = 3285377520u;

	/// <summary>
	/// Appends bytes in order, so several calls hash the same as one call on the joined data.
	/// </summary>
	public void Update(byte[] data)
	{
		if (data == null)
		{
			throw new ArgumentNullException(dbwwhdx.zwpxxbil(25460));
		}
		for (int i = 0; i < data.Length; i++)
		{
			byte b = data[i];
			buffer[bufferLength++] = b;
			bitCount += 8;
			// The buffer never holds a full 64 bytes between calls, so bufferLength stays between
			// 0 and 63 when Pad runs.
			if (bufferLength == 64)
			{
				ProcessBlock(buffer);
				bufferLength = 0;
			}
		}
	}

	public byte[] Final()
	{
		Pad();
		while (bufferLength >= 64)
		{
			ProcessBlock(buffer);
			Buffer.BlockCopy(buffer, 64, buffer, 0, buffer.Length - 64);
			bufferLength -= 64;
		}
		byte[] array = new byte[20];
		WriteUInt32BigEndian(hash0, array, 0);
		WriteUInt32BigEndian(hash1, array, 4);
		WriteUInt32BigEndian(hash2, array, 8);
		WriteUInt32BigEndian(hash3, array, 12);
		WriteUInt32BigEndian(hash4, array, 16);
		Reset();
		return array;
	}

	private void Reset()
	{
		hash0 = 1732584193u;
		hash1 = 4023233417u;
		hash2 = 2562383102u;
		hash3 = 271733878u;
		hash4 = 3285377520u;
		bitCount = 0uL;
		bufferLength = 0;
		Array.Clear(buffer, 0, buffer.Length);
	}

	/// <summary>
	/// Example: with 60 bytes buffered, 0x80 goes at 60, zeros fill to 64, that block is
	/// compressed, then zeros fill 0 to 55 of a new block.
	/// </summary>
	private void Pad()
	{
		buffer[bufferLength++] = 128;
		while (bufferLength % 64 != 56)
		{
			if (bufferLength == 64)
			{
				ProcessBlock(buffer);
				bufferLength = 0;
			}
			buffer[bufferLength++] = 0;
		}
		// bitCount is read here before anything resets it, so the length excludes the padding
		// bytes, stored as a 64-bit big-endian number.
		for (int num = 0; num < 8; num++)
		{
			buffer[56 + num] = (byte)((bitCount >> 8 * (7 - num)) & 0xFFu);
		}
		// Marks the block as full so that Final compresses it.
		bufferLength = 64;
	}

	private void ProcessBlock(byte[] block)
	{
		uint[] array = new uint[80];
		for (int i = 0; i < 16; i++)
		{
			array[i] = ((uint)block[i * 4] << 24) | ((uint)block[i * 4 + 1] << 16) | ((uint)block[i * 4 + 2] << 8) | block[i * 4 + 3];
		}
		for (int j = 16; j < 80; j++)
		{
			// Expands the 16 message words to 80 by XOR of earlier words, then a one-bit rotation.
			array[j] = RotateLeft(array[j - 3] ^ array[j - 8] ^ array[j - 14] ^ array[j - 16], 1);
		}
		uint num = hash0;
		uint num2 = hash1;
		uint num3 = hash2;
		uint num4 = hash3;
		uint num5 = hash4;
		for (int num6 = 0; num6 < 80; num6++)
		{
			uint num7;
			uint num10;
			// Each band of 20 rounds uses its own mixing function and additive constant.
			if (num6 < 20)
			{
				num7 = (num2 & num3) | (~num2 & num4);
				num10 = 1518500249u;
			}
			else if (num6 < 40)
			{
				num7 = num2 ^ num3 ^ num4;
				num10 = 1859775393u;
			}
			else if (num6 < 60)
			{
				num7 = (num2 & num3) | (num2 & num4) | (num3 & num4);
				num10 = 2400959708u;
			}
			else
			{
				num7 = num2 ^ num3 ^ num4;
				num10 = 3395469782u;
			}
			uint num8 = RotateLeft(num, 5) + num7 + num5 + num10 + array[num6];
			num5 = num4;
			num4 = num3;
			num3 = RotateLeft(num2, 30);
			num2 = num;
			num = num8;
		}
		// Adding the round result onto the prior state chains each block into the next.
		hash0 += num;
		hash1 += num2;
		hash2 += num3;
		hash3 += num4;
		hash4 += num5;
	}

	/// <summary>
	/// bits must be between 1 and 31, because C# masks shift counts to five bits.
	/// </summary>
	private static uint RotateLeft(uint value, int bits)
	{
		return (value << bits) | (value >> 32 - bits);
	}

	private static void WriteUInt32BigEndian(uint value, byte[] output, int offset)
	{
		output[offset] = (byte)((value >> 24) & 0xFFu);
		output[offset + 1] = (byte)((value >> 16) & 0xFFu);
		output[offset + 2] = (byte)((value >> 8) & 0xFFu);
		output[offset + 3] = (byte)(value & 0xFFu);
	}

	public static byte[] ComputeHash(byte[] data)
	{
		Sha1Hash sha1Hash = new Sha1Hash();
		sha1Hash.Update(data);
		return sha1Hash.Final();
	}

	public static string ComputeHexString(string text)
	{
		return ComputeHexString(Encoding.UTF8.GetBytes(text));
	}

	/// <summary>
	/// Each digest byte becomes two characters, giving a 40-character string.
	/// </summary>
	public static string ComputeHexString(byte[] data)
	{
		byte[] array = ComputeHash(data);
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < array.Length; i++)
		{
			byte b = array[i];
			stringBuilder.Append(b.ToString(dbwwhdx.zwpxxbil(25397)));
		}
		return stringBuilder.ToString();
	}
}
