/*
 * Holds a signer's certificate, its chain and its signing options, and converts them into
 * SignerHandleInfo for the handle-based signing path.
 */
using System;

using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using EASendMail;

internal class SignerCertificateInfo
{
    /// <summary>
    /// Copies each certificate's native Handle rather than the certificate objects, so the source
    /// certificates must stay undisposed while the returned info is in use; a null Certificate
    /// throws here.
    /// </summary>
    public SignerHandleInfo ToHandleInfo()
    {
        SignerHandleInfo info = new SignerHandleInfo();
        info.CertificateHandle = this.Certificate.Handle;
        info.ChainHandles = new IntPtr[this.ChainCertificates.Length];
        for (int i = 0; i < this.ChainCertificates.Length; i++)
        {
            info.ChainHandles[i] = this.ChainCertificates[i].Handle;
        }

        info.IncludeSigningTime = this.IncludeSigningTime;
        info.HashAlgorithm = this.HashAlgorithm;
        info.HashEncryption = this.HashEncryption;

        return info;
    }

    public X509Certificate2 Certificate;
    public X509Certificate2[] ChainCertificates = new X509Certificate2[0];
    public bool IncludeSigningTime = true;
    public SignatureHashAlgorithmType HashAlgorithm = SignatureHashAlgorithmType.SHA256;
    public SignatureHashEncryptionType HashEncryption;
}
