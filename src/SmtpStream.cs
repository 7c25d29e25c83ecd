/// <summary>
/// Wraps a connected socket as the byte channel for an SMTP session, with optional TLS and
/// timeouts. Outgoing bytes go through Write, which encrypts them with the zhgfltoh handler once
/// StartNativeTls has finished, or otherwise writes them to _stream, which StartSslStream can
/// replace with an SslStream. Incoming bytes come through Read, and ReadLine and ReadResponseLines
/// build LF-terminated lines and multi-line replies on top of it; bytes fetched but not yet
/// consumed sit in _readBuffer or _lineBuffer, which later reads drain first. WriteMessageData
/// sends a message body with Bcc headers removed, lines dot-stuffed and CR LF endings enforced, and
/// reports progress to the client. Stream writes, reads and the SslStream handshake wait through
/// WaitForCompletion so the client timeout applies.
/// </summary>
internal class SmtpStream : System.IDisposable
{
	private EASendMail.SmtpClient _client;

	private System.IO.Stream _stream;

	private zhgfltoh _tlsHandler;

	/// <summary>
	/// Set only after the native handshake returns, so any reads and writes made during the
	/// handshake go unencrypted.
	/// </summary>
	private bool _useNativeTls;

	private bool _isSecure;

	private EASendMail.SmtpServer _server;

	private SmtpStream.ProgressCounter _progress;

	private bool _disposed;

	/// <summary>
	/// Bytes already received or decrypted but not yet returned by Read; both read paths hand these
	/// out before touching the stream, and PushBackLineBuffer adds to it.
	/// </summary>
	private zhgfltmm _readBuffer = new zhgfltmm();

	/// <summary>
	/// Bytes ReadLine has read past the last line it returned.
	/// </summary>
	private zhgfltmm _lineBuffer = new zhgfltmm();

	public bool IsSecure
	{
		get {
			return _isSecure;
		}
		private set {
			_isSecure = value;
		}
	}

	private SmtpStream(EASendMail.SmtpClient client, System.Net.Sockets.Socket socket, EASendMail.SmtpServer server)
	{
		_client = client;
		_client.zskfkodi.zyoncplr("Create SmtpStream.");
		// The NetworkStream owns the socket, so disposing _stream also closes it.
		_stream = new System.Net.Sockets.NetworkStream(socket, true);
		_client.zskfkodi.zyoncplr("Set stream timeout");
		// Timeout is in seconds and the stream timeouts take milliseconds, e.g. 30 becomes 30000.
		_stream.WriteTimeout = client.Timeout * 1000;
		_stream.ReadTimeout = client.Timeout * 1000;
		_server = server;
	}

	public static SmtpStream Create(EASendMail.SmtpClient client, System.Net.Sockets.Socket socket, EASendMail.SmtpServer server)
	{
		return new SmtpStream(client, socket, server);
	}

	public EASendMail.SmtpServer Server
	{
		get {
			return _server;
		}
	}

	public System.IO.Stream BaseStream
	{
		get {
			return _stream;
		}
	}

	public void Write(byte[] buffer, int offset, int count)
	{
		int mode;
		if (_useNativeTls)
		{
			mode = 0;
		}
		else
		{
			mode = 1;
		}
		if (mode == 0)
		{
			WriteEncrypted(buffer, offset, count);
		}
		else
		{
			WriteToStream(buffer, offset, count);
		}
	}

	/// <summary>
	/// Skips native TLS encryption but still goes through _stream, which is an SslStream once
	/// StartSslStream has run.
	/// </summary>
	public void WritePlain(byte[] buffer, int offset, int count)
	{
		WriteToStream(buffer, offset, count);
	}

	public void WritePlain(byte[] buffer)
	{
		WriteToStream(buffer, 0, buffer.Length);
	}

	private void WriteToStream(byte[] buffer, int offset, int count)
	{
		// Started asynchronously so WaitForCompletion can enforce the client timeout and call the
		// client between polls.
		System.IAsyncResult asyncResult = _stream.BeginWrite(buffer, offset, count, null, null);
		WaitForCompletion(asyncResult);
		_stream.EndWrite(asyncResult);
	}

