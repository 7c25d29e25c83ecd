/*
 * SMTP authentication methods; AuthAuto is the zero default value.
 */
namespace EASendMail;

public enum SmtpAuthType
{
	AuthAuto,
	AuthLogin,
	AuthPlain,
	AuthCRAM5,
	AuthNTLM,
	AuthMSN,
	XOAUTH2
}
