/*
 * Maps encryption and hash enum values to string constants held in zlyaxtlq. Each static method is
 * a single switch lookup, and nothing is cached or shared between calls.
 */
namespace EASendMail
{
    internal class AlgorithmUri
    {
        public static string GetEncryptionMethod(EncryptionAlgorithmType algorithm)
        {
            // This start value is also the result for any value that no case matches, because the
            // switch has no default branch; for example, an integer cast to the enum outside the
            // listed members returns the same constant as RC2.
            string sMethodURI = zlyaxtlq.zdlfcirn; // AlgORC2CBC

            switch (algorithm)
            {
                // RC2 CBC
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                    sMethodURI = zlyaxtlq.zdlfcirn;
                    break;
                // RC4
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                    sMethodURI = zlyaxtlq.zdlfciro;
                    break;
                // DES
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    sMethodURI = zlyaxtlq.zdlfcirp;
                    break;
                // 3DS
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    sMethodURI = zlyaxtlq.zdlfcirq;
                    break;
                // AES 128
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                    sMethodURI = zlyaxtlq.zdlfcirr;
                    break;
                // AES 192
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                    sMethodURI = zlyaxtlq.zdlfcirs;
                    break;
                // AES 256
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                    sMethodURI = zlyaxtlq.zdlfcirt;
                    break;
                // RAES-OAEP-128
                case EncryptionAlgorithmType.RAES_OAEP_128:
                    // The three RAES-OAEP values reuse the AES 128, 192 and 256 constants, so the
                    // returned string alone cannot tell them apart.
                    sMethodURI = zlyaxtlq.zdlfcirr;
                    break;
                // RAES-OAEP-192
                case EncryptionAlgorithmType.RAES_OAEP_192:
                    sMethodURI = zlyaxtlq.zdlfcirs;
                    break;
                // RAES-OAEP-256
                case EncryptionAlgorithmType.RAES_OAEP_256:
                    sMethodURI = zlyaxtlq.zdlfcirt;
                    break;
            }

            return sMethodURI;
        }


        public static string GetDigestMethod(SignatureHashAlgorithmType algorithm)
        {
            // The start value and the default branch set the same constant, so every hash type
            // except SHA256, SHA384, SHA512 and MD5 maps to zlyaxtlq.zdlfcirv.
            string sDigestMethod = zlyaxtlq.zdlfcirv;
            switch (algorithm)
            {
                // SHA 256
                case SignatureHashAlgorithmType.SHA256:
                    sDigestMethod = zlyaxtlq.zdlfcirw;
                    break;
                // SHA 384
                case SignatureHashAlgorithmType.SHA384:
                    sDigestMethod = zlyaxtlq.zdlfcirx;
                    break;
                // SHA 512
                case SignatureHashAlgorithmType.SHA512:
                    sDigestMethod = zlyaxtlq.zdlfciry;
                    break;
                // MD5
                case SignatureHashAlgorithmType.MD5:
                    sDigestMethod = zlyaxtlq.zdlfciru;
                    break;
                default:
                    sDigestMethod = zlyaxtlq.zdlfcirv;
                    break;
            }

            return sDigestMethod;
        }
    }
}