	public void WriteString(string text)
	{
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
		WriteBytes(bytes, 0, bytes.Length);
	}

	public void WriteBytes(byte[] buffer, int offset, int count)
	{
		Write(buffer, offset, count);
	}

	public string[] ReadResponseLines()
	{
		System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
		while (true)
		{
			string text = ReadLine().zkwclhxd(EASendMail.SmtpClient.ResponseDecoding);
			// The first '-' or space decides: "250-SIZE" has '-' at index 3, so reading continues,
			// while "250 OK" ends the reply; a line with neither also ends it.
			int separator = text.IndexOfAny("- ".ToCharArray());
			list.Add(text);
			if (separator == -1 || text[separator] == ' ')
			{
				return list.ToArray();
			}
		}
	}

	public void WriteMessageData(byte[] data, int offset, int count, bool removeBcc)
	{
		// The total starts at the body length plus the five terminator bytes and is adjusted as
		// lines are dropped or grow.
		_progress = new SmtpStream.ProgressCounter(_client, count + 5);
		bool headersEnded = false;
		zhgfltmm message = ((offset == 0 && count == data.Length) ? new zhgfltmm(data) : new zhgfltmm(data, offset, count));
		// SMTP end-of-data sequence CR LF "." CR LF, appended after the last line.
		byte[] terminator = new byte[5]
		{
			13,
			10,
			46,
			13,
			10
		};
		// Lines are packed up to 8192 bytes; the spare bytes cover the one byte a dot-stuffed, CR
		// LF-completed line can overrun that capacity by, plus the terminator.
		byte[] buffer = new byte[8192 + terminator.Length + 5];
		int length = 0;
		zhgfltmm bccHeader = (zhgfltmm)"Bcc:";
		bool inBcc = false;
		int start = 0;
		int end;
		// Each pass takes one line including its LF and moves start past it, so bytes after the
		// last LF are left for the tail handling below.
		while ((end = message.zkwclhwq(10, start)) != -1)
		{
			end++;
			zhgfltmm line = message.zkwclhxa(start, end - start);
			start = end;
			// Once zkwclhvz accepts a line, header rules stop for the rest of the body, so a
			// "Bcc:" line in the body is kept.
			if (!headersEnded && zhgfltmm.zkwclhvz(line))
			{
				headersEnded = true;
				inBcc = false;
			}
			// Folded continuation lines (first byte space or tab) of a removed Bcc header are
			// dropped too, and the total shrinks by their length.
			if (inBcc && (line[0] == 32 || line[0] == 9))
			{
				_progress.AdjustTotal(-line.zlwnfjip);
				line.zkwclhvc();
				continue;
			}
			inBcc = false;
			// With removeBcc, a header line whose first four bytes zkwclhww compares equal to
			// "Bcc:" is dropped, and the folded lines after it are skipped with it.
			if (!headersEnded && removeBcc && zhgfltmm.zkwclhww(bccHeader, 0, line, 0, bccHeader.zlwnfjip) == 0)
			{
				_progress.AdjustTotal(-line.zlwnfjip);
				line.zkwclhvc();
				inBcc = true;
				continue;
			}
			length = AppendLine(buffer, 8192, length, line.zkwclhxb());
		}
		// Bytes after the final LF form a tail that gets the Bcc checks, then is appended with a
		// CR LF added by AppendLine.
		if (start < message.zlwnfjip)
		{
			zhgfltmm tail = message.zkwclhwz(start);
			if (!headersEnded && removeBcc)
			{
				if (zhgfltmm.zkwclhww(bccHeader, 0, tail, 0, bccHeader.zlwnfjip) == 0)
				{
					_progress.AdjustTotal(-tail.zlwnfjip);
					tail.zkwclhvc();
				}
			}
			else if (inBcc)
			{
				if (tail[0] == 32 || tail[0] == 9)
				{
					_progress.AdjustTotal(-tail.zlwnfjip);
					tail.zkwclhvc();
				}
			}
			length = AppendLine(buffer, 8192, length, tail.zkwclhxb());
		}
		System.Buffer.BlockCopy(terminator, 0, buffer, length, terminator.Length);
		length += terminator.Length;
		// The counter is detached before the final Write because AppendLine, its only other user,
		// is not called again.
		_progress.Report(buffer, 0, length);
		_progress.Detach();
		_progress = null;
		Write(buffer, 0, length);
		_client.zavhodtu(".\r\n");
	}

