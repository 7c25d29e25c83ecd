/*
 * Answers one server challenge. zxcqfqnz stores the credentials and returns a fixed opening
 * string. The first zxcqfqob call decodes the challenge, combines it with the password through
 * zkquxurf.zxtfsgyw, and returns the user name and that digest, Base64-encoded. A second call
 * raises SmtpServerException.
 */
using System;
using System.Net.Sockets;
using System.Text;

using System.Runtime.CompilerServices;
using EASendMail;

namespace EASendMail
{
	internal class CramMd5Authenticator : zkquxuqu
	{
		private string userName = "";
		private string password = "";
		private bool responded = false;

		public string zxcqfqnz(string user, string pass)
		{
			userName = user;
			password = pass;
			return kquxusl.zteftmvp(22984);
		}

		public void zxcqfqoa()
		{
		}

		public string zxcqfqob(string challenge)
		{
			if (this.responded)
			{
				throw new SmtpServerException(kquxusl.zteftmvp(22868), kquxusl.zteftmvp(22884));
			}

			int nPos = challenge.IndexOf(kquxusl.zteftmvp(22686));
			byte[] arrChallenge = null;
			string digest = "";
			string response = "";

			// Decodes the text after the first zteftmvp(22686) separator. If the separator is
			// missing, IndexOf gives -1, so Substring(0) decodes the whole challenge.
			arrChallenge = Convert.FromBase64String(challenge.Substring(nPos + 1).Trim());
			digest = zkquxurf.zxtfsgyw(Encoding.Default.GetBytes(this.password), arrChallenge);
			response = string.Format(kquxusl.zteftmvp(23205), this.userName, digest);
			// This is set only after decoding and formatting succeed, so an exception above leaves
			// the object able to try again.
			this.responded = true;

			return string.Format(kquxusl.zteftmvp(23216), Convert.ToBase64String(Encoding.Default.GetBytes(response)));
		}
	}
}
