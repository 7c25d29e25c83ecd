/*
 * Packs a mail message and its server and client settings into one byte payload, then sends it one
 * of two ways: inside an XML body posted over HTTP, or through a zwcymdto sequence with an
 * optional instance name. BuildMessageData builds the payload for both. It writes server settings,
 * a header taken out of the mail, a Base64 DKIM config, client headers and the encoded content. It
 * changes the mail while doing so and puts it back in a finally block. The HTTP path reads a
 * status from the XML reply and either returns or throws. SendCommand uses the same zwcymdto order
 * of calls to send a trimmed text value.
 */
using System;
using System.Text;

class MailServiceClient
{
	public static void SendByWebService(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail, string instance, string url, string user, string password)
	{
		// The payload is built first, so a failing server.Validate throws before any request text
		// is assembled.
		byte[] array = BuildMessageData(client, server, mail);
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(wcymdtx.zgnkpfjh(46747));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(46772), Array.Empty<object>()));
		if (!string.IsNullOrEmpty(instance))
		{
			stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(46678), instance));
		}
		stringBuilder.Append(wcymdtx.zgnkpfjh(46612));
		// The whole message array, from offset 0 to its length, is turned into text by
		// zwcymdsv.zkjyfirs and placed between the fixed fragments.
		stringBuilder.Append(zwcymdsv.zkjyfirs(array, 0, array.Length, true, 76));
		stringBuilder.Append(wcymdtx.zgnkpfjh(45518));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(45541)));
		// The array variable is reused for the UTF-8 bytes of the full request body that is
		// posted.
		array = Encoding.UTF8.GetBytes(stringBuilder.ToString());
		string text = PostRequest(url, user, password, array);
		System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
		// With no resolver, LoadXml fetches no external resources that the reply refers to.
		xmlDocument.XmlResolver = null;
		xmlDocument.LoadXml(text);
		System.Xml.XmlNode xmlNode = xmlDocument.DocumentElement;
		System.Xml.XmlNode xmlNode2 = xmlNode.SelectSingleNode(wcymdtx.zgnkpfjh(46633));
		// A reply without the status node is treated as a failure and raises a plain Exception.
		if (xmlNode2 == null)
		{
			throw new Exception(wcymdtx.zgnkpfjh(45445));
		}
		string text2 = xmlNode2.InnerText.Trim(wcymdtx.zgnkpfjh(45482).ToCharArray());
		// Only the first characters of the trimmed status are compared, ignoring case, so any
		// status that starts with the literal counts as success.
		if (string.Compare(text2, 0, wcymdtx.zgnkpfjh(45383), 0, wcymdtx.zgnkpfjh(45383).Length, true) == 0)
		{
			return;
		}
		xmlNode2 = xmlNode.SelectSingleNode(wcymdtx.zgnkpfjh(45315));
		// This default detail is used when the reply has no detail node.
		string text4 = wcymdtx.zgnkpfjh(45251);
		if (xmlNode2 != null)
		{
			text4 = xmlNode2.InnerText;
		}
		throw new EASendMail.SmtpServerException(text2, text4);
	}

	private static void ConfigureSecurityProtocol()
	{
		// This sets a process-wide setting that affects every later request in the application,
		// not only this one.
		System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12);
	}

	private static string PostRequest(string url, string user, string password, byte[] data)
	{
		ConfigureSecurityProtocol();
		System.Net.HttpWebRequest httpWebRequest = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
		// Credentials are attached only when both user and password are non-empty; otherwise the
		// request goes without them.
		if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
		{
			string domainName = "";
			// Text before the first separator becomes the domain and text after it the user name;
			// with no separator, the user is kept whole and no domain is passed.
			int num = user.IndexOf(wcymdtx.zgnkpfjh(46036));
			if (num != -1)
			{
				domainName = user.Substring(0, num);
				user = user.Substring(num + 1);
			}
			httpWebRequest.Credentials = ((domainName.Length == 0) ? new System.Net.NetworkCredential(user, password) : new System.Net.NetworkCredential(user, password, domainName));
		}
		httpWebRequest.Method = wcymdtx.zgnkpfjh(45961);
		httpWebRequest.ContentType = wcymdtx.zgnkpfjh(45766);
		// The length is set before the stream is opened, and the stream is closed before
		// GetResponse is called.
		httpWebRequest.ContentLength = data.Length;
		using (System.IO.Stream stream = httpWebRequest.GetRequestStream())
		{
			stream.Write(data, 0, data.Length);
		}
		// An HTTP error status makes GetResponse throw WebException, which reaches the caller
		// unhandled.
		System.Net.WebResponse response = httpWebRequest.GetResponse();
		using (System.IO.Stream stream2 = (response as System.Net.HttpWebResponse).GetResponseStream())
		{
			using (System.IO.StreamReader streamReader = new System.IO.StreamReader(stream2, Encoding.UTF8))
			{
				return streamReader.ReadToEnd();
			}
		}
	}

	public static void SendToQueue(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail, string instance)
	{
		// The order is zxkscclj, zxkscclo, an optional zxksccll, the data under zujrpcwx, zxkscclo
		// again, an empty zujrpcxb record, then zxkscclk; SendCommand follows the same order.
		zwcymdto queue = new zwcymdto();
		queue.zxkscclj();
		queue.zxkscclo();
		if (!string.IsNullOrEmpty(instance))
		{
			queue.zxksccll(instance);
		}
		queue.zxkscclq(zwcymdto.zsdvhwdk.zujrpcwx, BuildMessageData(client, server, mail));
		queue.zxkscclo();
		queue.zxkscclq(zwcymdto.zsdvhwdk.zujrpcxb, new byte[0]);
		queue.zxkscclk();
	}

	public static void SendCommand(string value, string instance)
	{
		zwcymdto queue = new zwcymdto();
		queue.zxkscclj();
		queue.zxkscclo();
		if (!string.IsNullOrEmpty(instance))
		{
			queue.zxksccll(instance);
		}
		// The characters in the literal are trimmed from both ends of value before it is formatted
		// and sent as UTF-8 under zujrpcxc.
		string text = string.Format(wcymdtx.zgnkpfjh(45720), value.Trim(wcymdtx.zgnkpfjh(45579).ToCharArray()));
		queue.zxkscclq(zwcymdto.zsdvhwdk.zujrpcxc, Encoding.UTF8.GetBytes(text));
		queue.zxkscclo();
		queue.zxkscclq(zwcymdto.zsdvhwdk.zujrpcxb, new byte[0]);
		queue.zxkscclk();
	}

	private static string BuildDkimHeader(ref EASendMail.SmtpMail mail)
	{
		if (mail.DkimSignerConfig == null)
		{
			// Without a DKIM config an empty string is returned, and the writer still receives it.
			return "";
		}
		string text = mail.DkimSignerConfig.ToJson();
		// The config JSON is UTF-8 encoded and then Base64 encoded without line breaks.
		string text2 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text), Base64FormattingOptions.None);
		return string.Format(wcymdtx.zgnkpfjh(45593), text2);
	}

	private static string BuildClientHeaders(ref EASendMail.SmtpClient client, ref EASendMail.SmtpMail mail)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		if (client.BindEndPoint != null)
		{
			System.Net.IPEndPoint iPEndPoint = client.BindEndPoint as System.Net.IPEndPoint;
			stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(45631), iPEndPoint.Address.ToString()));
		}
		if (client.BindEndPoint6 != null)
		{
			System.Net.IPEndPoint iPEndPoint2 = client.BindEndPoint6 as System.Net.IPEndPoint;
			stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(47413), iPEndPoint2.Address.ToString()));
		}
		// The policy is written as its integer value, and only when it is non-zero.
		if (client.IPv6Policy != 0)
		{
			stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(47192), (int)client.IPv6Policy));
		}
		if (client.LogFileName.Length > 0)
		{
			stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(47131), client.LogFileName));
		}
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(48093), client.SaveCopy ? wcymdtx.zgnkpfjh(48028) : wcymdtx.zgnkpfjh(48002)));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(48023), mail.Charset));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(47965), (int)mail.DeliveryNotification));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(47999), mail.IgnoreDeliveryNotificationError ? 1 : 0));
		// The return-path entry is added only when the mail lacks that header; it falls back to
		// From when the ReturnPath address is empty.
		if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(wcymdtx.zgnkpfjh(47879)).Trim()))
		{
			stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(47925), (mail.ReturnPath.Address.Length == 0) ? mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset) : mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
		}
		// The recipient list is added only when the mail does not already carry this header.
		if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(wcymdtx.zgnkpfjh(47868)).Trim()))
		{
			stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(44398), mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
		}
		return stringBuilder.ToString();
	}

	private static string ExtractServiceHeader(ref EASendMail.SmtpMail mail)
	{
		// The header is removed from the mail so it does not appear in EncodedContent;
		// RestoreServiceHeader must put it back afterwards.
		string text = mail.Headers.GetValueOfKey(wcymdtx.zgnkpfjh(44990)).Trim();
		if (!string.IsNullOrEmpty(text))
		{
			mail.Headers.RemoveKey(wcymdtx.zgnkpfjh(44990));
			text = string.Format(wcymdtx.zgnkpfjh(44980), text);
		}
		return text;
	}

	private static void RestoreServiceHeader(ref EASendMail.SmtpMail mail, string header)
	{
		if (!string.IsNullOrEmpty(header))
		{
			mail.Headers.ReplaceHeader(header);
		}
	}

	private static string BuildServerHeaders(ref EASendMail.SmtpServer server)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		// The fixed leading fragment and every field after the server name are always written,
		// even when empty; the server name is written only when it is non-blank.
		stringBuilder.Append(wcymdtx.zgnkpfjh(44888));
		if (server.Server.Trim().Length > 0)
		{
			stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(44900), server.Server.Trim()));
		}
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(44917), server.Port));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(44764), server.User));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(44851), server.Password));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(44838), server.MailFrom));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(44806), server.HeloDomain));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(44729), server.EHLO ? 1 : 0));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(55719), (int)server.ConnectType));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(43826), (int)server.AuthType));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(55796), server.SocksProxyServer));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(43762), server.SocksProxyPort));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(43708), server.SocksProxyUser));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(43759), server.SocksProxyPassword));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(43796), (int)server.ProxyProtocol));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(44609), (int)server.Protocol));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(55616), server.Alias));
		stringBuilder.Append(string.Format(wcymdtx.zgnkpfjh(43743), server.Drafts));
		return stringBuilder.ToString();
	}

	private static byte[] BuildMessageData(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail)
	{
		zwcymdrz writer = new zwcymdrz();
		// A null server skips the server section entirely.
		if (server != null)
		{
			server.Validate();
			writer.zxavmrcj(BuildServerHeaders(ref server));
		}
		string serviceHeader = ExtractServiceHeader(ref mail);
		writer.zxavmrcj(serviceHeader);
		string dkimHeader = BuildDkimHeader(ref mail);
		writer.zxavmrcj(dkimHeader);
		// The DKIM config is saved and cleared so that the client headers and encoded content are
		// produced without it, since it was already written as its own header.
		EASendMail.DkimConfig dkimSignerConfig = mail.DkimSignerConfig;
		try
		{
			mail.DkimSignerConfig = null;
			writer.zxavmrcj(BuildClientHeaders(ref client, ref mail));
			writer.zxavmrcl(mail.EncodedContent);
		}
		finally
		{
			// The restore runs even when encoding throws, so the caller's mail keeps its header
			// and DKIM config.
			RestoreServiceHeader(ref mail, serviceHeader);
			mail.DkimSignerConfig = dkimSignerConfig;
		}
		// The bytes that zxavmrcn exposes through zmjxdiqu are the finished payload.
		return writer.zxavmrcn().zmjxdiqu;
	}
}
