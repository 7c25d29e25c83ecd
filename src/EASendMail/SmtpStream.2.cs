/*
 * Wraps one SMTP connection's socket and moves every byte of the session through one of three
 * paths: the plain NetworkStream, an SslStream that replaces it after StartSslStream, or the plain
 * stream with each buffer encrypted or decrypted by _nativeSsl after StartNativeTls. Plain-stream
 * reads and writes and the SslStream handshake wait through WaitForCompletion, which raises the
 * client's idle event and enforces its timeout. ReadLine and ReadResponse split replies into
 * lines, keeping surplus bytes in _lineBuffer. Decrypted surplus and restored line bytes go to
 * _pendingData, which is served before the socket is read again. SendData turns a message into the
 * DATA payload: it can drop Bcc headers, dot-stuffs lines, forces CRLF endings, writes in batches
 * of about 8 KB, and reports progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    class SmtpStream : IDisposable
    {
        private SmtpClient _client;
        /// <summary>
        /// Starts as a NetworkStream that owns the socket; StartSslStream replaces it with an
        /// SslStream layered over it.
        /// </summary>
        private Stream _stream;
        /// <summary>
        /// Set only by StartNativeTls; while _useNativeSsl is true, Write encrypts through it and
        /// Read decrypts through it.
        /// </summary>
        private SchannelContext _nativeSsl;
        private bool _useNativeSsl = false;
        private bool _isSecure = false;
        private SmtpServer _server;
        private ProgressTracker _progress;
        private bool _disposed = false;
        /// <summary>
        /// Bytes already received but not yet returned: decrypted surplus from ReadDecrypted, or
        /// line bytes moved back by RestoreBufferedData. Both read paths drain it before touching
        /// the socket.
        /// </summary>
        private ByteString _pendingData = new ByteString();
        /// <summary>
        /// Bytes read by ReadLine after the last LF it returned, kept for the next call.
        /// </summary>
        private ByteString _lineBuffer = new ByteString();

        private SmtpStream(SmtpClient client, Socket socket, SmtpServer server)
        {
            _client = client;

            _client._sessionState.WriteVerbose("Create SmtpStream.");
            _server = server;
            // ownsSocket is true, so disposing this stream also closes the socket.
            _stream = new NetworkStream(socket, true);
            _client._sessionState.WriteVerbose("Set stream timeout");
            // Timeout is in seconds; for example, 30 becomes 30000 ms for each blocking read and
            // write.
            _stream.ReadTimeout = client.Timeout * 1000;
            _stream.WriteTimeout = client.Timeout * 1000;
        }

        public bool IsSecure
        {
            get { return _isSecure; }
            private set { _isSecure = value; }
        }

        public static SmtpStream Create(SmtpClient client, Socket socket, SmtpServer server)
        {
            return new SmtpStream(client, socket, server);
        }

        public SmtpServer Server
        {
            get { return _server; }
        }

        public Stream BaseStream
        {
            get { return _stream; }
        }

        /// <summary>
        /// Encrypts only in native TLS mode; otherwise the bytes go to _stream, which already
        /// encrypts if StartSslStream has run.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (_useNativeSsl != false)
            {
                WriteEncrypted(buffer, offset, count);
                return;
            }
            WriteStream(buffer, offset, count);
        }

        /// <summary>
        /// Skips native encryption and always writes to _stream as it is.
        /// </summary>
        public void WriteDirect(byte[] buffer, int offset, int count)
        {
            WriteStream(buffer, offset, count);
        }

        public void WriteDirect(byte[] buffer)
        {
            WriteStream(buffer, 0, buffer.Length);
        }

        private void WriteStream(byte[] buffer, int offset, int count)
        {
            // The asynchronous write plus WaitForCompletion lets idle events and the client
            // timeout apply to a write that would otherwise block.
            IAsyncResult result = _stream.BeginWrite(buffer, offset, count, null, null);
            WaitForCompletion(result);
            _stream.EndWrite(result);
        }

        public void WriteString(String text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Send(bytes, 0, bytes.Length);
        }

        public void Send(byte[] buffer, int offset, int count)
        {
            Write(buffer, offset, count);
        }

        /// <summary>
        /// Collects the lines of one reply, each still ending in its line break. The first '-' or
        /// space decides: "250-SIZE" continues the reply, and "250 OK" ends it. A line with neither
        /// character, such as "250\r\n", also ends it.
        /// </summary>
        public String[] ReadResponse()
        {
            List<String> lines = new List<String>();

            while (true)
            {
                String line = ReadLine().GetString(SmtpClient.ResponseDecoding);

                int separator;

                separator = line.IndexOfAny("- ".ToCharArray());

                lines.Add(line);

                if (separator == -1)
                {
                    return lines.ToArray();
                }

                if (line[separator] != ' ')
                {
                    continue;
                }

                return lines.ToArray();
            }
        }

        public void SendData(byte[] data, int offset, int count, bool removeBcc)
        {
            ByteString source;
            byte[] terminator;
            byte[] buffer;
            int bufferLength;
            ByteString bccHeader;
            bool skipFolded;
            int lineEnd;
            int lineStart;
            ByteString line;

            // The starting total is the message length plus the five terminator bytes. AdjustTotal
            // later corrects it for removed lines and added bytes.
            _progress = new ProgressTracker(_client, count + 5);

            bool headersEnded = false;

            // Wraps the whole array directly when no slice is needed.
            source = offset == 0 && count == data.Length ?
                new ByteString(data) : new ByteString(data, offset, count);

            // "\r\n.\r\n" ends the message data.
            terminator = new byte[] { 13, 10, 46, 13, 10 };

            // AppendLine fills at most about 8192 bytes, so the extra room still fits the
            // terminator after the last line.
            buffer = new byte[8192 + terminator.Length + 5];
            bufferLength = 0;
            bccHeader = (ByteString)"Bcc:";
            skipFolded = false;
            lineStart = 0;

            // Each line taken here includes its LF; bytes after the last LF are handled below.
            while ((lineEnd = source.IndexOfByte(10, lineStart)) != -1)
            {
                lineEnd++;
                line = source.Substring(lineStart, lineEnd - lineStart);
                lineStart = lineEnd;

                if (!headersEnded)
                {
                    // The first line IsNewLine accepts ends the headers, so Bcc removal stops
                    // there and any pending skip of folded lines ends.
                    if (ByteString.IsNewLine(line))
                    {
                        headersEnded = true;
                        skipFolded = false;
                    }
                }

                // Lines that begin with a space or tab right after a removed Bcc header are its
                // folded parts, so they are dropped with it and the total shrinks by their length.
                if (skipFolded)
                {
                    if (line[0] == ' ' || line[0] == '\t')
                    {
                        _progress.AdjustTotal(-line.Length);
                        line.Clear();
                        continue;
                    }
                }

                skipFolded = false;

                if (!headersEnded && removeBcc)
                {
                    // A header line whose first four bytes match "Bcc:" is dropped, and skipFolded
                    // makes its folded lines follow it out.
                    if (ByteString.CompareRange(bccHeader, 0, line, 0, bccHeader.Length) == 0)
                    {
                        _progress.AdjustTotal(-line.Length);
                        line.Clear();
                        skipFolded = true;
                        continue;
                    }
                }

                bufferLength = AppendLine(buffer, 8192, bufferLength, line.GetBuffer());
            }

            // Data after the final LF, if any, becomes the last line.
            if (lineStart < source.Length)
            {
                ByteString tail = source.Substring(lineStart);

                if (!headersEnded && removeBcc)
                {
                    // While headers are open and removal is on, a trailing Bcc header is dropped
                    // just like a full one.
                    if (ByteString.CompareRange(bccHeader, 0, tail, 0, bccHeader.Length) == 0)
                    {
                        _progress.AdjustTotal(-tail.Length);
                        tail.Clear();
                    }
                }
                else
                {
                    if (skipFolded)
                    {
                        if (tail[0] == ' ' || tail[0] == '\t')
                        {
                            _progress.AdjustTotal(-tail.Length);
                            tail.Clear();
                        }
                    }
                }
                // A cleared tail adds nothing, because AppendLine returns the length unchanged for
                // an empty line.
                bufferLength = AppendLine(buffer, 8192, bufferLength, tail.GetBuffer());
            }

            // add "\r\n.\r\n"
            Buffer.BlockCopy(terminator, 0, buffer, bufferLength, terminator.Length);
            bufferLength += terminator.Length;

            // The last batch, terminator included, is reported before the tracker lets go of the
            // client. Setting _progress to null keeps Dispose from detaching it again.
            _progress.Report(buffer, 0, bufferLength);
            _progress.Detach();
            _progress = null;

            Write(buffer, 0, bufferLength);
            // Tells the client the end-of-data line was sent, as if it were a command.
            _client.RaiseSendCommand(".\r\n");
        }

        /// <summary>
        /// Appends one line to buffer below limit and returns the new length. If the line will not
        /// fit, it first writes out the buffer. It dot-stuffs the line and ends it with CRLF. For
        /// example, "abc\n" at length 0 becomes "abc\r\n" (length 5, total +1), and ".x" with no
        /// break becomes "..x\r\n" (total +3).
        /// </summary>
        private int AppendLine(byte[] buffer, int limit, int length, byte[] line)
        {
            if (line.Length == 0)
            {
                return length;
            }

            // Needs room for the line plus a possible two-byte CRLF; otherwise the buffered lines
            // are reported and written, and the buffer starts over at 0.
            if (limit - length < line.Length + 2)
            {
                _progress.Report(buffer, 0, length);
                Write(buffer, 0, length);
                length = 0;

                // A line longer than the buffer is prepared and sent on its own.
                if (limit < line.Length + 2)
                {
                    // Three extra bytes cover a leading dot and an added CRLF. The call returns 0
                    // because the main buffer is already empty.
                    byte[] big = new byte[line.Length + 3];
                    int n = AppendLine(big, big.Length, 0, line);
                    _progress.Report(big, 0, n);
                    Write(big, 0, n);
                    return 0;
                }
            }

            // A line starting with '.' gets another '.', so the server cannot read it as the end
            // of the data.
            if (line[0] == 46)
            {
                buffer[length++] = 46;
                _progress.AdjustTotal(1);
            }

            Buffer.BlockCopy(line, 0, buffer, length, line.Length);
            length += line.Length;

            if (buffer[length - 1] == 13)
            {
                // A last line that ends in CR only gets the LF, so no bare CR is sent.
                buffer[length++] = 10;
                _progress.AdjustTotal(1);
            }
            else if (buffer[length - 1] != 10)
            {
                buffer[length++] = 13;
                buffer[length++] = 10;
                _progress.AdjustTotal(2);
            }
            else if (length == 1 || buffer[length - 2] != 13)
            {
                buffer[length - 1] = 13;
                buffer[length++] = 10;
                _progress.AdjustTotal(1);
            }

            return length;
        }

        /// <summary>
        /// Decrypts in native TLS mode; otherwise reads _stream, with _pendingData served first in
        /// both cases.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (_useNativeSsl != false)
            {
                return ReadDecrypted(buffer, offset, count);
            }
            return ReadStream(buffer, offset, count);
        }

        /// <summary>
        /// Raw transport access that skips native encryption. This stream is passed to _nativeSsl
        /// in AcquireCredentials.
        /// </summary>
        internal void WriteTransport(byte[] buffer, int offset, int count)
        {
            WriteStream(buffer, offset, count);
        }

        internal int ReadTransport(byte[] buffer, int offset, int count)
        {
            return ReadStream(buffer, offset, count);
        }

        private int ReadStream(byte[] buffer, int offset, int count)
        {
            // Pending bytes are returned without touching the socket, at most count per call. For
            // example, with 10 pending and count 4, 4 are returned and 6 stay.
            if (_pendingData.Length > 0)
            {
                int copied = (_pendingData.Length < count ? _pendingData.Length : count);
                Buffer.BlockCopy(_pendingData.Bytes, 0, buffer, offset, copied);
                _pendingData = _pendingData.Substring(copied);
                return copied;
            }

            IAsyncResult result = _stream.BeginRead(buffer, offset, count, null, null);
            WaitForCompletion(result);
            int read = _stream.EndRead(result);

            // A read of zero bytes throws SocketException(10064) instead of returning 0, so loops
            // in ReadLine and ReadBytes cannot spin forever on a closed connection.
            if (read <= 0)
            {
                throw new SocketException(10064);
            }
            return read;
        }

        private void WriteEncrypted(byte[] buffer, int offset, int count)
        {
            // Splits the data into pieces no larger than the provider's maximum. For example, a
            // maximum of 16384 and count 40000 gives pieces of 16384, 16384 and 7232.
            int maxChunk = _nativeSsl.GetMaxMessageSize();
            for (int remaining = count; remaining > 0; remaining -= maxChunk)
            {
                int chunk = remaining > maxChunk ? maxChunk : remaining;
                byte[] encrypted = _nativeSsl.Encrypt(buffer, offset, chunk);
                WriteStream(encrypted, 0, encrypted.Length);
                offset += chunk;
            }
        }

        /// <summary>
        /// Gathers ciphertext until Decrypt yields plaintext. It copies up to count bytes out and
        /// keeps the rest in _pendingData for later reads.
        /// </summary>
        private int ReadDecrypted(byte[] buffer, int offset, int count)
        {
            int copied;

            if (_pendingData.Length > 0)
            {
                copied = _pendingData.Length < count ?
                    _pendingData.Length : count;
                Buffer.BlockCopy(_pendingData.Bytes,
                    0, buffer, offset, copied);

                _pendingData = _pendingData.Substring(copied);
                return copied;
            }

            MemoryStream received = new MemoryStream();

            try
            {
                while (true)
                {
                    // Input held by the provider (HasExtraData) is taken before the socket is read, so
                    // bytes it keeps after a record are not lost.
                    if (_nativeSsl.HasExtraData)
                    {
                        received.Write(
                            _nativeSsl.ExtraData,
                            0,
                            _nativeSsl.ExtraData.Length);

                        _nativeSsl.ClearExtraData();
                    }
                    else
                    {
                        byte[] chunk = new byte[4096 + 1];
                        int read = ReadStream(chunk, 0, 4096);

                        received.Write(chunk, 0, read);
                    }

                    bool clearInput = false;

                    // Decrypt is given everything gathered so far. clearInput reports whether that
                    // input was consumed, and a null result means more bytes are needed.
                    byte[] decrypted = _nativeSsl.Decrypt(received.ToArray(),
                        0, (int)received.Length, ref clearInput);

                    if (decrypted != null)
                    {
                        int length = decrypted.Length > count ? count : decrypted.Length;

                        Buffer.BlockCopy(decrypted, 0, buffer, offset, length);

                        if (decrypted.Length > count)
                        {
                            // Here length equals count, so the surplus starts at count. For
                            // example, 100 decrypted bytes with count 60 returns 60 and leaves 40
                            // pending.
                            _pendingData = new ByteString(decrypted, length, decrypted.Length - count);
                        }
                        return length;
                    }

                    // Gathered bytes are kept unless the provider says they were consumed, so a
                    // record split across socket reads can be put together.
                    if (clearInput)
                    {
                        received.SetLength(0);
                    }
                }
            }
            finally
            {
                if (received != null)
                {
                    received.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the next line including its LF, reading 2048-byte chunks until an LF shows up.
        /// Anything after the LF stays in _lineBuffer.
        /// </summary>
        public ByteString ReadLine()
        {
            while (true)
            {
                int lineEnd = _lineBuffer.IndexOfByte(10);
                if (lineEnd != -1)
                {
                    ByteString line = _lineBuffer.Substring(0, lineEnd + 1);
                    _lineBuffer = _lineBuffer.Substring(lineEnd + 1);
                    return line;
                }

                byte[] chunk = new byte[2048 + 1];

                int read = Read(chunk, 0, 2048);
                _lineBuffer = ByteString.ConcatRange(_lineBuffer, chunk, 0, read);
            }
        }

        /// <summary>
        /// Moves unread line bytes ahead of _pendingData, so the next Read or ReadBytes returns
        /// them first instead of losing them.
        /// </summary>
        public void RestoreBufferedData()
        {
            if (_lineBuffer.Length <= 0)
                return;
            _pendingData = ByteString.Concat(_lineBuffer, _pendingData);
            _lineBuffer.Clear();
        }

        public int ReadBytes(byte[] buffer, int offset, int count, bool readAll)
        {
            // Loops until exactly count bytes have arrived. A closed connection ends the loop with
            // the exception from ReadStream.
            if (readAll)
            {
                int remaining = count;
                while (remaining > 0)
                {
                    int read = Read(buffer, offset, remaining);
                    remaining -= read;
                    offset += read;
                }
                return count;
            }
            return Read(buffer, offset, count);
        }

        public void StartTls(bool useNativeSsl, int protocols)
        {
            if (useNativeSsl)
            {
                StartNativeTls();
            }
            else
            {
                StartSslStream(protocols);
            }
        }

        /// <summary>
        /// _useNativeSsl is set only after Handshake returns, so Write and Read stay unencrypted
        /// until the handshake is done.
        /// </summary>
        private void StartNativeTls()
        {
            _client._sessionState.WriteVerbose("Upgrade to native SSL/TLS connection V2.");
            _nativeSsl = new SchannelContext();
            _nativeSsl.AcquireCredentials(IntPtr.Zero, _server.Server, this, _client);
            _client._sessionState.WriteVerbose("Start to client handshake.");
            _nativeSsl.Handshake();
            _client._sessionState.WriteVerbose("SSL/TLS connection is established.");
            _useNativeSsl = true;
            IsSecure = true;
        }

        private void StartSslStream(int protocols)
        {
            // An already secured stream is never wrapped a second time.
            if (IsSecure)
            {
                return;
            }

            // leaveInnerStreamOpen is false, so disposing the SslStream also disposes the
            // NetworkStream and its socket.
            SslStream sslStream = new SslStream(_stream, false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
            IAsyncResult result;

            // Zero or SslProtocols.Default uses the overload that leaves protocol choice to the
            // framework. Any other value is cast as an SslProtocols mask, with revocation checking
            // off.
            if (protocols == 0 || protocols == (int)SslProtocols.Default)
            {
                result = sslStream.BeginAuthenticateAsClient(
                    _server.Server, null, null);
            }
            else
            {
                result = sslStream.BeginAuthenticateAsClient(
                    _server.Server, null, (SslProtocols)protocols, false, null, null);
            }

            WaitForCompletion(result);

            sslStream.EndAuthenticateAsClient(result);
            _stream = sslStream;
            IsSecure = true;

            // Records the protocol actually agreed on, which may differ from the requested mask.
            _client.LastUsedSslProtocol = sslStream.SslProtocol;
        }

        private bool ValidateServerCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // The client's handler decides whether the server certificate is accepted.
            return _client.RaiseValidateServerCertificate(sender, certificate, chain, errors);
        }

        /// <summary>
        /// Waits in 100 ms steps so the client's RaiseIdle runs during long transfers; once the
        /// client's Timeout in seconds has passed it throws socket error 10060.
        /// </summary>
        private void WaitForCompletion(IAsyncResult result)
        {
            DateTime started = DateTime.Now;

            while (!result.AsyncWaitHandle.WaitOne(100, false))
            {
                // With Timeout 30, the first check after 30 s throws. With Timeout 0, the first
                // 100 ms wait that does not complete already throws.
                if (started.AddSeconds(_client.Timeout) < DateTime.Now)
                {
                    throw new SocketException(10060);
                }
                _client.RaiseIdle();
            }
        }

        public void Close()
        {
            Dispose();
        }

        ~SmtpStream()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls, for example Close and then Dispose, do nothing after the first.
            if (_disposed)
                return;

            // The finalizer path passes false and touches no other objects, because they may
            // already be finalized.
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
                    _progress.Detach();
                    _progress = null;
                }

                if (_nativeSsl != null)
                {
                    _nativeSsl.Release();
                    _nativeSsl = null;
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// Counts bytes sent against an expected total that can be adjusted, and passes each batch
        /// and the running progress to the client.
        /// </summary>
        private class ProgressTracker
        {
            private int _sent = 0;
            private int _total;
            private SmtpClient _client;

            public ProgressTracker(SmtpClient client, int total)
            {
                _total = total;
                _client = client;
                // Reports 0 of total as soon as the transfer starts.
                _client.RaiseSendingDataStream(0, total);
            }

            public void Report(byte[] buffer, int offset, int count)
            {
                _sent += count;

                // If more bytes went out than expected, the total is raised, so the reported sent
                // value never exceeds the reported total.
                if (_sent > _total)
                {
                    _total = _sent;
                }

                _client.RaiseSendData(buffer, offset, count);

                _client.RaiseSendingDataStream(_sent, _total);
            }

            public void AdjustTotal(int delta)
            {
                // Callers pass negative deltas for dropped lines and positive ones for added dots
                // and line breaks.
                _total = _total + delta;
            }

            public void Detach()
            {
                // Drops the client reference once sending is finished or the stream is disposed.
                _client = null;
            }
        }
    }
}
