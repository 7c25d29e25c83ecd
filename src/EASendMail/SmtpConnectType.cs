/*
 * Ways to open an SMTP connection; ConnectNormal is the zero default.
 */
namespace EASendMail;

public enum SmtpConnectType
{
	ConnectNormal,
	ConnectSSLAuto,
	ConnectSTARTTLS,
	ConnectDirectSSL,
	ConnectTryTLS
}
