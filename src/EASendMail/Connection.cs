/*
 * Wraps a connected socket for an SMTP session, sending and receiving bytes in the clear, through
 * an SslStream, or through a SecureChannel that encrypts and decrypts records itself. Writes go
 * through Send, which picks a path by m_ssl, and reads go through Receive, with GetLine and
 * GetLineStringArray building LF-terminated reply lines on top of it. Two buffers hold read-ahead
 * bytes: m_lineBufferReceived for a partial line and m_byteReceived for surplus data, and
 * ReleaseLineBuffer moves the first into the second so plain reads see them. SendDataBuffer
 * normalizes and dot-stuffs message content and reports progress through the nested Counter. Every
 * blocking write, read and SslStream handshake waits in WaitFor, which enforces the client
 * timeout.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Threading;

using System.Security;

namespace EASendMail
{
    /// <summary>
    /// Instances come only from Create, since the constructor is private; the connection owns its
    /// stream and, through it, the socket.
    /// </summary>
    internal class Connection : IDisposable
    {
        /// <summary>
        /// Supplies the timeout, tracer, events and certificate validation; Dispose clears it.
        /// </summary>
        private SmtpClient m_client;
        /// <summary>
        /// Starts as a NetworkStream over the socket; SetSSL replaces it with an SslStream layered
        /// on the previous stream.
        /// </summary>
        private Stream m_stream;
        /// <summary>
        /// Set only by SetNativeSSL.
        /// </summary>
        private SecureChannel m_secureChannel;

        /// <summary>
        /// True only after SetNativeSSL; it routes Send and Receive through the SecureChannel. The
        /// SslStream path leaves it false because encryption then happens inside m_stream.
        /// </summary>
        private bool m_ssl;
        /// <summary>
        /// Set by both TLS setups; SetSSL returns early once it is true.
        /// </summary>
        private bool m_sslSocket;
        private SmtpServer m_server;
        /// <summary>
        /// Exists only while SendDataBuffer runs; AppendLine reports through it.
        /// </summary>
        private Counter m_counter;
        private bool m_bDisposed;

        /// <summary>
        /// Data already read but not yet handed out; Receive_RAW and Receive_SSL drain it before
        /// touching the network.
        /// </summary>
        private Buffer m_byteReceived = new Buffer();
        /// <summary>
        /// Bytes GetLine read past the last LF it returned.
        /// </summary>
        private Buffer m_lineBufferReceived = new Buffer();

        private Connection(SmtpClient client, Socket socket, SmtpServer server)
        {
            m_client = client;
            m_client.Tracer.Write(StringTable.Get(28458));
            m_stream = new NetworkStream(socket, true); // own the socket
            m_client.Tracer.Write(StringTable.Get(28426));
            // Timeout is in seconds and stream timeouts are in milliseconds, so 30 becomes 30000.
            m_stream.WriteTimeout = client.Timeout * 1000;
            m_stream.ReadTimeout = client.Timeout * 1000;
            m_server = server;
        }

        public bool SslSocket
        {
            get { return m_sslSocket; }
            private set { m_sslSocket = value; }
        }

        public static Connection Create(SmtpClient client, Socket socket, SmtpServer server)
        {
            return new Connection(client, socket, server);
        }

        public SmtpServer SmtpServer
        {
            get { return m_server; }
        }

        public Stream RawStream
        {
            get { return m_stream; }
        }

        /// <summary>
        /// With SslStream the raw write is already encrypted because m_stream was replaced, so only
        /// native mode needs Send_SSL.
        /// </summary>
        public void Send(byte[] buffer, int offset, int count)
        {
            if (m_ssl)
            {
                Send_SSL(buffer, offset, count);
            }
            else
            {
                Send_RAW(buffer, offset, count);
            }

        }

        /// <summary>
        /// Skips the SecureChannel but still writes to m_stream, so after SetSSL the bytes still
        /// pass through SslStream.
        /// </summary>
        public void SendUnencrypted(byte[] buffer, int offset, int count)
        {
            Send_RAW(buffer, offset, count);
        }

        public void SendUnencrypted(byte[] buffer)
        {
            Send_RAW(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Begin/End plus WaitFor lets the wait poll the timeout and the client's task-time check
        /// instead of blocking indefinitely.
        /// </summary>
        private void Send_RAW(byte[] buffer, int offset, int count)
        {
            IAsyncResult ia = m_stream.BeginWrite(buffer, offset, count, null, null);
            WaitFor(ia);
            m_stream.EndWrite(ia);
        }

        public void Send(string value)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(value);
            SendBytes(buffer, 0, buffer.Length);
        }

        public void SendBytes(byte[] buffer, int offset, int count)
        {
            Send(buffer, offset, count);
        }

        /// <summary>
        /// Collects reply lines until one whose first '-', space, CR or LF is not '-'. For example
        /// "250-SIZE 1000\r\n" finds '-' at index 3 and continues, while "250 OK\r\n" finds a space
        /// and stops.
        /// </summary>
        public string[] GetLineStringArray()
        {
            List<string> responseArray = new List<string>();

            while (true)
            {
                string strLine = GetLine().GetString(SmtpClient.ResponseDecoding);

                responseArray.Add(strLine);

                int line_end = 0;

                // If the code is followed by a "hypen" or "minus-sign" then the client should expect more lines of response and the client should not send any commands.
                line_end = strLine.IndexOfAny("- \r\n".ToCharArray());

                if (line_end == -1)
                    break;

                // If the code is followed by a "space" then this client should read this line and send a command.
                if (strLine[line_end] != '-')
                {
                    break;
                }
            }

            return responseArray.ToArray();
        }

        /// <summary>
        /// Sends message content for DATA by splitting it at each LF, optionally dropping one
        /// header (matched by a prefix) together with its folded lines, passing lines through
        /// AppendLine, and ending with the 5-byte terminator. The Counter starts at count + 5 for
        /// that terminator and is adjusted with Write for each byte removed or added, so the
        /// reported total matches what is sent.
        /// </summary>
        public void SendDataBuffer(byte[] buffer, int offset, int count, bool bRemoveHeader)
        {
            m_counter = new Counter(m_client, count + 5);

            bool bBody = false;
            // An array covered whole is wrapped without a range.
            Buffer data = (offset == 0 && count == buffer.Length) ? new Buffer(buffer) : new Buffer(buffer, offset, count);

            byte[] separator = new byte[] { 13, 10, 46, 13, 10 }; // \r\n.\r\n
            // AppendLine gets capacity 8192; the slack holds the 5-byte terminator and the extra
            // byte a dot-stuffed last line without LF can add past the capacity check.
            byte[] cache = new byte[8192 + separator.Length + 5];
            int cacheLength = 0;
            // The header prefix compared at the start of each header line.
            Buffer header = (Buffer)StringTable.Get(27842);
            bool bSkipFolded = false;
            int start = 0;
            int end;

            // Each pass takes one line including its LF; start then points just past it.
            while ((end = data.IndexOf(10, start)) != -1)
            {
                end++;
                Buffer line = data.SubBuffer(start, end - start);
                start = end;

                // a blank line ends the headers
                if (!bBody && Buffer.IsBlankLine(line))
                {
                    bBody = true;
                    bSkipFolded = false;
                }

                // filter out the folded lines of a removed header
                if (bSkipFolded && (line[0] == (byte)' ' || line[0] == (byte)'\t'))
                {
                    // Lowering the expected total by the dropped length keeps progress aligned
                    // with the bytes really sent.
                    m_counter.Write(-line.Length);
                    line.Clear();
                    continue;
                }

                bSkipFolded = false;
                // Removal applies only in the header section and only when bRemoveHeader is set;
                // the matched line's folded lines follow it.
                if (!bBody && bRemoveHeader && Buffer.Compare(header, 0, line, 0, header.Length) == 0)
                {
                    m_counter.Write(-line.Length);
                    line.Clear();
                    bSkipFolded = true;
                    continue;
                }

                cacheLength = AppendLine(cache, 8192, cacheLength, line.GetBytes());
            }

            // A trailing piece with no LF is handled here; AppendLine gives it a line end.
            if (start < data.Length)
            {
                Buffer line = data.SubBuffer(start);
                if (!bBody && bRemoveHeader)
                {
                    if (Buffer.Compare(header, 0, line, 0, header.Length) == 0)
                    {
                        m_counter.Write(-line.Length);
                        line.Clear();
                    }
                }
                else if (bSkipFolded)
                {
                    if (line[0] == (byte)' ' || line[0] == (byte)'\t')
                    {
                        m_counter.Write(-line.Length);
                        line.Clear();
                    }
                }

                cacheLength = AppendLine(cache, 8192, cacheLength, line.GetBytes());
            }

            // Adds the 5 terminator bytes already counted in the initial total.
            System.Buffer.BlockCopy(separator, 0, cache, cacheLength, separator.Length);
            cacheLength += separator.Length;

            // Progress for the final chunk is reported before it is sent; the Counter is closed
            // and cleared so Dispose does not close it again.
            m_counter.SendDataBuffer(cache, 0, cacheLength);
            m_counter.Close();
            m_counter = null;

            Send(cache, 0, cacheLength);
            m_client.LogCommand(StringTable.Get(27947));
        }

        /// <summary>
        /// Returns the new cache length. When the line plus two bytes does not fit, the cache is
        /// reported and sent first; a line bigger than the whole capacity is built in its own
        /// array, sent, and 0 is returned.
        /// </summary>
        private int AppendLine(byte[] cache, int capacity, int length, byte[] line)
        {
            // Cleared lines come through empty and add nothing.
            if (line.Length == 0)
                return length;

            if (capacity - length < line.Length + 2)
            {
                m_counter.SendDataBuffer(cache, 0, length);
                Send(cache, 0, length);
                length = 0;

                // A line longer than the cache is prepared and sent on its own.
                if (capacity < line.Length + 2)
                {
                    // Three extra bytes cover a leading dot and an added CR LF, so the recursive
                    // call never flushes.
                    byte[] big = new byte[line.Length + 3];
                    int n = AppendLine(big, big.Length, 0, line);
                    m_counter.SendDataBuffer(big, 0, n);
                    Send(big, 0, n);
                    // The cache was already flushed, so it is now empty.
                    return 0;
                }
            }

            // a line starting with "." gets another "."
            if (line[0] == (byte)'.')
            {
                cache[length++] = (byte)'.';
                m_counter.Write(1);
            }

            System.Buffer.BlockCopy(line, 0, cache, length, line.Length);
            length += line.Length;

            // a line with no LF gets <CR><LF>; bare <LF> becomes <CR><LF>
            if (cache[length - 1] == (byte)'\r')
            {
                // A last line that ends in CR only gets the LF, so no bare CR is sent.
                cache[length++] = (byte)'\n';
                m_counter.Write(1);
            }
            else if (cache[length - 1] != (byte)'\n')
            {
                cache[length++] = (byte)'\r';
                cache[length++] = (byte)'\n';
                m_counter.Write(2);
            }
            else if (length == 1 || cache[length - 2] != (byte)'\r')
            {
                cache[length - 1] = (byte)'\r';
                cache[length++] = (byte)'\n';
                m_counter.Write(1);
            }

            return length;
        }

        public int Receive(byte[] buffer, int offset, int count)
        {
            if (m_ssl)
            {
                return Receive_SSL(buffer, offset, count);
            }
            else
            {
                return Receive_RAW(buffer, offset, count);
            }
        }

        internal void Send_Internal(byte[] buffer, int offset, int count)
        {
            Send_RAW(buffer, offset, count);
        }


        internal int Receive_Internal(byte[] buffer, int offset, int count)
        {
            return Receive_RAW(buffer, offset, count);
        }


        /// <summary>
        /// Buffered bytes are returned first, even if fewer than count, without reading the
        /// network. A zero-byte read means the peer closed and becomes a HostDown SocketException,
        /// so callers never see 0.
        /// </summary>
        private int Receive_RAW(byte[] buffer, int offset, int count)
        {
            if (m_byteReceived.Length > 0)
            {
                int fetch = m_byteReceived.Length > count ? count : m_byteReceived.Length;
                System.Buffer.BlockCopy(m_byteReceived.Data, 0, buffer, offset, fetch);
                m_byteReceived = m_byteReceived.SubBuffer(fetch);
                return fetch;
            }
            else
            {
                // Call to non-blocking receive.
                IAsyncResult ia = m_stream.BeginRead(buffer, offset, count, null, null);
                WaitFor(ia);
                int ret = m_stream.EndRead(ia);
                if (ret <= 0)
                    throw new SocketException((int)SocketError.HostDown);
                return ret;

            }
        }

        /// <summary>
        /// Splits data into pieces no larger than GetMaxDataSize, each encrypted into its own
        /// record and written raw. With a limit of 16384, 40000 bytes go out as 16384, 16384 and
        /// 7232.
        /// </summary>
        private void Send_SSL(byte[] buffer, int offset, int count)
        {

            int package_size = m_secureChannel.GetMaxDataSize();
            int data_length = count;
            while (data_length > 0)
            {
                int send_length = data_length > package_size ? package_size : data_length;
                byte[] sendbuffer = m_secureChannel.Encrypt(buffer, offset, send_length);
                Send_RAW(sendbuffer, 0, sendbuffer.Length);
                offset += send_length;
                data_length -= send_length;
            }

            return;
        }


        /// <summary>
        /// Accumulates ciphertext until Decrypt yields plaintext. Data the channel holds as pending
        /// is used before reading the socket again, and reset tells the loop to discard what it has
        /// gathered.
        /// </summary>
        private int Receive_SSL(byte[] buffer, int offset, int count)
        {
            if (m_byteReceived.Length > 0)
            {
                int fetch = m_byteReceived.Length > count ? count : m_byteReceived.Length;
                System.Buffer.BlockCopy(m_byteReceived.Data, 0, buffer, offset, fetch);
                m_byteReceived = m_byteReceived.SubBuffer(fetch);
                return fetch;
            }

            using (MemoryStream stream = new MemoryStream())
            {
                while (true)
                {
                    if (!m_secureChannel.HasPendingData)
                    {
                        byte[] data = new byte[4097];
                        int received = Receive_RAW(data, 0, 4096);
                        stream.Write(data, 0, received);
                    }
                    else
                    {
                        stream.Write(m_secureChannel.PendingData, 0, m_secureChannel.PendingData.Length);
                        m_secureChannel.ClearPendingData();
                    }

                    bool reset = false;
                    byte[] decrypted = m_secureChannel.Decrypt(stream.ToArray(), 0, (int)stream.Length, ref reset);
                    if (decrypted != null)
                    {
                        // Plaintext beyond count is kept in m_byteReceived for the next call.
                        int fetch = decrypted.Length > count ? count : decrypted.Length;
                        System.Buffer.BlockCopy(decrypted, 0, buffer, offset, fetch);
                        if (decrypted.Length > count)
                        {
                            m_byteReceived = new Buffer(decrypted, fetch, decrypted.Length - count);
                        }

                        return fetch;
                    }

                    if (reset)
                    {
                        stream.SetLength(0);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the next line including its LF, reading 2048-byte chunks through Receive (so
        /// decrypted in native mode) until an LF appears; the rest stays buffered. It returns only
        /// on an LF or an exception.
        /// </summary>
        public Buffer GetLine()
        {
            while (true)
            {
                int index = m_lineBufferReceived.IndexOf(10);
                if (index != -1)
                {
                    Buffer line = m_lineBufferReceived.SubBuffer(0, index + 1);
                    m_lineBufferReceived = m_lineBufferReceived.SubBuffer(index + 1);
                    return line;
                }

                byte[] data = new byte[2049];
                int received = Receive(data, 0, 2048);
                m_lineBufferReceived = Buffer.Concat(m_lineBufferReceived, data, 0, received);
            }
        }

        /// <summary>
        /// Puts read-ahead bytes back in front of m_byteReceived so the next Receive returns them
        /// first, in arrival order; without it, bytes GetLine read past a line would never reach a
        /// plain Receive caller.
        /// </summary>
        public void ReleaseLineBuffer()
        {
            if (m_lineBufferReceived.Length == 0)
                return;

            m_byteReceived = Buffer.Concat(m_lineBufferReceived, m_byteReceived);
            m_lineBufferReceived.Clear();
        }

        /// <summary>
        /// With bFull it loops until exactly count bytes arrive; Receive throws on a closed peer
        /// rather than returning 0, so the loop cannot spin on empty reads.
        /// </summary>
        public int Receive(byte[] buffer, int offset, int count, bool bFull)
        {
            if (!bFull)
            {
                return Receive(buffer, offset, count);
            }

            int left = count;
            while (left > 0)
            {
                int received = Receive(buffer, offset, left);
                left -= received;
                offset += received;
            }

            return count;
        }

        /// <summary>
        /// bNativeSsl selects the SecureChannel; otherwise command is taken as an SslProtocols
        /// value for SslStream.
        /// </summary>
        public void InitData(bool bNativeSsl, int command)
        {
            if (bNativeSsl)
            {
                SetNativeSSL();
            }
            else
            {
                SetSSL(command);
            }
        }

        /// <summary>
        /// The handshake receives this connection; m_ssl stays false until Initialize completes, so
        /// Send and Receive made meanwhile are not encrypted by the channel.
        /// </summary>
        private void SetNativeSSL()
        {
            m_client.Tracer.Write(StringTable.Get(25343));
            m_secureChannel = new SecureChannel();
            m_secureChannel.Handshake(IntPtr.Zero, m_server.Server, this, m_client);
            m_client.Tracer.Write(StringTable.Get(25286));
            m_secureChannel.Initialize();
            m_client.Tracer.Write(StringTable.Get(25379));
            m_ssl = true;
            SslSocket = true;
        }

        /// <summary>
        /// command 0 or SslProtocols.Default uses the framework's default protocol choice; any
        /// other value is cast to SslProtocols and passed with revocation checking off. The server
        /// name is the target host for certificate checks, and the negotiated protocol is stored on
        /// the client.
        /// </summary>
        private void SetSSL(int command)
        {
            //we need ssl on
            if (SslSocket)
                return;

            SslStream sslstream = new SslStream(m_stream, false, RemoteSSLCertificateValidationCallback, null);

            IAsyncResult ia;
            if (command == 0 || command == (int)SslProtocols.Default)
            {
                ia = sslstream.BeginAuthenticateAsClient(m_server.Server, null, null);
            }
            else
            {
                ia = sslstream.BeginAuthenticateAsClient(m_server.Server, null, (SslProtocols)command, false, null, null);
            }

            WaitFor(ia);

            sslstream.EndAuthenticateAsClient(ia);
            m_stream = sslstream;
            m_client.LastUsedSslProtocol = sslstream.SslProtocol;
            SslSocket = true;
        }

        /// <summary>
        /// Certificate acceptance is decided entirely by the client's ValidateIdentification.
        /// </summary>
        private bool RemoteSSLCertificateValidationCallback(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return m_client.ValidateIdentification(sender, cert, chain, error);
        }

        /// <summary>
        /// Polls every 100 ms. The deadline counts from entry, so a 30-second Timeout throws
        /// TimedOut about 30 seconds after the call began; each tick also calls the client's
        /// CheckSmtpExtraTaskTime.
        /// </summary>
        private void WaitFor(IAsyncResult ia)
        {
            DateTime deadLine = DateTime.Now;
            while (!ia.AsyncWaitHandle.WaitOne(100, false))
            {
                //Check is dead
                if (deadLine.AddSeconds(m_client.Timeout) < DateTime.Now)
                    throw new SocketException((int)SocketError.TimedOut); // wait data time out

                m_client.CheckSmtpExtraTaskTime();
            }
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// The finalizer passes false, so managed members are left alone.
        /// </summary>
        ~Connection()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// m_bDisposed makes repeated calls do nothing; with disposing true it disposes the stream,
        /// and with it the socket, then closes any Counter and SecureChannel.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_bDisposed == true)
                return;

            if (disposing)
            {
                if (m_stream != null)
                {
                    m_stream.Dispose();
                    m_stream = null;
                }

                if (m_client != null)
                {
                    m_client = null;
                }

                if (m_counter != null)
                {
                    m_counter.Close();
                    m_counter = null;
                }

                if (m_secureChannel != null)
                {
                    m_secureChannel.Close();
                    m_secureChannel = null;
                }
            }

            m_bDisposed = true;
        }

        /// <summary>
        /// Tracks send progress: cache counts bytes reported so far and size is the expected total,
        /// which Write adjusts up or down.
        /// </summary>
        private class Counter
        {
            private int cache;
            private int size;
            private SmtpClient client;

            public Counter(SmtpClient client, int total)
            {
                this.size = total;
                this.client = client;
                // Reports zero of the starting total when a transfer begins.
                client.RaiseTransferEvent(0, total);//notify event
            }

            /// <summary>
            /// When more bytes are reported than expected, the total is raised to match, so the
            /// reported done count never exceeds the total.
            /// </summary>
            public void SendDataBuffer(byte[] buffer, int offset, int count)
            {
                this.cache += count;
                if (this.cache > this.size)
                {
                    this.size = this.cache; // force cache exact
                }
                client.RaiseDataEvent(buffer, offset, count);
                client.RaiseTransferEvent(this.cache, this.size);
            }

            public void Write(int size)
            {
                this.size += size;
            }

            /// <summary>
            /// Only drops the client reference; both callers discard the counter after this.
            /// </summary>
            public void Close()
            {
                client = null;
            }
        }
    }
}
