/*
 * Holds object-based signing parameters with the same defaults as SmimeSignHandleParam.
 * ToHandleParam copies them into that class by taking each certificate's Handle, so the PSS
 * helper, which takes handle parameters, can use them. The field singing is copied to signing.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace EASendMail
{
    class SmimeSignParam
    {
        public X509Certificate2 certificate = null;
        public SignatureHashEncryptionType encryption;
        public X509Certificate2[] certificates = new X509Certificate2[0];
        public bool singing = true;
        public SignatureHashAlgorithmType digestAlgorithm = SignatureHashAlgorithmType.SHA256;

        public SmimeSignHandleParam ToHandleParam()
        {
            int i;
            SmimeSignHandleParam signParam = new SmimeSignHandleParam();
            // certificate starts as null, so it must be set before this call, or reading Handle
            // throws a NullReferenceException.
            signParam.certificateHandle = certificate.Handle;

            signParam.certificatesHandle = new IntPtr[certificates.Length];
            for (i = 0; i < certificates.Length; ++i)
            {
                signParam.certificatesHandle[i] = certificates[i].Handle;
            }

            signParam.digestEncryptionMethod = encryption;
            signParam.signing = singing;
            signParam.digestAlgorithm = digestAlgorithm;
            return signParam;
        }
    }
}
