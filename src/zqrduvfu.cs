/*
 * Packages a mail message, its SMTP client settings and an optional server description into one
 * byte payload, then hands it on by one of two routes. The first route wraps the payload in an XML
 * QueueRequest, POSTs it over HTTP and turns the XML reply into either a normal return or an
 * SmtpServerException. The second route streams the payload through a zqrduvft client, and a
 * companion method sends only a Message-ID header the same way. BuildPostData is the shared core:
 * it temporarily strips the X-DK-File header and DkimSignerConfig from the mail and always puts
 * both back, even on failure.
 */
using System;
using System.Xml;
using System.Net;
using System.Text;
using System.IO;
internal class zqrduvfu
{
    public static void zpotsffq(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail, string instance, string url, string user, string password)
    {
        StringBuilder requestBody;
        string response;
        XmlNode root;
        XmlNode node;
        byte[] data = BuildPostData(client, server, mail);

        requestBody = new StringBuilder();
        requestBody.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        requestBody.Append(String.Format("<EARequestBody><QueueRequest>"));

        // The instance element is written only when a non-empty instance name is given; otherwise
        // the request carries no Instance element at all.
        if ((string.IsNullOrEmpty(instance) ? 1 : 0) == 0)
            requestBody.Append(String.Format("<Instance>{0}</Instance>", instance));

        requestBody.Append("<PostData>");
        // The raw post data goes through zqrduvfa.zjrsjaym with offset 0, its full length, true
        // and 76, and the result sits between the PostData tags.
        requestBody.Append(zqrduvfa.zjrsjaym(data, 0, data.Length, true, 76));
        requestBody.Append("</PostData>");
        requestBody.Append(String.Format("</QueueRequest></EARequestBody>"));

        data = Encoding.UTF8.GetBytes(requestBody.ToString());
        response = PostXml(url, user, password, data);

        XmlDocument doc = new XmlDocument();
        doc.LoadXml(response);
        root = doc.DocumentElement;

        node = root.SelectSingleNode("QueueResponse/ResponseCode");
        if (node == null)
            throw new Exception("500 server internal error!");

        // CR, LF, space and tab are trimmed first, so a code laid out on its own indented line
        // still matches.
        string strResponseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
        // Only the first seven characters are compared, ignoring case, so "noerror" and
        // "NoError:queued" both count as success and the method returns without reading
        // ResponseMessage.
        if (String.Compare(strResponseCode, 0, "NoError", 0, "NoError".Length, true) == 0)
            return;

        // On failure the server's code and message go into the exception; if ResponseMessage is
        // absent, the text defaults to "Server Error".
        node = root.SelectSingleNode("QueueResponse/ResponseMessage");
        string strResponseText = "Server Error";
        if (node != null)
            strResponseText = node.InnerText;

        throw new EASendMail.SmtpServerException(strResponseCode, strResponseText);
    }

    private static void EnableSecureProtocols()
    {
        // This setting belongs to the whole process, so every later ServicePointManager-based
        // request in the process also uses TLS 1.0, 1.1 or 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
    }

