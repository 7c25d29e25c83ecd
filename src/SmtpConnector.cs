using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

internal class SmtpConnector
{
	private EASendMail.SmtpClient smtpClient;
	private EASendMail.SmtpStream connectedStream;
	private Socket socket;
	/// <summary>
	/// 当前正在连接的 SMTP 服务器
	/// </summary>
	private EASendMail.SmtpServer currentServer = (EASendMail.SmtpServer)"";

	private SmtpConnector(EASendMail.SmtpClient smtpClient)
	{
		this.smtpClient = smtpClient;
	}

	/// <summary>
	/// 释放运行时使用资源（由反复重试连接操作触发）
	/// </summary>
	private void ReleaseResources()
	{
		if (this.connectedStream != null)
		{
			this.connectedStream.Dispose();
			this.connectedStream = null;
		}

		if (this.socket != null)
		{
			try
			{
				this.socket.Shutdown(SocketShutdown.Both);
			}
			catch
			{
				// ignore
			}
			finally
			{
				this.socket.Close();
				this.socket = null;
			}
		}
	}

	#region / 发送操作方法 /

	/// <summary>
	/// 使用显式指定的 SMTP 服务器发送邮件
	/// </summary>
	/// <param name="smtpClient">关联的 SMTP 客户端对象</param>
	/// <param name="smtpServer">要连接的 SMTP 服务器</param>
	/// <returns>成功连接后返回用于后续操作的流对象</returns>
	public static EASendMail.SmtpStream ConnectServer(EASendMail.SmtpClient smtpClient, EASendMail.SmtpServer smtpServer)
	{
		SmtpConnector connector = new SmtpConnector(smtpClient);
		try
		{
			connector.ConnectSmtpServer(smtpServer);
			return connector.TakeStream();
		}
		finally
		{
			// On success TakeStream has already cleared connectedStream, so this only cleans up
			// after a failed or cancelled attempt.
			connector.ReleaseResources();
		}
	}

	/// <summary>
	/// 使用发送邮件服务器列表发送邮件
	/// </summary>
	/// <param name="smtpClient">关联的 SMTP 客户端对象</param>
	/// <param name="smtpServerArray">要连接的 SMTP 服务器</param>
	/// <returns>成功连接后返回用于后续操作的流对象</returns>
	public static EASendMail.SmtpStream ConnectServers(EASendMail.SmtpClient smtpClient, EASendMail.SmtpServer[] smtpServerArray)
	{
		SmtpConnector connector = new SmtpConnector(smtpClient);
		try
		{
			connector.ConnectServerList(smtpServerArray);
			return connector.TakeStream();
		}
		finally
		{
			connector.ReleaseResources();
		}
	}

	/// <summary>
	/// 获取连接成功的流对象
	/// </summary>
	/// <returns>连接成功的流对象</returns>
	private EASendMail.SmtpStream TakeStream()
	{
		if (this.connectedStream == null)
		{
			// Reached when no attempt stored a stream. An empty server list also ends here,
			// because ConnectServerList then runs no iteration and throws nothing.
			throw new SocketException((int)SocketError.NotConnected);
		}

		EASendMail.SmtpStream stream;
		stream = this.connectedStream;
		// The field is cleared before returning so the ReleaseResources call in the caller's
		// finally block does not dispose the stream being handed out.
		this.connectedStream = null;

		return stream;
	}

	/// <summary>
	/// 使用 SMTP 服务器主机列表发送邮件
	/// </summary>
	/// <param name="strHosts">SMTP 服务器主机列表</param>
	/// <param name="nPort">SMTP 服务器端口</param>
	private void ConnectHosts(string[] strHosts, int nPort)
	{
		if (strHosts == null || strHosts.Length == 0)
		{
			throw new SocketException((int)SocketError.HostNotFound);
		}

		for (int i = 0; i < strHosts.Length; i++)
		{
			try
			{
				this.ConnectHost(strHosts[i], nPort);
				break;
			}
			catch (Exception ex)
			{
				// Cancellation, shown by SmtpTerminatedException, stops the loop at once. Any
				// other failure moves on to the next host. Only the last host's exception reaches
				// the caller.
				if (ex is EASendMail.SmtpTerminatedException
					|| i == strHosts.Length - 1)
				{
					throw;
				}
			}
		}
	}

	/// <summary>
	/// 使用指定主机名发送邮件
	/// </summary>
	/// <param name="strHost">SMTP 服务器主机名或IP地址</param>
	/// <param name="nPort">SMTP 服务器端口号</param>
	private void ConnectHost(string strHost, int nPort)
	{
		IPAddress address;
		if (ParseHelper.TryParseIPAddress(strHost, out address))
		{
			this.ConnectAddress(address, nPort);
		}
		else
		{
			IPAddress[] addresses = System.Net.Dns.GetHostEntry(strHost).AddressList;
			if (addresses == null || addresses.Length == 0)
			{
				throw new SocketException((int)SocketError.HostNotFound);
			}

			addresses = SortAddresses(addresses, this.smtpClient.IPv6Policy);
			this.ConnectAddresses(addresses, nPort);
		}
	}

