/*
 * Pulls INTEGER contents out of DER bytes in one flat pass. SEQUENCE and OCTET STRING headers are
 * stepped into rather than skipped, and BIT STRING contents are entered after their unused-bits
 * byte. Other types are skipped by length, and each INTEGER's bytes go into Items. ReadLength and
 * ToInt32 work on the shared stream field, which exists only during Read.
 */
using System;
using System.IO;
using System.Collections.Generic;

internal class DerIntegerReader
{
	private Stream stream;
	public List<byte[]> Items = new List<byte[]>();
	
	/// <summary>
	/// reads INTEGER values from DER encoded data
	/// </summary>
	/// <param name="data">DER encoded data</param>
	/// <param name="maxCount">maximum number of values to read</param>
	public void Read(byte[] data, int maxCount)
	{
		int i = 0;
		int tag, length = 0;
		// Results from an earlier call are discarded.
		Items.Clear();
		bool ReplaceFirstZeroByte = true;
		try
		{
			stream = new MemoryStream(data);

			// maxCount counts INTEGERs only; entered or skipped elements don't use it up.
			while (i < maxCount && stream.Position < stream.Length)
			{
				tag = stream.ReadByte();
				length = ReadLength();

				// octet string
				if (tag == 0x04)
				{
					continue;
				}

				// sequence
				if (tag == 0x30)
				{
					continue;
				}

				// bit string, skip the unused bits byte
				if (tag == 0x03)
				{
					stream.Seek(1, SeekOrigin.Current);
					continue;
				}

				if (tag != 0x02)
				{
					stream.Seek(length, SeekOrigin.Current);
				}
				else
				{
					// item
					byte[] buffer = new byte[length];
					stream.Read(buffer, 0, buffer.Length);
					
					if (ReplaceFirstZeroByte)
					{
						int nlen = length;
						// An odd length with a 0x00 first byte drops that byte, so 129 bytes
						// starting 00 become 128; even lengths keep a leading zero.
						if (nlen % 2 != 0)
						{
							if (buffer[0] == 0)
							{
								nlen--;
								byte[] nbuffer = buffer;
								buffer = new byte[nlen];
								Buffer.BlockCopy(nbuffer, 1, buffer, 0, buffer.Length);
							}
						}
					}

					Items.Add(buffer);
					i++;
				}
			}
		}
		finally
		{
			if (stream != null)
			{
				stream.Close();
				stream = null;
			}
		}
	}
	
	private int ReadLength()
	{
		int length = stream.ReadByte();

		if( (length & 0x80) == 0x00 ) 
		{
			// short form
			return length;
		}

		// long form
		int count = length & 0x7f;
		byte[] lengthBytes = new byte[4];
		// In long form the count bytes are right-aligned in a 4-byte buffer, so 0x82 0x01 0x00
		// fills 00 00 01 00 and gives 256 on a little-endian host.
		stream.Read(lengthBytes, 4 - count, count);
		return ToInt32(lengthBytes);
	}

	private int ToInt32(byte[] value)
	{
		if(BitConverter.IsLittleEndian)
		{
			return 	value[3] + 
				(value[2] << 8) +
				(value[1] << 16) +
				(value[0] << 24);
		}
		else
		{
			return 	value[0] + 
				(value[1] << 8) +
				(value[2] << 16) +
				(value[3] << 24);
		}
	}
}
