/*
 * Keeps a growable byte array whose first dataLength bytes are the content and whose remaining
 * bytes are spare capacity. Every append goes through AppendRange, which calls EnsureCapacity
 * before copying and advancing the length, so the array is replaced only when spare room runs out.
 * Trimming and clearing only shrink the length and leave the array as it is. Appending, trimming
 * and ToString use the system default encoding, while the string searches use ASCII.
 */
using System;
using System.Text;
namespace EASendMail
{
	/// <summary>
	/// CByteBuffer Class
	/// </summary>
	internal sealed class ByteBuffer
	{
		private int dataLength;				// length of data buffer
		/// <summary>
		/// Its Length is the capacity. The empty initial value matters, because the constructors
		/// call GetGrowSize while this array is still empty, and GetGrowSize then returns 256.
		/// </summary>
		internal byte[] dataBuffer = new byte[0];		// data buffer

		#region Constructor/Destructor

		/// <summary>
		/// Constructor
		/// </summary>
		public ByteBuffer()
		{
			dataLength = 0;
			dataBuffer = new byte[GetGrowSize()]; // intial size
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="theLength">init length</param>
		public ByteBuffer(int theLength)
		{
			dataLength = 0;
			dataBuffer = new byte[theLength];
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="theBuffer">the byte buffer</param>
		public ByteBuffer(byte[] theBuffer)
		{
			if (theBuffer == null)
			{
				// A null source gives an empty buffer backed by a 2-byte array, built by Reset.
				Reset();
				return;
			}

			dataLength = theBuffer.Length;
			// GetGrowSize returns 256 here, so a 10-byte input still gets a 256-byte array, while
			// a 1000-byte input gets exactly 1000.
			dataBuffer = new byte[Math.Max(GetGrowSize(), dataLength)];
			Buffer.BlockCopy(theBuffer, 0, dataBuffer, 0, dataLength);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="theBuf">the data buffer</param>
		/// <param name="offset">start position index</param>
		/// <param name="size">data length</param>
		public ByteBuffer(byte[] theBuf, int offset, int size)
		{
			if (theBuf == null)
			{
				Reset();
				return;
			}

			dataLength = size;
			dataBuffer = new byte[Math.Max(GetGrowSize(), dataLength)];
			Buffer.BlockCopy(theBuf, offset, dataBuffer, 0, dataLength);
		}

		/// <summary>
		/// Deconstructor
		/// </summary>
		~ByteBuffer()
		{
			Reset();
		}

		#endregion

		#region public methods

		/// <summary>
		/// Trim all traling given string
		/// </summary>
		/// <param name="theString">given string<param>
		public void TrimEnd(string theString)
		{			
			if (theString.Length == 0)
			{
				return;
			}

			int trim_len = 0;
			int n;

			// The characters of theString form a set of bytes, not a sequence, so any trailing
			// byte equal to one of them is dropped, in any order. With content "abc\r\n\r" and
			// "\r\n", three bytes go and the length becomes 3.
			byte[] deta = System.Text.Encoding.Default.GetBytes(theString);

			for (int i=dataLength-1; i>=0; i--)
			{
				for (n=0; n<deta.Length; n++)
				{
					if (dataBuffer[i] == deta[n])
					{
						break;
					}
				}

				// If n reached the end, the byte matched nothing in the set, so trimming stops at
				// the first byte to keep.
				if (n >= deta.Length)
				{
					break;
				}

				trim_len++;
			}
			
			// Only the length shrinks. The bytes stay in the array until later appends overwrite
			// them.
			dataLength -= trim_len;
		}

		/// <summary>
		/// Append given string
		/// </summary>
		/// <param name="theString">given string<param>
		public void AppendString(string theString)
		{
			byte[] deta = System.Text.Encoding.Default.GetBytes(theString);
			AppendBytes(deta);
		}
		

		/// <summary>
		/// Trim all datas
		/// </summary>
		public void Clear()
		{
			dataLength = 0;
		}

		/// <summary>
		/// Return byte array of data buffer
		/// </summary>
		/// <returns>Byte array of data buffer</returns>
		public byte[] GetBytes()
		{
			byte[] bufdata = new byte[dataLength];
			Buffer.BlockCopy(dataBuffer, 0, bufdata, 0, dataLength);

			return bufdata;
		}

		/// <summary>
		/// Return byte array of data buffer
		/// </summary>
		/// <param name="theLength">the data byte array length</param>
		/// <returns>Byte array of data buffer</returns>
		public byte[] GetBytes(int theLength)
		{
			byte[] bufdata = new byte[theLength];
			// Copies the first theLength bytes of the backing array, counted from index 0.
			Buffer.BlockCopy(dataBuffer, 0, bufdata, 0, theLength);

			return bufdata;
		}

		#endregion

		#region private helper methods

		private void EnsureCapacity(int theLength)
		{
			// Returns only when spare room is strictly larger than the request, so an append that
			// would exactly fill the array still reallocates.
			if (dataBuffer.Length - dataLength > theLength)
			{
				return;
			}

			byte[] buftmp = dataBuffer;
			int tmplen = dataLength;

			// With capacity 256, length 250 and a request of 10, the 6 spare bytes are not enough,
			// so the new size is (256+10)*2 = 532. At 10 MiB and above, the sum grows by a fixed
			// 10 MiB instead of doubling.
			int newbufsize = dataBuffer.Length + theLength;
			if (newbufsize < 1024*1024*10)
			{
				newbufsize *=2;
			}
			else
			{
				newbufsize += 1024*1024*10;
			}
	
			dataBuffer = new byte[newbufsize];
			Buffer.BlockCopy(buftmp, 0, dataBuffer, 0, tmplen);
			dataLength = tmplen;
		}
		#endregion

		#region copy to this buffer methods

		public void AppendBytes(byte[] theBuf)
		{		
			AppendRange(theBuf, 0, theBuf.Length);
		}
		
		public void AppendRemaining(ByteReader theBuf)
		{			
			// Takes every byte of the reader's Data from its current Offset to the end of that
			// array.
			AppendRange(theBuf.Data, theBuf.Offset, theBuf.Data.Length-theBuf.Offset);
		}

		public void AppendFromReader(ByteReader theBuf, int theLength)
		{			
			AppendRange(theBuf.Data, theBuf.Offset, theLength);
		}
		
		public void AppendByte(byte theByte)
		{		
			byte[] deta = new byte[1];
			deta[0] = theByte;
			AppendBytes(deta);
		}

		public void AppendRange(byte[] theBuf, int offset, int count)
		{
			EnsureCapacity(count);
			Buffer.BlockCopy(theBuf, offset, dataBuffer, dataLength, count);
			dataLength+=count;
		}

		public void AppendBuffer(ByteBuffer theBuf)
		{
			// Copies only the other buffer's counted bytes, not its spare capacity.
			AppendRange(theBuf.dataBuffer, 0, theBuf.Length);
		}

		public void Reset()
		{
			// Like Clear, this leaves no content, so Length becomes 0.
			dataLength = 0;
			dataBuffer = new byte[2];
			dataBuffer[0] = 0;
			dataBuffer[1] = 0;
		}

		private int GetGrowSize()
		{
			// It is called only from constructors, while dataBuffer is still the empty initial
			// array, so it returns 256 there.
			if (dataBuffer.Length == 0)
			{
				return 256;		//initial size
			}

			if (dataBuffer.Length > 1024*1024*10)
			{
				return dataBuffer.Length + 1024*1024*10;
			}
	
			return dataBuffer.Length * 2;
		}
		#endregion

		#region public properties

		public int Length
		{
			get
			{
				return dataLength;
			}

		}

		#endregion

		#region search functions
		public int IndexOfString(string theString)
		{
			// Characters outside ASCII become '?', so they may not match bytes that AppendString
			// added with the default encoding.
			byte[] deta = System.Text.Encoding.ASCII.GetBytes(theString);

			return IndexOfBytes(deta);
		}

		public int IndexOfByte(byte theChar)
		{
			for (int i=0; i<dataLength; i++)
			{
				if (dataBuffer[i] == theChar)
				{
					return i;
				}
			}
			
			return -1;
		}

		public int IndexOfChar(char theChar)
		{
			// The cast keeps only the low 8 bits of the character.
			return IndexOfByte((byte)theChar);
		}


		public int IndexOfBytes(byte[] theBuf)
		{
			if (theBuf == null)
			{
				return -1;
			}

			if (theBuf.Length == 0)
			{
				return -1;
			}

			if (dataLength < theBuf.Length)
			{
				return -1;
			}
			
			for (int i=0; i<dataLength; i++)
			{
				int j = i;

				for (int n=0; n<theBuf.Length; n++)
				{
					// Running past the content means this start and every later one are too short
					// for the pattern, so the search ends.
					if (j >= dataLength)
					{
						return -1;
					}

					if (dataBuffer[j] != theBuf[n])
					{
						break;
					}

					j++;
				}

				// j advanced once per matched byte, so reaching i plus the pattern length means a
				// full match. With content "abcab" and pattern "ab", the result is 0.
				if (j >= i + theBuf.Length)
				{
					return i;
				}
			}
			
			return -1;
		}

		public int LastIndexOfString(string theString)
		{
			byte[] deta = System.Text.Encoding.ASCII.GetBytes(theString);
			return LastIndexOfBytes(deta);
		}

		public int LastIndexOfBytes(byte[] theBuf)
		{
			if (theBuf == null)
			{
				return -1;
			}

			if (theBuf.Length == 0)
			{
				return -1;
			}
		 
			// With content "abcab" and pattern "ab", the start at i=4 runs off the end and the
			// start at i=3 matches, so 3 is returned.
			for (int i=dataLength-1; i>=0; i--)
			{
				int j = i;

				for (int n=0; n<theBuf.Length; n++)
				{
					if (j >= dataLength || dataBuffer[j] != theBuf[n])
					{
						break;
					}

					j++;
				}

				if (j == i + theBuf.Length)
				{
					return i;
				}
			}
			
			return -1;
		}

		public int LastIndexOfChar(char theChar)
		{
			return LastIndexOfByte((byte)theChar);
		}

		public int LastIndexOfByte(byte theChar)
		{
			for (int i=dataLength-1; i>=0; i--)
			{
				if (dataBuffer[i] == theChar)
				{
					return i;
				}
			}
			
			return -1;
		}
		
		#endregion


		public override string ToString()
		{
			// Decodes only the counted bytes, with the same default encoding that AppendString
			// uses.
			return System.Text.Encoding.Default.GetString(dataBuffer, 0, dataLength);
		}

	}
}
