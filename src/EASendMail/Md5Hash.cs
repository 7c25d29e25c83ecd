using System;
using System.Text;

namespace EASendMail
{
/// <summary>
/// Managed MD5 and HMAC-MD5 over whole byte arrays, with output in standard MD5 byte order.
/// </summary>
internal class Md5Hash
{
		/// <summary>
		/// Computes the hash value of UTF8 string by using the MD5 algorithm.
		/// </summary>
		/// <param name="x"></param>
		/// <returns>The resulting hash value of the UTF8 string, represented as a low-case hexadecimal string without "-" characters.</returns>
		public static string ComputeHex(string x)
		{
      // Null is hashed as the empty string, so it never throws.
      if ((x == null ? 0 : 1) == 0)
      {
        x = string.Empty;
      }

      byte[] bytes = Compute(Encoding.UTF8.GetBytes(x));
      StringBuilder stringBuilder = new StringBuilder();
      byte[] array = bytes;
      for (int i = 0; i < array.Length; i++)
      {
        byte b = array[i];
        // "x2" gives two lower-case hex digits per byte, so the result is always 32 characters.
        stringBuilder.Append(b.ToString("x2"));
      }
      return stringBuilder.ToString();
		}

    /// <summary>
    /// Computes the hash value of bytes by using the MD5 algorithm.
    /// </summary>
    /// <param name="x"></param>
    /// <returns>The resulting hash value of the bytes, represented as a byte array.</returns>
    public static byte[] Compute(byte[] x)
		{
      // A null input hashes the same as an empty array.
      if ((x == null ? 0 : 1) == 0)
      {
        x = new byte[0];
      }

      // These four state words must keep the standard MD5 start values, or the digests will not
      // match other MD5 implementations.
      uint num = 1732584193u;
      uint num2 = 4023233417u;
      uint num3 = 2562383102u;
      uint num4 = 271733878u;
      byte[] array = Pad(x);
      // Pad always returns a multiple of 64 bytes, so each pass reads one full block without going
      // past the end.
      for (int num5 = 0; num5 < array.Length; num5 += 64)
      {
        uint[] array2 = new uint[16];
        for (int num6 = 0; num6 < 16; num6++)
        {
          // Words are read little-endian, so the lowest byte comes first.
          array2[num6] = (uint)(array[num5 + num6 * 4] | array[num5 + num6 * 4 + 1] << 8 | array[num5 + num6 * 4 + 2] << 16 | array[num5 + num6 * 4 + 3] << 24);
        }

        // The block's starting state is saved here and added back after the 64 steps.
        uint num7 = num;
        uint num8 = num2;
        uint num9 = num3;
        uint num10 = num4;
        for (int num6 = 0; num6 < 64; num6++)
        {
          uint num11;
          uint num12;
          if (num6 < 16)
          {
            num11 = (num2 & num3) | (~num2 & num4);
            // Each quarter of the 64 steps uses its own mixing function and its own order for
            // picking message words.
            num12 = (uint)num6;
          }
          else if (num6 < 32)
          {
            num11 = (num4 & num2) | (~num4 & num3);
            num12 = (uint)((5 * num6 + 1) % 16);
          }
          else if (num6 < 48)
          {
            num11 = num2 ^ num3 ^ num4;
            num12 = (uint)((3 * num6 + 5) % 16);
          }
          else
          {
            num11 = num3 ^ (num2 | ~num4);
            num12 = (uint)(7 * num6 % 16);
          }

          // The state rotates one word per step. The value that was in num4 before this step
          // becomes the new num, after num has been used in the sum above.
          uint num13 = num4;
          num4 = num3;
          num3 = num2;
          num2 += RotateLeft(num + num11 + SineTable[num6] + array2[num12], ShiftTable[num6]);
          num = num13;
        }

        num += num7;
        num2 += num8;
        num3 += num9;
        num4 += num10;
      }

      byte[] array3 = new byte[16];
      // BitConverter writes in machine byte order. On little-endian hosts this yields the standard
      // MD5 byte layout.
      Buffer.BlockCopy(BitConverter.GetBytes(num), 0, array3, 0, 4);
      Buffer.BlockCopy(BitConverter.GetBytes(num2), 0, array3, 4, 4);
      Buffer.BlockCopy(BitConverter.GetBytes(num3), 0, array3, 8, 4);
      Buffer.BlockCopy(BitConverter.GetBytes(num4), 0, array3, 12, 4);
      return array3;
    }

		/// <summary>
		/// Computes the HMAC-MD5 value of the UTF8 string base on the specified key by using the MD5 hash algorithm. 
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns>The HMAC-MD5 value of the UTF8 string, represented as a low-case hexadecimal string without "-" characters.</returns>
		public static string HmacHex(string x, string y)
		{
			byte[] bytes = Encoding.UTF8.GetBytes((x == null) ? string.Empty : x);
			byte[] bytes2 = Encoding.UTF8.GetBytes((y == null) ? string.Empty : y);
			byte[] array = Hmac(bytes, bytes2);
			StringBuilder stringBuilder = new StringBuilder();
			byte[] array2 = array;
			for (int i = 0; i < array2.Length; i++)
			{
				byte b = array2[i];
				stringBuilder.Append(b.ToString("x2"));
			}
			return stringBuilder.ToString();
		}

