/*
 * Carries an SMTP session over a socket by wrapping it in a NetworkStream that owns the socket; it
 * can later switch to an SslStream that replaces that stream, or to a native TLS channel that
 * encrypts writes and decrypts reads on top of the raw stream. WriteRaw and ReadRaw start each
 * transfer asynchronously and poll it through WaitForCompletion, which enforces the client's
 * timeout. Bytes already received but not yet consumed wait in pendingData and are returned before
 * the stream is read again. The line reader keeps its own lineBuffer, and zfvtmgod hands its
 * leftovers back to pendingData. zfvtmgnu streams a message with dot-stuffing, CRLF repair,
 * optional Bcc removal and progress reports.
 */
#pragma warning disable CS3021
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Threading;
using System.Security;
using System.Security.Authentication;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using EASendMail;

internal class zpjohfkk : IDisposable
{
	private SmtpClient client;
	/// <summary>
	/// Starts as the NetworkStream; StartSslStream replaces it with the SslStream, so raw reads and
	/// writes after that pass through TLS.
	/// </summary>
	private Stream stream;
	private zpjohfkn nativeChannel;
	/// <summary>
	/// Set only after the native handshake finishes, so handshake traffic sent through zfvtmgnn
	/// during zgcswkep is not encrypted.
	/// </summary>
	private bool useNativeChannel;
	private bool secured;
	private SmtpServer server;
	private ProgressTracker progress;
	private bool disposed;
	/// <summary>
	/// Received bytes not yet handed to a caller; both ReadRaw and ReadDecrypted return these
	/// before reading the stream.
	/// </summary>
	private zpjohfit pendingData = new zpjohfit();
	/// <summary>
	/// Bytes read by the line reader that do not yet end in a line feed.
	/// </summary>
	private zpjohfit lineBuffer = new zpjohfit();

	private zpjohfkk(SmtpClient smtpClient, Socket socket, SmtpServer smtpServer)
	{
		client = smtpClient;
		client.zsxtansv.zysiblvw("Create SmtpStream.");
		// Passing true makes the NetworkStream own the socket, so disposing the stream also closes
		// the socket.
		stream = new NetworkStream(socket, true);
		client.zsxtansv.zysiblvw("Set stream timeout");
		// Timeout is in seconds, while stream timeouts are in milliseconds; for example, 30
		// becomes 30000.
		stream.WriteTimeout = smtpClient.Timeout * 1000;
		stream.ReadTimeout = smtpClient.Timeout * 1000;
		server = smtpServer;
	}

	public bool ztjnkloq {
		get { return secured; }
		private set{ secured = value; }
	}

	public static zpjohfkk zfvtmgnm(SmtpClient smtpClient, Socket socket, SmtpServer smtpServer)
	{
		return new zpjohfkk(smtpClient, socket, smtpServer);
	}
	
	public SmtpServer ztjnklor
	{
		get{ return server; }
	}

	public Stream ztjnklos
	{
		get{ return stream; }
	}
	
	// v bytes push
	public void zfvtmgnn(byte[] buffer, int offset, int count)
	{
		// Encrypts through the native channel when it is active; otherwise writes to the current
		// stream, which may already be the SslStream.
		if (useNativeChannel){
			WriteEncrypted(buffer, offset, count);
		}else{
			WriteRaw(buffer, offset, count);
		}
	}
	
	/// <summary>
	/// Always bypasses the native channel and writes the bytes as given to the current stream.
	/// </summary>
	public void zfvtmgno(byte[] buffer, int offset, int count)
	{
		WriteRaw(buffer, offset, count);
	}
	
	public void zfvtmgnp(byte[] buffer)
	{
		WriteRaw(buffer, 0, buffer.Length);
	}

	private void WriteRaw(byte[] buffer, int offset, int count)
	{
		IAsyncResult result = stream.BeginWrite(buffer, offset, count, null, null);

		WaitForCompletion(result);

		stream.EndWrite(result);
	}

    public void zfvtmgnr(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        zfvtmgns(bytes, 0, bytes.Length);
    }
	
	public void zfvtmgns(byte[] buffer, int offset, int count)
	{
		zfvtmgnn(buffer, offset, count);
	}
	
