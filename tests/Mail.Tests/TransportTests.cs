using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EASendMail;
using Xunit;

namespace Mail.Tests;

public class TransportTests
{
    // A one-connection peer on 127.0.0.1: for each step it reads `read` bytes (-1: up to a blank
    // line) and answers `reply`; it hands back everything the library sent, in order.
    private static (int port, Task<byte[]> got) Peer(params (int read, byte[] reply)[] steps)
        => PeerOn(0, steps);

    private static (int port, Task<byte[]> got) PeerOn(int port, params (int read, byte[] reply)[] steps)
    {
        // Port 0 lets the OS pick a free port, which is read back for the test.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        int bound = ((IPEndPoint)listener.LocalEndpoint).Port;
        var task = Task.Run(() =>
        {
            var all = new MemoryStream();
            try
            {
                using var sock = listener.AcceptSocket();
                // A library that sends less than expected makes Receive time out. The
                // SocketException ends the peer, and only fully read steps are returned.
                sock.ReceiveTimeout = 4000;
                foreach (var (read, reply) in steps)
                {
                    var step = new List<byte>();
                    var one = new byte[1];
                    while (read < 0 ? !EndsWithBlankLine(step) : step.Count < read)
                    {
                        // Zero means the library closed the connection, so the step ends short.
                        if (sock.Receive(one) == 0) break;
                        step.Add(one[0]);
                    }
                    all.Write(step.ToArray());
                    // A null reply means the step only reads.
                    if (reply != null) sock.Send(reply);
                }
            }
            catch (SocketException) { }
            finally { listener.Stop(); }
            return all.ToArray();
        });
        return (bound, task);
    }

    private static bool EndsWithBlankLine(List<byte> b)
        => b.Count >= 4 && b[^4] == 13 && b[^3] == 10 && b[^2] == 13 && b[^1] == 10;

    private static SmtpServer ViaProxy(int proxyPort, SocksProxyProtocol protocol, string user = "", string password = "")
        => new SmtpServer("127.0.0.1")
        {
            Port = 25,
            SocksProxyServer = "127.0.0.1",
            SocksProxyPort = proxyPort,
            SocksProxyUser = user,
            SocksProxyPassword = password,
            ProxyProtocol = protocol
        };

    [Fact]
    public void Socks4_sends_connect_request_and_accepts_grant()
    {
        var (port, got) = Peer((11, new byte[] { 0, 0x5a, 0, 0, 0, 0, 0, 0 }));
        using (SmtpConnector.ConnectServer(new SmtpClient(), ViaProxy(port, SocksProxyProtocol.Socks4, "ab"))) { }
        Assert.Equal(new byte[] { 4, 1, 0, 25, 127, 0, 0, 1, (byte)'a', (byte)'b', 0 }, got.Result);
    }

