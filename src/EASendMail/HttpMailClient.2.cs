using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using EASendMail;

namespace EASendMail
{
#if NETCORE
    /// <summary>
	/// Http Mail Client
	/// </summary>
#else
    /// <summary>
    /// HTTP mail client
    /// </summary>
#endif
    class HttpMailClient
    {
        private HttpMailClient()
        {
            
        }

        public static HttpMailClient Prepare(SmtpClient oClient, SmtpServer oServer, SmtpMail oMail)
        {
            HttpMailClient oHttpClient = new HttpMailClient();
            if (oServer.Protocol == ServerProtocol.Smtp)
            {
                throw new ArgumentException("HttpMailClient doesn't support SMTP protocol");
            }

            oHttpClient.m_oClient = oClient;
            oHttpClient.m_oServer = oServer;
            oHttpClient.m_oMail = oMail;
            return oHttpClient;
        }

        public static HttpMailClient Prepare(SmtpClient oClient, SmtpServer oServer, byte[] sRawData)
        {
            HttpMailClient oHttpClient = new HttpMailClient();
            if (oServer.Protocol == ServerProtocol.Smtp || oServer.Protocol == ServerProtocol.ExchangeWebDav)
            {
                throw new ArgumentException("HttpMailClient doesn't support SMTP/WebDAV protocol");
            }

            oHttpClient.m_oClient = oClient;
            oHttpClient.m_oServer = oServer;
            oHttpClient.m_rawData = sRawData;
            return oHttpClient;
        }

        public void SaveAsDraft()
        {
            if (m_oServer.Protocol != ServerProtocol.MsGraphApi)
            {
                throw new Exception("Current protocol doesn\'t support this method, only Graph Api supports SaveAsDraft.");
            }

            if (m_oServer.Protocol == ServerProtocol.MsGraphApi)
            {
                if (m_oClient.UseSessionFileInGraphApi && HasLargeAttachment())
                {
                    m_bWriteLog = false;
                    UploadInSession(true);
                    return;
                }
            }

            SaveAsDraftInternal();
        }

        private void SaveAsDraftInternal()
        {
            try
            {
                PrepareSecurity();

                byte[] data = System.Text.Encoding.UTF8.GetBytes(System.Convert.ToBase64String(m_oMail.EncodedContent));
                m_iHeartTotal += data.Length;
                m_iHeartSent = 0;
                CreateDraft(data);
                m_oClient.OnSendHeartBeat(m_iHeartTotal, m_iHeartTotal);
            }
            catch (SmtpTerminatedException)
            {
                if (m_webReq != null)
                {
                    m_webReq.Abort();
                }

                throw;
            }
            catch (WebException ep)
            {
                HandleHttpCommandException(ref ep);
                throw;
            }
        }

        // Send eamil message using HTTP protocol
        public void Send()
        {
            m_oClient.Logger.ShowConversation(m_oServer.ToConversationString());

            if (m_oServer.Protocol == ServerProtocol.ExchangeWebDav)
            {
                SendWebDav();
                return;
            }

            if (m_oServer.Protocol == ServerProtocol.MsGraphApi)
            {
                if (m_oClient.UseSessionFileInGraphApi && m_oMail != null && HasLargeAttachment())
                {
                    m_bWriteLog = false;
                    UploadInSession(false);
                    return;
                }
            }

            try
            {
                PrepareSecurity();
                PrepareConnection();
                PostMimeData();
                ShowResponseContent(ExecHttpCommand());
            }
            catch (SmtpTerminatedException)
            {
                if (m_webReq != null)
                {
                    m_webReq.Abort();
                }

                throw;
            }
            catch (WebException ep)
            {
                HandleHttpCommandException(ref ep);
                throw;
            }
        }

