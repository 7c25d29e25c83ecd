/*
 * Thin wrappers that forward IP-address and integer parsing to the framework's TryParse methods.
 */
using System;
using System.Net;

class ParseHelper

{

public static Boolean TryParseAddress(string text, out

IPAddress address)

{ return IPAddress.TryParse(text, out address);

}

public static Boolean TryParseInt(string text, out

int value)

{ return int.TryParse(text, out value);

}

}
