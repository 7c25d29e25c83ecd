/*
 * Maps this library's encryption and hash enums to OID strings held in zhgfltnd. The signing code
 * uses these strings for its digest algorithm, and the encryption code uses them for its content
 * cipher.
 */
using System.Security.Cryptography;


namespace EASendMail
{
    class zhgfltnc
    {
        /// <summary>
        /// Each RAES variant maps to the same constant as the plain AES setting of its key size.
        /// For example, RAES_PKCS1_v15_192 and RAES_OAEP_192 both give zhyafhes, as
        /// ENCRYPTION_ALGORITHM_AES192 does. Any value not listed keeps the initial zhyafhen, the
        /// same result as ENCRYPTION_ALGORITHM_RC2.
        /// </summary>
        public static string zphngrsd(EncryptionAlgorithmType algorithm)
        {
            string oid = zhgfltnd.zhyafhen;

            switch (algorithm)
            {
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:

                    oid = zhgfltnd.zhyafhen;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:

                    oid = zhgfltnd.zhyafheo;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    oid = zhgfltnd.zhyafhep;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    oid = zhgfltnd.zhyafheq;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                    oid = zhgfltnd.zhyafher;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                    oid = zhgfltnd.zhyafhes;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                    oid = zhgfltnd.zhyafhet;
                    break;

                case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                    oid = zhgfltnd.zhyafher;
                    break;

                case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                    oid = zhgfltnd.zhyafhes;
                    break;

                case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                    oid = zhgfltnd.zhyafhet;
                    break;

                case EncryptionAlgorithmType.RAES_OAEP_128:
                    oid = zhgfltnd.zhyafher;
                    break;

                case EncryptionAlgorithmType.RAES_OAEP_192:
                    oid = zhgfltnd.zhyafhes;
                    break;

                case EncryptionAlgorithmType.RAES_OAEP_256:
                    oid = zhgfltnd.zhyafhet;
                    break;
            }

            return oid;
        }

        /// <summary>
        /// SHA256, SHA384, SHA512 and MD5 each have their own constant. Every other value,
        /// including ones added to the enum later, takes the default branch and gets zhyafhev.
        /// </summary>
        public static string zphngrse(SignatureHashAlgorithmType hashAlgorithm)
        {
            string oid = zhgfltnd.zhyafhev;

            switch (hashAlgorithm)
            {
                case SignatureHashAlgorithmType.SHA256:
                    oid = zhgfltnd.zhyafhew;
                    break;
                case SignatureHashAlgorithmType.SHA384:
                    oid = zhgfltnd.zhyafhex;
                    break;
                case SignatureHashAlgorithmType.SHA512:
                    oid = zhgfltnd.zhyafhey;
                    break;
                case SignatureHashAlgorithmType.MD5:
                    oid = zhgfltnd.zhyafheu;
                    break;
                default:
                    oid = zhgfltnd.zhyafhev;
                    break;
            }

            return oid;
        }
    }
}
