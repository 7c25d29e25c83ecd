/*
 * Builds a request payload from an EASendMail client, server and message, then delivers it either
 * by HTTP POST to a web service or through a zdbwwhdo object. BuildRequestData collects server
 * settings, a header line detached from the message, a DKIM line, client and message option lines
 * and the encoded message into a zdbwwhbz builder. While the message is encoded, the mail object
 * temporarily loses that header and its DKIM config, and both are put back afterwards.
 * PostToWebService wraps the payload in a text body and reads an XML reply. It returns only when
 * the reply carries the expected status and throws otherwise.
 */
using System;
using System.Net;
using System.Xml;
using System.Text;
using System.IO;

internal class MailServiceBridge
{
    /// <summary>
    /// The payload comes first and is embedded in the body. The whole body is UTF-8 encoded and
    /// posted. The reply must be XML, or LoadXml throws. A missing status node raises a plain
    /// Exception, while any status other than the expected one raises SmtpServerException.
    /// </summary>
    public static void PostToWebService(EASendMail.SmtpClient client,
        EASendMail.SmtpServer server,
        EASendMail.SmtpMail mail,
        string serviceKey, string url, string user, string password)
    {
        byte[] array1;
        string ls1;
        StringBuilder m1;
        XmlDocument loXmlDoc;
        XmlNode loXmlRoot;

        m1 = new StringBuilder();
        // array1 is reused: here it holds the raw payload, and later the encoded request body.
        array1 = BuildRequestData(client, server, mail);

        m1.Append(dbwwhdx.zwpxxbil(19071));
        m1.Append(String.Format(dbwwhdx.zwpxxbil(18664)));

        // The service key part is added only when a key is given. An empty key leaves it out.
        if (!string.IsNullOrEmpty(serviceKey))
        {
            m1.Append(String.Format(dbwwhdx.zwpxxbil(18570), (object)serviceKey));
        }

        m1.Append(dbwwhdx.zwpxxbil(18861));
        // The raw payload bytes are passed through zdbwwhcv.zhghcczc with a width argument of 76,
        // and its text becomes the middle of the body.
        m1.Append(zdbwwhcv.zhghcczc(array1, 0, array1.Length, true, 76));
        m1.Append(dbwwhdx.zwpxxbil(18814));
        m1.Append(String.Format(dbwwhdx.zwpxxbil(18782)));

        array1 = System.Text.Encoding.UTF8.GetBytes(m1.ToString());

        ls1 = HttpPost(url, user, password, array1);
        loXmlDoc = new XmlDocument();
        loXmlDoc.LoadXml(ls1);
        loXmlRoot = loXmlDoc.DocumentElement;

        XmlNode loXmlCode = loXmlRoot.SelectSingleNode(dbwwhdx.zwpxxbil(18865));

        if (loXmlCode == null)
        {
            throw new Exception(dbwwhdx.zwpxxbil(20185));
        }

        String smtpStatus = loXmlCode.InnerText.Trim(dbwwhdx.zwpxxbil(20198).ToCharArray());
        // The compare covers only the length of the expected text and ignores case, so a status
        // that starts with it succeeds even if longer. A status shorter than the expected text
        // never matches.
        if (String.Compare(smtpStatus, 0, dbwwhdx.zwpxxbil(20217), 0, (dbwwhdx.zwpxxbil(20217)).Length, true) == 0)
        {
            // Finish successfully
            return;
        }

        loXmlCode = loXmlRoot.SelectSingleNode(dbwwhdx.zwpxxbil(20124));
        // This default text is used when the reply has no text node.
        String statusText = dbwwhdx.zwpxxbil(19556);
        if (loXmlCode != null)
        {
            statusText = loXmlCode.InnerText;
        }

        throw new EASendMail.SmtpServerException(smtpStatus, statusText);
    }

    /// <summary>
    /// Sets the protocol for the whole process, so every later WebRequest in the application is
    /// affected, not just this post.
    /// </summary>
    private static void ConfigureSecurityProtocol()
    {
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Credentials are attached only when both user and password are non-empty. The body is written
    /// before the response is read, and the response is read fully as UTF-8. Error statuses from
    /// GetResponse propagate to the caller.
    /// </summary>
    private static string HttpPost(string url, string user, string password, byte[] data)
    {
        int lnIndex;

        ConfigureSecurityProtocol();
        var httpReq = WebRequest.Create(url) as HttpWebRequest;

        if (!string.IsNullOrEmpty(user))
        {
            if (!string.IsNullOrEmpty(password))
            {
                string host = "";
                // The user text is split at the first separator: if the separator sits at index 4,
                // characters 0–3 become the domain and characters from 5 on become the user name.
                lnIndex = user.IndexOf(dbwwhdx.zwpxxbil(19859));
                if (lnIndex != -1)
                {
                    host = user.Substring(0, lnIndex);
                    user = user.Substring(lnIndex + 1);
                }

                // An empty domain uses the two-argument credential. Otherwise the domain is passed
                // as well.
                httpReq.Credentials = host.Length == 0 ? new NetworkCredential(user, password) : new NetworkCredential(user, password, host);
            }
        }

        httpReq.Method = dbwwhdx.zwpxxbil(19713);
        httpReq.ContentType = dbwwhdx.zwpxxbil(19716);
        // ContentLength equals the byte count written below. The two must agree for the request to
        // complete.
        httpReq.ContentLength = data.Length;

        using (var reqStream = httpReq.GetRequestStream())
            reqStream.Write(data, 0, data.Length);

        using (var responseStream = (httpReq.GetResponse() as HttpWebResponse).GetResponseStream())
        using (var stReader = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8))
        {
            string result = stReader.ReadToEnd();
            return result;
        }
    }

