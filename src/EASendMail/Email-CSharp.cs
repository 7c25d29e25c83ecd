/*
 * Builds S/MIME CMS payloads: enveloped (encrypted) data for a set of recipient certificates, and
 * signed data for one signer together with its chain. Public entry points accept either
 * X509Certificate2 objects or raw certificate handles, and the handle variants wrap each handle in
 * a new X509Certificate2 before doing the same work. Each public method picks between the .NET
 * Pkcs classes and a NativeCms path: RSA-PSS signing and OAEP encryption with an explicit hash go
 * native, and everything else goes managed. AlgorithmOidMap turns the enum values into the OID
 * strings the managed CMS classes need.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    /// <summary>
    /// Stateless static helpers; every method returns the DER-encoded CMS bytes produced by
    /// whichever path it chose.
    /// </summary>
    class SmimeCrypto
    {
        /// <summary>
        /// Goes native only when both conditions hold: the algorithm's enum value is at or above
        /// RAES_OAEP_128, and an OAEP hash other than the enum default is given. For example,
        /// RAES_OAEP_256 with the default hash value falls through to EncryptManaged, which builds
        /// OAEP recipients with the SHA-1 padding it sets itself.
        /// </summary>
        public static byte[] Encrypt(System.Security.Cryptography.X509Certificates.X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
        {
            if (algorithm >= EASendMail.EncryptionAlgorithmType.RAES_OAEP_128)
            {
				if (oaepHash != default(EASendMail.OaepHashAlgorithmType))
                {
                    return EncryptNative(certificates, data, algorithm, oaepHash);
                }
            }
            
            return EncryptManaged(certificates, data, algorithm, oaepHash);
        }

        /// <summary>
        /// Each handle becomes its own X509Certificate2 in the same position, so recipient order
        /// matches the input array; an empty array passes an empty certificate array on to Encrypt.
        /// </summary>
        public static byte[] EncryptByHandles(System.IntPtr[] certificateHandles, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2[] certificates = new System.Security.Cryptography.X509Certificates.X509Certificate2[certificateHandles.Length];
            for (int i=0;i<certificates.Length;i++)
            {
                certificates[i] = new X509Certificate2(certificateHandles[i]);
            }

            return Encrypt(certificates, data, algorithm, oaepHash);
        }

        /// <summary>
        /// Wraps the data as CMS content, adds one recipient per certificate, encrypts the content
        /// key for all of them and returns the encoded EnvelopedCms. The oaepHash argument is not
        /// read here; recipient padding depends only on where the algorithm sits in the enum.
        /// </summary>
        private static byte[] EncryptManaged(System.Security.Cryptography.X509Certificates.X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
        {
            System.Security.Cryptography.Pkcs.ContentInfo content = new System.Security.Cryptography.Pkcs.ContentInfo(data);

            System.Security.Cryptography.Pkcs.CmsRecipientCollection recipients = new System.Security.Cryptography.Pkcs.CmsRecipientCollection();

            for (int i = 0; i < certificates.Length; i++)
            {
                // Values at or above RAES_OAEP_128 get RSA-OAEP key transport with SHA-1; lower
                // values use the recipient constructor without explicit padding.
                System.Security.Cryptography.Pkcs.CmsRecipient recipient = algorithm >= EASendMail.EncryptionAlgorithmType.RAES_OAEP_128
                    ? new System.Security.Cryptography.Pkcs.CmsRecipient(certificates[i], System.Security.Cryptography.RSAEncryptionPadding.OaepSHA1)
                    : new System.Security.Cryptography.Pkcs.CmsRecipient(certificates[i]);
                recipients.Add(recipient);
            }

            // The content cipher comes from AlgorithmOidMap, so each RAES_* value maps to the same
            // AES OID as plain AES of that key size, and unmapped values fall back to RC2.
            System.Security.Cryptography.Pkcs.EnvelopedCms envelope = new System.Security.Cryptography.Pkcs.EnvelopedCms(content, new System.Security.Cryptography.Pkcs.AlgorithmIdentifier(new System.Security.Cryptography.Oid(AlgorithmOidMap.GetEncryptionOid(algorithm))));
            // Only the three PKCS#1 v1.5 AES values get this extra unprotected document-name
            // attribute, whose text comes from StringTable.
            if (IsRsaesPkcs1Aes(algorithm))
            {
                envelope.UnprotectedAttributes.Add(new System.Security.Cryptography.Pkcs.Pkcs9DocumentName(StringTable.Get(22264)));
            }

            // Encrypt must run before Encode, because Encode serializes the recipient infos and
            // ciphertext that Encrypt creates.
            envelope.Encrypt(recipients);
            return envelope.Encode();
        }

        /// <summary>
        /// Same steps as EncryptManaged, but it builds each recipient certificate directly from a
        /// handle and takes the document-name text from a different StringTable entry.
        /// </summary>
        private static byte[] EncryptManagedByHandles(System.IntPtr[] certificateHandles, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
        {    
            System.Security.Cryptography.Pkcs.ContentInfo content = new System.Security.Cryptography.Pkcs.ContentInfo(data);
            System.Security.Cryptography.Pkcs.CmsRecipientCollection recipients = new System.Security.Cryptography.Pkcs.CmsRecipientCollection();
            for (int i = 0; i < certificateHandles.Length; i++)
            {
                System.Security.Cryptography.Pkcs.CmsRecipient recipient = algorithm >= EASendMail.EncryptionAlgorithmType.RAES_OAEP_128
                    ? new System.Security.Cryptography.Pkcs.CmsRecipient(new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateHandles[i]), System.Security.Cryptography.RSAEncryptionPadding.OaepSHA1)
                    : new System.Security.Cryptography.Pkcs.CmsRecipient(new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateHandles[i]));
                recipients.Add(recipient);
            }

            System.Security.Cryptography.Pkcs.EnvelopedCms envelope = new System.Security.Cryptography.Pkcs.EnvelopedCms(content, new System.Security.Cryptography.Pkcs.AlgorithmIdentifier(new System.Security.Cryptography.Oid(AlgorithmOidMap.GetEncryptionOid(algorithm))));
            if (IsRsaesPkcs1Aes(algorithm))
            {
                envelope.UnprotectedAttributes.Add(new System.Security.Cryptography.Pkcs.Pkcs9DocumentName(StringTable.Get(22225)));
            }

            envelope.Encrypt(recipients);
            return envelope.Encode();
        }

        /// <summary>
        /// Passes PSS signing, with the handle-based signer description, to NativeCms.
        /// </summary>
        private static byte[] SignNative(SignerHandleInfo signer, byte[] data, bool detached)
        {
            return NativeCms.SignWithPss(signer, data, detached);
        }

        /// <summary>
        /// Converts the certificate-based signer to handles first, so the certificate objects must
        /// stay alive until the native call returns.
        /// </summary>
        private static byte[] SignNativeFromCertificates(SignerCertificateInfo signer, byte[] data, bool detached)
        {     
            return NativeCms.SignWithPss(signer.ToHandleInfo(), data, detached);
        }

        /// <summary>
        /// Hands the OAEP case, including the chosen hash, to NativeCms.
        /// </summary>
        private static byte[] EncryptNative(System.Security.Cryptography.X509Certificates.X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
        {
            return NativeCms.EncryptWithOaep(certificates, data, algorithm, oaepHash);
        }

        /// <summary>
        /// Routes by signature scheme: both RSA-PSS variants go to the native signer, and any other
        /// EncryptionType value goes to SignManaged, which takes its digest OID from HashAlgorithm.
        /// </summary>
        public static byte[] Sign(SignerCertificateInfo signer, byte[] data, bool detached)
        {
            if (signer.EncryptionType == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS || signer.EncryptionType == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                // Do not create a SignedCms object. Create a signature without encapsulated content
                return SignNativeFromCertificates(signer, data, detached);
            }

            return SignManaged(signer, data, detached);
        }

        /// <summary>
        /// Builds a SignedCms over the data; with detached true, the encoded result carries the
        /// signature and certificates but not the content itself.
        /// </summary>
        private static byte[] SignManaged(SignerCertificateInfo signer, byte[] data, bool detached)
        {
            System.Security.Cryptography.Pkcs.SignedCms signedCms = new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(data), detached);

            System.Security.Cryptography.Pkcs.CmsSigner cmsSigner = new System.Security.Cryptography.Pkcs.CmsSigner();

            // Chain certificates go into the signer's certificate bag so they can be embedded in
            // the output next to the signer certificate.
            for (int i = 0; i < signer.ChainCertificates.Length; i++)
            {
                cmsSigner.Certificates.Add(signer.ChainCertificates[i]);
            }

            // The digest OID follows HashAlgorithm, which defaults to SHA-256; values the map does
            // not list become SHA-1.
            cmsSigner.DigestAlgorithm = new System.Security.Cryptography.Oid(AlgorithmOidMap.GetHashOid(signer.HashAlgorithm));

            cmsSigner.Certificate = signer.Certificate;

            // Pkcs9SigningTime built without an argument records the current time as a signed
            // attribute, so two signatures over the same data differ.
            if (signer.IncludeSigningTime)
            {
                System.Security.Cryptography.Pkcs.Pkcs9SigningTime signingTime = new System.Security.Cryptography.Pkcs.Pkcs9SigningTime();
                cmsSigner.SignedAttributes.Add(signingTime);
            }

            // The first attempt embeds the whole chain. If ComputeSignature throws for any reason,
            // the catch clears the extra certificates and retries, embedding only the signer's own
            // certificate. A failure in the retry propagates to the caller.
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

        /// <summary>
        /// Handle-based counterpart of Sign, with the same routing rule on EncryptionType.
        /// </summary>
        public static byte[] SignByHandles(SignerHandleInfo signer, byte[] data, bool detached)
        {
            if (signer.EncryptionType == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS || signer.EncryptionType == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                // Do not create a SignedCms object. Create a signature without encapsulated content
                return SignNative(signer, data, detached);
            }

            return SignManagedByHandles(signer, data, detached);
        }

        /// <summary>
        /// Mirrors SignManaged, creating fresh X509Certificate2 objects from the chain and signer
        /// handles; the catch builds another object from the signer handle before retrying with
        /// EndCertOnly.
        /// </summary>
        private static byte[] SignManagedByHandles(SignerHandleInfo signer, byte[] data, bool detached)
        {
            System.Security.Cryptography.Pkcs.SignedCms signedCms = new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(data), detached);

            System.Security.Cryptography.Pkcs.CmsSigner cmsSigner = new System.Security.Cryptography.Pkcs.CmsSigner();

            for (int i = 0; i < signer.ChainHandles.Length; i++)
            {
                cmsSigner.Certificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(signer.ChainHandles[i]));
            }

            // As in SignManaged, the digest follows HashAlgorithm, and SignerHandleInfo defaults
            // it to SHA-256.
            cmsSigner.DigestAlgorithm = new System.Security.Cryptography.Oid(AlgorithmOidMap.GetHashOid(signer.HashAlgorithm));
            cmsSigner.Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(signer.CertificateHandle);

            if (signer.IncludeSigningTime)
            {
                System.Security.Cryptography.Pkcs.Pkcs9SigningTime signingTime = new System.Security.Cryptography.Pkcs.Pkcs9SigningTime();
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
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                cmsSigner.Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(signer.CertificateHandle);
                signedCms.ComputeSignature(cmsSigner);
            }

            return signedCms.Encode();
        }

        /// <summary>
        /// Returns true for exactly the three RAES_PKCS1_v15 sizes (128, 192 and 256); every other
        /// value, the OAEP ones included, returns false.
        /// </summary>
        private static bool IsRsaesPkcs1Aes(EASendMail.EncryptionAlgorithmType algorithm)
        {
            if (algorithm == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128)
            {
                return true;
            }

            if (algorithm == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_192)
            {
                return true;
            }

            if (algorithm == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_256)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Describes a signer through native certificate handles. Defaults are no chain, a zero signer
    /// handle, signing time on and SHA-256 hashing; EncryptionType starts at its enum default,
    /// which routes to the managed signer unless it is a PSS value.
    /// </summary>
    class SignerHandleInfo
    {
        public System.IntPtr[] ChainHandles = new System.IntPtr[0];
        public System.IntPtr CertificateHandle = System.IntPtr.Zero;
        public EASendMail.SignatureHashEncryptionType EncryptionType;
        public bool IncludeSigningTime = true;
        public EASendMail.SignatureHashAlgorithmType HashAlgorithm = EASendMail.SignatureHashAlgorithmType.SHA256;
    }

    /// <summary>
    /// The same signer description, holding X509Certificate2 objects. Certificate starts null and
    /// has to be set before ToHandleInfo is called, since ToHandleInfo reads its Handle.
    /// </summary>
    class SignerCertificateInfo
    {
        public System.Security.Cryptography.X509Certificates.X509Certificate2[] ChainCertificates = new System.Security.Cryptography.X509Certificates.X509Certificate2[0];
        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate = null;
        public EASendMail.SignatureHashAlgorithmType HashAlgorithm = EASendMail.SignatureHashAlgorithmType.SHA256;
        public EASendMail.SignatureHashEncryptionType EncryptionType;
        public bool IncludeSigningTime = true;

        /// <summary>
        /// Copies the settings and takes each certificate's Handle in the same order. The handles
        /// point into the existing certificate objects, so those objects must not be disposed while
        /// the result is in use.
        /// </summary>
        public SignerHandleInfo ToHandleInfo()
        {
            SignerHandleInfo handleInfo = new SignerHandleInfo();

            handleInfo.EncryptionType = this.EncryptionType;
            handleInfo.HashAlgorithm = this.HashAlgorithm;
            handleInfo.IncludeSigningTime = this.IncludeSigningTime;
            handleInfo.CertificateHandle = this.Certificate.Handle;
            handleInfo.ChainHandles = new IntPtr[ChainCertificates.Length];

            for (int i=0; i<ChainCertificates.Length; i++)
            {
                handleInfo.ChainHandles[i] = ChainCertificates[i].Handle;
            }

            return handleInfo;
        }
    }

    /// <summary>
    /// Maps the algorithm enums to dotted OID strings taken from OidConstants.
    /// </summary>
    class AlgorithmOidMap
    {
        /// <summary>
        /// Starts at RC2, so a value not listed in the switch still yields an OID. The RSA
        /// key-transport variants only change how the content key is wrapped, so RAES_OAEP_192, for
        /// example, maps to the same AES-192 OID as ENCRYPTION_ALGORITHM_AES192.
        /// </summary>
        public static string GetEncryptionOid(EASendMail.EncryptionAlgorithmType algorithm)
        {
            string oid = OidConstants.Rc2;

            switch (algorithm)
            {
                    case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                        oid = OidConstants.Rc2;
                        break;
                    case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                        oid = OidConstants.Rc4;
                        break;
                    case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                        oid = OidConstants.Des;
                        break;
                    case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                        oid = OidConstants.TripleDes;
                        break;
                    case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                        oid = OidConstants.Aes128;
                        break;
                    case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                        oid = OidConstants.Aes192;
                        break;
                    case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                        oid = OidConstants.Aes256;
                        break;
                    case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                        oid = OidConstants.Aes128;
                        break;
                    case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                        oid = OidConstants.Aes192;
                        break;
                    case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                        oid = OidConstants.Aes256;
                        break;
                    case EASendMail.EncryptionAlgorithmType.RAES_OAEP_128:
                        oid = OidConstants.Aes128;
                        break;
                    case EASendMail.EncryptionAlgorithmType.RAES_OAEP_192:
                        oid = OidConstants.Aes192;
                        break;
                    case EASendMail.EncryptionAlgorithmType.RAES_OAEP_256:
                        oid = OidConstants.Aes256;
                        break;
            }

            return oid;
        }

        /// <summary>
        /// Recognizes SHA-256, SHA-384, SHA-512 and MD5; any other value, SHA-1 included, takes the
        /// default branch and returns the SHA-1 OID.
        /// </summary>
        public static string GetHashOid(EASendMail.SignatureHashAlgorithmType algorithm)
        {
            string oid = OidConstants.Sha1;
            switch (algorithm)
            {
                case EASendMail.SignatureHashAlgorithmType.SHA256:
                    oid = OidConstants.Sha256;
                    break;
                case EASendMail.SignatureHashAlgorithmType.SHA384:
                    oid = OidConstants.Sha384;
                    break;
                case EASendMail.SignatureHashAlgorithmType.SHA512:
                    oid = OidConstants.Sha512;
                    break;
                case EASendMail.SignatureHashAlgorithmType.MD5:
                    oid = OidConstants.Md5;
                    break;
                default:
                    oid = OidConstants.Sha1;
                    break;
            }

            return oid;
        }
    }
}
