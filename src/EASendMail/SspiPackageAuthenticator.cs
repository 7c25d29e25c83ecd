/*
 * Same token handshake as the alternate authenticator, with a different package and command
 * strings. The first zpdlumrs call sends the initial token and ignores the server. Later calls
 * pass the decoded server token to NextToken until the context completes. zpdlumrr must run to
 * free native memory and handles.
 */
using System;

namespace EASendMail {
	internal class SspiPackageAuthenticator : zbbyqmnb {
    private SspiContext context = new SspiContext();
    private bool started = false;

    public string zpdlumrq(string name, string password) {
      context.Initialize(bbyqmos.zjpcvcwr(21978), name, password);
      return bbyqmos.zjpcvcwr(21800);
    }

    public void zpdlumrr() {
      context.Release();
    }

    public string zpdlumrs(string response) {
      byte[] raw;
      if(started == false) {
        raw = context.NextToken(null);
        started = true;
        return String.Format(bbyqmos.zjpcvcwr(22285), Convert.ToBase64String(raw));
      }
      else if(context.IsCompleted) {
        // A prompt after completion throws rather than asking the context for another token.
        throw new SmtpServerException(bbyqmos.zjpcvcwr(22370), bbyqmos.zjpcvcwr(22169));
      }
      else {
        // The Base64 token is taken from after the first separator match and trimmed before
        // decoding.
        int i = response.IndexOf(bbyqmos.zjpcvcwr(22266));
        byte[] serverbytes = Convert.FromBase64String(response.Substring(i + 1).Trim());
        byte[] bytes = context.NextToken(serverbytes);
        return String.Format(bbyqmos.zjpcvcwr(22285), Convert.ToBase64String(bytes));
      }
    }
	}
}
