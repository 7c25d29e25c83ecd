/*
 * Handle-based signing options: the signer certificate and chain are native certificate handles
 * that SMimeSecurity wraps back into X509Certificate2 objects.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    internal class SMimeSecureOptions
    {
        public SignatureHashEncryptionType HashEncryptionType;

        public IntPtr Certificate = IntPtr.Zero;
        public IntPtr[] Chain = new IntPtr[0];
        public bool IncludeSigningTime = true;
        public SignatureHashAlgorithmType HashAlgorithm = SignatureHashAlgorithmType.SHA256;
    }
}
