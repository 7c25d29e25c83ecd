/*
 * Sends a prepared email over HTTP rather than SMTP, to Exchange EWS, Exchange WebDAV, Microsoft
 * Graph or the Gmail API, depending on the server's Protocol. One of two factory methods builds an
 * instance from either an SmtpMail or raw MIME bytes. zeypkuqq then sends it, or zeypkuqo uploads
 * it to Graph. Each step creates a fresh HttpWebRequest in m_webRequest through CreateRequest,
 * writes the body in chunks and reads the reply, and every asynchronous call is polled by
 * WaitForCompletion so the client can raise idle events and time out. When the session file option
 * is on and the Graph attachments sum above 2 MiB, the body and each attachment go as separate
 * requests. Errors are logged to the client's session state, HTTP error bodies become
 * SmtpServerException, and cancellation aborts the current request.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Xml;

/// <summary>
/// The constructor is private, so instances come only from the two static factories; the fields
/// carry state between the steps of a send.
/// </summary>
internal class zhdrvvqa
{
    /// <summary>
    /// 8191 bytes, the largest slice handed to one BeginWrite in WriteStream and
    /// WriteStreamWithTotalProgress; for example 20000 bytes are written as 8191, 8191 and 3618.
    /// </summary>
    const int MAX_BUF_SIZE = 8 * 1024 - 1;

    /// <summary>
    /// 2 MiB (2097152 bytes). HasLargeAttachments compares the summed zdavyyfp of all attachments
    /// against it, and UploadWithSession compares each attachment's zdavyyfp against it to choose a
    /// chunked session or a single request.
    /// </summary>
    const int MSGRAPH_STREAM_BUF_SIZE = 2 * 1024 * 1024;

    /// <summary>
    /// 1 MiB (1048576 bytes), the slice size of each chunk request in UploadLargeAttachment.
    /// </summary>
    const int GRAPH_FILE_BUF_SIZE = 1 * 1024 * 1024;

    /// <summary>
    /// Denominator for cumulative progress: HasLargeAttachments resets it to the attachments'
    /// EncodedLength sum, and the upload paths add the body size to it.
    /// </summary>
    int m_totalSize;

    /// <summary>
    /// Bytes written so far across all requests of one upload; WriteStreamWithTotalProgress adds
    /// each chunk, and the upload paths reset it to zero before their first request.
    /// </summary>
    int m_totalUploaded;

    EASendMail.SmtpClient m_smtpClient;
    EASendMail.SmtpMail m_smtpMail;
    EASendMail.SmtpServer m_smtpServer;

    /// <summary>
    /// The request currently in flight; CreateRequest and UploadLargeAttachment replace it for
    /// every step, so the Abort calls in the catch blocks reach only the latest request.
    /// </summary>
    HttpWebRequest m_webRequest;

    /// <summary>
    /// Raw MIME given to zeypkuqn; when it is non-null, GetMimeBytes uses it instead of
    /// m_smtpMail's encoded content.
    /// </summary>
    byte[] m_mimeContent;

    /// <summary>
    /// Gates progress events in both write loops: set before body writes that should report
    /// progress, and cleared by PostAndReadResponse and FormsLogin.
    /// </summary>
    bool m_isContinue = false;

    /// <summary>
    /// Cookies kept from FormsLogin; ApplyCookies puts them on each later WebDAV request.
    /// </summary>
    CookieCollection m_cookies;

    /// <summary>
    /// Starts false, so the first WriteRequestContent of an instance also raises the connect and
    /// authorize events.
    /// </summary>
    bool m_needToken;

    private zhdrvvqa() { }

    /// <summary>
    /// Wraps an SmtpMail for any HTTP protocol; plain SMTP is rejected with ArgumentException
    /// before any field is set.
    /// </summary>
    public static zhdrvvqa zeypkuqm(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail oMail)
    {
        zhdrvvqa zhdrvvqaInstance = new zhdrvvqa();
        if (server.Protocol == EASendMail.ServerProtocol.SMTP)
        {
            throw new ArgumentException(hdrvvqk.zowyhdpz(17792));
        }

        zhdrvvqaInstance.m_smtpClient = client;
        zhdrvvqaInstance.m_smtpServer = server;
        zhdrvvqaInstance.m_smtpMail = oMail;
        return zhdrvvqaInstance;
    }

    /// <summary>
    /// Wraps already encoded MIME bytes and leaves m_smtpMail null; SMTP and WebDAV are both
    /// rejected, so WebDAV sending needs the SmtpMail factory.
    /// </summary>
    public static zhdrvvqa zeypkuqn(EASendMail.SmtpClient client, EASendMail.SmtpServer server, byte[] mimeContent)
    {
        zhdrvvqa zhdrvvqaInstance = new zhdrvvqa();
        if (server.Protocol == EASendMail.ServerProtocol.SMTP ||
            server.Protocol == EASendMail.ServerProtocol.ExchangeWebDav)
        {
            throw new ArgumentException(hdrvvqk.zowyhdpz(17860));
        }

        zhdrvvqaInstance.m_smtpClient = client;
        zhdrvvqaInstance.m_smtpServer = server;
        zhdrvvqaInstance.m_mimeContent = mimeContent;
        return zhdrvvqaInstance;
    }

    /// <summary>
    /// Only Graph is accepted here. With a session file enabled and large attachments, it takes the
    /// session path and passes true, so the draft is saved and not sent.
    /// </summary>
    public void zeypkuqo()
    {
        if (m_smtpServer.Protocol != EASendMail.ServerProtocol.MsGraphApi)
        {
            throw new Exception(hdrvvqk.zowyhdpz(31248));
        }

        if (m_smtpServer.Protocol == EASendMail.ServerProtocol.MsGraphApi)
        {
            if (m_smtpClient.UseSessionFileInGraphApi)
            {
                if (HasLargeAttachments())
                {
                    m_needToken = false;
                    UploadWithSession(true);
                    return;
                }
            }
        }

        // Reached when the session file option is off or the attachments sum to at most 2 MiB; the
        // whole MIME then goes up in one request.
        UploadMimeMessage();
    }

    /// <summary>
    /// Uploads the full encoded message as base64 in one Graph request through
    /// UploadMessageContent; the string it returns is not used, and no SendDraft request follows.
    /// </summary>
    private void UploadMimeMessage()
    {
        try
        {
            ConfigureSecurityProtocol();

            // The MIME is base64-encoded and that ASCII text turned into UTF-8 bytes, so the body
            // is about four thirds the size of the encoded content.
            byte[] bMime = Encoding.UTF8.GetBytes(Convert.ToBase64String(m_smtpMail.EncodedContent));
            m_totalSize += bMime.Length;

            m_totalUploaded = 0;
            UploadMessageContent(bMime);
            // Reports completion explicitly, since the chunk events only show the running count.
            m_smtpClient.RaiseSendingDataStream(m_totalSize, m_totalSize);
        }
        catch (EASendMail.SmtpTerminatedException)
        {
            // abort thread when user cancels the task
            if (m_webRequest != null)
            {
                // Only the request held in m_webRequest at the moment of cancellation is aborted;
                // the SmtpTerminatedException itself is re-thrown unchanged.
                m_webRequest.Abort();
            }

            // re-throw
            throw;
        }
        catch (WebException ex)
        {
            // process all web exception here
            HandleWebException(ref ex);

            // re-throw
            throw;
        }
    }

    /// <summary>
    /// Sends with the configured HTTP protocol: the server's conversation string is logged first,
    /// WebDAV and the Graph session path branch off, and everything else goes as one request to the
    /// service URL.
    /// </summary>
    public void zeypkuqq()
    {
        m_smtpClient._sessionState.WriteSection(m_smtpServer.ToConversationString());

        if (m_smtpServer.Protocol == EASendMail.ServerProtocol.ExchangeWebDav)
        {
            SendViaWebDav();
            return;
        }

        if (m_smtpServer.Protocol == EASendMail.ServerProtocol.MsGraphApi)
        {
            if (m_smtpClient.UseSessionFileInGraphApi)
            {
                // m_smtpMail is null for instances built by zeypkuqn, so those never take the
                // session path here.
                if (m_smtpMail != null && HasLargeAttachments())
                {
                    m_needToken = false;
                    // false means SendDraft runs after the attachments are added.
                    UploadWithSession(false);
                    return;
                }
            }
        }

        try
        {
            // CreateRequest with no URL resolves the endpoint from the protocol through
            // GetServiceUrl; the reply is read only after the whole body is written.
            ConfigureSecurityProtocol();
            CreateRequest();
            WriteMimeContent();
            ProcessResponse(ReadResponse());
        }
        catch (EASendMail.SmtpTerminatedException)
        {
            // abort thread when user cancels the task
            if (m_webRequest != null)
            {
                m_webRequest.Abort();
            }

            // re-throw
            throw;
        }
        catch (WebException ex)
        {
            // process all web exception here
            HandleWebException(ref ex);

            // re-throw
            throw;
        }
    }

    /// <summary>
    /// Delivers through WebDAV with two requests to the same GUID-named URL. The first writes the
    /// MIME body; the second writes no body, uses a different method, and sends a header whose
    /// value is built from the mailbox URL. A new GUID per send gives each upload its own target
    /// name.
    /// </summary>
    private void SendViaWebDav()
    {
        string fileName = null;
        try
        {
            ConfigureSecurityProtocol();

            // An empty result, from a missing folder node or a swallowed error, places the target
            // under the mailbox URL instead.
            string sUploadUrl = GetUploadFolderUrl();
            if (String.IsNullOrEmpty(sUploadUrl))
            {
                string timeStamp = GetWebDavUrl();
                sUploadUrl = String.Format(hdrvvqk.zowyhdpz(31917), timeStamp, (Guid.NewGuid()).ToString());
            }
            else
            {
                sUploadUrl = String.Format(hdrvvqk.zowyhdpz(31879), sUploadUrl, (Guid.NewGuid()).ToString());
            }

            // The explicit URL bypasses GetServiceUrl; cookies are applied after CreateRequest
            // because each new request starts without them.
            CreateRequest(sUploadUrl);
            ApplyCookies();
            WriteMimeContent();
            ProcessResponse(ReadResponse());

            fileName = String.Format(hdrvvqk.zowyhdpz(31883), GetWebDavUrl());
            CreateRequest(sUploadUrl);
            ApplyCookies();
            m_webRequest.Method = hdrvvqk.zowyhdpz(31953);
            m_webRequest.Headers.Add(hdrvvqk.zowyhdpz(31981), fileName);
            ProcessResponse(ReadResponse());
        }
        catch (EASendMail.SmtpTerminatedException)
        {
            // abort thread when user cancels the task
            if (m_webRequest != null)
            {
                m_webRequest.Abort();
            }

            // re-throw
            throw;
        }
        catch (WebException ex)
        {
            // process all web exception here
            HandleWebException(ref ex);

            // re-throw
            throw;
        }
    }

    /// <summary>
    /// Writes a body without progress events, since m_isContinue is cleared before the write, and
    /// returns the reply text; the caller sets URL, method and content type first.
    /// </summary>
    private string PostAndReadResponse(byte[] bData)
    {
        m_webRequest.ContentLength = bData.Length;

        IAsyncResult iar = m_webRequest.BeginGetRequestStream(null, null);
        WaitForCompletion(iar);
        m_isContinue = false;

        // write to request stream
        using (Stream requestStream = m_webRequest.EndGetRequestStream(iar))
        {
            WriteStream(bData, requestStream);
        }

        return ReadResponse();
    }

    /// <summary>
    /// Looks up the folder to upload into, retrying once after a forms login when the server
    /// answers 440. Any other WebException is swallowed and yields an empty string; failures in the
    /// login or the retry propagate.
    /// </summary>
    private string GetUploadFolderUrl()
    {
        try
        {
            return QueryUploadFolderUrl();
        }
        catch (WebException ex)
        {
            if (ex.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse response = (HttpWebResponse)ex.Response;

                // 440 Login Time-out
                if (response.StatusCode == (HttpStatusCode)440)
                {
                    FormsLogin();
                    return QueryUploadFolderUrl();
                }
            }
        }
        return String.Empty;
    }

    /// <summary>
    /// Signs in by posting the URL-encoded user name and password, in a body built from a template,
    /// to a URL derived from the mailbox URL, and keeps the returned cookies for later requests. A
    /// reply with fewer than two cookies counts as failure and throws.
    /// </summary>
    private void FormsLogin()
    {
        string uri = GetWebDavUrl();

        // Cuts the mailbox URL at the first match of the marker found at or after index 8, so a
        // match within the first eight characters is skipped, then appends a fixed suffix; with no
        // match IndexOf gives -1 and Substring throws.
        string url = uri.Substring(0, uri.IndexOf(hdrvvqk.zowyhdpz(29221), 8)) + hdrvvqk.zowyhdpz(29144);
        CreateRequest(url);

        m_webRequest.Method = hdrvvqk.zowyhdpz(32090);
        // A CookieContainer must be set for HttpWebResponse.Cookies to be filled from the reply.
        m_webRequest.CookieContainer = new CookieContainer();
        string contentType = hdrvvqk.zowyhdpz(31951);
        m_webRequest.ContentType = contentType;

        string soapmsg = String.Format(hdrvvqk.zowyhdpz(32235), uri, WebUtility.UrlEncode(m_smtpServer.User), WebUtility.UrlEncode(m_smtpServer.Password));
        byte[] bData = Encoding.UTF8.GetBytes(soapmsg);

        m_webRequest.ContentLength = bData.Length;

        IAsyncResult iar = m_webRequest.BeginGetRequestStream(null, null);
        WaitForCompletion(iar);
        m_isContinue = false;

        // write to request stream
        using (Stream requestStream = m_webRequest.EndGetRequestStream(iar))
        {
            WriteStream(bData, requestStream);
        }

        iar = m_webRequest.BeginGetResponse(null, null);
        WaitForCompletion(iar);
        using (HttpWebResponse response = (HttpWebResponse)m_webRequest.EndGetResponse(iar))
        {
            if (response.Cookies.Count < 2)
            {
                throw new Exception(hdrvvqk.zowyhdpz(30266));
            }
            else
            {
                m_cookies = response.Cookies;
            }
        }
    }

    /// <summary>
    /// Does nothing until FormsLogin has stored cookies; after that each call gives the current
    /// request a new container holding them.
    /// </summary>
    private void ApplyCookies()
    {
        if (m_cookies != null)
        {
            m_webRequest.CookieContainer = new CookieContainer();
            foreach (Cookie cookie in m_cookies)
            {
                m_webRequest.CookieContainer.Add(cookie);
            }
        }
    }

    /// <summary>
    /// Queries the mailbox URL for the folder with a custom method and an XML body, then extracts
    /// the folder URL from the XML reply; HTTP errors reach GetUploadFolderUrl as WebException.
    /// </summary>
    private string QueryUploadFolderUrl()
    {
        string uri = GetWebDavUrl();

        string strSendRequest = hdrvvqk.zowyhdpz(30484) + uri + hdrvvqk.zowyhdpz(30719);
        CreateRequest(uri);
        ApplyCookies();
        m_webRequest.Method = hdrvvqk.zowyhdpz(29790);
        m_webRequest.ContentType = hdrvvqk.zowyhdpz(29872);
        m_webRequest.AddRange(hdrvvqk.zowyhdpz(30505), 1, 1);
        byte[] bData = Encoding.UTF8.GetBytes(strSendRequest);

        string strSendResponse = PostAndReadResponse(bData);

        return ParseFolderUrl(strSendResponse);
    }

    /// <summary>
    /// Registers three namespace prefixes and selects a single node by XPath; malformed XML makes
    /// LoadXml throw XmlException, which GetUploadFolderUrl does not catch.
    /// </summary>
    private string ParseFolderUrl(string xmlResponse)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xmlResponse);

        XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
        manager.AddNamespace(hdrvvqk.zowyhdpz(29951), hdrvvqk.zowyhdpz(29911));
        manager.AddNamespace(hdrvvqk.zowyhdpz(29906), hdrvvqk.zowyhdpz(29904));
        manager.AddNamespace(hdrvvqk.zowyhdpz(29986), hdrvvqk.zowyhdpz(29984));

        XmlNode root = doc.DocumentElement;
        // A missing node gives an empty string, so the caller falls back to the mailbox URL.
        XmlNode node = root.SelectSingleNode(hdrvvqk.zowyhdpz(29978), manager);

        return node == null ? string.Empty : node.InnerText;
    }

    /// <summary>
    /// Logs the message, then, for HTTP error replies with a body stream, reads the body as UTF-8,
    /// logs it when non-empty and throws SmtpServerException with the status code and the message
    /// plus body. That throw replaces the WebException, so the callers' re-throw runs only for
    /// other statuses such as a timeout, or when no body stream exists. The reader and stream are
    /// disposed in finally while the new exception propagates.
    /// </summary>
    private void HandleWebException(ref WebException ex)
    {
        Stream responseStream = null;
        StreamReader responseReader = null;

        m_smtpClient._sessionState.WriteException(ex.Message);

        if (ex.Status == WebExceptionStatus.ProtocolError)
        {
            HttpWebResponse response = (HttpWebResponse)ex.Response;
            try
            {
                responseStream = response.GetResponseStream();
                if (responseStream != null)
                {
                    responseReader = new StreamReader(responseStream, Encoding.UTF8);

                    string strResponse = responseReader.ReadToEnd();
                    if (!String.IsNullOrEmpty(strResponse))
                    {
                        m_smtpClient._sessionState.WriteSection(strResponse);
                    }

                    if (strResponse == null)
                    {
                        strResponse = "";
                    }

                    throw new EASendMail.SmtpServerException(
                        String.Format(hdrvvqk.zowyhdpz(30052), (int)response.StatusCode),
                        String.Format(hdrvvqk.zowyhdpz(30061), ex.Message, strResponse)
                        );
                }
            }
            finally
            {
                if (responseReader != null)
                {
                    responseReader.Dispose();
                }

                if (responseStream != null)
                {
                    responseStream.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Logs the reply and checks the XML response code for EWS only; other protocols need no check
    /// here because HTTP error statuses already threw WebException from EndGetResponse.
    /// </summary>
    private void ProcessResponse(string strResponse)
    {
        m_smtpClient._sessionState.WriteServer(strResponse);

        if (m_smtpServer.Protocol == EASendMail.ServerProtocol.ExchangeEWS)
        {
            CheckEwsResponse(strResponse);
        }

        m_smtpClient._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(30023));
    }

    /// <summary>
    /// Reads the response code and returns when it starts with the success code, compared ignoring
    /// case; otherwise it throws SmtpServerException with that code and the message node's text or
    /// a default. The code defaults to the success value, so a reply without the code node counts
    /// as success.
    /// </summary>
    private void CheckEwsResponse(string xml)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xml);

        XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
        manager.AddNamespace(hdrvvqk.zowyhdpz(30089), hdrvvqk.zowyhdpz(30199));
        manager.AddNamespace(hdrvvqk.zowyhdpz(30170), hdrvvqk.zowyhdpz(30168));
        manager.AddNamespace(hdrvvqk.zowyhdpz(27166), hdrvvqk.zowyhdpz(27149));

        XmlNode root = doc.DocumentElement;
        XmlNode node = root.SelectSingleNode(hdrvvqk.zowyhdpz(27306), manager);

        string code = hdrvvqk.zowyhdpz(27298);
        if (node != null)
        {
            // Trims a fixed set of characters from both ends before the comparison.
            code = node.InnerText.Trim(hdrvvqk.zowyhdpz(27328).ToCharArray());
        }

        if (String.Compare(code, 0, hdrvvqk.zowyhdpz(27298), 0, hdrvvqk.zowyhdpz(27298).Length, true) == 0)
        {
            // parse success
            return;
        }

        node = root.SelectSingleNode(hdrvvqk.zowyhdpz(27444), manager);
        string message = hdrvvqk.zowyhdpz(26890);
        if (node != null)
        {
            message = node.InnerText;
        }

        throw new EASendMail.SmtpServerException(code, message);
    }

    /// <summary>
    /// Sets the process-wide ServicePointManager value, so it also affects every other
    /// HttpWebRequest in the application domain; each send path calls it before creating any
    /// request.
    /// </summary>
    private void ConfigureSecurityProtocol()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Replaces m_webRequest with a new HttpWebRequest for uri, or for the protocol's service URL
    /// when uri is null or empty, and applies timeouts, proxy and credentials; method, content type
    /// and body are left to the caller.
    /// </summary>
    private void CreateRequest(string uri = "")
    {
        if (String.IsNullOrEmpty(uri))
        {
            uri = GetServiceUrl();
        }

        m_smtpClient._sessionState.WriteVerbose(String.Format(hdrvvqk.zowyhdpz(28038), uri));
        m_webRequest = WebRequest.Create(uri) as HttpWebRequest;

        // Timeout is in seconds and HttpWebRequest takes milliseconds, so 30 becomes 30000; values
        // above 2147483 overflow the int product.
        m_webRequest.Timeout = m_smtpClient.Timeout * 1000;
        m_webRequest.ReadWriteTimeout = m_smtpClient.Timeout * 1000;

        SetProxy();
        SetCredentials();
    }

    /// <summary>
    /// No WebProxy is set when the proxy protocol is not Http or the proxy server is empty, so the
    /// request keeps its default proxy. Proxy credentials are attached only when both user and
    /// password are non-empty.
    /// </summary>
    private void SetProxy()
    {
        if (m_smtpServer.ProxyProtocol != EASendMail.SocksProxyProtocol.Http ||
            m_smtpServer.SocksProxyServer.Length == 0)
        {
            return;
        }

        WebProxy proxy = new WebProxy(m_smtpServer.SocksProxyServer, m_smtpServer.SocksProxyPort);
        if (m_smtpServer.SocksProxyUser.Length > 0 && m_smtpServer.SocksProxyPassword.Length > 0)
        {
            proxy.UseDefaultCredentials = false;
            proxy.Credentials = new NetworkCredential(m_smtpServer.SocksProxyUser, m_smtpServer.SocksProxyPassword);
        }

        m_webRequest.Proxy = proxy;

    }

    /// <summary>
    /// Attaches either a header whose value is formatted from Password (XOAUTH2) or a
    /// NetworkCredential (any other auth type), and for EWS also a mailbox header.
    /// </summary>
    private void SetCredentials()
    {
        string authString;
        int iPos;
        EASendMail.SmtpAuthType authType = m_smtpServer.AuthType;

        // if Auth Auto, we set auto hehavior for different protocol
        if (authType == EASendMail.SmtpAuthType.AUTO)
        {
            // AUTO becomes XOAUTH2 only for Graph and Gmail; for EWS and WebDAV it stays AUTO and
            // takes the NetworkCredential branch.
            if (m_smtpServer.Protocol == EASendMail.ServerProtocol.MsGraphApi || m_smtpServer.Protocol == EASendMail.ServerProtocol.GmailApi)
            {
                authType = EASendMail.SmtpAuthType.XOAUTH2;
            }
        }

        if (authType == EASendMail.SmtpAuthType.XOAUTH2)
        {
            m_webRequest.Headers.Add(hdrvvqk.zowyhdpz(28112), String.Format(hdrvvqk.zowyhdpz(25202), m_smtpServer.Password));
            m_webRequest.PreAuthenticate = true;
        }
        else
        {
            string sDomain = "";
            authString = m_smtpServer.User;
            // Text before the first separator becomes the domain and text after it the user name;
            // with no separator the whole User is the name and the two-argument NetworkCredential
            // is used.
            iPos = authString.IndexOf(hdrvvqk.zowyhdpz(25217));
            if (iPos != -1)
            {
                sDomain = authString.Substring(0, iPos);
                authString = authString.Substring(iPos + 1);
            }

            m_webRequest.Credentials = sDomain.Length == 0 ? new NetworkCredential(authString, m_smtpServer.Password) : new NetworkCredential(authString, m_smtpServer.Password, sDomain);
        }

        if (m_smtpServer.Protocol == EASendMail.ServerProtocol.ExchangeEWS)
        {
            // GetEwsMailbox falls back to User, so this header is skipped only when that also
            // resolves to an empty string.
            authString = GetEwsMailbox();
            if (authString.Length > 0)
            {
                m_webRequest.Headers.Add(hdrvvqk.zowyhdpz(25231), authString);
            }
        }
    }

    /// <summary>
    /// Walks all MIME parts, sums zdavyyfp over attachments and, as a side effect, resets
    /// m_totalSize to the sum of their EncodedLength for progress. The test is on the total: three
    /// attachments with zdavyyfp 1048576 each sum to 3145728 &gt; 2097152 and select the session
    /// path, yet UploadWithSession then sends each through UploadSmallAttachment.
    /// </summary>
    private bool HasLargeAttachments()
    {
        // calculate message content size
        EASendMail.MimePartCollection mimeParts = m_smtpMail.MimeParts;
        int size = 0;
        m_totalSize = 0;
        for (int i = 0; i < mimeParts.Count; i++)
        {
            object oPart = mimeParts[i];
            if (oPart is EASendMail.Attachment)
            {
                var attachment = oPart as EASendMail.Attachment;
                size += attachment.zdavyyfp;
                m_totalSize += (oPart as EASendMail.Attachment).EncodedLength;
            }
        }

        return (size > MSGRAPH_STREAM_BUF_SIZE);
    }

    /// <summary>
    /// Graph upload in steps. The attachment-free message is posted first, and a string read from
    /// the JSON reply is then embedded in every later URL. Each attachment follows in MimeParts
    /// order, as a single request when its zdavyyfp is at most 2 MiB or as a chunked session when
    /// it is larger. With saveOnly false, a final request sends the message.
    /// </summary>
    private void UploadWithSession(bool saveOnly)
    {
        try
        {
            ConfigureSecurityProtocol();

            // Base64 of the attachment-free MIME as UTF-8 bytes; its length joins the attachment
            // EncodedLength sum already held in m_totalSize.
            byte[] mimeContent = Encoding.UTF8.GetBytes(Convert.ToBase64String(m_smtpMail.GetContentWithoutAttachment()));
            m_totalSize += mimeContent.Length;
            // Adds 1024 on top of the body and attachment sizes, so the final
            // RaiseSendingDataStream(m_totalSize, m_totalSize) call is the only place the total is ever reached.
            m_totalSize += 1024;
            m_totalUploaded = 0;
            string uploadUrl = UploadMessageContent(mimeContent);

            // we need large file uploading if the message includes one or multiple large attachments
            EASendMail.MimePartCollection mimeParts = m_smtpMail.MimeParts;
            for (int i = 0; i < mimeParts.Count; i++)
            {
                object oPart = mimeParts[i];
                if (oPart is EASendMail.Attachment)
                {
                    var attachment = oPart as EASendMail.Attachment;
                    if (attachment.zdavyyfp > MSGRAPH_STREAM_BUF_SIZE)
                    {
                        UploadLargeAttachment(attachment, uploadUrl);
                    }
                    else
                    {
                        UploadSmallAttachment(oPart as EASendMail.Attachment, uploadUrl);
                    }
                }
            }

            if (!saveOnly)
            {
                // With saveOnly true, as passed by zeypkuqo, this request is skipped.
                SendDraft(uploadUrl);
            }

            m_smtpClient.RaiseSendingDataStream(m_totalSize, m_totalSize);
        }
        catch (EASendMail.SmtpTerminatedException)
        {
            // abort thread when user cancels the task
            if (m_webRequest != null)
            {
                m_webRequest.Abort();
            }

            // re-throw
            throw;
        }
        catch (WebException ex)
        {
            // process all web exception here
            HandleWebException(ref ex);

            // re-throw
            throw;
        }
    }

    /// <summary>
    /// Opens an upload session for one attachment by posting its name, optional content id and byte
    /// count under the uploaded item. It then sends UnencodeContent in 1 MiB slices to the session
    /// URL read from the reply. Each slice gets its own request and waits for that reply before the
    /// next slice starts.
    /// </summary>
    private void UploadLargeAttachment(EASendMail.Attachment attachment, string uploadUrl)
    {
        string name = attachment.Name;
        byte[] content = attachment.UnencodeContent;
        string contentId = attachment.ContentID;

        string checkUrl = String.Format(hdrvvqk.zowyhdpz(25353), GetGraphUserUrl(), uploadUrl);
        string fileProp;
        if (String.IsNullOrEmpty(contentId))
        {
            fileProp = String.Format(
                hdrvvqk.zowyhdpz(25412),
                name, content.Length);
        }
        else
        {
            fileProp = String.Format(
                hdrvvqk.zowyhdpz(25581),
                name, contentId, content.Length);
        }

        byte[] fileData = Encoding.UTF8.GetBytes(fileProp);

        CreateRequest(checkUrl);

        WriteRequestContent(hdrvvqk.zowyhdpz(24644), hdrvvqk.zowyhdpz(24655), fileData);
        string uploadSessionUrl = EASendMail.SimpleJsonParser.GetJsonString(ReadResponse(), hdrvvqk.zowyhdpz(24670));

        int bufLen = content.Length;
        int startIndex = 0;
        int sent;
        byte[] uploadBuffer;

        // Header values are start, inclusive end and total length: 2621440 bytes go as 0-1048575,
        // 1048576-2097151 and 2097152-2621439.
        while (bufLen > 0)
        {
            sent = bufLen;
            if (sent > GRAPH_FILE_BUF_SIZE)
            {
                sent = GRAPH_FILE_BUF_SIZE;
            }

            uploadBuffer = new byte[sent];
            Buffer.BlockCopy(content, startIndex, uploadBuffer, 0, sent);

            m_smtpClient._sessionState.WriteVerbose(String.Format(hdrvvqk.zowyhdpz(24817), uploadSessionUrl));

            // Chunk requests are built here, not through CreateRequest: they get timeouts and
            // proxy, but SetCredentials is not called, so no credentials or token header from this
            // class is attached.
            m_webRequest = WebRequest.Create(uploadSessionUrl) as HttpWebRequest;
            m_webRequest.Timeout = m_smtpClient.Timeout * 1000;
            m_webRequest.ReadWriteTimeout = m_smtpClient.Timeout * 1000;

            SetProxy();
            m_webRequest.Headers.Set(hdrvvqk.zowyhdpz(24766), String.Format(hdrvvqk.zowyhdpz(24736), startIndex, startIndex + sent - 1, content.Length));

            WriteRequestContent(hdrvvqk.zowyhdpz(24734), hdrvvqk.zowyhdpz(24730), uploadBuffer);

            // The reply body is read and discarded; an error status throws from EndGetResponse and
            // stops the loop.
            ReadResponse();

            bufLen -= sent;

            startIndex += sent;
        }
    }

    /// <summary>
    /// Adds one attachment in a single request whose body embeds the whole content as base64 text,
    /// with the name and optional content id; the reply is read only so that errors surface.
    /// </summary>
    private void UploadSmallAttachment(EASendMail.Attachment attachment, string uploadUrl)
    {
        string checkUrl = String.Format(hdrvvqk.zowyhdpz(24814), GetGraphUserUrl(), uploadUrl);
        CreateRequest(checkUrl);
        string base64Content = System.Convert.ToBase64String(attachment.UnencodeContent);

        string contentId = attachment.ContentID;
        string fileProp;
        if (String.IsNullOrEmpty(contentId))
        {
            fileProp = String.Format(
                hdrvvqk.zowyhdpz(24769),
                attachment.Name, base64Content);
        }
        else
        {
            fileProp = String.Format(
                hdrvvqk.zowyhdpz(24927),
                attachment.Name, contentId, base64Content);
        }

        byte[] fileData = Encoding.UTF8.GetBytes(fileProp);
        WriteRequestContent(hdrvvqk.zowyhdpz(25042), hdrvvqk.zowyhdpz(25053), fileData);
        ReadResponse();
    }

    /// <summary>
    /// Posts msgdata to a URL built from the Graph user URL and returns one string field of the
    /// JSON reply, which UploadWithSession passes into every later attachment and send URL.
    /// </summary>
    private string UploadMessageContent(byte[] msgdata)
    {
        string checkUrl = String.Format(hdrvvqk.zowyhdpz(26234), GetGraphUserUrl());

        CreateRequest(checkUrl);

        WriteRequestContent(hdrvvqk.zowyhdpz(26293), hdrvvqk.zowyhdpz(26288), msgdata);
        return EASendMail.SimpleJsonParser.GetJsonString(ReadResponse(), hdrvvqk.zowyhdpz(26277));
    }

    /// <summary>
    /// Issues a zero-length request against the uploaded item; ContentLength 0 is set because no
    /// request stream is opened.
    /// </summary>
    private void SendDraft(string uploadUrl)
    {
        string checkUrl = String.Format(hdrvvqk.zowyhdpz(26410), GetGraphUserUrl(), uploadUrl);
        CreateRequest(checkUrl);
        m_webRequest.Method = hdrvvqk.zowyhdpz(26369);
        m_webRequest.ContentLength = 0;
        ReadResponse();
    }

    /// <summary>
    /// Sets method, type and length, then writes content with cumulative progress; the caller must
    /// have created m_webRequest beforehand and reads the reply afterward.
    /// </summary>
    private void WriteRequestContent(string method, string contentType, byte[] content)
    {
        m_webRequest.Method = method;
        m_webRequest.ContentType = contentType;
        m_webRequest.ContentLength = content.Length;
        // With m_isContinue set, each chunk written passes the running m_totalUploaded and
        // m_totalSize to RaiseSendingDataStream. PostAndReadResponse and FormsLogin clear the flag, so their
        // writes report nothing.
        m_isContinue = true;
        m_smtpClient._sessionState.WriteVerbose(String.Format(hdrvvqk.zowyhdpz(26376), content.Length));

        IAsyncResult iar = m_webRequest.BeginGetRequestStream(null, null);
        WaitForCompletion(iar);
        // m_needToken is false only before the first body write of a session upload, so RaiseConnected
        // and RaiseAuthorized run once per send rather than once per request. zeypkuqo and zeypkuqq clear
        // it just before calling UploadWithSession.
        if (!m_needToken)
        {
            m_smtpClient.RaiseConnected();
            m_smtpClient.RaiseAuthorized();
            m_needToken = true;
        }

        // write to request stream
        using (Stream requestStream = m_webRequest.EndGetRequestStream(iar))
        {
            WriteStreamWithTotalProgress(content, requestStream);
        }
    }

    /// <summary>
    /// Picks method and content type per protocol, with EWS, Graph and Gmail sharing one method. It
    /// then writes the whole body from GetMimeBytes with per-request progress. The connect and
    /// authorize events are raised once the request stream is available, before the first body
    /// byte.
    /// </summary>
    private void WriteMimeContent()
    {
        IAsyncResult iar;
        if (m_smtpServer.Protocol == EASendMail.ServerProtocol.ExchangeEWS)
        {
            m_webRequest.Method = hdrvvqk.zowyhdpz(26434);
            m_webRequest.ContentType = hdrvvqk.zowyhdpz(26441);
        }
        else if (m_smtpServer.Protocol == EASendMail.ServerProtocol.MsGraphApi)
        {
            m_webRequest.Method = hdrvvqk.zowyhdpz(26434);
            m_webRequest.ContentType = hdrvvqk.zowyhdpz(26544);
        }
        else if (m_smtpServer.Protocol == EASendMail.ServerProtocol.GmailApi)
        {
            m_webRequest.Method = hdrvvqk.zowyhdpz(26434);
            m_webRequest.ContentType = hdrvvqk.zowyhdpz(26533);
        }
        else if (m_smtpServer.Protocol == EASendMail.ServerProtocol.ExchangeWebDav)
        {
            m_webRequest.Method = hdrvvqk.zowyhdpz(26518);
            m_webRequest.ContentType = hdrvvqk.zowyhdpz(26533);
        }
        else
        {
            m_webRequest.ContentType = hdrvvqk.zowyhdpz(26514);
        }

        byte[] bMime = GetMimeBytes();

        m_webRequest.ContentLength = bMime.Length;
        m_isContinue = true;
        m_smtpClient._sessionState.WriteVerbose(String.Format(hdrvvqk.zowyhdpz(26608), bMime.Length));

        iar = m_webRequest.BeginGetRequestStream(null, null);
        WaitForCompletion(iar);

        m_smtpClient.RaiseConnected();
        m_smtpClient.RaiseAuthorized();

        using (Stream requestStream = m_webRequest.EndGetRequestStream(iar))
        {
            WriteStream(bMime, requestStream);
        }
    }

    /// <summary>
    /// Same 8191-byte loop as WriteStream, but the count is cumulative across requests:
    /// m_totalUploaded grows on every chunk even while m_isContinue is false, and is reported
    /// against m_totalSize.
    /// </summary>
    private void WriteStreamWithTotalProgress(byte[] data, Stream stream)
    {
        IAsyncResult iar;
        int bytesToRead = data.Length;
        int startIndex = 0;

        while (bytesToRead > 0)
        {
            int bufferSize = MAX_BUF_SIZE;
            if (bytesToRead <= bufferSize)
            {
                bufferSize = bytesToRead;
            }

            iar = stream.BeginWrite(data, startIndex, bufferSize, null, null);
            WaitForCompletion(iar);
            stream.EndWrite(iar);
            m_totalUploaded += bufferSize;
            if (m_isContinue)
            {
                m_smtpClient.RaiseSendingDataStream(m_totalUploaded, m_totalSize);
            }

            startIndex += bufferSize;
            bytesToRead -= bufferSize;
        }
    }

    /// <summary>
    /// Progress is relative to this one buffer, so the count restarts at zero for each request, and
    /// nothing is raised while m_isContinue is false; an empty array writes nothing.
    /// </summary>
    private void WriteStream(byte[] data, Stream stream)
    {
        int bytesToRead = data.Length;
        int startIndex = 0;
        int uploaded = 0;
        IAsyncResult iar;

        while (bytesToRead > 0)
        {
            int bufferSize = MAX_BUF_SIZE;
            if (bytesToRead <= bufferSize)
            {
                bufferSize = bytesToRead;
            }

            iar = stream.BeginWrite(data, startIndex, bufferSize, null, null);
            WaitForCompletion(iar);
            stream.EndWrite(iar);

            uploaded += bufferSize;

            if (m_isContinue)
            {
                m_smtpClient.RaiseSendingDataStream(uploaded, data.Length);
            }

            startIndex += bufferSize;
            bytesToRead -= bufferSize;
        }
    }

    /// <summary>
    /// Waits for the reply and returns its body decoded as UTF-8, disposing the stream and
    /// response; HTTP error statuses throw WebException from EndGetResponse.
    /// </summary>
    private string ReadResponse()
    {
        IAsyncResult iar = m_webRequest.BeginGetResponse(null, null);
        WaitForCompletion(iar);

        using (WebResponse response = m_webRequest.EndGetResponse(iar))
        using (Stream stream = response.GetResponseStream())
        {
            return ReadStreamToString(stream);
        }
    }

    private string ReadStreamToString(Stream stream)
    {
        IAsyncResult iar;
        StringBuilder builder = new StringBuilder();
        int readBytes;
        Decoder decoder = Encoding.UTF8.GetDecoder();
        // Sized for the most characters that 1024 bytes, plus any carried decoder state, can
        // produce, so one GetChars call fits.
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];
        //read data from stream
        do
        {
            // Reads at most 1024 bytes at a time. One decoder is kept across reads, so a
            // multi-byte UTF-8 character split across two reads still decodes.
            byte[] buffer = new byte[1025];
            iar = stream.BeginRead(buffer, 0, 1024, null, null);
            WaitForCompletion(iar);
            readBytes = stream.EndRead(iar);
            // A zero-byte read marks the end of the stream and ends the loop.
            if (readBytes > 0)
            {
                builder.Append(chars, 0, decoder.GetChars(buffer, 0, readBytes, chars, 0));
            }
        }
        while (readBytes > 0);

        return builder.ToString();
    }

    /// <summary>
    /// Builds the request body: for EWS, XML produced by zhdrvvpn with the target mailbox and the
    /// SaveCopy flag; for Graph, the MIME as base64 text; otherwise the raw MIME bytes.
    /// m_mimeContent takes precedence over m_smtpMail when set.
    /// </summary>
    private byte[] GetMimeBytes()
    {
        bool SaveCopy = m_smtpClient.SaveCopy;

        if (m_smtpServer.Protocol == EASendMail.ServerProtocol.ExchangeEWS)
        {
            string saveTo = GetEwsMailbox();
            return Encoding.UTF8.GetBytes(
                m_mimeContent == null ?
                zhdrvvpn.zeeffwhk(m_smtpMail, saveTo, SaveCopy) :
                zhdrvvpn.zeeffwhl(m_mimeContent, saveTo, SaveCopy));
        }
        else if (m_smtpServer.Protocol == EASendMail.ServerProtocol.MsGraphApi)
        {
            return Encoding.UTF8.GetBytes(
                System.Convert.ToBase64String(
                m_mimeContent == null ? m_smtpMail.EncodedContent : m_mimeContent));
        }
        else
        {
            return m_mimeContent == null ? m_smtpMail.EncodedContent : m_mimeContent;
        }
    }

    /// <summary>
    /// Chooses the EWS mailbox: EWSImpersonatedUser if set; otherwise, for XOAUTH2, the token's
    /// e-mail claim when its type claim, after the first separator, starts with a fixed value
    /// (case-sensitive); otherwise User.
    /// </summary>
    private string GetEwsMailbox()
    {
        // for building ExchangeEWS xml
        string saveTo = m_smtpServer.EWSImpersonatedUser;
        if (saveTo.Length == 0)
        {
            if (m_smtpServer.AuthType == EASendMail.SmtpAuthType.XOAUTH2)
            {
                // Under XOAUTH2 the Password holds the token, and only its payload is decoded here
                // to read the two claims.
                string payload = EASendMail.SimpleJsonParser.DecodeJwtPlayload(m_smtpServer.Password);

                String tokenType = EASendMail.SimpleJsonParser.GetJsonValue(
                    payload,
                    hdrvvqk.zowyhdpz(25613)).Trim(hdrvvqk.zowyhdpz(25680).ToCharArray());
                String emailAddress = EASendMail.SimpleJsonParser.GetJsonValue(
                    payload,
                    hdrvvqk.zowyhdpz(25691)).Trim(hdrvvqk.zowyhdpz(25680).ToCharArray());

                if (tokenType.Length > 0 && emailAddress.Length > 0)
                {
                    int pos = tokenType.IndexOf(hdrvvqk.zowyhdpz(25743));
                    if (pos != -1)
                    {
                        tokenType = tokenType.Substring(pos + 1);
                    }

                    if (String.Compare(tokenType, 0, hdrvvqk.zowyhdpz(25871), 0, hdrvvqk.zowyhdpz(25871).Length) == 0)
                    {
                        saveTo = emailAddress;
                    }
                }
            }

            if (saveTo.Length == 0)
            {
                saveTo = m_smtpServer.User;
            }
        }

        return saveTo;
    }

    /// <summary>
    /// Polls the handle every 100 ms instead of blocking, so m_smtpClient.RaiseIdle runs between
    /// polls and a WebException with Timeout status is thrown once m_smtpClient.Timeout seconds
    /// pass. Every Begin/End pair in this class goes through here, so this is the single place
    /// where the overall wait is bounded.
    /// </summary>
    private void WaitForCompletion(IAsyncResult iar)
    {
        // The deadline restarts with every call, so Timeout bounds each single wait and a send
        // made of many waits can take longer overall; the check runs after each 100 ms poll, so
        // Timeout 30 trips between 30.0 and about 30.1 seconds.
        DateTime start = DateTime.Now;

        while (!iar.AsyncWaitHandle.WaitOne(100, false))
        {
            if (start.AddSeconds(m_smtpClient.Timeout) < DateTime.Now)
            {
                throw new WebException(hdrvvqk.zowyhdpz(25753), WebExceptionStatus.Timeout);
            }

            m_smtpClient.RaiseIdle();
        }
    }

    /// <summary>
    /// Maps the protocol to its single-request endpoint, with Graph going to the send URL; SMTP or
    /// any other value throws ArgumentException.
    /// </summary>
    private string GetServiceUrl()
    {
        switch (m_smtpServer.Protocol)
        {
            case EASendMail.ServerProtocol.ExchangeEWS:
                return GetEwsUrl();
            case EASendMail.ServerProtocol.ExchangeWebDav:
                return GetWebDavUrl();
            case EASendMail.ServerProtocol.GmailApi:
                return GetGmailUrl();
            case EASendMail.ServerProtocol.MsGraphApi:
                return GetGraphSendUrl();
            default:
                throw new ArgumentException(hdrvvqk.zowyhdpz(25919));
        }
    }

    /// <summary>
    /// Normalizes Server: appends a fixed path when a marker is missing and, when the URL lacks a
    /// fixed prefix (case-sensitive test), prepends one of two prefixes chosen by whether
    /// ConnectType is ConnectSSLAuto.
    /// </summary>
    private string GetEwsUrl()
    {
        string url = m_smtpServer.Server;

        if (url.IndexOf(hdrvvqk.zowyhdpz(25867)) == -1)
        {
            url += hdrvvqk.zowyhdpz(26010);
        }

        if (String.Compare(url, 0, hdrvvqk.zowyhdpz(26094), 0, hdrvvqk.zowyhdpz(26094).Length) != 0)
        {
            url = m_smtpServer.ConnectType == EASendMail.SmtpConnectType.ConnectSSLAuto ?
                hdrvvqk.zowyhdpz(26089) + url : hdrvvqk.zowyhdpz(26065) + url;
        }

        return url;
    }

    /// <summary>
    /// Builds the base like GetEwsUrl, then appends Alias, or User when Alias is empty, keeping
    /// only the text after the first separator in that value.
    /// </summary>
    private string GetWebDavUrl()
    {
        string url = m_smtpServer.Server;

        if (url.IndexOf(hdrvvqk.zowyhdpz(6715)) == -1)
        {
            url += hdrvvqk.zowyhdpz(6713);
        }

        if (String.Compare(url, 0, hdrvvqk.zowyhdpz(6702), 0, hdrvvqk.zowyhdpz(6702).Length) != 0)
        {
            url = m_smtpServer.ConnectType == EASendMail.SmtpConnectType.ConnectSSLAuto ?
                hdrvvqk.zowyhdpz(6697) + url : hdrvvqk.zowyhdpz(6673) + url;
        }

        string alias = m_smtpServer.Alias.Length > 0 ? m_smtpServer.Alias : m_smtpServer.User;
        int iMailboxPos = alias.IndexOf(hdrvvqk.zowyhdpz(6660));
        if (iMailboxPos != -1)
        {
            alias = alias.Substring(iMailboxPos + 1);
        }

        return url + alias;
    }

    /// <summary>
    /// Three cases. An empty Server uses a fixed template with Alias or User. A Server equal to a
    /// fixed value, ignoring case, goes into a second template. Any other Server gets the user path
    /// appended when missing, a prefix added when missing, and a trailing suffix trimmed when the
    /// longer URL ends with it, ignoring case.
    /// </summary>
    private string GetGraphUserUrl()
    {
        string url = m_smtpServer.Server;
        if (url.Length == 0)
        {
            return String.Format(hdrvvqk.zowyhdpz(6745), (String.IsNullOrEmpty(m_smtpServer.Alias) ? m_smtpServer.User : m_smtpServer.Alias));
        }

        if (String.Compare(url, hdrvvqk.zowyhdpz(6791) ,true) == 0)
        {
            return String.Format(hdrvvqk.zowyhdpz(6865), url, (String.IsNullOrEmpty(m_smtpServer.Alias) ? m_smtpServer.User : m_smtpServer.Alias));
        }
        else
        {
            if (url.IndexOf(hdrvvqk.zowyhdpz(7017)) == -1)
            {
                url += String.Format(hdrvvqk.zowyhdpz(7076), (String.IsNullOrEmpty(m_smtpServer.Alias) ? m_smtpServer.User : m_smtpServer.Alias));
            }

            if (String.Compare(url, 0, hdrvvqk.zowyhdpz(7070), 0, hdrvvqk.zowyhdpz(7070).Length) != 0)
            {
                url = hdrvvqk.zowyhdpz(7166) + url;
            }

            if (url.Length > hdrvvqk.zowyhdpz(7130).Length)
            {
                if (String.Compare(url, url.Length - hdrvvqk.zowyhdpz(7130).Length, hdrvvqk.zowyhdpz(7130), 0, hdrvvqk.zowyhdpz(7130).Length, true) == 0)
                {
                    url = url.Substring(0, url.Length - hdrvvqk.zowyhdpz(7115).Length);
                }
            }
        }

        return url;
    }

    /// <summary>
    /// Endpoint for the single-request Graph send, formatted from the user URL.
    /// </summary>
    private string GetGraphSendUrl()
    {
        return String.Format(hdrvvqk.zowyhdpz(6155), GetGraphUserUrl());
    }

    /// <summary>
    /// An empty Server gives a fixed default URL; otherwise a path is appended when missing and a
    /// prefix prepended when absent, without the ConnectType choice used for Exchange.
    /// </summary>
    private string GetGmailUrl()
    {
        string url = m_smtpServer.Server;
        if (url.Length == 0)
        {
            return hdrvvqk.zowyhdpz(6267);
        }

        if (url.IndexOf(hdrvvqk.zowyhdpz(6312)) == -1)
        {
            url += hdrvvqk.zowyhdpz(6294);
        }

        if (String.Compare(url, 0, hdrvvqk.zowyhdpz(6381), 0, hdrvvqk.zowyhdpz(6381).Length) != 0)
        {
            url = hdrvvqk.zowyhdpz(6376) + url;
        }

        return url;
    }
}
