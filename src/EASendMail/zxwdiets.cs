/*
 * Signer described by native certificate handles, mirroring zxwdiett; signing time defaults on and
 * the digest to SHA256.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    class zxwdiets
    {
        public IntPtr zolahyfw = IntPtr.Zero;
        public IntPtr[] zolahyfx = new IntPtr[0];
        public bool zolahyfy = true;
        public SignatureHashAlgorithmType zolahyfz = SignatureHashAlgorithmType.SHA256;
        public SignatureHashEncryptionType zolahyga;
    }
}
