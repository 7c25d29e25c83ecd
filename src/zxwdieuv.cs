/*
 * Turns an SMTP server, client and mail into one byte payload and delivers it in one of two ways.
 * BuildGatewayData writes server settings, a saved "RECV" header, a Dkim-Signer line, client
 * settings and the mail's encoded content into a zxwdietf buffer. znsbmxvk wraps that payload in
 * an XML request, posts it over HTTP through PostRequest, and throws unless the result node reads
 * OK. znsbmxvn hands the same payload to a zxwdieuu instance, and znsbmxvo sends it a USER line
 * instead; both use the same fixed call sequence.
 */
using System.Text;

internal class zxwdieuv
{
    #region Methods

    /// <summary>
    /// Returns normally only on an OK result, and throws in every other case; the payload is built
    /// before any network call, so a failing Validate stops it early.
    /// </summary>
    public static void znsbmxvk(EASendMail.SmtpClient client, EASendMail.SmtpServer server,
        EASendMail.SmtpMail mail, string partnerKey,
        string gatewayUrl, string user, string password)
    {
        // Build gateway request content
        var xmlstr = new StringBuilder();
        var mime = BuildGatewayData(client, server, mail);

        xmlstr.Append(xwdievd.zyxyxwot(21808));
        xmlstr.Append(string.Format(xwdievd.zyxyxwot(21853)));
        // A null or empty partnerKey leaves the partner_key element out altogether.
        if (!string.IsNullOrEmpty(partnerKey))
        {
            xmlstr.Append(string.Format(@"<partner_key>{0}</partner_key>", partnerKey));
        }

        xmlstr.Append(xwdievd.zyxyxwot(19184));
        // The whole payload goes to zxwdieub.zfhaoaqt, from offset 0 over its full length, with
        // true and 76, and the returned text sits between the fixed pieces around it.
        xmlstr.Append(zxwdieub.zfhaoaqt(mime, 0, mime.Length, true, 76));
        xmlstr.Append(xwdievd.zyxyxwot(19172));
        xmlstr.Append(string.Format(xwdievd.zyxyxwot(19152)));

        // mime is reused here and now holds the UTF-8 bytes of the complete XML request, which
        // become the POST body.
        mime = System.Text.Encoding.UTF8.GetBytes(xmlstr.ToString());
        var text = PostRequest(gatewayUrl, user, password, mime);

        var xmldoc = new System.Xml.XmlDocument();
        // A response that is not well-formed XML makes LoadXml throw, so the caller gets an XML
        // exception rather than SmtpServerException.
        xmldoc.LoadXml(text);
        // Get document element
        var root = xmldoc.DocumentElement;
        var result_node = root.SelectSingleNode(xwdievd.zyxyxwot(19124));
        if (result_node == null)
        {
            throw new System.Exception(@"Can't get result node in gateway response.");
        }

        // Hyphens are stripped from both ends and only the first two characters are compared,
        // ignoring case: "-ok-" becomes "ok" and passes, "OKAY" passes, and "O" fails.
        var text4 = result_node.InnerText.Trim(@"-".ToCharArray());
        if (string.Compare(text4, 0, "OK", 0, "OK".Length, true) == 0)
        {
            return;
        }

        // The description is looked up relative to the root; when it is absent, the exception
        // carries the result text with "Unknown error.".
        result_node = root.SelectSingleNode(@"description");
        var text5 = @"Unknown error.";
        if (result_node != null)
        {
            text5 = result_node.InnerText;
        }

        throw new EASendMail.SmtpServerException(text4, text5);
    }

