/*
 * Sends a message over HTTP to Exchange EWS, Exchange WebDAV, Microsoft Graph or the Gmail API, or
 * saves it as a Graph draft. A factory builds an instance from either a mail object or raw MIME
 * bytes. Send then picks a path by protocol: one request to a service URL, a WebDAV PUT followed
 * by a MOVE, or a Graph upload session that creates the message without attachments, adds each
 * attachment and then sends it. Every step replaces the shared request field, and every
 * asynchronous call is waited on through WaitForCompletion, which enforces the client timeout and
 * raises idle events. Responses and errors are written to the client's session state, and HTTP
 * error bodies and EWS error codes surface as SmtpServerException.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// The factories set either mail or rawContent, not both, and every helper reads and replaces the
/// one live HttpWebRequest held in request.
/// </summary>
internal class HttpMailClient {

    /// <summary>
    /// Request bodies are written in blocks of at most this many bytes, with a timeout-checked wait
    /// and an optional progress event after each block.
    /// </summary>
    private const int WriteBlockSize = 8191;
    /// <summary>
    /// 2,097,152 bytes, compared against unencoded attachment lengths: first against their sum to
    /// choose the upload-session path, then against each attachment to choose chunked or
    /// single-request upload.
    /// </summary>
    private const int LargeAttachmentThreshold = 2097152;
    /// <summary>
    /// Each PUT in a Graph upload session carries at most 1,048,576 bytes.
    /// </summary>
    private const int UploadChunkSize = 1048576;
    /// <summary>
    /// Expected byte count for progress events during a Graph upload session or draft save.
    /// HasLargeAttachments resets it, and the send paths add to it before any data goes out.
    /// </summary>
    private int totalBytes;
    /// <summary>
    /// Running count of bytes written across all requests of one upload session or draft save,
    /// reported against totalBytes.
    /// </summary>
    private int sentBytes;
    private EASendMail.SmtpClient client;
    private EASendMail.SmtpMail mail;
    private EASendMail.SmtpServer server;
    /// <summary>
    /// Replaced by each CreateRequest call and each chunk upload, so the Abort calls in the catch
    /// blocks reach only the most recent request.
    /// </summary>
    private System.Net.HttpWebRequest request;
    private byte[] rawContent;
    /// <summary>
    /// Gates progress events in both write loops. It is switched off for the WebDAV search so those
    /// bytes are not reported as mail data.
    /// </summary>
    private bool reportProgress;
    /// <summary>
    /// Lets WriteRequestData raise Connected and Authorized only once across the several requests
    /// of an upload session. It is cleared before each session starts.
    /// </summary>
    private bool connectedRaised;
    /// <summary>
    /// Private, so instances come only from the two factories, which validate the protocol first.
    /// </summary>
    private HttpMailClient()
    {
    }

    /// <summary>
    /// Wraps a mail object for any non-SMTP protocol, including WebDAV. SaveAsDraft needs an
    /// instance from this factory because it reads the mail's parts and content.
    /// </summary>
    public static HttpMailClient Create(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail)
    {
        HttpMailClient httpClient = new HttpMailClient();
        if (server.Protocol == EASendMail.ServerProtocol.SMTP)
        {
            throw new ArgumentException("HttpMailClient doesn't support SMTP protocol");
        }
        httpClient.client = client;
        httpClient.server = server;
        httpClient.mail = mail;
        return httpClient;
    }

    /// <summary>
    /// Raw MIME content is accepted only for EWS, Graph and Gmail. The mail field stays null, so
    /// Send skips the upload-session path and the request body is built from these bytes.
    /// </summary>
    public static HttpMailClient CreateFromRawContent(EASendMail.SmtpClient client, EASendMail.SmtpServer server, byte[] content)
    {
        HttpMailClient httpClient = new HttpMailClient();
        if (server.Protocol == EASendMail.ServerProtocol.SMTP || server.Protocol == EASendMail.ServerProtocol.ExchangeWebDav)
        {
            throw new ArgumentException("HttpMailClient doesn't support SMTP/WebDAV protocol");
        }
        httpClient.client = client;
        httpClient.server = server;
        httpClient.rawContent = content;
        return httpClient;
    }

    /// <summary>
    /// Works only under Graph. With the session-file option on and attachments over the threshold,
    /// it creates the message through an upload session without sending it. Otherwise it posts the
    /// whole base64 MIME as a single draft.
    /// </summary>
    public void SaveAsDraft()
    {
        if (this.server.Protocol != EASendMail.ServerProtocol.MsGraphApi)
        {
            throw new Exception("Current protocol doesn't support this method, only Graph Api supports SaveAsDraft.");
        }
        if (this.server.Protocol == EASendMail.ServerProtocol.MsGraphApi)
        {
            if (this.client.UseSessionFileInGraphApi)
            {
                if (this.HasLargeAttachments())
                {
                    // Cleared so that the first request of this session raises Connected and
                    // Authorized.
                    this.connectedRaised = false;
                    this.SendWithUploadSession(true);
                    return;
                }
            }
        }
        this.SaveDraftMessage();
    }

    /// <summary>
    /// Posts the full MIME message, base64-encoded, to the Graph messages endpoint, which creates
    /// it without sending. The body length is added to whatever totalBytes already holds, which
    /// includes attachment sizes when HasLargeAttachments has run.
    /// </summary>
    private void SaveDraftMessage()
    {
        try
        {
            byte[] content = Encoding.UTF8.GetBytes(Convert.ToBase64String(this.mail.EncodedContent));
            this.totalBytes += content.Length;
            this.sentBytes = 0;
            this.CreateGraphMessage(content);
            // Passing equal values reports completion, whatever sentBytes reached.
            this.client.RaiseSendingDataStream(this.totalBytes, this.totalBytes);
        }
        catch (EASendMail.SmtpTerminatedException)
        {
            // The caller cancelled the operation, so the request in flight is aborted before the
            // exception is passed on.
            if (this.request != null)
            {
                this.request.Abort();
            }
            throw;
        }
        catch (System.Net.WebException ex)
        {
            // HandleWebException throws SmtpServerException for an HTTP error response with a
            // body. When it returns instead, the original WebException is rethrown.
            this.HandleWebException(ref ex);
            throw;
        }
    }

    public void Send()
    {
        // Records the server settings in the session log before any connection is opened.
        this.client._sessionState.WriteSection(this.server.ToConversationString());
        if (this.server.Protocol == EASendMail.ServerProtocol.ExchangeWebDav)
        {
            this.SendByWebDav();
            return;
        }
        if (this.server.Protocol == EASendMail.ServerProtocol.MsGraphApi)
        {
            // The mail null check excludes raw-content instances, which have no MIME parts to
            // inspect. The upload session is used only when the session-file option is set and the
            // total unencoded attachment size exceeds 2,097,152 bytes.
            if (this.client.UseSessionFileInGraphApi && this.mail != null && this.HasLargeAttachments())
            {
                this.connectedRaised = false;
                this.SendWithUploadSession(false);
                return;
            }
        }
        try
        {
            // An empty URL makes CreateRequest target the protocol's service URL. The method,
            // content type and body are then set by WriteMailContent.
            this.CreateRequest("");
            this.WriteMailContent();
            this.HandleResponse(this.ReadResponse());
        }
        catch (EASendMail.SmtpTerminatedException)
        {
            if (this.request != null)
            {
                this.request.Abort();
            }
            throw;
        }
        catch (System.Net.WebException ex)
        {
            this.HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Stores the message as a new .eml item under the Drafts folder with PUT, then MOVEs that item
    /// to the mailbox's submission path so the server sends it.
    /// </summary>
    private void SendByWebDav()
    {
        try
        {
            // A failed or empty drafts lookup falls back to a Drafts folder directly under the
            // mailbox URL.
            string itemUrl = this.TryGetDraftsFolder();
            if (string.IsNullOrEmpty(itemUrl))
            {
                string mailboxUrl = this.GetWebDavMailboxUrl();
                // The item name is a new GUID, so each send creates a separate item instead of
                // overwriting an earlier one.
                itemUrl = string.Format("{0}/Drafts/{1}.eml", mailboxUrl, Guid.NewGuid().ToString());
            }
            else
            {
                itemUrl = string.Format("{0}/{1}.eml", itemUrl, Guid.NewGuid().ToString());
            }
            this.CreateRequest(itemUrl);
            this.ApplyWebDavHeaders();
            this.WriteMailContent();
            this.HandleResponse(this.ReadResponse());
            string destination = string.Format("{0}/##DavMailSubmissionURI##/", this.GetWebDavMailboxUrl());
            // Each HttpWebRequest serves only one response, so the MOVE needs a fresh request for
            // the same item URL.
            this.CreateRequest(itemUrl);
            this.ApplyWebDavHeaders();
            this.request.Method = "MOVE";
            this.request.Headers.Add("Destination", destination);
            // The MOVE has no body; reading the response sends it and checks the result.
            this.HandleResponse(this.ReadResponse());
        }
        catch (EASendMail.SmtpTerminatedException)
        {
            if (this.request != null)
            {
                this.request.Abort();
            }
            throw;
        }
        catch (System.Net.WebException ex)
        {
            this.HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Writes the SEARCH body with progress events suppressed and returns the response text.
    /// reportProgress is turned off before the write loop runs.
    /// </summary>
    private string PostSearchRequest(byte[] data)
    {
        this.request.ContentLength = data.Length;
        System.IAsyncResult result = this.request.BeginGetRequestStream(null, null);
        this.WaitForCompletion(result);
        this.reportProgress = false;
        using (System.IO.Stream stream = this.request.EndGetRequestStream(result))
        {
            this.WriteData(data, stream);
        }
        return this.ReadResponse();
    }

    /// <summary>
    /// Only WebException and XmlException are treated as a missing drafts folder and turned into an
    /// empty string. Any other exception, such as SmtpTerminatedException, propagates.
    /// </summary>
    private string TryGetDraftsFolder()
    {
        try
        {
            return this.GetDraftsFolder();
        }
        catch (System.Net.WebException)
        {
        }
        catch (System.Xml.XmlException)
        {
        }
        return string.Empty;
    }

    private void ApplyWebDavHeaders()
    {
    }

    private string GetDraftsFolder()
    {
        string mailboxUrl = this.GetWebDavMailboxUrl();
        // Single quotes are doubled first because the mailbox URL sits inside a quoted SQL
        // literal. The result is then XML-escaped because the query is embedded in an XML body.
        string scope = System.Security.SecurityElement.Escape(mailboxUrl.Replace("'", "''"));
        string query = "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"urn:schemas:httpmail:drafts\" FROM SCOPE('shallow traversal of \"" + scope + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' </a:sql></a:searchrequest>";
        this.CreateRequest(mailboxUrl);
        this.ApplyWebDavHeaders();
        this.request.Method = "SEARCH";
        this.request.ContentType = "text/xml";
        // Sends a Range header of rows=1-1, asking for the first result row only.
        this.request.AddRange("rows", 1, 1);
        byte[] data = Encoding.UTF8.GetBytes(query);
        string response = this.PostSearchRequest(data);
        return this.ParseDraftsFolder(response);
    }

    /// <summary>
    /// The text of the httpmail drafts property in the first response's propstat is the drafts
    /// folder URL.
    /// </summary>
    private string ParseDraftsFolder(string response)
    {
        System.Xml.XmlDocument b = new System.Xml.XmlDocument();
        b.LoadXml(response);
        System.Xml.XmlNamespaceManager a = new System.Xml.XmlNamespaceManager(b.NameTable);
        a.AddNamespace("a", "DAV:");
        a.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
        a.AddNamespace("d", "urn:schemas:httpmail:");
        // Returns an empty string if the response holds no drafts property.
        System.Xml.XmlNode node = b.DocumentElement.SelectSingleNode("a:response/a:propstat/a:prop/d:drafts", a);
        return node == null ? string.Empty : node.InnerText;
    }

    /// <summary>
    /// Always logs the exception message. Only a ProtocolError whose response stream is readable is
    /// converted into SmtpServerException; timeouts, connection failures and similar errors return
    /// to the caller unchanged.
    /// </summary>
    private void HandleWebException(ref System.Net.WebException ex)
    {
        this.client._sessionState.WriteException(ex.Message);
        if (ex.Status == System.Net.WebExceptionStatus.ProtocolError)
        {
            System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)ex.Response;
            using (System.IO.Stream stream = response.GetResponseStream())
            {
                if (stream != null)
                {
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(stream, Encoding.UTF8))
                    {
                        string body = streamReader.ReadToEnd();
                        if (!string.IsNullOrEmpty(body))
                        {
                            this.client._sessionState.WriteSection(body);
                        }
                        if (body == null)
                        {
                            body = "";
                        }
                        // The code is the numeric HTTP status, for example "401". The message
                        // joins the WebException text with the response body.
                        throw new EASendMail.SmtpServerException(string.Format("{0}", (int)response.StatusCode), string.Format("{0} {1}", ex.Message, body));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Logs the raw response. For EWS it also checks the CreateItem response code, which can throw
    /// before the success message is logged.
    /// </summary>
    private void HandleResponse(string response)
    {
        this.client._sessionState.WriteServer(response);
        if (this.server.Protocol == EASendMail.ServerProtocol.ExchangeEWS)
        {
            this.CheckEwsResponse(response);
        }
        this.client._sessionState.WriteVerbose("The email has been submitted to server successfully, task completed.");
    }

    /// <summary>
    /// Parses the EWS SOAP response and throws SmtpServerException unless the CreateItem
    /// ResponseCode means success.
    /// </summary>
    private void CheckEwsResponse(string response)
    {
        System.Xml.XmlDocument f = new System.Xml.XmlDocument();
        f.LoadXml(response);
        System.Xml.XmlNamespaceManager a = new System.Xml.XmlNamespaceManager(f.NameTable);
        a.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
        a.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
        a.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
        System.Xml.XmlNode b = f.DocumentElement;
        System.Xml.XmlNode node = b.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode", a);
        // A response with no ResponseCode element is treated as success.
        string code = "NoError";
        if (node != null)
        {
            code = node.InnerText.Trim("\r\n \t".ToCharArray());
        }
        // Compares at most the first seven characters against NoError, ignoring case, so
        // surrounding whitespace has already been trimmed away.
        if (string.Compare(code, 0, "NoError", 0, "NoError".Length, true) == 0)
        {
            return;
        }
        node = b.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", a);
        // Used when the error response has no MessageText element.
        string message = "Server Error";
        if (node != null)
        {
            message = node.InnerText;
        }
        throw new EASendMail.SmtpServerException(code, message);
    }

    /// <summary>
    /// Builds a fresh request for the given URL, or for the protocol's service URL when the URL is
    /// empty. The client timeout is in seconds and is converted to milliseconds, so 30 becomes
    /// 30000 for both the connect and read-write timeouts.
    /// </summary>
    private void CreateRequest(string url = "")
    {
        string a = string.IsNullOrEmpty(url) ? this.GetServiceUrl() : url;
        this.client._sessionState.WriteVerbose(string.Format("Connecting {0} ...", a));
        this.request = System.Net.WebRequest.Create(a) as System.Net.HttpWebRequest;
        this.request.Timeout = this.client.Timeout * 1000;
        this.request.ReadWriteTimeout = this.client.Timeout * 1000;
        this.ApplyProxy();
        this.ApplyCredentials();
    }

    private void ApplyProxy()
    {
        // A non-HTTP proxy protocol or an empty proxy host leaves the request's default proxy in
        // place; an HTTP proxy is given to WebProxy.
        if (this.server.ProxyProtocol != EASendMail.SocksProxyProtocol.Http || this.server.SocksProxyServer.Length == 0)
        {
            return;
        }
        // Credentials are attached to the proxy only when both the proxy user and the proxy
        // password are non-empty.
        System.Net.WebProxy a = new System.Net.WebProxy(this.server.SocksProxyServer, this.server.SocksProxyPort);
        if (this.server.SocksProxyUser.Length > 0)
        {
            if (this.server.SocksProxyPassword.Length > 0)
            {
                a.Credentials = new System.Net.NetworkCredential(this.server.SocksProxyUser, this.server.SocksProxyPassword);
            }
        }
        this.request.Proxy = a;
    }

    /// <summary>
    /// Under AuthAuto, Graph and Gmail are switched to OAuth. The OAuth path sends the password
    /// field as a Bearer token; every other auth type uses NetworkCredential.
    /// </summary>
    private void ApplyCredentials()
    {
        EASendMail.SmtpAuthType authType = this.server.AuthType;
        if (authType == EASendMail.SmtpAuthType.AuthAuto)
        {
            if (this.server.Protocol == EASendMail.ServerProtocol.MsGraphApi || this.server.Protocol == EASendMail.ServerProtocol.GmailApi)
            {
                authType = EASendMail.SmtpAuthType.XOAUTH2;
            }
        }
        if (authType == EASendMail.SmtpAuthType.XOAUTH2)
        {
            this.request.Headers.Add("Authorization", string.Format("Bearer {0}", this.server.Password));
            // PreAuthenticate is set on the OAuth path alongside the manually added Bearer header.
            this.request.PreAuthenticate = true;
        }
        else
        {
            string domain = "";
            string user = this.server.User;
            // A user written as "DOM\name" splits into domain "DOM" and user "name". A user
            // without a backslash gets a credential without a domain.
            int index = user.IndexOf("\\");
            if (index != -1)
            {
                domain = user.Substring(0, index);
                user = user.Substring(index + 1);
            }
            this.request.Credentials = (domain.Length == 0) 
            ? new System.Net.NetworkCredential(user, this.server.Password) 
            : new System.Net.NetworkCredential(user, this.server.Password, domain);
        }
        // EWS requests get an X-AnchorMailbox header only when GetAnchorMailbox finds a non-empty
        // mailbox.
        if (this.server.Protocol == EASendMail.ServerProtocol.ExchangeEWS)
        {
            string anchorMailbox = this.GetAnchorMailbox();
            if (anchorMailbox.Length > 0)
            {
                this.request.Headers.Add("X-AnchorMailbox", anchorMailbox);
            }
        }
    }

    /// <summary>
    /// Sums the unencoded attachment lengths for the threshold test and, as a side effect, resets
    /// totalBytes to the sum of encoded lengths. Two 1,500,000-byte attachments total 3,000,000,
    /// which exceeds 2,097,152, so the method returns true.
    /// </summary>
    private bool HasLargeAttachments()
    {
        this.totalBytes = 0;
        EASendMail.MimePartCollection parts = this.mail.MimeParts;
        int attachmentSize = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            object part = parts[i];
            if (part is EASendMail.Attachment)
            {
                EASendMail.Attachment attachment = part as EASendMail.Attachment;
                attachmentSize += attachment.UnencodedLength;
                this.totalBytes += attachment.EncodedLength;
            }
        }
        return attachmentSize > LargeAttachmentThreshold;
    }

    /// <summary>
    /// Creates the Graph message from the MIME without attachments, uploads each attachment against
    /// the returned message id, and then sends the message unless saveOnly is set. Every request in
    /// between adds to sentBytes against totalBytes.
    /// </summary>
    private void SendWithUploadSession(bool saveOnly)
    {
        try
        {
            byte[] content = Encoding.UTF8.GetBytes(Convert.ToBase64String(this.mail.GetContentWithoutAttachment()));
            this.totalBytes += content.Length;
            this.totalBytes += 1024;
            this.sentBytes = 0;
            string messageId = this.CreateGraphMessage(content);
            EASendMail.MimePartCollection parts = this.mail.MimeParts;
            for (int i = 0; i < parts.Count; i++)
            {
                object part = parts[i];
                if (part is EASendMail.Attachment)
                {
                    EASendMail.Attachment attachment = part as EASendMail.Attachment;
                    // The threshold is checked per attachment here. In the two-attachment example,
                    // each 1,500,000-byte file is under 2,097,152, so both go through
                    // single-request UploadAttachment even though together they triggered the
                    // session.
                    if (attachment.UnencodedLength > LargeAttachmentThreshold)
                    {
                        this.UploadLargeAttachment(attachment, messageId);
                    }
                    else
                    {
                        this.UploadAttachment(attachment, messageId);
                    }
                }
            }
            // When saveOnly is set, the message stays in the mailbox as a draft.
            if (!saveOnly)
            {
                this.SendGraphMessage(messageId);
            }
            this.client.RaiseSendingDataStream(this.totalBytes, this.totalBytes);
        }
        catch (EASendMail.SmtpTerminatedException)
        {
            if (this.request != null)
            {
                this.request.Abort();
            }
            throw;
        }
        catch (System.Net.WebException ex)
        {
            this.HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Opens a Graph upload session for one attachment, then PUTs the unencoded bytes to the
    /// returned upload URL in chunks of at most 1,048,576 bytes, each with a Content-Range header.
    /// </summary>
    private void UploadLargeAttachment(EASendMail.Attachment attachment, string messageId)
    {
        string url = string.Format("{0}messages/{1}/attachments/createUploadSession", this.GetGraphUserUrl(), messageId);
        this.CreateRequest(url);
        string contentId = attachment.ContentID;
        byte[] content = attachment.UnencodeContent;
        string json;
        // An attachment with a ContentID is declared inline and carries that id. Otherwise it is
        // declared as a regular file.
        if (string.IsNullOrEmpty(contentId))
        {
            json = string.Format("{{\"AttachmentItem\":{{\"attachmentType\": \"file\",\"name\": \"{0}\",\"isInline\": false,\"size\": {1}}}}}", attachment.Name, content.Length);
        }
        else
        {
            json = string.Format("{{\"AttachmentItem\":{{\"attachmentType\": \"file\",\"name\": \"{0}\",\"isInline\": true,\"contentId\": \"{1}\",\"size\": {2} }}}}", attachment.Name, contentId, content.Length);
        }
        byte[] data = Encoding.UTF8.GetBytes(json);
        this.WriteRequestData("POST", "application/json", data);
        // The upload URL from the session response is the target of every chunk that follows.
        string uploadUrl = EASendMail.SimpleJsonParser.GetJsonString(this.ReadResponse(), "uploadUrl");
        int remaining = content.Length;
        int offset = 0;
        while (remaining > 0)
        {
            // A 2,500,000-byte attachment gives chunks of 1,048,576, 1,048,576 and 402,848 bytes.
            // Their ranges are 0-1048575, 1048576-2097151 and 2097152-2499999, each followed by
            // /2500000.
            int count = remaining > UploadChunkSize ? UploadChunkSize : remaining;
            byte[] chunk = new byte[count];
            System.Buffer.BlockCopy(content, offset, chunk, 0, count);
            this.client._sessionState.WriteVerbose(string.Format("Connecting {0} ...", uploadUrl));
            // Chunk requests are built here instead of through CreateRequest: timeouts and proxy
            // are applied, but no credentials and no Authorization header are added.
            this.request = System.Net.WebRequest.Create(uploadUrl) as System.Net.HttpWebRequest;
            this.request.Timeout = this.client.Timeout * 1000;
            this.request.ReadWriteTimeout = this.client.Timeout * 1000;
            this.ApplyProxy();
            // The range end is inclusive, hence offset + count - 1.
            this.request.Headers.Set("Content-Range", string.Format("bytes {0}-{1}/{2}", offset, offset + count - 1, content.Length));
            this.WriteRequestData("PUT", "application/octet-stream", chunk);
            // Each chunk's response is read before the next chunk starts, so chunks arrive in
            // order.
            this.ReadResponse();
            remaining -= count;
            offset += count;
        }
    }

    /// <summary>
    /// Posts one fileAttachment JSON object with the whole attachment base64-encoded in
    /// contentBytes. Inline handling follows the ContentID, as in the chunked path.
    /// </summary>
    private void UploadAttachment(EASendMail.Attachment attachment, string messageId)
    {
        string url = string.Format("{0}messages/{1}/attachments/", this.GetGraphUserUrl(), messageId);
        this.CreateRequest(url);
        string contentBytes = Convert.ToBase64String(attachment.UnencodeContent);
        string contentId = attachment.ContentID;
        string json;
        if (string.IsNullOrEmpty(contentId))
        {
            json = string.Format("{{\"@odata.type\": \"#microsoft.graph.fileAttachment\",\"name\": \"{0}\",\"isInline\": false,\"contentBytes\": \"{1}\"}}", attachment.Name, contentBytes);
        }
        else
        {
            json = string.Format("{{\"@odata.type\": \"#microsoft.graph.fileAttachment\",\"name\": \"{0}\",\"isInline\": true,\"contentId\": \"{1}\",\"contentBytes\": \"{2}\"}}", attachment.Name, contentId, contentBytes);
        }
        byte[] data = Encoding.UTF8.GetBytes(json);
        this.WriteRequestData("POST", "application/json", data);
        this.ReadResponse();
    }

    /// <summary>
    /// Posts base64 MIME as text/plain to create the message and returns the "id" field of the JSON
    /// response.
    /// </summary>
    private string CreateGraphMessage(byte[] content)
    {
        string a = string.Format("{0}messages", this.GetGraphUserUrl());
        this.CreateRequest(a);
        this.WriteRequestData("POST", "text/plain", content);
        return EASendMail.SimpleJsonParser.GetJsonString(this.ReadResponse(), "id");
    }

    /// <summary>
    /// The send call has no body, so ContentLength is set to zero and the request goes out when the
    /// response is read.
    /// </summary>
    private void SendGraphMessage(string messageId)
    {
        string a = string.Format("{0}messages/{1}/send", this.GetGraphUserUrl(), messageId);
        this.CreateRequest(a);
        this.request.Method = "POST";
        this.request.ContentLength = 0L;
        this.ReadResponse();
    }

    /// <summary>
    /// Sets the method and headers, waits for the request stream, and writes the data with progress
    /// measured against the operation's total. Connected and Authorized are raised only on the
    /// first call after connectedRaised is cleared.
    /// </summary>
    private void WriteRequestData(string method, string contentType, byte[] data)
    {
        this.request.Method = method;
        this.request.ContentType = contentType;
        this.request.ContentLength = data.Length;
        this.reportProgress = true;
        this.client._sessionState.WriteVerbose(string.Format("Posting data [size:{0}] to server ...", data.Length));
        System.IAsyncResult a = this.request.BeginGetRequestStream(null, null);
        this.WaitForCompletion(a);
        if (!this.connectedRaised)
        {
            this.client.RaiseConnected();
            this.client.RaiseAuthorized();
            this.connectedRaised = true;
        }
        using (System.IO.Stream stream = this.request.EndGetRequestStream(a))
        {
            this.WriteDataWithTotalProgress(data, stream);
        }
    }

    /// <summary>
    /// Chooses the method and content type per protocol, builds the body, and writes it in one
    /// request. Unlike WriteRequestData, it raises Connected and Authorized on every call and
    /// reports progress relative to this body alone.
    /// </summary>
    private void WriteMailContent()
    {
        if (this.server.Protocol == EASendMail.ServerProtocol.ExchangeEWS)
        {
            this.request.Method = "POST";
            this.request.ContentType = "text/xml";
        }
        else if (this.server.Protocol == EASendMail.ServerProtocol.MsGraphApi)
        {
            this.request.Method = "POST";
            this.request.ContentType = "text/plain";
        }
        else if (this.server.Protocol == EASendMail.ServerProtocol.GmailApi)
        {
            this.request.Method = "POST";
            this.request.ContentType = "message/rfc822";
        }
        else if (this.server.Protocol == EASendMail.ServerProtocol.ExchangeWebDav)
        {
            this.request.Method = "PUT";
            this.request.ContentType = "message/rfc822";
        }
        else
        {
            this.request.ContentType = "application/x-www-form-urlencoded";
        }
        byte[] data = this.BuildRequestBody();
        this.request.ContentLength = data.Length;
        this.reportProgress = true;
        this.client._sessionState.WriteVerbose(string.Format("Posting data [size:{0}] to server ...", data.Length));
        System.IAsyncResult result = this.request.BeginGetRequestStream(null, null);
        this.WaitForCompletion(result);
        this.client.RaiseConnected();
        this.client.RaiseAuthorized();
        using (System.IO.Stream stream = this.request.EndGetRequestStream(result))
        {
            this.WriteData(data, stream);
        }
    }

    /// <summary>
    /// Adds each written block to the shared sentBytes, so progress continues across the requests
    /// of one operation instead of restarting for each.
    /// </summary>
    private void WriteDataWithTotalProgress(byte[] data, System.IO.Stream stream)
    {
        int offset = 0;
        int remaining = data.Length;
        while (remaining > 0)
        {
            int count = remaining > WriteBlockSize ? WriteBlockSize : remaining;
            System.IAsyncResult result = stream.BeginWrite(data, offset, count, null, null);
            this.WaitForCompletion(result);
            stream.EndWrite(result);
            this.sentBytes += count;
            if (this.reportProgress)
            {
                this.client.RaiseSendingDataStream(this.sentBytes, this.totalBytes);
            }
            offset += count;
            remaining -= count;
        }
    }

    /// <summary>
    /// Reports progress as the bytes written so far out of this buffer's length, starting from zero
    /// on every call.
    /// </summary>
    private void WriteData(byte[] data, System.IO.Stream stream)
    {
        int offset = 0;
        int remaining = data.Length;
        int written = 0;
        while (remaining > 0)
        {
            int count = remaining > WriteBlockSize ? WriteBlockSize : remaining;
            System.IAsyncResult result = stream.BeginWrite(data, offset, count, null, null);
            this.WaitForCompletion(result);
            stream.EndWrite(result);
            written += count;
            if (this.reportProgress)
            {
                this.client.RaiseSendingDataStream(written, data.Length);
            }
            offset += count;
            remaining -= count;
        }
    }

    /// <summary>
    /// EndGetResponse throws WebException for an HTTP error status, and the calling method's catch
    /// block converts that exception.
    /// </summary>
    private string ReadResponse()
    {
        System.IAsyncResult a = this.request.BeginGetResponse(null, null);
        this.WaitForCompletion(a);
        using (System.Net.WebResponse response = this.request.EndGetResponse(a))
        {
            using (System.IO.Stream stream = response.GetResponseStream())
            {
                return this.ReadStream(stream);
            }
        }
    }

    /// <summary>
    /// Reads up to 1024 bytes at a time until a read returns zero, decoding UTF-8 as it goes.
    /// </summary>
    private string ReadStream(System.IO.Stream stream)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        Decoder decoder = Encoding.UTF8.GetDecoder();
        // Sized for the largest number of characters 1024 bytes can decode to.
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];
        int read = 0;
        do
        {
            byte[] buffer = new byte[1024 + 1];
            System.IAsyncResult result = stream.BeginRead(buffer, 0, 1024, null, null);
            this.WaitForCompletion(result);
            read = stream.EndRead(result);
            if (read > 0)
            {
                // One decoder serves all blocks, so a multi-byte UTF-8 character split across two
                // reads decodes whole.
                stringBuilder.Append(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
            }
        }
        while (read > 0);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// EWS wraps the message in CreateItem XML with the anchor mailbox and the save-copy flag.
    /// Graph sends the MIME base64-encoded. Gmail and WebDAV send raw MIME bytes. In every case,
    /// rawContent takes precedence over the mail object.
    /// </summary>
    private byte[] BuildRequestBody()
    {
        bool saveCopy = this.client.SaveCopy;
        switch (this.server.Protocol)
        {
        case EASendMail.ServerProtocol.ExchangeEWS:
            string anchorMailbox = this.GetAnchorMailbox();
            return Encoding.UTF8.GetBytes(
                this.rawContent == null 
                ? EwsCreateItemXml.BuildFromMail(this.mail, anchorMailbox, saveCopy) 
                : EwsCreateItemXml.BuildFromContent(this.rawContent, anchorMailbox, saveCopy));
        case EASendMail.ServerProtocol.MsGraphApi:
            return Encoding.UTF8.GetBytes(Convert.ToBase64String(
                this.rawContent == null ? this.mail.EncodedContent : this.rawContent));
        }

        return this.rawContent != null ? this.rawContent : this.mail.EncodedContent;
    }

    /// <summary>
    /// Returns the impersonated user when one is set. Otherwise, with explicit XOAUTH2, it decodes
    /// the token payload and uses the server user only when the payload has neither a upn nor a
    /// unique_name value. In all remaining cases it returns an empty string.
    /// </summary>
    private string GetAnchorMailbox()
    {
        string mailbox = this.server.EWSImpersonatedUser;
        if (mailbox.Length == 0)
        {
            if (this.server.AuthType == EASendMail.SmtpAuthType.XOAUTH2)
            {
                string payload = EASendMail.SimpleJsonParser.DecodeJwtPlayload(this.server.Password);
                string upn = EASendMail.SimpleJsonParser.GetJsonValue(payload, "upn").Trim("\" \t\n".ToCharArray());
                string uniqueName = EASendMail.SimpleJsonParser.GetJsonValue(payload, "unique_name").Trim("\" \t\n".ToCharArray());
                if (upn.Length == 0 && uniqueName.Length == 0)
                {
                    mailbox = this.server.User;
                }
            }
        }
        return mailbox;
    }

    /// <summary>
    /// Polls the wait handle every 100 ms and raises Idle between polls. Once more than
    /// client.Timeout seconds have passed, it throws a WebException with Timeout status; with a
    /// timeout of 30, that happens on the first poll after 30 seconds.
    /// </summary>
    private void WaitForCompletion(System.IAsyncResult result)
    {
        DateTime a = DateTime.Now;
        while (!result.AsyncWaitHandle.WaitOne(100, false))
        {
            if (a.AddSeconds(this.client.Timeout) < DateTime.Now)
            {
                throw new System.Net.WebException("No response was received during the time-out period for a request.", System.Net.WebExceptionStatus.Timeout);
            }
            this.client.RaiseIdle();
        }
    }

    /// <summary>
    /// Maps each HTTP protocol to its default endpoint and rejects anything else, SMTP included.
    /// </summary>
    private string GetServiceUrl()
    {
        switch (this.server.Protocol)
        {
        case EASendMail.ServerProtocol.ExchangeEWS:
            return this.GetEwsUrl();
        case EASendMail.ServerProtocol.ExchangeWebDav:
            return this.GetWebDavMailboxUrl();
        case EASendMail.ServerProtocol.GmailApi:
            return this.GetGmailUrl();
        case EASendMail.ServerProtocol.MsGraphApi:
            return this.GetGraphSendMailUrl();
        default:
            throw new ArgumentException("HttpMailClient doesn't support SMTP protocol");
        }
    }

    /// <summary>
    /// A bare host with no slash gets /ews/exchange.asmx appended. A value without a leading "http"
    /// gets https, or http when ConnectType is ConnectNormal. This scheme check is case-sensitive.
    /// </summary>
    private string GetEwsUrl()
    {
        string a = this.server.Server;
        if (a.IndexOf("/") == -1)
        {
            a += "/ews/exchange.asmx";
        }
        if (string.Compare(a, 0, "http", 0, "http".Length) != 0)
        {
            a = this.server.ConnectType != EASendMail.SmtpConnectType.ConnectNormal ? "https://" + a : "http://" + a;
        }
        return a;
    }

    /// <summary>
    /// A bare host gets /exchange/ appended and the same scheme rule as EWS. The alias, or else the
    /// user, is added after the domain part before any backslash is dropped.
    /// </summary>
    private string GetWebDavMailboxUrl()
    {
        string a = this.server.Server;
        if (a.IndexOf("/") == -1)
        {
            a += "/exchange/";
        }
        if (string.Compare(a, 0, "http", 0, "http".Length) != 0)
        {
            a = this.server.ConnectType != EASendMail.SmtpConnectType.ConnectNormal ? "https://" + a : "http://" + a;
        }
        string b = this.server.Alias.Length > 0 ? this.server.Alias : this.server.User;
        int c = b.IndexOf("\\");
        if (c != -1)
        {
            b = b.Substring(c + 1);
        }
        return a + b;
    }

    /// <summary>
    /// An empty server value gives the public Graph users root followed by the alias or user. A
    /// bare host gets /v1.0/users/{mailbox}/ and https.
    /// </summary>
    private string GetGraphUserUrl()
    {
        string a = this.server.Server;
        if (a.Length == 0)
        {
            return string.Format("https://graph.microsoft.com/v1.0/users/{0}/", (string.IsNullOrEmpty(this.server.Alias) ? this.server.User : this.server.Alias));
        }
        // An exact match on the bare users root (ignoring case) gets the mailbox appended; that
        // root already ends in a slash, so none is added before the mailbox.
        if (string.Compare(a, "https://graph.microsoft.com/v1.0/users/", true) == 0)
        {
            return string.Format("{0}{1}/", a, (string.IsNullOrEmpty(this.server.Alias) ? this.server.User : this.server.Alias));
        }
        if (a.IndexOf("/") == -1)
        {
            a += string.Format("/v1.0/users/{0}/", (string.IsNullOrEmpty(this.server.Alias) ? this.server.User : this.server.Alias));
        }
        if (string.Compare(a, 0, "http", 0, "http".Length) != 0)
        {
            a = "https://" + a;
        }
        // A value ending in /sendMail, in any case, loses only "sendMail", which keeps the
        // trailing slash the callers append paths to.
        if (a.Length > "/sendMail".Length && string.Compare(a, a.Length - "/sendMail".Length, "/sendMail", 0, "/sendMail".Length, true) == 0)
        {
            a = a.Substring(0, a.Length - "sendMail".Length);
        }
        return a;
    }

    /// <summary>
    /// Adds sendMail to the user URL, which always ends in a slash on the defaulting paths above.
    /// </summary>
    private string GetGraphSendMailUrl()
    {
        return string.Format("{0}sendMail", this.GetGraphUserUrl());
    }

    /// <summary>
    /// An empty server value gives Google's media-upload send endpoint. A bare host gets the same
    /// path appended, and https is added when no "http" prefix is present.
    /// </summary>
    private string GetGmailUrl()
    {
        string a = this.server.Server;
        if (a.Length == 0)
        {
            return "https://www.googleapis.com/upload/gmail/v1/users/me/messages/send?uploadType=media";
        }
        if (a.IndexOf("/") == -1)
        {
            a += "/upload/gmail/v1/users/me/messages/send?uploadType=media";
        }
        if (string.Compare(a, 0, "http", 0, "http".Length) != 0)
        {
            a = "https://" + a;
        }
        return a;
    }
}
