internal sealed class SectionSettings {
#if LEFT_OUT // repeat of the file-based DKIM settings reader: the copy built is EASendMail/DKSign.cs (text)
    private bool enabled;
    private int number;
    /// <summary>
    /// With no prefix, key names are formatted with an empty prefix.
    /// </summary>
    public static SectionSettings Parse(string text) {
        return Parse(text, "");
    }
    /// <summary>
    /// Each key name is built by formatting a template with the prefix, so every lookup is scoped
    /// to one section.
    /// </summary>
    public static SectionSettings Parse(string text, string prefix) {
        SectionSettings a = new SectionSettings();
        zkfkkeqf b = (zkfkkeqf)text;
        string c = "", m = "", n = "", o = "", p = "", q = "", r = "", s = "", t = "";
        // This string's starting value is the one kept when the key is absent, so DefaultedValue
        // can differ from the empty fields.
        string u = kfkkeru.zkqothuf(37202);
        int v = 0, w = 0;
        // A leading 0xEF 0xBB 0xBF (the UTF-8 byte-order mark) is skipped only when the text is
        // longer than three bytes; otherwise the first key would not match.
        if (b.zftytata > 3 && b.zdoqbswg(0) == 239 && b.zdoqbswg(1) == 187 && b.zdoqbswg(2) == 191) {
            b += 3;
        }
        // The same v and w are passed by reference to every lookup, so each call may see what the
        // previous one left in them; keep the lookups in this order.
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37537), prefix), ref c, ref v, ref w);
        a.Value1 = c;
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37602), prefix), ref m, ref v, ref w);
        a.Value2 = m;
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37386), prefix), ref o, ref v, ref w);
        a.Value3 = o;
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37399), prefix), ref p, ref v, ref w);
        a.Value4 = p;
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37610), prefix), ref q, ref v, ref w);
        a.Value5 = q;
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37424), prefix), ref r, ref v, ref w);
        a.Value6 = r;
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37625), prefix), ref s, ref v, ref w);
        a.Value7 = s;
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37445), prefix), ref u, ref v, ref w);
        a.DefaultedValue = u;
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37412), prefix), ref t, ref v, ref w);
        a.Enabled = false;
        try {
            // Any integer above zero turns the flag on; zero, negative, empty or non-numeric text
            // leaves it off.
            a.Enabled = int.Parse(t) > 0;
        } catch {
            a.Enabled = false;
        }
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37456), prefix), ref n, ref v, ref w);
        a.Value8 = n;
        string x = "";
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37472), prefix), ref x, ref v, ref w);
        a.Number = 0;
        try {
            // Empty, non-numeric or out-of-range text (beyond Int32) falls back to zero, so a
            // stored zero and a bad entry look the same.
            a.Number = int.Parse(x);
        } catch {
            a.Number = 0;
        }
        string y;
        y = "";
        zkfkkerp.ztyjrkzn(b, string.Format(kfkkeru.zkqothuf(37486), prefix), ref y, ref v, ref w);
        a.Value9 = y;
        return a;
    }
    public string Value9 {
        get {
            return value9;
        }
        set {
            value9 = value;
        }
    }
    public string DefaultedValue {
        get {
            return defaultedValue;
        }
        set {
            defaultedValue = value;
        }
    }
    public string Value2 {
        get {
            return value2;
        }
        set {
            value2 = value;
        }
    }
    public string Value1 {
        get {
            return value1;
        }
        set {
            value1 = value;
        }
    }
    public string Value3 {
        get {
            return value3;
        }
        set {
            value3 = value;
        }
    }
    public string Value4 {
        get {
            return value4;
        }
        set {
            value4 = value;
        }
    }
    public string Value5 {
        get {
            return value5;
        }
        set {
            value5 = value;
        }
    }
    public string Value6 {
        get {
            return value6;
        }
        set {
            value6 = value;
        }
    }
    public string Value7 {
        get {
            return value7;
        }
        set {
            value7 = value;
        }
    }
    public bool Enabled {
        get {
            return enabled;
        }
        set {
            enabled = value;
        }
    }
    public int Number {
        get {
            return number;
        }
        set {
            number = value;
        }
    }
    public string Value8 {
        get {
            return value8;
        }
        set {
            value8 = value;
        }
    }
    private string value2 = "";
    private string value1 = "";
    private string value3 = "";
    private string value4 = "";
    private string value5 = "";
    private string value6 = "";
    private string value7 = "";
    private string value8 = "";
    /// <summary>
    /// This is the fallback when Parse is not used; Parse overwrites it with its own default.
    /// </summary>
    private string defaultedValue = kfkkeru.zkqothuf(37815);
    private string value9 = "";
    public SectionSettings() {
    }
#endif
    /// <summary>
    /// Returns -1 for any value not listed; 208 also maps to -1, so callers cannot tell it apart
    /// from an unknown value.
    /// </summary>
    internal static int MapCode(int value) {
        switch (value) {
        case 207:
            return 53;
        case 208:
            return -1;
        case 209:
            return -45;
        case 215:
            return -58;
        case 216:
            return 48;
        case 218:
            return -59;
        case 220:
            return -21;
        case 223:
            return 18;
        case 224:
            return 54;
        case 225:
            return -61;
        default:
            return -1;
        }
    }
}
