/*
 * Sends e-mail over HTTP mail APIs instead of SMTP: Exchange EWS, Exchange WebDAV, Microsoft Graph
 * and the Gmail API. A client is made through one of the two Create methods. Send or SaveAsDraft
 * then chooses a path from the server protocol. Each HTTP call goes through CreateRequest, which
 * builds a fresh HttpWebRequest in the shared m_oRequest field with timeout, proxy and login
 * already set. The body is then written in pieces and the reply read back, with every asynchronous
 * step polled by SubmitWaitHandle so that time-outs and cancellation are honoured. Progress and
 * connection events are raised on the owning SmtpClient, and failures come out as WebException or
 * SmtpServerException after being logged.
 */
#pragma warning disable 1591
namespace EASendMail
{
    using System;
    using System.Text;
    using System.Net;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// One instance serves one send or save. Methods replace m_oRequest on every HTTP call, and the
    /// byte counters and session flag carry over between calls, so an instance is not meant for
    /// concurrent use.
    /// </summary>
    class MailHttpClient
    {
        /// <summary>
        /// Largest slice, in bytes, handed to a single BeginWrite by Write and WriteBuffer.
        /// </summary>
        private const int MAX_BUFFER_SIZE = 8191;
        /// <summary>
        /// 2 MiB (2,097,152 bytes) of unencoded attachment data. A message whose attachments total
        /// more than this takes the Graph segmented path, and a single attachment larger than this
        /// goes through an upload session.
        /// </summary>
        private const int GRAPH_ATTACHMENT_LIMIT = 2 * 1024 * 1024;
        /// <summary>
        /// 1 MiB (1,048,576 bytes), the size of each PUT sent to a Graph upload session.
        /// </summary>
        private const int GRAPH_POST_CHUNCK_LIMIT = 1 * 1024 * 1024;

        /// <summary>
        /// Running count of bytes written by WriteBuffer across all requests of one segmented Graph
        /// send. It is reset before each send starts.
        /// </summary>
        private int m_nSendBytes = 0;
        /// <summary>
        /// Expected total used as the denominator of progress events on the Graph message paths.
        /// NeedSegmentedUpload seeds it with the encoded attachment lengths, and the send methods
        /// add to it.
        /// </summary>
        private int m_nTotalSendBytes = 0;

        private SmtpClient m_oSmtpClient;
        private SmtpMail m_oMessage;
        private SmtpServer m_oServer;
        private HttpWebRequest m_oRequest;
        /// <summary>
        /// Raw message bytes supplied by the second Create overload. When set, they take priority
        /// over m_oMessage when the body is built.
        /// </summary>
        private byte[] m_cAsyncContent;
        /// <summary>
        /// Selects whether Write and WriteBuffer raise FireSendProgress. Message uploads set it to
        /// true. Search and sign-in posts set it to false, so those bytes are not reported as mail
        /// progress.
        /// </summary>
        private bool m_bUploadData;
        /// <summary>
        /// Cookies returned by the OWA forms sign-in. AddHttpClientLogin copies them onto later
        /// WebDAV requests.
        /// </summary>
        private CookieCollection m_oOWACookies;
        /// <summary>
        /// Ensures that FireConnected and FireAuthorized are raised only once across the several
        /// requests of one Graph message send.
        /// </summary>
        private bool m_bSessionStarted;

        private MailHttpClient()
        {

        }

        /// <summary>
        /// Builds a client for a composed SmtpMail. Every protocol except plain SMTP is accepted.
        /// </summary>
        public static MailHttpClient Create(SmtpClient oClient, SmtpServer oServer, SmtpMail oMail)
        {
            MailHttpClient ret = new MailHttpClient();

            if (oServer.Protocol == ServerProtocol.Smtp)
            {
                throw new ArgumentException("HttpMailClient doesn't support SMTP protocol");
            }

            ret.m_oSmtpClient = oClient;
            ret.m_oServer = oServer;
            ret.m_oMessage = oMail;

            return ret;
        }

        /// <summary>
        /// Builds a client for raw message bytes with no SmtpMail object. WebDAV is refused here as
        /// well as SMTP, so only EWS, Graph and Gmail can send such content.
        /// </summary>
        public static MailHttpClient Create(SmtpClient oClient, SmtpServer oServer, byte[] cAsyncContent)
        {
            MailHttpClient ret = new MailHttpClient();
			
            if (oServer.Protocol == ServerProtocol.Smtp || oServer.Protocol == ServerProtocol.ExchangeWebDav)
            {
                throw new ArgumentException("HttpMailClient doesn't support SMTP/WebDAV protocol");
            }

            ret.m_oSmtpClient = oClient;
            ret.m_oServer = oServer;
            ret.m_cAsyncContent = cAsyncContent;

            return ret;
        }

        /// <summary>
        /// Saving a draft only works with Graph. When session upload is on and attachments exceed
        /// the limit, the message is created and attachments are added without the final send call.
        /// Otherwise the whole MIME message is posted to the mailbox's messages collection and left
        /// there.
        /// </summary>
        public void SaveAsDraft()
        {
            if (m_oServer.Protocol != ServerProtocol.MsGraphApi)
            {
                throw new Exception("Current protocol doesn't support this method, only Graph Api supports SaveAsDraft.");
            }

            if (m_oServer.Protocol == ServerProtocol.MsGraphApi)
            {
                if (m_oSmtpClient.UseSessionFileInGraphApi)
                {
                    if (NeedSegmentedUpload())
                    {
                        // large attachments are uploaded one by one
                        m_bSessionStarted = false;
                        SendEmail(true);
                        return;
                    }
                }
            }

            // upload the whole message at once
            SendEmailAndSaveOnly();
        }

