using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    /// <summary>
    /// RSA PKCS#1 v1.5 signature with the private key of a certificate given by its handle:
    /// Update collects the data, SignHash returns the signature in Base64, Free releases the key.
    /// </summary>
    internal sealed class CNGSign
    {
        private readonly X509Certificate2 certificate;
        private readonly MemoryStream data = new MemoryStream();

        public CNGSign(IntPtr certificateHandle)
        {
            this.certificate = new X509Certificate2(certificateHandle);
        }

        public SignatureHashAlgorithmType HashAlgorithmType { get; set; } = SignatureHashAlgorithmType.SHA256;

        public void Update(byte[] buffer, int offset, int count)
        {
            this.data.Write(buffer, offset, count);
        }

        public string SignHash()
        {
            HashAlgorithmName name = this.HashAlgorithmType switch
            {
                SignatureHashAlgorithmType.SHA1 => HashAlgorithmName.SHA1,
                SignatureHashAlgorithmType.SHA384 => HashAlgorithmName.SHA384,
                SignatureHashAlgorithmType.SHA512 => HashAlgorithmName.SHA512,
                SignatureHashAlgorithmType.MD5 => HashAlgorithmName.MD5,
                _ => HashAlgorithmName.SHA256,
            };
            using RSA rsa = this.certificate.GetRSAPrivateKey();
            return Convert.ToBase64String(rsa.SignData(this.data.ToArray(), name, RSASignaturePadding.Pkcs1));
        }

        public void Free()
        {
            this.data.Dispose();
            this.certificate.Dispose();
        }
    }
}