    /// <summary>
    /// Kept as one static instance so the same delegate can be removed and added again on every
    /// call.
    /// </summary>
    private static readonly System.Net.Security.RemoteCertificateValidationCallback CertificateValidationHandler =
        (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

    private static void EnableSecurityProtocols()
    {
        // This sets the protocols for the whole process on every call, replacing any earlier
        // value, and so affects other HttpWebRequest users too.
        System.Net.SecurityProtocolType proto = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        System.Net.ServicePointManager.SecurityProtocol = proto;
        // The shared handler is removed before it is added, so the process-wide callback holds it
        // at most once. It accepts a certificate only when there are no policy errors.
        System.Net.ServicePointManager.ServerCertificateValidationCallback -= CertificateValidationHandler;
        System.Net.ServicePointManager.ServerCertificateValidationCallback += CertificateValidationHandler;
    }

    private static string PostRequest(string url, string user, string password, byte[] data)
    {
        EnableSecurityProtocols();
        var request = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
        // Credentials are attached only when both user and password are non-empty; otherwise the
        // request goes out without them.
        if (!string.IsNullOrEmpty(user) &&
            !string.IsNullOrEmpty(password))
        {
            var domain = "";
            var index = user.IndexOf("\\");
            // Only the first backslash splits the name: "lab\svc" gives domain "lab" and user
            // "svc", while "\svc" gives an empty domain and the two-argument credential.
            if (index != -1)
            {
                domain = user.Substring(0, index);
                user = user.Substring(index + 1);
            }

            request.Credentials = domain.Length > 0 ? new System.Net.NetworkCredential(user, password, domain) : new System.Net.NetworkCredential(user, password);
        }

        // Set the Method property of the request to POST.
        request.Method = "POST";
        // Set the ContentType property of the WebRequest.
        request.ContentType = "application/x-www-form-urlencoded";
        // Set the ContentLength property of the WebRequest.
        request.ContentLength = data.Length;
        // Get the request stream.
        var dataStream = request.GetRequestStream();
        try
        {
            // Write the data to the request stream.
            dataStream.Write(data, 0, data.Length);
        }
        finally
        {
            if (dataStream != null)
            {
                dataStream.Dispose();
            }
        }

        // Get the response.
        var response = request.GetResponse() as System.Net.HttpWebResponse;
        // Get the stream containing content returned by the server.
        var streamResponse = response.GetResponseStream();
        try
        {
            // Open the stream using a StreamReader for easy access.
            var streamRead = new System.IO.StreamReader(streamResponse, System.Text.Encoding.UTF8);
            try
            {
                // Read the content.
                var responseFromServer = streamRead.ReadToEnd();
                return responseFromServer;
            }
            finally
            {
                if (streamRead != null)
                {
                    streamRead.Dispose();
                }
            }
        }
        finally
        {
            if (streamResponse != null)
            {
                streamResponse.Dispose();
            }
        }
    }

    public static void znsbmxvn(EASendMail.SmtpClient client, EASendMail.SmtpServer server,
        EASendMail.SmtpMail mail, string target)
    {
        // The calls run in a fixed order: zevrrtof, then zevrrtok, an optional zevrrtoh, the
        // payload tagged zpmjbrvl, zevrrtok again, an empty message tagged zpmjbrvp, and finally
        // zevrrtog.
        var collocated = new zxwdieuu();
        collocated.zevrrtof();
        collocated.zevrrtok();
        if (!string.IsNullOrEmpty(target))
        {
            // target goes to zevrrtoh only when it is non-empty.
            collocated.zevrrtoh(target);
        }

        collocated.zevrrtom(zxwdieuu.znpgsnep.zpmjbrvl, BuildGatewayData(client, server, mail));
        collocated.zevrrtok();
        collocated.zevrrtom(zxwdieuu.znpgsnep.zpmjbrvp, new byte[0]);
        collocated.zevrrtog();
    }

    public static void znsbmxvo(string account, string target)
    {
        var collocated = new zxwdieuu();
        collocated.zevrrtof();
        collocated.zevrrtok();
        if (!string.IsNullOrEmpty(target))
        {
            collocated.zevrrtoh(target);
        }

        // Trim removes any '%' and '>' from both ends only: "%>acct>" becomes "acct", so the text
        // is "USER acct".
        var text = string.Format("USER {0}", account.Trim("%>".ToCharArray()));
        collocated.zevrrtom(zxwdieuu.znpgsnep.zpmjbrvq, new System.Text.UTF8Encoding(false).GetBytes(text));
        collocated.zevrrtok();
        collocated.zevrrtom(zxwdieuu.znpgsnep.zpmjbrvp, new byte[0]);
        collocated.zevrrtog();
    }

    private static string BuildDkimSignerHeader(ref EASendMail.SmtpMail mail)
    {
        // Returns one CRLF-terminated line holding the config's JSON, first as UTF-8 and then as
        // base64 without line breaks, or an empty string when there is no config.
        if (mail.DkimSignerConfig != null)
        {
            var dkimSettingJson = mail.DkimSignerConfig.ToJson();
            var config_base64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(dkimSettingJson), System.Base64FormattingOptions.None);
            return string.Format("Dkim-Signer: {0}\r\n", config_base64);
        }

        return "";
    }

