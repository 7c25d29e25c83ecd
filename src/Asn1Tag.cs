/// <summary>
/// Maps ASN.1 tag bytes; the unassigned members count up, giving 0x03 to 0x06.
/// </summary>
internal enum Asn1Tag : byte
{
	Integer = 0x02,
	BitString,
	OctetString,
	Null,
	ObjectIdentifier,
	Sequence = 0x30
}
