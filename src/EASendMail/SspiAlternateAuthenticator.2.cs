/*
 * Runs a token handshake through SspiContext. zpdlumrq initializes the context for one fixed
 * package. The first zpdlumrs call returns the initial client token without reading the server
 * response. Each later call decodes the server's Base64 token and returns the next client token.
 * zpdlumrr frees the context's native resources.
 */
using System;

namespace EASendMail {
	internal class SspiAlternateAuthenticator : zbbyqmnb {
    private SspiContext context = new SspiContext();
    private bool started = false;

    public string zpdlumrq(string name, string password) {
      context.Initialize(bbyqmos.zjpcvcwr(21996), name, password);
      return bbyqmos.zjpcvcwr(21586);
    }

    public void zpdlumrr() {
      context.Release();
    }

    public string zpdlumrs(string response) {
      byte[] raw;
      if(started == false) {
        raw = context.NextToken(null);
        started = true;
        return String.Format(bbyqmos.zjpcvcwr(21574), Convert.ToBase64String(raw));
      }
      else if(context.IsCompleted) {
        throw new SmtpServerException(bbyqmos.zjpcvcwr(21568), bbyqmos.zjpcvcwr(21580));
      }
      else {
        // The server token is the trimmed text after the first separator match. If there is no
        // match, the whole response is decoded.
        int i = response.IndexOf(bbyqmos.zjpcvcwr(22444));
        byte[] serverbytes = Convert.FromBase64String(response.Substring(i + 1).Trim());
        byte[] bytes = context.NextToken(serverbytes);
        return String.Format(bbyqmos.zjpcvcwr(21574), Convert.ToBase64String(bytes));
      }
    }
	}
}
