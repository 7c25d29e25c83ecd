/// <summary>
/// Thin wrappers forwarding IP address and 32-bit integer parsing to the framework's TryParse
/// methods.
/// </summary>
internal class ParseHelper
{
    public static bool TryParseIPAddress(string value, out System.Net.IPAddress result)
    {
        return System.Net.IPAddress.TryParse(value, out result);
    }

    public static bool TryParseInt32(string s, out int result)
    {
        return int.TryParse(s, out result);
    }
}
