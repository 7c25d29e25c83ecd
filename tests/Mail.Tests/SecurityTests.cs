using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using EASendMail;
using Xunit;

namespace Mail.Tests
{
    public partial class SecurityTests
    {
        static readonly X509Certificate2 Cert = MakeCert();

        static X509Certificate2 MakeCert()
        {
            using RSA rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=smime test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            using X509Certificate2 c = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            // round trip through PFX so the private key is usable by SignedCms/EnvelopedCms
            return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx, "pw"), "pw", X509KeyStorageFlags.Exportable);
        }

        static readonly byte[] Mime = Encoding.ASCII.GetBytes("Content-Type: text/plain\r\n\r\nhello\r\n");

        [Fact]
        public void SmimeSign_EnvelopedSignature_VerifiesWithSignedCms()
        {
            var signer = new SmimeSigner { Certificate = Cert, SignatureHashAlgorithm = SignatureHashAlgorithmType.SHA256 };
            byte[] p7 = SmimeCms.SmimeSign(signer, Mime, false);

            var cms = new SignedCms();
            cms.Decode(p7);
            cms.CheckSignature(true);
            Assert.Equal(Mime, cms.ContentInfo.Content);
            Assert.Equal("2.16.840.1.101.3.4.2.1", cms.SignerInfos[0].DigestAlgorithm.Value);
            // signing time is added by default
            Assert.Contains(cms.SignerInfos[0].SignedAttributes.Cast<CryptographicAttributeObject>(),
                a => a.Oid.Value == "1.2.840.113549.1.9.5");
        }

        [Fact]
        public void SmimeSign_Detached_VerifiesOnlyWithTheContent()
        {
            var signer = new SmimeSigner { Certificate = Cert, IncludeSigningTime = false };
            byte[] p7 = SmimeCms.SmimeSign(signer, Mime, true);

            var cms = new SignedCms(new ContentInfo(Mime), true);
            cms.Decode(p7);
            cms.CheckSignature(true);

            var other = new SignedCms(new ContentInfo(Encoding.ASCII.GetBytes("changed")), true);
            other.Decode(p7);
            Assert.ThrowsAny<CryptographicException>(() => other.CheckSignature(true));
        }

        [Fact]
        public void SmimeEncrypt_Aes256_DecryptsWithEnvelopedCms()
        {
            byte[] p7 = SmimeCms.SmimeEncrypt(new[] { Cert }, Mime, EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256, OaepHashAlgorithmType.SHA1);

            var env = new EnvelopedCms();
            env.Decode(p7);
            Assert.Equal("2.16.840.1.101.3.4.1.42", env.ContentEncryptionAlgorithm.Oid.Value);
            Assert.Empty(env.UnprotectedAttributes);
            env.Decrypt(new X509Certificate2Collection(Cert));
            Assert.Equal(Mime, env.ContentInfo.Content);
        }

        [Fact]
        public void SmimeEncrypt_RaesPkcs1_AddsDocumentNameAttribute()
        {
            byte[] p7 = SmimeCms.SmimeEncrypt(new[] { Cert }, Mime, EncryptionAlgorithmType.RAES_PKCS1_v15_128, OaepHashAlgorithmType.SHA1);

            var env = new EnvelopedCms();
            env.Decode(p7);
            Assert.Equal("2.16.840.1.101.3.4.1.2", env.ContentEncryptionAlgorithm.Oid.Value);
            Assert.Single(env.UnprotectedAttributes);
        }
        [Fact]
        public void SmimeSign_Pss_GoesToTheCrypt32Host()
        {
            var signer = new SmimeSigner { Certificate = Cert, SignatureHashEncryption = SignatureHashEncryptionType.RSA_SSA_PSS };
            if (!OperatingSystem.IsWindows())
            {
                // the PSS branch is the native CryptSignMessage path, which needs crypt32
                Assert.Throws<DllNotFoundException>(() => SmimeCms.SmimeSign(signer, Mime, false));
                return;
            }
            var cms = new SignedCms();
            cms.Decode(SmimeCms.SmimeSign(signer, Mime, false));
            cms.CheckSignature(true);
        }
    }
}
