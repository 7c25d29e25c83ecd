/*
 * Opens a TCP connection for an SmtpClient to one SMTP server, or to the first reachable server in
 * a list, either directly or through the SOCKS4, SOCKS5 or HTTP-style proxy named on the
 * SmtpServer. The static Connect methods create a connector and work down through servers, then
 * hosts, then resolved addresses. ConnectAddress wraps the connected socket in a zkfkkern stream
 * held in the stream field, and every proxy handshake later writes and reads through that same
 * field. A failed candidate is skipped in favour of the next one, except for
 * SmtpTerminatedException, which ends the search at once. DetachStream hands the finished stream
 * to the caller, and Close releases whatever is left.
 */
using EASendMail;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
internal class ProxySocketConnector
{
    private ProxySocketConnector(SmtpClient client)
    {
        this.client = client;
    }

    /// <summary>
    /// Releases the stream first, then any raw socket. The socket field is only non-null between
    /// CreateSocket and the end of a successful ConnectAddress. Errors from Shutdown are swallowed,
    /// and the finally block still closes the socket and clears the field. Both fields end up null,
    /// so calling Close twice is harmless.
    /// </summary>
    private void Close()
    {
        if (this.stream != null)
        {
            this.stream.Dispose();
            this.stream = null;
        }
        if (this.socket != null)
        {
            try
            {
                this.socket.Shutdown(SocketShutdown.Both);
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                this.socket.Close();
                this.socket = null;
            }
        }
    }

    /// <summary>
    /// DetachStream runs before the finally block, so Close finds the stream field null and leaves
    /// the returned stream open. If the connection fails, Close disposes whatever stream or socket
    /// the failed attempt left behind.
    /// </summary>
    public static zkfkkern Connect(SmtpClient client, SmtpServer server)
    {
        ProxySocketConnector connector = new ProxySocketConnector(client);
        zkfkkern result;
        try
        {
            connector.ConnectServer(server);
            result = connector.DetachStream();
        }
        finally
        {
            connector.Close();
        }
        return result;
    }

    /// <summary>
    /// With an empty array, ConnectServers tries nothing and throws nothing. DetachStream then
    /// throws SocketException 10057 because no stream was ever built.
    /// </summary>
    public static zkfkkern Connect(SmtpClient client, SmtpServer[] servers)
    {
        ProxySocketConnector connector = new ProxySocketConnector(client);
        zkfkkern result;
        try
        {
            connector.ConnectServers(servers);
            result = connector.DetachStream();
        }
        finally
        {
            connector.Close();
        }
        return result;
    }

    /// <summary>
    /// Moves ownership of the stream to the caller. The field is cleared so that the Close call in
    /// Connect's finally block does not dispose it.
    /// </summary>
    private zkfkkern DetachStream()
    {
        if (this.stream == null)
        {
            throw new SocketException(10057);
        }
        zkfkkern result = this.stream;
        this.stream = null;
        return result;
    }

