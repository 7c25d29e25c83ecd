namespace EASendMail
{
	/// <summary>
	/// MX lookup for direct delivery: the SMTP servers of a recipient domain, lowest preference
	/// first.
	/// </summary>
	internal static class DnsQueryEx
	{
		public static SmtpServer[] QueryServers(string domain)
		{
			return QueryServers(domain, "");
		}

		public static SmtpServer[] QueryServers(string domain, string dnsServerIP)
		{
			// The caller passes the recipient address; the MX query takes the part after '@'.
			int at = domain.LastIndexOf('@');
			if (at != -1)
				domain = domain.Substring(at + 1);
			return CryptoNative.QueryMx(domain, dnsServerIP);
		}
	}
}
