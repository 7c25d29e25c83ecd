/*
 * Builds S/MIME CMS blobs: enveloped (encrypted) messages for a set of recipient certificates, and
 * signed messages for one signer certificate. Entry points accept either X509Certificate2 objects
 * or raw certificate handles. The handle encrypt path wraps the handles and reuses the object
 * path, while signing has a parallel handle variant. The algorithm decides the route: RSA-OAEP
 * with an explicit hash and RSASSA-PSS signatures go to SmimeRsaHelper, and everything else uses
 * the .NET EnvelopedCms and SignedCms classes with names taken from SmimeAlgorithm. All methods
 * are static and keep no state between calls.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace EASendMail
{
    class SmimeCrypto
    {
        /// <summary>
        /// S/MIME mail encryption
        /// </summary>
        /// <param name="certs">Certificate collection</param>
        /// <param name="blob">Data to encrypt</param>
        /// <param name="algorithm">encryption algorithm to use</param>
        /// <param name="hashAlgorithm">oaep hash algorithm to use</param>
        /// <returns>The output array contains the encrypted contents of a PKCS #7-formatted message.</returns>
        public static byte[] SMIMEEncrypt(X509Certificate2[] certs, byte[] blob, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            // OAEP is used only for the three RAES_OAEP values and only when a hash is given. With
            // the default hash they fall through to the standard path, which gives their recipients
            // OAEP-SHA1 key transport.
            if (algorithm == EncryptionAlgorithmType.RAES_OAEP_128 ||
                algorithm == EncryptionAlgorithmType.RAES_OAEP_192 ||
                algorithm == EncryptionAlgorithmType.RAES_OAEP_256)
            {
                if (hashAlgorithm != default(OaepHashAlgorithmType))
                {
                    return SMIMEEncryptWithOaep(certs, blob, algorithm, hashAlgorithm);
                }
            }

            return SMIMEEncryptWithStandard(certs, blob, algorithm, hashAlgorithm);
        }

        /// <summary>
        /// S/MIME mail encryption
        /// </summary>
        /// <param name="certsHandle">Certificate handle collection</param>
        /// <param name="blob">Data to encrypt</param>
        /// <param name="algorithm">encryption algorithm to use</param>
        /// <param name="hashAlgorithm">oaep hash algorithm to use</param>
        /// <returns>The output array contains the encrypted contents of a PKCS #7-formatted message.</returns>
        public static byte[] SMIMEEncrypt(IntPtr[] certsHandle, byte[] blob, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            // Each handle becomes a new X509Certificate2 at the same index, so recipient order
            // follows the handle array. An empty array reaches the object overload with no
            // certificates.
            X509Certificate2[] certs = new X509Certificate2[certsHandle.Length];

            for (int i = 0; i < certs.Length; i++)
            {
                certs[i] = new X509Certificate2(certsHandle[i]);
            }
           
            return SMIMEEncrypt(certs, blob, algorithm, hashAlgorithm);
        }
        private static byte[] SMIMEEncryptWithStandard(X509Certificate2[] certs, byte[] blob, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            System.Security.Cryptography.Pkcs.ContentInfo contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(blob);
            System.Security.Cryptography.Pkcs.CmsRecipientCollection recpCollection =
                new System.Security.Cryptography.Pkcs.CmsRecipientCollection();
            int i;

            for (i = 0; i < certs.Length; ++i)
            {
                // This test relies on the enum's numeric order: any value at or above
                // RAES_OAEP_128, not only the three OAEP names, gets RSA-OAEP-SHA1 key transport.
                // Lower values use the single-argument constructor's default padding.
                System.Security.Cryptography.Pkcs.CmsRecipient recp = algorithm >= EncryptionAlgorithmType.RAES_OAEP_128
                    ? new System.Security.Cryptography.Pkcs.CmsRecipient(certs[i], RSAEncryptionPadding.OaepSHA1)
                    : new System.Security.Cryptography.Pkcs.CmsRecipient(certs[i]);
                recpCollection.Add(recp);
            }

            // The AlgorithmIdentifier built from the SmimeAlgorithm text selects the symmetric
            // content cipher. For example, ENCRYPTION_ALGORITHM_3DES gives the 3DES text, and a
            // value not listed there gives the RC2 text.
            System.Security.Cryptography.Pkcs.EnvelopedCms envelopedCms =
                new System.Security.Cryptography.Pkcs.EnvelopedCms(contentInfo,
                                        new System.Security.Cryptography.Pkcs.AlgorithmIdentifier(new System.Security.Cryptography.Oid(SmimeAlgorithm.GetAlgorithmText(algorithm))));

            // For the three RAES_PKCS1_v15 values the message carries an extra unprotected
            // Pkcs9DocumentName attribute with fixed text. Unprotected attributes sit outside the
            // encrypted content, so any reader of the envelope can see them.
            if (IsRsaesPkcs1v15(algorithm))
            {
                System.Security.Cryptography.Pkcs.Pkcs9DocumentName oaepContentType =
                    new System.Security.Cryptography.Pkcs.Pkcs9DocumentName("PKCS #7 ENCRYPTED DATA");

                envelopedCms.UnprotectedAttributes.Add(oaepContentType);
            }

            // Recipients and attributes are set first because Encrypt produces the encrypted
            // content from the state present at that moment.
            envelopedCms.Encrypt(recpCollection);

            return envelopedCms.Encode();
        }

        /// <summary>
        /// Both PSS overloads delegate to SmimeRsaHelper, which works on handle parameters. The
        /// object overload converts with ToHandleParam first, so its certificate must not be null.
        /// </summary>
        private static byte[] SMIMESignWithRsaSsaPss(SmimeSignHandleParam signParam, byte[] blob, bool detached)
        {
            return SmimeRsaHelper.SignRsaSsaPss(signParam, blob, detached);
        }

        private static byte[] SMIMESignWithRsaSsaPss(SmimeSignParam signParam, byte[] blob, bool detached)
        {
            return SmimeRsaHelper.SignRsaSsaPss(signParam.ToHandleParam(), blob, detached);
        }

        private static byte[] SMIMEEncryptWithOaep(X509Certificate2[] certs, byte[] blob, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            return SmimeRsaHelper.EncryptRsaOaep(certs, blob, algorithm, hashAlgorithm);
        }

        /// <summary>
        /// Dispatches on the signature scheme: both PSS variants take the helper route, and any
        /// other value, including the enum's default, uses SignedCms. detached decides whether the
        /// blob is embedded in the signed message or only the signature over it is produced.
        /// </summary>
        public static byte[] SMIMESign(SmimeSignParam signParam, byte[] blob, bool detached)
        {
            if (signParam.encryption == SignatureHashEncryptionType.RSA_SSA_PSS
                || signParam.encryption == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return SMIMESignWithRsaSsaPss(signParam, blob, detached);
            }
            else
            {
                return SMIMESignWithStandard(signParam, blob, detached);
            }
        }

        /// <summary>
        /// Builds one CmsSigner: extra certificates go into its Certificates collection, the signer
        /// certificate and digest OID are set, and an optional signing-time attribute is added
        /// before ComputeSignature.
        /// </summary>
        private static byte[] SMIMESignWithStandard(SmimeSignParam signParam, byte[] blob, bool detached)
        {
            var cmsSigner = new System.Security.Cryptography.Pkcs.CmsSigner();

            System.Security.Cryptography.Pkcs.ContentInfo contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(blob);
            var signedCms = new System.Security.Cryptography.Pkcs.SignedCms(contentInfo, detached);

            for (int i = 0; i < signParam.certificates.Length; i++)
            {
                cmsSigner.Certificates.Add(signParam.certificates[i]);
            }

            cmsSigner.Certificate = signParam.certificate;
            cmsSigner.DigestAlgorithm = new Oid(SmimeAlgorithm.GetAlgorithmText(signParam.digestAlgorithm));

            // The field is named singing. When it is true, a Pkcs9SigningTime attribute, which
            // defaults to the current time, is signed together with the content.
            if (signParam.singing)
            {
                System.Security.Cryptography.Pkcs.Pkcs9SigningTime st = new System.Security.Cryptography.Pkcs.Pkcs9SigningTime();
                cmsSigner.SignedAttributes.Add(st);
            }

            // WholeChain asks the platform to build and embed the signer's certificate chain, and
            // this can throw, for example when the chain cannot be built. Any exception leads to a
            // second attempt that drops the extra certificates and embeds only the end
            // certificate. A failure in that second attempt propagates to the caller.
            try
            {
                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                signedCms.ComputeSignature(cmsSigner);
            }
            catch
            {
                cmsSigner.Certificates.Clear();
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                cmsSigner.Certificate = signParam.certificate;
                signedCms.ComputeSignature(cmsSigner);
            }
            return signedCms.Encode();
        }

        /// <summary>
        /// Uses the same dispatch as the object overload, but reads digestEncryptionMethod instead
        /// of encryption.
        /// </summary>
        public static byte[] SMIMESign(SmimeSignHandleParam signParam, byte[] blob, bool detached)
        {
            if (signParam.digestEncryptionMethod == SignatureHashEncryptionType.RSA_SSA_PSS
                || signParam.digestEncryptionMethod == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return SMIMESignWithRsaSsaPss(signParam, blob, detached);
            }
            else
            {
                return SMIMESignWithStandard(signParam, blob, detached);
            }
        }

        /// <summary>
        /// Mirrors the object-based SMIMESignWithStandard, but creates X509Certificate2 instances
        /// from the stored handles. The signing-time flag here is spelled signing.
        /// </summary>
        private static byte[] SMIMESignWithStandard(SmimeSignHandleParam signParam, byte[] blob, bool detached)
        {
            var cmsSigner = new CmsSigner();

            System.Security.Cryptography.Pkcs.ContentInfo contentInfo =
                new System.Security.Cryptography.Pkcs.ContentInfo(blob);
            System.Security.Cryptography.Pkcs.SignedCms signedCms =
                new System.Security.Cryptography.Pkcs.SignedCms(contentInfo, detached);

            cmsSigner.Certificate = new X509Certificate2(signParam.certificateHandle);
            cmsSigner.DigestAlgorithm = new Oid(SmimeAlgorithm.GetAlgorithmText(signParam.digestAlgorithm));

            for (int i = 0; i < signParam.certificatesHandle.Length; i++)
            {
                cmsSigner.Certificates.Add(new X509Certificate2(signParam.certificatesHandle[i]));
            }

            if (signParam.signing)
            {
                System.Security.Cryptography.Pkcs.Pkcs9SigningTime st = new System.Security.Cryptography.Pkcs.Pkcs9SigningTime();
                cmsSigner.SignedAttributes.Add(st);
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
                // The retry builds a fresh certificate object from the same handle.
                cmsSigner.Certificate = new X509Certificate2(signParam.certificateHandle);
                signedCms.ComputeSignature(cmsSigner);
            }

            return signedCms.Encode();
        }

        /// <summary>
        /// True only for the three PKCS #1 v1.5 key-transport values. It is used only to decide
        /// whether the document-name attribute is added.
        /// </summary>
        private static bool IsRsaesPkcs1v15(EncryptionAlgorithmType encryptAlgorithmType)
        {
            return encryptAlgorithmType == EncryptionAlgorithmType.RAES_PKCS1_v15_128
                || encryptAlgorithmType == EncryptionAlgorithmType.RAES_PKCS1_v15_192
                || encryptAlgorithmType == EncryptionAlgorithmType.RAES_PKCS1_v15_256;
        }
    }
}