    private void ConnectHosts(string[] hosts, int port)
    {
        if (hosts == null || hosts.Length == 0)
        {
            throw new SocketException(11001);
        }
        for (int i = 0; i < hosts.Length; i++)
        {
            try
            {
                this.ConnectHost(hosts[i], port);
                return;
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
    /// If zkfkkeqn.zccheuqm yields an address, that single address is dialled without a DNS lookup.
    /// Otherwise the host is resolved and its addresses are tried in the order the client's
    /// IPv6Policy gives. A lookup with no addresses throws SocketException 11001.
    /// </summary>
    private void ConnectHost(string host, int port)
    {
        IPAddress address;
        if (zkfkkeqn.zccheuqm(host, out address))
        {
            this.ConnectAddress(address, port);
            return;
        }
        IPAddress[] hostAddresses = Dns.GetHostEntry(host).AddressList;
        if (hostAddresses == null || hostAddresses.Length == 0)
        {
            throw new SocketException(11001);
        }
        hostAddresses = ProxySocketConnector.SortAddresses(hostAddresses, this.client.IPv6Policy);
        this.ConnectAddresses(hostAddresses, port);
    }

    /// <summary>
    /// NoChange returns the input array itself. IPv6_Disable drops IPv6 entries and can return an
    /// empty array, which ConnectAddresses then rejects. Any other policy value puts IPv6 first,
    /// IPv4 second and other families last, keeping the original order within each group. For
    /// example, [v4a, v6a, v4b] becomes [v6a, v4a, v4b].
    /// </summary>
    private static IPAddress[] SortAddresses(IPAddress[] addresses, IPv6PolicyOptions policy)
    {
        if (policy == IPv6PolicyOptions.NoChange)
        {
            return addresses;
        }
        List<IPAddress> list = new List<IPAddress>();
        if (policy == IPv6PolicyOptions.IPv6_Disable)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress ipaddress = addresses[i];
                if (ipaddress.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    list.Add(ipaddress);
                }
            }
            return list.ToArray();
        }
        for (int j = 0; j < addresses.Length; j++)
        {
            IPAddress ipaddress = addresses[j];
            if (ipaddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                list.Add(ipaddress);
            }
        }
        for (int k = 0; k < addresses.Length; k++)
        {
            IPAddress ipaddress = addresses[k];
            if (ipaddress.AddressFamily == AddressFamily.InterNetwork)
            {
                list.Add(ipaddress);
            }
        }
        for (int l = 0; l < addresses.Length; l++)
        {
            IPAddress ipaddress = addresses[l];
            if (ipaddress.AddressFamily != AddressFamily.InterNetwork && ipaddress.AddressFamily != AddressFamily.InterNetworkV6)
            {
                list.Add(ipaddress);
            }
        }
        return list.ToArray();
    }

    private void ConnectAddresses(IPAddress[] addresses, int port)
    {
        if (addresses == null || addresses.Length == 0)
        {
            throw new SocketException(11001);
        }
        // Tries each address in turn and reports success to client.zencuelx. The message of a
        // failed attempt is passed to zencuelx.zyvpxshl before the next address is tried. The
        // failure of the last address, or any SmtpTerminatedException, is rethrown.
        for (int i = 0; i < addresses.Length; i++)
        {
            try
            {
                this.ConnectAddress(addresses[i], port);
                this.client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(42746));
                return;
            }
            catch (Exception ex)
            {
                if (ex is SmtpTerminatedException || i == addresses.Length - 1)
                {
                    throw;
                }
                this.client.zencuelx.zyvpxshl(ex.Message);
            }
        }
    }

    /// <summary>
    /// The connect is started asynchronously and polled every 100 ms. On each tick client.zpgphcul
    /// runs, and any exception it throws leaves the loop. EndConnect rethrows a connect failure.
    /// </summary>
    private void ConnectAddress(IPAddress address, int port)
    {
        this.CreateSocket(address);
        IPEndPoint remoteEP = new IPEndPoint(address, port);
        IAsyncResult asyncResult = this.socket.BeginConnect(remoteEP, null, null);
        while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
        {
            this.client.zpgphcul();
        }
        this.socket.EndConnect(asyncResult);
        // After the stream is built from the socket, the socket field is cleared. From then on
        // Close disposes only the stream, not the raw socket.
        this.stream = zkfkkern.zlgjiwxk(this.client, this.socket, this.currentServer);
        this.socket = null;
    }

    /// <summary>
    /// Close runs first so that a stream or socket left by an earlier attempt is released before it
    /// is replaced. The socket is bound to BindEndPoint when that endpoint's family matches the
    /// target address, otherwise to BindEndPoint6 when that matches. When neither matches, the
    /// socket is not bound.
    /// </summary>
    private void CreateSocket(IPAddress address)
    {
        this.Close();
        this.socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        if (this.client.BindEndPoint != null && address.AddressFamily == this.client.BindEndPoint.AddressFamily)
        {
            this.socket.Bind(this.client.BindEndPoint);
            return;
        }
        if (this.client.BindEndPoint6 != null && address.AddressFamily == this.client.BindEndPoint6.AddressFamily)
        {
            this.socket.Bind(this.client.BindEndPoint6);
        }
    }

