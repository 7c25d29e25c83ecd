/// <summary>
/// Carries the parts of an RSA key as byte arrays for other code to fill and read. Every property
/// stores and returns the caller's array reference as is, with no copy or check, so a change to a
/// returned array changes the key held here.
/// </summary>
internal class RsaKeyParameters
{
	private byte[] modulus;

	private byte[] exponent;

	private byte[] d;

	private byte[] p;

	private byte[] q;

	private byte[] dp;

	private byte[] dq;

	private byte[] inverseQ;

	/// <summary>
	/// Only callers set this flag, and nothing ties it to whether the other fields are filled.
	/// </summary>
	private bool hasPrivateKey;

	public byte[] Modulus
	{
		get
		{
			return modulus;
		}
		set
		{
			modulus = value;
		}
	}

	public byte[] Exponent
	{
		get
		{
			return exponent;
		}
		set
		{
			exponent = value;
		}
	}

	public byte[] D
	{
		get
		{
			return d;
		}
		set
		{
			d = value;
		}
	}

	public byte[] P
	{
		get
		{
			return p;
		}
		set
		{
			p = value;
		}
	}

	public byte[] Q
	{
		get
		{
			return q;
		}
		set
		{
			q = value;
		}
	}

	public byte[] DP
	{
		get
		{
			return dp;
		}
		set
		{
			dp = value;
		}
	}

	public byte[] DQ
	{
		get
		{
			return dq;
		}
		set
		{
			dq = value;
		}
	}

	public byte[] InverseQ
	{
		get
		{
			return inverseQ;
		}
		set
		{
			inverseQ = value;
		}
	}

	public bool HasPrivateKey
	{
		get
		{
			return hasPrivateKey;
		}
		set
		{
			hasPrivateKey = value;
		}
	}
}