    /// <summary>
    /// Computes the HMAC-MD5 value of the bytes base on the specified key by using the MD5 hash algorithm. 
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns>The HMAC-MD5 value of the bytes, represented as a low-case hexadecimal string without "-" characters.</returns>
    public static string HmacHex(byte[] x, byte[] y)
		{
			byte[] array = Hmac(x, y);
			StringBuilder stringBuilder = new StringBuilder();
			byte[] array2 = array;
			for (int i = 0; i < array2.Length; i++)
			{
				byte b = array2[i];
				stringBuilder.Append(b.ToString("x2"));
			}
			return stringBuilder.ToString();
		}

    /// <summary>
    /// Computes the HMAC-MD5 value of the bytes base on the specified key by using the MD5 hash algorithm. 
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns>The HMAC-MD5 value of the bytes, represented as a byte array.</returns>
    public static byte[] Hmac(byte[] x, byte[] y)
		{
      // A null key or message is treated as empty.
      if ((x == null ? 0 : 1) == 0)
      {
        x = new byte[0];
      }

      if ((y == null ? 0 : 1) == 0)
      {
        y = new byte[0];
      }

      byte[] array = new byte[64];
			// Keys longer than the 64-byte block are first hashed down to 16 bytes. A key of
			// exactly 64 bytes is used as it is.
			if (x.Length > 64)
			{
				x = Compute(x);
			}
			// Shorter keys are left zero-filled up to 64 bytes.
			Buffer.BlockCopy(x, 0, array, 0, x.Length);
			var b = new byte[64];
			var b2 = new byte[64];
			for (int i = 0; i < 64; i++)
			{
				// The inner and outer pads must use these two different XOR constants. The inner
				// hash covers the inner pad plus the message, and the outer hash covers the outer
				// pad plus that inner digest.
				b[i] = (byte)(array[i] ^ 0x36);
				b2[i] = (byte)(array[i] ^ 0x5C);
			}
			var array2 = new byte[64 + y.Length];
			Buffer.BlockCopy(b, 0, array2, 0, 64);
			Buffer.BlockCopy(y, 0, array2, 64, y.Length);
			var array3 = Compute(array2);
			var array4 = new byte[64 + array3.Length];
			Buffer.BlockCopy(b2, 0, array4, 0, 64);
			Buffer.BlockCopy(array3, 0, array4, 64, array3.Length);
			return Compute(array4);
		}

    /// <summary>
    /// Computes the padding bytes of the bytes for hash algorithm process.
    /// </summary>
    /// <param name="x"></param>
    /// <returns>The padding bytes of the bytes for hash algorithm process.</returns>
    private static byte[] Pad(byte[] x)
		{
			long num = (x == null) ? 0L : x.Length;
			// The padding is at least one byte and leaves length % 64 == 56, so the 8-byte length
			// fits last. For example, 3 bytes gives 53 padding bytes and 64 in total, and 56 bytes
			// gives 64 padding bytes and 128 in total.
			long num2 = (55L - num % 64L + 64L) % 64L + 1L;
			var array = new byte[num + num2 + 8L];
			if (x != null)
			{
				Buffer.BlockCopy(x, 0, array, 0, x.Length);
			}
			// The first padding byte carries the single 1 bit that follows the data.
			array[num] = 128;
			// The message length in bits goes into the last 8 bytes.
			Buffer.BlockCopy(BitConverter.GetBytes((ulong)(num * 8L)), 0, array, array.Length - 8, 8);
			return array;
		}

		/// <summary>
		/// Rotates the 32-bit unsigned integral value to the left by the specified number of bits.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns>The rotated value.</returns>
		private static uint RotateLeft(uint x, int y)
		{
			// The shift counts come from ShiftTable and are always between 4 and 23.
			return (x << y) | (x >> 32 - y);
		}

    /// <summary>
    /// Per-step additive constants, which are fixed by the MD5 standard.
    /// </summary>
    private static readonly uint[] SineTable = new uint[64]
      {
        3614090360u, 3905402710u, 606105819u, 3250441966u, 4118548399u, 1200080426u, 2821735955u, 4249261313u, 1770035416u, 2336552879u,
        4294925233u, 2304563134u, 1804603682u, 4254626195u, 2792965006u, 1236535329u, 4129170786u, 3225465664u, 643717713u, 3921069994u,
        3593408605u, 38016083u, 3634488961u, 3889429448u, 568446438u, 3275163606u, 4107603335u, 1163531501u, 2850285829u, 4243563512u,
        1735328473u, 2368359562u, 4294588738u, 2272392833u, 1839030562u, 4259657740u, 2763975236u, 1272893353u, 4139469664u, 3200236656u,
        681279174u, 3936430074u, 3572445317u, 76029189u, 3654602809u, 3873151461u, 530742520u, 3299628645u, 4096336452u, 1126891415u,
        2878612391u, 4237533241u, 1700485571u, 2399980690u, 4293915773u, 2240044497u, 1873313359u, 4264355552u, 2734768916u, 1309151649u,
        4149444226u, 3174756917u, 718787259u, 3951481745u
      };

    /// <summary>
    /// Per-step rotation counts, with four repeating values in each quarter of the steps.
    /// </summary>
    private static readonly int[] ShiftTable = new int[64]
    {
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12,
        17, 22, 7, 12, 17, 22, 5, 9, 14, 20, 5,
        9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
        4, 11, 16, 23, 4, 11, 16, 23, 4, 11,
        16, 23, 4, 11, 16, 23, 6, 10, 15, 21, 6,
        10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
    };
}
}
