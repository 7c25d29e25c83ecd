/*
 * Sends a message over HTTP instead of SMTP, using the ExchangeEWS, ExchangeWebDav, MsGraphApi or
 * GmailApi protocol according to the server's Protocol, and can also store the message as a
 * MsGraphApi draft. An instance comes from one of the Create overloads, and then Send or SaveDraft
 * runs. Each HTTP exchange passes through CreateRequest (URL, proxy, timeouts, credentials), a
 * body writer and GetResponse, and _request holds whichever request is current. Every asynchronous
 * call is awaited by WaitForCompletion, which polls, lets the client run zfuxahey, and turns an
 * overrun of the client Timeout into a WebException. With UseSessionFileInGraphApi and attachments
 * totalling over 2097152 bytes, MsGraphApi builds a draft, uploads the attachments separately
 * (large ones in 1048576-byte pieces), then sends the draft; progress is counted in _sentSize
 * against _totalSize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Xml;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace EASendMail
{
    internal class HttpApiSender
    {
        /// <summary>
        /// Largest slice given to a single BeginWrite by WriteWithProgress and WriteData, so 20000
        /// bytes go out as 8191, 8191 and 3618.
        /// </summary>
        private const int BlockSize = 8191;
        /// <summary>
        /// Compared with a strict greater-than, in HasLargeAttachments against the sum over all
        /// attachments and in SendBySession against each attachment alone.
        /// </summary>
        private const int LargeAttachmentSize = 2097152;  // 2MB
        /// <summary>
        /// Size of each piece UploadLargeAttachment posts to the upload URL; the last piece holds
        /// whatever remains.
        /// </summary>
        private const int UploadChunkSize = 1048576;  // 1MB;
        /// <summary>
        /// Progress denominator: HasLargeAttachments resets it to the summed encoded attachment
        /// lengths, and UploadDraft or SendBySession add the size of the body they send.
        /// </summary>
        private int _totalSize;
        /// <summary>
        /// Running byte count across every WriteWithProgress call of one upload, reset to zero
        /// before the draft is created.
        /// </summary>
        private int _sentSize;
        private SmtpClient _client;
        private SmtpMail _mail;

        private SmtpServer _server;
        /// <summary>
        /// The request being built or sent; each CreateRequest and each chunk in
        /// UploadLargeAttachment replaces it, and the termination handlers abort whichever one is
        /// current.
        /// </summary>
        private HttpWebRequest _request;
        /// <summary>
        /// Set only by the raw-content Create overload; when non-null BuildRequestBody sends these
        /// bytes and _mail stays null.
        /// </summary>
        private byte[] _rawContent;
        /// <summary>
        /// Gates progress events in WriteWithProgress and WriteData; WriteRequest and
        /// WriteRequestBody switch it on, PostRequest and FormsLogin switch it off, so WebDav setup
        /// traffic does not move the progress.
        /// </summary>
        private bool _reportProgress;
        /// <summary>
        /// Cookies from FormsLogin, copied onto each later WebDav request by ApplyCookies; null
        /// when no forms login took place.
        /// </summary>
        private CookieCollection _cookies;
        /// <summary>
        /// Makes WriteRequest raise the client's start events only on the first request of a
        /// session upload; SaveDraft and Send clear it before SendBySession.
        /// </summary>
        private bool _sendStarted;

        /// <summary>
        /// Private, so instances come only from the Create overloads, which check the protocol.
        /// </summary>
        private HttpApiSender()
        {
        }

        public static HttpApiSender Create(SmtpClient client, SmtpServer server, SmtpMail mail)
        {
            HttpApiSender sender = new HttpApiSender();
            // The mail overload accepts every protocol except SMTP.
            if (server.Protocol == ServerProtocol.SMTP)
            {
                throw new ArgumentException(exxurir.zgmntffc(14782));
            }

            sender._client = client;
            sender._server = server;
            sender._mail = mail;
            return sender;
        }

        /// <summary>
        /// Rejects WebDav as well as SMTP for raw bytes. _mail stays null here, so Send skips the
        /// session path, while SaveDraft and UploadDraft read _mail and need the other overload.
        /// </summary>
        public static HttpApiSender Create(SmtpClient client, SmtpServer server, byte[] rawContent)
        {
            HttpApiSender sender = new HttpApiSender();
            if (server.Protocol == ServerProtocol.SMTP
                || server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                throw new ArgumentException(exxurir.zgmntffc(14735));
            }

            sender._client = client;
            sender._server = server;
            sender._rawContent = rawContent;
            return sender;
        }

        public void SaveDraft()
        {
            // Drafts exist only for MsGraphApi; any other protocol throws before a request is
            // made.
            if (_server.Protocol != ServerProtocol.MsGraphApi)
            {
                throw new System.Exception(exxurir.zgmntffc(14391));
            }

            if (_server.Protocol == ServerProtocol.MsGraphApi)
            {
                if (_client.UseSessionFileInGraphApi)
                {
                    // With UseSessionFileInGraphApi and more than 2097152 attachment bytes in
                    // total, the session path runs with draftOnly true, so the draft is created
                    // and filled but not sent.
                    if (HasLargeAttachments())
                    {
                        _sendStarted = false;
                        SendBySession(true);
                        return;
                    }
                }
            }

            // Otherwise the whole encoded message goes up in one draft-creation request.
            UploadDraft();
        }

        private void UploadDraft()
        {
            try
            {
                PrepareSecurityProtocol();

                // The draft body is the complete encoded MIME message, Base64-encoded and taken as
                // UTF-8 bytes, the same form BuildRequestBody uses for MsGraphApi.
                byte[] buffer = Encoding.UTF8.GetBytes(Convert.ToBase64String(_mail.EncodedContent));
                // Added to whatever _totalSize already holds; if HasLargeAttachments ran first,
                // that already includes the attachment lengths.
                _totalSize += buffer.Length;
                _sentSize = 0;

                CreateDraftMessage(buffer);

                // Reports _totalSize out of _totalSize once the draft request has returned.
                _client.zfuxahfd(_totalSize, _totalSize);
            }
            catch (SmtpTerminatedException)
            {
                // On client termination the in-flight request is aborted so its connection is
                // dropped, and the exception continues upward.
                if (_request != null)
                    _request.Abort();
                throw;
            }
            catch (WebException ex)
            {
                // For an HTTP protocol error with a readable body this throws SmtpServerException;
                // otherwise the original WebException is rethrown.
                HandleWebException(ref ex);
                throw;
            }
        }

        public void Send()
        {
            // Logs the server description through the client's zdoefjqf before any protocol branch
            // runs.
            _client.zdoefjqf.zofyvobb(_server.ToConversationString());

            // WebDav has its own two-request flow and never uses the session path.
            if (_server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                SendByWebDav();
                return;
            }

            if (_server.Protocol == ServerProtocol.MsGraphApi)
            {
                if (_client.UseSessionFileInGraphApi)
                {
                    // _mail is null for raw-content instances, so those always go out in a single
                    // request.
                    if (_mail != null && HasLargeAttachments())
                    {
                        _sendStarted = false;
                        SendBySession(false);
                        return;
                    }
                }
            }

            try
            {
                // Single-request path: one request to GetServiceUrl, the whole body from
                // BuildRequestBody, and the reply checked by ProcessResponse.
                PrepareSecurityProtocol();
                CreateRequest("");
                WriteRequestBody();
                ProcessResponse(GetResponse());
            }
            catch (SmtpTerminatedException)
            {
                _request?.Abort();
                throw;
            }
            catch (WebException ex)
            {
                HandleWebException(ref ex);
                throw;
            }
        }

        private void SendByWebDav()
        {
            try
            {
                PrepareSecurityProtocol();

                // A per-user action URL is tried first, and an empty result falls back to
                // GetWebDavUrl; either way a new GUID goes into the target, so each send uses a
                // distinct URL.
                string sessionid = GetWebDavSessionUrl();
                if (string.IsNullOrEmpty(sessionid))
                {
                    string url = GetWebDavUrl();
                    sessionid = string.Format(exxurir.zgmntffc(14509), url,
                        Guid.NewGuid().ToString());
                }
                else
                {
                    sessionid = string.Format(exxurir.zgmntffc(14959), sessionid,
                        Guid.NewGuid().ToString());
                }

                // The message is written to that URL with the forms-login cookies, if there are
                // any.
                CreateRequest(sessionid);
                ApplyCookies();
                WriteRequestBody();

                String response = GetResponse();
                ProcessResponse(response);

                // The second request goes to the same URL without a body; it sets its own method
                // and a header whose value is built from GetWebDavUrl, and its reply is checked
                // like the first.
                string destUrl = string.Format(exxurir.zgmntffc(14942), GetWebDavUrl());
                CreateRequest(sessionid);
                ApplyCookies();

                _request.Method = exxurir.zgmntffc(14939);
                _request.Headers.Add(exxurir.zgmntffc(14904), destUrl);

                response = GetResponse();
                ProcessResponse(response);
            }
            catch (SmtpTerminatedException)
            {
                if (_request != null)
                    _request.Abort();
                throw;
            }
            catch (WebException ex)
            {
                HandleWebException(ref ex);
                throw;
            }
        }

        /// <summary>
        /// Sends data on the already configured _request without counting it as progress and
        /// returns the response text.
        /// </summary>
        private string PostRequest(byte[] data)
        {
            // ContentLength has to be set before the request stream is opened.
            _request.ContentLength = data.Length;

            IAsyncResult requestSyncResult = _request.BeginGetRequestStream(null, null);
            WaitForCompletion(requestSyncResult);

            // control the progress event in stream, must wait until HTTP connected
            _reportProgress = false;

            using (Stream requestStream = _request.EndGetRequestStream(requestSyncResult))
            {
                WriteData(data, requestStream);
            }

            return GetResponse();
        }

        /// <summary>
        /// Returns the action URL from QueryActionUrl, or an empty string when the server answers
        /// with a status other than 440 or fails without an HTTP reply.
        /// </summary>
        private string GetWebDavSessionUrl()
        {
            string actionUrl = null;
            try
            {
                actionUrl = QueryActionUrl();
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    // Status 440 triggers a forms login and one retry; the retry sits outside the
                    // try, so a second failure propagates to SendByWebDav.
                    if (((HttpWebResponse)(ex.Response)).StatusCode == (HttpStatusCode)440)
                    {
                        FormsLogin();
                        actionUrl = QueryActionUrl();
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }

            return actionUrl;
        }

        /// <summary>
        /// Posts the user name and password, URL-encoded, to a login path on the WebDav host and
        /// keeps the response cookies for ApplyCookies.
        /// </summary>
        private void FormsLogin()
        {
            String sServer = GetWebDavUrl();
            // The host part ends at the first match of a separator, searched from index 8; if none
            // is found IndexOf returns -1 and Substring throws ArgumentOutOfRangeException.
            String destUrl = sServer.Substring(0, sServer.IndexOf(exxurir.zgmntffc(15627), 8)) + exxurir.zgmntffc(15625);
            CreateRequest(destUrl);

            _request.Method = exxurir.zgmntffc(15851);
            // HttpWebRequest fills webResponse.Cookies only when a CookieContainer is attached to
            // the request.
            _request.CookieContainer = new CookieContainer();
            _request.ContentType = exxurir.zgmntffc(15006);

            string body = string.Format(exxurir.zgmntffc(15068), 
                sServer, WebUtility.UrlEncode(_server.User), WebUtility.UrlEncode(_server.Password));
            Encoding enc = Encoding.UTF8;
            byte[] buffer = enc.GetBytes(body);
            _request.ContentLength = buffer.Length;

            IAsyncResult requestSyncResult = _request.BeginGetRequestStream(null, null);
            WaitForCompletion(requestSyncResult);

            _reportProgress = false;

            using (Stream requestStream = _request.EndGetRequestStream(requestSyncResult))
            {
                WriteData(buffer, requestStream);
            }

            requestSyncResult = _request.BeginGetResponse(null, null);
            WaitForCompletion(requestSyncResult);
            using (HttpWebResponse webResponse = (HttpWebResponse)_request.EndGetResponse(requestSyncResult))
            {
                // Fewer than two cookies is treated as a failed login.
                if (webResponse.Cookies.Count < 2)
                {
                    throw new Exception(exxurir.zgmntffc(15854));
                }

                _cookies = webResponse.Cookies;
            }
        }

        /// <summary>
        /// Gives the current request a fresh container holding the saved login cookies; without a
        /// login the request is left untouched.
        /// </summary>
        private void ApplyCookies()
        {
            if (_cookies != null)
            {
                _request.CookieContainer = new CookieContainer();
                // Works like a foreach over _cookies, disposing the enumerator when it is
                // disposable.
                IEnumerator enumerator = _cookies.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        Cookie cookie = (Cookie)enumerator.Current;
                        _request.CookieContainer.Add(cookie);
                    }
                }
                finally
                {
                    if (enumerator is IDisposable)
                    {
                        (enumerator as IDisposable).Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Queries the WebDav URL with an XML body and a one-item range, then extracts the action
        /// URL text from the reply.
        /// </summary>
        private String QueryActionUrl()
        {
            String actionUrl;
            String sServer = GetWebDavUrl();
            string body = exxurir.zgmntffc(15362) + sServer + exxurir.zgmntffc(15493);

            CreateRequest(sServer);
            ApplyCookies();

            _request.Method = exxurir.zgmntffc(15369);
            _request.ContentType = exxurir.zgmntffc(15404);
            // Adds a Range header of 1 to 1 in the unit named by the string.
            _request.AddRange(exxurir.zgmntffc(16162), 1, 1);

            Encoding enc = Encoding.UTF8;
            byte[] buffer = enc.GetBytes(body);
            actionUrl = PostRequest(buffer);
            return ParseActionUrl(actionUrl);
        }

        /// <summary>
        /// Parses the reply with external resolution turned off through a null XmlResolver and
        /// selects one node by an XPath over three registered namespace prefixes.
        /// </summary>
        private String ParseActionUrl(String responseXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(responseXml);

            //Create an XmlNamespaceManager to resolve namespaces.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace(exxurir.zgmntffc(16165), exxurir.zgmntffc(16370));
            nsmgr.AddNamespace(exxurir.zgmntffc(16373), exxurir.zgmntffc(16363));
            nsmgr.AddNamespace(exxurir.zgmntffc(16325), exxurir.zgmntffc(16315));

            XmlNode data = doc.DocumentElement.SelectSingleNode(exxurir.zgmntffc(16301), nsmgr);
            // An absent node gives an empty string, so the caller falls back to the default path.
            return data == null ? string.Empty : data.InnerText;
        }

        /// <summary>
        /// Logs the message. For ProtocolError it reads the body as UTF-8, logs it when non-empty,
        /// and throws SmtpServerException carrying the numeric HTTP status plus the message and
        /// body. When Status is not ProtocolError or the stream is null it returns normally, and
        /// the caller's throw rethrows the WebException.
        /// </summary>
        private void HandleWebException(ref WebException exception)
        {

            _client.zdoefjqf.zofyvoaz(exception.Message);

            if (exception.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse webResponse = (HttpWebResponse)(exception.Response);
                using (Stream sm = webResponse.GetResponseStream())
                {
                    if (sm != null)
                    {
                        using (StreamReader sr = new StreamReader(sm, Encoding.UTF8))
                        {
                            string error = sr.ReadToEnd();

                            if (!string.IsNullOrEmpty(error))
                                _client.zdoefjqf.zofyvobb(error);

                            if (error == null)
                                error = "";

                            throw new SmtpServerException(string.Format(exxurir.zgmntffc(16263), (int)webResponse.StatusCode), string.Format(exxurir.zgmntffc(15995), exception.Message, error));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Logs the response, checks the body only for ExchangeEWS, then logs a completion line;
        /// other protocols rely on EndGetResponse having already thrown for an error status.
        /// </summary>
        private void ProcessResponse(String response)
        {
            _client.zdoefjqf.zofyvobd(response);
            if (_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                CheckEwsResponse(response);
            }

            _client.zdoefjqf.zofyvoay(exxurir.zgmntffc(15987));
        }

        /// <summary>
        /// An HTTP success can still carry a failure inside the XML, so the response code node is
        /// read and compared with the accepted code.
        /// </summary>
        private void CheckEwsResponse(String response)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(response);

            //Create an XmlNamespaceManager to resolve namespaces.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace(exxurir.zgmntffc(15926), exxurir.zgmntffc(15924));
            nsmgr.AddNamespace(exxurir.zgmntffc(15874), exxurir.zgmntffc(15872));
            nsmgr.AddNamespace(exxurir.zgmntffc(16078), exxurir.zgmntffc(16076));

            XmlNode rootNode = doc.DocumentElement;

            XmlNode node = rootNode.SelectSingleNode(exxurir.zgmntffc(16015), nsmgr);
            // The default equals the string the comparison accepts, so a missing node returns
            // without error; only the first seven characters are compared, ignoring case.
            string retCode = exxurir.zgmntffc(12597);

            if (node != null)
            {
                // Characters from a fixed set are trimmed from both ends before comparing.
                retCode = node.InnerText.Trim(exxurir.zgmntffc(12589).ToCharArray());
            }

            // NoError if not specific result
            if (String.Compare(retCode, 0, exxurir.zgmntffc(12597), 0, 7, true) == 0)
            {
                return;
            }

            // Otherwise the description node's text, or a default text, goes with the code into
            // SmtpServerException.
            node = rootNode.SelectSingleNode(exxurir.zgmntffc(12576), nsmgr);
            string retDesc = exxurir.zgmntffc(12751);
            if (node != null)
            {
                retDesc = node.InnerText;
            }

            throw new SmtpServerException(retCode, retDesc);
        }

        /// <summary>
        /// Sets the process-wide ServicePointManager.SecurityProtocol, so it also affects every
        /// other HttpWebRequest in the process; each send path calls it first.
        /// </summary>
        private void PrepareSecurityProtocol()
        {
            // To avoid "Authentication failed, because the remote party has closed
            // the transport stream." exception with the error code 0x80131509
            System.Net.ServicePointManager.SecurityProtocol =
               SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Every request starts here: an empty URL means the service URL from GetServiceUrl, and
        /// the new request gets the proxy, both timeouts and the credentials. Timeout is in
        /// seconds, so 30 becomes 30000 ms.
        /// </summary>
        private void CreateRequest(String requestUrl = "")
        {
            string url = string.IsNullOrEmpty(requestUrl) ? GetServiceUrl() : requestUrl;

            _client.zdoefjqf.zofyvoay(string.Format(exxurir.zgmntffc(12730), url));

            _request = (HttpWebRequest)WebRequest.Create(url);

            ApplyProxy();

            _request.Timeout = _client.Timeout * 1000;
            _request.ReadWriteTimeout = _client.Timeout * 1000;

            ApplyCredentials();
        }

        /// <summary>
        /// The proxy is applied only for the Http proxy protocol and only when a proxy host
        /// is set. Otherwise the system default proxy stays.
        /// </summary>
        private void ApplyProxy()
        {
            if (_server.ProxyProtocol == SocksProxyProtocol.Http && _server.SocksProxyServer.Length > 0)
            {
                WebProxy proxy = new WebProxy(_server.SocksProxyServer, _server.SocksProxyPort);
                proxy.UseDefaultCredentials = false;
                // Credentials go on the proxy only when both user and password are non-empty;
                // default credentials are switched off.
                if (_server.SocksProxyUser.Length > 0 && _server.SocksProxyPassword.Length > 0)
                    proxy.Credentials = new NetworkCredential(_server.SocksProxyUser, _server.SocksProxyPassword);
                _request.Proxy = proxy;
            }
        }

        /// <summary>
        /// Auto becomes XOAUTH2 only for MsGraphApi and GmailApi; XOAUTH2 puts Password, used as
        /// the token, into a formatted header, and every other type uses NetworkCredential.
        /// </summary>
        private void ApplyCredentials()
        {
            SmtpAuthType authType = this._server.AuthType;
            if (authType == SmtpAuthType.Auto &&
                (_server.Protocol == ServerProtocol.MsGraphApi || _server.Protocol == ServerProtocol.GmailApi))
            {
                // O365 modern Authentication (Not Basic Authentication)
                authType = SmtpAuthType.XOAUTH2;
            }

            if (authType == SmtpAuthType.XOAUTH2)
            {
                _request.Headers.Add(exxurir.zgmntffc(12678), string.Format(exxurir.zgmntffc(12367),
                    _server.Password));
                _request.PreAuthenticate = true;
            }
            else
            {
                String domain = "", user;
                user = this._server.User;
                // A separator in User splits it: text before the first separator becomes the
                // domain and text after it the user name; without one the domain stays empty and
                // the two-argument NetworkCredential is used.
                int pos = user.IndexOf(exxurir.zgmntffc(12307));
                if (pos != -1)
                {
                    domain = user.Substring(0, pos);
                    user = user.Substring(pos + 1);
                }

                _request.Credentials = domain.Length == 0 ?
                    new NetworkCredential(user, this._server.Password) :
                    new NetworkCredential(user, this._server.Password, domain);
            }

            // For EWS an impersonation header is added only when GetImpersonatedUser returns a
            // non-empty name.
            if (_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                string impersonateUser = GetImpersonatedUser();
                if (impersonateUser.Length > 0)
                    _request.Headers.Add(exxurir.zgmntffc(12305), impersonateUser);
            }
        }

        /// <summary>
        /// Sums zmqhseqm over every Attachment part and compares the sum with LargeAttachmentSize,
        /// and resets _totalSize to the sum of their EncodedLength. Three attachments of 1000000
        /// give 3000000 &gt; 2097152, so the result is true even though none is large alone.
        /// </summary>
        private bool HasLargeAttachments()
        {
            int totalAtt = 0, i;
            MimePartCollection mimeParts;
            object mp;

            _totalSize = 0;
            mimeParts = _mail.MimeParts;
            for (i = 0; i < mimeParts.Count; i++)
            {
                mp = mimeParts[i];
                if (mp is Attachment)
                {
                    totalAtt += (mp as Attachment).zmqhseqm;
                    _totalSize += ((Attachment)mp).EncodedLength;
                }
            }
            return totalAtt > LargeAttachmentSize;
        }

        /// <summary>
        /// Creates a draft from the message without attachments, adds each attachment to it, and
        /// sends it unless draftOnly is set. The id from CreateDraftMessage ties the later requests
        /// together, so the draft has to exist first.
        /// </summary>
        private void SendBySession(bool draftOnly)
        {
            try
            {
                PrepareSecurityProtocol();

                byte[] buffer = Encoding.UTF8.GetBytes(Convert.ToBase64String(_mail.GetContentWithoutAttachment()));
                _totalSize += buffer.Length;
                // A fixed 1024 bytes are added to the total on top of the body and attachment
                // sizes.
                _totalSize += 1024;
                _sentSize = 0;

                String draftId = CreateDraftMessage(buffer);

                MimePartCollection mimeParts = this._mail.MimeParts;
                int i = 0;
                Object mp;

                for (i = 0; i < mimeParts.Count; i++)
                {
                    mp = mimeParts[i];
                    if (mp is Attachment)
                    {
                        Attachment att = (mp as Attachment);
                        // Each attachment is judged alone here: one over 2097152 bytes goes
                        // through the chunked upload, smaller ones through a single request.
                        if (att.zmqhseqm > LargeAttachmentSize)
                        {
                            UploadLargeAttachment(att, draftId);
                        }
                        else
                        {
                            UploadAttachment((mp as Attachment), draftId);
                        }
                    }
                }

                if (!draftOnly)
                {
                    SendDraftMessage(draftId);
                }

                // Closes progress at the full total once every request has returned.
                _client.zfuxahfd(_totalSize, _totalSize);

            }
            catch (SmtpTerminatedException)
            {
                if (_request != null)
                    _request.Abort();
                throw;
            }
            catch (WebException ex)
            {
                HandleWebException(ref ex);
                throw;
            }
        }

        /// <summary>
        /// Opens an upload session for the draft with a header giving name, optional content id and
        /// raw length, reads the upload URL from the JSON reply, then posts the raw bytes in
        /// UploadChunkSize pieces, each labelled with first byte, last byte and total. A
        /// 2500000-byte file goes up as 0-1048575, 1048576-2097151 and 2097152-2499999.
        /// </summary>
        private void UploadLargeAttachment(Attachment attachment, String draftId)
        {
            string body = string.Format(exxurir.zgmntffc(13112), GetGraphUserUrl(), draftId);
            CreateRequest(body);
            byte[] fileContent = attachment.UnencodeContent;
            string contentId = attachment.ContentID;

            string streamHeader;

            if (string.IsNullOrEmpty(contentId))
            {
                streamHeader = string.Format(exxurir.zgmntffc(13064), attachment.Name, fileContent.Length);
            }
            else
            {
                streamHeader = string.Format(exxurir.zgmntffc(12885), attachment.Name, contentId, fileContent.Length);
            }

            byte[] streamHeaderBytes = Encoding.UTF8.GetBytes(streamHeader);

            WriteRequest(exxurir.zgmntffc(12971), exxurir.zgmntffc(13651), streamHeaderBytes);
            string postUrl = SimpleJsonParser.GetJsonString(GetResponse(), exxurir.zgmntffc(13591));

            int len = fileContent.Length, chunkSize, readed = 0;

            while (len > 0)
            {
                chunkSize = len > UploadChunkSize ? UploadChunkSize : len;

                byte[] buffer = new byte[chunkSize];
                Buffer.BlockCopy(fileContent, readed, buffer, 0, chunkSize);

                _client.zdoefjqf.zofyvoay(string.Format(exxurir.zgmntffc(13787), postUrl));

                // Each chunk gets a new request to postUrl created directly rather than through
                // CreateRequest, so it carries the proxy and timeouts but no credentials.
                _request = (HttpWebRequest)WebRequest.Create(postUrl);

                _request.Timeout = _client.Timeout * 1000;
                _request.ReadWriteTimeout = _client.Timeout * 1000;

                ApplyProxy();

                _request.Headers.Set(exxurir.zgmntffc(13764), string.Format(exxurir.zgmntffc(13418), readed,
                    readed + chunkSize - 1, fileContent.Length));

                WriteRequest(exxurir.zgmntffc(13816), exxurir.zgmntffc(13820), buffer);

                // The reply is read only to finish the exchange; an HTTP error here reaches
                // SendBySession as a WebException.
                GetResponse();

                len = len - chunkSize;

                readed += chunkSize;
            }

        }

        /// <summary>
        /// Adds one attachment to the draft in a single request whose body embeds the name, the
        /// optional content id and the whole content as Base64.
        /// </summary>
        private void UploadAttachment(Attachment attachment, String draftId)
        {
            string body = string.Format(exxurir.zgmntffc(14181), GetGraphUserUrl(), draftId);
            CreateRequest(body);
            string content = (System.Convert.ToBase64String(attachment.UnencodeContent));
            string contentId = attachment.ContentID;
            string streamHeaders;

            if (string.IsNullOrEmpty(contentId))
            {
                streamHeaders = string.Format(exxurir.zgmntffc(14111), attachment.Name, content);
            }
            else
            {
                streamHeaders = string.Format(exxurir.zgmntffc(14230), attachment.Name, contentId,
                content);
            }

            byte[] streamHeadersBytes = Encoding.UTF8.GetBytes(streamHeaders);
            WriteRequest(exxurir.zgmntffc(14058), exxurir.zgmntffc(14036), streamHeadersBytes);
            GetResponse();
        }

        /// <summary>
        /// Creates the draft in one request and returns the id read from the JSON reply; SaveDraft
        /// and the session path both depend on that id.
        /// </summary>
        private string CreateDraftMessage(byte[] content)
        {
            string body = string.Format(exxurir.zgmntffc(13953), GetGraphUserUrl());
            CreateRequest(body);
            WriteRequest(exxurir.zgmntffc(10589), exxurir.zgmntffc(10576), content);
            return SimpleJsonParser.GetJsonString(GetResponse(), exxurir.zgmntffc(10573));
        }

        /// <summary>
        /// Sends a stored draft with an empty body, so ContentLength is 0 and no request stream is
        /// opened.
        /// </summary>
        private void SendDraftMessage(string draftId)
        {
            string uploadUrl = string.Format(exxurir.zgmntffc(10562), GetGraphUserUrl(), draftId);
            CreateRequest(uploadUrl);

            _request.Method = exxurir.zgmntffc(10518);
            _request.ContentLength = 0;
            GetResponse();
        }

        /// <summary>
        /// Body writer for the draft and session requests: sets method, content type and length,
        /// waits for the connection, raises zfuxaheu and zfuxahez once per session, then writes
        /// with progress counted against _totalSize.
        /// </summary>
        private void WriteRequest(String method, String contentType, byte[] data)
        {
            _request.Method = method;
            _request.ContentType = contentType;
            _request.ContentLength = data.Length;
            _client.zdoefjqf.zofyvoay(string.Format(exxurir.zgmntffc(10720), data.Length));
            IAsyncResult requestSyncResult;
            _reportProgress = true;
            requestSyncResult = _request.BeginGetRequestStream(null, null);
            WaitForCompletion(requestSyncResult);
            if (!_sendStarted)
            {
                // 0 bytes count event for trigger begin socket event
                _client.zfuxaheu();
                _client.zfuxahez();
                _sendStarted = true;
            }

            using (Stream requestStream = _request.EndGetRequestStream(requestSyncResult))
            {
                WriteWithProgress(data, requestStream);
            }
        }

        /// <summary>
        /// Chooses method and content type by protocol, sends the BuildRequestBody bytes, and
        /// raises zfuxaheu and zfuxahez on every call; progress here counts only this buffer,
        /// through WriteData.
        /// </summary>
        private void WriteRequestBody()
        {
            if (_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                _request.Method = exxurir.zgmntffc(10358);
                _request.ContentType = exxurir.zgmntffc(10304);
            }
            else if (_server.Protocol == ServerProtocol.MsGraphApi)
            {
                _request.Method = exxurir.zgmntffc(10358);
                _request.ContentType = exxurir.zgmntffc(10303);
            }
            else if (_server.Protocol == ServerProtocol.GmailApi)
            {
                _request.Method = exxurir.zgmntffc(10358);
                _request.ContentType = exxurir.zgmntffc(10292);
            }
            else if (_server.Protocol == ServerProtocol.ExchangeWebDav)
            {
                _request.Method = exxurir.zgmntffc(10277);
                _request.ContentType = exxurir.zgmntffc(10292);
            }
            else
            {
                _request.ContentType = exxurir.zgmntffc(10265);
            }

            byte[] buffer = BuildRequestBody();

            _request.ContentLength = buffer.Length;

            _reportProgress = true;

            _client.zdoefjqf.zofyvoay(string.Format(exxurir.zgmntffc(10495), buffer.Length));

            var requestSyncResult = _request.BeginGetRequestStream(null, null);
            WaitForCompletion(requestSyncResult);

            _client.zfuxaheu();

            // 0 bytes count event for trigger begin socket event
            _client.zfuxahez();

            using (Stream requestStream = _request.EndGetRequestStream(requestSyncResult))
            {
                WriteData(buffer, requestStream);
            }
        }

        /// <summary>
        /// Adds each slice to _sentSize, so progress continues across all requests of a session
        /// instead of restarting with each buffer.
        /// </summary>
        private void WriteWithProgress(byte[] data, Stream stream)
        {
            int offset = 0, size;
            int blockSize = BlockSize;
            int length = data.Length;
            IAsyncResult syncResult;
            while (length > 0)
            {
                if (length > blockSize)
                {
                    size = blockSize;
                }
                else
                {
                    size = length;
                }

                syncResult = stream.BeginWrite(data, offset, size, null, null); //send async;
                WaitForCompletion(syncResult);
                stream.EndWrite(syncResult);

                _sentSize += size;

                if (_reportProgress)
                {
                    _client.zfuxahfd(_sentSize, _totalSize);
                }

                offset += size;
                length -= size;
            }
        }

        /// <summary>
        /// Same slicing as WriteWithProgress, but progress counts only this buffer: 20000 bytes
        /// report 8191, 16382 and 20000 out of 20000.
        /// </summary>
        private void WriteData(byte[] data, Stream stream)
        {
            int offset = 0, size, sent = 0;
            int blockSize = BlockSize;
            int length = data.Length;
            IAsyncResult syncResult;
            while (length > 0)
            {
                if (length > blockSize)
                {
                    size = blockSize;
                }
                else
                {
                    size = length;
                }

                syncResult = stream.BeginWrite(data, offset, size, null, null);
                WaitForCompletion(syncResult);
                stream.EndWrite(syncResult);
                sent += size;
                if (_reportProgress)
                {
                    _client.zfuxahfd(sent, data.Length);
                }

                offset += size;
                length -= size;
            }
        }

        private String GetResponse()
        {
            // get and feed back the response from server
            IAsyncResult syncResult = _request.BeginGetResponse(null, null);
            WaitForCompletion(syncResult);
            // EndGetResponse throws WebException for HTTP error statuses, which the send paths
            // hand to HandleWebException.
            using (WebResponse response = _request.EndGetResponse(syncResult))
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    return ReadResponse(responseStream);
                }
            }
        }

        /// <summary>
        /// Reads up to 1024 bytes per call until a read returns 0. One Decoder serves the whole
        /// stream, so a UTF-8 sequence split across two reads is joined correctly, and chars is
        /// sized by GetMaxCharCount(1024) so one read always fits.
        /// </summary>
        private String ReadResponse(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];
            byte[] buffer;
            int count;
            IAsyncResult asyncRead;
            do
            {
                buffer = new byte[1024 + 1];
                asyncRead = stream.BeginRead(buffer, 0, 1024, null, null);
                WaitForCompletion(asyncRead);
                count = stream.EndRead(asyncRead);
                if (count > 0)
                {
                    int charCount = decoder.GetChars(buffer, 0, count, chars, 0);
                    sb.Append(chars, 0, charCount);
                }
            } while (count > 0);

            return sb.ToString();
        }

        /// <summary>
        /// ExchangeEWS wraps the content in a request built by zexxurhu with the impersonated user
        /// and the client's SaveCopy flag, MsGraphApi sends the MIME bytes as Base64 text, and the
        /// other protocols send the bytes unchanged. Raw content from the second Create overload
        /// takes precedence over _mail.
        /// </summary>
        private byte[] BuildRequestBody()
        {
            byte[] buffer;
            bool saveSent = _client.SaveCopy;
            ServerProtocol protocol = this._server.Protocol;
            if (this._server.Protocol == ServerProtocol.ExchangeEWS)
            {
                String impersonateUser = GetImpersonatedUser();

                if (this._rawContent != null)
                    buffer = Encoding.UTF8.GetBytes(zexxurhu.zxbsoowv(this._rawContent, impersonateUser, saveSent));
                else
                    buffer = Encoding.UTF8.GetBytes(zexxurhu.zxbsoowu(this._mail, impersonateUser, saveSent));
            }
            else if (this._server.Protocol == ServerProtocol.MsGraphApi)
            {
                if (this._rawContent != null)
                    buffer = Encoding.UTF8.GetBytes(System.Convert.ToBase64String(this._rawContent));
                else
                    buffer = Encoding.UTF8.GetBytes(Convert.ToBase64String(this._mail.EncodedContent));
            }
            else
            {
                if (this._rawContent != null)
                    buffer = this._rawContent;
                else
                    buffer = this._mail.EncodedContent;
            }

            return buffer;
        }

        /// <summary>
        /// A non-empty EWSImpersonatedUser is returned as is. Otherwise, with XOAUTH2, the token in
        /// Password is read as a JWT: when the first claim is non-empty and the second empty, the
        /// server User is returned; in every other case the empty setting comes back and no header
        /// is added.
        /// </summary>
        private String GetImpersonatedUser()
        {
            String impersonateUser = this._server.EWSImpersonatedUser;
            if (this._server.EWSImpersonatedUser.Length == 0)
            {
                if (this._server.AuthType == SmtpAuthType.XOAUTH2)
                {
                    string payloadStr = SimpleJsonParser.DecodeJwtPlayload(this._server.Password);
                    String defaultDomain = SimpleJsonParser.GetJsonValue(payloadStr,
                        exxurir.zgmntffc(11087)).Trim(exxurir.zgmntffc(11078).ToCharArray());
                    String originUser = SimpleJsonParser.GetJsonValue(payloadStr,
                        exxurir.zgmntffc(11065)).Trim(exxurir.zgmntffc(11078).ToCharArray());
                    if (defaultDomain.Length > 0)
                    {
                        if (originUser.Length == 0)
                            impersonateUser = this._server.User;
                    }
                }
            }

            return impersonateUser;
        }

        /// <summary>
        /// Polls the wait handle every 100 ms and calls the client's zfuxahey between polls. Once
        /// more than Timeout seconds have passed since the call began it throws a WebException with
        /// Timeout status, which HandleWebException only logs before it is rethrown.
        /// </summary>
        private void WaitForCompletion(IAsyncResult asyncResult)
        {
            DateTime breakDateTime = DateTime.Now;
            while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
            {
                if (breakDateTime.AddSeconds(this._client.Timeout) < DateTime.Now)
                {
                    throw new WebException(exxurir.zgmntffc(11027),
                        WebExceptionStatus.Timeout);
                }

                this._client.zfuxahey();
            }
        }

        /// <summary>
        /// Protocol chooses the default URL for CreateRequest; SMTP reaches the default case and
        /// throws.
        /// </summary>
        private String GetServiceUrl()
        {
            switch (this._server.Protocol)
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
                    throw new ArgumentException(exxurir.zgmntffc(11212));
            }
        }

        /// <summary>
        /// Appends a path when the server string lacks a marker, then adds one of two prefixes,
        /// chosen by whether ConnectType is ConnectSSLAuto, unless the string already starts with
        /// the expected one; that prefix check is case-sensitive.
        /// </summary>
        private String GetEwsUrl()
        {
            String url = this._server.Server;
            if (url.IndexOf(exxurir.zgmntffc(10815)) == -1)
                url = url + exxurir.zgmntffc(10779);

            if (String.Compare(url, 0, exxurir.zgmntffc(10753), 0,
                exxurir.zgmntffc(10753).Length) != 0)
            {
                if (this._server.ConnectType != SmtpConnectType.ConnectSSLAuto)
                {
                    url = exxurir.zgmntffc(11004) + url;
                }
                else
                {
                    url = exxurir.zgmntffc(10756) + url;
                }
            }

            return url;
        }

        /// <summary>
        /// Built like GetEwsUrl, then followed by Alias, or by User when Alias is empty, with
        /// everything up to the first '/' removed: "team/box1" becomes "box1".
        /// </summary>
        private String GetWebDavUrl()
        {
            String url = this._server.Server;
            if (url.IndexOf(exxurir.zgmntffc(10987)) == -1)
                url = url + exxurir.zgmntffc(10985);

            if (String.Compare(url, 0, exxurir.zgmntffc(10973), 0,
                exxurir.zgmntffc(10973).Length) != 0)
            {
                if (this._server.ConnectType != SmtpConnectType.ConnectSSLAuto)
                {
                    url = exxurir.zgmntffc(11841) + url;
                }
                else
                {
                    url = exxurir.zgmntffc(11858) + url;
                }
            }

            string userAlias = this._server.Alias.Length > 0 ? this._server.Alias : this._server.User;
            int pos = userAlias.IndexOf('/');
            if (pos != -1)
            {
                userAlias = userAlias.Substring(pos + 1);
            }
            return url + userAlias;
        }

        /// <summary>
        /// Base URL for every MsGraphApi request. An empty Server gives a default URL for the alias
        /// or user, and a Server equal to one fixed value, ignoring case, gives another format. Any
        /// other Server gets the user path appended if its marker is missing and a prefix if
        /// absent, and a matching trailing suffix, ignoring case, is removed.
        /// </summary>
        private string GetGraphUserUrl()
        {
            string server = _server.Server;
            if (server.Length == 0)
            {
                return string.Format(
                    exxurir.zgmntffc(12015), 
                    (string.IsNullOrEmpty(_server.Alias) ? _server.User: _server.Alias));
            }

            if (String.Compare(server, exxurir.zgmntffc(11945), true) == 0)
            {
                return string.Format(
                    exxurir.zgmntffc(8572), 
                    server, 
                    (string.IsNullOrEmpty(_server.Alias) ? _server.User : _server.Alias));
            }

            if (server.IndexOf(exxurir.zgmntffc(8694)) == -1)
            {
                server = server + string.Format(exxurir.zgmntffc(8692),
                    (string.IsNullOrEmpty(_server.Alias) ? _server.User : _server.Alias));
            }

            if (String.Compare(server, 0, exxurir.zgmntffc(8667), 0, 
                exxurir.zgmntffc(8667).Length) != 0)
            {
                server = exxurir.zgmntffc(8670) + server;
            }

            if (server.Length > exxurir.zgmntffc(8661).Length)
            {
                if (String.Compare(server, server.Length - exxurir.zgmntffc(8661).Length, 
                    exxurir.zgmntffc(8661), 0, exxurir.zgmntffc(8661).Length, true) == 0)
                {
                    server = server.Substring(0, server.Length - 
                        exxurir.zgmntffc(8643).Length);
                }
            }
            return server;
        }

        /// <summary>
        /// Appends the send action to the user URL from GetGraphUserUrl, the same base the draft
        /// URLs use.
        /// </summary>
        private String GetGraphSendUrl()
        {
            return string.Format(exxurir.zgmntffc(8313), GetGraphUserUrl());
        }

        /// <summary>
        /// An empty Server gives a fixed default; otherwise a path is appended when its marker is
        /// missing and a prefix is added when absent.
        /// </summary>
        private String GetGmailUrl()
        {
            String url = _server.Server;
            if (url.Length == 0)
                return exxurir.zgmntffc(8296);

            if (url.IndexOf(exxurir.zgmntffc(8221)) == -1)
                url = url + exxurir.zgmntffc(8211);

            if (String.Compare(url, 0, exxurir.zgmntffc(8410), 0, 
                exxurir.zgmntffc(8410).Length) != 0)
            {
                url = exxurir.zgmntffc(8413) + url;
            }

            return url;
        }
    }
}
