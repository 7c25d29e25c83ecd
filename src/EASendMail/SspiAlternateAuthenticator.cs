/*
 * Drives a SspiClientContext through the challenge exchange. zxcqfqnz initializes the context with
 * a fixed package string and the credentials, and zxcqfqoa releases its unmanaged resources. Each
 * zxcqfqob call returns the context's next token, Base64-encoded inside a fixed wrapper.
 */
using System;
using System.Net.Sockets;

using System.Runtime.CompilerServices;
using EASendMail;

namespace EASendMail
{
	internal class SspiAlternateAuthenticator : zkquxuqu
	{
		private SspiClientContext sspiContext = new SspiClientContext();
		private bool started = false;
		public string zxcqfqnz(string user, string pass)
		{
			sspiContext.Initialize(kquxusl.zteftmvp(22814), user, pass);
			return kquxusl.zteftmvp(22888);
		}

		public void zxcqfqoa()
		{
			sspiContext.Release();
		}

		public string zxcqfqob(string challenge)
		{
			if (started == false)
			{
				// The first token is produced without input, so the challenge received on this
				// call is ignored.
				byte[] arrBytes = sspiContext.GetResponse(null);
				started = true;
				return String.Format(kquxusl.zteftmvp(22680), Convert.ToBase64String(arrBytes));
			}
			else if (sspiContext.IsCompleted)
			{
				// Once the context reports completion, any further challenge is treated as an
				// error.
				throw new SmtpServerException(kquxusl.zteftmvp(22672), kquxusl.zteftmvp(22676));
			}
			else
			{
				int nPos = challenge.IndexOf(kquxusl.zteftmvp(22708));
				byte[] arrBytes = Convert.FromBase64String(challenge.Substring(nPos + 1).Trim());
				byte[] arrResponse = sspiContext.GetResponse(arrBytes);
				return String.Format(kquxusl.zteftmvp(22680), Convert.ToBase64String(arrResponse));
			}
		}
	}
}
