/// <summary>
/// Holds eight byte arrays and one boolean, each behind a property whose getter and setter read and
/// replace the backing field directly with no checks. Arrays are kept by reference, so edits to a
/// returned array change the stored one; unset slots stay null and the flag false.
/// </summary>
internal class BinaryValueSet
{
	private byte[] value1;

	private byte[] value2;

	private byte[] value3;

	private byte[] value4;

	private byte[] value5;

	private byte[] value6;

	private byte[] value7;

	private byte[] value8;

	private bool flag;

	public byte[] Value1
	{
		get
		{
			return value1;
		}
		set
		{
			value1 = value;
		}
	}

	public byte[] Value2
	{
		get
		{
			return value2;
		}
		set
		{
			value2 = value;
		}
	}

	public byte[] Value3
	{
		get
		{
			return value3;
		}
		set
		{
			value3 = value;
		}
	}

	public byte[] Value4
	{
		get
		{
			return value4;
		}
		set
		{
			value4 = value;
		}
	}

	public byte[] Value5
	{
		get
		{
			return value5;
		}
		set
		{
			value5 = value;
		}
	}

	public byte[] Value6
	{
		get
		{
			return value6;
		}
		set
		{
			value6 = value;
		}
	}

	public byte[] Value7
	{
		get
		{
			return value7;
		}
		set
		{
			value7 = value;
		}
	}

	public byte[] Value8
	{
		get
		{
			return value8;
		}
		set
		{
			value8 = value;
		}
	}

	public bool Flag
	{
		get
		{
			return flag;
		}
		set
		{
			flag = value;
		}
	}
}
