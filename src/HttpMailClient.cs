/*
 * Sends or drafts one email over HTTP, through Exchange EWS, Exchange WebDAV, Microsoft Graph or
 * the Gmail API, and rejects plain SMTP. A Create overload stores the client, server and either a
 * built SmtpMail or raw message bytes, then SendMail or SaveAsDraft picks a path by protocol. Each
 * request replaces the shared _request through CreateRequest, is written in chunks with progress
 * callbacks to _client, and its response is read and checked. Every blocking step waits in
 * WaitForCompletion, which polls and enforces _client.Timeout. Graph messages with large
 * attachments take a multi-request route: create the draft, upload each attachment, then
 * optionally send.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Xml;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using EASendMail;

class HttpMailClient
{
	/// <summary>
	/// Bytes written per BeginWrite call in both write loops, so progress is reported about every 8
	/// KB.
	/// </summary>
	private const int WriteChunkSize = 8191;
	/// <summary>
	/// Threshold of 2 MiB for the Graph upload-session route: HasLargeAttachment compares the
	/// summed zytnkkkn values against it, and SendWithUploadSession compares each attachment's
	/// value against it.
	/// </summary>
	private const int MaxInlineAttachmentSize = 2097152;
	/// <summary>
	/// Size of each PUT to a Graph upload URL; a final chunk may be smaller.
	/// </summary>
	private const int UploadChunkSize = 1048576;
	/// <summary>
	/// Byte total for progress across several Graph requests; HasLargeAttachment resets it and sums
	/// attachment lengths, and later steps add to it.
	/// </summary>
	private int _totalBytes = 0;
	/// <summary>
	/// Running count written by WriteWithTotalProgress; it keeps growing across requests until a
	/// path resets it.
	/// </summary>
	private int _sentBytes = 0;
	private SmtpClient _client = null;
	private SmtpMail _mail = null;
	private SmtpServer _server = null;
	/// <summary>
	/// The request in flight; each CreateRequest or chunk upload replaces it, and the catch blocks
	/// abort whichever one is current.
	/// </summary>
	private HttpWebRequest _request = null;
	private byte[] _rawContent = null;
	/// <summary>
	/// Lets the write loops report progress; search and login posts clear it so that only message
	/// data is reported.
	/// </summary>
	private bool _reportProgress = false;
	/// <summary>
	/// Cookies from the OWA form login, copied onto later WebDAV requests by ApplyCookies.
	/// </summary>
	private CookieCollection _cookies = null;
	/// <summary>
	/// Makes WriteRequest call zgnpgmys and zgnpgmyx only once when one send spans several
	/// requests.
	/// </summary>
	private bool _started = false;
	private HttpMailClient()
	{
	}
	/// <summary>
	/// Builds a client for a composed SmtpMail; WebDAV is accepted here because SubmitByWebDav can
	/// upload the encoded message.
	/// </summary>
	public static HttpMailClient Create(SmtpClient client, SmtpServer server, SmtpMail mail)
	{
		HttpMailClient httpClient = new HttpMailClient();
		if (server.Protocol == ServerProtocol.Smtp)
		{
			throw new ArgumentException("HttpMailClient doesn't support SMTP protocol");
		}
		httpClient._client = client;
		httpClient._server = server;
		httpClient._mail = mail;
		return httpClient;
	}
	/// <summary>
	/// Builds a client for already encoded message bytes; these are used as-is or base64 encoded by
	/// BuildRequestBody, and WebDAV is refused as well as SMTP.
	/// </summary>
	public static HttpMailClient Create(SmtpClient client, SmtpServer server, byte[] content)
	{
		HttpMailClient httpClient = new HttpMailClient();
		if (server.Protocol == ServerProtocol.Smtp || server.Protocol == ServerProtocol.ExchangeWebDav)
		{
			throw new ArgumentException("HttpMailClient doesn't support SMTP/WebDAV protocol");
		}

		httpClient._client = client;
		httpClient._server = server;
		httpClient._rawContent = content;
		return httpClient;
	}
	/// <summary>
	/// Works only for Graph; the draft is created without the final send call, so it stays in the
	/// mailbox.
	/// </summary>
	public void SaveAsDraft()
	{
		if (_server.Protocol != ServerProtocol.MsGraphApi)
		{
			throw new Exception("Current protocol doesn't support this method, only Graph Api supports SaveAsDraft.");
		}

		if (_server.Protocol == ServerProtocol.MsGraphApi && _client.UseSessionFileInGraphApi)
		{
			// HasLargeAttachment also fills _totalBytes, which SendWithUploadSession then adds to.
			if (HasLargeAttachment())
			{
				// Reset so the first WriteRequest of this run calls the start callbacks.
				_started = false;
				SendWithUploadSession(true);
				return;
			}
		}

		SaveMimeAsDraft();
	}
	/// <summary>
	/// Posts the whole MIME message, base64 encoded, to the Graph messages endpoint, which stores
	/// it as a draft.
	/// </summary>
	private void SaveMimeAsDraft()
	{
		byte[] buf = null;
		try
		{
			InitSecurityProtocol();

			buf = Encoding.UTF8.GetBytes(Convert.ToBase64String(_mail.EncodedContent));
			_totalBytes += buf.Length;
			_sentBytes = 0;
			CreateDraftMessage(buf);

			// Reports sent equal to total once the draft exists, since CreateDraftMessage writes
			// through WriteWithTotalProgress.
			_client.zgnpgmzb(_totalBytes, _totalBytes);
		}
		catch(SmtpTerminatedException)
		{
			// Stops the transfer still open on the current request before the termination
			// propagates.
			if (_request != null)
			{
				_request.Abort();
			}

			throw;
		}
		catch(WebException ex)
		{
			// Throws SmtpServerException carrying the HTTP status and body when the server
			// answered with an error; otherwise the original WebException is rethrown below.
			HandleWebException(ref ex);
			throw;
		}
	}
	/// <summary>
	/// Sends the message in a single request unless the protocol is WebDAV, or it is Graph with
	/// session uploads enabled, a composed mail and large attachments.
	/// </summary>
	public void SendMail()
	{
		_client.zkxjruhi.zvhedteq(_server.ToConversationString());

		if (_server.Protocol == ServerProtocol.ExchangeWebDav)
		{
			SubmitByWebDav();
			return;
		}
		else if (_server.Protocol == ServerProtocol.MsGraphApi && _client.UseSessionFileInGraphApi && _mail != null)
		{
			if (HasLargeAttachment())
			{
				_started = false;
				SendWithUploadSession(false);
				return;
			}
		}

		try
		{
			InitSecurityProtocol();
			// An empty location makes CreateRequest use the protocol's default endpoint from
			// GetRequestUrl.
			CreateRequest("");
			PostMessage();
			CheckResponse(ReadResponse());
		}
		catch(SmtpTerminatedException)
		{
			if (_request != null)
			{
				_request.Abort();
			}

			throw;
		}
		catch(WebException ex)
		{
			HandleWebException(ref ex);
			throw;
		}
	}
	/// <summary>
	/// Submits through WebDAV in two steps: PUT the message as a new .eml item in the drafts
	/// folder, then MOVE it to the server's submission URI, which sends it.
	/// </summary>
	private void SubmitByWebDav()
	{
		string newMessageLocation = "";
		try
		{
			InitSecurityProtocol();

			string draftsFolder = FindDraftsFolder();
			// An empty result from the search falls back to a Drafts folder under the mailbox URL.
			if (string.IsNullOrEmpty(draftsFolder))
			{
				string sendURL = GetWebDavUrl();
				// A new GUID names each item, so repeated sends never overwrite an earlier draft.
				draftsFolder = String.Format("{0}/Drafts/{1}.eml", sendURL, Guid.NewGuid().ToString());
			}
			else
			{
				draftsFolder = String.Format("{0}/{1}.eml", draftsFolder, Guid.NewGuid().ToString());
			}

			CreateRequest(draftsFolder);
			ApplyCookies();
			PostMessage();
			CheckResponse(ReadResponse());

			// The MOVE target is the mailbox URL followed by the literal submission token segment.
			newMessageLocation = String.Format("{0}/##DavMailSubmissionURI##/", GetWebDavUrl());
			CreateRequest(draftsFolder);
			ApplyCookies();

			_request.Method = "MOVE";
			_request.Headers.Add("Destination", newMessageLocation);
			CheckResponse(ReadResponse());
		}
		catch(SmtpTerminatedException)
		{
			if (_request != null)
			{
				_request.Abort();
			}

			throw;
		}
		catch(WebException ex)
		{
			HandleWebException(ref ex);
			throw;
		}
	}
	/// <summary>
	/// Writes a body without progress reports and returns the response text; the caller must set
	/// method and headers on _request first.
	/// </summary>
	private string PostSearchRequest(byte[] data)
	{
		_request.ContentLength = data.Length;

		IAsyncResult ar = _request.BeginGetRequestStream(null, null);
		WaitForCompletion(ar);
		_reportProgress = false;

		using(Stream stream = _request.EndGetRequestStream(ar))
		{
			WriteWithProgress(data, stream);
		}

		return ReadResponse();
	}
	/// <summary>
	/// Returns the drafts folder URL or an empty string; on HTTP 440 it logs in through OWA forms
	/// auth and retries once, and a failure in that retry propagates.
	/// </summary>
	private string FindDraftsFolder()
	{
		try
		{
			return QueryDraftsFolder();
		}
		catch(WebException ex)
		{
			// Any other WebException, or a malformed XML answer, ends in the empty result below
			// instead of an error.
			if (ex.Status == WebExceptionStatus.ProtocolError && 
				((HttpWebResponse)ex.Response).StatusCode == (HttpStatusCode)440 /*Session Timeout*/)
			{
				//log in again to renew the cookies
				LoginOwaFormAuth();

				//retry
				return QueryDraftsFolder();
			}
		}
		catch(System.Xml.XmlException)
		{
		}

		return string.Empty;
	}
	/// <summary>
	/// Posts user and password to the OWA form login at the server root and keeps the returned
	/// cookies for later WebDAV requests.
	/// </summary>
	private void LoginOwaFormAuth()
	{	
		string postURL = GetWebDavUrl();
		// Searching for '/' from index 8 skips the scheme's slashes, so the substring is the
		// scheme plus host.
		string owaAuthURL = postURL.Substring(0, postURL.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";
		CreateRequest(owaAuthURL);
		_request.Method = "POST";
		// A cookie container must be set on the request for the response to expose its cookies.
		_request.CookieContainer = new CookieContainer();
		_request.ContentType = "application/x-www-form-urlencoded";
		string data = String.Format("destination={0}&username={1}&password={2}",
			Uri.EscapeDataString(postURL ?? ""),
			Uri.EscapeDataString(_server.User ?? ""),
			Uri.EscapeDataString(_server.Password ?? ""));		
		byte[] buf = Encoding.UTF8.GetBytes(data);
		_request.ContentLength = buf.Length;
		
		IAsyncResult ar = _request.BeginGetRequestStream(null, null);
		WaitForCompletion(ar);
		_reportProgress = false;
		
		using(Stream stream = _request.EndGetRequestStream(ar))
		{
			WriteWithProgress(buf, stream);
		}
				
		ar = _request.BeginGetResponse(null, null);
		WaitForCompletion(ar);
		
		using(HttpWebResponse response = (HttpWebResponse)_request.EndGetResponse(ar))
		{
			// Fewer than two cookies is taken as a failed login.
			if (response.Cookies.Count < 2)
			{
				throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
			}

			_cookies = response.Cookies;
		}
	}
	/// <summary>
	/// Gives the current request a fresh container holding the saved login cookies; without a login
	/// it does nothing.
	/// </summary>
	private void ApplyCookies()
	{
		if (_cookies != null)
		{
			_request.CookieContainer = new CookieContainer();

			foreach(Cookie c in _cookies)
			{
				_request.CookieContainer.Add(c);
			}
		}
	}
	/// <summary>
	/// Runs a WebDAV SEARCH on the mailbox root for the drafts folder property and returns its URL.
	/// </summary>
	private string QueryDraftsFolder()
	{
		string findDraftURL = GetWebDavUrl();
		string searchStr = "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"urn:schemas:httpmail:drafts\" FROM SCOPE('shallow traversal of \"" + findDraftURL + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' </a:sql></a:searchrequest>";

		CreateRequest(findDraftURL);
		ApplyCookies();

		_request.Method = "SEARCH";
		_request.ContentType = "text/xml";
		// Adds a rows range header so that only the first matching row is requested.
		_request.AddRange("rows", 1, 1);

		byte[] searchBuf = Encoding.UTF8.GetBytes(searchStr);

		string result = PostSearchRequest(searchBuf);
		return ParseDraftsFolder(result);
	}
	/// <summary>
	/// LoadXml throws XmlException for a body that is not XML, which FindDraftsFolder catches.
	/// </summary>
	private string ParseDraftsFolder(string response)
	{
		XmlDocument xmldoc = new XmlDocument();
		xmldoc.LoadXml(response);

		XmlNamespaceManager xmlns = new XmlNamespaceManager(xmldoc.NameTable);
		xmlns.AddNamespace("a", "DAV:");
		xmlns.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
		xmlns.AddNamespace("d", "urn:schemas:httpmail:");

		XmlNode resultNode = xmldoc.DocumentElement.SelectSingleNode("a:response/a:propstat/a:prop/d:drafts", xmlns);
		// A missing drafts property gives an empty string, which FindDraftsFolder's caller turns
		// into the fallback path.
		return resultNode == null ? string.Empty : resultNode.InnerText;
	}
	/// <summary>
	/// For HTTP error responses, reads the response body, logs it and throws SmtpServerException
	/// with the numeric status as its code; for other failures, or when there is no body stream, it
	/// returns and the caller rethrows.
	/// </summary>
	private void HandleWebException(ref WebException exception)
	{
		_client.zkxjruhi.zvhedteo(exception.Message);
		HttpWebResponse response = null;
		if (exception.Status == WebExceptionStatus.ProtocolError)
		{
			response = (HttpWebResponse)exception.Response;
		}
		else
		{
			return;
		}

		using(Stream stream = response.GetResponseStream())
		{
			if (stream != null)
			{
				using(StreamReader sr = new StreamReader(stream, Encoding.UTF8))
				{
					string error = sr.ReadToEnd();
					if (!string.IsNullOrEmpty(error))
					{
						_client.zkxjruhi.zvhedteq(error);
					}

					if (error == null)
					{
						error = "";
					}

					throw new SmtpServerException(string.Format("{0}", (int)response.StatusCode), string.Format("{0} {1}", exception.Message, error));
				}
			}
		}
	}
	/// <summary>
	/// Only EWS responses are parsed, because only they can report failure inside a successful HTTP
	/// reply.
	/// </summary>
	private void CheckResponse(string response)
	{
		_client.zkxjruhi.zvhedtes(response);

		if (_server.Protocol == ServerProtocol.ExchangeEWS)
		{
			CheckEwsResponse(response);
		}

		_client.zkxjruhi.zvhedten("The email has been submitted to server successfully, task completed.");
	}
	/// <summary>
	/// Throws SmtpServerException when the CreateItem response code is not NoError, using
	/// MessageText as the description, or "Server Error" when it is absent.
	/// </summary>
	private void CheckEwsResponse(string response)
	{
		XmlDocument xmldoc = new XmlDocument();
		xmldoc.LoadXml(response);
		XmlNamespaceManager xmlns = new XmlNamespaceManager(xmldoc.NameTable);
		xmlns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
		xmlns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
		xmlns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

		XmlNode nodeBody = xmldoc.DocumentElement;
		XmlNode nodeResult = nodeBody.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode", xmlns);
		// A missing ResponseCode element is treated as success.
		string code = "NoError";

		if (nodeResult != null)
		{
			code = nodeResult.InnerText.Trim("\r\n \t".ToCharArray());
		}

		// The check is case-insensitive and looks only at the first seven characters.
		if (string.Compare(code, 0, "NoError", 0, "NoError".Length, true) == 0)
		{
			return;
		}

		nodeResult = nodeBody.SelectSingleNode("s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", xmlns);
		string description = "Server Error";

		if (nodeResult != null)
		{
			description = nodeResult.InnerText;
		}

		throw new SmtpServerException(code, description);
	}
	/// <summary>
	/// Sets the process-wide ServicePointManager setting, so it also applies to other HTTP requests
	/// made in the same process.
	/// </summary>
	private void InitSecurityProtocol()
	{
		// Enables the .NET Framework and the underlying Schannel security provider
		// to use the Transport Layer Security protocols when
		// establishing a secure connection.
		System.Net.ServicePointManager.SecurityProtocol = 
			  System.Net.SecurityProtocolType.Tls
            | System.Net.SecurityProtocolType.Tls11
			| System.Net.SecurityProtocolType.Tls12;
	}

    /// <summary>
    /// Client timeout is in seconds and the request wants milliseconds: a Timeout of 30 gives
    /// 30000.
    /// </summary>
    private void CreateRequest(string location = "")
	{
		string url = string.IsNullOrEmpty(location) ? GetRequestUrl() : location;

        _client.zkxjruhi.zvhedten(String.Format("Connecting {0} ...", url));

        // WebRequest disables so many functions we need to down cast it to Http object.
        _request = WebRequest.Create(url) as HttpWebRequest;

        _request.Timeout = _client.Timeout * 1000;
        _request.ReadWriteTimeout = _client.Timeout * 1000;
        SetProxy();
        SetCredentials();
    }
	/// <summary>
	/// Applies an HTTP proxy with its host and port, and adds credentials only when both user and
	/// password are set.
	/// </summary>
	private void SetProxy()
	{
		// Only an HTTP proxy setting with a host is applied here; with another proxy type, the
		// request keeps its default proxy.
		if (_server.ProxyProtocol != SocksProxyProtocol.Http || _server.SocksProxyServer.Length == 0)
		{
			return;
		}

		System.Net.WebProxy proxy = new WebProxy(_server.SocksProxyServer, _server.SocksProxyPort);

		if (_server.SocksProxyUser.Length > 0 && _server.SocksProxyPassword.Length > 0)
		{
			proxy.UseDefaultCredentials = false;
			proxy.Credentials = new NetworkCredential(_server.SocksProxyUser, _server.SocksProxyPassword);
		}

		_request.Proxy = proxy;
	}
	/// <summary>
	/// Bearer auth sends the server password as the token; other auth types use NetworkCredential
	/// with an optional domain.
	/// </summary>
	private void SetCredentials()
	{
        string user;
		SmtpAuthType authType = _server.AuthType;
		// AUTO turns into XOAUTH2 only for Graph and Gmail; for EWS and WebDAV it stays AUTO and
		// takes the NetworkCredential branch.
		if (authType == SmtpAuthType.AUTO)
		{
			//ews uses Basic Auth, webdav uses FBA Auth or Form Auth
			if (_server.Protocol == ServerProtocol.MsGraphApi || _server.Protocol == ServerProtocol.GmailApi)
			{
				authType = SmtpAuthType.XOAUTH2;
			}
		}

		if (authType == SmtpAuthType.XOAUTH2)
		{
			_request.Headers.Add("Authorization", string.Format("Bearer {0}", _server.Password));
			_request.PreAuthenticate = true;
		}
		else
		{
			user = _server.User;
			string domain = "";
			int i = user.IndexOf("\\");
			if (i != -1)
			{
				domain = user.Substring(0, i);
				if (i != -1)
				{
					user = user.Substring(i + 1);
				}
			}

			_request.Credentials = 
				(domain.Length == 0 ? new NetworkCredential(user, _server.Password) :
									  new NetworkCredential(user, _server.Password, domain));
		}

		// The X-AnchorMailbox header is added only when GetMailboxAddress returns a non-empty
		// address.
		if (_server.Protocol == ServerProtocol.ExchangeEWS)
		{
			string emailAddress = GetMailboxAddress();
			if (emailAddress.Length > 0)
			{
				_request.Headers.Add("X-AnchorMailbox",emailAddress);
			}
		}
	}
	/// <summary>
	/// Returns true when the summed zytnkkkn values of all attachments exceed 2 MiB, and as a side
	/// effect sets _totalBytes to the summed encoded attachment lengths.
	/// </summary>
	private bool HasLargeAttachment()
	{
		_totalBytes = 0;
		int attachmentSize = 0;

        foreach (object o in _mail.MimeParts)
		{
			if (o is Attachment)
			{
				Attachment att = (o as Attachment);
				attachmentSize += att.zytnkkkn;
				_totalBytes += att.EncodedLength;
			}
		}

		return attachmentSize > MaxInlineAttachmentSize;
	}
	/// <summary>
	/// Creates a Graph draft without attachments and then adds each attachment by its own request;
	/// saveOnly skips the final send. The catch blocks behave as in SendMail.
	/// </summary>
	private void SendWithUploadSession(bool saveOnly)
	{
		byte[] buf = null;
		try
		{
			InitSecurityProtocol();

			buf = Encoding.UTF8.GetBytes(Convert.ToBase64String(_mail.GetContentWithoutAttachment()));
			_totalBytes += buf.Length;
			// Adds a fixed 1024 bytes to the progress total on top of the body and attachment
			// lengths.
			_totalBytes += 1024;
			_sentBytes = 0;
			string newMessageId = CreateDraftMessage(buf);

            foreach (object o in _mail.MimeParts)
			{
				if (o is Attachment)
				{
					Attachment att = (o as Attachment);

					// The split is made per attachment: three attachments of 1 MB each pass the
					// summed check, but each goes through UploadAttachment because none is over 2
					// MiB alone.
					if (att.zytnkkkn > MaxInlineAttachmentSize)
					{
						UploadLargeAttachment(att, newMessageId);
					}
					else
					{
						UploadAttachment(o as Attachment, newMessageId);
					}
				}
			}

			if (!saveOnly)
			{
				SendDraftMessage(newMessageId);
			}

			_client.zgnpgmzb(_totalBytes, _totalBytes);
		}
		catch(SmtpTerminatedException)
		{
			if (_request != null)
			{
				_request.Abort();
			}

			throw;
		}
		catch(WebException ex)
		{
			HandleWebException(ref ex);
			throw;
		}
	}
	/// <summary>
	/// Opens a Graph upload session for the attachment, then PUTs its raw bytes to the returned
	/// uploadUrl in 1 MiB chunks.
	/// </summary>
	private void UploadLargeAttachment(Attachment attachment, string messageId)
	{
        string AttachmentURL = string.Format("{0}messages/{1}/attachments/createUploadSession", GetGraphUserUrl(), messageId);
        CreateRequest(AttachmentURL);
		string contentID = attachment.ContentID;
		byte[] buf = attachment.UnencodeContent;

		string body;
		// Only an attachment with a content ID is marked inline and carries that ID.
		if (string.IsNullOrEmpty(contentID))
		{
            body = string.Format("{{\"AttachmentItem\":{{\"attachmentType\": \"file\",\"name\": \"{0}\",\"isInline\": false,\"size\": {1}}}}}", attachment.Name, buf.Length);
        }
		else
		{
			body =  string.Format("{{\"AttachmentItem\":{{\"attachmentType\": \"file\",\"name\": \"{0}\",\"isInline\": true,\"contentId\": \"{1}\",\"size\": {2} }}}}", attachment.Name, contentID, buf.Length);
		}

		byte[] sendBody = Encoding.UTF8.GetBytes(body);

		WriteRequest("POST", "application/json", sendBody);

		string uploadURL = SimpleJsonParser.GetJsonString(ReadResponse(), "uploadUrl");
		int bytesLeft = buf.Length;
		int bytesRead = 0;

		while (bytesLeft > 0)
		{
			int bytesToSend = ( bytesLeft > UploadChunkSize) ? UploadChunkSize : bytesLeft;
			byte[] uploadBuffer = new byte[bytesToSend];
			System.Buffer.BlockCopy(buf, bytesRead, uploadBuffer, 0, bytesToSend);

            _client.zkxjruhi.zvhedten(String.Format("Connecting {0} ...", uploadURL));
			// Chunk requests are built here rather than through CreateRequest, so they get
			// timeouts and proxy but no headers from SetCredentials.
			_request = WebRequest.Create(uploadURL) as HttpWebRequest;

            _request.Timeout = _client.Timeout * 1000;
            _request.ReadWriteTimeout = _client.Timeout * 1000;

            SetProxy();

            // For 2500000 bytes the ranges are 0-1048575, 1048576-2097151 and 2097152-2499999,
            // each ending "/2500000".
            _request.Headers.Set("Content-Range", string.Format("bytes {0}-{1}/{2}", bytesRead, bytesRead + bytesToSend - 1, buf.Length));

            WriteRequest("PUT", "application/octet-stream", uploadBuffer);

            ReadResponse();
            bytesLeft -= bytesToSend;
            bytesRead += bytesToSend;
		}
	}
    /// <summary>
    /// Adds one attachment in a single POST, with its raw content base64 encoded inside the JSON
    /// body.
    /// </summary>
    private void UploadAttachment(Attachment attachment, string messageId)
	{
		string AttachmentURL = string.Format("{0}messages/{1}/attachments/", GetGraphUserUrl(), messageId);
		CreateRequest(AttachmentURL);

		string base64ContentBytes = System.Convert.ToBase64String(attachment.UnencodeContent);
		string contentID = attachment.ContentID;

		string body;
		if (string.IsNullOrEmpty(contentID))
		{
            body = string.Format("{{\"@odata.type\": \"#microsoft.graph.fileAttachment\",\"name\": \"{0}\",\"isInline\": false,\"contentBytes\": \"{1}\"}}", attachment.Name, base64ContentBytes);
		}
		else
		{
			body =  string.Format("{{\"@odata.type\": \"#microsoft.graph.fileAttachment\",\"name\": \"{0}\",\"isInline\": true,\"contentId\": \"{1}\",\"contentBytes\": \"{2}\"}}", attachment.Name, contentID, base64ContentBytes);
		}

		byte[] sendBody = Encoding.UTF8.GetBytes(body);

		WriteRequest("POST", "application/json", sendBody);
		ReadResponse();
    }
	/// <summary>
	/// Posts base64 MIME content to the Graph messages endpoint and returns the new message's id
	/// from the JSON reply.
	/// </summary>
	private string CreateDraftMessage(byte[] content)
	{
        string messagesURL = string.Format("{0}messages", GetGraphUserUrl());
		CreateRequest(messagesURL);
        WriteRequest("POST", "text/plain", content);
        string resultJson = ReadResponse();

        return SimpleJsonParser.GetJsonString(resultJson, "id");
    }
	/// <summary>
	/// Sends an existing draft with an empty POST; the reply is read only so that HTTP errors
	/// surface.
	/// </summary>
	private void SendDraftMessage(string messageId)
	{
		string sendURL = string.Format("{0}messages/{1}/send", GetGraphUserUrl(), messageId);
		CreateRequest(sendURL);
		_request.Method = "POST";
		_request.ContentLength = 0;
		ReadResponse();
	}
	/// <summary>
	/// Writes one request body with progress counted against the shared total, for the
	/// multi-request Graph route.
	/// </summary>
	private void WriteRequest(string method, string contentType, byte[] data)
	{
        _request.Method = method;
        _request.ContentType = contentType;
		_request.ContentLength = data.Length;
		_reportProgress = true;

        _client.zkxjruhi.zvhedten(String.Format("Posting data [size:{0}] to server ...", data.Length));

		IAsyncResult ar = _request.BeginGetRequestStream(null, null);
		WaitForCompletion(ar);

        if (!_started)
        {
            _client.zgnpgmys();
            _client.zgnpgmyx();
            _started = true;
        }

        using (Stream stream = _request.EndGetRequestStream(ar))
        {
            WriteWithTotalProgress(data, stream);
        }
    }
	/// <summary>
	/// Sets method and content type by protocol, then writes the body from BuildRequestBody with
	/// progress counted for this body alone.
	/// </summary>
	private void PostMessage()
	{
		if (_server.Protocol == ServerProtocol.ExchangeEWS)
		{
			_request.Method = "POST";
			_request.ContentType = "text/xml";
		}
		else if (_server.Protocol == ServerProtocol.MsGraphApi)
		{
			_request.Method = "POST";
			_request.ContentType = "text/plain";
		}
		else if (_server.Protocol == ServerProtocol.GmailApi)
		{
            _request.Method = "POST";
            _request.ContentType = "message/rfc822";
        }
        else if (_server.Protocol == ServerProtocol.ExchangeWebDav)
		{
			_request.Method = "PUT";
			_request.ContentType = "message/rfc822";
		}
		else
		{
            _request.ContentType = "application/x-www-form-urlencoded";
        }

		byte[] buf = BuildRequestBody();

		_request.ContentLength = buf.Length;
		_reportProgress = true;
		_client.zkxjruhi.zvhedten(String.Format("Posting data [size:{0}] to server ...", buf.Length));

		IAsyncResult ar = _request.BeginGetRequestStream(null, null);
		WaitForCompletion(ar);

		_client.zgnpgmys();
		_client.zgnpgmyx();
		
		using(Stream stream = _request.EndGetRequestStream(ar))
		{
			WriteWithProgress(buf, stream);
		}
	}
	/// <summary>
	/// Adds each chunk to _sentBytes, so progress continues from earlier requests instead of
	/// restarting at zero.
	/// </summary>
	private void WriteWithTotalProgress(byte[] data, Stream stream)
	{
		int pos = 0;
		int bufLen = data.Length;
		int count;
		int chunk = WriteChunkSize;

		while(bufLen > 0)
		{
			if (bufLen > chunk)
			{
				count = chunk;
			}
			else
			{
				count = bufLen;
			}

			IAsyncResult ar = stream.BeginWrite(data, pos, count, null, null);
			WaitForCompletion(ar);
			stream.EndWrite(ar);
			_sentBytes += count;

			if (_reportProgress == true)
			{
				_client.zgnpgmzb(_sentBytes, _totalBytes);
			}

			pos += count;
			bufLen -= count;
		}
	}
	/// <summary>
	/// Progress restarts at zero for each call: an 8191-byte write followed by a 9-byte write of a
	/// 8200-byte buffer reports 8191/8200, then 8200/8200.
	/// </summary>
	private void WriteWithProgress(byte[] data, Stream stream)
	{
		int pos = 0;
		int bufLen = data.Length;
		int count = 0;
		int chunk = WriteChunkSize;
		int sentLen = 0;

		while(bufLen > 0)
		{
			if (bufLen > chunk)
			{
				count = chunk;
			}
			else
			{
				count = bufLen;
			}

			IAsyncResult ar = stream.BeginWrite(data, pos, count, null, null);
			WaitForCompletion(ar);
			stream.EndWrite(ar);
			sentLen += count;
	
			if (_reportProgress == true)
			{
				_client.zgnpgmzb(sentLen, data.Length);
			}

			pos += count;
			bufLen -= count;
		}
	}
	/// <summary>
	/// Blocks until the response arrives and returns its body as UTF-8 text; an HTTP error status
	/// surfaces here as a WebException.
	/// </summary>
	private string ReadResponse()
	{
		IAsyncResult ar = _request.BeginGetResponse(null,null);
		WaitForCompletion(ar);
		using(WebResponse webResponse = _request.EndGetResponse(ar))
		{
			using(Stream stream = webResponse.GetResponseStream())
			{
				return ReadStream(stream);
			}
		}
	}
	/// <summary>
	/// A single Decoder is reused across reads so that a UTF-8 character split between two
	/// 1024-byte reads still decodes correctly.
	/// </summary>
	private string ReadStream(Stream stream)
	{
		StringBuilder response = new StringBuilder();
		Decoder decoder = Encoding.UTF8.GetDecoder();
	
		int bytesRead = 0;

		do
		{
			byte[] buf = new byte[1025];
			IAsyncResult ar = stream.BeginRead(buf, 0, 1024, null, null);
			WaitForCompletion(ar);
			bytesRead = stream.EndRead(ar);

			if (bytesRead > 0)
			{
				char[] chars = new char[decoder.GetCharCount(buf, 0, bytesRead)];
				decoder.GetChars(buf, 0, bytesRead, chars, 0);
				response.Append(chars);
			}
		} while(bytesRead > 0);

		return response.ToString();
	}
	/// <summary>
	/// EWS gets an XML body from zgbybyku built from either the raw bytes or the mail; Graph gets
	/// base64 of the MIME bytes; Gmail and WebDAV get the MIME bytes unchanged.
	/// </summary>
	private byte[] BuildRequestBody()
	{
		bool saveCopy = _client.SaveCopy;
        switch(_server.Protocol)
		{
			case ServerProtocol.ExchangeEWS:
				string emailAddress = GetMailboxAddress();
				return Encoding.UTF8.GetBytes(_rawContent != null ? zgbybyku.zndonshf(_rawContent, emailAddress, saveCopy) : zgbybyku.zndonshe(_mail, emailAddress, saveCopy));
			case ServerProtocol.MsGraphApi:
				return Encoding.UTF8.GetBytes(Convert.ToBase64String(_rawContent != null ? _rawContent : _mail.EncodedContent));
			default:
				return (_rawContent != null) ? _rawContent : _mail.EncodedContent;
		}
	}
	/// <summary>
	/// Returns EWSImpersonatedUser when it is set. Otherwise, with XOAUTH2, it falls back to the
	/// server user only when the token payload has neither upn nor unique_name, and in every other
	/// case the result stays empty.
	/// </summary>
	private string GetMailboxAddress()
	{
		string remoteUser = _server.EWSImpersonatedUser;
		if (remoteUser.Length == 0)
		{
			if (_server.AuthType == SmtpAuthType.XOAUTH2)
			{
				string claims = SimpleJsonParser.DecodeJwtPlayload(_server.Password);
				string email = SimpleJsonParser.GetJsonValue(claims, "upn").Trim("\" \t\n".ToCharArray());
				string uniqueName = SimpleJsonParser.GetJsonValue(claims, "unique_name").Trim("\" \t\n".ToCharArray());

				if (email.Length == 0)
				{
					if (uniqueName.Length == 0)
					{
						remoteUser = _server.User;
					}
				}
			}
		}

		return remoteUser;
	}
	/// <summary>
	/// Polls the handle every 100 ms and calls zgnpgmyw between polls; once _client.Timeout seconds
	/// pass it throws a WebException with Timeout status.
	/// </summary>
	private void WaitForCompletion(IAsyncResult asyncResult)
	{
		DateTime dtStart = DateTime.Now;
		while(asyncResult.AsyncWaitHandle.WaitOne(100, false) == false)
		{
			if (dtStart.AddSeconds(_client.Timeout) < DateTime.Now)
			{
				throw new WebException("No response was received during the time-out period for a request.", WebExceptionStatus.Timeout);
			}

			_client.zgnpgmyw();
		}
	}
	/// <summary>
	/// Default endpoint per protocol for CreateRequest with no location; SMTP and any other value
	/// throw.
	/// </summary>
	private string GetRequestUrl()
	{
		switch (_server.Protocol)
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
				throw new ArgumentException("HttpMailClient doesn't support SMTP protocol");
		}
	}
	private string GetEwsUrl()
	{
		string server = _server.Server;
		if (server.IndexOf("/") == -1)
		{
			server += "/ews/exchange.asmx";
		}

		if (String.Compare(server, 0, "http", 0, "http".Length) != 0)
		{
			server = (_server.ConnectType != SmtpConnectType.ConnectNormal) ? "https://" + server : "http://" + server;
		}

		return server;
	}
	private string GetWebDavUrl()
	{
		string server = _server.Server;
		if (server.IndexOf("/") == -1)
		{
			server += "/exchange/";
		}

		if (String.Compare(server, 0, "http", 0, "http".Length) != 0)
		{
			server = (_server.ConnectType != SmtpConnectType.ConnectNormal) ? "https://" + server : "http://" + server;
		}

		string alias = _server.Alias.Length > 0 ? _server.Alias : _server.User;
		int nBackSlash = alias.IndexOf("\\");

		if (nBackSlash != -1)
		{
			alias = alias.Substring(nBackSlash + 1);
		}

		return server + alias;
	}
	/// <summary>
	/// Returns a Graph user base URL ending in '/': the public Graph endpoint when no server is
	/// set, a bare host extended with the v1.0 users path, and a trailing "/sendMail" cut down to
	/// its slash.
	/// </summary>
	private string GetGraphUserUrl()
	{
		string server = _server.Server;
		if (server.Length == 0)
		{
			return String.Format("https://graph.microsoft.com/v1.0/users/{0}/", string.IsNullOrEmpty(_server.Alias) ? _server.User : _server.Alias);
		}

		if (String.Compare(server, "https://graph.microsoft.com/v1.0/users/", true) == 0)
		{
			return String.Format("{0}{1}/", server, string.IsNullOrEmpty(_server.Alias) ? _server.User : _server.Alias);
		}

		if (server.IndexOf("/") == -1)
		{
			server += String.Format("/v1.0/users/{0}/", string.IsNullOrEmpty(_server.Alias) ? _server.User : _server.Alias);
		}

		if (String.Compare(server, 0, "http", 0, "http".Length) != 0)
		{
			server = "https://" + server;
		}

		if (server.Length > "/sendMail".Length)
		{
			if (String.Compare(server, server.Length - "/sendMail".Length, "/sendMail", 0, "/sendMail".Length, true) == 0)
			{
				// Only "sendMail" is removed, so the result keeps its trailing slash:
				// ".../users/u/sendMail" becomes ".../users/u/".
				server = server.Substring(0, server.Length - "sendMail".Length);
			}
		}

		return server;
	}
	private string GetGraphSendUrl()
	{
        return string.Format("{0}sendMail", GetGraphUserUrl());
    }
    private string GetGmailUrl()
	{
		string server = _server.Server;
		if (server.Length == 0)
		{
			return "https://www.googleapis.com/upload/gmail/v1/users/me/messages/send?uploadType=media";
		}

		if (server.IndexOf("/") == -1)
		{
			server += "/upload/gmail/v1/users/me/messages/send?uploadType=media";
		}

		if (String.Compare(server, 0, "http", 0, "http".Length) != 0)
		{
			server = "https://" + server;
		}

		return server;
	}
}
