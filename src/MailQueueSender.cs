/*
 * Turns a mail and its delivery settings into a queue payload and passes it either to a remote
 * queue service over HTTP or to a local queue channel. BuildQueueData writes the server settings,
 * the X-DK-File and X-Dkim-Json headers, and the client and mail settings as X- headers, then adds
 * the mail's encoded content. While it encodes, the mail briefly loses its X-DK-File header and
 * DKIM configuration, and both are put back afterwards. SendToQueueService wraps the payload in an
 * XML request and raises SmtpServerException unless the reply code is NoError. SendToLocalQueue
 * and SendMessageIdToQueue make the same sequence of channel calls.
 */
#pragma warning disable 1591
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using EASendMail;

internal class MailQueueSender
{
	public static void SendToQueueService(SmtpClient client, SmtpServer server, SmtpMail mail, string instance, string url, string user, string password)
	{
		// The payload is built before any request is sent, so an exception while building it means
		// nothing is posted.
		byte[] data = BuildQueueData(client, server, mail);
		StringBuilder request = new StringBuilder();
		request.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
		request.Append(string.Format("<EARequestBody><QueueRequest>", new object[0]));
		// The Instance element is left out entirely when no instance is given.
		if (!string.IsNullOrEmpty(instance))
		{
			request.Append(string.Format("<Instance>{0}</Instance>", instance));
		}
		request.Append("<PostData>");
		request.Append(zpjohfjq.ztsosivr(data, 0, data.Length, true, 76));
		request.Append("</PostData>");
		request.Append(string.Format("</QueueRequest></EARequestBody>", new object[0]));
		string response = PostRequest(url, user, password, Encoding.UTF8.GetBytes(request.ToString()));
		XmlDocument document = new XmlDocument();
		document.LoadXml(response);
		XmlNode root = document.DocumentElement;
		// A reply without a ResponseCode element is reported as a generic server error.
		XmlNode node = root.SelectSingleNode("QueueResponse/ResponseCode");
		if (node == null)
		{
			throw new Exception("500 server internal error!");
		}
		string code = node.InnerText.Trim("\r\n \t".ToCharArray());
		// Only the first seven characters are compared, ignoring case, so "noerror" and "NoError:
		// queued" both count as success.
		if (string.Compare(code, 0, "NoError", 0, "NoError".Length, true) == 0)
		{
			return;
		}
		node = root.SelectSingleNode("QueueResponse/ResponseMessage");
		// Used when the reply has no ResponseMessage; the code from the reply is passed on as the
		// exception's code either way.
		string message = "Server Error";
		if (node != null)
		{
			message = node.InnerText;
		}
		throw new SmtpServerException(code, message);
	}

	private static void SetupSecurityProtocol()
	{
		// Setup TLS 1.2 for NET 4.0
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
	}

	private static string PostRequest(string url, string user, string password, byte[] body)
	{
		// Sets the process-wide protocol list before the request is created, so the HTTPS
		// connection can negotiate TLS 1.2.
		SetupSecurityProtocol();
		HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
		// Credentials are attached only when both user and password are non-empty. A user such as
		// "corp\svc" is split at the first backslash into domain "corp" and user "svc".
		if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
		{
			string domain = "";
			int index = user.IndexOf("\\");
			if (index != -1)
			{
				domain = user.Substring(0, index);
				user = user.Substring(index + 1);
			}
			request.Credentials = ((domain.Length != 0) ? new NetworkCredential(user, password, domain) : new NetworkCredential(user, password));
		}
		request.Method = "POST";
		request.ContentType = "text/xml";
		// The declared length must match the bytes written below.
		request.ContentLength = (long)body.Length;
		using (Stream requestStream = request.GetRequestStream())
		{
			requestStream.Write(body, 0, body.Length);
		}
		// GetResponse throws a WebException on an error HTTP status, so only successful replies
		// reach the XML parsing. The reply body is decoded as UTF-8.
		using (Stream stream = (request.GetResponse() as HttpWebResponse).GetResponseStream())
		{
			using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
			{
				return reader.ReadToEnd();
			}
		}
	}

