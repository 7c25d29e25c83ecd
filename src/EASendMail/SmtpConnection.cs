/*
 * Wraps one SMTP socket for an SmtpClient. The NetworkStream made in the constructor is the
 * transport until StartSecure runs; after that either an SslStream replaces it or a zexxurin
 * context encodes every Write and decodes every Read. Replies are read line by line through
 * ReadLine, which keeps extra bytes in lineBuffer, while surplus decrypted or returned bytes wait
 * in unconsumedData and are served before the network is read again. SendData streams a message
 * body in batches of about 8 KB, normalising line endings, doubling leading dots, optionally
 * dropping matching header lines, and ending with CRLF.CRLF, while DataProgressWriter reports
 * progress to the client. Stream reads, stream writes and the SslStream handshake wait through
 * WaitForCompletion, which enforces the client's timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// Disposes its stream and security context but only releases its reference to the SmtpClient.
    /// </summary>
    internal class SmtpConnection : IDisposable
    {
        #region [Local Class DataProgressWriter].

        /// <summary>
        /// Counts the bytes handed over during SendData against an expected total, which is
        /// corrected as lines are dropped or bytes are inserted, and passes each chunk to the
        /// client before SendData writes it to the connection.
        /// </summary>
        private class DataProgressWriter
        {
            private int sentBytes;
            /// <summary>
            /// Starts as the caller's estimate and is moved by AdjustTotal; Write raises it to
            /// sentBytes if the estimate turns out too small.
            /// </summary>
            private int totalBytes;
            private SmtpClient client;

            public DataProgressWriter(SmtpClient client, int total)
            {
                totalBytes = total;
                this.client = client;
                // Reports zero progress against the initial total before any data is written.
                this.client.zfuxahfd(0, total);
            }

            ///<summary>
            /// Pass written data to the client and report progress.
            ///</summary>
            public void Write(byte[] buffer, int offset, int count)
            {
                sentBytes = sentBytes + count;
                // Keeps the reported pair consistent when corrections underestimated the size:
                // with a total of 100 and 104 bytes sent, the report is 104 of 104.
                if (sentBytes > totalBytes)
                {
                    totalBytes = sentBytes;
                }
                client.zfuxahew(buffer, offset, count);
                client.zfuxahfd(sentBytes, totalBytes);
            }

            ///<summary>
            /// update buffer length.
            ///</summary>
            public void AdjustTotal(int delta)
            {
                // delta is negative when SendData drops a header line and positive when AppendLine
                // inserts a dot or line-ending bytes.
                totalBytes = totalBytes + delta;
            }

            ///<summary>
            /// detach SmtpClient object from this buffer writer
            ///</summary>
            public void Detach()
            {
                // The writer must not be written to after this, because Write dereferences client.
                client = null;
            }
        }


        # endregion [Local Class DataProgressWriter].

        private SmtpClient smtpClient;
        private Stream networkStream;
        private zexxurin securityContext;
        /// <summary>
        /// Chooses the zexxurin path in Read and Write; only StartSecurityLayer sets it.
        /// </summary>
        private bool useSecurityContext;
        private bool isSsl;
        private SmtpServer smtpServer;
        private DataProgressWriter dataWriter;        
        private bool disposed;     
        /// <summary>
        /// Bytes already obtained but not yet handed to a caller, either surplus decrypted text or
        /// data moved back by ReturnUnusedData; ReadFromStream and ReadDecrypted both drain it
        /// before touching the network.
        /// </summary>
        private zexxurgs unconsumedData = new zexxurgs();
        /// <summary>
        /// Bytes read by ReadLine after the last line ending it returned.
        /// </summary>
        private zexxurgs lineBuffer = new zexxurgs();                

        private SmtpConnection(SmtpClient client, Socket socket, SmtpServer server)
        {
            smtpClient = client;
            smtpServer = server;

            smtpClient.zdoefjqf.zofyvoay(zexxurir.zgmntffc(9545));
            // The stream owns the socket, so disposing it, or an SslStream that wraps it, also
            // closes the socket.
            networkStream = new NetworkStream(socket, true);
            smtpClient.zdoefjqf.zofyvoay("Socket was created with SmtpServer.");
            // Timeout is in seconds and the stream timeouts are in milliseconds, so a Timeout of
            // 30 becomes 30000.
            networkStream.ReadTimeout = client.Timeout * 1000;
            networkStream.WriteTimeout = client.Timeout * 1000;
        }

        /// <summary>
        /// Indicate if connection is SSL connection.
        /// </summary>
        public bool IsSSL
        {
            get
            {
                return isSsl;
            }

            private set
            {
                isSsl = value;
            }
        }
        /// <summary>
        /// Create a new connection.
        /// </summary>
        /// <param name="client">SmtpClient object.</param>
        /// <param name="socket">Client socket.</param>
        /// <param name="server">SmtpServer object.</param>
        /// <returns>Connection object.</returns>
        public static SmtpConnection Create(
            SmtpClient client,
            Socket socket,
            SmtpServer server)
        {
            return new SmtpConnection(client, socket, server);
        }

        /// <summary>
        /// SmtpServer object.
        /// </summary>
        public SmtpServer Server
        {
            get
            {
                return smtpServer;
            }
        }

        /// <summary>
        /// Network Stream.
        /// </summary>
        public Stream Stream
        {
            get
            {
                return networkStream;
            }
        }

        /// <summary>
        /// Write data to stream.
        /// </summary>
        /// <param name="buffer">Data.</param>
        /// <param name="offset">Data offset.</param>
        /// <param name="count">Data length.</param>
        public void Write(byte[] buffer, int offset, int count)
        {
            // After StartSecurityLayer, every Write goes through the security context. Otherwise
            // bytes go straight to networkStream, which is already the SslStream once
            // AuthenticateAsClient has run.
            if (useSecurityContext)
            {
                WriteEncrypted(buffer, offset, count);
            }
            else
            {
                WriteToStream(buffer, offset, count);
            }
        }

        /// <summary>
        /// Write data to stream.
        /// </summary>
        /// <param name="buffer">Data.</param>
        /// <param name="offset">Data offset.</param>
        /// <param name="count">Data length.</param>
        public void WriteRaw(byte[] buffer, int offset, int count)
        {
            // Bypasses the security context even after StartSecurityLayer and writes to
            // networkStream as is.
            WriteToStream(buffer, offset, count);
        }

        /// <summary>
        /// Write data to stream.
        /// </summary>
        /// <param name="buffer">Data.</param>
        public void WriteRaw(byte[] buffer)
        {
            WriteToStream(buffer, 0, buffer.Length);
        }

        private void WriteToStream(byte[] buffer, int offset, int count)
        {
            // Begin and End are used with WaitForCompletion, not a plain blocking Write, so the
            // wait is bounded by the client's timeout and the client's zfuxahey runs while it
            // waits.
            IAsyncResult asyncResult = networkStream.BeginWrite(buffer, offset, count, null, null);

            WaitForCompletion(asyncResult);
            networkStream.EndWrite(asyncResult);
        }

        /// <summary>
        /// Write text to stream.
        /// </summary>
        /// <param name="text">Text.</param>
        public void WriteText(string text)
        {
            // The text is encoded as UTF-8 and sent through Write, so it is encrypted when the
            // security context is active.
            byte[] asciiBytes = Encoding.UTF8.GetBytes(text);
            WriteData(asciiBytes, 0, asciiBytes.Length);
        }

        /// <summary>
        /// Write data to stream.
        /// </summary>
        /// <param name="buffer">Data.</param>
        /// <param name="offset">Data offset.</param>
        /// <param name="count">Data length.</param>
        public void WriteData(byte[] buffer,int offset,int count)
        {
            Write(buffer, offset, count);
        }

        /// <summary>
        /// Read lines.
        /// </summary>
        /// <returns>Lines.</returns>
        public string[] ReadResponseLines()
        {
            List<string> lstLines = new List<string>();
            int n = 0;

            // SMTP replies span lines such as "250-..." followed by a final "250 ...". The first
            // dash or space in each line decides whether more lines follow.
            while (true)
            {
                string line = ReadLine().zttkwyxv(SmtpClient.ResponseDecoding);
                n = line.IndexOfAny("- ".ToCharArray());

                lstLines.Add(line);

                // Stops on a space separator or when the line has neither character. For example,
                // "250-SIZE 1000" finds '-' at index 3 and continues, while "250 OK" finds ' ' and
                // ends the reply.
                if (n == -1 || line[n] == ' ')
                {
                    break;
                }
            }

            return lstLines.ToArray();
        }

        /// <summary>
        /// Write raw data.
        /// </summary>
        /// <param name="data">Buffer.</param>
        /// <param name="offset">Buffer offset.</param>
        /// <param name="count">Buffer length.</param>
        /// <param name="filterHeaders">Indicates whether matching header lines are removed.</param>
        public void SendData(byte[] data, int offset, int count, bool filterHeaders)
        {
            // Add local buffering to decrease the number of (Network)Stream.Write operations.
            dataWriter = new DataProgressWriter(smtpClient, count + 5);

            // headerEnded flips once, when zttkwywr accepts a line; no later line is filtered.
            bool headerEnded = false;

            // Copies just the requested slice when offset and count do not span the whole array;
            // otherwise it wraps data directly.
            zexxurgs msg = (offset != 0 || count != data.Length) ?
                new zexxurgs(data, offset, count) :
                new zexxurgs(data);

            int k;
            // These bytes are CR LF '.' CR LF, the SMTP end-of-data marker sent after the body;
            // the initial progress total of count + 5 already includes them.
            byte[] kolByte = new byte[5] { 13, 10, 46, 13, 10 };
            int bufferLen = 8192;

            // The slack beyond bufferLen lets AppendLine add a dot and line-ending bytes after its
            // capacity check and still leaves room for the five-byte marker.
            byte[] buffer = new byte[bufferLen + kolByte.Length + 5];
            int bufferOffset = 0;
            // Set after a filtered header line, so that following lines starting with a space or
            // tab, which fold that header, are dropped as well.
            bool processWspLine = false;
            zexxurgs wsp = (zexxurgs)"\r\n[ \t]";
            int start = 0;

            // Splits on LF (byte 10). Each line keeps its LF, and start moves past it.
            while ((k = msg.zttkwyxi(10, start)) != -1)
            {
                k++;
                zexxurgs line = msg.zttkwyxs(start, k - start);
                start = k;

                if (!headerEnded && zexxurgs.zttkwywr(line))
                {
                    headerEnded = true;
                    processWspLine = false;
                }

                if (processWspLine && ((line[0] == ' ') || (line[0] == '\t')))
                {
                    dataWriter.AdjustTotal(-line.zpxfeiuc);
                    line.zttkwyvu();
                    continue;
                }

                processWspLine = false;
                // Only header lines are filtered, and only when the caller asks. A line matching
                // wsp is dropped and arms processWspLine.
                if (!headerEnded && filterHeaders &&
                    zexxurgs.zttkwyxo(wsp, 0, line, 0, wsp.zpxfeiuc) == 0)
                {
                    dataWriter.AdjustTotal(-line.zpxfeiuc);
                    line.zttkwyvu();
                    processWspLine = true;
                    continue;
                }

                // AppendLine flushes buffer when it is full and returns the new fill offset, which
                // carries over to the next line.
                bufferOffset =
                    AppendLine(buffer, bufferLen, bufferOffset, line.zttkwyxt());
            }
            // Handles text after the last LF. While filtering applies, the text is dropped if it
            // matches wsp; otherwise it is dropped as a continuation when processWspLine is set.
            // AppendLine ends whatever remains with CRLF.
            if (start < msg.zpxfeiuc)
            {
                zexxurgs line = msg.zttkwyxr(start);
                if (!headerEnded && filterHeaders)
                {
                    if (zexxurgs.zttkwyxo(wsp, 0, line, 0, wsp.zpxfeiuc) == 0)
                    {
                        dataWriter.AdjustTotal(- line.zpxfeiuc);
                        line.zttkwyvu();
                    }
                }
                else if (processWspLine && ((line[0] == ' ') || (line[0] == '\t')))
                {
                    dataWriter.AdjustTotal(-line.zpxfeiuc);
                    line.zttkwyvu();
                }
                bufferOffset =
                    AppendLine(buffer, bufferLen, bufferOffset, line.zttkwyxt());
            }
            // The marker is appended even for an empty body, so the server always receives a
            // terminator.
            Buffer.BlockCopy(kolByte, 0, buffer, bufferOffset, kolByte.Length);
            bufferOffset += kolByte.Length;
            // Progress for the last batch is reported before the writer is detached; Write then
            // sends that batch.
            dataWriter.Write(buffer, 0, bufferOffset);
            dataWriter.Detach();
            dataWriter = null;
            Write(buffer, 0, bufferOffset);
            smtpClient.zfuxahev("***DATA sent***");
        }

        /// <summary>
        /// Copies one line into buffer with dot escaping and CRLF normalisation. It first flushes
        /// buffer through dataWriter and Write when fewer than the line's length plus two bytes
        /// remain. dataWriter must be set, which holds only inside SendData.
        /// </summary>
        private int AppendLine(byte[] buffer, int capacity, int offset, byte[] line)
        {
            if (line.Length == 0)
            {
                return offset;
            }

            // For example, with capacity 8192 and offset 8150, a 60-byte line needs 62 bytes, so
            // the 8150 buffered bytes are sent and the line starts an empty buffer.
            if (capacity - offset < line.Length + 2)
            {
                dataWriter.Write(buffer, 0, offset);
                Write(buffer, 0, offset);
                offset = 0;
            }

            // A leading dot is doubled so the server does not take the line for the end-of-data
            // marker.
            if (line[0] == '.')
            {
                // "escape" '.'
                buffer[offset++] = (byte)'.';
                dataWriter.AdjustTotal(1); // update message len to reflect added '.'
            }

            // A line longer than the whole buffer is written directly except for its last two
            // bytes. Those stay as a two-byte line so the ending checks below still see them; a
            // 10000-byte line sends 9998 bytes and keeps 2.
            if (line.Length + 2 > capacity)
            {
                int head = line.Length - 2;
                dataWriter.Write(buffer, 0, offset);
                Write(buffer, 0, offset);
                dataWriter.Write(line, 0, head);
                Write(line, 0, head);
                byte[] tail = new byte[2];
                Buffer.BlockCopy(line, head, tail, 0, 2);
                line = tail;
                offset = 0;
            }

            Buffer.BlockCopy(line, 0, buffer, offset, line.Length);
            offset += line.Length;

            // A line that is only "\n" (offset 1) or ends in LF without a preceding CR is
            // rewritten in place: the LF becomes CR and a new LF follows, so every line leaves as
            // CRLF. A line without any LF, such as the trailing fragment, gets CRLF appended.
            if (buffer[offset - 1] == '\r')
            {
                // A last line that ends in CR only gets the LF, so no bare CR is sent.
                buffer[offset++] = (byte)'\n';
                // Each inserted byte raises the expected total, so the progress total matches what
                // is actually sent.
                dataWriter.AdjustTotal(1);
            }
            else if (buffer[offset - 1] != '\n')
            {
                // For example, "abc" becomes "abc\r\n" and the total grows by 2.
                buffer[offset++] = (byte)'\r';
                buffer[offset++] = (byte)'\n';
                dataWriter.AdjustTotal(2);
            }
            else if (offset == 1 || buffer[offset - 2] != '\r') // bare LF, complete it to CRLF
            {
                buffer[offset - 1] = (byte)'\r';
                buffer[offset++] = (byte)'\n';
                dataWriter.AdjustTotal(1);
            }

            return offset;
        }

        /// <summary>
        /// Read socket.
        /// </summary>
        /// <param name="buffer">Buffer.</param>
        /// <param name="offset">Buffer offset.</param>
        /// <param name="count">Buffer length.</param>
        /// <returns>Bytes read.</returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (useSecurityContext)
            {
                return ReadDecrypted(buffer, offset, count);
            }
            else
            {
                return ReadFromStream(buffer, offset, count);
            }
        }

        /// <summary>
        /// Internal counterparts of WriteRaw and Read that use networkStream whatever
        /// useSecurityContext says; ReadDirect still serves unconsumedData first.
        /// </summary>
        internal void WriteDirect(byte[] buffer, int offset, int count)
        {
            WriteToStream(buffer, offset, count);
        }

        internal int ReadDirect(byte[] buffer, int offset, int count)
        {
            return ReadFromStream(buffer, offset, count);
        }

        private int ReadFromStream(byte[] buffer, int offset, int count)
        {
            // Surplus from an earlier read is returned first, up to count bytes, and the rest
            // stays for the next call; no network read happens in that call.
            if (unconsumedData.zpxfeiuc > 0)
            {
                int read = (unconsumedData.zpxfeiuc < count) ? unconsumedData.zpxfeiuc : count;
                Buffer.BlockCopy(unconsumedData.zpxfeiud, 0, buffer, offset, read);
                unconsumedData = unconsumedData.zttkwyxr(read);
                return read;
            }
            else
            {
                IAsyncResult asyncResult =
                    networkStream.BeginRead(buffer, offset, count, null, null);
                WaitForCompletion(asyncResult);
                int n = networkStream.EndRead(asyncResult);

                // A zero-byte read means the peer closed the connection. Throwing here keeps
                // ReadLine and the readFully loop from spinning on empty reads.
                if (n <= 0)
                {
                    throw new SocketException(10064);
                }

                return n;
            }
        }


        private void WriteEncrypted(byte[] buffer, int offset, int count)
        {
            // Each call to zchcceuu gets at most maxChunk bytes. With maxChunk 16384 and count
            // 40000, the pieces are 16384, 16384 and 7232, and each is written as its own encoded
            // block.
            int maxChunk = securityContext.zchcceut();
            int pos;
            for (int remaining = count; remaining > 0; remaining -= pos)
            {
                pos = remaining > maxChunk ? maxChunk : remaining;
                byte[] a = securityContext.zchcceuu(buffer, offset, pos);
                WriteToStream(a, 0, a.Length);
                offset += pos;
            }
        }

        private int ReadDecrypted(byte[] target, int offset, int count)
        {
            // Left-over plaintext is returned first. Because of this early return, the
            // ReadFromStream call below always reaches the network.
            if (unconsumedData.zpxfeiuc > 0)
            {
                int read = (unconsumedData.zpxfeiuc < count) ? unconsumedData.zpxfeiuc : count;
                Buffer.BlockCopy(unconsumedData.zpxfeiud, 0, target, offset, read);
                unconsumedData = unconsumedData.zttkwyxr(read);
                return read;
            }

            // Gathers received bytes until zchcceuv yields plaintext; a null result sends the loop
            // around for more input.
            using (MemoryStream buffer = new MemoryStream())
            {
                int bytesRead = 0;

                while (true)
                {
                    // When zcmsgxxb is true, the context's pending zcmsgxxc bytes are used and
                    // then cleared with zchcceur, instead of reading the socket.
                    if (!securityContext.zcmsgxxb)
                    {
                        byte[] tempBuffer = new byte[4096 + 1];
                        bytesRead = ReadFromStream(tempBuffer, 0, 4096);
                        buffer.Write(tempBuffer, 0, bytesRead);
                    }
                    else
                    {
                        buffer.Write(securityContext.zcmsgxxc, 0, securityContext.zcmsgxxc.Length);
                        securityContext.zchcceur();
                    }

                    bool resetBuffer = false;
                    byte[] plainText = securityContext.zchcceuv(buffer.ToArray(), 0, (int)buffer.Length, ref resetBuffer);

                    if (plainText != null)
                    {
                        // At most count bytes are returned and any excess goes to unconsumedData;
                        // 5000 bytes of plaintext with count 2048 return 2048 and keep 2952.
                        bytesRead = plainText.Length > count ? count : plainText.Length;
                        Buffer.BlockCopy(plainText, 0, target, offset, bytesRead);
                        if (plainText.Length > count)
                        {
                            unconsumedData = new zexxurgs(plainText, bytesRead,
                                plainText.Length - count);
                        }
                        break;
                    }

                    // When zchcceuv sets resetBuffer, the gathered bytes are discarded before the
                    // next round.
                    if (resetBuffer)
                    {
                        buffer.SetLength(0);
                    }
                }

                return bytesRead;
            }
        }

        /// <summary>
        /// Read a line from connection.
        /// </summary>
        /// <returns>Line data.</returns>
        public zexxurgs ReadLine()
        {
            int len;
            // Returns one line including its LF (byte 10), topping lineBuffer up through Read, so
            // it works on plain and secured connections alike; bytes after the LF stay for the
            // next call.
            while (true)
            {
                int index = lineBuffer.zttkwyxg(10);

                if (index != -1)
                {
                    zexxurgs data = lineBuffer.zttkwyxs(0, index + 1);
                    lineBuffer = lineBuffer.zttkwyxr(index + 1);
                    return data;
                }

                byte[] buff = new byte[2049];
                // Read may return fewer than 2048 bytes, and only len bytes are appended.
                len = Read(buff, 0, 2048);
                lineBuffer = zexxurgs.zttkwyww(lineBuffer, buff, 0, len);
            }
        }

        /// <summary>
        /// Process unused buffer data, sometimes the buffer may read too much bytes.
        /// we need move back it to 'unconsumed' buffer.
        /// </summary>
        public void ReturnUnusedData()
        {
            if (lineBuffer.zpxfeiuc == 0)
            {
                return;
            }
            // Bytes that ReadLine fetched but never returned are merged with unconsumedData, so
            // the next Read hands them out instead of leaving them in lineBuffer.
            unconsumedData = zexxurgs.zttkwywu(lineBuffer, unconsumedData);
            lineBuffer.zttkwyvu();
        }

        /// <summary>
        /// Read data.
        /// </summary>
        /// <param name="buffer">Buffer.</param>
        /// <param name="offset">Buffer offset.</param>
        /// <param name="count">Buffer length.</param>
        /// <param name="readFully">Indicates whether the whole length is read.</param>
        /// <returns>Bytes read.</returns>
        public int Read(byte[] buffer, int offset, int count, bool readFully)
        {
            if (!readFully)
            {
                return Read(buffer, offset, count);
            }
            else
            {
                // Loops because one Read may return fewer bytes than asked. If Read throws, buffer
                // is left partly filled.
                int savelen = count;
                while (savelen > 0)
                {
                    int len = Read(buffer, offset, savelen);
                    savelen = savelen - len;
                    offset = offset + len;
                }

                return count;
            }
        }

        /// <summary>
        /// Securely connected.
        /// </summary>
        /// <param name="useSecurityLayer">Indicates whether the native security layer is used instead of SslStream.</param>
        /// <param name="sslProtocol">SSL protocol.</param>
        public void StartSecure(bool useSecurityLayer, int sslProtocol)
        {
            if (useSecurityLayer)
            {
                StartSecurityLayer();
            }
            else
            {
                AuthenticateAsClient(sslProtocol);
            }
        }

        private void StartSecurityLayer()
        {
            smtpClient.zdoefjqf.zofyvoay(zexxurir.zgmntffc(9989));

            securityContext = new zexxurin();
            securityContext.zchcceun(IntPtr.Zero, smtpServer.Server, this, smtpClient);
            smtpClient.zdoefjqf.zofyvoay(zexxurir.zgmntffc(10161));
            // useSecurityContext is set only after zchcceup returns, so Read and Write stay
            // unencrypted during that call.
            securityContext.zchcceup();

            smtpClient.zdoefjqf.zofyvoay("STARTTLS success.");
            useSecurityContext = true;
            IsSSL = true;
        }

        private void AuthenticateAsClient(int sslProtocol)
        {
            // An existing SSL connection is left as is, with no second handshake.
            if (IsSSL)
            {
                return;
            }

            // leaveInnerStreamOpen is false, so disposing the SslStream also disposes the
            // NetworkStream and its socket.
            SslStream sslStream = new SslStream(networkStream, false,
                       new RemoteCertificateValidationCallback(ValidateServerCertificate), null);

            IAsyncResult asyncResult;

            // 0 and 240, the value of SslProtocols.Default, use the overload that leaves protocol
            // choice to the platform. Any other value is cast to SslProtocols and passed with
            // revocation checking turned off.
            if (sslProtocol == 0 || sslProtocol == 240)
            {
                asyncResult = sslStream.BeginAuthenticateAsClient(smtpServer.Server, null, null);
            }
            else
            {
                asyncResult = sslStream.BeginAuthenticateAsClient(
                    smtpServer.Server, null, (SslProtocols)sslProtocol, false, null, null);
            }

            WaitForCompletion(asyncResult);

            sslStream.EndAuthenticateAsClient(asyncResult);
            IsSSL = true;
            // Replacing networkStream sends all later WriteToStream and ReadFromStream calls, and
            // so Read, Write and ReadLine, through TLS.
            networkStream = sslStream;
            smtpClient.LastUsedSslProtocol = sslStream.SslProtocol;
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // The client's zfuxahfc decides whether the certificate is accepted; returning false
            // makes EndAuthenticateAsClient throw.
            return smtpClient.zfuxahfc(sender, certificate, chain, sslPolicyErrors);
        }

        private void WaitForCompletion(IAsyncResult asyncResult)
        {
            // Polls the wait handle every 100 ms and calls the client's zfuxahey between polls.
            // The deadline counts from the start of this wait, so a Timeout of 30 allows about 30
            // seconds for one operation.
            DateTime prev = DateTime.Now;
            while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
            {
                if (prev.AddSeconds(smtpClient.Timeout) < DateTime.Now)
                {
                    throw new SocketException(10060);
                }
                smtpClient.zfuxahey();
            }
        }

        public void Close()
        {
            Dispose();
        }

        ~SmtpConnection()
        {
            // The finalizer passes false, so only the disposed flag is set and no other object is
            // touched.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeat calls harmless; Close and Dispose both end here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (networkStream != null)
                    {
                        networkStream.Dispose();
                        networkStream = null;
                    }

                    if (smtpClient != null)
                    {
                        /*
                         * Don't dispose SmtpClient here.
                         * It's the caller's responsibility to dispose SmtpClient.
                         */
                        smtpClient = null;
                    }

                    if (dataWriter != null)
                    {
                        // The writer is detached so it no longer holds the client.
                        dataWriter.Detach();
                        dataWriter = null;
                    }
                    if (securityContext != null)
                    {
                        securityContext.zchcceuw();
                        securityContext = null;
                    }
                }
                disposed = true;
            }
        }
    }
}
