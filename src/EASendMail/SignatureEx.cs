/*
 * Holds S/MIME signing settings as managed X509Certificate2 objects. ToSignature turns them into a
 * Signature that carries the same settings, with native certificate handles in place of the
 * objects.
 */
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
    class SignatureEx
    {
        public X509Certificate2 Certificate = null;
        public X509Certificate2[] Certificates = new X509Certificate2[0];
        public SignatureHashEncryptionType SignatureHashEncryptionAlgorithm;
        public bool AttachSigningTime = true;

        public SignatureHashAlgorithmType SignatureHashAlgorithm = SignatureHashAlgorithmType.SHA256;

        /// <summary>
        /// Copies every setting field by field and replaces each certificate with its Handle.
        /// Certificate must be non-null, because a null one throws here, and an empty Certificates
        /// array gives an empty handle array.
        /// </summary>
        public Signature ToSignature()
        {
            Signature signature = new Signature();
            signature.Certificate = Certificate.Handle;
            signature.Certificates = new IntPtr[Certificates.Length];

            for (int i = 0; i < signature.Certificates.Length; i++)
            {
                signature.Certificates[i] = Certificates[i].Handle;
            }

            signature.AttachSigningTime = AttachSigningTime;
            signature.SignatureHashEncryptionAlgorithm = SignatureHashEncryptionAlgorithm;
            signature.SignatureHashAlgorithm = SignatureHashAlgorithm;
            return signature;
        }   
    }

}
