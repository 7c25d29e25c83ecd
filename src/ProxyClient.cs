#pragma warning disable
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security ;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;
using System.Collections.Generic;

using EASendMail;

internal class ProxyClient
{
    /* This file includes implemention of Socks4, Socks5 and Http proxy
    */

    private SmtpClient client;
    private NetworkConnection connection;
    private Socket socket = null;
    private SmtpServer server = null;

    private ProxyClient( SmtpClient smtpClient )
    {
        client = smtpClient;
    }


    private void Close()
    {
        if ( connection != null )
        {
            connection.Dispose(  );
            connection = null;
        }
        if ( socket != null )
        {
            try{

                socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {

            }

            finally
            {
                socket.Close(  );
                socket = null;
            }
        }
    }

    public static NetworkConnection Connect(SmtpClient smtpClient, SmtpServer smtpServer)
    {
        ProxyClient proxyClient = new ProxyClient( smtpClient );
        try
        {
            proxyClient.ConnectToServer( smtpServer );
            // Detach hands the connection to the caller and clears the field, so the Close in the
            // finally block leaves a successful connection open and tidies up only after a
            // failure.
            return proxyClient.Detach();
        }
        finally
        {

        // This runs on success too; it is harmless then because Detach has already cleared the
        // connection and ConnectToAddress has cleared the socket.
        proxyClient.Close();
        }
    }

    public static NetworkConnection Connect( SmtpClient smtpClient, SmtpServer[] smtpServers )
    {
        ProxyClient proxyClient = new ProxyClient( smtpClient );
        try
        {
        proxyClient.ConnectToServers( smtpServers );
        return proxyClient.Detach();
        }
        finally
        {
        proxyClient.Close();
        }
    }

    private NetworkConnection Detach()
    {
        if ( connection == null )
        {
            // Reaching here means no attempt produced a connection, so the caller gets an error
            // instead of a null.
            throw new SocketException( 10057 );
        }
        NetworkConnection result = connection;
        connection = null;
        return result;
    }

    private void ConnectToHosts( string[] hosts, int port )
    {
        if ( hosts == null || hosts.Length == 0 )
            throw new SocketException( 11001 );

        for( int i = 0 ; i < hosts.Length; i++ )
        {
            try
            {
                ConnectToHost( hosts[i], port );
                break;
            }
            catch( Exception ep )
            {

                // A termination request stops the loop at once; any other failure moves on to the
                // next host, and only the last host's failure is rethrown.
                if( ep is SmtpTerminatedException || i == hosts.Length - 1 )
                    throw;

            }
        }
    }

    private void ConnectToHost( string host, int port )
    {
        IPAddress address;
        if ( ParseHelper.TryParseIPAddress( host, out address ) )
        {
            ConnectToAddress( address, port );
        }
        else
        {
            IPAddress[] addressList;
            IPHostEntry hostInfo = Dns.GetHostEntry( host );
            addressList = hostInfo.AddressList;
            if ( ( addressList == null ) || ( addressList.Length == 0 ) )
            {
                throw new SocketException( 11001 );
            }

            addressList = SortAddresses(addressList, client.IPv6Policy);
            ConnectToAddresses( addressList, port );
        }
    }


    private static IPAddress[] SortAddresses(IPAddress[] addresses, IPv6PolicyOptions policy)
    {
        if (policy == IPv6PolicyOptions.None)
            return addresses;

        List<IPAddress> keepAddressList = new List<IPAddress>();

        // don't use ipv6 capability, remove ipv6 address selection
        if(policy == IPv6PolicyOptions.IPv6_Disable)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress address = addresses[i];

                if (address.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    keepAddressList.Add(address);
                }
            }

            return keepAddressList.ToArray();
        }

