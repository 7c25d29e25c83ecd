/*
 * Builds DER-encoded CMS messages: it encrypts content for recipient certificates and signs
 * content with a signer description, returning the bytes from Encode. The public entry points
 * choose between the System.Security.Cryptography.Pkcs classes (EnvelopedCms, SignedCms) and the
 * zgbybyke entry points, based on the encryption algorithm and OAEP hash or on the signature type.
 * The handle-based variants wrap raw certificate handles in X509Certificate2 objects, or pass them
 * straight through to the native signer. Algorithm and digest OIDs come from CmsOid. Every method
 * is static and no state is shared between calls.
 */
using System;

using EASendMail; 
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;



namespace EASendMail
{
    internal class CmsProcessor
    {
        // encrypt message for the recipient certificates
        public static byte[] EncryptMessage(X509Certificate2[] recipientCertificates, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            // OAEP with an explicit hash goes to the native encryptor; the test treats every enum
            // value numerically at or above RAES_OAEP_128 as OAEP. RAES_OAEP_256 with a
            // non-default hash takes this branch, while RAES_OAEP_256 with the default hash falls
            // through.
            if (algorithm >= EncryptionAlgorithmType.RAES_OAEP_128 && oaepHash != default(OaepHashAlgorithmType))
            {
                return EncryptByNative( recipientCertificates,  content,  algorithm,  oaepHash);
               
            }

            // Everything else, including the PKCS#1 v1.5 variants and OAEP without a hash, is
            // built with EnvelopedCms; OAEP types get OAEP-SHA1 key transport on this path.
            return EncryptWithEnvelopedCms( recipientCertificates,  content,  algorithm,  oaepHash);
        }

        // encrypt message for the recipient certificate handles
        public static byte[] EncryptMessageByHandles(nint[] certificateHandles, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            // Certificates are built index for index from the handles; an empty handle array
            // yields an empty certificate array that is still passed to EncryptMessage.
            X509Certificate2[] certificates = new X509Certificate2[certificateHandles.Length];
            for (int i = 0; i < certificates.Length; i++)
            {
                certificates[i] = new X509Certificate2(certificateHandles[i]);
            }

            return EncryptMessage(certificates, content, algorithm, oaepHash);
        }

        // encrypt message with EnvelopedCms
        private static byte[] EncryptWithEnvelopedCms(X509Certificate2[] recipientCertificates, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            // Pass the content (raw RFC822 email data) to be protected.
            ContentInfo contentInfo = new ContentInfo(content);

            CmsRecipientCollection recipients = new CmsRecipientCollection();
            for (int i = 0; i < recipientCertificates.Length; i++)
            {
                // The ternary uses the same OAEP threshold as EncryptMessage so the padding choice
                // agrees with the routing; the other types use the constructor without a padding
                // argument.
                recipients.Add(algorithm >= EncryptionAlgorithmType.RAES_OAEP_128
                    ? new CmsRecipient(recipientCertificates[i], RSAEncryptionPadding.OaepSHA1)
                    : new CmsRecipient(recipientCertificates[i]));
            }

            // For the RAES types this is the AES OID of matching key size, which CmsOid resolves.
            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(
                new Oid(CmsOid.GetEncryptionOid(algorithm))));

            // This unprotected document-name attribute is added only for the three PKCS#1 v1.5
            // types, as IsRsaesPkcs1Algorithm decides.
            if (IsRsaesPkcs1Algorithm(algorithm))
            {
                envelopedCms.UnprotectedAttributes.Add(new Pkcs9DocumentName("a"));
            }

            // Encrypt has to run before Encode, because Encode on an EnvelopedCms that has not
            // been encrypted throws.
            envelopedCms.Encrypt(recipients);

            byte[] encoded = envelopedCms.Encode();


            return encoded;
        }

        // encrypt message with EnvelopedCms by certificate handles
        private static byte[] EncryptWithEnvelopedCmsByHandles(nint[] certificateHandles, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            // Pass the content (raw RFC822 email data) to be protected.
            ContentInfo contentInfo = new ContentInfo(content);

            CmsRecipientCollection recipients = new CmsRecipientCollection();
            for (int i = 0; i < certificateHandles.Length; i++)
            {
                // Every recipient here is created without a padding argument, whatever the
                // algorithm, unlike the certificate-array path.
                recipients.Add(new CmsRecipient(new X509Certificate2(certificateHandles[i])));
            }

            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(
                new Oid(CmsOid.GetEncryptionOid(algorithm))));

            if (IsRsaesPkcs1Algorithm(algorithm))
            {
                envelopedCms.UnprotectedAttributes.Add(new Pkcs9DocumentName("a"));
            }

            envelopedCms.Encrypt(recipients);

            byte[] encoded = envelopedCms.Encode();


