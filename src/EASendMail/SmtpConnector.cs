/*
 * Opens a TCP connection to an SMTP server, either directly or through a SOCKS4, SOCKS5 or HTTP
 * CONNECT proxy, and hands the connected SmtpSocketConnection to the caller. The static Connect
 * entry points build a short-lived instance and work down in layers: servers, then host names,
 * then resolved addresses. At each layer candidates are tried in turn, moving on after an ordinary
 * failure but not after SmtpTerminatedException or on the last candidate. The instance holds the
 * socket being connected and the wrapped connection, and GetResult takes the connection out so the
 * finally-block Cleanup releases only what was not handed back. Proxy handshakes run over the same
 * wrapped connection once it reaches the proxy.
 */
namespace EASendMail
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Collections.Generic;

    /// <summary>
    /// Single-use helper: each static Connect call creates one instance, drives it to a connection
    /// or an exception, and then disposes of any leftovers.
    /// </summary>
    internal class SmtpConnector
    {
        /// <summary>
        /// Supplies the log, the IPv6 policy, the local bind endpoints and the event pump used
        /// while a connect is pending.
        /// </summary>
        private SmtpClient mySmtpClient;
        /// <summary>
        /// Set once a TCP connect succeeds, and every proxy handshake sends and receives through
        /// it. GetResult clears it when handing it out, so Cleanup never disposes a returned
        /// connection.
        /// </summary>
        private SmtpSocketConnection myCon;
        /// <summary>
        /// Holds a raw socket only between its creation in PrepareSocketFor and a successful
        /// connect. Ownership then moves to myCon and the field is nulled, so Cleanup closes a bare
        /// socket only after a failed connect.
        /// </summary>
        private Socket mySocket = null;
        /// <summary>
        /// The server being attempted, passed to OpenSocket. With a proxy it is still the SMTP
        /// server, not the proxy host.
        /// </summary>
        private SmtpServer currentSmtpServer = (SmtpServer)"";

        private SmtpConnector(SmtpClient client)
        {
            mySmtpClient = client;
        }

        /// <summary>
        /// Runs before every new socket and in the entry points' finally blocks. As a result, a
        /// failed attempt or an earlier proxy connection is dropped before the next one starts.
        /// </summary>
        private void Cleanup()
        {
            if (myCon != null)
            {
                myCon.Dispose();
                myCon = null;
            }
            if (mySocket != null)
            {
                try
                {
                    // Shutdown can throw on a socket that never connected; the error is swallowed
                    // so that Close still runs.
                    mySocket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                    // ignored
                }
                finally
                {
                    mySocket.Close();
                    mySocket = null;
                }
            }
        }

        /// <summary>
        /// On success GetResult has already taken myCon, so Cleanup finds nothing to close. On
        /// failure Cleanup releases the partial socket or connection and the exception propagates.
        /// </summary>
        public static SmtpSocketConnection Connect(SmtpClient client, SmtpServer server)
        {
            SmtpConnector smtpcore = new SmtpConnector(client);
            try
            {
                smtpcore.ConnectTo(server);
                return smtpcore.GetResult();
            }
            finally
            {
                smtpcore.Cleanup();
            }
        }

        /// <summary>
        /// The first server that connects wins. An empty array makes no attempt, so GetResult
        /// throws a SocketException.
        /// </summary>
        public static SmtpSocketConnection Connect(SmtpClient client, SmtpServer[] servers)
        {
            SmtpConnector smtpcore = new SmtpConnector(client);
            try
            {
                smtpcore.ConnectTo(servers);
                return smtpcore.GetResult();
            }
            finally
            {
                smtpcore.Cleanup();
            }
        }

        /// <summary>
        /// Transfers ownership to the caller. Clearing the field is what keeps Cleanup, which runs
        /// right after in the finally block, from disposing the returned connection.
        /// </summary>
        private SmtpSocketConnection GetResult()
        {
            if (myCon == null)
            {
                throw new SocketException(10057);
            }
            SmtpSocketConnection result = myCon;
            myCon = null;
            return result;
        }

        /// <summary>
        /// Tries host names in order and stops at the first success. For example, if the first of
        /// three hosts fails, the second is tried; if the third also fails, its exception reaches
        /// the caller.
        /// </summary>
        private void Connect(string[] hosts, int port)
        {
            if (hosts == null || hosts.Length == 0)
            {
                throw new SocketException(11001);
            }
            for (int i = 0; i < hosts.Length; i++)
            {
                try
                {
                    Connect(hosts[i], port);
                }
                catch (Exception e)
                {
                    // A failure is swallowed only when it is not SmtpTerminatedException and more
                    // candidates remain; otherwise the current exception is rethrown unchanged.
                    if (!(e is SmtpTerminatedException) && i != hosts.Length - 1)
                    {
                        continue;
                    }
                    throw;
                }
                break;
            }
        }

        /// <summary>
        /// An IP literal skips DNS. A name is resolved, filtered by the client's IPv6 policy, and
        /// its addresses are tried in order.
        /// </summary>
        private void Connect(string host, int port)
        {
            IPAddress address;
            if (EasyParser.TryParseIPAddress(host, out address))
            {
                Connect(address, port);
                return;
            }
            IPAddress[] addresses = Dns.GetHostEntry(host).AddressList;
            if (addresses == null || addresses.Length == 0)
            {
                throw new SocketException(11001);
            }
            addresses = FilterOutIPAddress(addresses, mySmtpClient.IPv6Policy);
            Connect(addresses, port);
        }

        /// <summary>
        /// With the default policy the resolver order is returned as is. IPv6_Disable drops IPv6
        /// addresses, which can leave an empty array that Connect then rejects. Any other value
        /// reorders the addresses: IPv6 first, then IPv4, then anything else, keeping resolver
        /// order within each group. For example, [v4a, v6b, v4c] becomes [v6b, v4a, v4c].
        /// </summary>
        private static IPAddress[] FilterOutIPAddress(IPAddress[] addresses, IPv6PolicyOptions policy)
        {
            if (policy == default(IPv6PolicyOptions))
            {
                return addresses;
            }
            List<IPAddress> ret = new List<IPAddress>();
            if (policy == IPv6PolicyOptions.IPv6_Disable)
            {
                for (int i = 0; i < addresses.Length; i++)
                {
                    IPAddress adr = addresses[i];
                    if (adr.AddressFamily != AddressFamily.InterNetworkV6)
                    {
                        ret.Add(adr);
                    }
                }
                return ret.ToArray();
            }
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress adr = addresses[i];
                if (adr.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    ret.Add(adr);
                }
            }
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress adr = addresses[i];
                if (adr.AddressFamily == AddressFamily.InterNetwork)
                {
                    ret.Add(adr);
                }
            }
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress adr = addresses[i];
                if (adr.AddressFamily != AddressFamily.InterNetwork && adr.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    ret.Add(adr);
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Each failed address is written to the client log before the next is tried. "Connected"
        /// is logged only for the address that succeeded.
        /// </summary>
        private void Connect(IPAddress[] addresses, int port)
        {
            if (addresses == null || addresses.Length == 0)
            {
                throw new SocketException(11001);
            }
            for (int i = 0; i < addresses.Length; i++)
            {
                try
                {
                    Connect(addresses[i], port);
                    mySmtpClient.m_log.AddMessage("Connected");
                }
                catch (Exception e)
                {
                    if (!(e is SmtpTerminatedException) && i != addresses.Length - 1)
                    {
                        mySmtpClient.m_log.AddError(e.Message);
                        continue;
                    }
                    throw;
                }
                break;
            }
        }

        /// <summary>
        /// BeginConnect plus 100 ms waits keeps the client's event queue pumped while the connect
        /// is pending. EndConnect then surfaces any connect error as an exception.
        /// </summary>
        private void Connect(IPAddress address, int port)
        {
            IPEndPoint endPoint = new IPEndPoint(address, port);
            PrepareSocketFor(address);
            IAsyncResult result = mySocket.BeginConnect(endPoint, null, null);
            while (!result.AsyncWaitHandle.WaitOne(100, false))
            {
                mySmtpClient.PumpEventQueue();
            }
            mySocket.EndConnect(result);
            // After wrapping, the connection owns the socket. Nulling the field keeps Cleanup from
            // closing it out from under myCon.
            myCon = SmtpSocketConnection.OpenSocket(mySmtpClient, mySocket, currentSmtpServer);
            mySocket = null;
        }

        /// <summary>
        /// Cleanup comes first, so a previous connection, including one to a proxy, is disposed
        /// before the new socket replaces it. The IPv4 bind endpoint is used when its family
        /// matches, otherwise the IPv6 one. When neither matches, the socket is left unbound and
        /// the system picks the local address.
        /// </summary>
        private void PrepareSocketFor(IPAddress address)
        {
            Cleanup();
            mySocket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            if (mySmtpClient.BindEndPoint != null && address.AddressFamily == mySmtpClient.BindEndPoint.AddressFamily)
            {
                mySocket.Bind(mySmtpClient.BindEndPoint);
            }
            else if (mySmtpClient.BindEndPoint6 != null && address.AddressFamily == mySmtpClient.BindEndPoint6.AddressFamily)
            {
                mySocket.Bind(mySmtpClient.BindEndPoint6);
            }
        }

        /// <summary>
        /// Same try-next rule as the host and address loops, applied across servers.
        /// </summary>
        private void ConnectTo(SmtpServer[] servers)
        {
            for (int i = 0; i < servers.Length; i++)
            {
                try
                {
                    ConnectTo(servers[i]);
                }
                catch (Exception e)
                {
                    if (!(e is SmtpTerminatedException) && i != servers.Length - 1)
                    {
                        continue;
                    }
                    throw;
                }
                break;
            }
        }

        /// <summary>
        /// The server is logged and published on the client before the connect starts. A non-empty
        /// SocksProxyServer switches the TCP target to the proxy.
        /// </summary>
        private void ConnectTo(SmtpServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }
            mySmtpClient.m_log.AddServerInfo(server.ToConversationString());
            currentSmtpServer = server;
            mySmtpClient.CurrentSmtpServer = currentSmtpServer;
            if (string.IsNullOrEmpty(server.SocksProxyServer))
            {
                mySmtpClient.m_log.AddMessage(string.Format("Connecting {0} {1} ...", server.Server, server.Port));
                Connect(server.Server, server.Port);
            }
            else
            {
                mySmtpClient.m_log.AddMessage(string.Format("Connecting proxy {0} {1} ...", server.SocksProxyServer, server.SocksProxyPort));
                ConnectThroughProxy(server);
            }
        }

        /// <summary>
        /// Socks4 and Socks5 get their own handshakes; any other protocol value is handled as an
        /// HTTP CONNECT proxy.
        /// </summary>
        private void ConnectThroughProxy(SmtpServer server)
        {
            SocksProxyProtocol protocol = server.ProxyProtocol;
            if (protocol != SocksProxyProtocol.Socks4)
            {
                if (protocol == SocksProxyProtocol.Socks5)
                {
                    Connect_Socks5(server);
                    return;
                }
                Connect_Https(server);
                return;
            }
            else
            {
                Connect_Socks4(server);
            }
        }

        /// <summary>
        /// A SOCKS4 request carries only a 4-byte IPv4 destination, so an IPv6 literal is rejected
        /// and a host name is resolved locally. Each IPv4 entry gets a fresh proxy connection and
        /// request, and non-IPv4 entries are skipped.
        /// </summary>
        private void Connect_Socks4(SmtpServer server)
        {
            IPAddress ipaddress;
            if (EasyParser.TryParseIPAddress(server.Server, out ipaddress))
            {
                if (ipaddress.AddressFamily != AddressFamily.InterNetwork)
                {
                    throw new Exception("Socks4 Proxy only supports IPv4 Address!");
                }
                Connect(server.SocksProxyServer, server.SocksProxyPort);
                Socks4_Request(ipaddress, server.Port, server.SocksProxyUser);
                return;
            }
            else
            {
                bool hasIPV4 = false;
                IPHostEntry iphostEntry = Dns.GetHostEntry(server.Server);
                for (int i = 0; i < iphostEntry.AddressList.Length; i++)
                {
                    try
                    {
                        if (iphostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                        {
                            Connect(server.SocksProxyServer, server.SocksProxyPort);
                            Socks4_Request(iphostEntry.AddressList[i], server.Port, server.SocksProxyUser);
                            hasIPV4 = true;
                            return;
                        }
                        continue;
                    }
                    catch (Exception e)
                    {
                        if (!(e is SmtpTerminatedException) && i != iphostEntry.AddressList.Length - 1)
                        {
                            continue;
                        }
                        throw;
                    }
                }
                // Reached only when the loop ends without returning.
                if (!hasIPV4)
                {
                    throw new Exception("Socks4 Proxy only supports IPv4 Address!");
                }
                return;
            }
        }

        /// <summary>
        /// SOCKS4 CONNECT layout: version 4, command 1, a two-byte port, four address bytes, the
        /// user id and a terminating zero. The size is 9 plus the user length, so user "bob" gives
        /// 12 bytes.
        /// </summary>
        private byte[] GetSock4Request(IPAddress address, int port, string user)
        {
            byte[] dstADDR = address.GetAddressBytes();
            byte[] dstPort = BitConverter.GetBytes((ushort)port);
            byte[] szUser = Encoding.ASCII.GetBytes(user);
            byte[] request = new byte[9 + szUser.Length];
            int pos = 0;
            request[pos++] = 4;
            request[pos++] = 1;
            // Writes the BitConverter bytes in reverse order. On a little-endian machine port 25,
            // which is {25,0}, goes out as 0,25, the most significant byte first as SOCKS expects.
            for (int j = dstPort.Length - 1; j >= 0; j--)
            {
                request[pos++] = dstPort[j];
            }
            for (int k = 0; k < dstADDR.Length; k++)
            {
                request[pos++] = dstADDR[k];
            }
            for (int l = 0; l < szUser.Length; l++)
            {
                request[pos++] = szUser[l];
            }
            request[pos] = 0;
            return request;
        }

        /// <summary>
        /// Only reply byte 1 is checked. 90 means granted; 91 to 93 are the specific rejections and
        /// any other value is reported as unknown.
        /// </summary>
        private void Socks4_ProcessResponse(byte[] response)
        {
            byte response_code = response[1];
            if (response_code != 90)
            {
                if (response_code == 91)
                {
                    throw new ProxyServerException(response_code, "Request rejected or failed.");
                }
                if (response_code == 92)
                {
                    throw new ProxyServerException(response_code, "Request rejected becasue SOCKS server cannot connect to identd on the client.");
                }
                if (response_code != 93)
                {
                    throw new ProxyServerException(response_code, "Unknown error with socks4 proxy server.");
                }
                throw new ProxyServerException(response_code, "Request rejected because the client program and identd report different user-ids.");
            }
        }

        /// <summary>
        /// Runs over the connection already opened to the proxy. After this returns without
        /// throwing, myCon is a tunnel to the SMTP server.
        /// </summary>
        private void Socks4_Request(IPAddress address, int port, string user)
        {
            byte[] request = GetSock4Request(address, port, user);
            myCon.SendRawData(request, 0, request.Length);
            byte[] response = new byte[8];
            myCon.ReceiveRawData(response, 0, response.Length, true);
            Socks4_ProcessResponse(response);
        }

        /// <summary>
        /// Greeting offering methods, the proxy's choice, optional username/password
        /// subnegotiation, then the CONNECT request. The reply is read in two parts: a fixed 5-byte
        /// head, then a remainder whose length depends on the address type. The bound address in
        /// the reply is read only to consume it.
        /// </summary>
        private void Connect_Socks5(SmtpServer server)
        {
            Connect(server.SocksProxyServer, server.SocksProxyPort);
            byte[] sayhiRequest = this.GetSocks5SayHiRequest(server.SocksProxyUser.Length > 0 && server.SocksProxyUser.Length > 0);
            myCon.SendRawData(sayhiRequest, 0, sayhiRequest.Length);
            byte[] sayhiResponse = new byte[2];
            myCon.ReceiveRawData(sayhiResponse, 0, sayhiResponse.Length, true);
            // Method 255 means the proxy accepted none of the offered methods. Method 2 requires
            // username/password, and any other choice goes straight to the request.
            if (sayhiResponse[1] == 255)
            {
                throw new ProxyServerException(255, "None of the authentication method was accepted by socks5 proxy server.");
            }
            if (sayhiResponse[1] == 2)
            {
                if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
                {
                    throw new ProxyServerException(2, "User authentication is required by socks5 proxy server.");
                }
                byte[] ret = GetSocks5UserAuthRequest(server);
                myCon.SendRawData(ret, 0, ret.Length);
                byte[] ret2 = new byte[2];
                myCon.ReceiveRawData(ret2, 0, ret2.Length, true);
                // The subnegotiation reply is version then status, and status 0 means the
                // credentials were accepted.
                if (ret2[1] != 0)
                {
                    throw new ProxyServerException(ret2[1], "Socks5 Proxy Bad Username/Password.");
                }
            }
            byte[] request = GetSocks5Request(server);
            myCon.SendRawData(request, 0, request.Length);
            byte[] response = new byte[5];
            myCon.ReceiveRawData(response, 0, response.Length, true);
            Socks5_ProcessResponse(response);
            // Drains the rest of the reply so that the next bytes on the connection belong to the
            // SMTP server.
            byte[] response2 = new byte[GetSocks5ResponseLength(response)];
            myCon.ReceiveRawData(response2, 0, response2.Length, true);
        }

        /// <summary>
        /// The 5-byte head already holds the first byte of the address field, so the remainder is
        /// the address bytes minus one plus 2 port bytes. For IPv4 that is 4-1+2=5; for IPv6 it is
        /// 16-1+2=17; for a domain it is the length byte at index 4 plus 2.
        /// </summary>
        private int GetSocks5ResponseLength(byte[] response)
        {
            byte dstType = response[3];
            if (dstType == 1)
            {
                return 5;
            }
            if (dstType == 4)
            {
                return 17;
            }
            return (int)(response[4] + 2);
        }

        /// <summary>
        /// Maps the SOCKS5 reply field: 0 is success and 1 to 8 are the standard failure codes. Any
        /// other value is reported as unknown.
        /// </summary>
        private void Socks5_ProcessResponse(byte[] response)
        {
            byte response_code = response[1];
            if (response_code == 0)
            {
                return;
            }
            switch (response_code)
            {
                case 1:
                    throw new ProxyServerException(response_code, "General SOCKS server failure.");
                case 2:
                    throw new ProxyServerException(response_code, "Connection not allowed by ruleset.");
                case 3:
                    throw new ProxyServerException(response_code, "Network unreachable.");
                case 4:
                    throw new ProxyServerException(response_code, "Host unreachable.");
                case 5:
                    throw new ProxyServerException(response_code, "Connection refused.");
                case 6:
                    throw new ProxyServerException(response_code, "TTL expired.");
                case 7:
                    throw new ProxyServerException(response_code, "Command not supported.");
                case 8:
                    throw new ProxyServerException(response_code, "Address type not supported.");
                default:
                    throw new ProxyServerException(response_code, "Unknown error with socks5 proxy server.");
            }
        }

        /// <summary>
        /// Layout: version 5, command 1 (connect), reserved 0, address type, address, then port
        /// with the most significant byte first. An IP literal is sent as type 1 (IPv4) or type 4
        /// (IPv6). A name is sent as type 3 with a length byte and is resolved by the proxy, not
        /// locally.
        /// </summary>
        private byte[] GetSocks5Request(SmtpServer server)
        {
            byte[] dstPort = BitConverter.GetBytes((ushort)server.Port);
            IPAddress ipaddress;
            if (EasyParser.TryParseIPAddress(server.Server, out ipaddress))
            {
                if (ipaddress.AddressFamily != AddressFamily.InterNetwork && ipaddress.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    throw new Exception("Unknown dest AddressFamily.");
                }
                byte[] dstADDR = ipaddress.GetAddressBytes();
                byte[] request = new byte[6 + dstADDR.Length];
                int pos = 0;
                request[pos++] = 5;
                request[pos++] = 1;
                request[pos++] = 0;
                request[pos++] = (byte)((ipaddress.AddressFamily == AddressFamily.InterNetwork) ? 1 : 4);
                for (int k = 0; k < dstADDR.Length; k++)
                {
                    request[pos++] = dstADDR[k];
                }
                for (int m = dstPort.Length - 1; m >= 0; m--)
                {
                    request[pos++] = dstPort[m];
                }
                return request;
            }
            byte[] dstAddress = Encoding.ASCII.GetBytes(server.Server);
            // Name requests need 4 header bytes, 1 length byte and 2 port bytes, hence 7 plus the
            // name length. For example, a 16-byte name gives a 23-byte request.
            byte[] request2 = new byte[7 + dstAddress.Length];
            int pos2 = 0;
            request2[pos2++] = 5;
            request2[pos2++] = 1;
            request2[pos2++] = 0;
            request2[pos2++] = 3;
            request2[pos2++] = (byte)dstAddress.Length;
            for (int l = 0; l < dstAddress.Length; l++)
            {
                request2[pos2++] = dstAddress[l];
            }
            for (int n = dstPort.Length - 1; n >= 0; n--)
            {
                request2[pos2++] = dstPort[n];
            }
            return request2;
        }

        /// <summary>
        /// Username/password subnegotiation: version 1, user length, user, password length,
        /// password. User "u" with password "pw" gives 3+1+2 = 6 bytes.
        /// </summary>
        private byte[] GetSocks5UserAuthRequest(SmtpServer server)
        {
            byte[] szUser = Encoding.ASCII.GetBytes(server.SocksProxyUser);
            byte[] szPassword = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
            byte[] request = new byte[szUser.Length + szPassword.Length + 3];
            int pos = 0;
            request[pos++] = 1;
            request[pos++] = (byte)szUser.Length;
            for (int j = 0; j < szUser.Length; j++)
            {
                request[pos++] = szUser[j];
            }
            request[pos++] = (byte)szPassword.Length;
            for (int k = 0; k < szPassword.Length; k++)
            {
                request[pos++] = szPassword[k];
            }
            return request;
        }

        /// <summary>
        /// Greeting: version 5, the method count, then method 0 (no authentication), plus method 2
        /// when credentials are to be offered.
        /// </summary>
        private byte[] GetSocks5SayHiRequest(bool auth)
        {
            byte[] request = new byte[auth ? 4 : 3];
            int pos = 0;
            request[pos++] = 5;
            request[pos++] = (byte)(auth ? 2 : 1);
            request[pos++] = 0;
            if (auth)
            {
                request[pos++] = 2;
            }
            return request;
        }

        /// <summary>
        /// The header block ends with an empty line. proxy_authorization must already end in CRLF,
        /// which is how the Basic and NTLM builders format it.
        /// </summary>
        private byte[] GetHttpOrHttpsProxyConnectRequest(SmtpServer server, string proxy_authorization = null)
        {
            StringBuilder strbuilder = new StringBuilder();
            strbuilder.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
            strbuilder.Append("User-Agent: EASendMail Client\r\n");
            strbuilder.Append(string.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
            strbuilder.Append("Content-Length: 0\r\n");
            strbuilder.Append("Proxy-Connection: Keep-Alive\r\n");
            if (!string.IsNullOrEmpty(proxy_authorization))
            {
                strbuilder.Append(proxy_authorization);
            }
            strbuilder.Append("\r\n");
            return Encoding.ASCII.GetBytes(strbuilder.ToString());
        }

        /// <summary>
        /// Basic credentials go in the first CONNECT when both user and password are set, and 200
        /// means the tunnel is ready. Any non-4xx status, or a 4xx without credentials, is thrown
        /// as ProxyServerException. A 4xx that offers NTLM starts the NTLM exchange; any other
        /// scheme fails.
        /// </summary>
        private void Connect_Https(SmtpServer server)
        {
            Connect(server.SocksProxyServer, server.SocksProxyPort);
            List<ByteString> response = null;
            int nStatus = 0;
            string statusText = null;
            byte[] request = this.GetHttpOrHttpsProxyConnectRequest(server, this.Https_GetProxyUserBasicAuth(server));
            myCon.SendRawData(request, 0, request.Length);
            response = this.Https_ReadResponse();
            statusText = response[0].ToString();
            nStatus = GetStatusCode(response[0].ToByteArray());
            if (nStatus == 200)
            {
                return;
            }
            if (nStatus < 400 || nStatus >= 500)
            {
                throw new ProxyServerException(nStatus, statusText);
            }
            if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
            {
                throw new ProxyServerException(nStatus, statusText);
            }
            // The values are uppercased and each is followed by a space. For example, "ntlm" and
            // "Negotiate" become "NTLM NEGOTIATE ", so "NTLM " matches even for the last value.
            string wwwAuthValues = Https_GetWwwAuthValues(response);
            if (wwwAuthValues.IndexOf("NTLM ") != -1)
            {
                bool isCloseConnection = Https_IsCloseConnection(response);
                if (isCloseConnection)
                {
                    // If the proxy announced it would close, Connect reopens it;
                    // PrepareSocketFor's Cleanup first disposes the old connection.
                    Connect(server.SocksProxyServer, server.SocksProxyPort);
                }
                this.Https_SendNTLMType3Msg(server);
                return;
            }
            throw new ProxyServerException(nStatus, statusText + "; Failed to do user authentication!");
        }

        /// <summary>
        /// Returns true when a Proxy-Connection or Connection header, with both name and value
        /// compared case-insensitively, has the value Close.
        /// </summary>
        private bool Https_IsCloseConnection(IEnumerable<ByteString> items)
        {
            ByteString proxyConnectionKey = new ByteString("Proxy-Connection:", Encoding.UTF8);
            ByteString connectionKey = new ByteString("Connection:", Encoding.UTF8);
            IEnumerator<ByteString> enumerator = items.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    ByteString line = enumerator.Current;
                    if (ByteString.CompareRange(line, 0, proxyConnectionKey, 0, proxyConnectionKey.Length, true) == 0)
                    {
                        if (ByteString.Compare(line.Substring(proxyConnectionKey.Length).Trim(), (ByteString)"Close", true) == 0)
                        {
                            return true;
                        }
                    }
                    else if (ByteString.CompareRange(line, 0, connectionKey, 0, connectionKey.Length, true) == 0 && ByteString.Compare(line.Substring(connectionKey.Length).Trim(), (ByteString)"Close", true) == 0)
                    {
                        return true;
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
        /// Basic credentials are the ASCII bytes of user, a colon (58) and password,
        /// base64-encoded; for example, "a:b" becomes "YTpi". Returns null, meaning no header is
        /// sent, when either part is null or empty.
        /// </summary>
        private string Https_GetProxyUserBasicAuth(SmtpServer server)
        {
            if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
            {
                return null;
            }
            byte[] szUser = Encoding.ASCII.GetBytes(server.SocksProxyUser);
            byte[] szPassword = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
            byte[] text_bytes = new byte[szUser.Length + 1 + szPassword.Length];
            Buffer.BlockCopy(szUser, 0, text_bytes, 0, szUser.Length);
            text_bytes[szUser.Length] = 58;
            Buffer.BlockCopy(szPassword, 0, text_bytes, szUser.Length + 1, szPassword.Length);
            return string.Format("Proxy-Authorization: Basic {0}\r\n", Base64Codec.Encode(text_bytes, 0, text_bytes.Length, false, 76).ToString());
        }

        /// <summary>
        /// One Basic-authenticated CONNECT; any status other than 200 is thrown.
        /// </summary>
        private void Https_SendBasicAuthRequest(SmtpServer server)
        {
            string proxy_authorization = this.Https_GetProxyUserBasicAuth(server);
            byte[] request = this.GetHttpOrHttpsProxyConnectRequest(server, proxy_authorization);
            myCon.SendRawData(request, 0, request.Length);
            List<ByteString> response = this.Https_ReadResponse();
            string statusText = response[0].ToString();
            int nStatus = GetStatusCode(response[0].ToByteArray());
            if (nStatus == 200)
            {
                return;
            }
            throw new ProxyServerException(nStatus, statusText);
        }

        /// <summary>
        /// Returns the first Proxy-Authenticate value with its scheme word removed. For example,
        /// "NTLM abc" yields "abc", and a value without a space is returned whole. Returns Empty
        /// when no such header exists.
        /// </summary>
        private ByteString Https_GetWwwAuthValue(IEnumerable<ByteString> items)
        {
            int pos = -1;
            ByteString wwwAuthKey = new ByteString("Proxy-Authenticate:", Encoding.UTF8);
            IEnumerator<ByteString> enumerator = items.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    ByteString line = enumerator.Current;
                    if (ByteString.CompareRange(line, 0, wwwAuthKey, 0, wwwAuthKey.Length, true) == 0)
                    {
                        ByteString value = line.Substring(wwwAuthKey.Length).Trim();
                        pos = value.IndexOf(32);
                        if (pos != -1)
                        {
                            value = value.Substring(pos + 1);
                        }
                        return value;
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
            return ByteString.Empty;
        }

        /// <summary>
        /// Sends an NTLM Type 1 token, reads the challenge token from the 4xx reply, and answers
        /// with the Type 3 token built from it. All of this happens on one connection, which is why
        /// response bodies must be drained between steps. The authenticator is closed in the
        /// finally block whatever the outcome.
        /// </summary>
        private void Https_SendNTLMType3Msg(SmtpServer server)
        {
            NtlmAuthenticator ntlmImp = new NtlmAuthenticator();
            try
            {
                ntlmImp.Initialize("NTLM", server.SocksProxyUser, server.SocksProxyPassword);
                byte[] type1Bytes = ntlmImp.GetNextToken(null);
                string proxyAuth = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Codec.Encode(type1Bytes, 0, type1Bytes.Length, false, 76).ToString());
                byte[] request = this.GetHttpOrHttpsProxyConnectRequest(server, proxyAuth);
                myCon.SendRawData(request, 0, request.Length);
                List<ByteString> response = this.Https_ReadResponse();
                int nStatus = GetStatusCode(response[0].ToByteArray());
                string statusText = response[0].ToString();
                if (nStatus == 200)
                {
                    return;
                }
                // A 200 here already ends the exchange, while a non-4xx status ends it with an
                // error.
                if (nStatus < 400 || nStatus >= 500)
                {
                    throw new ProxyServerException(nStatus, statusText);
                }
                ByteString authVal = this.Https_GetWwwAuthValue(response);
                if (ByteString.IsNullOrEmpty(authVal))
                {
                    throw new ProxyServerException(nStatus, statusText);
                }
                // The challenge is base64-decoded before being fed to the authenticator, and its
                // output is base64-encoded again for the header.
                byte[] type3Bytes = ntlmImp.GetNextToken(Base64Codec.Decode(authVal.ToByteArray(), 0, authVal.Length));
                proxyAuth = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Codec.Encode(type3Bytes, 0, type3Bytes.Length, false, 76).ToString());
                request = this.GetHttpOrHttpsProxyConnectRequest(server, proxyAuth);
                myCon.SendRawData(request, 0, request.Length);
                response = this.Https_ReadResponse();
                nStatus = GetStatusCode(response[0].ToByteArray());
                statusText = response[0].ToString();
                if (nStatus != 200)
                {
                    throw new ProxyServerException(nStatus, statusText);
                }
            }
            finally
            {
                if (ntlmImp != null)
                {
                    ntlmImp.Close();
                }
            }
        }

        /// <summary>
        /// Collects every Proxy-Authenticate value. Returns an empty string when there are none, so
        /// the NTLM check then fails.
        /// </summary>
        private static string Https_GetWwwAuthValues(IEnumerable<ByteString> items)
        {
            string text = "";
            ByteString wwwAuthKey1 = new ByteString("Proxy-Authenticate:", Encoding.UTF8);
            IEnumerator<ByteString> enumerator = items.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    ByteString line = enumerator.Current;
                    if (ByteString.CompareRange(line, 0, wwwAuthKey1, 0, wwwAuthKey1.Length, true) == 0)
                    {
                        text += line.Substring(wwwAuthKey1.Length).Trim().ToString().ToUpper();
                        text += " ";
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
            return text;
        }

        /// <summary>
        /// Reads the second whitespace-separated field, where space is 32 and tab is 9. For
        /// example, "HTTP/1.1 407 Proxy Authentication Required" yields 407. A line with no
        /// whitespace, or a field that is not a number, yields 500, which callers treat as a
        /// non-4xx failure.
        /// </summary>
        private static int GetStatusCode(byte[] text)
        {
            int nStatus = 500;
            ByteString tmpText = (ByteString)text;
            int pos = tmpText.IndexOfAny(new byte[]
            {
                32,
                9
            });
            if (pos != -1)
            {
                tmpText = tmpText.Substring(pos + 1).Trim();
                pos = tmpText.IndexOfAny(new byte[]
                {
                    32,
                    9
                });
                if (!EasyParser.TryParseInt32((pos != -1) ? tmpText.Substring(0, pos).ToString() : tmpText.ToString(), out nStatus))
                {
                    nStatus = 500;
                }
            }
            return nStatus;
        }

        /// <summary>
        /// Reads header lines up to the first blank line, remembering Content-Length; an unparsable
        /// value counts as 0. It then reads and discards that many body bytes in chunks of at most
        /// 4096, so the next request's reply starts at its status line. For example, a length of
        /// 5000 is drained as 4096 then 904, less if a read returns fewer bytes.
        /// </summary>
        private List<ByteString> Https_ReadResponse()
        {
            List<ByteString> items = new List<ByteString>();
            int content_length = 0;
            ByteString content_lengthKey = new ByteString("Content-Length:", Encoding.UTF8);
            for (; ; )
            {
                ByteString item = myCon.ReadLine();
                if (ByteString.IsBlank(item))
                {
                    break;
                }
                if (ByteString.CompareRange(item, 0, content_lengthKey, 0, content_lengthKey.Length, true) == 0 && !EasyParser.TryParseInt32(item.Substring(content_lengthKey.Length).Trim().ToString(), out content_length))
                {
                    content_length = 0;
                }
                items.Add(item);
            }
            myCon.DiscardLine();
            for (int nBytesBody = content_length; nBytesBody > 0; nBytesBody -= myCon.ReadRawData(new byte[4097], 0, (4096 > nBytesBody) ? nBytesBody : 4096))
            {
            }
            return items;
        }
    }
}
