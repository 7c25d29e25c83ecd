/*
 * DKIM canonicalization methods; Nofws takes the default value zero.
 */
namespace EASendMail;

public enum DkimCanonMethod
{
	Nofws,
	Simple
}