    private static string BuildClientSettings(ref EASendMail.SmtpClient client, ref EASendMail.SmtpMail mail)
    {
        // Each setting is written as a "key = value" line ending in "\n"; optional lines appear
        // only when their value is set.
        var builder = new StringBuilder();
        if (client.BindEndPoint != null)
        {
            var bindEp = client.BindEndPoint as System.Net.IPEndPoint;
            // Only the bind address is written, not its port.
            builder.Append(string.Format("Bind-Endpoint = {0}\n", bindEp.Address.ToString()));
        }

        if (client.BindEndPoint6 != null)
        {
            var ipv6Ep = client.BindEndPoint6 as System.Net.IPEndPoint;
            builder.Append(string.Format("Bind-Endpoint-V6 = {0}\n", ipv6Ep.Address.ToString()));
        }

        // IPv6Policy is written only when its numeric value is nonzero.
        if ((int)client.IPv6Policy != 0)
        {
            builder.Append(string.Format("IPv6-Policy = {0}\n", (int)client.IPv6Policy));
        }

        if (client.LogFileName.Length > 0)
        {
            builder.Append(string.Format("Log-File = {0}\n", client.LogFileName));
        }

        builder.Append(string.Format("Save-Copy = {0}\n", client.SaveCopy ? xwdievd.zyxyxwot(19482) : xwdievd.zyxyxwot(19492)));
        builder.Append(string.Format("Charset = {0}\n", mail.Charset));
        builder.Append(string.Format("Delivery-Notification = {0}\n", (int)mail.DeliveryNotification));
        builder.Append(string.Format(xwdievd.zyxyxwot(19811), mail.IgnoreDeliveryNotificationError ? 1 : 0));

        // A Return-Path line is added only when the mail has no value for that header; it uses
        // ReturnPath when its address is non-empty and falls back to From otherwise.
        if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(xwdievd.zyxyxwot(17142)).Trim()))
        {
            var returnPath = mail.ReturnPath.Address.Length != 0
                ? mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset)
                : mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset);
            builder.Append(string.Format("Return-Path = {0}\n", returnPath));
        }

        if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(xwdievd.zyxyxwot(17119)).Trim()))
        {
            builder.Append(string.Format("Recipients = {0}\n", mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        return builder.ToString();
    }

    private static string ExtractReceivedHeader(ref EASendMail.SmtpMail mail)
    {
        // When "RECV" has a value, it is removed from the headers and returned with a trailing
        // CRLF; otherwise the trimmed empty value is returned and the headers are left as they
        // were.
        var header = mail.Headers.GetValueOfKey("RECV").Trim();
        if (!string.IsNullOrEmpty(header))
        {
            mail.Headers.RemoveKey("RECV");
            header = string.Format("{0}\r\n", header);
        }

        return header;
    }

    private static void RestoreReceivedHeader(ref EASendMail.SmtpMail mail, string header)
    {
        // Nothing is written back when no header was extracted.
        if (string.IsNullOrEmpty(header))
        {
            return;
        }

        mail.Headers.ReplaceHeader(header);
    }

    private static string BuildServerSettings(ref EASendMail.SmtpServer server)
    {
        var builder = new StringBuilder();
        // The Server line appears only when the trimmed name is non-empty, while every other
        // field, including user and password, is always written in this fixed order.
        builder.Append(xwdievd.zyxyxwot(12837));
        if (server.Server.Trim().Length > 0)
        {
            builder.Append(string.Format(xwdievd.zyxyxwot(12809), server.Server.Trim()));
        }

        builder.Append(string.Format("Port = {0}\n", server.Port));
        builder.Append(string.Format(xwdievd.zyxyxwot(13234), server.User));
        builder.Append(string.Format(xwdievd.zyxyxwot(13303), server.Password));
        builder.Append(string.Format(xwdievd.zyxyxwot(13263), server.MailFrom));
        builder.Append(string.Format(xwdievd.zyxyxwot(13274), server.HeloDomain));
        builder.Append(string.Format(xwdievd.zyxyxwot(13217), server.EHLO ? 1 : 0));
        builder.Append(string.Format(xwdievd.zyxyxwot(12643), (int)server.ConnectType));
        builder.Append(string.Format(xwdievd.zyxyxwot(12607), (int)server.AuthType));
        builder.Append(string.Format(xwdievd.zyxyxwot(12449), server.SocksProxyServer));
        builder.Append(string.Format(xwdievd.zyxyxwot(12578), server.SocksProxyPort));
        builder.Append(string.Format(xwdievd.zyxyxwot(13165), server.SocksProxyUser));
        builder.Append(string.Format(xwdievd.zyxyxwot(13200), server.SocksProxyPassword));
        builder.Append(string.Format(xwdievd.zyxyxwot(12551), (int)server.ProxyProtocol));
        builder.Append(string.Format(xwdievd.zyxyxwot(13091), (int)server.Protocol));
        builder.Append(string.Format(xwdievd.zyxyxwot(13181), server.Alias));
        builder.Append(string.Format(xwdievd.zyxyxwot(13142), server.Drafts));
        return builder.ToString();
    }

    private static byte[] BuildGatewayData(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail)
    {
        var buff = new zxwdietf();
        if (server != null)
        {
            // write SMTP server info
            server.Validate();

            buff.zjrwttto(BuildServerSettings(ref server));
        }

        // write mail header
        var header = ExtractReceivedHeader(ref mail);
        buff.zjrwttto(header);
        var dkimSignature = BuildDkimSignerHeader(ref mail);
        buff.zjrwttto(dkimSignature);

        // DkimSignerConfig is cleared while the client settings and encoded content are produced,
        // and then restored. The try/finally also restores the config and "RECV" after a
        // failure between here and the restore.
        var dkimSetting = mail.DkimSignerConfig;
        try
        {
            mail.DkimSignerConfig = null;
            buff.zjrwttto(BuildClientSettings(ref client, ref mail));
            // Strings are added with zjrwttto, while the encoded content is added as bytes through
            // zjrwtttq.
            buff.zjrwtttq(mail.EncodedContent);
        }
        finally
        {
            RestoreReceivedHeader(ref mail, header);
            mail.DkimSignerConfig = dkimSetting;
        }
        // mail is back in its earlier state here, but it was modified during the call, so no other
        // code should use the same SmtpMail at the same time.
        return buff.zjrwttts().zqtxjvpq;
    }

    #endregion Methods
}
