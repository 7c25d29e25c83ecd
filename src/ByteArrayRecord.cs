/*
 * Holds eight independent byte arrays and one boolean flag behind plain get/set properties. The
 * properties do no validation, so any of them may be null. A setter stores the array reference it
 * is given, so later changes made through the caller's array are visible here.
 */
using EASendMail;

class ByteArrayRecord
{
    byte[] data1;
    public byte[] Data1
    {
        get { return data1; }
        set { data1 = value; }
    }

    byte[] data2;
    public byte[] Data2
    {
        get { return data2; }
        set { data2 = value; }
    }

    byte[] data3;
    public byte[] Data3
    {
        get { return data3; }
        set { data3 = value; }
    }

    byte[] data4;
    public byte[] Data4
    {
        get { return data4; }
        set { data4 = value; }
    }

    byte[] data5;
    public byte[] Data5
    {
        get { return data5; }
        set { data5 = value; }
    }

    byte[] data6;
    public byte[] Data6
    {
        get { return data6; }
        set { data6 = value; }
    }
    
    byte[] data7;
    public byte[] Data7
    {
        get { return data7; }
        set { data7 = value; }
    }

    byte[] data8;
    public byte[] Data8
    {
        get { return data8; }
        set { data8 = value; }
    }

    /// <summary>
    /// Defaults to false until set.
    /// </summary>
    bool flag;
    public bool Flag
    {
        get { return flag; }
        set { flag = value; }
    }
}
