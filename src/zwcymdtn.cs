/*
 * Sends or saves mail over HTTP-based mail services (Exchange EWS, Exchange WebDAV, Microsoft
 * Graph and the Gmail API) using HttpWebRequest, for callers that hold an SmtpClient, SmtpServer
 * and either an SmtpMail or raw bytes. A static factory stores those three objects, then zythryxz
 * sends or zythryxx saves a Graph draft. Every step builds a fresh request in the shared request
 * field through CreateRequest, writes a body in chunks and reads the whole response as text. All
 * async waits go through WaitForCompletion, which enforces the client timeout. Progress counters,
 * the WebDAV logon cookies and the once-only transfer-start flag live in fields shared across
 * those calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Xml;
using EASendMail;

class zwcymdtn {
    /// <summary>
    /// Bytes per BeginWrite when streaming a body: a 20000-byte body is written as 8191, 8191 and
    /// 3618 bytes.
    /// </summary>
    private const int WriteChunkSize = 8191;
    /// <summary>
    /// Attachment size limit of 2 MiB, used both for the summed attachment size and for each
    /// attachment.
    /// </summary>
    private const int LargeAttachmentSize = 2097152;
    /// <summary>
    /// Chunk size for Graph upload-session PUTs: 2500000 bytes go as 1048576, 1048576 and 402848.
    /// </summary>
    private const int UploadChunkSize = 1048576;
    
    /// <summary>
    /// Byte count that progress is reported against across a multi-request Graph transfer; set by
    /// HasLargeAttachments and increased by the draft body.
    /// </summary>
    private int totalBytes;
    /// <summary>
    /// Running count of bytes written by WriteWithTotalProgress across all requests of one
    /// transfer; reset to zero before the first request.
    /// </summary>
    private int sentBytes;
    private SmtpClient client;
    private SmtpMail mail;
    private SmtpServer server;
    /// <summary>
    /// The current request; each CreateRequest replaces it, so later steps always act on the most
    /// recent request.
    /// </summary>
    private HttpWebRequest request;
    /// <summary>
    /// Set only by zythryxw; when non-null it is sent in place of mail's encoded content.
    /// </summary>
    private byte[] rawContent;
    /// <summary>
    /// Lets the two write loops report progress; it is turned off for logon and query bodies so
    /// only message data counts.
    /// </summary>
    private bool reportProgress;
    /// <summary>
    /// Cookies from the WebDAV forms logon, copied into each later WebDAV request by ApplyCookies.
    /// </summary>
    private CookieCollection cookies;
    /// <summary>
    /// Ensures the client's two start callbacks run once per upload-session transfer, even though
    /// that transfer spans many requests.
    /// </summary>
    private bool transferStarted;

    /// <summary>
    /// Private so instances are made only through the two static factories.
    /// </summary>
    private zwcymdtn() { }

    /// <summary>
    /// Builds a sender for a composed SmtpMail; plain SMTP is refused with ArgumentException
    /// because this class only speaks HTTP protocols.
    /// </summary>
    public static zwcymdtn zythryxv(SmtpClient smtpClient, SmtpServer smtpServer, SmtpMail smtpMail) {
        zwcymdtn sender = new zwcymdtn();

        if(smtpServer.Protocol == ServerProtocol.Smtp) {
            throw new ArgumentException(wcymdtx.zgnkpfjh(46173));
        }

        sender.client = smtpClient;
        sender.server = smtpServer;
        sender.mail = smtpMail;

        return sender;
    }

    /// <summary>
    /// Builds a sender for prebuilt message bytes; both SMTP and WebDAV are refused, so raw content
    /// is sent only through EWS, Graph or Gmail.
    /// </summary>
    public static zwcymdtn zythryxw(SmtpClient smtpClient, SmtpServer smtpServer, byte[] content) {
        zwcymdtn sender = new zwcymdtn();

        if (smtpServer.Protocol == ServerProtocol.Smtp || smtpServer.Protocol == ServerProtocol.ExchangeWebDav) {
            throw new ArgumentException(wcymdtx.zgnkpfjh(46084));
        }

        sender.client = smtpClient;
        sender.server = smtpServer;
        sender.rawContent = content;

        return sender;
    }

    /// <summary>
    /// Saves the message as a Graph draft without sending it; any protocol other than MsGraphApi
    /// throws before anything else happens.
    /// </summary>
    public void zythryxx() {

        if(server.Protocol != ServerProtocol.MsGraphApi) {
            throw new Exception(wcymdtx.zgnkpfjh(47051));
        }

        // When session uploads are enabled and the attachments add up to more than 2 MiB, the
        // draft is built piece by piece with saveOnly true. Otherwise the whole MIME message is
        // posted as one draft.
        if (server.Protocol == ServerProtocol.MsGraphApi && client.UseSessionFileInGraphApi && HasLargeAttachments()) {
            transferStarted = false;
            SendWithUploadSession(true);
        }
        else {
            SaveMimeAsDraft();
        }
    }

    /// <summary>
    /// Posts the full MIME message as a single Graph draft; the draft's id is not used further.
    /// </summary>
    private void SaveMimeAsDraft() {
        try {
            ConfigureSecurityProtocols();
            // Graph takes MIME as base64 text, so the encoded message is base64-encoded and then
            // turned into UTF-8 bytes for the body.
            byte[] content = Encoding.UTF8.GetBytes(Convert.ToBase64String(mail.EncodedContent));
            totalBytes += content.Length;
            sentBytes = 0;
            CreateDraft(content);
            // Sends a final progress call with equal counts once the draft is created.
            client.zmyvmqyi(totalBytes, totalBytes);
        }
        catch(SmtpTerminatedException) {
            // On termination the open request is aborted before rethrowing, so it is not left
            // pending.
            if (request != null) {
                request.Abort();
            }
            throw;
        }
        catch(WebException ex) {
            // HandleWebException may throw an SmtpServerException built from the HTTP error body;
            // if it returns, the original WebException is rethrown.
            HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Sends the message over the configured HTTP protocol, logging the server description first.
    /// </summary>
    public void zythryxz() {
        client.zfooctyy.zdfwxbkd(server.ToConversationString());

        if (server.Protocol == ServerProtocol.ExchangeWebDav) {
            SendViaWebDav();
            return;
        }

        if (server.Protocol == ServerProtocol.MsGraphApi) {
            // The upload-session path needs an SmtpMail with parts, so raw-content senders (mail
            // is null) always fall through to the single-request path.
            if (client.UseSessionFileInGraphApi && mail != null && HasLargeAttachments()) {
                transferStarted = false;
                SendWithUploadSession(false);
                return;
            }
        }

        try
        {
            // Single-request path: one request to GetServiceUri carrying the whole body from
            // BuildRequestBody, then the reply is checked.
            ConfigureSecurityProtocols();
            CreateRequest();
            WriteMessageBody();
            ProcessResponse(ReadResponse());
        }
        catch (SmtpTerminatedException)
        {
            if (request != null)
            {
                request.Abort();
            }
            throw;
        }
        catch (WebException ex) {
            HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// WebDAV send in two requests to one generated URI: first the message body is written there,
    /// then a second request with its own method and a destination header naming a location under
    /// the mailbox.
    /// </summary>
    private void SendViaWebDav() {
        try {
            ConfigureSecurityProtocols();
            string uri = QuerySubmissionUri();
            // An empty submission URI (query failed or gave no value) makes the item URI be built
            // from the mailbox URI instead; either way a new GUID makes it unique.
            if (string.IsNullOrEmpty(uri)) {
                string mailboxUri = GetWebDavMailboxUri();
                uri = string.Format(wcymdtx.zgnkpfjh(46960), mailboxUri , System.Guid.NewGuid().ToString());
            }
            else {
                uri = string.Format(wcymdtx.zgnkpfjh(45506), uri, System.Guid.NewGuid().ToString());
            }
            CreateRequest(uri);
            ApplyCookies();
            WriteMessageBody();
            ProcessResponse(ReadResponse());
            string destination = string.Format(wcymdtx.zgnkpfjh(45477), GetWebDavMailboxUri());
            // A new request is needed because each HttpWebRequest can be used once; cookies are
            // applied again for the same reason.
            CreateRequest(uri);
            ApplyCookies();
            request.Method = wcymdtx.zgnkpfjh(45546);
            request.Headers.Add(wcymdtx.zgnkpfjh(45526), destination);
            ProcessResponse(ReadResponse());
        }
        catch (SmtpTerminatedException)
        {
            if (request != null)
            {
                request.Abort();
            }
            throw;
        }
        catch (WebException ex) {
            HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Writes a body to the current request without progress reports, then returns the response
    /// text; callers must set the method and headers first.
    /// </summary>
    private string PostAndReadResponse(byte[] body) {
        IAsyncResult result; Stream stream;
        request.ContentLength = body.Length;
        result = request.BeginGetRequestStream(null, null);
        WaitForCompletion(result);
        reportProgress = false;
        stream = request.EndGetRequestStream(result);
        try {
            WriteWithProgress(body, stream);
        }
        finally {
            if (stream != null) {
                ((IDisposable)stream).Dispose();
            }
        }
        
        return ReadResponse();
    }

    /// <summary>
    /// Asks the WebDAV server for the submission URI. A 440 reply triggers one forms logon and one
    /// retry; any other WebException gives an empty string so the caller falls back.
    /// </summary>
    private string QuerySubmissionUri() {
        string uri = "";

        try
        {
            uri = RequestSubmissionUri();
        }
        catch (WebException ex) {
            // Only a ProtocolError carries an HttpWebResponse, which is why the status check comes
            // before the cast.
            if(ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == (HttpStatusCode)440) {
                LogonWithForms();
                uri = RequestSubmissionUri();
            }
            else {
                return string.Empty;
            }
        }

        return uri;
    }

    /// <summary>
    /// Performs a forms-based logon by posting the mailbox URI and URL-encoded user and password,
    /// and keeps the reply cookies for later WebDAV requests.
    /// </summary>
    private void LogonWithForms() {
        IAsyncResult result; Stream stream; byte[] body; string logonUri; HttpWebResponse response;

        string mailboxUri = GetWebDavMailboxUri();
        // The logon URI is the mailbox URI cut at the first match of a separator searched from
        // index 8, with a fixed path appended; the search start skips the URI's first eight
        // characters.
        logonUri = mailboxUri.Substring(0, mailboxUri.IndexOf(wcymdtx.zgnkpfjh(42147), 8)) + wcymdtx.zgnkpfjh(42145);
        CreateRequest(logonUri);
        request.Method = wcymdtx.zgnkpfjh(42051);
        // A CookieContainer must be set on the request for response.Cookies to be filled.
        request.CookieContainer = new CookieContainer();
        request.ContentType = wcymdtx.zgnkpfjh(45349);

        body = Encoding.UTF8.GetBytes(string.Format(wcymdtx.zgnkpfjh(48340), mailboxUri, WebUtility.UrlEncode(server.User), WebUtility.UrlEncode(server.Password)));
        request.ContentLength = body.Length;

        result = request.BeginGetRequestStream(null, null);
        WaitForCompletion(result);
        reportProgress = false;

        stream = request.EndGetRequestStream(result);
        try {
            WriteWithProgress(body, stream);
        }
        finally {
            if (stream != null) {
                ((IDisposable)stream).Dispose();
            }
        }

        result = request.BeginGetResponse(null, null);
        WaitForCompletion(result);
        response = (HttpWebResponse)request.EndGetResponse(result);

        try {
            // Fewer than two cookies counts as a failed logon and throws; the cookies are stored
            // only on success.
            if (response.Cookies.Count < 2) {
                throw new Exception(wcymdtx.zgnkpfjh(42078));
            }

            cookies = response.Cookies;
        }
        finally {
            if (response != null) {
                ((IDisposable)response).Dispose();
            }
        }
    }

    /// <summary>
    /// Copies saved logon cookies into a fresh container on the current request; with no logon
    /// done, the request is left without one.
    /// </summary>
    private void ApplyCookies() {
        if(cookies != null) {
            request.CookieContainer = new CookieContainer();
            foreach (Cookie cookie in cookies) {
                request.CookieContainer.Add(cookie);
            }
        }
    }

    /// <summary>
    /// Sends an XML query with a Range header for item 1 to 1 to the mailbox URI and parses the
    /// submission URI from the reply.
    /// </summary>
    private string RequestSubmissionUri() {
        string mailboxUri = GetWebDavMailboxUri();
        string query = wcymdtx.zgnkpfjh(54659) + mailboxUri + wcymdtx.zgnkpfjh(54551);
        CreateRequest(mailboxUri);
        ApplyCookies();
        request.Method = wcymdtx.zgnkpfjh(42970);
        request.ContentType = wcymdtx.zgnkpfjh(42577);
        request.AddRange(wcymdtx.zgnkpfjh(54524), 1, 1);
        byte[] body = Encoding.UTF8.GetBytes(query);
        string response = PostAndReadResponse(body);
        return ParseSubmissionUri(response);
    }

    /// <summary>
    /// Reads the submission URI with a namespaced XPath query; a missing node yields an empty
    /// string, while malformed XML throws XmlException.
    /// </summary>
    private string ParseSubmissionUri(string response)
    {
        XmlDocument document = new XmlDocument();
        document.LoadXml(response);
        XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
        namespaces.AddNamespace(wcymdtx.zgnkpfjh(54407), wcymdtx.zgnkpfjh(54349));
        namespaces.AddNamespace(wcymdtx.zgnkpfjh(54365), wcymdtx.zgnkpfjh(54363));
        namespaces.AddNamespace(wcymdtx.zgnkpfjh(54285), wcymdtx.zgnkpfjh(54283));
        XmlNode node = document.DocumentElement.SelectSingleNode(wcymdtx.zgnkpfjh(54293), namespaces);
        return node == null ? string.Empty : node.InnerText;
    }

    /// <summary>
    /// Logs the error, and for HTTP protocol errors reads the response body, logs it if non-empty
    /// and throws an SmtpServerException carrying the numeric status code and the body. Other
    /// statuses return, letting the caller rethrow the WebException.
    /// </summary>
    private void HandleWebException(ref WebException exception) {
        client.zfooctyy.zdfwxbkb(exception.Message);
        if(exception.Status == WebExceptionStatus.ProtocolError) {
            HttpWebResponse httpResponse = (HttpWebResponse)exception.Response;
            Stream stream = httpResponse.GetResponseStream();
            try {
                if (stream != null) {
                    StreamReader sr = new StreamReader(stream, Encoding.UTF8);
                    try {
                        string str = sr.ReadToEnd();
                        if(!string.IsNullOrEmpty(str)) {
                            client.zfooctyy.zdfwxbkd(str);
                        }

                        // The body is logged only when it has text, but an empty body still
                        // produces the SmtpServerException.
                        if (str == null) str = "";

                        throw new SmtpServerException(string.Format(wcymdtx.zgnkpfjh(56447), (int)httpResponse.StatusCode),
                            string.Format(wcymdtx.zgnkpfjh(56438), exception.Message, str));
                    }
                    finally {
                        if(sr != null) {
                            ((IDisposable)sr).Dispose();
                        }
                    }
                }
            }
            finally {
                if(stream != null) {
                    ((IDisposable)stream).Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Logs the reply, then, for EWS only, checks the response code inside the XML; other protocols
    /// rely on the HTTP status, which EndGetResponse already raised as a WebException.
    /// </summary>
    private void ProcessResponse(string response) {
        client.zfooctyy.zdfwxbkf(response);

        if(server.Protocol == ServerProtocol.ExchangeEWS) {
            CheckEwsResponse(response);
        }

        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(56362));
    }

    /// <summary>
    /// Throws SmtpServerException unless the EWS response code marks success; the error text comes
    /// from the message node, or a default when absent.
    /// </summary>
    private void CheckEwsResponse(string response) {
        XmlNode node;
        string code;

        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(response);

        XmlNamespaceManager xmlns = new XmlNamespaceManager(xmlDoc.NameTable);
        xmlns.AddNamespace(wcymdtx.zgnkpfjh(57244), wcymdtx.zgnkpfjh(57233));
        xmlns.AddNamespace(wcymdtx.zgnkpfjh(57154), wcymdtx.zgnkpfjh(57152));
        xmlns.AddNamespace(wcymdtx.zgnkpfjh(57094), wcymdtx.zgnkpfjh(57092));

        XmlNode root = xmlDoc.DocumentElement;

        node = root.SelectSingleNode(wcymdtx.zgnkpfjh(57031), xmlns);
        // A missing response-code node is treated as the success code, so replies without one
        // pass.
        if (node==null) {
            code=wcymdtx.zgnkpfjh(57005);
        }
        else {
            code = node.InnerText.Trim(wcymdtx.zgnkpfjh(56997).ToCharArray());
        }

        // Compares the first characters of the code with the success value, ignoring case; only a
        // mismatch goes on to the error path.
        if (string.Compare(code, 0, wcymdtx.zgnkpfjh(57005), 0, wcymdtx.zgnkpfjh(57005).Length, true) == 0)
            return;  // Drop ok response

        node = root.SelectSingleNode(wcymdtx.zgnkpfjh(56992), xmlns);
        string msg = wcymdtx.zgnkpfjh(56839);
        if (node != null) {
            msg = node.InnerText;
        }

        throw new SmtpServerException(code, msg);
    }

    /// <summary>
    /// Sets the process-wide ServicePointManager protocol flags, so it affects every later HTTPS
    /// request in the process, not only this one.
    /// </summary>
    private void ConfigureSecurityProtocols() {
        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
    }
    
    /// <summary>
    /// Makes the next request; an empty uri means the protocol's default service URI from
    /// GetServiceUri. Timeouts are client.Timeout seconds converted to milliseconds, then proxy and
    /// credentials are applied.
    /// </summary>
    private void CreateRequest(string uri = "") {
        string target = string.IsNullOrEmpty(uri) ? GetServiceUri() : uri;
        client.zfooctyy.zdfwxbka(string.Format(wcymdtx.zgnkpfjh(56858), target));
        request = WebRequest.Create(target) as HttpWebRequest;
        request.Timeout = client.Timeout * 1000;
        request.ReadWriteTimeout = client.Timeout * 1000;
        ApplyProxy(); ApplyCredentials();
    }

    private void ApplyProxy() {
        // No proxy is set when the proxy protocol is not Http or no proxy server is configured.
        if(server.ProxyProtocol != SocksProxyProtocol.Http || server.SocksProxyServer.Length == 0) {
            return;
        }

        WebProxy proxy = new WebProxy(server.SocksProxyServer, server.SocksProxyPort);
        // Proxy credentials are set only when both user and password are non-empty; otherwise the
        // proxy is used without them.
        if (server.SocksProxyUser.Length > 0 && server.SocksProxyPassword.Length > 0) {
            proxy.UseDefaultCredentials = false;
            proxy.Credentials = new NetworkCredential(server.SocksProxyUser, server.SocksProxyPassword);
        }

        request.Proxy = proxy;
    }

    /// <summary>
    /// Chooses between a bearer-style header and NetworkCredential, then adds the EWS impersonation
    /// header when a user is found.
    /// </summary>
    private void ApplyCredentials() {
        string impersonatedUser, domain, user; int separator;
        SmtpAuthType authType = server.AuthType;
        
        // AUTH_AUTO becomes XOAUTH2 for Graph and Gmail, the two token-based APIs; for other
        // protocols it stays as is and takes the NetworkCredential branch.
        if (authType == SmtpAuthType.AUTH_AUTO) {
            if (server.Protocol == ServerProtocol.MsGraphApi || server.Protocol == ServerProtocol.GmailApi) {
                authType = SmtpAuthType.XOAUTH2;
            }
        }

        // With XOAUTH2, server.Password holds the access token and is formatted into the
        // authorization header value.
        if (authType == SmtpAuthType.XOAUTH2) {
            request.Headers.Add(wcymdtx.zgnkpfjh(56871), string.Format(wcymdtx.zgnkpfjh(56881), server.Password));
            request.PreAuthenticate = true;
        }
        else {
            domain = "";
            user = server.User;
            // A user name containing the separator is split: the part before becomes the domain
            // and the rest the user; without it no domain is passed.
            separator = user.IndexOf(wcymdtx.zgnkpfjh(55773));
            if(separator!= -1) {
                domain = user.Substring(0, separator);
                user = user.Substring(separator + 1);
            }

            request.Credentials = domain.Length == 0 ? new NetworkCredential(user, server.Password) : new NetworkCredential(user, server.Password, domain);
        }

        if(server.Protocol == ServerProtocol.ExchangeEWS) {
            impersonatedUser = GetImpersonatedUser();
            if (impersonatedUser.Length > 0) {
                request.Headers.Add(wcymdtx.zgnkpfjh(55763), impersonatedUser);
            }
        }
    }

    /// <summary>
    /// Sums the attachment sizes and compares them with 2 MiB, and as a side effect resets
    /// totalBytes to the summed encoded attachment lengths for later progress reports.
    /// </summary>
    private bool HasLargeAttachments() {
        MimePartCollection parts;    int attachmentSize, i;    object part;
        totalBytes = 0;
        parts = mail.MimeParts;
        attachmentSize = 0;
        for (i = 0; i < parts.Count; i++) {
            part = parts[i];
            if (part is Attachment) {
                attachmentSize += (part as Attachment).zhuixkvo;
                totalBytes += (part as Attachment).EncodedLength;
            }
        }

        // The limit applies to the sum: two 1.5 MiB attachments give 3 MiB and select the session
        // path, even though neither alone needs a session upload.
        return attachmentSize > LargeAttachmentSize;
    }

    /// <summary>
    /// Builds a Graph draft without attachments, adds each attachment (session upload for those
    /// over 2 MiB, a single POST for the rest), then sends the draft unless saveOnly is set.
    /// </summary>
    private void SendWithUploadSession(bool saveOnly) {
        byte[] content;    MimePartCollection parts; int i; object part; string messageId;
        try {
            ConfigureSecurityProtocols();
            content = Encoding.UTF8.GetBytes(Convert.ToBase64String(mail.GetContentWithoutAttachment()));
            totalBytes += content.Length;
            // Adds 1024 bytes of headroom on top of the draft body and attachment lengths counted
            // by HasLargeAttachments.
            totalBytes += 1024;
            sentBytes = 0;
            messageId = CreateDraft(content);
            parts = mail.MimeParts;
            Attachment attachment;
            for (i = 0; i < parts.Count; i++) {
                part = parts[i];
                if (part is Attachment) {
                    attachment = part as Attachment;
                    // Here the limit is per attachment, so small parts still go through
                    // AddAttachment when the total triggered this path.
                    if (attachment.zhuixkvo > LargeAttachmentSize) {
                        UploadLargeAttachment(attachment, messageId);
                    }
                    else {
                        AddAttachment(part as Attachment, messageId);
                    }
                }
            }

            if (!saveOnly) {
                SendDraft(messageId);
            }

            client.zmyvmqyi(totalBytes, totalBytes);
        }
        catch (SmtpTerminatedException)
        {
            if (request != null)
            {
                request.Abort();
            }
            throw;
        }
        catch (WebException ex) {
            HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Creates an upload session for one attachment, then PUTs its raw bytes in 1 MiB chunks to the
    /// returned upload URL; each chunk's range header holds the first index, last index and total
    /// length.
    /// </summary>
    private void UploadLargeAttachment(Attachment attachment, string messageId) {
        string uri, contentId, description; string uploadUri; int remaining, offset; byte[] content, body, chunk;

        uri = string.Format(wcymdtx.zgnkpfjh(55609), GetGraphBaseUri(), messageId);
        CreateRequest(uri);
        contentId = attachment.ContentID;
        content = attachment.UnencodeContent;
        if (string.IsNullOrEmpty(contentId)) {
            description = string.Format(wcymdtx.zgnkpfjh(55426), attachment.Name, content.Length);
        }
        else {
            description = string.Format(wcymdtx.zgnkpfjh(55396), attachment.Name, contentId, content.Length);
        }
        body = Encoding.UTF8.GetBytes(description);
        WriteRequestBody(wcymdtx.zgnkpfjh(56275), wcymdtx.zgnkpfjh(56314), body);
        // The upload URL is read from a field of the session reply's JSON.
        uploadUri = EASendMail.SimpleJsonParser.GetJsonString(ReadResponse(), wcymdtx.zgnkpfjh(56195));

        remaining = content.Length;
        offset = 0;
        // Each chunk is a new request, since the body of an HttpWebRequest can be written once;
        // for chunk 2 of 2500000 bytes the range is 1048576 to 2097151 of 2500000.
        while (remaining>0) {
            int size;
            if (remaining <= UploadChunkSize) {
                size = remaining;
            }
            else {
                size = UploadChunkSize;
            }

            chunk = new byte[size];
            Buffer.BlockCopy(content, offset, chunk, 0, size);
            client.zfooctyy.zdfwxbka(string.Format(wcymdtx.zgnkpfjh(56244), uploadUri));
            // Chunk requests get timeouts and proxy but not ApplyCredentials, so no authorization
            // header or NetworkCredential is added to them.
            request = WebRequest.Create(uploadUri) as HttpWebRequest;
            request.Timeout = client.Timeout * 1000;
            request.ReadWriteTimeout = client.Timeout * 1000;
            ApplyProxy();
            request.Headers.Set(wcymdtx.zgnkpfjh(56154), string.Format(wcymdtx.zgnkpfjh(56172), offset, offset + size - 1, content.Length));
            WriteRequestBody(wcymdtx.zgnkpfjh(56186), wcymdtx.zgnkpfjh(56066), chunk);
            ReadResponse();

            remaining -= size;
            offset += size;
        }
    }

    /// <summary>
    /// Adds an attachment of 2 MiB or less to the draft in one POST, with its bytes base64-encoded
    /// inside the formatted body and the content ID included only when set.
    /// </summary>
    private void AddAttachment(Attachment attachment, string messageId) {
        string description, uri, encodedContent, contentId ;
        byte[] body;
        
        uri = string.Format(wcymdtx.zgnkpfjh(56116), GetGraphBaseUri(), messageId);
        CreateRequest(uri);
        encodedContent = System.Convert.ToBase64String(attachment.UnencodeContent);
        contentId = attachment.ContentID;
        if (string.IsNullOrEmpty(contentId)) {
            description = string.Format(wcymdtx.zgnkpfjh(56018), attachment.Name,encodedContent);
        }
        else {
            description = string.Format(wcymdtx.zgnkpfjh(55879), attachment.Name, contentId, encodedContent);
        }
        body = Encoding.UTF8.GetBytes(description);
        WriteRequestBody(wcymdtx.zgnkpfjh(50634), wcymdtx.zgnkpfjh(50629), body);
        ReadResponse();
    }

    /// <summary>
    /// Posts the given body to create a Graph draft and returns the message id read from the
    /// reply's JSON; later attachment and send URIs are built from that id.
    /// </summary>
    private string CreateDraft(byte[] content) {
        string uri, messageId;
        uri = string.Format(wcymdtx.zgnkpfjh(50644), GetGraphBaseUri());
        CreateRequest(uri);
        WriteRequestBody(wcymdtx.zgnkpfjh(50664), wcymdtx.zgnkpfjh(50659), content);
        messageId = EASendMail.SimpleJsonParser.GetJsonString(ReadResponse(), wcymdtx.zgnkpfjh(50680));
        return messageId;
    }

    /// <summary>
    /// Sends an existing draft by id with an empty body.
    /// </summary>
    private void SendDraft(string messageId) {
        string uri;
        uri = string.Format(wcymdtx.zgnkpfjh(50677), GetGraphBaseUri(), messageId);
        CreateRequest(uri);
        request.Method = wcymdtx.zgnkpfjh(50560);
        // ContentLength 0 with no request stream opened, so ReadResponse goes straight to getting
        // the reply.
        request.ContentLength = 0;
        ReadResponse();
    }

    /// <summary>
    /// Sets method, type and length, then streams the body with WriteWithTotalProgress so the
    /// progress bar covers the whole multi-request transfer.
    /// </summary>
    private void WriteRequestBody(string method, string contentType, byte[] body) {
        IAsyncResult result; Stream stream;

        request.Method = method;
        request.ContentType = contentType;
        request.ContentLength = body.Length;
        reportProgress = true;
        client.zfooctyy.zdfwxbka(string.Format(wcymdtx.zgnkpfjh(50602), body.Length));
        result = request.BeginGetRequestStream(null, null);
        WaitForCompletion(result);
        // The client's two start callbacks fire after the first request stream is ready and not
        // for later requests of the same transfer.
        if (!transferStarted) {
            client.zmyvmqxz();
            client.zmyvmqye();
            transferStarted = true;
        }
        stream = request.EndGetRequestStream(result);
        try {
            WriteWithTotalProgress(body, stream);
        }
        finally {
            if(stream != null) {
                ((IDisposable)stream).Dispose();
            }
        }
    }

    /// <summary>
    /// Chooses method and content type by protocol for the single-request send, writes the
    /// BuildRequestBody bytes and reports progress against this body's own length.
    /// </summary>
    private void WriteMessageBody() {
        IAsyncResult result; Stream stream; byte[] body;

        if (server.Protocol == ServerProtocol.ExchangeEWS) {
            request.Method = wcymdtx.zgnkpfjh(50431);
            request.ContentType = wcymdtx.zgnkpfjh(50732);
        }
        else if (server.Protocol == ServerProtocol.MsGraphApi) {
            request.Method = wcymdtx.zgnkpfjh(50431);
            request.ContentType = wcymdtx.zgnkpfjh(50723);
        }
        else if (server.Protocol == ServerProtocol.GmailApi) {
            request.Method = wcymdtx.zgnkpfjh(50431);
            request.ContentType = wcymdtx.zgnkpfjh(50744);
        }
        else if (server.Protocol == ServerProtocol.ExchangeWebDav) {
            request.Method = wcymdtx.zgnkpfjh(49609);
            request.ContentType = wcymdtx.zgnkpfjh(50744);
        }
        else {
            request.ContentType = wcymdtx.zgnkpfjh(49605);
        }

        body = BuildRequestBody();
        request.ContentLength = body.Length;
        reportProgress = true;
        client.zfooctyy.zdfwxbka(string.Format(wcymdtx.zgnkpfjh(49635), body.Length));
        result = request.BeginGetRequestStream(null, null);
        WaitForCompletion(result);
        // Unlike WriteRequestBody, the start callbacks run every time here, because this path
        // makes one body request per send.
        client.zmyvmqxz();
        client.zmyvmqye();
        stream = request.EndGetRequestStream(result);
        try {
            WriteWithProgress(body, stream);
        }
        finally {
            if (stream != null) {
                ((IDisposable)stream).Dispose();
            }
        }
    }

    /// <summary>
    /// Writes data in 8191-byte chunks, adding each chunk to the shared sentBytes and reporting it
    /// against totalBytes.
    /// </summary>
    private void WriteWithTotalProgress(byte[] data, Stream stream) {
        int offset,remaining,chunkSize; IAsyncResult result;
        remaining = data.Length;
        chunkSize = WriteChunkSize;
        offset = 0;
        while (remaining > 0) {
            int size;
            if (remaining > chunkSize) size = chunkSize; else size = remaining;
            result = stream.BeginWrite(data, offset, size, null, null);
            WaitForCompletion(result);
            stream.EndWrite(result);
            // sentBytes carries over between calls, so progress keeps rising across draft,
            // attachments and chunks instead of restarting.
            sentBytes += size;
            if (reportProgress) {
                client.zmyvmqyi(sentBytes, totalBytes);
            }

            offset += size;
            remaining -= size;
        }
    }

    /// <summary>
    /// Same chunked write as WriteWithTotalProgress, but reports bytes written so far against this
    /// buffer's length only.
    /// </summary>
    private void WriteWithProgress(byte[] data, Stream stream) {
        int remaining, chunkSize, offset, written; IAsyncResult result;
        written = 0;
        remaining = data.Length;
        chunkSize = WriteChunkSize;
        offset = 0;
        while (remaining > 0) {
            int size;
            if (remaining > chunkSize) size = chunkSize; else size = remaining;
            result = stream.BeginWrite(data, offset, size, null, null);
            WaitForCompletion(result);
            stream.EndWrite(result);
            written += size;
            if (reportProgress) {
                client.zmyvmqyi(written, data.Length);
            }

            offset += size;
            remaining -= size;
        }
    }

    /// <summary>
    /// Waits for the response under the client timeout and returns its body as text, disposing both
    /// the stream and the response.
    /// </summary>
    private string ReadResponse() {
        IAsyncResult result; WebResponse response; Stream stream;
        result = request.BeginGetResponse(null, null);
        WaitForCompletion(result);
        response = request.EndGetResponse(result);
        try {
            stream = response.GetResponseStream();
            try {
                return ReadStreamAsString(stream);
            }
            finally {
                if (stream != null) {
                    ((IDisposable)stream).Dispose();
                }
            }
        }
        finally {
            if (response != null) {
                ((IDisposable)response).Dispose();
            }
        }
    }

    /// <summary>
    /// Reads the stream in 1024-byte reads until a read returns 0 and decodes it as UTF-8.
    /// </summary>
    private string ReadStreamAsString(Stream stream) {
        IAsyncResult result;    StringBuilder text;    byte[] buffer;    int read = 0;
        // One Decoder is kept across reads, so a multi-byte UTF-8 character split between two
        // reads is decoded correctly instead of becoming replacement characters.
        Decoder decoder = Encoding.UTF8.GetDecoder();
        text = new StringBuilder();
        do
        {
            buffer = new byte[1025];
            result = stream.BeginRead(buffer, 0, 1024, null, null);
            WaitForCompletion(result);
            read = stream.EndRead(result);
            if (read > 0)
            {
                char[] chars = new char[decoder.GetCharCount(buffer, 0, read)];
                decoder.GetChars(buffer, 0, read, chars, 0);
                text.Append(chars);
            }
        } while (read > 0);
        return text.ToString();
    }

    /// <summary>
    /// Builds the single-request body: EWS wraps the message in an XML request with the
    /// impersonated user and the SaveCopy flag, Graph sends base64 text, and Gmail and WebDAV send
    /// the bytes unchanged. rawContent takes precedence over mail in each case.
    /// </summary>
    private byte[] BuildRequestBody() {
        string authUser; ServerProtocol protocol = server.Protocol; bool saveMime = client.SaveCopy;
        if (protocol == ServerProtocol.ExchangeEWS) {
            authUser = GetImpersonatedUser();
            return Encoding.UTF8.GetBytes(rawContent == null ? zwcymdta.zwumnaoi(mail, authUser, saveMime) : zwcymdta.zwumnaoj(rawContent, authUser, saveMime));
        }
        else if (protocol == ServerProtocol.MsGraphApi) {
            return Encoding.UTF8.GetBytes(Convert.ToBase64String(rawContent == null ? mail.EncodedContent : rawContent));
        }
        else {
            return rawContent != null ? rawContent : mail.EncodedContent;
        }
    }

    /// <summary>
    /// Returns the configured EWS impersonated user. If that is empty and XOAUTH2 is used, it falls
    /// back to server.User only when the token payload has neither of the two claims read. In every
    /// other case the result is empty.
    /// </summary>
    private string GetImpersonatedUser() {
        string authUser;

        authUser = server.EWSImpersonatedUser;
        if(authUser.Length == 0) {
            if (server.AuthType == SmtpAuthType.XOAUTH2) {
                string jsontoken = EASendMail.SimpleJsonParser.DecodeJwtPlayload(server.Password);
                string tokenUser = EASendMail.SimpleJsonParser.GetJsonValue(jsontoken, wcymdtx.zgnkpfjh(49565))
                    .Trim(wcymdtx.zgnkpfjh(49561).ToCharArray());
                string tokenName = EASendMail.SimpleJsonParser.GetJsonValue(jsontoken, wcymdtx.zgnkpfjh(49556))
                    .Trim(wcymdtx.zgnkpfjh(49561).ToCharArray());
                
                // If the token has either claim, authUser stays empty and no impersonation header
                // or address is used.
                if (tokenUser.Length == 0 && tokenName.Length == 0) {
                    authUser = server.User;
                }
            }
        }

        return authUser;
    }

    /// <summary>
    /// Polls the async operation every 100 ms, calling client.zmyvmqyd between polls, and throws a
    /// Timeout WebException once client.Timeout seconds have passed; with a 30-second timeout,
    /// about 300 polls can run.
    /// </summary>
    private void WaitForCompletion(IAsyncResult result) {
        DateTime start = DateTime.Now;
        while (!result.AsyncWaitHandle.WaitOne(100)) {
            if (start.AddSeconds(client.Timeout) < DateTime.Now)
                throw new WebException(wcymdtx.zgnkpfjh(49420), WebExceptionStatus.Timeout);

            client.zmyvmqyd();
        }
    }

    /// <summary>
    /// Default request URI per protocol; an unlisted protocol throws ArgumentException.
    /// </summary>
    private string GetServiceUri() {
        switch (server.Protocol) {
            case ServerProtocol.ExchangeEWS:
                return GetEwsUri();
            case ServerProtocol.ExchangeWebDav:
                return GetWebDavMailboxUri();
            case ServerProtocol.GmailApi:
                return GetGmailUri();
            case ServerProtocol.MsGraphApi:
                return GetGraphSendUri();
            default:
                throw new ArgumentException(wcymdtx.zgnkpfjh(49371));
        }
    }

    /// <summary>
    /// Builds the EWS URI from server.Server, appending a path when a marker is absent and adding a
    /// scheme prefix, chosen by connect type, when the URI does not already start with one.
    /// </summary>
    private string GetEwsUri() {
        string uri;
        
        uri = server.Server;
        if(uri.IndexOf(wcymdtx.zgnkpfjh(49312)) == -1) {
            uri += wcymdtx.zgnkpfjh(49228);
        }
        if (string.Compare(uri, 0, wcymdtx.zgnkpfjh(49241), 0, wcymdtx.zgnkpfjh(49241).Length)!=0) {
            if(server.ConnectType != SmtpConnectType.ConnectNormal) {
                uri = wcymdtx.zgnkpfjh(49260) + uri;
            }
            else {
                uri = wcymdtx.zgnkpfjh(49236) + uri;
            }
        }

        return uri;
    }

    /// <summary>
    /// Builds the WebDAV mailbox URI like GetEwsUri and appends the mailbox name, taken from Alias
    /// if set, else User.
    /// </summary>
    private string GetWebDavMailboxUri() {
        string uri, mailbox;    int separator;
        uri = server.Server;
        if (uri.IndexOf(wcymdtx.zgnkpfjh(49251)) == -1) {
            uri += wcymdtx.zgnkpfjh(49249);
        }
        if (string.Compare(uri, 0, wcymdtx.zgnkpfjh(49270), 0, wcymdtx.zgnkpfjh(49270).Length) != 0) {
            if (server.ConnectType != SmtpConnectType.ConnectNormal) {
                uri = wcymdtx.zgnkpfjh(49161) + uri;
            }
            else {
                uri = wcymdtx.zgnkpfjh(49265) + uri;
            }
        }

        // When the name has the separator, only the part after it is kept.
        mailbox = server.Alias.Length > 0 ? server.Alias : server.User;
        separator = mailbox.IndexOf(wcymdtx.zgnkpfjh(49152));
        if (separator!= -1) {
            mailbox = mailbox.Substring(separator + 1);
        }

        uri += mailbox;
        return uri;
    }

    /// <summary>
    /// Graph base URI: a default formatted with the user when Server is empty, a special form when
    /// Server matches a fixed value ignoring case, and otherwise Server, completed with a user path
    /// and a prefix as needed.
    /// </summary>
    private string GetGraphBaseUri() {
        string uri, username;

        uri = server.Server;

        // The user part is Alias when set, else User; the same choice is repeated in each branch
        // below.
        if (uri.Length == 0) {
            username = string.IsNullOrEmpty(server.Alias) ? server.User : server.Alias;
            return string.Format(wcymdtx.zgnkpfjh(49182), username);
        }

        if (string.Compare(uri, wcymdtx.zgnkpfjh(50127), true) == 0) {
            username = string.IsNullOrEmpty(server.Alias) ? server.User : server.Alias;
            return string.Format(wcymdtx.zgnkpfjh(50146), uri, username);
        }

        if (uri.IndexOf(wcymdtx.zgnkpfjh(50169)) == -1) {
            username = string.IsNullOrEmpty(server.Alias) ? server.User : server.Alias;
            uri += string.Format(wcymdtx.zgnkpfjh(50167), username);
        }

        if (string.Compare(uri, 0, wcymdtx.zgnkpfjh(50054), 0, wcymdtx.zgnkpfjh(50054).Length) != 0) {
            uri = wcymdtx.zgnkpfjh(50049) + uri;
        }

        // A URI ending with the fixed suffix, ignoring case, is trimmed so the formats built on
        // the base URI can add their own path.
        if(uri.Length > wcymdtx.zgnkpfjh(50072).Length) {
            if(string.Compare(uri, uri.Length - wcymdtx.zgnkpfjh(50072).Length, wcymdtx.zgnkpfjh(50072), 0, wcymdtx.zgnkpfjh(50072).Length, true) == 0) {
                uri = uri.Substring(0, uri.Length - wcymdtx.zgnkpfjh(50094).Length);
            }
        }
        return uri;
    }

    private string GetGraphSendUri() {
        return string.Format(wcymdtx.zgnkpfjh(49859), GetGraphBaseUri());
    }

    /// <summary>
    /// Gmail URI: a fixed default when Server is empty, otherwise Server completed with a path and
    /// a prefix when those are missing.
    /// </summary>
    private string GetGmailUri() {
        string uri;

        uri = server.Server;

        if (uri.Length == 0) {
            return wcymdtx.zgnkpfjh(49846);
        }

        if (uri.IndexOf(wcymdtx.zgnkpfjh(49667)) == -1) {
            uri += wcymdtx.zgnkpfjh(49665);
        }

        if (string.Compare(uri, 0, wcymdtx.zgnkpfjh(52680), 0, wcymdtx.zgnkpfjh(52680).Length) != 0) {
            uri = wcymdtx.zgnkpfjh(52675) + uri;
        }

        return uri;
    }
}
