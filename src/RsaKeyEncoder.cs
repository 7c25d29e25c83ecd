/*
 * Builds DER encodings of an RSA key held in a zwcymdtl: a version plus eight integers for the
 * private key, two integers for the public key, and SubjectPublicKeyInfo and PrivateKeyInfo forms
 * that pair either one with a fixed algorithm identifier. Every element goes through Encode, which
 * prefixes the tag and length from EncodeTagAndLength. Integers pass through EncodeInteger first
 * for sign padding. The three static byte arrays are complete elements copied in verbatim.
 */
using System;
using System.Collections.Generic;

using EASendMail;

internal class RsaKeyEncoder
{
	public static byte[] EncodePrivateKey(zwcymdtl info)
	{
		return EncodeRsaPrivateKey(info);
	}	
	
	public static byte[] EncodePublicKey(zwcymdtl info)
	{
		return EncodeRsaPublicKey(info);	
	}

	public static byte[] EncodeSubjectPublicKeyInfo(zwcymdtl info)
	{
		byte[] algorithm, publicKey, bitString, encodedBitString, content;
		int offset;

		algorithm = EncodeAlgorithmIdentifier();

		publicKey = EncodeRsaPublicKey(info);

		// no unused bits
		bitString = new byte[publicKey.Length + 1];
		bitString[0] = 0;
		Buffer.BlockCopy(publicKey, 0, bitString, 1, publicKey.Length);

		encodedBitString = Encode(zwcymdtj.zcrmqtmm, bitString);

		content = new byte[algorithm.Length + encodedBitString.Length];

		offset = 0;

		Buffer.BlockCopy(algorithm, 0, content, offset, algorithm.Length);
		offset += algorithm.Length;

		Buffer.BlockCopy(encodedBitString, 0, content, offset, encodedBitString.Length);

		return Encode(zwcymdtj.zcrmqtmq, content);
	}	
	
	public static byte[] EncodePrivateKeyInfo(zwcymdtl info)
	{
		byte[] algorithm, privateKey, octetString, content;
		int offset;
		
		algorithm = EncodeAlgorithmIdentifier();

		privateKey = EncodeRsaPrivateKey(info);

		octetString = Encode(zwcymdtj.zcrmqtmn, privateKey);

		// Content is the version, then the algorithm identifier, then the RSA private key wrapped
		// in an octet string, all inside one outer sequence.
		content = new byte[VersionZero.Length + algorithm.Length + octetString.Length];

		offset = 0;

		Buffer.BlockCopy(VersionZero, 0, content, offset, VersionZero.Length);
		offset += VersionZero.Length;

		Buffer.BlockCopy(algorithm, 0, content, offset, algorithm.Length);
		offset += algorithm.Length;

		Buffer.BlockCopy(octetString, 0, content, offset, octetString.Length);
		offset += octetString.Length;

		return Encode(zwcymdtj.zcrmqtmq, content);
	}
	
	private static byte[] EncodeAlgorithmIdentifier()
	{
		byte[] algorithmIdentifierSequence;
		int offset;

		algorithmIdentifierSequence = new byte[RsaEncryptionOid.Length + NullParameters.Length];
		offset = 0;

		Buffer.BlockCopy(RsaEncryptionOid, 0, algorithmIdentifierSequence, offset, RsaEncryptionOid.Length);
		offset += RsaEncryptionOid.Length;

		Buffer.BlockCopy(NullParameters, 0, algorithmIdentifierSequence, offset, NullParameters.Length);
		
		return Encode(zwcymdtj.zcrmqtmq, algorithmIdentifierSequence);
	}

	private static byte[] EncodeRsaPublicKey(zwcymdtl info)
	{
	  // Encodes the same two fields of info that follow the version in EncodeRsaPrivateKey, as two
	  // integers inside a sequence.
	  byte[] name = EncodeInteger(zwcymdtj.zcrmqtml, info.zirygsqv, true);
	  byte[] serialNumber = EncodeInteger(zwcymdtj.zcrmqtml, info.zirygsqw, true);

	  byte[] issuerAndSerialNumber = new byte[name.Length + serialNumber.Length];
	  int offset = 0;

	  Buffer.BlockCopy(name, 0, issuerAndSerialNumber, 0, name.Length);
	  offset += name.Length;

	  Buffer.BlockCopy(serialNumber, 0, issuerAndSerialNumber, offset, serialNumber.Length);
	  offset += serialNumber.Length;

	  return Encode(zwcymdtj.zcrmqtmq, issuerAndSerialNumber);
	}		