	/// <summary>
	/// Adds one line at length and returns the new length, first flushing buffer through Write when
	/// the line might not fit in capacity; empty arrays add nothing.
	/// </summary>
	private int AppendLine(byte[] buffer, int capacity, int length, byte[] line)
	{
		if (line.Length == 0)
		{
			return length;
		}
		// The +2 keeps room for a CR LF ending; pending bytes are reported and sent, and the
		// buffer restarts at zero.
		if (capacity - length < line.Length + 2)
		{
			_progress.Report(buffer, 0, length);
			Write(buffer, 0, length);
			length = 0;
			// A line longer than the buffer is prepared and sent on its own.
			if (capacity < line.Length + 2)
			{
				byte[] big = new byte[line.Length + 3];
				int n = AppendLine(big, big.Length, 0, line);
				_progress.Report(big, 0, n);
				Write(big, 0, n);
				return 0;
			}
		}
		// A line starting with a dot gets a second dot so the server does not read it as end of
		// data, e.g. ".x" goes out as "..x".
		if (line[0] == 46)
		{
			buffer[length++] = 46;
			_progress.AdjustTotal(1);
		}
		System.Buffer.BlockCopy(line, 0, buffer, length, line.Length);
		length += line.Length;
		// A line with no LF gets CR LF appended. A line ending in a bare LF has that byte turned
		// into CR and a LF appended, e.g. "abc\n" (4 bytes) becomes "abc\r\n" (5 bytes); the
		// total grows by one.
		if (buffer[length - 1] == 13)
		{
			// A last line that ends in CR only gets the LF, so no bare CR is sent.
			buffer[length++] = 10;
			_progress.AdjustTotal(1);
		}
		else if (buffer[length - 1] != 10)
		{
			buffer[length++] = 13;
			buffer[length++] = 10;
			_progress.AdjustTotal(2);
		}
		else if (length == 1 || buffer[length - 2] != 13)
		{
			buffer[length - 1] = 13;
			buffer[length++] = 10;
			_progress.AdjustTotal(1);
		}
		return length;
	}

	public int Read(byte[] buffer, int offset, int count)
	{
		int mode;
		if (_useNativeTls)
		{
			mode = 0;
		}
		else
		{
			mode = 1;
		}
		if (mode == 0)
		{
			return ReadDecrypted(buffer, offset, count);
		}
		return ReadFromStream(buffer, offset, count);
	}

	internal void WriteSocket(byte[] buffer, int offset, int count)
	{
		WriteToStream(buffer, offset, count);
	}

	internal int ReadSocket(byte[] buffer, int offset, int count)
	{
		return ReadFromStream(buffer, offset, count);
	}

	/// <summary>
	/// Leftover bytes are returned first without touching the socket, even if fewer than count. A
	/// zero-byte read means the peer closed the connection and throws, so callers never get 0 back.
	/// </summary>
	private int ReadFromStream(byte[] buffer, int offset, int count)
	{
		if (_readBuffer.zlwnfjip > 0)
		{
			int size = ((_readBuffer.zlwnfjip < count) ? _readBuffer.zlwnfjip : count);
			System.Buffer.BlockCopy(_readBuffer.zlwnfjiq, 0, buffer, offset, size);
			_readBuffer = _readBuffer.zkwclhwz(size);
			return size;
		}
		System.IAsyncResult asyncResult = _stream.BeginRead(buffer, offset, count, null, null);
		WaitForCompletion(asyncResult);
		int read = _stream.EndRead(asyncResult);
		if (read <= 0)
		{
			throw new System.Net.Sockets.SocketException(10064);
		}
		return read;
	}

