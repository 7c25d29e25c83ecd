/*
 * Holds two plain descriptions of a signer, one with X509Certificate2 objects and one with raw
 * certificate handles, both defaulting to SHA256, signing time on and an empty chain.
 * CertificateSignerInfo.ToHandleSignerInfo converts the first form into the second so that
 * CmsProcessor can pass certificate-based PSS signers to the native signer.
 */
using System;
using EASendMail;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace EASendMail
{
    internal class HandleSignerInfo
    {
        public SignatureHashEncryptionType SignatureType;
        public IntPtr CertificateHandle = IntPtr.Zero;
        public IntPtr[] ChainHandles = new IntPtr[0];
        public bool IncludeSigningTime = true;
        public SignatureHashAlgorithmType HashAlgorithm = SignatureHashAlgorithmType.SHA256;
    }

    internal class CertificateSignerInfo
    {
        public X509Certificate2[] ChainCertificates = new X509Certificate2[0];
        public X509Certificate2 Certificate;
        public bool IncludeSigningTime = true;
        public SignatureHashAlgorithmType HashAlgorithm = SignatureHashAlgorithmType.SHA256;
        public SignatureHashEncryptionType SignatureType;
        public HandleSignerInfo ToHandleSignerInfo()
        {
            HandleSignerInfo handleSigner = new HandleSignerInfo();

            handleSigner.SignatureType = this.SignatureType;
            // The chain handle array is sized to the chain certificate array and filled index for
            // index, so an empty chain gives an empty handle array.
            handleSigner.ChainHandles = new IntPtr[this.ChainCertificates.Length];
            for (int i = 0; i < this.ChainCertificates.Length; i++)
            {
                handleSigner.ChainHandles[i] = this.ChainCertificates[i].Handle;
            }

            // Certificate must be set before this call, since reading Handle on a null Certificate
            // throws NullReferenceException.
            handleSigner.CertificateHandle = this.Certificate.Handle;

            handleSigner.HashAlgorithm = this.HashAlgorithm;

            handleSigner.IncludeSigningTime = this.IncludeSigningTime;

            return handleSigner;
        }
    }
}
