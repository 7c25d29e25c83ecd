/*
 * Builds S/MIME CMS messages: encrypted envelopes for a set of recipient certificates, and signed
 * data for a single signer. Encrypt and Sign choose a path from the algorithm. Most cases build
 * the message with .NET's EnvelopedCms or SignedCms. OAEP encryption with a non-SHA1 hash, and
 * RSA-PSS signing, are handed to zkquxuqy instead. The handle-based entry points wrap each native
 * certificate handle in an X509Certificate2 and then follow the same logic as their managed
 * counterparts. Algorithm and hash OIDs come from SmimeOids, and the managed paths return the
 * encoded CMS bytes.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace EASendMail
{
    internal class SmimeCms
    {
        public static byte[] Encrypt(X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, 
            EASendMail.OaepHashAlgorithmType oaepHash)
        {
            // Relies on the enum's numeric order: any value at or above RAES_PKCS1_v15_128 goes to
            // EncryptOaep, but only when paired with a hash other than SHA1. For example,
            // RAES_OAEP_256 with SHA256 goes to zkquxuqy, while RAES_OAEP_256 with SHA1 stays on
            // EnvelopedCms.
            if (algorithm >= EncryptionAlgorithmType.RAES_PKCS1_v15_128 && 
                oaepHash != OaepHashAlgorithmType.SHA1)
	        {
                return EncryptOaep(certificates, data, algorithm, oaepHash);
	        }

            return EncryptEnveloped(certificates, data, algorithm, oaepHash);
        }


        public static byte[] EncryptByHandles(IntPtr[] handles, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, 
            EASendMail.OaepHashAlgorithmType oaepHash)
        {
            // Each handle is wrapped in a new X509Certificate2 in the same order, then the same
            // routing as Encrypt applies; a zero handle makes the constructor throw.
            X509Certificate2[] certificates = new X509Certificate2[handles.Length]; 
            for (int i = 0; i < certificates.Length; i++)
            {
                certificates[i] = new X509Certificate2(handles[i]);
            }

            return Encrypt(certificates, data, algorithm, oaepHash);
        }

        private static byte[] EncryptEnveloped(X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm,
            EASendMail.OaepHashAlgorithmType oaepHash)
        {

            // Encrypts with managed EnvelopedCms: one CmsRecipient per certificate, the content
            // encrypted under the symmetric OID from SmimeOids, then encoded.
            ContentInfo content = new ContentInfo(data);   
            CmsRecipientCollection recipients = new CmsRecipientCollection();
            for (int i = 0; i < certificates.Length; i++)
            {
                // Values ordered at or above RAES_OAEP_128 get OAEP-with-SHA1 key transport, and
                // lower values use CmsRecipient's default RSA padding. Through Encrypt, an OAEP
                // value reaches here only with the SHA1 hash.
                CmsRecipient recipient = algorithm >= EncryptionAlgorithmType.RAES_OAEP_128
                    ? new CmsRecipient(certificates[i], RSAEncryptionPadding.OaepSHA1)
                    : new CmsRecipient(certificates[i]);
                recipients.Add(recipient);
            }
 
            EnvelopedCms envelope = null;
            // RAES values share the AES OID of the same key size, so only the key size picks the
            // content cipher here.
            envelope = new EnvelopedCms(content, new AlgorithmIdentifier(new Oid(SmimeOids.GetEncryptionOid(algorithm))));
            // The three RAES_PKCS1_v15 values get an unprotected document-name attribute holding
            // the text RAES-OAEP, added before Encrypt.
            if(IsRaesPkcs1(algorithm))
                envelope.UnprotectedAttributes.Add(new Pkcs9DocumentName("RAES-OAEP"));

            envelope.Encrypt(recipients);           
            return envelope.Encode();
        }

        private static byte[] EncryptEnvelopedByHandles(IntPtr[] handles, byte[] data, EASendMail.EncryptionAlgorithmType algorithm,
            EASendMail.OaepHashAlgorithmType oaepHash)
        {

            // Handle-based form of EncryptEnveloped; every recipient uses CmsRecipient's default
            // padding, with no OAEP branch.
            ContentInfo content = new ContentInfo(data);
            CmsRecipientCollection recipients = new CmsRecipientCollection();
            for (int i = 0; i < handles.Length; i++)
            {
                CmsRecipient recipient = new CmsRecipient(new X509Certificate2(handles[i]));
                recipients.Add(recipient);
            }

            EnvelopedCms envelope = new EnvelopedCms(content, new AlgorithmIdentifier(new Oid(SmimeOids.GetEncryptionOid(algorithm))));
            if (IsRaesPkcs1(algorithm))
                envelope.UnprotectedAttributes.Add(new Pkcs9DocumentName("RAES-OAEP"));

            envelope.Encrypt(recipients);
            return envelope.Encode();
        }


        private static byte[] SignPssNative(SmimeNativeSigner signer, byte[] data, bool detached)
        {
            // Hands the handle-based signer straight to zkquxuqy.zmuultmz; this is the RSA-PSS
            // path, which does not use SignedCms.
            return zkquxuqy.zmuultmz(signer, data, detached);
        }

        private static byte[] SignPss(SmimeSigner signer, byte[] data, bool detached)
        {
            // Converts to the handle form first, so signer.Certificate must be set; see
            // SmimeSigner.ToNative.
            return zkquxuqy.zmuultmz(signer.ToNative(), data, detached);
        }

        private static byte[] EncryptOaep(X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, 
            EASendMail.OaepHashAlgorithmType oaepHash)
        {
            // Reached from Encrypt only for values at or above RAES_PKCS1_v15_128 with a non-SHA1
            // hash.
            return zkquxuqy.zmuultmw(certificates, data, algorithm, oaepHash);
        }



        public static byte[] Sign(SmimeSigner signer, byte[] data, bool detached)
        {
            // Both PSS encryption types go through zkquxuqy; every other type, including the
            // default RSA, uses SignedCms.
            if (signer.EncryptionType == SignatureHashEncryptionType.RSA_SSA_PSS ||
                signer.EncryptionType == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return SignPss(signer, data, detached);
            }

            return SignCms(signer, data, detached); 
        }

        private static byte[] SignCms(SmimeSigner signer, byte[] data, bool detached)
        {
           // When detached is true, SignedCms leaves the content out of the encoded message and
           // signs it as external data.
           SignedCms cms = new SignedCms(new ContentInfo(data), detached) ;
           
            CmsSigner cmsSigner = new CmsSigner();
            cmsSigner.Certificate = signer.Certificate;
            // Hash types SmimeOids has no case for fall back to the OID it returns for SHA1.
            cmsSigner.DigestAlgorithm = new Oid(SmimeOids.GetHashOid(signer.HashAlgorithm));

            for (int i = 0; i < signer.ChainCertificates.Length; i++)
            {
                cmsSigner.Certificates.Add(signer.ChainCertificates[i]);
            }

            if (signer.AddSigningTime)
            {
                // The parameterless Pkcs9SigningTime records the current local time as a signed
                // attribute, so the time is covered by the signature.
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
                cmsSigner.SignedAttributes.Add(signingTime);
            }
            try
            {
                // The first attempt embeds the whole chain. If building the chain or signing
                // throws for any reason, the catch retries with only the end certificate; an
                // exception in the retry reaches the caller.
                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                cms.ComputeSignature(cmsSigner);
            }
            catch
            {
                // Drops the chain certificates added above, so the retry does not depend on them.
                cmsSigner.Certificates.Clear();
                cmsSigner.Certificate = signer.Certificate;
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                cms.ComputeSignature(cmsSigner);
            }
     
            return cms.Encode();
        }

        public static byte[] SignNative(SmimeNativeSigner signer, byte[] data, bool detached)
        {
            if (signer.EncryptionType == SignatureHashEncryptionType.RSA_SSA_PSS ||
                signer.EncryptionType == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return SignPssNative(signer, data, detached);
            }

            return SignCmsNative(signer, data, detached); 
        }

        private static byte[] SignCmsNative(SmimeNativeSigner signer, byte[] data, bool detached)
        {
            // Same flow as SignCms, with certificates taken from native handles; a zero
            // CertificateHandle makes the X509Certificate2 constructor throw before any signing.
            SignedCms cms = new SignedCms(new ContentInfo(data), detached);

            CmsSigner cmsSigner = new CmsSigner();
            cmsSigner.Certificate = new X509Certificate2(signer.CertificateHandle);
            cmsSigner.DigestAlgorithm = new Oid(SmimeOids.GetHashOid(signer.HashAlgorithm));
            for (int i = 0; i < signer.ChainHandles.Length; i++)
            {
                cmsSigner.Certificates.Add(new X509Certificate2(signer.ChainHandles[i]));
            }

            if (signer.AddSigningTime)
            {
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
                cmsSigner.SignedAttributes.Add(signingTime);
            }
            try
            {
                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                cms.ComputeSignature(cmsSigner);
            }
            catch
            {
                cmsSigner.Certificates.Clear();
                // A fresh wrapper is created from the same handle for the end-certificate-only
                // retry.
                cmsSigner.Certificate = new X509Certificate2(signer.CertificateHandle);
                cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                cms.ComputeSignature(cmsSigner);
            }

            return cms.Encode();
        }

        private static bool IsRaesPkcs1(EASendMail.EncryptionAlgorithmType algorithm)
        {
            // True only for the three RAES_PKCS1_v15 values; the RAES_OAEP values return false.
            if (algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_128 || algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_192 || 
                algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_256)
            {
                return true;
            }
            return false;
        }

    }
}
