/*
 * Wraps a SspiClientContext for the challenge exchange. zxcqfqnz must come first, because
 * Initialize allocates the token buffer that every GetResponse writes into. zxcqfqob then returns
 * each next token Base64-encoded, and zxcqfqoa frees the context's handles and memory.
 */
using System;
using System.Net.Sockets;

using System.Runtime.CompilerServices;
using EASendMail;

namespace EASendMail
{
	internal class SspiAuthenticator : zkquxuqu
	{
		private SspiClientContext sspiContext = new SspiClientContext();
		private bool started = false;

		public string zxcqfqnz(string user, string pass)
		{
			sspiContext.Initialize(kquxusl.zteftmvp(22964), user, pass);
			return kquxusl.zteftmvp(22830);
		}

		public void zxcqfqoa()
		{
			sspiContext.Release();
		}

		public string zxcqfqob(string challenge)
		{
			if (started == false)
			{
				byte[] arrBytes = sspiContext.GetResponse(null);
				started = true;
				return String.Format(kquxusl.zteftmvp(22843), Convert.ToBase64String(arrBytes));
			}
			else if (sspiContext.IsCompleted)
			{
				throw new SmtpServerException(kquxusl.zteftmvp(22833), kquxusl.zteftmvp(22837));
			}
			else
			{
				// Takes the Base64 text after the first zteftmvp(22866) separator, or the whole
				// challenge when that separator is absent, and feeds the decoded bytes to the
				// context.
				int nPos = challenge.IndexOf(kquxusl.zteftmvp(22866));
				byte[] arrBytes = Convert.FromBase64String(challenge.Substring(nPos + 1).Trim());
				byte[] arrResponse = sspiContext.GetResponse(arrBytes);
				return String.Format(kquxusl.zteftmvp(22843), Convert.ToBase64String(arrResponse));
			}
		}
	}
}