	public static void SendToLocalQueue(SmtpClient client, SmtpServer server, SmtpMail mail, string instance)
	{
		zpjohfki channel = new zpjohfki();
		channel.zeesfhyx();
		channel.zeesfhzc();
		if (!string.IsNullOrEmpty(instance))
		{
			channel.zeesfhyz(instance);
		}
		// Both queue methods send their data and then an empty block of the second kind, in this
		// order.
		channel.zeesfhze(zpjohfki.zxlawjrw.zqkpmsyx, BuildQueueData(client, server, mail));
		channel.zeesfhzc();
		channel.zeesfhze(zpjohfki.zxlawjrw.zqkpmszb, new byte[0]);
		channel.zeesfhyy();
	}

	public static void SendMessageIdToQueue(string messageId, string instance)
	{
		zpjohfki channel = new zpjohfki();
		channel.zeesfhyx();
		channel.zeesfhzc();
		if (!string.IsNullOrEmpty(instance))
		{
			channel.zeesfhyz(instance);
		}
		// Angle brackets are trimmed and then added again, so "<abc@x>" and "abc@x" both give
		// "Message-ID: <abc@x>".
		string header = string.Format("Message-ID: <{0}>\r\n", messageId.Trim("<>".ToCharArray()));
		channel.zeesfhze(zpjohfki.zxlawjrw.zqkpmszc, Encoding.UTF8.GetBytes(header));
		channel.zeesfhzc();
		channel.zeesfhze(zpjohfki.zxlawjrw.zqkpmszb, new byte[0]);
		channel.zeesfhyy();
	}

