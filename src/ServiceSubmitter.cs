/*
 * Packs an SMTP client, server and message into one byte payload, then hands it either to an HTTP
 * web service or to a new zdblabak channel. BuildPayload does the packing. It validates the server
 * and writes the server parameters. It then takes the mailer header off the message and writes the
 * DKIM settings, the client parameters and the encoded content. Finally it puts the header and the
 * DKIM config back on the message. PostToWebService wraps the payload in a UTF-8 request, posts it
 * through HttpPost and reads a status code from the XML reply. SendToService and SendBoundaryEnd
 * write frames to the channel in a fixed open, write, close order instead.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EASendMail;

internal class ServiceSubmitter
{
	public static void PostToWebService(SmtpClient client, SmtpServer server, SmtpMail mail, string extraField, string serviceUrl, string user, string password)
	{
		// The payload is built before any network work, so a server that fails Validate throws
		// here without sending a request.
		byte[] buf = ServiceSubmitter.BuildPayload(client, server, mail);
		StringBuilder sb = new StringBuilder();
		sb.Append(dblabat.zxaaqwex(17737));
		sb.Append(string.Format(dblabat.zxaaqwex(17881)));

		// Null and empty values both leave this field out of the request body.
		if (!string.IsNullOrEmpty(extraField))
		{
			sb.Append(string.Format(dblabat.zxaaqwex(18073), extraField));
		}

		sb.Append(dblabat.zxaaqwex(18139));
		sb.Append(zdblaazr.zatuvhkp(buf, 0, buf.Length, true, 76));
		sb.Append(dblabat.zxaaqwex(17958));
		sb.Append(string.Format(dblabat.zxaaqwex(17970)));

		// buf is reused for the UTF-8 request body, so the raw payload is no longer referenced
		// after this line.
		buf = Encoding.UTF8.GetBytes(sb.ToString());
		string response = ServiceSubmitter.HttpPost(serviceUrl, user, password, buf);

		XmlDocument document = new XmlDocument();
		// With a null XmlResolver, LoadXml does not fetch external resources that the reply refers
		// to.
		document.XmlResolver = null;
		document.LoadXml(response);
		XmlNode root = document.DocumentElement;

		XmlNode node = root.SelectSingleNode(dblabat.zxaaqwex(17938));
		// A reply that lacks the status node is treated as a failure, not as a success.
		if (node == null)
		{
			throw new Exception(dblabat.zxaaqwex(18029));
		}

		string code = node.InnerText.Trim(dblabat.zxaaqwex(17992).ToCharArray());
		string successCode = dblabat.zxaaqwex(17997);
		// The comparison ignores case and checks only successCode.Length characters, so a trimmed
		// code that begins with the success text and has more characters after it still counts as
		// success.
		if (string.Compare(code, 0, successCode, 0, successCode.Length, true) == 0)
		{
			return;
		}

		node = root.SelectSingleNode(dblabat.zxaaqwex(18005));
		// The default message is used when the reply has no message node; the code read above is
		// still passed to the exception.
		string message = dblabat.zxaaqwex(18355);
		if (node != null)
		{
			message = node.InnerText;
		}
		throw new SmtpServerException(code, message);
	}

	/// <summary>
	/// Accepts a server certificate only when the SSL policy reports no errors at all.
	/// </summary>
	private static readonly RemoteCertificateValidationCallback certificateCallback = new RemoteCertificateValidationCallback(delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
	{
		return sslPolicyErrors == SslPolicyErrors.None;
	});

	private static void ConfigureSecurity()
	{
		// ServicePointManager settings apply to every request in the process, not only to this
		// one.
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
		// The callback is combined with any one already registered, and it rejects any certificate
		// with policy errors. Only one copy is kept registered, although this runs on each
		// request.
		ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, ServiceSubmitter.certificateCallback), ServiceSubmitter.certificateCallback);
	}

	private static string HttpPost(string url, string user, string password, byte[] data)
	{
		ServiceSubmitter.ConfigureSecurity();
		HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;

		// Credentials are attached only when both the user name and the password are non-empty.
		if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
		{
			string domain = "";
			// The user is split at the first separator: the text before it becomes the domain and
			// the text after it becomes the user name.
			int pos = user.IndexOf(dblabat.zxaaqwex(18304));
			if (pos != -1)
			{
				domain = user.Substring(0, pos);
				user = user.Substring(pos + 1);
			}

			httpWebRequest.Credentials = (domain.Length == 0)
				? new NetworkCredential(user, password)
				: new NetworkCredential(user, password, domain);
		}

		httpWebRequest.Method = dblabat.zxaaqwex(18311);
		httpWebRequest.ContentType = dblabat.zxaaqwex(18331);
		// ContentLength must match the bytes written below, which are exactly data.Length.
		httpWebRequest.ContentLength = (long)data.Length;

		using (Stream requestStream = httpWebRequest.GetRequestStream())
		{
			requestStream.Write(data, 0, data.Length);
		}

		string result;
		// GetResponse throws a WebException on an HTTP error status, so only successful responses
		// reach the XML parsing.
		using (Stream responseStream = (httpWebRequest.GetResponse() as HttpWebResponse).GetResponseStream())
		{
			using (StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8))
			{
				result = streamReader.ReadToEnd();
			}
		}

		return result;
	}

	public static void SendToService(SmtpClient client, SmtpServer server, SmtpMail mail, string instanceName)
	{
		// Each call uses a new channel and runs zasdimwz, zasdimxe, an optional zasdimxb, a
		// payload frame, zasdimxe, an empty frame and zasdimxa, in that order.
		zdblabak channel = new zdblabak();
		channel.zasdimwz();
		channel.zasdimxe();

		if (!string.IsNullOrEmpty(instanceName))
		{
			channel.zasdimxb(instanceName);
		}

		channel.zasdimxg(zdblabak.zpnxpfjo.zoxyiqaq, ServiceSubmitter.BuildPayload(client, server, mail));
		channel.zasdimxe();
		channel.zasdimxg(zdblabak.zpnxpfjo.zoxyiqau, new byte[0]);
		channel.zasdimxa();
	}

	public static void SendBoundaryEnd(string boundary, string instanceName)
	{
		zdblabak channel = new zdblabak();
		channel.zasdimwz();
		channel.zasdimxe();

		if (!string.IsNullOrEmpty(instanceName))
		{
			channel.zasdimxb(instanceName);
		}

		// boundary must not be null; characters are trimmed from its ends before it goes into the
		// template.
		string text = string.Format(dblabat.zxaaqwex(18261), boundary.Trim(dblabat.zxaaqwex(19554).ToCharArray()));

		channel.zasdimxg(zdblabak.zpnxpfjo.zoxyiqav, Encoding.UTF8.GetBytes(text));
		channel.zasdimxe();
		channel.zasdimxg(zdblabak.zpnxpfjo.zoxyiqau, new byte[0]);
		channel.zasdimxa();
	}

	/// <summary>
	/// Returns an empty string without a DKIM config; otherwise the config's JSON is encoded as
	/// UTF-8, converted to base64 without line breaks and placed into the template.
	/// </summary>
	private static string BuildDkimParameter(ref SmtpMail mail)
	{
		if (mail.DkimSignerConfig == null)
		{
			return "";
		}
		string s = mail.DkimSignerConfig.ToJson();
		string s2 = Convert.ToBase64String(Encoding.UTF8.GetBytes(s), Base64FormattingOptions.None);
		return string.Format(dblabat.zxaaqwex(19526), s2);
	}

	private static string BuildClientParameters(ref SmtpClient client, ref SmtpMail mail)
	{
		StringBuilder stringBuilder = new StringBuilder();

		if (client.BindEndPoint != null)
		{
			IPEndPoint iPEndPoint = client.BindEndPoint as IPEndPoint;
			stringBuilder.Append(string.Format(dblabat.zxaaqwex(19882), iPEndPoint.Address.ToString()));
		}

		if (client.BindEndPoint6 != null)
		{
			IPEndPoint iPEndPoint2 = client.BindEndPoint6 as IPEndPoint;
			stringBuilder.Append(string.Format(dblabat.zxaaqwex(19840), iPEndPoint2.Address.ToString()));
		}

		// The policy is written as its integer value, and only when it is non-zero.
		if (client.IPv6Policy != 0)
		{
			stringBuilder.Append(string.Format(dblabat.zxaaqwex(19858), (int)client.IPv6Policy));
		}

		// LogFileName must not be null, because its Length is read directly.
		if (client.LogFileName.Length > 0)
		{
			stringBuilder.Append(string.Format(dblabat.zxaaqwex(19942), client.LogFileName));
		}

		string str = client.SaveCopy ? dblabat.zxaaqwex(19921) : dblabat.zxaaqwex(19915);
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(19961), str));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(19926), mail.Charset));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(19751), (int)mail.DeliveryNotification));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(19717), mail.IgnoreDeliveryNotificationError ? 1 : 0));

		// A sender parameter is added only when this header is missing or blank. A non-empty
		// ReturnPath address takes precedence over From.
		if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(dblabat.zxaaqwex(19741)).Trim()))
		{
			string sender = (mail.ReturnPath.Address.Length != 0)
				? mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset)
				: mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset);
			stringBuilder.Append(string.Format(dblabat.zxaaqwex(19776), sender));
		}

		// Recipients are written only when their header is missing or blank.
		if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(dblabat.zxaaqwex(19792)).Trim()))
		{
			stringBuilder.Append(string.Format(dblabat.zxaaqwex(20143), mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Takes the header off the message and returns it formatted, or an empty string if it is
	/// blank. The caller must pass the result to RestoreMailer to put it back.
	/// </summary>
	private static string ExtractMailer(ref SmtpMail mail)
	{
		string text = mail.Headers.GetValueOfKey(dblabat.zxaaqwex(20042)).Trim();

		if (!string.IsNullOrEmpty(text))
		{
			mail.Headers.RemoveKey(dblabat.zxaaqwex(20042));
			text = string.Format(dblabat.zxaaqwex(20391), text);
		}

		return text;
	}

	private static void RestoreMailer(ref SmtpMail mail, string header)
	{
		if (string.IsNullOrEmpty(header))
		{
			return;
		}

		mail.Headers.ReplaceHeader(header);
	}

	/// <summary>
	/// Only the server name is skipped when blank after trimming; every other field, including both
	/// passwords, is always written.
	/// </summary>
	private static string BuildServerParameters(ref SmtpServer server)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(dblabat.zxaaqwex(20449));

		if (server.Server.Trim().Length > 0)
		{
			stringBuilder.Append(string.Format(dblabat.zxaaqwex(20231), server.Server.Trim()));
		}

		stringBuilder.Append(string.Format(dblabat.zxaaqwex(20351), server.Port));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(20311), server.User));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18598), server.Password));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18574), server.MailFrom));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18617), server.HeloDomain));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18657), server.EHLO ? 1 : 0));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18624), (int)server.ConnectType));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18527), (int)server.AuthType));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18920), server.SocksProxyServer));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18463), server.SocksProxyPort));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18866), server.SocksProxyUser));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18827), server.SocksProxyPassword));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18885), (int)server.ProxyProtocol));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18909), (int)server.Protocol));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18440), server.Alias));
		stringBuilder.Append(string.Format(dblabat.zxaaqwex(18672), server.Drafts));

		return stringBuilder.ToString();
	}

	/// <summary>
	/// The write order is server parameters (only when a server is given), mailer header, DKIM
	/// parameter, client parameters and encoded content; empty strings still take their place in
	/// the sequence.
	/// </summary>
	private static byte[] BuildPayload(SmtpClient client, SmtpServer server, SmtpMail mail)
	{
		zdblaayv writer = new zdblaayv();
		if (server != null)
		{
			server.Validate();
			writer.zsnhnnjc(ServiceSubmitter.BuildServerParameters(ref server));
		}
		string value = ServiceSubmitter.ExtractMailer(ref mail);

		writer.zsnhnnjc(value);
		string dkim = ServiceSubmitter.BuildDkimParameter(ref mail);
		writer.zsnhnnjc(dkim);

		// The DKIM config has already been written, so it is cleared while the client parameters
		// and EncodedContent are produced. The finally block restores it even if those calls
		// throw.
		DkimConfig dkimConfig = mail.DkimSignerConfig;
		try
		{
			mail.DkimSignerConfig = null;

			writer.zsnhnnjc(ServiceSubmitter.BuildClientParameters(ref client, ref mail));
			writer.zsnhnnje(mail.EncodedContent);
		}
		finally
		{
			ServiceSubmitter.RestoreMailer(ref mail, value);
			mail.DkimSignerConfig = dkimConfig;
		}

		// Returns the bytes that the writer collected.
		return writer.zsnhnnjg().zxsbtjum;
	}
}
