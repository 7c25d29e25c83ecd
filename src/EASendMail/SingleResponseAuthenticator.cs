/*
 * zxcqfqnz puts user and password into one formatted string, encodes it as UTF-8 and then Base64,
 * and wraps it. zxcqfqob always raises SmtpServerException, carrying the trimmed challenge, or a
 * fixed text when the challenge is null.
 */
using System;
using System.Net.Sockets;
using System.Text;

using System.Runtime.CompilerServices;
using EASendMail;

namespace EASendMail
{
	internal class SingleResponseAuthenticator : zkquxuqu
	{
		public string zxcqfqnz(string user, string pass)
		{
			string tmp = String.Format(kquxusl.zteftmvp(23029), user, pass);
			byte[] arrBytes = Encoding.UTF8.GetBytes(tmp);
			return String.Format(kquxusl.zteftmvp(22733), Convert.ToBase64String(arrBytes));
		}

		public void zxcqfqoa()
		{
		}

		public string zxcqfqob(string challenge)
		{
			throw new SmtpServerException(kquxusl.zteftmvp(22750), String.Format(kquxusl.zteftmvp(22534), (challenge != null) ? challenge.Trim() : kquxusl.zteftmvp(22584)));
		}
	}
}
