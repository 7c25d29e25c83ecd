using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EASendMail;
using Xunit;

namespace Mail.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// One-connection SMTP peer on 127.0.0.1: writes the greeting, then reads until the client
        /// closes and hands back what it received.
        /// </summary>
        private sealed class Peer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS pick a free port, and Server reads the real one back from
            /// LocalEndpoint.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly Task<string> Received;

            public Peer(string greeting)
            {
                _listener.Start();
                Received = Task.Run(() =>
                {
                    using TcpClient c = _listener.AcceptTcpClient();
                    // Without the timeout, a client that never closes would hang the read loop.
                    // With it, the task faults instead.
                    c.ReceiveTimeout = 4000;
                    NetworkStream s = c.GetStream();
                    byte[] g = Encoding.ASCII.GetBytes(greeting);
                    s.Write(g, 0, g.Length);
                    MemoryStream got = new MemoryStream();
                    byte[] buf = new byte[1024];
                    int n;
                    // Read returns 0 only once the client closes its side, so Received completes
                    // on disconnect.
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        got.Write(buf, 0, n);
                    return Encoding.ASCII.GetString(got.ToArray());
                });
            }

            public SmtpServer Server
            {
                get
                {
                    SmtpServer server = new SmtpServer("127.0.0.1");
                    server.Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                    server.ConnectType = SmtpConnectType.ConnectNormal;
                    return server;
                }
            }

            public void Dispose() => _listener.Stop();
        }

        private static AddressCollection Recipients(string address)
        {
            AddressCollection recipients = new AddressCollection();
            recipients.Add(new MailAddress(address));
            return recipients;
        }

        [Fact]
        public void SendMail_ConnectsReadsGreetingAndStopsAtHiddenHelloString()
        {
            using Peer peer = new Peer("220 localhost ESMTP test\r\n");
            string log = Path.GetTempFileName();
            SmtpClient client = new SmtpClient();
            client.LogFileName = log;
            bool connected = false;
            string reply = null;
            client.OnConnected += (object sender, ref bool cancel) => connected = true;
            client.OnReceiveResponse += (object sender, byte[] data, ref bool cancel) => reply = Encoding.UTF8.GetString(data);
            // SmtpMail(string) runs the licence check; the test starts behind it.
            SmtpMail mail = new SmtpMail { From = new MailAddress("from@example.com"), Subject = "t", TextBody = "body" };
            mail.To.Add(new MailAddress("to@example.com"));

            // The EHLO command text is a hidden string: its table is not in the repo, so the
            // send stops there and the connection is closed.
            Assert.Throws<TypeInitializationException>(() => client.SendMail(peer.Server, mail));

            Assert.True(connected);
            Assert.Equal("220 localhost ESMTP test\r\n", reply);
            Assert.Contains("220 localhost ESMTP test", client.SmtpConversation);
            // The greeting goes both to SmtpConversation and to the log file.
            Assert.Contains("220 localhost ESMTP test", File.ReadAllText(log));
            Assert.True(peer.Received.Wait(4000));
            // Nothing reached the peer, because the failure comes before any command is written.
            Assert.Equal("", peer.Received.Result);
            File.Delete(log);
        }

        [Fact]
        public void ConnectedHandlerThatCancelsClosesClientAndThrowsTerminated()
        {
            using Peer peer = new Peer("220 localhost\r\n");
            SmtpClient client = new SmtpClient();
            bool greetingRead = false;
            // Cancelling in OnConnected stops the client before the greeting is read.
            client.OnConnected += (object sender, ref bool cancel) => cancel = true;
            client.OnReceiveResponse += (object sender, byte[] data, ref bool cancel) => greetingRead = true;

            Assert.Throws<SmtpTerminatedException>(() => client.Connect(peer.Server));

            Assert.False(greetingRead);
            // The peer's read loop ending shows that the client closed the socket.
            Assert.True(peer.Received.Wait(4000));
            // Closed: any further command fails with "not connected".
            SocketException ep = Assert.Throws<SocketException>(() => client.ReadRawResponse());
            Assert.Equal(SocketError.NotConnected, ep.SocketErrorCode);
        }

        [Fact]
        public async Task ConnectAsync_RefusedGreetingThrowsServerExceptionWithCodeAndConversation()
        {
            using Peer peer = new Peer("554 5.3.2 no service here\r\n");
            SmtpClient client = new SmtpClient();

            SmtpServerException ep = await Assert.ThrowsAsync<SmtpServerException>(() => client.ConnectAsync(peer.Server));

            // ErrorCode holds the three-digit reply code of the refused greeting.
            Assert.Equal("554", ep.ErrorCode);
            Assert.Contains("554 5.3.2 no service here", ep.SmtpConversation);
            Assert.True(peer.Received.Wait(4000));
        }

        [Fact]
        public void EndSendRawMail_HandsBackTheExceptionOfTheCall()
        {
            // Binding to port 0 and stopping again leaves a port with nothing listening, so the
            // connect is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            SmtpServer server = new SmtpServer("127.0.0.1");
            server.Port = port;
            SmtpClient client = new SmtpClient();
            ManualResetEventSlim called = new ManualResetEventSlim();

            SmtpClientAsyncResult ar = client.BeginSendRawMail(server, new byte[] { 46 }, new MailAddress("a@example.com"),
                Recipients("b@example.com"), delegate { called.Set(); }, "state");

            // EndSendRawMail rethrows the failure of the background call. The callback and
            // AsyncState still behave as on success.
            SocketException ep = Assert.Throws<SocketException>(() => client.EndSendRawMail(ar));
            Assert.Equal(SocketError.ConnectionRefused, ep.SocketErrorCode);
            Assert.True(called.Wait(4000));
            Assert.Equal("state", ar.AsyncState);
            Assert.True(ar.IsCompleted);
        }

        [Fact]
        public void ReadRawResponse_ReadsMultiLineReplyAndQuitClosesTheSession()
        {
            using Peer peer = new Peer("220-first line\r\n220-second line\r\n220 last line\r\n");
            SmtpClient client = new SmtpClient();
            client.Transport = SmtpConnector.ConnectServer(client, peer.Server);

            string[] lines = client.ReadRawResponse();

            // A '-' after the code marks a continuation line and a space marks the last line. Each
            // line keeps its CRLF.
            Assert.Equal(new[] { "220-first line\r\n", "220-second line\r\n", "220 last line\r\n" }, lines);
            // QUIT's command text is hidden: Quit swallows that failure and still closes.
            client.Quit();
            Assert.True(peer.Received.Wait(4000));
            // After Quit the client holds no connection.
            Assert.Throws<SocketException>(() => client.ReadRawResponse());
        }

        [Fact]
        public void BatchHandlerErrorsAreSwallowedAndItsBreakFlagReturned()
        {
            SmtpClient client = new SmtpClient();
            client.OnBatchSendMail += (object sender, SmtpServer server, SmtpMail mail, Exception ep, ref bool cancel) =>
            {
                cancel = true;
                throw new InvalidOperationException("handler failed");
            };

            // The handler sets cancel before throwing. The flag is still returned and the throw
            // does not escape.
            bool stop = client.RaiseBatchSendMail(client, null, null, new Exception("mail 1 failed"));

            Assert.True(stop);
            // The mail's own exception is written into the conversation.
            Assert.Contains("mail 1 failed", client.SmtpConversation);
        }

        [Fact]
        public void NotifyParameterIsEmptyWithoutSuccessFailureOrDelayFlags()
        {
            // The NOTIFY pieces themselves are hidden strings; only the empty cases run here.
            System.Reflection.MethodInfo notify = typeof(SmtpClient).GetMethod("ReturnNotifyParam",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

            // ReturnNotifyParam is private static and reached by reflection. Renaming it makes
            // GetMethod return null.
            Assert.Equal("", notify.Invoke(null, new object[] { DeliveryNotificationOptions.None }));
            Assert.Equal("", notify.Invoke(null, new object[] { (DeliveryNotificationOptions)1 }));
        }

        [Fact]
        public void SendingDataStreamNeverReportsMoreThanTheTotal()
        {
            SmtpClient client = new SmtpClient();
            int sent = 0, total = 0;
            client.OnSendingDataStream += (object sender, int s, int t, ref bool cancel) => { sent = s; total = t; };

            // A sent count of 5000 exceeds the total of 4096, so the total is raised to 5000 and a
            // handler never sees sent above total.
            client.RaiseSendingDataStream(5000, 4096);

            Assert.Equal(5000, sent);
            Assert.Equal(5000, total);
        }
    }
}
