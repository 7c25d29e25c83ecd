/*
 * Opens a TCP connection for an SmtpClient to an SmtpServer, either directly or through a SOCKS4,
 * SOCKS5 or HTTP proxy, and hands the resulting zbbyqmol to the caller. The static zgxivbtt and
 * zgxivbtu each create a short-lived instance, run ConnectServer or ConnectServers, detach the
 * finished connection and release whatever is left over. Control flows from server to host name to
 * resolved address; servers and addresses are tried in order, a failure is swallowed unless it
 * comes from the last candidate, and SmtpTerminatedException is rethrown at once. Each address
 * attempt creates a fresh socket only after releasing the previous connection, and proxy
 * handshakes then exchange bytes through the zbbyqmol built on that socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EASendMail
{
    internal partial class zbbyqmom
    {
        /// <summary>
        /// Source of connection settings (IPv6Policy, BindEndPoint, BindEndPoint6), the target of
        /// progress reports through zsvdpfju, and the holder of CurrentSmtpServer.
        /// </summary>
        private SmtpClient _client;
        /// <summary>
        /// Owned by this instance until DetachConnection clears it; anything still here is disposed
        /// by Release.
        /// </summary>
        private zbbyqmol _connection;
        /// <summary>
        /// Non-null only between CreateSocket and the point where ConnectAddress hands the socket
        /// to a new connection.
        /// </summary>
        private Socket _socket;
        /// <summary>
        /// Passed to zbbyqmol.zbpuunim for every connection built; ConnectServer replaces it before
        /// any socket is created.
        /// </summary>
        private SmtpServer _server = (SmtpServer)"";

        /// <summary>
        /// Private, so instances exist only inside the static entry points, which always release
        /// them.
        /// </summary>
        private zbbyqmom(SmtpClient client)
        {
            this._client = client;
        }

        /// <summary>
        /// Disposes any connection first, then shuts down and closes a bare socket; called both
        /// before each new socket and after each connect attempt.
        /// </summary>
        private void Release()
        {
            if (this._connection != null)
            {
                this._connection.Dispose();
                this._connection = null;
            }
            if (this._socket != null)
            {
                try
                {
                    // Shutdown can throw, for example on a socket whose connect never finished;
                    // the error is dropped so Close still runs in the finally block.
                    this._socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                finally
                {
                    this._socket.Close();
                    this._socket = null;
                }
            }
        }

        /// <summary>
        /// On success the returned connection survives the Release call because DetachConnection
        /// has already cleared the field; on failure Release disposes any partial connection and
        /// the exception propagates.
        /// </summary>
        public static zbbyqmol zgxivbtt(SmtpClient client, SmtpServer server)
        {
            zbbyqmom connector = new zbbyqmom(client);
            zbbyqmol connection;
            try
            {
                connector.ConnectServer(server);
                connection = connector.DetachConnection();
            }
            finally
            {
                connector.Release();
            }
            return connection;
        }

        /// <summary>
        /// Same lifecycle as zgxivbtt, but with fallback across the servers in array order.
        /// </summary>
        public static zbbyqmol zgxivbtu(SmtpClient client, SmtpServer[] servers)
        {
            zbbyqmom connector = new zbbyqmom(client);
            zbbyqmol connection;
            try
            {
                connector.ConnectServers(servers);
                connection = connector.DetachConnection();
            }
            finally
            {
                connector.Release();
            }
            return connection;
        }

        /// <summary>
        /// If no attempt produced a connection, for example because ConnectServers got an empty
        /// array and its loop never ran, a SocketException is thrown here instead of returning
        /// null.
        /// </summary>
        private zbbyqmol DetachConnection()
        {
            if (this._connection == null)
            {
                throw new SocketException(10057);
            }
            zbbyqmol connection = this._connection;
            this._connection = null;
            return connection;
        }

        private void ConnectHosts(string[] hosts, int port)
        {
            if (hosts == null || hosts.Length == 0)
            {
                throw new SocketException(11001);
            }
            for (int index = 0; index < hosts.Length; ++index)
            {
                try
                {
                    this.ConnectHost(hosts[index], port);
                    break;
                }
                catch (Exception ex)
                {
                    if (ex is SmtpTerminatedException || index == hosts.Length - 1)
                        throw;
                }
            }
        }

        /// <summary>
        /// An address literal recognised by zbbyqmnl.zfyhwhdk is connected to directly, skipping
        /// DNS and the IPv6 policy; any other name is resolved and its addresses are tried in
        /// policy order.
        /// </summary>
        private void ConnectHost(string host, int port)
        {
            IPAddress ipAddress;
            if (zbbyqmnl.zfyhwhdk(host, out ipAddress))
            {
                this.ConnectAddress(ipAddress, port);
            }
            else
            {
                // Dns.GetHostEntry throws its own SocketException when the name cannot be
                // resolved; the empty-list check covers a resolution that returns no addresses.
                IPAddress[] addressList = Dns.GetHostEntry(host).AddressList;
                if (addressList == null || addressList.Length == 0)
                    throw new SocketException(11001);
                IPAddress[] sortedAddresses = SortAddresses(addressList, _client.IPv6Policy);
                ConnectAddresses(sortedAddresses, port);
            }
        }

        /// <summary>
        /// Keeps the relative order within each family. Example: for [v4a, v6b, v4c], Default
        /// returns the array unchanged, IPv6_Disable returns [v4a, v4c], and any other policy value
        /// returns [v6b, v4a, v4c].
        /// </summary>
        private static IPAddress[] SortAddresses(IPAddress[] addresses, IPv6PolicyOptions policy)
        {
            if (policy == IPv6PolicyOptions.Default)
            {
                return addresses;
            }
            List<IPAddress> iPAddressList = new List<IPAddress>();

            // Filters out IPv6 only; addresses of families other than InterNetwork and
            // InterNetworkV6 are kept.
            if (policy == IPv6PolicyOptions.IPv6_Disable)
            {
                for (int i = 0; i < addresses.Length; i++)
                {
                    IPAddress address = addresses[i];
                    if (address.AddressFamily != AddressFamily.InterNetworkV6)
                    {
                        iPAddressList.Add(address);
                    }
                }

                return iPAddressList.ToArray();
            }

            // add IPv6 at first queue.
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress address = addresses[i];
                if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    iPAddressList.Add(address);
                }
            }

            // add IPv4
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress address = addresses[i];
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    iPAddressList.Add(address);
                }
            }

            // add addresses of other families.
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress address = addresses[i];
                if (address.AddressFamily == AddressFamily.InterNetwork || address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    continue;
                }

                iPAddressList.Add(address);
            }

            return iPAddressList.ToArray();
        }

        /// <summary>
        /// Stops at the first address that connects; a failure on any earlier address is reported
        /// with its message and the next address is tried, while the last address's failure is
        /// rethrown.
        /// </summary>
        private void ConnectAddresses(IPAddress[] addresses, int port)
        {
            if (addresses == null || addresses.Length == 0)
            {
                throw new SocketException(11001);
            }
            for (int index = 0; index < addresses.Length; ++index)
            {
                try
                {
                    this.ConnectAddress(addresses[index], port);
                    // Reached only after ConnectAddress returned without throwing, so the report
                    // marks a successful connect.
                    this._client.zsvdpfju.zpovmaru(bbyqmos.zjpcvcwr(28633));
                    break;
                }
                catch (Exception ex)
                {
                    if (ex is SmtpTerminatedException || index == addresses.Length - 1)
                        throw;
                    this._client.zsvdpfju.zpovmarv(ex.Message);
                }
            }
        }

        /// <summary>
        /// Replaces any earlier socket or connection (through CreateSocket) and leaves a new
        /// zbbyqmol in _connection on success.
        /// </summary>
        private void ConnectAddress(IPAddress address, int port)
        {
            this.CreateSocket(address);
            IPEndPoint ipEndPoint = new IPEndPoint(address, port);
            IAsyncResult asyncResult = this._socket.BeginConnect(ipEndPoint, null, null);
            // Polls the pending connect every 100 ms instead of blocking, calling _client.zjdwwaed
            // between polls while the connect is outstanding.
            while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
            {
                this._client.zjdwwaed();
            }
            // EndConnect rethrows a connect failure here, before any connection object is built.
            this._socket.EndConnect(asyncResult);
            this._connection = zbbyqmol.zbpuunim(this._client, this._socket, this._server);
            // The socket now belongs to the connection; clearing the field keeps Release from
            // shutting down and closing it underneath the connection.
            this._socket = null;
        }

        /// <summary>
        /// Binds to a local endpoint only when one of the configured endpoints matches the target's
        /// address family; otherwise the socket is left unbound.
        /// </summary>
        private void CreateSocket(IPAddress address)
        {
            // Disposes any connection left from a previous attempt, including a proxy connection
            // that is being reopened.
            this.Release();
            this._socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // BindEndPoint is checked first, so when both endpoints share the target's family only
            // BindEndPoint is used.
            if (_client.BindEndPoint != null)
            {
                if (address.AddressFamily == _client.BindEndPoint.AddressFamily)
                {
                    _socket.Bind(_client.BindEndPoint);
                    return;
                }
            }

            if (_client.BindEndPoint6 != null)
            {
                if (address.AddressFamily == _client.BindEndPoint6.AddressFamily)
                {
                    _socket.Bind(_client.BindEndPoint6);
                }
            }
        }

        /// <summary>
        /// Tries servers in array order and stops at the first one that connects; an empty array
        /// leaves no connection, which DetachConnection then reports.
        /// </summary>
        private void ConnectServers(SmtpServer[] servers)
        {
            for (int index = 0; index < servers.Length; ++index)
            {
                try
                {
                    this.ConnectServer(servers[index]);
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
        /// Records the server before connecting, so the connection built in ConnectAddress receives
        /// it and CurrentSmtpServer reflects the server being tried even if the attempt fails.
        /// </summary>
        private void ConnectServer(SmtpServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException(bbyqmos.zjpcvcwr(28453));
            }
            this._client.zsvdpfju.zpovmarx(server.ToConversationString());
            this._server = server;
            this._client.CurrentSmtpServer = this._server;

            // A non-empty SocksProxyServer routes the attempt through a proxy, whichever
            // ProxyProtocol is set; otherwise the SMTP host is connected to directly.
            if (!string.IsNullOrEmpty(server.SocksProxyServer))
            {
                this._client.zsvdpfju.zpovmaru(string.Format(bbyqmos.zjpcvcwr(28420), server.SocksProxyServer, server.SocksProxyPort));
                this.ConnectViaProxy(server);
            }
            else
            {
                this._client.zsvdpfju.zpovmaru(string.Format(bbyqmos.zjpcvcwr(28519), server.Server, server.Port));
                this.ConnectHost(server.Server, server.Port);
            }
        }

        /// <summary>
        /// Any ProxyProtocol value other than Socks4 or Socks5 falls through to the HTTP proxy
        /// path.
        /// </summary>
        private void ConnectViaProxy(SmtpServer server)
        {
            if (server.ProxyProtocol == SocksProxyProtocol.Socks4)
            {
                this.ConnectSocks4(server);
            }
            else if (server.ProxyProtocol == SocksProxyProtocol.Socks5)
            {
                this.ConnectSocks5(server);
            }
            else
            {
                this.ConnectHttpProxy(server);
            }
        }

        /// <summary>
        /// SOCKS4 carries only an IPv4 target, so the SMTP host is either an IPv4 literal or is
        /// resolved locally and its first IPv4 address that succeeds is used.
        /// </summary>
        private void ConnectSocks4(SmtpServer server)
        {
            IPAddress ipAddress;
            if (zbbyqmnl.zfyhwhdk(server.Server, out ipAddress))
            {
                // An IPv6 literal is rejected before any connection to the proxy is made.
                if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
                    throw new Exception(bbyqmos.zjpcvcwr(28195));
                this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
                this.SendSocks4Request(ipAddress, server.Port, server.SocksProxyUser);
            }
            else
            {
                // Each IPv4 entry gets its own proxy connection; a failure moves on to the next
                // entry, and ConnectHost releases the earlier connection first.
                IPHostEntry hostEntry = Dns.GetHostEntry(server.Server);
                int connected = 0;
                for (int index = 0; index < hostEntry.AddressList.Length; ++index)
                {
                    try
                    {
                        // Non-IPv4 entries are skipped without counting as failures, so a list
                        // with no IPv4 address ends the loop with connected still 0.
                        if (hostEntry.AddressList[index].AddressFamily == AddressFamily.InterNetwork)
                        {
                            this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
                            this.SendSocks4Request(hostEntry.AddressList[index], server.Port, server.SocksProxyUser);
                            ++connected;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is SmtpTerminatedException || index == hostEntry.AddressList.Length - 1)
                            throw;
                    }
                }
                // Thrown when no IPv4 address was found, including the case where the last entry
                // is IPv6 and no exception was raised inside the loop.
                if (connected == 0)
                    throw new Exception(bbyqmos.zjpcvcwr(28195));
            }
        }

        /// <summary>
        /// Only byte 1 is examined; in SOCKS4, 90 grants the request, while 91, 92, 93 and any
        /// other value each raise a ProxyServerException carrying that byte.
        /// </summary>
        private void CheckSocks4Reply(byte[] reply)
        {
            switch (reply[1])
            {
                case 90:
                    break;

                case 91:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(26987));

                case 92:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(26774));

                case 93:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(26840));

                default:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(27160));
            }
        }

        /// <summary>
        /// The request from zgxivbug goes out through zbpuunin, and the fixed 8-byte SOCKS4 reply
        /// is filled by zbpuunje before its status byte is checked.
        /// </summary>
        private void SendSocks4Request(IPAddress address, int port, string user)
        {
            byte[] request = zgxivbug(address, port, user);
            this._connection.zbpuunin(request, 0, request.Length);
            byte[] reply = new byte[8];
            this._connection.zbpuunje(reply, 0, reply.Length, true);
            this.CheckSocks4Reply(reply);
        }

        /// <summary>
        /// Runs the SOCKS5 sequence on one proxy connection: method greeting, optional
        /// username/password subnegotiation, connect request, then draining the bound address so
        /// that only the SMTP stream remains.
        /// </summary>
        private void ConnectSocks5(SmtpServer server)
        {
            this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
            byte[] request = zgxivbuo(server.SocksProxyUser.Length > 0 && server.SocksProxyUser.Length > 0);
            byte[] reply = new byte[2];
            this._connection.zbpuunin(request, 0, request.Length);
            this._connection.zbpuunje(reply, 0, reply.Length, true);
            // In SOCKS5, 0xFF in the method reply means the proxy accepted none of the offered
            // methods.
            if (reply[1] != byte.MaxValue)
            {
                // Method 2 asks for username/password; any other accepted method goes straight to
                // the connect request with no authentication step.
                if (reply[1] == 2)
                {
                    if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
                        throw new ProxyServerException((byte)2, bbyqmos.zjpcvcwr(5545));
                    byte[] authRequest = zgxivbun(server);
                    this._connection.zbpuunin(authRequest, 0, authRequest.Length);
                    reply = new byte[2];
                    this._connection.zbpuunje(reply, 0, reply.Length, true);
                    // The subnegotiation reply's status byte must be 0; any other value rejects
                    // the credentials.
                    if (reply[1] != 0)
                        throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(5601));
                }
                // The request from zgxivbum is followed by a 5-byte read, which covers the header
                // plus the first byte of the bound address, enough to learn the address length.
                byte[] connectRequest = zgxivbum(server);
                this._connection.zbpuunin(connectRequest, 0, connectRequest.Length);
                byte[] connectReply = new byte[5];
                this._connection.zbpuunje(connectReply, 0, connectReply.Length, true);
                this.CheckSocks5Reply(connectReply);
                // Reads the rest of the bound address and port so they are not mistaken for the
                // SMTP server's greeting.
                byte[] remainder = new byte[this.GetSocks5RemainderLength(connectReply)];
                this._connection.zbpuunje(remainder, 0, remainder.Length, true);
            }
            else
                throw new ProxyServerException(byte.MaxValue, bbyqmos.zjpcvcwr(27232));
        }

        /// <summary>
        /// Byte 3 is the SOCKS5 address type and 5 bytes have been read already. IPv4 (1): 3 more
        /// address bytes plus 2 port bytes = 5. IPv6 (4): 15 plus 2 = 17. Anything else is treated
        /// as a domain name whose length is byte 4, so a length of 11 gives 13.
        /// </summary>
        private int GetSocks5RemainderLength(byte[] reply)
        {
            if (reply[3] == 1)
                return 5;
            if (reply[3] == 4)
                return 17;
            return reply[4] + 2;
        }

        /// <summary>
        /// Byte 1 is the SOCKS5 reply code: 0 succeeds, and 1 through 8 and any other value each
        /// raise a ProxyServerException carrying that code.
        /// </summary>
        private void CheckSocks5Reply(byte[] reply)
        {
            switch (reply[1])
            {
                case 0:
                    break;

                case 1:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(5391));

                case 2:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(5487));

                case 3:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(5309));

                case 4:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(5254));

                case 5:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(5364));

                case 6:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(5344));

                case 7:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(5331));

                case 8:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(5139));

                default:
                    throw new ProxyServerException(reply[1], bbyqmos.zjpcvcwr(5239));
            }
        }

        /// <summary>
        /// Formats the target host and port into the request twice, inserts the authorization text
        /// only when it is non-empty, and ends with a final fixed piece; the result is encoded as
        /// ASCII.
        /// </summary>
        private byte[] BuildConnectRequest(SmtpServer server, string authorization = null)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(string.Format(bbyqmos.zjpcvcwr(4353), server.Server, server.Port));
            stringBuilder.Append(bbyqmos.zjpcvcwr(4423));
            stringBuilder.Append(string.Format(bbyqmos.zjpcvcwr(4518), server.Server, server.Port));
            stringBuilder.Append(bbyqmos.zjpcvcwr(4590));
            stringBuilder.Append(bbyqmos.zjpcvcwr(4454));
            if (!string.IsNullOrEmpty(authorization))
                stringBuilder.Append(authorization);
            stringBuilder.Append(bbyqmos.zjpcvcwr(4259));
            return Encoding.ASCII.GetBytes(stringBuilder.ToString());
        }

        /// <summary>
        /// Sends one request with optional Basic credentials; on a 4xx status with credentials set,
        /// it moves to the challenge-response exchange in AuthenticateNtlm when the proxy
        /// advertises the matching scheme.
        /// </summary>
        private void ConnectHttpProxy(SmtpServer server)
        {
            this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
            // GetBasicAuthorization returns null without credentials, and BuildConnectRequest then
            // leaves out the authorization text.
            byte[] request = this.BuildConnectRequest(server, this.GetBasicAuthorization(server));
            this._connection.zbpuunin(request, 0, request.Length);
            List<zbbyqmmt> response = this.ReadResponseHeaders();
            string message = response[0].ToString();
            int code = ParseStatusCode(response[0].zwdjcgic());
            if (code == 200)
                return;
            // Only 4xx statuses can be retried with authentication; for example 502 or 301 fail
            // immediately with the proxy's status line as the message.
            if (code < 400 || code >= 500)
                throw new ProxyServerException(code, message);
            // With no username or password there is nothing to authenticate with, so the 4xx
            // status is final.
            if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
                throw new ProxyServerException(code, message);
            string schemes = GetAuthenticateSchemes(response);
            // GetAuthenticateSchemes upper-cases the header values, so this search runs against
            // upper-case text.
            if (schemes.IndexOf(bbyqmos.zjpcvcwr(4324)) != -1)
            {
                // When the proxy signals that it will close the connection, a fresh one is opened
                // first; ConnectHost disposes the old connection before connecting.
                bool closing = this.IsConnectionClosing(response);
                if (closing)
                    this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
                this.AuthenticateNtlm(server);
            }
            else
            {
                throw new ProxyServerException(code, message + bbyqmos.zjpcvcwr(4334));
            }
        }

        /// <summary>
        /// Returns true on the first line that starts with either header prefix and whose trimmed
        /// value equals the zjpcvcwr(7715) string under the comparison zwdjcghw performs; any other
        /// header keeps the scan going.
        /// </summary>
        private bool IsConnectionClosing(IEnumerable<zbbyqmmt> lines)
        {
            zbbyqmmt proxyConnectionHeader = new zbbyqmmt(bbyqmos.zjpcvcwr(4197), Encoding.UTF8);
            zbbyqmmt connectionHeader = new zbbyqmmt(bbyqmos.zjpcvcwr(5033), Encoding.UTF8);
            IEnumerator<zbbyqmmt> enumerator = lines.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    zbbyqmmt line = enumerator.Current;
                    if (zbbyqmmt.zwdjcghy(line, 0, proxyConnectionHeader, 0, proxyConnectionHeader.zgrbwhyf, true) == 0)
                    {
                        if (zbbyqmmt.zwdjcghw(line.zwdjcgia(proxyConnectionHeader.zgrbwhyf).zwdjcggw(), (zbbyqmmt)bbyqmos.zjpcvcwr(7715), true) == 0)
                            return true;
                    }
                    else if (zbbyqmmt.zwdjcghy(line, 0, connectionHeader, 0, connectionHeader.zgrbwhyf, true) == 0)
                    {
                        if (zbbyqmmt.zwdjcghw(line.zwdjcgia(connectionHeader.zgrbwhyf).zwdjcggw(), (zbbyqmmt)bbyqmos.zjpcvcwr(7715), true) == 0)
                            return true;
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                    enumerator.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Returns null unless both user and password are non-empty; otherwise the ASCII bytes of
        /// user, byte 58 (a colon) and password are encoded with zbbyqmnq.zfbksbst and formatted
        /// into the header text.
        /// </summary>
        private string GetBasicAuthorization(SmtpServer server)
        {
            if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
                return null;
            byte[] bytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
            byte[] buffer = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
            byte[] byteArr = new byte[bytes.Length + 1 + buffer.Length];
            Buffer.BlockCopy(bytes, 0, byteArr, 0, bytes.Length);
            // Example: user "u" and password "p" produce the three bytes 'u', ':', 'p'.
            // Encoding.ASCII replaces characters outside ASCII with '?'.
            byteArr[bytes.Length] = 58;
            Buffer.BlockCopy(buffer, 0, byteArr, bytes.Length + 1, buffer.Length);
            return string.Format(bbyqmos.zjpcvcwr(6562), zbbyqmnq.zfbksbst(byteArr, 0, byteArr.Length, false, 76).ToString());
        }

        private void ConnectHttpBasic(SmtpServer server)
        {
            string authorization = GetBasicAuthorization(server);

            byte[] request = this.BuildConnectRequest(server, authorization);
            this._connection.zbpuunin(request, 0, request.Length);
            var response = this.ReadResponseHeaders();
            string message = response[0].ToString();
            int code = ParseStatusCode(response[0].zwdjcgic());
            if (code == 200)
                return;
            throw new ProxyServerException(code, message);
        }

        /// <summary>
        /// Returns the value of the first line matching the header prefix, or zbbyqmmt.zvxwtild
        /// when no line matches.
        /// </summary>
        private zbbyqmmt FindChallenge(IEnumerable<zbbyqmmt> lines)
        {
            zbbyqmmt authenticateHeader = new zbbyqmmt(bbyqmos.zjpcvcwr(6299), Encoding.UTF8);
            IEnumerator<zbbyqmmt> enumerator = lines.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    zbbyqmmt current = enumerator.Current;
                    if (zbbyqmmt.zwdjcghy(current, 0, authenticateHeader, 0, authenticateHeader.zgrbwhyf, true) == 0)
                    {
                        zbbyqmmt value = current.zwdjcgia(authenticateHeader.zgrbwhyf).zwdjcggw();
                        // Drops everything up to and including the first space, so "Scheme token"
                        // yields "token"; a value without a space is returned whole.
                        int index = value.zwdjcghp((byte)32);
                        if (index != -1)
                            value = value.zwdjcgia(index + 1);
                        zbbyqmmt challenge = value;
                        return challenge;
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                    enumerator.Dispose();
            }
            return zbbyqmmt.zvxwtild;
        }

        /// <summary>
        /// Runs a two-round exchange on the current connection: an initial token from
        /// zxiqcvgs(null), then a second token computed from the proxy's challenge, each sent in a
        /// new request.
        /// </summary>
        private void AuthenticateNtlm(SmtpServer server)
        {
            zbbyqmnc ntlm = new zbbyqmnc();
            try
            {
                ntlm.zxiqcvgp(bbyqmos.zjpcvcwr(6181), server.SocksProxyUser, server.SocksProxyPassword);
                // The first token needs no server input; it is encoded with zbbyqmnq.zfbksbst and
                // formatted into the authorization text.
                byte[] token = ntlm.zxiqcvgs(null);
                string authorization = string.Format(bbyqmos.zjpcvcwr(6263), zbbyqmnq.zfbksbst(token, 0, token.Length, false, 76).ToString());
                byte[] request = this.BuildConnectRequest(server, authorization);
                this._connection.zbpuunin(request, 0, request.Length);
                List<zbbyqmmt> response = this.ReadResponseHeaders();
                string message = response[0].ToString();
                int code = ParseStatusCode(response[0].zwdjcgic());
                if (code == 200)
                    return;
                // A 200 here means the proxy accepted the first round; anything outside 4xx is
                // final.
                if (code < 400 || code >= 500)
                    throw new ProxyServerException(code, message);
                // A 4xx reply must carry a challenge; without one the exchange cannot continue.
                zbbyqmmt challenge = FindChallenge(response);
                if (zbbyqmmt.zwdjcggz(challenge))
                    throw new ProxyServerException(code, message);
                // The challenge text is decoded with zbbyqmnq.zfbksbtd before zxiqcvgs uses it to
                // compute the reply token.
                token = ntlm.zxiqcvgs(zbbyqmnq.zfbksbtd(challenge.zwdjcgic(), 0, challenge.zgrbwhyf));
                authorization = string.Format(bbyqmos.zjpcvcwr(6263), zbbyqmnq.zfbksbst(token, 0, token.Length, false, 76).ToString());
                request = this.BuildConnectRequest(server, authorization);
                this._connection.zbpuunin(request, 0, request.Length);
                response = this.ReadResponseHeaders();
                message = response[0].ToString();
                code = ParseStatusCode(response[0].zwdjcgic());
                if (code != 200)
                    throw new ProxyServerException(code, message);
            }
            finally
            {
                // zxiqcvgt runs whether the exchange succeeds or throws.
                if (ntlm != null)
                    ntlm.zxiqcvgt();
            }
        }

        /// <summary>
        /// Concatenates the upper-cased value of every matching header, each followed by a
        /// separator, so all offered schemes can be searched as one string.
        /// </summary>
        private static string GetAuthenticateSchemes(IEnumerable<zbbyqmmt> lines)
        {
            string schemes = "";
            zbbyqmmt authenticateHeader = new zbbyqmmt(bbyqmos.zjpcvcwr(7009), Encoding.UTF8);
            IEnumerator<zbbyqmmt> enumerator = lines.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    zbbyqmmt line = enumerator.Current;
                    if (zbbyqmmt.zwdjcghy(line, 0, authenticateHeader, 0, authenticateHeader.zgrbwhyf, true) == 0)
                    {
                        zbbyqmmt value = line.zwdjcgia(authenticateHeader.zgrbwhyf).zwdjcggw();
                        schemes += value.ToString().ToUpper();
                        schemes += bbyqmos.zjpcvcwr(6820);
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                    enumerator.Dispose();
            }
            return schemes;
        }

        /// <summary>
        /// Takes the token between the first and second space or tab. Example: a status line with
        /// 407 after the version gives 407; a line with no space or tab, or a token that does not
        /// parse, gives 500.
        /// </summary>
        private static int ParseStatusCode(byte[] line)
        {
            int code = 500;
            zbbyqmmt text = (zbbyqmmt)line;
            int index = text.zwdjcghg(new byte[2] { 32, 9 });
            if (index == -1)
                return code;
            text = text.zwdjcgia(index + 1).zwdjcggw();
            int end = text.zwdjcghg(new byte[2] { 32, 9 });
            if (!zbbyqmnl.zfyhwhdl(end != -1 ? text.zwdjcgib(0, end).ToString() : text.ToString(), out code))
                code = 500;
            return code;
        }

        /// <summary>
        /// Collects header lines up to the terminating line, which is not added, so index 0 is the
        /// status line. It then reads and discards any body whose length was given, leaving the
        /// connection positioned after the response.
        /// </summary>
        private List<zbbyqmmt> ReadResponseHeaders()
        {
            List<zbbyqmmt> lines = new List<zbbyqmmt>();
            int contentLength = 0;
            zbbyqmmt contentLengthHeader = new zbbyqmmt(bbyqmos.zjpcvcwr(6818), Encoding.UTF8);
            while (true)
            {
                zbbyqmmt line = _connection.zbpuunjc();
                if (zbbyqmmt.zwdjcgha(line))
                    break;
                // When a line matches the length header, its value is parsed; if parsing fails the
                // length resets to 0, so no body is skipped.
                if (zbbyqmmt.zwdjcghy(line, 0, contentLengthHeader, 0, contentLengthHeader.zgrbwhyf, true) == 0 && !zbbyqmnl.zfyhwhdl(line.zwdjcgia(contentLengthHeader.zgrbwhyf).zwdjcggw().ToString(), out contentLength))
                    contentLength = 0;
                lines.Add(line);
            }
            // zbpuunjd is called once, after the header loop and before any body bytes are read.
            _connection.zbpuunjd();
            int remaining = contentLength;
            // Discards the body in chunks of at most 4096 bytes. Example: a length of 10000 reads
            // 4096, 4096 and 1808 if each read returns the full request.
            while (remaining > 0)
            {
                byte[] buffer = new byte[4097];
                int read = _connection.zbpuuniw(buffer, 0, 4096 > remaining ? remaining : 4096);
                remaining -= read;
            }
            return lines;
        }
    }
}
