using System;

namespace EASendMail;

/// <summary>
/// The session was ended by an event handler that asked to cancel.
/// </summary>
public class SmtpTerminatedException : Exception
{
	public SmtpTerminatedException()
	{
	}
}
