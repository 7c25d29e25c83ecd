using System;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;

namespace EASendMail
{
	/// <summary>
	/// The members of SmtpClient that the other partial files call but do not declare: the event
	/// and state fields, the option properties and the synchronous calls the async wrappers run.
	/// </summary>
	public partial class SmtpClient : IDisposable
	{
		private OnConnectedEventHandler _onConnected;
		private OnSendCommandEventHandler _onSendCommand;
		private OnReceiveResponseEventHandler _onReceiveResponse;
		private OnIdleEventHandler _onIdle;
		private OnSendingDataStreamEventHandler _onSendingDataStream;
		private OnAuthorizedEventHandler _onAuthorized;
		private OnSecuringEventHandler _onSecuring;
		private OnSecuredEventHandler _onSecured;
		private OnValidateServerCertificateEventHandler _onValidateServerCertificate;
		private OnQuitEventHandler _onQuit;
		private OnRcptToErrorEventHandler _onRcptToError;
		private OnBatchSendMailEventHandler _onBatchSendMail;

		// the command last written, reported by ThrowServerException
		private string _lastCommand = "";
		// the open connection, null when not connected
		private SmtpStream _transport;
		// successful RSET count
		private int _resetCount;
		private SslProtocols _lastUsedSslProtocol;
		// capabilities read from the EHLO reply
		private bool _supportsStartTls;
		private bool zblcvitq;
		private bool zblcvitr;
		private string _authMethods = "";
		// disposed
		private bool _disposed;

		public event OnConnectedEventHandler OnConnected
		{
			add { _onConnected += value; }
			remove { _onConnected -= value; }
		}

		public event OnSendCommandEventHandler OnSendCommand
		{
			add { _onSendCommand += value; }
			remove { _onSendCommand -= value; }
		}

		public event OnReceiveResponseEventHandler OnReceiveResponse
		{
			add { _onReceiveResponse += value; }
			remove { _onReceiveResponse -= value; }
		}

		public event OnIdleEventHandler OnIdle
		{
			add { _onIdle += value; }
			remove { _onIdle -= value; }
		}

		public event OnSendingDataStreamEventHandler OnSendingDataStream
		{
			add { _onSendingDataStream += value; }
			remove { _onSendingDataStream -= value; }
		}

		public event OnAuthorizedEventHandler OnAuthorized
		{
			add { _onAuthorized += value; }
			remove { _onAuthorized -= value; }
		}

		public event OnSecuringEventHandler OnSecuring
		{
			add { _onSecuring += value; }
			remove { _onSecuring -= value; }
		}

		public event OnSecuredEventHandler OnSecured
		{
			add { _onSecured += value; }
			remove { _onSecured -= value; }
		}

		/// <summary>
		/// Seconds to wait for the server (connect, read and write).
		/// </summary>
		public int Timeout
		{
			get { return _timeout; }
			set { _timeout = value; }
		}

		/// <summary>
		/// Local IPv4 end point the socket binds to before connecting.
		/// </summary>
		public EndPoint BindEndPoint { get; set; }

		/// <summary>
		/// Local IPv6 end point the socket binds to before connecting.
		/// </summary>
		public EndPoint BindEndPoint6 { get; set; }

		public IPv6PolicyOptions IPv6Policy { get; set; }

		/// <summary>
		/// File the session log is appended to; empty keeps the log in memory only.
		/// </summary>
		public string LogFileName
		{
			get { return _logFileName; }
			set
			{
				_logFileName = value;
				_sessionState.LogFilePath = value;
			}
		}

		/// <summary>
		/// DNS server for the MX query; empty uses the system resolver.
		/// </summary>
		public string DnsServerIP { get; set; } = "";

		/// <summary>
		/// Whether sending goes on when the server rejects a recipient.
		/// </summary>
		public bool RcptToErrorContinue { get; set; }

		public bool SaveCopy { get; set; }

		public bool UseSessionFileInGraphApi { get; set; }

		/// <summary>
		/// Encoding the server replies are decoded with.
		/// </summary>
		public static Encoding ResponseDecoding
		{
			get { return _defaultEncoding; }
			set { _defaultEncoding = value; }
		}

		/// <summary>
		/// The session transcript.
		/// </summary>
		public string SmtpConversation
		{
			get { return _sessionState.GetText(); }
		}

		/// <summary>
		/// The server the client is connected to or connecting to.
		/// </summary>
		public SmtpServer CurrentSmtpServer { get; internal set; }

		public string Tag
		{
			get { return _tag; }
			set { _tag = value; }
		}

		/// <summary>
		/// Recipients the server rejected in the last session.
		/// </summary>
		public AddressCollection RecipientsFailed
		{
			get { return _recipients; }
		}

		public bool IsSSLConnection { get; internal set; }

		/// <summary>
		/// Use the native Schannel channel instead of SslStream for SSL/TLS.
		/// </summary>
		public bool NativeSSLMode { get; set; }

		private void ThrowException(string code, string message)
		{
			ThrowServerException(code, message);
		}

