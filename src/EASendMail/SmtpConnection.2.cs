using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace EASendMail
{
	/// <summary>
	/// SmtpConnection is instance of an established connection with in SMTP Connection Pool
	/// </summary>
	internal class SmtpConnection : IDisposable
	{
		/// <summary>
		/// Server SmtpClient refer to
		/// </summary>
		SmtpClient m_Server;

		/// <summary>
		/// connection stream
		/// </summary>
		Stream m_Stream;

		/// <summary>
		/// decoding stream
		/// </summary>
		ByteDecodeStream m_DecodeStream;

		/// <summary>
		/// is data sent and received through the decoding stream
		/// </summary>
		bool m_UseDecodeStream;

		/// <summary>
		/// is connection encrypted
		/// </summary>
		bool m_SecureConnection;

		/// <summary>
		/// is connection disposed
		/// </summary>
		bool m_Disposed;

		private SmtpServer m_OrgSmtpSver;
		private Limit m_Limit;

		private ByteDataBuffer m_Buffer = new ByteDataBuffer();

		/// <summary>
		/// received data that has not been consumed yet
		/// </summary>
		private ByteDataBuffer m_PendingData = new ByteDataBuffer();

		/// <summary>
		/// Construct
		/// </summary>
		private SmtpConnection(
			SmtpClient server,
			System.Net.Sockets.Socket socket,
			SmtpServer smtpServer)
		{
			m_Server = server;
            m_Server.TraceLog.Write(ResourceStrings.Get(19982));
			// The stream owns the socket, so disposing the stream closes the socket.
			m_Stream = new NetworkStream(socket, true);
            m_Server.TraceLog.Write("Connection stream binded.");

            // Timeout is in seconds; the stream timeouts are in milliseconds.
            m_Stream.ReadTimeout = server.Timeout * 1000;
			m_Stream.WriteTimeout = server.Timeout * 1000;
			m_OrgSmtpSver = smtpServer;
		}

		public bool SecureConnection
		{
			get
			{
				return m_SecureConnection;
			}
			private set
			{
				m_SecureConnection = value;
			}
		}

		public static SmtpConnection Create(
			SmtpClient server,
			System.Net.Sockets.Socket socket,
			SmtpServer smtpServer)
		{
			return new SmtpConnection(server, socket, smtpServer);
		}

		public SmtpServer Server
		{
			get
			{
				return m_OrgSmtpSver; 
			}
		}

		public Stream BaseStream
		{
			get 
			{ 
				return m_Stream; 
			}
		}


        /// <summary>
        /// Send bytes to stream
        /// </summary>
        /// <param name="buffer">bytes to be sent</param>
        /// <param name="offset">offset of bytes to be sent</param>
        /// <param name="count">the number of bytes to sent</param>
        public void SendData(
			byte[] buffer,
			int offset,
			int count)
		{
			if(m_UseDecodeStream)
			{
                WriteEncoded(buffer, offset, count);
			}
			else
			{
                WriteRaw(buffer, offset, count);
			}
		}

        /// <summary>
        /// Always raw, even when the decoding stream is active.
        /// </summary>
        public void SendDataNewLine(byte[] buffer, int offset, int count)
        {
            WriteRaw(buffer, offset, count);
        }

        /// <summary>
        /// Send bytes to stream
        /// </summary>
        /// <param name="buffer">the bytes to be sent</param>
        public void SendData(byte[] buffer)
		{
			// Always raw, bypassing the decoding stream.
			WriteRaw(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Send bytes to stream
        /// </summary>
        /// <param name="buffer">the bytes to be sent</param>
        /// <param name="offset">offset of bytes to be sent</param>
        /// <param name="count">size of bytes to be sent</param>
        private void WriteRaw(byte[] buffer, int offset, int count)
		{
			IAsyncResult result;

			result = m_Stream.BeginWrite(
				buffer, 
				offset, 
				count, 
				null, 
				null);

			WaitIdle(result);

			m_Stream.EndWrite(result);
		}

        /// <summary>
        /// Send text to server
        /// </summary>
        /// <param name="text">text to be sent</param>
        public void SendData(String text)
		{
			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(text);
            SendDataCmd(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Send bytes to stream
        /// </summary>
        /// <param name="buffer">the bytes to be sent</param>
        /// <param name="offset">offset of bytes to be sent</param>
        /// <param name="count">the number of bytes to sent</param>
        public void SendDataCmd(
			byte[] buffer,
			int offset,
			int count)
		{
			SendData(buffer, offset, count);
		}

		/// <summary>
		/// Read response lines from server
		/// </summary>
		/// <returns>response lines</returns>
		public String[] ReadResponse()
		{
			String line;
			int index;

			List<String> lines = new List<String>();
			do
			{
				line = ReadLine().ToString(EASendMail.SmtpClient.ResponseDecoding);

				index = line.IndexOfAny(
					" -".ToCharArray());

				lines.Add(line);

				// The first space or '-' decides: a space, or neither, ends the reply; a '-' marks a
				// continuation of a multi-line reply.
				if(index == -1 || line[index] == ' ')
				{
					break;
				}
			}
			while(true);

			return lines.ToArray();
		}
		
		internal void WriteSight(
			byte[] data,
			int offset,
			int count,
			bool skipHeader
			)
		{
			byte[] terminator;
			byte[] sendBuffer;

			int position;
			ByteDataBuffer headerPrefix;
			bool skipFolded;

			int lineStart, lineEnd;
			ByteDataBuffer line;
			    
            // The expected total starts at count plus the 5 terminator bytes; later steps raise or
            // lower it as bytes are added or removed, so progress can end at 100%.
            m_Limit = new Limit(m_Server, count + 5);
			
			bool inBody = false;

			ByteDataBuffer source = ((offset == 0) && 
				(count == data.Length)) ? 
				new ByteDataBuffer(data) : 
				new ByteDataBuffer(data, offset, count);
			
			// CRLF "." CRLF ends the DATA section for the server.
			terminator = new byte[]{(byte)13, (byte)10, (byte)46, (byte)13, 
												   (byte)10};

			// The room past 8192 lets the 5-byte terminator be appended after the last line
			// without another flush.
			sendBuffer = new byte[8192 + terminator.Length + 5];

			position = 0;
			headerPrefix = (ByteDataBuffer)ResourceStrings.Get(13452);
			skipFolded = false;

			for (lineStart = 0; (lineEnd = source.IndexOf((byte)10, lineStart)) != -1; )
			{
				lineEnd++;
				line = source.SubData(lineStart, lineEnd - lineStart);
				lineStart = lineEnd;

				// The first blank line divides header from body; header removal only happens
				// before it.
				if (!inBody && ByteDataBuffer.IsBlankLine(line))
				{
					inBody = true;
					skipFolded = false;
				}

				// continuation lines of a removed header are removed too
				if (skipFolded && (line[0] == ' ' || line[0] == '\t'))
				{
					// Dropped bytes come off the expected total so the reported progress still
					// reaches the end.
					m_Limit.WriteSpace(-line.Length);
					line.Reset();
					continue;
				}

				skipFolded = false;

				// Only lines starting with the header prefix are dropped, and only when skipHeader
				// is set; the folded lines after it are dropped by the check above.
				if (!inBody && skipHeader &&
					ByteDataBuffer.Compare(headerPrefix, 0, line, 0, headerPrefix.Length) == 0)
				{
					m_Limit.WriteSpace(-line.Length);
					line.Reset();
					skipFolded = true;
					continue;
				}

				position = AppendLine(sendBuffer, 8192, position, 
					line.ToArray());
			}

			// Trailing bytes after the last LF form one more line; it is still appended even when
			// it has no LF of its own.
			if (lineStart < source.Length)
			{
				line = source.SubData(lineStart);

				if (!inBody && skipHeader)
				{
					if (ByteDataBuffer.Compare(headerPrefix, 0, line, 0, headerPrefix.Length) == 0)
					{
						m_Limit.WriteSpace(-line.Length);
						line.Reset();
					}
				}
				else
				{
					if (skipFolded && (line[0] == ' ' || line[0] == '\t'))
					{
						m_Limit.WriteSpace(-line.Length);
						line.Reset();
					}
				}

				position = AppendLine(sendBuffer, 8192, position, 
					line.ToArray());
			}

			Buffer.BlockCopy(terminator, 0, sendBuffer, position, terminator.Length);
			position += terminator.Length;

			m_Limit.WriteData(sendBuffer, 0, position);
			m_Limit.WriteEnd();
			
			// Cleared so that Dispose does not end the progress report a second time; it stays set
			// only if sending throws partway.
			m_Limit = null;

			SendData(sendBuffer, 0, position);
            m_Server.WriteStatusLog("Send: Buffered");
		}
		
		private int AppendLine(
			byte[] buffer,
			int size,
			int position,
			byte[] line
			)
		{
			// A line emptied by header removal adds nothing.
			if (line.Length == 0)
			{
				return position;
			}

			// Needs room for the line plus 2: one byte for dot-stuffing and one for the added CR.
			// The buffered bytes are reported before they are sent.
			if ((size - position) < (line.Length + 2))
			{
				//Report.
				m_Limit.WriteData(buffer, 0, position);

				//flush data buffer to network.
				SendData(buffer, 0, position);
				
				//Reset base til buffer is empty.
				position = 0;

				if (size < line.Length + 2)
				{
					byte[] large = new byte[line.Length + 3];
					int length = AppendLine(large, large.Length, 0, line);
					m_Limit.WriteData(large, 0, length);
					SendData(large, 0, length);
					return 0;
				}
			}
			// Dot-stuffing: a line starting with '.' gets an extra dot so the server does not read
			// it as the end of data; the extra byte is added to the expected total.
			if (line[0] == '.')
			{
				buffer[position++] = (byte)'.';
				m_Limit.WriteSpace(1);
			}
			Buffer.BlockCopy(line, 0, buffer, position, line.Length);
			position += line.Length;

			// line ends in CR: only the LF is added, so no bare CR is sent
			if (buffer[position - 1] == 13)
			{
				buffer[position++] = 10;
				m_Limit.WriteSpace(1);
				return position;
			}

			// line has no LF at all
			if (buffer[position - 1] != 10)
			{
				buffer[position++] = 13;
				buffer[position++] = 10;
				m_Limit.WriteSpace(2);
				return position;
			}

			// line already ends with CRLF
			if (position != 1 && buffer[position - 2] == 13)
			{
				return position;
			}

			// The last byte is taken to be a bare LF. It becomes CR, then LF follows, so "abc\n"
			// (4 bytes) goes out as "abc\r\n" (5 bytes).
			buffer[position - 1] = 13;
			buffer[position++] = 10;
			m_Limit.WriteSpace(1);

			return position;
		}

		/// <summary>
		/// read bytes from stream
		/// </summary>
		/// <param name="buffer">buffer to put the bytes in</param>
		/// <param name="offset">offset of buffer to put the results in</param>
		/// <param name="count">the number of bytes to read</param>
		/// <returns>the number of bytes actually read</returns>
        public int RecieveData(
			byte[] buffer,
			int offset,
			int count)
		{
			if(m_UseDecodeStream)
			{
				return ReadDecoded(buffer,
					offset, count);
			}

			return ReadRaw(buffer,
				offset, count);
		}

        /// <summary>
        /// Send bytes to stream
        /// </summary>
        /// <param name="buffer">the bytes to be sent</param>
        /// <param name="offset">offset of bytes to be sent</param>
        /// <param name="count">the number of bytes to sent</param>
        internal void SendTrackInternal(
			byte[] buffer,
			int offset,
			int count)
		{
			WriteRaw(buffer, offset, count);
		}
		
		internal int RecieveTrackInternal(
			byte[] buffer,
			int offset,
			int count)
		{
			return ReadRaw(buffer, offset, count);
		}
		

        /// <summary>
        /// read bytes from stream
        /// </summary>
        /// <param name="buffer">buffer to put the bytes in</param>
        /// <param name="offset">offset of buffer to put the results in</param>
        /// <param name="count">the number of bytes to read</param>
        /// <returns>the number of bytes actually read</returns>
        private int ReadRaw(
			byte[] buffer,
			int offset,
			int count)
		{
			IAsyncResult result;

            // Bytes left by FlushSocketBuffer or by an earlier decode are served first, up to
            // count, without touching the network.
            if (m_PendingData.Length > 0)
            {
                int size = m_PendingData.Length < count ?
                    m_PendingData.Length : count;
                Buffer.BlockCopy(m_PendingData.Buffer, 0, buffer, offset, size);
                m_PendingData = m_PendingData.SubData(size);
                return size;
            }
			else
			{
				result = m_Stream.BeginRead(
					buffer, 
					offset, 
					count, 
					null, 
					null);

				WaitIdle(result);

				int read = m_Stream.EndRead(result);

				// A zero-byte read means the peer closed the connection; it is raised as HostDown
				// so callers never loop on zero.
				if(read <= 0)
				{
					throw new System.Net.Sockets.SocketException(
						(int)SocketError.HostDown);
				}

				return read;
			}	
		}


		private void WriteEncoded(
			byte[] buffer,
			int offset,
			int count)
		{
			// Data is split into blocks no larger than the decoder allows, and each block is
			// encoded and written separately.
			int blockSize = m_DecodeStream.GetMaxBlockSize();

			for(int remain = count; remain>0; remain -= blockSize)
			{
				blockSize = remain>blockSize?blockSize:remain;

				byte[] bytesTemp = m_DecodeStream.Encode(buffer, 
					offset, blockSize);

				WriteRaw(bytesTemp, 0, bytesTemp.Length);
				
				offset += blockSize;
			}
		}

		private int ReadDecoded(
			byte[] buffer,
			int offset,
			int count)
		{
			int size;
			MemoryStream memStream;
            bool memStreamCleaned;
            byte[] bytes = null;

            if (m_PendingData.Length > 0)
            {
                size = m_PendingData.Length < count ?
                    m_PendingData.Length : count;
                Buffer.BlockCopy(m_PendingData.Buffer, 0, buffer, offset, size);
                m_PendingData = m_PendingData.SubData(size);
                return size;
            }

			memStream = new MemoryStream();
            try
            {
                int read;

                while (true)
                {
                    // Bytes left over from the previous decode are fed back before any new network
                    // read.
                    if (!m_DecodeStream.HasEndChunk)
                    {
                        byte[] bytesTemp = new byte[4096 + 1];
                        read = ReadRaw(bytesTemp, 0, 4096);

                        memStream.Write(bytesTemp, 0, read);
                    }
                    else
                    {
                        //take out the data left over from the previous decoding
                        memStream.Write(m_DecodeStream.EndChunk, 0, m_DecodeStream.EndChunk.Length);
                        m_DecodeStream.ResetEOF();
                    }

                    memStreamCleaned = false;
                    bytes = m_DecodeStream.Decode(memStream.ToArray(),
                                        0, (int)memStream.Length, ref memStreamCleaned);

                    if (bytes != null)
                    {
                        size = bytes.Length > count ? count : bytes.Length;
                        Buffer.BlockCopy(bytes, 0, buffer, offset, size);

                        if (bytes.Length > count)
                        {
                            // Decoded bytes beyond count are kept for the next call: 100 decoded
                            // with count 40 copies 40 and keeps 60.
                            m_PendingData = new ByteDataBuffer(bytes, size, bytes.Length - count);
                        }

                        break;
                    }

                    //clean memory stream automatially
                    if (memStreamCleaned == true)
                    {
                        memStream.SetLength(0);
                    }
                }
            }
            finally
            {
                if (memStream != null)
                {
                    memStream.Dispose();
                }
            }

            return size;
		}

		/// <summary>
		/// read a line from stream
		/// </summary>
		/// <returns>line bytes read from stream</returns>
		public ByteDataBuffer ReadLine()
		{
			int index;
			
			while(true)
			{
				// The returned line includes its LF; bytes after it stay buffered for the next
				// call.
				index = m_Buffer.IndexOf((byte)'\n', 0);

				if(index != -1)
				{
					ByteDataBuffer line = m_Buffer.SubData(0, index + 1);
					m_Buffer = m_Buffer.SubData(index + 1);

					return line;
				}

				byte[] buffer = new byte[2048 + 1];
				
				int count = this.RecieveData(
					buffer,
					0,
					buffer.Length - 1);

				m_Buffer = ByteDataBuffer.AppendBuffer(m_Buffer,buffer,0,count);

			}
		}

		/// <summary>
		/// Flush buffer 
		/// </summary>
		public void FlushSocketBuffer()
		{
            if (m_Buffer.Length == 0)
            {
                return;
            }

            // Bytes already pulled into the line buffer go ahead of pending data, so raw reads
            // after a switch see them first and in order.
            m_PendingData = ByteDataBuffer.Concat(m_Buffer, m_PendingData);
            m_Buffer.Reset();
        }
		
		/// <summary>
		/// Receieve data
		/// </summary>
		/// <param name="buffer">buffer to put the bytes in</param>
		/// <param name="offset">offset of buffer to put the results in</param>
		/// <param name="count">the number of bytes to read</param>
		/// <param name="readAll">read until all requested bytes are received</param>
		/// <returns>the number of bytes actually read</returns>
		public int ReceiveTrack(
			byte[] buffer,
			int offset,
			int count,
			bool readAll)
		{
			if(readAll == false)
			{
				return RecieveData(buffer, offset, count);
			}
			else
			{
				//large mail
				int remain = count;

				// RecieveData returns only what is available, so this loops until exactly count
				// bytes have arrived.
				while(remain > 0)
				{
					int read = 
						RecieveData(buffer,
						offset, remain);
					
					remain -= read;
					offset += read;

				}

				return count;
			}
		}
		
		/// <summary>
		/// Establish the secure connection
		/// </summary>
		/// <param name="useDecodeStream">true to use the internal decoding stream, false to use SslStream</param>
		/// <param name="protocols">SSL protocols for SslStream</param>
		public void SetFlush(bool useDecodeStream, int protocols)
		{
			if(useDecodeStream)
			{
                StartDecodeStream();
			}
			else
			{
				StartSslStream(protocols);
			}
		}
		
		private void StartDecodeStream()
		{
            m_Server.TraceLog.Write("SocketBufferSize is not greater than 0.");

            m_DecodeStream = new ByteDecodeStream();
            m_DecodeStream.Connect(IntPtr.Zero, m_OrgSmtpSver.Server, this, m_Server);

            m_Server.TraceLog.Write(ResourceStrings.Get(14145));

            m_DecodeStream.Complete();

            m_Server.TraceLog.Write("SSL connection established.");

			// Set only after the handshake completes, so traffic during Connect and Complete does
			// not go through WriteEncoded or ReadDecoded.
			m_UseDecodeStream = true;
			SecureConnection = true;
		}
		
		private void StartSslStream(int protocols)
		{
			// A connection that is already encrypted is not wrapped again.
			if(m_SecureConnection)
			{
				return;
			}

			// leaveInnerStreamOpen is false, so disposing the SslStream also closes the network
			// stream and its socket.
			SslStream sslStream = new SslStream(
                m_Stream,
                false,
                new RemoteCertificateValidationCallback(ValidateServerCertificate),
                null);

            IAsyncResult result;

            // 0 or Default leaves the protocol choice to the framework.
            if (protocols == 0 || protocols == (int)SslProtocols.Default)
            {
                result = sslStream.BeginAuthenticateAsClient(m_OrgSmtpSver.Server, null, null);
            }
            else
            {
                result = sslStream.BeginAuthenticateAsClient(m_OrgSmtpSver.Server, null,
                                    (SslProtocols)protocols, false, null, null);
            }

            WaitIdle(result);

            sslStream.EndAuthenticateAsClient(result);

            // From here on, every raw read and write goes through the encrypted stream.
            m_Stream = sslStream;
            m_Server.LastUsedSslProtocol = sslStream.SslProtocol;
            m_SecureConnection = true;
		}

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        { 
            return m_Server.ValidateServerCertificate(sender, certificate, chain, sslPolicyErrors); 
        }

		/// <summary>
		/// Blocks until the async operation finishes, polling every 100 ms so OnWaiting runs;
		/// throws TimedOut after Timeout seconds.
		/// </summary>
		private void WaitIdle(IAsyncResult result)
		{
            DateTime dataBegin = DateTime.Now;

            while (!result.AsyncWaitHandle.WaitOne(100, false))
            {
                if (dataBegin.AddSeconds(m_Server.Timeout) < DateTime.Now)
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }

                m_Server.OnWaiting();
            }
        }

		public void Close()
		{
			Dispose();
		}

        /// <summary>
        /// Why added destructor?. That is a protection when developer forget to close SmtpConnection.
        /// </summary>
        ~SmtpConnection()
        {
            // Do not call conn.Close() in destructor, some property already dispose.
            Dispose(false);
        }

        /// <summary>
        /// Close connection and clear resource
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose or Close calls do nothing.
            if (m_Disposed)
            {
                return;
            }

            // On the finalizer path managed objects are not touched; the connection is only marked
            // disposed.
            if (disposing)
            {
                if (m_Stream != null)
                {
                    m_Stream.Dispose();
                    m_Stream = null;
                }

                if (m_Server != null)
                {
                    m_Server = null;
                }

                // Non-null only if WriteSight stopped partway.
                if (m_Limit != null)
                {
                    m_Limit.WriteEnd();
                    m_Limit = null;
                }

                if (m_DecodeStream != null)
                {
                    m_DecodeStream.Close();
                    m_DecodeStream = null;
                }
            }

            m_Disposed = true;
        }

        /// <summary>
        /// Tracks sent bytes against an expected total for progress reports. The total is raised
        /// whenever more has been written, so the reported count never exceeds it.
        /// </summary>
        private class Limit
        {
            int m_Wrote;
            int m_Limit;
            SmtpClient m_Client;
            public Limit(SmtpClient client, int size)
            {
                m_Limit = size;

                m_Client = client;

                m_Client.ReportSendededSize(0, size);
            }

            public void WriteData(byte[] buffer, int offset, int count)
            {
                m_Wrote += count;

                if (m_Wrote > m_Limit)
                {
                    m_Limit = m_Wrote;
                }

                m_Client.LogSentData(buffer, offset, count);
                m_Client.ReportSendededSize(m_Wrote, m_Limit);
            }

            /// <summary>
            /// Negative sizes lower the expected total for removed bytes; positive sizes raise it
            /// for added bytes.
            /// </summary>
            public void WriteSpace(int size)
            {
                m_Limit += size;
            }

            public void WriteEnd()
            {
                // After this the client is dropped, so WriteData must not be called again.
                m_Client = null;
            }
        }
    }
}
