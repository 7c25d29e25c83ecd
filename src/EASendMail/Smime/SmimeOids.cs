/*
 * Maps the library's algorithm enums to CMS object identifier strings from CmsOids, for
 * SmimeCrypto to use when building EnvelopedCms and CmsSigner objects. Both lookups fall back to a
 * default instead of failing when a value is not listed.
 */
namespace EASendMail.Smime
{
	internal class SmimeOids
	{
		public static string GetEncryptionOid(EASendMail.EncryptionAlgorithmType algorithm)
		{
			// RC2 is the result for any algorithm the switch does not list, since this initial
			// value is kept when no case matches.
			string result = CmsOids.Rc2;
			switch (algorithm)
			{
			case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
				result = CmsOids.Rc2;
				break;
			case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
				result = CmsOids.Rc4;
				break;
			case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
				result = CmsOids.Des;
				break;
			case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
				result = CmsOids.TripleDes;
				break;
			case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
				result = CmsOids.Aes128;
				break;
			case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
				result = CmsOids.Aes192;
				break;
			case EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
				result = CmsOids.Aes256;
				break;
			// The RSAES variants select only the content cipher here. PKCS#1 v1.5 and OAEP of the
			// same size give the same AES OID, so RAES_OAEP_192 yields the AES-192 OID; the
			// key-transport padding is chosen in SmimeCrypto.
			case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128:
			case EASendMail.EncryptionAlgorithmType.RAES_OAEP_128:
				result = CmsOids.Aes128;
				break;
			case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_192:
			case EASendMail.EncryptionAlgorithmType.RAES_OAEP_192:
				result = CmsOids.Aes192;
				break;
			case EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_256:
			case EASendMail.EncryptionAlgorithmType.RAES_OAEP_256:
				result = CmsOids.Aes256;
				break;
			}
			return result;
		}

		public static string GetHashOid(EASendMail.SignatureHashAlgorithmType hashAlgorithm)
		{
			// SHA-1 is both the start value and the default case, so any hash not named below,
			// SHA1 included, yields the SHA-1 OID.
			string result = CmsOids.Sha1;
			switch (hashAlgorithm)
			{
			case EASendMail.SignatureHashAlgorithmType.SHA256:
				result = CmsOids.Sha256;
				break;
			case EASendMail.SignatureHashAlgorithmType.SHA384:
				result = CmsOids.Sha384;
				break;
			case EASendMail.SignatureHashAlgorithmType.SHA512:
				result = CmsOids.Sha512;
				break;
			case EASendMail.SignatureHashAlgorithmType.MD5:
				result = CmsOids.Md5;
				break;
			default:
				result = CmsOids.Sha1;
				break;
			}
			return result;
		}
	}
}
