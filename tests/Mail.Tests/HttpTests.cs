using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using EASendMail;
using Xunit;

namespace Mail.Tests
{
    // SmtpServer.Protocol other than SMTP sends over HTTP. Each test starts an HttpListener
    // on 127.0.0.1 and hands its URL to the code through SmtpServer.Server.
    public class HttpTests
    {
        private sealed class Seen
        {
            public string Method, RawUrl, Path, ContentType, Authorization, Anchor, Destination, Range;
            public byte[] Body;
            public string Text => Encoding.UTF8.GetString(Body);
        }

        // Answers every request with reply(seen) -> (status, body) and records what came in.
        private sealed class Listener : IDisposable
        {
            private readonly HttpListener _http = new HttpListener();
            private readonly Func<Seen, (int, string)> _reply;
            public readonly List<Seen> Requests = new List<Seen>();
            public readonly int Port;

            public Listener(Func<Seen, (int, string)> reply = null)
            {
                _reply = reply ?? (_ => (200, ""));
                // HttpListener needs a concrete port in its prefix, so a free one is found by
                // binding a TcpListener to port 0 and releasing it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _http.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                _http.Start();
                Task.Run(Loop);
            }

            public string Url => "http://127.0.0.1:" + Port;

            private void Loop()
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once Dispose closes the listener, and that ends the loop.
                    try { ctx = _http.GetContext(); } catch { return; }
                    var r = ctx.Request;
                    var body = new MemoryStream();
                    r.InputStream.CopyTo(body);
                    var seen = new Seen
                    {
                        Method = r.HttpMethod, RawUrl = r.RawUrl, Path = r.Url.AbsolutePath, ContentType = r.ContentType,
                        Authorization = r.Headers["Authorization"], Anchor = r.Headers["X-AnchorMailbox"],
                        Destination = r.Headers["Destination"], Range = r.Headers["Content-Range"], Body = body.ToArray()
                    };
                    // Requests is filled on the loop thread while the test thread reads it.
                    lock (Requests) Requests.Add(seen);
                    var (status, text) = _reply(seen);
                    var bytes = Encoding.UTF8.GetBytes(text);
                    ctx.Response.StatusCode = status;
                    // The length is set before writing so the response goes out with a
                    // Content-Length.
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            }

            public void Dispose() { _http.Close(); }
        }

        private const string EwsOk = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body/></s:Envelope>";

        private static readonly byte[] Raw = Encoding.ASCII.GetBytes("From: a@example.test\r\nTo: b@example.test\r\nSubject: hi\r\n\r\nbody\r\n");

        private static SmtpClient Client() => new SmtpClient { Timeout = 5 };

        private static void SendRaw(SmtpClient client, SmtpServer server, byte[] data)
        {
            var rcpts = new AddressCollection();
            rcpts.Add(new MailAddress("b@example.test"));
            client.SendRawMail(server, data, new MailAddress("a@example.test"), rcpts);
        }

        [Fact]
        public void Ews_SendRawMail_PostsCreateItemSoapWithBase64Mime()
        {
            using var http = new Listener(_ => (200, EwsOk));
            var server = new SmtpServer(http.Url + "/ews/exchange.asmx")
            {
                Protocol = ServerProtocol.ExchangeEWS, User = "u", Password = "p", EWSImpersonatedUser = "boss@example.test"
            };
            var client = Client();
            // SaveCopy selects the SendAndSaveCopy disposition checked below.
            client.SaveCopy = true;
            SendRaw(client, server, Raw);

            var req = Assert.Single(http.Requests);
            Assert.Equal("POST", req.Method);
            Assert.Equal("/ews/exchange.asmx", req.Path);
            Assert.Equal("text/xml", req.ContentType);
            // The impersonated user is sent both as the X-AnchorMailbox header and as the SOAP
            // PrincipalName.
            Assert.Equal("boss@example.test", req.Anchor);
            var doc = new XmlDocument();
            doc.LoadXml(req.Text);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            Assert.Equal("boss@example.test", doc.SelectSingleNode("//t:PrincipalName", ns).InnerText);
            Assert.Equal("SendAndSaveCopy", doc.SelectSingleNode("//m:CreateItem/@MessageDisposition", ns).Value);
            var mime = doc.SelectSingleNode("/s:Envelope/s:Body/m:CreateItem/m:Items/t:Message/t:MimeContent", ns);
            // MimeContent carries the raw bytes unchanged, base64-encoded.
            Assert.Equal(Raw, Convert.FromBase64String(mime.InnerText));
        }

