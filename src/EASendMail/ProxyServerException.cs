using System;

namespace EASendMail;

/// <summary>
/// A SOCKS or HTTP proxy refused the connection: the proxy's reply code and a message.
/// </summary>
public class ProxyServerException : Exception
{
	private int errorCode;

	public ProxyServerException(int errorCode, string errorMessage)
		: base(errorMessage)
	{
		this.errorCode = errorCode;
	}

	public int ErrorCode => errorCode;
}
