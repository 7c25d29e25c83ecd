/// <summary>
/// Wraps a connected socket for SMTP traffic, sending and receiving either directly on a
/// NetworkStream or, once UpgradeToSsl has run, through the zlyaxtmf provider, chosen by the
/// sslActive flag in Read and Write. Replies come through ReadLine, which gathers bytes in
/// lineBuffer, while bytes received but not yet handed out wait in pendingData, which both read
/// paths serve before touching the socket. SendMessageData sends a message body in batches of up to
/// 8192 bytes, dot-stuffing lines, forcing CR LF endings, optionally dropping Bcc headers and
/// reporting progress through the nested ProgressMonitor. Every socket read and write blocks in
/// WaitForCompletion, which enforces client.Timeout.
/// </summary>
internal class SmtpStream : System.IDisposable
{
    private EASendMail.SmtpClient client;
	private System.IO.Stream stream;
	private zlyaxtmf sslProvider;
	private bool sslActive;
	private bool isSecure;
	private EASendMail.SmtpServer server;
	private ProgressMonitor monitor;
	private bool disposed;
	/// <summary>
	/// Holds bytes already received but not yet returned; ReadFromStream and ReadEncrypted each
	/// copy from it first and return without reading the socket while it is non-empty.
	/// </summary>
	private zlyaxtle pendingData = new zlyaxtle();
	/// <summary>
	/// Bytes read but not yet split into lines by ReadLine; any text after the last LF stays here
	/// for the next call.
	/// </summary>
	private zlyaxtle lineBuffer = new zlyaxtle();

	private SmtpStream(EASendMail.SmtpClient smtpClient, System.Net.Sockets.Socket socket, EASendMail.SmtpServer smtpServer)
	{
		this.client = smtpClient;

		this.client.zrmijsap.zjviumxq("Create SmtpStream.");
		// The true argument makes the NetworkStream own the socket, so closing the stream in
		// Dispose also closes the socket.
		stream = new System.Net.Sockets.NetworkStream(socket, true);

		this.server = smtpServer;
	}
	
	public bool IsSecure
	{
		get
		{
			return isSecure;
		}

		private set
		{
			isSecure = value;
		}
	}

	public static SmtpStream Create(EASendMail.SmtpClient smtpClient, System.Net.Sockets.Socket socket, EASendMail.SmtpServer smtpServer)
    {
		return new SmtpStream(smtpClient, socket, smtpServer);
	}

	public EASendMail.SmtpServer Server
	{
		get
		{
			return server;
		}
	}

	public System.IO.Stream BaseStream
	{
		get
		{
			return stream;
		}
	}

	/// <summary>
	/// Routes through the TLS provider only after UpgradeToSsl has set sslActive; before that,
	/// bytes go to the socket as they are.
	/// </summary>
	public void Write(byte [] buffer, int offset, int count)
	{
		if(sslActive)
			WriteEncrypted(buffer, offset, count);
		else
			WriteToStream(buffer, offset, count);
	}

	/// <summary>
	/// Bypasses encryption even when TLS is active, writing the bytes straight to the socket.
	/// </summary>
	public void WritePlain(byte [] buffer, int offset, int count)
	{
		WriteToStream(buffer, offset, count);
	}

	public void WritePlain(byte [] buffer)
	{
		WriteToStream(buffer, 0, buffer.Length);
	}

	private void WriteToStream(byte [] buffer, int offset, int count)
	{
		System.IAsyncResult iar = stream.BeginWrite(
			buffer, offset, count, null, null);
		WaitForCompletion(iar);
		stream.EndWrite(iar);
	}

	public void WriteString(string text)
	{
		byte [] b = System.Text.Encoding.UTF8.GetBytes(text);
		WriteData(b, 0, b.Length);
	}

	public void WriteData(byte [] buffer, int offset, int count)
	{
		Write(buffer, offset, count);
	}

