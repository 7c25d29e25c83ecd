/*
 * Maps the library's encryption and signature-hash enum values to the SmimeHelper strings that
 * SmimeCrypto passes to Oid when it builds enveloped and signed CMS messages. Each overload starts
 * from a fallback string and overwrites it in a switch, so a value that is not listed still yields
 * a usable name.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace EASendMail
{
    class SmimeAlgorithm
    {
        /// <summary>
        /// The RAES_PKCS1_v15 and RAES_OAEP values pick only the content cipher here. Each maps to
        /// the plain AES string of the same key size, so RAES_OAEP_192 gives the same text as
        /// ENCRYPTION_ALGORITHM_AES192. How the key is transported is decided in SmimeCrypto.
        /// </summary>
        public static string GetAlgorithmText(EncryptionAlgorithmType algorithm)
        {
            // The switch has no default case, so any value not listed below returns this RC2 text.
            String algo = SmimeHelper.EncryptionRC2;
            switch (algorithm)
            {
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                    algo = SmimeHelper.EncryptionRC2;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                    algo = SmimeHelper.EncryptionRC4;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    algo = SmimeHelper.EncryptionDES;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    algo = SmimeHelper.Encryption3DES;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                    algo = SmimeHelper.EncryptionAES128;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                    algo = SmimeHelper.EncryptionAES192;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                    algo = SmimeHelper.EncryptionAES256;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                    algo = SmimeHelper.EncryptionAES128;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                    algo = SmimeHelper.EncryptionAES192;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                    algo = SmimeHelper.EncryptionAES256;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_128:
                    algo = SmimeHelper.EncryptionAES128;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_192:
                    algo = SmimeHelper.EncryptionAES192;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_256:
                    algo = SmimeHelper.EncryptionAES256;
                    break;
            }

            return algo;
        }

        /// <summary>
        /// Supplies CmsSigner.DigestAlgorithm on the standard signing path. Values other than
        /// SHA256, SHA384, SHA512 and MD5 resolve to SHA1.
        /// </summary>
        public static string GetAlgorithmText(SignatureHashAlgorithmType algorithm)
        {
            // The default case sets SHA1 again, so this initial value is always overwritten before
            // the return.
            String algo = SmimeHelper.SHA1;
            switch (algorithm)
            {
                case SignatureHashAlgorithmType.SHA256:
                    algo = SmimeHelper.SHA256;
                    break;
                case SignatureHashAlgorithmType.SHA384:
                    algo = SmimeHelper.SHA384;
                    break;
                case SignatureHashAlgorithmType.SHA512:
                    algo = SmimeHelper.SHA512;
                    break;
                case SignatureHashAlgorithmType.MD5:
                    algo = SmimeHelper.MD5;
                    break;
                default:
                    algo = SmimeHelper.SHA1;
                    break;
            }

            return algo;
        }
    }
}
