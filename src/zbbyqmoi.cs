/// <summary>
/// Delivers a message built from an EASendMail.SmtpMail or from raw bytes over HTTP, with the
/// target URL, method, body format and credentials picked per server.Protocol (ExchangeEWS,
/// ExchangeWebDav, GmailApi or MsGraphApi). A factory method builds the instance, then zeqkgpjz
/// sends the message and zeqkgpjx saves it as a Graph draft. Each step creates a fresh
/// HttpWebRequest in the shared request field via CreateRequest, writes the body in chunks and
/// reads the reply, and WaitForCompletion waits on each asynchronous call under the client's
/// timeout. For Graph with large attachments, the message is created as a draft, attachments are
/// added one request at a time (large ones through an upload session in 1 MiB pieces), and the
/// draft is then sent. totalLength and sentLength carry byte counts across those requests for the
/// progress calls to the client.
/// </summary>
internal class zbbyqmoi {

        /// <summary>
        /// Largest slice passed to a single BeginWrite in WriteTracked and WriteData, 8191 bytes; a
        /// 20000-byte body goes out as 8191, 8191 and 3618.
        /// </summary>
        const int WriteChunkSize = 8 * 1024 - 1;

        /// <summary>
        /// Slice size for upload-session requests in UploadLargeAttachment, 1 MiB (1048576 bytes);
        /// a 2.5 MiB file takes three requests of 1048576, 1048576 and 524288 bytes.
        /// </summary>
        const int UploadChunkSize = 1024 * 1024;

        /// <summary>
        /// Byte total used as the denominator for progress in WriteTracked; HasLargeAttachments
        /// zeroes it and adds attachment encoded lengths, and the draft paths then add the body
        /// length on top.
        /// </summary>
        private int totalLength;
        /// <summary>
        /// Bytes written so far across all requests of one draft-based send; reset to zero before
        /// the draft is created and grown by WriteTracked.
        /// </summary>
        private int sentLength;
        private EASendMail.SmtpClient client;
        private EASendMail.SmtpMail mail;
        private EASendMail.SmtpServer server;
        /// <summary>
        /// The request currently being built or awaited; CreateRequest and UploadLargeAttachment
        /// replace it, and the catch blocks abort whichever one is current when the operation is
        /// terminated.
        /// </summary>
        private System.Net.HttpWebRequest request;
        /// <summary>
        /// Set only by zeqkgpjw; when non-null it takes the place of mail.EncodedContent in every
        /// body builder.
        /// </summary>
        private byte[] rawMessage;
        /// <summary>
        /// Tells WriteData and WriteTracked whether to report per-chunk progress; WriteMessage and
        /// WriteRequestBody turn it on, while the WebDAV folder query and the forms logon turn it
        /// off.
        /// </summary>
        private bool reportProgress;
        /// <summary>
        /// Cookies from a successful forms logon, copied onto each later WebDAV request by
        /// ApplyCookies; null until LogonWebDavForms succeeds.
        /// </summary>
        private System.Net.CookieCollection cookies;
        /// <summary>
        /// Makes WriteRequestBody call client.zjdwwadz and client.zjdwwaee only once across the
        /// several requests of a multi-part Graph upload; cleared before UploadInParts starts.
        /// </summary>
        private bool sendingNotified;

        /// <summary>
        /// Private so instances come only from zeqkgpjv or zeqkgpjw, which fill client, server and
        /// either mail or rawMessage.
        /// </summary>
        private zbbyqmoi() {
        }

        /// <summary>
        /// Builds a sender for a composed SmtpMail; a server whose Protocol is SMTP is rejected
        /// with ArgumentException, since every path here sends over HTTP.
        /// </summary>
        public static zbbyqmoi zeqkgpjv(EASendMail.SmtpClient client, EASendMail.SmtpServer server, EASendMail.SmtpMail mail) {
            zbbyqmoi sender = new zbbyqmoi();
            if (server.Protocol == EASendMail.ServerProtocol.SMTP)
                throw new System.ArgumentException(bbyqmos.zjpcvcwr(18361));
            sender.client = client;
            sender.server = server;
            sender.mail = mail;
            return sender;
        }

        /// <summary>
        /// Builds a sender for an already encoded message held in data; ExchangeWebDav is rejected
        /// here as well as SMTP, so raw bytes go only to EWS, Gmail or Graph.
        /// </summary>
        public static zbbyqmoi zeqkgpjw(EASendMail.SmtpClient client, EASendMail.SmtpServer server, byte[] data) {
            zbbyqmoi sender = new zbbyqmoi();
            if (server.Protocol == EASendMail.ServerProtocol.SMTP || server.Protocol == EASendMail.ServerProtocol.ExchangeWebDav)
                throw new System.ArgumentException(bbyqmos.zjpcvcwr(18385));
            sender.client = client;
            sender.server = server;
            sender.rawMessage = data;
            return sender;
        }

        /// <summary>
        /// Stores the message as a Graph draft without sending it, and any other protocol throws.
        /// With session uploads enabled and attachments over the limit it goes through
        /// UploadInParts with draftOnly true; otherwise SaveMessageAsDraft creates the draft in one
        /// request.
        /// </summary>
        public void zeqkgpjx() {
            if (server.Protocol != EASendMail.ServerProtocol.MsGraphApi)
                throw new System.Exception(bbyqmos.zjpcvcwr(18177));
            // HasLargeAttachments runs only when UseSessionFileInGraphApi is true, and it also
            // resets and fills totalLength as a side effect, so it must be called before the
            // upload that reports against that total.
            if (server.Protocol == EASendMail.ServerProtocol.MsGraphApi && client.UseSessionFileInGraphApi == true && HasLargeAttachments() == true) {
                // large attachments
                sendingNotified = false;
                UploadInParts(true);
                return;
            }

            SaveMessageAsDraft();
        }

