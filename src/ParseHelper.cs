using System.Net;

internal partial class ParseHelper
{
	/// <summary>
	/// Converts the string representation of an IP address to its System.Net.IPAddress equivalent.
	/// </summary>
	public static bool TryParseIPAddress(string text, out IPAddress address)
	{
		// Returns false with a null address for null, empty or malformed text, so callers must
		// check the result before using the address.
		return IPAddress.TryParse(text, out address);
	}

	/// <summary>
	/// Converts the specified string representation of a number to its 32-bit signed integer equivalent.
	/// </summary>
	public static bool TryParseInt32(string text, out int value)
	{
		// Returns false and sets value to zero for null, non-numeric or out-of-range text instead
		// of throwing.
		return int.TryParse(text, out value);
	}
}
