/*
 * Carries one SMTP session over a connected socket, first as plain bytes and then, after
 * StartSecure, either through an SslStream that replaces the stream or through a SecureChannel
 * that encrypts each send and decrypts each receive. Every write and read goes through the
 * stream's Begin/End calls, and WaitForCompletion bounds each one by the client's timeout and
 * checks for cancellation. Reply lines are collected by ReadLine and ReadResponseLines. Message
 * bodies are dot-stuffed, given CRLF endings, batched into 8192-byte writes and closed with the
 * end-of-data line by SendMessageData and AppendLine, which report progress through the nested
 * SendProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using EASendMail;

/// <summary>
/// Owns the network stream, and through it the socket, and releases them on Dispose or Close.
/// </summary>
internal class SmtpConnection : IDisposable
{
    private SmtpClient          _client;
    /// <summary>
    /// Starts as a NetworkStream and is replaced by the SslStream once StartSslStream succeeds, so
    /// later reads and writes go through TLS without any other change.
    /// </summary>
    private Stream              _stream;
    private SecureChannel       _secureChannel;
    /// <summary>
    /// Set only by StartSecureChannel; when true, Send and Receive encrypt and decrypt through
    /// _secureChannel, while RawWrite, RawRead and WriteDirect still use the stream as is.
    /// </summary>
    private bool                _useSecureChannel;
    private bool                _isSecure;
    private SmtpServer          _server;
    /// <summary>
    /// Exists only while SendMessageData runs, and is detached and cleared before its final send.
    /// </summary>
    private SendProgress        _progress;
    private bool                _disposed;
    /// <summary>
    /// Bytes already received but not yet handed out: decrypted data beyond what a caller asked
    /// for, or bytes moved here by FlushLineBuffer. Both read paths return these before touching
    /// the network.
    /// </summary>
    private ByteBuffer          _readBuffer = new ByteBuffer();
    /// <summary>
    /// Received bytes that come after the last line returned by ReadLine.
    /// </summary>
    private ByteBuffer          _lineBuffer = new ByteBuffer();

    private   ///<summary>
              ///Constractor, Initialize SmtpConnection Objects 
              ///</summary>
    SmtpConnection(SmtpClient client, Socket socket, SmtpServer server)
    {
        _client = client;
        _client.InternalLog.Write("Creating network stream.");
        // Passing true gives the stream ownership of the socket, so disposing the stream also
        // closes the socket.
        _stream = new NetworkStream(socket, true);
        _server = server;
        // Timeout is in seconds and the stream wants milliseconds, so a Timeout of 30 becomes
        // 30000.
        _stream.ReadTimeout = client.Timeout * 1000;
        _stream.WriteTimeout = client.Timeout * 1000;
        _client.InternalLog.Write("Connected.");
    }

    public   ///<summary>
             ///is connection use ssl
             ///</summary>
    bool IsSecure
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

    public   ///<summary>
             ///Constractor, Initialize SmtpConnection Objects  
             ///</summary>
    static SmtpConnection Create(SmtpClient client, Socket socket, SmtpServer server)
    {
        return new SmtpConnection(client, socket, server);
    }

    public   ///<summary>
             ///Server configuration and session result 
             ///</summary>
    SmtpServer Server
    {
        get
        {
            return _server;
        }
    }

    public   ///<summary>
             ///Stream object
             ///</summary>
    Stream BaseStream
    {
        get
        {
            return _stream;
        }
    }

    public   ///<summary>
             ///Send data
             ///</summary>
    void Send(byte[] data, int offset, int count)
    {
        if (_useSecureChannel)
            SendEncrypted(data, offset, count);
        else
            WriteToStream(data, offset, count);
    }

    public   ///<summary>
             ///Send data directly to the stream
             ///</summary>
    void WriteDirect(byte[] data, int offset, int count)
    {
        // Skips the secure channel branch, but once StartSslStream has run, the stream itself is
        // the SslStream.
        WriteToStream(data, offset, count);
    }

    public   ///<summary>
             ///Send data directly to the stream
             ///</summary>
    void WriteDirect(byte[] data)
    {
        WriteToStream(data, 0, data.Length);
    }

    private   ///<summary>
              ///Send data
              ///</summary>
    void WriteToStream(byte[] data, int offset, int count)
    {
        // The write is asynchronous only so that WaitForCompletion can apply the timeout and the
        // cancellation check; EndWrite then raises any error from the write.
        IAsyncResult result = _stream.BeginWrite(data, offset, count, null, null);
        WaitForCompletion(result);
        _stream.EndWrite(result);
    }

    public   ///<summary>
             ///Send data using utf-8 to encoding string
             ///</summary>
    void SendString(string text)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
        SendData(data, 0, data.Length);
    }

    public   ///<summary>
             ///Send data
             ///</summary>
    void SendData(byte[] data, int offset, int count)
    {
        Send(data, offset, count);
    }

    public   ///<summary>
             ///Read multi-line reply from connection and return response in string array.
             ///</summary>
    string[] ReadResponseLines()
    {
        int                     index = 0;

        List<string>            lines = new List<string>();
        for (; ; )
        {
            // ReadLine returns a line with its trailing LF, so index normally points at the CR or
            // LF at the line's end.
            string              line = ReadLine().GetString(SmtpClient.ResponseDecoding);

            index = line.IndexOfAny("\r\n".ToCharArray());
            lines.Add(line);

            if (index == -1)
                return lines.ToArray();

            // A line whose fourth character is not a space, such as "250-SIZE\r\n" (index 8,
            // line[3] is '-'), is treated as a continuation and the loop reads on. "250 OK\r\n"
            // ends the reply, and so does any line whose end falls at or before position 3.
            if (index > 3 && line[3] != ' ')
                continue;

            return lines.ToArray();
        }
    }

    public   ///<summary>
             ///Send message data followed by the terminating line
             ///</summary>
    void SendMessageData(byte[] data, int offset, int count, bool removeHeader)
    {
        // The CRLF "." CRLF sequence that ends the message data; it is appended after the last
        // line.
        byte[]                  terminator = new byte[] { (byte)'\r', (byte)'\n', (byte)'.', (byte)'\r', (byte)'\n' };
        // AppendLine keeps writes within a capacity of 8192 but can run one byte past it when it
        // dot-stuffs a line. The extra bytes leave room for that byte and for the 5-byte
        // terminator.
        byte[]                  buffer = new byte[8192 + terminator.Length + 5];
        int                     length = 0;
        ByteBuffer              source = (offset == 0) && (count == data.Length) ? new ByteBuffer(data) : new ByteBuffer(data, offset, count);
        // A fixed seven-byte header prefix; header lines that begin with it are dropped when
        // removeHeader is set.
        ByteBuffer              headerName = new ByteBuffer(
            new byte[] { (byte)'3', (byte)'3', (byte)'4', (byte)'-', (byte)'5', (byte)'6', (byte)'4' });
        bool                    headerEnded = false;
        bool                    skipFolded = false;
        int                     lineEnd;
        int                     lineStart = 0;
        // The starting total is the message length plus the 5 terminator bytes; AdjustTotal later
        // corrects it for dropped lines, dot-stuffing and added line endings.
        _progress = new SendProgress(_client, count + 5);

        // Splits the source at each LF, so every line handled in this loop includes its LF. Bytes
        // after the last LF are handled after the loop.
        while ((lineEnd = source.IndexOf((byte)'\n', lineStart)) != -1)
        {
            lineEnd++;
            ByteBuffer          line = source.Slice(lineStart, lineEnd - lineStart);
            lineStart = lineEnd;

            if (!headerEnded)
            {
                // The first blank line ends the header section, so the header filter only looks at
                // lines before it.
                if (ByteBuffer.IsBlankLine(line))
                {
                    headerEnded = true;
                    skipFolded = false;
                }
            }

            // Indented lines right after a dropped header are its folded continuation lines, so
            // they are dropped too.
            if (skipFolded)
            {
                if (line[0] == ' ' || line[0] == '\t')
                {
                    _progress.AdjustTotal(-(line.Length));
                    line.Clear();
                    continue;
                }
            }

            skipFolded = false;

            // Compares the first headerName.Length bytes of the line; a match drops the line and
            // arms skipFolded for the lines that follow.
            if (!headerEnded && removeHeader && ByteBuffer.Compare(headerName, 0, line, 0, headerName.Length) == 0)
            {
                _progress.AdjustTotal(-(line.Length));
                line.Clear();
                skipFolded = true;
                continue;
            }

            length = AppendLine(buffer, 8192, length, line.ToArray());
        };

        // Handles a final line that has no LF; AppendLine later gives it a CRLF ending.
        if (lineStart < source.Length)
        {
            ByteBuffer          rest = source.Slice(lineStart);

            // For this trailing piece, while the header is still open and removeHeader is set,
            // only the prefix test applies, and the folded-line test runs only otherwise.
            if (!headerEnded && removeHeader)
            {
                if (ByteBuffer.Compare(headerName, 0, rest, 0, headerName.Length) == 0)
                {
                    _progress.AdjustTotal(-(rest.Length));
                    rest.Clear();
                }
            }
            else if (skipFolded)
            {
                if (rest[0] == ' ' || rest[0] == '\t')
                {
                    _progress.AdjustTotal(-(rest.Length));
                    rest.Clear();
                }
            }

            length = AppendLine(buffer, 8192, length, rest.ToArray());
        }

        // AppendLine leaves any bytes it has not yet sent in buffer, so the terminator goes out in
        // the same final write as the last lines.
        Buffer.BlockCopy(terminator, 0, buffer, length, terminator.Length);
        length += terminator.Length;

        _progress.Write(buffer, 0, length);
        _progress.Detach();

        _progress = null;

        // The progress object is already gone when this last batch is sent; it is logged and
        // counted just before being sent.
        Send(buffer, 0, length);
        _client.WriteLog("Ready to recv response header from server");
    }

    private   ///<summary>
              ///Append a line to the send buffer, sending the buffer when it is full
              ///</summary>
    int AppendLine(byte[] buffer, int capacity, int length, byte[] line)
    {
        // Empty lines, including ones cleared by the header filter, add nothing, so line[0] below
        // is always a real byte.
        if (line.Length == 0)
            return length;

        // Flushes the batch when the line plus up to two line-ending bytes would not fit. For
        // example, with length 8100 and a 100-byte line, 92 is less than 102, so the 8100 bytes
        // are sent first and the line starts a new batch.
        if (capacity - length < line.Length + 2)
        {
            _progress.Write(buffer, 0, length);
            Send(buffer, 0, length);
            length = 0;

            // A line longer than the buffer is prepared and sent on its own.
            if (capacity < line.Length + 2)
            {
                byte[] big = new byte[line.Length + 3];
                // Calling AppendLine again with capacity line.Length + 3 passes the fit test, so
                // it does not recurse further and applies the same dot-stuffing and line-ending
                // rules to the long line.
                int n = AppendLine(big, big.Length, 0, line);
                _progress.Write(big, 0, n);
                Send(big, 0, n);
                // Returns 0 because both the old batch and the long line have been sent, leaving
                // the caller's buffer empty.
                return 0;
            }
        }

        // Dot-stuffing: a line that starts with '.' gets another '.' in front, so ".foo\r\n" is
        // sent as "..foo\r\n" and cannot be taken for the end-of-data line; the progress total
        // grows by one.
        if (line[0] == '.')
        {
            buffer[length++] = (byte)'.';
            _progress.AdjustTotal(1);
        }

        Buffer.BlockCopy(line, 0, buffer, length, line.Length);
        length += line.Length;

        // A line with no LF gets CR LF appended. A line ending in a bare LF has that LF replaced
        // by CR and an LF appended: "abc\n" (4 bytes) becomes "abc\r\n" (5), and a lone "\n"
        // becomes "\r\n", so the progress total grows by one.
        if (buffer[length - 1] == '\r')
        {
            // A last line that ends in CR only gets the LF, so no bare CR is sent.
            buffer[length++] = (byte)'\n';
            _progress.AdjustTotal(1);
        }
        else if (buffer[length - 1] != '\n')
        {
            buffer[length++] = (byte)'\r';
            buffer[length++] = (byte)'\n';
            _progress.AdjustTotal(2);
        }
        else if (length == 1 || buffer[length - 2] != '\r')
        {
            // Overwrites the bare LF with CR and then adds LF, as the comment above describes.
            buffer[length - 1] = (byte)'\r';
            buffer[length++] = (byte)'\n';
            _progress.AdjustTotal(1);
        }
        return length;
    }

    public   ///<summary>
             ///Receive data
             ///</summary>
    int Receive(byte[] buffer, int offset, int count)
    {
        if (_useSecureChannel)
            return ReceiveDecrypted(buffer, offset, count);
        else
            return ReadFromStream(buffer, offset, count);
    }

    internal   ///<summary>
               ///Send data directly to the stream
               ///</summary>
    void RawWrite(byte[] data, int offset, int count)
    {
        WriteToStream(data, offset, count);
    }

    internal   ///<summary>
               ///Receiving data
               ///</summary>
    int RawRead(byte[] buffer, int offset, int count)
    {
        return ReadFromStream(buffer, offset, count);
    }

    private   ///<summary>
              ///Receiving data
              ///</summary>
    int ReadFromStream(byte[] buffer, int offset, int count)
    {
        // Bytes left over from an earlier decrypt or from FlushLineBuffer are handed out first,
        // with no network read. For example, with 10 bytes buffered and count 4, this returns 4
        // and keeps 6.
        if (_readBuffer.Length > 0)
        {
            int                 copied = _readBuffer.Length < count ? _readBuffer.Length : count;

            Buffer.BlockCopy(_readBuffer.Data, 0, buffer, offset, copied);
            _readBuffer = _readBuffer.Slice(copied);

            return copied;
        }

        IAsyncResult            result = _stream.BeginRead(buffer, offset, count, null, null);
        WaitForCompletion(result);
        int                     read = _stream.EndRead(result);

        // A read of zero bytes means the peer closed the connection. Throwing here instead of
        // returning 0 also keeps the readAll loop in ReceiveData from spinning.
        if (read <= 0)
            // Connection was dropped  
            throw new SocketException(10064);

        return read;
    }

    private   ///<summary>
              ///Send data encrypted in chunks
              ///</summary>
    void SendEncrypted(byte[] data, int offset, int count)
    {
        // Each chunk is encrypted and written on its own. With a maximum of 16384 and a count of
        // 40000, three writes of 16384, 16384 and 7232 plaintext bytes go out.
        int maxSize = _secureChannel.MaxMessageSize();
        int chunk;

        for (int remaining = count; remaining > 0; remaining -= chunk)
        {
            chunk = (remaining > maxSize) ? maxSize : remaining;

            byte[] encrypted = _secureChannel.Encrypt(data, offset, chunk);
            WriteToStream(encrypted, 0, encrypted.Length);

            offset = offset + chunk;
        }
    }

    private   ///<summary>
              ///Receive and decrypt data
              ///</summary>
    int ReceiveDecrypted(byte[] buffer, int offset, int count)
    {

        // Read Buffer
        if (_readBuffer.Length > 0)
        {
            int                 copied =
                _readBuffer.Length < count ? _readBuffer.Length : count;

            Buffer.BlockCopy(
                _readBuffer.Data,
                0,
                buffer,
                offset,
                copied);

            _readBuffer = _readBuffer.Slice(copied);

            return copied;
        }

        // Raw bytes pile up in this stream until Decrypt can produce plaintext from them. Reaching
        // it means _readBuffer is empty, so the ReadFromStream call below always reads from the
        // network.
        using (System.IO.MemoryStream received = new System.IO.MemoryStream())
        {
            while (true)
            {
                // Bytes the channel held back from an earlier decrypt are used before reading more
                // from the network.
                if (!_secureChannel.HasExtraData)
                {
                    byte[] chunk = new byte[4096 + 1];
                    int read = ReadFromStream(chunk, 0, 4096);
                    received.Write(chunk, 0, read);
                }
                else
                {
                    received.Write(_secureChannel.ExtraData, 0, _secureChannel.ExtraData.Length);
                    _secureChannel.ClearExtraData();
                }
                bool consumed = false;
                byte[] decrypted = _secureChannel.Decrypt(received.ToArray(), 0, (int)received.Length, ref consumed);

                if (decrypted != null)
                {
                    // Hands out at most count bytes; any plaintext beyond that is kept in
                    // _readBuffer for the next Receive.
                    int copied = decrypted.Length > count ? count : decrypted.Length;
                    if (decrypted.Length > count)
                    {
                        _readBuffer = new ByteBuffer(decrypted, copied, decrypted.Length - count);
                    }
                    Buffer.BlockCopy(decrypted, 0, buffer, offset, copied);
                    return copied;
                }
                else
                {
                    // No plaintext yet: if Decrypt reports that it consumed the input, that input
                    // is discarded; otherwise it is kept and more bytes are added to it on the
                    // next pass.
                    if (consumed)
                    {
                        received.SetLength(0);
                    }
                };
            }
        }

    }

    public   ///<summary>
             ///Receive a complete reply from connection 
             ///</summary>
    ByteBuffer ReadLine()
    {
        int                     index;
        // Keeps receiving 2048-byte chunks until an LF is buffered. Receive never returns 0
        // because it throws on a closed connection, so this loop does not spin on a dead socket.
        while ((index = _lineBuffer.IndexOf((byte)'\n')) == -1)
        {
            // Fill internal buffer
            byte[] chunk = new byte[2048 + 1];
            int read = Receive(chunk, 0, 2048);

            _lineBuffer = ByteBuffer.Append(_lineBuffer, chunk, 0, read);
        }

        // The returned line keeps its LF, and any bytes after it stay buffered for the next call.
        ByteBuffer              line = _lineBuffer.Slice(0, index + 1);
        _lineBuffer = _lineBuffer.Slice(index + 1);

        return line;
    }

    public   ///<summary>
             ///Move the rest of the line buffer to the read buffer
             ///</summary>
    void FlushLineBuffer()
    {
        if (_lineBuffer.Length == 0)
            return;

        // The line-buffer bytes go ahead of anything already in _readBuffer, so the next Receive
        // or RawRead returns them first and in the order they arrived.
        _readBuffer = ByteBuffer.Concat(_lineBuffer, _readBuffer);
        _lineBuffer.Clear();
    }

    public   ///<summary>
             ///Receive data, optionally until the whole count is read
             ///</summary>
    int ReceiveData(byte[] buffer, int offset, int count, bool readAll)
    {
        if (!readAll)
        {
            return Receive(buffer, offset, count);
        }
        else
        {
            int remaining = count;

            // A short read only moves offset forward; the loop ends once count bytes have arrived,
            // and a closed connection throws instead.
            while (remaining > 0)
            {
                int read = Receive(buffer, offset, remaining);
                remaining = remaining - read;
                offset = offset + read;
            }
            return count;
        };
    }

    public   ///<summary>
             ///Start secure connection
             ///</summary>
    void StartSecure(bool useSecureChannel, int protocols)
    {
        if (useSecureChannel)
        {
            StartSecureChannel();
        }
        else
        {
            StartSslStream(protocols);
        }
    }

    private   ///<summary>
              ///Start secure channel
              ///</summary>
    void StartSecureChannel()
    {
        _client.InternalLog.Write("Connecting non SSL.");

        _secureChannel = new SecureChannel();
        // The channel is given this connection and the client, along with the server name from the
        // session's server settings.
        _secureChannel.Initialize(System.IntPtr.Zero, _server.Server, this, _client);

        _client.InternalLog.Write("SPE checking:" + "NONSSL");

        _secureChannel.Handshake();
        _client.InternalLog.Write("Connected with non SSL.");

        // Setting the flag only after Handshake returns keeps the handshake bytes out of the
        // Encrypt and Decrypt path used by Send and Receive.
        _useSecureChannel = true;
        IsSecure = true;
    }

    private   ///<summary>
              ///Start SSL stream
              ///</summary>
    void StartSslStream(int protocols)
    {
        // Does nothing if either secure mode is already active, so a second call cannot wrap the
        // stream twice.
        if (IsSecure)
            return;

        // Initialize SSL Stream Wrapper
        SslStream sslStream = new SslStream(_stream, false, new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate), null);
        IAsyncResult result = null;
        // Zero or SslProtocols.Default lets the platform choose the protocol; any other value is
        // cast to SslProtocols and requested, with certificate revocation checking turned off.
        if (protocols == 0 || protocols == (int)(SslProtocols.Default))
        {
            result = sslStream.BeginAuthenticateAsClient(_server.Server,  
                                                                           null, 
                                                                           null);
        }
        else
        {
            result = sslStream.BeginAuthenticateAsClient(_server.Server, 
                                                                    null, 
                                                                    (SslProtocols)protocols,
                                                                    false,
                                                                    null,
                                                                    null);
        }
        
        WaitForCompletion(result);

        // EndAuthenticateAsClient raises any handshake failure, including a certificate rejected
        // by ValidateServerCertificate.
        sslStream.EndAuthenticateAsClient(result);

        _client.LastUsedSslProtocol = sslStream.SslProtocol;

        // Upgrade normal Stream to SSL connection
        _stream = (Stream)sslStream;

        IsSecure = true;
    }

    /// <summary>
    /// Accepts the server certificate only when the platform reports no SSL policy errors for it.
    /// </summary>
    static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    }

    private   ///<summary>
              ///wait async result
              ///</summary>
    void WaitForCompletion(IAsyncResult result)
    {
        DateTime                start = System.DateTime.Now;
        // Polls every 100 ms so cancellation is noticed while waiting. Once more than Timeout
        // seconds have passed since the start, it throws SocketException 10060; CheckCancelled
        // runs after each poll that times out.
        while (!result.AsyncWaitHandle.WaitOne(100, false))
        {
            if (start.AddSeconds(_client.Timeout) < DateTime.Now)
                throw new SocketException(10060);

            _client.CheckCancelled();
        }
    }

    public   ///<summary>
             ///close connection
             ///</summary>
    void Close()
    {
        Dispose();
    }

    ~SmtpConnection()
    {
        // The finalizer passes false, so it only marks the object disposed and leaves the stream
        // and channel alone.
        Dispose(false);
    }

    public   ///<summary>
             ///Releases all resources used by this connection
             ///</summary>
    void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected   ///<summary>
                ///Releasess the unmanager resources and optionally releases the managed resources
                ///</summary>
    virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // Disposing the stream also closes the socket, through the NetworkStream's
                // ownership or the SslStream created with leaveInnerStreamOpen false.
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
                    // Detaches a progress object left by a SendMessageData that threw before it
                    // finished.
                    _progress.Detach();
                    _progress = null;
                }

                if (_secureChannel != null)
                {
                    _secureChannel.Release();
                    _secureChannel = null;
                }
            }
            _disposed = true;
        }
    }

    /// <summary>
    /// Tracks bytes sent against an expected total for one message and reports both to the client
    /// after each write.
    /// </summary>
    private class   ///<summary>
                    ///Class for reporting the sending progress 
                    ///</summary>
    SendProgress
    {
        private int             _sent = 0;
        private int             _total;
        private SmtpClient      _client;

        public SendProgress(SmtpClient client, int total)
        {
            _total = total;
            _client = client;
            _client.ReportSendingProgress(0, total);
        }

        public void Write(byte[] data, int offset, int count)
        {
            _sent = _sent + count;
            // The total is raised to match the sent count so the reported progress never goes past
            // 100 percent.
            if (_sent > _total)
                _total = _sent;

            _client.LogSentData(data, offset, count);
            _client.ReportSendingProgress(_sent, _total);
        }

        public void AdjustTotal(int delta)
        {
            _total = _total + delta;
        }

        /// <summary>
        /// Drops the client reference so that nothing is reported after the send ends.
        /// </summary>
        public void Detach()
        {
            _client = null;
        }
    }
}