        private void SendWebDav()
        {
            try
            {
                PrepareSecurity();

                string strDraftsUrl = GetDraftsUrl();
                if (string.IsNullOrEmpty(strDraftsUrl))
                {
                    string strMailBox = GetMailBoxUrl();
                    strDraftsUrl = string.Format("{0}/Drafts/{1}.eml", strMailBox, Guid.NewGuid().ToString());
                }
                else
                {
                    strDraftsUrl = string.Format("{0}/{1}.eml", strDraftsUrl, Guid.NewGuid().ToString());
                }

                // Put the message to drafts folder
                PrepareConnection(strDraftsUrl);
                AddCookies();
                PostMimeData();
                ShowResponseContent(ExecHttpCommand());

                // Move the message to the submission uri
                string strDestination = string.Format("{0}/##DavMailSubmissionURI##/", GetMailBoxUrl());
                PrepareConnection(strDraftsUrl);
                AddCookies();
                m_webReq.Method = "MOVE";
                m_webReq.Headers.Add("Destination", strDestination);
                ShowResponseContent(ExecHttpCommand());
            }
            catch (SmtpTerminatedException)
            {
                if (m_webReq != null)
                {
                    m_webReq.Abort();
                }

                throw;
            }
            catch (WebException ep)
            {
                HandleHttpCommandException(ref ep);
                throw;
            }
        }

        private string PostRequestData(byte[] sRequestData)
        {
            m_webReq.ContentLength = sRequestData.Length;

            IAsyncResult ar = m_webReq.BeginGetRequestStream(null, null);
            WaitConnection(ar);
            m_sending = false;

            using (System.IO.Stream stream = m_webReq.EndGetRequestStream(ar))
            {
                WriteRequestData(sRequestData, stream);
            }

            return ExecHttpCommand();
        }

