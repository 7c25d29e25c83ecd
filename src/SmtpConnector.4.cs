/*
 * Opens a TCP connection to an SMTP server, either directly or through a SOCKS4, SOCKS5 or HTTP
 * proxy, and hands the result back as a zkquxuse wrapper. The static Connect methods create a
 * throwaway connector, run ConnectToServer or ConnectToAnyServer, and then detach the wrapped
 * connection so the final Close does not dispose it. Direct connects resolve a host, order its
 * addresses by the client's IPv6 policy and try each address in turn. Proxy connects first reach
 * the proxy through the same path, then run the proxy handshake over the established connection.
 * The connector's socket and connection fields are shared by all steps, and each new attempt
 * closes the previous one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EASendMail;

/// <summary>
/// Single-use helper: one instance serves one Connect call and keeps the socket and wrapped
/// connection of the current attempt.
/// </summary>
internal class SmtpConnector
{
    /// <summary>
    /// Supplies the IPv6 policy, bind endpoints and logging used while connecting.
    /// </summary>
    private SmtpClient client;

    /// <summary>
    /// Wrapped connection from the last successful TCP connect; owned here until DetachConnection
    /// hands it to the caller.
    /// </summary>
    private zkquxuse connection;

    /// <summary>
    /// Raw socket of an attempt in progress; set back to null once the socket is wrapped into
    /// connection.
    /// </summary>
    private Socket socket;

    /// <summary>
    /// ConnectToServer replaces this before any socket is opened; ConnectToAddress passes it to
    /// zjsuhetv when wrapping the socket.
    /// </summary>
    private SmtpServer currentServer = (SmtpServer)kquxusl.zteftmvp(1336);

    private SmtpConnector(SmtpClient client)
    {
        this.client = client;
    }

    /// <summary>
    /// Releases whatever the current attempt holds; calling it twice or with nothing open does
    /// nothing.
    /// </summary>
    private void Close()
    {
        if (connection != null)
        {
            connection.Dispose();
            connection = null;
        }
        if (!(socket == null))
        {
            // Shutdown errors are ignored, but the finally block still closes the socket and
            // clears the field.
            try
            {
                socket.Shutdown(SocketShutdown.Both);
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
    /// On success, the connection is detached before the finally block runs, so Close only cleans
    /// up after a failure or a half-finished attempt.
    /// </summary>
    public static zkquxuse Connect(SmtpClient client, SmtpServer server)
    {
        SmtpConnector connector = new SmtpConnector(client);
        try
        {
            connector.ConnectToServer(server);
            return connector.DetachConnection();
        }
        finally
        {
            connector.Close();
        }
    }

    /// <summary>
    /// Same as the single-server overload, but it tries each server in array order until one
    /// connects.
    /// </summary>
    public static zkquxuse Connect(SmtpClient client, SmtpServer[] servers)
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
    /// Clearing the field moves ownership to the caller, which keeps Close from disposing a
    /// connection that is being returned.
    /// </summary>
    private zkquxuse DetachConnection()
    {
        if (connection == null)
        {
            // Reached if no connect step produced a connection.
            throw new SocketException(10057);
        }
        zkquxuse result = connection;
        connection = null;
        return result;
    }

    /// <summary>
    /// Tries hosts in order and stops at the first success. Earlier failures are swallowed, but the
    /// last host's exception is rethrown. An SmtpTerminatedException ends the loop at once,
    /// whatever host it came from.
    /// </summary>
    private void ConnectToAnyHost(string[] hosts, int port)
    {
        if (hosts == null || hosts.Length == 0)
        {
            throw new SocketException(11001);
        }
        for (int i = 0; i < hosts.Length; i++)
        {
            try
            {
                ConnectToHost(hosts[i], port);
                break;
            }
            catch (Exception ex)
            {
                if (ex is SmtpTerminatedException || i == hosts.Length - 1)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// If zkquxure.zjtiwcyd yields an address for host, that address is used directly, with no DNS
    /// lookup and no policy ordering. Otherwise the host is resolved and its addresses are ordered
    /// and tried in turn.
    /// </summary>
    private void ConnectToHost(string host, int port)
    {
        IPAddress ip;
        if (zkquxure.zjtiwcyd(host, out ip))
        {
            ConnectToAddress(ip, port);
            return;
        }
        IPAddress[] addressList = Dns.GetHostEntry(host).AddressList;
        if (addressList == null || addressList.Length == 0)
        {
            throw new SocketException(11001);
        }
        // After IPv6_Disable filtering the list can be empty, and then ConnectToAnyAddress throws.
        addressList = OrderAddresses(addressList, client.IPv6Policy);
        ConnectToAnyAddress(addressList, port);
    }

    /// <summary>
    /// The IPv6 policy returns the resolver's order unchanged. IPv6_Disable drops IPv6 addresses.
    /// Any other policy puts IPv6 addresses first, then IPv4, then any other family, and keeps the
    /// relative order inside each group. Example: [v4a, v6a, v4b] becomes [v6a, v4a, v4b].
    /// </summary>
    private static IPAddress[] OrderAddresses(IPAddress[] addresses, IPv6PolicyOptions policy)
    {
        if (policy == IPv6PolicyOptions.IPv6)
        {
            return addresses;
        }
        List<IPAddress> list = new List<IPAddress>();
        if (policy == IPv6PolicyOptions.IPv6_Disable)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress address = addresses[i];
                if (address.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    list.Add(address);
                }
            }
            return list.ToArray();
        }
        for (int i = 0; i < addresses.Length; i++)
        {
            IPAddress address = addresses[i];
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                list.Add(address);
            }
        }
        for (int i = 0; i < addresses.Length; i++)
        {
            IPAddress address = addresses[i];
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                list.Add(address);
            }
        }
        for (int i = 0; i < addresses.Length; i++)
        {
            IPAddress address = addresses[i];
            if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6)
            {
                list.Add(address);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Failed addresses are logged through zshqqdwa and skipped. Only the last address's failure,
    /// or an SmtpTerminatedException, propagates.
    /// </summary>
    private void ConnectToAnyAddress(IPAddress[] addresses, int port)
    {
        if (addresses == null || addresses.Length == 0)
        {
            throw new SocketException(11001);
        }
        for (int i = 0; i < addresses.Length; i++)
        {
            try
            {
                ConnectToAddress(addresses[i], port);
                client.zcqnlhhv.zshqqdvz(kquxusl.zteftmvp(7425));
                break;
            }
            catch (Exception ex)
            {
                if (ex is SmtpTerminatedException || i == addresses.Length - 1)
                {
                    throw;
                }
                client.zcqnlhhv.zshqqdwa(ex.Message);
            }
        }
    }

    /// <summary>
    /// The connect runs asynchronously and is polled in 100 ms steps. client.zgspheeg runs after
    /// each timed-out wait, so it is called repeatedly while the connect is pending, and an
    /// exception it throws ends the wait.
    /// </summary>
    private void ConnectToAddress(IPAddress address, int port)
    {
        CreateSocket(address);
        IPEndPoint remoteEndPoint = new IPEndPoint(address, port);
        IAsyncResult asyncResult = socket.BeginConnect(remoteEndPoint, null, null);
        while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
        {
            client.zgspheeg();
        }
        // EndConnect rethrows any failure of the asynchronous connect, before a connection is
        // created.
        socket.EndConnect(asyncResult);
        connection = zkquxuse.zjsuhetv(client, socket, currentServer);
        // The socket now belongs to the wrapped connection, so clearing the field keeps Close from
        // shutting it down.
        socket = null;
    }

    /// <summary>
    /// Close runs first, so a retry or a reconnect (as in the HTTP proxy path) disposes the
    /// previous connection and socket. The socket binds to BindEndPoint or BindEndPoint6 only when
    /// that endpoint's family matches the target's. Otherwise it stays unbound.
    /// </summary>
    private void CreateSocket(IPAddress address)
    {
        Close();
        socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        if (client.BindEndPoint != null && address.AddressFamily == client.BindEndPoint.AddressFamily)
        {
            socket.Bind(client.BindEndPoint);
        }
        else if (client.BindEndPoint6 != null && address.AddressFamily == client.BindEndPoint6.AddressFamily)
        {
            socket.Bind(client.BindEndPoint6);
        }
    }

    /// <summary>
    /// Same fallback rule as ConnectToAnyHost, applied to whole servers, with or without their
    /// proxy settings. An empty array leaves no connection, so DetachConnection throws.
    /// </summary>
    private void ConnectToAnyServer(SmtpServer[] servers)
    {
        for (int i = 0; i < servers.Length; i++)
        {
            try
            {
                ConnectToServer(servers[i]);
                break;
            }
            catch (Exception ex)
            {
                if (ex is SmtpTerminatedException || i == servers.Length - 1)
                {
                    throw;
                }
            }
        }
    }

    private void ConnectToServer(SmtpServer server)
    {
        if (server == null)
        {
            throw new ArgumentNullException(kquxusl.zteftmvp(7493));
        }
        client.zcqnlhhv.zshqqdwc(server.ToConversationString());
        // Set before connecting, because ConnectToAddress hands currentServer to the connection
        // wrapper. The client's CurrentSmtpServer then reflects the server being tried, even if
        // that attempt fails.
        currentServer = server;
        client.CurrentSmtpServer = currentServer;
        // The SocksProxy fields also describe an HTTP proxy; an empty proxy server name means a
        // direct connection.
        if (string.IsNullOrEmpty(server.SocksProxyServer))
        {
            client.zcqnlhhv.zshqqdvz(string.Format(kquxusl.zteftmvp(7355), server.Server, server.Port));
            ConnectToHost(server.Server, server.Port);
            return;
        }
        client.zcqnlhhv.zshqqdvz(string.Format(kquxusl.zteftmvp(7324), server.SocksProxyServer, server.SocksProxyPort));
        ConnectThroughProxy(server);
    }

    /// <summary>
    /// Socks4 and Socks5 get their own handshakes; any other protocol value falls through to the
    /// HTTP CONNECT path.
    /// </summary>
    private void ConnectThroughProxy(SmtpServer server)
    {
        SocksProxyProtocol proxyProtocol = server.ProxyProtocol;
        if (proxyProtocol != SocksProxyProtocol.Socks4)
        {
            if (proxyProtocol == SocksProxyProtocol.Socks5)
            {
                ConnectThroughSocks5(server);
            }
            else
            {
                ConnectThroughHttpProxy(server);
            }
        }
        else
        {
            ConnectThroughSocks4(server);
        }
    }

    /// <summary>
    /// A SOCKS4 request carries exactly four address bytes, so the target must be IPv4. A literal
    /// address of another family is rejected. For a host name, each resolved IPv4 address gets a
    /// fresh proxy connection and request, and non-IPv4 entries are skipped. If no IPv4 attempt
    /// succeeds, the exception after the loop is thrown.
    /// </summary>
    private void ConnectThroughSocks4(SmtpServer server)
    {
        IPAddress ip;
        if (zkquxure.zjtiwcyd(server.Server, out ip))
        {
            if (ip.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new Exception(kquxusl.zteftmvp(7388));
            }
            ConnectToHost(server.SocksProxyServer, server.SocksProxyPort);
            SendSocks4Request(ip, server.Port, server.SocksProxyUser);
            return;
        }
        IPHostEntry hostEntry = Dns.GetHostEntry(server.Server);
        for (int i = 0; i < hostEntry.AddressList.Length; i++)
        {
            try
            {
                if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    ConnectToHost(server.SocksProxyServer, server.SocksProxyPort);
                    SendSocks4Request(hostEntry.AddressList[i], server.Port, server.SocksProxyUser);
                    return;
                }
            }
            catch (Exception ex)
            {
                // The last entry's failure is rethrown only when that entry was itself an IPv4
                // attempt; otherwise the loop ends and the exception after it is thrown.
                if (ex is SmtpTerminatedException || i == hostEntry.AddressList.Length - 1)
                {
                    throw;
                }
            }
        }
        throw new Exception(kquxusl.zteftmvp(7388));
    }

    /// <summary>
    /// Layout: version 4, command 1 (connect), port in two bytes, four IPv4 bytes, user id, then a
    /// terminating zero. That totals 9 fixed bytes plus the user id, so user "ab" gives an 11-byte
    /// request. The port bytes from BitConverter are written in reverse. On a little-endian host
    /// this puts the high byte first: port 25 (0x0019) goes out as 00 19.
    /// </summary>
    private byte[] BuildSocks4Request(IPAddress address, int port, string user)
    {
        byte[] userBytes = Encoding.ASCII.GetBytes(user);
        byte[] request = new byte[9 + userBytes.Length];
        int offset = 0;
        request[offset++] = 4;
        request[offset++] = 1;
        byte[] portBytes = BitConverter.GetBytes((ushort)port);
        for (int i = portBytes.Length - 1; i >= 0; i--)
        {
            request[offset++] = portBytes[i];
        }
        byte[] addressBytes = address.GetAddressBytes();
        for (int i = 0; i < addressBytes.Length; i++)
        {
            request[offset++] = addressBytes[i];
        }
        for (int i = 0; i < userBytes.Length; i++)
        {
            request[offset++] = userBytes[i];
        }
        request[offset] = 0;
        return request;
    }

    /// <summary>
    /// In a SOCKS4 reply the second byte is the status. 90 means granted, and 91, 92 and 93 are the
    /// standard rejection codes; any other value goes to the default message.
    /// </summary>
    private void CheckSocks4Reply(byte[] reply)
    {
        byte status = reply[1];
        if (status == 90)
        {
            return;
        }
        switch (status)
        {
            case 91:
                throw new ProxyServerException(status, kquxusl.zteftmvp(7272));
            case 92:
                throw new ProxyServerException(status, kquxusl.zteftmvp(8088));
            case 93:
                throw new ProxyServerException(status, kquxusl.zteftmvp(8150));
            default:
                throw new ProxyServerException(status, kquxusl.zteftmvp(7992));
        }
    }

    /// <summary>
    /// The reply is read into a fixed 8-byte buffer, and only its status byte is checked.
    /// </summary>
    private void SendSocks4Request(IPAddress address, int port, string user)
    {
        byte[] request = BuildSocks4Request(address, port, user);
        connection.zjsuhetw(request, 0, request.Length);
        byte[] reply = new byte[8];
        connection.zjsuheun(reply, 0, reply.Length, throwToTimeout: true);
        CheckSocks4Reply(reply);
    }

    /// <summary>
    /// Runs the SOCKS5 handshake on a connection to the proxy: method greeting, optional
    /// username/password sub-negotiation, then a connect request. The reply is read in two parts,
    /// because the length of the bound address is only known from its header.
    /// </summary>
    private void ConnectThroughSocks5(SmtpServer server)
    {
        ConnectToHost(server.SocksProxyServer, server.SocksProxyPort);
        // Username/password is offered only when both the user and the password are non-empty.
        byte[] greeting = BuildSocks5Greeting(server.SocksProxyUser.Length > 0 && server.SocksProxyPassword.Length > 0);
        connection.zjsuhetw(greeting, 0, greeting.Length);
        byte[] reply = new byte[2];
        connection.zjsuheun(reply, 0, reply.Length, throwToTimeout: true);
        // 0xFF means the proxy accepted none of the offered methods.
        if (reply[1] == byte.MaxValue)
        {
            throw new ProxyServerException(byte.MaxValue, kquxusl.zteftmvp(7836));
        }
        // Method 2 is username/password. If the proxy demands it while credentials are incomplete,
        // the call fails before anything is sent.
        if (reply[1] == 2)
        {
            if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
            {
                throw new ProxyServerException(2, kquxusl.zteftmvp(7893));
            }
            byte[] authRequest = BuildSocks5AuthRequest(server);
            connection.zjsuhetw(authRequest, 0, authRequest.Length);
            reply = new byte[2];
            connection.zjsuheun(reply, 0, reply.Length, throwToTimeout: true);
            // The second byte of the sub-negotiation reply must be 0 for success.
            if (reply[1] != 0)
            {
                throw new ProxyServerException(reply[1], kquxusl.zteftmvp(4437));
            }
        }
        byte[] connectRequest = BuildSocks5ConnectRequest(server);
        connection.zjsuhetw(connectRequest, 0, connectRequest.Length);
        // The first five bytes are version, status, reserved, address type and the first address
        // byte. They are enough to check the status and size the rest of the reply.
        reply = new byte[5];
        connection.zjsuheun(reply, 0, reply.Length, throwToTimeout: true);
        CheckSocks5Reply(reply);
        byte[] boundAddress = new byte[GetSocks5AddressLength(reply)];
        // Reads the rest of the bound address and port only to remove it from the stream before
        // SMTP traffic starts.
        connection.zjsuheun(boundAddress, 0, boundAddress.Length, throwToTimeout: true);
    }

    /// <summary>
    /// This returns the bytes still to read after the 5-byte header, address and 2-byte port
    /// together. IPv4 (type 1): 4 + 2 - 1 = 5. IPv6 (type 4): 16 + 2 - 1 = 17. For a domain name,
    /// the byte already read is its length, so a 10-character name leaves 10 + 2 = 12 bytes.
    /// </summary>
    private int GetSocks5AddressLength(byte[] reply)
    {
        byte addressType = reply[3];
        if (addressType == 1)
        {
            return 5;
        }
        return (addressType == 4) ? 17 : (reply[4] + 2);
    }

    /// <summary>
    /// SOCKS5 reply code 0 is success, and codes 1 to 8 map to their own messages. Other values get
    /// a generic one.
    /// </summary>
    private void CheckSocks5Reply(byte[] reply)
    {
        byte status = reply[1];
        if (status == 0)
        {
            return;
        }
        switch (status)
        {
            case 1:
                throw new ProxyServerException(status, kquxusl.zteftmvp(4312));
            case 2:
                throw new ProxyServerException(status, kquxusl.zteftmvp(4098));
            case 3:
                throw new ProxyServerException(status, kquxusl.zteftmvp(4135));
            case 4:
                throw new ProxyServerException(status, kquxusl.zteftmvp(4172));
            case 5:
                throw new ProxyServerException(status, kquxusl.zteftmvp(4190));
            case 6:
                throw new ProxyServerException(status, kquxusl.zteftmvp(4194));
            case 7:
                throw new ProxyServerException(status, kquxusl.zteftmvp(5032));
            case 8:
                throw new ProxyServerException(status, kquxusl.zteftmvp(4867));
            default:
                throw new ProxyServerException(status, kquxusl.zteftmvp(3003));
        }
    }

    /// <summary>
    /// A name that zkquxure.zjtiwcyd does not turn into an address is sent for the proxy to
    /// resolve. The layout is 05 01 00 03, a length byte, the ASCII name and the port, so
    /// "mx.example" (10 bytes) yields 17 bytes. An address is sent as type 1 (IPv4) or type 4
    /// (IPv6) with its raw bytes, giving 10 or 22 bytes. Any other address family is rejected.
    /// </summary>
    private byte[] BuildSocks5ConnectRequest(SmtpServer server)
    {
        byte[] portBytes = BitConverter.GetBytes((ushort)server.Port);
        IPAddress ip;
        if (!zkquxure.zjtiwcyd(server.Server, out ip))
        {
            byte[] hostBytes = Encoding.ASCII.GetBytes(server.Server);
            byte[] request = new byte[7 + hostBytes.Length];
            int offset = 0;
            request[offset++] = 5;
            request[offset++] = 1;
            request[offset++] = 0;
            request[offset++] = 3;
            request[offset++] = (byte)hostBytes.Length;
            for (int i = 0; i < hostBytes.Length; i++)
            {
                request[offset++] = hostBytes[i];
            }
            for (int i = portBytes.Length - 1; i >= 0; i--)
            {
                request[offset++] = portBytes[i];
            }
            return request;
        }
        if (ip.AddressFamily != AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetworkV6)
        {
            throw new Exception(kquxusl.zteftmvp(3029));
        }
        byte[] addressBytes = ip.GetAddressBytes();
        byte[] addressRequest = new byte[6 + addressBytes.Length];
        int position = 0;
        addressRequest[position++] = 5;
        addressRequest[position++] = 1;
        addressRequest[position++] = 0;
        addressRequest[position++] = (byte)((ip.AddressFamily == AddressFamily.InterNetwork) ? 1 : 4);
        for (int i = 0; i < addressBytes.Length; i++)
        {
            addressRequest[position++] = addressBytes[i];
        }
        for (int i = portBytes.Length - 1; i >= 0; i--)
        {
            addressRequest[position++] = portBytes[i];
        }
        return addressRequest;
    }

    /// <summary>
    /// Sub-negotiation layout: version 1, user length, user, password length, password. That is 3
    /// bytes plus both strings, so user "u" and password "pw" give 6 bytes.
    /// </summary>
    private byte[] BuildSocks5AuthRequest(SmtpServer server)
    {
        byte[] userBytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
        byte[] passwordBytes = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
        byte[] request = new byte[userBytes.Length + passwordBytes.Length + 3];
        int offset = 0;
        request[offset++] = 1;
        request[offset++] = (byte)userBytes.Length;
        for (int i = 0; i < userBytes.Length; i++)
        {
            request[offset++] = userBytes[i];
        }
        request[offset++] = (byte)passwordBytes.Length;
        for (int i = 0; i < passwordBytes.Length; i++)
        {
            request[offset++] = passwordBytes[i];
        }
        return request;
    }

    /// <summary>
    /// Offers method 0 (no authentication) and, when requested, method 2 (username/password). The
    /// second byte is the number of methods listed.
    /// </summary>
    private byte[] BuildSocks5Greeting(bool withUserPassword)
    {
        byte[] greeting = new byte[withUserPassword ? 4 : 3];
        int offset = 0;
        greeting[offset++] = 5;
        greeting[offset++] = (byte)(withUserPassword ? 2 : 1);
        greeting[offset++] = 0;
        if (withUserPassword)
        {
            greeting[offset++] = 2;
        }
        return greeting;
    }

    /// <summary>
    /// The request text comes from fixed templates filled with the target server and port. A
    /// non-empty authorization header goes in just before the closing template, and the whole text
    /// is encoded as ASCII.
    /// </summary>
    private byte[] BuildHttpConnectRequest(SmtpServer server, string authorizationHeader = null)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(string.Format(kquxusl.zteftmvp(2870), server.Server, server.Port));
        builder.Append(kquxusl.zteftmvp(2919));
        builder.Append(string.Format(kquxusl.zteftmvp(2724), server.Server, server.Port));
        builder.Append(kquxusl.zteftmvp(2899));
        builder.Append(kquxusl.zteftmvp(2695));
        if (!string.IsNullOrEmpty(authorizationHeader))
        {
            builder.Append(authorizationHeader);
        }
        builder.Append(kquxusl.zteftmvp(2740));
        return Encoding.ASCII.GetBytes(builder.ToString());
    }

    /// <summary>
    /// The first CONNECT already carries a basic authorization header when credentials are set. A
    /// 200 status ends the handshake. Without credentials, or for a status outside 400–499, the
    /// status line is thrown. Otherwise, if the proxy advertises the scheme looked up below, a
    /// challenge handshake follows. If the proxy marked the connection as closing, it is first
    /// reopened; ConnectToHost disposes the old connection through CreateSocket.
    /// </summary>
    private void ConnectThroughHttpProxy(SmtpServer server)
    {
        ConnectToHost(server.SocksProxyServer, server.SocksProxyPort);
        byte[] request = BuildHttpConnectRequest(server, BuildBasicAuthHeader(server));
        connection.zjsuhetw(request, 0, request.Length);
        List<zkquxuqm> lines = ReadHttpResponse();
        string statusLine = lines[0].ToString();
        int status = ParseStatusCode(lines[0].zmiaampj());
        if (status == 200)
        {
            return;
        }
        if (status < 400 || status >= 500 || string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
        {
            throw new ProxyServerException(status, statusLine);
        }
        if (GetAuthenticateSchemes(lines).IndexOf(kquxusl.zteftmvp(2761)) != -1)
        {
            if (IsConnectionClosed(lines))
            {
                ConnectToHost(server.SocksProxyServer, server.SocksProxyPort);
            }
            AuthenticateWithChallenge(server);
            return;
        }
        throw new ProxyServerException(status, statusLine + kquxusl.zteftmvp(2767));
    }

    /// <summary>
    /// Looks for either of two header prefixes, ignoring case, and compares the rest of the line
    /// after that prefix (as returned by zmiaamph and zmiaamod) with a fixed value. The first match
    /// returns true.
    /// </summary>
    private bool IsConnectionClosed(IEnumerable<zkquxuqm> lines)
    {
        zkquxuqm connectionHeader = new zkquxuqm(kquxusl.zteftmvp(2787), Encoding.UTF8);
        zkquxuqm proxyConnectionHeader = new zkquxuqm(kquxusl.zteftmvp(2805), Encoding.UTF8);
        foreach (zkquxuqm line in lines)
        {
            if (zkquxuqm.zmiaampf(line, 0, connectionHeader, 0, connectionHeader.zanodvig, ignCase: true) == 0)
            {
                if (zkquxuqm.zmiaampd(line.zmiaamph(connectionHeader.zanodvig).zmiaamod(), (zkquxuqm)kquxusl.zteftmvp(2561), ignCase: true) == 0)
                {
                    return true;
                }
            }
            else if (zkquxuqm.zmiaampf(line, 0, proxyConnectionHeader, 0, proxyConnectionHeader.zanodvig, ignCase: true) == 0)
            {
                if (zkquxuqm.zmiaampd(line.zmiaamph(proxyConnectionHeader.zanodvig).zmiaamod(), (zkquxuqm)kquxusl.zteftmvp(2561), ignCase: true) == 0)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null unless both user and password are set, so BuildHttpConnectRequest then adds no
    /// header. The credentials are user bytes, a colon (58), then password bytes: user "a",
    /// password "b" gives 3 bytes. They are encoded with zkquxurj.zstcajcn without line breaks.
    /// </summary>
    private string BuildBasicAuthHeader(SmtpServer server)
    {
        if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
        {
            return null;
        }
        byte[] userBytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
        byte[] passwordBytes = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
        byte[] credentials = new byte[userBytes.Length + 1 + passwordBytes.Length];
        Buffer.BlockCopy(userBytes, 0, credentials, 0, userBytes.Length);
        Buffer.BlockCopy(passwordBytes, 0, credentials, userBytes.Length + 1, passwordBytes.Length);
        credentials[userBytes.Length] = 58;
        return string.Format(kquxusl.zteftmvp(2567), zkquxurj.zstcajcn(credentials, 0, credentials.Length, CRLF: false, 76).ToString());
    }

    /// <summary>
    /// A single request with basic credentials; any status other than 200 is thrown with the status
    /// line.
    /// </summary>
    private void SendBasicAuthRequest(SmtpServer server)
    {
        string authorizationHeader = BuildBasicAuthHeader(server);
        byte[] request = BuildHttpConnectRequest(server, authorizationHeader);
        connection.zjsuhetw(request, 0, request.Length);
        List<zkquxuqm> lines = ReadHttpResponse();
        string statusLine = lines[0].ToString();
        int status = ParseStatusCode(lines[0].zmiaampj());
        if (status != 200)
        {
            throw new ProxyServerException(status, statusLine);
        }
    }

    /// <summary>
    /// Takes the first header line with the given prefix and returns its value after the first
    /// space, usually the part after the scheme name. It returns the whole value if there is no
    /// space, and zkquxuqm.zyaktnbe if no such header exists.
    /// </summary>
    private zkquxuqm FindAuthChallenge(IEnumerable<zkquxuqm> lines)
    {
        zkquxuqm authenticateHeader = new zkquxuqm(kquxusl.zteftmvp(2598), Encoding.UTF8);
        foreach (zkquxuqm line in lines)
        {
            if (zkquxuqm.zmiaampf(line, 0, authenticateHeader, 0, authenticateHeader.zanodvig, ignCase: true) == 0)
            {
                zkquxuqm value = line.zmiaamph(authenticateHeader.zanodvig).zmiaamod();
                int spaceIndex = value.zmiaamow(32);
                zkquxuqm result = (spaceIndex == -1) ? value : value.zmiaamph(spaceIndex + 1);
                return result;
            }
        }
        return zkquxuqm.zyaktnbe;
    }

    /// <summary>
    /// A two-leg exchange. zctrifsf(null) yields the first token, which is sent in an authorization
    /// header. A 200 status ends the exchange. A 4xx reply must carry a challenge, which is decoded
    /// and fed back to zctrifsf for a second token. The second request must then get a 200.
    /// zctrifsg always runs afterwards, even on failure.
    /// </summary>
    private void AuthenticateWithChallenge(SmtpServer server)
    {
        zkquxuqv authenticator = new zkquxuqv();
        try
        {
            authenticator.zctrifsc(kquxusl.zteftmvp(2634), server.SocksProxyUser, server.SocksProxyPassword);
            byte[] token = authenticator.zctrifsf(null);
            string authorizationHeader = string.Format(kquxusl.zteftmvp(2625), zkquxurj.zstcajcn(token, 0, token.Length, CRLF: false, 76).ToString());
            byte[] request = BuildHttpConnectRequest(server, authorizationHeader);
            connection.zjsuhetw(request, 0, request.Length);
            List<zkquxuqm> lines = ReadHttpResponse();
            string statusLine = lines[0].ToString();
            int status = ParseStatusCode(lines[0].zmiaampj());
            if (status == 200)
            {
                return;
            }
            if (status < 400 || status >= 500)
            {
                throw new ProxyServerException(status, statusLine);
            }
            zkquxuqm challenge = FindAuthChallenge(lines);
            if (zkquxuqm.zmiaamog(challenge))
            {
                throw new ProxyServerException(status, statusLine);
            }
            token = authenticator.zctrifsf(zkquxurj.zstcajcx(challenge.zmiaampj(), 0, challenge.zanodvig));
            authorizationHeader = string.Format(kquxusl.zteftmvp(2625), zkquxurj.zstcajcn(token, 0, token.Length, CRLF: false, 76).ToString());
            request = BuildHttpConnectRequest(server, authorizationHeader);
            connection.zjsuhetw(request, 0, request.Length);
            lines = ReadHttpResponse();
            statusLine = lines[0].ToString();
            status = ParseStatusCode(lines[0].zmiaampj());
            if (status != 200)
            {
                throw new ProxyServerException(status, statusLine);
            }
        }
        finally
        {
            authenticator?.zctrifsg();
        }
    }

    /// <summary>
    /// Joins the values of all matching header lines, uppercased and each followed by a separator.
    /// The IndexOf check in ConnectThroughHttpProxy therefore searches uppercase text.
    /// </summary>
    private static string GetAuthenticateSchemes(IEnumerable<zkquxuqm> lines)
    {
        string schemes = "";
        zkquxuqm authenticateHeader = new zkquxuqm(kquxusl.zteftmvp(2657), Encoding.UTF8);
        foreach (zkquxuqm line in lines)
        {
            if (zkquxuqm.zmiaampf(line, 0, authenticateHeader, 0, authenticateHeader.zanodvig, ignCase: true) == 0)
            {
                schemes = schemes + line.zmiaamph(authenticateHeader.zanodvig).zmiaamod().ToString()
                    .ToUpper();
                schemes += kquxusl.zteftmvp(2677);
            }
        }
        return schemes;
    }

    /// <summary>
    /// Returns the token between the first and the second space or tab. "HTTP/1.1 407 Proxy
    /// Authentication Required" yields 407. A line without a separator, or a token that does not
    /// parse, yields 500.
    /// </summary>
    private static int ParseStatusCode(byte[] statusLine)
    {
        var line = (zkquxuqm)statusLine;
        int status = 500;
        int separator = line.zmiaamon(new byte[2] { 32, 9 });
        if (separator == -1)
        {
            return 500;
        }
        line = line.zmiaamph(separator + 1).zmiaamod();
        separator = line.zmiaamon(new byte[2] { 32, 9 });
        if (!zkquxure.zjtiwcye((separator != -1) ? line.zmiaampi(0, separator).ToString() : line.ToString(), out status))
        {
            status = 500;
        }
        return status;
    }

    /// <summary>
    /// Collects header lines up to the line that ends the header block, then calls zjsuheum. Any
    /// body of the announced Content-Length is then read and discarded, so the next request starts
    /// on a clean stream. An unparsable length counts as 0.
    /// </summary>
    private List<zkquxuqm> ReadHttpResponse()
    {
        List<zkquxuqm> lines = new List<zkquxuqm>();
        int contentLength = 0;
        zkquxuqm contentLengthHeader = new zkquxuqm(kquxusl.zteftmvp(2679), Encoding.UTF8);
        while (true)
        {
            zkquxuqm line = connection.zjsuheul();
            if (zkquxuqm.zmiaamoh(line))
            {
                break;
            }
            if (zkquxuqm.zmiaampf(line, 0, contentLengthHeader, 0, contentLengthHeader.zanodvig, ignCase: true) == 0 && !zkquxure.zjtiwcye(line.zmiaamph(contentLengthHeader.zanodvig).zmiaamod().ToString(), out contentLength))
            {
                contentLength = 0;
            }
            lines.Add(line);
        }
        connection.zjsuheum();
        int remaining = contentLength;
        // The body is drained in chunks of at most 4096 bytes: a length of 5000 reads 4096, then
        // 904.
        while (remaining > 0)
        {
            byte[] buffer = new byte[4097];
            int read = connection.zjsuheuf(buffer, 0, (4096 <= remaining) ? 4096 : remaining);
            remaining -= read;
        }
        return lines;
    }
}
