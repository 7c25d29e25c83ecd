/*
 * The first zxcqfqob call sends the user name and the second sends the password, each
 * Base64-encoded inside the same zteftmvp(22765) wrapper; the challenge text is never read. A
 * third call raises SmtpServerException. zxcqfqnz only stores the credentials and returns a fixed
 * string.
 */
using System;
using System.Net.Sockets;
using System.Text;

using System.Runtime.CompilerServices;
using EASendMail;

namespace EASendMail
{
	internal class LoginAuthenticator : zkquxuqu
	{
		private string userName = "";
		private string password = "";
		private bool userSent = false;
		private bool passwordSent = false;

		public string zxcqfqnz(string user, string pass)
		{
			userName = user;
			password = pass;
			return kquxusl.zteftmvp(23014);
		}

		public void zxcqfqoa()
		{
		}

		public string zxcqfqob(string challenge)
		{
			if (this.userSent == false)
			{
				byte[] arrBytes = Encoding.Default.GetBytes(userName);
				this.userSent = true;
				// For example, the user name "abc" becomes the bytes 61 62 63 and the Base64 text
				// "YWJj".
				return String.Format(kquxusl.zteftmvp(22765), Convert.ToBase64String(arrBytes));
			}
			else if (this.passwordSent == false)
			{
				byte[] arrBytes = Encoding.Default.GetBytes(password);
				this.passwordSent = true;
				return String.Format(kquxusl.zteftmvp(22765), Convert.ToBase64String(arrBytes));
			}
			else
			{
				throw new SmtpServerException(kquxusl.zteftmvp(22755), kquxusl.zteftmvp(22759));
			}
		}
	}
}