        /// <summary>
        /// Posts the whole message, base64-encoded and then turned into UTF-8 bytes, to the drafts
        /// endpoint as one body. It then reports totalLength as both done and total, so progress
        /// ends complete.
        /// </summary>
        private void SaveMessageAsDraft() {
            try {
                PrepareSecurity();
                byte[] content = System.Text.Encoding.UTF8.GetBytes(
                    System.Convert.ToBase64String((rawMessage == null) ? mail.EncodedContent : rawMessage));
                // Adds to whatever totalLength already holds; when HasLargeAttachments ran before,
                // that includes the attachment lengths.
                totalLength += content.Length;
                sentLength = 0;
                CreateDraft(content);
                client.zjdwwaeh(totalLength, totalLength);
            }
            catch (EASendMail.SmtpTerminatedException) {
                if (request != null)
                    request.Abort();
                throw;
            }
            catch (System.Net.WebException e) {
                // For HTTP error replies HandleWebException throws an SmtpServerException itself;
                // this rethrow only runs for other failures such as timeouts or connection errors.
                HandleWebException(ref e);
                throw;
            }

        }

        /// <summary>
        /// Sends the message. WebDAV takes its own two-request sequence, and Graph with session
        /// uploads and large attachments takes UploadInParts. Every other case makes one request to
        /// the URL from GetRequestUrl, with the body from BuildMessageBody.
        /// </summary>
        public void zeqkgpjz() {
            client.zsvdpfju.zpovmarx(server.ToConversationString());
            if (server.Protocol == EASendMail.ServerProtocol.ExchangeWebDav) {
                SendByWebDav();
                return;
            }

            // The mail != null test keeps raw-byte messages out of the multi-part path, which
            // needs mail.MimeParts.
            if (server.Protocol == EASendMail.ServerProtocol.MsGraphApi && client.UseSessionFileInGraphApi == true && mail != null && HasLargeAttachments() == true) {
                sendingNotified = false;
                UploadInParts(false);
                return;
            }

            try {
                PrepareSecurity();
                // An empty URL makes CreateRequest fall back to GetRequestUrl.
                CreateRequest("");
                WriteMessage();
                ProcessResponse(GetResponseText());
            }
            catch (EASendMail.SmtpTerminatedException) {
                if (request != null)
                    request.Abort();
                throw;
            }
            catch (System.Net.WebException e) {
                HandleWebException(ref e);
                throw;
            }
        }

        /// <summary>
        /// Stores the message as a new item under the folder URL found by QueryWebDavFolder, or
        /// under a URL derived from the mailbox URL if none is found, naming it with a new GUID so
        /// each send gets a fresh item. A second request to that same URL, with its own method and
        /// a destination header built from the mailbox URL, then acts on the stored item. Both
        /// requests carry the forms-logon cookies if there are any.
        /// </summary>
        private void SendByWebDav() {
            try {
                PrepareSecurity();
                string url = QueryWebDavFolder();
                // An empty result covers both a reply with no matching folder node and a failed
                // query with any status other than 440.
                if (string.IsNullOrEmpty(url)) {
                    url = GetWebDavUrl();
                    url = string.Format(bbyqmos.zjpcvcwr(18156), url, System.Guid.NewGuid().ToString());
                }
                else {
                    url = string.Format(bbyqmos.zjpcvcwr(18113), url, System.Guid.NewGuid().ToString());
                }
                CreateRequest(url);
                ApplyCookies();
                WriteMessage();
                ProcessResponse(GetResponseText());

                string destination = string.Format(bbyqmos.zjpcvcwr(17937), GetWebDavUrl());
                // A second request to the same item URL; CreateRequest replaces request, so the
                // cookies have to be applied again.
                CreateRequest(url);
                ApplyCookies();
                request.Method = bbyqmos.zjpcvcwr(17980);
                request.Headers.Add(bbyqmos.zjpcvcwr(17957), destination);
                ProcessResponse(GetResponseText());
            }
            catch (EASendMail.SmtpTerminatedException) {
                if (request != null)
                    request.Abort();
                throw;
            }
            catch (System.Net.WebException e) {
                HandleWebException(ref e);
                throw;
            }
        }

        /// <summary>
        /// Writes data as the request body without progress reports and returns the reply text;
        /// request must already exist with its method and headers set.
        /// </summary>
        private string PostAndReadResponse(byte[] data) {
            request.ContentLength = data.Length;

            System.IAsyncResult asyncResult = request.BeginGetRequestStream(null,null);
            WaitForCompletion(asyncResult);
            reportProgress = false;
            using (System.IO.Stream requestStream = request.EndGetRequestStream(asyncResult))
                WriteData(data, requestStream);
            return GetResponseText();
        }

        /// <summary>
        /// Asks for the folder URL. An HTTP 440 reply triggers a forms logon and one retry, and a
        /// failure of that retry propagates. Any other WebException yields an empty string.
        /// </summary>
        private string QueryWebDavFolder() {
            string folderUrl = null;
            try
            {
                folderUrl = RequestWebDavFolder();
            }
            catch (System.Net.WebException e)
            {
                if (e.Status == System.Net.WebExceptionStatus.ProtocolError &&
                    (int)((System.Net.HttpWebResponse)e.Response).StatusCode == 440)
                {
                    LogonWebDavForms();
                    folderUrl = RequestWebDavFolder();
                }
                else
                    return string.Empty;
            }

            return folderUrl;
        }

