using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EASendMail;
using Xunit;

namespace Mail.Tests
{
    /// <summary>
    /// Tests for SmtpClient batch and queue sending. Every server is a loopback listener or a port
    /// with nothing on it, so no mail leaves the machine.
    /// </summary>
    public class QueueTests
    {
        /// <summary>
        /// SMTP peer on 127.0.0.1 for many connections. Each connection waits holdMs before its
        /// greeting; MaxWaiting is the most connections that waited for a greeting at one time.
        /// </summary>
        private sealed class Peer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port. Server reads the chosen port back from
            /// LocalEndpoint after Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly object _gate = new object();
            private int _waiting;
            public int MaxWaiting;
            public int Accepted;

            public Peer(int holdMs)
            {
                _listener.Start();
                Task.Run(() =>
                {
                    while (true)
                    {
                        TcpClient c;
                        // Dispose stops the listener, which makes AcceptTcpClient throw; that is
                        // the only way out of this loop.
                        try { c = _listener.AcceptTcpClient(); } catch { return; }
                        // _waiting goes up on accept and down after the hold, so MaxWaiting counts
                        // connections sitting in the hold together. With two senders and a 150 ms
                        // hold it should reach 2 and no more.
                        lock (_gate) { Accepted++; _waiting++; MaxWaiting = Math.Max(MaxWaiting, _waiting); }
                        Task.Run(() => Serve(c, holdMs));
                    }
                });
            }

            private void Serve(TcpClient c, int holdMs)
            {
                using (c)
                {
                    Thread.Sleep(holdMs);
                    // Counted down before the greeting: the sender can only go on to its next
                    // mail after reading it.
                    lock (_gate) { _waiting--; }
                    try
                    {
                        NetworkStream s = c.GetStream();
                        s.Write(Encoding.ASCII.GetBytes("220 localhost\r\n"));
                        byte[] buf = new byte[512];
                        // Reads until the sender closes its end, so the connection stays open
                        // while the sender works after the greeting.
                        while (s.Read(buf, 0, buf.Length) > 0) { }
                    }
                    catch { }
                }
            }

            public SmtpServer Server => new SmtpServer("127.0.0.1") { Port = ((IPEndPoint)_listener.LocalEndpoint).Port };

            public void Dispose() => _listener.Stop();
        }

