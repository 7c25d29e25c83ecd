/*
 * Opens a TCP connection for an SmtpClient to an SMTP server, either directly or through a SOCKS4,
 * SOCKS5 or HTTP proxy, and hands the resulting zjlihygz to the caller. The static Connect methods
 * create a short-lived SmtpConnector and go from server to host to address, trying each candidate
 * in order and stopping at the first success. A SmtpTerminatedException ends the search at once.
 * Each address attempt replaces the socket and connection held in the instance fields, and proxy
 * handshakes then run over that connection. DetachConnection takes the connection out of the
 * instance, so the final Close leaves it open while still disposing whatever a failed attempt left
 * behind.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Collections;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using EASendMail;

namespace Esps
{
  /// <summary>
  /// Single-use helper that owns at most one socket and one connection at a time; instances are
  /// created only inside the static Connect methods and closed in their finally blocks.
  /// </summary>
  internal class SmtpConnector
  {
    private SmtpClient client;
    /// <summary>
    /// Set by ConnectToAddress once a socket has connected. Proxy handshakes write and read through
    /// it, and DetachConnection hands it out and clears it.
    /// </summary>
    private zjlihygz connection;
    /// <summary>
    /// Holds the socket only while it is being created and connected; ConnectToAddress clears it
    /// once the connection has taken the socket over.
    /// </summary>
    private Socket socket;
    /// <summary>
    /// Replaced in ConnectToServer before any socket is opened, so each connection built in
    /// ConnectToAddress receives the server currently being tried.
    /// </summary>
    private SmtpServer currentServer = (SmtpServer) "";

    private SmtpConnector(SmtpClient client) => this.client = client;

    /// <summary>
    /// Disposes the connection first, then the raw socket. Both fields are nulled, so calling Close
    /// twice, or after DetachConnection, does nothing further.
    /// </summary>
    private void Close()
    {
      if (this.connection != null)
      {
        this.connection.Dispose();
        this.connection = null;
      }
      if (this.socket == null)
        return;
      try
      {
        // Shutdown can throw on a socket that never connected; the empty catch swallows that so
        // the finally block still closes and clears the socket.
        this.socket.Shutdown(SocketShutdown.Both);
      }
      catch
      {
      }
      finally
      {
        this.socket.Close();
        this.socket = null;
      }
    }

    /// <summary>
    /// Tries the single server and returns its detached connection. If any step throws, the
    /// exception propagates and Close in the finally block disposes the partial connection or
    /// socket.
    /// </summary>
    public static zjlihygz Connect(SmtpClient client, SmtpServer server)
    {
      SmtpConnector connector = new SmtpConnector(client);
      try
      {
        connector.ConnectToServer(server);
        // Detaching before the finally block runs nulls the field, so the following Close does not
        // dispose the connection being returned.
        return connector.DetachConnection();
      }
      finally
      {
        connector.Close();
      }
    }

    /// <summary>
    /// Same as the single-server overload, but ConnectToAnyServer tries the array in order and
    /// returns the first server that connects.
    /// </summary>
    public static zjlihygz Connect(SmtpClient client, SmtpServer[] servers)
    {
      SmtpConnector connector = new SmtpConnector(client);
      try
      {
        connector.ConnectToAnyServer(servers);
        return connector.DetachConnection();
      }
      finally
      {
        connector.Close();
      }
    }

    /// <summary>
    /// Transfers ownership of the connection to the caller. When no attempt produced a connection,
    /// it throws SocketException with code 10057 instead of returning null.
    /// </summary>
    private zjlihygz DetachConnection()
    {
      if (this.connection == null)
        throw new SocketException(10057);
      zjlihygz detached = this.connection;
      this.connection = null;
      return detached;
    }

    /// <summary>
    /// Tries each host name in order and stops at the first success. An empty or null list throws
    /// SocketException 11001 before any attempt.
    /// </summary>
    private void ConnectToAnyHost(string[] hosts, int port)
    {
      if (hosts == null || hosts.Length == 0)
        throw new SocketException(11001);
      for (int index = 0; index < hosts.Length; ++index)
      {
        try
        {
          this.ConnectToHost(hosts[index], port);
          break;
        }
        catch (Exception ex)
        {
          // Failures on all but the last host are swallowed so the next host is tried. The last
          // host's exception, or any SmtpTerminatedException, is rethrown unchanged.
          if (ex is SmtpTerminatedException || index == hosts.Length - 1)
            throw;
        }
      }
    }

    /// <summary>
    /// A host that zjlihyfz.zkgrhaux turns into an IPAddress is connected to directly; otherwise
    /// the name is resolved through DNS and every returned address becomes a candidate.
    /// </summary>
    private void ConnectToHost(string host, int port)
    {
      IPAddress address;
      if (zjlihyfz.zkgrhaux(host, out address))
      {
        this.ConnectToAddress(address, port);
      }
      else
      {
        IPAddress[] addressList = Dns.GetHostEntry(host).AddressList;
        if (addressList == null || addressList.Length == 0)
          throw new SocketException(11001);
        // The client's IPv6Policy decides which resolved addresses are tried and in what order
        // before ConnectToAnyAddress walks them.
        IPAddress[] orderedAddresses = SmtpConnector.OrderAddresses(addressList, this.client.IPv6Policy);
        this.ConnectToAnyAddress(orderedAddresses, port);
      }
    }

    /// <summary>
    /// IPv6_Default keeps the DNS order; IPv6_Disable drops every IPv6 address; any other policy
    /// keeps all addresses but moves IPv6 to the front. Example: [v4a, v6a, v4b] becomes [v4a, v4b]
    /// when disabled, or [v6a, v4a, v4b] otherwise. Disabling IPv6 on an IPv6-only answer yields an
    /// empty array, which ConnectToAnyAddress rejects with SocketException 11001.
    /// </summary>
    private static IPAddress[] OrderAddresses(IPAddress[] addresses, IPv6PolicyOptions policy)
    {
      if (policy == IPv6PolicyOptions.IPv6_Default)
        return addresses;
      List<IPAddress> ipAddressList = new List<IPAddress>();
      if (policy == IPv6PolicyOptions.IPv6_Disable)
      {
        for (int index = 0; index < addresses.Length; ++index)
        {
          IPAddress ipAddress = addresses[index];
          if (ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
            ipAddressList.Add(ipAddress);
        }
        return ipAddressList.ToArray();
      }
      // Non-default, non-disable policy: IPv6 first, then IPv4, then any other address family. The
      // three passes each keep DNS order within their group.
      for (int index = 0; index < addresses.Length; ++index)
      {
        IPAddress ipAddress = addresses[index];
        if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
          ipAddressList.Add(ipAddress);
      }
      for (int index = 0; index < addresses.Length; ++index)
      {
        IPAddress ipAddress = addresses[index];
        if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
          ipAddressList.Add(ipAddress);
      }
      for (int index = 0; index < addresses.Length; ++index)
      {
        IPAddress address = addresses[index];
        if (address.AddressFamily != AddressFamily.InterNetworkV6 && address.AddressFamily != AddressFamily.InterNetwork)
          ipAddressList.Add(address);
      }
      return ipAddressList.ToArray();
    }

    /// <summary>
    /// Connects to the first address that accepts. A success is logged through
    /// client.znlutajj.zbhtvugv, and each swallowed failure's message is logged through zbhtvugw
    /// before the next address is tried.
    /// </summary>
    private void ConnectToAnyAddress(IPAddress[] addresses, int port)
    {
      if (addresses == null || addresses.Length == 0)
        throw new SocketException(11001);
      for (int index = 0; index < addresses.Length; ++index)
      {
        try
        {
          this.ConnectToAddress(addresses[index], port);
          this.client.znlutajj.zbhtvugv(jlihyhg.zraituxv(6171));
          break;
        }
        catch (Exception ex)
        {
          // As in the host loop, a SmtpTerminatedException or a failure on the last address is
          // rethrown instead of being logged and skipped.
          if (ex is SmtpTerminatedException || index == addresses.Length - 1)
            throw;
          else
            this.client.znlutajj.zbhtvugw(ex.Message);
        }
      }
    }

    /// <summary>
    /// Connects asynchronously, but the calling thread still blocks until the attempt finishes.
    /// </summary>
    private void ConnectToAddress(IPAddress address, int port)
    {
      this.CreateSocket(address);
      IPEndPoint ipEndPoint = new IPEndPoint(address, port);
      IAsyncResult asyncResult = this.socket.BeginConnect(ipEndPoint, null, null);
      // Waits in 100 ms slices and calls client.zfannahi between them, so the client gets control
      // while a slow connect is pending. An exception thrown from zfannahi leaves the loop and the
      // socket is closed by the caller's Close.
      while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
        this.client.zfannahi();
      // EndConnect rethrows any connect failure, so a connection is only built for a socket that
      // actually connected.
      this.socket.EndConnect(asyncResult);
      // The connection is built from the client, the socket and currentServer, which
      // ConnectToServer must have set beforehand.
      this.connection = zjlihygz.zbrvvags(this.client, this.socket, this.currentServer);
      // Nulling the field moves ownership of the socket to the connection, so Close disposes the
      // connection and does not close the socket separately.
      this.socket = null;
    }

    private void CreateSocket(IPAddress address)
    {
      // Disposes any socket or connection left by a previous address, host or proxy attempt before
      // a new socket is created.
      this.Close();
      this.socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      // BindEndPoint is used only when its family matches the target address; otherwise
      // BindEndPoint6 is tried. A socket matching neither is left unbound, so the OS picks the
      // local endpoint.
      if (this.client.BindEndPoint != null && address.AddressFamily == this.client.BindEndPoint.AddressFamily)
      {
        this.socket.Bind(this.client.BindEndPoint);
        return;
      }
      if (this.client.BindEndPoint6 != null && address.AddressFamily == this.client.BindEndPoint6.AddressFamily)
        this.socket.Bind(this.client.BindEndPoint6);
    }

    /// <summary>
    /// Server-level failover with the same rule as the host and address loops. An empty array
    /// leaves the loop without an attempt, so Connect then fails in DetachConnection.
    /// </summary>
    private void ConnectToAnyServer(SmtpServer[] servers)
    {
      for (int index = 0; index < servers.Length; ++index)
      {
        try
        {
          this.ConnectToServer(servers[index]);
          break;
        }
        catch (Exception ex)
        {
          if (ex is SmtpTerminatedException || index == servers.Length - 1)
            throw;
        }
      }
    }

    /// <summary>
    /// A null server throws ArgumentNullException. The server's conversation string is logged
    /// before any network activity.
    /// </summary>
    private void ConnectToServer(SmtpServer server)
    {
      if (server == null)
        throw new ArgumentNullException(jlihyhg.zraituxv(6302));
      this.client.znlutajj.zbhtvugy(server.ToConversationString());
      // Also published on client.CurrentSmtpServer, which is updated for every server tried,
      // including ones that later fail.
      this.currentServer = server;
      this.client.CurrentSmtpServer = this.currentServer;
      // Without a SocksProxyServer, server.Server and server.Port are connected to directly;
      // otherwise the TCP connection goes to the proxy and the proxy is asked to reach
      // server.Server.
      if (string.IsNullOrEmpty(server.SocksProxyServer))
      {
        this.client.znlutajj.zbhtvugv(string.Format(jlihyhg.zraituxv(6473), server.Server, server.Port));
        this.ConnectToHost(server.Server, server.Port);
      }
      else
      {
        this.client.znlutajj.zbhtvugv(string.Format(jlihyhg.zraituxv(6510), server.SocksProxyServer, server.SocksProxyPort));
        this.ConnectThroughProxy(server);
      }
    }

    private void ConnectThroughProxy(SmtpServer server)
    {
      switch (server.ProxyProtocol)
      {
        case SocksProxyProtocol.Socks4:
          this.ConnectSocks4(server);
          break;
        case SocksProxyProtocol.Socks5:
          this.ConnectSocks5(server);
          break;
        // Any ProxyProtocol other than Socks4 or Socks5 falls through to the HTTP proxy path.
        default:
          this.ConnectHttp(server);
          break;
      }
    }

    /// <summary>
    /// The SOCKS4 request carries only a 4-byte address, so the target must be IPv4. A literal that
    /// is not IPv4 throws before contacting the proxy. A host name is resolved locally and its IPv4
    /// addresses are tried one by one.
    /// </summary>
    private void ConnectSocks4(SmtpServer server)
    {
      IPAddress address;
      if (zjlihyfz.zkgrhaux(server.Server, out address))
      {
        if (address.AddressFamily != AddressFamily.InterNetwork)
          throw new Exception(jlihyhg.zraituxv(6591));
        this.ConnectToHost(server.SocksProxyServer, server.SocksProxyPort);
        this.SendSocks4Request(address, server.Port, server.SocksProxyUser);
      }
      else
      {
        // Every IPv4 candidate reconnects to the proxy, because ConnectToHost replaces any earlier
        // connection through CreateSocket. Non-IPv4 entries are skipped without an attempt.
        IPHostEntry ipHostEntry = Dns.GetHostEntry(server.Server);
        for (int index = 0; index < ipHostEntry.AddressList.Length; ++index)
        {
          try
          {
            if (ipHostEntry.AddressList[index].AddressFamily == AddressFamily.InterNetwork)
            {
              this.ConnectToHost(server.SocksProxyServer, server.SocksProxyPort);
              this.SendSocks4Request(ipHostEntry.AddressList[index], server.Port, server.SocksProxyUser);
              return;
            }
          }
          catch (Exception ex)
          {
            if (ex is SmtpTerminatedException || index == ipHostEntry.AddressList.Length - 1)
              throw;
          }
        }
        // Reached when no IPv4 address was found; a failure on the last entry is rethrown inside
        // the loop instead.
        throw new Exception(jlihyhg.zraituxv(6591));
      }
    }

    /// <summary>
    /// SOCKS4 CONNECT layout: version 4, command 1, port, 4 address bytes, user id, and a
    /// terminating zero byte. That gives 9 + user length bytes. Example: user "ab" gives an 11-byte
    /// request.
    /// </summary>
    private byte[] BuildSocks4Request(IPAddress address, int port, string user)
    {
      byte[] userBytes = Encoding.ASCII.GetBytes(user);
      byte[] request = new byte[9 + userBytes.Length];
      int index = 0;
      request[index++] = 4;
      request[index++] = 1;
      // BitConverter yields the port in host byte order; copying it backwards puts it in network
      // order on a little-endian machine. Example: port 25 = 0x0019 gives bytes [0x19, 0x00],
      // written as 0x00 0x19.
      byte[] portBytes = BitConverter.GetBytes((ushort) port);
      for (int portIndex = portBytes.Length - 1; portIndex >= 0; --portIndex)
        request[index++] = portBytes[portIndex];
      foreach (byte num in address.GetAddressBytes())
        request[index++] = num;
      foreach (byte num in userBytes)
        request[index++] = num;
      // The index here is the last slot, so the terminating zero byte fills the array exactly.
      request[index] = 0;
      return request;
    }

    /// <summary>
    /// Only byte 1, the SOCKS4 status, is examined. Code 90 means success; 91, 92, 93 and anything
    /// else throw ProxyServerException carrying that code.
    /// </summary>
    private void CheckSocks4Reply(byte[] reply)
    {
      byte num = reply[1];
      if (num == 90)
        return;
      switch (num)
      {
        case 91:
          throw new ProxyServerException(num, jlihyhg.zraituxv(6746));
        case 92:
          throw new ProxyServerException(num, jlihyhg.zraituxv(6706));
        case 93:
          throw new ProxyServerException(num, jlihyhg.zraituxv(6892));
        default:
          throw new ProxyServerException(num, jlihyhg.zraituxv(6802));
      }
    }

    private void SendSocks4Request(IPAddress address, int port, string user)
    {
      byte[] request = this.BuildSocks4Request(address, port, user);
      this.connection.zbrvvagt(request, 0, request.Length);
      // A SOCKS4 reply is a fixed 8 bytes; the call is passed true so that all 8 are read before
      // the status is checked.
      byte[] reply = new byte[8];
      this.connection.zbrvvahk(reply, 0, reply.Length, true);
      this.CheckSocks4Reply(reply);
    }

    /// <summary>
    /// SOCKS5 handshake over the proxy connection, in three steps: method greeting, optional
    /// username/password sub-negotiation, then CONNECT with the target address.
    /// </summary>
    private void ConnectSocks5(SmtpServer server)
    {
      this.ConnectToHost(server.SocksProxyServer, server.SocksProxyPort);
      // Username/password is offered only when both a non-empty user and a non-empty password are
      // set.
      byte[] greeting = this.BuildSocks5Greeting(server.SocksProxyUser.Length > 0 && !string.IsNullOrEmpty(server.SocksProxyPassword));
      this.connection.zbrvvagt(greeting, 0, greeting.Length);
      byte[] methodReply = new byte[2];
      this.connection.zbrvvahk(methodReply, 0, methodReply.Length, true);
      // Method 255 means the proxy accepted none of the offered methods. Method 2 means it
      // requires the username/password exchange. Any other value goes straight to the CONNECT
      // request.
      if (methodReply[1] == 255)
        throw new ProxyServerException(255, jlihyhg.zraituxv(7018));
      // The proxy may ask for credentials even when none were offered; missing credentials then
      // throw with code 2 instead of sending an empty login.
      if (methodReply[1] == 2)
      {
        if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
          throw new ProxyServerException(2, jlihyhg.zraituxv(6947));
        byte[] authRequest = this.BuildSocks5AuthRequest(server);
        this.connection.zbrvvagt(authRequest, 0, authRequest.Length);
        byte[] authReply = new byte[2];
        this.connection.zbrvvahk(authReply, 0, authReply.Length, true);
        if (authReply[1] != 0)
          throw new ProxyServerException(authReply[1], jlihyhg.zraituxv(7147));
      }
      byte[] connectRequest = this.BuildSocks5ConnectRequest(server);
      this.connection.zbrvvagt(connectRequest, 0, connectRequest.Length);
      // Only the first 5 reply bytes are read at first. The fifth byte is enough to know how long
      // the bound-address field is when its type is a domain name.
      byte[] connectReply = new byte[5];
      this.connection.zbrvvahk(connectReply, 0, connectReply.Length, true);
      this.CheckSocks5Reply(connectReply);
      // The rest of the reply is read and discarded, so the next read on the connection starts at
      // the SMTP server's data.
      byte[] remaining = new byte[this.GetSocks5RemainingLength(connectReply)];
      this.connection.zbrvvahk(remaining, 0, remaining.Length, true);
    }

    /// <summary>
    /// Bytes still to read after the first 5, chosen by the address type in reply[3]. IPv4 (1): 3
    /// address bytes + 2 port = 5. IPv6 (4): 15 + 2 = 17. Otherwise reply[4] is a length byte, so a
    /// 10-character name needs 10 + 2 = 12.
    /// </summary>
    private int GetSocks5RemainingLength(byte[] reply)
    {
      byte num = reply[3];
      if (num == 1)
        return 5;
      return num == 4 ? 17 : reply[4] + 2;
    }

    /// <summary>
    /// Byte 1 is the SOCKS5 reply code. Zero is success; codes 1 to 8 each get their own message,
    /// and any other value gets a general one. All failures carry the code in ProxyServerException.
    /// </summary>
    private void CheckSocks5Reply(byte[] reply)
    {
      byte num = reply[1];
      if (num == 0)
        return;
      switch (num)
      {
        case 1:
          throw new ProxyServerException(num, jlihyhg.zraituxv(1122));
        case 2:
          throw new ProxyServerException(num, jlihyhg.zraituxv(1087));
        case 3:
          throw new ProxyServerException(num, jlihyhg.zraituxv(1278));
        case 4:
          throw new ProxyServerException(num, jlihyhg.zraituxv(1242));
        case 5:
          throw new ProxyServerException(num, jlihyhg.zraituxv(1224));
        case 6:
          throw new ProxyServerException(num, jlihyhg.zraituxv(1206));
        case 7:
          throw new ProxyServerException(num, jlihyhg.zraituxv(863));
        case 8:
          throw new ProxyServerException(num, jlihyhg.zraituxv(832));
        default:
          throw new ProxyServerException(num, jlihyhg.zraituxv(783));
      }
    }

    /// <summary>
    /// Builds a SOCKS5 CONNECT request as version 5, command 1, reserved 0, address type, address,
    /// and big-endian port. IP literals must be IPv4 or IPv6 or an exception is thrown.
    /// </summary>
    private byte[] BuildSocks5ConnectRequest(SmtpServer server)
    {
      byte[] portBytes = BitConverter.GetBytes((ushort) server.Port);
      IPAddress address;
      if (zjlihyfz.zkgrhaux(server.Server, out address))
      {
        if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6)
          throw new Exception(jlihyhg.zraituxv(911));
        byte[] addressBytes = address.GetAddressBytes();
        // 4 header bytes + address + 2 port bytes: 10 bytes for IPv4 and 22 bytes for IPv6.
        byte[] request = new byte[6 + addressBytes.Length];
        int index = 0;
        request[index++] = 5;
        request[index++] = 1;
        request[index++] = 0;
        // Address type 1 marks IPv4 and 4 marks IPv6; this matches the two families allowed by the
        // check above.
        request[index++] = address.AddressFamily == AddressFamily.InterNetwork ? (byte) 1 : (byte) 4;
        for (int addressIndex = 0; addressIndex < addressBytes.Length; ++addressIndex)
          request[index++] = addressBytes[addressIndex];
        for (int portIndex = portBytes.Length - 1; portIndex >= 0; --portIndex)
          request[index++] = portBytes[portIndex];
        return request;
      }
      // A host name that is not an IP literal is sent as address type 3, so the proxy resolves it,
      // not this machine.
      byte[] hostBytes = Encoding.ASCII.GetBytes(server.Server);
      // The extra byte is the name-length prefix. Example: "mail.example.com" (16 bytes) gives 4 +
      // 1 + 16 + 2 = 23 bytes.
      byte[] hostRequest = new byte[7 + hostBytes.Length];
      int hostIndex = 0;
      hostRequest[hostIndex++] = 5;
      hostRequest[hostIndex++] = 1;
      hostRequest[hostIndex++] = 0;
      hostRequest[hostIndex++] = 3;
      hostRequest[hostIndex++] = (byte) hostBytes.Length;
      for (int index = 0; index < hostBytes.Length; ++index)
        hostRequest[hostIndex++] = hostBytes[index];
      for (int portIndex = portBytes.Length - 1; portIndex >= 0; --portIndex)
        hostRequest[hostIndex++] = portBytes[portIndex];
      return hostRequest;
    }

    /// <summary>
    /// Username/password sub-negotiation: version 1, user length, user, password length, password.
    /// Example: user "ab" and password "xyz" give 2 + 3 + 3 = 8 bytes.
    /// </summary>
    private byte[] BuildSocks5AuthRequest(SmtpServer server)
    {
      byte[] userBytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
      byte[] passwordBytes = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
      byte[] request = new byte[userBytes.Length + passwordBytes.Length + 3];
      int index = 0;
      request[index++] = 1;
      request[index++] = (byte) userBytes.Length;
      for (int userIndex = 0; userIndex < userBytes.Length; ++userIndex)
        request[index++] = userBytes[userIndex];
      request[index++] = (byte) passwordBytes.Length;
      for (int passwordIndex = 0; passwordIndex < passwordBytes.Length; ++passwordIndex)
        request[index++] = passwordBytes[passwordIndex];
      return request;
    }

    /// <summary>
    /// Offers only method 0 as [5, 1, 0], or methods 0 and 2 as [5, 2, 0, 2] when credentials are
    /// present.
    /// </summary>
    private byte[] BuildSocks5Greeting(bool withCredentials)
    {
      byte[] greeting = new byte[withCredentials ? 4 : 3];
      int index = 0;
      greeting[index++] = 5;
      greeting[index++] = withCredentials ? (byte) 2 : (byte) 1;
      greeting[index++] = 0;
      if (withCredentials)
        greeting[index++] = 2;
      return greeting;
    }

    /// <summary>
    /// Assembles the HTTP CONNECT request text from fixed pieces, the target host and the port. The
    /// authorization line is inserted only when it is non-empty, before the final piece.
    /// </summary>
    private byte[] BuildHttpConnectRequest(SmtpServer server, string authorization = null)
    {
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.Append(string.Format(jlihyhg.zraituxv(32478), server.Server, server.Port));
      stringBuilder.Append(jlihyhg.zraituxv(32443));
      stringBuilder.Append(string.Format(jlihyhg.zraituxv(32411), server.Server, server.Port));
      stringBuilder.Append(jlihyhg.zraituxv(32628));
      stringBuilder.Append(jlihyhg.zraituxv(32395));
      if (!string.IsNullOrEmpty(authorization))
        stringBuilder.Append(authorization);
      stringBuilder.Append(jlihyhg.zraituxv(32600));
      return Encoding.ASCII.GetBytes(stringBuilder.ToString());
    }

    /// <summary>
    /// HTTP proxy path. It connects to the proxy, sends CONNECT with a Basic header if credentials
    /// exist, and parses the status from the first response line. 200 means the tunnel is open.
    /// </summary>
    private void ConnectHttp(SmtpServer server)
    {
      this.ConnectToHost(server.SocksProxyServer, server.SocksProxyPort);
      // BuildBasicAuthorization returns null without both credentials, so the first request then
      // carries no authorization line.
      byte[] request = this.BuildHttpConnectRequest(server, this.BuildBasicAuthorization(server));
      this.connection.zbrvvagt(request, 0, request.Length);
      List<zjlihyfh> response = this.ReadResponse();
      string statusLine = response[0].ToString();
      int status = SmtpConnector.ParseStatusCode(response[0].zxrcyopj());
      if (status == 200)
        return;
      // For a 4xx answer, a second scheme is attempted only when credentials are present and the
      // proxy's advertised schemes include it; any other status throws with the raw status line.
      if (status >= 400 && status < 500)
      {
        if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
          throw new ProxyServerException(status, statusLine);
        if (SmtpConnector.GetAuthenticateSchemes(response).IndexOf(jlihyhg.zraituxv(32605)) != -1)
        {
          // When IsConnectionClosed matches the response headers, the proxy connection is replaced
          // before the negotiation reuses this.connection.
          if (this.IsConnectionClosed(response))
            this.ConnectToHost(server.SocksProxyServer, server.SocksProxyPort);
          this.NegotiateHttpAuthentication(server);
        }
        else
          throw new ProxyServerException(status, statusLine + jlihyhg.zraituxv(32578));
      }
      else
        throw new ProxyServerException(status, statusLine);
    }

    /// <summary>
    /// Scans the response for either of two header names, comparing the name prefix with case
    /// ignored. It returns true when the value after that prefix equals the string 30819, again
    /// ignoring case.
    /// </summary>
    private bool IsConnectionClosed(IEnumerable<zjlihyfh> headers)
    {
      zjlihyfh firstHeader = new zjlihyfh(jlihyhg.zraituxv(32652), Encoding.UTF8);
      zjlihyfh secondHeader = new zjlihyfh(jlihyhg.zraituxv(30839), Encoding.UTF8);
      using (IEnumerator<zjlihyfh> enumerator = headers.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          zjlihyfh current = enumerator.Current;
          if (zjlihyfh.zxrcyopf(current, 0, firstHeader, 0, firstHeader.zbtwujwq, true) == 0)
          {
            if (zjlihyfh.zxrcyopd(current.zxrcyoph(firstHeader.zbtwujwq).zxrcyood(), (zjlihyfh) jlihyhg.zraituxv(30819), true) == 0)
              return true;
          }
          else if (zjlihyfh.zxrcyopf(current, 0, secondHeader, 0, secondHeader.zbtwujwq, true) == 0 && zjlihyfh.zxrcyopd(current.zxrcyoph(secondHeader.zbtwujwq).zxrcyood(), (zjlihyfh) jlihyhg.zraituxv(30819), true) == 0)
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Joins user and password with byte 58 (ASCII colon), encodes the joined bytes with
    /// zjlihyge.zdkjuhuy and formats the result into the header text. It returns null when either
    /// credential is null or empty.
    /// </summary>
    private string BuildBasicAuthorization(SmtpServer server)
    {
      if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
        return null;
      byte[] userBytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
      byte[] passwordBytes = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
      byte[] buffer = new byte[userBytes.Length + 1 + passwordBytes.Length];
      Buffer.BlockCopy(userBytes, 0, buffer, 0, userBytes.Length);
      buffer[userBytes.Length] = 58;
      Buffer.BlockCopy(passwordBytes, 0, buffer, userBytes.Length + 1, passwordBytes.Length);
      return string.Format(jlihyhg.zraituxv(30797), zjlihyge.zdkjuhuy(buffer, 0, buffer.Length, false, 76).ToString());
    }

    /// <summary>
    /// Single-request variant of the HTTP path: sends CONNECT with the Basic header and throws
    /// ProxyServerException for any status other than 200.
    /// </summary>
    private void ConnectHttpBasic(SmtpServer server)
    {
      string authorization = this.BuildBasicAuthorization(server);
      byte[] request = this.BuildHttpConnectRequest(server, authorization);
      this.connection.zbrvvagt(request, 0, request.Length);
      List<zjlihyfh> response = this.ReadResponse();
      string statusLine = response[0].ToString();
      int status = SmtpConnector.ParseStatusCode(response[0].zxrcyopj());
      if (status != 200)
        throw new ProxyServerException(status, statusLine);
    }

    /// <summary>
    /// Returns the value of the first header whose name matches, with case ignored. When the value
    /// contains a space (byte 32), only the text after the first space is kept. Without a matching
    /// header it returns zjlihyfh.zcpxtjaz.
    /// </summary>
    private zjlihyfh GetAuthenticateChallenge(IEnumerable<zjlihyfh> headers)
    {
      zjlihyfh header = new zjlihyfh(jlihyhg.zraituxv(31250), Encoding.UTF8);
      using (IEnumerator<zjlihyfh> enumerator = headers.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          zjlihyfh current = enumerator.Current;
          if (zjlihyfh.zxrcyopf(current, 0, header, 0, header.zbtwujwq, true) == 0)
          {
            zjlihyfh challenge = current.zxrcyoph(header.zbtwujwq).zxrcyood();
            int spaceIndex = challenge.zxrcyoow(32);
            if (spaceIndex != -1)
              challenge = challenge.zxrcyoph(spaceIndex + 1);
            return challenge;
          }
        }
      }
      return zjlihyfh.zcpxtjaz;
    }

    /// <summary>
    /// Two-round authentication with the handshake object. The first token comes from
    /// ziokgegc(null). The proxy's challenge is decoded through zjlihyge.zdkjuhvi and fed back to
    /// ziokgegc for the second token. Each token is sent in a fresh CONNECT request.
    /// </summary>
    private void NegotiateHttpAuthentication(SmtpServer server)
    {
      zjlihyfq handshake = new zjlihyfq();
      try
      {
        handshake.ziokgefz(jlihyhg.zraituxv(31472), server.SocksProxyUser, server.SocksProxyPassword);
        byte[] token = handshake.ziokgegc(null);
        string authorization = string.Format(jlihyhg.zraituxv(31456), zjlihyge.zdkjuhuy(token, 0, token.Length, false, 76).ToString());
        byte[] request = this.BuildHttpConnectRequest(server, authorization);
        this.connection.zbrvvagt(request, 0, request.Length);
        List<zjlihyfh> response = this.ReadResponse();
        string statusLine = response[0].ToString();
        int status = SmtpConnector.ParseStatusCode(response[0].zxrcyopj());
        if (status == 200)
          return;
        // A 200 after the first token ends the exchange. Anything outside 4xx throws, and a 4xx
        // with no challenge header value also throws.
        if (status < 400 || status >= 500)
          throw new ProxyServerException(status, statusLine);
        zjlihyfh challenge = this.GetAuthenticateChallenge(response);
        if (zjlihyfh.zxrcyoog(challenge))
          throw new ProxyServerException(status, statusLine);
        token = handshake.ziokgegc(zjlihyge.zdkjuhvi(challenge.zxrcyopj(), 0, challenge.zbtwujwq));
        authorization = string.Format(jlihyhg.zraituxv(31456), zjlihyge.zdkjuhuy(token, 0, token.Length, false, 76).ToString());
        request = this.BuildHttpConnectRequest(server, authorization);
        this.connection.zbrvvagt(request, 0, request.Length);
        response = this.ReadResponse();
        statusLine = response[0].ToString();
        status = SmtpConnector.ParseStatusCode(response[0].zxrcyopj());
        if (status != 200)
          throw new ProxyServerException(status, statusLine);
      }
      finally
      {
        // ziokgegd is called on every exit path, whether the tunnel opened or a
        // ProxyServerException was thrown.
        handshake.ziokgegd();
      }
    }

    /// <summary>
    /// Concatenates the upper-cased value of every matching header, each followed by a separator
    /// string. ConnectHttp then searches this text with IndexOf, so the search is effectively
    /// case-insensitive against an upper-case scheme name.
    /// </summary>
    private static string GetAuthenticateSchemes(IEnumerable<zjlihyfh> headers)
    {
      string schemes = "";
      zjlihyfh header = new zjlihyfh(jlihyhg.zraituxv(31548), Encoding.UTF8);
      using (IEnumerator<zjlihyfh> enumerator = headers.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          zjlihyfh current = enumerator.Current;
          if (zjlihyfh.zxrcyopf(current, 0, header, 0, header.zbtwujwq, true) == 0)
          {
            schemes += current.zxrcyoph(header.zbtwujwq).zxrcyood().ToString().ToUpper();
            schemes += jlihyhg.zraituxv(31701);
          }
        }
      }
      return schemes;
    }

    /// <summary>
    /// Takes the token after the first space or tab (bytes 32 and 9) of the status line, up to the
    /// next space or tab, and parses it as an integer. No separator or an unparseable token gives
    /// 500, which the callers treat as a non-4xx failure.
    /// </summary>
    private static int ParseStatusCode(byte[] statusLine)
    {
      zjlihyfh line = (zjlihyfh) statusLine;
      int index = line.zxrcyoon(new byte[2] { 32, 9 });
      if (index == -1)
        return 500;
      line = line.zxrcyoph(index + 1).zxrcyood();
      index = line.zxrcyoon(new byte[2] { 32, 9 });
      string code = index != -1 ? line.zxrcyopi(0, index).ToString() : line.ToString();
      int status;
      if (!zjlihyfz.zkgrhauy(code, out status))
        status = 500;
      return status;
    }

    /// <summary>
    /// Collects response lines until zjlihyfh.zxrcyooh reports the end of the headers. It then
    /// reads and discards as many body bytes as the header matched by contentLengthHeader
    /// announced, so the next request starts on a clean stream.
    /// </summary>
    private List<zjlihyfh> ReadResponse()
    {
      List<zjlihyfh> lines = new List<zjlihyfh>();
      int contentLength = 0;
      zjlihyfh contentLengthHeader = new zjlihyfh(jlihyhg.zraituxv(31652), Encoding.UTF8);
      while (true)
      {
        zjlihyfh line = this.connection.zbrvvahi();
        if (zjlihyfh.zxrcyooh(line))
          break;
        // A later matching header overwrites an earlier one, and an unparseable value resets the
        // count to 0, so no body is read.
        if (zjlihyfh.zxrcyopf(line, 0, contentLengthHeader, 0, contentLengthHeader.zbtwujwq, true) == 0)
        {
          if (!zjlihyfz.zkgrhauy(line.zxrcyoph(contentLengthHeader.zbtwujwq).zxrcyood().ToString(), out contentLength))
            contentLength = 0;
        }
        lines.Add(line);
      }
      this.connection.zbrvvahj();
      int remaining = contentLength;
      // Drains the body in chunks of at most 4096 bytes. Example: a length of 5000 reads 4096 and
      // then 904.
      while (remaining > 0)
      {
        byte[] buffer = new byte[4097];
        int read = this.connection.zbrvvahc(buffer, 0, 4096 > remaining ? remaining : 4096);
        remaining -= read;
      }
      return lines;
    }
  }
}
