/// <summary>
/// Opens a TCP connection for an SMTP client to one server or to the first reachable server in a
/// list, either directly or through a SOCKS4, SOCKS5 or HTTP CONNECT proxy, and returns it as a
/// SocketConnection. The public Connect methods create a one-shot instance, run ConnectServer or
/// ConnectServers, then detach the finished connection so that the Close in their finally block
/// only disposes what is left over on failure. Host names are resolved and filtered by the client's
/// IPv6 policy, and each address is tried in order until one connects. The proxy handshakes then
/// run over that connection before it is handed back to the caller.
/// </summary>
internal class SocketConnector {
    /// <summary>
    /// Supplies the logger, the abort check, the IPv6 policy, the bind end points and the
    /// CurrentSmtpServer slot used during connecting.
    /// </summary>
    private EASendMail.SmtpClient _client;
    /// <summary>
    /// The connected wrapper once a socket has connected; it owns that socket and is either
    /// detached for the caller or disposed by Close.
    /// </summary>
    private SocketConnection _connection;
    /// <summary>
    /// A socket that is not yet connected, or whose connect failed; it is set back to null as soon
    /// as ownership passes to _connection.
    /// </summary>
    private System.Net.Sockets.Socket _socket;
    /// <summary>
    /// Replaced by ConnectServer before any socket is created, so SocketConnection.Create always
    /// receives the server being connected.
    /// </summary>
    private EASendMail.SmtpServer _server = (EASendMail.SmtpServer)"";

    private SocketConnector(EASendMail.SmtpClient client) {
        _client = client;
    }

    /// <summary>
    /// Releases whatever this instance still owns. It is called before each new socket is created
    /// and in the finally of Connect, so a failed attempt never leaks a socket or a half-negotiated
    /// proxy connection.
    /// </summary>
    private void Close() {
        if (_connection != null) {
            _connection.Dispose();
            _connection = null;
        }
        if (_socket != null) {
            try {
                // Shutdown can throw on a socket that never connected; the error is ignored so
                // that Close in the finally still runs.
                _socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
            } catch {
            } finally {
                _socket.Close();
                _socket = null;
            }
        }
    }

    /// <summary>
    /// Tries a single server; any failure propagates after the partly built connection is released.
    /// </summary>
    public static SocketConnection Connect(EASendMail.SmtpClient client, EASendMail.SmtpServer server) {
        SocketConnector connector = new SocketConnector(client);
        try {
            connector.ConnectServer(server);
            // Detaching before the finally runs leaves _connection null, so Close does not dispose
            // the connection being returned.
            return connector.DetachConnection();
        } finally {
            connector.Close();
        }
    }

    /// <summary>
    /// Tries the servers in order and returns the first that connects; with an empty array nothing
    /// is attempted and DetachConnection throws a SocketException.
    /// </summary>
    public static SocketConnection Connect(EASendMail.SmtpClient client, EASendMail.SmtpServer[] servers) {
        SocketConnector connector = new SocketConnector(client);
        try {
            connector.ConnectServers(servers);
            return connector.DetachConnection();
        } finally {
            connector.Close();
        }
    }

    /// <summary>
    /// Hands ownership of the connection to the caller and clears the field; it throws when no
    /// attempt succeeded, which covers an empty server list.
    /// </summary>
    private SocketConnection DetachConnection() {
        if (_connection == null) {
            throw new System.Net.Sockets.SocketException(10057);
        }
        SocketConnection connection = _connection;
        _connection = null;
        return connection;
    }

    /// <summary>
    /// Connects to a host given either as a literal IP address or as a name to be resolved through
    /// DNS.
    /// </summary>
    private void ConnectHost(string host, int port) {
        System.Net.IPAddress address;
        // A literal address is used as is, with no DNS lookup and no IPv6 policy filtering.
        if (ParseHelper.TryParseIPAddress(host, out address)) {
            ConnectAddress(address, port);
            return;
        }
        System.Net.IPAddress[] addresses = System.Net.Dns.GetHostEntry(host).AddressList;
        if (addresses == null || addresses.Length == 0) {
            throw new System.Net.Sockets.SocketException(11001);
        }
        // The filter can leave an empty array, for example when IPv6 is disabled and the name
        // resolves only to IPv6, and ConnectAddresses then throws.
        addresses = FilterAddresses(addresses, _client.IPv6Policy);
        ConnectAddresses(addresses, port);
    }

