/*
 * Wraps one socket for an SMTP client and writes and reads bytes over it. The stream is a
 * NetworkStream, which StartSsl may replace with an SslStream, or which StartSecureChannel may
 * route through a zpceythg object. SendData writes a message body with dot-stuffing, CR LF line
 * endings and the end-of-data marker, optionally dropping one header. Every blocking stream call
 * goes through Begin/End pairs that WaitForCompletion polls, which applies the client's Timeout in
 * seconds. Reads drain _readBuffer first, and ReadLine keeps bytes it read past the last returned
 * line in _lineBuffer.
 */
using EASendMail;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

#pragma warning disable
#nullable disable
namespace MQTTServer.Sender;

internal class SmtpConnection : IDisposable
{
  private SmtpClient _client;
  private Stream _stream;
  /// <summary>
  /// Set only by StartSecureChannel. When _useSecureChannel is true, Write and Read go through it
  /// instead of straight to the stream.
  /// </summary>
  private zpceythg _secureChannel;
  private bool _useSecureChannel;
  /// <summary>
  /// Set by both secure paths. StartSsl returns early if it is already true, so a second upgrade
  /// does nothing.
  /// </summary>
  private bool _isSecure;
  private SmtpServer _server;
  /// <summary>
  /// Exists only while SendData runs. AppendLine reports to it and is called only from SendData.
  /// </summary>
  private SmtpConnection.ProgressTracker _progress;
  /// <summary>
  /// Bytes already obtained but not yet returned to a caller, such as surplus decrypted data or
  /// bytes handed back by RestoreLineBuffer. Both read paths serve these before touching the
  /// stream.
  /// </summary>
  private zpceytfl _readBuffer;
  private zpceytfl _lineBuffer;
  private bool _disposed;

  public bool IsSecure
  {
    get => this._isSecure;
    private set => this._isSecure = value;
  }

  /// <summary>
  /// The NetworkStream is created with ownsSocket true, so disposing _stream in Dispose also closes
  /// the socket. The client's Timeout is in seconds and the stream timeouts are in milliseconds:
  /// Timeout 30 gives 30000 ms.
  /// </summary>
  private SmtpConnection(SmtpClient client, Socket socket, SmtpServer server)
  {
    this._readBuffer = new zpceytfl();
    this._lineBuffer = new zpceytfl();
    this._client = client;
    this._client.zmmwjptl.zneyoklf(zpceythk.zvovwjul(7102));
    this._stream = (Stream) new NetworkStream(socket, true);
    this._client.zmmwjptl.zneyoklf(zpceythk.zvovwjul(7019));
    this._stream.WriteTimeout = client.Timeout * 1000;
    this._stream.ReadTimeout = client.Timeout * 1000;
    this._server = server;
  }

  public static SmtpConnection Create(SmtpClient client, Socket socket, SmtpServer server)
  {
    return new SmtpConnection(client, socket, server);
  }

  public SmtpServer Server => this._server;

  public Stream BaseStream => this._stream;

  /// <summary>
  /// After StartSsl, _stream itself is the SslStream, so the plain WriteToStream path is already
  /// encrypted there. Only the secure-channel mode needs WriteEncrypted.
  /// </summary>
  public void Write(byte[] data, int offset, int count)
  {
    if (this._useSecureChannel)
      this.WriteEncrypted(data, offset, count);
    else
      this.WriteToStream(data, offset, count);
  }

  /// <summary>
  /// Skips the secure channel, but not an SslStream, since that stream has replaced _stream.
  /// </summary>
  public void WriteRaw(byte[] data, int offset, int count)
  {
    this.WriteToStream(data, offset, count);
  }

  public void WriteRaw(byte[] data) => this.WriteToStream(data, 0, data.Length);

  /// <summary>
  /// EndWrite rethrows any error from the write. WaitForCompletion applies the client timeout,
  /// which the async call would not enforce on its own.
  /// </summary>
  private void WriteToStream(byte[] data, int offset, int count)
  {
    IAsyncResult asyncResult = this._stream.BeginWrite(data, offset, count, (AsyncCallback) null, (object) null);
    this.WaitForCompletion(asyncResult);
    this._stream.EndWrite(asyncResult);
  }

  public void WriteString(string text)
  {
    byte[] bytes = Encoding.UTF8.GetBytes(text);
    this.WriteBytes(bytes, 0, bytes.Length);
  }