	/// <summary>
	/// Reads lines until one whose first '-' or space is a space, or which has neither; for example
	/// "250-SIZE" continues the loop and "250 OK" ends it, and both are returned in order.
	/// </summary>
	public string [] ReadResponse()
	{
		System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
		
		string s;
		int idx;
		do
		{
			s = ReadLine().zaoemtja(EASendMail.SmtpClient.ResponseDecoding);
			idx = s.IndexOfAny("- ".ToCharArray());

			list.Add(s);
		} while(idx != -1 && s[idx] != ' ');

		return list.ToArray();
	}

	public void SendMessageData(byte [] buffer, int offset, int count, bool removeBcc)
	{
		// The extra 5 counts the CR LF . CR LF footer appended after the loop.
		monitor = new ProgressMonitor(
			client, count + 5);

		bool header = false;
		zlyaxtle data;
		if(offset == 0 && count == buffer.Length)
			data = new zlyaxtle(buffer);
		else
			data = new zlyaxtle(buffer, offset, count);

		byte [] footer = new byte [] {(byte)'\r', (byte)'\n', (byte)'.', (byte)'\r', (byte)'\n'};
		// Batches are capped at 8192 by AppendLine, and the slack leaves room for the footer and
		// the bytes a line can gain when its ending is fixed or it is stuffed.
		byte [] buf = new byte[8192 + footer.Length + 5];


		int dataLengthInBuf = 0;

		zlyaxtle bcc = "Bcc:";
		bool wasBcc = false;

		int idx;
		int offs = 0;
		// Each pass takes one line including its LF; offs then points just past it, and any text
		// after the last LF is handled after the loop.
		while((idx = data.zaoemtin((byte)'\n', offs)) != -1)
		{
			++idx;
			zlyaxtle line = data.zaoemtix(offs, idx - offs);
			
			offs = idx;

			// Once zaoemthw returns true for a line, header stays true and no later line is tested
			// for Bcc:.
			if(!header && zlyaxtle.zaoemthw(line))
			{
				header = true;
				wasBcc = false;
			}

			if(wasBcc)
			{
				// Check if this is a continuation for the Bcc: header
				if(line[0] == ' ' || line[0] == '\t')
				{
					monitor.AdjustTotal(-line.zvkobcxy);
					line.zaoemtgz();
					continue;
				}
			}

			wasBcc = false;

			// A line whose first bcc.zvkobcxy bytes compare equal to "Bcc:" is dropped, its length
			// comes off the progress total, and wasBcc lets following lines that start with space
			// or tab be dropped too.
			if(!header && removeBcc && zlyaxtle.zaoemtit(
				bcc, 0, line, 0, bcc.zvkobcxy) == 0)
			{
				// Remove the length of this header from the stream data length
				monitor.AdjustTotal(-line.zvkobcxy);
				line.zaoemtgz();
				wasBcc = true;
				continue;
			}

			dataLengthInBuf = AppendLine(buf, 8192,
				dataLengthInBuf, line.zaoemtiy());
		}

		// The final piece has no LF; AppendLine will give it a CR LF ending.
		if(offs < data.zvkobcxy)
		{
			zlyaxtle line = data.zaoemtiw(offs);

			if(!header && removeBcc)
			{
				if(zlyaxtle.zaoemtit(
					bcc, 0, line, 0, bcc.zvkobcxy) == 0)
				{
					// Remove the length of this header from the stream data length
					monitor.AdjustTotal(-line.zvkobcxy);
					line.zaoemtgz();
				}
			}
			else if(wasBcc)
			{
				// Check if this is a continuation for the Bcc: header
				if(line[0] == ' ' || line[0] == '\t')
				{
					monitor.AdjustTotal(-line.zvkobcxy);
					line.zaoemtgz();
				}
			}

			dataLengthInBuf = AppendLine(buf, 8192,
				dataLengthInBuf, line.zaoemtiy());
		}

		System.Buffer.BlockCopy(footer, 0, buf, dataLengthInBuf, footer.Length);
		dataLengthInBuf += footer.Length;
		
		// The last batch, with the footer, is reported before the monitor is detached and set to
		// null, so later AppendLine calls cannot report into it.
		monitor.Report(buf, 0, dataLengthInBuf);
		monitor.Detach();
		monitor = null;

		Write(buf, 0, dataLengthInBuf);
        client.zkjnynrj(".\r\n");
	}

