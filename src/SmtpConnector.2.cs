/*
 * Opens an outbound TCP connection for an SMTP client and hands back a ready SmtpConnection,
 * either straight to the mail server or through a SOCKS4, SOCKS5 or HTTP CONNECT proxy. Public
 * Connect walks a server (or a list of servers) down through host resolution, address ordering and
 * socket setup, and each step falls through to the next candidate on failure. The exception is
 * SmtpTerminatedException, which is rethrown at once. Instance state (client, current socket,
 * connection and server) is shared by every step. Once a socket connects, ownership passes to
 * connection, which DetachConnection then passes to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

internal class SmtpConnector
{
	
	private SmtpConnector(EASendMail.SmtpClient client)
	{
		this.client = client;
	}

	
	/// <summary>
	/// Disposes whatever this connector still owns. A failed Shutdown is swallowed, but the finally
	/// block still closes the socket and clears the field, so a second call does nothing.
	/// </summary>
	private void Close()
	{
		if (this.connection != null)
		{
			this.connection.Dispose();
			this.connection = null;
		}
		if (this.socket != null)
		{
			try
			{
				this.socket.Shutdown(SocketShutdown.Both);
			}
			catch
			{
			}
			finally
			{
				this.socket.Close();
				this.socket = null;
			}
		}
	}

	
	/// <summary>
	/// Connects, then detaches the connection so the Close in finally does not dispose what is
	/// returned; on any failure Close releases the partial socket or connection.
	/// </summary>
	public static SmtpConnection Connect(EASendMail.SmtpClient client, EASendMail.SmtpServer server)
	{
		SmtpConnector connector = new SmtpConnector(client);
		try
		{
			connector.ConnectServer(server);
			return connector.DetachConnection();
		}
		finally
		{
			connector.Close();
		}
	}

	
	/// <summary>
	/// Same as the single-server overload, but tries each server in order until one connects.
	/// </summary>
	public static SmtpConnection Connect(EASendMail.SmtpClient client, EASendMail.SmtpServer[] servers)
	{
		SmtpConnector connector = new SmtpConnector(client);
		try
		{
			connector.ConnectServers(servers);
			return connector.DetachConnection();
		}
		finally
		{
			connector.Close();
		}
	}

	
	/// <summary>
	/// Moves ownership of the connection to the caller and clears the field, so a later Close
	/// leaves it open; throws SocketException if nothing connected.
	/// </summary>
	private SmtpConnection DetachConnection()
	{
		if (this.connection == null)
		{
			throw new SocketException(10057);
		}
		SmtpConnection result = this.connection;
		this.connection = null;
		return result;
	}

	
	/// <summary>
	/// Tries each host in order and returns on the first success. A terminate request, or a failure
	/// on the last host, is rethrown; earlier failures are dropped.
	/// </summary>
	private void ConnectAny(string[] hosts, int port)
	{
		if (hosts == null || hosts.Length == 0)
		{
			throw new SocketException(11001);
		}
		for (int i = 0; i < hosts.Length; i++)
		{
			try
			{
				this.ConnectHost(hosts[i], port);
				return;
			}
			catch (Exception ex)
			{
				if (ex is EASendMail.SmtpTerminatedException || i == hosts.Length - 1)
				{
					throw;
				}
			}
		}
	}

	
	/// <summary>
	/// A literal IP address is connected directly. A name is resolved through DNS, ordered by the
	/// client's IPv6 policy and then tried address by address.
	/// </summary>
	private void ConnectHost(string host, int port)
	{
		IPAddress address;
		if (ParseUtil.TryParseIPAddress(host, out address))
		{
			this.ConnectAddress(address, port);
			return;
		}
		IPAddress[] addressList = Dns.GetHostEntry(host).AddressList;
		if (addressList == null || addressList.Length == 0)
		{
			throw new SocketException(11001);
		}
		addressList = SmtpConnector.SortAddresses(addressList, this.client.IPv6Policy);
		this.ConnectAddresses(addressList, port);
	}

	
	/// <summary>
	/// Reorders resolved addresses by policy. The enum's default value keeps DNS order,
	/// IPv6_Disable drops IPv6 entries, and any other value puts IPv6 first, then IPv4, then
	/// anything else. Example: [v4a, v6a, v4b] with a preferring policy gives [v6a, v4a, v4b].
	/// </summary>
	private static IPAddress[] SortAddresses(IPAddress[] addresses, EASendMail.IPv6PolicyOptions policy)
	{
		if (policy == default(EASendMail.IPv6PolicyOptions))
		{
			return addresses;
		}
		List<IPAddress> list = new List<IPAddress>();
		if (policy == EASendMail.IPv6PolicyOptions.IPv6_Disable)
		{
			for (int i = 0; i < addresses.Length; i++)
			{
				IPAddress address = addresses[i];
				if (address.AddressFamily != AddressFamily.InterNetworkV6)
				{
					list.Add(address);
				}
			}
			// With IPv6_Disable an IPv6-only host yields an empty array here, which
			// ConnectAddresses rejects with a SocketException.
			return list.ToArray();
		}
		for (int j = 0; j < addresses.Length; j++)
		{
			IPAddress address2 = addresses[j];
			if (address2.AddressFamily == AddressFamily.InterNetworkV6)
			{
				list.Add(address2);
			}
		}
		for (int k = 0; k < addresses.Length; k++)
		{
			IPAddress address3 = addresses[k];
			if (address3.AddressFamily == AddressFamily.InterNetwork)
			{
				list.Add(address3);
			}
		}
		for (int l = 0; l < addresses.Length; l++)
		{
			IPAddress address4 = addresses[l];
			if (address4.AddressFamily != AddressFamily.InterNetworkV6 && address4.AddressFamily != AddressFamily.InterNetwork)
			{
				list.Add(address4);
			}
		}
		return list.ToArray();
	}

	
	/// <summary>
	/// Like ConnectAny, but it logs each intermediate failure before moving on and logs success
	/// once an address connects.
	/// </summary>
	private void ConnectAddresses(IPAddress[] addresses, int port)
	{
		if (addresses == null || addresses.Length == 0)
		{
			throw new SocketException(11001);
		}
		for (int i = 0; i < addresses.Length; i++)
		{
			try
			{
				this.ConnectAddress(addresses[i], port);
				this.client.Logger.WriteInfo(StringTable.Get(9763));
				return;
			}
			catch (Exception ex)
			{
				if (ex is EASendMail.SmtpTerminatedException || i == addresses.Length - 1)
				{
					throw;
				}
				this.client.Logger.WriteError(ex.Message);
			}
		}
	}

	
	/// <summary>
	/// Connects asynchronously and waits in 100 ms slices so that a terminate request on the client
	/// can abort a slow connect.
	/// </summary>
	private void ConnectAddress(IPAddress address, int port)
	{
		this.CreateSocket(address);
		IPEndPoint remoteEP = new IPEndPoint(address, port);
		IAsyncResult asyncResult = this.socket.BeginConnect(remoteEP, null, null);
		while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
		{
			this.client.ThrowIfTerminated();
		}
		this.socket.EndConnect(asyncResult);
		// The socket is wrapped into the connection together with the server chosen by
		// ConnectServer, then the field is cleared so Close disposes it only through connection.
		this.connection = SmtpConnection.Create(this.client, this.socket, this.server);
		this.socket = null;
	}

	
	/// <summary>
	/// Close runs first, so each new attempt disposes the previous socket or connection; proxy code
	/// relies on this when it reconnects to the proxy. A local bind endpoint is applied only when
	/// its address family matches the target, with the IPv4-slot endpoint checked before
	/// BindEndPoint6.
	/// </summary>
	private void CreateSocket(IPAddress address)
	{
		this.Close();
		this.socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
		if (this.client.BindEndPoint != null && this.client.BindEndPoint.AddressFamily == address.AddressFamily)
		{
			this.socket.Bind(this.client.BindEndPoint);
			return;
		}
		if (this.client.BindEndPoint6 != null && address.AddressFamily == this.client.BindEndPoint6.AddressFamily)
		{
			this.socket.Bind(this.client.BindEndPoint6);
		}
	}

	
	private void ConnectServers(EASendMail.SmtpServer[] servers)
	{
		for (int i = 0; i < servers.Length; i++)
		{
			try
			{
				this.ConnectServer(servers[i]);
				return;
			}
			catch (Exception ex)
			{
				if (ex is EASendMail.SmtpTerminatedException || i == servers.Length - 1)
				{
					throw;
				}
			}
		}
	}

	
	/// <summary>
	/// Records the server on this connector and on the client before connecting, because
	/// ConnectAddress passes this.server to SmtpConnection.Create.
	/// </summary>
	private void ConnectServer(EASendMail.SmtpServer server)
	{
		if (server == null)
		{
			throw new ArgumentNullException(StringTable.Get(9937));
		}
		this.client.Logger.WriteServer(server.ToConversationString());
		this.server = server;
		this.client.CurrentSmtpServer = this.server;
		// A non-empty proxy host sends the connection through the proxy path; otherwise the SMTP
		// host and port are connected directly.
		if (!string.IsNullOrEmpty(server.SocksProxyServer))
		{
			this.client.Logger.WriteInfo(string.Format(StringTable.Get(22880), server.SocksProxyServer, server.SocksProxyPort));
			this.ConnectProxy(server);
			return;
		}
		this.client.Logger.WriteInfo(string.Format(StringTable.Get(21278), server.Server, server.Port));
		this.ConnectHost(server.Server, server.Port);
	}

	
	/// <summary>
	/// Any ProxyProtocol value other than Socks4 or Socks5 is treated as an HTTP proxy.
	/// </summary>
	private void ConnectProxy(EASendMail.SmtpServer server)
	{
		EASendMail.SocksProxyProtocol proxyProtocol = server.ProxyProtocol;
		if (proxyProtocol == EASendMail.SocksProxyProtocol.Socks4)
		{
			this.ConnectSocks4(server);
			return;
		}
		if (proxyProtocol == EASendMail.SocksProxyProtocol.Socks5)
		{
			this.ConnectSocks5(server);
			return;
		}
		this.ConnectHttpProxy(server);
	}

	
	/// <summary>
	/// SOCKS4 carries only an IPv4 target, so a literal IPv6 address is rejected. For a host name,
	/// only resolved IPv4 addresses are tried, and each try reconnects to the proxy first.
	/// </summary>
	private void ConnectSocks4(EASendMail.SmtpServer server)
	{
		IPAddress address;
		if (ParseUtil.TryParseIPAddress(server.Server, out address))
		{
			if (address.AddressFamily != AddressFamily.InterNetwork)
			{
				throw new Exception(StringTable.Get(21429));
			}
			this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
			this.Socks4Connect(address, server.Port, server.SocksProxyUser);
			return;
		}
		int count = 0;
		IPHostEntry hostEntry = Dns.GetHostEntry(server.Server);
		for (int i = 0; i < hostEntry.AddressList.Length; i++)
		{
			try
			{
				if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
				{
					this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
					this.Socks4Connect(hostEntry.AddressList[i], server.Port, server.SocksProxyUser);
					count++;
					return;
				}
			}
			catch (Exception ex)
			{
				if (ex is EASendMail.SmtpTerminatedException || i == hostEntry.AddressList.Length - 1)
				{
					throw;
				}
			}
		}
		// Reached when no IPv4 address was found, or when failed attempts ended on a non-IPv4 last
		// entry.
		if (count == 0)
		{
			throw new Exception(StringTable.Get(21429));
		}
	}

	
	/// <summary>
	/// Builds a SOCKS4 CONNECT request: version 4, command 1, port, four address bytes, user ID and
	/// a terminating zero. That makes 9 + user length bytes, e.g. 14 for the user "alice".
	/// </summary>
	private byte[] BuildSocks4Request(IPAddress address, int port, string user)
	{
		byte[] userBytes = Encoding.ASCII.GetBytes(user);
		byte[] array = new byte[9 + userBytes.Length];
		int num = 0;
		array[num++] = 4;
		array[num++] = 1;
		byte[] portBytes = BitConverter.GetBytes((ushort)port);
		// Copies the port bytes in reverse of BitConverter order. On a little-endian host that
		// gives network order, e.g. port 25 becomes 0x00 0x19.
		for (int k = portBytes.Length - 1; k >= 0; k--)
		{
			array[num++] = portBytes[k];
		}
		byte[] addressBytes = address.GetAddressBytes();
		for (int l = 0; l < addressBytes.Length; l++)
		{
			array[num++] = addressBytes[l];
		}
		for (int m = 0; m < userBytes.Length; m++)
		{
			array[num++] = userBytes[m];
		}
		array[num] = 0;
		return array;
	}

	
	/// <summary>
	/// Byte 1 of the 8-byte SOCKS4 reply is the status; 90 means granted. Any other value raises
	/// ProxyServerException carrying that code, and 91 to 93 each get their own message.
	/// </summary>
	private void CheckSocks4Reply(byte[] reply)
	{
		byte b = reply[1];
		if (b == 90)
		{
			return;
		}
		switch (b)
		{
		case 91:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(21235));
		case 92:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(21199));
		case 93:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(21866));
		default:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(21784));
		}
	}

	
	/// <summary>
	/// Runs over the connection already opened to the proxy. It sends the request and reads exactly
	/// the fixed 8-byte reply before checking it.
	/// </summary>
	private void Socks4Connect(IPAddress address, int port, string user)
	{
		byte[] array = this.BuildSocks4Request(address, port, user);
		this.connection.Write(array, 0, array.Length);
		byte[] array2 = new byte[8];
		this.connection.ReadFully(array2, 0, array2.Length, true);
		this.CheckSocks4Reply(array2);
	}

	
	/// <summary>
	/// SOCKS5 handshake over the proxy connection: method negotiation, optional username/password
	/// subnegotiation, then CONNECT. The reply is consumed in full so the stream is positioned at
	/// the SMTP greeting.
	/// </summary>
	private void ConnectSocks5(EASendMail.SmtpServer server)
	{
		this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
		byte[] array = this.BuildSocks5Greeting(server.SocksProxyUser.Length > 0 && server.SocksProxyPassword.Length > 0);
		this.connection.Write(array, 0, array.Length);
		byte[] array2 = new byte[2];
		this.connection.ReadFully(array2, 0, array2.Length, true);
		// In the method reply, 255 means the proxy accepted none of the offered methods. Method 2
		// demands credentials; method 0 skips authentication.
		if (array2[1] == 255)
		{
			throw new EASendMail.ProxyServerException(byte.MaxValue, StringTable.Get(22000));
		}
		if (array2[1] == 2)
		{
			if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
			{
				throw new EASendMail.ProxyServerException(2, StringTable.Get(21888));
			}
			byte[] array3 = this.BuildSocks5AuthRequest(server);
			this.connection.Write(array3, 0, array3.Length);
			byte[] array4 = new byte[2];
			this.connection.ReadFully(array4, 0, array4.Length, true);
			// The second byte of the subnegotiation reply must be 0 for success.
			if (array4[1] != 0)
			{
				throw new EASendMail.ProxyServerException(array4[1], StringTable.Get(21552));
			}
		}
		byte[] array5 = this.BuildSocks5ConnectRequest(server);
		this.connection.Write(array5, 0, array5.Length);
		// The first five reply bytes cover the version, status, reserved byte, address type and
		// the first address byte, which is enough to size the rest.
		byte[] array6 = new byte[5];
		this.connection.ReadFully(array6, 0, array6.Length, true);
		this.CheckSocks5Reply(array6);
		byte[] array7 = new byte[this.GetSocks5AddressLength(array6)];
		this.connection.ReadFully(array7, 0, array7.Length, true);
	}

	
	/// <summary>
	/// Returns how many reply bytes remain after the first five, port included. IPv4: 4 + 2 - 1 =
	/// 5. IPv6: 16 + 2 - 1 = 17. Domain: the length byte already read, so length + 2.
	/// </summary>
	private int GetSocks5AddressLength(byte[] reply)
	{
		byte b = reply[3];
		if (b == 1)
		{
			return 5;
		}
		if (b == 4)
		{
			return 17;
		}
		return reply[4] + 2;
	}

	
	/// <summary>
	/// Byte 1 of the SOCKS5 reply is 0 on success. Codes 1 to 8 each map to their own message; any
	/// other code gets a generic one.
	/// </summary>
	private void CheckSocks5Reply(byte[] reply)
	{
		byte b = reply[1];
		if (b == 0)
		{
			return;
		}
		switch (b)
		{
		case 1:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(22295));
		case 2:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(22502));
		case 3:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(22463));
		case 4:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(19154));
		case 5:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(19789));
		case 6:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(19761));
		case 7:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(19756));
		case 8:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(19726));
		default:
			throw new EASendMail.ProxyServerException(b, StringTable.Get(19946));
		}
	}

	
	/// <summary>
	/// A literal IP address yields version 5, CONNECT 1, reserved 0, type 1 or 4, the address and
	/// then the port, which is 10 bytes for IPv4. A name uses type 3 with a length prefix, which is
	/// 7 + name length bytes.
	/// </summary>
	private byte[] BuildSocks5ConnectRequest(EASendMail.SmtpServer server)
	{
		byte[] array = null;
		int num = 0;
		byte[] bytes = BitConverter.GetBytes((ushort)server.Port);
		IPAddress ipaddress;
		if (ParseUtil.TryParseIPAddress(server.Server, out ipaddress))
		{
			if (ipaddress.AddressFamily != AddressFamily.InterNetwork && ipaddress.AddressFamily != AddressFamily.InterNetworkV6)
			{
				throw new Exception(StringTable.Get(19889));
			}
			byte[] addressBytes = ipaddress.GetAddressBytes();
			array = new byte[6 + addressBytes.Length];
			array[num++] = 5;
			array[num++] = 1;
			array[num++] = 0;
			array[num++] = ((ipaddress.AddressFamily == AddressFamily.InterNetwork) ? (byte)1 : (byte)4);
			for (int i = 0; i < addressBytes.Length; i++)
			{
				array[num++] = addressBytes[i];
			}
			for (int j = bytes.Length - 1; j >= 0; j--)
			{
				array[num++] = bytes[j];
			}
			return array;
		}
		byte[] bytes2 = Encoding.ASCII.GetBytes(server.Server);
		array = new byte[7 + bytes2.Length];
		num = 0;
		array[num++] = 5;
		array[num++] = 1;
		array[num++] = 0;
		array[num++] = 3;
		array[num++] = (byte)bytes2.Length;
		for (int k = 0; k < bytes2.Length; k++)
		{
			array[num++] = bytes2[k];
		}
		for (int l = bytes.Length - 1; l >= 0; l--)
		{
			array[num++] = bytes[l];
		}
		return array;
	}

	
	/// <summary>
	/// Username/password subnegotiation, version 1. Each field is a length byte followed by ASCII
	/// bytes, so "bob" with "pw" gives 3 + 3 + 2 = 8 bytes.
	/// </summary>
	private byte[] BuildSocks5AuthRequest(EASendMail.SmtpServer server)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
		byte[] bytes2 = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
		byte[] array = new byte[bytes.Length + bytes2.Length + 3];
		int num = 0;
		array[num++] = 1;
		array[num++] = (byte)bytes.Length;
		for (int i = 0; i < bytes.Length; i++)
		{
			array[num++] = bytes[i];
		}
		array[num++] = (byte)bytes2.Length;
		for (int j = 0; j < bytes2.Length; j++)
		{
			array[num++] = bytes2[j];
		}
		return array;
	}

	
	/// <summary>
	/// Offers method 0 (no authentication) only, or methods 0 and 2 when both user and password are
	/// set.
	/// </summary>
	private byte[] BuildSocks5Greeting(bool withAuthentication)
	{
		byte[] array = new byte[withAuthentication ? 4 : 3];
		int num = 0;
		array[num++] = 5;
		array[num++] = (withAuthentication ? (byte)2 : (byte)1);
		array[num++] = 0;
		if (withAuthentication)
		{
			array[num++] = 2;
		}
		return array;
	}

	
	/// <summary>
	/// Assembles the HTTP CONNECT request text from string-table format strings, adding the
	/// optional authorization line before the closing text.
	/// </summary>
	private byte[] BuildHttpConnectRequest(EASendMail.SmtpServer server, string authorization = null)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(string.Format(StringTable.Get(20283), server.Server, server.Port));
		stringBuilder.Append(StringTable.Get(20320));
		stringBuilder.Append(string.Format(StringTable.Get(19593), server.Server, server.Port));
		stringBuilder.Append(StringTable.Get(20240));
		stringBuilder.Append(StringTable.Get(19637));
		if (!string.IsNullOrEmpty(authorization))
		{
			stringBuilder.Append(authorization);
		}
		stringBuilder.Append(StringTable.Get(20479));
		return Encoding.ASCII.GetBytes(stringBuilder.ToString());
	}

	
	/// <summary>
	/// First CONNECT attempt carries Basic credentials when present. A 200 completes the tunnel.
	/// Non-4xx codes, or a 4xx with no credentials, fail with the status line.
	/// </summary>
	private void ConnectHttpProxy(EASendMail.SmtpServer server)
	{
		this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
		byte[] array = this.BuildHttpConnectRequest(server, this.BuildBasicAuthHeader(server));
		this.connection.Write(array, 0, array.Length);
		List<ByteString> list = this.ReadResponseHeaders();
		string statusLine = list[0].ToString();
		int num = SmtpConnector.ParseStatusCode(list[0].ToArray());
		if (num == 200)
		{
			return;
		}
		if (num < 400 || num >= 500)
		{
			throw new EASendMail.ProxyServerException(num, statusLine);
		}
		if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
		{
			throw new EASendMail.ProxyServerException(num, statusLine);
		}
		// When the collected authenticate schemes contain the string-table token, a close header
		// forces a fresh proxy connection before the SSPI handshake. Any other 4xx fails with an
		// extra message.
		if (SmtpConnector.GetAuthSchemes(list).IndexOf(StringTable.Get(20444)) != -1)
		{
			if (this.HasCloseHeader(list))
			{
				this.ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
			}
			this.AuthenticateHttpProxy(server);
			return;
		}
		throw new EASendMail.ProxyServerException(num, statusLine + StringTable.Get(16645));
	}

	
	/// <summary>
	/// True when a header starts with either string-table header name (case-insensitive) and its
	/// trimmed value equals the string-table token.
	/// </summary>
	private bool HasCloseHeader(IEnumerable<ByteString> headers)
	{
		ByteString connectionHeader = new ByteString(StringTable.Get(16834), Encoding.UTF8);
		ByteString proxyConnectionHeader = new ByteString(StringTable.Get(16813), Encoding.UTF8);
		foreach (ByteString header in headers)
		{
			if (ByteString.Compare(header, 0, connectionHeader, 0, connectionHeader.Length, true) == 0)
			{
				if (ByteString.Compare(header.Substring(connectionHeader.Length).Trim(), (ByteString)StringTable.Get(16790), true) == 0)
				{
					return true;
				}
			}
			else if (ByteString.Compare(header, 0, proxyConnectionHeader, 0, proxyConnectionHeader.Length, true) == 0)
			{
				if (ByteString.Compare(header.Substring(proxyConnectionHeader.Length).Trim(), (ByteString)StringTable.Get(16790), true) == 0)
				{
					return true;
				}
			}
		}
		return false;
	}

	
	/// <summary>
	/// Returns null unless both user and password are non-empty. Otherwise it Base64-encodes
	/// "user:password" (58 is the ASCII colon) into the string-table header format.
	/// </summary>
	private string BuildBasicAuthHeader(EASendMail.SmtpServer server)
	{
		if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
		{
			return null;
		}
		byte[] bytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
		byte[] bytes2 = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
		byte[] array = new byte[bytes.Length + 1 + bytes2.Length];
		Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
		Buffer.BlockCopy(bytes2, 0, array, bytes.Length + 1, bytes2.Length);
		array[bytes.Length] = 58;
		return string.Format(StringTable.Get(16501), Base64.Encode(array, 0, array.Length, false, 76).ToString());
	}

	
	/// <summary>
	/// A single CONNECT round with optional Basic credentials; any status other than 200 throws.
	/// </summary>
	private void SendHttpConnect(EASendMail.SmtpServer server)
	{
		string authorization = this.BuildBasicAuthHeader(server);
		byte[] array = this.BuildHttpConnectRequest(server, authorization);
		this.connection.Write(array, 0, array.Length);
		List<ByteString> list = this.ReadResponseHeaders();
		string statusLine = list[0].ToString();
		int num = SmtpConnector.ParseStatusCode(list[0].ToArray());
		if (num != 200)
		{
			throw new EASendMail.ProxyServerException(num, statusLine);
		}
	}

	
	/// <summary>
	/// Takes the first matching header, trims its value and drops everything through the first
	/// space, leaving the token after the scheme. Returns Empty when no header matches.
	/// </summary>
	private ByteString GetAuthChallenge(IEnumerable<ByteString> headers)
	{
		ByteString authenticateHeader = new ByteString(StringTable.Get(16423), Encoding.UTF8);
		foreach (ByteString header in headers)
		{
			if (ByteString.Compare(header, 0, authenticateHeader, 0, authenticateHeader.Length, true) == 0)
			{
				ByteString value = header.Substring(authenticateHeader.Length).Trim();
				int index = value.IndexOf(32);
				if (index != -1)
				{
					value = value.Substring(index + 1);
				}
				return value;
			}
		}
		return ByteString.Empty;
	}

	
	/// <summary>
	/// Two-leg SSPI exchange with the string-table package. It sends the initial token, decodes the
	/// proxy's challenge and sends the response token, and only a final 200 succeeds. Release runs
	/// in finally even when a step throws.
	/// </summary>
	private void AuthenticateHttpProxy(EASendMail.SmtpServer server)
	{
		SspiAuthenticator authenticator = new SspiAuthenticator();
		try
		{
			authenticator.Initialize(StringTable.Get(16630), server.SocksProxyUser, server.SocksProxyPassword);
			byte[] token = authenticator.GetNextToken(null);
			string authorization = string.Format(StringTable.Get(16620), Base64.Encode(token, 0, token.Length, false, 76).ToString());
			byte[] request = this.BuildHttpConnectRequest(server, authorization);
			this.connection.Write(request, 0, request.Length);
			List<ByteString> list = this.ReadResponseHeaders();
			string statusLine = list[0].ToString();
			int num = SmtpConnector.ParseStatusCode(list[0].ToArray());
			if (num == 200)
			{
				return;
			}
			if (num < 400 || num >= 500)
			{
				throw new EASendMail.ProxyServerException(num, statusLine);
			}
			// A 4xx without a usable challenge cannot continue the handshake, so the status line
			// is raised.
			ByteString challenge = this.GetAuthChallenge(list);
			if (ByteString.IsNullOrWhiteSpace(challenge))
			{
				throw new EASendMail.ProxyServerException(num, statusLine);
			}
			token = authenticator.GetNextToken(Base64.Decode(challenge.ToArray(), 0, challenge.Length));
			authorization = string.Format(StringTable.Get(16620), Base64.Encode(token, 0, token.Length, false, 76).ToString());
			request = this.BuildHttpConnectRequest(server, authorization);
			this.connection.Write(request, 0, request.Length);
			list = this.ReadResponseHeaders();
			statusLine = list[0].ToString();
			num = SmtpConnector.ParseStatusCode(list[0].ToArray());
			if (num != 200)
			{
				throw new EASendMail.ProxyServerException(num, statusLine);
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
	/// Concatenates every matching header's value, upper-cased and followed by the string-table
	/// separator. The caller then searches this string as a substring.
	/// </summary>
	private static string GetAuthSchemes(IEnumerable<ByteString> headers)
	{
		string text = "";
		ByteString authenticateHeader = new ByteString(StringTable.Get(16560), Encoding.UTF8);
		foreach (ByteString header in headers)
		{
			if (ByteString.Compare(header, 0, authenticateHeader, 0, authenticateHeader.Length, true) == 0)
			{
				text += header.Substring(authenticateHeader.Length).Trim().ToString().ToUpper();
				text += StringTable.Get(16543);
			}
		}
		return text;
	}

	
	/// <summary>
	/// Returns the second whitespace-delimited token of the status line as an integer, e.g.
	/// "HTTP/1.1 407 Auth" gives 407. A missing or non-numeric token gives 500, which callers treat
	/// as a failure.
	/// </summary>
	private static int ParseStatusCode(byte[] statusLine)
	{
		int num = 500;
		ByteString line = (ByteString)statusLine;
		int index = line.IndexOfAny(new byte[]
		{
			32,
			9
		});
		if (index == -1)
		{
			return num;
		}
		line = line.Substring(index + 1).Trim();
		index = line.IndexOfAny(new byte[]
		{
			32,
			9
		});
		string value = (index != -1) ? line.Substring(0, index).ToString() : line.ToString();
		if (!ParseUtil.TryParseInt32(value, out num))
		{
			num = 500;
		}
		return num;
	}

	
	/// <summary>
	/// Reads header lines up to the first empty line and remembers the integer value of the
	/// string-table length header. An unparsable value counts as 0.
	/// </summary>
	private List<ByteString> ReadResponseHeaders()
	{
		List<ByteString> list = new List<ByteString>();
		int num = 0;
		ByteString lengthHeader = new ByteString(StringTable.Get(16541), Encoding.UTF8);
		while (true)
		{
			ByteString item = this.connection.ReadLine();
			if (ByteString.IsNullOrEmpty(item))
			{
				break;
			}
			if (ByteString.Compare(item, 0, lengthHeader, 0, lengthHeader.Length, true) == 0 && !ParseUtil.TryParseInt32(item.Substring(lengthHeader.Length).Trim().ToString(), out num))
			{
				num = 0;
			}
			list.Add(item);
		}
		// Resets the line reader before the raw reads, then discards that many body bytes in
		// chunks of at most 4096. Example: 5000 gives reads of 4096 and then 904 when each read is
		// full. This leaves the stream ready for the next request.
		this.connection.ResetLineReader();
		int num2 = num;
		while (num2 > 0)
		{
			byte[] array = new byte[4097];
			int num3 = this.connection.Read(array, 0, (4096 <= num2) ? 4096 : num2);
			num2 -= num3;
		}
		return list;
	}

	
	private EASendMail.SmtpClient client;

	
	private SmtpConnection connection;

	
	private Socket socket;

	
	private EASendMail.SmtpServer server = (EASendMail.SmtpServer)"";
}
