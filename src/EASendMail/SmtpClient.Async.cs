using System;
using System.IO.Compression;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace EASendMail
{
	public partial class SmtpClient : IDisposable
	{
#if LEFT_OUT // repeats of the seven async wrappers built from SmtpClient.Commands.cs
		/// <summary>
		/// Wraps the blocking SendMail in Task.Run so the caller's thread stays free; any exception
		/// SendMail throws surfaces when the returned task is awaited.
		/// </summary>
		public async Task SendMailAsync(SmtpServer oServer, SmtpMail oMail)
		{
			SmtpServer oServer2 = oServer;
			await Task.Run(delegate
			{
				SendMail(oServer2, oMail);
			});
		}

		public async Task SaveAsDraftAsync(SmtpServer oServer, SmtpMail oMail)
		{
			SmtpServer oServer2 = oServer;
			await Task.Run(delegate
			{
				SaveAsDraft(oServer2, oMail);
			});
		}

		public async Task SendMailAsync(SmtpMail oMail)
		{
			SmtpMail oMail2 = oMail;
			await Task.Run(delegate
			{
				SendMail(oMail2);
			});
		}

		public async Task SendRawMailAsync(SmtpServer oServer, byte[] rawMail, MailAddress sender, AddressCollection recipients)
		{
			SmtpServer oServer2 = oServer;
			byte[] rawMail2 = rawMail;
			MailAddress sender2 = sender;
			AddressCollection recipients2 = recipients;
			await Task.Run(delegate
			{
				SendRawMail(oServer2, rawMail2, sender2, recipients2);
			});
		}

		public async Task SendRawMailAsync(byte[] rawMail, MailAddress sender, AddressCollection recipients)
		{
			byte[] rawMail2 = rawMail;
			MailAddress sender2 = sender;
			AddressCollection recipients2 = recipients;
			await Task.Run(delegate
			{
				SendRawMail(rawMail2, sender2, recipients2);
			});
		}

		public async Task TestRecipientsAsync(SmtpServer oServer, SmtpMail oMail)
		{
			SmtpServer oServer2 = oServer;
			SmtpMail oMail2 = oMail;
			await Task.Run(delegate
			{
				TestRecipients(oServer2, oMail2);
			});
		}

		public async Task ConnectAsync(SmtpServer oServer)
		{
			SmtpServer oServer2 = oServer;
			await Task.Run(delegate
			{
				Connect(oServer2);
			});
		}

#endif

		public async Task SendRawCommandAsync(string command)
		{
			await Task.Run(delegate
			{
				SendRawCommand(command);
			});
		}

		/// <summary>
		/// The reply is read on a pool thread; the awaited result is exactly the array
		/// ReadRawResponse returns.
		/// </summary>
		public async Task<string[]> ReadRawResponseAsync()
		{
			return await Task.Run<string[]>(() => this.ReadRawResponse());
		}

		public async Task QuitAsync()
		{
			await Task.Run(new Action(this.Quit));
		}

		public async Task ResetAsync()
		{
			await Task.Run(new Action(this.Reset));
		}

		private int _timeout = 60;
		private bool _autoQuit = true;
		private AddressCollection _recipients = new AddressCollection();
		private bool _autoReset = true;
		private string _tag = "";
		private string _logFileName = "";
		internal SessionLog _sessionState = new SessionLog();
		/// <summary>
		/// TLS 1.0 through 1.2 are all allowed by default, so the handshake can settle on the
		/// highest version both sides support; SSL 3.0 is excluded.
		/// </summary>
		private SslProtocols _sslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
		private string _userAgent = "";

		public SmtpClient()
		{
		}

		/// <summary>
		/// Static, so this default is shared by every SmtpClient in the process.
		/// </summary>
		private static Encoding _defaultEncoding = Encoding.UTF8;
	}
}