        /// <summary>
        /// Binds a free port and releases it at once, so a connect there is refused and each send
        /// fails quickly with SocketException.
        /// </summary>
        private static SmtpServer ClosedPortServer()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return new SmtpServer("127.0.0.1") { Port = port };
        }

        // SmtpMail(string) runs the licence check; the tests start behind it (internal ctor).
        private static SmtpMail Mail(int i)
        {
            SmtpMail mail = new SmtpMail { From = new MailAddress("from@example.com"), Subject = "m" + i, TextBody = "body" };
            mail.To.Add(new MailAddress("to@example.com"));
            return mail;
        }

        [Fact]
        public void BatchSendMail_SendsAtMostMaxThreadsAtOnceAndRaisesOneEventPerMail()
        {
            using Peer peer = new Peer(150);
            SmtpMail[] mails = Enumerable.Range(0, 6).Select(Mail).ToArray();
            // Timeout 7 is a marker: each per-mail client must carry it, which shows the owner's
            // settings reach it.
            SmtpClient owner = new SmtpClient { Timeout = 7 };
            ConcurrentBag<(object sender, SmtpMail mail, Exception ep, int thread)> events = new();
            // The wait below implies BatchSendMail can return before the sends finish, so the test
            // waits for one event per mail.
            CountdownEvent done = new CountdownEvent(mails.Length);
            owner.OnBatchSendMail += (object sender, SmtpServer server, SmtpMail mail, Exception ep, ref bool cancel) =>
            {
                events.Add((sender, mail, ep, Environment.CurrentManagedThreadId));
                done.Signal();
            };

            owner.BatchSendMail(2, new[] { peer.Server }, mails);

            Assert.True(done.Wait(5000));
            Assert.Equal(mails.OrderBy(m => m.Subject), events.Select(e => e.mail).OrderBy(m => m.Subject));
            Assert.Equal(6, peer.Accepted);
            // Six mails on two threads, each held 150 ms, run as three rounds of two. A third
            // sender in flight would push this above 2.
            Assert.Equal(2, peer.MaxWaiting);
            Assert.True(events.Select(e => e.thread).Distinct().Count() <= 2);
            // One new client per mail, with the owner's settings; the EHLO text is a hidden
            // string, so each send ends there after the greeting.
            Assert.Equal(6, events.Select(e => e.sender).Distinct().Count());
            Assert.All(events, e =>
            {
                SmtpClient c = Assert.IsType<SmtpClient>(e.sender);
                Assert.NotSame(owner, c);
                Assert.Equal(7, c.Timeout);
                Assert.IsType<TypeInitializationException>(e.ep);
            });
        }

        [Fact]
        public void BatchSendMail_MailIUsesServerIAndTheLastServerAfterwardsNullMailsSkipped()
        {
            SmtpServer[] servers = { ClosedPortServer(), ClosedPortServer(), ClosedPortServer() };
            // The null at index 1 raises no event, so three events come from four mails. Mail 3
            // has no server at index 3 and takes the last one, servers[2].
            SmtpMail[] mails = { Mail(0), null, Mail(2), Mail(3) };
            ConcurrentDictionary<SmtpMail, (SmtpServer server, Exception ep)> used = new();
            CountdownEvent done = new CountdownEvent(3);
            SmtpClient owner = new SmtpClient();
            owner.OnBatchSendMail += (object sender, SmtpServer server, SmtpMail mail, Exception ep, ref bool cancel) =>
            {
                used[mail] = (server, ep);
                done.Signal();
            };

            owner.BatchSendMail(2, servers, mails);

            Assert.True(done.Wait(5000));
            // Gives a stray fourth event time to land, so the Count check would catch it.
            Thread.Sleep(200);
            Assert.Equal(3, used.Count);
            Assert.Same(servers[0], used[mails[0]].server);
            Assert.Same(servers[2], used[mails[2]].server);
            Assert.Same(servers[2], used[mails[3]].server);
            Assert.All(used.Values, u => Assert.IsType<SocketException>(u.ep));
        }

        [Fact]
        public void BatchSendMail_HandlerThatCancelsStopsTheBatch()
        {
            SmtpMail[] mails = Enumerable.Range(0, 4).Select(Mail).ToArray();
            int count = 0;
            ManualResetEventSlim first = new ManualResetEventSlim();
            SmtpClient owner = new SmtpClient();
            owner.OnBatchSendMail += (object sender, SmtpServer server, SmtpMail mail, Exception ep, ref bool cancel) =>
            {
                Interlocked.Increment(ref count);
                // Cancelling from the first event must stop the batch. With one thread the other
                // three mails then raise no event.
                cancel = true;
                first.Set();
            };

            owner.BatchSendMail(1, new[] { ClosedPortServer() }, mails);

            Assert.True(first.Wait(5000));
            // Leaves time for later events to arrive, so a batch that kept going would show up in
            // count.
            Thread.Sleep(300);
            Assert.Equal(1, count);
        }

        [Fact]
        public void SendMailToQueue_GoesToTheWindowsPipeOfTheQueueService()
        {
            SmtpClient client = new SmtpClient();

            // The pipe is opened before the mail is serialized: kernel32 is missing off Windows,
            // and on Windows without the service the pipe does not exist.
            Exception ep = Record.Exception(() => client.SendMailToQueue(new SmtpServer("127.0.0.1"), Mail(0)));

            Assert.True(ep is DllNotFoundException || ep is Win32Exception, ep?.ToString());
        }

        [Fact]
        public void PostToRemoteQueue_StopsAtTheHiddenPayloadStringsBeforeAnyRequest()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/queue/");
            listener.Start();
            // Left pending. The check below needs it still unfinished after 200 ms, which shows no
            // request reached the listener.
            Task<HttpListenerContext> request = listener.GetContextAsync();

            // The payload (server, header, DKIM and client sections) is built first, and its
            // section texts are hidden strings, so the POST is never sent here.
            Assert.Throws<TypeInitializationException>(() => new SmtpClient().PostToRemoteQueue(
                new SmtpServer("127.0.0.1"), Mail(0), "", $"http://127.0.0.1:{port}/queue/", "", ""));

            Assert.False(request.Wait(200));
        }
    }
}
