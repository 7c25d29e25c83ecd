/// <summary>
/// Represents a DER encoding tag.
/// </summary>
internal enum Asn1Tag : byte
{
    /// <summary>
    /// Universal tag numbers; Sequence is the constructed form, 0x30.
    /// </summary>
    Integer = 2,

    BitString = 3,

    OctetString = 4,

    Null = 5,

    ObjectIdentifier = 6,

    Sequence = 48
}