            return encoded;          
        }

        // sign message by native signer
        private static byte[] SignByNative(HandleSignerInfo signerInfo, byte[] content , bool detached)
        {
            return zgbybyke.zvhyhipf( signerInfo,  content ,  detached);           
        }

        // sign message by RSASSA-PSS signature algorithm
        private static byte[] SignPss(CertificateSignerInfo signerInfo, byte[] content, bool detached)
        {
            // Converting to handle form lets certificate-based PSS signing share the zvhyhipf
            // entry point with SignByNative.
            return zgbybyke.zvhyhipf(signerInfo.ToHandleSignerInfo(), content, detached);
        }

        // encrypt message by native encryption
        private static byte[] EncryptByNative(X509Certificate2[] recipientCertificates, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            return zgbybyke.zvhyhipc( recipientCertificates,  content,  algorithm,  oaepHash);           
        }

        // sign message by hash encryption type
        public static byte[] SignMessage(CertificateSignerInfo signerInfo, byte[] content, bool detached)
        {
            // Both PSS signature types go to the native signer; every other signature type is
            // signed through SignedCms.
            if(signerInfo.SignatureType == SignatureHashEncryptionType.RSA_SSA_PSS
                || signerInfo.SignatureType == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return SignPss(signerInfo, content, detached);
            }

            return SignWithSignedCms(signerInfo, content, detached);

        }

        // sign message by basic signature algorithm
        private static byte[] SignWithSignedCms(CertificateSignerInfo signerInfo, byte[] content, bool detached)
        {
            // Pass the content (raw RFC822 email data) to be protected.
            ContentInfo contentInfo = new ContentInfo(content);
           
            // With detached set to true, the encoded signature leaves out the content, which the
            // receiver must supply separately.
            SignedCms signedCms = new SignedCms(contentInfo, detached);

            CmsSigner signer = new CmsSigner();

            // Chain certificates are added for inclusion in the message; the default empty array
            // adds none.
            for (int i = 0; i < signerInfo.ChainCertificates.Length; i++)
            {
                signer.Certificates.Add(signerInfo.ChainCertificates[i]);
            }

            // The digest OID comes from CmsOid; CertificateSignerInfo defaults HashAlgorithm to
            // SHA256.
            signer.DigestAlgorithm = new Oid(CmsOid.GetDigestOid(signerInfo.HashAlgorithm));

            signer.Certificate = signerInfo.Certificate;

            if (signerInfo.IncludeSigningTime)
            {
                // The parameterless Pkcs9SigningTime holds the current local time at construction,
                // so it is a signed attribute covered by the signature.
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
                signer.SignedAttributes.Add(signingTime);
            }

            try
            {
                // Sign the PKCS #7 message and output it in binary format.
                signer.IncludeOption = X509IncludeOption.WholeChain;
                // If signing with the whole chain throws, the catch clears the added chain
                // certificates, switches to EndCertOnly and signs once more; a second exception
                // reaches the caller.
                signedCms.ComputeSignature(signer);
            }
            catch
            {
                signer.Certificates.Clear();
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                signer.Certificate = signerInfo.Certificate;
                signedCms.ComputeSignature(signer);
            }

            // Encode is valid only after ComputeSignature has succeeded on one of the two
            // attempts.
            byte[] encoded = signedCms.Encode();

            return encoded;
        }

        // sign message by hash encryption type
        public static byte[] SignMessageByHandles(HandleSignerInfo signerInfo, byte[] content, bool detached)
        {
            if (signerInfo.SignatureType == SignatureHashEncryptionType.RSA_SSA_PSS
                || signerInfo.SignatureType == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
            {
                return SignByNative(signerInfo, content, detached);
            }

            return SignWithSignedCmsByHandles(signerInfo, content, detached);
        }

        // sign message by basic signature algorithm with certificate handles
        private static byte[] SignWithSignedCmsByHandles(HandleSignerInfo signerInfo, byte[] content, bool detached)
        {
            // Pass the content (raw RFC822 email data) to be protected.
            ContentInfo contentInfo = new ContentInfo(content);

            SignedCms signedCms = new SignedCms(contentInfo, detached);

            CmsSigner signer = new CmsSigner();

            for(int i = 0; i < signerInfo.ChainHandles.Length; i++ )
            {
                signer.Certificates.Add(new X509Certificate2(signerInfo.ChainHandles[i]));
            }

            signer.DigestAlgorithm = new Oid(CmsOid.GetDigestOid(signerInfo.HashAlgorithm));

            // The retry in the catch builds a fresh X509Certificate2 from the same
            // CertificateHandle instead of reusing this one.
            signer.Certificate = new X509Certificate2(signerInfo.CertificateHandle);

            if (signerInfo.IncludeSigningTime)
            {
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
                signer.SignedAttributes.Add(signingTime);
            }

            try
            {
                // Sign the PKCS #7 message and output it in binary format.
                signer.IncludeOption = X509IncludeOption.WholeChain;
                signedCms.ComputeSignature(signer);
                
            }
            catch
            {
                signer.Certificates.Clear();
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                signer.Certificate = new X509Certificate2(signerInfo.CertificateHandle);
                signedCms.ComputeSignature(signer);
            }

            byte[] encoded = signedCms.Encode();

            return encoded;
        }

        // RSAES PKCS#1 v1.5 encryption algorithm ?
        private static bool IsRsaesPkcs1Algorithm(EncryptionAlgorithmType algorithm)
        {
            // Only the three PKCS#1 v1.5 RAES types return true; the OAEP and plain symmetric
            // types return false.
            if (algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_128
                || algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_192
                || algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_256)
            {
                return true;
            }

            return false;
        }
    }
}