	/// <summary>
	/// 根据 IPv6 策略指令从待选列表中重新排序和过滤IP地址
	/// </summary>
	/// <param name="ips">待选但未经过滤的IP地址列表</param>
	/// <param name="policies">IPv6 策略选项</param>
	/// <returns>已过滤并排序的IP地址列表</returns>
	private static IPAddress[] SortAddresses(IPAddress[] ips, EASendMail.IPv6PolicyOptions policies)
	{
		// Ignore keeps the resolver's order and returns the same array instance.
		if (policies == EASendMail.IPv6PolicyOptions.Default)
		{
			return ips;
		}

		List<IPAddress> new_ips = new List<IPAddress>();

		// May return an empty array when the host has only IPv6 addresses. ConnectAddresses then
		// throws HostNotFound.
		if (policies == EASendMail.IPv6PolicyOptions.IPv6_Disable)
		{
			for (int i = 0; i < ips.Length; i++)
			{
				IPAddress iPAddress = ips[i];
				if (iPAddress.AddressFamily != AddressFamily.InterNetworkV6)
				{
					new_ips.Add(iPAddress);
				}
			}
			return new_ips.ToArray();
		}

		// arrange IPv6 IP address first, then IPv4

		for (int i = 0; i < ips.Length; i++)
		{
			IPAddress iPAddress = ips[i];
			if (iPAddress.AddressFamily == AddressFamily.InterNetworkV6)
			{
				new_ips.Add(iPAddress);
			}
		}

		for (int i = 0; i < ips.Length; i++)
		{
			IPAddress iPAddress = ips[i];
			if (iPAddress.AddressFamily == AddressFamily.InterNetwork)
			{
				new_ips.Add(iPAddress);
			}
		}

		// other address families last
		for (int i = 0; i < ips.Length; i++)
		{
			IPAddress iPAddress = ips[i];
			if (iPAddress.AddressFamily != AddressFamily.InterNetworkV6
				&& iPAddress.AddressFamily != AddressFamily.InterNetwork)
			{
				new_ips.Add(iPAddress);
			}
		}

		return new_ips.ToArray();
	}

 	/// <summary>
	/// 使用一组IP地址连接服务器发送邮件
	/// </summary>
	/// <param name="address">用于连接的IP地址列表</param>
	/// <param name="nPort">服务器端口</param>
	private void ConnectAddresses(IPAddress[] address, int nPort)
	{
		if (address == null || address.Length == 0)
		{
			throw new SocketException((int)SocketError.HostNotFound);
		}

		for (int i = 0; i < address.Length; i++)
		{
			try
			{
				this.ConnectAddress(address[i], nPort);
				this.smtpClient._sessionState.WriteVerbose("Info: Good address again.");
				break;
			}
			catch (Exception ex)
			{
				// Same rule as for hosts: cancellation or a failure on the last address is
				// rethrown. Earlier failures are only logged and the next address is tried.
				if (ex is EASendMail.SmtpTerminatedException
					|| i == address.Length - 1)
				{
					throw;
				}
				else
				{
						this.smtpClient._sessionState.WriteException(ex.Message);
				}
			}
		}
	}

	/// <summary>
	/// 使用 IP地址发送邮件
	/// </summary>
	/// <param name="address">当前要连接的IP地址</param>
	/// <param name="nPort">服务器端口</param>
	private void ConnectAddress(IPAddress address, int nPort)
	{
		// 创建连接到此IP时要使用的 Socket
		CreateSocket(address);

		IPEndPoint ep = new IPEndPoint(address, nPort);

		IAsyncResult ar = this.socket.
			BeginConnect(ep, null, null);

		// 等待连接完成，每 100 毫秒通知一次客户端
		while (!ar.AsyncWaitHandle.WaitOne(100, false))
		{
			this.smtpClient.RaiseIdle();
		}

		// EndConnect rethrows any connect failure as a SocketException, which the retry loops
		// above catch.
		this.socket.EndConnect(ar);

		this.connectedStream = EASendMail.SmtpStream.Create(this.smtpClient, this.socket, this.currentServer);
		// The socket now belongs to the new stream. Clearing the field keeps ReleaseResources from
		// shutting it down while the stream is still in use.
		this.socket = null;
	}

	/// <summary>
	/// 根据 BindEndPoint 设置连接主机时的本地端口，未绑定任何端口时操作系统会自动分配一个
	/// </summary>
	/// <param name="address">连接到此IP地址时使用的BindEndPoint</param>
	private void CreateSocket(IPAddress address)
	{
		// Each attempt starts by dropping any stream or socket from an earlier attempt, including
		// a connected proxy stream. Every retry therefore gets a fresh TCP connection.
		ReleaseResources();

		this.socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
		// A bind endpoint is used only when its family matches the target address. Otherwise
		// BindEndPoint6 is tried. With neither, the operating system picks the local address and
		// port.
		if (this.smtpClient.BindEndPoint != null)
		{
			if (address.AddressFamily == this.smtpClient.BindEndPoint.AddressFamily)
			{
				this.socket.Bind(this.smtpClient.BindEndPoint);
				return;
			}
		}

		if (this.smtpClient.BindEndPoint6 != null)
		{
			if (address.AddressFamily == this.smtpClient.BindEndPoint6.AddressFamily)
			{
				this.socket.Bind(this.smtpClient.BindEndPoint6);
				return;
			}
		}

		return;
	}

	/// <summary>
	/// 使用 SmtpServer 列表发送邮件
	/// </summary>
	/// <param name="servers">SmtpServer 列表</param>
	private void ConnectServerList(EASendMail.SmtpServer[] servers)
	{
		for (int i = 0; i < servers.Length; i++)
		{
			// 逐一尝试连接每个服务器
			try
			{
				this.ConnectSmtpServer(servers[i]);
				break;
			}
			catch (Exception ex)
			{
				// Failed servers are skipped silently. The caller sees only the last server's
				// exception.
				if (ex is EASendMail.SmtpTerminatedException
						|| i == servers.Length - 1)
				{
					// 用户取消操作或已是最后一个服务器
					throw;
				}
			}
		}
	}