    private static string PostXml(string url, string user, string password, byte[] data)
    {
        int index;

        EnableSecureProtocols();

        HttpWebRequest http = WebRequest.Create(url) as HttpWebRequest;

        // Credentials are attached only when both user and password are non-empty; with either one
        // missing, the request is sent without credentials.
        if ((string.IsNullOrEmpty(user) ? 1 : 0) == 0)
        {
            if ((string.IsNullOrEmpty(password) ? 1 : 0) == 0)
            {
                string strDomain = "";

                // A backslash splits the domain from the account name. For example, "CORP\bob"
                // yields domain "CORP" and user "bob", while "bob" alone gives the two-argument
                // NetworkCredential.
                index = user.IndexOf(@"\");
                if (index != -1)
                {
                    strDomain = user.Substring(0, index);
                    user = user.Substring(index + 1);
                }

                http.Credentials = ((string.IsNullOrEmpty(strDomain) ? 1 : 0) == 0 ? new NetworkCredential(user, password, strDomain) : new NetworkCredential(user, password));
            }
        }

        http.Method = "POST";
        http.ContentType = "text/xml";
        // ContentLength must be set before GetRequestStream is called, and it must equal the
        // number of bytes written next.
        http.ContentLength = data.Length;

        using (Stream stream = http.GetRequestStream())
        {
            stream.Write(data, 0, data.Length);
        }

        // GetResponse throws a WebException for an HTTP error status, so only a successful reply
        // body reaches the XML parsing in zpotsffq.
        using (Stream stream = (http.GetResponse() as HttpWebResponse).GetResponseStream())
        {
            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
            {
                var responseResult = sr.ReadToEnd();
                return responseResult;
            }
        }
    }

    public static void zpotsfft(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail, string instance)
    {
        // The zqrduvft calls run in a fixed order: zokqpbix and zokqpbjc, an optional instance,
        // the post data as zjcqgnvk, then zokqpbjc again, an empty zjcqgnvo and finally zokqpbiy.
        zqrduvft cli = new zqrduvft();

        cli.zokqpbix();
        cli.zokqpbjc();

        if ((string.IsNullOrEmpty(instance) ? 1 : 0) == 0)
            cli.zokqpbiz(instance);

        cli.zokqpbje(zqrduvft.zhuwbsmp.zjcqgnvk, BuildPostData(client, server, mail));
        cli.zokqpbjc();
        cli.zokqpbje(zqrduvft.zhuwbsmp.zjcqgnvo, new byte[] { });
        cli.zokqpbiy();
    }

    public static void zpotsffu(string messageId, string instance)
    {
        zqrduvft cli = new zqrduvft();

        cli.zokqpbix();
        cli.zokqpbjc();

        if ((string.IsNullOrEmpty(instance) ? 1 : 0) == 0)
            cli.zokqpbiz(instance);

        // Angle brackets are trimmed and then added back, so "<abc@host>" and "abc@host" both
        // become "Message-ID: <abc@host>" followed by CRLF.
        string strHeader = String.Format("Message-ID: <{0}>\r\n", messageId.Trim("<>".ToCharArray()));

        cli.zokqpbje(zqrduvft.zhuwbsmp.zjcqgnvp, Encoding.UTF8.GetBytes(strHeader));
        cli.zokqpbjc();
        cli.zokqpbje(zqrduvft.zhuwbsmp.zjcqgnvo, new byte[] { });
        cli.zokqpbiy();
    }


    private static string GetDkimHeader(ref EASendMail.SmtpMail mail)
    {
        if ((mail.DkimSignerConfig == null ? 1 : 0) == 0)
        {
            string strConfig = mail.DkimSignerConfig.ToJson();
            // The JSON is Base64-encoded without line breaks, so the whole DKIM configuration fits
            // on a single header line; if there is no config, the method returns an empty string
            // instead.
            string strConfigBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(strConfig), Base64FormattingOptions.None);

            return String.Format("X-Dkim-Json: {0}\r\n", strConfigBase64);
        }

        return "";
    }