		/// <summary>
		/// Connects, reads the greeting, says hello, starts TLS and authenticates as the server
		/// asks; the session stays open for SendMail, SendRawCommand, Reset and Quit.
		/// </summary>
		public void Connect(SmtpServer server)
		{
			ValidateServer(server, true);
			try
			{
				OpenServerConnection(server);
				RaiseConnected();
				NegotiateConnection();
			}
			catch
			{
				Close();
				throw;
			}
		}

		/// <summary>
		/// Sends the mail through the server; with no server host, to the MX of the first recipient.
		/// </summary>
		public void SendMail(SmtpServer server, SmtpMail mail)
		{
			if (server != null && server.Protocol != ServerProtocol.SMTP)
			{
				HttpMailClient.Create(this, server, mail).Send();
				return;
			}

			MailAddress sender = (mail.ReturnPath.Address.Length == 0) ? mail.From : mail.ReturnPath;
			SendSession(server, mail, null, sender, mail.Recipients, mail.DeliveryNotification);
		}

		/// <summary>
		/// Sends the mail directly to the MX server of the recipients, on port 25 without encryption.
		/// </summary>
		public void SendMail(SmtpMail mail)
		{
			SendMail(null, mail);
		}

		/// <summary>
		/// Sends prepared message data with the given envelope.
		/// </summary>
		public void SendRawMail(SmtpServer server, byte[] mailData, MailAddress sender, AddressCollection recipients)
		{
			if (server != null && server.Protocol != ServerProtocol.SMTP)
			{
				HttpMailClient.CreateFromRawContent(this, server, mailData).Send();
				return;
			}

			SendSession(server, null, mailData, sender, recipients,
				(server == null) ? DeliveryNotificationOptions.None : server.DeliveryNotification);
		}

		/// <summary>
		/// Sends prepared message data to the MX server of the first recipient.
		/// </summary>
		public void SendRawMail(byte[] mailData, MailAddress sender, AddressCollection recipients)
		{
			SendRawMail(null, mailData, sender, recipients);
		}

		/// <summary>
		/// Saves the mail to the drafts folder (HTTP API accounts only).
		/// </summary>
		public void SaveAsDraft(SmtpServer server, SmtpMail mail)
		{
			HttpMailClient.Create(this, server, mail).SaveAsDraft();
		}

		/// <summary>
		/// Asks the server to accept the sender and each recipient without sending data; rejected
		/// recipients go to RecipientsFailed.
		/// </summary>
		public void TestRecipients(SmtpServer server, SmtpMail mail)
		{
			ValidateServer(server, true);
			MailAddress sender = (mail.ReturnPath.Address.Length == 0) ? mail.From : mail.ReturnPath;

			if (server != null && !string.IsNullOrEmpty(server.Server))
			{
				TestSession(server, null, sender, mail.Recipients);
				return;
			}

			// Without a relay each recipient is tested at its own MX server.
			foreach (MailAddress to in mail.Recipients)
			{
				AddressCollection one = new AddressCollection();
				one.Add(to);
				TestSession(server, to.Address, sender, one);
			}
		}

		private void TestSession(SmtpServer server, string recipient, MailAddress sender, AddressCollection recipients)
		{
			try
			{
				if (recipient == null)
					OpenServerConnection(server);
				else
					OpenConnectionForRecipient(server, recipient);
				RaiseConnected();
				NegotiateConnection();

				_lastCommand = ReturnMailFrom(sender);
				SendCommand();
				ReadPositiveResponse();

				foreach (MailAddress to in recipients)
				{
					string sResponse, sResponseMsg;
					_lastCommand = ReturnRcptTo(to, DeliveryNotificationOptions.None);
					SendCommand();
					GetResponse(out sResponse, out sResponseMsg);
					if (sResponse[0] != '2')
					{
						RecipientsFailed.Add(to);
						if (!RaiseRcptToError(sResponseMsg, to.Address))
							ThrowServerException(sResponse, sResponseMsg);
					}
				}
			}
			catch
			{
				Close();
				throw;
			}
			Quit();
		}

		/// <summary>
		/// One SMTP delivery: opens and negotiates a session unless one is open, sends the envelope
		/// and the data (mail.EncodedContent when data is null), then quits. Any failure closes the
		/// connection.
		/// </summary>
		private void SendSession(SmtpServer server, SmtpMail mail, byte[] data, MailAddress sender, AddressCollection recipients, DeliveryNotificationOptions notification)
		{
			ValidateServer(server, true);
			try
			{
				if (_transport == null)
				{
					if (mail != null)
						OpenConnection(server, mail);
					else
						OpenConnectionForRecipient(server, (recipients.Count > 0) ? recipients[0].Address : null);
					RaiseConnected();
					NegotiateConnection();
				}
				else
				{
					RecipientsFailed.Clear();
					if (_autoReset)
						Reset();
				}

				if (CurrentSmtpServer.PIPELINING)
					SendEnvelopePipelined(sender, recipients, notification);
				else
					SendEnvelope(sender, recipients, notification);

				// The message is encoded only once the server has accepted the envelope.
				if (data == null)
					data = mail.EncodedContent;
				_transport.SendData(data, 0, data.Length, true);
				ReadPositiveResponse();
			}
			catch
			{
				Close();
				throw;
			}

			if (_autoQuit)
				Quit();
		}
	}
}
