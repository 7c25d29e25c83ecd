/*
 * Maps the library's algorithm enums to identifier strings in zxwdietv, which callers pass to new
 * Oid for CMS content encryption and signing digests. Neither mapping throws: an unlisted value
 * falls back to a fixed entry.
 */
namespace EASendMail
{
    class zxwdietu
    {
        public static string zgbloqsn(EncryptionAlgorithmType algorithm)
        {
            // Starting from the RC2 entry means any value outside the switch yields that same
            // identifier.
            string oid = zxwdietv.zfjoiftq;
            switch (algorithm)
            {
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                    oid = zxwdietv.zfjoiftq;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                    oid = zxwdietv.zfjoiftr;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    oid = zxwdietv.zfjoifts;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    oid = zxwdietv.zfjoiftt;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                    oid = zxwdietv.zfjoiftu;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                    oid = zxwdietv.zfjoiftv;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                    oid = zxwdietv.zfjoiftw;
                    break;
                // The PKCS#1 v1.5 and OAEP AES variants reuse the plain AES128/192/256 entries,
                // because key transport is chosen elsewhere, not by this identifier.
                case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                    oid = zxwdietv.zfjoiftu;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                    oid = zxwdietv.zfjoiftv;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                    oid = zxwdietv.zfjoiftw;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_128:
                    oid = zxwdietv.zfjoiftu;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_192:
                    oid = zxwdietv.zfjoiftv;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_256:
                    oid = zxwdietv.zfjoiftw;
                    break;
                default:
                    break;
            }

            return oid;
        }

        /// <summary>
        /// SHA256, SHA384, SHA512 and MD5 have their own entries, and every other hash type gets
        /// zfjoifty.
        /// </summary>
        public static string zgbloqso(SignatureHashAlgorithmType algorithm)
        {
            string oid;

            switch (algorithm)
            {
                case SignatureHashAlgorithmType.SHA256:
                    oid = zxwdietv.zfjoiftz;
                    break;
                case SignatureHashAlgorithmType.SHA384:
                    oid = zxwdietv.zfjoifua;
                    break;
                case SignatureHashAlgorithmType.SHA512:
                    oid = zxwdietv.zfjoifub;
                    break;
                case SignatureHashAlgorithmType.MD5:
                    oid = zxwdietv.zfjoiftx;
                    break;
                default:
                    oid = zxwdietv.zfjoifty;
                    break;
            }

            return oid;
        }
    }
}