  public void WriteBytes(byte[] data, int offset, int count)
  {
    this.Write(data, offset, count);
  }

  /// <summary>
  /// Collects lines until one in which the first character found from the set given by
  /// zvovwjul(7036) is a space, or none of those characters is found. Every line read, including
  /// that last one, is returned.
  /// </summary>
  public string[] ReadResponse()
  {
    List<string> stringList = new List<string>();
    while (true)
    {
      string line = this.ReadLine().zitbkqvt(SmtpClient.ResponseDecoding);
      int index = line.IndexOfAny(zpceythk.zvovwjul(7036).ToCharArray());
      stringList.Add(line);
      if (index == -1 || line[index] == ' ')
        return stringList.ToArray();
    }
  }

  /// <summary>
  /// The progress total starts at count + 5 to cover the five terminator bytes. It is then lowered
  /// for dropped header bytes and raised for bytes AppendLine adds. With stripHeader set, a header
  /// line that starts with the header prefix is dropped while still in the header part, along with
  /// the following lines that start with a space or tab.
  /// </summary>
  public void SendData(byte[] data, int offset, int count, bool stripHeader)
  {
    this._progress = new SmtpConnection.ProgressTracker(this._client, count + 5);
    bool inBody = false;
    zpceytfl source = offset == 0 && count == data.Length ? new zpceytfl(data) : new zpceytfl(data, offset, count);
    byte[] terminator = new byte[5]
    {
      (byte) 13,
      (byte) 10,
      (byte) 46,
      (byte) 13,
      (byte) 10
    };
    // AppendLine is given a limit of 8192, so the extra bytes past it leave room for the
    // terminator plus the few bytes a single line may grow by: a doubled dot, CR and LF.
    byte[] buffer = new byte[8192 + terminator.Length + 5];
    int used = 0;
    zpceytfl header = (zpceytfl) zpceythk.zvovwjul(6990);
    bool skipping = false;
    int start = 0;
    int end;
    // Each pass takes one line including its LF, because end is moved past the LF before slicing.
    while ((end = source.zitbkqvg(10, start)) != -1)
    {
      end++;
      zpceytfl line = source.zitbkqvq(start, end - start);
      start = end;
      // Once the body has started, header filtering stops for the rest of the data.
      if (!inBody && zpceytfl.zitbkqup(line))
      {
        inBody = true;
        skipping = false;
      }
      // Removes the continuation lines of a header line that was just dropped.
      if (skipping && (line[0] == ' ' || line[0] == '\t'))
      {
        this._progress.AddTotal(-line.zxfsckrd);
        line.zitbkqts();
        continue;
      }
      skipping = false;
      // The line matches when its first bytes, as many as the header holds, compare equal to the
      // header.
      if (!inBody && stripHeader && zpceytfl.zitbkqvm(header, 0, line, 0, header.zxfsckrd) == 0)
      {
        this._progress.AddTotal(-line.zxfsckrd);
        line.zitbkqts();
        skipping = true;
        continue;
      }
      used = this.AppendLine(buffer, 8192, used, line.zitbkqvr());
    }
    // Handles trailing bytes with no LF. When still in the header with stripping on, only the
    // prefix test applies to these bytes; the continuation test is used otherwise.
    if (start < source.zxfsckrd)
    {
      zpceytfl rest = source.zitbkqvp(start);
      if (!inBody && stripHeader)
      {
        if (zpceytfl.zitbkqvm(header, 0, rest, 0, header.zxfsckrd) == 0)
        {
          this._progress.AddTotal(-rest.zxfsckrd);
          rest.zitbkqts();
        }
      }
      else if (skipping && (rest[0] == ' ' || rest[0] == '\t'))
      {
        this._progress.AddTotal(-rest.zxfsckrd);
        rest.zitbkqts();
      }
      used = this.AppendLine(buffer, 8192, used, rest.zitbkqvr());
    }
    // The terminator is CR LF "." CR LF, the SMTP end-of-data marker. It goes after the last line,
    // and the final Write sends it together with whatever is still buffered.
    Buffer.BlockCopy((Array) terminator, 0, (Array) buffer, used, terminator.Length);
    used += terminator.Length;
    this._progress.Report(buffer, 0, used);
    // The tracker is released and cleared before the final Write and the notification, so a
    // failure there leaves no tracker behind.
    this._progress.Release();
    this._progress = (SmtpConnection.ProgressTracker) null;
    this.Write(buffer, 0, used);
    this._client.zyoherwo(zpceythk.zvovwjul(6996));
  }

