/*
 * Holds signer settings as certificate objects and can convert them to the handle-based
 * SignerHandleInfo that the PSS signing path uses.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    class SignerCertificateInfo
    {
        public X509Certificate2 Certificate;
        public EASendMail.SignatureHashEncryptionType HashEncryption;

        public SignerHandleInfo ToHandleInfo()
        {
            SignerHandleInfo info = new SignerHandleInfo();
            info.IncludeSigningTime = IncludeSigningTime;
            info.HashAlgorithm = HashAlgorithm;
            info.HashEncryption = HashEncryption;
            // Copies handles, not certificates, so the handles refer to the same certificate
            // objects, and a null Certificate throws here.
            info.CertificateHandle = Certificate.Handle;
            info.ChainHandles = new IntPtr[ChainCertificates.Length];
            for (int i = 0; i < ChainCertificates.Length; i++)
            {
                info.ChainHandles[i] = ChainCertificates[i].Handle;
            }
            return info;
        }

        /// <summary>
        /// Defaults to an empty array, so ToHandleInfo and the signing loop run zero times when no
        /// chain is given.
        /// </summary>
        public X509Certificate2[] ChainCertificates = new X509Certificate2[0];
        public bool IncludeSigningTime = true;
        public EASendMail.SignatureHashAlgorithmType HashAlgorithm = EASendMail.SignatureHashAlgorithmType.SHA256;
    }
}