	/// <summary>
	/// Returns the new fill length of buffer; when the line would not fit within capacity with two
	/// spare bytes, the filled part is reported, written and the length reset to 0 first.
	/// </summary>
	private int AppendLine(
		byte [] buffer, int capacity, int length, byte [] line)
	{
		if(line.Length == 0)
			return length;

		if(capacity - length < line.Length + 2)
		{
			monitor.Report(buffer, 0, length);
			Write(buffer, 0, length);

			length = 0;

			// A line longer than the buffer is prepared and sent on its own.
			if(capacity < line.Length + 2)
			{
				// Sized line.Length + 3 so one stuffing dot and two ending bytes fit; the
				// recursive call sees enough room, so it never flushes and returns the prepared
				// length.
				byte [] big = new byte[line.Length + 3];
				int n = AppendLine(big, big.Length, 0, line);
				monitor.Report(big, 0, n);
				Write(big, 0, n);
				return 0;
			}
		}

		// A line starting with '.' gets one more dot in front, so ".x\r\n" is sent as "..x\r\n"
		// and the trailing dot line of the footer cannot be mistaken for it.
		if(line[0] == (byte)'.')
		{
			// Stuffing
			buffer[length++] = (byte)'.';

			monitor.AdjustTotal(1);
		}

		System.Buffer.BlockCopy(line, 0, buffer, length, line.Length);
		length += line.Length;

		// A line with no LF gets CR LF appended. A line ending in a bare LF gets its LF replaced by
		// CR and a new LF appended, so "abc\n" becomes "abc\r\n". A line that is only "\n" becomes
		// "\r\n". The extra bytes are added to the progress total.
		if(buffer[length - 1] == (byte)'\r')
		{
			// A last line that ends in CR only gets the LF, so no bare CR is sent.
			buffer[length++] = (byte)'\n';

			monitor.AdjustTotal(1);
		}
		else if(buffer[length - 1] != (byte)'\n')
		{
			buffer[length++] = (byte)'\r';
			buffer[length++] = (byte)'\n';

			monitor.AdjustTotal(2);
		}
		else if(length == 1 || buffer[length - 2] != (byte)'\r')
		{
			buffer[length - 1] = (byte)'\r';
			buffer[length++] = (byte)'\n';

			monitor.AdjustTotal(1);
		}

		return length;
	}
	
	public int Read(byte [] buffer, int offset, int count)
	{
		if(sslActive)
			return ReadEncrypted(buffer, offset, count);
		else
			return ReadFromStream(buffer, offset, count);
	}

	internal void WriteDirect(byte [] buffer, int offset, int count)
	{
		WriteToStream(buffer, offset, count);
	}

	internal int ReadDirect(byte [] buffer, int offset, int count)
	{
		return ReadFromStream(buffer, offset, count);
	}

	/// <summary>
	/// Throws SocketException when the stream returns zero or fewer bytes, so callers such as
	/// ReadBlock never loop on an empty read.
	/// </summary>
	private int ReadFromStream(byte [] buffer, int offset, int count)
	{
		if(pendingData.zvkobcxy > 0)
		{
			int ret = pendingData.zvkobcxy < count ? pendingData.zvkobcxy : count;
			System.Buffer.BlockCopy(pendingData.zvkobcxz, 0, buffer, offset, ret);

			// Keeps only the bytes after the ret copied ones; for 10 pending and count 4, 6 remain
			// for the next call.
			pendingData = pendingData.zaoemtiw(ret);

			return ret;
		}
		
		System.IAsyncResult iar = stream.BeginRead(
			buffer, offset, count, null, null);
		WaitForCompletion(iar);

		int r = stream.EndRead(iar);
		if(r <= 0)
			throw new System.Net.Sockets.SocketException(10064);

		return r;
	}