	public string[] zfvtmgnt()
	{
		List<string> lines = new List<string>();
		while (true){
			// Each line keeps its trailing line feed and is decoded with
			// SmtpClient.ResponseDecoding.
			string line = zfvtmgoc().zullawai(SmtpClient.ResponseDecoding);
			
			// The first dash or space in the line decides whether the reply goes on: "250-SIZE"
			// continues to the next line, while "250 OK" ends the reply.
			int separator = line.IndexOfAny("- ".ToCharArray());
			
			lines.Add(line);

			// A line with neither separator, such as "250", is taken as the last line of the
			// reply.
			if (separator == -1){
				return lines.ToArray();
			}
			
			if ( line[separator] != ' '){
				continue;	// - is followed next line.
			}
			
			return lines.ToArray();
		}		
	}
    // completely sending to server
    public void zfvtmgnu(byte[] data, int offset, int count, bool removeBcc)
    {
        // The extra 5 bytes account for the CR LF . CR LF terminator; the total is later raised
        // for inserted bytes and lowered for removed Bcc lines.
        progress = new ProgressTracker(client, count + 5);

        bool inBody = false;

        // Wraps the whole array directly when the range covers all of it; otherwise wraps only the
        // requested slice.
        zpjohfit message = offset == 0 && count == data.Length ?
            new zpjohfit(data) : new zpjohfit(data, offset, count);
        
        int lineStart = 0;
        int lineEnd = 0;
		zpjohfit line;
        bool inBccHeader = false;
        zpjohfit bccPrefix = (zpjohfit)"Bcc:";

        // The terminator is CR LF . CR LF, the SMTP end-of-data marker.
        byte[] terminator = new byte[] { 0x0D, 0x0A, 0x2E, 0x0D, 0x0A };

        // The 8192-byte working area leaves room for the terminator past capacity. AppendLine
        // keeps used at or below 8192 even after a stuffed dot and an added CR, so the 5-byte copy
        // always fits.
        byte[] buffer = new byte[8192 + terminator.Length + 5];
        int used = 0;

		while (true){
	        // When no line feed remains, the bytes from lineStart on form a final unterminated
	        // line, and the message is finished.
	        if ((lineEnd = message.zullavzv(0x0A, lineStart)) == -1){
    	        if (lineStart < message.zifvxlbs){
					line = message.zullawae(lineStart);
    	            if (!inBody && removeBcc)
    	            {
    	                if (zpjohfit.zullawab(bccPrefix, 0, line, 0, bccPrefix.zifvxlbs) == 0)
    	                {
    	                    // get real message length and update message header
    	                    progress.AdjustTotal(-line.zifvxlbs);
    	                    line.zullavyh();
    	                }
    	            }
    	            else if (inBccHeader)
    	            {
    	                if (line[0] == 0x20 || line[0] == 0x09)
    	                {
    	                    // folded line of a removed Bcc header
    	                    progress.AdjustTotal(-line.zifvxlbs);
    	                    line.zullavyh();
    	                }
    	            }

    	            // AppendLine returns used unchanged for a zero-length line, so a removed line
    	            // adds nothing.
    	            used = AppendLine(buffer, 8192, used, line.zullawag());
    	        }

    	        // append the end-of-data marker
    	        Buffer.BlockCopy(terminator, 0, buffer, used, terminator.Length);
    	        used += terminator.Length;

    	        progress.Report(buffer, 0, used);
	            progress.Cancel();
  		        progress = null;

    	        // The tail goes through zfvtmgnn so it is encrypted when the native channel is
    	        // active.
    	        zfvtmgnn(buffer, 0, used);

    	        // flush last cmd
    	        client.zohjqjdy(".\r\n");
    	        break; // we have finished
        	}

			// Advances lineEnd past the line feed so the line includes it and the next line starts
			// right after it.
			lineEnd++;
			line = message.zullawaf(lineStart, lineEnd - lineStart);
			lineStart = lineEnd;

            if (!inBody)
            {
                // Once zullavze returns true for a line, every later line is body and is never
                // checked for Bcc.
                if (zpjohfit.zullavze(line))
                {
                    inBody = true;
                    inBccHeader = false;
                }
            }

            if (inBccHeader)
            {
                // A header line that starts with a space or tab continues the previous header, so
                // it is dropped together with the Bcc line above it.
                if (line[0] == 0x20 || line[0] == 0x09)
                {
                    progress.AdjustTotal(-line.zifvxlbs);
                    line.zullavyh();
                    continue; // folded line of a removed Bcc header
                }
            }

			// Any line that is not a continuation ends the Bcc header, even when a Bcc header was
			// not being removed.
			inBccHeader = false;
			
            if (!inBody && removeBcc)
            {
                // The first four bytes are compared with "Bcc:"; a match removes the line and
                // marks later folded lines for removal.
                if (zpjohfit.zullawab(bccPrefix, 0, line, 0, bccPrefix.zifvxlbs) == 0)
                {
                    progress.AdjustTotal(-line.zifvxlbs);
                    line.zullavyh();
                    inBccHeader = true;
                    continue;
                }
            }

            used = AppendLine(buffer, 8192, used, line.zullawag());
        }
    }

