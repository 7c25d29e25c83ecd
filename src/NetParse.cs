/// <summary>
/// Wraps the framework's TryParse methods for IP addresses and integers, returning false instead of
/// throwing when input is invalid.
/// </summary>
internal class NetParse {
    public static bool TryParseAddress(string text, out System.Net.IPAddress address) {
        return System.Net.IPAddress.TryParse(text, out address);
    }
    public static bool TryParseInt(string text, out int value) {
        return int.TryParse(text, out value);
    }
}