    /// <summary>
    /// Applies the IPv6 policy to resolved addresses. The default policy keeps the DNS order,
    /// IPv6_Disable drops IPv6 addresses, and any other value puts IPv6 first, then IPv4, then any
    /// other family; for example [v4a, v6b, v4c] becomes [v6b, v4a, v4c].
    /// </summary>
    private static System.Net.IPAddress[] FilterAddresses(System.Net.IPAddress[] addresses, EASendMail.IPv6PolicyOptions policy) {
        if (policy == default(EASendMail.IPv6PolicyOptions)) {
            return addresses;
        }
        System.Collections.Generic.List<System.Net.IPAddress> result = new System.Collections.Generic.List<System.Net.IPAddress>();
        if (policy == EASendMail.IPv6PolicyOptions.IPv6_Disable) {
            foreach (System.Net.IPAddress address in addresses) {
                if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) {
                    result.Add(address);
                }
            }
            return result.ToArray();
        }
        // Three passes keep the relative DNS order within each family while moving IPv6 to the
        // front.
        foreach (System.Net.IPAddress address in addresses) {
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) {
                result.Add(address);
            }
        }
        foreach (System.Net.IPAddress address in addresses) {
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                result.Add(address);
            }
        }
        foreach (System.Net.IPAddress address in addresses) {
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                && address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) {
                result.Add(address);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Tries each address in turn and logs the error of each failed one before moving to the next.
    /// </summary>
    private void ConnectAddresses(System.Net.IPAddress[] addresses, int port) {
        if (addresses == null || addresses.Length == 0) {
            throw new System.Net.Sockets.SocketException(11001);
        }
        for (int i = 0; i < addresses.Length; i++) {
            try {
                ConnectAddress(addresses[i], port);
                _client.Logger.WriteStatus("Connected");
                return;
            } catch (System.Exception ex) {
                // An SmtpTerminatedException stops the loop at once, and the last address's error
                // is rethrown so that the caller sees why the final attempt failed.
                if (ex is EASendMail.SmtpTerminatedException || i == addresses.Length - 1) {
                    throw;
                }
                _client.Logger.WriteError(ex.Message);
            }
        }
    }

    /// <summary>
    /// On success _connection holds the new connection and _socket is null; on failure _socket
    /// still holds the failed socket until the next CreateSocket or Close.
    /// </summary>
    private void ConnectAddress(System.Net.IPAddress address, int port) {
        CreateSocket(address);
        System.Net.IPEndPoint endPoint = new System.Net.IPEndPoint(address, port);
        System.IAsyncResult result = _socket.BeginConnect(endPoint, null, null);
        // Waiting in 100 ms slices instead of blocking lets the client's CheckAbort interrupt a
        // slow connect.
        while (!result.AsyncWaitHandle.WaitOne(100, false)) {
            _client.CheckAbort();
        }
        _socket.EndConnect(result);
        // The connection takes over the socket, and clearing _socket stops Close from shutting
        // down a socket that now belongs to it.
        _connection = SocketConnection.Create(_client, _socket, _server);
        _socket = null;
    }

    /// <summary>
    /// Creates a TCP socket in the family of the target address and binds it to a configured local
    /// end point of the same family, if one exists; otherwise the socket stays unbound.
    /// </summary>
    private void CreateSocket(System.Net.IPAddress address) {
        // Closing first disposes any earlier connection, which is how a proxy retry or a reconnect
        // replaces the old link.
        Close();
        _socket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
        // BindEndPoint is checked first, so when both end points match the family only
        // BindEndPoint is used.
        if (_client.BindEndPoint != null && address.AddressFamily == _client.BindEndPoint.AddressFamily) {
            _socket.Bind(_client.BindEndPoint);
            return;
        }
        if (_client.BindEndPoint6 != null && address.AddressFamily == _client.BindEndPoint6.AddressFamily) {
            _socket.Bind(_client.BindEndPoint6);
        }
    }

    /// <summary>
    /// Unlike ConnectAddresses, failed servers are not logged here; only termination or the last
    /// server's failure is rethrown.
    /// </summary>
    private void ConnectServers(EASendMail.SmtpServer[] servers) {
        for (int i = 0; i < servers.Length; i++) {
            try {
                ConnectServer(servers[i]);
                return;
            } catch (System.Exception ex) {
                if (ex is EASendMail.SmtpTerminatedException || i == servers.Length - 1) {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Records the server as the client's current server, then connects either to its proxy or
    /// straight to its host and port.
    /// </summary>
    private void ConnectServer(EASendMail.SmtpServer server) {
        if (server == null) {
            throw new System.ArgumentNullException("server");
        }
        _client.Logger.WriteServer(server.ToConversationString());
        _server = server;
        _client.CurrentSmtpServer = _server;
        // A non-empty proxy host selects the proxy path; the proxy's protocol then decides which
        // handshake runs.
        if (!string.IsNullOrEmpty(server.SocksProxyServer)) {
            _client.Logger.WriteStatus(string.Format("Connecting proxy {0} {1} ...", server.SocksProxyServer, server.SocksProxyPort));
            ConnectProxy(server);
            return;
        }
        _client.Logger.WriteStatus(string.Format("Connecting {0} {1} ...", server.Server, server.Port));
        ConnectHost(server.Server, server.Port);
    }

    /// <summary>
    /// Any protocol value other than Socks4 or Socks5 is handled as an HTTP CONNECT proxy.
    /// </summary>
    private void ConnectProxy(EASendMail.SmtpServer server) {
        EASendMail.SocksProxyProtocol protocol = server.ProxyProtocol;
        if (protocol == EASendMail.SocksProxyProtocol.Socks4) {
            ConnectSocks4(server);
        } else if (protocol == EASendMail.SocksProxyProtocol.Socks5) {
            ConnectSocks5(server);
        } else {
            ConnectHttpProxy(server);
        }
    }

    /// <summary>
    /// SOCKS4 carries only a 4-byte IPv4 destination, so a literal IPv6 target is rejected, and a
    /// host name is resolved locally to its IPv4 addresses.
    /// </summary>
    private void ConnectSocks4(EASendMail.SmtpServer server) {
        System.Net.IPAddress address;
        if (ParseHelper.TryParseIPAddress(server.Server, out address)) {
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) {
                throw new System.Exception("Socks4 Proxy only supports IPv4 Address!");
            }
            ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
            SendSocks4Request(address, server.Port, server.SocksProxyUser);
            return;
        }
        // Each IPv4 candidate opens a fresh proxy connection through ConnectHost, whose
        // CreateSocket closes the previous one, and the first accepted request ends the method.
        int count = 0;
        System.Net.IPHostEntry entry = System.Net.Dns.GetHostEntry(server.Server);
        for (int i = 0; i < entry.AddressList.Length; i++) {
            try {
                if (entry.AddressList[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                    ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
                    SendSocks4Request(entry.AddressList[i], server.Port, server.SocksProxyUser);
                    count++;
                    return;
                }
            } catch (System.Exception ex) {
                if (ex is EASendMail.SmtpTerminatedException || i == entry.AddressList.Length - 1) {
                    throw;
                }
            }
        }
        if (count == 0) {
            throw new System.Exception("Socks4 Proxy only supports IPv4 Address!");
        }
    }

    /// <summary>
    /// Builds the SOCKS4 connect request: version 4, command 1, the port high byte first, the four
    /// address bytes, the user id in ASCII, and a terminating zero.
    /// </summary>
    private byte[] BuildSocks4Request(System.Net.IPAddress address, int port, string user) {
        byte[] userBytes = System.Text.Encoding.ASCII.GetBytes(user);
        // The 9 fixed bytes are version, command, two port bytes, four address bytes and the
        // closing zero; a user id "bob" gives a 12-byte request.
        byte[] request = new byte[9 + userBytes.Length];
        int offset = 0;
        request[offset++] = 4;
        request[offset++] = 1;
        // The GetBytes output is reversed so that on a little-endian host the port goes out high
        // byte first; port 1080 (0x0438) is written as 0x04 then 0x38.
        byte[] portBytes = System.BitConverter.GetBytes((ushort)port);
        for (int i = portBytes.Length - 1; i >= 0; i--) {
            request[offset++] = portBytes[i];
        }
        byte[] addressBytes = address.GetAddressBytes();
        for (int i = 0; i < addressBytes.Length; i++) {
            request[offset++] = addressBytes[i];
        }
        for (int i = 0; i < userBytes.Length; i++) {
            request[offset++] = userBytes[i];
        }
        request[offset] = 0;
        return request;
    }

    /// <summary>
    /// Only the status byte of the reply is examined; 90 means the proxy granted the request, and
    /// every other value raises a ProxyServerException carrying that status.
    /// </summary>
    private void CheckSocks4Reply(byte[] reply) {
        byte status = reply[1];
        if (status == 90) {
            return;
        }
        switch (status) {
        case 91:
            throw new EASendMail.ProxyServerException(status, "Request rejected or failed.");
        case 92:
            throw new EASendMail.ProxyServerException(status, "Request rejected becasue SOCKS server cannot connect to identd on the client.");
        case 93:
            throw new EASendMail.ProxyServerException(status, "Request rejected because the client program and identd report different user-ids.");
        default:
            throw new EASendMail.ProxyServerException(status, "Unknown error with socks4 proxy server.");
        }
    }

    /// <summary>
    /// Runs over the proxy connection already opened by ConnectHost and reads the fixed 8-byte
    /// reply in full before checking it.
    /// </summary>
    private void SendSocks4Request(System.Net.IPAddress address, int port, string user) {
        byte[] request = BuildSocks4Request(address, port, user);
        _connection.Write(request, 0, request.Length);
        byte[] reply = new byte[8];
        _connection.ReadBlock(reply, 0, reply.Length, true);
        CheckSocks4Reply(reply);
    }

    /// <summary>
    /// Performs the SOCKS5 exchange in order: method greeting, optional username/password login,
    /// then the connect request and its variable-length reply.
    /// </summary>
    private void ConnectSocks5(EASendMail.SmtpServer server) {
        ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
        // Username/password is offered only when both a user and a password are set.
        byte[] greeting = BuildSocks5Greeting(server.SocksProxyUser.Length > 0 && !string.IsNullOrEmpty(server.SocksProxyPassword));
        _connection.Write(greeting, 0, greeting.Length);
        byte[] methodReply = new byte[2];
        _connection.ReadBlock(methodReply, 0, methodReply.Length, true);
        // 255 in the method reply means the proxy accepted none of the offered methods.
        if (methodReply[1] == 255) {
            throw new EASendMail.ProxyServerException(255, "None of the authentication method was accepted by socks5 proxy server.");
        }
        // Method 2 is the username/password login; with a missing credential it fails before
        // anything is sent.
        if (methodReply[1] == 2) {
            if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0) {
                throw new EASendMail.ProxyServerException(2, "User authentication is required by socks5 proxy server.");
            }
            byte[] authRequest = BuildSocks5Auth(server);
            _connection.Write(authRequest, 0, authRequest.Length);
            byte[] authReply = new byte[2];
            _connection.ReadBlock(authReply, 0, authReply.Length, true);
            if (authReply[1] != 0) {
                throw new EASendMail.ProxyServerException(authReply[1], "Socks5 Proxy Bad Username/Password.");
            }
        }
        // The whole reply must be consumed so that the stream is positioned at the SMTP server's
        // first byte when the connection is returned.
        byte[] request = BuildSocks5ConnectRequest(server);
        _connection.Write(request, 0, request.Length);
        byte[] header = new byte[5];
        _connection.ReadBlock(header, 0, header.Length, true);
        CheckSocks5Reply(header);
        byte[] rest = new byte[GetSocks5ReplyRemaining(header)];
        _connection.ReadBlock(rest, 0, rest.Length, true);
    }

    /// <summary>
    /// The 5 header bytes already include the first byte of the bound address, so IPv4 (type 1)
    /// leaves 4 + 2 - 1 = 5 bytes and IPv6 (type 4) leaves 16 + 2 - 1 = 17; any other type takes
    /// header[4] as a name length, so a 9-byte name leaves 9 + 2 = 11.
    /// </summary>
    private int GetSocks5ReplyRemaining(byte[] header) {
        byte addressType = header[3];
        if (addressType == 1) {
            return 5;
        }
        if (addressType == 4) {
            return 17;
        }
        return header[4] + 2;
    }

    /// <summary>
    /// Status 0 means success; each known nonzero status is mapped to a message, and all failures
    /// raise ProxyServerException.
    /// </summary>
    private void CheckSocks5Reply(byte[] reply) {
        byte status = reply[1];
        if (status == 0) {
            return;
        }
        switch (status) {
        case 1:
            throw new EASendMail.ProxyServerException(status, "General SOCKS server failure.");
        case 2:
            throw new EASendMail.ProxyServerException(status, "Connection not allowed by ruleset.");
        case 3:
            throw new EASendMail.ProxyServerException(status, "Network unreachable.");
        case 4:
            throw new EASendMail.ProxyServerException(status, "Host unreachable.");
        case 5:
            throw new EASendMail.ProxyServerException(status, "Connection refused.");
        case 6:
            throw new EASendMail.ProxyServerException(status, "TTL expired.");
        case 7:
            throw new EASendMail.ProxyServerException(status, "Command not supported.");
        case 8:
            throw new EASendMail.ProxyServerException(status, "Address type not supported.");
        default:
            throw new EASendMail.ProxyServerException(status, "Unknown error with socks5 proxy server.");
        }
    }

    /// <summary>
    /// A literal IP target is sent as address type 1 or 4 with its raw bytes; otherwise the host
    /// name is sent as type 3 so that the proxy resolves it.
    /// </summary>
    private byte[] BuildSocks5ConnectRequest(EASendMail.SmtpServer server) {
        byte[] portBytes = System.BitConverter.GetBytes((ushort)server.Port);
        System.Net.IPAddress address;
        if (ParseHelper.TryParseIPAddress(server.Server, out address)) {
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork && address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) {
                throw new System.Exception("Unknown dest AddressFamily.");
            }
            byte[] addressBytes = address.GetAddressBytes();
            // The 6 fixed bytes are version, command, reserved, address type and two port bytes,
            // so IPv4 gives 10 bytes and IPv6 gives 22.
            byte[] addressRequest = new byte[6 + addressBytes.Length];
            int addressOffset = 0;
            addressRequest[addressOffset++] = 5;
            addressRequest[addressOffset++] = 1;
            addressRequest[addressOffset++] = 0;
            addressRequest[addressOffset++] = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? (byte)1 : (byte)4;
            for (int i = 0; i < addressBytes.Length; i++) {
                addressRequest[addressOffset++] = addressBytes[i];
            }
            for (int i = portBytes.Length - 1; i >= 0; i--) {
                addressRequest[addressOffset++] = portBytes[i];
            }
            return addressRequest;
        }
        byte[] hostBytes = System.Text.Encoding.ASCII.GetBytes(server.Server);
        // Type 3 adds a one-byte name length, hence 7 fixed bytes; "mail.example" (12 bytes) gives
        // a 19-byte request.
        byte[] hostRequest = new byte[7 + hostBytes.Length];
        int hostOffset = 0;
        hostRequest[hostOffset++] = 5;
        hostRequest[hostOffset++] = 1;
        hostRequest[hostOffset++] = 0;
        hostRequest[hostOffset++] = 3;
        hostRequest[hostOffset++] = (byte)hostBytes.Length;
        for (int i = 0; i < hostBytes.Length; i++) {
            hostRequest[hostOffset++] = hostBytes[i];
        }
        for (int i = portBytes.Length - 1; i >= 0; i--) {
            hostRequest[hostOffset++] = portBytes[i];
        }
        return hostRequest;
    }

    /// <summary>
    /// Builds the username/password sub-request: version 1, then each of user and password as a
    /// one-byte length followed by its ASCII bytes.
    /// </summary>
    private byte[] BuildSocks5Auth(EASendMail.SmtpServer server) {
        byte[] userBytes = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyUser);
        byte[] passwordBytes = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyPassword);
        byte[] request = new byte[userBytes.Length + passwordBytes.Length + 3];
        int offset = 0;
        request[offset++] = 1;
        request[offset++] = (byte)userBytes.Length;
        for (int i = 0; i < userBytes.Length; i++) {
            request[offset++] = userBytes[i];
        }
        request[offset++] = (byte)passwordBytes.Length;
        for (int i = 0; i < passwordBytes.Length; i++) {
            request[offset++] = passwordBytes[i];
        }
        return request;
    }

    /// <summary>
    /// Offers only "no authentication" ({5,1,0}), or both "no authentication" and username/password
    /// ({5,2,0,2}).
    /// </summary>
    private byte[] BuildSocks5Greeting(bool withAuth) {
        byte[] greeting = new byte[withAuth ? 4 : 3];
        int offset = 0;
        greeting[offset++] = 5;
        greeting[offset++] = withAuth ? (byte)2 : (byte)1;
        greeting[offset++] = 0;
        if (withAuth) {
            greeting[offset++] = 2;
        }
        return greeting;
    }

    /// <summary>
    /// Builds an HTTP CONNECT request to the SMTP host and port; a non-empty extraHeader must end
    /// with CRLF, since the closing blank line is added right after it.
    /// </summary>
    private byte[] BuildHttpConnectRequest(EASendMail.SmtpServer server, string extraHeader = null) {
        System.Text.StringBuilder request = new System.Text.StringBuilder();
        request.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
        request.Append("User-Agent: EASendMail Client\r\n");
        request.Append(string.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
        request.Append("Content-Length: 0\r\n");
        request.Append("Proxy-Connection: Keep-Alive\r\n");
        if (!string.IsNullOrEmpty(extraHeader)) {
            request.Append(extraHeader);
        }
        request.Append("\r\n");
        return System.Text.Encoding.ASCII.GetBytes(request.ToString());
    }

    /// <summary>
    /// Sends a CONNECT with Basic credentials when both are set, and succeeds on 200. A status
    /// outside 400-499 fails at once, and a 4xx fails unless credentials exist and the proxy offers
    /// NTLM.
    /// </summary>
    private void ConnectHttpProxy(EASendMail.SmtpServer server) {
        ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
        byte[] request = BuildHttpConnectRequest(server, BuildBasicAuthHeader(server));
        _connection.Write(request, 0, request.Length);
        System.Collections.Generic.List<ByteString> headers = ReadResponseHeaders();
        string statusLine = headers[0].ToString();
        int statusCode = ParseStatusCode(headers[0].ToArray());
        // ReadResponseHeaders has already drained any body, so after 200 the stream carries only
        // tunnelled SMTP data.
        if (statusCode == 200) {
            return;
        }
        if (statusCode < 400 || statusCode >= 500) {
            throw new EASendMail.ProxyServerException(statusCode, statusLine);
        }
        if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0) {
            throw new EASendMail.ProxyServerException(statusCode, statusLine);
        }
        // The trailing space added by GetAuthMethods makes "NTLM " match both a bare NTLM scheme
        // and one followed by data.
        if (GetAuthMethods(headers).IndexOf("NTLM ") != -1) {
            // When the proxy signals it will close the link, a new connection is opened before the
            // handshake; otherwise NTLM continues on the same connection.
            if (IsConnectionClosed(headers)) {
                ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
            }
            NtlmAuthenticate(server);
            return;
        }
        throw new EASendMail.ProxyServerException(statusCode, statusLine + "; Failed to do user authentication!");
    }

    /// <summary>
    /// Returns true when a Proxy-Connection or Connection header carries the value Close; both
    /// names and values are compared case-insensitively.
    /// </summary>
    private bool IsConnectionClosed(System.Collections.Generic.IEnumerable<ByteString> headers) {
        ByteString proxyConnection = new ByteString("Proxy-Connection:", System.Text.Encoding.UTF8);
        ByteString connection = new ByteString("Connection:", System.Text.Encoding.UTF8);
        foreach (ByteString header in headers) {
            if (ByteString.CompareRange(header, 0, proxyConnection, 0, proxyConnection.Length, true) == 0) {
                if (ByteString.Compare(header.Substring(proxyConnection.Length).Trim(), (ByteString)"Close", true) == 0) {
                    return true;
                }
            } else if (ByteString.CompareRange(header, 0, connection, 0, connection.Length, true) == 0) {
                if (ByteString.Compare(header.Substring(connection.Length).Trim(), (ByteString)"Close", true) == 0) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null without both a user and a password, which makes BuildHttpConnectRequest send no
    /// authorization header.
    /// </summary>
    private string BuildBasicAuthHeader(EASendMail.SmtpServer server) {
        if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword)) {
            return null;
        }
        byte[] userBytes = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyUser);
        byte[] passwordBytes = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyPassword);
        byte[] credentials = new byte[userBytes.Length + 1 + passwordBytes.Length];
        System.Buffer.BlockCopy(userBytes, 0, credentials, 0, userBytes.Length);
        // 58 is the ASCII colon, giving the Basic "user:password" form before Base64 encoding.
        credentials[userBytes.Length] = 58;
        System.Buffer.BlockCopy(passwordBytes, 0, credentials, userBytes.Length + 1, passwordBytes.Length);
        return string.Format("Proxy-Authorization: Basic {0}\r\n", Base64Encoder.Encode(credentials, 0, credentials.Length, false, 76).ToString());
    }

    /// <summary>
    /// Takes the first Proxy-Authenticate header and strips the scheme before its first space, so
    /// "NTLM abc=" yields "abc="; a value with no space is returned whole, and no matching header
    /// yields an empty string.
    /// </summary>
    private ByteString GetNtlmChallenge(System.Collections.Generic.IEnumerable<ByteString> headers) {
        ByteString name = new ByteString("Proxy-Authenticate:", System.Text.Encoding.UTF8);
        foreach (ByteString header in headers) {
            if (ByteString.CompareRange(header, 0, name, 0, name.Length, true) == 0) {
                ByteString value = header.Substring(name.Length).Trim();
                int index = value.IndexOf(32);
                if (index != -1) {
                    value = value.Substring(index + 1);
                }
                return value;
            }
        }
        return ByteString.Empty;
    }

    /// <summary>
    /// Runs the NTLM handshake: send the first token, expect 200 or a 4xx carrying a challenge,
    /// answer that challenge with the second token, and require 200. The authenticator is released
    /// in every case.
    /// </summary>
    private void NtlmAuthenticate(EASendMail.SmtpServer server) {
        SspiAuthenticator authenticator = new SspiAuthenticator();
        try {
            authenticator.Initialize("NTLM", server.SocksProxyUser, server.SocksProxyPassword);
            // A null input asks the authenticator for the opening token, since no challenge exists
            // yet.
            byte[] token = authenticator.GetToken(null);
            string authHeader = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Encoder.Encode(token, 0, token.Length, false, 76).ToString());
            byte[] request = BuildHttpConnectRequest(server, authHeader);
            _connection.Write(request, 0, request.Length);
            System.Collections.Generic.List<ByteString> headers = ReadResponseHeaders();
            string statusLine = headers[0].ToString();
            int statusCode = ParseStatusCode(headers[0].ToArray());
            if (statusCode == 200) {
                return;
            }
            if (statusCode < 400 || statusCode >= 500) {
                throw new EASendMail.ProxyServerException(statusCode, statusLine);
            }
            // A 4xx without a challenge to answer ends the handshake with the proxy's status line.
            ByteString challenge = GetNtlmChallenge(headers);
            if (ByteString.IsNullOrEmpty(challenge)) {
                throw new EASendMail.ProxyServerException(statusCode, statusLine);
            }
            // The challenge arrives in Base64 and is decoded before being passed to the
            // authenticator for the response token.
            token = authenticator.GetToken(Base64Encoder.Decode(challenge.ToArray(), 0, challenge.Length));
            authHeader = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Encoder.Encode(token, 0, token.Length, false, 76).ToString());
            request = BuildHttpConnectRequest(server, authHeader);
            _connection.Write(request, 0, request.Length);
            headers = ReadResponseHeaders();
            statusLine = headers[0].ToString();
            statusCode = ParseStatusCode(headers[0].ToArray());
            if (statusCode != 200) {
                throw new EASendMail.ProxyServerException(statusCode, statusLine);
            }
        } finally {
            if (authenticator != null) {
                authenticator.Release();
            }
        }
    }

    /// <summary>
    /// Joins the uppercased values of every Proxy-Authenticate header, each followed by a space;
    /// "NTLM" and "Basic realm=x" give "NTLM BASIC REALM=X ".
    /// </summary>
    private static string GetAuthMethods(System.Collections.Generic.IEnumerable<ByteString> headers) {
        string methods = "";
        ByteString name = new ByteString("Proxy-Authenticate:", System.Text.Encoding.UTF8);
        foreach (ByteString header in headers) {
            if (ByteString.CompareRange(header, 0, name, 0, name.Length, true) == 0) {
                methods += header.Substring(name.Length).Trim().ToString().ToUpper();
                methods += " ";
            }
        }
        return methods;
    }

    /// <summary>
    /// Returns the second whitespace-separated token of the status line as a number, falling back
    /// to 500; "HTTP/1.1 407 Proxy Authentication Required" gives 407, and a line with no space or
    /// tab gives 500.
    /// </summary>
    private static int ParseStatusCode(byte[] statusLine) {
        int code = 500;
        ByteString line = (ByteString)statusLine;
        int index = line.IndexOfAny(new byte[]{32, 9});
        if (index == -1) {
            return code;
        }
        line = line.Substring(index + 1).Trim();
        index = line.IndexOfAny(new byte[]{32, 9});
        if (!ParseHelper.TryParseInt(index != -1 ? line.Substring(0, index).ToString() : line.ToString(), out code)) {
            code = 500;
        }
        return code;
    }

    /// <summary>
    /// Reads header lines up to the blank line, keeping the status line first, and remembers the
    /// last Content-Length; an unparsable value counts as 0.
    /// </summary>
    private System.Collections.Generic.List<ByteString> ReadResponseHeaders() {
        System.Collections.Generic.List<ByteString> headers = new System.Collections.Generic.List<ByteString>();
        int contentLength = 0;
        ByteString name = new ByteString("Content-Length:", System.Text.Encoding.UTF8);
        while (true) {
            ByteString line = _connection.ReadLine();
            if (ByteString.IsEmpty(line)) {
                break;
            }
            if (ByteString.CompareRange(line, 0, name, 0, name.Length, true) == 0) {
                if (!ParseHelper.TryParseInt(line.Substring(name.Length).Trim().ToString(), out contentLength)) {
                    contentLength = 0;
                }
            }
            headers.Add(line);
        }
        // Called before the body is read, so that following reads use the raw stream again.
        _connection.EndReadLine();
        int remaining = contentLength;
        // The body is read in chunks of up to 4096 bytes and discarded, so a later response on the
        // same connection starts at its status line.
        while (remaining > 0) {
            byte[] buffer = new byte[4097];
            int read = _connection.Read(buffer, 0, 4096 > remaining ? remaining : 4096);
            remaining -= read;
        }
        return headers;
    }
}