        /// <summary>
        /// Performs a forms logon by posting the mailbox URL and the URL-encoded user and password
        /// to an address built from the start of the mailbox URL. The reply must set at least two
        /// cookies, or an exception is thrown; those cookies are kept in the cookies field for
        /// later WebDAV requests.
        /// </summary>
        private void LogonWebDavForms() {
            byte[] formBytes = null;
            string owaUrl = GetWebDavUrl();
            // The separator search starts at index 8, so a match within the first eight characters
            // is ignored; the part before the match is kept and a fixed path is appended.
            string authUrl = owaUrl.Substring(0, owaUrl.IndexOf(bbyqmos.zjpcvcwr(16869), 8)) + bbyqmos.zjpcvcwr(16671);
            CreateRequest(authUrl);
            request.Method = bbyqmos.zjpcvcwr(16892);
            // HttpWebRequest fills response.Cookies only when a CookieContainer is set on the
            // request.
            request.CookieContainer = new System.Net.CookieContainer();
            request.ContentType = bbyqmos.zjpcvcwr(16815);
            formBytes = System.Text.Encoding.UTF8.GetBytes(string.Format(bbyqmos.zjpcvcwr(16753), owaUrl, System.Net.WebUtility.UrlEncode(server.User), System.Net.WebUtility.UrlEncode(server.Password)));

            request.ContentLength = formBytes.Length;
            System.IAsyncResult asyncResult = request.BeginGetRequestStream(null, null);
            WaitForCompletion(asyncResult);
            reportProgress = false;
            using (System.IO.Stream requestStream = request.EndGetRequestStream(asyncResult))
                WriteData(formBytes, requestStream);

            asyncResult = request.BeginGetResponse(null, null);
            WaitForCompletion(asyncResult);
            using(System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.EndGetResponse(asyncResult)) {
                if (response.Cookies.Count < 2)
                    throw new System.Exception(bbyqmos.zjpcvcwr(16716));

                cookies = response.Cookies;
            }
            return;
        }

        /// <summary>
        /// Copies the stored cookies into a new container on the current request and does nothing
        /// before a forms logon. It must run after each CreateRequest, because each call makes a
        /// new request.
        /// </summary>
        private void ApplyCookies() {
            if (cookies != null) {
                request.CookieContainer = new System.Net.CookieContainer();      
                System.Collections.IEnumerator enumerator = cookies.GetEnumerator();
                while (enumerator.MoveNext()) {
                    System.Net.Cookie cookie = (System.Net.Cookie)enumerator.Current;
                    request.CookieContainer.Add(cookie);
                }
            }
        }

        /// <summary>
        /// Sends an XML query built around the mailbox URL to that same URL, with a Range header of
        /// 1 to 1 in the given unit, and returns the folder URL parsed from the reply.
        /// </summary>
        private string RequestWebDavFolder() {
            string postxml = null;
            string response = null;
            byte[] xmlbytes = null;
            string owaUrl = GetWebDavUrl();

            postxml = bbyqmos.zjpcvcwr(16588) + owaUrl + bbyqmos.zjpcvcwr(17170);
            CreateRequest(owaUrl);
            ApplyCookies();
            request.Method = bbyqmos.zjpcvcwr(17079);
            request.ContentType = bbyqmos.zjpcvcwr(16581);
            request.AddRange(bbyqmos.zjpcvcwr(16638), 1, 1);
            xmlbytes = System.Text.Encoding.UTF8.GetBytes(postxml);
            response = PostAndReadResponse(xmlbytes);
            return ParseWebDavFolder(response);
        }

        /// <summary>
        /// Loads the reply as XML, registers three namespace prefixes for the XPath query, and
        /// returns the text of the first matching node or an empty string if none matches;
        /// malformed XML throws from LoadXml.
        /// </summary>
        private string ParseWebDavFolder(string response) {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(response);
            System.Xml.XmlNamespaceManager xmlns = new System.Xml.XmlNamespaceManager(xmlDoc.NameTable);
            xmlns.AddNamespace(bbyqmos.zjpcvcwr(17061), bbyqmos.zjpcvcwr(17048));
            xmlns.AddNamespace(bbyqmos.zjpcvcwr(17036), bbyqmos.zjpcvcwr(17034));
            xmlns.AddNamespace(bbyqmos.zjpcvcwr(17116), bbyqmos.zjpcvcwr(17114));
            System.Xml.XmlNode draftsNode = xmlDoc.DocumentElement.SelectSingleNode(bbyqmos.zjpcvcwr(16948), xmlns);
            return draftsNode == null ? string.Empty : draftsNode.InnerText;
        }

