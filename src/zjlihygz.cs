/*
 * Carries an SMTP client's traffic over an already connected socket. Data starts on a
 * NetworkStream, which StartTls can swap for an SslStream, or StartNtlm can wrap in NTLM sealing;
 * zbrvvahl picks which. Every blocking read and write runs as Begin/End and is polled by
 * WaitForCompletion, which enforces the client's Timeout. Replies are split into lines in
 * lineBuffer. Received bytes not yet handed out wait in pendingData, and the next read returns
 * them first. zbrvvaha sends a message body with header removal, dot-stuffing and CRLF fixing, and
 * reports progress through a ProgressTracker.
 */
#pragma warning disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using EASendMail;

internal class zjlihygz : IDisposable
{
    /// <summary>
    /// Reports send progress to the owning SmtpClient as (sent, total) pairs. The total starts at
    /// the caller's size and is corrected through AdjustTotal whenever bytes are added to or
    /// dropped from the body.
    /// </summary>
    private class ProgressTracker
    {
        private int sent = 0;
        private int total;
        private SmtpClient owner;
        public ProgressTracker(SmtpClient client, int size)
        {  
            total = size;
            owner = client;
            // Reports zero progress against the initial size before any byte is sent.
            owner.zfannahn(0, size);
        }

        public void Report(byte[] data, int offset, int count)
        {                
            sent += count;
            // Raises the total to match sent if adjustments fell short, so sent never exceeds
            // total in a report.
            if (sent > total)
                total = sent;

            owner.zfannahg(data, offset, count);
            owner.zfannahn(sent, total);
        }

        public void AdjustTotal(int delta)
        {
            total += delta;
        }

        /// <summary>
        /// After Detach, owner is null and a later Report would throw NullReferenceException, so
        /// callers drop the tracker at the same time.
        /// </summary>
        public void Detach()
        {
            owner = null;
        }
    }

    private SmtpClient client;
    private Stream stream;
    private zjlihyhc ntlmContext;
    private ProgressTracker progress;
    /// <summary>
    /// pendingData holds received bytes not yet returned to a caller; lineBuffer holds bytes read
    /// past the last line zbrvvahi returned.
    /// </summary>
    private zjlihyfh pendingData = new zjlihyfh();
    private zjlihyfh lineBuffer = new zjlihyfh();
    /// <summary>
    /// sealing routes zbrvvagt and zbrvvahc through the NTLM context; secured backs ztjfvdql and is
    /// set by either StartNtlm or StartTls.
    /// </summary>
    private bool disposed , sealing,secured;
    private SmtpServer server;
    
