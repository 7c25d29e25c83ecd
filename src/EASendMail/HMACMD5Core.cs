/*
 * Computes HMAC-MD5 over a 64-byte block. The key is padded, or hashed first if too long, then
 * XORed into inner and outer pads, and the message passes through MD5Core.GetHash twice. The
 * string overloads encode their inputs as UTF-8 and return the 16-byte result as 32 lowercase hex
 * digits.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using EASendMail;

namespace EASendMail
{
	sealed class HMACMD5Core
	{
		public static string GetHashString(string key, string source)
		{
			if (key == null)
			{
				key = String.Empty;
			}
			if (String.IsNullOrEmpty(source))
			{
				source = String.Empty;
			}

			// Null or empty arguments have already become empty strings, so even an all-empty call
			// yields a full 32-character digest.
			byte[] pbHmacMd5 = HMACMD5Core.GetHash(System.Text.Encoding.UTF8.GetBytes(key), System.Text.Encoding.UTF8.GetBytes(source));
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (byte @byte in pbHmacMd5)
			{
				sb.Append(@byte.ToString("x2"));
			}
			return sb.ToString();
		}

		public static string GetHashString(byte[] key, byte[] source)
		{
			byte[] pbHmacMd5 = HMACMD5Core.GetHash(key, source);
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (byte @byte in pbHmacMd5)
			{
				sb.Append(@byte.ToString("x2"));
			}
			return sb.ToString();
		}

		public static byte[] GetHash(byte[] key, byte[] source)
		{
			if (key == null)
			{
				key = new byte[0];
			}
			if (source == null)
			{
				source = new byte[0];
			}

			byte[] k = new byte[64];
			// A key longer than the block is replaced by its 16-byte MD5. A shorter key is kept,
			// and the rest of k stays zero, so a 5-byte key leaves 59 trailing zero bytes.
			if (key.Length > 64)
			{
				key = MD5Core.GetHash(key);
			}
			Buffer.BlockCopy(key, 0, k, 0, key.Length);
			byte[] ki = new byte[64];
			byte[] ko = new byte[64];
			for (int v = 0; v < 64; v++)
			{
				ki[v] = (byte)(k[v] ^ 0x36);
				ko[v] = (byte)(k[v] ^ 0x5C);
			}
			byte[] h1 = new byte[64 + source.Length];
			Buffer.BlockCopy(ki, 0, h1, 0, 64);
			Buffer.BlockCopy(source, 0, h1, 64, source.Length);
			byte[] h1Hash = MD5Core.GetHash(h1);
			byte[] h = new byte[64 + h1Hash.Length];
			Buffer.BlockCopy(ko, 0, h, 0, 64);
			Buffer.BlockCopy(h1Hash, 0, h, 64, h1Hash.Length);
			return MD5Core.GetHash(h);
		}

	}
}
