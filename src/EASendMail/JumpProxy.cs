/*
 * Opens the TCP stream used for an SMTP session, either straight to the mail server or through a
 * SOCKS4, SOCKS5 or HTTP CONNECT proxy. A public static Create builds a private instance and walks
 * the server entries, then each host's resolved addresses, trying one after another until a
 * connection succeeds. An SmtpTerminatedException stops the walk at once; any other failure moves
 * on, and the last entry's failure is rethrown. Each connected stream is kept in m_tcpstream while
 * any proxy handshake runs over it. create() then hands it to the caller and clears the field, so
 * the cleanup in finally releases only what is left over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace EASendMail
{
    /// <summary>
    /// Each instance serves a single connection request. Its fields carry the socket and stream
    /// between the nested Create overloads, so an instance is built, used once and cleaned up by
    /// the static Create methods.
    /// </summary>
    class JumpProxy
    {
        /// <summary>
        /// The owning client supplies the IPv6 policy, the bind endpoints, debug logging and
        /// checkIdle, and it is told which server is current.
        /// </summary>
        SmtpClient m_client;
        /// <summary>
        /// Holds the socket only while it is being created and connected. Once a TcpStream wraps
        /// it, the field is set to null so clearResource no longer shuts it down.
        /// </summary>
        Socket m_sock;
        /// <summary>
        /// The connected stream. Proxy handshakes read and write through it before it is handed out
        /// by create().
        /// </summary>
        TcpStream m_tcpstream;
        /// <summary>
        /// Passed to each TcpStream as it is built, so the stream is tied to the server entry being
        /// attempted.
        /// </summary>
        SmtpServer m_CurrentSmtpServer = "";

        private JumpProxy(SmtpClient client)
        {
            m_client = client;
        }

        /// <summary>
        /// Releases any stream and socket still held. It runs before every new socket (through
        /// createsocket) and in the finally of each public Create. Errors from Shutdown are
        /// swallowed so that Close and the null assignment always happen.
        /// </summary>
        private void clearResource()
        {
            if (m_tcpstream != null)
            {
                m_tcpstream.Dispose();
                m_tcpstream = null;
            }

            if (m_sock != null)
            {
                try
                {
                    m_sock.Shutdown(SocketShutdown.Both);
                }
                catch
                {

                }
                finally
                {
                    m_sock.Close();
                    m_sock = null;
                }
            }
        }

        /// <summary>
        /// Connects to a single server entry and returns the open stream. If the connect or a proxy
        /// handshake throws, the finally still disposes whatever stream or socket was left open.
        /// After success, create() has already cleared the field, so nothing is disposed.
        /// </summary>
        public static TcpStream Create(SmtpClient client, SmtpServer server)
        {
            JumpProxy jumpProxy = new JumpProxy(client);
            try
            {
                jumpProxy.Create(server);
                return jumpProxy.create();
            }
            finally
            {
                jumpProxy.clearResource();
            }
        }

        /// <summary>
        /// Same as the single-server form, but walks the entries in order and returns the stream of
        /// the first one that connects.
        /// </summary>
        public static TcpStream Create(SmtpClient client, SmtpServer[] servers)
        {
            JumpProxy jumpProxy = new JumpProxy(client);
            try
            {
                jumpProxy.Create(servers);
                return jumpProxy.create();
            }
            finally
            {
                jumpProxy.clearResource();
            }
        }

        /// <summary>
        /// Hands ownership of the stream to the caller. The field is cleared so the caller's
        /// finally/clearResource does not dispose the returned stream. If no stream was built, a
        /// SocketException is thrown instead.
        /// </summary>
        private TcpStream create()
        {
            if (m_tcpstream == null)
            {
                throw new SocketException(10057);
            }

            TcpStream tcpstream = m_tcpstream;
            m_tcpstream = null;

            return tcpstream;
        }

        /// <summary>
        /// Tries each host name in turn on the same port, stopping at the first that connects. An
        /// empty or null list raises a SocketException before any attempt.
        /// </summary>
        private void Create(string[] servers, int port)
        {
            if (servers == null || servers.Length == 0)
            {
                throw new SocketException(11001);
            }

            for (int i = 0; i < servers.Length; i++)
            {
                try
                {
                    Create(servers[i], port);
                }
                catch (Exception ex)
                {
                    // Terminations are rethrown at once without trying further hosts. For other
                    // errors only the last host's failure escapes; for example, with three hosts
                    // where the first two fail, the third is tried and its exception, if any, is
                    // the one reported.
                    if (ex is SmtpTerminatedException || i == servers.Length -1)
                    {
                        throw;
                    }

                    continue;
                }

                break;
            }                 
        }

        /// <summary>
        /// A literal IP address is connected directly, with no DNS lookup. A name is resolved,
        /// filtered or reordered by the client's IPv6 policy, and the resulting addresses are tried
        /// in order.
        /// </summary>
        private void Create(string server, int port)
        {
            IPAddress ip;
            
            if (Util.IsValidIP(server, out ip))
            {
                Create(ip, port);
                return;
            }

            // Get global IP address of this SMTP server
            IPHostEntry hostinfo = Dns.GetHostEntry(server);
            if (hostinfo.AddressList == null
                || hostinfo.AddressList.Length == 0)
            {
                throw new SocketException(11001);
            }

            
            // If the policy disables IPv6 and the host has only IPv6 addresses, this yields an
            // empty array, and the next Create throws SocketException.
            IPAddress[] addresslist = filteripaddress(hostinfo.AddressList, m_client.IPv6Policy);

            Create(addresslist, port);
        }

        /// <summary>
        /// Applies the IPv6 policy to a resolved address list. IPv6_And_IPv4 returns the list
        /// unchanged, and IPv6_Disable drops every IPv6 entry. Any other policy keeps all entries
        /// but reorders them: IPv6 first, then IPv4, then any other family, each group in its
        /// original order. For example, [v4a, v6a, v4b] becomes [v6a, v4a, v4b].
        /// </summary>
        static IPAddress[] filteripaddress(IPAddress[] addresslist, IPv6PolicyOptions policy)
        {
            if (policy == IPv6PolicyOptions.IPv6_And_IPv4)
            {
                return addresslist;
            }

            List<IPAddress> iplist = new List<IPAddress>();

            if (policy == IPv6PolicyOptions.IPv6_Disable)
            {
                for (int i = 0; i < addresslist.Length; i++)
                {
                    IPAddress ip = addresslist[i];
                    if (ip.AddressFamily != AddressFamily.InterNetworkV6)
                    {
                        iplist.Add(ip);
                    }
                }

                return iplist.ToArray();
            }

            for (int i = 0; i < addresslist.Length; i++)
            {
                IPAddress ip = addresslist[i];

                if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    iplist.Add(ip);
                }
            }

            for (int i = 0; i < addresslist.Length; i++)
            {
                IPAddress ip = addresslist[i];

                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    iplist.Add(ip);
                }
            }            

            for (int i = 0; i < addresslist.Length; i++)
            {
                IPAddress ip = addresslist[i];

                if (ip.AddressFamily != AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    iplist.Add(ip);
                }
            }

            return iplist.ToArray();
        }

        /// <summary>
        /// Tries each address in turn, logging "Connected" on success and each non-final error
        /// message before moving on. Every attempt goes through createsocket, so a failed socket
        /// from the previous address is released first.
        /// </summary>
        private void Create(IPAddress[] addresslist, int port)
        {
            if (addresslist == null || addresslist.Length == 0)
            {
                throw new SocketException(11001);
            }

            // Connect to host using IPEndPoint.
            for (int i = 0; i < addresslist.Length; i++)
            {
                try
                {
                    Create(addresslist[i], port);
                    m_client.DebugInfo.Append("Connected");
                }
                catch (Exception ex)
                {
                    if (ex is SmtpTerminatedException || i == addresslist.Length -1)
                    {
                        throw;
                    }

                    m_client.DebugInfo.AppendError(ex.Message);
                    continue;
                }

                break;
            }            
        }

        /// <summary>
        /// Connects one address. BeginConnect is polled in 100 ms waits, and the client's checkIdle
        /// runs between waits rather than the thread blocking for the whole connect. EndConnect
        /// surfaces any connect error as an exception, so a stream is built only for a connected
        /// socket.
        /// </summary>
        private void Create(IPAddress ip, int port)
        {
            createsocket(ip);

            // Create an IPEndPoint.
            IPEndPoint endPoint = new IPEndPoint(ip, port);

            // Asynchronously connect to the specified SMTP server.
            var result = m_sock.BeginConnect(endPoint, null, null);

            while (!result.AsyncWaitHandle.WaitOne(100, false))
            {
                m_client.checkIdle();
            }

            m_sock.EndConnect(result);

            m_tcpstream = TcpStream.CreateClientTcpStream(m_client, m_sock, m_CurrentSmtpServer);
            // The socket now belongs to the stream passed above; clearing the field keeps
            // clearResource from shutting it down.
            m_sock = null;
        }

        /// <summary>
        /// Makes a fresh TCP socket matching the target's address family, after releasing any
        /// earlier socket or stream. BindEndPoint is checked first and used when its family
        /// matches. Otherwise BindEndPoint6 is used when its family matches, and if neither matches
        /// the socket is left unbound.
        /// </summary>
        private void createsocket(IPAddress ip)
        {
            clearResource();

            m_sock = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // Check IPv4 BindEndPoint
            if (m_client.BindEndPoint != null)
            {
                if (ip.AddressFamily == m_client.BindEndPoint.AddressFamily)
                {
                    m_sock.Bind(m_client.BindEndPoint);
                    return;
                }
            }
            
            // check IPv6 BindEndPoint
            if (m_client.BindEndPoint6 != null)
            {
                if (ip.AddressFamily == m_client.BindEndPoint6.AddressFamily)
                {
                    m_sock.Bind(m_client.BindEndPoint6);
                }
            }
        }

        /// <summary>
        /// Walks the server entries with the same rule as the host loop: a termination stops at
        /// once, other failures fall through to the next entry, and the last entry's failure is
        /// rethrown.
        /// </summary>
        private void Create(SmtpServer[] servers)
        {
            for (int i = 0; i < servers.Length; i++)
            {
                try
                {
                    Create(servers[i]);
                }
                catch (Exception ex)
                {
                    if (ex is SmtpTerminatedException || i == servers.Length - 1)
                    {
                        throw;
                    }

                    continue;
                }

                break;
            }                
        }

        /// <summary>
        /// Logs the entry and records it as current, both here and on the client, before
        /// connecting, so the stream built later carries this entry. With a SOCKS proxy server set,
        /// the TCP connection goes to the proxy and the mail server is reached through it;
        /// otherwise the mail server's own host and port are used.
        /// </summary>
        private void Create(SmtpServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            m_client.DebugInfo.AppendConversation(server.ToConversationString());
            m_CurrentSmtpServer = server;
            m_client.CurrentSmtpServer = m_CurrentSmtpServer;

            if (!string.IsNullOrEmpty(server.SocksProxyServer))
            {
                m_client.DebugInfo.Append(string.Format("Connecting proxy {0} {1} ...", server.SocksProxyServer, server.SocksProxyPort));

                connectproxy(server);
            }
            else
            {
                m_client.DebugInfo.Append(string.Format("Connecting {0} {1} ...", server.Server, server.Port));
                Create(server.Server, server.Port);
            }
        }

        /// <summary>
        /// Chooses the handshake from ProxyProtocol: Socks4 and Socks5 by name, and any other value
        /// is treated as an HTTP CONNECT proxy.
        /// </summary>
        private void connectproxy(SmtpServer server)
        {
            SocksProxyProtocol proxyprotocol = server.ProxyProtocol;
            
            if (proxyprotocol == SocksProxyProtocol.Socks4)
            {
                TcpConnect_Socks4(server);
            }
            else if (proxyprotocol == SocksProxyProtocol.Socks5)
            {
                TcpConnect_Socks5(server);
            }
            else 
            {
                TcpConnect_HttpConnectProxy(server);
            }
        }

        /// <summary>
        /// SOCKS4 can carry only an IPv4 target, so a literal address must be IPv4. A host name is
        /// resolved here and its IPv4 addresses are tried in order. Each attempt reconnects to the
        /// proxy and sends the request, and the method returns on the first success.
        /// </summary>
        private void TcpConnect_Socks4(SmtpServer server)
        {
            IPAddress ip;

            if (Util.IsValidIP(server.Server, out ip))
            {
                if (ip.AddressFamily != AddressFamily.InterNetwork)
                {
                    // Rejected before any connection to the proxy is made.
                    throw new Exception("Socks4 Proxy only supports IPv4 Address!");
                }

                // connect Socks4 proxy server
                Create(server.SocksProxyServer, server.SocksProxyPort);
                TcpConnect_Socks4(ip, server.Port, server.SocksProxyUser);
                return;
            }
            
            int ipv4 = 0;

            IPHostEntry hostinfo = Dns.GetHostEntry(server.Server);
            
            for (int j=0; j<hostinfo.AddressList.Length; j++)
            {
                try
                {
                    if (hostinfo.AddressList[j].AddressFamily == AddressFamily.InterNetwork)
                    {
                        // connect Socks4 proxy server
                        Create(server.SocksProxyServer, server.SocksProxyPort);
                        TcpConnect_Socks4(hostinfo.AddressList[j], server.Port, server.SocksProxyUser);
                        ipv4++;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    if (ex is SmtpTerminatedException || j == hostinfo.AddressList.Length - 1)
                    {
                        throw;
                    }
                }
            }

            // Reached when the lookup returned no IPv4 address, so no proxy connection was
            // attempted.
            if (ipv4 == 0)
            {
                throw new Exception("Socks4 Proxy only supports IPv4 Address!");
            }
        }

        /// <summary>
        /// Builds the SOCKS4 connect request: version 4, command 1, a two-byte port, the four IPv4
        /// bytes, the user id, and a terminating zero. That is 9 bytes plus the user id, so the
        /// user "bob" gives 12 bytes.
        /// </summary>
        private byte[] createRequestData_Socks4(IPAddress ip, int port, string username)
        {
            byte[] arrUser = Encoding.ASCII.GetBytes(username);
            byte[] request = new byte[9 + arrUser.Length];
            
            int nIndex=0;
            request[nIndex ++] = 4;
            request[nIndex ++] = 1;
            
            byte[] bytesPort = BitConverter.GetBytes((UInt16)port);
            // Copies the port bytes in reverse order. On a little-endian machine, where
            // BitConverter puts the low byte first, this sends the high byte first: port 25
            // becomes 0x00 0x19.
            for (int i = bytesPort.Length -1; i >=0; i--)
            {
                request[nIndex++] = bytesPort[i];
            }
            
            byte[] ipBytes = ip.GetAddressBytes();
            for (int i=0; i<ipBytes.Length; i++)
            {
                request[nIndex ++] = ipBytes[i];
            }

            for (int i=0; i<arrUser.Length; i++)
            {
                request[nIndex ++] = arrUser[i];
            }

            request[nIndex] = 0;

            return request;
        }


        /// <summary>
        /// Checks the status byte of the SOCKS4 reply. Only 0x5A lets the connection continue;
        /// every other value throws ProxyServerException carrying that status.
        /// </summary>
        private void checksock4_reply(byte[] reply)
        {
            byte status = reply[1];
            if (0x5a == status)
            {
                // RESP_SUCCEED
            }
            else if (0x5b == status)
            {
                // RESP_REJECTED
                throw new ProxyServerException(status,  "Request rejected or failed.");
            }
            else if (0x5c == status)
            {
                // RESP_CLIENT_IDENTD_CONNECT_FAILED
                throw new ProxyServerException(status,  "Request rejected becasue SOCKS server cannot connect to identd on the client.");
            }
            else if (0x5d == status)
            {
                // RESP_CLIENT_IDENTD_REPORT_DIFFERENT_USERID
                throw new ProxyServerException(status,  "Request rejected because the client program and identd report different user-ids.");
            }
            else
            {
                throw new ProxyServerException(status,  "Unknown error with socks4 proxy server.");
            }
        }


        /// <summary>
        /// Sends the SOCKS4 request over the already open proxy stream. It then reads the fixed
        /// 8-byte reply (version, status, port and address) in full before checking the status.
        /// </summary>
        private void TcpConnect_Socks4(IPAddress ip, int port, string username)
        {
            byte[] request = createRequestData_Socks4(ip, port, username);
            m_tcpstream.WriteData(request, 0, request.Length);

            byte[] reply = new byte[8];
            m_tcpstream.ReadData(reply, 0, reply.Length, true);
            checksock4_reply(reply);
        }

        /// <summary>
        /// Runs the SOCKS5 exchange over a fresh proxy connection. It offers methods, optionally
        /// logs in with username and password, and sends the connect request. It then reads the
        /// reply head and the rest of the bound address, so that the following bytes on the stream
        /// come from the mail server.
        /// </summary>
        private void TcpConnect_Socks5(SmtpServer server)
        {                 
            // connect Socks5 proxy server            
            Create(server.SocksProxyServer, server.SocksProxyPort);

            // Username/password is offered only when both the user and the password are non-empty.
            byte[] nego_message = createNegoMessage((server.SocksProxyUser.Length > 0 && server.SocksProxyPassword.Length > 0));
            m_tcpstream.WriteData(nego_message, 0, nego_message.Length);

            // read server choice
            byte[] choice = new byte[2];
            m_tcpstream.ReadData(choice, 0, choice.Length, true);

            // The proxy's chosen method is in the second byte. 0xFF means no offered method was
            // accepted. 0x02 requires the login step, and any other value goes straight to the
            // connect request.
            if (choice[1] == 0xFF)
            {
                throw new ProxyServerException(0xFF, "None of the authentication method was accepted by socks5 proxy server.");
            }
            if (choice[1] == 0x02)
            {
                // server needs username/password
                if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
                {
                    throw new ProxyServerException(0x02, "User authentication is required by socks5 proxy server.");
                }

                byte[] loginReq = createLoginMessage(server);
                m_tcpstream.WriteData(loginReq, 0, loginReq.Length);

                byte[] loginReply = new byte[2];
                m_tcpstream.ReadData(loginReply, 0, loginReply.Length, true);

                // The login reply's second byte must be zero for success.
                if (loginReply[1] != 0x00)
                {
                    throw new ProxyServerException(loginReply[1], "Socks5 Proxy Bad Username/Password.");
                }
            }

            // send proxy request message
            byte[] proxyRequest = createSocks5Request(server);
            m_tcpstream.WriteData(proxyRequest, 0, proxyRequest.Length);

            // read from proxy server
            byte[] enhanceReply = new byte[5];
            // The 5 bytes read here are version, status, reserved, address type and the first byte
            // of the bound address. That first byte is the length when the address is a domain
            // name.
            m_tcpstream.ReadData(enhanceReply, 0, enhanceReply.Length, true);
            checkReplyHead(enhanceReply);

            // read last reply part
            int boundaddrtotallen = get_bound_addr_bind_port_len(enhanceReply);

            byte[] lastBoundAddrReply = new byte[boundaddrtotallen];
            m_tcpstream.ReadData(lastBoundAddrReply, 0, lastBoundAddrReply.Length, true);
        }

        /// <summary>
        /// Returns how many reply bytes remain after the 5-byte head, meaning the rest of the bound
        /// address plus the 2-byte port. For IPv4 that is 4 - 1 + 2 = 5, and for IPv6 16 - 1 + 2 =
        /// 17. For a domain name whose length byte is 10, it is 10 + 2 = 12. Any address type other
        /// than 0x01 or 0x04 is treated as a domain name.
        /// </summary>
        private int get_bound_addr_bind_port_len(byte[] servers)
        {
            byte atyp = servers[3];
            int boundaddrtotallen = 0;
            if (0x01 == atyp)
            {
                // ipv4
                boundaddrtotallen = 5;
            }
            else if (0x04 == atyp)
            {
                // ipv6
                boundaddrtotallen = 17;
            }
            else
            {
                // domainname
                boundaddrtotallen = servers[4] + 1 + 1;
            }

            return boundaddrtotallen;
        }

        /// <summary>
        /// Only status 0x00 continues. Each known failure code maps to its own message, and any
        /// other value throws as an unknown SOCKS5 error.
        /// </summary>
        private void checkReplyHead(byte[] servers)
        {
            byte status = servers[1];

            if (0x00 == status)
            {
                // RESP_SUCCEED
                return;
            }
            else if (0x01 == status)
            {
                // RESP_GENERALSOCKS_SERVER_FAILURE
                throw new ProxyServerException(status,  "General SOCKS server failure.");
            }
            else if (0x02 == status)
            {
                // RESP_CONNECTION_NOT_ALLOWED_BY_RULESET
                throw new ProxyServerException(status,  "Connection not allowed by ruleset.");
            }
            else if (0x03 == status)
            {
                // RESP_NETWORK_UNREACHABLE
                throw new ProxyServerException(status,  "Network unreachable.");
            }
            else if (0x04 == status)
            {
                // RESP_HOST_UNREACHABLE
                throw new ProxyServerException(status, "Host unreachable.");
            }
            else if (0x05 == status)
            {
                // RESP_CONNECTION_REFUSED
                throw new ProxyServerException(status, "Connection refused.");
            }
            else if (0x06 == status)
            {
                // RESP_TTL_EXPIRED
                throw new ProxyServerException(status, "TTL expired.");
            }
            else if (0x07 == status)
            {
                // RESP_COMMAND_NOT_SUPPORTED
                throw new ProxyServerException(status, "Command not supported.");
            }
            else if (0x08 == status)
            {
                // RESP_ADDRESS_TYPE_NOT_SUPPORTED
                throw new ProxyServerException(status, "Address type not supported.");
            }
            else
            {
                throw new ProxyServerException(status, "Unknown error with socks5 proxy server.");
            }
        }

        /// <summary>
        /// Builds the SOCKS5 connect request: version 5, command 1, reserved 0, an address type,
        /// the address, and then the port high byte first (on a little-endian machine). A literal
        /// IPv4 address uses type 0x01 with 4 bytes and IPv6 uses 0x04 with 16, so the request is
        /// 10 or 22 bytes.
        /// </summary>
        private byte[] createSocks5Request(SmtpServer server)
        {
            byte[] portPart = BitConverter.GetBytes((UInt16)server.Port);

            IPAddress ip;

            if (Util.IsValidIP(server.Server, out ip))
            {
                if (ip.AddressFamily != AddressFamily.InterNetwork
                    && ip.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    throw new Exception("Unknown dest AddressFamily.");
                }

                byte[] addr =  ip.GetAddressBytes();

                byte[] proxyRequest = new byte[6 + addr.Length];
                int nIndex = 0;
                proxyRequest[nIndex++] = 0x05; //VER
                proxyRequest[nIndex++] = 0x01; //CMD
                proxyRequest[nIndex++] = 0x00; //RSV

                proxyRequest[nIndex++] = (ip.AddressFamily == AddressFamily.InterNetwork) ? (byte)0x01 : (byte)0x04;

                for (int i = 0; i < addr.Length; i++)
                {
                    proxyRequest[nIndex++] = addr[i];
                }

                for (int i = portPart.Length - 1; i >= 0; i--)
                {
                    proxyRequest[nIndex++] = portPart[i];
                }
                return proxyRequest;        
            }

            // Anything that is not a literal IP is sent as a domain name (type 0x03) with a
            // one-byte length prefix, so the proxy resolves it. A 10-character name gives a 7 + 10
            // = 17-byte request.
            byte[] arrHostName = Encoding.ASCII.GetBytes(server.Server);

            byte[] proxyRequest2 = new byte[7 + arrHostName.Length];
            int nIndex2 = 0;
            proxyRequest2[nIndex2++] = 0x05; //VER
            proxyRequest2[nIndex2++] = 0x01; //CMD
            proxyRequest2[nIndex2++] = 0x00; //RSV

            proxyRequest2[nIndex2++] = 0x03;

            proxyRequest2[nIndex2++] = (byte)arrHostName.Length;

            for (int i = 0; i < arrHostName.Length; i++)
            {
                proxyRequest2[nIndex2++] = arrHostName[i];
            }

            for (int i = portPart.Length - 1; i >= 0; i--)
            {
                proxyRequest2[nIndex2++] = portPart[i];
            }

            return proxyRequest2;        
            
        }

        /// <summary>
        /// Builds the username/password sub-negotiation message: version 1, the user length and
        /// bytes, then the password length and bytes. That is 3 bytes plus both strings.
        /// </summary>
        private byte[] createLoginMessage(SmtpServer server)
        {
            byte[] arrUser = Encoding.ASCII.GetBytes(server.SocksProxyUser);
            byte[] arrPwd = Encoding.ASCII.GetBytes(server.SocksProxyPassword);

            byte[] loginReq = new byte[arrUser.Length + arrPwd.Length + 3];
            int nIndex = 0;
            loginReq[nIndex++] = 0x01;
            loginReq[nIndex++] = (byte)arrUser.Length;
            for (int i = 0; i < arrUser.Length; i++)
            {
                loginReq[nIndex++] = arrUser[i];
            }

            loginReq[nIndex++] = (byte)arrPwd.Length;
            for (int i = 0; i < arrPwd.Length; i++)
            {
                loginReq[nIndex++] = arrPwd[i];
            }

            return loginReq;
        }

        /// <summary>
        /// Builds the SOCKS5 greeting. It always offers method 0x00 (no authentication), and adds
        /// 0x02 (username/password) when enableAuth is true, with the second byte holding the count
        /// of offered methods: 1 or 2.
        /// </summary>
        private byte[] createNegoMessage(bool enableAuth)
        {        
            byte[] nego_message = new byte[enableAuth ? 4 : 3];
            
            int nIndex = 0;
            nego_message[nIndex++] = 0x05;
            nego_message[nIndex++] = enableAuth ? (byte)0x02 : (byte)0x01;

            nego_message[nIndex++] = 0x00;

            if (enableAuth)
            {
                nego_message[nIndex++] = 0x02;
            }

            return nego_message;
        }

        #region for http proxy

        /// <summary>
        /// Builds the CONNECT request header naming the mail server's host and port, for example
        /// "CONNECT host:25 HTTP/1.1". An optional auth header that already ends in CRLF is
        /// appended, and a blank line closes the header block.
        /// </summary>
        private byte[] createHttpHead(SmtpServer server, string proxyAuth = null)
        {
            StringBuilder head = new StringBuilder();
            head.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
            head.Append("User-Agent: EASendMail Client\r\n");
            head.Append(string.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
            head.Append("Content-Length: 0\r\n");
            head.Append("Proxy-Connection: Keep-Alive\r\n");

            if (!string.IsNullOrEmpty(proxyAuth))
            {
                head.Append(proxyAuth);
            }
            head.Append("\r\n");

            return Encoding.ASCII.GetBytes(head.ToString());
        }

        /// <summary>
        /// Performs an HTTP CONNECT through the proxy. The first request already carries Basic
        /// credentials when both user and password are set. A 200 reply means the tunnel is open.
        /// Any status outside 400–499 fails at once, as does a 4xx when credentials are missing. A
        /// 4xx that offers NTLM switches to the NTLM exchange; any other 4xx fails.
        /// </summary>
        private void TcpConnect_HttpConnectProxy(SmtpServer server)
        {
            // connect http server
            Create(server.SocksProxyServer, server.SocksProxyPort);

            // create and send connect request
            byte[] requestHeader = createHttpHead(server, http_proxyAuthenticate(server));
            m_tcpstream.WriteData(requestHeader, 0, requestHeader.Length);

            // read connect response heade and status
            List<Line> lines = receiveHttpResponse();

            // The first header line is the status line, for example "HTTP/1.1 407 Proxy
            // Authentication Required".
            string statusString = lines[0].ToString();
            int httpStatusCode = getHttpStatusCode(lines[0].getBytes());

            if (httpStatusCode == 200)
            {
                return;
            }

            if (httpStatusCode < 400 || httpStatusCode >= 500)
            {
                throw new ProxyServerException(httpStatusCode, statusString);
            }

            if (server.SocksProxyUser.Length == 0 ||    server.SocksProxyPassword.Length == 0)
            {
                throw new ProxyServerException(httpStatusCode, statusString);
            }

            // need user authentication
            string authMethods = getTokenString(lines);
            // getTokenString joins every Proxy-Authenticate value in upper case, each followed by
            // a space. That trailing space lets a header of just "NTLM" match, as well as "NTLM"
            // followed by challenge data.
            if (authMethods.IndexOf("NTLM ") != -1)
            {
                // When the proxy announced that it is closing the connection, a new proxy
                // connection is opened. createsocket disposes the old stream first, so the NTLM
                // exchange runs on the new one.
                if (http_ntlm_close_connection(lines))
                {
                    Create(server.SocksProxyServer, server.SocksProxyPort);
                }

                // if 407 status code includes NLTM method, do user authentication
                http_ntlm_proxy_authentication(server);
                return;
            }

            throw new ProxyServerException(httpStatusCode, statusString + "; Failed to do user authentication!");
        }

        /// <summary>
        /// Returns true if a Proxy-Connection or Connection header in the response has the value
        /// "Close", meaning the current proxy connection cannot be reused.
        /// </summary>
        bool http_ntlm_close_connection(IEnumerable<Line> lines)
        {
            Line connectionHead = new Line("Proxy-Connection:", Encoding.UTF8);
            Line connectionHead2 = new Line("Connection:", Encoding.UTF8);
            foreach (Line line in lines)
            {
                if (Line.Find(line, 0, connectionHead, 0, connectionHead.length, true) == 0)
                {
                    if (Line.Compare(line.SubString(connectionHead.length).Trim(), (Line)"Close", true) == 0)
                    {
                        return true;
                    }
                }
                else if (Line.Find(line, 0, connectionHead2, 0, connectionHead2.length, true) == 0)
                {
                    // Check Connection header
                    // Connection: close
                    // if proxy server enable this, open connection again
                    if (Line.Compare(line.SubString(connectionHead2.length).Trim(), (Line)"Close", true) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a "Proxy-Authorization: Basic" header from the Base64 of the ASCII bytes of
        /// "user:password". It returns null when either part is empty, and createHttpHead then
        /// leaves the header out.
        /// </summary>
        private string http_proxyAuthenticate(SmtpServer server)
        {
            if (string.IsNullOrEmpty(server.SocksProxyUser)
                || string.IsNullOrEmpty(server.SocksProxyPassword))
            {
                return null;
            }
                        
            // Add Authorization: Basic header
            var username = Encoding.ASCII.GetBytes(server.SocksProxyUser);
            var password = Encoding.ASCII.GetBytes(server.SocksProxyPassword);

            // username + ":" + password
            var plain = new byte[username.Length + 1 + password.Length];

            System.Buffer.BlockCopy(username, 0, plain, 0, username.Length);

            plain[username.Length] = (byte)':';
            
            System.Buffer.BlockCopy(password, 0, plain, username.Length + 1, password.Length);

            return string.Format("Proxy-Authorization: Basic {0}\r\n", Base64.Encode(plain, 0, plain.Length, false, 76).ToString()); ;
        }


        /// <summary>
        /// Resends the CONNECT request with Basic credentials on the current stream and requires a
        /// 200 status; anything else throws ProxyServerException.
        /// </summary>
        private void http_proxyAuthenticate1(SmtpServer server)
        {
            string userPassHeadpart = http_proxyAuthenticate(server);

            byte[] requestHeader = createHttpHead(server, userPassHeadpart);
            m_tcpstream.WriteData(requestHeader, 0, requestHeader.Length);

            // read connect response heade and status
            List<Line> lines = receiveHttpResponse();
            string statusString = lines[0].ToString();
            int httpStatusCode = getHttpStatusCode(lines[0].getBytes());

            if (httpStatusCode != 200)
            {
                throw new ProxyServerException(httpStatusCode, statusString);
            }
        }


        /// <summary>
        /// Finds the first Proxy-Authenticate header and returns its value after the first space.
        /// For "Proxy-Authenticate: NTLM abc", that is the challenge data "abc". If the value has
        /// no space, the whole value is returned, and with no such header the result is Line.Empty.
        /// </summary>
        Line http_proxyAuthenticate_NTLM(IEnumerable<Line> lines)
        {
            Line proxyHead = new Line("Proxy-Authenticate:", Encoding.UTF8);

            foreach (Line line in lines)
            {
                if (Line.Find(line, 0, proxyHead, 0, proxyHead.length, true) == 0)
                {
                    Line pureLine = line.SubString(proxyHead.length).Trim();

                    // remove NTLM part like 'Proxy-Authenticate: NTLM TlRMTVNTUAACAAAABAAEADgAAAABAo'
                    int nIdx = pureLine.getIndexOf((byte)' ');
                    if (nIdx != -1)
                    {
                        pureLine = pureLine.SubString(nIdx + 1);
                    }

                    return pureLine;
                }
            }

            return Line.Empty;
        }

        /// <summary>
        /// Runs the NTLM handshake on the current stream. It sends a CONNECT request carrying the
        /// first NTLM message, takes the proxy's challenge from the 4xx reply, and sends a second
        /// CONNECT request carrying the answer the NTLM object computes from that challenge. The
        /// handshake object is closed in finally whether the exchange succeeds or throws.
        /// </summary>
        private void http_ntlm_proxy_authentication(SmtpServer server)
        {
            TcpNtlmAuthenticate ntlm = null;

            try
            {
                ntlm = new TcpNtlmAuthenticate();
                ntlm.Initialize("NTLM", server.SocksProxyUser, server.SocksProxyPassword);

                // 1st, create and send http connect request with Type-1 NTLM message
                byte[] bytType1 = ntlm.Authenticate(null);

                string userType1Part = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64.Encode(bytType1, 0, bytType1.Length, false, 76).ToString());

                byte[] requestHeader = createHttpHead(server, userType1Part);
                m_tcpstream.WriteData(requestHeader, 0, requestHeader.Length);

                // read connect response heade and status
                List<Line> lines = receiveHttpResponse();
                string statusString = lines[0].ToString();
                int httpStatusCode = getHttpStatusCode(lines[0].getBytes());

                // A 200 here means the proxy accepted the first message alone, so no challenge
                // round is needed.
                if (httpStatusCode == 200)
                {
                    return;
                }

                if (httpStatusCode < 400 || httpStatusCode >= 500)
                {
                    throw new ProxyServerException(httpStatusCode, statusString);
                }

                // 2nd, parse Type-2 NTLM response from Proxy-Authenticated response
                // create and send http connect request with Type-3 NTLM message
                Line proxyAuthLine = http_proxyAuthenticate_NTLM(lines);

                // A 4xx reply without a Proxy-Authenticate header has no challenge to answer, so
                // the exchange stops with the proxy's status.
                if (Line.IsEmpty(proxyAuthLine))
                {
                    // Can't find Type-2 response from Proxy-Authenticated response
                    throw new ProxyServerException(httpStatusCode, statusString);
                }
                else
                {
                    // Get Type-2 response message.
                    bytType1 = ntlm.Authenticate(Base64.Decode(proxyAuthLine.getBytes(), 0, proxyAuthLine.length));
                    string userType2Part = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64.Encode(bytType1, 0, bytType1.Length, false, 76).ToString());

                    requestHeader = createHttpHead(server, userType2Part);
                    m_tcpstream.WriteData(requestHeader, 0, requestHeader.Length);

                    // read proxy connection response
                    lines = receiveHttpResponse();
                    statusString = lines[0].ToString();
                    httpStatusCode = getHttpStatusCode(lines[0].getBytes());

                    if (httpStatusCode != 200)
                    {
                        throw new ProxyServerException(httpStatusCode, statusString);
                    }
                }
            }
            finally
            {
                if (ntlm != null)
                {
                    ntlm.Close();
                }
            }
        }

        /// <summary>
        /// Collects the values of every Proxy-Authenticate header, upper-cased and each followed by
        /// a space. For example, "NTLM" and "Basic realm=x" give "NTLM BASIC REALM=X ".
        /// </summary>
        private static string getTokenString(IEnumerable<Line> lines)
        {
            string tokens = "";

            Line lineAuth = new Line("Proxy-Authenticate:", Encoding.UTF8);

            foreach (Line line in lines)
            {
                if (Line.Find(line, 0, lineAuth, 0, lineAuth.length, true) == 0)
                {
                    tokens += line.SubString(lineAuth.length).Trim().ToString().ToUpper();
                    tokens += " ";
                }
            }

            return tokens;
        }

        /// <summary>
        /// Reads the status code from a status line. The code is the token after the first space or
        /// tab, ending at the next space or tab, so "HTTP/1.1 407 Proxy Authentication Required"
        /// yields 407. A line with no separator, or a token that does not parse as a number, yields
        /// 500, which callers treat as a failure.
        /// </summary>
        private static int getHttpStatusCode(byte[] statusline)
        {
            int nStatusCode = 500;

            Line src = statusline;

            int nPos = src.getIndexOf(new byte[] { (byte)' ', (byte)'\t' });
            if (nPos == -1)
            {
                return nStatusCode;
            }

            src = src.SubString(nPos + 1).Trim();

            nPos = src.getIndexOf(new byte[] { (byte)' ', (byte)'\t' });

            if (nPos == -1)
            {
                if (!Util.TryParseInt(src.ToString(), out nStatusCode))
                {
                    nStatusCode = 500;
                }
            }
            else
            {
                if (!Util.TryParseInt(src.SubStr(0, nPos).ToString(), out nStatusCode))
                {
                    nStatusCode = 500;
                }
            }

            return nStatusCode;
        }

        /// <summary>
        /// Reads header lines until an empty or null line marks the end of the header block,
        /// keeping every line with the status line first. The last Content-Length header read sets
        /// how many body bytes are skipped, and an unparsable value counts as 0.
        /// </summary>
        private List<Line> receiveHttpResponse()
        {
            List<Line> lines = new List<Line>();

            int nContentLength = 0;
            Line lineContentLength = new Line("Content-Length:", Encoding.UTF8);
            while (true)
            {
                Line receiveLine = m_tcpstream.ReadLine();
                if (Line.IsNullOrEmpty(receiveLine))
                {
                    break;
                }

                if (Line.Find(receiveLine, 0, lineContentLength, 0, lineContentLength.length, true) == 0)
                {
                    if (!Util.TryParseInt(receiveLine.SubString(lineContentLength.length).Trim().ToString(), out nContentLength))
                    {
                        nContentLength = 0;
                    }
                }

                lines.Add(receiveLine);
            }

            // The body of a CONNECT response is read and discarded so that the next bytes on the
            // stream belong to the tunnelled server. Body bytes already buffered with the headers
            // are read first. For example, Content-Length 5000 gives one
            // read of up to 4096 bytes and then reads for the remaining 904.
            int len = nContentLength;
            while (len > 0)
            {
                byte[] bytes = new byte[4096 + 1]; // be careful of boundary

                // Each read asks for at most the remaining count, so no byte past the body is
                // consumed.
                int receivebyte = m_tcpstream.ReadData(bytes, 0, 4096 > len ? len : 4096);
                len = len - receivebyte;
            }

            return lines;
        }

        
        #endregion
    }
}
