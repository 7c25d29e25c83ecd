/*
 * Sends mail over HTTP mail services: Exchange EWS, Exchange WebDAV, the Gmail API and Microsoft
 * Graph. SMTP is rejected. An instance comes from GetFromMail (an SmtpMail) or GetFromEncodedMail
 * (already encoded bytes), and then Send or SaveAsDraft is called. Each request is built by
 * InitWebRequest, which sets timeouts, proxy and credentials on the shared m_request. The body is
 * then written in slices through the asynchronous request stream, and FinishRequest reads the
 * reply. WaitResponseComplete polls every asynchronous step and raises idle events. For Graph with
 * session use and more than 2 MiB of attachments, the message is created as a draft, each
 * attachment is uploaded by its own request, and the draft is then sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using System.Net;
using System.IO;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;

namespace EASendMail
{
    internal class HttpMailClient
    {
        /// <summary>
        /// Largest slice handed to one BeginWrite in WriteMailData and WriteDataAsync; a 20000-byte
        /// body goes out as 8191, 8191 and 3618 bytes.
        /// </summary>
        private const int m_limitSize = 8191;  // max size of one write
        /// <summary>
        /// Limit of 2 MiB on unencoded attachment bytes. HasLargeAttachments compares the sum of
        /// all attachments against it to choose the multi-request Graph path, and
        /// SendWithAttachments compares each single attachment against it to choose an upload
        /// session.
        /// </summary>
        private const int m_maxRequestSize = 2097152; //2M
        /// <summary>
        /// Size of each PUT slice in an upload session; a 2.5 MiB attachment goes as 1 MiB, 1 MiB
        /// and 0.5 MiB.
        /// </summary>
        private const int m_maxChunkSize = 1048576; // one time max outgoing data

        /// <summary>
        /// Progress total for the Graph paths, seeded by HasLargeAttachments and extended by the
        /// draft body length; WriteMailData and the final write event report against it.
        /// </summary>
        int m_totalLen;
        /// <summary>
        /// Bytes written so far across all requests of one Graph send, advanced by WriteMailData
        /// and reset to 0 before the draft is created.
        /// </summary>
        int m_curLen;

        /// <summary>
        /// Supplies the log, the timeout in seconds, SaveCopy and the events raised during sending.
        /// </summary>
        SmtpClient client;
        /// <summary>
        /// Set only by GetFromMail; it stays null for encoded-byte instances.
        /// </summary>
        SmtpMail m_mail;
        /// <summary>
        /// Supplies protocol, server address, user, alias, password or token, proxy settings and
        /// connect type.
        /// </summary>
        SmtpServer m_server;

        /// <summary>
        /// Replaced by every new request, so only one request is in flight at a time; the catch
        /// blocks abort it on termination.
        /// </summary>
        HttpWebRequest m_request;
        /// <summary>
        /// Set only by GetFromEncodedMail; when non-null, GetData sends these bytes instead of
        /// encoding m_mail.
        /// </summary>
        byte[] m_contentWithoutAttachment;

        /// <summary>
        /// Turns write progress events on in the write loops. PostData and SendData set it; the
        /// WebDAV login and search clear it so their bodies report no progress.
        /// </summary>
        bool m_fireRequest = false;
        /// <summary>
        /// Null until LoginOwaFba succeeds; AttachLoginCookies then copies these cookies onto every
        /// later WebDAV request.
        /// </summary>
        CookieCollection m_cookies = null;
        /// <summary>
        /// Lets PostData raise the connected and authorized events only once across the many
        /// requests of one Graph draft send; it is cleared before each such send.
        /// </summary>
        bool m_connectedEventFired = false;

        /// <summary>
        /// Only the two static factories create instances, so each one has a client and server from
        /// the start.
        /// </summary>
        private HttpMailClient()
        {
        }

        // send mail by http
        public static HttpMailClient GetFromMail(SmtpClient oClient, SmtpServer oServer, SmtpMail oMail)
        {
            HttpMailClient ret = new HttpMailClient();

            // Every non-SMTP protocol is accepted here, WebDAV included.
            if (oServer.Protocol == ServerProtocol.SMTP)
            {
                throw new ArgumentException("HttpMailClient doesn't support SMTP protocol");
            }

            ret.client = oClient;
            ret.m_server = oServer;
            ret.m_mail = oMail;

            return ret;
        }

        // send encoded mail bytes by http
        public static HttpMailClient GetFromEncodedMail(SmtpClient oClient, SmtpServer oServer, byte[] encodedMail)
        {
            HttpMailClient ret = new HttpMailClient();

            // Unlike GetFromMail, WebDAV is refused here. m_mail stays null, so Send never takes
            // the large-attachment path and GetData sends these bytes as they are.
            if (oServer.Protocol == ServerProtocol.SMTP || oServer.Protocol == ServerProtocol.ExchangeWebDav)
            {
                throw new ArgumentException("HttpMailClient doesn't support SMTP/WebDAV protocol");
            }

            ret.client = oClient;
            ret.m_server = oServer;
            ret.m_contentWithoutAttachment = encodedMail;

            return ret;
        }

        public void SaveAsDraft()
        {
            // Only Graph can store a draft without sending it.
            if (m_server.Protocol != ServerProtocol.MsGraphApi)
            {
                throw new Exception("Current protocol doesn't support this method, only Graph Api supports SaveAsDraft.");
            }

            if (m_server.Protocol == ServerProtocol.MsGraphApi)
            {
                if (client.UseSessionFileInGraphApi)
                {
                    // HasLargeAttachments also seeds m_totalLen. With large attachments the
                    // multi-request path runs with saveOnly true, so the draft is left unsent;
                    // otherwise one request saves the whole MIME message.
                    if (HasLargeAttachments())
                    {
                        m_connectedEventFired = false;
                        SendWithAttachments(true);
                        return;
                    }
                }
            }

            SaveDraftMessage();
        }

        private void SaveDraftMessage()
        {
            try
            {
                InitSecurityProtocol();

                // Graph takes the MIME message base64-encoded as a text/plain body; the bytes sent
                // are the UTF-8 of that base64 text.
                byte[] content = UnicodeEncoding.UTF8.GetBytes(
                    System.Convert.ToBase64String(m_mail.EncodedContent));

                m_curLen = 0;
                m_totalLen += content.Length;

                // The returned message id is not needed, because the message is only stored and no
                // send request follows.
                CreateMessage(content);
                // Reports the upload as complete once the create request has returned.
                client.TriggerWriteEvent(m_totalLen, m_totalLen);
            }
            catch (SmtpTerminatedException)
            {
                // A termination raised during the waits aborts the pending HTTP request before
                // rethrowing.
                if (m_request != null)
                {
                    m_request.Abort();
                }
                throw;
            }
            catch (WebException ep)
            {
                // For an HTTP error reply with a readable body, PrepareExceptionInfo throws
                // SmtpServerException instead; otherwise the original WebException is rethrown
                // here.
                PrepareExceptionInfo(ref ep);
                throw;
            }
        }

        public void Send()
        {
            // Records the server settings in the conversation log before any request.
            client.log.AddInfo(m_server.ToConversationString());

            // WebDAV needs two requests, an upload and a move, so it has its own path.
            if (m_server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                SendByWebDav();
                return;
            }

            if (m_server.Protocol == ServerProtocol.MsGraphApi)
            {
                if (client.UseSessionFileInGraphApi)
                {
                    // m_mail is null for instances made from encoded bytes, so those are always
                    // sent in one request.
                    if (m_mail != null && HasLargeAttachments())
                    {
                        m_connectedEventFired = false;
                        SendWithAttachments(false);
                        return;
                    }
                }
            }

            try
            {
                // Order matters: TLS setup, then request creation with credentials, then the body,
                // then reading and checking the reply.
                InitSecurityProtocol();
                InitWebRequest();
                SendData();
                HandleResponse(FinishRequest());
            }
            catch (SmtpTerminatedException)
            {
                if (m_request != null)
                {
                    m_request.Abort();
                }
                throw;
            }
            catch (WebException ep)
            {
                PrepareExceptionInfo(ref ep);
                throw;
            }
        }

        private void SendByWebDav()
        {
            string strUri;
            string destUrl;
            Guid messageUrn;

            try
            {
                InitSecurityProtocol();

                // Yields an empty string when the search fails or finds no drafts property.
                strUri = GetDraftFolderUri();

                if (string.IsNullOrEmpty(strUri))
                {
                    // can't get the drafts folder url, use the Drafts folder of the mailbox
                    string strMailFolderUri = GetMailFolderUri();
                    messageUrn = Guid.NewGuid();
                    // Falls back to a Drafts folder under the mailbox folder, naming the item with
                    // a fresh GUID and an .eml extension.
                    strUri = string.Format("{0}/Drafts/{1}.eml", strMailFolderUri, messageUrn.ToString());
                }
                else
                {
                    messageUrn = Guid.NewGuid();
                    // A fresh GUID as file name keeps the uploaded item from overwriting an
                    // existing one.
                    strUri = string.Format("{0}/{1}.eml", strUri, messageUrn.ToString());
                }

                // upload content to the draft folder
                InitWebRequest(strUri);
                // Carries the form-login cookies, if GetDraftFolderUri had to log in.
                AttachLoginCookies();
                // For WebDAV, SendData uses PUT with message/rfc822, so the raw MIME message is
                // stored as the draft item.
                SendData();
                HandleResponse(FinishRequest());

                // move to the message submission uri
                destUrl = string.Format("{0}/##DavMailSubmissionURI##/", GetMailFolderUri());

                // A new request is built because an HttpWebRequest can be sent only once.
                InitWebRequest(strUri);
                AttachLoginCookies();
                m_request.Method = "MOVE";
                // The Destination header is the fixed submission path under the mailbox folder;
                // moving the draft there hands it to the server for delivery.
                m_request.Headers.Add("Destination", destUrl);
                // MOVE has no body, so FinishRequest goes straight to the response.
                HandleResponse(FinishRequest());
            }
            catch (SmtpTerminatedException)
            {
                if (m_request != null)
                {
                    m_request.Abort();
                }
                throw;
            }
            catch (WebException ep)
            {
                PrepareExceptionInfo(ref ep);
                throw;
            }
        }

        /// <summary>
        /// Writes the body with progress events off and returns the reply text; it does not log in
        /// itself.
        /// </summary>
        string FireRequestWithLogin(byte[] data)
        {
            m_request.ContentLength = data.Length;

            m_fireRequest = false;
            IAsyncResult async = m_request.BeginGetRequestStream(null, null);
            WaitResponseComplete(async);

            using (Stream stream = m_request.EndGetRequestStream(async))
            {
                WriteDataAsync(data, stream);
            }
            return FinishRequest();
        }

        /// <summary>
        /// Status 440 means the form-login session is missing or has expired. In that case this
        /// logs in once and repeats the search. Any other WebException returns an empty string,
        /// which makes SendByWebDav fall back to the Drafts folder under the mailbox, as does a
        /// reply that is not XML. Exceptions of other types are not caught here.
        /// </summary>
        string GetDraftFolderUri()
        {
            string strUri;
            try
            {
                strUri = GetDraftFolderUriCore();
            }
            catch (WebException ep)
            {
                // Only a protocol error with status 440 triggers the login and retry. A
                // WebException from the retry is not caught here.
                if (ep.Status == WebExceptionStatus.ProtocolError && (int)((HttpWebResponse)ep.Response).StatusCode == 440)
                {
                    LoginOwaFba();
                    strUri = GetDraftFolderUriCore();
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
            return strUri;
        }

        private void LoginOwaFba()
        {
            string strMailFolderUri = GetMailFolderUri();
            // IndexOf("/", 8) skips the scheme's slashes, so the substring is scheme plus host,
            // and the form-login path is appended to that.
            string loginUri = strMailFolderUri.Substring(0, strMailFolderUri.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";

            InitWebRequest(loginUri);

            m_request.Method = "POST";
            m_request.ContentType = "application/x-www-form-urlencoded";

            // Each form field is URL-encoded so characters such as & or = in the password cannot
            // split the form.
            byte[] data = UnicodeEncoding.UTF8.GetBytes(string.Format("destination={0}&username={1}&password={2}",
                WebUtility.UrlEncode(strMailFolderUri),
                WebUtility.UrlEncode(m_server.User),
                WebUtility.UrlEncode(m_server.Password)));

            m_request.ContentLength = data.Length;
            // HttpWebRequest fills response.Cookies only when a CookieContainer is set, so this is
            // needed to capture the session cookies.
            m_request.CookieContainer = new CookieContainer();

            m_fireRequest = false;
            IAsyncResult iar = m_request.BeginGetRequestStream(null, null);
            WaitResponseComplete(iar);

            using (Stream stream = m_request.EndGetRequestStream(iar))
            {
                WriteDataAsync(data, stream);
            }

            iar = m_request.BeginGetResponse(null, null);
            WaitResponseComplete(iar);

            using (HttpWebResponse response = (HttpWebResponse)m_request.EndGetResponse(iar))
            {
                // Fewer than two cookies in the reply is taken as a failed login.
                if (response.Cookies.Count < 2)
                {
                    throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
                }
                m_cookies = response.Cookies;
            }
        }

        private void AttachLoginCookies()
        {
            if (m_cookies != null)
            {
                // keep the cookies from the form login
                m_request.CookieContainer = new CookieContainer();

                // A new container is built per request and every saved cookie is copied into it.
                IEnumerator de = m_cookies.GetEnumerator();
                while (de.MoveNext())
                {
                    Cookie oCookie = (Cookie)de.Current;
                    m_request.CookieContainer.Add(oCookie);
                }
            }
        }

        string GetDraftFolderUriCore()
        {
            string destUri = GetMailFolderUri();
            // Single quotes are doubled for the SQL string literal, and the result is XML-escaped
            // for the XML body; a folder named o'b becomes o''b before escaping.
            string scope = System.Security.SecurityElement.Escape(destUri.Replace("'", "''"));

            // Prepare searchrequest body
            string strQuery = "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"urn:schemas:httpmail:drafts\" FROM SCOPE('shallow traversal of \"" + scope + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' </a:sql></a:searchrequest>";

            byte[] queryContent = UnicodeEncoding.UTF8.GetBytes(strQuery);

            string strXml;

            // Prepare search request target
            InitWebRequest(destUri);
            AttachLoginCookies();
            m_request.Method = "SEARCH";
            m_request.ContentType = "text/xml";
            // Sends a Range header of rows 1 to 1, so the search returns at most the first
            // matching row.
            m_request.AddRange("rows", 1, 1);

            // Throws WebException on an HTTP error status, which GetDraftFolderUri inspects for
            // status 440.
            strXml = FireRequestWithLogin(queryContent);
            return ParseDraftFolderUri(strXml);
        }

        private string ParseDraftFolderUri(string strXml)
        {
            XmlDocument oDoc = new XmlDocument();
            // With no resolver, loading the reply fetches no external DTDs or entities.
            oDoc.XmlResolver = null;
            oDoc.LoadXml(strXml);

            XmlNamespaceManager nm = new XmlNamespaceManager(oDoc.NameTable);
            nm.AddNamespace("a", "DAV:");
            nm.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            nm.AddNamespace("d", "urn:schemas:httpmail:");

            // get the draft path url
            XmlNode oDrafts = oDoc.DocumentElement.SelectSingleNode("a:response/a:propstat/a:prop/d:drafts", nm);

            return oDrafts == null ? string.Empty : oDrafts.InnerText;
        }

        private void PrepareExceptionInfo(ref WebException ep)
        {
            client.log.AddFailure(ep.Message);

            // Only protocol errors carry a server response. For timeouts and connection failures
            // this returns after logging, and the caller rethrows the WebException.
            if (ep.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse response = (HttpWebResponse)ep.Response;
                using (Stream resStr = response.GetResponseStream())
                {
                    if (resStr != null)
                    {
                        using (StreamReader resReader = new StreamReader(resStr, Encoding.UTF8))
                        {
                            string body = resReader.ReadToEnd();

                            if (!String.IsNullOrEmpty(body))
                            {
                                client.log.AddInfo(body);
                            }

                            if (body == null)
                            {
                                body = "";
                            }

                            // The numeric HTTP status becomes the error code, for example 401 for
                            // a rejected login, and the body is added to the message.
                            throw new SmtpServerException(string.Format("{0}", (int)response.StatusCode), string.Format("{0} {1}", ep.Message, body));
                        }
                    }
                }
            }
        }

        private void HandleResponse(string response)
        {
            client.log.AddServerInfo(response);

            // Only EWS replies are parsed. For the other protocols an error status has already
            // thrown in EndGetResponse, so reaching here means success.
            if (m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                CheckEwsResponse(response);
            }

            client.log.AddClientInfo("The email has been submitted to server successfully, task completed.");
        }

        private void CheckEwsResponse(string response)
        {
            XmlDocument oDoc = new XmlDocument();
            oDoc.XmlResolver = null;
            oDoc.LoadXml(response);

            XmlNamespaceManager nm = new XmlNamespaceManager(oDoc.NameTable);
            nm.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nm.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nm.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = oDoc.DocumentElement;

            XmlNode node = root.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode", nm);
            // A reply without a ResponseCode element counts as success.
            string code = "NoError";
            if (node != null)
            {
                code = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Case-insensitive comparison of the first seven characters, so any code beginning
            // with NoError passes.
            if (string.Compare(code, 0, "NoError", 0, "NoError".Length, true) == 0)
            {
                return;
            }

            node = root.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", nm);
            // Used when the error reply has no MessageText element.
            string message = "Server Error";
            if (node != null)
            {
                message = node.InnerText;
            }

            throw new SmtpServerException(code, message);
        }

        private void InitSecurityProtocol()
        {
            // ServicePointManager settings are process-wide, so this also changes the protocols
            // for every other request made in the process.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
        }

        private void InitWebRequest(string url = "")
        {
            // An empty URL means the protocol's main endpoint from GetApiUri.
            string strUri = string.IsNullOrEmpty(url) ? GetApiUri() : url;

            client.log.AddClientInfo(string.Format("Connecting {0} ...", strUri));
            m_request = WebRequest.Create(strUri) as HttpWebRequest;
            // client.Timeout is in seconds; both timeouts take milliseconds, so 30 becomes 30000.
            m_request.ReadWriteTimeout = client.Timeout * 1000;
            m_request.Timeout = client.Timeout * 1000;

            ApplyProxySettings();

            // Credentials are attached last, after the proxy, so every request built here is
            // authenticated.
            AttachCredential();
        }

        /// <summary>
        /// With a non-HTTP proxy type or an empty proxy host, no proxy is set on the request.
        /// Credentials are set only when both a proxy user and a proxy password are given.
        /// </summary>
        private void ApplyProxySettings()
        {
            if (m_server.ProxyProtocol != SocksProxyProtocol.Http ||
                m_server.SocksProxyServer.Length == 0)
            {
                return;
            }

            WebProxy proxy = new WebProxy(m_server.SocksProxyServer, m_server.SocksProxyPort);

            if (m_server.SocksProxyUser.Length > 0)
            {
                // A proxy user alone turns default credentials off, even when no password is given
                // and no credentials are set.
                proxy.UseDefaultCredentials = false;
                if (m_server.SocksProxyPassword.Length > 0)
                {
                    proxy.Credentials = new NetworkCredential(
                        m_server.SocksProxyUser,
                        m_server.SocksProxyPassword);
                }
            }

            m_request.Proxy = proxy;
        }

        private void AttachCredential()
        {
            SmtpAuthType authType = m_server.AuthType;

            // AuthAuto becomes XOAUTH2 only for Graph and Gmail; EWS and WebDAV with AuthAuto use
            // a NetworkCredential.
            if (authType == SmtpAuthType.AuthAuto)
            {
                if (m_server.Protocol == ServerProtocol.MsGraphApi
                    || m_server.Protocol == ServerProtocol.GmailApi)
                {
                    authType = SmtpAuthType.XOAUTH2;
                }
            }

            if (authType == SmtpAuthType.XOAUTH2)
            {
                // In OAuth mode the Password field holds the access token, sent as a bearer
                // header.
                m_request.Headers.Add("Authorization", string.Format("Bearer {0}", m_server.Password));
                m_request.PreAuthenticate = true;
            }
            else
            {
                string login = m_server.User;
                string domain = "";
                // A user given as corp\ann is split into domain corp and login ann; without a
                // backslash, no domain is passed.
                int pos = login.IndexOf("\\");
                if (pos != -1)
                {
                    domain = login.Substring(0, pos);
                    login = login.Substring(pos + 1);
                }
                if (domain.Length > 0)
                {
                    m_request.Credentials = new NetworkCredential(login, m_server.Password, domain);
                }
                else
                {
                    m_request.Credentials = new NetworkCredential(login, m_server.Password);
                }
            }

            if (ServerProtocol.ExchangeEWS == m_server.Protocol)
            {
                // Adds X-AnchorMailbox only when EWSGetMailbox finds a mailbox name.
                string anchorMailbox = EWSGetMailbox();
                if (anchorMailbox.Length > 0)
                {
                    m_request.Headers.Add("X-AnchorMailbox", anchorMailbox);
                }
            }
        }

        private bool HasLargeAttachments()
        {
            // Side effect: m_totalLen is reset to the sum of encoded attachment lengths, and
            // SendWithAttachments later adds to it.
            m_totalLen = 0;
            int attachmentsSize = 0;

            MimePartCollection parts = m_mail.MimeParts;
            for (int i = 0; i < parts.Count; i++)
            {
                object item = parts[i];

                if (item is Attachment)
                {
                    Attachment att = item as Attachment;
                    attachmentsSize += att.UnencodeLength;
                    m_totalLen += att.EncodedLength;
                }
            }

            // The test is on the sum, so three 1 MiB attachments (3 MiB in all) choose this path
            // even though each is then sent by a plain POST.
            return attachmentsSize > m_maxRequestSize;
        }

        private void SendWithAttachments(bool saveOnly)
        {
            try
            {
                InitSecurityProtocol();

                m_curLen = 0;
                // The draft carries the message without attachments, base64-encoded as in
                // SaveDraftMessage.
                byte[] content = UnicodeEncoding.UTF8.GetBytes(
                    System.Convert.ToBase64String(m_mail.GetContentWithoutAttachment()));

                m_totalLen += content.Length;
                // The total now holds encoded attachment lengths plus draft body plus 1024; the
                // last event reports it as fully written.
                m_totalLen += 1024;

                // The returned id addresses the attachment uploads and the send request.
                string messageId = CreateMessage(content);

                MimePartCollection parts = m_mail.MimeParts;
                for (int i = 0; i < parts.Count; i++)
                {
                    object item = parts[i];
                    if (item is Attachment)
                    {
                        Attachment att = item as Attachment;
                        // Each attachment over 2 MiB goes through an upload session; smaller ones
                        // are posted whole as base64 JSON.
                        if (att.UnencodeLength > m_maxRequestSize)
                        {
                            UploadLargeAttachment(att, messageId);
                        }
                        else
                        {
                            UploadAttachment(att, messageId);
                        }
                    }
                }

                // SaveAsDraft passes true, so the draft stays in the mailbox unsent.
                if (!saveOnly)
                {
                    SendDraft(messageId);
                }

                client.TriggerWriteEvent(m_totalLen, m_totalLen);
            }
            catch (SmtpTerminatedException)
            {
                if (m_request != null)
                {
                    m_request.Abort();
                }
                throw;
            }
            catch (WebException ep)
            {
                PrepareExceptionInfo(ref ep);
                throw;
            }
        }

        // upload the attachment in slices through an upload session
        private void UploadLargeAttachment(Attachment att, string messageId)
        {
            // Asks Graph for an upload session on the draft; the JSON reply holds the URL the
            // slices go to.
            string strUri = string.Format("{0}messages/{1}/attachments/createUploadSession", GetBaseApiUri(), messageId);

            string contentId = att.ContentID;
            byte[] content = att.UnencodeContent;

            InitWebRequest(strUri);

            string strReq;
            // A content id marks the attachment as inline and passes the id along; otherwise it is
            // a plain file attachment.
            if (string.IsNullOrEmpty(contentId))
            {
                string fmt = @"{{""AttachmentItem"":{{""attachmentType"": ""file"",""name"": ""{0}"",""isInline"": false,""size"": {1}}}}}";
                strReq = string.Format(fmt, att.Name, content.Length);
            }
            else
            {
                string fmt = @"{{""AttachmentItem"":{{""attachmentType"": ""file"",""name"": ""{0}"",""isInline"": true,""contentId"": ""{1}"",""size"": {2} }}}}";
                strReq = string.Format(fmt, att.Name, contentId, content.Length);
            }

            byte[] createSessionContent = UnicodeEncoding.UTF8.GetBytes(strReq);

            PostData("POST", "application/json", createSessionContent);

            // Reads uploadUrl from the session reply; each slice goes to that URL.
            string sessionUrl = SimpleJsonParser.GetJsonString(FinishRequest(), "uploadUrl");

            // begin slice transfer
            int totalLen = content.Length;
            int curLen = 0;
            int readLen;
            byte[] subData;

            while (totalLen > 0)
            {
                if (totalLen > m_maxChunkSize)
                {
                    readLen = m_maxChunkSize;
                }
                else
                {
                    readLen = totalLen;
                }

                client.log.AddClientInfo(string.Format("Connecting {0} ...", sessionUrl));
                // Slice requests skip InitWebRequest, so AttachCredential adds no Authorization
                // header or credentials to them; only timeouts and proxy are set.
                m_request = WebRequest.Create(sessionUrl) as HttpWebRequest;
                m_request.ReadWriteTimeout = client.Timeout * 1000;
                m_request.Timeout = client.Timeout * 1000;

                ApplyProxySettings();

                subData = new byte[readLen];
                System.Buffer.BlockCopy(content, curLen, subData, 0, readLen);

                // For a 2621440-byte file the ranges are bytes 0-1048575, 1048576-2097151 and
                // 2097152-2621439, each over 2621440.
                m_request.Headers.Set("Content-Range", string.Format("bytes {0}-{1}/{2}", curLen, curLen + readLen - 1, content.Length));

                PostData("PUT", "application/octet-stream", subData);
                // Each slice's reply is read and discarded before the next slice starts.
                FinishRequest();

                totalLen = totalLen - readLen;
                curLen = curLen + readLen;
            }
        }

        private void UploadAttachment(Attachment att, string messageId)
        {
            string strUri = string.Format("{0}messages/{1}/attachments/", GetBaseApiUri(), messageId);

            string contentId = att.ContentID;
            // The whole attachment is base64-encoded into the contentBytes JSON field of a single
            // request.
            string contentBytes = System.Convert.ToBase64String(att.UnencodeContent);

            InitWebRequest(strUri);

            string strReq;
            if (string.IsNullOrEmpty(contentId))
            {
                string fmt = @"{{""@odata.type"": ""#microsoft.graph.fileAttachment"",""name"": ""{0}"",""isInline"": false,""contentBytes"": ""{1}""}}";
                strReq = string.Format(fmt, att.Name, contentBytes);
            }
            else
            {
                string fmt = @"{{""@odata.type"": ""#microsoft.graph.fileAttachment"",""name"": ""{0}"",""isInline"": true,""contentId"": ""{1}"",""contentBytes"": ""{2}""}}";
                strReq = string.Format(fmt, att.Name, contentId, contentBytes);
            }

            byte[] data = UnicodeEncoding.UTF8.GetBytes(strReq);

            PostData("POST", "application/json", data);
            FinishRequest();
        }

        private string CreateMessage(byte[] data)
        {
            // Posts the base64 MIME body to the mailbox's messages collection and returns the id
            // field from the JSON reply.
            string strUri = string.Format("{0}messages", GetBaseApiUri());

            InitWebRequest(strUri);
            PostData("POST", "text/plain", data);

            return SimpleJsonParser.GetJsonString(FinishRequest(), "id");
        }

        private void SendDraft(string messageId)
        {
            string strUri = string.Format("{0}messages/{1}/send", GetBaseApiUri(), messageId);

            InitWebRequest(strUri);

            m_request.Method = "POST";
            // A zero content length with no request stream opened; FinishRequest sends the empty
            // POST.
            m_request.ContentLength = 0;

            FinishRequest();
        }

        private void PostData(string method, string contentType, byte[] data)
        {
            m_request.Method = method;
            m_request.ContentType = contentType;
            m_request.ContentLength = data.Length;

            client.log.AddClientInfo(string.Format("Posting data [size:{0}] to server ...", data.Length));

            // Raised once per send, so the many requests of a draft send do not repeat these
            // events.
            if (!m_connectedEventFired)
            {
                client.TriggerConnectedEvent();
                client.TriggerAuthorizedEvent();
                m_connectedEventFired = true;
            }

            // Write events are on for all Graph draft requests.
            m_fireRequest = true;

            IAsyncResult iar = m_request.BeginGetRequestStream(null, null);
            WaitResponseComplete(iar);

            using (Stream stream = m_request.EndGetRequestStream(iar))
            {
                // WriteMailData counts into the shared m_curLen, so progress spans every request
                // of the send.
                WriteMailData(data, stream);
            }
        }

        private void SendData()
        {
            // Method and content type follow the protocol. EWS gets a SOAP body, Graph base64
            // text, and Gmail and WebDAV raw MIME; WebDAV uses PUT to store the item.
            if (m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                m_request.Method = "POST";
                m_request.ContentType = "text/xml";
            }
            else if (m_server.Protocol == ServerProtocol.MsGraphApi)
            {
                m_request.Method = "POST";
                m_request.ContentType = "text/plain";
            }
            else if (m_server.Protocol == ServerProtocol.GmailApi)
            {
                m_request.Method = "POST";
                m_request.ContentType = "message/rfc822";
            }
            else if (m_server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                m_request.Method = "PUT";
                m_request.ContentType = "message/rfc822";
            }
            else
            {
                m_request.ContentType = "application/x-www-form-urlencoded";
            }

            byte[] data = GetData();

            client.log.AddClientInfo(string.Format("Posting data [size:{0}] to server ...", data.Length));

            m_request.ContentLength = data.Length;
            // Unlike PostData, these events are raised on every call.
            client.TriggerConnectedEvent();
            client.TriggerAuthorizedEvent();
            m_fireRequest = true;

            IAsyncResult iar = m_request.BeginGetRequestStream(null, null);
            WaitResponseComplete(iar);

            using (Stream stream = m_request.EndGetRequestStream(iar))
            {
                // WriteDataAsync reports progress against this body alone.
                WriteDataAsync(data, stream);
            }
        }

        // progress is counted over the whole mail
        private void WriteMailData(byte[] data, Stream stream)
        {
            int curPos = 0, curLen = 0;
            int totalLen = data.Length;
            IAsyncResult iar = null;

            while (totalLen > 0)
            {
                if (totalLen > m_limitSize)
                {
                    curLen = m_limitSize;
                }
                else
                {
                    curLen = totalLen;
                }

                iar = stream.BeginWrite(data, curPos, curLen, null, null);
                WaitResponseComplete(iar);
                stream.EndWrite(iar);

                // m_curLen is not reset here, so it keeps counting across every PostData call of
                // one send.
                m_curLen += curLen;

                if (m_fireRequest)
                {
                    client.TriggerWriteEvent(m_curLen, m_totalLen);
                }

                curPos += curLen;
                totalLen -= curLen;
            }
        }

        private void WriteDataAsync(byte[] data, Stream stream)
        {
            int curPos = 0, curLen = 0, sentLen = 0;
            int totalLen = data.Length;
            IAsyncResult iar = null;

            while (totalLen > 0)
            {
                if (totalLen > m_limitSize)
                {
                    curLen = m_limitSize;
                }
                else
                {
                    curLen = totalLen;
                }

                iar = stream.BeginWrite(data, curPos, curLen, null, null);
                WaitResponseComplete(iar);
                stream.EndWrite(iar);

                // sentLen is local, so progress starts at 0 for each body.
                sentLen += curLen;

                if (m_fireRequest)
                {
                    client.TriggerWriteEvent(sentLen, data.Length);
                }

                curPos += curLen;
                totalLen -= curLen;
            }
        }

        private string FinishRequest()
        {
            // Sends the request if needed and waits for the reply. An HTTP error status makes
            // EndGetResponse throw WebException, which the catch blocks pass to
            // PrepareExceptionInfo.
            IAsyncResult iar = m_request.BeginGetResponse(null, null);

            WaitResponseComplete(iar);

            using (WebResponse response = m_request.EndGetResponse(iar))
            {
                using (Stream res = response.GetResponseStream())
                {
                    return GetHttpResponseMessage(res);
                }
            }
        }

        /// <summary>
        /// Reads in 1024-byte pieces until a read returns 0, decoding them as UTF-8 with one decoder.
        /// </summary>
        private string GetHttpResponseMessage(Stream stream)
        {
            IAsyncResult iar = null;
            StringBuilder sb = new StringBuilder();
            int readLen = 0;
            // One decoder over all reads keeps a multi-byte UTF-8 character whole when it is split
            // between two reads.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            // Sized for the most characters 1024 bytes can decode to, so each read's output fits.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];
            do
            {
                byte[] btempBuff = new byte[1025];

                iar = stream.BeginRead(btempBuff, 0, 1024, null, null);

                WaitResponseComplete(iar);

                readLen = stream.EndRead(iar);

                if (readLen <= 0)
                {
                    break;
                }

                sb.Append(chars, 0, decoder.GetChars(btempBuff, 0, readLen, chars, 0));
            } while (readLen > 0);

            return sb.ToString();
        }

        private byte[] GetData()
        {
            // Passed to the EWS encoder; it does not affect the other protocols.
            bool saveSent = client.SaveCopy;
            ServerProtocol protocol = m_server.Protocol;

            if (protocol == ServerProtocol.ExchangeEWS)
            {
                // The mailbox for the EWS request, which may be empty.
                string fromMailAddress = EWSGetMailbox();

                byte[] ews = UnicodeEncoding.UTF8.GetBytes(
                    m_contentWithoutAttachment == null ? EwsMailEncoder.EncodeMail(m_mail, fromMailAddress, saveSent) :
                    EwsMailEncoder.EncodeRawMail(m_contentWithoutAttachment, fromMailAddress, saveSent)
                    );
                return ews;
            }
            else if (protocol == ServerProtocol.MsGraphApi)
            {
                // Graph gets the MIME bytes as base64 text, whether they come from encoded input
                // or from m_mail.
                byte[] graph = UnicodeEncoding.UTF8.GetBytes(
                    System.Convert.ToBase64String(m_contentWithoutAttachment == null ? m_mail.EncodedContent : m_contentWithoutAttachment));
                return graph;
            }
            else
            {
                // Gmail and WebDAV take the raw MIME message, with encoded input taking priority
                // over m_mail.
                if (m_contentWithoutAttachment != null)
                {
                    return m_contentWithoutAttachment;
                }
                return m_mail.EncodedContent;
            }
        }

        private string EWSGetMailbox()
        {
            string ewsImpersonatedUser = m_server.EWSImpersonatedUser;

            // A configured impersonated user always wins.
            if (ewsImpersonatedUser.Length == 0)
            {
                // the authentication type is OAuth 2.0
                if (m_server.AuthType == SmtpAuthType.XOAUTH2)
                {
                    // Decodes the token payload to look for the upn and unique_name claims.
                    var json = SimpleJsonParser.DecodeJwtPlayload(m_server.Password);
                    var username = SimpleJsonParser.GetJsonValue(json, "upn").Trim("\" \t\n".ToCharArray());
                    var aliasName = SimpleJsonParser.GetJsonValue(json, "unique_name").Trim("\" \t\n".ToCharArray());

                    // m_server.User is used only when the token has neither claim. Otherwise, with
                    // no impersonated user, the result stays empty and AttachCredential adds no
                    // X-AnchorMailbox header.
                    if (username.Length == 0)
                    {
                        if (aliasName.Length == 0)
                        {
                            ewsImpersonatedUser = m_server.User;
                        }
                    }
                }
            }
            return ewsImpersonatedUser;
        }

        private void WaitResponseComplete(IAsyncResult iar)
        {
            // The timeout window starts when this wait begins, so each asynchronous step gets its
            // own client.Timeout seconds.
            DateTime dtRecent = DateTime.Now;
            while (!iar.AsyncWaitHandle.WaitOne(100, false))
            {
                if (dtRecent.AddSeconds(client.Timeout) < DateTime.Now)
                {
                    // Timeout to wait the response
                    throw new System.Net.WebException("No response was received during the time-out period for a request.", System.Net.WebExceptionStatus.Timeout);
                }
                // Raised on every 100 ms poll that ends without completion.
                client.TriggerIdleEvent();
            }
        }

        private string GetApiUri()
        {
            // Maps each protocol to its main endpoint; WebDAV uses the mailbox folder.
            switch (m_server.Protocol)
            {
                case ServerProtocol.ExchangeEWS:
                    return GetEWSApiUri();
                case ServerProtocol.ExchangeWebDav:
                    return this.GetMailFolderUri();
                case ServerProtocol.GmailApi:
                    return GetGmailApiUri();
                case ServerProtocol.MsGraphApi:
                    return GetGraphApiUri();
                default:
                    throw new ArgumentException("HttpMailClient doesn't support SMTP protocol");
            }
        }

        private string GetEWSApiUri()
        {
            string server = m_server.Server;
            // A server without a slash is treated as a bare host, and the EWS service path is
            // appended.
            if (server.IndexOf("/") == -1)
            {
                server += "/ews/exchange.asmx";
            }

            // The scheme check is case-sensitive; plain http is used only for ConnectNormal, and
            // https for every other connect type.
            if (String.Compare(server, 0, "http", 0, "http".Length) != 0)
            {
                server = m_server.ConnectType == SmtpConnectType.ConnectNormal ? (@"http://" + server) : (@"https://" + server);
            }

            return server;
        }

        private string GetMailFolderUri()
        {
            string server = m_server.Server;
            // A bare host gains the /exchange/ path.
            if (server.IndexOf("/") == -1)
            {
                server += "/exchange/";
            }
            if (String.Compare(server, 0, "http", 0, "http".Length) != 0)
            {
                server = m_server.ConnectType == SmtpConnectType.ConnectNormal ? (@"http://" + server) : (@"https://" + server);
            }

            // The alias, when set, names the mailbox instead of the login; any domain\ prefix is
            // dropped, so corp\ann gives ann.
            string strAlias = m_server.Alias.Length > 0 ? m_server.Alias : m_server.User;

            int pos = strAlias.IndexOf("\\");
            if (pos != -1)
            {
                strAlias = strAlias.Substring(pos + 1);
            }
            // The server part ends in a slash, so the mailbox name is appended directly.
            return server + strAlias;
        }

        private string GetBaseApiUri()
        {
            var subChild = m_server.Server;

            // server is not set in Microsoft Graph mode, default address will be used.
            if (String.IsNullOrEmpty(subChild) == true)
            {
                // With no server set, the default Graph v1.0 users URL is built with the alias or
                // else the user.
                return string.Format("https://graph.microsoft.com/v1.0/users/{0}/", String.IsNullOrEmpty(m_server.Alias) ? m_server.User : m_server.Alias);
            }

            // A server equal to the bare users URL (any case) gets the mailbox name and a trailing
            // slash appended.
            if (String.Compare(subChild, "https://graph.microsoft.com/v1.0/users/", true) == 0)
            {
                return string.Format("{0}{1}/", subChild, String.IsNullOrEmpty(m_server.Alias) ? m_server.User : m_server.Alias);
            }

            // when the server is only a host name, append the users path.
            if (subChild.IndexOf("/") == -1)
            {
                // A bare host gains the /v1.0/users/{mailbox}/ path.
                subChild = subChild + string.Format("/v1.0/users/{0}/", String.IsNullOrEmpty(m_server.Alias) ? m_server.User : m_server.Alias);
            }

            if (String.Compare(subChild, 0, "http", 0, "http".Length) != 0)
            {
                subChild = @"https://" + subChild;
            }

            // When the url ends with "/sendMail", remove "sendMail" automatically.
            if (subChild.Length > "/sendMail".Length)
            {
                if (String.Compare(subChild, subChild.Length - "/sendMail".Length,
                    "/sendMail", 0, "/sendMail".Length, true) == 0)
                {
                    subChild = subChild.Substring(0, subChild.Length - "sendMail".Length);
                }
            }

            return subChild;
        }

        private string GetGraphApiUri()
        {
            // Graph's one-request send endpoint under the mailbox base.
            return string.Format("{0}sendMail", GetBaseApiUri());
        }

        private string GetGmailApiUri()
        {
            string server = m_server.Server;
            if (server.Length == 0)
            {
                // With no server set, Gmail's media upload send endpoint for the signed-in user is
                // used.
                return "https://www.googleapis.com/upload/gmail/v1/users/me/messages/send?uploadType=media";
            }
            else
            {
                if (server.IndexOf("/") == -1)
                {
                    // A bare host gains the same upload send path.
                    server += "/upload/gmail/v1/users/me/messages/send?uploadType=media";
                }
            }

            // Only https is added here, whatever the connect type.
            if (String.Compare(server, 0, "http", 0, "http".Length) != 0)
            {
                server = @"https://" + server;
            }

            return server;
        }
    }
}
