/*
 * Sends or saves mail over HTTP mail services (Exchange EWS, Exchange WebDAV, Microsoft Graph and
 * the Gmail API) using HttpWebRequest. The static factories bind the client, the server and either
 * a mail object or pre-encoded bytes. SendMail or SaveDraft then picks a path by protocol and
 * attachment size. Each HTTP call follows the same order: CreateRequest builds _httpPost with URL,
 * timeouts, proxy and authentication, a write helper streams the body in chunks, GetEwsResponse
 * reads the reply and CheckResponse validates it. Every asynchronous step waits in WaitHandle,
 * which enforces the client timeout, and the progress counters are shared across all requests of
 * one send.
 */
#pragma warning disable CA1416

#region

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

#endregion

namespace EASendMail
{
    /// <summary>
    /// One instance serves one send or save; the private constructor means it is built only by the
    /// static factories, and its fields carry the current request and the progress counters between
    /// steps.
    /// </summary>
    class SmtpWebApi
    {
        /// <summary>
        /// Bytes per stream write in both flush loops; a 20,000-byte body goes out as 8191, 8191
        /// and 3618 bytes.
        /// </summary>
        private const int ChunkSize = 8191;
        /// <summary>
        /// Limit in unencoded bytes. When all attachments together exceed it, Graph sending
        /// switches to an upload session, and any single attachment above it is uploaded through
        /// createUploadSession instead of one JSON post.
        /// </summary>
        private const int DefaultChunmThreshold = 2097152;
        /// <summary>
        /// Used only as the largest number of bytes per PUT in UploadLargeAttachment.
        /// </summary>
        private const int DefaultTimeout = 1048576;
        /// <summary>
        /// Running count of bytes written by FlushRequestStreamWithTotal across every request of
        /// one upload session, so progress spans the draft, the attachments and the send.
        /// </summary>
        private int ContentSent;
        /// <summary>
        /// Progress total: IsBigAttachmentFile resets it and fills it with encoded attachment
        /// lengths, and the draft paths then add the body size.
        /// </summary>
        private int TotalContentLength;
        private SmtpClient _smtp;
        private SmtpMail _mail;
        private SmtpServer _server;
        /// <summary>
        /// The live request. CreateRequest and UploadLargeAttachment replace it for every HTTP
        /// call, and the catch blocks abort whichever one is current.
        /// </summary>
        private System.Net.HttpWebRequest _httpPost;
        /// <summary>
        /// Pre-encoded message from BeginSession; when set, payloads are built from it instead of
        /// _mail.
        /// </summary>
        private byte[] _encodedContent = null;
        /// <summary>
        /// Gates progress events in the flush loops. WritePayload and WriteRequest set it, while
        /// PostAndGetResponse and the form logon clear it, so the WebDAV search and logon bodies
        /// raise no progress.
        /// </summary>
        private bool _webStarted = false;
        /// <summary>
        /// Cookies returned by the form logon, copied into each later WebDAV request by
        /// FillCookies.
        /// </summary>
        private CookieCollection _cookies = null;
        /// <summary>
        /// Lets WriteRequest fire the connected and authenticated events only once per upload
        /// session; it is reset before each session starts.
        /// </summary>
        private bool _beginSending = false;

        private SmtpWebApi()
        {}

        /// <summary>
        /// Takes a mail object. Only the SMTP protocol is refused here, so the instance can serve
        /// any HTTP protocol, WebDAV included.
        /// </summary>
        public static SmtpWebApi BeginSessionAndSendMail(SmtpClient sc, SmtpServer server, SmtpMail mail)
        {
            SmtpWebApi webProvider = new SmtpWebApi();
            if (server.Protocol == ServerProtocol.SMTP)
                throw new ArgumentException("This method does not support Exchange WebDAV protocol, please use SaveMail method");

            webProvider._smtp = sc;
            webProvider._server = server;
            webProvider._mail = mail;
            return webProvider;
        }

        /// <summary>
        /// Takes already encoded bytes and leaves _mail null. Both SMTP and WebDAV are refused.
        /// </summary>
        public static SmtpWebApi BeginSession(SmtpClient sc, SmtpServer server, byte[] encodedContent)
        {
            SmtpWebApi webProvider = new SmtpWebApi();
            if (server.Protocol == ServerProtocol.SMTP || server.Protocol == ServerProtocol.ExchangeWebDav)
                throw new ArgumentException("This method does not support Exchange WebDAV protocol, please use SaveMail method");

            webProvider._smtp = sc;
            webProvider._server = server;
            webProvider._encodedContent = encodedContent;            
            return webProvider;
        }

        /// <summary>
        /// Graph only; any other protocol throws. With session files enabled and large attachments,
        /// the draft is built through an upload session without the final send. Otherwise the whole
        /// message is posted as one draft.
        /// </summary>
        public void SaveDraft()
        {
            if (_server.Protocol != ServerProtocol.MsGraphApi)
            {
                throw new Exception("MS Graph API doesn't provide an approach to keep the session open or check the session status, please use SmtpMail.SaveAs instead of SmtpClient.EndSession.");
            }

            // Because of short-circuit evaluation, IsBigAttachmentFile runs only when session
            // files are enabled, and with it the reset of TotalContentLength.
            if (_server.Protocol == ServerProtocol.MsGraphApi && _smtp.UseSessionFileInGraphApi && IsBigAttachmentFile())
            {
                _beginSending = false;
                SendByUploadSession(true);
                return;
            }

            SaveDraftDirect();
        }

