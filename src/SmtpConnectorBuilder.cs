/*
 * Opens a TCP connection to an SMTP server, either directly or through a SOCKS4, SOCKS5 or HTTP
 * CONNECT proxy, and hands back the resulting SmtpConnector. A public Connect call goes through
 * ConnectServer or ConnectServers, which pick the proxy path or the direct path; both end in
 * ConnectHost, which resolves and orders addresses, and ConnectAddress, which creates the socket
 * and wraps it in the connector. The builder holds at most one live connector or raw socket at a
 * time, and each new socket first closes whatever was there. Proxy handshakes then run over that
 * same connector before DetachConnector passes ownership to the caller. In the retry loops, a
 * failure on any but the last candidate is skipped and the next one is tried, while
 * SmtpTerminatedException always stops the search at once.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using EASendMail;
using SocketException = System.Net.Sockets.SocketException;

/// <summary>
/// Lives for one Connect call only: the constructor is private, so instances are made just inside
/// the static Connect methods.
/// </summary>
class SmtpConnectorBuilder
{
    /// <summary>
    /// Supplies the settings and services used while connecting: IPv6 policy, local bind endpoints,
    /// logger and the cancel check.
    /// </summary>
    private SmtpClient client;
    /// <summary>
    /// The open connection to the SMTP server or to the proxy. This object owns it until
    /// DetachConnector hands it out, and Close disposes it otherwise.
    /// </summary>
    private SmtpConnector connector;
    /// <summary>
    /// Non-null only between CreateSocket and the moment ConnectAddress wraps it in a connector, or
    /// when a connect attempt fails in that window.
    /// </summary>
    private Socket socket;
    /// <summary>
    /// ConnectServer overwrites this before any socket is made, and SmtpConnector.Create receives
    /// whatever it holds at that point.
    /// </summary>
    private SmtpServer currentServer = (SmtpServer)"";

    private SmtpConnectorBuilder(SmtpClient smtpClient)
    {
        client = smtpClient;
    }

    /// <summary>
    /// Releases the connector first and then any bare socket. Both fields are nulled, so calling
    /// Close twice, or on an empty builder, does nothing.
    /// </summary>
    void Close()
    {
        if (connector != null)
        {
            connector.Dispose();
            connector = null;
        }

        if (socket != null)
        {
            try
            {
                // Shutdown can throw if the socket is already closed or was never connected; the
                // error is ignored so that Close below still runs.
                socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
                /*SmtpClient may already closed Socket*/
            }
            finally
            {
                socket.Close();
                socket = null;
            }
        }
    }

    /// <summary>
    /// Try to connect SMTP server. If connection was made, return the opened SMTPConnector, or throw exception.
    /// </summary>
    /// <param name="smtpClient">SmtpClient object.</param>
    /// <param name="server">SMTP server.</param>
    public static SmtpConnector Connect(SmtpClient smtpClient, SmtpServer server)
    {
        // The finally block always calls Close. After a success DetachConnector has already
        // cleared the field, so only a leftover socket is released; after a failure any half-built
        // connection is disposed.
        SmtpConnectorBuilder builder = new SmtpConnectorBuilder(smtpClient);
        try
        {
            builder.ConnectServer(server);
            return builder.DetachConnector();
        }
        finally
        {
            builder.Close();
        }
    }

    /// <summary>
    /// Try to connect SMTP server list. If connection was made, return the opened SMTPConnector, or throw exception.
    /// </summary>
    /// <param name="smtpClient">SmtpClient object.</param>
    /// <param name="servers">SMTP server array.</param>
    public static SmtpConnector Connect(SmtpClient smtpClient, SmtpServer[] servers)
    {
        // Same ownership pattern as the single-server overload. An empty array makes
        // ConnectServers do nothing, so DetachConnector then throws.
        SmtpConnectorBuilder builder = new SmtpConnectorBuilder(smtpClient);
        try
        {
            builder.ConnectServers(servers);
            return builder.DetachConnector();
        }
        finally
        {
            builder.Close();
        }
    }

    /// <summary>
    /// Transfers ownership: the field is cleared before returning, so the caller's finally Close
    /// cannot dispose the connector that was handed out.
    /// </summary>
    private SmtpConnector DetachConnector()
    {
        //can't connect any SMTP server.
        if (connector == null)
        {
            throw new SocketException(10057);
        }

        SmtpConnector conn = connector;
        connector = null;
        return conn;
    }

    /// <summary>
    /// Tries each host in order and stops at the first one that connects. For hosts {A, B}, a
    /// failure on A is swallowed and B is tried; a failure on B is rethrown.
    /// </summary>
    void ConnectHosts(string[] hosts, int port)
    {
        if (hosts == null || hosts.Length == 0)
        {
            throw new SocketException(11001);
        }

        for (int i = 0; i < hosts.Length; i++)
        {
            try
            {
                ConnectHost(hosts[i], port);
                break;
            }
            catch (Exception e)
            {
                // SmtpTerminatedException ends the loop at once instead of moving on to the next
                // host.
                if (e is SmtpTerminatedException || i == (hosts.Length - 1))
                    throw;
            }
        }
    }

    /// <summary>
    /// A literal IP address skips DNS. A name is resolved, the address list is reordered by the
    /// client's IPv6 policy, and then each address is tried in turn.
    /// </summary>
    void ConnectHost(string host, int port)
    {
        //Maybe host is an IP address.
        IPAddress address;
        if (ParseHelper.TryParseIPAddress(host, out address))
        {
            ConnectAddress(address, port);
            return;
        }

        IPAddress[] ipAddressList = Dns.GetHostEntry(host).AddressList;
        if (ipAddressList == null || ipAddressList.Length == 0)
        {
            throw new SocketException(11001);
        }

        // With IPv6 disabled the sorted list can come back empty. ConnectAddresses then throws the
        // same SocketException as for a failed lookup.
        ipAddressList = SortAddresses(ipAddressList, client.IPv6Policy);

        ConnectAddresses(ipAddressList, port);
    }

    /// <summary>
    /// Default policy keeps DNS order. Disable drops every IPv6 address. Any other policy keeps
    /// everything, with groups in this order: IPv6, IPv4, others, and DNS order kept inside each
    /// group. Example: [v4a, v6a, v4b] becomes [v6a, v4a, v4b].
    /// </summary>
    static IPAddress[] SortAddresses(IPAddress[] addresses, IPv6PolicyOptions policy)
    {
        if (policy == IPv6PolicyOptions.IPv6_Default)
            return addresses;

        List<IPAddress> list = new List<IPAddress>();
        int i;

        if (policy == IPv6PolicyOptions.IPv6_Disable)
        {
            for (i = 0; i < addresses.Length; i++)
            {
                IPAddress ip = addresses[i];
                if (ip.AddressFamily != AddressFamily.InterNetworkV6)
                    list.Add(ip);
            }

            return list.ToArray();
        }

        //IPv6 addresses first, then IPv4 addresses, then the others
        for (i = 0; i < addresses.Length; i++)
        {
            IPAddress ip = addresses[i];
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                list.Add(ip);
        }

        for (i = 0; i < addresses.Length; i++)
        {
            IPAddress ip = addresses[i];
            if (ip.AddressFamily == AddressFamily.InterNetwork)
                list.Add(ip);
        }

        for (i = 0; i < addresses.Length; i++)
        {
            IPAddress ip = addresses[i];
            if (ip.AddressFamily != AddressFamily.InterNetworkV6 && ip.AddressFamily != AddressFamily.InterNetwork)
                list.Add(ip);
        }

        return list.ToArray();
    }

    /// <summary>
    /// Tries addresses in order and logs an info line after the first success. Errors on the
    /// earlier addresses are logged and skipped, and the error from the last address propagates.
    /// </summary>
    void ConnectAddresses(IPAddress[] addresses, int port)
    {
        if (addresses == null || addresses.Length == 0)
        {
            throw new SocketException(11001);
        }

        for (int i = 0; i < addresses.Length; i++)
        {
            try
            {
                ConnectAddress(addresses[i], port);
                client.Logger.WriteInfo(StringTable.Get(9978));
                break;
            }
            catch (Exception e)
            {
                if (e is SmtpTerminatedException || i == (addresses.Length - 1))
                    throw;

                client.Logger.WriteError(e.Message);
            }
        }
    }

    /// <summary>
    /// Each call replaces any previous socket or connector, because CreateSocket calls Close first.
    /// </summary>
    void ConnectAddress(IPAddress address, int port)
    {
        CreateSocket(address);

        IPEndPoint endPoint = new IPEndPoint(address, port);
        // The asynchronous connect is polled every 100 ms so that client.CheckCancel can abort a
        // slow connect by throwing between waits.
        IAsyncResult connectASync = socket.BeginConnect(endPoint, null, null);

        //try to connect 0.1s a time, for .net core we couldn't use connectASync.AsyncWaitHandle.WaitOne(10000, false);
        while (!connectASync.AsyncWaitHandle.WaitOne(100, false))
        {
            client.CheckCancel();
        }

        // EndConnect raises any connection error from the asynchronous attempt on this thread.
        socket.EndConnect(connectASync);

        //Make smtp connector
        connector = SmtpConnector.Create(client, socket, currentServer);
        // The connector now owns the socket. Clearing the field stops Close from shutting down a
        // socket that the connector is using.
        socket = null;
    }

    /// <summary>
    /// Closing first means any earlier attempt's connector or socket is released before the new
    /// socket is made for this address's family.
    /// </summary>
    void CreateSocket(IPAddress address)
    {
        Close();

        socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

        //Bind local specified EndPoint
        if (null != client.BindEndPoint)
        {
            // BindEndPoint takes priority when its family matches the target. BindEndPoint6 is
            // used only when the first endpoint is absent or has another family.
            if (address.AddressFamily == client.BindEndPoint.AddressFamily)
            {
                socket.Bind(client.BindEndPoint);
                return;
            }
        }

        if (null != client.BindEndPoint6)
        {
            if (address.AddressFamily == client.BindEndPoint6.AddressFamily)
            {
                socket.Bind(client.BindEndPoint6);
            }
        }
    }

    /// <summary>
    /// Try to connect smtp server group one by one
    /// </summary>
    /// <param name="servers"></param>
    void ConnectServers(SmtpServer[] servers)
    {
        // Tries servers in order and stops at the first success. A failure on the last server, or
        // a SmtpTerminatedException on any server, is rethrown.
        for (int i = 0; i < servers.Length; i++)
        {
            try
            {
                ConnectServer(servers[i]);
                break;
            }
            catch (Exception e)
            {
                if (e is SmtpTerminatedException || i == (servers.Length - 1))
                    throw;
            }
        }
    }

    /// <summary>
    /// Logs the server, records it as the current server, then connects either through its proxy or
    /// directly.
    /// </summary>
    void ConnectServer(SmtpServer server)
    {
        if (server == null)
        {
            throw new ArgumentNullException(StringTable.Get(9748));
        }
        client.Logger.WriteServer(server.ToConversationString());

        //Try to connect current smtp server.
        //Store the current SmtpServer in case failed.
        currentServer = server;
        client.CurrentSmtpServer = currentServer;

        // A non-empty SOCKS proxy host selects the proxy path. The SMTP host and port are then
        // sent to the proxy in the handshake rather than dialled directly.
        if (!string.IsNullOrEmpty(server.SocksProxyServer))
        {
            client.Logger.WriteInfo(string.Format(StringTable.Get(10180), server.SocksProxyServer, server.SocksProxyPort));
            ConnectProxy(server);
        }
        else
        {
            //Try to connect to smtp server directly
            client.Logger.WriteInfo(string.Format(StringTable.Get(10215), server.Server, server.Port));
            ConnectHost(server.Server, server.Port);
        }
    }

    void ConnectProxy(SmtpServer server)
    {
        // SOCKS4 and SOCKS5 each have their own handler; every other protocol value is handled as
        // an HTTP CONNECT proxy.
        SocksProxyProtocol protocol = server.ProxyProtocol;
        if (protocol != SocksProxyProtocol.Socks4)
        {
            if (protocol == SocksProxyProtocol.Socks5)//Socks5 protocol
                ConnectSocks5(server);
            else//Http protocol
                ConnectHttp(server);
        }
        else
        {
            ConnectSocks4(server);
        }
    }

    /// <summary>
    /// A SOCKS4 request can only carry a 4-byte address, so the SMTP host must be an IPv4 literal
    /// or be resolved here on the client side.
    /// </summary>
    void ConnectSocks4(SmtpServer server)
    {
        IPAddress serverAddress;
        if (ParseHelper.TryParseIPAddress(server.Server, out serverAddress))
        {
            if (serverAddress.AddressFamily != AddressFamily.InterNetwork)
                throw new Exception(StringTable.Get(10007));

            // The proxy connection is made first. SendSocks4Request then writes its request over
            // the connector that this call leaves in the field.
            ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
            SendSocks4Request(serverAddress, server.Port, server.SocksProxyUser);
            return;
        }

        bool bipv4server = false;

        // Each IPv4 address in the DNS result triggers a fresh proxy connection; CreateSocket
        // closes the one from the previous attempt. IPv6 entries are skipped.
        IPHostEntry serverEntry = Dns.GetHostEntry(server.Server);
        for (int iserver = 0; iserver < serverEntry.AddressList.Length; iserver++)
        {
            try//We find IPv4 address anyway
            {
                if (serverEntry.AddressList[iserver].AddressFamily == AddressFamily.InterNetwork)
                {
                    ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

                    //resolve smtp server's IPv4 address successfully.
                    SendSocks4Request(serverEntry.AddressList[iserver], server.Port, server.SocksProxyUser);
                    bipv4server = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                // The last address's error is rethrown. If no entry is IPv4, or the list is empty,
                // the loop ends without returning and the exception below is thrown.
                if (ex is SmtpTerminatedException || iserver == serverEntry.AddressList.Length - 1)
                    throw;
            }
        }

        if (!bipv4server)
            throw new Exception(StringTable.Get(10007));
    }

    /// <summary>
    /// Builds a SOCKS4 CONNECT request: version 4, command 1, port with the high byte first, 4
    /// address bytes, user name, then a zero byte. An empty user name gives 9 bytes, and the
    /// terminator lands at index 8.
    /// </summary>
    byte[] BuildSocks4Request(IPAddress address, int port, string userName)
    {
        byte[] byteServerUserName = Encoding.ASCII.GetBytes(userName);
        byte[] cmd = new byte[9 + byteServerUserName.Length];

        // Example for port 25: on a little-endian host GetBytes yields [0x19, 0x00], and the
        // reverse loop writes 0x00 then 0x19 into indexes 2 and 3.
        int i = 0;
        cmd[i++] = 4;
        cmd[i++] = 1;

        byte[] byteServerPort = BitConverter.GetBytes((ushort)port);
        // Reverse port length for Network Byte Order
        for (int ri = (byteServerPort.Length - 1); ri >= 0; ri--)
        {
            cmd[i++] = byteServerPort[ri];
        }
        byte[] padr = address.GetAddressBytes();
        // The index i is reused here, so the offsets are fixed. The address goes to indexes 4 to 7
        // (i + 2 + 2), and the user name starts at index 8 (i + 2 + 6).
        for (i = 0; i < padr.Length; i++)
        {
            cmd[i + byteServerPort.Length + 2] = padr[i];
        }

        for (i = 0; i < byteServerUserName.Length; i++)
        {
            cmd[i + byteServerPort.Length + 6] = byteServerUserName[i];
        }
        cmd[cmd.Length - 1] = (byte)0x00;

        return cmd;
    }

    /// <summary>
    /// The SOCKS4 reply status is in byte 1, and 0x5A means the request was granted. Codes 91 to 93
    /// each map to their own message, and any other value gets a generic one.
    /// </summary>
    void CheckSocks4Reply(byte[] reply)
    {
        //Receiving server response
        byte pby = reply[1];
        if (pby != 0x5A)
        {
            switch (pby)
            {
                case 91:
                    throw new ProxyServerException(pby, StringTable.Get(9321));
                case 92:
                    throw new ProxyServerException(pby, StringTable.Get(11865));
                case 93:
                    throw new ProxyServerException(pby, StringTable.Get(11809));
                default:
                    throw new ProxyServerException(pby, StringTable.Get(12279));
            }
        }
    }

    /// <summary>
    /// The SOCKS4 reply is always 8 bytes. It is read in full before the status is checked, so that
    /// no reply bytes are left in front of the SMTP greeting.
    /// </summary>
    void SendSocks4Request(IPAddress address, int port, string userName)
    {
        byte[] cmd = BuildSocks4Request(address, port, userName);

        connector.Write(cmd, 0, cmd.Length);

        byte[] byteResult = new byte[8];
        connector.ReadFully(byteResult, 0, byteResult.Length, true);
        CheckSocks4Reply(byteResult);
    }

    /// <summary>
    /// Runs the SOCKS5 exchange over the proxy connection: method negotiation, optional
    /// user/password sub-negotiation, then the CONNECT request and its variable-length reply.
    /// </summary>
    void ConnectSocks5(SmtpServer server)
    {
        byte[] byReadBuffer = null;

        ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

        //Send authetication method request to SOCKS5 service
        byte[] byVersionAuth = BuildSocks5Greeting(server.SocksProxyUser.Length > 0 && server.SocksProxyUser.Length > 0);

        connector.Write(byVersionAuth, 0, byVersionAuth.Length);

        //Receive authetication method response.
        byReadBuffer = new byte[2];
        connector.ReadFully(byReadBuffer, 0, byReadBuffer.Length, true);

        // Byte 1 of the method reply is the method the proxy chose; 0xFF means the proxy accepted
        // none of the offered methods.
        if (byReadBuffer[1] == 0xFF) //0xFF = no authentication method valid
        {
            throw new ProxyServerException(255, StringTable.Get(12220));
        }

        // The proxy asked for user/password authentication. This fails locally when either
        // credential is empty, and the sub-negotiation reply must report status 0.
        if (byReadBuffer[1] == 0x02) // username/password
        {
            if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
            {
                throw new ProxyServerException(2, StringTable.Get(12047));
            }

            byte[] byAuth = BuildSocks5AuthRequest(server);

            connector.Write(byAuth, 0, byAuth.Length);

            //Receive authetication method response. 
            byReadBuffer = new byte[2];
            connector.ReadFully(byReadBuffer, 0, byReadBuffer.Length, true);

            if (byReadBuffer[1] != 0x00) // if ! success
                throw new ProxyServerException(byReadBuffer[1], StringTable.Get(11403));
        }

        //We have authenticated, now  send actual connection request
        byte[] byConnect = BuildSocks5ConnectRequest(server);

        connector.Write(byConnect, 0, byConnect.Length);

        // Five bytes are read first: version, status, reserved, address type and the first address
        // byte. That is enough to know how many bytes are left.
        byReadBuffer = new byte[5];
        connector.ReadFully(byReadBuffer, 0, byReadBuffer.Length, true);

        CheckSocks5Reply(byReadBuffer);

        int iSkip = GetSocks5ReplyRemaining(byReadBuffer);

        byte[] byRest = new byte[iSkip];
        // The rest of the reply (bound address and port) is read and thrown away, so the next byte
        // read is the SMTP server's first output.
        connector.ReadFully(byRest, 0, byRest.Length, true);
    }

    /// <summary>
    /// Tells how many reply bytes remain after the first 5. IPv4: 10 in total, so 5 more. IPv6: 22
    /// in total, so 17 more. Domain: byte 4 is the name length, so a 9-byte name gives 9 + 2 = 11
    /// more (name rest plus port).
    /// </summary>
    int GetSocks5ReplyRemaining(byte[] reply)
    {
        byte addressType = reply[3];
        if (addressType == 0x01) //IP v4 address
            return 5;       //IPv4's answer is 9 bytes length, we got 5 bytes first
        else if (addressType == 0x04) //IP v6 address
            return 17;      //IPv6's answer is 21 bytes length, we got 5 bytes first
        else  //Domain name
            return reply[4] + 2;       //The first byte is name length
    }

    /// <summary>
    /// Status 0 means success. Each of codes 1 to 8 maps to its own message, and any other value
    /// gets a generic one.
    /// </summary>
    void CheckSocks5Reply(byte[] reply)
    {
        byte pby = reply[1];
        if (pby == 0x0)
            return;

        switch (pby)
        {
            case 1:
                throw new ProxyServerException(pby, StringTable.Get(11766));
            case 2:
                throw new ProxyServerException(pby, StringTable.Get(11682));
            case 3:
                throw new ProxyServerException(pby, StringTable.Get(11591));
            case 4:
                throw new ProxyServerException(pby, StringTable.Get(11626));
            case 5:
                throw new ProxyServerException(pby, StringTable.Get(11640));
            case 6:
                throw new ProxyServerException(pby, StringTable.Get(11532));
            case 7:
                throw new ProxyServerException(pby, StringTable.Get(11551));
            case 8:
                throw new ProxyServerException(pby, StringTable.Get(11552));
            default:
                throw new ProxyServerException(pby, StringTable.Get(13004));
        }
    }

    /// <summary>
    /// A literal IPv4 or IPv6 host is sent as address type 1 or 4, with a buffer of 6 + address
    /// length bytes (10 or 22). Any other name is sent as type 3 with a length byte, so its buffer
    /// is 7 + name length bytes.
    /// </summary>
    byte[] BuildSocks5ConnectRequest(SmtpServer server)
    {
        IPAddress hostIp;
        if (ParseHelper.TryParseIPAddress(server.Server, out hostIp))
        {
            // A literal that parses to any family other than IPv4 or IPv6 is rejected, because the
            // request has no address type for it.
            if (hostIp.AddressFamily != AddressFamily.InterNetwork && hostIp.AddressFamily != AddressFamily.InterNetworkV6)
                throw new Exception(StringTable.Get(13047));

            byte[] IPbyte = hostIp.GetAddressBytes();
            byte[] connect = new byte[6 + IPbyte.Length];

            int i = 0;
            connect[i++] = 0x05;
            connect[i++] = 0x01;
            connect[i++] = 0x00;

            switch (hostIp.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    connect[i++] = 0x01;
                    break;
                case AddressFamily.InterNetworkV6:
                    connect[i++] = 0x04;
                    break;
            }

            for (int j = 0; j < IPbyte.Length; j++)
            {
                connect[i++] = IPbyte[j];
            }
            // convert to BigEndian order
            byte[] bytePort = BitConverter.GetBytes((ushort)server.Port);
            for (int j = (bytePort.Length - 1); j >= 0; j--) // reverse order
            {
                connect[i++] = bytePort[j];
            }

            return connect;
        }

        byte[] bytes;
        int k = 0;
        // The host name is encoded as ASCII, and its length goes into the single byte written
        // below.
        byte[] serverName = Encoding.ASCII.GetBytes(server.Server);

        bytes = new byte[7 + serverName.Length];
        bytes[k++] = 0x05;
        bytes[k++] = 0x01;
        bytes[k++] = 0x00;
        bytes[k++] = 0x03;
        bytes[k++] = (byte)serverName.Length;
        for (int j = 0; j < serverName.Length; j++)
        {
            bytes[k++] = serverName[j];
        }

        // convert to BigEndian order
        byte[] aPort = BitConverter.GetBytes((ushort)server.Port);
        for (int j = (aPort.Length - 1); j >= 0; j--) // reverse order
        {
            bytes[k++] = aPort[j];
        }

        return bytes;
    }

    /// <summary>
    /// Builds the user/password sub-negotiation message: version 1, user length, user bytes,
    /// password length, password bytes. User "ab" with password "xyz" gives 3 + 2 + 3 = 8 bytes.
    /// </summary>
    byte[] BuildSocks5AuthRequest(SmtpServer server)
    {
        byte[] utf8User = Encoding.ASCII.GetBytes(server.SocksProxyUser);
        byte[] utf8Password = Encoding.ASCII.GetBytes(server.SocksProxyPassword);

        byte[] byAuth = new byte[utf8User.Length + utf8Password.Length + 3];

        int i = 0;
        byAuth[i++] = 1; //This version of Username/password authentication 
        byAuth[i++] = (byte)utf8User.Length; //Username length
        for (int j = 0; j < utf8User.Length; j++)
        {
            byAuth[i++] = utf8User[j];
        }
        byAuth[i++] = (byte)utf8Password.Length; //password length

        for (int j = 0; j < utf8Password.Length; j++)
        {
            byAuth[i++] = utf8Password[j];
        }

        return byAuth;
    }

    /// <summary>
    /// Builds the method greeting. With credentials it offers two methods, giving [5, 2, 0, 2];
    /// without them it offers only method 0, giving [5, 1, 0].
    /// </summary>
    byte[] BuildSocks5Greeting(bool withAuth)
    {
        byte[] byVersionAuth = new byte[withAuth ? 4 : 3];
        int i = 0;

        byVersionAuth[i++] = 0x05; //Socsk version
        byVersionAuth[i++] = withAuth ? (byte)0x02 : (byte)0x01;  //authentication methods supported (1 += this),
        byVersionAuth[i++] = 0x00; // No authentication (first)
        if (withAuth)
            byVersionAuth[i++] = 0x02;

        return byVersionAuth;
    }

    /// <summary>
    /// Builds the CONNECT request text from string-table pieces formatted with the target host and
    /// port. The optional authorization line is placed before the closing piece, and the whole text
    /// is encoded as ASCII.
    /// </summary>
    byte[] BuildHttpConnectRequest(SmtpServer server, string proxyAuthorization = null)
    {
        StringBuilder connect = new StringBuilder();

        connect.Append(string.Format(StringTable.Get(13288), server.Server, server.Port));
        connect.Append(StringTable.Get(12814));
        connect.Append(string.Format(StringTable.Get(12899), server.Server, server.Port));
        connect.Append(StringTable.Get(12859));
        connect.Append(StringTable.Get(13263));

        if (!string.IsNullOrEmpty(proxyAuthorization))
            connect.Append(proxyAuthorization);

        connect.Append(StringTable.Get(13301));

        return Encoding.ASCII.GetBytes(connect.ToString());
    }

    /// <summary>
    /// Sends CONNECT with Basic credentials when both are set. A 200 reply means the tunnel is
    /// open. Any non-4xx reply, or a 4xx reply without credentials, is raised as
    /// ProxyServerException.
    /// </summary>
    void ConnectHttp(SmtpServer server)
    {
        //Try to connect proxy server
        ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

        //Send connect request
        byte[] connect = BuildHttpConnectRequest(server, BuildBasicAuthHeader(server));
        connector.Write(connect, 0, connect.Length);

        //Receive connection reply
        List<ByteString> list = ReadResponse();

        // Only the first header line, the status line, decides the outcome; the other lines are
        // used for the auth methods and connection headers.
        string response = list[0].ToString();
        int code = GetCode(list[0].ToArray());

        if (code == 200)
            return;

        if (code < 400 || code >= 500)
            throw new ProxyServerException(code, response);

        if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
            throw new ProxyServerException(code, response);

        // When the auth method headers list the method that the challenge handshake supports, the
        // handshake is tried. Otherwise the error carries an extra explanatory string.
        if (GetAuthMethods(list).IndexOf(StringTable.Get(13151)) != -1)
        {
            // If the proxy said it would close the connection, a fresh proxy connection replaces
            // the old one before the handshake is sent.
            if (IsConnectionClosed(list))
            {
                ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
            }

            ConnectHttpChallenge(server);
            return;
        }

        throw new ProxyServerException(code, response + StringTable.Get(13057));
    }

    /// <summary>
    /// Looks for either of two header names, matched case-insensitively as prefixes, and returns
    /// true when the trimmed value equals the string-table value. Returns false when neither header
    /// matches.
    /// </summary>
    bool IsConnectionClosed(IEnumerable<ByteString> lines)
    {
        ByteString connection = new ByteString(StringTable.Get(12463), Encoding.UTF8);
        ByteString proxyConnection = new ByteString(StringTable.Get(12366), Encoding.UTF8);
        foreach (ByteString item in lines)
        {
            if (ByteString.Compare(item, 0, connection, 0, connection.Length, true) == 0)
            {
                if (ByteString.Compare(item.Substring(connection.Length).Trim(), (ByteString)StringTable.Get(12378), true) == 0)
                    return true;
            }
            else if (ByteString.Compare(item, 0, proxyConnection, 0, proxyConnection.Length, true) == 0)
            {
                if (ByteString.Compare(item.Substring(proxyConnection.Length).Trim(), (ByteString)StringTable.Get(12378), true) == 0)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Http 1.1 basic auth
    /// </summary>
    string BuildBasicAuthHeader(SmtpServer server)
    {
        // Returns null when the user or the password is empty, so BuildHttpConnectRequest adds no
        // authorization line.
        if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
            return null;

        byte[] utf8User = Encoding.ASCII.GetBytes(server.SocksProxyUser);
        byte[] utf8Password = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
        // The buffer holds the user bytes, one separator byte, then the password bytes. User "a"
        // with password "b" gives 3 bytes, which encode to 4 Base64 characters.
        byte[] userAndProxy = new byte[utf8User.Length + 1 + utf8Password.Length];

        Buffer.BlockCopy(utf8User, 0, userAndProxy, 0, utf8User.Length);
        userAndProxy[utf8User.Length] = 0x3a;
        Buffer.BlockCopy(utf8Password, 0, userAndProxy, utf8User.Length + 1, utf8Password.Length);

        return string.Format(StringTable.Get(12386), Base64Codec.Encode(userAndProxy, 0, userAndProxy.Length, false, 76).ToString());
    }

    /// <summary>
    /// Sends one CONNECT with Basic credentials and accepts only 200; every other code is raised
    /// with the status line.
    /// </summary>
    void ConnectHttpBasic(SmtpServer server)
    {
        byte[] connect;
        List<ByteString> list;

        string proxyAuth = BuildBasicAuthHeader(server);
        connect = BuildHttpConnectRequest(server, proxyAuth);
        connector.Write(connect, 0, connect.Length);

        //Receive connection reply
        list = ReadResponse();

        string response = list[0].ToString();
        int code = GetCode(list[0].ToArray());

        if (code == 200)
            return;

        throw new ProxyServerException(code, response);
    }

    /// <summary>
    /// Finds the first header matching the challenge prefix, trims its value, and drops everything
    /// up to and including the first space. This leaves the token after the scheme name, or
    /// ByteString.Empty when there is no such header.
    /// </summary>
    ByteString GetAuthChallenge(IEnumerable<ByteString> lines)
    {
        ByteString authenticate = new ByteString(StringTable.Get(12721), Encoding.UTF8);
        foreach (ByteString line in lines)
        {
            if (ByteString.Compare(line, 0, authenticate, 0, authenticate.Length, true) == 0)
            {
                ByteString value = line.Substring(authenticate.Length).Trim();
                int pos = value.IndexOf(32);
                if (pos != -1)
                {
                    value = value.Substring(pos + 1);
                }

                return value;
            }
        }

        return ByteString.Empty;
    }

    /// <summary>
    /// Two-leg challenge handshake: send the first token, expect a 4xx reply that carries a
    /// challenge, answer it with the second token, and require 200. The authenticator is closed on
    /// every path.
    /// </summary>
    void ConnectHttpChallenge(SmtpServer server)
    {
        ChallengeAuthenticator authenticator = new ChallengeAuthenticator();
        try
        {
            authenticator.Start(StringTable.Get(12587), server.SocksProxyUser, server.SocksProxyPassword);

            byte[] token = authenticator.NextToken(null);
            string proxyAuth = string.Format(StringTable.Get(12590), Base64Codec.Encode(token, 0, token.Length, false, 76).ToString());
            byte[] connect = BuildHttpConnectRequest(server, proxyAuth);
            connector.Write(connect, 0, connect.Length);

            //Receive connection reply
            List<ByteString> list = ReadResponse();
            string response = list[0].ToString();
            int code = GetCode(list[0].ToArray());

            if (code == 200)
                return;

            // Any non-4xx reply other than 200 ends the handshake, because a challenge is only
            // expected alongside a 4xx status.
            if (code < 400 || code >= 500)
                throw new ProxyServerException(code, response);

            ByteString challenge = GetAuthChallenge(list);
            if (ByteString.IsNullOrEmpty(challenge))
                throw new ProxyServerException(code, response);

            // The challenge is Base64-decoded before being given to the authenticator. The reply
            // token is encoded the same way as the first token.
            token = authenticator.NextToken(Base64Codec.Decode(challenge.ToArray(), 0, challenge.Length));
            proxyAuth = string.Format(StringTable.Get(12590), Base64Codec.Encode(token, 0, token.Length, false, 76).ToString());
            connect = BuildHttpConnectRequest(server, proxyAuth);
            connector.Write(connect, 0, connect.Length);

            list = ReadResponse();
            response = list[0].ToString();
            code = GetCode(list[0].ToArray());

            if (code != 200)
                throw new ProxyServerException(code, response);
        }
        finally
        {
            authenticator.Close();
        }
    }

    /// <summary>
    /// Joins the upper-cased values of every matching header, each followed by a string-table
    /// separator. Two headers with values x and y give "X" + sep + "Y" + sep. An empty string means
    /// no header matched.
    /// </summary>
    static string GetAuthMethods(IEnumerable<ByteString> lines)
    {
        string methods = "";
        ByteString authenticate = new ByteString(StringTable.Get(13872), Encoding.UTF8);
        foreach (ByteString line in lines)
        {
            if (ByteString.Compare(line, 0, authenticate, 0, authenticate.Length, true) == 0)
            {
                methods += line.Substring(authenticate.Length).Trim().ToString().ToUpper();
                methods += StringTable.Get(14323);
            }
        }

        return methods;
    }

    /// <summary>
    /// Takes the second whitespace-separated field of the status line. For "HTTP/1.1 407 Proxy
    /// Authentication Required" it reads 407. It falls back to 500 when there is no space or tab,
    /// or when the field is not an integer.
    /// </summary>
    static int GetCode(byte[] buffer)
    {
        ByteString line = null;
        int istart;
        int code = 500;

        line = (ByteString)buffer;
        istart = line.IndexOfAny(new byte[] {32, 9});
        if (istart == -1)
            return code;
        line = line.Substring(istart + 1).Trim();
        istart = line.IndexOfAny(new byte[] {32, 9});
        if (!ParseHelper.TryParseInt32(istart == -1 ? line.ToString() : line.Substring(0, istart).ToString(), out code))
        {
            code = 500;
        }

        return code;
    }

    /// <summary>
    /// Reads header lines up to the first empty line and keeps the value of the length header if
    /// one is found. It then reads and discards that many body bytes, so the next read starts at
    /// the following response.
    /// </summary>
    List<ByteString> ReadResponse()
    {
        List<ByteString> list = new List<ByteString>();
        int contentLength = 0;
        ByteString conLen = new ByteString(StringTable.Get(14151), Encoding.UTF8);
        while (true)
        {
            ByteString line = connector.ReadLine();
            if (!ByteString.IsEmpty(line))
            {
                if (ByteString.Compare(line, 0, conLen, 0, conLen.Length, true) == 0)
                {
                    // A length value that cannot be parsed counts as 0, so no body bytes are
                    // skipped.
                    if (!ParseHelper.TryParseInt32(line.Substring(conLen.Length).Trim().ToString(), out contentLength))
                    {
                        contentLength = 0;
                    }
                }
                list.Add(line);
            }
            else
                break;
        }

        // Line reading is ended before the raw Read calls, so the body is taken straight from the
        // connector after the headers.
        connector.EndReadLines();
        int rest = contentLength;
        while (rest > 0)
        {
            byte[] buffer = new byte[4097];
            // The body is discarded in chunks of at most 4096 bytes. For a length of 5000, 4096
            // bytes are read and then the remaining 904, assuming each read returns a full chunk.
            int ret = connector.Read(buffer, 0, 4096 > rest ? rest : 4096);
            rest -= ret;
        }

        return list;
    }
}
