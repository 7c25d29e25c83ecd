/*
 * Walks an ASN.1 byte buffer as a flat run of tag-length records and collects the content bytes of
 * up to maxCount integer records (tag 0x02) into Integers. Parse opens the stream for one call,
 * and ReadLength reads from that stream, so ReadLength only works while Parse is running.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EASendMail
{
    internal class Asn1IntegerReader
    {
		private Stream stream = null;
		public List<byte[]> Integers = new List<byte[]>();

		public void Parse(byte[] abuf, int maxCount)
		{
			byte[] value;
			int bytetype = 0, e;

			int recordTypeByte;
			int readBytesInContent;

			bool isCheckingEmptyFlags = true;
			// Integers is cleared first, so after each call it holds only values from this buffer.
			Integers.Clear();

			try
			{
				stream = new MemoryStream(abuf);

				while ((bytetype < maxCount)
					    && (stream.Position < stream.Length)
					    )
				{
					recordTypeByte = stream.ReadByte();
					readBytesInContent = ReadLength();

					// Tags 0x04 and 0x30 keep their content in the stream, so that content is read
					// as further records. A 0x03 record skips only its first content byte before
					// doing the same, and any other non-integer tag has its whole content skipped.
					if (recordTypeByte == 0x04)
						continue;

					if (recordTypeByte == 0x30)
						continue;

					if (recordTypeByte == 0x03)
					{
						stream.Seek(1, SeekOrigin.Current);
						continue;
					}

					if (recordTypeByte != 0x02)
					{
						stream.Seek(readBytesInContent, SeekOrigin.Current);
					}
					else
					{
						value = new byte[readBytesInContent];
						stream.Read(value, 0, value.Length);
						e = readBytesInContent;

						if (isCheckingEmptyFlags)
						{
							// An odd-length integer that starts with a zero byte loses that byte,
							// so 129 bytes starting with 0x00 become 128. An even-length value
							// keeps its leading zero.
							if (e % 2 != 0)
							{
								if (value[0] == 0)
								{
									e--;
									byte[] tmpbuff = value;
									value = new byte[e];
									Buffer.BlockCopy(tmpbuff, 1, value, 0, value.Length);
								}
							}
						}

						Integers.Add(value);
						bytetype++;
					}
				}
			}
			finally
			{
				if(stream != null)
				{
					stream.Close();
					stream = null;
				}
			}
		}

		private int ReadLength()
		{
			byte[] ncbuff;
			int len = stream.ReadByte();

			// A length byte below 0x80 is the length itself. Otherwise its low seven bits count
			// the length bytes that follow, which are placed at the right end of a four-byte
			// buffer: 0x82 0x01 0x01 fills {0,0,1,1} and gives 257.
			if ((len & 0x80) == 0)
				return len;

			int bp = len & ~0x80;

			ncbuff = new byte[4];
			stream.Read(ncbuff, 4 - bp, bp);
			len = ToInt32(ncbuff);

			return len;
		}

		private int ToInt32(byte[] buffer)
        {
            if (BitConverter.IsLittleEndian)
            {
                // On little-endian hosts buffer[0] is the most significant byte, so {0,0,1,1}
                // gives 256 + 1.
                return (int)(buffer[3] + (buffer[2] << 8) + (buffer[1] << 16) + (buffer[0] << 24));
            }

            return (int)(buffer[0] + (buffer[1] << 8) + (buffer[2] << 16) + (buffer[3] << 24));
        }
    }
}
