/*
 * Manages one SMTP connection over a socket: it sends commands and message data and reads reply
 * lines, either as plain bytes, through an SslStream that replaces the underlying stream, or
 * through a zwcymdtt channel that wraps and unwraps each block. All reads first drain readBuffer,
 * and line reads keep leftover bytes in lineBuffer, so the two buffers must be handed over through
 * zrihecta before switching to raw reads. Every blocking begin/end call goes through
 * WaitForCompletion, which enforces the client's timeout. zrihecsr turns a message body into SMTP
 * DATA form, with CRLF endings, dot-stuffing and a closing terminator, and reports progress while
 * it writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Security.Authentication;

namespace EASendMail
{
	internal class zwcymdtq: IDisposable
    {
        /// <summary>
        /// Instances come only from zrihecsj; the NetworkStream owns the socket, so disposing the
        /// stream also closes the socket.
        /// </summary>
        private zwcymdtq(SmtpClient smtpClient, Socket socket, SmtpServer smtpServer)
        {
            client = smtpClient;
            client.zfooctyy.zdfwxbka( wcymdtx.zgnkpfjh( 54432 ) );
            stream = new NetworkStream(socket, true);
            client.zfooctyy.zdfwxbka( wcymdtx.zgnkpfjh( 55251 ) );
            // Timeout is in seconds, so a value of 30 gives 30000 ms for both directions.
            stream.WriteTimeout = smtpClient.Timeout * 1000;
            stream.ReadTimeout = smtpClient.Timeout * 1000;
            server = smtpServer;
        }

        public static zwcymdtq zrihecsj(SmtpClient smtpClient, Socket socket, SmtpServer smtpServer)
        {
            return new zwcymdtq(smtpClient, socket, smtpServer);
        }

        public SmtpServer zjuflqdj
        {
            get
            {
                return server;
            }
        }

        public Stream zjuflqdk
        {
            get
            {
                return stream;
            }
        }

        public bool zjuflqdi
        {
            get
            {
                return isSecured;
            }
            private set
            {
                isSecured = value;
            }
        }

        /// <summary>
        /// Writes through the zwcymdtt channel once StartSecureChannel has finished, and otherwise
        /// to the current stream, which may already be an SslStream.
        /// </summary>
        public void zrihecsk( byte[] buffer, int offset, int count )
        {
            if( useSecureChannel )
            {
                WriteSecure( buffer, offset, count );
            }
            else
            {
                WriteRaw( buffer, offset, count );
            }
        }

        /// <summary>
        /// Skips the zwcymdtt channel even when it is active; after StartSslStream the data still
        /// goes through TLS, because stream itself was replaced.
        /// </summary>
        public void zrihecsl( byte[] buffer, int offset, int count )
        {
            WriteRaw( buffer, offset, count );
        }

        public void zrihecsm( byte[] buffer )
        {
            WriteRaw( buffer, 0, buffer.Length );
        }

        /// <summary>
        /// Blocks until the write finishes or WaitForCompletion throws a timeout.
        /// </summary>
        private void WriteRaw( byte[] buffer, int offset, int count )
        {
            IAsyncResult iar = stream.BeginWrite( buffer, offset, count, null, null );

            WaitForCompletion( iar );

            stream.EndWrite( iar );
        }

        public void zrihecso(string query )
        {
            byte[] buffer = Encoding.UTF8.GetBytes( query );

            zrihecsp( buffer, 0, buffer.Length );
        }

        public void zrihecsp( byte[] buffer, int offset, int count )
        {
            zrihecsk( buffer, offset, count );
        }

        /// <summary>
        /// Reads reply lines until it reaches one whose first separator character is a space, which
        /// ends a multi-line reply. A line with no separator also ends the reply, but that line is
        /// not added.
        /// </summary>
        public string[] zrihecsq()
        {
            List<string> lines = new List<string>();

            while( true )
            {
                string line = zrihecsz().zvnkellg( SmtpClient.ResponseDecoding );

                int i = line.IndexOfAny( wcymdtx.zgnkpfjh( 55290 ).ToCharArray() );

                if( i == -1 )
                {
                    return lines.ToArray();
                }

                if( line[i] == ' ' )
                {
                    lines.Add( line );
                    return lines.ToArray();
                }

                lines.Add( line );
            }
        }

        /// <summary>
        /// Sends count bytes as SMTP message data. Lines are split at LF and passed to AppendLine;
        /// a line that starts with sol, together with its space- or tab-folded continuation lines,
        /// is dropped while normalizeLineEndings is set and no line has yet matched zvnkelkc. The
        /// body ends with CRLF.CRLF.
        /// </summary>
        public void zrihecsr( byte[] buffer, int offset, int count, bool normalizeLineEndings )
        {
            // The extra 5 counts the closing terminator; later steps add stuffing and ending bytes
            // to the total and remove the bytes of dropped lines.
            progress = new ProgressTracker( client, count + 5);

            bool antidot = false;

            zwcymdry buf;

            if( ( offset != 0 ) || ( count != buffer.Length ) )
                buf = new zwcymdry( buffer, offset, count );
            else
                buf = new zwcymdry( buffer );

            // CR LF "." CR LF, the end-of-data marker.
            byte[] dot = new byte[]{13, 10, 46, 13, 10};

            // AppendLine flushes at 8192 bytes, so the extra room holds the terminator and the
            // bytes that line endings add.
            byte[] tmpbuf = new byte[8192 + dot.Length + 5];

            int idx = 0;

            zwcymdry sol = (zwcymdry)wcymdtx.zgnkpfjh( 55287 );

            bool erp = false;

            int start = 0;

            int bytes;

            // zvnkelkt returns the index of the next LF at or after start. For "ab\ncd" it returns
            // 2, bytes becomes 3 and the line is "ab\n"; the "cd" with no LF is handled after the
            // loop.
            while( ( bytes = buf.zvnkelkt( 10, start ) ) != -1 )
            {
                bytes++;

                zwcymdry line = buf.zvnkelld( start, bytes - start );

                start = bytes;

                // Once set, antidot stays true, so header-line filtering ends for the rest of the
                // body.
                if( ( !antidot ) && ( zwcymdry.zvnkelkc( line ) ) )
                {
                    antidot = true;
                    erp = false;
                }

                // erp is true only right after a dropped line, so only that line's folded
                // continuations are dropped with it.
                if( erp )
                {
                    if( ( line[0] == ' ' ) ||
                        ( line[0] == '\t' ) )
                    {
                        // folding continued
                        progress.AdjustTotal( -line.zmjxdiqt );
                        line.zvnkeljf();
                        continue;
                    }
                }

                erp = false;

                if( !antidot && normalizeLineEndings )
                {
                    if( zwcymdry.zvnkelkz( sol, 0, line, 0, sol.zmjxdiqt ) == 0 )
                    {
                        progress.AdjustTotal( -line.zmjxdiqt );
                        line.zvnkeljf();
                        erp = true;
                        continue;
                    }
                }

                idx = AppendLine( tmpbuf, 8192, idx, line.zvnkelle() );
            }

            // Handles the trailing bytes after the last LF, which AppendLine will end with CRLF.
            if( start < buf.zmjxdiqt )
            {
                zwcymdry line = buf.zvnkellc( start );

                if( !antidot && normalizeLineEndings )
                {
                    if( zwcymdry.zvnkelkz( sol, 0, line, 0, sol.zmjxdiqt ) == 0 )
                    {
                        progress.AdjustTotal( -line.zmjxdiqt );
                        line.zvnkeljf();
                    }
                }
                else
                {
                    if( erp )
                    {
                        if( ( line [0] == ' ' ) ||
                            ( line [0] == '\t' ) )
                        {
                            // folding continued
                            progress.AdjustTotal( -line.zmjxdiqt );
                            line.zvnkeljf();
                        }
                    }
                }

                idx = AppendLine( tmpbuf, 8192, idx, line.zvnkelle() );
            }

            Buffer.BlockCopy( dot, 0, tmpbuf, idx, dot.Length);

            idx += dot.Length;

            progress.Report( tmpbuf, 0, idx );

            progress.Detach();

            progress = null;

            // The final write is not flushed through AppendLine, so it carries everything left in
            // tmpbuf and the terminator in one call.
            zrihecsk(tmpbuf, 0, idx);

            client.zmyvmqya( wcymdtx.zgnkpfjh( 55282 ) );
        }
        
        /// <summary>
        /// Copies line into buffer at idx and returns the new fill index. When fewer than
        /// line.Length + 2 bytes of the size limit are free, it reports and sends the filled part
        /// first.
        /// </summary>
        private int AppendLine( byte[] buffer, int size, int idx, byte[] line )
        {
            if( line.Length == 0 ) 
                return idx;

            if( size - idx < line.Length + 2 )
            {
                progress.Report( buffer, 0, idx );

                zrihecsk( buffer, 0, idx );

                idx = 0;

                // A line that cannot fit even in an empty buffer is sent on its own. big has
                // line.Length + 3 bytes, room for one stuffed dot and a CR LF, so the recursive
                // call never flushes.
                if( line.Length + 2 > size )
                {
                    byte[] big = new byte[line.Length + 3];

                    int n = AppendLine( big, big.Length, 0, line );

                    progress.Report( big, 0, n );

                    zrihecsk( big, 0, n );

                    return 0;
                }
            }

            // Dot-stuffing: a line starting with "." gets a second dot, so the server cannot read
            // it as the end-of-data marker.
            if( line[0] == '.' )
            {
                buffer[idx++] = (byte) '.';

                progress.AdjustTotal( 1 );
            }

            Buffer.BlockCopy( line, 0, buffer, idx, line.Length );

            idx += line.Length;

            // Replaces a lone LF ending with CRLF. For example, "ab" LF (3 bytes) becomes "ab" CR
            // LF (4 bytes), and a bare LF becomes CR LF. A last line ending in CR only gets the LF.
            if( line[line.Length - 1] == 0x0d )
            {
                buffer[idx++] = 0x0a;

                progress.AdjustTotal( 1 );
            }
            else if( line[line.Length - 1] != 0x0a )
            {
                buffer[idx++] = 0x0d;

                buffer[idx++] = 0x0a;

                progress.AdjustTotal( 2 );
            }
            else if( idx == 1 || buffer[idx - 2] != 0x0d )
            {
                buffer[idx - 1] = 0x0d;

                buffer[idx++] = 0x0a;

                progress.AdjustTotal( 1 );
            }

            return idx;
        }

        /// <summary>
        /// Returns at least one byte or throws; it never returns 0, because ReadRaw turns end of
        /// stream into a SocketException.
        /// </summary>
        public int zrihecst( byte[] buffer, int offset, int count )
        {
            if( useSecureChannel )
            {
                return ReadSecure( buffer, offset, count );
            }
            else
            {
                return ReadRaw( buffer, offset, count );
            }
        }

        /// <summary>
        /// Raw access that bypasses the zwcymdtt channel, in the same way as zrihecsl.
        /// </summary>
        internal void zrihecsu( byte[] buffer, int offset, int count )
        {
            WriteRaw( buffer, offset, count );
        }

        internal int zrihecsv( byte[] buffer, int offset, int count )
        {
            return ReadRaw( buffer, offset, count );
        }

        /// <summary>
        /// Bytes pushed back into readBuffer are returned first. In that case the read returns only
        /// those bytes, up to count, and does not read from the stream.
        /// </summary>
        private int ReadRaw( byte[] buffer, int offset, int count )
        {
            #region ReadBuffer

            if( readBuffer.zmjxdiqt > 0 )
            {
                int i = ( readBuffer.zmjxdiqt < count )? readBuffer.zmjxdiqt: count;

                Buffer.BlockCopy( readBuffer.zmjxdiqu, 0, buffer, offset, i );

                readBuffer = readBuffer.zvnkellc( i );

                return i;
            }

            #endregion

            IAsyncResult iar = stream.BeginRead( buffer, offset, count, null, null );

            WaitForCompletion( iar );

            int j = stream.EndRead( iar );

            if( j <= 0 )
            {
                throw new SocketException( 10064 /*WSAEHOSTDOWN*/ );
            }

            return j;
        }

        /// <summary>
        /// Splits the data into blocks no larger than zjjrcqst and writes each wrapped block raw.
        /// With count 10000 and a limit of 4096, it sends 4096, 4096 and 1808.
        /// </summary>
        private void WriteSecure( byte[] buffer, int offset, int count )
        {
            int i = secureChannel.zjjrcqst();
            int j=count;

            while( j > 0 )
            {
                int n = ( j > i )? i: j;

                byte[] data = secureChannel.zjjrcqsu( buffer, offset, n);

                WriteRaw( data, 0, data.Length );

                offset += n;

                j -= n;
            }
        }

        /// <summary>
        /// Gathers raw bytes in memory until zjjrcqsv yields plaintext. Any plaintext beyond count
        /// is kept in readBuffer for the next read.
        /// </summary>
        private int ReadSecure( byte[] buffer, int offset, int count )
        {
            #region ReadBuffer

            if( readBuffer.zmjxdiqt > 0 )
            {
                int i = ( readBuffer.zmjxdiqt < count )? readBuffer.zmjxdiqt: count;

                Buffer.BlockCopy( readBuffer.zmjxdiqu, 0, buffer, offset, i );

                readBuffer = readBuffer.zvnkellc( i );

                return i;
            }

            #endregion

            int result;

            MemoryStream memory = new MemoryStream();

            try
            {
                while( true )
                {
                    // While ztqiswjt is set, the channel's held bytes ztqiswju are used instead of
                    // a socket read, and zjjrcqsr is then called.
                    if( !secureChannel.ztqiswjt )
                    {
                        byte[] internalbuf = new byte[4097];

                        result = ReadRaw( internalbuf, 0, 4096 );

                        memory.Write(internalbuf, 0, result);
                    }
                    else
                    {
                        memory.Write(secureChannel.ztqiswju, 0, secureChannel.ztqiswju.Length);

                        secureChannel.zjjrcqsr();
                    }

                    bool complete = false;

                    byte[] processed_buffer = secureChannel.zjjrcqsv(memory.ToArray(), 0, (int)memory.Length, ref complete);

                    if( processed_buffer != null )
                    {
                        result = (processed_buffer.Length > count) ? count : processed_buffer.Length;
                        Buffer.BlockCopy( processed_buffer, 0, buffer, offset, result);

                        // The remainder starts at result, which equals count here, so Length -
                        // count bytes are kept.
                        if(processed_buffer.Length > count) 
                            readBuffer = new zwcymdry( processed_buffer, result, processed_buffer.Length - count );

                        return result;
                    }

                    // Memory is cleared only when the channel reports the accumulated bytes as
                    // consumed; otherwise the next raw read is added to them.
                    if(complete)
                    {
                        memory.SetLength(0);
                    }
                }
            }
            finally
            {
                if( memory != null )
                    memory.Dispose();
            }
        }

        /// <summary>
        /// Returns one line including its LF and keeps the rest in lineBuffer. If no LF is buffered
        /// yet, it reads up to 2048 more bytes and searches again.
        /// </summary>
        public zwcymdry zrihecsz()
        {
            while (true)
            {
                int i = lineBuffer.zvnkelkr(10);

                if(i != -1)
                {
                    zwcymdry rem;

                    rem = lineBuffer.zvnkelld( 0, i + 1 );

                    lineBuffer = lineBuffer.zvnkellc( i + 1 );

                    return rem;
                }

                byte[] buffer = new byte[2049];

                int count = zrihecst(buffer, 0, 2048);

                lineBuffer = zwcymdry.zvnkelkh( lineBuffer, buffer, 0, count );
            }
        }
        
        /// <summary>
        /// Moves line-buffered bytes that have not been consumed into readBuffer, so the next
        /// zrihecst or ReadRaw call returns them before any new socket data.
        /// </summary>
        public void zrihecta()
        {
            if (lineBuffer.zmjxdiqt == 0)
                return;

            readBuffer = zwcymdry.zvnkelkf( lineBuffer, readBuffer );

            lineBuffer.zvnkeljf();
        }

        /// <summary>
        /// With all set, it loops until exactly count bytes have arrived. Each read returns at
        /// least one byte or throws, so the loop cannot spin on an empty read.
        /// </summary>
        public int zrihectb(byte[] buffer, int offset, int count, bool all)
        {
            if(!all)
            {
                return zrihecst(buffer, offset, count);
            }
            else
            {
                int n = count;

                while(n > 0)
                {
                    int i = zrihecst(buffer, offset, n);

                    n -= i;
                    offset += i;
                }

                return count;
            }
        }

        /// <summary>
        /// implicitTLS selects the zwcymdtt channel; otherwise the stream is upgraded with
        /// SslStream using sslProtocol.
        /// </summary>
        public void zrihectc( bool implicitTLS, int sslProtocol )
        {
            if( implicitTLS )
            {
                StartSecureChannel();
            }
            else
            {
                StartSslStream(sslProtocol);
            }
        }

        /// <summary>
        /// The handshake in zjjrcqsp runs while useSecureChannel is still false, so any I/O it does
        /// through this object goes out raw.
        /// </summary>
        private void StartSecureChannel()
        {
            client.zfooctyy.zdfwxbka( wcymdtx.zgnkpfjh( 53707 ) );

            secureChannel = new zwcymdtt();

            secureChannel.zjjrcqsn(IntPtr.Zero, server.Server, this, client );

            client.zfooctyy.zdfwxbka( wcymdtx.zgnkpfjh( 53663 ) );

            secureChannel.zjjrcqsp();

            client.zfooctyy.zdfwxbka( wcymdtx.zgnkpfjh( 53730 ) );

            useSecureChannel = true;

            zjuflqdi = true;
        }

        private void StartSslStream( int sslProtocol)
        {
            // Returns early when the connection is already secured, which prevents wrapping the
            // stream twice.
            if( zjuflqdi ) return;

            // With leaveInnerStreamOpen false, disposing the SslStream also disposes the
            // NetworkStream and the socket.
            SslStream sslStream = new SslStream( stream, false, new RemoteCertificateValidationCallback( ValidateServerCertificate ), null );

            IAsyncResult iar;

            // Either 0 or SslProtocols.Default selects the overload without protocols; any other
            // value is cast to SslProtocols, and certificate revocation is not checked.
            if (sslProtocol == 0 || sslProtocol == (int)SslProtocols.Default)
                iar = sslStream.BeginAuthenticateAsClient(server.Server, null, null);
            else
                iar = sslStream.BeginAuthenticateAsClient(server.Server, null, (SslProtocols)sslProtocol, false, null, null);

            WaitForCompletion( iar );

            sslStream.EndAuthenticateAsClient( iar );

            // From here on, ReadRaw and WriteRaw go through TLS without further changes.
            stream = sslStream;

            client.LastUsedSslProtocol = sslStream.SslProtocol;

            zjuflqdi = true;
        }

        /// <summary>
        /// Leaves the accept-or-reject decision to the client's zmyvmqyh.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return client.zmyvmqyh(sender, certificate, chain, sslPolicyErrors);
        }

        /// <summary>
        /// Polls every 100 ms and calls client.zmyvmqyd between polls. With Timeout 30, it throws
        /// WSAETIMEDOUT about 30 seconds after the call began.
        /// </summary>
        private void WaitForCompletion(IAsyncResult iar)
        {
            DateTime start = DateTime.Now;

            while (!iar.AsyncWaitHandle.WaitOne(100, false))
            {
                if (start.AddSeconds(client.Timeout) < DateTime.Now)
                    throw new SocketException(10060 /*WSAETIMEDOUT*/);

                client.zmyvmqyd();
            }
        }
        #region IDisposable Members

        public void zrihecth()
        {
            Dispose();
        }

        ~zwcymdtq()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the stream, the progress tracker and the channel; the
        /// finalizer just sets disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if( !disposed )
            {
                if( disposing == true )
                {
                    if( stream != null )
                    {
                        stream.Dispose();

                        stream = null;
                    }

                    if( client != null )
                    {
                        client = null;
                    }

                    if( progress != null )
                    {
                        progress.Detach();
                        progress = null;
                    }

                    if( secureChannel != null )
                    {
                        secureChannel.zjjrcqsw();
                        secureChannel= null;
                    }
                }

                disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// Tracks bytes sent against an expected total that can change, and passes both to the
        /// client on every report.
        /// </summary>
        private class ProgressTracker
        {
            public ProgressTracker(SmtpClient smtpClient, int total)
            {
                this.total = total;

                client = smtpClient;

                client.zmyvmqyi(0, total);
            }

            /// <summary>
            /// If sent passes total, total is raised, so the reported progress never goes above
            /// 100%.
            /// </summary>
            public void Report(byte[] buf, int offset, int count )
            {
                sent += count;

                if( sent > total)
                {
                    total = sent;
                }

                client.zmyvmqyb(buf, offset, count);

                client.zmyvmqyi( sent, total);
            }

            public void AdjustTotal( int count )
            {
                total += count;
            }

            public void Detach()
            {
                client = null;
            }

            private int total;
            private int sent;
            private SmtpClient client;
        }

        private SmtpClient client;
        /// <summary>
        /// Begins as the NetworkStream and is replaced by the SslStream in StartSslStream.
        /// </summary>
        private Stream stream;
        private zwcymdtt secureChannel;
        private bool useSecureChannel;
        private bool isSecured = false;
        private SmtpServer server;
        private ProgressTracker progress;
        /// <summary>
        /// Bytes that were decoded or pushed back but not yet returned; both read paths empty it
        /// before doing any I/O.
        /// </summary>
        private zwcymdry readBuffer = new zwcymdry();
        /// <summary>
        /// Bytes read past the last LF returned by zrihecsz.
        /// </summary>
        private zwcymdry lineBuffer = new zwcymdry();
        private bool disposed = false;

    }
}