	private void WriteEncrypted(byte[] buffer, int offset, int count)
	{
		// Plaintext is cut into pieces of at most znrqrpil() bytes, each encrypted and written
		// separately; e.g. 10000 bytes with a 4096 limit go out as 4096, 4096 and 1808.
		int maxChunk = _tlsHandler.znrqrpil();
		int chunk;
		for (int remaining = count; remaining > 0; remaining -= chunk)
		{
			chunk = ((remaining > maxChunk) ? maxChunk : remaining);
			byte[] encrypted = _tlsHandler.znrqrpim(buffer, offset, chunk);
			WriteToStream(encrypted, 0, encrypted.Length);
			offset += chunk;
		}
	}

	private int ReadDecrypted(byte[] buffer, int offset, int count)
	{
		if (_readBuffer.zlwnfjip > 0)
		{
			int size = ((_readBuffer.zlwnfjip < count) ? _readBuffer.zlwnfjip : count);
			System.Buffer.BlockCopy(_readBuffer.zlwnfjiq, 0, buffer, offset, size);
			_readBuffer = _readBuffer.zkwclhwz(size);
			return size;
		}
		using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
		{
			// Encrypted input accumulates until znrqrpin returns plaintext; when zdiyrewk is set,
			// the handler's zdiyrewl bytes are fed in instead of reading the socket.
			while (true)
			{
				if (!_tlsHandler.zdiyrewk)
				{
					byte[] received = new byte[4097];
					int read = ReadFromStream(received, 0, 4096);
					memoryStream.Write(received, 0, read);
				}
				else
				{
					memoryStream.Write(_tlsHandler.zdiyrewl, 0, _tlsHandler.zdiyrewl.Length);
					_tlsHandler.znrqrpij();
				}
				bool reset = false;
				byte[] decrypted = _tlsHandler.znrqrpin(memoryStream.ToArray(), 0, (int)memoryStream.Length, ref reset);
				if (decrypted != null)
				{
					int size = ((decrypted.Length > count) ? count : decrypted.Length);
					System.Buffer.BlockCopy(decrypted, 0, buffer, offset, size);
					// Excess plaintext is kept for later calls: 100 decrypted bytes with count 60
					// return 60 and leave 40 in _readBuffer.
					if (decrypted.Length > count)
					{
						_readBuffer = new zhgfltmm(decrypted, size, decrypted.Length - count);
					}
					return size;
				}
				// When znrqrpin sets reset, the accumulated input is discarded before the next
				// round.
				if (reset)
				{
					memoryStream.SetLength(0L);
				}
			}
		}
	}

	public zhgfltmm ReadLine()
	{
		while (true)
		{
			// Returns the first line up to and including its LF; without an LF it reads up to 2048
			// more bytes via Read and retries, so it blocks until a full line arrives.
			int index = _lineBuffer.zkwclhwo(10);
			if (index != -1)
			{
				zhgfltmm result = _lineBuffer.zkwclhxa(0, index + 1);
				_lineBuffer = _lineBuffer.zkwclhwz(index + 1);
				return result;
			}
			byte[] received = new byte[2049];
			int read = Read(received, 0, 2048);
			_lineBuffer = zhgfltmm.zkwclhwe(_lineBuffer, received, 0, read);
		}
	}

	/// <summary>
	/// Moves bytes ReadLine fetched beyond its last returned line into _readBuffer, so plain Read
	/// calls see them next.
	/// </summary>
	public void PushBackLineBuffer()
	{
		if (_lineBuffer.zlwnfjip == 0)
		{
			return;
		}
		_readBuffer = zhgfltmm.zkwclhwc(_lineBuffer, _readBuffer);
		_lineBuffer.zkwclhvc();
	}

	public int Read(byte[] buffer, int offset, int count, bool readAll)
	{
		if (!readAll)
		{
			return Read(buffer, offset, count);
		}
		int remaining = count;
		// Relies on Read never returning 0 (it throws instead), so this loop either fills count
		// bytes or fails.
		while (remaining > 0)
		{
			int read = Read(buffer, offset, remaining);
			remaining -= read;
			offset += read;
		}
		return count;
	}

	public void StartTls(bool useNative, int protocols)
	{
		int mode;
		if (useNative)
		{
			mode = 0;
		}
		else
		{
			mode = 1;
		}
		if (mode == 0)
		{
			StartNativeTls();
		}
		else
		{
			StartSslStream(protocols);
		}
	}

