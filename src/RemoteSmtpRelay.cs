/*
 * Sends a mail through a relay, either by posting to an HTTP endpoint or through a zbbyqmoj local
 * connection. Both paths share one payload made by BuildRequestData, which joins server settings,
 * a custom header, DKIM settings, client options and the encoded message. The HTTP path wraps that
 * payload in a text request, posts it with PostRequest and reads a status code from the XML reply.
 * While the payload is built, the custom header and DkimSignerConfig are taken off the mail, and
 * they are put back in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Xml;
using EASendMail;

internal class RemoteSmtpRelay
{
    /// <summary>
    /// Returns normally only when the trimmed code node's text starts with a fixed text, ignoring
    /// case. If the code node is missing, a plain Exception is thrown. Any other code raises
    /// SmtpServerException, carrying the message node's text or a default message.
    /// </summary>
    public static void SendByHttpApi(SmtpClient client, SmtpServer server, SmtpMail mail, string token, string url, string user, string password)
    {
        // The payload is built first, so the mail's header and DKIM settings are already restored
        // before any network call.
        byte[] data = BuildRequestData(client, server, mail);

        StringBuilder request = new StringBuilder();
        request.Append(bbyqmos.zjpcvcwr(19780));
        request.Append(String.Format(bbyqmos.zjpcvcwr(19501), new object[0]));
        // A null or empty token leaves the token part out of the request.
        if (!String.IsNullOrEmpty(token))
        {
            request.Append(String.Format(bbyqmos.zjpcvcwr(20236), token));
        }
        request.Append(bbyqmos.zjpcvcwr(20323));
        request.Append(zbbyqmnq.zfbksbss(data, 0, data.Length, true, 76));
        request.Append(bbyqmos.zjpcvcwr(20296));
        request.Append(String.Format(bbyqmos.zjpcvcwr(20328), new object[0]));
        // The data variable now holds the UTF-8 bytes of the whole request text, so PostRequest's
        // ContentLength counts bytes, not characters.
        data = Encoding.UTF8.GetBytes(request.ToString());

        string response = PostRequest(url, user, password, data);

        XmlDocument document = new XmlDocument();
        // With no resolver, external resources such as DTDs are not fetched while the reply is
        // parsed.
        document.XmlResolver = null;
        // A reply that is not well-formed XML throws XmlException out of this method.
        document.LoadXml(response);
        XmlNode root = document.DocumentElement;

        XmlNode node = root.SelectSingleNode(bbyqmos.zjpcvcwr(20156));
        if (node == null)
        {
            throw new Exception(bbyqmos.zjpcvcwr(20113));
        }

        // Trim strips every character found in the given string from both ends, not that string as
        // a whole.
        string code = node.InnerText.Trim(bbyqmos.zjpcvcwr(20214).ToCharArray());
        // Only the first N characters are compared, N being the prefix length. With a 3-character
        // prefix, any code whose first three characters match counts as success, whatever follows.
        if (String.Compare(code, 0, bbyqmos.zjpcvcwr(20223), 0, bbyqmos.zjpcvcwr(20223).Length, true) == 0)
        {
            return;
        }

        node = root.SelectSingleNode(bbyqmos.zjpcvcwr(20195));
        string message = bbyqmos.zjpcvcwr(18795);
        if (node != null)
        {
            message = node.InnerText;
        }

        throw new SmtpServerException(code, message);
    }

    /// <summary>
    /// Kept in one static field so that ConfigureServicePoint passes the same delegate instance to
    /// Delegate.Remove each time; a new lambda per call would never match. It accepts a certificate
    /// only when sslPolicyErrors is None.
    /// </summary>
    private static readonly System.Net.Security.RemoteCertificateValidationCallback certificateValidation =
        new System.Net.Security.RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);

    private static void ConfigureServicePoint()
    {
        // SecurityProtocol is process-wide, so this also sets the protocols of every other
        // connection made later in the process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

        System.Net.Security.RemoteCertificateValidationCallback _origin = ServicePointManager.ServerCertificateValidationCallback;
        // The handler is combined with any callback already registered, so the earlier callback
        // stays in the chain. This runs on every post, so an earlier copy of the handler is
        // removed first and it stays registered once.
        ServicePointManager.ServerCertificateValidationCallback = (System.Net.Security.RemoteCertificateValidationCallback)Delegate.Combine(Delegate.Remove(_origin, certificateValidation), certificateValidation);
    }

    /// <summary>
    /// Credentials are set only when both user and password are non-empty. The user is split at the
    /// first separator: text before it becomes the domain and text after it the user name. A
    /// separator at index 0 gives an empty domain, so the two-argument NetworkCredential is used.
    /// </summary>
    private static string PostRequest(string url, string user, string password, byte[] data)
    {
        // This must run before the request is created and sent, so that the protocol and
        // certificate settings apply to it.
        ConfigureServicePoint();

        HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
        if (!String.IsNullOrEmpty(user))
        {
            if (!String.IsNullOrEmpty(password))
            {
                string domain = "";
                int index = user.IndexOf(bbyqmos.zjpcvcwr(18679));
                if (index != -1)
                {
                    domain = user.Substring(0, index);
                    user = user.Substring(index + 1);
                }

                request.Credentials = (domain.Length != 0) ? (new NetworkCredential(user, password, domain)) : (new NetworkCredential(user, password));
            }
        }

        request.Method = bbyqmos.zjpcvcwr(18634);
        request.ContentType = bbyqmos.zjpcvcwr(18443);
        request.ContentLength = data.Length;

        // The request stream is disposed before GetResponse is called. An HTTP error status makes
        // GetResponse throw WebException, so such replies never reach the XML parsing.
        using (Stream requestStream = request.GetRequestStream())
        {
            requestStream.Write(data, 0, data.Length);
        }

        using (Stream responseStream = (request.GetResponse() as HttpWebResponse).GetResponseStream())
        {
            // The reply is decoded as UTF-8 whatever charset the response headers state.
            using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Follows the same call order as SendLocalCommand. The connection is opened and prepared, the
    /// token is sent when present, then the payload goes as kind zaomosku and an empty zaomosky
    /// message follows before zkxwmiqm. No value returned by these calls is read.
    /// </summary>
    public static void SendByLocalService(SmtpClient client, SmtpServer server, SmtpMail mail, string token)
    {
        zbbyqmoj connection = new zbbyqmoj();
        connection.zkxwmiql();
        connection.zkxwmiqq();

        if (!String.IsNullOrEmpty(token))
        {
            connection.zkxwmiqn(token);
        }

        connection.zkxwmiqs(zbbyqmoj.zcuptnso.zaomosku, BuildRequestData(client, server, mail));
        connection.zkxwmiqq();
        connection.zkxwmiqs(zbbyqmoj.zcuptnso.zaomosky, new byte[0]);
        connection.zkxwmiqm();
    }

    public static void SendLocalCommand(string command, string token)
    {
        zbbyqmoj connection = new zbbyqmoj();
        connection.zkxwmiql();
        connection.zkxwmiqq();

        if (!String.IsNullOrEmpty(token))
        {
            connection.zkxwmiqn(token);
        }

        // A null command throws NullReferenceException here. Characters in the trim set are
        // stripped from both ends before the command is formatted into the request.
        string request = String.Format(bbyqmos.zjpcvcwr(30481), command.Trim(bbyqmos.zjpcvcwr(30477).ToCharArray()));
        connection.zkxwmiqs(zbbyqmoj.zcuptnso.zaomoskz, Encoding.UTF8.GetBytes(request));
        connection.zkxwmiqq();
        connection.zkxwmiqs(zbbyqmoj.zcuptnso.zaomosky, new byte[0]);
        connection.zkxwmiqm();
    }

    /// <summary>
    /// Returns an empty string when the mail has no DKIM config. Otherwise the config's JSON is
    /// UTF-8 encoded and base64 encoded without line breaks, then formatted into a parameter.
    /// </summary>
    private static string BuildDkimParameter(ref SmtpMail mail)
    {
        if (null == mail.DkimSignerConfig)
        {
            return "";
        }

        string dkim_config = mail.DkimSignerConfig.ToJson();
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(dkim_config);
        string base64 = System.Convert.ToBase64String(bytes, Base64FormattingOptions.None);

        return String.Format(bbyqmos.zjpcvcwr(30552), base64);
    }

    private static string BuildClientParameters(ref SmtpClient client, ref SmtpMail mail)
    {
        StringBuilder stringBuilder = new StringBuilder();

        // Optional settings are appended only when set: bind endpoints, a non-zero IPv6Policy and
        // a non-empty log file name.
        if (client.BindEndPoint != null)
        {
            IPEndPoint ipendPoint = client.BindEndPoint as System.Net.IPEndPoint;
            stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(30385), ipendPoint.Address.ToString()));
        }

        if (client.BindEndPoint6 != null)
        {
            IPEndPoint ipendPoint = client.BindEndPoint6 as System.Net.IPEndPoint;
            stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(30382), ipendPoint.Address.ToString()));
        }

        if ((int)client.IPv6Policy != 0)
        {
            stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(30252), (int)client.IPv6Policy));
        }

        if (client.LogFileName.Length > 0)
        {
            stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(30288), client.LogFileName));
        }

        // These four are always appended: the SaveCopy flag as one of two texts, the charset, the
        // delivery notification as its int value and the ignore flag as 1 or 0.
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(29110), (client.SaveCopy) ? bbyqmos.zjpcvcwr(29102) : bbyqmos.zjpcvcwr(29092)));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(29097), mail.Charset));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(29080), (int)mail.DeliveryNotification));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(29178), (mail.IgnoreDeliveryNotificationError) ? 1 : 0));

        // Added only when the mail has no non-blank header under this key. ReturnPath is used when
        // its address is non-empty, otherwise From.
        if (String.IsNullOrEmpty(mail.Headers.GetValueOfKey(bbyqmos.zjpcvcwr(29144)).Trim()))
        {
            stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(28980), (mail.ReturnPath.Address.Length > 0) ? mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset) : mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        if (String.IsNullOrEmpty(mail.Headers.GetValueOfKey(bbyqmos.zjpcvcwr(28974)).Trim()))
        {
            stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(28948), mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// When the header is present it is removed from the mail and returned formatted; otherwise the
    /// trimmed, empty value is returned. The result must be passed to RestoreCustomHeader.
    /// </summary>
    private static string ExtractCustomHeader(ref SmtpMail mail)
    {
        string header = mail.Headers.GetValueOfKey(bbyqmos.zjpcvcwr(28842)).Trim();
        if (!String.IsNullOrEmpty(header))
        {
            mail.Headers.RemoveKey(bbyqmos.zjpcvcwr(28842));
            header = String.Format(bbyqmos.zjpcvcwr(28830), header);
        }

        return header;
    }

    /// <summary>
    /// Does nothing for an empty value; otherwise puts the formatted header back through
    /// ReplaceHeader.
    /// </summary>
    private static void RestoreCustomHeader(ref SmtpMail mail, string header)
    {
        if (String.IsNullOrEmpty(header))
        {
            return;
        }

        mail.Headers.ReplaceHeader(header);
    }

    /// <summary>
    /// Starts with a fixed text. The host is added only when it is non-blank, and is trimmed. Every
    /// other field is always appended, even when empty: enums as int values, EHLO as 1 or 0, and
    /// the server and SOCKS credentials as given.
    /// </summary>
    private static string BuildServerParameters(ref SmtpServer server)
    {
        StringBuilder stringBuilder = new StringBuilder();

        stringBuilder.Append(bbyqmos.zjpcvcwr(28813));

        if (server.Server.Trim().Length > 0)
        {
            stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(28699), server.Server.Trim()));
        }

        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(28684), server.Port));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(28778), server.User));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(28797), server.Password));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(28763), server.MailFrom));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(28744), server.HeloDomain));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(29603), (server.EHLO) ? 1 : 0));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(29262), (int)server.ConnectType));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(32139), (int)server.AuthType));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(31721), server.SocksProxyServer));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(31489), server.SocksProxyPort));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(31608), server.SocksProxyUser));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(29235), server.SocksProxyPassword));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(31694), (int)server.ProxyProtocol));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(31743), (int)server.Protocol));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(29599), server.Alias));
        stringBuilder.Append(String.Format(bbyqmos.zjpcvcwr(31526), server.Drafts));

        return stringBuilder.ToString();
    }

    private static byte[] BuildRequestData(SmtpClient client, SmtpServer server, SmtpMail mail)
    {
        string dkimParameter;
        DkimConfig dkimConfig;

        // Parts are added to the builder in order: server parameters, custom header, DKIM
        // parameter, client parameters, then the encoded content.
        zbbyqmmu builder = new zbbyqmmu();

        if (server != null)
        {
            // Validate runs before anything on the mail is changed, so if it throws, the mail is
            // left untouched.
            server.Validate();
            builder.zusphfeg((zbbyqmmt)BuildServerParameters(ref server));
        }

        string customHeader = ExtractCustomHeader(ref mail);
        builder.zusphfeg((zbbyqmmt)customHeader);

        dkimParameter = BuildDkimParameter(ref mail);
        builder.zusphfeg((zbbyqmmt)dkimParameter);
        dkimConfig = mail.DkimSignerConfig;
        try
        {
            // EncodedContent is read while DkimSignerConfig is null and the custom header is
            // removed. Both therefore stay out of the encoded message and are sent only as
            // separate parameters.
            mail.DkimSignerConfig = null;
            builder.zusphfeg((zbbyqmmt)BuildClientParameters(ref client, ref mail));
            builder.zusphfei(mail.EncodedContent);
        }
        finally
        {
            // Runs even when building throws, so the caller's mail gets its header and DKIM config
            // back.
            RestoreCustomHeader(ref mail, customHeader);
            mail.DkimSignerConfig = dkimConfig;
        }
        return builder.zusphfek().zgrbwhyg;
    }
}
