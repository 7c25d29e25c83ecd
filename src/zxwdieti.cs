/*
 * Drives a zxwdietn exchange: zvqjqjiy sets it up with the credentials, the first zvqjqjja call
 * sends an opening token, and later calls decode the server's base64 data and return the next
 * token; zvqjqjiz forwards to zgjpjlrz.
 */
using System;
using EASendMail;

internal class zxwdieti : zxwdietm
{
	private zxwdietn negotiator = new zxwdietn();

	private bool started = false;

	public string zvqjqjiy(string user, string pass)
	{
		negotiator.zgjpjlrv(xwdievd.zyxyxwot(31329), user, pass);
		return xwdievd.zyxyxwot(31162);
	}

	public void zvqjqjiz()
	{
		negotiator.zgjpjlrz();
	}

	public string zvqjqjja(string serverResponse)
	{
		if (!started)
		{
			// The first token is produced from null input, so the first server response is never
			// read.
			byte[] responseBytes = negotiator.zgjpjlry(null);
			started = true;
			return string.Format(xwdievd.zyxyxwot(31144), Convert.ToBase64String(responseBytes));
		}
		// Once zxvaamjz is true, any further server message throws.
		if (negotiator.zxvaamjz)
		{
			throw new SmtpServerException(xwdievd.zyxyxwot(31150), xwdievd.zyxyxwot(31138));
		}
		int index = serverResponse.IndexOf(xwdievd.zyxyxwot(31105));
		byte[] request = Convert.FromBase64String(serverResponse.Substring(index + 1).Trim());
		byte[] reply = negotiator.zgjpjlry(request);
		return string.Format(xwdievd.zyxyxwot(31144), Convert.ToBase64String(reply));
	}
}