        /// <summary>
        /// Posts the whole MIME message as base64 text to the Graph messages endpoint, which stores
        /// it as a draft, then reports full progress.
        /// </summary>
        private void SaveDraftDirect()
        {
            byte[] content;
            try
            {
                SetupTls();
                content = Encoding.UTF8.GetBytes(Convert.ToBase64String(_mail.EncodedContent));
                // Added, not assigned: TotalContentLength may already hold encoded attachment
                // sizes from IsBigAttachmentFile, and those attachments are part of this body.
                TotalContentLength += content.Length;
                ContentSent = 0;
                CreateDraft(content);
                // Reports completion even if the chunk events stopped short of the total.
                _smtp.FireSendProgress(TotalContentLength, TotalContentLength);
            }
            catch (SmtpTerminatedException)
            {
                // Aborts the pending request before the termination propagates, so its connection
                // is not left open.
                if (_httpPost != null)
                    _httpPost.Abort();
                throw;
            }
            catch (WebException e)
            {
                // On an HTTP error status this throws SmtpServerException carrying the server
                // body. Otherwise it returns, and the original WebException is rethrown.
                ProcessWebException(ref e);
                throw;
            }
        }

        /// <summary>
        /// Routes by protocol. WebDAV uses its own two-request method, and Graph with large
        /// attachments and a mail object uses an upload session. Every other case is one request
        /// built by CreateRequest, filled by WritePayload and checked by CheckResponse.
        /// </summary>
        public void SendMail()
        {
            _smtp.Logger.AddLogInfo(_server.ToConversationString());
            if (_server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                SendMailByWebDav();
                return;
            }

            // The _mail != null test keeps instances from BeginSession, which hold only encoded
            // bytes, off this path, since their attachments cannot be read one by one.
            if (_server.Protocol == ServerProtocol.MsGraphApi && _smtp.UseSessionFileInGraphApi && _mail != null && IsBigAttachmentFile())
            {
                _beginSending = false;
                SendByUploadSession(false);
                return;
            }

            try
            {
                // SetupTls runs before the first request is created because it sets the
                // process-wide protocol list used when connecting.
                SetupTls();
                CreateRequest();
                WritePayload();
                CheckResponse(GetEwsResponse());
            }
            catch (SmtpTerminatedException)
            {
                if (_httpPost != null)
                    _httpPost.Abort();
                throw;
            }
            catch (WebException e)
            {
                ProcessWebException(ref e);
                throw;
            }
        }

        /// <summary>
        /// Stores the message with PUT under a generated .eml name in the drafts folder, then MOVEs
        /// that same URL to the submission location under the mailbox path.
        /// </summary>
        private void SendMailByWebDav()
        {
            string destination;
            try
            {
                SetupTls();
                // Empty when the drafts lookup failed; the fallback then uses a Drafts folder
                // under the WebDAV path. A new GUID per send keeps one item from overwriting
                // another.
                string url = AuthenticateWebDav();
                if (string.IsNullOrEmpty(url))
                    url = string.Format("{0}/Drafts/{1}.eml", GetWebDavPath(), Guid.NewGuid().ToString());
                else
                    url = string.Format("{0}/{1}.eml", url, Guid.NewGuid().ToString());

                // Each request needs FillCookies again because CreateRequest replaces _httpPost
                // and with it any cookie container.
                CreateRequest(url);
                FillCookies();
                WritePayload();
                CheckResponse(GetEwsResponse());

                destination = string.Format("{0}/##DavMailSubmissionURI##/", GetWebDavPath());
                // The MOVE carries no body; only the Destination header tells the server where to
                // move the stored item.
                CreateRequest(url);
                FillCookies();
                _httpPost.Method = "MOVE";
                _httpPost.Headers.Add("Destination", destination);
                CheckResponse(GetEwsResponse());
            }
            catch (SmtpTerminatedException)
            {
                if (_httpPost != null)
                    _httpPost.Abort();
                throw;
            }
            catch (WebException e)
            {
                ProcessWebException(ref e);
                throw;
            }
        }

        /// <summary>
        /// Sends a body and returns the reply text without touching the progress counters; used for
        /// the WebDAV SEARCH query.
        /// </summary>
        private string PostAndGetResponse(byte[] content)
        {
            _httpPost.ContentLength = content.Length;
            IAsyncResult ar = _httpPost.BeginGetRequestStream(null, null);
            WaitHandle(ar);
            _webStarted = false;
            Stream stream = _httpPost.EndGetRequestStream(ar);
            try
            {
                FlushRequestStream(content, stream);
            }
            finally
            {
                if (stream != null)
                    stream.Dispose();
            }

            return GetEwsResponse();
        }

