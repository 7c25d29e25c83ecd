/*
 * Holds signing parameters in which the signer and its extra certificates are native handles; the
 * signing time and SHA-256 are on by default.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    class zhgfltna
    {
        public SignatureHashEncryptionType zddgyues;
        public IntPtr zddgyueo = IntPtr.Zero;
        public IntPtr[] zddgyuep = new IntPtr[0];
        public bool zddgyueq = true;
        public SignatureHashAlgorithmType zddgyuer = SignatureHashAlgorithmType.SHA256;
    }
}
