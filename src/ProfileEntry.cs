/// <summary>
/// Holds the values of one account entry read from settings text; every string property starts out
/// empty except Kind.
/// </summary>
internal sealed class ProfileEntry
{
    /// <summary>
    /// Reads keys with no prefix, so each key template is formatted with an empty string.
    /// </summary>
    public static ProfileEntry Parse(string text)
    {
        return ProfileEntry.Parse(text, "");
    }

    /// <summary>
    /// Each key name comes from a resource template with the prefix substituted into it, so one
    /// text can hold several entries told apart by prefix.
    /// </summary>
    public static ProfileEntry Parse(string text, string prefix)
    {
        ByteBuffer buffer = (ByteBuffer)text;
        // Skips the UTF-8 byte-order mark EF BB BF. Because the test is Length > 3, a text made of
        // only those three bytes keeps them.
        if (buffer.Length > 3 && buffer.ByteAt(0) == 239 && buffer.ByteAt(1) == 187 && buffer.ByteAt(2) == 191)
        {
            buffer += 3;
        }

        // The same pair of values is passed by reference to every read below, so they carry over
        // from one call to the next.
        int num = 0;
        int num2 = 0;
        ProfileEntry entry = new ProfileEntry();
        string hostValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(13208), prefix), ref hostValue, ref num, ref num2);
        entry.Host = hostValue;
        string displayNameValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(16079), prefix), ref displayNameValue, ref num, ref num2);
        entry.DisplayName = displayNameValue;
        string userNameValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(13187), prefix), ref userNameValue, ref num, ref num2);
        entry.UserName = userNameValue;
        string secretValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(16009), prefix), ref secretValue, ref num, ref num2);
        entry.Secret = secretValue;
        string addressValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(13200), prefix), ref addressValue, ref num, ref num2);
        entry.Address = addressValue;
        string domainValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(15424), prefix), ref domainValue, ref num, ref num2);
        entry.Domain = domainValue;
        string aliasValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(15895), prefix), ref aliasValue, ref num, ref num2);
        entry.Alias = aliasValue;
        // This read starts from a resource default rather than an empty string, unlike the other
        // reads.
        string kindValue = ResourceStrings.Get(14335);
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(15766), prefix), ref kindValue, ref num, ref num2);
        entry.Kind = kindValue;
        string enabledValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(15468), prefix), ref enabledValue, ref num, ref num2);
        // Any value int.Parse rejects falls back to false: empty, non-numeric or out of int range.
        // "1" or "7" gives true, while "0" or "-2" gives false.
        entry.Enabled = false;
        try
        {
            entry.Enabled = int.Parse(enabledValue) > 0;
        }
        catch
        {
            entry.Enabled = false;
        }
        string tagValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(16203), prefix), ref tagValue, ref num, ref num2);
        entry.Tag = tagValue;
        string numberValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(16155), prefix), ref numberValue, ref num, ref num2);
        // Empty, non-numeric or out-of-range text such as "99999999999" makes int.Parse throw,
        // which leaves Number at 0.
        entry.Number = 0;
        try
        {
            entry.Number = int.Parse(numberValue);
        }
        catch
        {
            entry.Number = 0;
        }
        string identifierValue = "";
        TextParser.ReadValue(buffer, string.Format(ResourceStrings.Get(16289), prefix), ref identifierValue, ref num, ref num2);
        entry.Identifier = identifierValue;
        return entry;
    }

    public string Identifier
    {
        get
        {
            return this.identifier;
        }

        set
        {
            this.identifier = value;
        }
    }

    public string Kind
    {
        get
        {
            return this.kind;
        }

        set
        {
            this.kind = value;
        }
    }

    public string DisplayName
    {
        get
        {
            return this.displayName;
        }

        set
        {
            this.displayName = value;
        }
    }

    public string Host
    {
        get
        {
            return this.host;
        }

        set
        {
            this.host = value;
        }
    }

    public string UserName
    {
        get
        {
            return this.userName;
        }

        set
        {
            this.userName = value;
        }
    }

    public string Secret
    {
        get
        {
            return this.secret;
        }

        set
        {
            this.secret = value;
        }
    }

    public string Address
    {
        get
        {
            return this.address;
        }

        set
        {
            this.address = value;
        }
    }

    public string Domain
    {
        get
        {
            return this.domain;
        }

        set
        {
            this.domain = value;
        }
    }

    public string Alias
    {
        get
        {
            return this.alias;
        }

        set
        {
            this.alias = value;
        }
    }

    public bool Enabled
    {
        get
        {
            return this.enabled;
        }

        set
        {
            this.enabled = value;
        }
    }

    public int Number
    {
        get
        {
            return this.number;
        }

        set
        {
            this.number = value;
        }
    }

    public string Tag
    {
        get
        {
            return this.tag;
        }

        set
        {
            this.tag = value;
        }
    }

    private string displayName = "";

    private string host = "";

    private string userName = "";

    private string secret = "";

    private string address = "";

    private string domain = "";

    private string alias = "";

    private string tag = "";

    /// <summary>
    /// The default used when an entry is built directly. Parse replaces it with whatever its own
    /// Kind read returns.
    /// </summary>
    private string kind = ResourceStrings.Get(14515);

    private string identifier = "";

    private bool enabled;

    private int number;
}