        // Copy two time to build ipv6 prefer first
        for (int i = 0; i < addresses.Length; i++)
        {
            IPAddress address = addresses[i];

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                keepAddressList.Add(address);
            }
        }

        // add ipv4 address
        for (int i = 0; i < addresses.Length; i++)
        {
            IPAddress address = addresses[i];

            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                keepAddressList.Add(address);
            }
        }

        // add addresses of other families
        for (int i = 0; i < addresses.Length; i++)
        {
            IPAddress address = addresses[i];
            if ((address.AddressFamily != AddressFamily.InterNetwork) &&
                (address.AddressFamily != AddressFamily.InterNetworkV6))
            {
                keepAddressList.Add(address);
            }
        }

        return keepAddressList.ToArray();
    }

    private void ConnectToAddresses( IPAddress[] addresses, int port )
    {
        if ( ( addresses == null ) || ( addresses.Length == 0 ) )
        {
            throw new SocketException( 11001 );
        }
        for( int i = 0 ; i < addresses.Length; i++ )
        {
            try
            {
                ConnectToAddress( addresses[i], port );
                client.ConversationLogger.WriteInfo( "IPv6 address is available, Success to connect proxy server");
                break;
            }
            catch( Exception ep )
            {
                // As with hosts, termination is never swallowed; other errors are logged and the
                // next address is tried, and the last address's error propagates.
                if( ep is SmtpTerminatedException || i == addresses.Length - 1 )
                    throw;

                client.ConversationLogger.WriteError( ep.Message );
            }
        }
    }

    private void ConnectToAddress( IPAddress address, int port )
    {

        CreateSocket( address );
        IPEndPoint point = new IPEndPoint( address, port );

        // The connect runs asynchronously and is polled every 100 ms so that CheckTerminated can
        // abort a slow connect; without the loop a cancel would wait for the system connect
        // timeout.
        IAsyncResult ar = socket.BeginConnect( point, null, null );
        while ( ar.AsyncWaitHandle.WaitOne( 100, false )==false ){
            client.CheckTerminated( );
        }
        // EndConnect rethrows any connect failure, so a refused or unreachable address surfaces
        // here rather than in the wait loop.
        socket.EndConnect( ar );

        connection = NetworkConnection.Create( client, socket, server );
        // The socket now belongs to the connection, so it is cleared here; a later Close then
        // disposes only the connection and never shuts down the socket a second time.
        socket = null;
    }

    private void CreateSocket( IPAddress address )
    {
        // Closing first drops any socket or connection left over from an earlier address or from
        // the proxy leg, so each attempt starts with exactly one live socket.
        Close();
        socket = new Socket( address.AddressFamily, SocketType.Stream, ProtocolType.Tcp );
        // A local bind address is applied only when its family matches the target; an IPv4 bind
        // end point is skipped for an IPv6 target, and the other way round.
        if ( ( client.BindEndPoint != null ) &&
            ( address.AddressFamily == client.BindEndPoint.AddressFamily ) )
        {
            socket.Bind( client.BindEndPoint );
        }
        else if ((client.BindEndPoint6 != null) && (address.AddressFamily == client.BindEndPoint6.AddressFamily))
        {
            socket.Bind(client.BindEndPoint6);
        }
    }


    private void ConnectToServers(SmtpServer[] smtpServers)
    {
        for( int i = 0 ; i < smtpServers.Length ; i++ )
        {
            try
            {
                ConnectToServer( smtpServers[i]);
                break;
            }
            catch( Exception ep )
            {
                if( ep is SmtpTerminatedException ||
                    i ==  smtpServers.Length - 1 )
                    throw;

                continue;
            }
        }
    }

    private void ConnectToServer( SmtpServer smtpServer )
    {
        if ( smtpServer == null )
        {
            throw new ArgumentNullException( "smtpServer" );
        }

        client.ConversationLogger.WriteConversation( smtpServer.ToConversationString() );

        // The server is stored before connecting because ConnectToAddress passes it to
        // NetworkConnection.Create.
        server = smtpServer;
        client.CurrentSmtpServer = server;
        // A non-empty proxy server name decides the route; the proxy protocol setting is read only
        // after this.
        if (!String.IsNullOrEmpty(smtpServer.SocksProxyServer))
        {
            client.ConversationLogger.WriteInfo(String.Format("Connect to proxy server: {0} port {1}...", smtpServer.SocksProxyServer, smtpServer.SocksProxyPort));
            ConnectViaProxy(smtpServer);
        }
        else
        {
            client.ConversationLogger.WriteInfo(string.Format("Connect to server: {0} port {1}...", smtpServer.Server, smtpServer.Port));
            ConnectToHost(smtpServer.Server, smtpServer.Port);
        }

    }


    private void ConnectViaProxy(SmtpServer smtpServer)
    {
        switch (smtpServer.ProxyProtocol)
        {
            case SocksProxyProtocol.Socks4:
                ConnectViaSocks4(smtpServer);
                break;
            case SocksProxyProtocol.Socks5:
                ConnectViaSocks5(smtpServer);
                break;
            // Any protocol value other than Socks4 or Socks5 is treated as an HTTP proxy.
            default:
                ConnectViaHttp(smtpServer);
                break;
        }
    }

    /// <summary>
    /// Connect to specified server via Socks4 proxy, using the first IPv4 address of the server
    /// that can be reached.
    /// </summary>
    /// <param name="smtpServer"></param>
    private void ConnectViaSocks4(SmtpServer smtpServer)
    {
        // if server string is an ip address, connect directly
        IPAddress outIPAddress;
        if (ParseHelper.TryParseIPAddress(smtpServer.Server, out outIPAddress))
        {
            // SOCKS4 carries only a 4-byte destination, so an IPv6 literal is rejected before the
            // proxy is even contacted.
            if (outIPAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                // raise exception for IPv6 address
                throw new Exception("Socks 4/4A protocol does not support IPv6.");
            }

            // The proxy connection is opened first because Socks4Connect writes through the
            // connection it creates.
            ConnectToHost(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);
            Socks4Connect(outIPAddress, smtpServer.Port, smtpServer.SocksProxyUser);

            return;
        }

        bool ipv4 = false;

        // resolve host ip address
        IPHostEntry hostEntry;
        hostEntry = Dns.GetHostEntry(smtpServer.Server);

        // Only IPv4 entries are tried; each try opens a new proxy connection, since CreateSocket
        // closes the previous one. Failures move on to the next entry unless this is the last
        // entry or a termination request.
        for (int i = 0; i < hostEntry.AddressList.Length; i++)
        {
            try
            {
                if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    // Connect to Socks proxy
                    ConnectToHost(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);
                    // Use Socks 4 protocol
                    Socks4Connect(hostEntry.AddressList[i], smtpServer.Port, smtpServer.SocksProxyUser);
                    ipv4 = true;

                    break;
                }
            }
            catch (System.Exception ep)
            {
                if( ep is SmtpTerminatedException ||
                        i == hostEntry.AddressList.Length - 1 )
                    throw;

                continue;
            }

        }

        // If the name resolved only to non-IPv4 addresses, no attempt was made and this error is
        // raised instead.
        if (ipv4 == false)
        {
            throw new Exception("Socks 4/4A protocol does not support IPv6.");
        }
    }

    private byte[] BuildSocks4Request(IPAddress address, int port, string user)
    {
        byte[] businessList = Encoding.ASCII.GetBytes(user);
        byte[] bytes = null;

        /*
        CONNECT:
        The client connects to the SOCKS server and sends a CONNECT request when it wants to establish a connection
        to an application server. The client includes in the request packet the IP address and the port number of
        the destination host, and userid, in the following format.
        */

        /*
        VN is the SOCKS protocol version number and should be 4. CD is the command code and should be 1 for CONNECT
        request. NULL is a byte of all zero bits.
        |----|----|----|----|----|----|----|----|----|----|....|----|
        |VN  | CD | DSTPORT |      DSTIP        | USERID       |NULL|
        |----|----|----|----|----|----|----|----|----|----|....|----|
        # of bytes:   1    1      2              4           variable       1
        */

        /*
        When the connection has been set up successfully, ss sends one reply packet to ds to notify it of the success.
        Once this reply is sent, ss enters the data relay mode. In case of failure, it closes the connection to ds
        after sending the reply packet. here is the reply packet it sends to ds:

                |----|----|----|----|----|----|----|----|
                | VN | CD | DSTPORT |      DSTIP        |
                |----|----|----|----|----|----|----|----|
        # of bytes:   1    1      2              4

        VN is the version of the reply code and should be 0. CD is the result code with one of the following values:

        90: request granted
        91: request rejected or failed
        92: request rejected becasue SOCKS server cannot connect to identd on the client
        93: request rejected because the client program and identd reported different user-ids.

        The remaining fields are ignored.
        */

        bytes = new byte[9 + businessList.Length];

        // Size check for user "ab": 1 version + 1 command + 2 port + 4 address + 2 name bytes + 1
        // terminator = 11 = 9 + 2.
        int offset = 0;
        // Version number = 4
        bytes[offset++] = 4;
        // Command: connect = 1
        bytes[offset++] = 1;
        // Copy port (network byte order)
        byte[] serverPortBytes = BitConverter.GetBytes((ushort)port);

        // BitConverter yields host byte order, little-endian on .NET Framework, so the bytes are
        // copied in reverse to get network order; port 25 becomes 0x00 0x19.
        for (int j = serverPortBytes.Length - 1; j >= 0; j--)
        {
            bytes[offset++] = serverPortBytes[j];
        }

        // Copy destination ip address
        byte[] ipAddressBytes = address.GetAddressBytes();
        for (int i = 0; i < ipAddressBytes.Length; i++)
        {
            bytes[offset++] = ipAddressBytes[i];
        }

        // Copy user name (finished with a nul byte)
        for (int i = 0; i < businessList.Length; i++)
        {
            bytes[offset++] = businessList[i];
        }
        // The terminating zero needs no other write because new arrays are zero-filled; this just
        // makes the terminator explicit.
        bytes[offset] = 0;


        return bytes;
    }

    private void CheckSocks4Reply(byte[] reply)
    {
        // Only the result code in byte 1 is read; the version, port and address in the 8-byte
        // reply are ignored.
        byte businessList = (byte)reply[1];

        switch (businessList)
        {
            // Request Granted
            case 90:
                break;

            // Request Rejected or Failed
            case 91:
                throw new ProxyServerException(businessList, "Request Rejected or Failed");

            // Request rejected because SOCKS server cannot connect to identd on the client
            case 92:
                throw new ProxyServerException(businessList, "Request rejected because SOCKS server cannot connect to identd on the client");

            // request rejected because the client program and identd report different user-ids.
            case 93:
                throw new ProxyServerException(businessList, "Request rejected because the client program and identd report different user-ids");

            default:
                throw new ProxyServerException(businessList, "Unkown reply code");
        }
    }


    private void Socks4Connect(IPAddress address, int port, string user)
    {
        byte[] bytes = BuildSocks4Request(address, port, user);

        connection.Write(bytes, 0, bytes.Length);

        // SOCKS replies
        byte[] businessList = new byte[8];
        // The reply always has a fixed 8 bytes, so it is read in full before checking; a short
        // read would otherwise leave bytes that later reads would take as server data.
        connection.ReadFully(businessList, 0, businessList.Length, true);
        CheckSocks4Reply(businessList);
    }




    /// <summary>
    ///
    /// It is assumed that the SOCKS client has known the IP address of server
    /// before constructing the request packet. In cases where the server uses domain
    /// name, Version 5 now permits the specification of a domain name rather than
    /// an IP address.
    ///
    /// </summary>
    /// <param name="smtpServer"></param>
    private void ConnectViaSocks5(SmtpServer smtpServer)
    {
        ConnectToHost(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);

        /*
        Negotiation
        Choosing One of the Authentication Methods

        The client connects to the server, and sends a version
        identifier/method selection message:
                    +----+----------+----------+
                    |VER | NMETHODS | METHODS  |
                    +----+----------+----------+
                    | 1  |    1     | 1 to 255 |
                    +----+----------+----------+
        The VER field is set to X'05'X for this version of the protocol.
        The method field represents the methods that EASendMail supports.
        */
        byte[] bytes = BuildSocks5Greeting(((smtpServer.SocksProxyUser.Length > 0) && (smtpServer.SocksProxyUser.Length > 0)));
        connection.Write(bytes, 0, bytes.Length);

        /*
        The SOCKS server sends the following message:
        +----+--------+
        |VER | METHOD |
        +----+--------+
        | 1  |    1   |
        +----+--------+
        VER represents the Socks version, which is X'05'; METHOD represents the server selected METHOD from
        client provided.
        */

        byte[] reply = new byte[2];
        // Byte 1 is the method the proxy picked from those offered; 0xFF means it accepted none of
        // them.
        connection.ReadFully(reply, 0, reply.Length, true);
        // SOCKS5 server refuse all proxy method.
        if (reply[1] == 0xFF)
        {
            throw new ProxyServerException(0xff, "EASendMail only supports Socks Anonymous method (address/port), Username/Password method will be supported in future");
        }

        // Server replies Username/Passowrd sub negotiation method
        if (reply[1] == 0x02)
        {
            // The proxy may choose username/password even when no login was offered, so the
            // credentials are checked again here before any are sent.
            if ((smtpServer.SocksProxyUser.Length == 0) || (smtpServer.SocksProxyPassword.Length == 0))
            {
                throw new ProxyServerException(2, "SOCKS5 server requires username/password method, but username and password are not specified in SmtpServer.SocksProxyUser and SmtpServer.SocksProxyPassword.");
            }

            byte[] authRaw = BuildSocks5AuthRequest(smtpServer);
            connection.Write(authRaw, 0, authRaw.Length);

            byte[] authReply = new byte[2];
            connection.ReadFully(authReply, 0, authReply.Length, true);

            // Only the status byte matters; any value other than zero means the login was refused.
            if (authReply[1] != 0x00)
            {
                throw new ProxyServerException(authReply[1], "Wrong Socks5 username or password.");
            }
        }

        /*
        The SOCKS request is formed as follows:
        +----+-----+-------+------+----------+----------+
        |VER | CMD |  RSV  | ATYP | DST.ADDR | DST.PORT |
        +----+-----+-------+------+----------+----------+
        | 1  |  1  | X'00' |  1   | Variable |    2     |
        +----+-----+-------+------+----------+----------+
        VER represents the Socks version. In Connect request, CMD is set to X'01'. ATYP represents the
        address type, which indicates the following address type:
            IP V4 address: X'01'
            DOMAINNAME: X'03'
            IP V6 address: X'04'
        DST.ADDR is the address of destination. DST.PORT is the port of distination
        */

        byte[] request = BuildSocks5Request(smtpServer);

        connection.Write(request, 0, request.Length);
        /*
        the SOCKS server will reply the request

        If the request is granted, the SOCKS server will reply packet
        +----+-----+-------+------+----------+----------+
        |VER | REP |  RSV  | ATYP | BND.ADDR | BND.PORT |
        +----+-----+-------+------+----------+----------+
        | 1  |  1  | X'00' |  1   | Variable |    2     |
        +----+-----+-------+------+----------+----------+
        The SOCKS request information is sent by the client as soon as it has established a connection to the
        SOCKS server, and completed the authentication negotiations. The server evaluates the request, and
        returns a reply formed as follows:
        */

        byte[] header = new byte[5];
        /*
        VER represents the Socks version.
        REP represents Socks server reply field:
            X'00'  succeeded
            X'01'  general SOCKS server failure
            X'02'  connection not allowed by ruleset
            X'03'  Network unreachable
            X'04'  Host unreachable
            X'05'  Connection refused
            X'06'  TTL expired
            X'07'  Command not supported
            X'08'  Address type not supported
            X'09'  to X'FF' unassigned

        ATYP: IP address type: X'01' IPv4 address; X'03' DOMAINNAME; X'04'IPv6 address
        BND.ADDR: Server bound address
        BND.PORT: Server bound port
        The values in the connnect reply will be ignored.
        */
        connection.ReadFully(header, 0, header.Length, true);
        // The 5 bytes read so far are enough to check the reply code and find the address type and
        // length before reading the rest.
        CheckSocks5Reply(header);

        // The value of remainder length of the connect reply is dynamic, calculated by the message as follows:
        // 1) if indicateed by type1 IP address, 3 bytes of address + 2 bytes of port are remaining.
        // 2) if indicateed by type3 Domain Name, size of domain name + 2 bytes of port are remaining.
        // 3) if indicated by type4 IPV6 address, 15 bytes of address + 2 bytes of port are remaining.
        int size = GetSocks5ReplyRemainder(header);
        // The rest of the reply is read and discarded so that the next read on the connection
        // starts at the first byte from the mail server.
        byte[] remainder = new byte[size];
        connection.ReadFully(remainder, 0, remainder.Length, true);
    }

    /// <summary>
    /// The 5-byte header already includes the first byte of the bound address, which explains the
    /// odd counts: IPv4 has 4 - 1 = 3 address bytes left, IPv6 has 16 - 1 = 15. For a domain name,
    /// header[4] is the length byte, so a 9-byte name leaves 9 + 2 = 11 bytes.
    /// </summary>
    private int GetSocks5ReplyRemainder(byte[] header)
    {
        byte businessList = header[3];

        if (businessList == 0x01)
            return 3 + 2;
        else if (businessList == 0x04)
            return 15 + 2;
        else
            return header[4] + 2;
    }

    private void CheckSocks5Reply(byte[] header)
    {
        byte businessList = header[1];
        if (businessList == 0x00) // Success
            return;

        switch (businessList)
        {
            case 0x01:
                throw new ProxyServerException(businessList, "General SOCKS server failure");

            case 0x02:
                throw new ProxyServerException(businessList, "Connection not allowed by ruleset");

            case 0x03:
                throw new ProxyServerException(businessList, "Network unreachable");

            case 0x04:
                throw new ProxyServerException(businessList, "Host unreachable");

            case 0x05:
                throw new ProxyServerException(businessList, "Connection refused");


            case 0x06:
                throw new ProxyServerException(businessList, "TTL expired");


            case 0x07:
                throw new ProxyServerException(businessList, "Command not supported");


            case 0x08:
                throw new ProxyServerException(businessList, "Address type not supported");

            default:
                throw new ProxyServerException(businessList, "Unkown SOCKS server failure");
        }
    }


    private byte[] BuildSocks5Request(SmtpServer smtpServer)
    {
        byte[] bytes = null;
        int idx = 0;
        // The port is cast to ushort, so only its low 16 bits are sent; the bytes are reversed
        // below to get network order.
        byte[] destPortBytes = BitConverter.GetBytes((ushort)smtpServer.Port);

        IPAddress outIPAddress;
        if (ParseHelper.TryParseIPAddress(smtpServer.Server, out outIPAddress))
        {
            if ((outIPAddress.AddressFamily != AddressFamily.InterNetwork) &&
                (outIPAddress.AddressFamily != AddressFamily.InterNetworkV6))
            {
                throw new Exception("Unknown internet address family in server address.");
            }

            byte[] destIPAddressRaw = outIPAddress.GetAddressBytes();

            // 6 covers version, command, reserved, address type and the 2-byte port: 10 bytes for
            // IPv4, 22 for IPv6.
            bytes = new byte[6 + destIPAddressRaw.Length];

            bytes[idx++] = 0x05;
            bytes[idx++] = 0x01;
            /* RSV */
            bytes[idx++] = 0x00;

            /* ATYP: IPV4 or IPV6 */
            bytes[idx++] = (byte)((outIPAddress.AddressFamily == AddressFamily.InterNetwork) ? 0x01 : 0x04);

            for (int i = 0; i < destIPAddressRaw.Length; i++)
            {
                bytes[idx++] = destIPAddressRaw[i];
            }

            for (int i = destPortBytes.Length - 1; i >= 0; i--)
            {
                bytes[idx++] = destPortBytes[i];
            }

            return bytes;
        }

        // Domain Name
        byte[] domainNameRaw = Encoding.ASCII.GetBytes(smtpServer.Server);
        // 7 adds the length byte for the domain name to the 6 fixed bytes; "mail.example" (12
        // bytes) gives 19.
        bytes = new byte[7 + domainNameRaw.Length];

        bytes[idx++] = 0x05;
        bytes[idx++] = 0x01;
        /* RSV */
        bytes[idx++] = 0x00;

        /* ATYP */
        bytes[idx++] = 0x03;        // domain name
        // The length is stored in a single byte, so the name must be at most 255 ASCII bytes to be
        // described correctly.
        bytes[idx++] = (byte)domainNameRaw.Length;

        for (int i = 0; i < domainNameRaw.Length; i++)
        {
            bytes[idx++] = domainNameRaw[i];
        }

        for (int i = destPortBytes.Length - 1; i >= 0; i--)
        {
            bytes[idx++] = destPortBytes[i];
        }

        return bytes;
    }

    private byte[] BuildSocks5AuthRequest(SmtpServer smtpServer)
    {
        byte[] userNameRaw = Encoding.ASCII.GetBytes(smtpServer.SocksProxyUser);
        byte[] passwordRaw = Encoding.ASCII.GetBytes(smtpServer.SocksProxyPassword);

        int i = 0;
        // Layout is version, user length, user, password length, password: 3 fixed bytes plus both
        // strings; user "u" with password "pw" gives 6 bytes.
        byte[] authBytes = new byte[3 + userNameRaw.Length + passwordRaw.Length];

        // Authentication  user/pass sub-negotiation version number (1)
        authBytes[i++] = 0x01;

        // UNAME_LEN
        authBytes[i++] = (byte)userNameRaw.Length;

        // UNAME
        for (int k = 0; k < userNameRaw.Length; k++)
            authBytes[i++] = userNameRaw[k];

        // PASSWD_LEN
        authBytes[i++] = (byte)passwordRaw.Length;

        // PASSWD
        for (int k = 0; k < passwordRaw.Length; k++)
            authBytes[i++] = passwordRaw[k];

        return authBytes;
    }


    private byte[] BuildSocks5Greeting(bool useAuthentication)
    {
        // The greeting is version, method count, then the methods: "no authentication" always,
        // plus username/password (0x02) only when a login is offered, giving 3 or 4 bytes.
        int size = 3;
        if (useAuthentication) size++; // provide username/password authentication

        byte[] businessList = new byte[size];
        int idx = 0;

        // socks v5
        businessList[idx++] = 0x05;

        // support two methods
        businessList[idx++] = (byte)(useAuthentication ? 0x02 : 0x01);
        businessList[idx++] = 0x00;
        if (useAuthentication)
        {
            // METHOD = X'02'
            businessList[idx++] = 0x02;
        }

        /*
        +----+--------+
        |VER | METHOD |
        +----+--------+
        | 1  |    1   | X'02'
        +----+--------+
        */

        return businessList;
    }




    private byte[] BuildHttpConnectRequest(SmtpServer smtpServer, string authorization = null)
    {
        /*
        Http Proxy Protocol
        --------------------------------
        CONNECT host:port HTTP/1.1
        Host: host:port
        Proxy-Authorization: Basic .....

        HTTP/1.1 200 Connection established
        */
        StringBuilder builder = new StringBuilder();
        builder.Append("CONNECT ");
        // The target mail server and port go in the CONNECT line; the proxy, not this client,
        // resolves the name.
        builder.AppendFormat("{0}:{1}", smtpServer.Server, smtpServer.Port);
        builder.Append(" HTTP/1.1");
        builder.Append("\r\n");
        builder.AppendFormat("Host: {0}:{1}", smtpServer.Server, smtpServer.Port);

        builder.Append("\r\n");

        // The authorization text is one full header line that ends in its own CRLF.
        if (!String.IsNullOrEmpty(authorization))
            builder.Append(authorization);

        // This CRLF is the blank line that ends the request.
        builder.Append("\r\n");

        return Encoding.ASCII.GetBytes(builder.ToString());
    }

    private void ConnectViaHttp(SmtpServer smtpServer)
    {
        ConnectToHost(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);

        // Basic credentials are sent on the first request when both user and password are set,
        // which saves a round trip when the proxy accepts Basic.
        byte[] request = BuildHttpConnectRequest(smtpServer, BuildBasicAuthorization(smtpServer));
        connection.Write(request, 0, request.Length);

        List<ByteString> businessList = ReadResponseHeaders(); // Receives reply
        string statusText = businessList[0].ToString();
        // HTTP/1.0 200 Connection established\r\n
        // HTTP/1.1 200 Connection established\r\n

        // HTTP/1.0 407 Proxy Authentication Required\r\n
        // HTTP/1.1 407 Proxy Authentication Required\r\n
        int status = GetStatusCode(businessList[0].ToArray());

        if (status == 200)
            return;

        // Only 4xx replies lead on to authentication; a 3xx or 5xx reply, including the 500 that
        // GetStatusCode returns for an unreadable status line, fails at once.
        if ((status < 400) || (status >= 500))
            throw new ProxyServerException(status, statusText);

        // Without both a user and a password no login can be tried, so the proxy's refusal is
        // passed back as it is.
        if ((smtpServer.SocksProxyUser.Length == 0) || (smtpServer.SocksProxyPassword.Length == 0))
            throw new ProxyServerException(status, statusText);

        string authenticate = LookupHeader(businessList);
        // LookupHeader returns upper-cased header values, so this match ignores case. Only NTLM
        // gets a second round; any other scheme ends with an error below.
        if (authenticate.IndexOf("NTLM") != -1)
        {
            // the proxy server closes the connection, connect again
            if (LookupHeaderKeyValue(businessList))
                ConnectToHost(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);

            HttpNtlmAuthenticate(smtpServer);
            return;
        }

        throw new ProxyServerException(status, statusText + StringTable.Get(13543));
    }


    private bool LookupHeaderKeyValue(IEnumerable<ByteString> headers)
    {
        // Two header names are checked for the same value, so either one can signal that the proxy
        // will close the connection.
        ByteString firstHeader = new ByteString(StringTable.Get(13488), Encoding.UTF8);
        ByteString secondHeader = new ByteString(StringTable.Get(13474), Encoding.UTF8);

        foreach (ByteString response in headers)
        {
            if (ByteString.Compare(response, 0, firstHeader, 0, firstHeader.Length, true) == 0)
            {
                if (ByteString.Compare(response.Substring(firstHeader.Length).Trim(), (ByteString)StringTable.Get(13470), true) == 0)
                    return true;
            }
            else if (ByteString.Compare(response, 0, secondHeader, 0, secondHeader.Length, true) == 0)
            {
                if (ByteString.Compare(response.Substring(secondHeader.Length).Trim(), (ByteString)StringTable.Get(13470), true) == 0)
                    return true;
            }
        }

        return false;
    }


    private string BuildBasicAuthorization(SmtpServer smtpServer)
    {
        // Basic authentication
        if (!String.IsNullOrEmpty(smtpServer.SocksProxyUser) &&
                !String.IsNullOrEmpty(smtpServer.SocksProxyPassword))
        {
            byte[] userBytes = Encoding.ASCII.GetBytes(smtpServer.SocksProxyUser);
            byte[] passwordBytes = Encoding.ASCII.GetBytes(smtpServer.SocksProxyPassword);

            // Basic credentials are "user:password" in ASCII, so "a" and "b" become the 3 bytes
            // a:b before Base64 encoding.
            byte[] cookieRaw = new byte[userBytes.Length + 1 + passwordBytes.Length];

            Buffer.BlockCopy(userBytes, 0, cookieRaw, 0, userBytes.Length);
            cookieRaw[userBytes.Length] = (byte)':';

            Buffer.BlockCopy(passwordBytes, 0, cookieRaw, userBytes.Length + 1, passwordBytes.Length);


            return String.Format("Proxy-Authorization: Basic {0}\r\n",
                        Base64Codec.Encode(cookieRaw, 0, cookieRaw.Length, false, 76).ToString());
        }

        return null;
    }


    private void HttpBasicAuthenticate(SmtpServer smtpServer)
    {
        string authorization = BuildBasicAuthorization(smtpServer);
        byte[] requestBytes = BuildHttpConnectRequest(smtpServer, authorization);

        connection.Write(requestBytes, 0, requestBytes.Length);

        List<ByteString> businessList = ReadResponseHeaders();
        string statusText = businessList[0].ToString();
        int status = GetStatusCode(businessList[0].ToArray());

        if (status == 200)
            return;

        // Any status other than 200 ends the attempt; there is no further round after Basic.
        throw new ProxyServerException(status, statusText);
    }


    private ByteString LookupProxyAuthenticate(IEnumerable<ByteString> headers)
    {
        ByteString header = new ByteString("Proxy-Authenticate:", Encoding.UTF8);

        foreach (ByteString response in headers)
        {
            if (ByteString.Compare(response, 0, header, 0, header.Length, true) == 0)
            {
                ByteString businessList = response.Substring(header.Length).Trim();
                // Basic realm=\"The proxy server is requesting a username and password.\"
                int off = businessList.IndexOf((byte)' ');
                if (off != -1)
                    businessList = businessList.Substring(off + 1);

                return businessList;
            }

        }

        // An empty result means no proxy authentication header was found, which the NTLM step
        // treats as a failure.
        return ByteString.Empty;
    }


    private void HttpNtlmAuthenticate(SmtpServer smtpServer)
    {
        // The negotiate, challenge and authenticate messages must all go over the same connection;
        // the exchange gives up if any reply is neither 200 nor a 4xx with a challenge.
        NtlmAuthenticator ntlm = new NtlmAuthenticator();
        try
        {
            ntlm.Initialize(StringTable.Get(13372), smtpServer.SocksProxyUser, smtpServer.SocksProxyPassword);

            // NTLM negotiate message
            byte[] ntlmMessage = ntlm.GetResponse(null);
            string authorization = String.Format(StringTable.Get(13354),
                Base64Codec.Encode(ntlmMessage, 0, ntlmMessage.Length, false, 76).ToString());
            byte[] request = BuildHttpConnectRequest(smtpServer, authorization);
            connection.Write(request, 0, request.Length);

            List<ByteString> businessList = ReadResponseHeaders();
            string statusText = businessList[0].ToString();
            int status = GetStatusCode(businessList[0].ToArray());

            if (status == 200)
                return;

            if ((status < 400) || (status >= 500))
                throw new ProxyServerException(status, statusText);

            ByteString challenge = LookupProxyAuthenticate(businessList);
            if (ByteString.IsNullOrEmpty(challenge))
                throw new ProxyServerException(status, statusText);

            // NTLM authenticate message
            ntlmMessage = ntlm.GetResponse(Base64Codec.Decode(challenge.ToArray(), 0, challenge.Length));
            authorization = String.Format(StringTable.Get(13354),
                Base64Codec.Encode(ntlmMessage, 0, ntlmMessage.Length, false, 76).ToString());
            request = BuildHttpConnectRequest(smtpServer, authorization);
            connection.Write(request, 0, request.Length);

            businessList = ReadResponseHeaders();
            statusText = businessList[0].ToString();
            status = GetStatusCode(businessList[0].ToArray());

            if (status != 200)
                throw new ProxyServerException(status, statusText);
        }
        finally
        {
            // The authenticator is released on every path, including failures partway through the
            // exchange.
            if (ntlm != null)
                ntlm.Release();
        }
    }


    private static string LookupHeader(IEnumerable<ByteString> headers)
    {
        String bussinessList = "";

        ByteString header = new ByteString("Proxy-Authenticate", Encoding.UTF8);
        foreach (ByteString response in headers)
        {
            if (ByteString.Compare(response, 0, header, 0, header.Length, true) == 0)
            {
                // Values from every matching header are joined, one per line, and upper-cased, so
                // callers can search for a scheme name without worrying about case.
                bussinessList += response.Substring(header.Length).Trim().ToString().ToUpper( );
                bussinessList += "\r\n";
            }

        }

        return bussinessList;
    }


    private static int GetStatusCode(byte[] statusLine)
    {
        // 500 is the fallback for a line with no space or no number; it falls in the range callers
        // reject, so a garbled status line counts as a failure.
        int index = 500;

        ByteString businessList = (ByteString)statusLine;
        int space = businessList.IndexOfAny(new byte[] { (byte)0x20, (byte)0x09 });

        if (space == -1)
            return index;

        // The code is the second field: "HTTP/1.1 407 Proxy Authentication Required" gives "407".
        businessList = businessList.Substring(space + 1).Trim();
        // 407 Proxy Authentication Required\r\n
        space = businessList.IndexOfAny(new byte[] { (byte)0x20, (byte)0x09 });

        string text = (space == -1) ? businessList.ToString() : businessList.Substring(0, space).ToString();
        if (!ParseHelper.TryParseInt(text, out index))
            index = 500;

        return index;
    }

    private List<ByteString> ReadResponseHeaders()
    {
        List<ByteString> lines = new List<ByteString>();

        // Parse Content-Length value
        int contentLength = 0;

        /*
        Example:
            HTTP/1.1 200 Connection established
            Proxy-agent: Netscape-Proxy/1.1
            Content-length: 14013
        */

        const string cclength = "Content-Length";
        ByteString byteBuffer = new ByteString(cclength, Encoding.UTF8);

        while (true)
        {
            ByteString businessList = connection.ReadLine();
            // An empty line ends the headers; the status line is always the first element of the
            // list, which callers index as [0].
            if (ByteString.IsEmptyLine(businessList) == true) break;

            bool found = (ByteString.Compare(businessList, 0, byteBuffer, 0, byteBuffer.Length, true) == 0);

            if (found)
            {
                // A Content-Length value that cannot be parsed counts as 0, so no body is skipped.
                if (ParseHelper.TryParseInt(businessList.Substring(byteBuffer.Length).Trim().ToString(), out contentLength) == false)
                {
                    contentLength = 0;
                }
            }

            lines.Add(businessList);
        }

        // clear last \r\n
        connection.SkipLineEnd();

        // A response body, such as a 407 page, is read and dropped so the next read starts at the
        // mail server's greeting or the next proxy reply.
        int remain = contentLength;
        // Clear remain buffer on network stream
        while (remain > 0)
        {
            byte[] bufferRead = new byte[4096+1];
            // Each read asks for at most 4096 bytes and subtracts what actually arrived, so
            // partial reads are handled by looping.
            int read = connection.Read(bufferRead, 0, remain > 4096 ? 4096 : remain);
            remain -= read;
        }

        return lines;
    }
}
