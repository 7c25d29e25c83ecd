/*
 * Message layout styles; EASendMailStyle is the zero default value.
 */
namespace EASendMail;

public enum MailStyle
{
	EASendMailStyle,
	OutlookExpressStyle,
	OutlookStyle
}