        [Fact]
        public void Ews_ErrorResponseCode_ThrowsSmtpServerException()
        {
            const string reply = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><s:Body><m:CreateItemResponse><m:ResponseMessages><m:CreateItemResponseMessage><m:MessageText>Mailbox is full</m:MessageText><m:ResponseCode>ErrorQuotaExceeded</m:ResponseCode></m:CreateItemResponseMessage></m:ResponseMessages></m:CreateItemResponse></s:Body></s:Envelope>";
            using var http = new Listener(_ => (200, reply));
            // A bare host gets the code's EWS path.
            var server = new SmtpServer("127.0.0.1:" + http.Port) { Protocol = ServerProtocol.ExchangeEWS, User = "u", Password = "p" };

            // The HTTP status is 200. The failure comes only from the ResponseCode in the SOAP
            // body, and MessageText becomes the exception message.
            var ex = Assert.Throws<SmtpServerException>(() => SendRaw(Client(), server, Raw));
            Assert.Equal("/ews/exchange.asmx", Assert.Single(http.Requests).Path);
            Assert.Equal("ErrorQuotaExceeded", ex.ErrorCode);
            Assert.Equal("Mailbox is full", ex.Message);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // raw content has no attachments to upload in a session
        public void Graph_SendRawMail_PostsBase64MimeWithBearerToken(bool sessionFile)
        {
            using var http = new Listener(_ => (202, ""));
            // AuthAuto becomes XOAUTH2 for Graph: Password is the access token.
            var server = new SmtpServer(http.Url + "/v1.0/users/me/") { Protocol = ServerProtocol.MsGraphApi, Password = "token-1" };
            var client = Client();
            client.UseSessionFileInGraphApi = sessionFile;
            SendRaw(client, server, Raw);

            var req = Assert.Single(http.Requests);
            // The server URL ends in '/', and sendMail is appended to it.
            Assert.Equal("/v1.0/users/me/sendMail", req.Path);
            Assert.Equal("text/plain", req.ContentType);
            Assert.Equal("Bearer token-1", req.Authorization);
            // The body is the MIME as base64 text, not JSON.
            Assert.Equal(Raw, Convert.FromBase64String(req.Text));
        }

        [Fact]
        public void Gmail_HttpErrorReply_ThrowsSmtpServerExceptionWithStatusAndBody()
        {
            using var http = new Listener(_ => (403, "{\"error\":\"insufficient scope\"}"));
            var server = new SmtpServer(http.Url + "/upload/gmail/v1/users/me/messages/send?uploadType=media") { Protocol = ServerProtocol.GmailApi, Password = "t" };

            var ex = Assert.Throws<SmtpServerException>(() => SendRaw(Client(), server, Raw));
            // ErrorCode is the HTTP status as text, and the JSON body ends up in the message.
            Assert.Equal("403", ex.ErrorCode);
            Assert.Contains("insufficient scope", ex.Message);
            // Gmail receives the raw MIME as message/rfc822.
            Assert.Equal("message/rfc822", Assert.Single(http.Requests).ContentType);
        }

        [Theory]
        [InlineData(404, "")]
        [InlineData(207, "<a:multistatus xmlns:a=\"DAV:\"/>")]
        public void WebDav_SendMail_PutsIntoDraftsThenMovesToSubmission(int searchStatus, string searchReply)
        {
            // The drafts-folder SEARCH fails or names no drafts folder, so the code falls back to <mailbox>/Drafts.
            using var http = new Listener(r => r.Method == "SEARCH" ? (searchStatus, searchReply) : (201, ""));
            // A bare host gets the code's /exchange/ path and, with ConnectNormal, http; Alias names the mailbox.
            var server = new SmtpServer("127.0.0.1:" + http.Port) { Protocol = ServerProtocol.ExchangeWebDav, User = "u", Alias = "DOM\\jane", Password = "p" };
            var mail = NewMail();
            Client().SendMail(server, mail);

            // Both SEARCH outcomes lead to the same three requests, in this order.
            Assert.Equal(new[] { "SEARCH", "PUT", "MOVE" }, http.Requests.ConvertAll(r => r.Method));
            // Only the part of Alias after the backslash names the mailbox.
            Assert.Equal("/exchange/jane", http.Requests[0].Path);
            var put = http.Requests[1];
            // The draft gets a fresh 36-character GUID name ending in .eml.
            Assert.Matches("^/exchange/jane/Drafts/[0-9a-f-]{36}\\.eml$", put.Path);
            Assert.Equal("message/rfc822", put.ContentType);
            Assert.Contains("Subject: hi", put.Text);
            // MOVE uses the draft's own URL and names the submission URI as its Destination.
            Assert.Equal(put.Path, http.Requests[2].Path);
            Assert.Equal(http.Url + "/exchange/jane/##DavMailSubmissionURI##/", http.Requests[2].Destination);
        }

        [Fact]
        public void Graph_SaveAsDraft_WithSessionFile_UploadsLargeAttachmentInRanges()
        {
            // http is declared first so the reply lambda can read http.Url. The lambda runs only
            // when requests arrive, after the assignment.
            Listener http = null;
            http = new Listener(r =>
                r.Path.EndsWith("/messages") ? (201, "{\"id\":\"M1\"}") :
                r.Path.EndsWith("/createUploadSession") ? (200, "{\"uploadUrl\":\"" + http.Url + "/upload/s1\"}") : (200, "{}"));
            using (http)
            {
                var server = new SmtpServer(http.Url + "/v1.0/users/me/") { Protocol = ServerProtocol.MsGraphApi, Password = "tok" };
                var mail = NewMail();
                mail.MimeParts.Add(new Attachment { Name = "big.bin", UnencodeContent = new byte[2200000] });
                var client = Client();
                client.UseSessionFileInGraphApi = true;
                // SaveAsDraft creates the draft and uploads the attachment but sends nothing.
                client.SaveAsDraft(server, mail);

                var paths = http.Requests.ConvertAll(r => r.Method + " " + r.Path);
                Assert.Equal(new[]
                {
                    "POST /v1.0/users/me/messages",
                    "POST /v1.0/users/me/messages/M1/attachments/createUploadSession",
                    "PUT /upload/s1", "PUT /upload/s1", "PUT /upload/s1"
                }, paths);
                // The draft is the MIME without attachments, as base64 text; no send follows.
                Assert.DoesNotContain("big.bin", Encoding.ASCII.GetString(Convert.FromBase64String(http.Requests[0].Text)));
                var session = http.Requests[1];
                Assert.Equal("application/json", session.ContentType);
                // The session body is compared as exact text, spacing included.
                Assert.Equal("{\"AttachmentItem\":{\"attachmentType\": \"file\",\"name\": \"big.bin\",\"isInline\": false,\"size\": 2200000}}", session.Text);
                // 2200000 bytes in 1048576-byte pieces give two full ranges, 0-1048575 and
                // 1048576-2097151, then the rest, 2097152-2199999: three PUTs.
                Assert.Equal(new[] { "bytes 0-1048575/2200000", "bytes 1048576-2097151/2200000", "bytes 2097152-2199999/2200000" },
                    http.Requests.GetRange(2, 3).ConvertAll(r => r.Range));
                // The upload URL is called without the bearer token.
                Assert.Null(http.Requests[2].Authorization);
            }
        }

        [Fact]
        public void SaveAsDraft_OtherThanGraph_Throws()
        {
            var server = new SmtpServer("127.0.0.1") { Protocol = ServerProtocol.ExchangeEWS };
            // Throws<Exception> matches only the exact Exception type, not a subclass.
            var ex = Assert.Throws<Exception>(() => Client().SaveAsDraft(server, NewMail()));
            Assert.Contains("only Graph Api supports SaveAsDraft", ex.Message);
        }

        [Fact]
        public void Ews_ThroughProxySetting_GoesToTheWebProxy()
        {
            using var proxy = new Listener(_ => (200, EwsOk));
            // The server URL points at a closed local port: only the proxy can answer.
            var server = new SmtpServer("http://127.0.0.1:1/ews/exchange.asmx")
            {
                Protocol = ServerProtocol.ExchangeEWS, User = "u", Password = "p",
                SocksProxyServer = "127.0.0.1", SocksProxyPort = proxy.Port, ProxyProtocol = SocksProxyProtocol.Http
            };
            SendRaw(Client(), server, Raw);

            // Through an HTTP proxy the request line carries the absolute URL, so RawUrl is the
            // full server address.
            Assert.Equal("http://127.0.0.1:1/ews/exchange.asmx", Assert.Single(proxy.Requests).RawUrl);
        }

        private static SmtpMail NewMail() => new SmtpMail { Subject = "hi", TextBody = "body" };
    }
}
