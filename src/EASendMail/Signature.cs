using System;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


using System.Net.Security;

using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;

using System.Xml.Serialization;

namespace EASendMail
{
    /// <summary>
    /// Signing parameters given as raw certificate handles, as passed to the native signer.
    /// IntPtr.Zero means no signing certificate has been set.
    /// </summary>
    class Signature
    {
        /// <summary>
        /// signature hash/encryption algorithm
        /// </summary>
        public SignatureHashEncryptionType SignatureHashEncryptionAlgorithm;

        /// <summary>
        /// signing certificate
        /// </summary>
        public IntPtr Certificate = IntPtr.Zero;

        /// <summary>
        /// whole chain certificates used for signing, excluded the first certificate
        /// </summary>
        public IntPtr[] Certificates = new IntPtr[0];

        /// <summary>
        /// Gets or sets a Boolean value specifying whether the signing time of the digital signature should be included
        /// </summary>
        public bool AttachSigningTime = true;

        /// <summary>
        /// Gets or sets the digital signature hash algorithm
        /// </summary>
        public SignatureHashAlgorithmType SignatureHashAlgorithm = SignatureHashAlgorithmType.SHA256;
    }
}
