/// <summary>
/// Holds RSA key components as byte arrays, filled by position from parsed DER integers.
/// </summary>
public class RsaKeyInfo
{
    public byte[] Modulus;

    public byte[] Exponent;

    public byte[] D;

    public byte[] P;

    public byte[] Q;

    public byte[] DP;

    public byte[] DQ;

    public byte[] InverseQ;
}
