/*
 * Carries signing inputs as raw certificate handles: the signer handle, extra chain handles, a
 * signing-time flag and the digest. The defaults are a zero handle, no extra certificates, signing
 * time on and SHA256.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace EASendMail
{
    class SmimeSignHandleParam
    {
        public SignatureHashEncryptionType digestEncryptionMethod;
        public IntPtr certificateHandle = IntPtr.Zero;
        public IntPtr[] certificatesHandle = new IntPtr[0];
        public bool signing = true;
        public SignatureHashAlgorithmType digestAlgorithm = SignatureHashAlgorithmType.SHA256;
    }
}
