/*
 * Handle-based signing settings passed to SignNative and zkquxuqy, defaulting to RSA, SHA256, a
 * signing time and an empty chain.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    internal class SmimeNativeSigner
    {
        public EASendMail.SignatureHashEncryptionType EncryptionType = SignatureHashEncryptionType.RSA;
        public IntPtr CertificateHandle = IntPtr.Zero;
        public IntPtr[] ChainHandles = { };
        public bool AddSigningTime = true;
        public EASendMail.SignatureHashAlgorithmType HashAlgorithm = SignatureHashAlgorithmType.SHA256;
    }
}
