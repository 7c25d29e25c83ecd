/*
 * Builds the whole credential in zpdlumrq and returns it inside the opening command. zpdlumrs can
 * send the same encoded string once more if the server prompts, and throws on any further prompt.
 * The response text is never parsed.
 */
using System;
using System.Text;

namespace EASendMail {
	internal class PlainAuthenticator : zbbyqmnb {
    private string userName = "";
    private string userPassword = "";
    private string encoded = "";
    private bool sent = false;

    public string zpdlumrq(string name, string password) {
      userName = name;
      userPassword = password;
      byte[] agr1 = System.Text.Encoding.Default.GetBytes(userName);
      byte[] agr2 = System.Text.Encoding.Default.GetBytes(userPassword);
      // A new array is zero-filled, so only the name and password need copying. Layout: a zero
      // byte, the name, a zero byte, the password. For example, name "ab" and password "c" give
      // the 5 bytes 00 61 62 00 63 before Base64.
      byte[] data = new Byte[agr1.Length + agr2.Length + 1 + 1];
      Buffer.BlockCopy(agr1, 0, data, 0 + 1, agr1.Length);
      Buffer.BlockCopy(agr2, 0, data, 0 + 1 + agr1.Length + 1, agr2.Length);
      encoded = Convert.ToBase64String(data);
      return string.Format(bbyqmos.zjpcvcwr(21837), encoded);
    }

    public void zpdlumrr() {
    }

    public string zpdlumrs(string response) {
      if(sent) {
        throw new SmtpServerException(bbyqmos.zjpcvcwr(22382), bbyqmos.zjpcvcwr(22341));
      }
      sent = true;
      return String.Format(bbyqmos.zjpcvcwr(22180), encoded);
    }
	}
}
