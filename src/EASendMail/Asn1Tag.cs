/*
 * Byte values of the DER tags for integer, bit string, octet string, null, object identifier and
 * sequence.
 */
using System.Reflection.Emit;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
	internal enum Asn1Tag : byte
	{
		Integer = 0x2,
		BitString = 0x3,
		OctetString = 0x4,
		Null = 0x5,
		ObjectIdentifier = 0x6,
		Sequence = 0x30
	}
}