    private static string GetClientHeader(ref EASendMail.SmtpClient client, ref EASendMail.SmtpMail mail)
    {
        StringBuilder sbHeader = new StringBuilder();
        if ((client.BindEndPoint == null ? 1 : 0) == 0)
        {
            System.Net.IPEndPoint ipep = (client.BindEndPoint as System.Net.IPEndPoint);
            sbHeader.Append(String.Format("X-Bind-IP: {0}\r\n", ipep.Address.ToString()));
        }

        if ((client.BindEndPoint6 == null ? 1 : 0) == 0)
        {
            System.Net.IPEndPoint ipep = (client.BindEndPoint6 as System.Net.IPEndPoint);
            sbHeader.Append(String.Format("X-Bind-IP6: {0}\r\n", ipep.Address.ToString()));
        }

        // The IPv6 policy is written only when its numeric value is nonzero.
        if ((int)client.IPv6Policy != 0)
        {
            sbHeader.Append(String.Format("X-IPv6Policy: {0}\r\n", (int)client.IPv6Policy));
        }

        if (client.LogFileName.Length > 0)
            sbHeader.Append(String.Format("X-Queue-Log: {0}\r\n", client.LogFileName));

        sbHeader.Append(String.Format("X-SaveCopy: {0}\r\n", client.SaveCopy == true ? "true" : "false"));

        sbHeader.Append(String.Format("X-Charset: {0}\r\n", mail.Charset));
        sbHeader.Append(String.Format("X-DeliveryNotification: {0}\r\n", (int)mail.DeliveryNotification));
        sbHeader.Append(String.Format("X-IgnoreDSNError: {0}\r\n", mail.IgnoreDeliveryNotificationError == true ? 1 : 0));

        string strSender = mail.Headers.GetValueOfKey("X-Sender").Trim();
        // This branch runs only when the mail has no X-Sender header of its own. It uses
        // ReturnPath when that address is non-empty and falls back to From otherwise.
        if ((!String.IsNullOrEmpty(strSender) ? 0 : 1) != 0)
        {
            sbHeader.Append(String.Format("X-Sender: {0}\r\n",
                (mail.ReturnPath.Address.Length == 0
                ? mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset)
                : mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset))));
        }

        string strRcpt = mail.Headers.GetValueOfKey("X-Rcpt-To").Trim();
        // Likewise, X-Rcpt-To is built from all recipients only when the mail does not already set
        // it.
        if (String.IsNullOrEmpty(strRcpt))
        {
            sbHeader.Append(String.Format("X-Rcpt-To: {0}\r\n", mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        return sbHeader.ToString();
    }

    private static string GetDomainKeyHeader(ref EASendMail.SmtpMail mail)
    {
        string strDomainKeyFile = mail.Headers.GetValueOfKey("X-DK-File").Trim();
        // When X-DK-File is present, it is removed from the mail and returned as a header line,
        // which RestoreHeader later puts back; otherwise the trimmed value comes back unchanged.
        if ((!String.IsNullOrEmpty(strDomainKeyFile) ? 0 : 1) == 0)
        {
            mail.Headers.RemoveKey("X-DK-File");
            return String.Format("X-DK-File: {0}\r\n", strDomainKeyFile);
        }

        return strDomainKeyFile;
    }

    private static void RestoreHeader(ref EASendMail.SmtpMail mail, string header)
    {
        // An empty header string means nothing was removed, so there is nothing to restore.
        if ((String.IsNullOrEmpty(header) ? 0 : 1) == 0)
            return;

        mail.Headers.ReplaceHeader(header);
    }

    private static string GetServerHeader(ref EASendMail.SmtpServer server)
    {
        StringBuilder sb = new StringBuilder();

        // Every parameter line ends with ";\r\n\t" so that the next one is a folded continuation
        // of this single header, and only the last line ends with a bare CRLF. The host line is
        // left out when the server name is blank after trimming.
        sb.Append("X-Delivery-Server:;");

        if (server.Server.Trim().Length > 0)
            sb.Append(String.Format("host=\"{0}\";\r\n\t", server.Server.Trim()));

        sb.Append(String.Format("port=\"{0}\";\r\n\t", server.Port));
        sb.Append(String.Format("user=\"{0}\";\r\n\t", server.User));
        sb.Append(String.Format("password=\"{0}\";\r\n\t", server.Password));
        sb.Append(String.Format("mailfrom=\"{0}\";\r\n\t", server.MailFrom));
        sb.Append(String.Format("helodomain=\"{0}\";\r\n\t", server.HeloDomain));
        // EHLO is written as 1 or 0, and enum settings are written as their integer values.
        sb.Append(String.Format("ehlo=\"{0}\";\r\n\t", server.EHLO == true ? 1 : 0));
        sb.Append(String.Format("connectType=\"{0}\";\r\n\t", (int)server.ConnectType));
        sb.Append(String.Format("authType=\"{0}\";\r\n\t", (int)server.AuthType));
        sb.Append(String.Format("socksProxyServer=\"{0}\";\r\n\t", server.SocksProxyServer));
        sb.Append(String.Format("socksProxyPort=\"{0}\";\r\n\t", server.SocksProxyPort));
        sb.Append(String.Format("socksProxyUser=\"{0}\";\r\n\t", server.SocksProxyUser));
        sb.Append(String.Format("socksProxyPassword=\"{0}\";\r\n\t", server.SocksProxyPassword));
        sb.Append(String.Format("proxyProtocol=\"{0}\";\r\n\t", (int)server.ProxyProtocol));
        sb.Append(String.Format("protocol=\"{0}\";\r\n\t", (int)server.Protocol));
        sb.Append(String.Format("alias=\"{0}\";\r\n\t", server.Alias));
        sb.Append(String.Format("drafts=\"{0}\";\r\n", server.Drafts));

        return sb.ToString();
    }

    private static byte[] BuildPostData(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail)
    {
        string strDkim;

        zqrduvee postData = new zqrduvee();
        if ((server == null ? 1 : 0) == 0)
        {
            // Validate runs before the server header is built, and the server section is skipped
            // entirely when server is null.
            server.Validate();
            postData.znpdvbgd((ByteString)GetServerHeader(ref server));
        }

        // The pieces are appended in a fixed order: server header, X-DK-File, X-Dkim-Json, client
        // headers, then the encoded message.
        string strHeader = GetDomainKeyHeader(ref mail);

        EASendMail.DkimConfig backupConfig = null;

        postData.znpdvbgd((ByteString)strHeader);

        strDkim = GetDkimHeader(ref mail);
        postData.znpdvbgd((ByteString)strDkim);

        backupConfig = mail.DkimSignerConfig;
        try
        {
            // DkimSignerConfig is cleared before EncodedContent is read, so the message body is
            // produced without the signer config, which already travels in the X-Dkim-Json header.
            mail.DkimSignerConfig = null;

            postData.znpdvbgd((ByteString)GetClientHeader(ref client, ref mail));
            postData.znpdvbgf(mail.EncodedContent);
        }
        finally
        {
            // An exception thrown above still runs this restore, so X-DK-File and
            // DkimSignerConfig are put back on the mail.
            RestoreHeader(ref mail, strHeader);

            mail.DkimSignerConfig = backupConfig;
        }

        return postData.znpdvbgh().zkanyxdt;
    }
}