    /// <summary>
    /// Servers are tried in array order, and the first one that connects (including any proxy
    /// handshake) wins. Each failure moves on to the next server, except SmtpTerminatedException or
    /// a failure on the last server, which is rethrown.
    /// </summary>
    private void ConnectServers(SmtpServer[] servers)
    {
        for (int i = 0; i < servers.Length; i++)
        {
            try
            {
                this.ConnectServer(servers[i]);
                return;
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

    private void ConnectServer(SmtpServer server)
    {
        if (server == null)
        {
            throw new ArgumentNullException(kfkkeru.zkqothuf(42554));
        }
        // CurrentSmtpServer is set before any connect attempt. It therefore names the server being
        // tried even when that attempt throws. currentServer is later passed to the zkfkkern
        // stream factory.
        this.client.zencuelx.zyvpxshn(server.ToConversationString());
        this.currentServer = server;
        this.client.CurrentSmtpServer = this.currentServer;
        // A non-empty SocksProxyServer sends the connection through a proxy. The TCP connection
        // then goes to SocksProxyServer:SocksProxyPort, and server.Server:Port is only named
        // inside the handshake.
        if (!string.IsNullOrEmpty(server.SocksProxyServer))
        {
            this.client.zencuelx.zyvpxshk(string.Format(kfkkeru.zkqothuf(42623), server.SocksProxyServer, server.SocksProxyPort));
            this.ConnectViaProxy(server);
            return;
        }
        this.client.zencuelx.zyvpxshk(string.Format(kfkkeru.zkqothuf(41896), server.Server, server.Port));
        this.ConnectHost(server.Server, server.Port);
    }

    /// <summary>
    /// Socks4 and Socks5 get their own handshakes. Every other ProxyProtocol value falls through to
    /// the HTTP-style CONNECT handshake.
    /// </summary>
    private void ConnectViaProxy(SmtpServer server)
    {
        SocksProxyProtocol proxyProtocol = server.ProxyProtocol;
        if (proxyProtocol == SocksProxyProtocol.Socks4)
        {
            this.ConnectSocks4(server);
            return;
        }
        if (proxyProtocol == SocksProxyProtocol.Socks5)
        {
            this.ConnectSocks5(server);
            return;
        }
        this.ConnectHttpProxy(server);
    }

    /// <summary>
    /// The target is sent to the proxy as a 4-byte address, so only IPv4 targets can be used. A
    /// literal non-IPv4 address is rejected at once. For a host name, the proxy connection and
    /// handshake are retried for each IPv4 entry the lookup returns.
    /// </summary>
    private void ConnectSocks4(SmtpServer server)
    {
        IPAddress address;
        if (zkfkkeqn.zccheuqm(server.Server, out address))
        {
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new Exception(kfkkeru.zkqothuf(41758));
            }
            this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
            this.Socks4Handshake(address, server.Port, server.SocksProxyUser);
            return;
        }
        IPHostEntry hostEntry = Dns.GetHostEntry(server.Server);
        for (int i = 0; i < hostEntry.AddressList.Length; i++)
        {
            try
            {
                if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
                    this.Socks4Handshake(hostEntry.AddressList[i], server.Port, server.SocksProxyUser);
                    return;
                }
            }
            catch (Exception ex)
            {
                if (ex is SmtpTerminatedException || i == hostEntry.AddressList.Length - 1)
                {
                    throw;
                }
            }
        }
        throw new Exception(kfkkeru.zkqothuf(41758));
    }

    /// <summary>
    /// The request is laid out as version 4, command 1, a 2-byte port, a 4-byte address, the user
    /// name and a zero terminator, which is 9 bytes plus the user name. The address must be IPv4,
    /// or the writes run past the buffer. The port bytes are written in the reverse of BitConverter
    /// order. On a little-endian machine, port 25 therefore becomes 00 19.
    /// </summary>
    private byte[] BuildSocks4Request(IPAddress address, int port, string userName)
    {
        byte[] userBytes = Encoding.ASCII.GetBytes(userName);
        byte[] request = new byte[9 + userBytes.Length];
        int num = 0;
        request[num++] = 4;
        request[num++] = 1;
        byte[] portBytes = BitConverter.GetBytes((ushort)port);
        for (int i = portBytes.Length - 1; i >= 0; i--)
        {
            request[num++] = portBytes[i];
        }
        byte[] addressBytes = address.GetAddressBytes();
        for (int j = 0; j < addressBytes.Length; j++)
        {
            request[num++] = addressBytes[j];
        }
        for (int k = 0; k < userBytes.Length; k++)
        {
            request[num++] = userBytes[k];
        }
        request[num] = 0;
        return request;
    }

    /// <summary>
    /// Reply byte 1 is the status, and 90 means the proxy granted the connection. Codes 91, 92 and
    /// 93 each have their own message. Any other code gets a generic message, and every failure
    /// carries the code in ProxyServerException.
    /// </summary>
    private void CheckSocks4Reply(byte[] reply)
    {
        byte b = reply[1];
        if (b != 90)
        {
            switch (b)
            {
            case 91:
                throw new ProxyServerException(b, kfkkeru.zkqothuf(44211));
            case 92:
                throw new ProxyServerException(b, kfkkeru.zkqothuf(44250));
            case 93:
                throw new ProxyServerException(b, kfkkeru.zkqothuf(44072));
            default:
                throw new ProxyServerException(b, kfkkeru.zkqothuf(44154));
            }
        }
    }

    private void Socks4Handshake(IPAddress address, int port, string userName)
    {
        byte[] request = this.BuildSocks4Request(address, port, userName);
        this.stream.zlgjiwxl(request, 0, request.Length);
        byte[] reply = new byte[8];
        // The SOCKS4 reply is a fixed 8 bytes, and all of them are read before the status is
        // checked. This keeps the stream positioned at the start of the tunnelled data.
        this.stream.zlgjiwyc(reply, 0, reply.Length, true);
        this.CheckSocks4Reply(reply);
    }

    private void ConnectSocks5(SmtpServer server)
    {
        this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
        // Username/password authentication is offered only when both the user and the password are
        // non-empty.
        byte[] greeting = this.BuildSocks5Greeting(server.SocksProxyUser.Length > 0 && server.SocksProxyPassword.Length > 0);
        this.stream.zlgjiwxl(greeting, 0, greeting.Length);
        byte[] method = new byte[2];
        this.stream.zlgjiwyc(method, 0, method.Length, true);
        // Reply byte 1 is the method the proxy chose. 255 means none of the offered methods is
        // acceptable. 2 means username/password, which needs a sub-negotiation before the connect
        // request. Any other value goes straight on to the request.
        if (method[1] == 255)
        {
            throw new ProxyServerException(255, kfkkeru.zkqothuf(44318));
        }
        if (method[1] == 2)
        {
            // The proxy may choose method 2 even when it was not offered. In that case missing
            // credentials are reported here rather than sent empty.
            if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
            {
                throw new ProxyServerException(2, kfkkeru.zkqothuf(44698));
            }
            byte[] auth = this.BuildSocks5Auth(server);
            this.stream.zlgjiwxl(auth, 0, auth.Length);
            byte[] authReply = new byte[2];
            this.stream.zlgjiwyc(authReply, 0, authReply.Length, true);
            // Byte 1 of the sub-negotiation reply must be 0 for authentication to succeed. Any
            // other value is thrown with that value as the code.
            if (authReply[1] != 0)
            {
                throw new ProxyServerException(authReply[1], kfkkeru.zkqothuf(44797));
            }
        }
        byte[] request = this.BuildSocks5Request(server);
        this.stream.zlgjiwxl(request, 0, request.Length);
        // Only the first 5 bytes of the connect reply are read at first. They hold the status, the
        // address type and, for a domain name, its length byte. These are needed to size the rest
        // of the reply.
        byte[] reply = new byte[5];
        this.stream.zlgjiwyc(reply, 0, reply.Length, true);
        this.CheckSocks5Reply(reply);
        // The remainder of the reply is read and discarded. Otherwise the proxy's bound address
        // would be left in the stream ahead of the SMTP data.
        byte[] rest = new byte[this.GetSocks5ReplyRemaining(reply)];
        this.stream.zlgjiwyc(rest, 0, rest.Length, true);
    }

    /// <summary>
    /// Computes how many reply bytes are still unread after the first 5, which already include one
    /// address byte. IPv4 (type 1) has 4 address bytes plus a 2-byte port, less the byte already
    /// read, giving 5. IPv6 (type 4) gives 16 + 2 - 1 = 17. Any other type is treated as a domain
    /// name whose length sits in reply[4], so a 10-byte name leaves 12 bytes.
    /// </summary>
    private int GetSocks5ReplyRemaining(byte[] reply)
    {
        byte b = reply[3];
        if (b == 1)
        {
            return 5;
        }
        if (b != 4)
        {
            return (int)(reply[4] + 2);
        }
        return 17;
    }

    /// <summary>
    /// Status 0 means success. Codes 1 to 8 each map to their own message, and any other code to a
    /// generic one. Every failure keeps the code in ProxyServerException.
    /// </summary>
    private void CheckSocks5Reply(byte[] reply)
    {
        byte b = reply[1];
        if (b == 0)
        {
            return;
        }
        switch (b)
        {
        case 1:
            throw new ProxyServerException(b, kfkkeru.zkqothuf(43136));
        case 2:
            throw new ProxyServerException(b, kfkkeru.zkqothuf(43209));
        case 3:
            throw new ProxyServerException(b, kfkkeru.zkqothuf(54876));
        case 4:
            throw new ProxyServerException(b, kfkkeru.zkqothuf(55194));
        case 5:
            throw new ProxyServerException(b, kfkkeru.zkqothuf(55212));
        case 6:
            throw new ProxyServerException(b, kfkkeru.zkqothuf(55232));
        case 7:
            throw new ProxyServerException(b, kfkkeru.zkqothuf(55247));
        case 8:
            throw new ProxyServerException(b, kfkkeru.zkqothuf(55268));
        default:
            throw new ProxyServerException(b, kfkkeru.zkqothuf(55040));
        }
    }

    /// <summary>
    /// When zkfkkeqn.zccheuqm yields an address, the request is version 5, command 1, reserved 0,
    /// address type 1 or 4, the raw address and then the port. That is 6 bytes plus 4 or 16. Other
    /// address families are rejected.
    /// </summary>
    private byte[] BuildSocks5Request(SmtpServer server)
    {
        byte[] portBytes = BitConverter.GetBytes((ushort)server.Port);
        IPAddress address;
        int num;
        if (zkfkkeqn.zccheuqm(server.Server, out address))
        {
            if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6)
            {
                throw new Exception(kfkkeru.zkqothuf(55096));
            }
            byte[] addressBytes = address.GetAddressBytes();
            byte[] request = new byte[6 + addressBytes.Length];
            num = 0;
            request[num++] = 5;
            request[num++] = 1;
            request[num++] = 0;
            request[num++] = (address.AddressFamily == AddressFamily.InterNetwork) ? (byte)1 : (byte)4;
            for (int i = 0; i < addressBytes.Length; i++)
            {
                request[num++] = addressBytes[i];
            }
            for (int j = portBytes.Length - 1; j >= 0; j--)
            {
                request[num++] = portBytes[j];
            }
            return request;
        }
        // A host name is sent for the proxy to resolve. The layout is type 3, a length byte, the
        // ASCII name and the port, so the request is 7 bytes plus the name. For example, a
        // 9-character name gives a 16-byte request.
        byte[] hostBytes = Encoding.ASCII.GetBytes(server.Server);
        byte[] hostRequest = new byte[7 + hostBytes.Length];
        num = 0;
        hostRequest[num++] = 5;
        hostRequest[num++] = 1;
        hostRequest[num++] = 0;
        hostRequest[num++] = 3;
        hostRequest[num++] = (byte)hostBytes.Length;
        for (int k = 0; k < hostBytes.Length; k++)
        {
            hostRequest[num++] = hostBytes[k];
        }
        for (int l = portBytes.Length - 1; l >= 0; l--)
        {
            hostRequest[num++] = portBytes[l];
        }
        return hostRequest;
    }

