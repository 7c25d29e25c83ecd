/*
 * Signature encryption schemes: the default, RSA-PSS, or RSA-PSS with parameters.
 */
namespace EASendMail;

public enum SignatureHashEncryptionType
{
	Default,
	RSA_SSA_PSS,
	RSA_SSA_PSS_WITH_PARAMETER
}
