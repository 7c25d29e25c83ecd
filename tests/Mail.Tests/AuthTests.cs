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
        public void PkceChallengeIsBase64UrlOfSha256OfVerifier()
        {
            string verifier = OAuthCodeChallenge.GenerateCodeVerifier();
            Assert.Equal(43, verifier.Length);
            string expected = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Equal(expected, OAuthCodeChallenge.GenerateCodeChallenge(verifier));
        }
    }
}
