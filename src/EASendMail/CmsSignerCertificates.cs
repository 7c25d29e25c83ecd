/*
 * Holds the signer certificate, the extra certificates to embed, the digest choice, the signature
 * encryption type and the signing-time flag. ToHandles copies these into a CmsSignerHandles,
 * swapping each certificate for its native Handle. Certificate must be set before ToHandles is
 * called, and the objects must stay undisposed while the handles are used.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    internal class CmsSignerCertificates
    {
        public X509Certificate2 Certificate;
        public X509Certificate2[] Certificates = new X509Certificate2[] { };
        public bool IncludeSigningTime = true;
        public SignatureHashAlgorithmType HashAlgorithm = EASendMail.SignatureHashAlgorithmType.SHA256;
        public SignatureHashEncryptionType EncryptionType;

        public CmsSignerHandles ToHandles()
        {
            CmsSignerHandles handles = new CmsSignerHandles();
            handles.CertificateHandle = Certificate.Handle;

            handles.ChainHandles = new IntPtr[Certificates.Length];
            for (int i = 0; i < Certificates.Length; i++)
            {
                handles.ChainHandles[i] = Certificates[i].Handle;
            }

            handles.HashAlgorithm = HashAlgorithm;
            handles.IncludeSigningTime = IncludeSigningTime;
            handles.EncryptionType = EncryptionType;
            return handles;
        }

    }
}
