/*
 * Wraps a connected socket for an SMTP session: it writes commands and message data, reads CR LF
 * terminated server replies, and can switch the connection to TLS either through SslStream or
 * through the mssc object of type zgbybyln. Once UpgradeToNativeSSL sets mnativessl, Write and
 * Read route bytes through mssc, while the sync* methods and Write(byte[]) still go straight to
 * the current stream. ReadLine keeps surplus bytes in mlinebuffer, and both read paths serve
 * mreadbuffer before touching the network, so leftovers from one call are returned by the next.
 * Every blocking operation is started asynchronously and waited on by WriteFinish, which enforces
 * the client's Timeout and calls back into the client on each poll. WriteMessage sends a whole
 * message body with dot stuffing, CR LF normalization, optional Bcc header removal and the closing
 * terminator, reporting progress through the nested SendProgress.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace EASendMail
{
    /// <summary>
    /// Owns the stream and, once native TLS is active, the mssc object; Dispose(true) releases
    /// both.
    /// </summary>
    internal class SmtpStream : IDisposable
    {
        private SmtpClient msmtpclient;
        private Stream mstream;
        /// <summary>
        /// Set only by UpgradeToNativeSSL; Write and Read touch it only once mnativessl is true.
        /// </summary>
        private zgbybyln mssc;
        private bool mnativessl;
        private bool msecure;
        private SmtpServer msmtpserver;
        private SendProgress mprogress;
        private bool mdisposed;

        /// <summary>
        /// Bytes already received but not yet handed out: the tail of a decrypted block larger than
        /// the caller asked for, or data pushed back by FlushLineBuffer.
        /// </summary>
        private zgbybyjs mreadbuffer = new zgbybyjs();
        /// <summary>
        /// Holds bytes read by ReadLine past the last LF it returned.
        /// </summary>
        private zgbybyjs mlinebuffer = new zgbybyjs();

        private SmtpStream(SmtpClient client, Socket socket, SmtpServer server)
        {
            msmtpclient = client;
            msmtpclient.zkxjruhi.zvhedten("Create SmtpStream.");
            // ownsSocket is true, so disposing this stream also closes the socket.
            mstream = new NetworkStream(socket, true);
            // Client Timeout is in seconds and is turned into milliseconds here, e.g. 30 gives
            // 30000; WriteFinish applies the same value as its own deadline.
            msmtpclient.zkxjruhi.zvhedten("Set stream timeout");

            // this timeout is used for sending
            mstream.WriteTimeout = client.Timeout * 1000;

            // this timeout is used for receiving
            mstream.ReadTimeout = client.Timeout * 1000;

            msmtpserver = server;
        }

        public bool IsSecure
        {
            get { return msecure; }
            private set { msecure = value; }
        }

        public static SmtpStream Create(SmtpClient client, Socket socket, SmtpServer server)
        {
            return new SmtpStream(client, socket, server);
        }

        public SmtpServer Server
        {
            get { return msmtpserver; }
        }

        public Stream Stream
        {
            get { return mstream; }
        }

        /// <summary>
        /// With native TLS the bytes are encrypted in chunks by WriteToBuffer; otherwise they go to
        /// the current stream as is, which after UpgradeToSslStream is the SslStream.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (mnativessl)
            {
                WriteToBuffer(buffer, offset, count);
                return;
            }

            WriteInternal(buffer, offset, count);
        }

        /// <summary>
        /// Writes raw bytes past the native TLS layer, as syncsockwrite does.
        /// </summary>
        public void syncsocketwrite(byte[] buffer, int offset, int count)
        {
            WriteInternal(buffer, offset, count);
        }

        /// <summary>
        /// Writes to the current stream directly, even when mnativessl is set.
        /// </summary>
        public void Write(byte[] buffer)
        {
            WriteInternal(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// The write is started asynchronously so WriteFinish can stop a stalled write with a
        /// TimedOut SocketException instead of blocking past the client timeout; EndWrite then
        /// surfaces any I/O error.
        /// </summary>
        private void WriteInternal(byte[] buffer, int offset, int count)
        {
            var result = mstream.BeginWrite(buffer, offset, count, null, null);

            WriteFinish(result);

            mstream.EndWrite(result);

            return;
        }

        /// <summary>
        /// Encodes as UTF-8 and goes through Write, so native TLS applies.
        /// </summary>
        public void WriteString(string text)
        {
            var b1 = System.Text.Encoding.UTF8.GetBytes(text);
            WriteBytes(b1, 0, b1.Length);
        }

        public void WriteBytes(byte[] buffer, int offset, int count)
        {
            Write(buffer, offset, count);
        }

        /// <summary>
        /// Collects one SMTP reply, which may span several lines: a line whose first '-' or space
        /// is a '-' continues the reply, a space or neither ends it. Example: "250-SIZE 1000" finds
        /// '-' first and reading goes on, "250 OK" finds a space and stops. Lines keep their
        /// endings and are decoded with SmtpClient.ResponseDecoding.
        /// </summary>
        public string[] ReadLines()
        {
            var ls = new System.Collections.Generic.List<string>();

            while (true)
            {
                var line = ReadLine().zymxllym(SmtpClient.ResponseDecoding);
                int pos;
                pos = line.IndexOfAny("- ".ToCharArray());
                ls.Add(line);
                if (pos == -1)
                {
                    break;
                }
                else if (line[pos] == ' ')
                {
                    break;
                }
            }

            return ls.ToArray();
        }

        /// <summary>
        /// Sends a message body in DATA form followed by CR LF . CR LF. Lines are cut at each LF;
        /// while still in the header and with removeBcc set, a line starting with "Bcc:" and its
        /// folded continuation lines are dropped. Bytes are packed into an 8192 byte window and
        /// flushed as it fills. The progress total starts at count + 5 for the terminator and is
        /// adjusted for every removed line, stuffed dot and added line break.
        /// </summary>
        public void WriteMessage(byte[] buffer, int offset, int count, bool removeBcc)
        {
            byte[] terminator;
            byte[] sendBuffer;
            int sendPos;
            zgbybyjs bccHeader;
            bool skipFolded;
            int lineStart;
            int lineEnd;
            zgbybyjs line;

            mprogress = new SendProgress(msmtpclient, count + 5);

            bool headerEnded = false;
            zgbybyjs data;
            if (offset == 0 && count == buffer.Length)
            {
                data = new zgbybyjs(buffer);
            }
            else
            {
                data = new zgbybyjs(buffer, offset, count);
            }

            terminator = new byte[] { 13, 10, 46, 13, 10 };
            // Leaves room beyond the 8192 byte window for the terminator and the extra bytes
            // Write2Buffer may add to the last line.
            sendBuffer = new byte[8192 + terminator.Length + 5];
            sendPos = 0;
            bccHeader = (zgbybyjs)"Bcc:";
            skipFolded = false;
            lineStart = 0;

            // The search for byte 10 from lineStart gives -1 when no LF is left; incrementing the
            // found index makes the line include its LF.
            while ((lineEnd = data.zymxllxz(10, lineStart)) != -1)
            {
                lineEnd++;
                line = data.zymxllyj(lineStart, lineEnd - lineStart);
                lineStart = lineEnd;

                // headerEnded never returns to false, so Bcc removal stops at the first line
                // zgbybyjs.zymxllxi accepts.
                if (!headerEnded)
                {
                    if (zgbybyjs.zymxllxi(line))
                    {
                        headerEnded = true;
                        skipFolded = false;
                    }
                }

                // A folded continuation of a removed Bcc header starts with space (32) or tab (9);
                // it is dropped too and its length taken off the progress total.
                if (skipFolded)
                {
                    if (line[0] == 32 || line[0] == 9)
                    {
                        mprogress.AddTotal(-line.zddnthwh);
                        line.zymxllwl();
                        continue;
                    }
                }

                // Any other line ends the fold, so later header lines are kept.
                skipFolded = false;

                if (!headerEnded && removeBcc)
                {
                    if (zgbybyjs.zymxllyf(bccHeader, 0, line, 0, bccHeader.zddnthwh) == 0)
                    {
                        mprogress.AddTotal(-line.zddnthwh);
                        line.zymxllwl();
                        skipFolded = true;
                        continue;
                    }
                }

                sendPos = Write2Buffer(sendBuffer, 8192, sendPos, line.zymxllyk());
            }

            // Handles a last line with no LF. Write2Buffer ends it with CR LF appended after its
            // final byte.
            if (lineStart < data.zddnthwh)
            {
                line = data.zymxllyi(lineStart);

                if (!headerEnded && removeBcc)
                {
                    if (zgbybyjs.zymxllyf(bccHeader, 0, line, 0, bccHeader.zddnthwh) == 0)
                    {
                        mprogress.AddTotal(-line.zddnthwh);
                        line.zymxllwl();
                    }
                }
                else
                {
                    if (skipFolded)
                    {
                        if (line[0] == 32 || line[0] == 9)
                        {
                            mprogress.AddTotal(-line.zddnthwh);
                            line.zymxllwl();
                        }
                    }
                }

                sendPos = Write2Buffer(sendBuffer, 8192, sendPos, line.zymxllyk());
            }

            // The terminator follows the last line; the pending bytes are then reported, sent
            // through Write, and the client is told about the "." line.
            Buffer.BlockCopy(terminator, 0, sendBuffer, sendPos, terminator.Length);
            sendPos += terminator.Length;
            mprogress.Write(sendBuffer, 0, sendPos);
            mprogress.EndSend();
            mprogress = null;
            Write(sendBuffer, 0, sendPos);
            msmtpclient.zgnpgmyt(".\r\n");
            return;
        }

        /// <summary>
        /// Appends one line at pos and returns the new position, which is 0 after a flush or an
        /// oversized line; an empty line leaves pos unchanged.
        /// </summary>
        private int Write2Buffer(byte[] buffer, int capacity, int pos, byte[] line)
        {
            if (line.Length == 0)
                return pos;

            // Flushes the pending bytes when the line plus two possible extra bytes (a stuffed dot
            // and an added CR) would not fit into the capacity. The buffer is larger than the
            // capacity, and a single line longer than the capacity is prepared in its own buffer
            // and sent at once.
            if (capacity - pos < line.Length + 2)
            {
                mprogress.Write(buffer, 0, pos);
                Write(buffer, 0, pos);
                pos = 0;
            }

            if (line.Length + 2 > capacity)
            {
                // Three spare bytes cover a stuffed dot plus CR and LF; in the recursive call
                // capacity equals the array length, so neither the flush nor this branch triggers
                // again.
                var big = new byte[line.Length + 3];
                var bigPos = Write2Buffer(big, big.Length, 0, line);
                mprogress.Write(big, 0, bigPos);
                Write(big, 0, bigPos);
                return 0;
            }

            // Dot stuffing: a line starting with '.' gets another '.' in front so the server does
            // not read it as end of data; ".x\r\n" is sent as "..x\r\n".
            if (line[0] == '.')
            {
                buffer[pos++] = (byte)'.';
                mprogress.AddTotal(1);
            }

            Buffer.BlockCopy(line, 0, buffer, pos, line.Length);
            pos += line.Length;

            // Guarantees every written line ends in CR LF: a line with no LF gets CR LF appended;
            // if the line is a lone byte or its final LF is not preceded by CR, that LF is
            // overwritten with CR and LF is appended. Example: "abc\n" (4 bytes) becomes "abc\r\n"
            // (5 bytes), and the progress total grows by one.
            if (buffer[pos - 1] == 13)
            {
                // A last line that ends in CR only gets the LF, so no bare CR is sent.
                buffer[pos++] = 10;
                mprogress.AddTotal(1);
            }
            else if (buffer[pos - 1] != 10)
            {
                buffer[pos++] = 13;
                buffer[pos++] = 10;
                mprogress.AddTotal(2);
            }
            else if (pos == 1 || buffer[pos - 2] != 13)
            {
                buffer[pos - 1] = 13;
                buffer[pos++] = 10;
                mprogress.AddTotal(1);
            }

            return pos;
        }

        /// <summary>
        /// Reads at most count bytes; with native TLS they come decrypted from ReadFromBuffer.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (mnativessl)
            {
                return ReadFromBuffer(buffer, offset, count);
            }
            else
            {
                return ReadInternal(buffer, offset, count);
            }

        }

        internal void syncsockwrite(byte[] buffer, int offset, int count)
        {
            WriteInternal(buffer, offset, count);
        }

        /// <summary>
        /// Raw read past the native TLS layer that still drains mreadbuffer first.
        /// </summary>
        internal int syncsocketread(byte[] buffer, int offset, int count)
        {
            return ReadInternal(buffer, offset, count);
        }

        private int ReadInternal(byte[] buffer, int offset, int count)
        {
            // Buffered bytes are served first and only up to count: 10 buffered with count 4
            // returns 4 and keeps 6.
            if ((mreadbuffer.zddnthwh) > 0)
            {
                var num3 = (mreadbuffer.zddnthwh < count) ? mreadbuffer.zddnthwh : count;
                Buffer.BlockCopy(mreadbuffer.zddnthwi, 0, buffer, offset, num3);
                mreadbuffer = mreadbuffer.zymxllyi(num3);
                return num3;
            }

            var result = mstream.BeginRead(buffer, offset, count, null, null);
            WriteFinish(result);
            var num = mstream.EndRead(result);
            // Zero bytes means the peer closed the connection; it becomes a SocketException with
            // HostDown, so this path never returns 0.
            if (num <= 0)
            {
                throw new SocketException((int)SocketError.HostDown);
            }
            return num;
        }

        /// <summary>
        /// Splits the data into pieces no larger than mssc.zeehsqpx(), passes each through
        /// mssc.zeehsqpy and writes the result raw. With a limit of 1000, 2500 bytes go out as
        /// 1000, 1000 and 500.
        /// </summary>
        private void WriteToBuffer(byte[] buffer, int offset, int count)
        {
            byte[] b1;
            var maxChunk = mssc.zeehsqpx();
            int chunk;
            for (var remaining = count; remaining > 0; remaining -= chunk)
            {
                chunk = (remaining > maxChunk) ? maxChunk : remaining;
                b1 = mssc.zeehsqpy(buffer, offset, chunk);
                WriteInternal(b1, 0, b1.Length);
                offset += chunk;
            }

        }

        /// <summary>
        /// Serves leftovers in mreadbuffer first; otherwise gathers raw data in cl until
        /// mssc.zeehsqpz yields a block. When mssc.zioyammw is set, the bytes of mssc.zioyammx are
        /// used instead of a socket read and mssc.zeehsqpv is called. A null result keeps
        /// collecting, and when consumed is set the collected data is discarded before the next
        /// round.
        /// </summary>
        private int ReadFromBuffer(byte[] buffer, int offset, int count)
        {
            int read;
            if (mreadbuffer.zddnthwh > 0)
            {
                var num = mreadbuffer.zddnthwh < count ? mreadbuffer.zddnthwh : count;
                Buffer.BlockCopy(mreadbuffer.zddnthwi, 0, buffer, offset, num);
                mreadbuffer = mreadbuffer.zymxllyi(num);
                return num;
            }

            using (var cl = new System.IO.MemoryStream())
            {
                while (true)
                {
                    if (!mssc.zioyammw)
                    {
                        byte[] b0 = new byte[4096 + 1];
                        read = ReadInternal(b0, 0, 4096);
                        cl.Write(b0, 0, read);
                    }
                    else
                    {
                        cl.Write(mssc.zioyammx, 0, mssc.zioyammx.Length);
                        mssc.zeehsqpv();
                    }

                    var consumed = false;
                    byte[] decrypted = mssc.zeehsqpz(cl.ToArray(), 0, (int)cl.Length, ref consumed);
                    if (decrypted != null)
                    {
                        var length2 = (decrypted.Length > count) ? count : decrypted.Length;
                        Buffer.BlockCopy(decrypted, 0, buffer, offset, length2);

                        // The part that does not fit is kept for the next call: 100 decrypted
                        // bytes with count 60 returns 60 and keeps 40.
                        if (decrypted.Length > count)
                        {
                            mreadbuffer = new zgbybyjs(decrypted, length2, decrypted.Length - count);
                        }

                        return length2;
                    }
                    else if (consumed)
                    {
                        cl.SetLength(0);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the next line including its LF, reading 2048 byte chunks through Read so native
        /// TLS applies; bytes after that LF stay in mlinebuffer.
        /// </summary>
        public zgbybyjs ReadLine()
        {
            while (true)
            {
                var pos = mlinebuffer.zymxllxx(10);
                if (pos != -1)
                {
                    var line = mlinebuffer.zymxllyj(0, pos + 1);
                    mlinebuffer = mlinebuffer.zymxllyi(pos + 1);
                    return line;
                }
                byte[] b1 = new byte[2048 + 1];
                int count;
                count = Read(b1, 0, 2048);
                mlinebuffer = zgbybyjs.zymxllxn(mlinebuffer, b1, 0, count);
            }
        }

        /// <summary>
        /// Moves unread bytes from mlinebuffer into mreadbuffer via zgbybyjs.zymxllxl, so later
        /// Read calls, which never look at mlinebuffer, still return them.
        /// </summary>
        public void FlushLineBuffer()
        {
            if (mlinebuffer.zddnthwh == 0)
            {
                return;
            }

            mreadbuffer = zgbybyjs.zymxllxl(mlinebuffer, mreadbuffer);
            mlinebuffer.zymxllwl();
        }

        /// <summary>
        /// With readAll it loops until count bytes have arrived and returns count; on the plain
        /// path a closed connection ends the loop with the HostDown exception.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count, bool readAll)
        {
            if (readAll)
            {
                var remaining = count;
                while (remaining > 0)
                {
                    var a1 = Read(buffer, offset, remaining);
                    remaining -= a1;
                    offset += a1;
                }
                return count;
            }

            return Read(buffer, offset, count);
        }

        /// <summary>
        /// nativeSsl selects the mssc handshake; otherwise SslStream is used with sslprotocol as a
        /// SslProtocols value.
        /// </summary>
        public void UpgradeToSecureV2(bool nativeSsl, int sslprotocol)
        {
            if (nativeSsl)
            {
                UpgradeToNativeSSL();
                return;
            }
            UpgradeToSslStream(sslprotocol);
        }

        /// <summary>
        /// The handshake runs through mssc with this stream and the client; only after it returns
        /// do mnativessl and IsSecure switch, so Write and Read stay plain until then.
        /// </summary>
        private void UpgradeToNativeSSL()
        {
            msmtpclient.zkxjruhi.zvhedten("Upgrade to native SSL/TLS connection V2.");

            mssc = new zgbybyln();

            mssc.zeehsqpr(IntPtr.Zero, msmtpserver.Server, this, msmtpclient);

            msmtpclient.zkxjruhi.zvhedten("Start to client handshake.");

            mssc.zeehsqpt();

            msmtpclient.zkxjruhi.zvhedten("SSL/TLS connection is established.");

            mnativessl = true;

            IsSecure = true;
        }

        private void UpgradeToSslStream(int sslprotocol)
        {
            if (IsSecure)
                return;

            // leaveInnerStreamOpen is false, so disposing the SslStream closes the network stream
            // and, with it, the socket; certificate checks go to ValidateServerCertificate.
            var ssl = new SslStream(mstream, false, ValidateServerCertificate, null);

            IAsyncResult result;

            // 0 and SslProtocols.Default use the overload without a protocol argument; any other
            // value is cast to SslProtocols, with revocation checking off.
            if (sslprotocol != 0 && sslprotocol != (int)SslProtocols.Default)
            {
                result = ssl.BeginAuthenticateAsClient(msmtpserver.Server, null, (SslProtocols)sslprotocol, false, null, null);
            }
            else
            {
                result = ssl.BeginAuthenticateAsClient(msmtpserver.Server, null, null);
            }

            WriteFinish(result);

            ssl.EndAuthenticateAsClient(result);

            // Replacing mstream makes every later read and write, including the sync* methods, go
            // through TLS.
            mstream = ssl;

            msmtpclient.LastUsedSslProtocol = ssl.SslProtocol;

            IsSecure = true;

            return;
        }

        /// <summary>
        /// The client's zgnpgmza decides whether the certificate is accepted.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return msmtpclient.zgnpgmza(sender, certificate, chain, errors);
        }

        /// <summary>
        /// Polls the wait handle every 100 ms and calls msmtpclient.zgnpgmyw between polls; once
        /// Timeout seconds have passed since the start it throws a TimedOut SocketException. Reads
        /// and the TLS handshake use it as well as writes.
        /// </summary>
        void WriteFinish(IAsyncResult result)
        {
            var b7 = DateTime.Now;
            while (result.AsyncWaitHandle.WaitOne(100, false) == false)
            {
                if (b7.AddSeconds(msmtpclient.Timeout) < DateTime.Now)
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }

                msmtpclient.zgnpgmyw();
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

        /// <summary>
        /// Managed resources are released only when called from Dispose; the finalizer just sets
        /// mdisposed, and any second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (mdisposed == false)
            {
                if (disposing)
                {
                    if (mstream != null)
                    {
                        mstream.Dispose();
                        mstream = null;
                    }

                    if (msmtpclient != null)
                    {
                        msmtpclient = null;
                    }

                    if (mprogress != null)
                    {
                        // Detaches an unfinished SendProgress from the client.
                        mprogress.EndSend();
                        mprogress = null;
                    }

                    if (mssc != null)
                    {
                        mssc.zeehsqqa();
                        mssc = null;
                    }
                }
                mdisposed = true;
            }
        }

        /// <summary>
        /// Tracks bytes sent against an expected total and reports both to the client after each
        /// write; the total is raised to match whenever more has been sent than expected.
        /// </summary>
        private class SendProgress
        {
            private int msent;
            private int mtotal;
            private SmtpClient mclient;

            public SendProgress(SmtpClient client, int total)
            {
                mtotal = total;
                mclient = client;
                // Reports zero sent before any data goes out.
                mclient.zgnpgmzb(0, total);
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                msent += count;
                if (msent > mtotal)
                {
                    mtotal = msent;
                }
                mclient.zgnpgmyu(buffer, offset, count);
                mclient.zgnpgmzb(msent, mtotal);
            }

            /// <summary>
            /// Negative values shrink the total, as WriteMessage does for removed lines.
            /// </summary>
            public void AddTotal(int value)
            {
                mtotal += value;
            }

            public void EndSend()
            {
                mclient = null;
            }
        }


    };
}
