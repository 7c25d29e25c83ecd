/*
 * Encodes RSA keys as DER (PKCS#1 private and public keys, SubjectPublicKeyInfo and PKCS#8) and
 * reads such encodings back as a list of INTEGER contents. The writer builds bottom-up: each field
 * is encoded by EncodeASN1Item, and the pieces are concatenated and wrapped in an outer SEQUENCE,
 * so every length is known before its header is written. The reader walks the tree linearly and
 * collects INTEGER contents in order.
 */
using System;
using System.IO;
using System.Collections.Generic;

using SecureBlackbox;

namespace SecureBlackbox
{
	internal class SBAsn1Reader
	{
		/// <summary>
		/// Stream for the current Parse call, used by ReadLenEx; it is closed and cleared in the
		/// finally block.
		/// </summary>
		private Stream ms;

		public void Parse(byte[] buffer, int cnt)
		{
			res.Clear();

			bool firstTime = true;

			try {
				ms = new MemoryStream(buffer);

				// For a PKCS#8 key, both version integers land in res before the modulus.
				while (res.Count < cnt)
				{
					if (ms.Position >= ms.Length)
						break;

					int type = ms.ReadByte();
					int len = ReadLenEx();

					if (len < 0 || len > ms.Length - ms.Position)
						throw new InvalidDataException("ASN.1 length exceeds the available data");

					// Containers are not skipped: for BIT STRING (3), OCTET STRING (4) and
					// SEQUENCE (48) the stream stays at the start of the content, so the next pass
					// reads the nested elements.
					if (type == 3)
					{
						// skip the unused bits count and look into the content
						ms.Seek(1, SeekOrigin.Current);
						continue;
					}
					else if (type == 4)
					{
						continue;
					}
					else if (type == 48)
					{
						continue;
					}

					// Any other tag, such as an OBJECT IDENTIFIER or NULL, is passed over by its
					// length.
					if (type != 2)
					{
						ms.Seek(len, SeekOrigin.Current);
						continue;
					}

					byte[] item = new byte[len];
					ms.Read(item, 0, item.Length);

					if (firstTime)
					{
						// odd length: drop the leading zero byte
						if (len % 2 != 0)
						{
							// For example, a 1024-bit modulus with its top bit set is stored as
							// 129 bytes led by the sign-padding zero and comes out as 128 bytes.
							if (item[0] == 0)
							{
								len--;
								byte[] newItem = item;
								item = new byte[len];
								Buffer.BlockCopy(newItem, 1, item, 0, item.Length);
							}
						}
					}

					res.Add(item);
				};
			}
			finally
			{
				if (ms != null)
				{
					ms.Close();
					ms = null;
				}
			}
		}

		/// <summary>
		/// A first byte below 0x80 is the length itself; otherwise its low seven bits count the
		/// big-endian length bytes that follow, at most four, so 0x82 0x01 0x0F gives 271. At end
		/// of stream ReadByte returns -1, which takes the long-form branch with a count of 127 and
		/// throws.
		/// </summary>
		int ReadLenEx()
		{
			int len = ms.ReadByte();

			if ((len & 0x80) == 0)
			{
				return len;
			}
			else
			{
				len = len & 0x7F;

				if (len > 4)
					throw new InvalidDataException("Unsupported ASN.1 length encoding");

				byte[] lendata = new byte[4];
				// Length bytes are right-aligned in the four-byte buffer so the missing high bytes
				// stay zero.
				ms.Read(lendata, 4 - len, len);
				return bytes2int(lendata);
			}
		}

		int bytes2int(byte[] intBuff)
		{
			if (System.BitConverter.IsLittleEndian)
				return intBuff[3] + (intBuff[2] << 8) + (intBuff[1] << 16) + (intBuff[0] << 24);
			else
				return intBuff[0] + (intBuff[1] << 8) + (intBuff[2] << 16) + (intBuff[3] << 24);
		}

		/// <summary>
		/// Results of the last Parse call; each Parse clears it, so entries from an earlier call do
		/// not survive.
		/// </summary>
		public List<byte[]> res = new List<byte[]>();
	}

	internal class SBAsn1Writer
	{
		public static readonly byte[] SBASN1_RSAEncryptionObjectID = {
			6, 9, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 1, 1, 1 }; // 1.2.840.113549.1.1.1 - rsaEncryption

		public static readonly byte[] SBASN1_NULL = { 5, 0 };

