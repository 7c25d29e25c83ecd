using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using EASendMail;

/// <summary>
/// Establishes a connection through the SOCKS proxy.
/// </summary>
class SmtpConnector {
	private SmtpClient smtp;
	private zdblabam streams;
	private Socket socket;
	private SmtpServer currentServer = (SmtpServer)"";

	private SmtpConnector(SmtpClient smtp) {
		this.smtp = smtp;
	}

	/// <summary>
	/// Disposes this instance.
	/// </summary>
	private void Close() {
		if (streams != null) {
			streams.Dispose();
			streams = null;
		}

		if (socket != null) {
			try {
				socket.Shutdown(SocketShutdown.Both);
			} catch {
			} finally {
				socket.Close();
				socket = null;
			}
		}
	}

	/// <summary>
	/// Establishes a connection through the SmtpServer host.
	/// </summary>
	/// <param name="smtp">The instance of the class SmtpClient.</param>
	/// <param name="server">The SMTP server.</param>
	/// <returns>Stream reader and writer.</returns>
	public static zdblabam Connect(SmtpClient smtp, SmtpServer server) {
		var a = new SmtpConnector(smtp);

		try {
			a.ConnectServer(server);
			// Detaching before the finally block runs keeps Close from disposing the streams that
			// are handed to the caller; only an unconnected or failed attempt gets cleaned up
			// here.
			return a.DetachStreams();
		} finally {
			a.Close();
		}
	}

	/// <summary>
	/// Establishes a connection through the SmtpServer host.
	/// </summary>
	/// <param name="smtp">The instance of the class SmtpClient.</param>
	/// <param name="servers">The SMTP server list.</param>
	/// <returns>Stream reader and writer.</returns>
	public static zdblabam ConnectFirst(SmtpClient smtp, SmtpServer[] servers) {
		var a = new SmtpConnector(smtp);

		try {
			a.ConnectServers(servers);
			return a.DetachStreams();
		} finally {
			a.Close();
		}
	}

	/// <summary>
	/// Detaches the connected streams from this instance.
	/// </summary>
	/// <returns>The connected streams.</returns>
	private zdblabam DetachStreams() {
		if (streams == null)
			throw new SocketException((int)SocketError.NotConnected);

		zdblabam a = streams;
		streams = null;
		return a;
	}

	/// <summary>
	/// Establishes a connection through the SmtpServer host.
	/// </summary>
	/// <param name="hostList">The list of SmtpServer host.</param>
	/// <param name="port">The port number of the remote host to connect to.</param>
	private void ConnectHosts(string[] hostList, int port) {
		if ((hostList == null) || (hostList.Length == 0))
			throw new SocketException((int)SocketError.HostNotFound);

		for (int i = 0; i < hostList.Length; i++) {
			try {
				ConnectHost(hostList[i], port);
			} catch (Exception ex) {
				// A terminated session stops the search at once. Any other failure moves on to the
				// next host, and only the failure of the last host reaches the caller.
				if ((ex is SmtpTerminatedException) || i == hostList.Length - 1)
					throw;

				continue;
			}

			break;
		}
	}

	/// <summary>
	/// Establishes a connection through the SmtpServer host.
	/// </summary>
	/// <param name="host">The SmtpServer host or IP address.</param>
	/// <param name="port">The port number of the remote host to connect to.</param>
	private void ConnectHost(string host, int port) {
		IPAddress a;
		if (zdblaazm.zggiojfp(host, out a)) {
			ConnectAddress(a, port);
		} else {
			IPAddress[] list = Dns.GetHostEntry(host).AddressList;
			if ((list == null) || (list.Length == 0))
				throw new SocketException((int)SocketError.HostNotFound);
			// Filtering can leave an empty list, for example a host with only IPv6 addresses under
			// IPv6_Disable. ConnectAddresses then throws HostNotFound.
			list = FilterAddresses(list, this.smtp.IPv6Policy);
			ConnectAddresses(list, port);
		}
	}