    private int AppendLine(byte[] buffer, int capacity, int used, byte[] line)
    {
        // An empty line adds nothing, and the buffer is not flushed.
        if (line.Length == 0) return used;

        // Keeps two spare bytes, one for a stuffed leading dot and one for a CR inserted before a
        // bare LF.
        if (capacity - used < line.Length + 2)
        {
            progress.Report(buffer, 0, used);
            zfvtmgnn(buffer, 0, used);
            used = 0;

            // A line longer than the buffer is prepared and sent on its own.
            if (capacity < line.Length + 2)
            {
                // Sized at length plus 3, so the recursive call always passes the fit check and
                // can still add the dot and the CR. Returning 0 leaves the shared buffer empty
                // after the flush.
                byte[] big = new byte[line.Length + 3];
                int n = AppendLine(big, big.Length, 0, line);
                progress.Report(big, 0, n);
                zfvtmgnn(big, 0, n);
                return 0;
            }
        }

        // A line that starts with a dot gets a second dot so the server does not read it as
        // end-of-data.
        if (line[0] == 0x2E)
        {
            buffer[used++] = 0x2E;
            progress.AdjustTotal(1);
        }

        Buffer.BlockCopy(line, 0, buffer, used, line.Length);
        used += line.Length;

        // Only the final unterminated line ends without a line feed, and it is left as it is.
        if (buffer[used - 1] != 0x0A)
        {
            return used;
        }

        // Changes a bare LF into CR LF; for example, "abc\n" becomes "abc\r\n". The check on used
        // == 1 covers a buffer that holds only the line feed.
        if (used == 1 || buffer[used - 2] != 0x0D)
        {
            // this is single lf, we should fix it crlf
            buffer[used - 1] = 0x0D;
            buffer[used++] = 0x0A;
            progress.AdjustTotal(1);
        }

        return used;
    }
	
	// v bytes read
	public int zfvtmgnw(byte[] buffer, int offset, int count)
	{
		// Decrypts through the native channel when it is active; otherwise reads the current
		// stream.
		if (useNativeChannel){
			return ReadDecrypted(buffer, offset, count);	
		}else{
			return ReadRaw(buffer, offset, count);	
		}
	}

	// core
	internal void zfvtmgnx(byte[] buffer, int offset, int count)
	{
		WriteRaw(buffer, offset, count);
	}

	// core
	internal int zfvtmgny(byte[] buffer, int offset, int count)
	{
		return ReadRaw(buffer, offset, count);
	}
	
	private int ReadRaw(byte[] buffer, int offset, int count)
	{
		if (pendingData.zifvxlbs > 0){
			// Returns at most count queued bytes and keeps the rest queued, without touching the
			// stream.
			int taken = (pendingData.zifvxlbs < count ? pendingData.zifvxlbs : count );
			Buffer.BlockCopy(pendingData.zifvxlbt, 0, buffer, offset, taken);
			pendingData = pendingData.zullawae(taken);
			return taken;
		}

		IAsyncResult result = stream.BeginRead(buffer, offset, count, null, null);
              
		WaitForCompletion(result);

        int read = stream.EndRead(result);
		// A completed read of zero bytes means the peer closed the connection, and that is raised
		// as HostDown.
		if (read <= 0) {
			throw new SocketException((int)SocketError.HostDown);
		}
		
		return read;
	}
	
