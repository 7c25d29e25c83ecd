/*
 * Maps the library's encryption and signature-hash enum values to OID strings from Constants.
 * SMimeSecurity wraps these strings in Oid objects to pick the content cipher of an EnvelopedCms
 * and the digest algorithm of a CmsSigner. Each overload starts from a fallback OID and overwrites
 * it inside a switch. As a result, a value the switch does not match still yields an OID rather
 * than null.
 */
using System;

namespace EASendMail
{
    class AlgorithmIdentifierToString
    {
        public static string Convert(EncryptionAlgorithmType type)
        {
            // Fallback for any value not listed below is RC2-CBC, which is the same OID the RC2
            // case picks.
            string oid = Constants.szOID_RSA_RC2CBC;

            switch (type)
            {                    
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                    oid = Constants.szOID_RSA_RC2CBC;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                    oid = Constants.szOID_RSA_RC4;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    oid = Constants.szOID_OIWSEC_desCBC;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    oid = Constants.szOID_RSA_DES_EDE3_CBC;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                    oid = Constants.szOID_NIST_AES128_CBC;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                    oid = Constants.szOID_NIST_AES192_CBC;
                    break;

                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                    oid = Constants.szOID_NIST_AES256_CBC;
                    break;

                // The RAES_PKCS1_v15 and RAES_OAEP members map to the same AES-CBC OIDs as the
                // plain AES members of matching key size. For example, RAES_OAEP_192 yields
                // szOID_NIST_AES192_CBC. How the recipient key is wrapped is decided in
                // SMimeSecurity, not here.
                case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                    oid = Constants.szOID_NIST_AES128_CBC;
                    break;

                case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                    oid = Constants.szOID_NIST_AES192_CBC;
                    break;

                case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                    oid = Constants.szOID_NIST_AES256_CBC;
                    break;

                case EncryptionAlgorithmType.RAES_OAEP_128:
                    oid = Constants.szOID_NIST_AES128_CBC;
                    break;

                case EncryptionAlgorithmType.RAES_OAEP_192:
                    oid = Constants.szOID_NIST_AES192_CBC;
                    break;

                case EncryptionAlgorithmType.RAES_OAEP_256:
                    oid = Constants.szOID_NIST_AES256_CBC;
                    break;
            }

            return oid;
        }

        public static string Convert(SignatureHashAlgorithmType type)
        {
            string oid = Constants.szOID_OIWSEC_sha1;

            switch (type)
            {
                case SignatureHashAlgorithmType.SHA256:
                    oid = Constants.szOID_NIST_sha256;
                    break;

                case SignatureHashAlgorithmType.SHA384:
                    oid = Constants.szOID_NIST_sha384;
                    break;

                case SignatureHashAlgorithmType.SHA512:
                    oid = Constants.szOID_NIST_sha512;
                    break;

                case SignatureHashAlgorithmType.MD5:
                    oid = Constants.szOID_RSA_MD5;
                    break;

                // SHA1 and any value not matched above, such as an undefined integer cast to the
                // enum, resolve to the SHA-1 OID, so every path assigns oid before it is returned.
                default:
                    oid = Constants.szOID_OIWSEC_sha1;
                    break;
            }

            return oid;
        }
    }
}
