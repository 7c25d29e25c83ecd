/*
 * Wraps a connected socket as the SMTP transport. Reads and writes go through a NetworkStream,
 * which becomes an SslStream after StartTls, or through the zdbwwhdt provider when StartTls is
 * asked to use it. Each blocking call is started asynchronously and polled by WaitForCompletion,
 * so the client's Timeout and its zfoqflmv callback apply while it waits. Incoming bytes pass from
 * ReadFromStream or ReadDecrypted into ReadLine, which splits them at LF for ReadResponse; bytes
 * received early are held in _pendingData and _lineBuffer. SendData sends a message body in
 * 8192-byte batches, dropping Bcc headers on request, stuffing dots, making line ends CRLF and
 * adding the end-of-data terminator, while ProgressTracker reports the bytes to the client.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Permissions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.IO;
using System.Text;
namespace EASendMail
{
    /// <summary>
    /// Instances come only from Create, since the constructor is private; disposing one disposes
    /// the stream and with it the socket.
    /// </summary>
    internal class SmtpSocketChannel : IDisposable
    {
        private SmtpClient _client;
        private Stream _stream;
        /// <summary>
        /// Set by NegotiateTlsWithProvider; _useTlsProvider turns on only after its zhymnlnm call
        /// returns, so traffic during negotiation stays unencrypted.
        /// </summary>
        private zdbwwhdt _tlsProvider = null;
        private bool _useTlsProvider = false;
        private bool _isSecure = false;
        private SmtpServer _server = null;
        private ProgressTracker _progress = null;
        private bool _disposed = false;
        /// <summary>
        /// Bytes received but not yet handed out, either surplus plaintext from ReadDecrypted or
        /// lines returned by PushBackLineBuffer; both read paths drain it before touching the
        /// network.
        /// </summary>
        private zdbwwhby _pendingData = new zdbwwhby();
        /// <summary>
        /// Bytes read by ReadLine that wait until an LF arrives.
        /// </summary>
        private zdbwwhby _lineBuffer = new zdbwwhby();
        private SmtpSocketChannel(SmtpClient client, Socket socket, SmtpServer server)
        {
            _client = client;
            _client.zgunffyx.zgafrjfa("TCP Connected.");
            _stream = new NetworkStream(socket, true);  // own the socket
            _client.zgunffyx.zgafrjfa("Socket Stream Initialized.");
            // Timeout is in seconds, so 30 becomes 30000 ms here; WaitForCompletion enforces the
            // same limit itself.
            _stream.WriteTimeout = client.Timeout * 1000;
            _stream.ReadTimeout = client.Timeout * 1000;
            _server = server;
        }
        public bool IsSecure
        {
            get
            {
                return _isSecure;
            }
            private set
            {
                _isSecure = value;
            }
        }
        public static SmtpSocketChannel Create(SmtpClient client, Socket socket, SmtpServer server)
        {
            return new SmtpSocketChannel(client, socket, server);
        }
        public SmtpServer Server
        {
            get
            {
                return _server;
            }
        }
        public Stream BaseStream
        {
            get
            {
                return _stream;
            }
        }
        public void Write(byte[] buffer, int offset, int count)
        {
            // With the provider active, plaintext is encrypted here; after SslStream negotiation
            // _stream encrypts by itself, so the plain path is taken.
            if (_useTlsProvider)
            {
                WriteEncrypted(buffer, offset, count);
            }
            else
            {
                WriteToStream(buffer, offset, count);
            }
        }
        /// <summary>
        /// Skips only the provider encryption; after SslStream negotiation _stream still encrypts.
        /// </summary>
        public void WriteRaw(byte[] buffer, int offset, int count)
        {
            WriteToStream(buffer, offset, count);
        }
        public void WriteRaw(byte[] buffer)
        {
            WriteToStream(buffer, 0, buffer.Length);
        }
        private void WriteToStream(byte[] buffer, int offset, int count)
        {
            // Begin/End with a polled wait lets WaitForCompletion apply the client timeout and
            // call zfoqflmv while the write is pending.
            IAsyncResult result = _stream.BeginWrite(buffer, offset, count, null, null);
            WaitForCompletion(result);
            _stream.EndWrite(result);
        }
        public void WriteString(String text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            Send(data, 0, data.Length);
        }
        public void Send(byte[] buffer, int offset, int count)
        {
            Write(buffer, offset, count);
        }
        /// <summary>
        /// Collects one SMTP reply: "250-SIZE" continues it, "250 OK" ends it, and a line holding
        /// neither a hyphen nor a space also ends it.
        /// </summary>
        public String[] ReadResponse()
        {
            List<String> lines = new List<String>();
            while (true)
            {
                String line = ReadLine().zkrpqdnx(EASendMail.SmtpClient.ResponseDecoding);
                // Whichever of hyphen or space comes first decides, so spaces later in a
                // continuation line's text do not end the reply.
                int separator = line.IndexOfAny("- ".ToCharArray());
                lines.Add(line);
                if (separator == -1)
                {
                    break;
                }
                if (line[separator] == ' ')
                {
                    break;
                }
            }
            return lines.ToArray();
        }
        public void SendData(byte[] data, int offset, int count, bool removeHeader)
        {
            // The total starts as the input length plus the five terminator bytes; removed lines,
            // stuffed dots and added line ends adjust it.
            _progress = new ProgressTracker(_client, count + 5);
            bool headerEnded = false;
            zdbwwhby source = offset == 0 && count == data.Length ? new zdbwwhby(data) : new zdbwwhby(data, offset, count);
            byte[] terminator = new byte[] { 0xD, 0xA, 0x2E, 0xD, 0xA };
            // AppendLine fills only up to 8192, so the extra room keeps space for the terminator
            // appended after the last line.
            byte[] buffer = new byte[8192 + terminator.Length + 5];
            int length = 0;
            zdbwwhby header = (zdbwwhby)"Bcc:";
            bool skipping = false;
            int start = 0;
            int end;
            zdbwwhby line;

            // zkrpqdnk finds the next LF from start, and end moves past it so each line keeps its
            // own LF.
            while ((end = source.zkrpqdnk(10, start)) != -1)
            {
                end++;
                line = source.zkrpqdnu(start, end - start);
                start = end;
                if (!headerEnded)
                {
                    // The line for which zkrpqdmt returns true closes the header region; after it
                    // nothing is removed.
                    if (zdbwwhby.zkrpqdmt(line))
                    {
                        headerEnded = true;
                        skipping = false;
                    }
                }
                // A removed Bcc header may be folded, so lines right after it that start with
                // space or tab are dropped as well.
                if (skipping)
                {
                    if (line[0] == ' ' || line[0] == '\t')
                    {
                        _progress.AdjustTotal(-line.zpylsmcw);
                        line.zkrpqdlw();
                        continue;
                    }
                }
                skipping = false;
                // Compares the line's first bytes with "Bcc:"; a match is cleared with zkrpqdlw
                // and its length taken off the progress total.
                if (!headerEnded && removeHeader &&
                    (zdbwwhby.zkrpqdnq(header, 0, line, 0, header.zpylsmcw) == 0))
                {
                    _progress.AdjustTotal(-line.zpylsmcw);
                    line.zkrpqdlw();
                    skipping = true;
                    continue;
                }

                length = AppendLine(buffer, 8192, length, line.zkrpqdnv());
            }
            // Bytes after the last LF form a final line without a line end, which AppendLine
            // completes with CRLF.
            if (start < source.zpylsmcw)
            {
                line = source.zkrpqdnt(start);
                if (!headerEnded && removeHeader)
                {
                    if (zdbwwhby.zkrpqdnq(header, 0, line, 0, header.zpylsmcw) == 0)
                    {
                        _progress.AdjustTotal(-line.zpylsmcw);
                        line.zkrpqdlw();
                    }
                }
                else
                {
                    if (skipping)
                    {
                        if (line[0] == ' ' || line[0] == '\t')
                        {
                            _progress.AdjustTotal(-line.zpylsmcw);
                            line.zkrpqdlw();
                        }
                    }
                }
                // A dropped line arrives empty, so AppendLine returns length unchanged.
                length = AppendLine(buffer, 8192, length, line.zkrpqdnv());
            }

            System.Buffer.BlockCopy(terminator, 0, buffer, length, terminator.Length);
            length += terminator.Length;

            // The last batch and the terminator are reported before the write; Release then
            // detaches the tracker from the client.
            _progress.Report(buffer, 0, length);
            _progress.Release();
            _progress = null;

            Write(buffer, 0, length);
            _client.zfoqflms("\r\nDATA sent.");
        }
        /// <summary>
        /// Returns the new fill length of buffer; when fewer than line.Length + 2 bytes are free
        /// below capacity, the buffered bytes are reported and written first.
        /// </summary>
        private int AppendLine(byte[] buffer, int capacity, int length, byte[] line)
        {
            // Dropped lines add nothing.
            if (line.Length == 0)
            {
                return length;
            }

            if (capacity - length < line.Length + 2)
            {
                // send out the beginning of the buffer
                _progress.Report(buffer, 0, length);
                Write(buffer, 0, length);
                length = 0;

                // A line longer than the buffer is prepared and sent on its own.
                if (capacity < line.Length + 2)
                {
                    // Line.Length + 3 leaves room for a stuffed dot and a CRLF, and that capacity
                    // passes the check in the recursive call, so it never flushes again; returning
                    // 0 leaves the caller's buffer empty.
                    byte[] big = new byte[line.Length + 3];
                    int n = AppendLine(big, big.Length, 0, line);
                    _progress.Report(big, 0, n);
                    Write(big, 0, n);
                    return 0;
                }
            }

            // Dot stuffing: a line that begins with '.' gets a second one, so the server does not
            // take it for the end of data.
            if (line[0] == '.')
            {
                buffer[length++] = (byte)'.';
                _progress.AdjustTotal(1);
            }

            System.Buffer.BlockCopy(line, 0, buffer, length, line.Length);
            length += line.Length;
            if (buffer[length - 1] == '\r')
            {
                // A last line that ends in CR only gets the LF, so no bare CR is sent.
                buffer[length++] = (byte)'\n';
                _progress.AdjustTotal(1);
            }
            else if (buffer[length - 1] != '\n')
            {
                // With no line end at all, CRLF is added, so "abc" grows from 3 to 5 bytes.
                buffer[length++] = (byte)'\r';
                buffer[length++] = (byte)'\n';
                _progress.AdjustTotal(2);
            }
            else if ((length == 1) || (buffer[length - 2] != '\r'))
            {
                // A bare LF becomes CRLF: "abc\n" (4 bytes) turns into "abc\r\n" (5) and the total
                // rises by 1; an existing CRLF is left alone.
                buffer[length - 1] = (byte)'\r';
                buffer[length++] = (byte)'\n';
                _progress.AdjustTotal(1);
            }
            return length;
        }
        public int Read(byte[] buffer, int offset, int count)
        {
            if (_useTlsProvider)
            {
                return ReadDecrypted(buffer, offset, count);
            }
            return ReadFromStream(buffer, offset, count);
        }
        /// <summary>
        /// Raw transfer for the TLS provider, which receives this channel in zhymnlnk; both calls
        /// bypass provider encryption.
        /// </summary>
        internal void HandshakeWrite(byte[] buffer, int offset, int count)
        {
            WriteToStream(buffer, offset, count);
        }
        internal int HandshakeRead(byte[] buffer, int offset, int count)
        {
            return ReadFromStream(buffer, offset, count);
        }
        private int ReadFromStream(byte[] buffer, int offset, int count)
        {
            // Buffered bytes are served first, at most count of them, and that call does no
            // network read.
            if (_pendingData.zpylsmcw > 0)
            {
                int copied = (_pendingData.zpylsmcw < count) ? _pendingData.zpylsmcw : count;
                System.Buffer.BlockCopy(_pendingData.zpylsmcx, 0, buffer, offset, copied);
                _pendingData = _pendingData.zkrpqdnt(copied);
                return copied;
            }
            IAsyncResult result = _stream.BeginRead(buffer, offset, count, null, null);
            WaitForCompletion(result);
            int read = _stream.EndRead(result);
            // A zero-byte read means the peer closed; it is raised as HostDown, so callers never
            // get 0 from here.
            if (read <= 0)
                throw new SocketException((int)SocketError.HostDown);
            return read;
        }
        private void WriteEncrypted(byte[] buffer, int offset, int count)
        {
            // zhymnlnq gives the largest plaintext chunk per encryption; 10000 bytes with a limit
            // of 4096 go out as 4096, 4096 and 1808.
            int maxChunk = _tlsProvider.zhymnlnq();
            int chunk;
            for (int remaining = count; remaining > 0; remaining -= chunk)
            {
                chunk = (remaining > maxChunk) ? maxChunk : remaining;
                byte[] encrypted = _tlsProvider.zhymnlnr(buffer, offset, chunk);
                offset += chunk;
                WriteToStream(encrypted, 0, encrypted.Length);
            }
        }
        private int ReadDecrypted(byte[] buffer, int offset, int count)
        {
            if (_pendingData.zpylsmcw > 0)
            {
                int copied = (_pendingData.zpylsmcw < count) ? _pendingData.zpylsmcw : count;
                System.Buffer.BlockCopy(_pendingData.zpylsmcx, 0, buffer, offset, copied);
                _pendingData = _pendingData.zkrpqdnt(copied);
                return copied;
            }
            // Raw bytes accumulate here until the provider can produce plaintext from them.
            using (MemoryStream received = new MemoryStream())
            {
                while (true)
                {
                    // When zoffiofb is set, the bytes in zoffiofc are used instead of a socket
                    // read, and zhymnlno is called afterwards.
                    if (!_tlsProvider.zoffiofb)
                    {
                        byte[] chunk = new byte[4097];
                        int read = ReadFromStream(chunk, 0, 4096);
                        received.Write(chunk, 0, read);
                    }
                    else
                    {
                        received.Write(_tlsProvider.zoffiofc, 0, _tlsProvider.zoffiofc.Length);
                        _tlsProvider.zhymnlno();
                    }
                    bool reset = false;
                    // All accumulated bytes are passed on each pass; null with reset still false
                    // sends the loop back to read and append more.
                    byte[] decrypted = _tlsProvider.zhymnlns(received.ToArray(), 0, (int)received.Length, ref reset);
                    if (decrypted != null)
                    {
                        int length = (decrypted.Length > count) ? count : decrypted.Length;
                        System.Buffer.BlockCopy(decrypted, 0, buffer, offset, length);
                        // Plaintext beyond count is kept in _pendingData for the next Read.
                        if (decrypted.Length > count)
                        {
                            _pendingData = new zdbwwhby(decrypted, length, decrypted.Length - count);
                        }
                        return length;
                    }
                    else if (reset)
                    {
                        // On reset the accumulated bytes are discarded so the next pass starts
                        // empty.
                        received.SetLength(0);
                    }
                }
            }
        }
        /// <summary>
        /// Returns one line including its LF, reading 2048-byte chunks through Read, which decrypts
        /// when needed, until an LF is buffered.
        /// </summary>
        public zdbwwhby ReadLine()
        {
            while (true)
            {
                int index = _lineBuffer.zkrpqdni(10);
                if (index != -1)
                {
                    zdbwwhby line = _lineBuffer.zkrpqdnu(0, index + 1);
                    _lineBuffer = _lineBuffer.zkrpqdnt(index + 1);
                    return line;
                }
                else
                {
                    byte[] chunk = new byte[2049];
                    int read = Read(chunk, 0, 2048);
                    _lineBuffer = zdbwwhby.zkrpqdmy(_lineBuffer, chunk, 0, read);
                }
            }
        }
        /// <summary>
        /// Moves unparsed bytes from _lineBuffer into _pendingData, so the next Read, HandshakeRead
        /// or ReadLine gets them first.
        /// </summary>
        public void PushBackLineBuffer()
        {
            if (_lineBuffer.zpylsmcw != 0)
            {
                _pendingData = zdbwwhby.zkrpqdmw(_lineBuffer, _pendingData);
                _lineBuffer.zkrpqdlw();
            }
        }
        /// <summary>
        /// With readAll, reading repeats until exactly count bytes have arrived; a closed
        /// connection ends the loop through the exception in ReadFromStream.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count, bool readAll)
        {
            if (!readAll)
            {
                return Read(buffer, offset, count);
            }
            int remaining = count;
            while (remaining > 0)
            {
                int read = Read(buffer, offset, remaining);
                remaining -= read;
                offset += read;
            }
            return count;
        }
        public void StartTls(bool useTlsProvider, int protocols)
        {
            if (useTlsProvider)
            {
                NegotiateTlsWithProvider();
            }
            else
            {
                NegotiateSslStream(protocols);
            }
        }
        /// <summary>
        /// _useTlsProvider and IsSecure are set only after zhymnlnm returns, so a failing
        /// negotiation throws with the channel still plain.
        /// </summary>
        private void NegotiateTlsWithProvider()
        {
            _client.zgunffyx.zgafrjfa("Try negotiating TLS...");
            _tlsProvider = new zdbwwhdt();
            _tlsProvider.zhymnlnk(IntPtr.Zero, _server.Server, this, _client);
            _client.zgunffyx.zgafrjfa("TLS seems available on this platform.");
            _tlsProvider.zhymnlnm();
            _client.zgunffyx.zgafrjfa("TLS negotiation was successful. End-To-End channel is secure.");
            _useTlsProvider = true;
            IsSecure = true;
        }
        private void NegotiateSslStream(int protocols)
        {
            // Once secure, a second call changes nothing.
            if (IsSecure)
            {
                return;
            }
            // leaveInnerStreamOpen is false, so disposing the SslStream also disposes the
            // NetworkStream and its socket.
            SslStream sslStream = new SslStream(_stream, false,
                new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
            IAsyncResult result = null;

            // 0 or SslProtocols.Default selects the overload without a protocol choice; any other
            // value is cast to SslProtocols flags, with revocation checking off.
            if (protocols == 0 || protocols == (int)SslProtocols.Default)
            {
                result = sslStream.BeginAuthenticateAsClient(_server.Server, null, null);
            }
            else
            {
                result = sslStream.BeginAuthenticateAsClient(_server.Server, null, (SslProtocols)protocols, false, null, null);
            }

            WaitForCompletion(result);
            sslStream.EndAuthenticateAsClient(result);

            // From here on _stream encrypts, so Read and Write need no provider path.
            _stream = sslStream;
            IsSecure = true;
            _client.LastUsedSslProtocol = sslStream.SslProtocol;
        }
        /// <summary>
        /// Whether the certificate is accepted is left to the client's zfoqflmz.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return _client.zfoqflmz(sender, certificate, chain, sslPolicyErrors);
        }
        /// <summary>
        /// Polls every 100 ms, calling zfoqflmv between polls, and throws TimedOut once
        /// client.Timeout seconds pass; a 30-second timeout allows about 300 polls.
        /// </summary>
        private void WaitForCompletion(IAsyncResult result)
        {
            DateTime started = DateTime.Now;
            while (true)
            {
                if (!result.AsyncWaitHandle.WaitOne(100, false))
                {
                    if (started.AddSeconds(_client.Timeout) < DateTime.Now)
                    {
                        throw new SocketException((int)SocketError.TimedOut);
                    }
                    _client.zfoqflmv();
                }
                else break;
            }
        }
        public void Close()
        {
            Dispose();
        }
        /// <summary>
        /// The finalizer only marks the channel disposed and leaves managed members untouched.
        /// </summary>
        ~SmtpSocketChannel()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the first call acts: disposing the stream closes the owned socket, and a running
        /// ProgressTracker and the provider are released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_stream != null)
                    {
                        _stream.Dispose();
                        _stream = null;
                    }
                    if (_client != null)
                    {
                        _client = null;
                    }
                    if (_progress != null)
                    {
                        _progress.Release();
                        _progress = null;
                    }
                    if (_tlsProvider != null)
                    {
                        _tlsProvider.zhymnlnt();
                        _tlsProvider = null;
                    }
                }
                _disposed = true;
            }
        }
        /// <summary>
        /// Counts the bytes handed to the client during SendData and reports (sent, total) through
        /// zfoqflna.
        /// </summary>
        private class ProgressTracker
        {
            private int _sent = 0;
            private int _total = 0;
            private SmtpClient _client;
            public ProgressTracker(SmtpClient client, int total)
            {
                _total = total;
                _client = client;
                _client.zfoqflna(0, total);
            }
            public void Report(byte[] buffer, int offset, int count)
            {
                _sent += count;
                // When sent passes the estimate, total is raised to match, so the reported
                // progress never exceeds its total.
                if (_sent > _total)
                {
                    _total = _sent;
                }
                // The bytes go to the client through zfoqflmt before the new counts are reported.
                _client.zfoqflmt(buffer, offset, count);
                _client.zfoqflna(_sent, _total);

            }
            public void AdjustTotal(int delta)
            {
                _total += delta;
            }

            /// <summary>
            /// After Release the client is null, so Report must not be called again.
            /// </summary>
            public void Release()
            {
                _client = null;
            }
        }
    }
}
