/*
 * Builds S/MIME payloads by encrypting bytes for recipient certificates or signing bytes with a
 * signer certificate, and returns the encoded CMS bytes. Encrypt and Sign are the entry points.
 * Each routes either to RsaSecurity (OAEP encryption with a chosen hash, or RSA-PSS signing) or to
 * the .NET EnvelopedCms or SignedCms classes. Object-based and handle-based inputs follow the same
 * logic, and handles are wrapped in new X509Certificate2 instances before use.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Text;

namespace EASendMail
{
    internal class SMimeSecurity
    {
        public static byte[] Encrypt(X509Certificate2[] certList, byte[] bytes, EncryptionAlgorithmType alg, OaepHashAlgorithmType hashAlg)
        {
            // This relies on the enum's numeric order. Only values at or after RAES_PKCS1_v15_128
            // that also carry a non-default hashAlg go to RsaSecurity. Every other case, including
            // those types when hashAlg is left at its default, is built with EnvelopedCms.
            if (alg >= EncryptionAlgorithmType.RAES_PKCS1_v15_128)
            {
                if (hashAlg != default(OaepHashAlgorithmType))
                {
                    return RsaOaepEncrypt(certList, bytes, alg, hashAlg);
                }
            }

            return CmsEncrypt(certList, bytes, alg, hashAlg);
        }

        public static byte[] Encrypt(IntPtr[] certList, byte[] bytes, EncryptionAlgorithmType alg, OaepHashAlgorithmType hashAlg)
        {
            // Each handle is wrapped in a new X509Certificate2 so that the object-based overload
            // does the actual work.
            X509Certificate2[] certs = new X509Certificate2[certList.Length];

            for (int i = 0; i < certs.Length; i++)
            {
                certs[i] = new X509Certificate2(certList[i]);
            }

            return Encrypt(certs, bytes, alg, hashAlg);
        }

        private static byte[] CmsEncrypt(X509Certificate2[] certList, byte[] bytes, EncryptionAlgorithmType alg, OaepHashAlgorithmType hashAlg)
        {
            ContentInfo contentInfo = new ContentInfo(bytes);
            
            CmsRecipientCollection recips = new CmsRecipientCollection();
            for (int i = 0; i < certList.Length; i++)
            {
                // For values at or after RAES_OAEP_128, each recipient key is wrapped with
                // RSA-OAEP using SHA-1 padding. Lower values use CmsRecipient's default
                // key-transport padding.
                CmsRecipient recip = alg >= EncryptionAlgorithmType.RAES_OAEP_128
                    ? new CmsRecipient(certList[i], RSAEncryptionPadding.OaepSHA1)
                    : new CmsRecipient(certList[i]);
                recips.Add(recip);
            }
                       
            // The content cipher OID comes from AlgorithmIdentifierToString, so an RAES type
            // selects the AES-CBC OID of its key size.
            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(AlgorithmIdentifierToString.Convert(alg))));
            if (MustEncodeAlgorithmParameters(alg))
            {
                // For the three RAES_PKCS1_v15 types, a document-name attribute is stored in the
                // envelope's unprotected attributes. That attribute lies outside the encrypted
                // content.
                envelopedCms.UnprotectedAttributes.Add(new Pkcs9DocumentName("S/MIME Encrypted Message"));
            }

            // Encrypt must run before Encode, which returns the encoded bytes of the whole
            // envelope.
            envelopedCms.Encrypt(recips);

            return envelopedCms.Encode();
        }

        private static byte[] CmsEncrypt(IntPtr[] certList, byte[] bytes, EncryptionAlgorithmType alg, OaepHashAlgorithmType hashAlg)
        {
            ContentInfo contentInfo = new ContentInfo(bytes);

            CmsRecipientCollection recips = new CmsRecipientCollection();
            for (int i = 0; i < certList.Length; i++)
            {                
                // Unlike the object-based overload, this one never sets OAEP padding, so every
                // recipient uses CmsRecipient's default padding.
                CmsRecipient recip = new CmsRecipient(new X509Certificate2(certList[i]));
                recips.Add(recip);
            }

            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(AlgorithmIdentifierToString.Convert(alg))));
            if (MustEncodeAlgorithmParameters(alg))
            {
                envelopedCms.UnprotectedAttributes.Add(new Pkcs9DocumentName("S/MIME Encrypted Message"));
            }
            envelopedCms.Encrypt(recips);

            return envelopedCms.Encode();
        }

        private static byte[] RsaSsaPss(SMimeSecureOptions ops, byte[] bytes, bool encodeContentTypeAttribute)
        {
            return RsaSecurity.SignPss(ops, bytes, encodeContentTypeAttribute);
        }

        /// <summary>
        /// The simple options are first converted to handle form, because RsaSecurity.SignPss takes
        /// SMimeSecureOptions.
        /// </summary>
        private static byte[] RsaSsaPss(SimpleSMimeSecureOptions sops, byte[] bytes, bool encodeContentTypeAttribute)
        {
            return RsaSecurity.SignPss(sops.ToSMimeSecurityOptions(), bytes, encodeContentTypeAttribute);
        }

        private static byte[] RsaOaepEncrypt(X509Certificate2[] certList, byte[] bytes, EncryptionAlgorithmType alg, OaepHashAlgorithmType hashAlg)
        {
            return RsaSecurity.Encrypt(certList, bytes, alg, hashAlg);
        }

        /// <summary>
        /// Both PSS variants go to RsaSecurity. Every other HashEncryptionType value, including its
        /// default, is signed with SignedCms.
        /// </summary>
        public static byte[] Sign(SimpleSMimeSecureOptions sops, byte[] bytes, bool encodeContentTypeAttribute)
        {
            if (sops.HashEncryptionType == SignatureHashEncryptionType.RSA_SSA_PSS || sops.HashEncryptionType == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return RsaSsaPss(sops, bytes, encodeContentTypeAttribute);
            }

            return Cms(sops, bytes, encodeContentTypeAttribute);
        }

        private static byte[] Cms(SimpleSMimeSecureOptions sops, byte[] bytes, bool encodeContentTypeAttribute)
        {
            // The boolean is passed as SignedCms's detached flag, so true leaves the content out
            // of the encoded signature and false embeds it.
            var signedCms = new SignedCms(new ContentInfo(bytes), encodeContentTypeAttribute);
            var signer = new CmsSigner();

            // Chain certificates are offered to the signer for inclusion in the message's
            // certificate set.
            for (int i = 0; i < sops.Chain.Length; i++)
            {
                signer.Certificates.Add(sops.Chain[i]);
            }

            signer.DigestAlgorithm = new Oid(AlgorithmIdentifierToString.Convert(sops.HashAlgorithm));
            signer.Certificate = sops.Certificate;

            if (sops.IncludeSigningTime)
            {
                // The parameterless constructor stamps the current time as a signed attribute.
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
                signer.SignedAttributes.Add(signingTime);
            }

            try
            {
                // WholeChain requires a chain to be built for the signer certificate. If
                // ComputeSignature throws for any reason, the catch retries once with only the end
                // certificate. An exception from that retry propagates to the caller.
                signer.IncludeOption = X509IncludeOption.WholeChain;

                signedCms.ComputeSignature(signer);
            }
            catch
            {
                // Clearing drops the Chain certificates added above, so the fallback signature
                // carries just the signer's own certificate.
                signer.Certificates.Clear();

                // Reset certificate parameters
                signer.Certificate = sops.Certificate;
                signer.IncludeOption = X509IncludeOption.EndCertOnly;

                signedCms.ComputeSignature(signer);
            }

            return signedCms.Encode();
        }

        public static byte[] Sign(SMimeSecureOptions ops, byte[] bytes, bool encodeContentTypeAttribute)
        {
            if (ops.HashEncryptionType == SignatureHashEncryptionType.RSA_SSA_PSS || ops.HashEncryptionType == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return RsaSsaPss(ops, bytes, encodeContentTypeAttribute);
            }
            
            return Cms(ops, bytes, encodeContentTypeAttribute);
        }

        /// <summary>
        /// Same flow as the object-based Cms, except that Chain and Certificate are native handles
        /// wrapped in new X509Certificate2 objects. The catch wraps the signer handle again instead
        /// of reusing the first instance.
        /// </summary>
        private static byte[] Cms(SMimeSecureOptions ops, byte[] bytes, bool encodeContentTypeAttribute)
        {
            var signedCms = new SignedCms(new ContentInfo(bytes), encodeContentTypeAttribute);
            var signer = new CmsSigner();

            for (int i = 0; i < ops.Chain.Length; i++)
            {
                signer.Certificates.Add(new X509Certificate2(ops.Chain[i]));
            }

            signer.DigestAlgorithm = new Oid(AlgorithmIdentifierToString.Convert(ops.HashAlgorithm));
            signer.Certificate = new X509Certificate2(ops.Certificate);

            if (ops.IncludeSigningTime)
            {
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
                signer.SignedAttributes.Add(signingTime);
            }

            try
            {
                signer.IncludeOption = X509IncludeOption.WholeChain;

                signedCms.ComputeSignature(signer);
            }
            catch
            {
                signer.Certificates.Clear();

                // Reset certificate parameters
                signer.Certificate = new X509Certificate2(ops.Certificate);
                signer.IncludeOption = X509IncludeOption.EndCertOnly;

                signedCms.ComputeSignature(signer);
            }

            return signedCms.Encode();
        }

        /// <summary>
        /// Returns true only for the three RAES_PKCS1_v15 key sizes. RAES_OAEP and all other types
        /// return false.
        /// </summary>
        private static bool MustEncodeAlgorithmParameters(EncryptionAlgorithmType alg)
        {
            if (alg == EncryptionAlgorithmType.RAES_PKCS1_v15_128
                || alg == EncryptionAlgorithmType.RAES_PKCS1_v15_192
                || alg == EncryptionAlgorithmType.RAES_PKCS1_v15_256)
            {
                return true;
            }

            return false;
        }
    }
}
