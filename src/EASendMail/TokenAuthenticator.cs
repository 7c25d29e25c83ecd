/*
 * Sends the name and token in one step: zpdlumrq formats them into a single string, encodes it as
 * UTF-8 and wraps the Base64 in the opening command. Any server prompt afterwards is treated as a
 * failure. The exception message carries the trimmed response, or fixed text if the response is
 * null.
 */
using System;
using System.Text;

namespace EASendMail {
	internal class TokenAuthenticator : zbbyqmnb {
    public string zpdlumrq(string name, string token) {
      string text =String.Format(bbyqmos.zjpcvcwr(21904), name, token);
      byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
      return string.Format(bbyqmos.zjpcvcwr(21819), Convert.ToBase64String(data));
    }

    public void zpdlumrr() {
    }

    public string zpdlumrs(string response) {
      throw new SmtpServerException(bbyqmos.zjpcvcwr(21641), String.Format(bbyqmos.zjpcvcwr(21759), response != null ? response.Trim() : bbyqmos.zjpcvcwr(21720)));
    }
	}
}
