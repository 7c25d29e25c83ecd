/*
 * Holds signing settings as public fields: a certificate context handle, chain context handles
 * (empty by default), an include-chain flag (true by default) and a hash algorithm (SHA256 by
 * default).
 */
using System;
using System.Security.Cryptography;

namespace EASendMail
{
    internal class SignerOptions
    {
        public SignerOptions()
        {
        }

        public SignatureHashEncryptionType EncryptionType;

        public IntPtr CertificateContext = IntPtr.Zero;

        public IntPtr[] ChainContexts = new IntPtr[0];

        public bool IncludeChain = true;

        public SignatureHashAlgorithmType HashAlgorithm = SignatureHashAlgorithmType.SHA256;
    }
}
