/*
 * Opens a TCP connection to an SMTP server, either directly or through a SOCKS4, SOCKS5 or HTTP
 * CONNECT proxy, and returns it as an SmtpConnection. A static Connect creates a connector and
 * calls ConnectServer, which goes to ConnectProxy or ConnectHost; ConnectHost resolves and orders
 * addresses, and ConnectAddress wraps a new socket in the shared connection field. Proxy
 * handshakes then write and read through that same field. Each fallback loop moves on to the next
 * candidate server, host or address, but rethrows on the last failure or on
 * SmtpTerminatedException. DetachConnection removes the finished connection before the finally
 * block calls CloseConnection, so only a failed or partial connection is disposed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EASendMail;

internal class SmtpConnector
{
    /// <summary>
    /// Owning client, which supplies the log, the IPv6 policy, the bind endpoints and the
    /// CheckTerminated polling.
    /// </summary>
    private SmtpClient client;
    /// <summary>
    /// Set once ConnectAddress succeeds; every proxy handshake reads and writes through it, and
    /// DetachConnection clears it to hand it to the caller.
    /// </summary>
    private SmtpConnection connection;
    /// <summary>
    /// Held only between CreateSocket and the end of ConnectAddress; after that it is cleared and
    /// the connection is the only holder.
    /// </summary>
    private Socket socket;
    /// <summary>
    /// Passed to SmtpConnection.Create for each new connection; ConnectServer replaces the initial
    /// value before any socket is opened.
    /// </summary>
    private SmtpServer currentServer;
    private SmtpConnector(SmtpClient client)
    {
        this.currentServer = (SmtpServer)"";
        this.client = client;
    }
    /// <summary>
    /// Disposes any connection first, then shuts down and closes a socket that was never wrapped; a
    /// Shutdown failure on an unconnected socket is swallowed, and the finally block still closes
    /// it.
    /// </summary>
    private void CloseConnection()
    {
        if (this.connection != null)
        {
            this.connection.Dispose();
            this.connection = null;
        }
        if (this.socket != null)
        {
            try
            {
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
    }
    /// <summary>
    /// Either returns a connection, which the caller then owns, or throws after CloseConnection has
    /// disposed whatever was partly opened, for example a proxy link whose handshake failed.
    /// </summary>
    public static SmtpConnection Connect(SmtpClient client, SmtpServer server)
    {
        SmtpConnector connector = new SmtpConnector(client);
        try
        {
            connector.ConnectServer(server);
            return connector.DetachConnection();
        }
        finally
        {
            connector.CloseConnection();
        }
    }
    /// <summary>
    /// Same contract as the single-server overload, but servers are tried in array order until one
    /// connects.
    /// </summary>
    public static SmtpConnection Connect(SmtpClient client, SmtpServer[] servers)
    {
        SmtpConnector connector = new SmtpConnector(client);
        try
        {
            connector.ConnectServers(servers);
            return connector.DetachConnection();
        }
        finally
        {
            connector.CloseConnection();
        }
    }
    /// <summary>
    /// Clearing the field before returning keeps the caller's finally block from disposing the
    /// connection it is about to return.
    /// </summary>
    private SmtpConnection DetachConnection()
    {
        if (this.connection == null)
        {
            throw new SocketException(10057);
        }
        SmtpConnection result = this.connection;
        this.connection = null;
        return result;
    }
    /// <summary>
    /// Tries each host name in order and returns on the first success; a failure on any host but
    /// the last is dropped silently, and the last one's exception propagates.
    /// </summary>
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
            catch (Exception exception)
            {
                if (exception is SmtpTerminatedException || i == hosts.Length - 1)
                {
                    throw;
                }
            }
        }
    }
    /// <summary>
    /// An IP literal is connected directly, bypassing the IPv6 policy; a name is resolved by DNS,
    /// its addresses reordered and then tried one by one.
    /// </summary>
    private void ConnectHost(string host, int port)
    {
        if (Utility.TryParseAddress(host, out IPAddress address))
        {
            this.ConnectAddress(address, port);
            return;
        }
        IPAddress[] addressList = Dns.GetHostEntry(host).AddressList;
        if (addressList == null || addressList.Length == 0)
        {
            throw new SocketException(11001);
        }
        addressList = SmtpConnector.OrderAddresses(addressList, this.client.IPv6Policy);
        this.ConnectAddresses(addressList, port);
    }
    /// <summary>
    /// Example with DNS order [v4a, v6a, v4b]: IPv6_Normal keeps it, IPv6_Disable gives [v4a, v4b],
    /// and any other policy gives [v6a, v4a, v4b]. If every address is IPv6, Disable returns an
    /// empty array, and ConnectAddresses then throws.
    /// </summary>
    private static IPAddress[] OrderAddresses(IPAddress[] addresses, IPv6PolicyOptions policy)
    {
        if (policy == IPv6PolicyOptions.IPv6_Normal)
        {
            return addresses;
        }
        List<IPAddress> list = new List<IPAddress>();
        if (policy == IPv6PolicyOptions.IPv6_Disable)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress iPAddress = addresses[i];
                if (iPAddress.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    list.Add(iPAddress);
                }
            }
            return list.ToArray();
        }
        // For policies other than Normal and Disable, three passes keep DNS order within each
        // family: IPv6 first, then IPv4, then any other family.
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
            IPAddress address2 = addresses[i];
            if (address2.AddressFamily == AddressFamily.InterNetwork)
            {
                list.Add(address2);
            }
        }
        for (int i = 0; i < addresses.Length; i++)
        {
            IPAddress address3 = addresses[i];
            if (address3.AddressFamily != AddressFamily.InterNetwork && address3.AddressFamily != AddressFamily.InterNetworkV6)
            {
                list.Add(address3);
            }
        }
        return list.ToArray();
    }
    /// <summary>
    /// Logs each failed attempt except the last before moving to the next address; only the attempt
    /// that succeeds writes the "Connected" entry.
    /// </summary>
    private void ConnectAddresses(IPAddress[] addresses, int port)
    {
        if (addresses == null || addresses.Length == 0)
        {
            throw new SocketException(11001);
        }
        for (int i = 0; i < addresses.Length; i++)
        {
            try
            {
                this.ConnectAddress(addresses[i], port);
                this.client.Log.WriteInfo("Connected");
                return;
            }
            catch (Exception exception)
            {
                // A SmtpTerminatedException ends the search at once instead of falling through to
                // the next address.
                if (exception is SmtpTerminatedException || i == addresses.Length - 1)
                {
                    throw;
                }
                this.client.Log.WriteError(exception.Message);
            }
        }
    }
    /// <summary>
    /// The connect runs asynchronously so that the 100 ms wait loop can call CheckTerminated
    /// between waits; EndConnect then rethrows any connect error.
    /// </summary>
    private void ConnectAddress(IPAddress address, int port)
    {
        this.CreateSocket(address);
        IPEndPoint remoteEP = new IPEndPoint(address, port);
        IAsyncResult asyncResult = this.socket.BeginConnect(remoteEP, null, null);
        while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
        {
            this.client.CheckTerminated();
        }
        this.socket.EndConnect(asyncResult);
        // The socket field is cleared after wrapping, so CloseConnection reaches this socket only
        // by disposing the connection.
        this.connection = SmtpConnection.Create(this.client, this.socket, this.currentServer);
        this.socket = null;
    }
    /// <summary>
    /// Closes the previous connection first, so each new attempt, such as reconnecting to a proxy,
    /// drops the old link.
    /// </summary>
    private void CreateSocket(IPAddress address)
    {
        this.CloseConnection();
        this.socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        // The bind endpoint must match the target's family. For example, an IPv6 target with an
        // IPv4 BindEndPoint and an IPv6 BindEndPoint6 binds to BindEndPoint6; with no matching
        // endpoint, the OS picks the local address.
        if (this.client.BindEndPoint != null && address.AddressFamily == this.client.BindEndPoint.AddressFamily)
        {
            this.socket.Bind(this.client.BindEndPoint);
        }
        else if (this.client.BindEndPoint6 != null && address.AddressFamily == this.client.BindEndPoint6.AddressFamily)
        {
            this.socket.Bind(this.client.BindEndPoint6);
        }
    }
    /// <summary>
    /// Same fallback rule as ConnectHosts but per server, so one server's proxy and host settings
    /// are used together; an empty array returns without connecting, and DetachConnection then
    /// throws.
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
            catch (Exception exception)
            {
                if (exception is SmtpTerminatedException || i == servers.Length - 1)
                {
                    throw;
                }
            }
        }
    }
    /// <summary>
    /// currentServer and the client's CurrentSmtpServer are set before connecting so that the
    /// connection created inside ConnectAddress is tied to this server.
    /// </summary>
    private void ConnectServer(SmtpServer server)
    {
        if (server == null)
        {
            throw new ArgumentNullException("server");
        }
        this.client.Log.WriteConversation(server.ToConversationString());
        this.currentServer = server;
        this.client.CurrentSmtpServer = this.currentServer;
        // A non-empty SocksProxyServer sends the TCP connect to the proxy's host and port; the
        // proxy handshake then reaches server.Server and server.Port.
        if (!string.IsNullOrEmpty(server.SocksProxyServer))
        {
            this.client.Log.WriteInfo(string.Format("Connecting proxy {0} {1} ...", server.SocksProxyServer, server.SocksProxyPort));
            this.ConnectProxy(server);
        }
        else
        {
            this.client.Log.WriteInfo(string.Format("Connecting {0} {1} ...", server.Server, server.Port));
            this.ConnectHost(server.Server, server.Port);
        }
    }
    private void ConnectProxy(SmtpServer server)
    {
        // Any ProxyProtocol value other than Socks4 or Socks5 is treated as an HTTP CONNECT proxy.
        switch (server.ProxyProtocol)
        {
            case SocksProxyProtocol.Socks4:
                this.ConnectSocks4(server);
                return;

            case SocksProxyProtocol.Socks5:
                this.ConnectSocks5(server);
                return;

            default:
                this.ConnectHttpProxy(server);
                break;
        }
    }
    /// <summary>
    /// SOCKS4 carries only a 4-byte IPv4 target, so a literal address must be IPv4 and a name is
    /// resolved locally to its IPv4 entries.
    /// </summary>
    private void ConnectSocks4(SmtpServer server)
    {
        if (Utility.TryParseAddress(server.Server, out IPAddress address))
        {
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new Exception("Socks4 Proxy only supports IPv4 Address!");
            }
            this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
            this.NegotiateSocks4(address, server.Port, server.SocksProxyUser);
        }
        else
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(server.Server);
            // Each IPv4 entry gets a fresh proxy connection, because CreateSocket closes the
            // previous one, plus its own request; non-IPv4 entries are skipped without an attempt.
            for (int i = 0; i < hostEntry.AddressList.Length; i++)
            {
                try
                {
                    if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
                        this.NegotiateSocks4(hostEntry.AddressList[i], server.Port, server.SocksProxyUser);
                        return;
                    }
                }
                catch (Exception exception)
                {
                    if (exception is SmtpTerminatedException || i == hostEntry.AddressList.Length - 1)
                    {
                        throw;
                    }
                }
            }
            // Reached when the loop ends without a successful return, including when the name has
            // no IPv4 address.
            throw new Exception("Socks4 Proxy only supports IPv4 Address!");
        }
    }
    /// <summary>
    /// Layout per SOCKS4: version 4, command 1 (connect), port high byte first, 4 address bytes,
    /// user id and a null terminator, which is 9 bytes plus the user length. Example: user "bob",
    /// port 25 gives 12 bytes: 4, 1, 0, 25, four address bytes, 'b', 'o', 'b', 0.
    /// </summary>
    private byte[] BuildSocks4Request(IPAddress address, int port, string user)
    {
        byte[] buffer = Encoding.ASCII.GetBytes(user);
        byte[] bytes = new byte[9 + buffer.Length];
        int index = 0;
        bytes[index++] = 4;
        bytes[index++] = 1;
        byte[] buffer3 = BitConverter.GetBytes((ushort)port);
        // BitConverter yields the port in machine byte order; copying it backwards puts the high
        // byte first on a little-endian machine, as the protocol requires.
        for (int i = buffer3.Length - 1; i >= 0; i--)
        {
            bytes[index++] = buffer3[i];
        }
        byte[] addressBytes = address.GetAddressBytes();
        for (int j = 0; j < addressBytes.Length; j++)
        {
            bytes[index++] = addressBytes[j];
        }
        for (int k = 0; k < buffer.Length; k++)
        {
            bytes[index++] = buffer[k];
        }
        bytes[index] = 0;
        return bytes;
    }
    /// <summary>
    /// The SOCKS4 reply's second byte is the status; only 90 lets the connection proceed, and any
    /// other value becomes a ProxyServerException carrying that code.
    /// </summary>
    private void CheckSocks4Reply(byte[] reply)
    {
        byte num = reply[1];
        switch (num)
        {
            case 90:
                return;

            case 91:
                throw new ProxyServerException(num, "Request rejected or failed.");

            case 92:
                throw new ProxyServerException(num, "Request rejected becasue SOCKS server cannot connect to identd on the client.");

            case 93:
                throw new ProxyServerException(num, "Request rejected because the client program and identd report different user-ids.");
        }
        throw new ProxyServerException(num, "Unknown error with socks4 proxy server.");
    }
    /// <summary>
    /// The SOCKS4 reply has a fixed length of 8 bytes, so exactly that many are read before the
    /// status is checked.
    /// </summary>
    private void NegotiateSocks4(IPAddress address, int port, string user)
    {
        byte[] buffer;
        byte[] buffer2 = this.BuildSocks4Request(address, port, user);
        this.connection.Write(buffer2, 0, buffer2.Length);
        this.connection.ReadBlock((buffer = new byte[8]), 0, buffer.Length, true);
        this.CheckSocks4Reply(buffer);
    }
    /// <summary>
    /// SOCKS5 handshake: send a greeting with the offered methods, read the chosen method,
    /// optionally send username/password, then send the connect request and consume the whole reply
    /// so the stream is left at the start of the SMTP data.
    /// </summary>
    private void ConnectSocks5(SmtpServer server)
    {
        this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
        // Username/password is offered only when both user and password are non-empty; otherwise
        // the greeting offers just "no authentication".
        byte[] buffer = this.BuildSocks5Greeting((server.SocksProxyUser.Length > 0) && !string.IsNullOrEmpty(server.SocksProxyPassword));
        this.connection.Write(buffer, 0, buffer.Length);
        byte[] numArray = new byte[2];
        this.connection.ReadBlock(numArray, 0, numArray.Length, true);
        // The second byte of the method reply is the chosen method; 0xff means none of the offered
        // methods was accepted.
        if (numArray[1] == 0xff)
        {
            throw new ProxyServerException(0xff, "None of the authentication method was accepted by socks5 proxy server.");
        }
        // Method 2 is username/password, which needs both values, so an empty user or password
        // fails here before any credentials are sent.
        if (numArray[1] == 2)
        {
            byte[] buffer3;
            if ((server.SocksProxyUser.Length == 0) || (server.SocksProxyPassword.Length == 0))
            {
                throw new ProxyServerException(2, "User authentication is required by socks5 proxy server.");
            }
            this.connection.Write(buffer3 = this.BuildSocks5Credentials(server), 0, buffer3.Length);
            byte[] buffer4 = new byte[2];
            this.connection.ReadBlock(buffer4, 0, buffer4.Length, true);
            // In the credentials reply a status byte of 0 means accepted; any other value is
            // reported with that byte as the code.
            if (buffer4[1] != 0)
            {
                throw new ProxyServerException(buffer4[1], "Socks5 Proxy Bad Username/Password.");
            }
        }
        byte[] buffer5 = this.BuildSocks5Request(server);
        this.connection.Write(buffer5, 0, buffer5.Length);
        // The first 5 bytes hold version, status, reserved, address type and the first byte of the
        // bound address, which for a domain name is its length; that is enough to size the rest of
        // the reply.
        byte[] buffer6 = new byte[5];
        this.connection.ReadBlock(buffer6, 0, buffer6.Length, true);
        this.CheckSocks5Reply(buffer6);
        // The rest of the reply (bound address and port) is read only to consume it; its contents
        // are not used.
        byte[] buffer7 = new byte[GetSocks5AddressLength(buffer6)];
        this.connection.ReadBlock(buffer7, 0, buffer7.Length, true);
    }
    /// <summary>
    /// Gives the reply bytes still unread after the first five. IPv4 (type 1): 3 more address bytes
    /// plus a 2-byte port, which is 5. IPv6 (type 4): 15 plus 2, which is 17. Domain: reply[4] is
    /// the name length, so a 9-byte name leaves 9 + 2 = 11.
    /// </summary>
    private int GetSocks5AddressLength(byte[] reply)
    {
        byte num = reply[3];
        if (num == 1)
        {
            return 5;
        }
        if (num == 4)
        {
            return 0x11;
        }
        return (reply[4] + 2);
    }
    /// <summary>
    /// Status 0 is success; codes 1 to 8 map to fixed messages and anything else to a generic one,
    /// all thrown as ProxyServerException with the code.
    /// </summary>
    private void CheckSocks5Reply(byte[] reply)
    {
        byte num = reply[1];
        if (num == 0)
        {
            return;
        }
        switch (num)
        {
            case 1:
                throw new ProxyServerException(num, "General SOCKS server failure.");

            case 2:
                throw new ProxyServerException(num, "Connection not allowed by ruleset.");

            case 3:
                throw new ProxyServerException(num, "Network unreachable.");

            case 4:
                throw new ProxyServerException(num, "Host unreachable.");

            case 5:
                throw new ProxyServerException(num, "Connection refused.");

            case 6:
                throw new ProxyServerException(num, "TTL expired.");

            case 7:
                throw new ProxyServerException(num, "Command not supported.");

            case 8:
                throw new ProxyServerException(num, "Address type not supported.");
        }
        throw new ProxyServerException(num, "Unknown error with socks5 proxy server.");
    }
    /// <summary>
    /// Request layout: version 5, command 1 (connect), reserved 0, address type, address, then port
    /// high byte first. An IPv4 literal gives 4 + 4 + 2 = 10 bytes and an IPv6 literal 22 bytes.
    /// </summary>
    private byte[] BuildSocks5Request(SmtpServer server)
    {
        byte[] buffer2 = BitConverter.GetBytes((ushort)server.Port);
        if (Utility.TryParseAddress(server.Server, out IPAddress address))
        {
            if ((address.AddressFamily != AddressFamily.InterNetwork) && (address.AddressFamily != AddressFamily.InterNetworkV6))
            {
                throw new Exception("Unknown dest AddressFamily.");
            }
            byte[] addressBytes = address.GetAddressBytes();
            byte[] buffer = new byte[6 + addressBytes.Length];
            int index = 0;
            buffer[index++] = 5;
            buffer[index++] = 1;
            buffer[index++] = 0;
            buffer[index++] = (address.AddressFamily == AddressFamily.InterNetwork) ? ((byte)1) : ((byte)4);
            for (int k = 0; k < addressBytes.Length; k++)
            {
                buffer[index++] = addressBytes[k];
            }
            for (int m = buffer2.Length - 1; m >= 0; m--)
            {
                buffer[index++] = buffer2[m];
            }
            return buffer;
        }
        // Names that are not IP literals are sent as type 3 and resolved by the proxy: a length
        // byte, the ASCII name, then the port. "smtp.host" (9 bytes) gives 7 + 9 = 16 bytes.
        byte[] buffer5 = Encoding.ASCII.GetBytes(server.Server);
        byte[] buffer6 = new byte[7 + buffer5.Length];
        int num5 = 0;
        buffer6[num5++] = 5;
        buffer6[num5++] = 1;
        buffer6[num5++] = 0;
        buffer6[num5++] = 3;
        buffer6[num5++] = (byte)buffer5.Length;
        for (int i = 0; i < buffer5.Length; i++)
        {
            buffer6[num5++] = buffer5[i];
        }
        for (int j = buffer2.Length - 1; j >= 0; j--)
        {
            buffer6[num5++] = buffer2[j];
        }
        return buffer6;
    }
    /// <summary>
    /// Username/password sub-negotiation: version 1, user length, user, password length, password,
    /// so user "u" and password "pw" give 3 + 1 + 2 = 6 bytes.
    /// </summary>
    private byte[] BuildSocks5Credentials(SmtpServer server)
    {
        byte[] buffer = Encoding.ASCII.GetBytes(server.SocksProxyUser);
        byte[] buffer2 = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
        byte[] buffer3 = new byte[(buffer.Length + buffer2.Length) + 3];
        int index = 0;
        buffer3[index++] = 1;
        buffer3[index++] = (byte)buffer.Length;
        for (int i = 0; i < buffer.Length; i++)
        {
            buffer3[index++] = buffer[i];
        }
        buffer3[index++] = (byte)buffer2.Length;
        for (int j = 0; j < buffer2.Length; j++)
        {
            buffer3[index++] = buffer2[j];
        }
        return buffer3;
    }
    /// <summary>
    /// Without authentication the greeting is [5, 1, 0], one method "none"; with it, [5, 2, 0, 2]
    /// offers both "none" and username/password and lets the proxy choose.
    /// </summary>
    private byte[] BuildSocks5Greeting(bool withAuthentication)
    {
        byte[] buffer = new byte[withAuthentication ? 4 : 3];
        int index = 0;
        buffer[index++] = 5;
        buffer[index++] = withAuthentication ? ((byte)2) : ((byte)1);
        buffer[index++] = 0;
        if (withAuthentication)
        {
            buffer[index++] = 2;
        }
        return buffer;
    }
    /// <summary>
    /// The target host and port appear in both the CONNECT line and the Host header; extraHeaders
    /// must already end in CRLF, because only the final blank line is appended after them.
    /// </summary>
    private byte[] BuildHttpConnectRequest(SmtpServer server, string extraHeaders = null)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
        builder.Append("User-Agent: EASendMail Client\r\n");
        builder.Append(string.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
        builder.Append("Content-Length: 0\r\n");
        builder.Append("Proxy-Connection: Keep-Alive\r\n");
        if (!string.IsNullOrEmpty(extraHeaders))
        {
            builder.Append(extraHeaders);
        }
        builder.Append("\r\n");
        return Encoding.ASCII.GetBytes(builder.ToString());
    }
    /// <summary>
    /// The first CONNECT already carries Basic credentials when they are set; a 4xx reply with
    /// credentials present and NTLM offered moves on to an NTLM handshake, and every other non-200
    /// status throws.
    /// </summary>
    private void ConnectHttpProxy(SmtpServer server)
    {
        this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
        byte[] buffer = this.BuildHttpConnectRequest(server, this.BuildBasicAuthorization(server));
        this.connection.Write(buffer, 0, buffer.Length);
        List<ByteString> list = this.ReadResponseHeaders();
        string str = list[0].ToString();
        int num = ParseStatusCode(list[0].ToArray());
        if (num == 200)
        {
            return;
        }
        // Only 4xx replies can lead to authentication; a 3xx, a 5xx or an unparsable status line,
        // which ParseStatusCode turns into 500, fails at once.
        if ((num < 400) || (num >= 500))
        {
            throw new ProxyServerException(num, str);
        }
        if ((server.SocksProxyUser.Length == 0) || (server.SocksProxyPassword.Length == 0))
        {
            throw new ProxyServerException(num, str);
        }
        string str2 = GetAuthenticateSchemes(list);
        // GetAuthenticateSchemes appends a space after each upper-cased header value, so "NTLM "
        // matches both a bare "NTLM" challenge and "NTLM" followed by data.
        if (str2.IndexOf("NTLM ") == -1)
        {
            throw new ProxyServerException(num, str + "; Failed to do user authentication!");
        }
        // When the proxy announced it will close the link, a new proxy connection is opened;
        // CreateSocket disposes the old one before the NTLM exchange starts.
        if (this.IsConnectionClosed(list))
        {
            this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
        }
        this.AuthenticateNtlm(server);
    }
    /// <summary>
    /// Header names are matched as case-insensitive prefixes, and the value is trimmed before a
    /// case-insensitive comparison with "Close", so "connection:  close" also counts.
    /// </summary>
    private bool IsConnectionClosed(IEnumerable<ByteString> headers)
    {
        ByteString proxyConnection = new ByteString("Proxy-Connection:", Encoding.UTF8);
        ByteString connectionHeader = new ByteString("Connection:", Encoding.UTF8);
        using (IEnumerator<ByteString> enumerator = headers.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ByteString current = enumerator.Current;
                if (ByteString.CompareRange(current, 0, proxyConnection, 0, proxyConnection.Length, true) == 0)
                {
                    if (ByteString.Compare(current.Substring(proxyConnection.Length).Trim(), (ByteString)"Close", true) == 0)
                    {
                        return true;
                    }
                }
                else if ((ByteString.CompareRange(current, 0, connectionHeader, 0, connectionHeader.Length, true) == 0) && (ByteString.Compare(current.Substring(connectionHeader.Length).Trim(), (ByteString)"Close", true) == 0))
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Returns null unless both user and password are set, so the CONNECT then goes out without a
    /// Proxy-Authorization header; otherwise it Base64-encodes the ASCII bytes "user:password".
    /// </summary>
    private string BuildBasicAuthorization(SmtpServer server)
    {
        if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
        {
            return null;
        }
        byte[] buffer = Encoding.ASCII.GetBytes(server.SocksProxyUser);
        byte[] buffer2 = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
        byte[] buffer3 = new byte[(buffer.Length + 1) + buffer2.Length];
        Buffer.BlockCopy(buffer, 0, buffer3, 0, buffer.Length);
        // 0x3a is the ':' that separates user and password in Basic credentials.
        buffer3[buffer.Length] = 0x3a;
        Buffer.BlockCopy(buffer2, 0, buffer3, buffer.Length + 1, buffer2.Length);
        return string.Format("Proxy-Authorization: Basic {0}\r\n", Base64.Encode(buffer3, 0, buffer3.Length, false, 0x4c));
    }
    /// <summary>
    /// One CONNECT with optional Basic credentials; any status other than 200 throws, with no NTLM
    /// fallback.
    /// </summary>
    private void ConnectHttpProxyBasic(SmtpServer server)
    {
        string authorization = this.BuildBasicAuthorization(server);
        byte[] buffer = this.BuildHttpConnectRequest(server, authorization);
        this.connection.Write(buffer, 0, buffer.Length);
        List<ByteString> list = this.ReadResponseHeaders();
        string str = list[0].ToString();
        int status = ParseStatusCode(list[0].ToArray());
        if (status != 200)
        {
            throw new ProxyServerException(status, str);
        }
    }
    /// <summary>
    /// Takes the first Proxy-Authenticate header, trims it and drops everything up to its first
    /// space, so "NTLM abc" yields "abc"; a value without a space is returned whole, and an empty
    /// ByteString is returned when no such header exists.
    /// </summary>
    private ByteString GetAuthenticateToken(IEnumerable<ByteString> headers)
    {
        ByteString encodedWord = new ByteString("Proxy-Authenticate:", Encoding.UTF8);
        using (IEnumerator<ByteString> enumerator = headers.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ByteString current = enumerator.Current;
                if (ByteString.CompareRange(current, 0, encodedWord, 0, encodedWord.Length, true) == 0)
                {
                    ByteString value = current.Substring(encodedWord.Length).Trim();
                    int index = value.IndexOf((byte)0x20);
                    if (index != -1)
                    {
                        value = value.Substring(index + 1);
                    }
                    return value;
                }
            }
        }
        return ByteString.Empty;
    }
    /// <summary>
    /// Two-round NTLM over the same proxy connection: send the initial token, expect a 4xx reply
    /// carrying a challenge, answer it with the token SSPI derives from it, and require 200. The
    /// finally block releases the SSPI context on every exit.
    /// </summary>
    private void AuthenticateNtlm(SmtpServer server)
    {
        int num = -1;
        List<ByteString> list = null;
        string str = "";
        SspiClient sspi = new SspiClient();
        try
        {
            sspi.Initialize("NTLM", server.SocksProxyUser, server.SocksProxyPassword);
            byte[] token = sspi.GetToken(null);
            string authorization = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64.Encode(token, 0, token.Length, false, 0x4c));
            byte[] fieldValueBuffer = BuildHttpConnectRequest(server, authorization);
            this.connection.Write(fieldValueBuffer, 0, fieldValueBuffer.Length);
            list = this.ReadResponseHeaders();
            str = list[0].ToString();
            num = ParseStatusCode(list[0].ToArray());
            // A 200 here means the proxy accepted the first token on its own, so no challenge
            // round is needed.
            if (num == 200)
            {
                return;
            }
            if ((num < 400) || (num >= 500))
            {
                throw new ProxyServerException(num, str);
            }
            ByteString text1 = this.GetAuthenticateToken(list);
            if (ByteString.IsNullOrEmpty(text1))
            {
                throw new ProxyServerException(num, str);
            }
            // The challenge arrives Base64-encoded and is decoded before being passed to SSPI to
            // produce the response token.
            token = sspi.GetToken(Base64.Decode(text1.ToArray(), 0, text1.Length));
            authorization = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64.Encode(token, 0, token.Length, false, 0x4c));
            fieldValueBuffer = this.BuildHttpConnectRequest(server, authorization);
            this.connection.Write(fieldValueBuffer, 0, fieldValueBuffer.Length);
            list = this.ReadResponseHeaders();
            str = list[0].ToString();
            num = ParseStatusCode(list[0].ToArray());
            if (num != 200)
            {
                throw new ProxyServerException(num, str);
            }
        }
        finally
        {
            sspi.Release();
        }
    }
    /// <summary>
    /// Joins the upper-cased values of all Proxy-Authenticate headers, each followed by a space.
    /// Example: "Basic realm=x" and "NTLM" give "BASIC REALM=X NTLM ".
    /// </summary>
    private static string GetAuthenticateSchemes(IEnumerable<ByteString> headers)
    {
        string str = "";
        ByteString prefix = new ByteString("Proxy-Authenticate:", Encoding.UTF8);
        using (IEnumerator<ByteString> enumerator = headers.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ByteString current = enumerator.Current;
                if (ByteString.CompareRange(current, 0, prefix, 0, prefix.Length, true) == 0)
                {
                    str = str + current.Substring(prefix.Length).Trim().ToString().ToUpper();
                    str = str + " ";
                }
            }
        }
        return str;
    }
    /// <summary>
    /// Takes the second space- or tab-separated field of the status line. "HTTP/1.1 407 Proxy
    /// Authentication Required" gives 407; a line with no separator or a non-numeric field gives
    /// 500.
    /// </summary>
    private static int ParseStatusCode(byte[] statusLine)
    {
        int num = -1;
        int status = 500;
        ByteString line = (ByteString)statusLine;
        if ((num = line.IndexOfAny(new byte[] { 0x20, 9 })) == -1)
        {
            return status;
        }
        line = line.Substring(num + 1).Trim();
        num = line.IndexOfAny(new byte[] { 0x20, 9 });
        if (!Utility.TryParseInt((num != -1) ? line.Substring(0, num).ToString() : line.ToString(), out status))
        {
            status = 500;
        }
        return status;
    }
    /// <summary>
    /// Reads header lines up to the first blank one and keeps the last Content-Length value, 0 if
    /// unparsable; it then discards that many body bytes so the next response on the same
    /// connection starts at its status line.
    /// </summary>
    private List<ByteString> ReadResponseHeaders()
    {
        List<ByteString> list = new List<ByteString>();
        int num = 0;
        ByteString contentLength = new ByteString("Content-Length:", Encoding.UTF8);
        while (true)
        {
            ByteString item = this.connection.ReadLine();
            if (ByteString.IsBlank(item))
            {
                break;
            }
            if (ByteString.CompareRange(item, 0, contentLength, 0, contentLength.Length, true) == 0)
            {
                if (!Utility.TryParseInt(item.Substring(contentLength.Length).Trim().ToString(), out num))
                {
                    num = 0;
                }
            }
            list.Add(item);
        }
        this.connection.EndLineReading();
        // The body is drained in reads of at most 4096 bytes, each subtracting what Read returned.
        // Content-Length 5000 takes one 4096-byte read and then 904 more, if each read returns all
        // it asked for.
        for (int i = num; i > 0; i -= this.connection.Read(new byte[0x1001], 0, (0x1000 > i) ? i : 0x1000))
        {
        }
        return list;
    }
}
