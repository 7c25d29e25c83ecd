/*
 * Maps the library's encryption and signature-hash enums to the algorithm identifier strings held
 * in SmimeCons, which the CMS code turns into Oid objects. Values without a case fall back to a
 * default rather than throwing.
 */
using System.Xml.Serialization;
using System.Security.Cryptography;

using System.Security.Cryptography.Pkcs;


namespace EASendMail
{
    class SmimeValue
    {
        /// <summary>
        /// Starts from the RC2 identifier, so any value without a case below returns RC2.
        /// </summary>
        public static string GetEncryptionAlgorithmValue(EncryptionAlgorithmType alg)
        {
            string strAlgOID = SmimeCons.RC2;

            switch (alg)
            {
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:    // RC2
                    strAlgOID = SmimeCons.RC2;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:    // RC4
                    strAlgOID = SmimeCons.RC4;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:          // DES
                    strAlgOID = SmimeCons.DES;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:   // 3DES
                    strAlgOID = SmimeCons.DES3;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128: // AES 128
                    strAlgOID = SmimeCons.AES128;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192: // AES 192
                    strAlgOID = SmimeCons.AES192;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256: // AES 256
                    strAlgOID = SmimeCons.AES256;
                    break;
                // The content-cipher identifier depends only on key size here. Each RAES PKCS#1
                // v1.5 and OAEP value returns the AES identifier of the same size; for example,
                // RAES_OAEP_192 yields the same string as ENCRYPTION_ALGORITHM_AES192.
                case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                    strAlgOID = SmimeCons.AES128;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                    strAlgOID = SmimeCons.AES192;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                    strAlgOID = SmimeCons.AES256;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_128:
                    strAlgOID = SmimeCons.AES128;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_192:
                    strAlgOID = SmimeCons.AES192;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_256:
                    strAlgOID = SmimeCons.AES256;
                    break;
            }

            return strAlgOID;
        }

        /// <summary>
        /// Returns the hash identifier used as the CMS digest algorithm. Any value other than
        /// SHA256, SHA384, SHA512 and MD5 gives the SHA1 identifier, which is both the starting
        /// value and the default branch.
        /// </summary>
        public static string GetSignatureHashAlgorithmValue(SignatureHashAlgorithmType alg)
        {
            string strAlgOID = SmimeCons.SHA1;
            switch (alg)
            {
                case SignatureHashAlgorithmType.SHA256:
                    strAlgOID = SmimeCons.SHA256;                    
                    break;
                case SignatureHashAlgorithmType.SHA384:
                    strAlgOID = SmimeCons.SHA384;                    
                    break;
                case SignatureHashAlgorithmType.SHA512:
                    strAlgOID = SmimeCons.SHA512;
                    break;
                case SignatureHashAlgorithmType.MD5:
                    strAlgOID = SmimeCons.MD5;
                    break;
                // The default branch repeats the starting value, so removing it would not change
                // any result.
                default:
                    strAlgOID = SmimeCons.SHA1;
                    break;
            }
            return strAlgOID;
        }
    }
}