	private void WriteEncrypted(byte[] buffer, int offset, int count)
	{
		// Splits the data into pieces no larger than the channel's chunk size; for example, 40000
		// bytes with a size of 16384 go out as 16384, 16384 and 7232.
		int chunkSize = nativeChannel.zgcswket();

        for (int remaining = count; remaining > 0; remaining -= chunkSize) {
            chunkSize = remaining > chunkSize ? chunkSize : remaining;
            byte[] encrypted; 

            encrypted = nativeChannel.zgcswkeu(buffer, offset, chunkSize);

            WriteRaw(encrypted, 0, encrypted.Length);

            offset += chunkSize;
        }
	}

	private int ReadDecrypted(byte[] buffer, int offset, int count){
        if (pendingData.zifvxlbs > 0)
        {
            int taken = (pendingData.zifvxlbs < count ? pendingData.zifvxlbs : count);
            Buffer.BlockCopy(pendingData.zifvxlbt, 0, buffer, offset, taken);
            pendingData = pendingData.zullawae(taken);
            return taken;
        }

        // Collects raw bytes across loop passes until the channel can produce decrypted data.
        using (MemoryStream received = new MemoryStream())
        {
            while (true)
            {
                int read;
                byte[] chunk = null;
                // Uses bytes already held by the channel when zwcjwfpk is set, and calls zgcswker
                // after copying them; otherwise reads up to 4096 new bytes from the socket.
                if (!nativeChannel.zwcjwfpk)
                {
                    chunk = new byte[4097];
                    read = ReadRaw(chunk, 0, 4096);
                    received.Write(chunk, 0, read);
                }
                else
                {
                    received.Write(nativeChannel.zwcjwfpl, 0, nativeChannel.zwcjwfpl.Length);
                    nativeChannel.zgcswker();
                }

                bool consumed = false;

                byte[] decrypted = nativeChannel.zgcswkev(received.ToArray(), 0, (int) received.Length, ref consumed);

                if (decrypted != null)
                {
                    int copied = (decrypted.Length > count ? count : decrypted.Length);
                    Buffer.BlockCopy(decrypted, 0, buffer, offset, copied);
                    // Any excess is queued; for example, with 5000 decrypted bytes and count 2048,
                    // 2048 are copied and 2952 go to pendingData. The queue was empty on entry, so
                    // replacing it loses nothing.
                    if (decrypted.Length > count)
                    {
                        pendingData = new zpjohfit(decrypted, copied, decrypted.Length - count);
                    }

                    return copied;
                }
                else if (consumed)
                {
                    // When the input was used up without producing data, the accumulated bytes are
                    // dropped; otherwise they are kept so the next pass can append more to them.
                    received.SetLength(0);
                }
            }
        }
	}

	// read a line
	public zpjohfit zfvtmgoc()
	{
		while (true){
			int index = lineBuffer.zullavzt(0x0A);
			
			// The returned line includes its line feed, and only the bytes after it stay buffered.
			if (index != -1){
				zpjohfit line = lineBuffer.zullawaf(0, index + 1);
				lineBuffer = lineBuffer.zullawae(index + 1);
				return line;
			}
			
			byte[] chunk = new byte[2049];
			// Reads through zfvtmgnw, so the line reader sees decrypted data when the native
			// channel is active.
			index = zfvtmgnw(chunk, 0, 2048);
			lineBuffer = zpjohfit.zullavzj(lineBuffer, chunk, 0, index);
		}
	}
	
	public void zfvtmgod()
	{
		if (lineBuffer.zifvxlbs == 0) return;
		
		// Moves bytes that the line reader has not consumed into pendingData, so the next
		// byte-level read returns them before anything new from the stream.
		pendingData = zpjohfit.zullavzh(lineBuffer, pendingData);
		lineBuffer.zullavyh();
	}

    public int zfvtmgoe(byte[] buffer, int offset, int count, bool readAll)
    {
        if (!readAll)
            return zfvtmgnw(buffer, offset, count);

        int remaining = count;

        // Every ReadRaw call either returns at least one byte or throws, so this loop advances
        // until exactly count bytes are filled.
        while (remaining > 0)
        {
            int read = zfvtmgnw(buffer, offset, remaining);
            remaining -= read;
            offset += read;
        }

        return count;
    }
	
	public void zfvtmgof(bool useNative, int protocols)
    {
        if (useNative){
            StartNativeSsl();
        }else{
            StartSslStream(protocols);
        }
    }
    
