/*
 * Opens a TCP connection to an SMTP server for an SmtpClient, either directly or through a SOCKS4,
 * SOCKS5 or HTTP CONNECT proxy, and hands back a ready SmtpConnection. The public Connect
 * overloads create a private connector, walk through servers, resolved addresses and proxy
 * handshakes, and then detach the finished connection. Every attempt runs through CreateSocket,
 * which first closes whatever the connector still holds. A failed attempt is therefore discarded
 * before the next one starts. Proxy handshakes write and read on the SmtpConnection that
 * ConnectAddress creates, so ConnectHost must succeed before any handshake bytes are sent.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EASendMail;

internal class SmtpConnector {
    /// <summary>
    /// Supplies the logger, abort checks, IPv6 policy and local bind endpoints for every attempt.
    /// </summary>
    private SmtpClient client;

    /// <summary>
    /// The connection built by the latest successful ConnectAddress, owned here until
    /// DetachConnection hands it out.
    /// </summary>
    private SmtpConnection connection;

    /// <summary>
    /// Holds a socket only while it is connecting, and is set to null once an SmtpConnection wraps
    /// it.
    /// </summary>
    private Socket socket;

    /// <summary>
    /// ConnectServer replaces this before any connect attempt, and ConnectAddress passes it to
    /// SmtpConnection.Create.
    /// </summary>
    private SmtpServer server = (SmtpServer) "";

    private SmtpConnector(SmtpClient smtpClient) {
        client = smtpClient;
    }

    /// <summary>
    /// Releases whatever the connector still owns, and can be called repeatedly. Exceptions from
    /// Shutdown are swallowed, for example on a socket that never connected, so that Close and the
    /// null reset still run.
    /// </summary>
    private void Close() {
        if (connection != null) {
            connection.Dispose();
            connection = null;
        }
        if (socket != null) {
            try {
                socket.Shutdown(SocketShutdown.Both);
            } catch {} finally {
                socket.Close();
                socket = null;
            }
        }
    }

    /// <summary>
    /// Close in the finally block cleans up after failures. On success DetachConnection has already
    /// cleared the field, so the returned connection is not disposed.
    /// </summary>
    public static SmtpConnection Connect(SmtpClient smtpClient, SmtpServer smtpServer) {
        SmtpConnector connector = new SmtpConnector(smtpClient);
        try {
            connector.ConnectServer(smtpServer);
            return connector.DetachConnection();
        } finally {
            connector.Close();
        }
    }

    /// <summary>
    /// Same ownership pattern as the single-server overload, with failover across the array done by
    /// ConnectServers.
    /// </summary>
    public static SmtpConnection Connect(SmtpClient smtpClient, SmtpServer[] smtpServers) {
        SmtpConnector connector = new SmtpConnector(smtpClient);
        try {
            connector.ConnectServers(smtpServers);
            return connector.DetachConnection();
        } finally {
            connector.Close();
        }
    }

    /// <summary>
    /// Passes ownership to the caller by clearing the field, so the later Close in Connect leaves
    /// the returned connection open.
    /// </summary>
    private SmtpConnection DetachConnection() {
        if (connection == null) {
            throw new SocketException(10057);
        }
        SmtpConnection result = connection;
        connection = null;
        return result;
    }

    /// <summary>
    /// An IP literal skips DNS. A host name is resolved, an empty result throws, and the addresses
    /// are ordered or filtered by the client's IPv6 policy before they are tried.
    /// </summary>
    private void ConnectHost(string host, int port) {
        if (IPAddress.TryParse(host, out var address)) {
            ConnectAddress(address, port);
            return;
        }
        IPAddress[] addressList = Dns.GetHostEntry(host).AddressList;
        if (addressList == null || addressList.Length == 0) {
            throw new SocketException(11001);
        }
        addressList = FilterAddresses(addressList, client.IPv6Policy);
        ConnectAddresses(addressList, port);
    }

    /// <summary>
    /// Default keeps the DNS order, and IPv6_Disable drops IPv6 entries. Any other policy keeps
    /// every address but reorders them as IPv6, then IPv4, then the rest, so [v4a, v6a, v4b]
    /// becomes [v6a, v4a, v4b].
    /// </summary>
    private static IPAddress[] FilterAddresses(IPAddress[] addresses, IPv6PolicyOptions policy) {
        if (policy == IPv6PolicyOptions.Default) {
            return addresses;
        }
        List<IPAddress> list = new List<IPAddress>();
        if (policy == IPv6PolicyOptions.IPv6_Disable) {
            for (int i = 0; i < addresses.Length; i++) {
                IPAddress iPAddress = addresses[i];
                if (iPAddress.AddressFamily != AddressFamily.InterNetworkV6) {
                    list.Add(iPAddress);
                }
            }
            return list.ToArray();
        }
        for (int j = 0; j < addresses.Length; j++) {
            IPAddress iPAddress2 = addresses[j];
            if (iPAddress2.AddressFamily == AddressFamily.InterNetworkV6) {
                list.Add(iPAddress2);
            }
        }
        for (int k = 0; k < addresses.Length; k++) {
            IPAddress iPAddress3 = addresses[k];
            if (iPAddress3.AddressFamily == AddressFamily.InterNetwork) {
                list.Add(iPAddress3);
            }
        }
        for (int l = 0; l < addresses.Length; l++) {
            IPAddress iPAddress4 = addresses[l];
            if (iPAddress4.AddressFamily != AddressFamily.InterNetwork && iPAddress4.AddressFamily != AddressFamily.InterNetworkV6) {
                list.Add(iPAddress4);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Tries the addresses in order and stops at the first success. A failure on any address but
    /// the last is logged and skipped, while a failure on the last address, or a
    /// SmtpTerminatedException on any of them, is rethrown. An empty array throws here, which
    /// covers IPv6_Disable filtering out every address.
    /// </summary>
    private void ConnectAddresses(IPAddress[] addresses, int port) {
        if (addresses == null || addresses.Length == 0) {
            throw new SocketException(11001);
        }
        for (int i = 0; i < addresses.Length; i++) {
            try {
                ConnectAddress(addresses[i], port);
                client.Logger.WriteInfo("Connected");
            } catch (Exception ex) {
                if (!(ex is SmtpTerminatedException) && i != addresses.Length - 1) {
                    client.Logger.WriteError(ex.Message);
                    continue;
                }
                throw;
            }
            break;
        }
    }

    /// <summary>
    /// Polls the asynchronous connect every 100 ms so that client.CheckAbort can interrupt a slow
    /// connect. Clearing socket afterwards passes ownership to the new connection, so a later Close
    /// does not shut it down.
    /// </summary>
    private void ConnectAddress(IPAddress address, int port) {
        CreateSocket(address);
        IPEndPoint remoteEP = new IPEndPoint(address, port);
        IAsyncResult asyncResult = socket.BeginConnect(remoteEP, null, null);
        while (!asyncResult.AsyncWaitHandle.WaitOne(100, exitContext: false)) {
            client.CheckAbort();
        }
        socket.EndConnect(asyncResult);
        connection = SmtpConnection.Create(client, socket, server);
        socket = null;
    }

    /// <summary>
    /// Close runs first so that a connection left from a previous server, address or proxy attempt
    /// is disposed before it is replaced. A bind endpoint is used only when its address family
    /// matches the target, and BindEndPoint is checked before BindEndPoint6.
    /// </summary>
    private void CreateSocket(IPAddress address) {
        Close();
        socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        if (client.BindEndPoint != null && address.AddressFamily == client.BindEndPoint.AddressFamily) {
            socket.Bind(client.BindEndPoint);
            return;
        }
        if (client.BindEndPoint6 != null && address.AddressFamily == client.BindEndPoint6.AddressFamily) {
            socket.Bind(client.BindEndPoint6);
        }
    }

    /// <summary>
    /// Server-level failover. It follows the same rules as ConnectAddresses but writes no log line,
    /// because each attempt already logs through ConnectServer and the address loop.
    /// </summary>
    private void ConnectServers(SmtpServer[] servers) {
        for (int i = 0; i < servers.Length; i++) {
            try {
                ConnectServer(servers[i]);
            } catch (Exception ex) {
                if (!(ex is SmtpTerminatedException) && i != servers.Length - 1) {
                    continue;
                }
                throw;
            }
            break;
        }
    }

    /// <summary>
    /// Records the server in the server field and on the client before connecting. If
    /// SocksProxyServer is set, the proxy handshake is used; otherwise the code connects straight
    /// to the host.
    /// </summary>
    private void ConnectServer(SmtpServer smtpServer) {
        if (smtpServer == null) {
            throw new ArgumentNullException("server");
        }
        client.Logger.WriteServerInfo(smtpServer.ToConversationString());
        server = smtpServer;
        client.CurrentSmtpServer = server;
        if (!string.IsNullOrEmpty(smtpServer.SocksProxyServer)) {
            client.Logger.WriteInfo(string.Format("Connecting proxy {0} {1} ...", smtpServer.SocksProxyServer, smtpServer.SocksProxyPort));
            ConnectProxy(smtpServer);
        } else {
            client.Logger.WriteInfo(string.Format("Connecting {0} {1} ...", smtpServer.Server, smtpServer.Port));
            ConnectHost(smtpServer.Server, smtpServer.Port);
        }
    }

    /// <summary>
    /// Any ProxyProtocol value other than Socks4 or Socks5 falls through to an HTTP CONNECT tunnel.
    /// </summary>
    private void ConnectProxy(SmtpServer smtpServer) {
        switch (smtpServer.ProxyProtocol) {
        case SocksProxyProtocol.Socks4:
            ConnectSocks4(smtpServer);
            break;
        case SocksProxyProtocol.Socks5:
            ConnectSocks5(smtpServer);
            break;
        default:
            ConnectHttpProxy(smtpServer);
            break;
        }
    }

    /// <summary>
    /// SOCKS4 carries only an IPv4 destination, so an IPv6 literal is rejected and a host name is
    /// resolved locally. Each IPv4 entry gets a fresh proxy connection and request, and non-IPv4
    /// entries are skipped. If no IPv4 entry exists, the final throw is reached.
    /// </summary>
    private void ConnectSocks4(SmtpServer smtpServer) {
        if (IPAddress.TryParse(smtpServer.Server, out var address)) {
            if (address.AddressFamily != AddressFamily.InterNetwork) {
                throw new Exception("Socks4 Proxy only supports IPv4 Address!");
            }
            ConnectHost(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);
            SendSocks4Request(address, smtpServer.Port, smtpServer.SocksProxyUser);
            return;
        }
        IPHostEntry hostEntry = Dns.GetHostEntry(smtpServer.Server);
        for (int num = 0; num < hostEntry.AddressList.Length; num++) {
            try {
                if (hostEntry.AddressList[num].AddressFamily == AddressFamily.InterNetwork) {
                    ConnectHost(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);
                    SendSocks4Request(hostEntry.AddressList[num], smtpServer.Port, smtpServer.SocksProxyUser);
                    return;
                }
            } catch (Exception ex) {
                if (ex is SmtpTerminatedException || num == hostEntry.AddressList.Length - 1) {
                    throw;
                }
            }
        }
        throw new Exception("Socks4 Proxy only supports IPv4 Address!");
    }

    /// <summary>
    /// Builds the request as version, command, big-endian port, four address bytes, user id and a
    /// zero terminator. On a little-endian machine, port 25 with user "ab" gives
    /// [4,1,0,25,a1,a2,a3,a4,'a','b',0], which is 9 + 2 = 11 bytes.
    /// </summary>
    private byte[] BuildSocks4Request(IPAddress address, int port, string user) {
        int num = 0;
        byte[] array = System.Text.Encoding.ASCII.GetBytes(user);
        byte[] array2 = new byte[9 + array.Length];
        array2[num++] = 4;
        array2[num++] = 1;
        byte[] bytes = BitConverter.GetBytes((ushort)port);
        // BitConverter returns bytes in machine order, and reversing them gives network order on
        // little-endian hosts.
        for (int num2 = bytes.Length - 1; num2 >= 0; num2--) {
            array2[num++] = bytes[num2];
        }
        byte[] addressBytes = address.GetAddressBytes();
        for (int i = 0; i < addressBytes.Length; i++) {
            array2[num++] = addressBytes[i];
        }
        for (int j = 0; j < array.Length; j++) {
            array2[num++] = array[j];
        }
        array2[num] = 0;
        return array2;
    }

    /// <summary>
    /// Only the second byte of the reply is examined: 90 means the request was granted, and every
    /// other value throws with the code attached.
    /// </summary>
    private void CheckSocks4Reply(byte[] reply) {
        byte b = reply[1];
        switch (b) {
        case 90:
            break;
        case 91:
            throw new ProxyServerException(b, "Request rejected or failed.");
        case 92:
            throw new ProxyServerException(b, "Request rejected becasue SOCKS server cannot connect to identd on the client.");
        case 93:
            throw new ProxyServerException(b, "Request rejected because the client program and identd report different user-ids.");
        default:
            throw new ProxyServerException(b, "Unknown error with socks4 proxy server.");
        }
    }

    /// <summary>
    /// The SOCKS4 reply has a fixed length, so exactly 8 bytes are read before the status is
    /// checked.
    /// </summary>
    private void SendSocks4Request(IPAddress address, int port, string user) {
        byte[] array = BuildSocks4Request(address, port, user);
        connection.Write(array, 0, array.Length);
        array = new byte[8];
        connection.ReadExactly(array, 0, array.Length, true);
        CheckSocks4Reply(array);
    }

    /// <summary>
    /// The SOCKS5 handshake runs as greeting, optional username/password sub-negotiation, then
    /// CONNECT. After it, the stream is positioned at the SMTP server's first byte.
    /// </summary>
    private void ConnectSocks5(SmtpServer smtpServer) {
        ConnectHost(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);
        byte[] array = BuildSocks5Greeting(smtpServer.SocksProxyUser.Length > 0 && smtpServer.SocksProxyUser.Length > 0);
        connection.Write(array, 0, array.Length);
        array = new byte[2];
        connection.ReadExactly(array, 0, array.Length, true);
        // 255 in the method byte means the proxy accepted none of the offered methods.
        if (array[1] == byte.MaxValue) {
            throw new ProxyServerException(byte.MaxValue, "None of the authentication method was accepted by socks5 proxy server.");
        }
        if (array[1] == 2) {
            if (smtpServer.SocksProxyUser.Length == 0 || smtpServer.SocksProxyPassword.Length == 0) {
                throw new ProxyServerException(2, "User authentication is required by socks5 proxy server.");
            }
            byte[] array2 = BuildSocks5Auth(smtpServer);
            connection.Write(array2, 0, array2.Length);
            array = new byte[2];
            connection.ReadExactly(array, 0, array.Length, true);
            if (array[1] != 0) {
                throw new ProxyServerException(array[1], "Socks5 Proxy Bad Username/Password.");
            }
        }
        byte[] array3 = BuildSocks5Request(smtpServer);
        connection.Write(array3, 0, array3.Length);
        array = new byte[5];
        connection.ReadExactly(array, 0, array.Length, true);
        CheckSocks5Reply(array);
        // The first five reply bytes are read first so that the length of the rest can be worked
        // out from the address type. The remaining bytes are then read and discarded.
        array = new byte[GetSocks5ReplyRemaining(array)];
        connection.ReadExactly(array, 0, array.Length, true);
    }

    /// <summary>
    /// Five bytes were already read, including the first address byte. IPv4 (type 1) leaves 3 + 2
    /// port bytes = 5, and IPv6 (type 4) leaves 15 + 2 = 17. For a domain name, reply[4] is the
    /// name length, so the rest is that many bytes plus 2 for the port.
    /// </summary>
    private int GetSocks5ReplyRemaining(byte[] reply) {
        switch (reply[3]) {
        case 1:
            return 5;
        case 4:
            return 17;
        default:
            return reply[4] + 2;
        }
    }

    /// <summary>
    /// A zero status is success, and any other value throws ProxyServerException carrying the
    /// status byte.
    /// </summary>
    private void CheckSocks5Reply(byte[] reply) {
        byte b = reply[1];
        if (b == 0) {
            return;
        }
        switch (b) {
        case 1:
            throw new ProxyServerException(b, "General SOCKS server failure.");
        case 2:
            throw new ProxyServerException(b, "Connection not allowed by ruleset.");
        case 3:
            throw new ProxyServerException(b, "Network unreachable.");
        case 4:
            throw new ProxyServerException(b, "Host unreachable.");
        case 5:
            throw new ProxyServerException(b, "Connection refused.");
        case 6:
            throw new ProxyServerException(b, "TTL expired.");
        case 7:
            throw new ProxyServerException(b, "Command not supported.");
        case 8:
            throw new ProxyServerException(b, "Address type not supported.");
        default:
            throw new ProxyServerException(b, "Unknown error with socks5 proxy server.");
        }
    }

    /// <summary>
    /// An IP literal is sent as address type 1 (IPv4) or 4 (IPv6). A host name is sent as type 3
    /// with a one-byte length, so the proxy resolves it. For "mx.test" on port 587 the message is
    /// [5,1,0,3,7,'m','x','.','t','e','s','t',2,75], which is 7 + 7 = 14 bytes.
    /// </summary>
    private byte[] BuildSocks5Request(SmtpServer smtpServer) {
        byte[] array = BitConverter.GetBytes((ushort)smtpServer.Port);
        if (IPAddress.TryParse(smtpServer.Server, out var address)) {
            if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6) {
                throw new Exception("Unknown dest AddressFamily.");
            }
            byte[] addressBytes = address.GetAddressBytes();
            byte[] array2 = new byte[6 + addressBytes.Length];
            int num = 0;
            array2[num++] = 5;
            array2[num++] = 1;
            array2[num++] = 0;
            array2[num++] = address.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)4;
            for (int i = 0; i < addressBytes.Length; i++) {
                array2[num++] = addressBytes[i];
            }
            for (int num2 = array.Length - 1; num2 >= 0; num2--) {
                array2[num++] = array[num2];
            }
            return array2;
        }
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(smtpServer.Server);
        byte[] array3 = new byte[7 + bytes.Length];
        int num3 = 0;
        array3[num3++] = 5;
        array3[num3++] = 1;
        array3[num3++] = 0;
        array3[num3++] = 3;
        array3[num3++] = (byte)bytes.Length;
        for (int j = 0; j < bytes.Length; j++) {
            array3[num3++] = bytes[j];
        }
        for (int num4 = array.Length - 1; num4 >= 0; num4--) {
            array3[num3++] = array[num4];
        }
        return array3;
    }

    /// <summary>
    /// Builds the sub-negotiation message as [1, user length, user, password length, password].
    /// User "u" with password "pw" gives [1,1,'u',2,'p','w'], which is 1 + 2 + 3 = 6 bytes.
    /// </summary>
    private byte[] BuildSocks5Auth(SmtpServer smtpServer) {
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(smtpServer.SocksProxyUser);
        byte[] bytes2 = System.Text.Encoding.ASCII.GetBytes(smtpServer.SocksProxyPassword);
        int num = 0;
        byte[] array = new byte[bytes.Length + bytes2.Length + 3];
        array[num++] = 1;
        array[num++] = (byte)bytes.Length;
        for (int i = 0; i < bytes.Length; i++) {
            array[num++] = bytes[i];
        }
        array[num++] = (byte)bytes2.Length;
        for (int j = 0; j < bytes2.Length; j++) {
            array[num++] = bytes2[j];
        }
        return array;
    }

    /// <summary>
    /// Offers method 0 (no authentication) and, when withAuth is true, also method 2
    /// (username/password): [5,2,0,2] or [5,1,0].
    /// </summary>
    private byte[] BuildSocks5Greeting(bool withAuth) {
        byte[] array = new byte[withAuth ? 4 : 3];
        int num = 0;
        array[num++] = 5;
        array[num++] = (byte)(withAuth ? 2 : 1);
        array[num++] = 0;
        if (withAuth) {
            array[num++] = 2;
        }
        return array;
    }

    /// <summary>
    /// extraHeaders is appended unchanged, so each header in it must already end with CRLF. The
    /// final CRLF ends the header block.
    /// </summary>
    private byte[] BuildConnectRequest(SmtpServer smtpServer, string extraHeaders = null) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", smtpServer.Server, smtpServer.Port));
        stringBuilder.Append("User-Agent: EASendMail Client\r\n");
        stringBuilder.Append(string.Format("Host: {0}:{1}\r\n", smtpServer.Server, smtpServer.Port));
        stringBuilder.Append("Content-Length: 0\r\n");
        stringBuilder.Append("Proxy-Connection: Keep-Alive\r\n");
        if (!string.IsNullOrEmpty(extraHeaders)) {
            stringBuilder.Append(extraHeaders);
        }
        stringBuilder.Append("\r\n");
        return System.Text.Encoding.ASCII.GetBytes(stringBuilder.ToString());
    }

    /// <summary>
    /// Basic credentials are sent on the first CONNECT whenever both user and password are set. A
    /// 200 reply finishes the tunnel. A non-4xx reply fails at once, and so does a 4xx reply when
    /// credentials are missing. Otherwise the only fallback is NTLM, which is tried when the proxy
    /// advertises it.
    /// </summary>
    private void ConnectHttpProxy(SmtpServer smtpServer) {
        ConnectHost(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);
        byte[] array = BuildConnectRequest(smtpServer, BuildBasicAuthHeader(smtpServer));
        connection.Write(array, 0, array.Length);
        System.Collections.Generic.List<ByteString> list = ReadResponseHeaders();
        string text = list[0].ToString();
        int num = ParseStatusCode(list[0].GetBytes());
        if (num == 200) {
            return;
        }
        if (num < 400 || num >= 500) {
            throw new ProxyServerException(num, text);
        }
        if (smtpServer.SocksProxyUser.Length == 0 || smtpServer.SocksProxyPassword.Length == 0) {
            throw new ProxyServerException(num, text);
        }
        // GetAuthenticateSchemes ends every scheme with a space, so a bare "NTLM" header still
        // matches "NTLM ".
        if (GetAuthenticateSchemes(list).IndexOf("NTLM ") != -1) {
            // If the proxy announced it will close the connection, ConnectHost opens a new one,
            // and CreateSocket disposes the old one. NTLM then runs on a connection that stays
            // open.
            if (IsConnectionClosed(list)) {
                ConnectHost(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);
            }
            AuthenticateNtlm(smtpServer);
        } else {
            throw new ProxyServerException(num, text + "; Failed to do user authentication!");
        }
    }

    /// <summary>
    /// Header names are compared case-insensitively as prefixes, and a connection counts as closed
    /// only when the trimmed value equals "Close", also compared case-insensitively.
    /// </summary>
    private bool IsConnectionClosed(System.Collections.Generic.IEnumerable<ByteString> headers) {
        ByteString proxyConnection = new ByteString("Proxy-Connection:", System.Text.Encoding.UTF8);
        ByteString plainConnection = new ByteString("Connection:", System.Text.Encoding.UTF8);
        using (System.Collections.Generic.IEnumerator<ByteString> enumerator = headers.GetEnumerator())
            while (enumerator.MoveNext()) {
                ByteString current = enumerator.Current;
                if (ByteString.CompareRange(current, 0, proxyConnection, 0, proxyConnection.Length, true) == 0) {
                    if (ByteString.Compare(current.Substring(proxyConnection.Length).Trim(), (ByteString)"Close", true) == 0) {
                        return true;
                    }
                } else if (ByteString.CompareRange(current, 0, plainConnection, 0, plainConnection.Length, true) == 0 && ByteString.Compare(current.Substring(plainConnection.Length).Trim(), (ByteString)"Close", true) == 0) {
                    return true;
                }
            }
        return false;
    }

    /// <summary>
    /// Returns null, meaning no header is added, if the user or password is empty. Otherwise it
    /// encodes user, a colon byte and password, so "u" and "pw" become the Base64 of "u:pw".
    /// </summary>
    private string BuildBasicAuthHeader(SmtpServer smtpServer) {
        if (string.IsNullOrEmpty(smtpServer.SocksProxyUser) || string.IsNullOrEmpty(smtpServer.SocksProxyPassword)) {
            return null;
        }
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(smtpServer.SocksProxyUser);
        byte[] bytes2 = System.Text.Encoding.ASCII.GetBytes(smtpServer.SocksProxyPassword);
        byte[] array = new byte[bytes.Length + 1 + bytes2.Length];
        System.Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
        System.Buffer.BlockCopy(bytes2, 0, array, bytes.Length + 1, bytes2.Length);
        array[bytes.Length] = 58;
        return string.Format("Proxy-Authorization: Basic {0}\r\n", Base64Encoder.Encode(array, 0, array.Length, false, 76));
    }

    /// <summary>
    /// Takes the first Proxy-Authenticate header and drops the scheme word before the first space,
    /// so "NTLM &lt;token&gt;" yields "&lt;token&gt;". A value without a space is returned whole,
    /// and Empty is returned if no such header exists.
    /// </summary>
    private ByteString GetAuthenticateChallenge(System.Collections.Generic.IEnumerable<ByteString> headers) {
        int num = 0;
        ByteString authenticate = new ByteString("Proxy-Authenticate:", System.Text.Encoding.UTF8);
        using (System.Collections.Generic.IEnumerator<ByteString> enumerator = headers.GetEnumerator()) {
            while (enumerator.MoveNext()) {
                ByteString current = enumerator.Current;
                if (ByteString.CompareRange(current, 0, authenticate, 0, authenticate.Length, true) == 0) {
                    ByteString value = current.Substring(authenticate.Length).Trim();
                    num = value.IndexOf(32);
                    if (num != -1) {
                        value = value.Substring(num + 1);
                    }
                    return value;
                }
            }
        }
        return ByteString.Empty;
    }

    /// <summary>
    /// Runs the three-step NTLM exchange on one connection: send the first token, decode the
    /// proxy's 4xx challenge, then send the answer and require 200. The authenticator is released
    /// in every case, including when the exchange throws.
    /// </summary>
    private void AuthenticateNtlm(SmtpServer smtpServer) {
        NtlmAuthenticator authenticator = new NtlmAuthenticator();
        try {
            authenticator.Initialize("NTLM", smtpServer.SocksProxyUser, smtpServer.SocksProxyPassword);
            byte[] token = authenticator.GetResponse(null);
            string text = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Encoder.Encode(token, 0, token.Length, false, 76));
            byte[] array = BuildConnectRequest(smtpServer, text);
            connection.Write(array, 0, array.Length);
            System.Collections.Generic.List<ByteString> list = ReadResponseHeaders();
            string text2 = list[0].ToString();
            int num = ParseStatusCode(list[0].GetBytes());
            if (num == 200) {
                return;
            }
            if (num < 400 || num >= 500) {
                throw new ProxyServerException(num, text2);
            }
            ByteString challenge = GetAuthenticateChallenge(list);
            if (ByteString.IsNullOrEmpty(challenge)) {
                throw new ProxyServerException(num, text2);
            }
            token = authenticator.GetResponse(Base64Encoder.Decode(challenge.GetBytes(), 0, challenge.Length));
            text = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Encoder.Encode(token, 0, token.Length, false, 76));
            array = BuildConnectRequest(smtpServer, text);
            connection.Write(array, 0, array.Length);
            list = ReadResponseHeaders();
            text2 = list[0].ToString();
            num = ParseStatusCode(list[0].GetBytes());
            if (num != 200) {
                throw new ProxyServerException(num, text2);
            }
        } finally {
            if (authenticator != null) {
                authenticator.Release();
            }
        }
    }

    /// <summary>
    /// Joins every Proxy-Authenticate value, uppercased and followed by a space. Headers "Basic
    /// realm=x" and "NTLM" give "BASIC REALM=X NTLM ".
    /// </summary>
    private static string GetAuthenticateSchemes(System.Collections.Generic.IEnumerable<ByteString> headers) {
        string text = "";
        ByteString authenticate = new ByteString("Proxy-Authenticate:", System.Text.Encoding.UTF8);
        using (System.Collections.Generic.IEnumerator<ByteString> enumerator = headers.GetEnumerator())
            while (enumerator.MoveNext()) {
                ByteString current = enumerator.Current;
                if (ByteString.CompareRange(current, 0, authenticate, 0, authenticate.Length, true) == 0) {
                    text += current.Substring(authenticate.Length).Trim().ToString().ToUpper();
                    text += " ";
                }
            }
        return text;
    }

    /// <summary>
    /// Reads the token between the first and second space or tab of the status line, so "HTTP/1.1
    /// 407 Proxy Authentication Required" gives 407. A line with no separator, or a token that is
    /// not a number, yields 500, which callers treat as a hard failure.
    /// </summary>
    private static int ParseStatusCode(byte[] statusLine) {
        ByteString a = (ByteString)statusLine;
        int num = 500;
        int num2 = a.IndexOfAny(new byte[2] {
            32,
            9
        });
        if (num2 != -1) {
            a = a.Substring(num2 + 1).Trim();
            num2 = a.IndexOfAny(new byte[2] {
                32,
                9
            });
            string text = num2 != -1 ? a.Slice(0, num2).ToString() : a.ToString();
            if (!int.TryParse(text, out num)) {
                num = 500;
            }
        }
        return num;
    }

    /// <summary>
    /// Collects header lines up to the blank line, with the status line at index 0, and notes any
    /// Content-Length. That many body bytes are then read and thrown away so the next request or
    /// SMTP traffic starts at a clean boundary. A Content-Length of 5000 is drained as 4096 bytes
    /// and then 904. A missing or non-numeric value means nothing is drained.
    /// </summary>
    private System.Collections.Generic.List<ByteString> ReadResponseHeaders() {
        System.Collections.Generic.List<ByteString> list = new System.Collections.Generic.List<ByteString>();
        int result = 0;
        ByteString left = new ByteString("Content-Length:", System.Text.Encoding.UTF8);
        while (true) {
            ByteString line = connection.ReadLine();
            if (ByteString.IsEmpty(line)) {
                break;
            }
            if (ByteString.CompareRange(line, 0, left, 0, left.Length, true) == 0 && !int.TryParse(line.Substring(left.Length).Trim().ToString(), out result)) {
                result = 0;
            }
            list.Add(line);
        }
        connection.EndReadLine();
        while (result > 0) {
            byte[] array = new byte[4097];
            int num = connection.Read(array, 0, (4096 > result) ? result : 4096);
            result -= num;
        }
        return list;
    }
}
