/*
 * Translates the library's algorithm enums into OID strings from EASendMailSECConst, which
 * EASendMailSEC passes to the platform CMS classes. Each method starts from a fallback value, so
 * any enum value without a case still yields an OID.
 */
namespace EASendMail
{
    class EASendMailSECHelper
    {
        static public string GetEncryptionOid(EASendMail.EncryptionAlgorithmType algorithm)
        {
            // Values without a case keep this RC2 CBC OID.
            var oid = EASendMailSECConst.xpConstRc2_CBC;

            switch (algorithm)
            {
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                    oid = EASendMailSECConst.xpConstRc2_CBC;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                    oid = EASendMailSECConst.xpConstRC4;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    oid = EASendMailSECConst.xpConstDesCBC;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    oid = EASendMailSECConst.xpConstDes3Cbc;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                    oid = EASendMailSECConst.xpConstAES128_CBC;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                    oid = EASendMailSECConst.xpConstAES192_CBC;
                    break;
                case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                    oid = EASendMailSECConst.xpConstAES256_CBC;
                    break;
                // The RAES values choose only the content cipher here: RAES_PKCS1_v15_192 and
                // RAES_OAEP_192 both give xpConstAES192_CBC, the same as
                // ENCRYPTION_ALGORITHM_AES192. How the key is wrapped is decided by the caller's
                // routing.
                case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                    oid = EASendMailSECConst.xpConstAES128_CBC;
                    break;
                case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                    oid = EASendMailSECConst.xpConstAES192_CBC;
                    break;
                case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                    oid = EASendMailSECConst.xpConstAES256_CBC;
                    break;
                case EASendMail.EncryptionAlgorithmType.RAES_OAEP_128:
                    oid = EASendMailSECConst.xpConstAES128_CBC;
                    break;
                case EASendMail.EncryptionAlgorithmType.RAES_OAEP_192:
                    oid = EASendMailSECConst.xpConstAES192_CBC;
                    break;
                case EASendMail.EncryptionAlgorithmType.RAES_OAEP_256:
                    oid = EASendMailSECConst.xpConstAES256_CBC;
                    break;
            }

            return oid;
        }

        static public string GetDigestOid(EASendMail.SignatureHashAlgorithmType algorithm)
        {
            // SHA-1 is both the starting value and the default branch, so any unlisted hash value
            // signs with SHA-1.
            var oid = EASendMailSECConst.xpConstSHA1;

            switch (algorithm)
            {
                case EASendMail.SignatureHashAlgorithmType.SHA256:
                    oid = EASendMailSECConst.xpConstSHA256;
                    break;
                case EASendMail.SignatureHashAlgorithmType.SHA384:
                    oid = EASendMailSECConst.xpConstSHA384;
                    break;
                case EASendMail.SignatureHashAlgorithmType.SHA512:
                    oid = EASendMailSECConst.xpConstSHA512;
                    break;
                // MD5 is mapped like the others, and nothing here rejects it.
                case EASendMail.SignatureHashAlgorithmType.MD5:
                    oid = EASendMailSECConst.xpConstMD5;
                    break;
                default:
                    oid = EASendMailSECConst.xpConstSHA1;
                    break;
            }

            return oid;
        }
    }
}