  /// <summary>
  /// Returns the new fill count. When the line does not fit, the buffer is first flushed to the
  /// connection. A line longer than the whole capacity is formatted into its own array of
  /// line.Length + 3 bytes and written at once, and 0 is returned. An empty line is skipped.
  /// </summary>
  private int AppendLine(byte[] buffer, int capacity, int used, byte[] line)
  {
    if (line.Length == 0)
      return used;
    if (capacity - used < line.Length + 2)
    {
      this._progress.Report(buffer, 0, used);
      this.Write(buffer, 0, used);
      used = 0;
      if (capacity < line.Length + 2)
      {
        byte[] large = new byte[line.Length + 3];
        int length = this.AppendLine(large, large.Length, 0, line);
        this._progress.Report(large, 0, length);
        this.Write(large, 0, length);
        return 0;
      }
    }
    // A line starting with "." gets a second dot, so ".x\r\n" is sent as "..x\r\n" and the body is
    // not mistaken for the terminator.
    if (line[0] == (byte) 46)
    {
      buffer[used++] = (byte) 46;
      this._progress.AddTotal(1);
    }
    Buffer.BlockCopy((Array) line, 0, (Array) buffer, used, line.Length);
    used += line.Length;
    if (buffer[used - 1] != (byte) 10)
    {
      // A last line without LF keeps its last byte and gets CR LF, or only LF after a CR.
      if (buffer[used - 1] != (byte) 13)
      {
        buffer[used++] = (byte) 13;
        this._progress.AddTotal(1);
      }
      buffer[used++] = (byte) 10;
      this._progress.AddTotal(1);
      return used;
    }
    // A bare LF becomes CR LF. For "abc\n", the LF is overwritten with CR and a new LF is added,
    // giving "abc\r\n" and adding 1 to the total. A line that already ends in CR LF is left as it
    // is.
    if (used != 1 && buffer[used - 2] == (byte) 13)
      return used;
    buffer[used - 1] = (byte) 13;
    buffer[used++] = (byte) 10;
    this._progress.AddTotal(1);
    return used;
  }

  public int Read(byte[] buffer, int offset, int count)
  {
    return this._useSecureChannel ? this.ReadDecrypted(buffer, offset, count) : this.ReadFromStream(buffer, offset, count);
  }

  internal void RawWrite(byte[] data, int offset, int count)
  {
    this.WriteToStream(data, offset, count);
  }

  internal int RawRead(byte[] buffer, int offset, int count)
  {
    return this.ReadFromStream(buffer, offset, count);
  }

  /// <summary>
  /// Buffered bytes are returned on their own, without also reading the stream. With 10 bytes
  /// buffered and count 4, it returns 4 and keeps 6. A read of zero bytes from the stream throws a
  /// SocketException, so this path never returns 0.
  /// </summary>
  private int ReadFromStream(byte[] buffer, int offset, int count)
  {
    if (this._readBuffer.zxfsckrd > 0)
    {
      int length = this._readBuffer.zxfsckrd < count ? this._readBuffer.zxfsckrd : count;
      Buffer.BlockCopy((Array) this._readBuffer.zxfsckre, 0, (Array) buffer, offset, length);
      this._readBuffer = this._readBuffer.zitbkqvp(length);
      return length;
    }
    IAsyncResult asyncResult = this._stream.BeginRead(buffer, offset, count, (AsyncCallback) null, (object) null);
    this.WaitForCompletion(asyncResult);
    int read = this._stream.EndRead(asyncResult);
    if (read <= 0)
      throw new SocketException(10064);
    return read;
  }

  /// <summary>
  /// Splits the data into pieces no larger than zhnaljdk() returns and writes each result of
  /// zhnaljdl separately. With a limit of 16384 and count 40000, the pieces are 16384, 16384 and
  /// 7232 bytes.
  /// </summary>
  private void WriteEncrypted(byte[] data, int offset, int count)
  {
    int maxChunk = this._secureChannel.zhnaljdk();
    int chunk;
    for (int remaining = count; remaining > 0; remaining -= chunk)
    {
      chunk = remaining > maxChunk ? maxChunk : remaining;
      byte[] encrypted = this._secureChannel.zhnaljdl(data, offset, chunk);
      this.WriteToStream(encrypted, 0, encrypted.Length);
      offset += chunk;
    }
  }

