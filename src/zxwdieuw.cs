/// <summary>
/// Carries one SMTP session's bytes over a socket-backed stream, with blocking reads and writes
/// that poll for completion against the client's timeout. After creation, callers may switch the
/// stream to TLS (StartTls, which replaces netStream with an SslStream) or to an encoder layer
/// (StartEncodedLayer, which sets encoded so that zokmedas and zokmedbb route through the encoder).
/// Reads are served first from pendingData and then from the network, and line reads buffer the
/// surplus in lineBuffer. Message bodies go through zokmedaz, which normalises line endings,
/// dot-stuffs lines and appends the end-of-data marker while a ProgressCounter reports the bytes to
/// the client.
/// </summary>
class zxwdieuw :System.IDisposable
{
    /// <summary>
    /// Reports the progress of one message body to the client as zxomelph(written, total). Each
    /// Report also forwards the bytes through zxomelpa. The total starts at the caller's estimate
    /// and is corrected with AdjustTotal as bytes are added or dropped.
    /// </summary>
    class ProgressCounter
    {
        int written = 0;
        int total = 0;
        EASendMail.SmtpClient client = null;
        public ProgressCounter(EASendMail.SmtpClient smtpClient, int maxWritten)
        {
            total = maxWritten;
            client = smtpClient;
            client.zxomelph(0, maxWritten);
        }
        public void Report(byte[] buffer, int offset, int count)
        {
            // If more bytes are written than the running total expects, the total is raised to
            // match, so the reported progress never has written above total.
            written += count;
            if (written > total)
            {
                total = written;
            }
            client.zxomelpa(buffer, offset, count);
            client.zxomelph(written, total);
        }
        public void AdjustTotal(int count)
        {
            total += count;
        }
        /// <summary>
        /// After Detach the client field is null, so the counter no longer holds the client.
        /// </summary>
        public void Detach()
        {
            client = null;
        }
    }

    EASendMail.SmtpClient smtpClient;
    System.IO.Stream netStream;
    zxwdieuz encoder;
    bool encoded;
    bool secured = false;
    EASendMail.SmtpServer smtpServer;
    ProgressCounter progress;
    bool disposed = false;
    /// <summary>
    /// Holds bytes that were received or decoded but not yet handed out. ReadRaw and ReadDecoded
    /// drain it before reading the network again.
    /// </summary>
    zxwdiete pendingData = new zxwdiete();
    /// <summary>
    /// Holds bytes read by zokmedbh after the last returned line; zokmedbi moves them into
    /// pendingData.
    /// </summary>
    zxwdiete lineBuffer = new zxwdiete();

    zxwdieuw(EASendMail.SmtpClient client, System.Net.Sockets.Socket socket, EASendMail.SmtpServer server)
    {
        smtpClient = client;
        smtpClient.zlfbjomc.zkhwavwr("Converted socket to stream and set corresponding read timeout");

        // The true argument gives the socket's ownership to the NetworkStream, so disposing the
        // stream also closes the socket.
        netStream = new System.Net.Sockets.NetworkStream(socket, true);
        smtpClient.zlfbjomc.zkhwavwr("Set corresponding write timeout");
        // Timeout is in seconds and the stream properties take milliseconds, so 30 becomes 30000.
        netStream.WriteTimeout = client.Timeout * 1000;
        netStream.ReadTimeout = client.Timeout * 1000;

        smtpServer = server;
    }

    public bool zxskmsdv
    {
        get { return secured; }
        private set { secured = value; }
    }

    public static zxwdieuw zokmedar(EASendMail.SmtpClient client, System.Net.Sockets.Socket socke, EASendMail.SmtpServer server)
    {
        return new zxwdieuw(client, socke, server);
    }

    public EASendMail.SmtpServer zxskmsdw
    {
        get { return smtpServer; }
    }

    public System.IO.Stream zxskmsdx
    {
        get { return netStream; }
    }

    /// <summary>
    /// When the encoder layer is active, outgoing bytes go through the encoder; otherwise they are
    /// written as they are.
    /// </summary>
    public void zokmedas(byte[] buffer, int offset, int count)
    {
        if (encoded)
        {
            WriteEncoded(buffer, offset, count);
        }
        else
        {
            WriteRaw(buffer, offset, count);
        }
    }

    /// <summary>
    /// Always writes unencoded, even after StartEncodedLayer has set encoded.
    /// </summary>
    public void zokmedat(byte[] buffer, int offset, int count)
    {
        WriteRaw(buffer, offset, count);
    }

