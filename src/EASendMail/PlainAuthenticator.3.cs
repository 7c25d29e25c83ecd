/*
 * zxcqfqnz builds one Base64 response from the user name and password and returns it inside an
 * opening string. The first zxcqfqob call hands out the same encoded text again in another
 * wrapper, and any later call raises SmtpServerException.
 */
using System;
using System.Net.Sockets;
using System.Text;

using System.Runtime.CompilerServices;
using EASendMail;

namespace EASendMail
{
	internal class PlainAuthenticator : zkquxuqu
	{
		private string userName = "";
		private string password = "";
		private string encodedResponse = "";
		private bool responseSent = false;
		public string zxcqfqnz(string user, string pass)
		{
			byte[] arrUser;
			byte[] arrPwd;
			userName = user;

			password = pass;
			arrUser = Encoding.Default.GetBytes(userName);
			arrPwd = Encoding.Default.GetBytes(password);

			// The two extra bytes are zero separators: byte 0 and the byte after the user name
			// keep their default zero. For user "ab" and password "cd", the buffer is 00 61 62 00
			// 63 64, which encodes as "AGFiAGNk".
			byte[] arrRsp = new byte[arrUser.Length + arrPwd.Length + 2];

			Buffer.BlockCopy(arrUser, 0, arrRsp, 1, arrUser.Length);

			Buffer.BlockCopy(arrPwd, 0, arrRsp, 1 + arrUser.Length + 1, arrPwd.Length);

			encodedResponse = Convert.ToBase64String(arrRsp);

			return String.Format(kquxusl.zteftmvp(22576), encodedResponse);
		}

		public void zxcqfqoa()
		{
		}

		public string zxcqfqob(string challenge)
		{
			if ((this.responseSent) == (false))
			{
				this.responseSent = true;
				return String.Format(kquxusl.zteftmvp(20622), encodedResponse);
			}
			else
			{
				throw new SmtpServerException(kquxusl.zteftmvp(23428), kquxusl.zteftmvp(23161));
			}
		}
	}
}
