/*
 * Builds a POP3Config from configuration text held in a ByteBuffer. Load strips a UTF-8 byte order
 * mark, then calls ConfigParser.ReadValue once per setting, each with a key made by formatting an
 * encoded template with the section argument. Text values are copied straight into the matching
 * properties. The SSL flag and the port are parsed as integers, and any parse failure is turned
 * into a fixed fallback. The same index and length variables are passed by reference to every
 * ReadValue call, so whatever values one call leaves in them are seen by the next.
 */
namespace EASendMail;

internal sealed class POP3Config
{
    /// <summary>
    /// Defaults to false until Load or the setter changes it.
    /// </summary>
    private bool useSsl;
    private int port;

    public static POP3Config Load(string text)
    {
        // Passes an empty section, so each key template is formatted with an empty string.
        return Load(text, "");
    }

    public static POP3Config Load(string text, string section)
    {
        var config = new POP3Config();
        var buffer = (ByteBuffer)text;
        var server = "";
        var user = "";
        var authType = "";
        var password = "";
        var sender = "";
        var replyTo = "";
        var recipient = "";
        var cc = "";
        var sslValue = "";
        // Unlike the other locals, protocol starts with an encoded default rather than an empty
        // string before ReadValue is called.
        var protocol = EncodedStrings.Get(22107);
        var index = 0;
        var length = 0;

        // UTF8 BOM is 0xEF,0xBB,0xBF, if UTF-8 we need to skip them
        if (buffer.Length > 3)
        {
            if (buffer.GetByte(0) == 0xef)
            {
                if (buffer.GetByte(1) == 0xbb)
                {
                    if (buffer.GetByte(2) == 0xbf)
                    {
                        // For input starting EF BB BF 5B, the buffer moves past the three marker
                        // bytes and now starts at 5B.
                        buffer += 3;
                    }
                }
            }
        }

        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(22083), section) +
             ""), ref server, ref index, ref length);
        config.Server = server;

        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20755), section) +
             ""), ref user, ref index, ref length);
        config.User = user;

        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20782), section) +
             ""), ref password, ref index, ref length);
        config.Password = password;

        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20956), section) +
             ""), ref sender, ref index, ref length);
        config.Sender = sender;

        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20738), section) +
             ""), ref replyTo, ref index, ref length);
        config.ReplyTo = replyTo;

        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20985), section) +
             ""), ref recipient, ref index, ref length);
        config.Recipient = recipient;

        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20785), section) +
             ""), ref cc, ref index, ref length);
        config.Cc = cc;

        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20950), section) +
             ""), ref protocol, ref index, ref length);
        config.Protocol = protocol;

        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20941), section) +
             ""), ref sslValue, ref index, ref length);
        // Any value that is not a positive integer leaves SSL off. For example, "1" turns it on,
        // while "0", "-2", "yes" and an empty string all leave it off.
        config.UseSsl = false;

        try
        {
            // Parse throws on text that is not a number or is out of int range, and the catch
            // below handles that.
            config.UseSsl = (int.Parse(sslValue) > 0);
        }
        catch
        {
            config.UseSsl = false;
        }

        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20856), section) +
             ""), ref authType, ref index, ref length);
        config.AuthType = authType;

        var portValue = "";
        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20810), section) +
             ""), ref portValue, ref index, ref length);
        // A value such as "995" gives port 995. An empty or non-numeric value, or one outside int
        // range, throws and leaves the port at 0.
        config.Port = 0;
        try
        {
            config.Port = int.Parse(portValue);
        }
        catch
        {
            config.Port = 0;
        }

        var charset = "";
        ConfigParser.ReadValue(
            buffer,
            (string.Format(EncodedStrings.Get(20668), section) +
             ""), ref charset, ref index, ref length);
        config.Charset = charset;

        return config;
    }

    private string user = "";

    public string User {
        get => user;
        set => user = value;
    }

    private string server = "";

    public string Server {
        get => server;
        set => server = value;
    }

    private string password = "";

    public string Password {
        get => password;
        set => password = value;
    }

    private string sender = "";

    public string Sender {
        get => sender;
        set => sender = value;
    }

    private string replyTo = "";

    public string ReplyTo {
        get => replyTo;
        set => replyTo = value;
    }

    private string recipient = "";

    public string Recipient {
        get => recipient;
        set => recipient = value;
    }

    private string cc = "";

    public string Cc {
        get => cc;
        set => cc = value;
    }

    public bool UseSsl {
        get => useSsl;
        set => useSsl = value;
    }

    public int Port {
        get => port;
        set => port = value;
    }

    private string authType = "";

    public string AuthType {
        get => authType;
        set => authType = value;
    }

    /// <summary>
    /// Initialised from a different encoded entry than the default Load starts with, so a directly
    /// constructed instance and a loaded one can differ here.
    /// </summary>
    private string protocol = EncodedStrings.Get(20629);

    public string Protocol {
        get => protocol;
        set => protocol = value;
    }

    private string charset = "";

    public string Charset {
        get => charset;
        set => charset = value;
    }

}