    /// <summary>
    /// Builds the username/password sub-negotiation: version 1, user length, user bytes, password
    /// length, password bytes. A 4-character user and a 6-character password give 13 bytes.
    /// </summary>
    private byte[] BuildSocks5Auth(SmtpServer server)
    {
        byte[] userBytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
        byte[] passwordBytes = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
        byte[] request = new byte[userBytes.Length + passwordBytes.Length + 3];
        int num = 0;
        request[num++] = 1;
        request[num++] = (byte)userBytes.Length;
        for (int i = 0; i < userBytes.Length; i++)
        {
            request[num++] = userBytes[i];
        }
        request[num++] = (byte)passwordBytes.Length;
        for (int j = 0; j < passwordBytes.Length; j++)
        {
            request[num++] = passwordBytes[j];
        }
        return request;
    }

    /// <summary>
    /// The greeting is version 5, the method count, then the methods. Method 0 is always offered,
    /// and method 2 is added when withAuth is set, giving 3 or 4 bytes.
    /// </summary>
    private byte[] BuildSocks5Greeting(bool withAuth)
    {
        byte[] array = new byte[withAuth ? 4 : 3];
        int num = 0;
        array[num++] = 5;
        array[num++] = (withAuth ? (byte)2 : (byte)1);
        array[num++] = 0;
        if (withAuth)
        {
            array[num++] = 2;
        }
        return array;
    }