  /// <summary>
  /// Serves _readBuffer first. Otherwise it gathers bytes in memoryStream until zhnaljdm returns
  /// data. It reads up to 4096 bytes from the stream when zrpkwyjb is false, and otherwise takes
  /// zrpkwyjc and then calls zhnaljdi. If reset comes back true, the gathered bytes are discarded.
  /// </summary>
  private int ReadDecrypted(byte[] buffer, int offset, int count)
  {
    if (this._readBuffer.zxfsckrd > 0)
    {
      int length = this._readBuffer.zxfsckrd < count ? this._readBuffer.zxfsckrd : count;
      Buffer.BlockCopy((Array) this._readBuffer.zxfsckre, 0, (Array) buffer, offset, length);
      this._readBuffer = this._readBuffer.zitbkqvp(length);
      return length;
    }
    using (MemoryStream memoryStream = new MemoryStream())
    {
      while (true)
      {
        if (!this._secureChannel.zrpkwyjb)
        {
          byte[] chunk = new byte[4097];
          int read = this.ReadFromStream(chunk, 0, 4096);
          memoryStream.Write(chunk, 0, read);
        }
        else
        {
          memoryStream.Write(this._secureChannel.zrpkwyjc, 0, this._secureChannel.zrpkwyjc.Length);
          this._secureChannel.zhnaljdi();
        }
        bool reset = false;
        byte[] decrypted = this._secureChannel.zhnaljdm(memoryStream.ToArray(), 0, (int) memoryStream.Length, ref reset);
        if (decrypted != null)
        {
          int length = decrypted.Length > count ? count : decrypted.Length;
          Buffer.BlockCopy((Array) decrypted, 0, (Array) buffer, offset, length);
          // Keeps the surplus for later reads. When 100 bytes come back and count is 40, it
          // returns 40 and stores the other 60 in _readBuffer.
          if (decrypted.Length > count)
            this._readBuffer = new zpceytfl(decrypted, length, decrypted.Length - count);
          return length;
        }
        if (reset)
          memoryStream.SetLength(0L);
      }
    }
  }

  /// <summary>
  /// Returns a line up to and including its LF, reading 2048-byte chunks through Read until one is
  /// found. The chunks are decrypted first when the secure channel is on. If the peer closes,
  /// ReadFromStream throws, so the loop does not spin forever.
  /// </summary>
  public zpceytfl ReadLine()
  {
    while (true)
    {
      int index = this._lineBuffer.zitbkqve(10);
      if (index != -1)
      {
        zpceytfl line = this._lineBuffer.zitbkqvq(0, index + 1);
        this._lineBuffer = this._lineBuffer.zitbkqvp(index + 1);
        return line;
      }
      byte[] buffer = new byte[2049];
      int read = this.Read(buffer, 0, 2048);
      this._lineBuffer = zpceytfl.zitbkquu(this._lineBuffer, buffer, 0, read);
    }
  }

  /// <summary>
  /// Passes the bytes ReadLine read past its last line to zitbkqus together with _readBuffer and
  /// stores the result in _readBuffer. Read and ReadBlock, which drain _readBuffer first, then get
  /// those bytes.
  /// </summary>
  public void RestoreLineBuffer()
  {
    if (this._lineBuffer.zxfsckrd == 0)
      return;
    this._readBuffer = zpceytfl.zitbkqus(this._lineBuffer, this._readBuffer);
    this._lineBuffer.zitbkqts();
  }

  /// <summary>
  /// With readAll false, it makes one Read and may return fewer than count bytes. With readAll
  /// true, it repeats Read until exactly count bytes have been placed.
  /// </summary>
  public int ReadBlock(byte[] buffer, int offset, int count, bool readAll)
  {
    if (!readAll)
      return this.Read(buffer, offset, count);
    int remaining = count;
    while (remaining > 0)
    {
      int read = this.Read(buffer, offset, remaining);
      remaining -= read;
      offset += read;
    }
    return count;
  }

  public void StartSecure(bool useSecureChannel, int sslProtocols)
  {
    if (useSecureChannel)
      this.StartSecureChannel();
    else
      this.StartSsl(sslProtocols);
  }

  private void StartSecureChannel()
  {
    this._client.zmmwjptl.zneyoklf(zpceythk.zvovwjul(7381));
    this._secureChannel = new zpceythg();
    this._secureChannel.zhnaljde(IntPtr.Zero, this._server.Server, this, this._client);
    this._client.zmmwjptl.zneyoklf(zpceythk.zvovwjul(27139));
    this._secureChannel.zhnaljdg();
    this._client.zmmwjptl.zneyoklf(zpceythk.zvovwjul(8099));
    this._useSecureChannel = true;
    this.IsSecure = true;
  }

