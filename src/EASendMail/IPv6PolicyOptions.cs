/*
 * IPv6 policy choices: the default, preferring IPv6, or disabling it.
 */
namespace EASendMail;

public enum IPv6PolicyOptions
{
	Default,
	IPv6_Prefer,
	IPv6_Disable
}
