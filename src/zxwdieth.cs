/*
 * Sends the stored user name on the first server prompt and the password on the second, each
 * base64-encoded in the same format, and ignores the prompt text.
 */
using System;
using System.Text;
using EASendMail;

internal class zxwdieth : zxwdietm
{
	private string userName = "";

	private string password = "";

	private bool passwordSent = false;

	private bool userNameSent = false;

	public string zvqjqjiy(string user, string pass)
	{
		userName = user;
		password = pass;
		return xwdievd.zyxyxwot(31380);
	}

	public void zvqjqjiz()
	{
	}

	public string zvqjqjja(string serverResponse)
	{
		if (!userNameSent)
		{
			byte[] userBytes = Encoding.Default.GetBytes(userName);
			userNameSent = true;
			return string.Format(xwdievd.zyxyxwot(31199), Convert.ToBase64String(userBytes));
		}
		if (!passwordSent)
		{
			byte[] bytes = Encoding.Default.GetBytes(password);
			passwordSent = true;
			return string.Format(xwdievd.zyxyxwot(31199), Convert.ToBase64String(bytes));
		}
		// A third prompt throws because both credentials have already been sent.
		throw new SmtpServerException(xwdievd.zyxyxwot(30993), xwdievd.zyxyxwot(30999));
	}
}
