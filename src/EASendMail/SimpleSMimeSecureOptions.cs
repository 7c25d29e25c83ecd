/*
 * Object-based signing options passed to SMimeSecurity.Sign. ToSMimeSecurityOptions turns them
 * into the handle-based SMimeSecureOptions that the RSA-PSS path needs.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    class SimpleSMimeSecureOptions
    {
        /// <summary>
        /// signing certificate
        /// </summary>
        public X509Certificate2 Certificate;

        /// <summary>
        /// certificate chain
        /// </summary>
        public X509Certificate2[] Chain = new X509Certificate2[0];

        /// <summary>
        /// Whether to add the signing time
        /// </summary>
        public bool IncludeSigningTime = true;

        /// <summary>
        /// Hash algorithm
        /// </summary>
        public SignatureHashAlgorithmType HashAlgorithm = SignatureHashAlgorithmType.SHA256;

        /// <summary>
        /// Chooses between PSS signing via RsaSecurity and SignedCms signing. When it is never
        /// assigned, it keeps the enum's default value.
        /// </summary>
        public SignatureHashEncryptionType HashEncryptionType;

        public SMimeSecureOptions ToSMimeSecurityOptions()
        {
            SMimeSecureOptions ret = new SMimeSecureOptions();

            // Only native handles are copied, so these certificates must stay undisposed while the
            // returned options are in use. A null Certificate throws here.
            ret.Certificate = Certificate.Handle;

            // The new array has the same length and order, so ret.Chain[i] is the handle of
            // Chain[i].
            ret.Chain = new IntPtr[Chain.Length];
            for (int i = 0; i < Chain.Length; i++)
            {
                ret.Chain[i] = Chain[i].Handle;
            }

            ret.IncludeSigningTime = IncludeSigningTime;
            ret.HashAlgorithm = HashAlgorithm;
            ret.HashEncryptionType = HashEncryptionType;

            return ret;
        }
    }
}
