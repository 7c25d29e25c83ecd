/*
 * Answers exactly one server challenge. zpdlumrq stores the credentials and returns the opening
 * command. zpdlumrs takes the Base64 challenge from the response, combines it with the password
 * bytes through zbbyqmnm.zbarssjj, and returns the user name and that result together, Base64
 * encoded. A second challenge throws.
 */
using System;
using System.Text;

namespace EASendMail {
	internal class DigestChallengeAuthenticator : zbbyqmnb {
    private string userName = "";
    private string userPassword = "";
    private bool answered = false;

    public string zpdlumrq(string name, string password) {
      userName = name;
      userPassword = password;
      return bbyqmos.zjpcvcwr(21958);
    }

    public void zpdlumrr() {
    }

    public string zpdlumrs(string response) {
      if(answered) {
        throw new SmtpServerException(bbyqmos.zjpcvcwr(21789), bbyqmos.zjpcvcwr(21785));
      }
      // The challenge is the trimmed text after the first match of the separator. If there is no
      // match, i is -1 and the whole response is decoded.
      int i = response.IndexOf(bbyqmos.zjpcvcwr(21861));
      byte[] challenge = Convert.FromBase64String(response.Substring(i + 1).Trim());
      string strResult = zbbyqmnm.zbarssjj(System.Text.Encoding.Default.GetBytes(userPassword), challenge);
      string raw = string.Format(bbyqmos.zjpcvcwr(21869), userName, strResult);
      // Set only after the reply is built, so a decoding failure above leaves the authenticator
      // able to try again.
      answered = true;
      return string.Format(bbyqmos.zjpcvcwr(21845), Convert.ToBase64String(Encoding.Default.GetBytes(raw)));
    }
	}
}
