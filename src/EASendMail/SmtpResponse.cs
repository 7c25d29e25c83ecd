namespace EASendMail
{
	/// <summary>
	/// The session a MailException refers to; MailException only stores and returns it.
	/// </summary>
	internal sealed class SmtpResponse
	{
	}
}
