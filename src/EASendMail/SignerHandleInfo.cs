/*
 * Carries the same signer settings as SignerCertificateInfo, but as raw certificate handles,
 * defaulting to no chain, a signing time and SHA256.
 */
using System;

namespace EASendMail
{
    class SignerHandleInfo
    {
        public EASendMail.SignatureHashEncryptionType HashEncryption;
        public IntPtr CertificateHandle = IntPtr.Zero;
        public IntPtr[] ChainHandles = new IntPtr[0];
        public bool IncludeSigningTime = true;
        public EASendMail.SignatureHashAlgorithmType HashAlgorithm = EASendMail.SignatureHashAlgorithmType.SHA256;
    }
}