	/// <summary>
	/// Splits the data into pieces no larger than zjhrcdmp returns and encrypts each separately;
	/// 40000 bytes with a limit of 16384 go out as 16384, 16384 and 7232.
	/// </summary>
	private void WriteEncrypted(byte [] buffer, int offset, int count)
	{
		int capacity = sslProvider.zjhrcdmp();

		int curLength = count;
		while(curLength > 0)
		{
			int realLength = 0;

			if(curLength > capacity)
				realLength = capacity;
			else
				realLength = curLength;

			byte [] encrypted = sslProvider.zjhrcdmq(buffer, offset, realLength);

			WriteToStream(encrypted, 0, encrypted.Length);

			offset += realLength;
			curLength -= realLength;
		}
	}

	private int ReadEncrypted(byte [] buffer, int offset, int count)
	{
		if(pendingData.zvkobcxy > 0)
		{
			int ret = pendingData.zvkobcxy < count ? pendingData.zvkobcxy : count;
			System.Buffer.BlockCopy(pendingData.zvkobcxz, 0, buffer, offset, ret);

			pendingData = pendingData.zaoemtiw(ret);

			return ret;
		}

		// Received bytes pile up in o until zjhrcdmr yields output, so a record split across
		// several socket reads is passed in whole.
		using(System.IO.MemoryStream o = new System.IO.MemoryStream())
		{
			while(true)
			{
				// When zxtigcon is true, bytes held by the provider in zxtigcoo are used instead
				// of a socket read, and zjhrcdmn is then called on the provider.
				if(!sslProvider.zxtigcon)
				{
					byte [] raw = new byte[4096 + 1];

					int curLength = ReadFromStream(raw,
						0, 4096);

					o.Write(raw, 0, curLength);
				}
				else
				{
					o.Write(sslProvider.zxtigcoo, 0, sslProvider.zxtigcoo.Length);
					sslProvider.zjhrcdmn();
				}

				bool bEOF = false;
				byte [] buf = sslProvider.zjhrcdmr(
					o.ToArray(), 0, (int)o.Length, ref bEOF);

				if(buf != null)
				{
					int real = buf.Length > count ? count : buf.Length;
					System.Buffer.BlockCopy(buf,
						0, buffer, offset, real);

					// Bytes beyond count are kept in pendingData for the next Read.
					if(buf.Length > count)
						pendingData = new zlyaxtle(buf, real, buf.Length - count);

					return real;
				}
				
				// When bEOF is set with no output, the gathered bytes are dropped and gathering
				// starts afresh.
				if(bEOF)
					o.SetLength(0);
			}
		}
	}

	/// <summary>
	/// Returns one line including its LF, reading 2048-byte chunks through Read, and so through TLS
	/// when active, until lineBuffer holds an LF.
	/// </summary>
	public zlyaxtle ReadLine()
	{
		while(true)
		{
			int n = lineBuffer.zaoemtil((byte)'\n');
			if(n != -1)
			{
				zlyaxtle ret = lineBuffer.zaoemtix(0, n + 1);

				lineBuffer =
					lineBuffer.zaoemtiw(n + 1);

				return ret;
			}

			byte [] buf = new byte[2048 + 1];

			int read = Read(buf, 0, 2048);

			lineBuffer = zlyaxtle.zaoemtib(
				lineBuffer, buf, 0, read);
		}
	}