        /// <summary>
        /// Creates a Graph message from the full MIME content without sending it. This leaves it in
        /// the mailbox as a draft.
        /// </summary>
        private void SendEmailAndSaveOnly()
        {
            byte[] data = null;

            try
            {
                ServicePointInitial();

                // Graph accepts MIME as base64 text, so the encoded message is base64-encoded and
                // those characters are posted as UTF-8 bytes.
                data = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(m_oMessage.EncodedContent));
                m_nTotalSendBytes += data.Length;
                m_nSendBytes = 0;

                CreateMessage(data);
                m_oSmtpClient.FireSendProgress(m_nTotalSendBytes, m_nTotalSendBytes);
            }
            catch (SmtpTerminatedException)
            {
                if (m_oRequest != null)
                {
                    m_oRequest.Abort();
                }

                throw;
            }
            catch (WebException ex)
            {
                WebExceptionHandle(ref ex);
                throw;
            }
        }

        /// <summary>
        /// Main send entry point. WebDAV uses its two-step PUT and MOVE flow. Graph with session
        /// upload and large attachments uses the multi-request flow. Every other case makes one
        /// POST or PUT of the whole message to the URL chosen by GetUserFolder.
        /// </summary>
        public void Send()
        {
            m_oSmtpClient.LogPool.LogRaw(m_oServer.ToConversationString());

            if (m_oServer.Protocol == ServerProtocol.ExchangeWebDav)
            {
                SendWebDav();
                return;
            }
            else if (m_oServer.Protocol == ServerProtocol.MsGraphApi)
            {
                if (m_oSmtpClient.UseSessionFileInGraphApi)
                {
                    // Raw-content clients have no m_oMessage and therefore no attachment list, so
                    // they always take the single-request path.
                    if (m_oMessage != null && NeedSegmentedUpload())
                    {
                        // large attachments are uploaded one by one
                        m_bSessionStarted = false;
                        SendEmail(false);
                        return;
                    }
                }
            }

            // api sending
            try
            {
                ServicePointInitial();

                // An empty URI makes CreateRequest fall back to the protocol's default endpoint
                // from GetUserFolder.
                CreateRequest("");
                SubmitContentRequest();
                LogFinialResult(GetResponse());
            }
            catch (SmtpTerminatedException)
            {
                if (m_oRequest != null)
                {
                    m_oRequest.Abort();
                }

                throw;
            }
            catch (WebException ex)
            {
                WebExceptionHandle(ref ex);
                throw;
            }
        }

        /// <summary>
        /// Adds up the unencoded lengths of all attachment parts. As a side effect, it resets
        /// m_nTotalSendBytes to the sum of their encoded lengths, which the later progress events
        /// use as part of the total. For example, two attachments of 1.5 MB each give 3 MB, which
        /// is above the 2 MiB limit, so the segmented path is taken. Each of those attachments is
        /// still uploaded normally, because each one alone is under the limit.
        /// </summary>
        private bool NeedSegmentedUpload()
        {
            // calculate total attachments size
            int attachmentSize = 0;
            object obj = null;
            m_nTotalSendBytes = 0;

            MimePartCollection parts = m_oMessage.MimeParts;
            for (int count = 0; count < parts.Count; count++)
            {
                obj = parts[count];
                if (obj is Attachment)
                {
                    Attachment attachment = obj as Attachment;
                    attachmentSize += attachment.UnencodedLength;
                    m_nTotalSendBytes += attachment.EncodedLength;
                }
            }

            return attachmentSize > GRAPH_ATTACHMENT_LIMIT;
        }

        /// <summary>
        /// Graph segmented flow. First the message without attachments is created to get its id.
        /// Then each attachment is added to that message, through an upload session when it exceeds
        /// 2 MiB and as a single JSON post otherwise. Finally the message is sent, unless it is a
        /// draft. The calls must run in this order, because every later URL needs the message id.
        /// </summary>
        private void SendEmail(bool bSaveAsDraft)
        {
            try
            {
                ServicePointInitial();

                // write header and content without attachments first
                byte[] contentWithoutAttachment = System.Text.Encoding.UTF8.GetBytes(
                    Convert.ToBase64String(m_oMessage.GetContentWithoutAttachment()));
                m_nTotalSendBytes += contentWithoutAttachment.Length;
                // Adds a fixed 1024 bytes to the expected total as an allowance beyond the
                // measured content. The final progress event reports the total as fully sent
                // regardless.
                m_nTotalSendBytes += 1024;
                m_nSendBytes = 0;

                // The id parsed from the create reply addresses all later attachment and send
                // requests.
                string messageId = CreateMessage(contentWithoutAttachment);

                // upload attachments
                MimePartCollection parts = m_oMessage.MimeParts;
                object part = null;
                for (int index = 0; index < parts.Count; index++)
                {
                    part = parts[index];
                    if (part is Attachment)
                    {
                        Attachment attach = part as Attachment;
                        if (attach.UnencodedLength > GRAPH_ATTACHMENT_LIMIT)
                        {
                            // use createUploadSession to upload a large file
                            CreateUploadSessionRequest(attach, messageId);
                        }
                        else
                        {
                            // upload a normal file attachment
                            UploadAttachmentRequest(attach, messageId);
                        }
                    }
                }

                if (bSaveAsDraft == false)
                {
                    SubmitSendMessageRequest(messageId);
                }

                m_oSmtpClient.FireSendProgress(m_nTotalSendBytes, m_nTotalSendBytes);
            }
            catch (SmtpTerminatedException)
            {
                if (m_oRequest != null)
                {
                    m_oRequest.Abort();
                }
                
                throw;
            }
            catch (WebException ex)
            {
                WebExceptionHandle(ref ex);
                throw;
            }
        }