    public void zokmedau(byte[] buffer)
    {
        WriteRaw(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Blocks through WaitForCompletion, which throws SocketException 10060 once Timeout seconds
    /// pass, before EndWrite is reached.
    /// </summary>
    void WriteRaw(byte[] buffer, int offset, int count)
    {
        System.IAsyncResult ar = netStream.BeginWrite(buffer, offset, count, null, null);
        WaitForCompletion(ar);
        netStream.EndWrite(ar);
    }

    public void zokmedaw(string text)
    {
        // Text is sent as UTF-8 and passes through zokmedas, so it is encoded when the encoder
        // layer is active.
        byte[] message = System.Text.Encoding.UTF8.GetBytes(text);
        zokmedax(message, 0, message.Length);
    }

    public void zokmedax(byte[] buffer, int offset, int count)
    {
        zokmedas(buffer, offset, count);
    }

    /// <summary>
    /// Collects the lines of one SMTP reply. Each line goes in the array, and reading stops at a
    /// line with a space at index 3, the SMTP mark of a reply's last line. Continuation lines such
    /// as "250-SIZE" are kept and the loop goes on.
    /// </summary>
    public string[] zokmeday()
    {
        System.Collections.Generic.List<string> arrResponse = new System.Collections.Generic.List<string>();
        int spaceIndex;

        while (true)
        {
            string response = zokmedbh().zdidsxrc(EASendMail.SmtpClient.ResponseDecoding);

            arrResponse.Add(response);

            if (response[3] != ' ')
            {
                continue;
            }

            // The final line must also hold a CR or LF; otherwise the loop reads another line.
            spaceIndex = response.IndexOfAny("\r\n".ToCharArray());
            if (spaceIndex != -1)
            {
                break;
            }
        }
        
        return arrResponse.ToArray();
    }

    public void zokmedaz(byte[] buffer, int offset, int count, bool bNoCRLF)
    {
        // The five extra bytes are the end-of-data marker in lastData. Bytes added or removed
        // later adjust this estimate.
        progress = new ProgressCounter(smtpClient, count + 5);

        bool bException = false;

        // When the caller passes the whole array, it is wrapped without a range; otherwise only
        // offset..offset+count is used.
        zxwdiete data = (offset == 0 && count == buffer.Length) ? new zxwdiete(buffer) : new zxwdiete(buffer, offset, count);

        // CR LF . CR LF is the SMTP end-of-data sequence, appended after the body.
        byte[] lastData = new byte[] { 13, 10, 46, 13, 10 };

        // Lines are batched up to 8192 bytes. The extra room leaves space for the terminator and
        // the line-ending bytes that AppendLine may add.
        byte[] byBuffer = new byte[8192 + lastData.Length + 5];
        int written = 0;

        zxwdiete dotCRLF = (zxwdiete)"\r\n.";
        bool bFirstSpace = false;
        int p;
        int start = 0;

        // Each pass takes the bytes from start through the next LF as one line, so a line keeps
        // its LF.
        while ((p = data.zdidsxqp(10, start)) != -1)
        {
            p++;

            zxwdiete line = data.zdidsxqz(start, p - start);

            start = p;

            // Once zdidsxpy rejects a line, bException stays set for the rest of the body. From
            // then on no more lines are dropped by the dotCRLF or continuation rules.
            if ( !bException && !zxwdiete.zdidsxpy(line))
            {
                bException = true;
                bFirstSpace = false;
            }

            // After a dropped dotCRLF line, following lines that start with a space or tab are
            // dropped as well. The total shrinks by each dropped line's length.
            if (bFirstSpace)
            {
                if (line[0] == ' ' || line[0] == '\t')
                {
                    progress.AdjustTotal(-line.zqtxjvpp);
                    line.zdidsxpb();
                    continue;
                }
            }

            bFirstSpace = false;

            // With bNoCRLF set, a line that begins with the bytes of dotCRLF is dropped and not
            // sent.
            if (!bException && bNoCRLF)
            {
                if (zxwdiete.zdidsxqv(dotCRLF, 0, line, 0, dotCRLF.zqtxjvpp) == 0)
                {
                    progress.AdjustTotal(-line.zqtxjvpp);
                    line.zdidsxpb();
                    bFirstSpace = true;
                    continue;
                }
            }

            written = AppendLine(byBuffer, 8192, written, line.zdidsxra());
        }

        // Bytes after the last LF form a final line without an LF; AppendLine gives it a line
        // ending.
        if (start < data.zqtxjvpp)
        {
            zxwdiete line = data.zdidsxqy(start);

            if (!bException && bNoCRLF)
            {
                if (zxwdiete.zdidsxqv(dotCRLF, 0, line, 0, dotCRLF.zqtxjvpp) == 0)
                {
                    progress.AdjustTotal(-line.zqtxjvpp);
                    line.zdidsxpb();
                }
            }
            else if(bFirstSpace)
            {
                if (line[0] == ' ' || line[0] == '\t')
                {
                    progress.AdjustTotal(-line.zqtxjvpp);
                    line.zdidsxpb();
                }
            }
            
            written = AppendLine(byBuffer, 8192, written, line.zdidsxra());
        }

        // The terminator always goes at the end of the last batch. Since stop is 8192 and the
        // array is larger, the five bytes fit without another flush.
        System.Buffer.BlockCopy(lastData, 0, byBuffer, written, lastData.Length);
        written += lastData.Length;

        // Progress is reported before each batch is sent. The counter is detached afterwards so
        // later writes do not report to the client.
        progress.Report(byBuffer, 0, written);
        progress.Detach();
        progress = null;
        zokmedas(byBuffer, 0, written);
        smtpClient.zxomeloz("COPY THE REST OF MESSAGE");
    }

    /// <summary>
    /// Copies one line into buffer at written and returns the new fill level, sending and emptying
    /// the buffer first when it cannot hold the line plus two bytes. Lines that begin with '.' get
    /// a second '.' in front, as SMTP requires, so a body line "." goes out as "..".
    /// </summary>
    int AppendLine(byte[] buffer, int stop, int written, byte[] data)
    {
        if (data.Length == 0)
        {
            return written;
        }

        if (stop - written < data.Length + 2)
        {
            progress.Report(buffer, 0, written);

            zokmedas(buffer, 0, written);

            written = 0;

            // A line longer than the buffer is prepared and sent on its own.
            if (stop < data.Length + 2)
            {
                // Three extra bytes cover a possible stuffed dot and a CR LF. A 10000-byte line
                // gets a 10003-byte array, filled by the same method with stop equal to its
                // length.
                byte[] big = new byte[data.Length + 3];
                int n = AppendLine(big, big.Length, 0, data);
                progress.Report(big, 0, n);
                zokmedas(big, 0, n);
                return 0;
            }
        }

        // Each added byte, whether a stuffed dot or a line-ending byte, raises the progress total
        // so that written ends equal to it.
        if (data[0] == '.')
        {
            buffer[written++] = (byte)'.';
            progress.AdjustTotal(1);
        }

        System.Buffer.BlockCopy(data, 0, buffer, written, data.Length);

        written += data.Length;

        // A line with no LF gets CR LF appended. A line ending in a bare LF gets a CR before it,
        // so "abc\n" becomes "abc\r\n".
        if (buffer[written - 1] == 13)
        {
            // A last line that ends in CR only gets the LF, so no bare CR is sent.
            buffer[written++] = 10;
            progress.AdjustTotal(1);
        }
        else if (buffer[written - 1] != 10)
        {
            buffer[written++] = 13;
            buffer[written++] = 10;
            progress.AdjustTotal(2);
        }
        else if (written == 1 || buffer[written - 2] != 13)
        {
            buffer[written - 1] = 13;
            buffer[written++] = 10;
            progress.AdjustTotal(1);
        }

        return written;
    }

    // read from stream
    public int zokmedbb(byte[] buffer, int offset, int count)
    {
        // Chooses the decoding read path once the encoder layer is active, so callers need not
        // know which layer is in use.
        if (encoded)
        {
            return ReadDecoded(buffer, offset, count);
        }
        else
        {
            return ReadRaw(buffer, offset, count);
        }
    }

    /// <summary>
    /// Bypasses the encoder layer in both directions, like zokmedat.
    /// </summary>
    internal void zokmedbc(byte[] buffer, int offset, int count)
    {
        WriteRaw(buffer, offset, count);
    }

    internal int zokmedbd(byte[] buffer, int offset, int count)
    {
        return ReadRaw(buffer, offset, count);
    }

    /// <summary>
    /// Bytes in pendingData are returned first and alone, even if count asks for more. For example,
    /// with 10 pending bytes and count 100, 10 bytes are returned and the network is not read.
    /// </summary>
    int ReadRaw(byte[] buffer, int offset, int count)
    {
        if (pendingData.zqtxjvpp > 0)
        {
            int bytesRead1 = (pendingData.zqtxjvpp < count) ? pendingData.zqtxjvpp : count;
            System.Buffer.BlockCopy(pendingData.zqtxjvpq, 0, buffer, offset, bytesRead1);
            pendingData = pendingData.zdidsxqy(bytesRead1);
            return bytesRead1;
        }

        System.IAsyncResult ar = netStream.BeginRead(buffer, offset, count, null, null);
        WaitForCompletion(ar);
        int bytesRead2 = netStream.EndRead(ar);

        // A read of zero bytes means the peer has closed the connection, so it is raised as an
        // error instead of being returned. Callers can therefore rely on a positive count.
        if (bytesRead2 <= 0)
        {
            throw new System.Net.Sockets.SocketException(10064); // Host has been closed
        }

        return bytesRead2;
    }

    void WriteEncoded(byte[] buffer, int offset, int count)
    {
        // In this point, we encode the data packet by packet.

        byte[] output;

        // The data is cut into blocks no larger than the size zewtatfd returns. For example, with
        // a block size of 1000, 2500 bytes go out as 1000, 1000 and 500, each encoded and written
        // separately.
        int packetSecond = encoder.zewtatfd();

        for (int i = count; i > 0; i -= packetSecond)
        {
            int block = (i > packetSecond) ? packetSecond : i;

            output = encoder.zewtatfe(buffer, offset, block);

            offset += block;

            WriteRaw(output, 0, output.Length);
        }
    }

    /// <summary>
    /// Gathers raw input in a MemoryStream until zewtatff returns decoded bytes. The input comes
    /// from the encoder's own held bytes when zapugldx is set, and from the network otherwise.
    /// </summary>
    int ReadDecoded(byte[] buffer, int offset, int count)
    {
        if (pendingData.zqtxjvpp > 0)
        {
            int bytesRead1 = (pendingData.zqtxjvpp < count) ? pendingData.zqtxjvpp : count;

            System.Buffer.BlockCopy(pendingData.zqtxjvpq, 0, buffer, offset, bytesRead1);
            pendingData = pendingData.zdidsxqy(bytesRead1);

            return bytesRead1;
        }

        byte[] decoded;

        using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
        {
            while (true)
            {
                // if there are not any lines left not be decoded, continue to read from network
                if (!encoder.zapugldx)
                {
                    byte[] byBuffer = new byte[4097];
                    int bytesRead = ReadRaw(byBuffer, 0, 4096);

                    ms.Write(byBuffer, 0, bytesRead);
                }
                else
                {
                    ms.Write(encoder.zapugldy, 0, encoder.zapugldy.Length);
                    encoder.zewtatfb();
                }

                bool invalidBase64Token = false;
                decoded = encoder.zewtatff(ms.ToArray(), 0, (int)ms.Length, ref invalidBase64Token);

                if (decoded != null)
                {
                    int bytesCanCopyOut = (decoded.Length > count) ? count : decoded.Length;

                    System.Buffer.BlockCopy(decoded, 0, buffer, offset, bytesCanCopyOut);

                    // Decoded bytes beyond count are kept in pendingData for the next read. For
                    // example, if 5000 bytes decode and count is 2048, 2048 are returned and 2952
                    // are kept.
                    if (decoded.Length > count)
                    {
                        pendingData = new zxwdiete(decoded, bytesCanCopyOut, decoded.Length - count);
                    }

                    return bytesCanCopyOut;
                }

                // When the token is invalid, the gathered input is discarded and gathering starts
                // over.
                if (invalidBase64Token)
                {
                    ms.SetLength(0);
                }
            }
        }
    }

    /// <summary>
    /// Returns the next line including its LF and keeps any bytes after it in lineBuffer. Reads go
    /// through zokmedbb in 2048-byte chunks, so lines are decoded when the encoder layer is active.
    /// </summary>
    public zxwdiete zokmedbh()
    {
        int p;
        byte[] data;

        while ((p = lineBuffer.zdidsxqn(10)) == -1)
        {
            data = new byte[2049];
            int bytesRead = zokmedbb(data, 0, 2048);
            lineBuffer = zxwdiete.zdidsxqd(lineBuffer, data, 0, bytesRead);
        }

        zxwdiete retVal = lineBuffer.zdidsxqz(0, p + 1);
        lineBuffer = lineBuffer.zdidsxqy(p + 1);

        return retVal;
    }

    /// <summary>
    /// Moves bytes already buffered by line reads into pendingData, so a following block read
    /// returns them before reading the network.
    /// </summary>
    public void zokmedbi()
    {
        if (lineBuffer.zqtxjvpp > 0)
        {
            pendingData = zxwdiete.zdidsxqb(lineBuffer, pendingData);
            lineBuffer.zdidsxpb();
        }
    }

    /// <summary>
    /// When readFixedCount is set, the method loops until exactly count bytes are in buffer and
    /// returns count. The loop ends because zokmedbb either returns bytes or throws on a closed
    /// connection. Otherwise it returns whatever one read yields.
    /// </summary>
    public int zokmedbj(byte[] buffer, int offset, int count, bool readFixedCount)
    {
        if (readFixedCount)
        {
            // read until finish all data
            int remained = count;
            while (remained > 0)
            {
                int byteRead = zokmedbb(buffer, offset, remained);

                remained -= byteRead;
                offset += byteRead;
            }

            return count;
        }
        else
        {
            return zokmedbb(buffer, offset, count);
        }
    }

    /// <summary>
    /// A true flag starts the encoder layer and a false flag starts TLS on the existing stream.
    /// </summary>
    public void zokmedbk(bool secure, int protocol)
    {
        if (secure)
        {
            StartEncodedLayer();
        }
        else
        {
            StartTls(protocol);
        }
    }

    private void StartEncodedLayer()
    {
        smtpClient.zlfbjomc.zkhwavwr("No need convert to secure socket");

        encoder = new zxwdieuz();
        // The encoder receives this object, so it may read and write through this object's methods
        // during setup.
        encoder.zewtatex(System.IntPtr.Zero, smtpServer.Server, this, smtpClient);
        smtpClient.zlfbjomc.zkhwavwr(zxwdievd.zyxyxwot(15097));

        encoder.zewtatez();
        smtpClient.zlfbjomc.zkhwavwr(zxwdievd.zyxyxwot(14937));

        encoded = true;
        zxskmsdv = true;
    }

    // convert to ssl socket due to start-tls
    private void StartTls(int protocol)
    {
        // Calling this again once the session is secured does nothing, so the stream is never
        // wrapped twice.
        if (zxskmsdv)
        {
            return;
        }

        // The false argument makes the SslStream own netStream, so disposing it also closes the
        // underlying stream and socket. Certificate checks are handed to the client through
        // ValidateServerCertificate.
        System.Net.Security.SslStream ssl = new System.Net.Security.SslStream(netStream, false, ValidateServerCertificate, null);

        System.IAsyncResult ar;
        // For None or Default, the handshake lets the framework choose the protocol; any other
        // value is cast to SslProtocols and passed without revocation checking.
        if (protocol == (int)System.Security.Authentication.SslProtocols.None || protocol == (int)System.Security.Authentication.SslProtocols.Default)
        {
            ar = ssl.BeginAuthenticateAsClient(smtpServer.Server, null, null);
        }
        else
        {
            // start tls handshake
            ar = ssl.BeginAuthenticateAsClient(smtpServer.Server, null, (System.Security.Authentication.SslProtocols)protocol, false, null, null);
        }

        WaitForCompletion(ar);

        ssl.EndAuthenticateAsClient(ar);

        // From here on, every raw read and write goes through TLS, because all of them use
        // netStream.
        netStream = ssl;

        smtpClient.LastUsedSslProtocol = ssl.SslProtocol;

        zxskmsdv = true;
    }

    private bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        return smtpClient.zxomelpg(sender, certificate, chain, sslPolicyErrors);
    }

    // block current thread until the network operation completes
    private void WaitForCompletion(System.IAsyncResult ar)
    {
        System.DateTime start = System.DateTime.Now;
        // Waits in 100 ms steps, calling zxomelpc between steps, and throws once more than Timeout
        // seconds have passed since the wait began.
        while (!ar.AsyncWaitHandle.WaitOne(100, false))
        {
            if (start.AddSeconds(smtpClient.Timeout) < System.DateTime.Now)
            {
                throw new System.Net.Sockets.SocketException(10060); // timeout
            }

            smtpClient.zxomelpc();
        }
    }

    public void zokmedbp()
    {
        Dispose();
    }

    /// <summary>
    /// The finalizer path passes false, which only marks the object disposed; the stream and
    /// encoder are released only through Dispose().
    /// </summary>
    ~zxwdieuw() 
    {
        Dispose(false);
    }

    public void Dispose()
    {
         Dispose(true);
         System.GC.SuppressFinalize(this);           
    }

    protected virtual void Dispose(bool bDisposing)
    {
        // The disposed flag makes repeated Dispose calls do nothing, so zokmedbp and Dispose can
        // both be called safely.
        if (!disposed)
        {
            if (bDisposing)
            {
                if (netStream != null)
                {
                    netStream.Dispose();
                    netStream = null;
                }

                if (smtpClient != null)
                {
                    smtpClient = null;
                }

                if (progress != null)
                {
                    progress.Detach();
                    progress = null;
                }

                if (encoder != null)
                {
                    encoder.zewtatfg();
                    encoder = null;
                }
            }

            disposed = true;
        }
    }
}
