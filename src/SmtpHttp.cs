/*
 * Delivers or saves one mail message through HTTP mail APIs (Exchange EWS, Exchange WebDAV, the
 * Gmail API and Microsoft Graph) instead of SMTP. A CreateRequest overload builds an instance from
 * either an SmtpMail object or raw MIME bytes. SendMail then picks a route: WebDAV stores the
 * message and issues a second submit request; Graph with large attachments creates a draft, adds
 * each attachment and then sends it; every other case posts the whole message in one request. Each
 * HTTP call goes through CreateWebRequest, which replaces the shared request field that later
 * helpers write to and read from. Every blocking wait goes through WaitHandle, and progress
 * reaches the client's callbacks through the shared byte counters.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Text;
using System.Xml;
using EASendMail;
using System.Linq;

/// <summary>
/// Keeps per-message state in fields, and every HTTP call overwrites the request field, so calls on
/// one instance must run one at a time.
/// </summary>
internal class SmtpHttp
{
    /// <summary>
    /// Each BeginWrite sends at most 8191 bytes; for example, a 20000-byte body is written as 8191,
    /// 8191 and 3618.
    /// </summary>
    private const int MaxRequestSize = 8 * 1024 - 1; // size of each write to the request stream

    /// <summary>
    /// HasLargeAttachments compares this against the total unencoded size of all attachments, while
    /// UploadByParts compares it against each single attachment to choose an upload session or a
    /// single post.
    /// </summary>
    private const int LargeAttachmentSize = 2 * 1024 * 1024; // attachments larger than this are uploaded through an upload session

    /// <summary>
    /// For example, a 2621440-byte attachment is uploaded as chunks of 1048576, 1048576 and 524288
    /// bytes.
    /// </summary>
    private const int AttachmentChunkSize = 1 * 1024 * 1024; // size of each uploaded chunk

    /// <summary>
    /// GetDraftsFolderUrl treats this HTTP status as the trigger to run FormLogin and retry the
    /// folder search once.
    /// </summary>
    private const int LoginTimeoutStatusCode = 440;

    /// <summary>
    /// Running count for a multi-request Graph upload; it is reset at the start of each upload and
    /// advanced by WriteToRequestStreamWithTotal.
    /// </summary>
    private int m_iBytesSent = 0;

    /// <summary>
    /// Expected total for progress reports: HasLargeAttachments resets it and seeds it with encoded
    /// attachment sizes, and the upload methods then add the body size.
    /// </summary>
    private int m_iBytesToBeSent = 0;

    private SmtpClient client;

    private SmtpMail oMail;

    private SmtpServer oServer;

    /// <summary>
    /// The request currently in flight; the catch blocks abort whichever request this holds when
    /// the client terminates.
    /// </summary>
    private HttpWebRequest request;

    /// <summary>
    /// Raw MIME from the byte-array overload; when it is set, GetMessage uses it instead of oMail,
    /// and oMail stays null.
    /// </summary>
    private byte[] oMessage;

    /// <summary>
    /// Lets the write loops raise OnSessionProcess; set true for message and attachment bodies and
    /// false for search and login bodies.
    /// </summary>
    private bool notifyProgress;

    /// <summary>
    /// Cookies from FormLogin; ApplyCookies copies them into each later WebDAV request, and while
    /// they are null no cookies are added.
    /// </summary>
    private System.Net.CookieCollection m_oCookies = null;

    /// <summary>
    /// Makes SendRequestData raise OnAuthorized and OnSendingData only once across the many
    /// requests of a parts upload; it is reset before each UploadByParts.
    /// </summary>
    private bool sendingStarted = false;

    /// <summary>
    /// Private so that instances only come from the CreateRequest overloads.
    /// </summary>
    private SmtpHttp()
    { }

    /// <summary>
    /// Rejects the SMTP protocol with an ArgumentException and leaves oMessage null, so GetMessage
    /// encodes the body from oMail.
    /// </summary>
    public static SmtpHttp CreateRequest(SmtpClient oClient,
        SmtpServer oServer, SmtpMail oMail)
    {
        SmtpHttp request = new SmtpHttp();

        if (oServer.Protocol == ServerProtocol.SMTP)
            throw new ArgumentException(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC693B802ABD3D43718DC23B05);

        request.client = oClient;
        request.oServer = oServer;
        request.oMail = oMail;

        return request;
    }

    /// <summary>
    /// Also rejects WebDAV. oMail stays null here, which is why SendMail checks oMail before trying
    /// the attachment-by-attachment Graph route.
    /// </summary>
    public static SmtpHttp CreateRequest(SmtpClient oClient,
        SmtpServer oServer, byte[] mime)
    {
        SmtpHttp request = new SmtpHttp();

        if (oServer.Protocol == ServerProtocol.SMTP ||
            oServer.Protocol == ServerProtocol.ExchangeWebDav)
            throw new ArgumentException(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC694F252A8D73F55A7FDD2996);

        request.client = oClient;
        request.oServer = oServer;
        request.oMessage = mime;

        return request;
    }

    /// <summary>
    /// Saves the message to Graph without sending it. It uses the parts upload when the
    /// session-file option is on and the attachments are large; otherwise it posts the full MIME in
    /// one request.
    /// </summary>
    public void UploadMessage()
    {
        if (oServer.Protocol != ServerProtocol.MsGraphApi)
            throw new Exception(LumiSoft.Net.Mail.BodyPartTexts.http_GraphApiRequired);

        // HasLargeAttachments is evaluated last, so it runs only when the option is on; it also
        // resets and seeds m_iBytesToBeSent, which UploadByParts then adds to.
        if (client.UseSessionFileInGraphApi && HasLargeAttachments())
        {
            sendingStarted = false;
            UploadByParts(true);
            return;
        }

        UploadMimeMessage();
    }

    /// <summary>
    /// Posts the whole encoded MIME as one new Graph message, then reports completion with equal
    /// sent and total values.
    /// </summary>
    private void UploadMimeMessage()
    {
        byte[] oByteArray = null;

        try
        {
            SetSecurityProtocol();

            // Base64 text is ASCII, so its UTF-8 byte count equals its length; for example, 3000
            // bytes of MIME become 4000 bytes.
            oByteArray = Encoding.UTF8.GetBytes(Convert.ToBase64String(oMail.EncodedContent));
            m_iBytesToBeSent += oByteArray.Length;
            m_iBytesSent = 0;

            CreateMessage(oByteArray);

            client.OnSessionProcess(m_iBytesToBeSent, m_iBytesToBeSent);
        }
        catch (SmtpTerminatedException e)
        {
            // Cancels the in-flight HTTP call before the termination exception is rethrown to the
            // caller.
            if (request != null)
                request.Abort();

            throw;
        }
        catch (WebException ex)
        {
            // Converts a protocol error that has a readable body into a SmtpServerException; any
            // other WebException falls through and the original is rethrown.
            HandleWebException(ref ex);
            throw;
        }
    }

    public void SendMail()
    {
        client.LogClient.AppendInfo(oServer.ToConversationString());

        if (oServer.Protocol == ServerProtocol.ExchangeWebDav)
        {
            SendByWebDav();
            return;
        }

        // The oMail check excludes raw-MIME requests, which have no parts to inspect. Because
        // HasLargeAttachments comes last, the byte total is reset only when this route is taken.
        if (oServer.Protocol == ServerProtocol.MsGraphApi && client.UseSessionFileInGraphApi && oMail != null && HasLargeAttachments())
        {
            sendingStarted = false;
            UploadByParts(false);
            return;
        }

        try
        {
            SetSecurityProtocol();
            // An empty URI makes CreateWebRequest resolve the endpoint from the protocol through
            // GetRequestUri.
            CreateWebRequest("");
            WriteMessage();
            HandleResponse(GetResponse());
        }
        catch (SmtpTerminatedException e)
        {
            if (request != null)
                request.Abort();

            throw;
        }
        catch (WebException ex)
        {
            HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Uses two requests. The first writes the message to a new GUID-named URL under the drafts
    /// folder, or under the mailbox if the folder was not found. The second sends the submit method
    /// to that same URL, with a destination header built from the mailbox URI.
    /// </summary>
    private void SendByWebDav()
    {
        string destination = null;

        try
        {
            SetSecurityProtocol();

            string messageUrl = GetDraftsFolderUrl();
            // An empty result means the search failed or found nothing, so the message URL is
            // built from the mailbox URL instead.
            if (string.IsNullOrEmpty(messageUrl))
            {
                string mailboxUrl = GetWebDavRequestUri();
                messageUrl = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_WebDavMailboxMessageFormat, mailboxUrl, Guid.NewGuid().ToString());
            }
            else
            {
                messageUrl = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_WebDavFolderMessageFormat, messageUrl, Guid.NewGuid().ToString());
            }

            // ApplyCookies must run after CreateWebRequest because each call creates a new request
            // that has no cookies.
            CreateWebRequest(messageUrl);
            ApplyCookies();
            WriteMessage();
            HandleResponse(GetResponse());

            destination = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_WebDavDestinationFormat, GetWebDavRequestUri());

            // A fresh request is needed because an HttpWebRequest cannot be reused once its
            // response has been read.
            CreateWebRequest(messageUrl);
            ApplyCookies();
            request.Method = LumiSoft.Net.Mail.BodyPartTexts.http_WebDavSubmitMethod;
            request.Headers.Add(LumiSoft.Net.Mail.BodyPartTexts.http_WebDavDestinationHeader, destination);
            HandleResponse(GetResponse());
        }
        catch (SmtpTerminatedException e)
        {
            if (request != null)
                request.Abort();

            throw;
        }
        catch (WebException ex)
        {
            HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// The caller must already have set the method and content type; the body is written without
    /// progress events, and the response text is returned.
    /// </summary>
    private string PostAndGetResponse(byte[] oByteArray)
    {
        IAsyncResult result;

        request.ContentLength = oByteArray.Length;

        result = request.BeginGetRequestStream(null, null);
        WaitHandle(result);

        notifyProgress = false;

        using (Stream oStream = request.EndGetRequestStream(result))
        {
            WriteToRequestStream(oByteArray, oStream);
        }

        return GetResponse();
    }

    /// <summary>
    /// Retries once after form login when the search fails with status 440. Any other WebException,
    /// or a response that is not valid XML, gives an empty string. Exceptions from the retry itself
    /// propagate to the caller.
    /// </summary>
    private string GetDraftsFolderUrl()
    {
        string folderUrl = null;

        try
        {
            folderUrl = SearchDraftsFolder();
        }
        catch (WebException ex)
        {
            if (ex.Status == WebExceptionStatus.ProtocolError &&
                (int)((HttpWebResponse)ex.Response).StatusCode == LoginTimeoutStatusCode)
            {
                FormLogin();
                folderUrl = SearchDraftsFolder();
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

        return folderUrl;
    }

    /// <summary>
    /// Posts the user name and password to a login form and stores the returned cookies for later
    /// WebDAV requests.
    /// </summary>
    private void FormLogin()
    {
        string mailboxUrl = GetWebDavRequestUri();
        string loginUrl = mailboxUrl.Substring(0, mailboxUrl.IndexOf("/", 8)) + LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC697C12A1AA238F70AA1BEB29;

        CreateWebRequest(loginUrl);

        request.Method = LumiSoft.Net.Mail.BodyPartTexts.http_FormLoginMethod;
        // A cookie container must be attached, or the response's Cookies collection stays empty.
        request.CookieContainer = new CookieContainer();
        request.ContentType = LumiSoft.Net.Mail.BodyPartTexts.http_FormLoginContentType;

        byte[] oByteArray = Encoding.UTF8.GetBytes(string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_FormLoginBodyFormat,
            mailboxUrl, WebUtility.UrlEncode(oServer.User), WebUtility.UrlEncode(oServer.Password)));

        request.ContentLength = oByteArray.Length;

        IAsyncResult result = request.BeginGetRequestStream(null, null);
        WaitHandle(result);

        notifyProgress = false;

        using (Stream oStream = request.EndGetRequestStream(result))
        {
            WriteToRequestStream(oByteArray, oStream);
        }

        result = request.BeginGetResponse(null, null);
        WaitHandle(result);

        using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result))
        {
            // Fewer than two cookies in the response counts as a failed login.
            if (response.Cookies.Count < 2)
                throw new Exception(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC694DD38765377CF16C4BB89C);

            m_oCookies = response.Cookies;
        }
    }

    private void ApplyCookies()
    {
        if (m_oCookies != null)
        {
            request.CookieContainer = new CookieContainer();
            foreach (Cookie cookie in m_oCookies)
            {
                request.CookieContainer.Add(cookie);
            }
        }
    }

    /// <summary>
    /// Runs the search query, with the mailbox URL embedded, against the mailbox. AddRange asks for
    /// the range 1 to 1 only, so just one result row comes back.
    /// </summary>
    private string SearchDraftsFolder()
    {
        string mailboxUrl = GetWebDavRequestUri();
        string query = LumiSoft.Net.Mail.BodyPartTexts.http_SearchQueryBegin + mailboxUrl + LumiSoft.Net.Mail.BodyPartTexts.http_SearchQueryEnd;

        CreateWebRequest(mailboxUrl);
        ApplyCookies();

        request.Method = LumiSoft.Net.Mail.BodyPartTexts.http_SearchMethod;
        request.ContentType = LumiSoft.Net.Mail.BodyPartTexts.http_SearchContentType;
        request.AddRange(LumiSoft.Net.Mail.BodyPartTexts.http_SearchRangeUnit, 1, 1);

        byte[] oByteArray = Encoding.UTF8.GetBytes(query);
        string responseText = PostAndGetResponse(oByteArray);

        return GetDraftsFolderFromResponse(responseText);
    }

    /// <summary>
    /// Because XmlResolver is null, no external resources are loaded. LoadXml throws an
    /// XmlException on malformed text, and GetDraftsFolderUrl catches it. A missing node gives an
    /// empty string.
    /// </summary>
    private string GetDraftsFolderFromResponse(string responseText)
    {
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.LoadXml(responseText);

        XmlNamespaceManager nsManager = new XmlNamespaceManager(doc.NameTable);
        nsManager.AddNamespace(LumiSoft.Net.Mail.BodyPartTexts.http_SearchNsPrefix1, LumiSoft.Net.Mail.BodyPartTexts.http_SearchNsUri1);
        nsManager.AddNamespace(LumiSoft.Net.Mail.BodyPartTexts.http_SearchNsPrefix2, LumiSoft.Net.Mail.BodyPartTexts.http_SearchNsUri2);
        nsManager.AddNamespace(LumiSoft.Net.Mail.BodyPartTexts.http_SearchNsPrefix3, LumiSoft.Net.Mail.BodyPartTexts.http_SearchNsUri3);

        XmlNode draftsNode = doc.DocumentElement.SelectSingleNode(LumiSoft.Net.Mail.BodyPartTexts.http_DraftsFolderXPath, nsManager);
        return draftsNode == null ? string.Empty : draftsNode.InnerText;
    }

    /// <summary>
    /// Logs the exception message. For a protocol error whose response has a body stream, it logs
    /// the body and throws a SmtpServerException with the numeric status code as detail and the
    /// message plus body as text. Otherwise it returns, and the caller rethrows the original.
    /// </summary>
    private void HandleWebException(ref WebException ex)
    {
        // try get details error message
        client.LogClient.AppendError(ex.Message);

        if (ex.Status == WebExceptionStatus.ProtocolError)
        {
            HttpWebResponse response = (HttpWebResponse)ex.Response;
            using (Stream respStream = response.GetResponseStream())
            {
                if (respStream != null)
                {
                    using (StreamReader streamReader = new StreamReader(respStream, Encoding.UTF8))
                    {
                        string strResponse = streamReader.ReadToEnd();

                        if (!string.IsNullOrEmpty(strResponse))
                        {
                            client.LogClient.AppendInfo(strResponse);
                        }

                        if (strResponse == null)
                            strResponse = string.Empty;

                        string strDetail = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACB87C3A2F, (int)response.StatusCode);
                        throw new SmtpServerException(strDetail, string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACB998C071, ex.Message, strResponse));
                    }
                }
            }
        }
    }

    private void HandleResponse(string responseText)
    {
        // The response is logged before the EWS check, so an EWS error is recorded even though the
        // end marker is then skipped by the throw.
        client.LogClient.AppendResponse(responseText);

        if (oServer.Protocol == ServerProtocol.ExchangeEWS)
        {
            GetEwsErrorFromResponse(responseText);
        }

        client.LogClient.AppendLine(LumiSoft.Net.Mail.BodyPartTexts.http_ResponseEnd);
    }

    /// <summary>
    /// Reads the first ResponseCode element; if there is none, the code counts as NoError.
    /// </summary>
    private void GetEwsErrorFromResponse(string responseText)
    {
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.LoadXml(responseText);

        XmlNamespaceManager nsManager = new XmlNamespaceManager(doc.NameTable);
        nsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
        nsManager.AddNamespace("faultcode", "http://schemas.microsoft.com/exchange/services/2006/types");
        nsManager.AddNamespace("faultstring", "http://www.w3.org/2003/05/soap-envelope");

        XmlNode root = doc.DocumentElement;
        XmlNode node = root.SelectSingleNode("//m:ResponseCode", nsManager);

        string strDetail = ResponseCodeText.NoError;
        if (node != null)
        {
            strDetail = node.InnerText.Trim('\r', '\n', ' ');
        }

        // Compares only the first NoError.Length characters, ignoring case, so any code that
        // starts with that text counts as success.
        if (string.Compare(strDetail, 0, ResponseCodeText.NoError, 0, ResponseCodeText.NoError.Length, true) == 0)
        {
            return;
        }

        // A missing MessageText falls back to the FailInvalidRequest text, so the thrown exception
        // always carries a server message.
        node = root.SelectSingleNode("//m:MessageText", nsManager);
        string strServerMessage = ResponseCodeText.FailInvalidRequest;

        if (node != null)
        {
            strServerMessage = node.InnerText;
        }

        throw new SmtpServerException(strDetail, strServerMessage);
    }

    /// <summary>
    /// ServicePointManager.SecurityProtocol is process-wide, so this TLS 1.0/1.1/1.2 setting
    /// applies to every later connection in the process, not just this request.
    /// </summary>
    private void SetSecurityProtocol()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
            | SecurityProtocolType.Tls11
            | SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Replaces the shared request. Timeouts convert the client's seconds to milliseconds, so 30
    /// becomes 30000. The proxy and authentication are applied to the new request after it is
    /// created.
    /// </summary>
    private void CreateWebRequest(string strUri = "")
    {
        string uri = string.IsNullOrEmpty(strUri) ? GetRequestUri() : strUri;

        client.LogClient.AppendLine(string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC6945CC36ACB44A560EB42F28, uri));

        request = WebRequest.Create(uri) as HttpWebRequest;
        request.Timeout = client.Timeout * 1000;
        request.ReadWriteTimeout = client.Timeout * 1000;

        SetProxy();
        Authenticate();
    }

    private void SetProxy()
    {
        // Only an HTTP proxy with a server name is used; any other setting leaves the request's
        // default proxy in place.
        if (oServer.ProxyProtocol != SocksProxyProtocol.Http || oServer.SocksProxyServer.Length == 0)
            return;

        WebProxy prxy = new WebProxy(oServer.SocksProxyServer, oServer.SocksProxyPort);

        // Proxy credentials are set only when both the user and the password are non-empty.
        if (oServer.SocksProxyUser.Length > 0 && oServer.SocksProxyPassword.Length > 0)
        {
            prxy.UseDefaultCredentials = false;
            prxy.Credentials = new NetworkCredential(oServer.SocksProxyUser, oServer.SocksProxyPassword);
        }

        request.Proxy = prxy;
    }

    private void Authenticate()
    {
        SmtpAuthType authType = oServer.AuthType;

        if (authType == SmtpAuthType.NONE)
        {
            // Graph and the Gmail API need a bearer token, so NONE is treated as XOAUTH2 for them.
            if (oServer.Protocol == ServerProtocol.MsGraphApi || oServer.Protocol == ServerProtocol.GmailApi)
            {
                authType = SmtpAuthType.XOAUTH2;
            }
        }

        if (authType == SmtpAuthType.XOAUTH2)
        {
            // The Password field is used as the token here; GetEwsImpersonatedUser also decodes it
            // as a JWT.
            request.Headers.Add(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACC9EEA3E1, string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACCA1AC801, oServer.Password));
            request.PreAuthenticate = true;
        }
        else
        {
            string domain = "";
            string user = oServer.User;

            // Text before the first separator becomes the domain and text after it the user name;
            // without a separator, plain credentials are used.
            int pos = user.IndexOf(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACC898A657);
            if (pos != -1)
            {
                domain = user.Substring(0, pos);
                // remove the domain part
                user = user.Substring(pos + 1);
            }

            if (domain.Length == 0)
            {
                request.Credentials = new NetworkCredential(user, oServer.Password);
            }
            else
            {
                request.Credentials = new NetworkCredential(user, oServer.Password, domain);
            }
        }

        if (oServer.Protocol == ServerProtocol.ExchangeEWS)
        {
            // EWS adds the impersonation header only when GetEwsImpersonatedUser returns a
            // non-empty name.
            string impersonatedUser = GetEwsImpersonatedUser();

            if (impersonatedUser.Length > 0)
            {
                request.Headers.Add(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACC99DDB1A, impersonatedUser);
            }
        }
    }

    /// <summary>
    /// Tests the total, not each attachment: three 1048576-byte attachments total 3145728, which
    /// exceeds 2097152 although none is large alone, and UploadByParts then posts each one through
    /// UploadAttachment.
    /// </summary>
    private bool HasLargeAttachments()
    {
        // Resetting here makes this the point where the byte total is seeded, so it must run
        // before UploadByParts adds the body size.
        m_iBytesToBeSent = 0;

        MimePartCollection parts = oMail.MimeParts;
        int attachmentSize = 0;

        for (int i = 0; i < parts.Count; i++)
        {
            object part = parts[i];
            if (part is Attachment)
            {
                Attachment attachment = part as Attachment;
                attachmentSize += attachment.UnencodedLength;
                m_iBytesToBeSent += attachment.EncodedLength;
            }
        }

        return attachmentSize > LargeAttachmentSize;
    }

    /// <summary>
    /// Creates the message body without attachments, adds each attachment to it by id, and sends it
    /// unless saveOnly is set. Any failure in between leaves the draft on the server.
    /// </summary>
    private void UploadByParts(bool saveOnly)
    {
        byte[] oByteArray = null;
        string messageId = null;

        try
        {
            SetSecurityProtocol();

            oByteArray = Encoding.UTF8.GetBytes(Convert.ToBase64String(oMail.GetContentWithoutAttachment()));
            m_iBytesToBeSent += oByteArray.Length;
            // Adds a fixed 1024 to the expected total on top of the body and encoded attachment
            // sizes.
            m_iBytesToBeSent += 1024;
            m_iBytesSent = 0;

            messageId = CreateMessage(oByteArray);

            MimePartCollection parts = oMail.MimeParts;
            for (int i = 0; i < parts.Count; i++)
            {
                object part = parts[i];
                if (part is Attachment)
                {
                    Attachment attachment = part as Attachment;
                    // Each attachment over 2 MiB goes through a chunked upload session; smaller
                    // ones are embedded as base64 in a single JSON post.
                    if (attachment.UnencodedLength > LargeAttachmentSize)
                        UploadLargeAttachment(attachment, messageId);
                    else
                        UploadAttachment(attachment, messageId);
                }
            }

            if (!saveOnly)
            {
                SendMessage(messageId);
            }

            // Final report with equal values so the client sees the transfer as complete.
            client.OnSessionProcess(m_iBytesToBeSent, m_iBytesToBeSent);
        }
        catch (SmtpTerminatedException e)
        {
            if (request != null)
                request.Abort();

            throw;
        }
        catch (WebException ex)
        {
            HandleWebException(ref ex);
            throw;
        }
    }

    /// <summary>
    /// Opens an upload session by posting the name, size and optional content ID, then reads the
    /// upload URL from the JSON response and sends the raw bytes in 1 MiB chunks.
    /// </summary>
    private void UploadLargeAttachment(Attachment attachment, string messageId)
    {
        string sessionUrl = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphUploadSessionUrlFormat, GetMsGraphUserEndpoint(), messageId);

        CreateWebRequest(sessionUrl);

        string contentId = attachment.ContentID;
        byte[] content = attachment.UnencodeContent;

        string sessionBody;
        if (string.IsNullOrEmpty(contentId))
        {
            sessionBody = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphUploadSessionJsonFormat, attachment.Name, content.Length);
        }
        else
        {
            sessionBody = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphInlineUploadSessionJsonFormat, attachment.Name, contentId, content.Length);
        }

        byte[] oByteArray = Encoding.UTF8.GetBytes(sessionBody);

        SendRequestData(LumiSoft.Net.Mail.BodyPartTexts.http_GraphUploadSessionMethod,
            LumiSoft.Net.Mail.BodyPartTexts.http_GraphUploadSessionContentType, oByteArray);

        // The upload URL returned here is the target for every chunk that follows.
        string uploadUrl = SimpleJsonParser.GetJsonString(GetResponse(), LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACB0138A2E);

        int iRemain = content.Length;
        int iOffset = 0;

        while (iRemain > 0)
        {
            int iCount = (iRemain > AttachmentChunkSize) ? AttachmentChunkSize : iRemain;

            byte[] chunk = new byte[iCount];
            Buffer.BlockCopy(content, iOffset, chunk, 0, iCount);

            client.LogClient.AppendLine(string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC69998F4BE462D1F58809836A, uploadUrl));

            // Chunk requests are built directly rather than through CreateWebRequest, so they get
            // proxy settings but no credentials or authorization header.
            request = WebRequest.Create(uploadUrl) as HttpWebRequest;
            request.Timeout = client.Timeout * 1000;
            request.ReadWriteTimeout = client.Timeout * 1000;

            SetProxy();

            // Passes the start offset, the inclusive end offset and the total; for a 2621440-byte
            // file the second chunk is 1048576, 2097151, 2621440.
            request.Headers.Set(LumiSoft.Net.Mail.BodyPartTexts.http_ContentRangeHeader,
                string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_ContentRangeFormat, iOffset, iOffset + iCount - 1, content.Length));

            SendRequestData(LumiSoft.Net.Mail.BodyPartTexts.http_GraphChunkMethod,
                LumiSoft.Net.Mail.BodyPartTexts.http_GraphChunkContentType, chunk);

            // Each chunk's response is read before the next chunk is built, so chunks are sent
            // strictly in order.
            GetResponse();

            iRemain -= iCount;
            iOffset += iCount;
        }
    }

    /// <summary>
    /// Sends the whole attachment as base64 inside a JSON body; a content ID selects the inline
    /// format.
    /// </summary>
    private void UploadAttachment(Attachment attachment, string messageId)
    {
        string attachmentUrl = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphAttachmentsUrlFormat, GetMsGraphUserEndpoint(), messageId);

        CreateWebRequest(attachmentUrl);

        string content = Convert.ToBase64String(attachment.UnencodeContent);
        string contentId = attachment.ContentID;

        string attachmentBody;
        if (string.IsNullOrEmpty(contentId))
        {
            attachmentBody = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphAttachmentJsonFormat, attachment.Name, content);
        }
        else
        {
            attachmentBody = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphInlineAttachmentJsonFormat, attachment.Name, contentId, content);
        }

        byte[] oByteArray = Encoding.UTF8.GetBytes(attachmentBody);

        SendRequestData(LumiSoft.Net.Mail.BodyPartTexts.http_GraphAttachmentMethod,
            LumiSoft.Net.Mail.BodyPartTexts.http_GraphAttachmentContentType, oByteArray);

        GetResponse();
    }

    /// <summary>
    /// Posts the body to the user's messages collection and returns the id from the JSON response;
    /// both upload routes use this id for their later calls.
    /// </summary>
    private string CreateMessage(byte[] oByteArray)
    {
        string messagesUrl = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphMessagesUrlFormat, GetMsGraphUserEndpoint());

        CreateWebRequest(messagesUrl);

        SendRequestData(LumiSoft.Net.Mail.BodyPartTexts.http_GraphMessageMethod,
            LumiSoft.Net.Mail.BodyPartTexts.http_GraphMessageContentType, oByteArray);

        return SimpleJsonParser.GetJsonString(GetResponse(), LumiSoft.Net.Mail.BodyPartTexts.http_GraphMessageIdKey);
    }

    /// <summary>
    /// Sends a request with an empty body, ContentLength 0, for the given message id, then reads
    /// the response so that HTTP errors surface.
    /// </summary>
    private void SendMessage(string messageId)
    {
        string sendUrl = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphSendUrlFormat, GetMsGraphUserEndpoint(), messageId);

        CreateWebRequest(sendUrl);

        request.Method = LumiSoft.Net.Mail.BodyPartTexts.http_GraphSendMethod;
        request.ContentLength = 0;

        GetResponse();
    }

    /// <summary>
    /// Writes the body with cumulative progress against m_iBytesSent and m_iBytesToBeSent rather
    /// than per-request counts.
    /// </summary>
    private void SendRequestData(string method, string contentType, byte[] oByteArray)
    {
        IAsyncResult result;

        request.Method = method;
        request.ContentType = contentType;
        request.ContentLength = oByteArray.Length;

        notifyProgress = true;

        client.LogClient.AppendLine(string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC698F7F23688C59C64DBCE2F9, oByteArray.Length));

        result = request.BeginGetRequestStream(null, null);
        WaitHandle(result);

        // The first request of an upload raises the authorized and sending events; later requests
        // skip them.
        if (!sendingStarted)
        {
            client.OnAuthorized();
            client.OnSendingData();
            sendingStarted = true;
        }

        using (Stream oStream = request.EndGetRequestStream(result))
        {
            WriteToRequestStreamWithTotal(oByteArray, oStream);
        }
    }

    /// <summary>
    /// Sets the method and content type for each protocol; any other protocol gets only a content
    /// type.
    /// </summary>
    private void WriteMessage()
    {
        if (oServer.Protocol == ServerProtocol.ExchangeEWS)
        {
            request.Method = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC69647CABCC3E684822218162;
            request.ContentType = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC695CD96BB916DFF7D3F14143;
        }
        else if (oServer.Protocol == ServerProtocol.MsGraphApi)
        {
            request.Method = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC69647CABCC3E684822218162;
            request.ContentType = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC695CD96BB916DFF7D3F14144;
        }
        else if (oServer.Protocol == ServerProtocol.GmailApi)
        {
            request.Method = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC69647CABCC3E684822218162;
            request.ContentType = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC695CD96BB916DFF7D3F14145;
        }
        else if (oServer.Protocol == ServerProtocol.ExchangeWebDav)
        {
            request.Method = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC69647CE07096E76F7C875519;
            request.ContentType = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC695CD96BB916DFF7D3F14145;
        }
        else
        {
            request.ContentType = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC697BC988B97E65B77FBF2957;
        }

        byte[] oByteArray = GetMessage();

        request.ContentLength = oByteArray.Length;
        notifyProgress = true;

        client.LogClient.AppendLine(string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC69936ECAA34ADBDA2BF166E5, oByteArray.Length));

        IAsyncResult result = request.BeginGetRequestStream(null, null);
        WaitHandle(result);

        // These events are raised once the request stream is open, before any body bytes are
        // written.
        client.OnAuthorized();
        client.OnSendingData();

        using (Stream oStream = request.EndGetRequestStream(result))
        {
            WriteToRequestStream(oByteArray, oStream);
        }
    }

    /// <summary>
    /// Adds each write to m_iBytesSent, so progress spans every request of a parts upload rather
    /// than restarting per request.
    /// </summary>
    private void WriteToRequestStreamWithTotal(byte[] oByteArray, Stream oStream)
    {
        int iStep = MaxRequestSize;
        int iRemain = oByteArray.Length;
        int iOffset = 0;

        IAsyncResult result;

        while (iRemain > 0)
        {
            int iCount = (iRemain > iStep) ? iStep : iRemain;

            result = oStream.BeginWrite(oByteArray, iOffset, iCount, null, null);
            WaitHandle(result);
            oStream.EndWrite(result);

            m_iBytesSent += iCount;

            if (notifyProgress)
            {
                client.OnSessionProcess(m_iBytesSent, m_iBytesToBeSent);
            }

            iOffset += iCount;
            iRemain -= iCount;
        }
    }

    /// <summary>
    /// Reports progress for this body alone; a 20000-byte body reports 8191, 16382 and 20000, each
    /// out of 20000.
    /// </summary>
    private void WriteToRequestStream(byte[] oByteArray, Stream oStream)
    {
        int iStep = MaxRequestSize;
        int iRemain = oByteArray.Length;
        int iOffset = 0;
        int iWritten = 0;

        IAsyncResult result;

        while (iRemain > 0)
        {
            int iCount = (iRemain > iStep) ? iStep : iRemain;

            result = oStream.BeginWrite(oByteArray, iOffset, iCount, null, null);
            WaitHandle(result);
            oStream.EndWrite(result);

            iWritten += iCount;

            if (notifyProgress)
            {
                client.OnSessionProcess(iWritten, oByteArray.Length);
            }

            iOffset += iCount;
            iRemain -= iCount;
        }
    }

    /// <summary>
    /// HttpWebRequest's EndGetResponse throws WebException for HTTP error statuses, which reaches
    /// the callers' catch blocks and HandleWebException.
    /// </summary>
    private string GetResponse()
    {
        string strResponse;

        IAsyncResult result = request.BeginGetResponse(null, null);
        WaitHandle(result);

        using (WebResponse response = request.EndGetResponse(result))
        using (Stream respStream = response.GetResponseStream())
        {
            strResponse = ReadResponseFromStream(respStream);
        }

        return strResponse;
    }

    /// <summary>
    /// Reads in 1024-byte blocks until the stream reports 0 bytes. One UTF-8 decoder is kept
    /// across blocks, so a character split between two blocks still decodes.
    /// </summary>
    private string ReadResponseFromStream(Stream respStream)
    {
        IAsyncResult result;
        StringBuilder sb = new StringBuilder();

        int iRead = 0;
        Decoder decoder = Encoding.UTF8.GetDecoder();
        // Sized by GetMaxCharCount(1024) so that the characters decoded from one full 1024-byte
        // read always fit.
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];

        while (true)
        {
            // The buffer is 1025 bytes, but only 1024 are read into it at a time.
            byte[] oReadBytes = new byte[1025];

            result = respStream.BeginRead(oReadBytes, 0, 1024, null, null);
            WaitHandle(result);
            iRead = respStream.EndRead(result);

            if (iRead <= 0)
                break;

            sb.Append(chars, 0, decoder.GetChars(oReadBytes, 0, iRead, chars, 0));
        }

        return sb.ToString();
    }

    /// <summary>
    /// EWS wraps the MIME in an EWS request that carries the impersonated user and the save-copy
    /// flag; Graph gets base64 text; other protocols get the raw bytes. In every branch, raw
    /// oMessage takes precedence over oMail.
    /// </summary>
    private byte[] GetMessage()
    {
        bool bSaveCopy = client.SaveCopy;

        ServerProtocol P = oServer.Protocol;

        if (P == ServerProtocol.ExchangeEWS)
        {
            string impersonatedUser = GetEwsImpersonatedUser();
            return Encoding.UTF8.GetBytes((oMessage == null) ?
                EwsDeliver.BuildEwsMime(oMail, impersonatedUser, bSaveCopy) :
                EwsDeliver.BuildEwsMimeEx(oMessage, impersonatedUser, bSaveCopy));
        }

        if (P == ServerProtocol.MsGraphApi)
        {
            return Encoding.UTF8.GetBytes(Convert.ToBase64String((oMessage == null) ? oMail.EncodedContent : oMessage));
        }

        if (oMessage != null)
        {
            return oMessage;
        }

        return oMail.EncodedContent;
    }

    /// <summary>
    /// An explicit EWSImpersonatedUser setting wins. For XOAUTH2 only, it decodes the token's
    /// payload and reads two claims, trimmed of the literal's characters. It returns the User only
    /// when both claims are empty; otherwise it returns an empty string.
    /// </summary>
    private string GetEwsImpersonatedUser()
    {
        string impersonatedUser = oServer.EWSImpersonatedUser;
        if (impersonatedUser.Length == 0)
        {
            // only for xoauth2
            if (oServer.AuthType == SmtpAuthType.XOAUTH2)
            {
                // get impersonated user from JWT
                string payload = SimpleJsonParser.DecodeJwtPlayload(oServer.Password);
                string MsExchImpersonatedUser = SimpleJsonParser.GetJsonValue(payload, LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACB2AB0FC6).Trim(LumiSoft.Net.Mail.BodyPartTexts.VCARD_LINE_FOLDER_LITERAL.ToCharArray());
                string unique_name = SimpleJsonParser.GetJsonValue(payload, LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACB13C3CF2).Trim(LumiSoft.Net.Mail.BodyPartTexts.VCARD_LINE_FOLDER_LITERAL.ToCharArray());

                if (MsExchImpersonatedUser.Length == 0)
                {
                    if (unique_name.Length == 0)
                    {
                        impersonatedUser = oServer.User;
                    }
                }
            }
        }

        return impersonatedUser;
    }

    /// <summary>
    /// Polls every 100 ms and runs client.DoEvents between polls. It throws a Timeout WebException
    /// once client.Timeout seconds have passed since this wait began, so a Timeout of 30 allows
    /// about 300 polls per wait, not per transfer.
    /// </summary>
    private void WaitHandle(IAsyncResult result)
    {
        DateTime tmStart = DateTime.Now;

        // wait  unless done
        while (!result.AsyncWaitHandle.WaitOne(100, false))
        {
            if (tmStart.AddSeconds(client.Timeout) < DateTime.Now)
            {
                // The status is Timeout rather than ProtocolError, so HandleWebException only logs
                // it, and callers rethrow it unchanged.
                throw new WebException(
                    LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC698B3BF1B7F75099C870496E, 
                    WebExceptionStatus.Timeout);
            }
            else
            {
                client.DoEvents();
            }
        }
    }

    /// <summary>
    /// Maps each supported protocol to its endpoint builder; any other protocol throws an
    /// ArgumentException.
    /// </summary>
    private string GetRequestUri()
    {
        switch (oServer.Protocol)
        {
            case ServerProtocol.ExchangeEWS:
                return GetEwsRequestUri();
            case ServerProtocol.ExchangeWebDav:
                return GetWebDavRequestUri();
            case ServerProtocol.GmailApi:
                return GetGmailEndPoint();
            case ServerProtocol.MsGraphApi:
                return GetMsGraphApiEndpoint();
            default:
                throw new ArgumentException(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC6B45CC9E1B70ADC95C8F7BB6);
        }
    }

    /// <summary>
    /// A server value without "/" gets a default path appended; a scheme prefix chosen by
    /// ConnectSSLAuto is added unless the value already starts with the SMTP_Client.com text.
    /// </summary>
    private string GetEwsRequestUri()
    {
		string strUri = oServer.Server;
		
		if ( strUri.IndexOf( "/" ) == -1 )
		{
			strUri += LumiSoft.Net.Mail.BodyPartTexts.http_25D3261AC694C7F934B6A01DE8048E9D3;
		}
		
        if (string.Compare(strUri, 0, LumiSoft.Net.Mail.SMTP_Client.com, 0, LumiSoft.Net.Mail.SMTP_Client.com.Length) != 0)
		{
            if (oServer.ConnectType == SmtpConnectType.ConnectSSLAuto)
            {
                strUri = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACAB4781C6 + strUri;
            }
			else
            {
                strUri = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACC5D3022D + strUri;
            }
		}
        
		return strUri;
    }

    /// <summary>
    /// Builds the server part as for EWS, then appends the mailbox, which is the Alias if set and
    /// otherwise the User.
    /// </summary>
    private string GetWebDavRequestUri()
    {
		string strUri = oServer.Server;
		
		if ( strUri.IndexOf( "/" ) == -1 )
		{
			strUri += LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACC797AD411612EA1314376CBA;
		}

        if (string.Compare(strUri, 0, LumiSoft.Net.Mail.SMTP_Client.LocalHost, 0, LumiSoft.Net.Mail.SMTP_Client.LocalHost.Length) != 0)
        {
            if (oServer.ConnectType == SmtpConnectType.ConnectSSLAuto)
            {
                strUri = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACD70160FF + strUri;
            }
			else
            {
                strUri = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACD66131E7 + strUri;
            }
        }

        string mailbox = String.IsNullOrEmpty( oServer.Alias ) ? oServer.User : oServer.Alias;
        
        // When the mailbox contains FwdToSender, only the text after its first occurrence is kept.
        int index = mailbox.IndexOf(LumiSoft.Net.Mail.BodyPartTexts.FwdToSender);
        if (index != -1)
        {
            mailbox = mailbox.Substring(index + 1);
        }

        return strUri + mailbox;
    }

    /// <summary>
    /// An empty server gives the default user URL, and a server equal to the Graph host (ignoring
    /// case) gives the host format. Otherwise a value without the path separator gets the user path
    /// appended, the scheme is prefixed if missing, and a trailing suffix is cut off.
    /// </summary>
    private string GetMsGraphUserEndpoint()
    {
        string strUri = oServer.Server;
        string mailbox = string.IsNullOrEmpty(oServer.Alias) ? oServer.User : oServer.Alias;

        if (strUri.Length == 0)
        {
            return string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphDefaultUserFormat, mailbox);
        }

        if (string.Compare(strUri, LumiSoft.Net.Mail.BodyPartTexts.http_GraphHost, true) == 0)
        {
            return string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphHostUserFormat, strUri, mailbox);
        }

        if (strUri.IndexOf(LumiSoft.Net.Mail.BodyPartTexts.http_GraphPathSeparator) == -1)
        {
            strUri += string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_GraphUserPathFormat, mailbox);
        }

        if (string.Compare(strUri, 0, LumiSoft.Net.Mail.BodyPartTexts.http_GraphScheme, 0, LumiSoft.Net.Mail.BodyPartTexts.http_GraphScheme.Length) != 0)
        {
            strUri = LumiSoft.Net.Mail.BodyPartTexts.http_GraphSchemePrefix + strUri;
        }

        string suffix = LumiSoft.Net.Mail.BodyPartTexts.http_GraphTrailingSuffix;
        if (strUri.Length > suffix.Length &&
            string.Compare(strUri, strUri.Length - suffix.Length, suffix, 0, suffix.Length, true) == 0)
        {
            // The match is made against http_GraphTrailingSuffix, but the cut length is taken from
            // http_GraphTrailingSuffixToRemove.
            strUri = strUri.Substring(0, strUri.Length - LumiSoft.Net.Mail.BodyPartTexts.http_GraphTrailingSuffixToRemove.Length);
        }

        return strUri;
    }

    private string GetMsGraphApiEndpoint()
    {
        // Builds on the same user endpoint that the upload methods use, so both routes address the
        // same mailbox.
        string strUri = string.Format(LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACFAA25C75, GetMsGraphUserEndpoint());
        return strUri;
    }

    /// <summary>
    /// An empty server gives the default endpoint; a value without "/" gets the send path appended;
    /// the scheme is prefixed unless the value starts with the Localhost text.
    /// </summary>
    private string GetGmailEndPoint()
    {
        string strUri = oServer.Server;
        string strSend = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACDA57801C;

        if (strUri.Length == 0)
        {
            return LumiSoft.Net.Mail.BodyPartTexts.http_GmailDefaultEndpoint;
        }
        
        if (strUri.IndexOf("/") == -1) {
            strUri += strSend;
        }

        if (string.Compare(strUri, 0, LumiSoft.Net.Mail.SMTP_Client.Localhost, 0, LumiSoft.Net.Mail.SMTP_Client.Localhost.Length) != 0)
        {
            strUri = LumiSoft.Net.Mail.BodyPartTexts.http_25D3261ACDB036F0C + strUri;
        }

        return strUri;
    }
}
