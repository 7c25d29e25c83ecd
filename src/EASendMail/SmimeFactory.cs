/*
 * Builds S/MIME encrypted and signed payloads from raw message bytes. The public EncryptMime and
 * SignMime entry points accept either managed X509Certificate2 objects or native handles, convert
 * the form where needed, and pass the work to SmimeNative. A second set of routines builds the
 * same CMS structures with the .NET EnvelopedCms and SignedCms classes. Those routines take their
 * algorithm identifiers from SmimeValue and read the signing settings held in Signature or
 * SignatureEx.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;

using System.Xml.Serialization;

namespace EASendMail
{
    #region SMIME Factory class

    class SmimeFactory
    {                
        /// <summary>
        /// Both branches of the algorithm test call the native encryptor, so every algorithm value,
        /// RAES or not, takes the same path.
        /// </summary>
        public static byte[] EncryptMime( X509Certificate2[] x509Certificates, byte[] messageBytes, EncryptionAlgorithmType encAlg, OaepHashAlgorithmType oaepHashAlg)
        {   
            if (encAlg >= EncryptionAlgorithmType.RAES_PKCS1_v15_128)
                return EncryptMimeNative(x509Certificates, messageBytes, encAlg, oaepHashAlg);
            else
                return EncryptMimeNative(x509Certificates, messageBytes, encAlg, oaepHashAlg);
        }

        /// <summary>
        /// Wraps each native handle in a new X509Certificate2, keeping the input order, then calls
        /// the managed overload; an empty handle array yields an empty recipient array.
        /// </summary>
        public static byte[] EncryptMime( IntPtr[] pX509Certificates, byte[] messageBytes, EncryptionAlgorithmType encAlg, OaepHashAlgorithmType oaepHashAlg)
        {
            X509Certificate2[] x509Certificates = new X509Certificate2[pX509Certificates.Length];
            for (int i = 0; i < x509Certificates.Length; i++)
            {
                x509Certificates[i] = new X509Certificate2(pX509Certificates[i]);
            }

            return EncryptMime(x509Certificates, messageBytes, encAlg, oaepHashAlg);
        }               

        /// <summary>
        /// Adds one CMS recipient per certificate, wraps the message in a ContentInfo and envelopes
        /// it under the content algorithm whose identifier SmimeValue maps from encAlg.
        /// </summary>
        static byte[] EncryptMimeNet(X509Certificate2[] x509Certificates, byte[] messageBytes, EncryptionAlgorithmType encAlg, OaepHashAlgorithmType hashAlg)
        {
            CmsRecipientCollection recipients = new CmsRecipientCollection();

            for (int i = 0; i < x509Certificates.Length; i++)
            {
                CmsRecipient recipient = new CmsRecipient(x509Certificates[i]);
                recipients.Add(recipient);
            }

            EnvelopedCms cms = new EnvelopedCms(new ContentInfo(messageBytes), new AlgorithmIdentifier(new System.Security.Cryptography.Oid(SmimeValue.GetEncryptionAlgorithmValue(encAlg))));
            // Only the three RAES PKCS#1 v1.5 values add this unprotected document-name attribute;
            // the OAEP RAES values and the plain algorithms encode without it.
            if (IsRAESMode(encAlg))
            {
                cms.UnprotectedAttributes.Add(new System.Security.Cryptography.Pkcs.Pkcs9DocumentName("a"));
            }

            // Encrypt has to run before Encode, since until then the envelope holds no encrypted
            // content to encode.
            cms.Encrypt(recipients);
            return cms.Encode();
         }

        /// <summary>
        /// Follows the same steps as EncryptMimeNet, except that each recipient certificate is
        /// first built from a native handle.
        /// </summary>
        static byte[] EncryptMimeNet1(IntPtr[] pX509Certificates, byte[] messageBytes, EncryptionAlgorithmType encAlg, OaepHashAlgorithmType hashAlg)
        {
            CmsRecipientCollection recipients = new CmsRecipientCollection();

            for (int i = 0; i < pX509Certificates.Length; i++)
            {
                CmsRecipient recipient = new CmsRecipient(new X509Certificate2(pX509Certificates[i]));
                recipients.Add(recipient);
            }

            EnvelopedCms cms = new EnvelopedCms(new ContentInfo(messageBytes), new AlgorithmIdentifier(new System.Security.Cryptography.Oid(SmimeValue.GetEncryptionAlgorithmValue(encAlg))));
            if (IsRAESMode(encAlg))
            {
                cms.UnprotectedAttributes.Add(new System.Security.Cryptography.Pkcs.Pkcs9DocumentName("a"));
            }

            cms.Encrypt(recipients);
            return cms.Encode();
        }

        static byte[] EncryptMimeNative(X509Certificate2[] x509Certificates, byte[] messageBytes, EncryptionAlgorithmType encAlg, OaepHashAlgorithmType oaepHashAlg)
        {
            return SmimeNative.EncryptMime(x509Certificates, messageBytes, encAlg, oaepHashAlg);
        }

        // sign mime message
        public static byte[] SignMime(Signature signature, byte[] messageBytes, bool detached)
        {
            return SignMimeNative(signature, messageBytes, detached);
        }

        /// <summary>
        /// Overload for managed certificates; the native path converts the settings to handle form
        /// through ToSignature before signing.
        /// </summary>
        public static byte[] SignMime(SignatureEx signature, byte[] messageBytes, bool detached)
        {
            return SignMimeNative(signature, messageBytes, detached);
        }

        static byte[] SignMimeNative(Signature signature, byte[] messageBytes, bool detached)
        {
            return SmimeNative.SignMime(signature, messageBytes, detached);
        }

        static byte[] SignMimeNative(SignatureEx signature, byte[] messageBytes, bool detached)
        {
            return SmimeNative.SignMime(signature.ToSignature(), messageBytes, detached);
        }

        /// <summary>
        /// Signs with the .NET CMS classes and leaves the content out of the output when detached
        /// is true. The digest algorithm comes from SmimeValue, and the chain certificates are
        /// added as extra certificates.
        /// </summary>
        static byte[] SignMimeDotNet(SignatureEx signature, byte[] messageBytes, bool detached)
        {
            SignedCms cms = new SignedCms(new ContentInfo(messageBytes), detached);
            CmsSigner signer = new CmsSigner();

            signer.Certificate = signature.Certificate;
            signer.DigestAlgorithm = new Oid(SmimeValue.GetSignatureHashAlgorithmValue(signature.SignatureHashAlgorithm));            

            for (int i=0; i < signature.Certificates.Length; i++)
            {
                signer.Certificates.Add(signature.Certificates[i]);
            }

            // When set, a signing-time attribute holding the current time joins the signed
            // attributes.
            if (signature.AttachSigningTime)
            {
                Pkcs9SigningTime cmsSigningTime = new Pkcs9SigningTime();
                signer.SignedAttributes.Add(cmsSigningTime);                
            }

            // First tries to embed the whole chain. If that fails for any reason, the extra
            // certificates are cleared and signing is retried with only the end certificate, and a
            // second failure propagates to the caller.
            try
            {
                signer.IncludeOption = X509IncludeOption.WholeChain;
                cms.ComputeSignature(signer);
            }
            catch
            {
                signer.Certificates.Clear();
                signer.Certificate = signature.Certificate;
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                cms.ComputeSignature(signer);
            }

            return cms.Encode();
        }                

        /// <summary>
        /// Follows the same steps as the SignatureEx form, but the signer and chain certificates
        /// are built from the native handles in Signature.
        /// </summary>
        static byte[] SignMimeDotNet(Signature signature, byte[] messageBytes, bool detached)
        {
            SignedCms cms = new SignedCms(new ContentInfo(messageBytes), detached);
            CmsSigner signer = new CmsSigner();

            signer.Certificate = new X509Certificate2(signature.Certificate);
            signer.DigestAlgorithm = new Oid(SmimeValue.GetSignatureHashAlgorithmValue(signature.SignatureHashAlgorithm));

            for (int i = 0; i < signature.Certificates.Length; i++)
            {
                signer.Certificates.Add(new X509Certificate2(signature.Certificates[i]));
            }

            if (signature.AttachSigningTime)
            {
                Pkcs9SigningTime cmsSigningTime = new Pkcs9SigningTime();
                signer.SignedAttributes.Add(cmsSigningTime);
            }

            try
            {
                signer.IncludeOption = X509IncludeOption.WholeChain;
                cms.ComputeSignature(signer);
            }
            catch
            {
                signer.Certificates.Clear();
                signer.Certificate = new X509Certificate2(signature.Certificate);
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                cms.ComputeSignature(signer);
            }

            return cms.Encode();
        }

        /// <summary>
        /// True only for the RAES PKCS#1 v1.5 values at 128, 192 and 256 bits.
        /// </summary>
        static bool IsRAESMode(EncryptionAlgorithmType encAlg)
        {
            return encAlg == EncryptionAlgorithmType.RAES_PKCS1_v15_128 ||
                encAlg == EncryptionAlgorithmType.RAES_PKCS1_v15_192 ||
                encAlg == EncryptionAlgorithmType.RAES_PKCS1_v15_256;
        }
    }

    #endregion    
}