    /// <summary>
    /// Uses the same call order on zdbwwhdo as SubmitCommand. The built payload goes under
    /// zhrcorgf, and an empty zhrcorgj entry follows before zbtjxrqi.
    /// </summary>
    public static void SubmitToService(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail, string serviceKey)
    {
        zdbwwhdo o = new zdbwwhdo();
        o.zbtjxrqh();
        o.zbtjxrqm();

        if (!string.IsNullOrEmpty(serviceKey))
        {
            o.zbtjxrqj(serviceKey);
        }

        o.zbtjxrqo(zdbwwhdo.zaqfkucf.zhrcorgf, BuildRequestData(client, server, mail));
        o.zbtjxrqm();
        o.zbtjxrqo(zdbwwhdo.zaqfkucf.zhrcorgj, new byte[0]);
        o.zbtjxrqi();
    }

    public static void SubmitCommand(string value, string serviceKey)
    {
        zdbwwhdo o = new zdbwwhdo();

        o.zbtjxrqh();
        o.zbtjxrqm();

        if (!string.IsNullOrEmpty(serviceKey))
        {
            o.zbtjxrqj(serviceKey);
        }

        // The value is trimmed of a character set before formatting. A null value throws here.
        string msg1 = string.Format(dbwwhdx.zwpxxbil(21456), value.Trim(dbwwhdx.zwpxxbil(21379).ToCharArray()));
        o.zbtjxrqo(zdbwwhdo.zaqfkucf.zhrcorgk, System.Text.Encoding.UTF8.GetBytes(msg1));
        o.zbtjxrqm();
        o.zbtjxrqo(zdbwwhdo.zaqfkucf.zhrcorgj, new byte[0]);
        o.zbtjxrqi();
    }

    /// <summary>
    /// Returns an empty string when the message has no DKIM config. Otherwise the config's JSON is
    /// UTF-8 encoded and Base64 wrapped; for example, 3 bytes of JSON become 4 Base64 characters.
    /// </summary>
    private static string BuildDkimLine(ref EASendMail.SmtpMail mail)
    {
        if (mail.DkimSignerConfig == null)
        {
            return "";
        }

        String json = mail.DkimSignerConfig.ToJson();
        String param = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        return String.Format(dbwwhdx.zwpxxbil(21358), param);
    }