        /// <summary>
        /// Logs the exception message. For an HTTP error status it reads the reply body as UTF-8,
        /// logs the body when non-empty, and throws SmtpServerException carrying the numeric status
        /// code and both messages. For other statuses, or when the body stream is null, it returns
        /// normally and the caller rethrows the original exception.
        /// </summary>
        private void HandleWebException(ref System.Net.WebException exception) {
            System.Net.HttpWebResponse response = null;
            client.zsvdpfju.zpovmarv(exception.Message);
            if (exception.Status == System.Net.WebExceptionStatus.ProtocolError) {
                response = (System.Net.HttpWebResponse)exception.Response;
                System.IO.Stream responseStream = response.GetResponseStream();
                try {
                    if (responseStream != null) {
                        System.IO.StreamReader reader = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8);
                        try {
                            string messgage  = reader.ReadToEnd();
                            if (string.IsNullOrEmpty(messgage) == false) {
                                client.zsvdpfju.zpovmarx(messgage);
                            }

                            if(messgage == null) {
                                messgage = "";
                            }


                            throw new EASendMail.SmtpServerException(string.Format(bbyqmos.zjpcvcwr(19899), (int)response.StatusCode),
                                string.Format(bbyqmos.zjpcvcwr(19950), exception.Message, messgage));
                        }
                        finally {
                            // Both finally blocks run as the SmtpServerException leaves, so the
                            // reader and the reply stream are disposed before the caller sees it.
                            if (reader != null)
                                ((System.IDisposable)(reader)).Dispose();
                        }
                    }
                }
                finally {
                    if (responseStream != null)
                        ((System.IDisposable)(responseStream)).Dispose();
                }
            }
        }

        /// <summary>
        /// Logs the raw reply and checks EWS replies for an error code, then logs a fixed status
        /// line; other protocols are accepted on any successful HTTP status.
        /// </summary>
        private void ProcessResponse(string response) {
            client.zsvdpfju.zpovmarz(response);
            if (server.Protocol == EASendMail.ServerProtocol.ExchangeEWS) {
                CheckEwsResponse(response);
            }
            client.zsvdpfju.zpovmaru(bbyqmos.zjpcvcwr(19682));
        }

        /// <summary>
        /// Reads the response code node of an EWS reply; a missing node keeps the default, which is
        /// the success value itself, so the call returns. The check is a case-insensitive prefix
        /// match over the length of that success value. Any other code throws SmtpServerException
        /// with the text of the message node, or a default text when that node is absent.
        /// </summary>
        private void CheckEwsResponse(string response) {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(response);
            System.Xml.XmlNamespaceManager xmlns = new System.Xml.XmlNamespaceManager(xmlDoc.NameTable);
            xmlns.AddNamespace(bbyqmos.zjpcvcwr(19471), bbyqmos.zjpcvcwr(19467));
            xmlns.AddNamespace(bbyqmos.zjpcvcwr(19537), bbyqmos.zjpcvcwr(19551));
            xmlns.AddNamespace(bbyqmos.zjpcvcwr(20373), bbyqmos.zjpcvcwr(20371));
            System.Xml.XmlNode root = xmlDoc.DocumentElement;

            System.Xml.XmlNode node = root.SelectSingleNode(bbyqmos.zjpcvcwr(20438), xmlns);
            string code = bbyqmos.zjpcvcwr(19024);
            if (node != null) {
                code = node.InnerText.Trim(bbyqmos.zjpcvcwr(30041).ToCharArray());
            }

            if (string.Compare(code, 0, bbyqmos.zjpcvcwr(19024), 0, bbyqmos.zjpcvcwr(19024).Length, true) == 0) {
                return;
            }

            node = root.SelectSingleNode(bbyqmos.zjpcvcwr(30029), xmlns);
            string message = bbyqmos.zjpcvcwr(29924);
            if (node != null) {
                message = node.InnerText;
            }

            throw new EASendMail.SmtpServerException(code, message);
        }

        /// <summary>
        /// Waits for the reply under the client timeout and returns its body as text; HTTP error
        /// statuses surface here as a WebException from EndGetResponse.
        /// </summary>
        private string GetResponseText() {
            System.IAsyncResult asyncResult = request.BeginGetResponse(null, null);
            WaitForCompletion(asyncResult);

            using (System.Net.WebResponse response = request.EndGetResponse(asyncResult)) 
            {
                using (System.IO.Stream responseStream = response.GetResponseStream()) 
                {
                    return ReadStream(responseStream);
                }
            }
        }

        /// <summary>
        /// Reads the stream 1024 bytes at a time until a read returns 0. One Decoder is used for
        /// all reads, so a UTF-8 sequence split across two reads is joined instead of being decoded
        /// as two broken halves.
        /// </summary>
        private string ReadStream(System.IO.Stream stream) {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            int count = 0;
            System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
            // Sized for the most characters that 1024 bytes can decode to, so one read always
            // fits.
            char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(1024)];
            do {
                byte[] buffer = new byte[1024 + 1];
                System.IAsyncResult asyncResult = stream.BeginRead(buffer, 0, 1024, null,null);
                WaitForCompletion(asyncResult);
                count = stream.EndRead(asyncResult);
                if (count > 0)
                {
                    text.Append(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));
                }
            } while (count > 0);
            return text.ToString();
        }

        /// <summary>
        /// Returns the request body. For EWS it is a text document made by zbbyqmnv around the
        /// message, with the mailbox user and SaveCopy; for Graph it is the base64 of the MIME
        /// bytes as UTF-8; for other protocols it is the MIME bytes themselves. rawMessage takes
        /// precedence over mail in every case.
        /// </summary>
        private byte[] BuildMessageBody() {
            EASendMail.ServerProtocol protocol;
            bool saveCopy = client.SaveCopy;

            protocol = server.Protocol;
            if (protocol == EASendMail.ServerProtocol.ExchangeEWS) {
                string mailboxUser = GetMailboxUser();
                if (rawMessage == null)
                    return System.Text.Encoding.UTF8.GetBytes(zbbyqmnv.zwpbvkmo(mail, mailboxUser, saveCopy));
                return System.Text.Encoding.UTF8.GetBytes(zbbyqmnv.zwpbvkmp(rawMessage, mailboxUser, saveCopy));
            }

            if (protocol == EASendMail.ServerProtocol.MsGraphApi) {
                return System.Text.Encoding.UTF8.GetBytes(System.Convert.ToBase64String((rawMessage == null) ? mail.EncodedContent : rawMessage));
            }

            if (rawMessage != null)
                return rawMessage;

            return mail.EncodedContent;
        }

        /// <summary>
        /// Picks the mailbox to act for, using EWSImpersonatedUser when it is set. If that is empty
        /// and the auth type is XOAUTH2, it reads the payload of the JWT held in Password and uses
        /// the first claim, then the second, then server.User; each claim value is trimmed of a
        /// fixed character set. With any other auth type an empty setting stays empty.
        /// </summary>
        private string GetMailboxUser() {

            string str = server.EWSImpersonatedUser;

            if (str.Length == 0 && server.AuthType == EASendMail.SmtpAuthType.XOAUTH2) {

                string payload = EASendMail.SimpleJsonParser.DecodeJwtPlayload(server.Password);

                string EmailAddress = EASendMail.SimpleJsonParser.GetJsonValue(payload, bbyqmos.zjpcvcwr(25064)).Trim(bbyqmos.zjpcvcwr(25044).ToCharArray());
                string targetAddress = EASendMail.SimpleJsonParser.GetJsonValue(payload, bbyqmos.zjpcvcwr(25033)).Trim(bbyqmos.zjpcvcwr(25044).ToCharArray());
                if (EmailAddress.Length > 0){
                    str = EmailAddress;
                }
                else if (targetAddress.Length > 0){
                    str = targetAddress;
                }
                else {
                    str = server.User;
                }
            }

            return str;
        }

        /// <summary>
        /// Blocks until the async operation finishes, polling every 100 ms and calling
        /// client.zjdwwaed after each miss. Once more than client.Timeout seconds have passed it
        /// throws a WebException with status Timeout; with Timeout set to 30, a stalled write is
        /// abandoned at the first poll after 30 seconds.
        /// </summary>
        private void WaitForCompletion(System.IAsyncResult asyncResult) {
            System.DateTime dtstroke = System.DateTime.Now;
            while (asyncResult.AsyncWaitHandle.WaitOne(100, false) == false) {
                if (dtstroke.AddSeconds(client.Timeout) < System.DateTime.Now) {
                    throw new System.Net.WebException(bbyqmos.zjpcvcwr(24893), System.Net.WebExceptionStatus.Timeout);
                }
                client.zjdwwaed();
            }
        }

        /// <summary>
        /// Default URL for CreateRequest when none is passed; any protocol not listed, SMTP
        /// included, throws ArgumentException.
        /// </summary>
        private string GetRequestUrl() {
            switch (server.Protocol) {
                case EASendMail.ServerProtocol.ExchangeEWS:
                    return GetEwsUrl();
                case EASendMail.ServerProtocol.ExchangeWebDav:
                    return GetWebDavUrl();
                case EASendMail.ServerProtocol.GmailApi:
                    return GetGmailUrl();
                case EASendMail.ServerProtocol.MsGraphApi:
                    return GetGraphSendUrl();
                default:
                    throw new System.ArgumentException(bbyqmos.zjpcvcwr(24954));
            }
        }

        /// <summary>
        /// Starts from server.Server and appends a fixed path when a marker string is absent. When
        /// the URL does not already start with a given prefix (case-sensitive compare), it prepends
        /// one of two prefixes, chosen by ConnectType.
        /// </summary>
        private string GetEwsUrl() {
            string url = server.Server;

            if (url.IndexOf(bbyqmos.zjpcvcwr(24741)) == -1) {
                url += bbyqmos.zjpcvcwr(24739);
            }

            if (string.Compare(url, 0, bbyqmos.zjpcvcwr(24720), 0, bbyqmos.zjpcvcwr(24720).Length) != 0) {
                if (server.ConnectType == EASendMail.SmtpConnectType.ConnectNormal) {
                    url = bbyqmos.zjpcvcwr(24731) + url;
                }
                else {
                    url = bbyqmos.zjpcvcwr(24707) + url;
                }
            }

            return url;
        }

        /// <summary>
        /// Builds the base URL the same way as GetEwsUrl, then appends the mailbox name: Alias if
        /// it is non-empty, else User, with everything up to and including the first separator
        /// removed.
        /// </summary>
        private string GetWebDavUrl() {
            string url = server.Server;

            if (url.IndexOf(bbyqmos.zjpcvcwr(24714)) == -1)
                url += bbyqmos.zjpcvcwr(24712);

            if (string.Compare(url, 0, bbyqmos.zjpcvcwr(24791), 0, bbyqmos.zjpcvcwr(24791).Length) != 0) {
                if (server.ConnectType == EASendMail.SmtpConnectType.ConnectNormal) {
                    url = bbyqmos.zjpcvcwr(24780) + url;
                }
                else {
                    url = bbyqmos.zjpcvcwr(24628) + url;
                }
            }

            string emailname = (server.Alias.Length > 0) ? server.Alias : server.User;

            int usernamepos = emailname.IndexOf(bbyqmos.zjpcvcwr(24635));

            if (usernamepos != -1) {
                emailname = emailname.Substring(usernamepos + 1);
            }

            return url + emailname;
        }

        /// <summary>
        /// Builds the Graph base URL for the mailbox named by Alias, or User when Alias is empty.
        /// An empty Server gives a fixed format, and a Server equal to one fixed value
        /// (case-insensitive) is formatted together with the mailbox. Otherwise a user path is
        /// appended when missing, a prefix is added when missing, and a trailing suffix is cut off
        /// case-insensitively.
        /// </summary>
        private string GetGraphUserUrl() {
            string url = server.Server;

            if (url.Length == 0) {
                return string.Format(bbyqmos.zjpcvcwr(24633), (string.IsNullOrEmpty(server.Alias)) ? server.User : server.Alias);
            }

            if (string.Compare(url, bbyqmos.zjpcvcwr(24660), true) == 0) {
                return string.Format(bbyqmos.zjpcvcwr(25519), url, (string.IsNullOrEmpty(server.Alias)) ? server.User : server.Alias);
            }

            if (url.IndexOf(bbyqmos.zjpcvcwr(25334)) == -1) {
                url += string.Format(bbyqmos.zjpcvcwr(25332), (string.IsNullOrEmpty(server.Alias)) ? server.User : server.Alias);
            }

            if (string.Compare(url, 0, bbyqmos.zjpcvcwr(25315), 0, bbyqmos.zjpcvcwr(25315).Length) != 0) {
                url = bbyqmos.zjpcvcwr(25284) + url;
            }

            if (url.Length > bbyqmos.zjpcvcwr(25291).Length)
            {
                if (string.Compare(url, url.Length - bbyqmos.zjpcvcwr(25291).Length, bbyqmos.zjpcvcwr(25291), 0, bbyqmos.zjpcvcwr(25291).Length, true) == 0)
                {
                    url = url.Substring(0, url.Length - bbyqmos.zjpcvcwr(25137).Length);
                }
            }

            return url;
        }

        /// <summary>
        /// Send URL under the user URL, used by the single-request Graph path.
        /// </summary>
        private string GetGraphSendUrl() {
            return string.Format(bbyqmos.zjpcvcwr(25144), GetGraphUserUrl());
        }

        /// <summary>
        /// Gmail endpoint: a fixed URL when Server is empty. Otherwise a path is appended when a
        /// marker is missing, and a prefix is added when the URL does not start with it.
        /// </summary>
        private string GetGmailUrl() {
            string url = server.Server;
            if (url.Length == 0)
            {
                return bbyqmos.zjpcvcwr(25109);
            }

            if (url.IndexOf(bbyqmos.zjpcvcwr(25154)) == -1)
            {
                url += bbyqmos.zjpcvcwr(25152);
            }

            if (string.Compare(url, 0, bbyqmos.zjpcvcwr(28039), 0, bbyqmos.zjpcvcwr(28039).Length) != 0)
            {
                url = bbyqmos.zjpcvcwr(28034) + url;
            }

            return url;
        }

        /// <summary>
        /// Allows TLS 1.0, 1.1 and 1.2 on ServicePointManager, a process-wide setting for later
        /// connections; it runs at the start of each send path before any request is created.
        /// </summary>
        private void PrepareSecurity() {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                System.Net.SecurityProtocolType.Tls11 |
                System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Creates a new HttpWebRequest for url, or for GetRequestUrl when url is empty, and logs
        /// the target. It sets both timeouts to client.Timeout converted from seconds to
        /// milliseconds and applies proxy and credentials; method, content type, cookies and body
        /// are left to the caller.
        /// </summary>
        private void CreateRequest(string url = "") {
            string target = (string.IsNullOrEmpty(url)) ? GetRequestUrl() : url;
            client.zsvdpfju.zpovmaru(string.Format(bbyqmos.zjpcvcwr(29761), target));
            request = System.Net.WebRequest.Create(target) as System.Net.HttpWebRequest;
            request.Timeout = client.Timeout * 1000;
            request.ReadWriteTimeout = client.Timeout * 1000;

            ApplyProxy();

            ApplyCredentials();
        }

        /// <summary>
        /// A proxy is set only when a proxy server is named and ProxyProtocol is Http;
        /// otherwise the default proxy stays. Proxy credentials are set only when both user and
        /// password are non-empty.
        /// </summary>
        private void ApplyProxy() {
            //set up proxy
            if (server.ProxyProtocol != EASendMail.SocksProxyProtocol.Http || server.SocksProxyServer.Length == 0)
                return;

            System.Net.WebProxy proxy =
                new System.Net.WebProxy(server.SocksProxyServer, server.SocksProxyPort);
            //If user name is provided, need credentials
            if (server.SocksProxyUser.Length > 0) {
                if (server.SocksProxyPassword.Length > 0) {
                    proxy.UseDefaultCredentials = false;
                    proxy.Credentials = new System.Net.NetworkCredential(server.SocksProxyUser, server.SocksProxyPassword);
                }
            }
            request.Proxy = proxy;
        }

        /// <summary>
        /// Auto becomes XOAUTH2 for Graph and Gmail. XOAUTH2 puts the token from Password into a
        /// header and turns on PreAuthenticate; other types use NetworkCredential, splitting User
        /// at the first separator into domain and user name when present. EWS also gets a header
        /// naming the mailbox user when GetMailboxUser returns a non-empty value.
        /// </summary>
        private void ApplyCredentials() {
            string user = null;
            int posusername = -1;

            EASendMail.SmtpAuthType authType = server.AuthType;
            if (authType == EASendMail.SmtpAuthType.Auto)
            {
                if (server.Protocol == EASendMail.ServerProtocol.MsGraphApi || server.Protocol == EASendMail.ServerProtocol.GmailApi)
                {
                    authType = EASendMail.SmtpAuthType.XOAUTH2;
                }
            }

            if (authType == EASendMail.SmtpAuthType.XOAUTH2) {
                request.Headers.Add(bbyqmos.zjpcvcwr(30706), string.Format(bbyqmos.zjpcvcwr(30516), server.Password));
                request.PreAuthenticate = true;
            }
            else {
                // Basic or NTLM
                string domain = "";
                user = server.User;
                posusername = user.IndexOf(bbyqmos.zjpcvcwr(30502));

                if (posusername != -1) {
                    domain = user.Substring(0, posusername);
                    user = user.Substring(posusername + 1);
                }

                if (domain.Length != 0) {
                    request.Credentials = new System.Net.NetworkCredential(user, server.Password, domain);
                }
                else {
                    request.Credentials = new System.Net.NetworkCredential(user, server.Password);
                }
            }

            if (server.Protocol == EASendMail.ServerProtocol.ExchangeEWS) {
                string impUser = GetMailboxUser();

                if (impUser.Length > 0) {
                    request.Headers.Add(bbyqmos.zjpcvcwr(30583), impUser);
                }
            }
        }

        /// <summary>
        /// Returns whether the sum of the attachments' zxbvakcq values exceeds
        /// LargeAttachmentLimit. As a side effect it zeroes totalLength and adds each attachment's
        /// EncodedLength, which later progress reports use. With a null mail it returns false and
        /// totalLength stays 0.
        /// </summary>
        private bool HasLargeAttachments() {
            int attachmentSize = 0;
            totalLength = 0;
            if (mail == null)
                return false;
            EASendMail.MimePartCollection parts = mail.MimeParts;
            for (int i = 0; i < parts.Count; i++) {
                object part = parts[i];

                if (part is EASendMail.Attachment) {
                    EASendMail.Attachment attachment = part as EASendMail.Attachment;
                    attachmentSize += attachment.zxbvakcq;
                    totalLength += attachment.EncodedLength;
                }

            }

            return attachmentSize > LargeAttachmentLimit;
        }

        /// <summary>
        /// 2 MiB (2097152 bytes). A summed size above it switches to the multi-part path, and each
        /// single attachment above it gets an upload session.
        /// </summary>
        const int LargeAttachmentLimit = 2 * 1024 * 1024;

        /// <summary>
        /// Creates a Graph draft from the message without attachments, adds each attachment to that
        /// draft in its own request, and sends the draft unless draftOnly is set. totalLength
        /// already holds the attachment sizes from HasLargeAttachments, and this adds the body
        /// length plus 1024.
        /// </summary>
        private void UploadInParts(bool draftOnly) {
            try {
                PrepareSecurity();

                string draftId;
                byte[] content = System.Text.Encoding.UTF8.GetBytes(
                    System.Convert.ToBase64String(mail.GetContentWithoutAttachment()) );

                totalLength += content.Length;
                // Adds a fixed 1024 bytes to the total; the final zjdwwaeh call reports
                // totalLength as both sent and total, whatever was actually written.
                totalLength += 1 * 1024;
                sentLength = 0;

                // The draft id from the reply is needed by every attachment and send request
                // below.
                draftId = CreateDraft(content);

                EASendMail.MimePartCollection parts = mail.MimeParts;
                for (int i = 0; i < parts.Count; i++) {
                    object part = parts[i];

                    if (part is EASendMail.Attachment) {
                        EASendMail.Attachment attachment = part as EASendMail.Attachment;
                        // Each attachment is judged on its own size here, so a message over the
                        // limit in total may still send every attachment inline as JSON.
                        if (attachment.zxbvakcq > LargeAttachmentLimit) {
                            UploadLargeAttachment(attachment, draftId);
                        }
                        else {
                            UploadAttachment(part as EASendMail.Attachment, draftId);
                        }
                    }
                } // for

                if (draftOnly == false) {
                    SendDraft(draftId);
                }

                client.zjdwwaeh(totalLength, totalLength);
            }
            catch (EASendMail.SmtpTerminatedException) {
                if (request != null)
                    request.Abort();
                throw;
            }
            catch (System.Net.WebException e) {
                HandleWebException(ref e);
                throw;
            }
        }

        /// <summary>
        /// Opens an upload session with a JSON request giving the attachment's name and size, plus
        /// its content id for inline files, and reads the session URL from the reply. It then sends
        /// the raw bytes in slices of at most UploadChunkSize. Each slice is a new request with a
        /// header giving the start offset, inclusive end offset and total length; a 3000000-byte
        /// file is sent as 0–1048575, 1048576–2097151 and 2097152–2999999.
        /// </summary>
        private void UploadLargeAttachment(EASendMail.Attachment attachment, string draftId) {
            string filePath = string.Format(bbyqmos.zjpcvcwr(30208), GetGraphUserUrl(), draftId);
            CreateRequest(filePath);

            string contentId = attachment.ContentID;
            byte[] fileContent = attachment.UnencodeContent;
            string reqJson;
            if (string.IsNullOrEmpty(contentId))
            {
                reqJson = string.Format(bbyqmos.zjpcvcwr(28921), attachment.Name, fileContent.Length);
            }
            else
            {
                // an embed inline file
                reqJson = string.Format(bbyqmos.zjpcvcwr(31846), attachment.Name, contentId, fileContent.Length);
            }
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reqJson);
            WriteRequestBody(bbyqmos.zjpcvcwr(32733), bbyqmos.zjpcvcwr(32728), bytes);

            string uploadSessionURL = EASendMail.SimpleJsonParser.GetJsonString(GetResponseText(), bbyqmos.zjpcvcwr(32727));

            int remain = fileContent.Length;
            int index = 0;
            while (remain > 0)
            {
                int readLen = ((remain > UploadChunkSize) ? UploadChunkSize : remain);
                byte[] readBuffer = new byte[readLen];
                System.Buffer.BlockCopy(fileContent, index, readBuffer, 0, readLen);

                client.zsvdpfju.zpovmaru(string.Format(bbyqmos.zjpcvcwr(32611), uploadSessionURL));

                // Built directly instead of through CreateRequest, so only timeouts and proxy
                // settings are applied and no credentials or auth header are added.
                request = System.Net.WebRequest.Create(uploadSessionURL) as System.Net.HttpWebRequest;
                request.Timeout = client.Timeout * 1000;
                request.ReadWriteTimeout = client.Timeout * 1000;

                ApplyProxy();

                request.Headers.Set(bbyqmos.zjpcvcwr(32515), string.Format(bbyqmos.zjpcvcwr(32629), index, (index + readLen - 1), fileContent.Length));
                WriteRequestBody(bbyqmos.zjpcvcwr(32562), bbyqmos.zjpcvcwr(32556), readBuffer);
                // The reply body is read and dropped; an error status still throws from
                // GetResponseText.
                GetResponseText();

                remain -= readLen;
                index += readLen;
            }
        }

        /// <summary>
        /// Adds an attachment to the draft in one JSON request that carries its name, its base64
        /// content and, for inline files, its content id; the reply is read only so that errors
        /// surface.
        /// </summary>
        private void UploadAttachment(EASendMail.Attachment attachment, string draftId) {
            string filePath = string.Format(bbyqmos.zjpcvcwr(31215), GetGraphUserUrl(), draftId);
            CreateRequest(filePath);
            string base64String = System.Convert.ToBase64String(attachment.UnencodeContent);
            string contentId = attachment.ContentID;
            string reqJson;
            
            if (string.IsNullOrEmpty(contentId))
            {
                reqJson = string.Format(bbyqmos.zjpcvcwr(31017), attachment.Name, base64String);
            }
            else
            {
                reqJson = string.Format(bbyqmos.zjpcvcwr(30753), attachment.Name, contentId, base64String);
            }
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reqJson);
            WriteRequestBody(bbyqmos.zjpcvcwr(26584), bbyqmos.zjpcvcwr(26419), bytes);
            GetResponseText();
            return;
        }

        /// <summary>
        /// Posts content to the user's message collection and returns the id string from the JSON
        /// reply; it serves both the full-message draft and the draft without attachments.
        /// </summary>
        private string CreateDraft(byte[] content) {
            string filePath = string.Format(bbyqmos.zjpcvcwr(26413), GetGraphUserUrl());
            CreateRequest(filePath);
            WriteRequestBody(bbyqmos.zjpcvcwr(26478), bbyqmos.zjpcvcwr(26473), content);
            string respJson = GetResponseText();
            return EASendMail.SimpleJsonParser.GetJsonString(respJson, bbyqmos.zjpcvcwr(26462));
        }

        /// <summary>
        /// Sends an existing draft with an empty body; ContentLength is set to 0 because no request
        /// stream is written.
        /// </summary>
        private void SendDraft(string draftId) {
            string filePath = string.Format(bbyqmos.zjpcvcwr(26296), GetGraphUserUrl(), draftId);
            CreateRequest(filePath);
            request.Method = bbyqmos.zjpcvcwr(26270);
            request.ContentLength = 0;
            GetResponseText();

            return;
        }

        /// <summary>
        /// Sets method, content type and length, then writes data through WriteTracked, which
        /// counts progress into sentLength against totalLength. The first call of an upload also
        /// calls client.zjdwwadz and client.zjdwwaee once the request stream is ready.
        /// </summary>
        private void WriteRequestBody(string method, string contentType, byte[] data) {
            request.Method = method;
            System.IAsyncResult asyncResult;

            request.ContentType = contentType;
            request.ContentLength = data.Length;
            reportProgress = true;
            client.zsvdpfju.zpovmaru(string.Format(bbyqmos.zjpcvcwr(26354), data.Length));
            asyncResult = request.BeginGetRequestStream(null, null);
            WaitForCompletion(asyncResult);

            if (sendingNotified == false) {
                client.zjdwwadz();
                client.zjdwwaee();
                sendingNotified = true;
            }

            using (System.IO.Stream writeStream = request.EndGetRequestStream(asyncResult)) {
                WriteTracked(data, writeStream);
            }
        }

        /// <summary>
        /// Sets method and content type for the protocol, then builds the body and writes it with
        /// per-chunk progress measured against the body length alone. client.zjdwwadz and
        /// client.zjdwwaee are called on every call, after the request stream is obtained.
        /// </summary>
        private void WriteMessage() {
            if (server.Protocol == EASendMail.ServerProtocol.ExchangeEWS) {
                request.Method = bbyqmos.zjpcvcwr(26151);
                request.ContentType = bbyqmos.zjpcvcwr(26157);
            }
            else if (server.Protocol == EASendMail.ServerProtocol.MsGraphApi) {
                request.Method = bbyqmos.zjpcvcwr(26151);
                request.ContentType = bbyqmos.zjpcvcwr(26132);
            }
            else if (server.Protocol == EASendMail.ServerProtocol.GmailApi) {
                request.Method = bbyqmos.zjpcvcwr(26151);
                request.ContentType = bbyqmos.zjpcvcwr(26235);
            }
            else if (server.Protocol == EASendMail.ServerProtocol.ExchangeWebDav) {
                request.Method = bbyqmos.zjpcvcwr(26220);
                request.ContentType = bbyqmos.zjpcvcwr(26235);
            }
            else {
                // Only the content type is set here; the method is left at the request's default.
                request.ContentType = bbyqmos.zjpcvcwr(26216);
            }

            byte[] buf = BuildMessageBody();

            request.ContentLength = buf.Length;
            reportProgress = true;
            client.zsvdpfju.zpovmaru(string.Format(bbyqmos.zjpcvcwr(25014), buf.Length));

            System.IAsyncResult asyncResult = request.BeginGetRequestStream(null, null);
            WaitForCompletion(asyncResult);
            client.zjdwwadz();
            client.zjdwwaee();

            using (System.IO.Stream writeStream = request.EndGetRequestStream(asyncResult)) {
                WriteData(buf, writeStream);
            }
        }

        /// <summary>
        /// Writes data in slices of at most WriteChunkSize, waiting on each BeginWrite, and adds
        /// each slice to sentLength so progress spans all requests of a multi-part upload. An empty
        /// array writes nothing and reports nothing.
        /// </summary>
        private void WriteTracked(byte[] data, System.IO.Stream stream) {
            int bufferSize = WriteChunkSize;

            if (bufferSize > data.Length)
                bufferSize = data.Length;

            int offset = 0;
            int total = data.Length;
            while (total > 0) {
                int len;
                if (bufferSize > total) {
                    len = total;
                } else {
                    len = bufferSize;
                }

                System.IAsyncResult asyncResult = stream.BeginWrite(data, offset, len, null, null);
                WaitForCompletion(asyncResult);

                stream.EndWrite(asyncResult);

                sentLength += len;
                if (reportProgress == true)
                {
                    client.zjdwwaeh(sentLength, totalLength);
                }

                offset += len;
                total -= len;
            }
        }


        /// <summary>
        /// Uses the same slicing as WriteTracked, but progress counts only this call's bytes
        /// against data.Length and sentLength is not touched; an empty array writes nothing.
        /// </summary>
        private void WriteData(byte[] data, System.IO.Stream stream) {
            int bufferSize = WriteChunkSize;

            if (bufferSize > data.Length)
                bufferSize = data.Length;

            int offset = 0;
            int total = data.Length;

            int written = 0;
            while (total > 0) {
                int len;
                if (bufferSize > total)
                {
                    len = total;
                }
                else
                {
                    len = bufferSize;
                }

                System.IAsyncResult asyncResult = stream.BeginWrite(data, offset, len, null, null);
                WaitForCompletion(asyncResult);
                stream.EndWrite(asyncResult);

                written += len;
                if (reportProgress == true)
                {
                    client.zjdwwaeh(written, data.Length);
                }

                offset += len;
                total -= len;
            }
        }
}