        private string GetDraftsUrl()
        {
            string strDraftsUrl;
            try
            {
                strDraftsUrl = SearchDraftsUrl();
            }
            catch (WebException ep)
            {
                if (ep.Status == WebExceptionStatus.ProtocolError &&
                    ((HttpWebResponse)ep.Response).StatusCode == (HttpStatusCode)440)
                {
                    LoginFormsAuth();
                    strDraftsUrl = SearchDraftsUrl();
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (System.Xml.XmlException)
            {
                return string.Empty;
            }

            return strDraftsUrl;
        }

        private void LoginFormsAuth()
        {
            string strMailBox = GetMailBoxUrl();
            string strAuthUrl = strMailBox.Substring(0, strMailBox.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";

            PrepareConnection(strAuthUrl);
            m_webReq.Method = "POST";
            m_webReq.CookieContainer = new System.Net.CookieContainer();
            m_webReq.ContentType = "application/x-www-form-urlencoded";

            byte[] data = System.Text.Encoding.UTF8.GetBytes(string.Format("destination={0}&username={1}&password={2}",
                Uri.EscapeDataString(strMailBox),
                Uri.EscapeDataString(m_oServer.User ?? ""),
                Uri.EscapeDataString(m_oServer.Password ?? "")));
            m_webReq.ContentLength = data.Length;

            IAsyncResult ar = m_webReq.BeginGetRequestStream(null, null);
            WaitConnection(ar);
            m_sending = false;

            using (System.IO.Stream stream = m_webReq.EndGetRequestStream(ar))
            {
                WriteRequestData(data, stream);
            }

            ar = m_webReq.BeginGetResponse(null, null);
            WaitConnection(ar);
            using (HttpWebResponse response = (HttpWebResponse)m_webReq.EndGetResponse(ar))
            {
                if (response.Cookies.Count < 2)
                {
                    throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
                }

                m_cookies = response.Cookies;
            }
        }

        private void AddCookies()
        {
            if (m_cookies != null)
            {
                m_webReq.CookieContainer = new System.Net.CookieContainer();
                foreach (System.Net.Cookie cookie in m_cookies)
                {
                    m_webReq.CookieContainer.Add(cookie);
                }
            }
        }

        private string SearchDraftsUrl()
        {
            string strMailBox = GetMailBoxUrl();
            string strScope = System.Security.SecurityElement.Escape(strMailBox.Replace("\"", "%22").Replace("'", "%27"));
            string strRequest = "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"urn:schemas:httpmail:drafts\" FROM SCOPE('shallow traversal of \"" + strScope + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' </a:sql></a:searchrequest>";

            PrepareConnection(strMailBox);
            AddCookies();
            m_webReq.Method = "SEARCH";
            m_webReq.ContentType = "text/xml";
            m_webReq.AddRange("rows", 1, 1);

            byte[] byteArray = Encoding.UTF8.GetBytes(strRequest);
            string res = PostRequestData(byteArray);

            return ParseDraftsUrl(res);
        }

        private string ParseDraftsUrl(string strResponse)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(strResponse);
            System.Xml.XmlNamespaceManager nsmgr = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("a", "DAV:");
            nsmgr.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            nsmgr.AddNamespace("d", "urn:schemas:httpmail:");
            System.Xml.XmlNode root = doc.DocumentElement;
            System.Xml.XmlNode node = root.SelectSingleNode("a:response/a:propstat/a:prop/d:drafts", nsmgr);

            return node == null ? string.Empty : node.InnerText;
        }

        private void TryGetEWSErrorMessage(string strResponse)
        {
            System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(strResponse);
            System.Xml.XmlNamespaceManager nsmgr = new System.Xml.XmlNamespaceManager(xmldoc.NameTable);
            nsmgr.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsmgr.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            System.Xml.XmlNode root = xmldoc.DocumentElement;
            System.Xml.XmlNode responseCodeNode = null;
            string strResultCode;

            do
            {
                responseCodeNode = root.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode", nsmgr);
                if (responseCodeNode == null)
                {
                    strResultCode = "NoError";
                    break;
                }

                strResultCode = responseCodeNode.InnerText.Trim("\r\n \t".ToCharArray());

            } while (false);

            if (string.Compare(strResultCode, 0, "NoError", 0, "NoError".Length, true) == 0)
            {
                return;
            }

            responseCodeNode = root.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", nsmgr);
            string strErrorMsg = "Server Error";
            if (responseCodeNode != null)
            {
                strErrorMsg = responseCodeNode.InnerText;
            }

            SmtpServerException ex = new SmtpServerException(strResultCode, strErrorMsg);
            throw ex;
        }

        private static readonly RemoteCertificateValidationCallback certificateCallback = new RemoteCertificateValidationCallback(delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        });

        private void PrepareSecurity()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            // enable server certificate validation event handler; the earlier copy is removed first, so it is registered once
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(Delegate.Remove(System.Net.ServicePointManager.ServerCertificateValidationCallback, certificateCallback), certificateCallback);
        }

        private void PrepareConnection(string strUrl = "")
        {
            if (string.IsNullOrEmpty(strUrl))
            {
                strUrl = GetServiceUrl();
            }

            m_oClient.Logger.ShowProgress(String.Format("Connecting {0} ...", strUrl));
            m_webReq = System.Net.WebRequest.Create(strUrl) as System.Net.HttpWebRequest;
            m_webReq.Timeout = m_oClient.Timeout * 1000;
            m_webReq.ReadWriteTimeout = m_oClient.Timeout * 1000;
            SetupProxy();
            SetupService();
        }

        private void SetupProxy()
        {
            if (m_oServer.ProxyProtocol != SocksProxyProtocol.Http ||
                    m_oServer.SocksProxyServer.Length == 0)
            {
                return;
            }

            System.Net.WebProxy proxy = new System.Net.WebProxy(
                                    m_oServer.SocksProxyServer,
                                    m_oServer.SocksProxyPort);

            if (m_oServer.SocksProxyUser.Length > 0
                && m_oServer.SocksProxyPassword.Length > 0)
            {
                proxy.UseDefaultCredentials = false;
                proxy.Credentials = new System.Net.NetworkCredential(m_oServer.SocksProxyUser,
                    m_oServer.SocksProxyPassword);
            }

            m_webReq.Proxy = proxy;
        }

