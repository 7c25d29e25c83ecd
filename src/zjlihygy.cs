/// <summary>
/// Turns an SmtpServer, SmtpClient and SmtpMail into one byte payload and hands it on by one of two
/// routes. BuildPayload gathers the server, header, DKIM and client option strings plus the encoded
/// message into a zjlihyfi builder, changing the mail for the duration and restoring it afterwards.
/// zltyxfji wraps that payload in a UTF-8 text request, posts it over HTTP through PostRequest and
/// parses the XML reply, returning on a matching status and otherwise throwing SmtpServerException.
/// zltyxfjl writes the same payload, and zltyxfjm a formatted command, through a zjlihygx writer
/// using the same sequence of writer calls.
/// </summary>
internal class zjlihygy
{
    public static void zltyxfji(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail, string name, string serviceUrl, string user, string password)
    {
        // The payload is built first, so any exception from building it surfaces before any HTTP
        // traffic starts.
        byte[] payload = BuildPayload(client, server, mail);
        System.Text.StringBuilder request = new System.Text.StringBuilder();
        request.Append(jlihyhg.zraituxv(10579));
        request.Append(string.Format(jlihyhg.zraituxv(10548)));
        // The name fragment is added only for a non-empty name, so a null or empty name leaves it
        // out of the request entirely.
        if (!string.IsNullOrEmpty(name))
        {
            request.Append(string.Format(jlihyhg.zraituxv(10518), name));
        }

        request.Append(jlihyhg.zraituxv(10742));
        // The whole payload, from offset 0 to its full length, is passed through zjlihyge.zdkjuhux
        // with the arguments true and 76, and the returned text is embedded in the request.
        request.Append(zjlihyge.zdkjuhux(payload, 0, payload.Length, true, 76));
        request.Append(jlihyhg.zraituxv(10641));
        request.Append(string.Format(jlihyhg.zraituxv(10637)));
        // The variable is reused for the request's UTF-8 bytes; PostRequest sets ContentLength
        // from this array, so the length matches the bytes written.
        payload = System.Text.Encoding.UTF8.GetBytes(request.ToString());
        string response = PostRequest(serviceUrl, user, password, payload);
        System.Xml.XmlDocument document = new System.Xml.XmlDocument();
        // LoadXml throws on a reply that is not well-formed XML, and that exception propagates to
        // the caller unchanged.
        document.LoadXml(response);
        System.Xml.XmlNode root = document.DocumentElement;
        System.Xml.XmlNode node = root.SelectSingleNode(jlihyhg.zraituxv(10678));
        // A reply without the status node cannot be judged as success or failure, so it becomes a
        // plain Exception.
        if (node == null)
        {
            throw new System.Exception(jlihyhg.zraituxv(10861));
        }

        string status = node.InnerText.Trim(jlihyhg.zraituxv(10785).ToCharArray());
        // Only as many characters as the expected code has are compared, ignoring case, so a
        // status that begins with the code and has more text after it still counts as success.
        if (string.Compare(status, 0, jlihyhg.zraituxv(10788), 0, jlihyhg.zraituxv(10788).Length, true) == 0)
        {
            return;
        }

        node = root.SelectSingleNode(jlihyhg.zraituxv(10780));
        // This default message is kept when the reply has no message node, so the thrown exception
        // always carries some text.
        string message = jlihyhg.zraituxv(10995);
        if (node != null)
        {
            message = node.InnerText;
        }

        // The trimmed status text goes into the exception as-is, so callers see exactly what the
        // service returned.
        throw new EASendMail.SmtpServerException(status, message);
    }

    private static void EnableTls()
    {
        // Assigning ServicePointManager.SecurityProtocol is process-wide and affects every later
        // request made through ServicePointManager, not just this one.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
    }

