/*
 * Produces S/MIME payloads as DER-encoded CMS, using EnvelopedCms for encryption and SignedCms for
 * signing. Each public entry point accepts either X509Certificate2 objects or raw certificate
 * handles and picks a path by algorithm. OAEP key transport and RSA-PSS signatures go to
 * EASendMailSECPadding, and everything else is built here with the platform CMS classes. Cipher
 * and digest OIDs come from EASendMailSECHelper, and signer settings arrive in
 * SignerCertificateInfo or SignerHandleInfo.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

namespace EASendMail
{
    class EASendMailSEC
    {
        /// <summary>
        /// Returns the encoded envelope, which under CMS holds one wrapped copy of the content key
        /// for each recipient certificate.
        /// </summary>
        static public byte[] SMIMEMail_Encrypt(X509Certificate2[] recipients, byte[] content, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            // Every OAEP variant, including SHA-1, is sent to the padding helper; other values go
            // to the core path, which builds the envelope with the platform's default key transport.
            if (algorithm == EASendMail.EncryptionAlgorithmType.RAES_OAEP_128 || algorithm == EASendMail.EncryptionAlgorithmType.RAES_OAEP_192 || algorithm == EASendMail.EncryptionAlgorithmType.RAES_OAEP_256)
            {
                return SMIMEMail_Encrypt_WithOaepPadding(recipients, content, algorithm, hashAlgorithm);
            }
            else
            {
                return SMIMEMail_Encrypt_Core(recipients, content, algorithm, hashAlgorithm);
            }
        }

        /// <summary>
        /// Wraps each raw handle in a new X509Certificate2 and goes through the certificate
        /// overload, so the OAEP routing applies here too.
        /// </summary>
        static public byte[] SMIMEMail_Encrypt(IntPtr[] recipients, byte[] content, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            int i;
            X509Certificate2[] certs = new X509Certificate2[recipients.Length];
            for (i = 0; i < certs.Length; i++)
            {
                certs[i] = new X509Certificate2(recipients[i]);
            }
            return SMIMEMail_Encrypt(certs, content, algorithm, hashAlgorithm);
        }

        /// <summary>
        /// Builds one CmsRecipient per certificate and sets the content cipher from the algorithm's
        /// OID. It then encrypts and returns the DER encoding, and hashAlgorithm is accepted but
        /// not read on this path.
        /// </summary>
        static private byte[] SMIMEMail_Encrypt_Core(X509Certificate2[] recipients, byte[] content, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            ContentInfo contentInfo = new ContentInfo(content);
            CmsRecipientCollection recips = new CmsRecipientCollection();
            for (int i = 0; i < recipients.Length; i++)
            {
                CmsRecipient cmsRecip = new CmsRecipient(recipients[i]);
                recips.Add(cmsRecip);
            }
            var m = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(EASendMailSECHelper.GetEncryptionOid(algorithm))));
            // Only the three RAES_PKCS1_v15 values get this unprotected attribute. The plain
            // ENCRYPTION_ALGORITHM_AES values map to the same content OID but carry none.
            if (IsAesRsaSchema(algorithm))
            {
                m.UnprotectedAttributes.Add(new Pkcs9DocumentName("a"));
            }
            // Encrypt generates the content key and wraps it for every recipient, and Encode is
            // only valid after it.
            m.Encrypt(recips);
            return m.Encode();
        }

        /// <summary>
        /// Handle-based twin of the overload above: each handle is wrapped in a new
        /// X509Certificate2 before it becomes a recipient, and the envelope is then built the same
        /// way.
        /// </summary>
        static private byte[] SMIMEMail_Encrypt_Core(IntPtr[] recipients, byte[] content, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            ContentInfo contentInfo = new ContentInfo(content);
            CmsRecipientCollection recips = new CmsRecipientCollection();
            for (int i = 0; i < recipients.Length; i++)
            {
                CmsRecipient cmsRecip = new CmsRecipient(new X509Certificate2(recipients[i]));
                recips.Add(cmsRecip);
            }
            var m = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(EASendMailSECHelper.GetEncryptionOid(algorithm))));
            if (IsAesRsaSchema(algorithm))
            {
                m.UnprotectedAttributes.Add(new Pkcs9DocumentName("a"));
            }
            m.Encrypt(recips);
            return m.Encode();
        }

        /// <summary>
        /// Delegates RSA-PSS signing to EASendMailSECPadding, passing detached through unchanged.
        /// </summary>
        static private byte[] SMIMEMail_Sign_WithPssPadding(SignerHandleInfo info, byte[] content, bool detached)
        {
            return EASendMailSECPadding.SignWithPss(info, content, detached);
        }

        /// <summary>
        /// Converts the certificate objects to handles with ToHandleInfo first, so both signer
        /// shapes reach one PSS routine.
        /// </summary>
        static private byte[] SMIMEMail_Sign_WithPssPadding(SignerCertificateInfo info, byte[] content, bool detached)
        {
            return EASendMailSECPadding.SignWithPss(info.ToHandleInfo(), content, detached);
        }

        /// <summary>
        /// Receives the three RAES_OAEP values together with the OAEP hash choice, and the core
        /// paths never read that hash.
        /// </summary>
        static private byte[] SMIMEMail_Encrypt_WithOaepPadding(X509Certificate2[] recipients, byte[] content, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            return EASendMailSECPadding.EncryptWithOaep(recipients, content, algorithm, hashAlgorithm);
        }

        /// <summary>
        /// Both PSS variants go to the padding path, and every other HashEncryption value,
        /// including an unset field, is signed with PKCS#1 v1.5 in SMIMEMail_Sign_Core.
        /// </summary>
        static public byte[] SMIMEMail_Sign(SignerCertificateInfo info, byte[] content, bool detached)
        {
            if (info.HashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS ||
                info.HashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return SMIMEMail_Sign_WithPssPadding(info, content, detached);
            }
            else
            {
                return SMIMEMail_Sign_Core(info, content, detached);
            }
        }

        // sign with PKCS1 v15 (includes sha1WithRsaEncryption, sha256WithRsaEncryption, sha384WithRsaEncryption, sha512WithRsaEncryption)
        static private byte[] SMIMEMail_Sign_Core(SignerCertificateInfo info, byte[] content, bool detached)
        {
            SignedCms cms;
            var contentInfo = new ContentInfo(content);
            // With detached set to true, the encoded output holds only the signature and the
            // content must travel separately; with false, the content is embedded.
            cms = new SignedCms(contentInfo, detached);

            CmsSigner signer = new CmsSigner();
            signer.Certificate = info.Certificate;
            // The digest comes from HashAlgorithm, so SHA384 maps to xpConstSHA384, while values
            // without a case fall back to SHA-1.
            signer.DigestAlgorithm = new Oid(EASendMailSECHelper.GetDigestOid(info.HashAlgorithm));
            // Chain certificates are added to the signer's collection so they can be embedded in
            // the signed output.
            for (int i = 0; i < info.ChainCertificates.Length; i++)
            {
                signer.Certificates.Add(info.ChainCertificates[i]);
            }

            if (info.IncludeSigningTime)
            {
                // The parameterless constructor stamps the current time when this line runs.
                var timestamp = new Pkcs9SigningTime();
                signer.SignedAttributes.Add(timestamp);
            }
            try
            {
                // WholeChain asks the platform to build and embed the signer's full chain. If
                // chain building or signing throws for any reason, the catch retries once.
                signer.IncludeOption = X509IncludeOption.WholeChain;
                cms.ComputeSignature(signer);
            }
            catch
            {
                // for cert, we try to disable chain of cert temporarily
                signer.Certificates.Clear();
                signer.Certificate = info.Certificate;
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                // A second failure is not caught and propagates to the caller.
                cms.ComputeSignature(signer);
            }

            return cms.Encode();
        }

        /// <summary>
        /// Same routing as the certificate overload, for callers holding raw handles.
        /// </summary>
        static public byte[] SMIMEMail_Sign(SignerHandleInfo info, byte[] content, bool detached)
        {
            if (info.HashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS ||
                info.HashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return SMIMEMail_Sign_WithPssPadding(info, content, detached);
            }
            else
            {
                return SMIMEMail_Sign_Core(info, content, detached);
            }
        }

        // sign with PKCS1 v15 (includes sha1WithRsaEncryption, sha256WithRsaEncryption, sha384WithRsaEncryption, sha512WithRsaEncryption)
        static private byte[] SMIMEMail_Sign_Core(SignerHandleInfo info, byte[] content, bool detached)
        {
            SignedCms cms;
            var contentInfo = new ContentInfo(content);
            cms = new SignedCms(contentInfo, detached);

            CmsSigner signer = new CmsSigner();
            // A fresh X509Certificate2 wraps the handle here and is built again in the retry below
            // after the collection is cleared.
            signer.Certificate = new X509Certificate2(info.CertificateHandle);
            signer.DigestAlgorithm = new Oid(EASendMailSECHelper.GetDigestOid(info.HashAlgorithm));
            for (int i = 0; i < info.ChainHandles.Length; i++)
            {
                // Each chain handle becomes its own new certificate object.
                signer.Certificates.Add(new X509Certificate2(info.ChainHandles[i]));
            }

            if (info.IncludeSigningTime)
            {
                var timestamp = new Pkcs9SigningTime();
                signer.SignedAttributes.Add(timestamp);
            }
            try
            {
                signer.IncludeOption = X509IncludeOption.WholeChain;
                cms.ComputeSignature(signer);
            }
            catch
            {
                // for cert, we try to disable chain of cert temporarily
                signer.Certificates.Clear();
                signer.Certificate = new X509Certificate2(info.CertificateHandle);
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                cms.ComputeSignature(signer);
            }
            return cms.Encode();
        }

        /// <summary>
        /// Returns true only for the three PKCS#1 v1.5 AES values, because the OAEP values never
        /// reach the core path through SMIMEMail_Encrypt.
        /// </summary>
        static private bool IsAesRsaSchema(EASendMail.EncryptionAlgorithmType algorithm)
        {
            return algorithm == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128 || algorithm == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_192 || algorithm == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_256;
        }
    }
}
