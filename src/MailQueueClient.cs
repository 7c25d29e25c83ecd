/*
 * Hands an EASendMail message to a queue for later delivery, either by HTTP POST to a remote
 * endpoint or through an InstancePipeClient to a local service, and can cancel a queued item over
 * the same pipe. Both send paths share BuildPayload, which joins text sections for the server, a
 * removed header, DKIM settings and client options, then appends the encoded message bytes. The
 * remote path wraps that payload in Base64 inside a request document, posts it with optional
 * domain-qualified credentials and reads an XML reply whose code either passes or becomes an
 * exception. The mail object is changed while the payload is built, and its header and DKIM config
 * are put back in a finally block.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using EASendMail;

internal class MailQueueClient
{
    /// <summary>
    /// The payload is built first, so server.Validate can throw before any network call. The
    /// request text has fixed parts from hdrvvqk.zowyhdpz around the Base64 payload, and the extra
    /// part is added only when extra is non-empty. A success code returns normally; every other
    /// outcome throws.
    /// </summary>
    public static void PostToRemoteQueue(SmtpClient client, SmtpServer server, SmtpMail mail, string extra, string url, string user, string password)
    {
        StringBuilder request = default(StringBuilder);
        string response = default(string);

        XmlNode root = default(XmlNode);
        XmlNode node = default(XmlNode);

        byte[] payload = BuildPayload(client, server, mail);

        request = new StringBuilder();

        request.Append(hdrvvqk.zowyhdpz(30724));
        request.Append(String.Format(hdrvvqk.zowyhdpz(30754)));

        if (!String.IsNullOrEmpty(extra))
        {
            request.Append(String.Format(hdrvvqk.zowyhdpz(30824), extra));
        }

        request.Append(hdrvvqk.zowyhdpz(32501));
        request.Append(Base64Codec.Encode(payload, 0, payload.Length, true, 76));
        request.Append(hdrvvqk.zowyhdpz(29395));
        request.Append(String.Format(hdrvvqk.zowyhdpz(32506)));

        // The payload variable is reused for the whole request body, UTF-8 encoded, and
        // PostRequest sends these bytes unchanged.
        payload = Encoding.UTF8.GetBytes(request.ToString());
        response = PostRequest(url, user, password, payload);
        // Load xml response
        XmlDocument xmlDoc = new XmlDocument();
        // A null resolver keeps LoadXml from fetching any external DTD or entity that the response
        // refers to.
        xmlDoc.XmlResolver = null;
        xmlDoc.LoadXml(response);

        root = xmlDoc.DocumentElement;
        node = root.SelectSingleNode(hdrvvqk.zowyhdpz(29490));

        // A response without the code node throws a plain Exception rather than
        // SmtpServerException, so callers that catch only the latter will not catch it.
        if (node == null)
        {
            throw new Exception(hdrvvqk.zowyhdpz(29566));
        }

        // A fixed set of characters is trimmed from both ends of the code before the comparison.
        string code = node.InnerText.Trim(hdrvvqk.zowyhdpz(29523).ToCharArray());

        // This is a case-insensitive prefix test: the length is that of the expected string, so a
        // code equal to it or starting with it passes, and a shorter code fails.
        if (String.Compare(code, 0, hdrvvqk.zowyhdpz(29529), 0, hdrvvqk.zowyhdpz(29529).Length, true) == 0)
        {
            // no error, successful response
            return;
        }

        node = root.SelectSingleNode(hdrvvqk.zowyhdpz(29505));

        // This default description is used when the reply has no description node.
        string description = hdrvvqk.zowyhdpz(29681);
        if (node != null)
            description = node.InnerText;

        throw new SmtpServerException(code, description);
    }
    /// <summary>
    /// Accepts a server certificate only when the platform reports no SSL policy errors, so
    /// self-signed certificates and mismatched names fail the request.
    /// </summary>
    private static readonly RemoteCertificateValidationCallback ValidateCertificate = (sender, certificate, chain, errors) =>
    {
        return errors == SslPolicyErrors.None;
    };
    /// <summary>
    /// ServicePointManager settings apply to the whole process, so this also sets the TLS versions
    /// and certificate check for every other HttpWebRequest. Removing the handler before adding it
    /// keeps a single registration even though this runs on every post.
    /// </summary>
    private static void ConfigureSecurity()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        ServicePointManager.ServerCertificateValidationCallback -= ValidateCertificate;
        ServicePointManager.ServerCertificateValidationCallback += ValidateCertificate;
    }
    /// <summary>
    /// Sends data as the request body and returns the whole response body decoded as UTF-8.
    /// </summary>
    private static string PostRequest(string url, string user, string password, byte[] data)
    {
        int index = default(int);

        ConfigureSecurity();

        HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
        // Credentials are set only when both user and password are non-empty; otherwise the
        // request is sent without them.
        if (!String.IsNullOrEmpty(user))
        {
            if (!String.IsNullOrEmpty(password))
            {
                string domain = "";
                // Splits at the first separator: for "dom" + separator + "name", domain becomes
                // "dom" and user becomes "name". A separator at position 0 leaves an empty domain,
                // so the two-argument credential is used with the part after it.
                index = user.IndexOf(hdrvvqk.zowyhdpz(28791));
                if (index != -1)
                {
                    domain = user.Substring(0, index);
                    user = user.Substring(index + 1);
                }

                webRequest.Credentials = (domain.Length != 0) ? new NetworkCredential(user, password, domain) : new NetworkCredential(user, password);
            }
        }
        webRequest.Method = hdrvvqk.zowyhdpz(30037);
        webRequest.ContentType = hdrvvqk.zowyhdpz(30032);
        // ContentLength has to equal the number of bytes written below, and it is set before
        // GetRequestStream is called.
        webRequest.ContentLength = data.Length;

        using (Stream requestStream = webRequest.GetRequestStream())
        {
            requestStream.Write(data, 0, data.Length);
        }

        // GetResponse throws WebException on error HTTP statuses, so only successful replies reach
        // the XML parsing in PostToRemoteQueue.
        using (Stream responseStream = (webRequest.GetResponse() as HttpWebResponse).GetResponseStream())
        {
            using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
    /// <summary>
    /// The pipe exchange runs in this order: connect, read the first reply, optionally check the
    /// instance named by extra, send the dump, read its reply, then send an empty heartbeat and
    /// close.
    /// </summary>
    public static void SendToLocalQueue(SmtpClient client, SmtpServer server, SmtpMail mail, string extra)
    {
        InstancePipeClient writer = new InstancePipeClient();

        writer.Connect();
        writer.ReadResponse();

        if (!String.IsNullOrEmpty(extra))
        {
            writer.CheckInstance(extra);
        }

        writer.SendRequest(InstancePipeClient.PipeAction.InstanceDump, BuildPayload(client, server, mail));

        writer.ReadResponse();

        writer.SendRequest(InstancePipeClient.PipeAction.Heartbeat, new byte[] { });

        writer.Close();
    }
    /// <summary>
    /// Uses the same pipe sequence as SendToLocalQueue, but the request carries a UTF-8 text built
    /// from value instead of a message payload.
    /// </summary>
    public static void CancelMail(string value, string extra)
    {
        InstancePipeClient writer = new InstancePipeClient();

        writer.Connect();
        writer.ReadResponse();

        if (!String.IsNullOrEmpty(extra))
        {
            writer.CheckInstance(extra);
        }

        // A fixed set of characters is trimmed from both ends of value before it is placed in the
        // text; a null value throws here.
        string text = String.Format(hdrvvqk.zowyhdpz(27200), value.Trim(hdrvvqk.zowyhdpz(27473).ToCharArray()));

        writer.SendRequest(InstancePipeClient.PipeAction.InstanceLogRow, Encoding.UTF8.GetBytes(text));

        writer.ReadResponse();

        writer.SendRequest(InstancePipeClient.PipeAction.Heartbeat, new byte[] { });

        writer.Close();
    }
    /// <summary>
    /// Returns an empty string when no DKIM signer is set, so BuildPayload adds nothing for it.
    /// Otherwise the config's JSON is UTF-8 encoded, Base64 encoded and placed in the section
    /// format.
    /// </summary>
    private static string BuildDkimSection(ref SmtpMail mail)
    {
        if (mail.DkimSignerConfig == null)
        {
            return "";
        }

        string json = mail.DkimSignerConfig.ToJson();
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

        return String.Format(hdrvvqk.zowyhdpz(27529), encoded);
    }

    /// <summary>
    /// Collects per-send options from client and mail. Some entries are conditional, but the
    /// save-copy, charset, delivery-notification and ignore-error entries are always written.
    /// </summary>
    private static string BuildClientSection(ref SmtpClient client, ref SmtpMail mail)
    {
        StringBuilder section = new StringBuilder();

        // set bind ip address
        if (client.BindEndPoint != null)
        {
            IPEndPoint endPoint = client.BindEndPoint as IPEndPoint;
            section.Append(String.Format(hdrvvqk.zowyhdpz(27593), endPoint.Address));
        }

        // set ipv6 bind ip address
        if (client.BindEndPoint6 != null)
        {
            IPEndPoint endPoint = client.BindEndPoint6 as IPEndPoint;
            section.Append(String.Format(hdrvvqk.zowyhdpz(26639), endPoint.Address));
        }

        // set ipv6 policy
        if ((int)client.IPv6Policy != 0)
        {
            // Only a nonzero policy is written, so the zero value produces no entry.
            section.Append(String.Format(hdrvvqk.zowyhdpz(26749), (int)client.IPv6Policy));
        }

        if (client.LogFileName.Length > 0)
        {
            section.Append(String.Format(hdrvvqk.zowyhdpz(26729), client.LogFileName));
        }

        section.Append(String.Format(hdrvvqk.zowyhdpz(26694), (client.SaveCopy) ? hdrvvqk.zowyhdpz(26814) : hdrvvqk.zowyhdpz(26804)));

        section.Append(String.Format(hdrvvqk.zowyhdpz(26852), mail.Charset));

        section.Append(String.Format(hdrvvqk.zowyhdpz(26835), (int)mail.DeliveryNotification));

        section.Append(String.Format(hdrvvqk.zowyhdpz(26933), (mail.IgnoreDeliveryNotificationError) ? 1 : 0));

        // A return address is added only when the mail's headers have no non-blank value for this
        // key. It is ReturnPath when its address is non-empty, otherwise From, and both are
        // encoded with the mail's header encoding and charset.
        if (String.IsNullOrEmpty(mail.Headers.GetValueOfKey(hdrvvqk.zowyhdpz(26925)).Trim()))
        {
            section.Append(String.Format(hdrvvqk.zowyhdpz(26900), (mail.ReturnPath.Address.Length == 0) ? mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset) : mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        // In the same way, the encoded recipient list is added only when this other header key has
        // no non-blank value.
        if (String.IsNullOrEmpty(mail.Headers.GetValueOfKey(hdrvvqk.zowyhdpz(26884)).Trim()))
        {
            section.Append(String.Format(hdrvvqk.zowyhdpz(27005), mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset)));
        }

        return section.ToString();
    }
    /// <summary>
    /// Removes the header from the mail so that EncodedContent, read later in BuildPayload, leaves
    /// it out, and returns it formatted as a section. When the header is absent or blank, it
    /// returns the trimmed empty value and leaves the headers as they are.
    /// </summary>
    private static string TakeHeaderSection(ref SmtpMail mail)
    {
        string header = mail.Headers.GetValueOfKey(hdrvvqk.zowyhdpz(26950)).Trim();

        if (!String.IsNullOrEmpty(header))
        {
            mail.Headers.RemoveKey(hdrvvqk.zowyhdpz(26950));
            header = String.Format(hdrvvqk.zowyhdpz(26956), header);
        }

        return header;
    }
    private static void RestoreHeader(ref SmtpMail mail, string header)
    {
        if (String.IsNullOrEmpty(header))
        {
            return;
        }

        // Passes the section text from TakeHeaderSection to ReplaceHeader.
        mail.Headers.ReplaceHeader(header);
    }
    /// <summary>
    /// Writes a fixed leading entry, the server name only when it is not blank after trimming, and
    /// every other setting unconditionally, including empty user, password and proxy values.
    /// </summary>
    private static string BuildServerSection(ref SmtpServer server)
    {
        StringBuilder section = new StringBuilder();

        section.Append(hdrvvqk.zowyhdpz(27040));

        if (server.Server.Trim().Length > 0)
        {
            section.Append(String.Format(hdrvvqk.zowyhdpz(27021), server.Server.Trim()));
        }

        section.Append(String.Format(hdrvvqk.zowyhdpz(27130), server.Port));

        section.Append(String.Format(hdrvvqk.zowyhdpz(25958), server.User));

        section.Append(String.Format(hdrvvqk.zowyhdpz(25171), server.Password));

        section.Append(String.Format(hdrvvqk.zowyhdpz(25865), server.MailFrom));

        section.Append(String.Format(hdrvvqk.zowyhdpz(25943), server.HeloDomain));

        section.Append(String.Format(hdrvvqk.zowyhdpz(25922), (server.EHLO) ? 1 : 0));

        section.Append(String.Format(hdrvvqk.zowyhdpz(26035), (int)server.ConnectType));

        section.Append(String.Format(hdrvvqk.zowyhdpz(26029), (int)server.AuthType));

        section.Append(String.Format(hdrvvqk.zowyhdpz(7528), server.SocksProxyServer));

        section.Append(String.Format(hdrvvqk.zowyhdpz(6994), server.SocksProxyPort));

        section.Append(String.Format(hdrvvqk.zowyhdpz(26103), server.SocksProxyUser));

        section.Append(String.Format(hdrvvqk.zowyhdpz(7669), server.SocksProxyPassword));

        section.Append(String.Format(hdrvvqk.zowyhdpz(7536), (int)server.ProxyProtocol));

        section.Append(String.Format(hdrvvqk.zowyhdpz(6917), (int)server.Protocol));

        section.Append(String.Format(hdrvvqk.zowyhdpz(6954), server.Alias));

        section.Append(String.Format(hdrvvqk.zowyhdpz(6975), server.Drafts));

        return section.ToString();
    }
    /// <summary>
    /// Sections go in this order: server, header, DKIM, client options, then the encoded message. A
    /// null server skips the server section, and Validate runs before the mail is touched, so an
    /// invalid server throws first.
    /// </summary>
    private static byte[] BuildPayload(SmtpClient client, SmtpServer server, SmtpMail mail)
    {
        string dkimSection = default(string);

        DkimConfig dkimConfig = default(DkimConfig);

        ByteBuffer builder = new ByteBuffer();

        if (server != null)
        {
            server.Validate();

            builder.Append(BuildServerSection(ref server));
        }

        // This has to run before EncodedContent is read inside the try block, because removing the
        // header is what keeps it out of the message bytes.
        string headerSection = TakeHeaderSection(ref mail);

        builder.Append(headerSection);

        dkimSection = BuildDkimSection(ref mail);

        builder.Append(dkimSection);

        dkimConfig = mail.DkimSignerConfig;

        // The DKIM config is cleared before the encoded content is read, so the signer settings
        // travel only in the DKIM section and not again inside the message. It is put back in finally.
        try
        {
            mail.DkimSignerConfig = null;

            builder.Append(BuildClientSection(ref client, ref mail));

            builder.Write(mail.EncodedContent);
        }
        finally
        {
            // The header is restored only if it was present, so an absent header stays absent.
            // Both restores also run when the client section or the content throws.
            RestoreHeader(ref mail, headerSection);

            mail.DkimSignerConfig = dkimConfig;
        }

        // ToBlock returns the collected buffer, and its Bytes are what both the pipe path and the
        // remote path send.
        return builder.ToBlock().Bytes;
    }
}
