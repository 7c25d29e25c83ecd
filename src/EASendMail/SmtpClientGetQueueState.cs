/*
 * Packs a mail message and its delivery settings into one byte payload, which is a block of
 * pseudo-header lines followed by the encoded message, and hands that payload to a queue by one of
 * two routes. GenerateHttpPostContent builds the payload from UpdateServerHeader, UpdateDkf,
 * UpdateDkimConfig and UpdateBindIP. While it encodes, it takes the X-DK-File header and
 * DkimSignerConfig off the mail and puts both back in a finally block. SendCommandHttpTunnel wraps
 * the payload in an XML envelope, posts it through SubmitRequestHttpTunnel and turns any reply
 * other than NoError into an exception. SendCommandQueue and SendCommandMessageId instead drive
 * SmtpClientGetSource in a fixed order: connect, wait, optionally select an instance, send, wait,
 * quit, close.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;

#pragma warning disable IDE1006 // Disable Warning naming conventions 
#pragma warning disable IDE0059 // Disable Warning IDE0059: Unnecessary assignment of a value 

namespace EASendMail
{
    //! @cond
    /// <exclude/> 
    /// Excluding this member from appearing in intellisense or object browser.

    internal class SmtpClientGetQueueState
    {
        /// <exclude/> 
        /// Excluding this member from appearing in intellisense or object browser.
        public static void SendCommandHttpTunnel(SmtpClient currentClient, SmtpServer oSmtpServer,
            SmtpMail oMail, string whichQueue, string requestHost, string user,
            string password)
        {
            XmlNode nodeDoc;
            XmlNode nodeResponseCode;

            // The payload is built before any XML, so a failure in server validation stops the
            // call before a request is sent.
            byte[] content = GenerateHttpPostContent(currentClient, oSmtpServer, oMail);
            string xmlRet;
            
            StringBuilder stmPostData = new StringBuilder();

            stmPostData.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            stmPostData.Append(string.Format("<EARequestBody>" +
                "<QueueRequest>"));

            // The Instance element is written only when a queue name is given; with null or empty
            // it is left out of the request entirely.
            if (!string.IsNullOrEmpty(whichQueue))
            {
                stmPostData.Append(string.Format("<Instance>{0}</Instance>", whichQueue));
            }

            stmPostData.Append("<PostData>");

            // The payload is placed inside PostData as base64 text, so the CRLF lines and any
            // binary bytes of the message survive inside the XML; the whole array is encoded with
            // a line length argument of 76.
            stmPostData.Append(Base64Decoder.EncodeToBase64String(content, 0, content.Length, true, 76));
            stmPostData.Append("</PostData>");

            stmPostData.Append(string.Format("</QueueRequest></EARequestBody>"));
            // The finished envelope replaces content, encoded as UTF-8 to match the declaration
            // written at its start.
            content = Encoding.UTF8.GetBytes(stmPostData.ToString());
            xmlRet = SubmitRequestHttpTunnel(requestHost, user,
                password, content);
            
            // Save response to xml DOM
            XmlDocument xmlDom = new XmlDocument();
            // LoadXml throws if the reply body is not well-formed XML, so such replies never reach
            // the checks below.
            xmlDom.LoadXml(xmlRet);

            // Check result
            nodeDoc = xmlDom.DocumentElement;

            // The XPath is relative to the root element, so ResponseCode is found only when
            // QueueResponse is a direct child of that root.
            nodeResponseCode = nodeDoc.SelectSingleNode("QueueResponse/ResponseCode");

            if (nodeResponseCode == null)
            {
                // A reply without ResponseCode ends as a plain Exception rather than an
                // SmtpServerException.
                throw new System.Exception("500 server internal error!");
            }
            
            // Surrounding CR, LF, space and tab are trimmed so XML formatting does not change the
            // comparison.
            string responseCode = nodeResponseCode.InnerText.Trim("\r\n \t".ToCharArray());
            
            // The comparison ignores case and looks only at the first seven characters: "noerror"
            // succeeds, and so does a longer code such as "NoErrorQueued", while "No" fails.
            if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, true) == 0)
            {
                return;
            }
            
            // Get Error Description
            nodeResponseCode = nodeDoc.SelectSingleNode("QueueResponse/ResponseMessage");
            // The default text is used when ResponseMessage is absent; the response code is still
            // reported.
            string errorDescription = "Server Error";
            
            if (nodeResponseCode != null)
            {
                errorDescription = nodeResponseCode.InnerText;
            }
            
            throw new SmtpServerException(responseCode, errorDescription);
        }
        
        private static void SetSecurityProtocol()
        {
            // The assignment replaces the whole process-wide flag set, so every later
            // ServicePointManager connection in the process uses exactly these three TLS versions.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls |
                System.Net.SecurityProtocolType.Tls11 |
                System.Net.SecurityProtocolType.Tls12;
        }

        private static string SubmitRequestHttpTunnel(string requestHost, string user, string password, Byte[] content)
        {
            System.Net.HttpWebRequest webReq;
            System.IO.Stream reqStream;
            System.IO.Stream respStream;
            string domain;
            int nPos;

            SetSecurityProtocol();

            // WebRequest.Create chooses the request class from the URI scheme, so the as-cast
            // yields an HttpWebRequest only for http and https addresses.
            webReq = System.Net.WebRequest.Create(requestHost) as System.Net.HttpWebRequest;

            // Credentials are attached only when both user and password are non-empty; otherwise
            // the request goes without them.
            if (!(string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)))
            {
                domain = "";
                // The user is split at its first backslash: "CORP\alice" gives domain "CORP" and
                // user "alice", while "\alice" leaves the domain empty and takes the two-argument
                // branch.
                nPos = user.IndexOf("\\");

                if (nPos != -1)
                {
                    domain = user.Substring(0, nPos);
                    user = user.Substring(nPos + 1);
                }

                if (domain.Length == 0)
                {
                    webReq.Credentials = new System.Net.NetworkCredential(user, password);
                }
                else
                {
                    webReq.Credentials = new System.Net.NetworkCredential(user, password, domain);
                }
            }

            webReq.Method = "POST";
            webReq.ContentType = "text/xml";
            // ContentLength is set before GetRequestStream and equals exactly the number of bytes
            // written below.
            webReq.ContentLength = content.Length;

            using (reqStream = webReq.GetRequestStream())
            {
                reqStream.Write(content, 0, content.Length);
            }

            // HttpWebRequest.GetResponse throws WebException for HTTP error statuses, so only
            // success replies are read and parsed as XML.
            using (respStream = (webReq.GetResponse() as HttpWebResponse).GetResponseStream())
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(
                    respStream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }                    
            }
        }
        
        /// <exclude/> 
        /// Excluding this member from appearing in intellisense or object browser.
        public static void SendCommandQueue(SmtpClient currentClient, SmtpServer oSmtpServer,
                SmtpMail oMail, string whichQueue)
        {
            // Each call opens its own query-port session, so nothing carries over between sends.
            SmtpClientGetSource src = new SmtpClientGetSource();

            src.ConnectQueryPort();
            // The first response is awaited before any command, so queue selection and sending
            // start only after the connection has answered.
            src.WaitUntilQueryResponse();

            if (!string.IsNullOrEmpty(whichQueue))
            {
                // The queue instance is chosen after connecting and before the send command.
                src.SelectQueueInstance(whichQueue);
            }

            // The same payload that the HTTP route base64-encodes is sent here as raw bytes.
            src.NoticeQueryPortToSendCommand(SmtpClientGetSource.QuerySendCommand.SendServer,
                GenerateHttpPostContent(currentClient, oSmtpServer, oMail));

            // The reply to the send command is awaited before Quit, so the session is not closed
            // while that command is pending.
            src.WaitUntilQueryResponse();

            // Quit carries an empty body, and the port is closed right after it.
            src.NoticeQueryPortToSendCommand(SmtpClientGetSource.QuerySendCommand.Quit, new byte[0]);
            src.CloseQueryPort();
        }

        /// <exclude/> 
        /// Excluding this member from appearing in intellisense or object browser.
        public static void SendCommandMessageId(string messageId, string whichQueue)
        {
            SmtpClientGetSource src = new SmtpClientGetSource();

            src.ConnectQueryPort();
            src.WaitUntilQueryResponse();

            if (!string.IsNullOrEmpty(whichQueue))
            {
                src.SelectQueueInstance(whichQueue);
            }

            // Angle brackets are trimmed from both ends and then one pair is added back, so
            // "<abc@host>" and "abc@host" both produce "Message-ID: <abc@host>\r\n".
            string messageIdHeader = string.Format("Message-ID: <{0}>\r\n", messageId.Trim("<>".ToCharArray()));

            src.NoticeQueryPortToSendCommand(SmtpClientGetSource.QuerySendCommand.SendMessageId,
                Encoding.UTF8.GetBytes(messageIdHeader));

            src.WaitUntilQueryResponse();

            src.NoticeQueryPortToSendCommand(SmtpClientGetSource.QuerySendCommand.Quit, new byte[0]);
            src.CloseQueryPort();
        }

        /// <summary>
        /// Takes the full line returned by UpdateDkf, "X-DK-File: value\r\n", and hands it back to
        /// the mail's headers; an empty string means the header was never removed.
        /// </summary>
        private static void UpdateContentCustomizeDKIM(ref SmtpMail oMail, string headerLine)
        {
            if (headerLine == null || headerLine.Length == 0)
            {
                return;
            }
            else
            {
                // put the X-DK-File header back
                oMail.Headers.ReplaceHeader(headerLine);
            }
        }

        /// <summary>
        /// Builds CRLF-terminated lines that describe the client's bind addresses, IPv6 policy, log
        /// file, copy flag, charset, delivery notification and envelope. The ref parameters are
        /// read but never reassigned.
        /// </summary>
        private static string UpdateBindIP(ref SmtpClient currentClient, ref SmtpMail oMail)
        {
            StringBuilder binds = new StringBuilder();

            if (currentClient.BindEndPoint != null)
            {
                System.Net.IPEndPoint ipEndPoint = currentClient.BindEndPoint as System.Net.IPEndPoint;
                binds.Append(string.Format("X-Bind-IP: {0}\r\n", ipEndPoint.Address.ToString()));
            }

            if (currentClient.BindEndPoint6 != null)
            {
                System.Net.IPEndPoint ipEndPoint = currentClient.BindEndPoint6 as System.Net.IPEndPoint;
                binds.Append(string.Format("X-Bind-IP6: {0}\r\n", ipEndPoint.Address.ToString()));
            }

            // The policy is written as its integer value, and only when it is not Unspecified.
            if (currentClient.IPv6Policy != IPv6Policy.Unspecified)
            {
                binds.Append(string.Format("X-IPv6Policy: {0}\r\n",
                    (int)currentClient.IPv6Policy));
            }

            // for XMail queue monitor
            if (currentClient.LogFileName.Length > 0)
            {
                binds.Append(string.Format("X-Queue-Log: {0}\r\n",
                    currentClient.LogFileName));
            }

            // This line and the next three are written on every call, whatever their values; flags
            // appear as "true"/"false" or 1/0.
            binds.Append(string.Format("X-SaveCopy: {0}\r\n",
                currentClient.SaveCopy ? "true" : "false"));

            binds.Append(string.Format("X-Charset: {0}\r\n",
                oMail.Charset));

            binds.Append(string.Format("X-DeliveryNotification: {0}\r\n", (int)oMail.DeliveryNotification));

            binds.Append(string.Format("X-IgnoreDSNError: {0}\r\n", oMail.IgnoreDeliveryNotificationError ? 1 : 0));

            // X-Sender is added only when the mail has no non-blank X-Sender. The value is the
            // Return-Path when it has an address and From otherwise: an empty Return-Path with
            // From "a@x" gives the encoded From.
            if (oMail.Headers.GetValueOfKey("X-Sender").Trim().Length == 0)
            {
                binds.Append(string.Format("X-Sender: {0}\r\n",
                    oMail.ReturnPath.Address.Length == 0 ?
                    oMail.From.ToEncodedString(oMail.HeaderEncoding, oMail.Charset) :
                    oMail.ReturnPath.ToEncodedString(oMail.HeaderEncoding, oMail.Charset)));

            }

            // X-Rcpt-To follows the same rule and lists every recipient in encoded form.
            if (oMail.Headers.GetValueOfKey("X-Rcpt-To").Trim().Length == 0)
            {
                binds.Append(string.Format("X-Rcpt-To: {0}\r\n",
                    oMail.Recipients.ToEncodedString(oMail.HeaderEncoding, oMail.Charset)));
            }

            return binds.ToString();
        }

        private static string UpdateDkf(ref SmtpMail oMail)
        {
            string doCustomizeDkim = oMail.Headers.GetValueOfKey("X-DK-File").Trim();

            if (doCustomizeDkim.Length != 0)
            {
                // clear unsupport fields
                oMail.Headers.RemoveKey("X-DK-File");
                // The full header line is returned so the caller can both send it and later pass
                // it to UpdateContentCustomizeDKIM to restore it.
                doCustomizeDkim = string.Format("X-DK-File: {0}\r\n", doCustomizeDkim);
            }

            return doCustomizeDkim;
        }

        private static string UpdateDkimConfig(ref SmtpMail oMail)
        {
            if (oMail.DkimSignerConfig == null)
            {
                return "";
            }

            string jsonConfig = oMail.DkimSignerConfig.ToJson();
            // Base64Formatting.None inserts no line breaks, so the JSON config stays on a single
            // header line.
            string base64Config = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(jsonConfig), Base64FormattingOptions.None);
            return string.Format("X-Dkim-Json: {0}\r\n", base64Config);
        }

        private static string UpdateServerHeader(ref SmtpServer oSmtpServer)
        {
            StringBuilder oServerHeader = new StringBuilder();

            // The header value starts with ";" and each field is written as name="value" followed
            // by ";\r\n\t", a folded continuation. Host is left out when blank, and drafts, the
            // last field, ends with a bare CRLF.
            oServerHeader.Append("X-Delivery-Server:;");

            if (oSmtpServer.Server.Trim().Length > 0)
            {
                oServerHeader.Append(string.Format("host=\"{0}\";\r\n\t",
                    oSmtpServer.Server.Trim()));
            }
            oServerHeader.Append(string.Format("port=\"{0}\";\r\n\t",
                oSmtpServer.Port));

            oServerHeader.Append(string.Format("user=\"{0}\";\r\n\t",
                oSmtpServer.User));

            oServerHeader.Append(string.Format("password=\"{0}\";\r\n\t",
                oSmtpServer.Password));

            oServerHeader.Append(string.Format("mailfrom=\"{0}\";\r\n\t",
                oSmtpServer.MailFrom));

            oServerHeader.Append(string.Format("helodomain=\"{0}\";\r\n\t",
                oSmtpServer.HeloDomain));

            // The boolean is written as 1 or 0, and the enum fields below as their integer values.
            oServerHeader.Append(string.Format("ehlo=\"{0}\";\r\n\t",
                 oSmtpServer.EHLO ? 1 : 0));

            oServerHeader.Append(string.Format("connectType=\"{0}\";\r\n\t",
                (int)oSmtpServer.ConnectType));

            oServerHeader.Append(string.Format("authType=\"{0}\";\r\n\t",
                (int)oSmtpServer.AuthType));

            oServerHeader.Append(string.Format("socksProxyServer=\"{0}\";\r\n\t",
                oSmtpServer.SocksProxyServer));

            oServerHeader.Append(string.Format("socksProxyPort=\"{0}\";\r\n\t",
                oSmtpServer.SocksProxyPort));

            oServerHeader.Append(string.Format("socksProxyUser=\"{0}\";\r\n\t",
                oSmtpServer.SocksProxyUser));

            oServerHeader.Append(string.Format("socksProxyPassword=\"{0}\";\r\n\t",
                oSmtpServer.SocksProxyPassword));

            oServerHeader.Append(string.Format("proxyProtocol=\"{0}\";\r\n\t",
                (int)oSmtpServer.ProxyProtocol));

            oServerHeader.Append(string.Format("protocol=\"{0}\";\r\n\t",
                (int)oSmtpServer.Protocol));

            oServerHeader.Append(string.Format("alias=\"{0}\";\r\n\t",
                oSmtpServer.Alias));

            oServerHeader.Append(string.Format("drafts=\"{0}\";\r\n",
                oSmtpServer.Drafts));

            return oServerHeader.ToString();
        }

        /// <summary>
        /// The payload's order is: server header if a server is given, then X-DK-File, X-Dkim-Json,
        /// the bind lines, and last the encoded message bytes.
        /// </summary>
        private static byte[] GenerateHttpPostContent(SmtpClient currentClient,
            SmtpServer oSmtpServer, SmtpMail oMail)
        {
            ByteStringBuilder oSendContent = new ByteStringBuilder();

            if (oSmtpServer != null)
            {
                // Validate runs before anything is appended, so an invalid server leaves the
                // payload unbuilt.
                oSmtpServer.Validate();

                oSendContent.AppendString((ByteString)UpdateServerHeader(ref oSmtpServer));
            }

            string doCustomizeDkim = UpdateDkf(ref oMail);
            string dkimConfig = UpdateDkimConfig(ref oMail);

            oSendContent.AppendString((ByteString)doCustomizeDkim);
            oSendContent.AppendString((ByteString)dkimConfig);

            DkimConfig dkimSignerConfig = oMail.DkimSignerConfig;
            try
            {
                // The config is cleared so the mail is encoded while DkimSignerConfig is null; its
                // settings travel only in the X-Dkim-Json line.
                oMail.DkimSignerConfig = null;

                oSendContent.AppendString((ByteString)UpdateBindIP(ref currentClient, ref oMail));
                oSendContent.AppendBytes(oMail.EncodedContent);
            }
            finally
            {
                // The finally block returns both the X-DK-File header and the DKIM config to the
                // caller's SmtpMail even when encoding throws.
                UpdateContentCustomizeDKIM(ref oMail, doCustomizeDkim);
                oMail.DkimSignerConfig = dkimSignerConfig;
            }

            return oSendContent.ToByteString().Bytes;
        }
    }

    //! @endcond
}
