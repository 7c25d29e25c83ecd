/// <summary>
/// Byte tag codes; members after Integer take 3 through 6, and Sequence is 48.
/// </summary>
enum AsnTag : byte
{
        Integer = 2,
        BitString,
        OctetString,
        Null,
        ObjectIdentifier,
        Sequence = 48,
    };
