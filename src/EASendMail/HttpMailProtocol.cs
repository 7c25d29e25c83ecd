/*
 * Delivers a message over HTTP-based protocols (ExchangeEWS, ExchangeWebDav, MsGraphApi, GmailApi)
 * rather than SMTP, posting either an SmtpMail's encoded content or a raw byte array. Each step
 * builds a fresh HttpWebRequest into the shared _request field through CreateWebRequest, which
 * applies timeouts, proxy and credentials; the body is then written in blocks and the whole
 * response is read back as UTF-8 text. Blocking waits go through WaitForResult, which polls in 100
 * ms slices against _client.Timeout. On MsGraphApi with session files enabled and attachments
 * above 2 MiB in total, the message is created as a draft, its attachments are uploaded separately
 * and the draft is then sent. WebDav delivery first looks up the drafts folder, logging in by form
 * and retrying once if the server answers 440.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace EASendMail
{
    /// <summary>
    /// Holds the state of one delivery. The _request field is replaced by every request the class
    /// builds, and the byte counters are shared across all requests of one upload.
    /// </summary>
    internal class HttpMailProtocol
    {
        /// <summary>
        /// Bodies are written in slices of at most this many bytes. For example, 20000 bytes go out
        /// as 8191, 8191 and 3618.
        /// </summary>
        private const int WriteBlockSize = 8191;
        /// <summary>
        /// Threshold in bytes (2 MiB) compared against both the sum of all attachments' zjoilkvz
        /// values and each single attachment's value.
        /// </summary>
        private const int LargeAttachmentSize = 2097152;
        /// <summary>
        /// Size of each chunk sent to an upload session. For example, 2621440 bytes are sent as
        /// 1048576, 1048576 and 524288.
        /// </summary>
        private const int UploadChunkSize = 1048576;

        /// <summary>
        /// Expected byte total for the current operation. HasLargeAttachments resets it, and the
        /// upload methods add to it before any writing starts.
        /// </summary>
        private int _totalBytes;
        /// <summary>
        /// Bytes written so far across every request of one upload. Only WriteDataWithTotalProgress
        /// adds to it.
        /// </summary>
        private int _sentBytes;
        private SmtpClient _client;
        private SmtpMail _mail;
        private SmtpServer _server;
        /// <summary>
        /// Only the request currently in flight; the abort handlers abort whichever request is
        /// stored here.
        /// </summary>
        private HttpWebRequest _request;
        /// <summary>
        /// Non-null only when the raw-content Create overload was used. In that case _mail stays
        /// null and every content choice prefers these bytes.
        /// </summary>
        private byte[] _rawContent;
        /// <summary>
        /// Set to true by WriteRequest and PostContent and to false by PostAndReceive and the
        /// WebDav login, so auxiliary bodies produce no progress calls.
        /// </summary>
        private bool _trackProgress;
        /// <summary>
        /// Cookies from the WebDav form login. ApplyCookies copies them onto every later WebDav
        /// request; the field stays null until a login succeeds.
        /// </summary>
        private CookieCollection _cookies;
        /// <summary>
        /// Ensures the zgspheec/zgspheeh pair is called only once while WriteRequest runs several
        /// times for the same message.
        /// </summary>
        private bool _progressStarted;

        /// <summary>
        /// The constructor is private so that instances come only from the Create overloads, which
        /// reject unsupported protocols.
        /// </summary>
        private HttpMailProtocol()
        {
        }

        /// <summary>
        /// Creates a protocol instance for an email object.
        /// </summary>
        /// <param name="client">A valid smtp client</param>
        /// <param name="server">Mail server to deliver mail</param>
        /// <param name="mail">Email to upload</param>
        public static HttpMailProtocol Create(SmtpClient client, SmtpServer server, SmtpMail mail)
        {
            HttpMailProtocol protocol = new HttpMailProtocol();

            // The SmtpMail overload accepts every protocol except SMTP.
            if (server.Protocol == ServerProtocol.SMTP)
            {
                throw new ArgumentException(kquxusl.zteftmvp(17564));
            }

            protocol._client = client;
            protocol._server = server;
            protocol._mail = mail;
            return protocol;
        }

        /// <summary>
        /// Creates a protocol instance for raw email content.
        /// </summary>
        public static HttpMailProtocol Create(SmtpClient client, SmtpServer server, byte[] content)
        {
            HttpMailProtocol protocol = new HttpMailProtocol();

            // Raw content is rejected for both SMTP and ExchangeWebDav.
            if (server.Protocol == ServerProtocol.SMTP || server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                throw new ArgumentException(kquxusl.zteftmvp(17613));
            }

            protocol._client = client;
            protocol._server = server;
            protocol._rawContent = content;
            return protocol;
        }

        /// <summary>
        /// Saves the email as a draft through Microsoft Graph API
        /// </summary>
        public void SaveDraft()
        {
            // Only MsGraphApi can save drafts; other protocols throw before any request is made.
            if (_server.Protocol != ServerProtocol.MsGraphApi)
            {
                throw new Exception(kquxusl.zteftmvp(17649));
            }

            if (_server.Protocol == ServerProtocol.MsGraphApi)
            {
                if (_client.UseSessionFileInGraphApi)
                {
                    // HasLargeAttachments also resets _totalBytes and fills it with the
                    // attachments' encoded lengths, so it has to be evaluated before
                    // UploadWithAttachments runs.
                    if (HasLargeAttachments())
                    {
                        _progressStarted = false;
                        // Passing true stops UploadWithAttachments after the attachments are
                        // uploaded, leaving the message as a draft.
                        UploadWithAttachments(true);
                        return;
                    }
                }
            }

            // Without session files, or with small attachments, the whole message is posted as one
            // draft in a single request.
            SaveDraftContent();
        }

        /// <summary>
        /// Creates a MsGraphApi draft from the complete message. Aborts the in-flight request on
        /// termination and converts HTTP error responses through ProcessWebException.
        /// </summary>
        private void SaveDraftContent()
        {
            try
            {
                InitSmtpProxy();

                // The body is the Base64 text of the MIME bytes, so n bytes grow to 4*ceil(n/3).
                // For example, 1000 bytes of MIME become 1336 bytes of body.
                byte[] content = Encoding.UTF8.GetBytes(Convert.ToBase64String(_rawContent != null ? _rawContent : _mail.EncodedContent));
                _totalBytes += content.Length;
                _sentBytes = 0;
                CreateDraftMessage(content);
                // Once the draft exists, sent and total are reported as equal, whatever was
                // counted while writing.
                _client.zgspheel(_totalBytes, _totalBytes);
            }
            catch (SmtpTerminatedException)
            {
                // Aborts the request that was in flight so that its connection is released before
                // the exception continues upward.
                if (_request != null)
                {
                    _request.Abort();
                }

                throw;
            }
            catch (WebException exp)
            {
                // For HTTP protocol errors with a readable body, ProcessWebException throws
                // SmtpServerException itself. Otherwise it returns, and the original WebException
                // is rethrown here.
                ProcessWebException(ref exp);
                throw;
            }
        }

        /// <summary>
        /// Sends the email to the server
        /// </summary>
        public void Send()
        {
            // Passes the server's conversation string to _client.zcqnlhhv.zshqqdwc before any
            // request is made.
            _client.zcqnlhhv.zshqqdwc(_server.ToConversationString());

            // WebDav uses its own flow with two requests and does not go through PostContent's
            // single post below.
            if (_server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                SendByWebDav();
                return;
            }

            if (_server.Protocol == ServerProtocol.MsGraphApi)
            {
                if (_client.UseSessionFileInGraphApi)
                {
                    if (HasLargeAttachments())
                    {
                        _progressStarted = false;
                        UploadWithAttachments(false);
                        return;
                    }
                }
            }

            // Default path: one request to GetServiceUrl carrying the whole body built by
            // BuildContent, followed by a check of the response.
            try
            {
                InitSmtpProxy();
                // An empty URL makes CreateWebRequest use GetServiceUrl, which chooses the
                // endpoint by protocol.
                CreateWebRequest("");
                PostContent();
                ProcessResponse(ReceiveWebResponse());
            }
            catch (SmtpTerminatedException)
            {
                if (_request != null)
                {
                    _request.Abort();
                }

                throw;
            }
            catch (WebException exp)
            {
                ProcessWebException(ref exp);
                throw;
            }
        }

        /// <summary>
        /// Stores the message as a new item (under the drafts folder if one is found, otherwise
        /// under the mailbox URL), then sends a second request on that item whose header value is
        /// built from the mailbox URL.
        /// </summary>
        private void SendByWebDav()
        {
            try
            {
                InitSmtpProxy();

                // An empty result, from a non-440 error or a missing folder node, makes the item
                // URL fall back to the mailbox URL.
                string itemUrl = QueryDraftsFolder();
                if (string.IsNullOrEmpty(itemUrl))
                {
                    string mailboxUrl = GetWebDavUrl();
                    // A new Guid in the item URL means each delivery creates a distinct item
                    // instead of overwriting an earlier one.
                    itemUrl = string.Format(kquxusl.zteftmvp(17533), mailboxUrl, Guid.NewGuid().ToString());
                }
                else
                {
                    itemUrl = string.Format(kquxusl.zteftmvp(18361), itemUrl, Guid.NewGuid().ToString());
                }

                CreateWebRequest(itemUrl);
                // Cookies have to be applied after CreateWebRequest, because each new request
                // starts without a cookie container.
                ApplyCookies();
                PostContent();
                ProcessResponse(ReceiveWebResponse());

                string destination = string.Format(kquxusl.zteftmvp(18208), GetWebDavUrl());
                // A new request is built for the same item URL, because an HttpWebRequest cannot
                // be sent a second time once its response has been read.
                CreateWebRequest(itemUrl);
                ApplyCookies();
                _request.Method = kquxusl.zteftmvp(18407);
                _request.Headers.Add(kquxusl.zteftmvp(18359), destination);
                ProcessResponse(ReceiveWebResponse());
            }
            catch (SmtpTerminatedException)
            {
                if (_request != null)
                {
                    _request.Abort();
                }

                throw;
            }
            catch (WebException exp)
            {
                ProcessWebException(ref exp);
                throw;
            }
        }

        /// <summary>
        /// Writes the given body with progress tracking turned off and returns the response text.
        /// ContentLength has to be set before the request stream is requested.
        /// </summary>
        private string PostAndReceive(byte[] content)
        {
            _request.ContentLength = content.Length;

            IAsyncResult requestAnsyResult = _request.BeginGetRequestStream(null, null);
            WaitForResult(requestAnsyResult);
            // Turned off after the stream becomes available and before writing, so WriteData makes
            // no progress calls for this body.
            _trackProgress = false;

            Stream stmContent = _request.EndGetRequestStream(requestAnsyResult);
            try
            {
                WriteData(content, stmContent);
            }
            finally
            {
                if (stmContent != null)
                {
                    ((IDisposable)stmContent).Dispose();
                }
            }

            return ReceiveWebResponse();
        }

        // send request to Exchange server to check if 440 login time error received
        private string QueryDraftsFolder()
        {
            string folderUrl = null;
            try
            {
                folderUrl = RequestDraftsFolder();
            }
            catch (WebException ex)
            {
                // Only a protocol error with status 440 triggers a form login and a single retry.
                // A second failure propagates as a WebException, and any other WebException yields
                // an empty string, which makes the caller fall back to the mailbox URL.
                if (ex.Status == WebExceptionStatus.ProtocolError && (int)((HttpWebResponse)ex.Response).StatusCode == 440)
                {
                    AuthenticationForExchangeWebDav();
                    folderUrl = RequestDraftsFolder();
                }
                else
                {
                    return string.Empty;
                }
            }

            return folderUrl;
        }

        /// <summary>
        /// Posts a login form and keeps the returned cookies. The login URL is everything before
        /// the first separator found at or after index 8 of the mailbox URL, plus a fixed path; if
        /// no separator is found, Substring receives -1 and throws.
        /// </summary>
        private void AuthenticationForExchangeWebDav()
        {
            string mailboxUrl = GetWebDavUrl();
            string authUrl = mailboxUrl.Substring(0, mailboxUrl.IndexOf(kquxusl.zteftmvp(18104), 8)) + kquxusl.zteftmvp(18100);

            CreateWebRequest(authUrl);

            _request.Method = kquxusl.zteftmvp(18258);
            // HttpWebResponse.Cookies is filled only when the request has a CookieContainer, so an
            // empty container is attached here.
            _request.CookieContainer = new CookieContainer();
            _request.ContentType = kquxusl.zteftmvp(18281);

            // The user and password are URL-encoded before going into the form body, so characters
            // such as '&' or '=' do not split the fields.
            byte[] byteArray = Encoding.UTF8.GetBytes(string.Format(kquxusl.zteftmvp(18059),
                                                      mailboxUrl, WebUtility.UrlEncode(_server.User), WebUtility.UrlEncode(_server.Password)));

            _request.ContentLength = byteArray.Length;
            IAsyncResult requestAnsyResult = _request.BeginGetRequestStream(null, null);
            WaitForResult(requestAnsyResult);
            _trackProgress = false;

            Stream stmContent = _request.EndGetRequestStream(requestAnsyResult);
            try
            {
                WriteData(byteArray, stmContent);
            }
            finally
            {
                if (stmContent != null)
                {
                    ((IDisposable)stmContent).Dispose();
                }
            }

            IAsyncResult responseAnsyResult = _request.BeginGetResponse(null, null);
            WaitForResult(responseAnsyResult);
            HttpWebResponse webResponse = (HttpWebResponse)_request.EndGetResponse(responseAnsyResult);
            try
            {
                // A response with fewer than two cookies counts as a failed login and throws
                // instead of storing the cookies.
                if (webResponse.Cookies.Count < 2)
                {
                    throw new Exception(kquxusl.zteftmvp(18158));
                }

                _cookies = webResponse.Cookies;
            }
            finally
            {
                if (webResponse != null)
                {
                    ((IDisposable)webResponse).Dispose();
                }
            }
        }

        /// <summary>
        /// Builds a new container for each request and copies the stored cookies into it. Before
        /// any login it does nothing.
        /// </summary>
        private void ApplyCookies()
        {
            if (_cookies != null)
            {
                _request.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in _cookies)
                {
                    _request.CookieContainer.Add(cookie);
                }
            }
        }

        /// <summary>
        /// Sends a query built around the mailbox URL, with a range from 1 to 1 in the unit named
        /// by the first argument of AddRange, then extracts the drafts folder URL from the XML
        /// reply.
        /// </summary>
        private string RequestDraftsFolder()
        {
            string mailboxUrl = GetWebDavUrl();
            string query = kquxusl.zteftmvp(17994) + mailboxUrl + kquxusl.zteftmvp(30331);

            CreateWebRequest(mailboxUrl);
            ApplyCookies();
            _request.Method = kquxusl.zteftmvp(27101);
            _request.ContentType = kquxusl.zteftmvp(26891);
            // AddRange(string, int, int) adds a Range header with the given unit and bounds.
            _request.AddRange(kquxusl.zteftmvp(27078), 1, 1);

            byte[] byteArray = Encoding.UTF8.GetBytes(query);
            string response = PostAndReceive(byteArray);
            return ParseFolderUrl(response);
        }

        /// <summary>
        /// Selects a single node using three namespace prefixes and returns its text, or an empty
        /// string when it is absent. A non-XML response makes LoadXml throw XmlException, which
        /// QueryDraftsFolder does not catch.
        /// </summary>
        private string ParseFolderUrl(string response)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the parser does not fetch external resources that the response
            // refers to.
            doc.XmlResolver = null;
            doc.LoadXml(response);
            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace(kquxusl.zteftmvp(26882), kquxusl.zteftmvp(26899));
            xmlns.AddNamespace(kquxusl.zteftmvp(26902), kquxusl.zteftmvp(26920));
            xmlns.AddNamespace(kquxusl.zteftmvp(26984), kquxusl.zteftmvp(27006));
            XmlNode draftsNode = doc.DocumentElement.SelectSingleNode(kquxusl.zteftmvp(26776), xmlns);
            return draftsNode == null ? string.Empty : draftsNode.InnerText;
        }

        /// <summary>
        /// Passes the error message to zshqqdwa. For protocol errors that have a response stream,
        /// it also passes a non-empty body to zshqqdwc and throws SmtpServerException carrying the
        /// numeric status code and the combined message. Timeouts and other statuses return
        /// normally.
        /// </summary>
        private void ProcessWebException(ref WebException exception)
        {
            _client.zcqnlhhv.zshqqdwa(exception.Message);

            if (exception.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse webResponse = (HttpWebResponse)exception.Response;
                using (Stream stream = webResponse.GetResponseStream())
                {
                    if (stream != null)
                    {
                        using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                        {
                            string errMsg = sr.ReadToEnd();
                            if (!String.IsNullOrEmpty(errMsg))
                            {
                                _client.zcqnlhhv.zshqqdwc(errMsg);
                            }

                            if (errMsg == null)
                            {
                                errMsg = "";
                            }

                            throw new SmtpServerException(String.Format(kquxusl.zteftmvp(27273), (int)webResponse.StatusCode),
                                String.Format(kquxusl.zteftmvp(27180), exception.Message, errMsg));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the response text to zshqqdwe, checks EWS replies for an error code and then
        /// passes a fixed string to zshqqdvz. For the other protocols the body is not inspected, so
        /// success means only that no HTTP error occurred.
        /// </summary>
        private void ProcessResponse(string response)
        {
            _client.zcqnlhhv.zshqqdwe(response);

            if (_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                CheckEwsResponse(response);
            }

            _client.zcqnlhhv.zshqqdvz(kquxusl.zteftmvp(27248));
        }

        /// <summary>
        /// When the code node is missing, errorCode keeps the fixed default value, which matches
        /// the check below, so the response counts as success.
        /// </summary>
        private void CheckEwsResponse(string response)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(response);
            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace(kquxusl.zteftmvp(28142), kquxusl.zteftmvp(27931));
            xmlns.AddNamespace(kquxusl.zteftmvp(28012), kquxusl.zteftmvp(25026));
            xmlns.AddNamespace(kquxusl.zteftmvp(24834), kquxusl.zteftmvp(24850));
            XmlNode root = doc.DocumentElement;

            XmlNode node = root.SelectSingleNode(kquxusl.zteftmvp(25451), xmlns);
            string errorCode = kquxusl.zteftmvp(25269);
            if (node != null)
            {
                errorCode = node.InnerText.Trim(kquxusl.zteftmvp(25281).ToCharArray());
            }

            // Only as many characters as the fixed value has are compared, ignoring case, so any
            // code that begins with that value also counts as success and returns.
            if (string.Compare(errorCode, 0, kquxusl.zteftmvp(25269), 0, kquxusl.zteftmvp(25269).Length, true) == 0)
            {
                return;
            }

            node = root.SelectSingleNode(kquxusl.zteftmvp(25093), xmlns);
            // Used as the message when the reply has no message node.
            string errorMessage = kquxusl.zteftmvp(25196);
            if (node != null)
            {
                errorMessage = node.InnerText;
            }

            // The trimmed error code and the message go into SmtpServerException, which propagates
            // out of Send because only SmtpTerminatedException and WebException are caught there.
            throw new SmtpServerException(errorCode, errorMessage);
        }

        /// <summary>
        /// Sets the process-wide ServicePointManager.SecurityProtocol, which affects every later
        /// HTTPS connection in the application domain, not only those made here.
        /// </summary>
        private void InitSmtpProxy()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Replaces _request with a new request. Client.Timeout is in seconds, so a value of 30
        /// gives 30000 ms for both the overall timeout and the read/write timeout. Proxy and
        /// credentials are applied after the timeouts.
        /// </summary>
        private void CreateWebRequest(string url = "")
        {
            string requestUrl = String.IsNullOrEmpty(url) ? GetServiceUrl() : url;

            _client.zcqnlhhv.zshqqdvz(string.Format(kquxusl.zteftmvp(25204), requestUrl));
            _request = WebRequest.Create(requestUrl) as HttpWebRequest;
            _request.Timeout = _client.Timeout * 1000;
            _request.ReadWriteTimeout = _client.Timeout * 1000;
            SetWebProxy();
            SetCredentials();
        }

        private void SetWebProxy()
        {
            // A WebProxy is set only when ProxyProtocol is Http and SocksProxyServer is
            // non-empty. Credentials are added only when both user and password are non-empty.
            if (_server.ProxyProtocol != SocksProxyProtocol.Http || _server.SocksProxyServer.Length == 0)
            {
                // Returning early leaves the proxy that the new request was created with.
                return;
            }

            // When either the proxy user or the proxy password is empty, the proxy is set without
            // explicit credentials.
            WebProxy proxy = new WebProxy(_server.SocksProxyServer, _server.SocksProxyPort);
            if (_server.SocksProxyUser.Length > 0 && _server.SocksProxyPassword.Length > 0)
            {
                proxy.UseDefaultCredentials = false;
                proxy.Credentials = new NetworkCredential(_server.SocksProxyUser, _server.SocksProxyPassword);
            }

            _request.Proxy = proxy;
        }

        /// <summary>
        /// AuthAuto becomes XOAUTH2 only for MsGraphApi and GmailApi; other protocols keep AuthAuto
        /// and take the NetworkCredential branch.
        /// </summary>
        private void SetCredentials()
        {
            SmtpAuthType authType = _server.AuthType;
            if (authType == SmtpAuthType.AuthAuto)
            {
                if (_server.Protocol == ServerProtocol.MsGraphApi || _server.Protocol == ServerProtocol.GmailApi)
                {
                    authType = SmtpAuthType.XOAUTH2;
                }
            }

            if (authType == SmtpAuthType.XOAUTH2)
            {
                // For XOAUTH2 the password field holds the token that is formatted into the
                // header. PreAuthenticate lets that header be sent with the first request.
                _request.Headers.Add(kquxusl.zteftmvp(26030), string.Format(kquxusl.zteftmvp(26032), _server.Password));
                _request.PreAuthenticate = true;
            }
            else
            {
                string domain = "";
                string user = _server.User;
                // The text before the first separator is the domain and the text after it is the
                // user. For example, a 9-character value with the separator at index 4 gives a
                // 4-character domain and a 4-character user. Without a separator there is no
                // domain.
                int pos = user.IndexOf(kquxusl.zteftmvp(26061));
                if (pos != -1)
                {
                    domain = user.Substring(0, pos);
                    user = user.Substring(pos + 1);
                }

                _request.Credentials = domain.Length != 0
                    ? new NetworkCredential(user, _server.Password, domain)
                    : new NetworkCredential(user, _server.Password);
            }

            // GetImpersonatedUser can return an empty string, and in that case no impersonation
            // header is added.
            if (_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                string impersonatedUser = GetImpersonatedUser();
                if (impersonatedUser.Length > 0)
                {
                    _request.Headers.Add(kquxusl.zteftmvp(26063), impersonatedUser);
                }
            }
        }

        /// <summary>
        /// Resets _totalBytes, adds each attachment's EncodedLength to it and sums the zjoilkvz
        /// values. Two attachments of 1572864 each total 3145728 &gt; 2097152, so the result is
        /// true even though each one is below the per-attachment limit. With raw content it returns
        /// false and leaves the total at zero.
        /// </summary>
        private bool HasLargeAttachments()
        {
            _totalBytes = 0;
            if (_mail == null)
            {
                return false;
            }

            MimePartCollection parts = _mail.MimeParts;
            int attachmentSize = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                object part = parts[i];
                if (part is Attachment)
                {
                    Attachment attachment = part as Attachment;
                    attachmentSize += attachment.zjoilkvz;
                    _totalBytes += attachment.EncodedLength;
                }
            }

            return attachmentSize > LargeAttachmentSize;
        }

        /// <summary>
        /// Creates a draft from the body without attachments, uploads each attachment to it and,
        /// unless saveOnly is set, sends the draft. Every step runs on a new request, and all steps
        /// share _sentBytes.
        /// </summary>
        private void UploadWithAttachments(bool saveOnly)
        {
            try
            {
                InitSmtpProxy();

                byte[] content = Encoding.UTF8.GetBytes(Convert.ToBase64String(_mail.GetContentWithoutAttachment()));
                _totalBytes += content.Length;
                // The total is an estimate: the Base64 body length, the attachments' EncodedLength
                // values and a fixed 1024. The final call below reports it as complete whatever
                // was actually written.
                _totalBytes += 1024;
                _sentBytes = 0;

                // The id read from the draft's JSON response is placed in every attachment URL and
                // in the send URL.
                string messageId = CreateDraftMessage(content);

                MimePartCollection parts = _mail.MimeParts;
                for (int i = 0; i < parts.Count; i++)
                {
                    object part = parts[i];
                    if (part is Attachment)
                    {
                        Attachment attachment = part as Attachment;
                        // Each attachment is routed on its own zjoilkvz value: those above 2 MiB
                        // go through an upload session, the others are sent as inline Base64 JSON.
                        if (attachment.zjoilkvz > LargeAttachmentSize)
                        {
                            UploadLargeAttachment(attachment, messageId);
                        }
                        else
                        {
                            UploadAttachment(attachment, messageId);
                        }
                    }
                }

                if (!saveOnly)
                {
                    SendDraftMessage(messageId);
                }

                _client.zgspheel(_totalBytes, _totalBytes);
            }
            catch (SmtpTerminatedException)
            {
                if (_request != null)
                {
                    _request.Abort();
                }

                throw;
            }
            catch (WebException exp)
            {
                ProcessWebException(ref exp);
                throw;
            }
        }

        /// <summary>
        /// Opens an upload session with the attachment's name, optional content id and raw length,
        /// reads the upload URL from the reply and then sends the bytes in chunks. The chunk
        /// requests are built directly, so they get timeouts and a proxy but no SetCredentials
        /// call.
        /// </summary>
        private void UploadLargeAttachment(Attachment attachment, string messageId)
        {
            string sessionUrl = string.Format(kquxusl.zteftmvp(25736), GetGraphApiBaseUrl(), messageId);
            CreateWebRequest(sessionUrl);

            string contentId = attachment.ContentID;
            // The raw, unencoded bytes are uploaded; their length goes both into the session
            // request and into each range header.
            byte[] content = attachment.UnencodeContent;

            string sessionRequest;
            if (string.IsNullOrEmpty(contentId))
            {
                sessionRequest = string.Format(kquxusl.zteftmvp(6338), attachment.Name, content.Length);
            }
            else
            {
                sessionRequest = string.Format(kquxusl.zteftmvp(6176), attachment.Name, contentId, content.Length);
            }

            byte[] sessionData = Encoding.UTF8.GetBytes(sessionRequest);
            WriteRequest(kquxusl.zteftmvp(7073), kquxusl.zteftmvp(7698), sessionData);
            string uploadUrl = SimpleJsonParser.GetJsonString(ReceiveWebResponse(), kquxusl.zteftmvp(7059));

            int remaining = content.Length;
            int offset = 0;
            while (remaining > 0)
            {
                int size = remaining <= UploadChunkSize ? remaining : UploadChunkSize;

                byte[] partData = new byte[size];
                Buffer.BlockCopy(content, offset, partData, 0, size);

                _client.zcqnlhhv.zshqqdvz(string.Format(kquxusl.zteftmvp(4777), uploadUrl));
                _request = WebRequest.Create(uploadUrl) as HttpWebRequest;
                _request.Timeout = _client.Timeout * 1000;
                _request.ReadWriteTimeout = _client.Timeout * 1000;
                SetWebProxy();
                // The header carries the first byte, the last byte and the total length. For
                // 2621440 bytes the chunks are 0-1048575, 1048576-2097151 and 2097152-2621439.
                _request.Headers.Set(kquxusl.zteftmvp(7762), string.Format(kquxusl.zteftmvp(4917), offset, offset + size - 1, content.Length));

                WriteRequest(kquxusl.zteftmvp(4821), kquxusl.zteftmvp(4608), partData);
                // The reply body is discarded; a failed chunk surfaces as a WebException from
                // EndGetResponse and ends the loop.
                ReceiveWebResponse();

                remaining -= size;
                offset += size;
            }
        }

        /// <summary>
        /// Sends a small attachment in one request as JSON with its name, optional content id and
        /// Base64 content, and discards the reply.
        /// </summary>
        private void UploadAttachment(Attachment attachment, string messageId)
        {
            string url = string.Format(kquxusl.zteftmvp(5583), GetGraphApiBaseUrl(), messageId);
            CreateWebRequest(url);

            string content = Convert.ToBase64String(attachment.UnencodeContent);
            string contentId = attachment.ContentID;

            string attachmentRequest;
            if (string.IsNullOrEmpty(contentId))
            {
                attachmentRequest = string.Format(kquxusl.zteftmvp(5601), attachment.Name, content);
            }
            else
            {
                attachmentRequest = string.Format(kquxusl.zteftmvp(5248), attachment.Name, contentId, content);
            }

            byte[] data = Encoding.UTF8.GetBytes(attachmentRequest);
            WriteRequest(kquxusl.zteftmvp(6019), kquxusl.zteftmvp(6022), data);
            ReceiveWebResponse();
        }

        /// <summary>
        /// Posts the given body to the draft endpoint under the base URL and returns a string field
        /// from the JSON reply, which the callers use as the message id.
        /// </summary>
        private string CreateDraftMessage(byte[] content)
        {
            string url = string.Format(kquxusl.zteftmvp(6057), GetGraphApiBaseUrl());
            CreateWebRequest(url);
            WriteRequest(kquxusl.zteftmvp(6053), kquxusl.zteftmvp(6072), content);
            return SimpleJsonParser.GetJsonString(ReceiveWebResponse(), kquxusl.zteftmvp(6069));
        }

        /// <summary>
        /// Sends the draft with an empty body. With ContentLength set to 0, no request stream is
        /// opened before the response is requested.
        /// </summary>
        private void SendDraftMessage(string messageId)
        {
            string url = string.Format(kquxusl.zteftmvp(6070), GetGraphApiBaseUrl(), messageId);
            CreateWebRequest(url);
            _request.Method = kquxusl.zteftmvp(6103);
            _request.ContentLength = 0;
            ReceiveWebResponse();
        }

        /// <summary>
        /// Sets method, type and length, waits for the request stream, calls zgspheec and zgspheeh
        /// the first time only, then writes while adding to _sentBytes, so progress is counted
        /// across every request of one upload.
        /// </summary>
        private void WriteRequest(string method, string contentType, byte[] data)
        {
            _request.Method = method;
            _request.ContentType = contentType;
            _request.ContentLength = data.Length;
            _trackProgress = true;

            _client.zcqnlhhv.zshqqdvz(string.Format(kquxusl.zteftmvp(6133), data.Length));

            IAsyncResult requestAnsyResult = _request.BeginGetRequestStream(null, null);
            WaitForResult(requestAnsyResult);

            if (!_progressStarted)
            {
                _client.zgspheec();
                _client.zgspheeh();
                _progressStarted = true;
            }

            Stream stmContent = _request.EndGetRequestStream(requestAnsyResult);
            try
            {
                WriteDataWithTotalProgress(data, stmContent);
            }
            finally
            {
                if (stmContent != null)
                {
                    ((IDisposable)stmContent).Dispose();
                }
            }
        }

        /// <summary>
        /// Chooses the method and content type by protocol, builds the body and writes it. Unlike
        /// WriteRequest, progress here counts only this request's bytes.
        /// </summary>
        private void PostContent()
        {
            if (_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                _request.Method = kquxusl.zteftmvp(5981);
                _request.ContentType = kquxusl.zteftmvp(5995);
            }
            else if (_server.Protocol == ServerProtocol.MsGraphApi)
            {
                _request.Method = kquxusl.zteftmvp(5981);
                _request.ContentType = kquxusl.zteftmvp(5986);
            }
            else if (_server.Protocol == ServerProtocol.GmailApi)
            {
                _request.Method = kquxusl.zteftmvp(5981);
                _request.ContentType = kquxusl.zteftmvp(6015);
            }
            else if (_server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                _request.Method = kquxusl.zteftmvp(5772);
                _request.ContentType = kquxusl.zteftmvp(6015);
            }
            else
            {
                _request.ContentType = kquxusl.zteftmvp(5760);
            }

            // The body is built before the stream is opened because ContentLength has to be known
            // before BeginGetRequestStream.
            byte[] contentBytes = BuildContent();

            _request.ContentLength = contentBytes.Length;
            _trackProgress = true;
            _client.zcqnlhhv.zshqqdvz(String.Format(kquxusl.zteftmvp(5794), contentBytes.Length));

            IAsyncResult requestAnsyResult = _request.BeginGetRequestStream(null, null);
            WaitForResult(requestAnsyResult);
            // Called on every post, unlike WriteRequest, which guards the same pair with
            // _progressStarted.
            _client.zgspheec();
            _client.zgspheeh();

            Stream stmContent = _request.EndGetRequestStream(requestAnsyResult);
            try
            {
                WriteData(contentBytes, stmContent);
            }
            finally
            {
                if (stmContent != null)
                {
                    ((IDisposable)stmContent).Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the data and reports the progress of the whole message.
        /// </summary>
        private void WriteDataWithTotalProgress(byte[] data, Stream stream)
        {
            // Counts into the shared _sentBytes instead of a local counter, so a second request
            // continues from where the previous one ended.
            int startPos = 0;
            int count = data.Length;
            int blockSize = WriteBlockSize;

            while (count > 0)
            {
                int size = count > blockSize ? blockSize : count;

                IAsyncResult writeAnsyResult = stream.BeginWrite(data, startPos, size, null, null);
                WaitForResult(writeAnsyResult);
                stream.EndWrite(writeAnsyResult);
                _sentBytes += size;

                if (_trackProgress)
                {
                    _client.zgspheel(_sentBytes, _totalBytes);
                }

                startPos = startPos + size;
                count = count - size;
            }
        }

        /// <summary>
        /// Writes the data.
        /// </summary>
        private void WriteData(byte[] data, Stream stream)
        {
            // Progress is reported against this buffer alone. For 20000 bytes the calls are
            // 8191/20000, 16382/20000 and 20000/20000.
            int startPos = 0;
            int count = data.Length;
            int blockSize = WriteBlockSize;
            int currentSentContentLength = 0;

            while (count > 0)
            {
                int size = count > blockSize ? blockSize : count;

                IAsyncResult writeAnsyResult = stream.BeginWrite(data, startPos, size, null, null);
                WaitForResult(writeAnsyResult);
                stream.EndWrite(writeAnsyResult);
                currentSentContentLength += size;

                if (_trackProgress)
                {
                    _client.zgspheel(currentSentContentLength, data.Length);
                }

                startPos = startPos + size;
                count = count - size;
            }
        }

        /// <summary>
        /// Receives the web response.
        /// </summary>
        private string ReceiveWebResponse()
        {
            // For HTTP error statuses EndGetResponse throws WebException with ProtocolError
            // status, which callers pass on to ProcessWebException.
            IAsyncResult response = _request.BeginGetResponse(null, null);
            WaitForResult(response);

            WebResponse webResponse = _request.EndGetResponse(response);
            try
            {
                Stream stmResult = webResponse.GetResponseStream();
                try
                {
                    return ReceiveStreamContent(stmResult);
                }
                finally
                {
                    if (stmResult != null)
                    {
                        ((IDisposable)stmResult).Dispose();
                    }
                }
            }
            finally
            {
                if (webResponse != null)
                {
                    ((IDisposable)webResponse).Dispose();
                }
            }
        }

        /// <summary>
        /// Reads at most 1024 bytes at a time until a read returns zero. A single Decoder keeps an
        /// incomplete UTF-8 sequence from one read and finishes it with the next, so multibyte
        /// characters split across reads decode correctly.
        /// </summary>
        private string ReceiveStreamContent(Stream stmResult)
        {
            StringBuilder sb = new StringBuilder();
            Decoder decoder = Encoding.UTF8.GetDecoder();
            int count = 0;
            do
            {
                byte[] readBuffer = new byte[1025];
                IAsyncResult result = stmResult.BeginRead(readBuffer, 0, 1024, null, null);
                WaitForResult(result);
                count = stmResult.EndRead(result);
                if (count <= 0)
                {
                    // On a zero count, continue jumps to the loop condition, which ends the loop.
                    continue;
                }

                char[] chars = new char[decoder.GetCharCount(readBuffer, 0, count)];
                decoder.GetChars(readBuffer, 0, count, chars, 0);
                sb.Append(chars);
            } while (count > 0);

            return sb.ToString();
        }

        /// <summary>
        /// EWS gets UTF-8 text built by zkquxuro from the content, the impersonated user and
        /// SaveCopy; MsGraphApi gets Base64 text of the MIME bytes; the other protocols get the
        /// bytes unchanged. Raw content is used first when present.
        /// </summary>
        private byte[] BuildContent()
        {
            bool saveCopy = _client.SaveCopy;
            ServerProtocol protocol = _server.Protocol;

            if (protocol == ServerProtocol.ExchangeEWS)
            {
                string impersonatedUser = GetImpersonatedUser();
                return Encoding.UTF8.GetBytes(_rawContent != null
                    ? zkquxuro.zhnnlueo(_rawContent, impersonatedUser, saveCopy)
                    : zkquxuro.zhnnluen(_mail, impersonatedUser, saveCopy));
            }

            if (protocol == ServerProtocol.MsGraphApi)
            {
                return Encoding.UTF8.GetBytes(Convert.ToBase64String(_rawContent != null ? _rawContent : _mail.EncodedContent));
            }

            if (_rawContent != null)
            {
                return _rawContent;
            }

            return _mail.EncodedContent;
        }

        /// <summary>
        /// Returns EWSImpersonatedUser when it is set. Otherwise, with XOAUTH2, it reads two claims
        /// from the token payload and returns _server.User only when both are empty. In every other
        /// case it returns an empty string.
        /// </summary>
        private string GetImpersonatedUser()
        {
            string user = _server.EWSImpersonatedUser;
            if (user.Length == 0)
            {
                if (_server.AuthType == SmtpAuthType.XOAUTH2)
                {
                    string payload = SimpleJsonParser.DecodeJwtPlayload(_server.Password);
                    string firstClaim = SimpleJsonParser.GetJsonValue(payload, kquxusl.zteftmvp(5861)).Trim(kquxusl.zteftmvp(5881).ToCharArray());
                    string secondClaim = SimpleJsonParser.GetJsonValue(payload, kquxusl.zteftmvp(5884)).Trim(kquxusl.zteftmvp(5881).ToCharArray());

                    if (firstClaim.Length == 0)
                    {
                        if (secondClaim.Length == 0)
                        {
                            user = _server.User;
                        }
                    }
                }
            }

            return user;
        }

        /// <summary>
        /// Polls every 100 ms and calls _client.zgspheeg between polls. After _client.Timeout
        /// seconds (30 gives about 300 polls) it throws a WebException with Timeout status, which
        /// ProcessWebException does not convert, so it reaches the caller as is.
        /// </summary>
        private void WaitForResult(IAsyncResult result)
        {
            DateTime start = DateTime.Now;
            while (!result.AsyncWaitHandle.WaitOne(100, false))
            {
                if (start.AddSeconds(_client.Timeout) < DateTime.Now)
                {
                    throw new WebException(kquxusl.zteftmvp(5655), WebExceptionStatus.Timeout);
                }

                _client.zgspheeg();
            }
        }

        #region helper methods

        /// <summary>
        /// Only MsGraphApi, GmailApi, ExchangeEWS and ExchangeWebDav have an endpoint; any other
        /// protocol throws ArgumentException.
        /// </summary>
        private string GetServiceUrl()
        {
            switch (_server.Protocol)
            {
                case ServerProtocol.ExchangeEWS:
                    return GetEwsUrl();
                case ServerProtocol.ExchangeWebDav:
                    return GetWebDavUrl();
                case ServerProtocol.GmailApi:
                    return GetGmailApiUrl();
                case ServerProtocol.MsGraphApi:
                    return GetGraphApiSendUrl();
                default:
                    throw new ArgumentException(kquxusl.zteftmvp(5736));
            }
        }

        /// <summary>
        /// Appends a fixed path when the server value lacks a marker, then adds a prefix unless the
        /// value already begins with a fixed one. ConnectSSLAuto selects one prefix and every other
        /// connect type selects the other.
        /// </summary>
        private string GetEwsUrl()
        {
            string url = _server.Server;
            if (url.IndexOf(kquxusl.zteftmvp(2459)) == -1)
            {
                url += kquxusl.zteftmvp(2461);
            }

            if (string.Compare(url, 0, kquxusl.zteftmvp(2511), 0, kquxusl.zteftmvp(2511).Length) != 0)
            {
                url = _server.ConnectType != SmtpConnectType.ConnectSSLAuto
                    ? kquxusl.zteftmvp(2522) + url
                    : kquxusl.zteftmvp(2498) + url;
            }

            return url;
        }

        /// <summary>
        /// Builds the URL like GetEwsUrl, then appends the mailbox name: the Alias if set,
        /// otherwise the User, with everything up to and including the first separator removed.
        /// </summary>
        private string GetWebDavUrl()
        {
            string url = _server.Server;
            if (url.IndexOf(kquxusl.zteftmvp(2517)) == -1)
            {
                url += kquxusl.zteftmvp(2519);
            }

            if (string.Compare(url, 0, kquxusl.zteftmvp(2528), 0, kquxusl.zteftmvp(2528).Length) != 0)
            {
                url = _server.ConnectType != SmtpConnectType.ConnectSSLAuto
                    ? kquxusl.zteftmvp(2559) + url
                    : kquxusl.zteftmvp(2535) + url;
            }

            string user = _server.Alias.Length > 0 ? _server.Alias : _server.User;
            int pos = user.IndexOf(kquxusl.zteftmvp(2550));
            if (pos != -1)
            {
                user = user.Substring(pos + 1);
            }

            return url + user;
        }

        /// <summary>
        /// An empty server value and a server value that equals a fixed value (ignoring case) each
        /// return a formatted URL straight away. Otherwise a user segment and a prefix are added
        /// where they are missing, and a trailing fixed suffix can shorten the result.
        /// </summary>
        private string GetGraphApiBaseUrl()
        {
            string url = _server.Server;
            string user = string.IsNullOrEmpty(_server.Alias) ? _server.User : _server.Alias;

            if (url.Length == 0)
            {
                return string.Format(kquxusl.zteftmvp(2312), user);
            }

            if (string.Compare(url, kquxusl.zteftmvp(2234), true) == 0)
            {
                return string.Format(kquxusl.zteftmvp(2258), url, user);
            }

            if (url.IndexOf(kquxusl.zteftmvp(2285)) == -1)
            {
                url += string.Format(kquxusl.zteftmvp(2287), user);
            }

            if (string.Compare(url, 0, kquxusl.zteftmvp(2302), 0, kquxusl.zteftmvp(2302).Length) != 0)
            {
                url = kquxusl.zteftmvp(2293) + url;
            }

            string suffix = kquxusl.zteftmvp(2060);
            if (url.Length > suffix.Length)
            {
                if (string.Compare(url, url.Length - suffix.Length, suffix, 0, suffix.Length, true) == 0)
                {
                    url = url.Substring(0, url.Length - kquxusl.zteftmvp(2054).Length);
                }
            }

            return url;
        }

        /// <summary>
        /// The send endpoint is a fixed format applied to the base URL, so it follows every rule of
        /// GetGraphApiBaseUrl.
        /// </summary>
        private string GetGraphApiSendUrl()
        {
            return string.Format(kquxusl.zteftmvp(2111), GetGraphApiBaseUrl());
        }

        /// <summary>
        /// An empty server value returns a fixed URL. Otherwise a fixed path is appended when
        /// missing and a prefix is added unless the value already begins with it.
        /// </summary>
        private string GetGmailApiUrl()
        {
            string url = _server.Server;
            if (url.Length == 0)
            {
                return kquxusl.zteftmvp(2134);
            }

            if (url.IndexOf(kquxusl.zteftmvp(3027)) == -1)
            {
                url += kquxusl.zteftmvp(3057);
            }

            if (string.Compare(url, 0, kquxusl.zteftmvp(2872), 0, kquxusl.zteftmvp(2872).Length) != 0)
            {
                url = kquxusl.zteftmvp(2879) + url;
            }

            return url;
        }

        #endregion
    }
}
