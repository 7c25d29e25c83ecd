/*
 * Holds managed signing settings: the signer certificate, extra chain certificates, hash,
 * signing-time flag and encryption type. It can convert them into an equivalent SmimeNativeSigner
 * built from certificate handles.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    internal class SmimeSigner
    {
        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate = null;
        public EASendMail.SignatureHashEncryptionType EncryptionType = SignatureHashEncryptionType.RSA;
        /// <summary>
        /// Copies every setting and replaces each certificate with its Handle, keeping chain order.
        /// Certificate must be non-null, or reading its Handle throws NullReferenceException.
        /// </summary>
        public SmimeNativeSigner ToNative()
        {
            SmimeNativeSigner native = new SmimeNativeSigner();
            native.EncryptionType = EncryptionType;
            native.CertificateHandle = Certificate.Handle;
            native.ChainHandles = new IntPtr[ChainCertificates.Length];
            for (int i = 0; i < ChainCertificates.Length; i++)
            {
                native.ChainHandles[i] = ChainCertificates[i].Handle;
            }

            native.AddSigningTime = AddSigningTime;
            native.HashAlgorithm = HashAlgorithm;

            return native;
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2[] ChainCertificates = { };
        public bool AddSigningTime = true;
        public EASendMail.SignatureHashAlgorithmType HashAlgorithm = SignatureHashAlgorithmType.SHA256;
    }
}
