/*
 * Hash choices for OAEP padding, from SHA1 at zero to SHA512.
 */
namespace EASendMail;

public enum OaepHashAlgorithmType
{
	SHA1,
	SHA256,
	SHA384,
	SHA512
}