		public static readonly byte[] SBASN1_Version = { 2, 1, 0 } ;

		public static byte[] EncodePkcs1PrivateKey(SBRsaKey key)
		{
			return EncodeRsaPrivateKey(key);
		}

		public static byte[] EncodePkcs1PublicKey(SBRsaKey key)
		{
			return EncodeRsaPublicKey(key);
		}

		/// <summary>
		/// Builds SEQUENCE { AlgorithmIdentifier, BIT STRING whose first content byte is the
		/// unused-bit count, followed by the RSAPublicKey }.
		/// </summary>
		public static byte[] EncodePublicKeyInfo(SBRsaKey key)
		{
			byte[] algId = EncodeAlgorithmIdentifier();
			byte[] publicKey = EncodeRsaPublicKey(key);

			byte[] bits = new byte[publicKey.Length + 1];
			bits[0] = 0; // no unused bits
			Buffer.BlockCopy(publicKey, 0, bits, 1, publicKey.Length);

			byte[] bitString = EncodeASN1Item(SBAsn1Tag.ASN1_BIT_STRING, bits);

			byte[] data = new byte[algId.Length + bitString.Length];
			int offset = 0;

			Buffer.BlockCopy(algId, 0, data, offset, algId.Length);
			offset += algId.Length;
			Buffer.BlockCopy(bitString, 0, data, offset, bitString.Length);

			return EncodeASN1Item(SBAsn1Tag.ASN1_SEQUENCE, data);
		}

		/// <summary>
		/// Builds SEQUENCE { version 0, AlgorithmIdentifier, OCTET STRING holding the PKCS#1
		/// RSAPrivateKey }.
		/// </summary>
		public static byte[] EncodePkcs8PrivateKey(SBRsaKey key)
		{
			byte[] algId = EncodeAlgorithmIdentifier();
			byte[] privateKey = EncodeRsaPrivateKey(key);
			byte[] octets = EncodeASN1Item(SBAsn1Tag.ASN1_OCTET_STRING, privateKey);

			byte[] data = new byte[SBASN1_Version.Length + algId.Length + octets.Length];
			int offset = 0;

			Buffer.BlockCopy(SBASN1_Version, 0, data, offset, SBASN1_Version.Length);
			offset += SBASN1_Version.Length;
			Buffer.BlockCopy(algId, 0, data, offset, algId.Length);
			offset += algId.Length;
			Buffer.BlockCopy(octets, 0, data, offset, octets.Length);
			offset += octets.Length;

			return EncodeASN1Item(SBAsn1Tag.ASN1_SEQUENCE, data);
		}

		static byte[] EncodeAlgorithmIdentifier()
		{
			byte[] data = new byte[SBASN1_RSAEncryptionObjectID.Length + SBASN1_NULL.Length];
			int offset = 0;

			Buffer.BlockCopy(SBASN1_RSAEncryptionObjectID, 0, data, offset, SBASN1_RSAEncryptionObjectID.Length);
			offset += SBASN1_RSAEncryptionObjectID.Length;
			Buffer.BlockCopy(SBASN1_NULL, 0, data, offset, SBASN1_NULL.Length);

			return EncodeASN1Item(SBAsn1Tag.ASN1_SEQUENCE, data);
		}

		static byte[] EncodeRsaPublicKey(SBRsaKey key)
		{
			byte[] p0 = EncodeASN1Unsigned(SBAsn1Tag.ASN1_INTEGER, key.Modulus, true);
			byte[] p1 = EncodeASN1Unsigned(SBAsn1Tag.ASN1_INTEGER, key.PublicExponent, true);

			byte[] data = new byte[p0.Length + p1.Length];
			int offset = 0;

			Buffer.BlockCopy(p0, 0, data, 0, p0.Length);
			offset += p0.Length;
			Buffer.BlockCopy(p1, 0, data, offset, p1.Length);

			return EncodeASN1Item(SBAsn1Tag.ASN1_SEQUENCE, data);
		}