	/// <summary>
	/// 使用 SmtpServer 发送邮件
	/// </summary>
	/// <param name="server">SmtpServer</param>
	private void ConnectSmtpServer(EASendMail.SmtpServer server)
	{
		if (server == null)
		{
			throw new ArgumentNullException("server");
		}

		this.smtpClient._sessionState.WriteSection(server.ToConversationString());

		// 记录当前正在连接的服务器
		this.currentServer = server;
		// Set before connecting, so the stream created in ConnectAddress receives this server.
		this.smtpClient.CurrentSmtpServer = this.currentServer;

		// A non-empty proxy host routes the connection through the proxy. Server and Port are then
		// the destination the proxy is asked to reach.
		if (server.SocksProxyServer != null
			&& server.SocksProxyServer.Length > 0)
		{
			this.smtpClient._sessionState.WriteVerbose(
				string.Format("Info: Connecting to SOCKS proxy server {0} using port {1}.",
						server.SocksProxyServer, server.SocksProxyPort
					)
				);
			this.ConnectProxy(server);
		}
		else
		{
			this.smtpClient._sessionState.WriteVerbose(
				string.Format("Info: Connecting to SMTP server {0} using port {1}.",
						server.Server, server.Port
					)
				);
			this.ConnectHost(server.Server, server.Port);
		}
	}

	/// <summary>
	/// 使用代理服务器发送邮件
	/// </summary>
	/// <param name="server">SMTP 服务器</param>
	private void ConnectProxy(EASendMail.SmtpServer server)
	{
		switch (server.ProxyProtocol)
		{
			case EASendMail.SocksProxyProtocol.Socks4:
				this.ConnectSocks4(server);
				break;
			case EASendMail.SocksProxyProtocol.Socks5:
				this.ConnectSocks5(server);
				break;
			// Any protocol value other than Socks4 or Socks5 is treated as an HTTP CONNECT proxy.
			default:
				this.ConnectHttpProxy(server);
				break;
		}
	}

	/// <summary>
	/// 使用 SOCKS4 代理服务器发送邮件
	/// </summary>
	/// <param name="server">SMTP 服务器</param>
	private void ConnectSocks4(EASendMail.SmtpServer server)
	{
		IPAddress iPAddress;
		if (ParseHelper.TryParseIPAddress(server.Server, out iPAddress))
		{
			// SOCKS 4 不支持IPV6
			if (iPAddress.AddressFamily != AddressFamily.InterNetwork)
			{
				throw new Exception("IPV6 protocol is not supported by SOCKS 4, please use other SOCKS proxy settings.");
			}

			// 连接到 SOCKS4 服务器
			this.ConnectHost(server.SocksProxyServer,
				server.SocksProxyPort);

			// 发送连接请求
			this.SendSocks4Request(iPAddress,
				server.Port, server.SocksProxyUser);
		}
		else
		{
			// 逐一尝试域名解析出的 IPv4 地址
			IPHostEntry iPHostEntry = System.Net.Dns.GetHostEntry(server.Server);
			int nIPAddressIndex = 0;
			int nConnectedCount = 0;
			// Non-IPv4 entries are skipped. Each IPv4 entry gets its own new proxy connection and
			// request.
			while (nIPAddressIndex < iPHostEntry.AddressList.Length)
			{
				try
				{
					if (iPHostEntry.AddressList[nIPAddressIndex].AddressFamily
						== AddressFamily.InterNetwork)
					{
						// 连接到 SOCKS4 服务器
						this.ConnectHost(server.SocksProxyServer,
							server.SocksProxyPort);

						// 发送连接请求
						this.SendSocks4Request(iPHostEntry.AddressList[nIPAddressIndex],
							server.Port, server.SocksProxyUser);
						nConnectedCount++;
						return;
					}
				}
				catch (Exception ex)
				{
					if (ex is EASendMail.SmtpTerminatedException
						|| nIPAddressIndex == iPHostEntry.AddressList.Length - 1)
					{
						// 向上抛出异常
						throw;
					}
				}
				nIPAddressIndex++;
			}

			// Reached when no entry was IPv4, so no request was ever sent.
			if (nConnectedCount == 0)
			{
				throw new Exception("IPV6 protocol is not supported by SOCKS 4, please use other SOCKS proxy settings.");
			}
		}
	}

	/// <summary>
	/// 构建 SOCKS4 CONNECT 请求
	/// </summary>
	/// <param name="dstIP">服务器 IP 地址</param>
	/// <param name="dstPort">服务器端口</param>
	/// <param name="userID">SOCKS 代理用户名</param>
	/// <returns>SOCKS4 CONNECT 请求</returns>
	private byte[] BuildSocks4Request(IPAddress dstIP, int dstPort, string userID)
	{
		byte[] buffer;
		// BitConverter gives host byte order, which is little-endian on x86. The loop below writes
		// the bytes reversed to get network order. For example, port 25 gives {0x19, 0x00} and is
		// written as 0x00, 0x19.
		byte[] dstPortBuf = System.BitConverter.GetBytes((UInt16)dstPort);
		int nBufIndex = 0;
		// if few bytes, its faster than array.copy
		// VN is 4
		// 1 CD -> CONNECT
		// 2 CD -> BIND

		byte[] dstIPBytes;
		int end;
		byte[] userBuffer = System.Text.Encoding.ASCII.GetBytes(userID);
		// socks4 don't support IPV6 address
		dstIPBytes = dstIP.GetAddressBytes();

		// Layout is VN(1) + CD(1) + port(2) + IPv4(4) + user id + terminating zero(1). For user
		// "ab" that is 11 bytes.
		buffer = new byte[4 + 4 + 1 + userBuffer.Length];
		// VN is 4
		buffer[nBufIndex++] = 4;

		// CONNECT
		buffer[nBufIndex++] = 1;

		// Bytes for the DESTPORT
		// Be careful with Endian. Intel is little endian, just reversed
		end = dstPortBuf.Length - 1;
		while (end >= 0)
		{
			buffer[nBufIndex++] = dstPortBuf[end];
			end--;
		}

		// Bytes for the DESTIP
		for (int nCount = 0; nCount < dstIPBytes.Length; nCount++)
		{
			buffer[nBufIndex++] = dstIPBytes[nCount];
		}

		// Bytes for USERID
		// length is strlen( USERID ) + 1
		// we hope the UserID won't contain non-english
		// so we can use ASCII default.
		for (int nCount = 0; nCount < userBuffer.Length; nCount++)
		{
			buffer[nBufIndex++] = userBuffer[nCount];
		}

		// Null termination.
		buffer[nBufIndex] = (byte)'\0';

		return buffer;
	}

