/*
 * Sends a message through an HTTP post service. make_post_data packs the SMTP server settings, the
 * Date header, the DKIM configuration, the client options and the encoded MIME message into one
 * byte block. zgrmfpmf wraps that block in a form-encoded body, posts it with HttpWebRequest and
 * checks the XML reply for a success description. make_post_data changes the mail object while it
 * works, removing its Date header and clearing its DKIM signer config, and puts both back in a
 * finally block. Two other entry points send either the same packed data or a DELETE command
 * through a zkquxusc instance, calling it in a fixed order.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Net;

using EASendMail;

class zkquxusd
{
	/*
	post smtp service:
	use httpwebrequest to post smtp parameters and mail data(mime format) to the post smtp service.
	the post smtp service sends result in xml via httpwebresponse
	*/
	public static void zgrmfpmf(SmtpClient client, SmtpServer server, SmtpMail oMail, string extraParam, string url, string user, string password)
	{
		// The packed block holds the server, header, DKIM and client parameters followed by the
		// encoded message, and is embedded in the form body below as text produced by
		// zkquxurj.zstcajcm.
		byte[] body = make_post_data(client, server, oMail);

		StringBuilder sbbody = new StringBuilder();
		sbbody.Append("action=send&format=eml&");
		sbbody.Append(String.Format(kquxusl.zteftmvp(30848), new object[0]));
		if (!String.IsNullOrEmpty(extraParam))
		{
			sbbody.Append(String.Format(kquxusl.zteftmvp(30894), extraParam));
		}
		sbbody.Append(kquxusl.zteftmvp(30921));
		sbbody.Append(zkquxurj.zstcajcm(body, 0, body.Length, true, 76));
		sbbody.Append(kquxusl.zteftmvp(30973));
		sbbody.Append(String.Format(kquxusl.zteftmvp(32629), new object[0]));

		// post smtp mail
		string oResult;
		XmlNode xmlNode = null;
		XmlNode xmlDescNode = null;

		// The form body is sent as UTF-8 bytes and replaces the packed block that body held until
		// now.
		body = Encoding.UTF8.GetBytes(sbbody.ToString());
		oResult = post_smtp_service(url, user, password, body);

		XmlDocument doc = new XmlDocument();
		doc.LoadXml(oResult);
		xmlNode = doc.DocumentElement;

		// check response
		xmlDescNode = xmlNode.SelectSingleNode("error/desc");
		// A reply without an error/desc element is reported as a malformed service response, which
		// is separate from a delivery failure.
		if (xmlDescNode == null)
		{
			throw new Exception("30:Invalid post smtp service: return format error.");
		}

		// Only CR and LF are trimmed, and the next check ignores case and compares at most seven
		// characters, so "SUCCESS queued" passes while "succ" or " success" with a leading space
		// fails.
		string err = xmlDescNode.InnerText.Trim('\r', '\n');
		if (String.Compare(err, 0, "success", 0, "success".Length, true) == 0) // check success response
		{
			return;
		}

		// On failure the desc text becomes the error code and errdesc, when present, becomes the
		// message; a missing errdesc gives an empty message.
		xmlDescNode = xmlNode.SelectSingleNode("error/errdesc");
		string msg = "";
		if (xmlDescNode != null)
		{
			msg = xmlDescNode.InnerText;
		}

		throw new SmtpServerException(err, msg);
	}
	static void EnableTLS()
	{
		// ServicePointManager.SecurityProtocol applies to the whole process, so this assignment
		// affects every later HttpWebRequest, not only this one.
		ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12
			| System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls;
	}

	static string post_smtp_service(string url, string user, string pwd, byte[] body)
	{
		EnableTLS();
		HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
		// Credentials are attached only when both user and password are non-empty; otherwise the
		// request is sent without any.
		if (!String.IsNullOrEmpty(user))
		{
			if (!String.IsNullOrEmpty(pwd))
			{
				string domain = "";
				// The first backslash splits a domain prefix from the user name, so "CORP\alice"
				// gives domain "CORP" and user "alice".
				int pos = user.IndexOf(@"\");
				if (pos != -1)
				{
					domain = user.Substring(0, pos);
					user = user.Substring(pos + 1);
				}
				request.Credentials =
					(string.IsNullOrEmpty(domain)) ?
					new NetworkCredential(user, pwd) : new NetworkCredential(user, pwd, domain);
			}
		}
		request.Method = "POST";
		request.ContentType = "application/x-www-form-urlencoded";
		// ContentLength has to be set before GetRequestStream opens the request body for writing.
		request.ContentLength = body.Length;

		// write data
		using (Stream stream = request.GetRequestStream())
		{
			stream.Write(body, 0, body.Length);
		}

		// get response stream
		using (Stream stream = (request.GetResponse() as HttpWebResponse).GetResponseStream())
		{
			using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
			{
				string result = sr.ReadToEnd();
				return result;
			}
		}
	}

	public static void zgrmfpmi(SmtpClient client, SmtpServer server, SmtpMail oMail, string mailbox)
	{
		// Calls on sclient follow a fixed order: two setup calls, an optional mailbox call, the
		// data call with the packed mail, another zpohwyfv call, an empty-payload call, then
		// zpohwyfr.
		zkquxusc sclient = new zkquxusc();
		sclient.zpohwyfq();
		sclient.zpohwyfv();
		if (!String.IsNullOrEmpty(mailbox))
		{
			sclient.zpohwyfs(mailbox);
		}
		byte[] mailData = make_post_data(client, server, oMail);
		sclient.zpohwyfx(zkquxusc.zsvymtml.zaxgxmom, mailData);
		sclient.zpohwyfv();
		sclient.zpohwyfx(zkquxusc.zsvymtml.zaxgxmoq, new byte[0]);
		sclient.zpohwyfr();
	}
	public static void zgrmfpmj(String strNamespace, string mailbox)
	{
		zkquxusc sclient = new zkquxusc();
		sclient.zpohwyfq();
		sclient.zpohwyfv();
		if (!String.IsNullOrEmpty(mailbox))
		{
			sclient.zpohwyfs(mailbox);
		}

		String cmdText;
		// Braces are trimmed from both ends of the namespace, so "{ns}" yields "DELETE ns/INBOX";
		// a null strNamespace throws here.
		cmdText = String.Format("DELETE {0}/INBOX", strNamespace.Trim('{', '}'));
		byte[] cmd = Encoding.UTF8.GetBytes(cmdText);
		sclient.zpohwyfx(zkquxusc.zsvymtml.zaxgxmor, cmd);
		sclient.zpohwyfv();
		sclient.zpohwyfx(zkquxusc.zsvymtml.zaxgxmoq, new byte[0]);
		sclient.zpohwyfr();
	}
	static string get_dkim_property(ref SmtpMail oMail)
	{
		// With no signer config, make_post_data receives an empty string and appends nothing for
		// DKIM.
		if (oMail.DkimSignerConfig == null)
		{
			return "";
		}
		String json = oMail.DkimSignerConfig.ToJson();
		// Base64 without line breaks keeps the JSON as a single parameter value.
		String jsonb64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json),
					System.Base64FormattingOptions.None);
		return String.Format("&dkimconfig={0}", jsonb64);
	}
	private static string get_client_config(ref SmtpClient client, ref SmtpMail oMail)
	{
		StringBuilder sb = new StringBuilder();
		if (client.BindEndPoint != null)
		{
			IPEndPoint ep = client.BindEndPoint as IPEndPoint;
			sb.Append(String.Format("&localhost={0}&", ep.Address.ToString()));
		}
		if (client.BindEndPoint6 != null)
		{
			IPEndPoint ep = client.BindEndPoint6 as IPEndPoint;
			sb.Append(String.Format("&localhost6={0}&", ep.Address.ToString()));
		}
		// IPv6Policy is sent as its numeric value, and only when it is non-zero.
		if (client.IPv6Policy != 0)
		{
			sb.Append(String.Format("&IPv6Policy={0}&", (int)client.IPv6Policy));
		}
		if (client.LogFileName.Length > 0)
		{
			sb.Append(String.Format("&LogFileName={0}", client.LogFileName));
		}
		sb.Append(String.Format("&content={0}&", (client.SaveCopy == true) ? "true" : "false"));
		sb.Append(String.Format("&charset={0}&", oMail.Charset));
		sb.Append(String.Format("&deliverynotification={0}&", (int)oMail.DeliveryNotification));
		sb.Append(String.Format("&ignoreerror={0}&", oMail.IgnoreDeliveryNotificationError ? 1 : 0));
		// setfrom is sent only when the message has no Return-Path header; it uses ReturnPath when
		// that address is non-empty and From otherwise.
		if (String.IsNullOrEmpty(oMail.Headers.GetValueOfKey("Return-Path").Trim()))
		{
			sb.Append(String.Format("&setfrom={0}&", (oMail.ReturnPath.Address.Length == 0) ?
			oMail.From.ToEncodedString(oMail.HeaderEncoding, oMail.Charset) : oMail.ReturnPath.ToEncodedString(oMail.HeaderEncoding, oMail.Charset)));
		}
		// setrecipients is sent only when no To header is set, and it carries the full recipient
		// list.
		if (String.IsNullOrEmpty(oMail.Headers.GetValueOfKey("To").Trim()))
		{
			sb.Append(String.Format("&setrecipients={0}&", oMail.Recipients.ToEncodedString(oMail.HeaderEncoding, oMail.Charset)));
		}
		return sb.ToString();
	}

	private static string get_oheader_config(ref SmtpMail oMail)
	{
		// The Date header moves out of the headers into a "&date=" parameter; an empty or missing
		// value returns an empty string and leaves the headers unchanged.
		string header = oMail.Headers.GetValueOfKey("DATE").Trim();
		if (!String.IsNullOrEmpty(header))
		{
			oMail.Headers.RemoveKey("DATE");
			header = String.Format("&date={0}", header);
		}
		return header;
	}

	private static void overide_header_setting(ref SmtpMail oMail, string header)
	{
		if (!String.IsNullOrEmpty(header))
		{
			// Strips the six-character "&date=" prefix to recover the value, so "&date=X" is
			// written back as the header "Date: X".
			oMail.Headers.ReplaceHeader("Date: " + header.Substring("&date=".Length));
		}
	}

	private static string get_server_config(ref SmtpServer server)
	{
		StringBuilder sb = new StringBuilder();
		sb.Append(kquxusl.zteftmvp(27870));
		// The server parameter is left out when blank, but every later field is written even when
		// empty, each one followed by &.
		if (server.Server.Trim().Length > 0)
		{
			sb.Append(String.Format("server={0}&", server.Server.Trim()));
		}
		sb.Append(String.Format("port={0}&", server.Port));
		sb.Append(String.Format("sendusername={0}&", server.User));
		sb.Append(String.Format("sendpassword={0}&", server.Password));
		sb.Append(String.Format("mailfrom={0}&", server.MailFrom));
		sb.Append(String.Format("helodomain={0}&", server.HeloDomain));
		sb.Append(String.Format("ehlo={0}&", (server.EHLO) ? 1 : 0));
		sb.Append(String.Format("connecttype={0}&", (int)server.ConnectType));
		sb.Append(String.Format("smtpauthtype={0}&", (int)server.AuthType));
		sb.Append(String.Format("sockshost={0}&", server.SocksProxyServer));
		sb.Append(String.Format("socksport={0}&", server.SocksProxyPort));
		sb.Append(String.Format("socksuser={0}&", server.SocksProxyUser));
		sb.Append(String.Format("sockspassword={0}&", server.SocksProxyPassword));
		sb.Append(String.Format("smtpproxytype={0}&", (int)server.ProxyProtocol));
		sb.Append(String.Format("protocol={0}&", (int)server.Protocol));
		sb.Append(String.Format("alias={0}&", server.Alias));
		sb.AppendFormat("drafts={0}&", server.Drafts);

		return sb.ToString();
	}

	private static byte[] make_post_data(SmtpClient client, SmtpServer server, SmtpMail oMail)
	{
		zkquxuqn builder = new zkquxuqn();

		// With a null server, no server parameters are added and Validate is not called.
		if (server != null)
		{
			// validate server parameters
			server.Validate();

			// get smtp server parameters
			builder.zjmeuwmx((zkquxuqm)zkquxusd.get_server_config(ref server));
		}

		// get header settings
		string dateHeader = get_oheader_config(ref oMail);
		// Parameters are appended in this order: server, date, DKIM, client, then the message
		// content.
		builder.zjmeuwmx((zkquxuqm)dateHeader);

		// add dkim
		string dkimConfig = get_dkim_property(ref oMail);
		builder.zjmeuwmx((zkquxuqm)dkimConfig);
		DkimConfig tmpConfig = oMail.DkimSignerConfig;
		try
		{
			// Clearing the signer config means EncodedContent is produced with no signer set; the
			// DKIM settings reach the packed data only through the dkimconfig parameter.
			oMail.DkimSignerConfig = null;

			// append client settings
			builder.zjmeuwmx((zkquxuqm)zkquxusd.get_client_config(ref client, ref oMail));

			// append email data
			builder.zjmeuwmz(oMail.EncodedContent);
		}
		finally
		{
			// overwrite header setting
			zkquxusd.overide_header_setting(ref oMail, dateHeader);

			// Restoring in finally returns the caller's mail object to its earlier DKIM and Date
			// state even when encoding throws.
			oMail.DkimSignerConfig = tmpConfig;
		}
		return builder.zjmeuwnb().zanodvih;
	}
}
