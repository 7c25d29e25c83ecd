/*
 * Opens an outbound TCP connection for an SmtpClient to one SMTP server, or to the first server in
 * a list that succeeds, either directly or through a SOCKS4, SOCKS5 or HTTP CONNECT proxy. A
 * static Connect creates a private connector, ConnectServer picks the route, ConnectHost resolves
 * names, and ConnectAddress opens the socket and wraps it in a zqrduvfv stream that the proxy
 * handshakes then use. The socket and stream fields hold the connection in progress, and Close
 * releases them. DetachStream hands the finished stream to the caller so that the final Close does
 * not dispose it. Every retry loop swallows failures until the last candidate, but rethrows
 * SmtpTerminatedException at once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

internal class SocketConnector {
	private EASendMail.SmtpClient client;

	/// <summary>
	/// Owns the connected stream after ConnectAddress; proxy handshakes read and write through it,
	/// and DetachStream clears it to pass ownership out.
	/// </summary>
	private zqrduvfv stream;

	/// <summary>
	/// Only non-null between CreateSocket and the point where ConnectAddress hands the socket to
	/// the stream.
	/// </summary>
	private Socket socket;

	private EASendMail.SmtpServer server = (EASendMail.SmtpServer)"";

	private SocketConnector(EASendMail.SmtpClient client) {
		this.client = client;
	}

	/// <summary>
	/// Releases whatever is held, stream first; called before each new socket and after every
	/// Connect, so it must tolerate both fields being null.
	/// </summary>
	private void Close() {
		if (stream != null) {
			stream.Dispose();
			stream = null;
		}

		if (socket != null) {
			try {
				// Shutdown throws on a socket that never connected, so its failure is ignored and
				// the finally block still closes the socket.
				socket.Shutdown(SocketShutdown.Both);
			}
			catch {
			}
			finally {
				socket.Close();
				socket = null;
			}
		}
	}

	/// <summary>
	/// On success the stream is detached before the finally runs, so Close only releases leftovers;
	/// on failure Close disposes any half-made socket or stream.
	/// </summary>
	public static zqrduvfv Connect(EASendMail.SmtpClient client, EASendMail.SmtpServer server) {
		SocketConnector connector = new SocketConnector(client);
		zqrduvfv result;
		try {
			connector.ConnectServer(server);
			result = connector.DetachStream();
		}
		finally {
			connector.Close();
		}

		return result;
	}

	public static zqrduvfv Connect(EASendMail.SmtpClient client, EASendMail.SmtpServer[] servers) {
		SocketConnector connector = new SocketConnector(client);
		zqrduvfv result;
		try {
			connector.ConnectServers(servers);
			result = connector.DetachStream();
		}
		finally {
			connector.Close();
		}

		return result;
	}

	/// <summary>
	/// Moves the stream out of the connector; throws a SocketException when no connection was made.
	/// </summary>
	private zqrduvfv DetachStream() {
		if (stream == null) {
			throw new SocketException(10057);
		}

		zqrduvfv result = stream;
		stream = null;
		return result;
	}

	/// <summary>
	/// Tries the hosts in order and stops at the first that connects; an empty or null array fails
	/// before any attempt.
	/// </summary>
	private void ConnectHosts(string[] hosts, int port) {
		if (hosts == null || hosts.Length == 0) {
			throw new SocketException(11001);
		}

		for (int i = 0; i < hosts.Length; i++) {
			try {
				this.ConnectHost(hosts[i], port);
				return;
			}
			catch (Exception ex) {
				// Earlier failures are dropped so the next host is tried; the last host's error,
				// or a termination, reaches the caller.
				if (ex is EASendMail.SmtpTerminatedException || i == hosts.Length - 1) {
					throw;
				}
			}
		}
	}

	private void ConnectHost(string host, int port) {
		// When zjwljfsp yields an address, the host is used directly and DNS is skipped.
		if (zqrduvev.zjwljfsp(host, out IPAddress ip)) {
			this.ConnectAddress(ip, port);
			return;
		}

		IPAddress[] addressList = Dns.GetHostEntry(host).AddressList;
		if (addressList == null || addressList.Length == 0) {
			throw new SocketException(11001);
		}

		// The IPv6 policy can reorder or filter the resolved list, and filtering may leave it
		// empty, which ConnectAddresses rejects.
		addressList = SortAddresses(addressList, this.client.IPv6Policy);
		this.ConnectAddresses(addressList, port);
	}

	/// <summary>
	/// Default keeps DNS order; IPv6_Disable drops IPv6 entries; any other policy puts IPv6 first,
	/// then IPv4, then other families. Example: [v4a, v6b, v4c] becomes [v6b, v4a, v4c].
	/// </summary>
	private static IPAddress[] SortAddresses(IPAddress[] addresses, EASendMail.IPv6PolicyOptions policy) {
		if (policy == EASendMail.IPv6PolicyOptions.Default) {
			return addresses;
		}

		List<IPAddress> list = new List<IPAddress>();
		if (policy == EASendMail.IPv6PolicyOptions.IPv6_Disable) {
			for (int i = 0; i < addresses.Length; i++) {
				IPAddress address = addresses[i];
				if (address.AddressFamily != AddressFamily.InterNetworkV6) {
					list.Add(address);
				}
			}

			return list.ToArray();
		}

		for (int j = 0; j < addresses.Length; j++) {
			IPAddress address2 = addresses[j];
			if (address2.AddressFamily == AddressFamily.InterNetworkV6) {
				list.Add(address2);
			}
		}

		for (int k = 0; k < addresses.Length; k++) {
			IPAddress address3 = addresses[k];
			if (address3.AddressFamily == AddressFamily.InterNetwork) {
				list.Add(address3);
			}
		}

		for (int l = 0; l < addresses.Length; l++) {
			IPAddress address4 = addresses[l];
			if (address4.AddressFamily != AddressFamily.InterNetwork && address4.AddressFamily != AddressFamily.InterNetworkV6) {
				list.Add(address4);
			}
		}

		return list.ToArray();
	}

	private void ConnectAddresses(IPAddress[] addresses, int port) {
		if (addresses == null || addresses.Length == 0) {
			throw new SocketException(11001);
		}

		// Each failed address is logged through zcagnrov before the next is tried; "Connected" is
		// logged only after a success.
		for (int i = 0; i < addresses.Length; i++) {
			try {
				this.ConnectAddress(addresses[i], port);
				this.client.zbmgmlkk.zcagnrou("Connected");
				return;
			}
			catch (Exception ex) {
				if (ex is EASendMail.SmtpTerminatedException || i == addresses.Length - 1) {
					throw;
				}
				this.client.zbmgmlkk.zcagnrov(ex.Message);
			}
		}
	}

	/// <summary>
	/// The connect is started asynchronously and polled every 100 ms, so client.RaiseIdle runs
	/// while the TCP handshake is pending.
	/// </summary>
	private void ConnectAddress(IPAddress address, int port) {
		this.CreateSocket(address);
		IPEndPoint remoteEP = new IPEndPoint(address, port);
		IAsyncResult asyncResult = socket.BeginConnect(remoteEP, null, null);
		while (!asyncResult.AsyncWaitHandle.WaitOne(100, false)) {
			client.RaiseIdle();
		}

		socket.EndConnect(asyncResult);
		// Wraps the connected socket using this.server, which ConnectServer sets beforehand;
		// clearing socket afterwards leaves the stream as the only owner, so Close disposes the
		// stream rather than the socket.
		stream = zqrduvfv.zelpnnpi(client, socket, server);
		socket = null;
	}

	/// <summary>
	/// Close runs first so a socket or stream left by an earlier attempt, or by a proxy connection
	/// being redone, is released before the new one replaces it.
	/// </summary>
	private void CreateSocket(IPAddress address) {
		this.Close();

		socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

		// BindEndPoint wins when its family matches the target; BindEndPoint6 is checked only
		// otherwise; with neither matching, the socket stays unbound.
		if (client.BindEndPoint != null) {
			if (address.AddressFamily == client.BindEndPoint.AddressFamily) {
				socket.Bind(client.BindEndPoint);
				return;
			}
		}

		if (client.BindEndPoint6 != null) {
			if (address.AddressFamily == client.BindEndPoint6.AddressFamily) {
				socket.Bind(client.BindEndPoint6);
			}
		}
	}

	private void ConnectServers(EASendMail.SmtpServer[] servers) {
		for (int i = 0; i < servers.Length; i++) {
			try {
				this.ConnectServer(servers[i]);
				return;
			}
			catch (Exception ex) {
				if (ex is EASendMail.SmtpTerminatedException || i == servers.Length - 1) {
					throw;
				}
			}
		}
	}

	/// <summary>
	/// this.server and client.CurrentSmtpServer are set before any connect, because ConnectAddress
	/// passes this.server to the stream it creates.
	/// </summary>
	private void ConnectServer(EASendMail.SmtpServer server) {
		if (server == null) {
			throw new ArgumentNullException("server");
		}

		this.client.zbmgmlkk.zcagnrox(server.ToConversationString());

		this.server = server;
		this.client.CurrentSmtpServer = this.server;
		// A non-empty SocksProxyServer sends the connection through a proxy; the protocol is
		// chosen in ConnectProxy, and any value other than Socks4 or Socks5 means an HTTP proxy.
		if (!string.IsNullOrEmpty(server.SocksProxyServer)) {
			this.client.zbmgmlkk.zcagnrou(string.Format("Connecting proxy {0} {1} ...", server.SocksProxyServer, server.SocksProxyPort));
			this.ConnectProxy(server);
			return;
		}

		this.client.zbmgmlkk.zcagnrou(string.Format("Connecting {0} {1} ...", server.Server, server.Port));
		this.ConnectHost(server.Server, server.Port);
	}

	private void ConnectProxy(EASendMail.SmtpServer server) {
		EASendMail.SocksProxyProtocol proxyProtocol = server.ProxyProtocol;
		if (proxyProtocol == EASendMail.SocksProxyProtocol.Socks4) {
			this.ConnectSocks4(server);
			return;
		}

		if (proxyProtocol == EASendMail.SocksProxyProtocol.Socks5) {
			this.ConnectSocks5(server);
			return;
		}

		this.ConnectHttpProxy(server);
	}

	/// <summary>
	/// SOCKS4 carries only a 4-byte destination address, so a literal IPv6 destination is rejected
	/// before contacting the proxy.
	/// </summary>
	private void ConnectSocks4(EASendMail.SmtpServer server) {
		if (zqrduvev.zjwljfsp(server.Server, out IPAddress destination)) {
			if (destination.AddressFamily != AddressFamily.InterNetwork) {
				throw new Exception("Socks4 Proxy only supports IPv4 Address!");
			}

			this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
			this.Socks4Handshake(destination, server.Port, server.SocksProxyUser);
			return;
		}

		// A host name is resolved locally; non-IPv4 entries are skipped, and each IPv4 attempt
		// opens a fresh proxy connection. With no IPv4 entry the loop ends and the error below is
		// thrown.
		IPHostEntry hostEntry = Dns.GetHostEntry(server.Server);
		for (int i = 0; i < hostEntry.AddressList.Length; i++) {
			try {
				if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork) {
					this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
					this.Socks4Handshake(hostEntry.AddressList[i], server.Port, server.SocksProxyUser);
					return;
				}
			}
			catch (Exception ex) {
				if (ex is EASendMail.SmtpTerminatedException || (i == hostEntry.AddressList.Length - 1)) {
					throw;
				}
			}
		}

		throw new Exception("Socks4 Proxy only supports IPv4 Address!");
	}

	/// <summary>
	/// Layout: version 4, command 1, two port bytes, four address bytes, the user name and a
	/// closing zero, hence 9 plus the user length. The reversed BitConverter bytes give big-endian
	/// order on a little-endian machine, so port 1080 (0x0438) is written as 04 38.
	/// </summary>
	private byte[] BuildSocks4Request(IPAddress destination, int port, string user) {
		byte[] userBytes = Encoding.ASCII.GetBytes(user);
		byte[] request = new byte[9 + userBytes.Length];
		int num = 0;
		request[num++] = 4;
		request[num++] = 1;

		byte[] bytes = BitConverter.GetBytes((ushort)port);
		for (int i = bytes.Length - 1; i >= 0; i--) {
			request[num++] = bytes[i];
		}

		byte[] addressBytes = destination.GetAddressBytes();
		for (int j = 0; j < addressBytes.Length; j++) {
			request[num++] = addressBytes[j];
		}

		for (int k = 0; k < userBytes.Length; k++) {
			request[num++] = userBytes[k];
		}

		request[num] = 0;
		return request;
	}

	/// <summary>
	/// The status is the second byte of the 8-byte reply; 90 means granted, and every other value
	/// becomes a ProxyServerException carrying that code.
	/// </summary>
	private void CheckSocks4Reply(byte[] reply) {
		byte b = reply[1];
		if (b == 90) {
			return;
		}

		switch (b) {
			case 91:
				throw new EASendMail.ProxyServerException(b, "Request rejected or failed.");
			case 92:
				throw new EASendMail.ProxyServerException(b, "Request rejected becasue SOCKS server cannot connect to identd on the client.");
			case 93:
				throw new EASendMail.ProxyServerException(b, "Request rejected because the client program and identd report different user-ids.");
			default:
				throw new EASendMail.ProxyServerException(b, "Unknown error with socks4 proxy server.");
		}
	}

	private void Socks4Handshake(IPAddress destination, int port, string user) {
		byte[] array = this.BuildSocks4Request(destination, port, user);
		this.stream.zelpnnpj(array, 0, array.Length);
		byte[] array2 = new byte[8];
		this.stream.zelpnnqa(array2, 0, array2.Length, true);
		this.CheckSocks4Reply(array2);
	}

	/// <summary>
	/// The exchange is greeting, then optional username/password sub-negotiation, then the CONNECT
	/// request, all on the stream opened to the proxy.
	/// </summary>
	private void ConnectSocks5(EASendMail.SmtpServer server) {
		this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

		byte[] array = this.BuildSocks5Greeting(server.SocksProxyUser.Length > 0 && server.SocksProxyUser.Length > 0);
		this.stream.zelpnnpj(array, 0, array.Length);

		byte[] array2 = new byte[2];
		this.stream.zelpnnqa(array2, 0, array2.Length, true);
		// The second reply byte is the method the proxy chose: 255 means no offered method was
		// accepted and 2 means username/password.
		if (array2[1] == 255) {
			throw new EASendMail.ProxyServerException(255, "None of the authentication method was accepted by socks5 proxy server.");
		}

		if (array2[1] == 2) {
			// The proxy may demand credentials even when the greeting offered none; without both a
			// user and a password this fails here.
			if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0) {
				throw new EASendMail.ProxyServerException(2, "User authentication is required by socks5 proxy server.");
			}

			byte[] array3 = this.BuildSocks5AuthRequest(server);
			this.stream.zelpnnpj(array3, 0, array3.Length);

			array2 = new byte[2];
			this.stream.zelpnnqa(array2, 0, array2.Length, true);

			// Any nonzero status in the sub-negotiation reply means the credentials were refused.
			if (array2[1] != 0) {
				throw new EASendMail.ProxyServerException(array2[1], "Socks5 Proxy Bad Username/Password.");
			}
		}

		array = this.BuildSocks5ConnectRequest(server);
		this.stream.zelpnnpj(array, 0, array.Length);

		// Five bytes are read first so that, for a domain reply, the length byte is already in
		// hand; the rest is consumed so the stream starts at tunnelled data.
		byte[] array4 = new byte[5];
		this.stream.zelpnnqa(array4, 0, array4.Length, true);
		this.CheckSocks5Reply(array4);

		byte[] array5 = new byte[this.GetSocks5ReplyRemaining(array4)];
		this.stream.zelpnnqa(array5, 0, array5.Length, true);
	}

	/// <summary>
	/// Counts the bytes still unread after the first five. IPv4 (type 1): 4 address + 2 port − 1
	/// already read = 5; IPv6 (type 4): 16 + 2 − 1 = 17; otherwise reply[4] is a name length, so a
	/// length of 11 leaves 13.
	/// </summary>
	private int GetSocks5ReplyRemaining(byte[] reply) {
		byte b = reply[3];
		if (b == 1) {
			return 5;
		}

		if (b != 4) {
			return reply[4] + 2;
		}

		return 17;
	}

	private void CheckSocks5Reply(byte[] reply) {
		byte b = reply[1];
		if (b == 0) {
			return;
		}

		switch (b) {
			case 1:
				throw new EASendMail.ProxyServerException(b, "General SOCKS server failure.");
			case 2:
				throw new EASendMail.ProxyServerException(b, "Connection not allowed by ruleset.");
			case 3:
				throw new EASendMail.ProxyServerException(b, "Network unreachable.");
			case 4:
				throw new EASendMail.ProxyServerException(b, "Host unreachable.");
			case 5:
				throw new EASendMail.ProxyServerException(b, "Connection refused.");
			case 6:
				throw new EASendMail.ProxyServerException(b, "TTL expired.");
			case 7:
				throw new EASendMail.ProxyServerException(b, "Command not supported.");
			case 8:
				throw new EASendMail.ProxyServerException(b, "Address type not supported.");
			default:
				throw new EASendMail.ProxyServerException(b, "Unknown error with socks5 proxy server.");
		}
	}

	/// <summary>
	/// A literal IPv4 or IPv6 destination is sent as address type 1 or 4 with its raw bytes;
	/// anything else is sent as a name with type 3 and a one-byte length. The port always goes last
	/// in big-endian order.
	/// </summary>
	private byte[] BuildSocks5ConnectRequest(EASendMail.SmtpServer server) {
		int num = 0;
		byte[] bytes = BitConverter.GetBytes((ushort)server.Port);

		if (zqrduvev.zjwljfsp(server.Server, out IPAddress destination)) {
			if (destination.AddressFamily != AddressFamily.InterNetwork && destination.AddressFamily != AddressFamily.InterNetworkV6) {
				throw new Exception("Unknown dest AddressFamily.");
			}

			byte[] addressBytes = destination.GetAddressBytes();

			byte[] array = new byte[6 + addressBytes.Length];
			array[num++] = 5;
			array[num++] = 1;
			array[num++] = 0;
			array[num++] = ((destination.AddressFamily == AddressFamily.InterNetwork) ? ((byte)1) : ((byte)4));

			for (int i = 0; i < addressBytes.Length; i++) {
				array[num++] = addressBytes[i];
			}

			for (int j = bytes.Length - 1; j >= 0; j--) {
				array[num++] = bytes[j];
			}
			return array;
		}

		byte[] bytes2 = Encoding.ASCII.GetBytes(server.Server);

		byte[] array2 = new byte[7 + bytes2.Length];
		int num2 = 0;

		array2[num2++] = 5;
		array2[num2++] = 1;
		array2[num2++] = 0;
		array2[num2++] = 3;
		array2[num2++] = ((byte)bytes2.Length);

		for (int k = 0; k < bytes2.Length; k++) {
			array2[num2++] = bytes2[k];
		}

		for (int l = bytes.Length - 1; l >= 0; l--) {
			array2[num2++] = bytes[l];
		}

		return array2;
	}

	/// <summary>
	/// Sub-negotiation layout: version 1, user length, user bytes, password length, password bytes,
	/// hence the extra 3 bytes.
	/// </summary>
	private byte[] BuildSocks5AuthRequest(EASendMail.SmtpServer server) {
		byte[] bytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
		byte[] bytes2 = Encoding.ASCII.GetBytes(server.SocksProxyPassword);

		byte[] array = new byte[bytes.Length + bytes2.Length + 3];
		int num = 0;
		array[num++] = 1;
		array[num++] = ((byte)bytes.Length);

		int num2 = 0;
		while (num2 < bytes.Length) {
			array[num++] = bytes[num2];

			num2++;
		}

		array[num++] = ((byte)bytes2.Length);

		for (int i = 0; i < bytes2.Length; i++) {
			array[num++] = bytes2[i];
		}
		return array;
	}

	/// <summary>
	/// Offers only method 0 (no authentication), or methods 0 and 2 when credentials exist; the
	/// second byte is the count of methods offered.
	/// </summary>
	private byte[] BuildSocks5Greeting(bool withAuthentication) {
		byte[] array = new byte[(!withAuthentication) ? 3 : 4];
		int num = 0;
		array[num++] = 5;
		array[num++] = ((!withAuthentication) ? ((byte)1) : ((byte)2));
		array[num++] = 0;

		if (withAuthentication) {
			array[num++] = 2;
		}
		return array;
	}

	/// <summary>
	/// extraHeader must already end in CRLF; the final bare CRLF ends the header block.
	/// </summary>
	private byte[] BuildHttpConnectRequest(EASendMail.SmtpServer server, string extraHeader = null) {
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
		stringBuilder.Append("User-Agent: EASendMail Client\r\n");
		stringBuilder.Append(string.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
		stringBuilder.Append("Content-Length: 0\r\n");
		stringBuilder.Append("Proxy-Connection: Keep-Alive\r\n");
		if (!string.IsNullOrEmpty(extraHeader)) {
			stringBuilder.Append(extraHeader);
		}

		stringBuilder.Append("\r\n");
		return Encoding.ASCII.GetBytes(stringBuilder.ToString());
	}

	private void ConnectHttpProxy(EASendMail.SmtpServer server) {
		this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

		// Basic credentials go with the first request when both are set, so a proxy accepting
		// Basic answers 200 at once.
		byte[] array = this.BuildHttpConnectRequest(server, this.GetBasicAuthHeader(server));
		this.stream.zelpnnpj(array, 0, array.Length);

		List<ByteString> list = this.ReadResponseHeaders();
		string statusLine = list[0].ToString();
		int num = ParseStatusCode(list[0].zbokwuob());
		if (num == 200) {
			return;
		}

		// Only a 4xx reply leads on to authentication; any other non-200 status fails with the
		// proxy's status line.
		if (num < 400 || num >= 500) {
			throw new EASendMail.ProxyServerException(num, statusLine);
		}

		if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0) {
			throw new EASendMail.ProxyServerException(num, statusLine);
		}

		// The schemes string joins every Proxy-Authenticate value in upper case followed by a
		// space, e.g. "NEGOTIATE NTLM ", so the search for "NTLM " finds NTLM among them.
		if (GetAuthenticateSchemes(list).IndexOf("NTLM ") != -1) {
			// If the proxy announced that it will close, a new proxy connection is opened first;
			// CreateSocket disposes the old stream during that.
			if (this.IsConnectionClose(list)) {
				this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
			}

			this.NtlmAuthenticate(server);
			return;
		}

		throw new EASendMail.ProxyServerException(num, statusLine + "; Failed to do user authentication!");
	}

	/// <summary>
	/// True when a header beginning with Proxy-Connection: or Connection: has the value Close.
	/// </summary>
	private bool IsConnectionClose(IEnumerable<ByteString> headers) {
		ByteString proxyConnection = new ByteString("Proxy-Connection:", Encoding.UTF8);
		ByteString connection = new ByteString("Connection:", Encoding.UTF8);
		IEnumerator<ByteString> enumerator = headers.GetEnumerator();
		try {
			while (enumerator.MoveNext()) {
				ByteString current = enumerator.Current;
				if (ByteString.zbokwunx(current, 0, proxyConnection, 0, proxyConnection.zkanyxds, true) == 0) {
					if (ByteString.zbokwunv(current.zbokwunz(proxyConnection.zkanyxds).zbokwumv(), (ByteString)"Close", true) == 0) {
						return true;
					}
				}
				else if (ByteString.zbokwunx(current, 0, connection, 0, connection.zkanyxds, true) == 0 && ByteString.zbokwunv(current.zbokwunz(connection.zkanyxds).zbokwumv(), (ByteString)"Close", true) == 0) {
					return true;
				}
			}
		}
		finally {
			if (enumerator != null) {
				enumerator.Dispose();
			}
		}

		return false;
	}

	/// <summary>
	/// Returns null unless both user and password are non-empty, in which case
	/// BuildHttpConnectRequest adds no header; otherwise user and password are joined by byte 58
	/// (':').
	/// </summary>
	private string GetBasicAuthHeader(EASendMail.SmtpServer server) {
		if (!string.IsNullOrEmpty(server.SocksProxyUser) && !string.IsNullOrEmpty(server.SocksProxyPassword)) {
			byte[] bytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
			byte[] bytes2 = Encoding.ASCII.GetBytes(server.SocksProxyPassword);

			byte[] array = new byte[bytes.Length + 1 + bytes2.Length];
			Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
			array[bytes.Length] = 58;
			Buffer.BlockCopy(bytes2, 0, array, bytes.Length + 1, bytes2.Length);

			return string.Format("Proxy-Authorization: Basic {0}\r\n", zqrduvfa.zjrsjayn(array, 0, array.Length, false, 76));
		}

		return null;
	}

	private void ConnectHttpProxyBasic(EASendMail.SmtpServer server) {
		string authHeader = this.GetBasicAuthHeader(server);
		byte[] array = this.BuildHttpConnectRequest(server, authHeader);
		this.stream.zelpnnpj(array, 0, array.Length);

		List<ByteString> list = this.ReadResponseHeaders();
		string statusLine = list[0].ToString();
		int num = ParseStatusCode(list[0].zbokwuob());
		if (num == 200) {
			return;
		}

		throw new EASendMail.ProxyServerException(num, statusLine);
	}

	/// <summary>
	/// Only the first Proxy-Authenticate header is used; the part up to and including the position
	/// zbokwuno reports for byte 32 (space) is dropped, so "NTLM abc" yields "abc". With no such
	/// header, ByteString.zqttmjtx is returned.
	/// </summary>
	private ByteString GetNtlmChallenge(IEnumerable<ByteString> headers) {
		ByteString authenticate = new ByteString("Proxy-Authenticate:", Encoding.UTF8);
		IEnumerator<ByteString> enumerator = headers.GetEnumerator();
		try {
			while (enumerator.MoveNext()) {
				ByteString current = enumerator.Current;
				if (ByteString.zbokwunx(current, 0, authenticate, 0, authenticate.zkanyxds, true) == 0) {
					ByteString value = current.zbokwunz(authenticate.zkanyxds).zbokwumv();
					int num = value.zbokwuno(32);
					if (num != -1) {
						value = value.zbokwunz(num + 1);
					}

					return value;
				}
			}
		}
		finally {
			if (enumerator != null) {
				enumerator.Dispose();
			}
		}

		return ByteString.zqttmjtx;
	}

	/// <summary>
	/// Three requests on one connection: an initial token, then a 4xx reply whose challenge feeds
	/// the next token, then a final request that must return 200. zydcywbo runs on every exit path.
	/// </summary>
	private void NtlmAuthenticate(EASendMail.SmtpServer server) {
		zqrduvem ntlm = new zqrduvem();
		try {
			ntlm.zydcywbk("NTLM", server.SocksProxyUser, server.SocksProxyPassword);

			byte[] token = ntlm.zydcywbn(null);
			string authHeader = string.Format("Proxy-Authorization: NTLM {0}\r\n", zqrduvfa.zjrsjayn(token, 0, token.Length, false, 76));
			byte[] request = this.BuildHttpConnectRequest(server, authHeader);
			this.stream.zelpnnpj(request, 0, request.Length);
			List<ByteString> list = this.ReadResponseHeaders();
			string statusLine = list[0].ToString();
			int num = ParseStatusCode(list[0].zbokwuob());
			if (num == 200) {
				return;
			}

			if (num < 400 || num >= 500) {
				throw new EASendMail.ProxyServerException(num, statusLine);
			}

			ByteString challenge = this.GetNtlmChallenge(list);
			// A 4xx reply without a challenge cannot continue the handshake, so it fails with the
			// status line.
			if (ByteString.zbokwumy(challenge)) {
				throw new EASendMail.ProxyServerException(num, statusLine);
			}

			token = ntlm.zydcywbn(zqrduvfa.zjrsjayx(challenge.zbokwuob(), 0, challenge.zkanyxds));
			authHeader = string.Format("Proxy-Authorization: NTLM {0}\r\n", zqrduvfa.zjrsjayn(token, 0, token.Length, false, 76));
			request = this.BuildHttpConnectRequest(server, authHeader);
			this.stream.zelpnnpj(request, 0, request.Length);
			list = this.ReadResponseHeaders();
			statusLine = list[0].ToString();
			num = ParseStatusCode(list[0].zbokwuob());
			if (num != 200) {
				throw new EASendMail.ProxyServerException(num, statusLine);
			}
		}
		finally {
			if (ntlm != null) {
				ntlm.zydcywbo();
			}
		}
	}

	private static string GetAuthenticateSchemes(IEnumerable<ByteString> headers) {
		string text = "";
		ByteString authenticate = new ByteString("Proxy-Authenticate:", Encoding.UTF8);
		IEnumerator<ByteString> enumerator = headers.GetEnumerator();
		try {
			while (enumerator.MoveNext()) {
				ByteString current = enumerator.Current;
				if (ByteString.zbokwunx(current, 0, authenticate, 0, authenticate.zkanyxds, true) == 0) {
					text += current.zbokwunz(authenticate.zkanyxds).zbokwumv().ToString().ToUpper();
					text += " ";
				}
			}
		}
		finally {
			if (enumerator != null) {
				enumerator.Dispose();
			}
		}

		return text;
	}

	/// <summary>
	/// Takes the text between the first and the next space or tab, e.g. "HTTP/1.1 407 Proxy
	/// Authentication Required" gives 407. With no separator, or when zjwljfsq cannot parse the
	/// text, the result is 500.
	/// </summary>
	private static int ParseStatusCode(byte[] statusLine) {
		ByteString line = (ByteString)statusLine;
		int num = line.zbokwunf(new byte[]{32, 9});
		int result = 500;
		if (num == -1) {
			return result;
		}

		line = line.zbokwunz(num + 1).zbokwumv();
		num = line.zbokwunf(new byte[]{32, 9});
		if (!zqrduvev.zjwljfsq((num != -1) ? line.zbokwuoa(0, num).ToString() : line.ToString(), out result)) {
			result = 500;
		}

		return result;
	}

	/// <summary>
	/// Collects header lines until zbokwumz reports the end line, remembering the Content-Length
	/// value or 0 if it cannot be parsed.
	/// </summary>
	private List<ByteString> ReadResponseHeaders() {
		List<ByteString> list = new List<ByteString>();
		int num = 0;
		ByteString contentLength = new ByteString("Content-Length:", Encoding.UTF8);
		while (true) {
			ByteString line = this.stream.zelpnnpy();
			if (ByteString.zbokwumz(line)) {
				break;
			}

			if (ByteString.zbokwunx(line, 0, contentLength, 0, contentLength.zkanyxds, true) == 0 && !zqrduvev.zjwljfsq(line.zbokwunz(contentLength.zkanyxds).zbokwumv().ToString(), out num)) {
				num = 0;
			}

			list.Add(line);
		}

		// After the headers, zelpnnpz is called and a body of that length is read off in chunks of
		// at most 4096 bytes, so the next request's reply starts cleanly on the stream.
		this.stream.zelpnnpz();
		int num2 = num;
		while (num2 > 0) {
			byte[] array = new byte[4097];
			int num3 = this.stream.zelpnnps(array, 0, (4096 > num2) ? num2 : 4096);
			num2 -= num3;
		}

		return list;
	}
}