        /// <summary>
        /// Looks up the drafts folder URL. A 440 status triggers the form logon and one retry, and
        /// a failure in that retry propagates. Any other WebException or an unparsable reply
        /// returns an empty string, so the caller uses its default path.
        /// </summary>
        private string AuthenticateWebDav()
        {
            string token = null;
            try
            {
                token = InitWebDavSession();
            }
            catch (WebException exp)
            {
                if (exp.Status == System.Net.WebExceptionStatus.ProtocolError)
                {
                    // Only a ProtocolError exception carries an HttpWebResponse to read the status
                    // from.
                    HttpWebResponse response = (HttpWebResponse)exp.Response;
                    if ((int)(response.StatusCode) == 440)
                    {
                        AuthenticateByOfficeSSO();
                        token = InitWebDavSession();
                        return token;
                    }
                }

                return string.Empty;
            }
            catch (XmlException)
            {
                return string.Empty;
            }

            return token;
        }

        /// <summary>
        /// Form logon: posts credentials to owaauth.dll on the same host as the WebDAV path and
        /// keeps the returned cookies for later requests.
        /// </summary>
        private void AuthenticateByOfficeSSO()
        {            
            string token = GetWebDavPath();
            string logonUrl = token.Substring(0, token.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";
            CreateRequest(logonUrl);
            _httpPost.Method = "POST";
            // A CookieContainer must be set for HttpWebRequest to collect the cookies the server
            // returns.
            _httpPost.CookieContainer = new CookieContainer();
            _httpPost.ContentType = "application/x-www-form-urlencoded";
            string postData = string.Format("LogonName={0}&AdditionalLogonName={1}&Password={2}&SubmitCreds=Log On&trusted=4", Uri.EscapeDataString(token), Uri.EscapeDataString(_server.User), Uri.EscapeDataString(_server.Password));
            byte[] content = System.Text.Encoding.UTF8.GetBytes(postData);

            _httpPost.ContentLength = content.Length;
            IAsyncResult ar = _httpPost.BeginGetRequestStream(null, null);
            WaitHandle(ar);
            _webStarted = false;
            Stream stream = _httpPost.EndGetRequestStream(ar);
            try
            {
                FlushRequestStream(content, stream);
            }
            finally
            {
                if (stream != null)
                    stream.Dispose();
            }

            ar = _httpPost.BeginGetResponse(null, null);
            WaitHandle(ar);

            using (HttpWebResponse response = (System.Net.HttpWebResponse)_httpPost.EndGetResponse(ar))
            {
                // Fewer than two returned cookies is treated as a failed logon.
                if (response.Cookies.Count < 2)
                    throw new Exception("Failed to log On to the WebDAV service (Authentication). The possibly reasons are that the account logon name or password is invaild");

                _cookies = response.Cookies;
            }
        }

        /// <summary>
        /// Does nothing before a form logon. After one, each new request gets its own container
        /// holding the saved cookies.
        /// </summary>
        private void FillCookies()
        {
            if (_cookies != null)
            {
                _httpPost.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in _cookies)
                {
                    _httpPost.CookieContainer.Add(cookie);
                }
            }
        }

        /// <summary>
        /// Runs a WebDAV SEARCH over the mailbox root for the drafts property, asks for a single
        /// row, and returns the folder URL parsed from the reply.
        /// </summary>
        private string InitWebDavSession()
        {            
            string serverStr = GetWebDavPath();
            string query = "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"urn:schemas:httpmail:drafts\" FROM SCOPE('SHALLOW TRAVERSAL OF \"" + serverStr + "\"')</a:sql></a:searchrequest>";
            CreateRequest(serverStr);
            FillCookies();
            _httpPost.Method = "SEARCH";
            _httpPost.ContentType = "application/xml";            
            // Adds a Range header using the custom unit "rows", limited to the first row.
            _httpPost.AddRange("rows", 1, 1);
            Byte[] content = Encoding.UTF8.GetBytes(query);
            string response = PostAndGetResponse(content);
            return GetDraftsFolder(response);
        }

        /// <summary>
        /// Returns the text of the first d:drafts element anywhere in the reply, or empty when
        /// there is none. A malformed reply throws XmlException, which AuthenticateWebDav catches.
        /// </summary>
        private string GetDraftsFolder(string response)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps the parser from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.LoadXml(response);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("a", "DAV:");
            nsmgr.AddNamespace("d", "urn:schemas:httpmail:");
            nsmgr.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/");
            XmlNode draftsNode = doc.DocumentElement.SelectSingleNode("//d:drafts", nsmgr);
            return draftsNode == null ? string.Empty : draftsNode.InnerText;
        }

