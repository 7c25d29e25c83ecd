/*
 * Wraps a connected socket as the SMTP transport. Bytes travel over the plain stream, over an
 * SslStream that replaces it, or through a separate secure-channel object that encrypts and
 * decrypts in chunks. Reads pass through pendingData first, so leftover decrypted or pushed-back
 * bytes are returned before the socket is touched, and ReadLine builds on Read to split replies at
 * LF. SendMessageData fixes line endings, dot-stuffs and can strip header lines before writing the
 * message with its terminator, reporting progress through ProgressTracker. Each blocking call uses
 * the Begin/End pattern polled by WaitForCompletion, so the client timeout applies.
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

class SmtpSocketConnection: IDisposable
{
	private SmtpClient client;
	private Stream stream; 
	/// <summary>
	/// Set only by StartSecureChannel; once useSecureChannel is true, Write and Read route through
	/// it.
	/// </summary>
	private zkquxush secureChannel;
	private bool useSecureChannel;
	/// <summary>
	/// Set after either secure switch; StartSslStream returns early when it is already true.
	/// </summary>
	private bool isSecure;
	private SmtpServer server;
	/// <summary>
	/// Exists only during SendMessageData; AppendLine reports through it.
	/// </summary>
	private ProgressTracker progress;
	private bool disposed = false;

    /// <summary>
    /// Bytes received but not yet handed out; both read paths drain it before reading the socket,
    /// and UnreadLineBuffer pushes line data back into it.
    /// </summary>
    private zkquxuqm pendingData = new zkquxuqm();
    /// <summary>
    /// Holds received bytes after the last LF that ReadLine returned.
    /// </summary>
    private zkquxuqm lineBuffer = new zkquxuqm();

	private SmtpSocketConnection(SmtpClient smtpClient, Socket socket, SmtpServer smtpServer)
	{
		client = smtpClient;
	    client.zcqnlhhv.zshqqdvz(kquxusl.zteftmvp(25610));
		// The second argument makes the NetworkStream own the socket, so disposing the stream
		// closes the socket too.
		stream = new NetworkStream(socket, true);
	    client.zcqnlhhv.zshqqdvz(kquxusl.zteftmvp(25622));
		
		// Timeout is in seconds and is converted to milliseconds here; WaitForCompletion uses the
		// same value in seconds for the async calls.
		stream.WriteTimeout = smtpClient.Timeout * 1000;
		stream.ReadTimeout = smtpClient.Timeout * 1000;
		server = smtpServer;
	}
	
	public bool IsSecure
	{
		get { return isSecure;}
		private set { isSecure = value; }
	}
	
	public static SmtpSocketConnection Create(SmtpClient smtpClient, Socket socket, SmtpServer smtpServer)
	{
		return new SmtpSocketConnection(smtpClient, socket, smtpServer);
	}
	
	public SmtpServer Server
	{
		get { return server; }
	}
	
	public Stream BaseStream
	{
		get { return stream;}
	}
	
	/// <summary>
	/// The branch depends only on useSecureChannel; after StartSslStream the stream field is itself
	/// the SslStream, so the plain branch is then encrypted by it.
	/// </summary>
	public void Write(byte[] buffer, int offset, int count) 
	{
		if (useSecureChannel)
			WriteEncrypted(buffer, offset, count);
		else			
			WriteToStream(buffer, offset, count);
	}

	/// <summary>
	/// Skips the secure-channel encryption, though if stream was replaced by an SslStream the bytes
	/// still pass through it.
	/// </summary>
	public void WriteUnencrypted(byte[] buffer, int offset, int count)
	{
		WriteToStream(buffer, offset, count);
	}

	public void WriteUnencrypted(byte[] buffer)
	{
		WriteToStream(buffer, 0, buffer.Length);
	}


	private void WriteToStream(byte[] buffer, int offset, int count)
	{
		IAsyncResult result = stream.BeginWrite(buffer, offset, count, null, null);
        
        this.WaitForCompletion(result);
        this.stream.EndWrite(result);
	}

	public void WriteString(string text)
	{
		byte[] data = Encoding.UTF8.GetBytes(text);
		SendBytes(data, 0, data.Length);
	}


	public void SendBytes(byte[] buffer, int offset, int count)
	{
		Write(buffer, offset, count);
	}

	/// <summary>
	/// Collects reply lines until a line contains none of the looked-up characters or the first one
	/// found is a space; any other first match means more lines follow.
	/// </summary>
	public string[] ReadResponse()
	{
		List<string> lines = new List<string>();
		
		int index;		
		while(true)
		{
			string line = ReadLine().zmiaampl(SmtpClient.ResponseDecoding);
			index = line.IndexOfAny(kquxusl.zteftmvp(25672).ToCharArray());
			
			lines.Add(line);
			
			if (index == -1) break;
			
			if (line[index] != ' ') continue;	
			
			break;
		}
		
		return lines.ToArray();
	}

	public void SendMessageData(byte[] data, int offset, int count, bool removeHeader)
	{
		// The expected total starts at count plus the 5 terminator bytes and is corrected through
		// AdjustTotal as lines are dropped or bytes added.
		progress = new ProgressTracker(client, count + 5);

		int lineStart;
		int lineEnd;
		bool inBody = false;
		bool skipFolded = false;

		zkquxuqm source = (offset == 0 && count == data.Length) ? new zkquxuqm(data) : new zkquxuqm(data, offset, count);
		byte[] terminator = new byte[] { 0x0D, 0x0A, 0x2E, 0x0D, 0x0A };
		// Data is batched up to 8192 bytes; the extra bytes hold the terminator and the stuffed
		// dot or CR LF that a line can add past that limit.
		byte[] buffer = new byte[8192 + terminator.Length + 5];
		zkquxuqm headerPrefix = (zkquxuqm) kquxusl.zteftmvp(25682);
		int position = 0;

		lineStart = 0;
		// Each pass takes one line including its LF; lineStart moves past it, so a final piece
		// with no LF is left for the block after the loop.
		while ((lineEnd = source.zmiaamoy(0x0a, lineStart)) != -1)
		{
			lineEnd++;
					
			zkquxuqm line = source.zmiaampi(lineStart, lineEnd - lineStart);
			lineStart = lineEnd;
						
			if (!inBody)
			{
				// Once this check on a line returns true, header removal stops for the rest of the
				// data.
				if (zkquxuqm.zmiaamoh(line))
				{
					inBody = true;
					skipFolded = false;
				}
			}
			
			// A line starting with space or tab right after a removed header is its folded
			// continuation, so it is dropped too and its length taken off the total.
			if (skipFolded)
			{
				if (line[0] == 0x20 || line[0] == 0x09)
				{						
					progress.AdjustTotal(-line.zanodvig);							
					line.zmiaamnk();
					continue;
				}
			}

			skipFolded = false;

			// With removeHeader, header lines starting with headerPrefix are dropped and
			// skipFolded is set so their continuation lines go as well.
			if (!inBody && removeHeader)
			{
				if (zkquxuqm.zmiaampe(headerPrefix, 0, line, 0, headerPrefix.zanodvig) == 0)
				{	
					progress.AdjustTotal(-line.zanodvig);
					line.zmiaamnk();
					skipFolded = true;
					continue;	
				}
			}
			
			position = this.AppendLine(buffer, 8192, position, line.zmiaampj());
		}
		
		// A trailing piece with no LF gets the same header and folding checks; AppendLine then
		// adds CR LF to it.
		if (lineStart < source.zanodvig)
		{
			zkquxuqm rest = source.zmiaamph(lineStart);
			
			if (!inBody && removeHeader)
			{
				if (zkquxuqm.zmiaampe(headerPrefix, 0, rest, 0, headerPrefix.zanodvig) == 0)
				{
					progress.AdjustTotal(-rest.zanodvig);
					rest.zmiaamnk();
				}
			}
			else if (skipFolded)
			{
				if ((rest[0] == 0x20) || (rest[0] == 0x09))
				{
						progress.AdjustTotal(-rest.zanodvig);
						rest.zmiaamnk();
				}
			}
			
			position = AppendLine(buffer, 8192, position, rest.zmiaampj());
	    }
						
		// CR LF . CR LF ends the DATA phase.
		Buffer.BlockCopy(terminator, 0, buffer, position, terminator.Length);
        position = position + terminator.Length;

		// The final batch is reported and the tracker released before the write, since no further
		// AppendLine call follows.
		progress.ReportSent(buffer, 0, position);
		progress.Release();
		progress = null;
                    
        Write(buffer, 0, position);
        client.zgspheed(kquxusl.zteftmvp(6859));
	}
	
	/// <summary>
	/// Copies one line into buffer at position and returns the new position. When the line plus CR
	/// LF would not fit, the buffered bytes are sent first. A line that alone exceeds capacity goes
	/// into its own buffer of line.Length + 3 bytes, enough for a stuffed dot plus CR LF, and is
	/// sent at once, returning 0.
	/// </summary>
	private int AppendLine(byte[] buffer, int capacity, int position, byte[] line)
	{
		if(line.Length == 0)
		{
			return position;
		} 
		
		if(capacity - position < line.Length + 2)
		{
			this.progress.ReportSent(buffer, 0, position);
			this.Write(buffer, 0, position);
			position = 0;

			// A line longer than the buffer is prepared and sent on its own.
			if(capacity < line.Length + 2)
			{
				byte[] big = new byte[line.Length + 3];
				int n = this.AppendLine(big, big.Length, 0, line);
				this.progress.ReportSent(big, 0, n);
				this.Write(big, 0, n);
				return 0;
			}
		} 
				
		// Dot-stuffing: a line starting with a dot gets a second one, so .x becomes ..x and the
		// total grows by 1.
		if(line[0] == 0x2E) 
		{
			buffer[position++] = 0x2E;
			progress.AdjustTotal(1);
		} 
	
		Buffer.BlockCopy(line, 0, buffer, position, line.Length);
		position += line.Length;				
				
		// A line with no LF gets CR LF appended. A line ending in a bare LF has that LF
		// overwritten with CR and a new LF appended, so "abc\n" becomes "abc\r\n".
		if(buffer[position - 1] == 0x0D)
		{
			// A last line that ends in CR only gets the LF, so no bare CR is sent.
			buffer[position++] = 0x0A;
			progress.AdjustTotal(1);
		}
		else if(buffer[position - 1] != 0x0A)
		{
			buffer[position++] = 0x0D;
			buffer[position++] = 0x0A;
			progress.AdjustTotal(2);
		}
		else if(position == 1 || buffer[position - 2] != 0x0D)
		{
			buffer[position - 1] = 0x0D;
			buffer[position++] = 0x0A;
			progress.AdjustTotal(1);
		}
		
		return position;
		
	}
	

	public int Read(byte[] buffer, int offset, int count)
	{
		return useSecureChannel ? ReadDecrypted(buffer, offset, count) : ReadFromStream(buffer, offset, count);
	}


    /// <summary>
    /// Internal hooks that reach the stream directly, skipping the secure-channel path.
    /// </summary>
    internal void HandshakeWrite(byte[] buffer, int offset, int count)
    {
	    WriteToStream(buffer, offset, count);
    }

    internal int HandshakeRead(byte[] buffer, int offset, int count)
    {
        return ReadFromStream(buffer, offset, count);
    }

    /// <summary>
    /// Serves pendingData first, returning at most count bytes from it without reading the socket.
    /// A zero-byte read means the peer closed and is raised as SocketException HostDown, so callers
    /// never get 0 from here.
    /// </summary>
    private int ReadFromStream(byte[] buffer, int offset, int count)
    {		
	    if (pendingData.zanodvig > 0)
	    {
		    int length = pendingData.zanodvig < count ? pendingData.zanodvig : count;
		    Buffer.BlockCopy(pendingData.zanodvih, 0, buffer, offset, length);
		    pendingData = pendingData.zmiaamph(length);
		    return length;
	    } 
    	
	    IAsyncResult result = stream.BeginRead(buffer, offset, count, null, null);
	    this.WaitForCompletion(result);	
	    int read = stream.EndRead(result);
    	
	    if (read <= 0) 
	    {
		    throw new SocketException((int)SocketError.HostDown);
	    }
	    return read; 
    }

    /// <summary>
    /// Splits the data into pieces no larger than the size the secure channel reports, encrypting
    /// and writing each; 40000 bytes with a 16384 limit go out as 16384, 16384 and 7232.
    /// </summary>
    private void WriteEncrypted(byte[] buffer, int offset, int count)
    {
        int maxChunk = secureChannel.zxxdfpnx();
        
        int chunkSize;	
        for (int remaining = count; remaining > 0; remaining -= chunkSize)
        {	
            chunkSize = remaining > maxChunk ? maxChunk : remaining;	
            byte[] encrypted = secureChannel.zxxdfpny(buffer, offset, chunkSize);	
            this.WriteToStream(encrypted, 0, encrypted.Length);	 	
            
            offset += chunkSize;
        }   
    }

    /// <summary>
    /// Builds up raw bytes in received until the secure channel yields decrypted output. When
    /// zeqyplbn is set, bytes held by the channel are used instead of a socket read. If decryption
    /// returns null but marks the input consumed, the collected bytes are discarded; otherwise more
    /// are appended. Decrypted bytes beyond count go to pendingData for the next call.
    /// </summary>
    private int ReadDecrypted(byte[] buffer, int offset, int count)
    {
	    int length;
	    
	    if (pendingData.zanodvig > 0)
	    {
		    length = pendingData.zanodvig < count ? pendingData.zanodvig : count;
		    Buffer.BlockCopy(pendingData.zanodvih, 0, buffer, offset, length);
		    pendingData = pendingData.zmiaamph(length);
		    return length;
	    }
    	
	    int copied;
	    using (MemoryStream received = new MemoryStream())
	    {
		    while (true)
		    { 
			    if (!secureChannel.zeqyplbn) 
			    {
				    byte[] chunk = new byte[4096+1];
				    length = this.ReadFromStream(chunk, 0, 4096);
				    received.Write(chunk, 0, length);
			    }
			    else 
			    {		  
                    received.Write(secureChannel.zeqyplbo, 0, secureChannel.zeqyplbo.Length);
				    secureChannel.zxxdfpnv();
			    }
    			
			    bool consumed = false;
			    byte[] decrypted = secureChannel.zxxdfpnz(received.ToArray(), 0, (int)received.Length, ref consumed);
    			
			    if (decrypted != null)
			    { 
				    copied = decrypted.Length > count ? count : decrypted.Length;
				    Buffer.BlockCopy(decrypted, 0, buffer, offset, copied);				
				    if (decrypted.Length > count) 
				    {	
					    pendingData = new zkquxuqm(decrypted, copied, decrypted.Length - count);								
				    } 
                    break;
			    }
			    else if (consumed)
			    {
				    received.SetLength(0);
			    }
		    }
	    } 
	    return copied;
    }

    /// <summary>
    /// Returns bytes up to and including the next LF, reading 2048-byte chunks through Read until
    /// one is buffered; the rest stays in lineBuffer for the next call.
    /// </summary>
    public zkquxuqm ReadLine()
    {
        int newline;
        while (true) 
        {
            if ((newline = lineBuffer.zmiaamow(0x0A)) != -1)
            {				
                zkquxuqm line = lineBuffer.zmiaampi(0, newline+1);
                this.lineBuffer = lineBuffer.zmiaamph(newline + 1);
                return line;
            }
    		
            byte[] chunk = new byte[2048+1];
            int read = Read(chunk, 0, 2048);
            this.lineBuffer = zkquxuqm.zmiaamom(this.lineBuffer, chunk, 0, read);
        }
    }

    /// <summary>
    /// Moves bytes that ReadLine has buffered but not returned in front of pendingData, so the next
    /// Read returns them first.
    /// </summary>
    public void UnreadLineBuffer()
    {
	    if (lineBuffer.zanodvig == 0)
	    {
		    return;
	    }
    	
	    this.pendingData = zkquxuqm.zmiaamok(this.lineBuffer, this.pendingData);
	    this.lineBuffer.zmiaamnk();

    }

    /// <summary>
    /// With readAll, loops until count bytes have arrived and returns count.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count, bool readAll)
    {
	    if (readAll == false)
	    {
		    return Read(buffer, offset, count);
	    }

	    for(int remaining = count;remaining > 0;)
	    {		
		    int read = this.Read(buffer, offset, remaining);
	
            remaining -= read;
		    offset += read;
	    }

	    return count;
    }

    /// <summary>
    /// useChannel picks the secure-channel object; otherwise an SslStream is set up with the given
    /// protocol flags.
    /// </summary>
    public void SwitchToSecure(bool useChannel, int protocols)
    {
	    if (useChannel)
	    {
		    StartSecureChannel();
	    }
	    else
	    {
		    StartSslStream(protocols);
	    }
    }

    /// <summary>
    /// Unlike StartSslStream this has no IsSecure check. After setup and zxxdfpnt, useSecureChannel
    /// switches Write and Read to the encrypting paths.
    /// </summary>
    private void StartSecureChannel()
    {
        this.client.zcqnlhhv.zshqqdvz(kquxusl.zteftmvp(6751));

	    this.secureChannel = new zkquxush();
	    this.secureChannel.zxxdfpnr(IntPtr.Zero, server.Server, this, client);

	    this.client.zcqnlhhv.zshqqdvz(kquxusl.zteftmvp(7553));
	    this.secureChannel.zxxdfpnt();
	    this.client.zcqnlhhv.zshqqdvz(kquxusl.zteftmvp(7589));

	    this.useSecureChannel = true;

	    this.IsSecure = true;
    }

    /// <summary>
    /// Wraps the current stream in an SslStream, authenticates against the server's host name, then
    /// replaces stream, so later plain writes and reads go through TLS. A protocols value of 0 or
    /// SslProtocols.Default uses the overload without explicit protocols. Passing false for
    /// leaveInnerStreamOpen means disposing the SslStream also disposes the network stream.
    /// </summary>
    private void StartSslStream(int protocols)
    {
	    if (IsSecure)
	    {
		    return;
	    }

	    SslStream sslStream = new SslStream(this.stream, false, this.ValidateServerCertificate, null);

	    IAsyncResult result;
	    if (protocols == 0 || protocols == (int)SslProtocols.Default)
	    {
		    result = sslStream.BeginAuthenticateAsClient(server.Server, null, null);
	    }
	    else
	    {
		    result = sslStream.BeginAuthenticateAsClient(server.Server, null, (SslProtocols) protocols, false, null, null);
	    }

        this.WaitForCompletion(result);
        sslStream.EndAuthenticateAsClient(result);
        
	    this.stream = sslStream;

	    // Records the protocol that was actually negotiated.
	    this.client.LastUsedSslProtocol = sslStream.SslProtocol;
	    this.IsSecure = true;
    }
	
	/// <summary>
	/// Whether the certificate is accepted is left to the client's callback.
	/// </summary>
	private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
	{

		return this.client.zgspheek(sender, certificate, chain, sslPolicyErrors);

	}


    /// <summary>
    /// Polls the wait handle every 100 ms and calls back into the client on each poll. It throws
    /// SocketException TimedOut once client.Timeout seconds have passed since the call began.
    /// </summary>
    private void WaitForCompletion(IAsyncResult result)
    {

	    DateTime start = DateTime.Now;
	    while (result.AsyncWaitHandle.WaitOne(100, false) == false)
	    {
		    //check timeout
		    if(start.AddSeconds(client.Timeout) < DateTime.Now)
		    {
			    throw new SocketException((int)SocketError.TimedOut);
		    }
            
		    this.client.zgspheeg();
	    }
    }

	public void Close()
	{
		Dispose();
	}
	
	/// <summary>
	/// Passes false, so managed objects are not touched from the finalizer.
	/// </summary>
	~SmtpSocketConnection()
	{
		Dispose(false);
	}
	
	public void Dispose()
	{
	    Dispose(true);
	    GC.SuppressFinalize(this);
	}
	
	/// <summary>
	/// Runs once: disposing the stream closes the socket, the tracker is released, and the secure
	/// channel gets its cleanup call.
	/// </summary>
	protected virtual void Dispose(bool disposing)
    {
		if(!disposed)
		{				
			if(disposing)
			{
				if (stream != null)
				{
					stream.Dispose();
					stream = null;
				}	
				
				if(client != null)
				{
					client = null;
				}					
				
				if(progress != null)
				{
					progress.Release();
					progress = null;
				}

				if (secureChannel != null)
				{
					secureChannel.zxxdfpoa();
					secureChannel = null;
				}
			}
			
			disposed = true;
		}
	}
	
	#region ProgressTracker

    /// <summary>
    /// Counts bytes sent against an expected total and pushes both to the client after each batch.
    /// ReportSent raises the total when sent passes it, so sent never exceeds the reported total.
    /// </summary>
    private class ProgressTracker
    {
        private int sent;
        private int total;
	    private SmtpClient client;

	    public ProgressTracker(SmtpClient smtpClient, int totalBytes)
	    {
		    total = totalBytes;

		    client = smtpClient;
		    // Reports progress as 0 of the starting total.
		    client.zgspheel(0, totalBytes);
	    }		

        public void ReportSent(byte[] buffer, int offset, int count)
        {
            sent += count;
            if (sent > total)
            {
                total = sent;
            }
            client.zgspheee(buffer, offset, count);	
            client.zgspheel(sent, total);
        }

        public void AdjustTotal(int delta)
        {
            total += delta;
        }

        public void Release()
        {
            client = null;
        }
    }

	#endregion
}