	private void StartNativeTls()
	{
		_client.zskfkodi.zyoncplr("Upgrade to native SSL/TLS connection V2.");
		_tlsHandler = new zhgfltoh();
		_tlsHandler.znrqrpif(System.IntPtr.Zero, _server.Server, this, _client);
		_client.zskfkodi.zyoncplr("Start to client handshake.");
		_tlsHandler.znrqrpih();
		_client.zskfkodi.zyoncplr("SSL/TLS connection is established.");
		// Enabled only after znrqrpih returns, so Read and Write stay unencrypted during the
		// handshake.
		_useNativeTls = true;
		IsSecure = true;
	}

	private void StartSslStream(int protocols)
	{
		// A stream already secured is left as is.
		if (IsSecure)
		{
			return;
		}
		// leaveInnerStreamOpen is false, so disposing the SslStream also disposes the
		// NetworkStream and its socket.
		System.Net.Security.SslStream sslStream = new System.Net.Security.SslStream(_stream, false, ValidateServerCertificate, null);
		System.IAsyncResult asyncResult;
		// For 0 or 240 the default protocol overload is used; any other value is passed through as
		// an SslProtocols flag set.
		if (protocols == 0 || protocols == 240)
		{
			asyncResult = sslStream.BeginAuthenticateAsClient(_server.Server, null, null);
		}
		else
		{
			asyncResult = sslStream.BeginAuthenticateAsClient(_server.Server, null, (System.Security.Authentication.SslProtocols)protocols, false, null, null);
		}
		WaitForCompletion(asyncResult);
		sslStream.EndAuthenticateAsClient(asyncResult);
		// All later stream reads and writes, WritePlain included, now go through the SslStream.
		_stream = sslStream;
		_client.LastUsedSslProtocol = sslStream.SslProtocol;
		IsSecure = true;
	}

	private bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
	{
		return _client.zavhodub(sender, certificate, chain, sslPolicyErrors);
	}

	private void WaitForCompletion(System.IAsyncResult asyncResult)
	{
		System.DateTime now = System.DateTime.Now;
		// Polls every 100 ms, calling the client between polls, and throws SocketException 10060
		// once Timeout seconds have passed since the wait began; e.g. Timeout 30 fails after about
		// 30 s.
		while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
		{
			if (now.AddSeconds(_client.Timeout) < System.DateTime.Now)
			{
				throw new System.Net.Sockets.SocketException(10060);
			}
			_client.zavhodtx();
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
	/// Only a Dispose call releases the stream, progress counter and TLS handler; the finalizer
	/// path just marks the object disposed.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (_disposed)
		{
			return;
		}
		if (disposing)
		{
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
				_progress.Detach();
				_progress = null;
			}
			if (_tlsHandler != null)
			{
				_tlsHandler.znrqrpio();
				_tlsHandler = null;
			}
		}
		_disposed = true;
	}

	/// <summary>
	/// Tracks bytes of one message sent against an expected total and reports both to the client;
	/// e.g. a 100-byte body starts at 105, removing a 10-byte Bcc line gives 95 and stuffing one
	/// dot 96.
	/// </summary>
	private class ProgressCounter
	{
		private int _sent;

		private int _total;

		private EASendMail.SmtpClient _client;

		public ProgressCounter(EASendMail.SmtpClient client, int total)
		{
			_total = total;
			_client = client;
			_client.zavhoduc(0, total);
		}

		public void Report(byte[] buffer, int offset, int count)
		{
			_sent += count;
			// If more bytes went out than expected, the total is raised so the reported sent count
			// never exceeds it.
			if (_sent > _total)
			{
				_total = _sent;
			}
			_client.zavhodtv(buffer, offset, count);
			_client.zavhoduc(_sent, _total);
		}

		public void AdjustTotal(int delta)
		{
			_total += delta;
		}

		/// <summary>
		/// After Detach, Report must not be called, since it uses the client.
		/// </summary>
		public void Detach()
		{
			_client = null;
		}
	}
}