        private void SetupService()
        {
            string strUser = m_oServer.User;
            string strPassword = m_oServer.Password;
            string strDomain = "";

            SmtpAuthType authType = m_oServer.AuthType;

            if (authType == SmtpAuthType.AuthAuto)
            {
                if (m_oServer.Protocol == ServerProtocol.MsGraphApi ||
                    m_oServer.Protocol == ServerProtocol.GmailApi)
                {
                    authType = SmtpAuthType.XOAUTH2;
                }
            }

            if (authType == SmtpAuthType.XOAUTH2)
            {
                m_webReq.Headers.Add("Authorization", string.Format("Bearer {0}", m_oServer.Password));
                m_webReq.PreAuthenticate = true;
            }
            else
            {
                strDomain = "";

                int pos = strUser.IndexOf("\\");
                if (pos != -1)
                {
                    strUser = m_oServer.User;
                    strDomain = strUser.Substring(0, pos);
                    strUser = strUser.Substring(pos + 1);
                }

                m_webReq.Credentials = strDomain.Length == 0 ?
                    new System.Net.NetworkCredential(strUser, strPassword) : new System.Net.NetworkCredential(strUser, strPassword, strDomain);
            }

            if (m_oServer.Protocol == ServerProtocol.ExchangeEWS)
            {
                // EWS needs Anchorout mailbox
                string strAnchor = GetEwsImpersonatedUser();
                if (strAnchor.Length > 0)
                {
                    m_webReq.Headers.Add("X-AnchorMailbox", strAnchor);
                }
            }
        }

        private bool HasLargeAttachment()
        {
            m_iHeartTotal = 0;
            MimePartCollection parts = m_oMail.MimeParts;
            int size = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                object part = parts[i];
                if (part is Attachment)
                {
                    Attachment attachment = part as Attachment;
                    size += attachment.MimeBlockSize;
                    m_iHeartTotal += attachment.EncodedLength;
                }
            }

            return size > WkPerAttachmentSize;
        }

        // Create the message and upload the attachments by MS Graph Rest API
        private void UploadInSession(bool bSaveOnly)
        {
            try
            {
                PrepareSecurity();

                byte[] body_data_bytes = System.Text.Encoding.UTF8.GetBytes(System.Convert.ToBase64String(m_oMail.GetContentWithoutAttachment()));
                m_iHeartTotal += body_data_bytes.Length;
                m_iHeartTotal += 1024;
                m_iHeartSent = 0;

                string message_id = CreateDraft(body_data_bytes);

                MimePartCollection parts = m_oMail.MimeParts;
                for (int i = 0; i < parts.Count; i++)
                {
                    object part = parts[i];
                    if (part is Attachment)
                    {
                        Attachment attachment = part as Attachment;
                        if (attachment.MimeBlockSize > WkPerAttachmentSize)
                        {
                            UploadLargeAttachment(attachment, message_id);
                        }
                        else
                        {
                            UploadSmallAttachment(attachment, message_id);
                        }
                    }
                }

                if (!bSaveOnly)
                {
                    SendMessage(message_id);
                }

                m_oClient.OnSendHeartBeat(m_iHeartTotal, m_iHeartTotal);
            }
            catch (SmtpTerminatedException)
            {
                if (m_webReq != null)
                {
                    m_webReq.Abort();
                }

                throw;
            }
            catch (WebException ep)
            {
                HandleHttpCommandException(ref ep);
                throw;
            }
        }

        private void HandleHttpCommandException(ref WebException ex)
        {
            m_oClient.Logger.ShowError(ex.Message);
            if (ex.Status == WebExceptionStatus.ProtocolError)
            {
                // Get the exact response from server.
                HttpWebResponse response = (HttpWebResponse)ex.Response;

                using (System.IO.Stream responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (StreamReader streamRead = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            string strResponse = streamRead.ReadToEnd();
                            if (!string.IsNullOrEmpty(strResponse))
                            {
                                m_oClient.Logger.ShowConversation(strResponse);
                            }

                            if (strResponse == null)
                            {
                                strResponse = "";
                            }

                            SmtpServerException e = new SmtpServerException(
                                    String.Format("{0}", (Int32)response.StatusCode),
                                    String.Format("{0} {1}", ex.Message, strResponse));

                            throw e;
                        }
                    }
                }
            }

