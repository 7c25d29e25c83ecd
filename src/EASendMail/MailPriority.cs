/*
 * Mail priority levels; Normal is zero, so it is the default.
 */
namespace EASendMail;

public enum MailPriority
{
	Normal,
	High,
	Low
}
