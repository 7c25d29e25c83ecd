namespace EASendMail;

/// <summary>
/// The protocol a SmtpServer is reached with. SMTP is 0 and the default; the others send over HTTP.
/// </summary>
public enum ServerProtocol
{
	SMTP,
	ExchangeEWS,
	ExchangeWebDav,
	MsGraphApi,
	GmailApi
}