    /// <summary>
    /// Builds the request from fixed text pieces, formatting the target server and port into two of
    /// them. The optional authorization text goes just before the closing piece. A null or empty
    /// authorization leaves it out. The result is ASCII-encoded.
    /// </summary>
    private byte[] BuildConnectRequest(SmtpServer server, string authorization = null)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(string.Format(kfkkeru.zkqothuf(53343), server.Server, server.Port));
        stringBuilder.Append(kfkkeru.zkqothuf(53277));
        stringBuilder.Append(string.Format(kfkkeru.zkqothuf(53368), server.Server, server.Port));
        stringBuilder.Append(kfkkeru.zkqothuf(53323));
        stringBuilder.Append(kfkkeru.zkqothuf(53485));
        if (!string.IsNullOrEmpty(authorization))
        {
            stringBuilder.Append(authorization);
        }
        stringBuilder.Append(kfkkeru.zkqothuf(53673));
        return Encoding.ASCII.GetBytes(stringBuilder.ToString());
    }

    /// <summary>
    /// The first request carries the authorization from BuildBasicAuthorization, which is null when
    /// credentials are missing. Status 200 means the tunnel is open. Anything outside 400–499 fails
    /// at once. A 4xx response moves on to NtlmProxyAuthenticate only when both credentials are set
    /// and the proxy lists the required scheme.
    /// </summary>
    private void ConnectHttpProxy(SmtpServer server)
    {
        this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
        byte[] request = this.BuildConnectRequest(server, this.BuildBasicAuthorization(server));
        this.stream.zlgjiwxl(request, 0, request.Length);
        List<zkfkkepv> lines = this.ReadResponseHeaders();
        string statusLine = lines[0].ToString();
        int num = ProxySocketConnector.ParseStatusCode(lines[0].znviabmd());
        if (num == 200)
        {
            return;
        }
        if (num < 400 || num >= 500)
        {
            throw new ProxyServerException(num, statusLine);
        }
        if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
        {
            throw new ProxyServerException(num, statusLine);
        }
        if (ProxySocketConnector.GetAuthenticateSchemes(lines).IndexOf(kfkkeru.zkqothuf(53678)) == -1)
        {
            throw new ProxyServerException(num, statusLine + kfkkeru.zkqothuf(53734));
        }
        // If the proxy's headers say it is closing the connection, a fresh proxy connection is
        // opened before the second round. ConnectHost goes through CreateSocket, which closes the
        // old stream first.
        if (this.IsConnectionClosed(lines))
        {
            this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
        }
        this.NtlmProxyAuthenticate(server);
    }

    /// <summary>
    /// Returns true on the first header line that starts with either of the two prefixes and whose
    /// remainder, after znviabkx, compares equal to the text from kfkkeru.zkqothuf(53599). Returns
    /// false when no line qualifies.
    /// </summary>
    private bool IsConnectionClosed(IEnumerable<zkfkkepv> lines)
    {
        zkfkkepv value = new zkfkkepv(kfkkeru.zkqothuf(53556), Encoding.UTF8);
        zkfkkepv value2 = new zkfkkepv(kfkkeru.zkqothuf(53587), Encoding.UTF8);
        using (IEnumerator<zkfkkepv> enumerator = lines.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                zkfkkepv line = enumerator.Current;
                if (zkfkkepv.znviablz(line, 0, value, 0, value.zprvgsjz, true) == 0)
                {
                    if (zkfkkepv.znviablx(line.znviabmb(value.zprvgsjz).znviabkx(), (zkfkkepv)kfkkeru.zkqothuf(53599), true) == 0)
                    {
                        return true;
                    }
                }
                else if (zkfkkepv.znviablz(line, 0, value2, 0, value2.zprvgsjz, true) == 0)
                {
                    if (zkfkkepv.znviablx(line.znviabmb(value2.zprvgsjz).znviabkx(), (zkfkkepv)kfkkeru.zkqothuf(53599), true) == 0)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null when either credential is null or empty, so that BuildConnectRequest adds no
    /// authorization. Otherwise the bytes are user, a colon (58), then password. For example, user
    /// "a" and password "b" give 3 bytes. These pass through zkfkkeqs.zacfiduk before being
    /// formatted into the header text.
    /// </summary>
    private string BuildBasicAuthorization(SmtpServer server)
    {
        if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
        {
            return null;
        }
        byte[] bytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
        byte[] bytes2 = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
        byte[] array = new byte[bytes.Length + 1 + bytes2.Length];
        System.Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
        array[bytes.Length] = 58;
        System.Buffer.BlockCopy(bytes2, 0, array, bytes.Length + 1, bytes2.Length);
        return string.Format(kfkkeru.zkqothuf(54009), zkfkkeqs.zacfiduk(array, 0, array.Length, false, 76).ToString());
    }

    private void BasicProxyAuthenticate(SmtpServer server)
    {
        string authorization = this.BuildBasicAuthorization(server);
        byte[] request = this.BuildConnectRequest(server, authorization);
        this.stream.zlgjiwxl(request, 0, request.Length);
        List<zkfkkepv> list = this.ReadResponseHeaders();
        string statusLine = list[0].ToString();
        int num = ProxySocketConnector.ParseStatusCode(list[0].znviabmd());
        if (num != 200)
        {
            throw new ProxyServerException(num, statusLine);
        }
    }

    /// <summary>
    /// Finds the first line starting with the prefix. If the trimmed remainder contains a space
    /// (32), everything up to and including the first space is dropped. For example, "X abc" yields
    /// "abc". When no line matches, zkfkkepv.zmcbgrdt is returned, which the caller checks with
    /// znviabla.
    /// </summary>
    private zkfkkepv GetAuthenticateChallenge(IEnumerable<zkfkkepv> lines)
    {
        zkfkkepv value = new zkfkkepv(kfkkeru.zkqothuf(56451), Encoding.UTF8);
        using (IEnumerator<zkfkkepv> enumerator = lines.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                zkfkkepv line = enumerator.Current;
                if (zkfkkepv.znviablz(line, 0, value, 0, value.zprvgsjz, true) != 0)
                {
                    continue;
                }
                zkfkkepv challenge = line.znviabmb(value.zprvgsjz).znviabkx();
                int num = challenge.znviablq(32);
                if (num != -1)
                {
                    challenge = challenge.znviabmb(num + 1);
                }
                return challenge;
            }
        }
        return zkfkkepv.zmcbgrdt;
    }

    /// <summary>
    /// Runs two request/response rounds on one SspiSecurityContext. The first token is produced
    /// with no input and sent. A 200 reply ends the exchange, and a reply outside 400–499 fails.
    /// Otherwise the proxy's challenge is decoded, fed to NextToken, and the resulting token is
    /// sent; that second reply must be 200. Release always runs in the finally block, even when a
    /// round throws.
    /// </summary>
    private void NtlmProxyAuthenticate(SmtpServer server)
    {
        SspiSecurityContext ntlm = new SspiSecurityContext();
        try
        {
            ntlm.Initialize(kfkkeru.zkqothuf(56529), server.SocksProxyUser, server.SocksProxyPassword);
            byte[] message = ntlm.NextToken(null);
            string authorization = string.Format(kfkkeru.zkqothuf(56539), zkfkkeqs.zacfiduk(message, 0, message.Length, false, 76).ToString());
            byte[] request = this.BuildConnectRequest(server, authorization);
            this.stream.zlgjiwxl(request, 0, request.Length);
            List<zkfkkepv> lines = this.ReadResponseHeaders();
            string statusLine = lines[0].ToString();
            int num = ProxySocketConnector.ParseStatusCode(lines[0].znviabmd());
            if (num == 200)
            {
                return;
            }
            if (num < 400 || num >= 500)
            {
                throw new ProxyServerException(num, statusLine);
            }
            zkfkkepv challenge = this.GetAuthenticateChallenge(lines);
            // A 4xx reply with no usable challenge cannot continue the exchange, so the status
            // line is reported as the error.
            if (zkfkkepv.znviabla(challenge))
            {
                throw new ProxyServerException(num, statusLine);
            }
            message = ntlm.NextToken(zkfkkeqs.zacfiduu(challenge.znviabmd(), 0, challenge.zprvgsjz));
            authorization = string.Format(kfkkeru.zkqothuf(56539), zkfkkeqs.zacfiduk(message, 0, message.Length, false, 76).ToString());
            request = this.BuildConnectRequest(server, authorization);
            this.stream.zlgjiwxl(request, 0, request.Length);
            lines = this.ReadResponseHeaders();
            statusLine = lines[0].ToString();
            num = ProxySocketConnector.ParseStatusCode(lines[0].znviabmd());
            if (num != 200)
            {
                throw new ProxyServerException(num, statusLine);
            }
        }
        finally
        {
            if (ntlm != null)
            {
                ntlm.Release();
            }
        }
    }

    /// <summary>
    /// Joins the remainder of every matching header line, upper-cased and followed by a separator,
    /// into one string. The caller searches it with IndexOf, so upper-casing makes the search
    /// independent of the casing the proxy used.
    /// </summary>
    private static string GetAuthenticateSchemes(IEnumerable<zkfkkepv> lines)
    {
        string text = "";
        zkfkkepv value = new zkfkkepv(kfkkeru.zkqothuf(56571), Encoding.UTF8);
        using (IEnumerator<zkfkkepv> enumerator = lines.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                zkfkkepv line = enumerator.Current;
                if (zkfkkepv.znviablz(line, 0, value, 0, value.zprvgsjz, true) != 0)
                {
                    continue;
                }
                text += line.znviabmb(value.zprvgsjz).znviabkx().ToString().ToUpper();
                text += kfkkeru.zkqothuf(56335);
            }
        }
        return text;
    }

    /// <summary>
    /// The status code is taken as the token between the first and second space or tab. For
    /// example, "V 407 Text" yields 407. A line with no separator, or a token that
    /// zkfkkeqn.zccheuqn cannot parse, gives 500. Callers treat 500 like any other code outside
    /// 400–499 and fail.
    /// </summary>
    private static int ParseStatusCode(byte[] statusLine)
    {
        zkfkkepv line = (zkfkkepv)statusLine;
        int num = line.znviablh(new byte[]
        {
            32,
            9
        });
        if (num == -1)
        {
            return 500;
        }
        line = line.znviabmb(num + 1).znviabkx();
        num = line.znviablh(new byte[]
        {
            32,
            9
        });
        string source = (num != -1) ? line.znviabmc(0, num).ToString() : line.ToString();
        int result;
        if (!zkfkkeqn.zccheuqn(source, out result))
        {
            result = 500;
        }
        return result;
    }

    /// <summary>
    /// Collects lines until zkfkkepv.znviablb reports the end of the header block. A line starting
    /// with the prefix from kfkkeru.zkqothuf(56337) sets a byte count, and an unparsable count
    /// becomes 0. When several such lines appear, the last one wins.
    /// </summary>
    private List<zkfkkepv> ReadResponseHeaders()
    {
        List<zkfkkepv> list = new List<zkfkkepv>();
        int num = 0;
        zkfkkepv value = new zkfkkepv(kfkkeru.zkqothuf(56337), Encoding.UTF8);
        while (true)
        {
            zkfkkepv line = this.stream.zlgjiwya();
            if (zkfkkepv.znviablb(line))
            {
                break;
            }
            if (zkfkkepv.znviablz(line, 0, value, 0, value.zprvgsjz, true) == 0)
            {
                if (!zkfkkeqn.zccheuqn(line.znviabmb(value.zprvgsjz).znviabkx().ToString(), out num))
                {
                    num = 0;
                }
            }
            list.Add(line);
        }
        this.stream.zlgjiwyb();
        // Reads and discards that many body bytes, at most 4096 per read. This lets the next
        // request on the same connection start cleanly. For example, a count of 10000 is drained
        // as 4096, 4096 and 1808 when each read returns in full.
        while (num > 0)
        {
            byte[] buffer = new byte[4097];
            int num2 = this.stream.zlgjiwxu(buffer, 0, (num <= 4096) ? num : 4096);
            num -= num2;
        }
        return list;
    }

    private SmtpClient client;

    /// <summary>
    /// Set only by ConnectAddress and cleared by DetachStream or Close. Every handshake in this
    /// class depends on it being the stream to the current proxy.
    /// </summary>
    private zkfkkern stream;

    private Socket socket;

    /// <summary>
    /// Assigned in ConnectServer before each attempt and passed to the zkfkkern stream factory when
    /// a socket connects.
    /// </summary>
    private SmtpServer currentServer = (SmtpServer)"";
}
