using System.Net;

/// <summary>
/// Thin wrappers so callers get false instead of an exception on text that is not an address or an
/// int.
/// </summary>
internal class ParseHelper
{
    /// <summary>
    /// Try to convert string value to IP address
    /// </summary>
    public static bool TryParseIPAddress(string str, out IPAddress address)
    {
        return IPAddress.TryParse(str, out address);
    }

    /// <summary>
    /// Try to convert string value to int type
    /// </summary>
    public static bool TryParseInt(string str, out int n)
    {
        return int.TryParse(str, out n);
    }
}
