using System;

namespace EASendMail;

/// <summary>
/// A server (or HTTP API) answered with an error: the reply code and its text.
/// </summary>
public class SmtpServerException : Exception
{
	private string errorCode;

	public SmtpServerException(string errorCode, string errorMessage)
		: base(errorMessage)
	{
		this.errorCode = errorCode;
	}

	public string ErrorCode => errorCode;

	/// <summary>
	/// The command sent before the failing reply.
	/// </summary>
	public string PreviousCommand { get; set; } = "";

	/// <summary>
	/// The session transcript up to the failing reply.
	/// </summary>
	public string SmtpConversation { get; set; } = "";
}
