using System;

namespace EASendMail
{
	/// <summary>
	/// Where and how a message is delivered: host, port, account, security, protocol and proxy.
	/// </summary>
	public class SmtpServer
	{
		private string _server = "";
		private int _port = 25;
		private string _user = "";
		private string _password = "";
		private SmtpAuthType _authType = SmtpAuthType.AuthAuto;
		private SmtpConnectType _connectType = SmtpConnectType.ConnectNormal;
		private ServerProtocol _protocol = ServerProtocol.SMTP;
		private bool _useDefaultCredentials;
		private bool _ehlo = true;
		private bool _pipelining;
		private string _heloDomain = "";
		private string _mailFrom = "";
		private DeliveryNotificationOptions _deliveryNotification = DeliveryNotificationOptions.None;
		private ushort _mxPreference;
		private string _socksProxyServer = "";
		private int _socksProxyPort = 1080;
		private string _socksProxyUser = "";
		private string _socksProxyPassword = "";
		private SocksProxyProtocol _proxyProtocol = SocksProxyProtocol.Socks4;
		private string _alias = "";
		private string _drafts = "";
		private string _ewsImpersonatedUser = "";

		/// <summary>
		/// A server by host name or address; an empty host means delivery to the recipient's MX.
		/// </summary>
		public SmtpServer(string server)
		{
			Server = server;
		}

		public static implicit operator SmtpServer(string server)
		{
			return new SmtpServer(server);
		}

		/// <summary>Host, or the URL for the HTTP protocols.</summary>
		public string Server
		{
			get { return _server; }
			set { _server = value; }
		}

		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}

		public string User
		{
			get { return _user; }
			set { _user = value; }
		}

		/// <summary>Password, or the access token for XOAUTH2.</summary>
		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		public SmtpAuthType AuthType
		{
			get { return _authType; }
			set { _authType = value; }
		}

		public SmtpConnectType ConnectType
		{
			get { return _connectType; }
			set { _connectType = value; }
		}

		public ServerProtocol Protocol
		{
			get { return _protocol; }
			set { _protocol = value; }
		}

		/// <summary>Authenticate with the Windows account of the process (NTLM, empty user).</summary>
		public bool UseDefaultCredentials
		{
			get { return _useDefaultCredentials; }
			set { _useDefaultCredentials = value; }
		}

		/// <summary>Greet with EHLO (true) or HELO.</summary>
		public bool EHLO
		{
			get { return _ehlo; }
			set { _ehlo = value; }
		}

		public bool PIPELINING
		{
			get { return _pipelining; }
			set { _pipelining = value; }
		}

		/// <summary>Domain sent in HELO/EHLO; empty means the local host name.</summary>
		public string HeloDomain
		{
			get { return _heloDomain; }
			set { _heloDomain = value; }
		}

		/// <summary>Address for MAIL FROM in place of the message's sender, when not empty.</summary>
		public string MailFrom
		{
			get { return _mailFrom; }
			set { _mailFrom = value; }
		}

		public DeliveryNotificationOptions DeliveryNotification
		{
			get { return _deliveryNotification; }
			set { _deliveryNotification = value; }
		}

		/// <summary>Preference of the MX record this server was found by.</summary>
		public ushort MXPreference
		{
			get { return _mxPreference; }
			set { _mxPreference = value; }
		}

		public string SocksProxyServer
		{
			get { return _socksProxyServer; }
			set { _socksProxyServer = value; }
		}

		public int SocksProxyPort
		{
			get { return _socksProxyPort; }
			set { _socksProxyPort = value; }
		}

		public string SocksProxyUser
		{
			get { return _socksProxyUser; }
			set { _socksProxyUser = value; }
		}

		public string SocksProxyPassword
		{
			get { return _socksProxyPassword; }
			set { _socksProxyPassword = value; }
		}

		public SocksProxyProtocol ProxyProtocol
		{
			get { return _proxyProtocol; }
			set { _proxyProtocol = value; }
		}

		/// <summary>Mailbox alias in the web service URL.</summary>
		public string Alias
		{
			get { return _alias; }
			set { _alias = value; }
		}

		/// <summary>Drafts folder.</summary>
		public string Drafts
		{
			get { return _drafts; }
			set { _drafts = value; }
		}

		/// <summary>Mailbox the EWS request acts for (X-AnchorMailbox).</summary>
		public string EWSImpersonatedUser
		{
			get { return _ewsImpersonatedUser; }
			set { _ewsImpersonatedUser = value; }
		}

		/// <summary>
		/// Throws when a port is outside 1..65535 (the proxy port only counts with a proxy set).
		/// </summary>
		public void Validate()
		{
			if (_port <= 0 || _port > 65535)
			{
				throw new ArgumentOutOfRangeException(nameof(Port));
			}
			if (_socksProxyServer.Length > 0 && (_socksProxyPort <= 0 || _socksProxyPort > 65535))
			{
				throw new ArgumentOutOfRangeException(nameof(SocksProxyPort));
			}
		}

		/// <summary>A copy with the same settings.</summary>
		public SmtpServer Copy()
		{
			return (SmtpServer)MemberwiseClone();
		}

		/// <summary>The server as the session log names it: host and port, and the proxy if any.</summary>
		public string ToConversationString()
		{
			string text = string.Format("{0}:{1}", _server, _port);
			if (_socksProxyServer.Length > 0)
			{
				text += string.Format(" via {0} {1}:{2}", _proxyProtocol, _socksProxyServer, _socksProxyPort);
			}
			return text;
		}
	}
}
