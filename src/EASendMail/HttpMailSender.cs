/*
 * Sends a composed mail, or raw message bytes, over HTTP instead of SMTP, for the ExchangeEWS,
 * ExchangeWebDav, GmailApi and MsGraphApi protocol values. A sender is built by Create or
 * CreateFromEml; Send or SaveDraft then picks a path from server.Protocol. The WebDav path looks
 * up a mailbox URL (logging on for cookies when asked), writes the message there and sends a
 * second request on the same URL. Graph mail with large attachments creates a message, attaches
 * each attachment and then sends it; every other case is one request whose body comes from
 * BuildContent. All requests share the single request field, which CreateRequest builds, and each
 * asynchronous step waits through WaitForCompletion; totalSize and sentSize carry progress across
 * the calls of one send.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Xml;

namespace EASendMail
{

    internal class HttpMailSender
    {
        /// <summary>
        /// Largest number of bytes passed to one stream write by WriteChunks and WriteData. A
        /// 20000-byte body goes out as writes of 8191, 8191 and 3618 bytes.
        /// </summary>
        private const int GRAPHAPI_MAX_FRAGMENT_SIZE = 8 * 1024 - 1;
        /// <summary>
        /// Threshold of 2097152 on zykpgqmu values. HasLargeAttachment compares the sum over all
        /// attachments with it, and SendWithUploadSession compares each single attachment with it
        /// to decide between block upload and one request.
        /// </summary>
        private const int GRAPHAPI_MAX_SMALL_FILE_SIZE = 2 * 1024 * 1024;
        /// <summary>
        /// Block size of 1048576 for UploadLargeAttachment. A 2500000-byte attachment goes out as
        /// ranges 0-1048575, 1048576-2097151 and 2097152-2499999.
        /// </summary>
        private const int GRAPHAPI_MAX_BLOCK_SIZE = 1 * 1024 * 1024;
        /// <summary>
        /// Denominator for progress reports from WriteChunks and the final zyoherww calls.
        /// HasLargeAttachment sets it, and the Graph paths add to it.
        /// </summary>
        private int totalSize;
        /// <summary>
        /// Cumulative bytes written by WriteChunks across every request of one send, so progress
        /// runs over the whole session rather than per request.
        /// </summary>
        private int sentSize;
        private SmtpClient client;
        private SmtpMail mail;
        private SmtpServer server;
        /// <summary>
        /// The one request currently in use. Each CreateRequest call replaces it, and the catch
        /// blocks abort whatever request is in flight.
        /// </summary>
        private HttpWebRequest request;
        /// <summary>
        /// Set only by CreateFromEml. When set, BuildContent uses these bytes in place of mail, and
        /// mail stays null.
        /// </summary>
        private byte[] emlData = null;
        /// <summary>
        /// Controls whether WriteChunks and WriteData report progress per fragment. It is turned
        /// off for the mailbox query and logon bodies, which are not part of the message.
        /// </summary>
        private bool reportProgress;

        /// <summary>
        /// Cookies captured by LogonOwa. ApplyCookies copies them onto each later WebDav request.
        /// </summary>
        private CookieCollection owaCookies;
        /// <summary>
        /// Makes zyoherwn and zyoherws fire once per Graph session even though WriteRequest runs
        /// for every request. It is reset before each SendWithUploadSession.
        /// </summary>
        private bool uploadStarted;

        private HttpMailSender()
        {
        }

        /// <summary>
        /// Rejects the SMTP protocol with an ArgumentException. Every other protocol is accepted
        /// with a composed mail.
        /// </summary>
        public static HttpMailSender Create(SmtpClient smtpClient, SmtpServer smtpServer, SmtpMail smtpMail)
        {
            HttpMailSender sender = new HttpMailSender();
            if (smtpServer.Protocol == ServerProtocol.SMTP)
            {
                throw new ArgumentException(pceythk.zvovwjul(12866));
            }
            sender.client = smtpClient;
            sender.server = smtpServer;
            sender.mail = smtpMail;
            return sender;
        }

        /// <summary>
        /// Rejects both SMTP and ExchangeWebDav for raw data. Because mail stays null, Send's mail
        /// != null check keeps raw data off the upload-session path.
        /// </summary>
        public static HttpMailSender CreateFromEml(SmtpClient smtpClient, SmtpServer smtpServer, byte[] data)
        {
            HttpMailSender sender = new HttpMailSender();
            if (smtpServer.Protocol == ServerProtocol.SMTP || smtpServer.Protocol == ServerProtocol.ExchangeWebDav)
            {
                throw new ArgumentException(pceythk.zvovwjul(13451));
            }
            sender.client = smtpClient;
            sender.server = smtpServer;
            sender.emlData = data;
            return sender;
        }

        /// <summary>
        /// Drafts exist only for MsGraphApi; any other protocol throws. With
        /// UseSessionFileInGraphApi and large attachments, the session path runs with saveOnly
        /// true, which uploads everything but skips the final send. Otherwise one request creates
        /// the draft.
        /// </summary>
        public void SaveDraft()
        {
            if (server.Protocol != ServerProtocol.MsGraphApi)
            {
                throw new Exception(pceythk.zvovwjul(13554));
            }

            if (server.Protocol == ServerProtocol.MsGraphApi)
            {
                if (client.UseSessionFileInGraphApi &&
                    HasLargeAttachment())
                {
                    uploadStarted = false;
                    SendWithUploadSession(true);
                    return;
                }
            }

            CreateGraphDraft();
        }

        /// <summary>
        /// Sends the whole encoded mail as base64 text in one create request. The returned message
        /// id is not used, and the closing zyoherww call reports totalSize of totalSize to mark
        /// completion.
        /// </summary>
        private void CreateGraphDraft()
        {
            byte[] emailContent = null;

            try
            {
                InitSecurityProtocol();
                // The body is the base64 text of the full MIME content, so every 3 source bytes
                // become 4 body bytes.
                emailContent = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(mail.EncodedContent));
                totalSize += emailContent.Length;
                sentSize = 0;
                CreateGraphMessage(emailContent);
                client.zyoherww(totalSize, totalSize);
            }
            catch (SmtpTerminatedException)
            {
                // Aborting the in-flight request releases its connection before the termination is
                // rethrown.
                if (request != null)
                {
                    request.Abort();
                }

                throw;
            }
            catch (WebException e)
            {
                #region Exception Handling

                // For a protocol error that has a response body, HandleWebException throws an
                // SmtpServerException itself. Otherwise it returns, and the original WebException
                // is rethrown here.
                HandleWebException(ref e);
                throw;

                #endregion
            }

        }


        public void Send()
        {
            // Logs the server description before any request, so it appears even when dispatch
            // fails.
            client.zmmwjptl.zneyokli(server.ToConversationString());

            if (server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                SendByWebDav();
                return;
            }

            if (server.Protocol == ServerProtocol.MsGraphApi)
            {
                // The session path needs a composed mail, the UseSessionFileInGraphApi flag and a
                // large total. Raw data and small mail go through the single-request path below.
                if (mail != null && client.UseSessionFileInGraphApi &&
                    HasLargeAttachment())
                {
                    uploadStarted = false;
                    SendWithUploadSession(false);
                    return;
                }
            }

            try
            {
                // Order matters here. The TLS setting must be in place before the request is
                // created; CreateRequest picks the URL by protocol; WriteMailContent sets the
                // method and content type and writes the body; and only then is the response read
                // and checked.
                InitSecurityProtocol();
                CreateRequest();
                WriteMailContent();
                ProcessResponse(GetResponse());
            }
            catch (SmtpTerminatedException)
            {
                if (request != null)
                {
                    request.Abort();
                }

                throw;
            }
            catch (WebException e)
            {
                #region Exception Handling

                HandleWebException(ref e);
                throw;

                #endregion
            }
        }

        /// <summary>
        /// Writes the message to a URL built from the mailbox href and a fresh GUID, so each
        /// message gets its own resource. If no href is found, the WebDav URL is used instead. A
        /// second request on that same URL then uses another method and a header whose value is
        /// built from the WebDav URL.
        /// </summary>
        private void SendByWebDav()
        {
            try
            {
                InitSecurityProtocol();

                string str = GetMailboxHref();
                if (string.IsNullOrEmpty(str))
                {
                    string address = GetWebDavUrl();
                    str = string.Format(pceythk.zvovwjul(14264), address, System.Guid.NewGuid().ToString());
                }
                else
                {
                    str = string.Format(pceythk.zvovwjul(14224), str, Guid.NewGuid().ToString());
                }

                CreateRequest(str);
                // Cookies must be applied after CreateRequest, because it replaces request.
                // Without them, the session obtained by LogonOwa would not be sent.
                ApplyCookies();
                WriteMailContent();
                ProcessResponse(GetResponse());

                string text = string.Format(pceythk.zvovwjul(14272), GetWebDavUrl());
                // An HttpWebRequest can be sent only once, so the second step needs a new request,
                // and cookies must be applied to it again.
                CreateRequest(str);
                ApplyCookies();
                request.Method = pceythk.zvovwjul(14321);
                request.Headers.Add(pceythk.zvovwjul(14324), text);
                ProcessResponse(GetResponse());
            }
            catch (SmtpTerminatedException)
            {
                if (request != null)
                {
                    request.Abort();
                }

                throw;
            }
            catch (WebException e)
            {
                #region Exception Handling

                HandleWebException(ref e);
                throw;

                #endregion
            }
        }

        /// <summary>
        /// Sends body as-is without progress reporting and returns the response text. The caller
        /// must already have set the method and content type on request.
        /// </summary>
        private string SendRequestBody(byte[] body)
        {
            #region Apply Additional Headers, User/Password

            // ContentLength has to be set before the request stream is obtained.
            request.ContentLength = (long)body.Length;

            #endregion

            #region Timeout Processing

            reportProgress = false;
            IAsyncResult iAsyncResult = request.BeginGetRequestStream(null, null);

            WaitForCompletion(iAsyncResult);
            using (System.IO.Stream requestStream = request.EndGetRequestStream(iAsyncResult))
            {
                WriteData(body, requestStream);
            }

            #endregion

            return GetResponse();
        }

        /// <summary>
        /// On a protocol error with status 440, logs on and retries the query once; a failure in
        /// the logon or the retry propagates. Any other WebException yields an empty string, which
        /// makes SendByWebDav fall back to the WebDav URL.
        /// </summary>
        private string GetMailboxHref()
        {
            string result;
            try
            {
                result = QueryMailboxHref();
            }
            catch (WebException ex)
            {
                // The cast holds because a ProtocolError from an HTTP request carries an
                // HttpWebResponse.
                if (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == (HttpStatusCode)440)
                {
                    LogonOwa();
                    result = QueryMailboxHref();
                    return result;
                }
                return string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Posts the URL-encoded user and password, together with the WebDav URL, to an address
        /// made from a prefix of the WebDav URL plus a fixed path. The response must carry at least
        /// two cookies, and those cookies are kept for ApplyCookies.
        /// </summary>
        private void LogonOwa()
        {
            string text = GetWebDavUrl();

            // The search for the cut point starts at index 8, so a match within the first eight
            // characters is ignored.
            string requestUriString = text.Substring(0, text.IndexOf(pceythk.zvovwjul(14036), 8)) + pceythk.zvovwjul(6665);

            CreateRequest(requestUriString);

            request.Method = pceythk.zvovwjul(7588);

            request.ContentType = pceythk.zvovwjul(6679);

            // Response cookies are collected into httpWebResponse.Cookies only when the request
            // has a CookieContainer.
            request.CookieContainer = new System.Net.CookieContainer();

            // UrlEncode escapes reserved characters in the user name and password so they cannot
            // break the field structure of the body.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(string.Format(pceythk.zvovwjul(6729), text, WebUtility.UrlEncode(server.User), WebUtility.UrlEncode(server.Password)));

            request.ContentLength = (long)bytes.Length;

            IAsyncResult asyncResult = request.BeginGetRequestStream(null, null);

            WaitForCompletion(asyncResult);

            reportProgress = false;

            using (System.IO.Stream requestStream = request.EndGetRequestStream(asyncResult))
            {
                WriteData(bytes, requestStream);
            }

            asyncResult = request.BeginGetResponse(null, null);
            WaitForCompletion(asyncResult);

            using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.EndGetResponse(asyncResult))
            {
                // Fewer than two cookies is treated as a failed logon.
                if (httpWebResponse.Cookies.Count < 2)
                {
                    throw new Exception(pceythk.zvovwjul(7611));
                }
                owaCookies = httpWebResponse.Cookies;
            }
        }

        /// <summary>
        /// Builds a fresh container on each call, because each request is new. Before any logon it
        /// does nothing.
        /// </summary>
        private void ApplyCookies()
        {
            if (owaCookies != null)
            {
                request.CookieContainer = new CookieContainer();
                foreach (object obj in owaCookies)
                {
                    Cookie cookie = (Cookie)obj;
                    request.CookieContainer.Add(cookie);
                }
            }
        }

        /// <summary>
        /// Sends a body wrapping the WebDav URL, with a Range header of 1 to 1 in a fixed unit, to
        /// the WebDav URL. The returned XML is then parsed for the href.
        /// </summary>
        private string QueryMailboxHref()
        {
            string strUri = GetWebDavUrl();
            string requestContent = pceythk.zvovwjul(7518) + strUri + pceythk.zvovwjul(7173);
            CreateRequest(strUri);
            ApplyCookies();
            request.Method = pceythk.zvovwjul(7529);
            request.ContentType = pceythk.zvovwjul(7458);
            request.AddRange(pceythk.zvovwjul(8089), 1, 1);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(requestContent);
            string text = SendRequestBody(bytes);

            return ParseHref(text);
        }

        /// <summary>
        /// Registers three namespace prefixes and selects one node. Returns its text, or an empty
        /// string when the node is absent; malformed XML throws an XmlException, which
        /// GetMailboxHref does not catch.
        /// </summary>
        private string ParseHref(string xml)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xml);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace(pceythk.zvovwjul(8082), pceythk.zvovwjul(8084));
            nsmgr.AddNamespace(pceythk.zvovwjul(8171), pceythk.zvovwjul(8173));
            nsmgr.AddNamespace(pceythk.zvovwjul(7992), pceythk.zvovwjul(7994));
            XmlNode draftsNode = xmlDocument.DocumentElement.SelectSingleNode(pceythk.zvovwjul(7936), nsmgr);
            return draftsNode == null ? string.Empty : draftsNode.InnerText;
        }

        /// <summary>
        /// Always logs the message. For protocol errors it reads the body as UTF-8, logs it when
        /// non-empty and throws an SmtpServerException built from the numeric status and the
        /// message plus body. Other statuses, or a null stream, return normally so the caller
        /// rethrows the original exception.
        /// </summary>
        private void HandleWebException(ref WebException exception)
        {
            client.zmmwjptl.zneyoklg(exception.Message);

            if (exception.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse httpWebResponse = (HttpWebResponse)exception.Response;

                using (Stream responseStream = httpWebResponse.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            string text = streamReader.ReadToEnd();
                            if (string.IsNullOrEmpty(text) == false)
                            {
                                client.zmmwjptl.zneyokli(text);
                            }

                            if (text == null)
                            {
                                text = "";
                            }

                            throw new SmtpServerException(string.Format(pceythk.zvovwjul(8058), (int)httpWebResponse.StatusCode), string.Format(pceythk.zvovwjul(8008), exception.Message, text));
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Only EWS responses are parsed for a result. For the other protocols, reaching here means
        /// EndGetResponse did not throw for an HTTP error status.
        /// </summary>
        private void ProcessResponse(string response)
        {
            client.zmmwjptl.zneyoklk(response);

            if (server.Protocol == ServerProtocol.ExchangeEWS)
            {
                CheckEwsResponse(response);
            }

            client.zmmwjptl.zneyoklf(pceythk.zvovwjul(7818));
        }

        /// <summary>
        /// Reads a response-class node, trims a fixed set of characters from it and compares it
        /// with an expected value. When the node is missing, the default equals the expected value,
        /// so a missing node counts as success. On a mismatch, the text of a second node, or a
        /// default, becomes the server response in the thrown exception.
        /// </summary>
        private void CheckEwsResponse(string response)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(response);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace(pceythk.zvovwjul(7873), pceythk.zvovwjul(7733));
            nsmgr.AddNamespace(pceythk.zvovwjul(7783), pceythk.zvovwjul(4513));
            nsmgr.AddNamespace(pceythk.zvovwjul(4587), pceythk.zvovwjul(4589));
            XmlNode documentElement = xmlDocument.DocumentElement;
            string text = pceythk.zvovwjul(4392);
            XmlNode xmlNode = documentElement.SelectSingleNode(pceythk.zvovwjul(4384), nsmgr);
            if (xmlNode != null)
            {
                text = xmlNode.InnerText.Trim(pceythk.zvovwjul(4426).ToCharArray());
            }

            // Only the leading characters are compared, as many as the expected value has, and
            // case is ignored.
            if (string.Compare(text, 0, pceythk.zvovwjul(4392), 0, pceythk.zvovwjul(4392).Length, true) != 0)
            {
                xmlNode = documentElement.SelectSingleNode(pceythk.zvovwjul(4417), nsmgr);
                string serverResponse = pceythk.zvovwjul(4328);
                if (xmlNode != null)
                {
                    serverResponse = xmlNode.InnerText;
                }

                throw new SmtpServerException(text, serverResponse);
            }
        }

        private void InitSecurityProtocol()
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this also affects every
            // other HttpWebRequest in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// An empty url selects the protocol's default URL through GetRequestUrl. Client.Timeout is
        /// in seconds and is scaled to milliseconds, so 30 becomes 30000. Cookies are not applied
        /// here; callers add them afterwards.
        /// </summary>
        private void CreateRequest(string url = "")
        {
            string requestUriString = (string.IsNullOrEmpty(url) ? GetRequestUrl() : url);
            client.zmmwjptl.zneyoklf(string.Format(pceythk.zvovwjul(4327), requestUriString));
            request = (WebRequest.Create(requestUriString) as HttpWebRequest);
            request.Timeout = client.Timeout * 1000;
            request.ReadWriteTimeout = client.Timeout * 1000;
            ApplyProxy();
            ApplyCredentials();
        }

        /// <summary>
        /// Settings come from the server's SocksProxy fields. Any other proxy protocol leaves
        /// request.Proxy at its default.
        /// </summary>
        private void ApplyProxy()
        {
            // A proxy is set only when ProxyProtocol is Http and a server name is given.
            // Credentials are attached only when both the user and the password are non-empty.
            if (server.ProxyProtocol == SocksProxyProtocol.Http && server.SocksProxyServer.Length > 0)
            {
                WebProxy webProxy = new WebProxy(server.SocksProxyServer, server.SocksProxyPort);
                if (server.SocksProxyUser.Length > 0 && server.SocksProxyPassword.Length > 0)
                {
                    webProxy.UseDefaultCredentials = false;
                    webProxy.Credentials = new System.Net.NetworkCredential(server.SocksProxyUser, server.SocksProxyPassword);
                }
                request.Proxy = webProxy;
            }
        }

        /// <summary>
        /// AuthAuto turns into XOAUTH2 for the Graph and Gmail protocols. For XOAUTH2, the password
        /// is sent as a token in a header. Otherwise the user is split at the first separator, with
        /// the text before it as domain and the text after it as user name. For EWS, a non-empty
        /// anchor mailbox adds one more header.
        /// </summary>
        private void ApplyCredentials()
        {

            SmtpAuthType authType = server.AuthType;
            if (authType == SmtpAuthType.AuthAuto)
            {
                if (server.Protocol == ServerProtocol.MsGraphApi ||
                    server.Protocol == ServerProtocol.GmailApi)
                {
                    authType = SmtpAuthType.XOAUTH2;
                }
            }

            if (authType == SmtpAuthType.XOAUTH2)
            {
                request.Headers.Add(pceythk.zvovwjul(4111), string.Format(pceythk.zvovwjul(4212), server.Password));
                // PreAuthenticate lets the header go with the first request instead of waiting for
                // a challenge.
                request.PreAuthenticate = true;
            }
            else
            {
                string domain = "";
                string user = server.User;
                int num = user.IndexOf(pceythk.zvovwjul(4164));
                if (num != -1)
                {
                    domain = user.Substring(0, num);
                    user = user.Substring(num + 1);
                }

                if (domain.Length == 0)
                {
                    request.Credentials = new System.Net.NetworkCredential(user, server.Password);
                }
                else
                {
                    request.Credentials = new System.Net.NetworkCredential(user, server.Password, domain);
                }
            }

            if (server.Protocol == ServerProtocol.ExchangeEWS)
            {
                string text = GetAnchorMailbox();
                if (text.Length > 0)
                {
                    request.Headers.Add(pceythk.zvovwjul(4166), text);
                }
            }
        }

        /// <summary>
        /// Resets totalSize and fills it with the attachments' EncodedLength, while summing
        /// zykpgqmu separately for the decision. Three attachments of 1000000 each sum to 3000000,
        /// which is above 2097152, so this returns true even though each attachment is small and
        /// will later go through UploadAttachment.
        /// </summary>
        private bool HasLargeAttachment()
        {
            totalSize = 0;
            MimePartCollection mimeParts = mail.MimeParts;
            int num = 0;
            for (int i = 0; i < mimeParts.Count; i++)
            {
                object obj = mimeParts[i];
                if (obj is Attachment)
                {
                    Attachment attachment = obj as Attachment;
                    num += (obj as Attachment).zykpgqmu;
                    totalSize += attachment.EncodedLength;
                }
            }
            return num > GRAPHAPI_MAX_SMALL_FILE_SIZE;
        }

        /// <summary>
        /// TotalSize already holds the attachments' encoded length from HasLargeAttachment; the
        /// base64 body and 1024 extra bytes are added to it. Creates the message without
        /// attachments, adds each attachment by size, then sends it unless saveOnly is set. Every
        /// request shares sentSize, so progress is reported over the whole session.
        /// </summary>
        private void SendWithUploadSession(bool saveOnly)
        {
            try
            {
                InitSecurityProtocol();
                byte[] bytes;
                bytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(mail.GetContentWithoutAttachment()));
                totalSize += bytes.Length;
                totalSize += 1024; // additional size for text context and mime header
                sentSize = 0;

                // The returned id addresses this message in every later attachment and send URL.
                string messageId = CreateGraphMessage(bytes);
                MimePartCollection mimeParts = mail.MimeParts;
                for (int i = 0; i < mimeParts.Count; i++)
                {
                    object obj = mimeParts[i];
                    if (obj is Attachment)
                    {
                        Attachment attachment = obj as Attachment;
                        if (attachment.zykpgqmu > GRAPHAPI_MAX_SMALL_FILE_SIZE)
                        {
                            UploadLargeAttachment(attachment, messageId);
                        }
                        else
                        {
                            UploadAttachment(obj as Attachment, messageId);
                        }
                    }
                }
                if (!saveOnly)
                {
                    SendGraphMessage(messageId);
                }
                client.zyoherww(totalSize, totalSize);
            }
            catch (SmtpTerminatedException)
            {
                if (request != null)
                {
                    request.Abort();
                }
                throw;
            }
            catch (WebException ex)
            {
                this.HandleWebException(ref ex);
                throw;
            }
        }

        /// <summary>
        /// First posts the name, optional content id and byte length, and reads the upload URL from
        /// the JSON response. Then it sends the raw bytes in blocks of at most 1048576, each on its
        /// own request. Those block requests get the proxy but not ApplyCredentials.
        /// </summary>
        private void UploadLargeAttachment(Attachment attachment, string messageId)
        {
            string text = string.Format(pceythk.zvovwjul(5054), GetGraphUserPath(), messageId);
            CreateRequest(text);
            string contentID = attachment.ContentID;
            byte[] unencodeContent = attachment.UnencodeContent;
            string arg;
            if (string.IsNullOrEmpty(contentID))
            {
                arg = string.Format(pceythk.zvovwjul(5081), attachment.Name, unencodeContent.Length);
            }
            else
            {
                arg = string.Format(pceythk.zvovwjul(4967), attachment.Name, contentID, unencodeContent.Length);
            }
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(arg);
            this.WriteRequest(pceythk.zvovwjul(4838), pceythk.zvovwjul(4861), bytes);
            string uploadUrl = SimpleJsonParser.GetJsonString(GetResponse(), pceythk.zvovwjul(4676));
            int i = 0;
            int num = unencodeContent.Length;
            while (num > 0)
            {
                int num2 = num;
                if (num2 > GRAPHAPI_MAX_BLOCK_SIZE)
                {
                    num2 = GRAPHAPI_MAX_BLOCK_SIZE;
                }

                byte[] array = new byte[num2];
                Buffer.BlockCopy(unencodeContent, i, array, 0, num2);
                client.zmmwjptl.zneyoklf(string.Format(pceythk.zvovwjul(5626), uploadUrl));
                request = (WebRequest.Create(uploadUrl) as HttpWebRequest);
                request.Timeout = client.Timeout * 1000;
                request.ReadWriteTimeout = client.Timeout * 1000;
                ApplyProxy();
                // The header carries the first offset, the last offset inclusive and the total.
                // The second block of a 2500000-byte attachment sends 1048576, 2097151 and
                // 2500000.
                request.Headers.Set(pceythk.zvovwjul(5583), string.Format(pceythk.zvovwjul(5597), i, i + num2 - 1, unencodeContent.Length));
                this.WriteRequest(pceythk.zvovwjul(5423), pceythk.zvovwjul(5411), array);
                // The response body is ignored; a failing status still surfaces as a WebException
                // from EndGetResponse.
                GetResponse();
                num -= num2;
                i += num2;
            }
        }

        /// <summary>
        /// Embeds the whole attachment as base64 in a single request body, with or without a
        /// content id.
        /// </summary>
        private void UploadAttachment(Attachment attachment, string messageId)
        {
            string text = string.Format(pceythk.zvovwjul(5279), GetGraphUserPath(), messageId);
            CreateRequest(text);
            string contentBytes = Convert.ToBase64String(attachment.UnencodeContent);
            string contentID = attachment.ContentID;
            string arg;
            if (string.IsNullOrEmpty(contentID))
            {
                arg = string.Format(pceythk.zvovwjul(5370), attachment.Name, contentBytes);
            }
            else
            {
                arg = string.Format(pceythk.zvovwjul(5143), attachment.Name, contentID, contentBytes);
            }
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(arg);
            this.WriteRequest(pceythk.zvovwjul(6093), pceythk.zvovwjul(6080), bytes);
            GetResponse();
        }

        /// <summary>
        /// Posts content to a URL built from the Graph user path and returns the id field of the
        /// JSON reply.
        /// </summary>
        private string CreateGraphMessage(byte[] content)
        {
            string url = string.Format(pceythk.zvovwjul(5989), GetGraphUserPath());
            CreateRequest(url);
            this.WriteRequest(pceythk.zvovwjul(28122), pceythk.zvovwjul(28113), content);
            string jsonValue = GetResponse();
            return SimpleJsonParser.GetJsonString(jsonValue, pceythk.zvovwjul(27939));
        }

        private void SendGraphMessage(string messageId)
        {
            string url = string.Format(pceythk.zvovwjul(28008), GetGraphUserPath(), messageId);
            CreateRequest(url);
            request.Method = pceythk.zvovwjul(27990);
            // With ContentLength 0 and no request stream opened, the request is sent with an empty
            // body.
            request.ContentLength = 0L;
            GetResponse();
        }

        /// <summary>
        /// Sets the method, length and type, turns progress on, and waits for the stream. Only the
        /// first call in a session fires zyoherwn and zyoherws. WriteChunks keeps adding to
        /// sentSize across calls.
        /// </summary>
        private void WriteRequest(string method, string contentType, byte[] data)
        {
            request.Method = method;
            request.ContentLength = (long)data.Length;
            request.ContentType = contentType;
            client.zmmwjptl.zneyoklf(string.Format(pceythk.zvovwjul(27821), data.Length));
            reportProgress = true;

            IAsyncResult iAsyncResult = request.BeginGetRequestStream(null, null);
            WaitForCompletion(iAsyncResult);
            if (!uploadStarted)
            {
                client.zyoherwn();
                client.zyoherws();
                uploadStarted = true;
            }

            using (System.IO.Stream requestStream = request.EndGetRequestStream(iAsyncResult))
            {
                WriteChunks(data, requestStream);
            }
        }

        /// <summary>
        /// Chooses the method and content type by protocol, with the final branch setting only the
        /// content type. The body comes from BuildContent, and zyoherwn and zyoherws fire once the
        /// stream is available.
        /// </summary>
        private void WriteMailContent()
        {
            if (server.Protocol == ServerProtocol.ExchangeEWS)
            {
                request.Method = pceythk.zvovwjul(27859);
                request.ContentType = pceythk.zvovwjul(27649);
            }
            else if (server.Protocol == ServerProtocol.MsGraphApi)
            {
                request.Method = pceythk.zvovwjul(27859);
                request.ContentType = pceythk.zvovwjul(27672);
            }
            else if (server.Protocol == ServerProtocol.GmailApi)
            {
                request.Method = pceythk.zvovwjul(27859);
                request.ContentType = pceythk.zvovwjul(27669);
            }
            else if (server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                request.Method = pceythk.zvovwjul(27746);
                request.ContentType = pceythk.zvovwjul(27669);
            }
            else
            {
                request.ContentType = pceythk.zvovwjul(27750);
            }

            byte[] array = BuildContent();
            request.ContentLength = (long)array.Length;
            reportProgress = true;
            client.zmmwjptl.zneyoklf(string.Format(pceythk.zvovwjul(27736), array.Length));
            IAsyncResult iAsyncResult = request.BeginGetRequestStream(null, null);
            WaitForCompletion(iAsyncResult);
            client.zyoherwn();
            client.zyoherws();
            using (System.IO.Stream requestStream = request.EndGetRequestStream(iAsyncResult))
            {
                WriteData(array, requestStream);
            }
        }

        /// <summary>
        /// Writes fragments of at most 8191 bytes, adding each fragment to sentSize before writing
        /// it. When reportProgress is set, it reports sentSize against totalSize after each
        /// fragment.
        /// </summary>
        private void WriteChunks(byte[] data, System.IO.Stream stream)
        {
            int num = data.Length;
            int num2 = 0;
            while (num > 0)
            {
                int num3;
                #region calculate each Chunk size

                if (num > HttpMailSender.GRAPHAPI_MAX_FRAGMENT_SIZE)
                {
                    num3 = HttpMailSender.GRAPHAPI_MAX_FRAGMENT_SIZE;
                }
                else
                {
                    num3 = num;
                }

                #endregion
                sentSize += num3;
                IAsyncResult iAsyncResult = stream.BeginWrite(data, num2, num3, null, null);
                WaitForCompletion(iAsyncResult);
                stream.EndWrite(iAsyncResult);
                if (reportProgress)
                {
                    client.zyoherww(sentSize, totalSize);
                }

                num2 += num3;
                num -= num3;
            }
        }

        /// <summary>
        /// Uses the same fragmenting as WriteChunks, but counts progress from zero for this body
        /// alone. A 20000-byte body reports 8191, 16382 and 20000 out of 20000.
        /// </summary>
        private void WriteData(byte[] data, System.IO.Stream stream)
        {
            int num = data.Length;
            int written = 0;

            int num3 = 0;
            while (num > 0)
            {
                int num2;
                if (num > HttpMailSender.GRAPHAPI_MAX_FRAGMENT_SIZE)
                {
                    num2 = HttpMailSender.GRAPHAPI_MAX_FRAGMENT_SIZE;
                }
                else
                {
                    num2 = num;
                }
                IAsyncResult iAsyncResult = stream.BeginWrite(data, num3, num2, null, null);
                WaitForCompletion(iAsyncResult);
                stream.EndWrite(iAsyncResult);
                written += num2;
                if (reportProgress)
                {
                    client.zyoherww(written, data.Length);
                }
                num3 += num2;
                num -= num2;
            }
        }

        /// <summary>
        /// EndGetResponse throws a WebException for an error status, which the send methods pass
        /// through HandleWebException.
        /// </summary>
        private string GetResponse()
        {
            IAsyncResult asyncResult = request.BeginGetResponse(null, null);
            WaitForCompletion(asyncResult);
            string result;
            using (WebResponse webResponse = request.EndGetResponse(asyncResult))
            {
                using (System.IO.Stream responseStream = webResponse.GetResponseStream())
                {
                    result = ReadResponse(responseStream);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads at most 1024 bytes per call until a read returns 0. The shared Decoder keeps state
        /// between reads, so a multi-byte character split across two reads is still decoded
        /// correctly. The char buffer is sized by GetMaxCharCount(1024).
        /// </summary>
        private string ReadResponse(System.IO.Stream stream)
        {
            StringBuilder builder = new StringBuilder();
            int num = 0;
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];
            do
            {
                byte[] buffer = new byte[1025];
                IAsyncResult asyncResult = stream.BeginRead(buffer, 0, 1024, null, null);
                WaitForCompletion(asyncResult);
                num = stream.EndRead(asyncResult);
                builder.Append(chars, 0, decoder.GetChars(buffer, 0, num, chars, 0));
            }
            while (num > 0);
            string result = builder.ToString();
            return result;
        }

        /// <summary>
        /// For EWS, passes either the mail or the raw data, with the anchor mailbox and the
        /// SaveCopy flag, to zpceytgn and returns its text as UTF-8. For Graph, returns base64 text
        /// of the content. For the other protocols, returns the raw bytes.
        /// </summary>
        private byte[] BuildContent()
        {
            ServerProtocol protocol = server.Protocol;
            bool saveCopy = client.SaveCopy;
            if (protocol == ServerProtocol.ExchangeEWS)
            {
                string anchorMailbox = this.GetAnchorMailbox();
                return System.Text.Encoding.UTF8.GetBytes((emlData == null) ? zpceytgn.zlxujifq(mail, anchorMailbox, saveCopy) : zpceytgn.zlxujifr(emlData, anchorMailbox, saveCopy));
            }
            if (protocol == ServerProtocol.MsGraphApi)
            {
                return System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String((emlData == null) ? mail.EncodedContent : emlData));
            }
            if (emlData != null)
            {
                return emlData;
            }
            return mail.EncodedContent;
        }

        /// <summary>
        /// Prefers EWSImpersonatedUser. Without it and with XOAUTH2, two values are read from the
        /// password's decoded payload. Only when both are empty after trimming does server.User
        /// become the anchor; in every other case the result is empty and no anchor header is
        /// added.
        /// </summary>
        private string GetAnchorMailbox()
        {
            string text = server.EWSImpersonatedUser;
            if (text.Length == 0)
            {
                if (server.AuthType == SmtpAuthType.XOAUTH2)
                {
                    string text2 = EASendMail.SimpleJsonParser.DecodeJwtPlayload(server.Password);
                    string jsonValue = EASendMail.SimpleJsonParser.GetJsonValue(text2, pceythk.zvovwjul(28423));
                    string jsonValue2 = EASendMail.SimpleJsonParser.GetJsonValue(text2, pceythk.zvovwjul(28320));
                    jsonValue = jsonValue.Trim(pceythk.zvovwjul(28333).ToCharArray());
                    jsonValue2 = jsonValue2.Trim(pceythk.zvovwjul(28333).ToCharArray());
                    if (jsonValue.Length == 0 &&
                        jsonValue2.Length == 0)
                    {
                        text = server.User;
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Polls every 100 ms and calls client.zyoherwr between polls. Each call has its own
        /// deadline of client.Timeout seconds from entry, so with a Timeout of 30 it throws after
        /// about 300 failed polls. A whole multi-step send can therefore take longer than Timeout.
        /// </summary>
        private void WaitForCompletion(IAsyncResult asyncResult)
        {
            DateTime t = DateTime.Now;
            while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
            {
                if (t.AddSeconds((double)client.Timeout) < DateTime.Now)
                {
                    // A Timeout status makes HandleWebException only log, so the send methods
                    // rethrow this exception unchanged.
                    throw new WebException(pceythk.zvovwjul(28174), WebExceptionStatus.Timeout);
                }
                client.zyoherwr();
            }
        }

        /// <summary>
        /// Only the four HTTP protocols have a URL; any other protocol throws an ArgumentException.
        /// </summary>
        private string GetRequestUrl()
        {
            switch (server.Protocol)
            {
                case ServerProtocol.ExchangeEWS:
                    return GetEwsUrl();
                case ServerProtocol.ExchangeWebDav:
                    return this.GetWebDavUrl();
                case ServerProtocol.GmailApi:
                    return GetGmailUrl();
                case ServerProtocol.MsGraphApi:
                    return GetGraphUrl();
            }
            throw new ArgumentException(pceythk.zvovwjul(24963));
        }

        /// <summary>
        /// Appends a suffix when a marker is missing from server.Server. When the text does not
        /// start with the expected prefix (compared case-sensitively), it prepends one of two
        /// prefixes, chosen by whether ConnectType is ConnectNormal.
        /// </summary>
        private string GetEwsUrl()
        {
            string text = server.Server;
            if (text.IndexOf(pceythk.zvovwjul(25086)) == -1)
            {
                text += pceythk.zvovwjul(25342);
            }
            if (string.Compare(text, 0, pceythk.zvovwjul(25283), 0, pceythk.zvovwjul(25283).Length) != 0)
            {
                text = ((server.ConnectType != SmtpConnectType.ConnectNormal) ? (pceythk.zvovwjul(25310) + text) : (pceythk.zvovwjul(25286) + text));
            }
            return text;
        }

        /// <summary>
        /// Builds the base the same way as GetEwsUrl, then appends the mailbox name. That name is
        /// Alias when non-empty, otherwise User, with everything up to and including its first
        /// separator removed.
        /// </summary>
        private string GetWebDavUrl()
        {
            string text = server.Server;
            if (text.IndexOf(pceythk.zvovwjul(25129)) == -1)
            {
                text += pceythk.zvovwjul(25131);
            }
            if (string.Compare(text, 0, pceythk.zvovwjul(25124), 0, pceythk.zvovwjul(25124).Length) != 0)
            {
                text = ((server.ConnectType != SmtpConnectType.ConnectNormal) ? (pceythk.zvovwjul(25139) + text) : (pceythk.zvovwjul(25147) + text));
            }
            string str = (server.Alias.Length > 0) ? server.Alias : server.User;

            int num = str.IndexOf(pceythk.zvovwjul(25098));
            if (num != -1)
            {
                str = str.Substring(num + 1);
            }
            string text2 = text + str;
            return text2;
        }

        /// <summary>
        /// Uses Alias when non-empty, otherwise User. An empty server yields a fixed template, and
        /// a server equal to one fixed value (ignoring case) yields another. Otherwise it appends
        /// the user segment when a marker is missing, ensures a prefix, and removes a trailing
        /// suffix.
        /// </summary>
        private string GetGraphUserPath()
        {
            string text = server.Server;
            if (text.Length == 0)
            {
                return string.Format(pceythk.zvovwjul(26080), (string.IsNullOrEmpty(server.Alias)) ? server.User : server.Alias);
            }
            if (string.Compare(text, pceythk.zvovwjul(25911), true) == 0)
            {
                return string.Format(pceythk.zvovwjul(25941), text, (string.IsNullOrEmpty(server.Alias)) ? server.User : server.Alias);
            }
            if (text.IndexOf(pceythk.zvovwjul(25772)) == -1)
            {
                text += string.Format(pceythk.zvovwjul(25774), (string.IsNullOrEmpty(server.Alias)) ? server.User : server.Alias);
            }
            if (string.Compare(text, 0, pceythk.zvovwjul(25777), 0, pceythk.zvovwjul(25777).Length) != 0)
            {
                text = pceythk.zvovwjul(25780) + text;
            }
            // The suffix is removed only when the text is longer than it and ends with it,
            // ignoring case.
            if (text.Length > pceythk.zvovwjul(25743).Length && string.Compare(text, text.Length - pceythk.zvovwjul(25743).Length, pceythk.zvovwjul(25743), 0, pceythk.zvovwjul(25743).Length, true) == 0)
            {
                text = text.Substring(0, text.Length - pceythk.zvovwjul(25753).Length);
            }
            return text;
        }

        private string GetGraphUrl()
        {
            // Send's target for the Graph protocol, built by formatting the user path into a
            // further template.
            return string.Format(pceythk.zvovwjul(25635), GetGraphUserPath());
        }

        private string GetGmailUrl()
        {
            // An empty server gives a fixed URL. Otherwise a suffix is appended when a marker is
            // missing, and a prefix is added when absent.
            string text = server.Server;
            if (text.Length == 0)
            {
                return pceythk.zvovwjul(26584);
            }
            if (text.IndexOf(pceythk.zvovwjul(26477)) == -1)
            {
                text += pceythk.zvovwjul(26479);
            }
            if (string.Compare(text, 0, pceythk.zvovwjul(26454), 0, pceythk.zvovwjul(26454).Length) != 0)
            {
                text = pceythk.zvovwjul(26285) + text;
            }
            return text;
        }
    }
}
