/*
 * Maps the library's encryption and signature-hash enum values to OID strings held as constants on
 * zkquxurd; SmimeCms uses them when building EnvelopedCms and SignedCms messages. Each lookup
 * starts from a default and overwrites it in a switch, so a value with no case keeps the default
 * instead of throwing.
 */
using EASendMail;

namespace EASendMail
{
    internal class SmimeOids
    {
        public static string GetEncryptionOid(EASendMail.EncryptionAlgorithmType algorithm)
        {
            // The default, kept for any unmatched value, is the same constant returned for
            // ENCRYPTION_ALGORITHM_RC2.
            string oid = zkquxurd.zxwpflyr;
            switch (algorithm)
            {
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                    oid =  zkquxurd.zxwpflyr;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                    oid = zkquxurd.zxwpflys;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    oid = zkquxurd.zxwpflyt;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    oid = zkquxurd.zxwpflyu;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                    oid = zkquxurd.zxwpflyv;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                    oid = zkquxurd.zxwpflyw;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                    oid = zkquxurd.zxwpflyx;
                    break;
                // Each RAES value returns the constant of the plain AES entry with the same key
                // size. For example, RAES_PKCS1_v15_192 and RAES_OAEP_192 both give the
                // ENCRYPTION_ALGORITHM_AES192 constant, so the key-transport choice is not
                // reflected in this OID.
                case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                    oid = zkquxurd.zxwpflyv;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                    oid = zkquxurd.zxwpflyw;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                    oid = zkquxurd.zxwpflyx;
                    break;

                case EncryptionAlgorithmType.RAES_OAEP_128:
                    oid = zkquxurd.zxwpflyv;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_192:
                    oid = zkquxurd.zxwpflyw;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_256:
                    oid = zkquxurd.zxwpflyx;
                    break;
            }
            return oid;
        }

        public static string GetHashOid(EASendMail.SignatureHashAlgorithmType algorithm)
        {
            // The default, kept for any unmatched value, is the same constant SHA1 returns.
            string oid = zkquxurd.zxwpflyz;
            switch (algorithm)
            {
                case SignatureHashAlgorithmType.SHA256:
                    oid = zkquxurd.zxwpflza;
                    break;
                case SignatureHashAlgorithmType.SHA384:
                    oid =  zkquxurd.zxwpflzb;
                    break;
                case SignatureHashAlgorithmType.SHA512:
                    oid = zkquxurd.zxwpflzc;
                    break;
                case SignatureHashAlgorithmType.MD5:
                    oid = zkquxurd.zxwpflyy;
                    break;
                case SignatureHashAlgorithmType.SHA1:
                     oid = zkquxurd.zxwpflyz;
                    break;
                // MDC2 and RIPEMD160 also map to the SHA1 constant, so SignedCms gets the SHA1
                // entry's OID as the digest for them.
                case SignatureHashAlgorithmType.MDC2:
                     oid = zkquxurd.zxwpflyz;
                    break;
                case SignatureHashAlgorithmType.RIPEMD160:
                     oid = zkquxurd.zxwpflyz;
                    break;
            }
            return oid;
        }


    }
}