  /// <summary>
  /// Wraps the current stream, so the plain write and read paths are encrypted from then on. A
  /// value of 0 or SslProtocols.Default uses the simple overload. Any other value is passed as the
  /// allowed protocols, with certificate revocation checking turned off. The negotiated protocol is
  /// recorded on the client.
  /// </summary>
  private void StartSsl(int sslProtocols)
  {
    if (this.IsSecure)
      return;
    SslStream sslStream = new SslStream(this._stream, false, new RemoteCertificateValidationCallback(this.ValidateServerCertificate), (LocalCertificateSelectionCallback) null);
    IAsyncResult asyncResult;
    if (sslProtocols == 0 || (SslProtocols) sslProtocols == SslProtocols.Default)
      asyncResult = sslStream.BeginAuthenticateAsClient(this._server.Server, (AsyncCallback) null, (object) null);
    else
      asyncResult = sslStream.BeginAuthenticateAsClient(this._server.Server, (X509CertificateCollection) null, (SslProtocols) sslProtocols, false, (AsyncCallback) null, (object) null);
    this.WaitForCompletion(asyncResult);
    sslStream.EndAuthenticateAsClient(asyncResult);
    this._stream = (Stream) sslStream;
    this._client.LastUsedSslProtocol = sslStream.SslProtocol;
    this.IsSecure = true;
  }

  /// <summary>
  /// Hands the decision on the server certificate to the client's zyoherwv.
  /// </summary>
  private bool ValidateServerCertificate(
    object sender,
    X509Certificate certificate,
    X509Chain chain,
    SslPolicyErrors sslPolicyErrors)
  {
    return this._client.zyoherwv(sender, certificate, chain, sslPolicyErrors);
  }

  /// <summary>
  /// Polls every 100 ms and calls _client.zyoherwr between polls. It throws a SocketException once
  /// more than Timeout seconds of wall-clock time have passed since it started; with Timeout 30
  /// that is after 30 seconds.
  /// </summary>
  private void WaitForCompletion(IAsyncResult asyncResult)
  {
    DateTime now = DateTime.Now;
    while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
    {
      if (now.AddSeconds((double) this._client.Timeout) < DateTime.Now)
        throw new SocketException(10060);
      this._client.zyoherwr();
    }
  }

  public void Close() => this.Dispose();

  ~SmtpConnection() => this.Dispose(false);

  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize((object) this);
  }

  /// <summary>
  /// A second call does nothing, because _disposed is checked first. From the finalizer (disposing
  /// false), it only marks the object disposed and touches no other objects.
  /// </summary>
  protected virtual void Dispose(bool disposing)
  {
    if (this._disposed)
      return;
    if (disposing)
    {
      if (this._stream != null)
      {
        this._stream.Dispose();
        this._stream = (Stream) null;
      }
      if (this._client != null)
        this._client = (SmtpClient) null;
      if (this._progress != null)
      {
        this._progress.Release();
        this._progress = (SmtpConnection.ProgressTracker) null;
      }
      if (this._secureChannel != null)
      {
        this._secureChannel.zhnaljdn();
        this._secureChannel = (zpceythg) null;
      }
    }
    this._disposed = true;
  }

  /// <summary>
  /// Passes SendData's progress to the client as sent and total byte counts. The total grows to
  /// match the sent count whenever the sent count passes it, so a stale estimate never reports more
  /// than 100%.
  /// </summary>
  private class ProgressTracker
  {
    private int _sent;
    private int _total;
    private SmtpClient _client;

    public ProgressTracker(SmtpClient client, int total)
    {
      this._total = total;
      this._client = client;
      this._client.zyoherww(0, total);
    }

    public void Report(byte[] data, int offset, int count)
    {
      this._sent += count;
      if (this._sent > this._total)
        this._total = this._sent;
      this._client.zyoherwp(data, offset, count);
      this._client.zyoherww(this._sent, this._total);
    }

    /// <summary>
    /// Takes negative values for dropped header bytes and positive values for dots, CR and LF added
    /// during formatting.
    /// </summary>
    public void AddTotal(int delta) => this._total += delta;

    public void Release() => this._client = (SmtpClient) null;
  }
}