    // doing native ssl handshake with server
	private void StartNativeSsl()
	{
		client.zsxtansv.zysiblvw("Upgrade to native SSL/TLS connection V2.");
		
		nativeChannel = new zpjohfkn();
		nativeChannel.zgcswken(IntPtr.Zero, server.Server, this, client);
		client.zsxtansv.zysiblvw("Start to client handshake.");
		nativeChannel.zgcswkep();
		client.zsxtansv.zysiblvw("SSL/TLS connection is established.");
		useNativeChannel = true;
		ztjnkloq = true;
	}
	
	// upgrade tcp connection to ssl stream connection by dotnet ssl stream
   	private void StartSslStream(int protocols)
   	{
   		// An already secured connection is not wrapped a second time.
   		if (ztjnkloq) return;

		// Passing false means disposing the SslStream also disposes the underlying NetworkStream
		// and its socket.
		SslStream sslStream = new SslStream(stream, false, ValidateServerCertificate, null);

        IAsyncResult result;

		// 0 and 0xF0 leave the protocol choice to the framework
        if (protocols == 0 || protocols == 0xF0)
        {
            result = sslStream.BeginAuthenticateAsClient(server.Server, null, null);
        }
        else
        {
            // Any other value is cast straight to SslProtocols flags and passed as the allowed
            // protocol set.
            SslProtocols sslVersion = (SslProtocols)protocols;
            result = sslStream.BeginAuthenticateAsClient(server.Server, null, sslVersion, false, null, null);
        }
		
		WaitForCompletion(result);
				
		sslStream.EndAuthenticateAsClient(result);
					
		// The SslStream takes over only after the handshake succeeds; if EndAuthenticateAsClient
		// throws, the plain stream is kept.
		stream = sslStream;

        client.LastUsedSslProtocol = sslStream.SslProtocol;

		ztjnkloq = true;
	}

	private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
	{
		// The certificate decision is left to the client's zohjqjef callback.
		return client.zohjqjef(sender, certificate, chain, errors);
	}
	
	private void WaitForCompletion(IAsyncResult result)
	{
		DateTime started = DateTime.Now;
        // Polls every 100 ms and calls client.zohjqjeb on each pass; with a Timeout of 30, about
        // 300 polls pass before TimedOut is thrown.
        while (result.AsyncWaitHandle.WaitOne(100, false) == false)
        {
			if (started.AddSeconds(client.Timeout) < DateTime.Now){
				throw new SocketException((int)SocketError.TimedOut);
			}
			
        	client.zohjqjeb();
        }
    }
    
    // call Dispose
    public void zfvtmgok()
    {
		Dispose();
    }

    ~zpjohfkk()
    {
        Dispose(false);
    }
    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// When called from the finalizer, disposing is false and only the flag is set; the managed
    /// members are released only on an explicit Dispose.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
        	if (stream != null){
        		// Disposing the stream also closes the socket, whether it is the NetworkStream or
        		// the SslStream wrapping it.
        		stream.Dispose();
            	stream = null;
            }
        	
        	if (client != null){
        		client = null;
        	}
        	
        	if (progress != null){
        		progress.Cancel();
        		progress = null;
        	}
        	
        	if (nativeChannel != null){
        		nativeChannel.zgcswkew();
        		nativeChannel = null;
        	}
        }

        // Note disposing has been done.
        disposed = true;
    }

    /// <summary>
    /// Counts bytes sent for one message and passes each sent chunk and the running totals to the
    /// client.
    /// </summary>
    private class ProgressTracker
    {
        private int transferred = 0; // bytes transfered
        private int total; // total bytes
        private SmtpClient owner;
        
        public ProgressTracker(SmtpClient smtpClient, int totalBytes){
        	total = totalBytes;
        	owner = smtpClient;
        	// Reports zero progress against the starting total as soon as the tracker is created.
        	owner.zohjqjeg(0, totalBytes);
        }
        
        // total bytes transfered, push last chunk
        public void Report(byte[] buffer, int offset, int count)
        {
            transferred += count;

            if (transferred > total)
            {
                // keep the total at least as large as what has been sent
                total = transferred;
            }

            owner.zohjqjdz(buffer, offset, count);
            
            // Reports the running total and the current expected size after every chunk.
            owner.zohjqjeg(transferred, total);
        }
        
        // adjust total length
        public void AdjustTotal(int delta)
        {
            total += delta;
        }
        
        // cancel transfer
        public void Cancel()
        {
        	// After Cancel, Report must not be called again, because owner is null.
        	owner = null;
        }
    }
}