            return;
        }

        // Upload a large attachment in chunks by MS Graph upload session
        private void UploadLargeAttachment(Attachment attachment, string message_id)
        {
            string request;
            string url = string.Format("{0}messages/{1}/attachments/createUploadSession", GetGraphBasedUrl(), message_id);
            PrepareConnection(url);

            string id = attachment.ContentID;
            byte[] attachdata = attachment.UnencodeContent;
            if (string.IsNullOrEmpty(id))
            {
                request = string.Format("{{\"AttachmentItem\":{{\"attachmentType\": \"file\",\"name\": \"{0}\",\"isInline\": false,\"size\": {1}}}}}",
                    attachment.Name, attachdata.Length
                );
            }
            else
            {
                request = string.Format("{{\"AttachmentItem\":{{\"attachmentType\": \"file\",\"name\": \"{0}\",\"isInline\": true,\"contentId\": \"{1}\",\"size\": {2} }}}}",
                    attachment.Name, id, attachdata.Length
                );
            }

            byte[] reqdata = System.Text.Encoding.UTF8.GetBytes(request);

            SendHttpData("POST", "application/json", reqdata);
            string upload_url = SimpleJsonParser.GetJsonString(ExecHttpCommand(), "uploadUrl");

            int rem = attachdata.Length;
            int offset = 0;
            while (rem > 0)
            {
                int send_size = (rem > WkPerBlockSize) ? WkPerBlockSize : rem;
                byte[] block = new byte[send_size];
                System.Buffer.BlockCopy(attachdata, offset, block, 0, send_size);

                m_oClient.Logger.ShowProgress(String.Format("Connecting {0} ...", upload_url));
                m_webReq = System.Net.WebRequest.Create(upload_url) as System.Net.HttpWebRequest;
                m_webReq.Timeout = m_oClient.Timeout * 1000;
                m_webReq.ReadWriteTimeout = m_oClient.Timeout * 1000;
                SetupProxy();

                string range = string.Format("bytes {0}-{1}/{2}", offset, offset + send_size - 1, attachdata.Length);
                m_webReq.Headers.Set("Content-Range", range);

                SendHttpData("PUT", "application/octet-stream", block);
                ExecHttpCommand();

                rem -= send_size;
                offset += send_size;
            }
        }

        // Upload a small attachment by MS Graph Rest API
        private void UploadSmallAttachment(Attachment attachment, string message_id)
        {
            string request;

            string url = string.Format("{0}messages/{1}/attachments/", GetGraphBasedUrl(), message_id);
            PrepareConnection(url);

            string data = System.Convert.ToBase64String(attachment.UnencodeContent);
            string content_id = attachment.ContentID;
            if (string.IsNullOrEmpty(content_id))
            {
                request = string.Format("{{\"@odata.type\": \"#microsoft.graph.fileAttachment\",\"name\": \"{0}\",\"isInline\": false,\"contentBytes\": \"{1}\"}}",
                    attachment.Name, data
                );
            }
            else
            {
                request = string.Format("{{\"@odata.type\": \"#microsoft.graph.fileAttachment\",\"name\": \"{0}\",\"isInline\": true,\"contentId\": \"{1}\",\"contentBytes\": \"{2}\"}}",
                    attachment.Name, content_id, data
                );
            }
            
            byte[] reqdata = System.Text.Encoding.UTF8.GetBytes(request);

            SendHttpData("POST", "application/json", reqdata);
            ExecHttpCommand();
        }

        private string CreateDraft(byte[] sContent)
        {
            PrepareConnection(string.Format("{0}messages", GetGraphBasedUrl()));

            SendHttpData("POST", "text/plain", sContent);
            return SimpleJsonParser.GetJsonString(ExecHttpCommand(), "id");
        }

        private void SendMessage(string message_id)
        {
            string url = string.Format("{0}messages/{1}/send", GetGraphBasedUrl(), message_id);
            PrepareConnection(url);

            m_webReq.Method = "POST";
            m_webReq.ContentLength = 0;

            ExecHttpCommand();
        }

        private void SendHttpData(string method, string contentType, byte[] sRequestData)
        {
            m_webReq.Method = method;
            m_webReq.ContentType = contentType;
            m_webReq.ContentLength = sRequestData.Length;
            m_sending = true;

            m_oClient.Logger.ShowProgress(String.Format("Posting data [size:{0}] to server ...", sRequestData.Length));

            IAsyncResult ar = m_webReq.BeginGetRequestStream(null, null);
            WaitConnection(ar);

            if (!m_bWriteLog)
            {
                m_oClient.StartWriteLog();
                m_oClient.SetWriteLog();
                m_bWriteLog = true;
            }

            using (System.IO.Stream stream = m_webReq.EndGetRequestStream(ar))
            {
                WriteSessionData(sRequestData, stream);
            }
        }

        private void PostMimeData()
        {
            if (m_oServer.Protocol == ServerProtocol.ExchangeEWS)
            {
                m_webReq.Method = "POST";
                m_webReq.ContentType = "text/xml";
            }
            else if (m_oServer.Protocol == ServerProtocol.MsGraphApi)
            {
                m_webReq.Method = "POST";
                m_webReq.ContentType = "text/plain";
            }
            else if (m_oServer.Protocol == ServerProtocol.GmailApi)
            {
                m_webReq.Method = "POST";
                m_webReq.ContentType = "message/rfc822";
            }
            else if (m_oServer.Protocol == ServerProtocol.ExchangeWebDav)
            {
                m_webReq.Method = "PUT";
                m_webReq.ContentType = "message/rfc822";
            }
            else
            {
                m_webReq.ContentType = "application/x-www-form-urlencoded";
            }

            byte[] cmd = GetMimeData();

            m_webReq.ContentLength = cmd.Length;
            m_sending = true;

            m_oClient.Logger.ShowProgress(String.Format("Posting data [size:{0}] to server ...", cmd.Length));

            IAsyncResult ar = m_webReq.BeginGetRequestStream(null, null);
            WaitConnection(ar);

            m_oClient.StartWriteLog();
            m_oClient.SetWriteLog();

            using (System.IO.Stream stream = m_webReq.EndGetRequestStream(ar))
            {
                WriteRequestData(cmd, stream);
            }
        }

        private void WriteSessionData(byte[] sRequestData, System.IO.Stream stream)
        {
            int sended = 0;
            int blocksize = MaxMessageSize;
            int rem = sRequestData.Length;

            while (rem > 0)
            {
                int count = (rem > blocksize) ? blocksize : rem;

                IAsyncResult ar = stream.BeginWrite(sRequestData, sended, count, null, null);
                WaitConnection(ar);
                stream.EndWrite(ar);

                m_iHeartSent += count;
                if (m_sending)
                {
                    m_oClient.OnSendHeartBeat(m_iHeartSent, m_iHeartTotal);
                }

                sended += count;
                rem -= count;
            }
        }

        private void WriteRequestData(byte[] sRequestData, System.IO.Stream stream)
        {
            int sended = 0;
            int blocksize = MaxMessageSize;
            int rem = sRequestData.Length;
            int total = 0;

            while (rem > 0)
            {
                int count = (rem > blocksize) ? blocksize : rem;

                IAsyncResult ar = stream.BeginWrite(sRequestData, sended, count, null, null);
                WaitConnection(ar);
                stream.EndWrite(ar);

                total += count;
                if (m_sending)
                {
                    m_oClient.OnSendHeartBeat(total, sRequestData.Length);
                }

                sended += count;
                rem -= count;
            }
        }

        private string ExecHttpCommand()
        {
            string result;

            IAsyncResult ar = m_webReq.BeginGetResponse(null, null);
            WaitConnection(ar);
            using (WebResponse response = m_webReq.EndGetResponse(ar))
            {
                using (Stream stream = response.GetResponseStream())
                {
                    result = GetResponse(stream);
                }
            }

            return result;
        }

        private string GetResponse(Stream stream)
        {
            StringBuilder SB = new StringBuilder();
            int count = 0;
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];
            do
            {
                byte[] buf = new byte[1025];

                IAsyncResult ar = stream.BeginRead(buf, 0, 1024, null, null);
                WaitConnection(ar);
                count = stream.EndRead(ar);

                if (count > 0)
                {
                    SB.Append(chars, 0, decoder.GetChars(buf, 0, count, chars, 0));
                }
            } while (count > 0);

            return SB.ToString();
        }

        // Create MIME content for WebDAV protocol or MS Graph API
        private byte[] GetMimeData()
        {
            bool saveCopy = m_oClient.SaveCopy;
            ServerProtocol protocol = m_oServer.Protocol;

            if (protocol == ServerProtocol.ExchangeEWS)
            {
                string strImpersonated = GetEwsImpersonatedUser();
                return System.Text.Encoding.UTF8.GetBytes((m_rawData == null) ?
                MailInternalBuilder.GetEwsMailRequestString(m_oMail, strImpersonated, saveCopy) :
                MailInternalBuilder.GetEwsMailRequestString(m_rawData, strImpersonated, saveCopy));
            }

            if (protocol == ServerProtocol.MsGraphApi)
            {
                return System.Text.Encoding.UTF8.GetBytes(System.Convert.ToBase64String((m_rawData == null) ?
                    m_oMail.EncodedContent : m_rawData));
            }

            return (m_rawData == null) ? m_oMail.EncodedContent : m_rawData;
        }

        // Get the impersonated Exchange mailbox from EWS
        private string GetEwsImpersonatedUser()
        {
            string strUserName = m_oServer.EWSImpersonatedUser;

            if (strUserName.Length == 0)
            {
                if (m_oServer.AuthType == SmtpAuthType.XOAUTH2)
                {
                    string payload =
                        SimpleJsonParser.DecodeJwtPlayload(m_oServer.Password);

                    string upn = SimpleJsonParser.GetJsonValue(payload, "upn").Trim(new char[] { '\"', ' ', '\t', '\n' });
                    string unique_name =
                        SimpleJsonParser.GetJsonValue(payload, "unique_name").Trim(new char[] { '\"', ' ', '\t', '\n' });

                    if (upn.Length == 0 && unique_name.Length == 0)
                    {
                        strUserName = m_oServer.User;
                    }
                }
            }

            return strUserName;
        }

        // Wait the asynchronous operation complete
        void WaitConnection(IAsyncResult ar)
        {
            DateTime dtExpiration = DateTime.Now;
            while (!ar.AsyncWaitHandle.WaitOne(100, false))
            {
                if (dtExpiration.AddSeconds(m_oClient.Timeout) < DateTime.Now)
                {
                    throw new WebException("No response was received during the time-out period for a request.", WebExceptionStatus.Timeout);
                }

                m_oClient.HeartBeat();
            }
        }

        string GetServiceUrl()
        {
            switch (m_oServer.Protocol)
            {
                case ServerProtocol.ExchangeEWS:
                    return GetEWServiceUrl();
                case ServerProtocol.ExchangeWebDav:
                    return GetMailBoxUrl();
                case ServerProtocol.GmailApi:
                    return GetGmailApiUrl();
                case ServerProtocol.MsGraphApi:
                    return GetSendMailUrl();
                default:
                    throw new ArgumentException("HttpMailClient doesn't support SMTP protocol");
            }
        }

        string GetSendMailUrl()
        {
            return string.Format("{0}sendMail", GetGraphBasedUrl());
        }

        string GetEWServiceUrl()
        {
            string strUrl = m_oServer.Server;

            if (strUrl.IndexOf("/") == -1)
            {
                strUrl = strUrl + "/ews/exchange.asmx";
            }

            if (string.Compare(strUrl, 0, "http", 0, "http".Length) != 0)
            {
                strUrl = (m_oServer.ConnectType != SmtpConnectType.ConnectNormal) ? "https://" + strUrl : "http://" + strUrl;
            }

            return strUrl;
        }

        private string GetGraphBasedUrl()
        {
            string strUrl = m_oServer.Server;
            if (strUrl.Length == 0)
            {
                return string.Format("https://graph.microsoft.com/v1.0/users/{0}/",
            string.IsNullOrEmpty(m_oServer.Alias) ? m_oServer.User : m_oServer.Alias);
            }

            if (string.Compare(strUrl, "https://graph.microsoft.com/v1.0/users/", true) == 0)
            {
                return string.Format("{0}{1}/", strUrl,
            string.IsNullOrEmpty(m_oServer.Alias) ? m_oServer.User : m_oServer.Alias);
            }

            if (strUrl.IndexOf("/") == -1)
            {
                strUrl = strUrl + string.Format("/v1.0/users/{0}/",
                    string.IsNullOrEmpty(m_oServer.Alias) ? m_oServer.User : m_oServer.Alias);
            }

            if (string.Compare(strUrl, 0, "http", 0, "http".Length) != 0)
            {
                strUrl = "https://" + strUrl;
            }

            if (strUrl.Length > "/sendMail".Length)
            {
                if (string.Compare(strUrl, strUrl.Length - "/sendMail".Length, "/sendMail", 0, "/sendMail".Length, true) == 0)
                {
                    strUrl = strUrl.Substring(0, strUrl.Length - "sendMail".Length);
                }
            }

            return strUrl;
        }

        private string GetGmailApiUrl()
        {
            string strUrl = m_oServer.Server;

            if (strUrl.Length == 0)
            {
                return "https://www.googleapis.com/upload/gmail/v1/users/me/messages/send?uploadType=media";
            }

            if (strUrl.IndexOf("/") == -1)
            {
                strUrl = strUrl + "/upload/gmail/v1/users/me/messages/send?uploadType=media";
            }

            if (string.Compare(strUrl, 0, "http", 0, "http".Length) != 0)
            {
                strUrl = "https://" + strUrl;
            }

            return strUrl;
        }

        private bool m_sending = false;

        private System.Net.HttpWebRequest m_webReq;
        
        private SmtpMail m_oMail;

        private byte[] m_rawData;

        private SmtpServer m_oServer; 

        private bool m_bWriteLog = false;

        private System.Net.CookieCollection m_cookies;

        private const int MaxMessageSize = 8191;

        private const int WkPerAttachmentSize = 2097152;

        private const int WkPerBlockSize = 1048576;

        private int m_iHeartTotal = 0;

        private int m_iHeartSent = 0;

        private SmtpClient m_oClient;

        private string GetMailBoxUrl()
        {
            string strUrl = m_oServer.Server;

            if (strUrl.IndexOf("/") == -1)
            {
                strUrl = strUrl + "/exchange/";
            }

            if (string.Compare(strUrl, 0, "http", 0, "http".Length) != 0)
            {
                strUrl = (m_oServer.ConnectType != SmtpConnectType.ConnectNormal) ? "https://" + strUrl : "http://" + strUrl;
            }

            string strUser = (m_oServer.Alias.Length > 0) ? m_oServer.Alias : m_oServer.User;

            int pos = strUser.IndexOf("\\");

            if (pos != -1)
            {
                strUser = strUser.Substring(pos + 1);
            }

            return strUrl + strUser;
        }

        private void ShowResponseContent(string strResponse)
        {
            m_oClient.Logger.ShowResponseContent(strResponse);
            if (m_oServer.Protocol == ServerProtocol.ExchangeEWS)
            {
                TryGetEWSErrorMessage(strResponse);
            }

            m_oClient.Logger.ShowProgress("The email has been submitted to server successfully, task completed.");
        }
    }
}
