/*
 * Wraps one connected socket for an SMTP conversation and provides byte, text, line and
 * message-body I/O over it. Writes and reads pass either straight to the stream or through the
 * zkfkkerq secure context, depending on how zlgjiwyd set up security. Once SslStream is started,
 * it replaces the stream field, so the same raw paths then run over TLS. Bytes that were received
 * but not yet asked for wait in lineBuffer and pendingData, and every read serves those first.
 * Each blocking call waits through WaitForCompletion, which enforces the client's Timeout in
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EASendMail;

internal class zkfkkern : IDisposable {
    private SmtpClient client;
    private Stream stream;
    /// <summary>
    /// Set only by StartSecureContext; when it is in use, useSecureContext routes zlgjiwxl and
    /// zlgjiwxu through WriteEncrypted and ReadEncrypted.
    /// </summary>
    private zkfkkerq secureContext;
    private bool useSecureContext;
    private bool isSecure;
    private SmtpServer server;
    private ProgressTracker progress;
    private bool disposed;
    /// <summary>
    /// Bytes already received and, when a secure context is used, decrypted, but not yet returned
    /// to a caller. ReadRaw and ReadEncrypted empty it before touching the network.
    /// </summary>
    private zkfkkepv pendingData = new zkfkkepv ();
    /// <summary>
    /// Holds bytes read past the last complete line, so the next zlgjiwya call finds them.
    /// </summary>
    private zkfkkepv lineBuffer = new zkfkkepv ();

    private zkfkkern (SmtpClient smtpClient, Socket socket, SmtpServer smtpServer) {
        client = smtpClient;
        client.zencuelx.zyvpxshk (zkfkkeru.zkqothuf (47510));
        // Passing true makes the NetworkStream own the socket, so disposing the stream also closes
        // the socket.
        stream = new NetworkStream (socket, true);
        client.zencuelx.zyvpxshk (zkfkkeru.zkqothuf (47489));
        // Timeout is in seconds, while the stream timeouts are in milliseconds; a Timeout of 30
        // gives 30000.
        stream.WriteTimeout = smtpClient.Timeout*1000;
        stream.ReadTimeout = smtpClient.Timeout*1000;
        server = smtpServer;
    }

    public bool zdqutymp
    {
        get { return isSecure; }
        private set { isSecure = value; }
    }

    public static zkfkkern zlgjiwxk (SmtpClient smtpClient, Socket socket, SmtpServer smtpServer) {
        return new zkfkkern (smtpClient, socket, smtpServer);
    }

    public SmtpServer zdqutymq
    {
        get { return server; }
    }

    public Stream zdqutymr
    {
        get { return stream; }
    }

    public void zlgjiwxl (byte[] data, int offset, int count) {
        if (useSecureContext) {
            WriteEncrypted (data, offset, count);
        } else {
            WriteRaw (data, offset, count);
        }
    }

    /// <summary>
    /// Unlike zlgjiwxl, this always skips the secure context and writes the bytes as given, which
    /// gives a path for data that is already encrypted.
    /// </summary>
    public void zlgjiwxm (byte[] data, int offset, int count) {
        WriteRaw (data, offset, count);
    }

    public void zlgjiwxn (byte[] data) {
        WriteRaw (data, 0, data.Length);
    }

    private void WriteRaw (byte[] data, int offset, int count) {
        var result = stream.BeginWrite (data, offset, count, null, null);
        WaitForCompletion (result);
        stream.EndWrite (result);
    }

    public void zlgjiwxp (string text) {
        var bytes = Encoding.UTF8.GetBytes (text);
        zlgjiwxq (bytes, 0, bytes.Length);
    }

    public void zlgjiwxq (byte[] data, int offset, int count) {
        zlgjiwxl (data, offset, count);
    }

    /// <summary>
    /// Gathers one full server reply, which may span several lines, and returns each line, line
    /// ending included, in arrival order.
    /// </summary>
    public string[] zlgjiwxr () {
        var lines = new List<string> ();
        int separator;

        for (;;) {
            var line = zlgjiwya ().znviabmf (SmtpClient.ResponseDecoding);

            separator = line.IndexOfAny (zkfkkeru.zkqothuf (47555).ToCharArray ());

            lines.Add (line);

            if (separator == -1) {
                break;
            }

            // A line with none of the separator characters, or whose first one is a space, ends
            // the reply; any other first match means more lines follow.
            if (line[separator] == ' ') {
                break;
            }
        }

        return lines.ToArray ();
    }

    /// <summary>
    /// Sends a message body with dot-stuffing, CRLF line endings and the closing terminator. When
    /// removeHeader is set, header lines that start with the prefix are dropped along with their
    /// folded continuation lines.
    /// </summary>
    public void zlgjiwxs (byte[] data, int offset, int count, bool removeHeader) {
        // The estimate starts at the body size plus the 5 terminator bytes. Removed lines lower
        // it, while added dots and line-ending bytes raise it.
        progress = new ProgressTracker (client, count + 5);
        var headerDone = false;
        var source = offset == 0 && count == data.Length ? new zkfkkepv (data) : new zkfkkepv (data, offset, count);
        var prefix = (zkfkkepv) zkfkkeru.zkqothuf (47596);
        int end;
        var terminator = new byte[]{13, 10, 46, 13, 10};
        // Lines are packed into the first 8192 bytes only, so the terminator always fits after the
        // last packed line.
        var buffer = new byte[8192 + terminator.Length + 5];
        var length = 0;
        var start = 0;
        var skipFolded = false;

        // Splits the body at each LF, keeping the LF with its line. The header part ends at the
        // first line that znviablb accepts.
        while ((end = source.znviabls (10, start)) != -1) {
            end++;
            var line = source.znviabmc (start, end - start);
            start = end;

            if (!headerDone) {
                if (zkfkkepv.znviablb (line)) {
                    headerDone = true;
                    skipFolded = false;
                }
            }

            // A line starting with space or tab right after a removed header line is a folded
            // continuation of it, so it is dropped too.
            if (skipFolded) {
                if ((line[0] == 32) || (line[0] == 9)) {
                    progress.Adjust (-line.zprvgsjz);
                    line.znviabke ();
                    continue;
                }
            }

            skipFolded = false;

            if ((!headerDone) & removeHeader) {
                if (zkfkkepv.znviably (prefix, 0, line, 0, prefix.zprvgsjz) == 0) {
                    progress.Adjust (-line.zprvgsjz);
                    line.znviabke ();
                    skipFolded = true;
                    continue;
                }
            }

            length = AppendLine (buffer, 8192, length, line.znviabmd ());
        }

        // Handles a final line that has no LF after it. A tail that was cleared is empty, so
        // AppendLine's zero-length check keeps it from adding anything.
        if (start < source.zprvgsjz) {
            var tail = source.znviabmb (start);

            if ((!headerDone) & removeHeader) {
                if (zkfkkepv.znviably (prefix, 0, tail, 0, prefix.zprvgsjz) == 0) {
                    progress.Adjust (-tail.zprvgsjz);
                    tail.znviabke ();
                }
            } else if (skipFolded) {
                if ((tail[0] == 32) || (tail[0] == 9)) {
                    progress.Adjust (-tail.zprvgsjz);
                    tail.znviabke ();
                }
            }

            length = AppendLine (buffer, 8192, length, tail.znviabmd ());
        }

        // Bytes 13 10 46 13 10 close the body. Step 115 reserves room for them.
        Buffer.BlockCopy (terminator, 0, buffer, length, terminator.Length);
        length += terminator.Length;
        progress.Report (buffer, 0, length);
        progress.Release ();
        progress = null;
        // The last buffer goes out through zlgjiwxl, so it is encrypted when the secure context is
        // active.
        zlgjiwxl (buffer, 0, length);

        client.zpgphcui (zkfkkeru.zkqothuf (47605));
    }

    /// <summary>
    /// Appends one line to buffer at length and returns the new length, first sending the buffer
    /// when the line would not fit. Example: with capacity 8192, length 8000 and a 300-byte line,
    /// 192 &lt; 302, so 8000 bytes are sent and the line starts at 0.
    /// </summary>
    private int AppendLine (byte[] buffer, int capacity, int length, byte[] line) {
        if (line.Length == 0) return length;

        if ((capacity - length) < (line.Length + 2)) {
            progress.Report (buffer, 0, length);
            zlgjiwxl (buffer, 0, length);
            length = 0;

            // A line longer than the buffer is prepared and sent on its own.
            if (capacity < line.Length + 2) {
                byte[] big = new byte[line.Length + 3];
                // The extra buffer is line.Length + 3 bytes long. That is the worst case of one
                // stuffed dot plus CR and LF, so this nested call never flushes.
                int n = AppendLine (big, big.Length, 0, line);
                progress.Report (big, 0, n);
                zlgjiwxl (big, 0, n);
                return 0;
            }
        }

        // Dot-stuffing: a line starting with '.' gets a second dot so the server does not read it
        // as the terminator. For example, ".x" plus LF becomes "..x" plus CRLF, which adjusts the
        // progress by 2 in total.
        if (line[0] == '.') {
            buffer[length] = (byte) '.';
            length++;
            progress.Adjust (1);
        }

        Buffer.BlockCopy (line, 0, buffer, length, line.Length);
        length = length + (line.Length);

        // A line with no LF gets CRLF appended; a line that is only LF becomes CRLF.
        if (buffer[length - 1] == 13) {
            // A last line that ends in CR only gets the LF, so no bare CR is sent.
            buffer[length] = 10;
            length++;
            progress.Adjust (1);
        } else if (buffer[length - 1] != 10) {
            buffer[length] = 13;
            length++;
            buffer[length] = 10;
            length++;
            progress.Adjust (2);
        } else if (length == 1) {
            buffer[length - 1] = 13;
            buffer[length] = 10;
            length++;
            progress.Adjust (1);
        } else if (buffer[length - 2] != 13) {
            buffer[length - 1] = 13;
            buffer[length] = 10;
            length++;
            progress.Adjust (1);
        }

        return length;
    }

    public int zlgjiwxu (byte[] buffer, int offset, int count) {
        if (useSecureContext) {
            return ReadEncrypted (buffer, offset, count);
        } else {
            return ReadRaw (buffer, offset, count);
        }
    }

    internal void zlgjiwxv (byte[] data, int offset, int count) {
        WriteRaw (data, offset, count);
    }

    internal int zlgjiwxw (byte[] buffer, int offset, int count) {

        return ReadRaw (buffer, offset, count);
    }

    /// <summary>
    /// Serves at most count bytes from pendingData and returns without reading the stream, even if
    /// count is larger. Otherwise it does one stream read.
    /// </summary>
    private int ReadRaw (byte[] buffer, int offset, int count) {
        if (pendingData.zprvgsjz > 0) {
            int size = pendingData.zprvgsjz < count ? pendingData.zprvgsjz : count;
            Buffer.BlockCopy (pendingData.zprvgska, 0, buffer, offset, size);
            pendingData = pendingData.znviabmb (size);
            return size;
        }

        IAsyncResult result = stream.BeginRead (buffer, offset, count, null, null);
        WaitForCompletion (result);

        int read = stream.EndRead (result);

        // A read of zero bytes means the peer closed the connection. Throwing here keeps the loops
        // in zlgjiwya and zlgjiwyc from spinning forever.
        if (read <= 0) {
            throw new SocketException (10064);
        }

        return read;
    }

    /// <summary>
    /// Encrypts in pieces no longer than the context's block size and writes each result at once.
    /// Example: 10000 bytes with a 4096 block are sent as 4096, 4096 and 1808.
    /// </summary>
    private void WriteEncrypted (byte[] data, int offset, int count) {
        int blockSize = secureContext.zuarfqea ();

        for (int remaining = count;  remaining > 0 ; remaining -= blockSize) {
            int size;

            if (remaining > blockSize) {
                size = blockSize;
            } else {
                size = remaining;
            }

            byte[] encrypted = secureContext.zuarfqeb (data, offset, size);
            WriteRaw (encrypted, 0, encrypted.Length);
            offset += size;
        }
    }

    /// <summary>
    /// Collects ciphertext until the context yields a decrypted piece. Any part longer than count
    /// is kept in pendingData for later reads.
    /// </summary>
    private int ReadEncrypted (byte[] buffer, int offset, int count) {
        int size;

        if (pendingData.zprvgsjz > 0) {
            size = pendingData.zprvgsjz < count ? pendingData.zprvgsjz : count;
            Buffer.BlockCopy (pendingData.zprvgska, 0, buffer, offset, size);
            pendingData = pendingData.znviabmb (size);
            return size;
        }

        var received = new MemoryStream ();
        var result = 0;

        try {
            for (;;) {
                // Bytes the context already holds are taken first and handed back to it through
                // zuarfqdy. A new network read happens only when the context holds none.
                if (secureContext.zwpgjiby) {
                    received.Write (secureContext.zwpgjibz, 0, secureContext.zwpgjibz.Length);
                    secureContext.zuarfqdy ();
                } else {
                    var chunk = new byte[4097];
                    var read = ReadRaw (chunk, 0, 4096);
                    received.Write (chunk, 0, read);
                }

                var consumed = false;
                // A null result means the bytes so far do not yet decrypt to anything, so the loop
                // reads more. When consumed is set, the collected bytes have been used and are
                // dropped.
                var decrypted = secureContext.zuarfqec (received.ToArray (), 0, (int) received.Length, ref consumed);

                if (decrypted != null) {
                    var copied = decrypted.Length > count ? count : decrypted.Length;
                    Buffer.BlockCopy (decrypted, 0, buffer, offset, copied);

                    if (decrypted.Length > count) {
                        pendingData = new zkfkkepv (decrypted, copied, decrypted.Length - count);
                    }

                    result = copied;
                    break;
                }

                if (consumed) {
                    received.SetLength (0);
                }
            }
        } finally {
            if (received != null) {
                received.Dispose ();
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the next line through its LF, reading 2048-byte chunks through zlgjiwxu until an LF
    /// shows up, so lines are decrypted when a secure context is active.
    /// </summary>
    public zkfkkepv zlgjiwya () {
        for (;;) {
            var index = lineBuffer.znviablq (10);

            if (index != -1) {
                var line = lineBuffer.znviabmc (0, index + 1);
                lineBuffer = lineBuffer.znviabmb (index + 1);
                return line;
            }

            var chunk = new byte[2049];
            var read = zlgjiwxu (chunk, 0, 2048);
            lineBuffer = zkfkkepv.znviablg (lineBuffer, chunk, 0, read);
        }
    }

    /// <summary>
    /// Moves the unread bytes in lineBuffer into pendingData so later block reads through zlgjiwxu
    /// still get them after line reading stops.
    /// </summary>
    public void zlgjiwyb () {
        if (lineBuffer.zprvgsjz == 0)
            return;

        pendingData = zkfkkepv.znviable (lineBuffer, pendingData);
        lineBuffer.znviabke ();
    }

    /// <summary>
    /// With readAll, loops until exactly count bytes have arrived and returns count. Without it,
    /// returns whatever a single read gives.
    /// </summary>
    public int zlgjiwyc (byte[] buffer, int offset, int count, bool readAll) {
        if (!readAll) {
            return zlgjiwxu (buffer, offset, count);
        }
        var remaining = count;

        while (remaining > 0) {
            var read = zlgjiwxu (buffer, offset, remaining);
            remaining -= read;
            offset += read;
        }

        return count;
    }

    /// <summary>
    /// Starts security either with the zkfkkerq context or with SslStream. protocol is passed to
    /// SslStream as an SslProtocols value.
    /// </summary>
    public void zlgjiwyd (bool useContext, int protocol) {
        if (useContext) {
            StartSecureContext ();
        } else {
            StartSslStream (protocol);
        }
    }

    /// <summary>
    /// The context gets this object and the client. After zuarfqdw, useSecureContext makes all
    /// later zlgjiwxl and zlgjiwxu traffic pass through it.
    /// </summary>
    private void StartSecureContext () {
        client.zencuelx.zyvpxshk (zkfkkeru.zkqothuf (42062));
        secureContext = new zkfkkerq ();
        secureContext.zuarfqdu (System.IntPtr.Zero, server.Server, this, client);
        client.zencuelx.zyvpxshk (zkfkkeru.zkqothuf (42400));
        secureContext.zuarfqdw ();
        client.zencuelx.zyvpxshk (zkfkkeru.zkqothuf (42429));
        useSecureContext = true;
        zdqutymp = true;
    }

    private void StartSslStream (int protocol) {
        // Returns at once when security is already set up, so a second call does not wrap the
        // stream twice.
        if (zdqutymp) {
            return;
        }

        var sslStream = new SslStream (stream, false, new RemoteCertificateValidationCallback (ValidateServerCertificate), null);
        IAsyncResult result;

        // A protocol of 0 or SslProtocols.Default uses the overload without a protocol argument.
        // Any other value is passed on as given, with revocation checking off.
        if ((protocol == 0) || (protocol == (int) SslProtocols.Default)) {
            result = sslStream.BeginAuthenticateAsClient (server.Server, null, null);
        } else {
            result = sslStream.BeginAuthenticateAsClient (server.Server, null, (SslProtocols) protocol, false, null, null);
        }

        
        WaitForCompletion (result);
        sslStream.EndAuthenticateAsClient (result);
        // From here on, WriteRaw and ReadRaw go through TLS. Because leaveInnerStreamOpen is
        // false, disposing it also disposes the NetworkStream and the socket.
        stream = sslStream;
        client.LastUsedSslProtocol = sslStream.SslProtocol;
        zdqutymp = true;
    }

    private bool ValidateServerCertificate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
        return client.zpgphcup (sender, certificate, chain, errors);
    }

    /// <summary>
    /// Polls the handle every 100 ms and calls client.zpgphcul between polls. It throws a
    /// SocketException once client.Timeout seconds have passed since the wait began.
    /// </summary>
    private void WaitForCompletion (IAsyncResult result) {
        var started = DateTime.Now;

        while (!result.AsyncWaitHandle.WaitOne(100, false)) {
            if (started.AddSeconds (client.Timeout) < DateTime.Now) {
                throw new SocketException (10060);
            }

            client.zpgphcul ();
        }
    }

    public void zlgjiwyi () {
        Dispose ();
    }

    ~zkfkkern () {
        Dispose (false);
    }

    public void Dispose () {
        Dispose (true);
        GC.SuppressFinalize (this);
    }

    /// <summary>
    /// Only an explicit Dispose releases the stream, the progress tracker and the secure context.
    /// The finalizer path only marks the object disposed.
    /// </summary>
    protected virtual void Dispose (bool disposing) {

        if (!disposed) {

            if (disposing) {

                if (stream != null) {
                    stream.Dispose ();
                    stream = null;
                }

                if (client != null) {
                    client = null;
                }

                if (progress != null) {
                    progress.Release ();
                    progress = null;
                }

                if (secureContext != null) {
                    secureContext.zuarfqed ();
                    secureContext = null;
                }

            }

            disposed = true;
        }

    }

    /// <summary>
    /// Keeps a running count of bytes sent against an estimated total and reports both to the
    /// client after each send. If the count ever passes the estimate, the total is raised to match,
    /// so the reported count never exceeds the reported total.
    /// </summary>
    private class ProgressTracker {
        private int sent;
        private int total;
        private SmtpClient client;

        public ProgressTracker (SmtpClient smtpClient, int totalBytes) {
            total = totalBytes;
            client = smtpClient;
            client.zpgphcuq (0, totalBytes);
        }

        public void Report (byte[] data, int offset, int count) {
            sent = sent + count;

            if (sent > total) {
                total = sent;
            }

            client.zpgphcuj (data, offset, count);
            client.zpgphcuq (sent, total);
        }

        public void Adjust (int delta) {
            total = total + delta;
        }

        public void Release () {
            client = null;
        }
    }
}