	/// <summary>
	/// 检查 SOCKS4 CONNECT 响应
	/// </summary>
	/// <param name="retBuf">服务器响应缓存</param>
	private void CheckSocks4Reply(byte[] retBuf)
	{
		// VN is version 0
		// CD REP

		byte rep = retBuf[1];
		// Only the CD byte is checked; 0x5a means the request was granted.
		if (rep == 0x5a)
		{
			// request granted
			// that's good
			// NO ERROR
			return;
		}
		else
		switch (rep)
		{
			case (byte)0x5b:
				// connection refused or failed
				throw new EASendMail.ProxyServerException(rep, "CONNECTION REFUSED OR FAILED.");
			case 0x5c:
				//SOCKS Server could not connect to identd on the client
				//Host.
				throw new EASendMail.ProxyServerException(rep, "the client is running identd, but it was unable to complete the connection."
					+ " This indicated the client's identd reported a different user-id than the"
					+ " that requested in request"
					);
			case 0x5d:
				// The user-id in the request does not match the user-id
				// reported by the identd on the client host.
				throw new EASendMail.ProxyServerException(rep, "the client is running identd, but it reports a different user-Id than SOCKS server was requested."
					);
			default:
				// Unknown error code.
				throw new EASendMail.ProxyServerException(rep, "unknown error occurred when sending a connection request.");
		}
	}

	/// <summary>
	/// 构建并发送 SOCKS4 CONNECT 请求并检查响应
	/// </summary>
	/// <param name="dstIP">目标服务器 IP 地址</param>
	/// <param name="dstPort">目标服务器端口</param>
	/// <param name="userID">代理服务器用户名</param>
	private void SendSocks4Request(IPAddress dstIP, int dstPort, string userID)
	{
		// 获取代理请求
		byte[] request = BuildSocks4Request(dstIP,
				dstPort, userID);

		byte[] recvBuffer;

		this.connectedStream.Write(request,
			0, request.Length);

		// A SOCKS4 reply is always 8 bytes and is read whole, so the stream is left at the start
		// of the relayed data.
		recvBuffer = new byte[8];
		this.connectedStream.ReadBytes(recvBuffer, 0, recvBuffer.Length, true);

		this.CheckSocks4Reply(recvBuffer);
	}

	/// <summary>
	/// 使用 SOCKS5 代理服务器发送邮件
	/// </summary>
	/// <param name="server">SMTP 服务器</param>
	private void ConnectSocks5(EASendMail.SmtpServer server)
	{
		this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

		byte[] clientAuth;
		byte[] serverAuth;
		byte[] clientProxyReq;

		byte[] retBuf;

		// 发送客户端认证
		clientAuth = this.BuildSocks5MethodRequest((server.SocksProxyUser.Length > 0
			&& server.SocksProxyUser.Length > 0));

		this.connectedStream.Write(clientAuth,
			0, clientAuth.Length);

		// Receive the server selction package
		retBuf = new byte[2];
		this.connectedStream.ReadBytes(retBuf, 0, retBuf.Length, true);

		// 0xFF 表示代理服务器不支持请求的验证方式
		if (retBuf[1] == 0xff)
		{
			throw new EASendMail.ProxyServerException(0xff, "SOCKS proxy sever returned an 'unsupported' authentication method.");
		}

		// 服务器要求认证
		if (retBuf[1] == 2)
		{
			// Check if username is provided
			if ((server.SocksProxyUser.Length == 0)
				|| (server.SocksProxyPassword.Length == 0))
			{
				throw new EASendMail.ProxyServerException(0x02, "SOCKS proxy sever requires username/password authentication, please check your username and password in SOCKS proxy settings.");
			}

			serverAuth = this.BuildSocks5AuthRequest(server);

			this.connectedStream.Write(serverAuth,
				0, serverAuth.Length);

			retBuf = new byte[2];
			this.connectedStream.ReadBytes(retBuf, 0, retBuf.Length, true);

			// verify the validation
			// 0 means authenticated
			if (retBuf[1] != 0)
			{
				throw new EASendMail.ProxyServerException(retBuf[1], "SOCKS proxy server is unable to authenticate with your credentials, please check your username and password in SOCKS proxy credentials.");
			}
		}

		// At last, request the proxy
		clientProxyReq = this.BuildSocks5ConnectRequest(server);

		this.connectedStream.Write(clientProxyReq,
			0, clientProxyReq.Length);

		// Read the first five bytes of the reply
		// YYYY and ZZZZZZ vary in size in attempt of IPv6 compatibility
		retBuf = new byte[5];
		this.connectedStream.ReadBytes(retBuf, 0, retBuf.Length, true);

		this.CheckSocks5Reply(retBuf);

		// Skip the rest of the reply, or it could affect further actions
		retBuf = new byte[GetSocks5RemainingLength(retBuf)];
		// The bound address and port are read and discarded so later SMTP reads start at the
		// server's greeting.
		this.connectedStream.ReadBytes(retBuf, 0, retBuf.Length, true);
	}

