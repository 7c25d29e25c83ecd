/*
 * Builds CMS signed and enveloped messages with the .NET Pkcs classes. The two public signing
 * entry points pick a path by the signer's padding type. RSA-PSS requests are sent to
 * zhgfltmy.zuilhxxy. Every other type is signed in this class with SignedCms, and if the
 * whole-chain attempt throws, it retries with only the end certificate. For encryption, handle
 * arrays are turned into X509Certificate2 objects and routed through zrwdqvtp. That method sends
 * non-SHA-1 OAEP requests to zhgfltmy.zuilhxxv and builds everything else here with EnvelopedCms.
 * Signer and cipher OIDs come from the zhgfltnc lookups.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    class zhgfltmz
    {
        /// <summary>
        /// Hands the handle-based signer description to zhgfltmy unchanged.
        /// </summary>
        private static byte[] SignHandlesPss(zhgfltna signerInfo, byte[] content, bool detached)
        {
            return zhgfltmy.zuilhxxy(signerInfo, content, detached);
        }

        private static byte[] SignCertificatesPss(zhgfltnb signerInfo, byte[] content, bool detached)
        {
            // Converts the certificate-object signer to its handle form first, so both PSS entry
            // points reach zhgfltmy through the same overload.
            return zhgfltmy.zuilhxxy(signerInfo.zbtpfufx(), content, detached);
        }

        private static byte[] EncryptOaep(X509Certificate2[] certificates, byte[] content, EncryptionAlgorithmType algorithm,
            OaepHashAlgorithmType oaepHash)
        {
            return zhgfltmy.zuilhxxv(certificates, content, algorithm, oaepHash);
        }

        public static byte[] zrwdqvty(zhgfltna signerInfo, byte[] content, bool detached)
        {
            // Both PSS variants take the zhgfltmy path. Any other value of zddgyues, including the
            // enum default, falls through to the PKCS#1 SignedCms path.
            if (signerInfo.zddgyues == SignatureHashEncryptionType.RSA_SSA_PSS ||
                signerInfo.zddgyues == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return zhgfltmz.SignHandlesPss(signerInfo, content, detached);
            }

            return zhgfltmz.SignHandlesPkcs1(signerInfo, content, detached);
        }

        public static byte[] zrwdqvtw(zhgfltnb signerInfo, byte[] content, bool detached)
        {
            // Same dispatch as zrwdqvty, but it reads zbafvtry from the certificate-object signer.
            if (signerInfo.zbafvtry == SignatureHashEncryptionType.RSA_SSA_PSS ||
                signerInfo.zbafvtry == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return zhgfltmz.SignCertificatesPss(signerInfo, content, detached);
            }

            return zhgfltmz.SignCertificatesPkcs1(signerInfo, content, detached);
        }

        private static byte[] SignCertificatesPkcs1(zhgfltnb signerInfo, byte[] content, bool detached)
        {
            // When detached is true, the encoded result carries only the signature and not the
            // content bytes.
            SignedCms signedCms = new SignedCms(new ContentInfo(content), detached);

            CmsSigner cmsSigner = new CmsSigner();
            cmsSigner.Certificate = signerInfo.zbafvtru;
            // The digest OID string comes from zhgfltnc.zphngrse. Hash values that it does not
            // list get its default OID.
            cmsSigner.DigestAlgorithm = new Oid(zhgfltnc.zphngrse(signerInfo.zbafvtrx));

            // Extra certificates are added to the signer's Certificates collection, so they can be
            // embedded in the message.
            for (int i = 0; i < signerInfo.zbafvtrv.Length; i++)
            {
                cmsSigner.Certificates.Add(signerInfo.zbafvtrv[i]);
            }

            if (signerInfo.zbafvtrw)
            {
                // The parameterless Pkcs9SigningTime stamps the current time, so the attribute
                // reflects when the signature is computed.
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime();

                cmsSigner.SignedAttributes.Add(signingTime);
            }

            // in some environment, signature with complete chain will fail, we need to try to remove most certs
            try
            {
                // Tries WholeChain first. Any exception from this attempt, of any type, leads to
                // the fallback below.
                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                signedCms.ComputeSignature(cmsSigner);
            }
            catch
            {
                // The fallback empties the extra certificates and embeds only the signer
                // certificate. If this second ComputeSignature also throws, the exception
                // propagates to the caller.
                cmsSigner.Certificates.Clear();
                cmsSigner.Certificate = signerInfo.zbafvtru;
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                signedCms.ComputeSignature(cmsSigner);
            }

            return signedCms.Encode();
        }

        private static byte[] SignHandlesPkcs1(zhgfltna signerInfo, byte[] content, bool detached)
        {
            // Mirrors SignCertificatesPkcs1, but each certificate is built from a native handle
            // with new X509Certificate2. The handles must still be valid while this method runs.
            SignedCms signedCms = new SignedCms(new ContentInfo(content), detached);

            CmsSigner cmsSigner = new CmsSigner();
            cmsSigner.Certificate = new X509Certificate2(signerInfo.zddgyueo);
            cmsSigner.DigestAlgorithm = new Oid(zhgfltnc.zphngrse(signerInfo.zddgyuer));

            for (int i = 0; i < signerInfo.zddgyuep.Length; i++)
            {
                cmsSigner.Certificates.Add(new X509Certificate2(signerInfo.zddgyuep[i]));
            }

            if (signerInfo.zddgyueq)
            {
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime();

                cmsSigner.SignedAttributes.Add(signingTime);
            }

            // in some environment, signature with complete chain will fail, we need to try to remove most certs
            try
            {
                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                signedCms.ComputeSignature(cmsSigner);
            }
            catch
            {
                cmsSigner.Certificates.Clear();
                // A fresh X509Certificate2 is built from the same handle for the retry.
                cmsSigner.Certificate = new X509Certificate2(signerInfo.zddgyueo);
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                signedCms.ComputeSignature(cmsSigner);
            }

            return signedCms.Encode();
        }

        private static byte[] EncryptCertificates(X509Certificate2[] certificates, byte[] content, EncryptionAlgorithmType algorithm,
            OaepHashAlgorithmType oaepHash)
        {
            // Every certificate becomes one recipient. The content cipher OID comes from
            // zhgfltnc.zphngrsd.
            ContentInfo contentInfo = new ContentInfo(content);

            CmsRecipientCollection recipients = new CmsRecipientCollection();

            for (int i = 0; i < certificates.Length; i++)
            {
                // Key transport uses OAEP with SHA-1 for algorithm values at or above
                // RAES_OAEP_128 in the enum's numeric order, and the default padding otherwise.
                // For example, RAES_OAEP_256 with a SHA1 hash reaches here and gets OaepSHA1 with
                // the AES-256 constant.
                CmsRecipient recipient = algorithm >= EncryptionAlgorithmType.RAES_OAEP_128
                    ? new CmsRecipient(certificates[i], RSAEncryptionPadding.OaepSHA1)
                    : new CmsRecipient(certificates[i]);
                recipients.Add(recipient);
            }

            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo,
                new AlgorithmIdentifier(new Oid(zhgfltnc.zphngrsd(algorithm))));
            // Only the three PKCS#1 v1.5 variants get an unprotected Pkcs9DocumentName attribute
            // with the value "a", and it is added before Encrypt.
            if (zhgfltmz.IsPkcs1V15(algorithm))
            {
                envelopedCms.UnprotectedAttributes.Add((AsnEncodedData)new Pkcs9DocumentName("a"));
            }

            envelopedCms.Encrypt(recipients);

            return envelopedCms.Encode();
        }

        private static byte[] EncryptHandles(IntPtr[] certificates, byte[] content, EncryptionAlgorithmType algorithm,
            OaepHashAlgorithmType oaepHash)
        {
            ContentInfo contentInfo = new ContentInfo(content);

            CmsRecipientCollection recipients = new CmsRecipientCollection();

            for (int i = 0; i < certificates.Length; i++)
            {
                // Every recipient here gets the default padding, whatever the algorithm.
                CmsRecipient recipient = new CmsRecipient(new X509Certificate2(certificates[i]));
                recipients.Add(recipient);
            }

            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo,
                new AlgorithmIdentifier(new Oid(zhgfltnc.zphngrsd(algorithm))));
            if (zhgfltmz.IsPkcs1V15(algorithm))
            {
                envelopedCms.UnprotectedAttributes.Add((AsnEncodedData)new Pkcs9DocumentName("a"));
            }

            envelopedCms.Encrypt(recipients);

            return envelopedCms.Encode();
        }

        static bool IsPkcs1V15(EncryptionAlgorithmType algorithm)
        {
            // True only for the three RAES_PKCS1_v15 key sizes.
            return algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_128 ||
                   algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_192 ||
                   algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_256;
        }

        public static byte[] zrwdqvtq(IntPtr[] certificateHandles, byte[] content, EncryptionAlgorithmType algorithm,
            OaepHashAlgorithmType oaepHash)
        {
            // Wraps each handle in an X509Certificate2 so that handle callers get the same routing
            // as certificate-object callers.
            X509Certificate2[] certificates = new X509Certificate2[certificateHandles.Length];
            for (int i = 0; i < certificateHandles.Length; i++)
            {
                certificates[i] = new X509Certificate2(certificateHandles[i]);
            }

            return zrwdqvtp(certificates, content, algorithm, oaepHash);
        }

        public static byte[] zrwdqvtp(X509Certificate2[] certificates, byte[] content, EncryptionAlgorithmType algorithm,
            OaepHashAlgorithmType oaepHash)
        {
            // The route depends on enum order. Values at or above RAES_PKCS1_v15_128 with any OAEP
            // hash other than SHA1 go to zhgfltmy. For example, RAES_PKCS1_v15_192 with SHA256
            // goes there too. Lower algorithms, or SHA1, use EnvelopedCms here.
            if (algorithm >= EncryptionAlgorithmType.RAES_PKCS1_v15_128)
            {
                if (oaepHash != OaepHashAlgorithmType.SHA1)
                {
                    return zhgfltmz.EncryptOaep(certificates, content, algorithm, oaepHash);
                }
            }

            return zhgfltmz.EncryptCertificates(certificates, content, algorithm, oaepHash);
        }
    }
}
