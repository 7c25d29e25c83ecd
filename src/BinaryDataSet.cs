/// <summary>
/// Holds eight independent byte arrays and one boolean, each exposed through a plain get/set
/// property with no validation. Setters store the given array reference without copying it, so the
/// caller and this object share the same array, and a null assignment is kept as null.
/// </summary>
internal class BinaryDataSet
{
    private byte[] data0;
    private byte[] data1;
    private byte[] data2;
    private byte[] data3;
    private byte[] data4;
    private byte[] data5;
    private byte[] data6;
    private byte[] data7;
    private bool flag;

    public byte[] Data0
    {
        get { return data0; }
        set { data0 = value; }
    }

    public byte[] Data1
    {
        get { return data1; }
        set { data1 = value; }
    }

    public byte[] Data2
    {
        get { return data2; }
        set { data2 = value; }
    }

    public byte[] Data3
    {
        get { return data3; }
        set { data3 = value; }
    }

    public byte[] Data4
    {
        get { return data4; }
        set { data4 = value; }
    }

    public byte[] Data5
    {
        get { return data5; }
        set { data5 = value; }
    }

    public byte[] Data6
    {
        get { return data6; }
        set { data6 = value; }
    }

    public byte[] Data7
    {
        get { return data7; }
        set { data7 = value; }
    }

    public bool Flag
    {
        get { return flag; }
        set { flag = value; }
    }
}
