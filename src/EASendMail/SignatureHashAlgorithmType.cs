/*
 * Signature hash choices; MD5 comes last, with the value four.
 */
namespace EASendMail;

public enum SignatureHashAlgorithmType
{
	SHA1,
	SHA256,
	SHA384,
	SHA512,
	MD5
}