    private static string PostRequest(string url, string user, string password, byte[] body)
    {
        EnableTls();
        System.Net.HttpWebRequest webRequest = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
        // Credentials are attached only when both user and password are non-empty; otherwise the
        // request is sent without them.
        if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
        {
            string domain = "";
            // If the separator is found at index 4, the first four characters become the domain
            // and everything after the separator becomes the user name.
            int separator = user.IndexOf(jlihyhg.zraituxv(10938));
            if (separator != -1)
            {
                domain = user.Substring(0, separator);
                user = user.Substring(separator + 1);
            }

            webRequest.Credentials = string.IsNullOrEmpty(domain) ? new System.Net.NetworkCredential(user, password) : new System.Net.NetworkCredential(user, password, domain);
        }

        webRequest.Method = jlihyhg.zraituxv(11126);
        webRequest.ContentType = jlihyhg.zraituxv(11061);
        // ContentLength is set before the request stream is opened, which HttpWebRequest requires;
        // the body written below has exactly this length.
        webRequest.ContentLength = body.Length;
        {
            System.IO.Stream requestStream = webRequest.GetRequestStream();
            try
            {
                requestStream.Write(body, 0, body.Length);
            }
            finally
            {
                if (requestStream != null)
                {
                    requestStream.Dispose();
                }
            }
        }

        // GetResponse throws WebException for error HTTP statuses, so only successful responses
        // are read below.
        System.Net.HttpWebResponse webResponse = webRequest.GetResponse() as System.Net.HttpWebResponse;
        {
            System.IO.Stream responseStream = webResponse.GetResponseStream();
            try
            {
                {
                    System.IO.StreamReader reader = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8);
                    try
                    {
                        // The whole response body is decoded as UTF-8 and returned; the finally
                        // blocks then dispose the reader and the stream.
                        string text = reader.ReadToEnd();
                        return text;
                    }
                    finally
                    {
                        if (reader != null)
                        {
                            reader.Dispose();
                        }
                    }
                }
            }
            finally
            {
                if (responseStream != null)
                {
                    responseStream.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// The writer calls run in a fixed order: zxsugytj, zxsugyto, an optional zxsugytl with the
    /// name, the payload tagged zoqggmlx, zxsugyto again, an empty entry tagged zoqggmmb, and
    /// finally zxsugytk.
    /// </summary>
    public static void zltyxfjl(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail, string name)
    {
        zjlihygx writer = new zjlihygx();
        writer.zxsugytj();
        writer.zxsugyto();
        if (!string.IsNullOrEmpty(name))
        {
            writer.zxsugytl(name);
        }

        writer.zxsugytq(zjlihygx.zkpvjcdn.zoqggmlx, BuildPayload(client, server, mail));
        writer.zxsugyto();
        writer.zxsugytq(zjlihygx.zkpvjcdn.zoqggmmb, new byte[]
        {
        });
        writer.zxsugytk();
    }

    public static void zltyxfjm(string command, string name)
    {
        zjlihygx writer = new zjlihygx();
        writer.zxsugytj();
        writer.zxsugyto();
        if (!string.IsNullOrEmpty(name))
        {
            writer.zxsugytl(name);
        }

        // Characters from the formatted string are trimmed from both ends of the command before it
        // is placed in the text, which is then written as UTF-8 bytes tagged zoqggmmc.
        string text = string.Format(jlihyhg.zraituxv(5139), command.Trim(jlihyhg.zraituxv(5342).ToCharArray()));
        writer.zxsugytq(zjlihygx.zkpvjcdn.zoqggmmc, System.Text.Encoding.UTF8.GetBytes(text));
        writer.zxsugyto();
        writer.zxsugytq(zjlihygx.zkpvjcdn.zoqggmmb, new byte[]
        {
        });
        writer.zxsugytk();
    }

    private static string BuildDkimOptions(ref EASendMail.SmtpMail mail)
    {
        // A mail without DKIM settings yields an empty string, which BuildPayload still passes to
        // the builder.
        if (mail.DkimSignerConfig == null)
        {
            return "";
        }

        string json = mail.DkimSignerConfig.ToJson();
        // The JSON form of the DKIM settings is UTF-8 encoded and then Base64 encoded before it is
        // formatted into the option string.
        string encoded = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
        return string.Format(jlihyhg.zraituxv(8106), encoded);
    }

    private static string BuildClientOptions(ref EASendMail.SmtpClient client, ref EASendMail.SmtpMail mail)
    {
        System.Text.StringBuilder options = new System.Text.StringBuilder();
        if (client.BindEndPoint != null)
        {
            // The endpoint is cast with as, and only its address is used, so any port set on it is
            // ignored.
            System.Net.IPEndPoint endPoint = client.BindEndPoint as System.Net.IPEndPoint;
            options.Append(string.Format(jlihyhg.zraituxv(6237), endPoint.Address.ToString()));
        }

        if (client.BindEndPoint6 != null)
        {
            System.Net.IPEndPoint endPoint6 = client.BindEndPoint6 as System.Net.IPEndPoint;
            options.Append(string.Format(jlihyhg.zraituxv(1613), endPoint6.Address.ToString()));
        }

        // The IPv6 policy is written as its integer value, and only when it is nonzero.
        if (client.IPv6Policy != 0)
        {
            options.Append(string.Format(jlihyhg.zraituxv(1587), (int)client.IPv6Policy));
        }

        if (client.LogFileName.Length > 0)
        {
            options.Append(string.Format(jlihyhg.zraituxv(1575), client.LogFileName));
        }

        // The save-copy flag is written as one of two fixed strings, while the
        // delivery-notification error flag below is written as 1 or 0.
        options.Append(string.Format(jlihyhg.zraituxv(1556), client.SaveCopy ? jlihyhg.zraituxv(1765) : jlihyhg.zraituxv(1786)));
        options.Append(string.Format(jlihyhg.zraituxv(1752), mail.Charset));
        options.Append(string.Format(jlihyhg.zraituxv(1743), (int)mail.DeliveryNotification));
        options.Append(string.Format(jlihyhg.zraituxv(1705), mail.IgnoreDeliveryNotificationError ? 1 : 0));
        // The return-path option is added only when the mail has no value under this header key,
        // so a header value takes its place.
        if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(jlihyhg.zraituxv(1884)).Trim()))
        {
            // An empty ReturnPath address falls back to From; both are encoded with the mail's
            // header encoding and charset.
            options.Append(string.Format(jlihyhg.zraituxv(3366), mail.ReturnPath.Address.Length == 0 ? mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset) : mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        // The same rule applies to recipients: the option is added only when this header key is
        // empty.
        if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(jlihyhg.zraituxv(3546)).Trim()))
        {
            options.Append(string.Format(jlihyhg.zraituxv(3474), mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        return options.ToString();
    }

    private static string ExtractHeader(ref EASendMail.SmtpMail mail)
    {
        // A header value that is whitespace only trims to empty, so it is neither removed nor
        // formatted, and RestoreHeader then does nothing.
        string header = mail.Headers.GetValueOfKey(jlihyhg.zraituxv(3644)).Trim();
        if (!string.IsNullOrEmpty(header))
        {
            // The header is removed so that EncodedContent, read later in BuildPayload, does not
            // include it; the formatted copy is what gets restored.
            mail.Headers.RemoveKey(jlihyhg.zraituxv(3644));
            header = string.Format(jlihyhg.zraituxv(3585), header);
        }

        return header;
    }

    private static void RestoreHeader(ref EASendMail.SmtpMail mail, string header)
    {
        if (string.IsNullOrEmpty(header))
        {
            return;
        }

        // ReplaceHeader receives the formatted string built in ExtractHeader, not the raw value
        // that was removed.
        mail.Headers.ReplaceHeader(header);
    }

    private static string BuildServerOptions(ref EASendMail.SmtpServer server)
    {
        System.Text.StringBuilder options = new System.Text.StringBuilder();
        options.Append(jlihyhg.zraituxv(3819));
        // The server name is trimmed and included only when non-empty, while every option after it
        // is appended unconditionally, even when empty.
        if (server.Server.Trim().Length > 0)
        {
            options.Append(string.Format(jlihyhg.zraituxv(3763), server.Server.Trim()));
        }

        options.Append(string.Format(jlihyhg.zraituxv(3756), server.Port));
        options.Append(string.Format(jlihyhg.zraituxv(2059), server.User));
        options.Append(string.Format(jlihyhg.zraituxv(4003), server.Password));
        options.Append(string.Format(jlihyhg.zraituxv(2124), server.MailFrom));
        options.Append(string.Format(jlihyhg.zraituxv(3978), server.HeloDomain));
        options.Append(string.Format(jlihyhg.zraituxv(30510), server.EHLO ? 1 : 0));
        options.Append(string.Format(jlihyhg.zraituxv(28977), (int)server.ConnectType));
        options.Append(string.Format(jlihyhg.zraituxv(28678), (int)server.AuthType));
        options.Append(string.Format(jlihyhg.zraituxv(29189), server.SocksProxyServer));
        options.Append(string.Format(jlihyhg.zraituxv(29255), server.SocksProxyPort));
        options.Append(string.Format(jlihyhg.zraituxv(29230), server.SocksProxyUser));
        options.Append(string.Format(jlihyhg.zraituxv(28832), server.SocksProxyPassword));
        options.Append(string.Format(jlihyhg.zraituxv(28713), (int)server.ProxyProtocol));
        options.Append(string.Format(jlihyhg.zraituxv(30483), (int)server.Protocol));
        options.Append(string.Format(jlihyhg.zraituxv(29205), server.Alias));
        options.Append(string.Format(jlihyhg.zraituxv(28870), server.Drafts));
        return options.ToString();
    }

    private static byte[] BuildPayload(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail)
    {
        zjlihyfi builder = new zjlihyfi();
        if (server != null)
        {
            // Validate runs before the server options are serialized, and the server section is
            // skipped entirely when server is null.
            server.Validate();
            builder.zyoevtuh(BuildServerOptions(ref server));
        }

        // The header must be extracted before EncodedContent is read so that the message content
        // is encoded without it.
        string header = ExtractHeader(ref mail);
        builder.zyoevtuh(header);
        string dkimOptions = BuildDkimOptions(ref mail);
        builder.zyoevtuh(dkimOptions);
        // The DKIM settings are saved first because they are cleared below, and the finally block
        // puts them back.
        EASendMail.DkimConfig dkimConfig = mail.DkimSignerConfig;
        try
        {
            // Clearing the DKIM settings keeps them out of the client options and the encoded
            // content; they travel only in the separate option string added above.
            mail.DkimSignerConfig = null;
            builder.zyoevtuh(BuildClientOptions(ref client, ref mail));
            builder.zyoevtuj(mail.EncodedContent);
        }
        finally
        {
            // Restoring in finally returns the mail to its caller's state even if building the
            // options or encoding the content throws.
            RestoreHeader(ref mail, header);
            mail.DkimSignerConfig = dkimConfig;
        }
        // The payload is read from the zbtwujwr member of the zyoevtul result, after every option
        // string and the content have been added.
        return builder.zyoevtul().zbtwujwr;
    }
}
