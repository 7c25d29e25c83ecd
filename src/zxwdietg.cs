/*
 * Answers a single server challenge by keying a digest of the stored password with the decoded
 * challenge bytes, then returns the user name and digest, formatted and base64-encoded.
 */
using System;
using System.Text;
using EASendMail;

internal class zxwdietg : zxwdietm
{
	private string userName = "";

	private string password = "";

	private bool answered = false;

	public string zvqjqjiy(string user, string pass)
	{
		userName = user;
		password = pass;
		return xwdievd.zyxyxwot(31322);
	}

	public void zvqjqjiz()
	{
	}

	public string zvqjqjja(string serverResponse)
	{
		// Only one answer is allowed, so a second challenge throws.
		if (answered)
		{
			throw new SmtpServerException(xwdievd.zyxyxwot(31576), xwdievd.zyxyxwot(31549));
		}
		// If the marker is missing, IndexOf returns -1 and the whole response is decoded.
		int index = serverResponse.IndexOf(xwdievd.zyxyxwot(31501));
		byte[] key = Convert.FromBase64String(serverResponse.Substring(index + 1).Trim());
		string digest = zxwdietx.zmrelvxh(Encoding.Default.GetBytes(password), key);
		string text = string.Format(xwdievd.zyxyxwot(31495), userName, digest);
		answered = true;
		return string.Format(xwdievd.zyxyxwot(30975), Convert.ToBase64String(Encoding.Default.GetBytes(text)));
	}
}
