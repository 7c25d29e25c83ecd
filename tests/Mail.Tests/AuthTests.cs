using System.Security.Cryptography;
using System.Text;
using EASendMail;
using Xunit;

namespace Mail.Tests
{
    public class AuthTests
    {
        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        [Fact]
        public void LoginSendsUserThenPassword()
        {
            AuthSession session = new AuthSessionLogin();
            // PostUser only opens the exchange. The user name answers the first 334 prompt and the
            // password answers the second.
            Assert.Equal("AUTH LOGIN\r\n", session.PostUser("tim", "secret"));
            Assert.Equal(B64("tim") + "\r\n", session.PostPwd("334 VXNlcm5hbWU6"));
            Assert.Equal(B64("secret") + "\r\n", session.PostPwd("334 UGFzc3dvcmQ6"));
            // A third prompt after the password has gone out is refused, not answered again.
            Assert.Throws<SmtpServerException>(() => session.PostPwd("334 UGFzc3dvcmQ6"));
            session.Close();
        }

        [Fact]
        public void PlainSendsNulSeparatedCredentialInTheAuthLine()
        {
            AuthSession session = new AuthSessionPlain();
            // The credential is an empty authorisation identity, the user and the password, joined
            // by NUL bytes, then base64-encoded.
            string credential = B64("\0tim\0secret");
            Assert.Equal("AUTH PLAIN " + credential + "\r\n", session.PostUser("tim", "secret"));
            // An empty challenge gets the same credential sent again.
            Assert.Equal(credential + "\r\n", session.PostPwd(""));
            session.Close();
        }

        [Fact]
        public void CramMd5AnswersTheRfc2195Example()
        {
            AuthSession session = new AuthSessionCram5();
            Assert.Equal("AUTH CRAM-MD5\r\n", session.PostUser("tim", "tanstaaftanstaaf"));
            string reply = session.PostPwd("334 PDE4OTYuNjk3MTcwOTUyQHBvc3RvZmZpY2UucmVzdG9uLm1jaS5uZXQ+");
            // A fixed user, key and challenge give a fixed HMAC-MD5 digest, so this pins the
            // answer byte for byte.
            Assert.Equal("dGltIGI5MTNhNjAyYzdlZGE3YTQ5NWI0ZTZlNzMzNGQzODkw\r\n", reply);
            session.Close();
        }

        [Fact]
        public void CramMd5RefusesASecondChallenge()
        {
            AuthSession session = new AuthSessionCram5();
            session.PostUser("tim", "tanstaaftanstaaf");
            session.PostPwd("334 PDE4OTYuNjk3MTcwOTUyQHBvc3RvZmZpY2UucmVzdG9uLm1jaS5uZXQ+");
            // CRAM-MD5 answers exactly one challenge, and a repeat throws.
            Assert.Throws<SmtpServerException>(() => session.PostPwd("334 PDE4OTYuNjk3MTcwOTUyQHBvc3RvZmZpY2UucmVzdG9uLm1jaS5uZXQ+"));
        }

        [Fact]
        public void XOauth2SendsTheBearerStringAndRefusesAServerChallenge()
        {
            AuthSession session = new AuthSessionXOauth2();
            string expected = B64(XOAUTH2.GenerateAuthString("tim@example.com", "ya29.token"));
            Assert.Equal("AUTH XOAUTH2 " + expected + "\r\n", session.PostUser("tim@example.com", "ya29.token"));
            // The bearer string is user=<address>, U+0001, auth=Bearer <token>, then two more
            // U+0001 separators.
            Assert.Equal(B64("user=tim@example.com\u0001auth=Bearer ya29.token\u0001\u0001"), expected);
            // Once the bearer string is sent, any reply given to PostPwd is an error, and its raw
            // text is kept in the message.
            SmtpServerException ex = Assert.Throws<SmtpServerException>(() => session.PostPwd("eyJzdGF0dXMiOiI0MDEifQ=="));
            Assert.Contains("eyJzdGF0dXMiOiI0MDEifQ==", ex.Message);
        }

        [Fact]
        public void PkceChallengeIsBase64UrlOfSha256OfVerifier()
        {
            string verifier = OAuthCodeChallenge.GenerateCodeVerifier();
            // 32 bytes give 44 base64 characters with one '=' pad. Without the pad that is 43.
            Assert.Equal(43, verifier.Length);
            string expected = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Equal(expected, OAuthCodeChallenge.GenerateCodeChallenge(verifier));
        }

        [Fact]
        public void JsonParserReadsTokenResponseFields()
        {
            string json = "{ \"access_token\": \"a\\/b\", \"expires_in\": 3599, \"ok\": true, \"user\": { \"name\": \"tim\" }, \"scope\": [\"x\", \"y\"] }";
            // The JSON holds a\/b, an escaped slash, which must come back as a plain slash.
            Assert.Equal("a/b", SimpleJsonParser.GetJsonString(json, "access_token"));
            Assert.Equal(3599, SimpleJsonParser.GetJsonInt(json, "expires_in"));
            Assert.True(SimpleJsonParser.GetJsonBool(json, "ok"));
            // A dotted key walks into nested objects.
            Assert.Equal("tim", SimpleJsonParser.GetJsonString(json, "user.name"));
            Assert.Equal(2, SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "scope")).Length);
            // A missing key yields an empty string, not null.
            Assert.Equal("", SimpleJsonParser.GetJsonString(json, "missing"));
        }

        [Fact]
        public void ClientAssertionIsSignedWithTheRsaKey()
        {
            using RSA rsa = RSA.Create(2048);
            string jwt = SimpleJsonParser.CreateAzureClientAssertion(rsa.ExportPkcs8PrivateKeyPem(), "thumb", "client-1", "tenant-1");
            string[] parts = jwt.Split('.');
            Assert.Equal(3, parts.Length);
            string payload = SimpleJsonParser.DecodeJwtPlayload(jwt);
            Assert.Equal("client-1", SimpleJsonParser.GetJsonString(payload, "iss"));
            Assert.EndsWith("/tenant-1/oauth2/v2.0/token", SimpleJsonParser.GetJsonString(payload, "aud"));
            byte[] signed = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
            // The signature covers the header and payload joined by '.', signed with SHA-256 and
            // PKCS#1 v1.5 padding.
            Assert.True(rsa.VerifyData(signed, SimpleJsonParser.JwtBase64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }
}
