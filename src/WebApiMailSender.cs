/*
 * Sends or saves a mail message through the HTTP-based ServerProtocol values (ExchangeEWS,
 * ExchangeWebDav, MsGraphApi, GmailApi) rather than SMTP. One of two factories fills client and
 * server, plus either mail or rawContent; Send or SaveMessage then picks a path by
 * server.Protocol. Each HTTP step creates a fresh request in the shared request field through
 * CreateRequest, writes a body through WriteContent, WriteRequest or PostData, and reads the reply
 * through ReadResponse, and every blocking wait goes through WaitFor, which polls against
 * client.Timeout. For MsGraphApi with UseSessionFileInGraphApi and large attachments, the message
 * is first created without attachments, each attachment is uploaded to it, and then it is sent
 * unless only saving. Each public path aborts the pending request on SmtpTerminatedException and
 * passes a WebException through HandleWebException before rethrowing.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using EASendMail;

internal class WebApiMailSender
{
    /// <summary>
    /// Largest slice written per BeginWrite in WriteData and WriteWithTotalProgress; for example,
    /// 20000 bytes go out as 8191, 8191 and 3618.
    /// </summary>
    private const int WriteBufferSize = 8191;
    /// <summary>
    /// if attachment great than 2M, we use an upload session to upload it
    /// </summary>
    private const int LargeAttachmentSize = 2 * 1024 * 1024;
    /// <summary>
    /// size of each part sent in an upload session
    /// </summary>
    private const int UploadChunkSize = 1024 * 1024;
    /// <summary>
    /// Denominator passed to client.zfannahn on the Graph upload paths. HasLargeAttachments resets
    /// it and sums each attachment's EncodedLength, and UploadMessage or SendWithUploadSession then
    /// add the size of the body they post.
    /// </summary>
    private int totalBytes;
    /// <summary>
    /// Running count across every WriteRequest call of one upload, so the figure spans the body and
    /// all attachment requests instead of restarting with each request.
    /// </summary>
    private int sentBytes;
    private SmtpClient client;
    private SmtpMail mail;
    private SmtpServer server;
    /// <summary>
    /// The request currently being built. CreateRequest replaces it, and headers, cookies, writes
    /// and ReadResponse all act on whichever one was created last, so create, configure, write,
    /// read must happen in that order.
    /// </summary>
    private HttpWebRequest request;
    /// <summary>
    /// Set only by CreateWithContent, which leaves mail null. When it is non-null, GetContent sends
    /// these bytes instead of the mail's encoded content.
    /// </summary>
    private byte[] rawContent;
    /// <summary>
    /// Gates the client.zfannahn calls inside the write loops. WriteContent and WriteRequest set it
    /// to true, while PostData and LoginWithForm clear it, so the folder query and login bodies do
    /// not reach zfannahn.
    /// </summary>
    private bool reportProgress;
    /// <summary>
    /// Cookies returned by LoginWithForm, replayed by ApplyCookies on later WebDav requests.
    /// </summary>
    private CookieCollection cookies;
    /// <summary>
    /// Makes WriteRequest call client.zfannahe and zfannahj only once, even though an upload
    /// session writes several requests. Callers reset it before starting SendWithUploadSession.
    /// </summary>
    private bool uploadStarted = false;

    /// <summary>
    /// Private, so instances come only from the two factories, which check the protocol first.
    /// </summary>
    private WebApiMailSender()
    {
    }

    /// <summary>
    /// Rejects ServerProtocol.SMTP, so every sender built here targets an HTTP protocol. rawContent
    /// stays null, so GetContent uses mail.
    /// </summary>
    public static WebApiMailSender Create(SmtpClient client, SmtpServer server, SmtpMail mail)
    {
        WebApiMailSender sender = new WebApiMailSender();
        if (server.Protocol == ServerProtocol.SMTP)
        {
            throw new ArgumentException(jlihyhg.zraituxv(8871));
        }

        sender.client = client;
        sender.server = server;
        sender.mail = mail;
        return sender;
    }

    /// <summary>
    /// Also rejects ExchangeWebDav, so raw content only goes through EWS, Graph or Gmail. mail
    /// stays null here, which makes Send skip the upload-session check.
    /// </summary>
    public static WebApiMailSender CreateWithContent(SmtpClient client, SmtpServer server, byte[] content)
    {
        WebApiMailSender sender = new WebApiMailSender();
        if (server.Protocol == ServerProtocol.SMTP || server.Protocol == ServerProtocol.ExchangeWebDav)
        {
            throw new ArgumentException(jlihyhg.zraituxv(9074));
        }

        sender.client = client;
        sender.server = server;
        sender.rawContent = content;
        return sender;
    }

    /// <summary>
    /// Accepts only MsGraphApi. With UseSessionFileInGraphApi and large attachments, it runs the
    /// upload session with saveOnly true, so attachments are uploaded but SendMessage is skipped.
    /// Otherwise the whole message goes out in one create request. mail must be non-null here,
    /// unlike in Send.
    /// </summary>
    public void SaveMessage()
    {
        if (server.Protocol != ServerProtocol.MsGraphApi)
        {
            throw new Exception(jlihyhg.zraituxv(9030));
        }
        else if (server.Protocol == ServerProtocol.MsGraphApi)
        {
            if (client.UseSessionFileInGraphApi)
            {
                if (HasLargeAttachments())
                {
                    // Reset so the first WriteRequest of this session calls the one-time client
                    // hooks.
                    uploadStarted = false;
                    SendWithUploadSession(true);
                    return;
                }
            }
        }

        UploadMessage();
    }

    /// <summary>
    /// Posts the Base64 form of mail.EncodedContent through CreateMessage. After the create request
    /// returns, totalBytes is passed to zfannahn as both arguments.
    /// </summary>
    private void UploadMessage()
    {
        try
        {
            EnableTls();
            // The body is Base64 text, not the raw MIME bytes; for example, 3000 MIME bytes become
            // 4000 ASCII bytes.
            byte[] array = Encoding.UTF8.GetBytes(Convert.ToBase64String(mail.EncodedContent));
            totalBytes += array.Length;
            sentBytes = 0;
            CreateMessage(array);
            client.zfannahn(totalBytes, totalBytes);
        }
        catch (SmtpTerminatedException)
        {
            // Aborts the in-flight request before rethrowing. request is null when the exception
            // came before any CreateRequest call.
            if (request != null)
            {
                request.Abort();
            }

            throw;
        }
        catch (WebException ex)
        {
            // For a protocol error with a response stream, HandleWebException throws
            // SmtpServerException itself, so this rethrow only runs for other statuses or when
            // there is no stream.
            HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Logs the server description, then routes by protocol. WebDav goes to SendByWebDav and Graph
    /// with large attachments goes to the upload session. Every other case is one request, with its
    /// URL from GetServiceUrl and its body from GetContent.
    /// </summary>
    public void Send()
    {
        client.znlutajj.zbhtvugy(server.ToConversationString());
        if (server.Protocol == ServerProtocol.ExchangeWebDav)
        {
            SendByWebDav();
            return;
        }

        if (server.Protocol == ServerProtocol.MsGraphApi)
        {
            if (client.UseSessionFileInGraphApi)
            {
                // The mail null check covers CreateWithContent senders, which always take the
                // single-request path.
                if (mail != null && HasLargeAttachments())
                {
                    uploadStarted = false;
                    SendWithUploadSession(false);
                    return;
                }
            }
        }

        try
        {
            EnableTls();
            // No url argument, so CreateRequest falls back to GetServiceUrl for the current
            // protocol.
            CreateRequest();
            WriteContent();
            // ReadResponse blocks until the reply arrives. HandleResponse logs it and, for EWS
            // only, may throw SmtpServerException.
            HandleResponse(ReadResponse());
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
            HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Uses two requests on one item URL. The first writes the message, placed under the folder
    /// found by QueryFolderUrl or under the mailbox URL when none is found. The second uses a
    /// different method and adds a header built from the mailbox URL. The new Guid keeps each item
    /// URL unique per send.
    /// </summary>
    private void SendByWebDav()
    {
        try
        {
            EnableTls();
            // This may perform a form login and fill cookies, which both later requests reuse
            // through ApplyCookies.
            string text2 = QueryFolderUrl();
            if (string.IsNullOrEmpty(text2))
            {
                string text3 = GetWebDavUrl();
                text2 = string.Format(jlihyhg.zraituxv(9198), text3, Guid.NewGuid().ToString());
            }
            else
            {
                text2 = string.Format(jlihyhg.zraituxv(9171), text2, Guid.NewGuid().ToString());
            }

            CreateRequest(text2);
            ApplyCookies();
            WriteContent();
            HandleResponse(ReadResponse());

            string value = string.Format(jlihyhg.zraituxv(9167), GetWebDavUrl());
            // A new HttpWebRequest is needed because one cannot be sent twice. This one carries no
            // body and goes straight to ReadResponse.
            CreateRequest(text2);
            ApplyCookies();
            request.Method = jlihyhg.zraituxv(9125);
            request.Headers.Add(jlihyhg.zraituxv(9129), value);
            HandleResponse(ReadResponse());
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
            HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Sends data on the current request without calls to zfannahn and returns the reply text. The
    /// caller must set the method and content type first.
    /// </summary>
    private string PostData(byte[] data)
    {
        request.ContentLength = data.Length;
        IAsyncResult asyncResult = request.BeginGetRequestStream(null, null);
        WaitFor(asyncResult);
        // Cleared after the wait but before any write, so WriteData skips zfannahn for this body.
        reportProgress = false;
        Stream requestStream = request.EndGetRequestStream(asyncResult);
        try
        {
            WriteData(data, requestStream);
        }
        finally
        {
            requestStream?.Dispose();
        }

        return ReadResponse();
    }

    /// <summary>
    /// Returns empty on any WebException except HTTP 440. On 440 it logs in with a form and retries
    /// once, and any failure in that retry propagates to the caller.
    /// </summary>
    private string QueryFolderUrl()
    {
        string result;
        try
        {
            result = QueryFolderProperty();
        }
        catch (WebException ex)
        {
            // 440 has no named HttpStatusCode member, hence the numeric cast.
            if (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == (HttpStatusCode)440)
            {
                LoginWithForm();
                return QueryFolderProperty();
            }

            return string.Empty;
        }

        return result;
    }

    /// <summary>
    /// Posts the URL-encoded user name and password, as a form body, to a URL derived from the
    /// WebDav URL. The reply must set at least two cookies or an exception is thrown, and those
    /// cookies are kept for ApplyCookies.
    /// </summary>
    private void LoginWithForm()
    {
        string text = GetWebDavUrl();
        // IndexOf starts at index 8, so a match inside the first eight characters is skipped. The
        // text from the match onward is replaced by a fixed suffix.
        string value = text.Substring(0, text.IndexOf(jlihyhg.zraituxv(11387), 8)) + jlihyhg.zraituxv(11385);
        CreateRequest(value);
        request.Method = jlihyhg.zraituxv(10951);
        request.ContentType = jlihyhg.zraituxv(10977);
        // A CookieContainer must be set for HttpWebResponse.Cookies to be filled from the reply.
        request.CookieContainer = new CookieContainer();
        byte[] bytes = Encoding.UTF8.GetBytes(string.Format(jlihyhg.zraituxv(11351), text, WebUtility.UrlEncode(server.User), WebUtility.UrlEncode(server.Password)));

        request.ContentLength = bytes.Length;
        IAsyncResult asyncResult = request.BeginGetRequestStream(null, null);
        WaitFor(asyncResult);
        reportProgress = false;
        Stream requestStream = request.EndGetRequestStream(asyncResult);
        try
        {
            WriteData(bytes, requestStream);
        }
        finally
        {
            requestStream?.Dispose();
        }

        asyncResult = request.BeginGetResponse(null, null);
        WaitFor(asyncResult);
        HttpWebResponse httpWebResponse = (HttpWebResponse)request.EndGetResponse(asyncResult);

        try
        {
            // Fewer than two cookies counts as a failed login.
            if (httpWebResponse.Cookies.Count < 2)
            {
                throw new Exception(jlihyhg.zraituxv(10936));
            }
            cookies = httpWebResponse.Cookies;
        }
        finally
        {
            httpWebResponse?.Dispose();
        }
    }

    /// <summary>
    /// Gives each request its own container holding the login cookies; without it, WebDav requests
    /// after LoginWithForm would carry no session. Does nothing before a login.
    /// </summary>
    private void ApplyCookies()
    {
        // reuse cookies in request
        if (cookies != null)
        {
            request.CookieContainer = new CookieContainer();

            // add cookies from the login step.
            foreach (Cookie item in cookies)
            {
                request.CookieContainer.Add(item);
            }

        }
    }

    /// <summary>
    /// Wraps the mailbox URL in a fixed XML body and sends it to that same URL. The request carries
    /// a Range header with a custom unit covering 1 to 1, and the reply goes to
    /// ParseFolderProperty.
    /// </summary>
    private string QueryFolderProperty()
    {
        string text = GetWebDavUrl();
        string body = jlihyhg.zraituxv(11225) + text + jlihyhg.zraituxv(7843);
        CreateRequest(text);
        ApplyCookies();
        request.Method = jlihyhg.zraituxv(11241);
        request.ContentType = jlihyhg.zraituxv(11234);
        request.AddRange(jlihyhg.zraituxv(11254), 1, 1);
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        string values = PostData(bytes);
        return ParseFolderProperty(values);
    }

    /// <summary>
    /// Registers three namespace prefixes and selects one node under the root. LoadXml throws
    /// XmlException on a non-XML reply, and QueryFolderUrl does not catch that.
    /// </summary>
    private string ParseFolderProperty(string xml)
    {
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.LoadXml(xml);
        XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
        xmlNamespaceManager.AddNamespace(jlihyhg.zraituxv(6756), jlihyhg.zraituxv(6719));
        xmlNamespaceManager.AddNamespace(jlihyhg.zraituxv(7119), jlihyhg.zraituxv(11));
        xmlNamespaceManager.AddNamespace(jlihyhg.zraituxv(3457), jlihyhg.zraituxv(3463));
        XmlNode xmlNode = xmlDocument.DocumentElement.SelectSingleNode(jlihyhg.zraituxv(3686), xmlNamespaceManager);
        // A missing node gives an empty string, so QueryFolderUrl's caller uses the mailbox URL.
        return xmlNode == null ? string.Empty : xmlNode.InnerText;
    }

    /// <summary>
    /// Always logs the exception message. For a protocol error with a response stream, it reads the
    /// body, logs it when not empty, and throws SmtpServerException. The first argument is the
    /// numeric status (for example 404); the second combines the exception message with the body.
    /// In every other case it returns and the caller rethrows.
    /// </summary>
    private void HandleWebException(ref WebException exception)
    {
        client.znlutajj.zbhtvugw(exception.Message);
        if (exception.Status == WebExceptionStatus.ProtocolError)
        {
            HttpWebResponse httpWebResponse = (HttpWebResponse)exception.Response;
            Stream responseStream = httpWebResponse.GetResponseStream();
            try
            {
                if (responseStream != null)
                {
                    using (StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8))
                    {
                        string text = streamReader.ReadToEnd();
                        if (!string.IsNullOrEmpty(text))
                        {
                            client.znlutajj.zbhtvugy(text);
                        }

                        if (text == null)
                        {
                            text = "";
                        }
                        string value = text;
                        throw new SmtpServerException(string.Format(jlihyhg.zraituxv(3640), (int)httpWebResponse.StatusCode), string.Format(jlihyhg.zraituxv(3626), exception.Message, value));
                    }
                }
            }
            finally
            {
                responseStream?.Dispose();
            }
        }
    }

    /// <summary>
    /// Logs the reply, then parses it only for EWS, and finally logs a fixed line. HTTP error
    /// statuses never reach here, because ReadResponse already throws WebException for them.
    /// </summary>
    private void HandleResponse(string response)
    {
        client.znlutajj.zbhtvuha(response);
        if (server.Protocol == ServerProtocol.ExchangeEWS)
        {
            CheckEwsResponse(response);
        }

        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(29870));
    }

    /// <summary>
    /// Reads one node's text, trimmed of fixed characters. A missing node takes the same value the
    /// comparison accepts, so it passes. Any other value throws SmtpServerException, with a second
    /// node's text, or a fixed default, as the detail.
    /// </summary>
    private void CheckEwsResponse(string response)
    {
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.LoadXml(response);
        XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
        xmlNamespaceManager.AddNamespace(jlihyhg.zraituxv(29985), jlihyhg.zraituxv(29991));
        xmlNamespaceManager.AddNamespace(jlihyhg.zraituxv(30205), jlihyhg.zraituxv(30195));
        xmlNamespaceManager.AddNamespace(jlihyhg.zraituxv(30137), jlihyhg.zraituxv(30129));
        XmlNode documentElement = xmlDocument.DocumentElement;
        XmlNode xmlNode = documentElement.SelectSingleNode(jlihyhg.zraituxv(30714), xmlNamespaceManager);
        string text;
        if (xmlNode != null)
        {
            text = xmlNode.InnerText.Trim(jlihyhg.zraituxv(30620).ToCharArray());
        }
        else
        {
            text = jlihyhg.zraituxv(30624);
        }

        // Case-insensitive and limited to the length of the accepted value, so a longer text that
        // starts with it also passes.
        if (string.Compare(text, 0, jlihyhg.zraituxv(30624), 0, jlihyhg.zraituxv(30624).Length, true) != 0)
        {
            xmlNode = documentElement.SelectSingleNode(jlihyhg.zraituxv(30615), xmlNamespaceManager);
            string text2 = jlihyhg.zraituxv(28734);
            if (xmlNode != null)
            {
                text2 = xmlNode.InnerText;
            }

            throw new SmtpServerException(text, text2);
        }
    }

    /// <summary>
    /// ServicePointManager.SecurityProtocol is process-wide, so this setting also applies to other
    /// connections in the process. Every public path calls it before building any request.
    /// </summary>
    private void EnableTls()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
    }


    /// <summary>
    /// An empty or null url means the protocol's service URL. client.Timeout is in seconds, so 30
    /// gives 30000 ms for both the request and read/write timeouts.
    /// </summary>
    private void CreateRequest(string url = "")
    {
        string text = (string.IsNullOrEmpty(url) ? GetServiceUrl() : url);
        client.znlutajj.zbhtvugv(string.Format(jlihyhg.zraituxv(28689), text));
        request = WebRequest.Create(text) as HttpWebRequest;
        SetCredentials();
        SetProxy();
        request.Timeout = client.Timeout * 1000;
        request.ReadWriteTimeout = client.Timeout * 1000;
    }

    private void SetProxy()
    {
        // Other proxy types are skipped here, and so is an empty proxy host. Only an HTTP proxy
        // is mapped to a WebProxy.
        if (server.ProxyProtocol != SocksProxyProtocol.Http || server.SocksProxyServer.Length == 0)
        {
            return;
        }

        WebProxy webProxy = new WebProxy(server.SocksProxyServer, server.SocksProxyPort);
        // Proxy credentials are set only when both the user and the password are non-empty;
        // otherwise the proxy is used without explicit credentials.
        if (server.SocksProxyUser.Length > 0)
        {
            if (server.SocksProxyPassword.Length > 0)
            {
                webProxy.UseDefaultCredentials = false;
                webProxy.Credentials = new NetworkCredential(server.SocksProxyUser, server.SocksProxyPassword);
            }
        }
        request.Proxy = webProxy;
    }

    /// <summary>
    /// AUTH_AUTO becomes XOAUTH2 for MsGraphApi and GmailApi. In that case server.Password is
    /// formatted into a request header and PreAuthenticate is set; every other type uses a
    /// NetworkCredential. EWS may add one more header from GetImpersonatedUser.
    /// </summary>
    private void SetCredentials()
    {
        SmtpAuthType smtpAuthType = server.AuthType;
        if (smtpAuthType == SmtpAuthType.AUTH_AUTO)
        {
            if (server.Protocol == ServerProtocol.MsGraphApi || server.Protocol == ServerProtocol.GmailApi)
            {
                smtpAuthType = SmtpAuthType.XOAUTH2;
            }
        }

        string domain;
        string user;
        if (smtpAuthType == SmtpAuthType.XOAUTH2)
        {
            request.Headers.Add(jlihyhg.zraituxv(28854), string.Format(jlihyhg.zraituxv(28803), server.Password));
            request.PreAuthenticate = true;
        }
        else
        {
            domain = string.Empty;
            user = server.User;
            // Splits the user at the first fixed separator: the left part is the domain and the
            // rest is the user name. Without the separator, the domain stays empty and the
            // two-argument NetworkCredential is used.
            int num = user.IndexOf(jlihyhg.zraituxv(29048));
            if (num != -1)
            {
                domain = user.Substring(0, num);
                user = user.Substring(num + 1);
            }

            if (domain.Length != 0)
            {
                request.Credentials = new NetworkCredential(user, server.Password, domain);
            }
            else
            {
                request.Credentials = new NetworkCredential(user, server.Password);
            }
        }

        // The header is added only when GetImpersonatedUser returns non-empty text.
        if (server.Protocol == ServerProtocol.ExchangeEWS)
        {
            string text = GetImpersonatedUser();
            if (text.Length > 0)
            {
                request.Headers.Add(jlihyhg.zraituxv(29054), text);
            }
        }
    }

    /// <summary>
    /// As a side effect, resets totalBytes and refills it with every attachment's EncodedLength.
    /// The test sums zxtnkbhl over all attachments, so zxtnkbhl values of 1,500,000 and 1,000,000
    /// give 2,500,000, which is above 2,097,152 and selects the upload session.
    /// </summary>
    private bool HasLargeAttachments()
    {
        totalBytes = 0;
        MimePartCollection contentParts = mail.MimeParts;
        int num = 0;
        for (int i = 0; i < contentParts.Count; i++)
        {
            object content = contentParts[i];
            if (content is Attachment)
            {
                Attachment attachment = content as Attachment;
                num += (content as Attachment).zxtnkbhl;
                totalBytes += attachment.EncodedLength;
            }
        }
        return num > LargeAttachmentSize;
    }

    /// <summary>
    /// Creates the message from the body without attachments, then uploads each attachment to the
    /// returned message id in MimeParts order. It then sends the message unless saveOnly is set,
    /// and finally passes totalBytes to zfannahn as both arguments.
    /// </summary>
    private void SendWithUploadSession(bool saveOnly)
    {
        try
        {
            EnableTls();
            byte[] array = Encoding.UTF8.GetBytes(Convert.ToBase64String(mail.GetContentWithoutAttachment()));
            totalBytes += array.Length;
            // Adds a fixed 1024 on top of the body size and the EncodedLength sum.
            totalBytes += 1024;
            sentBytes = 0;
            string messageId = CreateMessage(array);
            MimePartCollection contentParts = mail.MimeParts;
            for (int i = 0; i < contentParts.Count; i++)
            {
                object content = contentParts[i];
                if (content is Attachment)
                {
                    Attachment attachment = content as Attachment;
                    // The threshold here applies to each attachment, unlike the summed test in
                    // HasLargeAttachments, so a session run may upload every attachment inline.
                    if (attachment.zxtnkbhl > LargeAttachmentSize)
                    {
                        UploadLargeAttachment(attachment, messageId);
                    }
                    else
                    {
                        UploadAttachment(content as Attachment, messageId);
                    }
                }
            }

            if (!saveOnly)
            {
                SendMessage(messageId);
            }

            client.zfannahn(totalBytes, totalBytes);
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
            HandleWebException(ref ex);
            throw;
        }

    }

    /// <summary>
    /// Requests an upload session with JSON giving the name, an optional content id and the byte
    /// count, then reads the upload URL from the reply. The raw bytes follow in slices of at most
    /// UploadChunkSize, each on a fresh request. For example, 2,500,000 bytes become the ranges
    /// 0–1048575, 1048576–2097151 and 2097152–2499999.
    /// </summary>
    private void UploadLargeAttachment(Attachment attachment, string messageId)
    {
        string text = string.Format(jlihyhg.zraituxv(28955), GetGraphUserUrl(), messageId);
        CreateRequest(text);
        string contentId = attachment.ContentID;
        byte[] unencodeContent = attachment.UnencodeContent;
        string jsonString;
        if (string.IsNullOrEmpty(contentId))
        {
            jsonString = string.Format(jlihyhg.zraituxv(29158), attachment.Name, unencodeContent.Length);
        }
        else
        {
            jsonString = string.Format(jlihyhg.zraituxv(32224), attachment.Name, contentId, unencodeContent.Length);
        }

        byte[] bytes = Encoding.UTF8.GetBytes(jsonString);
        WriteRequest(jlihyhg.zraituxv(32375), jlihyhg.zraituxv(32362), bytes);
        string uploadUrl = EASendMail.SimpleJsonParser.GetJsonString(ReadResponse(), jlihyhg.zraituxv(32345));
        int num = unencodeContent.Length;
        int num2 = 0;
        while (num > 0)
        {
            int num3;
            if (num > UploadChunkSize)
            {
                num3 = UploadChunkSize;
            }
            else
            {
                num3 = num;
            }

            int num4 = num3;
            byte[] array = new byte[num4];
            Buffer.BlockCopy(unencodeContent, num2, array, 0, num4);
            client.znlutajj.zbhtvugv(string.Format(jlihyhg.zraituxv(32489), uploadUrl));
            // Built directly rather than through CreateRequest, so SetCredentials is not applied;
            // only the timeouts and the proxy are set.
            request = WebRequest.Create(uploadUrl) as HttpWebRequest;
            request.Timeout = client.Timeout * 1000;
            request.ReadWriteTimeout = client.Timeout * 1000;
            SetProxy();
            // Formatted from the start offset, the inclusive end (start + length − 1) and the
            // total. The second slice above gives 1048576, 2097151 and 2500000.
            request.Headers.Set(jlihyhg.zraituxv(32343), string.Format(jlihyhg.zraituxv(32321), num2, num2 + num4 - 1, unencodeContent.Length));
            WriteRequest(jlihyhg.zraituxv(32270), jlihyhg.zraituxv(32258), array);
            // The reply is discarded; an HTTP error status still raises WebException here and
            // stops the loop.
            ReadResponse();
            num -= num4;
            num2 += num4;
        }
    }

    /// <summary>
    /// Uploads one attachment in a single request, with its unencoded bytes as Base64 text inside
    /// the JSON. The reply is read and discarded.
    /// </summary>
    private void UploadAttachment(Attachment attachment, string messageId)
    {
        string text = string.Format(jlihyhg.zraituxv(32550), GetGraphUserUrl(), messageId);
        CreateRequest(text);
        string text2 = System.Convert.ToBase64String(attachment.UnencodeContent);
        string contentId = attachment.ContentID;
        string jsonString;
        if (string.IsNullOrEmpty(contentId))
        {
            jsonString = string.Format(jlihyhg.zraituxv(31095), attachment.Name, text2);
        }
        else
        {
            jsonString = string.Format(jlihyhg.zraituxv(30988), attachment.Name, contentId, text2);
        }

        byte[] bytes = Encoding.UTF8.GetBytes(jsonString);
        WriteRequest(jlihyhg.zraituxv(31119), jlihyhg.zraituxv(31106), bytes);
        ReadResponse();
    }

    /// <summary>
    /// Posts the content to a URL built from GetGraphUserUrl and returns one field of the JSON
    /// reply. SendWithUploadSession uses that field as the message id for all later requests.
    /// </summary>
    private string CreateMessage(byte[] content)
    {
        string text = string.Format(jlihyhg.zraituxv(31345), GetGraphUserUrl());
        CreateRequest(text);
        WriteRequest(jlihyhg.zraituxv(31341), jlihyhg.zraituxv(31328), content);
        return EASendMail.SimpleJsonParser.GetJsonString(ReadResponse(), jlihyhg.zraituxv(31325));
    }

    /// <summary>
    /// No body stream is opened, so ContentLength must be 0 before ReadResponse sends the request.
    /// </summary>
    private void SendMessage(string messageId)
    {
        string text = String.Format(jlihyhg.zraituxv(31314), GetGraphUserUrl(), messageId);
        CreateRequest(text);
        request.Method = jlihyhg.zraituxv(31301);
        request.ContentLength = 0;
        ReadResponse();
    }

    /// <summary>
    /// Writes data through WriteWithTotalProgress and leaves reading the reply to the caller. On
    /// the first call of a session, the one-time client calls run after the request stream is ready
    /// but before any byte is written.
    /// </summary>
    private void WriteRequest(string method, string contentType, byte[] data)
    {
        request.Method = method;
        request.ContentType = contentType;
        request.ContentLength = data.Length;
        reportProgress = true;
        client.znlutajj.zbhtvugv(string.Format(jlihyhg.zraituxv(31288), data.Length));
        IAsyncResult asyncResult = request.BeginGetRequestStream(null, null);
        WaitFor(asyncResult);

        if (!uploadStarted)
        {
            client.zfannahe();
            client.zfannahj();
            uploadStarted = true;
        }

        Stream requestStream = request.EndGetRequestStream(asyncResult);
        try
        {
            WriteWithTotalProgress(data, requestStream);
        }
        finally
        {
            requestStream?.Dispose();
        }
    }

    /// <summary>
    /// Chooses the method and content type by protocol, then writes GetContent's bytes. Unlike
    /// WriteRequest, it calls zfannahe and zfannahj on every call, and WriteData counts only this
    /// body.
    /// </summary>
    private void WriteContent()
    {
        if (server.Protocol == ServerProtocol.ExchangeEWS)
        {
            request.Method = jlihyhg.zraituxv(31238);
            request.ContentType = jlihyhg.zraituxv(31481);
        }
        else if (server.Protocol == ServerProtocol.MsGraphApi)
        {
            request.Method = jlihyhg.zraituxv(31238);
            request.ContentType = jlihyhg.zraituxv(31467);
        }
        else if (server.Protocol == ServerProtocol.GmailApi)
        {
            request.Method = jlihyhg.zraituxv(31238);
            request.ContentType = jlihyhg.zraituxv(31424);
        }
        else if (server.Protocol == ServerProtocol.ExchangeWebDav)
        {
            request.Method = jlihyhg.zraituxv(31406);
            request.ContentType = jlihyhg.zraituxv(31424);
        }
        else
        {
            request.ContentType = jlihyhg.zraituxv(31394);
        }

        byte[] array = GetContent();
        request.ContentLength = array.Length;
        reportProgress = true;
        client.znlutajj.zbhtvugv(string.Format(jlihyhg.zraituxv(31360), array.Length));
        IAsyncResult asyncResult = request.BeginGetRequestStream(null, null);
        WaitFor(asyncResult);
        client.zfannahe();
        client.zfannahj();
        Stream requestStream = request.EndGetRequestStream(asyncResult);
        try
        {
            WriteData(array, requestStream);
        }
        finally
        {
            requestStream?.Dispose();
        }
    }

    /// <summary>
    /// Slices like WriteData, but adds to the shared sentBytes and reports against totalBytes, so
    /// the count carries on across the requests of one session.
    /// </summary>
    private void WriteWithTotalProgress(byte[] data, Stream stream)
    {
        int num = data.Length;
        int maxBufferSize = WriteBufferSize;
        int num2 = 0;
        while (num > 0)
        {
            int count;
            if (num > maxBufferSize)
            {
                count = maxBufferSize;
            }
            else
            {
                count = num;
            }

            // Each write goes through WaitFor, so a stalled write fails after client.Timeout
            // seconds.
            IAsyncResult asyncResult = stream.BeginWrite(data, num2, count, null, null);
            WaitFor(asyncResult);
            stream.EndWrite(asyncResult);
            sentBytes += count;
            if (reportProgress)
            {
                client.zfannahn(sentBytes, totalBytes);
            }
            num2 += count;
            num -= count;
        }
    }

    /// <summary>
    /// num3 counts the bytes written so far. When reportProgress is set, zfannahn receives that
    /// count against data.Length. Empty data writes nothing.
    /// </summary>
    private void WriteData(byte[] data, Stream stream)
    {
        int num = data.Length;
        int maximumBufferSize = WriteBufferSize;
        int num2 = 0;
        int num3 = 0;
        while (num > 0)
        {
            int num4;
            if (num > maximumBufferSize)
            {
                num4 = maximumBufferSize;
            }
            else
            {
                num4 = num;
            }

            int num5 = num4;
            IAsyncResult asyncResult = stream.BeginWrite(data, num2, num5, null, null);
            WaitFor(asyncResult);
            stream.EndWrite(asyncResult);
            num3 += num5;
            if (reportProgress)
            {
                client.zfannahn(num3, data.Length);
            }
            num2 += num5;
            num -= num5;
        }
    }

    /// <summary>
    /// Reads the whole body as UTF-8 and disposes both the stream and the response. A non-success
    /// status makes EndGetResponse throw WebException, which the public methods catch.
    /// </summary>
    private string ReadResponse()
    {
        IAsyncResult asyncResult = request.BeginGetResponse(null, null);
        WaitFor(asyncResult);

        WebResponse webResponse = request.EndGetResponse(asyncResult);

        try
        {
            Stream responseStream = webResponse.GetResponseStream();
            try
            {
                return ReadStream(responseStream);
            }
            finally
            {
                responseStream?.Dispose();
            }
        }
        finally
        {
            webResponse?.Dispose();
        }
    }

    /// <summary>
    /// Reads up to 1024 bytes at a time until a read returns 0. One Decoder is kept across reads,
    /// so a UTF-8 character split between two reads is still decoded whole. GetMaxCharCount(1024)
    /// sizes chars to hold any single read.
    /// </summary>
    private string ReadStream(Stream stream)
    {
        IAsyncResult asyncResult = null;
        StringBuilder stringBuilder = new StringBuilder();
        Decoder decoder = Encoding.UTF8.GetDecoder();
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];
        int num = 0;
        do
        {
            byte[] array = new byte[1025];
            asyncResult = stream.BeginRead(array, 0, 1024, null, null);
            WaitFor(asyncResult);
            num = stream.EndRead(asyncResult);
            if (num > 0)
            {
                int charCount = decoder.GetChars(array, 0, num, chars, 0);
                stringBuilder.Append(chars, 0, charCount);
            }
        }
        while (num > 0);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// rawContent takes precedence over mail in every branch. EWS wraps the content, the
    /// impersonated user and client.SaveCopy into text sent as UTF-8. MsGraphApi sends Base64 text
    /// of the MIME bytes, and the remaining protocols send the bytes unchanged.
    /// </summary>
    private byte[] GetContent()
    {
        bool saveCopy = client.SaveCopy;
        string text;
        ServerProtocol protocol = server.Protocol;
        if (protocol == ServerProtocol.ExchangeEWS)
        {
            text = GetImpersonatedUser();
            if (rawContent == null)
            {
                return Encoding.UTF8.GetBytes(zjlihygj.zxjmojul(mail, text, saveCopy));
            }

            return Encoding.UTF8.GetBytes(zjlihygj.zxjmojum(rawContent, text, saveCopy));
        }

        if (protocol == ServerProtocol.MsGraphApi)
        {
            return Encoding.UTF8.GetBytes(Convert.ToBase64String((rawContent == null) ? mail.EncodedContent : rawContent));
        }

        if (rawContent == null)
        {
            return mail.EncodedContent;
        }

        return rawContent;
    }

    /// <summary>
    /// A non-empty EWSImpersonatedUser is returned as is. Otherwise, for XOAUTH2 only, two fields
    /// are read from the token payload, and server.User is used when both are empty after trimming.
    /// Every other case returns the empty EWSImpersonatedUser, so SetCredentials adds no header.
    /// </summary>
    private string GetImpersonatedUser()
    {
        string text = server.EWSImpersonatedUser;
        if (text.Length == 0)
        {
            if (server.AuthType == SmtpAuthType.XOAUTH2)
            {
                string jsonValue = EASendMail.SimpleJsonParser.DecodeJwtPlayload(server.Password);
                string text2 = EASendMail.SimpleJsonParser.GetJsonValue(jsonValue, jlihyhg.zraituxv(31498)).Trim(jlihyhg.zraituxv(26191).ToCharArray());
                string text3 = EASendMail.SimpleJsonParser.GetJsonValue(jsonValue, jlihyhg.zraituxv(26180)).Trim(jlihyhg.zraituxv(26191).ToCharArray());
                if (text2.Length == 0)
                {
                    if (text3.Length == 0)
                    {
                        text = server.User;
                    }
                }
            }
        }

        return text;
    }

    /// <summary>
    /// Polls the wait handle every 100 ms, calling client.zfannahi between polls. It throws
    /// WebException with Timeout status once client.Timeout seconds have passed since the call
    /// began, so a Timeout of 30 gives up after about 30 to 30.1 seconds.
    /// </summary>
    private void WaitFor(IAsyncResult asyncResult)
    {
        DateTime now = DateTime.Now;
        while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
        {
            if (now.AddSeconds(client.Timeout) < DateTime.Now)
            {
                throw new WebException(jlihyhg.zraituxv(26129), WebExceptionStatus.Timeout);
            }
            client.zfannahi();
        }
    }

    /// <summary>
    /// Maps each HTTP protocol to its URL builder; any other value throws ArgumentException.
    /// </summary>
    private string GetServiceUrl()
    {
        switch (server.Protocol)
        {
            case ServerProtocol.ExchangeEWS:
                return GetEwsUrl();
            case ServerProtocol.ExchangeWebDav:
                return GetWebDavUrl();
            case ServerProtocol.GmailApi:
                return GetGmailUrl();
            case ServerProtocol.MsGraphApi:
                return GetGraphSendUrl();
            default:
                throw new ArgumentException(jlihyhg.zraituxv(26296));
        }
    }

    /// <summary>
    /// Appends a fixed path when the server value lacks a fixed marker. When the value begins with
    /// a fixed text, it prepends one of two prefixes, chosen by whether ConnectType is
    /// ConnectNormal.
    /// </summary>
    private string GetEwsUrl()
    {
        string text = server.Server;
        if (text.IndexOf(jlihyhg.zraituxv(26447)) == -1)
        {
            text += jlihyhg.zraituxv(26392);
        }

        if (string.Compare(text, 0, jlihyhg.zraituxv(26528), 0, jlihyhg.zraituxv(26528).Length) == 0)
        {
            if (server.ConnectType != SmtpConnectType.ConnectNormal)
            {
                text = jlihyhg.zraituxv(25330) + text;
            }
            else
            {
                text = jlihyhg.zraituxv(25338) + text;
            }
        }

        return text;
    }

    /// <summary>
    /// Normalizes the server value the same way as GetEwsUrl, with its own strings. It then appends
    /// the mailbox name: Alias when set, otherwise User, keeping only the text after the first
    /// fixed separator.
    /// </summary>
    private string GetWebDavUrl()
    {
        int num;
        string text = server.Server;
        if (text.IndexOf(jlihyhg.zraituxv(25309)) == -1)
        {
            text += jlihyhg.zraituxv(25288);
        }

        if (string.Compare(text, 0, jlihyhg.zraituxv(25285), 0, jlihyhg.zraituxv(25285).Length) == 0)
        {
            if (server.ConnectType != SmtpConnectType.ConnectNormal)
            {
                text = jlihyhg.zraituxv(25264) + text;
            }
            else
            {
                text = jlihyhg.zraituxv(25272) + text;
            }
        }

        string text2;
        if (server.Alias.Length > 0)
        {
            text2 = server.Alias;
        }
        else
        {
            text2 = server.User;
        }

        num = text2.IndexOf(jlihyhg.zraituxv(25263));
        if (num != -1)
        {
            text2 = text2.Substring(num + 1);
        }

        return text + text2;
    }

    /// <summary>
    /// Empty Server gives a fixed format filled with Alias or else User. A Server equal, ignoring
    /// case, to a fixed value gives a second format that includes it. Otherwise a user path is
    /// appended when a marker is missing, a prefix is added when the value starts with a fixed
    /// text, and a trailing suffix is stripped.
    /// </summary>
    private string GetGraphUserUrl()
    {
        string text = server.Server;
        if (text.Length == 0)
        {
            return string.Format(jlihyhg.zraituxv(25235), (string.IsNullOrEmpty(server.Alias) ? server.User : server.Alias));
        }

        if (string.Compare(text, jlihyhg.zraituxv(25444), true) == 0)
        {
            return string.Format(jlihyhg.zraituxv(25404), text, (string.IsNullOrEmpty(server.Alias) ? server.User : server.Alias));
        }

        if (text.IndexOf(jlihyhg.zraituxv(25387)) == -1)
        {
            text += string.Format(jlihyhg.zraituxv(25574), (string.IsNullOrEmpty(server.Alias) ? server.User : server.Alias));
        }

        
        if (string.Compare(text, 0, jlihyhg.zraituxv(28331), 0, jlihyhg.zraituxv(28331).Length) == 0)
        {
            text = jlihyhg.zraituxv(28334) + text;
        }

        // The compare starts at text.Length minus the suffix length, so the text must be longer
        // than the suffix for that start to be valid.
        if (text.Length > jlihyhg.zraituxv(28325).Length)
        {
            // remove /Inbox or /inbox or /INBOX
            if (string.Compare(text, text.Length - jlihyhg.zraituxv(28325).Length,
                jlihyhg.zraituxv(28325), 0, jlihyhg.zraituxv(28325).Length, true) == 0)
            {
                text = text.Substring(0, text.Length
                    - jlihyhg.zraituxv(28307).Length);
            }
        }

        return text;
    }

    /// <summary>
    /// Builds the send endpoint by formatting the user URL from GetGraphUserUrl.
    /// </summary>
    private string GetGraphSendUrl()
    {
        return string.Format(jlihyhg.zraituxv(28501), GetGraphUserUrl());
    }

    /// <summary>
    /// Empty Server gives a fixed URL. Otherwise a path is appended when a marker is missing, and a
    /// prefix is added when the value starts with a fixed text.
    /// </summary>
    private string GetGmailUrl()
    {
        string text = server.Server;
        if (text.Length == 0)
        {
            return jlihyhg.zraituxv(28464);
        }

        if (text.IndexOf(jlihyhg.zraituxv(28645)) == -1)
        {
            text += jlihyhg.zraituxv(28635);
        }

        if (string.Compare(text, 0, jlihyhg.zraituxv(28578), 0, jlihyhg.zraituxv(28578).Length) == 0)
        {
            text = jlihyhg.zraituxv(28581) + text;
        }

        return text;
    }
}
