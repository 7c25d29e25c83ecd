/*
 * Exercises the mail library's S/MIME and DKIM signers by producing output with them and checking
 * it independently with .NET's SignedCms, EnvelopedCms and RSA APIs. The S/MIME tests share one
 * self-signed certificate as both signer and recipient, so whatever is signed or encrypted can be
 * verified or decrypted with the same private key. The DKIM tests share one RSA key and sign a
 * fixed message. The helpers then cut the new header off the output, pull tags out of it and
 * rebuild the canonical header data, so that the signature can be checked with the public half of
 * the key.
 */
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
    public class SecurityTests
    {
        /// <summary>
        /// Built once per test class load and reused by every S/MIME test, including the recipient
        /// side of encryption, so decryption always finds the matching private key.
        /// </summary>
        static readonly X509Certificate2 Cert = MakeCert();

        /// <summary>
        /// Makes a 2048-bit RSA self-signed certificate, valid from a day ago for 30 days so it is
        /// already valid while the tests run.
        /// </summary>
        static X509Certificate2 MakeCert()
        {
            using RSA rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=smime test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Key usage allows both signing and key encipherment because the same certificate
            // serves the signing and the encryption tests; the extension is marked non-critical.
            req.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            using X509Certificate2 c = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            // round trip through PFX so the private key is usable by SignedCms/EnvelopedCms
            return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx, "pw"), "pw", X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Minimal MIME entity; the tests compare decoded content against these exact bytes.
        /// </summary>
        static readonly byte[] Mime = Encoding.ASCII.GetBytes("Content-Type: text/plain\r\n\r\nhello\r\n");

        [Fact]
        public void SmimeSign_EnvelopedSignature_VerifiesWithSignedCms()
        {
            // the signer's certificate comes from where the code keeps it: MailAddress.Certificate2
            var from = new MailAddress("joe@example.com") { Certificate2 = Cert };
            var signer = new SmimeSigner { Certificate = from.Certificate2, SignatureHashAlgorithm = SignatureHashAlgorithmType.SHA256 };
            // With false the content is carried inside the signature, which is why the SignedCms
            // below decodes without being given the content.
            byte[] p7 = SmimeCms.SmimeSign(signer, Mime, false);

            var cms = new SignedCms();
            cms.Decode(p7);
            // True checks only the signature, not the chain, which a self-signed certificate could
            // not satisfy.
            cms.CheckSignature(true);
            Assert.Equal(Mime, cms.ContentInfo.Content);
            Assert.Equal("2.16.840.1.101.3.4.2.1", cms.SignerInfos[0].DigestAlgorithm.Value);
            // signing time is added by default
            Assert.Contains(cms.SignerInfos[0].SignedAttributes.Cast<CryptographicAttributeObject>(),
                a => a.Oid.Value == "1.2.840.113549.1.9.5");
        }

        [Fact]
        public void SmimeSign_DetachedWithoutSigningTime_VerifiesOnlyWithTheContent()
        {
            var signer = new SmimeSigner { Certificate = Cert, IncludeSigningTime = false };
            // With true the signature is detached, so the verifier must be given the content and
            // told it is detached before Decode.
            byte[] p7 = SmimeCms.SmimeSign(signer, Mime, true);

            var cms = new SignedCms(new ContentInfo(Mime), true);
            cms.Decode(p7);
            cms.CheckSignature(true);
            Assert.Empty(cms.SignerInfos[0].SignedAttributes.Cast<CryptographicAttributeObject>()
                .Where(a => a.Oid.Value == "1.2.840.113549.1.9.5"));

            // Decoding the same signature against different bytes must fail verification, showing
            // that the detached signature covers the content.
            var other = new SignedCms(new ContentInfo(Encoding.ASCII.GetBytes("changed")), true);
            other.Decode(p7);
            Assert.ThrowsAny<CryptographicException>(() => other.CheckSignature(true));
        }

        /// <summary>
        /// Each row pairs an algorithm with the content-encryption OID and key-encryption OID the
        /// envelope must carry.
        /// </summary>
        [Theory]
        [InlineData(EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256, "2.16.840.1.101.3.4.1.42", "1.2.840.113549.1.1.1")]
        [InlineData(EncryptionAlgorithmType.RAES_OAEP_128, "2.16.840.1.101.3.4.1.2", "1.2.840.113549.1.1.7")] // OAEP with the default SHA1 hash
        public void SmimeEncrypt_DecryptsWithEnvelopedCms(EncryptionAlgorithmType algorithm, string contentOid, string keyOid)
        {
            var to = new MailAddress("ann@example.org") { Certificate2 = Cert };
            // Only the certificate reaches the encryptor; the MailAddress just shows where callers
            // keep it.
            byte[] p7 = SmimeCms.SmimeEncrypt(new[] { to.Certificate2 }, Mime, algorithm, OaepHashAlgorithmType.SHA1);

            var env = new EnvelopedCms();
            env.Decode(p7);
            Assert.Equal(contentOid, env.ContentEncryptionAlgorithm.Oid.Value);
            Assert.Equal(keyOid, env.RecipientInfos[0].KeyEncryptionAlgorithm.Oid.Value);
            // No unprotected attributes are expected here, in contrast to the RAES_PKCS1 case
            // below.
            Assert.Empty(env.UnprotectedAttributes);
            // Decryption needs the private key, which Cert holds from the PFX round trip.
            env.Decrypt(new X509Certificate2Collection(Cert));
            Assert.Equal(Mime, env.ContentInfo.Content);
        }

        [Fact]
        public void SmimeEncrypt_RaesPkcs1_AddsDocumentNameAttribute()
        {
            byte[] p7 = SmimeCms.SmimeEncrypt(new[] { Cert }, Mime, EncryptionAlgorithmType.RAES_PKCS1_v15_128, OaepHashAlgorithmType.SHA1);

            var env = new EnvelopedCms();
            env.Decode(p7);
            // Same content OID as the RAES_OAEP_128 row, but this variant must add exactly one
            // unprotected attribute.
            Assert.Equal("2.16.840.1.101.3.4.1.2", env.ContentEncryptionAlgorithm.Oid.Value);
            Assert.Single(env.UnprotectedAttributes);
        }
        [Fact]
        public void SmimeSign_Pss_GoesToTheCrypt32Host()
        {
            var signer = new SmimeSigner { Certificate = Cert, SignatureHashEncryption = SignatureHashEncryptionType.RSA_SSA_PSS };
            // Off Windows the test only checks that PSS signing fails with DllNotFoundException;
            // on Windows it must produce a signature that SignedCms accepts.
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

        // ---- DKIM ----

        static readonly RSA DkimKey = RSA.Create(1024);

        /// <summary>
        /// The Subject has runs of spaces and a folded line, X-Other is never signed, and the body
        /// ends in extra blank lines, so the canonicalisation rules visibly change the hashed data.
        /// </summary>
        const string Msg = "From: Joe <joe@example.com>\r\nTo: ann@example.org\r\nSubject:  Hello   there\r\n\tfolded\r\nX-Other: skip\r\n\r\nHi  all\r\n\r\n\r\n";

        /// <summary>
        /// Empty HeadersToSign leaves the header choice to the signer; the tests check which
        /// headers it used by verifying the signature.
        /// </summary>
        static DkimConfig Config(DkimCanonMethod canon, DkimHashAlgorithm hash, string key)
        {
            return new DkimConfig
            {
                Domain = "example.com", Selector = "s1", PrivateKey = key, HeadersToSign = "",
                CanonAlgorithm = canon, RsaHashAlgorithm = hash
            };
        }

        /// <summary>
        /// Assumes the signer prepends its header(s) and leaves the message bytes unchanged, so
        /// everything before the last msg.Length ASCII bytes is the added header.
        /// </summary>
        static string SignedHeaderOf(byte[] signed, string msg)
        {
            return Encoding.ASCII.GetString(signed, 0, signed.Length - msg.Length);
        }

        static string Tag(string header, string name)
        {
            // Whitespace is removed first so folded tags read as one string. For example, "v=1;
            // a=rsa-sha256;\r\n b=abc" becomes "v=1;a=rsa-sha256;b=abc", and Tag(..., "a") gives
            // "rsa-sha256".
            string flat = Regex.Replace(header, @"\s+", "");
            // A tag must start the string or follow a semicolon, so asking for "b" does not match
            // "bh=". With no match, Groups[1].Value is the empty string.
            return Regex.Match(flat, "(?:^|;)" + name + "=([^;]*)").Groups[1].Value;
        }

        static string Relaxed(string name, string value)
        {
            // Unfolds, collapses space and tab runs and trims. For example, Relaxed("Subject", "
            // Hello   there\r\n\tfolded") gives "subject:Hello there folded\r\n".
            value = Regex.Replace(value.Replace("\r\n", ""), @"[ \t]+", " ").Trim();
            return name.ToLowerInvariant() + ":" + value + "\r\n";
        }

        static bool Verify(string header, byte[] headerData, DkimHashAlgorithm hash)
        {
            // The signature header is hashed up to and including "b=", with its value left out and
            // no trailing CRLF, after the signed header data.
            string upToB = header.Substring(0, header.LastIndexOf("b=") + 2);
            byte[] sig = Convert.FromBase64String(Tag(header, "b"));
            byte[] data = headerData.Concat(Encoding.ASCII.GetBytes(upToB)).ToArray();
            // Any value other than Sha256 is treated as SHA1.
            var h = hash == DkimHashAlgorithm.Sha256 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
            return DkimKey.VerifyData(data, sig, h, RSASignaturePadding.Pkcs1);
        }

        [Fact]
        public void Dkim_SmtpMailEncodedContent_SignedSimpleSha256_VerifiesWithPublicKey()
        {
            var mail = new SmtpMail();   // behind the licence check
            // From/To set as raw header fields: MailAddress.ToEncodedString needs hidden strings
            mail.Headers.Add(new HeaderItem("From", "joe@example.com"));
            mail.Headers.Add(new HeaderItem("To", "ann@example.org"));
            mail.Subject = "Hello";
            mail.TextBody = "Hi there";
            mail.DkimSignerConfig = Config(DkimCanonMethod.Simple, DkimHashAlgorithm.Sha256, DkimKey.ExportRSAPrivateKeyPem());

            // EncodedContent is the whole message as sent, with the DKIM header already inserted.
            string all = Encoding.ASCII.GetString(mail.EncodedContent);
            int end = all.IndexOf("\r\n\r\n");
            // header fields, each with its folded lines and CRLF
            var fields = Regex.Matches(all.Substring(0, end + 2), @"[^\r\n]+\r\n(?:[ \t][^\r\n]*\r\n)*").Select(m => m.Value).ToList();
            string dkim = fields[0];
            Assert.StartsWith("DKIM-Signature: v=1; a=rsa-sha256; c=simple/simple;", dkim);
            // Exactly one signature header, and it comes first, so the signed fields are the rest
            // of the list.
            Assert.Single(fields, f => f.StartsWith("DKIM-Signature:"));

            var data = new StringBuilder();
            // Simple canonicalisation hashes fields byte for byte, so each name in h= is matched
            // by case-insensitive prefix among the remaining fields and appended unchanged, in h=
            // order.
            foreach (string name in Tag(dkim, "h").Split(':'))
                data.Append(fields.Skip(1).First(f => f.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)));
            Assert.Contains("from", Tag(dkim, "h").Split(':'));
            Assert.True(Verify(dkim.TrimEnd('\r', '\n'), Encoding.ASCII.GetBytes(data.ToString()), DkimHashAlgorithm.Sha256));

            // Simple body form trims trailing line breaks to one: "Hi there\r\n\r\n" becomes "Hi
            // there\r\n", while a body with no final CRLF stays as is.
            string body = all.Substring(end + 4);
            // trailing line breaks reduced to one; the signer adds none when the body has none
            string canon = body.TrimEnd('\r', '\n');
            if (canon.Length < body.Length) canon += "\r\n";
            Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(canon))), Tag(dkim, "bh"));
        }

        [Fact]
        public void Dkim_RelaxedSha1_Pkcs8Key_SignatureVerifies()
        {
            // Nofws is expected to come out as c=relaxed/relaxed, and the key is given as PKCS#8
            // PEM rather than PKCS#1.
            var signer = new DkimSigner(Config(DkimCanonMethod.Nofws, DkimHashAlgorithm.Sha1, DkimKey.ExportPkcs8PrivateKeyPem()));
            string header = SignedHeaderOf(signer.Sign(Encoding.ASCII.GetBytes(Msg)), Msg);

            Assert.StartsWith("DKIM-Signature: v=1; a=rsa-sha1; c=relaxed/relaxed;", header);
            // The signature only verifies if the signer picked From, To and Subject in this order
            // and left out X-Other.
            byte[] headers = Encoding.ASCII.GetBytes(Relaxed("From", " Joe <joe@example.com>") + Relaxed("To", " ann@example.org")
                + Relaxed("Subject", "  Hello   there\r\n\tfolded"));
            // the signature header itself is hashed relaxed: unfolded, whitespace runs cut to one space
            string sigHeader = header.Substring(0, header.LastIndexOf("b=") + 2);
            // The name is lowercased, the value unfolded and compressed, and the final CRLF
            // dropped, because the header is hashed without it.
            string relaxedSig = Relaxed("dkim-signature", sigHeader.Substring("DKIM-Signature:".Length)).TrimEnd('\r', '\n');
            byte[] sig = Convert.FromBase64String(Tag(header, "b"));
            byte[] data = headers.Concat(Encoding.ASCII.GetBytes(relaxedSig)).ToArray();
            Assert.True(DkimKey.VerifyData(data, sig, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void Dkim_HeaderListWithSpacesAndRepeatedHeaders_SignatureVerifies()
        {
            const string msg = "From: joe@example.com\r\nX-A: 1\r\nTo: ann@example.org\r\nX-A: 2\r\nX-A: 3\r\n\r\nHi\r\n";
            DkimConfig config = Config(DkimCanonMethod.Nofws, DkimHashAlgorithm.Sha256, DkimKey.ExportRSAPrivateKeyPem());
            // "sender" is absent from the message and the names carry spaces, so the signer must
            // drop missing names and trim the rest.
            config.HeadersToSign = "sender, from, to, x-a";
            string header = SignedHeaderOf(new DkimSigner(config).Sign(Encoding.ASCII.GetBytes(msg)), msg);

            // h= lists one entry per occurrence in message order: From, X-A 1, To, X-A 2, X-A 3.
            Assert.Equal("from:x-a:to:x-a:x-a", Tag(header, "h"));
            // repeated names are signed from the last instance up
            byte[] headers = Encoding.ASCII.GetBytes(Relaxed("From", "joe@example.com") + Relaxed("X-A", "3")
                + Relaxed("To", "ann@example.org") + Relaxed("X-A", "2") + Relaxed("X-A", "1"));
            string sigHeader = header.Substring(0, header.LastIndexOf("b=") + 2);
            string relaxedSig = Relaxed("dkim-signature", sigHeader.Substring("DKIM-Signature:".Length)).TrimEnd('\r', '\n');
            byte[] sig = Convert.FromBase64String(Tag(header, "b"));
            Assert.True(DkimKey.VerifyData(headers.Concat(Encoding.ASCII.GetBytes(relaxedSig)).ToArray(), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void Dkim_SiblingChain_OneHeaderPerConfigInChainOrder()
        {
            // Each config in the Sibling chain gets its own header; the second uses a different
            // domain and hash so the two can be told apart.
            DkimConfig first = Config(DkimCanonMethod.Simple, DkimHashAlgorithm.Sha256, DkimKey.ExportRSAPrivateKeyPem());
            first.Sibling = Config(DkimCanonMethod.Simple, DkimHashAlgorithm.Sha1, DkimKey.ExportRSAPrivateKeyPem());
            first.Sibling.Domain = "example.net";
            string headers = SignedHeaderOf(new DkimSigner(first).Sign(Encoding.ASCII.GetBytes(Msg)), Msg);

            // Splitting on the field name leaves one part per signature header, in output order.
            string[] parts = headers.Split("DKIM-Signature:", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, parts.Length);
            Assert.Equal("example.com", Tag(parts[0], "d"));
            Assert.Equal("example.net", Tag(parts[1], "d"));
            Assert.Equal("rsa-sha1", Tag(parts[1], "a"));
        }

        [Fact]
        public void Dkim_BodyHash_TrailingBlankLinesIgnoredAndRelaxedCompressesWhitespace()
        {
            string key = DkimKey.ExportRSAPrivateKeyPem();
            // Signs Msg with the given canonicalisation and hash and returns only the bh tag.
            string Bh(DkimCanonMethod canon, DkimHashAlgorithm hash) =>
                Tag(SignedHeaderOf(new DkimSigner(Config(canon, hash, key)).Sign(Encoding.ASCII.GetBytes(Msg)), Msg), "bh");

            // the body form follows c=, whatever the hash
            Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes("Hi  all\r\n"))), Bh(DkimCanonMethod.Simple, DkimHashAlgorithm.Sha256));
            Assert.Equal(Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes("Hi  all\r\n"))), Bh(DkimCanonMethod.Simple, DkimHashAlgorithm.Sha1));
            Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes("Hi all\r\n"))), Bh(DkimCanonMethod.Nofws, DkimHashAlgorithm.Sha256));
            Assert.Equal(Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes("Hi all\r\n"))), Bh(DkimCanonMethod.Nofws, DkimHashAlgorithm.Sha1));
        }

        [Fact]
        public void Dkim_EmptyBodyAndHeaderOnly_UseEmptyBodyHash()
        {
            string key = DkimKey.ExportRSAPrivateKeyPem();
            const string noBody = "From: joe@example.com\r\n\r\n";
            string h = SignedHeaderOf(new DkimSigner(Config(DkimCanonMethod.Simple, DkimHashAlgorithm.Sha256, key)).Sign(Encoding.ASCII.GetBytes(noBody)), noBody);
            // A body-less message gets a fixed bh constant and no l= tag, since a missing tag
            // reads as the empty string.
            Assert.Equal("47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=", Tag(h, "bh"));
            Assert.Equal("", Tag(h, "l"));

            DkimConfig headerOnly = Config(DkimCanonMethod.Simple, DkimHashAlgorithm.Sha1, key);
            headerOnly.IsSignHeaderOnly = true;
            string h2 = SignedHeaderOf(new DkimSigner(headerOnly).Sign(Encoding.ASCII.GetBytes(Msg)), Msg);
            // Header-only signing gives the fixed SHA1 constant whatever Msg's body is, and
            // declares l=0.
            Assert.Equal("2jmj7l5rSw0yVb/vlWAYkK/YBwk=", Tag(h2, "bh"));
            Assert.Equal("0", Tag(h2, "l"));
        }

        [Fact]
        public void Dkim_KeyInWrongFormat_IsRefused()
        {
            // Constructing the signer accepts any key string; the format is only checked when Sign
            // runs.
            var cert = new DkimSigner(Config(DkimCanonMethod.Simple, DkimHashAlgorithm.Sha256,
                "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----"));
            Assert.Throws<System.IO.InvalidDataException>(() => cert.Sign(Encoding.ASCII.GetBytes(Msg)));

            // bare base64 whose length fits no key size
            var bare = new DkimSigner(Config(DkimCanonMethod.Simple, DkimHashAlgorithm.Sha256, Convert.ToBase64String(new byte[100])));
            Assert.Throws<System.IO.InvalidDataException>(() => bare.Sign(Encoding.ASCII.GetBytes(Msg)));
        }
    }
}
