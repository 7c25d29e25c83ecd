/*
 * Sends mail through a remote service by turning the server, client and message settings into one
 * byte buffer, then either wrapping it in an XML request that is posted over HTTP or handing it to
 * a zpceythb writer. BuildRequestData builds that buffer from the server, transfer, DKIM and
 * client fragments, followed by the encoded message. While doing so it detaches the transfer
 * header and DKIM config from the message and puts them back afterward. zxybjuoj posts the XML and
 * parses the reply, returning only when the error field matches the expected text and otherwise
 * throwing SmtpServerException. zxybjuom and zxybjuon make the same fixed sequence of writer calls
 * and differ only in the optional value and the payload.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace EASendMail
{
    /// <summary>
    /// SMTP utility
    /// </summary>
    internal class zpceythc
    {
        /// <summary>
        /// Send email directly
        /// </summary>
        /// <param name="client">SmtpClient</param>
        /// <param name="oServer">The smtp server to deliver the mail</param>
        /// <param name="oMail">an SmtpMail object represents the email</param>
        /// <param name="key">key of the request</param>
        /// <param name="uri">address of the service</param>
        /// <param name="user">user name of account for authentication if necessary</param>
        /// <param name="password">password of the account</param>
        public static void zxybjuoj(SmtpClient client, SmtpServer oServer, SmtpMail oMail, string key, string uri, string user, string password)
        {
            // The request buffer is built first so that the message's headers and DKIM config are
            // already restored before any network call starts.
            byte[] request = BuildRequestData(client, oServer, oMail);
            StringBuilder requestXml = new StringBuilder();
            requestXml.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            requestXml.Append(string.Format(pceythk.zvovwjul(3936)));

            // The key element is written only for a non-empty key, so a null or empty key leaves
            // the request without it.
            if (!string.IsNullOrEmpty(key))
                requestXml.Append($"<key>{key}</key>");

            requestXml.Append(@"<message>");
            // The raw request bytes are converted to text by the helper over their full length,
            // which lets the binary buffer sit inside the XML message element.
            requestXml.Append(zpceytgi.zypcydli(request, 0, request.Length, true, 76));
            requestXml.Append(@"</message>");
            requestXml.Append(@"</SmtpRequest>");

            // The finished XML is sent as UTF-8, matching the encoding declared in the prolog.
            request = Encoding.UTF8.GetBytes(requestXml.ToString());

            string responseXml = PostRequest(uri, user, password, request);

            XmlNode responseNode = null;
            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources referenced by the response are not fetched
            // while it is parsed.
            doc.XmlResolver = null;
            doc.LoadXml(responseXml);
            responseNode = doc.DocumentElement;

            XmlNode oNode = responseNode.SelectSingleNode(pceythk.zvovwjul(511));

            // A reply without the error node cannot be judged, so it is treated as a failure
            // rather than as success.
            if (oNode == null)
                throw new Exception(pceythk.zvovwjul(472));

            // Characters from the trim set are stripped from both ends before the comparison, so
            // padding around the value does not affect the check.
            string error = oNode.InnerText.Trim(pceythk.zvovwjul(293).ToCharArray());

            // Only the first N characters are compared, ignoring case, where N is the length of
            // the expected text. A value that merely starts with that text therefore counts as
            // success, and a value shorter than it fails.
            if (string.Compare(error, 0, pceythk.zvovwjul(317), 0, pceythk.zvovwjul(317).Length, true) == 0)
                return;

            oNode = responseNode.SelectSingleNode(pceythk.zvovwjul(1577));

            // A default description is used when the reply has no description node, so the
            // exception always carries some text.
            string description = pceythk.zvovwjul(1546);
            if (oNode != null)
                description = oNode.InnerText;

            throw new SmtpServerException(error, description);
        }

        private static void ConfigureSecurityProtocol()
        {
            // This setting is process-wide and replaces the previous value rather than adding to
            // it, so every later HTTPS connection in the process may use TLS 1.0, 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }


        private static string PostRequest(string uri, string user, string password, byte[] postData)
        {
            ConfigureSecurityProtocol();

            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;

            // Credentials are attached only when both user and password are non-empty, so either
            // one missing sends the request anonymously.
            if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
            {
                string domain = "";
                // The user value is split at the first separator: the text before it becomes the
                // domain and the text after it the account name. A value with no separator keeps
                // the whole text as the name.
                int pos = user.IndexOf(pceythk.zvovwjul(1628));
                if (pos != -1)
                {
                    domain = user.Substring(0, pos);
                    user = user.Substring(pos + 1);
                }

                request.Credentials = domain.Length == 0 ? new NetworkCredential(user, password) : new NetworkCredential(user, password, domain);
            }

            request.Method = pceythk.zvovwjul(6560);
            request.ContentType = pceythk.zvovwjul(6567);
            // ContentLength must equal the bytes written below, because the request stream expects
            // exactly that many bytes.
            request.ContentLength = postData.Length;

            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(postData, 0, postData.Length);
            }

            // For a non-success HTTP status, HttpWebRequest.GetResponse throws a WebException, so
            // only successful replies reach the reader.
            using (Stream stream = ((request.GetResponse()) as HttpWebResponse).GetResponseStream())
            {
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static void zxybjuom(SmtpClient client, SmtpServer oServer, SmtpMail oMail, string bouncedId)
        {
            zpceythb writer = new zpceythb();

            // zxybjuom and zxybjuon make the same call order: setup calls, the optional value, the
            // payload record, another zdwkdbdz, an empty zrkjvybj record, then zdwkdbdv.
            writer.zdwkdbdu();
            writer.zdwkdbdz();

            if (!string.IsNullOrEmpty(bouncedId))
                writer.zdwkdbdw(bouncedId);

            // The payload is the same buffer that zxybjuoj posts, tagged here with the zrkjvybf
            // record type.
            writer.zdwkdbeb(zpceythb.zkspgyou.zrkjvybf, BuildRequestData(client, oServer, oMail));

            writer.zdwkdbdz();
            writer.zdwkdbeb(zpceythb.zkspgyou.zrkjvybj, new byte[0]);
            writer.zdwkdbdv();
        }

        /// <summary>
        /// Delete message
        /// </summary>
        /// <param name="id">id of message</param>
        /// <param name="password">password of the account</param>
        public static void zxybjuon(string id, string password)
        {
            zpceythb writer = new zpceythb();

            writer.zdwkdbdu();
            writer.zdwkdbdz();

            if (!string.IsNullOrEmpty(password))
                writer.zdwkdbdw(password);
            // id must not be null, because Trim is called on it; characters from the trim set are
            // removed from both ends before it is formatted into the body.
            string body = string.Format(pceythk.zvovwjul(6424), id.Trim(pceythk.zvovwjul(6508).ToCharArray()));
            writer.zdwkdbeb(zpceythb.zkspgyou.zrkjvybk, Encoding.UTF8.GetBytes(body));
            writer.zdwkdbdz();
            writer.zdwkdbeb(zpceythb.zkspgyou.zrkjvybj, new byte[0]);
            writer.zdwkdbdv();
        }

        private static string BuildDkimConfig(ref SmtpMail oMail)
        {
            // With no DKIM config this returns an empty fragment, which the builder still
            // receives.
            if (oMail.DkimSignerConfig == null)
            {
                return "";
            }

            string json = oMail.DkimSignerConfig.ToJson();
            // The config's JSON is Base64-encoded over its UTF-8 bytes, so its content cannot
            // break the surrounding markup.
            string base64 = Convert.ToBase64String(
                            System.Text.Encoding.UTF8.GetBytes(json));

            return string.Format(pceythk.zvovwjul(6339), base64);
        }

        private static string BuildClientConfig(ref SmtpClient oClient, ref SmtpMail oMail)
        {
            StringBuilder sb = new StringBuilder();

            if (oClient.BindEndPoint != null)
            {
                IPEndPoint ep = oClient.BindEndPoint as IPEndPoint;
                sb.Append("<bindIPAddress>" + ep.Address.ToString() + "</bindIPAddress>");
            }

            if (oClient.BindEndPoint6 != null)
            {
                IPEndPoint ep = oClient.BindEndPoint6 as IPEndPoint;
                sb.Append("<bindIPv6Address>" + ep.Address.ToString() + "</bindIPv6Address>");
            }

            // A policy of zero writes no ipPolicy element; any other value is written as its
            // integer.
            if (oClient.IPv6Policy != 0)
            {
                sb.Append("<ipPolicy>" + (int)oClient.IPv6Policy + "</ipPolicy>");
            }

            if(oClient.LogFileName.Length > 0)
            {
                sb.Append("<logFileName>" + oClient.LogFileName + "</logFileName>");
            }

            // saveCopy is always written, as Y or N.
            sb.Append("<saveCopy>" + (oClient.SaveCopy ? "Y" : "N") + "</saveCopy>");

            sb.Append(string.Format(pceythk.zvovwjul(7111), oMail.Charset));

            sb.Append("<dsnNotify>" + (int)oMail.DeliveryNotification + "</dsnNotify>");

            sb.Append("<ignoreDeliveryNotificationError>" + (oMail.IgnoreDeliveryNotificationError ? 1 : 0) + "</ignoreDeliveryNotificationError>");

            // mailFrom is written only when the named header is empty. ReturnPath is used when its
            // address is non-empty; otherwise From is used.
            if (string.IsNullOrEmpty(oMail.Headers.GetValueOfKey(pceythk.zvovwjul(7116)).Trim()))
            {
                if (oMail.ReturnPath.Address.Length == 0)
                    sb.Append("<mailFrom>" + oMail.From.ToEncodedString(oMail.HeaderEncoding, oMail.Charset) + "</mailFrom>");
                else
                    sb.Append("<mailFrom>" + oMail.ReturnPath.ToEncodedString(oMail.HeaderEncoding, oMail.Charset) + "</mailFrom>");
            }

            // mailTo is written only when this header is empty, and then it lists all recipients
            // in encoded form.
            if (string.IsNullOrEmpty(oMail.Headers.GetValueOfKey(pceythk.zvovwjul(6926)).Trim()))
                sb.Append($"<mailTo>{oMail.Recipients.ToEncodedString(oMail.HeaderEncoding, oMail.Charset)}</mailTo>");

            return sb.ToString();
        }

        private static string ExtractTransferConfig(ref SmtpMail oMail)
        {
            string transferIdConfig = oMail.Headers.GetValueOfKey(pceythk.zvovwjul(7028)).Trim();
            // When the header is present it is removed from the message and its value is returned
            // wrapped in the formatted element. Otherwise the empty trimmed value is returned,
            // which RestoreTransferConfig treats as nothing to restore.
            if (!string.IsNullOrEmpty(transferIdConfig))
            {
                oMail.Headers.RemoveKey(pceythk.zvovwjul(7028));
                return string.Format(pceythk.zvovwjul(6981), transferIdConfig);
            }

            return transferIdConfig;
        }

        private static void RestoreTransferConfig(ref SmtpMail oMail, string transferHeader)
        {
            if (string.IsNullOrEmpty(transferHeader))
            {
                return;
            }

            // The string returned by ExtractTransferConfig is handed back to the header collection
            // here.
            oMail.Headers.ReplaceHeader(transferHeader);
        }

        private static string BuildServerConfig(ref SmtpServer oServer)
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append(pceythk.zvovwjul(6824));
            // The server element is written only for a non-blank server name; all later fields are
            // written every time, with enums written as integers.
            if (oServer.Server.Trim().Length > 0)
            {
                buffer.Append(string.Format(pceythk.zvovwjul(6844), oServer.Server.Trim()));
            }

            buffer.Append(string.Format(pceythk.zvovwjul(6797), oServer.Port));
            buffer.Append("<user>" + oServer.User + "</user>");
            buffer.Append($"<password>{oServer.Password}</password>");
            buffer.Append("<mailFrom>" + oServer.MailFrom + "</mailFrom>");
            buffer.Append("<helo>" + oServer.HeloDomain + "</helo>");
            buffer.Append("<isEHLO>" + (oServer.EHLO ? 1 : 0) + "</isEHLO>");
            buffer.Append(string.Format(pceythk.zvovwjul(5032), (int)oServer.ConnectType));
            buffer.Append(string.Format(pceythk.zvovwjul(4296), (int)oServer.AuthType));
            buffer.Append("<socksProxyServer>" + oServer.SocksProxyServer + "</socksProxyServer>");
            buffer.Append(string.Format(pceythk.zvovwjul(6891), oServer.SocksProxyPort));
            buffer.Append("<socksProxyUser>" + oServer.SocksProxyUser + "</socksProxyUser>");
            buffer.Append("<socksProxyPassword>" + oServer.SocksProxyPassword + "</socksProxyPassword>");
            buffer.Append("<proxyProtocol>" + (int)oServer.ProxyProtocol + "</proxyProtocol>");
            buffer.Append(string.Format(pceythk.zvovwjul(27179), (int)oServer.Protocol));
            buffer.Append($"<alias>{oServer.Alias}</alias>");
            buffer.Append(string.Format(pceythk.zvovwjul(27697), oServer.Drafts));

            return buffer.ToString();
        }

        /// <summary>
        /// get data to be submited
        /// </summary>
        /// <param name="client">SmtpClient</param>
        /// <param name="oServer">The smtp server to deliver the mail</param>
        /// <param name="oMail">an object reference to SmtpMail object</param>
        /// <returns>buffer</returns>
        private static byte[] BuildRequestData(SmtpClient client, SmtpServer oServer, SmtpMail oMail)
        {
            zpceytfm builder = new zpceytfm();

            if (oServer != null)
            {
                // Validate runs before the server fragment is built; a null server skips both
                // steps, and the buffer then has no server section.
                oServer.Validate();
                builder.zmvklmlh(BuildServerConfig(ref oServer));
            }

            string transferMailConfig = ExtractTransferConfig(ref oMail);
            string dkimsignerConfig = BuildDkimConfig(ref oMail);

            // The fragments are added in a fixed order: server, transfer, DKIM, client, then the
            // message content.
            builder.zmvklmlh(transferMailConfig);
            builder.zmvklmlh(dkimsignerConfig);
            DkimConfig dkimConfig = oMail.DkimSignerConfig;
            try
            {
                // The config is cleared while the client fragment and EncodedContent are read, so
                // neither of them sees it. The transfer header has also been removed by this
                // point.
                oMail.DkimSignerConfig = null;
                builder.zmvklmlh(BuildClientConfig(ref client, ref oMail));
                builder.zmvklmlj(oMail.EncodedContent);
            }
            finally
            {
                // The finally block puts back the transfer header and the DKIM config even when
                // building fails, so the caller's SmtpMail keeps its original settings.
                RestoreTransferConfig(ref oMail, transferMailConfig);
                oMail.DkimSignerConfig = dkimConfig;
            }
            return builder.zmvklmll().zxfsckre;
        }
    }
}