        /// <summary>
        /// Logs the error. For an HTTP protocol error with a readable body, it logs that body and
        /// throws an SmtpServerException whose code is the numeric status, for example "400". In
        /// that case the caller's rethrow is never reached. For other statuses, or when there is no
        /// response stream, it returns and the caller rethrows the original WebException.
        /// </summary>
        private void WebExceptionHandle(ref WebException ex)
        {
            m_oSmtpClient.LogPool.LogError(ex.Message);

            if (ex.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse resp = (HttpWebResponse)ex.Response;

                using (Stream resStream = resp.GetResponseStream())
                {
                    if (resStream != null)
                    {
                        using (StreamReader read = new StreamReader(resStream, Encoding.UTF8))
                        {
                            string jsonContent = read.ReadToEnd();
                            if (!string.IsNullOrEmpty(jsonContent))
                            {
                                m_oSmtpClient.LogPool.LogRaw(jsonContent);
                            }

                            if (jsonContent == null)
                            {
                                jsonContent = "";
                            }

                            throw new SmtpServerException(string.Format(@"{0}", (int)resp.StatusCode),
                             string.Format("{0} {1}", ex.Message, jsonContent));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Legacy Exchange WebDAV send. The message is stored as a uniquely named .eml item, either
        /// in the Drafts URL found by search or in the mailbox's Drafts folder. A MOVE to the
        /// submission URI then makes the server send it.
        /// </summary>
        private void SendWebDav()
        {
            try
            {
                ServicePointInitial();

                string uploadUrl = GetDraftsUserFolder();

                if (string.IsNullOrEmpty(uploadUrl))
                {
                    string user_folder = GetUserUrl();
                    // A new GUID per message keeps the item name from colliding with existing
                    // drafts.
                    uploadUrl = string.Format(@"{0}/Drafts/{1}.eml", user_folder, Guid.NewGuid().ToString());
                }
                else
                {
                    uploadUrl = string.Format(@"{0}/{1}.eml", uploadUrl, Guid.NewGuid().ToString());
                }

                // step 1 create a message
                CreateRequest(uploadUrl);
                AddHttpClientLogin();
                SubmitContentRequest();
                LogFinialResult(GetResponse());

                // step 2 move the message to submission uri to send it
                string destPath = string.Format(@"{0}/##DavMailSubmissionURI##/", GetUserUrl());
                // A fresh request is needed for the MOVE, because each HttpWebRequest can be sent
                // only once. The forms cookies must be applied again for the same reason.
                CreateRequest(uploadUrl);
                AddHttpClientLogin();
                m_oRequest.Method = "MOVE";
                m_oRequest.Headers.Add("Destination", destPath);
                LogFinialResult(GetResponse());
            }
            catch (SmtpTerminatedException)
            {
                if (m_oRequest != null)
                {
                    m_oRequest.Abort();
                }

                throw;
            }
            catch (WebException ex)
            {
                WebExceptionHandle(ref ex);
                throw;
            }
        }

        // get drafts folder via a search query
        private string GetDraftsUserFolder()
        {
            string drafts = null;

            try
            {
                // Runs a WebDAV SEARCH for the drafts folder property. A 440 reply is handled
                // below.
                drafts = SubmitGetDraftsFolderRequest();
            }
            catch (WebException ex)
            {
                // Status 440 means the session needs forms sign-in; after signing in the search is
                // retried once. Any other protocol error, or a reply that is not XML, gives an empty
                // string so the caller builds the Drafts URL by hand, while other failures propagate.
                if (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == (HttpStatusCode)440)
                {
                    // sign in through forms based authentication and try again
                    SignInOWAFBA();
                    drafts = SubmitGetDraftsFolderRequest();
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (XmlException)
            {
                return string.Empty;
            }

            return drafts;
        }

        // Try to login to OWA through Forms Based Authentication.
        private void SignInOWAFBA()
        {
            string userUrl = GetUserUrl();
            string owaLogoffURL = userUrl.Substring(0, userUrl.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";

            CreateRequest(owaLogoffURL);

            m_oRequest.Method = "POST";
            // A cookie container must be set on the request, or HttpWebRequest would not collect
            // the session cookies the server returns.
            m_oRequest.CookieContainer = new CookieContainer();
            m_oRequest.ContentType = "application/x-www-form-urlencoded";

            byte[] bytes = Encoding.UTF8.GetBytes(string.Format("destination={0}&username={1}&password={2}",
                Uri.EscapeDataString(userUrl), Uri.EscapeDataString(m_oServer.User), Uri.EscapeDataString(m_oServer.Password)));

            m_oRequest.ContentLength = bytes.Length;

            System.IAsyncResult result;
            result = m_oRequest.BeginGetRequestStream(null, null);
            SubmitWaitHandle(result);

            // Credentials are posted here, so no progress is reported for these bytes.
            m_bUploadData = false;

            using (Stream reqStream = m_oRequest.EndGetRequestStream(result))
            {
                Write(bytes, reqStream);
            }

            result = m_oRequest.BeginGetResponse(null, null);
            SubmitWaitHandle(result);

            using (HttpWebResponse resp = (HttpWebResponse)m_oRequest.EndGetResponse(result))
            {
                // Check the number of cookies.
                if (resp.Cookies.Count < 2)
                    throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");

                // These cookies are reused by AddHttpClientLogin on every later WebDAV request of
                // this instance.
                m_oOWACookies = resp.Cookies;
            }
        }

        // This method manually add logon cookies.
        private void AddHttpClientLogin()
        {
            // Add cookies.
            if (m_oOWACookies != null)
            {
                // A new container is set on each request, because CreateRequest always builds a
                // request without one.
                m_oRequest.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in m_oOWACookies)
                {
                    m_oRequest.CookieContainer.Add(cookie);
                }
            }
        }

        /// <summary>
        /// Builds a DAV SQL query for the httpmail drafts property of the mailbox root using a
        /// shallow traversal. It posts the query with the SEARCH method and returns the folder URL
        /// parsed from the multistatus reply. An empty string is returned when the reply has no
        /// such property.
        /// </summary>
        private string SubmitGetDraftsFolderRequest()
        {
            string userUrl = GetUserUrl();

            string str = "<?xml version=\"1.0\"?>"
            + "<a:searchrequest xmlns:a=\"DAV:\"><a:sql>"
            + "SELECT \"urn:schemas:httpmail:drafts\" FROM SCOPE('shallow traversal of \"" + userUrl + "\"') "
            + "WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' "
            + "</a:sql></a:searchrequest>";

            CreateRequest(userUrl);
            AddHttpClientLogin();

            // Post SEARCH data.
            m_oRequest.Method = "SEARCH";
            m_oRequest.ContentType = "text/xml";
            // Sends "Range: rows=1-1" so the server returns only the first matching row.
            m_oRequest.AddRange("rows", 1, 1);

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
            string xmlDoc = SubmitDataRequest(bytes);

            return ParseSearchNameSpace(xmlDoc);
        }

        private string ParseSearchNameSpace(string xmlContent)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops LoadXml from fetching any external DTDs or entities named in
            // the server reply.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlContent);
            XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
            ns.AddNamespace("a", "DAV:");
            ns.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            ns.AddNamespace("d", "urn:schemas:httpmail:");

            // An empty string is returned if the response has no drafts property, so the caller
            // falls back to the mailbox Drafts folder.
            XmlNode draftsNode = xmlDoc.DocumentElement.SelectSingleNode("a:response/a:propstat/a:prop/d:drafts", ns);
            return draftsNode == null ? string.Empty : draftsNode.InnerText;
        }

        private void ServicePointInitial()
        {
            // Sets the process-wide ServicePointManager protocols to TLS 1.0, 1.1 and 1.2. This
            // affects every later HTTPS connection in the process, not only this client's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Every HTTP call starts here. The method replaces m_oRequest with a new request and
        /// applies the timeout, proxy and login. Callers then set the method, headers and body on
        /// m_oRequest.
        /// </summary>
        private void CreateRequest(string strUri = "")
        {
            string url = string.IsNullOrEmpty(strUri) ? GetUserFolder() : strUri;

            m_oSmtpClient.LogPool.Log(string.Format("Connecting {0} ...", url));
            m_oRequest = WebRequest.Create(url) as HttpWebRequest;
            // SmtpClient.Timeout is in seconds, the same unit SubmitWaitHandle uses, and
            // HttpWebRequest takes milliseconds.
            m_oRequest.Timeout = m_oSmtpClient.Timeout * 1000;
            m_oRequest.ReadWriteTimeout = m_oSmtpClient.Timeout * 1000;

            SetProxy();
            SetHttpClientLogin();
        }

        private void SetProxy()
        {
            // Only HTTP proxy settings with a server are applied, through WebProxy; an empty
            // server or a non-HTTP proxy type leaves the default proxy.
            if (m_oServer.ProxyProtocol != SocksProxyProtocol.Http ||
                m_oServer.SocksProxyServer.Length == 0)
            {
                return;
            }

            WebProxy webproxy = new WebProxy(m_oServer.SocksProxyServer, m_oServer.SocksProxyPort);
            // Proxy credentials are set only when both user and password are non-empty. Otherwise
            // the proxy is used without explicit credentials.
            if (m_oServer.SocksProxyUser.Length > 0 && m_oServer.SocksProxyPassword.Length > 0)
            {
                webproxy.UseDefaultCredentials = false;
                webproxy.Credentials = new NetworkCredential(m_oServer.SocksProxyUser, m_oServer.SocksProxyPassword);
            }

            m_oRequest.Proxy = webproxy;
        }

        /// <summary>
        /// Chooses the authentication. With AuthAuto, Graph and Gmail switch to OAuth. For OAuth
        /// the password field holds the access token and is sent as a Bearer header. Any other type
        /// sends network credentials, splitting "domain\name" into domain and user. For example,
        /// "corp\name" becomes user "name" in domain "corp".
        /// </summary>
        private void SetHttpClientLogin()
        {
            SmtpAuthType authType = m_oServer.AuthType;
            if (authType == SmtpAuthType.AuthAuto)
            {
                if (m_oServer.Protocol == ServerProtocol.MsGraphApi || m_oServer.Protocol == ServerProtocol.GmailApi)
                {
                    authType = SmtpAuthType.XOAUTH2;
                }
            }

            if (authType == SmtpAuthType.XOAUTH2)
            {
                m_oRequest.Headers.Add("Authorization", string.Format("Bearer {0}", m_oServer.Password));
                // PreAuthenticate lets the request send its authentication on the first attempt
                // instead of waiting for a challenge.
                m_oRequest.PreAuthenticate = true;
            }
            else
            {
                string user = m_oServer.User;
                string domain = "";

                // If there is a backslash in the login, then treat the first component
                // as a domain.
                int index = user.IndexOf("\\");
                if (index != -1)
                {
                    domain = user.Substring(0, index);
                    user = user.Substring(index + 1);
                }

                m_oRequest.Credentials = (domain.Length == 0) ?
                    new NetworkCredential(user, m_oServer.Password) :
                    new NetworkCredential(user, m_oServer.Password, domain);
            }

            // For EWS, the anchor mailbox header routes the request to the mailbox being used. The
            // header is left out when GetMailboxString returns empty.
            if (m_oServer.Protocol == ServerProtocol.ExchangeEWS)
            {
                string mailbox = GetMailboxString();
                if (mailbox.Length > 0)
                {
                    m_oRequest.Headers.Add("X-AnchorMailbox", mailbox);
                }
            }
        }

        /// <summary>
        /// Posts a non-message body, such as a search query, and returns the reply text. The caller
        /// must have set the method and content type before calling.
        /// </summary>
        private string SubmitDataRequest(byte[] data)
        {
            System.IAsyncResult res;

            m_oRequest.ContentLength = data.Length;

            res = m_oRequest.BeginGetRequestStream(null, null);
            SubmitWaitHandle(res);

            // Cleared after the request stream is obtained but before writing, so Write raises no
            // progress for this data.
            m_bUploadData = false;

            using (Stream reqStream = m_oRequest.EndGetRequestStream(res))
            {
                Write(data, reqStream);
            }

            return GetResponse();
        }

        /// <summary>
        /// POSTs content to the Graph messages collection, which creates a message item, and
        /// returns the "id" value from the JSON reply.
        /// </summary>
        private string CreateMessage(byte[] content)
        {
            string messageUrl = string.Format("{0}messages", GetUserApiUrl());

            CreateRequest(messageUrl);
            SubmitRequest("POST", "text/plain", content);

            return SimpleJsonParser.GetJsonString(GetResponse(), "id");
        }

        /// <summary>
        /// Shared body writer for the Graph multi-request flow. It uses WriteBuffer, so progress
        /// accumulates across requests against m_nTotalSendBytes rather than restarting for each
        /// request.
        /// </summary>
        private void SubmitRequest(string method, string contentType, byte[] data)
        {
            m_oRequest.Method = method;
            m_oRequest.ContentType = contentType;
            m_oRequest.ContentLength = data.Length;
            m_bUploadData = true;

            m_oSmtpClient.LogPool.Log(string.Format(@"Posting data [size:{0}] to server ...", data.Length));

            System.IAsyncResult res;
            res = m_oRequest.BeginGetRequestStream(null, null);
            SubmitWaitHandle(res);

            // The connection and authorization events are raised after the first request stream
            // opens, which confirms the server accepted the connection. They are raised once per
            // session, not once per request.
            if (!m_bSessionStarted)
            {
                m_oSmtpClient.FireConnected();
                m_oSmtpClient.FireAuthorized();
                m_bSessionStarted = true;
            }

            using (Stream reqStream = m_oRequest.EndGetRequestStream(res))
            {
                WriteBuffer(data, reqStream);
            }
        }

        /// <summary>
        /// Single-request send. The method and content type follow the protocol: EWS posts SOAP
        /// XML, Graph posts base64 MIME as text/plain, Gmail posts raw rfc822, and WebDAV PUTs raw
        /// rfc822. Unlike SubmitRequest, it raises the connection events on every call, and its
        /// progress counts from zero against this body alone.
        /// </summary>
        private void SubmitContentRequest()
        {
            if (m_oServer.Protocol == ServerProtocol.ExchangeEWS)
            {
                m_oRequest.Method = "POST";
                m_oRequest.ContentType = "text/xml";
            }
            else if (m_oServer.Protocol == ServerProtocol.MsGraphApi)
            {
                m_oRequest.Method = "POST";
                m_oRequest.ContentType = "text/plain";
            }
            else if (m_oServer.Protocol == ServerProtocol.GmailApi)
            {
                m_oRequest.Method = "POST";
                m_oRequest.ContentType = "message/rfc822";
            }
            else if (m_oServer.Protocol == ServerProtocol.ExchangeWebDav)
            {
                m_oRequest.Method = "PUT";
                m_oRequest.ContentType = "message/rfc822";
            }
            else
            {
                // This branch sets no Method, so the request keeps HttpWebRequest's default.
                m_oRequest.ContentType = "application/x-www-form-urlencoded";
            }

            byte[] data = PrepareMessageContent();

            m_oRequest.ContentLength = data.Length;
            m_bUploadData = true;

            m_oSmtpClient.LogPool.Log(string.Format(@"Posting data [size:{0}] to server ...", data.Length));

            System.IAsyncResult res;
            res = m_oRequest.BeginGetRequestStream(null, null);
            SubmitWaitHandle(res);

            m_oSmtpClient.FireConnected();
            m_oSmtpClient.FireAuthorized();

            using (Stream reqStream = m_oRequest.EndGetRequestStream(res))
            {
                Write(data, reqStream);
            }
        }

        /// <summary>
        /// Builds the upload body. Raw async bytes take priority over the composed message. EWS
        /// wraps the message in a SOAP request carrying the account and the save-copy flag. Graph
        /// base64-encodes the MIME. Gmail and WebDAV send the MIME bytes unchanged.
        /// </summary>
        private byte[] PrepareMessageContent()
        {
            bool bSaveSentItems = m_oSmtpClient.SaveCopy;

            if (m_oServer.Protocol == ServerProtocol.ExchangeEWS)
            {
                string accountId = GetMailboxString();
                return System.Text.Encoding.UTF8.GetBytes((m_cAsyncContent == null) ? 
                    EasySendMimeLib.MimeWriter.GetSoapMessage(m_oMessage, accountId, bSaveSentItems) :
                    EasySendMimeLib.MimeWriter.GetSoapMessageAsync(m_cAsyncContent, accountId, bSaveSentItems)
                    );
            }
            else if (m_oServer.Protocol == ServerProtocol.MsGraphApi)
            {
                return System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String((m_cAsyncContent == null) ?
                    m_oMessage.EncodedContent :
                    m_cAsyncContent));
            }

            return (m_cAsyncContent != null) ? m_cAsyncContent : m_oMessage.EncodedContent;
        }

        /// <summary>
        /// Returns the EWS impersonated user when one is set.
        /// </summary>
        private string GetMailboxString()
        {
            string result = m_oServer.EWSImpersonatedUser;
            if (result.Length == 0)
            {
                if (m_oServer.AuthType == SmtpAuthType.XOAUTH2)
                {
                    // Resolve the mailbox from the access token
                    string jsonPlayload = SimpleJsonParser.DecodeJwtPlayload(m_oServer.Password);

                    string upn = SimpleJsonParser.GetJsonValue(jsonPlayload, "upn").Trim(new char[] { '\"', ' ', '\t', '\n' });
                    string unique_name = SimpleJsonParser.GetJsonValue(jsonPlayload, "unique_name").Trim(new char[] { '\"', ' ', '\t', '\n' });

                    // When the XOAUTH2 token has neither a upn nor a unique_name claim, the login
                    // user is used as the mailbox.
                    if (upn.Length == 0 && unique_name.Length == 0)
                    {
                        result = m_oServer.User;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Triggers sending of a Graph message that already exists, with an empty POST body, and
        /// reads the reply to complete the call.
        /// </summary>
        private void SubmitSendMessageRequest(string messageId)
        {
            string msgPostUrl = string.Format(@"{0}messages/{1}/send", GetUserApiUrl(), messageId);

            CreateRequest(msgPostUrl);

            m_oRequest.Method = "POST";
            // A zero length is set explicitly, so the POST carries an empty body and no request
            // stream is opened.
            m_oRequest.ContentLength = 0;

            GetResponse();
        }

        /// <summary>
        /// Adds an attachment of up to 2 MiB with one JSON post that carries the whole file as
        /// base64 contentBytes. A non-empty content id marks the file as inline so the HTML body
        /// can refer to it. Without a content id, it is a regular attachment.
        /// </summary>
        private void UploadAttachmentRequest(Attachment attach, string messageId)
        {
            string content_location = string.Format(@"{0}messages/{1}/attachments/",
              GetUserApiUrl(), messageId);

            CreateRequest(content_location);

            string base64attach = Convert.ToBase64String(attach.UnencodeContent);
            string content_id = attach.ContentID;
            string content = null;

            if (string.IsNullOrEmpty(content_id))
            {
                content = string.Format("{{\"@odata.type\": \"#microsoft.graph.fileAttachment\",\"name\": \"{0}\",\"isInline\": false,\"contentBytes\": \"{1}\"}}",
                    attach.Name, base64attach);
            }
            else
            {
                content = string.Format("{{\"@odata.type\": \"#microsoft.graph.fileAttachment\",\"name\": \"{0}\",\"isInline\": true,\"contentId\": \"{1}\",\"contentBytes\": \"{2}\"}}",
                    attach.Name, content_id, base64attach);
            }

            byte[] postData = Encoding.UTF8.GetBytes(content);
            SubmitRequest("POST", "application/json", postData);
            GetResponse();
        }

        /// <summary>
        /// Adds a large attachment in two stages. First a JSON post declares the name, size and
        /// inline state, and the reply returns an uploadUrl. Then the raw bytes are PUT to that URL
        /// in slices of up to 1 MiB, each with a Content-Range header giving its byte span.
        /// </summary>
        private void CreateUploadSessionRequest(Attachment attach, string messageId)
        {
            string createSessionUrl = string.Format(@"{0}messages/{1}/attachments/createUploadSession",
                GetUserApiUrl(), messageId);

            CreateRequest(createSessionUrl);

            string content_id = attach.ContentID;
            byte[] data = attach.UnencodeContent;
            string json = null;
            if (string.IsNullOrEmpty(content_id))
            {
                json = string.Format("{{\"AttachmentItem\":{{\"attachmentType\": \"file\",\"name\": \"{0}\",\"isInline\": false,\"size\": {1}}}}}",
                    attach.Name, data.Length);
            }
            else
            {
                json = string.Format("{{\"AttachmentItem\":{{\"attachmentType\": \"file\",\"name\": \"{0}\",\"isInline\": true,\"contentId\": \"{1}\",\"size\": {2} }}}}",
                    attach.Name, content_id, data.Length);
            }

            byte[] postJson = System.Text.Encoding.UTF8.GetBytes(json);

            SubmitRequest("POST", "application/json", postJson);

            // Every chunk PUT below goes to this returned URL, not to the messages API.
            string uploadUrl = SimpleJsonParser.GetJsonString(GetResponse(), "uploadUrl");

            // For example, a 2,621,440-byte file is sent as three chunks: bytes 0-1048575, bytes
            // 1048576-2097151, and bytes 2097152-2621439 of 2621440. The last chunk is 524,288
            // bytes.
            int leftBytes = data.Length;
            int offset = 0;
            while (leftBytes > 0)
            {
                // each time send a chunk of 1MB
                int CHUNCK = (leftBytes > GRAPH_POST_CHUNCK_LIMIT) ? GRAPH_POST_CHUNCK_LIMIT : leftBytes;

                byte[] chunk = new byte[CHUNCK];
                System.Buffer.BlockCopy(data, offset, chunk, 0, CHUNCK);

                m_oSmtpClient.LogPool.Log(string.Format(@"Connecting {0} ...", uploadUrl));
                // The chunk request is built directly, not through CreateRequest, so it carries
                // only the timeout and proxy settings and no credentials or Authorization header.
                m_oRequest = WebRequest.Create(uploadUrl) as HttpWebRequest;
                m_oRequest.Timeout = m_oSmtpClient.Timeout * 1000;
                m_oRequest.ReadWriteTimeout = m_oSmtpClient.Timeout * 1000;
                SetProxy();

                // Content-Range end offsets are inclusive, hence the minus one.
                m_oRequest.Headers.Set("Content-Range",
                    string.Format(@"bytes {0}-{1}/{2}", offset, offset + CHUNCK - 1, data.Length));

                SubmitRequest("PUT", "application/octet-stream", chunk);
                GetResponse();

                leftBytes -= CHUNCK;
                offset += CHUNCK;
            }
        }

        /// <summary>
        /// Logs the final reply. For EWS it also checks the CreateItem result in that reply, which
        /// can throw before the success message is logged.
        /// </summary>
        private void LogFinialResult(string response)
        {
            m_oSmtpClient.LogPool.LogResponse(response);

            if (m_oServer.Protocol == ServerProtocol.ExchangeEWS)
            {
                CheckCreateItemResponse(response);
            }

            m_oSmtpClient.LogPool.Log("The email has been submitted to server successfully, task completed.");
        }

        /// <summary>
        /// Reads the ResponseCode of the EWS CreateItem reply. A missing code counts as NoError.
        /// Any other code raises SmtpServerException with that code and the server's MessageText,
        /// or with "Server Error" when the reply has no MessageText.
        /// </summary>
        private void CheckCreateItemResponse(string CreateItemResult)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(CreateItemResult);
            XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
            ns.AddNamespace(@"s", @"http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace(@"t", @"http://schemas.microsoft.com/exchange/services/2006/types");
            ns.AddNamespace(@"m", @"http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode rootNode = xmlDoc.DocumentElement;

            XmlNode resXmlNode = rootNode.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode", ns);

            String ResponseCode = "NoError";

            if (resXmlNode != null)
            {
                ResponseCode = resXmlNode.InnerText.Trim(new char[] { '\r', '\n', ' ', '\t' });
            }

            // The comparison ignores case, so "noerror" is accepted as well.
            if (String.Compare(ResponseCode, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                string messageText = null;
                resXmlNode = rootNode.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", ns);
                messageText = "Server Error";
                if (resXmlNode != null)
                {
                    messageText = resXmlNode.InnerText;
                }

                throw new SmtpServerException(ResponseCode, messageText);
            }
        }

        #region Misc Protected methods
        /// <summary>
        /// Writes data in slices of up to 8191 bytes and adds each slice to the instance-wide
        /// m_nSendBytes. This keeps progress cumulative across the several requests of a segmented
        /// Graph send.
        /// </summary>
        private void WriteBuffer(byte[] data, Stream stream)
        {
            int offset = 0;

            int length;
            int buffsize;

            length = data.Length;
            buffsize = MAX_BUFFER_SIZE;

            while (length > 0)
            {
                // The slice shrinks only for the final remainder. For example, 20,000 bytes are
                // written as 8191, 8191 and 3618.
                buffsize = (length > buffsize) ? buffsize : length;
                
                System.IAsyncResult res;
                res = stream.BeginWrite(data, offset, buffsize, null, null);
                SubmitWaitHandle(res);

                stream.EndWrite(res);

                m_nSendBytes += buffsize;

                if (m_bUploadData)
                {
                    m_oSmtpClient.FireSendProgress(m_nSendBytes, m_nTotalSendBytes);
                }

                offset += buffsize;
                length -= buffsize;
            }
        }

        /// <summary>
        /// Same slicing as WriteBuffer, but it counts locally and reports progress against this
        /// buffer's own length. Each call therefore reports from zero up to 100 percent.
        /// </summary>
        private void Write(byte[] data, Stream stream)
        {
            int offset = 0;
            int sentBytes = 0;

            int length;
            int buffsize;

            length = data.Length;
            buffsize = MAX_BUFFER_SIZE;

            while (length > 0)
            {
                buffsize = (length > buffsize) ? buffsize : length;

                System.IAsyncResult res;
                res = stream.BeginWrite(data, offset, buffsize, null, null);
                SubmitWaitHandle(res);

                stream.EndWrite(res);

                sentBytes += buffsize;

                if (m_bUploadData)
                {
                    m_oSmtpClient.FireSendProgress(sentBytes, data.Length);
                }

                offset += buffsize;
                length -= buffsize;
            }
        }

        /// <summary>
        /// Waits for the reply and returns its body decoded as UTF-8. An HTTP error status surfaces
        /// here as a WebException from EndGetResponse.
        /// </summary>
        private string GetResponse()
        {
            System.IAsyncResult res;
            res = m_oRequest.BeginGetResponse(null, null);
            SubmitWaitHandle(res);

            using (WebResponse webresp = m_oRequest.EndGetResponse(res))
            {
                using (Stream stream = webresp.GetResponseStream())
                {
                    return ReadResponse(stream);
                }
            }
        }

        /// <summary>
        /// Reads until the stream returns zero bytes.
        /// </summary>
        private string ReadResponse(Stream stream)
        {
            System.IAsyncResult ret;

            StringBuilder builder = new StringBuilder();

            int n = 0;
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];
            do
            {
                byte[] buffer = new byte[1025];

                // Reads at most 1024 bytes per call into a fresh buffer. One decoder is kept across
                // reads, so a multi-byte UTF-8 character split between reads still decodes.
                ret = stream.BeginRead(buffer, 0, 1024, null, null);
                SubmitWaitHandle(ret);

                n = stream.EndRead(ret);

                if (n > 0)
                {
                    builder.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));
                }
            } while (n > 0);

            return builder.ToString();
        }

        /// <summary>
        /// Blocks until an asynchronous operation completes. It checks every 100 ms and throws a
        /// Timeout WebException once more than SmtpClient.Timeout seconds have passed since the
        /// wait began.
        /// </summary>
        private void SubmitWaitHandle(System.IAsyncResult result)
        {
            DateTime now = DateTime.Now;

            while (false == result.AsyncWaitHandle.WaitOne(100, false))
            {
                if (now.AddSeconds(m_oSmtpClient.Timeout) < DateTime.Now)
                {
                    throw new WebException("No response was received during the time-out period for a request.", WebExceptionStatus.Timeout);
                }

                // Each poll gives the client a chance to cancel. The catch blocks above then abort
                // the pending request and rethrow.
                m_oSmtpClient.CheckCancellation();
            }
        }
        #endregion

        #region Graph API
        private string GetUserApiUrl()
        {
            // Create HTTP transport objects.
            string userMessageUrl = m_oServer.Server;

            if (userMessageUrl.Length == 0)
            {
                return string.Format("https://graph.microsoft.com/v1.0/users/{0}/", string.IsNullOrEmpty(m_oServer.Alias) ? m_oServer.User : m_oServer.Alias);
            }

            // An exact match of the Graph users root, ignoring case, only needs the mailbox name
            // and a slash appended.
            if (string.Compare(userMessageUrl, "https://graph.microsoft.com/v1.0/users/", true) == 0)
            {
                // The root already ends with a slash, so none is added before the mailbox name.
                return string.Format("{0}{1}/",
                    userMessageUrl, string.IsNullOrEmpty(m_oServer.Alias) ? m_oServer.User : m_oServer.Alias);
            }

            if (userMessageUrl.IndexOf("/") == -1)
            {
                userMessageUrl += string.Format("/v1.0/users/{0}/", 
                    string.IsNullOrEmpty(m_oServer.Alias) ? m_oServer.User : m_oServer.Alias);
            }

            if (string.Compare(userMessageUrl, 0, "http", 0, @"http".Length) != 0)
            {
                userMessageUrl = "https://" + userMessageUrl;
            }

            if (userMessageUrl.Length > "/sendMail".Length)
            {
                if (string.Compare(userMessageUrl, userMessageUrl.Length - "/sendMail".Length, "/sendMail", 0,
                    "/sendMail".Length, true) == 0)
                {
                    // Only "sendMail" is removed, keeping the slash before it, so the result still
                    // ends with "/" as every caller expects.
                    userMessageUrl = userMessageUrl.Substring(0, userMessageUrl.Length - "sendMail".Length);
                }
            }

            return userMessageUrl;
        }

        /// <summary>
        /// The single-request Graph path posts the MIME content to this sendMail endpoint.
        /// </summary>
        private string GetMsGraphSendMessageUrl()
        {
            return string.Format("{0}sendMail", GetUserApiUrl());
        }

        private string GetGmailUploadUrl()
        {
            // Create HTTP transport objects.
            string userMessageUrl = m_oServer.Server;
            
            if (userMessageUrl.Length == 0)
            {
                return "https://www.googleapis.com/upload/gmail/v1/users/me/messages/send?uploadType=media";
            }

            if (userMessageUrl.IndexOf("/") == -1)
            {
                userMessageUrl += "/upload/gmail/v1/users/me/messages/send?uploadType=media";
            }

            if (string.Compare(userMessageUrl, 0, "http", 0, @"http".Length) != 0)
            {
                userMessageUrl = "https://" + userMessageUrl;
            }

            return userMessageUrl;
        }

        #endregion


        #region WebDav legacy code
        private string GetUserUrl()
        {
            // Create HTTP transport objects.
            string finalhttpUrl = m_oServer.Server;
            if (finalhttpUrl.IndexOf("/") == -1)
            {
                finalhttpUrl += "/exchange/";
            }

            if (string.Compare(finalhttpUrl, 0, "http", 0, @"http".Length) != 0)
            {
                finalhttpUrl = (m_oServer.ConnectType == SmtpConnectType.ConnectNormal) ?
                    "http://" + finalhttpUrl : "https://" + finalhttpUrl;
            }

            string aliasOrUser = (m_oServer.Alias.Length > 0) ? m_oServer.Alias : m_oServer.User;
            int index = aliasOrUser.IndexOf("\\");

            if (index != -1)
            {
                aliasOrUser = aliasOrUser.Substring(index + 1);
            }

            return finalhttpUrl + aliasOrUser;
        }
        #endregion

        #region Simple text functions
        /// <summary>
        /// Default endpoint for CreateRequest calls made without an explicit URL, chosen by
        /// protocol. SMTP, or any protocol not listed, throws.
        /// </summary>
        private string GetUserFolder()
        {
            switch (m_oServer.Protocol)
            {
                case ServerProtocol.ExchangeEWS:
                    return GetEws_Url();

                case ServerProtocol.ExchangeWebDav:
                    return GetUserUrl();

                case ServerProtocol.GmailApi:
                    return GetGmailUploadUrl();
                case ServerProtocol.MsGraphApi:
                    return GetMsGraphSendMessageUrl();
                default:
                    throw new ArgumentException("HttpMailClient doesn't support SMTP protocol");
            }
        }

        private string GetEws_Url()
        {
            string finalUrl = m_oServer.Server;
            if (finalUrl.IndexOf("/") == -1)
            {
                finalUrl = finalUrl + @"/ews/exchange.asmx";
            }

            if (string.Compare(finalUrl, 0, "http", 0, @"http".Length) != 0)
            {
                finalUrl = (m_oServer.ConnectType == SmtpConnectType.ConnectNormal) ?
                    "http://" + finalUrl : "https://" + finalUrl;
            }

            return finalUrl;
        }
        #endregion
    }
}
#pragma warning restore 1591
