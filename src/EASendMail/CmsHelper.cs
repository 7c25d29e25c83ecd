/*
 * Produces encoded CMS blobs: enveloped data for a set of recipient certificates, and signed data
 * for a signer. Entry points come in a certificate-object form and a native-handle form, and the
 * handle form either wraps each handle in an X509Certificate2 or passes it on unchanged.
 * Encryption runs through EnvelopedCms, except that zqrduvep.znqhqcpx takes it when a non-SHA1
 * OAEP hash is asked for. Signing runs through SignedCms, except that zqrduvep.znqhqcqa takes
 * RSA-PSS. Algorithm choices become OIDs through CmsAlgorithmOids.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    internal class CmsHelper
    {
        /// <summary>
        /// The test relies on the numeric order of EncryptionAlgorithmType: values at or above
        /// RAES_PKCS1_v15_128 are treated as RSA key-transport variants. For those, any OAEP hash
        /// other than SHA1 goes to the external path, since the EnvelopedCms path below only offers
        /// OaepSHA1. Plain symmetric choices use EnvelopedCms whatever the hash setting.
        /// </summary>
        public static byte[] Encrypt(X509Certificate2[] recipients, byte[] content, EASendMail.EncryptionAlgorithmType encryptionAlgorithmType, EASendMail.OaepHashAlgorithmType oaepHashAlgorithmType)
        {
            if (encryptionAlgorithmType >= EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128 && oaepHashAlgorithmType != EASendMail.OaepHashAlgorithmType.SHA1)
            {
                return EncryptWithOaep(recipients, content, encryptionAlgorithmType, oaepHashAlgorithmType);
            }
            else
            {
                return EncryptWithCms(recipients, content, encryptionAlgorithmType, oaepHashAlgorithmType);
            }
        }

        /// <summary>
        /// Wraps each native certificate handle in a new X509Certificate2, then follows the same
        /// routing as Encrypt.
        /// </summary>
        public static byte[] EncryptWithHandles(IntPtr[] ptrRecipients, byte[] content, EASendMail.EncryptionAlgorithmType encryptionAlgorithmType, OaepHashAlgorithmType oaepHashAlgorithmType)
        {
            int i;

            X509Certificate2[] recipients = new X509Certificate2[ptrRecipients.Length];
            for (i = 0; i < recipients.Length; i++)
            {
                recipients[i] = new X509Certificate2(ptrRecipients[i]);
            }

            return Encrypt(recipients, content, encryptionAlgorithmType, oaepHashAlgorithmType);
        }

        /// <summary>
        /// Builds an EnvelopedCms with one key-transport recipient per certificate and the content
        /// algorithm from CmsAlgorithmOids, then encrypts and returns the encoded bytes.
        /// </summary>
        private static byte[] EncryptWithCms(X509Certificate2[] recipients, byte[] content, EASendMail.EncryptionAlgorithmType encryptionAlgorithmType, OaepHashAlgorithmType oaepHashAlgorithmType)
        {
            int i;
            CmsRecipient recipient;
            CmsRecipientCollection collection;
            EnvelopedCms ecms;
            ContentInfo contentInfo = new ContentInfo(content);

            collection = new CmsRecipientCollection();
            for (i = 0; i < recipients.Length; i++)
            {
                // Key-transport values other than the PKCS#1 v1.5 ones only reach here with a SHA1
                // OAEP hash, because Encrypt routes the others away, so they get OaepSHA1 padding.
                // PKCS#1 v1.5 and symmetric-only choices use the default CmsRecipient constructor.
                recipient = (encryptionAlgorithmType >= EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128 && !IsRsaesPkcs1v15(encryptionAlgorithmType))
                    ? new CmsRecipient(recipients[i], RSAEncryptionPadding.OaepSHA1)
                    : new CmsRecipient(recipients[i]);
                collection.Add(recipient);
            }

            ecms = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(CmsAlgorithmOids.GetEncryptionOid(encryptionAlgorithmType))));
            // For the three PKCS#1 v1.5 variants, a document-name attribute holding "a" is stored
            // as an unprotected attribute, which stays outside the encrypted content.
            if (IsRsaesPkcs1v15(encryptionAlgorithmType))
            {
                ecms.UnprotectedAttributes.Add(new Pkcs9DocumentName("a"));
            }
            
            ecms.Encrypt(collection);
            return ecms.Encode();
        }

        /// <summary>
        /// Handle-based counterpart of EncryptWithCms. Here every recipient uses the default
        /// CmsRecipient constructor, whatever the algorithm choice.
        /// </summary>
        private static byte[] EncryptWithCmsHandles(IntPtr[] ptrRecipients, byte[] content, EASendMail.EncryptionAlgorithmType encryptionAlgorithmType, OaepHashAlgorithmType oaepHashAlgorithmType)
        {
            int i;
            CmsRecipient recipient;
            CmsRecipientCollection collection;
            EnvelopedCms ecms;
            ContentInfo contentInfo = new ContentInfo(content);

            collection = new CmsRecipientCollection();
            for (i = 0; i < ptrRecipients.Length; i++)
            {
                recipient = new CmsRecipient(new X509Certificate2(ptrRecipients[i]));
                collection.Add(recipient);
            }

            ecms = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(CmsAlgorithmOids.GetEncryptionOid(encryptionAlgorithmType))));
            if (IsRsaesPkcs1v15(encryptionAlgorithmType))
            {
                ecms.UnprotectedAttributes.Add(new Pkcs9DocumentName("a"));
            }

            ecms.Encrypt(collection);
            return ecms.Encode();
        }

        private static byte[] SignWithPssHandles(EASendMail.CmsSignerHandles  signer, byte[] content, bool detached)
        {
            return zqrduvep.znqhqcqa(signer, content, detached);
        }

        /// <summary>
        /// The certificate-object form converts through ToHandles, so its certificates must stay
        /// undisposed while the external signer runs.
        /// </summary>
        private static byte[] SignWithPss(EASendMail.CmsSignerCertificates signer, byte[] content, bool detached)
        {
            return zqrduvep.znqhqcqa(signer.ToHandles(), content, detached);
        }

        /// <summary>
        /// Passes the recipients, the algorithm choice and the OAEP hash unchanged to
        /// zqrduvep.znqhqcpx.
        /// </summary>
        private static byte[] EncryptWithOaep(X509Certificate2[] recipients, byte[] content, EASendMail.EncryptionAlgorithmType encryptionAlgorithmType, OaepHashAlgorithmType oaepHashAlgorithmType)
        {
            return zqrduvep.znqhqcpx(recipients, content, encryptionAlgorithmType, oaepHashAlgorithmType);
        }

        /// <summary>
        /// Both RSA-PSS encryption types go to the external signer and all other types go to
        /// SignedCms. When detached is true, the content is left out of the returned signature.
        /// </summary>
        public static byte[] Sign(EASendMail.CmsSignerCertificates signer, byte[] content, bool detached)
        {
            if (signer.EncryptionType == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS || signer.EncryptionType == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return SignWithPss(signer, content, detached);
            }
            else
            {
                return SignWithCms(signer, content, detached);
            }
        }

        /// <summary>
        /// Adds the extra certificates, the digest OID and, when requested, a signing-time
        /// attribute holding the current time.
        /// </summary>
        private static byte[] SignWithCms(EASendMail.CmsSignerCertificates signer, byte[] content, bool detached)
        {
            int i;
            var contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(content);
            var signedCms = new System.Security.Cryptography.Pkcs.SignedCms(contentInfo, detached);
            CmsSigner cmsSigner = new CmsSigner();

            for (i = 0; i < signer.Certificates.Length; i++)
            {
                cmsSigner.Certificates.Add(signer.Certificates[i]);
            }

            cmsSigner.DigestAlgorithm = new Oid(CmsAlgorithmOids.GetHashOid(signer.HashAlgorithm));
            cmsSigner.Certificate = signer.Certificate;

            if (signer.IncludeSigningTime)
            {
                Pkcs9SigningTime time = new Pkcs9SigningTime();
                cmsSigner.SignedAttributes.Add(time);
            }

            // The first attempt embeds the whole chain. The catch takes any exception, not only
            // chain errors, and retries with just the signer certificate and no extra
            // certificates. A failure of the retry reaches the caller.
            try
            {
                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                signedCms.ComputeSignature(cmsSigner);
            }
            catch
            {
                cmsSigner.Certificates.Clear();
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                cmsSigner.Certificate = signer.Certificate;
                signedCms.ComputeSignature(cmsSigner);
            }

            return signedCms.Encode();
        }

        public static byte[] SignWithHandles(EASendMail.CmsSignerHandles signer, byte[] content, bool detached)
        {
            if (signer.EncryptionType == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS || signer.EncryptionType == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return SignWithPssHandles(signer, content, detached);
            }
            else
            {
                return SignWithCmsHandles(signer, content, detached);
            }
        }

        /// <summary>
        /// Same flow as SignWithCms, but every certificate object is created from a handle,
        /// including a fresh signer certificate for the retry.
        /// </summary>
        private static byte[] SignWithCmsHandles(EASendMail.CmsSignerHandles signer, byte[] content, bool detached)
        {
            int i;
            var contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(content);
            var signedCms = new System.Security.Cryptography.Pkcs.SignedCms(contentInfo, detached);
            CmsSigner cmsSigner = new CmsSigner();

            for (i = 0; i < signer.ChainHandles.Length; i++)
            {
                cmsSigner.Certificates.Add(new X509Certificate2(signer.ChainHandles[i]));
            }

            cmsSigner.DigestAlgorithm = new Oid(CmsAlgorithmOids.GetHashOid(signer.HashAlgorithm));
            cmsSigner.Certificate = new X509Certificate2(signer.CertificateHandle);

            if (signer.IncludeSigningTime)
            {
                Pkcs9SigningTime time = new Pkcs9SigningTime();
                cmsSigner.SignedAttributes.Add(time);
            }

            try
            {
                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                signedCms.ComputeSignature(cmsSigner);
            }
            catch
            {
                cmsSigner.Certificates.Clear();
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                cmsSigner.Certificate = new X509Certificate2(signer.CertificateHandle);
                signedCms.ComputeSignature(cmsSigner);
            }

            return signedCms.Encode();
        }

        /// <summary>
        /// True only for the three PKCS#1 v1.5 key-transport values; the OAEP ones return false.
        /// </summary>
        private static bool IsRsaesPkcs1v15(EASendMail.EncryptionAlgorithmType encryptionAlgorithmType)
        {
            return (encryptionAlgorithmType == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128 ||
                encryptionAlgorithmType == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_192 ||
                encryptionAlgorithmType == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_256);
        }
    }
}