	/// <summary>
	/// Filter IP address by ip version policy.
	/// </summary>
	/// <param name="list">IP address list.</param>
	/// <param name="policy">IPv6 policy options.</param>
	/// <returns>The filtered IP address list.</returns>
	private static IPAddress[] FilterAddresses(IPAddress[] list, IPv6PolicyOptions policy) {
		// Auto keeps the resolver's order. IPv6_Disable drops IPv6. Any other policy reorders the
		// list: for example v4a, v6a, v4b becomes v6a, v4a, v4b. Nothing is removed in that case.
		if (policy == IPv6PolicyOptions.Auto)
			// default.
			return list;

		var a = new List<IPAddress>();
		if (policy == IPv6PolicyOptions.IPv6_Disable) {
			// not including IPv6.
			for (int i = 0; i < list.Length; i++) {
				IPAddress address = list[i];
				if (address.AddressFamily != AddressFamily.InterNetworkV6)
					a.Add(address);
			}

			return a.ToArray();
		}

		// Add IPv6 as higher priority.
		for (int i = 0; i < list.Length; i++) {
			IPAddress address = list[i];
			if (address.AddressFamily == AddressFamily.InterNetworkV6)
				a.Add(address);
		}

		// Add IPv4 address to the list after the IPv6.
		for (int i = 0; i < list.Length; i++) {
			IPAddress address = list[i];
			if (address.AddressFamily == AddressFamily.InterNetwork)
				a.Add(address);
		}

		// Add the other addresses at the end.
		for (int i = 0; i < list.Length; i++) {
			IPAddress address = list[i];
			if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6)
				a.Add(address);
		}