	/// <summary>
	/// 计算下一步从响应对象中要读取的字节数
	/// </summary>
	/// <param name="buffer">响应数据</param>
	/// <returns>响应长度</returns>
	private int GetSocks5RemainingLength(byte[] buffer)
	{
		// One address byte is already consumed. IPv4 gives 3 + 2 = 5 and IPv6 gives 15 + 2 = 17. A
		// domain of length 10 gives 10 + 2 = 12.
		byte atyp = buffer[3];

		if (atyp == 0x01)
		{
			// IPv4 address
			// 3 remaining address bytes + 2 port bytes
			return 5;
		}
		else
			if (atyp == 0x04)
		{
			// IPv6 address
			// 15 remaining address bytes + 2 port bytes
			return 17;
		}
		else
		{
			// 0x03 || anything unknown
			// domain name bytes + 2 port bytes
			return (buffer[4] + 2);
		}
	}

	/// <summary>
	/// 检查 SOCKS 发回的响应
	/// </summary>
	/// <param name="buffer">服务器响应数据</param>
	private void CheckSocks5Reply(byte[] buffer)
	{
		byte rep = buffer[1];

		// only the REP is necessary
		if (rep == 0x00)
		{
			// request granted
			return;
		}

		switch (rep)
		{
			case 0x01:
				// general SOCKS server failure
				throw new EASendMail.ProxyServerException(rep, "general SOCKS server failure.");
			case 0x02:
				// connection not allowed by ruleset
				throw new EASendMail.ProxyServerException(rep, "this connection is not allowed by SOCKS server ruleset.");
			case 0x03:
				// Network unreachable
				throw new EASendMail.ProxyServerException(rep, "SOCKS server reply about the network is unreachable.");
			case 0x04:
				// Host unreachable
				throw new EASendMail.ProxyServerException(rep, "SOCKS server reply about the host is unreachable.");
			case 0x05:
				// Connection refused
				throw new EASendMail.ProxyServerException(rep, "SOCKS server reply about the connection is refused.");
			case 0x06:
				// TTL expired
				throw new EASendMail.ProxyServerException(rep, "SOCKS server reply about the ttl is expired.");
			case 0x07:
				// Command not supported.
				throw new EASendMail.ProxyServerException(rep, "SOCKS server return that the specific command is not supported.");
			case 0x08:
				// Address type not supported
				throw new EASendMail.ProxyServerException(rep, "SOCKS server return that the specific address type is not supported.");
			default:
				// Unknown error code
				throw new EASendMail.ProxyServerException(rep, "SOCKS server return that the connection establishment is failed.");
		}
	}

	/// <summary>
	/// 构建 SOCKS5 CONNECT 请求
	/// </summary>
	/// <param name="server">SMTP 服务器</param>
	/// <returns>SOCKS5 CONNECT 请求</returns>
	private byte[] BuildSocks5ConnectRequest(EASendMail.SmtpServer server)
	{
		byte[] buf = null;
		int nIndex = 0;

		byte[] dstPort = System.BitConverter.GetBytes((UInt16)server.Port);

		IPAddress ip;
		// just a single address, not a server list
		if (ParseHelper.TryParseIPAddress(server.Server, out ip))
		{
			// 目的主机是 IP 地址
			if (ip.AddressFamily != AddressFamily.InterNetwork
				&& ip.AddressFamily != AddressFamily.InterNetworkV6)
			{
				throw new Exception("IP Address shouldn't be neither IPv4 nor IPv6, please check your mail server settings.");
			}

			byte[] dstAddr;

			// mem init
			dstAddr = ip.GetAddressBytes();
			// VER, CMD, RSV and ATYP take 4 bytes, then the address, then the port in 2 bytes.
			// That is 10 bytes for IPv4 and 22 for IPv6.
			buf = new byte[6 + dstAddr.Length];

			// VER is always 5 in socks 5
			buf[nIndex++] = 5;

			// the CONNECT command
			buf[nIndex++] = 1;

			// Reserved byte
			buf[nIndex++] = 0;

			buf[nIndex++] =
				(ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?
				(byte)0x1 : (byte)0x4;

			for (int nCount = 0; nCount < dstAddr.Length; nCount++)
			{
				buf[nIndex++] = dstAddr[nCount];
			}

			// Port bytes are reversed into network order, as in the SOCKS4 request.
			for (int nCount = dstPort.Length - 1; nCount >= 0; nCount--)
			{
				buf[nIndex++] = dstPort[nCount];
			}

			return buf;
		}
		else
		{
			// 目的主机是域名
			byte[] dstAddr = System.Text.Encoding.ASCII.GetBytes(server.Server);
			byte[] realRequest;
			// 7 is the 4 header bytes, 1 length byte and 2 port bytes. For "mail.test" (9 bytes)
			// that is 16 bytes.
			realRequest = new byte[7 + dstAddr.Length];

			// VER is listed first
			realRequest[nIndex++] = 5;

			// CONNECT
			realRequest[nIndex++] = 1;

			// Reserved bytes
			realRequest[nIndex++] = 0;

			// DOMAIN NAME
			realRequest[nIndex++] = 0x3;

			realRequest[nIndex++] = (byte)dstAddr.Length;
			for (int nCount = 0; nCount < dstAddr.Length; nCount++)
			{
				realRequest[nIndex++] = dstAddr[nCount];
			}
			for (int nCount = dstPort.Length - 1; nCount >= 0; nCount--)
			{
				realRequest[nIndex++] = dstPort[nCount];
			}

			return realRequest;
		}
	}

	/// <summary>
	/// 构建 SOCKS5 用户名/密码验证请求
	/// </summary>
	/// <param name="server">SMTP 服务器</param>
	/// <returns>SOCKS5 用户名/密码验证请求</returns>
	private byte[] BuildSocks5AuthRequest(EASendMail.SmtpServer server)
	{
		int nIndex = 0;

		byte[] username = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyUser);
		byte[] password = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyPassword);

		byte[] buf;

