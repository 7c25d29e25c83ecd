/*
 * Opens a TCP connection to an SMTP server and returns it as an SmtpConnection, either directly or
 * through a SOCKS4, SOCKS5 or HTTP proxy. CreateConnection builds a private instance, runs one of
 * the Connect overloads, takes the session out with GetConnection, and always calls Cleanup
 * afterwards to dispose whatever was not handed out. The Connect overloads run in a chain: server
 * list, then one server, then proxy or host name, then DNS result list, then one IP address. At
 * each list level a failure moves on to the next candidate, unless it is an
 * SmtpTerminatedException or the last candidate. When a socket connects it is wrapped at once in
 * the shared session field, and every proxy handshake reads and writes through that session before
 * it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace EASendMail
{
	internal class SocksProxyConnection 
	{
		/// <summary>
		/// Provides the IPv6 policy, local bind end points, logging and the dummy event pump;
		/// Connect(SmtpServer) also sets its CurrentSmtpServer.
		/// </summary>
		SmtpClient client;		
		/// <summary>
		/// Set by Connect(IPAddress, int) once a socket connects. GetConnection nulls it to pass
		/// ownership to the caller, so Cleanup disposes it only when the connection is not handed
		/// out.
		/// </summary>
		SmtpConnection session;

		/// <summary>
		/// Holds the socket only while it is being connected; after it is wrapped into session it
		/// is nulled, so Cleanup closes it only when it was never wrapped.
		/// </summary>
		Socket sSocket;
		/// <summary>
		/// Passed to SmtpConnection.CreateConnection; Connect(SmtpServer) overwrites it before any
		/// socket is opened.
		/// </summary>
		SmtpServer serverInfo = (SmtpServer)"";
		/// <summary>
		/// Private, so instances come only from the static CreateConnection methods, which also
		/// handle cleanup.
		/// </summary>
		private SocksProxyConnection(SmtpClient oClient)
		{
			client = oClient;
		}
		/// <summary>
		/// Clean resource
		/// </summary>
		void Cleanup()
		{	
			// Disposes the session first, then closes any bare socket. CreateSocket calls this
			// before every attempt, so resources from a failed attempt are released before the
			// next one starts.
			if (session != null)
			{
				session.Dispose();
				session = null;
			}

			if (sSocket != null)
			{
				try
				{
				// Shutdown can throw on a socket that never connected; the empty catch lets the
				// finally block still close it and clear the field.
				sSocket.Shutdown(SocketShutdown.Both);
				}
				catch
				{
				}
				finally
				{
					sSocket.Close();
					sSocket = null;
				}
			}
		}

		/// <summary>
		/// Create a new SMTP connection for specific SMTP server
		/// Create a new connection for single SMTP server
		/// </summary>
		/// <param name="oSmtpServer">SMTP server</param>
		public static SmtpConnection CreateConnection(SmtpClient oClient, SmtpServer oSmtpServer)		
		{
			// Each call gets a new instance, so no session or socket state carries over between
			// calls.
			SocksProxyConnection oConnection = new SocksProxyConnection(oClient);

			// The finally block runs after GetConnection has nulled session, so a successful
			// connection is not disposed; after a failure it releases the partial session or
			// socket and the exception still propagates.
			try
			{
				oConnection.Connect(oSmtpServer);

				return oConnection.GetConnection();
			}
			finally
			{
				// clean resource
				oConnection.Cleanup();
			}
		}
		/// <summary>
		/// Create a new SMTP connection for SMTP server array
		/// </summary>
		public static SmtpConnection CreateConnection(SmtpClient oClient, SmtpServer[] oSmtpServerArray)
		{
			// Same lifecycle as the single-server overload, but Connect fails over across the
			// array.
			SocksProxyConnection oConnection = new SocksProxyConnection(oClient);

			try
			{
				oConnection.Connect(oSmtpServerArray);

				return oConnection.GetConnection();
			}
			finally
			{
				// clean resource
				oConnection.Cleanup();
			}
		}
		/// <summary>
		/// Get SMTP connection
		/// </summary>
		SmtpConnection GetConnection()
		{
			// Reached without a session only when Connect returned without connecting, e.g. with
			// an empty server array.
			if (session == null)
			{
                throw new System.Net.Sockets.SocketException((int)SocketError.NotConnected);
			}

			SmtpConnection result = session;
			// Clearing the field passes ownership to the caller, so the Cleanup that follows in
			// CreateConnection leaves this connection open.
			session = null;

			return result;
		}
	
		/// <summary>
		/// Connect all IP address from IP array until connected to server
		/// </summary>
		void Connect(string[] Ips, int port)
		{
			// A null or empty list is reported as HostNotFound before any attempt.
			if (Ips == null || Ips.Length == 0)
				throw new SocketException((int)SocketError.HostNotFound);
			
			for (int i = 0; i < Ips.Length; i++)
			{
				try
				{
                    Connect(Ips[i], port);
					return;
				}
                catch (Exception e)
				{
					// SmtpTerminatedException stops the loop at once; any other failure is
					// swallowed unless it is the last entry. Example with three entries: if the
					// first two throw SocketException the third is tried, and if it also fails its
					// exception propagates.
					if ((e is SmtpTerminatedException) || i == Ips.Length -1)
					{						
						// terminate event, give up							
						throw;
					}					
				}
			}
		}
		/// <summary>
		/// Connect SMTP server with text Ip or domain name
		/// </summary>
		/// <param name="strIp">Server Ip or Domain name</param>
		/// <param name="port">Server port</param>
        private void Connect(string strIp, int port)
		{
			IPAddress inAddress;
			// A literal IP address skips DNS and is connected directly.
			if (ParseHelper.TryParseIPAddress(strIp, out inAddress) == true)
			{
				Connect(inAddress, port);
			}
			else
			{
				// Resolution blocks the calling thread, and a failed lookup throws instead of
				// returning an empty list.
				IPHostEntry entry = Dns.GetHostEntry(strIp);				
				IPAddress[] ips = entry.AddressList;

				if (ips == null || ips.Length == 0)
					throw new SocketException((int)SocketError.HostNotFound);

				// The policy may reorder or remove addresses; an empty result reaches
				// Connect(IPAddress[], int), which throws HostNotFound.
				ips = AdjustIpWithIpv6Options(ips, client.IPv6Policy);

				Connect(ips, port);
			}
		}
		/// <summary>
        /// Modify Array Elements' Order By Ipv6Policy
		/// </summary>
		/// <param name="ips">IP Address array</param>
        /// <param name="enable">IPv6 policy</param>
		private static IPAddress[] AdjustIpWithIpv6Options(IPAddress[] ips, IPv6PolicyOptions enable)
		{			
			// IPv6_Auto keeps the resolver's order unchanged.
			if (enable == IPv6PolicyOptions.IPv6_Auto)
				return ips;

			List<IPAddress> adjustIps = new List<IPAddress>();

			// Drops only IPv6 entries. If the host resolves only to IPv6 the result is empty and
			// no attempt is made.
			if (enable == IPv6PolicyOptions.IPv6_Disable)
			{
				for (int i = 0; i < ips.Length; i++)
				{
					IPAddress ip = ips[i];

					if (ip.AddressFamily != AddressFamily.InterNetworkV6)
						adjustIps.Add(ip);
				}

				return adjustIps.ToArray();
			}
			else // Enable ip v6
			{
				// ip v6 first
				for (int i = 0; i < ips.Length; i++)
				{
					IPAddress ip = ips[i];
					if (ip.AddressFamily == AddressFamily.InterNetworkV6)
						adjustIps.Add(ip);
				}

				// then ip v4
				for (int i = 0; i < ips.Length; i++)
				{
					IPAddress ip = ips[i];
					if (ip.AddressFamily == AddressFamily.InterNetwork)
						adjustIps.Add(ip);
				}

				// then other address families
				for (int i = 0; i < ips.Length; i++)
				{
					IPAddress ip = ips[i];
					if (ip.AddressFamily != AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetworkV6)
						adjustIps.Add(ip);
				}
			}

			return adjustIps.ToArray();
		}
		/// <summary>
		/// Connect all IP address from IP array until connected to server
		/// </summary>
		void Connect(IPAddress[] ips, int port)
		{
			if (ips == null || ips.Length == 0)
				throw new SocketException((int)SocketError.HostNotFound);
			
			// Same failover rule as the string-array overload, but each step is logged: a success,
			// and each failure that is followed by another attempt.
			for (int i = 0; i < ips.Length; i++)
			{
				try
				{
					Connect(ips[i], port);
                    this.client.LogManager.WriteLog(ConstStr.GetResString(27207));
					return;
				}
                catch(Exception e)
				{
					if ((e is SmtpTerminatedException) || i == ips.Length -1)
					{						
						// terminate event, give up							
						throw;
					}
                    // Only failures that are not rethrown are logged here; the last failure goes
                    // up to the caller instead.
                    this.client.LogManager.WriteErrorLog(e.Message);
					continue;
				}
			}
		}
		/// <summary>
		/// Connect SMTP server with specific IP
		/// </summary>
		/// <param name="inAddress">IP address</param>
		/// <param name="port">Specific port</param>		
		void Connect(IPAddress inAddress, int port)
		{
			// CreateSocket first calls Cleanup, so a socket or session left by an earlier attempt
			// is released before this one.
			CreateSocket(inAddress);

			IPEndPoint oRemoteEndPoint = new IPEndPoint(inAddress, port);

			IAsyncResult result = sSocket.BeginConnect(oRemoteEndPoint, null, null);
			// Polls the asynchronous connect every 100 ms so client.FireDummyEvent runs during the
			// wait. The loop ends only when the connect completes, and EndConnect then rethrows
			// any connect error.
			while (result.AsyncWaitHandle.WaitOne(100, false) == false)
			{
				client.FireDummyEvent();
			}
			sSocket.EndConnect(result);
			// successfully, put it to session
			session = SmtpConnection.CreateConnection(client, sSocket, serverInfo);
			sSocket = null;			
		}

		void CreateSocket(IPAddress inAddress)
		{
			// Release old Socket
			Cleanup();

			// The socket family follows the target address, so IPv4 and IPv6 targets each get a
			// matching socket.
			sSocket = new Socket(inAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // A bind end point is used only when its family matches the target. BindEndPoint is
            // checked first and returns, so BindEndPoint6 applies only when the first one is
            // absent or of another family.
            if (client.BindEndPoint != null && inAddress.AddressFamily == client.BindEndPoint.AddressFamily)
            {
                sSocket.Bind(client.BindEndPoint);
                return;
            }

            if (client.BindEndPoint6 != null && inAddress.AddressFamily == client.BindEndPoint6.AddressFamily)
            {
                sSocket.Bind(client.BindEndPoint6);
            }
        }

		void Connect(SmtpServer[] smtpServerArray)
		{
			// Fails over across servers with the same rule as the address loops. An empty array
			// returns without connecting, which makes GetConnection throw NotConnected.
			for (int i = 0; i < smtpServerArray.Length; i++)
			{
				try
				{
					Connect(smtpServerArray[i]);
					return;
				}
                catch(Exception x)
                {
                    if ((x is SmtpTerminatedException) || i == smtpServerArray.Length - 1)
                    { 
                        throw;
                    }
                    continue;
                }
            }
		}

		void Connect(SmtpServer SmtpServer)
		{
			// A null entry throws ArgumentNullException, which the array overload treats like any
			// other failure and moves to the next server.
			if (SmtpServer == null)
				throw new ArgumentNullException(ConstStr.GetResString(27946));
			
			client.LogManager.WriteConversationLog(SmtpServer.ToConversationString());
			
			// Must be set before connecting, because Connect(IPAddress, int) passes serverInfo
			// into the new session.
			serverInfo = SmtpServer;
			client.CurrentSmtpServer = serverInfo;		
			// Connect
            if (!String.IsNullOrEmpty(SmtpServer.SocksProxyServer))
			{
				client.LogManager.WriteLog(string.Format(ConstStr.GetResString(27940), SmtpServer.SocksProxyServer, SmtpServer.SocksProxyPort));
				ConnectWithSocksProxy(SmtpServer);
				return;
			}
			else
			{
				client.LogManager.WriteLog(string.Format(ConstStr.GetResString(27907), SmtpServer.Server, SmtpServer.Port));
				// With no proxy, the server name is resolved and connected directly.
				Connect(SmtpServer.Server, SmtpServer.Port);
			}			
		}

		private void ConnectWithSocksProxy(SmtpServer smtpServer)
		{			
			// Any value other than Socks5 or Socks4 takes the HTTP proxy path.
			SocksProxyProtocol socksProtocol = smtpServer.ProxyProtocol;
			if (socksProtocol == SocksProxyProtocol.Socks5)
			{
				// socks version 5				
				ConnectWithSocksProxy5(smtpServer);			
			}
			else if (socksProtocol == SocksProxyProtocol.Socks4)
			{
				// socks version 4			
				ConnectWithSocksProxy4(smtpServer);			
			}
			else
			{
				// http proxy
				ConnectWithHttpProxy(smtpServer);			
			}
		}

		private void ConnectWithSocksProxy4(SmtpServer smtpServer)
		{
			IPAddress ipAddress;

			// A SOCKS4 request has room only for a four-byte address, so a literal non-IPv4
			// address is rejected and host names are resolved locally.
			if (ParseHelper.TryParseIPAddress(smtpServer.Server, out ipAddress))
			{
				if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
				{
					throw new Exception(ConstStr.GetResString(27792));
				}
					
				// connect to socks proxy server
				Connect(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);

				ConnectWithSocksProxy4Detail(ipAddress, smtpServer.Port, smtpServer.SocksProxyUser);
			}
			else 
			{
				//try each ip address
				IPHostEntry entry = Dns.GetHostEntry(smtpServer.Server);

				bool bConnectedSocksProxy = false;
				// For each IPv4 entry, reconnects to the proxy and sends a new request, because a
				// refused request from the proxy (a ProxyServerException) is retried with the next
				// address. Non-IPv4 entries are skipped.
				for (int i = 0; i < entry.AddressList.Length; i++)
				{
					// Only use IPv4 for socks
					if (entry.AddressList[i].AddressFamily != AddressFamily.InterNetwork)
						continue;

					try
					{
						Connect(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);

						// connect to socks server						
						ConnectWithSocksProxy4Detail(entry.AddressList[i], smtpServer.Port, smtpServer.SocksProxyUser);
						return;
					}
                    catch(Exception x)
					{
                        if ((x is SmtpTerminatedException) || i == entry.AddressList.Length - 1)
                        {
                            throw;
                        }
                        continue;
					}
				}

				if (bConnectedSocksProxy == false)
				{
					// Reached only when no attempt returned, for example when the list has no IPv4
					// entry, or when it ends with skipped non-IPv4 entries after earlier failures.
					throw new Exception(ConstStr.GetResString(27792));
				}
			}
		}

		/// <summary>
		/// Builds a SOCKS4 CONNECT request of 9 + user-length bytes: version 1, command 1, port 2,
		/// address 4, terminating zero 1. Example: user "ab" gives an 11-byte message.
		/// </summary>
		private byte[] GetConnectionRequestMsg(System.Net.IPAddress remoteIP, int remotePort, string socksProxyUser)
		{
			/*
				+----+----+---------+-------+----------+------+
				| VN | CD | DSTPORT | DSTIP |  USERID  | NULL |
				+----+----+---------+-------+----------+------+
				| 1  | 1  |    2    |   4   | variable |  1   |
				+----+----+---------+-------+----------+------+
			*/
			
			int index = 0;
			byte [] proxyUser = System.Text.Encoding.ASCII.GetBytes(socksProxyUser);
			
			// BitConverter returns machine byte order; the reverse loop below writes the high byte
			// first on a little-endian machine. For example, port 25 is sent as 0x00 0x19.
			byte [] socksPortBytes = BitConverter.GetBytes((ushort)remotePort);
			// [1] "SOCKS Version Number Value"
			// [2] "Connect Command Value" 0x01
			// [3] SocksPortBytes [2]
			// [5] IP Address [4]
			// [6] Null Character [1]

			byte [] connectMsg = new byte[9 + proxyUser.Length];
			// Version 4, then command 1 (CONNECT).
			connectMsg[index++] = 0x04;
			connectMsg[index++] = 0x01;

			// port number in network byte order
			int preIndex3 = (int )(socksPortBytes.Length - 1);
			for (;preIndex3 >= 0; preIndex3--)
			{
				connectMsg[index++] = socksPortBytes[preIndex3];
			}
			
			// Callers pass only IPv4 addresses, so these four bytes fill the DSTIP slot exactly.
			byte [] remoteIpAddress = remoteIP.GetAddressBytes();
			for (int indexIp = 0 ; indexIp < remoteIpAddress.Length; indexIp++)
			{
				connectMsg[index++] = remoteIpAddress[indexIp];
			}
			
			for (int i = 0; i < proxyUser.Length; i ++)
			{
				connectMsg[index++] = proxyUser[i];
			}
			
			// The zero byte ends the user ID field.
			connectMsg[index++] = 0;
	
			return connectMsg;			
		}

		private void CheckSocksConnectionReply(byte[] connectReply)
		{
			// Byte 1 of a SOCKS4 reply is the status. 0x5a means granted; every other value throws
			// a ProxyServerException carrying that byte.
			byte rep = connectReply[1];

			switch (rep)
			{
				case 0x5a:
					// connected
					break;
				case 0x5b:
					// Request rejected or failed
					throw new ProxyServerException(rep, ConstStr.GetResString(28606));
				case 0x5c:
					// Request failed because client is not running identd (or not reachable from the server). 
					throw new ProxyServerException(rep, ConstStr.GetResString(28617));
				case 0x5d:															
					// Request failed because client's identd could not confirm the user ID string in the request. 
					throw new ProxyServerException(rep, ConstStr.GetResString(28443));
				default:
					throw new ProxyServerException(rep, ConstStr.GetResString(25517));										
			}
		}

		private void ConnectWithSocksProxy4Detail(System.Net.IPAddress remoteIP, int remotePort, string SocksProxyUser)
		{
			// Sends the request, then reads the fixed 8-byte SOCKS4 reply before checking its
			// status.
			byte[] connectMsg = GetConnectionRequestMsg(remoteIP, remotePort, SocksProxyUser);
			
			session.WriteStreamEx(connectMsg, 0, connectMsg.Length);

			// read until the response arrived
			byte [] connectReply = new byte[8];
            session.ReadToEx(connectReply, 0, connectReply.Length, true);
						
			// if response is error response, server terminated this session
			CheckSocksConnectionReply(connectReply);			
		}

		/// <summary>
		/// The SOCKS5 handshake has three stages in this order: method negotiation, optional
		/// username/password exchange, then the CONNECT request and its reply. The session is
		/// returned only after all three succeed.
		/// </summary>
		private void ConnectWithSocksProxy5(SmtpServer smtpServer)
		{
			// Connect socks proxy serve
			Connect(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);
		
			// specific authentication methods required
			byte[] methodSelect = GetAuthenticationMethodSelection(smtpServer.SocksProxyUser.Length > 0 && smtpServer.SocksProxyUser.Length > 0);
			
			session.WriteStreamEx(methodSelect, 0, methodSelect.Length);

			// select the method
			byte [] methodSelectReply = new byte[2];
            // The reply is two bytes: version, then the method the proxy chose.
            session.ReadToEx(methodSelectReply, 0, methodSelectReply.Length, true);

			// 0xFF means the proxy accepted none of the offered methods.
			if (methodSelectReply[1] == 0xFF)
			{
				throw new ProxyServerException(0xFF, ConstStr.GetResString(25396));
			}
			// 0x00 means No Authenticaltion required
			// 0x02 means required User/Password Authentication
			if (methodSelectReply[1] == 0x02)
			{
				// The proxy asked for username/password but one of them is empty, so this fails
				// before anything more is sent.
				if (smtpServer.SocksProxyUser.Length == 0 || smtpServer.SocksProxyPassword.Length == 0)
				{					
					throw new ProxyServerException(0x02, ConstStr.GetResString(25414));					
				}
				
				// send User/Password authentication request				
				byte[] authenticationRequest = GetAuthenticationMethodRequest(smtpServer);
					
				session.WriteStreamEx(authenticationRequest, 0, authenticationRequest.Length);

				// read authentication reply until got it				
				byte [] authenticationReply = new byte[2];                
                session.ReadToEx(authenticationReply, 0, authenticationReply.Length, true);

				// Byte 1 of the subnegotiation reply is the status; only 0 means success.
				if (authenticationReply[1] != 0)
				{
					throw new ProxyServerException(authenticationReply[1], ConstStr.GetResString(26213));
				}
			}			

			byte[] connectionRequstStream = GetSocksRequstConnectionStream(smtpServer);
			
			session.WriteStreamEx(connectionRequstStream, 0, connectionRequstStream.Length);

			// read first 5 bytes replay to get the complete reply stream long
			byte [] connectionReplyFirstBytes = new byte[5];
            // A SOCKS5 reply starts VER, REP, RSV, ATYP. The fifth byte is the first address byte,
            // which for a domain name is its length, so the rest of the reply can be sized.
            session.ReadToEx(connectionReplyFirstBytes, 0, connectionReplyFirstBytes.Length, true);

			// check the first 5 bytes replay
			CheckMethodSelectionReply(connectionReplyFirstBytes);

			// The rest of the reply is read and thrown away, so the session starts exactly at the
			// first byte the target server sends.
			byte[] connectionReplyRemainingBytes = new byte[GetConnectionReplyStreamLong(connectionReplyFirstBytes) ];
            session.ReadToEx(connectionReplyRemainingBytes, 0, connectionReplyRemainingBytes.Length, true);

			// No need check the remaining bytes, but we need read it				
		}

		/// <summary>
		/// Gives the bytes left after the first five. IPv4: 4 address + 2 port − 1 already read =
		/// 5. IPv6: 16 + 2 − 1 = 17. Domain: byte 4 is the name length L, leaving L + 2; for
		/// example, L = 11 gives 13.
		/// </summary>
		int GetConnectionReplyStreamLong(byte [] connectReplyFirstBytes)
		{  
			// To get the complete connection reply stream long
			// server bind address type
			
			byte replyBindAddress = connectReplyFirstBytes[3];
			switch (replyBindAddress)
			{
				case 0x01:
					// DstIP 4-bytes with port 2-bytes
					return 5;
				case 0x04:
					// DstIP 16-bytes with port 2-bytes
					return 17;
				default:
					// domain name - 1 bytes for domain name length																			   
					return connectReplyFirstBytes[4] + 2;
			}
		}

		void CheckMethodSelectionReply(byte[] methodReply)
		{
			// Byte 1 of the SOCKS5 connection reply is the reply code. 0x00 returns; 0x01–0x08
			// each map to their own message; any other value gets a generic message. Every failure
			// carries the code.
			byte methodStatus = methodReply[1];

			switch (methodStatus)
			{
				// Access Granted			
				case 0x00:
					// success
					return;
				case 0x01:
					// General SOCKS server failure
					throw new ProxyServerException(methodStatus, ConstStr.GetResString(31217));	
				case 0x02:
					// Connection not allowed by ruleset
					throw new ProxyServerException(methodStatus, ConstStr.GetResString(31199));	
				case 0x03:
					// Network unreachable
					throw new ProxyServerException(methodStatus, ConstStr.GetResString(30989));	
				case 0x04:
					// Host unreachable
					throw new ProxyServerException(methodStatus, ConstStr.GetResString(30992));	
				case 0x05:
					// Connection refused
					throw new ProxyServerException(methodStatus, ConstStr.GetResString(31074));	
				case 0x06:
					// TTL expired
					throw new ProxyServerException(methodStatus, ConstStr.GetResString(31065));	
				case 0x07:
					// Command not supported
					throw new ProxyServerException(methodStatus, ConstStr.GetResString(30960));				
				case 0x08:
					// Address type not supported
					throw new ProxyServerException(methodStatus, ConstStr.GetResString(29054));	
				default:
					// Unassigned
					throw new ProxyServerException(methodStatus, ConstStr.GetResString(28834));	
			}
		}

		/// <summary>
		/// Builds the SOCKS5 CONNECT request. A literal IP address is sent as an address; anything
		/// else is sent as a domain name for the proxy to resolve.
		/// </summary>
		byte[] GetSocksRequstConnectionStream(SmtpServer smtpServer)
		{
			/*
				The SOCKS request is formed as follows:

				+----+-----+-------+------+----------+----------+
				|VER | CMD |  RSV  | ATYP | DST.ADDR | DST.PORT |
				+----+-----+-------+------+----------+----------+
				| 1  |  1  | X'00' |  1   | Variable |    2     |
				+----+-----+-------+------+----------+----------+
			*/

			// version x'05' SOCKS5
			// cmd x'01' establish a TCP/IP stream connection			
			// reserved x'00'
			byte [] socksPortBytes = BitConverter.GetBytes((ushort)smtpServer.Port);
			// Assigned in both branches below, so it is never returned null.
			byte [] connectionRequstStream = null;	
	
			System.Net.IPAddress remoteIP;
			if (ParseHelper.TryParseIPAddress(smtpServer.Server, out remoteIP))
			{
				// Only IPv4 and IPv6 have a SOCKS5 address type; any other family throws.
				if (remoteIP.AddressFamily != AddressFamily.InterNetwork && remoteIP.AddressFamily != AddressFamily.InterNetworkV6)
				{
					throw new Exception(ConstStr.GetResString(28817));	
				}

				byte [] remoteIpAddress = remoteIP.GetAddressBytes();

				// the sock request long:
				// version [1]
				// command [1]
				// reserve [1]
				// type [1]
				// IP Length IP[4], IP6[16]
				// port [2]
				connectionRequstStream = new byte[6 + remoteIpAddress.Length];
				int index = 0;
				connectionRequstStream[index++] = 0x05;
				connectionRequstStream[index++] = 0x01;
				connectionRequstStream[index++] = 0X00;
				// ATYP 0x01 marks IPv4 and 0x04 marks IPv6, matching the length cases in
				// GetConnectionReplyStreamLong.
				connectionRequstStream[index++] = remoteIP.AddressFamily == AddressFamily.InterNetwork ? (byte)0x01 : (byte)0x04;

				// write IP address
				for (int indexIp = 0 ; indexIp < remoteIpAddress.Length; indexIp++)
				{
					connectionRequstStream[index++] = remoteIpAddress[indexIp];
				}
				
				// reverse write port number
				int preIndex2 = (int )(socksPortBytes.Length - 1);
				for (;preIndex2 >= 0; preIndex2--)
				{
					connectionRequstStream[index++] = socksPortBytes[preIndex2];
				}
			}
			else
			{
				// host domain name
				// The version, cmd, reserv, type are fixed
				// The remaining connect stream: length + host + port					
				byte [] domainNameBytes = System.Text.Encoding.ASCII.GetBytes(smtpServer.Server);				
				// Four header bytes, one length byte and two port bytes. For example, an 11-byte
				// name gives 18 bytes. The name is not resolved locally.
				connectionRequstStream = new byte[7 + domainNameBytes.Length];

                int index = 0;

                connectionRequstStream[index++] = 0x05;
				connectionRequstStream[index++] = 0x01;
				connectionRequstStream[index++] = 0X00;
				// ATYP 0x03 marks a domain name, preceded by its length in a single byte.
				connectionRequstStream[index++] = 0x03;

				connectionRequstStream[index++] = (byte)domainNameBytes.Length;				

				for (int i = 0; i < domainNameBytes.Length; i++)
				{
					connectionRequstStream[index++] = domainNameBytes[i];
				}

				// reverse write port number
				int preIndex4 = (int )(socksPortBytes.Length - 1);
				for (;preIndex4 >= 0; preIndex4--)
				{
					connectionRequstStream[index++] = socksPortBytes[preIndex4];
				}
			}
			return connectionRequstStream;
		}

		/// <summary>
		/// Builds the username/password request of 3 + user + password bytes. For example, a 4-byte
		/// user and a 6-byte password give 13 bytes. Each length is stored in one byte.
		/// </summary>
		byte[] GetAuthenticationMethodRequest(SmtpServer smtpServer)
		{
			/*				
			+----+------+----------+------+----------+
			|VER | ULEN |   UNAME  | PLEN |  PASSWD  |
			+----+------+----------+------+----------+
			| 1  |  1   | 1 to 255 |  1   | 1 to 255 |
			+----+------+----------+------+----------+
			*/
			byte[] userBytes = System.Text.Encoding.ASCII.GetBytes(smtpServer.SocksProxyUser);
			byte[] passwordBytes = System.Text.Encoding.ASCII.GetBytes(smtpServer.SocksProxyPassword);

			byte[] authenticationRequest = new byte[3 + userBytes.Length + passwordBytes.Length];

			int index = 0; 			
			// 0x01 is the subnegotiation version, not the SOCKS version.
			authenticationRequest[index++] = 0x01;
			
			// user length
			authenticationRequest[index++] = (byte)userBytes.Length;

			for (int i = 0; i < userBytes.Length; i++)
			{
				authenticationRequest[index++] = userBytes[i];
			}
			// password length
			authenticationRequest[index++] = (byte)passwordBytes.Length;

			for (int i = 0; i < passwordBytes.Length; i++)
			{
				authenticationRequest[index++] = passwordBytes[i];
			}

			return authenticationRequest;
		}

		/// <summary>
		/// True adds method 0x02 after 0x00 and sets the method count to 2, giving 4 bytes; false
		/// gives 3 bytes with only 0x00.
		/// </summary>
		byte[] GetAuthenticationMethodSelection(bool bNoAuthenticationRequired)
		{
			/*				
			+----+----------+----------+
			|VER | NMETHODS | METHODS  |
			+----+----------+----------+
			| 1  |    1     | 1 to 255 |
			+----+----------+----------+
			*/
			byte [] methodStream = new byte[bNoAuthenticationRequired ? 4 : 3];
			int index = 0;

			// version X'05'
			methodStream[index++] = 0x05;
			// number of methods
			methodStream[index++] = bNoAuthenticationRequired ? (byte)0x02 : (byte)0x01;
			// method - no authentication required
			methodStream[index++] = 0x00;
			// -- authentication required
			if (bNoAuthenticationRequired)
			{
				methodStream[index++] = 0x02;
			}
			return methodStream;
		}

		/// <summary>
		/// Builds the HTTP proxy request from resource text, with the target server and port
		/// formatted in twice. The optional prefix, which callers pass as a formatted authorization
		/// value, goes just before the closing fragment. The result is ASCII-encoded.
		/// </summary>
		byte [] GetHelloMessage(SmtpServer oSmtpServer, string strSocksUserPrefix = null)
		{
			StringBuilder ret = new StringBuilder();
			
			ret.Append(string.Format(ConstStr.GetResString(29330), oSmtpServer.Server, oSmtpServer.Port));
			ret.Append(ConstStr.GetResString(29349));
			ret.Append(string.Format(ConstStr.GetResString(29567), oSmtpServer.Server, oSmtpServer.Port));
			ret.Append(ConstStr.GetResString(29547));
			ret.Append(ConstStr.GetResString(29519));
			if (!String.IsNullOrEmpty(strSocksUserPrefix))
			{
				ret.Append(strSocksUserPrefix);
			}
			ret.Append(ConstStr.GetResString(29236));

			return Encoding.ASCII.GetBytes(ret.ToString());
		}

		/// <summary>
		/// Sends a request to the proxy, adding Basic credentials when both user and password are
		/// set. A 200 reply means the tunnel is open.
		/// </summary>
		void ConnectWithHttpProxy(SmtpServer smtpServer)
		{
			//connect to proxy server		
			Connect(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);

			byte[] helloMsg = GetHelloMessage(smtpServer, GetBasicAuthorization(smtpServer));
			session.WriteStreamEx(helloMsg, 0, helloMsg.Length);			

			// The first header line is the status line; its text is used as the message of any
			// exception thrown below.
			List<ByteBuffer> responses = ReadProxyResponse();
			string proxyReply = responses[0].ToString();
            int code = GetResponseStatus(responses[0].ToArray());

			if (code == 200)
			{
				return;
			}
					
            // Only 4xx codes lead to authentication. For example, 407 goes on, while 302 or 502
            // throw at once.
            if (code < 400 || code >= 500)
			{
				throw new ProxyServerException(code, proxyReply);
			}

			// A 4xx reply with no credentials to retry with is final.
			if (smtpServer.SocksProxyUser.Length == 0 || smtpServer.SocksProxyPassword.Length == 0)
			{
				throw new ProxyServerException(code, proxyReply);
			}

			// Matches against the uppercased scheme list built by GetSocksAuthenticationType; only
			// that one scheme is handled by ConnectWithAuthenticator.
			if (GetSocksAuthenticationType(responses).IndexOf(ConstStr.GetResString(29213)) != -1)
			{
				// When the proxy's headers say it is closing the connection, a new proxy
				// connection is needed before the handshake. Connect replaces the old session.
				if (IsLostConnectionResponse(responses))
				{
					// server has disconnected, reconnect again						
					Connect(smtpServer.SocksProxyServer, smtpServer.SocksProxyPort);
				}
				ConnectWithAuthenticator(smtpServer);
				return;
			}

			// other authentication methods
			throw new ProxyServerException(code, proxyReply + ConstStr.GetResString(29288));					
		}

		/// <summary>
		/// Checks two header names, compared as case-insensitive prefixes, and returns true if the
		/// trimmed value after either name equals one fixed resource value.
		/// </summary>
		bool IsLostConnectionResponse(IEnumerable<ByteBuffer> responses)
		{
			ByteBuffer firstHeader = new ByteBuffer(ConstStr.GetResString(29279), Encoding.UTF8);
			ByteBuffer secondHeader = new ByteBuffer(ConstStr.GetResString(30115), Encoding.UTF8);

			foreach (ByteBuffer line in responses)
			{
				if (ByteBuffer.Compare(line, 0, firstHeader, 0, firstHeader.Length, true) == 0)
				{
					if (ByteBuffer.Compare(line.Substring(firstHeader.Length).Trim(), (ByteBuffer)ConstStr.GetResString(30090), true) == 0)
						return true;
				}
				else if (ByteBuffer.Compare(line, 0, secondHeader, 0, secondHeader.Length, true) == 0)
				{
					if (ByteBuffer.Compare(line.Substring(secondHeader.Length).Trim(), (ByteBuffer)ConstStr.GetResString(30090), true) == 0)
						return true;
				}
			}

			return false;
		}

		string GetBasicAuthorization(SmtpServer ss)
		{
			// Returns null when either credential is missing, so GetHelloMessage then adds no
			// prefix.
			if (string.IsNullOrEmpty(ss.SocksProxyUser) || string.IsNullOrEmpty(ss.SocksProxyPassword))
			{
				return null;
			}

			byte[] userBytes = Encoding.ASCII.GetBytes(ss.SocksProxyUser);
			byte[] passwordBytes = Encoding.ASCII.GetBytes(ss.SocksProxyPassword);

			// user:password
			byte[] plainText = new byte[userBytes.Length + 1 + passwordBytes.Length];
			System.Buffer.BlockCopy(userBytes, 0, plainText, 0, userBytes.Length);
			plainText[userBytes.Length] = (byte)':';
			System.Buffer.BlockCopy(passwordBytes, 0, plainText, userBytes.Length + 1, passwordBytes.Length);

			return string.Format(ConstStr.GetResString(30107), Base64Util.Encode(plainText, 0, plainText.Length, false, 76).ToString());
		}

		/// <summary>
		/// Does one Basic-authenticated round trip on the current session; any status other than
		/// 200 throws.
		/// </summary>
		void ConnectWithBasicAuth(SmtpServer smtpServer)
		{
			string authorization = GetBasicAuthorization(smtpServer);

			byte[] request = GetHelloMessage(smtpServer, authorization);
			session.WriteStreamEx(request, 0, request.Length);

			List<ByteBuffer> responses = ReadProxyResponse();
			string proxyReply = responses[0].ToString();
			int code = GetResponseStatus(responses[0].ToArray());

			if (code != 200)
			{
				throw new ProxyServerException(code, proxyReply);
			}
		}

		/// <summary>
		/// Finds the first header whose name matches, drops the scheme word before the first space,
		/// and returns the rest as the Base64 challenge. If there is no space the whole value is
		/// kept; if no header matches the result is Empty.
		/// </summary>
		ByteBuffer GetAuthenticateChallenge(IEnumerable<ByteBuffer> responses)
		{
			ByteBuffer header = new ByteBuffer(ConstStr.GetResString(30202), Encoding.UTF8);

			foreach (ByteBuffer line in responses)
			{
				if (ByteBuffer.Compare(line, 0, header, 0, header.Length, true) == 0)
				{
					ByteBuffer value = line.Substring(header.Length).Trim();

					// skip the scheme name
					int space = value.IndexOf(32);
					if (space != -1)
						value = value.Substring(space + 1);

					return value;
				}
			}

			return ByteBuffer.Empty;
		}

		/// <summary>
		/// Runs a two-step token exchange: send the first token, expect a 4xx with a challenge,
		/// answer it, then require 200. A 200 after the first token ends it early. The
		/// authenticator is released whatever the outcome.
		/// </summary>
		void ConnectWithAuthenticator(SmtpServer smtpServer)
		{
			SecurityAuthenticator authenticator = new SecurityAuthenticator();
			try
			{
				authenticator.Initialize(ConstStr.GetResString(30158), smtpServer.SocksProxyUser, smtpServer.SocksProxyPassword);

				// first request
				byte[] token = authenticator.NextToken(null);
				// The token goes into the request header as Base64 using the same encoder as Basic
				// credentials.
				string authorization = string.Format(ConstStr.GetResString(30149), Base64Util.Encode(token, 0, token.Length, false, 76).ToString());
				byte[] request = GetHelloMessage(smtpServer, authorization);
				session.WriteStreamEx(request, 0, request.Length);

				List<ByteBuffer> responses = ReadProxyResponse();
				string proxyReply = responses[0].ToString();
				int code = GetResponseStatus(responses[0].ToArray());

				if (code == 200)
				{
					return;
				}

				if (code < 400 || code >= 500)
				{
					throw new ProxyServerException(code, proxyReply);
				}

				ByteBuffer challenge = GetAuthenticateChallenge(responses);
				// A 4xx reply without a challenge header cannot be answered, so it fails with the
				// proxy's status line.
				if (ByteBuffer.IsEmpty(challenge))
				{
					throw new ProxyServerException(code, proxyReply);
				}

				// answer the challenge
				token = authenticator.NextToken(Base64Util.Decode(challenge.ToArray(), 0, challenge.Length));
				authorization = string.Format(ConstStr.GetResString(30149), Base64Util.Encode(token, 0, token.Length, false, 76).ToString());
				request = GetHelloMessage(smtpServer, authorization);
				session.WriteStreamEx(request, 0, request.Length);

				responses = ReadProxyResponse();
				proxyReply = responses[0].ToString();
				code = GetResponseStatus(responses[0].ToArray());

				// The second round must succeed outright; a second challenge is not answered.
				if (code != 200)
				{
					throw new ProxyServerException(code, proxyReply);
				}
			}
			finally
			{
				if (authenticator != null)
				{
					authenticator.Release();
				}
			}
		}

		/// <summary>
		/// Joins the uppercased values of every matching header, each followed by a separator.
		/// Callers then search for a scheme with IndexOf.
		/// </summary>
		static string GetSocksAuthenticationType(IEnumerable<ByteBuffer> responses)
		{
			string types = "";
			ByteBuffer header = new ByteBuffer(ConstStr.GetResString(29989), Encoding.UTF8);

			foreach (ByteBuffer line in responses)
			{
				if (ByteBuffer.Compare(line, 0, header, 0, header.Length, true) == 0)
				{
					types += line.Substring(header.Length).Trim().ToString().ToUpper();
					types += ConstStr.GetResString(29961);
				}
			}

			return types;
		}

		static int GetResponseStatus(byte[] response)
		{
			// Malformed status lines default to 500, which callers treat as a final failure
			// because it is neither 200 nor 4xx.
			int status = 500;
			ByteBuffer line = (ByteBuffer)response;

			// The code is the token between the first and second space or tab. For example,
			// "HTTP/1.1 407 Proxy Authentication Required" gives 407.
			int separator = line.IndexOfAny(new byte[] { 32, 9 });
			if (separator == -1)
			{
				return status;
			}

			line = line.Substring(separator + 1).Trim();
			separator = line.IndexOfAny(new byte[] { 32, 9 });

			string code = separator != -1 ? line.Substring(0, separator).ToString() : line.ToString();
			if (!ParseHelper.TryParseInt32(code, out status))
			{
				status = 500;
			}

			return status;
		}

		/// <summary>
		/// Reads header lines up to the blank line, keeping each one and reading the body length
		/// from a matching header (0 if it is absent or not a number). It then reads and drops that
		/// many body bytes, so the next read starts after this response.
		/// </summary>
		List<ByteBuffer> ReadProxyResponse()
		{
			List<ByteBuffer> responses = new List<ByteBuffer>();
			int bodyLength = 0;
			ByteBuffer lengthHeader = new ByteBuffer(ConstStr.GetResString(29963), Encoding.UTF8);

			// read header lines until an empty line
			while (true)
			{
				ByteBuffer line = session.ReadLineEx();
				if (ByteBuffer.IsNullOrEmpty(line))
				{
					break;
				}

				if (ByteBuffer.Compare(line, 0, lengthHeader, 0, lengthHeader.Length, true) == 0)
				{
					if (!ParseHelper.TryParseInt32(line.Substring(lengthHeader.Length).Trim().ToString(), out bodyLength))
					{
						bodyLength = 0;
					}
				}

				responses.Add(line);
			}

			// Called after the line-based reads end and before the raw ReadStream calls below.
			session.EndReadLine();

			// discard the response body
			int remaining = bodyLength;
			while (remaining > 0)
			{
				byte[] buffer = new byte[4097];
				// Reads at most 4096 bytes at a time. For example, a body length of 10000 takes
				// reads of 4096, 4096 and 1808 when each read is full.
				int count = session.ReadStream(buffer, 0, 4096 > remaining ? remaining : 4096);
				remaining -= count;
			}

			return responses;
		}
	}
}
