/*
 * Maps the library's encryption and signature-hash choices to the OID strings that CmsHelper
 * passes to new Oid(...) for EnvelopedCms content encryption and CmsSigner digests. Both lookups
 * are plain switches over constants held in zqrduveu. An enum value that has no case here quietly
 * gets the starting value of the method instead of an error.
 */
namespace EASendMail
{
    internal class CmsAlgorithmOids
    {
        /// <summary>
        /// Returns the content-encryption OID. This switch has no default, so any unlisted value
        /// keeps the initializer, which is the same constant as RC2.
        /// </summary>
        public static string GetEncryptionOid(EASendMail.EncryptionAlgorithmType encryptionAlgorithmType)
        {
            string val = zqrduveu.zmgktqfo;

            switch (encryptionAlgorithmType)
            {
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                    val = zqrduveu.zmgktqfo;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                    val = zqrduveu.zmgktqfp;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    val = zqrduveu.zmgktqfq;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    val = zqrduveu.zmgktqfr;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                    val = zqrduveu.zmgktqfs;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                    val = zqrduveu.zmgktqft;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                    val = zqrduveu.zmgktqfu;
                    break;
                // The RSA key-transport variants reuse the AES OID of matching key size. For
                // example, RAES_OAEP_192 yields zmgktqft just like ENCRYPTION_ALGORITHM_AES192.
                // Padding and OAEP hash are chosen in CmsHelper, not here.
                case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                    val = zqrduveu.zmgktqfs;
                    break;
                case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                    val = zqrduveu.zmgktqft;
                    break;
                case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                    val = zqrduveu.zmgktqfu;
                    break;
                case EASendMail.EncryptionAlgorithmType.RAES_OAEP_128:
                    val = zqrduveu.zmgktqfs;
                    break;
                case EASendMail.EncryptionAlgorithmType.RAES_OAEP_192:
                    val = zqrduveu.zmgktqft;
                    break;
                case EASendMail.EncryptionAlgorithmType.RAES_OAEP_256:
                    val = zqrduveu.zmgktqfu;
                    break;
            }

            return val;
        }

        /// <summary>
        /// Returns the digest OID for CmsSigner. Only SHA256, SHA384, SHA512 and MD5 have their own
        /// cases; every other value yields zmgktqfw, through both the initializer and the default
        /// branch.
        /// </summary>
        public static string GetHashOid(EASendMail.SignatureHashAlgorithmType signatureHashAlgorithm)
        {
            string val = zqrduveu.zmgktqfw;

            switch (signatureHashAlgorithm)
            {
                case EASendMail.SignatureHashAlgorithmType.SHA256:
                    val = zqrduveu.zmgktqfx;
                    break;
                case EASendMail.SignatureHashAlgorithmType.SHA384:
                    val = zqrduveu.zmgktqfy;
                    break;
                case EASendMail.SignatureHashAlgorithmType.SHA512:
                    val = zqrduveu.zmgktqfz;
                    break;
                case EASendMail.SignatureHashAlgorithmType.MD5:
                    val = zqrduveu.zmgktqfv;
                    break;
                default:
                    val = zqrduveu.zmgktqfw;
                    break;
            }

            return val;
        }

    }
}
