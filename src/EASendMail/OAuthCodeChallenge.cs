/*
 * Creates PKCE values for OAuth: a random code verifier, and its challenge, which is the SHA-256
 * of the verifier's UTF-8 bytes as unpadded base64url.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EASendMail
{
    public class OAuthCodeChallenge
    {
        public static string GenerateCodeVerifier()
        {
            // 32 bytes encode to 44 base64 characters with one '=' pad, which leaves a
            // 43-character verifier.
            byte[] tokenData = new byte[32];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(tokenData);
            return Convert.ToBase64String(tokenData)
                .Replace(@"/", "-")
                .Replace(@"+", "_")
                .Replace(@"=", "");
        }

        public static string GenerateCodeChallenge(string codeVerifier)
        {
            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
            return Convert.ToBase64String(bytes)
                .Replace(@"/", "_")
                .Replace(@"+", "-")
                .Replace(@"=", "");
        }
    }
}
