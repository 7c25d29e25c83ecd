/*
 * Builds CMS (PKCS #7) enveloped and signed data and returns the encoded bytes. Each public entry
 * point accepts either X509Certificate2 objects or native certificate handles. The handle forms
 * wrap each handle in a new X509Certificate2 and then run the same EnvelopedCms or SignedCms
 * steps. RSA-PSS signing, and OAEP encryption with a non-default hash, are handed to zxwdietq;
 * every other case is built here with System.Security.Cryptography.Pkcs. Algorithm and digest
 * identifiers come from zxwdietu, so a new enum value needs a mapping there too.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using System.Net.Mail;



namespace EASendMail
{
    class zxwdietr
    {

        public static byte[] zcdrknpk(X509Certificate2[] certificates, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            // This relies on the enum's numeric order: any value at or above RAES_OAEP_128 counts
            // as OAEP, so OAEP members must stay ordered at or above it.
            if (algorithm >= EncryptionAlgorithmType.RAES_OAEP_128)
            {
                if (oaepHash != default(OaepHashAlgorithmType))
                {
                    return EncryptWithOaep(certificates, content, algorithm, oaepHash);
                }
            }

            // With an OAEP algorithm but the default hash, the content is still enveloped here
            // with the matching AES identifier and OAEP-SHA1 key transport.
            return EncryptWithEnvelopedCms(certificates, content, algorithm, oaepHash);
        }

        /// <summary>
        /// Wraps each native handle in a new X509Certificate2 at the same index, then routes and
        /// encrypts exactly as for certificate objects. An empty handle array becomes an empty
        /// certificate array.
        /// </summary>
        public static byte[] zcdrknpl(IntPtr[] handles, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            X509Certificate2[] x509s = new X509Certificate2[handles.Length];
            for (int i = 0; i < handles.Length; i++)
            {
                x509s[i] = new X509Certificate2(handles[i]);
            }


            return zxwdietr.zcdrknpk(x509s, content, algorithm, oaepHash);
        }

        private static byte[] EncryptWithEnvelopedCms(X509Certificate2[] certificates, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            ContentInfo contentInfo = new ContentInfo(content);
            CmsRecipientCollection recipients = new CmsRecipientCollection();
            for (int i = 0; i < certificates.Length; i++)
            {
                // The OAEP/non-OAEP split uses the same enum-order test as zcdrknpk; non-OAEP
                // algorithms get the recipient's default key transport.
                CmsRecipient recipient = algorithm >= EncryptionAlgorithmType.RAES_OAEP_128
                    ? new CmsRecipient(certificates[i], RSAEncryptionPadding.OaepSHA1)
                    : new CmsRecipient(certificates[i]);
                recipients.Add(recipient);
            }

            // The content-encryption identifier comes from zxwdietu.zgbloqsn, which gives plain,
            // PKCS#1 v1.5 and OAEP AES of one key size the same identifier.
            EnvelopedCms envelope = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(zxwdietu.zgbloqsn(algorithm))));
            if (zxwdietr.IsPkcs1v15Aes(algorithm))
            {
                // Only the three RAES_PKCS1_v15 values add this document-name attribute. Its text
                // comes from xwdievd.zyxyxwot and, being unprotected, is stored unencrypted beside
                // the envelope.
                envelope.UnprotectedAttributes.Add(new Pkcs9DocumentName(xwdievd.zyxyxwot(31001)));
            }

            // Encrypt creates the content key and wraps it for each recipient; it must come before
            // Encode, which then returns the encoded EnvelopedData.
            envelope.Encrypt(recipients);
            return envelope.Encode();
        }

        /// <summary>
        /// Handle counterpart of EncryptWithEnvelopedCms, except that every recipient uses the
        /// default constructor whatever the algorithm, and the document-name text uses a different
        /// zyxyxwot argument.
        /// </summary>
        private static byte[] EncryptWithEnvelopedCmsHandles(IntPtr[] handles, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            ContentInfo contentInfo = new ContentInfo(content);
            CmsRecipientCollection recipients = new CmsRecipientCollection();
            for (int i = 0; i < handles.Length; i++)
            {
                CmsRecipient recipient = new CmsRecipient(new X509Certificate2(handles[i]));
                recipients.Add(recipient);
            }

            EnvelopedCms envelope = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(zxwdietu.zgbloqsn(algorithm))));
            if (zxwdietr.IsPkcs1v15Aes(algorithm))
            {
                envelope.UnprotectedAttributes.Add(new Pkcs9DocumentName(xwdievd.zyxyxwot(30997)));
            }


            envelope.Encrypt(recipients);
            return envelope.Encode();
        }


        private static byte[] SignWithPss(zxwdiets signer, byte[] content, bool detached)
        {
            return zxwdietq.zsruukbd(signer, content, detached);
        }

        /// <summary>
        /// Converts the certificate-form signer through zokeidyu, so both PSS paths reach
        /// zxwdietq.zsruukbd with handles.
        /// </summary>
        private static byte[] SignWithPssCertificates(zxwdiett signer, byte[] content, bool detached)
        {
            return zxwdietq.zsruukbd(signer.zokeidyu(), content, detached);
        }

        private static byte[] EncryptWithOaep(X509Certificate2[] certificates, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            return zxwdietq.zsruukba(certificates, content, algorithm, oaepHash);
        }

        /// <summary>
        /// Both RSA-PSS variants of zfvrxoqh take the handle-based PSS path; every other scheme is
        /// signed with SignedCms from the certificate objects.
        /// </summary>
        public static byte[] zcdrknpr(zxwdiett signer, byte[] content, bool detached)
        {
            if (signer.zfvrxoqh == SignatureHashEncryptionType.RSA_SSA_PSS || signer.zfvrxoqh == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return zxwdietr.SignWithPssCertificates(signer, content, detached);
            }

            return zxwdietr.SignWithSignedCms(signer, content, detached);
        }

        /// <summary>
        /// When detached is true, the content is left out of the encoding and only the signature
        /// data is emitted.
        /// </summary>
        private static byte[] SignWithSignedCms(zxwdiett signer, byte[] content, bool detached)
        {
            ContentInfo contentInfo = new ContentInfo(content);
            SignedCms signedCms = new SignedCms(contentInfo, detached);
            CmsSigner cmsSigner = null;
            cmsSigner = new CmsSigner();

            // Every branch resolves the digest through zxwdietu.zgbloqso, so the hash type alone
            // decides the digest identifier.
            switch (signer.zfvrxoqg)
            {
                    case SignatureHashAlgorithmType.SHA256:
                    cmsSigner.DigestAlgorithm = new Oid(zxwdietu.zgbloqso(signer.zfvrxoqg));
                    break;
                    case SignatureHashAlgorithmType.SHA384:
                    cmsSigner.DigestAlgorithm = new Oid(zxwdietu.zgbloqso(signer.zfvrxoqg));
                    break;
                    case SignatureHashAlgorithmType.SHA512:
                    cmsSigner.DigestAlgorithm = new Oid(zxwdietu.zgbloqso(signer.zfvrxoqg));
                    break;
                    case SignatureHashAlgorithmType.MD5:
                    cmsSigner.DigestAlgorithm = new Oid(zxwdietu.zgbloqso(signer.zfvrxoqg));
                    break;
                default:
                    cmsSigner.DigestAlgorithm = new Oid(zxwdietu.zgbloqso(signer.zfvrxoqg));
                    break;
            }


            for (int i = 0; i < signer.zfvrxoqe.Length; i++)
            {
                cmsSigner.Certificates.Add(signer.zfvrxoqe[i]);
            }

            cmsSigner.Certificate = signer.zfvrxoqd;
            if (signer.zfvrxoqf)
            { // include signing time
                // The parameterless attribute stamps the time of its construction and is covered
                // by the signature as a signed attribute.
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
                cmsSigner.SignedAttributes.Add(signingTime);
            }
            try
            {
                // WholeChain makes ComputeSignature build and embed the signer's chain. If that
                // throws for any reason, the catch retries with the end certificate only and no
                // extra certificates, and an exception from the retry reaches the caller.
                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                signedCms.ComputeSignature(cmsSigner);
            }
            catch
            {
                cmsSigner.Certificates.Clear();
                cmsSigner.Certificate = signer.zfvrxoqd;
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                signedCms.ComputeSignature(cmsSigner);
            }
            return signedCms.Encode();
        }

        public static byte[] zcdrknpt(zxwdiets signer, byte[] content, bool detached)
        {
            if (signer.zolahyga == SignatureHashEncryptionType.RSA_SSA_PSS || signer.zolahyga == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return zxwdietr.SignWithPss(signer, content, detached);
            }

            return zxwdietr.SignWithSignedCmsHandles(signer, content, detached);
        }

        /// <summary>
        /// Same steps as SignWithSignedCms, but every certificate is rebuilt from a native handle,
        /// and the retry wraps the signer handle again in a fresh X509Certificate2.
        /// </summary>
        private static byte[] SignWithSignedCmsHandles(zxwdiets signer, byte[] content, bool detached)
        {
            ContentInfo contentInfo = new ContentInfo(content);
            SignedCms signedCms = new SignedCms(contentInfo, detached);
            CmsSigner cmsSigner = null;
            cmsSigner = new CmsSigner();

            switch (signer.zolahyfz)
            {
                case SignatureHashAlgorithmType.SHA256:
                    cmsSigner.DigestAlgorithm = new Oid(zxwdietu.zgbloqso(signer.zolahyfz));
                    break;
                case SignatureHashAlgorithmType.SHA384:
                    cmsSigner.DigestAlgorithm = new Oid(zxwdietu.zgbloqso(signer.zolahyfz));
                    break;
                case SignatureHashAlgorithmType.SHA512:
                    cmsSigner.DigestAlgorithm = new Oid(zxwdietu.zgbloqso(signer.zolahyfz));
                    break;
                case SignatureHashAlgorithmType.MD5:
                    cmsSigner.DigestAlgorithm = new Oid(zxwdietu.zgbloqso(signer.zolahyfz));
                    break;
                default:
                    cmsSigner.DigestAlgorithm = new Oid(zxwdietu.zgbloqso(signer.zolahyfz));
                    break;
            }


            for (int i = 0; i < signer.zolahyfx.Length; i++)
            {
                cmsSigner.Certificates.Add(new X509Certificate2(signer.zolahyfx[i]));
            }

            cmsSigner.Certificate = new X509Certificate2(signer.zolahyfw);
            if (signer.zolahyfy)
            { // include signing time
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
                cmsSigner.SignedAttributes.Add(signingTime);
            }
            try
            {
                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                signedCms.ComputeSignature(cmsSigner);
            }
            catch
            {
                cmsSigner.Certificates.Clear();
                cmsSigner.Certificate = new X509Certificate2(signer.zolahyfw);
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                signedCms.ComputeSignature(cmsSigner);
            }
            return signedCms.Encode();
        }

        /// <summary>
        /// True only for the three PKCS#1 v1.5 AES values; plain AES and OAEP values return false.
        /// </summary>
        private static bool IsPkcs1v15Aes(EncryptionAlgorithmType algorithm)
        {
            return algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_128
                || algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_192
                || algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_256;
        }
    }
}
