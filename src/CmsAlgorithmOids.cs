/*
 * Maps the library's encryption and signature-hash enum values to OID strings held as constants on
 * zdblaazl. SmimeEncoder wraps these strings in Oid objects to choose the EnvelopedCms content
 * cipher and the CmsSigner digest. Both methods are plain lookups with a fallback value, so they
 * never throw and only ever return one of the zdblaazl constants shown.
 */
using System.Security.Cryptography.Pkcs;
using EASendMail;

internal class CmsAlgorithmOids
{
    /// <summary>
    /// The RSA key-transport variants (RAES_PKCS1_v15_* and RAES_OAEP_*) choose only the content
    /// cipher, so each shares the constant of the plain AES member of the same key size; for
    /// example RAES_OAEP_256 and ENCRYPTION_ALGORITHM_AES256 both yield zofpbxbn.
    /// </summary>
    public static string GetEncryptionOid(EncryptionAlgorithmType algorithm)
    {
        // Any enum value not listed below keeps this initial constant, which is the same one RC2
        // returns.
        string b = zdblaazl.zofpbxbh;
        switch (algorithm)
        {
            case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                b = zdblaazl.zofpbxbh;
                break;
            case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                b = zdblaazl.zofpbxbi;
                break;
            case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                b = zdblaazl.zofpbxbj;
                break;
            case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                b = zdblaazl.zofpbxbk;
                break;
            case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                b = zdblaazl.zofpbxbl;
                break;
            case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                b = zdblaazl.zofpbxbm;
                break;
            case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                b = zdblaazl.zofpbxbn;
                break;
            case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
                b = zdblaazl.zofpbxbl;
                break;
            case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
                b = zdblaazl.zofpbxbm;
                break;
            case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
                b = zdblaazl.zofpbxbn;
                break;
            case EncryptionAlgorithmType.RAES_OAEP_128:
                b = zdblaazl.zofpbxbl;
                break;
            case EncryptionAlgorithmType.RAES_OAEP_192:
                b = zdblaazl.zofpbxbm;
                break;
            case EncryptionAlgorithmType.RAES_OAEP_256:
                b = zdblaazl.zofpbxbn;
                break;
            default:
                break;
        }

        return b;
    }

    /// <summary>
    /// Unlisted hash types hit the default branch and yield zofpbxbp, the same as the initial
    /// value, so a new hash type needs its own case or it falls back without notice.
    /// </summary>
    public static string GetDigestOid(SignatureHashAlgorithmType algorithm)
    { 
        string b = zdblaazl.zofpbxbp;
        switch (algorithm)
        {
            case SignatureHashAlgorithmType.SHA256:
                b = zdblaazl.zofpbxbq;
                break;
            case SignatureHashAlgorithmType.SHA384:
                b = zdblaazl.zofpbxbr;
                break;
            case SignatureHashAlgorithmType.SHA512:
                b = zdblaazl.zofpbxbs;
                break;
                case SignatureHashAlgorithmType.MD5:
                b = zdblaazl.zofpbxbo;
                break;
            default:
                b = zdblaazl.zofpbxbp;
                break;
        }

        return b;
    }
}