		/// <summary>
		/// Fields follow PKCS#1 RSAPrivateKey order; the lengths are summed first so all items are
		/// copied into one array.
		/// </summary>
		static byte[] EncodeRsaPrivateKey(SBRsaKey key)
		{
			List<byte[]> items = new List<byte[]>();

			items.Add(SBASN1_Version);
			items.Add(EncodeASN1Unsigned(SBAsn1Tag.ASN1_INTEGER, key.Modulus, true));
			items.Add(EncodeASN1Unsigned(SBAsn1Tag.ASN1_INTEGER, key.PublicExponent, true));
			items.Add(EncodeASN1Unsigned(SBAsn1Tag.ASN1_INTEGER, key.PrivateExponent, true));
			items.Add(EncodeASN1Unsigned(SBAsn1Tag.ASN1_INTEGER, key.Prime1, true));
			items.Add(EncodeASN1Unsigned(SBAsn1Tag.ASN1_INTEGER, key.Prime2, true));
			items.Add(EncodeASN1Unsigned(SBAsn1Tag.ASN1_INTEGER, key.Exponent1, true));
			items.Add(EncodeASN1Unsigned(SBAsn1Tag.ASN1_INTEGER, key.Exponent2, true));
			items.Add(EncodeASN1Unsigned(SBAsn1Tag.ASN1_INTEGER, key.Coefficient, true));

			int length = 0;
			for (int i = 0; i < items.Count; i++)
				length += items[i].Length;

			byte[] data = new byte[length];
			int offset = 0;

			for (int i = 0; i < items.Count; i++)
			{
				byte[] item = items[i];
				Buffer.BlockCopy(item, 0, data, offset, item.Length);
				offset += item.Length;
			}

			return EncodeASN1Item(SBAsn1Tag.ASN1_SEQUENCE, data);
		}

		/// <summary>
		/// Lengths below 128 use the one-byte short form; otherwise int2bytes gives the big-endian
		/// bytes and the index of the first non-zero one. For 300 the buffer is 00 00 01 2C, start
		/// is 2, and the header becomes tag, 0x82, 0x01, 0x2C.
		/// </summary>
		static byte[] EncodeAsn1Tag(SBAsn1Tag tagClass, int length)
		{
			if (length < 0x80)
				return new byte[] { (byte)(tagClass), (byte)(length) };

			byte[] lenData = new byte[4];
			int start = int2bytes(length, lenData);

			byte[] ret = new byte[6 - start];
			int ofs = 0;

			ret[ofs++] = (byte)(tagClass);
			ret[ofs++] = (byte)(0x80 | (4 - start));

			for (int i = start; i < lenData.Length; i++)
				ret[ofs++] = lenData[i];

			return ret;
		}

		/// <summary>
		/// DER INTEGERs are signed, so with keepPositive set and the first byte's top bit on, a
		/// zero byte is prepended: 0x80 becomes 02 02 00 80.
		/// </summary>
		static byte[] EncodeASN1Unsigned(SBAsn1Tag tag, byte[] value, bool keepPositive)
		{
			if (keepPositive && value.Length != 0 && value[0] >= 0x80)
			{
				byte[] data = new byte[value.Length + 1];
				data[0] = 0;
				Buffer.BlockCopy(value, 0, data, 1, value.Length);
				return EncodeASN1Item(tag, data);
			}

			return EncodeASN1Item(tag, value);
		}

		static byte[] EncodeASN1Item(SBAsn1Tag tag, byte[] value)
		{
			byte[] header = EncodeAsn1Tag(tag, value.Length);

			byte[] ret = new byte[header.Length + value.Length];
			Buffer.BlockCopy(header, 0, ret, 0, header.Length);
			Buffer.BlockCopy(value, 0, ret, header.Length, value.Length);

			return ret;
		}

		/// <summary>
		/// On little-endian hosts this writes the value most-significant byte first and returns the
		/// index of its first non-zero byte, which EncodeAsn1Tag uses to drop leading zeros.
		/// </summary>
		static int int2bytes(int value, byte[] intBuff)
		{
			if (BitConverter.IsLittleEndian)
			{
				intBuff[3] = (byte)(value & 0xFF);
				intBuff[2] = (byte)((value >> 8) & 0xFF);
				intBuff[1] = (byte)((value >> 16) & 0xFF);
				intBuff[0] = (byte)((value >> 24) & 0xFF);
			}
			else
			{
				intBuff[0] = (byte)(value & 0xFF);
				intBuff[1] = (byte)((value >> 8) & 0xFF);
				intBuff[2] = (byte)((value >> 16) & 0xFF);
				intBuff[3] = (byte)((value >> 24) & 0xFF);
			}

			for (int i = 0; i < 4; i++)
			{
				if (intBuff[i] != 0)
					return i;
			}

			return 0;
		}
	}
}