	/// <summary>
	/// Passes lineBuffer to zaoemthz together with pendingData, stores the result in pendingData
	/// and calls zaoemtgz on lineBuffer, so the next Read, including ReadDirect, takes those bytes
	/// from pendingData before reading the socket.
	/// </summary>
	public void UnreadLineBuffer()
	{
		if(lineBuffer.zvkobcxy == 0)
			return;

		pendingData = zlyaxtle.zaoemthz(lineBuffer, pendingData);
		lineBuffer.zaoemtgz();
	}

	/// <summary>
	/// With readAll the loop repeats until exactly count bytes are stored; a closed connection ends
	/// it through the exception from ReadFromStream.
	/// </summary>
	public int ReadBlock(byte [] buffer, int offset, int count, bool readAll)
	{
		if(!readAll)
			return Read(buffer, offset, count);

		int remain = count;

		while(remain > 0)
		{
			int read = Read(buffer, offset, remain);
			
			remain -= read;
			offset += read;
		}

		return count;
	}

	public void StartTls(bool flag, int option)
	{
		UpgradeToSsl();
	}

	/// <summary>
	/// Sets sslActive only after zjhrcdml returns, so the handshake calls made during zjhrcdml
	/// still use the plain socket paths.
	/// </summary>
	private void UpgradeToSsl()
	{
        client.zrmijsap.zjviumxq("Upgrade to native SSL/TLS connection V2.");

		sslProvider = new zlyaxtmf();

        client.zrmijsap.zjviumxq("Initialize SSPI with SCHANNEL_CRED.");
		sslProvider.zjhrcdmk(System.IntPtr.Zero, server.Server, this, client);

        client.zrmijsap.zjviumxq("Start to client handshake.");
		sslProvider.zjhrcdml();

        client.zrmijsap.zjviumxq("SSL/TLS connection is established.");
		sslActive = true;
		IsSecure = true;
	}

	/// <summary>
	/// Polls every 100 ms, calling client.zkjnynrm on each poll, and throws once client.Timeout
	/// seconds have passed since the call began.
	/// </summary>
	private void WaitForCompletion(System.IAsyncResult result)
	{
		System.DateTime currentTime = System.DateTime.Now;
		while(!result.AsyncWaitHandle.WaitOne(100, false))
		{
            if (currentTime.AddSeconds(client.Timeout) < System.DateTime.Now)
			{
				// Timeout error.
				throw new System.Net.Sockets.SocketException(10060);
			}

            client.zkjnynrm();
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
		System.GC.SuppressFinalize(this);
	}

	/// <summary>
	/// On a finalizer call, disposing is false and only the disposed flag is set; the stream,
	/// monitor and provider are released only from Dispose or Close.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if(!disposed)
		{
			if(disposing)
			{
				if(stream != null)
				{
					stream.Close();
					stream = null;
				}

				if(client != null)
				{
					client = null;
				}

				if(monitor != null)
				{
					monitor.Detach();
					monitor = null;
				}

				if(sslProvider != null)
				{
					sslProvider.zjhrcdms();
					sslProvider = null;
				}
			}

			disposed = true;
		}
	}

	/// <summary>
	/// Tracks bytes sent against an expected total that SendMessageData and AppendLine correct as
	/// lines are dropped or grow, and passes each batch and the running counts to client.
	/// </summary>
	private class ProgressMonitor
	{
		private int sent;
		private int total;
        private EASendMail.SmtpClient client;

		public ProgressMonitor(EASendMail.SmtpClient smtpClient, int totalLength)
		{
			this.total = totalLength;				
			this.client = smtpClient;
			client.zkjnynrp(0, totalLength);
		}

		public void Report(byte [] buffer, int offset, int count)
		{
			sent += count;

			// Raising total to sent keeps the reported progress from passing its total.
			if(sent > total)
				total = sent;

			client.zkjnynrk(buffer, offset, count);
			client.zkjnynrp(sent, total);
		}

		public void AdjustTotal(int delta)
		{
			total += delta;
		}

		public void Detach()
		{
			client = null;
		}
	}
}