	private static string BuildDkimHeader(ref SmtpMail mail)
	{
		// Returning an empty string lets BuildQueueData append the result without checking it.
		if (mail.DkimSignerConfig == null)
		{
			return "";
		}
		string json = mail.DkimSignerConfig.ToJson();
		// Base64 without line breaks keeps the whole JSON on one header line.
		string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json), Base64FormattingOptions.None);
		return string.Format("X-Dkim-Json: {0}\r\n", encoded);
	}

	private static string BuildClientHeaders(ref SmtpClient client, ref SmtpMail mail)
	{
		StringBuilder headers = new StringBuilder();
		// Only the address is written; the port of the bind end point is dropped.
		if (client.BindEndPoint != null)
		{
			System.Net.IPEndPoint ipep = client.BindEndPoint as System.Net.IPEndPoint;
			headers.Append(string.Format("X-Bind-IP: {0}\r\n", ipep.Address.ToString()));
		}

		if (client.BindEndPoint6 != null)
		{
			System.Net.IPEndPoint ipep = client.BindEndPoint6 as System.Net.IPEndPoint;
			headers.Append(string.Format("X-Bind-IP6: {0}\r\n", ipep.Address.ToString()));
		}

		// The policy is written as its integer value, and only when it differs from Both.
		if (client.IPv6Policy != Ipv6Policy.Both)
		{
			headers.Append(string.Format("X-IPv6Policy: {0}\r\n", (int)client.IPv6Policy));
		}

		if (client.LogFileName.Length > 0)
		{
			headers.Append(string.Format("X-Queue-Log: {0}\r\n", client.LogFileName));
		}

		headers.Append(string.Format("X-SaveCopy: {0}\r\n", (client.SaveCopy ? "true" : "false")));
		headers.Append(string.Format("X-Charset: {0}\r\n", mail.Charset));
		headers.Append(string.Format("X-DeliveryNotification: {0}\r\n", (int)mail.DeliveryNotification));
		// The flag is written as 1 or 0.
		headers.Append(string.Format("X-IgnoreDSNError: {0}\r\n", (int)((!mail.IgnoreDeliveryNotificationError) ? 0 : 1)));
		// A value already set in the mail's headers wins. Otherwise the return path is used, or
		// From when the return path address is empty.
		if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey("X-Sender").Trim()))
		{
			headers.Append(string.Format("X-Sender: {0}\r\n", (mail.ReturnPath.Address.Length == 0) ? mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset) : mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
		}

		if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey("X-Rcpt-To").Trim()))
		{
			headers.Append(string.Format("X-Rcpt-To: {0}\r\n", mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
		}

		return headers.ToString();
	}

	private static string BuildDkFileHeader(ref SmtpMail mail)
	{
		// A non-empty X-DK-File header is taken out of the mail and returned as a header line;
		// BuildQueueData puts it back afterwards.
		string value = mail.Headers.GetValueOfKey("X-DK-File").Trim();
		if (!string.IsNullOrEmpty(value))
		{
			mail.Headers.RemoveKey("X-DK-File");
			value = string.Format("X-DK-File: {0}\r\n", value);
		}

		return value;
	}

	private static void ApplyHeader(ref SmtpMail mail, string header)
	{
		// An empty header means there is nothing to restore, so the mail is left untouched.
		if (string.IsNullOrEmpty(header))
		{
			return;
		}

		mail.Headers.ReplaceHeader(header);
	}

	private static string BuildServerHeader(ref SmtpServer server)
	{
		StringBuilder header = new StringBuilder();
		header.Append("X-Delivery-Server:;");
		// The host is written only when it is not blank. Every other field is always written, each
		// on a folded continuation line.
		if (server.Server.Trim().Length > 0)
		{
			header.Append(string.Format("host=\"{0}\";\r\n\t", server.Server.Trim()));
		}

		header.Append(string.Format("port=\"{0}\";\r\n\t", server.Port));
		header.Append(string.Format("user=\"{0}\";\r\n\t", server.User));
		header.Append(string.Format("password=\"{0}\";\r\n\t", server.Password));
		header.Append(string.Format("mailfrom=\"{0}\";\r\n\t", server.MailFrom));
		header.Append(string.Format("helodomain=\"{0}\";\r\n\t", server.HeloDomain));
		header.Append(string.Format("ehlo=\"{0}\";\r\n\t", (int)(server.EHLO ? 1 : 0)));
		header.Append(string.Format("connectType=\"{0}\";\r\n\t", (int)server.ConnectType));
		header.Append(string.Format("authType=\"{0}\";\r\n\t", (int)server.AuthType));
		header.Append(string.Format("socksProxyServer=\"{0}\";\r\n\t", server.SocksProxyServer));
		header.Append(string.Format("socksProxyPort=\"{0}\";\r\n\t", server.SocksProxyPort));
		header.Append(string.Format("socksProxyUser=\"{0}\";\r\n\t", server.SocksProxyUser));
		header.Append(string.Format("socksProxyPassword=\"{0}\";\r\n\t", server.SocksProxyPassword));
		header.Append(string.Format("proxyProtocol=\"{0}\";\r\n\t", (int)server.ProxyProtocol));
		header.Append(string.Format("protocol=\"{0}\";\r\n\t", (int)server.Protocol));
		header.Append(string.Format("alias=\"{0}\";\r\n\t", server.Alias));
		header.Append(string.Format("drafts=\"{0}\";\r\n", server.Drafts));
		return header.ToString();
	}

	private static byte[] BuildQueueData(SmtpClient client, SmtpServer server, SmtpMail mail)
	{
		zpjohfiu builder = new zpjohfiu();
		if (server != null)
		{
			// The server settings are validated before they are written into the payload.
			server.Validate();
			builder.zfbqwmer(BuildServerHeader(ref server));
		}

		string dkFileHeader = BuildDkFileHeader(ref mail);
		builder.zfbqwmer(dkFileHeader);
		string dkimHeader = BuildDkimHeader(ref mail);
		builder.zfbqwmer(dkimHeader);
		// The DKIM configuration is saved and cleared so that the client headers and
		// EncodedContent are produced without it; it travels in the payload as X-Dkim-Json
		// instead.
		DkimConfig dkimConfig = mail.DkimSignerConfig;
		try
		{
			mail.DkimSignerConfig = null;
			builder.zfbqwmer(BuildClientHeaders(ref client, ref mail));
			builder.zfbqwmet(mail.EncodedContent);
		}
		finally
		{
			// The finally block restores the X-DK-File header and the DKIM configuration even if
			// encoding throws, so the caller gets its mail back with both in place.
			ApplyHeader(ref mail, dkFileHeader);
			mail.DkimSignerConfig = dkimConfig;
		}
		return builder.zfbqwmev().zifvxlbt;
	}
}
