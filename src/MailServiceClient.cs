/*
 * Packs an SMTP client, server and mail into one byte package and hands it to a mail service,
 * either by posting it over HTTP to a web service or through a zexxurii instance. BuildPackage
 * appends server settings, a command taken from one mail header, DKIM settings, client settings
 * and the encoded mail content, in that order. While it does so, it removes that header and the
 * DKIM signer config from the mail and restores both in a finally block. SendByWebService wraps
 * the package in a request body, posts it through PostRequest and reads a status node from the XML
 * reply, throwing SmtpServerException unless the status matches. SubmitToService and SubmitCommand
 * make the same sequence of zexxurii calls and differ only in what they pass: the package or a
 * formatted command string.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using EASendMail;

/// <summary>
/// All members are static; the only mutable state touched is ServicePointManager's process-wide
/// settings.
/// </summary>
internal class MailServiceClient
{
    public static void SendByWebService(SmtpClient client, SmtpServer server, SmtpMail mail, string serviceName, string serviceUrl, string user, string password)
    {
        // The package is built first, so a failing server.Validate() throws before anything is
        // sent.
        byte[] content_bytes = BuildPackage(client, server, mail);
        StringBuilder sb = new StringBuilder();

        sb.Append(string.Format(exxurir.zgmntffc(14260), Array.Empty<object>()));

        if (!string.IsNullOrEmpty(serviceName))
        {
            sb.Append(string.Format(exxurir.zgmntffc(14061), serviceName));
        }

        sb.Append(exxurir.zgmntffc(14013));

        sb.Append(zexxurhp.zgugxarr(content_bytes, 0, content_bytes.Length, true, 76));

        sb.Append(exxurir.zgmntffc(11729));

        sb.Append(string.Format(exxurir.zgmntffc(10621), Array.Empty<object>()));

        // content_bytes is reused: from here on it holds the UTF-8 request text that wraps the
        // package, not the raw package.
        content_bytes = Encoding.UTF8.GetBytes(sb.ToString());

        string response = PostRequest(serviceUrl, user, password, content_bytes);

        XmlDocument doc = new XmlDocument();
        // LoadXml throws XmlException if the reply is not well-formed XML, and that exception
        // reaches the caller.
        doc.LoadXml(response);

        XmlNode root_node = doc.DocumentElement;
        XmlNode node = root_node.SelectSingleNode(exxurir.zgmntffc(11768));

        if (node == null)
        {
            // A reply with no status node raises a plain Exception rather than
            // SmtpServerException.
            throw new Exception(exxurir.zgmntffc(11725));
        }

        string status = node.InnerText.Trim(exxurir.zgmntffc(12057).ToCharArray());
        // The case-insensitive comparison covers only the length of the expected text, so a status
        // that starts with it and has more characters after it also returns as success.
        if (string.Compare(status, 0, exxurir.zgmntffc(12060), 0, exxurir.zgmntffc(12060).Length, true) == 0)
        {
            return;
        }

        node = root_node.SelectSingleNode(exxurir.zgmntffc(12041));
        // This default is used only when the reply has no description node.
        string statusDescription = exxurir.zgmntffc(12267);
        if (node != null)
        {
            statusDescription = node.InnerText;
        }
        throw new SmtpServerException(status, statusDescription);
    }

    /// <summary>
    /// Keeping one delegate instance lets the removal in ConfigureSecurityProtocol match the
    /// handler added by an earlier call, because delegate removal compares by equality.
    /// </summary>
    private static readonly RemoteCertificateValidationCallback certificateValidation =
        (sender, certificate, chain, sslPolicyErrors) =>
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        };

    private static void ConfigureSecurityProtocol()
    {
        // This replaces the allowed protocols for every later request in the process, not just
        // this one.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
            SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

        // One shared handler is added to the process-wide callback after removing any earlier
        // copy of it, so repeated sends do not keep adding handlers. Certificates are accepted
        // only when there are no policy errors.
        ServicePointManager.ServerCertificateValidationCallback -= certificateValidation;
        ServicePointManager.ServerCertificateValidationCallback += certificateValidation;
    }

    private static string PostRequest(string url, string user, string password, byte[] content)
    {
        ConfigureSecurityProtocol();

        // The as cast yields null for a URL whose scheme does not produce an HttpWebRequest.
        HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
        // Credentials are set only when both user and password are non-empty; otherwise the
        // request carries none.
        if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
        {
            string domain = "";
            // The user is split at the first separator. For example, with the separator at index 6
            // of a 12-character user, the domain is characters 0–5 and the user name is characters
            // 7–11.
            int pos = user.IndexOf(exxurir.zgmntffc(12166));
            if (pos != -1)
            {
                domain = user.Substring(0, pos);
                user = user.Substring(pos + 1);

                req.Credentials = new NetworkCredential(user, password, domain);
            }
            else
            {
                req.Credentials = new NetworkCredential(user, password);
            }
        }

        req.Method = exxurir.zgmntffc(11903);
        req.ContentType = exxurir.zgmntffc(11890);
        // ContentLength must be set before GetRequestStream and must equal the byte count written
        // below.
        req.ContentLength = content.Length;

        using (Stream reqStream = req.GetRequestStream())
        {
            reqStream.Write(content, 0, content.Length);
        }

        // GetResponse throws WebException for error HTTP statuses, so those replies never reach
        // the XML parsing.
        HttpWebResponse resp = req.GetResponse() as HttpWebResponse;
        using (Stream respStream = resp.GetResponseStream())
        {
            using (StreamReader sr = new StreamReader(respStream, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// No reply is read or checked here, unlike SendByWebService.
    /// </summary>
    public static void SubmitToService(SmtpClient client, SmtpServer server, SmtpMail mail, string serviceName)
    {
        zexxurii smtp_cmd = new zexxurii();

        smtp_cmd.ztsmgecq();
        smtp_cmd.ztsmgecv();

        if (!string.IsNullOrEmpty(serviceName))
        {
            smtp_cmd.ztsmgecs(serviceName);
        }

        smtp_cmd.ztsmgecx(zexxurii.zbbaykcl.zayxsvsi, BuildPackage(client, server, mail));

        smtp_cmd.ztsmgecv();

        // An empty zayxsvsm payload follows the content, as it also does in SubmitCommand.
        smtp_cmd.ztsmgecx(zexxurii.zbbaykcl.zayxsvsm, new byte[]{});

        smtp_cmd.ztsmgecr();
    }

    public static void SubmitCommand(string command, string serviceName)
    {
        zexxurii smtp_cmd = new zexxurii();
        smtp_cmd.ztsmgecq();
        smtp_cmd.ztsmgecv();

        if (!string.IsNullOrEmpty(serviceName))
        {
            smtp_cmd.ztsmgecs(serviceName);
        }

        // Trim with a character array strips those characters from both ends of the command before
        // it is formatted.
        string msg = string.Format(exxurir.zgmntffc(22680), command.Trim(exxurir.zgmntffc(23387).ToCharArray()));

        smtp_cmd.ztsmgecx(zexxurii.zbbaykcl.zayxsvsn, Encoding.UTF8.GetBytes(msg));

        smtp_cmd.ztsmgecv();

        smtp_cmd.ztsmgecx(zexxurii.zbbaykcl.zayxsvsm, new byte[] { });

        smtp_cmd.ztsmgecr();
    }

    private static string BuildDkimSettings(ref SmtpMail mail)
    {
        if (mail.DkimSignerConfig == null)
        {
            // return empty string
            return "";
        }

        string str = mail.DkimSignerConfig.ToJson();
        string base64Str = System.Convert.ToBase64String(
            Encoding.UTF8.GetBytes(str), System.Base64FormattingOptions.None);

        // The signer config is serialized to JSON and then base64-encoded without line breaks
        // before it is placed in the format string.
        return string.Format(exxurir.zgmntffc(23351), base64Str);
    }

    private static string BuildClientSettings(ref SmtpClient client, ref SmtpMail mail)
    {
        StringBuilder sb = new StringBuilder();

        if (client.BindEndPoint != null)
        {
            System.Net.IPEndPoint ipEP = client.BindEndPoint as System.Net.IPEndPoint;
            // Only the bound address is written; the endpoint's port is dropped.
            sb.Append(string.Format(exxurir.zgmntffc(23512), ipEP.Address.ToString()));
        }

        if (client.BindEndPoint6 != null)
        {
            System.Net.IPEndPoint ipEP = client.BindEndPoint6 as System.Net.IPEndPoint;
            sb.Append(string.Format(exxurir.zgmntffc(23484), ipEP.Address.ToString()));
        }

        // IPv4Only is the one policy value that is left out; every other policy is written as its
        // integer value.
        if (client.IPv6Policy != IPv6Policy.IPv4Only )
        {
            sb.Append(string.Format(exxurir.zgmntffc(23458), (int)client.IPv6Policy));
        }

        if (client.LogFileName.Length > 0)
        {
            sb.Append(string.Format(exxurir.zgmntffc(23446), client.LogFileName));
        }

        sb.Append(string.Format(exxurir.zgmntffc(23163), (client.SaveCopy ? exxurir.zgmntffc(23143) : exxurir.zgmntffc(23145))));

        sb.Append(string.Format(exxurir.zgmntffc(23130), mail.Charset));
        sb.Append(string.Format(exxurir.zgmntffc(23113), (int)mail.DeliveryNotification));
        sb.Append(string.Format(exxurir.zgmntffc(23085), (mail.IgnoreDeliveryNotificationError? 1 : 0)));

        // The return-path entry is added only when the mail has no non-blank header for that key.
        // It uses ReturnPath, falling back to From when ReturnPath has an empty address.
        if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(exxurir.zgmntffc(23055)).Trim()))
        {
            sb.Append(string.Format(exxurir.zgmntffc(23046), (mail.ReturnPath.Address.Length == 0) ? mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset) : mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        // The recipient list is written only when the matching header is blank.
        if (string.IsNullOrEmpty(mail.Headers.GetValueOfKey(exxurir.zgmntffc(23286)).Trim()))
        {
            sb.Append(string.Format(exxurir.zgmntffc(23276), mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        return sb.ToString();
    }

    private static string TakeCommandFrom(ref SmtpMail mail)
    {
        // When the header is non-empty it is removed from the mail, and the value is returned
        // wrapped in a format string. That formatted string, not the raw value, is what
        // BuildPackage later passes to RestoreHeader.
        string cmdFrom = mail.Headers.GetValueOfKey(exxurir.zgmntffc(23880)).Trim();
        if (!string.IsNullOrEmpty(cmdFrom))
        {
            mail.Headers.RemoveKey(exxurir.zgmntffc(23880));
            cmdFrom = string.Format(exxurir.zgmntffc(20762), cmdFrom);
        }

        return cmdFrom;
    }

    private static void RestoreHeader(ref SmtpMail mail, string header)
    {
        // An empty string means TakeCommandFrom removed nothing, so there is nothing to put back.
        if (string.IsNullOrEmpty(header))
        {
            return;
        }

        mail.Headers.ReplaceHeader(header);
    }

    private static string BuildServerSettings(ref SmtpServer server)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(exxurir.zgmntffc(20984));

        // The server name is added only when it is not blank. All later fields are written
        // unconditionally, with enums as integers and booleans as 1 or 0.
        if (server.Server.Trim().Length > 0)
        {
            sb.Append(string.Format(exxurir.zgmntffc(22079), server.Server.Trim()));
        }

        sb.Append(string.Format(exxurir.zgmntffc(22056), server.Port));
        sb.Append(string.Format(exxurir.zgmntffc(22257), server.User));
        sb.Append(string.Format(exxurir.zgmntffc(22242), server.Password));
        sb.Append(string.Format(exxurir.zgmntffc(22028), server.MailFrom));
        sb.Append(string.Format(exxurir.zgmntffc(22041), server.HeloDomain));
        sb.Append(string.Format(exxurir.zgmntffc(22231), (server.EHLO ? 1 : 0)));

        sb.Append(string.Format(exxurir.zgmntffc(22166), (int)server.ConnectType));
        sb.Append(string.Format(exxurir.zgmntffc(19112), (int)server.AuthType));
        sb.Append(string.Format(exxurir.zgmntffc(18802), server.SocksProxyServer));
        sb.Append(string.Format(exxurir.zgmntffc(22208), server.SocksProxyPort));
        sb.Append(string.Format(exxurir.zgmntffc(22191), server.SocksProxyUser));
        sb.Append(string.Format(exxurir.zgmntffc(19085), server.SocksProxyPassword));
        sb.Append(string.Format(exxurir.zgmntffc(19136), (int)server.ProxyProtocol));

        sb.Append(string.Format(exxurir.zgmntffc(19816), (int)server.Protocol));
        sb.Append(string.Format(exxurir.zgmntffc(19101), server.Alias));
        sb.Append(string.Format(exxurir.zgmntffc(19805), server.Drafts));
        
        return sb.ToString();
    }


    private static byte[] BuildPackage(SmtpClient client, SmtpServer server, SmtpMail mail)
    {
        zexxurgt package = new zexxurgt();

        if (server != null)
        {
            // A null server adds no server section at all; a non-null server must pass Validate
            // before its settings are read.
            server.Validate();

            package.zboegdvh((zexxurgs)BuildServerSettings(ref server));
        }

        // The result is appended to the package even when empty, as the DKIM string is too.
        string cmdFrom = TakeCommandFrom(ref mail);

        package.zboegdvh((zexxurgs)cmdFrom);

        string dkimSettings = BuildDkimSettings(ref mail);

        package.zboegdvh((zexxurgs)dkimSettings);

        DkimConfig dkimOrig = mail.DkimSignerConfig;
        try
        {
            // The signer config is nulled while client settings and EncodedContent are read,
            // because its settings were already packed as their own entry above.
            mail.DkimSignerConfig = null;

            package.zboegdvh((zexxurgs)BuildClientSettings(ref client, ref mail));

            package.zboegdvj(mail.EncodedContent);
        }
        finally
        {
            RestoreHeader(ref mail, cmdFrom);

            // This restore also runs if packing throws, so an exception here does not leave the
            // mail without its signer config and the removed header.
            mail.DkimSignerConfig = dkimOrig;
        }

        return package.zboegdvl().zpxfeiud;
    }
}
