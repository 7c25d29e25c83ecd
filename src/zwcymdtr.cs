/*
 * Opens the TCP link that an SmtpClient uses to reach an SMTP server, either directly or through a
 * SOCKS4, SOCKS5 or HTTP CONNECT proxy, and hands it back as a zwcymdtq. The two static entry
 * points each create a short-lived zwcymdtr, run ConnectServer or ConnectServers, detach the
 * finished connection and call Close, so that any half-open socket or connection left by a failed
 * attempt is released. Connecting works down from the server list to host names to resolved
 * addresses. It tries each candidate in turn and rethrows only the last failure or an
 * SmtpTerminatedException. The socket and connection fields are shared state: each new attempt
 * closes the previous pair, and once a connect succeeds the socket belongs to connection, which
 * the proxy handshakes then use for their request and reply bytes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

using EASendMail;

internal class zwcymdtr
{
  /// <summary>
  /// Socket error code raised by DetachConnection when no attempt produced a connection.
  /// </summary>
  private const int WSAENOTCONN = 10057;
  /// <summary>
  /// Socket error code raised when there is no host name or no address to try.
  /// </summary>
  private const int WSAHOST_NOT_FOUND = 11001;
  /// <summary>
  /// Milliseconds to wait between checks on the pending connect in ConnectAddress.
  /// </summary>
  private const int CheckRead = 100;
  /// <summary>
  /// Largest chunk read in one pass when ReadHttpResponse discards a proxy response body.
  /// </summary>
  private const int MaxHeaderLen = 4096;

  private SmtpClient client;
  /// <summary>
  /// Connection built by the last successful ConnectAddress. The proxy handshakes work through it,
  /// and DetachConnection takes it away so that Close no longer disposes it.
  /// </summary>
  private zwcymdtq connection;
  /// <summary>
  /// Socket of the attempt in progress; it is set to null as soon as connection takes it over.
  /// </summary>
  private Socket socket;
  /// <summary>
  /// ConnectServer replaces this before any connect, and ConnectAddress passes it to
  /// zwcymdtq.zrihecsj.
  /// </summary>
  private SmtpServer currentServer = (SmtpServer)"";

  private zwcymdtr(SmtpClient protocol)
  {
    client = protocol;
  }

  /// <summary>
  /// Releases whatever the current attempt holds: the connection first, then any socket that was
  /// never handed over. Shutdown can throw on a socket that never connected, so its error is
  /// ignored, but the finally block still closes the socket and clears the field. A second call
  /// does nothing because both fields end up null.
  /// </summary>
  private void Close()
  {
    if (connection != null)
    {
      connection.Dispose();
      connection = null;
    }

    if (socket != null)
    {
      try
      {
        socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
      }
      catch
      {
      }
      finally
      {
        socket.Close();
        socket = null;
      }
    }
  }

  /// <summary>
  /// Connects to one server. On success DetachConnection empties the connection field, so the Close
  /// in finally has nothing of the result to dispose. On failure, Close releases the partial socket
  /// or connection before the exception leaves.
  /// </summary>
  public static zwcymdtq zhtexakx(SmtpClient protocol, SmtpServer server)
  {
    zwcymdtr connector = new zwcymdtr(protocol);
    try
    {
      connector.ConnectServer(server);

      return connector.DetachConnection();
    }
    finally
    {
      connector.Close();
    }
  }

  /// <summary>
  /// Works like zhtexakx but falls back through serverList. With an empty list ConnectServers does
  /// nothing, so DetachConnection then throws WSAENOTCONN.
  /// </summary>
  public static zwcymdtq zhtexaky(SmtpClient protocol, SmtpServer[] serverList)
  {
    zwcymdtr connector = new zwcymdtr(protocol);
    try
    {
      connector.ConnectServers(serverList);
      return connector.DetachConnection();
    }
    finally
    {
      connector.Close();
    }
  }

  /// <summary>
  /// Hands the connection to the caller and clears the field, so ownership leaves this object.
  /// </summary>
  private zwcymdtq DetachConnection()
  {
    if (connection == null)
    {
      throw new System.Net.Sockets.SocketException(WSAENOTCONN);
    }

    zwcymdtq tmp = connection;
    connection = null;

    return tmp;
  }

  /// <summary>
  /// Tries each host in order and stops at the first one that connects. A failure on any host but
  /// the last is dropped and the next host is tried; the last failure, or an
  /// SmtpTerminatedException at any point, is rethrown. For hosts {a, b}, if a fails and b
  /// connects, the method returns normally.
  /// </summary>
  private void ConnectHosts(string[] hosts, int port)
  {
    if (hosts == null || hosts.Length == 0)
    {
      throw new System.Net.Sockets.SocketException(WSAHOST_NOT_FOUND);
    }

    for (int i = 0; i < hosts.Length; i++)
    {
      try
      {
        ConnectHost(hosts[i], port);
        break;
      }
      catch (System.Exception ep)
      {
        if (!(ep is SmtpTerminatedException) && i != hosts.Length - 1)
        {
          continue;
        }

        throw;
      }
    }
  }

  /// <summary>
  /// A host that zwcymdsq.ztixlsjz turns into an IPAddress is connected without DNS. Any other name
  /// is resolved through Dns.GetHostEntry, ordered by the client's IPv6Policy and tried address by
  /// address.
  /// </summary>
  private void ConnectHost(string host, int port)
  {
    IPAddress ip;

    if (zwcymdsq.ztixlsjz(host, out ip))
    {
      ConnectAddress(ip, port);
    }
    else
    {
      IPAddress[] addressList = Dns.GetHostEntry(host).AddressList; // this can block
      // A lookup that yields no address is reported as a host-not-found socket error.
      if (addressList == null || addressList.Length == 0)
      {
        throw new System.Net.Sockets.SocketException(WSAHOST_NOT_FOUND);
      }

      // Sorting can remove every entry: with IPv6_Disable and only IPv6 records, ConnectAddresses
      // receives an empty array and throws WSAHOST_NOT_FOUND.
      addressList = SortAddresses(addressList, client.IPv6Policy);

      ConnectAddresses(addressList, port);
    }
  }

  /// <summary>
  /// UseDefault keeps the DNS order and IPv6_Disable drops IPv6 entries. Any other policy puts all
  /// IPv6 addresses first, then IPv4, then other families, each group in its original order. For
  /// [v4a, v6b, v4c] that gives [v6b, v4a, v4c].
  /// </summary>
  private static IPAddress[] SortAddresses(IPAddress[] addressList, IPv6PolicyOptions policy)
  {
    if (policy == IPv6PolicyOptions.UseDefault)
    {
      return addressList;
    }

    List<IPAddress> ips = new List<IPAddress>();
    if (policy == IPv6PolicyOptions.IPv6_Disable)
    {
      for (int i = 0; i < addressList.Length; i++)
      {
        IPAddress ipAddress = addressList[i];
        if (!(ipAddress.AddressFamily == AddressFamily.InterNetworkV6))
        {
          ips.Add(ipAddress);
        }
      }

      return ips.ToArray();
    }

    for (int i = 0; i < addressList.Length; i++)
    {
      IPAddress ipAddress = addressList[i];
      if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
      {
        ips.Add(ipAddress);
      }
    }

    for (int i = 0; i < addressList.Length; i++)
    {
      IPAddress ipAddress = addressList[i];
      if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
      {
        ips.Add(ipAddress);
      }
    }

    // Third pass: both families already added are skipped, so only addresses of other families are
    // appended here.
    for (int i = 0; i < addressList.Length; i++)
    {
      IPAddress ipAddress = addressList[i];

      // avoid duplicating IP address of IPv4 address family
      if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
      {
        continue;
      }

      // avoid duplicating IP address of IPv6 address family
      if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
      {
        continue;
      }

      ips.Add(ipAddress);
    }

    return ips.ToArray();
  }

  /// <summary>
  /// Uses the same fallback rule as ConnectHosts, but across the addresses of one host. The message
  /// of each dropped failure goes to client.zfooctyy.zdfwxbkb before the next address is tried, and
  /// a success is followed by a zdfwxbka call.
  /// </summary>
  private void ConnectAddresses(IPAddress[] addressList, int port)
  {
    if (addressList == null || addressList.Length == 0)
    {
      throw new System.Net.Sockets.SocketException(WSAHOST_NOT_FOUND);
    }

    for (int i = 0; i < addressList.Length; i++)
    {
      try
      {
        ConnectAddress(addressList[i], port);
        client.zfooctyy.zdfwxbka("Protocol Logging");
        break;
      }
      catch (System.Exception ep)
      {
        if (!(ep is SmtpTerminatedException) && i != addressList.Length - 1)
        {
          client.zfooctyy.zdfwxbkb(ep.Message);
          continue;
        }

        throw;
      }
    }
  }

  /// <summary>
  /// Starts an asynchronous connect and waits on it in CheckRead steps, calling client.zmyvmqyd
  /// after each 100 ms wait that ends before the connect completes.
  /// </summary>
  private void ConnectAddress(IPAddress addr, int port)
  {
    IPEndPoint remoteEP;
    IAsyncResult asyncResult;

    // CreateSocket first closes the previous socket and connection, so each address starts from a
    // fresh socket.
    CreateSocket(addr);

    remoteEP = new IPEndPoint(addr, port);
    asyncResult = socket.BeginConnect(remoteEP, null, null);
    while (!asyncResult.AsyncWaitHandle.WaitOne(CheckRead, false))
    {
      client.zmyvmqyd();
    }
    
    // throws an Exception if an error occurred during connect
    socket.EndConnect(asyncResult);

    // at this point we know that the connection succeeded.
    connection = zwcymdtq.zrihecsj(client, socket, currentServer);
    // Ownership of the socket moves to connection; clearing the field keeps Close from shutting
    // down the socket when the entry point finishes.
    socket = null;
  }

  /// <summary>
  /// Close also disposes connection, so calling this while a proxy connection is open discards that
  /// connection; ConnectHttpProxy relies on this when it reconnects. A BindEndPoint whose family
  /// matches the target is used first, then a matching BindEndPoint6; if neither matches, the
  /// socket stays unbound.
  /// </summary>
  private void CreateSocket(IPAddress addr)
  {
    // Make sure not to leak sockets -- attempt to clean up after failed connects.
    Close();

    // Create an appropriate Socket for the remote end-point's address family.
    socket = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

    if (client.BindEndPoint != null)
    {
      if (addr.AddressFamily == client.BindEndPoint.AddressFamily)
      {
        socket.Bind(client.BindEndPoint);
        return;
      }
    }

    if (client.BindEndPoint6 != null)
    {
      if (addr.AddressFamily == client.BindEndPoint6.AddressFamily)
      {
        socket.Bind(client.BindEndPoint6);
      }
    }
  }

  /// <summary>
  /// Applies the same fallback rule at server level: later servers are tried only after
  /// non-terminating failures, and the error from the last server is rethrown.
  /// </summary>
  private void ConnectServers(SmtpServer[] serverList)
  {
    for (int i = 0; i < serverList.Length; i++)
    {
      try
      {
        ConnectServer(serverList[i]);
        break;
      }
      catch (System.Exception ep)
      {
        if (!(ep is SmtpTerminatedException) && i != serverList.Length - 1)
        {
          continue;
        }

        throw;
      }
    }
  }

  private void ConnectServer(SmtpServer server)
  {
    if (server == null)
    {
      throw new System.ArgumentNullException("server");
    }

    client.zfooctyy.zdfwxbkd(server.ToConversationString());

    // currentServer must be set before connecting because ConnectAddress stores it in the new
    // connection. The client's CurrentSmtpServer is updated to match, even if this server later
    // fails.
    currentServer = server;
    client.CurrentSmtpServer = currentServer;

    // A non-empty SocksProxyServer selects the proxy path for every proxy protocol, HTTP included;
    // otherwise the SMTP host is connected directly.
    if (!string.IsNullOrEmpty(server.SocksProxyServer))
    {
      client.zfooctyy.zdfwxbka(string.Format("Establishing SOCKS proxy connection to {0}:{1}", server.SocksProxyServer, server.SocksProxyPort));

      ConnectProxy(server);
    }
    else
    {
      client.zfooctyy.zdfwxbka(string.Format("Establishing connection to {0}:{1}", server.Server, server.Port));

      ConnectHost(server.Server, server.Port);
    }
  }

  /// <summary>
  /// Socks4 and Socks5 get their own handshakes; every other ProxyProtocol value falls through to
  /// the HTTP CONNECT handshake.
  /// </summary>
  private void ConnectProxy(SmtpServer server)
  {
    SocksProxyProtocol proxyProtocol = server.ProxyProtocol;
    if (proxyProtocol != SocksProxyProtocol.Socks4)
    {
      if (proxyProtocol == SocksProxyProtocol.Socks5)
        ConnectSocks5(server);
      else
        ConnectHttpProxy(server);
    }
    else
    {
      ConnectSocks4(server);
    }
  }

  /// <summary>
  /// SOCKS4 carries only a 4-byte IPv4 target, so an address literal of another family is rejected
  /// before the proxy is contacted. A host name is resolved locally. For each IPv4 address the
  /// proxy is connected again and a handshake is tried, with the same fallback rule as
  /// ConnectAddresses.
  /// </summary>
  private void ConnectSocks4(SmtpServer server)
  {
    IPAddress ipAddr;
    if (zwcymdsq.ztixlsjz(server.Server, out ipAddr))
    {
      if (ipAddr.AddressFamily != AddressFamily.InterNetwork)
      {
        throw new Exception("IP address doesn't support SOCKS4 proxy.");
      }

      ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

      Socks4Handshake(ipAddr, server.Port, server.SocksProxyUser);
      return;
    }

    bool doResolve = false;
    IPHostEntry ipHost = Dns.GetHostEntry(server.Server);

    for (int i = 0; i < ipHost.AddressList.Length; i++)
    {
      try
      {
        // Entries that are not IPv4 are passed over without an attempt. If no handshake succeeds
        // and no error is rethrown, doResolve stays false and the SOCKS4 error below is raised.
        if (ipHost.AddressList[i].AddressFamily != AddressFamily.InterNetwork)
        {
          continue;
        }

        ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

        Socks4Handshake(ipHost.AddressList[i], server.Port, server.SocksProxyUser);
        doResolve = true;
        break;
      }
      catch (System.Exception ep)
      {
        if (!(ep is SmtpTerminatedException) && i != ipHost.AddressList.Length - 1)
        {
          continue;
        }

        throw;
      }
    }

    if (!doResolve)
    {
      throw new Exception("IP address doesn't support SOCKS4 proxy.");
    }
  }

  /// <summary>
  /// Builds the SOCKS4 CONNECT request: version 4, command 1, two port bytes, four address bytes,
  /// the user id and a terminating zero. Its length is therefore 9 plus the user id length; for
  /// user "ab" that is 11 bytes.
  /// </summary>
  private byte[] BuildSocks4Request(IPAddress remoteIP, int remotePort, string proxyUser)
  {
    byte[] rst;

    byte[] insBuffer = Encoding.ASCII.GetBytes(proxyUser);

    int n = 0, i;
    byte[] portBuffer;
    byte[] cmdBuffer;

    portBuffer = BitConverter.GetBytes((UInt16)remotePort);
    cmdBuffer = new byte[9 + insBuffer.Length];
    cmdBuffer[n++] = 4; // SOCKS protocol version 4
    cmdBuffer[n++] = 1; // "CONNECT"

    // BitConverter gives the port in machine byte order. Copying it backwards puts the high byte
    // first on a little-endian machine, so port 25 becomes 0x00 0x19.
    for (i = portBuffer.Length - 1; i >= 0; i--)
    {
      cmdBuffer[n++] = portBuffer[i];
    }

    byte[] ipAddr = remoteIP.GetAddressBytes();
    for (i = 0; i < ipAddr.Length; i++)
    {
      cmdBuffer[n++] = ipAddr[i];
    }

    for (i = 0; i < insBuffer.Length; i++)
    {
      cmdBuffer[n++] = insBuffer[i];
    }

    // The final zero ends the user id, as SOCKS4 requires.
    cmdBuffer[n] = 0;

    rst = cmdBuffer;
    return rst;
  }

  /// <summary>
  /// Only byte 1 of the reply is checked. 90 means granted; 91 to 93 and any other value raise
  /// ProxyServerException carrying that code.
  /// </summary>
  private void CheckSocks4Response(byte[] rsp)
  {
    switch (rsp[1])
    {
      case 90:
        break;
      case 91:
        throw new ProxyServerException(rsp[1], "request rejected or failed");
      case 92:
        throw new ProxyServerException(rsp[1], "request rejected because SOCKS server cannot connect to identd on the client");
      case 93:
        throw new ProxyServerException(rsp[1], "request rejected because the client program and identd report different user-ids");
      default:
        throw new ProxyServerException(rsp[1], "result code is unknown");
    }
  }

  /// <summary>
  /// Passes the request to connection.zrihecsk, then fills an 8-byte buffer, the SOCKS4 reply size,
  /// through zrihectb before checking it.
  /// </summary>
  private void Socks4Handshake(IPAddress remoteIP, int remotePort, string proxyUser)
  {
    byte[] buffReceived;

    byte[] cmdBuffer = BuildSocks4Request(remoteIP, remotePort, proxyUser);
    connection.zrihecsk(cmdBuffer, 0, cmdBuffer.Length);
    buffReceived = new byte[8];
    connection.zrihectb(buffReceived, 0, buffReceived.Length, true);
    CheckSocks4Response(buffReceived);
  }

  /// <summary>
  /// Runs the SOCKS5 exchange in three steps: method negotiation, then username/password
  /// subnegotiation if the proxy picks method 2, then the CONNECT request and its reply.
  /// </summary>
  private void ConnectSocks5(SmtpServer server)
  {
    ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
    // Username/password is offered only when both a user and a password are set.
    byte[] buffer = BuildSocks5Methods((server.SocksProxyUser.Length > 0) && !string.IsNullOrEmpty(server.SocksProxyPassword));
    connection.zrihecsk(buffer, 0, buffer.Length);

    buffer = new byte[2];
    connection.zrihectb(buffer, 0, buffer.Length, true);
    // Byte 1 of the two-byte reply is the method the proxy chose; 255 means it accepts none of the
    // offered methods.
    if (buffer[1] == 255)
    {
      throw new ProxyServerException(255, "no acceptable authentication methods");
    }

    // Any other method value, such as 0, goes straight on to the CONNECT request.
    if (buffer[1] == 2) // username/password authentication
    {
      if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
      {
        throw new ProxyServerException(2, "proxy server requests username and password but not set in proxy settings");
      }

      // process username and password
      byte[] userPassBuff = BuildSocks5UserPass(server);
      connection.zrihecsk(userPassBuff, 0, userPassBuff.Length);

      byte[] userPassRsp = new byte[2];
      connection.zrihectb(userPassRsp, 0, userPassRsp.Length, true);
      // In the two-byte subnegotiation reply, any status other than 0 means the credentials were
      // refused.
      if (userPassRsp[1] != 0)
      {
        throw new ProxyServerException(userPassRsp[1], "proxy username/password authentication failed");
      }
    }

    byte[] cmdBuffer = BuildSocks5Request(server);
    connection.zrihecsk(cmdBuffer, 0, cmdBuffer.Length);
        
    // The reply is read in two parts. These five bytes reach the address type and the first
    // address byte, which in a domain reply is the name length.
    byte[] responseHead = new byte[5];
    connection.zrihectb(responseHead, 0, responseHead.Length, true);
        
    CheckSocks5Response(responseHead);

    // Reads the rest of the reply so that the next read starts just after the SOCKS5 reply.
    byte[] responseBody = new byte[GetSocks5AddressLength(responseHead)];
    connection.zrihectb(responseBody, 0, (int)responseBody.Length, true);
  }

  /// <summary>
  /// Counts the reply bytes still unread after the five-byte head, port included. IPv4 has 4
  /// address bytes with one already read, so 3 + 2 = 5; IPv6 gives 15 + 2 = 17. For a domain,
  /// rsp[4] holds the length, so a 10-character name leaves 10 + 2 = 12.
  /// </summary>
  private int GetSocks5AddressLength(byte[] rsp)
  {
    byte type = rsp[3];

    if (type == (byte)1)
    {
      // IPv4 address, 4 bytes
      return 5;
    }

    if (type == (byte)4)
    {
      // Ipv6 address, 16 bytes
      return 17;
    }

    return rsp[4] + 2; // domain server, length + domain server + port
  }

  /// <summary>
  /// Byte 1 is the reply code: 0 succeeds, and 1 to 8 or any unknown code raises
  /// ProxyServerException.
  /// </summary>
  private void CheckSocks5Response(byte[] rsp)
  {
    if (rsp[1] == 0)
    {
      return;
    }

    switch (rsp[1])
    {
      case 1:
        throw new ProxyServerException(rsp[1], "SOCKS5 general server failure");
      case 2:
        throw new ProxyServerException(rsp[1], "SOCKS5 request denied by proxy rules");
      case 3:
        throw new ProxyServerException(rsp[1], "SOCKS5 network unreachable");
      case 4:
        throw new ProxyServerException(rsp[1], "SOCKS5 host unreachable");
      case 5:
        throw new ProxyServerException(rsp[1], "SOCKS5 connection refused by destination host");
      case 6:
        throw new ProxyServerException(rsp[1], "SOCKS5 TTL expired");
      case 7:
        throw new ProxyServerException(rsp[1], "SOCKS5 command not supported or protocol error");
      case 8:
        throw new ProxyServerException(rsp[1], "SOCKS5 address type not supported");
      default:
        throw new ProxyServerException(rsp[1], "SOCKS5 unknown error");
    }
  }

  /// <summary>
  /// Builds the SOCKS5 CONNECT request. An address literal is sent as address type 1 or 4 with its
  /// raw bytes, 10 bytes in all for IPv4 and 22 for IPv6. Any other name is sent as type 3 with a
  /// length byte, so the proxy resolves it, and the buffer is 7 plus the name length. The port goes
  /// last, high byte first, as in BuildSocks4Request.
  /// </summary>
  private byte[] BuildSocks5Request(SmtpServer server)
  {
    int c = 0;

    byte[] portBytes = BitConverter.GetBytes((UInt16)server.Port);

    IPAddress ip;
    if (zwcymdsq.ztixlsjz(server.Server, out ip))
    {
      if (ip.AddressFamily != AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetworkV6)
      {
        throw new System.Exception("IP address doesn't support SOCKS5 proxy.");
      }

      byte[] ipAddrBytes = ip.GetAddressBytes();

      byte[] ipBuffer = new byte[6 + ipAddrBytes.Length];
      ipBuffer[c++] = 0x05; // version 5
      ipBuffer[c++] = 0x01; // "CONNECT"
      ipBuffer[c++] = 0x00; // reserved, must be 0
      ipBuffer[c++] = ip.AddressFamily == AddressFamily.InterNetwork ? (byte)0x01 : (byte)0x04; // ipv4 or ipv6

      for ( int i = 0; i < ipAddrBytes.Length; i++)
      {
        ipBuffer[c++] = ipAddrBytes[i];
      }

      for (int j = portBytes.Length - 1; j >= 0; j--)
      {
        ipBuffer[c++] = portBytes[j];
      }

      return ipBuffer;
    }

    byte[] domainAddrBytes = Encoding.ASCII.GetBytes(server.Server);
    byte[] buffer = new byte[7 + domainAddrBytes.Length];
    buffer[c++] = 0x05; // version 5
    buffer[c++] = 0x01; // "CONNECT"
    buffer[c++] = 0x00; // reserved, must be 0
    buffer[c++] = 0x03; // domain

    buffer[c++] = (byte)domainAddrBytes.Length; // domain name length without 0 ending
    for (int i = 0; i <  domainAddrBytes.Length; i++)
    {
      buffer[c++] = domainAddrBytes[i];
    }

    for (int j = portBytes.Length - 1; j >= 0; j--)
    {
      buffer[c++] = portBytes[j];
    }

    return buffer;
  }

  /// <summary>
  /// Builds the subnegotiation message: version 1, user length, user, password length, password, so
  /// 3 plus both lengths. User "ab" with password "xyz" gives 8 bytes.
  /// </summary>
  private byte[] BuildSocks5UserPass(SmtpServer server)
  {
    byte[] buffer;

    byte[] usernameBytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
    byte[] passwordBytes = Encoding.ASCII.GetBytes(server.SocksProxyPassword);

    buffer = new byte[3 + usernameBytes.Length + passwordBytes.Length];
    int n = 0;
    buffer[n++] = 1; // username/password negotiation version
    buffer[n++] = (byte)usernameBytes.Length;

    for (int i = 0; i < usernameBytes.Length;i++)
    {
      buffer[n++] = usernameBytes[i];
    }

    buffer[n++] = (byte)passwordBytes.Length;

    for (int j = 0; j < passwordBytes.Length; j++)
    {
      buffer[n++] = passwordBytes[j];
    }

    return buffer;
  }

  /// <summary>
  /// Builds the greeting: [5, 1, 0] offers no authentication only, and [5, 2, 0, 2] also offers
  /// username/password.
  /// </summary>
  private byte[] BuildSocks5Methods(bool userPass)
  {
    byte[] method = new byte[(userPass ? 4 : 3)];
    int c = 0;
    method[c++] = 0x05; // version 5
    method[c++] = (byte)(userPass ? 0x02 : 0x01); // number of method
    method[c++] = 0x00; // method 0x00 no authentication
    if (userPass)
    {
      method[c++] = 0x02; // username/password
    }

    return method;
  }

  /// <summary>
  /// Builds the CONNECT request with a Host header. A non-empty bearer is inserted as it is, so it
  /// must already end with CRLF; the final CRLF closes the header block.
  /// </summary>
  private byte[] BuildHttpRequest(SmtpServer server, string bearer = null)
  {
    StringBuilder sb = new StringBuilder();
    sb.Append(String.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
    sb.Append(String.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
    if (!string.IsNullOrEmpty(bearer))
    {
      sb.Append(bearer);
    }
    sb.Append("\r\n");

    return Encoding.ASCII.GetBytes(sb.ToString());
  }

  /// <summary>
  /// Sends CONNECT, with a Basic Proxy-Authorization header when credentials are set. A 200 reply
  /// succeeds. Another 4xx, with credentials set and a Proxy-Authenticate value present, switches
  /// to HttpNtlmHandshake. Any other code, a 4xx without credentials, or a missing challenge raises
  /// ProxyServerException.
  /// </summary>
  private void ConnectHttpProxy(SmtpServer server)
  {
    ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

    string bearer = GetBasicAuthHeader(server);

    byte[] buffer = BuildHttpRequest(server, bearer);
    connection.zrihecsk(buffer, 0, buffer.Length);

    System.Collections.Generic.List<zwcymdry> rsp = ReadHttpResponse();

    string status = rsp[0].ToString();
    // A status line such as "HTTP/1.1 407 Proxy Authentication Required" gives 407; an unreadable
    // line counts as 500.
    int code = ParseStatusCode(rsp[0].zvnkelle());   

    if (code == 200)
    {
      return;
    }

    if (code >= 400 && code < 500)
    {
      if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
      {
        throw new ProxyServerException(code, status);
      }

      if (!zwcymdry.zvnkelkb(GetProxyAuthenticateValue(rsp)))
      {
        // Reconnect to proxy server
        if (!IsKeepAlive(rsp))
        {
          ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
        }

        HttpNtlmHandshake(server);
      }
      else
      {
        throw new ProxyServerException(code, status + "\r\n no PROXY-AUTHENTICATE header found");
      }
    }
    else
    {
      throw new ProxyServerException(code, status);
    }
  }

  /// <summary>
  /// Looks for a header line starting with the connection or proxy-connection key, matched through
  /// zwcymdry.zvnkella. It returns true at the first such line whose remaining text, after
  /// zvnkeljy, compares equal to ":keep-alive" under zvnkelky.
  /// </summary>
  private bool IsKeepAlive(System.Collections.Generic.IEnumerable<zwcymdry> rsp)
  {
    zwcymdry key1 = new zwcymdry("connection", Encoding.UTF8);
    zwcymdry key2 = new zwcymdry("proxy-connection", Encoding.UTF8);
    System.Collections.Generic.IEnumerator<zwcymdry> enumerator = rsp.GetEnumerator();
    try
    {
      while (enumerator.MoveNext())
      {
        zwcymdry current = enumerator.Current;
        if (zwcymdry.zvnkella(current, 0, key1, 0, key1.zmjxdiqt, true) == 0)
        {
          if (zwcymdry.zvnkelky(current.zvnkellc(key1.zmjxdiqt).zvnkeljy(), (zwcymdry)":keep-alive", true) == 0)
          {
            return true;
          }
        }
        else if (zwcymdry.zvnkella(current, 0, key2, 0, key2.zmjxdiqt, true) == 0)
        {
          if (zwcymdry.zvnkelky(current.zvnkellc(key2.zmjxdiqt).zvnkeljy(), (zwcymdry)":keep-alive", true) == 0)
          {
            return true;
          }
        }
      }
    }
    finally
    {
      if (enumerator != null)
      {
        enumerator.Dispose();
      }
    }

    return false;
  }

  /// <summary>
  /// Returns null when either the user or the password is missing, so BuildHttpRequest adds no
  /// header. Otherwise the user and password bytes are joined with a colon, passed through
  /// zwcymdsv.zkjyfirt and placed after "Proxy-Authorization: Basic", followed by CRLF.
  /// </summary>
  private string GetBasicAuthHeader(SmtpServer server)
  {
    if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
    {
      return null;
    }

    // Basic proxy authentication
    byte[] u = Encoding.ASCII.GetBytes(server.SocksProxyUser);
    byte[] p = Encoding.ASCII.GetBytes(server.SocksProxyPassword);

    byte[] b = new byte[u.Length + 1 + p.Length];
    Buffer.BlockCopy(u, 0, b, 0, u.Length);
    b[u.Length] = 0x3A; //:
    Buffer.BlockCopy(p, 0, b, u.Length + 1, p.Length);

    string bearer = String.Format("Proxy-Authorization: Basic {0}\r\n", zwcymdsv.zkjyfirt(b, 0, b.Length, false, 76).ToString());

    return bearer;
  }

  /// <summary>
  /// Single-round variant that sends the Basic header and accepts only a 200 reply.
  /// </summary>
  private void HttpBasicHandshake(SmtpServer server)
  {
    string bearer = GetBasicAuthHeader(server);

    byte[] buffer = BuildHttpRequest(server, bearer);
    connection.zrihecsk(buffer, 0, buffer.Length);

    System.Collections.Generic.List<zwcymdry> rsp = ReadHttpResponse();

    string status = rsp[0].ToString();
    int code = ParseStatusCode(rsp[0].zvnkelle());

    if (code != 200)
    {
      throw new ProxyServerException(code, status);
    }
  }

  /// <summary>
  /// Finds the first header line starting with PROXY-AUTHENTICATE:. It returns what follows the
  /// key, after zvnkeljy, with everything up to and including the first space removed. If no line
  /// matches, it returns zwcymdry.zkfiqmmt.
  /// </summary>
  private zwcymdry GetProxyAuthenticateValue(System.Collections.Generic.IEnumerable<zwcymdry> rsp)
  {
    zwcymdry keyAuthen = new zwcymdry("PROXY-AUTHENTICATE:", Encoding.UTF8);

    System.Collections.Generic.IEnumerator<zwcymdry> enumerator = rsp.GetEnumerator();
    try
    {
      while (enumerator.MoveNext())
      {
        zwcymdry current = enumerator.Current;
        if (zwcymdry.zvnkella(current, 0, keyAuthen, 0, keyAuthen.zmjxdiqt, true) == 0)
        {
          zwcymdry inst = current.zvnkellc(keyAuthen.zmjxdiqt).zvnkeljy();
          int sp = inst.zvnkelkr(0x20 /* space */);
          if (sp != -1)
          {
            inst = inst.zvnkellc(sp + 1);
          }

          return inst;
        }
      }
    }
    finally
    {
      if (enumerator != null)
      {
        enumerator.Dispose();
      }
    }

    return zwcymdry.zkfiqmmt;
  }

  /// <summary>
  /// Runs a two-round exchange through zwcymdsh. After zmpkyqwp receives the proxy credentials,
  /// zmpkyqws(null) yields the first token, which is sent in a CONNECT request. A 200 reply ends
  /// the exchange. For a 4xx with a challenge, the challenge passes through zwcymdsv.zkjyfisd back
  /// into zmpkyqws, and the resulting token goes out in a second CONNECT that must get a 200.
  /// zmpkyqwt runs in finally on every path.
  /// </summary>
  private void HttpNtlmHandshake(SmtpServer server)
  {
    zwcymdsh ntlm = new zwcymdsh();

    try
    {
      ntlm.zmpkyqwp(zwcymdtx.zgnkpfjh(56217), server.SocksProxyUser, server.SocksProxyPassword);

      byte[] token = ntlm.zmpkyqws(null);
      string tokenString = string.Format(zwcymdtx.zgnkpfjh(56212), zwcymdsv.zkjyfirt(token, 0, token.Length, false, 76).ToString());
      byte[] buffer;
      string status;
      int code;

      buffer = BuildHttpRequest(server, tokenString);
      connection.zrihecsk(buffer, 0, buffer.Length);

      System.Collections.Generic.List<zwcymdry> rsp = ReadHttpResponse();

      status = rsp[0].ToString();
      code = ParseStatusCode(rsp[0].zvnkelle());

      if (code == 200)
      {
        return;
      }

      // Codes outside 400 to 499 end the exchange with an error.
      if (code < 400 || code >= 500)
      {
        throw new ProxyServerException(code, status);
      }

      zwcymdry rspAu = GetProxyAuthenticateValue(rsp);

      // A challenge for which zwcymdry.zvnkelkb is true leaves nothing to answer, so the 4xx is
      // reported as is.
      if (zwcymdry.zvnkelkb(rspAu))
      {
        throw new ProxyServerException(code, status);
      }

      token = ntlm.zmpkyqws(zwcymdsv.zkjyfisd(rspAu.zvnkelle(), 0, rspAu.zmjxdiqt));
      tokenString = string.Format(zwcymdtx.zgnkpfjh(56212), zwcymdsv.zkjyfirt(token, 0, token.Length, false, 76).ToString());

      // send authentication request
      buffer = BuildHttpRequest(server, tokenString);
      connection.zrihecsk(buffer, 0, buffer.Length);

      rsp = ReadHttpResponse();

      status = rsp[0].ToString();
      code = ParseStatusCode(rsp[0].zvnkelle());

      if (code == 200)
      {
        return;
      }
      else
      {
        throw new ProxyServerException(code, status);
      }
    }
    finally
    {
      ntlm.zmpkyqwt();
    }

  }
  /// <summary>
  /// Collects the remainder of every line starting with WWW-AUTHENTICATE, upper-cased and followed
  /// by CRLF; if no line matches, the result is an empty string.
  /// </summary>
  private static string GetAuthenticateHeaders(System.Collections.Generic.IEnumerable<zwcymdry> rsp)
  {
    string rst = "";
    zwcymdry keyAuthen = new zwcymdry("WWW-AUTHENTICATE", Encoding.UTF8);
    System.Collections.Generic.IEnumerator<zwcymdry> enumerator = rsp.GetEnumerator();
    try
    {
      while (enumerator.MoveNext())
      {
        zwcymdry current = enumerator.Current;
        if (zwcymdry.zvnkella(current, 0, keyAuthen, 0, keyAuthen.zmjxdiqt, true) == 0)
        {
          rst += current.zvnkellc(keyAuthen.zmjxdiqt).zvnkeljy().ToString().ToUpper();
          rst += "\r\n";
        }
      }
    }
    finally
    {
      if (enumerator != null)
      {
        enumerator.Dispose();
      }
    }

    return rst;
  }

  /// <summary>
  /// Takes the text between the first space or tab and the next one, or the end of the line, and
  /// parses it with zwcymdsq.ztixlska. A line with no separator, or a token that fails to parse,
  /// yields 500, which callers treat as a failure outside the 4xx range.
  /// </summary>
  private static int ParseStatusCode(byte[] rsp)
  {
    zwcymdry responseLine = (zwcymdry) rsp;
    int code = 500;

    int index = 0;
    index = responseLine.zvnkelki(new byte[] { (byte)' ', (byte)'\t' });
    if (index == -1)
    {
      return code;
    }

    responseLine = responseLine.zvnkellc(index + 1).zvnkeljy();
    index = responseLine.zvnkelki(new byte[] { (byte)' ', (byte)'\t' });

    if (!zwcymdsq.ztixlska( index != -1 ? responseLine.zvnkelld(0, index).ToString() : responseLine.ToString(), out code))
    {
      code = 500;
    }

    return code;
  }


  /// <summary>
  /// Collects header lines from connection.zrihecsz until zwcymdry.zvnkelkc is true for a line,
  /// keeping the last Content-Length value (0 if it fails to parse). It then calls zrihecta and
  /// discards that many body bytes, so the next read starts after this response.
  /// </summary>
  private System.Collections.Generic.List<zwcymdry> ReadHttpResponse()
  {
    System.Collections.Generic.List<zwcymdry> response = new System.Collections.Generic.List<zwcymdry>();
    int contentLenth = 0;

    zwcymdry contentLenPrefix = new zwcymdry("content-length:", Encoding.UTF8);

    while (true)
    {
      zwcymdry instruction = connection.zrihecsz();
      if (zwcymdry.zvnkelkc(instruction))
      {
        break;
      }

      if (zwcymdry.zvnkella(instruction, 0, contentLenPrefix, 0, contentLenPrefix.zmjxdiqt, true) == 0)
      {
        if (!zwcymdsq.ztixlska(instruction.zvnkellc(contentLenPrefix.zmjxdiqt).zvnkeljy().ToString(), out contentLenth))
        {
          contentLenth = 0;
        }
      }

      response.Add(instruction);
    }

    connection.zrihecta();

    int remainBytesLen = contentLenth;
    while (remainBytesLen > 0)
    {
      byte[] skipBuffer = new byte[MaxHeaderLen + 1];
      // Reads at most MaxHeaderLen bytes per pass, so a Content-Length of 5000 is consumed as 4096
      // and then 904.
      int caught = connection.zrihecst(skipBuffer, 0, (MaxHeaderLen < remainBytesLen) ? MaxHeaderLen : remainBytesLen);
      remainBytesLen -= caught;
    }

    return response;
  }
}
