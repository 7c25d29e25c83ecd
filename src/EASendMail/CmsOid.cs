/*
 * Maps the library's encryption-algorithm and signature-hash enum values to OID strings held as
 * zgbybykj constants, which CmsProcessor wraps in Oid objects for EnvelopedCms algorithm
 * identifiers and CmsSigner digest algorithms. Both methods are static and keep no state; each
 * starts from a fallback constant that its switch overrides for the values it lists.
 */
using System;
using EASendMail;
using System.Security.Cryptography.Pkcs;

namespace EASendMail
{
    internal class CmsOid
    {
        /// <summary> 
        /// convert encryption type to OID   
        /// </summary>   
        public static string GetEncryptionOid(EncryptionAlgorithmType algorithm)     
        {
            // The starting value equals the RC2 case, so any enum value not listed below also
            // comes back as zcodlgco.
            string oid = zgbybykj.zcodlgco;

            switch(algorithm)
            {         
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                    oid = zgbybykj.zcodlgco;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                    oid = zgbybykj.zcodlgcp;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    oid = zgbybykj.zcodlgcq;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    oid = zgbybykj.zcodlgcr;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                    oid = zgbybykj.zcodlgcs;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                    oid = zgbybykj.zcodlgct;
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                    oid = zgbybykj.zcodlgcu;
                    break;

                // The RSAES PKCS#1 v1.5 types only choose key transport, so their content cipher
                // OID reuses the AES constant of matching key size; for example,
                // RAES_PKCS1_v15_192 yields zcodlgct, as ENCRYPTION_ALGORITHM_AES192 does.
                case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                    oid = zgbybykj.zcodlgcs;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                    oid = zgbybykj.zcodlgct;
                    break;
                case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                    oid = zgbybykj.zcodlgcu;
                    break;

                // The OAEP types follow the same size mapping as the AES and PKCS#1 v1.5 cases:
                // 128 gives zcodlgcs, 192 gives zcodlgct and 256 gives zcodlgcu.
                case EncryptionAlgorithmType.RAES_OAEP_128:
                    oid = zgbybykj.zcodlgcs;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_192:
                    oid = zgbybykj.zcodlgct;
                    break;
                case EncryptionAlgorithmType.RAES_OAEP_256:
                    oid = zgbybykj.zcodlgcu;
                    break;

            }

            return oid;
        }

        /// <summary> 
        /// convert signature type to OID   
        /// </summary>   
        public static string GetDigestOid(SignatureHashAlgorithmType hashAlgorithm)
        {
            // The initial value and the default branch are the same constant, so a hash type not
            // listed gets zcodlgcw.
            String oid = zgbybykj.zcodlgcw;

            switch(hashAlgorithm)
            {
                case SignatureHashAlgorithmType.SHA256:
                    oid = zgbybykj.zcodlgcx;
                    break;
                case SignatureHashAlgorithmType.SHA384:
                    oid = zgbybykj.zcodlgcy;
                    break;
                case SignatureHashAlgorithmType.SHA512:
                    oid = zgbybykj.zcodlgcz;
                    break;
                case SignatureHashAlgorithmType.MD5:
                    oid = zgbybykj.zcodlgcv;
                    break;
                
                default:
                    oid = zgbybykj.zcodlgcw;
                    break;
            }
            
            return oid;
        }

    }
}