    /// <summary>
    /// Some lines are conditional: bind addresses only when set, the IPv6 policy only when not
    /// Disabled, and the log file only when named. The save-copy, charset and notification lines
    /// are always written, with flags as 1 or 0 and enums as integers.
    /// </summary>
    private static string BuildClientLines(ref EASendMail.SmtpClient client, ref EASendMail.SmtpMail mail)
    {

        StringBuilder sb = new StringBuilder();
        if (client.BindEndPoint != null)
        {
            System.Net.IPEndPoint inpoint = client.BindEndPoint as System.Net.IPEndPoint;

            sb.Append(String.Format(dbwwhdx.zwpxxbil(21278),
                inpoint.Address.ToString()));
        }

        if (client.BindEndPoint6 != null)
        {
            System.Net.IPEndPoint inpoint = client.BindEndPoint6 as System.Net.IPEndPoint;

            sb.Append(String.Format(dbwwhdx.zwpxxbil(20634),
                inpoint.Address.ToString()));
        }

        if (client.IPv6Policy != EASendMail.IPv6PolicyOption.Disabled)
        {
            sb.Append(String.Format(dbwwhdx.zwpxxbil(20648),
                (int)client.IPv6Policy));
        }

        if (client.LogFileName.Length > 0)
        {
            sb.Append(String.Format(dbwwhdx.zwpxxbil(20668),
                client.LogFileName));
        }

        sb.Append(String.Format(dbwwhdx.zwpxxbil(20545),
            client.SaveCopy ? dbwwhdx.zwpxxbil(20588) : dbwwhdx.zwpxxbil(20586)));

        sb.Append(String.Format(dbwwhdx.zwpxxbil(20583), mail.Charset));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(20501), (int)mail.DeliveryNotification));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(20493), mail.IgnoreDeliveryNotificationError ? 1 : 0));

        // A return-path line is added only when the message has no value for this header. It uses
        // ReturnPath when its address is non-empty, else From.
        if (String.IsNullOrEmpty(mail.Headers.GetValueOfKey(dbwwhdx.zwpxxbil(20598)).Trim()))
        {
            sb.Append(String.Format(dbwwhdx.zwpxxbil(20535),
                (mail.ReturnPath.Address.Length == 0 ?
                mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset) :
                mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset))));
        }

        // A recipients line is added only when the message has no value for this header.
        if (String.IsNullOrEmpty(mail.Headers.GetValueOfKey(dbwwhdx.zwpxxbil(20935)).Trim()))
        {
            sb.Append(String.Format(dbwwhdx.zwpxxbil(20957),
                mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// When the header has a value, it is removed from the message and returned inside a formatted
    /// line. When absent, the empty string is returned and nothing is removed. The same string is
    /// later given to RestoreHeader.
    /// </summary>
    private static string DetachFromHeader(ref EASendMail.SmtpMail mail)
    {
        string from = mail.Headers.GetValueOfKey(dbwwhdx.zwpxxbil(20836)).Trim();

        if (!String.IsNullOrEmpty(from))
        {
            mail.Headers.RemoveKey(dbwwhdx.zwpxxbil(20836));
            from = String.Format(dbwwhdx.zwpxxbil(22199), from);
        }

        return from;
    }

    private static void RestoreHeader(ref EASendMail.SmtpMail mail, string header)
    {
        // An empty string means DetachFromHeader removed nothing, so there is nothing to put back.
        if (String.IsNullOrEmpty(header))
        {
            return;
        }

        mail.Headers.ReplaceHeader(header);
    }

    /// <summary>
    /// Starts with fixed text. The server name line appears only when the trimmed name is
    /// non-blank; every other setting is always written, enums as integers.
    /// </summary>
    private static string BuildServerLines(ref EASendMail.SmtpServer server)
    {
        StringBuilder sb = new StringBuilder();

        sb.Append(dbwwhdx.zwpxxbil(22064));
        if (server.Server.Trim().Length > 0)
        {
            sb.Append(String.Format(dbwwhdx.zwpxxbil(22506), server.Server.Trim()));
        }

        sb.Append(String.Format(dbwwhdx.zwpxxbil(22418), server.Port));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(23253), server.User));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(23270), server.Password));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(23179), server.MailFrom));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(21705), server.HeloDomain));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(21985), server.EHLO ? 1 : 0));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(22276), (int)server.ConnectType));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(22383), (int)server.AuthType));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(22318), server.SocksProxyServer));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(21724), server.SocksProxyPort));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(21839), server.SocksProxyUser));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(21764), server.SocksProxyPassword));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(22396), (int)server.ProxyProtocol));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(22362), (int)server.Protocol));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(21907), server.Alias));
        sb.Append(String.Format(dbwwhdx.zwpxxbil(21756), server.Drafts));
        return sb.ToString();
    }

    /// <summary>
    /// Validate runs before anything is appended, so a failing server stops the build early. A null
    /// server simply omits the server lines. Parts are appended in a fixed order: server lines,
    /// detached header line, DKIM line, client lines, then the encoded message.
    /// </summary>
    private static byte[] BuildRequestData(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail)
    {
        zdbwwhbz builder = new zdbwwhbz();

        if (server != null)
        {
            server.Validate();
            builder.zdquvtrz((zdbwwhby)BuildServerLines(ref server));
        }

        // The header must be detached before EncodedContent is read, so that the encoded message
        // is produced without it.
        string ofrom = DetachFromHeader(ref mail);
        builder.zdquvtrz((zdbwwhby)ofrom);

        // The DKIM line is built before the config is cleared below, since BuildDkimLine reads
        // that config.
        string odkimsignertext = BuildDkimLine(ref mail);
        builder.zdquvtrz((zdbwwhby)odkimsignertext);

        EASendMail.DkimConfig config = mail.DkimSignerConfig;

        try
        {
            // Clear the DKIM config so the MIME data is generated without a signature
            mail.DkimSignerConfig = null;
            builder.zdquvtrz((zdbwwhby)BuildClientLines(ref client, ref mail));
            builder.zdquvtsb(mail.EncodedContent);
        }
        finally
        {
            // The mail object is handed back with its header and DKIM config as they were before the
            // call. These restores also run when building the client lines or the message throws.
            RestoreHeader(ref mail, ofrom);
            mail.DkimSignerConfig = config;
        }

        // The builder's result, via zdquvtsd and its zpylsmcx member, is returned as the payload
        // bytes.
        return builder.zdquvtsd().zpylsmcx;
    }
}