    [Fact]
    public void Socks5_negotiates_user_password_then_connects()
    {
        // The greeting offers two methods, no auth (0) and user/password (2), and the peer picks
        // 2. The credential step is 1+1+1+1+2 = 6 bytes.
        var (port, got) = Peer(
            (4, new byte[] { 5, 2 }),
            (6, new byte[] { 1, 0 }),
            (10, new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 25 }));
        using (SmtpConnector.ConnectServer(new SmtpClient(), ViaProxy(port, SocksProxyProtocol.Socks5, "u", "pw"))) { }
        Assert.Equal(new byte[] {
            5, 2, 0, 2,
            1, 1, (byte)'u', 2, (byte)'p', (byte)'w',
            5, 1, 0, 1, 127, 0, 0, 1, 0, 25 }, got.Result);
    }

    [Fact]
    public void Socks5_refusal_throws_ProxyServerException_with_reply_code()
    {
        // With no user, only the no-auth method is offered, so the greeting is 3 bytes. Reply code
        // 5 is the proxy's refusal and becomes ErrorCode.
        var (port, got) = Peer(
            (3, new byte[] { 5, 0 }),
            (10, new byte[] { 5, 5, 0, 1, 0, 0, 0, 0, 0, 0 }));
        var ex = Assert.Throws<ProxyServerException>(
            () => SmtpConnector.ConnectServer(new SmtpClient(), ViaProxy(port, SocksProxyProtocol.Socks5)));
        Assert.Equal(5, ex.ErrorCode);
    }

    [Theory]
    [InlineData("", "", "")]
    [InlineData("pu", "pp", "Proxy-authorization: Basic cHU6cHA=\r\n")]
    public void Http_connect_request_and_200_reply(string user, string password, string authHeader)
    {
        // -1 reads up to the blank line that ends the CONNECT request. The Basic header is base64
        // of "pu:pp" and is left out when no user is set.
        var (port, got) = Peer((-1, Encoding.ASCII.GetBytes("HTTP/1.0 200 Connection established\r\n\r\n")));
        using (SmtpConnector.ConnectServer(new SmtpClient(), ViaProxy(port, SocksProxyProtocol.Http, user, password))) { }
        Assert.Equal("CONNECT 127.0.0.1:25 HTTP/1.0\r\nHost: 127.0.0.1:25\r\n" + authHeader + "\r\n", Encoding.ASCII.GetString(got.Result));
    }

    private static SmtpStream Direct(int port)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(IPAddress.Loopback, port);
        // No greeting is exchanged. The stream writes straight to the peer.
        return SmtpStream.Create(new SmtpClient(), socket, new SmtpServer("127.0.0.1") { Port = port });
    }

    [Theory]
    [InlineData("end\n", 0)]
    [InlineData("end", 0)] // the last line keeps its last byte and gets a CRLF
    [InlineData("end\r", 0)]
    [InlineData("end\n", 9000)] // a line longer than the 8 KB buffer
    public void Data_is_dot_stuffed_and_terminated(string lastLine, int longLine)
    {
        string line = new string('x', longLine) + "\r\n";
        byte[] message = Encoding.ASCII.GetBytes("Subject: x\r\n\r\n" + line + ".hidden\r\n" + lastLine);
        // The leading dot is doubled, and the last line is given a CRLF. The "\r\n.\r\n"
        // terminator then leaves an empty line before the dot.
        string expected = "Subject: x\r\n\r\n" + line + "..hidden\r\nend\r\n\r\n.\r\n";
        var (port, got) = Peer((expected.Length, null));
        using (var stream = Direct(port))
            stream.SendData(message, 0, message.Length, false);
        Assert.Equal(expected, Encoding.ASCII.GetString(got.Result));
    }

    [Fact]
    public void SslAuto_starts_tls_at_once_on_a_port_other_than_25_587_2525()
    {
        // The OS-chosen port is none of 25, 587 and 2525. Connect fails because the peer closes
        // after reading one byte.
        var (port, got) = Peer((1, null));
        var server = new SmtpServer("127.0.0.1") { Port = port, ConnectType = SmtpConnectType.ConnectSSLAuto };
        Assert.ThrowsAny<Exception>(() => new SmtpClient().Connect(server));
        Assert.Equal(new byte[] { 0x16 }, got.Result); // first byte of a TLS handshake record
    }

    [Fact]
    public void SslAuto_reads_the_plain_greeting_first_on_port_2525()
    {
        // Port 2525 is fixed and must be free on the test machine. The peer sends the greeting
        // without reading, and nothing comes back before the 554 is raised.
        var (_, got) = PeerOn(2525, (0, Encoding.ASCII.GetBytes("554 no service\r\n")));
        var server = new SmtpServer("127.0.0.1") { Port = 2525, ConnectType = SmtpConnectType.ConnectSSLAuto };
        var ex = Assert.Throws<SmtpServerException>(() => new SmtpClient().Connect(server));
        Assert.StartsWith("554", ex.ErrorCode);
        Assert.Empty(got.Result);
    }

    // A TLS peer with a throw-away self-signed certificate; it greets with 554 over TLS.
    private static (int port, Task done) TlsPeer()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        // Loading through PFX gives a certificate with a private key that the server side of
        // SslStream can use. It is valid from a day before now to a day after.
        var cert = X509CertificateLoader.LoadPkcs12(
            request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var task = Task.Run(() =>
        {
            try
            {
                using var client = listener.AcceptTcpClient();
                using var tls = new SslStream(client.GetStream());
                tls.AuthenticateAsServer(cert);
                tls.Write(Encoding.ASCII.GetBytes("554 no service\r\n"));
                tls.Flush();
            }
            catch (Exception) { }
            finally { listener.Stop(); }
        });
        return (port, task);
    }

    [Fact]
    public void OnValidateServerCertificate_decides_whether_a_self_signed_server_is_accepted()
    {
        var (port, done) = TlsPeer();
        var server = new SmtpServer("127.0.0.1") { Port = port, ConnectType = SmtpConnectType.ConnectDirectSSL };
        var client = new SmtpClient();
        client.OnValidateServerCertificate += (sender, stream, certificate, chain, errors) => true;
        // Accepted: the greeting is then read over TLS.
        Assert.StartsWith("554", Assert.Throws<SmtpServerException>(() => client.Connect(server)).ErrorCode);
        // Waiting lets the first peer stop its listener before the second is set up.
        done.Wait(5000);

        (port, done) = TlsPeer();
        server.Port = port;
        // No handler: the policy errors of a self-signed certificate refuse it.
        Assert.Throws<AuthenticationException>(() => new SmtpClient().Connect(server));
        done.Wait(5000);
    }

    [Fact]
    public void BindEndPoint_sets_the_local_end_of_an_IPv4_connection()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int localPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        // The probe only finds a free port and releases it so the client can bind it as its local
        // end.
        probe.Stop();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Accepting starts before the connect so the connection is taken up.
        var accepted = listener.AcceptSocketAsync();
        var client = new SmtpClient { BindEndPoint = new IPEndPoint(IPAddress.Loopback, localPort) };
        var server = new SmtpServer("127.0.0.1") { Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        using (SmtpConnector.ConnectServer(client, server))
        using (var peer = accepted.Result)
            Assert.Equal(localPort, ((IPEndPoint)peer.RemoteEndPoint).Port);
        listener.Stop();
    }
}