    /// <summary>
    /// The NetworkStream is created owning the socket, so disposing the stream also closes the
    /// socket. Timeout is in seconds and converted to milliseconds for the stream.
    /// </summary>
    private zjlihygz(SmtpClient owner, Socket socket, SmtpServer smtpServer)
    {
        client = owner;
        client.znlutajj.zbhtvugv("Login as Server!");
        stream = new NetworkStream(socket, true);
        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(5547));
        stream.ReadTimeout = owner.Timeout * 1000;
        stream.WriteTimeout = owner.Timeout * 1000;
        server = smtpServer;
    }

    public bool ztjfvdql
    {
        get
        {
            return secured;
        }
        private set
        {
            secured = value;
        }
    }

    public static zjlihygz zbrvvags (SmtpClient owner, Socket socket, SmtpServer smtpServer)
    {
        return new zjlihygz(owner, socket, smtpServer);
    }

    public SmtpServer ztjfvdqm
    {
        get
        {
            return server;
        }
    }
    public Stream ztjfvdqn
    {
        get
        {
            return stream;
        }
    }

    /// <summary>
    /// Once StartNtlm has set sealing, writes are sealed here, while zbrvvagu and zbrvvagv always
    /// write raw. After StartTls, raw writes already go through the SslStream.
    /// </summary>
    public void zbrvvagt(byte[] buffer, int offset, int count)
    {
        if (!sealing)
            WriteRaw(buffer, offset, count);
        else
            WriteSealed(buffer, offset, count);
    }

    public void zbrvvagu(byte[] buffer, int offset, int count)
    {
            WriteRaw(buffer, offset, count);
    }

    public void zbrvvagv(byte[] buffer)
    {
        WriteRaw(buffer, 0, buffer.Length);
    }

    private void WriteRaw(byte[] buffer, int offset, int count)
    {
        IAsyncResult result = stream.BeginWrite(buffer, offset, count, null, null);
        WaitForCompletion(result);
        stream.EndWrite(result);
    }

    public void zbrvvagx(string text)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
        zbrvvagy(data, 0, data.Length);
    }

    public void zbrvvagy(byte[] buffer, int offset, int count)
    {
        zbrvvagt(buffer, offset, count);
    }

    /// <summary>
    /// Collects reply lines until one whose first '-' or space is a space: "250-SIZE 1000" has '-'
    /// at index 3 and continues, while "250 OK" ends the reply. A line containing neither character
    /// ends the loop without being added.
    /// </summary>
    public string[] zbrvvagz()
    {
        List<string> listResponse = new List<string>();

        while (true)
        {
            string response = zbrvvahi().zxrcyopl(SmtpClient.ResponseDecoding);                 
            int eindex = response.IndexOfAny(new char[] { '-', ' ' });
            switch (eindex)
            {
                case -1:
                    return listResponse.ToArray();
                default:                 
                    listResponse.Add(response);                   
                    if (response[eindex] == ' ')
                        return listResponse.ToArray();
                    break;
            }
        }
    }

    public void zbrvvaha(byte[] data, int offset, int count, bool removeHeader)
    {
        // The extra 5 bytes account for the CR LF '.' CR LF terminator appended at the end.
        progress = new ProgressTracker(client, count+5);
        
        bool header = false;
        zjlihyfh bws = (offset == 0) && (count == data.Length)
            ? new zjlihyfh(data) : new zjlihyfh(data, offset, count);
        int i = 0;
        int j;
        byte[] crlfpd = new byte[] { 13, 10, 46, 13, 10 };
        // AppendLine is given a capacity of 8192; the spare bytes beyond that leave room for a
        // dot-stuffed line's extra byte and for the terminator.
        byte[] buf = new byte[8192 + crlfpd.Length + 5];
        int bufLen = 0;
        bool removing = false;

        // Lines starting with this prefix are dropped while removeHeader is set and no line has
        // yet passed zjlihyfh.zxrcyooh.
        zjlihyfh bwRemovedHeader = (zjlihyfh)jlihyhg.zraituxv(5695);

        //Get bare <lf> Positions
        while ((j = bws.zxrcyooy(10, i)) != -1)
        {
            // j now points just past the LF, so each slice keeps its line ending.
            j++;
            zjlihyfh buffer = bws.zxrcyopi(i, (j - i));
            i = j;
            // The first line accepted by zjlihyfh.zxrcyooh sets header, after which no line is
            // removed.
            if (!header && zjlihyfh.zxrcyooh(buffer))
            {
                header = true;
                removing = false;
            }

            if (removing)
            {
                // A line beginning with space or tab that follows a removed line is a folded
                // continuation of it and is dropped too.
                if (buffer[0] == ' ' || buffer[0] == '\t')
                {
                    // Each dropped line is subtracted from the expected total so the reported
                    // progress still matches the bytes actually sent.
                    progress.AdjustTotal(0 - buffer.zbtwujwq); 
                    buffer.zxrcyonk();
                    continue;
                }
            }
            removing = false;

            if (!header && removeHeader
                && zjlihyfh.zxrcyope(bwRemovedHeader, 0, buffer, 0, bwRemovedHeader.zbtwujwq) == 0)
            { 
                progress.AdjustTotal(0 - buffer.zbtwujwq);
                buffer.zxrcyonk();
                removing = true;
                continue;
            }

            bufLen = AppendLine(buf, 8192, bufLen, buffer.zxrcyopj());
        }


        //Get Residual Pos
        if (i < bws.zbtwujwq)
        {
            // The residual is the final part with no LF after it; AppendLine gives it a CRLF.
            zjlihyfh bwRes = bws.zxrcyoph(i);


            // For the residual, the continuation check runs only when the prefix check does not
            // apply.
            if (!header && removeHeader)
            {
                if (zjlihyfh.zxrcyope(bwRemovedHeader, 0, bwRes, 0, bwRemovedHeader.zbtwujwq) == 0)
                {
                    progress.AdjustTotal(0 - bwRes.zbtwujwq);
                    bwRes.zxrcyonk();
                }
            }
            else 
            {
                if (removing)
                {
                    if (bwRes[0] == ' ' || bwRes[0] == '\t')
                    {
                        progress.AdjustTotal(0-bwRes.zbtwujwq);
                        bwRes.zxrcyonk();
                    }
                }
            }

            bufLen = AppendLine(buf, 8192, bufLen, bwRes.zxrcyopj());
        }

        // The terminator is always written after the body, even when the body ends up empty.
        Buffer.BlockCopy(crlfpd, 0, buf, bufLen, crlfpd.Length);
        bufLen += crlfpd.Length;

        // The remaining buffer is reported and the tracker detached before the final write.
        progress.Report(buf, 0, bufLen);
        progress.Detach();
        progress = null;
        zbrvvagt(buf, 0, bufLen);
        client.zfannahf(jlihyhg.zraituxv(5682));
    }

    /// <summary>
    /// Copies one line into buffer at length and returns the new length. When the line does not
    /// fit, the buffer is reported and sent first, and the count restarts at 0.
    /// </summary>
    private int AppendLine(byte[] buffer, int capacity, int length, byte[] line)
    {
        if ((line.Length == 0))
            return length;
        // Example: capacity 8192, length 8190 and a 5-byte line give 2 < 7, so the buffered 8190
        // bytes are flushed first.
        if (capacity - length < (line.Length + 2))
        {
            progress.Report(buffer, 0, length);
            zbrvvagt(buffer, 0, length);
            length = 0;

            // A line longer than the buffer is prepared and sent on its own.
            if (capacity < line.Length + 2)
            {
                // With capacity line.Length+3 the recursive call never flushes, and dot plus line
                // plus CRLF fit exactly.
                byte[] big = new byte[line.Length + 3];
                int n = AppendLine(big, big.Length, 0, line);
                progress.Report(big, 0, n);
                zbrvvagt(big, 0, n);
                return 0;
            }
        }

        // Dot-stuffing: ".x" goes out as "..x", so no body line can look like the lone-dot
        // terminator.
        if (line[0] == '.')
        {
            buffer[length++] = (byte)'.';
            progress.AdjustTotal(1);
        }

        Buffer.BlockCopy(line, 0, buffer, length, line.Length);
        length += line.Length;

        // A line with no LF gets CRLF appended. Bare LF is turned into CRLF: the LF is overwritten
        // with CR and LF appended, so "abc\n" (4 bytes) goes out as "abc\r\n" (5 bytes) and the
        // expected total grows by 1.
        if (buffer[length - 1] == 13)
        {
            // A last line that ends in CR only gets the LF, so no bare CR is sent.
            buffer[length++] = (byte)'\n';
            progress.AdjustTotal(1);
        }
        else if (buffer[length - 1] != 10)
        {
            buffer[length++] = 13;
            buffer[length++] = (byte)'\n';
            progress.AdjustTotal(2);
        }
        else if (length == 1 || buffer[length - 2] != 13)
        {
            buffer[length - 1] = 13;
            buffer[length++] = (byte)'\n';
            progress.AdjustTotal(1);
        }
        return length;
    }

    public int zbrvvahc(byte[] buffer, int offset, int count)
    {
        if (!sealing)
            return ReadRaw(buffer, offset, count);
        else
            return ReadSealed(buffer, offset, count);
    }

    /// <summary>
    /// Raw reads and writes bypass sealing regardless of its state.
    /// </summary>
    internal void zbrvvahd(byte[] buffer, int offset, int count)
    {
        WriteRaw(buffer, offset, count);
    }

    internal int zbrvvahe(byte[] buffer, int offset, int count)
    {
        return ReadRaw(buffer, offset, count);
    }
    
    /// <summary>
    /// May return fewer bytes than count. A read of zero bytes throws SocketException (HostDown),
    /// so callers never receive 0 for a closed connection.
    /// </summary>
    private int ReadRaw(byte[] buffer, int offset, int count)
    {
        int bound;
        IAsyncResult result;
        if (pendingData.zbtwujwq>0)
        {
            bound = pendingData.zbtwujwq < count ? pendingData.zbtwujwq : count;
            Buffer.BlockCopy(pendingData.zbtwujwr, 0, buffer, offset, bound);
            pendingData = pendingData.zxrcyoph(bound);
            return bound;
        }
        result = stream.BeginRead(buffer, offset, count, null, null);
        WaitForCompletion(result);
        bound = stream.EndRead(result);
        if (bound <= 0)
        {
            // Throwing here also keeps the readAll loop in zbrvvahk from spinning on a closed
            // connection.
            throw new System.Net.Sockets.SocketException((int)SocketError.HostDown);
        }

        return bound;
    }

    /// <summary>
    /// Splits the data into chunks of at most znufjiay() bytes and seals and writes each one.
    /// Example: 10000 bytes with a maximum of 4096 go out as 4096, 4096 and 1808 plaintext bytes.
    /// </summary>
    private void WriteSealed(byte[] buffer, int offset, int count)
    {
        int maxChunk = ntlmContext.znufjiay();
        for (; count > 0; offset += maxChunk)
        {
            int size = ((count > maxChunk) ? maxChunk : count);
            byte[] sealedData = ntlmContext.znufjiaz(buffer, offset, size);
            count -= size;
            WriteRaw(sealedData, 0, sealedData.Length);
        }
    }

    /// <summary>
    /// Accumulates raw input until znufjiba yields plaintext. While zclgjyrt is set, the context's
    /// zclgjyru bytes are used instead of a socket read, and znufjiaw is called afterwards. A reset
    /// from znufjiba discards what has been accumulated.
    /// </summary>
    private int ReadSealed(byte[] buffer, int offset, int count)
    {
        int end;
        if (pendingData.zbtwujwq > 0)
        {
            end = pendingData.zbtwujwq < count ? pendingData.zbtwujwq : count;
            Buffer.BlockCopy(pendingData.zbtwujwr, 0, buffer, offset, end);
            pendingData = pendingData.zxrcyoph(end);
             return end; 
        }

       
        MemoryStream memoryStream = new MemoryStream();
        try
        {
            byte[] plain;
            int result;
            while (true)
            {
                if (!ntlmContext.zclgjyrt)
                {
                    byte[] readBuffer = new byte[4096 + 1];
                    int read = ReadRaw(readBuffer, 0, 4096);
                    memoryStream.Write(readBuffer, 0, read);
                }
                else
                {
                    memoryStream.Write(ntlmContext.zclgjyru, 0, ntlmContext.zclgjyru.Length);
                    ntlmContext.znufjiaw();
                }

                bool reset = false;
                plain = ntlmContext.znufjiba(memoryStream.ToArray(), 0, (int)memoryStream.Length, ref reset);
                if (plain != null)
                {
                    end = ((plain.Length <= count) ? plain.Length : count);
                    Buffer.BlockCopy(plain, 0, buffer, offset, end);
                    if (plain.Length > count)
                    {
                        // Plaintext beyond count is kept in pendingData and returned by the next
                        // read.
                        pendingData = new zjlihyfh(plain, end, plain.Length - count);
                    }

                    result = end;
                    break;
                }

                if (reset)
                    memoryStream.SetLength(0L);                

            }
            
            return result;
        }
        finally
        {
            if (memoryStream != null)
                memoryStream.Dispose();
        }
    }

    /// <summary>
    /// Returns the next line including its LF, reading up to 2048 bytes at a time until one
    /// appears; bytes after the LF stay in lineBuffer.
    /// </summary>
    public zjlihyfh zbrvvahi()
    {
        int line;
        while (true)
        {
            line = lineBuffer.zxrcyoow((byte)'\n');
            if (line != -1)
            {
                zjlihyfh tmp =  lineBuffer.zxrcyopi(0, (line + 1));
                lineBuffer = lineBuffer.zxrcyoph(line + 1);
                return tmp;
            }

            byte[] buffer = new byte[2048 + 1];
            
            lineBuffer = zjlihyfh.zxrcyoom(lineBuffer, buffer,  0,zbrvvahc(buffer,0,2048));
        }
    }

    /// <summary>
    /// Combines bytes already pulled into lineBuffer with pendingData, so the next zbrvvahc call
    /// returns them before reading the stream.
    /// </summary>
    public void zbrvvahj()
    {
        if (lineBuffer.zbtwujwq == 0)
            return;
        pendingData = zjlihyfh.zxrcyook(lineBuffer, pendingData);
        lineBuffer.zxrcyonk();
    }

    /// <summary>
    /// With readAll, reads repeat until exactly count bytes have arrived, and count is returned.
    /// </summary>
    public int zbrvvahk(byte[] buffer, int offset, int count, bool readAll)
    {
        if (!readAll)
            return zbrvvahc(buffer, offset, count);
        int remaining = count;
        while (remaining > 0)
        {
            int bufferReceived = zbrvvahc(buffer, offset, remaining);
            remaining -= bufferReceived;
            offset += bufferReceived;
        }
        return count;
    }

    public void zbrvvahl(bool ntlm, int protocols)
    {
        if (ntlm)
        {
            StartNtlm();
        }
        else
        {
            StartTls(protocols);
        }
    }

    /// <summary>
    /// Runs the NTLM exchange through the context, which is given this connection and the client.
    /// Turning sealing on afterwards makes zbrvvagt and zbrvvahc seal and unseal all later traffic.
    /// </summary>
    private void StartNtlm()
    {
        client.znlutajj.zbhtvugv("Starting NTLM...");
        ntlmContext = new zjlihyhc();
        ntlmContext.znufjias(IntPtr.Zero, server.Server, this, client);         
        client.znlutajj.zbhtvugv("NTLM Authentication Succeeded!");
        ntlmContext.znufjiau();
        client.znlutajj.zbhtvugv("Securing Connechtion...");
        sealing = true;
        ztjfvdql = true;
    }


    /// <summary>
    /// Does nothing when already secured, whether by TLS or NTLM. A protocols value of 0 or Default
    /// uses the overload without explicit protocols; otherwise the int is cast to SslProtocols and
    /// revocation checking is off. Replacing stream makes every later raw read and write pass
    /// through TLS.
    /// </summary>
    private void StartTls(int protocols)
    {
        if (ztjfvdql)
            return;

        var sslStream = new SslStream(stream, false, ValidateCertificate);

        IAsyncResult result;

        if (protocols == 0 || protocols == (int)SslProtocols.Default)
            result = sslStream.BeginAuthenticateAsClient(server.Server, null, null);
        else
            result = sslStream.BeginAuthenticateAsClient(server.Server, null, (SslProtocols)protocols, false, null, null);
        WaitForCompletion(result); 

        sslStream.EndAuthenticateAsClient(result);

        stream = sslStream;            
        client.LastUsedSslProtocol = sslStream.SslProtocol;
        ztjfvdql = true;
    }

    /// <summary>
    /// Certificate acceptance is decided by the client's zfannahm.
    /// </summary>
    private bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        return client.zfannahm(sender, certificate, chain, errors);
    }

    /// <summary>
    /// Polls the handle every 100 ms, calling client.zfannahi between polls. With Timeout 30 it
    /// throws SocketException (TimedOut) once 30 seconds have passed without completion.
    /// </summary>
    private void WaitForCompletion(IAsyncResult result)
    {
        DateTime start = DateTime.Now;
        while (!result.AsyncWaitHandle.WaitOne(100, false))
        {
            if (start.AddSeconds(client.Timeout) < DateTime.Now)
                throw new System.Net.Sockets.SocketException((int)SocketError.TimedOut);
            client.zfannahi();
        }
    }


    public void zbrvvahq()
    {
        Dispose();
    }

    /// <summary>
    /// The finalizer passes false, so it only marks the object disposed and touches no managed
    /// fields.
    /// </summary>
    ~zjlihygz()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A second call returns at once. Disposing stream also closes the socket, because the
    /// NetworkStream owns it and the SslStream does not leave it open. The progress tracker is
    /// detached so no further reports reach the client.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
            return;

        if (disposing)
        {

            if (stream != null)
            {
                this.stream.Dispose();
                this.stream = null;
            }

            if(client!=null)
            {
                this.client = null;
            }

            if (progress != null)
            {
                progress.Detach();
                this.progress = null;
            }

            if (ntlmContext!=null)
            {
                ntlmContext.znufjibb();
                this.ntlmContext = null;
            }
        }

        disposed = true;
    }
}