		return a.ToArray();
	}

	/// <summary>
	/// Establishes a connection through the SmtpServer host.
	/// </summary>
	/// <param name="hostList">The host IP address list.</param>
	/// <param name="port">The port number of the remote host to connect to.</param>
	private void ConnectAddresses(IPAddress[] hostList, int port) {
		if ((hostList == null) || (hostList.Length == 0))
			throw new SocketException((int)SocketError.HostNotFound);

		for (int i = 0; i < hostList.Length; i++) {
			try {
				ConnectAddress(hostList[i], port);
				this.smtp.zgrmyxjp.zpiopqku(dblabat.zxaaqwex(19093));
			} catch (Exception ex) {
				// Same rule as for hosts: a termination is rethrown at once, and other errors are
				// logged and the next address is tried, until the last one fails.
				if ((ex is SmtpTerminatedException) || i == hostList.Length - 1)
					throw;

				this.smtp.zgrmyxjp.zpiopqkv(ex.Message);

				continue;
			}

			break;
		}
	}

	/// <summary>
	/// Establishes a connection through the SmtpServer host.
	/// </summary>
	/// <param name="address">The IP address of the remote host.</param>
	/// <param name="port">The port number of the remote host to connect to.</param>
	private void ConnectAddress(IPAddress address, int port) {
		CreateSocket(address);

		var a = new IPEndPoint(address, port);
		IAsyncResult result = socket.BeginConnect(a, null, null);
		// The connect waits in 100 ms steps so that the client can run its own check between
		// waits; an exception thrown there ends the attempt.
		while (!result.AsyncWaitHandle.WaitOne(100, false))
			this.smtp.zkcpdltf();

		socket.EndConnect(result);

		// The socket now belongs to the streams object. Clearing the field keeps Close from
		// shutting down a socket that the returned streams still use.
		streams = zdblabam.zgyvxedh(this.smtp, socket, currentServer);
		socket = null;
	}

	/// <summary>
	/// Creates the socket and binds it to the local end point.
	/// </summary>
	/// <param name="address">The IP address of the remote host.</param>
	private void CreateSocket(IPAddress address) {
		// Disposes whatever a previous attempt left behind, so each address starts with a fresh
		// socket and no stale streams.
		Close();

		this.socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

		// A bind end point is only used when its address family matches the target. If the IPv4
		// end point matches, the IPv6 one is never looked at. If neither matches, the system picks
		// the local address.
		if (this.smtp.BindEndPoint != null) {
			if (address.AddressFamily == this.smtp.BindEndPoint.AddressFamily) {
				this.socket.Bind(this.smtp.BindEndPoint);
				return;
			}
		}

		if (this.smtp.BindEndPoint6 != null) {
			if (address.AddressFamily == this.smtp.BindEndPoint6.AddressFamily) {
				this.socket.Bind(this.smtp.BindEndPoint6);
			}
		}
	}

	/// <summary>
	/// Establishes connection to SMTP server.
	/// </summary>
	/// <param name="servers">The SMTP server list.</param>
	private void ConnectServers(SmtpServer[] servers) {
		for (int i = 0; i < servers.Length; i++) {
			try {
				ConnectServer(servers[i]);
			} catch (Exception ex) {
				// Servers are tried in array order, and the first one that connects wins. An empty
				// array throws nothing, and DetachStreams then reports NotConnected.
				if ((ex is SmtpTerminatedException) || i == servers.Length - 1)
					throw;

				continue;
			}

			break;
		}
	}

	/// <summary>
	/// Connects to a SMTP server.
	/// </summary>
	/// <param name="server">An instance of SmtpServer.</param>
	private void ConnectServer(SmtpServer server) {
		if (server == null)
			throw new ArgumentNullException(dblabat.zxaaqwex(19000));

		this.smtp.zgrmyxjp.zpiopqkx(server.ToConversationString());

		// This is recorded before connecting, so the streams created in ConnectAddress are tied to
		// this server even when the connection goes through a proxy.
		currentServer = server;
		this.smtp.CurrentSmtpServer = server;

		if (!string.IsNullOrEmpty(server.SocksProxyServer)) {
			this.smtp.zgrmyxjp.zpiopqku(string.Format(dblabat.zxaaqwex(18955), server.SocksProxyServer, server.SocksProxyPort));
			ConnectProxy(server);
		} else {
			this.smtp.zgrmyxjp.zpiopqku(string.Format(dblabat.zxaaqwex(14273), server.Server, server.Port));
			ConnectHost(server.Server, server.Port);
		}
	}

	private void ConnectProxy(SmtpServer server) {
		SocksProxyProtocol a = server.ProxyProtocol;

		if (a == SocksProxyProtocol.Socks4) {
			this.ConnectSocks4(server);
		} else if (a == SocksProxyProtocol.Socks5) {
			this.ConnectSocks5(server);
		} else {
			// Any protocol value other than Socks4 or Socks5 is handled as an HTTP CONNECT proxy.
			this.ConnectHttpProxy(server);
		}
	}

	/// <summary>
	/// Connects SOCKS 4 proxy and SMTP server.
	/// </summary>
	private void ConnectSocks4(SmtpServer server) {
		IPAddress ip;
		// SOCKS 4 carries only a 4-byte IPv4 address, so the target is resolved here and IPv6
		// targets are rejected.
		if (zdblaazm.zggiojfp(server.Server, out ip)) {
			if (ip.AddressFamily != AddressFamily.InterNetwork)
				throw new Exception(dblabat.zxaaqwex(14296));

			this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
			SendSocks4Request(ip, server.Port, server.SocksProxyUser);
		} else {
			bool hasIPv4 = false;

			IPHostEntry hostEntry = Dns.GetHostEntry(server.Server);
			for (int i = 0; i < hostEntry.AddressList.Length; i++) {
				try {
					if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork) {
						// A new proxy connection is opened for each IPv4 address tried, because a
						// rejected request leaves the old one unusable.
						this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

						this.SendSocks4Request(hostEntry.AddressList[i], server.Port, server.SocksProxyUser);

						hasIPv4 = true;
						break;
					}
				} catch (Exception ex) {
					// Non-IPv4 entries are skipped without connecting. If the last entry is not
					// IPv4, no error is rethrown, and the check below reports that no IPv4 address
					// was found.
					if ((ex is SmtpTerminatedException) || i == hostEntry.AddressList.Length - 1)
						throw;
				}
			}

			if (!hasIPv4)
				throw new Exception(dblabat.zxaaqwex(14296));
		}
	}

	/// <summary>
	/// Puts the connect request into a SOCKS 4 packet.
	/// </summary>
	/// <param name="ip">Server IP address.</param>
	/// <param name="port">Specified a port number.</param>
	/// <param name="username">The socks proxy user.</param>
	/// <returns>The request bytes.</returns>
	private byte[] BuildSocks4Request(IPAddress ip, int port, string username) {
		byte[] usernameBytes = System.Text.Encoding.ASCII.GetBytes(username);
		// The request is 9 bytes plus the user name: version, command, 2 port bytes, 4 address
		// bytes, and a zero terminator. Example: user "ab" gives 11 bytes.
		byte[] request = new byte[9 + usernameBytes.Length];
		int index = 0;
		request[index++] = 4; // version
		request[index++] = 1; // command
		// BitConverter follows the machine byte order. Copying the bytes in reverse gives network
		// order on little-endian hosts, so port 25 becomes 0x00 0x19.
		byte[] portBytes = BitConverter.GetBytes((ushort)port);
		int i;
		for (i = portBytes.Length - 1; i >= 0; i--)
			request[index++] = portBytes[i];

		byte[] ipAddressBytes = ip.GetAddressBytes();
		for (i = 0; i < ipAddressBytes.Length; i++)
			request[index++] = ipAddressBytes[i];

		for (i = 0; i < usernameBytes.Length; i++)
			request[index++] = usernameBytes[i];

		request[index] = 0;

		return request;
	}

	/// <summary>
	/// Socks4 protocol reply. A status field of 90 indicates a success, and any other value means failure.
	/// </summary>
	/// <param name="buffer">8-byte array from proxy server.</param>
	private void CheckSocks4Reply(byte[] buffer) {
		byte code = buffer[1];
		switch (code) {
			case 90: // "Request granted"
				return;
			case 91: // "Request rejected or failed"
				throw new ProxyServerException(code, dblabat.zxaaqwex(12434));
			case 92: // "Request failed because client is running identd"
				throw new ProxyServerException(code, dblabat.zxaaqwex(12352));
			case 93: // "Request failed because client's auth credentials were invalid"
				throw new ProxyServerException(code, dblabat.zxaaqwex(12686));
			default: // unknown.
				throw new ProxyServerException(code, dblabat.zxaaqwex(12590));
		}
	}

	/// <summary>
	/// SOCKS 4 proxy server connect.
	/// </summary>
	private void SendSocks4Request(IPAddress ip, int port, string username) {
		// Compose Command.
		byte[] request = this.BuildSocks4Request(ip, port, username);

		// Send command to proxy server.
		streams.zgyvxedi(request, 0, request.Length);

		byte[] reply = new byte[8];
		// The SOCKS 4 reply always has 8 bytes. Only byte 1 holds the status, and the rest is read
		// only to take it off the stream.
		streams.zgyvxedz(reply, 0, reply.Length, true);
		this.CheckSocks4Reply(reply);
	}

	/// <summary>
	/// SOCKS Protocol Version 5, also known as Socksv5.
	/// </summary>
	private void ConnectSocks5(SmtpServer svr) {
		this.ConnectHost(svr.SocksProxyServer, svr.SocksProxyPort);

		// The user name/password method is offered only when both are non-empty. Both must be
		// non-null here, or Length throws.
		byte[] greeting = this.BuildSocks5Greeting(svr.SocksProxyUser.Length > 0 && svr.SocksProxyPassword.Length > 0);

		// Client greets the Socks5 server with the header, handshake data, and sends to connected server.
		streams.zgyvxedi(greeting, 0, greeting.Length);

		// Server responds with a 2-byte array.
		byte[] reply = new byte[2];
		streams.zgyvxedz(reply, 0, reply.Length, true);

		// No acceptable authentication method.
		if (reply[1] == 255)
			throw new ProxyServerException(255, dblabat.zxaaqwex(12566));

		// Username/password authentication.
		if (reply[1] == 2) {
			// The proxy may ask for user name/password even when it was not offered. Without both
			// values, this fails before sending empty credentials.
			if ((svr.SocksProxyUser.Length == 0) || (svr.SocksProxyPassword.Length == 0))
				throw new ProxyServerException(2, dblabat.zxaaqwex(12965));

			byte[] token = this.BuildSocks5Credentials(svr);

			// Send username and password to ensure to be accepted.
			streams.zgyvxedi(token, 0, token.Length);

			byte[] accept = new byte[2];
			streams.zgyvxedz(accept, 0, accept.Length, true);

			if (accept[1] != 0)
				throw new ProxyServerException(accept[1], dblabat.zxaaqwex(12837));
		}

		byte[] connect = this.BuildSocks5Request(svr);

		// Socks5 Protocol Version 5 establish connection to the specified destination server. 
		streams.zgyvxedi(connect, 0, connect.Length);

		var info = new byte[5];
		streams.zgyvxedz(info, 0, info.Length, true);

		this.CheckSocks5Reply(info);

		// The 5 bytes read so far are version, status, reserved, address type and the first
		// address byte. The rest of the reply is the remaining address bytes plus 2 port bytes.
		// For IPv4 that is 3+2=5, for IPv6 15+2=17, and for a domain name it is its length byte
		// plus 2.
		var remain = new byte[this.GetSocks5ReplyLength(info)];

		// The bound address is not used. It is read only so that the next data on the stream is
		// the tunnelled server's own traffic.
		streams.zgyvxedz(remain, 0, remain.Length, true);
	}

	/// <summary>
	/// Gets the length of the rest of the SOCKS 5 reply.
	/// </summary>
	private int GetSocks5ReplyLength(byte[] buffer) {
		int addressType = buffer[3];
		if (addressType == 1)
			return 5;
		if (addressType == 4)
			return 17;
		else
			return buffer[4] + 2;
	}

	/// <summary>
	/// Socks5 reply.
	/// </summary>
	/// <param name="buffer">Server return bytes.</param>
	private void CheckSocks5Reply(byte[] buffer) {
		byte code = buffer[1];
		if (code == 0) // success.
			return;

		switch (code) { // failure.
			case 1:
				throw new ProxyServerException(code, dblabat.zxaaqwex(13207));
			case 2:
				throw new ProxyServerException(code, dblabat.zxaaqwex(13081));
			case 3:
				throw new ProxyServerException(code, dblabat.zxaaqwex(13180));
			case 4:
				throw new ProxyServerException(code, dblabat.zxaaqwex(13137));
			case 5:
				throw new ProxyServerException(code, dblabat.zxaaqwex(15507));
			case 6:
				throw new ProxyServerException(code, dblabat.zxaaqwex(15381));
			case 7:
				throw new ProxyServerException(code, dblabat.zxaaqwex(15627));
			case 8:
				throw new ProxyServerException(code, dblabat.zxaaqwex(15714));
			default:
				throw new ProxyServerException(code, dblabat.zxaaqwex(15742));
		}
	}

	/// <summary>
	/// Creates Socks5 command structure.
	/// </summary>
	/// <param name="server">Specified a server.</param>
	private byte[] BuildSocks5Request(SmtpServer server) {
		byte[] targetPortbytes = BitConverter.GetBytes((ushort)server.Port);

		IPAddress serverIp;
		if (zdblaazm.zggiojfp(server.Server, out serverIp)) {
			if (serverIp.AddressFamily != AddressFamily.InterNetwork && serverIp.AddressFamily != AddressFamily.InterNetworkV6)
				throw new Exception(dblabat.zxaaqwex(16038));

			byte[] addresses = serverIp.GetAddressBytes();

			byte[] result = new byte[6 + addresses.Length];
			int index = 0;
			result[index++] = 0x05; // version.
			result[index++] = 0x01; // command code establish a TCP/IP stream connection.
			result[index++] = 0x00; // reserved.

			// Address type 1 is IPv4 and 4 is IPv6. The result is 6 bytes plus the address: 10 for
			// IPv4 and 22 for IPv6.
			result[index++] = serverIp.AddressFamily == AddressFamily.InterNetwork ? (byte)0x01 : (byte)0x04;

			for (int i = 0; i < addresses.Length; i++)
				result[index++] = addresses[i];

			for (int i = targetPortbytes.Length - 1; i >= 0; i--)
				result[index++] = targetPortbytes[i];

			return result;
		} else {
			// A host that is not an IP literal is sent as a domain name, so the proxy resolves it
			// rather than this machine. The length is a single byte, so names longer than 255
			// bytes are cut short in that field.
			byte[] hostnamebytes = System.Text.Encoding.ASCII.GetBytes(server.Server);

			byte[] result = new byte[7 + hostnamebytes.Length];
			int index = 0;
			result[index++] = 0x05; // version.
			result[index++] = 0x01; // command code establish a TCP/IP stream connection.
			result[index++] = 0x00; // reserved.

			result[index++] = 0x03; // address type. Domain name.
			result[index++] = (byte)hostnamebytes.Length;

			for (int i = 0; i < hostnamebytes.Length; i++)
				result[index++] = hostnamebytes[i];

			for (int i = targetPortbytes.Length - 1; i >= 0; i--)
				result[index++] = targetPortbytes[i];

			return result;
		}
	}

	/// <summary>
	/// Builds the username/password authentication request.
	/// </summary>
	/// <param name="server">The server with the SOCKS proxy credentials.</param>
	private byte[] BuildSocks5Credentials(SmtpServer server) {
		byte[] username = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyUser);
		byte[] password = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyPassword);

		// +----+------+----------+------+----------+
		// |VER | ULEN |  UNAME   | PLEN |  PASSWD  |
		// +----+------+----------+------+----------+
		// | 1  |  1   | 1 to 255 |  1   | 1 to 255 |
		// +----+------+----------+------+----------+
		byte[] token = new byte[username.Length + password.Length + 3];

		int index = 0;
		token[index++] = 0x01;
		// Each length fits in one byte. The caller has already required that neither field is
		// empty.
		token[index++] = (byte)username.Length;
		for (int i = 0; i < username.Length; i++)
			token[index++] = username[i];
		token[index++] = (byte)password.Length;
		for (int i = 0; i < password.Length; i++)
			token[index++] = password[i];

		return token;
	}

	/// <summary>
	/// Sends an initial greeting. This consists of a version identifier/method selection message. Return bytes.
	/// </summary>
	/// <param name="auth">Test username/password authentication method.</param>
	private byte[] BuildSocks5Greeting(bool auth) {
		// +----+----------+----------+
		// |VER | NMETHODS | METHODS  |
		// +----+----------+----------+
		// | 1  |   1      | 1 to 255 |
		// +----+----------+----------+
		//
		// Where,
		//
		// o  VER is set to X'05' for this version of the protocol.
		//
		// o  NMETHODS: The number of method identifier octets that appear in
		//              the METHODS field.
		//
		// o  METHODS: This is the list of codes for the authentication
		//             methods preferred by the client, one octet for method.
		// 
		//    X'00' NO AUTHENTICATION REQUIRED
		//    X'01' GSSAPI
		//    X'02' USERNAME/PASSWORD
		//    X'03' to X'7F' IANA ASSIGNED
		//    X'80' to X'FE' RESERVED FOR PRIVATE METHODS
		//    X'FF' NO ACCEPTABLE METHODS.
		byte[] greeting = new byte[auth ? 4 : 3];

		int index = 0;
		greeting[index++] = 5;                // version number.
		// The method "no authentication" is always offered first. User name/password is added as a
		// second method only when credentials exist.
		greeting[index++] = auth ? (byte)2 : (byte)1; // number of methods.
		greeting[index++] = 0;                // no authentication.
		if (auth)
			greeting[index++] = 2;              // username/password.

		return greeting;
	}

	// for HTTP tunneling.
	private byte[] BuildConnectRequest(SmtpServer server, string authorization = null) {
		var request = new System.Text.StringBuilder();

		request.Append(string.Format(dblabat.zxaaqwex(15971), server.Server, server.Port));
		request.Append(dblabat.zxaaqwex(14969));
		request.Append(string.Format(dblabat.zxaaqwex(10059), server.Server, server.Port));
		request.Append(dblabat.zxaaqwex(15939));
		request.Append(dblabat.zxaaqwex(10086));

		if (!string.IsNullOrEmpty(authorization)) {
			request.Append(authorization);
		}

		request.Append(dblabat.zxaaqwex(10075));

		return System.Text.Encoding.ASCII.GetBytes(request.ToString());
	}

	/// <summary>
	/// Connects to the server through the HTTP proxy.
	/// </summary>
	/// <param name="server">The server with the HTTP proxy settings.</param>
	private void ConnectHttpProxy(SmtpServer server) {
		this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

		// Basic credentials, when present, go with the first CONNECT. NTLM is tried only if the
		// proxy then answers with a 4xx status.
		var request = this.BuildConnectRequest(server, this.BuildBasicAuthorization(server));

		// Send Connect method to the Http proxy.
		streams.zgyvxedi(request, 0, request.Length);

		// Check Status code.
		List<zdblaayu> statusLines = this.ReadHeaders();

		string statusLine = statusLines[0].ToString();

		// Only the first header line holds the status line. A line that cannot be parsed counts as
		// 500 and ends up as a proxy error.
		int statusCode = GetStatusCode(statusLines[0].zhdviynq());

		if (statusCode == 200) {
			// OK.
			// The server has connected to the host and port specified in the CONNECT request.
			// The connection is established and the headers have been skipped over. 
			// The client can write data and it will be forwarded on unchanged.
		} else if (statusCode >= 400 && statusCode < 500) {
			// Proxy Authentication required.
			if ((server.SocksProxyUser.Length == 0) || (server.SocksProxyPassword.Length == 0))
				throw new ProxyServerException(statusCode, statusLine);

			var matches = GetAuthenticateMethods(statusLines);
			// Only NTLM is tried after a 4xx. When the proxy offers only other schemes, the
			// connection fails with the status line, since Basic was already sent.
			if (matches.IndexOf(dblabat.zxaaqwex(8596)) != -1) {
				// A proxy that closes the connection after the 4xx needs a new one before the NTLM
				// exchange.
				if (this.MustReconnect(statusLines))
					this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

				this.ConnectHttpProxyNtlm(server);
			} else {
				throw new ProxyServerException(statusCode, statusLine + dblabat.zxaaqwex(8602));
			}
		} else {
			// Some kind of other status code.
			throw new ProxyServerException(statusCode, statusLine);
		}
	}

	/// <summary>
	/// Checks the connection headers of the proxy response.
	/// </summary>
	/// <param name="statusLines">Header lines returned by Http proxy server.</param>
	/// <returns>true if the connection has to be opened again; otherwise false.</returns>
	private bool MustReconnect(IEnumerable<zdblaayu> statusLines) {
		var Connection = new zdblaayu(dblabat.zxaaqwex(8549), System.Text.Encoding.UTF8);
		var ProxyConnection = new zdblaayu(dblabat.zxaaqwex(8512), System.Text.Encoding.UTF8);

		foreach (zdblaayu statusLine in statusLines) {
			// The comparison is case-insensitive and applies to a header-name prefix. The value
			// that follows is trimmed before it is compared.
			if ((zdblaayu.zhdviynm(statusLine, 0, Connection, 0, Connection.zxsbtjul, true) == 0)) {
				if ((zdblaayu.zhdviynk(statusLine.zhdviyno(Connection.zxsbtjul).zhdviymk(), (zdblaayu)dblabat.zxaaqwex(8526), true) == 0)) {
					return true;
				}
			} else if ((zdblaayu.zhdviynm(statusLine, 0, ProxyConnection, 0, ProxyConnection.zxsbtjul, true) == 0)) {
				if ((zdblaayu.zhdviynk(statusLine.zhdviyno(ProxyConnection.zxsbtjul).zhdviymk(), (zdblaayu)dblabat.zxaaqwex(8526), true) == 0)) {
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Prepares the basic authorization header.
	/// </summary>
	/// <param name="server">The server with the proxy credentials.</param>
	/// <returns>The authorization header, or null without credentials.</returns>
	private string BuildBasicAuthorization(SmtpServer server) {
		if ((!string.IsNullOrEmpty(server.SocksProxyUser) && !string.IsNullOrEmpty(server.SocksProxyPassword))) {
			byte[] userBytes = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyUser);
			byte[] passwordBytes = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyPassword);
			byte[] userPassword = new byte[userBytes.Length + 1 + passwordBytes.Length];

			System.Buffer.BlockCopy(userBytes, 0, userPassword, 0, userBytes.Length);
			userPassword[userBytes.Length] = (byte)':';
			System.Buffer.BlockCopy(passwordBytes, 0, userPassword, userBytes.Length + 1, passwordBytes.Length);

			return string.Format(dblabat.zxaaqwex(8879), zdblaazr.zatuvhkq(userPassword, 0, userPassword.Length, false, 76).ToString());
		}

		return null;
	}

	private void ConnectHttpProxyBasic(SmtpServer server) {
		string authorization = this.BuildBasicAuthorization(server);

		// Send Connect method to the Http proxy.
		var request = this.BuildConnectRequest(server, authorization);
		streams.zgyvxedi(request, 0, request.Length);

		// Check Status code.
		List<zdblaayu> responses = this.ReadHeaders();
		string statusLine = responses[0].ToString();
		int statusCode = GetStatusCode(responses[0].zhdviynq());

		if (statusCode == 200) {
			// OK, the server has connected to the host and port specified in the CONNECT request.
			// The connection is established and the headers have been skipped over. 
			// The client can write data and it will be forwarded on unchanged.
		} else {
			throw new ProxyServerException(statusCode, statusLine);
		}
	}

	private zdblaayu GetNtlmChallenge(IEnumerable<zdblaayu> statusLines) {
		var Connection = new zdblaayu(dblabat.zxaaqwex(8913), System.Text.Encoding.UTF8);

		foreach (zdblaayu statusLine in statusLines) {
			if ((zdblaayu.zhdviynm(statusLine, 0, Connection, 0, Connection.zxsbtjul, true) == 0)) {
				var connParts = statusLine.zhdviyno(Connection.zxsbtjul).zhdviymk();
				int index;
				// Only the text after the first space is kept, which drops the scheme name and
				// leaves the base64 challenge.
				if ((index = connParts.zhdviynd(0x20)) != -1) {
					connParts = connParts.zhdviyno(index + 1);
				}

				return connParts;
			}
		}

		// Without a matching header, the empty value returned here makes ConnectHttpProxyNtlm fail
		// with the 4xx status line.
		return zdblaayu.zxcclumo;
	}

	/// <summary>
	/// Communicates with the HTTP proxy using NTLM-style Authorization headers for authentication.
	/// </summary>
	/// <param name="server">The server is going to be connected to.</param>
	private void ConnectHttpProxyNtlm(SmtpServer server) {
		var ntlm = new zdblaazd();

		try {
			ntlm.zugpmfrs(dblabat.zxaaqwex(9018), server.SocksProxyUser, server.SocksProxyPassword);

			// 1. NTLM authenticate send type 1 message.
			byte[] token = ntlm.zugpmfrv(null);
			string authorization = string.Format(dblabat.zxaaqwex(9023), zdblaazr.zatuvhkq(token, 0, token.Length, false, 76).ToString());

			// Sends a CONNECT request to HTTP proxy to tell it which
			// host to connect to. Include authentication headers.
			byte[] request = this.BuildConnectRequest(server, authorization);
			streams.zgyvxedi(request, 0, request.Length);

			// Check Status code.
			List<zdblaayu> statusLines = this.ReadHeaders();
			string statusLine = statusLines[0].ToString();
			int statusCode = GetStatusCode(statusLines[0].zhdviynq());

			// 2. NTLM receive type 2 authenticate using challenge/response model.
			if (statusCode == 200) {
				// We already logged in, return.
				return;
			} else if (statusCode >= 400 && statusCode < 500) {
				// Found Authenticate header in response?
				var challenge = this.GetNtlmChallenge(statusLines);
				if ((!zdblaayu.zhdviymn(challenge))) {
					// The challenge is base64-decoded and fed back to the same ntlm instance, so
					// all three steps must share one object.
					token = ntlm.zugpmfrv(zdblaazr.zatuvhla(challenge.zhdviynq(), 0, challenge.zxsbtjul));
				} else {
					throw new ProxyServerException(statusCode, statusLine);
				}
			} else {
				throw new ProxyServerException(statusCode, statusLine);
			}

			// 3. NTLM responses authorization with type 3 message.
			authorization = string.Format(dblabat.zxaaqwex(9023), zdblaazr.zatuvhkq(token, 0, token.Length, false, 76).ToString());
			request = this.BuildConnectRequest(server, authorization);
			streams.zgyvxedi(request, 0, request.Length);

			statusLines = this.ReadHeaders();
			statusLine = statusLines[0].ToString();
			statusCode = GetStatusCode(statusLines[0].zhdviynq());

			if (statusCode != 200)
				throw new ProxyServerException(statusCode, statusLine);
		} finally {
			// Runs even when the exchange fails, so the authentication state is always released.
			ntlm.zugpmfrw();
		}
	}

	/// <summary>
	/// Collects the authentication methods offered in the response headers.
	/// </summary>
	/// <param name="statusLines">Header lines returned by Http proxy server.</param>
	/// <returns>The authentication methods in upper case.</returns>
	private static string GetAuthenticateMethods(IEnumerable<zdblaayu> statusLines) {
		string matches = "";
		var WWWAuth = new zdblaayu(dblabat.zxaaqwex(8991), System.Text.Encoding.UTF8);

		foreach (zdblaayu statusLine in statusLines) {
			if ((zdblaayu.zhdviynm(statusLine, 0, WWWAuth, 0, WWWAuth.zxsbtjul, true) == 0)) {
				// Each scheme is added in upper case and followed by a separator, so a plain
				// substring search finds it whatever case the proxy used.
				matches += statusLine.zhdviyno(WWWAuth.zxsbtjul).zhdviymk().ToString().ToUpper();
				matches += dblabat.zxaaqwex(9075);
			}
		}

		return matches;
	}

	/// <summary>
	/// Retrieves HTTP version status code.
	/// </summary>
	/// <param name="statusLine">Status line return from remote proxy server.</param>
	/// <returns>Status code.</returns>
	private static int GetStatusCode(byte[] statusLine) {
		// Chop off HTTP version.
		const int DefaultCode = 500;
		var status = (zdblaayu)statusLine;
		// Split at the first space or tab. For "HTTP/1.1 407 Proxy Auth" the second token is
		// "407". A missing or non-numeric token gives 500.
		int index = status.zhdviymu(new byte[] { 0x20, 0x09 });

		if (index == -1)
			return DefaultCode;

		status = status.zhdviyno(index + 1).zhdviymk();
		index = status.zhdviymu(new byte[] { 0x20, 0x09 });

		int code;
		if (!zdblaazm.zggiojfq(index != -1 ? status.zhdviynp(0, index).ToString() : status.ToString(), out code))
			code = DefaultCode;

		return code;
	}

	private List<zdblaayu> ReadHeaders() {
		var responses = new List<zdblaayu>();
		int length = 0;

		var ContentLength = new zdblaayu(dblabat.zxaaqwex(9077), System.Text.Encoding.UTF8);

		while (true) {
			zdblaayu response = streams.zgyvxedx();

			if (zdblaayu.zhdviymo(response)) {
				// blank line encountered.
				break;
			}

			// A Content-Length that does not parse counts as 0, so no body is skipped. If the
			// header appears more than once, the last one wins.
			if ((zdblaayu.zhdviynm(response, 0, ContentLength, 0, ContentLength.zxsbtjul, true) == 0)
			    && !zdblaazm.zggiojfq(response.zhdviyno(ContentLength.zxsbtjul).zhdviymk().ToString(), out length)) {
				length = 0;
			}

			responses.Add(response);
		}

		// Called after the blank line and before the body is skipped, as the rest of this class
		// does with the streams after a header block.
		streams.zgyvxedy();

		// skip the content.
		while (length > 0) {
			var message = new byte[4097];
			// The body is read in chunks of at most 4096 bytes and discarded, so the next read
			// starts at the following response or at the tunnel data.
			int actReadLength = streams.zgyvxedr(message, 0, length > 4096 ? 4096 : length);
			length -= actReadLength;
		}

		return responses;
	}
}
