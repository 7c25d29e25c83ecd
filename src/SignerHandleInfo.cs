/*
 * Carries the same signing settings as SignerCertificateInfo but with raw certificate handles;
 * SmimeEncoder rebuilds X509Certificate2 objects from these handles before signing.
 */
using System;

using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using EASendMail;

internal class SignerHandleInfo
{
    public IntPtr CertificateHandle = IntPtr.Zero;
    public IntPtr[] ChainHandles = new IntPtr[0];
    public bool IncludeSigningTime = true;
    public SignatureHashAlgorithmType HashAlgorithm = SignatureHashAlgorithmType.SHA256;
    public SignatureHashEncryptionType HashEncryption;
}
