/// <summary>
/// Wraps a connected SMTP socket in a stream that reads server replies line by line, writes
/// commands and message data, and can switch to TLS mid-session through either SslStream or a
/// separate TLS session object. Read and Write go to encrypting or decrypting helpers once native
/// TLS is on, and otherwise go straight to the underlying stream. Each blocking call waits through
/// WaitForCompletion, which enforces the client's timeout. Bytes received but not yet consumed sit
/// in _pendingData and _lineBuffer, and these are drained before the socket is read again.
/// SendMessageData turns a raw message into the DATA body: it can drop Bcc headers, dot-stuffs
/// lines, normalizes line endings to CR LF and appends the end-of-data marker, reporting progress
/// to the client through ProgressTracker.
/// </summary>
internal class SmtpStream : System.IDisposable {
    private EASendMail.SmtpClient _client;
    private System.IO.Stream _stream;
    private zdtyiwck _tlsSession;
    private bool _useNativeTls;
    private bool _isSecure;
    private EASendMail.SmtpServer _server;
    private SmtpStream.ProgressTracker _progress;
    private bool _disposed;
    /// <summary>
    /// Holds bytes already received but not yet returned by a read, either decrypted surplus from
    /// ReadDecrypted or bytes pushed back from the line buffer; both read paths drain it before
    /// touching the socket.
    /// </summary>
    private zdtyiwaq _pendingData = new zdtyiwaq();
    /// <summary>
    /// Bytes read by ReadLine after the last LF it returned, kept for the next ReadLine call.
    /// </summary>
    private zdtyiwaq _lineBuffer = new zdtyiwaq();
    private SmtpStream(EASendMail.SmtpClient client, System.Net.Sockets.Socket socket, EASendMail.SmtpServer server) {
        _client = client;
        _client.zdxagjea.zkboxojm("Create SmtpStream.");
        // The stream owns the socket, so disposing the stream also closes the socket.
        _stream = new System.Net.Sockets.NetworkStream(socket, true);
        _client.zdxagjea.zkboxojm("Set stream timeout");
        // Timeout is in seconds but stream timeouts take milliseconds, so a Timeout of 30 becomes
        // 30000.
        _stream.WriteTimeout = client.Timeout * 1000;
        _stream.ReadTimeout = client.Timeout * 1000;
        _server = server;
    }
    public bool IsSecure {
        get {
            return _isSecure;
        }
        private set {
            _isSecure = value;
        }
    }
    public static SmtpStream Create(EASendMail.SmtpClient client, System.Net.Sockets.Socket socket, EASendMail.SmtpServer server) {
        return new SmtpStream(client, socket, server);
    }
    public EASendMail.SmtpServer Server {
        get {
            return _server;
        }
    }
    public System.IO.Stream BaseStream {
        get {
            return _stream;
        }
    }
    /// <summary>
    /// The TLS session is used only after StartNativeTls has finished; with SslStream the
    /// encryption happens inside _stream itself.
    /// </summary>
    public void Write(byte[] buffer, int offset, int count) {
        if (_useNativeTls) {
            WriteEncrypted(buffer, offset, count);
        } else {
            WriteToStream(buffer, offset, count);
        }
    }
    /// <summary>
    /// Skips native TLS encryption even when it is active, but after StartSslStream these bytes
    /// still pass through the SslStream.
    /// </summary>
    public void WriteRaw(byte[] buffer, int offset, int count) {
        WriteToStream(buffer, offset, count);
    }
    public void WriteRaw(byte[] buffer) {
        WriteToStream(buffer, 0, buffer.Length);
    }
    private void WriteToStream(byte[] buffer, int offset, int count) {
        // The begin, wait and end sequence lets WaitForCompletion enforce the client timeout and
        // call the client's hook while the write is pending.
        System.IAsyncResult result = _stream.BeginWrite(buffer, offset, count, null, null);
        WaitForCompletion(result);
        _stream.EndWrite(result);
    }
    public void WriteString(string text) {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
        WriteBytes(data, 0, data.Length);
    }
    public void WriteBytes(byte[] buffer, int offset, int count) {
        Write(buffer, offset, count);
    }
    /// <summary>
    /// Collects one SMTP reply, which may span several lines, and the first '-' or space in each
    /// line decides whether more follow. For "250-SIZE 1000" a '-' is found at index 3, so reading
    /// goes on; "250 OK" has a space there, so the lines collected so far are returned. A line
    /// containing neither character also ends the reply.
    /// </summary>
    public string[] ReadResponse() {
        System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
        while (true) {
            string line = ReadLine().zdyttkdh(EASendMail.SmtpClient.ResponseDecoding);
            int separator = line.IndexOfAny("- ".ToCharArray());
            lines.Add(line);
            if (separator == -1 || line[separator] == ' ') {
                return lines.ToArray();
            }
        }
    }
    public void SendMessageData(byte[] data, int offset, int count, bool removeBcc) {
        // The expected total is the message size plus five bytes for the end-of-data sequence, and
        // it is corrected as lines are dropped or bytes added, so the final report matches what
        // was written.
        _progress = new SmtpStream.ProgressTracker(_client, count + 5);
        bool headerEnded = false;
        zdtyiwaq source = offset == 0 && count == data.Length ? new zdtyiwaq(data) : new zdtyiwaq(data, offset, count);
        byte[] terminator = new byte[]{13, 10, 46, 13, 10};
        // AppendLine is given 8192 as capacity, so the spare bytes past it leave room for the
        // terminator and for line-ending bytes AppendLine can add beyond its line.Length + 2
        // check.
        byte[] buffer = new byte[8192 + terminator.Length + 5];
        int length = 0;
        zdtyiwaq bccPrefix = (zdtyiwaq)"Bcc:";
        bool skippingBcc = false;
        int position = 0;
        int lineEnd;
        // Each pass slices out the bytes from position through the next LF, so every line keeps
        // its own LF; any bytes after the last LF are handled after the loop.
        while ((lineEnd = source.zdyttkcu(10, position)) != -1) {
            lineEnd++;
            zdtyiwaq line = source.zdyttkde(position, lineEnd - position);
            position = lineEnd;
            // Header handling stops for good at the first line that passes the header-end test,
            // and Bcc removal applies only before that point.
            if (!headerEnded) {
                if (zdtyiwaq.zdyttkcd(line)) {
                    headerEnded = true;
                    skippingBcc = false;
                }
            }
            // Lines beginning with a space or tab continue a folded header, so they belong to the
            // Bcc header being dropped and go with it, and their length is taken off the progress
            // total.
            if (skippingBcc) {
                if (line[0] == 32 || line[0] == 9) {
                    _progress.AdjustTotal(-line.zsfcdxrx);
                    line.zdyttkbg();
                    continue;
                }
            }
            skippingBcc = false;
            // A header line starting with the Bcc: prefix is dropped, and skippingBcc makes its
            // continuation lines go too.
            if (!headerEnded && removeBcc) {
                if (zdtyiwaq.zdyttkda(bccPrefix, 0, line, 0, bccPrefix.zsfcdxrx) == 0) {
                    _progress.AdjustTotal(-line.zsfcdxrx);
                    line.zdyttkbg();
                    skippingBcc = true;
                    continue;
                }
            }
            length = AppendLine(buffer, 8192, length, line.zdyttkdf());
        }
        // A final fragment with no LF is handled separately, and AppendLine gives it a line ending
        // so the terminator still starts on a new line.
        if (position < source.zsfcdxrx) {
            zdtyiwaq rest = source.zdyttkdd(position);
            if (!headerEnded && removeBcc) {
                if (zdtyiwaq.zdyttkda(bccPrefix, 0, rest, 0, bccPrefix.zsfcdxrx) == 0) {
                    _progress.AdjustTotal(-rest.zsfcdxrx);
                    rest.zdyttkbg();
                }
            } else {
                if (skippingBcc) {
                    if (rest[0] == 32 || rest[0] == 9) {
                        _progress.AdjustTotal(-rest.zsfcdxrx);
                        rest.zdyttkbg();
                    }
                }
            }
            length = AppendLine(buffer, 8192, length, rest.zdyttkdf());
        }
        // The terminator begins with its own CR LF, so a line holding only a dot follows the body
        // and ends the DATA phase.
        System.Buffer.BlockCopy(terminator, 0, buffer, length, terminator.Length);
        length += terminator.Length;
        // The last chunk, terminator included, is reported before it is written, and the tracker
        // is dropped because no further data follows.
        _progress.Report(buffer, 0, length);
        _progress.Release();
        _progress = null;
        Write(buffer, 0, length);
        _client.zkqeechh(".\r\n");
    }
    /// <summary>
    /// Appends one line to buffer at offset and returns the new fill level. When the line does not
    /// fit in the remaining capacity, the filled part is first reported and written, and filling
    /// restarts at zero.
    /// </summary>
    private int AppendLine(byte[] buffer, int capacity, int offset, byte[] line) {
        if (line.Length == 0) {
            return offset;
        }
        if (capacity - offset < line.Length + 2) {
            _progress.Report(buffer, 0, offset);
            Write(buffer, 0, offset);
            offset = 0;
            // A line longer than the buffer is prepared and sent on its own.
            if (capacity < line.Length + 2) {
                // The private buffer fits the line plus up to three added bytes, and its capacity
                // is at least line.Length + 2, so the recursive call never reaches the flush
                // branch. The method returns 0 because the shared buffer was already flushed.
                byte[] big = new byte[line.Length + 3];
                int n = AppendLine(big, big.Length, 0, line);
                _progress.Report(big, 0, n);
                Write(big, 0, n);
                return 0;
            }
        }
        // A line starting with a dot gets a second dot in front, so a body line that is a single
        // dot cannot be taken as the end of data.
        if (line[0] == 46) {
            buffer[offset++] = 46;
            _progress.AdjustTotal(1);
        }
        System.Buffer.BlockCopy(line, 0, buffer, offset, line.Length);
        offset += line.Length;
        // Lines with no LF get CR LF appended. Lines that end in a bare LF get CR inserted:
        // "abc\n" becomes "abc\r\n", adding one byte to the total. Checking offset == 1 first
        // keeps buffer[offset - 2] from indexing before the buffer start when the line is a lone
        // "\n".
        if (buffer[offset - 1] == 13) {
            // A last line that ends in CR only gets the LF, so no bare CR is sent.
            buffer[offset++] = 10;
            _progress.AdjustTotal(1);
        } else if (buffer[offset - 1] != 10) {
            buffer[offset++] = 13;
            buffer[offset++] = 10;
            _progress.AdjustTotal(2);
        } else if (offset == 1 || buffer[offset - 2] != 13) {
            buffer[offset - 1] = 13;
            buffer[offset++] = 10;
            _progress.AdjustTotal(1);
        }
        return offset;
    }
    public int Read(byte[] buffer, int offset, int count) {
        if (_useNativeTls) {
            return ReadDecrypted(buffer, offset, count);
        }
        return ReadFromStream(buffer, offset, count);
    }
    internal void WriteDirect(byte[] buffer, int offset, int count) {
        WriteToStream(buffer, offset, count);
    }
    internal int ReadDirect(byte[] buffer, int offset, int count) {
        return ReadFromStream(buffer, offset, count);
    }
    /// <summary>
    /// Pending bytes are served first, at most count of them, without touching the socket. A read
    /// of zero bytes is turned into a SocketException, so callers never get zero back.
    /// </summary>
    private int ReadFromStream(byte[] buffer, int offset, int count) {
        System.IAsyncResult result;
        if (_pendingData.zsfcdxrx > 0) {
            int available = _pendingData.zsfcdxrx < count ? _pendingData.zsfcdxrx : count;
            System.Buffer.BlockCopy(_pendingData.zsfcdxry, 0, buffer, offset, available);
            _pendingData = _pendingData.zdyttkdd(available);
            return available;
        }
        result = _stream.BeginRead(buffer, offset, count, null, null);
        WaitForCompletion(result);
        int read = _stream.EndRead(result);
        if (read <= 0) {
            throw new System.Net.Sockets.SocketException(10064);
        }
        return read;
    }
    /// <summary>
    /// Splits the data into pieces no larger than the chunk limit the session reports and writes
    /// each piece's encrypted form at once. With a limit of 16384, 40000 bytes go out as 16384,
    /// 16384 and 7232.
    /// </summary>
    private void WriteEncrypted(byte[] buffer, int offset, int count) {
        int maxChunk = _tlsSession.zfsbppmq();
        int chunk;
        for (int remaining = count; remaining > 0; remaining -= chunk) {
            chunk = remaining > maxChunk ? maxChunk : remaining;
            byte[] encrypted = _tlsSession.zfsbppmr(buffer, offset, chunk);
            WriteToStream(encrypted, 0, encrypted.Length);
            offset += chunk;
        }
    }
    /// <summary>
    /// Accumulates raw bytes in received until the session returns decrypted data, and uses input
    /// the session still holds instead of reading the socket. When the decrypted block is larger
    /// than count, the surplus is kept in _pendingData for the next call.
    /// </summary>
    private int ReadDecrypted(byte[] buffer, int offset, int count) {
        if (_pendingData.zsfcdxrx > 0) {
            int available = _pendingData.zsfcdxrx < count ? _pendingData.zsfcdxrx : count;
            System.Buffer.BlockCopy(_pendingData.zsfcdxry, 0, buffer, offset, available);
            _pendingData = _pendingData.zdyttkdd(available);
            return available;
        }
        using (System.IO.MemoryStream received = new System.IO.MemoryStream()) {
            while (true) {
                if (!_tlsSession.zislgtoi) {
                    byte[] chunk = new byte[4097];
                    int read = ReadFromStream(chunk, 0, 4096);
                    received.Write(chunk, 0, read);
                } else {
                    received.Write(_tlsSession.zislgtoj, 0, _tlsSession.zislgtoj.Length);
                    _tlsSession.zfsbppmo();
                }
                bool reset = false;
                // The whole accumulated input is offered on each pass, so bytes spread over
                // several socket reads are passed together. When the session sets reset, the input
                // is cleared and collection starts over.
                byte[] decrypted = _tlsSession.zfsbppms(received.ToArray(), 0, (int)received.Length, ref reset);
                if (decrypted != null) {
                    int copied = decrypted.Length > count ? count : decrypted.Length;
                    System.Buffer.BlockCopy(decrypted, 0, buffer, offset, copied);
                    if (decrypted.Length > count) {
                        _pendingData = new zdtyiwaq(decrypted, copied, decrypted.Length - count);
                    }
                    return copied;
                }
                if (reset) {
                    received.SetLength(0L);
                }
            }
        }
    }
    /// <summary>
    /// Returns the next line including its LF. It reads 2048-byte chunks through Read, which
    /// decrypts them when native TLS is on, until the line buffer contains an LF; bytes after that
    /// LF stay buffered.
    /// </summary>
    public zdtyiwaq ReadLine() {
        int read = default;
        while (true) {
            int lineEnd = _lineBuffer.zdyttkcs(10);
            if (lineEnd != -1) {
                zdtyiwaq line = _lineBuffer.zdyttkde(0, lineEnd + 1);
                _lineBuffer = _lineBuffer.zdyttkdd(lineEnd + 1);
                return line;
            }
            byte[] chunk = new byte[2049];
            read = Read(chunk, 0, 2048);
            _lineBuffer = zdtyiwaq.zdyttkci(_lineBuffer, chunk, 0, read);
        }
    }
    /// <summary>
    /// Hands bytes that ReadLine buffered but did not return over to _pendingData, so the next Read
    /// or ReadDirect returns them before reading the socket.
    /// </summary>
    public void PushBackLineBuffer() {
        if (_lineBuffer.zsfcdxrx == 0) {
            return;
        }
        _pendingData = zdtyiwaq.zdyttkcg(_lineBuffer, _pendingData);
        _lineBuffer.zdyttkbg();
    }
    /// <summary>
    /// With readAll the loop repeats until exactly count bytes are stored, and it cannot spin on a
    /// closed connection because ReadFromStream throws instead of returning zero.
    /// </summary>
    public int ReadBlock(byte[] buffer, int offset, int count, bool readAll) {
        if (!readAll) {
            return Read(buffer, offset, count);
        }
        int remaining = count;
        while (remaining > 0) {
            int read = Read(buffer, offset, remaining);
            remaining -= read;
            offset += read;
        }
        return count;
    }
    public void StartTls(bool useNativeTls, int protocols) {
        if (useNativeTls) {
            StartNativeTls();
        } else {
            StartSslStream(protocols);
        }
    }
    private void StartNativeTls() {
        _client.zdxagjea.zkboxojm("Upgrade to native SSL/TLS connection V2.");
        _tlsSession = new zdtyiwck();
        _tlsSession.zfsbppmk(System.IntPtr.Zero, _server.Server, this, _client);
        _client.zdxagjea.zkboxojm("Start to client handshake.");
        _tlsSession.zfsbppmm();
        _client.zdxagjea.zkboxojm("SSL/TLS connection is established.");
        // Set only after the handshake returns, so during the handshake Write and Read pass bytes
        // unchanged.
        _useNativeTls = true;
        IsSecure = true;
    }
    private void StartSslStream(int protocols) {
        // A second call after the upgrade does nothing.
        if (IsSecure) {
            return;
        }
        System.Net.Security.SslStream sslStream = new System.Net.Security.SslStream(_stream, false, new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate), null);
        // For these two values the handshake uses the default protocol selection. Any other value
        // is cast to SslProtocols and requested explicitly, with revocation checking off.
        if (protocols == 0 || protocols == 240) {
            System.IAsyncResult result = sslStream.BeginAuthenticateAsClient(_server.Server, null, null);
            WaitForCompletion(result);
            sslStream.EndAuthenticateAsClient(result);
        } else {
            System.IAsyncResult result = sslStream.BeginAuthenticateAsClient(_server.Server, null, (System.Security.Authentication.SslProtocols)protocols, false, null, null);
            WaitForCompletion(result);
            sslStream.EndAuthenticateAsClient(result);
        }
        // From here on every read and write, WriteRaw and ReadDirect included, goes through the
        // SslStream. Because leaveInnerStreamOpen is false, disposing it also closes the network
        // stream.
        _stream = sslStream;
        _client.LastUsedSslProtocol = sslStream.SslProtocol;
        IsSecure = true;
    }
    private bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors) {
        // The client makes the certificate decision, and a false result fails the handshake.
        return _client.zkqeecho(sender, certificate, chain, errors);
    }
    /// <summary>
    /// Polls the wait handle every 100 ms and calls back into the client between polls. Once more
    /// than client.Timeout seconds have passed, it throws a SocketException; with a Timeout of 30
    /// that comes after about 300 polls.
    /// </summary>
    private void WaitForCompletion(System.IAsyncResult result) {
        System.DateTime start = System.DateTime.Now;
        while (!result.AsyncWaitHandle.WaitOne(100, false)) {
            if (start.AddSeconds(_client.Timeout) < System.DateTime.Now) {
                throw new System.Net.Sockets.SocketException(10060);
            }
            _client.zkqeechk();
        }
    }
    public void Close() {
        Dispose();
    }
    ~SmtpStream() {
        Dispose(false);
    }
    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Managed members are released only when called from Dispose; the finalizer passes false and
    /// only marks the object disposed. _disposed makes repeated calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (!_disposed) {
            if (disposing) {
                if (_stream != null) {
                    _stream.Dispose();
                    _stream = null;
                }
                if (_client != null) {
                    _client = null;
                }
                if (_progress != null) {
                    _progress.Release();
                    _progress = null;
                }
                if (_tlsSession != null) {
                    _tlsSession.zfsbppmt();
                    _tlsSession = null;
                }
            }
            _disposed = true;
        }
    }
    /// <summary>
    /// Counts bytes handed to the writer against an expected total and reports both figures to the
    /// client after each chunk. If more bytes are sent than expected, the total is raised to match,
    /// so reported progress never exceeds the whole.
    /// </summary>
    private class ProgressTracker {
        private int _sent;
        private int _total;
        private EASendMail.SmtpClient _client;
        public ProgressTracker(EASendMail.SmtpClient client, int total) {
            _total = total;
            _client = client;
            // Zero of total is reported at once, so the client learns the expected size before any
            // data is sent.
            _client.zkqeechp(0, total);
        }
        public void Report(byte[] buffer, int offset, int count) {
            _sent += count;
            if (_sent > _total) {
                _total = _sent;
            }
            _client.zkqeechi(buffer, offset, count);
            _client.zkqeechp(_sent, _total);
        }
        public void AdjustTotal(int delta) {
            _total += delta;
        }
        public void Release() {
            _client = null;
        }
    }
}