        /// <summary>
        /// Always logs the exception text. Only for ProtocolError with a readable body does it
        /// throw its own SmtpServerException; in every other case it returns and the caller
        /// rethrows the original.
        /// </summary>
        private void ProcessWebException(ref WebException ex)
        {
            _smtp.Logger.AddLogError(ex.Message);

            if (ex.Status == System.Net.WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse response = (HttpWebResponse)ex.Response;
                Stream stream = response.GetResponseStream();
                try
                {
                    if (stream != null)
                    {
                        using (StreamReader readStream = new StreamReader(stream, System.Text.Encoding.UTF8))
                        {
                            string s = readStream.ReadToEnd();
                            if (!string.IsNullOrEmpty(s))
                                _smtp.Logger.AddLogInfo(s);

                            string body = s;
                            if (body == null)
                                body = "";
                            // The short message holds only the numeric status, such as "Server
                            // error response: 401."; the detail joins the exception text with the
                            // body.
                            throw new SmtpServerException(string.Format("Server error response: {0}.", (int)response.StatusCode),
                                string.Format("{0} {1}", ex.Message, body));
                        }
                    }
                }
                finally
                {
                    if (stream != null)
                        stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Logs the raw reply. Only EWS replies are parsed for an error code; for every protocol an
        /// HTTP error status has already thrown in EndGetResponse.
        /// </summary>
        private void CheckResponse(string response)
        {
            _smtp.Logger.AddLogRecv(response);
            if (_server.Protocol == ServerProtocol.ExchangeEWS)
                CheckEwsResponse(response);
            _smtp.Logger.AddLogDebug("Request completed.");
        }

        /// <summary>
        /// Reads the first m:ResponseCode anywhere in the SOAP reply. A missing element counts as
        /// NoError.
        /// </summary>
        private void CheckEwsResponse(string response)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(response);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            nsmgr.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            XmlNode root = doc.DocumentElement;

            XmlNode node = root.SelectSingleNode("//m:ResponseCode", nsmgr);
            string code = "NoError";
            if (node != null)
                code = node.InnerText.Trim(" \r\n\t".ToCharArray());

            // Case-insensitive comparison over the first seven characters. Any other code throws
            // SmtpServerException with that code and the first MessageText, or empty text.
            if (string.Compare(code, 0, "NoError", 0, "NoError".Length, true) == 0)
                return;

            node = root.SelectSingleNode("//m:MessageText", nsmgr);
            string message = "";
            if (node != null)
                message = node.InnerText;

            throw new SmtpServerException(code, message);
        }

        private void SetupTls()
        {
            // ServicePointManager is process-wide, so this setting applies to every later
            // connection in the process, not only this instance's.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// An empty url means the protocol's send path. Each call builds a new request, so method,
        /// headers and cookies must be set after it.
        /// </summary>
        private void CreateRequest(string url = "")
        {
            string requestUrl = string.IsNullOrEmpty(url) ? GetSendPath() : url;
            _smtp.Logger.AddLogDebug(string.Format("URL={0}", requestUrl));
            _httpPost = System.Net.WebRequest.Create(requestUrl) as System.Net.HttpWebRequest;
            // _smtp.Timeout is in seconds and the request wants milliseconds; 30 becomes 30000.
            _httpPost.Timeout = _smtp.Timeout * 1000;
            _httpPost.ReadWriteTimeout = _smtp.Timeout * 1000;
            SetupProxy();
            FillCommandAuthenticate();
        }

        private void SetupProxy()
        {
            // A proxy is set only when a proxy server is given and the protocol is Http.
            if (_server.ProxyProtocol != SocksProxyProtocol.Http || _server.SocksProxyServer.Length == 0)
                return;

            System.Net.WebProxy proxy = new System.Net.WebProxy(_server.SocksProxyServer, _server.SocksProxyPort);
            // Credentials are attached only when both user and password are given. A user alone
            // just turns off default credentials.
            if (_server.SocksProxyUser.Length > 0)
            {
                proxy.UseDefaultCredentials = false;                
                if (_server.SocksProxyPassword.Length > 0)
                    proxy.Credentials = new NetworkCredential(_server.SocksProxyUser, _server.SocksProxyPassword);
            }
            _httpPost.Proxy = proxy;
        }

        /// <summary>
        /// Sets either a bearer token or network credentials on the current request. For EWS it may
        /// also add the mailbox anchor header.
        /// </summary>
        private void FillCommandAuthenticate()
        {
            string userName = _server.User;
            int p;

            SmtpAuthType authType = _server.AuthType;
            if (authType == SmtpAuthType.AuthAuto)
            {
                // AuthAuto becomes XOAUTH2 only for Graph and Gmail. For EWS and WebDAV it stays
                // and falls into the credential branch below.
                if (_server.Protocol == ServerProtocol.MsGraphApi || _server.Protocol == ServerProtocol.GmailApi)
                    authType = SmtpAuthType.XOAUTH2;
            }

            if (authType == SmtpAuthType.XOAUTH2)
            {
                // In the token case the Password field holds the access token.
                _httpPost.Headers.Add("Authorization", string.Format("Bearer {0}", _server.Password));
                _httpPost.PreAuthenticate = true;
            }
            else
            {
                string domain = "";
                p = userName.IndexOf(@"\");
                if (p != -1)
                {
                    domain = userName.Substring(0, p);
                    userName = userName.Substring(p + 1);
                }

                if (domain.Length > 0)
                    _httpPost.Credentials = new System.Net.NetworkCredential(userName, _server.Password, domain);
                else
                    _httpPost.Credentials = new System.Net.NetworkCredential(userName, _server.Password);
            }

            if (_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                // The header is added only when an impersonated user is found, either given
                // explicitly or taken from the token.
                string impersonatedUser = GetEWSImpersonatedUser();
                if (impersonatedUser.Length > 0)
                {
                    _httpPost.Headers.Add("X-AnchorMailbox", impersonatedUser);
                }
            }                        
        }

        /// <summary>
        /// Decides on unencoded sizes and, as a side effect, resets TotalContentLength and fills it
        /// with encoded sizes. Attachments of 1,500,000 and 800,000 bytes sum to 2,300,000, above
        /// 2,097,152, so the result is true. A total of exactly 2,097,152 gives false.
        /// </summary>
        private bool IsBigAttachmentFile()
        {
            int totalSize = 0;
            TotalContentLength = 0;
            MimePartCollection mimeParts = _mail.MimeParts;

            for (int i = 0; i < mimeParts.Count; i++)
            {
                object obj = mimeParts[i];
                if (obj is Attachment)
                {
                    totalSize += (obj as Attachment).UnencodedLength;
                    TotalContentLength += (obj as Attachment).EncodedLength;
                }
            }

            return (totalSize > DefaultChunmThreshold);
        }

        /// <summary>
        /// Posts the message without attachments as a Graph draft, adds each attachment to that
        /// draft by id, then sends it unless saveOnly. Every request feeds the same cumulative
        /// progress.
        /// </summary>
        private void SendByUploadSession(bool saveOnly)
        {
            byte[] content;
            string draftId;
            try
            {
                SetupTls();
                content = Encoding.UTF8.GetBytes(Convert.ToBase64String(_mail.GetContentWithoutAttachment()));
                TotalContentLength += content.Length;
                // A fixed 1024 is added on top of the body and attachment sizes; the final event
                // at the end reports that whole total.
                TotalContentLength += 1024;
                ContentSent = 0;
                draftId = CreateDraft(content);

                MimePartCollection mimeParts = _mail.MimeParts;
                for (int i = 0; i < mimeParts.Count; i++)
                {
                    object obj = mimeParts[i];
                    if (obj is Attachment)
                    {
                        Attachment attachItem = obj as Attachment;
                        // The threshold is checked per attachment, so a message whose total is
                        // large can still have every attachment posted in one request each.
                        if (attachItem.UnencodedLength > DefaultChunmThreshold)
                            UploadLargeAttachment(attachItem, draftId);
                        else
                            UploadAttachment(attachItem, draftId);
                    }
                }

                if (!saveOnly)
                    SendDraft(draftId);

                _smtp.FireSendProgress(TotalContentLength, TotalContentLength);
            }
            catch (SmtpTerminatedException)
            {
                if (_httpPost != null)
                    _httpPost.Abort();
                throw;
            }
            catch (WebException e)
            {
                ProcessWebException(ref e);
                throw;
            }
        }

        /// <summary>
        /// Opens an upload session for the attachment on the draft and reads uploadUrl from the
        /// reply. It then PUTs the raw bytes in pieces of at most DefaultTimeout bytes, each with a
        /// Content-Range header.
        /// </summary>
        private void UploadLargeAttachment(Attachment attachItem, string draftId)
        {
            string sessionUrl = string.Format("{0}/messages/{1}/attachments/createUploadSession", GetServerUrl(), draftId);
            CreateRequest(sessionUrl);
            string contentId = attachItem.ContentID;
            byte[] data = attachItem.UnencodeContent;

            string json;
            if (string.IsNullOrEmpty(contentId))
                json = string.Format("{{\"AttachmentItem\":{{\"attachmentType\":\"file\",\"name\":\"{0}\",\"size\":{1}}}}}", attachItem.Name, data.Length);
            else
                json = string.Format("{{\"AttachmentItem\":{{\"attachmentType\":\"file\",\"name\":\"{0}\",\"contentId\":\"{1}\",\"isInline\":true,\"size\":{2}}}}}", attachItem.Name, contentId, data.Length);

            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            WriteRequest("POST", "application/json", jsonBytes);
            string uploadUrl = SimpleJsonParser.GetJsonString(GetEwsResponse(), "uploadUrl");

            int total = data.Length;
            int offset = 0;
            // For 2,500,000 bytes the ranges are 0-1048575, 1048576-2097151 and 2097152-2499999,
            // each over /2500000.
            while (total > 0)
            {
                int step;
                if (total <= DefaultTimeout)
                    step = total;
                else
                    step = DefaultTimeout;

                byte[] dataBuffer = new byte[step];
                System.Buffer.BlockCopy(data, offset, dataBuffer, 0, step);
                _smtp.Logger.AddLogDebug(string.Format("Upload URL={0}", uploadUrl));
                // The upload URL is requested directly, without CreateRequest, so these PUTs carry
                // no Authorization header or credentials.
                _httpPost = System.Net.WebRequest.Create(uploadUrl) as System.Net.HttpWebRequest;
                _httpPost.Timeout = _smtp.Timeout * 1000;
                _httpPost.ReadWriteTimeout = _smtp.Timeout * 1000;
                SetupProxy();
                _httpPost.Headers.Set("Content-Range", string.Format("bytes {0}-{1}/{2}", offset, offset + step - 1, data.Length));
                WriteRequest("PUT", "application/octet-stream", dataBuffer);
                // Each PUT's reply is read and discarded; an HTTP error status still throws.
                GetEwsResponse();
                total -= step;
                offset += step;
            }
        }

        /// <summary>
        /// Posts a small attachment as a fileAttachment JSON object with its bytes base64 encoded,
        /// in one request to the draft's attachments collection.
        /// </summary>
        private void UploadAttachment(Attachment attachItem, string draftId)
        {
            string attachUrl = string.Format("{0}/messages/{1}/attachments", GetServerUrl(), draftId);
            CreateRequest(attachUrl);
            string base64Content = Convert.ToBase64String(attachItem.UnencodeContent);
            string contentId = attachItem.ContentID;

            string json;
            if (string.IsNullOrEmpty(contentId))
                json = string.Format("{{\"@odata.type\":\"#microsoft.graph.fileAttachment\",\"name\":\"{0}\",\"contentBytes\":\"{1}\"}}", attachItem.Name, base64Content);
            else
                json = string.Format("{{\"@odata.type\":\"#microsoft.graph.fileAttachment\",\"name\":\"{0}\",\"contentId\":\"{1}\",\"isInline\":true,\"contentBytes\":\"{2}\"}}", attachItem.Name, contentId, base64Content);

            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            WriteRequest("POST", "application/json", jsonBytes);
            GetEwsResponse();
        }

        /// <summary>
        /// Posts the given body to the messages collection and returns the "id" from the JSON
        /// reply. Later attachment and send URLs are built from that id.
        /// </summary>
        private string CreateDraft(byte[] content)
        {
            string draftUrl = string.Format("{0}/messages", GetServerUrl());
            CreateRequest(draftUrl);
            WriteRequest("POST", "text/plain", content);
            return SimpleJsonParser.GetJsonString(GetEwsResponse(), "id");
        }

        private void SendDraft(string draftId)
        {
            string sendUrl = string.Format("{0}/messages/{1}/send", GetServerUrl(), draftId);
            CreateRequest(sendUrl);
            _httpPost.Method = "POST";
            // The length is set to zero because no request stream is opened for this body-less
            // POST.
            _httpPost.ContentLength = 0;
            GetEwsResponse();
        }

        /// <summary>
        /// Sets method, type and length, then writes the body with cumulative progress. The
        /// connected and authenticated events fire only once per session, after the request stream
        /// is granted.
        /// </summary>
        private void WriteRequest(string method, string contentType, byte[] data)
        {
            _httpPost.Method = method;
            _httpPost.ContentType = contentType;
            _httpPost.ContentLength = data.Length;
            _webStarted = true;
            _smtp.Logger.AddLogDebug(string.Format("Content-Length: {0}", data.Length));

            IAsyncResult ar = _httpPost.BeginGetRequestStream(null, null);
            WaitHandle(ar);

            if (!_beginSending)
            {
                _smtp.FireServerConnected();
                _smtp.FireServerAuthenticated();
                _beginSending = true;
            }

            Stream stream = _httpPost.EndGetRequestStream(ar);
            try
            {
                FlushRequestStreamWithTotal(data, stream);
            }
            finally
            {
                if (stream != null)
                    stream.Dispose();
            }
        }

        /// <summary>
        /// Picks method and content type by protocol, then writes the whole payload. Unlike
        /// WriteRequest, it fires connected and authenticated on every call and reports progress
        /// per request.
        /// </summary>
        private void WritePayload()
        {
            if (_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                _httpPost.Method = "POST";                        
                _httpPost.ContentType = "text/xml";
            }
            else if (_server.Protocol == ServerProtocol.MsGraphApi)
            {
                _httpPost.Method = "POST";
                _httpPost.ContentType = "text/plain";
            }
            else if (_server.Protocol == ServerProtocol.GmailApi)
            {
                _httpPost.Method = "POST";
                _httpPost.ContentType = "application/json; charset=UTF-8";
            }
            else if (_server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                _httpPost.Method = "PUT";
                _httpPost.ContentType = "message/rfc822";
            }
            else
            {
                _httpPost.ContentType = "application/json; charset=utf-8";
            }

            byte[] postData = GetEncodedPayloadToSend();
            _httpPost.ContentLength = postData.Length;
            // Set before writing so FlushRequestStream raises progress for this body.
            _webStarted = true;
            _smtp.Logger.AddLogDebug(string.Format("ContentLength: {0}", postData.Length));

            IAsyncResult ar = _httpPost.BeginGetRequestStream(null, null);
            WaitHandle(ar);
            _smtp.FireServerConnected();
            _smtp.FireServerAuthenticated();

            Stream stream = _httpPost.EndGetRequestStream(ar);
            try
            {
                FlushRequestStream(postData, stream);
            }
            finally
            {
                if (stream != null)
                    stream.Dispose();
            }
        }

        /// <summary>
        /// Progress here adds to ContentSent, which spans several requests and is measured against
        /// TotalContentLength, not this body's length.
        /// </summary>
        private void FlushRequestStreamWithTotal(byte[] content, Stream stream)
        {
            int sent = 0;
            int total = content.Length;
            int blockSize = ChunkSize;

            while (total > 0)
            {
                if (total <= blockSize)
                    blockSize = total;

                var ar = stream.BeginWrite(content, sent, blockSize, null, null);
                WaitHandle(ar);
                stream.EndWrite(ar);

                ContentSent += blockSize;
                if (_webStarted)
                    _smtp.FireSendProgress(ContentSent, TotalContentLength);

                sent += blockSize;
                total -= blockSize;
            }
        }

        /// <summary>
        /// Progress here covers this body alone; 20,000 bytes report 8191, 16382 and then 20000 out
        /// of 20000.
        /// </summary>
        private void FlushRequestStream(byte[] content, Stream stream)
        {
            int sent = 0;
            int total = content.Length;
            int blockSize = ChunkSize;

            while (total > 0)
            {
                if (total <= blockSize)
                    blockSize = total;

                var ar = stream.BeginWrite(content, sent, blockSize, null, null);
                WaitHandle(ar);
                stream.EndWrite(ar);

                if (_webStarted)
                    _smtp.FireSendProgress(sent + blockSize, content.Length);

                sent += blockSize;
                total -= blockSize;
            }
        }

        /// <summary>
        /// Used for every protocol, not just EWS. It waits for the reply and returns its whole body
        /// as text. EndGetResponse throws WebException for error statuses.
        /// </summary>
        private string GetEwsResponse()
        {
            IAsyncResult ar = _httpPost.BeginGetResponse(null, null);
            WaitHandle(ar);
            
            using (WebResponse response = _httpPost.EndGetResponse(ar))
            {
                Stream stream = response.GetResponseStream();
                try
                {
                    return ReadToEnd(stream);
                }
                finally
                {
                    if (stream != null)
                        stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads up to 1024 bytes at a time until a read returns zero. One Decoder carries any
        /// UTF-8 sequence split across two reads, and the char buffer is sized by
        /// GetMaxCharCount(1024) so one block always fits.
        /// </summary>
        private string ReadToEnd(Stream stream)
        {
            IAsyncResult ar;
            StringBuilder sb = new StringBuilder();
            int n = 0;
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];
            do
            {
                Byte[] responseData = new byte[1025];
                ar = stream.BeginRead(responseData, 0, 1024, null, null);
                WaitHandle(ar);
                n = stream.EndRead(ar);
                if (n > 0)
                {
                    sb.Append(chars, 0, decoder.GetChars(responseData, 0, n, chars, 0));
                }
            } while (n > 0);
            return sb.ToString();
        }

        /// <summary>
        /// Builds the request body. EWS wraps the mail in SOAP XML, using the JSON builder for a
        /// mail object and the MIME builder for encoded bytes. Graph sends base64 text, and other
        /// protocols send the raw MIME bytes. _encodedContent takes precedence whenever it is set.
        /// </summary>
        private byte[] GetEncodedPayloadToSend()
        {
            bool saveCopy = _smtp.SaveCopy;

            if (_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                var ewsImpersonatedUser = GetEWSImpersonatedUser();

                if (_encodedContent == null)
                {
                    return Encoding.UTF8.GetBytes(EWSMimeBuilder.GetEwsJsonMailXml(_mail, ewsImpersonatedUser, saveCopy));
                }
                else
                {
                    return Encoding.UTF8.GetBytes(EWSMimeBuilder.GetEwsMimeMailXml(_encodedContent, ewsImpersonatedUser, saveCopy));
                }
            }
            else if (_server.Protocol == ServerProtocol.MsGraphApi)
            {
                if (_encodedContent == null)
                {
                    return Encoding.UTF8.GetBytes(Convert.ToBase64String(_mail.EncodedContent));
                }
                else
                {
                    return Encoding.UTF8.GetBytes(Convert.ToBase64String(_encodedContent));
                }
            }
            else
            {
                if (_encodedContent != null)
                    return _encodedContent;
                return _mail.EncodedContent;
            }
        }
     
        /// <summary>
        /// Prefers an explicit EWSImpersonatedUser. With XOAUTH2 and none given, it decodes the
        /// token's payload and uses User when xms_mirid is non-empty and idtyp is empty. Otherwise
        /// it returns empty.
        /// </summary>
        private string GetEWSImpersonatedUser()
        {
            var impersonated = _server.EWSImpersonatedUser;
            if (impersonated.Length == 0 && _server.AuthType == SmtpAuthType.XOAUTH2)
            {
                // read domain from id_token in password
                var payload = SimpleJsonParser.DecodeJwtPlayload(_server.Password);
                var accType = SimpleJsonParser.GetJsonValue(payload, "xms_mirid").Trim(@"/".ToCharArray());
                var idType = SimpleJsonParser.GetJsonValue(payload, "idtyp").Trim(@"/".ToCharArray());

                if (accType.Length > 0 && idType.Length == 0)
                    impersonated = _server.User;
            }
            
            return impersonated;
        }

        /// <summary>
        /// Polls in 100 ms steps. Once _smtp.Timeout seconds have passed since the call began, it
        /// throws a Timeout WebException, which the catch blocks pass through ProcessWebException.
        /// Between polls it calls _smtp.CheckStatus.
        /// </summary>
        private void WaitHandle(IAsyncResult ar)
        {
            DateTime now = DateTime.Now;
            while (ar.AsyncWaitHandle.WaitOne(100, false) != true)
            {
                if (now.AddSeconds(_smtp.Timeout) < DateTime.Now)
                    throw (new System.Net.WebException("Timeout while processing HTTP request.", WebExceptionStatus.Timeout));
                _smtp.CheckStatus();
            }
        }

        /// <summary>
        /// Only the four HTTP protocols have send paths; anything else, SMTP included, throws
        /// ArgumentException.
        /// </summary>
        private string GetSendPath()
        {
            if (_server.Protocol == ServerProtocol.ExchangeEWS)
                return GetEwsPath();
            else if (_server.Protocol == ServerProtocol.ExchangeWebDav)
                return GetWebDavPath();
            else if (_server.Protocol == ServerProtocol.MsGraphApi)
                return GetGraphPath();
            else if (_server.Protocol == ServerProtocol.GmailApi)
                return GetGmailApiPath();

            throw(new ArgumentException("Unknown email protocol"));
        }
       
        /// <summary>
        /// A server value with no slash gets the Exchange.asmx path appended. Without an http or
        /// https prefix, https is prepended for ConnectSSLAuto and http otherwise.
        /// </summary>
        private string GetEwsPath()
        {
            string ewsIApi = _server.Server;
            if (ewsIApi.IndexOf(@"/") == -1)
                ewsIApi += "/EWS/Exchange.asmx";

            if (String.Compare(ewsIApi, 0, "https://", 0, "https://".Length) != 0 && String.Compare(ewsIApi, 0, "http://", 0, "http://".Length) != 0)
            {
                if (_server.ConnectType == SmtpConnectType.ConnectSSLAuto)
                    ewsIApi = "https://" + ewsIApi;
                else
                    ewsIApi = "http://" + ewsIApi;
            }
            return ewsIApi;
        }

        private string GetWebDavPath()
        {
            string webdavApi = _server.Server;
            if (webdavApi.IndexOf(@"/") == -1)
                webdavApi += "/exchange/";

            if (String.Compare(webdavApi, 0, "https://", 0, "https://".Length) != 0)
            {
                if (_server.ConnectType == SmtpConnectType.ConnectSSLAuto)
                    webdavApi = "https://" + webdavApi;
                else
                    webdavApi = "http://" + webdavApi;
            }

            // Alias wins over User, and only the part before "@" is used; "abc@d" appends "abc" to
            // the path.
            string mailReceiver = _server.Alias.Length > 0 ? _server.Alias : _server.User;
            int p = mailReceiver.IndexOf(@"@");
            if (p != -1)
                mailReceiver = mailReceiver.Substring(0, p);

            return webdavApi + mailReceiver;
        }

        /// <summary>
        /// Builds the base URL for the Graph-style endpoints. An empty server gives a fixed default
        /// containing the alias or user. Otherwise "/owa/" plus the alias or user is appended when
        /// absent and https is forced. When the result ends in "/owa", compared case-insensitively,
        /// its last five characters are cut.
        /// </summary>
        private string GetServerUrl()
        {
            string server = _server.Server;
            if (server.Length == 0)
            {
                return string.Format("https://outlook.office365.com/owa/uniqueusername.onmicrosoft.com/{0}@uniqueusername.onmicrosoft.com",
                        string.IsNullOrEmpty(_server.Alias) ? _server.User : _server.Alias);
            }
            else if (String.Compare(server, "outlook.office365.com", true) == 0)
            {
                return string.Format("https://outlook.office365.com/owa/{0}@{1}",
                        server, string.IsNullOrEmpty(_server.Alias) ? _server.User : _server.Alias);
            }
            else
            {
                if (server.IndexOf(@"/owa/") == -1)
                    server += string.Format("/owa/{0}", string.IsNullOrEmpty(_server.Alias) ? _server.User : _server.Alias);
                if (String.Compare(server, 0, "https://", 0, "https://".Length) != 0)
                    server = "https://" + server;
                if (server.Length > "/owa".Length)
                {
                    if (String.Compare(server, server.Length - "/owa".Length, "/owa", 0, "/owa".Length, true) == 0)
                        server = server.Substring(0, server.Length - "/owa/".Length);
                }
            }

            return server;
        }

        /// <summary>
        /// The direct send endpoint, used only when a message goes out in one request.
        /// </summary>
        private string GetGraphPath()
        {
            return string.Format("{0}/sendMail",
                                    GetServerUrl());
        }

        /// <summary>
        /// An empty server gives the public media-upload send URL. A bare host gets that path
        /// appended, and https is prepended when missing.
        /// </summary>
        private string GetGmailApiPath()
        {
            string server = _server.Server;
            if (server.Length == 0)
                return "https://gmail.googleapis.com/upload/gmail/v1/users/me/messages/send?uploadType=media";

            if (server.IndexOf(@"/") == -1)
                server += "/upload/gmail/v1/users/me/messages/send?uploadType=media";

            if (String.Compare(server, 0, "https://", 0, "https://".Length) != 0)
                server = "https://" + server;

            return server;
        }
    }
}
