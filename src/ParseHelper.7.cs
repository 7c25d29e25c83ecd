/*
 * Thin wrappers that pass text to the framework's TryParse methods for IP addresses and integers.
 */
using System.Net;

internal class ParseHelper
{
	public static bool TryParseAddress(string text, out IPAddress address)
	{
		return IPAddress.TryParse(text, out address);
	}

	public static bool TryParseInt(string text, out int value)
	{
		return int.TryParse(text, out value);
	}
}
