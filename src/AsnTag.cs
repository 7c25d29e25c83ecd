/// <summary>
/// ASN.1 tag bytes; Integer through ObjectIdentifier run consecutively from 2 to 6.
/// </summary>
internal enum AsnTag : byte
{
	Integer = 2,
	BitString,
	OctetString,
	Null,
	ObjectIdentifier,
	Sequence = 48
}
