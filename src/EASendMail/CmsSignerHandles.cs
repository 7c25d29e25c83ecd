/*
 * Handle-based copy of the CmsSignerCertificates settings, with the same defaults, as consumed by
 * SignWithHandles.
 */
using System;

namespace EASendMail
{
    internal class CmsSignerHandles
    {
        public SignatureHashEncryptionType EncryptionType;
        public IntPtr CertificateHandle = IntPtr.Zero;
        public IntPtr[] ChainHandles = new IntPtr[] { };
        public bool IncludeSigningTime = true;
        public SignatureHashAlgorithmType HashAlgorithm = EASendMail.SignatureHashAlgorithmType.SHA256;
    }
}
