/*
 * Proxy protocol choices: SOCKS4, SOCKS5 or HTTP; Socks4 is zero.
 */
namespace EASendMail;

public enum SocksProxyProtocol
{
	Socks4,
	Socks5,
	Http
}
