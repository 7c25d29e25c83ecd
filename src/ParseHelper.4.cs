/*
 * Thin wrappers that pass text unchanged to the framework's IP address and integer TryParse
 * methods.
 */
using System.Net;

internal class ParseHelper
{
	public static bool TryParseIPAddress(string text, out IPAddress address) {return IPAddress.TryParse(text, out address); }

	public static bool TryParseInt(string text, out int value) {return int.TryParse(text, out value); }
}
