/// <summary>
/// Builds a ConfigRecord from text. Parse casts the text to a zhdrvvov buffer and skips a leading
/// UTF-8 byte order mark. It then calls zhdrvvqf.zjulhdpe once per field, with a key formatted from
/// prefix, and copies each ref result into the matching property. Enabled and Number are converted
/// from their strings with int.Parse, and any failure falls back to false or 0. The same col and
/// line variables are passed by ref to every lookup, in a fixed order.
/// </summary>
internal sealed class ConfigRecord
{
    /// <summary>
    /// Uses an empty prefix, so each key format is filled with an empty string.
    /// </summary>
    public static ConfigRecord Parse(string text) => Parse(text, "");

    public static ConfigRecord Parse(string text, string prefix)
    {
        ConfigRecord record = new ConfigRecord();
        zhdrvvov buffer = (zhdrvvov)text;
        string value1 = "";
        string value2 = "";
        string value3 = "";
        string value4 = "";
        string value5 = "";
        string value6 = "";
        string value7 = "";
        // Unlike the other locals, value8 starts from an hdrvvqk.zowyhdpz result rather than from
        // an empty string, and that starting value is what is passed by ref to its lookup.
        string value8 = hdrvvqk.zowyhdpz(0x7935);
        string enabled = "";
        string value9 = "";
        string number = "";
        string value10 = "";
        int col = 0;
        int line = 0;
        // The check needs more than three bytes, so text made of exactly the three mark bytes is
        // not advanced.
        if ((buffer.zyyykqeq > 3) && (buffer.zcbeqbau(0) == 0xEF) && (buffer.zcbeqbau(1) == 0xBB) && (buffer.zcbeqbau(2) == 0xBF))
        {
            buffer += 3;
        }
        // Every call shares col and line by ref, so a change one call makes is seen by the next;
        // keep this order when adding or moving fields.
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x7906), prefix), ref value1, ref col, ref line);
        record.Value1 = value1;
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x7973), prefix), ref value2, ref col, ref line);
        record.Value2 = value2;
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x790E), prefix), ref value3, ref col, ref line);
        record.Value3 = value3;
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x7C3C), prefix), ref value4, ref col, ref line);
        record.Value4 = value4;
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x7C1B), prefix), ref value5, ref col, ref line);
        record.Value5 = value5;
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x797B), prefix), ref value6, ref col, ref line);
        record.Value6 = value6;
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x7944), prefix), ref value7, ref col, ref line);
        record.Value7 = value7;
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x796A), prefix), ref value8, ref col, ref line);
        record.Value8 = value8;
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x7950), prefix), ref enabled, ref col, ref line);
        record.Enabled = false;
        try
        {
            // Example: "1" gives true, while "0" or "-2" give false. Empty, non-numeric or
            // out-of-range text throws and lands in the catch.
            record.Enabled = int.Parse(enabled) > 0;
        }
        catch
        {
            record.Enabled = false;
        }
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x7D7C), prefix), ref value9, ref col, ref line);
        record.Value9 = value9;
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x7D6C), prefix), ref number, ref col, ref line);
        record.Number = 0;
        try
        {
            // Example: "42" gives 42, while "", "x" or "99999999999" throw and leave 0.
            record.Number = int.Parse(number);
        }
        catch
        {
            record.Number = 0;
        }
        zhdrvvqf.zjulhdpe(buffer, string.Format(hdrvvqk.zowyhdpz(0x7282), prefix), ref value10, ref col, ref line);
        record.Value10 = value10;
        return record;
    }
    public string Value10 { get; set; } = "";

    public string Value8 { get; set; } = hdrvvqk.zowyhdpz(0x7307);

    public string Value2 { get; set; } = "";

    public string Value1 { get; set; } = "";

    public string Value3 { get; set; } = "";

    public string Value4 { get; set; } = "";

    public string Value5 { get; set; } = "";

    public string Value6 { get; set; } = "";

    public string Value7 { get; set; } = "";

    public bool Enabled { get; set; }

    public int Number { get; set; }

    public string Value9 { get; set; } = "";
}
