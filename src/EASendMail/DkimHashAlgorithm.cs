/*
 * DKIM signing hash choices; Sha1 is the default zero value.
 */
namespace EASendMail;

public enum DkimHashAlgorithm
{
	Sha1,
	Sha256
}
