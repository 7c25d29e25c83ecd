/*
 * Packages an SmtpMail, its SMTP server settings and client options into one queued message body,
 * then hands that body to an HTTP endpoint or to a zdtyiwcf client. BuildQueueContent does the
 * packaging for both routes. It writes header blocks from the server, the DKIM config and the
 * client, then the mail's encoded content. While it does so it removes the X-DK-File header and
 * DKIM config from the mail, and a finally block puts both back. SendToWebQueue wraps the content
 * in XML, posts it with optional domain credentials and throws unless the XML reply reports
 * NoError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;

using EASendMail;

internal class MailQueueSubmitter
{
	/// <summary>
	/// The request is UTF-8 XML: an optional Instance element, then PostData holding the whole
	/// queue content after zdtyiwbn.zpnufgpa has processed it.
	/// </summary>
	public static void SendToWebQueue(SmtpClient smtp, SmtpServer server, SmtpMail mail, string instance, string url, string user, string password)
	{
		StringBuilder b = new StringBuilder();
		
		b.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
		
		b.Append(string.Format("<EARequestBody><QueueRequest>"));
		if (!string.IsNullOrEmpty(instance))
		{
			b.Append(string.Format("<Instance>{0}</Instance>", instance));
		}
		b.Append("<PostData>");
		
		byte[] byBody = BuildQueueContent(smtp, server, mail);
		
		b.Append(zdtyiwbn.zpnufgpa(byBody, 0, byBody.Length, true, 76));
		
		
		b.Append("</PostData>");
		b.Append(string.Format("</QueueRequest></EARequestBody>"));

		byBody = Encoding.UTF8.GetBytes(b.ToString());

		string strRet = PostRequest(url, user, password, byBody);			
		
		XmlDocument doc = new XmlDocument();
		// With XmlResolver set to null, LoadXml does not fetch external DTDs or entities
		// referenced by the reply.
		doc.XmlResolver = null;
		doc.LoadXml(strRet);
		
		XmlNode root = doc.DocumentElement;
		
		XmlNode nodeResponseCode = root.SelectSingleNode("QueueResponse/ResponseCode");

		// A reply with no QueueResponse/ResponseCode under its root becomes a plain Exception, not
		// a SmtpServerException.
		if ( nodeResponseCode == null)
		{
			throw new Exception("500 server internal error!");
		}

		string strResponseCode = nodeResponseCode.InnerText.Trim("\r\n \t".ToCharArray());
		// The match ignores case and checks at most the first seven characters, so "noerror" and
		// "NoError: queued" both return normally, while "No" does not.
		if (String.Compare(strResponseCode, 0, "NoError", 0, "NoError".Length, true) == 0) return;

		XmlNode nodeResponseMessage = root.SelectSingleNode("QueueResponse/ResponseMessage");
		// Any other code is thrown as a SmtpServerException with the ResponseMessage text, or
		// "Server Error" when that node is missing.
		string strResponseMessage = "Server Error";
		if (nodeResponseMessage != null)
		{
			strResponseMessage = nodeResponseMessage.InnerText;
		}
		throw new SmtpServerException(strResponseCode, strResponseMessage);	
	}

	static void ConfigureSecurityProtocol()
	{
	   // This sets the process-wide ServicePointManager value on every post, so it also applies to
	   // other web requests in the same application domain.
	   ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls|SecurityProtocolType.Tls11|SecurityProtocolType.Tls12;
	}

	static string PostRequest(string url, string user, string password, byte[] body)
	{	
		ConfigureSecurityProtocol();
		
		HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
		
		// Credentials are attached only when both user and password are non-empty. A user such as
		// "DOM\svc" is split at the first backslash into domain "DOM" and user "svc". Without a
		// backslash, no domain is passed.
		if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
		{
			string strDomain = "";
			int idx = user.IndexOf("\\");
			if (idx != -1) 
			{
				strDomain = user.Substring(0, idx);
				user = user.Substring(idx + 1);
			}
			
			request.Credentials = (strDomain.Length > 0) ? 
				new System.Net.NetworkCredential(user, password, strDomain) :
				new System.Net.NetworkCredential(user, password);
		}
		
		request.Method = "POST";
		
		request.ContentLength = body.Length;
		request.ContentType = "text/xml";
		using (Stream streamBody = request.GetRequestStream())
		{
			streamBody.Write(body, 0, body.Length);
		}
		
		// GetResponse throws WebException for error HTTP statuses, so only a successful reply
		// reaches the XML parsing. The reply is always read as UTF-8.
		using (Stream stream = (request.GetResponse() as HttpWebResponse).GetResponseStream())
		{
			using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
			{
				return sr.ReadToEnd();
			}
		}
	}

	public static void SendToLocalQueue(SmtpClient smtp, SmtpServer server, SmtpMail mail, string instance)
	{
		// The client calls run in a fixed order: zcuryrji, zcuryrjn, then zcuryrjk only when an
		// instance is given, zcuryrjp with the content, zcuryrjn again, zcuryrjp with an empty
		// array and finally zcuryrjj. SendMessageId uses the same order.
		zdtyiwcf client = new zdtyiwcf();
		
		client.zcuryrji();
		
		client.zcuryrjn();

		if (!string.IsNullOrEmpty(instance))
		{
			client.zcuryrjk(instance);
		}
		
		byte[] byteContent = BuildQueueContent(smtp, server, mail);
		
		client.zcuryrjp(zdtyiwcf.zyoaplgu.zvrlcbtl, byteContent);
		
		client.zcuryrjn();
		
		client.zcuryrjp(zdtyiwcf.zyoaplgu.zvrlcbtp, new byte[0]);
		
		client.zcuryrjj();
	}

	public static void SendMessageId(string messageId, string instance)
	{
		zdtyiwcf client = new zdtyiwcf();
		
		client.zcuryrji();
		
		client.zcuryrjn();

		if (!string.IsNullOrEmpty(instance))
		{
			client.zcuryrjk(instance);
		}
		
		// Angle brackets are trimmed from both ends before wrapping, so "<id@host>" and "id@host"
		// both produce "Message-ID: <id@host>" followed by CRLF.
		string strMessageID = string.Format("Message-ID: <{0}>\r\n", messageId.Trim("<>".ToCharArray()));
		client.zcuryrjp(zdtyiwcf.zyoaplgu.zvrlcbtq, Encoding.UTF8.GetBytes(strMessageID));
		
		client.zcuryrjn();
		
		client.zcuryrjp(zdtyiwcf.zyoaplgu.zvrlcbtp, new byte[0]);
		
		client.zcuryrjj();
	}

	static string BuildDkimHeader(ref SmtpMail mail)
	{
		// With no config this returns an empty string, and BuildQueueContent passes that on
		// unchanged. Otherwise the JSON is carried in base64 on a single header line.
		if (mail.DkimSignerConfig == null) return "";
		
		string strJson = mail.DkimSignerConfig.ToJson();
		
		string strBase64Json = Convert.ToBase64String(Encoding.UTF8.GetBytes(strJson));
		
		return string.Format("X-Dkim-Json: {0}\r\n", strBase64Json);
	}
	
    /// <summary>
    /// Bind addresses are written only when set. The IPv6 policy is written as its integer value,
    /// and only when it differs from UseDualModePolicy.
    /// </summary>
    static string BuildClientHeaders(ref SmtpClient smtp, ref SmtpMail mail)
	{
		StringBuilder builder = new StringBuilder();
		if (smtp.BindEndPoint != null)
		{
			IPEndPoint ipep = smtp.BindEndPoint as IPEndPoint;
            builder.Append(string.Format("X-Bind-IP: {0}\r\n", ipep.Address.ToString()));
		}

		if (smtp.BindEndPoint6 != null)
		{
			IPEndPoint ipep6 = smtp.BindEndPoint6 as IPEndPoint;
            builder.Append(string.Format("X-Bind-IP6: {0}\r\n", ipep6.Address.ToString()));
		}

		if (smtp.IPv6Policy != IPv6Policy.UseDualModePolicy)
		{
			builder.Append(string.Format("X-IPv6Policy: {0}\r\n", (int)smtp.IPv6Policy));
		}

		if (smtp.LogFileName.Length > 0)
		{
			builder.Append(string.Format("X-Queue-Log: {0}\r\n", smtp.LogFileName));
		}

		builder.Append(string.Format("X-SaveCopy: {0}\r\n", smtp.SaveCopy ? "true" : "false"));
		builder.Append(string.Format("X-Charset: {0}\r\n", mail.Charset));
		builder.Append(string.Format("X-DeliveryNotification: {0}\r\n", (int)mail.DeliveryNotification));
		builder.Append(string.Format("X-IgnoreDSNError: {0}\r\n", mail.IgnoreDeliveryNotificationError ? 1: 0));

		// X-Sender and X-Rcpt-To are added only when the mail's own headers lack a non-blank
		// value. X-Sender uses ReturnPath when its address is non-empty and falls back to From
		// otherwise.
		if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey("X-Sender").Trim()))
		{
			builder.Append(string.Format("X-Sender: {0}\r\n", mail.ReturnPath.Address.Length == 0 ?
			mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset) : mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
		}

		if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey("X-Rcpt-To").Trim()))
		{
			builder.Append(string.Format("X-Rcpt-To: {0}\r\n", mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
		}
		
		return builder.ToString();
	}
	
	static String ExtractDeleteFileHeader(ref SmtpMail mail)
	{
		// When X-DK-File is present it is removed from the mail and returned as a full
		// CRLF-terminated header line. When it is absent, the trimmed empty value is returned, and
		// RestoreDeleteFileHeader then does nothing.
		string strDeleteFile = mail.Headers.GetValueOfKey("X-DK-File").Trim();
		if (!string.IsNullOrEmpty(strDeleteFile))
		{
			mail.Headers.RemoveKey("X-DK-File");
			strDeleteFile = string.Format("X-DK-File: {0}\r\n", strDeleteFile);
		}
		
		return strDeleteFile;
	}
	static void RestoreDeleteFileHeader(ref SmtpMail mail, String header)
	{
		if (string.IsNullOrEmpty(header)) return;
		mail.Headers.ReplaceHeader(header);
	}

	static string BuildServerHeader(ref SmtpServer server)
	{
		StringBuilder builder = new StringBuilder();
		// Each parameter ends with ";" plus CRLF and a tab, so the following lines fold into this
		// one X-Delivery-Server header. Only drafts ends with a bare CRLF. host is left out when
		// blank, enums are written as integers and ehlo as 1 or 0.
		builder.Append("X-Delivery-Server:;");

		if (server.Server.Trim().Length > 0)
		{
			builder.Append(string.Format("host=\"{0}\";\r\n\t", server.Server.Trim()));
		}
		builder.Append(string.Format("port=\"{0}\";\r\n\t", server.Port));

		builder.Append(string.Format("user=\"{0}\";\r\n\t", server.User));


		builder.Append(string.Format("password=\"{0}\";\r\n\t", server.Password));

		builder.Append(string.Format("mailfrom=\"{0}\";\r\n\t", server.MailFrom));

		builder.Append(string.Format("helodomain=\"{0}\";\r\n\t", server.HeloDomain));
		builder.Append(string.Format("ehlo=\"{0}\";\r\n\t", server.EHLO ? 1 : 0));

		builder.Append(string.Format("connectType=\"{0}\";\r\n\t", (int)server.ConnectType));
		builder.Append(string.Format("authType=\"{0}\";\r\n\t", (int)server.AuthType));
		builder.Append(string.Format("socksProxyServer=\"{0}\";\r\n\t", server.SocksProxyServer));
		builder.Append(string.Format("socksProxyPort=\"{0}\";\r\n\t", server.SocksProxyPort));
		builder.Append(string.Format("socksProxyUser=\"{0}\";\r\n\t", server.SocksProxyUser));
		builder.Append(string.Format("socksProxyPassword=\"{0}\";\r\n\t", server.SocksProxyPassword));
		builder.Append(string.Format("proxyProtocol=\"{0}\";\r\n\t", (int)server.ProxyProtocol));

		builder.Append(string.Format("protocol=\"{0}\";\r\n\t", (int)server.Protocol));

		builder.Append(string.Format("alias=\"{0}\";\r\n\t", server.Alias));

		builder.Append(string.Format("drafts=\"{0}\";\r\n", server.Drafts));
		return builder.ToString();
	}	

	/// <summary>
	/// The blocks are appended in order: server header, X-DK-File, X-Dkim-Json, client headers and
	/// then the encoded mail content. Validate runs first, so bad server settings stop the build
	/// before anything is added.
	/// </summary>
	static byte[] BuildQueueContent(SmtpClient smtp, SmtpServer server, SmtpMail mail)
	{
		if (server != null)
		{
			server.Validate();
		}
		
		zdtyiwar msg = new zdtyiwar();
		if (server != null)
		{
			msg.zbjnvkfo(BuildServerHeader(ref server)); //server
		}
		
		string strDeleteFile = ExtractDeleteFileHeader(ref mail);
		msg.zbjnvkfo(strDeleteFile);
		String strDkj = BuildDkimHeader(ref mail);
		msg.zbjnvkfo(strDkj);

		DkimConfig dkimConfig = mail.DkimSignerConfig;
		try
		{
			// The DKIM config is cleared while client headers and EncodedContent are produced, so
			// the content is read with no signer config set. The config itself already travels in
			// X-Dkim-Json.
			mail.DkimSignerConfig = null;

			msg.zbjnvkfo(BuildClientHeaders(ref smtp, ref mail));
			msg.zbjnvkfq(mail.EncodedContent);
		}
		finally
		{
			// Both removals are undone even when encoding throws, so the caller's mail keeps its
			// original header and DKIM config.
			RestoreDeleteFileHeader(ref mail, strDeleteFile);
			mail.DkimSignerConfig = dkimConfig;
		}
		
		// The returned bytes are taken from zbjnvkfs().zsfcdxry once every part has been added.
		return msg.zbjnvkfs().zsfcdxry;
	}
}