	private static byte[] EncodeRsaPrivateKey(zwcymdtl info)
	{
		List<byte[]> attributes = new List<byte[]>();
		int attributeSetLength = 0;
		int i;
		byte[] content;

		attributes.Add(VersionZero);
		attributes.Add(EncodeInteger(zwcymdtj.zcrmqtml, info.zirygsqv, true));
		attributes.Add(EncodeInteger(zwcymdtj.zcrmqtml, info.zirygsqw, true));
		attributes.Add(EncodeInteger(zwcymdtj.zcrmqtml, info.zirygsqx, true));
		attributes.Add(EncodeInteger(zwcymdtj.zcrmqtml, info.zirygsqy, true));
		attributes.Add(EncodeInteger(zwcymdtj.zcrmqtml, info.zirygsqz, true));
		attributes.Add(EncodeInteger(zwcymdtj.zcrmqtml, info.zirygsra, true));
		attributes.Add(EncodeInteger(zwcymdtj.zcrmqtml, info.zirygsrb, true));
		attributes.Add(EncodeInteger(zwcymdtj.zcrmqtml, info.zirygsrc, true));

		// Lengths are summed first so the content buffer is allocated once at its final size; the
		// elements are then copied in order.
		for (i = 0; i < attributes.Count; i++)
		{
			attributeSetLength += attributes[i].Length;
		}

		content = new byte[attributeSetLength];
		for (int x = 0, offset = 0; x < attributes.Count; x++)
		{
			byte[] attribute = attributes[x];
			Buffer.BlockCopy(attribute, 0, content, offset, attribute.Length);
			offset += attribute.Length;
		}

		return Encode(zwcymdtj.zcrmqtmq, content);	
	}
	
	private static byte[] EncodeTagAndLength(zwcymdtj tag, int contentLength)
	{
		// Below 0x80 the length fits in a single byte (short form).
		if (contentLength < 0x80)
		{
			return new byte[] { (byte)tag, (byte)contentLength };
		}
		else
		{
			// In long form GetLengthBytes writes the length big-endian into buffer and returns the
			// index of its first non-zero byte, so 4 - length bytes follow a 0x80 | count byte.
			// For 300 (0x012C) buffer is 00 00 01 2C, length is 2, and the result is tag, 0x82,
			// 0x01, 0x2C; for 128 it is tag, 0x81, 0x80.
			byte[] buffer = new byte[4]; // buffer for length encoding

			int length = GetLengthBytes(contentLength, buffer);
			byte[] lengthBytes = new byte[0x06 - length];
			
			lengthBytes[0x00] = (byte)tag;
			lengthBytes[0x01] = (byte)(0x84 - length);

			for (int i = length; i < buffer.Length; i++)
			{
				lengthBytes[2 + i - length] = buffer[i];
			}

			return lengthBytes;
		}
	}		
		
	private static byte[] EncodeInteger(zwcymdtj tag, byte[] content, bool tagRequired)
	{
		if (tagRequired)
		{
			// A first byte of 0x80 or more would read as negative, so a 0x00 is prepended: C1 02
			// becomes tag, 03, 00 C1 02. Empty content is encoded unchanged.
			if (content.Length > 0 && content[0] >= 0x80)
			{
				byte[] newContent = new byte[content.Length + 1];
				newContent[0] = 0x00;
				Buffer.BlockCopy(content, 0, newContent, 1, content.Length);
				
				return Encode(tag, newContent);
			}
		}
		
		return Encode(tag, content);
	}

	private static byte[] Encode(zwcymdtj tag, byte[] content)
	{
	  byte[] encodedLength = EncodeTagAndLength(tag, content.Length);
	  byte[] encodedContent = new byte[encodedLength.Length + content.Length];

	  Buffer.BlockCopy(encodedLength, 0, encodedContent, 0, encodedLength.Length);
	  Buffer.BlockCopy(content, 0, encodedContent, encodedLength.Length, content.Length);

	  return encodedContent;
	}
	
	/// <summary>
	/// On a little-endian host buffer[0] gets the most significant byte. A zero length would return
	/// 0, but the only caller passes 0x80 or more.
	/// </summary>
	private static int GetLengthBytes(int length, byte[] buffer)
	{
		int i;
		
		if(BitConverter.IsLittleEndian)
		{
			buffer[3] = (byte)(length & 0x000000ff);
			buffer[2] = (byte)((length & 0x0000ff00) >> 8);
			buffer[1] = (byte)((length & 0x00ff0000) >> 16);
			buffer[0] = (byte)((length & 0xff000000) >> 24);
		}
		else
		{
			buffer[0] = (byte)(length & 0x000000ff);
			buffer[1] = (byte)((length & 0x0000ff00) >> 8);
			buffer[2] = (byte)((length & 0x00ff0000) >> 16);
			buffer[3] = (byte)((length & 0xff000000) >> 24);
		}

		for (i = 0; i < 4; i++)
		{
			if (buffer[i] != 0)
			{
				return i;
			}
		}

		return 0;
	}	

	/// <summary>
	/// These are pre-encoded elements, copied verbatim into the outputs without passing through
	/// Encode.
	/// </summary>
	public static readonly byte[] VersionZero = new byte[]{0x02,0x01,0x00};
	public static readonly byte[] RsaEncryptionOid = new byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01};
	public static readonly byte[] NullParameters = new byte[]{0x05,0x00};
}
