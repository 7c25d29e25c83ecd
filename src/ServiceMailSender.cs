/*
 * Packs a mail's SMTP server settings, client settings and encoded content into one byte payload,
 * and delivers it in one of two ways. PostToHttpService embeds the payload in a text request,
 * posts it over HTTP and reads an XML reply. SendToService writes the payload through a zkfkkerl
 * connection. Both paths use BuildRequestData, which briefly changes the caller's mail while it
 * encodes it and restores it in a finally block. SendCommandToService uses the same connection
 * call order to send a short formatted command instead of a mail.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using EASendMail;

internal class ServiceMailSender
{
    public static void PostToHttpService(SmtpClient client, SmtpServer server, SmtpMail mail, string requestTag, string url, string user, string password)
    {
        // The payload is built before any network work, so server validation or encoding errors
        // surface before a request is sent.
        byte[] data = BuildRequestData(client, server, mail);

        StringBuilder request = new StringBuilder();
        request.Append(kfkkeru.zkqothuf(46293));
        request.Append(string.Format(kfkkeru.zkqothuf(46250)));
        if (!string.IsNullOrEmpty(requestTag))
        {
            request.Append(string.Format(kfkkeru.zkqothuf(48136), requestTag));
        }
        request.Append(kfkkeru.zkqothuf(48172));
        // The arguments 0 and data.Length cover the whole payload; true and 76 are passed to the
        // converter unchanged.
        request.Append(zkfkkeqs.zacfiduj(data, 0, data.Length, true, 76));
        request.Append(kfkkeru.zkqothuf(48217));
        request.Append(string.Format(kfkkeru.zkqothuf(48554)));

        // The finished request text replaces the payload bytes and is posted as UTF-8.
        data = Encoding.UTF8.GetBytes(request.ToString());
        string response = PostRequest(url, user, password, data);

        XmlDocument document = new XmlDocument();
        // LoadXml throws XmlException if the reply is not well-formed XML, so a non-XML reply
        // never reaches the status check.
        document.LoadXml(response);
        XmlNode root = document.DocumentElement;
        XmlNode node = root.SelectSingleNode(kfkkeru.zkqothuf(48185));
        // A reply without the status node is treated as a failure with a generic exception, not an
        // SmtpServerException.
        if (node == null)
        {
            throw new Exception(kfkkeru.zkqothuf(48593));
        }

        string status = node.InnerText.Trim(kfkkeru.zkqothuf(48618).ToCharArray());
        string successPrefix = kfkkeru.zkqothuf(48625);
        // Only the first successPrefix.Length characters of the trimmed status are compared,
        // ignoring case, so any status that begins with the prefix counts as success.
        if (string.Compare(status, 0, successPrefix, 0, successPrefix.Length, true) == 0)
        {
            return;
        }

        node = root.SelectSingleNode(kfkkeru.zkqothuf(48633));
        // The default message is used when the reply has no message node, so the thrown exception
        // always has status and message text.
        string message = kfkkeru.zkqothuf(48407);
        if (node != null)
        {
            message = node.InnerText;
        }
        throw new SmtpServerException(status, message);
    }

    private static void ConfigureSecurity()
    {
        // ServicePointManager.SecurityProtocol is process-wide, so this setting also applies to
        // other HTTP requests made in the same process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
    }

    private static string PostRequest(string url, string user, string password, byte[] data)
    {
        ConfigureSecurity();
        HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

        // Credentials are attached only when both user and password are non-empty; otherwise the
        // request is sent without them.
        if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
        {
            string domain = "";
            // Example: for a 10-character user with the separator at index 4, characters 0–3
            // become the domain and characters 5–9 become the user. With the separator at index 0,
            // the domain is empty and the two-argument credential is used.
            int index = user.IndexOf(kfkkeru.zkqothuf(48465));
            if (index != -1)
            {
                domain = user.Substring(0, index);
                user = user.Substring(index + 1);
            }
            request.Credentials = domain.Length == 0
                ? new NetworkCredential(user, password)
                : new NetworkCredential(user, password, domain);
        }

        request.Method = kfkkeru.zkqothuf(48468);
        request.ContentType = kfkkeru.zkqothuf(48475);
        // ContentLength is set before the stream is opened, and exactly data.Length bytes are then
        // written to match it.
        request.ContentLength = data.Length;

        using (Stream requestStream = request.GetRequestStream())
        {
            requestStream.Write(data, 0, data.Length);
        }

        // GetResponse throws WebException for error HTTP statuses, so only successful replies are
        // read here.
        using (Stream responseStream = (request.GetResponse() as HttpWebResponse).GetResponseStream())
        using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }

    public static void SendToService(SmtpClient client, SmtpServer server, SmtpMail mail, string target)
    {
        // The call order is: zyuqccus, zyuqccux, an optional zyuqccuu with the target, the
        // payload, zyuqccux again, an empty zsmquslz block, then zyuqccut. SendCommandToService
        // repeats this order.
        zkfkkerl connection = new zkfkkerl();
        connection.zyuqccus();
        connection.zyuqccux();
        if (!string.IsNullOrEmpty(target))
        {
            connection.zyuqccuu(target);
        }
        connection.zyuqccuz(zkfkkerl.zexftlkq.zsmquslv, BuildRequestData(client, server, mail));
        connection.zyuqccux();
        connection.zyuqccuz(zkfkkerl.zexftlkq.zsmquslz, new byte[0]);
        connection.zyuqccut();
    }

    public static void SendCommandToService(string value, string target)
    {
        zkfkkerl connection = new zkfkkerl();
        connection.zyuqccus();
        connection.zyuqccux();
        if (!string.IsNullOrEmpty(target))
        {
            connection.zyuqccuu(target);
        }
        // The value is trimmed of the given characters before formatting. A null value throws
        // NullReferenceException before any data is written.
        string command = string.Format(kfkkeru.zkqothuf(48775), value.Trim(kfkkeru.zkqothuf(48815).ToCharArray()));
        connection.zyuqccuz(zkfkkerl.zexftlkq.zsmqusma, Encoding.UTF8.GetBytes(command));
        connection.zyuqccux();
        connection.zyuqccuz(zkfkkerl.zexftlkq.zsmquslz, new byte[0]);
        connection.zyuqccut();
    }

    private static string BuildDkimConfig(ref SmtpMail mail)
    {
        // Returns an empty string when no DKIM settings exist; BuildRequestData still writes that
        // empty field.
        if (mail.DkimSignerConfig == null)
        {
            return "";
        }
        string json = mail.DkimSignerConfig.ToJson();
        // Base64FormattingOptions.None inserts no line breaks, so the JSON travels as one unbroken
        // value inside the formatted entry.
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json), Base64FormattingOptions.None);
        return string.Format(kfkkeru.zkqothuf(42602), encoded);
    }

    private static string BuildClientConfig(ref SmtpClient client, ref SmtpMail mail)
    {
        StringBuilder config = new StringBuilder();
        if (client.BindEndPoint != null)
        {
            IPEndPoint endPoint = client.BindEndPoint as IPEndPoint;
            config.Append(string.Format(kfkkeru.zkqothuf(43019), endPoint.Address.ToString()));
        }
        if (client.BindEndPoint6 != null)
        {
            IPEndPoint endPoint6 = client.BindEndPoint6 as IPEndPoint;
            config.Append(string.Format(kfkkeru.zkqothuf(43438), endPoint6.Address.ToString()));
        }
        // A policy value of 0 adds no entry; any other value is written as its integer.
        if ((int)client.IPv6Policy != 0)
        {
            config.Append(string.Format(kfkkeru.zkqothuf(43327), (int)client.IPv6Policy));
        }
        if (client.LogFileName.Length > 0)
        {
            config.Append(string.Format(kfkkeru.zkqothuf(43347), client.LogFileName));
        }
        // SaveCopy is always written, as one of two fixed values.
        config.Append(string.Format(kfkkeru.zkqothuf(43364), client.SaveCopy ? kfkkeru.zkqothuf(55128) : kfkkeru.zkqothuf(43384)));

        config.Append(string.Format(kfkkeru.zkqothuf(53440), mail.Charset));
        config.Append(string.Format(kfkkeru.zkqothuf(53379), (int)mail.DeliveryNotification));
        config.Append(string.Format(kfkkeru.zkqothuf(53409), mail.IgnoreDeliveryNotificationError ? 1 : 0));

        // A return-path entry is added only when the mail's own header for this key is blank.
        // ReturnPath is used when its address is non-empty; otherwise From is used.
        if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(kfkkeru.zkqothuf(53433)).Trim()))
        {
            config.Append(string.Format(kfkkeru.zkqothuf(53459),
                mail.ReturnPath.Address.Length != 0
                    ? mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset)
                    : mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }
        // A recipients entry is likewise added only when the matching header is blank.
        if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(kfkkeru.zkqothuf(53475)).Trim()))
        {
            config.Append(string.Format(kfkkeru.zkqothuf(53258), mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }
        return config.ToString();
    }

    private static string ExtractHeaderLine(ref SmtpMail mail)
    {
        // If the header has a non-blank value, it is removed from the mail and returned formatted.
        // Otherwise the empty trimmed value is returned and the mail is unchanged.
        string value = mail.Headers.GetValueOfKey(kfkkeru.zkqothuf(56356)).Trim();
        if (!string.IsNullOrEmpty(value))
        {
            mail.Headers.RemoveKey(kfkkeru.zkqothuf(56356));
            value = string.Format(kfkkeru.zkqothuf(56366), value);
        }
        return value;
    }

    private static void RestoreHeaderLine(ref SmtpMail mail, string headerLine)
    {
        // An empty line means ExtractHeaderLine removed nothing, so there is nothing to put back.
        if (string.IsNullOrEmpty(headerLine))
        {
            return;
        }
        mail.Headers.ReplaceHeader(headerLine);
    }

    private static string BuildServerConfig(ref SmtpServer server)
    {
        StringBuilder config = new StringBuilder();
        config.Append(kfkkeru.zkqothuf(56385));
        // The host entry is skipped when it is blank after trimming; every later field is always
        // written, with enums as integers and EHLO as 1 or 0.
        if (server.Server.Trim().Length > 0)
        {
            config.Append(string.Format(kfkkeru.zkqothuf(56405), server.Server.Trim()));
        }
        config.Append(string.Format(kfkkeru.zkqothuf(56423), server.Port));
        config.Append(string.Format(kfkkeru.zkqothuf(56713), server.User));
        config.Append(string.Format(kfkkeru.zkqothuf(56436), server.Password));
        config.Append(string.Format(kfkkeru.zkqothuf(56641), server.MailFrom));
        config.Append(string.Format(kfkkeru.zkqothuf(55698), server.HeloDomain));
        config.Append(string.Format(kfkkeru.zkqothuf(56812), server.EHLO ? 1 : 0));
        config.Append(string.Format(kfkkeru.zkqothuf(56619), (int)server.ConnectType));
        config.Append(string.Format(kfkkeru.zkqothuf(56598), (int)server.AuthType));
        config.Append(string.Format(kfkkeru.zkqothuf(56829), server.SocksProxyServer));
        config.Append(string.Format(kfkkeru.zkqothuf(55413), server.SocksProxyPort));
        config.Append(string.Format(kfkkeru.zkqothuf(55341), server.SocksProxyUser));
        config.Append(string.Format(kfkkeru.zkqothuf(55298), server.SocksProxyPassword));
        config.Append(string.Format(kfkkeru.zkqothuf(56772), (int)server.ProxyProtocol));
        config.Append(string.Format(kfkkeru.zkqothuf(56726), (int)server.Protocol));
        config.Append(string.Format(kfkkeru.zkqothuf(56796), server.Alias));
        config.Append(string.Format(kfkkeru.zkqothuf(56665), server.Drafts));
        return config.ToString();
    }

    private static byte[] BuildRequestData(SmtpClient client, SmtpServer server, SmtpMail mail)
    {
        zkfkkepw writer = new zkfkkepw();
        if (server != null)
        {
            // Validate runs before the server settings are serialized, so an invalid server stops
            // the build before anything is written.
            server.Validate();
            writer.zqwmxkop((zkfkkepv)BuildServerConfig(ref server));
        }

        string headerLine = ExtractHeaderLine(ref mail);
        // Header and DKIM fields are written even when empty, so each field keeps its place in the
        // payload.
        writer.zqwmxkop((zkfkkepv)headerLine);

        string dkimConfig = BuildDkimConfig(ref mail);
        writer.zqwmxkop((zkfkkepv)dkimConfig);

        DkimConfig savedDkim = mail.DkimSignerConfig;
        try
        {
            // DkimSignerConfig is null while the client settings and EncodedContent are read,
            // since the DKIM settings were already written as their own field. The extracted
            // header is likewise absent from the encoded content.
            mail.DkimSignerConfig = null;

            writer.zqwmxkop((zkfkkepv)BuildClientConfig(ref client, ref mail));
            writer.zqwmxkor(mail.EncodedContent);
        }
        finally
        {
            // Restoring also runs when encoding throws, so the extracted header and the cleared DKIM
            // settings are put back on the caller's mail.
            RestoreHeaderLine(ref mail, headerLine);
            mail.DkimSignerConfig = savedDkim;
        }

        // The result is taken only after every field and the content have been written, in the
        // order server, header line, DKIM, client settings, content.
        return writer.zqwmxkot().zprvgska;
    }
}