		// Adds the version byte and the two length bytes. For user "u" and password "pw" that is 6
		// bytes.
		buf = new byte[username.Length + password.Length + 3];

		// SOCKS5 用户验证版本
		buf[nIndex++] = 0x01;

		// username length and username
		buf[nIndex++] = (byte)username.Length;
		for (int nCount = 0; nCount < username.Length; nCount++)
		{
			buf[nIndex++] = username[nCount];
		}

		// Password length and password
		buf[nIndex++] = (byte)password.Length;
		for (int nCount = 0; nCount < password.Length; nCount++)
		{
			buf[nIndex++] = password[nCount];
		}

		return buf;
	}

	/// <summary>
	/// 构建 SOCKS5 认证请求
	/// </summary>
	/// <param name="auth">启用身份验证</param>
	/// <returns>SOCKS5 认证请求</returns>
	private byte[] BuildSocks5MethodRequest(bool auth)
	{
		// SOCKS5 方法请求
		// 身份协商要求
		// SOCKS 版本 (X'05' /数字 5/)
		// 支持的身份验证方式数
		// 身份验证方式清单
		// 0x00 (NO AUTH) - 无认证
		// 0x02 (USERNAME/PASSWORD) - 用户名/密码认证
		byte[] buf = new byte[auth ? 4 : 3];
		int nBufIndex = 0;

		buf[nBufIndex++] = 0x05;
		// Method count: two methods (no-auth and user/password) when auth is true, else only
		// no-auth. With auth the request is {05, 02, 00, 02}.
		buf[nBufIndex++] = auth ? (byte)0x02 : (byte)0x01;
		buf[nBufIndex++] = 0x00;

		if (auth)
		{
			buf[nBufIndex++] = 0x02;
		}

		return buf;
	}

	/// <summary>
	/// 生成 HTTP 代理 CONNECT 请求
	/// </summary>
	/// <param name="server">SMTP 服务器</param>
	/// <param name="authorizationHeader">附加的代理认证头</param>
	/// <returns>HTTP 代理 CONNECT 请求</returns>
	private byte[] BuildHttpConnectRequest(EASendMail.SmtpServer server, string authorizationHeader = null)
	{
		StringBuilder connectionCommand = new StringBuilder();
		
		// Add the destination connection host
		connectionCommand.Append(string.Format("CONNECT {0}:{1}", server.Server, server.Port));
		// Add the HTTP version
		connectionCommand.Append(" HTTP/1.0");
		// the Host header is necessary.
		connectionCommand.Append(string.Format("\r\nHost: {0}:{1}", server.Server, server.Port));
		connectionCommand.Append("");
		// Ends the Host header line. The final CRLF below then ends the header block.
		connectionCommand.Append("\r\n");

		// If we have an authorization header, then we send it in the CONNECT command
		if (!string.IsNullOrEmpty(authorizationHeader))
		{
			connectionCommand.Append(authorizationHeader);
		}

		// send http request
		connectionCommand.Append("\r\n");
				
		return System.Text.Encoding.ASCII.GetBytes(connectionCommand.ToString());
	}

	/// <summary>
	/// 通过 HTTP 代理服务器发送邮件
	/// </summary>
	/// <param name="server">SMTP 服务器</param>
	private void ConnectHttpProxy(EASendMail.SmtpServer server)
	{
		List<ByteString> httpResultMessage;
		string strRespLine;
		byte[] clientProxyReq;

		int nResultCode;

		this.ConnectHost(server.SocksProxyServer,
			server.SocksProxyPort);

		// send proxy request
		clientProxyReq = this.BuildHttpConnectRequest(server, this.BuildHttpProxyAuthHeader(server));

		this.connectedStream.Write(clientProxyReq,
			0, clientProxyReq.Length);

		// http response first line
		httpResultMessage = this.ReadHttpResponse();

		strRespLine = httpResultMessage[0].ToString();
		nResultCode = GetStatusCode(httpResultMessage[0].GetBuffer());

		// Only a 4xx reply with both user name and password set leads to an authenticated retry.
		// Anything else fails with the proxy's status line.
		if (nResultCode != 200)
		{
			// retry for proxy authentication if proxy username/password set
			if (nResultCode >= 400
				&& nResultCode < 500
				&& server.SocksProxyUser.Length > 0
				&& server.SocksProxyPassword.Length > 0)
			{
				// The method list is upper-cased and semicolon-joined, so this is a substring
				// test. For example, "BASIC REALM=X;" matches.
				if (GetProxyAuthMethods(httpResultMessage).IndexOf("BASIC") != -1)
				{
					// 响应正文长度为零时重新建立连接
					if (this.HasZeroLengthBody(httpResultMessage))
					{
						// reset the tcp connection
						this.ConnectHost(server.SocksProxyServer,
							server.SocksProxyPort);
					}

					// Send connect request back to http proxy with basic authentication
					this.AuthenticateHttpProxy(server);
				}
				else
				{
					throw new EASendMail.ProxyServerException(nResultCode, strRespLine + ", SOCKS 4(a) proxy server only supports BASIC authentication mode.");
				}
			}
			else
			{
				throw new EASendMail.ProxyServerException(nResultCode, strRespLine);
			}
		}
	}

	/// <summary>
	/// 判断 HTTP 代理响应是否声明了零长度的正文
	/// </summary>
	/// <param name="responeLines">HTTP响应行</param>
	/// <returns>返回正文长度是否为零的判断</returns>
	private bool HasZeroLengthBody(System.Collections.Generic.IEnumerable<ByteString> responeLines)
	{
		ByteString contentLengthIdentifier = new ByteString("CONTENT-LENGTH:", Encoding.UTF8);
		ByteString transferEncodingIdentifier = new ByteString("TRANSFER-ENCODING", Encoding.UTF8);

		// check the length headers of the reply
		foreach (ByteString responeLine in responeLines)
		{
			if (ByteString.CompareRange(
				responeLine,
				0,
				contentLengthIdentifier,
				0,
				contentLengthIdentifier.Length,
				true) == 0)
			{
				ByteString lengthValue = responeLine.Substring(
					contentLengthIdentifier.Length).Trim();
				if (ByteString.Compare(lengthValue, (ByteString)"0", true) == 0)
				{
					return true;
				}
			}
			else if (ByteString.CompareRange(
				responeLine,
				0,
				transferEncodingIdentifier,
				0,
				transferEncodingIdentifier.Length,
				true) == 0)
			{
				ByteString transferEncodingValue = responeLine.Substring(
					transferEncodingIdentifier.Length).Trim();
				if (ByteString.Compare(transferEncodingValue, (ByteString)"0", true) == 0)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// 构建 HTTP 代理认证头
	/// </summary>
	/// <param name="server">SMTP 服务器</param>
	/// <returns>HTTP 代理认证头，未设置用户名或密码时返回 null</returns>
	private string BuildHttpProxyAuthHeader(EASendMail.SmtpServer server)
	{
		// authenication for proxy
		if (string.IsNullOrEmpty(server.SocksProxyUser)
			|| string.IsNullOrEmpty(server.SocksProxyPassword))
		{
			return null;
		}

		byte[] userBuffer = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyUser);
		byte[] pwdBuffer = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyPassword);

		// Forms "user:password", for example "u:p", which is then Base64 encoded for the Basic
		// scheme.
		byte[] input = new byte[userBuffer.Length + 1 + pwdBuffer.Length];
		System.Buffer.BlockCopy(userBuffer, 0, input, 0, userBuffer.Length);

		input[userBuffer.Length] = (byte)':';
		System.Buffer.BlockCopy(pwdBuffer, 0, input, userBuffer.Length + 1, pwdBuffer.Length);

		return string.Format("Proxy-authorization: Basic {0}\r\n",
			Base64Codec.Encode(input, 0, input.Length, false, 76));
	}

	/// <summary>
	/// 向已连接的 HTTP 代理发送 CONNECT 请求
	/// </summary>
	/// <param name="server">SMTP 服务器</param>
	private void SendHttpConnectRequest(EASendMail.SmtpServer server)
	{
		List<ByteString> respMsg;
		byte[] clientProxyReq;

		string strRespLine;
		int nResultCode;

		// authenication for proxy
		string strProxyAuth = this.BuildHttpProxyAuthHeader(server);

		clientProxyReq = this.BuildHttpConnectRequest(server, strProxyAuth);

		// send proxy request
		this.connectedStream.Write(clientProxyReq,
			0, clientProxyReq.Length);

		// http response first line
		respMsg = this.ReadHttpResponse();

		strRespLine = respMsg[0].ToString();
		nResultCode = GetStatusCode(respMsg[0].GetBuffer());

		if (nResultCode != 200)
		{
			throw new EASendMail.ProxyServerException(nResultCode, strRespLine);
		}
	}


	/// <summary>
	/// 从 HTTP 代理服务器响应中获取认证请求
	/// </summary>
	/// <param name="responeLines">HTTP 代理服务器响应</param>
	private ByteString GetProxyAuthParameter(System.Collections.Generic.IEnumerable<ByteString> responeLines)
	{
		ByteString strAuthStr = new ByteString("Proxy-Authenticate:", Encoding.UTF8);
		int nIndex;

		foreach (ByteString responeLine in responeLines)
		{
			// find the Authentication mode line, such as "Proxy-Authentication: NTLM"
			if (ByteString.CompareRange(
				responeLine,
				0,
				strAuthStr,
				0,
				strAuthStr.Length,
				true) == 0)
			{
				ByteString authCode = responeLine.Substring(
					strAuthStr.Length).Trim();

				// 32 is the space character. Only the text after the scheme name is kept, so
				// "Basic realm=x" gives "realm=x". With no space the whole value is kept.
				nIndex = authCode.IndexOfByte(32);
				if (nIndex != -1)
				{
					authCode = authCode.Substring(nIndex + 1);
				}

				return authCode;
			}
		}

		return ByteString.Empty;
	}

	/// <summary>
	/// 使用 BASIC 认证通过 HTTP 代理发送邮件
	/// </summary>
	/// <param name="server">SMTP 服务器</param>
	private void AuthenticateHttpProxy(EASendMail.SmtpServer server)
	{
		byte[] clientProxyReq;

		List<ByteString> httpResultMessage;
		string strRespLine;
		int nResultCode;

		EASendMail.SspiClient authenticationModule = new EASendMail.SspiClient();
		try
		{
			authenticationModule.Initialize(
				"BASIC",
				server.SocksProxyUser,
				server.SocksProxyPassword);

			byte[] input = authenticationModule.NextToken(null);
			string strProxyAuth = string.Format("Proxy-authorization: Basic {0}\r\n",
				Base64Codec.Encode(input, 0, input.Length, false, 76));

			clientProxyReq = this.BuildHttpConnectRequest(server, strProxyAuth);

			// send proxy request
			this.connectedStream.Write(clientProxyReq,
				0, clientProxyReq.Length);

			// http response first line
			httpResultMessage = this.ReadHttpResponse();

			strRespLine = httpResultMessage[0].ToString();
			nResultCode = GetStatusCode(httpResultMessage[0].GetBuffer());

			// 200 means the tunnel is open and connectedStream now leads to the SMTP server.
			if (nResultCode == 200)
			{
				return;
			}
			// A second 4xx is answered once with a response built from the proxy's challenge. Any
			// further failure is final.
			if (nResultCode >= 400
				&& nResultCode < 500)
			{
				// proxy authentication required
				ByteString authModuleParameter
					= this.GetProxyAuthParameter(httpResultMessage);
				// Without a challenge parameter there is nothing to answer, so the reply is
				// reported as a failure.
				if (ByteString.IsNullOrEmpty(authModuleParameter))
				{
					throw new EASendMail.ProxyServerException(nResultCode, strRespLine);
				}

				input = authenticationModule.NextToken(
					Base64Codec.Decode(authModuleParameter.GetBuffer(),
						0, authModuleParameter.Length)
					);

				strProxyAuth = string.Format("Proxy-authorization: Basic {0}\r\n",
					Base64Codec.Encode(input, 0, input.Length, false, 76));

				clientProxyReq = this.BuildHttpConnectRequest(server, strProxyAuth);

				// send proxy request
				this.connectedStream.Write(clientProxyReq,
					0, clientProxyReq.Length);

				// http response first line
				httpResultMessage = this.ReadHttpResponse();

				strRespLine = httpResultMessage[0].ToString();
				nResultCode = GetStatusCode(httpResultMessage[0].GetBuffer());

				if (nResultCode != 200)
				{
					throw new EASendMail.ProxyServerException(nResultCode, strRespLine);
				}
			}
			else
			{
				throw new EASendMail.ProxyServerException(nResultCode, strRespLine);
			}
		}
		finally
		{
			// Runs on every path, including the throws above.
			authenticationModule.Release();
		}
	}

	/// <summary>
	/// 收集 HTTP 代理服务器响应中的认证方式
	/// </summary>
	/// <param name="responeLines">HTTP 响应行</param>
	/// <returns>以分号分隔的大写认证方式列表</returns>
	private static string GetProxyAuthMethods(System.Collections.Generic.IEnumerable<ByteString> responeLines)
	{
		string strPercent = "";
		ByteString strAuthStr =
			new ByteString("Proxy-Authenticate:", Encoding.UTF8);

		foreach (ByteString responeLine in responeLines)
		{
			// find the Authentication mode line, such as "Proxy-Authentication: NTLM"
			if (ByteString.CompareRange(
				responeLine,
				0,
				strAuthStr,
				0,
				strAuthStr.Length,
				true) == 0)
			{
				strPercent += responeLine.Substring(
					strAuthStr.Length).Trim().ToString().ToUpper();
				strPercent += ";";
			}
		}
		return strPercent;
	}

	/// <summary>
	/// 从 HTTP 代理服务器第一行响应语句中获取响应代码
	/// </summary>
	/// <param name="responeLine">第一行响应语句</param>
	/// <returns>返回响应代码，解析响应失败时返回 500 为错误代码</returns>
	private static int GetStatusCode(byte[] responeLine)
	{
		// 500 is returned whenever the line cannot be parsed. This also means a garbled reply is
		// never treated as 200.
		int nRetCode = 500;
		ByteString responeLineStr = (ByteString)responeLine;

		// Space or tab separates the fields. For "HTTP/1.0 407 Proxy Authentication Required" the
		// code is 407, and a line with only "HTTP/1.0 407" also gives 407.
		int firstSpace = responeLineStr.IndexOfAny(new byte[] { 0x20, 0x09 });
		if (firstSpace == -1)
		{
			return nRetCode;
		}
		else
		{
			// 跳过 HTTP/1.1 空格
			responeLineStr = responeLineStr.Substring(firstSpace + 1).Trim();
		}

		string strResult;
		int secondSpace = responeLineStr.IndexOfAny(new byte[] { 0x20, 0x09 });
		if (secondSpace != -1)
		{
			strResult = responeLineStr.Substring(0, secondSpace).ToString();
		}
		else
		{
			// 只有响应代码
			strResult = responeLineStr.ToString();
		}

		if (ParseHelper.TryParseInt32(strResult, out nRetCode))
		{
			return nRetCode;
		}
		else
		{
			return 500;
		}
	}

	/// <summary>
	/// 获取 HTTP 代理服务器的响应行
	/// </summary>
	private System.Collections.Generic.List<ByteString> ReadHttpResponse()
	{
		System.Collections.Generic.List<ByteString> respMsg
			= new System.Collections.Generic.List<ByteString>();

		// Stays 0 when no length header is found or its value cannot be parsed, and then no body
		// is skipped.
		int blength = 0;

		ByteString statusIdentifier = new ByteString("\0AAyAAA", Encoding.UTF8);

		// 读取 HTTP 响应行
		ByteString respLine;
		for (; ; )
		{
			respLine = this.connectedStream.ReadLine();

			if (ByteString.IsNewLine(respLine))
			{
				break;
			}

			// 计算后续数据的长度
			if (ByteString.CompareRange(
			respLine,
			0,
			statusIdentifier,
			0,
			statusIdentifier.Length,
			true) == 0)
			{
				// A later matching header overwrites an earlier one's value.
				if (ParseHelper.TryParseInt32(
					respLine.Substring(
						statusIdentifier.Length).Trim().ToString(),
					out blength) == false)
				{
					// 忽略了数据的长度
					blength = 0;
				}
			}

			respMsg.Add(respLine);
		}

		// 释放末端响应行 "\r\n"
		this.connectedStream.RestoreBufferedData();


		// 忽略响应正文
		int nNeedRead = blength;
		// The body is read and dropped in pieces of at most 4096 bytes, so the next request's
		// reply starts at the right place on the stream.
		while (nNeedRead > 0)
		{
			// 读取响应体
			// 最多不超过 4096 字符
			byte[] buffer = new byte[4096 + 1];
			int read = this.connectedStream.Read(
				buffer, 0, (nNeedRead > 4096) ? 4096 : nNeedRead);

			nNeedRead -= read;
		}

		return respMsg;
	}

	#endregion
}
