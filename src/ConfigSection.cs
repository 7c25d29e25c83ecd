using System.Security;
using System.IO;

/// <summary>
/// Settings read from one named group of configuration text. Every text value starts empty except
/// Mode. Enabled starts off and Number starts at zero.
/// </summary>
internal sealed class ConfigSection
{
    private string primary = "";
    private string name = "";
    private string path = "";
    private string secondary = "";
    private string address = "";
    private string digest = "";
    private string signature = "";
    private string extra = "";

    private string mode = kquxusl.zteftmvp(26363);
    private string caption = "";
    private bool enabled;
    private int number;

    /// <summary>
    /// Reads the keys with an empty prefix.
    /// </summary>
    public static ConfigSection Parse(string text)
    {
        return Parse(text, "");
    }

    /// <summary>
    /// The prefix is put into each key pattern with string.Format, so one text can hold several
    /// groups told apart by prefix.
    /// </summary>
    public static ConfigSection Parse(string text, string prefix)
    {
        zkquxuqw buffer = (zkquxuqw)text;
        string nameText = "";
        string primaryText = "";
        string extraText = "";
        string pathText = "";
        string secondaryText = "";
        string addressText = "";
        string digestText = "";
        string signatureText = "";
        string enabledText = "";
        string modeText = kquxusl.zteftmvp(24718);
        // The same position and length are passed by reference to every lookup, so whatever one
        // lookup leaves in them is what the next one receives.
        int position = 0;
        int length = 0;

        ConfigSection section = new ConfigSection();

        // Skips the UTF-8 byte-order mark EF BB BF. A text of exactly those three bytes is left as
        // it is, because the test needs more than three.
        if ((((buffer.zntbskwy > 3) && (buffer.zuwulqjv(0) == 0xEF)) && (buffer.zuwulqjv(1) == 0xBB)) && (buffer.zuwulqjv(2) == 0xBF))
        {
            buffer += 3;
        }

        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26538), prefix), ref nameText, ref position, ref length);
        section.Name = nameText;

        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26581), prefix), ref primaryText, ref position, ref length);
        section.Primary = primaryText;

        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26584), prefix), ref pathText, ref position, ref length);
        section.Path = pathText;

        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26392), prefix), ref secondaryText, ref position, ref length);
        section.Secondary = secondaryText;

        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26611), prefix), ref addressText, ref position, ref length);
        section.Address = addressText;

        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26605), prefix), ref digestText, ref position, ref length);
        section.Digest = digestText;

        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26530), prefix), ref signatureText, ref position, ref length);
        section.Signature = signatureText;

        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26382), prefix), ref modeText, ref position, ref length);
        section.Mode = modeText;

        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26551), prefix), ref enabledText, ref position, ref length);
        // Any text int.Parse rejects turns the flag off, including empty, non-numeric or
        // overflowing text. Only a value above zero turns it on, so "1" is on and "0" or "-1" is
        // off.
        section.Enabled = false;
        try
        {
            section.Enabled = int.Parse(enabledText) > 0;
        }
        catch
        {
            section.Enabled = false;
        }

        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26464), prefix), ref extraText, ref position, ref length);
        section.Extra = extraText;

        string numberText = "";
        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26266), prefix), ref numberText, ref position, ref length);

        // Empty, non-numeric or out-of-range text such as "99999999999" leaves this at 0.
        section.Number = 0;
        try
        {
            section.Number = int.Parse(numberText);
        }
        catch
        {
            section.Number = 0;
        }

        string captionText = "";
        zkquxusg.zljuqooy(buffer, string.Format(kquxusl.zteftmvp(26273), prefix), ref captionText, ref position, ref length);
        section.Caption = captionText;
        return section;
    }
   
    public string Caption
	{
		get
		{
            return caption;
		}
		set
		{
            caption = value;
		}
	}

    public string Mode
    {
        get
        {
            return mode;
        }
        set
        {
            mode =value;
        }
    }

    public string Primary
    {
        get
        {
            return primary;
        }
        set
        {
            primary = value;
        }
    }

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }

    public string Path
    {
        get
        {
            return path;
        }
        set
        {
            path = value;
        }
    }

    public string Secondary
    {
        get
        {
            return secondary;
        }
        set
        {
            secondary = value;
        }
    }

    public string Address
    {
        get
        {
            return address;
        }
        set
        {
            address = value;
        }
    }

    public string Digest
    {
        get
        {
            return digest;
        }
        set
        {
            digest = value;
        }
    }

    public string Signature
    {
        get
        {
            return signature;
        }
        set
        {
            signature = value;
        }
    }

    public bool Enabled
    {
        get
        {
            return enabled;
        }
        set
        {
            enabled = value;
        }
    }

    public int Number
    {
        get
        {
            return number;
        }
        set
        {
            number = value;
        }
    }

    public string Extra
    {
        get
        {
            return extra;
        }
        set
        {
            extra = value;
        }
    }
}
