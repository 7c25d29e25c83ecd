/*
 * Builds CMS blobs: enveloped (encrypted) content for a set of recipient certificates, and signed
 * content for one signer. Callers may pass certificates as X509Certificate2 objects or as raw
 * handles. The handle forms are wrapped into certificate objects, and ToCmsSigner turns
 * certificate objects back into handles where the zjlihyft routines take them. Encrypt and Sign
 * choose a path from the requested algorithm: most cases use the framework's EnvelopedCms and
 * SignedCms, while the listed OAEP and RSA-PSS cases go to zjlihyft. OidHelper maps the algorithm
 * enums to the OID strings those framework classes expect.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;

namespace EASendMail
{
    /// <summary>
    /// Signer settings in handle form, as passed to zjlihyft.zttrjnyl; Sign_v20 rebuilds
    /// certificate objects from these handles before using SignedCms.
    /// </summary>
    internal class CmsSigner
    {
        /// <summary>
        /// Must hold a real certificate handle before signing; the zero default is not replaced
        /// anywhere here.
        /// </summary>
        public IntPtr certPointer = IntPtr.Zero;

        /// <summary>
        /// Handles of extra certificates to embed; an empty array means only the signer's own
        /// certificate is added.
        /// </summary>
        public IntPtr[] otherCertsPointer = new IntPtr[0];

        /// <summary>
        /// When true, the SignedCms path adds a Pkcs9SigningTime signed attribute.
        /// </summary>
        public bool signingTime = true;

        /// <summary>
        /// Sign uses this to pick the RSA-PSS path; the SignedCms path only carries it along and
        /// never reads it.
        /// </summary>
        public SignatureHashEncryptionType encryptionType;

        /// <summary>
        /// Turned into the digest OID by OidHelper.GetSignatureAlgorithmOID.
        /// </summary>
        public SignatureHashAlgorithmType digestType = SignatureHashAlgorithmType.SHA256;
    }

    /// <summary>
    /// The same signer settings held as certificate objects, which is the form the SignedCms path
    /// consumes.
    /// </summary>
    internal class CmsSigner_v20
    {
        public X509Certificate2 certificate = null;

        public X509Certificate2[] otherCerts = new X509Certificate2[0];

        public bool signingTime = true;

        public SignatureHashEncryptionType encryptionType;

        public SignatureHashAlgorithmType digestType = SignatureHashAlgorithmType.SHA256;

        /// <summary>
        /// Copies every setting and replaces each certificate with its Handle, keeping the order of
        /// otherCerts. A null certificate or a null otherCerts element throws here.
        /// </summary>
        public CmsSigner ToCmsSigner()
        {
            int i = 0;
            CmsSigner v20 = new CmsSigner();
            v20.certPointer = certificate.Handle;
            v20.otherCertsPointer = new IntPtr[otherCerts.Length];

            for (i = 0; i < otherCerts.Length; i++)
            {
                v20.otherCertsPointer[i] = otherCerts[i].Handle;
            }

            v20.signingTime = signingTime;
            v20.encryptionType = encryptionType;
            v20.digestType = digestType;

            return v20;
        }
    }

    internal class CipherHelper
    {
        public static byte[] Encrypt(X509Certificate2[] certs, byte[] content, EncryptionAlgorithmType algorithmType, OaepHashAlgorithmType oaepHash)
        {           
            // Only RAES modes at or above RAES_OAEP_128 with a non-default OAEP hash go to the
            // native routine; an OAEP type with the default (SHA1) hash stays on the built-in
            // path, which gives its recipients OAEP-SHA1 key transport.
            if (algorithmType >= EncryptionAlgorithmType.RAES_OAEP_128
                && oaepHash != default(OaepHashAlgorithmType))
            {
                return Encrypt_v21(certs, content, algorithmType, oaepHash);
            }
            else
            {
                return Encrypt_v20(certs, content, algorithmType, oaepHash);
            }
        }

        /// <summary>
        /// Wraps each handle in a new X509Certificate2, in the same order, then applies the same
        /// path choice as the certificate overload. An empty array passes zero recipients on.
        /// </summary>
        public static byte[] Encrypt(IntPtr[] cpointers, byte[] content, EncryptionAlgorithmType algorithmType, OaepHashAlgorithmType oaepHash)
        {            
            int i = 0;
            X509Certificate2[] certs = new X509Certificate2[cpointers.Length];

            for (i = 0; i < certs.Length; i++)
            {
                certs[i] = new X509Certificate2(cpointers[i]);
            }

            return Encrypt(certs, content, algorithmType, oaepHash);
        }



        #region Encrypt

        /// <summary>
        /// Adds one recipient per certificate. OAEP-range types get OAEP-SHA1 padding, and the rest
        /// use CmsRecipient's default padding. The content cipher OID comes from GetEncryptionOID,
        /// so RAES_OAEP_256 with the default hash yields OAEP-SHA1 recipients and content OID
        /// zckhcyhr. Encrypt has to run before Encode, which returns the encoded enveloped message.
        /// </summary>
        private static byte[] Encrypt_v20(X509Certificate2[] certs, byte[] content, EncryptionAlgorithmType algorithmType, OaepHashAlgorithmType oaepHash)
        {
            int i = 0;
            CmsRecipientCollection cmsRecipients = new CmsRecipientCollection();
            ContentInfo contentInfo = new ContentInfo(content);

            for (i = 0; i < certs.Length; i++)
            {
                CmsRecipient cmsRecipient = algorithmType >= EncryptionAlgorithmType.RAES_OAEP_128
                    ? new CmsRecipient(certs[i], RSAEncryptionPadding.OaepSHA1)
                    : new CmsRecipient(certs[i]);
                cmsRecipients.Add(cmsRecipient);
            }

            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(OidHelper.GetEncryptionOID(algorithmType))));

            // Only the three PKCS#1 v1.5 RAES types get this extra unprotected attribute, whose
            // text comes from jlihyhg.zraituxv.
            if (IsCmsRAES(algorithmType))
            {
                envelopedCms.UnprotectedAttributes.Add(new Pkcs9DocumentName(jlihyhg.zraituxv(13983)));
            }

            envelopedCms.Encrypt(cmsRecipients);
            return envelopedCms.Encode();
        }

        /// <summary>
        /// Takes handles directly and builds each recipient's certificate inline; otherwise it
        /// follows the same steps, apart from the index passed to jlihyhg.zraituxv.
        /// </summary>
        private static byte[] Encrypt_v20(IntPtr[] cpointers, byte[] content, EncryptionAlgorithmType algorithmType, OaepHashAlgorithmType oaepHash)
        {            
            int i = 0;
            CmsRecipientCollection cmsRecipients = new CmsRecipientCollection();
            ContentInfo contentInfo = new ContentInfo(content);

            for (i = 0; i < cpointers.Length; i++)
            {
                CmsRecipient cmsRecipient = algorithmType >= EncryptionAlgorithmType.RAES_OAEP_128
                    ? new CmsRecipient(new X509Certificate2(cpointers[i]), RSAEncryptionPadding.OaepSHA1)
                    : new CmsRecipient(new X509Certificate2(cpointers[i]));
                cmsRecipients.Add(cmsRecipient);
            }

            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(OidHelper.GetEncryptionOID(algorithmType))));

            if (IsCmsRAES(algorithmType))
            {
                envelopedCms.UnprotectedAttributes.Add(new Pkcs9DocumentName(jlihyhg.zraituxv(14186)));
            }

            envelopedCms.Encrypt(cmsRecipients);
            return envelopedCms.Encode();
        }

        /// <summary>
        /// Hands every argument, including the chosen OAEP hash, to zjlihyft.zttrjnyi and returns
        /// its bytes unchanged.
        /// </summary>
        private static byte[] Encrypt_v21(X509Certificate2[] certs, byte[] content, EncryptionAlgorithmType algorithmType, OaepHashAlgorithmType oaepHash)
        {
            return zjlihyft.zttrjnyi(certs, content, algorithmType, oaepHash);
        }

        #endregion

        #region Sign
        /// <summary>
        /// Both RSA-PSS variants go to zjlihyft; every other type goes through SignedCms. When
        /// detached is true, SignedCms encodes the signature without the content.
        /// </summary>
        public static byte[] Sign(CmsSigner signer, byte[] content, bool detached)
        {
            if (signer.encryptionType == SignatureHashEncryptionType.RSA_SSA_PSS
                || signer.encryptionType == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return Sign_v21(signer, content, detached);
            }
            else
            {
                return Sign_v20(signer, content, detached);
            }
        }

        /// <summary>
        /// Makes the same choice for the certificate form. Its PSS path first converts the settings
        /// to handles with ToCmsSigner.
        /// </summary>
        public static byte[] Sign(CmsSigner_v20 v20, byte[] content, bool detached)
        {
            if (v20.encryptionType == SignatureHashEncryptionType.RSA_SSA_PSS
                || v20.encryptionType == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return Sign_v21(v20, content, detached);
            }
            else
            {
                return Sign_v20(v20, content, detached);
            }
        }

        private static byte[] Sign_v21(CmsSigner signer, byte[] content, bool detached)
        {
            return zjlihyft.zttrjnyl(signer, content, detached);
        }

        private static byte[] Sign_v21(CmsSigner_v20 signer, byte[] content, bool detached)
        {
            return zjlihyft.zttrjnyl(signer.ToCmsSigner(), content, detached);
        }

        /// <summary>
        /// Rebuilds certificate objects from the handles and copies the settings across, so both
        /// signer forms share one SignedCms implementation.
        /// </summary>
        private static byte[] Sign_v20(CmsSigner signer, byte[] content, bool detached)
        {
            int i = 0;
            X509Certificate2[] certs = new X509Certificate2[signer.otherCertsPointer.Length];

            for (i = 0; i < certs.Length; i++)
            {
                certs[i] = new X509Certificate2(signer.otherCertsPointer[i]);
            }

            X509Certificate2 cert = new X509Certificate2(signer.certPointer);

            CmsSigner_v20 cmsSigner = new CmsSigner_v20();
            cmsSigner.certificate = cert;
            cmsSigner.otherCerts = certs;
            cmsSigner.signingTime = signer.signingTime;
            cmsSigner.encryptionType = signer.encryptionType;
            cmsSigner.digestType = signer.digestType;

            return Sign_v20(cmsSigner, content, detached);
        }

        /// <summary>
        /// Builds the signer, adds the extra certificates and the digest OID, optionally adds the
        /// signing time, then computes and encodes the signature.
        /// </summary>
        private static byte[] Sign_v20(CmsSigner_v20 signer, byte[] content, bool detached)
        {
            int i = 0;
            System.Security.Cryptography.Pkcs.CmsSigner cmsSigner = new System.Security.Cryptography.Pkcs.CmsSigner();
            SignedCms signedCms = new SignedCms(new ContentInfo(content), detached);

            for (i = 0; i < signer.otherCerts.Length; i++)
            {
                cmsSigner.Certificates.Add(signer.otherCerts[i]);
            }

            Pkcs9SigningTime cmsTime = null;
            cmsSigner.DigestAlgorithm = new Oid(OidHelper.GetSignatureAlgorithmOID(signer.digestType));
            cmsSigner.Certificate = signer.certificate;
            if (signer.signingTime)
            {
                cmsTime = new Pkcs9SigningTime();
                cmsSigner.SignedAttributes.Add(cmsTime);
            }

            // First tries to embed the whole chain of the signer certificate.
            try
            {
                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                signedCms.ComputeSignature(cmsSigner);
            }
            catch
            {
                // After any exception, it drops the extra certificates and retries with only the
                // end certificate. The signing-time attribute stays in place, and an exception
                // from the retry propagates to the caller.
                cmsSigner.Certificates.Clear();
                cmsSigner.Certificate = signer.certificate;
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                signedCms.ComputeSignature(cmsSigner);
            }

            return signedCms.Encode();
        }
        #endregion

        #region Helper
        /// <summary>
        /// Returns true only for the three RAES_PKCS1_v15 members; OAEP and plain algorithm types
        /// return false.
        /// </summary>
        private static bool IsCmsRAES(EncryptionAlgorithmType algorithmType)
        {
            if (algorithmType == EncryptionAlgorithmType.RAES_PKCS1_v15_128
                || algorithmType == EncryptionAlgorithmType.RAES_PKCS1_v15_192
                || algorithmType == EncryptionAlgorithmType.RAES_PKCS1_v15_256)
            {
                return true;
            }

            return false;
        }
        #endregion
    }

    /// <summary>
    /// Maps the library's algorithm enums to the OID strings held in zjlihyfy.
    /// </summary>
    internal class OidHelper
    {
        /// <summary>
        /// Plain AES and both RAES families share one OID per key size, because RAES types differ
        /// only in key transport; for example, RAES_OAEP_192 and RAES_PKCS1_v15_192 both give
        /// zckhcyhq. An unlisted type keeps the initial value, the same one returned for RC2.
        /// </summary>
        public static string GetEncryptionOID(EncryptionAlgorithmType algorithmType)
        {
            string oid = zjlihyfy.zckhcyhl;
            switch (algorithmType)
            {
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                    oid = zjlihyfy.zckhcyhl;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                    oid = zjlihyfy.zckhcyhm;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    oid = zjlihyfy.zckhcyhn;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    oid = zjlihyfy.zckhcyho;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                case EncryptionAlgorithmType.RAES_OAEP_128:
                    oid = zjlihyfy.zckhcyhp;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                case EncryptionAlgorithmType.RAES_OAEP_192:
                    oid = zjlihyfy.zckhcyhq;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                case EncryptionAlgorithmType.RAES_OAEP_256:
                    oid = zjlihyfy.zckhcyhr;
                    break;
            }

            return oid;
        }

        /// <summary>
        /// SHA256, SHA384, SHA512 and MD5 each get their own OID, and any other digest falls to
        /// zckhcyht.
        /// </summary>
        public static string GetSignatureAlgorithmOID(SignatureHashAlgorithmType digestType)
        {
            string oid = zjlihyfy.zckhcyht;
            switch (digestType)
            {
                case SignatureHashAlgorithmType.SHA256:
                    oid = zjlihyfy.zckhcyhu;
                    break;
                case SignatureHashAlgorithmType.SHA384:
                    oid = zjlihyfy.zckhcyhv;
                    break;
                case SignatureHashAlgorithmType.SHA512:
                    oid = zjlihyfy.zckhcyhw;
                    break;
                case SignatureHashAlgorithmType.MD5:
                    oid = zjlihyfy.zckhcyhs;
                    break;
                default:
                    oid = zjlihyfy.zckhcyht;
                    break;
            }

            return oid;
        }
    }
}
